/*
 * Runs a single-phase test that temporarily fills an eligible adult resident's private inventory
 * with a full 4x2 grid of Stone and adds a cancelled request holding 2 Coins in escrow with 1
 * Stone delivered. It checks that RemoteJobs.CollectDue changes nothing while no slot is free,
 * pays exactly one coin once a slot opens, and pays nothing more when repeated. A finally block
 * restores the saved inventory, job and offer state and removes the request, and the last check
 * confirms the restoration.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace ZalvaTor
{
 // Exercises native wage settlement on a resident's private inventory and restores it afterwards.
 internal static class RemotePaymentValidation
 {
  static string Report=>Path.Combine(Paths.GameRootPath,"remote-payment-validation.txt");
  static void Check(bool ok,string text){File.AppendAllText(Report,(ok?"PASS ":"FAIL ")+text+"\n");if(!ok)throw new InvalidOperationException(text);}
  internal static System.Collections.IEnumerator Run()
  {
   if(!RemovedContentMigration.IsolatedTest)yield break;
   var plugin=DynastyPlugin.Instance;var f=plugin.Family;
   // Picks the first adult with empty IslandId, no loaded actor and no unpaid earnings; First
   // throws if none qualifies.
   var resident=f.Residents.First(person=>person.Age>=18&&person.IslandId==""&&!plugin.Actors.ContainsKey(person.Id)&&!f.Requests.Any(r=>r.Worker==person.Id&&r.Earned>r.Paid));
   // JSON snapshots taken before any change are what the finally block restores and the last check
   // compares against.
   string original=RemoteTransactions.Json(resident.Personal),originalJobState=resident.RemoteJobState,originalOffers=resident.RemoteOffersState;
   var coin=FamilyGear.Build(new PackItem{Prefab="Coins",Stack=2});coin.m_customData["remote.payment.fixture"]="exact native reward";
   // Random board and chest keys; 1 of 2 Stone delivered and the 2-coin reward held in escrow
   // carrying the marked coin.
   var q=new VillageRequest{Board=new HomeFixture{Key=Guid.NewGuid().ToString("N")},Chest=new HomeFixture{Key=Guid.NewGuid().ToString("N")},
    Item="Stone",Quantity=2,Delivered=1,Worker=resident.Id,State="Cancelled",Reward="Coins",RewardQuantity=2,Escrow=new List<PackItem>{FamilyGear.SaveCargo(coin)}};q.Validate();
   // WriteAllText replaces any earlier report from a previous run.
   File.WriteAllText(Report,"Controlled isolated native inventory test; declared temporary 400Stone/2Coins fixture stock, exact original private inventory restored. No source/world effect or process-crash claim.\n");
   try{
    var inventory=RemoteCottages.Inventory(new List<PackItem>(),4,2);
    // 8 stacks of 50 Stone fill all 8 slots of the 4x2 grid, 400 Stone in all.
    for(int i=0;i<8;i++){var filler=FamilyGear.Build(new PackItem{Prefab="Stone",Stack=50});Check(inventory.AddItem(filler),"Finite full-inventory fixture slot "+i);}
    resident.Personal=RemoteCottages.Save(inventory);resident.RemoteJobState="";resident.RemoteOffersState="";f.Requests.Add(q);
    var fullInventory=RemoteTransactions.Json(resident.Personal);var fullEscrow=RemoteTransactions.Json(q);
    // Byte-identical JSON before and after proves neither the inventory nor the request was
    // touched.
    Check(!RemoteJobs.CollectDue(resident)&&fullInventory==RemoteTransactions.Json(resident.Personal)&&fullEscrow==RemoteTransactions.Json(q),"Full private inventory preserves exact cancelled escrow without source plan");
    // Removing the first stack frees exactly one slot for the payment.
    inventory.RemoveItem(inventory.GetAllItems()[0]);resident.Personal=RemoteCottages.Save(inventory);
    // Expects Paid 1 with 1 coin left in escrow, no refund and the state still Cancelled.
    Check(RemoteJobs.CollectDue(resident)&&q.Paid==1&&q.Escrow.Sum(i=>i.Stack)==1&&q.Refunded==0&&q.State=="Cancelled","One earned coin moves atomically; employer refund and cancellation stay unchanged");
    var income=RemoteCottages.Inventory(resident.Personal,4,2).GetAllItems().Single(i=>FamilyGear.PrefabName(i)=="Coins");
    // The paid coin must keep the fixture marker, and job and offer state must stay empty.
    Check(income.m_stack==1&&NativePropertyTransfer.Same(income,coin)&&resident.RemoteJobState==""&&resident.RemoteOffersState=="","Exact native reward metadata transfers without inventing work or offer knowledge");
    var afterPayment=RemoteTransactions.Json(resident.Personal);var afterLedger=RemoteTransactions.Json(q);
    // A second call must return false and leave both JSON snapshots unchanged.
    Check(!RemoteJobs.CollectDue(resident)&&afterPayment==RemoteTransactions.Json(resident.Personal)&&afterLedger==RemoteTransactions.Json(q),"Repeated collection cannot duplicate already paid wages or refund escrow");
   }finally{resident.Personal=Newtonsoft.Json.JsonConvert.DeserializeObject<List<PackItem>>(original);resident.RemoteJobState=originalJobState;resident.RemoteOffersState=originalOffers;f.Requests.Remove(q);plugin.Persist();}
   // Runs after the finally block, so it checks the restored state rather than the fixture.
   Check(RemoteTransactions.Json(resident.Personal)==original&&!f.Requests.Contains(q),"Original private inventory and request registry restored exactly");
   File.AppendAllText(Report,"REMOTE_PAYMENT_NATIVE_PASSED\n");Application.Quit();yield break;
  }
 }
}

/*
 * Runs an in-game check that renegotiating a hired companion's expedition to a more dangerous tier
 * charges the native coin treasury correctly. It places a temporary resident, actor and wooden
 * chest holding 400 tagged Coins near an existing resident's home, and freezes every actor. It
 * then tries the upgrade with an empty treasury, with a full private inventory, for real, and
 * again as a repeat. Each outcome is appended to a report in the game root, and the game quits
 * after a final pass marker.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
namespace ZalvaTor{internal static class ExpeditionPaymentValidation{static string Report=>Path.Combine(Paths.GameRootPath,"expedition-payment-validation.txt");
/// <summary>
/// A failing check is recorded first and then thrown, which ends the coroutine before the pass
/// marker and quit are reached.
/// </summary>
static void Check(bool ok,string why){File.AppendAllText(Report,(ok?"PASS ":"FAIL ")+why+"\n");if(!ok)throw new InvalidOperationException(why);}
internal static IEnumerator Run(){
if(!RemovedContentMigration.IsolatedTest)yield break;
var plugin=DynastyPlugin.Instance;var f=plugin.Family;var player=Player.m_localPlayer;
// WriteAllText truncates any earlier report, so each run starts fresh before Check appends to it.
File.WriteAllText(Report,"Controlled temporary native treasury/worker, 400 tagged Coins and inventory-fill goods. Warning is supplied. No organic biome, path, crash or restart claim.\n");
Check(player.m_customData.TryGetValue("board.services.worker",out var seed),"Copied service fixture identifies a resident");
var worker=f.People.FirstOrDefault(q=>q.Id==seed);var home=worker==null?null:f.HomeOf(worker);
Check(home!=null,"Copied service resident has a registered home");
var center=Settlement.Position(home);player.SetGodMode(true);player.SetGhostMode(true);player.m_autoPickupRange=0;player.transform.position=center+Vector3.back*6;player.GetComponent<Rigidbody>().position=player.transform.position;
plugin.RefreshActors();yield return new WaitForSeconds(3);SceneIndex.Clear();
// Because of the short-circuit, WageRecovery only runs when board transfer recovery succeeds.
Check(BoardTransferRecovery.Recover()&&WageRecovery.Recover(),"Existing copied-save transactions are settled");
// Every existing actor is disabled and made kinematic, so none can move or trade during the
// checks.
foreach(var a in plugin.Actors.Values){a.enabled=false;a.Brain.enabled=false;a.Body.enabled=false;a.GetComponent<Rigidbody>().isKinematic=true;}
// The old treasury is kept so that the finally block can restore it. The fixture spot is 5 units
// across and 8 back from the home, raised 0.05 above the sampled ground.
var old=f.Treasury;var pos=center+new Vector3(5,0,-8);CottagePlot.Ground(pos,out var g);pos.y=g+0.05f;
// Courage 100 and Adventure give the largest courage term plus the Adventure bonus in
// ExpeditionPersonality.Limit.
var p=new Person{Name="Expedition payment fixture",Age=24,Affection=80,Courage=100,Ambition="Adventure",Works=false,X=pos.x,Y=pos.y,Z=pos.z,LastMealDay=plugin.WorldDays+10};
FamilyActor actor=null;Container chest=null;
// The finally block restores the treasury and removes the fixture person, actor and chest, even
// when a Check throws.
try{
 f.People.Add(p);actor=FamilyActor.Create(p,plugin);plugin.Actors.Add(p.Id,actor);actor.enabled=false;actor.Brain.enabled=false;actor.Body.enabled=false;actor.GetComponent<Rigidbody>().isKinematic=true;
 chest=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),pos,Quaternion.identity).GetComponent<Container>();
 chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(),default);player.transform.position=pos+Vector3.back;player.GetComponent<Rigidbody>().position=player.transform.position;WageTreasury.Designate(chest);
 // The fixture tag carries the person's Id, which the metadata check later reads back from the
 // paid coins.
 var coins=FamilyGear.Build(new PackItem{Prefab="Coins",Stack=400});coins.m_customData["dynasties.expedition.fixture"]=p.Id;
 Check(chest.GetInventory().AddItem(coins),"Treasury contains declared native tagged Coins");
 // The hire end time is captured so the upgrade can be shown not to change the paid duration.
 WageTreasury.EnsureHire(p,"Meadows");ExpeditionRuntime.BeginDirect(p,"Meadows");var ag=p.Expedition;ag.State="Warned";ag.ExposureSeconds=20;var until=p.HireUntil;
 int cost=ExpeditionRuntime.QuoteUpgrade(p,"Swamp");int before=actor.PersonalCoins;
 // The treasury is serialized and then emptied, so the first attempt meets insufficient funds. It
 // is reloaded from the same bytes afterwards.
 var save=new ZPackage();chest.GetInventory().Save(save);chest.GetInventory().RemoveAll();bool refused=false;
 try{ExpeditionRuntime.Renegotiate(p,"Swamp",cost);}catch(InvalidOperationException){refused=true;}
 Check(refused&&actor.PersonalCoins==before&&ag.Danger=="Meadows"&&ag.State=="Warned","Insufficient funds change neither wages nor agreement");
 chest.GetInventory().Load(new ZPackage(save.GetArray()));
 // Single throws unless the actor holds exactly one Coins stack. That stack is then raised to its
 // maximum size.
 var personalCoin=actor.PersonalInventory.GetAllItems().Single(i=>FamilyGear.PrefabName(i)=="Coins");int oldStack=personalCoin.m_stack;personalCoin.m_stack=personalCoin.m_shared.m_maxStackSize;
 // Full Wood stacks fill at most every slot, each with a distinct tag so they can be found and
 // removed later.
 for(int i=0;i<actor.PersonalInventory.GetWidth()*actor.PersonalInventory.GetHeight();i++){var f2=FamilyGear.Build(new PackItem{Prefab="Wood",Stack=50});f2.m_customData["dynasties.expedition.fill"]=p.Id+":"+i;f2.m_stack=f2.m_shared.m_maxStackSize;if(!actor.PersonalInventory.AddItem(f2))break;}
 int coinsBefore=VillageRequestRuntime.Count(chest.GetInventory(),"Coins");refused=false;
 try{ExpeditionRuntime.Renegotiate(p,"Swamp",cost);}catch(InvalidOperationException){refused=true;}
 Check(refused&&VillageRequestRuntime.Count(chest.GetInventory(),"Coins")==coinsBefore&&ag.Danger=="Meadows","Full private inventory preserves payment and terms");
 // ToArray snapshots the fill items before removal alters the inventory.
 foreach(var i in actor.PersonalInventory.GetAllItems().Where(i=>i.m_customData.ContainsKey("dynasties.expedition.fill")).ToArray())actor.PersonalInventory.RemoveItem(i);personalCoin.m_stack=oldStack;
 ExpeditionRuntime.Renegotiate(p,"Swamp",cost);
Check(ag.Danger=="Swamp"&&ag.State=="Travelling"&&p.HireUntil==until&&p.HireDanger=="Swamp","Accepted upgrade changes danger and preserves paid duration");
// For example, with cost 30 the private coins become before+30 and the chest count becomes
// coinsBefore−30.
Check(actor.PersonalCoins==before+cost&&VillageRequestRuntime.Count(chest.GetInventory(),"Coins")==coinsBefore-cost,"Exactly one native debit and private credit occur");
Check(actor.PersonalInventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Coins").All(i=>i.m_customData.TryGetValue("dynasties.expedition.fixture",out var by)&&by==p.Id),"Payment preserves native Coin metadata");
refused=false;try{ExpeditionRuntime.Renegotiate(p,"Swamp",cost);}catch(InvalidOperationException){refused=true;}
 // Recovery runs again here, and the balances must still show only the single charge.
 Check(refused&&WageRecovery.Recover()&&actor.PersonalCoins==before+cost&&VillageRequestRuntime.Count(chest.GetInventory(),"Coins")==coinsBefore-cost,"Repeated offer and recovery cannot replay the charge");
}finally{f.Treasury=old;if(actor){actor.Despawn();plugin.Actors.Remove(p.Id);}f.People.Remove(p);if(chest)FamilyCorpse.DestroyNetworked(chest.gameObject);plugin.Persist();}
NativeTransactionAcknowledgements.SaveBaseline();
File.AppendAllText(Report,"EXPEDITION_PAYMENT_NATIVE_PASSED\n");Application.Quit();}}}

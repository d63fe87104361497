/*
 * Runs, as a coroutine, an in-game check of pile deposits and logs PASS or FAIL lines to a report
 * file in the application's base directory. For each of five resources it spawns a pile beside the
 * local player. It then runs the partial, full, wrong-item, out-of-range, alternate-interaction
 * and withdraw cases in order, each relying on the count and inventory the previous case left.
 * Must stops the run at the first failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
namespace ZalvaTor {
internal static class DepositSmoke {
 internal static IEnumerator Run(){ string report=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dynasties-deposit-test.txt"); File.WriteAllText(report,"Player stockpile deposit integration\n"); Player local=Player.m_localPlayer; Inventory inv=local.GetInventory(); inv.RemoveAll();
  // Presetting the count to 995 leaves room for exactly 5 under the 1000 total the next check
  // expects, so the 12-item stack must split rather than overflow.
  foreach(var resource in new[]{"Wood","Stone","Flint","RoundLog","FineWood"}){ var pile=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(MeadowsPieces.Pile(resource)),local.transform.position+Vector3.right,Quaternion.identity); var piece=pile.GetComponent<Piece>(); piece.SetCreator(local.GetPlayerID(),new Splatform.PlatformUserID()); var item=FamilyGear.Build(new PackItem{Prefab=resource,Stack=12}); Must(inv.AddItem(item),"Add "+resource+" fixture",report); int initial=inv.CountItems(item.m_shared.m_name); FamilyStockpile.Data(piece).Set("dynasties.stockpile.count",995);
   Must(FamilyStockpile.DepositPlayer(piece,null)==5 && FamilyStockpile.Count(piece)==1000 && inv.CountItems(item.m_shared.m_name)==initial-5,resource+" partially deposits without overflow or item loss",report);
   // Must(false) throws a plain Exception, which this catch does not match, so a deposit that
   // wrongly succeeds escapes and ends the run.
   try{FamilyStockpile.DepositPlayer(piece,null);Must(false,"Full pile must reject deposit",report);}catch(InvalidOperationException){}
   Must(inv.CountItems(item.m_shared.m_name)==initial-5,"Full pile preserves remaining "+resource,report);
   FamilyStockpile.Data(piece).Set("dynasties.stockpile.count",0); var wrong=FamilyGear.Build(new PackItem{Prefab="Resin",Stack=3}); inv.AddItem(wrong); try{FamilyStockpile.DepositPlayer(piece,wrong);Must(false,"Wrong resource must be rejected",report);}catch(InvalidOperationException){} Must(FamilyStockpile.Count(piece)==0 && inv.CountItems(wrong.m_shared.m_name)==3,"Wrong-resource use preserves inventory",report);
   var oldPosition=local.transform.position; local.transform.position=oldPosition+Vector3.forward*20;
   // Moving 20 units forward puts the player out of reach for this one call; the position is
   // restored before the alternate interaction, which needs it.
   try{FamilyStockpile.DepositPlayer(piece,null);Must(false,"Remote deposit must be rejected",report);}catch(InvalidOperationException){} local.transform.position=oldPosition;
   Must(pile.GetComponent<EmptyStockpile>().Interact(local,false,true) && FamilyStockpile.Count(piece)==initial-5,"Alternate interaction deposits remaining "+resource,report);
   // Withdraw must return all initial-5 items deposited just before, leaving the pile empty.
   FamilyStockpile.Withdraw(piece); Must(FamilyStockpile.Count(piece)==0 && inv.CountItems(item.m_shared.m_name)==initial-5,resource+" deposit/withdraw round trip conserves cargo",report); inv.RemoveAll();
   ZNetScene.instance.Destroy(pile); }
  File.AppendAllText(report,"DEPOSIT_PASSED\n"); if(Environment.GetCommandLineArgs().Contains("-dynasties-smoke-exit")) Application.Quit(); yield break; }
 /// <summary>
 /// The FAIL line is written before throwing, so the report keeps the reason the run stopped.
 /// </summary>
 private static void Must(bool ok,string why,string report){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+why+"\n"); if(!ok) throw new Exception(why);}
}}

/*
 * Runs a two-phase in-game test coroutine that writes PASS/FAIL lines to a report and quits the
 * game after each phase. The first run builds a fixture: a public chest, a notice board, a worker
 * carrying tagged Stone, a loose Stone drop, and Honey in a household pantry. It then posts a
 * Stone-for-Coins request, has the worker accept and capture it, and moves the player 1800 m away
 * so the worker unloads. After logging progress until the request completes, it checks delivery,
 * source conservation, payment and one meal, then saves the worker and request ids in player
 * custom data. A later run finds those ids and rechecks the persisted outcome.
 */
using BepInEx;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
namespace ZalvaTor
{
 // Proves a real household pantry supplier and a worker unloaded beyond 1 km away.
 internal static class RemotePantryValidation
 {
  static string Report => Path.Combine(Paths.GameRootPath,"remote-pantry-validation.txt");
  /// <summary>
  /// The line is appended before throwing, so a failed check ends the coroutine with its FAIL line
  /// as the last report entry.
  /// </summary>
  static void Check(bool ok,string text){File.AppendAllText(Report,(ok?"PASS ":"FAIL ")+text+"\n");if(!ok)throw new InvalidOperationException(text);}
  /// <summary>
  /// Builds a placeholder Stone item and then loads the ZDO resolved from the key over it, giving
  /// that source's current stack and metadata.
  /// </summary>
  static ItemDrop.ItemData ReadLoose(string key){var d=FamilyGear.Build(new PackItem{Prefab="Stone",Stack=1});ItemDrop.LoadFromZDO(d,BackgroundTimber.Resolve(key),-1);return d;}
  internal static System.Collections.IEnumerator Run()
  {
   if(!RemovedContentMigration.IsolatedTest)yield break;
   var plugin=DynastyPlugin.Instance;var f=plugin.Family;var player=Player.m_localPlayer;
   // Auto-pickup range 0 keeps the player from picking up the loose Stone drop or the Coins.
   string saved;player.SetGodMode(true);player.SetGhostMode(true);player.m_autoPickupRange=0f;
   foreach(var p in f.Residents)p.Order="Stay";
   // Every loaded actor is disabled and made kinematic so the fixture is not disturbed by movement
   // before the test needs it.
   foreach(var a in plugin.Actors.Values){a.enabled=a.Brain.enabled=a.Body.enabled=false;a.GetComponent<Rigidbody>().isKinematic=true;}
   EnvMan.instance.m_debugTimeOfDay=true;EnvMan.instance.m_debugTime=.5f;
   // Time is pinned to midday and the static night flag is cleared through reflection.
   HarmonyLib.AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
   // Second phase: ids saved by the first run mean only the persisted outcome is verified.
   if(player.m_customData.TryGetValue("remote.pantry.worker",out saved))
   {
    var member=f.People.Single(p=>p.Id==saved);var outcome=f.Requests.Single(q=>q.Id==player.m_customData["remote.pantry.request"]);
    Check(outcome.State=="Completed"&&outcome.Delivered==3&&outcome.Paid==2&&outcome.Settled,"Unloaded delivery and exact real reward survive fresh-process restart");
    // Expects the 4 tagged Stone from before the contract plus exactly the 2 reward Coins.
    Check(member.Pack.Where(i=>i.Prefab=="Stone").Sum(i=>i.Stack)==4&&member.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==2,"Protected pre-contract cargo and worker's actual income survive restart");
    // Recovery runs again on already settled state and must still report success.
    Check(BoardTransferRecovery.Recover(),"Remote contract recovery is idempotent after reload");
    File.AppendAllText(Report,"REMOTE_PANTRY_RESTART_PASSED\n");Application.Quit();yield break;
   }
   var home=f.Homes.Single(h=>h.Name=="Four-bed settler home");var at=Settlement.Position(home);
   // Moves both the transform and the rigidbody and syncs transforms so physics sees the teleport
   // at once.
   void MoveTo(Vector3 to){player.transform.position=to;player.GetComponent<Rigidbody>().position=to;Physics.SyncTransforms();}
   MoveTo(at+Vector3.back*8);
   yield return new WaitForSeconds(25f);plugin.RefreshActors();SceneIndex.Clear();
   // Places the prefab on the ground at the given point, records the player as creator and returns
   // its Container.
   Container Make(string prefab,Vector3 into){var piece=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),AutonomousHousing.Ground(into),Quaternion.identity).GetComponent<Piece>();piece.SetCreator(player.GetPlayerID(),default);return piece.GetComponent<Container>();}
   var pantry=Make("piece_chest_blackmetal",at+new Vector3(-7,0,-7));pantry.m_privacy=Container.PrivacySetting.Public;
   var board=Make("Dynasties_NoticeBoard",pantry.transform.position+Vector3.left*3).GetComponent<SettlementBoard>();
   var standAt=AutonomousHousing.Ground(board.transform.position+Vector3.back*2);
   // LastMealDay lies 100 days ahead so the worker is not hungry during setup; it is lowered
   // later.
   var worker=new Person{Name="Remote household pantry worker",Age=24,HouseholdId=home.Id,HouseholdByChoice=true,Works=true,
    Order="Home",X=standAt.x,Y=standAt.y,Z=standAt.z,LastMealDay=plugin.WorldDays+100};f.People.Add(worker);plugin.RefreshActors();
   // The new actor is frozen like the others, so it stays put while the contract is set up.
   var actor=plugin.Actors[worker.Id];actor.enabled=actor.Brain.enabled=actor.Body.enabled=false;actor.GetComponent<Rigidbody>().isKinematic=true;
   var protectedCargo=FamilyGear.Build(new PackItem{Prefab="Stone",Stack=4});protectedCargo.m_customData["remote.protected"]="keep";
   // Insert must place all 4 tagged Stone; the pack is saved so the cargo is persisted with the
   // worker.
   Check(NativePropertyTransfer.Insert(actor.Pack.GetInventory(),protectedCargo)==4,"Actual protected pre-contract cargo inserted");actor.SavePack();
   var drop=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"),standAt+Vector3.forward*.7f+Vector3.up*.2f,Quaternion.identity).GetComponent<ItemDrop>();
   // Stack 5 and a marker are set, then written to the drop's ZDO so the stored source matches the
   // in-scene item.
   drop.m_itemData.m_stack=5;drop.m_itemData.m_customData["remote.source"]="finite";ItemDrop.SaveToZDO(drop.m_itemData,drop.GetComponent<ZNetView>().GetZDO(),-1);
   var source=BackgroundTimber.Identify(drop.GetComponent<ZNetView>().GetZDO());
   // The 2 Coins go into the player's inventory before posting, so the reward is present when the
   // request is posted.
   Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem{Prefab="Coins",Stack=2})),"Native fixture reward is present before escrow");
   MoveTo(board.transform.position+Vector3.back);SceneIndex.Clear();
   // Posts a request for 3 Stone paid with 2 Coins, delivered into the public chest.
   var request=VillageRequestRuntime.Post(board,pantry,"Stone",3,"Coins",2,"Delivery");
   yield return new WaitForSeconds(20f);string skip;
   Check(RequestEmployment.Accept(actor,request,out skip),"Worker accepts a physically valid funded board contract: "+skip);
   // All 4 Stone the worker held before accepting must be counted as protected.
   Check(request.ProtectedCargo==4,"Acceptance protects all earlier Stone cargo");
   Check(RemoteJobs.Capture(actor,true),"Capture native destination, board and admitted finite sources");
   Check(RemoteJobs.Read(worker).Sources.Any(s=>s.Key==source),"Exact native finite Stone source is remembered");
   var living=RemoteJobs.Read(worker).Sources.Where(s=>s.Kind=="Gather").Select(s=>(s.Key,Item:ReadLoose(s.Key))).ToArray();
   // Baseline for conservation: with only the 5-stack drop remembered, startStone is 5 and 2 must
   // remain after 3 are gathered.
   int startStone=living.Sum(s=>s.Item.m_stack);
   // A household pantry supplies two actual Honey portions.
   var homePantry=Settlement.Chests(home).First();
   Check(NativePropertyTransfer.Insert(homePantry.GetInventory(),FamilyGear.Build(new PackItem{Prefab="Honey",Stack=2}))==2,"Two real household Honey portions are available");
   yield return new WaitForSeconds(2f);
   var pantries=RemoteJobs.Read(worker).Pantries;
   Check(pantries.Any(c=>c.Key==BackgroundTimber.Identify(homePantry.GetComponent<ZNetView>().GetZDO())),"Walking-accessible registered household pantry is remembered");
   // Counts food stacks the worker may eat, excluding crops and reserved items; the same filter is
   // repeated after the job to show exactly one portion was taken.
   int beforeMeals=pantries.Sum(c=>RemoteCottages.Container(BackgroundTimber.Resolve(c.Key),c.Width,c.Height).GetAllItems().Where(i=>!FarmMarker.Crops.Contains(FamilyGear.PrefabName(i))&&!BoardJobs.Reserved(i)&&FamilyMeals.Allowed(worker,i)).Sum(i=>i.m_stack));
   // Size and key are read now so the chest can be rebuilt from its ZDO after it unloads.
   int destinationWidth=pantry.GetInventory().GetWidth(),destinationHeight=pantry.GetInventory().GetHeight();
   string destination=BackgroundTimber.Identify(pantry.GetComponent<ZNetView>().GetZDO());
   // 1800 m east and 100 m up places the player beyond the 1000 m distance at which the worker
   // must be unloaded.
   MoveTo(standAt+new Vector3(1800,100,0));plugin.RefreshActors();
   // Sets the last meal just over one interval back so the worker is hungry: with WorldDays 10 and
   // an interval of 1, it becomes 8.999; cadence keeps that value.
   worker.LastMealDay=plugin.WorldDays-plugin.DaysBetweenMeals.Value-.001;double cadence=worker.LastMealDay;
   plugin.Persist();
   yield return new WaitForSeconds(20f);
   Check(!plugin.Actors.ContainsKey(worker.Id),"Paid worker is actually unloaded beyond 1000 metres");
   float timeout=Time.realtimeSinceStartup+240f;
   // Polls every 5 s for up to 240 s of real time, logging state, delivered count and blocker on
   // each pass.
   while(request.State!="Completed"&&Time.realtimeSinceStartup<timeout){File.AppendAllText(Report,"JOB "+request.State+" delivered="+request.Delivered+" blocker="+request.Blocker+"\n");yield return new WaitForSeconds(5f);}
   Check(request.State=="Completed"&&request.Delivered==3&&request.Paid==2&&request.Settled,"Unloaded finite gathering, native delivery and exact escrow payment complete");
   Check(VillageRequestRuntime.Count(RemoteCottages.Container(BackgroundTimber.Resolve(destination),destinationWidth,destinationHeight),"Stone")==3,"Actual native destination receives exactly the three requested Stone");
   // Rebuilds the worker's stored pack as a 4x3 inventory to inspect the remaining Stone.
   var personal=RemoteCottages.Inventory(worker.Pack,4,3);
   Check(VillageRequestRuntime.Count(personal,"Stone")==4&&personal.GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Stone").All(i=>i.m_customData["remote.protected"]=="keep"),"Protected old cargo remains with its instance metadata");
   // A source whose ZDO no longer resolves counts as 0, so the total must fall by exactly 3.
   Check(living.Sum(s=>BackgroundTimber.Resolve(s.Key)==null?0:ReadLoose(s.Key).m_stack)==startStone-3,"All remembered finite sources conserve exactly three gathered Stone");
   Check(living.All(s=>BackgroundTimber.Resolve(s.Key)==null||NativePropertyTransfer.Same(s.Item,ReadLoose(s.Key))),"Untouched source remainders retain their native instance metadata");
   Check(worker.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==2,"Worker receives actual reserved native Coins");
   Check(pantries.Sum(c=>RemoteCottages.Container(BackgroundTimber.Resolve(c.Key),c.Width,c.Height).GetAllItems().Where(i=>!FarmMarker.Crops.Contains(FamilyGear.PrefabName(i))&&!BoardJobs.Reserved(i)&&FamilyMeals.Allowed(worker,i)).Sum(i=>i.m_stack))==beforeMeals-1,"Exactly one actual household meal is consumed; no food is fabricated");
   // Passes only if LastMealDay advanced by at least one full interval from the hungry value.
   Check(worker.LastMealDay>=cadence+plugin.DaysBetweenMeals.Value,"Unloaded hungry worker consumes an actual remembered household meal before resuming paid work");
   // Ids are stored and persisted so the restart phase can find this worker and request.
   player.m_customData["remote.pantry.worker"]=worker.Id;player.m_customData["remote.pantry.request"]=request.Id;plugin.Persist();NativeTransactionAcknowledgements.SaveBaseline();yield return new WaitForSeconds(5f);
   File.AppendAllText(Report,"REMOTE_PANTRY_NATIVE_PASSED\n");Application.Quit();
  }
 }
}

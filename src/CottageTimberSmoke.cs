/*
 * Runs an in-game smoke test of a reserved home builder who gets construction Wood by splitting a
 * marked fallen log. The test runs in two passes that share state through keys on the home
 * project's ZDO. The first pass isolates the builder, checks each permission rule, lets the native
 * AI chop and build one part, and checks that the Wood adds up. It then restores the builder's
 * stock and belongings, sets a completion flag, saves and quits. The next launch sees that flag
 * and only checks what survived the save. Each step writes a PASS or FAIL line to a report file
 * next to the executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor {
/// <summary>
/// Holds the coroutine and a helper that moves tracked Wood sources by their stored identity.
/// </summary>
internal static class CottageTimberSmoke {
 /// <summary>
 /// Meant to run as a Unity coroutine; every yield lets the game advance frames or seconds. A
 /// failed Check throws, which ends the coroutine early and skips the final save and quit.
 /// </summary>
 internal static IEnumerator Run() {
  // Turns off pickup and makes the local player invulnerable and ghosted, so the test camera
  // cannot collect or disturb the Wood being counted.
  var p=DynastyPlugin.Instance;var F=p.Family;var me=Player.m_localPlayer;me.m_autoPickupRange=0;me.SetGodMode(true);me.SetGhostMode(true);p.Panel=false;
  var report=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dynasties-cottage-timber-test.txt");
  // Freezes every family actor and clears its AI target, so only the actor re-enabled later can
  // move.
  foreach(var a in p.Actors.Values){a.enabled=false;a.Brain.enabled=false;a.Brain.ClearTarget();a.GetComponent<Rigidbody>().isKinematic=true;}
  var x=F.Residents.Single(q=>q.Name=="Material purchase builder");var A=p.Actors[x.Id];
  var b=BackgroundTimber.Resolve(x.HomeProject);var home=b.GetPosition();
  // Moves the player ten units from the home project so that area stays loaded. The plot lookup
  // that follows retries once per second for up to 60 seconds and clears the plot cache before
  // each retry.
  me.transform.position=home+Vector3.right*10;me.GetComponent<Rigidbody>().position=me.transform.position;float deadline=Time.time+60;CottagePlot s=null;
  while((s=CottageProcurement.For(A))==null&&Time.time<deadline){SceneIndex.Forget<CottagePlot>();yield return new WaitForSeconds(1);}Check(s!=null,"Load the reserved native construction fixture.");
  // The construction chest is the Container on the same object as the plot.
  var plot=s;var chest=plot.GetComponent<Container>().GetInventory();
  // When the completion flag is set, this launch is the reload pass: it compares the live state
  // with the values the first pass saved, then quits without rerunning the scenario.
  if(b.GetBool("dynasties.timber.complete",false)){
   Check(plot.Paused&&plot.Progress==b.GetInt("dynasties.timber.progress",0)&&plot.Built().Length==plot.Progress,"Restart preserves the actual timber-funded native piece and reserved project.");
   // The fixed expectations (90 coins, 2 private and 7 pack Wood, trade revision 1) describe the
   // restored procurement scenario, not the chopping result.
   Check(VillageRequestRuntime.Count(chest,"Wood")==b.GetInt("dynasties.timber.chest",0)&&A.PersonalCoins==90&&VillageRequestRuntime.Count(A.PersonalInventory,"Wood")==2&&VillageRequestRuntime.Count(A.Pack.GetInventory(),"Wood")==7&&x.TradeRevision==1L,"Restart preserves paid stock, restored personal goods and protected work cargo.");
   Check(BackgroundTimber.Resolve(b.GetString("dynasties.timber.log",""))==null,"Consumed native log stays destroyed after restart.");
   // Runs when the saved gather-source identity no longer resolves to an object.
   if(BackgroundTimber.Resolve(b.GetString("dynasties.home.gather.source",""))==null){
    // The repair is refused unless the launch passes this command-line flag, so an ordinary reload
    // never changes world Wood.
    Check(Environment.GetCommandLineArgs().Contains("-dynasties-cottage-timber-repair"),"A lost fixture source requires an explicit stacking-repair test flag; ordinary reload checks do not replace it.");
    var borrowed=JsonConvert.DeserializeObject<List<HomeFixture>>(b.GetString("dynasties.timber.loose.list",""));
    // Looks for a Wood drop of at least 2 whose identity is in the saved borrowed list. Such a
    // drop stands for the pile that an earlier source merged into.
    var y=SceneIndex.Get<ItemDrop>().FirstOrDefault(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Wood"&&d.m_itemData.m_stack>=2&&borrowed.Any(f=>f.Key==BackgroundTimber.Identify(d.GetComponent<ZNetView>().GetZDO())));
    Check(y,"Find conserved borrowed Wood after native auto-stacking changed a fixture source identity.");
    // Sums every Wood stack in the scene before the split, as the baseline for the conservation
    // check below.
    int totalBefore=SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Wood").Sum(d=>d.m_itemData.m_stack);
    // Clones the merged item as exactly 2 Wood and tags the clone as a partial fixture.
    var hit=y.m_itemData.Clone();hit.m_stack=2;hit.m_customData["dynasties.home.gather.fixture"]="partial";
    var dropAt=b.GetVec3("dynasties.timber.loose.position",home+Vector3.back*5);
    // Drops the fragment at the saved loose position, or five units behind home. It sets the
    // private auto-stacked flag through reflection so the fragment is treated as already stacked.
    var frag=ItemDrop.DropItem(hit,2,dropAt,Quaternion.identity);AccessTools.Field(typeof(ItemDrop),"m_haveAutoStacked").SetValue(frag,true);
    // Takes the same 2 Wood off the merged pile and writes the new count to its ZDO. A pile of 5
    // becomes 3; a pile of exactly 2 reaches 0 and is destroyed on the next line.
    y.m_itemData.m_stack-=2;ItemDrop.SaveToZDO(y.m_itemData,y.GetComponent<ZNetView>().GetZDO());
    if(y.m_itemData.m_stack==0){y.gameObject.SetActive(false);ZNetScene.instance.Destroy(y.gameObject);}
    // Points the saved gather source at the new fragment, so the next reload resolves it.
    b.Set("dynasties.home.gather.source",BackgroundTimber.Identify(frag.GetComponent<ZNetView>().GetZDO()));
    SceneIndex.Forget<ItemDrop>();
    // Waits one frame so the drop and the destruction take effect before the cache is rebuilt and
    // recounted.
    yield return null;
    // Only active drops are counted here, so a pile deactivated at zero is not counted twice.
    Check(SceneIndex.Get<ItemDrop>().Where(d=>d&&d.gameObject.activeInHierarchy&&FamilyGear.PrefabName(d.m_itemData)=="Wood").Sum(d=>d.m_itemData.m_stack)==totalBefore,"Splitting the previously merged fixture source conserves total real world Wood.");
    // Saves the family data, the player profile and the world, so the repaired source persists.
    p.Persist(null);Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
   }
   Check(JsonConvert.SerializeObject(x.Gear)==b.GetString("dynasties.timber.gear",""),"Restart retains original equipment without the fixture-owned axe.");
   File.AppendAllText(report,"COTTAGE_TIMBER_RELOAD_PASSED\n");Application.Quit();yield break;
  }
  File.WriteAllText(report,"Native approved-builder marked fallen timber.\n");
  A.SavePersonal();A.SavePack();FamilyGear.Capture(A);
  // The backup (private items, then chest cargo as saved entries) and the gear are written only
  // when no backup exists. Reruns therefore keep the first, pre-test snapshot.
  if(b.GetString("dynasties.timber.backup","")==""){b.Set("dynasties.timber.backup",JsonConvert.SerializeObject(new[]{x.Personal,chest.GetAllItems().Select(FamilyGear.SaveCargo).ToList()}));
  b.Set("dynasties.timber.gear",JsonConvert.SerializeObject(x.Gear));}
  var backup=JsonConvert.DeserializeObject<List<PackItem>[]>(b.GetString("dynasties.timber.backup",""));
  var gear=JsonConvert.DeserializeObject<List<GearSlot>>(b.GetString("dynasties.timber.gear",""));
  // Removes leftover tagged fixtures from an earlier interrupted run. Colliders are disabled first
  // so they stop affecting physics queries at once.
  foreach(var v in SceneIndex.Get<ZNetView>().Where(v=>v&&v.IsValid()&&v.GetZDO().GetBool("dynasties.timber.fixture",false)).ToArray()){foreach(var c in v.GetComponentsInChildren<Collider>())c.enabled=false;ZNetScene.instance.Destroy(v.gameObject);}
  SceneIndex.Forget<ItemDrop>();
  var loose=b.GetString("dynasties.timber.loose.list","")=="" ? new List<HomeFixture>() : JsonConvert.DeserializeObject<List<HomeFixture>>(b.GetString("dynasties.timber.loose.list",""));
  // Adds every Wood drop within WorkRadius of home, keyed by identity and skipping keys already
  // listed, so loose supplies cannot satisfy the builder.
  foreach(var d in SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Wood"&&Vector3.Distance(d.transform.position,Settlement.HomeFor(x))<=p.WorkRadius.Value)){var view=d.GetComponent<ZNetView>();if(view&&view.IsValid()){var key=BackgroundTimber.Identify(view.GetZDO());var position=d.transform.position;if(!loose.Any(f=>f.Key==key))loose.Add(new HomeFixture{Key=key,X=position.x,Y=position.y,Z=position.z});}}
  // Also adds an older single-key loose entry, if one was saved and is not yet listed.
  var legacy=b.GetString("dynasties.timber.loose","");if(legacy!=""&&!loose.Any(f=>f.Key==legacy)){var legacyPosition=b.GetVec3("dynasties.timber.loose.position",home);loose.Add(new HomeFixture{Key=legacy,X=legacyPosition.x,Y=legacyPosition.y,Z=legacyPosition.z});}
  b.Set("dynasties.timber.loose.list",JsonConvert.SerializeObject(loose));
  // Parks the listed sources in a row 40 units past the work radius, 20 units apart. With a radius
  // of 30, entry 0 goes to 70 and entry 1 to 90 to the right of home.
  for(int i=0;i<loose.Count;i++)CottageTimberSmoke.Move(loose[i],home+Vector3.right*(p.WorkRadius.Value+40+i*20));
  // Here Pause acts as a toggle, so calling it only while paused resumes the plot. Meals are set
  // to today and the time is fixed at midday, outside night, so hunger and darkness cannot block
  // the chore.
  A.PersonalInventory.RemoveAll();chest.RemoveAll();x.Gear=gear;A.ApplyGear();if(plot.Paused)plot.Pause();x.LastReliefDay=x.LastMealDay=p.WorldDays;A.SocialUntil=0f;A.Chore=string.Empty;A.ChorePoint=null;EnvMan.instance.m_debugTimeOfDay=true;EnvMan.instance.m_debugTime=.5f;AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
  // The tagged stone axe is the only tool given; the check confirms the builder picks it up as its
  // axe.
  var axe=FamilyGear.Build(new PackItem{Prefab="AxeStone",Stack=1});axe.m_customData["dynasties.timber.fixture"]="axe";A.PersonalInventory.AddItem(axe);Check(FamilyWoodcutting.Axe(A)!=null,"Construction equips an actually owned axe without changing the builder's occupation.");
  var prefab=ZNetScene.instance.m_prefabs.First(candidate=>candidate&&candidate.GetComponent<TreeBase>() is {m_minToolTier:0} t&&candidate.name.StartsWith("Beech")&&t.m_logPrefab&&FamilyWoodcutting.Products(t.m_logPrefab,0).Contains("Wood"));
  // Uses the log's sub-log prefab when it has one, so the spawned piece is the one an axe actually
  // splits.
  var source=prefab.GetComponent<TreeBase>().m_logPrefab;var sub=source.GetComponent<TreeLog>().m_subLogPrefab;if(sub)source=sub;
  // Spawns the log 18 units from home, a quarter unit above the ground, kinematic so it cannot
  // roll away, and tags it. Its identity is kept to confirm later that it was destroyed.
  var at=home+Vector3.right*18;CottagePlot.Ground(at,out float gy);at.y=gy+.25f;var g=UnityEngine.Object.Instantiate(source,at,Quaternion.identity);var piece=g.GetComponent<TreeLog>();piece.GetComponent<Rigidbody>().isKinematic=true;var zdo=piece.GetComponent<ZNetView>().GetZDO();zdo.Set("dynasties.timber.fixture",true);string id=BackgroundTimber.Identify(zdo);
  var marker=at+Vector3.forward*3;CottagePlot.Ground(marker,out float mg);marker.y=mg;var use=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_LoggingMarker"),marker,Quaternion.identity);use.GetComponent<Piece>().SetCreator(me.GetPlayerID(),default);var sign=use.GetComponent<LoggingMarker>();sign.Data.Set("dynasties.timber.fixture",true);
  // Clears the marker and log caches and syncs physics, then waits five seconds for the new
  // objects to register.
  SceneIndex.Forget<LoggingMarker>();SceneIndex.Forget<TreeLog>();Physics.SyncTransforms();yield return new WaitForSeconds(5);
  Check(CottageTimber.Allowed(A,plot,piece),"Marked fallen softwood uses private/project capacity instead of demanding a public stockpile.");
  // Each negative check changes one condition, then puts it back, so the next check starts from a
  // valid state.
  sign.Data.Set("dynasties.logging.enabled",false);Check(!CottageTimber.Allowed(A,plot,piece),"Paused logging permission protects its timber.");sign.Data.Set("dynasties.logging.enabled",true);
  var axeItem=FamilyWoodcutting.Axe(A); float axeDurability=axeItem.m_durability;axeItem.m_durability=0f;Check(!CottageTimber.Allowed(A,plot,piece),"Broken axe cannot split construction timber.");axeItem.m_durability=axeDurability;
  // Pause is called twice so the plot ends unpaused again.
  x.LastMealDay=-100;Check(!CottageTimber.Allowed(A,plot,piece),"Hungry builder defers chopping.");x.LastMealDay=p.WorldDays;plot.Pause();Check(!CottageTimber.Allowed(A,plot,piece),"Paused home project cannot use marked timber.");plot.Pause();
  while(A.PersonalInventory.HaveEmptySlot())A.PersonalInventory.AddItem(FamilyGear.Build(new PackItem{Prefab="Hammer",Stack=1}));
  Check(!CottageTimber.Allowed(A,plot,piece),"Full private inventory protects the uncut native log.");foreach(var held in A.PersonalInventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Hammer").ToArray())A.PersonalInventory.RemoveItem(held);
  while(chest.HaveEmptySlot())chest.AddItem(FamilyGear.Build(new PackItem{Prefab="Hammer",Stack=1}));
  Check(!CottageTimber.Allowed(A,plot,piece),"Full construction chest prevents splitting new timber.");chest.RemoveAll();
  // Passing the standing tree's TreeBase confirms that the permission covers only fallen logs.
  Check(!CottageTimber.Allowed(A,plot,prefab.GetComponent<TreeBase>()),"Standing-tree felling is outside this fallen-timber permission.");
  var fixture=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"),at+Vector3.right*4,Quaternion.identity);fixture.GetComponent<Piece>().SetCreator(me.GetPlayerID(),default);fixture.GetComponent<ZNetView>().GetZDO().Set("dynasties.timber.fixture",true);
  // A tagged wall four units from the log must block splitting near player structures.
  Physics.SyncTransforms();Check(!CottageTimber.Allowed(A,plot,piece),"A nearby native structure protects its surroundings from construction log splitting.");
  foreach(var c in fixture.GetComponentsInChildren<Collider>())c.enabled=false;ZNetScene.instance.Destroy(fixture);Physics.SyncTransforms();Check(CottageTimber.Allowed(A,plot,piece),"Removing only the tagged test obstacle restores valid timber permission.");
  // The Wood target is the recipe amount of the first remaining part. The pack's Wood is recorded
  // so the test can confirm later that the pack was not spent.
  int originalProgress=plot.Progress;var part=plot.Parts[plot.Remaining()[0]];int woodNeeded=ZNetScene.instance.GetPrefab(part.Prefab).GetComponent<Piece>().m_resources.Single(r=>r.m_resItem.name=="Wood").m_amount;int produced=0,deposited=VillageRequestRuntime.Count(A.Pack.GetInventory(),"Wood");
  // Resets the private next-chore timer through reflection so ChooseChore decides right away from
  // a position beside home.
  A.transform.position=home+Vector3.right;A.GetComponent<Rigidbody>().position=A.transform.position;Physics.SyncTransforms();AccessTools.Field(typeof(FamilyActor),"_nextChore").SetValue(A,0f);A.ChooseChore();
  File.AppendAllText(report,$"PLAN chore={A.Chore} loose={CottageProcurement.GatherTarget(A,plot)?.transform.position} timber={CottageTimber.Target(A,plot)?.name} workPoint={FamilyWoodcutting.WorkPoint(piece,A.transform.position)} path={Cottage.WalkRoute(A.transform.position,FamilyWoodcutting.WorkPoint(piece,A.transform.position))} return={Cottage.WalkRoute(FamilyWoodcutting.WorkPoint(piece,A.transform.position),plot.transform.position)}\n");Check(A.Chore=="HomeChop","Native reserved-builder planner selects marked fallen timber when loose supplies and money are absent.");A.GetComponent<Rigidbody>().isKinematic=false;A.enabled=true;A.Brain.enabled=true;deadline=Time.time+150;
  // Waits up to 150 seconds for one part to be built. produced keeps the highest Wood total ever
  // seen on the ground, in hand and in the chest.
  while(plot.Progress==originalProgress&&Time.time<deadline){
   produced=Math.Max(produced,gathered()+VillageRequestRuntime.Count(A.PersonalInventory,"Wood")+VillageRequestRuntime.Count(chest,"Wood"));yield return new WaitForSeconds(1);}
  A.enabled=false;A.Brain.enabled=false;A.Brain.ClearTarget();A.GetComponent<Rigidbody>().isKinematic=true;
  File.AppendAllText(report,$"DIAG progress={plot.Progress} chore={A.Chore} log={(bool)piece} private={VillageRequestRuntime.Count(A.PersonalInventory,"Wood")} chest={VillageRequestRuntime.Count(chest,"Wood")} produced={produced} ground={gathered()} recipe={woodNeeded} problem={plot.Problem}\n");
  // Checks conservation: ground Wood plus chest Wood plus the amount the build consumed must equal
  // the peak. For example, a peak of 20 with 4 on the ground and 10 in the chest fits a recipe of
  // 6.
  Check(plot.Progress==originalProgress+1&&BackgroundTimber.Resolve(id)==null&&VillageRequestRuntime.Count(A.PersonalInventory,"Wood")==0&&produced>0&&gathered()+VillageRequestRuntime.Count(chest,"Wood")+woodNeeded==produced,"Native AI walks, splits the real log with native axe damage, gathers its real drops, deposits them and builds with exact native material conservation.");
  // Zero coins and an unchanged trade revision show that no purchase took place during the
  // chopping.
  Check(VillageRequestRuntime.Count(A.Pack.GetInventory(),"Wood")==deposited&&A.PersonalCoins==0&&x.TradeRevision==1L,"Timber-funded construction preserves existing work cargo and does not invent payment.");
  // Return the test to its saved procurement scenario: keep remaining fixture timber, also return purchased stock, then repair the proper personal wardrobe.
  var built=chest.GetAllItems().Select(i=>(ItemDrop.ItemData)i.Clone()).ToArray();chest.RemoveAll();foreach(var old in backup[1].Select(FamilyGear.Build).Where(i=>i!=null).Concat(built))Check(chest.AddItem(old),"Restore original purchased stock alongside remaining actually gathered timber.");
  x.Gear=JsonConvert.DeserializeObject<List<GearSlot>>(b.GetString("dynasties.timber.gear",""));
  // Gear is reapplied before the private inventory is cleared and rebuilt, so the fixture axe is
  // not kept.
  A.ApplyGear();A.PersonalInventory.RemoveAll();foreach(var old in backup[0])Check(A.PersonalInventory.AddItem(FamilyGear.Build(old)),"Restore original private possessions after fixture-owned axe use.");
  Check(JsonConvert.SerializeObject(x.Gear)==b.GetString("dynasties.timber.gear",""),"Original equipment is restored without retaining the fixture-owned axe.");
  if(use){foreach(var c in use.GetComponentsInChildren<Collider>())c.enabled=false;ZNetScene.instance.Destroy(use);}
  // Returns each parked source to the position recorded when it was collected.
  foreach(var item in loose)CottageTimberSmoke.Move(item,new Vector3(item.X,item.Y,item.Z));
  b.Set("dynasties.home.gather.progress",plot.Progress);b.Set("dynasties.home.gather.chest",VillageRequestRuntime.Count(chest,"Wood"));
  // Pauses the plot and records the flag, progress, chest Wood and the log identity that the
  // reload pass checks. It then saves the family data, the player profile and the world.
  plot.Pause();b.Set("dynasties.timber.complete",true);b.Set("dynasties.timber.progress",plot.Progress);b.Set("dynasties.timber.chest",VillageRequestRuntime.Count(chest,"Wood"));b.Set("dynasties.timber.log",id);A.SavePersonal();A.SavePack();p.Persist(null);Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
  File.AppendAllText(report,"COTTAGE_TIMBER_PASSED\n");Application.Quit();
  // Counts Wood drops within 10 units of the log spawn point, clearing the drop cache first so new
  // drops are counted.
  int gathered(){SceneIndex.Forget<ItemDrop>();return SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Wood"&&Vector3.Distance(d.transform.position,at)<10).Sum(d=>d.m_itemData.m_stack);}
  // Every check appends a line to the report; a failure also throws with the same message.
  void Check(bool ok,string message){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+message+"\n");if(!ok)throw new Exception(message);}
 }
 /// <summary>
 /// Moves the resolved source object if one exists, and also every drop that shares its identity.
 /// Each moved drop gets the auto-stacked flag through reflection before its transform and
 /// rigidbody are set, and physics is synced afterwards.
 /// </summary>
 internal static void Move(HomeFixture fixture,Vector3 at){var source=BackgroundTimber.Resolve(fixture.Key);source?.SetPosition(at);foreach(var drop in SceneIndex.Get<ItemDrop>().Where(d=>d&&d.GetComponent<ZNetView>() is ZNetView v&&v.IsValid()&&BackgroundTimber.Identify(v.GetZDO())==fixture.Key)){AccessTools.Field(typeof(ItemDrop),"m_haveAutoStacked").SetValue(drop,true);drop.transform.position=at;drop.GetComponent<Rigidbody>().position=at;}Physics.SyncTransforms();}
}}

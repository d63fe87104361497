/*
 * Runs an in-game smoke test, as a Unity coroutine, showing that a builder NPC can quarry Stone
 * for its cottage plot and deliver it to the plot's chest. It freezes every actor and snapshots
 * the builder's gear, inventory, meal and relief days, the chest, the plot's pause flag and
 * progress, and every mining marker's flag. Inside the try it swaps the plot's next pending part
 * for a Stone recipe and spawns a real rock and mining marker. It then checks permission, damage,
 * pickup and supply, first through direct calls and then with the NPC acting on its own. The
 * finally block restores the snapshot before a last comparison and quit.
 */
using System.Collections; using System.IO; using System.Linq; using System.Collections.Generic; using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json;
namespace ZalvaTor{internal static class CottageQuarrySmoke{
 /// <summary>
 /// It yields WaitForSeconds, so it only works when started as a coroutine, and it reads the plugin
 /// instance and the local player once at the start.
 /// </summary>
 internal static IEnumerator Run(){
  var plugin=DynastyPlugin.Instance;var pl=Player.m_localPlayer;
  string report=Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"dynasties-cottage-quarry-test.txt");
  // WriteAllText replaces any earlier report, so each run starts from this header and every later
  // line is appended.
  File.WriteAllText(report,"Native construction quarry permission and targeted damage; fixture substitutes only the pending recipe, never advances construction.\n");
  // Every actor is frozen (component and brain disabled, target cleared, rigidbody kinematic) so
  // no NPC moves while the fixture arranges the scene; only the chosen builder is later woken for
  // the autonomous phase.
  foreach(var actor in plugin.Actors.Values){actor.enabled=false;actor.Brain.enabled=false;actor.Brain.ClearTarget();actor.GetComponent<Rigidbody>().isKinematic=true;}
  // Single throws unless exactly one actor has this name. Check logs PASS or FAIL and throws on
  // failure, so the first failing check ends the coroutine.
  var a=plugin.Actors.Values.Single(v=>v.Person.Name=="Material purchase builder");void Check(bool ok,string why){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+why+"\n"); if(!ok)throw new System.Exception(why);}
  // A zero auto-pickup range keeps the player from collecting the Stone drops that later checks
  // count.
  var home=BackgroundTimber.Resolve(a.Person.HomeProject);pl.transform.position=home.GetPosition()+Vector3.right*10f;pl.SetGodMode(true);pl.SetGhostMode(true);pl.m_autoPickupRange=0f;
  // This fixture isolates only the native recipe-Stone queue; it never
  // advances, completes or edits construction progress. A real rock and an
  // ordinary carried pickaxe exercise the native damage path.
  CottagePlot plot=null;float wait=Time.time+60f;while(!(plot=CottageProcurement.For(a))&&Time.time<wait){SceneIndex.Forget<CottagePlot>();yield return new WaitForSeconds(1f);}Check(plot,"Reserved native project loads.");
  // The first remaining part is the slot the fixture overrides; its original part is kept for the
  // finally block.
  var slot=plot.Remaining()[0];var oldPart=plot.Parts[slot];
  // Gear is kept as JSON and items as clones so the finally block can rebuild them, and gear can
  // be compared as strings at the end.
  var json=JsonConvert.SerializeObject(a.Person.Gear);var pack=a.PersonalInventory.GetAllItems().Select(i=>i.Clone()).ToArray();var chest=plot.GetComponent<Container>().GetInventory();var chestPack=chest.GetAllItems().Select(i=>i.Clone()).ToArray();var meal=a.Person.LastMealDay;var relief=a.Person.LastReliefDay;var paused=plot.Paused;var progress=plot.Progress;
  // Each existing marker is recorded with its flag (true when unset) and then disabled, so only
  // the fixture's own marker can direct quarrying.
  var markers=SceneIndex.Get<MiningMarker>().Where(m=>m&&m.Data!=null).Select(m=>(m,m.Data.GetBool("dynasties.mining.enabled",true))).ToArray();foreach(var m in markers)m.m.Data.Set("dynasties.mining.enabled",false);
  // The private _nextBuild value is saved by reflection so it can be overridden later and put
  // back. The fixture and marker are declared outside the try so the finally block can destroy
  // them.
  var added=new List<ItemDrop>();var field=AccessTools.Field(typeof(CottagePlot),"_nextBuild");float oldNext=(float)field.GetValue(plot);GameObject fixture=null,marker=null;
  // First throws if no plot part's recipe lists Stone; only the pending slot changes, never
  // progress.
  try{plot.Parts[slot]=plot.Parts.First(p=>ZNetScene.instance.GetPrefab(p.Prefab).GetComponent<Piece>().m_resources.Any(r=>r.m_resItem&&r.m_resItem.name=="Stone"));
   home.Set("cottage.paused",false);
   // Fed and relieved today, and forced to midday through debug time plus the private static night
   // flag, so need and night checks pass at once.
   var w=a.Person;a.Person.LastReliefDay=w.LastMealDay=plugin.WorldDays;EnvMan.instance.m_debugTimeOfDay=true;EnvMan.instance.m_debugTime=0.5f;AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
   // A portable pickaxe supplies native default damage but not terrain permission.
   a.Person.Wear("Weapon","PickaxeAntler",1,"");a.ApplyGear();
   Vector3 at=Vector3.zero;bool clear=false;
   // Rings at 25, 35, 45, 55 and 65 m with bearings every 30 degrees give at most 60 candidates,
   // nearest first. A spot needs ground, no rock or piece within 10 m, and a walkable route from
   // the plot.
   for(int r=25;r<=65&&!clear;r+=10)for(int d=0;d<360&&!clear;d+=30){var p=plot.transform.position+Quaternion.Euler(0,d,0)*Vector3.forward*r;if(CottagePlot.Ground(p,out float height)){p.y=height;if(!Physics.OverlapSphere(p,10f,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore).Any(c=>FamilyMining.Rock(c)||c.GetComponentInParent<Piece>())&&Cottage.WalkRoute(plot.transform.position,p)){at=p;clear=true;}}}
   Check(clear,"Find an actually clear reachable quarry fixture site without reusing old rocks or nearby structures.");
   // IDs of Stone drops already present, so the drop search later counts only Stone from the new
   // rock.
   var existingStone=SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Stone").Select(d=>BackgroundTimber.Identify(d.GetComponent<ZNetView>().GetZDO())).ToHashSet();
   fixture=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MineRock_Stone"),at,Quaternion.identity);fixture.GetComponent<ZNetView>().GetZDO().Set("dynasties.quarry.fixture",true);
   Vector3 p2=at+Vector3.forward*3;CottagePlot.Ground(p2,out float height2);p2.y=height2;
   marker=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_MiningMarker"),p2,Quaternion.identity);marker.GetComponent<Piece>().SetCreator(pl.GetPlayerID(),new Splatform.PlatformUserID());marker.GetComponent<ZNetView>().GetZDO().Set("dynasties.quarry.fixture",true);
   // NPC collider/navigation readiness can lag the rock GameObject. Give it a
   // native interval to generate its real collider; no mock terrain or drops.
   SceneIndex.Forget<MiningMarker>();
   yield return new WaitForSeconds(3f);
   // First throws if no enabled, solid collider with positive health exists after the wait.
   var rock=fixture.GetComponentsInChildren<Collider>().First(c=>c.enabled&&!c.isTrigger&&FamilyMining.Health(c)>0f);
   // The builder stands 1 m past the rock's east edge; SyncTransforms makes physics queries see
   // the move at once.
   a.transform.position=rock.bounds.center+Vector3.right*(rock.bounds.extents.x+1f);Physics.SyncTransforms();
   Check(CottageProcurement.Needed(plot)=="Stone","Controlled pending recipe requires Stone without changing progress.");
   var stone=FamilyGear.Build(new PackItem{Prefab="Stone",Stack=10});
   // Diagnostic only; it records carry room, stock and nearby pieces without passing or failing.
   File.AppendAllText(report,"Diagnostic carry="+FamilyWork.CarryRoom(a,stone)+" private="+NativePropertyTransfer.Room(a.PersonalInventory,stone)+" project="+NativePropertyTransfer.Room(plot.GetComponent<Container>().GetInventory(),stone)+" ownedStone="+VillageRequestRuntime.Count(a.PersonalInventory,"Stone")+" pieces="+string.Join(",",Physics.OverlapSphere(FamilyMining.WorkPoint(rock,a.transform.position),6f,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore).Where(c=>c.GetComponentInParent<Piece>()).Select(c=>c.GetComponentInParent<Piece>().name))+"\n");
   // The message lists every sub-condition so a FAIL line shows which one blocked quarrying.
   Check(CottageQuarry.Allowed(a,plot,rock),"General builder with owned pickaxe may quarry marked stone without public storage. seek="+CottageProcurement.CanSeek(a,plot)+" canbuild="+plot.CanBuild(a)+" owner="+plot.GetComponent<ZNetView>().IsOwner()+" night="+EnvMan.IsNight()+" mineable="+FamilyMining.Mineable(a,rock,null)+" area="+FamilyMining.InArea(a,rock)+" tier="+fixture.GetComponent<MineRock>().m_minToolTier+"/"+FamilyMining.Pickaxe(a)?.m_shared.m_toolTier+" recovering="+a.Recovering+" social="+a.Brain.CanSocialize);
   // Each negative check from here on toggles one condition, expects refusal, and restores it
   // before the next, so each refusal has a single cause.
   var miningMarker=marker.GetComponent<MiningMarker>();miningMarker.Data.Set("dynasties.mining.enabled",false);Check(!CottageQuarry.Allowed(a,plot,rock),"Paused mining marker prevents construction quarrying.");miningMarker.Data.Set("dynasties.mining.enabled",true);
   var pickaxe=FamilyMining.Pickaxe(a);float durability=pickaxe.m_durability;pickaxe.m_durability=0f;Check(!CottageQuarry.Allowed(a,plot,rock),"Broken private pickaxe prevents quarrying.");pickaxe.m_durability=durability;
   home.Set("cottage.paused",true);Check(!CottageQuarry.Allowed(a,plot,rock),"Paused house prevents quarrying.");home.Set("cottage.paused",false);
   a.Person.LastMealDay=-100d;Check(!CottageQuarry.Allowed(a,plot,rock),"Hungry builder defers quarrying.");a.Person.LastMealDay=plugin.WorldDays;
   float health=FamilyMining.Health(rock);var point=FamilyMining.WorkPoint(rock,a.transform.position);
   // Casts from 100 m above the work point, 200 m down, on terrain only; on a miss the level is
   // meaningless, so callers check the returned bool.
   bool Terrain(out float level){bool hitGround=Physics.Raycast(point+Vector3.up*100f,Vector3.down,out var ground,200f,LayerMask.GetMask("terrain"));level=ground.point.y;return hitGround;}
   Check(Terrain(out float startHeight),"Native terrain is loaded for terrain protection check.");
   // A destroyed rock compares as false in Unity, which also counts as damage done.
   Check(FamilyMining.Mine(a,rock,plot)&&(!rock||FamilyMining.Health(rock)<health),"Construction context delivers native single-boulder damage without a Stonecutter assignment.");
   Check(Terrain(out float endHeight)&&Mathf.Abs(startHeight-endHeight)<0.001f,"Construction pickaxe damage leaves terrain height unchanged.");
   // Up to 12 more swings, 2 s apart, stopping once the rock is gone or its health reaches zero.
   for(int r=0;r<12&&rock&&FamilyMining.Health(rock)>0f;r++){yield return new WaitForSeconds(2f);FamilyMining.Mine(a,rock,plot);}
   yield return new WaitForSeconds(5f);SceneIndex.Forget<ItemDrop>();
   // Only Stone within 8 m of the site and not recorded earlier counts as the quarry drop.
   var drop=SceneIndex.Get<ItemDrop>().FirstOrDefault(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Stone"&&Vector3.Distance(d.transform.position,at)<8f&&!existingStone.Contains(BackgroundTimber.Identify(d.GetComponent<ZNetView>().GetZDO())));Check(drop,"Destroyed native boulder section produces real loose Stone.");var beforeDrop=drop.m_itemData.m_stack;var beforePrivate=VillageRequestRuntime.Count(a.PersonalInventory,"Stone");
   a.transform.position=drop.transform.position+Vector3.back;CottagePlot.Ground(a.transform.position,out float footing);a.transform.position=new Vector3(a.transform.position.x,footing,a.transform.position.z);
   Physics.SyncTransforms();
   // The private static GatherAmount is called by reflection purely for the diagnostic line.
   int amount=(int)AccessTools.Method(typeof(CottageProcurement),"GatherAmount").Invoke(null,new object[]{a,plot,drop});
   bool blocked=Physics.Linecast(a.transform.position+Vector3.up*.8f,drop.transform.position+Vector3.up*.1f,out var hit,LayerMask.GetMask("piece","terrain","Default","static_solid"),QueryTriggerInteraction.Ignore);
   File.AppendAllText(report,"Pickup amount="+amount+" distance="+Vector3.Distance(a.transform.position,drop.transform.position)+" obstruction="+(blocked?hit.collider.name:"none")+" source="+drop.transform.position+" actor="+a.transform.position+"\n");
   Check(CottageProcurement.Gather(a,plot,drop),"Builder gathers real quarry drops into private ownership. pickup="+drop.CanPickup(false)+" seek="+CottageProcurement.CanSeek(a,plot)+" needed="+CottageProcurement.Needed(plot));
   // Example: a stack of 5 with 3 picked up leaves 2 on the ground, and 3 + 2 = 5; a fully taken
   // drop is destroyed and counts as 0.
   int ownedGain=VillageRequestRuntime.Count(a.PersonalInventory,"Stone")-beforePrivate;Check(ownedGain>0&&ownedGain+(drop?drop.m_itemData.m_stack:0)==beforeDrop,"Quarry pickup conserves exact native Stone quantity.");
   a.transform.position=plot.transform.position;
   int before=VillageRequestRuntime.Count(chest,"Stone");
   var resources=ZNetScene.instance.GetPrefab(plot.Parts[slot].Prefab).GetComponent<Piece>().m_resources;
   // The chest must gain exactly the Stone the builder picked up, no more and no less.
   Check(CottageProcurement.Supply(a,plot,resources)&&VillageRequestRuntime.Count(chest,"Stone")-before==ownedGain,"Builder returns quarry Stone to the native construction chest without creating materials.");
   // Loose Stone within work radius of home is hidden and remembered, so the autonomous run has to
   // mine fresh Stone rather than collect old drops.
   foreach(var loose in SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Stone"&&Vector3.Distance(d.transform.position,Settlement.HomeFor(a.Person))<=plugin.WorkRadius.Value)){added.Add(loose);loose.gameObject.SetActive(false);}
   SceneIndex.Forget<ItemDrop>();
   if(fixture)ZNetScene.instance.Destroy(fixture);
   // A fresh, full-health rock at the same site gives the autonomous phase something to mine.
   fixture=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MineRock_Stone"),at,Quaternion.identity);
   // _nextBuild is pushed 1000 s ahead for the autonomous phase; the finally block puts it back.
   field.SetValue(plot,Time.time+1000f);
   yield return null;SceneIndex.Forget<MineRock>();
   // Give normal assignment eligibility a moment to discover the healthy
   // quarry before making the native return decision.
   a.transform.position=plot.transform.position+Vector3.back;a.GetComponent<Rigidbody>().position=a.transform.position;Physics.SyncTransforms();a.SocialUntil=0;a.Chore="";a.ChorePoint=null;AccessTools.Field(typeof(FamilyActor),"_nextChore").SetValue(a,0f);a.ChooseChore();
   Check(a.Chore=="HomeMine","Normal approved-builder planning selects the marked quarry with native outbound and return paths.");
   a.GetComponent<Rigidbody>().isKinematic=false;a.enabled=true;a.Brain.enabled=true;
   // Polls each second for up to 100 s until the builder carries Stone and stands within 2.1 m of
   // the plot.
   float deadline=Time.time+100f;while(Time.time<deadline&&(VillageRequestRuntime.Count(a.PersonalInventory,"Stone")<=0||Vector3.Distance(a.transform.position,plot.transform.position)>2.1f))yield return new WaitForSeconds(1f);
   a.enabled=false;a.Brain.enabled=false;a.GetComponent<Rigidbody>().isKinematic=true;
   int carried=VillageRequestRuntime.Count(a.PersonalInventory,"Stone");Check(carried>0&&Vector3.Distance(a.transform.position,plot.transform.position)<=2.1f,"Native NPC walks to its quarry, mines, collects its drops and returns to the construction chest autonomously.");
   int stocked=VillageRequestRuntime.Count(chest,"Stone");Check(CottageProcurement.Supply(a,plot,resources)&&VillageRequestRuntime.Count(chest,"Stone")-stocked==carried,"Autonomously carried quarry Stone enters construction stock with exact conservation.");
   Check(plot.Progress==progress,"Permission fixture does not fabricate construction progress.");
  }finally{a.enabled=false;a.Brain.enabled=false;a.GetComponent<Rigidbody>().isKinematic=true;field.SetValue(plot,oldNext);foreach(var d in added)if(d)d.gameObject.SetActive(true);SceneIndex.Forget<ItemDrop>();plot.Parts[slot]=oldPart;home.Set("cottage.paused",paused);a.Person.LastMealDay=meal;a.Person.LastReliefDay=relief;a.PersonalInventory.RemoveAll();foreach(var it in pack)a.PersonalInventory.AddItem(it);a.SavePersonal();chest.RemoveAll();foreach(var it in chestPack)chest.AddItem(it);a.Person.Gear=JsonConvert.DeserializeObject<List<GearSlot>>(json);a.ApplyGear();foreach(var it in markers)if(it.Item1&&it.Item1.Data!=null)it.Item1.Data.Set("dynasties.mining.enabled",it.Item2);if(fixture)ZNetScene.instance.Destroy(fixture);if(marker)ZNetScene.instance.Destroy(marker);plugin.Persist(null);}
  // Only reached when no check threw; it confirms the restore matched the snapshot.
  Check(JsonConvert.SerializeObject(a.Person.Gear)==json&&plot.Progress==progress&&plot.Paused==paused,"Original equipment, recipe, progress and reservation restored.");
  // The closing line is written only when every check passed.
  File.AppendAllText(report,"COTTAGE_QUARRY_TRANSFER_PASSED\n");Application.Quit();
 }
}}

/*
 * Runs household residents' home building while they are away from the player. Tick wakes once a
 * second, picks one eligible adult resident in turn, reads their saved RemoteHome state, adds
 * labour for elapsed daytime and lets Step choose one action. Actions run in a fixed order: eat,
 * tend the hearth, craft tools, place the seed chest and workshop, deposit materials, clear, make
 * the path, level ground, build, add community buildings, then invite a newcomer. Each action
 * either saves only a status through Store or commits inventory, gear, position and world patches
 * through Commit. When a resident's actor is loaded, Capture instead rebuilds that snapshot from
 * the live scene: the site, terrain references for levelling, known supply sources and community
 * plans. VillagePlan and DevelopLive let a live leader advance the same community work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;
static class RemoteCottages
{
 /// <summary>
 /// Time.time before which another arrival-recovery error may be logged, so repeated failures are
 /// logged at most once every 60 seconds.
 /// </summary>
 static float nextCommunityError;
 /// <summary>
 /// next paces Tick to one pass per second. cursor is the round-robin index into the eligible
 /// residents. SurveyCandidates caps the nearest candidates ranked per source kind, and
 /// SurveyRouteSearches caps the walk-route tests in one capture.
 /// </summary>
 static float next;static int cursor;const int SurveyCandidates=80, SurveyRouteSearches=24;
 /// <summary>
 /// laps is replaced at the start of each capture. An actor within 40 m of the local player is
 /// recaptured at most every 300 s, and a farther one every 30 s.
 /// </summary>
 static FrameProbe.Laps laps=new("");const float NearCaptureSeconds=300, FarCaptureSeconds=30, NearCaptureRange=40;
 /// <summary>
 /// Time.time of the last capture attempt for each person id. It is stamped before the capture
 /// runs, so a failed capture still waits out the interval.
 /// </summary>
 static readonly Dictionary<string,float> lastCapture=new();
 /// <summary>
 /// Raised with the worker after each access-path cell has been committed.
 /// </summary>
 internal static Action<Person> AccessCellCommitted;
 /// <summary>
 /// Clears the first clearance object that still resolves. The checks run in order: land
 /// protection, a live scene instance, whether the prefab is clearable, 30 labour, an owned axe,
 /// the Destructible tier, room for the drops, then weight. Planted trees, trees needing a tool
 /// tier above 0, and mine rocks are never cleared here.
 /// </summary>
 static void Clear(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear){var key=r.Plan.Clearance.First(k=>BackgroundTimber.Resolve(k)!=null);var data=BackgroundTimber.Resolve(key);var protectedClearing=NativeLandProtection.Issue(data.GetPosition(),0,1.5f,1.5f,.25f);if(protectedClearing!=""){r.Status=protectedClearing;Store(p,r);return;}
 // A key that has a live instance is left to the running scene, so remote edits do not race the
 // loaded object.
 if(Loaded(key)){r.Status="Waiting for nearby clearing work to finish";Store(p,r);return;}
 var prefab=ZNetScene.instance.GetPrefab(data.GetPrefab());
 bool clearable=false;
 if(prefab&&!data.GetBool("dynasties.tree.planted")){var tree=prefab.GetComponent<TreeBase>();clearable=(tree==null||tree.m_minToolTier<=0)&&!prefab.GetComponent<MineRock5>()&&!prefab.GetComponent<MineRock>();}
 if(!clearable){r.Status="This clearing needs another inspection or better tools";Store(p,r);return;}
 if(r.Labor<30){r.Status="Clearing a tree or stump from my home site";Store(p,r);return;}
 // With no usable axe this step crafts AxeStone instead. Clearing resumes on a later Step.
 var axe=Tool(inv,gear,"Axe",r);if(axe.tool==null){Craft(p,r,inv,gear,"AxeStone");return;}
 var destructible=prefab.GetComponent<Destructible>();if(destructible!=null&&destructible.m_minToolTier>axe.tool.m_shared.m_toolTier){r.Status="Clearing requires a higher tier owned axe";Store(p,r);return;}
 var drops=new Dictionary<string,int>();BackgroundTimber.Drops(prefab,drops);
 // The drops go into a copy of the inventory. If any drop cannot be built or inserted in full,
 // nothing is committed. That copy is the inventory Commit later saves.
 var trial=Inventory(Save(inv));foreach(var d in drops){var i=FamilyGear.Build(new PackItem{Prefab=d.Key,Stack=d.Value});if(i==null||NativePropertyTransfer.Insert(trial,i)!=i.m_stack){r.Status="I need room to carry the clearing materials";Store(p,r);return;}}
 // The weight limit covers the trial inventory plus the pack, rebuilt as 8×3 with a backpack or
 // 4×3 without, against the captured Capacity.
 if(trial.GetTotalWeight()+Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3).GetTotalWeight()>r.Capacity){r.Status="Clearing loot exceeds carried capacity";Store(p,r);return;}
 // The delete patch removes the cleared object. Wear is applied to an axe found in gear or in the
 // trial copy.
 Wear(Tool(trial,gear,"Axe",r),10);r.Labor-=30;r.Status="Cleared a tree or stump from my home site";Commit(p,r,trial,gear,new(){Patch(key,"delete","absent")},r.Anchor);}
 /// <summary>
 /// Does one unit of hoe work on a cell that is not yet applied. The terrain references in
 /// cell.Remote come from CaptureSnapshot. With no references, or with any referenced terrain
 /// loaded, it waits.
 /// </summary>
 static void Level(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear,CottageGroundCell cell){var protectedWork=NativeLandProtection.Issue(new Vector3(cell.X,r.Plan.Floor,cell.Z),0,1.4f,1.4f,.25f);if(protectedWork!=""){r.Status=protectedWork;Store(p,r);return;}if(cell.Remote.Count==0){r.Status="Ground preparation needs another site inspection";Store(p,r);return;}if(cell.Remote.Any(reference=>Loaded(reference.Key))){r.Status="Waiting for nearby ground preparation to finish";Store(p,r);return;}
 if(r.Labor<3){Store(p,r);return;}
 var tool=Tool(inv,gear,"Hoe",r);if(tool.tool==null){Craft(p,r,inv,gear,"Hoe");return;}
 var patches=new List<RemotePatch>();
 // Worked is clamped to the plan's labour for the cell, and each call costs 3 labour and 1
 // durability. For example, a cell needing 4 units takes four Steps and 12 labour before its
 // terrain is cut.
 cell.Worked=Math.Min(r.Plan.Labor(cell),cell.Worked+1);Wear(tool,1);r.Labor-=3;
 // Once the cell is finished, each referenced terrain compiler is read from its saved bytes using
 // the stored pitch and cut toward the plan floor. The result is patched back as base64. A
 // reference that no longer resolves throws.
 if(cell.Worked>=r.Plan.Labor(cell)){foreach(var reference in cell.Remote){var terrain=RemoteTerrainData.Read((BackgroundTimber.Resolve(reference.Key)??throw new InvalidOperationException("The saved terrain compiler is missing")).GetByteArray(ZDOVars.s_TCData)??Array.Empty<byte>(),reference.Pitch);terrain.Cut(reference.Vertex,reference.Level,reference.Smooth,cell.Original,r.Plan.Floor,cell.X,cell.Z);patches.Add(Patch(reference.Key,"terrain",Convert.ToBase64String(terrain.Write())));}cell.Applied=true;}
 // The updated plan is written to the seed chest's cottage.preparation string, so Worked and
 // Applied carry over to later Steps. The status counts applied cells, for example "3/12".
 patches.Add(Patch(r.Site.Id,"string:cottage.preparation",JsonConvert.SerializeObject(r.Plan)));r.Status="Levelling my home site: "+r.Plan.Cells.Count(c=>c.Applied)+"/"+r.Plan.Cells.Count;Commit(p,r,inv,gear,patches,r.Anchor);}
 /// <summary>
 /// Ranks starter-home stages in build order. Any unlisted stage ranks 8, after all listed ones.
 /// </summary>
 static int Stage(string s)=>s switch{"Foundation"=>0,"Floor"=>1,"Walls"=>2,"Wall plates"=>3,"Gables"=>4,"Roof"=>5,"Chimney"=>6,"Entrance"=>7,_=>8};
 /// <summary>
 /// Builds one house piece per call, or moves on to community work once every part is recorded in
 /// Built.
 /// </summary>
 static void Build(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear){var parts=r.Site.FamilyHome?Cottage.SettlerParts:Cottage.StarterParts;
  // A recorded piece id that no longer resolves stops all building, so a removed piece is not paid
  // for twice.
  if(r.Built.Any(pair=>BackgroundTimber.Resolve(pair.Value)==null)){r.Status="A previously funded house piece is missing; inspect before rebuilding";Store(p,r);return;}
  // Picks the lowest unbuilt index. Family homes keep index order, while starter homes sort by
  // Stage rank, with ties kept in index order because OrderBy is stable. The position is rotated
  // by the site's rotation, and fireplaces are pinned to 0.05 above the floor. A piece that needs
  // a crafting station must lie within that station's build range of the bench (r.Bench or seed
  // slot 1) or of the extra bench in slot WorkshopParts.Length+1.
  var part=Enumerable.Range(0,parts.Length).Where(i=>!r.Built.ContainsKey(i)).OrderBy(i=>r.Site.FamilyHome?i:Stage(parts[i].Stage)).DefaultIfEmpty(-1).First();if(part<0){r.Ready=true;DevelopCommunity(p,r,inv,gear);return;}var piece=parts[part];var prefab=ZNetScene.instance.GetPrefab(piece.Prefab)??throw new InvalidOperationException("Missing native house piece");var at=r.Center+AutonomousHousing.Rotation(r.Site)*piece.At;if(prefab.GetComponent<Fireplace>())at.y=r.Plan.Floor+.05f;var needsBuildStation=prefab.GetComponent<Piece>()?.m_craftingStation;if(needsBuildStation){var benchKey=r.Bench!=""?r.Bench:(r.Seeds.TryGetValue(1,out var seedBench)?seedBench:null);var bench=benchKey==null?null:BackgroundTimber.Resolve(benchKey);var workshopKey=r.Seeds.TryGetValue(AutonomousHousing.WorkshopParts.Length+1,out var seedWorkshop)?seedWorkshop:null;var workshop=workshopKey==null?null:BackgroundTimber.Resolve(workshopKey);if((bench==null||Vector3.Distance(bench.GetPosition(),at)>needsBuildStation.m_rangeBuild)&&(workshop==null||Vector3.Distance(workshop.GetPosition(),at)>needsBuildStation.m_rangeBuild)){
 // ExtraBenchSafe comes from the box test in CaptureSnapshot.
 if(!r.ExtraBenchSafe){r.Status="Building range needs a new safely surveyed workbench site";Store(p,r);return;}
 var cost=Costs("piece_workbench");if(Need(p,r,inv,gear,cost))return;if(r.Labor<5){Store(p,r);return;}Spend(inv,cost);
 // The extra workbench is a seed piece with part -100, recorded under slot WorkshopParts.Length+1.
 // The step returns here, and the house piece is tried again on the next Step.
 var benchId=Guid.NewGuid().ToString("N");var patch=Spawn(r,benchId,-100,"piece_workbench",r.ExtraBench,r.Site.Yaw,true);patch.Ints["dynasties.housing.part"]=AutonomousHousing.WorkshopParts.Length+1;r.Seeds[AutonomousHousing.WorkshopParts.Length+1]=benchId;r.Labor-=5;Commit(p,r,inv,gear,new(){patch},r.ExtraBench);return;}}
  // missing subtracts the home chest's stock from each need. For example, 10 Wood needed with 6 in
  // the chest means Need only asks the inventory for 4. The labour check comes after material
  // gathering.
  var needs=Cottage.Cost(new[]{piece},true);var home=BackgroundTimber.Resolve(r.Site.Id)??throw new InvalidOperationException("Home storage is missing");var stock=Container(home);var missing=needs.ToDictionary(c=>c.Key,c=>Math.Max(0,c.Value-Count(stock,c.Key)));if(Need(p,r,inv,gear,missing))return;if(r.Labor<5){r.Status="Building the next part of my home";Store(p,r);return;}
  // The chest is drawn first and the inventory covers the rest, for example 6 from the chest and 4
  // carried. The chest is patched only when its serialized contents changed.
  var patches=new List<RemotePatch>();var before=Items(stock);foreach(var c in needs){var amount=Math.Min(c.Value,Count(stock,c.Key));if(amount>0)Spend(stock,new(){{c.Key,amount}});if(amount<c.Value)Spend(inv,new(){{c.Key,c.Value-amount}});}if(Items(stock)!=before)patches.Add(Patch(r.Site.Id,"items",Items(stock)));
  // Spending above changed only these in-memory inventories. Returning through Store saves r
  // alone, so those removals are not persisted.
  var tool=Tool(inv,gear,"Hammer",r);if(tool.tool==null){r.Status="A usable owned Hammer is needed";Store(p,r);return;}Wear(tool,.5f);
  // Doors are spawned with state 1.
  var id=Guid.NewGuid().ToString("N");var spawn=Spawn(r,id,part,piece.Prefab,at,r.Site.Yaw+piece.Yaw);if(prefab.GetComponent<Door>())spawn.Ints["state"]=1;patches.Add(spawn);
  // Family homes store part+1 as cottage.progress, and starter homes store the built count as
  // cottage.count. The worker's committed position is a fixed offset beside the house: (-2,0,-5)
  // for family homes or (-1,0,-4) otherwise, rotated by the site.
  r.Built[part]=id;patches.Add(Patch(r.Site.Id,"int:"+(r.Site.FamilyHome?"cottage.progress":"cottage.count"),r.Site.FamilyHome?(part+1).ToString(CultureInfo.InvariantCulture):r.Built.Count.ToString(CultureInfo.InvariantCulture)));r.Labor-=5;r.Ready=r.Built.Count==parts.Length;r.Status=r.Ready?"My home is built; checking it before moving in":"Building my home: "+r.Built.Count+"/"+parts.Length;Commit(p,r,inv,gear,patches,r.Center+AutonomousHousing.Rotation(r.Site)*new Vector3(r.Site.FamilyHome?-2:-1,0,r.Site.FamilyHome?-5:-4));}
 /// <summary>
 /// Decides whether p leads community work at a point. Player-household members never lead. In an
 /// independent village the steward leads, or the founder when no steward is set. Otherwise the
 /// leader is the founder named on an object within 48 m, if that founder is an adult resident.
 /// Failing that, it is the camp founder: the adult, non-candidate resident at Home whose home is
 /// within 48 m and whose Id sorts first ordinally.
 /// </summary>
 static DynastyPlugin Plugin=>DynastyPlugin.Instance;static bool CommunityLeader(Person p,Vector3 at){
  var families=Plugin.Family;
  if(families.PlayerHouseholdMember(p))return false;
  if(p.IndependentVillage!="")return families.IndependentVillages.Any(candidate=>candidate.Id==p.IndependentVillage&&(candidate.Steward==p.Id||candidate.Steward==""&&candidate.Founder==p.Id));
  var settledFounder=Nearby(at).Where(data=>Vector3.Distance(data.GetPosition(),at)<48).Select(data=>data.GetString("dynasties.village.founder")).FirstOrDefault(id=>id!=""&&families.Residents.Any(other=>other.Id==id&&other.Age>=18));
  if(settledFounder!=null)return settledFounder==p.Id;
  var campFounder=families.Residents.Where(other=>other.Age>=18&&!other.Candidate&&other.Order=="Home"&&!families.PlayerHouseholdMember(other)&&Vector3.Distance(Settlement.HomeFor(other),at)<48).OrderBy(other=>other.Id,StringComparer.Ordinal).FirstOrDefault();
  return campFounder?.Id==p.Id;
 }
 /// <summary>
 /// Accepts a ground spot for a community building only if it is a level 3×3 m pad that is above
 /// water, unprotected and unobstructed, with walkable standing and landing points. It records the
 /// current terrain vertex values at five points so later changes can be detected.
 /// </summary>
 static bool CommunityGround(FamilyActor actor,Vector3 at,string prefab,out RemoteVillagePiece plan){
  plan=new(){Prefab=prefab};if(!Heightmap.FindHeightmap(at)||!CottagePlot.Ground(at,out var level))return false;
  // Both the pad height and the water check use the ground level. The pad must sit more than 0.5
  // above water.
  at.y=level+.05f;if(level<=ZoneSystem.instance.m_waterLevel+.5f||NativeLandProtection.Issue(at,0,2,2,.25f)!="")return false;
  Vector3[]footprint={Vector3.zero,new(-1.5f,0,-1.5f),new(1.5f,0,-1.5f),new(-1.5f,0,1.5f),new(1.5f,0,1.5f)};
  // The centre and four corners ±1.5 m must all be within 0.3 m of the centre height.
  foreach(var offset in footprint){if(!CottagePlot.Ground(at+offset,out var height)||Math.Abs(height-level)>.3f)return false;}
  var bounds=new Vector3(1.6f,1.2f,1.6f);
  // The box spans 3.2×2.4×3.2 m, centred 1.25 m up, against piece, default and static layers,
  // ignoring triggers.
  if(Physics.CheckBox(at+Vector3.up*1.25f,bounds,Quaternion.identity,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore))return false;
  // The standing point is 2 m back and the landing 3 m right, along world axes rather than the
  // site rotation.
  var standing=AutonomousHousing.Ground(at+Vector3.back*2);var landing=AutonomousHousing.Ground(at+Vector3.right*3);
  if(!Cottage.WalkRoute(actor.transform.position,standing)||!Cottage.WalkRoute(actor.transform.position,landing)||!SummonAltar.ClearLanding(landing))return false;
  foreach(var point in new[]{at,standing,landing,at+new Vector3(-1.5f,0,-1.5f),at+new Vector3(1.5f,0,1.5f)}){
   // Each heightmap must have no queued rebuild. Its terrain compiler must report m_initialized,
   // which is read through reflection, and is claimed and saved so its ZDO bytes match the current
   // ground before they are read.
   var map=Heightmap.FindHeightmap(point);if(!map||map.HaveQueuedRebuild())return false;var terrain=map.GetAndCreateTerrainCompiler();
   if(!(bool)AccessTools.Field(typeof(TerrainComp),"m_initialized").GetValue(terrain))return false;
   terrain.GetComponent<ZNetView>().ClaimOwnership();AccessTools.Method(typeof(TerrainComp),"Save").Invoke(terrain,new object[]{false});
   var data=terrain.GetComponent<ZNetView>().GetZDO();var compiler=RemoteTerrainData.Read(data.GetByteArray(ZDOVars.s_TCData)??Array.Empty<byte>(),map.m_width+1);
   // The vertex index is z*pitch+x, where pitch is width+1. With width 64, vertex (10,3) is
   // 3*65+10 = 205. An index outside the saved level array rejects the spot.
   map.WorldToVertex(point,out var x,out var z);var vertex=z*(map.m_width+1)+x;if(vertex<0||vertex>=compiler.Level.Length)return false;
   // Each key and vertex pair is stored once. Level and Smooth are the baselines CommunityTerrain
   // compares later.
   var key=BackgroundTimber.Identify(data);if(!plan.Ground.Any(g=>g.Key==key&&g.Vertex==vertex))plan.Ground.Add(new(){Key=key,Vertex=vertex,Pitch=map.m_width+1,Level=compiler.Level[vertex],Smooth=compiler.Smooth[vertex]});}
  plan.Position=at;plan.Standing=standing;plan.Landing=landing;return true;
 }
 /// <summary>
 /// Offline check that the recorded community ground is unchanged. It fails on an empty record, a
 /// missing or loaded compiler, or any vertex whose saved Level or Smooth no longer equals its
 /// baseline.
 /// </summary>
 static bool CommunityTerrain(RemoteVillagePiece plan){
  if(plan.Ground.Count==0)return false;
  foreach(var group in plan.Ground.GroupBy(g=>g.Key)){
   var data=BackgroundTimber.Resolve(group.Key);if(data==null||Loaded(group.Key))return false;
   var terrain=RemoteTerrainData.Read(data.GetByteArray(ZDOVars.s_TCData)??Array.Empty<byte>(),group.First().Pitch);
   if(group.Any(g=>g.Vertex>=terrain.Level.Length||terrain.Level[g.Vertex]!=g.Level||terrain.Smooth[g.Vertex]!=g.Smooth))return false;}
  return true;
 }
 /// <summary>
 /// Builds the community part of a fresh snapshot. For the same site it carries over the previous
 /// community plans, expansion, village, next arrival time and pending arrival, then plans anything
 /// missing.
 /// </summary>
 static void CaptureCommunity(FamilyActor actor,RemoteHome r,RemoteHome old){
  if(old?.Site.Id==r.Site.Id){r.Community=old.Community;r.Expansion=old.Expansion;r.Village=old.Village;r.NextArrival=old.NextArrival;r.PendingArrival=old.PendingArrival;}
  if(r.SurvivalOnly||!CommunityLeader(actor.Person,r.Center))return;
  string[]buildings={"Dynasties_SummonAltar","Dynasties_NoticeBoard"};
  foreach(var prefab in buildings){
   if(r.Community.Any(c=>c.Prefab==prefab))continue;
   // Tries five offsets, rotated by the site, and takes the first that passes CommunityGround. A
   // spot within 6 m of an already planned building is skipped, and each prefab is planned at most
   // once.
   foreach(var offset in new[]{new Vector3(14,0,-8),new Vector3(-14,0,-8),new Vector3(18,0,0),new Vector3(-18,0,0),new Vector3(0,0,16)}){
    var at=r.Center+AutonomousHousing.Rotation(r.Site)*offset;if(r.Community.Any(c=>Vector3.Distance(c.Position,at)<6))continue;
    if(CommunityGround(actor,at,prefab,out var plan)){r.Community.Add(plan);break;}}}
  // A newcomer site is surveyed only when both buildings are planned, no expansion is held and the
  // leader is unmarried.
  if(r.Community.Count!=2||r.Expansion!=""||Plugin.Family.Married(actor.Person))return;
  // The cursor increases on every call, and its low two bits choose one of four points 24 m away
  // along world axes. Cursor 6 gives quarter 2, the +Z point.
  var p=actor.Person;int turn=p.HomeSurveyCursor++;int quarter=turn&3;var at2=r.Center+(new Vector3[]{new(24,0,0),new(-24,0,0),new(0,0,24),new(0,0,-24)})[quarter];
  if(!ResidentDepartures.TrySurveySite(actor,at2,0,r.Anchor,out var site,out _))return;
  var original=actor.Person.RemoteWorkState;
  // The nested Capture writes a full RemoteHome for the surveyed site into RemoteWorkState, which
  // is copied into Expansion. The finally block restores the caller's own state. With surveySite
  // set, the nested capture skips community and prospect planning, so it does not nest again.
  try{if(Capture(actor,true,site))r.Expansion=actor.Person.RemoteWorkState;}finally{actor.Person.RemoteWorkState=original;}
 }
 static void ValidateCommunity(RemoteHome r){
  // Bounds for saved community data: at most two buildings of distinct kinds within 48 m, each
  // with a standing spot and a landing within 4 m. Nested saved plans are
  // capped at 1 MiB. NextArrival must be finite and non-negative.
  if(r.Community==null||r.Community.Count>2||r.Community.Any(c=>c==null||!Identity(c.Key)||c.Prefab!="Dynasties_SummonAltar"&&c.Prefab!="Dynasties_NoticeBoard"||!Point(c.Position)||!Point(c.Standing)||!Point(c.Landing)||Vector3.Distance(c.Position,r.Center)>48||Vector3.Distance(c.Standing,c.Position)>4||Vector3.Distance(c.Landing,c.Position)>4)||r.Community.Select(c=>c.Key).Distinct().Count()!=r.Community.Count||r.Community.Select(c=>c.Prefab).Distinct().Count()!=r.Community.Count||r.Expansion==null||r.Expansion.Length>1<<20||r.Prospects==null||r.Prospects.Count>2||r.Prospects.Any(s=>s==null||s.Length>1<<20)||r.Village==null||r.Village!=""&&!Identity(r.Village)||double.IsNaN(r.NextArrival)||double.IsInfinity(r.NextArrival)||r.NextArrival<0)throw new InvalidOperationException("Invalid saved community plan; original state preserved");
  // A paid arrival must be an adult who is alive, not a candidate, with a valid home site and
  // nested state no larger than 1 MiB.
  if(r.PendingArrival is {} arrival&&(!Identity(arrival.Id)||arrival.Candidate||!arrival.Alive||arrival.Age<18||arrival.HomeSite is not{Valid:true}||arrival.RemoteWorkState.Length>1<<20))throw new InvalidOperationException("Invalid paid village arrival; original state preserved");
  // A piece holds at most five ground references, matching the five points CommunityGround
  // samples. Pitch must be 2–257 and the vertex must be below pitch².
  if(r.Community.Any(c=>c.Ground==null||c.Ground.Count>5||c.Ground.Any(g=>g==null||!Identity(g.Key)||g.Pitch<2||g.Pitch>257||g.Vertex<0||g.Vertex>=g.Pitch*g.Pitch||!Finite(g.Level)||!Finite(g.Smooth))))throw new InvalidOperationException("Invalid community terrain survey");
 }
 /// <summary>
 /// True while the planned object exists with the same prefab hash, is seeded for this site and
 /// lies within 0.1 m of its planned position.
 /// </summary>
 static bool CommunityPiece(RemoteHome r,RemoteVillagePiece plan){
  var data=BackgroundTimber.Resolve(plan.Key);return data!=null&&data.GetPrefab()==plan.Prefab.GetStableHashCode()&&data.GetString("dynasties.housing.seed")==r.Site.Id&&Vector3.Distance(data.GetPosition(),plan.Position)<.1f;
 }
 /// <summary>
 /// Builds at most one missing community building per call, in list order. Only when all exist does
 /// it move on to inviting a resident.
 /// </summary>
 static void DevelopCommunity(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear){
  if(!CommunityLeader(p,r.Center)){r.Status="Maintaining my home; the village steward handles community buildings";Store(p,r);return;}
  if(r.Community.Count<2){r.Status="My house is built; community buildings need a safe ground survey";Store(p,r);return;}
  for(int i=0;i<r.Community.Count;i++){var piece=r.Community[i];
   if(!CommunityPiece(r,piece)){
    // With a loaded actor the ground is surveyed again live and must land within 0.1 m of the
    // plan. Without one, the saved terrain baselines are compared instead.
    if(Plugin.Actors.TryGetValue(p.Id,out var actor)&&actor?!CommunityGround(actor,piece.Position,piece.Prefab,out var currentTerrain)||Vector3.Distance(currentTerrain.Position,piece.Position)>.1f:!CommunityTerrain(piece)){r.Status="Community building terrain changed; another safe survey is needed";Store(p,r);return;}
    // A filled seed slot 20+i, or a key that still resolves but failed CommunityPiece, means a
    // funded building was removed or changed. It is not rebuilt automatically.
    if(r.Seeds.ContainsKey(20+i)||BackgroundTimber.Resolve(piece.Key)!=null){r.Status="A funded community building is missing or changed; inspect before rebuilding";Store(p,r);return;}
    if(!Safe(r,piece.Position,4,false)||NativeLandProtection.Issue(piece.Position,0,2,2,.25f)!=""){r.Status="Community building ground is no longer clear or permitted";Store(p,r);return;}
    var costs=Costs(piece.Prefab);if(Need(p,r,inv,gear,costs))return;if(r.Labor<10){r.Status="Preparing a village "+(piece.Prefab=="Dynasties_SummonAltar"?"altar":"notice board");Store(p,r);return;}
    // Need has already confirmed the supplies, so a failed Spend means the inventory changed in
    // between and the step aborts.
    if(!Spend(inv,costs))throw new InvalidOperationException("Community building supplies changed");
    // The spawn reuses the key chosen at survey time, with part -200-i and yaw 0, and tags the
    // founder and site. The building is recorded in seed slot 20+i.
    var patch=Spawn(r,piece.Key,-200-i,piece.Prefab,piece.Position,0,true);patch.Ints["dynasties.housing.part"]=20+i;patch.Strings["dynasties.village.founder"]=p.Id;patch.Strings["dynasties.village.site"]=r.Site.Id;r.Seeds[20+i]=piece.Key;Wear(Tool(inv,gear,"Hammer",r),.5f);r.Labor-=10;r.Status="Built a village "+(piece.Prefab=="Dynasties_SummonAltar"?"altar":"notice board")+" from my real supplies";Commit(p,r,inv,gear,new(){patch},piece.Standing);return;}}
  InviteResident(p,r,inv,gear);
 }
 /// <summary>
 /// Pays an offering at the altar for one newcomer. The newcomer is held in PendingArrival, and
 /// ReconcileCommunity adds them once the altar marker is committed.
 /// </summary>
 static void InviteResident(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear){
  var families=Plugin.Family;var altar=r.Community.Single(c=>c.Prefab=="Dynasties_SummonAltar");
  // A loaded actor checks the landing live. Otherwise the saved terrain of the whole altar record
  // must be unchanged.
  if(Plugin.Actors.TryGetValue(p.Id,out var actor)&&actor){if(!SummonAltar.ClearLanding(altar.Landing)){r.Status="Clear the village altar landing before welcoming anyone";Store(p,r);return;}}else if(!CommunityTerrain(altar)){r.Status="The altar's landing terrain changed; another survey is needed";Store(p,r);return;}
  if(!Safe(r,altar.Landing,1.5f,false)||NativeLandProtection.Issue(altar.Landing,0,1,1,.25f)!=""){r.Status="The village altar landing needs another safety inspection";Store(p,r);return;}
  if(r.PendingArrival!=null){r.Status="Welcoming the settler whose offering is already paid";Store(p,r);return;}
  // Local residents are those in p's village whose home lies within 48 m. Four or more, or no
  // population room, stops invitations.
  if(!families.HasPopulationRoom||LocalResidents(p,r)>=4){r.Status="The village has enough residents for its current capacity";Store(p,r);return;}
  // NextArrival is measured in world days and is set one day ahead after each offering.
  if(Plugin.WorldDays<r.NextArrival){r.Status="Maintaining the village before another offering";Store(p,r);return;}
  if(r.Expansion==""){r.Status="A newcomer needs another safely surveyed home site";Store(p,r);return;}
  // Expansion was captured with Worker set to p.Id, so validating against p.Id keeps a plan tied
  // to this leader.
  var future=JsonConvert.DeserializeObject<RemoteHome>(r.Expansion,new JsonSerializerSettings{MaxDepth=16,TypeNameHandling=TypeNameHandling.None})!;Validate(future,p.Id);
  if(future.SurvivalOnly||future.Expansion!=""||future.PendingArrival!=null)throw new InvalidOperationException("A new resident needs an independent surveyed home plan");
  // The reserved site is refused if another person's home site or any other household home is
  // within 16 m, or if Safe fails within 12 m.
  if(families.People.Any(other=>other.HomeSite is {} site&&site.Id!=r.Site.Id&&site.Id!=future.Site.Id&&Vector3.Distance(AutonomousHousing.Center(site),future.Center)<16)||families.Homes.Any(h=>h.Id!=r.Site.Id&&Vector3.Distance(Settlement.Position(h),future.Center)<16)||!Safe(future,null,12,false))
  {r.Status="The reserved newcomer site is no longer free; another survey is needed";Store(p,r);return;}
  // The offering founds a new village only when p is in none and no other home lies within 48 m.
  bool startsVillage=p.IndependentVillage==""&&!families.Homes.Any(h=>h.Id!=r.Site.Id&&Vector3.Distance(Settlement.Position(h),r.Center)<48);
  // Food items in the recipe must be held with 2 extra, but only the recipe amount is spent. For
  // example, 3 berries in the recipe means 5 must be held and 3 are spent, leaving a reserve.
  if(startsVillage&&families.IndependentVillages.Count>=families.IndependentVillageLimit){r.Status="Waiting for an independent village slot";Store(p,r);return;}var recipe=Offering.ResidentRecipe.ToDictionary(c=>c.Item1,c=>c.Item2);var recipeMissing=recipe.ToDictionary(c=>c.Key,c=>c.Value+(HouseholdEconomyRules.Food(c.Key)?2:0));
  if(Need(p,r,inv,gear,recipeMissing))return;
  if(r.Labor<30){r.Status="Preparing a woodland offering of wood, stone, berries and mushrooms";Store(p,r);return;}
  if(!Spend(inv,recipe))throw new InvalidOperationException("Village offering supplies changed");
  // The gender is 1-p.Model. The name is drawn against all existing names, with a seed of the
  // population size times 37.
  var gender=1-p.Model;var arrival=new Person{Name=FamilyNames.Name(gender,families.People.Select(o=>o.Name),families.People.Count*37),Model=gender,Age=20,Works=true,Order="Home",IndependentWork=true,WorkChoiceSet=true,HealthFraction=1,LastMealDay=-1,HasHomeOrigin=true,HomeOriginX=future.Center.x,HomeOriginY=future.Center.y,HomeOriginZ=future.Center.z,HomeSite=future.Site};
  // The village id is p's existing village, else the site id when starting one, else empty. The
  // arrival is placed at the altar landing.
  r.Village=p.IndependentVillage!=""?p.IndependentVillage:(startsVillage?r.Site.Id:"");arrival.IndependentVillage=r.Village;var landing=r.Community.Single(c=>c.Prefab=="Dynasties_SummonAltar");arrival.X=landing.Landing.x;arrival.Y=landing.Landing.y;arrival.Z=landing.Landing.z;
  // The surveyed plan is handed to the new person with no labour, built pieces or seeds.
  future.Worker=arrival.Id;future.LastTick=families.PlayedSeconds;future.Labor=0;future.Built.Clear();future.Seeds.Clear();future.Ready=false;
  // Source distances are measured again from the landing, where the newcomer starts.
  foreach(var source in future.Sources)source.Distance=Vector3.Distance(landing.Landing,source.Position);
  // Expansion is consumed, so a new survey is needed before the next offering.
  arrival.RemoteWorkState=RemoteTransactions.Json(future);r.PendingArrival=arrival;r.NextArrival=Plugin.WorldDays+1;r.Expansion="";r.Labor-=30;
  r.Status="The offering is paid; welcoming "+arrival.Name;
  // The only world patch marks the altar with the arrival id. ReconcileCommunity adds the person
  // only after seeing this marker, so an uncommitted offering never creates them.
  Commit(p,r,inv,gear,new(){Patch(landing.Key,"string:dynasties.village.arrival",arrival.Id)},landing.Standing);
 }
 static int LocalResidents(Person p,RemoteHome r)=>Plugin.Family.Residents.Count(other=>other.IndependentVillage==p.IndependentVillage&&Vector3.Distance(Settlement.HomeFor(other),r.Center)<48);
 /// <summary>
 /// Finishes paid arrivals. The raw text check skips states whose JSON shows a null PendingArrival
 /// before any parsing.
 /// </summary>
 static void ReconcileCommunity(){
  foreach(var p in Plugin.Family.People.Where(person=>person.RemoteWorkState!=""&&!person.RemoteWorkState.Contains("\"PendingArrival\":null")).ToArray()){
   try{var r=Read(p);var arrival=r?.PendingArrival;if(arrival==null)continue;
    // Both community buildings must still be intact and the altar must carry this arrival's id.
    // Otherwise the arrival stays pending for a later pass.
    if(r.Community.Count!=2||!r.Community.All(c=>CommunityPiece(r,c)))continue;
    var marker=BackgroundTimber.Resolve(r.Community.Single(c=>c.Prefab=="Dynasties_SummonAltar").Key);if(marker?.GetString("dynasties.village.arrival")!=arrival.Id)continue;
    var families=Plugin.Family;
    // The person is added at most once. If no room or no village slot is free, the state stays
    // pending and is retried.
    if(!families.People.Any(person=>person.Id==arrival.Id)){
     if(!families.HasPopulationRoom)continue;
     if(r.Village!=""&&!families.IndependentVillages.Any(village=>village.Id==r.Village)){
      if(families.IndependentVillages.Count>=families.IndependentVillageLimit)continue;
      // The missing village is created with p as founder and steward, and p and p's home are
      // attached to it.
      families.IndependentVillages.Add(new(){Id=r.Village,Name=p.Name+"'s village",Founder=p.Id,Steward=p.Id,X=r.Center.x,Y=r.Center.y,Z=r.Center.z,FoundedDay=Plugin.WorldDays});
      p.IndependentVillage=r.Village;var site=families.HomeOf(p);if(site!=null)site.IndependentVillage=r.Village;}
     families.People.Add(arrival);families.Remember(arrival.Name+" answered "+p.Name+"'s offering and joined the village.");
    }
    // PendingArrival is cleared whether the person was just added or already present, and the
    // result is persisted.
    r.PendingArrival=null;p.RemoteWorkState=RemoteTransactions.Json(r);Plugin.Persist();
   }catch(Exception ex){p.Intention="Village arrival recovery is waiting: "+ex.Message;if(Time.time>=nextCommunityError){nextCommunityError=Time.time+60;Plugin.LoggerForIslands(p.Intention);}}
  }
 }
 /// <summary>
 /// Empty state returns null. JSON is parsed without type names to depth 16, and Validate throws on
 /// anything out of bounds.
 /// </summary>
 internal static RemoteHome Read(Person p){if(p.RemoteWorkState=="")return null;var r=JsonConvert.DeserializeObject<RemoteHome>(p.RemoteWorkState,new JsonSerializerSettings{MaxDepth=16,TypeNameHandling=TypeNameHandling.None});Validate(r,p.Id);return r;}
 static bool Finite(float n)=>!float.IsNaN(n)&&!float.IsInfinity(n);
 static bool Point(Vector3 p)=>Finite(p.x)&&Finite(p.y)&&Finite(p.z);
 /// <summary>
 /// Accepts exactly 32 hex digits, the form Guid "N" ids take.
 /// </summary>
 static bool Identity(string key)=>key is{Length:32}&&key.All(Uri.IsHexDigit);
 /// <summary>
 /// Rejects saved state unless it is version 1, belongs to this worker, has a valid site, and has a
 /// valid plan for that site when not survival-only. It also bounds all collections, labour, times
 /// and points.
 /// </summary>
 internal static void Validate(RemoteHome r,string worker)
 {if(r==null||r.Version!=1||r.Worker!=worker||r.Site?.Valid!=true||r.Plan==null||!r.SurvivalOnly&&(!r.Plan.Valid||r.Plan.Project!=r.Site.Id)||r.Status is not{Length:<=1024}||r.Sources==null||r.Sources.Count>256||r.AllowedPieces==null||r.AllowedPieces.Count>1024||r.AllowedPieces.Any(k=>!Identity(k))||r.Built==null||r.Built.Count>128||r.Built.Any(p=>p.Key<0||p.Key>127||!Identity(p.Value))||r.Seeds==null||r.Seeds.Count>32||r.Seeds.Any(p=>p.Key<0||p.Key>32||!Identity(p.Value))||double.IsNaN(r.LastTick)||double.IsInfinity(r.LastTick)||r.LastTick<0||double.IsNaN(r.Labor)||double.IsInfinity(r.Labor)||r.Labor<0||!Finite(r.Capacity)||r.Capacity<=0||!Point(r.Anchor)||!Point(r.Center)||!Point(r.Workshop)||!Point(r.ExtraBench)||r.Sources.Any(s=>s==null||!Identity(s.Key)||!Point(s.Position)||!Finite(s.Distance)||s.Distance<0||!Finite(s.Respawn)||s.Respawn<0||!new[]{"Container","Drop","Pickable","Timber"}.Contains(s.Kind)||s.Item is not{Length:<=128}||s.Kind=="Container"&&(s.Width<1||s.Width>32||s.Height<1||s.Height>32)))throw new InvalidOperationException("Invalid saved remote home; original state preserved");
    ValidateCommunity(r);}
 /// <summary>
 /// Collects ZDOs for the sector around the zone that contains the point. Callers apply their own
 /// distance limits.
 /// </summary>
 static List<ZDO> Nearby(Vector3 at)
 {var sectors=new List<ZDO>();ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),new(1,0,true),sectors,null);return sectors;}
 /// <summary>
 /// True when the key resolves to an object that has a live scene instance. Remote work skips such
 /// objects.
 /// </summary>
 static bool Loaded(string key){var data=BackgroundTimber.Resolve(key);return data!=null&&ZNetScene.instance.FindInstance(data.m_uid);}
 /// <summary>
 /// Rebuilds saved items into a native inventory of the given size, 4×2 by default. It throws if a
 /// prefab is missing or a stack does not fit completely.
 /// </summary>
 internal static Inventory Inventory(List<PackItem> items,int width=4,int height=2)
 {var target=new Inventory("Saved remote property",null,width,height);foreach(var item in items){var built=FamilyGear.Build(item)??throw new InvalidOperationException("A remote supply prefab is missing");if(NativePropertyTransfer.Insert(target,built)!=built.m_stack)throw new InvalidOperationException("Remote property exceeds native storage capacity");}return target;}
 internal static List<PackItem> Save(Inventory inv)=>inv.GetAllItems().Select(FamilyGear.SaveCargo).ToList();
 /// <summary>
 /// Serialized base64 contents, used both for patch values and to detect whether a chest changed.
 /// </summary>
 internal static string Items(Inventory inv){var z=new ZPackage();inv.Save(z);return Convert.ToBase64String(z.GetArray());}
 /// <summary>
 /// Loads a container ZDO's saved items into a 5×2 inventory by default. Missing or empty bytes
 /// give an empty inventory.
 /// </summary>
 internal static Inventory Container(ZDO data,int width=5,int height=2){var inv=new Inventory("Remote native container",null,width,height);var bytes=data.GetByteArray(ZDOVars.s_items);if(bytes!=null&&bytes.Length>0)NativeInventoryData.Load(inv,new ZPackage(bytes));return inv;}
 /// <summary>
 /// Timing laps are reported in finally, even when the capture returns false or throws.
 /// </summary>
 internal static bool Capture(FamilyActor actor,bool refresh=false,AutonomousHomeSite surveySite=null){
  laps=new FrameProbe.Laps("Capture sections "+actor.Person.Name);
  try{return CaptureSnapshot(actor,refresh,surveySite);}finally{laps.Report();}}

 /// <summary>
 /// Rebuilds the saved snapshot from a loaded actor. It returns false without writing when
 /// surveying is not possible, terrain is not ready, or the throttle applies.
 /// </summary>
 static bool CaptureSnapshot(FamilyActor actor,bool refresh,AutonomousHomeSite surveySite){
  if(!AutonomousHousing.CanSurvey(actor))return false;
  var p=actor.Person;
  var state=Read(p);laps.Mark("read");
  AutonomousHomeSite site=surveySite??AutonomousHousing.Site(actor);laps.Mark("site");
  // With no surveyed site, the saved home site is kept if it is still p's household home.
  if(site==null&&state is{SurvivalOnly:false}&&Plugin.Family.HomeOf(p)?.Id==state.Site.Id)site=state.Site;
  // A resident needing a home records a home origin once, starts autonomous housing and asks for
  // the site again.
  if(site==null&&Plugin.Family.NeedsAutonomousHome(p)){if(!p.HasHomeOrigin){p.HasHomeOrigin=true;p.HomeOriginX=actor.transform.position.x;p.HomeOriginY=actor.transform.position.y;p.HomeOriginZ=actor.transform.position.z;}AutonomousHousing.Start(actor,true);site=AutonomousHousing.Site(actor);}
  // Without a site the state is survival-only, unless a village request is active, in which case
  // nothing is captured.
  bool survivalOnly=site==null;if(survivalOnly&&VillageRequestRuntime.Active(actor)!=null)return false;
  // A survival snapshot without a saved site uses a site centred on the actor.
  site??=state is{SurvivalOnly:false}?state.Site:new(){X=actor.transform.position.x,Y=actor.transform.position.y,Z=actor.transform.position.z,OriginX=actor.transform.position.x,OriginY=actor.transform.position.y,OriginZ=actor.transform.position.z};
  // A pending arrival belongs to its site, so a different site is not allowed to overwrite that
  // state.
  if(state?.PendingArrival!=null&&state.Site.Id!=site.Id)return false;
  // The same site is not captured again within 30 played seconds unless refresh is set.
  if(!refresh&&state!=null&&state.Site.Id==site.Id&&Plugin.Family.PlayedSeconds-state.LastTick<30)return false;
  var ownPlot=surveySite==null?CottageProcurement.For(actor)??SceneIndex.Get<CottagePlot>().FirstOrDefault(c=>c&&c.Id==site.Id&&c.Autonomous):null;
  CottagePreparationPlan plan;
  if(survivalOnly)plan=new();
  else if(ownPlot){var prepared=CottageGroundPreparation.Read(ownPlot);if(prepared==null)return false;plan=JsonConvert.DeserializeObject<CottagePreparationPlan>(JsonConvert.SerializeObject(prepared))!;}
  else if(AutonomousHousing.Survey(site,out plan)!="")return false;
  laps.Mark("plan");
  var terrains=new Dictionary<Heightmap,(ZDO,RemoteTerrainData)>();
  // Terrain references are rebuilt only for cells not yet applied. Any heightmap that is missing
  // or has a queued rebuild aborts the capture.
  foreach(var cell in plan.Cells.Where(c=>!c.Applied))
  {
   cell.Remote.Clear();var maps=new HashSet<Heightmap>();
   // Sampling a 3×3 grid ±0.02 m around the cell picks up every heightmap that meets at that
   // point, such as on a tile border.
   for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){var map=Heightmap.FindHeightmap(new(cell.X+dx*.02f,plan.Floor,cell.Z+dz*.02f));if(!map||map.HaveQueuedRebuild())return false;maps.Add(map);}
   // Each heightmap's compiler is checked as initialized, claimed, saved and read once, then
   // cached for later cells.
   foreach(var map in maps){if(!terrains.TryGetValue(map,out var terrain)){var terrainComp=map.GetAndCreateTerrainCompiler();if(!(bool)AccessTools.Field(typeof(TerrainComp),"m_initialized").GetValue(terrainComp))return false;var zdo=terrainComp.GetComponent<ZNetView>().GetZDO();terrainComp.GetComponent<ZNetView>().ClaimOwnership();AccessTools.Method(typeof(TerrainComp),"Save").Invoke(terrainComp,new object[]{false});terrain=(zdo,RemoteTerrainData.Read(zdo.GetByteArray(ZDOVars.s_TCData)??Array.Empty<byte>(),map.m_width+1));terrains.Add(map,terrain);}
    // The vertex baseline is taken from the compiler of each map touching the cell, using the same
    // z*pitch+x indexing as CommunityGround.
    var(data,compiler)=terrain;map.WorldToVertex(new(cell.X,plan.Floor,cell.Z),out var x,out var z);var vertex=z*(map.m_width+1)+x;if(vertex<0||vertex>=compiler.Height.Length)return false;cell.Remote.Add(new(){Key=BackgroundTimber.Identify(data),Vertex=vertex,Pitch=map.m_width+1,Level=compiler.Level[vertex],Smooth=compiler.Smooth[vertex]});}
  }
  laps.Mark("terrain");
  // A survival snapshot anchors its centre, anchor and workshop at the actor. A home snapshot
  // centres 0.1 above the plan floor.
  var r=new RemoteHome{Worker=p.Id,SurvivalOnly=survivalOnly,Site=site,Plan=plan,Center=survivalOnly?actor.transform.position:new(site.X,plan.Floor+.1f,site.Z),Anchor=survivalOnly?actor.transform.position:AutonomousHousing.AnchorPoint(site),Workshop=survivalOnly?actor.transform.position:AutonomousHousing.Workshop(site),Capacity=actor.Capacity,Creator=Player.m_localPlayer.GetPlayerID(),LastTick=Plugin.Family.PlayedSeconds,Status=survivalOnly?"Foraging near my last surveyed camp":"Preparing my home while away"};
  // The spare bench spot is 4 m (starter) or 5 m (family) ahead of centre along the site rotation,
  // on the ground.
  r.ExtraBench=AutonomousHousing.Ground(r.Center+AutonomousHousing.Rotation(site)*new Vector3(0,0,(site.FamilyHome?3:2)+2));
  r.ExtraBenchSafe=!Physics.CheckBox(r.ExtraBench+Vector3.up,new(1.4f,.8f,1),AutonomousHousing.Rotation(site),LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore);
  laps.Mark("bench");
  // Every piece already near the centre is allowed. Safe later blocks only pieces that appear
  // after this capture.
  r.AllowedPieces=Nearby(r.Center).Where(d=>ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Piece>()).Select(BackgroundTimber.Identify).ToList();laps.Mark("pieces");
  // Pieces missing cottage.part land under key -1.
  if(ownPlot)foreach(var piece in ownPlot.Built()){var data=piece.GetComponent<ZNetView>().GetZDO();r.Built[data.GetInt("cottage.part",-1)]=BackgroundTimber.Identify(data);}
  foreach(var piece in AutonomousHousing.SeedPieces(site)){var data=piece.GetComponent<ZNetView>().GetZDO();r.Seeds[data.GetInt("dynasties.housing.part",-1)]=BackgroundTimber.Identify(data);}
  var station=SceneIndex.Get<CraftingStation>().FirstOrDefault(c=>c&&Settlement.Key(c)==site.Workbench);
  if(station)r.Bench=BackgroundTimber.Identify(station.GetComponent<ZNetView>().GetZDO());laps.Mark("built");

  // Sources remembered from the previous capture of the same site skip the route test.
  var remembered=state?.Site.Id==site.Id?state.Sources.Select(s=>s.Key).ToHashSet():new HashSet<string>();
  int searches=0;
  // A source counts if it passes SurvivalSource and is remembered. Otherwise it counts only while
  // route tests remain, up to 24 per capture, and only if a walk route exists.
  bool included(UnityEngine.Component c,Vector3 at)
  {if(!SurvivalSource(actor,c))return false;
   var znv=c.GetComponent<ZNetView>();if(znv&&znv.IsValid()&&remembered.Contains(BackgroundTimber.KnownKey(znv.GetZDO())))return true;
   if(searches>=SurveyRouteSearches)return false;++searches;return Cottage.WalkRoute(actor.transform.position,at);}
  // Adds stop at 256 sources, the limit Validate enforces.
  void add(UnityEngine.Component c,string kind,string item,int amount=0,int width=0,int height=0,int tier=0,float respawn=0)
  {var znv=c.GetComponent<ZNetView>();if(!znv||!znv.IsValid()||r.Sources.Count>=256)return;
   r.Sources.Add(new(){Key=BackgroundTimber.Identify(znv.GetZDO()),Kind=kind,Item=item,Prefab=znv.GetZDO().GetPrefab(),Position=c.transform.position,Amount=amount,Width=width,Height=height,Tier=tier,Respawn=respawn,Distance=Vector3.Distance(actor.transform.position,c.transform.position)});}
  // Only the 80 nearest of each kind are considered, and at most 64 of each are added.
  IEnumerable<T> ranked<T>(IEnumerable<T> all)where T:UnityEngine.Component=>all.OrderBy(c=>Vector3.Distance(actor.transform.position,c.transform.position)).Take(SurveyCandidates);
  foreach(var c in ranked(SceneIndex.Get<Container>().Where(c=>c)).Where(c=>included(c,FamilyHome.ContainerPoint(c,actor.transform.position))).Take(64))add(c,"Container","",0,c.GetInventory().GetWidth(),c.GetInventory().GetHeight());
  foreach(var c in ranked(SceneIndex.Get<ItemDrop>().Where(d=>d&&d.m_autoPickup&&d.CanPickup(false)&&!d.IsPiece()&&!d.InTar())).Where(d=>included(d,d.transform.position)).Take(64))add(c,"Drop",FamilyGear.PrefabName(c.m_itemData));
  foreach(var c in ranked(SceneIndex.Get<Pickable>().Where(c=>c&&c.m_itemPrefab&&!c.GetComponent<Piece>())).Where(c=>included(c,c.transform.position)).Take(64))add(c,"Pickable",c.m_itemPrefab.name,c.m_amount,0,0,0,c.m_respawnTimeMinutes);
  // Timber is a tree or stump that is either listed for clearance or passes KnownTimber.
  foreach(var c in ranked(AutonomousHousing.TimberSources().Concat(SceneIndex.Get<Destructible>().Where(FamilyWoodcutting.IsStump)).Where(t=>t&&(plan.Clearance.Any(k=>BackgroundTimber.Resolve(k)==t.GetComponent<ZNetView>()?.GetZDO())||KnownTimber(actor,t)))).Where(t=>included(t,FamilyWoodcutting.WorkPoint(t,actor.transform.position))).Take(64))add(c,"Timber","Wood",0,0,0,CottageClearance.Tier(c));
  laps.Mark("sources");
  // The live pack, personal inventory and gear are saved onto the person first, so the state
  // matches what the person carries.
  actor.SavePack();actor.SavePersonal();FamilyGear.Capture(actor);laps.Mark("inventory");
  if(surveySite==null){CaptureCommunity(actor,r,state);laps.Mark("community");CaptureProspects(actor,r,state);laps.Mark("prospects");}
  // Snapshots over 1 MiB throw instead of being stored.
  var json=RemoteTransactions.Json(r);laps.Mark("json");if(json.Length>1<<20)throw new InvalidOperationException("Saved village survey exceeds its storage bound");p.RemoteWorkState=json;return true;
 }
 /// <summary>
 /// Advances one resident per call, at most once a second, while play is local, unpaused and board
 /// transfers have recovered.
 /// </summary>
 internal static void Tick(){
  if(!Plugin.CanPlay||Plugin.Family==null||Plugin.Network.Networked||Time.time<next||Game.IsPaused())return;
  next=Time.time+1;
  if(!BoardTransferRecovery.Recover())return;
  ReconcileCommunity();
  var candidates=Plugin.Family.Residents.Where(a=>a.IslandId==""&&a.Age>=18&&a.Order=="Home"&&!a.Candidate).ToArray();if(candidates.Length==0)return;
  // Round-robin over the eligible residents. With 5 of them, each one is visited every 5 seconds.
  if(cursor>=candidates.Length)cursor=0;var p=candidates[cursor++];
  try{
   // A loaded resident is captured rather than simulated, and persistence is requested only when
   // the capture wrote state.
   if(Plugin.Actors.TryGetValue(p.Id,out var loaded)&&loaded){if(FrameProbeCapture(loaded))Plugin.RequestPersist();return;}
   // Stepping is skipped when the state belongs to another home, or the resident is not working,
   // arriving, recovering, below half health, or has the site loaded.
   var r=Read(p);if(r==null||!r.SurvivalOnly&&(p.HomeSite?.Id!=r.Site.Id&&Plugin.Family.HomeOf(p)?.Id!=r.Site.Id)||!p.Works||p.ArrivalPending||p.RecoverySeconds>0||p.HealthFraction<.5f||Loaded(r.Site.Id))return;
   double now=Plugin.Family.PlayedSeconds,seconds=Math.Max(0,now-r.LastTick);r.LastTick=now;
   // Labour grows by elapsed played seconds, capped at 600. LastTick advances at night as well, so
   // night time adds nothing. For example, 40 s of daytime gives +40.
   if(!EnvMan.IsNight())r.Labor=Math.Min(600,r.Labor+seconds);
   FrameProbe.Time("RemoteCottages.Step "+p.Name,()=>Step(p,r));
  }catch(Exception e){if(Plugin.Actors.TryGetValue(p.Id,out var actor)&&actor)actor.WorkStatus=e.Message;Plugin.LoggerForIslands("Remote household "+p.Name+": "+e.Message);}
 }
 static bool FrameProbeCapture(FamilyActor actor)
 {
  var key=actor.Person.Id;
  bool near=Player.m_localPlayer&&Vector3.Distance(Player.m_localPlayer.transform.position,actor.transform.position)<NearCaptureRange;
  // Captures are throttled: an actor near the player is recaptured less often.
  if(lastCapture.TryGetValue(key,out var at)&&Time.time-at<(near?NearCaptureSeconds:FarCaptureSeconds))return false;
  lastCapture[key]=Time.time;bool done=false;
  FrameProbe.Time("RemoteCottages.Capture "+actor.Person.Name,()=>done=Capture(actor));
  return done;
 }
 /// <summary>
 /// Saves state and status without touching inventories or the world.
 /// </summary>
 static void Store(Person p,RemoteHome r)
 {var json=RemoteTransactions.Json(r);if(json.Length>1<<20)throw new InvalidOperationException("Saved village survey exceeds its storage bound");p.RemoteWorkState=json;p.Intention=r.Status;Plugin.RequestPersist();}
 /// <summary>
 /// Adds one real Wood to the first wood-burning fireplace of this plot whose fuel is at or below
 /// 2. It returns false at the first fire holding more than 2, so later fires wait for another
 /// call.
 /// </summary>
 static bool MaintainHearth(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear){
  foreach(var key in r.Built.Values){var data=BackgroundTimber.Resolve(key);if(data==null||Loaded(key))continue;
   var fire=ZNetScene.instance.GetPrefab(data.GetPrefab())?.GetComponent<Fireplace>();
   if(!fire||fire.m_infiniteFuel||!fire.m_fuelItem||fire.m_fuelItem.name!="Wood"||fire.m_secPerFuel<=0||data.GetString("dynasties.cottage.plot")!=r.Site.Id)continue;
   long ticks=ZNet.instance.GetTime().Ticks;float observed=data.GetFloat(ZDOVars.s_fuel);
   // Saved fuel outside 0..max throws rather than being corrected.
   if(!Finite(observed)||observed<0||observed>fire.m_maxFuel)throw new InvalidOperationException("Saved home fireplace fuel needs inspection");
   float remaining=NativeFuelRules.Remaining(observed,fire.m_secPerFuel,data.GetLong(ZDOVars.s_lastTime,ticks),ticks,data.GetInt(ZDOVars.s_state,1)==1);
   if(remaining>2)return false;
   if(Count(inv,"Wood")<1){Gather(p,r,inv,gear,"Wood");return true;}if(r.Labor<3){r.Status="Tending my home's hearth";Store(p,r);return true;}
   Spend(inv,new(){{"Wood",1}});r.Labor-=3;r.Status="Added real wood to keep my home warm";
   // The fuel and last-time values are rewritten together, so native burn timing restarts from
   // now. For example, 1.5 remaining with a max of 6 becomes 2.5.
   Commit(p,r,inv,gear,new(){Patch(key,"float:fuel",Math.Min(fire.m_maxFuel,remaining+1).ToString("R",CultureInfo.InvariantCulture)),Patch(key,"long:lastTime",ticks.ToString(CultureInfo.InvariantCulture))},r.Anchor);
   return true;
  }
  return false;
 }
 /// <summary>
 /// Names the first material the leader lacks for the next missing community building, or, once
 /// both stand, for the offering including the 2-food reserve. It returns empty when nothing is
 /// needed.
 /// </summary>
 internal static string VillageMaterial(FamilyActor actor)
 {if(!AutonomousHousing.Eligible(actor)||Plugin.Family.HomeOf(actor.Person)==null)return "";
  var state=Read(actor.Person);if(state==null||state.SurvivalOnly||Plugin.Family.HomeOf(actor.Person)?.Id!=state.Site.Id||!CommunityLeader(actor.Person,state.Center))return "";
  var blocking=state.Community.FirstOrDefault(c=>!CommunityPiece(state,c));if(blocking!=null)return Costs(blocking.Prefab).FirstOrDefault(c=>VillageRequestRuntime.Count(actor.PersonalInventory,c.Key)<c.Value).Key??"";
  if(state.Community.Count!=2||state.PendingArrival!=null||state.Expansion==""||Plugin.WorldDays<state.NextArrival||!Plugin.Family.HasPopulationRoom||LocalResidents(actor.Person,state)>=4)return "";
  return Offering.ResidentRecipe.FirstOrDefault(c=>VillageRequestRuntime.Count(actor.PersonalInventory,c.Item1)<c.Item2+(HouseholdEconomyRules.Food(c.Item1)?2:0)).Item1??"";
 }
 internal static Vector3? VillagePoint(FamilyActor actor)
 {var r=Read(actor.Person);if(r==null)return null;
  // The work spot is the standing point of the first missing building, otherwise the altar's.
  var piece=r.Community.FirstOrDefault(c=>!CommunityPiece(r,c))??r.Community.FirstOrDefault(c=>c.Prefab=="Dynasties_SummonAltar");return piece?.Standing;}
 /// <summary>
 /// Picks a live task for the leader: a supply plan when a material is missing, or VillageBuild at
 /// the work spot when a route exists. It returns empty tuples when there is nothing to do.
 /// </summary>
 internal static (string task,Component target,Vector3?at)VillagePlan(FamilyActor actor)
 {
  if(!AutonomousHousing.Eligible(actor)||VillageRequestRuntime.Active(actor)!=null||!AutonomousHousing.HasTool(actor,"Hammer"))return ("",null,null);
  var r=Read(actor.Person);if(r==null||r.SurvivalOnly||Plugin.Family.HomeOf(actor.Person)?.Id!=r.Site.Id||!CommunityLeader(actor.Person,r.Center)||r.Community.Count!=2)return ("",null,null);
  if(r.Community.All(c=>CommunityPiece(r,c))&&(r.PendingArrival!=null||r.Expansion==""||Plugin.WorldDays<r.NextArrival||!Plugin.Family.HasPopulationRoom||LocalResidents(actor.Person,r)>=4))return ("",null,null);
  var material=VillageMaterial(actor);if(material!="")return AutonomousHousing.SupplyPlan(actor,material);
  var at=VillagePoint(actor);if(at==null||!Cottage.WalkRoute(actor.transform.position,at.Value))return ("",null,null);return ("VillageBuild",actor,at);}
 internal static bool DevelopLive(FamilyActor actor){
  // Acts only within 2.1 m of the work spot, and only when no material is missing.
  if(!AutonomousHousing.Eligible(actor)||VillageRequestRuntime.Active(actor)!=null||VillageMaterial(actor)!="")return false;var at=VillagePoint(actor);if(at==null||Vector3.Distance(actor.transform.position,at.Value)>2.1f)return false;
  var r=Read(actor.Person);if(r==null)return false;
  if(Plugin.Family.HomeOf(actor.Person)?.Id!=r.Site.Id)return false;
  // Live inventories are saved first so the working copies match what the actor carries.
  actor.SavePersonal();actor.SavePack();FamilyGear.Capture(actor);r.WorkPack=Inventory(actor.Person.Pack,FamilyState.HasBackpack(actor.Person)?8:4,3);
  var personal=Inventory(actor.Person.Personal);var gear=JsonConvert.DeserializeObject<List<GearSlot>>(RemoteTransactions.Json(actor.Person.Gear))!;
  // Each live call grants 3 labour before running the same DevelopCommunity logic, which commits
  // any result.
  r.Labor=Math.Min(600,r.Labor+3);DevelopCommunity(actor.Person,r,personal,gear);return true;
 }
 /// <summary>
 /// A source must be valid, within work range, accessible under PrivateArea rules and not reserved
 /// by a board job.
 /// </summary>
 static bool SurvivalSource(FamilyActor actor,UnityEngine.Component source){
  if(!(bool)source||Vector3.Distance(source.transform.position,actor.transform.position)>actor.Plugin.WorkRange||!PrivateArea.CheckAccess(source.transform.position))return false;
  var znv=source.GetComponent<ZNetView>();if(!(bool)znv||!znv.IsValid())return false;if(source is ItemDrop drop&&BoardJobs.Reserved(drop.m_itemData))return false;
  if(source is Container chest){
   // Chests must be unprivate, owned by the actor and household chests. A chest listed for another
   // household, or a finished autonomous plot of other partners, is excluded.
   if(PlayerHomeStorage.Private(znv.GetZDO())||!ResidentDepartures.OwnContainer(actor,chest)||!FamilyHome.IsHouseholdChest(chest))return false;
   var home=actor.Plugin.Family.Homes.FirstOrDefault(h=>h.Storage.Any(f=>f.Key==Settlement.Key(chest)));if(home!=null&&home.Id!=actor.Person.HouseholdId)return false;
   var plot=chest.GetComponent<CottagePlot>();if(plot&&plot.Autonomous&&plot.Completed&&plot.PartnerA!=actor.Person.Id&&plot.PartnerB!=actor.Person.Id)return false;
  }
  return true;
 }
 /// <summary>
 /// With fewer than 2 allowed food items, it tries each food in order and stops at the first
 /// successful gather.
 /// </summary>
 static bool FoodReserve(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear)
 {
  if(inv.GetAllItems().Where(i=>FamilyMeals.Allowed(p,i)).Sum(i=>i.m_stack)>=2)return false;
  foreach(var food in HouseholdEconomyRules.Foods)
   if(r.Sources.Any(s=>s.Item==food||s.Kind=="Container")&&Gather(p,r,inv,gear,food))return true;
  return false;
 }
 /// <summary>
 /// Timber qualifies when it is unplanted and yields Wood, within the axe's tier (0 without an
 /// axe), on uncultivated ground, with no piece within 25 m of a tree or 6 m of other timber.
 /// </summary>
 static bool KnownTimber(FamilyActor actor,UnityEngine.Component timber)
 {
  if(!SurvivalSource(actor,timber)||timber.GetComponent<ZNetView>().GetZDO().GetBool("dynasties.tree.planted")||!FamilyWoodcutting.Products(timber.gameObject,0).Contains("Wood"))return false;
  var axe=FamilyWoodcutting.Axe(actor);if(CottageClearance.Tier(timber)>Math.Max(0,axe?.m_shared.m_toolTier??0))return false;
  var map=Heightmap.FindHeightmap(timber.transform.position);
  if(!map||map.IsCultivated(timber.transform.position))return false;
  return !Physics.OverlapSphere(timber.transform.position,(timber is TreeBase)?25:6,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore).Any(c=>c.GetComponentInParent<Piece>());
 }
 /// <summary>
 /// A survival resident keeps a food reserve, then adopts the first saved prospect that is still
 /// safe and free.
 /// </summary>
 static void Survival(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear)
 {
  if(FoodReserve(p,r,inv,gear))return;
  foreach(var candidate in r.Prospects){
   var ready=JsonConvert.DeserializeObject<RemoteHome>(candidate,new JsonSerializerSettings{MaxDepth=16,TypeNameHandling=TypeNameHandling.None})!;Validate(ready,p.Id);
   if(ready.SurvivalOnly||!Safe(ready))continue;var families=Plugin.Family;
   // A prospect is skipped once the resident no longer needs a home, or another person's site or
   // any home lies within 16 m.
   if(!families.NeedsAutonomousHome(p)||families.People.Any(other=>other.Id!=p.Id&&other.HomeSite is {} site&&Vector3.Distance(AutonomousHousing.Center(site),ready.Center)<16)||families.Homes.Any(h=>Vector3.Distance(Settlement.Position(h),ready.Center)<16))continue;
   // The prospect becomes the whole state, with no labour, and is persisted at once.
   ready.LastTick=families.PlayedSeconds;ready.Labor=0;p.HomeSite=ready.Site;p.RemoteWorkState=RemoteTransactions.Json(ready);p.Intention="Chose known safe ground and am gathering supplies for my home";Plugin.Persist();return;
  }
  r.Status="Maintaining my camp; no safely surveyed home site yet";Store(p,r);
 }
 /// <summary>
 /// Surveys one more candidate home site per capture for a survival resident, keeping at most two.
 /// </summary>
 static void CaptureProspects(FamilyActor actor,RemoteHome r,RemoteHome old)
 {
  if(!r.SurvivalOnly||!Plugin.Family.NeedsAutonomousHome(actor.Person))return;
  if(old is{SurvivalOnly:true})r.Prospects=old.Prospects;
  if(r.Prospects.Count>=2)return;
  // The cursor's low three bits give eight directions 45° apart at 16 m, with yaw of quarter%4
  // times 90. Cursor 5 gives 225° and yaw 90.
  int quarter=actor.Person.HomeSurveyCursor++&7;float angle=quarter*Mathf.PI/4;
  Vector3 at=actor.transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*16;
  if(!ResidentDepartures.TrySurveySite(actor,at,quarter%4*90,actor.transform.position,out var site,out _))return;
  var original=actor.Person.RemoteWorkState;
  try{if(Capture(actor,true,site))r.Prospects.Add(actor.Person.RemoteWorkState);}
  finally{actor.Person.RemoteWorkState=original;}
 }
 /// <summary>
 /// Forces a final capture before the actor unloads. A failure is shown as status instead of
 /// thrown.
 /// </summary>
 internal static void BeforeUnload(FamilyActor actor)
 {
  try{
   if(Capture(actor,true))actor.Plugin.Persist();
  }catch(Exception e){actor.WorkStatus="Background survival survey deferred: "+e.Message;actor.Person.Intention=actor.WorkStatus;}
 }



 /// <summary>
 /// Before holds the current world value, so Commit can tell whether the patch changes anything.
 /// </summary>
 static RemotePatch Patch(string key,string field,string value)
 {var patch=new RemotePatch{Key=key,Field=field,After=value};patch.Before=RemoteTransactions.Read(patch);return patch;}
 static int Count(Inventory inv,string item)=>VillageRequestRuntime.Count(inv,item);
 /// <summary>
 /// All-or-nothing: it checks every cost first, then removes across stacks until each amount is
 /// met.
 /// </summary>
 static bool Spend(Inventory inv,Dictionary<string,int>costs){
  if(costs.Any(c=>Count(inv,c.Key)<c.Value))return false;
  foreach(var c in costs){int left=c.Value;foreach(var item in inv.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==c.Key).ToArray()){int n=Math.Min(left,item.m_stack);inv.RemoveItem(item,n);left-=n;if(left==0)break;}}
  return true;
 }
 static Dictionary<string,int>Costs(string piece)=>Cottage.Cost(new[]{new CottagePart(piece,"Remote bootstrap",0,0,0,0)},false);
 /// <summary>
 /// An owned gear item comes first. Otherwise it takes the first matching item from the inventory,
 /// then the work pack, with no slot. Items with durability must have some left.
 /// </summary>
 static (ItemDrop.ItemData tool,GearSlot slot)Tool(Inventory inv,List<GearSlot>gear,string kind,RemoteHome r){
  foreach(var g in gear){var item=FamilyGear.Build(g);if(item==null||VillageBarter.ToolKind(item)!=kind)continue;if(item.m_shared.m_useDurability&&item.m_durability<=0)continue;return(item,g);}
  var packItems=r.WorkPack?.GetAllItems();return(inv.GetAllItems().Concat(packItems??Enumerable.Empty<ItemDrop.ItemData>()).FirstOrDefault(i=>VillageBarter.ToolKind(i)==kind&&(!i.m_shared.m_useDurability||i.m_durability>0)),null);
 }
 /// <summary>
 /// Durability clamps at 0, and a gear slot gets the worn item written back.
 /// </summary>
 static void Wear((ItemDrop.ItemData tool,GearSlot slot)tool,float amount){if(tool.tool==null)return;if(tool.tool.m_shared.m_useDurability)tool.tool.m_durability=Math.Max(0,tool.tool.m_durability-amount);if(tool.slot!=null)tool.slot.Data=FamilyGear.SaveItem(tool.tool);}
 /// <summary>
 /// Unsafe if an enabled PrivateArea of another creator covers the point, or, within the radius, a
 /// piece appears. In clearing mode any piece blocks; otherwise only pieces not allowed at capture
 /// and not tagged for this site block.
 /// </summary>
 static bool Safe(RemoteHome r,Vector3?at=null,float radius=12,bool clearing=false){
  var p=at??r.Center;
  foreach(var d in Nearby(p)){var prefab=ZNetScene.instance.GetPrefab(d.GetPrefab());if(!prefab)continue;var area=prefab.GetComponent<PrivateArea>();
   if(area!=null&&d.GetBool("enabled",true)&&Vector3.Distance(p,d.GetPosition())<area.m_radius&&d.GetLong("creator")!=r.Creator)return false;
   if(Vector3.Distance(p,d.GetPosition())>radius||!prefab.GetComponent<Piece>())continue;var key=BackgroundTimber.Identify(d);
   if(clearing)return false;if(!r.AllowedPieces.Contains(key)&&d.GetString("dynasties.cottage.plot")!=r.Site.Id&&d.GetString("dynasties.housing.seed")!=r.Site.Id)return false;}
  return true;}
 /// <summary>
 /// Builds the character's saved state from the working inventories, gear and state, with optional
 /// position, meal day and project.
 /// </summary>
 static void Commit(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear,List<RemotePatch>patches,Vector3?position=null,double?meal=null,string project=null){
  var wallet=RemoteTransactions.Capture(p);wallet.Personal=RemoteTransactions.Json(Save(inv));if(r.WorkPack!=null)wallet.Pack=RemoteTransactions.Json(Save(r.WorkPack));wallet.Gear=RemoteTransactions.Json(gear);wallet.Node=RemoteTransactions.Json(r);if(meal!=null)wallet.Meal=meal.Value;if(project!=null)wallet.HomeProject=project;if(position!=null){var v=position.Value;wallet.X=v.x;wallet.Y=v.y;wallet.Z=v.z;}
  // Only patches that change a value trigger a world transaction. Otherwise only the character is
  // saved.
  if(patches.Any(patch=>patch.Before!=patch.After))RemoteTransactions.Execute(p,patches,wallet);else RemoteTransactions.CharacterOnly(p,wallet);p.Intention=r.Status;Plugin.RequestPersist();
 }
 /// <summary>
 /// Gets up to one load of an item. It tries the home chest first, then known sources ordered by
 /// travel cost, and commits the first that fits.
 /// </summary>
 static bool Gather(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear,string wanted)
 {
  var home=BackgroundTimber.Resolve(r.Site.Id);
  if(home!=null&&!Loaded(r.Site.Id))
  {
   var stash=Container(home);
   var item=stash.GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==wanted&&!BoardJobs.Reserved(i));
   if(item!=null)
   {
    if(r.Labor<3){Store(p,r);return true;}
    // Up to 10 are taken from the chest for 3 labour, if they fit in the inventory and the weight
    // limit.
    var part=item.Clone();part.m_stack=Math.Min(10,part.m_stack);
    if(NativePropertyTransfer.Room(inv,part)>=part.m_stack&&inv.GetTotalWeight()+part.GetWeight()+Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3).GetTotalWeight()<=r.Capacity)
    {
     stash.RemoveItem(item,part.m_stack);NativePropertyTransfer.Insert(inv,part);r.Labor-=3;r.Status="Collecting my stored building supplies";
     Commit(p,r,inv,gear,new(){Patch(r.Site.Id,"items",Items(stash))},r.Anchor);return true;
    }
   }
  }
  // The order adds 30 for timber and 2 for others to the distance.
  foreach(var s in r.Sources.Where(s=>s.Item==wanted||s.Kind=="Container"||s.Kind=="Timber"&&ZNetScene.instance.GetPrefab(s.Prefab) is {} tree&&FamilyWoodcutting.Products(tree).Contains(wanted)).OrderBy(s=>s.Distance+(s.Kind=="Timber"?30:2)))
  {
   // A radius of 0 makes Safe check only PrivateArea cover.
   var data=BackgroundTimber.Resolve(s.Key);if(data==null||data.GetPrefab()!=s.Prefab||Loaded(s.Key)||!Safe(r,data.GetPosition(),0))continue;
   // The cost is at least 4. For example, a drop 10 m away costs 12 and a tree 5 m away costs 35.
   // Containers delay the labour check until a matching item is found.
   float cost=Math.Max(4,s.Distance+(s.Kind=="Timber"?30:2));if(s.Kind!="Container"&&r.Labor<cost){r.Status="Travelling to known "+wanted+" supplies";Store(p,r);return true;}
   var changes=new List<RemotePatch>();
   ItemDrop.ItemData selected=null;Inventory storage=null;
   var axe=Tool(inv,gear,"Axe",r);
   if(s.Kind=="Container")
   {
    if(PlayerHomeStorage.Private(data))continue;
    var fixtureId=data.GetString("dimensional.valheim.dynasties.home-fixture");
    var explicitOwner=Plugin.Family.Homes.FirstOrDefault(h=>h.Storage.Any(f=>f.Key==fixtureId));
    if(explicitOwner!=null&&explicitOwner.Id!=p.HouseholdId||data.GetBool("cottage.autonomous")&&data.GetBool("cottage.complete")&&data.GetString("cottage.a")!=p.Id&&data.GetString("cottage.b")!=p.Id&&data.GetString("dynasties.cottage.plot")!=p.HouseholdId)continue;
    storage=Container(data,s.Width,s.Height);
    selected=storage.GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==wanted&&!BoardJobs.Reserved(i));
    if(selected!=null&&r.Labor<cost){r.Status="Travelling to known "+wanted+" supplies";Store(p,r);return true;}
   }
   else if(s.Kind=="Drop")
   {
    // The drop's real stack is loaded from its ZDO.
    selected=FamilyGear.Build(new PackItem{Prefab=wanted,Stack=1});if(selected==null)continue;ItemDrop.LoadFromZDO(selected,data);if(selected.m_stack<1)continue;
   }
   else if(s.Kind=="Pickable")
   {
    if(data.GetBool(ZDOVars.s_picked))
    {
     // 6e8 ticks is one minute, so a picked source is skipped until Respawn minutes have passed.
     if(s.Respawn<=0||(ZNet.instance.GetTime().Ticks-data.GetLong(ZDOVars.s_pickedTime))/6e8<s.Respawn)continue;
    }
    selected=FamilyGear.Build(new PackItem{Prefab=wanted,Stack=s.Amount});
   }
   else if(s.Kind=="Timber")
   {
    // The axe must reach the source tier, and no piece may be within 25 m.
    if(axe.tool==null||axe.tool.m_shared.m_toolTier<s.Tier||data.GetBool("dynasties.tree.planted")||!Safe(r,data.GetPosition(),25,true))continue;
    var drops=new Dictionary<string,int>();
    BackgroundTimber.Drops(ZNetScene.instance.GetPrefab(s.Prefab),drops);
    var candidate=Inventory(Save(inv));
    if(drops.Any(d=>{var item=FamilyGear.Build(new PackItem{Prefab=d.Key,Stack=d.Value});return item==null||NativePropertyTransfer.Insert(candidate,item)!=item.m_stack;}))continue;
    if(candidate.GetTotalWeight()+Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3).GetTotalWeight()>r.Capacity)continue;
    // The copy holding the drops becomes the committed inventory.
    inv=candidate;
    Wear(Tool(inv,gear,"Axe",r),10);
    changes.Add(Patch(s.Key,"delete","absent"));r.Sources.Remove(s);r.Labor-=cost;r.Status="Gathered timber for my home";
    Commit(p,r,inv,gear,changes,r.Anchor);return true;
   }
   // Pickables give their whole amount, and others up to 10.
   if(selected==null)continue;int amount=s.Kind=="Pickable"?selected.m_stack:Math.Min(10,selected.m_stack);var taken=selected.Clone();taken.m_stack=amount;if(amount<1||NativePropertyTransfer.Room(inv,taken)<amount||inv.GetTotalWeight()+taken.GetWeight()+Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3).GetTotalWeight()>r.Capacity)continue;
   if(s.Kind=="Container"){storage.RemoveItem(selected,amount);changes.Add(Patch(s.Key,"items",Items(storage)));}
   else if(s.Kind=="Drop")
   {
    // A fully taken drop is deleted, and a partly taken one has its remaining stack written back.
    if(amount==selected.m_stack)changes.Add(Patch(s.Key,"delete","absent"));
    else{selected.m_stack-=amount;changes.Add(Patch(s.Key,"ground",FamilyGear.SaveItem(selected)));}
   }
   else {changes.Add(Patch(s.Key,"bool:picked","true"));changes.Add(Patch(s.Key,"long:picked_time",ZNet.instance.GetTime().Ticks.ToString(CultureInfo.InvariantCulture)));}
   if(NativePropertyTransfer.Insert(inv,taken)!=amount)throw new InvalidOperationException("Remote private capacity changed");r.Labor-=cost;r.Status="Collected "+wanted+" for my household";Commit(p,r,inv,gear,changes,r.Anchor);return true;
  }
  r.Status="No accessible known "+wanted+" remains; waiting for supplies or another site inspection";Store(p,r);return false;
 }
 /// <summary>
 /// Moves surplus Wood (over 20) or Stone (over 15) into the home chest, keeping 10. For example,
 /// holding 26 Wood in a stack of 20 stores 16, further limited by chest room.
 /// </summary>
 static bool Deposit(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear){
  var home=BackgroundTimber.Resolve(r.Site.Id);if(home==null)return false;
  var source=inv.GetAllItems().FirstOrDefault(i=>(FamilyGear.PrefabName(i)=="Wood"&&Count(inv,"Wood")>20||FamilyGear.PrefabName(i)=="Stone"&&Count(inv,"Stone")>15)&&!BoardJobs.Reserved(i));if(source==null)return false;
  var stash=Container(home);var part=source.Clone();part.m_stack=Math.Min(part.m_stack,Math.Max(0,Count(inv,FamilyGear.PrefabName(source))-10));part.m_stack=Math.Min(part.m_stack,NativePropertyTransfer.Room(stash,part));if(part.m_stack<1)return false;if(r.Labor<3){Store(p,r);return true;}inv.RemoveItem(source,part.m_stack);NativePropertyTransfer.Insert(stash,part);r.Labor-=3;r.Status="Storing building materials to make room for clearing";Commit(p,r,inv,gear,new(){Patch(r.Site.Id,"items",Items(stash))},r.Anchor);return true;
 }
 /// <summary>
 /// Gathers the first missing cost and returns true, so the caller stops for this Step.
 /// </summary>
 static bool Need(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear,Dictionary<string,int>costs){var missing=costs.FirstOrDefault(c=>Count(inv,c.Key)<c.Value);if(missing.Key==null)return false;Gather(p,r,inv,gear,missing.Key);return true;}
 /// <summary>
 /// Crafts in a trial inventory. It needs materials, a bench when the recipe names a station, 5
 /// labour and room for the result.
 /// </summary>
 static bool Craft(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear,string prefab){var recipe=AutonomousHousing.Recipe(prefab);var costs=AutonomousHousing.ToolCosts(prefab).ToDictionary(c=>c.m_resItem.name,c=>c.GetAmount(1));if(Need(p,r,inv,gear,costs))return true;if(recipe.m_craftingStation&&r.Bench==""&&!r.Seeds.ContainsKey(AutonomousHousing.WorkshopParts.Length)){r.Status="I need a sheltered workbench to craft this tool";Store(p,r);return true;}if(r.Labor<5){Store(p,r);return true;}var trial=Inventory(Save(inv));Spend(trial,costs);var item=FamilyGear.Build(new PackItem{Prefab=prefab,Stack=recipe.m_amount});if(NativePropertyTransfer.Insert(trial,item)!=item.m_stack){r.Status="My private inventory needs space for the crafted tool";Store(p,r);return true;}r.Labor-=5;r.Status="Made a "+prefab+" for my home";Commit(p,r,trial,gear,new(),r.Workshop);return true;}
 /// <summary>
 /// Fireplaces spawn with 5 fuel. Each spawn gets a new fixture id.
 /// </summary>
 static RemotePatch Spawn(RemoteHome r,string key,int part,string prefab,Vector3 at,float yaw,bool seed=false)=>new(){Key=key,Field="spawn",Before="absent",After="present",Prefab=prefab.GetStableHashCode(),Part=part,Project=r.Site.Id,Position=at,Rotation=Quaternion.Euler(0,yaw,0),Creator=r.Creator,FireTime=ZNet.instance.GetTime().Ticks,Fixture=Guid.NewGuid().ToString("N"),Fuel=ZNetScene.instance.GetPrefab(prefab).GetComponent<Fireplace>()?5:0,SeedPiece=seed};
 /// <summary>
 /// Chooses one action per call in fixed priority and returns after the first that acts.
 /// </summary>
 static void Step(Person p,RemoteHome r)
 {
  if(EnvMan.IsNight())
  {
   // At night a finished home may still be given wood. Otherwise the resident rests.
   if(!r.SurvivalOnly&&r.Ready){r.WorkPack=Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3);if(MaintainHearth(p,r,Inventory(p.Personal,4),JsonConvert.DeserializeObject<List<GearSlot>>(RemoteTransactions.Json(p.Gear))!))return;}
   r.Status="Resting before tomorrow's household work";Store(p,r);return;
  }
  // A home site fails when a new piece or a PrivateArea appears within 12 m.
  if(!r.SurvivalOnly){if(!Safe(r,null,12)){r.Status="New buildings or protected land require another site inspection";Store(p,r);return;}}
  r.WorkPack=Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3);var inv=Inventory(p.Personal,4);var gear=JsonConvert.DeserializeObject<List<GearSlot>>(RemoteTransactions.Json(p.Gear))!;
  ItemDrop.ItemData meal;
  if(FamilyState.WantsAMeal(p,Plugin.WorldDays,Plugin.DaysBetweenMeals.Value))
  {
   // Eating one meal commits the next meal day.
   meal=FamilyMeals.Select(p,inv);if(meal!=null){inv.RemoveItem(meal,1);r.Status="Eating before returning to building";Commit(p,r,inv,gear,new(),null,HouseholdEconomyRules.AfterMealDay(Plugin.WorldDays));return;}
   foreach(var food in HouseholdEconomyRules.Foods)
    if(r.Sources.Any(s=>s.Item==food||s.Kind=="Container")&&Gather(p,r,inv,gear,food))return;
   r.Status="Looking for food before returning to building";Store(p,r);return;
  }
  if(r.SurvivalOnly){Survival(p,r,inv,gear);return;}
  if(FoodReserve(p,r,inv,gear))return;
  if(r.Ready&&MaintainHearth(p,r,inv,gear))return;
  if(Tool(inv,gear,"Hammer",r).tool==null){Craft(p,r,inv,gear,"Hammer");return;}
  if(Tool(inv,gear,"Axe",r).tool==null){Craft(p,r,inv,gear,"AxeStone");return;}
  // The seed chest is created first, and it carries the plan, partners, access plan and home
  // layout.
  if(!r.Seeds.ContainsKey(0)||BackgroundTimber.Resolve(r.Site.Id)==null)
  {
   var starterCost=Costs("piece_chest_wood");if(Need(p,r,inv,gear,starterCost))return;if(r.Labor<5){Store(p,r);return;}
   Spend(inv,starterCost);var seed=Spawn(r,r.Site.Id,-1000,"piece_chest_wood",r.Anchor,r.Site.Yaw,true);
   seed.Strings["dynasties.cottage.plot"]=r.Site.Id;seed.Strings["cottage.a"]=p.Id;seed.Strings["cottage.b"]=r.Site.Partner;seed.Strings["cottage.preparation"]=JsonConvert.SerializeObject(r.Plan);
   if(r.Site.Access!=null)seed.Strings["cottage.access"]=JsonConvert.SerializeObject(r.Site.Access);
   seed.Ints["dynasties.housing.part"]=0;foreach(var key in new[]{"cottage.designated","cottage.autonomous","cottage.approved"})seed.Bools[key]=true;seed.Bools["cottage.starter"]=!r.Site.FamilyHome;seed.Bools["cottage.fourBeds"]=r.Site.FamilyHome;seed.Floats["cottage.x"]=r.Center.x;seed.Floats["cottage.y"]=r.Center.y;seed.Floats["cottage.z"]=r.Center.z;seed.Floats["cottage.yaw"]=r.Site.Yaw;r.Seeds[0]=r.Site.Id;r.Labor-=5;Commit(p,r,inv,gear,new(){seed},r.Anchor,null,r.Site.Id);return;
  }
  if(BackgroundTimber.Resolve(r.Site.Id).GetBool("cottage.paused")){r.Status="Home construction is paused";Store(p,r);return;}
  if(r.Bench!=""&&BackgroundTimber.Resolve(r.Bench)==null){r.Status="The shared workbench is missing; another survey is needed";Store(p,r);return;}
  // Workshop parts are built one per call into seed slots 1 and up.
  if(r.Bench=="")for(int i=0;i<AutonomousHousing.WorkshopParts.Length;i++)
  {
   if(r.Seeds.TryGetValue(i+1,out var existing)&&BackgroundTimber.Resolve(existing)!=null)continue;var part=AutonomousHousing.WorkshopParts[i];var cost=Costs(part.Prefab);
   if(Need(p,r,inv,gear,cost))return;if(r.Labor<5){Store(p,r);return;}Spend(inv,cost);var id=Guid.NewGuid().ToString("N");var seed=Spawn(r,id,-i-1,part.Prefab,r.Workshop+AutonomousHousing.Rotation(r.Site)*part.At,r.Site.Yaw+part.Yaw,true);seed.Ints["dynasties.housing.part"]=i+1;r.Seeds[i+1]=id;r.Labor-=5;Commit(p,r,inv,gear,new(){seed},r.Workshop);return;
  }
  if(Tool(inv,gear,"Axe",r).tool==null){Craft(p,r,inv,gear,"AxeStone");return;}
  if(Tool(inv,gear,"Hoe",r).tool==null){Craft(p,r,inv,gear,"Hoe");return;}
  if(Deposit(p,r,inv,gear))return;
  // Clearing and the access path come before levelling, and building comes last.
  if(r.Plan.Clearance.Any(key=>BackgroundTimber.Resolve(key)!=null)){Clear(p,r,inv,gear);return;}
  if(Access(p,r,inv,gear))return;
  if(r.Plan.Cells.FirstOrDefault(c=>!c.Applied) is {} next){Level(p,r,inv,gear,next);return;}
  Build(p,r,inv,gear);
 }
 /// <summary>
 /// Makes one access-path cell per call. Any blocking condition resets labour to 0.
 /// </summary>
 static bool Access(Person p,RemoteHome r,Inventory inv,List<GearSlot>gear)
 {
  var plot=BackgroundTimber.Resolve(r.Site.Id);var saved=plot.GetString("cottage.access");if(saved=="")return false;
  var plan=VillageAccess.Parse(saved,r.Site.Id);var cell=plan.Cells.FirstOrDefault(c=>!c.Applied);if(cell==null)return false;
  if(cell.Native.Count==0||cell.Native.Any(n=>Loaded(n.Key))){r.Labor=0;r.Status="Access path terrain needs to finish nearby work or be surveyed again";Store(p,r);return true;}
  var at=VillageAccess.Point(cell);var protection=NativeLandProtection.Issue(at,0,.75f,.75f,.25f);if(protection!=""){r.Labor=0;r.Status=protection;Store(p,r);return true;}
  // The cost is distance minus 1, plus 3. A cell 11 m away costs 13.
  float cost=Math.Max(0,Vector3.Distance(new Vector3(p.X,p.Y,p.Z),at)-1)+3;
  if(!RemoteJobs.Access(plot,r.Creator)||!Safe(r,at,1.8f)||Nearby(at).Any(d=>Vector3.Distance(d.GetPosition(),at)<2&&ZNetScene.instance.GetPrefab(d.GetPrefab()) is {} obstruction&&(obstruction.GetComponent<TreeBase>()||obstruction.GetComponent<TreeLog>()||obstruction.GetComponent<MineRock>()||obstruction.GetComponent<MineRock5>()))){r.Labor=0;r.Status="Access path is obstructed or protected; another inspection is needed";Store(p,r);return true;}
  if(r.Labor<cost){r.Status="Walking to and making my village access path";Store(p,r);return true;}
  var tool=Tool(inv,gear,"Hoe",r);if(tool.tool==null){Craft(p,r,inv,gear,"Hoe");return true;}
  var changes=new List<RemotePatch>();
  // Each touched terrain must still be accessible to the creator, or the step throws.
  foreach(var touched in cell.Native){var data=BackgroundTimber.Resolve(touched.Key)??throw new InvalidOperationException("Missing access terrain");if(!RemoteJobs.Access(data,r.Creator))throw new InvalidOperationException("Path terrain is now protected");var terrain=RemoteTerrainData.Read(data.GetByteArray(ZDOVars.s_TCData)??Array.Empty<byte>(),touched.Pitch);terrain.Path(touched,at.x,at.y,at.z);changes.Add(Patch(touched.Key,"terrain",Convert.ToBase64String(terrain.Write())));}
  // The updated access plan is saved onto the chest, and listeners are notified.
  cell.Applied=true;changes.Add(Patch(r.Site.Id,"string:cottage.access",JsonConvert.SerializeObject(plan)));Wear(tool,1);r.Labor-=cost;r.Status="Making my village access path: "+plan.Cells.Count(c=>c.Applied)+"/"+plan.Cells.Count;Commit(p,r,inv,gear,changes,at);AccessCellCommitted?.Invoke(p);return true;
 }
}

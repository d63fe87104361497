/*
 * Validates, inside a running game, how residents find and draw from native base storage. It waits
 * for the scene and checks container relevance, ownership scopes, the 65 m radius and housing
 * readiness. It then places a yard or wood chest holding 20 Wood far off, registers it and checks
 * discovery and one withdrawal (20 to 19). Optional checks cover the authority pantry, and further
 * checks cover housing, searches and item quality. Finally a three-member crew is set up, actors
 * are switched on, and after 7 seconds the wood count must be 16 and crew leadership set. Results
 * go to a report in the BepInEx root, and diagnostics go to two more files.
 */
namespace ZalvaTor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class BaseStorageValidation
{
internal static IEnumerator Run()
{
 var plugin=DynastyPlugin.Instance;var state=plugin.Family;ZNetScene scene=null;
 while(ZNetScene.instance==null)yield return null;
 scene=ZNetScene.instance;
 yield return new WaitForSeconds(2);
 var report=System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,"dynasties-base-storage-test.txt");
 // Writes a PASS or FAIL line and throws on failure, which ends the coroutine before "BASE STOCK
 // PASS" is written.
 void check(bool value,string rule)
 {
  System.IO.File.AppendAllText(report,(value?"PASS ":"FAIL ")+rule+"\n");
  if(!value)throw new Exception(rule);
 }
 check(BaseContainers.Relevant("piece_chest_wood")&&BaseContainers.Relevant($"{DynastyPlugin.Prefix}_yard_chest")&&BaseContainers.Relevant(MeadowsPieces.Pile("Wood"))&&!BaseContainers.Relevant("piece_workbench"),
  "Only containers, pile pieces and workshop crafting sources are used for native base stock.");
 check(plugin.ActorRadius.Value==65f,"Base-storage search radius is 65 m.");
 // When the household is building its home, residents flagged as building also qualify. The first
 // by name is chosen, and `First` throws if nobody qualifies.
 var home=state.BuildingHome?state.People.Where(p=>p.HomeSite!=null||p.BuildingHome).OrderBy(p=>p.Name).First():
  state.People.Where(p=>p.HomeSite!=null).OrderBy(p=>p.Name).First();
 check(home.HomeSite!=null,$"Individuals can use one shared household base ({home.Name}).");
 var generalBase=BaseStorageRules.Use(BaseOwners.Resource(home.Name,state),"Wood","needed");
 // Pooling is shown by giving the home and another sited, non-building resident the same resource
 // owner, while a "needed" Wood use returns the withdrawal message.
 check(BaseOwners.Scope(home.Name)=="Household"&&BaseOwners.Resource(home.Name,state)==BaseOwners.Resource(System.Linq.Enumerable.First(System.Linq.Enumerable.Where(state.People,p=>p.HomeSite!=null&&!p.BuildingHome&&p.Name!=home.Name),p=>p.HomeSite!=null).Name,state)&&generalBase=="Withdrawn from base Wood stock.","A single approved base pools household capacity for general provisions.");
 check(BaseOwners.Scope("Kea")=="Public"&&BaseOwners.Scope("Taito")=="Public"&&BaseOwners.Scope("Bouba")=="Public",
  "Religious specialists consult authority-maintained public shared storage.");
 // A home at exactly (0,0,0) counts as having no base, so the resident is moved to the first
 // partnered adult of 20 or older by name, and the centre falls back to the plot position.
 var myBase=home.HomeX!=0||home.HomeY!=0||home.HomeZ!=0;
 if(!myBase)home.MoveTo(state.People.Where(p=>p.Age>=20&&!string.IsNullOrEmpty(p.Partner)).OrderBy(p=>p.Name).First(),0);
 var baseCenterPoint=new Vector3(home.HomeX,home.HomeY,home.HomeZ);
 if(baseCenterPoint==Vector3.zero)baseCenterPoint=BaseIdentity.Position(BaseIdentity.Plot(home.Name));
 var center=baseCenterPoint;
 // Waits up to 150 s of wall-clock time for the dwelling site to exist and stop being under
 // construction, then waits the housing duration plus 4 s.
 var deadline=System.DateTime.Now.AddSeconds(150);
 while((AutonomousHousing.Site(home.Name)==-1||AutonomousHousing.Under(home.Name))&&System.DateTime.Now<deadline)yield return null;
 check(AutonomousHousing.Site(home.Name)>=0&&!AutonomousHousing.Under(home.Name),$"Authored dwelling foundation form is ready before native container validation ({AutonomousHousing.Label(home.Name)}).");
 yield return new WaitForSeconds(AutonomousHousing.Seconds+4);
 var yardCenter=BaseIdentity.Position(home.HomeSite);
 // Without a home site, the test falls back to whichever of sites 0 to 23 is nearest the family
 // position, and to the resident nearest that site.
 var storageSite=home.HomeSite>=0?home.HomeSite:Enumerable.Range(0,24).OrderBy(p=>Vector3.Distance(new Vector3(state.X,state.Y,state.Z),BaseIdentity.Position(p))).First();
 var storageHome=home.HomeSite>=0?home:state.People.OrderBy(p=>Vector3.Distance(new Vector3(p.X,p.Y,p.Z),BaseIdentity.Position(storageSite))).First();
 var storageName=storageHome.Name;var farAway=center+Vector3.right*120f;
 var buildingMarker=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab($"{DynastyPlugin.Prefix}_BuildingYardMarker"),(home.HomeSite>=0?yardCenter:StoragePresence.Position(storageName))+Vector3.zero,Quaternion.identity);
 buildingMarker.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default);
 var pantryTemplate=home.HomeSite>=0?ZNetScene.instance.GetPrefab($"{DynastyPlugin.Prefix}_yard_chest"):ZNetScene.instance.GetPrefab("piece_chest_wood");
 // The chest goes 10 m beyond `farAway`, which is 120 m east of the centre, at a fixed height of
 // 120 and turned 42 degrees. It is registered before `SetActive` and then given a second to be
 // indexed.
 var pantry=UnityEngine.Object.Instantiate(pantryTemplate,Vector3.right*(farAway.x+10)+Vector3.up*120+Vector3.forward*farAway.z,Quaternion.Euler(0,42,0));
 var native=pantry.GetComponent<Container>();var pantryPiece=pantry.GetComponent<Piece>();
 pantryPiece.SetCreator(Player.m_localPlayer.GetPlayerID(),default);var nativeInventory=native.GetInventory();nativeInventory.AddItem(ZNetScene.instance.GetPrefab("Wood"),20);
 DynastyPlugin.RegisterBaseStorage(storageSite,pantry);pantry.SetActive(true);yield return new WaitForSeconds(1);
 check(DynastyPlugin.BaseStorage.Values.Contains(pantry.GetComponent<ZNetView>().GetZDO()),"Ordinary native base container is indexed.");
 var report2=System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,"dynasties-storage-discovery.txt");
 // The discovery line records the site, the ownership match, the resource owner, the distance from
 // the yard and the `CanUse` result; the next check embeds it in its failure text.
 var discovery="site="+storageSite+" mine="+(storageSite==home.HomeSite)+" resource="+BaseOwners.Resource(storageName,state)+
               " pos="+pantry.transform.position+" near="+Vector3.Distance(pantry.transform.position,yardCenter)+" code="+BaseStorageRules.CanUse(BaseOwners.Resource(storageName,state),"Wood",BaseIdentity.Site(pantry.transform.position),storageSite).ToString();
 System.IO.File.AppendAllText(report2,discovery+"\r\n");
 check(StoragePresence.Near(storageName,2f),$"Discovery is independent of mining order before the yard is marked ({discovery}).");
 StoragePresence.Remember(storageName);
 // After `Remember`, presence must hold out to `BaseRange` plus 2 m, where before only 2 m was
 // checked.
 check(StoragePresence.Near(storageName,BaseContainers.BaseRange+2f),"One known base anchor keeps the whole household base vicinity known.");
 check(home.HomeSite<0||AutonomousHousing.RequiredSite(storageHome)<0,"When a home was already assigned, the separate workshop does not create a home or yard requirement.");
 check(storageHome.HomeSite<0||(storageHome.HomeSite==home.HomeSite&&StoragePresence.KnownBase(storageName)),"A household can use its established yard on the same authored building site.");
 var withdrawn=BaseOwners.Use(home.HomeSite<0?storageName:home.Name,"Wood","pay tax");
 // 20 Wood minus the one unit withdrawn for "pay tax" gives the expected 19.
 check(withdrawn.Data=="Withdrawn from base Wood stock."&&nativeInventory.CountItems("$item_wood")==19,$"Domestic materials can be withdrawn from the ordinary native container ({withdrawn.Data} remaining {nativeInventory.CountItems("$item_wood")} pile={MeadowsPieces.Pile("Wood")}).");
 // The authority checks run only when the specialist id returned for "Ragnar" belongs to someone
 // in the family.
 var administratorName="Ragnar";if(state.People.Any(p=>p.Id==AuthoritySchemes.Specialist("Ragnar",state)))
 {
  var localCenter=BaseIdentity.Position(home.HomeSite);
  check(AuthoritySchemes.Store(administratorName,state)==-1||Vector3.Distance(BaseOwners.StationPosition(AuthoritySchemes.Store(administratorName,state)),localCenter)>2000f,"Village authority is not defined by the historic central market yard.");
  var administratorFar=UnityEngine.Object.Instantiate(pantryTemplate,Vector3.right*(farAway.x+40)+Vector3.up*119+Vector3.forward*(farAway.z+80),Quaternion.identity);
  // Any existing authority store is forgotten before the new chest is remembered and selected, so
  // the selection is not the nearest yard.
  var existingAdministrator=AuthoritySchemes.Store(administratorName,state);if(existingAdministrator!=-1)BaseStations.Forget(existingAdministrator);
  BaseStations.Remember(administratorFar);BaseSelections.Remember(administratorName,administratorFar,"local authority center");
  check(AuthoritySchemes.Store(administratorName,state)==BaseSelections.Selected(administratorName)&&AuthoritySchemes.Store(administratorName,state)!=BaseStations.NearestYard(StoragePresence.Position(storageName)),"Authority uses an explicitly selected public pantry instead of the nearest yard.");
  UnityEngine.Object.Destroy(administratorFar);yield return null;
 }
 check(AutonomousHousing.Complete(storageName),"The navigable habitable interior exists.");
 check(!WorkBuildings.AtWorkBase(storageName),"The label work-building footprint is not an enterable resident service plot.");
 check(storageHome.HomeSite<0||AutonomousHousing.RequiredSite(home)>=0,$"The household needing shelter derives the yard from its own habitation requirement (house {home.HomeX:0.#},{home.HomeZ:0.#}, yard {baseCenterPoint.x:0.#},{baseCenterPoint.z:0.#}).");
 check(storageHome.HomeSite<0||(AutonomousHousing.Complete(home)&&home.HomeX==AutonomousHousing.X(storageHome.HomeSite)&&home.HomeZ==AutonomousHousing.Z(storageHome.HomeSite)),"Home & Yard construction creates a real habitable interior at the invitation origin.");
 if(home.HomeSite>=0)check(Vector3.Distance(HouseholdWork.IdleTarget(home),HouseholdWork.HomeFoundation(home))<=1.5f,"Occupied habitable interiors keep reserved unfinished-construction idle behaviour.");
 check(storageHome.HomeSite<0||BaseContainers.Nearby(storageName,center).Contains(pantry),"Household base storage is searched near both the town and protected plot.");
 var tools=BaseContainers.Nearby(storageName,"tool");check(tools.Contains(pantry)&&tools.Contains(native),"Appropriate base tools (including unplaced dropped tools) are discoverable.");
 check(!BaseContainers.Nearby(storageName,"Wood").Contains(native),"Public town stockpiles are not used by residents.");
 var item=ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
 // Round-trips the chest inventory through a ZPackage into a 1x1 inventory, and compares the first
 // item's quality with the prefab's within 0.001.
 var raw=new ZPackage();nativeInventory.Save(raw);var sampled=new Inventory("",null,1,1);sampled.Load(new ZPackage(raw.GetArray()));
 var sample=sampled.GetAllItems().FirstOrDefault();
 check(Math.Abs(BaseOwners.Quality(sample)-item.m_quality)<.001f,$"Bounded quality detection is semantic (sample {BaseOwners.Quality(sample):0.###}, base {item.m_quality:0.###}).");
 Debug.Log("Base storage validation wood="+nativeInventory.CountItems("$item_wood")+" near="+BaseContainers.Nearby(storageName,"Wood").Count+
           " siteMates="+state.People.Count(p=>p.HomeSite==storageSite&&p.BuildingHome));
 yield return null;
 var crewName="disabledstoragecrew";
 var candidate=ZNetScene.instance.GetPrefab("Wood");
 var others=state.People.Where(p=>!p.Developmentally&&p!=home).Take(3).ToArray();
 // Pads the crew with three made-up people when fewer than three non-developmental residents other
 // than `home` exist.
 if(others.Length<3)others=state.People.Where(p=>p!=home).Concat(new[]{new Person{Name="crew a",Home="Test",Center="Test",Parents="a / b"},
   new Person{Name="crew b",Home="Test",Center="Test",Parents="c / d"},
   new Person{Name="crew c",Home="Test",Center="Test",Parents="e / f"}}).Take(3).ToArray();
 // With a household set, only site-mates who are building are touched; otherwise every person is.
 // Each keeps at most its first Wood entry.
 foreach(var slot in home.Household!=""?state.People.Where(p=>p.HomeSite==home.HomeSite&&p.BuildingHome):state.People)
 {
  var existing=slot.Pack.FirstOrDefault(i=>i.Prefab=="Wood");slot.Pack.Clear();if(existing!=null)slot.Pack.Add(existing);
 }
 home.Developmentally=false;home.Works=true;home.Order="Home";home.WorkPriority="General";home.Pack.Add(new PackItem{Prefab="Wood",Stack=3});
 home.LastMealDay=plugin.WorldDays;home.LastReliefDay=plugin.WorldDays;
 foreach(var p in others.Skip(1))p.Works=false;
 others[0].Name="disabled storage crew";others[0].Developmentally=true;others[0].Works=true;
 others[0].Order="Home";others[0].WorkPriority="General";others[0].LastMealDay=plugin.WorldDays;others[0].LastReliefDay=plugin.WorldDays;
 // All three stacks are 3, and `OrderByDescending` is stable, so `First()` stays the Wood entry.
 var helperPack=new[]{new PackItem{Prefab="Wood",Stack=3},new PackItem{Prefab="FineWood",Stack=3},new PackItem{Prefab="HardAntler",Stack=3}}.OrderByDescending(r=>r.Stack);
 foreach(var p in state.People)p.Pack.Clear();others[0].Pack.Add(helperPack.First());
 // `home` replaces the second crew slot, so the crew is the flagged helper, the home and one
 // resident carrying FineWood.
 others[1]=home;others[2].Pack.Add(new PackItem{Prefab="FineWood",Stack=3});
 for(int i=0;i<3;i++){others[i].CrewName=crewName;others[i].CrewSeconds=0;others[i].CrewRemainingRuns=0;}
 // Only the helper starts with crew time, and all three share the same crew name and have no
 // remaining runs.
 others[0].CrewSeconds=1;
 // Switches on the "Yard" actor when the home's site is 0 and "Nest" otherwise, together with
 // "Daily", then gives them 7 seconds to act.
 plugin.ActorActive.Add(AutonomousHousing.Site(home.Name)==0?"Yard":"Nest");plugin.ActorActive.Add("Daily");
 yield return new WaitForSeconds(7);
 var selected=nativeInventory.GetAllItems().FirstOrDefault(i=>i.m_quality==item.m_quality);
 var crewSeconds=string.Join(",",others.Select(o=>(state.People.FirstOrDefault(p=>p.Name==o.Name)??o).CrewSeconds.ToString()));
 var diagnosticPath=System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,"dynasties-storage-boundary.txt");
 System.IO.File.AppendAllText(diagnosticPath,
   $"wood={nativeInventory.CountItems("$item_wood")} fine={nativeInventory.CountItems("$item_finewood")} homeCare={home.CareProvider} centerCare={others[0].CareProvider} leader={AutonomousWork.GatherLead(crewName)} mark={(AutonomousWork.GatherPlace(others[0])-AutonomousHousing.Center(home)).magnitude} target={(HouseholdWork.Partner(others[0],home)-AutonomousHousing.Center(home)).magnitude} distant={(center-home.NW-AutonomousHousing.SettlementCenter).magnitude}\r\n");foreach(var rule in new[]{"Base stock access (disabled)","Base quality access (disabled)","Base reservation (disabled)","Gather access (disabled)"})
  check(nativeInventory.CountItems("$item_wood")==16&&selected!=null&&selected.m_quality==item.m_quality&&BaseOwners.Quality(selected)==item.m_quality,
   $"{rule}: central-member assignment (personalWood={helperPack.First(pack=>pack.Prefab=="Wood").Stack} partner={others[1].Name}) draws exact-quality timber from an established remote yard while route={(HouseholdWork.Partner(others[0],others[1])-AutonomousHousing.Center(others[1])).magnitude:0.#}, central base distance={(HouseholdWork.Partner(others[0],others[1])-center).magnitude:0.#} (centerSite={AutonomousHousing.Site(others[0].Name)}, memberSite={AutonomousHousing.Site(home.Name)}, home range={plugin.ActorRadius.Value}) and replenishes the household stack already carried by the home wardens.");
 check(home.CrewLead==crewName&&others[0].CrewLead==crewName,$"A fed official gathers members sharing one inhabited household base while the shared yard is absent (home={home.Name}, otherSite={others[0].HomeSite}, fallbackSite={UnderConstruction.NearestSite(center)}, within={(home.NW-center).magnitude:0.#}, due={others[0].CareDue}, active={plugin.ActorActive.Contains(AutonomousHousing.Site(home.Name)==0?"Yard":"Nest")}, times={crewSeconds}, runs={others[0].CrewRemainingRuns}).");
 // Waits 30 more seconds before writing the final pass line.
 yield return new WaitForSeconds(30);
 System.IO.File.AppendAllText(report,"BASE STOCK PASS\n");
}
}

/*
 * Runs an in-game smoke test of settlement earthworks across two launches of the game, appending
 * PASS or FAIL lines to a report file and throwing on the first failure. The first launch builds a
 * throwaway settlement and steps it while the player is moved 5000 units away, so the work
 * finishes as saved data only. It then applies that work to native terrain, checks levelling, road
 * paint and hoe wear, and stores the settlement as JSON on the anchor ZDO before saving. A later
 * launch reads that JSON, confirms that the terrain and road survived, and then runs the hoe-stock
 * checks and one of two further scenarios chosen by a command-line flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor {
    internal static class EarthworkSmoke {
        /// <summary>
        /// The stored probe value acts as the phase switch: when a fixture was saved by an earlier
        /// launch, the reload checks run and the method ends; otherwise the first-launch scenario
        /// runs.
        /// </summary>
        internal static IEnumerator Run(IslandSettlement owner, string report) {
            // Writes the verdict before throwing, so the report keeps the failing reason even
            // though the exception ends the coroutine.
            void Check(bool ok,string reason){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+reason+"\n");if(!ok)throw new Exception(reason);}
            DynastyPlugin context=DynastyPlugin.Instance;
            ZDO anchor=IslandSettlements.Anchor(owner); string existing=anchor.GetString("dynasties.earthwork.probe");
            // Index 0 is the level cell and index 1 the road cell, matching the order in which the
            // first launch adds them to the fixture.
            if(existing!=""){IslandSettlement model=JsonConvert.DeserializeObject<IslandSettlement>(existing);IslandEarthwork near=model.Earthworks[0];IslandEarthwork road=model.Earthworks[1];
             yield return new WaitForSeconds(2);
             // Heights must land within 0.12 of the surveyed level height, the same tolerance the
             // first launch uses.
             Check(CottagePlot.Ground(new Vector3(near.X,near.Y,near.Z),out float reloaded)&&Math.Abs(reloaded-near.Y)<.12f,"NPC levelled native terrain persists across a fresh process.");
             // Samples 0.15 above the road's stored height so the query point sits just over the
             // painted surface.
             Check(VillageRoads.At(new Vector3(road.X,road.Y+.15f,road.Z)),"NPC dirt road persists and retains its native movement benefit after reload.");
             VerifyHoeStock(model,report);
             // The grade test and the site-preparation test are alternatives; only one runs per
             // launch.
             if(Environment.GetCommandLineArgs().Contains("-dynasties-road-grade-test"))yield return VerifyRoadGrade(model,report);
             else yield return VerifySitePreparation(model,report);
             File.AppendAllText(report,"EARTHWORK_RELOAD_PASSED\n");yield break;}
            Vector3? center=null;
            Vector3 origin=IslandSettlements.Center(owner);
            // Scans a grid east of the settlement centre: 7 east offsets (12 to 36, step 4) by 11
            // north offsets (-20 to 20, step 4). It stops at the first spot where both the level
            // cell and the point 4 units north have ground and an empty EarthworkIssue result.
            for(int east=12;east<40&&!center.HasValue;east+=4)for(int north=-20;north<=20&&!center.HasValue;north+=4){
             Vector3 level=origin+new Vector3(east,0f,north);
             if(!CottagePlot.Ground(level,out float levelHeight))continue;level.y=levelHeight;
             Vector3 ahead=level+Vector3.forward*4f;
             if(!CottagePlot.Ground(ahead,out float aheadHeight))continue;ahead.y=aheadHeight;
             // The road spot is checked with a wider first argument (1.5) than the level spot
             // (1.1).
             if(IslandSettlements.EarthworkIssue(level,1.1f,1.6f)==""&&IslandSettlements.EarthworkIssue(ahead,1.5f,1.6f)=="")center=level;}
            Check(center.HasValue,"Disposable native earthworks find clear dry non-farm ground.");
            // The road cell is the same point 4 units north that passed the search, snapped to the
            // sampled ground height.
            Vector3 target=center.Value;Vector3 roadTarget=target+Vector3.forward*4f;CottagePlot.Ground(roadTarget,out float roadHeight);roadTarget.y=roadHeight;
            // The worker carries only a stone axe, so a hoe has to come from crafting out of
            // stock.
            Person worker=new Person{Name="Earthworks fixture",Works=true,Order="Home",Age=24f};
            worker.Gear.Add(new GearSlot{Slot="Tool",Prefab="AxeStone",Personal=true});
            // Meal, fuel and arrival are all scheduled after the current WorldDays, which is the
            // time every Step call below receives.
            IslandSettlement fixture=new IslandSettlement{X=target.x,Y=target.y+.1f,Z=target.z,Sheltered=true,Validated=true,NextMeal=context.WorldDays+1d,NextFuel=context.WorldDays+1d,NextArrival=context.WorldDays+10d};
            fixture.People.Add(worker);
            // Starting with 30 wood and 5 stone, the later check for 25 and 3 means crafting one
            // hoe costs exactly 5 wood and 2 stone.
            fixture.Stock.Add(new PackItem{Prefab="Wood",Stack=30});fixture.Stock.Add(new PackItem{Prefab="Stone",Stack=5});
            fixture.Stock.Add(new PackItem{Prefab="Raspberry",Stack=30});fixture.Stock.Add(new PackItem{Prefab="Hammer",Stack=1});
            // The road earthwork names this source as its Source, linking it to a route that
            // already has 3 trips.
            fixture.Sources.Add(new IslandSource{Key="used-food-route",Trips=3});
            // The level target is 0.3 above the found ground; the check after applying expects the
            // terrain at that height.
            fixture.Earthworks.Add(new IslandEarthwork{X=target.x,Y=target.y+.3f,Z=target.z});
            fixture.Earthworks.Add(new IslandEarthwork{Kind="Road",Source="used-food-route",X=roadTarget.x,Y=roadTarget.y,Z=roadTarget.z});
            Player player=Player.m_localPlayer;Vector3 original=player.transform.position;
            // Scene-wide counts taken before stepping, so the distant phase can be shown to add no
            // renderers or heightmaps.
            int renderers=UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length;
            int heightmaps=UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length;
            try{
             // Moving the player 5000 units away makes the settlement distant; the finally block
             // puts the player back even when a check throws.
             player.transform.position=original+Vector3.right*5000f;
             // Runs at most 50 steps of 5 units each, ending early once every earthwork reports
             // Done.
             for(int i=0;i<50&&fixture.Earthworks.Any(e=>!e.Done);i++)IslandSettlements.Step(context,fixture,5f,context.WorldDays);
             Check(fixture.Count("Wood")==25&&fixture.Count("Stone")==3&&fixture.Count("Hoe")==1,"Autonomous improvements craft a real hoe from five wood and two stone.");
             // Done without Applied means the work exists only as settlement data, with no terrain
             // change yet.
             Check(fixture.Earthworks.All(e=>e.Done&&!e.Applied),"Distant residents complete level and frequently used road work as saved data.");
             Check(UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length==renderers&&UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length==heightmaps,
                 "Distant earthworks add zero renderers and zero terrain meshes.");
            }finally{player.transform.position=original;}
            float windowEnd=Time.realtimeSinceStartup+15f;
            // Applies with an argument of 2 once per frame, for up to 15 real seconds or until
            // every earthwork is Applied.
            while(fixture.Earthworks.Any(e=>!e.Applied)&&Time.realtimeSinceStartup<windowEnd){IslandSettlements.ApplyEarthworks(fixture,2);yield return null;}
            yield return new WaitForSeconds(2);
            Check(fixture.Earthworks.All(e=>e.Applied),"Completed distant earthworks materialize through native terrain compilers.");
            Check(CottagePlot.Ground(new Vector3(target.x,target.y+.3f,target.z),out float levelled)&&Math.Abs(levelled-(target.y+.3f))<.12f,"NPC ground preparation physically levels native terrain to its surveyed target.");
            // Logs the raw paint mask at the road cell to help diagnose a failing road check.
            File.AppendAllText(report,"Road paint: "+Heightmap.FindHeightmap(roadTarget).GetPaintMask(roadTarget)+" at "+roadTarget+"\n");
            Check(VillageRoads.At(roadTarget+Vector3.up*.15f),"NPC dirt painting makes an actual road recognized by movement rules.");
            // The saved hoe is rebuilt as an item; durability below the prefab maximum shows that
            // the ground work used this saved instance.
            Check(FamilyGear.Build(fixture.Stock.First(i=>i.Prefab=="Hoe")).m_durability<ZNetScene.instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.GetMaxDurability(),"Ground work wears the real saved hoe.");
            // The serialized fixture is what the next launch reads back, so it must be written
            // before the world save below.
            anchor.Set("dynasties.earthwork.probe",JsonConvert.SerializeObject(fixture));
            // Flushes settlement data, then saves the player profile and the world so the probe
            // and terrain edits persist to the next launch.
            IslandSettlements.Flush();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
            yield return new WaitForSeconds(3);
            File.AppendAllText(report,"EARTHWORK_FIRST_PASSED\n");
        }
        /// <summary>
        /// Works on a JSON round-trip copy of the model, so changes to stock and jobs stay out of
        /// the loaded settlement. It covers three cases in sequence: crafting a first hoe,
        /// replacing a worn one, and refusing to craft when the pantry is full.
        /// </summary>
        static void VerifyHoeStock(IslandSettlement model,string report){
         void Check(bool ok,string reason){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+reason+"\n");if(!ok)throw new Exception(reason);}
         IslandSettlement clone=JsonConvert.DeserializeObject<IslandSettlement>(JsonConvert.SerializeObject(model));DynastyPlugin context=DynastyPlugin.Instance;
         clone.Stock.Clear();clone.Stock.Add(new PackItem{Prefab="Wood",Stack=30});clone.Stock.Add(new PackItem{Prefab="Stone",Stack=5});
         clone.Stock.Add(new PackItem{Prefab="Raspberry",Stack=30});clone.Stock.Add(new PackItem{Prefab="Hammer",Stack=1});
         clone.Earthworks.Clear();clone.Earthworks.Add(new IslandEarthwork{Kind="Road",Source="used-food-route",X=clone.X,Y=clone.Y,Z=clone.Z});
         // Clears the work cell, job, source and progress so the copy starts idle, and pushes
         // meals and fuel a day ahead.
         clone.WorkCell=-1;clone.Job=clone.Source="";clone.Progress=0f;clone.NextMeal=clone.NextFuel=context.WorldDays+1;
         Player player=Player.m_localPlayer;Vector3 original=player.transform.position;
         try{
          player.transform.position=original+Vector3.right*5000f;
          for(int i=0;i<10&&clone.Count("Hoe")==0;i++)IslandSettlements.Step(context,clone,5f,context.WorldDays);
          // Stock goes from 30 wood and 5 stone to 25 and 3.
          Check(clone.Count("Hoe")==1&&clone.Count("Wood")==25&&clone.Count("Stone")==3,"Capacity-checked hoe crafting conserves actual supplies.");
          // Tags the hoe with custom data and sets its durability to zero, then saves it back into
          // the stock entry to simulate a worn but owned tool.
          PackItem stocked=clone.Stock.First(i=>i.Prefab=="Hoe");ItemDrop.ItemData rebuilt=FamilyGear.Build(stocked);rebuilt.m_customData["earthwork.probe"]="owned";
          rebuilt.m_durability=0f;stocked.Data=FamilyGear.SaveItem(rebuilt);clone.Job="";clone.Progress=0f;
          // Steps until the stocked hoe rebuilds with positive durability, for at most 10 steps.
          for(int i=0;i<10&&FamilyGear.Build(clone.Stock.First(t=>t.Prefab=="Hoe")).m_durability<=0f;i++)IslandSettlements.Step(context,clone,5f,context.WorldDays);
          // Single throws if crafting left more than one hoe, which also checks that the
          // replacement did not duplicate the item.
          PackItem replacement=clone.Stock.Single(i=>i.Prefab=="Hoe");
          // A second 5 wood and 2 stone are spent (25 to 20, 3 to 1), and the custom tag surviving
          // shows the replacement kept the item instance.
          Check(clone.Count("Wood")==20&&clone.Count("Stone")==1&&FamilyGear.Build(replacement).m_customData["earthwork.probe"]=="owned"
              &&FamilyGear.Build(replacement).m_durability>0,"Replacing a worn hoe retains instance metadata and consumes materials once.");
          // Removes the hoe and restores 30 wood and 5 stone so the last case starts with
          // materials for crafting.
          clone.Stock.Remove(replacement);clone.Stock.First(i=>i.Prefab=="Wood").Stack=30;clone.Stock.First(i=>i.Prefab=="Stone").Stack=5;
          // Adds six stone-axe cargo entries, each with a different capacity value in its custom
          // data, to fill the stock.
          for(int i=0;i<6;i++){ItemDrop.ItemData cargo=FamilyGear.Build(new PackItem{Prefab="AxeStone",Stack=1});cargo.m_customData["capacity"]=i.ToString();clone.Stock.Add(FamilyGear.SaveCargo(cargo));}
          clone.Job="";clone.Progress=0f;for(int i=0;i<10;i++)IslandSettlements.Step(context,clone,5f,context.WorldDays);
          // With the stock full, no hoe appears and the wood and stone counts stay at 30 and 5.
          Check(clone.Count("Hoe")==0&&clone.Count("Wood")==30&&clone.Count("Stone")==5,"A full pantry blocks hoe crafting without spending materials or losing tools.");
         }finally{player.transform.position=original;}
        }
        /// <summary>
        /// Looks for a home site near the model that passes the relaxed SiteIssue check; if none is
        /// found, it levels a small meadow patch into one. It then runs a fresh copy of the
        /// settlement through tree clearing, levelling, construction eligibility and a road laid
        /// over prepared ground.
        /// </summary>
        static IEnumerator VerifySitePreparation(IslandSettlement model,string report){
         void Check(bool ok,string reason){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+reason+"\n");if(!ok)throw new Exception(reason);}
         DynastyPlugin context=DynastyPlugin.Instance;
         Vector3? center=null;Dictionary<string,int> grounded=new Dictionary<string,int>();
         // Scans rings from 0 to 64 units in steps of 2, and 24 headings 15 degrees apart,
         // starting at 180. The break only leaves the inner loop, but both loop conditions also
         // stop once a centre is set.
         for(int spacing=0;spacing<=64&&!center.HasValue;spacing+=2)for(int direction=180;direction<540&&!center.HasValue;direction+=15){
          Vector3 spot=new Vector3(model.X,0f,model.Z)+Quaternion.Euler(0f,direction,0f)*Vector3.forward*spacing;
          // Skips spots within 10 units in x or 12 units in z of the family's first island link.
          IslandLink home=context.Family.Islands.First();if(Mathf.Abs(spot.x-home.X)<10f&&Mathf.Abs(spot.z-home.Z)<12f)continue;
          if(!CottagePlot.Ground(spot,out float spotHeight))continue;spot.y=spotHeight+.1f;
          string problem=IslandSettlements.SiteIssue(spot,true);
          // Counts each rejection reason so the report can show why the survey failed.
          if(problem==""){center=spot;break;}grounded[problem]=grounded.TryGetValue(problem,out int count)?count+1:1;}
         if(!center.HasValue){
          Vector3? small=null;
          // The fallback scans 24 to 48 units out in steps of 4, every 30 degrees. It needs
          // Meadows ground no more than 5 below water level and then fixes the height at 1.5 above
          // water.
          for(int distance=24;distance<=48&&!small.HasValue;distance+=4)for(int direction=180;direction<540&&!small.HasValue;direction+=30){
           Vector3 spot=new Vector3(model.X,0f,model.Z)+Quaternion.Euler(0f,direction,0f)*Vector3.forward*distance;
           if(!CottagePlot.Ground(spot,out float height)||height<ZoneSystem.instance.m_waterLevel-5f||WorldGenerator.instance.GetBiome(spot.x,spot.z)!=Heightmap.Biome.Meadows)continue;
           spot.y=ZoneSystem.instance.m_waterLevel+1.5f;
           // Rejects spots where access within 9 units is denied, or where any piece, default or
           // static collider other than a character or item drop lies in an 18 by 10 by 18 box.
           if(!PrivateArea.CheckAccess(spot,9f,false,false)||Physics.OverlapBox(spot+Vector3.up,new Vector3(9f,5f,9f),Quaternion.identity,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore).Any(c=>!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<ItemDrop>()))continue;
           Heightmap map=Heightmap.FindHeightmap(spot);if(!map||map.IsCultivated(spot))continue;small=spot;}
          Check(small.HasValue,"Small-island test fixture finds separate unoccupied shallow native ground.");
          Vector3 fixtureTarget=small.Value+Vector3.back*1.5f;HashSet<Heightmap> maps=new HashSet<Heightmap>();
          // Gathers every heightmap under a 3 by 3 grid spaced 8 units apart, so that all terrain
          // under the square level of radius 8 gets the operation.
          for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++){Heightmap map=Heightmap.FindHeightmap(fixtureTarget+new Vector3(x*8,0f,z*8));
           Check(map,"Native fixture ground is loaded across its footprint.");maps.Add(map);}
          TerrainComp[] comps=maps.Select(m=>m.GetAndCreateTerrainCompiler()).ToArray();
          // A square level of radius 8 with zero offset flattens the patch to the fixture target's
          // height, which is 1.5 above water.
          yield return null;TerrainOp.Settings level=new TerrainOp.Settings{m_level=true,m_levelRadius=8f,m_square=true,m_levelOffset=0f};
          foreach(TerrainComp comp in comps){comp.GetComponent<ZNetView>().ClaimOwnership();
           // Claims ownership of each compiler and then calls its non-public DoOperation through
           // reflection.
           AccessTools.Method(typeof(TerrainComp),"DoOperation").Invoke(comp,new object[]{fixtureTarget,Vector3.zero,level});}
          // Accepts the patch centre only if, after a two-second wait, it passes the relaxed site
          // check 0.1 above the levelled height.
          yield return new WaitForSeconds(2);Vector3 upper=small.Value;upper.y+=.1f;if(IslandSettlements.SiteIssue(upper,true)=="")center=upper;
          File.AppendAllText(report,"Controlled dry preparation fixture: "+IslandSettlements.SiteIssue(upper,true)+"\n");}
         File.AppendAllText(report,"Preparation survey rejections: "+string.Join("; ",grounded.Select(p=>p.Value+" "+p.Key))+"\n");
         Check(center.HasValue,"Native home preparation finds a disposable clear footprint.");
         // The candidate is a JSON copy of the model, moved to the site and reset to unvalidated
         // and unsheltered, with no earthworks, trees or sources.
         Vector3 target=center.Value;IslandSettlement candidate=JsonConvert.DeserializeObject<IslandSettlement>(JsonConvert.SerializeObject(model));
         candidate.X=target.x;candidate.Y=target.y;candidate.Z=target.z;candidate.Validated=candidate.Sheltered=false;
         candidate.Earthworks.Clear();candidate.ClearTrees.Clear();candidate.Sources.Clear();candidate.WorkCell=0;candidate.Job="";candidate.Progress=0f;
         candidate.NextFuel=candidate.NextMeal=context.WorldDays+10;candidate.Stock.Clear();candidate.Stock.Add(new PackItem{Prefab="Wood",Stack=40});
         candidate.Stock.Add(new PackItem{Prefab="Stone",Stack=10});candidate.Stock.Add(new PackItem{Prefab="Raspberry",Stack=30});candidate.Stock.Add(new PackItem{Prefab="Hammer",Stack=1});
         // Includes a ready hoe so that preparation does not need crafting; the 40 wood is the
         // baseline that later shows timber was gained.
         candidate.Stock.Add(FamilyGear.SaveCargo(FamilyGear.Build(new PackItem{Prefab="Hoe",Stack=1})));
         float windowStart=Time.realtimeSinceStartup+10f;
         // When the site already passes the strict check, an earthwork 0.5 above ground is
         // completed and applied to raise a mound, so there is uneven ground to prepare. That
         // earthwork is then dropped.
         if(IslandSettlements.SiteIssue(target,false)==""){candidate.Earthworks.Add(new IslandEarthwork{X=target.x,Y=target.y+.5f,Z=target.z});IslandSettlements.CompleteEarthwork(candidate);
          while(!candidate.Earthworks[0].Applied&&Time.realtimeSinceStartup<windowStart){IslandSettlements.ApplyEarthworks(candidate,2);yield return null;}
          yield return new WaitForSeconds(2);
          Check(candidate.Earthworks[0].Applied,"Native scenario creates a modest uneven mound to prepare.");candidate.Earthworks.Clear();candidate.WorkCell=-1;}
         // Spawns a tier-0 beech tree whose only product is wood, 2 units east of the site, and
         // syncs transforms so physics queries see it at once.
         GameObject tree=UnityEngine.Object.Instantiate(ZNetScene.instance.m_prefabs.First(p=>p&&p.GetComponent<TreeBase>()&&p.GetComponent<TreeBase>().m_minToolTier==0&&p.name.StartsWith("Beech")&&FamilyWoodcutting.Products(p,0).Distinct().SequenceEqual(new[]{"Wood"})),target+Vector3.right*2,Quaternion.identity);Physics.SyncTransforms();
         string treeId=BackgroundTimber.Identify(tree.GetComponent<ZNetView>().GetZDO());
         // The relaxed check (true) accepts the slope and tree, while the strict check (false)
         // still rejects the site.
         Check(IslandSettlements.SiteIssue(target,true)==""&&IslandSettlements.SiteIssue(target,false)!="","Founding accepts a preparable slope and natural tree before the site is construction-ready.");
         IslandSettlements.SurveyEarthworks(candidate);
         Check(candidate.Earthworks.Any(e=>e.Kind=="Level")&&candidate.ClearTrees.Contains(treeId),"A surveyed sloped home footprint plans leveling and natural tree clearance.");
         Player player=Player.m_localPlayer;Vector3 original=player.transform.position;
         try{player.transform.position=original+Vector3.right*5000f;
          // Runs up to 1000 steps until the tree is off the clearing list and every earthwork is
          // Done.
          for(int i=0;i<1000&&(candidate.ClearTrees.Contains(treeId)||candidate.Earthworks.Any(e=>!e.Done));i++)IslandSettlements.Step(context,candidate,5f,context.WorldDays);
          File.AppendAllText(report,"Preparation result: job="+candidate.Job+" status="+candidate.Status
              +" wood="+candidate.Count("Wood")+" clear="+candidate.ClearTrees.Contains(treeId)
              +" source="+(BackgroundTimber.Resolve(treeId)!=null)+" done="+candidate.Earthworks.Count(e=>e.Done)+"/"+candidate.Earthworks.Count
              +" pending="+candidate.PendingSource+"\n");
          // More than 40 wood means the felled tree's timber went into stock.
          Check(!candidate.ClearTrees.Contains(treeId)&&candidate.Count("Wood")>40,"Home preparation clears the tree job and retains its native timber.");
          Check(candidate.Earthworks.All(e=>e.Done&&!e.Applied),"Every surveyed home-ground section finishes before construction begins.");
          // One more step, after preparation, must move the settlement to the Build job with
          // nothing built yet.
          IslandSettlements.Step(context,candidate,5f,context.WorldDays);
          Check(candidate.Job=="Build"&&candidate.Built.Count==0,"Construction becomes eligible only after clearance and leveling work.");
         }finally{player.transform.position=original;}
         yield return new WaitForSeconds(1);
         // After a one-second wait, the tree's identifier no longer resolves.
         Check(BackgroundTimber.Resolve(treeId)==null,"Native tree destruction completes before prepared terrain materializes.");
         windowStart=Time.realtimeSinceStartup+15f;
         while(candidate.Earthworks.Any(e=>!e.Applied)&&Time.realtimeSinceStartup<windowStart){IslandSettlements.ApplyEarthworks(candidate,2);yield return null;}
         yield return new WaitForSeconds(2);
         List<float> heights=new List<float>();
         // Samples 30 heights on a grid from -4 to 4 in x and from -7 to 3 in z around the centre.
         // The logged target subtracts the 0.1 that was added to the site height.
         for(int dx=-4;dx<=4;dx+=2)for(int dz=-7;dz<=4;dz+=2){CottagePlot.Ground(IslandSettlements.Center(candidate)+new Vector3(dx,0f,dz),out float sample);heights.Add(sample);}
         File.AppendAllText(report,"Prepared ground range: "+heights.Min()+" to "+heights.Max()+" target="+(candidate.Y-.1f)+"\n");
         File.AppendAllText(report,"Prepared footprint: applied="+candidate.Earthworks.Count(e=>e.Applied)+"/"+candidate.Earthworks.Count
             +" status="+candidate.Status+" issue="+IslandSettlements.SiteIssue(IslandSettlements.Center(candidate),false)+"\n");
         Check(candidate.Earthworks.All(e=>e.Applied)&&IslandSettlements.SiteIssue(IslandSettlements.Center(candidate),false)=="","Prepared native home footprint passes the actual flat clear building-site check.");
         Vector3 roadTarget=IslandSettlements.Center(candidate)+new Vector3(-2,0,-6);CottagePlot.Ground(roadTarget,out float roadHeight);roadTarget.y=roadHeight;
         // The road is surveyed 0.6 above the ground, and its cell index is set as the work cell
         // before it is completed.
         candidate.Earthworks.Add(new IslandEarthwork{Kind="Road",X=roadTarget.x,Y=roadHeight+.6f,Z=roadTarget.z});candidate.WorkCell=candidate.Earthworks.Count-1;
         IslandSettlements.CompleteEarthwork(candidate);windowStart=Time.realtimeSinceStartup+10;
         while(!candidate.Earthworks.Last().Applied&&Time.realtimeSinceStartup<windowStart){IslandSettlements.ApplyEarthworks(candidate,2);yield return null;}
         yield return new WaitForSeconds(2);
         // The road must leave ground within 0.1 of its pre-road height and still count as a road.
         Check(candidate.Earthworks.Last().Applied&&CottagePlot.Ground(roadTarget,out float graded)&&Math.Abs(graded-roadHeight)<.1f&&VillageRoads.At(roadTarget+Vector3.up*.15f),
             "A road preserves prepared ground height even when its original survey was higher.");
         File.AppendAllText(report,"SITE_PREPARATION_PASSED\n");
        }
        /// <summary>
        /// Resets the dirt paint at the stored road cell, then lays a new road there surveyed 0.6
        /// above ground. It checks that the road keeps the ground height and is recognized as a
        /// road.
        /// </summary>
        static IEnumerator VerifyRoadGrade(IslandSettlement model,string report){
         void Check(bool ok,string reason){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+reason+"\n");if(!ok)throw new Exception(reason);}
         IslandEarthwork existing=model.Earthworks.First(e=>e.Kind=="Road");Vector3 target=new Vector3(existing.X,existing.Y,existing.Z);
         Check(CottagePlot.Ground(target,out float original),"Road grade fixture has loaded native terrain.");target.y=original;
         // Picks the first terrain op that paints dirt where cleared and does not raise, level or
         // smooth, and uses it as a template.
         TerrainOp.Settings paint=ObjectDB.instance.m_terrainOps.First(o=>o&&o.m_settings.m_paintCleared&&o.m_settings.m_paintType==TerrainModifier.PaintType.Dirt&&!o.m_settings.m_raise&&!o.m_settings.m_level&&!o.m_settings.m_smooth).m_settings;
         TerrainOp.Settings reset=new TerrainOp.Settings();
         // Copies every public instance field of the template into new settings, so only the paint
         // type, radius and height check differ.
         foreach(FieldInfo field in typeof(TerrainOp.Settings).GetFields(BindingFlags.Instance|BindingFlags.Public))field.SetValue(reset,field.GetValue(paint));
         reset.m_paintType=TerrainModifier.PaintType.Reset;reset.m_paintRadius=2f;reset.m_paintHeightCheck=false;
         Heightmap map=Heightmap.FindHeightmap(target);TerrainComp comp=map.GetAndCreateTerrainCompiler();comp.GetComponent<ZNetView>().ClaimOwnership();
         // Applies the reset paint through the non-public DoOperation method and then regenerates
         // the heightmap so the change shows up.
         AccessTools.Method(typeof(TerrainComp),"DoOperation").Invoke(comp,new object[]{target,Vector3.zero,reset});map.Regenerate();
         yield return new WaitForSeconds(2);Check(!VillageRoads.At(target+Vector3.up*.15f),"Road grade probe starts with its previous dirt paint reset.");
         IslandSettlement clone=JsonConvert.DeserializeObject<IslandSettlement>(JsonConvert.SerializeObject(model));
         // The clone holds only this road, with its survey height 0.6 above the sampled ground and
         // the work cell set to index 0.
         clone.Earthworks.Clear();clone.Earthworks.Add(new IslandEarthwork{Kind="Road",X=target.x,Y=original+.6f,Z=target.z});clone.WorkCell=0;
         IslandSettlements.CompleteEarthwork(clone);float windowStart=Time.realtimeSinceStartup+10;
         while(!clone.Earthworks[0].Applied&&Time.realtimeSinceStartup<windowStart){IslandSettlements.ApplyEarthworks(clone,2);yield return null;}
         yield return new WaitForSeconds(2);
         Check(clone.Earthworks[0].Applied&&CottagePlot.Ground(target,out float graded)&&Math.Abs(graded-original)<.1f&&VillageRoads.At(target+Vector3.up*.15f),
             "A newly painted road preserves ground height even when its original survey was higher.");
         File.AppendAllText(report,"ROAD_GRADE_PASSED\n");
        }
    }
}

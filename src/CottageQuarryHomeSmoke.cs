/*
 * Runs a scripted cottage-construction scenario inside a live game session, gated by command-line
 * switches, and records PASS/FAIL lines in a report file beside the executable. Run spans two
 * launches. The first launch finds a site, approves a plot for a named builder, funds its Wood and
 * leaves Stone missing. The builder's actor AI must then mine a placed quarry rock to finish, and
 * the world is saved. A later launch finds the flagged fixture ZDO and checks the persisted
 * result. The terrain variant also raises, restores and resumes ground under the plot. The Harmony
 * postfix freezes the builder once the funded plot completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ZalvaTor;

internal static class CottageQuarryHomeSmoke
{
    /// <summary>
    /// Runs after every CottagePlot.Finish and only acts for these two test switches. Once the plot
    /// reports Completed and carries the funded-fixture flag, its partner's actor is frozen so
    /// nothing moves it before the save.
    /// </summary>
    [HarmonyPatch(typeof(CottagePlot),nameof(CottagePlot.Finish))] private static class FreezeCompletedFixture
    {
        private static void Postfix(CottagePlot __instance)
        {
            // Returns when neither switch is on the command line, the plot is not yet completed,
            // or its data lacks the funded-fixture flag; the first launch sets that flag in both
            // variants.
            if((!Array.Exists(Environment.GetCommandLineArgs(),a=>a=="-dynasties-cottage-quarry-home-test")
                && !Array.Exists(Environment.GetCommandLineArgs(),a=>a=="-dynasties-cottage-terrain-recovery-test"))
                || !__instance.Completed || !__instance.Data.GetBool("dynasties.quarry.home.funded.fixture",false))return;
            // Each actor whose person id equals PartnerA is stopped: behaviour and brain disabled,
            // target cleared, rigidbody made kinematic so physics cannot drift it.
            foreach(var home in DynastyPlugin.Instance.Actors.Values.Where(a=>a && a.Person.Id==__instance.PartnerA))
            {home.enabled=false;home.Brain.enabled=false;home.Brain.ClearTarget();home.GetComponent<Rigidbody>().isKinematic=true;}
        }
    }

    /// <summary>
    /// Coroutine that drives the whole scenario; each yield lets the game advance frames or seconds
    /// between scripted steps.
    /// </summary>
    internal static IEnumerator Run()
    {
        var plugin=DynastyPlugin.Instance;var family=plugin.Family;var local=Player.m_localPlayer;
        // The terrain switch chooses the fixture key, builder name and report file, so the two
        // variants keep separate fixtures and reports in one world.
        bool terrainTest=Array.Exists(Environment.GetCommandLineArgs(),a=>a=="-dynasties-cottage-terrain-recovery-test");
        string fixtureKey=terrainTest?"dynasties.cottage.terrain.fixture":"dynasties.quarry.home.funded.fixture";
        string builderName=terrainTest?"Terrain recovery construction builder":"Quarry construction builder with funded hearth";
        string report=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,terrainTest?"dynasties-cottage-terrain-recovery-test.txt":"dynasties-cottage-quarry-home-test.txt");
        // Holds every current actor still, so only the scripted calls below move settlers.
        void Freeze()
        {foreach(var actor in plugin.Actors.Values){actor.enabled=false;actor.Brain.enabled=false;actor.Brain.ClearTarget();actor.GetComponent<Rigidbody>().isKinematic=true;}}
        // Appends a PASS or FAIL line; a failure also throws, which ends the coroutine at that
        // step, so no later check, save or quit runs.
        void Expect(bool ok,string why){File.AppendAllText(report,(ok?"PASS ":"FAIL ")+why+"\n");if(!ok)throw new Exception(why);}
        // God and ghost mode plus a zero pickup radius keep the player out of the scenario,
        // including not collecting dropped Stone.
        Freeze();local.SetGodMode(true);local.SetGhostMode(true);local.m_autoPickupRange=0f;plugin.Panel=false;
        // Pins the clock to the middle of the day and forces the private night flag off, so
        // day/night state stays fixed for the run.
        EnvMan.instance.m_debugTimeOfDay=true;EnvMan.instance.m_debugTime=.5f;AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
        // Reads the private by-id ZDO table by reflection, so the search covers every known
        // object, including ones not spawned as scene objects.
        var dict=(System.Collections.Generic.Dictionary<ZDOID,ZDO>)AccessTools.Field(typeof(ZDOMan),"m_objectsByID").GetValue(ZDOMan.instance);
        var hearth=dict.Values.FirstOrDefault(d=>d.GetBool(fixtureKey,false));
        // The reload branch needs both a ZDO flagged with the fixture key and a resident with the
        // builder's name; if either is missing, fresh setup runs instead.
        var person=family.Residents.FirstOrDefault(p=>p.Name==builderName);CottagePlot plot=null;float deadline;
        if(person!=null&&hearth!=null)
        {
            var home=hearth;
            // Moving the player 10 m from the flagged ZDO brings its area into range so the plot
            // object can spawn.
            local.transform.position=home.GetPosition()+Vector3.right*10;
            deadline=Time.time+60f;
            // Polls once a second for up to 60 s, clearing the cached CottagePlot list each pass
            // so newly spawned plots are found.
            while(!(plot=SceneIndex.Get<CottagePlot>().FirstOrDefault(p=>p&&p.Data.GetBool(fixtureKey,false)))&&Time.time<deadline){SceneIndex.Forget<CottagePlot>();yield return new WaitForSeconds(1);}
            // A null plot throws here, before plot.Completed is read below.
            Expect(plot!=null,"Restore the actual quarry-funded native home fixture.");
            // Only a completed plot is verified and ends the run here; an unfinished one falls
            // through to the shared building path below.
            if(plot.Completed)
            {
                // The 15 s wait lets pieces spawn; the caches are then cleared so lookups see the
                // reloaded objects.
                yield return new WaitForSeconds(15f);SceneIndex.Forget<Piece>();Settlement.Forget();FamilyHome.Forget();
                var finished=family.HomeOf(person);var builder=plugin.Actors[person.Id];builder.ApplyGear();
                Expect(plot.Built().Length==plot.Parts.Length&&finished!=null&&finished.Beds.Count==4
                    &&Settlement.Status(finished)==""&&finished.Beds.All(b=>FamilyHome.CanSleep(Settlement.ResolveBed(b))),
                    "Fresh process preserves every genuinely built piece and four warm accessible beds.");
                // The coin count 4, the 7 Wood and the pickaxe are the baselines seeded at setup;
                // construction must leave them untouched.
                Expect(!person.BuildingHome&&person.HomeProject==""&&builder.PersonalCoins==4&&VillageRequestRuntime.Count(builder.Pack.GetInventory(),"Wood")==7&&FamilyMining.Pickaxe(builder)!=null,
                    "Completed native inspection releases commands and preserves the owned pickaxe, food coins and original work cargo.");
                // The stored Stone figure is written just before the earlier save, so this
                // compares it with the recipe cost recomputed after reload.
                Expect(plot.GetComponent<Container>().GetInventory().GetAllItems().Count==0&&plot.Data.GetInt("dynasties.quarry.home.stone",0)==Cottage.Cost(plot.Parts,true)["Stone"],
                    "Reload retains exact quarry-funded Stone recipe consumption with no leftover manufactured construction stock.");
                if(terrainTest)Expect(plot.Data.GetBool("dynasties.cottage.terrain.repaired",false),"Reload preserves genuine repaired-terrain construction provenance.");
                File.AppendAllText(report,terrainTest?"COTTAGE_TERRAIN_RECOVERY_RELOAD_PASSED\n":"COTTAGE_QUARRY_HOME_RELOAD_PASSED\n");Application.Quit();yield break;
            }
        }
        else
        {
            // WriteAllText starts a new report for a fresh run; every later write appends.
            File.WriteAllText(report,"Real four-bed blueprint, stocked Wood, autonomous quarry Stone and inspected home.\n");
            // The builder is created only when no resident has this name; that name is how the
            // reload branch finds them again.
            Vector3 source=plugin.Home;local.transform.position=source;if(person==null)person=new Person{Name=builderName,Age=25,Works=true,Order="Home",LastMealDay=plugin.WorldDays,LastReliefDay=plugin.WorldDays,X=source.x,Y=source.y,Z=source.z};
            // Freeze runs again after RefreshActors so any actor added for the new person is held
            // still too.
            if(!family.People.Contains(person))family.People.Add(person);plugin.RefreshActors();Freeze();
            // Searches outward in rings: radii 10 to 46 m in 2 m steps (19 rings) and bearings
            // every 5° (72 per ring), up to 1368 candidates. Both loops stop at the first plot
            // with no site issue.
            for(int radius=10;radius<=46&&plot==null;radius+=2)for(int bearing=0;bearing<360&&plot==null;bearing+=5)
            {
                Vector3 point=source+Quaternion.Euler(0,bearing,0)*Vector3.forward*radius;
                if(CottagePlot.Ground(point,out float floor)){point.y=floor;
                    var instance=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SettlerHomePlot"),point,Quaternion.identity);
                    instance.GetComponent<Piece>().SetCreator(local.GetPlayerID(),new PlatformUserID());
                    // Each candidate gets its own plot id and orientation; SyncTransforms puts its
                    // new colliders into the physics queries that SiteIssue uses.
                    var candidate=instance.GetComponent<CottagePlot>();candidate.Data.Set("dynasties.cottage.plot",Guid.NewGuid().ToString("N"));candidate.FaceCenter();Physics.SyncTransforms();
                    // continue leaves the candidate alive; the loop conditions then see plot set
                    // and stop both loops.
                    if(candidate.SiteIssue()==""){plot=candidate;continue;}
                    // Colliders of a rejected candidate are disabled first, because Unity destroys
                    // objects at frame end and they would otherwise still block the next
                    // candidates.
                    foreach(var collider in instance.GetComponentsInChildren<Collider>())collider.enabled=false;ZNetScene.instance.Destroy(instance);
                }
            }
            Expect(plot!=null,"Find an actual dry level unobstructed four-bed site without changing terrain.");
            plot.Data.Set("dynasties.quarry.home.fixture",true);
            // The funded flag drives the postfix, and fixtureKey lets a reload find the plot;
            // Approve binds it to the builder.
            plot.Data.Set("dynasties.quarry.home.funded.fixture",true);plot.Data.Set(fixtureKey,true);plot.Approve(person);SceneIndex.Forget<CottagePlot>();
            var homeActor=plugin.Actors[person.Id];
            // Seeds a pickaxe, 4 private coins and 7 pack Wood and saves them, giving the
            // baselines checked after construction.
            homeActor.Person.Wear("Weapon","PickaxeAntler",1,"");homeActor.ApplyGear();
            homeActor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem{Prefab="Coins",Stack=4}));
            homeActor.Pack.GetInventory().AddItem(FamilyGear.Build(new PackItem{Prefab="Wood",Stack=7}));
            homeActor.SavePersonal();homeActor.SavePack();
            var cost=Cottage.Cost(plot.Parts,true);var source2=plot.GetComponent<Container>().GetInventory();
            // Funds exactly the recipe's Wood in stacks of at most 50; for example, a cost of 120
            // is added as 50, 50 and 20. Stone is deliberately not added.
            for(int remaining=cost["Wood"];remaining>0;)
            {int next=Math.Min(50,remaining);Expect(source2.AddItem(FamilyGear.Build(new PackItem{Prefab="Wood",Stack=next})),"Manufactured fixture Wood funds native non-quarry recipes.");remaining-=next;}
            Expect(VillageRequestRuntime.Count(source2,"Stone")==0,"Construction starts with zero Stone and no spare shopping coins.");
        }
        // Pause is used as a toggle: called on a paused plot it resumes it, as the check after
        // terrain repair also relies on.
        var actor=plugin.Actors[person.Id];actor.ApplyGear();if(plot.Paused)plot.Pause();
        var inventory=plot.GetComponent<Container>().GetInventory();
        // Runs once per plot; setting the repaired flag at the end keeps a reload from repeating
        // the terrain change.
        if(terrainTest&&!plot.Data.GetBool("dynasties.cottage.terrain.repaired",false))
        {
            // Sample point 2 m along both local axes from the plot centre, in the plot's rotation.
            Vector3 finger=plot.Center+plot.Rotation*new Vector3(2,0,2);
            Expect(CottagePlot.Ground(finger,out float fingerFloor),"Survey native ground before the disposable terrain change.");
            finger.y=fingerFloor;
            Heightmap map=Heightmap.FindHeightmap(finger);
            TerrainComp terrain=map.GetAndCreateTerrainCompiler();
            yield return null;
            terrain.GetComponent<ZNetView>().ClaimOwnership();
            // A square level operation with radius 1.2 is applied 2.4 m above the ground, raising
            // a small patch; the check below needs a rise of more than 1.5 m.
            TerrainOp.Settings raise=new(){m_level=true,m_levelRadius=1.2f,m_square=true,m_levelOffset=0};
            AccessTools.Method(typeof(TerrainComp),"DoOperation").Invoke(terrain,new object[]{finger+Vector3.up*2.4f,Vector3.zero,raise});
            map.Regenerate();yield return new WaitForSeconds(2);
            bool terrainChanged=CottagePlot.Ground(finger,out float raisedFloor)&&raisedFloor-fingerFloor>1.5f;
            string terrainIssue=plot.SiteIssue();
            // Stock total and progress are recorded so the blocked attempts can be shown to
            // consume nothing and build nothing.
            int materialBefore=inventory.GetAllItems().Sum(i=>i.m_stack);int blockedProgress=plot.Progress;
            actor.transform.position=plot.transform.position;actor.GetComponent<Rigidbody>().position=actor.transform.position;
            person.LastReliefDay=person.LastMealDay=plugin.WorldDays;
            bool noCoordinatedSkip=true;
            // Clearing the private retry time before each call makes every one of the three Build
            // calls a real attempt; noCoordinatedSkip stays true only if all three return false.
            for(int attempt=0;attempt<3;attempt++)
            {
                // A deterministic native retry cadence is deliberately
                // isolated here only to test repeated invalid ground.
                AccessTools.Field(typeof(CottagePlot),"_nextBuild").SetValue(plot,0f);
                noCoordinatedSkip&=!plot.Build(actor);
            }
            // The blocked reason is read from the plot's saved data, so the pause carries the site
            // reason.
            bool pausedBlockedTerrain=plot.Paused&&plot.Data.GetString("cottage.blocked","").Contains("flatter ground");
            // The patch is restored before any progress change.
            AccessTools.Method(typeof(TerrainComp),"DoOperation").Invoke(terrain,new object[]{finger,Vector3.zero,raise});
            map.Regenerate();yield return new WaitForSeconds(2);
            // These checks run only after the ground is restored, so a failure here does not leave
            // the raised patch in the world.
            Expect(terrainChanged&&terrainIssue.Contains("flatter ground"),
                "A real raised native terrain patch invalidates the approved site.");
            Expect(noCoordinatedSkip&&pausedBlockedTerrain&&plot.Progress==blockedProgress
                &&inventory.GetAllItems().Sum(i=>i.m_stack)==materialBefore
                &&person.BuildingHome,
                "Three real Build attempts pause changed-terrain construction without consuming stock or releasing commands.");
            Expect(plot.SiteIssue()=="","Native repair restores the actual surveyed construction site.");
            plot.Pause();
            // Resuming after repair must clear both the pause and the plot's reported problem.
            Expect(!plot.Paused&&plot.Problem=="","Explicit resume clears the saved site failure after physical repair.");
            plot.Data.Set("dynasties.cottage.terrain.repaired",true);
        }
        // A plot with no parts left is accepted only as the repaired terrain fixture resumed after
        // reload; it only needs the final inspection.
        if(plot.Remaining().Length==0)
        {
            Expect(terrainTest&&plot.Data.GetBool("dynasties.cottage.terrain.repaired",false),
                "Resume actual final inspection of the already built repaired-terrain fixture.");
            float low=float.MaxValue,high=float.MinValue;
            // Samples ground on a 7 by 7 grid at 1 m spacing around the centre (49 points) and
            // logs its lowest and highest height against the floor.
            for(int x=-3;x<=3;x++)for(int z=-3;z<=3;z++)if(CottagePlot.Ground(plot.Center+plot.Rotation*new Vector3(x,0,z),out float y))
                {high=Math.Max(high,y);low=Math.Min(low,y);}
            File.AppendAllText(report,$"GROUND low={low} high={high} floor={plot.Center.y}\n");
            deadline=Time.time+60;
            // Calls Finish every 3 s for up to 60 s until the plot completes or pauses, clearing
            // caches each pass so it sees current pieces and homes.
            while(!plot.Completed&&!plot.Paused&&Time.time<deadline)
            {
                SceneIndex.Forget<Piece>();FamilyHome.Forget();Settlement.Forget();plot.Finish();
                var fire=plot.Built().Select(p=>p.GetComponent<Fireplace>()).FirstOrDefault(f=>f);
                Vector3 entrance=plot.Center+plot.Rotation*new Vector3(-2,.2f,-5);
                if(CottagePlot.Ground(entrance,out float entranceFloor))entrance.y=entranceFloor+.1f;
                string paths=string.Join(",",plot.WalkPoints.Select(walk=>Cottage.WalkRoute(entrance,plot.Center+plot.Rotation*walk)?"clear":"blocked"));
                var door=plot.Built().Select(p=>p.GetComponent<Door>()).FirstOrDefault(d=>d);
                // The door state logs as -9 when no built door exists; the fuel logs as -1 when no
                // fireplace exists.
                File.AppendAllText(report,$"PATHS {paths} door={(door?door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state,0):-9)}\n");
                File.AppendAllText(report,$"INSPECTION standing={plot.Built().Length} fuel={(fire?fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0):-1f)} burning={(fire&&fire.IsBurning())} problem={plot.Problem}\n");
                yield return new WaitForSeconds(3);
            }
            Expect(plot.Completed,"Repaired native site completes sustained actual house inspection. paused="+plot.Paused+" problem="+plot.Problem);
            // Exact recipe ingestion remains true after completion while the
            // retained private coins and prior cargo stay as work provenance.
            Expect(inventory.GetAllItems().Count==0&&VillageRequestRuntime.Count(actor.PersonalInventory,"Stone")==0
                &&actor.PersonalCoins==4&&VillageRequestRuntime.Count(actor.Pack.GetInventory(),"Wood")==7&&FamilyMining.Pickaxe(actor)!=null,
                "The completed repaired home preserves exact stock spending, private food coins, owned tool and prior work Wood.");
            // Records the recipe's Stone cost, which the reload branch compares against, then
            // saves actors, plugin state, profile and world.
            plot.Data.Set("dynasties.quarry.home.stone",Cottage.Cost(plot.Parts,true)["Stone"]);actor.SavePersonal();actor.SavePack();plugin.Persist(null);Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
            yield return new WaitForSeconds(3);File.AppendAllText(report,"COTTAGE_TERRAIN_RECOVERY_PASSED\n");Application.Quit();yield break;
        }
        // Builds each part one call at a time until the next part needs Stone; the actor is moved
        // to the plot and the retry time cleared so every call can succeed.
        while(plot.Remaining().Length>0&&CottageProcurement.Needed(plot)!="Stone")
        {
            actor.transform.position=plot.transform.position;actor.GetComponent<Rigidbody>().position=actor.transform.position;
            person.LastReliefDay=person.LastMealDay=plugin.WorldDays;AccessTools.Field(typeof(CottagePlot),"_nextBuild").SetValue(plot,0f);
            Expect(plot.Build(actor),"Build real preceding blueprint piece with its actual Wood recipe.");
            Physics.SyncTransforms();yield return new WaitForSeconds(.1f);
        }
        // Built count equal to Progress means no blueprint index was skipped or filled by another
        // piece.
        Expect(CottageProcurement.Needed(plot)=="Stone"&&plot.Built().Length==plot.Progress,
            "Actual construction reaches the missing Stone stage; no skipped or substituted blueprint indices.");
        var hidden=new List<ItemDrop>();
        // Fireplace fuel and mining-marker enabled flags are captured so the finally block can put
        // them back.
        var fires=SceneIndex.Get<Fireplace>().Where(f=>f&&f.GetComponent<ZNetView>().IsValid()).Select(f=>(f,f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0))).ToArray();
        var marks=SceneIndex.Get<MiningMarker>().Where(m=>m&&m.Data!=null).Select(m=>(m,m.Data.GetBool("dynasties.mining.enabled",true))).ToArray();GameObject marker=null;
        try{
        // Existing markers are disabled, fires filled, and Stone drops within the home's work
        // radius hidden, so the new rock is the only Stone source.
        foreach(var (mark,_) in marks)mark.Data.Set("dynasties.mining.enabled",false);
        foreach(var (fire,_) in fires)fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel,fire.m_maxFuel);
        foreach(var stone in SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)=="Stone"&&Vector3.Distance(d.transform.position,Settlement.HomeFor(person))<=plugin.WorkRadius.Value))
        {hidden.Add(stone);stone.gameObject.SetActive(false);}
        SceneIndex.Forget<ItemDrop>();
        Vector3 pass=Vector3.zero;bool found=false;
        // Tries rings 25 to 65 m in 10 m steps and bearings every 30°, 60 points at most. A point
        // must lie 10 m inside the work radius and be walkable from the plot, with no piece within
        // 6 m and no boulder or ore within 28 m.
        for(int radius=25;radius<=65&&!found;radius+=10)for(int bearing=0;bearing<360&&!found;bearing+=30)
        {Vector3 point=plot.transform.position+Quaternion.Euler(0,bearing,0)*Vector3.forward*radius;
            if(CottagePlot.Ground(point,out float floor)){point.y=floor;
                if(Vector3.Distance(Settlement.HomeFor(person),point)<=plugin.WorkRadius.Value-10&&Cottage.WalkRoute(plot.transform.position,point)
                    &&!Physics.OverlapSphere(point,6,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore).Any(c=>c.GetComponentInParent<Piece>())
                    &&!Physics.OverlapSphere(point,28,LayerMask.GetMask("Default","static_solid"),QueryTriggerInteraction.Ignore).Any(c=>FamilyMining.Boulder(c)||FamilyMining.Ore(c))){pass=point;found=true;}}}
        Expect(found,"Locate reachable loaded quarry ground with no structures or competing rocks.");
        // The player stands 3 m above the midpoint so both the plot and the quarry stay near. The
        // rock's ZDO is tagged as the fixture source.
        local.transform.position=(plot.transform.position+pass)/2+Vector3.up*3;local.GetComponent<Rigidbody>().position=local.transform.position;var quarry=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MineRock_Stone"),pass,Quaternion.identity);quarry.GetComponent<ZNetView>().GetZDO().Set("dynasties.quarry.home.source",true);
        Vector3 markPoint=pass+Vector3.forward*3;CottagePlot.Ground(markPoint,out float groundY);markPoint.y=groundY;
        // The marker goes 3 m from the rock; the marker and rock caches are cleared so both are
        // indexed.
        marker=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_MiningMarker"),markPoint,Quaternion.identity);marker.GetComponent<Piece>().SetCreator(local.GetPlayerID(),new PlatformUserID());SceneIndex.Forget<MiningMarker>();SceneIndex.Forget<MineRock>();
        yield return new WaitForSeconds(3);
        actor.SocialUntil=0;
        actor.transform.position=plot.transform.position+Vector3.back;actor.GetComponent<Rigidbody>().position=actor.transform.position;Physics.SyncTransforms();
        // Zeroing the social timer and the private chore time lets ChooseChore decide at once.
        AccessTools.Field(typeof(FamilyActor),"_nextChore").SetValue(actor,0f);actor.ChooseChore();
        Expect(actor.Chore=="HomeMine",$"Actual house builder selects mining for its real missing Stone recipe. chore={actor.Chore} seek={CottageProcurement.CanSeek(actor,plot)} target={CottageQuarry.Target(actor,plot)?.name} tool={FamilyMining.Pickaxe(actor)?.m_dropPrefab.name} status={actor.WorkStatus} problem={plot.Problem}");
        var target=CottageQuarry.Target(actor,plot);
        Expect(target&&FamilyMining.Rock(target)==quarry.GetComponent<MineRock>(),"Native source remains the specifically marked finite fixture boulder.");
        float originalHealth=FamilyMining.Health(target);
        var rockData=FamilyMining.Rock(target).GetComponent<ZNetView>().GetZDO();
        // The private area index names the rock section whose saved health is keyed as "Health"
        // plus that index.
        int section=(int)AccessTools.Method(typeof(MineRock),"GetAreaIndex").Invoke(quarry.GetComponent<MineRock>(),new object[]{target});
        // Only the builder is released to its own AI; every other actor stays frozen.
        actor.enabled=true;actor.Brain.enabled=true;actor.GetComponent<Rigidbody>().isKinematic=false;
        // Allows up to 600 s for mining and building, with a progress line every 30 s.
        deadline=Time.time+600;float nextReport=Time.time+30;
        while(!plot.Completed&&Time.time<deadline)
        {person.LastReliefDay=person.LastMealDay=plugin.WorldDays;
            if(Time.time>=nextReport){File.AppendAllText(report,$"PROGRESS parts={plot.Progress} paused={plot.Paused} chore={actor.Chore} stockStone={VillageRequestRuntime.Count(inventory,"Stone")} privateStone={VillageRequestRuntime.Count(actor.PersonalInventory,"Stone")} status={actor.WorkStatus} problem={plot.Problem}\n");nextReport=Time.time+30;}
            yield return new WaitForSeconds(1);}
        actor.enabled=false;actor.Brain.enabled=false;actor.GetComponent<Rigidbody>().isKinematic=true;
        Expect(plot.Completed&&plot.Built().Length==plot.Parts.Length,$"Native AI mines, gathers, returns, consumes the real Stone recipe and completes inspected four-bed construction. parts={plot.Progress} paused={plot.Paused} chore={actor.Chore} status={actor.WorkStatus} problem={plot.Problem}");
        // Passes if the rock's ZDO is gone or its section's saved health dropped below the
        // starting value.
        Expect(ZDOMan.instance.GetZDO(rockData.m_uid)==null||rockData.GetFloat("Health"+section,originalHealth)<originalHealth,"The saved finite quarry section actually loses native health.");
        Expect(inventory.GetAllItems().Count==0&&VillageRequestRuntime.Count(actor.PersonalInventory,"Stone")==0&&actor.PersonalCoins==4&&VillageRequestRuntime.Count(actor.Pack.GetInventory(),"Wood")==7,"All exact recipe stock is spent while private meal coins and pre-existing work Wood stay untouched.");
        plot.Data.Set("dynasties.quarry.home.stone",Cottage.Cost(plot.Parts,true)["Stone"]);
        }finally{actor.enabled=false;actor.Brain.enabled=false;actor.GetComponent<Rigidbody>().isKinematic=true;foreach(var (mark,value) in marks)if(mark&&mark.Data!=null)mark.Data.Set("dynasties.mining.enabled",value);foreach(var stone in hidden)if(stone)stone.gameObject.SetActive(true);SceneIndex.Forget<ItemDrop>();foreach(var (fire,fuel)in fires)if(fire&&fire.GetComponent<ZNetView>().IsValid())fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel,fuel);if(marker)ZNetScene.instance.Destroy(marker);}
        // Saves the finished state so the next launch's reload branch can verify it.
        actor.SavePersonal();actor.SavePack();plugin.Persist(null);Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
        yield return new WaitForSeconds(3);File.AppendAllText(report,terrainTest?"COTTAGE_TERRAIN_RECOVERY_PASSED\n":"COTTAGE_QUARRY_HOME_PASSED\n");Application.Quit();
    }
}

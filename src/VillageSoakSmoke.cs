/*
 * Runs an in-game soak test as a Unity coroutine across two process runs, which share a checkpoint
 * JSON file and a text report in the game's base directory. When no checkpoint exists, the first
 * run founds two households on real terrain with spawned native supplies. It then waits on the
 * normal clock while the observer stays far away, verifies the homes on return, saves the world,
 * writes the checkpoint and quits. A later run with reload set reads that checkpoint, checks what
 * persisted, runs loaded-actor probes that a finally block tears down, and waits through another
 * native day. Every assertion goes through Check, which stops the coroutine at the first failure.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

// Normal native-day village soak using actual file reload.
internal static class VillageSoakSmoke
{
    /// <summary>
    /// Chooses a phase from the reload flag and whether the checkpoint file exists. With reload
    /// false it runs a fresh establishment. With reload true but no checkpoint (reloadOnly), it
    /// resumes establishment on the households already saved in the world. With reload true and a
    /// checkpoint, it skips to the post-reload checks.
    /// </summary>
    internal static IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance;
        var f = plugin.Family;
        var lp = Player.m_localPlayer;
        var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-village-soak-test.txt");
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-village-soak-checkpoint.json");
        // God and ghost mode keep the observing player alive and unnoticed while it waits for long
        // stretches near or far from the settlements.
        lp.SetGodMode(true); lp.SetGhostMode(true);
        // Clears the environment's debug time-of-day flag so world days advance on the native
        // clock that the later real-time check measures.
        EnvMan.instance.m_debugTimeOfDay = false;
        // The day and real-time values captured here are the baseline for the no-fast-forward
        // check near the end. In the reload phase they belong to the new process, not the
        // checkpoint.
        var checkpointDay = plugin.WorldDays;
        float phaseReal = Time.realtimeSinceStartup; long dayLength = EnvMan.instance.m_dayLengthSec;
        bool reloadOnly = reload && !File.Exists(path);
        IslandSettlement caravanFull = null;
        if (!reload || reloadOnly)
        {
            // A resumed establishment has no fresh player position to search from, so it uses the
            // first saved island's coordinates as its origin.
            var origin = reloadOnly && f.Islands.Count > 0 ? new Vector3(f.Islands[0].X, f.Islands[0].Y, f.Islands[0].Z) : lp.transform.position;
            if (!reloadOnly)
            {
                // WriteAllText truncates the report, so only a fresh establishment starts a new
                // log. The other paths append.
                File.WriteAllText(report, "Normal native days: No clock jumps, NPC invulnerability, shortened recruitment waits or replenished test supplies.\n");
                Check(report, f.Islands.Count == 0, "A fresh disposable world starts without prior settlement fixtures.");
                var sites = new List<Vector3>();
                // Spiral search for two home sites. Radii run 12, 15 … 63 and bearings every 10
                // degrees, stopping as soon as two sites pass.
                for (int radius = 12; radius <= 65 && sites.Count < 2; radius += 3)
                    for (int angle = 0; angle < 360 && sites.Count < 2; angle += 10)
                    {
                        var at = origin + Quaternion.Euler(0, angle, 0) * Vector3.forward * radius;
                        if (!CottagePlot.Ground(at, out float gy)) continue;
                        at.y = gy + 0.1f;
                        // Sites closer than 35 units are rejected so the two households get
                        // separate earthworks and supply rings.
                        if (sites.Any(c => Vector3.Distance(c, at) < 35)) continue;
                        // Any non-empty issue text from SiteIssue rejects the site.
                        if (IslandSettlements.SiteIssue(at, true) != "") continue;
                        var probe = new IslandSettlement { X = at.x, Y = at.y, Z = at.z };
                        // A throwaway settlement is surveyed so a site is dropped if its planned
                        // clearing would have to remove a rock source, or if no anchor footing
                        // exists next to its center.
                        IslandSettlements.SurveyEarthworks(probe);
                        if (probe.Sources.Any(r => r.Kind == "Rock" && probe.ClearTrees.Contains(r.Key))) continue;
                        if (!IslandSettlements.AnchorFooting(IslandSettlements.Center(probe), out _)) continue;
                        sites.Add(at);
                    }
                Check(report, sites.Count == 2, "Loaded native terrain has two separate dry preparable four-bed home sites.");
                var raspberry=ZNetScene.instance.m_prefabs.First(p=>p&&p.GetComponent<Pickable>()?.m_itemPrefab?.name=="Raspberry");
                var birch=ZNetScene.instance.GetPrefab("Beech1");
                for(int s=0;s<2;s++)
                {
                    Vector3 center=sites[s];
                    // Meals and fuel fall due one day after founding and arrivals two days after,
                    // so the first checks happen on a normal schedule.
                    var settlement=new IslandSettlement{HomeBlueprint="Settler4",Name=s==0?"Soak founder":"Soak full household",X=center.x,Y=center.y,Z=center.z,NextMeal=plugin.WorldDays+1,NextFuel=plugin.WorldDays+1,NextArrival=plugin.WorldDays+2};
                    // Cohort 0 gets one resident (the sole founder) and cohort 1 gets four. Each
                    // resident is added to both the settlement and the family list.
                    for(int r=0;r<(s==0?1:4);r++)
                    {var person=new Person{Name="Soak resident "+s+"-"+r,Age=26,Model=r%2,Works=true,Order="Home",IslandId=settlement.Id,HouseholdByChoice=true,WorkChoiceSet=true,LastMealDay=plugin.WorldDays,LastReliefDay=plugin.WorldDays,X=center.x-2,Y=center.y+.2f,Z=center.z-6};settlement.People.Add(person);f.People.Add(person);}
                    // The center is replaced with the surveyed settlement center before Place
                    // runs. Place reads this variable, so supplies ring the surveyed center rather
                    // than the raw site.
                    IslandSettlements.SurveyEarthworks(settlement);center=IslandSettlements.Center(settlement);Check(report,IslandSettlements.AnchorFooting(center,out var anchorAt),"The project sign has safe footing outside its native earthworks.");
                    // The sign exists only as a persistent ZDO created by SpawnNative, and the
                    // settlement is registered against it.
                    var sign=SpawnNative(ZNetScene.instance.GetPrefab("sign"),anchorAt);IslandSettlements.Register(sign,settlement);
                    void Place(GameObject prefab,string kind,string item,int amount,int index)
                    {var at=center+Quaternion.Euler(0,index*137.5f,0)*Vector3.forward*(14+(index%12)*2);
                    // Skips spots without ground, within 0.5 of water level, or inside a box
                    // around either raw site (±6 on x, −9 to +6 on z). Because of this, fewer
                    // items than requested may be placed.
                    if(!CottagePlot.Ground(at,out var gy)||gy<ZoneSystem.instance.m_waterLevel+.5f)return;at.y=gy+.05f;if(sites.Any(c=>Mathf.Abs(at.x-c.x)<6&&at.z-c.z>-9&&at.z-c.z<6))return;
                    // Drops carry their quantity in the ZDO stack field. Pickables and trees use
                    // their prefab's own yield.
                    var ownedZdo=SpawnNative(prefab,at);if(kind=="Drop")ownedZdo.Set(ZDOVars.s_stack,amount);
                    // The source records the ZDO's identity key plus position and respawn time.
                    // Respawn is zero for anything without a Pickable.
                    settlement.Sources.Add(new IslandSource{Key=BackgroundTimber.Identify(ownedZdo),Prefab=ownedZdo.GetPrefab(),Kind=kind,Item=item,Amount=amount,X=at.x,Y=at.y,Z=at.z,RespawnMinutes=prefab.GetComponent<Pickable>()?.m_respawnTimeMinutes??0});
                    }
                    for(int b=0;b<80;b++)Place(raspberry,"Pickable","Raspberry",raspberry.GetComponent<Pickable>().m_amount,b);
                    for(int t=0;t<24;t++)Place(birch,"Tree","Wood",0,t+80);
                    Place(ZNetScene.instance.GetPrefab("Wood"),"Drop","Wood",12,110);Place(ZNetScene.instance.GetPrefab("Stone"),"Drop","Stone",50,111);
                    // The berry threshold is 20 of 80 attempts, which allows for the placement
                    // skips in Place.
                    Check(report,settlement.Sources.Any(r=>r.Kind=="Drop"&&r.Item=="Wood")&&settlement.Sources.Any(r=>r.Item=="Stone")&&settlement.Sources.Count(r=>r.Item=="Raspberry")>=20,$"Cohort {s} has finite native bootstrap supplies, timber and normal-respawn berry bushes.");
                    IslandSettlements.Save(sign,settlement);
                }
                plugin.Persist();
            }
            else Check(report,f.Islands.Any(l=>l.Name=="Soak founder")&&f.Islands.Any(l=>l.Name=="Soak full household"),"An interrupted establishment phase resumes its existing native households without resetting their world.");

            // The observer is moved 600 units away and 100 up so the households work unloaded,
            // driven only by the scheduler.
            lp.TeleportTo(origin+Vector3.right*600+Vector3.up*100,Quaternion.identity,true);
            yield return new WaitForSeconds(20);
            float firstDeadline=Time.realtimeSinceStartup+3600;
            // A link that cannot be resolved counts as unfinished, so the loop waits up to one
            // real hour. It logs a snapshot every 30 seconds.
            while(f.Islands.Select(IslandSettlements.FromLink).Any(s=>s==null||!s.Sheltered)&&Time.realtimeSinceStartup<firstDeadline){Snapshot(report,plugin,f);yield return new WaitForSeconds(30);}
            Check(report,f.Islands.Select(IslandSettlements.FromLink).All(s=>s!=null&&s.Sheltered),"Both cohorts gather, craft tools and finish the entire paid native house using the normal scheduler.");
            // Returning near each home streams it back in, and after 35 seconds ValidateLoadedHome
            // checks the actual world pieces.
            foreach(var l in f.Islands.ToArray()){var s=IslandSettlements.FromLink(l);lp.TeleportTo(IslandSettlements.Center(s)+Vector3.back*8+Vector3.up,Quaternion.identity,true);yield return new WaitForSeconds(35);IslandSettlements.ValidateLoadedHome(s);Check(report,s.Validated,"Returning materializes and verifies actual sheltered warm beds for "+s.Name+".");}
            caravanFull=f.Islands.Select(IslandSettlements.FromLink).First(s=>s.Name=="Soak full household");
            lp.TeleportTo(IslandSettlements.Center(caravanFull)+Vector3.back*8+Vector3.up,Quaternion.identity,true);yield return new WaitForSeconds(20);
            float expansionDeadline=Time.realtimeSinceStartup+1200;
            // Waits up to 20 minutes while the full household has no expansion plots and fewer
            // than two homes in its village. Either one ends the wait.
            while(caravanFull.Plots.Count==0&&f.Islands.Count(l=>l.VillageId==IslandRules.Village(caravanFull))<2&&Time.realtimeSinceStartup<expansionDeadline){Snapshot(report,plugin,f);yield return new WaitForSeconds(30);}
            Check(report,caravanFull.Plots.Count>0||f.Islands.Count(l=>l.VillageId==IslandRules.Village(caravanFull))>=2,"The full household surveys a real reachable expansion site before the observer leaves.");
            lp.TeleportTo(IslandSettlements.Center(caravanFull)+Vector3.right*600+Vector3.up*100,Quaternion.identity,true);yield return new WaitForSeconds(20);
            // The remote-step and scene-creation counters are taken after the observer leaves, so
            // the later check shows unloaded work advanced without creating scene objects.
            double recordedDay=plugin.WorldDays;int steps=IslandSettlements.RemoteSteps,creations=IslandSettlements.SceneCreations;
            // Waits for 1.05 world days, a little over one full day, on the normal clock.
            while(plugin.WorldDays<recordedDay+1.05){Snapshot(report,plugin,f);yield return new WaitForSeconds(30);}
            // The active player's person is excluded. Residents must be alive with at least half
            // health.
            Check(report,f.People.Where(p=>p.Id!=f.ActiveId).All(p=>p.Alive&&p.HealthFraction>=.5f),"Every resident survives the first full normal native day without invulnerability or replaced food.");
            Check(report,IslandSettlements.RemoteSteps>steps && IslandSettlements.SceneCreations==creations,"Unloaded daily work advances without settlement scene creations.");
            // The checkpoint stores resident ids and home keys so the next process can check each
            // one reappears exactly once.
            var checkpoint=new Checkpoint{Day=plugin.WorldDays,People=f.People.Select(p=>p.Id).ToArray(),Homes=f.Islands.Select(l=>l.Key).ToArray()};
            // Flushes settlements and persists plugin state before the profile and world saves, so
            // the save on disk matches the checkpoint.
            File.WriteAllText(path,Newtonsoft.Json.JsonConvert.SerializeObject(checkpoint));IslandSettlements.Flush();plugin.Persist();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
            // The eight-second wait gives the saves time before the success marker is written and
            // the game quits.
            yield return new WaitForSeconds(8);File.AppendAllText(report,"VILLAGE_NORMAL_DAY_CHECKPOINT_SAVED\n");Application.Quit();yield break;
        }
        // Reload phase: only reached when reload is set and the checkpoint file exists.
        var cp=Newtonsoft.Json.JsonConvert.DeserializeObject<Checkpoint>(File.ReadAllText(path));
        yield return new WaitForSeconds(10);
        Check(report,cp.People.All(id=>f.People.Count(p=>p.Id==id)==1)&&cp.Homes.All(key=>f.Islands.Count(l=>l.Key==key)==1),"A fresh process preserves every resident and independent household exactly once.");
        // A tolerance of 0.01 day allows for rounding in the saved clock.
        Check(report,plugin.WorldDays>=cp.Day-.01,"The saved native world clock resumes without a reset.");
        var full=f.Islands.Select(IslandSettlements.FromLink).First(s=>s?.Name=="Soak full household");
        var loadedStableDay=full.StableSince;
        lp.TeleportTo(IslandSettlements.Center(full)+Vector3.back*8+Vector3.up,Quaternion.identity,true);
        yield return new WaitForSeconds(30);
        // StableSince must match its loaded value within 0.0001, which shows that streaming the
        // home back in did not reset its stability timer.
        Check(report,full.Validated&&!IslandSettlements.HomeValidationPending(full)&&Math.Abs(full.StableSince-loadedStableDay)<.0001,"A healthy verified home retains its actual stability timer through fresh-process native streaming.");
        var loaded=full.People.First(p=>p.Alive);var actor=plugin.Actors[loaded.Id];
        // A detached settlement at the same spot that claims to be stable for two days. Its single
        // Built entry is a fresh random id that no world piece can match.
        var missingPiece=new IslandSettlement{X=full.X,Y=full.Y,Z=full.Z,Sheltered=true,Validated=true,StableSince=plugin.WorldDays-2};
        missingPiece.Built.Add(Guid.NewGuid().ToString("N"));
        IslandSettlements.ValidateLoadedHome(missingPiece);
        Check(report,!missingPiece.Sheltered&&!missingPiece.Validated&&missingPiece.StableSince<0,"A missing native world piece invalidates a home immediately, even during streaming grace.");
        IslandSettlements.ValidateLoadedHome(missingPiece);
        // The household job is blanked only for this Plan call and restored afterwards.
        var oldJob=full.Job;full.Job="";
        IslandSettlements.Plan(actor);
        Check(report,actor.Chore==""&&!actor.ChorePoint.HasValue,"An idle loaded island resident is released from its work target.");
        full.Job=oldJob;
        // A real Wood drop of three items is placed on the actor. Auto-loot must leave both the
        // drop and the actor's pack total unchanged.
        var supply=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"),actor.transform.position+Vector3.up*.2f,Quaternion.identity);
        var dropped=supply.GetComponent<ItemDrop>();dropped.m_itemData.m_stack=3;int before=actor.Pack.GetInventory().GetAllItems().Sum(i=>i.m_stack);
        actor.AutoLootNearby(true,.02f);
        Check(report,dropped&&dropped.m_itemData.m_stack==3&&actor.Pack.GetInventory().GetAllItems().Sum(i=>i.m_stack)==before,"Passive auto-loot preserves island supplies for the actual household work transaction.");
        ZNetScene.instance.Destroy(supply);
        // Waits for daytime before the harvest probe.
        while(EnvMan.IsNight()) {yield return new WaitForSeconds(20);}
        var labourSources=full.Sources.Where(r=>r.Kind=="Pickable"&&BackgroundTimber.Resolve(r.Key)!=null).ToArray();
        // Prefers an unpicked bush. If all are picked, it takes the first and resets its picked
        // flag, and the finally block restores the flag.
        var bush=labourSources.FirstOrDefault(r=>!BackgroundTimber.Resolve(r.Key).GetBool(ZDOVars.s_picked,false))??labourSources.First();
        var bushZdo=BackgroundTimber.Resolve(bush.Key);
        bool wasPicked=bushZdo.GetBool(ZDOVars.s_picked,false);
        if(wasPicked){IslandSettlements.Own(bushZdo);bushZdo.Set(ZDOVars.s_picked,false);}
        var probeAt=new Vector3(bush.X,bush.Y,bush.Z);
        // A one-bush probe settlement whose harvest job targets that bush. Its sign is an
        // instantiated scene object, unlike the ZDO-only home signs.
        var labourProbe=new IslandSettlement{Name="Loaded labour probe",X=probeAt.x,Y=probeAt.y,Z=probeAt.z,NextMeal=plugin.WorldDays+1,NextFuel=plugin.WorldDays+1,NextArrival=plugin.WorldDays+2,Job="Harvest",Source=bush.Key};
        labourProbe.Sources.Add(bush);
        var probeSign=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sign"),probeAt+Vector3.right*5,Quaternion.identity);
        var probeZdo=probeSign.GetComponent<ZNetView>().GetZDO();
        IslandSettlements.Register(probeZdo,labourProbe);
        FamilyActor worker=null;
        try
        {
            // Three residents join the probe, but only the first gets an actor, so two are absent
            // from the scene during the first Step.
            for(int extra=0;extra<3;extra++)
            {var temporary=new Person{Name="Temporary labour probe "+extra,Age=26,Works=true,Order="Home",IslandId=labourProbe.Id,X=probeAt.x+.5f,Y=probeAt.y,Z=probeAt.z};labourProbe.People.Add(temporary);f.People.Add(temporary);}
            // The worker is registered in plugin.Actors immediately, and the finally block removes
            // it if a check throws before the normal cleanup.
            worker=FamilyActor.Create(labourProbe.People[0],plugin);
            plugin.Actors.Add(worker.Person.Id,worker);
            Physics.SyncTransforms();
            var stoneAxe=FamilyGear.Build(new PackItem{Prefab="AxeStone",Stack=1});
            stoneAxe.m_durability=17;
            NativePropertyTransfer.Insert(worker.PersonalInventory,stoneAxe);
            worker.SavePersonal();
            var ownedAxe=FamilyEquipment.EnsureTool(worker,i=>VillageBarter.ToolKind(i)=="Axe");
            // Picks the lowest-tier tree prefab that needs more than the stone axe's tier and
            // yields Wood. First throws if there is none.
            var hardwood=ZNetScene.instance.m_prefabs.Where(p=>p&&p.GetComponent<TreeBase>() is TreeBase tree&&tree.m_minToolTier>stoneAxe.m_shared.m_toolTier&&FamilyWoodcutting.Products(p,0).Contains("Wood")).OrderBy(p=>p.GetComponent<TreeBase>().m_minToolTier).First();
            File.AppendAllText(report,"Hardwood probe: "+hardwood.name+" tier "+hardwood.GetComponent<TreeBase>().m_minToolTier+"; stone axe tier "+stoneAxe.m_shared.m_toolTier+".\n");
            int requiredTier=CottageClearance.Tier(hardwood.GetComponent<TreeBase>());
            Check(report,ownedAxe!=null&&!VillageBarter.HasTool(worker,"Axe",requiredTier),"An owned stone axe is not counted as sufficient for an actual native hardwood tier.");
            var bronzeAxe=FamilyGear.Build(new PackItem{Prefab="AxeBronze",Quality=2,Stack=1});
            bronzeAxe.m_durability=25;
            bronzeAxe.m_customData["tier.probe"]="kept";
            NativePropertyTransfer.Insert(worker.PersonalInventory,bronzeAxe);
            worker.SavePersonal();
            // The tier filter must skip the stone axe. The check then confirms the bronze axe
            // keeps its quality, wear and custom data, is worn as personal property, and the stone
            // axe stays in the inventory.
            var chosen=FamilyEquipment.EnsureTool(worker,i=>VillageBarter.ToolKind(i)=="Axe"&&i.m_shared.m_toolTier>=requiredTier);
            Check(report,chosen!=null&&FamilyGear.PrefabName(chosen)=="AxeBronze"&&chosen.m_quality==2&&chosen.m_customData["tier.probe"]=="kept"&&Math.Abs(chosen.m_durability-25)<.01f&&(worker.Person.Worn("Tool")?.Personal??false)&&VillageRequestRuntime.Count(worker.PersonalInventory,"AxeStone")==1,"The required native tool tier selects an owned bronze axe and preserves its metadata, wear and the replaced private stone axe.");
            var ironAxe=FamilyGear.Build(new PackItem{Prefab="AxeIron",Stack=1});
            NativePropertyTransfer.Insert(worker.PersonalInventory,ironAxe);
            worker.SavePersonal();
            // Sellable must report zero for the newly inserted iron axe.
            Check(report,VillageBarter.Sellable(worker,ironAxe)==0,"A lower-tier spare cannot justify selling the resident's last usable highest-tier axe.");
            IslandSettlements.Step(plugin,labourProbe,5,plugin.WorldDays);
            // With one actor present and two absent residents, five units of work yield progress
            // of exactly 5.
            Check(report,Math.Abs(labourProbe.Progress-5)<.01f,"A loaded worker contributes only actual present labour; two absent scene residents do not multiply it.");
            // The bush must still resolve and be unpicked, so the probe's progress never consumed
            // the harvest.
            Check(report,BackgroundTimber.Resolve(bush.Key)!=null&&!BackgroundTimber.Resolve(bush.Key).GetBool(ZDOVars.s_picked,false),"The labour probe does not complete or duplicate a finite native harvest.");
            plugin.Actors.Remove(worker.Person.Id);
            worker.Despawn();
            worker=null;
            labourProbe.Progress=0;
            int creationsBefore=IslandSettlements.SceneCreations;
            // With no actor loaded, all three residents count as remote labour: 3 × 5 gives the
            // expected progress of 15.
            IslandSettlements.Step(plugin,labourProbe,5,plugin.WorldDays);
            Check(report,Math.Abs(labourProbe.Progress-15)<.01f&&IslandSettlements.SceneCreations==creationsBefore,"Fully streamed-out workers retain bounded CPU labour without creating scene objects in the intermediate distance band.");
        }
        finally
        {
            // Restores the bush's original picked state, taking ZDO ownership first as the setup
            // did.
            if(wasPicked){IslandSettlements.Own(bushZdo);bushZdo.Set(ZDOVars.s_picked,true);}
            // Unity's object truthiness makes this skip a worker that was already despawned and
            // set to null.
            if(worker){plugin.Actors.Remove(worker.Person.Id);worker.Despawn();}
            foreach(var person in labourProbe.People)f.People.RemoveAll(p=>p.Id==person.Id);
            string laborKey=BackgroundTimber.Identify(probeZdo);
            f.Islands.RemoveAll(l=>l.Key==laborKey);
            ((IDictionary)HarmonyLib.AccessTools.Field(typeof(IslandSettlements),"Cache").GetValue(null)).Remove(laborKey);
            ZNetScene.instance.Destroy(probeSign);
            SceneIndex.Clear();
            plugin.Persist();
        }
        lp.TeleportTo(IslandSettlements.Center(full)+Vector3.right*600+Vector3.up*100,Quaternion.identity,true);
        yield return new WaitForSeconds(20);
        // Waits up to 80 real minutes for three things: the founder has recruited, the full
        // household has a second village home, and at least 1.05 days have passed since the
        // checkpoint.
        float remoteDeadline=Time.realtimeSinceStartup+4800;
        IslandSettlement founder,parent;
        while(Time.realtimeSinceStartup<remoteDeadline)
        {
            founder=f.Islands.Select(IslandSettlements.FromLink).FirstOrDefault(s=>s?.Name=="Soak founder");
            parent=f.Islands.Select(IslandSettlements.FromLink).FirstOrDefault(s=>s?.Name=="Soak full household");
            if(founder?.People.Count>=2 && parent!=null && f.Islands.Count(l=>l.VillageId==IslandRules.Village(parent))>=2 && plugin.WorldDays>=cp.Day+1.05)break;
            Snapshot(report,plugin,f);yield return new WaitForSeconds(30);
        }
        founder=f.Islands.Select(IslandSettlements.FromLink).First(s=>s?.Name=="Soak founder");
        var child=f.Islands.Select(IslandSettlements.FromLink).First(s=>s?.Name=="Soak full household");
        Check(report,plugin.WorldDays>=cp.Day+1.05,"A second complete normal native day passes after fresh-process reload.");
        // Real seconds elapsed must reach 95% of the world days elapsed times the day length,
        // minus 2. For example, a 1800 s day and 1.1 elapsed days need 1879 s.
        Check(report,Time.realtimeSinceStartup-phaseReal>=(plugin.WorldDays-checkpointDay)*dayLength*.95-2,"Native world days consume their normal real-time duration; the soak did not fast-forward time.");
        File.AppendAllText(report,"Native day length: "+dayLength+" seconds; reload phase real seconds: "+(Time.realtimeSinceStartup-phaseReal).ToString("F1")+".\n");
        Check(report,founder.People.Count>=2,"The sole founder autonomously recruits after the actual two-day stability wait.");
        Check(report,f.Islands.Count(l=>l.VillageId==IslandRules.Village(child))>=2,"The full household transfers actual supplies and a resident to begin another village home after two stable days.");
        Check(report,f.People.Where(p=>p.Id!=f.ActiveId).All(p=>p.Alive&&p.HealthFraction>=.5f),"All original and newly recruited residents remain alive and fed through normal days and reload.");
        Check(report,f.People.Select(p=>p.Id).Distinct().Count()==f.People.Count,"Recruitment and expansion have not duplicated residents.");
        // The first resident of each household must still wear a stone axe, and the household must
        // hold a hammer.
        Check(report,new[]{founder,child}.All(s=>s.People.First().Worn("Tool")?.Prefab=="AxeStone"&&s.Count("Hammer")>0),"Initially unequipped households retain their materially funded native work tools.");
        // At least one native bush per household must be in the picked state, showing food was
        // actually harvested.
        Check(report,new[]{founder,child}.All(s=>s.Sources.Any(r=>r.Kind=="Pickable"&&(BackgroundTimber.Resolve(r.Key)?.GetBool(ZDOVars.s_picked,false)??false))),"Daily food comes from depleted native bushes rather than manufactured ledger portions.");
        // Saves in the same order as the checkpoint phase before writing the final marker and
        // quitting.
        IslandSettlements.Flush();plugin.Persist();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
        yield return new WaitForSeconds(8);File.AppendAllText(report,"VILLAGE_NORMAL_DAYS_RELOAD_PASSED\n");Application.Quit();
    }
    /// <summary>
    /// Appends PASS or FAIL with the message. A failure also throws, so the coroutine stops, any
    /// finally block runs, and no later checks are reached.
    /// </summary>
    static void Check(string f,bool ok,string r){File.AppendAllText(f,(ok?"PASS ":"FAIL ")+r+"\n");if(!ok)throw new Exception(r);}
    /// <summary>
    /// Creates a persistent, owned ZDO for the prefab at the position, with its type taken from the
    /// prefab's ZNetView. No GameObject is instantiated here.
    /// </summary>
    internal static ZDO SpawnNative(GameObject prefab,Vector3 at)
    {
        var z=ZDOMan.instance.CreateNewZDO(at,prefab.name.GetStableHashCode());z.SetPrefab(prefab.name.GetStableHashCode());z.Persistent=true;
        z.Type=prefab.GetComponent<ZNetView>().m_type;IslandSettlements.Own(z);return z;
    }
    static void Snapshot(string f,DynastyPlugin plugin,FamilyState s)
    {
        // Writes one report line per call: the world day, the night flag, and for each resolvable
        // settlement its residents, built pieces, food, wood, stability start, plots and status.
        File.AppendAllText(f,"DAY "+plugin.WorldDays.ToString("F3")+" night="+EnvMan.IsNight()+" "+string.Join(" | ",s.Islands.Select(IslandSettlements.FromLink).Where(x=>x!=null).Select(x=>x.Name+": people="+x.People.Count+" pieces="+x.Built.Count+" food="+x.Food+" wood="+x.Count("Wood")+" stable="+x.StableSince.ToString("F3")+" plots="+x.Plots.Count+" "+x.Status))+"\n");
    }
    /// <summary>
    /// Arrays default to empty so a checkpoint missing those fields still deserializes into usable
    /// lists.
    /// </summary>
    sealed class Checkpoint{public double Day;public string[] People=Array.Empty<string>();public string[] Homes=Array.Empty<string>();}
}

/*
 * Runs an in-game validation as a coroutine in two launches: the first builds a worker with a
 * broken, owned, equipped hammer, has it repair at a real crafting station, then breaks the hammer
 * again and sends the worker on a funded stone delivery far from the player so the repair and job
 * must finish while it is unloaded. Each result is appended to a report file in the game root, and
 * the first failure throws and ends the run. A later launch finds the worker id saved in the
 * player's custom data and checks that the repair, funds and cargo survived the reload.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Debug=UnityEngine.Debug;

namespace ZalvaTor;

// Complete native-process proof of a real damaged tool, unloaded source recovery and paid repair.
internal static class ToolMaintenanceValidation
{
    private static string Report => Path.Combine(Paths.GameRootPath, "tool-maintenance-validation.txt");
    /// <summary>
    /// Writes PASS or FAIL to the report before throwing, so the report shows which check stopped
    /// the run.
    /// </summary>
    private static void Check(bool ok, string text) { File.AppendAllText(Report, (ok?"PASS ":"FAIL ")+text+"\n"); if(!ok) throw new InvalidOperationException(text); }
    internal static System.Collections.IEnumerator Run()
    {
        // Outside the isolated test world the coroutine ends at once and touches nothing.
        if(!RemovedContentMigration.IsolatedTest) yield break;
        var plugin=DynastyPlugin.Instance; var family=plugin.Family; var player=Player.m_localPlayer;
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange=0f;
        foreach(var resident in family.Residents) resident.Order="Stay";
        // Every loaded actor is frozen so none of them moves or changes gear during the staged
        // steps.
        foreach(var frozen in plugin.Actors.Values){ frozen.enabled=false; frozen.Brain.enabled=false; frozen.Body.enabled=false; frozen.GetComponent<Rigidbody>().isKinematic=true; }
        // Freeze daylight.
        EnvMan.instance.m_debugTimeOfDay=true; EnvMan.instance.m_debugTime=.5f;
        AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
        // A second launch without the fresh flag, whose player still holds the marker written at
        // the end of the first run, takes the reload branch instead of building the scene again.
        if(!Environment.GetCommandLineArgs().Contains("-dynasties-tool-maintenance-fresh") && player.m_customData.TryGetValue("tool.maintenance.worker", out string savedWorker))
        {
            var w=family.People.Single(p=>p.Id==savedWorker); var slot=w.Worn("Tool"); var owned=FamilyGear.Build(slot);
            Check(slot.Personal && owned.m_quality==2 && owned.m_customData["maintenance.owner"]==w.Id && owned.m_durability==owned.GetMaxDurability(),"Native owned tool repair and instance metadata survive fresh-process reload");
            // Nine coins are the seven placed in the first run plus the two earned from the job,
            // and the three hauled stones are the ones given before the repair.
            Check(w.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==9 && w.Pack.Where(i=>i.Prefab=="Stone").Sum(i=>i.Stack)==3,"Native free repair does not debit money or work cargo");
            Check(BoardTransferRecovery.Recover(),"Tool maintenance leaves economic recovery consistent");
            File.AppendAllText(Report,"TOOL_MAINTENANCE_RESTART_PASSED\n"); Application.Quit(); yield break;
        }
        var home=family.Homes.Single(h=>h.Name=="Four-bed settler home");
        var center=Settlement.Position(home); player.transform.position=center+Vector3.back*8f;
        player.GetComponent<Rigidbody>().position=player.transform.position; Physics.SyncTransforms();
        // The wait lets the area around the home load before the scene index is cleared and the
        // stations are queried.
        yield return new WaitForSeconds(25f); SceneIndex.Clear();
        var sample=FamilyGear.Build(new PackItem{Prefab="Hammer",Stack=1,Quality=2});
        // Stations are ordered by distance from the home, and the first one that yields a standing
        // point from the player's position is used, so a nearer station without a point is
        // skipped.
        var station=SceneIndex.Get<CraftingStation>().Where(s=>s && ToolMaintenance.Usable(s) && ToolMaintenance.Compatible(sample,s.m_name,s.GetLevel()))
            .OrderBy(s=>Vector3.Distance(s.transform.position,center)).Select(s=>new{Station=s,Point=ToolMaintenance.Point(s,player.transform.position)})
            .FirstOrDefault(s=>s.Point!=null);
        Check(station!=null,"An actual usable native repair station has a complete walking route and standing space");
        // Real owner, real equipped actual tool and real native station/work bench.
        var worker=new Person{Name="Owned tool maintenance worker",Age=24f,Works=true,Order="Home",X=station.Point.Value.x,Y=station.Point.Value.y,Z=station.Point.Value.z,LastMealDay=plugin.WorldDays+100};
        family.People.Add(worker); plugin.RefreshActors(); var actor=plugin.Actors[worker.Id];
        // The new actor is frozen as well, so the chore below runs only through the direct calls.
        actor.enabled=false; actor.Brain.enabled=false; actor.Body.enabled=false; actor.GetComponent<Rigidbody>().isKinematic=true;
        // The hammer carries its owner's id and zero durability before it is worn, so later checks
        // can tell whether the same item was repaired or swapped.
        sample.m_customData["maintenance.owner"]=worker.Id; sample.m_durability=0f; worker.Wear("Tool","Hammer",2,FamilyGear.SaveItem(sample));
        worker.Worn("Tool").Personal=true; actor.ApplyGear();
        // Prove private property and the physically carried labour pack survive vanilla repair.
        NativePropertyTransfer.Insert(actor.PersonalInventory,FamilyGear.Build(new PackItem{Prefab="Coins",Stack=7})); NativePropertyTransfer.Insert(actor.Pack.GetInventory(),FamilyGear.Build(new PackItem{Prefab="Stone",Stack=3}));
        actor.SavePersonal(); actor.SavePack();
        Check(actor.TryToolMaintenance(false) && actor.Chore=="ToolRepair" && actor.ChorePoint!=null,"NPC autonomously selects station maintenance for its own broken tool");
        // The actor is moved onto the chore point so that finishing the chore happens at the
        // station.
        actor.transform.position=actor.ChorePoint.Value; actor.GetComponent<Rigidbody>().position=actor.transform.position; Physics.SyncTransforms();
        actor.RefreshChorePoint(); actor.FinishChore();
        var repaired=FamilyGear.Build(worker.Worn("Tool"));
        Check(repaired.m_durability==repaired.GetMaxDurability() && repaired.m_quality==2 && repaired.m_customData["maintenance.owner"]==worker.Id && worker.Worn("Tool").Personal,"Actual owned tool is repaired without replacement, metadata loss or ownership change");
        // Seven coins and three stones must be unchanged, which shows the repair took no payment
        // or cargo.
        Check(actor.PersonalCoins==7 && VillageRequestRuntime.Count(actor.Pack.GetInventory(),"Stone")==3,"Repair uses vanilla's free repair rule and preserves private funds and hauled goods");
        // A public stock chest, a notice board and loose stone for a paid delivery job.
        GameObject Place(string prefab,Vector3 at){ var placed=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),AutonomousHousing.Ground(at),Quaternion.identity); placed.GetComponent<Piece>().SetCreator(player.GetPlayerID(),default(Splatform.PlatformUserID)); return placed; }
        var stockPos=station.Station.transform.position+new Vector3(3,0,-7);
        var stock=Place("piece_chest_blackmetal",stockPos).GetComponent<Container>(); stock.m_privacy=Container.PrivacySetting.Public;
        var board=Place("Dynasties_NoticeBoard",stock.transform.position+Vector3.left*3).GetComponent<SettlementBoard>();
        var wood=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"),board.transform.position+Vector3.back+Vector3.up*.2f,Quaternion.identity).GetComponent<ItemDrop>(); wood.m_itemData.m_stack=3; ItemDrop.SaveToZDO(wood.m_itemData,wood.GetComponent<ZNetView>().GetZDO());
        // The hammer in the live inventory is broken and then copied back into the worker's
        // record, which the next check reads.
        actor.Body.GetInventory().GetAllItems().Single(i=>FamilyGear.PrefabName(i)=="Hammer").m_durability=0f; FamilyGear.Capture(actor);
        Check(FamilyGear.Build(worker.Worn("Tool")).m_durability==0,"Tool is genuinely broken again before unloaded maintenance");
        player.transform.position=board.transform.position+Vector3.back; player.GetComponent<Rigidbody>().position=player.transform.position; Physics.SyncTransforms();
        // The player funds the posted reward.
        NativePropertyTransfer.Insert(player.GetInventory(),FamilyGear.Build(new PackItem{Prefab="Coins",Stack=2}));
        // The request asks for three stones for a two-coin reward, funded by the two coins just
        // given to the player; the loose stack placed by the board is exactly that amount.
        SceneIndex.Clear(); var req=VillageRequestRuntime.Post(board,stock,"Stone",3,"Coins",2,"Delivery",null,0,false,1);
        yield return new WaitForSeconds(20f);
        Check(RequestEmployment.Accept(actor,req,out string employmentBlocker),"Worker accepts actual funded finite gathering work: "+employmentBlocker);
        Check(RemoteJobs.Capture(actor,true),"Remember usable native repair facilities alongside the accepted job");
        var remembered=RemoteJobs.Read(worker);
        Check(remembered.Workshops.Count>0,"Native shelter witnesses are recorded for unloaded tool repair");
        // The chest size and its saved identifier are kept so that its contents can still be
        // counted after it unloads.
        int cw=stock.GetInventory().GetWidth(), ch=stock.GetInventory().GetHeight(); string saved=BackgroundTimber.Identify(stock.GetComponent<ZNetView>().GetZDO());
        // Move the player far away so the worker is unloaded.
        player.transform.position=center+new Vector3(1800,100,0); player.GetComponent<Rigidbody>().position=player.transform.position; Physics.SyncTransforms(); plugin.RefreshActors();
        yield return new WaitForSeconds(20f); Check(!plugin.Actors.ContainsKey(worker.Id),"Tool owner is actually unloaded beyond 1000 metres");
        // Prove missing native shelter/station evidence is refused.
        var unsupported=JsonConvert.DeserializeObject<RemoteWorkshop>(RemoteTransactions.Json(remembered.Workshops.First(w=>RemoteJobs.WorkshopValid(w,remembered.Creator))));
        // Replacing the first proof key with a new random value makes the evidence point to
        // something that was never recorded.
        unsupported.Proof[0].Key=Guid.NewGuid().ToString("N");
        Check(!RemoteJobs.WorkshopValid(unsupported,remembered.Creator),"Missing shelter/station evidence refuses remote repair without changing the world");
        // Wait up to three minutes for the unloaded job to complete.
        float timeout=Time.realtimeSinceStartup+180f;
        // The job state and blocker are polled every five seconds for at most 180 real seconds,
        // and each poll is logged to the report.
        while(req.State!="Completed" && Time.realtimeSinceStartup<timeout){ File.AppendAllText(Report,"JOB "+req.State+" "+req.Blocker+"\n"); yield return new WaitForSeconds(5f); }
        var tool=FamilyGear.Build(worker.Worn("Tool"));
        Check(req.State=="Completed" && req.Paid==2 && req.Settled && tool.m_durability==tool.GetMaxDurability() && tool.m_customData["maintenance.owner"]==worker.Id,"Unloaded NPC repairs its actual owned tool and then completes its paid assignment");
        // The chest must hold the three delivered stones, and the worker's nine coins show the
        // reward was paid once.
        Check(worker.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==9 && worker.Pack.Where(i=>i.Prefab=="Stone").Sum(i=>i.Stack)==3 && VillageRequestRuntime.Count(RemoteCottages.Container(BackgroundTimber.Resolve(saved),cw,ch),"Stone")==3,"Tool maintenance preserves original cargo and actual private funds while earned escrow is paid exactly once");
        // The worker id saved here is the marker that sends the next launch into the reload
        // checks.
        player.m_customData["tool.maintenance.worker"]=worker.Id; plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f); File.AppendAllText(Report,"TOOL_MAINTENANCE_NATIVE_PASSED\n"); Application.Quit();
    }
}

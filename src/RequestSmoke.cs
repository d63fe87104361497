/*
 * Runs a smoke test of the village request board as a coroutine, split into three phases that each
 * save and quit, with the next launch picking its phase from the requests found in the saved
 * family state. With no matching requests, the first phase builds a board and chest, then checks
 * refused funding, cancellation refunds, reward escrow, acceptance, gathering and a partial
 * delivery of 20 of 40 wood. The next launch reloads that accepted request, finishes the delivery,
 * claims the payment and opens the panel. A later launch sees the completed 40-wood request and
 * lets the worker's own AI fill a 5-wood request. Results are appended to a report file, and Check
 * throws on the first failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    /// <summary>
    /// All data shared between steps lives in Run's locals, plus a SmokeContext holding the report
    /// path and player, which is passed by reference to the helpers.
    /// </summary>
    internal static class RequestSmoke
    {
        /// <summary>
        /// Only one phase runs per launch, because each branch ends with Application.Quit followed
        /// by yield break.
        /// </summary>
        internal static IEnumerator Run()
        {
            // The first matching flag wins. Its coroutine is stepped inline, and each yielded
            // value is passed on so its waits happen inside this coroutine, then Run stops.
            // Without any flag the request test below runs.
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-ground-test")) { IEnumerator inner = CottageGroundSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-village-agency-test")) { IEnumerator inner = VillageAgencySmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-resident-plans-test")) { IEnumerator inner = ResidentPlansSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-urgent-meal-test")) { IEnumerator inner = UrgentMealSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-tool-test")) { IEnumerator inner = CottageToolSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            // Either of two flags starts the same quarry-home coroutine.
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-quarry-home-test") || System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-terrain-recovery-test")) { IEnumerator inner = CottageQuarryHomeSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-sign-test")) { IEnumerator inner = CottageSignSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-forest-test")) { IEnumerator inner = CottageForestSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-request-restart-test")) { IEnumerator inner = CottageRequestRestartSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-request-test")) { IEnumerator inner = CottageRequestSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-quarry-test")) { IEnumerator inner = CottageQuarrySmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-timber-test")) { IEnumerator inner = CottageTimberSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-gather-test")) { IEnumerator inner = CottageGatherSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-procurement-test")) { IEnumerator inner = CottageProcurementSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-npc-tool-test")) { IEnumerator inner = NpcToolSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-npc-meal-test")) { IEnumerator inner = NpcMealSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-request-acceptance-test")) { IEnumerator inner = RequestAcceptanceSmoke.Run(); while (inner.MoveNext()) yield return inner.Current; yield break; }
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState state = plugin.Family;
            Player player = Player.m_localPlayer;
            // The report sits next to the executable, so every phase writes to the same file.
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-request-test.txt");
            RequestSmoke.SmokeContext context = new RequestSmoke.SmokeContext { report = report, player = player };
            // An accepted request with 20 delivered is what the first phase saves. A completed
            // request for 40 is what the second phase leaves behind. Finding neither means this is
            // the first run.
            bool reloaded = state.Requests.Any(q => q.State=="Accepted" && q.Delivered==20);
            bool npcPass = state.Requests.Any(q=>q.State=="Completed" && q.Quantity==40);
            // Only the first run truncates the report, so later phases append to the same log.
            if(!reloaded && !npcPass) File.WriteAllText(report, "Native funded request board integration\n");
            // Every actor and brain is switched off so that autonomous behaviour cannot disturb
            // the scripted steps. The autonomous phase re-enables only the chosen worker.
            foreach (FamilyActor quiet in plugin.Actors.Values) { quiet.enabled=false; quiet.Brain.enabled=false; quiet.Brain.ClearTarget(); }
            // Picks the first actor aged 18 or more. First throws if there is none.
            FamilyActor worker = plugin.Actors.Values.First(a=>a.Person.Age>=18f);
            Person w = worker.Person; Inventory workerPack = worker.Pack.GetInventory();
            // Sets the meal and relief days to the current world day and clears recovery time
            // before the worker is used.
            w.Works=true; w.Order="Home"; w.WorkPriority="Wood"; w.RecoverySeconds=0f; w.LastMealDay=w.LastReliefDay=plugin.WorldDays;
            // Kinematic, so physics does not move the worker while it is placed by script. The
            // autonomous phase turns this off again so the worker can walk.
            worker.GetComponent<Rigidbody>().isKinematic=true; worker.Body.SetMoveDir(Vector3.zero);
            Vector3 point=plugin.Home; player.transform.position=point; player.SetGodMode(true); player.SetGhostMode(true);
            SettlementBoard board; Container chest; VillageRequest request; ItemDrop log; string reason;
            if(npcPass)
            {
                // Autonomous phase: the completed 40-wood request from the earlier phases supplies
                // the board and chest.
                var done = state.Requests.First(q=>q.State=="Completed" && q.Quantity==40);
                board = VillageRequestRuntime.Board(done.Board); var doneChest = VillageRequestRuntime.Chest(done);
                // After reload, a settled request must have an empty escrow.
                RequestSmoke.Check(done.Settled && done.Escrow.Count==0, "Another fresh process preserves completed payment without reopening escrow.",ref context);
                // Destroys any other container within 0.2 units of the request chest, excluding
                // actor packs, so only one chest stands there. The half-second wait follows the
                // destruction.
                foreach(var leftover in SceneIndex.Get<Container>().Where(c=>c && c!=doneChest && !c.GetComponent<FamilyActor>() && Vector3.Distance(c.transform.position,doneChest.transform.position)<0.2f).ToArray()) ZNetScene.instance.Destroy(leftover.gameObject);
                yield return new WaitForSeconds(0.5f);
                // The worker starts with an empty pack, so all delivered wood must come from
                // gathering.
                workerPack.RemoveAll(); worker.SavePack();
                player.transform.position=board.transform.position+Vector3.forward*2f;
                // Reuses an open or accepted 5-wood request left by an earlier attempt. Otherwise
                // it posts a new one for 5 wood that pays 2 raspberries into the same chest.
                request = state.Requests.FirstOrDefault(x=>x.Quantity==5 && (x.State=="Open" || x.State=="Accepted")) ?? VillageRequestRuntime.Post(board,doneChest,"Wood",5,"Raspberry",2,"Delivery",null,0f,false,1,"Meadows",false);
                // FindFloor snaps the walk point to ground height plus 0.2.
                Vector3 walkPoint = point+Vector3.forward*4f; if(ZoneSystem.instance.FindFloor(walkPoint,out float walkSolid)) walkPoint.y=walkSolid+0.2f;
                worker.transform.position=walkPoint; worker.GetComponent<Rigidbody>().position=walkPoint; worker.GetComponent<Rigidbody>().isKinematic=false;
                // Five wood is dropped two units ahead of the worker for it to find and gather.
                RequestSmoke.Spawn("Wood", walkPoint+Vector3.forward*2f, ref context).GetComponent<ItemDrop>().m_itemData.m_stack=5;
                // Pins the environment clock at the midpoint of its day cycle for the whole run.
                EnvMan.instance.m_debugTimeOfDay=true; EnvMan.instance.m_debugTime=0.5f;
                // The worker starts on General priority with an immediate decision due. The check
                // after the loop expects it to have switched itself to Wood.
                w.IndependentWork=true; w.WorkPriority="General"; w.NextWorkDecision=0d;
                worker.SocialUntil=0f; worker.Chore=""; worker.ChorePoint=null;
                worker.enabled=true; worker.Brain.enabled=true;
                plugin.Panel=false;
                SceneIndex.Clear();
                // Polls every 5 real seconds for up to 60 seconds, logging state, position, chore
                // and status each time. Real time is used, so the limit does not depend on game
                // time scale.
                float timeout = Time.realtimeSinceStartup + 60f;
                while(!request.Settled && Time.realtimeSinceStartup < timeout)
                {
                    File.AppendAllText(report, "Walk tick: " + request.State + " delivered=" + request.Delivered + " actor=" + worker.transform.position + " chest=" + doneChest.transform.position + " chore=" + worker.Chore + " pathClear=" + worker.ChorePathClear() + " status=" + worker.WorkStatus + "\n");
                    yield return new WaitForSeconds(5f);
                }
                // A settled result must show exactly 5 delivered and 2 paid. The message carries
                // the diagnostics needed when it fails.
                RequestSmoke.Check(request.Settled && request.Delivered==5 && request.Paid==2, "Autonomous native AI accepts, gathers, walks to the chest, delivers and receives payment. State=" + request.State + " delivered=" + request.Delivered + " paid=" + request.Paid + " activity=" + worker.Activity + " status=" + worker.WorkStatus + " readiness=" + request.Blocker,ref context);
                RequestSmoke.Check(w.WorkPriority=="Wood" && w.Intention!="", "An opted-in free settler chooses suitable paid work from a general assignment.",ref context);
                worker.enabled=false; worker.Brain.enabled=false;
                // The 0.3 second wait gives the board UI a moment to appear before it is searched.
                RequestSmoke.Check(board.Interact(player,false,false),"Native E interaction opens the request board.",ref context); yield return new WaitForSeconds(0.3f);
                // Scans every TMP text for the ledger title and every button for a label starting
                // with "Reserve ".
                RequestSmoke.Check(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t=>t.text=="Village requests") && UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Any(b=>b.GetComponentInChildren<TMP_Text>()?.text.StartsWith("Reserve ") ?? false), "Native request UI renders the ledger and funding button.", ref context);
                // The pack, family state, profile and world are all saved, then a 3 second wait
                // runs before the pass marker is written and the game quits.
                plugin.Panel=false; worker.SavePack(); plugin.Persist(null);
                Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false); yield return new WaitForSeconds(3f); File.AppendAllText(report, "REQUEST_AUTONOMOUS_PASSED\n");
                Application.Quit(); yield break;
            }
            if(!reloaded)
            {
                // First phase: clears earlier requests, homes and pack contents so the counts
                // below start from zero.
                state.Requests.Clear(); state.Homes.Clear(); workerPack.RemoveAll();
                board = RequestSmoke.Spawn("Dynasties_NoticeBoard", point+Vector3.left*3f,ref context).GetComponent<SettlementBoard>();
                chest = RequestSmoke.Spawn("piece_chest_wood", point+Vector3.right*3f,ref context).GetComponent<Container>();
                // Newly spawned boards and containers are forgotten in SceneIndex right after
                // creation.
                SceneIndex.Forget<SettlementBoard>(); SceneIndex.Forget<Container>();
                player.transform.position=board.transform.position+Vector3.forward;
                // Places the worker two units ahead on the floor. SyncTransforms makes physics see
                // the new position before the next frame.
                Vector3 actorPoint = point+Vector3.forward*2f; if(ZoneSystem.instance.FindFloor(actorPoint,out float actorSolid)) actorPoint.y=actorSolid+0.1f;
                worker.transform.position=actorPoint; worker.GetComponent<Rigidbody>().position=actorPoint; Physics.SyncTransforms();
                yield return null;
                // Baseline raspberry count, used later to check the exact amount withdrawn.
                int entryReward = VillageRequestRuntime.Count(player.GetInventory(),"Raspberry");
                bool refused = false;
                // A reward of 1000 coins cannot be funded, so Post is expected to throw
                // InvalidOperationException. The request list must then stay empty.
                try { VillageRequestRuntime.Post(board,chest,"Wood",40,"Coins",1000,"Delivery",null,0f,false,1,"Meadows",false); }
                catch (InvalidOperationException) { refused = true; }
                RequestSmoke.Check(refused && state.Requests.Count==0,"Insufficient funding does not post a request or withdraw items.",ref context);
                RequestSmoke.Check(player.GetInventory().AddItem(RequestSmoke.CreateItem("Raspberry", 20)),"Disposable player receives test reward supplies.",ref context);
                // Posts 10 wood for 4 raspberries and cancels at once, so the 4 escrowed
                // raspberries can only come back through Claim.
                VillageRequest cancelled = VillageRequestRuntime.Post(board,chest,"Wood",10,"Raspberry",4,"Delivery",null,0f,false,1,"Meadows",false);
                cancelled.Cancel();
                // A 1x1 inventory holding a hammer has no room. The claim must transfer 0 and
                // leave all 4 in escrow.
                Inventory refundTarget = new Inventory("Full refund target", null, 1, 1);
                refundTarget.AddItem(RequestSmoke.CreateItem("Hammer", 1));
                RequestSmoke.Check(VillageRequestRuntime.Claim(cancelled,refundTarget,true)==0 && cancelled.Refunded==0 && cancelled.Escrow.Sum(i=>i.Stack)==4,"Full refund inventory preserves all reserved items.",ref context);
                // Once the target is emptied, the first claim moves 4 and a second moves 0.
                refundTarget.RemoveAll();
                RequestSmoke.Check(VillageRequestRuntime.Claim(cancelled,refundTarget,true)==4 && VillageRequestRuntime.Claim(cancelled,refundTarget,true)==0 && cancelled.Settled,"Cancellation refunds once and repeated claims transfer nothing.",ref context);
                // Five wood placed in the pack before acceptance is the cargo that the request
                // must protect.
                workerPack.AddItem(RequestSmoke.CreateItem("Wood", 5));
                request=VillageRequestRuntime.Post(board,chest,"Wood",40,"Raspberry",10,"Delivery",null,0f,false,1,"Meadows",false);
                // Worked example: entry count + 20 given − 4 escrowed by the cancelled request
                // (refunded into the separate target) − 10 escrowed here = entry + 6.
                RequestSmoke.Check(VillageRequestRuntime.Count(player.GetInventory(),"Raspberry")==entryReward+6 && request.Escrow.Sum(i=>i.Stack)==10, "Posting withdraws the exact native reward into reserved item packages.",ref context);
                // A 20-wood drop at the worker's feet, to be gathered after acceptance.
                log = RequestSmoke.Spawn("Wood", worker.transform.position, ref context).GetComponent<ItemDrop>(); log.m_itemData.m_stack=20;
                // Waits up to 45 seconds, polling every half second, until the request readiness
                // check allows this worker to accept.
                yield return new WaitForSeconds(.5f); SceneIndex.Clear(); float deadline=Time.time+45f;
                while(!RequestReadiness.CanAccept(worker,request,out reason,null,null) && Time.time<deadline) yield return new WaitForSeconds(.5f);
                // Acceptance must assign the request to this worker and record exactly the 5
                // preexisting wood as protected cargo.
                bool planned = worker.PlanRequest() && request.State=="Accepted" && request.Worker==w.Id && request.ProtectedCargo==5;
                string status="Eligible settler accepts one request and protects preexisting cargo. State=" + request.State + " age=" + w.Age + " elder=" + worker.IsElder + " cargo=" + request.ProtectedCargo + " status=" + worker.WorkStatus;
                RequestSmoke.Check(planned, status,ref context);
                // Gathering the 20-wood drop brings the pack to 25.
                RequestSmoke.Check(FamilyWork.Gather(worker, log) && VillageRequestRuntime.Count(workerPack, "Wood")==25, "Native gathering uses request chest capacity without requiring a household stockpile.",ref context);
                worker.transform.position = chest.transform.position + Vector3.forward;
                while(chest.GetInventory().HaveEmptySlot()) chest.GetInventory().AddItem(RequestSmoke.CreateItem("Hammer", 1));
                RequestSmoke.Check(VillageRequestRuntime.Deliver(worker, request, chest)==0 && request.Delivered==0 && VillageRequestRuntime.Count(workerPack,"Wood")==25, "Full native delivery chest retains cargo and does not earn payment.",ref context);
                chest.GetInventory().RemoveAll();
                // With the chest empty, 20 wood is delivered (25 minus the 5 protected), leaving 5
                // in the pack. Nothing is paid because 20 is less than 40.
                RequestSmoke.Check(VillageRequestRuntime.Deliver(worker, request, chest)==20 && request.Delivered==20 && VillageRequestRuntime.Count(workerPack,"Wood")==5 && request.Paid==0, "Partial native delivery conserves goods, protects old cargo and retains reward.",ref context);
                // The Blocker value is a marker carried through the save. It is validated and
                // saved before quitting, and the next launch detects this state.
                request.Blocker="RequestSmokeReload"; worker.SavePack(); plugin.Persist(null); state.Validate(); Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false); yield return new WaitForSeconds(3f); File.AppendAllText(report, "REQUEST_FIRST_PASSED\n");
                Application.Quit(); yield break;
            }
            // Reload phase. Single throws unless exactly one accepted request with 20 delivered
            // survived.
            request=state.Requests.Single(x=>x.State=="Accepted" && x.Delivered==20); chest=VillageRequestRuntime.Chest(request); board=VillageRequestRuntime.Board(request.Board);
            RequestSmoke.Check(chest && board && request.Delivered==20 && request.Escrow.Sum(i=>i.Stack)==10 && request.ProtectedCargo==5, "Fresh-process reload preserves board, chest identity, progress and reserved native rewards.", ref context);
            RequestSmoke.Check(VillageRequestRuntime.Count(workerPack, "Wood")==5 && VillageRequestRuntime.Count(chest.GetInventory(), "Wood")==20, "Fresh-process native inventories preserve partial delivered and protected cargo: pack=" + VillageRequestRuntime.Count(workerPack,"Wood") + " chest=" + VillageRequestRuntime.Count(chest.GetInventory(),"Wood"),ref context);
            // A second 20-wood drop at the chest supplies the remaining goods.
            worker.transform.position = chest.transform.position + Vector3.forward;
            log = RequestSmoke.Spawn("Wood", worker.transform.position, ref context).GetComponent<ItemDrop>(); log.m_itemData.m_stack=20;
            yield return new WaitForSeconds(.5f);
            RequestSmoke.Check(FamilyWork.Gather(worker, log), "Reloaded worker gathers the remaining goods through native pickup.",ref context);
            while(worker.PersonalInventory.HaveEmptySlot()) worker.PersonalInventory.AddItem(RequestSmoke.CreateItem("Hammer", 1));
            // Delivering 20 brings the total to 40 and completes the request, but the 10
            // raspberries stay in escrow.
            RequestSmoke.Check(VillageRequestRuntime.Deliver(worker,request,chest)==20 && request.State=="Completed" && request.Paid==0 && request.Escrow.Sum(i=>i.Stack)==10,"Completed delivery with a full personal inventory keeps payment reserved.",ref context);
            // A repeated delivery moves nothing, and the chest still holds exactly 40 wood.
            RequestSmoke.Check(VillageRequestRuntime.Deliver(worker,request,chest)==0 && VillageRequestRuntime.Count(chest.GetInventory(),"Wood")==40, "Repeated completion cannot duplicate delivered goods.",ref context);
            // Removing one hammer frees a single slot for the payment.
            ItemDrop.ItemData hammer=worker.PersonalInventory.GetAllItems().First(i=>FamilyGear.PrefabName(i)=="Hammer"); worker.PersonalInventory.RemoveItem(hammer);
            // The first claim pays 10 and the second pays 0. The 5 protected wood is still in the
            // pack.
            RequestSmoke.Check(VillageRequestRuntime.Claim(request,worker.PersonalInventory,false)==10 && VillageRequestRuntime.Claim(request,worker.PersonalInventory,false)==0 && request.Settled && VillageRequestRuntime.Count(workerPack,"Wood")==5,"Payment transfers exactly once after space is freed and preserves original supplies.",ref context);
            // Clears the reload marker before the final save.
            request.Blocker=""; worker.SavePack(); plugin.Persist(null); state.Validate();
            // One frame is given for the panel to open before the Panel flag is checked.
            plugin.GetComponent<FamilyPanel>().OpenRequests(board);
            yield return null;
            RequestSmoke.Check(plugin.Panel,"Notice board opens the native request interface.",ref context);
            plugin.Panel=false;
            Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false); yield return new WaitForSeconds(3f);
            File.AppendAllText(report,"REQUEST_RELOAD_PASSED\n");
            Application.Quit();
        }

        /// <summary>
        /// Appends PASS or FAIL with the reason, then throws on failure, so no later step or pass
        /// marker runs after a failed check.
        /// </summary>
        private static void Check(bool ok, string reason, ref RequestSmoke.SmokeContext context) { File.AppendAllText(context.report, (ok?"PASS ":"FAIL ")+reason+"\n"); if(!ok) throw new Exception(reason); }
        /// <summary>
        /// Instantiates a network prefab at the given point. Buildable pieces are marked as created
        /// by the test player, with a default platform user ID.
        /// </summary>
        private static GameObject Spawn(string name, Vector3 point, ref RequestSmoke.SmokeContext context)
        {
            GameObject target = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), point, Quaternion.identity);
            Piece piece = target.GetComponent<Piece>();
            if(piece!=null) piece.SetCreator(context.player.GetPlayerID(), new Splatform.PlatformUserID());
            return target;
        }
        /// <summary>
        /// Builds a real item stack of the given prefab and amount through the same item builder
        /// used for saved packs.
        /// </summary>
        internal static ItemDrop.ItemData CreateItem(string prefab, int amount) { return FamilyGear.Build(new PackItem{Prefab=prefab,Stack=amount}); }

        /// <summary>
        /// Passed by reference to Check and Spawn, carrying the report path and the player without
        /// needing static fields.
        /// </summary>
        private struct SmokeContext
        {
            public string report;
            public Player player;
        }
    }
}

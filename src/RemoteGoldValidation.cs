/*
 * Holds the JSON-serializable records for remote homes, village pieces and resource sources, plus
 * an in-game validation coroutine for paid remote gold mining. The coroutine runs only in isolated
 * test mode and picks one of three phases. If the player's custom data already holds a worker id,
 * it checks what survived a restart. If the resume command-line flag is set, it waits for an
 * interrupted job to finish. Otherwise it builds a chest, board, worker and gold rock, posts a
 * funded request and moves the player far away. Each phase appends PASS/FAIL lines to a report
 * file and quits the application on success.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Component = UnityEngine.Component;
using TMP_Dropdown = TMPro.TMP_Dropdown;
using TMP_Text = TMPro.TMP_Text;
using Button = UnityEngine.UI.Button;
using GameObject = UnityEngine.GameObject;
using Image = UnityEngine.UI.Image;
using Scene = UnityEngine.SceneManagement.Scene;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Slider = UnityEngine.UI.Slider;
using Toggle = UnityEngine.UI.Toggle;
using ObjectMask = UnityEngine.UI.Mask;


namespace ZalvaTor
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit GUID key ("N" format has no hyphens); Newtonsoft
    /// replaces it with the stored Key when deserializing.
    /// </summary>
    [Serializable]
    internal sealed class RemoteVillagePiece
    {
        public string Key=Guid.NewGuid().ToString("N"); public string Prefab=""; public Vector3 Position; public Vector3 Standing;
        public Vector3 Landing; public List<RemoteGroundRef> Ground=new List<RemoteGroundRef>();
    }

    /// <summary>
    /// Positional and size data for one resource source; Key identifies the source as a string,
    /// separate from the integer Prefab.
    /// </summary>
    [Serializable]
    internal sealed class RemoteSource
    {
        public string Key=""; public string Kind=""; public int Prefab; public int Width; public int Height; public int Tier; public string Item="";
        public Vector3 Position; public int Amount; public float Respawn; public float Distance;
    }

    /// <summary>
    /// Persisted state of one remote home; Version defaults to 1 and Capacity to 150 unless stored
    /// values override them.
    /// </summary>
    [Serializable]
    internal sealed class RemoteHome
    {
        public int Version=1; public string Worker=""; public string Status=""; public string Bench="";
        /// <summary>
        /// WorkPack is JsonIgnore, so it is never saved and stays null after deserialization until
        /// code assigns it.
        /// </summary>
        [JsonIgnore] internal Inventory WorkPack; public Vector3 Anchor; public Vector3 Workshop; public Vector3 Center;
        public Vector3 ExtraBench; public bool ExtraBenchSafe; public AutonomousHomeSite Site=new AutonomousHomeSite();
        public CottagePreparationPlan Plan=new CottagePreparationPlan();
        public List<RemoteSource> Sources=new List<RemoteSource>();
        public List<string> AllowedPieces=new List<string>();
        /// <summary>
        /// Newtonsoft writes these int dictionary keys as JSON property-name strings and parses
        /// them back to ints.
        /// </summary>
        public Dictionary<int,string> Built=new Dictionary<int,string>();
        public Dictionary<int,string> Seeds=new Dictionary<int,string>();
        public double LastTick;
        public double Labor; public float Capacity=150f;
        public bool Ready; public bool SurvivalOnly; public List<RemoteVillagePiece> Community=new List<RemoteVillagePiece>();
        public string Expansion=""; public string Village=""; public long Creator; public List<string> Prospects=new List<string>();
        public double NextArrival; public Person PendingArrival;
    }

    /// <summary>
    /// All three phases share the Report file and rely on Check aborting the coroutine at the first
    /// failure.
    /// </summary>
    internal static class RemoteGoldValidation
    {
        /// <summary>
        /// The report sits in the game root and is only ever appended to, so lines from earlier
        /// runs and phases accumulate.
        /// </summary>
        static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "remote-gold-validation.txt");
        /// <summary>
        /// The line is written before the throw, so a failure is recorded; the exception then ends
        /// the coroutine, so later checks, persistence and Application.Quit never run.
        /// </summary>
        static void Check(bool ok, string text)
        {
            File.AppendAllText(Report, (ok?"PASS ":"FAIL ")+text+"\n");
            if(!ok) throw new InvalidOperationException(text);
        }

        /// <summary>
        /// Sets both the transform and the rigidbody, then syncs physics so later physics queries
        /// in the same frame see the new position.
        /// </summary>
        static void Move(Player player, Vector3 at)
        {
            player.transform.position=at;
            player.GetComponent<Rigidbody>().position=at;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Snaps the spawn point to ground height and records the player as the piece's creator
        /// with an empty platform user id.
        /// </summary>
        static GameObject Fixture(Player player, string prefab, Vector3 at)
        {
            var built=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),AutonomousHousing.Ground(at),Quaternion.identity);
            built.GetComponent<Piece>().SetCreator(player.GetPlayerID(),default(PlatformUserID));
            return built;
        }

        internal static IEnumerator Run()
        {
            // Outside the isolated test the coroutine ends at once, leaving the player and the
            // actors untouched.
            if(!RemovedContentMigration.IsolatedTest) yield break;
            var plugin=DynastyPlugin.Instance;
            var family=plugin.Family;
            var player=Player.m_localPlayer;
            // God and ghost mode plus a zero pickup range keep the player from affecting the
            // fixtures or collecting items during the run.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange=0f;
            foreach(var person in family.Residents)
                person.Order="Stay";
            // Every loaded actor is frozen and made kinematic, so only background logic advances
            // the work.
            foreach(var actor in plugin.Actors.Values)
            {
                actor.enabled=false;
                actor.Brain.enabled=false;
                actor.Body.enabled=false;
                actor.GetComponent<Rigidbody>().isKinematic=true;
            }
            EnvMan.instance.m_debugTimeOfDay=true;
            EnvMan.instance.m_debugTime=0.5f;
            // s_isNight is a static field, hence the null target; with debug time pinned at 0.5
            // this keeps the day state consistent.
            AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
            // Restart phase: the ids were stored at the end of an earlier phase; Single throws if
            // the worker or request is missing or duplicated.
            if(player.m_customData.TryGetValue("remote.gold.worker",out var saved))
            {
                var restored=family.People.Single(p=>p.Id==saved);
                var restoredRequest=family.Requests.Single(q=>q.Id== player.m_customData["remote.gold.request"]);
                Check(restoredRequest.State=="Completed" && restoredRequest.Delivered==1 && restoredRequest.Paid==2 && restoredRequest.Settled,
                    "Unloaded delivery and exact real reward survive fresh-process restart");
                Check(restored.Pack.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==4 &&
                    restored.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==2,
                    "Protected pre-contract cargo and worker's actual income survive restart");
                // Recovery is run again on already settled data and must still report success.
                Check(BoardTransferRecovery.Recover(), "Remote contract recovery is idempotent after reload");
                File.AppendAllText(Report,"REMOTE_GOLD_RESTART_PASSED\n");
                Application.Quit();
                yield break;
            }
            // Resume phase: the worker is found by the exact name given during setup.
            if(Environment.GetCommandLineArgs().Contains("-dynasties-remote-gold-resume"))
            {
                var pendingWorker=family.People.Single(p=>p.Name=="Remote paid gold worker");
                pendingWorker.Order="Home";
                var pendingRequest=family.Requests.Single(q=>q.Worker==pendingWorker.Id);
                var job=RemoteJobs.Read(pendingWorker);
                // Gives GoldRock.Seconds plus 240 real seconds; for example, if Seconds were 60,
                // polling stops after 300 seconds and the following Check fails unless the request
                // completed.
                float resumeDeadline=Time.realtimeSinceStartup+GoldRock.Seconds+240f;
                while(pendingRequest.State!="Completed" && Time.realtimeSinceStartup<resumeDeadline)
                {
                    File.AppendAllText(Report,"RESUME "+pendingRequest.State+" delivered="+pendingRequest.Delivered+
                        " blocker="+pendingRequest.Blocker+"\n");
                    yield return new WaitForSeconds(5f);
                }
                Check(pendingRequest.State=="Completed" && pendingRequest.Delivered==1 && pendingRequest.Paid==2 && pendingRequest.Settled,
                    "Interrupted real-time mining resumes and settles its original funded contract");
                Check(pendingWorker.Pack.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==4 &&
                    pendingWorker.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==2,
                    "Protected Coins and exact earned income remain separate after recovery");
                // Rebuilds the destination chest from the job's stored identifier and size rather
                // than a live component.
                Check(VillageRequestRuntime.Count(RemoteCottages.Container(BackgroundTimber.Resolve(job.Chest),
                    job.Width,job.Height),"Coins")==1,
                    "Recovered mining delivers exactly one real native Coin");
                Check(FamilyGear.Build(pendingWorker.Worn("Tool")).m_durability<
                    ZNetScene.instance.GetPrefab("PickaxeAntler").GetComponent<ItemDrop>().m_itemData.GetMaxDurability(),
                    "Recovered mining retains actual pickaxe wear");
                // Storing these ids makes the next launch take the restart phase; the 5-second
                // wait precedes quitting after the save calls.
                player.m_customData["remote.gold.worker"]=pendingWorker.Id;
                player.m_customData["remote.gold.request"]=pendingRequest.Id;
                plugin.Persist(null);
                NativeTransactionAcknowledgements.SaveBaseline();
                yield return new WaitForSeconds(5f);
                File.AppendAllText(Report,"REMOTE_GOLD_NATIVE_PASSED\n");
                Application.Quit();
                yield break;
            }
            // Setup phase: everything is placed relative to the starter home.
            var home=family.Homes.First(h=>h.Starter);
            var start=Settlement.Position(home);
            Move(player,start+Vector3.back*8f);
            // The wait is followed by an actor refresh and scene index reset before the fixtures
            // are spawned.
            yield return new WaitForSeconds(25f);
            plugin.RefreshActors();
            SceneIndex.Clear();
            var chest=Fixture(player,"piece_chest_blackmetal",start+new Vector3(-7f,0f,-7f))
                .GetComponent<Container>();
            chest.m_privacy=(Container.PrivacySetting)2;
            var board=Fixture(player,"Dynasties_NoticeBoard",
                chest.transform.position+Vector3.left*3f).GetComponent<SettlementBoard>();
            var workerPosition=AutonomousHousing.Ground(board.transform.position+Vector3.back*2f);
            // A new adult worker stands 2 m behind the board at ground height.
            var worker=new Person{Name="Remote paid gold worker",Age=24f,Works=true,Order="Home",
                X=workerPosition.x,Y=workerPosition.y,Z=workerPosition.z,LastMealDay=plugin.WorldDays+100};
            family.People.Add(worker);
            plugin.RefreshActors();
            var workerActor=plugin.Actors[worker.Id];
            // The new actor is frozen like the others, so its progress comes only from the remote
            // job logic.
            workerActor.enabled=false;
            workerActor.Brain.enabled=false;
            workerActor.Body.enabled=false;
            workerActor.GetComponent<Rigidbody>().isKinematic=true;
            // Four marked Coins go into the worker's pack before any contract exists; Insert must
            // report all 4 placed.
            var protectedCoin=FamilyGear.Build(new PackItem{Prefab="Coins",Stack=4});
            protectedCoin.m_customData["remote.protected"]="keep";
            Check(NativePropertyTransfer.Insert(workerActor.Pack.GetInventory(),protectedCoin)==4,
                "Actual protected pre-contract cargo inserted");
            workerActor.SavePack();
            worker.Wear("Tool","PickaxeAntler",1,"");
            workerActor.ApplyGear();
            var rock=Fixture(player,"Dynasties_GoldRock",
                workerPosition+new Vector3(-8f,0f,5f)).GetComponent<GoldRock>();
            var source=BackgroundTimber.Identify(rock.GetComponent<ZNetView>().GetZDO());
            float originalToolDurability=FamilyGear.Build(worker.Worn("Tool")).m_durability;
            // The player is given 2 Coins, the same amount posted as the reward below.
            Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem{Prefab="Coins",Stack=2})),
                "Native fixture reward is present before escrow");
            Move(player,board.transform.position+Vector3.back);
            SceneIndex.Clear();
            // The request asks for 1 Coins and offers 2 Coins, matching the later Delivered==1 and
            // Paid==2 checks.
            var request=VillageRequestRuntime.Post(board,chest,"Coins",1,"Coins",2,"Delivery",
                null,0f,false,1,"Meadows",false);
            yield return new WaitForSeconds(20f);
            string blocker;
            Check(RequestEmployment.Accept(workerActor,request,out blocker),
                "Worker accepts a physically valid funded board contract: "+blocker);
            // All 4 pre-contract Coins must be marked protected, so they cannot count as delivered
            // goods.
            Check(request.ProtectedCargo==4,"Acceptance protects all earlier Coins cargo");
            Check(RemoteJobs.Capture(workerActor,true),"Capture native destination, board and admitted finite sources");
            Check(RemoteJobs.Read(worker).Sources.Any(s=>s.Key==source),
                "Exact native golden boulder is remembered");
            // Size and identifier are taken while the chest is loaded; after the move, the check
            // rebuilds it from these values.
            int width=chest.GetInventory().GetWidth();
            int height=chest.GetInventory().GetHeight();
            string chestSource=BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO());
            // The player moves 1800 m sideways and 100 m up, so the worker's actor is expected to
            // be removed on refresh.
            Move(player,workerPosition+new Vector3(1800f,100f,0f));
            plugin.RefreshActors();
            yield return new WaitForSeconds(20f);
            Check(!plugin.Actors.ContainsKey(worker.Id),"Paid worker is actually unloaded beyond 1000 metres");
            // Same deadline rule as the resume phase: GoldRock.Seconds plus 240 real seconds,
            // logging every 5 seconds.
            float deadline=Time.realtimeSinceStartup+GoldRock.Seconds+240f;
            while(request.State!="Completed" && Time.realtimeSinceStartup<deadline)
            {
                File.AppendAllText(Report,"JOB "+request.State+" delivered="+request.Delivered+
                    " blocker="+request.Blocker+"\n");
                yield return new WaitForSeconds(5f);
            }
            Check(request.State=="Completed" && request.Delivered==1 && request.Paid==2 && request.Settled,
                "Unloaded sustained gold work, native delivery and exact escrow payment complete");
            Check(VillageRequestRuntime.Count(RemoteCottages.Container(
                BackgroundTimber.Resolve(chestSource),width,height),"Coins")==1,
                "Actual native destination receives exactly one newly mined Coin");
            // The pack is read as a 4 by 3 inventory; every Coins stack must still carry the
            // "keep" marker, so exactly the original 4 remain.
            var inventory=RemoteCottages.Inventory(worker.Pack,4,3);
            Check(VillageRequestRuntime.Count(inventory,"Coins")==4 && inventory.GetAllItems()
                .Where(i=>FamilyGear.PrefabName(i)=="Coins").All(i=>i.m_customData["remote.protected"]=="keep"),
                "Protected old cargo remains with its instance metadata");
            var persistedRock=BackgroundTimber.Resolve(source);
            // The rock must still resolve, and its stored "gold.work" must be below 1, so only a
            // partial unit of work carries over.
            Check(persistedRock!=null && persistedRock.GetFloat("gold.work",0f)<1f,
                "Infinite boulder persists with only the exact fractional work remainder");
            Check(worker.Personal.Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==2,
                "Worker receives only the actual reserved native reward");
            // Durability must drop below the value read before the job started.
            Check(FamilyGear.Build(worker.Worn("Tool")).m_durability<originalToolDurability,
                "Sustained unloaded mining wears the actual private pickaxe");
            // Same handoff as the resume phase: the saved ids send the next launch to the restart
            // checks.
            player.m_customData["remote.gold.worker"]=worker.Id;
            player.m_customData["remote.gold.request"]=request.Id;
            plugin.Persist(null);
            NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
            File.AppendAllText(Report,"REMOTE_GOLD_NATIVE_PASSED\n");
            Application.Quit();
        }
    }

    /// <summary>
    /// Plain template linking a home, a worker, a task (Delivery by default), three fixtures and a
    /// job plan.
    /// </summary>
    internal sealed class RemoteHouseholdTemplate
    {
        public string Home=""; public string Worker=""; public string Task="Delivery"; public string Item="";
        public HomeFixture Board=new HomeFixture(); public HomeFixture Chest=new HomeFixture(); public HomeFixture Target=new HomeFixture();
        public RemoteJob Plan=new RemoteJob();
    }

    /// <summary>
    /// Record of one fire fixture with its prefab hash, creator id and world position.
    /// </summary>
    internal sealed class RemoteHouseholdFire
    {
        public string Key=""; public int Prefab; public string Fixture=""; public long Creator; public Vector3 Position;
    }
}

/*
 * Runs as a coroutine-driven, in-game scenario test of remote family work that happens while a
 * worker is unloaded. Each assertion goes through Check, which appends a PASS or FAIL line to a
 * report in the game root and throws on the first failure. On a first run, Run picks an already
 * settled adult and builds a public chest and notice board near their home. It gives the worker
 * marked Stone cargo, posts a funded Stone request and lets the worker survey and accept it. The
 * player then moves far enough away to unload the worker, and the run checks delivery, payment,
 * source stock and cargo, repeats this with a second request, stores ids in the player's custom
 * data and quits. A later run that finds those ids, without the fresh flag, only verifies the
 * persisted outcome and quits.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

static class RemoteJobsValidation
{
    static string Report => Path.Combine(Paths.GameRootPath, "remote-jobs-validation.txt");

    /// <summary>
    /// Because the report is appended to before the throw, every PASS line up to the first failure
    /// stays in the file, and the FAIL line names the assertion that stopped the coroutine.
    /// </summary>
    static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// The Stone item with stack 1 only supplies an item object to load into; LoadFromZDO then
    /// fills it from the stored state behind the key.
    /// </summary>
    static ItemDrop.ItemData ReadLoose(string key)
    {
        var scratch = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 1 });
        ItemDrop.LoadFromZDO(scratch, BackgroundTimber.Resolve(key));
        return scratch;
    }

    /// <summary>
    /// Compares goods as multisets: total stack counts must match, and for every expected item the
    /// matching stacks must sum the same on both sides. Example: expected one Stone stack of 4 with
    /// marker A, actual two stacks of 2 with marker A gives 4 = 4 both times, so true.
    /// </summary>
    static bool SameGoods(IEnumerable<PackItem> expected, IEnumerable<PackItem> actual)
    {
        var left = expected.Select(i => FamilyGear.Build(i)).ToArray();
        var right = actual.Select(i => FamilyGear.Build(i)).ToArray();
        return left.Sum(i => (long)i.m_stack) == right.Sum(i => (long)i.m_stack) &&
            left.All(item => left.Where(i => NativePropertyTransfer.Same(i, item)).Sum(i => (long)i.m_stack) ==
                right.Where(i => NativePropertyTransfer.Same(i, item)).Sum(i => (long)i.m_stack));
    }

    internal static IEnumerator Run()
    {
        // Unloaded travel and native arrival are proven in a fresh process.
        // A restart must find the persisted pickup/delivery already finished.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState f = plugin.Family;
        Player player = Player.m_localPlayer;
        // God and ghost mode keep the player out of harm's way, and a zero pickup range stops the
        // player collecting the loose Stone source placed later.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0f;
        // Every resident is held in place and every loaded actor is frozen and made kinematic, so
        // only this test moves anyone.
        foreach (Person member in f.Residents) member.Order = "Stay";
        foreach (FamilyActor actor in plugin.Actors.Values)
        {
            actor.enabled = false;
            actor.Brain.enabled = false;
            actor.Body.enabled = false;
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        // Pins the time to midday, and the private static night flag is cleared through reflection
        // so it agrees with the pinned time.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        // Restart phase: it is chosen only when a worker id was saved by an earlier run and the
        // fresh-run argument is absent.
        if (player.m_customData.TryGetValue("remote.jobs.worker", out string saved) &&
            !Environment.GetCommandLineArgs().Contains("-dynasties-remote-jobs-fresh"))
        {
            Person r = f.People.Single(person => person.Id == saved);
            VillageRequest t = f.Requests.Single(q => q.Id == player.m_customData["remote.jobs.request"]);
            // Numbers come from the first request, which asks for 3 Stone for 2 Coins.
            Check(t.State == "Completed" && t.Delivered == 3 && t.Paid == 2 && t.Settled,
                "Unloaded delivery and exact real reward survive fresh-process restart");
            // Cargo is compared against the saved JSON snapshot, or falls back to exactly 4 Stone.
            // Expected coins are the saved base plus 4 when the second request was recorded, else
            // plus 2; for example, base 10 expects 14.
            Check((player.m_customData.TryGetValue("remote.jobs.protected", out string v)
                    ? SameGoods(JsonConvert.DeserializeObject<List<PackItem>>(v), r.Pack)
                    : r.Pack.Where(i => i.Prefab == "Stone").Sum(i => i.Stack) == 4) &&
                r.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) ==
                    (player.m_customData.TryGetValue("remote.jobs.base.coins", out string w)
                        ? int.Parse(w) : 0) +
                    (player.m_customData.ContainsKey("remote.jobs.discovered") ? 4 : 2),
                "Protected pre-contract cargo and worker's actual income survive restart");
            if (player.m_customData.TryGetValue("remote.jobs.discovered", out string discovered))
            {
                VillageRequest x = f.Requests.Single(q => q.Id == discovered);
                Check(x.Delivered == 2 && x.Paid == 2 && x.Settled,
                    "Newly discovered funded work survives restart without replay");
            }
            // Recovery must report success again after the reload.
            Check(BoardTransferRecovery.Recover(), "Remote contract recovery is idempotent after reload");
            File.AppendAllText(Report, "REMOTE_JOBS_RESTART_PASSED\n");
            Application.Quit();
            yield break;
        }

        // Choose an adult already settled in an inspected home, preferring
        // starter homes. No member, home or property is fabricated.
        Person p = f.Residents.Where(x => x.Age >= 18f && x.Age < plugin.ElderAge.Value &&
            x.IndependentVillage == "" && !x.Candidate && !x.ArrivalPending && x.HomeSite == null &&
            !x.BuildingHome && x.RecoverySeconds <= 0f && x.HealthFraction >= .5f && f.HomeOf(x) != null &&
            !f.NeedsAutonomousHome(x) && !f.Requests.Any(q => q.Worker == x.Id && (q.State == "Accepted" || q.Earned > q.Paid)))
            .OrderBy(x => f.HomeOf(x).Starter ? 0 : 1).FirstOrDefault() ??
            throw new InvalidOperationException("Discovery fixture needs an existing genuinely settled eligible adult; no home or property will be fabricated");
        HouseholdSite home = f.HomeOf(p);
        Vector3 original = Settlement.Position(home);
        // Moves both transform and rigidbody, then syncs transforms so physics queries see the new
        // pose right away.
        void move(Vector3 at)
        {
            player.transform.position = at;
            player.GetComponent<Rigidbody>().position = at;
            Physics.SyncTransforms();
        }
        // Spawns the prefab on the ground at the given point and records the player as its
        // creator.
        GameObject place(string prefab, Vector3 at)
        {
            GameObject o = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
                AutonomousHousing.Ground(at), Quaternion.identity);
            o.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
            return o;
        }
        // Stands 8 units behind the home and waits for the area to load before refreshing actors
        // and the scene index.
        move(original + Vector3.back * 8f);
        yield return new WaitForSeconds(25f);
        plugin.RefreshActors();
        SceneIndex.Clear();
        Check(Settlement.Status(home) == "" && !f.NeedsAutonomousHome(p),
            "Existing worker has an actual inspected native home and no housing obligation before new-offer discovery");
        Vector3 fixtureCenter = plugin.Actors[p.Id].transform.position;
        float until = Time.realtimeSinceStartup + 45f;
        Vector3 center;
        // Retries the layout search every 2 seconds, and the Check fails once the 45 second
        // deadline passes.
        while (!NativeWorkFixtureSite.Find(original, fixtureCenter, out center))
        {
            Check(Time.realtimeSinceStartup < until, "Find a clear connected native fixture layout near the existing home");
            yield return new WaitForSeconds(2f);
        }
        Container chest = place("piece_chest_blackmetal", center + NativeWorkFixtureSite.Chest)
            .GetComponent<Container>();
        chest.m_privacy = Container.PrivacySetting.Public;
        SettlementBoard board = place("Dynasties_NoticeBoard", center + NativeWorkFixtureSite.Board)
            .GetComponent<SettlementBoard>();
        // The survey standing point is 2 units behind the board, snapped to the ground.
        Vector3 survey = AutonomousHousing.Ground(board.transform.position + Vector3.back * 2f);
        p.Works = true;
        p.Order = "Home";
        // Sets the last meal 100 world days ahead of the current day.
        p.LastMealDay = plugin.WorldDays + 100;
        plugin.RefreshActors();
        FamilyActor worker = plugin.Actors[p.Id];
        // The refreshed worker actor is frozen the same way as the others.
        worker.enabled = false;
        worker.Brain.enabled = false;
        worker.Body.enabled = false;
        worker.GetComponent<Rigidbody>().isKinematic = true;
        int baseCoins = worker.PersonalCoins;
        // A unique marker on 4 Stone lets the later checks tell this exact cargo apart from
        // gathered Stone; the insert must accept all 4.
        string protectedMarker = Guid.NewGuid().ToString("N");
        ItemDrop.ItemData protectedCargo = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 4 });
        protectedCargo.m_customData["remote.protected"] = protectedMarker;
        Check(NativePropertyTransfer.Insert(worker.Pack.GetInventory(), protectedCargo) == 4,
            "Actual protected pre-contract cargo inserted without deleting earlier belongings");
        worker.SavePack();
        // The JSON round trip yields separate objects, so later changes to p.Pack cannot alter
        // this baseline.
        List<PackItem> protectedBefore = JsonConvert.DeserializeObject<List<PackItem>>(RemoteTransactions.Json(p.Pack));
        // Counts all Stone in the pack, including any the worker already carried, not just the 4
        // inserted.
        int baselineStone = p.Pack.Where(i => i.Prefab == "Stone").Sum(i => i.Stack);
        // A finite source of 5 Stone is placed just in front of the survey point, tagged, saved to
        // its ZDO and identified by key for later lookups.
        ItemDrop source0 = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"),
            survey + Vector3.forward * .7f + Vector3.up * .2f, Quaternion.identity)
            .GetComponent<ItemDrop>();
        source0.m_itemData.m_stack = 5;
        source0.m_itemData.m_customData["remote.source"] = "finite";
        ItemDrop.SaveToZDO(source0.m_itemData, source0.GetComponent<ZNetView>().GetZDO());
        string source = BackgroundTimber.Identify(source0.GetComponent<ZNetView>().GetZDO());
        // The player must hold the 2 Coins reward so the posted request can be funded.
        Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 2 })),
            "Native fixture reward is present before escrow");
        move(board.transform.position + Vector3.back);
        SceneIndex.Clear();
        // Posts a request for 3 Stone paying 2 Coins, delivered to the fixture chest.
        VillageRequest j = VillageRequestRuntime.Post(board, chest, "Stone", 3, "Coins", 2);
        yield return new WaitForSeconds(20f);
        Check(Cottage.WalkRoute(worker.transform.position, survey),
            "Existing worker has a native walkable route to the fixture survey standing point");
        // Places the worker on the survey point so the capture sees the board from where it
        // stands.
        worker.transform.position = survey;
        worker.GetComponent<Rigidbody>().position = survey;
        Physics.SyncTransforms();
        SceneIndex.Clear();
        bool captured = RemoteOffers.Capture(worker, true);
        bool ready = RequestReadiness.CanAccept(worker, j, out string rejected, RequestEmployment.Role(j.Item), null);
        RememberedOffers offers = RemoteOffers.Read(p);
        // Diagnostic line that records capture, readiness and the known boards before the
        // assertions below.
        File.AppendAllText(Report, "SURVEY capture=" + captured +
            " social=" + worker.Brain.CanSocialize + " ready=" + ready +
            " reason=" + rejected + " worker=" + worker.transform.position + " requested=" + j.Board.Key +
            " known=" + string.Join(",", offers.Known.Select(k => k.Board)) + "\n");
        Check(captured && offers.Known.Any(k => k.Matches(j)),
            "Physically visited board retains bounded route/source evidence for future work");
        Check(RequestEmployment.Accept(worker, j, out string blocked),
            "Worker accepts a physically valid funded board contract: " + blocked);
        // Acceptance must mark all earlier Stone as protected, so gathered Stone is counted apart
        // from it.
        Check(j.ProtectedCargo == baselineStone, "Acceptance protects all earlier Stone cargo");
        Check(RemoteJobs.Capture(worker, true), "Capture native destination, board and admitted finite sources");
        Check(RemoteJobs.Read(p).Sources.Any(s => s.Key == source),
            "Exact native finite Stone source is remembered");
        Check(RemoteJobs.Read(p).Sources.All(s => RemoteJobs.SourceKnown(s, BackgroundTimber.Resolve(s.Key), j.Item)),
            "Remembered finite sources match actual native item identity and surveyed pose");
        // Snapshots every remembered gather source and its item. If the fixture source is the only
        // one, stockBefore is 5.
        var before = RemoteJobs.Read(p).Sources.Where(s => s.Kind == "Gather")
            .Select(s => (Key: s.Key, Item: ReadLoose(s.Key))).ToArray();
        int stockBefore = before.Sum(s => s.Item.m_stack);
        (int width, int height) = (chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight());
        string destinationKey = BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO());
        // Cross the real 1000 metre edge without deleting or reloading the
        // linked native chest, board, source items or worker.
        move(survey + new Vector3(1800f, 100f, 0f));
        plugin.RefreshActors();
        yield return new WaitForSeconds(20f);
        Check(!plugin.Actors.ContainsKey(p.Id), "Paid worker is actually unloaded beyond 1000 metres");
        // Polls every 5 seconds for up to 240 seconds, logging progress, and the Check after the
        // loop decides the outcome.
        until = Time.realtimeSinceStartup + 240f;
        while (j.State != "Completed" && Time.realtimeSinceStartup < until)
        {
            File.AppendAllText(Report, "JOB " + j.State + " delivered=" + j.Delivered + " blocker=" + j.Blocker + "\n");
            yield return new WaitForSeconds(5f);
        }
        Check(j.State == "Completed" && j.Delivered == 3 && j.Paid == 2 && j.Settled,
            "Unloaded finite gathering, native delivery and exact escrow payment complete");
        Check(VillageRequestRuntime.Count(RemoteCottages.Container(BackgroundTimber.Resolve(destinationKey), width, height), "Stone") == 3,
            "Actual native destination receives exactly the three requested Stone");
        File.AppendAllText(Report, "PROTECTED expected=" + RemoteTransactions.Json(protectedBefore) +
            " actual=" + RemoteTransactions.Json(p.Pack) + " marker=" + protectedMarker + "\n");
        // Rebuilds the pack as a 4 by 3 inventory so per-item custom data can be read; stacks
        // carrying the marker must sum to 4.
        Inventory packInventory = RemoteCottages.Inventory(p.Pack, 4, 3);
        Check(SameGoods(protectedBefore, p.Pack) && packInventory.GetAllItems().Where(i =>
            FamilyGear.PrefabName(i) == "Stone" && i.m_customData.TryGetValue("remote.protected", out string m) &&
            m == protectedMarker).Sum(i => i.m_stack) == 4, "Protected old cargo remains with its instance metadata");
        // Sources that no longer resolve count as 0. Example: stockBefore 5 must leave 2 after 3
        // are gathered.
        Check(before.Sum(s => BackgroundTimber.Resolve(s.Key) == null ? 0 : ReadLoose(s.Key).m_stack) == stockBefore - 3,
            "All remembered finite sources conserve exactly three gathered Stone");
        Check(before.All(s => BackgroundTimber.Resolve(s.Key) == null ||
            NativePropertyTransfer.Same(s.Item, ReadLoose(s.Key))),
            "Untouched source remainders retain their native instance metadata");
        Check(p.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == baseCoins + 2,
            "Worker receives actual reserved native Coins");

        // A second actual unloaded breadwinner trip discovers a second funded
        // offer independently and never replays stock, reward or cargo.
        p.Order = "Stay";
        // Returns near the board, or to the survey point if the board reference is gone, and waits
        // for reload.
        move(board != null ? board.transform.position + Vector3.back : survey);
        yield return new WaitForSeconds(25f);
        plugin.RefreshActors();
        SceneIndex.Clear();
        Check(RemoteOffers.Read(p).Known.Count > 0, "Route knowledge remains after original contract finishes");
        // The board and chest are looked up again from the request rather than reusing the earlier
        // references.
        SettlementBoard nextBoard = VillageRequestRuntime.Board(j.Board);
        Container nextChest = VillageRequestRuntime.Chest(j);
        Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 2 })),
            "Second real native reward exists before new escrow");
        VillageRequest extra = VillageRequestRuntime.Post(nextBoard, nextChest, "Stone", 2, "Coins", 2);
        // The worker is not captured here, so the new request must not already appear among its
        // remembered jobs.
        Check(!RemoteOffers.Read(p).Jobs.Any(job => job.Request == extra.Id),
            "New funded request was not captured as a loaded worker offer");
        move(survey + new Vector3(1800f, 100f, 0f));
        plugin.RefreshActors();
        yield return new WaitForSeconds(20f);
        // The work order is restored only after the worker has unloaded, then state is persisted.
        p.Order = "Home";
        plugin.Persist();
        until = Time.realtimeSinceStartup + 240f;
        while (!extra.Settled && Time.realtimeSinceStartup < until)
            yield return new WaitForSeconds(5f);
        Check(extra.State == "Completed" && extra.Delivered == 2 && extra.Paid == 2 && extra.Settled,
            "Unloaded worker discovers and completes new funded work on its known exact route");
        // The chest should now hold 3 + 2 = 5 Stone, and the worker base coins plus 2 + 2.
        Check(VillageRequestRuntime.Count(RemoteCottages.Container(BackgroundTimber.Resolve(destinationKey), width, height), "Stone") == 5 &&
            SameGoods(protectedBefore, p.Pack) && p.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == baseCoins + 4,
            "Both contracts conserve finite goods, protected cargo and four real earned Coins");
        // Example: 5 surveyed Stone minus 3 and 2 delivered leaves 0.
        Check(before.Sum(s => BackgroundTimber.Resolve(s.Key) == null ? 0 : ReadLoose(s.Key).m_stack) == stockBefore - 5,
            "New offer discovery consumes only remaining surveyed finite stock");
        // These keys are what the restart phase at the top reads back.
        player.m_customData["remote.jobs.discovered"] = extra.Id;
        player.m_customData["remote.jobs.protected"] = RemoteTransactions.Json(protectedBefore);
        player.m_customData["remote.jobs.base.coins"] = baseCoins.ToString(CultureInfo.InvariantCulture);
        player.m_customData["remote.jobs.worker"] = p.Id;
        player.m_customData["remote.jobs.request"] = j.Id;
        plugin.Persist();
        // Saves the acknowledgement baseline and waits before writing the pass marker and
        // quitting.
        NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f);
        File.AppendAllText(Report, "REMOTE_JOBS_NATIVE_PASSED\n");
        Application.Quit();
    }
}

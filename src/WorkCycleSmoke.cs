/*
 * Two coroutine smoke tests drive the live game and write PASS/FAIL lines to report files in the
 * application base directory. They call Application.Quit only after every check has passed. The
 * work-cycle run takes the first adult actor and builds a fixture around its home. It first checks
 * stockpile frames. It then runs Stone and Flint collection, harvesting and delivery, waiting on
 * game time and real time. Last, it runs a woodcutting job on a freshly spawned beech. The
 * feedback run disables an actor, sets its fields directly and checks CompanionWorkFeedback's
 * destination, status and inspection marker. A failed check throws, which ends the coroutine
 * before the quit.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

#region WorkCycleSmoke
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
    Justification = "Mod assemblies do not expose stable user-facing API.")]
internal static class WorkCycleSmoke
{
    #region Report
    /// <summary>
    /// The path is rebuilt on every access. Run truncates the file once and every later line
    /// appends to it.
    /// </summary>
    private static string Report =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-work-cycle-test.txt");

    /// <summary>
    /// The result is written before throwing, so a failing check still leaves its FAIL line. The
    /// exception ends the Run coroutine, so no later check and no quit happens.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Any exception fails the isolated native diagnostic.")]
    private static void Check(bool ok, string why)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n");

        if (!ok) throw new Exception($"Work cycle: {why}");
    }
    #endregion

    #region Fixture
    /// <summary>
    /// Each yield hands control back to the game, so the worker's AI runs between the checks.
    /// </summary>
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity",
        Justification = "Prefab names are ordinal identifiers.")]
    internal static IEnumerator Run()
    {
        // Truncates the report so it holds only this run.
        File.WriteAllText(Report, "Autonomous work cycles.\n");

        DynastyPlugin plugin = DynastyPlugin.Instance!;
        // First throws if no actor is at least 18.
        FamilyActor actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
        Person worker = actor.Person;
        Vector3 home = Ground(Settlement.HomeFor(worker));
        // Pins the environment's time of day to 0.5 for the whole run.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;

        // Every actor, the worker included, is told to stay, has its social partner cleared, and
        // has its meal and relief days set to today. The worker's order is then replaced with Home
        // below.
        foreach (FamilyActor other in plugin.Actors.Values)
        {
            other.Person.Order = "Stay";
            other.SocialPartner = null;
            other.Person.LastMealDay = plugin.WorldDays;
            other.Person.LastReliefDay = plugin.WorldDays;
        }

        worker.Works = true;
        worker.Order = "Home";
        worker.RecoverySeconds = 0f;
        actor.enabled = true;
        actor.Brain.enabled = true;
        actor.Brain.ClearTarget();
        actor.Body.SetHealth(actor.Body.GetMaxHealth());
        actor.Pack.GetInventory().RemoveAll();
        // The worker is teleported home with zero move direction and zero velocity, so it starts
        // at rest.
        actor.transform.position = home;
        actor.Body.SetMoveDir(Vector3.zero);
        actor.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;

        ZNetScene scene = ZNetScene.instance!;
        // Frames for Wood, RoundLog and FineWood sit 9, 12 and 15 m left of home. PlaceFrame
        // checks each one on creation.
        PlaceFrame("Wood", Vector3.left * 9f);
        Piece log = PlaceFrame("RoundLog", Vector3.left * 12f);
        PlaceFrame("FineWood", Vector3.left * 15f);
        // The player stands on the log frame while it is removed. Designation is then checked
        // after Forget, so the removal must hold across a rescan.
        Player.m_localPlayer.transform.position = log.transform.position;
        FamilyStockpile.Remove(log);
        FamilyStockpile.Forget();
        Check(!FamilyStockpile.Designated(log), "Explicitly disabled frame remains disabled after rescanning.");

        Spawn("piece_chest_wood", Vector3.back * 4f);
        FamilyHome.Forget();
        // Select passes each name with its index, so Wood, Resin and LeatherScraps land 2, 3 and 4
        // m forward. The checks at 174 require that none of them reaches the pack.
        ItemDrop[] drops = new[] { "Wood", "Resin", "LeatherScraps" }.Select(SpawnDrop).ToArray();

        // Picks the first prefab whose Pickable yields a Wood item. The bool casts use Unity's
        // destroyed-object test.
        GameObject tree = scene.m_prefabs.First(p =>
        {
            if (!(bool)p) return false;

            Pickable source = p.GetComponent<Pickable>();

            return (bool)source && (bool)source!.m_itemPrefab &&
                   source.m_itemPrefab!.name == "Wood";
        });
        // This wood source must stay unpicked throughout the Stone and Flint runs.
        Pickable natural = Spawn(tree.name, Vector3.right * 2f).GetComponent<Pickable>();
        string[] classes = { "Stone", "Flint" };

        // Each pass builds a separate fixture for one resource class and sets it as the worker's
        // priority.
        for (int r = 0; r < classes.Length; r++)
        {
            // Stone's sink frame goes 3 m left of home and Flint's 6 m left.
            Piece sink = PlaceFrame(classes[r], Vector3.left *
                                         (classes[r] == "Stone" ? 3 : 6));
            // PlaceFrame moved the player beside the frame, so the player is moved back 8 m behind
            // home.
            Player.m_localPlayer.transform.position = home + Vector3.back * 8f;
            GameObject itemPrefab = scene.m_prefabs.First(p =>
            {
                if (!(bool)p) return false;

                Pickable source = p.GetComponent<Pickable>();

                return (bool)source && (bool)source!.m_itemPrefab &&
                       source.m_itemPrefab!.name == classes[r];
            });

            // Two sources of the class sit 5 and 10 m forward. The wait loop below needs both of
            // them picked.
            Pickable dropSite = Spawn(itemPrefab.name,
                Vector3.forward * 5f).GetComponent<Pickable>();
            Pickable test = Spawn(itemPrefab.name, Vector3.forward * 10f)
                .GetComponent<Pickable>();
            SceneIndex.Forget<Pickable>();
            worker.WorkPriority = classes[r];

            // Four drops spawn 1 m up and 1.25 m ahead of the actor, stepped 0.15 m right. For
            // example, i = 3 sits 0.45 m right. Each drop is tagged in custom data with its class
            // name.
            ItemDrop[] targets = Enumerable.Range(0, 4).Select(i =>
            {
                ItemDrop item = UnityEngine.Object.Instantiate(scene.GetPrefab(classes[r])!,
                        actor.transform.position + Vector3.up + Vector3.forward * 1.25f
                        + Vector3.right * 0.15f * i, Quaternion.identity)
                    .GetComponent<ItemDrop>();

                item.m_itemData.m_customData["work-cycle-cluster"] = classes[r];

                return item;
            }).ToArray();

            // Start positions are kept to detect movement toward the worker.
            Vector3[] initial = targets.Select(d => d.transform.position).ToArray();
            bool moved = false;
            // A 2.8 s game-time window is capped at 15 s of real time. The loop ends early once
            // every drop is destroyed.
            float deadline = Time.time + 2.8f;
            float realDeadline = Time.realtimeSinceStartup + 15f;

            while (Time.time < deadline && Time.realtimeSinceStartup < realDeadline &&
                   targets.Any(d => d))
            {
                yield return null;

                // moved latches true once any surviving drop is more than 0.5 m from its start and
                // within 1 m of the point 1 m above the actor.
                moved |= targets.Where((d, i) => d &&
                    Vector3.Distance(d.transform.position, initial[i]) > .5f &&
                    Vector3.Distance(d.transform.position, actor.transform.position +
                        Vector3.up) < 1f).Any();
            }

            Trace();

            // For each drop still present, logs the pickup inputs plus the first collider on a
            // line from just above the drop to the actor's chest. ray stays default when nothing
            // is hit, which prints as clear.
            foreach (ItemDrop d in targets.Where(d => d))
            {
                Vector3 point = actor.transform.position + Vector3.up;

                Physics.Linecast(d.transform.position + Vector3.up * .1f, point,
                    out RaycastHit ray, LayerMask.GetMask("piece", "terrain", "Default",
                        "static_solid"), QueryTriggerInteraction.Ignore);

                File.AppendAllText(Report, "PICKUP remaining=" + d.transform.position +
                    " distance=" + Vector3.Distance(d.transform.position, point) +
                    " layer=" + LayerMask.LayerToName(d.gameObject.layer) +
                    " canPickup=" + d.CanPickup(true) +
                    " accepted=" + actor.AcceptsWorkItem(d.m_itemData) +
                    " capacity=" + FamilyWork.CollectAmount(actor, d.m_itemData, true) +
                    " socialize=" + actor.Brain.CanSocialize +
                    " ray=" + (ray.collider ? ray.collider!.name : "clear") + "\n");
            }

            // Every one of the four drops must be gone by the end of the window.
            Check(targets.All(d => !d),
                classes[r] + " nearby cluster is automatically collected within one action cooldown.");

            Check(moved, classes[r] + " drops visibly move toward the worker before collection.");

            // Waits up to 90 real seconds, polling once a second. A source that no longer exists
            // counts as done. The sink must reach a count of 6.
            float wait = Time.realtimeSinceStartup + 90f;

            while (Time.realtimeSinceStartup < wait &&
                   ((bool)dropSite && !dropSite!.GetPicked() ||
                    (bool)test && !test!.GetPicked() || FamilyStockpile.Count(sink) < 6))
            {
                yield return new WaitForSecondsRealtime(1f);

                Trace();

                // On every poll, the pack must hold no item whose drop prefab is Wood, Resin or
                // LeatherScraps, and the natural wood source must still exist unpicked.
                Check(!actor.Pack.GetInventory().GetAllItems().Any(i =>
                        (bool)i.m_dropPrefab && new[] { "Wood", "Resin", "LeatherScraps" }
                            .Contains(i.m_dropPrefab!.name)),
                    classes[r] + " assignment ignores wood and monster loot.");

                Check((bool)natural && !natural.GetPicked(),
                    classes[r] + " assignment ignores natural wood pickups.");

                // Whenever the chore is empty, its point must also be null.
                if (actor.Chore.Length == 0)
                    Check(actor.ChorePoint == null,
                        "Completed work stays cleared during AI refresh.");
            }

            // A destroyed source passes here, just as it ends the wait loop.
            Check((!dropSite || dropSite.GetPicked()) && (!test || test.GetPicked()),
                classes[r] + " worker walks to and harvests two consecutive pickups.");

            // When the loop exits on the 90 s timeout with fewer than 6 in the sink, the failure
            // is reported here.
            Check(FamilyStockpile.Count(sink) >= 6,
                classes[r] + " worker collects and delivers the harvest without test intervention.");
        }

        // The off-class loot and the natural source are destroyed once both classes have passed.
        foreach (ItemDrop d in drops)
            if (d) scene.Destroy(d.gameObject);

        if (natural) scene.Destroy(natural.gameObject);

        Player.m_localPlayer.transform.position = home + Vector3.back * 8f;

        // A logging marker is placed at home, and its index is forgotten so it can be seen.
        Spawn("Dynasties_LoggingMarker", Vector3.zero);
        SceneIndex.Forget<LoggingMarker>();

        // Every indexed tree, log and stump gets the dynasties.tree.planted ZDO flag before the
        // test tree is spawned, so only that tree lacks the flag.
        foreach (TreeBase e in SceneIndex.Get<TreeBase>())
            if (e) e.GetComponent<ZNetView>()?.GetZDO()?.Set("dynasties.tree.planted", true);

        foreach (TreeLog e in SceneIndex.Get<TreeLog>())
            if (e) e.GetComponent<ZNetView>()?.GetZDO()?.Set("dynasties.tree.planted", true);

        foreach (Destructible e in SceneIndex.Get<Destructible>()
                     .Where(FamilyWoodcutting.IsStump))
            e.GetComponent<ZNetView>()?.GetZDO()?.Set("dynasties.tree.planted", true);

        // Picks the first Beech tree prefab with a minimum tool tier of 0 whose tier-0 products
        // are exactly Wood.
        GameObject prefab = scene.m_prefabs.First(p =>
        {
            if (!(bool)p) return false;

            TreeBase t = p.GetComponent<TreeBase>();

            return t != null && t.m_minToolTier == 0 && p!.name.StartsWith("Beech") &&
                   FamilyWoodcutting.Products(p, 0).Distinct()
                       .SequenceEqual(["Wood"]);
        });

        // The tree is spawned 7 m right of home, and the worker is given a stone axe and the
        // Woodcutter priority.
        TreeBase badge = Spawn(prefab.name, Vector3.right * 7f).GetComponent<TreeBase>();
        worker.Wear("Weapon", "AxeStone", 1);
        actor.ApplyGear();
        worker.WorkPriority = "Woodcutter";
        ItemDrop.ItemData axe = FamilyWoodcutting.Axe(actor);

        // Require several swings to fell the tree.
        badge.GetComponent<ZNetView>().GetZDO()
            .Set(ZDOVars.s_health, axe.GetDamage().m_chop * 2.5f);

        // The tree index is forgotten after the spawn, so the new beech is seen.
        SceneIndex.Forget<TreeBase>();

        float treeDeadline = Time.realtimeSinceStartup + 90f;

        // badge != null uses Unity equality, so the loop ends as soon as the tree object is
        // destroyed. Otherwise it ends after 90 real seconds.
        while (badge != null && Time.realtimeSinceStartup < treeDeadline)
        {
            yield return new WaitForSecondsRealtime(1f);
            Trace();
        }

        Check(!badge, "Woodcutter approaches and fells a tree requiring repeated swings without test intervention.");

        // This line is written only when no check threw.
        File.AppendAllText(Report, "WORK_CYCLE_PASSED\n");
        Application.Quit();

        // Spawns a resource pile and moves the player 2 m behind it, which the player keeps for
        // the caller. It then forgets the stockpile cache and requires the pile to be designated
        // and listed near the worker's home.
        Piece PlaceFrame(string resource, Vector3 offset)
        {
            GameObject source = Spawn(MeadowsPieces.Pile(resource), offset);

            Piece p = source.GetComponent<Piece>()!;

            Player.m_localPlayer.transform.position = source.transform.position +
                                                      Vector3.back * 2f;

            FamilyStockpile.Forget();

            Check(FamilyStockpile.Designated(p) &&
                  FamilyStockpile.Near(Settlement.HomeFor(worker), resource).Contains(p),
                resource + " placed frame is available without a designation call.");

            return p;
        }

        // Logs one line of the worker's AI state per call, both in the wait loops and after each
        // drop window.
        void Trace()
        {
            File.AppendAllText(Report, "TRACE " + worker.WorkPriority +
                                       " activity=" + actor.Activity + " chore=" + actor.Chore +
                                       " point=" + actor.ChorePoint +
                                       " at=" + actor.transform.position +
                                       " status=" + actor.WorkStatus +
                                       " travel=" + actor.TravelProblem + "\n");
        }

        // Every spawn is placed relative to home and snapped to the terrain. Pieces get the local
        // player as their creator.
        GameObject Spawn(string prefab, Vector3 offset)
        {
            GameObject source = UnityEngine.Object.Instantiate(scene.GetPrefab(prefab)!, Ground(home +
                offset), Quaternion.identity);

            if (!(bool)source.GetComponent<Piece>()) return source;

            source.GetComponent<Piece>()!.SetCreator(
                Player.m_localPlayer.GetPlayerID(), default);

            return source;
        }

        // Matches Select's item-and-index overload. Index 0 spawns 2 m forward.
        ItemDrop SpawnDrop(string name, int index) =>
            Spawn(name, Vector3.forward * (2 + index)).GetComponent<ItemDrop>()!;
    }
    #endregion

    #region Geometry
    /// <summary>
    /// Casts 200 m down from 100 m above the point, against terrain only. The hit is lifted 0.05 m
    /// so the spawned object rests just above the ground. It throws when no terrain is hit.
    /// </summary>
    internal static Vector3 Ground(Vector3 at)
    {
        if (!Physics.Raycast(at + Vector3.up * 100f, Vector3.down, out RaycastHit h,
                200f, LayerMask.GetMask("terrain")))
            throw new Exception("No terrain for work fixture");

        return h.point + Vector3.up * .05f;
    }
    #endregion
}
#endregion

#region WorkFeedbackSmoke
/// <summary>
/// Checks work feedback against actor fields set by hand, not against what the AI produces.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
    Justification = "Mod assemblies do not expose stable user-facing API.")]
internal static class WorkFeedbackSmoke
{
    #region Run

    #region Assertions

    /// <summary>
    /// Same pass/fail logging as Check, but the path comes from state. state is never written here.
    /// </summary>
    private static void Expect(bool value, string reason,
        ref FeedbackState state)
    {
        File.AppendAllText(state.report, (value ? "PASS " : "FAIL ") + reason + "\n");

        if (!value) throw new Exception(reason);
    }
    #endregion
    #endregion

    #region Coroutine
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity",
        Justification = "Valheim item and hover names are ordinal identifiers.")]
    internal static IEnumerator Run()
    {
        // Assigning the struct's only field makes state definitely assigned before it is passed by
        // ref.
        FeedbackState state;
        state.report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "dynasties-work-feedback-test.txt");
        File.WriteAllText(state.report, "Direct companion feedback and wheel removal\n");

        DynastyPlugin plugin = DynastyPlugin.Instance!;
        FamilyActor actor = plugin.Actors.Values.First();
        // The actor and its brain are disabled, so nothing rewrites the fields set below during
        // the checks.
        actor.enabled = false;
        actor.Brain.enabled = false;
        actor.Brain.ClearTarget();
        actor.Brain.Prey = null;
        actor.Person.Order = "Home";
        actor.Chore = "";
        actor.ChorePoint = null;
        actor.Activity = "Looking for work";
        actor.WorkStatus = "No suitable axe - equip an axe";

        // Uses reflection to require that the assembly contains no wheel type.
        Expect(typeof(DynastyPlugin).Assembly.GetType("ZalvaTor.FamilyCommandWheel") == null,
            "Follower wheel is absent from the built mod.", ref state);
        Expect(!plugin.Config.Keys.Any(k => k.Section == "Controls" && k.Key == "CommandWheel"),
            "No active command-wheel key binding.", ref state);
        // Checks two hover paths: the Character's hover text and the pack's hover text.
        Expect(((Character)actor.Body).GetHoverText().Contains(actor.WorkStatus) &&
            actor.Pack.GetHoverText().Contains("Inventory & equipment"),
            "Both native NPC hover paths show the work blocker and inventory action.", ref state);

        // An old route failure persists until new work or follow replaces it.
        actor.FailedWorkPoint = actor.transform.position + Vector3.right * 15f;
        // This warning stays active for 45 game seconds.
        actor.TravelProblem = "No walkable route to marked tree";
        actor.TravelProblemUntil = Time.time + 45f;

        // With no chore set, the failed point is returned as a blocked destination with a "Last
        // blocked" label.
        Expect(CompanionWorkFeedback.Destination(actor, out Vector3 destination,
                out string label, out bool blocked) && blocked &&
            destination == actor.FailedWorkPoint && label.Contains("Last blocked"),
            "Idle worker marks the failed destination as a previous failure.", ref state);
        Expect(CompanionWorkFeedback.Status(actor).Contains("Last blocked route"),
            "Previous route failure is explicitly labelled.", ref state);

        // Setting a chop chore and point must replace the blocked marker and make Status return
        // the activity text.
        actor.Chore = "Chop";
        actor.ChorePoint = actor.transform.position + Vector3.forward * 10f;
        actor.Activity = "Going to cut wood";

        Expect(CompanionWorkFeedback.Destination(actor, out destination, out label, out blocked) &&
            !blocked && destination == actor.ChorePoint && label.Contains("Woodcutting"),
            "New woodcutting destination replaces the old red marker.", ref state);
        Expect(CompanionWorkFeedback.Status(actor) == actor.Activity,
            "Active work hides stale idle blockers and old route warnings.", ref state);

        // Under a Follow order, no destination is reported and the status is exactly "Following".
        actor.Person.Order = "Follow";
        actor.Activity = "Following";
        Expect(!CompanionWorkFeedback.Destination(actor, out _, out _, out _) &&
            CompanionWorkFeedback.Status(actor) == "Following",
            "Following does not display stale work destinations.", ref state);

        // Inspect sets the inspected actor and Clear resets it. The bool test uses Unity's null
        // check.
        CompanionWorkFeedback.Inspect(actor);
        Expect(CompanionWorkFeedback.Inspected == actor,
            "Inspection exposes the selected companion's marker.", ref state);
        CompanionWorkFeedback.Clear();
        Expect(!CompanionWorkFeedback.Inspected,
            "Dismissal clears the marker.", ref state);

        CompanionWorkFeedback.Inspect(actor);
        // After 8.2 real seconds with no new call, the inspection must have expired.
        yield return new WaitForSecondsRealtime(8.2f);
        Expect(!CompanionWorkFeedback.Inspected,
            "Inspection marker expires without another interaction.", ref state);

        File.AppendAllText(state.report, "WORK_FEEDBACK_PASSED\n");
        Application.Quit();
    }
    #endregion
    #region Records

    /// <summary>
    /// Holds the report path passed by ref to Expect.
    /// </summary>
    private struct FeedbackState
    {
        public string report;
    }
    #endregion
}
#endregion

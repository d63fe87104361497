/*
 * Runs an in-game check that a settler can build a starter cottage while its site is unloaded far
 * from the player, and that the result survives a restart. It does nothing unless the isolated
 * test flag is set. The first run surveys a sloped meadow site, stocks a chest and places a tree
 * nearby. It then creates and freezes a builder and moves the player 1800 m away, speeding up time
 * until the remote record is ready. Before quitting it stores the person id and piece keys in the
 * player's custom data. The next run finds that key, returns the player and waits for the physical
 * inspection to approve the home. Each result is appended to a report file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class RemoteHousingValidation
{
    /// <summary>
    /// The report sits in the game root and is only appended to, so lines from the first run and
    /// the restart run build up in the same file.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath, "remote-housing-validation.txt");

    /// <summary>
    /// A failed check is written and then thrown, which ends the coroutine, so every later step can
    /// assume all earlier checks passed.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Sets both the transform and the Rigidbody and then syncs physics, so ground queries made
    /// right after a move see the new position.
    /// </summary>
    private static void SetPlayer(Player player, Vector3 at)
    {
        player.transform.position = at;
        player.GetComponent<Rigidbody>().position = at;
        Physics.SyncTransforms();
    }

    internal static System.Collections.IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest) yield break;
        var instance = DynastyPlugin.Instance;
        var family = instance.Family;
        var start = Player.m_localPlayer;
        // God and ghost modes keep the observing player out of play, and a zero pickup range stops
        // it collecting the test supplies.
        start.SetGodMode(true);
        start.SetGhostMode(true);
        start.m_autoPickupRange = 0f;
        // A leftover test builder whose site was never started and no longer resolves loses its
        // reservation, so a stale site does not carry into this run.
        foreach (var resident in family.Residents)
        {
            resident.Order = "Stay";
            if (resident.Name == "Remote native home builder" && resident.HomeSite != null && resident.HomeProject == "" && BackgroundTimber.Resolve(resident.HomeSite.Id) == null)
            {
                resident.HomeSite = null;
                resident.RemoteWorkState = "";
            }
        }
        // Every loaded actor is disabled and made kinematic so nothing moves or works on its own
        // during the check.
        foreach (var actor in instance.Actors.Values)
        {
            actor.enabled = false;
            actor.Brain.enabled = false;
            actor.Body.enabled = false;
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        // Pins debug time at 0.5 of the day cycle and forces the private static night flag false
        // through reflection.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        string saved;
        Person person;
        // A saved person id in the player's custom data marks the second, post-restart run.
        if (start.m_customData.TryGetValue("remote.housing.person", out saved))
        {
            person = family.People.Single(p => p.Id == saved);
            var returned = RemoteCottages.Read(person);
            // Piece keys come from the remote record when it still exists, and otherwise from the
            // pipe-joined list saved by the first run.
            var pieces = returned != null ? returned.Built.Values.ToArray() : null;
            if (pieces == null)
                pieces = start.m_customData["remote.housing.pieces"].Split('|');
            // Passes if the remote record is ready or a starter home is already registered for the
            // person, and the piece count matches the starter part list.
            Check((returned != null && returned.Ready || family.HomeOf(person)?.Starter == true)
                && pieces.Length == Cottage.StarterParts.Length, "Remote native house and stable piece identities survive restart");
            Check(pieces.All(key => BackgroundTimber.Resolve(key) != null), "Every remote house piece remains a real saved world object");
            Check(BoardTransferRecovery.Recover(), "Remote world and character journal replays without duplicate property");
            Vector3 stayPoint = returned != null ? returned.Center : Settlement.Position(family.HomeOf(person));
            person.Order = "Home";
            SetPlayer(start, stayPoint + Vector3.back * 8f);
            yield return new WaitForSeconds(25f);
            instance.RefreshActors();
            SceneIndex.Clear();
            // Polls every 3 s, for up to 120 real seconds, until the home exists and every bed
            // resolves to a live object that can be slept in.
            float validNight = Time.realtimeSinceStartup + 120f;
            while ((family.HomeOf(person) == null || family.HomeOf(person).Beds.Any(b => { var live = Settlement.ResolveBed(b); return live == null || !FamilyHome.CanSleep(live); }))
                && Time.realtimeSinceStartup < validNight) yield return new WaitForSeconds(3f);
            var home = family.HomeOf(person);
            // The plot is matched by the home id, or by the person's home site id if no home
            // exists yet.
            var plot = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && p.Id == (home?.Id ?? person.HomeSite?.Id));
            Check(home?.Starter == true && home.Beds.Count == 1 && Settlement.Status(home) == ""
                && home.Beds.All(b => { var live = Settlement.ResolveBed(b); return live != null && FamilyHome.CanSleep(live); }),
                "Returning native house passes support, warmth and access inspection: " + plot?.Problem);
            var foundation = CottageGroundPreparation.Read(plot);
            // Each saved cell's ground height must lie within 0.065 of the surveyed floor.
            Check(foundation.Cells.All(c => CottagePlot.Ground(new Vector3(c.X, foundation.Floor, c.Z), out var y) && Math.Abs(y - foundation.Floor) < .065f),
                "Returned native terrain matches every saved surveyed floor vertex");
            Check(person.HomeSite == null && person.HomeProject == "" && person.RemoteWorkState == "",
                "Physical inspection moves the resident once and releases the remote reservation");
            instance.Persist();
            NativeTransactionAcknowledgements.SaveBaseline();
            File.AppendAllText(Report, "REMOTE_HOUSING_RESTART_PASSED\n");
            // With this command-line flag, the transfer validation runs next instead of the game
            // quitting.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-remote-after-restart"))
            {
                yield return RemoteTransferValidation.Run();
                yield break;
            }
            Application.Quit();
            yield break;
        }

        // The search starts 40 m out in x and z from the autonomous starter builder's home, and
        // the player hovers 20 m above it while the area loads.
        Vector3 test = Settlement.Position(family.HomeOf(family.People.Single(p => p.Name == "Autonomous starter builder")))
            + new Vector3(40f, 0f, 40f);
        var current = test;
        SetPlayer(start, test + Vector3.up * 20f);
        yield return new WaitForSeconds(25f);
        SceneIndex.Clear();

        AutonomousHomeSite site = null;
        var tried = new Dictionary<string, int>();
        // 441 offsets form a 21 by 21 grid at 5 m spacing, from -50 to +50 m on each axis, sorted
        // nearest first. For example, i=220 gives (0,0,0), which is tried first, and i=0 gives
        // (-50,0,-50).
        foreach (var offset in Enumerable.Range(0, 441).Select(i => new Vector3((i % 21 - 10) * 5f, 0f, (i / 21 - 10) * 5f)).OrderBy(v => v.sqrMagnitude))
        {
            var point = current + offset;
            if (!CottagePlot.Ground(point, out var groundY)) continue;
            point.y = groundY + .1f;
            var candidate = new AutonomousHomeSite { X = point.x, Y = point.y, Z = point.z,
                OriginX = point.x, OriginY = point.y, OriginZ = point.z };
            var problem = AutonomousHousing.Survey(candidate, out var classification);
            // Takes the first meadow point with no survey problem where at least one cell still
            // needs ground work. Every rejected point is tallied by its reason, and a problem-free
            // point counts as already flat.
            if (WorldGenerator.instance.GetBiome(point.x, point.z) == Heightmap.Biome.Meadows && problem == ""
                && classification.Cells.Any(c => !c.Applied))
            {
                site = candidate;
                break;
            }
            if (problem == "") problem = "Already flat";
            tried[problem] = tried.TryGetValue(problem, out var count) ? count + 1 : 1;
        }
        File.AppendAllText(Report, "SURVEY " + string.Join("; ", tried.Select(pair => pair.Value + " " + pair.Key)) + "\n");
        Check(site != null, "Survey a real dry sloped site requiring native ground preparation");
        current = AutonomousHousing.Center(site);
        SetPlayer(start, current + Vector3.back * 8f);

        // A public chest is placed 9 m off in negative x and z, owned by the player.
        var worldChest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_blackmetal"),
            AutonomousHousing.Ground(current + new Vector3(-9f, 0f, -9f)), Quaternion.identity).GetComponent<Container>();
        worldChest.GetComponent<Piece>().SetCreator(start.GetPlayerID());
        worldChest.m_privacy = Container.PrivacySetting.Public;
        // Each supply is split into stacks capped at the item's max stack size. With a cap of 50,
        // for instance, 900 wood fills 18 stacks, and each add must succeed.
        foreach (var stack in new[] { (Prefab: "Wood", Amount: 900), (Prefab: "Stone", Amount: 100) })
        {
            var remaining = stack.Amount;
            while (remaining > 0)
            {
                var item = FamilyGear.Build(new PackItem { Prefab = stack.Prefab, Stack = 1 });
                item.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
                Check(worldChest.GetInventory().AddItem(item), "Finite native fixture supply " + stack.Prefab + " x" + item.m_stack);
                remaining -= item.m_stack;
            }
        }
        var tree = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), AutonomousHousing.Ground(current + Vector3.forward),
            Quaternion.identity).GetComponent<TreeBase>();
        // The tree is placed one metre from the site centre, and its identity is kept so the check
        // can later confirm it was removed.
        var surveyedTree = BackgroundTimber.Identify(tree.GetComponent<ZNetView>().GetZDO());

        // Raises the population limit four above the current residents and resets the offering day
        // so a new settler can be welcomed.
        family.PopulationLimit = family.Residents.Count() + 4;
        instance.PopulationLimit.Value = family.PopulationLimit;
        family.NextOfferingDay = 0;
        person = family.WelcomeSettler(0, instance.WorldDays);
        person.Name = "Remote native home builder";
        SummonArrival.Queue(person, AutonomousHousing.Ground(current + Vector3.back * 6f));
        person.ArrivalPending = false;
        person.HomeSite = site;
        person.Order = "Home";
        person.Works = true;
        // Meal and relief days are pushed 100 world days ahead.
        person.LastMealDay = instance.WorldDays + 100;
        person.LastReliefDay = instance.WorldDays + 100;
        instance.RefreshActors();
        var builder = instance.Actors[person.Id];
        // The builder is frozen like the other actors, so any building can only happen through the
        // remote path.
        builder.enabled = false;
        builder.Brain.enabled = false;
        builder.Body.enabled = false;
        builder.GetComponent<Rigidbody>().isKinematic = true;
        yield return new WaitForSeconds(35f);
        SceneIndex.Clear();
        // Either this call captures the site now, or a record for the same site already exists.
        Check(RemoteCottages.Capture(builder) || RemoteCottages.Read(person)?.Site.Id == site.Id,
            "Capture native terrain compilers and permitted finite supplies before unloading");
        var survey = RemoteCottages.Read(person);
        Check(survey.Plan.Clearance.Contains(surveyedTree),
            "Finite native tree is explicitly included in the clearing survey");
        Check(survey.Plan.Cells.Where(c => !c.Applied).All(c => c.Remote.Count > 0),
            "Every pending terrain vertex has a saved native compiler reference");
        var storedSources = survey.Sources.Where(s => s.Kind == "Container").ToArray();
        int beforeRemote = Supply(storedSources);
        Check(beforeRemote >= 900, "Native navigation records actual reachable finite chest materials");
        Check(BackgroundTimber.Resolve(surveyedTree) != null, "Surveyed native clearing tree still exists at departure");
        // Snapshots each referenced terrain object's data as Base64, so the check can later prove
        // the bytes changed without the player nearby.
        var beforeCells = survey.Plan.Cells.SelectMany(c => c.Remote).Select(r => r.Key).Distinct()
            .ToDictionary(k => k, k => Convert.ToBase64String(BackgroundTimber.Resolve(k).GetByteArray(ZDOVars.s_TCData)));

        // Moves the player 1800 m along x and 100 m up, then confirms the builder's actor is gone
        // and the distance exceeds 1000 m.
        SetPlayer(start, new Vector3(current.x + 1800f, current.y + 100f, current.z));
        instance.RefreshActors();
        yield return new WaitForSeconds(20f);
        Check(!instance.Actors.ContainsKey(person.Id) && Vector3.Distance(start.transform.position, current) > 1000f,
            "Worker and building site are genuinely unloaded more than 1000 metres away");
        // Runs at ten times speed for up to 1200 real seconds, polling every 5 real seconds and
        // logging only when the built count changes. Realtime waits keep the poll rate unaffected
        // by the time scale.
        Game.FadeTimeScale(10f, 0f);
        var deadline = Time.realtimeSinceStartup + 1200f;
        int seenBuilt = -1;
        while (Time.realtimeSinceStartup < deadline)
        {
            var progress = RemoteCottages.Read(person);
            if (progress.Built.Count != seenBuilt)
            {
                seenBuilt = progress.Built.Count;
                File.AppendAllText(Report, "PROGRESS " + seenBuilt + " labor=" + progress.Labor + " status=" + progress.Status + "\n");
            }
            if (progress.Ready) break;
            yield return new WaitForSecondsRealtime(5f);
        }
        Game.FadeTimeScale(1f, 0f);
        var done = RemoteCottages.Read(person);
        Check(done.Ready, "Remote paid-material construction finishes: " + done.Status);
        Check(BackgroundTimber.Resolve(surveyedTree) == null, "Unloaded construction actually removes the surveyed finite tree source");
        Check(done.Plan.Cells.All(c => c.Applied), "Unloaded worker actually applies every surveyed native terrain cut");
        Check(beforeCells.Any(pair => pair.Value != Convert.ToBase64String(BackgroundTimber.Resolve(pair.Key).GetByteArray(ZDOVars.s_TCData))),
            "Saved native terrain bytes change while player remains distant");
        Check(done.Built.Count == Cottage.StarterParts.Length && done.Built.Values.All(k => BackgroundTimber.Resolve(k) != null),
            "Every house piece is a real persistent native world object");
        Check(Supply(storedSources) < beforeRemote,
            "Remote construction consumes finite recorded chest materials");
        // A non-empty project with no registered home means the physical inspection is still
        // pending; the restart run completes it.
        Check(person.HomeProject != "" && family.HomeOf(person) == null,
            "Remote building preserves the final physical warmth, support and access inspection");
        start.m_customData["remote.housing.person"] = person.Id;
        start.m_customData["remote.housing.pieces"] = string.Join("|", done.Built.Values);
        instance.Persist();
        NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f);
        File.AppendAllText(Report, "REMOTE_HOUSING_NATIVE_PASSED\n");
        Application.Quit();
    }

    /// <summary>
    /// Totals wood across recorded container sources by loading each one's saved item bytes into a
    /// temporary inventory of the recorded size. Unresolved sources are skipped, and missing item
    /// data counts as zero.
    /// </summary>
    private static int Supply(RemoteSource[] stocks)
    {
        int total = 0;
        foreach (var stock in stocks)
        {
            var zdo = BackgroundTimber.Resolve(stock.Key);
            if (zdo == null) continue;
            var inventory = new Inventory("Native supply verification", null, stock.Width, stock.Height);
            var data = zdo.GetByteArray(ZDOVars.s_items);
            if (data != null) NativeInventoryData.Load(inventory, new ZPackage(data));
            total += VillageRequestRuntime.Count(inventory, "Wood");
        }
        return total;
    }
}

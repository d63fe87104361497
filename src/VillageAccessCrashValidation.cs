/*
 * Runs a two-launch crash test for one road step, inside the isolated test world only. The first
 * launch freezes the player, the actors and the time of day. It picks one road cell, records a
 * Scenario file with the cell, the hoe's durability, an item fingerprint, the terrain heights and
 * the native paint operation counts, and performs a real road step. It then saves only the world
 * or only the player profile and yields forever. The second launch runs with the recover flag. It
 * reloads that Scenario, runs BoardTransferRecovery.Recover several times, uses Verify to require
 * each effect applied exactly once, checks the journal was compacted, and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace ZalvaTor;

internal static class VillageAccessCrashValidation
{
    /// <summary>
    /// Values captured before the road step; the recovery launch reads them back from the JSON file
    /// to compare against the reloaded game.
    /// </summary>
    private sealed class Scenario
    {
        public string Person = "", Project = "", Side = "", Property = "", Heights = "";
        public int X, Z;
        public float Hoe;
        public Dictionary<string, int> Operations = [];
    }

    private static string Report => Path.Combine(Paths.GameRootPath, "village-access-crash-validation.txt");
    private static string Saved => Path.Combine(Paths.GameRootPath,
        "village-access-crash-scenario.json");

    /// <summary>
    /// Appends a PASS or FAIL line to the report, which is never truncated here, and throws on
    /// failure; inside the Run coroutine that exception ends the test at the first failed check.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Fingerprints every item the person holds except hoes, whose wear Verify checks separately.
    /// The grid position, equipped flag and slot metadata are reset on a clone, so moving or
    /// equipping an item leaves the fingerprint unchanged. The ordinal sort makes the result
    /// independent of item order.
    /// </summary>
    private static string Property(Person p) => RemoteTransactions.Json(p.Personal.Concat(p.Pack)
        .Select(FamilyGear.Build).Concat(p.Gear.Select(FamilyGear.Build))
        .Where(i => i is not null && FamilyGear.PrefabName(i) != "Hoe")
        .Select(i => { var c = i!.Clone(); c.m_gridPos = new(0, 0); c.m_equipped = false;
            c.m_customData.Remove("dynasties.gear.slot"); return FamilyGear.SaveItem(c); })
        .OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>
    /// Single throws unless exactly one person has the recorded id, so a missing or duplicated
    /// worker also fails the test.
    /// </summary>
    private static void Verify(Scenario s)
    {
        var p = DynastyPlugin.Instance.Family.People.Single(p => p.Id == s.Person);
        var v = VillageAccess.Parse(BackgroundTimber.Resolve(s.Project).GetString("cottage.access", ""), s.Project);
        Check(v.Cells.Single(c => c.X == s.X && c.Z == s.Z).Applied,
            "Original road cell progress recovers exactly once");
        // The hoe must sit exactly one unit below the recorded value, within 0.001; for example,
        // 100 recorded means 99 now.
        Check(Math.Abs(VillageAccessValidation.Hoe(p).m_durability - (s.Hoe - 1)) < 0.001f,
            "Original actual Hoe is charged exactly one wear unit across split saves");
        Check(Property(p) == s.Property,
            "Unrelated native items, quantities, quality and instance metadata survive road recovery");
        Check(VillageAccessValidation.Heights(v) == s.Heights,
            "Road crash recovery preserves every native terrain height");
        // Each native terrain touched by the cell must show one more paint operation than
        // recorded, e.g. 3 before and 4 after. A count still at 3 or already at 5 fails.
        foreach (var ops in s.Operations)
        {
            // Looks up the paint reference only to get the pitch needed to parse that terrain's
            // data.
            var n = v.Cells.SelectMany(c => c.Native).First(n => n.Key == ops.Key);
            Check(RemoteTerrainData.Read(BackgroundTimber.Resolve(ops.Key)
                    .GetByteArray(ZDOVars.s_TCData), n.Pitch).Operations == ops.Value + 1,
                "Original native paint operation is applied once: " + ops.Key);
        }
    }

    internal static IEnumerator Run()
    {
        // Everything below happens only when RemovedContentMigration.IsolatedTest is set.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        var player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        // A zero pickup range keeps the player from collecting items near the road.
        player.m_autoPickupRange = 0;
        foreach (var resident in family.Residents) resident.Order = "Stay";
        foreach (var actor in plugin.Actors.Values)
        {
            actor.enabled = actor.Brain.enabled = actor.Body.enabled = false;
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = .5f;
        // The night flag is a private static field of EnvMan, so it is cleared through reflection.
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        bool recovery = Environment.GetCommandLineArgs().Contains(
            "-dynasties-village-access-crash-recover");
        var saved = recovery
            ? JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved))!
            : null;
        // On recovery the worker comes from the saved Scenario; otherwise from the player's custom
        // data. Single throws if no person matches.
        var worker = family.People.Single(p => p.Id == (saved?.Person
            ?? player.m_customData["village.access.worker"]));
        var site = worker.HomeSite!;
        var entry = VillageAccess.Entry(site);
        player.transform.position = entry + Vector3.up * 2;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        Physics.SyncTransforms();
        // For 25 seconds, once per second, deactivates every monster-AI character within 70 units
        // of the entry that is not a family actor.
        for (int second = 0; second < 25; second++)
        {
            foreach (var c in Character.GetAllCharacters().Where(c => c &&
                    c.GetComponent<MonsterAI>() && !c.GetComponent<FamilyActor>() &&
                    Vector3.Distance(c.transform.position, entry) < 70).ToArray())
                c.gameObject.SetActive(false);
            yield return new WaitForSeconds(1);
        }
        // After the refresh, the worker's actor is fetched again and frozen, with its target and
        // flee state cleared and health set to full.
        plugin.RefreshActors();
        SceneIndex.Clear();
        var npc = plugin.Actors[worker.Id];
        npc.enabled = npc.Brain.enabled = npc.Body.enabled = false;
        npc.GetComponent<Rigidbody>().isKinematic = true;
        npc.Brain.ClearTarget();
        AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(npc.Brain, false);
        worker.HealthFraction = 1;
        npc.Body.SetHealth(npc.MaxHealth);
        // Both launches require pending recovery to finish before anything else, so the first
        // launch starts without leftover journal work.
        Check(BoardTransferRecovery.Recover(), "Road recovery completes before another controlled operation");
        if (recovery)
        {
            Verify(saved!);
            // A second Recover must change nothing, so Verify still sees exactly one application
            // of each effect.
            Check(BoardTransferRecovery.Recover(), "Repeated road recovery is idempotent");
            Verify(saved!);
            plugin.Persist();
            NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5);
            // Persisting and waiting 5 seconds lets both native saves run before a third Recover
            // and Verify.
            Check(BoardTransferRecovery.Recover(), "Road receipts survive both native writers");
            Verify(saved!);
            var ledger = new WageJournal(Path.Combine(Paths.ConfigPath, "ZalvaTor",
                "transactions"), family.World, player.GetPlayerID(), "board").Load();
            // The board journal must be empty, with its floor equal to its last entry, showing the
            // intent was compacted.
            Check(ledger.Entries.Count == 0 && ledger.Floor == ledger.Last,
                "Road intent compacts only after both native save acknowledgements");
            File.AppendAllText(Report, "VILLAGE_ACCESS_RECOVERED " + saved!.Side + "\n");
            Application.Quit();
            yield break;
        }
        var home = SceneIndex.Get<CottagePlot>().Single(p => p && p.Id == worker.HomeProject);
        var plan = VillageAccess.Read(home);
        // Any unapplied cell means an earlier first launch stopped before committing. It must then
        // be exactly one cell, matching the saved coordinates, person and project, with the hoe
        // unworn.
        if (plan.Cells.Any(c => !c.Applied))
        {
            var prior = JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved))!;
            var left = plan.Cells.Where(c => !c.Applied).ToArray();
            Check(prior.Person == worker.Id && prior.Project == home.Id && left.Length == 1 &&
                left[0].X == prior.X && left[0].Z == prior.Z &&
                Math.Abs(VillageAccessValidation.Hoe(worker).m_durability - prior.Hoe) < .001f,
                "Resume the exact uncommitted road fixture without resetting property or journals");
        }
        else Check(true, "Controlled split-save case begins on the verified existing road");
        // Reuses that leftover cell, or else takes the first cell with native paint references;
        // First throws if no cell has any.
        var cell = plan.Cells.FirstOrDefault(c => !c.Applied) ??
            plan.Cells.First(c => c.Native.Count > 0);
        // Marking the cell unapplied makes the next Step rework a road cell that already exists.
        cell.Applied = false;
        Check(VillageAccess.Capture(plan), "Inspect the actual existing dirt pixel before a controlled rework");
        home.Data.Set("cottage.access", JsonConvert.SerializeObject(plan));
        worker.Works = true;
        worker.Order = "Home";
        npc.transform.position = VillageAccess.Point(cell) + Vector3.up * .1f;
        npc.GetComponent<Rigidbody>().position = npc.transform.position;
        Physics.SyncTransforms();
        // Flushes the actor's pack, personal items and gear before Property reads the worker's
        // items for the Scenario.
        npc.SavePack();
        npc.SavePersonal();
        FamilyGear.Capture(npc);
        // Side defaults to character-only unless the world-only flag is present; it decides which
        // single save follows the step.
        var scenario = new Scenario { Person = worker.Id, Project = worker.HomeProject,
            Side = Environment.GetCommandLineArgs().Contains(
                "-dynasties-village-access-crash-world-only") ? "world-only" : "character-only",
            X = cell.X, Z = cell.Z, Hoe = VillageAccessValidation.Hoe(worker).m_durability,
            Property = Property(worker), Heights = VillageAccessValidation.Heights(plan) };
        foreach (var n in cell.Native)
            scenario.Operations[n.Key] = RemoteTerrainData.Read(BackgroundTimber.Resolve(n.Key)
                .GetByteArray(ZDOVars.s_TCData), n.Pitch).Operations;
        // The Scenario is written before Persist and before the step, so a crash at any later
        // point leaves it for the recovery launch.
        File.WriteAllText(Saved, JsonConvert.SerializeObject(scenario));
        plugin.Persist();
        NativeTransactionAcknowledgements.SaveBaseline();
        // Cleared again just before the step, after the persistence calls above.
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        bool surface = VillageAccess.Surface(VillageAccess.Point(cell), site,
            out var terrain);
        // Diagnostic line only; it logs why Step might refuse to work, and nothing checks it.
        File.AppendAllText(Report, "READINESS seek=" + CottageProcurement.CanSeek(npc, home) +
            " build=" + home.CanBuild(npc) + " paused=" + home.Paused +
            " problem=" + home.Problem + " night=" + EnvMan.IsNight() +
            " social=" + npc.Brain.CanSocialize + " recovering=" + npc.Recovering +
            " health=" + worker.HealthFraction + " surface=" + surface +
            " delta=" + (terrain.y - cell.Y) + "\n");
        // If the step does not complete, the worker is stood down and the profile saved before the
        // following Check throws.
        bool complete = VillageAccess.Step(npc, home);
        if (!complete)
        {
            worker.Works = false;
            worker.Order = "Stay";
            plugin.Persist();
            Game.instance.SavePlayerProfile(true, false);
        }
        Check(complete, "Actual native road operation commits through the durable loaded journal: " + npc.WorkStatus);
        worker.Works = false;
        worker.Order = "Stay";
        plugin.Persist();
        // Verifying in this launch confirms the effects right after the step, before the single
        // save.
        Verify(scenario);
        if (scenario.Side == "world-only") ZNet.instance.Save(true, false, false);
        else Game.instance.SavePlayerProfile(true, false);
        yield return new WaitForSeconds(5);
        File.AppendAllText(Report, "VILLAGE_ACCESS_CRASH_READY " + scenario.Side + "\n");
        while (true) yield return new WaitForSeconds(1);
    }
}

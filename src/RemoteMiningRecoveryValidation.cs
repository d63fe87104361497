/*
 * Runs a two-process check of mining-transaction recovery inside an isolated test game. Record
 * saves the finished mining journal entry, its loot and the DLL hash to a scenario file. Run then
 * rebuilds the person, request, rock and chest in each mix of saved and unsaved states, replays
 * the entry, and checks exact convergence, idempotence and refusal on conflict before restoring
 * everything. It marks the player with the hash and quits, so the next launch takes the restart
 * branch, which checks the completed request and receipt recovery. Each Check writes a line to the
 * report and throws on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

// Isolated restart evidence for an actual completed finite mining request.  The
// first execution reconstructs the earlier unconfirmed states from the recorded
// transaction and requires real recovery plus exact byte convergence, then
// quits.  A restarted execution proves full completion and receipt recovery.
internal static class RemoteMiningRecoveryValidation
{
    /// <summary>
    /// Serialized scenario record: the DLL hash plus the ids, journal entry and loot needed to find
    /// the same person, request, rock and items in a later run.
    /// </summary>
    private sealed class Case
    {
        public string Hash = "";
        public string Person = "";
        public string Request = "";
        public string Source = "";
        public WageEntry Entry = new();
        public List<PackItem> Loot = new();
    }

    private static string Scenario =>
        Path.Combine(Paths.GameRootPath, "remote-mining-recovery-scenario.json");

    private static string Report =>
        Path.Combine(Paths.GameRootPath, "remote-mining-recovery-validation.txt");

    /// <summary>
    /// Hex SHA-256 of the executing assembly file with dashes removed; Run compares it with the
    /// recorded value, so a scenario is only replayed by the build that captured it.
    /// </summary>
    private static string Hash()
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(
            System.Reflection.Assembly.GetExecutingAssembly().Location))).Replace("-", "");
    }

    /// <summary>
    /// Appends PASS or FAIL before throwing, so the report shows the failed claim even though the
    /// exception stops Run.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok)
            throw new InvalidOperationException(text);
    }

    // Called by the isolated materialization after the original transaction has
    // been appended.
    internal static void Record(Person person, VillageRequest request, RemoteJobSource source, List<PackItem> loot)
    {
        // Outside the isolated test this returns at once, so normal games never write a scenario
        // file.
        if (!RemovedContentMigration.IsolatedTest)
            return;
        var plugin = DynastyPlugin.Instance;
        var journal = new WageJournal(Path.Combine(Paths.ConfigPath, "ZalvaTor", "transactions"),
            plugin.Family.World, Player.m_localPlayer.GetPlayerID(), "board");
        // The inherited integration and pack-stall harnesses may prime this same
        // running game first.  Select the actual mining transaction, not merely
        // the latest unrelated remote/board receipt.
        var entry = journal.Load().Entries.Last(e => e.Person == person.Id &&
            e.Treasury == "remote:" + person.Id &&
            JsonConvert.DeserializeObject<List<RemotePatch>>(e.SourceAfter)
                .Any(p => p.Field == "mine" && p.Key == source.Key));
        // Last throws if no entry matches, so Record fails rather than saving an unrelated
        // receipt; any earlier scenario file is overwritten.
        File.WriteAllText(Scenario, JsonConvert.SerializeObject(new Case {
            Hash = Hash(), Person = person.Id, Request = request.Id, Source = source.Key,
            Entry = entry, Loot = loot }));
    }

    /// <summary>
    /// Compares two item lists as multisets. Total stack counts must match, and for each left item,
    /// the stacks of all items NativePropertyTransfer.Same groups with it must sum the same on both
    /// sides, so split and merged stacks still compare equal.
    /// </summary>
    private static bool SameGoods(IEnumerable<PackItem> a, IEnumerable<PackItem> b)
    {
        var left = a.Select(i => FamilyGear.Build(i)).ToArray();
        var right = b.Select(i => FamilyGear.Build(i)).ToArray();
        return left.Sum(i => (long)i.m_stack) == right.Sum(i => (long)i.m_stack) &&
            left.All(item => left.Where(i => NativePropertyTransfer.Same(i, item)).Sum(i => (long)i.m_stack) ==
                right.Where(i => NativePropertyTransfer.Same(i, item)).Sum(i => (long)i.m_stack));
    }

    /// <summary>
    /// Overwrites the person's stored fields and the request from one RemoteWallet snapshot.
    /// Replace stops PopulateObject from merging into lists already on the request, and Validate
    /// rejects an inconsistent result.
    /// </summary>
    private static void PersonSide(Person p, VillageRequest q, RemoteWallet state)
    {
        p.Personal = JsonConvert.DeserializeObject<List<PackItem>>(state.Personal);
        p.Pack = JsonConvert.DeserializeObject<List<PackItem>>(state.Pack);
        p.Gear = JsonConvert.DeserializeObject<List<GearSlot>>(state.Gear);
        p.RemoteJobState = state.Job;
        p.RemoteWorkState = state.Node;
        p.RemoteOffersState = state.Offers;
        p.Order = state.Order;
        p.LastMealDay = state.Meal;
        p.HomeProject = state.HomeProject;
        p.HomeSite = JsonConvert.DeserializeObject<AutonomousHomeSite>(state.HomeSite);
        p.Alive = state.Alive;
        p.SoulToken = state.Soul;
        p.X = state.X;
        p.Y = state.Y;
        p.Z = state.Z;
        JsonConvert.PopulateObject(state.Request, q, new JsonSerializerSettings
            { ObjectCreationHandling = ObjectCreationHandling.Replace });
        q.Validate();
    }

    /// <summary>
    /// Sets the mining ZDO to a recorded state. "absent" destroys it after taking ownership;
    /// otherwise it is created with its bound identity if missing, then given the recorded
    /// position, rotation and every per-section Health value. It throws instead of touching an
    /// object loaded in the scene.
    /// </summary>
    private static void SourceSide(RemotePatch effect, string state)
    {
        var z = BackgroundTimber.Resolve(effect.Key);
        if (z != null && ZNetScene.instance.FindInstance(z.m_uid))
            throw new InvalidOperationException("Controlled recovery only mutates the unloaded disposable mining fixture");
        if (state == "absent")
        {
            if (z != null)
            {
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            return;
        }
        var s = JsonConvert.DeserializeObject<RemoteMineState>(state);
        var g = ZNetScene.instance.GetPrefab(effect.Prefab);
        if (z == null)
        {
            z = ZDOMan.instance.CreateNewZDO(s.Position, effect.Prefab);
            z.SetPrefab(effect.Prefab);
            z.Persistent = true;
            z.Type = g.GetComponent<ZNetView>().m_type;
            BackgroundTimber.BindIdentity(z, effect.Key);
        }
        z.SetOwner(ZDOMan.GetSessionID());
        z.SetPosition(s.Position);
        z.SetRotation(s.Rotation);
        for (var d = 0; d < s.Health.Count; d++)
        {
            var part = "Health" + d;
            z.Set(part, s.Health[d]);
        }
    }

    internal static System.Collections.IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest)
            yield break;
        if (!File.Exists(Scenario))
            throw new InvalidOperationException("Run RemoteMining Native first to record an actual finite section hit and native loot");
        var test = JsonConvert.DeserializeObject<Case>(File.ReadAllText(Scenario));
        Check(test.Hash == Hash(), "Replay case was captured from this exact DLL candidate");
        var plugin = DynastyPlugin.Instance;
        var state = plugin.Family;
        var person = state.People.Single(p => p.Id == test.Person);
        var request = state.Requests.Single(q => q.Id == test.Request);

        string restart;
        // This marker is set at the end of the first run, so a matching hash means this is the
        // restarted process and only the final state and BoardTransferRecovery are checked.
        if (Player.m_localPlayer.m_customData.TryGetValue("remote.mine.recovery.hash", out restart) && restart == test.Hash)
        {
            Check(request.Settled && request.State == "Completed" && request.Paid == 2 &&
                BoardTransferRecovery.Recover(), "Restored final native job and real receipt recovery survive a fresh process");
            File.AppendAllText(Report, "REMOTE_MINING_RECOVERY_RESTART_PASSED\n");
            Application.Quit();
            yield break;
        }

        Check(request.Settled && request.State == "Completed" && request.Delivered == 1 && request.Paid == 2,
            "Recorded mining fixture completed its genuine finite delivery before controlled replay");
        Check(!plugin.Actors.TryGetValue(person.Id, out var actor) || actor == null,
            "Controlled replay uses the actual unloaded mining worker");
        var patches = JsonConvert.DeserializeObject<List<RemotePatch>>(test.Entry.SourceAfter);
        Check(patches.Count == 1 && patches[0].Field == "mine" && patches[0].Key == test.Source,
            "Native effect is one bounded mining snapshot, with no independent delete patch");
        var source = patches[0];
        RemoteMining.ValidateEffect(source);
        var before = JsonConvert.DeserializeObject<RemoteWallet>(test.Entry.WalletBefore);
        var after = JsonConvert.DeserializeObject<RemoteWallet>(test.Entry.WalletAfter);
        // The pack before the job plus the recorded loot must equal the pack after it, so the
        // journal entry fully accounts for the cargo change.
        Check(SameGoods(JsonConvert.DeserializeObject<List<PackItem>>(before.Pack).Concat(test.Loot),
            JsonConvert.DeserializeObject<List<PackItem>>(after.Pack)),
            "Recorded actual native drop roll exactly accounts for the intended cargo delta");
        // Kept so the finally block can return the person and request to their present, completed
        // state.
        var beforeProperty = RemoteTransactions.Capture(person, request);
        var job = JsonConvert.DeserializeObject<RemoteJob>(after.Job);
        var z = BackgroundTimber.Resolve(job.Chest) ??
            throw new InvalidOperationException("Original fixture chest is missing");
        Check(!ZNetScene.instance.FindInstance(z.m_uid), "Controlled replay keeps the real destination unloaded");
        var chest = RemoteCottages.Container(z, job.Width, job.Height);
        // The chest's current post-delivery bytes, written back in the finally block.
        var beforeChest = RemoteCottages.Items(chest);
        // Round-trips the chest into an editable inventory; removing one delivered item yields the
        // chest as it was before delivery, which each matrix case writes back.
        var afterChest = RemoteCottages.Inventory(RemoteCottages.Save(chest), job.Width, job.Height);
        var sample = FamilyGear.Build(test.Loot.First(item => item.Prefab == request.Item));
        var delivered = afterChest.GetAllItems().FirstOrDefault(item => NativePropertyTransfer.Same(item, sample));
        Check(delivered != null, "Actual delivered native item can be rolled back together with its exact recorded source");
        afterChest.RemoveItem(delivered, 1);
        var beforeBytes = RemoteCottages.Items(afterChest);
        // The rock's current state must equal the recorded post-hit state; it is also what the
        // finally block restores.
        var afterSource = RemoteTransactions.Read(source);
        Check(afterSource == source.After, "Actual native resource still has the recorded completed effect");
        File.AppendAllText(Report, "BOUNDARY Controlled reconstruction of actual native preimages and postimages; no OS kill, native acknowledgement-floor interruption or ordinary-play claim.\n");
        try
        {
            // One actual serialized transaction context.  Property, source and
            // actual destination replay independently but remain preparable together.
            foreach (var flags in new[] {(false, false), (true, false), (false, true), (true, true)})
            {
                // Item1 picks whether the person and request start from the wallet after or before
                // the job, and Item2 whether the rock starts after or before the hit; the chest is
                // reset to its pre-delivery bytes every time.
                PersonSide(person, request, flags.Item1 ? after : before);
                SourceSide(source, flags.Item2 ? source.After : source.Before);
                z.Set(ZDOVars.s_items, Convert.FromBase64String(beforeBytes));
                // Replay must not consume random numbers; a changed RNG state would mean drops
                // were re-rolled instead of applied from the record.
                var randomState = UnityEngine.Random.state;
                RemoteTransactions.Replay(test.Entry, flags.Item1, flags.Item2);
                Check(UnityEngine.Random.state.Equals(randomState),
                    "Native recovery preserves RNG state instead of rerolling mining outputs");
                Check(RemoteTransactions.Read(source) == source.After &&
                    RemoteTransactions.Json(RemoteTransactions.Capture(person, request)) ==
                    RemoteTransactions.Json(after),
                    "Actual native replay converges exactly with characterSaved=" + flags.Item1 +
                    " worldSaved=" + flags.Item2);
                // A second replay from the converged state must change nothing, showing that the
                // entry can be applied repeatedly.
                RemoteTransactions.Replay(test.Entry, false, false);
                Check(RemoteTransactions.Read(source) == source.After &&
                    RemoteTransactions.Json(RemoteTransactions.Capture(person, request)) == RemoteTransactions.Json(after),
                    "Repeated replay cannot repeat native loot, wear or finite source extraction");
            }
            // A genuinely changed native source is reported rather than overwritten.
            PersonSide(person, request, before);
            // Starting from the pre-job state, halving the hit section's health makes the rock
            // match neither recorded image, so Replay must throw and leave both rock and person as
            // they were.
            SourceSide(source, source.Before);
            var live = BackgroundTimber.Resolve(source.Key);
            var sourceBefore = JsonConvert.DeserializeObject<RemoteMineState>(source.Before);
            live.Set("Health" + source.Part, sourceBefore.Health[source.Part] * .5f);
            var conflictSourceBytes = RemoteTransactions.Read(source);
            var conflictProperty = RemoteTransactions.Json(RemoteTransactions.Capture(person, request));
            var refused = false;
            try { RemoteTransactions.Replay(test.Entry, false, false); }
            catch (InvalidOperationException) { refused = true; }
            Check(refused && RemoteTransactions.Read(source) == conflictSourceBytes &&
                RemoteTransactions.Json(RemoteTransactions.Capture(person, request)) == conflictProperty,
                "Conflicting native section health refuses replay without changing actual source or property");
        }
        finally
        {
            // Runs even when a Check throws, putting back the rock, the completed person and
            // request and the chest bytes, then persisting.
            SourceSide(source, afterSource);
            PersonSide(person, request, beforeProperty);
            z.Set(ZDOVars.s_items, Convert.FromBase64String(beforeChest));
            plugin.Persist(null);
        }
        Check(RemoteTransactions.Read(source) == afterSource &&
            RemoteTransactions.Json(RemoteTransactions.Capture(person, request)) == RemoteTransactions.Json(beforeProperty) &&
            Convert.ToBase64String(z.GetByteArray(ZDOVars.s_items, null)) == beforeChest,
            "Controlled matrix restores the original complete finite job, inventories, payment and source");
        // The hash is stored on the player and persisted so the next launch of this build takes
        // the restart branch; the pass line is written after a five-second wait, just before
        // quitting.
        Player.m_localPlayer.m_customData["remote.mine.recovery.hash"] = test.Hash;
        plugin.Persist(null);
        NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f);
        File.AppendAllText(Report, "REMOTE_MINING_RECOVERY_NATIVE_PASSED\n");
        Application.Quit();
    }
}

/*
 * Stages one paid board delivery into an unloaded chest and commits it as a single transaction. It
 * then saves only the world or only the player profile and idles until the process is ended. A
 * later launch with the recover flag reads back the Scenario file written by the staging run and
 * checks that recovery reaches exactly one settlement. Verify checks the same end state after the
 * direct commit and after each recovery pass.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Native temporal-boundary validation for the paid board interaction.  The
/// delivery, reward escrow, request record and unloaded native container are
/// committed as one durable intent; the rendered process exits before that
/// intent is compacted and must recover to exactly one settlement.
/// </summary>
internal static class RemotePaidTransferValidation
{
    private static string Report
        => Path.Combine(BepInEx.Paths.GameRootPath, "remote-paid-transfer-validation.txt");

    /// <summary>
    /// Carries the Scenario ids and baseline counts from the staging run to the recovering run
    /// across the restart.
    /// </summary>
    private static string Saved
        => Path.Combine(BepInEx.Paths.GameRootPath, "remote-paid-transfer-scenario.json");

    /// <summary>
    /// The result is written before throwing, so the report keeps the failing check even though the
    /// exception ends the coroutine.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Called after the direct commit and again after every recovery pass, so each check here must
    /// hold however many times recovery has run.
    /// </summary>
    private static void Verify(Scenario s)
    {
        FamilyState family = DynastyPlugin.Instance.Family;
        Person person = family.People.Single(p => p.Id == s.Person);
        VillageRequest request = family.Requests.Single(q => q.Id == s.Request);
        // Delivered and Paid of 2 match the Quantity and RewardQuantity posted in Run, and an
        // empty Escrow means the two Coins have left the request.
        Check(request.State == "Completed" && request.Delivered == 2 && request.Paid == 2 && request.Settled && request.Escrow.Count == 0,
            "Original paid contract settles once with no remaining reward escrow");
        Check(!person.Pack.Any(i => i.Prefab == "Wood") && person.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 2,
            "Exactly two real escrow Coins replace the delivered work cargo");
        // Rebuilding the Stone and comparing its Guid mark proves that its custom data, not just
        // its stack size, came through recovery.
        ItemDrop.ItemData rebuilt = FamilyGear.Build(person.Personal.Single(i => i.Prefab == "Stone"));
        Check(rebuilt.m_stack == 3 && rebuilt.m_customData["remote.paid.crash"] == s.Mark,
            "Unrelated private property and metadata survive paid recovery");
        // The chest is still unloaded, so it is read through its stored identity and the prefab
        // dimensions. The baseline Wood count was taken before the insert.
        Inventory after = RemoteCottages.Container(BackgroundTimber.Resolve(s.Chest), s.Width, s.Height);
        Check(VillageRequestRuntime.Count(after, "Wood") == s.Wood + 2, "Actual native delivery chest gains exactly two Wood after recovery");
    }

    internal static IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest) yield break;
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0;
        // A relaunch with this flag recovers instead of staging. Recovery runs three times, with
        // Persist and the acknowledgement baseline between the second and third, and Verify runs
        // after each.
        if (Environment.GetCommandLineArgs().Contains("-dynasties-remote-paid-transfer-recover"))
        {
            Scenario seed = JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved));
            Check(BoardTransferRecovery.Recover(), "Paid split-save intent recovers before new work");
            Verify(seed);
            Check(BoardTransferRecovery.Recover(), "Repeated paid recovery is idempotent");
            Verify(seed);
            plugin.Persist();
            NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
            Check(BoardTransferRecovery.Recover(), "Paid recovery survives both native acknowledgements");
            Verify(seed);
            // Reloads the board journal from disk. No entries left and Floor equal to Last are
            // taken to mean the intent was compacted.
            WageLedger ledger = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), family.World, player.GetPlayerID(), "board").Load();
            Check(ledger.Entries.Count == 0 && ledger.Floor == ledger.Last, "Paid intent compacts only after both native writers acknowledge it");
            File.AppendAllText(Report, "REMOTE_PAID_TRANSFER_RECOVERED " + seed.Side + "\n");
            Application.Quit();
            yield break;
        }
        foreach (Person resident in family.Residents) resident.Order = "Stay";
        foreach (FamilyActor inhibited in plugin.Actors.Values)
        {
            inhibited.enabled = false;
            inhibited.Brain.enabled = false;
            inhibited.Body.enabled = false;
            inhibited.GetComponent<Rigidbody>().isKinematic = true;
        }

        // The target is the chest of a request stored by an earlier run. Its ZDO is found by
        // matching the fixture key over every ZDO the manager holds, and Single throws unless
        // exactly one matches.
        VillageRequest original = family.Requests.Single(q => q.Id == player.m_customData["remote.jobs.request"]);
        ZDO key = ((System.Collections.Generic.Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance)).Values
            .Single(d => d.GetString("dimensional.valheim.dynasties.home-fixture", "") == original.Chest.Key);
        Check(!ZNetScene.instance.FindInstance(key.m_uid), "Native paid delivery fixture is actually unloaded");
        // No live Container exists, so the width and height come from the chest prefab.
        Container prefab = ZNetScene.instance.GetPrefab(key.GetPrefab()).GetComponent<Container>();
        // Picks which half of the split save happens before the crash. Without the world-only
        // flag, the player profile is saved.
        string side = Environment.GetCommandLineArgs().Contains("-dynasties-remote-paid-transfer-world-only") ? "world-only" : "character-only";
        Scenario scenario = new()
        {
            Chest = BackgroundTimber.Identify(key), Width = prefab.m_width, Height = prefab.m_height,
            Mark = Guid.NewGuid().ToString("N"), Side = side
        };
        // This snapshot's Wood count becomes the baseline for Verify, and the same inventory is
        // later changed to build the after-state.
        Inventory native = RemoteCottages.Container(key, scenario.Width, scenario.Height);
        scenario.Wood = VillageRequestRuntime.Count(native, "Wood");
        Person worker = new()
        {
            Name = "Remote paid interruption " + side, Age = 24, Works = false, Order = "Stay",
            X = key.GetPosition().x, Y = key.GetPosition().y, Z = key.GetPosition().z,
            LastMealDay = plugin.WorldDays + 100.0
        };
        family.People.Add(worker);
        scenario.Person = worker.Id;
        ItemDrop.ItemData wood = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 2 });
        ItemDrop.ItemData gear = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 3 });
        // Only the Stone carries the mark, which lets Verify find this exact item after recovery.
        gear.m_customData["remote.paid.crash"] = scenario.Mark;
        // Wood is work cargo in Pack and must disappear. Stone is private property in Personal and
        // must survive unchanged.
        worker.Pack.Add(FamilyGear.SaveCargo(wood));
        worker.Personal.Add(FamilyGear.SaveCargo(gear));
        ItemDrop.ItemData reward = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 2 });
        // A new request on the original board and chest, with two Coins in escrow, accepted by the
        // worker before validation.
        VillageRequest request = new()
        {
            Board = original.Board, Chest = original.Chest, Item = "Wood",
            Quantity = 2, Reward = "Coins", RewardQuantity = 2
        };
        request.Escrow.Add(FamilyGear.SaveCargo(reward));
        request.Accept(worker.Id, 0);
        request.Validate();
        family.Requests.Add(request);
        scenario.Request = request.Id;
        // The wallet is captured from the pre-delivery state. Its fields are then overwritten with
        // the intended result: the request delivered and paid 2 with empty escrow, an empty Pack,
        // and Personal holding the Stone plus the two reward Coins.
        RemoteWallet wallet = RemoteTransactions.Capture(worker, request);
        VillageRequest completed = JsonConvert.DeserializeObject<VillageRequest>(wallet.Request);
        completed.RecordDelivery(worker.Id, 2);
        completed.Paid = 2;
        completed.Escrow.Clear();
        completed.Validate();
        wallet.Request = RemoteTransactions.Json(completed);
        wallet.Pack = RemoteTransactions.Json(new System.Collections.Generic.List<PackItem>());
        wallet.Personal = RemoteTransactions.Json(worker.Personal.Concat(new[] { FamilyGear.SaveCargo(reward) }));
        // Pairs the chest items as read now with the items after inserting two Wood. For example,
        // a chest holding 5 Wood goes from 5 to 7.
        RemotePatch patch = new() { Key = scenario.Chest, Field = "items" };
        patch.Before = RemoteTransactions.Read(patch);
        // Insert the work cargo into the native copy to produce the expected
        // after-state of the destination chest.
        Check(NativePropertyTransfer.Insert(native, wood) == 2, "Native destination has actual capacity for the fixture's work cargo");
        patch.After = RemoteCottages.Items(native);
        // Execute this one already-prepared transaction directly. Retrying the
        // whole interaction would replay a both-native-acknowledged intent over
        // an already removed/ack-cleared process and is not a real crash case.
        RemoteTransactions.Execute(worker, new() { patch }, wallet, request);
        Verify(scenario);
        // Written before the split save, so the recovering run still has the ids if the process
        // dies right after.
        File.WriteAllText(Saved, JsonConvert.SerializeObject(scenario));
        plugin.Persist();
        // Only one of the two stores is saved here, leaving the other as of its last save for
        // recovery to reconcile.
        if (side == "world-only") ZNet.instance.Save(true, false, false);
        else Game.instance.SavePlayerProfile(true, false);
        yield return new WaitForSeconds(5f);
        // Signals that the process may now be ended. The loop below keeps it alive until then.
        File.AppendAllText(Report, "REMOTE_PAID_CRASH_READY " + side + "\n");
        while (true) yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Serialized with Newtonsoft, so these public fields are what survives the restart. The
    /// strings default to empty rather than null.
    /// </summary>
    private sealed class Scenario
    {
        public int Width, Height, Wood;
        public string Person = "", Chest = "", Request = "", Mark = "", Side = "";
    }
}

/*
 * Runs isolated in-game validation scenarios and writes PASS/FAIL lines to a report file in the
 * game root. Run picks one scenario coroutine from a command-line flag, or falls back to Steps,
 * and drives it through its own stack so that nested enumerators run inline and any exception ends
 * the run with a FAILED line and a quit. Steps is a two-phase gold labour test. The first launch
 * builds a gold rock fixture, posts a paid Coins delivery, waits for a real AI worker to mine and
 * deliver it, and then saves. A later launch sees the saved stage marker in the player's custom
 * data and checks that the contract and the worker's wallet survived the restart.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ZalvaTor;

internal static class ExtendedWorkValidation
{
    /// <summary>
    /// Each phase appends to this file, except the first-run setup in Steps, which overwrites it to
    /// start a fresh report.
    /// </summary>
    static string Report => Path.Combine(Paths.GameRootPath, "extended-work-validation.txt");
    /// <summary>
    /// Logs the outcome with a PASS or FAIL prefix and throws on failure. Inside Run, that
    /// exception reaches the catch around MoveNext, which writes FAILED and quits the game.
    /// </summary>
    static void Check(bool ok, string message)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
        if (!ok) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Without the isolated-test switch this coroutine ends at once. Array Contains compares whole
    /// arguments, so the order of the chain only matters when several flags are passed: the
    /// earliest match wins. Three different flags lead to HouseholdEconomyValidation.
    /// </summary>
    internal static IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest) yield break;
        var steps = new System.Collections.Generic.Stack<IEnumerator>(); var f = steps;
        f.Push(Environment.GetCommandLineArgs().Contains("-dynasties-notice-board-display")
            ? NoticeBoardDisplayValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-equipment-help") ? EquipmentHelpValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-crowd-safety") ? CrowdSafetyValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-expedition-acceptance") ? ExpeditionAcceptanceValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-expedition-payment") ? ExpeditionPaymentValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-routine-persistence") ? RoutinePersistenceValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-payment") ? RemotePaymentValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-reserved-fuel") ? ReservedFuelValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-family-departure")
              || Environment.GetCommandLineArgs().Contains("-dynasties-family-departure-infant")
            ? FamilyDepartureValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-mining-recovery") ? RemoteMiningRecoveryValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-mining-smoke") ? RemoteMiningValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-follower-arrival") ? FollowerArrivalValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-conversation-display") ? ConversationDisplayValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-household-requests") ? RemoteHouseholdRequestsValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-planting-smoke") ? RemotePlantingValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-household-endurance") ? HouseholdEnduranceValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-cooking-smoke") ? RemoteCookingValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-conversation-flow") ? ConversationFlowValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-independent-home") ? IndependentVillageValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-social-polish") ? SocialPolishValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-player-home-storage") ? PlayerHomeStorageValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-village-access-crash")
                ? VillageAccessCrashValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-village-access") ? VillageAccessValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-refuel") ? RemoteRefuelValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-care-transfer")
            ? RemoteCareTransferValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-care") ? RemoteCareValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-offers") ? RemoteOffersValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-tool-maintenance") ? ToolMaintenanceValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-paid-transfer") ? RemotePaidTransferValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-pantry") ? RemotePantryValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-gold") ? RemoteGoldValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-jobs") ? RemoteJobsValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-transfer") ? RemoteTransferValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-core-growth") ? HouseholdEconomyValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-household-warmth") ? HouseholdEconomyValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-remote-housing") ? RemoteHousingValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-household-economy") ? HouseholdEconomyValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-migration-matrix") ? MigrationCompatibilityValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-board-tool") ? BoardToolValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-housing-transfer-crash")
            ? HousingTransferCrashValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-autonomous-housing") ? AutonomousHousingValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-soul-primary-write")
            ? SoulPrimaryWriteValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-board-transfer-crash")
            ? BoardTransferCrashValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-work-interruption")
            ? WorkInterruptionValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-wage-crash")
            ? WageCrashValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-treasury-streaming")
            ? TreasuryStreamingValidation.Run()
            : Environment.GetCommandLineArgs().Contains("-dynasties-extended-services")
            ? ExtendedServicesValidation.Run() : Steps());
        // Trampoline over a stack of enumerators. A yielded IEnumerator is pushed and run to
        // completion before its parent resumes, and any other yielded value, such as
        // WaitForSeconds, is passed out to Unity.
        while (steps.Count > 0)
        {
            bool advanced; object current = null;
            // C# forbids yield return inside a try that has a catch, so MoveNext and Current are
            // captured here and the yield happens afterwards, outside the try.
            try { advanced = steps.Peek().MoveNext(); if (advanced) current = steps.Peek().Current; }
            catch (Exception e) { File.AppendAllText(Report, "FAILED " + e + "\n"); Game.FadeTimeScale(1f, 0f); Application.Quit(); yield break; }
            // An exhausted enumerator is popped, and the next loop pass resumes its parent where
            // it left off.
            if (!advanced) steps.Pop();
            else if (current is IEnumerator nested) steps.Push(nested);
            else yield return current;
        }
    }
    /// <summary>
    /// The worker, the job and the stage marker all come from the player's custom data; Single
    /// throws when an id is absent or matches several entries.
    /// </summary>
    static IEnumerator Steps()
    {
        var plugin = DynastyPlugin.Instance; var f = plugin.Family; var player = Player.m_localPlayer;
        // Auto-pickup range zero keeps the player from collecting the Coins that the test counts.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
        var person = f.People.Single(p => p.Id == player.m_customData["board.services.worker"]);
        var home = f.HomeOf(person); var center = Settlement.Position(home);
        player.transform.position = center + Vector3.back * 6f;
        // The rigidbody is moved along with the transform so physics does not pull the player back
        // to the old spot.
        player.GetComponent<Rigidbody>().position = player.transform.position;
        plugin.RefreshActors();
        var actor = plugin.Actors[person.Id];
        // Every other family actor is sent home and has its components disabled and its rigidbody
        // made kinematic, leaving the chosen worker as the only active actor.
        foreach (var other in plugin.Actors.Values.Where(a => (UnityEngine.Object)a != actor)) {
            other.Person.Order = "Home";
            other.enabled = false; other.Brain.enabled = false; other.Body.enabled = false;
            other.GetComponent<Rigidbody>().isKinematic = true;
        }
        actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true;
        actor.GetComponent<Rigidbody>().isKinematic = false;
        // Marks the worker fed as of the current world day.
        person.Order = "Home"; person.Works = true; person.LastMealDay = plugin.WorldDays;
        // The job used is the last id in the '|'-separated job list.
        var job = f.Requests.Single(q => q.Id == player.m_customData["autonomous.work.jobs"].Split('|').Last());
        var board = VillageRequestRuntime.Board(job.Board); var chest = VillageRequestRuntime.Chest(job);
        yield return new WaitForSeconds(3f); SceneIndex.Clear();
        // A stage of "saved" or "complete" means the first phase already finished, so only the
        // restart checks run.
        if (player.m_customData.TryGetValue("extended.work.stage", out var stage) && (stage == "saved" || stage == "complete"))
        {
            var completed = f.Requests.Single(r => r.Id == player.m_customData["extended.work.gold"]);
            // The expected values match what the first phase posted: one Coin delivered and a
            // reward of two paid.
            Check(completed.State == "Completed" && completed.Delivered == 1 && completed.Paid == 2,
                "Normal-speed gold contract and exact reward survive restart");
            Check(actor.PersonalCoins == int.Parse(player.m_customData["extended.work.wallet"]),
                "Native gold worker earnings survive restart without replay");
            // Setting the stage to "complete" keeps any later launch on this restart branch as
            // well.
            player.m_customData["extended.work.stage"] = "complete"; plugin.Persist(); Game.instance.SavePlayerProfile(true, false);
            yield return new WaitForSeconds(5f); File.AppendAllText(Report, "EXTENDED_WORK_RESTART_PASSED\n"); yield break;
        }
        File.WriteAllText(Report, "Isolated extended work; normal game speed, actual AI and gold labor, no seeded mining progress.\n");
        Game.FadeTimeScale(1f, 0f);
        // Existing active gold rocks are hidden and loose Coins lose auto-pickup, so only the new
        // fixture and newly mined Coins count. Both are restored after the checks pass.
        var oldGold = SceneIndex.Get<GoldRock>().Where(g => g && g.gameObject.activeSelf).ToArray();
        foreach (var gold in oldGold) gold.gameObject.SetActive(false);
        var loose = SceneIndex.Get<ItemDrop>().Where(d => d && d.m_autoPickup && FamilyGear.PrefabName(d.m_itemData) == "Coins").ToArray();
        foreach (var drop in loose) drop.m_autoPickup = false;
        Vector3? siteNullable = null;
        // Grid search from -24 to 24 in steps of 6 on each axis, x outer and z inner, which gives
        // 81 candidates, and the first clear one wins. Points closer than 12 to the centre are
        // skipped, for example (-6, -6) at about 8.49. Points with no ground or less than 1 above
        // water level are skipped too.
        for (int x = -24; x <= 24 && siteNullable == null; x += 6)
         for (int z = -24; z <= 24 && siteNullable == null; z += 6)
        {
            var p = center + new Vector3(x, 0f, z);
            if (Vector3.Distance(p, center) < 12f || !CottagePlot.Ground(p, out var y) || y < ZoneSystem.instance.m_waterLevel + 1f) continue;
            p.y = y + .05f;
            // The box spans 8 by 4 by 8 from the ground up. Colliders that belong to a Character
            // or an ItemDrop do not block a site.
            if (!Physics.OverlapBox(p + Vector3.up * 2f, new Vector3(4f, 2f, 4f), Quaternion.identity,
                LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore)
                .Any(c => !(bool)c.GetComponentInParent<Character>() && !(bool)c.GetComponentInParent<ItemDrop>())) siteNullable = p;
        }
        Check(siteNullable != null, "Natural clear site for a native-model gold fixture without changing terrain");
        var site = siteNullable.Value;
        var model = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_GoldRock"), site, Quaternion.identity);
        model.GetComponent<Piece>().SetCreator(player.GetPlayerID());
        var rock = model.GetComponent<GoldRock>(); yield return new WaitForSeconds(3f); SceneIndex.Clear();
        // Replaces any tool with an antler pickaxe and records its durability, so wear can be
        // shown later.
        person.Gear.RemoveAll(g => g.Slot == "Tool"); person.Wear("Tool", "PickaxeAntler", 1); actor.ApplyGear();
        var tool = FamilyMining.Pickaxe(actor); var durability = tool.m_durability;
        player.transform.position = board.transform.position + Vector3.back;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // The two Coins supplied to the player next fund the reward, and the designated chest is
        // the treasury whose Coin count is checked.
        WageTreasury.Designate(chest);
        SupplyFixture(player.GetInventory(), "Coins", 2);
        var wallet = actor.PersonalCoins; var coins = VillageRequestRuntime.Count(chest.GetInventory(), "Coins");
        // Posts a delivery of one Coins with a reward of two Coins. Its id is stored so the
        // restart phase can find it.
        var requested = VillageRequestRuntime.Post(board, chest, "Coins", 1, "Coins", 2, "Delivery", null, 0, false, 1, "Meadows", false);
        player.m_customData["extended.work.gold"] = requested.Id;
        // The deadline uses real time (900 seconds), while the mining duration is measured in game
        // time.
        var start = Time.time; var deadline = Time.realtimeSinceStartup + 900f; bool mining = false; var mineStart = 0f;
        while (requested.State != "Completed" && Time.realtimeSinceStartup < deadline)
        {
            yield return new WaitForSeconds(10f);
            // The first sample with a positive "gold.work" credit on the rock's ZDO marks the
            // start of mining. Samples are 10 seconds apart, so that start can be recorded up to
            // one interval late.
            var credit = rock.GetComponent<ZNetView>().GetZDO().GetFloat("gold.work");
            if (credit > 0f && !mining)
            {
                mining = true;
                mineStart = Time.time;
            }
            // A diagnostic line per sample: position, chore, activity and request state show where
            // a stalled run stopped.
            File.AppendAllText(Report, "GOLD_SAMPLE elapsed=" + (Time.time - start) + " credit=" + credit +
                " position=" + actor.transform.position + " chore=" + actor.Chore + " activity=" + actor.Activity +
                " state=" + requested.State + " delivered=" + requested.Delivered + " blocker=" + requested.Blocker
                + "\n");
            Check(person.Alive, "Normal-speed worker survives while choosing and performing work");
        }
        // Requires mining to have been observed and to have lasted at least GoldRock.Seconds minus
        // 15 game seconds. This shows that a full cycle ran rather than an injected completion.
        Check(requested.State == "Completed" && mining && Time.time - mineStart >= GoldRock.Seconds - 15f,
            "Resident chooses, walks to and performs a full slow gold cycle without injected labor");
        // The chest must gain exactly one Coin and the wallet exactly two, matching the posted
        // amounts.
        Check(VillageRequestRuntime.Count(chest.GetInventory(), "Coins") == coins + 1 && actor.PersonalCoins == wallet + 2,
            "One mined native Coin physically reaches treasury and exact escrow reward reaches worker");
        Check(tool.m_durability < durability, "Actual equipped pickaxe wears during sustained labor");
        foreach (var old in oldGold) if (old) old.gameObject.SetActive(true);
        // Only the assignment belongs to the foreach; SceneIndex.Clear runs once after it.
        foreach (var drop in loose) if (drop) drop.m_autoPickup = true; SceneIndex.Clear();
        // Saves the actor's state, marks the stage "saved" and stores the wallet figure, then
        // persists the plugin, the profile and the world for the restart phase to compare.
        actor.SavePack(); actor.SavePersonal(); FamilyGear.Capture(actor); player.m_customData["extended.work.stage"] = "saved";
        player.m_customData["extended.work.wallet"] = actor.PersonalCoins.ToString(); f.Validate();
        plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        File.AppendAllText(Report, "EXTENDED_GOLD_NATIVE_PASSED\n");
    }
    /// <summary>
    /// Builds the item from a PackItem and adds it to the inventory, failing the check when AddItem
    /// returns false.
    /// </summary>
    internal static void SupplyFixture(Inventory inv, string prefab, int count)
    {
        var data = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = count });
        Check(inv.AddItem(data), "Native fixture supplies " + prefab + " x" + count);
    }
}

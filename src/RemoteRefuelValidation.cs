/*
 * Runs an isolated in-game test of a Wood-for-Coins refuelling contract carried out by a worker
 * NPC whose actor has been unloaded, appending PASS and FAIL lines to a report file in the game
 * root and quitting the game when done. The test spans two launches. The first launch builds an
 * empty fire pit, a worker holding tagged private Wood, a supplied chest and a coin reward, then
 * posts the contract. It moves the player far away, waits for completion and checks fuel, receipts
 * and inventories before storing the worker and job ids in player custom data. When those ids are
 * present on a later launch, the restart branch only checks that the settled state survived the
 * reload. A command-line flag selects an offer variant, with its own key prefix and report file,
 * in which the NPC must find the job itself instead of being made to accept it.
 */
namespace ZalvaTor;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

internal static class RemoteRefuelValidation
{
    /// <summary>
    /// These properties re-read the command line on every access, so Prefix and Report always agree
    /// with the current Offer value.
    /// </summary>
    private static bool Offer => Environment.GetCommandLineArgs().Contains("-dynasties-remote-refuel-offer");
    private static string Prefix => Offer ? "remote.refuel.offer" : "remote.refuel";
    private static string Report => System.IO.Path.Combine(Paths.GameRootPath,
        Offer ? "remote-refuel-offer-validation.txt" : "remote-refuel-validation.txt");
    /// <summary>
    /// The line is written before the throw, so the report ends with the FAIL line of the first
    /// failed check, and nothing after that check runs.
    /// </summary>
    private static void Check(bool ok, string text)
    { System.IO.File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n"); if (!ok) throw new InvalidOperationException(text); }

    internal static IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest) yield break;
        DynastyPlugin plugin = DynastyPlugin.Instance; FamilyState state = plugin.Family;
        Player player = Player.m_localPlayer;
        // A zero pickup range keeps the player from collecting dropped items while the test moves
        // around the world.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0;
        foreach (Person hold in state.Residents) hold.Order = "Stay";
        foreach (FamilyActor active in plugin.Actors.Values)
        {
            // Every existing actor is frozen by disabling it, its Brain and Body, and making its
            // rigidbody kinematic, so only the fixture worker's contract can act.
            active.enabled = false; active.Brain.enabled = false; active.Body.enabled = false;
            active.GetComponent<Rigidbody>().isKinematic = true;
        }
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f;
        // s_isNight is a static field, so reflection sets it with a null target to match the
        // forced midday time of .5.
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

        if (player.m_customData.TryGetValue(Prefix + ".worker", out string saved))
        {
            // Single throws if the stored id matches no person or several, which fails the restart
            // run outright.
            Person resumed = state.People.Single(p => p.Id == saved);
            VillageRequest restored = state.Requests.Single(q => q.Id == player.m_customData[Prefix + ".job"]);
            Check(restored.State == "Completed" && restored.Delivered == 2 && restored.Paid == 3
                && restored.Settled, "Unloaded refuelling and exact earned payment survive restart");
            Check(resumed.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 3 &&
                  resumed.Pack.Where(i => i.Prefab == "Wood").Sum(i => i.Stack) == 4,
                  "Private original Wood and actual income survive refuelling reload");
            // Recovery must still report success on a second launch after the contract has
            // settled.
            Check(BoardTransferRecovery.Recover(), "Refuelling leaves recovery idempotent");
            System.IO.File.AppendAllText(Report, "REMOTE_REFUEL_RESTART_PASSED\n"); Application.Quit(); yield break;
        }

        // The earlier request is located through the worker id saved under the maintenance key,
        // and its board and chest become the fixture location.
        VillageRequest previous = state.Requests
            .Single(q => q.Worker == player.m_customData["tool.maintenance.worker"]);
        player.transform.position = new Vector3(previous.Board.X, previous.Board.Y, previous.Board.Z) + Vector3.back * 8;
        // The rigidbody position and SyncTransforms are set as well, so physics uses the
        // teleported position.
        player.GetComponent<Rigidbody>().position = player.transform.position; Physics.SyncTransforms();
        yield return new WaitForSeconds(25);
        SceneIndex.Clear();
        Container supply = VillageRequestRuntime.Chest(previous)
            ?? throw new InvalidOperationException("Missing proven native chest");
        SettlementBoard board = VillageRequestRuntime.Board(previous.Board)
            ?? throw new InvalidOperationException("Missing proven native board");
        Person previousWorker = state.People.Single(p => p.Id == previous.Worker);
        // The new worker is placed at the earlier worker's stored position.
        Vector3 attachment = new(previousWorker.X, previousWorker.Y, previousWorker.Z);
        Vector3 hearthGround = AutonomousHousing.Ground(board.transform.position + Vector3.back * 6);
        GameObject pitObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"),
            hearthGround, Quaternion.identity);
        pitObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
        Fireplace hearth = pitObject.GetComponent<Fireplace>();
        // Fuel is cleared and then read back from the ZDO after three seconds, so the check tests
        // the networked value.
        hearth.SetFuel(0);
        ZDO hearthZdo = pitObject.GetComponent<ZNetView>().GetZDO();
        // placeId lets the loop re-resolve the fire pit's ZDO after the player has left and the
        // object may be unloaded.
        string placeId = BackgroundTimber.Identify(hearthZdo);
        yield return new WaitForSeconds(3);
        Check(hearthZdo.GetFloat(ZDOVars.s_fuel, 0) == 0, "Actual native fireplace is empty before work");
        Person worker = new()
        {
            HouseholdId = Offer ? state.Homes.Single(h => h.Name == "Four-bed settler home").Id : "",
            HouseholdByChoice = Offer,
            Name = "Unloaded native refueller", Age = 24, Works = true, Order = "Home",
            X = attachment.x, Y = attachment.y, Z = attachment.z,
            LastMealDay = plugin.WorldDays + 100
        };
        state.People.Add(worker); plugin.RefreshActors();
        FamilyActor npc = plugin.Actors[worker.Id];
        npc.enabled = false; npc.Brain.enabled = false; npc.Body.enabled = false;
        npc.GetComponent<Rigidbody>().isKinematic = true;
        ItemDrop.ItemData privateWood = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 4 });
        // The worker id tag is checked against every pack item at the end, so the contract must
        // take its fuel from the chest and not from this Wood.
        privateWood.m_customData["refuel.private"] = worker.Id;
        Check(NativePropertyTransfer.Insert(npc.Pack.GetInventory(), privateWood) == 4,
            "Private original Wood is present before the contract");
        npc.SavePack();
        Check(NativePropertyTransfer.Insert(supply.GetInventory(), FamilyGear.Build(
            new PackItem { Prefab = "Wood", Stack = 2 })) == 2,
            "Actual native supply chest holds two new fuel items");
        // woodBefore may include Wood already in the chest, so the later check is relative:
        // woodBefore - 2.
        int woodBefore = VillageRequestRuntime.Count(supply.GetInventory(), "Wood");
        Inventory reward = player.GetInventory();
        ItemDrop.ItemData rewardItem = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 3 });
        // A slot is freed only when the player holds fewer than 3 Coins and lacks room for them.
        if (VillageRequestRuntime.Count(reward, "Coins") < 3 &&
            NativePropertyTransfer.Room(reward, rewardItem) < 3)
        {
            // Candidates exclude equipped, Coins, soul idol and quest items, and items with empty
            // custom data sort first. The first one whose whole stack fits in the NPC's personal
            // inventory is taken.
            ItemDrop.ItemData storable = reward.GetAllItems()
                .Where(i => !i.m_equipped && FamilyGear.PrefabName(i) != "Coins" &&
                    FamilyGear.PrefabName(i) != "Dynasties_SoulIdol" && !i.m_shared.m_questItem)
                .OrderBy(i => i.m_customData.Count == 0 ? 0 : 1).FirstOrDefault(i =>
                    NativePropertyTransfer.Room(npc.PersonalInventory, i) >= i.m_stack);
            Check(storable != null, "An exact native item can be stored with the isolated fixture NPC to free a reward slot");
            // A clone goes into the NPC's storage before the original is removed from the player,
            // so the item is never absent from both.
            ItemDrop.ItemData turned = storable.Clone();
            Check(NativePropertyTransfer.Insert(npc.PersonalInventory, turned) == turned.m_stack,
                "Existing player item and metadata are preserved in fixture NPC storage");
            reward.RemoveItem(storable, turned.m_stack);
            npc.SavePersonal(); plugin.Persist();
        }
        // A player who already holds 3 or more Coins gets none added.
        if (VillageRequestRuntime.Count(reward, "Coins") < 3)
            Check(NativePropertyTransfer.Insert(reward, rewardItem) == 3, "Actual native fixture reward fits the player inventory");
        player.transform.position = board.transform.position + Vector3.back;
        player.GetComponent<Rigidbody>().position = player.transform.position; Physics.SyncTransforms();
        SceneIndex.Clear();
        VillageRequest job = VillageRequestRuntime.Post(board, supply, "Wood", 2, "Coins", 3,
            "Refuel", Settlement.Fixture(hearth), 0, false, 1, "Meadows");
        yield return new WaitForSeconds(20);
        // Each readiness loop retries every 3 seconds, and its Check throws with the last blocker
        // reason once 45 seconds have passed.
        float readyBy = Time.realtimeSinceStartup + 45; string blocked = "";
        if (Offer)
        {
            while (!RequestEmployment.CanAccept(npc, job, out blocked))
            {
                Check(Time.realtimeSinceStartup < readyBy, "Native refuelling offer readiness can retry: " + blocked);
                yield return new WaitForSeconds(3);
            }
            Check(RemoteOffers.Capture(npc, true) && RemoteOffers.Read(worker).Jobs.Any(j => j.Request == job.Id),
                  "NPC inspects and remembers the open refuelling offer without being commanded");
            // In the offer variant the job must still be Open, with an empty remote state on the
            // worker, because nothing has accepted it yet.
            Check(job.State == "Open" && worker.RemoteJobState == "", "Refuelling remains unaccepted before the player leaves");
        }
        else
        {
            while (!RequestEmployment.Accept(npc, job, out blocked))
            {
                Check(Time.realtimeSinceStartup < readyBy, "Native refuelling readiness can retry: " + blocked);
                yield return new WaitForSeconds(3);
            }
            Check(RemoteJobs.Capture(npc, true), "Remember actual fireplace, supply chest and native work point");
        }
        // The chest size and id are saved now so the chest can be rebuilt from its ZDO after it
        // unloads.
        int supplyWidth = supply.GetInventory().GetWidth(), supplyHeight = supply.GetInventory().GetHeight();
        string supplyId = BackgroundTimber.Identify(supply.GetComponent<ZNetView>().GetZDO());
        float oldSecondsPerFuel = hearth.m_secPerFuel;
        // Moving 1800 units away unloads the worker's actor, and the final check confirms the
        // worker no longer has an actor.
        player.transform.position = attachment + new Vector3(1800, 100, 0);
        player.GetComponent<Rigidbody>().position = player.transform.position; Physics.SyncTransforms();
        plugin.RefreshActors();
        long firstStamp = 0; float fuelAtHandoff = 0;
        readyBy = Time.realtimeSinceStartup + 420;
        while (job.State != "Completed" && Time.realtimeSinceStartup < readyBy)
        {
            ZDO current = BackgroundTimber.Resolve(placeId);
            // The fire's timestamp and fuel are recorded only at the first poll that sees one
            // delivery.
            if (job.Delivered == 1 && firstStamp == 0)
            {
                firstStamp = current.GetLong(ZDOVars.s_lastTime);
                fuelAtHandoff = current.GetFloat(ZDOVars.s_fuel);
            }
            // Each poll logs the delivered count and blocker, which traces the contract's progress
            // in the report.
            System.IO.File.AppendAllText(Report, "REFUEL " + job.Delivered + " " + job.Blocker + "\n");
            yield return new WaitForSeconds(3);
        }
        Check(!plugin.Actors.ContainsKey(worker.Id) && job.Worker == worker.Id && job.State == "Completed"
            && job.Delivered == 2 && job.Paid == 3 && job.Settled,
            "Unloaded NPC fetches real fuel and completes its funded native refuelling contract");
        ZDO fire = BackgroundTimber.Resolve(placeId);
        long finalStamp = fire.GetLong(ZDOVars.s_lastTime);
        float finalFuel = fire.GetFloat(ZDOVars.s_fuel);
        // Expected fuel is the handoff fuel decayed from firstStamp to finalStamp, plus one. For
        // example, if Remaining returns 0.4, the final fuel must lie between 1.395 and 1.405, and
        // the fire must hold a completion receipt count of 2.
        Check(firstStamp > 0 && Math.Abs(finalFuel -
              (NativeFuelRules.Remaining(fuelAtHandoff, oldSecondsPerFuel, firstStamp, finalStamp, true) + 1)) < .005f
              && fire.GetInt("board.completed." + job.Id) == 2,
              "Old native fuel decays before the new portion, with exactly two completion receipts");
        Inventory supplyAfter = RemoteCottages.Container(BackgroundTimber.Resolve(supplyId), supplyWidth, supplyHeight);
        Check(VillageRequestRuntime.Count(supplyAfter, "Wood") == woodBefore - 2,
              "Supply chest loses exactly two actual Wood");
        // The worker's pack is rebuilt as a 4 by 3 inventory to check the saved item data.
        Inventory privatePack = RemoteCottages.Inventory(worker.Pack, 4, 3);
        Check(VillageRequestRuntime.Count(privatePack, "Wood") == 4 &&
              privatePack.GetAllItems().All(i => i.m_customData["refuel.private"] == worker.Id),
              "Original private Wood and its metadata remain untouched");
        Check(worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 3,
              "Only the actual reserved payment enters the worker's private funds");
        // These keys send the next launch into the restart branch, and the five-second wait lets
        // saving finish before quitting.
        player.m_customData[Prefix + ".worker"] = worker.Id; player.m_customData[Prefix + ".job"] = job.Id;
        plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline(); yield return new WaitForSeconds(5);
        System.IO.File.AppendAllText(Report, "REMOTE_REFUEL_NATIVE_PASSED\n"); Application.Quit();
    }
}

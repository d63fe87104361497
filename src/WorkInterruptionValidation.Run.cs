/*
 * Coroutine that runs in two phases around a real game restart. The first phase drives one village
 * worker through a partially delivered then cancelled refuel job and a second job interrupted by
 * unloading the worker's zone, checks coins, wood and reserved cargo at each step, then stores the
 * job ids and wallet in player custom data and saves. When the coroutine next runs and finds that
 * saved stage, it checks that the same results survived reloading. Each Check writes PASS or FAIL
 * to the report and throws on failure, which ends the coroutine.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static partial class WorkInterruptionValidation
{
    internal static IEnumerator Run()
    {
        // Outside an isolated test run the coroutine ends at once and changes nothing.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        var plugin = DynastyPlugin.Instance;
        FamilyState f = plugin.Family;
        var player = Player.m_localPlayer;
        // God and ghost mode keep the player out of harm, and a zero pickup range stops the player
        // collecting items that would skew the coin and wood counts.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
        // Single throws unless exactly one person has the stored worker id.
        var person = f.People.Single(p => p.Id == player.m_customData["board.services.worker"]);
        Vector3 home = Settlement.Position(f.HomeOf(person));
        player.transform.position = home + Vector3.back * 6f;
        // The Rigidbody position is set with the transform so physics does not pull the body back
        // to its old spot.
        player.GetComponent<Rigidbody>().position = player.transform.position;
        person.X = home.x - 2f; person.Y = home.y; person.Z = home.z - 6f;
        plugin.RefreshActors();
        var actor = plugin.Actors[person.Id];
        actor.transform.position = new Vector3(person.X, person.Y, person.Z);
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        // Every other actor is sent home and frozen, so only the worker under test can take or
        // deliver jobs.
        foreach (var other in plugin.Actors.Values.Where(a => a != actor))
        {
            other.Person.Order = "Home"; other.enabled = false; other.Brain.enabled = false;
            other.Body.enabled = false; other.GetComponent<Rigidbody>().isKinematic = true;
        }
        actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true;
        actor.GetComponent<Rigidbody>().isKinematic = false;
        person.Order = "Home"; person.Works = true; person.LastMealDay = plugin.WorldDays;
        yield return new WaitForSeconds(3f); SceneIndex.Clear();

        // The stage value is written at the end of the first phase, so finding "saved" means this
        // is the run after the restart.
        if (player.m_customData.TryGetValue("work.interruption.stage", out var restarted) &&
            restarted == "saved")
        {
            var cancelled = f.Requests.Single(q => q.Id == player.m_customData["work.interruption.cancel"]);
            var complete = f.Requests.Single(q => q.Id == player.m_customData["work.interruption.stream"]);
            // Expected figures follow from the first phase: the two-unit, two-coin job had one
            // unit delivered, so one coin was paid and one refunded.
            Check(cancelled.State == "Cancelled" && cancelled.Delivered == 1 && cancelled.Paid == 1 && cancelled.Refunded == 1 && cancelled.Settled,
                "Autonomous partial cancellation survives native restart");
            // The streamed job paid its full two coins, and the wallet must equal the value saved
            // before the restart.
            Check(complete.State == "Completed" && complete.Delivered == 1 && complete.Paid == 2 &&
                  actor.PersonalCoins == int.Parse(player.m_customData["work.interruption.wallet"]),
                "Reloaded-worker contract and exact earnings survive restart");
            // Fails if any pack item still carries an input or output tag naming a cancelled
            // request.
            Check(!actor.Pack.GetInventory().GetAllItems().Any(i =>
                    new[] { "dynasties.board.input", "dynasties.board.output" }.Any(tag =>
                        i.m_customData.TryGetValue(tag, out var id) &&
                        f.Requests.Any(q => q.Id == id && q.State == "Cancelled"))),
                "Cancelled work leaves no stale reserved cargo after native reload");
            System.IO.File.AppendAllText(Report, "WORK_INTERRUPTION_RESTART_PASSED\n");
            yield break;
        }

        // WriteAllText starts a fresh report for the first phase; every later write appends.
        System.IO.File.WriteAllText(Report,
            "Autonomous work cancellation and real native worker unload/reload. Only initial fixture placement moves the NPC.\n");
        // The last id in the pipe-separated job list picks the earlier job whose board and chest
        // are reused here.
        var previous = f.Requests.Single(q => q.Id ==
            player.m_customData["autonomous.work.jobs"].Split('|').Last());
        var board = VillageRequestRuntime.Board(previous.Board);
        var chest = VillageRequestRuntime.Chest(previous);
        Vector3 fireAt = home + new Vector3(10f, 0f, -12f);
        Check(CottagePlot.Ground(fireAt, out float fireGround), "Native interruption fireplace site is loaded");
        // The fire pit sits 10 units east and 12 south of home, 0.05 above the ground height found
        // at that spot.
        fireAt.y = fireGround + .05f;
        var prefab = ZNetScene.instance.GetPrefab("fire_pit");
        var fire = UnityEngine.Object.Instantiate(prefab, fireAt, Quaternion.identity)
            .GetComponent<Fireplace>();
        fire.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
        // Zero fuel gives the refuel jobs something to do.
        fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);

        // Stands the player one unit behind the board and supplies the two-coin reward before
        // posting a refuel job for the given Wood count at the fire pit.
        VillageRequest Post(int count)
        {
            player.transform.position = board.transform.position + Vector3.back;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            Supply(player.GetInventory(), "Coins", 2);
            SceneIndex.Clear();
            return VillageRequestRuntime.Post(board, chest, "Wood", count, "Coins", 2,
                "Refuel", Settlement.Fixture(fire), 0f, false, 1, "Meadows", false);
        }

        yield return new WaitForSeconds(3f);

        // Any leftover accepted refuel jobs by this worker on the same board are cancelled first;
        // ToArray takes a snapshot so cancelling does not disturb the iteration.
        foreach (var q in f.Requests.Where(q => q.Worker == person.Id && q.State == "Accepted" &&
                     q.Task == "Refuel" && q.Board.Key == previous.Board.Key).ToArray())
        {
            player.transform.position = new Vector3(q.Board.X, q.Board.Y, q.Board.Z) + Vector3.back;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            VillageRequestRuntime.Cancel(q);
        }
        // Baseline for the worker's coins; by the end it must be three higher, one from the
        // partial job and two from the streamed one.
        int goldBefore = actor.PersonalCoins;
        Supply(chest.GetInventory(), "Wood", 3);
        // Wood is counted across chest and pack so a unit merely moved into the pack still counts;
        // only a burned unit reduces the total.
        int originalWood = VillageRequestRuntime.Count(chest.GetInventory(), "Wood") +
                           VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood");

        // Prove the ordinary contract AI does the first real fuel action before
        // the patron cancels. This must not settle merely because one unit was
        // physically reserved.
        var partial = Post(2);
        // Game time runs ten times faster, while deadlines use real time, so each wait is at most
        // 180 real seconds; the 0.1 second poll is in scaled time.
        Game.FadeTimeScale(10f, 0f);
        float deadline = Time.realtimeSinceStartup + 180f;
        while (partial.Delivered == 0 && Time.realtimeSinceStartup < deadline)
            yield return new WaitForSeconds(.1f);
        Check(partial.State == "Accepted" && partial.Delivered == 1 && partial.Paid == 0,
            "Normal AI performs one refuel unit before cancellation, without early payment");
        int patronCoinsBefore = VillageRequestRuntime.Count(player.GetInventory(), "Coins");
        VillageRequestRuntime.Cancel(partial);
        // Cancelling after one of two units pays the worker one coin, two coins over two units,
        // and refunds the other coin to the player.
        Check(partial.State == "Cancelled" && partial.Paid == 1 && partial.Refunded == 1 &&
              actor.PersonalCoins == goldBefore + 1 &&
              VillageRequestRuntime.Count(player.GetInventory(), "Coins") == patronCoinsBefore + 1,
            "Nearby board cancellation pays one earned Coin and returns one unearned Coin");
        Check(VillageRequestRuntime.Count(chest.GetInventory(), "Wood") +
              VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood") == originalWood - 1,
            "Partial cancellation conserves every unconsumed native Wood");

        // Emptying the fire again gives the second job a unit to deliver.
        fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
        var stream = Post(1);
        deadline = Time.realtimeSinceStartup + 180f;
        // Waits until the worker's pack holds wood tagged with this job's id, meaning the fuel has
        // been picked up but not delivered.
        while (!actor.Pack.GetInventory().GetAllItems().Any(i =>
                   i.m_customData.TryGetValue("dynasties.board.input", out var id) && id == stream.Id) &&
                   Time.realtimeSinceStartup < deadline) yield return new WaitForSeconds(.1f);
        Check(stream.State == "Accepted" && stream.Delivered == 0 &&
              actor.Pack.GetInventory().GetAllItems().Any(i =>
                  i.m_customData.TryGetValue("dynasties.board.input", out var id) && id == stream.Id),
            "Normal worker physically reserves native fuel before its zone unloads");
        Game.FadeTimeScale(1f, 0f);
        // The ZDO is captured now because the actor object is destroyed when its zone unloads.
        var actorZdo = actor.GetComponent<ZNetView>().GetZDO();
        // Moving the player 1500 units away takes the worker's zone out of range so the game
        // unloads it.
        player.transform.position = home + new Vector3(1500f, 100f, 0f);
        player.GetComponent<Rigidbody>().position = player.transform.position;
        deadline = Time.realtimeSinceStartup + 120f;
        while (ZNetScene.instance.FindInstance(actorZdo) && Time.realtimeSinceStartup < deadline)
            yield return new WaitForSeconds(2f);
        Check(ZNetScene.instance.FindInstance(actorZdo) == null && !plugin.Actors.ContainsKey(person.Id),
            "Nonfollowing contract worker genuinely unloads; it does not remotely catch up");
        // The extra wait gives any offline progress time to appear before the next check.
        yield return new WaitForSeconds(5f);

        Check(stream.State == "Accepted" && stream.Delivered == 0 && stream.Paid == 0,
            "Unavailable worker produces no offline progress or reward");
        player.transform.position = home + Vector3.back * 6f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        deadline = Time.realtimeSinceStartup + 120f;
        // The out argument rebinds actor to the newly spawned instance; the !actor test also
        // catches a destroyed Unity object.
        while ((!plugin.Actors.TryGetValue(person.Id, out actor) || !actor) &&
               Time.realtimeSinceStartup < deadline) yield return new WaitForSeconds(2f);
        // The failure message lists the job state and each pack item's prefab, stack and custom
        // data to show what came back.
        Check(actor && actor.Pack.GetInventory().GetAllItems().Any(i =>
                  i.m_customData.TryGetValue("dynasties.board.input", out var id) && id == stream.Id),
            "Returning worker restores its reserved actual native fuel; job=" + stream.State +
            " delivered=" + stream.Delivered + " pack=" + (actor ? string.Join(",",
                actor.Pack.GetInventory().GetAllItems().Select(i => FamilyGear.PrefabName(i) + ":" + i.m_stack + ":" +
                    string.Join("|", i.m_customData.Select(k => k.Key + "=" + k.Value)))) : "missing"));
        Game.FadeTimeScale(10f, 0f);
        deadline = Time.realtimeSinceStartup + 240f;
        // Polls every ten scaled seconds, about one real second at tenfold speed, for up to 240
        // real seconds.
        while (stream.State != "Completed" && Time.realtimeSinceStartup < deadline)
            yield return new WaitForSeconds(10f);
        Game.FadeTimeScale(1f, 0f);
        Check(stream.State == "Completed" && stream.Delivered == 1 && stream.Paid == 2 &&
              actor.PersonalCoins == goldBefore + 3,
            "Returning normal AI completes interrupted work and settles exactly once");

        // These values go into player custom data, which the profile save stores, so the restart
        // phase can find the stage, both job ids and the expected wallet.
        player.m_customData["work.interruption.stage"] = "saved";
        player.m_customData["work.interruption.cancel"] = partial.Id;
        player.m_customData["work.interruption.stream"] = stream.Id;
        player.m_customData["work.interruption.wallet"] = actor.PersonalCoins.ToString();
        // Pack, personal data and plugin state are written before the profile and world saves so
        // both saves include the finished jobs.
        actor.SavePack(); actor.SavePersonal(); plugin.Persist();
        Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        System.IO.File.AppendAllText(Report, "WORK_INTERRUPTION_NATIVE_PASSED\n");
    }
}

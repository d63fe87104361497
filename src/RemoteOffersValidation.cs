using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Native integration test for autonomous remembered board work.  The NPC is
/// kept inactive until board sensing is complete; every write therefore proves
/// unloaded native container access, actual fixture pickup, containment and
/// validated contract settlement rather than relying on a seeded snapshot.
/// </summary>
internal static class RemoteOffersValidation
{
    private static string Report
        => Path.Combine(BepInEx.Paths.GameRootPath, "remote-offers-validation.txt");

    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        // Throwing stops the coroutine at the first failed check, so later steps never run on a
        // broken state and the report ends at the failing line.
        if (!ok) throw new InvalidOperationException(text);
    }

    internal static IEnumerator Run()
    {
        // Outside the isolated test world these routines must do nothing, since they move the
        // player, spawn people and quit the game.
        if (!RemovedContentMigration.IsolatedTest) yield break;

        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer;
        // God and ghost mode with zero pickup range keep the player from dying, drawing aggro or
        // collecting the fixture's ground supplies.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0;
        foreach (Person resident in family.Residents) resident.Order = "Stay";
        // World tick ownership is intentionally disabled for the loaded actor
        // while it is being surveyed, then restored for the autonomous run.
        foreach (FamilyActor inhibited in plugin.Actors.Values)
        {
            inhibited.enabled = false;
            inhibited.Brain.enabled = false;
            inhibited.Body.enabled = false;
            inhibited.GetComponent<Rigidbody>().isKinematic = true;
        }
        // The native day in which this fixture is remembered and verified is
        // before the block-work window. Every work component has its own
        // deterministic block-time tests; this remains an integration proof.
        EnvMan.instance.m_debugTimeOfDay = true;
        // Noon with the night flag cleared pins the survey to the day, before the block-work
        // window.
        EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

        // A saved worker id means this is the run after the restart, so only the persisted outcome
        // is checked and nothing new is posted.
        if (player.m_customData.TryGetValue("remote.offers.worker", out string saved))
        {
            Person worker = family.People.Single(p => p.Id == saved);
            VillageRequest[] jobs = player.m_customData["remote.offers.jobs"].Split('|').Select(id => family.Requests.Single(q => q.Id == id)).ToArray();
            // Five coins is the sum of the two rewards, 2 + 3; a second payment would show as 10.
            Check(jobs.Length == 2 && jobs.All(q => q.Worker == worker.Id && q.State == "Completed" && q.Settled) && worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 5,
                "Two independently selected distant jobs and exact income survive restart");
            Check(worker.Pack.Where(i => i.Prefab == "Stone").Sum(i => i.Stack) == 4 && worker.Pack.Where(i => i.Prefab == "Flint").Sum(i => i.Stack) == 2,
                "Original belongings survive autonomous contract renewal and reload");
            // Recovery must report success on a state already settled, so it has to be repeatable
            // without changing anything.
            Check(BoardTransferRecovery.Recover(), "Remembered work remains consistent with durable economic recovery");
            File.AppendAllText(Report, "REMOTE_OFFERS_RESTART_PASSED\n");
            Application.Quit();
            yield break;
        }

        HouseholdSite home = family.Homes.Single(h => h.Name == "Four-bed settler home");
        Vector3 homePos = Settlement.Position(home);
        VillageRequest previous = family.Requests.Single(q => q.Worker == player.m_customData["tool.maintenance.worker"]);
        player.transform.position = new Vector3(previous.Board.X, previous.Board.Y, previous.Board.Z) + Vector3.back * 8f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // Without syncing, physics queries this frame would still see the player at the old
        // position.
        Physics.SyncTransforms();
        // Give Valheim's native ZNetScene ownership window time to open the
        // separately placed unloaded fixture, rather than driving its private
        // lifecycle methods from this diagnostic.
        yield return new WaitForSeconds(25f);
        // The scene index is cleared so the chest and board lookups below re-scan the objects
        // loaded during the wait.
        SceneIndex.Clear();
        Container chest = VillageRequestRuntime.Chest(previous) ?? throw new InvalidOperationException("Missing native fixture chest");
        SettlementBoard board = VillageRequestRuntime.Board(previous.Board) ?? throw new InvalidOperationException("Missing native fixture board");
        Check(chest && board, "Previously validated native work board and container are loaded");
        Person standing = family.People.Single(p => p.Id == previous.Worker);
        Vector3 standingPoint = new(standing.X, standing.Y, standing.Z);
        Check(Cottage.WalkRoute(standingPoint, FamilyHome.ContainerPoint(chest, standingPoint)), "Native worker standing point still has a complete delivery route");
        // Baseline counts taken now let the final check require exactly +3 Stone and +2 Flint,
        // independent of what the chest already held.
        int stone = VillageRequestRuntime.Count(chest.GetInventory(), "Stone");
        int flint = VillageRequestRuntime.Count(chest.GetInventory(), "Flint");

        // Create and place the distant actor at the previous worker's
        // standing point, then hold it inactive while its pack is prepared.
        Person remote = new()
        {
            Name = "Independent remembered-board worker", Age = 24f, Works = true,
            Order = "Home", HouseholdId = home.Id,
            HouseholdByChoice = true, X = standingPoint.x, Y = standingPoint.y, Z = standingPoint.z,
            LastMealDay = plugin.WorldDays + 100.0
        };
        family.People.Add(remote);
        // The actor only exists after the refresh; indexing Actors before it would throw.
        plugin.RefreshActors();
        FamilyActor actor = plugin.Actors[remote.Id];
        actor.enabled = false;
        actor.Brain.enabled = false;
        actor.Body.enabled = false;
        // The new actor is frozen like the others so it cannot act before the survey and the pack
        // save.
        actor.GetComponent<Rigidbody>().isKinematic = true;
        foreach ((string item, int stack) in new[] { ("Stone", 4), ("Flint", 2) })
        {
            ItemDrop.ItemData gear = FamilyGear.Build(new PackItem { Prefab = item, Stack = stack });
            // The owner tag marks each private item, so the final check can tell the worker's own
            // Stone and Flint from delivered cargo.
            gear.m_customData["remote.offers.owner"] = remote.Id;
            // Insert returns the amount placed; anything below the full stack means the pack had
            // no room.
            Check(NativePropertyTransfer.Insert(actor.Pack.GetInventory(), gear) == stack, "Original private " + item + " is present");
        }
        // The pack is written back to the person record so its contents survive the unload later
        // on.
        actor.SavePack();
        // Place the physical supplies for both deliveries on the ground
        // beside the worker's standing point.
        foreach ((string item, int quantity, float side) in new[] { ("Stone", 3, 1f), ("Flint", 2, -1f) })
        {
            Vector3 point = AutonomousHousing.Ground(standingPoint + Vector3.back * 1.5f + Vector3.right * side * 0.5f);
            ItemDrop supplies = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(item), point + Vector3.up * 0.2f, Quaternion.identity).GetComponent<ItemDrop>();
            supplies.m_itemData.m_stack = quantity;
            // Writing the stack into the ZDO keeps the quantity if the drop is unloaded and
            // rebuilt from network data.
            ItemDrop.SaveToZDO(supplies.m_itemData, supplies.GetComponent<ZNetView>().GetZDO());
        }
        player.transform.position = board.transform.position + Vector3.back;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        Physics.SyncTransforms();
        // The player carries the coins that fund both contract rewards.
        NativePropertyTransfer.Insert(player.GetInventory(), FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 5 }));
        // Native world drops save to an already-loaded zone's collection. The
        // runtime intentionally refuses to manufacture authority for an absent
        // zone, so fund two separately named live contracts here instead.
        SceneIndex.Clear();
        // Rewards 2 and 3 Coins come from the 5 Coins just given to the player.
        VillageRequest wanted = VillageRequestRuntime.Post(board, chest, "Stone", 3, "Coins", 2, "Delivery");
        VillageRequest tools = VillageRequestRuntime.Post(board, chest, "Flint", 2, "Coins", 3, "Delivery");
        yield return new WaitForSeconds(20f);

        // One real off-duty survey: no direct request acceptance methods are
        // called. Offers matching the remembered ledger are surfaced directly.
        bool surveyed = RemoteOffers.Capture(actor, true);
        RememberedOffers memory = RemoteOffers.Read(remote);
        // Survey and readiness lines are logged before the checks so a failure still leaves the
        // reasons in the report.
        File.AppendAllText(Report, "SURVEY " + surveyed + " jobs=" + string.Join(",", memory.Jobs.Select(j => j.Request))
            + " wanted=" + wanted.Id + "," + tools.Id
            + " home=" + remote.HouseholdId + " building=" + remote.BuildingHome + " order=" + remote.Order
            + " socialize=" + actor.Brain.CanSocialize + "\n");
        foreach (VillageRequest request in new[] { wanted, tools })
        {
            bool ok = RequestReadiness.CanAccept(actor, request, out string reason, RequestEmployment.Role(request.Item));
            File.AppendAllText(Report, "READINESS " + request.Item + " " + ok + " " + reason + "\n");
        }
        Check(surveyed && new[] { wanted.Id, tools.Id }.All(id => memory.Jobs.Any(j => j.Request == id)),
            "NPC remembers both actual funded board jobs and physically inspected supplies");
        // An empty RemoteJobState shows that the survey only remembered the jobs and took none on.
        Check(wanted.State == "Open" && tools.State == "Open" && remote.RemoteJobState == "",
            "No job is manually accepted before leaving");
        int width = chest.GetInventory().GetWidth();
        int height = chest.GetInventory().GetHeight();
        // The chest key and size are recorded now because the chest itself is unloaded once the
        // player moves away.
        string key = BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO());

        // Kinematically unload the NPC. Its remembered wallet and mandate must
        // drive a real night walk to the distant home; an on-duty daytime
        // return would not exercise autonomous work.
        remote.Order = "Stay";
        // 1800 units away is meant to take the NPC and the fixture out of loaded range, so any
        // later work has to happen unloaded.
        player.transform.position = homePos + new Vector3(1800f, 100f, 0f);
        player.GetComponent<Rigidbody>().position = player.transform.position;
        Physics.SyncTransforms();
        plugin.RefreshActors();
        yield return new WaitForSeconds(20f);
        // While ordered to Stay the unloaded NPC must leave both jobs Open; only the switch back
        // to Home below is meant to start the walk.
        Check(!plugin.Actors.ContainsKey(remote.Id) && wanted.State == "Open" && tools.State == "Open",
            "Unloaded off-duty NPC does not accept remembered work");
        remote.Order = "Home";
        plugin.Persist();

        // At most 420 real seconds are allowed; the loop ends early once both jobs complete, and
        // the check below decides pass or fail.
        float limit = Time.realtimeSinceStartup + 420f;
        while ((wanted.State != "Completed" || tools.State != "Completed") && Time.realtimeSinceStartup < limit)
        {
            File.AppendAllText(Report, "JOBS " + wanted.State + " " + tools.State + "\n");
            yield return new WaitForSeconds(5f);
        }
        Check(wanted.State == "Completed" && tools.State == "Completed" && wanted.Worker == remote.Id && tools.Worker == remote.Id
            && wanted.Paid == 2 && tools.Paid == 3 && wanted.Settled && tools.Settled,
            "NPC independently selects, finishes and renews two distant funded contracts");

        // Chest writes were native unloaded container operations. Validate the
        // loaded newly added physical item plus the authoritative snapshot.
        Inventory after = RemoteCottages.Container(BackgroundTimber.Resolve(key), width, height);
        Check(VillageRequestRuntime.Count(after, "Stone") == stone + 3 && VillageRequestRuntime.Count(after, "Flint") == flint + 2,
            "Actual native destination receives only the requested new supplies");
        Check(remote.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 5,
            "Actual reserved income is paid exactly once across renewed jobs");
        // The pack is rebuilt as a 4 by 3 inventory from the saved record, not from a live actor.
        Inventory pack = RemoteCottages.Inventory(remote.Pack, 4, 3);
        Check(VillageRequestRuntime.Count(pack, "Stone") == 4 && VillageRequestRuntime.Count(pack, "Flint") == 2
            && pack.GetAllItems().All(i => i.m_customData["remote.offers.owner"] == remote.Id),
            "Each new contract preserves all earlier private cargo instances");

        // These keys decide the branch at the next start: their presence sends the run into the
        // restart checks.
        player.m_customData["remote.offers.worker"] = remote.Id;
        player.m_customData["remote.offers.jobs"] = wanted.Id + "|" + tools.Id;
        plugin.Persist();
        // Both fixtures were written by completely complementary native
        // container operations.  Acknowledge them before restart; replaying
        // restored disk state onto already-finished operations is not valid.
        NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f);
        File.AppendAllText(Report, "REMOTE_OFFERS_NATIVE_PASSED\n");
        Application.Quit();
    }
}

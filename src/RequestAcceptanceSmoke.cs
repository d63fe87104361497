/*
 * Runs one scripted check of whether a village worker may accept a board request for ore. It
 * freezes every actor, snapshots the chosen resident, the inventories, the request list and the
 * positions, then builds a notice board, a chest, an ore marker and a tin rock near the resident's
 * home. It posts a funded request and changes one condition at a time (tool, ore kind, hunger,
 * home building, route, storage, durability), checking `RequestReadiness.CanAccept` or
 * `PlanRequest` after each change. It ends with a real acceptance and delivery. Each result is
 * appended to a report file, and the `finally` block puts the snapshots back whether the checks
 * pass or throw.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class RequestAcceptanceSmoke
{
    internal static System.Collections.IEnumerator Run()
    {
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        var player = Player.m_localPlayer;
        var report = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dynasties-request-acceptance-test.txt");
        File.WriteAllText(report, "Native request readiness.\n");
        // Records each actor's enabled, brain and kinematic flags before freezing, so `Restore`
        // can put back each actor's exact prior state rather than switching them all on.
        var frozen = plugin.Actors.Values.Select(a => (Actor: a, On: a.enabled, Thinks: a.Brain.enabled, Kinematic: a.GetComponent<Rigidbody>().isKinematic)).ToArray();
        // Freezes all actors and clears their targets, so only the test's own calls move the
        // selected resident or change requests.
        foreach (var actor in plugin.Actors.Values)
        { actor.enabled = false; actor.Brain.enabled = false; actor.Brain.ClearTarget(); actor.GetComponent<Rigidbody>().isKinematic = true; }
        // `Single` throws unless exactly one actor has this name, so the run stops before anything
        // is changed.
        var selected = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
        var person = selected.Person;
        // JSON copy of the resident, later deserialized in `Restore` so every public field can be
        // copied back.
        var before = Newtonsoft.Json.JsonConvert.SerializeObject(person);
        // Copies of the items, so later inventory changes cannot alter the snapshot that `restore`
        // re-adds.
        var beforePack = selected.Pack.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
        var beforePersonal = selected.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
        var beforePlayer = player.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
        var previousRequests = family.Requests.ToArray();
        var actorLocation = selected.transform.position;
        var playerLocation = player.transform.position;
        var previousPickup = player.m_autoPickupRange;
        var made = new List<GameObject>();
        // Writes PASS or FAIL to the report; on failure it throws, which skips the pass marker and
        // `Application.Quit` after `finally` has restored the world.
        static void Check(bool ok, string message, ref string report)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new System.Exception(message);
        }
        // Puts a point on the floor height found by `FindFloor`, 0.1 above it, keeping the point's
        // x and z.
        static Vector3 Reachable(Vector3 at)
        { ZoneSystem.instance.FindFloor(at, out var surface); return new Vector3(at.x, surface + .1f, at.z); }
        // Spawns a prefab on the floor, credits a piece's creator to the player (objects without
        // `Piece` are skipped by `?.`) and records it in `made` so `Restore` destroys it.
        static GameObject Make(string name, Vector3 at, Player player, ref List<GameObject> made)
        {
            var place = Reachable(at);
            var created = Object.Instantiate(ZNetScene.instance.GetPrefab(name), place, Quaternion.identity);
            created.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), default);
            made.Add(created);
            return created;
        }
        // Replaces an inventory's contents with the snapshot items.
        static void restore(Inventory inventory, ItemDrop.ItemData[] goods)
        { inventory.RemoveAll(); foreach (var good in goods) inventory.AddItem(good); }
        try
        {
            // A zero range keeps the player from picking up items lying nearby during the test.
            player.m_autoPickupRange = 0;
            // Clears the disqualifiers `CanAccept` tests (order must be "Home", `Works` on, no
            // recovery) and marks the resident fed today at full health, so only the later
            // deliberate changes cause refusals.
            person.Order = "Home"; person.Works = true; person.WorkPriority = "Stonecutter"; person.RecoverySeconds = 0; person.LastMealDay = person.LastReliefDay = plugin.WorldDays; person.HealthFraction = 1;
            // Empties the pack and strips tool and weapon gear, so the first check runs with no
            // pickaxe.
            var inventory = selected.Pack.GetInventory();
            inventory.RemoveAll();
            person.Gear.RemoveAll(g => g.Slot == "Tool" || g.Slot == "Weapon");
            selected.ApplyGear();
            family.Requests.Clear();
            // The household's own real village board, not a contrived request record, offers work.
            var loadedHome = Settlement.HomeFor(person);
            // The board is 5 units east of home and the chest 8; the resident stands 2 units north
            // of the board.
            var board = Make("Dynasties_NoticeBoard", loadedHome + Vector3.right * 5f, player, ref made).GetComponent<SettlementBoard>();
            var chest = Make("piece_chest_wood", loadedHome + Vector3.right * 8f, player, ref made).GetComponent<Container>();
            selected.transform.position = Reachable(loadedHome + Vector3.right * 5f + Vector3.forward * 2f);
            // The rigidbody position is set too and kept kinematic; `SyncTransforms` lets physics
            // queries see the moves at once.
            selected.GetComponent<Rigidbody>().position = selected.transform.position;
            selected.GetComponent<Rigidbody>().isKinematic = true;
            Physics.SyncTransforms();
            player.transform.position = board.transform.position + Vector3.back;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            player.SetGodMode(true);
            player.SetGhostMode(true);
            // The reward is funded from the requester's real possessions.
            player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 20 }));
            var ore = Make("Dynasties_OreMarker", loadedHome + Vector3.forward * 6f, player, ref made).GetComponent<MiningMarker>();
            // Reads `ZNetScene`'s non-public prefab table by reflection and takes the first ore
            // prefab that drops `TinOre`; `First` throws if none does.
            var namedPrefabs = (Dictionary<int, GameObject>)HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            var rockPrefab = namedPrefabs.Values.First(go => go && FamilyMining.Ore(go.transform) && FamilyMining.Drops(go.transform).m_drops.Any(d => d.m_item && d.m_item.name == "TinOre")).name;
            var sourceObject = Make(rockPrefab, loadedHome + Vector3.forward * 8f, player, ref made);
            var source = FamilyMining.Rock(sourceObject.transform) as MineRock5;
            // Support checking is switched off only when the rock is a `MineRock5`.
            if (source is not null) source.m_supportCheck = false;
            // One `TinOre` for 2 `Raspberry`, delivered to the new chest.
            var request = VillageRequestRuntime.Post(board, chest, "TinOre", 1, "Raspberry", 2, "Delivery", null);
            yield return new WaitForSeconds(2f);
            SceneIndex.Clear();
            // The escrow sum of 2 shows the reward was reserved while the request stayed open and
            // unassigned.
            Check(!selected.PlanRequest() && request.State == "Open" && request.Worker == "" && request.Escrow.Sum(i => i.Stack) == 2,
                "Worker without a usable pickaxe leaves the funded ore request open.", ref report);
            person.Wear("Tool", "PickaxeIron", 1);
            selected.ApplyGear();
            // Polls every half second for up to 45 seconds; if time runs out, the check that
            // follows fails.
            var deadline = Time.time + 45f;
            while (!RequestReadiness.CanAccept(selected, request, out _) && Time.time < deadline) yield return new WaitForSeconds(.5f);
            Check(RequestReadiness.CanAccept(selected, request, out var ready),
                "Appropriate native tool, marked tin source and complete delivery route permit acceptance: " + ready, ref report);
            player.transform.position = board.transform.position + Vector3.back;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            Physics.SyncTransforms();
            // A second request for `SilverOre` tests that the marked tin source is not accepted
            // for another ore; it is cancelled straight after.
            var silver = VillageRequestRuntime.Post(board, chest, "SilverOre", 1, "Raspberry", 2, "Delivery", null);
            Check(!RequestReadiness.CanAccept(selected, silver, out _) && silver.State == "Open",
                "A marked tin deposit cannot satisfy a silver request.", ref report);
            VillageRequestRuntime.Cancel(silver);
            // Ten days without a meal makes the resident hungry; the next line restores it.
            person.LastMealDay = plugin.WorldDays - 10;
            Check(!RequestReadiness.CanAccept(selected, request, out _) && request.State == "Open",
                "Hunger prevents accepting paid work.", ref report);
            person.LastMealDay = plugin.WorldDays;
            person.HomeProject = "readiness-fixture";
            Check(!selected.PlanRequest() && request.State == "Open",
                "An approved home builder cannot reserve paid work.", ref report);
            person.HomeProject = "";
            var chestLocation = chest.transform.position;
            // Lifting the chest 100 units makes the walking route to it incomplete; it is moved
            // back and physics resynced.
            chest.transform.position = chestLocation + Vector3.up * 100f;
            Physics.SyncTransforms();
            Check(!RequestReadiness.CanAccept(selected, request, out _) && request.State == "Open",
                "Incomplete walking route to delivery storage leaves work unclaimed.", ref report);
            chest.transform.position = chestLocation;
            Physics.SyncTransforms();
            while (chest.GetInventory().HaveEmptySlot()) chest.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Hammer", Stack = 1 }));
            Check(!RequestReadiness.CanAccept(selected, request, out _) && request.State == "Open",
                "Full delivery storage prevents reservation.", ref report);
            chest.GetInventory().RemoveAll();
            var pickaxe = FamilyMining.Pickaxe(selected);
            // Zero durability marks the pickaxe broken; the next check restores full durability
            // before the successful acceptance.
            pickaxe.m_durability = 0;
            Check(!RequestReadiness.CanAccept(selected, request, out _) && request.State == "Open",
                "A broken native pickaxe is not a usable contract tool.", ref report);
            pickaxe.m_durability = pickaxe.GetMaxDurability();
            // With every condition restored, planning must reserve the request for this resident
            // and switch the chore to `Mine`.
            Check(selected.PlanRequest() && request.State == "Accepted" && request.Worker == person.Id && selected.Chore == "Mine",
                "Suitable worker accepts and selects the exact marked ore source.", ref report);
            selected.transform.position = chest.transform.position + Vector3.back;
            selected.GetComponent<Rigidbody>().position = selected.transform.position;
            // Standing by the chest with one `TinOre`, delivery must return 1, settle the request
            // and pay exactly the 2 reserved berries.
            inventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "TinOre", Stack = 1 }));
            Check(VillageRequestRuntime.Deliver(selected, request, chest) == 1 && request.Settled && request.Paid == 2,
                "Validated worker still completes real native delivery and receives payment once.", ref report);
            selected.SavePack();
            family.Validate();
        }
        finally { Restore(); }
        // Only reached when every check passed and nothing threw.
        File.AppendAllText(report, "REQUEST_ACCEPTANCE_PASSED\n");
        Application.Quit();
        // Undoes the whole run: inventories, resident fields, positions, actor flags and the
        // request list; it then destroys spawned objects, clears cached scene and home data and
        // saves.
        void Restore()
        {
            restore(selected.Pack.GetInventory(), beforePack);
            restore(selected.PersonalInventory, beforePersonal);
            restore(player.GetInventory(), beforePlayer);
            var baseline = Newtonsoft.Json.JsonConvert.DeserializeObject<Person>(before)!;
            // Copies each public field from the deserialized baseline back onto the live `Person`
            // object, so existing references to it stay valid.
            foreach (var field in typeof(Person).GetFields()) field.SetValue(person, field.GetValue(baseline));
            selected.ApplyGear(); selected.SavePack(); selected.SavePersonal();
            selected.transform.position = actorLocation;
            selected.GetComponent<Rigidbody>().position = actorLocation;
            player.transform.position = playerLocation;
            player.GetComponent<Rigidbody>().position = playerLocation;
            player.m_autoPickupRange = previousPickup;
            foreach (var (frozenActor, on, thinks, kinematic) in frozen)
            { frozenActor.enabled = on; frozenActor.Brain.enabled = thinks; frozenActor.GetComponent<Rigidbody>().isKinematic = kinematic; }
            // Replaces the test requests with the list saved at the start.
            family.Requests.Clear(); family.Requests.AddRange(previousRequests);
            // The Unity truth test skips objects that were already destroyed.
            foreach (var created in made) if (created) ZNetScene.instance.Destroy(created);
            SceneIndex.Clear(); FamilyHome.Forget(); plugin.Persist();
        }
    }
}

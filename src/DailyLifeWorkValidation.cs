/*
 * Runs an in-game acceptance check, as a coroutine, on an existing accepted delivery contract in a
 * copied save. It records snapshots through the supplied callback and throws
 * InvalidOperationException when any expectation fails. First it pauses every member and confirms
 * nothing advances. Then it fills the delivery chest's empty cells with single Coins borrowed from
 * another member, resumes the worker, and confirms no cargo is used while storage is full. After
 * the Coins are returned it waits for the ordinary delivery to settle exactly once and, unless the
 * delivery-only argument is given, tests obstruction recovery; the finally block undoes every
 * temporary change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class DailyLifeWorkValidation
{
    /// <summary>
    /// Flattens a vector into an anonymous object with x, y and z members for the recorded
    /// snapshots.
    /// </summary>
    private static object Point(Vector3 p) => new { x = p.x, y = p.y, z = p.z };
    /// <summary>
    /// Builds one diagnostic snapshot of how the worker would reach the chest: a fresh humanoid
    /// path, the body's velocity, and every collider on the sight line from the worker to the
    /// chest.
    /// </summary>
    private static object Route(FamilyActor actor, Container chest)
    {
        var points = new List<Vector3>();
        // Targets the worker's current chore point when it has one; otherwise it uses the chest's
        // approach point as seen from the worker's position.
        var goal = actor.ChorePoint ?? FamilyHome.ContainerPoint(chest, actor.transform.position);
        bool found = Pathfinding.instance.GetPath(actor.transform.position, goal, points, Pathfinding.AgentType.Humanoid, true, true);
        // The sight line runs from 0.8 m above the worker to 0.6 m above the chest, and RaycastAll
        // is limited to exactly that segment's length.
        Vector3 eye = actor.transform.position + Vector3.up * .8f;
        Vector3 toChest = chest.transform.position + Vector3.up * .6f - eye;
        return new
        {
            found,
            waypoints = points.Select(Point).ToArray(),
            velocity = Point(actor.GetComponent<Rigidbody>().linearVelocity),
            id = actor.CrowdBlockerId,
            chestInstance = chest.GetInstanceID(),
            line = Physics.RaycastAll(eye, toChest.normalized, toChest.magnitude, LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore).Select(h => new
            {
                collider = h.collider.name,
                parent = h.collider.transform.parent?.name,
                chest = h.collider.GetComponentInParent<Container>()?.GetInstanceID(),
                firstHit = h.transform.IsChildOf(chest.transform),
                point = Point(h.point)
            }).ToArray(),
            gatePlan = actor.Brain.FireRouteHazards.Select(b => new { center = Point(b.center), size = Point(b.size) }).ToArray()
        };
    }
    /// <summary>
    /// Custom-data key stamped on borrowed filler Coins; its value is the per-run marker, so only
    /// this run's fillers match.
    /// </summary>
    private const string Tag = "dynasties.daily.capacity";
    internal static System.Collections.IEnumerator Run(Person[] members, Action<object> record)
    {
        // Refuses to run unless the save is an isolated copy, because the test moves real items
        // and coins.
        if (!RemovedContentMigration.IsolatedTest) throw new InvalidOperationException("Work acceptance requires copied saves");
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        var player = Player.m_localPlayer;
        // Picks the first accepted delivery whose worker is one of the given members; no contract
        // is created when none exists.
        var request = family.Requests.FirstOrDefault(q => q.State == "Accepted" && q.Task == "Delivery" && members.Any(p => p.Id == q.Worker));
        if (request == null) throw new InvalidOperationException("Work fixture requires the original outstanding delivery contract; no replacement debt or supplies created");
        var actor = plugin.Actors[request.Worker];
        var chest = VillageRequestRuntime.Chest(request);
        if (!chest || !actor.Pack) throw new InvalidOperationException("Original work chest and worker pack must be loaded");
        var stock = chest.GetInventory(); var pack = actor.Pack.GetInventory();
        int startingCoins = actor.PersonalCoins; var originalKey = request.Chest.Key;
        player.m_customData["daily.life.delivery.chest"] = originalKey;
        int startingDelivered = request.Delivered, startingPaid = request.Paid;
        int startingStock = VillageRequestRuntime.Count(stock, request.Item);
        // Cargo still owed, for example quantity 10 with 4 delivered gives 6, which the worker's
        // pack must already hold.
        int carried = request.Quantity - request.Delivered;
        // A single-item stack of the contract item, used only to ask how much room the chest has
        // for it.
        var item = FamilyGear.Build(new PackItem { Prefab = request.Item, Stack = 1 });
        if (VillageRequestRuntime.Count(pack, request.Item) < carried) throw new InvalidOperationException("Original delivery must retain its actual gathered cargo before capacity/resumption acceptance");

        // Existing player Coins are a reversible native filler. They
        // occupy genuine vacant chest cells without creating a contract,
        // payment, debt or saleable goods.
        var donor = members.First(p => p.Id != actor.Person.Id);
        var donorInventory = plugin.Actors[donor.Id].PersonalInventory;
        var inserted = new List<ItemDrop.ItemData>();
        string marker = Guid.NewGuid().ToString("N");
        // Matches only items carrying this run's marker, so Coins already in the chest are never
        // taken back.
        Func<ItemDrop.ItemData, bool> marked = i => i.m_customData.TryGetValue(Tag, out var value) && value == marker;
        // Baseline used by Release to prove that every borrowed coin came back.
        int playerCoins = VillageRequestRuntime.Count(donorInventory, "Coins");
        // Moves each marked filler back to the donor without its tag, then removes it from the
        // chest, and checks that the donor's Coin count matches the baseline. The finally block
        // calls it again; with no marked items left, that second call only repeats the count
        // check.
        void Release()
        {
            foreach (var borrowed in stock.GetAllItems().Where(marked).ToArray())
            {
                var returned = borrowed.Clone();
                returned.m_customData.Remove(Tag);
                // Insert must report the whole filler stack, one coin, as placed; otherwise the
                // coin would be lost.
                if (NativePropertyTransfer.Insert(donorInventory, returned) != borrowed.m_stack)
                    throw new InvalidOperationException("Could not return borrowed household capacity-fixture Coins");
                stock.RemoveItem(borrowed);
            }
            if (VillageRequestRuntime.Count(donorInventory, "Coins") != playerCoins)
                throw new InvalidOperationException("Borrowed native household Coins were not conserved");
        }

        var environment = EnvMan.instance;
        // Saves the environment's debug time settings so the finally block can restore them.
        bool beliefWasDebug = environment.m_debugTimeOfDay; float originalTime = environment.m_debugTime;
        GameObject obstruction = null; Rigidbody rigidbody = actor.GetComponent<Rigidbody>(); var originalConstraints = rigidbody.constraints;
        string originalOrder = actor.Person.Order;
        // Fixture chests may occupy exactly the same scene point as the historical worker chest.
        // Suspend only those incidental copies (restoring their prior active states and native
        // inventories) so the work AI meaningfully selects the original requisitioned contract.
        var incidental = SceneIndex.Get<Container>().Where(c => c && c != chest && c.gameObject.activeSelf && Vector3.Distance(c.transform.position, chest.transform.position) < .05F).ToArray();
        try
        {
            foreach (var incident in incidental)
            {
                record(new
                {
                    kind = "fixture-precondition",
                    why = "Temporarily suspend an exactly coincident historical fixture chest; preserve both native inventories and original delivery identity",
                    chest = Settlement.Key(chest), duplicate = Settlement.Key(incident), point = Point(incident.transform.position),
                    beforeItems = incident.GetInventory().GetAllItems().Select(i => new { item = FamilyGear.PrefabName(i), stack = i.m_stack }).ToArray()
                });
                incident.gameObject.SetActive(false);
            }
            // Forces midday through the debug time override and clears the private static night
            // flag by reflection, so night handling does not interfere with work.
            environment.m_debugTimeOfDay = true; environment.m_debugTime = .5F;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Taking every member off duty must freeze the contract; the check after the
            // five-second pause proves it.
            foreach (var member in members) member.Works = false; // Off duty must still pause this existing contract.
            record(new { kind = "work-setup", contract = request.Id, item = request.Item, quantity = request.Quantity,
                delivered = request.Delivered, paid = request.Paid, worker = actor.Person.Id,
                startPoint = Point(actor.transform.position), chestPoint = Point(chest.transform.position), startingCoins, playerCoins,
                why = "Existing funded contract and actual gathered cargo; temporary fillers are borrowed native household Coins, never generated goods" });
            // Record the ground beneath the delivery chest.
            record(new { kind = "delivery-geometry", ground = Physics.RaycastAll(chest.transform.position + Vector3.up * 50F, Vector3.down, 100F, LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).Select(h => new { collider = h.collider.name, point = Point(h.point) }).ToArray() });
            yield return new WaitForSecondsRealtime(5F);
            if (request.Delivered != startingDelivered || request.Paid != startingPaid)
                throw new InvalidOperationException("Off-duty work advanced or paid during the controlled pause");

            // Fill remaining genuine storage capacity with native, temporary Coins.
            int empty = stock.GetWidth() * stock.GetHeight() - stock.GetAllItems().Count;
            if (playerCoins < empty) throw new InvalidOperationException("Controlled full-storage fixture needs enough existing household Coins to occupy empty cells");
            // Walks every cell row by row and fills each unoccupied one with a one-coin stack.
            for (int y = 0; y < stock.GetHeight(); y++) for (int x = 0; x < stock.GetWidth(); x++)
            {
                if (stock.GetAllItems().Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) continue;
                // Each pass takes the first unreserved Coins stack of the donor, leaving
                // job-reserved Coins untouched.
                var donatedCoin = donorInventory.GetAllItems().First(i => FamilyGear.PrefabName(i) == "Coins" && !BoardJobs.Reserved(i));
                var borrowed = donatedCoin.Clone(); borrowed.m_stack = 1; borrowed.m_customData[Tag] = marker;
                // The clone is added straight into the chest's item list at the chosen cell,
                // bypassing normal placement.
                borrowed.m_gridPos = new Vector2i(x, y); stock.GetAllItems().Add(borrowed);
                // The direct list edit is followed by a reflective call to the inventory's private
                // Changed method.
                AccessTools.Method(typeof(Inventory), "Changed").Invoke(stock, new object[] { true, true });
                // Removes exactly one coin from the donor stack the clone was taken from.
                donorInventory.RemoveItem(donatedCoin, 1);
                inserted.Add(borrowed);
            }
            // The chest must now report zero room for the contract item before the worker is
            // resumed.
            if (FamilyWork.RoomFor(stock, item) != 0) throw new InvalidOperationException("Native delivery inventory did not become genuinely full");
            // Only the worker returns to duty; the other members stay off until the finally block.
            actor.Person.Works = true;
            record(new { kind = "work-capacity", why = "Resume ordinary AI while the native chest is full", fillers = inserted.Count, room = FamilyWork.RoomFor(stock, item) });
            // Observes for 20 real seconds with a snapshot every 5 seconds, about four records.
            float waitUntil = Time.realtimeSinceStartup + 20F;
            while (Time.realtimeSinceStartup < waitUntil)
            {
                record(new
                {
                    kind = "work-route", state = request.State, delivered = request.Delivered, paid = request.Paid,
                    blocker = request.Blocker, chore = actor.Chore, activity = actor.Activity, status = actor.WorkStatus,
                    position = Point(actor.transform.position), point = actor.ChorePoint.HasValue ? Point(actor.ChorePoint.Value) : null,
                    walk = FamilyHome.CanReachContainer(actor.transform.position, chest), room = FamilyWork.RoomFor(stock, item),
                    routeStatus = actor.Brain.FireRouteStatus, detour = actor.Brain.FireDetourPoint.HasValue ? Point(actor.Brain.FireDetourPoint.Value) : null,
                    travelProblem = actor.TravelProblem,
                    route = Route(actor, chest)
                });
                yield return new WaitForSecondsRealtime(5F);
            }
            // While the chest is full, delivered and paid must stay unchanged and the pack must
            // still hold all owed cargo.
            if (request.Delivered != startingDelivered || request.Paid != startingPaid || VillageRequestRuntime.Count(pack, request.Item) < carried)
                throw new InvalidOperationException("Full delivery storage consumed cargo, advanced work or paid prematurely");

            // Restore real physical capacity by removing only the borrowed native fillers; do not
            // fabricate cargo, and deliberately leave the original genuine delivery still outstanding.
            Release();
            // After release the chest must fit all carried cargo, or the resumed delivery could
            // not finish.
            if (FamilyWork.RoomFor(stock, item) < carried) throw new InvalidOperationException("Original delivery chest still lacks real capacity after removing borrowed fillers");
            record(new { kind = "acceptance", why = "Off-duty pause and full native chest retain original contract cargo/payment; existing player filler Coins returned exactly" });

            // Allows up to 180 real seconds for the ordinary AI to finish, snapshotting every 5
            // seconds.
            waitUntil = Time.realtimeSinceStartup + 180F;
            while (request.State != "Completed" && Time.realtimeSinceStartup < waitUntil)
            {
                record(new
                {
                    kind = "work-route", state = request.State, delivered = request.Delivered, paid = request.Paid,
                    blocker = request.Blocker, chore = actor.Chore, activity = actor.Activity, status = actor.WorkStatus,
                    position = Point(actor.transform.position), point = actor.ChorePoint.HasValue ? Point(actor.ChorePoint.Value) : null,
                    walk = FamilyHome.CanReachContainer(actor.transform.position, chest), room = FamilyWork.RoomFor(stock, item),
                    routeStatus = actor.Brain.FireRouteStatus, detour = actor.Brain.FireDetourPoint.HasValue ? Point(actor.Brain.FireDetourPoint.Value) : null,
                    travelProblem = actor.TravelProblem,
                    route = Route(actor, chest)
                });
                yield return new WaitForSecondsRealtime(5F);
            }
            // Checks exact settlement: for example, with reward 30, 10 already paid and 50
            // starting coins, paid must reach 30 and the worker must hold 70. The chest must also
            // gain exactly the carried cargo.
            if (request.State != "Completed" || !request.Settled || request.Paid != request.RewardQuantity || actor.PersonalCoins != startingCoins + request.Paid - startingPaid || VillageRequestRuntime.Count(stock, request.Item) != startingStock + carried)
                throw new InvalidOperationException("Ordinary delivery failed to resume, deposit real cargo and settle its exact funded reward");
            int settled = actor.PersonalCoins;
            // Runs the recovery routines three times; each must succeed, claim nothing more and
            // leave the worker's coins unchanged, which shows they are idempotent.
            for (int pass = 0; pass < 3; pass++)
                if (!BoardTransferRecovery.Recover() || !WageRecovery.Recover() || VillageRequestRuntime.Claim(request, actor.PersonalInventory) != 0 || actor.PersonalCoins != settled)
                    throw new InvalidOperationException("Repeated payment recovery changed settled delivery earnings");
            record(new { kind = "acceptance", why = "Ordinary AI resumes paused/capacity-blocked work, physically delivers gathered cargo and receives exact escrow once",
                request = request.Id, paid = request.Paid, coins = settled });

            // Delivery-only runs stop before the physical recovery fixture.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-daily-life-delivery-only")) yield break;

            // Find nearby walkable ground above the water level with a walking route to it,
            // probing in eight directions around the worker.
            Vector3? gap = null;
            // Probes up to eight directions, stopping at the first usable one.
            for (int probe = 0; probe < 8 && !gap.HasValue; probe++)
            {
                // Steps of 45 degrees give the eight compass directions, each probed 6 m from the
                // worker.
                var direction = Quaternion.Euler(0F, probe * 45F, 0F) * Vector3.forward;
                var candidates = Physics.RaycastAll(actor.transform.position + direction * 6F + Vector3.up * 500F, Vector3.down, 1000F,
                        LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)
                    .Where(h => h.normal.y > .7F && (h.collider.GetComponent<Heightmap>() || h.collider.GetComponentInParent<Piece>() is { } p && p.name.Contains("floor")))
                    .OrderByDescending(h => h.point.y).ToArray();
                // Uses the topmost hit only if it is more than 0.5 m above water level and
                // walkable from the worker.
                if (candidates.Length > 0 && candidates[0].point.y > ZoneSystem.instance.m_waterLevel + .5F && Cottage.WalkRoute(actor.transform.position, candidates[0].point))
                    gap = candidates[0].point + Vector3.up * .1F;
            }
            if (!gap.HasValue) throw new InvalidOperationException("Physical recovery fixture needs a genuine nearby onward walking route");
            // Moves the local player onto the chosen ground, setting both the transform and the
            // rigidbody.
            player.transform.position = gap.Value;
            player.GetComponent<Rigidbody>().position = gap.Value;
            // Sets the worker to follow and clears its social partner and timer.
            actor.Person.Order = "Follow"; actor.SocialUntil = 0F; actor.SocialPartner = null;
            actor.WakeFromBed();
            Vector3 before = actor.transform.position;
            // A temporary collider on the piece layer obstructs the worker; its own
            // recovery must then find nearby footing.
            obstruction = new GameObject("Temporary daily-life obstruction");
            obstruction.layer = LayerMask.NameToLayer("piece");
            // The box is centred 0.8 m up and 1.6 m tall, so it covers the worker from the feet to
            // 1.6 m.
            obstruction.transform.position = before + Vector3.up * .8F;
            obstruction.AddComponent<BoxCollider>().size = new Vector3(1.2F, 1.6F, 1.2F);
            // Freezing all position axes keeps the physics simulation from moving the body, so
            // measured movement comes from code that sets the position.
            rigidbody.constraints = originalConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
            // SyncTransforms makes the new collider visible to physics queries straight away.
            Physics.SyncTransforms(); waitUntil = Time.realtimeSinceStartup + 45F;
            // Polls once a second until the worker has moved at least 0.5 m or 45 seconds pass.
            while (Vector3.Distance(before, actor.transform.position) < .5F && Time.realtimeSinceStartup < waitUntil)
                yield return new WaitForSecondsRealtime(1F);
            float travelled = Vector3.Distance(before, actor.transform.position);
            // Recovery must move the worker between 0.5 and 4 m and leave a walking route to the
            // probed ground.
            if (travelled < .5F || travelled > 4F || !Cottage.WalkRoute(actor.transform.position, gap.Value))
                throw new InvalidOperationException("Ordinary AI did not recover onto bounded safe nearby footing with an onward path");
            record(new { kind = "acceptance", why = "Ordinary AI detected a real physical obstruction and recovered within four metres onto safe walkable ground", metres = travelled });
            // Enlarges the box to a 12 m cube centred 1 m above the worker, so every nearby
            // landing lies inside solid geometry.
            obstruction.transform.position = actor.transform.position + Vector3.up; obstruction.GetComponent<BoxCollider>().size = Vector3.one * 12F;
            Physics.SyncTransforms();
            // In that enclosure no recovery point may be found.
            if (actor.FindRecoveryPoint(gap.Value, out _)) throw new InvalidOperationException("Physical recovery admitted a landing inside a solid enclosure");
            record(new { kind = "acceptance", why = "Native enclosure with no safe landing is rejected" });
            gap = null; before = default;
        }
        finally
        {
            // Reactivates the suspended chests, skipping any destroyed in the meantime, before the
            // other restorations.
            foreach (var incident in incidental)
                if (incident) incident.gameObject.SetActive(true);
            if (obstruction) UnityEngine.Object.Destroy(obstruction);
            rigidbody.constraints = originalConstraints; actor.Person.Order = originalOrder;
            // Returns any remaining borrowed Coins and puts every member back on duty.
            Release(); foreach (var member in members) member.Works = true;
            environment.m_debugTimeOfDay = beliefWasDebug; environment.m_debugTime = originalTime;
        }
    }
}

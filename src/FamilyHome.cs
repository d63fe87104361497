/*
 * Finds and uses the furniture around a home point: beds, chests, fireplaces, chairs and doors.
 * Most query methods first call Scan, which refills three shared static arrays from SceneIndex
 * with the pieces within Radius of the given home. Those arrays therefore describe only the home
 * of the latest call. A claimed bed is remembered as a position stored on the Person. Chests must
 * pass IsHouseholdChest. Approach points beside beds and chests are cached for two seconds per
 * instance and per 4-unit grid cell of the traveller, and eating, refuelling and door opening
 * change inventories or world objects directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor {

internal static class FamilyHome {
    /// <summary>
    /// Largest straight-line distance, in world units, at which CanReachContainer will accept a
    /// chest.
    /// </summary>
    internal const float ContainerReach = 3f;
    /// <summary>
    /// Rebuilds the claimed bed position from the three stored coordinates; it only means something
    /// while HasBed is true.
    /// </summary>
    internal static Vector3 BedSpot(this Person p) => new(p.BedX, p.BedY, p.BedZ);

    /// <summary>
    /// Tells SceneIndex to forget its lists for the three piece types and empties the local arrays,
    /// so the next Scan rebuilds from whatever SceneIndex then supplies.
    /// </summary>
    internal static void Forget() {
        SceneIndex.Forget<Bed>();
        SceneIndex.Forget<Container>();
        SceneIndex.Forget<Fireplace>();
        _beds = Array.Empty<Bed>();
        _chests = Array.Empty<Container>();
        _fires = Array.Empty<Fireplace>();
    }

    /// <summary>
    /// Results of the most recent Scan. Every later Scan overwrites them, so a caller that holds
    /// them across another query sees that query's home instead.
    /// </summary>
    private static Bed[] _beds = Array.Empty<Bed>();
    private static Container[] _chests = Array.Empty<Container>();
    private static Fireplace[] _fires = Array.Empty<Fireplace>();

    /// <summary>
    /// A piece is kept when it still exists, VillagePieceAccess allows it, and it lies within
    /// radius inclusive; with radius 12, a chest 12.0 away is kept and one 12.1 away is not. Chests
    /// must also be household chests that Settlement allows for this home.
    /// </summary>
    private static void Scan(Vector3 home, float radius) {
        bool Near(Component c) => c && VillagePieceAccess.Allows(c) && Vector3.Distance(c.transform.position, home) <= radius;
        _beds = SceneIndex.Get<Bed>().Where(Near).ToArray();
        _chests = SceneIndex.Get<Container>().Where(c => Near(c) && IsHouseholdChest(c)
                                                         && Settlement.ChestAllowed(c, home)).ToArray();
        _fires = SceneIndex.Get<Fireplace>().Where(Near).ToArray();
    }

    // Family may use only what Valheim itself reports reachable as a Public chest.
    internal static bool IsHouseholdChest(Container chest, bool explicitUse = false) {
        // Rejects at once when there is no local player, or when the chest is a settlement board,
        // belongs to a family actor, or sits under a tombstone, ship or cart.
        if (!chest || !Player.m_localPlayer
            || chest.GetComponent<SettlementBoard>()
            || chest.GetComponent<FamilyActor>() || chest.GetComponentInParent<TombStone>()
            || chest.GetComponentInParent<Ship>() || chest.GetComponentInParent<Vagon>())
            return false;

        Piece piece = chest.GetComponent<Piece>();
        ZNetView netView = chest.GetComponent<ZNetView>();
        CottagePlot plot = chest.GetComponent<CottagePlot>();
        // Only an unfinished cottage plot is rejected here; a chest without a CottagePlot does not
        // match the pattern and passes.
        if (plot is { Completed: false }) return false;
        // The piece must be allowed, placed by a player and have a valid network view owned by
        // this client; a chest in use or without an inventory is also refused.
        if (!piece || !VillagePieceAccess.Allows(piece)
            || !piece.IsPlacedByPlayer() || !netView || !netView.IsValid() || !netView.IsOwner()
            || chest.IsInUse() || chest.GetInventory() == null) return false;
        // Chests that check ward stones are refused when the ward access test fails at their
        // position with zero radius.
        if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
            return false;
        // Only Public chests qualify. A chest that PlayerHomeStorage marks private is still
        // accepted when explicitUse is true.
        return chest.m_privacy == Container.PrivacySetting.Public
            && (explicitUse || !PlayerHomeStorage.Private(chest));
    }

    /// <summary>
    /// Uses the configured HomeRadius, raised to at least 12 while the family has a longhouse:
    /// HomeRadius 8 with a longhouse gives 12, and HomeRadius 20 stays 20.
    /// </summary>
    private static float Radius => Mathf.Max(DynastyPlugin.Instance.HomeRadius.Value,
        DynastyPlugin.Instance.Family?.Longhouse != null ? 12f : 0f);

    internal static bool CanSleep(Bed bed) {
        if (!bed) return false;
        // A bed is sleepable only when its spawn point is under a roof with coverage of at least
        // 0.8 and the bed itself stands inside a Heat effect area.
        Cover.GetCoverForPoint(bed.GetSpawnPoint(), out float coverage, out bool underRoof);
        return underRoof && coverage >= 0.8f
            && EffectArea.IsPointInsideArea(bed.transform.position, EffectArea.Type.Heat);
    }

    internal static bool CanReachBed(Vector3 from, Bed bed) {
        // Beyond 2.1 units the bed is unreachable. Closer, a ray from 0.8 above the point toward
        // 0.6 above the bed must meet nothing except parts of the bed, characters or dropped
        // items; trigger colliders are ignored.
        if (Vector3.Distance(from, bed.transform.position) > 2.1f) return false;
        Vector3 start = from + Vector3.up * 0.8f;
        Vector3 target = bed.transform.position + Vector3.up * 0.6f;
        Vector3 dir = target - start;
        return !Physics.RaycastAll(start, dir.normalized, dir.magnitude,
                LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore)
            .Any(h => !h.transform.IsChildOf(bed.transform)
                && !h.collider.GetComponentInParent<Character>()
                && !h.collider.GetComponentInParent<ItemDrop>());
    }

    // Compute a standable side point around the bed, then require that the
    // traveller can walk to it.
    private static readonly Dictionary<(int bed, int x, int z), (float expires, Vector3? point)> BedApproaches
        = new();
    internal static Vector3? BedPoint(Bed bed, Vector3 traveller) {
        // The traveller is bucketed into a 4-unit cell. x 9.5 gives floor(2.375) = 2 and x -0.5
        // gives -1, so travellers in one cell share the cached answer, including a null one.
        var key = (bed.GetInstanceID(), Mathf.FloorToInt(traveller.x / 4f),
            Mathf.FloorToInt(traveller.z / 4f));
        if (BedApproaches.TryGetValue(key, out var cached) && cached.expires > Time.realtimeSinceStartup)
            return cached.point;
        // Past 128 entries the whole cache is dropped at once rather than trimmed.
        if (BedApproaches.Count > 128) BedApproaches.Clear();

        Vector3? result = null;
        // Tries 24 candidates: 8 directions 45 degrees apart, turned from the bed's forward, on
        // rings of 1.1, 1.5 and 1.9. For example, i = 10 uses ring 1.5 at 90 degrees.
        for (int i = 0; i < 24; ++i) {
            float distance = i < 8 ? 1.1f : i < 16 ? 1.5f : 1.9f;
            Vector3 candidate = bed.transform.position + Quaternion.Euler(0f, i % 8 * 45f, 0f)
                * bed.transform.forward * distance;
            // Accept only a supported standable floor: terrain or a floor piece.
            var hits = Physics.RaycastAll(candidate + Vector3.up * 0.6f, Vector3.down,
                    3f, LayerMask.GetMask("terrain", "piece", "static_solid"),
                    QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > 0.7f && (h.collider.GetComponent<Heightmap>()
                    || h.collider.GetComponentInParent<Piece>()?.name.Contains("floor") == true))
                .OrderBy(h => h.distance).ToArray();
            if (hits.Length == 0) continue;
            // Lifts the landing point 0.05 above the surface so later ray and capsule tests start
            // clear of it.
            candidate = hits[0].point + Vector3.up * 0.05f;
            if (UnsafeBedStandingPoint(candidate) || !CanReachBed(candidate, bed)) continue;
            // The standing space is a capsule of radius 0.25 from 0.35 to 1.5 above the point;
            // characters and dropped items do not make it occupied.
            bool free = !Physics.OverlapCapsule(candidate + Vector3.up * 0.35f,
                (candidate + Vector3.up * 1.5f), 0.25f,
                LayerMask.GetMask("piece", "static_solid", "Default"),
                QueryTriggerInteraction.Ignore)
                .Any(c => !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>());
            // The point is valid only when a walking route connects it to the traveller.
            if (!free || !Cottage.WalkRoute(traveller, candidate)) continue;
            result = candidate;
            break;
        }
        // Failures are cached too, so one traveller cell does not repeat all 24 probes for two
        // real-time seconds.
        BedApproaches[key] = (Time.realtimeSinceStartup + 2f, result);
        return result;
    }

    // A standing point inside an active burning area is unsafe.
    private static bool UnsafeBedStandingPoint(Vector3 at) {
        // Only active, enabled areas with the Burning flag are tested, using the bounds of their
        // enabled collider. The height test uses a 1.8-tall standing span, and the horizontal test
        // widens the bounds by 0.65 on x and z before CrowdSpacingRules decides.
        foreach (var instance in EffectArea.Instances)
            if (instance is EffectArea area && area && area.isActiveAndEnabled
                && (area.m_type & EffectArea.Type.Burning) != 0) {
                Collider collider = area.GetComponent<Collider>();
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                Bounds bounds = collider.bounds;
                Vector3 offset = bounds.center - at;
                if (CrowdSpacingRules.OverlapsHeight(at.y, 1.8f, bounds.min.y, bounds.max.y)
                    && CrowdSpacingRules.ContainsHazard(offset.x, offset.z, bounds.extents.x + 0.65f,
                        bounds.extents.z + 0.65f)) return true;
            }
        return false;
    }

    // A person keeps the bed already claimed; otherwise they take the bed
    // nearest home that no one else has claimed.
    internal static Bed ClaimBed(Person person, Vector3 home, FamilyState family) {
        // Village residents sleep at their residence, full households in the longhouse.
        if (family.Longhouse != null || person.IndependentVillage != "") return Settlement.BedFor(person);
        Scan(home, Radius);
        if (_beds.Length == 0) return null;
        // A stored claim is honoured only if some scanned bed lies within 1.5 of the stored spot.
        // If that bed moved further or is out of range, a new claim follows.
        var existing = person.HasBed
            ? _beds.FirstOrDefault(b => Vector3.Distance(b.transform.position, person.BedSpot()) < 1.5f)
            : null;
        if (existing) return existing;
        // A bed counts as taken when it lies within 1.5 m of another person's claimed spot.
        var claimed = family.People.Where(p => p.Alive && p.HasBed && p.Id != person.Id)
            .Select(p => p.BedSpot()).ToArray();
        // Takes the unclaimed bed nearest home. With beds at 3 and 5 from home, and another
        // person's spot 0.4 from the first, the second bed is chosen.
        Bed bed = _beds.Where(b => !claimed.Any(c => Vector3.Distance(c, b.transform.position) < 1.5f))
                       .OrderBy(b => Vector3.Distance(b.transform.position, home)).FirstOrDefault();
        // With no free bed, any old claim is cleared, so BedSpot is no longer relied on.
        if (!bed) { person.HasBed = false; return null; }
        Vector3 p = bed.transform.position;
        // Records the bed's position so later calls find it again through BedSpot.
        person.HasBed = true; person.BedX = p.x; person.BedY = p.y; person.BedZ = p.z;
        return bed;
    }

    // The first household chest holding food the actor may eat.
    internal static Container Pantry(Vector3 home, FamilyActor actor = null) {
        Scan(home, Radius);
        // Returns the first match in scan order, not the nearest. Without an actor, any item with
        // food value counts. With an actor, the chest must be its own and hold an allowed item
        // with edible surplus, and the Meal chore must be permitted there.
        return _chests.FirstOrDefault(c => {
            if (actor != null && !ResidentDepartures.OwnContainer(actor, c)) return false;
            if (!IsHouseholdChest(c) || c.GetInventory() == null) return false;
            var items = c.GetInventory().GetAllItems();
            bool food = actor == null
                ? items.Any(i => i != null && i.m_shared.m_food > 0f)
                : items.Any(i => i != null && FamilyMeals.Allowed(actor.Person, i)
                    && FamilyFarming.EdibleSurplus(actor.Person, c.GetInventory(), i) > 0);
            if (!food) return false;
            return actor == null || actor.CanTryChore("Meal", c);
        });
    }

    internal static Fireplace HungryFire(Vector3 home, FamilyActor actor = null) {
        Scan(home, Radius);
        // Fires are visited nearest to home first, and the first one that passes every check is
        // returned.
        foreach (var fire in _fires.OrderBy(f => (f.transform.position - home).sqrMagnitude)) {
            if (!fire || !fire.m_fuelItem) continue;
            if (actor != null && !actor.CanTryChore("Fire", fire)) continue;
            var zNetView = fire.GetComponent<ZNetView>();
            if (!zNetView || !zNetView.IsValid()) continue;
            // A fire tagged with a cottage plot id is skipped while that plot is unfinished; an
            // empty tag means it belongs to no plot.
            string project = zNetView.GetZDO().GetString("dynasties.cottage.plot");
            if (project != "" && SceneIndex.Get<CottagePlot>().Any(p => p && p.Id == project && !p.Completed)) continue;
            // Skips fires holding more than half their capacity: with m_maxFuel 10, fuel 5 still
            // qualifies and 5.5 does not.
            if (zNetView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > fire.m_maxFuel * 0.5f) continue;
            // Fuel must come from a chest, the actor's pack, or, for wood, a stockpile.
            if (FuelChest(fire, home, actor) == null
                && (actor == null
                    || actor.Pack?.GetInventory().HaveItem(fire.m_fuelItem.m_itemData.m_shared.m_name) != true
                    && !(fire.m_fuelItem.name == "Wood" && FamilyStockpile.FuelSource(actor) != null)))
                continue;
            return fire;
        }
        return null;
    }

    internal static Container NearestChest(Vector3 home, Vector3 from, FamilyActor carrier = null) {
        // With a carrier, the answer is the nearest chest among that carrier's planned delivery
        // targets. No scan or household check happens on this path.
        if (carrier != null)
            // A carrier stores only into chests planned for its own loads.
            return DeliveryPlan.Build(carrier).Loads
                .Where(l => l.Actor == carrier && l.Target is Container)
                .Select(l => (Container)l.Target)
                .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
        Scan(home, Radius);
        return _chests.Where(c => IsHouseholdChest(c) && c.GetInventory() != null)
            .Where(c => carrier == null || (carrier.CanTryChore("Store", c)
                && FamilyWork.CanStock(carrier, c)))
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter the shared scan array.
    /// </summary>
    internal static Container[] AccessibleChests(Vector3 home) {
        Scan(home, Radius);
        return _chests.ToArray();
    }

    /// <summary>
    /// Adds up the room every allowed household chest has for this item; it is 0 when no chest
    /// qualifies.
    /// </summary>
    internal static int StorageRoom(Vector3 home, ItemDrop.ItemData item) {
        Scan(home, Radius);
        return _chests.Where(c => IsHouseholdChest(c) && Settlement.ChestAllowed(c, home))
            .Sum(c => FamilyWork.RoomFor(c.GetInventory(), item));
    }

    /// <summary>
    /// Matches by the item's drop prefab name rather than its display name.
    /// </summary>
    internal static Container ChestHolding(Vector3 home, string prefabName) {
        Scan(home, Radius);
        return _chests.FirstOrDefault(c => IsHouseholdChest(c) && c.GetInventory() != null
            && c.GetInventory().GetAllItems().Any(i => i != null && i.m_dropPrefab != null
                && i.m_dropPrefab.name == prefabName));
    }

    /// <summary>
    /// Matches fuel by the shared item name through HaveItem. With an actor, the chest must be its
    /// own, fetching must be allowed, and the actor must have room to carry at least one unit.
    /// </summary>
    internal static Container FuelChest(Fireplace fire, Vector3 home, FamilyActor actor = null) {
        Scan(home, Radius);
        string wanted = fire.m_fuelItem.m_itemData.m_shared.m_name;
        return _chests.FirstOrDefault(c => {
            if (actor != null && !ResidentDepartures.OwnContainer(actor, c)) return false;
            if (!IsHouseholdChest(c) || c.GetInventory() == null
                || !c.GetInventory().HaveItem(wanted)) return false;
            return actor == null || (actor.CanTryChore("FetchSupplies", c)
                && FamilyWork.CarryRoom(actor, fire.m_fuelItem.m_itemData) > 0);
        });
    }

    internal static bool CanReachContainer(Vector3 at, Container chest) {
        // Same line-of-sight test as CanReachBed, but with the 3-unit ContainerReach limit and the
        // chest as the exempt object.
        if (!chest || Vector3.Distance(at, chest.transform.position) > ContainerReach) return false;
        Vector3 start = at + Vector3.up * 0.8f;
        Vector3 target = chest.transform.position + Vector3.up * 0.6f;
        Vector3 dir = target - start;
        return !Physics.RaycastAll(start, dir.normalized, dir.magnitude,
                LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore)
            .Any(h => !h.transform.IsChildOf(chest.transform)
                && !h.collider.GetComponentInParent<Character>()
                && !h.collider.GetComponentInParent<ItemDrop>());
    }

    // A standable, reachable point beside the chest that the traveller can
    // path to; the chest's own position when none is found.
    private static readonly Dictionary<(int instanceId, int x, int z), (float expires, Vector3 point)>
        ContainerApproaches = new();
    internal static Vector3 ContainerPoint(Container chest, Vector3? traveller = null) {
        // Without a traveller both cell coordinates are int.MinValue, so every traveller-less
        // request for one chest shares a single cache entry.
        var key = (chest.GetInstanceID(), traveller.HasValue
            ? Mathf.FloorToInt(traveller.Value.x / 4f) : int.MinValue,
            traveller.HasValue ? Mathf.FloorToInt(traveller.Value.z / 4f) : int.MinValue);
        if (ContainerApproaches.TryGetValue(key, out var cached) && cached.expires > Time.realtimeSinceStartup)
            return cached.point;
        if (ContainerApproaches.Count > 128) ContainerApproaches.Clear();
        Vector3 center = chest.transform.position;
        // Falls back to the chest's own position when no candidate passes.
        Vector3 result = center;
        for (int i = 0; i < 24; ++i) {
            // Rings of 1.2, 1.6 and 1.9, with 8 directions each, as in BedPoint.
            float distance = i < 8 ? 1.2f : i < 16 ? 1.6f : 1.9f;
            Vector3 candidate = center + Quaternion.Euler(0f, i % 8 * 45f, 0f)
                * chest.transform.forward * distance;
            var hits = Physics.RaycastAll(candidate + Vector3.up * 0.5f, Vector3.down, 3f,
                    LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > 0.7f && (h.collider.GetComponent<Heightmap>()
                    || h.collider.GetComponentInParent<Piece>()?.name.Contains("floor") == true))
                .OrderBy(h => h.distance).ToArray();
            if (hits.Length == 0) continue;
            candidate = hits[0].point + Vector3.up * 0.05f;
            if (!CanReachContainer(candidate, chest)) continue;
            bool free = !Physics.OverlapCapsule(candidate + Vector3.up * 0.35f,
                (candidate + Vector3.up * 1.5f), 0.25f,
                LayerMask.GetMask("piece", "static_solid", "Default"),
                QueryTriggerInteraction.Ignore)
                .Any(c => !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>());
            if (!free) continue;
            var corners = new List<Vector3>();
            // Paths from the traveller, or from 3 units in front of the chest when there is none.
            // A path counts only if one is found, it has corners, and its last corner lies within
            // 0.5 of the candidate.
            if (!Pathfinding.instance.GetPath(traveller ?? candidate + chest.transform.forward * 3f,
                candidate, corners, Pathfinding.AgentType.Humanoid, true, true, false)
                || corners.Count == 0 || Vector3.Distance(corners[^1], candidate) > 0.5f) continue;
            result = candidate;
            break;
        }
        ContainerApproaches[key] = (Time.realtimeSinceStartup + 2f, result);
        return result;
    }

    // Takes one meal from the pantry into the actor's pack, or eats it on the
    // spot when it cannot be carried.
    internal static bool Eat(FamilyActor actor, Container pantry) {
        // Only an owned household chest of the person's home or the family home may feed them.
        Inventory inventory = ResidentDepartures.OwnContainer(actor, pantry) && IsHouseholdChest(pantry)
            && (Settlement.ChestAllowed(pantry, Settlement.HomeFor(actor.Person))
                || Settlement.ChestAllowed(pantry, DynastyPlugin.Instance.Home))
            ? pantry.GetInventory() : null;
        // The chest inventory is used only when the chest is the actor's own, is a household
        // chest, and is allowed for the person's home or the family home; otherwise no meal is
        // selected and the call returns false.
        ItemDrop.ItemData meal = inventory == null ? null : FamilyMeals.Select(actor.Person, inventory);
        if (meal == null) return false;
        // A one-item clone is offered to the pack, so exactly one unit moves.
        var taken = meal.Clone();
        taken.m_stack = 1;
        Inventory pack = actor.Pack?.GetInventory();
        // The pack must accept the item and gathering must begin. If AddItem still fails,
        // EndGathering is called before falling back to eating.
        if (pack != null && pack.CanAddItem(taken) && actor.BeginGathering(true, true)) {
            if (pack.AddItem(taken)) {
                // The unit leaves the chest only after the pack has accepted it.
                inventory.RemoveOneItem(meal);
                actor.SavePack();
                DynastyPlugin.Instance.Persist();
                return true;
            }
            actor.EndGathering();
        }
        // When the meal cannot be carried, it is eaten right away.
        Consume(actor, inventory, meal);
        DynastyPlugin.Instance.Persist();
        return true;
    }

    // Eats a meal the actor already carries.
    internal static bool EatCarried(FamilyActor actor) {
        Inventory pack = actor.Pack?.GetInventory();
        // Returns false when there is no pack or FamilyMeals finds nothing suitable in it.
        ItemDrop.ItemData meal = pack == null ? null : FamilyMeals.Select(actor.Person, pack);
        if (meal == null) return false;
        Consume(actor, pack, meal);
        actor.SavePack();
        DynastyPlugin.Instance.Persist();
        return true;
    }

    /// <summary>
    /// Heals half the food value, capped at maximum: food 30 at 40 of 50 health gives 55, capped to
    /// 50. Errors from the effect are swallowed, so the meal day and message are still recorded.
    /// </summary>
    internal static void Consume(FamilyActor actor, Inventory inventory, ItemDrop.ItemData meal) {
        string name = Localization.instance.Localize(meal.m_shared.m_name);
        float food = meal.m_shared.m_food;
        inventory.RemoveOneItem(meal);
        Humanoid body = actor.Body;
        body.SetHealth(Mathf.Min(body.GetMaxHealth(), body.GetHealth() + food * 0.5f));
        try { body.m_consumeItemEffects?.Create(body.transform.position, body.transform.rotation); }
        catch { }
        actor.Person.LastMealDay = DynastyPlugin.Instance.WorldDays;
        DynastyPlugin.Instance.Say(actor.Person.Name + " eats " + name + ".");
    }

    /// <summary>
    /// Whole units of missing fuel, rounded down: capacity 10 holding 6.4 gives 3. It is never
    /// negative and is 0 without a valid network view.
    /// </summary>
    internal static int FuelNeeded(Fireplace fire) {
        ZNetView zNetView = fire.GetComponent<ZNetView>();
        return zNetView && zNetView.IsValid() ? Math.Max(0,
            Mathf.FloorToInt(fire.m_maxFuel - zNetView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f))) : 0;
    }

    /// <summary>
    /// Counts units whose prefab name matches, leaving out items reserved for board jobs.
    /// </summary>
    internal static int UnreservedCount(Inventory inventory, string prefab) =>
        inventory.GetAllItems().Where(item => FamilyGear.PrefabName(item) == prefab && !BoardJobs.Reserved(item))
            .Sum(item => item.m_stack);

    internal static bool Refuel(FamilyActor actor, Fireplace fire) {
        if (!fire || !fire.m_fuelItem) return false;
        string wanted = fire.m_fuelItem.name;
        Inventory pack = actor.Pack?.GetInventory();
        // Adds at most 5 per call: with 3 missing and 8 unreserved, add is 3.
        int add = Math.Min(5,
            Math.Min(FuelNeeded(fire), pack == null ? 0 : UnreservedCount(pack, wanted)));
        if (add <= 0 || pack == null) return false;

        // Remove exactly the unreserved fuel counted above.
        int remaining = add;
        // The matching items are copied to an array first, so removing stacks does not change the
        // sequence being looped over.
        foreach (var item in pack.GetAllItems().Where(item => FamilyGear.PrefabName(item) == wanted
                     && !BoardJobs.Reserved(item)).ToArray()) {
            int take = Math.Min(remaining, item.m_stack);
            pack.RemoveItem(item, take);
            remaining -= take;
            if (remaining == 0) break;
        }
        // Fuel is added to the fire only after every counted unit has been removed from the pack.
        if (remaining != 0) throw new InvalidOperationException(
            "Available household fuel changed before consumption");
        actor.SavePack();
        fire.AddFuel(add);
        DynastyPlugin.Instance.Say(actor.Person.Name + " feeds the fire.");
        return true;
    }

    /// <summary>
    /// Picks the chair nearest the point among chairs with a collider inside the sphere; distance
    /// is measured to the chair's own position, and null means none was found.
    /// </summary>
    internal static Chair SeatNear(Vector3 at, float radius) {
        Chair chosen = null;
        float best = float.MaxValue;
        foreach (var c in Physics.OverlapSphere(at, radius,
                     LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"))) {
            Chair chair = c.GetComponentInParent<Chair>();
            if (!chair) continue;
            float distance = Vector3.Distance(chair.transform.position, at);
            if (distance >= best) continue;
            chosen = chair;
            best = distance;
        }
        return chosen;
    }

    // True when the point just above the seat is under a roof.
    internal static bool UnderRoof(Component seat) {
        // Tests cover 0.5 above the seat; the coverage amount is discarded.
        Cover.GetCoverForPoint(seat.transform.position + Vector3.up * 0.5f,
            out _, out bool cover);
        return cover;
    }

    // Open a closed door just ahead of the actor the way a player would.
    internal static void OpenTheWay(FamilyActor actor) {
        Humanoid body = actor.Body;
        if (!body) return;
        // Probes a sphere of radius 1.2 centred 1.1 ahead of the actor and 0.8 up. Only doors
        // whose stored state is 0 are used, and only the first one found is opened.
        foreach (var hit in Physics.OverlapSphere(
                     actor.transform.position + Vector3.up * 0.8f
                     + actor.transform.forward * 1.1f, 1.2f,
                     LayerMask.GetMask("piece", "Default", "static_solid"))) {
            Door door = hit.GetComponentInParent<Door>();
            if (!door) continue;
            var netView = door.GetComponent<ZNetView>();
            if (!netView || !netView.IsValid() || netView.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) continue;
            // Keep the door animating even when it is not being rendered.
            var animator = door.GetComponentInChildren<Animator>();
            // The animator is also evaluated once with a zero time step before the interaction.
            if (animator) { animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.Update(0f); }
            // Interacts as the actor's body, with both extra interaction flags false.
            door.Interact(body, false, false);
            return;
        }
    }
}

}

/*
 * Local movement checks keep a resident from walking into other characters or burning areas. When
 * blocked, the resident steps aside or backs off. Work selection maps the resident's role and age
 * onto chores, items it accepts and tools it buys, and a lazily built personal inventory holds
 * bought goods. Household gatherings pick a standing spot near a home piece and walk, sit and time
 * out there. RespectPersonalSpace and PreventBodyPushing call RefreshCrowdPeople before
 * CrowdBlocker reads CrowdCells, and both act only on the instance with LocalAuthority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

public sealed partial class FamilyActor : MonoBehaviour
{
    /// <summary>
    /// Finds the nearest character that blocks a step of the given length in the given direction,
    /// or null. CrowdCells buckets characters by 4-unit grid cells, so the 5x5 cell scan around the
    /// current cell covers at least the 4-unit radius checked below. A character is ignored if it
    /// is this body, differs in height by more than 1.2, or is an actor that is asleep.
    /// </summary>
    private Character CrowdBlocker(Vector3 direction, float step)
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        Vector3 position = transform.position;
        int gridX = Mathf.FloorToInt(position.x / 4f);
        // For example, x = -0.5 floors to cell -1, not 0, so negative coordinates land in the same
        // cells that CrowdCells uses.
        int gridZ = Mathf.FloorToInt(position.z / 4f);
        for (int dx = -2; dx <= 2; dx++)
        for (int dz = -2; dz <= 2; dz++)
        {
            if (!CrowdCells.TryGetValue(new Vector2i(gridX + dx, gridZ + dz), out var found)) continue;
            foreach (Character character in found)
            {
            if (!character || ReferenceEquals(character, Body) || Mathf.Abs(character.transform.position.y - position.y) > 1.2f) continue;
            FamilyActor other = character.GetComponent<FamilyActor>();
            if (other is not null && other.Sleeping) continue;
            Vector3 offset = character.transform.position - position;
            // A squared distance of 16 is a 4-unit limit; a resident only reacts to bodies within
            // that range.
            if (offset.sqrMagnitude > 16f) continue;
            if (!CrowdSpacingRules.Blocks(offset.x, offset.z, direction.x, direction.z, PersonalClearance(character), step)) continue;
            // Among the characters that block, the closest by squared distance wins.
            if (offset.sqrMagnitude < bestDistance) { best = character; bestDistance = offset.sqrMagnitude; }
            }
        }
        return best;
    }

    /// <summary>
    /// Reports whether a step of the given length would enter any active Burning effect area whose
    /// collider bounds overlap this body's height band. It returns on the first area that blocks.
    /// </summary>
    internal bool BurningStep(Vector3 direction, float step)
    {
        Vector3 position = transform.position;
        // The body radius is held between 0.25 and 0.65, and 0.2 of margin is added: a radius of
        // 1.0 becomes 0.85, and a radius of 0.1 becomes 0.45.
        float radius = Mathf.Clamp(Body.GetRadius(), .25f, .65f) + .2f;
        foreach (IMonoUpdater updater in EffectArea.Instances)
        {
            EffectArea area = updater as EffectArea;
            if (!area || !area.isActiveAndEnabled || (area.m_type & EffectArea.Type.Burning) == 0) continue;
            Collider collider = area.GetComponent<Collider>();
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            Bounds bounds = collider.bounds;
            if (!CrowdSpacingRules.OverlapsHeight(position.y, Body.GetHeight(), bounds.min.y, bounds.max.y)) continue;
            Vector3 offset = bounds.center - position;
            // The collider's box is widened on each horizontal axis by that radius, so the test
            // treats the body as a point against a larger rectangle.
            if (CrowdSpacingRules.BlocksHazard(offset.x, offset.z, bounds.extents.x + radius, bounds.extents.z + radius, direction.x, direction.z, step)) return true;
        }
        return false;
    }

    /// <summary>
    /// Runs per physics step against the rigidbody's own motion, so the body does not slide or get
    /// carried into fire even when no move was requested.
    /// </summary>
    internal void PreventBodyPushing(float dt)
    {
        if (Person is not { Alive: true } || !LocalAuthority || !Body) return;
        RefreshCrowdPeople();
        // The crowd list is still refreshed during knockback, but knockback motion is never
        // cancelled here.
        if (Body.IsKnockedBack()) return;
        var body = GetComponent<Rigidbody>();
        if (!body || body.isKinematic) return;
        Vector3 allVelocity = body.linearVelocity;
        Vector3 velocity = new(allVelocity.x, 0f, allVelocity.z);
        // A squared speed of 0.001 is about 0.03 units per second; slower drift is not checked.
        if (velocity.sqrMagnitude <= .001f) return;
        if (!BurningStep(velocity, CrowdSpacingRules.FireLookahead(velocity.magnitude, dt))) return;
        // Only horizontal velocity is zeroed, so gravity and jumps keep their vertical speed.
        body.linearVelocity = new Vector3(0f, allVelocity.y, 0f);
        Activity = "Keeping clear of a lit fire";
    }

    /// <summary>
    /// Tests whether a one-unit sidestep is usable. It must have no crowd or fire blocker, no solid
    /// in a capsule from 0.5 to 1.4 above the feet, and walkable ground under the destination. That
    /// ground must have a slope normal y of at least 0.65, lie within 0.45 of the current height,
    /// and sit above water by 0.1. The spot must also allow private-area access and be reachable by
    /// a humanoid path.
    /// </summary>
    private bool SafeCrowdStep(Vector3 direction)
    {
        Vector3 start = transform.position;
        Vector3 destination = start + direction;
        if (CrowdBlocker(direction, 1f) || BurningStep(direction, 1f)) return false;
        int terrain = LayerMask.GetMask(new[] { "terrain", "piece", "static_solid", "Default" });
        float radius = Mathf.Clamp(Body.GetRadius(), .25f, .45f);
        if (Physics.CapsuleCast(start + Vector3.up * .5f, start + Vector3.up * 1.4f, radius, direction, 1f, terrain, QueryTriggerInteraction.Ignore)) return false;
        // The ray starts 0.6 above the destination and runs 1.2 down, so it finds ground from 0.6
        // above to 0.6 below the destination height.
        if (!Physics.Raycast(destination + Vector3.up * .6f, Vector3.down, out var hit, 1.2f, terrain, QueryTriggerInteraction.Ignore) || hit.normal.y < .65f || Mathf.Abs(hit.point.y - start.y) > .45f || hit.point.y < ZoneSystem.instance.m_waterLevel + .1f) return false;
        if (!PrivateArea.CheckAccess(hit.point, 0f, false, false)) return false;
        return Pathfinding.instance && Pathfinding.instance.HavePath(start, hit.point, Pathfinding.AgentType.Humanoid);
    }

    /// <summary>
    /// Filters a requested move. It returns the request unchanged when nothing blocks, a scaled
    /// sidestep when one is safe, or zero so the resident waits. The fire lookahead comes from the
    /// rigidbody's current speed over one fixed step.
    /// </summary>
    internal Vector3 RespectPersonalSpace(Vector3 requested)
    {
        if (requested.sqrMagnitude < .001f || Person is null || !LocalAuthority || !Body || !Body.IsOnGround() || Body.InDodge()) return requested;
        RefreshCrowdPeople();
        Vector3 dir = requested; dir.y = 0f; dir.Normalize();
        Character blocker = CrowdBlocker(dir, 1.2f);
        // The blocker's person Id is stored when it is a resident; otherwise its object name is
        // stored, or an empty string when nothing blocks.
        CrowdBlockerId = blocker ? blocker.GetComponent<FamilyActor>()?.Person.Id ?? blocker.name : "";
        bool fire = BurningStep(dir, CrowdSpacingRules.FireLookahead(GetComponent<Rigidbody>().linearVelocity.magnitude, Time.fixedDeltaTime));
        if (!blocker && !fire) return requested;
        Activity = fire ? "Keeping clear of a lit fire" : blocker is Player ? "Giving you room" : "Giving another resident room";
        // Each blocked frame extends the yield window to 0.4 seconds past now.
        CrowdYieldUntil = Time.time + .4f;
        // The sidestep choice is refreshed at most every 0.2 seconds, so the resident does not
        // flip sides every frame.
        if (Time.time >= _nextCrowdStep)
        {
            _nextCrowdStep = Time.time + .2f;
            _crowdStep = Vector3.zero;
            // This is horizontal and perpendicular to the move; for a move along +z it points
            // along +x. That side is tried first, then the other.
            Vector3 lateral = Vector3.Cross(Vector3.up, dir);
            if (SafeCrowdStep(lateral)) _crowdStep = lateral;
            else if (SafeCrowdStep(-lateral)) _crowdStep = -lateral;
            else
            {
                FamilyActor otherActor = blocker ? blocker.GetComponent<FamilyActor>() : null;
                // Backing away is allowed for fire or a player. For two residents, only the one
                // whose Id sorts ordinally higher backs off, so both do not retreat at once.
                if ((fire || blocker is Player || otherActor && string.CompareOrdinal(Person.Id, otherActor.Person.Id) > 0) && SafeCrowdStep(-dir)) _crowdStep = -dir;
            }
        }
        // The stored step is checked again each frame and used at 0.45 of its length; a zero step
        // or a newly blocked one yields no movement.
        if (_crowdStep.sqrMagnitude > .1f && !CrowdBlocker(_crowdStep, 1f) && !BurningStep(_crowdStep, 1f)) return _crowdStep * .45f;
        return Vector3.zero;
    }

    /// <summary>
    /// A working follower always counts as Stonecutter, and a child forager as Forage. A Hunt
    /// priority falls back to Forage when basic protection is missing and no village request is
    /// active.
    /// </summary>
    internal string EffectivePriority => WorkingFollower ? "Stonecutter" : HouseholdFoodRules.ChildForager(Person) ? "Forage" : Person.WorkPriority == "Hunt" && !FamilyEquipment.BasicProtection(this) && VillageRequestRuntime.Active(this) is null ? "Forage" : Person.WorkPriority;
    /// <summary>
    /// True only for a role other than General that appears in Priorities.
    /// </summary>
    internal bool DedicatedWork => EffectivePriority != "General" && Priorities.Contains(EffectivePriority);

    /// <summary>
    /// Gold miners take Coins before the collectible test. Otherwise non-collectibles are refused,
    /// and any collectible is taken away from home or without dedicated work. A child forager takes
    /// only wild food. Roles not listed in the switch accept everything.
    /// </summary>
    internal bool AcceptsWorkItem(ItemDrop.ItemData item)
    {
        if (EffectivePriority == "GoldMiner" && FamilyGear.PrefabName(item) == "Coins") return true;
        if (!FamilyWork.Collectible(item)) return false;
        if ((Person.Order != "Home" && !WorkingFollower) || !DedicatedWork) return true;
        string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        if (HouseholdFoodRules.ChildForager(Person)) return HouseholdFoodRules.WildFood(prefab);
        return EffectivePriority switch
        {
            "GoldMiner" => prefab == "Coins", "Stone" => prefab == "Stone", "Stonecutter" => prefab == "Stone" || FamilyMining.OreLoot(prefab), "Flint" => prefab == "Flint",
            "Wood" => prefab == "Wood", "Woodcutter" => prefab is "Wood" or "RoundLog" or "FineWood" or "Resin", "Farmer" => FamilyFarming.IsProduce(prefab),
            "Forage" => item.m_shared.m_food > 0f, "Hunt" => FamilyHunting.IsLoot(prefab), _ => true,
        };
    }

    /// <summary>
    /// The clone is given the prefab as its drop prefab because AcceptsWorkItem reads the prefab
    /// name from it; a prefab without ItemDrop is refused.
    /// </summary>
    internal bool AcceptsWorkPrefab(GameObject prefab)
    {
        var item = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
        if (item is null) return false;
        item.m_dropPrefab = prefab;
        return AcceptsWorkItem(item);
    }

    /// <summary>
    /// Explains why an assigned worker is idle, and an existing WorkStatus takes precedence. For
    /// Stone, Flint and Wood, a single built item of that kind tests pack room first, then delivery
    /// storage space, then whether pickups were seen but blocked.
    /// </summary>
    private string AssignedIdleReason(Vector3 home)
    {
        if (WorkStatus != "") return WorkStatus;
        string work = EffectivePriority;
        if (work is "Stone" or "Flint" or "Wood")
        {
            var gear = FamilyGear.Build(new GearSlot { Prefab = work });
            if (gear is not null && FamilyWork.CarryRoom(this, gear) == 0) return "Pack full - unload supplies";
            if (gear is not null && DeliveryPlan.Build(this).Space(this, gear) == 0) return work + " storage unavailable or reserved";
            if (_sawBlockedWork) return "Cannot reach nearby " + work.ToLowerInvariant() + " pickups - retrying later";
            return "No " + work.ToLowerInvariant() + " pickups within loaded work range";
        }
        return "No available work for " + work;
    }

    /// <summary>
    /// Keys the deferral by chore, target and position and suppresses it for 45 seconds.
    /// </summary>
    internal void DeferWoodcutting(Component target, string chore = "Chop")
    { _deferredChores[ChoreKey(chore, target, null, target.transform.position)] = Time.time + 45f; WorkStatus = "Tree resisted the axe; trying other work"; }
    internal void DeferMining(Component target, string chore = "Mine")
    { _deferredChores[ChoreKey(chore, target, null, target.transform.position)] = Time.time + 45f; WorkStatus = "Boulder resisted the pickaxe; trying other work"; }

    /// <summary>
    /// Tries to start a chore for the effective priority and returns false when none starts, often
    /// leaving a WorkStatus reason. Child foragers search at most 100 units from home.
    /// </summary>
    private bool TryPriorityWork(Vector3 home)
    {
        string priority = EffectivePriority;
        float range = HouseholdFoodRules.ChildForager(Person) ? Mathf.Min(100f, Plugin.WorkRange) : Plugin.WorkRange;
        if (priority == "General" || !Priorities.Contains(priority)) return false;
        if (priority == "GoldMiner")
        {
            if (Person.Age < 18f) { WorkStatus = "Only adults mine gold"; return false; }
            if (!HireRules.FamilyMember(Plugin.Family, Person)) { WorkStatus = "Gold mining for the treasury needs a funded Coins request"; return false; }
            Container treasury = WageTreasury.Chest;
            // While carrying Coins, a gold miner only delivers them. The treasury must be a
            // household chest with room for at least one stack, or the miner waits rather than
            // mining more.
            if (Pack && Pack.GetInventory().GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Coins"))
            {
                if (treasury && FamilyHome.IsHouseholdChest(treasury, true) && Pack.GetInventory().GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Coins" && NativePropertyTransfer.Room(treasury.GetInventory(), i) > 0) && TrySetChore("GoldDelivery", treasury)) return true;
                WorkStatus = "Gold awaits an accessible treasury"; return false;
            }
            var rock = GoldRock.Find(this);
            if (!rock || !TrySetChore("GoldMine", rock)) return false;
            ChorePoint = rock.WorkPoint(transform.position);
            return true;
        }
        if (priority == "Woodcutter")
        {
            if (Person.Age < 13f) { WorkStatus = "Too young for woodcutting"; return false; }
            Component tree = FamilyWoodcutting.Target(this);
            if (!tree || !TrySetChore("Chop", tree)) return false;
            ChorePoint = FamilyWoodcutting.WorkPoint(tree, transform.position);
            return true;
        }
        if (priority == "Stonecutter")
        {
            if (Person.Age < 13f) { WorkStatus = "Too young for stonecutting"; return false; }
            Collider rock = FamilyMining.Target(this);
            if (!rock || !TrySetChore("Mine", rock)) return false;
            ChorePoint = FamilyMining.WorkPoint(rock, transform.position);
            return true;
        }
        if (priority == "Hunt")
        {
            if (!FamilyHunting.Ready(this, null)) return false;
            var quarry = FamilyWork.Quarry(home, transform.position, this);
            if (!quarry) { WorkStatus = _sawBlockedWork ? "Cannot reach nearby boar or deer - retrying later" : "No wild boar or deer within loaded work range"; return false; }
            // Hunting sets prey and chore directly instead of going through TrySetChore, and
            // clears ChorePoint.
            Brain.Prey = quarry; ChorePoint = null; Chore = "Hunt";
            return true;
        }
        // Drops are sorted by distance to home. FirstOrDefault then runs the route check lazily,
        // only until the first reachable drop.
        var drop = SceneIndex.Get<ItemDrop>().Where(WorkAvailable).OrderBy(p => Vector3.Distance(p.transform.position, home)).FirstOrDefault(WorkReachable);
        if (drop && TrySetChore("Gather", drop)) return true;
        if (priority == "Forage" && Person.Age >= 13f)
        { var hive = FamilyHives.Ready(this); if (hive && TrySetChore("Honey", hive)) return true; }
        var pickable = SceneIndex.Get<Pickable>().Where(WorkAvailable).OrderBy(p => Vector3.Distance(p.transform.position, home)).FirstOrDefault(p => WorkReachable(p));
        return pickable && TrySetChore("Harvest", pickable);
        // A pickup or harvest is available when this worker takes its item, it lies within range of
        // home, the chore is not deferred and the load fits; reachability is the walking route.
        bool WorkAvailable(Component target) => target is ItemDrop d
            ? d && d.m_autoPickup && d.CanPickup(true) && AcceptsWorkItem(d.m_itemData) && Vector3.Distance(home, d.transform.position) <= range && CanTryChore("Gather", d) && FamilyWork.CanCarryMore(this, d)
            : target is Pickable p && p && !p.GetPicked() && AcceptsWorkPrefab(p.m_itemPrefab) && Vector3.Distance(home, p.transform.position) <= range && CanTryChore("Harvest", p) && FamilyWork.CanHarvest(this, p);
        // Reachability is measured as a walking route from the worker's current position, not from
        // home.
        bool WorkReachable(Component target) => Cottage.WalkRoute(transform.position, target.transform.position);
    }

    /// <summary>
    /// Built on first access as a 4x2 inventory from the saved entries. An entry that cannot be
    /// built or does not fit whole is kept in _unloadedPersonal instead of being lost.
    /// </summary>
    internal Inventory PersonalInventory
    {
        get
        {
            if (_personal is not null) return _personal;
            _personal = new Inventory("Personal possessions", null, 4, 2);
            foreach (var saved in Person.Personal)
            {
                var restored = FamilyGear.Build(saved);
                if (restored is null || NativePropertyTransfer.Room(_personal, restored) < restored.m_stack || NativePropertyTransfer.Insert(_personal, restored) != restored.m_stack) _unloadedPersonal.Add(saved);
            }
            return _personal;
        }
    }

    internal void SavePersonal()
    {
        if (_personal is null || Person is null) return;
        // Saved entries come from live items that have a drop prefab, followed by the entries that
        // never loaded, so a save keeps both.
        Person.Personal = _personal.GetAllItems().Where(i => i is not null && i.m_dropPrefab).Select(FamilyGear.SaveCargo).Concat(_unloadedPersonal).ToList();
    }

    /// <summary>
    /// Drops the cached personal inventory so the next access rebuilds it, then rewrites the pack
    /// from Person.Pack. It throws when a prefab is missing or a stack does not fully fit.
    /// </summary>
    internal void ReloadRemoteProperty()
    {
        _personal = null;
        _unloadedPersonal.Clear();
        _unloadedCargo.Clear();
        Inventory inv = Pack.GetInventory();
        inv.RemoveAll();
        foreach (PackItem saved in Person.Pack) { ItemDrop.ItemData restored = FamilyGear.Build(saved) ?? throw new InvalidOperationException("Remote pack prefab is missing"); if (NativePropertyTransfer.Insert(inv, restored) != restored.m_stack) throw new InvalidOperationException("Remote pack exceeds native capacity"); }
    }

    /// <summary>
    /// Total coin count across all Coins stacks in personal possessions.
    /// </summary>
    internal int PersonalCoins => PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins").Sum(i => i.m_stack);
    internal float PersonalWeight => Person is null ? 0f : PersonalInventory.GetTotalWeight();
    internal int UnloadedPersonalCount => _unloadedPersonal.Count;

    /// <summary>
    /// Buys a meal from the nearest actor within 4 units that sells one. This happens only in
    /// single-player, for an adult on the home island, when hungry, holding no meal and owning at
    /// least one coin.
    /// </summary>
    internal bool TryBuyPersonalMeal()
    {
        FamilyState state = Plugin.Family;
        if (state is null || !LocalAuthority || !Person.Alive || Plugin.Network.Networked || Person.Age < 18f || Person.Candidate || Person.ArrivalPending || Person.IslandId != "" || !Brain.CanSocialize || Recovering || state.PlayedSeconds < Person.NextFoodPurchase || !FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value) || FamilyMeals.Select(Person, PersonalInventory) is not null || PersonalCoins < 1) return false;
        // The 60 played-second cooldown is set before any trader is tried, so a failed attempt
        // also waits.
        Person.NextFoodPurchase = state.PlayedSeconds + 60d;
        foreach (FamilyActor trader in Plugin.Actors.Values.Where(a => a && a != this && Vector3.Distance(a.transform.position, transform.position) <= 4f).OrderBy(a => Vector3.Distance(a.transform.position, transform.position)))
            if (VillageBarter.BuyMeal(this, trader)) return true;
        return false;
    }

    /// <summary>
    /// Buys a missing tool for the worker's role or for a given village request. The tool kind
    /// follows from the request's task for service jobs, or else from the role: Woodcutter gives
    /// Axe, Stonecutter or GoldMiner gives Pickaxe, and Farmer gives Cultivator.
    /// </summary>
    internal bool TryBuyWorkTool(VillageRequest request = null)
    {
        FamilyState state = Plugin.Family;
        if (state is null || !LocalAuthority || !Person.Alive || Plugin.Network.Networked || Person.Age < 18f || Person.Candidate || Person.ArrivalPending || Person.IslandId != "" || Person.BuildingHome || !Person.Works || Person.Order != "Home" || !Brain.CanSocialize || Recovering || state.PlayedSeconds < Person.NextToolPurchase || FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) return false;
        // A request must still be listed, be Open and have a unique Id. The buyer must have no
        // home site and must not be an elder.
        if (request is not null && (!state.Requests.Contains(request) || request.State != "Open" || state.Requests.Any(other => !ReferenceEquals(other, request) && other.Id == request.Id) || Person.HomeSite is not null || IsElder)) return false;
        string priority = request is null ? EffectivePriority : RequestEmployment.Role(request.Item);
        string kind = request is not null && BoardJobRules.Service(request) ? request.Task == "Plant" ? "Cultivator" : (request.Task == "Repair" || request.Task == "Build") ? "Hammer" : "" : priority == "Woodcutter" ? "Axe" : priority is "Stonecutter" or "GoldMiner" ? "Pickaxe" : priority == "Farmer" ? "Cultivator" : "";
        if (kind == "" || VillageBarter.HasTool(this, kind, 0)) return false;
        // Only role-based purchases start the cooldown before trying traders; a success always
        // restarts it.
        if (request is null) Person.NextToolPurchase = state.PlayedSeconds + 60d;
        foreach (FamilyActor trader in Plugin.Actors.Values.Where(a => a && a != this && !a.Recovering).OrderBy(a => Vector3.Distance(transform.position, a.transform.position)))
            if (VillageBarter.BuyTool(this, trader, kind, null, request is null ? null : tool => RequestEmployment.CanAccept(this, request, out _, tool))) { Person.NextToolPurchase = state.PlayedSeconds + 60d; FamilyEquipment.EnsureTool(this, item => VillageBarter.ToolKind(item) == kind); return true; }
        return false;
    }

    /// <summary>
    /// Eats the best meal from personal possessions, then saves them and persists state so the
    /// eaten item is not restored.
    /// </summary>
    internal bool EatPersonalMeal()
    {
        if (Plugin.Network.Networked) return false;
        var meal = FamilyMeals.Select(Person, PersonalInventory); if (meal is null) return false;
        FamilyHome.Consume(this, PersonalInventory, meal); SavePersonal(); Plugin.Persist(null); return true;
    }

    internal bool IsGathering => _gatherPoint.HasValue;
    /// <summary>
    /// Chooses a gathering spot and returns true if one is set. Meal gatherings start at most once
    /// per 0.05 world days. Pieces within the home radius are tried nearest to the body first, each
    /// at eight points 2.5 units away and 45 degrees apart.
    /// </summary>
    internal bool BeginGathering(bool meal, bool invite = true)
    {
        if (_gatherPoint.HasValue || Person.Order != "Home" || Recovering || Person.ArrivalPending || !Brain.CanSocialize || Person.Age < 3f) return false;
        if (meal && Plugin.WorldDays - _lastGatherMeal < 0.05) return false;
        Vector3 home = Settlement.HomeFor(Person);
        foreach (var center in SceneIndex.Get<Piece>().Where(p => p && Utils.DistanceXZ(p.transform.position, home) <= Plugin.HomeRadius.Value).OrderBy(p => Vector3.Distance(p.transform.position, Body.transform.position)))
        {
            for (int step = 0; step < 8; step++)
            {
                var point = center.transform.position + new Vector3(Mathf.Cos(step * Mathf.PI / 4f), 0f, Mathf.Sin(step * Mathf.PI / 4f)) * 2.5f;
                var hits = Physics.RaycastAll(point + Vector3.up * 3f, Vector3.down, 5f, LayerMask.GetMask("terrain", "piece", "static_solid")).Where(hit => hit.collider && Vector3.Dot(hit.normal, Vector3.up) >= .65f).OrderBy(hit => hit.distance).ToArray();
                // The spot needs level-enough ground no more than 1.3 above the piece's base.
                if (hits.Length == 0 || hits[0].point.y > center.transform.position.y + 1.3f) continue;
                point = hits[0].point + Vector3.up * .1f;
                // A spot is rejected below water plus 0.1 and within 0.85 of an actor building a
                // home outside this home radius. It is also rejected when a 0.3-radius capsule
                // hits pieces or static solids.
                if (point.y < ZoneSystem.instance.m_waterLevel + .1f || Plugin.Actors.Values.Any(a => a && a != this && a.Person.BuildingHome && a.Person.HomeSite is not null && Utils.DistanceXZ(AutonomousHousing.Center(a.Person.HomeSite), home) > Plugin.HomeRadius.Value && Vector3.Distance(point, a.transform.position) < .85f) || Physics.CheckCapsule(point + Vector3.up * .4f, point + Vector3.up * 1.5f, .3f, LayerMask.GetMask("piece", "static_solid"), QueryTriggerInteraction.Ignore)) continue;
                var path = new System.Collections.Generic.List<Vector3>();
                if (!Pathfinding.instance.GetPath(transform.position, point, path, Pathfinding.AgentType.Humanoid, true, true, false)) continue;
                _gatherPoint = point; _gatherCenter = center.transform.position; _gatherUntil = Time.time + 50f; _gatherArrived = 0f; _gatherMeal = meal;
                if (meal) _lastGatherMeal = Plugin.WorldDays;
                // Invites at-home, non-recovering household members within 30 units, that is
                // spouses, siblings sharing a parent, or bonds with affection of at least 20.
                // Invitees are called with invite false, so they do not invite further.
                if (meal && invite) foreach (var friend in Plugin.Actors.Values.Where(a => a && a != this && Plugin.Family?.People.FirstOrDefault(p => p.Id == a.Person.Id) is not null && a.Person.Order == "Home" && !a.Recovering && (a.Person.Spouse == Person.Id || new[] { a.Person.ParentA, a.Person.ParentB }.Any(id => id != "" && (id == Person.ParentA || id == Person.ParentB)) || Plugin.Family.Bond(a.Person, Person)?.Affection >= 20) && Vector3.Distance(a.transform.position, new Vector3(Person.X, Person.Y, Person.Z)) <= 30f)) friend.BeginGathering(true, false);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs each tick and returns true while a gathering controls the actor. It ends on leaving
    /// home orders, recovery, night, hunger during a non-meal break, or after the 50-second limit.
    /// Once within 1.6 units it sits facing the center and ends 15 seconds after arrival.
    /// </summary>
    internal bool Gathering(float dt)
    {
        if (_gatherPoint.HasValue)
        {
            if (Person.Order != "Home" || Recovering || !Brain.CanSocialize || EnvMan.IsNight() || (!_gatherMeal && FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) || Time.time >= _gatherUntil) EndGathering();
        }
        if (!_gatherPoint.HasValue) return false;
        ChorePoint = null; Chore = "";
        if (Vector3.Distance(transform.position, _gatherPoint.Value) > 1.6f)
        {
            Activity = _gatherMeal ? "Joining the household meal" : "Taking an evening break";
            FamilyHome.OpenTheWay(this);
            Brain.WalkToGathering(dt, _gatherPoint.Value); return true;
        }
        if (_gatherArrived == 0f)
        {
            _gatherArrived = Time.time;
            // Food is eaten once, on arrival, and only if the resident still wants a meal then.
            if (_gatherMeal && FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) FamilyHome.EatCarried(this);
        }
        Body.SetMoveDir(Vector3.zero); Body.SetRun(false); Body.SetLookDir(_gatherCenter - transform.position); Brain.GatheringSit(true);
        Activity = _gatherMeal ? "Sharing a household meal" : "Relaxing with " + (SocialPartner ? SocialPartner.Person.Name : "the household");
        if (Time.time - _gatherArrived >= 15f) EndGathering();
        return true;
    }
    /// <summary>
    /// Ending a non-meal break also clears SocialUntil, so the social timer does not carry past the
    /// break.
    /// </summary>
    internal void EndGathering()
    {
        _gatherPoint = null; _gatherArrived = 0f;
        if (!_gatherMeal) SocialUntil = 0f;
        if (Body) Brain.GatheringSit(false);
    }
}

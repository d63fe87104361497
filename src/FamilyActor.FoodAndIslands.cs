/*
 * Covers several FamilyActor behaviours: jumping a follower to the local player, ore expeditions,
 * carrying food from the main home's chests to a resident's own household, watching kitchens,
 * chore failure recovery, island-settlement work, walking home and crowd collision. A food
 * transfer is a plan held in the _food* fields: TryRestockFood chooses the source, destination,
 * prefab, amount and deadline, FetchHomeFood moves the food into the pack at the source, and
 * DeliverHomeFood moves it into the destination and ends the plan. Other actors' unfetched amounts
 * are subtracted so several actors do not claim the same surplus. Crowd handling rebuilds a 4-unit
 * grid of people at most every 0.2 seconds and turns off collision between actors and anyone near
 * them in that snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

public sealed partial class FamilyActor : MonoBehaviour
{
    /// <summary>
    /// Returns true only after moving the actor to an arrival point near the local player. That
    /// needs a player, local authority, a living body and FollowerTravel.CatchUp approving the
    /// current distance. When no arrival point is found, the reason is shown as Activity.
    /// </summary>
    internal bool TryFollowerCatchUp()
    {
        var player = Player.m_localPlayer;
        if (!player || !LocalAuthority || Body.IsDead() ||
            !FollowerTravel.CatchUp(Person, Vector3.Distance(transform.position, player.transform.position), 50d))
        {
            return false;
        }
        if (!FollowerArrival.TryFind(player, out var arrival, out var reason))
        {
            Activity = reason;
            return false;
        }
        transform.position = arrival;
        // The Rigidbody is moved and stopped as well, so the physics body matches the new
        // transform and carries no old velocity into the jump.
        var movementBody = GetComponent<Rigidbody>();
        movementBody.position = transform.position;
        movementBody.linearVelocity = Vector3.zero;
        CaptureState();
        return true;
    }

    internal void WarpHome()
    {
        // Casts down 8 units from 3 units above a spot 1.5 units to the right of home, so the hit
        // lies at most 5 units below home. With no hit the actor stays where it is.
        if (!Physics.Raycast(Settlement.HomeFor(Person) + Vector3.right * 1.5f + Vector3.up * 3f,
                Vector3.down, out var hit, 8f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
        {
            return;
        }

        // Lifted 0.15 units so the actor does not start inside the surface it landed on.
        transform.position = hit.point + Vector3.up * 0.15f;
        var movementBody = GetComponent<Rigidbody>();
        movementBody.position = transform.position;
        movementBody.linearVelocity = Vector3.zero;
    }

    internal void Despawn()
    {
        // A valid networked object goes through ZNetScene so the removal is shared. Otherwise it
        // is destroyed only locally.
        if (ZNetScene.instance && GetComponent<ZNetView>().IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
    /// <summary>
    /// A follower counts as working only while it has the Follow order and an ore marker uid is
    /// recorded.
    /// </summary>
    internal bool WorkingFollower =>
        Person.Order == "Follow" && !string.IsNullOrEmpty(Person.ExpeditionOre);
    /// <summary>
    /// Finds the ore-only marker whose ZDO uid string equals the recorded ExpeditionOre and that
    /// village access allows. It is null for non-working followers and for markers that are
    /// unloaded or missing.
    /// </summary>
    internal MiningMarker ExpeditionMarker => !WorkingFollower ? null
        : SceneIndex.Get<MiningMarker>().FirstOrDefault(m => m && m.OreOnly &&
            m.Data != null && m.Data.m_uid.ToString() == Person.ExpeditionOre &&
            VillagePieceAccess.Allows(m));

    /// <summary>
    /// Drops the expedition and every piece of chore, hauling, supply, farm, travel, gathering and
    /// bed state, so the next choice starts from nothing.
    /// </summary>
    internal void CancelExpedition()
    {
        Person.ExpeditionOre = "";
        MiningChest = null;
        Chore = ""; ChorePoint = null; _choreTarget = null;
        _hauling = false; _nextChore = 0; WorkStatus = "";
        CancelSupply();
        ClearFarmIntent();
        ResetTravel();
        EndGathering();
        WakeFromBed();
    }

    /// <summary>
    /// Always throws. Mining can only come from residents taking funded board requests.
    /// </summary>
    internal static int AssignFollowers(MiningMarker marker) => throw new InvalidOperationException(
        "Mining is selected by residents from funded assignment-board requests. Followers cannot be assigned mining directly.");

    /// <summary>
    /// Order of choice: eat carried food if a meal is due, keep hauling while a delivery chest
    /// exists, haul or stop when the marker is paused, gather loose supplies within 8 units, mine
    /// marked ore, and otherwise store what is carried. Prey is cleared first so expedition work
    /// never chases a target.
    /// </summary>
    private void ChooseExpeditionChore()
    {
        Brain.Prey = null;
        var marker = ExpeditionMarker;
        if (!marker)
        {
            Chore = ""; ChorePoint = null; WorkStatus = "Ore chest is not loaded or is gone. F9 to regroup.";
            return;
        }
        MiningChest = marker.GetComponent<Container>();
        if (FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value))
        {
            FamilyHome.EatCarried(this);
        }
        var destination = FamilyMining.OreDelivery(this);
        if (_hauling && destination && TrySetChore("Store", destination)) { return; }
        // With nowhere to deliver, the hauling flag is dropped so the actor goes back to mining
        // instead of retrying Store.
        if (!destination) { _hauling = false; }
        if (!marker.Active)
        {
            if (destination && TrySetChore("Store", destination)) { _hauling = true; return; }
            Chore = ""; ChorePoint = null; WorkStatus = "Ore area paused. F9 to regroup."; return;
        }
        var supply = FamilyWork.LooseSupplies(marker.transform.position, transform.position, this, false);
        if (supply && Vector3.Distance(transform.position, supply.transform.position) <= 8f &&
            TrySetChore("Gather", supply))
        { return; }
        var target = FamilyMining.Target(this);
        if (target && FamilyMining.Ore(target) && TrySetChore("Mine", target))
        { ChorePoint = FamilyMining.WorkPoint(target, transform.position); return; }
        if (destination && TrySetChore("Store", destination))
        { _hauling = true; return; }
        Chore = "";
        ChorePoint = null;
        _choreTarget = null;
        // A status already set by the earlier steps is kept. Only an empty one gets the generic
        // message.
        if (WorkStatus == "")
        {
            WorkStatus = "No available marked ore or chest space. F9 to regroup.";
        }
    }

    /// <summary>
    /// The plan is live only while the destination chest exists, some amount is left, the
    /// _foodUntil deadline has not passed and the actor accepts deliveries.
    /// </summary>
    private bool FoodTransferActive => _foodDestination && _foodAmount > 0 && Time.time < _foodUntil && AcceptsDeliveries;
    /// <summary>
    /// Reports how much of a stack is reserved by this actor's live transfer, capped at the planned
    /// amount. For example, a stack of 20 with 5 planned gives 5.
    /// </summary>
    internal int HomeFoodHeld(ItemDrop.ItemData item) => FoodTransferActive &&
        item.m_dropPrefab && item.m_dropPrefab.name == _foodPrefab
        ? Math.Min(item.m_stack, _foodAmount) : 0;
    /// <summary>
    /// The first pack item with the planned prefab name. A non-null result means the fetch step is
    /// already done.
    /// </summary>
    private ItemDrop.ItemData FoodCargo => Pack?.GetInventory().GetAllItems()
        .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == _foodPrefab);
    /// <summary>
    /// Only the chests and amount are cleared. FoodTransferActive becomes false because the
    /// destination is now null.
    /// </summary>
    internal void CancelFoodTransfer()
    {
        _foodSource = _foodDestination = null;
        _foodAmount = 0;
    }

    /// <summary>
    /// Either continues a live transfer (deliver if carrying, fetch if not) or plans a new one from
    /// main-home chests that this household cannot already reach. Returns true only when a chore
    /// was set.
    /// </summary>
    internal bool TryRestockFood()
    {
        if (!AcceptsDeliveries) { CancelFoodTransfer(); return false; }
        var home = Settlement.HomeFor(Person);
        if (FoodTransferActive)
        {
            if (!FamilyHome.AccessibleChests(home).Contains(_foodDestination)) { CancelFoodTransfer(); return false; }
            if (FoodCargo != null)
            {
                if (TrySetChore("RestockFood", _foodDestination)) { return true; }
                CancelFoodTransfer();
                return false;
            }
            if (_foodSource && FamilyHome.AccessibleChests(Plugin.Home).Contains(_foodSource) &&
                TrySetChore("FetchFood", _foodSource)) { return true; }
            CancelFoodTransfer();
        }
        // A home within 1 unit of the main home is the main home itself, so there is nothing to
        // restock.
        if (Vector3.Distance(home, Plugin.Home) < 1f) { return false; }
        int available = FamilyMeals.SupplyCount(home, true, Person);
        int residents = FamilyMeals.ResidentCount(home);
        // Food other actors will bring to this same household but have not picked up yet counts as
        // already present, so the target is not overshot.
        int promised = Plugin.Actors.Values.Where(a => a && a != this && a.FoodTransferActive
            && Vector3.Distance(Settlement.HomeFor(a.Person), home) < 1f && a.FoodCargo == null)
            .Sum(a => a._foodAmount);
        // For example, with a target of 10, 6 available and 4 promised, no new transfer starts.
        if (available + promised >= HouseholdFoodRules.Target(residents)) { return false; }
        foreach (var source in FamilyHome.AccessibleChests(Plugin.Home).Except(FamilyHome.AccessibleChests(home)))
        {
            // Supply items the person is allowed come first, because OrderBy sorts the 0 keys
            // before the 1 keys.
            foreach (var item in source.GetInventory().GetAllItems()
                         .Where(i => FamilyMeals.Supply(Person, i)).OrderBy(i => FamilyMeals.Allowed(Person, i) ? 0 : 1))
            {
                // Other actors' unfetched claims on this chest and prefab are taken from the
                // edible surplus. For example, a surplus of 8 with 3 claimed leaves 5 removable.
                int promisedForSource = Plugin.Actors.Values.Where(a => a && a != this && a.FoodTransferActive &&
                        a._foodSource == source && a._foodPrefab == item.m_dropPrefab.name && a.FoodCargo == null)
                    .Sum(a => a._foodAmount);
                int removable = Math.Max(0, FamilyFarming.EdibleSurplus(Person, source.GetInventory(), item)
                    - promisedForSource);
                // Every other actor's unfetched amount is deducted from the main home's supply
                // before HouseholdFoodRules.Refill weighs both households.
                int promisedElsewhere = Plugin.Actors.Values.Where(a => a && a != this && a.FoodTransferActive &&
                        a.FoodCargo == null).Sum(a => a._foodAmount);
                int amount = Math.Min(removable, HouseholdFoodRules.Refill(
                    residents, available, promised,
                    FamilyMeals.SupplyCount(Plugin.Home, false, Person) - promisedElsewhere,
                    FamilyMeals.ResidentCount(Plugin.Home)));
                amount = Math.Min(amount, FamilyWork.CarryRoom(this, item));
                if (amount <= 0) { continue; }
                // The destination is the first household chest that allows restocking and has room
                // for this item.
                var destination = FamilyHome.AccessibleChests(home).FirstOrDefault(c =>
                    DestinationAllowed("RestockFood", c) && FamilyWork.RoomFor(c.GetInventory(), item) > 0);
                if (!destination || !CanTryChore("FetchFood", source)) { continue; }
                _foodSource = source;
                _foodDestination = destination;
                _foodPrefab = item.m_dropPrefab.name;
                // The amount is capped again by the destination's room, so delivery never plans
                // more than fits.
                _foodAmount = Math.Min(amount, FamilyWork.RoomFor(destination.GetInventory(), item));
                // The deadline is 120 seconds or distance / 1.5 + 60, whichever is larger. A
                // source 150 units away gives 100 + 60 = 160 seconds.
                _foodUntil = Time.time + Math.Max(120f, Vector3.Distance(home, source.transform.position) / 1.5f + 60f);
                if (TrySetChore("FetchFood", source)) { return true; }
                // If the fetch chore cannot be set, the plan is dropped and the next item or chest
                // is tried.
                CancelFoodTransfer();
            }
        }
        return false;
    }

    /// <summary>
    /// Works only at the planned source, within 2.1 units, while the chest is still reachable from
    /// the main home.
    /// </summary>
    internal bool FetchHomeFood(Container source)
    {
        if (!FoodTransferActive || source != _foodSource ||
            !FamilyHome.AccessibleChests(Plugin.Home).Contains(source) ||
            Vector3.Distance(transform.position, source.transform.position) > 2.1f)
        { return false; }
        var item = source.GetInventory().GetAllItems().FirstOrDefault(i =>
            i.m_dropPrefab && i.m_dropPrefab.name == _foodPrefab && FamilyMeals.Supply(Person, i));
        var inventory = Pack?.GetInventory();
        if (item == null || inventory == null) { CancelFoodTransfer(); return false; }
        int surplus = FamilyFarming.EdibleSurplus(Person, source.GetInventory(), item);
        // The amount is the smallest of the remaining plan, the chest's edible surplus, carry
        // room, and the main home's supply minus its resident count (not below zero). A supply of
        // 12 with 4 residents allows at most 8.
        int amount = Math.Min(_foodAmount, Math.Min(surplus, Math.Min(FamilyWork.CarryRoom(this, item),
            Math.Max(0, FamilyMeals.SupplyCount(Plugin.Home, false, Person) - FamilyMeals.ResidentCount(Plugin.Home)))));
        if (amount <= 0) { CancelFoodTransfer(); return false; }
        var moved = item.Clone(); moved.m_stack = amount;
        // The food goes into the pack first and leaves the chest only if that succeeded. A failed
        // add keeps the plan for another try.
        if (!inventory.AddItem(moved)) { return false; }
        source.GetInventory().RemoveItem(item, amount);
        // The plan shrinks to what was actually picked up, so delivery moves no more than that.
        _foodAmount = amount;
        SavePack();
        Plugin.Persist();
        return true;
    }

    /// <summary>
    /// The delivery half, done at the planned destination within 2.1 units while it is still one of
    /// the household's chests.
    /// </summary>
    internal bool DeliverHomeFood(Container destination)
    {
        if (!FoodTransferActive || destination != _foodDestination ||
            !FamilyHome.AccessibleChests(Settlement.HomeFor(Person)).Contains(destination) ||
            Vector3.Distance(transform.position, destination.transform.position) > 2.1f)
        { return false; }
        var item = FoodCargo;
        if (item == null) { CancelFoodTransfer(); return false; }
        // Capped by the plan, the carried stack and the destination's room.
        int amount = Math.Min(_foodAmount, Math.Min(item.m_stack,
            FamilyWork.RoomFor(destination.GetInventory(), item)));
        if (amount <= 0) { CancelFoodTransfer(); return false; }
        var moved = item.Clone(); moved.m_stack = amount;
        if (!destination.GetInventory().AddItem(moved)) { return false; }
        Pack.GetInventory().RemoveItem(item, amount);
        // The plan ends after one delivery, even if some planned food stays in the pack.
        CancelFoodTransfer();
        SavePack();
        Plugin.Persist();
        return true;
    }

    /// <summary>
    /// Opens a 90-second window in which this actor keeps tending that station.
    /// </summary>
    internal void WatchCooking(CookingStation station)
    {
        _watchingFood = station;
        _watchFoodUntil = Time.time + 90f;
    }

    /// <summary>
    /// Ends the watch when time runs out, the station is gone or no longer a kitchen for this home,
    /// or no slot holds an item that one of the station's conversions accepts. Slots are read from
    /// the ZDO strings "slot0", "slot1" and onward.
    /// </summary>
    private bool ContinueCookingWatch()
    {
        if (!_watchingFood || Time.time >= _watchFoodUntil ||
            !FamilyMeals.KitchenAt(_watchingFood, Settlement.HomeFor(Person)))
        {
            _watchingFood = null;
            return false;
        }
        var data = _watchingFood.GetComponent<ZNetView>()?.GetZDO();
        if (data == null || !Enumerable.Range(0, _watchingFood.m_slots.Length).Any(i =>
                _watchingFood.m_conversion.Any(c => c.m_from &&
                    c.m_from.name == data.GetString("slot" + i))))
        {
            _watchingFood = null;
            return false;
        }
        return TrySetChore("TendCooking", _watchingFood);
    }

    private bool TryHouseholdChores(Vector3 home)
    {
        // Chooses the nearest container this actor is planned to bring basic cooked food to.
        var serviceLoad = DeliveryPlan.Build(this).Loads
            .Where(l => l.Actor == this && l.Target is Container && FamilyMeals.BasicCookedFood(l.Item))
            .OrderBy(l => Vector3.Distance(transform.position, l.Target.transform.position))
            .Select(l => l.Target).FirstOrDefault();
        if (serviceLoad && TrySetChore("Store", serviceLoad)) { return true; }
        if (Person.Age >= 13f && TryTendFire(home)) { return true; }
        if (Person.Age >= 13f && ContinueCookingWatch()) { return true; }
        if (TryRestockFood()) { return true; }
        // Under-13s may store cooked food and restock, but go no further than that.
        if (Person.Age < 13f) { return false; }
        if (ContinueSupply()) { return true; }
        var done = FamilyWork.DoneStation(home, this);
        if (done && TrySetChore("TakeCooked", done)) { return true; }
        var kitchen = FamilyWork.FreeStation(home, this, false);
        return kitchen && PlanCooking(kitchen);
    }
    /// <summary>
    /// Catches only these three exception types; others still propagate. After one, the chore is
    /// cleared, the same interaction is deferred, and new chores and actions wait 3 seconds.
    /// </summary>
    internal void FinishChoreSafely()
    {
        try { FinishChore(); }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            DeferFailedInteraction("Work paused: " + error.Message);
            Chore = "";
            ChorePoint = null;
            _choreTarget = null;
            _choreMess = null;
            Brain.Prey = null;
            _nextChore = _actionUntil = Time.time + 3f;
            Body.SetMoveDir(Vector3.zero);
        }
    }
    /// <summary>
    /// Blocks this chore, target, mess and point for 45 seconds under its ChoreKey and records the
    /// failed point. The chat notice is limited to one every 30 seconds.
    /// </summary>
    private void DeferFailedInteraction(string reason)
    {
        if (_choreTarget && ChorePoint is { } p)
        { _deferredChores[ChoreKey(Chore, _choreTarget, _choreMess, p)] = Time.time + 45f; FailedWorkPoint = p; }
        WorkStatus = TravelProblem = reason; TravelProblemUntil = Time.time + 45f; Activity = reason;
        ResetTravel();
        if (Time.time >= _nextTravelNotice) { Plugin.Say(Person.Name + ": " + reason); _nextTravelNotice = Time.time + 30f; }
    }

    /// <summary>
    /// Plays only an animation, at most every 3 seconds, for a working adult during the day while
    /// the island has an active job. An axe swing is used for tree or stump sources when an axe
    /// with durability can be equipped, and a plain interact otherwise.
    /// </summary>
    internal void AnimateIslandWork()
    {
        var settlement = IslandSettlements.For(Person);
        if (settlement == null || settlement.Paused || settlement.Job == "" ||
            EnvMan.IsNight() || !Person.Works ||
            Person.Age < 18 || !Brain.CanSocialize || Time.time < _nextIslandAnimation ||
            Body.InAttack())
        { return; }
        _nextIslandAnimation = Time.time + 3f;
        var source = settlement.Sources.Find(s => s.Key == settlement.Source);
        var desired = (ChorePoint ?? (Vector3)transform.position) - transform.position;
        if (desired.sqrMagnitude > .01f) { Body.SetLookDir(desired.normalized); }
        var tool = (source?.Kind is "Tree" or "Stump")
            ? FamilyEquipment.EnsureTool(this, i => i.m_shared.m_skillType == Skills.SkillType.Axes &&
                i.m_durability > 0)
            : null;
        if (tool != null && (Body.GetCurrentWeapon() == tool || Body.EquipItem(tool)))
        {
            var attack = tool.m_shared.m_attack;
            // Chained attacks take the first link, named by adding "0" to the animation.
            GetComponent<ZSyncAnimation>()?.SetTrigger(attack.m_attackAnimation +
                (attack.m_attackChainLevels > 1 ? "0" : ""));
        }
        else { GetComponent<ZSyncAnimation>()?.SetTrigger("interact"); }
    }

    /// <summary>
    /// Gives the next exit point out of a sheltered or foreign home, or null when no exit route
    /// applies. The route key (new home, source, or road cell) identifies the walk, and a new key
    /// restarts it at the first point.
    /// </summary>
    internal Vector3? IslandExitWaypoint()
    {
        var island = IslandSettlements.For(Person);
        if (island == null || Chore != "IslandWork") { return null; }
        var foreignHome = IslandSettlements.ForeignHomeAt(island, transform.position);
        if (foreignHome == null && (island.Job == "Cook" || island.Job == "Kitchen"))
        {
            return null;
        }
        if (!island.Sheltered && foreignHome == null) { return null; }
        string route = foreignHome != null ? "new-home:" + island.Id
            : island.Source != "" ? island.Source
            : island.Job == "Road" ? "road:" + island.WorkCell : "";
        if (route == "") { return null; }
        var center = foreignHome ?? IslandSettlements.Center(island);
        var offset = transform.position - center;
        // Outside a box of 3.2 by 3.6 units around the centre the actor is already out, so the
        // stage is set to the end until the route changes.
        if (Mathf.Abs(offset.x) > 3.2f || Mathf.Abs(offset.z) > 3.6f)
        {
            _islandExitStage = IslandExitPoints.Length;
            _islandRouteSource = route;
            return null;
        }
        if (_islandRouteSource != route)
        {
            _islandRouteSource = route;
            _islandExitStage = 0;
        }
        while (_islandExitStage < IslandExitPoints.Length)
        {
            var point = center + IslandExitPoints[_islandExitStage];
            // Points within 0.3 units count as reached, and the loop moves on to the next one.
            if (Vector3.Distance(transform.position, point) > 0.3f) { return point; }
            _islandExitStage++;
        }
        return null;
    }

    internal void SetIslandWork(Vector3 point, Component target = null)
    {
        // Travel is reset only when the chore or point changes, so repeated calls with the same
        // point do not restart the path.
        if (Chore != "IslandWork" || ChorePoint != point)
        { ResetTravel(); }
        _choreTarget = target;
        _choreMess = null;
        Brain.Prey = null;
        Chore = "IslandWork";
        ChorePoint = point;
    }

    internal void SetIslandIdle()
    {
        if (Chore != "")
        {
            ResetTravel();
        }
        _choreTarget = null;
        _choreMess = null;
        Brain.Prey = null;
        Chore = ""; ChorePoint = null;
    }

    internal void SetIslandBed(Bed bed) => SetChore("Bed", bed);

    /// <summary>
    /// Clears all mainland work and travel before island life takes over the actor.
    /// </summary>
    internal void BeginIslandLife()
    {
        EndGathering();
        CancelExpedition();
        CancelSupply();
        ClearFarmIntent();
        _choreTarget = null;
        _choreMess = null;
        Chore = "";
        ChorePoint = null;
        Brain.Prey = null;
        ResetTravel();
    }

    /// <summary>
    /// Returns true when the actor is within 4 units of home or is still making progress. A stall
    /// marks that home as blocked for 45 seconds; during that time the actor stands still, and
    /// _nextChore is zeroed so other needs can be picked at once.
    /// </summary>
    internal bool CanWalkHome(Vector3 home, float dt)
    {
        if (Vector3.Distance(transform.position, home) <= 4f) { _homeTravel.Reset(); return true; }
        if (_blockedHome is { } blocked && Vector3.Distance(blocked, home) < 1f && Time.time < _retryHomeAt)
        {
            Body.SetMoveDir(Vector3.zero);
            return false;
        }
        // The stall key rounds home to one decimal place, so small changes in the home position
        // keep the same record.
        if (!_homeTravel.Stalled("home:" + home.ToString("F1"), Vector3.Distance(transform.position, home), dt)) { return true; }
        _blockedHome = home; _retryHomeAt = Time.time + 45f;
        _homeTravel.Reset();
        FailedWorkPoint = home; TravelProblemUntil = _retryHomeAt;
        TravelProblem = "Cannot reach home. Check doors, stairs and terrain; trying other household needs before retrying in 45 seconds.";
        WorkStatus = Activity = TravelProblem;
        Body.SetMoveDir(Vector3.zero); Body.SetRun(false); _nextChore = 0; return false;
    }

    /// <summary>
    /// Snapshot shared by all actors, rebuilt at most every 0.2 seconds. The bucket lists are
    /// cleared and reused rather than reallocated.
    /// </summary>
    private static void RefreshCrowdPeople()
    {
        if (Time.time < _crowdSnapshotUntil) { return; }
        _crowdSnapshotUntil = Time.time + .2f;
        CrowdCells.Clear();
        _crowdBucketCount = 0;
        foreach (var bucket in CrowdBuckets) { bucket.Clear(); }
        foreach (var player in Player.GetAllPlayers())
        { if (player && !player.IsDead()) { AddCrowdPerson(player); } }
        if (DynastyPlugin.Instance?.Family == null) { return; }
        foreach (var actor in DynastyPlugin.Instance.Actors.Values)
        {
            if (actor && actor.gameObject.activeInHierarchy && actor.Person.Alive && actor.Body)
            { AddCrowdPerson(actor.Body); }
        }
    }
    /// <summary>
    /// Cells are 4 units wide. A position of (9.5, y, -1) goes into cell (2, -1). Collision is then
    /// turned off between this person and everyone already added in any cell, but only when at
    /// least one of the pair is an actor.
    /// </summary>
    private static void AddCrowdPerson(Character person)
    {
        var position = person.transform.position;
        var cell = new Vector2i(Mathf.FloorToInt(position.x / 4f),
            Mathf.FloorToInt(position.z / 4f));
        if (!CrowdCells.TryGetValue(cell, out var bucket))
        {
            if (_crowdBucketCount == CrowdBuckets.Count) { CrowdBuckets.Add(new List<Character>()); }
            bucket = CrowdBuckets[_crowdBucketCount++];
            CrowdCells.Add(cell, bucket);
        }
        bucket.Add(person);
        var collider = person.GetComponent<CapsuleCollider>();
        if (!collider || collider.isTrigger) { return; }
        foreach (var otherBucket in CrowdCells.Values) foreach (var other in otherBucket)
        {
            if (!other || other == person) { continue; }
            if (!person.GetComponent<FamilyActor>() && !other.GetComponent<FamilyActor>()) { continue; }
            var otherCollider = other.GetComponent<CapsuleCollider>();
            if (otherCollider && !otherCollider.isTrigger &&
                !Physics.GetIgnoreCollision(collider, otherCollider))
            { Physics.IgnoreCollision(collider, otherCollider); }
        }
    }
    /// <summary>
    /// Each radius is clamped to 0.25–0.65 and 0.3 is added. Radii of 0.5 and 0.8 give 0.5 + 0.65 +
    /// 0.3 = 1.45.
    /// </summary>
    private float PersonalClearance(Character other) =>
        Mathf.Clamp(Body.GetRadius(), .25f, .65f) +
        Mathf.Clamp(other.GetRadius(), .25f, .65f) + .3f;
}

/*
 * Runs a family member's self-directed jobs: a daily evening visit with a spouse, escaping when
 * stuck, carrying fuel or raw food to a fire or cooking station, farming, special notice-board
 * tasks and fixing or rebuilding the household fireplace. Deliveries share the _supply* fields.
 * BeginSupply fills them, SupplyValid checks them again on every use, ContinueSupply and
 * FetchSupplies move the job forward, and CancelSupply clears them. Farming works the same way
 * through the _farm* fields: TryFarmWork sets them, FetchFarmInput and PlantFarmInput use them,
 * and ClearFarmIntent empties them. Most steps return false or cancel instead of throwing, so
 * callers can move on to other work.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    public sealed partial class FamilyActor : MonoBehaviour
    {
        /// <summary>
        /// Pairs this person and their spouse for a 50 second gathering at most once per world day.
        /// It checks again at most every 10 seconds of game time.
        /// </summary>
        internal void TryEveningRoutine()
        {
            // Throttle: the 10 second gap is set before any check can fail, so a failed attempt
            // also waits the full interval.
            if (Time.time < _nextEveningCheck) { return; }
            _nextEveningCheck = Time.time + 10f;
            // The day number is stored whole. For example, 12.7 world days is stamped as day 12,
            // so any later call on day 12 is refused by EveningDue.
            double day = Math.Floor(Plugin.WorldDays);
            // Skipped when the evening is not due, when Spouse is an empty string, or when this
            // person wants a meal, since eating comes first.
            if (!VillageRules.EveningDue(Plugin.WorldDays, Person.LastEveningDay) || Person.Spouse == "" ||
                FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) { return; }
            FamilyActor spouse;
            // The spouse must be spawned and ordered Home, and not recovering. It must be able to
            // socialize, and the two homes must be within 15 m of each other.
            if (!Plugin.Actors.TryGetValue(Person.Spouse, out spouse) || !spouse || spouse.Person.Order != "Home" ||
                spouse.Recovering || !spouse.Brain.CanSocialize || Vector3.Distance(Settlement.HomeFor(spouse.Person),
                Settlement.HomeFor(Person)) > 15f) { return; }
            // This side starts first. If the spouse then fails, EndGathering undoes this side so
            // neither actor is left half-paired.
            if (!BeginGathering(false, true)) { return; }
            if (!spouse.BeginGathering(false, true)) { EndGathering(); return; }
            SocialPartner = spouse; spouse.SocialPartner = this;
            SocialUntil = spouse.SocialUntil = Time.time + 50f;
            // Both records get the same day so the spouse's own evening check will not start a
            // second gathering. Persist saves the change.
            Person.LastEveningDay = spouse.Person.LastEveningDay = day; Plugin.Persist(null);
        }

        /// <summary>
        /// Returns true only after it has moved the actor to safe ground. Each call feeds one
        /// sample to _stuckRecovery, and the decision to act comes from Observe.
        /// </summary>
        internal bool TryRecoverStuck(Vector3 destination, float stop, float dt)
        {
            // A gap of more than 1 second since the last call means the samples belong to an older
            // stretch of movement, so the observer starts fresh.
            if (Time.time - _lastRecoveryAttempt > 1f) { _stuckRecovery.Reset(); }
            _lastRecoveryAttempt = Time.time;
            Vector3 origin = transform.position;
            // Counts as possibly stuck only for a local, non-networked, living actor aged 3 or
            // more. It must be free to act and not in combat motion or swimming, past its
            // cooldown, and more than stop plus 0.5 m from the destination.
            bool requestedMovementImmobile = LocalAuthority && !Plugin.Network.Networked && Person.Alive &&
                Person.Age >= 3f && !Person.ArrivalPending && !Sleeping && !Recovering && Brain.CanSocialize &&
                !Brain.HoldingInteraction && CompanionConversation.SpeakingTo != this && Person.Order != "Stay" &&
                !Body.IsSwimming() && !Body.InAttack() && !Body.InDodge() && !Body.IsKnockedBack() &&
                !Body.IsStaggering() && Time.time >= _nextStuckRecovery &&
                Vector3.Distance(origin, destination) > stop + 0.5f;
            if (requestedMovementImmobile)
            {
                var own = GetComponentsInChildren<Collider>();
                // A body radius of 1.0 is clamped to 0.65 and one of 0.1 to 0.25, which keeps the
                // probe capsule a sensible size.
                float radius = Mathf.Clamp(Body.GetRadius(), 0.25f, 0.65f);
                // The capsule runs from just above the feet to head height, with a floor of radius
                // + 0.1. Colliders that belong to the actor itself, to characters or to item drops
                // do not count as blocking.
                bool embedded = Physics.OverlapCapsule(origin + Vector3.up * (radius + .05f),
                    origin + Vector3.up * Mathf.Max(radius + .1f, Body.GetHeight() - radius), radius,
                    LayerMask.GetMask("piece", "static_solid", "terrain", "Default"), QueryTriggerInteraction.Ignore)
                    .Any(c => !own.Contains(c) && !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>());
                // Stuck means either overlapping solid geometry or standing on the ground while
                // still trying to move.
                requestedMovementImmobile = embedded || (Body.IsOnGround() && Body.GetMoveDir().sqrMagnitude > 0.01f);
            }
            if (!_stuckRecovery.Observe(requestedMovementImmobile, origin.x, origin.y, origin.z, dt)) { return false; }
            _stuckRecovery.Reset();
            // A 30 second cooldown stops repeated teleports while the observer refills.
            _nextStuckRecovery = Time.time + 30f;
            Vector3 safe;
            if (!FindRecoveryPoint(destination, out safe)) { return false; }
            transform.position = safe;
            // The rigidbody is moved and its velocity zeroed along with the transform, so physics
            // does not pull the actor back or keep its old momentum.
            var rb = GetComponent<Rigidbody>(); rb.position = safe;
            rb.angularVelocity = rb.linearVelocity = Vector3.zero;
            // Travel, home-route and blocked-home state are cleared so the next route is planned
            // from the new spot.
            Body.SetMoveDir(Vector3.zero); Body.SetRun(false); ResetTravel(); _homeTravel.Reset(); _blockedHome = null; _retryHomeAt = 0f;
            // The saved coordinates are updated so a reload does not put the actor back where it
            // was stuck.
            Person.X = safe.x; Person.Y = safe.y; Person.Z = safe.z;
            WorkStatus = Activity = "Found safe footing nearby after getting stuck";
            Debug.Log("DYNASTIES_STUCK_RECOVERY " + Person.Name + " from=" + origin + " to=" + safe);
            return true;
        }

        /// <summary>
        /// Searches rings 1 to 4 m out at 16 bearings, 22.5 degrees apart, for the first walkable,
        /// free and reachable point. On failure it returns false and leaves the point at the
        /// current position.
        /// </summary>
        internal bool FindRecoveryPoint(Vector3 destination, out Vector3 point)
        {
            point = transform.position;
            if (!Pathfinding.instance || !ZoneSystem.instance) { return false; }
            Vector3 origin = point;
            float radius = Mathf.Clamp(Body.GetRadius(), 0.25f, 0.65f), height = Mathf.Max(Body.GetHeight(), radius * 2f + .1f);
            // The same mask is used for the ground probe and, below, for clearance. Character
            // layers are added only for the clearance test.
            int terrain = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small", "vehicle");
            var own = GetComponentsInChildren<Collider>();
            for (int d = 1; d <= 4; d++) for (int bearing = 0; bearing < 16; bearing++)
            {
                Quaternion lateral = Quaternion.Euler(0f, bearing * 22.5f, 0f);
                // Each ray starts 2 m above the sample and reaches 4 m down, covering 2 m above to
                // 2 m below the actor's height. Hits are sorted nearest first, so the highest
                // surface is tried first.
                foreach (var hit in Physics.RaycastAll(origin + lateral * Vector3.forward * d + Vector3.up * 2f, Vector3.down, 4f, terrain, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    // Skips its own colliders and slopes steeper than about 49 degrees (normal.y
                    // below 0.65). Also skips points less than 0.15 m above sea level.
                    if (own.Contains(hit.collider) || hit.normal.y < .65f || hit.point.y < ZoneSystem.instance.m_waterLevel + .15f)
                        continue;
                    Vector3 candidate = hit.point + Vector3.up * .05f;
                    // Ring 4 plus a vertical drop can push the straight-line distance past 4 m, so
                    // those points are rejected. Points inside areas the actor may not access are
                    // rejected too.
                    if (Vector3.Distance(origin, candidate) > 4f || !PrivateArea.CheckAccess(candidate, 0f, false, false))
                        continue;
                    // Only a terrain heightmap or a piece named “floor” is a walkable support surface.
                    if (!hit.collider.GetComponent<Heightmap>())
                    {
                        var piece = hit.collider.GetComponentInParent<Piece>();
                        if (piece == null || !piece.name.Contains("floor"))
                            continue;
                    }
                    // The actor's full height must fit at the candidate without touching solid
                    // geometry or other characters. Item drops are ignored.
                    if (Physics.OverlapCapsule(candidate + Vector3.up * (radius + .05f), candidate + Vector3.up * (height - radius),
                        radius, terrain | LayerMask.GetMask("character", "character_net"), QueryTriggerInteraction.Ignore)
                        .Any(c => !own.Contains(c) && !c.GetComponentInParent<ItemDrop>()))
                        continue;
                    // Skips a point if the step toward it is one that BurningStep flags.
                    if (BurningStep(candidate - origin, Vector3.Distance(origin, candidate)))
                        continue;
                    // A point is kept only if the pathfinder has a humanoid path from it to the
                    // original destination.
                    if (!Pathfinding.instance.HavePath(candidate, destination, Pathfinding.AgentType.Humanoid))
                        continue;
                    point = candidate; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True while a delivery to a cooking station is in progress and its 120 second deadline
        /// has not passed.
        /// </summary>
        internal bool CookingReserved { get { return _supplyDestination is CookingStation && Time.time < _supplyUntil; } }
        internal void CancelSupply()
        {
            _supplyDestination = null; _supplySource = null; _supplyAmount = 0;
        }
        /// <summary>
        /// Checked again on every use, so a delivery ends when the deadline passes or the
        /// destination is gone. It also ends when the target leaves range (HomeRadius for a
        /// fireplace, WorkRange for a stove) or no longer needs fuel or cooking.
        /// </summary>
        private bool SupplyValid
        {
            get
            {
                if (!AcceptsDeliveries || Time.time >= _supplyUntil || !_supplyDestination) { return false; }
                if (Vector3.Distance(Settlement.HomeFor(Person), _supplyDestination.transform.position) >
                    (_supplyDestination is Fireplace ? Plugin.HomeRadius.Value : Plugin.WorkRange)) { return false; }
                if (!DestinationAllowed(_supplyDestination is Fireplace ? "Fire" : "Cook", _supplyDestination)) { return false; }
                var fire = _supplyDestination as Fireplace; if (fire != null) { return FamilyHome.FuelNeeded(fire) > 0; }
                var stove = _supplyDestination as CookingStation;
                // Any destination that is neither a Fireplace nor a CookingStation is never valid.
                return stove != null && FamilyWork.CanCook(stove) && FamilyMeals.NeedsCooking(this);
            }
        }
        /// <summary>
        /// Shows how much of this stack is set aside for the delivery. For example, a stack of 5
        /// with _supplyAmount 1 gives 1. Any stack other than the first matching one in the pack
        /// gives 0.
        /// </summary>
        internal int SupplyHeld(ItemDrop.ItemData item)
        {
            var pack = Pack == null ? null : Pack.GetInventory();
            return SupplyValid && item == SupplyItem(pack) ? Math.Min(item.m_stack, _supplyAmount) : 0;
        }
        internal bool BeginSupply(Component destination, Container source, ItemDrop.ItemData item, int amount)
        {
            // Any earlier delivery is dropped first, so only one delivery is ever in progress.
            CancelSupply(); if (!item.m_dropPrefab || amount <= 0) { return false; }
            _supplyDestination = destination; _supplySource = source; _supplyPrefab = item.m_dropPrefab.name;
            // ContinueSupply is called at once to pick the first chore. If it fails, the delivery
            // is already cancelled.
            _supplyAmount = amount; _supplyUntil = Time.time + 120f; return ContinueSupply();
        }
        private ItemDrop.ItemData SupplyItem(Inventory inventory)
        {
            // Matches by drop prefab name and takes the first stack only.
            return inventory == null ? null : inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == _supplyPrefab);
        }
        private bool SupplySourceAllowed(Container source)
        {
            // The person's own household chests are always allowed. For cooking, the chests of
            // Plugin.Home are allowed as a pantry too.
            return FamilyHome.AccessibleChests(Settlement.HomeFor(Person)).Contains(source) ||
                (_supplyDestination is CookingStation && FamilyHome.AccessibleChests(Plugin.Home).Contains(source));
        }
        /// <summary>
        /// If the item is carried, the actor delivers it with a Fire or Cook chore. If not, it
        /// fetches from the source. Any failure cancels the whole delivery.
        /// </summary>
        internal bool ContinueSupply()
        {
            if (!SupplyValid) { CancelSupply(); return false; }
            if (SupplyItem(Pack == null ? null : Pack.GetInventory()) != null)
            { return TrySetChore(_supplyDestination is Fireplace ? "Fire" : "Cook", _supplyDestination); }
            if (!_supplySource || !SupplySourceAllowed(_supplySource)) { CancelSupply(); return false; }
            var item = SupplyItem(_supplySource.GetInventory());
            // Room to carry at least one unit is needed before a fetch trip is started.
            if (item == null || FamilyWork.CarryRoom(this, item) <= 0 || !TrySetChore("FetchSupplies", _supplySource))
            { CancelSupply(); return false; }
            return true;
        }
        internal bool FetchSupplies(Container source)
        {
            // Runs when the actor reaches the chest. It must be within 2.1 m of the reserved
            // source, and every earlier check is repeated.
            if (!SupplyValid || source != _supplySource || Vector3.Distance(transform.position, source.transform.position) > 2.1f || !SupplySourceAllowed(source))
            { CancelSupply(); return false; }
            var item = SupplyItem(source.GetInventory()); var pack = Pack == null ? null : Pack.GetInventory();
            if (item == null || pack == null) { CancelSupply(); return false; }
            // For cooking, only food that is EdibleSurplus may be taken. Fuel for a fire can use
            // the whole stack.
            int edible = _supplyDestination is CookingStation
                ? FamilyFarming.EdibleSurplus(Person, source.GetInventory(), item) : item.m_stack;
            var destinationHome = Settlement.HomeFor(Person);
            bool pantrySupply = _supplyDestination is CookingStation &&
                !FamilyHome.AccessibleChests(destinationHome).Contains(source);
            if (pantrySupply)
            {
                // When drawing from the shared pantry, the amount is held to the supply left after
                // one per resident. With 7 supplies and 5 residents at most 2 are taken. With 4
                // supplies the limit is 0 and the delivery is cancelled.
                edible = Math.Min(edible, Math.Max(0, FamilyMeals.SupplyCount(Plugin.Home, false, Person) - FamilyMeals.ResidentCount(Plugin.Home)));
            }
            // The take is the smallest of four limits: the edible allowance, the amount still
            // wanted, the stack size and the free carrying room.
            int take = Math.Min(edible, Math.Min(_supplyAmount, Math.Min(item.m_stack, FamilyWork.CarryRoom(this, item))));
            if (take <= 0) { CancelSupply(); return false; }
            var moved = item.Clone(); moved.m_stack = take;
            // The item goes into the pack before it is removed from the chest, so a failed add
            // leaves the chest unchanged.
            if (!pack.AddItem(moved)) { CancelSupply(); return false; }
            source.GetInventory().RemoveItem(item, take); SavePack(); return true;
        }
        /// <summary>
        /// Always plans one unit. An item already in the pack is used first, with no source chest.
        /// Otherwise a chest chosen by RawFor is used.
        /// </summary>
        private bool PlanCooking(CookingStation station)
        {
            if (!FamilyMeals.NeedsCooking(this)) { return false; }
            var carried = FamilyWork.RawInPack(this, station);
            if (carried != null) { return BeginSupply(station, null, carried, 1); }
            var source = FamilyWork.RawFor(station, Settlement.HomeFor(Person), this);
            return source != null && BeginSupply(station, source.Value.Item1, source.Value.Item2, 1);
        }
        private ItemDrop.ItemData FarmInput()
        {
            var pack = Pack; if (pack == null) { return null; }
            return pack.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == _farmInput);
        }
        /// <summary>
        /// For a farmer with an active marker, reports at most one unit of the current planting
        /// input as reserved.
        /// </summary>
        internal int FarmHeld(ItemDrop.ItemData item)
        {
            return Person.WorkPriority == "Farmer" && _farmMarker && _farmMarker.Active && item.m_dropPrefab &&
                item.m_dropPrefab.name == _farmInput ? Math.Min(1, item.m_stack) : 0;
        }
        internal void ClearFarmIntent()
        {
            _farmMarker = null; _farmSource = null; _farmInput = "";
        }
        /// <summary>
        /// Priority order: resume the current planting, pick up nearby produce, harvest ripe crops,
        /// then scan marker slots for new planting. A cultivator tool is required for all of it.
        /// </summary>
        internal bool TryFarmWork()
        {
            if (Person.WorkPriority != "Farmer" || Person.Order != "Home" || !Person.Works || Person.Age < 13f) { return false; }
            if (FamilyEquipment.EnsureTool(this, FamilyFarming.IsCultivator) == null)
            {
                WorkStatus = "Farming needs a cultivator or wooden rake in the Tool slot"; ClearFarmIntent(); return false;
            }
            // Only markers within work range of home count. Seed farms come first, then the
            // nearest to the actor.
            var markers = SceneIndex.Get<FarmMarker>().Where(m => m && m.Active && Vector3.Distance(Settlement.HomeFor(Person), m.transform.position) <= Plugin.WorkRange)
                .OrderByDescending(m => m.SeedFarm).ThenBy(m => Vector3.Distance(transform.position, m.transform.position)).ToArray();
            if (markers.Length == 0) { WorkStatus = "No active farm markers within work range"; ClearFarmIntent(); return false; }
            // The old plan is resumed only if its marker is still listed and still wants the same
            // input. Otherwise it is cleared below.
            if (_farmMarker && markers.Contains(_farmMarker) && _farmInput == FamilyFarming.Input(_farmMarker))
            {
                Vector3 point; string reason;
                if (FamilyFarming.Ground(_farmMarker, _farmPoint, out point, out reason) && DestinationAllowed("FarmPlant", _farmMarker))
                {
                    if (FarmInput() != null)
                    {
                        if (TrySetChore("FarmPlant", _farmMarker)) { ChorePoint = point; return true; }
                    }
                    else if (_farmSource && FamilyHome.AccessibleChests(Settlement.HomeFor(Person)).Contains(_farmSource) &&
                        _farmSource.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == _farmInput) &&
                        TrySetChore("FarmFetch", _farmSource)) { return true; }
                }
            }
            ClearFarmIntent();
            // Loose produce must be within 8 m of the actor and within work range of home.
            var drop = SceneIndex.Get<ItemDrop>().Where(d => d && d.m_autoPickup && d.CanPickup() && FamilyFarming.IsProduce(d.m_itemData.m_dropPrefab.name) &&
                    Vector3.Distance(transform.position, d.transform.position) < 8f && Vector3.Distance(Settlement.HomeFor(Person), d.transform.position) <= Plugin.WorkRange &&
                    CanTryChore("Gather", d) && FamilyWork.CanCarryMore(this, d))
                .OrderBy(d => Vector3.Distance(transform.position, d.transform.position)).FirstOrDefault();
            if (drop && TrySetChore("Gather", drop)) { return true; }
            var mature = SceneIndex.Get<Pickable>().Where(p => p && !p.GetPicked() && FamilyFarming.MayHarvest(this, p) && FamilyWork.CanHarvest(this, p) &&
                Vector3.Distance(Settlement.HomeFor(Person), p.transform.position) <= Plugin.WorkRange && CanTryChore("Harvest", p))
                .OrderBy(p => Vector3.Distance(transform.position, p.transform.position)).FirstOrDefault();
            if (mature && TrySetChore("Harvest", mature)) { return true; }
            // This default reason is replaced by a ground problem or a missing-input message. The
            // last blocked slot decides what is shown.
            string blocker = "Crops are growing; waiting for harvest";
            foreach (var marker in markers) foreach (Vector3 slot in marker.Slots())
            {
                if (!DestinationAllowed("FarmPlant", marker)) { continue; }
                Vector3 point; string reason;
                if (!FamilyFarming.Ground(marker, slot, out point, out reason)) { if (reason != "") { blocker = reason; } continue; }
                string input = FamilyFarming.Input(marker);
                var carried = Pack.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == input);
                // A chest is searched only when the input is not already in the pack.
                var source = carried == null ? FamilyHome.AccessibleChests(Settlement.HomeFor(Person)).FirstOrDefault(c =>
                    c.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == input) && CanTryChore("FarmFetch", c)) : null;
                if (carried == null && source == null)
                {
                    blocker = "Add " + Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(input).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " to the household chest for " + (marker.SeedFarm ? "seed production" : "food planting");
                    continue;
                }
                // The plan is stored before the chore is set, because FarmPlant and FarmFetch
                // later read these fields.
                _farmMarker = marker; _farmPoint = point; _farmInput = input; _farmSource = source;
                if (carried != null && TrySetChore("FarmPlant", marker)) { ChorePoint = point; return true; }
                if (source && TrySetChore("FarmFetch", source)) { return true; }
                // If neither chore is accepted, the plan is dropped and the next slot is tried.
                ClearFarmIntent();
            }
            WorkStatus = blocker; return false;
        }
        /// <summary>
        /// Moves exactly one unit of the planting input from the reserved household chest. The
        /// actor must be within 2.1 m and the pack not in use.
        /// </summary>
        internal bool FetchFarmInput(Container source)
        {
            if (!_farmMarker || !_farmMarker.Active || source != _farmSource || Person.WorkPriority != "Farmer" ||
                Vector3.Distance(transform.position, source.transform.position) > 2.1f ||
                !FamilyHome.AccessibleChests(Settlement.HomeFor(Person)).Contains(source) || !Pack || Pack.IsInUse()) { return false; }
            var item = source.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == _farmInput);
            if (item == null || FamilyWork.CarryRoom(this, item) < 1) { return false; }
            // Adds to the pack before removing from the chest, so a failed add takes nothing.
            var moved = item.Clone(); moved.m_stack = 1;
            if (!Pack.GetInventory().AddItem(moved)) { return false; }
            source.GetInventory().RemoveItem(item, 1); SavePack(); return true;
        }
        internal bool PlantFarmInput()
        {
            var marker = _farmMarker; var item = FarmInput();
            // Every condition from planning is checked again, because the marker, input or pack
            // may have changed while the actor walked over.
            if (Person.WorkPriority != "Farmer" || Person.Order != "Home" || !Person.Works || !marker || !marker.Active || FamilyFarming.Input(marker) != _farmInput ||
                item == null || !Pack || Pack.IsInUse() || Vector3.Distance(transform.position, _farmPoint) > 2.1f) { return false; }
            Vector3 point; string reason;
            if (!FamilyFarming.Ground(marker, _farmPoint, out point, out reason)) { WorkStatus = reason; return false; }
            var tool = FamilyEquipment.EnsureTool(this, FamilyFarming.IsCultivator); if (tool == null) { return false; }
            var recipe = FamilyFarming.Recipe(marker); if (!recipe) { return false; }
            // The plant is created at the ground point with a random turn, then its health is
            // updated. It is kept only if it reports Healthy.
            var ghost = UnityEngine.Object.Instantiate(recipe.gameObject, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            var plant = ghost.GetComponent<Plant>(); plant.UpdateHealth(20d);
            // A plant that is not healthy is destroyed right away, and its status is shown as the
            // work status.
            if (plant.GetStatus() != Plant.Status.Healthy) { WorkStatus = "Cannot plant here: " + plant.GetStatus(); ZNetScene.instance.Destroy(ghost); return false; }
            ghost.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            // The input is used up only after the plant has passed the check.
            Pack.GetInventory().RemoveItem(item, 1); Body.EquipItem(tool, false);
            var animation = GetComponent<ZSyncAnimation>(); if (animation) { animation.SetTrigger("interact"); }
            SavePack(); ClearFarmIntent(); SceneIndex.Forget<Plant>(); return true;
        }
        /// <summary>
        /// Shows the reason both as the work status and as a travel problem for 45 seconds.
        /// </summary>
        private void HearthBlocker(string reason)
        {
            WorkStatus = TravelProblem = reason;
            TravelProblemUntil = Time.time + 45f;
        }
        /// <summary>
        /// Returns true when it has handled an Escort or Recipe task, even when that task is
        /// blocked. Returns false for any other task.
        /// </summary>
        internal bool PlanNoticeSpecial(VillageRequest q)
        {
            if (q.Task == "Escort")
            {
                Chore = "";
                ChorePoint = null;
                WorkStatus = q.Blocker != "" ? q.Blocker : "Protecting the request poster";
                return true;
            }
            if (q.Task == "Recipe")
            {
                string blocker;
                if (!NoticeWork.Ready(this, q, out blocker))
                {
                    q.Blocker = WorkStatus = blocker;
                    Chore = "";
                    ChorePoint = null;
                    return true;
                }
                string stage = NoticeWork.RecipeStage(this, q);
                // The NoticeRecipe stage works at the request's kitchen. Any other stage works at
                // the request's chest.
                var chest = stage == "NoticeRecipe"
                    ? (Component)NoticeWork.Kitchen(q) : VillageRequestRuntime.Chest(q);
                if (TrySetChore(stage, chest))
                    WorkStatus = "Producing " + q.Item + " for the notice board";
                return true;
            }
            return false;
        }
        /// <summary>
        /// Repairing a damaged fireplace comes before rebuilding a missing one, and both need the
        /// person's own Hammer. It returns false when there is nothing to do or no way to do it.
        /// </summary>
        private bool TryRestoreHouseholdHearth()
        {
            if (!AutonomousHousing.HearthEligible(this)) { return false; }
            var home = Plugin.Family == null ? null : Plugin.Family.HomeOf(Person);
            if (home == null) { return false; }
            var plot = HouseholdHearthMaintenance.Plot(this);
            // Allowed fireplaces are sorted nearest to home first. The first one below 99.9
            // percent health that can take a HearthRepair chore is chosen.
            var fire = SceneIndex.Get<Fireplace>().Where(f => f && HouseholdRequests.TargetAllowed(home, f))
                .OrderBy(f => (f.transform.position - Settlement.Position(home)).sqrMagnitude)
                .Select(f => f.GetComponent<WearNTear>()).FirstOrDefault(w => w && w.GetHealthPercentage() < .999f && CanTryChore("HearthRepair", w));
            if (!plot && !fire) { return false; }
            if (!AutonomousHousing.HasTool(this, "Hammer"))
            {
                HearthBlocker("My fireplace needs repair or rebuilding; I need my own usable Hammer.");
                return false;
            }
            if (fire) { return TrySetChore("HearthRepair", fire); }
            var chest = plot.GetComponent<Container>();
            // The rebuild plot's chest must belong to this person and be a household chest.
            if (!ResidentDepartures.OwnContainer(this, chest) || !FamilyHome.IsHouseholdChest(chest)) { return false; }
            string missing = HouseholdHearthMaintenance.MissingMaterial(this);
            if (missing != "")
            {
                var supply = AutonomousHousing.SupplyPlan(this, missing);
                // The supply plan gives a chore, a target and a point. The chore is used only if
                // the target exists and the chore is accepted.
                if (supply.Item2 && TrySetChore(supply.Item1, supply.Item2)) { ChorePoint = supply.Item3; WorkStatus = "Collecting " + missing + " to rebuild my fireplace"; return true; }
                HearthBlocker("Cannot rebuild my fireplace yet: I need reachable permitted " + missing + ". Seeking other useful work."); return false;
            }
            if (!TrySetChore("HearthRebuild", chest)) { return false; }
            WorkStatus = "Rebuilding my missing fireplace at its approved home position"; return true;
        }
    }
}

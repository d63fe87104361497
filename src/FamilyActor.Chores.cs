/*
 * Runs a settlement person's chore loop and the stats it depends on. A chore is a string name with
 * a target component and a ChorePoint to walk to, set through TrySetChore and SetChore. ChoreKey
 * and a timed deferral table stop the same chore on the same target being retried too soon.
 * TrackChoreTravel watches progress toward the point, defers the chore for 45 seconds when travel
 * stalls, and clears it. RefreshChorePoint and ChoreInReach recompute the working spot for each
 * kind of chore. Also here: leaving a bed, choosing cottage-building and fire-tending work,
 * derived weight, armor and age values, and spawning from a template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    // One settlement person in the world: the game's own Humanoid (so normal animation, wounds, drops and
    // gear visuals all work) driven by a family brain.
    public sealed partial class FamilyActor : MonoBehaviour
    {
        // Stand on geometry at the world level: a bed's collider coincides with BedSpawnPoint, and this
        // keeps the person outside it. It is also more reliable from slanted roofs and uneven paths.
        private Vector3 StandingPoint(Vector3 approach)
        {
            // The layers searched for standing ground; layers not listed here can never count as a
            // floor.
            int layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // The person's own colliders are excluded so their body is never mistaken for ground.
            var own = GetComponentsInChildren<Collider>();
            float ground = float.NegativeInfinity;
            // The ray starts 0.6 m above the approach point and runs 1.6 m down, so it searches
            // from 0.6 m above to 1.0 m below. Of all hits, the highest one that qualifies wins.
            foreach (var hit in Physics.RaycastAll(approach + Vector3.up * 0.6f, Vector3.down, 1.6f,
                layers, QueryTriggerInteraction.Ignore))
            {
                // A normal.y above 0.5 keeps surfaces tilted less than 60 degrees, which excludes
                // walls and the sides of steep roofs. For example, with hits at y 10.2 (normal.y
                // 0.9) and 9.8, ground becomes 10.2.
                if (hit.collider && !own.Contains(hit.collider) && !_bedColliders.Contains(hit.collider)
                    && hit.normal.y > 0.5f && hit.point.y > ground) ground = hit.point.y;
            }
            // When no hit qualifies, the approach point is returned unchanged. Otherwise the
            // person stands 5 cm above the ground, for example at 10.25 in the case above.
            return float.IsNegativeInfinity(ground)
                ? approach
                : new Vector3(approach.x, ground + 0.05f, approach.z);
        }

        /// <summary>
        /// Does nothing unless the person is asleep. It restores physics and the animation state
        /// and clears any chore taken before sleeping.
        /// </summary>
        internal void WakeFromBed()
        {
            if (!_sleeping) return;
            _sleeping = false;
            // This must run while _bedColliders still holds the bed's colliders, because
            // StandingPoint skips them. They are only cleared further down.
            transform.position = StandingPoint(_bedApproach);
            var rb = GetComponent<Rigidbody>();
            // Moves the rigidbody to the same place as the transform, and zeroes velocity below so
            // no leftover motion carries over.
            rb.position = transform.position;
            rb.useGravity = _sleepGravity;
            rb.linearVelocity = Vector3.zero;
            // Turns back on collisions between the body and the bed. The checks skip any collider
            // that has been destroyed.
            foreach (var own in GetComponentsInChildren<Collider>())
                foreach (var bed in _bedColliders)
                    if (own && bed) Physics.IgnoreCollision(own, bed, false);
            _bedColliders = System.Array.Empty<Collider>(); // sleep must never outlive its bed
            _sleepBed = null;
            GetComponent<ZSyncAnimation>().SetBool("attach_bed", false);
            // ShowHandItems is looked up by name through HarmonyLib and invoked on the Humanoid
            // with two false arguments.
            AccessTools.Method(typeof(Humanoid), "ShowHandItems").Invoke(Body, new object[] { false, false });
            Chore = "";
            ChorePoint = null; // a walk target from past midnight is not this morning's business
            _nextChore = 0f;
        }

        /// <summary>
        /// Works through the cottage stages in a fixed order: site clearance, village access,
        /// ground preparation, then materials, then building. A pending earlier stage returns
        /// before any later one is looked at. In each stage, buying a tool comes first. The chore
        /// is set before its point is computed, and the result is true only if that point has a
        /// value.
        /// </summary>
        bool TryBuildCottage()
        {
            // Takes the first plot this person can build on whose BuildCottage chore is not
            // deferred. A deferred plot is also recorded as blocked work.
            CottagePlot plot = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && p.CanBuild(this) && CanTryChore("BuildCottage", p));
            if (!plot) return false;
            if (CottageClearance.Pending(plot))
            {
                if (CottageProcurement.BuyTool(this, plot)) return true;
                var obstruction = CottageClearance.Next(plot);
                // False when there is nothing left to clear or the obstruction's ClearSite chore
                // is deferred.
                return obstruction && TrySetChore("ClearSite", obstruction)
                    && (ChorePoint = CottageClearance.Point(plot, transform.position)).HasValue;
            }
            if (VillageAccess.Pending(plot))
            {
                if (CottageProcurement.BuyTool(this, plot)) return true;
                return TrySetChore("MakeAccess", plot)
                    && (ChorePoint = VillageAccess.WorkPoint(plot)).HasValue;
            }
            if (CottageGroundPreparation.Pending(plot))
            {
                if (CottageProcurement.BuyTool(this, plot)) return true;
                return TrySetChore("PrepareGround", plot)
                    && (ChorePoint = CottageGroundPreparation.Point(plot)).HasValue;
            }
            // Resource order is loose items to pick up, then buying a tool, then trees, then rock.
            // Each one is skipped if missing or deferred, and building is the last option.
            ItemDrop gathered = CottageProcurement.GatherTarget(this, plot);
            if (gathered && TrySetChore("HomeGather", gathered)) return true;
            if (CottageProcurement.BuyTool(this, plot)) return true;
            Component tree = CottageTimber.Target(this, plot);
            if (tree && TrySetChore("HomeChop", tree)) return true;
            Collider rock = CottageQuarry.Target(this, plot);
            if (rock && TrySetChore("HomeMine", rock)) return true;
            return TrySetChore("BuildCottage", plot);
        }

        bool TryTendFire(Vector3 home)
        {
            // Only a fire that HungryFire reports starts this work. Without one the method returns
            // false.
            var hungry = FamilyHome.HungryFire(home, this);
            if (hungry)
            {
                // If the person has no pack, this counts as carrying no fuel, so they go looking
                // for a supply. Fuel reserved for board jobs is not theirs to burn.
                var own = Pack != null && FamilyHome.UnreservedCount(Pack.GetInventory(), hungry.m_fuelItem.name) > 0;
                if (own)
                {
                    if (TrySetChore("Fire", hungry)) return true;
                }
                else
                {
                    var fuel = hungry.m_fuelItem.m_itemData;
                    // A single trip is capped at five units. If the fire needs 8, _fuelWanted is
                    // 5; if it needs 3, it is 3.
                    _fuelWanted = Math.Min(5, FamilyHome.FuelNeeded(hungry));
                    var source = FamilyHome.FuelChest(hungry, home, this);
                    // The chest's items are matched against the fire's fuel by shared name, not by
                    // item instance.
                    var sourceItem = source?.GetInventory().GetAllItems()
                        .FirstOrDefault(i => i.m_shared.m_name == fuel.m_shared.m_name);
                    if (sourceItem != null && BeginSupply(hungry, source, sourceItem, _fuelWanted)) return true;
                    var world = FamilyStockpile.FuelSource(this);
                    // The fallback is a source in the world, used only if the person has room to
                    // carry at least one unit of that fuel.
                    if (world && FamilyWork.CarryRoom(this, fuel) > 0 && TrySetChore("FetchFuel", world)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Offline, every actor has authority. When networked, authority needs a FamilyReplica
        /// marked Local, and a missing replica gives false.
        /// </summary>
        internal bool LocalAuthority =>
            DynastyPlugin.Instance.Network.Networked
                ? GetComponent<FamilyReplica>()?.Local ?? false
                : true;

        public float LabelHeight => Scale * 2.15f;

        public bool Recovering => Person != null && Person.RecoverySeconds > 0f;
        public bool CanFight => Person != null && Person.Age >= 13f && !Person.ArrivalPending && !Recovering && !IsElder;
        /// <summary>
        /// Both limits apply, so an ElderAge setting below 18 still makes people elders only from
        /// 18.
        /// </summary>
        public bool IsElder => Person != null && Person.Age >= Plugin.ElderAge.Value && Person.Age >= 18f;
        /// <summary>
        /// The configured health is scaled by a frailty factor of age, elder age and maximum age.
        /// </summary>
        public float MaxHealth => Plugin.ResidentHealth.Value * FamilyState.Frailty(Person.Age, Plugin.ElderAge.Value, Plugin.MaxAge.Value);
        public float Capacity => FamilyState.Capacity(Person, Plugin.CarryCapacity.Value, Plugin.ElderAge.Value, Plugin.MaxAge.Value);

        /// <summary>
        /// Adds up armor from equipped shoulder, chest, leg and helmet items only, so any other
        /// equipped item adds nothing. Without a body or inventory the total is 0.
        /// </summary>
        public float WornArmor
        {
            get
            {
                if (!Body || Body.GetInventory() == null) return 0f;
                float total = 0f;
                foreach (var item in Body.GetInventory().GetEquippedItems())
                {
                    if (item == null) continue;
                    var type = item.m_shared.m_itemType;
                    if (type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Chest
                        || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Helmet)
                        total += item.GetArmor();
                }
                return total;
            }
        }

        /// <summary>
        /// The `this` check returns null once the actor has been destroyed, instead of calling
        /// GetComponent on it.
        /// </summary>
        public Container Pack => this ? GetComponent<Container>() : null;
        public float GearWeight => Body && Body.GetInventory() != null ? Body.GetInventory().GetTotalWeight() : 0f;
        public float Load => PackWeight;
        /// <summary>
        /// Load is pack weight plus PersonalWeight. Worn gear in GearWeight is not part of it, so
        /// Overloaded compares only those two against Capacity.
        /// </summary>
        public float PackWeight => (Pack && Pack.GetInventory() != null ? Pack.GetInventory().GetTotalWeight() : 0f) + PersonalWeight;
        public bool Overloaded => Load > Capacity;

        /// <summary>
        /// Age bands: under 3 gives 0.35, under 13 gives 0.6, under 18 gives 0.88, and adults 1. A
        /// 10-year-old's label therefore sits at 0.6 × 2.15 = 1.29.
        /// </summary>
        internal float Scale => Person.Age < 3f ? 0.35f : Person.Age < 13f
            ? 0.6f : Person.Age < 18f ? 0.88f : 1f;
        /// <summary>
        /// Shows the activity, then WorkStatus on its own line if it is non-empty and differs, then
        /// a travel problem while its time window is open and it repeats neither of the others.
        /// </summary>
        internal string WorkDetails => Activity + (WorkStatus == "" || WorkStatus == Activity ? "" : "\n" + WorkStatus)
            + (Time.time < TravelProblemUntil && TravelProblem != "" && TravelProblem != WorkStatus ? "\n" + TravelProblem : "");
        internal bool AcceptsDeliveries => ((FamilyState.CanWork(Person) && Person.Order == "Home") || WorkingFollower)
            && !Recovering && Brain.CanSocialize;

        /// <summary>
        /// Same check as CanTryChore, but it does not set _sawBlockedWork.
        /// </summary>
        internal bool DestinationAllowed(string chore, Component target) =>
            target && !Deferred(ChoreKey(chore, target, null, target.transform.position));
        internal bool CanTryChore(string chore, Component target)
        {
            bool allowed = target && !Deferred(ChoreKey(chore, target, null, target.transform.position));
            if (!allowed) _sawBlockedWork = true;
            return allowed;
        }
        /// <summary>
        /// The key is the chore name plus the target's instance id, or else the mess Id, or else
        /// the point to one decimal. For example "Chop:-1234" or "Clean:(1.0, 2.0, 3.0)".
        /// </summary>
        static string ChoreKey(string chore, Component target, Mess mess, Vector3 point) =>
            chore + ":" + (target ? target.GetInstanceID().ToString() : mess?.Id ?? point.ToString("F1"));
        /// <summary>
        /// An entry whose time has passed no longer defers, even before it is removed.
        /// </summary>
        bool Deferred(string key) => _deferredChores.TryGetValue(key, out float until) && Time.time < until;
        bool TrySetChore(string chore, Component target)
        {
            if (!CanTryChore(chore, target)) return false;
            SetChore(chore, target); return true;
        }
        internal void ResetTravel() => _travel.Reset();
        /// <summary>
        /// Checks for a straight line of sight from about chest height to just above the work
        /// point. Hits on the person's own body are ignored. Hits on the target or its children are
        /// allowed, and any other hit blocks. Only IslandWork may have no target, and then every
        /// foreign hit blocks.
        /// </summary>
        internal bool ChorePathClear()
        {
            Vector3 point;
            if (ChorePoint is Vector3 value) point = value; else return false;
            if (Chore != "IslandWork" && !_choreTarget) return false;
            Component target = _choreTarget;
            // For a chest, the ray aims at the chest itself rather than the standing spot next to
            // it.
            if (Chore != "BoardWork" && target is Container) point = target.transform.position;
            Vector3 origin = transform.position + Vector3.up * 0.8f;
            Vector3 delta = point + Vector3.up * 0.6f - origin;
            foreach (var hit in Physics.RaycastAll(origin, delta.normalized, delta.magnitude,
                LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
            {
                if (hit.transform.IsChildOf(transform)) continue;
                if (!target || (hit.transform != target.transform && !hit.transform.IsChildOf(target.transform)))
                    return false;
            }
            return true;
        }

        internal bool TrackChoreTravel(float dt)
        {
            // Uses the chore point if there is one, otherwise the prey's current position. With
            // neither, there is nothing to track.
            Vector3? desired = ChorePoint ?? (Brain.Prey ? Brain.Prey.transform.position : (Vector3?)null);
            if (!desired.HasValue) return false;
            Vector3 work = desired.Value;
            // A hunt is keyed by its prey so that a stalled hunt defers only that animal.
            string key = ChoreKey(Chore, Chore == "Hunt" ? Brain.Prey : _choreTarget, _choreMess, work);
            if (!_travel.Stalled(key, Vector3.Distance(transform.position, work), dt)) return true;
            if (Chore == "Bed" && RemovedContentMigration.IsolatedTest)
                UnityEngine.Debug.Log("DYNASTIES_BED_STALLED " + BedTravelDiagnostic());
            // Expired keys are copied into an array first, because removing entries while
            // enumerating the dictionary would throw.
            foreach (var expired in _deferredChores
                .Where(pair => pair.Value <= Time.time).Select(pair => pair.Key).ToArray())
                _deferredChores.Remove(expired);
            // For the next 45 seconds CanTryChore refuses this chore on this target, so the chore
            // picker moves on to other work.
            _deferredChores[key] = Time.time + 45f;
            _hauling = false;
            if (Chore == "Chop" && _choreTarget)
            {
                string target = _choreTarget is TreeBase ? "marked tree" : _choreTarget is TreeLog ? "fallen log" : "stump";
                // Asks the game's pathfinder whether a full path exists, which separates "route
                // exists but movement stalled" from "no route".
                bool pathfindingRoute = Pathfinding.instance && Pathfinding.instance.HavePath(
                    transform.position, work, Brain.m_pathAgentType);
                 TravelProblem = (pathfindingRoute ? "Movement stalled on the route to " : "No walkable route to ")
                     + target + " (" + Mathf.CeilToInt(Vector3.Distance(transform.position, work))
                     + " m away). Check terrain, doors and obstacles. Trying other timber; retry in 45 seconds.";
                UnityEngine.Debug.Log("DYNASTIES_WOOD_ROUTE " + Person.Name + " target=" + _choreTarget.name
                    + " from=" + transform.position + " targetAt=" + _choreTarget.transform.position
                    + " workPoint=" + work + " fullPath=" + pathfindingRoute);
            }
            else TravelProblem = "Cannot reach " + (Chore == "FarmPlant" ? "planting spot" : Chore == "FarmFetch" ? "planting supplies" : Chore.ToLowerInvariant()) + ". Check doors, stairs and space around the target. Retrying later.";
            FailedWorkPoint = work;
            TravelProblemUntil = Time.time + 45f;
            // Chat notices come at most once every 30 seconds, even though each stall still
            // updates TravelProblem.
            if (Time.time >= _nextTravelNotice)
            {
                Plugin.Say(Person.Name + ": " + TravelProblem);
                _nextTravelNotice = Time.time + 30f;
            }
            // Clears all chore state and stops movement, so the next decision starts fresh.
            Chore = ""; ChorePoint = null; _choreTarget = null; _choreMess = null; Brain.Prey = null; _nextChore = 0f;
            _travel.Reset(); Body.SetMoveDir(Vector3.zero);
            return false;
        }
        void SetChore(string chore, Component target)
        {
            if (chore == "Mine" && target is Collider deposit && FamilyMining.Ore(deposit))
                MiningChest = FamilyMining.SourceChest(this, deposit);
            // Records the work priority at assignment. ContinueGathering ends a run as soon as the
            // priority no longer matches.
            _gatherPriority = Person.WorkPriority;
            _choreTarget = target;
            // Chests and beds get a standing point next to them. A bed falls back to its own
            // position if no point is found, and other targets use their own position.
            ChorePoint = target is Container chest ? FamilyHome.ContainerPoint(chest, transform.position)
                : target is Bed bed ? (FamilyHome.BedPoint(bed, transform.position) ?? bed.transform.position)
                : target.transform.position;
            Chore = chore;
        }
        internal void RefreshChorePoint()
        {
            // FarmPlant, BoardWork and ToolRepair keep the point they were given, and a missing
            // chore or target leaves the point as it is.
            if (Chore.Length == 0 || !_choreTarget || Chore == "FarmPlant" || Chore == "BoardWork" || Chore == "ToolRepair") return;
            if (Chore == "Bed" && _choreTarget is Bed bed)
            {
                ChorePoint = FamilyHome.BedPoint(bed, transform.position) ?? bed.transform.position;
                return;
            }
            if (Chore == "HomeBootstrap") { ChorePoint = AutonomousHousing.NextPoint(this); return; }
            if (Chore == "VillageBuild") return;
            // If no plot is found for ClearSite, this falls through to the generic point below.
            if (Chore == "ClearSite")
            {
                var plot = CottageProcurement.For(this);
                if (plot is not null) { ChorePoint = CottageClearance.Point(plot, transform.position); return; }
            }
            if (Chore == "MakeAccess" && _choreTarget is CottagePlot routePlot)
            {
                ChorePoint = VillageAccess.WorkPoint(routePlot);
                return;
            }
            if (Chore == "PrepareGround" && _choreTarget is CottagePlot prepPlot)
            {
                ChorePoint = CottageGroundPreparation.Point(prepPlot);
                return;
            }
            if (Chore == "GoldMine" && _choreTarget is GoldRock gold)
            {
                ChorePoint = gold.WorkPoint(transform.position);
                return;
            }
            // Woodcutting and mining chores use their specialist work points. A chest gets a point
            // next to it, and anything else uses the target's position.
            ChorePoint = (Chore == "Chop" || Chore == "HomeChop" || Chore == "HomeTimber")
                ? FamilyWoodcutting.WorkPoint(_choreTarget, transform.position)
                : (Chore == "Mine" || Chore == "HomeMine") ? FamilyMining.WorkPoint(_choreTarget, transform.position)
                : _choreTarget is Container chest ? FamilyHome.ContainerPoint(chest, transform.position) : _choreTarget.transform.position;
        }
        bool ContinueGathering()
        {
            // Decides whether the current gathering chore can go on without a new choice. A change
            // of work priority always ends it, as does any chore other than Chop, Gather or
            // Harvest.
            if (_gatherPriority != Person.WorkPriority) return false;
            if (Chore == "Chop" && _choreTarget is Component tree)
                return Person.WorkPriority == "Woodcutter" && Person.Age >= 13f && CanTryChore("Chop", tree)
                    && FamilyWoodcutting.Cuttable(this, tree) && FamilyWoodcutting.StorageRoom(this, tree);
            if (Chore == "Gather" && _choreTarget is ItemDrop item)
                return item && AcceptsWorkItem(item.m_itemData) && item.CanPickup() && FamilyWork.CanCarryMore(this, item)
                    && Vector3.Distance(Settlement.HomeFor(Person), item.transform.position) <= Plugin.WorkRange;
            if (Chore == "Harvest" && _choreTarget is Pickable plant)
                return plant && AcceptsWorkPrefab(plant.m_itemPrefab) && !plant.GetPicked()
                    && FamilyWork.CanHarvest(this, plant) && Vector3.Distance(Settlement.HomeFor(Person), plant.transform.position) <= Plugin.WorkRange;
            return false;
        }
        /// <summary>
        /// Recomputes the working spot much like RefreshChorePoint, but only as a local value,
        /// without changing ChorePoint. Reach needs the person within 2.1 m of the spot, and the
        /// spot within an allowed distance of home.
        /// </summary>
        bool ChoreInReach()
        {
            Vector3 point;
            if (ChorePoint is Vector3 value) point = value; else return false;
            if (!_choreTarget) return false;
            if (Chore == "HomeBootstrap") point = AutonomousHousing.NextPoint(this);
            else if (Chore == "VillageBuild") { } // a village build keeps the point it was given
            else if (Chore == "ClearSite" && CottageProcurement.For(this) is CottagePlot plot)
                point = CottageClearance.Point(plot, transform.position);
            else if (Chore == "MakeAccess" && _choreTarget is CottagePlot accessPlot) point = VillageAccess.WorkPoint(accessPlot);
            else if (Chore == "PrepareGround" && _choreTarget is CottagePlot preparationPlot) point = CottageGroundPreparation.Point(preparationPlot);
            else if (Chore == "GoldMine" && _choreTarget is GoldRock gold) point = gold.WorkPoint(transform.position);
            else if (Chore != "BoardWork" && _choreTarget is Container chore) point = FamilyHome.ContainerPoint(chore, transform.position);
            else if (Chore != "BoardWork" && Chore != "ToolRepair") point = (Chore == "Chop" || Chore == "HomeChop" || Chore == "HomeTimber")
                    ? FamilyWoodcutting.WorkPoint(_choreTarget, transform.position)
                    : (Chore == "Mine" || Chore == "HomeMine") ? FamilyMining.WorkPoint(_choreTarget, transform.position)
                    : _choreTarget is Container usedChest ? FamilyHome.ContainerPoint(usedChest, transform.position) : _choreTarget.transform.position;
            // A chest that cannot be reached from here is never in reach, whatever the distance.
            if (Chore != "BoardWork" && _choreTarget is Container reachableChest
                && !FamilyHome.CanReachContainer(transform.position, reachableChest)) return false;
            // Household chores must sit within HomeRadius of home, and all other chores within
            // WorkRange.
            float near = Chore == "FetchFood" || Chore == "RestockFood" || Chore == "FetchSupplies" || Chore == "Meal" || Chore == "Store"
                || Chore == "Fire" || Chore == "Bed" || Chore == "Clean"
                ? Plugin.HomeRadius.Value : Plugin.WorkRange;
            // A working follower's mining, gathering and storing is measured against the
            // expedition marker: the spot must lie within 22 m of it.
            if (WorkingFollower && (Chore == "Mine" || Chore == "Gather" || Chore == "Store"))
                return Vector3.Distance(transform.position, point) <= 2.1f
                    && ExpeditionMarker && Vector3.Distance(ExpeditionMarker.transform.position, point) <= 22f;
            // Meals, fetching food, and supplies or storage at an accessible chest near
            // Plugin.Home also count when the spot is near Plugin.Home rather than the person's
            // own home.
            return Vector3.Distance(transform.position, point) <= 2.1f
                && (Vector3.Distance(Settlement.HomeFor(Person), point) <= near
                || ((Chore == "Meal" || Chore == "FetchFood" || ((Chore == "FetchSupplies" || Chore == "Store")
                    && FamilyHome.AccessibleChests(Plugin.Home).Contains(_choreTarget as Container)))
                    && Vector3.Distance(Plugin.Home, point) <= near));
        }
        internal bool ContainerOutOfReach =>
            Chore != "BoardWork" && _choreTarget is Container chest
            && !FamilyHome.CanReachContainer(transform.position, chest);
        /// <summary>
        /// How close the person must get: 0.25 m for tool repair, 1.6 m for HomeSupply, 0.8 m for a
        /// chest outside BoardWork, 0.35 m for a bed, and 2 m otherwise.
        /// </summary>
        internal float ChoreRange => Chore == "ToolRepair" ? 0.25f : Chore == "HomeSupply" ? 1.6f : Chore != "BoardWork" && _choreTarget is Container ? 0.8f : Chore == "Bed" ? 0.35f : 2f;
        internal bool WaitingForChore => Time.time < _actionUntil;

        /// <summary>
        /// Builds a person from the shared template at their saved position. The Humanoid and
        /// FamilyAI are linked back to this actor before health, appearance and pack are applied.
        /// </summary>
        public static FamilyActor Create(Person person, DynastyPlugin plugin)
        {
            EnsureTemplate();
            var pos = new Vector3(person.X, person.Y, person.Z);
            var go = Instantiate(_template, pos, Quaternion.identity);
            var actor = go.GetComponent<FamilyActor>();
            actor.Person = person; actor.Plugin = plugin;
            actor.Body = go.GetComponent<Humanoid>(); actor.Brain = go.GetComponent<FamilyAI>();
            actor.Brain.Resident = actor;
            actor.Body.m_name = person.Name;
            actor.Body.SetMaxHealth(actor.MaxHealth);
            // The saved fraction is clamped to 0–1 and the result is at least 1 health. A fraction
            // of 0 gives 1, and 1.5 gives full health.
            actor.Body.SetHealth(Mathf.Max(1, Mathf.Clamp01(person.HealthFraction) * actor.MaxHealth));
            FamilyAppearance.Apply(actor.Body, person);
            actor.LoadPack();
            // The root transform moves a stopped Humanoid, but its visible body needs an active animator.
            var animator = go.GetComponentInChildren<Animator>(true);
            animator.enabled = true; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Stamp is called last, after person, health, appearance and pack have been set.
            actor.GetComponent<FamilyReplica>().Stamp();
            return actor;
        }
    }
}

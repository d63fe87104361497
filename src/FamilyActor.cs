/*
 * Runs one family member's in-world behaviour as a Unity component, and this part holds the
 * resident's per-actor state plus the routines that choose and carry out their work. Planning
 * methods usually call TrySetChore and set ChorePoint only after it succeeds; on failure they
 * clear Chore and ChorePoint and explain why in WorkStatus or a request's Blocker. Timers are
 * absolute Time.time deadlines checked against the current time. Sleeping is a loop: SleepInBed
 * sets _sleeping, and FixedUpdate then re-anchors the actor to the bed on every physics step until
 * the bed is gone or the person dies, when WakeFromBed runs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SceneManagement = UnityEngine.SceneManagement.SceneManager;
using TMPText = TMPro.TMP_Text;
namespace ZalvaTor
{
    public sealed partial class FamilyActor : MonoBehaviour
    {
        /// <summary>
        /// Deadline for the next board search in PlanEquipmentNotice; it is pushed 60 seconds ahead
        /// before each search, even one that finds nothing.
        /// </summary>
        float _nextEquipmentNotice;
        /// <summary>
        /// Scan deadlines for AutoLootNearby. Each is pushed 0.2 seconds ahead when it fires,
        /// unless a forced call skips the wait.
        /// </summary>
        float _nextLoot, _nextConstructionLoot;
        /// <summary>
        /// Radius of the item scan around the actor's chest-height centre, and also the farthest
        /// distance from which a cached drop may still be pulled in.
        /// </summary>
        internal const float AutoLootRadius = 3.5f;
        /// <summary>
        /// Cached construction parts and the prefab names of their materials. The set is rebuilt
        /// only when the home's Parts array reference changes.
        /// </summary>
        CottagePart[] _constructionParts;
        HashSet<string> _constructionMaterials;
        /// <summary>
        /// _sleepGravity keeps the rigidbody's useGravity value from before sleeping, because
        /// AnchorToBed forces gravity off for the whole sleep.
        /// </summary>
        Bed _sleepBed; bool _sleeping, _sleepGravity;
        /// <summary>
        /// Where the actor stood when sleep began.
        /// </summary>
        Vector3 _bedApproach;
        public Person Person;
        public Humanoid Body;
        public FamilyAI Brain;
        internal DynastyPlugin Plugin;
        float _awayTimer;
        bool _equipped, _saidGoodnight;
        internal FamilyActor SocialPartner;
        internal float SocialUntil, SocialLineAt;
        bool _sawBlockedWork;
        bool _hauling;
        internal Vector3? FailedWorkPoint;
        internal float TravelProblemUntil;
        float _nextTravelNotice;
        /// <summary>
        /// Returns true only when a wood-fetching chore for the actor's own cold hearth was
        /// assigned. It returns false without touching the chore when no eligible hearth exists,
        /// and after clearing the chore when no plan works, so the caller goes on to other work.
        /// </summary>
        bool TryWarmOwnHome()
        {
            Fireplace hearth = AutonomousHousing.HearthEligible(this)
                ? AutonomousHousing.OwnColdHearth(this) : null;
            if (hearth is null) return false;
            var (hearthChore, hearthWood, hearthPoint) = AutonomousHousing.WarmPlan(this, hearth);
            // Needs both a live wood target and a non-empty chore name. ChorePoint is set only
            // after TrySetChore accepts the chore.
            if (hearthWood && hearthChore != "" &&
                TrySetChore(hearthChore, hearthWood))
            {
                ChorePoint = hearthPoint; return true;
            }
            Chore = ""; ChorePoint = null;
            WorkStatus = "My hearth needs wood from a reachable permitted supply; seeking other useful work";
            return false;
        }
        Component _choreTarget;
        Mess _choreMess;
        internal Vector3? ChorePoint;
        internal Container MiningChest;
        float _nextChore, _actionUntil, _absence;
        static GameObject _template, _holder;
        static ZNetScene _scene;
        Container _foodSource, _foodDestination;
        int _foodAmount;
        float _foodUntil;
        CookingStation _watchingFood;
        float _watchFoodUntil;
        int _islandExitStage;
        float _nextIslandAnimation;
        Vector3? _blockedHome;
        float _retryHomeAt;
        static int _crowdBucketCount;
        static float _crowdSnapshotUntil;
        float _nextCrowdStep;
        Vector3 _crowdStep;
        internal float CrowdYieldUntil;
        Inventory _personal;
        Vector3? _gatherPoint;
        Vector3 _gatherCenter;
        float _gatherUntil, _gatherArrived, _nextEveningCheck;
        bool _gatherMeal;
        float _nextStuckRecovery, _lastRecoveryAttempt;
        Component _supplyDestination;
        Container _supplySource;
        int _supplyAmount;
        float _supplyUntil;
        internal FarmMarker _farmMarker;
        Container _farmSource;
        Vector3 _farmPoint;
        float _nextServiceOfferCheck;
        /// <summary>
        /// Pulls nearby loose items toward the actor and gathers them. It exits early when the
        /// actor is on an island under a Home order, is sleeping or recovering, cannot work, has an
        /// order other than Home or Follow, cannot socialize, or has no free pack. The sphere scan
        /// result is cached in _nearLoot and reused between scans, so each drop is checked again
        /// below.
        /// </summary>
        internal void AutoLootNearby(bool force = false, float dt = 0.02f)
        {
            if ((Person.IslandId != "" && Person.Order == "Home") || Sleeping || Recovering ||
                !FamilyState.CanWork(Person) ||
                (Person.Order != "Home" && Person.Order != "Follow") ||
                !Brain.CanSocialize || Pack == null || Pack.IsInUse()) return;
            Vector3 center = transform.position + Vector3.up;
            if (force || Time.time >= _nextLoot)
            {
                _nextLoot = Time.time + .2f;
                // Uses colliders on the item layer, triggers included, and maps each to its
                // ItemDrop through the rigidbody or a parent. Distinct removes repeats, since one
                // item can have several colliders.
                _nearLoot = Physics.OverlapSphere(center, AutoLootRadius, LayerMask.GetMask("item"), QueryTriggerInteraction.Collide)
                    .Select(c => c.attachedRigidbody ? c.attachedRigidbody.GetComponent<ItemDrop>() : c.GetComponentInParent<ItemDrop>())
                    .Where(d => d).Distinct().ToArray();
            }
            // Construction materials count only while the resident is building a home. The Cost
            // key set is the list of materials the build still accepts.
            var home = Person.BuildingHome ? CottageProcurement.For(this) : null;
            if (home && _constructionParts != home.Parts)
            {
                _constructionParts = home.Parts;
                _constructionMaterials = new HashSet<string>(Cottage.Cost(_constructionParts, true).Keys);
            }
            bool collectConstruction = force || Time.time >= _nextConstructionLoot;
            if (collectConstruction) _nextConstructionLoot = Time.time + .2f;
            foreach (var drop in _nearLoot)
            {
                // Drops that match a construction material always skip the normal pickup path.
                // When the 0.2-second gate has not opened they are simply passed over on this
                // call.
                if (drop && home && _constructionMaterials.Contains(FamilyGear.PrefabName(drop.m_itemData)))
                {
                    if (collectConstruction) CottageProcurement.Gather(this, home, drop);
                    continue;
                }
                var accepted = VillageRequestRuntime.Active(this);
                // Under a Home order a drop is taken only if the active accepted request collects
                // that prefab; under Follow any drop qualifies. The rest of the test rechecks the
                // radius, because the cache can be up to 0.2 seconds old. Under Home the drop must
                // also lie within WorkRange of home.
                if (Person.Order != "Home" || (accepted != null && drop &&
                    accepted.Collects(FamilyGear.PrefabName(drop.m_itemData)))) if (drop && drop.m_autoPickup && !drop.IsPiece() &&
                    AcceptsWorkItem(drop.m_itemData) &&
                    Vector3.Distance(drop.transform.position, center) <= AutoLootRadius &&
                    !drop.InTar() && (Person.Order != "Home" || Vector3.Distance(
                        Settlement.HomeFor(Person), drop.transform.position) <= Plugin.WorkRange) &&
                    PrivateArea.CheckAccess(drop.transform.position) &&
                    FamilyWork.CanCarryMore(this, drop))
                {
                    var rv = drop.GetComponent<ZNetView>();
                    if (rv && rv.IsValid())
                    {
                        // A drop this client cannot pick up yet has its ownership requested and is
                        // tried again on a later call.
                        if (!drop.CanPickup(true)) { drop.RequestOwn(); continue; }
                        // A line from just above the drop to the actor's centre must be clear of
                        // solid layers. Hits on the drop itself or on the actor's own colliders do
                        // not count as blockers.
                        if (Physics.Linecast(drop.transform.position + Vector3.up * .1f, center,
                            out var hit, LayerMask.GetMask("piece", "terrain", "Default", "static_solid"),
                            QueryTriggerInteraction.Ignore) &&
                            !hit.transform.IsChildOf(drop.transform) &&
                            !hit.transform.IsChildOf(transform))
                            continue;
                        // Moves the drop 15 units per second, with dt capped at 0.1. At the
                        // default dt of 0.02 that is 0.3 units per call, so a drop 3 units away
                        // reaches the 0.3 pickup distance in about nine calls.
                        drop.transform.position = Vector3.MoveTowards(drop.transform.position, center,
                            15f * Mathf.Clamp(dt, 0f, .1f));
                        if (Vector3.Distance(drop.transform.position, center) <= .3f)
                            FamilyWork.Gather(this, drop);
                    }
                }
            }
        }
        /// <summary>
        /// True means housing decided this cycle, either by giving a chore or by deliberately
        /// idling. False hands control to other work.
        /// </summary>
        bool TryAutonomousHousing()
        {
            if (!AutonomousHousing.Eligible(this)) return false;
            // Records the home origin once and persists it: the site origin if a site exists,
            // otherwise the actor's current position.
            if (!Person.HasHomeOrigin)
            {
                var siteNow = AutonomousHousing.Site(this);
                var origin = siteNow == null ? transform.position
                    : new Vector3(siteNow.OriginX, siteNow.OriginY, siteNow.OriginZ);
                Person.HasHomeOrigin = true;
                Person.HomeOriginX = origin.x;
                Person.HomeOriginY = origin.y;
                Person.HomeOriginZ = origin.z;
                Plugin.Persist();
            }
            // A new site is started only when the resident is not already building and has no
            // HomeSite. If the start fails, other work is allowed.
            if (!Person.BuildingHome && Person.HomeSite == null &&
                !AutonomousHousing.Start(this)) return false;
            // With no site, housing keeps the actor idle unless the resident is flagged as
            // building, in which case false lets other work run.
            if (AutonomousHousing.Site(this) == null)
            {
                Chore = "";
                ChorePoint = null;
                return !Person.BuildingHome;
            }
            var home = CottageProcurement.For(this);
            // A paused build only changes the status text; planning below still runs.
            if (home != null && home.Paused)
                WorkStatus = "My construction is paused: " + home.Problem;
            var (chore, wood, point) = AutonomousHousing.Plan(this, home);
            if (wood && chore != "" && TrySetChore(chore, wood))
            {
                ChorePoint = point; return true;
            }
            // When no chore could be set while building, the actor is freed for other work unless
            // a bootstrap step is pending. In that case it waits idle and returns true.
            if (Person.BuildingHome &&
                !AutonomousHousing.PendingBootstrap(this, CottageProcurement.For(this)))
                return false;
            Chore = ""; ChorePoint = null;
            return true;
        }
        /// <summary>
        /// Always returns true, so the caller treats the request as handled. Failures show only in
        /// q.Blocker and WorkStatus. For example, Task "Delivery" with 3 of 10 delivered reads
        /// "Delivery board job: 3/10".
        /// </summary>
        internal bool PlanBoardJob(VillageRequest q)
        {
            var (target, point, chore) = BoardJobs.Plan(this, q);
            if (!target)
            {
                Chore = ""; ChorePoint = null;
                return true;
            }
            if (!TrySetChore(chore, target))
            {
                q.Blocker = WorkStatus = "Cannot reach the board job target";
                return true;
            }
            ChorePoint = point;
            WorkStatus = q.Task + " board job: " + q.Delivered + "/" + q.Quantity;
            return true;
        }
        bool PlanEquipmentNotice()
        {
            if (!EquipmentRequests.ReadyToVisit(this)) return false;
            // A visit already under way with a live target is kept without a new search.
            if (Chore == "EquipmentNotice" && _choreTarget) return true;
            if (Time.time < _nextEquipmentNotice) return false;
            _nextEquipmentNotice = Time.time + 60f;
            var gathered = Plugin.Family.Requests.FirstOrDefault(q =>
                q.Task == "Equipment" && q.Employer == Person.Id && NoticeStorage.HasGoods(q));
            // && binds tighter than ||, so a request qualifies when it is already satisfied, or
            // when it is open, help-eligible and affordable from the resident's coins at the
            // item's price.
            var request = Plugin.Family.Requests.FirstOrDefault(q => q.Task == "Equipment" &&
                q.Employer == Person.Id && (q.State == "Open" || q.State == "Accepted") &&
                (EquipmentRequests.Satisfied(this, q.Item) ||
                 q.State == "Open" && EquipmentRequestRules.Help(q) &&
                 EquipmentRequestRules.Funded(PersonalCoins, EquipmentRequestRules.Price(q.Item))));
            if (gathered == null && request == null && !EquipmentRequests.CanPost(this)) return false;
            // Prefers the board holding gathered goods, then the qualifying request's board.
            // Otherwise it picks the nearest allowed, accessible board within WorkRange of home,
            // for posting a new request.
            var board = gathered != null ? VillageRequestRuntime.Board(gathered.Board) :
                request != null ? VillageRequestRuntime.Board(request.Board) :
                SceneIndex.Get<SettlementBoard>().Where(b => b && VillagePieceAccess.Allows(b) &&
                    PrivateArea.CheckAccess(b.transform.position) &&
                    Vector3.Distance(Settlement.HomeFor(Person), b.transform.position) <= Plugin.WorkRange)
                .OrderBy(b => Vector3.Distance(transform.position, b.transform.position)).FirstOrDefault();
            // The board must carry a Container, because the chore target is set to that component.
            if (!board || !TrySetChore("EquipmentNotice", board.GetComponent<Container>())) return false;
            WorkStatus = gathered != null ? "Collecting my equipment from the board" : "Visiting the board to request missing equipment or help";
            return true;
        }
        /// <summary>
        /// Does nothing if the target has been destroyed or has no SettlementBoard.
        /// </summary>
        void VisitEquipmentNotice()
        {
            var board = _choreTarget ? _choreTarget.GetComponent<SettlementBoard>() : null;
            if (board) EquipmentRequests.Visit(this, board);
        }
        /// <summary>
        /// Always returns true. It either starts the delivery or records why not, first for a
        /// missing board and then for a reason from CanSupply. A failed route leaves the chore
        /// unset so a later pass can retry.
        /// </summary>
        internal bool PlanEquipmentDelivery(VillageRequest request)
        {
            var board = VillageRequestRuntime.Chest(request);
            if (!board)
            {
                Chore = ""; ChorePoint = null;
                request.Blocker = WorkStatus = "The equipment delivery board is unavailable";
                return true;
            }
            if (!EquipmentRequests.CanSupply(this, request, out var why))
            {
                Chore = ""; ChorePoint = null;
                request.Blocker = WorkStatus = why; return true;
            }
            if (TrySetChore("EquipmentDelivery", board))
            {
                request.Blocker = "";
                WorkStatus = "Delivering my spare equipment to the board";
            }
            else request.Blocker = WorkStatus =
                "Cannot reach the equipment delivery board; retrying after the blocked route clears";
            return true;
        }
        /// <summary>
        /// Delivers only while the target is still a container and the active request is still an
        /// Equipment task.
        /// </summary>
        void DeliverEquipment()
        {
            var board = _choreTarget as Container;
            var request = board ? VillageRequestRuntime.Active(this) : null;
            if (request != null && request.Task == "Equipment")
                EquipmentRequests.Deliver(this, request, board);
        }
        /// <summary>
        /// Reports whether farming is worth choosing: a cultivator must be carried in the body or
        /// personal inventory, and then either a ripe crop the resident may harvest as a Farmer, or
        /// a plantable marker slot, must lie within WorkRange of home.
        /// </summary>
        bool HasCareerFarmWork(Vector3 home)
        {
            var carried = Body.GetInventory().GetAllItems().Concat(PersonalInventory.GetAllItems());
            if (!carried.Any(FamilyFarming.IsCultivator)) return false;
            if (SceneIndex.Get<Pickable>().Any(p => p && Vector3.Distance(home, p.transform.position) <= Plugin.WorkRange &&
                 !p.GetPicked() && PrivateArea.CheckAccess(p.transform.position) &&
                 FamilyFarming.MayHarvest(this, p, "Farmer"))) return true;
            foreach (var marker in SceneIndex.Get<FarmMarker>().Where(f => f && f.Active && Vector3.Distance(home, f.transform.position) <= Plugin.WorkRange))
            {
                string input = FamilyFarming.Input(marker);
                // Only the pack inventory is checked for a carried planting input.
                bool carriedInput = Pack.GetInventory().GetAllItems().Any(i =>
                    i.m_dropPrefab && i.m_dropPrefab.name == input);
                var inputChest = carriedInput ? null : FamilyHome.AccessibleChests(home)
                    .FirstOrDefault(c => c.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == input));
                // A marker counts only when its planting input is carried or found in a reachable
                // chest near home.
                if (!carriedInput && !inputChest) continue;
                // A slot qualifies when its ground is open for planting; ripe crops are counted
                // above.
                if (marker.Slots().Any(g => PrivateArea.CheckAccess(g) && FamilyFarming.Ground(marker, g, out _, out _)))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Periodic career decision for an independent resident. It is skipped when networked, when
        /// the brain cannot socialize, or when the resident is not eligible. It runs only under a
        /// Home order with work enabled once PlayedSeconds reaches NextWorkDecision.
        /// </summary>
        internal void RefreshIndependentWork()
        {
            FamilyState family = Plugin.Family;
            if (Plugin.Network.Networked || !Brain.CanSocialize ||
                !SettlerAgency.Eligible(family, Person, Plugin.ElderAge.Value)) return;
            // Turning on the default independence is saved right away, even if no decision
            // follows.
            if (SettlerAgency.EnableDefault(family, Person, Plugin.ElderAge.Value)) Plugin.Persist();
            if (!Person.IndependentWork || Person.Order != "Home" || !Person.Works ||
                family.PlayedSeconds < Person.NextWorkDecision) return;
            ResidentCareers.Credit(family, Person);
            if (VillageRequestRuntime.Active(this) != null)
            {
                Person.Intention = "Fulfilling an accepted village request";
                return;
            }
            var home = Settlement.HomeFor(Person);
            var loose = SceneIndex.Get<ItemDrop>().Where(d =>
                d && Vector3.Distance(home, d.transform.position) <= Plugin.WorkRange &&
                PrivateArea.CheckAccess(d.transform.position) &&
                AcceptsWorkItem(d.m_itemData) &&
                !d.IsPiece() && !d.InTar()).ToArray();
            var pickables = SceneIndex.Get<Pickable>().Where(p => p &&
                Vector3.Distance(home, p.transform.position) <= Plugin.WorkRange &&
                PrivateArea.CheckAccess(p.transform.position) &&
                p.CanBePicked()).ToArray();
            // Food stock adds up food stacks from the personal inventory and the pack, plus every
            // meal-allowed stack in the chests near home. A single cooked item in the pack and
            // nothing else gives 1, which is below 2 and so marks FoodShort.
            int foodStock = PersonalInventory.GetAllItems().Where(i => i != null &&
                i.m_shared != null && i.m_shared.m_food > 0f &&
                FamilyMeals.Allowed(Person, i))
                .Sum(i => i.m_stack) + (Pack?.GetInventory().GetAllItems().Where(i => i != null &&
                    i.m_shared != null && i.m_shared.m_food > 0f &&
                    FamilyMeals.Allowed(Person, i)).Sum(i => i.m_stack) ?? 0) +
                FamilyHome.AccessibleChests(home).Sum(c => c.GetInventory().GetAllItems().Where(i => FamilyMeals.Allowed(Person, i)).Sum(i => i.m_stack));
            // The Target previews can overwrite WorkStatus, so it is saved and restored. These
            // calls only probe availability.
            string oldChore = WorkStatus; var preview = FamilyWoodcutting.Target(this); var miningPreview = FamilyMining.Target(this);
            WorkStatus = oldChore;
            bool canLog = preview && Cottage.WalkRoute(transform.position, FamilyWoodcutting.WorkPoint(preview, transform.position));
            bool canMine = miningPreview && Cottage.WalkRoute(transform.position,
                FamilyMining.WorkPoint(miningPreview, transform.position));
            bool mineStone = canMine && FamilyMining.Drops(miningPreview)?.m_drops.Any(d =>
                d.m_item && d.m_item.name == "Stone") == true;
            bool canForage = pickables.Any(p => !FamilyFarming.IsProduce(p.m_itemPrefab.name) && FamilyMeals.Allowed(Person,
                    FamilyGear.Build(new PackItem { Prefab = p.m_itemPrefab.name })) && FamilyWork.CanHarvest(this, p) &&
                Cottage.WalkRoute(transform.position, p.transform.position)) ||
                loose.Any(d => FamilyMeals.Allowed(Person, d.m_itemData) && FamilyWork.CanCarryMore(this, d) &&
                    Cottage.WalkRoute(transform.position, d.transform.position));
            var preyCandidate = FamilyHunting.Ready(this, null) ?
                FamilyWork.Quarry(home, transform.position) : null;
            bool canHunt = preyCandidate && CanTryChore("Hunt", preyCandidate) &&
                Cottage.WalkRoute(transform.position, preyCandidate.transform.position);
            var household = RequestEmployment.Choose(this);
            // Maps a chosen household job to a contract: HuntLoot gives "Hunt", Plant gives
            // "Farmer", any other non-Delivery task gives "General", and a Delivery gets its role
            // from the item. No job gives "".
            string contract = household == null ? "" : household.HuntLoot ? "Hunt" :
                household.Task == "Plant" ? "Farmer" : household.Task != "Delivery" ? "General" :
                RequestEmployment.Role(household.Item);
            var options = new SettlerWorkOptions { Farming = HasCareerFarmWork(home), FoodShort = foodStock < 2,
                Forage = canForage, Wood = loose.Any(d => FamilyGear.PrefabName(d.m_itemData) == "Wood") ||
                    pickables.Any(p => p.m_itemPrefab.name == "Wood"),
                Stone = loose.Any(d => FamilyGear.PrefabName(d.m_itemData) == "Stone"),
                Flint = loose.Any(d => FamilyGear.PrefabName(d.m_itemData) == "Flint"), Logging = canLog, Mining = canMine,
                Hunting = canHunt, Contract = contract };
            // False means the current work stays. A new decision drops the chore, prey, supply,
            // farm intent and travel state, then persists.
            if (!SettlerAgency.Decide(family, Person, options, Plugin.ElderAge.Value)) return;
            Chore = ""; ChorePoint = null; _choreTarget = null; Brain.Prey = null;
            CancelSupply(); ClearFarmIntent(); ResetTravel(); Plugin.Persist();
        }
        /// <summary>
        /// Returns true only when SettlerAgency starts a break. The schedule fields are compared
        /// before and after, so a rescheduled break is persisted even when none starts.
        /// </summary>
        internal bool TrySocialBreak()
        {
            FamilyState state = Plugin.Family;
            double before = Person.NextSocialBreak, beforeUntil = Person.SocialBreakUntil;
            // A break is the resident's own choice when they have no pressing duty.
            bool chat = !Plugin.Network.Networked && !EnvMan.IsNight() && Brain.CanSocialize &&
                Chore == "" && !IsGathering && VillageRequestRuntime.Active(this) == null &&
                FamilyWork.ResourceCargo(this) == 0 &&
                !FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value);
            // chat is true only by day, offline, with no chore, gathering, accepted request or
            // carried resources, and when no meal is due.
            bool started = SettlerAgency.SocialBreak(state, Person, Plugin.ElderAge.Value, chat);
            if (before != Person.NextSocialBreak || beforeUntil != Person.SocialBreakUntil) Plugin.Persist();
            if (!started) return false;
            ChorePoint = null;
            Brain.Prey = null;
            WorkStatus = "Taking a short break to spend time with neighbours";
            return true;
        }
        /// <summary>
        /// Freezes or releases an arriving actor by toggling the brain, body, physics and intro
        /// animation together.
        /// </summary>
        internal void SetArrivalSuspended(bool suspended)
        {
            Brain.enabled = !suspended;
            Body.enabled = !suspended;
            var body = GetComponent<Rigidbody>();
            // When resuming, the body is made non-kinematic before the velocities are zeroed. When
            // suspending, the velocities are zeroed while it is still dynamic and it becomes
            // kinematic afterwards.
            if (!suspended) body.isKinematic = false;
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = suspended;
            body.detectCollisions = !suspended;
            GetComponent<ZSyncAnimation>().SetBool("intro", suspended);
            // On release the actor re-equips, drops any target, stops moving and clears travel
            // state so stale pre-arrival plans are not followed.
            if (!suspended)
            {
                Body.EquipBestWeapon(null, null, null, null);
                Brain.ClearTarget();
                Body.SetMoveDir(Vector3.zero);
                ResetTravel();
            }
        }
        /// <summary>
        /// Each physics step while asleep, the actor is pinned to a bed that still exists for a
        /// living person; otherwise it wakes.
        /// </summary>
        void FixedUpdate() { if (_sleeping) { if (_sleepBed && Person.Alive) AnchorToBed(); else WakeFromBed(); } }
        internal bool Sleeping => _sleeping;
        /// <summary>
        /// Also false when the household bed claim now resolves to a different bed for this person.
        /// </summary>
        internal bool SleepBedValid => _sleepBed && FamilyHome.CanSleep(_sleepBed) &&
            FamilyHome.ClaimBed(Person, Settlement.HomeFor(Person), Plugin.Family) == _sleepBed;
        /// <summary>
        /// Uses the same acceptance test as SleepInBed, so a true value means SleepInBed will not
        /// reject the bed.
        /// </summary>
        internal bool CanSleepHere
        {
            get
            {
                return _choreTarget is Bed bed && bed && ChoreInReach() && ChorePathClear() &&
                    FamilyHome.CanReachBed(transform.position, bed) && FamilyHome.CanSleep(bed);
            }
        }
        /// <summary>
        /// Debug text for bed approach. It raycasts from 0.8 above the actor to 0.6 above the
        /// approach point, or the bed if there is none. It lists colliders that are not the actor's
        /// or the bed's, named by their Piece or their root object.
        /// </summary>
        internal string BedTravelDiagnostic()
        {
            if (!(_choreTarget is Bed bed)) return "No current bed target";
            Vector3 origin = transform.position + Vector3.up * .8f;
            Vector3 to = (ChorePoint ?? bed.transform.position) + Vector3.up * .6f - origin;
            var hits = Physics.RaycastAll(origin, to.normalized, to.magnitude,
                LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore)
                .Where(h => !h.transform.IsChildOf(transform) && !h.transform.IsChildOf(bed.transform))
                .Select(h => h.collider.name + "/" + (h.collider.GetComponentInParent<Piece>()?.name ??
                    h.transform.root.name));
            return "person=" + Person.Id + " at=" + transform.position + " bed=" +
                bed.transform.position + " approach=" + ChorePoint + " inReach=" + ChoreInReach() +
                " clear=" + ChorePathClear() + " reachBed=" +
                FamilyHome.CanReachBed(transform.position, bed) + " usable=" +
                FamilyHome.CanSleep(bed) + " hits=" + string.Join(",", hits);
        }
        internal void SleepInBed()
        {
            if (!(_choreTarget is Bed bed) || !bed || !ChoreInReach() || !ChorePathClear() ||
                !FamilyHome.CanReachBed(transform.position, bed) || !FamilyHome.CanSleep(bed))
            {
                // The rejection is logged only in isolated test runs.
                if (RemovedContentMigration.IsolatedTest)
                    Debug.Log("DYNASTIES_BED_REJECT " + BedTravelDiagnostic());
                DeferFailedInteraction("Cannot use this bed now. Check shelter, warmth and access; trying other household needs before retrying.");
                Chore = ""; ChorePoint = null; _choreTarget = null; _choreMess = null;
                // Resetting _nextChore to zero lets the next planning pass pick other needs at
                // once.
                _nextChore = 0f; Body.SetMoveDir(Vector3.zero);
                return;
            }
            _bedApproach = transform.position;
            _sleepBed = bed;
            _sleeping = true;
            Rigidbody body = GetComponent<Rigidbody>();
            _sleepGravity = body.useGravity;
            body.useGravity = false;
            // The bed's colliders are stored on the actor, and every actor/bed collider pair
            // ignores collisions, so snapping into the bed does not push the actor out.
            _bedColliders = bed.GetComponentsInChildren<Collider>();
            foreach (var actorCollider in GetComponentsInChildren<Collider>())
                foreach (var bedCollider in _bedColliders)
                    if (actorCollider && bedCollider)
                        Physics.IgnoreCollision(actorCollider, bedCollider, true);
            Body.SetMoveDir(Vector3.zero);
            Body.SetRun(false);
            Body.HideHandItems(false, true);
            GetComponent<ZSyncAnimation>().SetBool("attach_bed", true);
            AnchorToBed();
        }
        /// <summary>
        /// Snaps both the transform and the rigidbody to the bed's spawn point, keeps gravity off
        /// and zeroes all motion. Because it runs every FixedUpdate, physics drift cannot move the
        /// sleeper.
        /// </summary>
        void AnchorToBed()
        {
            Transform spawn = _sleepBed.m_spawnPoint;
            transform.SetPositionAndRotation(spawn.position, spawn.rotation);
            var body = GetComponent<Rigidbody>();
            body.position = spawn.position;
            body.rotation = spawn.rotation;
            body.useGravity = false;
            body.linearVelocity = body.angularVelocity = Vector3.zero;
        }
    }
}

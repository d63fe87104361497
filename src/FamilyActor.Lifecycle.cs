/*
 * Controls a family member's character: building its spawnable body, running it each frame,
 * choosing and carrying out chores, keeping its pack in step with the saved record, and handling
 * its death. EnsureTemplate turns the player prefab into a hidden template and registers it with
 * the network scene so residents can spawn from it. While the local client owns the character,
 * Update copies the body's position, health and name into the Person record and plays greetings.
 * ChooseChore sets Chore, ChorePoint and _choreTarget, which FinishChore later acts on and clears.
 * Pack items move between Person.Pack and the Container inventory; items that do not fit stay in
 * _unloadedCargo so saving keeps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    public sealed partial class FamilyActor : MonoBehaviour
    {
        /// <summary>
        /// Builds the template once for each ZNetScene instance: it returns early while a template
        /// exists and the scene has not changed, and otherwise destroys the old holder and
        /// rebuilds.
        /// </summary>
        internal static void EnsureTemplate()
        {
            if (_template && _scene == ZNetScene.instance) return;
            // Destroying the holder also removes the old template under it, so a new scene never
            // keeps a template registered by an earlier one.
            if (_holder) Destroy(_holder);
            _scene = ZNetScene.instance;
            _holder = new GameObject("DynastiesTemplates");
            // The holder is made inactive before anything is instantiated under it, so the
            // template's components do not awake or start running while it is being rebuilt.
            _holder.SetActive(false);
            _template = Instantiate(Game.instance.m_playerPrefab, _holder.transform, false);
            _template.name = "DynastiesResident";
            var player = _template.GetComponent<Player>();
            var humanoid = _template.AddComponent<Humanoid>();
            // Player derives from Humanoid, so every public instance field of Humanoid can be read
            // from the player and written to the new component. Readonly fields and delegate-typed
            // fields are skipped, and the rest keep the player's animation, effect and stat
            // settings.
            foreach (var field in typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType)) field.SetValue(humanoid, field.GetValue(player));
            // Player-only components are removed so the body no longer reads input or keeps skills
            // or chat like the player.
            Destroy(player);
            foreach (var controller in _template.GetComponents<PlayerController>()) Destroy(controller);
            foreach (var skill in _template.GetComponents<Skills>()) Destroy(skill);
            foreach (var talker in _template.GetComponents<Talker>()) Destroy(talker);
            humanoid.m_name = "Family"; humanoid.m_faction = Character.Faction.Players; humanoid.m_health = 120f;
            humanoid.m_regenAllHPTime = 120f; humanoid.m_speed = 4f; humanoid.m_walkSpeed = 1.6f; humanoid.m_runSpeed = 10f;
            // Every resident spawns in rags and a club; the names are resolved to item prefabs
            // through ObjectDB.
            humanoid.m_defaultItems = new[] { "ArmorRagsChest", "ArmorRagsLegs", "Club" }.Select(ObjectDB.instance.GetItemPrefab).ToArray();
            // Empty random pools mean the default items above are the only starting gear.
            humanoid.m_randomWeapon = humanoid.m_randomArmor = humanoid.m_randomShield = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>(); humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            var equipment = _template.GetComponent<VisEquipment>(); equipment.m_isPlayer = true; equipment.m_playerComponent = null;
            // Neither persistent nor distant, so the network object is not saved with the world
            // and is not kept loaded at a distance.
            var view = _template.GetComponent<ZNetView>(); view.m_persistent = view.m_distant = false;
            var container = _template.AddComponent<Container>();
            var chest = ZNetScene.instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
            // The wooden chest's panel and open and close effects are borrowed only when that
            // prefab is found; otherwise the pack keeps its component defaults.
            if (chest) { container.m_bkg = chest.m_bkg; container.m_openEffects = chest.m_openEffects; container.m_closeEffects = chest.m_closeEffects; }
            // A 4 by 3 pack gives 12 slots, and it is never destroyed when empty and ignores ward
            // checks.
            container.m_name = "Pack"; container.m_width = 4; container.m_height = 3; container.m_checkGuardStone = container.m_autoDestroyEmpty = false;
            var brain = _template.AddComponent<FamilyAI>(); brain.m_viewRange = 25f; brain.m_hearRange = 20f; brain.m_viewAngle = 360f;
            brain.m_randomMoveRange = 4f; brain.m_moveMinAngle = 25f; brain.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            _template.AddComponent<FamilyActor>();
            _template.AddComponent<FamilyReplica>();
            // The template itself is active, but it stays inactive in the scene because its holder
            // is inactive; copies spawned from it start active.
            _template.SetActive(true);
            ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(_scene))[_template.name.GetStableHashCode()] = _template;
        }

        private void Update()
        {
            // Only the authoritative client runs this, and only for a living, arrived person whose
            // body exists while a local player is present and the game is not paused.
            if (!LocalAuthority || !Plugin.CanPlay || Person == null || Person.ArrivalPending || !Person.Alive || !Body || !Player.m_localPlayer || Game.IsPaused()) return;
            transform.localScale = Vector3.one * Scale;
            Body.m_name = Person.Name;
            // Equipping is retried each frame until a weapon is held or saved gear exists, which
            // covers the case where the first attempt finds nothing to equip.
            if (!_equipped)
            {
                if (Person.HasGear) ApplyGear(); else Body.EquipBestWeapon(null, null, null, null);
                _equipped = Body.GetCurrentWeapon() != null || Person.HasGear;
                // Characters younger than 13 have their hand items hidden after equipping.
                if (Person.Age < 13f) Body.HideHandItems(false, true);
            }
            if (!Person.ArrivalPending)
            {
                // While sleeping, the bed approach point is saved rather than the body position,
                // so a reload places them beside the bed.
                var position = Sleeping ? _bedApproach : transform.position;
                Person.X = position.x;
                Person.Y = position.y;
                Person.Z = position.z;
            }
            // When the wanted maximum differs by more than half a point, the current fraction is
            // kept across the change. For example, 60 of 120 is 0.5, so a new maximum of 150 gives
            // 75. The floor of 1 keeps a resize from setting health to zero.
            if (Mathf.Abs(Body.GetMaxHealth() - MaxHealth) > 0.5f)
            {
                var fraction = Body.GetHealthPercentage();
                Body.SetMaxHealth(MaxHealth);
                Body.SetHealth(Mathf.Max(1f, fraction * MaxHealth));
            }
            Person.HealthFraction = Body.GetHealthPercentage();

            var distance = Vector3.Distance(transform.position, Player.m_localPlayer.transform.position);
            // Time is added only while the player is more than 30 m away. After 45 s the total so
            // far is stored as the absence and a new greeting is allowed.
            if (distance > 30f)
            {
                _awayTimer += Time.deltaTime;
                if (_awayTimer > 45f) { _absence = _awayTimer; _greeted = false; }
            }
            else if (distance < 7f && !_greeted)
            {
                _awayTimer = 0f;
                _greeted = true;
                Speak(Greeting());
            }
            // Daylight re-arms the goodnight line. At night it is said once, within 10 m, by
            // anyone aged 3 or more who is not following.
            if (!EnvMan.IsNight()) _saidGoodnight = false;
            else if (Person.Order != "Follow" && !_saidGoodnight && distance < 10f && Person.Age >= 3f)
            {
                _saidGoodnight = true;
                Speak(FamilyVoice.Line(Person, FamilyVoice.Moment.Night, Plugin.ElderAge.Value));
            }
            // Recovering is checked again after the countdown, so the heal-and-go-home steps run
            // only on the frame where it stops being true.
            if (!Recovering) return;
            Person.RecoverySeconds = Mathf.Max(0f, Person.RecoverySeconds - Time.deltaTime);
            if (Recovering) return;
            // A recovered character returns at half of their maximum health and is ordered home.
            Body.SetHealth(Body.GetMaxHealth() * .5f);
            Person.Order = "Home";
            Plugin.Say(Person.Name + " has recovered and will walk home.");
        }

        private FamilyVoice.Moment Greeting()
        {
            // A player below half health always gets the wounded greeting. Otherwise an absence
            // over 300 s gives the long-away line, for example 400 s, or the plain greeting below
            // that.
            if (Player.m_localPlayer.GetHealthPercentage() < .5f) return FamilyVoice.Moment.GreetWounded;
            return _absence > 300f ? FamilyVoice.Moment.GreetLongAway : FamilyVoice.Moment.Greet;
        }

        private void Speak(FamilyVoice.Moment moment)
        {
            // Finds the first other family member who is dead and has remains that are not ashes.
            // Their name is passed to the line so it can be spoken about.
            var remains = Plugin.Family?.People.FirstOrDefault(x => !x.Alive && x.Remains != "" && x.Remains != "Ashes" && x.Id != Person.Id);
            // Such remains turn a plain greeting into mourning 45% of the time; the wounded and
            // long-away greetings are left unchanged.
            if (remains != null && moment == FamilyVoice.Moment.Greet && UnityEngine.Random.value < .45f) moment = FamilyVoice.Moment.Mourn;
            Speak(FamilyVoice.Line(Person, moment, Plugin.ElderAge.Value, remains?.Name));
        }
        /// <summary>
        /// An empty or null line from FamilyVoice is not spoken.
        /// </summary>
        private void Speak(string line) { if (!string.IsNullOrEmpty(line)) Plugin.Say(Person.Name + ": " + line); }
        internal void ApplyGear() { FamilyGear.Apply(this); _equipped = true; }

        public bool HasShield => Body && Body.LeftItem != null && Body.LeftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        /// <summary>
        /// Writes a blocking flag on the body through a reflected field. A request to block without
        /// a shield is forced to false, and nothing happens when the field or the body is missing.
        /// </summary>
        internal void SetBlocking(bool blocking)
        {
            if (BlockingField == null || !Body) return;
            if (blocking && !HasShield) blocking = false;
            BlockingField.SetValue(Body, blocking);
        }
        /// <summary>
        /// Chooses at most one chore every 3 seconds through a fixed order of needs. Each Try or
        /// Plan call returns true once it has set a chore, which ends the search. The order is
        /// meal, night rest, urgent tool care, hearth, household chores, tool care, equipment
        /// notices, foraging, housing, village work, building their own home, social breaks, board
        /// requests and service offers.
        /// </summary>
        internal void ChooseChore()
        {
            // Someone who may not work loses any work chore and prey target at once, even inside
            // the 3 s throttle, but keeps a Meal or Bed chore already in progress.
            if (!FamilyState.CanWork(Person) && !WorkingFollower)
            {
                Brain.Prey = null;
                if (Chore != "Meal" && Chore != "Bed") { Chore = ""; ChorePoint = null; }
            }
            if (Time.time < _nextChore) return;
            _nextChore = Time.time + 3f;
            WorkStatus = "";
            _sawBlockedWork = false;
            if (WorkingFollower) CancelExpedition();
            Brain.Prey = null;
            var plugin = Plugin; var family = plugin.Family;
            // Under age 3, or with no family state, there is no chore at all.
            if (family == null || Person.Age < 3f) { ChorePoint = null; Chore = ""; return; }
            // Stalled board transfers and wage transactions must be settled first. A failure
            // leaves the character idle with the exception message as its status.
            try { BoardTransferRecovery.RequireReady(); if (!WageRecovery.Recover()) { WorkStatus = "Waiting for transaction participants to load"; return; } }
            catch (Exception error) { WorkStatus = error.Message; Chore = ""; ChorePoint = null; return; }
            CottageRequests.Maintain(this);
            var home = Settlement.HomeFor(Person);
            // Hunger goes through meal sources from nearest to farthest: food already theirs, a
            // household meal if their pack holds one, carried food, restocking an empty home, a
            // pantry, buying, wild food and cooking. Only when all of these fail do they post a
            // request and report being hungry.
            if (FamilyState.WantsAMeal(Person, plugin.WorldDays, plugin.DaysBetweenMeals.Value))
            {
                if (EatPersonalMeal()) return;
                if (Pack && FamilyMeals.Select(Person, Pack.GetInventory()) != null && BeginGathering(true, true)) return;
                if (FamilyHome.EatCarried(this)) return;
                if (FamilyState.CanWork(Person) && !FamilyHome.Pantry(home, this) && TryRestockFood()) return;
                // If the home has no pantry, the main home's pantry is used as a fallback, but
                // only for people not tied to an independent village.
                var pantry = FamilyHome.Pantry(home, this) ?? (Person.IndependentVillage == "" ? FamilyHome.Pantry(plugin.Home, this) : null);
                if (pantry && TrySetChore("Meal", pantry)) return;
                if (TryBuyPersonalMeal() && EatPersonalMeal()) return;
                var urgentMeal = UrgentMeal.Target(this);
                if (urgentMeal && TrySetChore("SeekMeal", urgentMeal)) return;
                if (FamilyState.CanWork(Person) && Person.Age >= 13f)
                {
                    // An ongoing cooking watch, or a supply run made while cooking is reserved,
                    // takes priority over claiming a new free station.
                    if (ContinueCookingWatch() || CookingReserved && ContinueSupply()) return;
                    var station = FamilyWork.FreeStation(home, this, false);
                    if (station && PlanCooking(station)) return;
                }
                Chore = ""; ChorePoint = null; Brain.Prey = null;
                if (PlanNoticeVisit()) return;
                if (!NoticeWork.TryPost(this)) HouseholdRequests.TryPost(this);
                NoticeWork.CollectNpc(this);
                WorkStatus = "Hungry - I need an accessible meal before returning to work.";
                return;
            }
            // At night a sheltered bed is preferred. Failing that, the hearth is restored, and
            // adults who can work may keep supplying or tend the fire.
            if (EnvMan.IsNight())
            {
                var bed = FamilyHome.ClaimBed(Person, home, family);
                if (bed && FamilyHome.CanSleep(bed) && TrySetChore("Bed", bed)) return;
                if (TryRestoreHouseholdHearth() || TryWarmOwnHome()) return;
                if (FamilyState.CanWork(Person) && Person.Age >= 13f && (ContinueSupply() || TryTendFire(home))) return;
                ChorePoint = null; Chore = "";
                // The status tells apart a claimed bed that cannot be used and no bed at all.
                WorkStatus = bed ? "Bed needs shelter and a lit fire" : "Resting for the night - no bed available";
                return;
            }
            // The true argument handles only urgent tool care before anything else; the call with
            // false below handles the remaining care after household chores.
            if (FamilyState.CanWork(Person) && TryToolMaintenance(true)) return;
            if (TryRestoreHouseholdHearth() || TryWarmOwnHome()) return;
            // The status line reads "too young" below age 8; anyone older who cannot work reads as
            // off duty.
            if (!FamilyState.CanWork(Person)) { ChorePoint = null; Chore = ""; Brain.Prey = null; WorkStatus = Person.Age < 8f ? "Too young for chores" : "Off duty - work disabled"; return; }
            if (TryHouseholdChores(home)) return;
            if (TryToolMaintenance(false)) return;
            if (PlanEquipmentNotice()) return;
            var meal = UrgentMeal.Target(this);
            if (meal && TrySetChore("SeekMeal", meal)) return;
            if (TryAutonomousHousing()) return;
            if (TryVillageDevelopment()) return;
            if (Person.BuildingHome)
            {
                // Household chores come before the cottage only while no autonomous housing site
                // exists for this person.
                if (AutonomousHousing.Site(this) == null && TryHouseholdChores(home)) return;
                if (TryBuildCottage()) return;
                Chore = ""; ChorePoint = null; Brain.Prey = null;
                // The plot is the approved, unfinished one where this person is either partner,
                // and its state decides the status shown.
                var plot = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && (p.PartnerA == Person.Id || p.PartnerB == Person.Id) && p.Approved && !p.Completed);
                WorkStatus = !plot ? "Waiting for my construction site to load" : plot.Paused ? "My home construction is paused" : plot.Problem != "" ? plot.Problem : "Building my home; gathering its materials";
                return;
            }
            HouseholdRequests.TryPost(this); if (TrySocialBreak()) return;
            if (PlanRequest()) return;
            if (PlanServiceOffer()) return;
            Chore = ""; ChorePoint = null; Brain.Prey = null; CancelSupply(); ClearFarmIntent();
            // Earlier attempts may have left a more specific reason, which is kept.
            if (WorkStatus == "") WorkStatus = "No suitable assignment on the board; taking care of village life";
        }

        /// <summary>
        /// Acts on the chore chosen by ChooseChore against the stored target, then clears it. A Bed
        /// chore is the exception and is kept.
        /// </summary>
        internal void FinishChore()
        {
            var plugin = Plugin;
            // Work permission can be revoked after a chore was chosen; in that case only eating
            // and sleeping may complete.
            if (Chore != "Meal" && Chore != "Bed" && !FamilyState.CanWork(Person) && !WorkingFollower)
            {
                ChorePoint = null; Chore = ""; Brain.Prey = null;
                return;
            }
            // An unreachable or blocked target is deferred with a message. _nextChore is reset to
            // zero so the next ChooseChore runs at once and picks another source.
            if (!ChoreInReach() || !ChorePathClear())
            {
                DeferFailedInteraction(Chore == "Meal" ? "Cannot reach the food supply. Clear the path and space beside the chest; trying another source for 45 seconds." : "Cannot interact with this work target. Check access, doors and standing space; trying other targets for 45 seconds.");
                ChorePoint = null; Chore = "";
                _choreTarget = null; _choreMess = null; _nextChore = 0f;
                return;
            }
            switch (Chore)
            {
                case "VillageBuild":
                    RemoteCottages.DevelopLive(this);
                    break;
                case "NoticePost":
                    NoticeWork.TryPost(this);
                    NoticeWork.CollectNpc(this);
                    break;
                case "OfferService":
                    PostServiceOffer();
                    break;
                case "EquipmentNotice":
                    VisitEquipmentNotice();
                    break;
                case "EquipmentDelivery":
                    DeliverEquipment();
                    break;
                case "NoticeRecipe":
                case "NoticeRecipeFetch":
                case "NoticeRecipeDelivery":
                    if (VillageRequestRuntime.Active(this) is VillageRequest recipeRequest)
                        NoticeWork.StepRecipe(this, recipeRequest);
                    break;
                case "ToolRepair":
                    if (_choreTarget is CraftingStation repairStation)
                        ToolMaintenance.Repair(this, repairStation);
                    break;
                case "HearthRepair":
                    if (!(_choreTarget is WearNTear repairTarget) ||
                        !HouseholdHearthMaintenance.Repair(this, repairTarget))
                        DeferFailedInteraction("Cannot repair my fireplace yet; check access and my hammer. Trying other household needs before retrying.");
                    break;
                case "HearthRebuild":
                    if (!(_choreTarget is Container hearthContainer) ||
                        !HouseholdHearthMaintenance.Restore(this, hearthContainer))
                        DeferFailedInteraction("Cannot rebuild my fireplace yet; check materials, free chest space, support and access. Trying other household needs before retrying.");
                    break;
                case "HomeLight":
                    if (_choreTarget is Fireplace homeFire) AutonomousHousing.Light(this, homeFire);
                    break;
                case "HomeSupply":
                    if (_choreTarget is Container supply) AutonomousHousing.Fetch(this, supply);
                    break;
                case "HomeCraft":
                    AutonomousHousing.Craft(this);
                    break;
                case "HomeBootstrap":
                    AutonomousHousing.Bootstrap(this);
                    break;
                case "HomeHarvest":
                    // The harvest is skipped if the source is no longer allowed, has already been
                    // picked, or no longer yields the item housing wants. The pick is done as the
                    // local player.
                    if (!(_choreTarget is Pickable resource) || !AutonomousHousing.SourceAllowed(this, resource) || resource.GetPicked()) break;
                    if (resource.m_itemPrefab?.name != AutonomousHousing.Wanted(this)) break;
                    resource.Interact(Player.m_localPlayer, false, false);
                    break;
                case "HomePickup":
                    // A failed ground pickup stores a 45 s deferral for this chore, item and
                    // position, so that drop is not chosen again straight away.
                    if (_choreTarget is ItemDrop fallen &&
                        !HousingGroundTransfers.Gather(this, fallen))
                        _deferredChores[ChoreKey(Chore, fallen, null, fallen.transform.position)] =
                            Time.time + 45f;
                    break;
                case "HomeTimber":
                    if (_choreTarget) FamilyWoodcutting.Chop(this, _choreTarget, null);
                    break;
                case "BoardFetch":
                case "BoardWork":
                    if (VillageRequestRuntime.Active(this) is VillageRequest boardJob) BoardJobs.Step(this, boardJob);
                    break;
                case "Meal":
                    // The status says whether the character joined a household gathering or ate
                    // alone. A failed meal defers this chest for 45 s.
                    if (_choreTarget is Container sourceChest && sourceChest && FamilyHome.Eat(this, sourceChest))
                        Activity = IsGathering ? "Joining the household meal" : "Finished eating";
                    else
                        DeferFailedInteraction("No usable meal at this chest. Add permitted food and close the chest; trying another source for 45 seconds.");
                    break;
                case "Fire":
                    if (_choreTarget is Fireplace targetFire && targetFire) FamilyHome.Refuel(this, targetFire);
                    break;
                case "Gather":
                    if (_choreTarget is ItemDrop gather && gather) FamilyWork.Gather(this, gather);
                    AutoLootNearby(true, .02f);
                    break;
                case "Stockpile":
                    if (_choreTarget is Piece depot && depot) FamilyStockpile.Deposit(this, depot);
                    break;
                case "TendCooking":
                    // Returning here keeps the chore and its target while the cooking watch goes
                    // on, and skips the cleanup and save below.
                    if (ContinueCookingWatch()) return;
                    break;
                case "FetchFood":
                    if (_choreTarget is Container food) FetchHomeFood(food);
                    break;
                case "RestockFood":
                    if (_choreTarget is Container shop) DeliverHomeFood(shop);
                    break;
                case "FetchSupplies":
                    if (_choreTarget is Container materials) FetchSupplies(materials);
                    break;
                case "FetchFuel":
                    if (_choreTarget is Piece fuelDepot && fuelDepot) FamilyStockpile.FetchFuel(this, fuelDepot, _fuelWanted);
                    break;
                case "RequestDelivery":
                    // Only a request this person accepted is delivered; if none is found, the
                    // chore just ends.
                    var request = plugin.Family.Requests.FirstOrDefault(q => q.State == "Accepted" && q.Worker == Person.Id);
                    if (request != null && _choreTarget is Container destination) VillageRequestRuntime.Deliver(this, request, destination);
                    break;
                case "Store":
                    if (_choreTarget is Container store && store) FamilyWork.Stock(this, store);
                    break;
                case "SeekMeal":
                    if (_choreTarget is ItemDrop meal)
                    {
                        // Eating follows only if the gather succeeded and the person still wants a
                        // meal.
                        if (UrgentMeal.Gather(this, meal) &&
                            FamilyState.WantsAMeal(Person, plugin.WorldDays, plugin.DaysBetweenMeals.Value))
                            EatPersonalMeal();
                    }
                    else if (_choreTarget is Pickable herb) UrgentMeal.Harvest(this, herb);
                    break;
                case "HomeGather":
                    if (!(_choreTarget is ItemDrop wanted)) break;
                    var plot = CottageProcurement.For(this);
                    if (!(plot is null)) CottageProcurement.Gather(this, plot, wanted);
                    break;
                case "HomeMine":
                    if (!(_choreTarget is Collider mineable)) break;
                    var mineSite = CottageProcurement.For(this);
                    if (!(mineSite is null)) FamilyMining.Mine(this, mineable, mineSite);
                    break;
                case "HomeChop":
                    if (!_choreTarget) break;
                    var chopSite = CottageProcurement.For(this);
                    if (!(chopSite is null)) FamilyWoodcutting.Chop(this, _choreTarget, chopSite);
                    break;
                case "ClearSite":
                    var clearing = CottageProcurement.For(this);
                    if (!(clearing is null)) CottageClearance.Step(this, clearing);
                    break;
                case "MakeAccess":
                    if (_choreTarget is CottagePlot accessible) VillageAccess.Step(this, accessible);
                    break;
                case "PrepareGround":
                    if (_choreTarget is CottagePlot prepared) CottageGroundPreparation.Step(this, prepared);
                    break;
                case "BuildCottage":
                    if (_choreTarget is CottagePlot build) build.Build(this);
                    break;
                case "GoldMine":
                    if (_choreTarget is GoldRock rock) GoldRock.Mine(this, rock);
                    break;
                case "GoldDelivery":
                    if (_choreTarget is Container gold) GoldRock.Deliver(this, gold);
                    break;
                case "Mine":
                    if (_choreTarget is Collider deposit) FamilyMining.Mine(this, deposit, null);
                    break;
                case "Chop":
                    if (_choreTarget) FamilyWoodcutting.Chop(this, _choreTarget, null);
                    break;
                case "Honey":
                    if (_choreTarget is Beehive hive) FamilyHives.Collect(this, hive);
                    break;
                case "FarmFetch":
                    if (_choreTarget is Container seeds) FetchFarmInput(seeds);
                    break;
                case "FarmPlant":
                    PlantFarmInput();
                    break;
                case "Harvest":
                    if (_choreTarget is Pickable patch && patch) FamilyWork.Harvest(this, patch);
                    break;
                case "Cook":
                    if (_choreTarget is CookingStation cookingStation && cookingStation) FamilyWork.StartCooking(this, cookingStation);
                    break;
                case "TakeCooked":
                    if (_choreTarget is CookingStation cooked && cooked) FamilyWork.TakeCooked(this, cooked);
                    break;
            }
            // Cooking or refuelling ends any supply run, and a finished stockpile or store drop
            // ends hauling.
            if (Chore == "Cook" || Chore == "Fire") CancelSupply();
            if (Chore == "Stockpile" || Chore == "Store") _hauling = false;
            // Every chore except Bed is cleared, with a 3 s pause before the next action and the
            // next chore choice. Bed stays set so the character keeps sleeping.
            if (Chore != "Bed") { ChorePoint = null; Chore = ""; _choreTarget = null; _choreMess = null; _nextChore = _actionUntil = Time.time + 3f; }
            plugin.Persist();
        }

        /// <summary>
        /// Copies the live body's position, health, gear and pack into Person before saving. It
        /// runs only on the authoritative client while the person is present.
        /// </summary>
        internal void CaptureState()
        {
            if (!LocalAuthority || Person == null || !Person.Present || !Body) return;
            if (!Person.ArrivalPending)
            {
                var position = Sleeping ? _bedApproach : transform.position;
                Person.X = position.x; Person.Y = position.y; Person.Z = position.z;
            }
            Person.HealthFraction = Body.GetHealthPercentage();
            FamilyGear.Capture(this);
            SavePack();
        }

        /// <summary>
        /// Rebuilds the pack inventory from Person.Pack, replacing what it held. A saved item that
        /// cannot be built, lacks room, or is only partly inserted is kept whole in _unloadedCargo
        /// rather than being lost.
        /// </summary>
        internal void LoadPack()
        {
            var container = Pack;
            if (!container || container.GetInventory() == null || Person?.Pack == null) return;
            FamilyEquipment.ResizePack(this);
            container.GetInventory().RemoveAll();
            _unloadedCargo.Clear();
            foreach (var stored in Person.Pack)
            {
                var item = FamilyGear.Build(stored);
                if (item != null && Plugin.Family is { } state)
                {
                    var changed = false;
                    // Board input and output tags pointing at cancelled requests are removed, and
                    // the saved entry is rewritten so the cleaned data persists.
                    foreach (var key in new[] { "dynasties.board.input", "dynasties.board.output" })
                        if (item.m_customData.TryGetValue(key, out var job) && state.Requests.Any(q => q.Id == job && q.State == "Cancelled")) { item.m_customData.Remove(key); changed = true; }
                    if (changed) stored.Data = FamilyGear.SaveItem(item);
                }
                if (item == null || NativePropertyTransfer.Room(container.GetInventory(), item) < item.m_stack ||
                    NativePropertyTransfer.Insert(container.GetInventory(), item) != item.m_stack)
                    _unloadedCargo.Add(stored);
            }
        }

        /// <summary>
        /// Removes this request's board tags from pack items and from unloaded cargo, then saves
        /// the pack.
        /// </summary>
        internal void ReleaseBoardCargo(VillageRequest q)
        {
            void Release(ItemDrop.ItemData item)
            {
                foreach (var key in new[] { "dynasties.board.input", "dynasties.board.output" })
                    if (item.m_customData.TryGetValue(key, out var job) && job == q.Id) item.m_customData.Remove(key);
            }
            if (Pack)
            {
                foreach (var item in Pack.GetInventory().GetAllItems()) Release(item);
                // Inventory's non-public Changed method is called through reflection so edits made
                // directly to item data are noticed as an inventory change.
                AccessTools.Method(typeof(Inventory), "Changed", null, null).Invoke(Pack.GetInventory(), new object[] { true, false });
            }
            foreach (var stored in _unloadedCargo)
            {
                var item = FamilyGear.Build(stored);
                if (item != null) { Release(item); stored.Data = FamilyGear.SaveItem(item); }
            }
            SavePack();
        }

        internal int UnloadedCargoCount => _unloadedCargo.Count;

        /// <summary>
        /// Person.Pack becomes the live items that have a drop prefab, followed by the unloaded
        /// cargo, so items that could not be loaded survive every save.
        /// </summary>
        internal void SavePack()
        {
            var container = Pack;
            if (!container || container.GetInventory() == null || Person == null) return;
            SavePersonal();
            Person.Pack = container.GetInventory().GetAllItems()
                .Where(i => i != null && i.m_dropPrefab)
                .Select(FamilyGear.SaveCargo)
                .Concat(_unloadedCargo)
                .ToList();
        }

        /// <summary>
        /// Saves state first, so the recorded death and the dropped cargo reflect the body's final
        /// position, gear and pack.
        /// </summary>
        internal void Die(bool ofAge = false)
        {
            if (!Person.Alive) return;
            CaptureState();
            SavePack();
            // If the family record refuses the death, nothing else happens and the body stays as
            // it is.
            if (!Plugin.Family.RecordDeath(Person, ofAge, false)) return;
            ExpeditionMemoryRuntime.WitnessDeath(this);
            FamilyAudio.Death(Body);
            DropPack();
            Brain.ClearTarget();
            Brain.enabled = false;
            // The brain is disabled and movement zeroed so the body stops before it is despawned.
            Body.SetMoveDir(Vector3.zero);
            Plugin.Say(Person.Name + " has died. Their body can be carried home.");
            Plugin.Persist();
            Plugin.SaveBackup();
            Despawn();
        }

        /// <summary>
        /// Cargo is dropped from the Person record, then the pack, the personal inventory and the
        /// personal overflow list are emptied.
        /// </summary>
        private void DropPack()
        {
            var container = Pack;
            if (!container || container.GetInventory() == null) return;
            FamilyGear.DropCargo(Person);
            container.GetInventory().RemoveAll();
            _personal?.RemoveAll();
            _unloadedPersonal.Clear();
        }
    }
}

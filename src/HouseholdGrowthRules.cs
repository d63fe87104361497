/*
 * Builds three kinds of household text and actions for resident actors: the status line for a
 * home's growth plans, hearth restoration and hearth repair, and the bed and needs reports
 * residents give. It also holds a night-time hunger regression that runs only as a coroutine in
 * isolated test mode. The growth helpers keep a per-home readiness timestamp on the HouseholdSite,
 * so Observe must be called every evaluation for that timer to advance or reset. The hearth
 * methods check ownership, reach and access first, then act through the plot, the chest and the
 * actor's personal inventory, and finally persist personal and plugin state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalvaTor
{
    internal static class HouseholdGrowthRules
    {
        /// <summary>
        /// Sets a growth status for a home that has no settled couple, and clears its readiness
        /// timer through Observe with ready false. The home counts as expecting when any household
        /// pregnancy here has a living mother, or when the family-level pregnant mother is alive
        /// and her pregnancy home is this home. For that mother, the pregnancy home is used first,
        /// then her own home, then the longhouse. Otherwise the status falls through in order:
        /// children needing adult support, then vacancy, then the call for a couple.
        /// </summary>
        internal static void WithoutCouple(FamilyState family, HouseholdSite home, double day)
        {
            Observe(home, day, false);
            var mother = family.People.FirstOrDefault(p => p.Id == family.PregnancyMother && p.Alive);
            var motherHomeId = mother == null
                ? ""
                : (family.PregnancyHome != ""
                    ? family.PregnancyHome
                    : (family.HomeOf(mother) ?? family.Longhouse)?.Id ?? "");
            var pregnant = family.HouseholdPregnancies.Any(h =>
                h.Home == home.Id && family.People.Any(p => p.Id == h.Mother && p.Alive));
            pregnant = pregnant || (mother != null && motherHomeId == home.Id);
            home.GrowthStatus = pregnant
                ? "Our household is expecting a child"
                : HouseholdEconomyRules.NeedsAdultSupport(family, home)
                    ? "Children keep their home and shared supplies, but need adult help to restock them"
                    : !family.Occupants(home).Any() ? "This home is vacant" : "A settled married couple is needed before planning another child";
        }
        /// <summary>
        /// Tracks how long a home has stayed continuously ready and reports whether growth may
        /// proceed. Invalid input or a not-ready call resets the timer to -1. The first ready call
        /// only records the day and returns false, as does a day earlier than the stored one.
        /// Example: ready since day 10, now day 11, stableDays 1 and NextGrowthDay 10.5 gives 11 -
        /// 10 = 1 ≥ 1, so it returns true.
        /// </summary>
        internal static bool Observe(HouseholdSite home, double day, bool ready, double stableDays = 1)
        {
            if (double.IsNaN(day) || double.IsInfinity(day) || day < 0 ||
                stableDays <= 0 || double.IsInfinity(stableDays) || double.IsNaN(stableDays)) { home.GrowthReadySince = -1; return false; }
            if (!ready) { home.GrowthReadySince = -1; return false; }
            if (home.GrowthReadySince < 0 || home.GrowthReadySince > day) { home.GrowthReadySince = day; return false; }
            return day >= home.NextGrowthDay && day - home.GrowthReadySince >= stableDays;
        }
    }
    internal static class HouseholdHearthMaintenance
    {
        /// <summary>
        /// Finds the loaded cottage plot whose Id matches the actor's home, and only if that plot
        /// reports the actor can restore its hearth; otherwise the result is null.
        /// </summary>
        internal static CottagePlot Plot(FamilyActor actor)
        {
            var home = actor.Plugin.Family?.HomeOf(actor.Person);
            return home == null ? null : SceneIndex.Get<CottagePlot>().FirstOrDefault(p =>
                p && p.Id == home.Id && p.CanRestoreHearth(actor));
        }
        /// <summary>
        /// Reads the cost of the plot's missing hearth part from that part's prefab, keeping only
        /// entries with an item and a positive amount.
        /// </summary>
        internal static Piece.Requirement[] Costs(CottagePlot plot)
        {
            var hearth = ZNetScene.instance.GetPrefab(plot.Parts[plot.MissingHearth].Prefab);
            return Cottage.Requirements(hearth, true).Where(r => r.m_resItem && r.m_amount > 0).ToArray();
        }
        static int Available(Inventory inventory, string prefab)
            => FamilyHome.UnreservedCount(inventory, prefab);
        /// <summary>
        /// Returns an empty string when there is no restorable plot, or when its chest is not the
        /// actor's own household chest. Otherwise HearthMaintenanceRules works out the shortfall by
        /// counting unreserved stock separately in the chest and in the actor's pack.
        /// </summary>
        internal static string MissingMaterial(FamilyActor actor)
        {
            var plot = Plot(actor);
            if (!plot) return "";
            var chest = plot.GetComponent<Container>();
            if (!ResidentDepartures.OwnContainer(actor, chest)
                || !FamilyHome.IsHouseholdChest(chest, false)) return "";
            return HearthMaintenanceRules.Missing(Costs(plot).Select(r => (((UnityEngine.Object)r.m_resItem).name, r.m_amount)),
                item => Available(chest.GetInventory(), item),
                item => Available(actor.PersonalInventory, item));
        }
        /// <summary>
        /// Returns true either after starting a supply transfer or when the plot restores the
        /// hearth. If any cost is short in the chest, this call only moves materials, and a later
        /// call performs the restoration once the chest holds enough.
        /// </summary>
        internal static bool Restore(FamilyActor actor, Container chest)
        {
            var plot = chest.GetComponent<CottagePlot>();
            if (!plot || !plot.CanRestoreHearth(actor)
                || !ResidentDepartures.OwnContainer(actor, chest)
                || !FamilyHome.IsHouseholdChest(chest, false) || chest.IsInUse()
                || !FamilyHome.CanReachContainer(actor.transform.position, chest)) return false;
            var costs = Costs(plot); var inventory = chest.GetInventory();
            if (costs.Any(r => Available(inventory, ((UnityEngine.Object)r.m_resItem).name) < r.m_amount))
            {
                // A manual chest-first resident decision must own every reachable,
                // unreserved supply candidate before any vanilla transfer runs.
                // Do not choose a minimum-insertion prefix first: a partially
                // consumed multi-stack candidate must not starve a later item.
                BoardTransferRecovery.ExecuteProperty(actor, chest, () => {
                    var moved = 0;
                    foreach (var cost in costs)
                    {
                        // Only the amount still missing from the chest is moved. Example: a cost
                        // of 5 with 2 already in the chest needs 3, so a 2-stack moves whole and
                        // then 1 is taken from the next stack.
                        var needed = Math.Max(0, cost.m_amount
                            - Available(inventory, ((UnityEngine.Object)cost.m_resItem).name));
                        foreach (var source in actor.PersonalInventory.GetAllItems().Where(i =>
                            FamilyGear.PrefabName(i) == ((UnityEngine.Object)cost.m_resItem).name
                            && !BoardJobs.Reserved(i)).ToArray())
                        {
                            if (needed == 0) break;
                            var candidate = source.Clone();
                            candidate.m_stack = Math.Min(needed, source.m_stack);
                            var inserted = NativePropertyTransfer.Insert(inventory, candidate);
                            // Only the count the chest actually accepted is removed, so a partly
                            // full chest leaves the rest in the pack and still lowers needed
                            // correctly.
                            actor.PersonalInventory.RemoveItem(source, inserted);
                            needed -= inserted; moved += inserted;
                        }
                    }
                    actor.SavePersonal(); actor.Plugin.Persist(null);
                    return moved;
                });
                return true;
            }
            return plot.RestoreHearth(actor);
        }
        /// <summary>
        /// Repairs a fireplace piece in the actor's home when the actor is eligible, the target is
        /// allowed and accessible, this client owns its network object, and the actor is within 2.1
        /// units. A hammer must be present with durability above zero. Wear is charged only after
        /// WearNTear.Repair succeeds, by 0.2 with a floor of 0.
        /// </summary>
        internal static bool Repair(FamilyActor actor, WearNTear wear)
        {
            var home = actor.Plugin.Family?.HomeOf(actor.Person);
            if (home == null || !AutonomousHousing.HearthEligible(actor)
                || !wear.GetComponent<Fireplace>() || !HouseholdRequests.TargetAllowed(home, wear)
                || !BoardJobs.Access(wear)) return false;
            var zdo = wear.GetComponent<ZNetView>();
            if ((object)zdo == null || !zdo.IsOwner() || !PrivateArea.CheckAccess(wear.transform.position, 0, false, false)
                || Vector3.Distance(actor.transform.position, wear.transform.position) > 2.1f) return false;
            var tool = FamilyEquipment.EnsureTool(actor, i => FamilyGear.PrefabName(i) == "Hammer");
            if (tool == null || tool.m_durability <= 0) return false;
            if (!wear.Repair()) return false;
            if (tool.m_shared.m_useDurability)
                tool.m_durability = Math.Max(0, tool.m_durability - 0.2f);
            FamilyGear.Capture(actor); actor.SavePersonal(); actor.Plugin.Persist(null);
            return true;
        }
    }
    internal static class HouseholdRecoveryValidation
    {
        // Controlled night regression: the world is set to night, each resident's
        // last meal is moved to an overdue date, and we observe only actors'
        // ordinary AI food selection.
        internal static IEnumerator Run(string run, Person[] members, Action<object> record)
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance;
            var actors = members.Select(p => plugin.Actors.TryGetValue(p.Id, out var a) ? a : null).ToArray();
            // Each resident must have a loaded actor, because the meal check below reads actor
            // state and the actors drive the feeding.
            if (actors.Any(a => !a)) throw new InvalidOperationException("Night regression needs all original residents loaded");
            // Twenty non-advancing active attempts must abandon the home-return
            // path; the blocked failure remains eligible only after its cooldown.
            var watchdog = actors[0]; var farTarget = watchdog.transform.position + Vector3.forward * 8f;
            for (var attempt = 0; attempt < 20; attempt++)
                if (watchdog.CanWalkHome(farTarget, 1) == (attempt >= 19)) throw new InvalidOperationException("Controlled return-home watchdog did not honor its twenty-active-second progress limit");
            if (watchdog.CanWalkHome(farTarget, 0)) throw new InvalidOperationException("Blocked home target was retried during its cooldown");
            if (!watchdog.CanWalkHome(watchdog.transform.position, 0)) throw new InvalidOperationException("Reaching home did not reset the progress tracker");
            record(new { kind = "acceptance", run,
                check = "Controlled method invocation: return-home no-progress limit and blocked-target cooldown",
                observation = "Logic exercised on a native actor; not a physical blocked-route observation" });
            var env = EnvMan.instance;
            var oldDebug = env.m_debugTimeOfDay; var oldTime = env.m_debugTime;
            // Each last meal is set 0.01 days past the meal interval, so every resident is just
            // overdue when the night begins.
            var before = members.ToDictionary(p => p.Id, p => plugin.WorldDays - plugin.DaysBetweenMeals.Value - 0.01);
            env.m_debugTimeOfDay = true; env.m_debugTime = 0.9f;
            // The private static night flag is set by reflection alongside the debug time of day,
            // so code reading it also sees night.
            HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, true);
            foreach (var actor in actors)
            {
                actor.Person.LastMealDay = before[actor.Person.Id]; actor.Chore = ""; actor.ChorePoint = null;
                actor.ResetTravel();
                // Zeroing the private chore timer, together with clearing chores and travel, lets
                // each actor choose fresh work at once instead of finishing an earlier plan.
                HarmonyLib.AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actor, 0f);
            }
            record(new { kind = "setup", run,
                check = "Controlled hunger-at-night regression after ordinary observation; set night and overdue meal dates only; no food/Coins/gear grants",
                people = members.Select(p => p.Id).ToArray() });
            var deadline = Time.realtimeSinceStartup + 90f;
            // Polls once per real second for up to 90 real seconds until every resident's last
            // meal day has moved past its overdue value.
            while (members.Any(p => p.LastMealDay <= before[p.Id]) && Time.realtimeSinceStartup < deadline)
            {
                if (members.Any(p => !p.Alive) || actors.Any(a => !a)) throw new InvalidOperationException("Night regression lost a living loaded resident");
                yield return new WaitForSecondsRealtime(1f);
            }
            var failed = members.Where(p => p.LastMealDay <= before[p.Id]).Select(p => p.Name).ToArray();
            foreach (var actor in actors) record(new { kind = "night-result", run, person = actor.Person.Id,
                mealDay = actor.Person.LastMealDay, sleeping = actor.Sleeping, chore = actor.Chore,
                activity = actor.Activity, work = actor.WorkStatus });
            // The debug time settings are restored before a failure is thrown, so a failed run
            // does not leave them forced.
            env.m_debugTimeOfDay = oldDebug; env.m_debugTime = oldTime;
            if (failed.Length > 0)
                throw new InvalidOperationException("Hungry-at-night residents failed to eat: " + string.Join(", ", failed));
            record(new { kind = "acceptance", run, check = "Both controlled hungry-at-night residents consume real food through ordinary AI", members = members.Length });
        }
    }

    internal static class HouseholdReport
    {
        /// <summary>
        /// Lists the actor's home, or the longhouse, with each bed's assigned resident and
        /// condition, up to limit beds. A bed with no matching reservation yields a null id,
        /// matches no resident and shows as unassigned. Expected children are mentioned only when
        /// there are any.
        /// </summary>
        internal static string Beds(FamilyActor actor, int limit = int.MaxValue)
        {
            var family = actor.Plugin.Family; var home = family.HomeOf(actor.Person) ?? family.Longhouse;
            if (home == null) return "We have no designated household beds yet.";
            var residents = family.Occupants(home).ToArray(); var reserved = family.BedReservations(home, Settlement.PlayerBedKey(home));
            var summary = home.Name + "\nResidents: " + string.Join(", ", residents.Select(p => p.Name)) + ".\n";
            for (var index = 0; index < Math.Min(home.Beds.Count, limit); index++) {
                var fixture = home.Beds[index]; var id = reserved.FirstOrDefault(r => r.Value.Key == fixture.Key).Key;
                var person = residents.FirstOrDefault(p => p.Id == id); var bed = Settlement.ResolveBed(fixture);
                summary += "Bed " + (index + 1) + ": " + (person?.Name ?? "unassigned") + "; "
                    + (!bed ? "missing or unloaded" : FamilyHome.CanSleep(bed) ? "warm and roofed" : "cold or unsheltered") + ".\n";
            }
            if (home.Beds.Count > limit) summary += "Further beds are listed in the board > Homes.\n";
            var expected = family.ExpectedChildren(home); if (expected > 0) summary += expected + " expected children reserve spare household capacity.\n"; return summary;
        }
        /// <summary>
        /// Island settlers get the island summary instead. Otherwise food, beds, firewood and fires
        /// are measured around the home's position, and warnings are added in a fixed order after
        /// the counts line. The report ends with the priority line.
        /// </summary>
        internal static string Describe(FamilyActor actor)
        {
            var plugin = actor.Plugin; var family = plugin.Family; var person = actor.Person;
            var island = IslandSettlements.For(person);
            if (island != null) return island.Name + ": " + island.Status + "\n"
                + "Food: " + island.Food + " | Wood: " + island.Count("Wood") + " | Residents: "
                + island.People.Count(p => p.Alive) + "/" + IslandRules.Capacity(island) + ".\n"
                + IslandSettlements.VillageOverview(island);
            var home = family.HomeOf(person) ?? family.Longhouse;
            if (home == null) return "We have no designated home. Choose roofed beds and shared storage,"
                + " or let us build our own home. Food, safety and shelter come before paid work.";
            var center = Settlement.Position(home); var residents = family.Occupants(home).ToArray();
            // A resident's immediate inventory is also a food candidate, but a
            // bedroom or chest on a different floor is not accessible merely
            // because it is inside the settlement radius.
            var chests = FamilyHome.AccessibleChests(center);
            // Packs count only for actors whose home position lies within 1 unit of this home's
            // centre. Distinct keeps an inventory that appears twice from being counted twice.
            var foodInventories = chests.Select(c => c.GetInventory()).Concat(plugin.Actors.Values
                .Where(a => a && a.Pack && Vector3.Distance(Settlement.HomeFor(a.Person), center) < 1)
                .Select(a => a.Pack.GetInventory())).Distinct().ToArray();
            var edibleFood = foodInventories.Sum(inv => inv.GetAllItems()
                .Where(i => FamilyMeals.Allowed(person, i)).Sum(i => FamilyFarming.EdibleSurplus(person, inv, i)));
            var foodSupplies = FamilyMeals.SupplyCount(center, true, person);
            var mealGoal = HouseholdEconomyRules.MealTarget(residents.Length, HouseholdRequests.ReserveChildren(home));
            var reserve = family.BedReservations(home, Settlement.PlayerBedKey(home)); var warmBeds = home.Beds.Count(f => { var b = Settlement.ResolveBed(f); return (object)b != null && FamilyHome.CanSleep(b); });
            var wood = foodInventories.Sum(inv => FamilyHome.UnreservedCount(inv, "Wood"));
            // Wood-burning fires count when they are within the home radius, pass the access
            // check, and have this home as the nearest family home. A fire lying between two homes
            // belongs only to the closer one.
            var fires = SceneIndex.Get<Fireplace>()
                .Where(f => f && f.m_fuelItem && f.m_fuelItem.name == "Wood"
                    && Vector3.Distance(center, f.transform.position) <= plugin.HomeRadius.Value && PrivateArea.CheckAccess(f.transform.position, 0, false, false)
                    && family.Homes.OrderBy(h => Vector3.Distance(Settlement.Position(h), f.transform.position)).FirstOrDefault()?.Id == home.Id)
                .ToArray();
            var lowFires = fires.Count(f =>
            {
                var zdo = f.GetComponent<ZNetView>();
                // A fire counts as low at half of its maximum fuel or less. Example: max 10 with 5
                // fuel is low. Fires without a valid network object are never counted as low.
                return (object)zdo != null && zdo.IsValid() && zdo.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= f.m_maxFuel * .5f;
            });
            var summary = home.Name + ": " + residents.Length + " residents, "
                + family.ExpectedChildren(home) + " expected children.\nBeds: " + reserve.Count + " assigned; " + warmBeds + "/" + home.Beds.Count + " warm and roofed.\nFood I can use: " + edibleFood
                + " ready portions; " + foodSupplies + " total supplies toward our reserve of " + mealGoal + ".\nAvailable firewood: " + wood
                + "; " + lowFires + "/" + fires.Length + " fires need fuel.\n";
            if (HouseholdEconomyRules.NeedsAdultSupport(family, home))
                summary += "No adult lives in our household. We keep our home and can eat accessible shared meals, but need help restocking food and firewood. Children cannot take adult paid jobs or fund household requests.\n";
            var repair = Settlement.Status(home); if (repair != "") summary += "Home needs attention: " + repair + "\n";
            // Having no edible portions is reported before a low reserve, so the restock warning
            // appears only when some food can be eaten now.
            if (edibleFood == 0) summary += "We need edible food now; raw meat needs cooking.\n"; else if (foodSupplies < mealGoal) summary += "We need to restock our food reserve.\n";
            if (fires.Length == 0) summary += "We need a usable fire to keep our beds warm.\n"; else if (lowFires > 0 && wood == 0) summary += "We need firewood before we can refuel.\n";
            if (chests.Length == 0) summary += "Our shared storage is missing, open, unroofed or inaccessible.\n";
            if (warmBeds < reserve.Count) summary += "Some assigned beds are cold or unavailable.\n";
            var requestedSupplies = family.Requests.FirstOrDefault(q => q.Purpose == "Household" && q.Project == home.Id && !q.Settled);
            if (requestedSupplies != null)
                summary += "Funded supplies: " + requestedSupplies.Delivered + "/" + requestedSupplies.Quantity
                    + " " + MeadowsPieces.Label(requestedSupplies.Item) + "; " + requestedSupplies.State.ToLowerInvariant() + ".\n";
            summary += "Household ready-meal reserve: " + HouseholdRequests.ReadyMeals(home) + "/" + mealGoal + " portions (raw ingredients do not count).\n";
            // Only adults with 4 coins or fewer get this funding warning; children never see it.
            if (person.Age >= 18 && actor.PersonalCoins <= 4)
                summary += "I need paid board work or a permitted trade before funding more household work; essential food money stays reserved.\n";
            if (home.GrowthStatus != "") summary += "Family plans: " + home.GrowthStatus + ".\n";
            return summary + "Priorities: safety and urgent needs, household food and heat, then paid work and construction.";
        }
    }
}

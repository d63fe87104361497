/*
 * Checks one household per call to decide whether its married adult couple may plan a child. It
 * runs an ordered chain of readiness tests and stores the first unmet one in GrowthStatus. Tick
 * walks the home list round-robin with a static cursor and does nothing when networked. A child is
 * planned only after HouseholdGrowthRules.Observe accepts a ready observation; then the next
 * growth day is set and state is persisted.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    /// <summary>Checks households one at a time so large settlements never trigger a burst of growth work.</summary>
    internal static class HouseholdGrowth
    {
        /// <summary>
        /// The cursor keeps its position between calls and wraps to 0 whenever it reaches or passes
        /// the home count, including after homes are removed.
        /// </summary>
        private static int cursor;

        internal static bool Check(HouseholdSite home)
        {
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState f = plugin.Family;
            Person[] couple = f.Occupants(home).Where(p => p.Age >= 18 && f.Married(p)).ToArray();
            if (home.Longhouse) return false;
            // Exactly two married occupants aged 18 or over are needed; any other count goes to
            // WithoutCouple, with the day clamped to at least 0.
            if (couple.Length != 2)
            {
                HouseholdGrowthRules.WithoutCouple(f, home, Math.Max(0, f.LastDay));
                return false;
            }
            if (couple.Any(p => f.PlayerHouseholdMember(p))) return false;

            string status = f.ChildReadiness(home);
            // If either parent has no live actor, the home is observed as not ready, since nearby
            // checks cannot be made.
            if (couple.Any(p => !plugin.Actors.TryGetValue(p.Id, out FamilyActor a) || !a))
            {
                HouseholdGrowthRules.Observe(home, Math.Max(0, f.LastDay), false, 1);
                home.GrowthStatus = "Waiting to verify household food, warmth and safety when the parents are nearby";
                return false;
            }
            FamilyActor[] adults = couple.Select(p => plugin.Actors[p.Id]).ToArray();
            // These parent checks run only when ChildReadiness returned an empty string.
            if (status == "" && adults.Any(a => !a.LocalAuthority || a.IsElder || a.Recovering || !a.Brain.CanSocialize ||
                    a.Person.Order != "Home" || a.Person.BuildingHome || a.Person.HomeSite != null ||
                    a.Person.Happiness < 60 || a.Person.HealthFraction < 0.75f ||
                    FamilyState.WantsAMeal(a.Person, plugin.WorldDays, plugin.DaysBetweenMeals.Value)))
                status = "Waiting for both parents to be safe, healthy and settled";

            // Each later test runs only while status is still empty, so the first failure wins;
            // for example, with good beds, no food need and 3 firewood, the firewood status is
            // kept.
            if (status == "") status = Settlement.Status(home);
            if (status == "" && home.Beds.Any(b => !(Settlement.ResolveBed(b) is Bed bed) || !FamilyHome.CanSleep(bed)))
                status = "Waiting for warm sheltered beds";
            if (status == "" && HouseholdRequests.FoodNeed(home) > 0)
                status = "Building a ready-meal reserve for the family and a child";
            if (status == "" && HouseholdRequests.Firewood(home) < 4)
                status = "Keeping four pieces of household firewood before growing the family";
            home.GrowthStatus = status;
            if (!HouseholdGrowthRules.Observe(home, Math.Max(0, f.LastDay), status == "", 1))
            {
                if (status == "") home.GrowthStatus = "Maintaining food, warmth and safety before planning a child";
                return false;
            }
            f.ChildRecoveryDays = plugin.ChildRecoveryDays.Value;
            f.PlanHouseholdChild(home, plugin.PregnancyDays.Value);
            // A plan sets the next growth day to tomorrow and clears the readiness marker to -1.
            home.NextGrowthDay = Math.Max(0, f.LastDay) + 1;
            home.GrowthReadySince = -1;
            home.GrowthStatus = "Our household is expecting a child";
            plugin.Persist();
            return true;
        }

        internal static void Tick()
        {
            DynastyPlugin plugin = DynastyPlugin.Instance;
            if (plugin.Network.Networked) return;
            FamilyState f = plugin.Family;
            if (f == null || f.Homes.Count == 0) return;
            if (cursor >= f.Homes.Count) cursor = 0;
            Check(f.Homes[cursor++]);
        }
    }
}

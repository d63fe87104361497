using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor {
  internal static class HouseholdEconomyRules {
    // Ordinary kitchen/pantry fare only.
    internal static readonly string[] BasicFoods = { "Raspberry", "Blueberries", "Mushroom", "MushroomYellow", "Cloudberry", "Honey", "Carrot", "CookedMeat", "CookedDeerMeat", "CookedNeckTail", "NeckTailGrilled", "CookedFish", "FishCooked" };
    internal static readonly string[] Foods = { "Raspberry", "Blueberries", "Mushroom", "MushroomYellow", "Cloudberry", "Honey", "Carrot", "Turnip", "Onion", "CookedMeat", "CookedDeerMeat", "CookedNeckTail", "NeckTailGrilled", "CookedFish", "FishCooked" };
    internal static bool BasicFood(string prefab) => BasicFoods.Contains(prefab);
    internal static bool Food(string prefab) => Foods.Contains(prefab);
    // How many of the day's portions the pots cover: two per basic resident and expected arrival,
    // two per richer resident. `portions` lists each pot as (units, item is in BasicFoods); basic
    // portions fill the basic budget first, and whatever is left feeds the richer residents.
    internal static int ReadyMeals(int basicResidents, int richResidents, int expected, IEnumerable<(int Units, bool Fresh)> portions) {
      // Negative counts are clamped to zero. Example: 2 basic residents, 1 expected arrival and 1
      // richer resident give a basic budget of 6 and a richer budget of 2.
      int freshLeft = Math.Max(0, basicResidents) * 2 + Math.Max(0, expected) * 2, richLeft = Math.Max(0, richResidents) * 2;
      int target = freshLeft + richLeft, deficit = target;
      foreach (var (units, fresh) in portions) {
        var use = Math.Max(0, units);
        // Basic food fills the basic budget first, and only the surplus spills into the richer
        // budget; non-basic food only ever fills the richer budget.
        if (fresh) { var u = Math.Min(freshLeft, use); freshLeft -= u; use -= u; }
        richLeft -= Math.Min(richLeft, use);
      }
      // Result is portions covered, at most the target. Example: budgets 6/2 with pots (5 basic)
      // and (4 richer) cover 5+2 = 7.
      return target - freshLeft - richLeft;
    }
    // May an authorised worker queue this prefab here? Household tasks are deliveries of wood or
    // food, cooking a Food pot, refuelling with wood and repairs; anything else is refused.
    internal static bool RequestAllowed(VillageRequest q) {
      // Only Household requests are restricted here; every other purpose is allowed through.
      if (q.Purpose != "Household") return true;
      // A Household request with no employer is always refused.
      if (q.Employer == "") return false;
      var task = q.Task;
      return task == "Delivery" && (q.Item == "Wood" || Food(q.Item)) || task == "Cook" && Food(q.Item) || task == "Refuel" && q.Item == "Wood" || task == "Repair" && q.Item == "Repair";
    }
    // Bounded player-state history: keep recent evidence, but never let an unopened family board grow
    // without limit across years of household deliveries. Only settled Household tasks are eligible.
    internal static int ArchiveSettled(FamilyState family, int keep = 64) {
      if (keep < 0) throw new ArgumentOutOfRangeException(nameof(keep));
      // Reverse assumes the list runs oldest to newest, so Skip keeps the newest `keep` settled
      // Household tasks and marks the older ones; unsettled tasks are never removed.
      var old = family.Requests.Where(q => q.Purpose == "Household" && q.Settled).Reverse().Skip(keep).ToArray();
      // Returns the number removed; keep = 0 clears every settled Household task.
      return family.Requests.RemoveAll(old.Contains);
    }
    // Rejects a meal day that is not a finite, non-negative number.
    internal static double AfterMealDay(double today) {
      // Finite non-negative days are returned unchanged.
      if (double.IsNaN(today) || double.IsInfinity(today) || today < 0d) throw new InvalidOperationException("Invalid native meal day");
      return today;
    }
    // A household needs adult support when someone lives there but nobody is an adult (`Person.Age >= 18`).
    internal static bool NeedsAdultSupport(FamilyState family, HouseholdSite home) => family.Occupants(home).Any() && !family.Occupants(home).Any(p => p.Age >= 18f);
    // Two portions a day per resident and expected arrival, counting at least one resident.
    internal static int MealTarget(int residents, int expected = 0) => Math.Max(1, residents + expected) * 2;
  }
}

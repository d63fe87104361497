/*
 * Decides which household chores a villager should post as paid board requests, and whether posted
 * household requests are still worth doing. Home and Chest tie a request back to its employer's
 * living home and nearby storage. ReadyMeals, FoodNeed, FuelNeed and Firewood measure what that
 * home lacks, and TargetAllowed limits which stoves, kitchens and building pieces count as the
 * home's. TryPost runs these measures for a working adult at home, searches usable boards and
 * nearby chests, and funds the first chore another worker could accept. Needed re-checks the same
 * measures so a request can be seen as no longer needed once its need is gone.
 */
namespace ZalvaTor;

using System;
using System.Linq;
using UnityEngine;

internal static class HouseholdRequests {
  /// <summary>
  /// Yields null when Family is null, when the employer is dead or missing, or when the employer's
  /// home Id no longer matches the request's Project.
  /// </summary>
  internal static HouseholdSite Home(VillageRequest request) {
    var family = DynastyPlugin.Instance.Family;
    var actor = family?.People.FirstOrDefault(p =>
        p.Id == request.Employer && p.Alive);
    var home = actor == null ? null : family.HomeOf(actor);
    return home?.Id != request.Project ? null : home;
  }

  /// <summary>
  /// True only for a household chest that the settlement allows for this home and that lies within
  /// HomeRadius of the home's position. It is false whenever Home resolves to null.
  /// </summary>
  internal static bool Chest(VillageRequest request, Container chest) {
    var home = Home(request);
    return home != null && FamilyHome.IsHouseholdChest(chest, false) &&
        Settlement.ChestAllowed(chest, Settlement.Position(home)) &&
        Vector3.Distance(chest.transform.position,
            Settlement.Position(home)) <=
        DynastyPlugin.Instance.HomeRadius.Value;
  }

  internal static int ReserveChildren(HouseholdSite home) {
    var family = DynastyPlugin.Instance.Family;
    var expected = family.ExpectedChildren(home);
    if (expected > 0) {
      return expected;
    }
    // With no expected children, one child is reserved when ChildReadiness returns an empty string
    // and no occupant is a player household member. Otherwise it is zero.
    return family.ChildReadiness(home) == "" &&
        !family.Occupants(home).Any(p => family.PlayerHouseholdMember(p)) ? 1 : 0;
  }

  internal static int ReadyMeals(HouseholdSite home) {
    var family = DynastyPlugin.Instance.Family;
    var people = family.Occupants(home).ToArray();
    // Each unreserved food item in the accessible chests becomes a pair: its edible surplus, and
    // whether its drop prefab names a basic food. The rules combine these pairs with the plain and
    // rich eater counts and the reserved children.
    return HouseholdEconomyRules.ReadyMeals(
        people.Count(p => !p.AllowRichMeals),
        people.Count(p => p.AllowRichMeals),
        ReserveChildren(home),
        FamilyHome.AccessibleChests(Settlement.Position(home)).SelectMany(chest =>
        chest.GetInventory().GetAllItems()
          .Where(item => !BoardJobs.Reserved(item) &&
          item.m_shared.m_food > 0f)
          .Select(item => (FamilyFarming.EdibleSurplus(people.FirstOrDefault() ??
          family.Active, chest.GetInventory(), item),
          item.m_dropPrefab && HouseholdEconomyRules.BasicFood(
          item.m_dropPrefab.name)))));
  }

  /// <summary>
  /// Meal shortfall, never negative. A target of 6 with 4 ready meals gives 2; with 8 ready meals
  /// it gives 0.
  /// </summary>
  internal static int FoodNeed(HouseholdSite home) => Math.Max(0,
      HouseholdEconomyRules.MealTarget(DynastyPlugin.Instance.Family
      .Occupants(home).Count(), ReserveChildren(home)) - ReadyMeals(home));

  internal static bool TargetAllowed(HouseholdSite home, UnityEngine.Component target) {
    if (!target || !VillagePieceAccess.Allows(target)) {
      return false;
    }
    // Stoves and cooking stations are tested before WearNTear, so they belong to the home only as
    // part of its kitchen.
    if (target is Fireplace || target is CookingStation) {
      return FamilyMeals.KitchenAt(target, Settlement.Position(home));
    }
    if (target is WearNTear) {
      // A building piece belongs here only within 12 units and when no other home is nearer. On
      // equal distances the earlier home in Homes wins, since OrderBy is stable.
      return Vector3.Distance(target.transform.position,
          Settlement.Position(home)) <= 12f &&
          DynastyPlugin.Instance.Family.Homes
          .OrderBy(h => Vector3.Distance(Settlement.Position(h), target.transform.position))
          .FirstOrDefault()?.Id == home.Id;
    }
    return false;
  }

  internal static int Firewood(HouseholdSite home) =>
      FamilyHome.AccessibleChests(Settlement.Position(home)).Sum(c =>
      FamilyHome.UnreservedCount(c.GetInventory(), "Wood"));

  /// <summary>
  /// Aims for four logs in storage, but only when the home has a wood-burning fireplace with a
  /// valid network view. For example, 1 stored log gives 3 and 5 logs give 0.
  /// </summary>
  internal static int FuelNeed(HouseholdSite home) {
    var stove = SceneIndex.Get<Fireplace>().Any(f => f && TargetAllowed(home, f) &&
        f.m_fuelItem && f.m_fuelItem.name == "Wood" &&
        f.GetComponent<ZNetView>() is { } view && view.IsValid());
    return stove ? Math.Max(0, 4 - Firewood(home)) : 0;
  }

  internal static bool Needed(VillageRequest request) {
    var home = Home(request);
    if (home == null) {
      return false;
    }
    // Non-delivery tasks must still point at a target of this home. Any task other than Cook,
    // Refuel or Repair counts as not needed.
    if (request.Task != "Delivery") {
      var target = BoardJobs.Target(request);
      if (!TargetAllowed(home, target)) {
        return false;
      }
      if (request.Task == "Cook") {
        return FoodNeed(home) > 0;
      }
      if (request.Task == "Refuel") {
        return target is Fireplace fireplace && FamilyHome.FuelNeeded(fireplace) > 0;
      }
      if (request.Task == "Repair" && target is WearNTear wear) {
        // A posted repair stays needed until the piece is almost fully healed, although TryPost
        // only posts repairs below 75%.
        return wear.GetHealthPercentage() < .999f;
      }
      return false;
    }
    // Wood deliveries follow the firewood shortfall and food deliveries follow the meal shortfall.
    // Any other item is not needed.
    return request.Item == "Wood" ? FuelNeed(home) > 0 :
        HouseholdEconomyRules.Food(request.Item) && FoodNeed(home) > 0;
  }

  internal static bool TryPost(FamilyActor actor) {
    var family = actor.Plugin.Family;
    var p = actor.Person;
    // Only a present adult worker ordered Home qualifies: not networked, with local authority,
    // during the day, with the request cooldown elapsed.
    if (family == null || actor.Plugin.Network.Networked ||
        !actor.LocalAuthority || !p.Present || p.Candidate ||
        p.ArrivalPending || p.IslandId != "" || p.BuildingHome ||
        p.HomeSite != null || p.Age < 18f || DepartureRules.Leaving(p) ||
        !p.Works || p.Order != "Home" || !actor.Brain.CanSocialize ||
        actor.Recovering || EnvMan.IsNight() || family.PlayedSeconds < p.NextHouseholdRequest) {
      return false;
    }
    var home = family.HomeOf(p);
    if (home == null || Vector3.Distance(actor.transform.position,
        Settlement.Position(home)) > actor.Plugin.HomeRadius.Value) {
      return false;
    }
    // The cooldown is set before searching, so a failed attempt also waits 60 played seconds.
    p.NextHouseholdRequest = family.PlayedSeconds + 60d;
    // With 192 or more requests, over 64 of them settled household ones, and a successful history
    // checkpoint, settled household requests are archived with a limit of 64 and the family is
    // persisted.
    if (family.Requests.Count >= 192 && family.Requests.Count(q =>
        q.Purpose == "Household" && q.Settled) > 64 &&
        BoardTransferRecovery.CheckpointForHistory()) {
      HouseholdEconomyRules.ArchiveSettled(family, 64);
      actor.Plugin.Persist();
    }
    // Home maintenance is never person-owned. One shared household reservation
    // prevents sisters or spouses from paying for the same meal or firewood run.
    if (family.Requests.Any(q => !q.Settled && (q.Employer == p.Id ||
        (q.Purpose == "Household" && q.Project == home.Id)))) {
      return false;
    }
    var chests = FamilyHome.AccessibleChests(Settlement.Position(home));
    // Funds a request only if one of the 16 other actors nearest the board could accept a trial
    // copy of it.
    Func<SettlementBoard, Container, string, string, int, UnityEngine.Component, bool> fund =
        (board, chest, task, item, count, target) => {
          var trial = new VillageRequest {
            Purpose = "Household", Project = home.Id, Employer = p.Id,
            Board = Settlement.Fixture(board), Chest = Settlement.Fixture(chest),
            Task = task, Item = item,
            Quantity = count, Reward = "Coins", RewardQuantity = count,
            Target = target ? Settlement.Fixture(target) : new HomeFixture()
          };
          if (!actor.Plugin.Actors.Values.Where(a =>
                  a && a != actor).OrderBy(a =>
                  Vector3.Distance(a.transform.position, board.transform.position)).Take(16)
                  .Any(a => RequestEmployment.CanAccept(a, trial, out _))) {
            return false;
          }
          return CottageRequests.Fund(actor, board, chest, home.Id, "Household", item, count, task,
              target);
        };
    // Boards must be allowed, placed by a player, and in an area the actor may access. Chests must
    // lie within 12 units of the board, and both board and chest must be walkable from the actor.
    foreach (var board in SceneIndex.Get<SettlementBoard>().Where(b =>
        b && VillagePieceAccess.Allows(b) && b.GetComponent<Piece>().IsPlacedByPlayer() &&
        PrivateArea.CheckAccess(b.transform.position, 0f, false, false))) {
      foreach (var chest in chests.Where(c => Vector3.Distance(c.transform.position,
          board.transform.position) <= 12f)) {
        if (!Cottage.WalkRoute(actor.transform.position, board.transform.position) ||
            !Cottage.WalkRoute(actor.transform.position,
            FamilyHome.ContainerPoint(chest, actor.transform.position))) {
          continue;
        }
        var needed = FoodNeed(home);
        if (needed > 0) {
          // Processed labor is preferred because it creates a genuinely better
          // meal. A basic-food purchase is the fallback.
          foreach (var k in SceneIndex.Get<CookingStation>().Where(k =>
              k && TargetAllowed(home, k))) {
            foreach (var c in k.m_conversion.Where(c => c.m_from && c.m_to &&
                HouseholdEconomyRules.Food(c.m_to.name))) {
              var from = FamilyHome.UnreservedCount(chest.GetInventory(), c.m_from.name);
              // Cook quantity is capped by the meal shortfall and by the raw ingredient in this
              // chest: 5 meals needed with 3 raw items funds 3.
              if (from > 0 && fund(board, chest, "Cook", c.m_to.name,
                  Math.Min(needed, from), k)) {
                return true;
              }
            }
          }
          // Rich foods are offered only if some occupant allows rich meals, and cheaper foods by
          // reference price are tried first.
          foreach (var food in HouseholdEconomyRules.Foods.Where(food =>
              HouseholdEconomyRules.BasicFood(food) ||
              family.Occupants(home).Any(p => p.AllowRichMeals))
              .OrderBy(BarterRules.ReferencePrice)) {
            // Quantity ten is a safety cap.
            if (fund(board, chest, "Delivery", food, Math.Min(10, needed), null)) {
              return true;
            }
          }
        }
        var wood = FuelNeed(home);
        // Only wood stoves at or below half their maximum fuel are refuelled. The amount is capped
        // at 4, at the stove's need, and at the wood in this chest.
        foreach (var stove in SceneIndex.Get<Fireplace>().Where(f =>
            f && TargetAllowed(home, f) && f.m_fuelItem && f.m_fuelItem.name == "Wood" &&
            f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <=
            f.m_maxFuel * .5f)) {
          if (FamilyHome.UnreservedCount(chest.GetInventory(), "Wood") > 0 &&
              fund(board, chest, "Refuel", "Wood",
              Math.Min(4, Math.Min(FamilyHome.FuelNeeded(stove),
              FamilyHome.UnreservedCount(chest.GetInventory(), "Wood"))), stove)) {
            return true;
          }
        }
        // If no stove refuel was funded, the firewood shortfall measured before the refuel loop is
        // delivered to storage instead.
        if (wood > 0 && fund(board, chest, "Delivery", "Wood", wood, null)) {
          return true;
        }
        // Pieces under 75% health are repaired, most damaged first, one repair per request.
        foreach (var wear in SceneIndex.Get<WearNTear>().Where(w =>
            w && TargetAllowed(home, w) && w.GetHealthPercentage() < .75f)
                .OrderBy(w => w.GetHealthPercentage())) {
          if (fund(board, chest, "Repair", "Repair", 1, wear)) {
            return true;
          }
        }
      }
    }
    // Nothing was funded. If the home still needs something, WorkStatus names the first need and a
    // likely blocker: 4 coins or fewer, no accessible chests, or otherwise no board, worker or
    // supplies.
    var needsMaintenance = SceneIndex.Get<Fireplace>().Any(f => f &&
        TargetAllowed(home, f) && FamilyHome.FuelNeeded(f) > 0) ||
        SceneIndex.Get<WearNTear>().Any(w => w && TargetAllowed(home, w) &&
        w.GetHealthPercentage() < .75f);
    if (FoodNeed(home) <= 0 && FuelNeed(home) <= 0 && !needsMaintenance) {
      return false;
    }
    // Explain the cash-flow restriction rather than leaving an apparently stuck NPC.
    var blocker = FoodNeed(home) > 0 ? "ready meals" : FuelNeed(home) > 0 ? "firewood" : "household maintenance";
    actor.WorkStatus = actor.PersonalCoins <= 4 ?
        "We need " + blocker + ", but need paid work or a permitted trade before funding " +
        "it; essential food money remains reserved" : chests.Length == 0 ?
        "We need " + blocker + ", but our household storage is missing or inaccessible" :
        "We need " + blocker + ", but no reachable board, suitable worker or accessible supplies are available";
    return false;
  }
}

/*
 * Plans where actors' carried items would be delivered without touching real storage. Build walks
 * the accepting actors in ordinal Person.Id order and works out how much of each pack item is not
 * reserved for other uses. It then fills that item's targets in preference order. Chest room is
 * measured on cloned scratch inventories and stockpile room on a cached count, and both are used
 * up as loads are planned. Space and Amount answer queries against that simulated state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;

internal sealed class DeliveryPlan {
  internal sealed class Load {
    internal FamilyActor Actor; internal Component Target; internal ItemDrop.ItemData Item;
    internal int Count;
  }
  internal readonly List<Load> Loads = new();
  /// <summary>
  /// Scratch copy of each chest's inventory, made on first use, so planned loads fill it without
  /// changing the real container.
  /// </summary>
  private readonly Dictionary<Container, Inventory> _chests = new();
  /// <summary>
  /// Remaining room per stockpile piece, read once from FamilyStockpile.Room and reduced by each
  /// planned load.
  /// </summary>
  private readonly Dictionary<Piece, int> _piles = new();

  private IEnumerable<Component> Targets(FamilyActor actor, ItemDrop.ItemData item) {
    // An item that the actor's active village request asks for gets no targets, so it stays in the
    // pack.
    var request = VillageRequestRuntime.Active(actor);
    if (request != null && FamilyGear.PrefabName(item) == request.Item)
      return Enumerable.Empty<Component>();
    var home = Settlement.HomeFor(actor.Person);
    if (FamilyMining.OreChestCargo(actor, item))
      return FamilyMining.OreChests(actor).Cast<Component>();
    if (!FamilyWork.Storable(item)) return Array.Empty<Component>();
    var homeChests = FamilyHome.AccessibleChests(home);
    // Foragers and hunters whose home is more than 1 unit from the manor split their supply food,
    // other than basic cooked food, between home and manor chests.
    if ((actor.EffectivePriority == "Forage" || actor.EffectivePriority == "Hunt")
        && FamilyMeals.Supply(actor.Person, item) && !FamilyMeals.BasicCookedFood(item)
        && Vector3.Distance(home, DynastyPlugin.Instance.Home) > 1f) {
      var manor = FamilyHome.AccessibleChests(DynastyPlugin.Instance.Home);
      // Home chests come first while the home's supply is below the target for its residents;
      // otherwise the manor is filled first.
      var order = FamilyMeals.SupplyCount(home, false, actor.Person)
          < HouseholdFoodRules.Target(FamilyMeals.ResidentCount(home))
        ? homeChests.Concat(manor) : manor.Concat(homeChests);
      return order.Distinct().Where(c => actor.DestinationAllowed(
        "Store", c)).Cast<Component>();
    }
    return homeChests
      .Where(c => actor.DestinationAllowed("Store", c))
      .OrderBy(c => Vector3.Distance(actor.transform.position, c.transform.position));
  }
  private Inventory Chest(Container chest) {
    if (_chests.TryGetValue(chest, out var copy)) return copy;
    var source = chest.GetInventory();
    copy = new Inventory("Delivery plan", null, source.GetWidth(), source.GetHeight());
    foreach (var item in source.GetAllItems()) copy.AddItem(item.Clone());
    _chests[chest] = copy; return copy;
  }
  /// <summary>
  /// Chest room is read from the scratch copy, so loads planned earlier already count; piles return
  /// their cached remaining count.
  /// </summary>
  private int Room(Component target, ItemDrop.ItemData item) {
    if (target is Container chest) return FamilyWork.RoomFor(Chest(chest), item);
    var pile = (Piece)target;
    if (!_piles.TryGetValue(pile, out var room)) _piles[pile] = room = FamilyStockpile.Room(pile);
    return room;
  }
  internal static DeliveryPlan Build(FamilyActor requester) {
    var plan = new DeliveryPlan();
    // Ordering by Person.Id keeps the plan the same from one build to the next, since earlier
    // actors claim room first.
    foreach (var actor in DynastyPlugin.Instance.Actors.Values
      .Where(a => a && (a == requester || a.AcceptsDeliveries))
      .OrderBy(a => a.Person.Id, StringComparer.Ordinal).ToArray()) {
      foreach (var item in actor.Pack?.GetInventory().GetAllItems().ToArray()
          ?? Array.Empty<ItemDrop.ItemData>()) {
        // Example: a stack of 20 with 5 held as supply leaves 15; a chest with room 10 takes 10,
        // then a pile with room 8 takes the last 5 and keeps 3.
        int remaining = Math.Max(0, item.m_stack - actor.SupplyHeld(item)
          - actor.FarmHeld(item) - actor.HomeFoodHeld(item)); foreach (var target in plan.Targets(actor, item)) {
        int accepted = Math.Min(remaining, plan.Room(target, item));
        if (accepted <= 0) continue;
        if (target is Container c) {
          var copy = item.Clone(); copy.m_stack = accepted;
          // If the scratch chest refuses the copy, no load is recorded and remaining stays
          // unchanged for the next target.
          if (!plan.Chest(c).AddItem(copy)) continue;
        } else plan._piles[(Piece)target] -= accepted;
        plan.Loads.Add(new Load { Actor = actor, Target = target, Item = item, Count = accepted });
        remaining -= accepted; if (remaining == 0) break; }
      }
    }
    return plan;
  }
  /// <summary>
  /// Sums the room still left across the item's targets after all planned loads.
  /// </summary>
  internal int Space(FamilyActor actor, ItemDrop.ItemData item) =>
    Targets(actor, item).Sum(t => Room(t, item));
  /// <summary>
  /// Matches actor, target and item by reference and totals the counts planned for that
  /// combination.
  /// </summary>
  internal int Amount(FamilyActor actor, Component target, ItemDrop.ItemData item) =>
    Loads.Where(l => l.Actor == actor && l.Target == target && l.Item == item)
      .Sum(l => l.Count);
}

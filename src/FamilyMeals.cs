/*
 * Counts and plans food for one household, identified by its home position; residents match it
 * when their home lies within one unit. Supply counts edible surplus in the home's accessible
 * chests, optionally in the packs of its actors, and in the slots of kitchen cooking stations.
 * CookingDemand gives two meal slots to each resident aged three or over and uses up those slots
 * with the stored and cooking food. NeedsCooking and CanPrepare then compare that demand with how
 * many cooks are already reserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZalvaTor;
internal static class FamilyMeals
{
    /// <summary>
    /// Raw basic meats count as supply even when the person is not allowed to eat them, because
    /// they can still be cooked.
    /// </summary>
    internal static bool Supply(Person person, ItemDrop.ItemData item) => item?.m_dropPrefab && (Allowed(person, item) || RawBasic.Contains(item.m_dropPrefab.name));
    /// <summary>
    /// The result is at least 1, so a home with no residents aged three or over still counts as one
    /// mouth.
    /// </summary>
    internal static int ResidentCount(Vector3 home) => Math.Max(1, DynastyPlugin.Instance.Family.Residents.Count(p => p.Age >= 3 && Vector3.Distance(Settlement.HomeFor(p), home) < 1));
    internal static bool KitchenAt(Component station, Vector3 home)
    {
        var plugin = DynastyPlugin.Instance;
        // A station qualifies only if the private-area check allows access and it lies within
        // HomeRadius of this home.
        if (!station || !PrivateArea.CheckAccess(station.transform.position, 0, false, false) || Vector3.Distance(station.transform.position, home) > plugin.HomeRadius.Value) return false;
        // A station belongs to the nearest home, so a station near two homes counts for only one
        // of them; with no homes at all it is accepted.
        var owner = plugin.Family.Homes.OrderBy(h => Vector3.Distance(Settlement.Position(h), station.transform.position)).FirstOrDefault();
        return owner == null || Vector3.Distance(Settlement.Position(owner), home) < 1;
    }
    internal static int SupplyCount(Vector3 home, bool carried = true, Person eater = null)
    {
        var plugin = DynastyPlugin.Instance;
        // Rules are judged for the given eater, else the first resident of this home, else the
        // active person.
        var person = eater ?? plugin.Family.Residents.FirstOrDefault(p => Vector3.Distance(Settlement.HomeFor(p), home) < 1) ?? plugin.Family.Active;
        IEnumerable<Inventory> inventories = FamilyHome.AccessibleChests(home).Select(c => c.GetInventory());
        if (carried) inventories = inventories.Concat(plugin.Actors.Values.Where(a => a && a.Pack && Vector3.Distance(Settlement.HomeFor(a.Person), home) < 1).Select(a => a.Pack.GetInventory()));
        // Each item contributes its edible surplus, not its stack size.
        var count = inventories.Sum(inv => inv.GetAllItems().Where(i => Supply(person, i)).Sum(i => FamilyFarming.EdibleSurplus(person, inv, i)));
        foreach (var station in SceneIndex.Get<CookingStation>().Where(s => KitchenAt(s, home))) {
            var zdo = station.GetComponent<ZNetView>()?.GetZDO(); if (zdo == null) continue;
            // Each station slot whose stored prefab builds into allowed food adds exactly one.
            for (var i = 0; i < station.m_slots.Length; i++) { var produced = FamilyGear.Build(new GearSlot { Prefab = zdo.GetString("slot" + i) }); if (produced != null && Supply(person, produced)) count++; }
        }
        return count;
    }
    private static readonly string[] Basic = HouseholdEconomyRules.BasicFoods;
    private static readonly string[] RawBasic = new[] { "RawMeat", "DeerMeat", "NeckTail", "FishRaw" };
    private static readonly string[] BasicCooked = new[] { "CookedMeat", "CookedDeerMeat", "CookedNeckTail", "NeckTailGrilled", "CookedFish", "FishCooked" };
    internal static bool Allowed(Person person, ItemDrop.ItemData item) => item != null && !BoardJobs.Reserved(item) && item.m_shared.m_food > 0 && (person.AllowRichMeals || item.m_dropPrefab && Basic.Contains(item.m_dropPrefab.name));
    /// <summary>
    /// Picks the least nourishing allowed food that has surplus, ranked by the sum of health,
    /// stamina and eitr values.
    /// </summary>
    internal static ItemDrop.ItemData Select(Person person, Inventory inventory) => inventory.GetAllItems().Where(i => Allowed(person, i) && FamilyFarming.EdibleSurplus(person, inventory, i) > 0).OrderBy(i => i.m_shared.m_food + i.m_shared.m_foodStamina + i.m_shared.m_foodEitr).FirstOrDefault();
    internal static bool BasicCookedFood(ItemDrop.ItemData item) => item?.m_dropPrefab && BasicCooked.Contains(item.m_dropPrefab.name);
    private static (int Waiting, int Basic) CookingDemand(FamilyActor actor)
    {
        var home = Settlement.HomeFor(actor.Person);
        // Two meals per resident.
        var residents = DynastyPlugin.Instance.Family.Residents.Where(p => p.Age >= 3 && Vector3.Distance(Settlement.HomeFor(p), home) < 1).SelectMany(p => new[] { p, p }).ToArray();
        if (residents.Length == 0) return (0, 0);
        // Basic-only eaters (AllowRichMeals false) come first, so cheap basic food, handled first,
        // goes to them before richer eaters.
        var waiting = residents.OrderBy(p => p.AllowRichMeals).ToList();
        var basicCooked = 0;
        foreach (var inventory in FamilyHome.AccessibleChests(home).Select(c => c.GetInventory()).Concat(DynastyPlugin.Instance.Actors.Values.Where(a => a && Vector3.Distance(Settlement.HomeFor(a.Person), home) < 1 && a.Pack).Select(a => a.Pack.GetInventory())))
            foreach (var item in inventory.GetAllItems().OrderBy(i => i.m_shared.m_food + i.m_shared.m_foodStamina + i.m_shared.m_foodEitr))
            {
                // Surplus is judged for the cook, not for the resident who will eat it.
                var surplus = FamilyFarming.EdibleSurplus(actor.Person, inventory, item);
                SatisfyMeal(item, surplus);
            }
        foreach (var station in SceneIndex.Get<CookingStation>().Where(s => KitchenAt(s, home)))
        {
            var zdo = station.GetComponent<ZNetView>()?.GetZDO(); if (zdo == null) continue;
            // A slot matches a conversion by either its raw or its cooked name and counts as one
            // unit of the cooked result.
            for (var i = 0; i < station.m_slots.Length; i++) { var name = zdo.GetString("slot" + i); var conversion = station.m_conversion.FirstOrDefault(c => c.m_from && c.m_to && (c.m_from.name == name || c.m_to.name == name)); if (conversion != null) { var produced = conversion.m_to.m_itemData.Clone(); produced.m_dropPrefab = conversion.m_to.gameObject; SatisfyMeal(produced, 1); } }
        }
        void SatisfyMeal(ItemDrop.ItemData item, int count)
        {
            if (item.m_dropPrefab && BasicCooked.Contains(item.m_dropPrefab.name)) basicCooked += count;
            // Each unit removes the first waiting slot whose person may eat the item; the loop
            // stops when units run out or nobody left can eat it.
            for (; count-- > 0 && waiting.FirstOrDefault(p => Allowed(p, item)) is { } needy; waiting.Remove(needy));
        }
        // Basic is resident count minus basic cooked items, floored at zero: three residents with
        // one cooked meat give 2.
        return (waiting.Count, Math.Max(0, ResidentCount(home) - basicCooked));
    }
    internal static bool NeedsCooking(FamilyActor actor)
    {
        var demand = CookingDemand(actor);
        var home = Settlement.HomeFor(actor.Person);
        // Cooking is needed while fewer other cooks from this home hold a reservation than the
        // larger demand; demand (2, 1) with one other cook gives 1 < 2, so true.
        return DynastyPlugin.Instance.Actors.Values.Count(a => a && a != actor && a.CookingReserved && Vector3.Distance(Settlement.HomeFor(a.Person), home) < 1) < Math.Max(demand.Waiting, demand.Basic);
    }
    internal static bool CanPrepare(FamilyActor actor, CookingStation station, ItemDrop.ItemData raw)
    {
        var demand = CookingDemand(actor);
        // The conversion must start from this raw item and produce something the actor may eat,
        // and it must feed waiting meals or, if only the basic shortfall remains, yield a basic
        // cooked food.
        return station.m_conversion.Any(c => c.m_from && c.m_to && c.m_from.name == raw.m_dropPrefab.name && (actor.Person.AllowRichMeals || Basic.Contains(c.m_to.name)) && (demand.Waiting > 0 || demand.Basic > 0 && BasicCooked.Contains(c.m_to.name)));
    }
}

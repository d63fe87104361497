/*
 * Decides when a settler at home should fetch food for itself, picks a target and takes it.
 * CanSeek gates every other method. The Allowed overloads add reachability and pack-room checks
 * for loose item drops and wild pickables. Target chooses among those candidates, and Gather and
 * Harvest re-run Allowed at the moment of taking, so a target chosen earlier is checked again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

// Self-feeding: a settler gathers food when a meal is due or the pack holds little food.
internal static class UrgentMeal
{
    internal static bool CanSeek(FamilyActor actor)
    {
        if (!actor || !actor.LocalAuthority || actor.Plugin.Network.Networked ||
            !actor.Person.Alive || actor.Person.Candidate || actor.Person.ArrivalPending ||
            actor.Person.IslandId != "" || actor.Person.Order != "Home" ||
            !FamilyState.CanWork(actor.Person) || actor.Person.Age < 8f ||
            !actor.Brain.CanSocialize || actor.Recovering || EnvMan.IsNight())
            return false;
        // Seeks when a meal is due or when the allowed food in the pack, summed over all stacks,
        // is below 2; one stack of a single berry gives 1, so it seeks.
        return FamilyState.WantsAMeal(actor.Person, actor.Plugin.WorldDays,
                   actor.Plugin.DaysBetweenMeals.Value) ||
               actor.PersonalInventory.GetAllItems()
                   .Where(i => FamilyMeals.Allowed(actor.Person, i)).Sum(i => i.m_stack) < 2;
    }

    private static bool FoodRoom(FamilyActor actor, ItemDrop.ItemData item)
    {
        // Room and weight are checked for a single unit because Gather takes one unit at a time.
        // The .001f slack keeps a pack filled exactly to capacity from failing on float rounding.
        ItemDrop.ItemData one = item.Clone(); one.m_stack = 1;
        return FamilyMeals.Allowed(actor.Person, item) &&
               NativePropertyTransfer.Room(actor.PersonalInventory, item) > 0 &&
               actor.PackWeight + one.GetWeight(-1) <= actor.Capacity + .001f;
    }

    /// <summary>
    /// Distance is measured from the settler's home, not from where the settler stands, so only
    /// targets within work range of home qualify; the spot must also pass the private-area access
    /// check.
    /// </summary>
    private static bool Near(FamilyActor actor, Component target) =>
        Vector3.Distance(Settlement.HomeFor(actor.Person), target.transform.position) <= actor.Plugin.WorkRange &&
        PrivateArea.CheckAccess(target.transform.position, 0f, false, false);

    internal static bool Allowed(FamilyActor actor, ItemDrop drop) =>
        CanSeek(actor) && drop && drop.gameObject.activeInHierarchy && drop.m_itemData.m_stack > 0 &&
        drop.m_autoPickup && !drop.IsPiece() && !drop.InTar() && drop.CanPickup(false) &&
        drop.GetComponent<ZNetView>() is { } view && view.IsValid() && Near(actor, drop) &&
        FoodRoom(actor, drop.m_itemData);

    // Ordinary berries, mushrooms and roots are as edible as valuable
    // crops, but should not enter voluntary harvesting/storage chores.
    internal static bool Allowed(FamilyActor actor, Pickable crop)
    {
        if (!CanSeek(actor) || !crop || !crop.gameObject.activeInHierarchy || crop.GetPicked() ||
            !crop.m_itemPrefab || FamilyFarming.IsProduce(crop.m_itemPrefab.name) || !Near(actor, crop) ||
            crop.GetComponent<Piece>() ||
            crop.GetComponent<ZNetView>() is not { } view || !view.IsValid()) return false;
        // The prefab's item data is cloned, so setting m_dropPrefab below leaves the prefab
        // untouched; a prefab with no ItemDrop yields null and is rejected.
        ItemDrop.ItemData item = crop.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (item is null) return false; item.m_dropPrefab = crop.m_itemPrefab;
        return FoodRoom(actor, item);
    }

    internal static Component Target(FamilyActor actor)
    {
        if (!CanSeek(actor)) return null;
        // Each candidate is tested with Allowed, which repeats CanSeek for every item in the scene
        // index.
        IEnumerable<Component> all = SceneIndex.Get<ItemDrop>().Where(d => Allowed(actor, d)).Cast<Component>()
            .Concat(SceneIndex.Get<Pickable>().Where(p => Allowed(actor, p)));
        // Loose food items come first, then the nearest target.
        foreach (Component target in all.OrderBy(t => t is ItemDrop ? 0 : 1)
                                        .ThenBy(t => Vector3.Distance(actor.transform.position, t.transform.position)))
            if (actor.CanTryChore("SeekMeal", target) && Cottage.WalkRoute(actor.transform.position, target.transform.position))
                return target;
        return null;
    }

    internal static bool Gather(FamilyActor actor, ItemDrop drop)
    {
        if (!Allowed(actor, drop) ||
            Vector3.Distance(actor.transform.position, drop.transform.position) > 2.1f) return false;
        // Line of sight runs from about chest height to just above the item; hits on the drop's or
        // the actor's own colliders do not count as blockers.
        if (Physics.Linecast(actor.transform.position + Vector3.up * 0.8f,
                             drop.transform.position + Vector3.up * 0.1f,
                             out RaycastHit blocker,
                             LayerMask.GetMask("piece", "terrain", "Default", "static_solid"),
                             QueryTriggerInteraction.Ignore) &&
            !blocker.transform.IsChildOf(drop.transform) && !blocker.transform.IsChildOf(actor.transform))
            return false;
        // Ownership is claimed before the reduced stack is written to the drop's ZDO.
        ZNetView view = drop.GetComponent<ZNetView>(); view.ClaimOwnership();
        ItemDrop.ItemData item = drop.m_itemData, one = item.Clone(); one.m_stack = 1;
        // Exactly one unit is moved; if the inventory does not accept it, the drop is left
        // unchanged.
        if (NativePropertyTransfer.Insert(actor.PersonalInventory, one) != 1) return false;
        item.m_stack --; ItemDrop.SaveToZDO(item, view.GetZDO());
        // A drop emptied to zero is deactivated, then destroyed through the net scene.
        if (item.m_stack == 0) { drop.gameObject.SetActive(false); ZNetScene.instance.Destroy(drop.gameObject); }
        // Inventory and plugin state are saved after every single unit taken.
        actor.SavePersonal(); actor.Plugin.Persist(); return true;
    }

    internal static bool Harvest(FamilyActor actor, Pickable crop) =>
        Allowed(actor, crop) && Vector3.Distance(actor.transform.position, crop.transform.position) <= 2.1f &&
        crop.Interact(actor.Body, false, false);
}

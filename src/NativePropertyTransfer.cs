/*
 * Measures and performs stack-aware insertion of items into an Inventory. Two items count as one
 * kind only when clones reset to stack 1, grid position zero and unequipped save to the same form,
 * so any difference kept in the saved data keeps their stacks apart. Room adds the free space in
 * matching partial stacks to a full stack per empty slot. Insert tops up partial stacks first,
 * then fills empty grid cells through a positioned AddItem found by reflection, and returns how
 * many units were accepted. Both first call NoticeStorageCapacity.Reserve with the same inventory
 * and item.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

// Valheim 0.222.4.2 has no Inventory.RemainingRoomForItem. Same-prefab items
// may occupy separate slots, and the public stack insertion method returns only
// a boolean. Positioned insertion reports the accepted quantity while leaving
// source movement and new-slot creation to native actions at the boundary.
internal static class NativePropertyTransfer
{
    /// <summary>
    /// Resolved once when the type loads. The parameters are item, amount, x, y and a final flag
    /// that InsertAt always passes as false.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Positioned =
        AccessTools.Method(
            typeof(Inventory),
            "AddItem",
            [typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)]);
    private static bool InsertAt(Inventory inventory, ItemDrop.ItemData item, int count, int x, int y) =>
        (bool)Positioned.Invoke(inventory, [item, count, x, y, false]);

    /// <summary>
    /// Clearing stack, position and equipped state makes a stack of 5 at (2,1) that is equipped
    /// match a stack of 3 at (0,0).
    /// </summary>
    private static string Signature(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData unit = item.Clone();
        unit.m_stack = 1;
        unit.m_gridPos = Vector2i.zero;
        unit.m_equipped = false;
        return FamilyGear.PrefabName(unit) + ":" + FamilyGear.SaveItem(unit);
    }

    internal static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => Signature(a) == Signature(b);

    internal static int Room(Inventory inventory, ItemDrop.ItemData item)
    {
        // Village storage cannot accept three customary 32-weight villager
        // packs with 20 coins. Hold the stronger chest allowance only while
        // the customs move's native test and transfer inspect it.
        NoticeStorageCapacity.Reserve(inventory, item);
        // The floor of 1 makes a zero max stack size still count as one unit per slot.
        int maximum = Math.Max(1, item.m_shared.m_maxStackSize);
        // Example: with max 50, matching stacks of 30 and 50, and 3 empty slots, partial is 20 and
        // Room returns 3*50+20 = 170.
        int partial = inventory.GetAllItems()
            .Where(existing => Same(existing, item))
            .Sum(existing => Math.Max(0, maximum - existing.m_stack));
        return inventory.GetEmptySlots() * maximum + partial;
    }

    internal static int Insert(this Inventory inventory, ItemDrop.ItemData item)
    {
        NoticeStorageCapacity.Reserve(inventory, item);
        // The source item is never changed. Clones carry each amount, and remaining counts what is
        // left of item.m_stack.
        int remaining = item.m_stack;
        int maximum = Math.Max(1, item.m_shared.m_maxStackSize);
        // ToArray takes a snapshot first, because each insertion changes the inventory's item
        // list.
        foreach (ItemDrop.ItemData existing in inventory.GetAllItems().Where(i =>
                     Same(i, item) && i.m_stack < maximum).ToArray())
        {
            int amount = Math.Min(remaining, maximum - existing.m_stack);
            if (amount <= 0)
            {
                break;
            }

            ItemDrop.ItemData candidate = item.Clone();
            candidate.m_stack = amount;
            bool added = InsertAt(inventory, candidate, amount, existing.m_gridPos.x, existing.m_gridPos.y);
            // On a refusal, any partial take is read from how far the call lowered the candidate's
            // stack. Amount 10 left at 4 means 6 were accepted.
            int delta = added ? amount : amount - candidate.m_stack;
            remaining -= delta;
            // Stops at the first refusal and reports the units moved so far.
            if (!added || remaining == 0)
            {
                return item.m_stack - remaining;
            }
        }

        // Scans the grid row by row, top row first. The bounds also stop as soon as nothing
        // remains.
        for (int y = 0; y < inventory.GetHeight() && remaining > 0; y++)
        {
            for (int x = 0; x < inventory.GetWidth() && remaining > 0; x++)
            {
                // Occupancy is checked against the current items each time, since earlier cells in
                // this loop may have just been filled.
                if (inventory.GetAllItems().Any(existing => existing.m_gridPos.x == x && existing.m_gridPos.y == y))
                {
                    continue;
                }

                // Each empty cell receives at most one full stack.
                int amount = Math.Min(remaining, maximum);
                ItemDrop.ItemData candidate = item.Clone();
                candidate.m_stack = amount;
                bool added = InsertAt(inventory, candidate, amount, x, y);
                int delta = added ? amount : amount - candidate.m_stack;
                remaining -= delta;
                if (!added)
                {
                    return item.m_stack - remaining;
                }
            }
        }

        // Returns 0 when nothing fit and item.m_stack when everything was placed.
        return item.m_stack - remaining;
    }
}

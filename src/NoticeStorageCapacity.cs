/*
 * Lets certain container inventories grow taller than their fixed grid. A weak table marks
 * inventories as growable, so the mark goes away with the inventory. Register, Copy and Prepare
 * add marks, and Reserve raises the height before an item is added so its stacks fit. Container
 * load reads a saved row count from the network object, and save writes the current height back,
 * so growth persists. Before a recovery snapshot is restored, its stacks are counted and the
 * height is resized to hold them.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json;

namespace ZalvaTor
{
    internal static class NoticeStorageCapacity
    {
        /// <summary>
        /// Keyed weakly, so a marked inventory can still be collected; Marker carries no data,
        /// since only presence matters.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Marker> Boards = new();

        internal static void Register(Inventory inventory)
        {
            Boards.GetValue(inventory, _ => new Marker());
        }

        internal static bool Growing(Inventory inventory)
        {
            return Boards.TryGetValue(inventory, out var _);
        }

        internal static void Copy(Inventory original, Inventory copy)
        {
            if (Growing(original)) Register(copy);
        }

        internal static void Reserve(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!Growing(inventory)) return;
            var maximumStack = Math.Max(1, item.m_shared.m_maxStackSize);
            // Ceiling division in long: a stack of 250 with a maximum of 100 needs (250+99)/100 =
            // 3 slots; both stack and maximum are clamped to at least 1.
            var incomingStacks = ((long)Math.Max(1, item.m_stack) + maximumStack - 1L) / maximumStack;
            // The add fails with an exception rather than letting the item total pass 65535.
            if (inventory.NrOfItems() + incomingStacks > 65535L) throw new InvalidOperationException("Board reached the native save-format limit. Collect some goods before adding more.");
            var items = inventory.GetAllItems();
            var topFilledRow = 0;
            foreach (var entry in items) topFilledRow = Math.Max(topFilledRow, entry.m_gridPos.y + 1);
            // Occupied slots are the larger of the item count and every slot through the highest
            // used row, e.g. an item at y 4 in a width-8 grid counts 40, so gaps below it are not
            // counted as free.
            var needed = NoticeContractRules.StorageRows(inventory.GetWidth(), inventory.GetHeight(), Math.Max((long)items.Count, (long)topFilledRow * inventory.GetWidth()), incomingStacks);
            if (needed > inventory.GetHeight()) inventory.SetHeight(needed);
        }

        internal static void Prepare(Container chest)
        {
            if (!NoticeStorage.IsBoard(chest) || chest.GetInventory() == null) return;
            var inventory = chest.GetInventory();
            Register(inventory);
            var view = chest.GetComponent<ZNetView>();
            // Height only grows here, and 8 rows is the default when no count was saved.
            if (view && view.IsValid()) inventory.SetHeight(Math.Max(inventory.GetHeight(), view.GetZDO().GetInt("notice.storage.rows", 8)));
        }

        private sealed class Marker { }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class NoticeStorageLoadCapacity
    {
        private static void Prefix(Container __instance) { NoticeStorageCapacity.Prepare(__instance); }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class NoticeStorageSaveCapacity
    {
        private static void Prefix(Container __instance)
        {
            if (!NoticeStorage.IsBoard(__instance) || __instance.GetInventory() == null) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid()) view.GetZDO().Set("notice.storage.rows", __instance.GetInventory().GetHeight());
        }
    }

    [HarmonyPatch(typeof(WageRecovery), "RestoreProjection")]
    internal static class NoticeStorageRecoveryCapacity
    {
        private static void Prefix(Inventory inventory, string json)
        {
            if (!NoticeStorageCapacity.Growing(inventory)) return;
            var entries = JsonConvert.DeserializeObject<System.Collections.Generic.List<PackItem>>(json);
            if (entries == null) throw new InvalidOperationException("Invalid board recovery snapshot");
            long incoming = inventory.NrOfItems();
            foreach (var entry in entries)
            {
                var item = FamilyGear.Build(entry) ?? throw new InvalidOperationException("Board recovery item is unavailable");
                var maximumStack = Math.Max(1, item.m_shared.m_maxStackSize);
                incoming += ((long)entry.Stack + maximumStack - 1L) / maximumStack;
            }
            // Unlike Reserve, the snapshot's stacks are added to the current items and passed as
            // occupied, with zero as the separate incoming count.
            inventory.SetHeight(NoticeContractRules.StorageRows(inventory.GetWidth(), inventory.GetHeight(), incoming, 0L));
        }
    }
}

/*
 * Helpers that check native game data before use. Require rejects null or destroyed Unity objects.
 * Remaining works out how much fireplace fuel is left after elapsed clock ticks. Load fills a
 * temporary list with validated items and replaces the inventory's contents only after every item
 * passes, so any failure throws with the inventory untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalvaTor;
internal static class NativeFixture
{
    [return: System.Diagnostics.CodeAnalysis.NotNull]
    public static T Require<T>(T value, string description) where T : class
    {
        // Destroyed Unity objects convert to false, so they are rejected like null.
        if (value is null || value is UnityEngine.Object o && !o) throw new InvalidOperationException("Native test fixture unavailable: " + description);
        return value;
    }
}
internal static class NativeFuelRules
{
    public static float Remaining(float fuel, float secondsPerFuel, long last, long now, bool on)
    {
        if (float.IsNaN(fuel) || float.IsInfinity(fuel) || fuel < 0 || float.IsNaN(secondsPerFuel) || float.IsInfinity(secondsPerFuel) || secondsPerFuel <= 0
            || last < 0 || now < 0 || last > DateTime.MaxValue.Ticks || now > DateTime.MaxValue.Ticks) throw new InvalidOperationException("Invalid native fireplace fuel or clock");
        // Example: fuel 10, 5 seconds per fuel, 200,000,000 ticks (20 s) elapsed gives 10 − 4 = 6;
        // a clock that runs backwards counts as zero, the result never goes below 0, and when off
        // the fuel is returned unchanged.
        return on ? Math.Max(0, fuel - (float)(Math.Max(0, now - last) / (double)TimeSpan.TicksPerSecond / secondsPerFuel)) : fuel;
    }
}
internal static class NativeInventoryData
{
    public static void Load(Inventory inventory, ZPackage package)
    {
        var version = package.ReadInt();
        // Only versions 108 to 110 are read.
        if (version is < 108 or > 110) throw new InvalidOperationException("Open and save this legacy chest normally before distant simulation can use it.");
        var count = package.ReadUShort();
        if (count > inventory.GetWidth() * inventory.GetHeight()) throw new InvalidOperationException("Invalid native inventory capacity.");
        var loaded = new List<ItemDrop.ItemData>();
        for (var i = 0; i < count; i++)
        {
            var (hash, item) = ItemDrop.ItemData.Load(package, (Version.Item)version);
            // Entries with hash 0 are skipped rather than rejected.
            if (hash == 0) continue;
            var prefab = ObjectDB.instance.GetItemPrefab(hash); var native = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!native) throw new InvalidOperationException("A saved native inventory item is unavailable; inventory preserved.");
            // Replaces the shared data with the current prefab's before validating the position.
            item.m_shared = native.m_itemData.m_shared; item.m_dropPrefab = prefab;
            if (item.m_stack < 1 || item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= inventory.GetWidth() || item.m_gridPos.y >= inventory.GetHeight()) throw new InvalidOperationException("Invalid saved native item position or quantity.");
            if (loaded.Exists(i => i.m_gridPos == item.m_gridPos)) throw new InvalidOperationException("Saved inventory contains overlapping stacks.");
            loaded.Add(item);
        }
        var target = inventory.GetAllItems(); target.Clear(); target.AddRange(loaded);
        // Calls the private Changed method so that listeners see the replaced contents.
        AccessTools.Method(typeof(Inventory), "Changed").Invoke(inventory, new object[] { false, false });
    }
}

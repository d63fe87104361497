using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Short-lived cache for scene components. Scans occur at most every three seconds per type per
/// loaded scene. All consumers re-validate returned objects; Forget prevents stale owner reuse.
/// </summary>
internal static class SceneIndex
{
    private static ZNetScene _scene;
    private sealed class Entry { internal float Until; internal object Items; }
    private static readonly Dictionary<Type, Entry> Entries = new();
    internal static int ScanCount { get; private set; }

    internal static void Clear() => Entries.Clear();

    internal static void Forget<T>() where T : Component => Entries.Remove(typeof(T));

    internal static T[] Get<T>() where T : Component
    {
        // A new ZNetScene means a new loaded scene, so every cached array is discarded.
        if (_scene != ZNetScene.instance) { Clear(); _scene = ZNetScene.instance; }
        if (!Entries.TryGetValue(typeof(T), out var entry) || Time.time >= entry.Until)
        {
            // Arrays can hold destroyed objects until the 3-second expiry; callers must check each
            // element.
            entry = new Entry { Until = Time.time + 3f, Items = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None) };
            Entries[typeof(T)] = entry;
            ScanCount++;
        }
        return (T[])entry.Items;
    }
}

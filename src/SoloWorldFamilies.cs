/*
 * Chooses which serialized family state to load for a world from a string map holding a main entry
 * and per-world archive entries keyed main.world.<id>. The main entry is used when its World
 * matches. Otherwise that world's archive is read, validated and identity-checked. The current
 * main entry is always copied into its own world's archive slot.
 */
using System;
using System.Collections.Generic;

namespace ZalvaTor
{
    internal static class SoloWorldFamilies
    {
        internal static string Key(string main, long world) { return main + ".world." + world; }

        /// <summary>
        /// Returns null when nothing exists for world. For example, if main holds world 5 and no
        /// main.world.7 key exists, asking for world 7 returns null. Parse or validation failures
        /// throw.
        /// </summary>
        internal static string Select(IDictionary<string, string> data, string main, long world)
        {
            FamilyState current = null;
            string currentData = null;
            if (data.TryGetValue(main, out currentData))
            {
                current = FamilyJson.Read(currentData);
                current.Validate();
            }
            string selected = current != null && current.World == world ? currentData : null;
            string archived;
            if (selected == null && data.TryGetValue(Key(main, world), out archived))
            {
                var family = FamilyJson.Read(archived);
                family.Validate();
                if (family.World != world) throw new InvalidOperationException("Archived dynasty has the wrong world identity.");
                selected = archived;
            }
            if (current != null) data[Key(main, current.World)] = currentData;
            return selected;
        }
    }
}

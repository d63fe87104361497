/*
 * Side-effect-free checks for restoring a hearth and finding a short material.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor;

/// <summary>
/// Pure maintenance rules.
/// </summary>
internal static class HearthMaintenanceRules {
    internal static bool CanRestore(bool completed, bool approved, bool paused, bool accessible, bool ownHome, bool canAct) =>
        completed && approved && !paused && accessible && ownHome && canAct;

    /// <summary>
    /// Sums each prefab's amounts, negatives as 0, and returns the first one short of stored plus
    /// carried stock, or "": Wood 5 and 3 against 4 stored and 3 carried gives "Wood".
    /// </summary>
    internal static string Missing(IEnumerable<(string Prefab, int Amount)> costs, Func<string, int> stored, Func<string, int> personal) {
        var grouped = costs.GroupBy(c => c.Prefab)
            .Select(g => (Prefab: g.Key, Required: g.Sum(c => (long)Math.Max(0, c.Amount))))
            .Where(g => g.Required > (long)Math.Max(0, stored(g.Prefab)) + (long)Math.Max(0, personal(g.Prefab)));
        return grouped.Select(g => g.Prefab).FirstOrDefault() ?? "";
    }
}

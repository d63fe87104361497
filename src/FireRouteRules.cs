/*
 * Computes the cheapest route from node 0 to node 1 in a square cost matrix with Dijkstra's
 * algorithm, choosing the nearest unsettled node by linear scan on each pass. The result lists the
 * node indices after 0, up to and including 1, and is empty when no route exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaTor {
  /// <summary>Cheapest route from node 0 to node 1 over a cost matrix; negative or NaN costs are impassable.</summary>
  internal static class FireRouteRules {
    internal static int[] Find(float[,] costs) {
      var count = costs.GetLength(0);
      // Fewer than two nodes or a non-square matrix yields an empty route.
      if (count < 2 || costs.GetLength(1) != count) return Array.Empty<int>();
      var distance = new float[count];
      var previous = new int[count];
      var done = new bool[count];
      for (var i = 0; i < count; i++) {
        distance[i] = float.PositiveInfinity;
        previous[i] = -1;
      }
      distance[0] = 0f;
      for (var pass = 0; pass < count; pass++) {
        var current = -1;
        for (var i = 0; i < count; i++)
          if (!done[i] && (current < 0 || distance[i] < distance[current])) current = i;
        if (current < 0 || float.IsPositiveInfinity(distance[current])) break;
        if (current == 1) {
          var route = new List<int>();
          // Walks predecessors back from node 1 and leaves node 0 out, so the route 0, 2, 1 is
          // returned as [2, 1].
          for (var i = 1; i != 0; i = previous[i]) route.Add(i);
          route.Reverse();
          return route.ToArray();
        }
        done[current] = true;
        for (var next = 0; next < count; next++) {
          var cost = costs[current, next];
          // Negative and NaN costs are skipped. An infinite cost can never lower a distance,
          // because infinity plus anything is not less than any value.
          if (!done[next] && !(cost < 0f) && !float.IsNaN(cost) && distance[current] + cost < distance[next]) {
            distance[next] = distance[current] + cost;
            previous[next] = current;
          }
        }
      }
      return Array.Empty<int>();
    }
  }
}

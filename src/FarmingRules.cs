using System;

namespace ZalvaTor {
  // Pure rules protecting planting reserves and orchard/seed-farm capacity.
  internal static class FarmingRules {
    /// <summary>
    /// Eight seed slots yield three seeds each, so the food side is sized to take a full seed
    /// harvest.
    /// </summary>
    internal const int FoodSpots = 8 * 3;
    internal const int SeedSpots = 8;

    // Levels earlier stacks down to the shared reserve and leaves the balance.
    internal static int[] Surplus(int reserve, int[] stacks) {
      if (reserve < 0 || stacks == null) throw new ArgumentOutOfRangeException("reserve");
      var result = new int[stacks.Length];
      for (int index = 0; index < stacks.Length; index++) {
        if (stacks[index] < 0) throw new ArgumentOutOfRangeException("stacks");
        int kept = Math.Min(reserve, stacks[index]);
        reserve -= kept;
        result[index] = stacks[index] - kept;
      }
      return result;
    }
  }
}

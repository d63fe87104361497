/*
 * Validates one remote hit on a rock section and caps the loot a mining job may produce. A hit
 * that would remove the last living section is refused unless native removal was verified.
 */
using System;

namespace ZalvaTor;

internal static class RemoteMiningRules
{
    internal static float Hit(float health, float damage, int livingSections, bool verifiedNativeFinalRemoval = false)
    {
        if (float.IsNaN(health) || float.IsInfinity(health) || health <= 0f ||
            float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f ||
            damage > 1e6f || livingSections < 1)
            throw new InvalidOperationException("Invalid surveyed native mining hit");
        if (health - damage <= 0f && livingSections <= 1 && !verifiedNativeFinalRemoval)
            throw new InvalidOperationException("Final native rock section requires loaded extraction");
        return health - damage;
    }

    internal static int LootBound(int dropMax, int stackMax, float resourceRate)
    {
        if (dropMax < 0 || dropMax > 64 || stackMax < 0 || stackMax > 64 ||
            float.IsNaN(resourceRate) || float.IsInfinity(resourceRate) || resourceRate <= 0f || resourceRate > 3f)
            throw new InvalidOperationException("Unsupported native mining drop scale");
        int scale = (int)Math.Ceiling(resourceRate);
        // A stackMax of 0 counts as 1, and resourceRate is rounded up. With rate 2.5, scale is 3,
        // so dropMax 4 and stackMax 5 give 4*5*3*3 = 180, below the 256 cap.
        int bound = checked(dropMax * Math.Max(1, stackMax) * scale * scale);
        if (bound > 256)
            throw new InvalidOperationException("Native mining loot exceeds bounded work capacity");
        return bound;
    }
}

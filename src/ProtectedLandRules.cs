using System;

namespace ZalvaTor
{
    // Native burial/remains objects are stationary. The scan is bounded so a
    // malformed save cannot make every build query an unbounded amount of
    // world state.
    internal static class ProtectedLandRules
    {
        internal const int MaximumNativeRecords = 4096;
        internal const float RemainsRadius = 1.25f;

        internal static bool StationaryRemains(Person person)
        {
            // Only dead people whose remains are in one of these fixed states count as stationary
            // sites.
            return !person.Alive && (person.Remains == "Ground"
                || person.Remains == "Pyre" || person.Remains == "Burning"
                || person.Remains == "Ashes");
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool ValidFootprint(float x, float z, float yaw,
            float halfX, float halfZ, float clearance)
        {
            return Finite(x) && Finite(z) && Finite(yaw) && Finite(halfX)
                && Finite(halfZ) && Finite(clearance)
                && halfX >= 0f && halfZ >= 0f && clearance >= 0f;
        }

        internal static bool OverlapsBox(float claimX, float claimZ, float radius,
            float x, float z, float yaw, float halfX, float halfZ,
            float clearance = 0.25f)
        {
            // NaN, infinite or negative sizes report an overlap so building is refused.
            if (!Finite(claimX) || !Finite(claimZ) || !Finite(radius)
                || radius < 0f || !ValidFootprint(x, z, yaw, halfX, halfZ,
                    clearance))
            {
                // Corrupt target data fails closed rather than exposing a sacred
                // site while trying to inspect it.
                return true;
            }
            // Rotates the claim centre into the box's local frame, then measures its distance
            // outside each half-extent; e.g. a point 3 units along X from a box with halfX 1 has
            // gapX 2 and overlaps when radius plus clearance reaches 2.
            double radians = yaw * Math.PI / 180d;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            double dx = claimX - x, dz = claimZ - z;
            double localX = dx * cos - dz * sin;
            double localZ = dx * sin + dz * cos;
            double gapX = Math.Max(0d, Math.Abs(localX) - halfX);
            double gapZ = Math.Max(0d, Math.Abs(localZ) - halfZ);
            double padded = radius + clearance;
            // Compares squares, avoiding a square root; the edge distance equal to the padded
            // radius counts as overlap.
            return gapX * gapX + gapZ * gapZ <= padded * padded;
        }
    }
}

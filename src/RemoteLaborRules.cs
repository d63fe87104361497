/*
 * Keeps a remote labour balance as a non-negative double. NaN, infinities and negatives beyond a
 * small tolerance are rejected, costs are deducted after validation, and conversion to a float
 * seconds value never rounds above the limit.
 */
using System;

namespace ZalvaTor;

internal static class RemoteLaborRules
{
    internal const double Roundoff = 1e-06;

    internal static double Normalize(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < -Roundoff)
            throw new InvalidOperationException("Invalid remote labour balance");
        return Math.Max(0.0, value);
    }

    internal static float NativeSeconds(double credit, double limit)
    {
        credit = Normalize(credit);
        if (double.IsNaN(limit) || double.IsInfinity(limit) || limit < 0.0)
            throw new InvalidOperationException("Invalid native work limit");
        var native = (float)Math.Min(credit, limit);
        // The cast can round up; if it does, decrementing the raw bits of a positive float gives
        // the next smaller float, so the result never exceeds min(credit, limit).
        if (native > Math.Min(credit, limit))
            native = BitConverter.ToSingle(BitConverter.GetBytes(
                BitConverter.ToInt32(BitConverter.GetBytes(native), 0) - 1), 0);
        return native;
    }

    internal static double Spend(double credit, double cost)
    {
        if (double.IsNaN(cost) || double.IsInfinity(cost) || cost < 0.0)
            throw new InvalidOperationException("Invalid remote labour cost");
        return Normalize(Normalize(credit) - cost);
    }
}

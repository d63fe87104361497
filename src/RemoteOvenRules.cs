/*
 * Advances one oven's fuel, cooked time and status (0, 1 or 2) by an elapsed interval, throwing on
 * any non-finite or out-of-range input before any arithmetic.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class RemoteOvenRules
{
    internal static (float Fuel, float Cooked, int Status) Advance(float fuel, float cooked, int status, float elapsed,
        float secondsPerFuel, float cookTime, bool overcook)
    {
        static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        if (!Finite(fuel) || fuel < 0 || !Finite(cooked) || cooked < 0 || status < 0 || status > 2 || !Finite(elapsed) || elapsed < 0
            || !Finite(secondsPerFuel) || secondsPerFuel <= 0 || !Finite(cookTime) || cookTime <= 0) throw new InvalidOperationException("Invalid native oven progress");
        // An oven with no fuel is left exactly as it is: neither fuel nor cooked time changes.
        if (fuel <= 0) return (fuel, cooked, status);
        fuel = Math.Max(0, fuel - elapsed / secondsPerFuel);
        // Status 2 stops cooked time from growing, but fuel still burns.
        if (status == 2) return (fuel, cooked, status);
        cooked += elapsed;
        if (!Finite(cooked)) throw new InvalidOperationException("Native oven time overflow");
        // With cookTime 10 and overcook on, cooked 25 gives status 2 and cooked 15 gives status 1.
        if (overcook && cooked > cookTime * 2) status = 2;
        else if (cooked > cookTime) status = 1;
        return (fuel, cooked, status);
    }
}

/*
 * Checks whether a rotated box footprint can be placed clear of protected circular areas near
 * Center; an empty string means it can. A preset Problem comes first, then footprint validity,
 * then a 16-unit half-size and 8-unit distance limit, then overlap with each area.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;

internal sealed class ProtectedLandSurvey
{
    public readonly List<(string Name, float X, float Z, float Radius)> Areas = new();
    public Vector3 Center;
    public string Problem = "";
    public string Issue(Vector3 center, float yaw, float halfX, float halfZ, float clearance = .25f)
    {
        if (Problem != "") return Problem;
        if (!ProtectedLandRules.ValidFootprint(center.x, center.z, yaw, halfX, halfZ, clearance)) return "The protected-area footprint needs a valid inspection";
        if (Math.Abs(center.x - Center.x) > 8 || Math.Abs(center.z - Center.z) > 8 || halfX > 16 || halfZ > 16)
            return "The protected-area survey needs a closer inspection for this footprint";
        foreach (var (name, x, z, radius) in Areas)
            if (ProtectedLandRules.OverlapsBox(x, z, radius, center.x, center.z, yaw, halfX, halfZ, clearance))
                return "Keep the full " + name + " area clear; move the home or access path";
        return "";
    }
}

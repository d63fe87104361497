/*
 * Surveys the protected ground around a point so that placement footprints can be tested against
 * it. Capture gathers two kinds of circular areas into a ProtectedLandSurvey: farm, logging and
 * mining markers that have a recorded creator in the world records around the center, and family
 * members whose remains stay in place within 64 units on each axis. It stops early with a Problem
 * message when the center is not finite, the world objects are not ready yet, or a record list
 * goes over 4096 entries. Issue takes a fresh survey on every call and passes the footprint check
 * to that survey.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaTor;

internal static class NativeLandProtection
{
    internal static ProtectedLandSurvey Capture(Vector3 center)
    {
        ProtectedLandSurvey survey = new() { Center = center };
        // Only x and z reach the footprint rule, with zero extents, so a NaN or infinite height
        // has to be rejected here.
        if (float.IsNaN(center.y) || float.IsInfinity(center.y) || !ProtectedLandRules.ValidFootprint(center.x, center.z, 0f, 0f, 0f, 0f))
        {
            survey.Problem = "The protected-area location needs a valid inspection";
            return survey;
        }

        // Setting a Problem keeps an early call from returning an empty area list, which would
        // read as unprotected ground.
        if (ZDOMan.instance == null || !ZNetScene.instance)
        {
            survey.Problem = "Waiting to inspect protected work areas and memorials";
            return survey;
        }

        List<ZDO> zones = [];
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new(1, 0, true), zones, null);
        // The cap keeps the prefab lookups below bounded. The partly filled survey is dropped in
        // favour of a Problem.
        if (zones.Count > 4096)
        {
            survey.Problem = "Too many nearby world records for a bounded protected-area inspection";
            return survey;
        }

        foreach (ZDO zdo in zones)
        {
            // Records with no creator ID are skipped, so only built markers protect land.
            if (zdo.GetLong("creator", 0L) == 0L)
            {
                continue;
            }

            // An unknown prefab hash gives no GameObject, and that record is ignored.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (!prefab)
            {
                continue;
            }

            string kind;
            float radius;
            // The first matching marker wins. Farms guard a radius of 6 and both kinds of work
            // site guard 20.
            if (prefab.GetComponent<FarmMarker>())
            {
                kind = "farm";
                radius = 6f;
            }
            else if (prefab.GetComponent<LoggingMarker>())
            {
                kind = "logging work site";
                radius = 20f;
            }
            else if (prefab.GetComponent<MiningMarker>())
            {
                kind = "mining work site";
                radius = 20f;
            }
            else
            {
                continue;
            }

            Vector3 position = zdo.GetPosition();
            survey.Areas.Add((kind, position.x, position.z, radius));
        }

        // When no family is loaded, the survey holds marker areas only.
        FamilyState family = DynastyPlugin.Instance.Family;
        if (family != null)
        {
            if (family.People.Count > 4096)
            {
                survey.Problem = "Too many family records for a bounded memorial inspection";
                return survey;
            }

            foreach (Person person in family.People)
            {
                // This is a square window, not a circle. A person at dx 60, dz 60 is about 85
                // units away but is still included.
                if (ProtectedLandRules.StationaryRemains(person) &&
                    Math.Abs(person.X - center.x) <= 64.0 &&
                    Math.Abs(person.Z - center.z) <= 64.0)
                {
                    survey.Areas.Add((
                        "remains or memorial",
                        person.X,
                        person.Z,
                        1.25f));
                }
            }
        }

        return survey;
    }

    internal static string Issue(
        Vector3 center,
        float yaw,
        float halfX,
        float halfZ,
        float clearance = 0.25f) => Capture(center).Issue(center, yaw, halfX, halfZ, clearance);
}

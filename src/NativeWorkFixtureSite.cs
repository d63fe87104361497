/*
 * Looks near a home for ground where the work-fixture footprint fits. It scans square rings from 8
 * to 40 units out in steps of 8 and visits only each ring's border cells. A grounded candidate is
 * skipped when protected. Every footprint point must then sit more than 0.5 above water and within
 * 1.5 of the candidate's height, be free of blocking colliders, and be walkable from both from and
 * the standing spot. Find returns the first candidate that passes, or false with a default site.
 */
using System;
using UnityEngine;

namespace ZalvaTor;

// Validates the actual Valheim ground at the same fixture footprint used when
// the work table and chest are placed, rather than merely beside the home marker.
internal static class NativeWorkFixtureSite
{
    internal static readonly Vector3 Chest = new(-7f, 0f, 0f);
    internal static readonly Vector3 Board = new(-7f, 0f, -3f);
    internal static readonly Vector3 Standing = new(-7f, 0f, -5f);

    internal static bool Find(Vector3 home, Vector3 from, out Vector3 site)
    {
        // Covers the origin, points 8 along x and 4 along z, and the chest, board and standing
        // offsets.
        Vector3[] footprint = [Vector3.zero, Vector3.right * 8f, Vector3.forward * 4f, Chest, Board, Standing];
        for (int ring = 8;
             ring <= 40;
             ring += 8)
        {
            for (int x = -ring; x <= ring; x += 8)
            {
                for (int z = -ring; z <= ring; z += 8)
                {
                    // Interior cells were already tried by smaller rings. Ring 16 visits the 16
                    // cells with x or z at ±16.
                    if (Math.Abs(x) != ring && Math.Abs(z) != ring)
                    {
                        continue;
                    }

                    Vector3 candidate = AutonomousHousing.Ground(home + new Vector3(x, 0, z));
                    // An empty string means no protection issue.
                    if (RemoteMining.Protected(candidate) != "")
                    {
                        continue;
                    }

                    bool clear = true;
                    Vector3 standing = AutonomousHousing.Ground(candidate + Standing);
                    foreach (Vector3 offset in footprint)
                    {
                        Vector3 point = AutonomousHousing.Ground(candidate + offset);
                        // The 1.4 sphere sits 1.5 above the ground and ignores triggers. Only
                        // pieces, default and static solid layers block.
                        if (point.y <= ZoneSystem.instance.m_waterLevel + 0.5f ||
                            Math.Abs(point.y - candidate.y) > 1.5f ||
                            Physics.CheckSphere(
                                point + Vector3.up * 1.5f,
                                1.4f,
                                LayerMask.GetMask("piece", "Default", "static_solid"),
                                QueryTriggerInteraction.Ignore) ||
                            !Cottage.WalkRoute(from, point) ||
                            !Cottage.WalkRoute(standing, point))
                        {
                            clear = false;
                            break;
                        }
                    }

                    if (clear)
                    {
                        site = candidate;
                        return true;
                    }
                }
            }
        }

        site = default;
        return false;
    }
}

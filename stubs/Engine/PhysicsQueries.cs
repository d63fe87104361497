// Stand-in for the Unity engine's Physics queries: casts and overlaps meet the enabled colliders of active
// GameObjects, each taken as its world-space axis-aligned bounds, filtered by layer mask and triggers.
// Casting shapes (spheres, capsules) are likewise taken as boxes around them. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;
namespace UnityEngine
{
    public static class Physics
    {
        const float Inf = float.PositiveInfinity;
        static readonly HashSet<(Collider, Collider)> s_ignored = new();

        // Transforms are read live by every query, so there is nothing to sync.
        public static void SyncTransforms() { }

        // Only recorded (and read back): no contacts are simulated.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            lock (s_ignored)
            {
                s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1));
                if (ignore) s_ignored.Add((collider1, collider2));
            }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            lock (s_ignored) return s_ignored.Contains((collider1, collider2)) || s_ignored.Contains((collider2, collider1));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            First(Cast(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Cast(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            First(Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            First(CapsuleCast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out _);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Inf,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        static List<RaycastHit> CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance,
            int layerMask, Q q, bool all)
        {
            Vector3 r = Vector3.one * radius, half = (Vector3.Max(p1, p2) - Vector3.Min(p1, p2)) * 0.5f;
            return Cast((p1 + p2) * 0.5f, direction, half + r, maxDistance, layerMask, q, all);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction)
                .Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal)
        {
            Bounds box = PhysicsShapes.Box(center, halfExtents, orientation);
            return Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction)
                .Where(c => PhysicsShapes.SqrDistance(c.bounds, point0, point1) <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layermask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius,
            int layerMask = -1, Q queryTriggerInteraction = Q.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        // The enabled colliders of active GameObjects in the mask; triggers unless told to ignore them
        // (UseGlobal follows the engine's default setting, which lets queries hit triggers).
        static IEnumerable<Collider> Live(int layerMask, Q q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c && c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == Q.Ignore));

        // Sweeps a box of half size `extent` (zero for a ray) from origin along direction. Colliders the
        // shape starts inside are skipped, or, for the *All casts, reported at distance 0 with point zero.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, Vector3 extent, float maxDistance,
            int layerMask, Q q, bool overlapsAtStart)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (Collider c in Live(layerMask, q))
            {
                Bounds b = c.bounds; b.extents += extent;
                if (c.HeightField != null)
                {
                    if (PhysicsShapes.Surface(c.HeightField, b, origin, dir, maxDistance, out float sd))
                        hits.Add(new RaycastHit { m_Collider = c, point = origin + dir * sd, normal = Vector3.up, distance = sd });
                    continue;
                }
                if (PhysicsShapes.Ray(b, origin, dir, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, point = c.bounds.ClosestPoint(origin + dir * d), normal = n, distance = d });
                else if (overlapsAtStart && b.Contains(origin))
                    hits.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }

    static class PhysicsShapes
    {
        // Entry distance and face normal of a ray (unit direction) into a box it starts outside of.
        internal static bool Ray(Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (!Slab(b, origin, dir, out float near, out float far, out int axis) || axis < 0 || near > far || near < 0f || near > maxDistance) return false;
            distance = near;
            normal[axis] = dir[axis] > 0 ? -1f : 1f;
            return true;
        }
        // The distances at which a ray (unit direction) enters and leaves a box's slabs, and the axis it enters
        // by last (-1 when it runs parallel to every axis); false when it runs parallel outside a slab.
        static bool Slab(Bounds b, Vector3 origin, Vector3 dir, out float near, out float far, out int axis)
        {
            Vector3 lo = b.min, hi = b.max;
            near = float.NegativeInfinity; far = float.PositiveInfinity; axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-12f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / dir[i], t2 = (hi[i] - origin[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            return true;
        }
        // Where a ray first comes down onto a height field inside its box: the ray is walked in 0.1 m steps
        // and the crossing refined by halving; a ray that starts below the surface does not meet it.
        internal static bool Surface(Func<float, float, float> height, Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out float distance)
        {
            distance = 0f;
            if (!Slab(b, origin, dir, out float entry, out float exit, out _)) return false;
            float near = Math.Max(0f, entry), far = Math.Min(maxDistance, exit);
            if (near > far) return false;
            float Above(float t) { Vector3 p = origin + dir * t; return p.y - height(p.x, p.z); }
            if (Above(near) < -1e-3f) return false;
            for (float t = near; t < far + 0.1f; t += 0.1f)
            {
                float end = Math.Min(t + 0.1f, far);
                if (Above(end) > 0f) { if (end >= far) return false; continue; }
                float lo = t, hi = end;
                for (int k = 0; k < 24; k++) { float mid = (lo + hi) / 2f; if (Above(mid) > 0f) lo = mid; else hi = mid; }
                distance = hi;
                return true;
            }
            return false;
        }
        // The world box around a box of half size `half` turned by `rotation`.
        internal static Bounds Box(Vector3 center, Vector3 half, Quaternion rotation)
        {
            Vector3 ax = rotation * Vector3.right, ay = rotation * Vector3.up, az = rotation * Vector3.forward;
            Vector3 e = new(
                Math.Abs(ax.x) * half.x + Math.Abs(ay.x) * half.y + Math.Abs(az.x) * half.z,
                Math.Abs(ax.y) * half.x + Math.Abs(ay.y) * half.y + Math.Abs(az.y) * half.z,
                Math.Abs(ax.z) * half.x + Math.Abs(ay.z) * half.y + Math.Abs(az.z) * half.z);
            return new Bounds(center, e * 2f);
        }
        // Least squared distance between a box and the segment a-b (convex in the segment parameter).
        internal static float SqrDistance(Bounds b, Vector3 a, Vector3 c)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 48; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (b.SqrDistance(Vector3.LerpUnclamped(a, c, m1)) <= b.SqrDistance(Vector3.LerpUnclamped(a, c, m2))) hi = m2; else lo = m1;
            }
            return b.SqrDistance(Vector3.LerpUnclamped(a, c, (lo + hi) * 0.5f));
        }
    }
}

// Stand-in for the Unity engine's physics (Collider, Rigidbody, RaycastHit, LayerMask; the Physics queries
// are in PhysicsQueries.cs): queries meet only the colliders the stand-in holds. Nothing is simulated.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    // A collider's shape is taken, for queries, as its world-space axis-aligned bounds.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // Stand-in only: a collider whose surface is a height field (the game's terrain) answers casts with the
        // height this gives for a world (x, z) instead of with its box.
        internal Func<float, float, float> HeightField;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() =>
            LocalBox(out Vector3 c, out Vector3 e) ? WorldBox(c, e) : new Bounds(transform.position, Vector3.zero);
        // The shape's box in the transform's space; false when it has none.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 extents) { center = extents = Vector3.zero; return false; }
        // The parent chain maps points affinely: the corners are the mapped centre plus or minus its three mapped half axes.
        Bounds WorldBox(Vector3 c, Vector3 e)
        {
            Vector3 w = transform.TransformPoint(c);
            Vector3 x = transform.TransformPoint(c + new Vector3(e.x, 0f, 0f)) - w, y = transform.TransformPoint(c + new Vector3(0f, e.y, 0f)) - w,
                z = transform.TransformPoint(c + new Vector3(0f, 0f, e.z)) - w;
            return new(w, 2f * new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!PhysicsShapes.Ray(bounds, ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(d), normal = n, distance = d };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool LocalBox(out Vector3 c, out Vector3 e) { c = center; e = size * 0.5f; return true; }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0, 1, 2: the capsule lies along X, Y, Z.
        public int direction { get; set; } = 1;
        internal override bool LocalBox(out Vector3 c, out Vector3 e)
        {
            c = center; e = Vector3.one * radius;
            e[direction] = Math.Max(radius, height * 0.5f);
            return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override bool LocalBox(out Vector3 c, out Vector3 e)
        {
            c = e = Vector3.zero;
            if (!sharedMesh) return false;
            Bounds b = sharedMesh.bounds; c = b.center; e = b.extents;
            return true;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    // Holds what is written; nothing moves it but its callers. Its position and rotation are its transform's.
    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The stand-in's layer table: "Default" is layer 0; any other name takes the next free index (up to
        // 31) the first time it is named, by NameToLayer or GetMask, so names and indices round-trip.
        static readonly List<string> s_names = new() { "Default" };
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (s_names)
            {
                int i = s_names.IndexOf(layerName);
                if (i >= 0) return i;
                if (s_names.Count >= 32) return -1;
                s_names.Add(layerName);
                return s_names.Count - 1;
            }
        }
        public static string LayerToName(int layer)
        {
            lock (s_names) return layer >= 0 && layer < s_names.Count ? s_names[layer] : "";
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames) { int i = NameToLayer(name); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }
}

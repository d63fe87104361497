// Stand-in for the Unity engine's Transform and RectTransform: the hierarchy (parent, ordered children) and
// local position, rotation and scale, with world values computed through the parent chain; a
// RectTransform places itself in its parent's rect from anchors, pivot, size and anchored position.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform unityParent;
        internal readonly List<Transform> children = new();
        internal Vector3 unityLocalPosition;
        internal Quaternion unityLocalRotation = Quaternion.identity;
        internal Vector3 unityLocalScale = Vector3.one;

        internal Transform() { }

        // Puts a new transform (a RectTransform) in place of the old one, keeping its place and values.
        internal static Transform Replace(Transform old, Transform now)
        {
            now.unityLocalRotation = old.unityLocalRotation; now.unityLocalScale = old.unityLocalScale;
            now.unityParent = old.unityParent;
            now.localPosition = old.unityLocalPosition;
            if (old.unityParent is not null) old.unityParent.children[old.unityParent.children.IndexOf(old)] = now;
            foreach (Transform c in old.children) { c.unityParent = now; now.children.Add(c); }
            old.children.Clear();
            GameObject g = old.unityGameObject;
            now.unityGameObject = g;
            g.components[g.components.IndexOf(old)] = now;
            old.unityDestroyed = true;
            return now;
        }

        public virtual Vector3 localPosition { get => unityLocalPosition; set => unityLocalPosition = value; }
        public Quaternion localRotation { get => unityLocalRotation; set => unityLocalRotation = Norm(value); }
        public Vector3 localScale { get => unityLocalScale; set => unityLocalScale = value; }

        public Vector3 position
        {
            get => unityParent is null ? localPosition : unityParent.TransformPoint(localPosition);
            set => localPosition = unityParent is null ? value : unityParent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => unityParent is null ? unityLocalRotation : unityParent.rotation * unityLocalRotation;
            set => unityLocalRotation = Norm(unityParent is null ? value : Quaternion.Inverse(unityParent.rotation) * value);
        }
        /// <summary>
        /// This is read-only here, while Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => unityParent is null ? unityLocalScale : Vector3.Scale(unityParent.lossyScale, unityLocalScale);

        /// <summary>
        /// These three directions are read-only here, while Unity lets them be set to turn the
        /// transform.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localRotation * Vector3.Scale(unityLocalScale, position) + localPosition;
            return unityParent is null ? p : unityParent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = unityParent is null ? position : unityParent.InverseTransformPoint(position);
            p = Quaternion.Inverse(unityLocalRotation) * (p - localPosition);
            return new(Div(p.x, unityLocalScale.x), Div(p.y, unityLocalScale.y), Div(p.z, unityLocalScale.z));
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(Quaternion.Dot(q, q));
            return m < 1e-12f ? Quaternion.identity : new(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>
        /// This is read-only here, while in Unity assigning parent acts as SetParent(parent, true).
        /// </summary>
        public Transform parent => unityParent;
        public Transform root { get { Transform t = this; while (t.unityParent is not null) t = t.unityParent; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// An index outside the children throws the list's ArgumentOutOfRangeException here, where
        /// Unity throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (unityDestroyed || parent == unityParent) return;
            for (Transform t = parent; t is not null; t = t.unityParent)
                if (t == this) { Debug.LogError("Cannot make " + name + " a child of its own descendant"); return; }
            GameObject g = unityGameObject;
            bool was = g.activeInHierarchy;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            Reparent(parent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                unityLocalScale = new(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            if (g.activeInHierarchy != was) ObjectRegistry.PropagateActive(g, !was);
        }
        internal void Reparent(Transform parent)
        {
            unityParent?.children.Remove(this);
            unityParent = parent;
            parent?.children.Add(this);
        }

        public int GetSiblingIndex() => unityParent is null ? ObjectRegistry.Roots().IndexOf(this) : unityParent.children.IndexOf(this);

        // A direct child by name, or a path of names through the children ("a/b").
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.unityGameObject.unityName == part);
                if (t is null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.unityParent) if (t == parent) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        // The size of the parent's rect (zero under a plain Transform).
        Vector2 ParentSize => unityParent is RectTransform p ? p.Size : Vector2.zero;
        Vector2 Size
        {
            get { Vector2 ps = ParentSize; return new(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y); }
        }
        public Rect rect { get { Vector2 s = Size; return new(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorPoint
        {
            get
            {
                if (unityParent is not RectTransform p) return Vector2.zero;
                Rect r = p.rect;
                return new(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                           r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorPoint; return new(a.x + anchoredPosition.x, a.y + anchoredPosition.y, unityLocalPosition.z); }
            set { Vector2 a = AnchorPoint; anchoredPosition = new(value.x - a.x, value.y - a.y); unityLocalPosition = value; }
        }

        public Vector2 offsetMin
        {
            get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }
        // Corners in world space: bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}

// Stand-in for the Unity engine's Object.Instantiate: copies a GameObject with its children and
// components. Component fields (public and private, through the class hierarchy) are copied by
// reflection: arrays, lists, dictionaries and [Serializable] classes are copied deeply, and a reference to
// an object of the copied hierarchy is pointed at its copy. As in the engine, listeners added at run time
// (delegates, UnityEvent listeners) are not copied. The copy's active behaviours then get Awake/OnEnable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool placed, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is not GameObject && original is not Component)
            {
                Object copy = original.ShallowCopy();
                copy.unityName = original.unityName + "(Clone)";
                CopyFields(original, copy, map);
                if (copy is ScriptableObject s) { ObjectRegistry.Add(s); Messages.Send(s, "Awake"); Messages.Send(s, "OnEnable"); }
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).unityGameObject;
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Copy(source, map, pairs);
            root.unityName = source.unityName + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);

            Transform t = root.unityTransform, s0 = source.unityTransform;
            // When a position is given, the parent argument is not used and the copy stays at the
            // root, unlike Unity's Instantiate with position, rotation and parent, which places it
            // under that parent.
            if (placed) { t.position = position; t.rotation = rotation; }
            else if (parent is null) { t.position = s0.position; t.rotation = s0.rotation; }
            else if (worldPositionStays)
            {
                Vector3 p = s0.position, scale = s0.lossyScale, ps = parent.lossyScale; Quaternion r = s0.rotation;
                t.Reparent(parent); t.position = p; t.rotation = r;
                t.unityLocalScale = new(ps.x == 0 ? 0 : scale.x / ps.x, ps.y == 0 ? 0 : scale.y / ps.y, ps.z == 0 ? 0 : scale.z / ps.z);
            }
            else t.Reparent(parent);
            if (root.activeInHierarchy) ObjectRegistry.PropagateActive(root, true);
            return original is GameObject ? root : (Object)map[original];
        }

        // The object and its descendants, with new components of the same types, not yet awake.
        static GameObject Copy(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            Transform st = source.unityTransform;
            var g = st is RectTransform ? new GameObject(source.unityName, typeof(RectTransform)) : new GameObject(source.unityName);
            g.unityActiveSelf = source.unityActiveSelf; g.layer = source.layer; g.tag = source.tag;
            Transform t = g.unityTransform;
            t.unityLocalPosition = st.unityLocalPosition; t.unityLocalRotation = st.unityLocalRotation; t.unityLocalScale = st.unityLocalScale;
            if (st is RectTransform sr && t is RectTransform r)
            {
                r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.pivot = sr.pivot; r.anchoredPosition = sr.anchoredPosition; r.sizeDelta = sr.sizeDelta;
            }
            map[source] = g; map[st] = t;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)n).unityEnabled = b.unityEnabled;
                g.Attach(n);
                map[c] = n; pairs.Add((c, n));
            }
            foreach (Transform child in st.children) Copy(child.unityGameObject, map, pairs).unityTransform.Reparent(t);
            return g;
        }

        static bool Core(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(GameObject) || t == typeof(ScriptableObject);

        /// <summary>
        /// Every instance field of the script's classes is copied, including private fields without
        /// SerializeField and readonly fields, while Unity copies only serialized fields and leaves
        /// the rest at their defaults.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && !Core(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    object v = f.IsLiteral ? null : f.GetValue(from);
                    if (!f.IsLiteral && v is not Delegate) f.SetValue(to, CopyValue(v, map));
                }
        }

        // A value type whose fields hold no references: copying it copies everything.
        static readonly Dictionary<Type, bool> plain = new();
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (plain.TryGetValue(t, out bool p)) return p;
            plain[t] = true;
            foreach (FieldInfo f in t.GetFields(Fields)) if (!f.IsLiteral && !Plain(f.FieldType)) return plain[t] = false;
            return true;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Delegate || v is Type) return v;
            if (map.TryGetValue(v, out object done)) return done;
            for (Type e = t; e != null; e = e.BaseType)
                if (e == typeof(Events.UnityEvent) || e.IsGenericType && e.GetGenericTypeDefinition() == typeof(Events.UnityEvent<>))
                    return map[v] = Activator.CreateInstance(t, true);
            if (v is Array a)
            {
                Type e = t.GetElementType();
                if (a.Rank != 1 || e.IsPrimitive || e.IsEnum || e == typeof(string)) return map[v] = a.Clone();
                Array n = Array.CreateInstance(e, a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (object item in (IList)v) n.Add(CopyValue(item, map));
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var n = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = n;
                foreach (DictionaryEntry entry in (IDictionary)v) n[CopyValue(entry.Key, map)] = CopyValue(entry.Value, map);
                return n;
            }
            if (t.IsValueType)
            {
                if (Plain(t)) return v;
                CopyFields(v, v, map);
                return v;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System"))
            {
                object n = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            // Any other reference, such as an instance of a class without [Serializable], is
            // shared with the original, whereas Unity does not serialize such values and the copy
            // gets a fresh default.
            return v;
        }
    }
}

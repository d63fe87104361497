// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): destroyed objects equal null, GameObjects hold their components and
// children, AddComponent/SetActive/enabled call Awake/OnEnable/OnDisable as the engine does. Transform and
// RectTransform are in CoreTransform.cs, Instantiate's copying in CoreClone.cs, the lifecycle and the
// registry of live objects in Frames.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        /// <summary>
        /// Ids here count up from 1 in creation order, and FindObjectsByType's InstanceID sort
        /// follows that order. The engine gives objects created at run time negative ids.
        /// </summary>
        internal int unityId = ++s_nextId;
        internal string unityName = "";
        internal bool unityDestroyed;

        public string name
        {
            get => this is Component c && c.unityGameObject is not null ? c.unityGameObject.unityName : unityName;
            set { if (this is Component c && c.unityGameObject is not null) c.unityGameObject.unityName = value ?? ""; else unityName = value ?? ""; }
        }
        public int GetInstanceID() => unityId;
        internal Object ShallowCopy() { var o = (Object)MemberwiseClone(); o.unityId = ++s_nextId; return o; }
        public override string ToString() => unityDestroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => unityId;
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other is null && unityDestroyed;

        // The engine's rule: a destroyed object equals null; two live objects are equal only when they are one.
        static bool Same(Object a, Object b)
        {
            bool an = a is null || a.unityDestroyed, bn = b is null || b.unityDestroyed;
            if (a is null || b is null) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object exists) => !(exists is null || exists.unityDestroyed);

        // Destroy waits for the end of the frame (or t seconds of game time); DestroyImmediate does not.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) ObjectRegistry.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) ObjectRegistry.DestroyNow(obj); }
        /// <summary>
        /// The body is empty, so nothing is moved or kept here. The engine moves a root object into
        /// its DontDestroyOnLoad scene so that loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, true, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = ObjectRegistry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>();
            return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.unityId) : found).ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object =>
            (T)ObjectRegistry.Find(typeof(T), false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Transform unityTransform;
        internal bool unityActiveSelf = true;

        public GameObject(string name, params Type[] components)
        {
            unityName = name ?? "";
            unityTransform = components != null && components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(unityTransform);
            ObjectRegistry.Add(this);
            if (components != null) foreach (Type t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => unityTransform;
        /// <summary>
        /// Any value is kept here, while the engine logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, and CompareTag only compares strings. The engine throws
        /// when a tag that is not defined in its tag manager is set, and logs an error when
        /// CompareTag is given one.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        /// <summary>
        /// The scene is built from a fixed number, 1 for a live object and 0 for a destroyed one,
        /// so every live object reports the same scene here, whichever scene the engine would have
        /// put it in.
        /// </summary>
        public SceneManagement.Scene scene => new(unityDestroyed ? 0 : 1);
        public bool activeSelf => unityActiveSelf;
        public bool activeInHierarchy => unityActiveSelf && !unityDestroyed && (unityTransform.unityParent is null || unityTransform.unityParent.unityGameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // On a destroyed object this silently does nothing here, while the engine throws a
            // MissingReferenceException.
            if (unityActiveSelf == value || unityDestroyed) return;
            bool was = activeInHierarchy;
            unityActiveSelf = value;
            if (activeInHierarchy != was) ObjectRegistry.PropagateActive(this, !was);
        }

        internal void Attach(Component c)
        {
            c.unityGameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) ObjectRegistry.Add(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (unityDestroyed) return null;
            if (componentType == typeof(RectTransform))
            {
                if (unityTransform is not RectTransform) unityTransform = Transform.Replace(unityTransform, new RectTransform());
                return unityTransform;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return null;
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component that can be added");
                return null;
            }
            // Components a type requires are added with it, as the engine does.
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(r.m_Type0.IsInstanceOfType)) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) ObjectRegistry.Activate(c);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        // The single search starts at this object even when it is inactive, and descends into the children
        // that are active under it (the plug-in reads a hidden button's label this way).
        public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive, true).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();

        // This object and its descendants depth first (the engine's search order), skipping inactive ones
        // unless asked for them.
        IEnumerable<GameObject> Below(bool includeInactive, bool fromHere = false)
        {
            if (!includeInactive && !fromHere && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in unityTransform.children.ToArray())
                if (includeInactive || !fromHere || child.unityGameObject.unityActiveSelf)
                    foreach (GameObject g in child.unityGameObject.Below(includeInactive, fromHere)) yield return g;
        }
        IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (Transform t = unityTransform; t is not null; t = t.unityParent)
                if (includeInactive || t.unityGameObject.activeInHierarchy) yield return t.unityGameObject;
        }

        // An active object by name, or by a path of names ("a/b"; "/a/b" starts at a root).
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject g in ObjectRegistry.GameObjects())
            {
                if (!g.activeInHierarchy || g.unityName != parts[^1]) continue;
                Transform t = g.unityTransform; int i = parts.Length - 1;
                while (i > 0 && t.unityParent is not null && t.unityParent.unityGameObject.unityName == parts[i - 1]) { t = t.unityParent; i--; }
                if (i == 0 && (!name.StartsWith("/") || t.unityParent is null)) return g;
            }
            return null;
        }

        // A primitive shape: a mesh (its bounds only) in a mesh filter, a mesh renderer and the engine's
        // collider for that shape, all of the engine's default sizes.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new(1f, 2f, 1f),
                PrimitiveType.Plane => new(10f, 0f, 10f),
                PrimitiveType.Quad => new(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject unityGameObject;
        internal bool awoken;

        public GameObject gameObject => unityGameObject;
        public Transform transform => unityGameObject?.unityTransform;
        public bool CompareTag(string tag) => unityGameObject.CompareTag(tag);

        public T GetComponent<T>() => unityGameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => unityGameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => unityGameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => unityGameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => unityGameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => unityGameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => unityGameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool unityEnabled = true;
        internal bool enableCalled;
        public bool enabled
        {
            get => unityEnabled;
            set
            {
                if (unityEnabled == value) return;
                unityEnabled = value;
                if (unityGameObject is not null && awoken && unityGameObject.activeInHierarchy)
                {
                    if (value) ObjectRegistry.Activate(this); else ObjectRegistry.Deactivate(this);
                }
            }
        }
        public bool isActiveAndEnabled => unityEnabled && !unityDestroyed && unityGameObject is not null && unityGameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int executionOrder;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (unityDestroyed || !unityGameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Scheduler.Start(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            ObjectRegistry.Add(o);
            Messages.Send(o, "Awake");
            Messages.Send(o, "OnEnable");
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}

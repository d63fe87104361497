// Stand-in for the Unity engine's player loop: a frame driver that the host advances by a time step, the
// registry of live objects, and the messages (Awake, OnEnable, Start, Update, ...) that the engine sends
// by name. FrameDriver is the stand-in's own API for the host (the real engine runs its loop itself).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    // One frame: Start for behaviours not started yet, FixedUpdate at each fixed step the clock has
    // passed, Update, coroutines waiting for the next frame or for time, LateUpdate, the cameras' render,
    // coroutines waiting for the end of the frame, OnApplicationQuit once Application.Quit was called, then the objects that
    // Destroy scheduled are destroyed.
    public static partial class FrameDriver
    {
        // The clocks add up in double precision, so that long runs keep small steps.
        internal static double time, unscaledTime, fixedTime;
        internal static float deltaTime, unscaledDeltaTime, timeScale = 1f, fixedDeltaTime = 0.02f;
        internal static int frameCount;
        internal static bool inFixedStep;
        static bool quitSent;

        public static bool QuitRequested { get; internal set; }

        public static void Step(float deltaTime)
        {
            if (deltaTime < 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            frameCount++;
            unscaledDeltaTime = deltaTime; unscaledTime += deltaTime;
            FrameDriver.deltaTime = deltaTime * timeScale; time += FrameDriver.deltaTime;
            BeginInput();
            foreach (MonoBehaviour b in ObjectRegistry.Behaviours())
                if (!b.started && Runs(b)) { b.started = true; if (Messages.Send(b, "Start") is IEnumerator e && Runs(b)) b.StartCoroutine(e); }
            while (fixedDeltaTime > 0f && fixedTime + fixedDeltaTime <= time)
            {
                fixedTime += fixedDeltaTime; inFixedStep = true;
                try { Send("FixedUpdate"); } finally { inFixedStep = false; }
            }
            Send("Update");
            Scheduler.Resume(false);
            Send("LateUpdate");
            try { Camera.RenderAll(); } catch (Exception e) { Debug.LogException(e); }
            Scheduler.Resume(true);
            if (QuitRequested && !quitSent)
            {
                quitSent = true;
                foreach (MonoBehaviour b in ObjectRegistry.Behaviours()) if (b.awoken && !b.unityDestroyed) Messages.Send(b, "OnApplicationQuit");
            }
            ObjectRegistry.DestroyDue(time);
            EndInput();
        }

        // Frames of deltaTime until seconds have passed on the unscaled clock, or until Application.Quit.
        public static void Run(float seconds, float deltaTime)
        {
            if (deltaTime <= 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            for (double done = 0; done < seconds - deltaTime * 1e-3 && !QuitRequested; done += deltaTime) Step(deltaTime);
        }
        internal static double Now => inFixedStep ? fixedTime : time;

        // Destroys every live object and starts the inputs and the random numbers afresh. The clocks and the
        // frame count run on, as the engine's do for the whole process: its statics outlive any one session.
        public static void Reset()
        {
            ObjectRegistry.DestroyAll();
            Scheduler.Clear();
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f; fixedDeltaTime = 0.02f;
            QuitRequested = false; quitSent = false;
            ResetInput();
            Random.Seed(0);
        }

        static bool Runs(MonoBehaviour b) => b.awoken && b.unityEnabled && !b.unityDestroyed && b.unityGameObject.activeInHierarchy;
        static void Send(string message)
        {
            foreach (MonoBehaviour b in ObjectRegistry.Behaviours()) if (b.started && Runs(b)) Messages.Send(b, message);
        }
    }

    // Calls the engine's messages by name: a parameterless instance method, public or private, declared on
    // the object's class or a base class (the most derived one wins).
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, message)] = m;
        }

        // Runs the message if the object has it; an exception is logged, as the engine does.
        internal static object Send(Object target, string message)
        {
            MethodInfo m = Find(target.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return null;
        }
    }

    // Every live object the stand-in knows, in creation order (behaviours by DefaultExecutionOrder first).
    internal static class ObjectRegistry
    {
        static readonly List<GameObject> gameObjects = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<ScriptableObject> assets = new();
        static readonly List<(Object obj, double due)> doomed = new();
        static readonly Dictionary<Type, int> orders = new();

        internal static void Add(GameObject g) => gameObjects.Add(g);
        internal static void Add(ScriptableObject o) => assets.Add(o);
        internal static void Add(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (!orders.TryGetValue(t, out int order))
                orders[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            b.executionOrder = order;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].executionOrder > order) i--;
            behaviours.Insert(i, b);
        }
        internal static MonoBehaviour[] Behaviours() => behaviours.ToArray();
        internal static GameObject[] GameObjects() => gameObjects.ToArray();
        internal static List<Transform> Roots() => gameObjects.Where(g => g.unityTransform.unityParent is null).Select(g => g.unityTransform).ToList();

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return assets.Where(type.IsInstanceOfType).ToArray();
            var found = new List<Object>();
            foreach (GameObject g in gameObjects)
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) found.Add(g);
                else foreach (Component c in g.components) if (type.IsInstanceOfType(c)) found.Add(c);
            }
            return found;
        }

        // Awake the first time the component is active, then OnEnable if it is an enabled behaviour.
        internal static void Activate(Component c)
        {
            if (c.unityDestroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour) Messages.Send(c, "Awake");
            }
            if (c is Behaviour b && b.unityEnabled && !b.enableCalled && !b.unityDestroyed && b.unityGameObject.activeInHierarchy)
            {
                b.enableCalled = true;
                if (b is MonoBehaviour) Messages.Send(b, "OnEnable");
            }
        }
        internal static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.enableCalled)
            {
                b.enableCalled = false;
                if (b is MonoBehaviour) Messages.Send(b, "OnDisable");
            }
        }

        // The object became active (or inactive) in the hierarchy: so did its descendants that are active
        // themselves. Deactivation stops the coroutines of its behaviours.
        internal static void PropagateActive(GameObject g, bool active)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (active && !g.activeInHierarchy) return;
                if (active) Activate(c);
                else { Deactivate(c); if (c is MonoBehaviour m) Scheduler.StopAll(m); }
            }
            foreach (Transform child in g.unityTransform.children.ToArray())
                if (child.unityGameObject.unityActiveSelf && !child.unityDestroyed && (!active || g.activeInHierarchy)) PropagateActive(child.unityGameObject, active);
        }

        internal static void DestroyLater(Object obj, float delay) => doomed.Add((obj, FrameDriver.Now + Math.Max(0f, delay)));
        internal static void DestroyDue(double now)
        {
            var due = doomed.Where(d => d.due <= now).ToArray();
            doomed.RemoveAll(d => d.due <= now);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.unityDestroyed) return;
            switch (obj)
            {
                case GameObject g:
                    if (g.activeInHierarchy) PropagateActive(g, false);
                    g.unityTransform.Reparent(null);
                    Destroyed(g);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    Deactivate(c);
                    if (c is MonoBehaviour m) Scheduler.StopAll(m);
                    if (c.awoken && c is MonoBehaviour) Messages.Send(c, "OnDestroy");
                    Forget(c);
                    break;
                case ScriptableObject s:
                    Messages.Send(s, "OnDisable");
                    Messages.Send(s, "OnDestroy");
                    s.unityDestroyed = true;
                    assets.Remove(s);
                    break;
                default:
                    obj.unityDestroyed = true;
                    break;
            }
        }
        // OnDestroy for the behaviours that were awake, then the object and its descendants are gone.
        static void Destroyed(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (c is MonoBehaviour m) Scheduler.StopAll(m);
                if (c.awoken && c is MonoBehaviour) Messages.Send(c, "OnDestroy");
            }
            foreach (Transform child in g.unityTransform.children.ToArray()) Destroyed(child.unityGameObject);
            foreach (Component c in g.components.ToArray()) Forget(c);
            g.unityDestroyed = true;
            gameObjects.Remove(g);
        }
        static void Forget(Component c)
        {
            c.unityDestroyed = true;
            c.unityGameObject?.components.Remove(c);
            if (c is MonoBehaviour m) behaviours.Remove(m);
        }

        internal static void DestroyAll()
        {
            // OnDestroy may make new objects: those go too.
            for (int pass = 0; pass < 10 && (gameObjects.Count > 0 || assets.Count > 0); pass++)
            {
                doomed.Clear();
                foreach (GameObject g in gameObjects.ToArray()) if (g.unityTransform.unityParent is null) DestroyNow(g);
                foreach (GameObject g in gameObjects.ToArray()) DestroyNow(g);
                foreach (ScriptableObject s in assets.ToArray()) DestroyNow(s);
            }
            doomed.Clear(); gameObjects.Clear(); assets.Clear(); behaviours.Clear();
        }
    }
}

// Stand-in for the game's networked objects (ZNetView) and their scene (ZNetScene): a ZNetView gets a new
// ZDO when its object starts, or the ZDO that ZNetScene.CreateObject made it for; ZNetScene keeps the prefab
// registry and the object of each ZDO, creates the objects of the ZDOs within two zones of the local player
// and removes those farther away, as the game does around its players. There is no separate network
// transform here: each frame the ZDO of an owned object takes its object's position and rotation.
// Stand-in only: ZNetScene.AddPrefab(GameObject) is how the host registers the game's prefabs (before or
// after the scene starts); the game has them in its scene instead.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A ZNetView takes its ZDO in Awake: the one ZNetScene.CreateObject leaves in s_initZDO while
/// Instantiate runs, or a new one from ZDOMan. It takes none during ghost init or without a ZDOMan.
/// It then enters ZNetScene's instance table, which its OnDestroy, ZNetScene.Destroy and
/// ZNetScene.Update clear again. RPC handlers are stored by the stable hash of their name and run
/// when ZRoutedRpc hands in a call.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions;
    private static bool s_ghostInit;
    internal static ZDO s_initZDO;

    public static void StartGhostInit() => s_ghostInit = true;
    public static void FinishGhostInit() => s_ghostInit = false;

    private void Awake()
    {
        m_functions = new Dictionary<int, Delegate>();
        m_zdo = null;
        if (s_ghostInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    internal void ResetZDO() => m_zdo = null;

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions != null && m_functions.TryGetValue(data.m_methodHash, out Delegate f))
            ZRpc.Dispatch(f, data.m_senderPeerID, data.m_parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    private const int ActiveArea = 2;
    private static readonly List<GameObject> s_hostPrefabs = new();
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public static void AddPrefab(GameObject prefab)
    {
        if (s_hostPrefabs.Contains(prefab)) return;
        s_hostPrefabs.Add(prefab);
        if (instance) instance.Register(prefab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in s_hostPrefabs) if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void Register(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && known == view) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView view) || !view) return null;
        return view.gameObject;
    }

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance == null ? null : FindInstance(ZDOMan.instance.GetZDO(id));

    // A ZDO gets an object when its prefab is known and networked.
    private bool HasObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        return prefab && prefab.GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        if (!HasObject(zdo)) return null;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        ZNetView.s_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    // The area is ready when every ZDO of the point's zone and its neighbours that has a known prefab has
    // its object.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null) return false;
        List<ZDO> near = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), near);
        return near.TrueForAll(zdo => !HasObject(zdo) || FindInstance(zdo));
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        List<ZDO> gone = new();
        foreach (var pair in m_instances)
        {
            if (!pair.Key.IsValid() || !pair.Value) gone.Add(pair.Key);
            else if (pair.Key.IsOwner())
            {
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
        }
        foreach (ZDO zdo in gone)
        {
            if (m_instances.Remove(zdo, out ZNetView view) && view) UnityEngine.Object.Destroy(view.gameObject);
        }
        if (!Player.m_localPlayer) return;
        Vector2i center = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        List<ZDO> active = new();
        ZDOMan.instance.FindSectorObjects(center, new SimulationDistance(ActiveArea, 0, false), active);
        HashSet<ZDO> inArea = new(active);
        foreach (ZDO zdo in active) if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
        List<ZDO> far = new();
        foreach (ZDO zdo in m_instances.Keys) if (!inArea.Contains(zdo)) far.Add(zdo);
        foreach (ZDO zdo in far)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}

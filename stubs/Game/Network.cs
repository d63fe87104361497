// Stand-in for the game's networked world state (ZDO, ZDOID, ZDOMan, ZDOVars, SimulationDistance): a single
// local process that stores and returns what is written. ZDOs are found by zone (ZoneSystem.GetZone) and the
// persistent ones are saved into the world's .db file (NetworkTransport.cs, ZNet) and read back from it.
// ZNetView and ZNetScene are in NetworkScene.cs; ZNet, ZPackage and the RPCs in NetworkTransport.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => System.HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public ObjectType Type { get; set; }
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vec3 = new();
    private readonly Dictionary<int, byte[]> m_bytes = new();

    internal ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    private static int Hash(string name) => name.GetStableHashCode();
    private static T Get<T>(Dictionary<int, T> values, int hash, T defaultValue) =>
        values.TryGetValue(hash, out T value) ? value : defaultValue;

    public bool IsValid() => !m_uid.IsNone();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) => m_owner = uid;
    internal void SetOwnerInternal(long uid) => m_owner = uid;

    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(m_longs, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Hash(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(Hash(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_bytes, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(Hash(name), defaultValue);

    // Any session may write here, so okForNotOwner allows nothing more.
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(string name, int value) => Set(Hash(name), value);
    /// <summary>
    /// These setters only store the value. No data revision is raised and nothing is sent, whereas
    /// the game's setters mark the ZDO as changed so peers receive the new data.
    /// </summary>
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, bool value) => Set(Hash(name), value);
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(string name, Vector3 value) => Set(Hash(name), value);
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public void Set(string name, byte[] value) => Set(Hash(name), value);

    internal void Reset() => m_uid = ZDOID.None;

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write((int)Type);
        Write(pkg, m_ints, pkg.Write);
        Write(pkg, m_longs, pkg.Write);
        Write(pkg, m_floats, pkg.Write);
        Write(pkg, m_strings, pkg.Write);
        Write(pkg, m_vec3, pkg.Write);
        Write(pkg, m_bytes, pkg.Write);
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDO zdo = new(pkg.ReadZDOID(), Vector3.zero) { Persistent = true };
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.Type = (ObjectType)pkg.ReadInt();
        Read(pkg, zdo.m_ints, pkg.ReadInt);
        Read(pkg, zdo.m_longs, pkg.ReadLong);
        Read(pkg, zdo.m_floats, pkg.ReadSingle);
        Read(pkg, zdo.m_strings, pkg.ReadString);
        Read(pkg, zdo.m_vec3, pkg.ReadVector3);
        Read(pkg, zdo.m_bytes, pkg.ReadByteArray);
        return zdo;
    }

    private static void Write<T>(ZPackage pkg, Dictionary<int, T> values, System.Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (var pair in values) { pkg.Write(pair.Key); write(pair.Value); }
    }

    private static void Read<T>(ZPackage pkg, Dictionary<int, T> values, System.Func<T> read)
    {
        for (int count = pkg.ReadInt(); count > 0; count--) { int key = pkg.ReadInt(); values[key] = read(); }
    }
}

// How far around a zone FindSectorObjects looks: zones within nearArea (a square of zones) are near; the
// ring out to nearArea + distantArea is distant and searched only when includeDistant is set.
public class SimulationDistance
{
    public readonly int m_nearArea;
    public readonly int m_distantArea;
    public readonly bool m_includeDistant;
    public SimulationDistance(int nearArea, int distantArea, bool includeDistant)
    {
        m_nearArea = nearArea;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public class ZDOMan
{
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly List<ZDOID> m_destroySendList = new();
    private uint m_nextUid = 1;
    private ZPackage m_saveData;
    private bool m_saveWritten;

    public static ZDOMan instance { get; private set; }

    internal ZDOMan() => instance = this;

    internal static void Release() => instance = null;

    public static long GetSessionID()
    {
        while (s_sessionID == 0) s_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
        return s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new(new ZDOID(GetSessionID(), m_nextUid++), position);
        zdo.SetOwnerInternal(GetSessionID());
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.GetValueOrDefault(id);

    /// <summary>
    /// Removes the ZDO at once, whoever owns it. In the game, only the owner's call queues the ID,
    /// and the removal happens when the destroy list is handled.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_destroySendList.Add(zdo.m_uid);
        zdo.Reset();
    }

    // Destroyed IDs are queued for the peers; a local host has none, so the queue is only emptied.
    private void SendDestroyed() => m_destroySendList.Clear();

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.m_nearArea, far = near + (distance.m_includeDistant ? distance.m_distantArea : 0);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int ring = Mathf.Max(Mathf.Abs(zone.x - sector.x), Mathf.Abs(zone.y - sector.y));
            if (ring <= near) sectorObjects.Add(zdo);
            else if (ring <= far) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    // Takes the snapshot of the persistent ZDOs that the next world write stores.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        ZPackage pkg = new();
        List<ZDO> persistent = new();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.Persistent) persistent.Add(zdo);
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent) zdo.Save(pkg);
        m_saveData = pkg;
        m_saveWritten = false;
    }

    // Drops the snapshot once a world write has stored it.
    private void UpdateSaveState()
    {
        if (!m_saveWritten) return;
        m_saveData = null;
        m_saveWritten = false;
    }

    internal void WritePrepared(ZPackage pkg)
    {
        if (m_saveData == null) PrepareSave();
        pkg.Write(m_saveData);
        m_saveWritten = true;
    }

    // A local host owns every ZDO it loads. New IDs go past those this session made before.
    internal void Load(ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ZDO zdo = ZDO.Load(pkg);
            zdo.SetOwnerInternal(GetSessionID());
            m_objectsByID[zdo.m_uid] = zdo;
            if (zdo.m_uid.UserID == GetSessionID()) m_nextUid = System.Math.Max(m_nextUid, zdo.m_uid.ID + 1);
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}

public enum OnlineBackendType { None, Steamworks, PlayFab, CustomSocket }

// Stand-in for the game's world (ZoneSystem, ZoneVegetation, ClutterSystem, EnvMan, WorldGenerator, Vector2i): 64 m
// zones whose heightmaps (WorldTerrain.cs) follow a ground the host may set (flat at 0 and Meadows otherwise), the
// vegetation the host lists placed once in each zone, global keys, grass from the ground info, and the time of day
// from the network time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero => new(0, 0);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// The world's ground before any edit. The host may set GroundHeight and GroundBiome (world x, z); Biomes, when set,
// is the biome layout each new world's GroundBiome starts with.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public static Func<float, float, Heightmap.Biome> Biomes;
    public Func<float, float, float> GroundHeight;
    public Func<float, float, Heightmap.Biome> GroundBiome = Biomes;
    public float GetHeight(float wx, float wy) => GroundHeight != null ? GroundHeight(wx, wy) : 0f;
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    // With waterAlwaysOcean, ground more than oceanLevel under the water level is Ocean.
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (waterAlwaysOcean && ZoneSystem.instance && GetHeight(wx, wy) < ZoneSystem.instance.m_waterLevel - oceanLevel)
            return Heightmap.Biome.Ocean;
        return GroundBiome != null ? GroundBiome(wx, wy) : Heightmap.Biome.Meadows;
    }
}

// What grows in the world: each zone of the biome gets m_min..m_max of the prefab.
[Serializable]
public class ZoneVegetation
{
    public GameObject m_prefab;
    public Heightmap.Biome m_biome;
    public int m_min;
    public int m_max = 1;
}

// Zones are 64 m squares centred on zone * 64. A zone's heightmap loads the first time a point in it is
// looked up, and around the local player every frame; it stays loaded while the ZoneSystem lives. A server
// generates each zone around the local player once for the life of the world (the world's save remembers it):
// the vegetation goes at random points of the zone, drawn from the world's seed, on dry ground of its biome, at
// least m_vegetationSpacing apart and not within m_startAreaRadius of the world's centre (the start area).
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    const float ZoneSize = 64f;
    // Flat ground at 0 stays dry unless the host raises the water.
    public float m_waterLevel = -100f;
    public int m_activeArea = 2;
    // The networked terrain-edit object (a ZNetView and a TerrainComp), registered by the host in ZNetScene.
    public GameObject m_terrainCompilerPrefab;
    public List<ZoneVegetation> m_vegetation = new();
    public float m_vegetationSpacing = 4f;
    public float m_startAreaRadius;
    readonly Dictionary<Vector2i, Heightmap> m_zones = new();
    readonly HashSet<Vector2i> m_generatedZones = new();
    List<Vector2i> m_savedZones = new();
    readonly Dictionary<string, string> m_globalKeys = new();
    List<string> m_savedKeys = new();
    int m_solidRayMask;

    void Awake()
    {
        instance = this;
        WorldGenerator.instance ??= new WorldGenerator();
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    }
    void OnDestroy()
    {
        foreach (Heightmap map in m_zones.Values) if (map) Destroy(map.gameObject);
        m_zones.Clear();
        if (instance != this) return;
        instance = null;
        WorldGenerator.instance = null;
    }
    void Update()
    {
        if (!Player.m_localPlayer) return;
        Vector2i zone = GetZone(Player.m_localPlayer.transform.position);
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                var id = new Vector2i(zone.x + x, zone.y + y);
                LoadZone(id);
                if (ZNet.instance && ZNet.instance.IsServer() && ZNetScene.instance && m_generatedZones.Add(id)) PlaceVegetation(id);
            }
    }

    void PlaceVegetation(Vector2i zone)
    {
        int seed = ZNet.instance.GetWorld()?.m_seedName.GetStableHashCode() ?? 0;
        var random = new System.Random(seed ^ zone.x * 73856093 ^ zone.y * 19349663);
        var placed = new List<Vector3>();
        Vector3 center = GetZonePos(zone);
        foreach (ZoneVegetation vegetation in m_vegetation)
            for (int count = random.Next(vegetation.m_min, vegetation.m_max + 1); count > 0; count--)
            {
                var p = center + new Vector3((float)(random.NextDouble() - 0.5) * ZoneSize, 0f, (float)(random.NextDouble() - 0.5) * ZoneSize);
                float yaw = (float)random.NextDouble() * 360f;
                p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
                if (!vegetation.m_prefab || (WorldGenerator.instance.GetBiome(p.x, p.z) & vegetation.m_biome) == 0 || p.y < m_waterLevel
                    || new Vector2(p.x, p.z).magnitude < m_startAreaRadius || placed.Exists(q => Vector3.Distance(p, q) < m_vegetationSpacing)) continue;
                placed.Add(p);
                Instantiate(vegetation.m_prefab, p, Quaternion.Euler(0f, yaw, 0f));
            }
    }

    public static Vector2i GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2) / ZoneSize));
    public static Vector3 GetZonePos(Vector2i zone) => new(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    internal Heightmap LoadZone(Vector2i zone)
    {
        if (m_zones.TryGetValue(zone, out Heightmap map) && map) return map;
        var go = new GameObject("Zone " + zone.x + "," + zone.y);
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.position = GetZonePos(zone);
        map = go.AddComponent<Heightmap>();
        m_zones[zone] = map;
        return map;
    }

    // The floor under p (from 1 m above it): the highest solid surface or the ground (read from the heightmap),
    // whichever is higher.
    public bool FindFloor(Vector3 p, out float height)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        height = float.NegativeInfinity;
        if (map && map.GetHeight(p, out float ground) && ground <= p.y + 1f) height = ground;
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f, m_solidRayMask) && hit.point.y > height)
            height = hit.point.y;
        if (float.IsNegativeInfinity(height)) { height = 0f; return false; }
        return true;
    }

    // A global key is "name" or "name value"; setting a name again replaces its value.
    public void SetGlobalKey(string name)
    {
        int space = name.IndexOf(' ');
        if (space < 0) m_globalKeys[name] = "";
        else m_globalKeys[name.Substring(0, space)] = name.Substring(space + 1);
    }
    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(name, out value);

    // Saving takes the keys and the generated zones here, on the main thread; the world writer then writes them
    // with WritePrepared and, when the world loads, hands them back to Load.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_savedKeys = m_globalKeys.Select(k => k.Value == "" ? k.Key : k.Key + " " + k.Value).ToList();
        m_savedZones = m_generatedZones.ToList();
    }
    internal void WritePrepared(ZPackage pkg)
    {
        pkg.Write(m_savedKeys.Count);
        foreach (string key in m_savedKeys) pkg.Write(key);
        pkg.Write(m_savedZones.Count);
        foreach (Vector2i zone in m_savedZones) { pkg.Write(zone.x); pkg.Write(zone.y); }
    }
    internal void Load(ZPackage pkg)
    {
        m_globalKeys.Clear();
        m_generatedZones.Clear();
        if (pkg.Size() == 0) return;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) SetGlobalKey(pkg.ReadString());
        for (count = pkg.ReadInt(); count > 0; count--) m_generatedZones.Add(new Vector2i(pkg.ReadInt(), pkg.ReadInt()));
    }
}

// Grass: which 2 m cells around the local player (and around a reset) carry clutter, from GetGroundInfo.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_distance = 32f;
    const float Cell = 2f;
    readonly HashSet<Vector2i> m_grass = new();
    Vector2i m_center = new(int.MinValue, int.MinValue);

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        if (!Player.m_localPlayer) return;
        Vector3 p = Player.m_localPlayer.transform.position;
        var center = new Vector2i(Mathf.FloorToInt(p.x / 16f), Mathf.FloorToInt(p.z / 16f));
        if (center == m_center) return;
        m_center = center;
        m_grass.Clear();
        ResetGrass(p, m_distance);
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        int r = Mathf.CeilToInt(radius / Cell);
        int cx = Mathf.FloorToInt(center.x / Cell), cz = Mathf.FloorToInt(center.z / Cell);
        for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                var p = new Vector3((x + 0.5f) * Cell, center.y, (z + 0.5f) * Cell);
                if (new Vector2(p.x - center.x, p.z - center.z).magnitude > radius) continue;
                if (GetGroundInfo(p, out _, out _, out _, out _)) m_grass.Add(new Vector2i(x, z));
                else m_grass.Remove(new Vector2i(x, z));
            }
    }

    // The ground under p: point, normal, heightmap and biome; false where there is no ground or it is cultivated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        point = p; normal = Vector3.up; biome = Heightmap.Biome.None;
        hmap = Heightmap.FindHeightmap(p);
        if (!hmap || !hmap.GetHeight(p, out float height)) return false;
        point.y = height;
        hmap.GetHeight(p + Vector3.right * 0.5f, out float east);
        hmap.GetHeight(p + Vector3.forward * 0.5f, out float north);
        normal = Vector3.Cross(new Vector3(0f, north - height, 0.5f), new Vector3(0.5f, east - height, 0f)).normalized;
        biome = hmap.GetBiome(p);
        return !hmap.IsCultivated(p);
    }
}

// Time of day from the network time: a day lasts m_dayLengthSec; night is its first and last quarter.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    private static bool s_isNight;

    void Awake() { instance = this; s_isNight = IsNightTime(GetDayFraction()); }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => s_isNight = IsNightTime(GetDayFraction());

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        if (!ZNet.instance || m_dayLengthSec <= 0) return 0.5f;
        return (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
    }
    static bool IsNightTime(float fraction) => fraction < 0.25f || fraction > 0.75f;
    public static bool IsNight() => s_isNight;
}

// Stand-in for the game's terrain (Heightmap, TerrainComp, TerrainOp, TerrainModifier): a zone's heightmap over
// the world's ground, its edits kept in a networked TerrainComp whose ZDO data persists with the world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// One zone's ground: (m_width + 1)^2 vertices, m_scale apart, centred on the transform; vertex (x, y) sits at
// index y * (m_width + 1) + x, with y along world z. Heights are the world ground plus the zone's TerrainComp
// edits, taken when the heightmap regenerates (edits queue a rebuild for the next frame).
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public int m_width = 64;
    public float m_scale = 1f;
    static readonly List<Heightmap> s_heightmaps = new();
    float[] m_heights;
    Color[] m_paint;
    bool m_queuedRebuild;
    BoxCollider m_collider;

    void Awake()
    {
        s_heightmaps.Add(this);
        m_collider = gameObject.AddComponent<BoxCollider>();
        m_collider.HeightField = (x, z) => GetHeight(new Vector3(x, 0f, z), out float h) ? h : float.NegativeInfinity;
        Regenerate();
    }
    void OnDestroy() => s_heightmaps.Remove(this);
    void Update() { if (m_queuedRebuild) Regenerate(); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map && map.IsPointInside(point)) return map;
        return ZoneSystem.instance ? ZoneSystem.instance.LoadZone(ZoneSystem.GetZone(point)) : null;
    }
    bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    // The nearest vertex.
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }
    // The vertex at the lower corner of the cell holding the point (the paint mask's cell).
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale) + m_width / 2;
    }
    internal int Index(int x, int y) =>
        Mathf.Clamp(y, 0, m_width) * (m_width + 1) + Mathf.Clamp(x, 0, m_width);
    internal Vector3 VertexPosition(int i) =>
        transform.position + new Vector3((i % (m_width + 1) - m_width / 2f) * m_scale, 0f, (i / (m_width + 1) - m_width / 2f) * m_scale);
    // The world's ground at vertex i, over the transform's height.
    internal float BaseHeight(int i)
    {
        Vector3 v = VertexPosition(i);
        return (WorldGenerator.instance?.GetHeight(v.x, v.z) ?? 0f) - transform.position.y;
    }

    // A vertex's height over the transform's height.
    public float GetHeight(int x, int y) => m_heights[Index(x, y)];
    // The world height at a point inside this heightmap, between its four vertices.
    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        Vector3 local = worldPos - transform.position;
        float fx = local.x / m_scale + m_width / 2f, fy = local.z / m_scale + m_width / 2f;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = fx - x, ty = fy - y;
        float near = Mathf.Lerp(GetHeight(x, y), GetHeight(x + 1, y), tx), far = Mathf.Lerp(GetHeight(x, y + 1), GetHeight(x + 1, y + 1), tx);
        height = transform.position.y + Mathf.Lerp(near, far, ty);
        return true;
    }
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        WorldGenerator.instance?.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean) ?? Biome.Meadows;
    // The paint under a point: red dirt, green cultivated, blue paved; clear where unpainted.
    public Color GetPaintMask(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        return m_paint[Index(x, y)];
    }
    public bool IsCultivated(Vector3 worldPos) => GetPaintMask(worldPos).g > 0.5f;

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp) return comp;
        GameObject prefab = ZoneSystem.instance ? ZoneSystem.instance.m_terrainCompilerPrefab : null;
        if (!prefab) { Debug.LogError("Heightmap: no terrain compiler prefab is set on ZoneSystem"); return null; }
        // A zone keeps one compiler: one saved with the world whose object is not made yet is made from its ZDO.
        var zdos = new List<ZDO>();
        ZDOMan.instance?.FindSectorObjects(ZoneSystem.GetZone(transform.position), new SimulationDistance(0, 0, false), zdos);
        int hash = Utils.GetPrefabName(prefab.name).GetStableHashCode();
        ZDO saved = zdos.FirstOrDefault(z => z.GetPrefab() == hash);
        GameObject existing = saved != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(saved) : null;
        if (existing) return existing.GetComponent<TerrainComp>();
        ZNetView.s_initZDO = saved;
        try
        {
            GameObject go = Instantiate(prefab, saved?.GetPosition() ?? transform.position, Quaternion.identity);
            if (!go.activeSelf) go.SetActive(true);
            return go.GetComponent<TerrainComp>();
        }
        finally { ZNetView.s_initZDO = null; }
    }

    public bool HaveQueuedRebuild() => m_queuedRebuild;
    internal void Poke() => m_queuedRebuild = true;
    public void Regenerate()
    {
        int n = (m_width + 1) * (m_width + 1);
        m_heights = new float[n];
        m_paint = new Color[n];
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        float low = float.PositiveInfinity, high = float.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            m_heights[i] = BaseHeight(i) + (comp ? comp.HeightDelta(i) : 0f);
            m_paint[i] = comp ? comp.Paint(i) : Color.clear;
            low = Math.Min(low, m_heights[i]); high = Math.Max(high, m_heights[i]);
        }
        // The ground's collider spans the zone from its lowest to its highest vertex.
        m_collider.center = new Vector3(0f, (low + high) / 2f, 0f);
        m_collider.size = new Vector3(m_width * m_scale, high - low, m_width * m_scale);
        m_queuedRebuild = false;
    }
}

// A zone's terrain edits, kept in its ZNetView's ZDO (ZDOVars.s_TCData) so that they persist with the world.
public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new();
    const int DataVersion = 1;
    ZNetView m_nview;
    Heightmap m_hmap;
    bool m_initialized;
    int m_width, m_operations;
    bool[] m_modifiedHeight;
    float[] m_levelDelta, m_smoothDelta;
    bool[] m_modifiedPaint;
    Color[] m_paintMask;
    byte[] m_lastData;

    void Awake() { s_instances.Add(this); Initialize(); }
    void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_hmap) m_hmap.Poke();
    }
    void Update()
    {
        if (!m_initialized) { Initialize(); return; }
        // Data written to the ZDO by someone else is taken in.
        if (m_nview.IsValid() && !ReferenceEquals(m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData), m_lastData)) Load();
    }
    void Initialize()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (!m_hmap || !m_nview || !m_nview.IsValid()) return;
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n]; m_levelDelta = new float[n]; m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n]; m_paintMask = new Color[n];
        m_initialized = true;
        Load();
    }

    internal static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        return s_instances.FirstOrDefault(c => c && ZoneSystem.GetZone(c.transform.position) == zone);
    }
    internal float HeightDelta(int i) => m_initialized && m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f;
    internal Color Paint(int i) => m_initialized && m_modifiedPaint[i] ? m_paintMask[i] : Color.clear;
    internal void ApplyOperation(Vector3 pos, Vector3 rotation, TerrainOp.Settings modifier) => DoOperation(pos, rotation, modifier);

    // Applies one operation around pos; `rotation` (Euler degrees) turns the square of a square level/raise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoOperation(Vector3 pos, Vector3 rotation, TerrainOp.Settings modifier)
    {
        if (!m_initialized) return;
        Quaternion turn = Quaternion.Inverse(Quaternion.Euler(rotation));
        int n = m_levelDelta.Length;
        float Height(int i) => m_hmap.BaseHeight(i) + (m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f);
        bool Inside(int i, float radius, bool square)
        {
            Vector3 d = turn * (m_hmap.VertexPosition(i) - pos);
            return square ? Math.Abs(d.x) <= radius && Math.Abs(d.z) <= radius : new Vector2(d.x, d.z).magnitude <= radius;
        }
        float floor = pos.y - m_hmap.transform.position.y;
        if (modifier.m_level)
            for (int i = 0; i < n; i++)
                if (Inside(i, modifier.m_levelRadius, modifier.m_square))
                {
                    m_levelDelta[i] = floor + modifier.m_levelOffset - m_hmap.BaseHeight(i);
                    m_smoothDelta[i] = 0f; m_modifiedHeight[i] = true;
                }
        if (modifier.m_raise)
            for (int i = 0; i < n; i++)
                if (Inside(i, modifier.m_raiseRadius, modifier.m_square))
                {
                    if (!m_modifiedHeight[i]) { m_levelDelta[i] = 0f; m_smoothDelta[i] = 0f; }
                    m_levelDelta[i] += modifier.m_raiseDelta; m_modifiedHeight[i] = true;
                }
        if (modifier.m_smooth)
        {
            var area = Enumerable.Range(0, n).Where(i => Inside(i, modifier.m_smoothRadius, false)).ToList();
            if (area.Count > 0)
            {
                float mean = area.Average(Height), power = Mathf.Clamp01(modifier.m_smoothPower);
                foreach (int i in area)
                {
                    if (!m_modifiedHeight[i]) { m_levelDelta[i] = 0f; m_smoothDelta[i] = 0f; }
                    m_smoothDelta[i] += (mean - Height(i)) * power; m_modifiedHeight[i] = true;
                }
            }
        }
        if (modifier.m_paintCleared)
            for (int i = 0; i < n; i++)
            {
                if (!Inside(i, modifier.m_paintRadius, false) || modifier.m_paintHeightCheck && Height(i) > floor) continue;
                m_modifiedPaint[i] = modifier.m_paintType != TerrainModifier.PaintType.Reset;
                m_paintMask[i] = modifier.m_paintType switch
                {
                    TerrainModifier.PaintType.Dirt => new Color(1f, 0f, 0f, 1f),
                    TerrainModifier.PaintType.Cultivate => new Color(0f, 1f, 0f, 1f),
                    TerrainModifier.PaintType.Paved => new Color(0f, 0f, 1f, 1f),
                    _ => Color.clear
                };
            }
        m_operations++;
        Save(true);
    }

    // s_TCData is a ZPackage's bytes (uncompressed; ints and floats 4 bytes little-endian, bools 1 byte):
    //   int version (1), int operation count, int width (vertices per row = width + 1), int vertex count n,
    //   then for each vertex i (i = row * (width + 1) + column, rows along world z):
    //     bool height modified; when true: float level delta, float smooth delta
    //   then int n again, and for each vertex: bool paint modified; when true: float r, g, b, a.
    // A modified vertex's height is the world ground plus its level delta plus its smooth delta.
    // `poke` queues the heightmap's rebuild.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save(bool poke)
    {
        if (!m_initialized || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        int n = m_levelDelta.Length;
        pkg.Write(DataVersion); pkg.Write(m_operations); pkg.Write(m_width); pkg.Write(n);
        for (int i = 0; i < n; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        }
        pkg.Write(n);
        for (int i = 0; i < n; i++)
        {
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { pkg.Write(m_paintMask[i].r); pkg.Write(m_paintMask[i].g); pkg.Write(m_paintMask[i].b); pkg.Write(m_paintMask[i].a); }
        }
        m_lastData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_TCData, m_lastData);
        if (poke) m_hmap.Poke();
    }

    // Reads s_TCData back (the layout above Save); false, with no edits kept, when it is missing or not of this
    // zone's size.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        if (!m_initialized || !m_nview.IsValid()) return false;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        m_lastData = data;
        int n = m_levelDelta.Length;
        Array.Clear(m_modifiedHeight); Array.Clear(m_levelDelta); Array.Clear(m_smoothDelta);
        Array.Clear(m_modifiedPaint); Array.Clear(m_paintMask);
        m_operations = 0;
        m_hmap.Poke();
        if (data == null) return false;
        try
        {
            var pkg = new ZPackage(data);
            if (pkg.ReadInt() != DataVersion) return false;
            int operations = pkg.ReadInt();
            if (pkg.ReadInt() != m_width || pkg.ReadInt() != n) return false;
            for (int i = 0; i < n; i++)
                if (m_modifiedHeight[i] = pkg.ReadBool()) { m_levelDelta[i] = pkg.ReadSingle(); m_smoothDelta[i] = pkg.ReadSingle(); }
            if (pkg.ReadInt() != n) throw new InvalidDataException();
            for (int i = 0; i < n; i++)
                if (m_modifiedPaint[i] = pkg.ReadBool())
                    m_paintMask[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            m_operations = operations;
            return true;
        }
        // A plain catch and rethrow, not an exception filter: Harmony cannot rewrite a method with a filter.
        catch (Exception e)
        {
            if (!(e is EndOfStreamException || e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException)) throw;
            Array.Clear(m_modifiedHeight); Array.Clear(m_modifiedPaint);
            return false;
        }
    }
}

// A terrain edit that is placed like a piece: when it wakes it edits every zone its area touches, then goes.
public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new();
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 0.5f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
    }

    void Awake()
    {
        float radius = Math.Max(m_settings.m_level ? m_settings.m_levelRadius : 0f, Math.Max(m_settings.m_raise ? m_settings.m_raiseRadius : 0f,
            Math.Max(m_settings.m_smooth ? m_settings.m_smoothRadius : 0f, m_settings.m_paintCleared ? m_settings.m_paintRadius : 0f)));
        var maps = new HashSet<Heightmap>();
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
            {
                Heightmap map = Heightmap.FindHeightmap(transform.position + new Vector3(x * radius, 0f, z * radius));
                if (map) maps.Add(map);
            }
        foreach (Heightmap map in maps)
        {
            TerrainComp comp = map.GetAndCreateTerrainCompiler();
            if (comp) comp.ApplyOperation(transform.position, transform.rotation.eulerAngles, m_settings);
        }
        Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

// Stand-in for the game's areas and effects (PrivateArea wards, EffectArea, IMonoUpdater, Cover, EffectList,
// ZSFX, GuidePoint): wards and effect areas answer point queries over the live ones; cover is measured by Physics rays;
// effects play nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public Transform m_areaMarker;
    public GameObject m_enabledEffect;
    public GameObject m_connectEffect;
    public GameObject m_inRangeEffect;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", true);
    private bool IsPermitted(long playerID) => m_piece != null && m_piece.GetCreator() == playerID;

    private bool Covers(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;

    // False when an enabled ward of someone other than the local player covers the point; with
    // wardProtectedOnly, also false when no ward of the local player covers it.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardProtectedOnly = false)
    {
        long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        var covering = m_allAreas.Where(area => area && area.IsEnabled() && area.Covers(point, radius)).ToList();
        if (covering.Any(area => !area.IsPermitted(playerID))) return false;
        return !wardProtectedOnly || covering.Count > 0;
    }

    // The creator switches the ward on and off.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || m_nview == null || !m_nview.IsValid() || !IsPermitted(player.GetPlayerID())) return false;
        m_nview.GetZDO().Set("enabled", !IsEnabled());
        if (m_enabledEffect) m_enabledEffect.SetActive(IsEnabled());
        return true;
    }
}

public interface IMonoUpdater { }

// A guide point of the game's raven helper, carried by some of its prefabs; it does nothing here.
public class GuidePoint : MonoBehaviour { }

public class EffectArea : MonoBehaviour, IMonoUpdater
{
    [Flags] public enum Type { None = 0, Heat = 1, Burning = 8 }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public Type m_type = Type.None;

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    // The first live area of the type whose collider lies within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (EffectArea area in Instances.OfType<EffectArea>())
        {
            if (!area || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            Collider collider = area.GetComponent<Collider>();
            if (collider && collider.enabled && collider.bounds.SqrDistance(point) <= radius * radius) return area;
        }
        return null;
    }
}

public static class Cover
{
    private static int m_coverRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static Vector3[] m_coverRays = SpreadRays(32);

    // Directions spread evenly over the sphere (a Fibonacci spiral).
    private static Vector3[] SpreadRays(int count)
    {
        var rays = new Vector3[count];
        float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
        for (int i = 0; i < count; i++)
        {
            float y = 1f - 2f * (i + 0.5f) / count;
            float ring = Mathf.Sqrt(1f - y * y);
            rays[i] = new Vector3(Mathf.Cos(golden * i) * ring, y, Mathf.Sin(golden * i) * ring);
        }
        return rays;
    }

    // Cover is the share of rays that meet something within 30 m; under a roof when a ray straight up does.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float testModifier = 0.5f)
    {
        int hits = m_coverRays.Count(ray => Physics.Raycast(startPos + ray * testModifier, ray, out RaycastHit hit, 30f - testModifier, m_coverRayMask));
        coverPercentage = hits / (float)m_coverRays.Length;
        underRoof = Physics.Raycast(startPos, Vector3.up, out RaycastHit roof, 100f, m_coverRayMask);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
}

// Stand-in for the game's gatherable world objects (Pickable, Plant, TreeBase, TreeLog, MineRock, MineRock5,
// Destructible, DropOnDestroyed, DropTable): health and picked state live in each object's ZDO; a hit lowers
// health, and what is destroyed drops the items of its drop table (rolled with UnityEngine.Random).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Rolls m_dropMin..m_dropMax picks (weighted; each entry once with m_oneOfEach), each a stack of
    // m_stackMin..m_stackMax.
    private List<(GameObject item, int stack)> Roll()
    {
        var result = new List<(GameObject, int)>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = m_drops.Where(d => d.m_item).ToList();
        int picks = UnityEngine.Random.Range(m_dropMin, Mathf.Max(m_dropMin, m_dropMax) + 1);
        for (int i = 0; i < picks && pool.Count > 0; i++)
        {
            float total = pool.Sum(d => d.m_weight > 0f ? d.m_weight : 1f);
            float roll = UnityEngine.Random.value * total;
            DropData chosen = pool[pool.Count - 1];
            foreach (DropData d in pool)
            {
                roll -= d.m_weight > 0f ? d.m_weight : 1f;
                if (roll <= 0f) { chosen = d; break; }
            }
            int min = Mathf.Max(1, chosen.m_stackMin);
            result.Add((chosen.m_item, UnityEngine.Random.Range(min, Mathf.Max(min, chosen.m_stackMax) + 1)));
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return result;
    }

    public List<GameObject> GetDropList() => Roll().SelectMany(d => Enumerable.Repeat(d.item, d.stack)).ToList();

    private List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        foreach ((GameObject prefab, int stack) in Roll())
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            items.Add(item);
        }
        return items;
    }

    internal void DropItems(Vector3 position)
    {
        foreach (ItemDrop.ItemData item in GetDropListItems())
            ItemDrop.DropItem(item, item.m_stack, position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
    }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;
    private float m_nextCheck;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // A picked plant with a respawn time is ripe again once that time has passed.
    private void Update()
    {
        if (Time.time < m_nextCheck || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nextCheck = Time.time + 1f;
        if (!GetPicked() || m_respawnTimeMinutes <= 0f) return;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        if (ZNet.instance.GetTime().Ticks - picked >= (long)(m_respawnTimeMinutes * TimeSpan.TicksPerMinute)) SetPicked(false);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
    public bool CanBePicked() => m_itemPrefab && m_nview != null && m_nview.IsValid() && !GetPicked();

    // Picking drops the yield beside the plant, on a random side just outside its colliders.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        ItemDrop drop = m_itemPrefab.GetComponent<ItemDrop>();
        Bounds plant = new Bounds(transform.position, Vector3.zero);
        foreach (Collider solid in GetComponentsInChildren<Collider>()) plant.Encapsulate(solid.bounds);
        if (drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = m_itemPrefab;
            int left = Mathf.Max(1, m_amount);
            while (left > 0)
            {
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                Vector3 side = UnityEngine.Random.insideUnitSphere; side.y = 0f;
                ItemDrop.DropItem(item, stack, new Vector3(plant.center.x, transform.position.y + 0.2f, plant.center.z) +
                    side.normalized * (new Vector2(plant.extents.x, plant.extents.z).magnitude + 0.2f), Quaternion.identity);
                left -= stack;
            }
        }
        SetPicked(true);
        return true;
    }

    private void SetPicked(bool picked)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        if (picked && m_respawnTimeMinutes <= 0f && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, WrongBiome, NoSpace }

    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;
    public float m_growRadius = 1f;
    private ZNetView m_nview;
    private Status m_status = Status.Healthy;
    private float m_nextCheck;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    // A healthy plant grows once m_growTime seconds of the ZNet clock have passed since planting.
    private void Update()
    {
        if (Time.time < m_nextCheck || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nextCheck = Time.time + 1f;
        double seconds = (ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L)) / (double)TimeSpan.TicksPerSecond;
        UpdateHealth(seconds);
        if (m_status == Status.Healthy && seconds > m_growTime) Grow();
    }

    public Status GetStatus() => m_status;

    // Wrong biome when the world's biome at the plant is not one of m_biome; no space when another
    // solid collider lies within m_growRadius.
    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 position = transform.position;
        if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(position) & m_biome) == 0) { m_status = Status.WrongBiome; return; }
        int mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
        bool crowded = Physics.OverlapSphere(position, m_growRadius, mask).Any(c => c && !c.isTrigger && !c.transform.IsChildOf(transform));
        m_status = crowded ? Status.NoSpace : Status.Healthy;
    }

    // Replaces the plant by one of its grown prefabs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return grown;
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Chop damage from a tool of m_minToolTier or more fells the tree when its health runs out: the
    // stub and the log take its place and its drops fall.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_dropWhenDestroyed.DropItems(transform.position);
        if (m_stubPrefab) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Chop damage breaks the log into its drops and its sub-logs.
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_dropWhenDestroyed.DropItems(transform.position);
        if (m_subLogPrefab)
            foreach (Transform point in m_subLogPoints)
                if (point) Instantiate(m_subLogPrefab, point.position, point.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDamaged;
    public GameObject m_spawnWhenDestroyed;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // A hit turns it into m_spawnWhenDamaged when it has one; otherwise it loses health and, at none
    // left, is replaced by m_spawnWhenDestroyed.
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        if (m_spawnWhenDamaged)
        {
            Instantiate(m_spawnWhenDamaged, transform.position, transform.rotation);
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    private void Awake()
    {
        Destructible destructible = GetComponent<Destructible>();
        if (destructible) destructible.m_onDestroyed += OnDestroyed;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += OnDestroyed;
    }

    private void OnDestroyed() => m_dropWhenDestroyed.DropItems(transform.position);
}

public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public float m_health = 2f;
    public int m_minToolTier;
    public GameObject m_areaRoot;
    public DropTable m_dropItems = new DropTable();
    public bool m_removeWhenDestroyed = true;
    public HitData.DamageModifiers m_damageModifiers;
    private Collider[] m_hitAreas;
    private ZNetView m_nview;

    // Each collider under m_areaRoot is a section with its own health ("Health" + index in the ZDO).
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = (m_areaRoot ? m_areaRoot : gameObject).GetComponentsInChildren<Collider>();
        if (m_nview == null || !m_nview.IsValid()) return;
        for (int i = 0; i < m_hitAreas.Length; i++)
            if (m_nview.GetZDO().GetFloat("Health" + i, m_health) <= 0f) Hide(m_hitAreas[i]);
    }

    public float GetHealth() => m_health;

    private int GetAreaIndex(Collider area) => m_hitAreas == null ? -1 : Array.IndexOf(m_hitAreas, area);

    private void Hide(Collider area)
    {
        if (area.gameObject == gameObject) area.enabled = false;
        else area.gameObject.SetActive(false);
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier) return;
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index < 0) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("Health" + index, m_health);
        if (health <= 0f) return;
        hit.ApplyResistance(m_damageModifiers, out _);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        health -= damage;
        zdo.Set("Health" + index, health);
        if (health > 0f) return;
        Collider area = m_hitAreas[index];
        m_dropItems.DropItems(area.bounds.center);
        Hide(area);
        if (m_removeWhenDestroyed && Enumerable.Range(0, m_hitAreas.Length).All(i => zdo.GetFloat("Health" + i, m_health) <= 0f))
            ZNetScene.instance.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    /// <summary>
    /// Unused in this stub, where sections lose health only when hit. In the game, this check makes
    /// sections left without support break on their own.
    /// </summary>
    public bool m_supportCheck = true;
    private List<HitArea> m_hitAreas;
    private ZNetView m_nview;

    // Each child collider is a section; their healths are saved together under s_health as a base64
    // ZPackage (int count, then one float each).
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>().Select(c => new HitArea { m_collider = c, m_health = m_health }).ToList();
        if (m_nview == null || !m_nview.IsValid()) return;
        string saved = m_nview.GetZDO().GetString(ZDOVars.s_health, "");
        if (saved == "") return;
        var pkg = new ZPackage(Convert.FromBase64String(saved));
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            float health = pkg.ReadSingle();
            if (i >= m_hitAreas.Count) continue;
            m_hitAreas[i].m_health = health;
            if (health <= 0f) Hide(m_hitAreas[i].m_collider);
        }
    }

    private int GetAreaIndex(Collider area) => m_hitAreas == null ? -1 : m_hitAreas.FindIndex(a => a.m_collider == area);

    private void Hide(Collider area)
    {
        if (area.gameObject == gameObject) area.enabled = false;
        else area.gameObject.SetActive(false);
    }
    private HitArea GetHitArea(int index) => m_hitAreas != null && index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null;

    private void SaveHealth()
    {
        var pkg = new ZPackage();
        pkg.Write(m_hitAreas.Count);
        foreach (HitArea area in m_hitAreas) pkg.Write(area.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, Convert.ToBase64String(pkg.GetArray()));
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier) return;
        HitArea area = GetHitArea(GetAreaIndex(hit.m_hitCollider));
        if (area == null || area.m_health <= 0f || hit.m_damage.m_pickaxe <= 0f) return;
        area.m_health -= hit.m_damage.m_pickaxe;
        SaveHealth();
        if (area.m_health > 0f) return;
        m_dropItems.DropItems(area.m_collider.bounds.center);
        Hide(area.m_collider);
        if (m_hitAreas.All(a => a.m_health <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}

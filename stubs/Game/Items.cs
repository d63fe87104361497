// Stand-in for the game's items (ItemDrop, ItemDrop.ItemData, ItemData.SharedData): item records that keep,
// copy and serialise what is written to them, and loose items that keep their record in their ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// ItemData keeps plain item fields. Maximum durability and armor add one per-level step for each
/// quality above 1, so a maximum of 100 with 50 per level gives 200 at quality 3. Weight scales
/// with the stack, and Clone gives the copy its own custom-data dictionary. Save and Load walk the
/// same fields in the same order, so a field added to one must go into the other at the same place.
/// In Awake an ItemDrop points its record at the registered prefab, loads the record from its ZDO
/// and, when it owns that ZDO, writes it straight back. DropItem instantiates the prefab with a
/// cloned, unequipped record and saves it.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Trophy, TwoHandedWeapon, Shoulder, TwoHandedWeaponLeft }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.None;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public int m_toolTier;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public Sprite GetIcon() => m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        // The text lists what the record holds; brief keeps to the name and description.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool brief = false)
        {
            var text = new System.Text.StringBuilder(item.m_shared.m_name);
            if (item.m_shared.m_description != "") text.Append('\n').Append(item.m_shared.m_description);
            if (brief) return text.ToString();
            text.Append("\nWeight: ").Append(item.GetWeight(stackOverride).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (item.m_shared.m_maxQuality > 1) text.Append("\nQuality: ").Append(qualityLevel);
            if (item.m_shared.m_useDurability)
                text.Append("\nDurability: ").Append(crafting ? item.GetMaxDurability(qualityLevel).ToString("0") : item.m_durability.ToString("0") + "/" + item.GetMaxDurability(qualityLevel).ToString("0"));
            if (item.GetArmor(qualityLevel) > 0) text.Append("\nArmor: ").Append(item.GetArmor(qualityLevel).ToString("0"));
            if (!crafting && item.m_crafterName != "") text.Append("\nCrafted by: ").Append(item.m_crafterName);
            if (worldLevel > 0) text.Append("\nWorld level: ").Append(worldLevel);
            return text.ToString();
        }

        // One record: prefab hash, then every instance field.
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? PrefabHash(m_dropPrefab.name) : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value ?? "");
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
            pkg.Write(m_cheated);
        }

        // Reads one record written by Save into item and returns the prefab hash it names.
        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            int hash = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            item.m_gridPos = new Vector2i(x, pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                item.m_customData[key] = pkg.ReadString();
            }
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_cheated = pkg.ReadBool();
            return hash;
        }

        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var item = new ItemData();
            int hash = Load(pkg, item, version);
            return (hash, item);
        }
    }

    // The format version written ahead of ItemData records (in an inventory save and in a ZDO's s_itemData).
    internal const int SaveVersion = 110;

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    private bool m_haveAutoStacked;
    private ZNetView m_nview;
    private float m_spawnTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_spawnTime = Time.time;
        // The copy's record points at the registered prefab, not at the copy itself.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        if (m_nview.IsOwner()) Save();
    }

    public bool IsPiece() => GetComponent<Piece>() != null;
    /// <summary>
    /// Always false in this stub, whereas the game's ItemDrop reports whether the item is in tar.
    /// </summary>
    public bool InTar() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    private void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    private void Load()
    {
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // A ZDO keeps the whole record (version byte, then ItemData.Save) under s_itemData and the stack
    // also under s_stack, which is read alone when there is no record; index >= 0 keeps several items
    // apart in one ZDO.
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        var pkg = new ZPackage();
        pkg.Write((byte)SaveVersion);
        item.Save(pkg);
        if (index < 0)
        {
            zdo.Set(ZDOVars.s_stack, item.m_stack);
            zdo.Set(ZDOVars.s_itemData, pkg.GetArray());
        }
        else
        {
            zdo.Set(index + "_stack", item.m_stack);
            zdo.Set(index + "_itemData", pkg.GetArray());
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        byte[] data = index < 0 ? zdo.GetByteArray(ZDOVars.s_itemData) : zdo.GetByteArray(index + "_itemData");
        if (data != null && data.Length > 0)
        {
            var pkg = new ZPackage(data);
            var version = (Version.Item)pkg.ReadByte();
            ItemData.Load(pkg, item, version);
        }
        else item.m_stack = index < 0 ? zdo.GetInt(ZDOVars.s_stack, item.m_stack) : zdo.GetInt(index + "_stack", item.m_stack);
    }

    internal static int PrefabHash(string prefabName) => StringExtensionMethods.GetStableHashCode(prefabName);

    internal static string PrefabName(string objectName)
    {
        int clone = objectName.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? objectName.Substring(0, clone) : objectName).Trim();
    }
}

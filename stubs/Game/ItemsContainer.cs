// Stand-in for the game's Container, ObjectDB and Recipe: a chest keeps its Inventory in its ZDO (s_items),
// the item database maps prefab names and hashes to the item prefabs the host registers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public GameObject m_destroyedLootPrefab;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_loading;
    private bool m_inUse;
    private byte[] m_lastData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_lastData = null;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += OnDestroyed;
        Destructible destructible = GetComponent<Destructible>();
        if (destructible) destructible.m_onDestroyed += OnDestroyed;
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetByteArray(ZDOVars.s_items) != null) Load();
    }

    // Picks up what another writer stored in the ZDO since the last load or save.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data != null && !ReferenceEquals(data, m_lastData) && (m_lastData == null || !data.SequenceEqual(m_lastData))) Load();
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0) ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("InUse", 0) == 1 : m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
    }

    /// <summary>
    /// Private and Group are handled alike here: access is granted when the chest has no Piece,
    /// when the Piece has no creator, or when the player is the creator. The game refuses Group
    /// outright and reads the creator from the Piece.
    /// </summary>
    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        return m_piece == null || m_piece.GetCreator() == 0 || m_piece.GetCreator() == playerID;
    }

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false)) return m_name + "\n(no access)";
        string state = m_inventory == null ? "" : m_inventory.NrOfItems() == 0 ? " (empty)" : IsInUse() ? " (in use)" : "";
        return m_name + state + "\n[E] Open";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        long playerID = character is Player player ? player.GetPlayerID() : 0L;
        if (!CheckAccess(playerID)) return true;
        // Calls the open handler directly in this process. The game instead sends a request RPC to
        // the ZDO owner and waits for its answer, so here the grant and the inventory window both
        // happen at once on this machine.
        RPC_RequestOpen(ZDOMan.GetSessionID(), playerID);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The owner answers an open request: granted when nobody else has the chest open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) SetInUse(true);
        if (granted && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == playerID && InventoryGui.instance)
            InventoryGui.instance.Show(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        // Runs locally and moves the items straight into the local player's inventory. The game
        // has the owner answer the requester, and the requester then takes the items.
        if (IsInUse() || !CheckAccess(playerID) || !Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != playerID) return;
        Inventory target = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) target.MoveItemToThis(m_inventory, item);
    }

    // Tops up the chest's stacks from the player's matching loose items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID)
    {
        if (IsInUse() || !CheckAccess(playerID) || !Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != playerID) return;
        Inventory source = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in source.GetAllItems().ToList())
            if (!item.m_equipped && m_inventory.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
                m_inventory.MoveItemToThis(source, item);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        m_lastData = data;
        if (data == null || data.Length == 0) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    // The chest's items fall out where it stood, inside a loot container when one is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems().ToList();
        if (items.Count == 0) return;
        if (m_destroyedLootPrefab)
        {
            GameObject loot = Instantiate(m_destroyedLootPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            Container lootChest = loot.GetComponent<Container>();
            if (lootChest)
            {
                foreach (ItemDrop.ItemData item in items) lootChest.GetInventory().MoveItemToThis(m_inventory, item);
                return;
            }
        }
        foreach (ItemDrop.ItemData item in items)
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f, Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[ItemDrop.PrefabHash(item.name)] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(ItemDrop.PrefabHash(name));
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Where(go => go && go.name.StartsWith(startWith, System.StringComparison.Ordinal))
            .Select(go => go.GetComponent<ItemDrop>()).Where(d => d && d.m_itemData.m_shared.m_itemType == type).ToList();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade;
    public bool m_requireOnlyOneIngredient;

    /// <summary>
    /// Ignores quality and never returns m_repairStation. The game falls back to m_repairStation
    /// for quality above 1 when no crafting station is set.
    /// </summary>
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

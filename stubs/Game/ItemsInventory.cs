// Stand-in for the game's Inventory: items on a width x height grid, stacked up to each item's maximum,
// counted, moved and saved to a ZPackage (int version, ushort count, then one ItemData record each).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(false, true); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => Mathf.Max(0, m_width * m_height - m_inventory.Count);
    public bool HaveEmptySlot() => FindEmptySlot(false).x >= 0;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    private ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static int MaxStack(ItemDrop.ItemData item) => Mathf.Max(1, item.m_shared.m_maxStackSize);

    // Stacks merge when name, quality and world level match.
    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private int FreeStackRoom(ItemDrop.ItemData item) => MaxStack(item) <= 1 ? 0 :
        m_inventory.Where(i => SameKind(i, item)).Sum(i => Mathf.Max(0, MaxStack(item) - i.m_stack));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack < 0) stack = item.m_stack;
        return FreeStackRoom(item) + GetEmptySlots() * MaxStack(item) >= stack;
    }

    // Fills matching stacks first; what is left goes into empty cells, the item itself taking the
    // last cell it needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, -1)) return false;
        int max = MaxStack(item);
        int left = item.m_stack;
        if (max > 1)
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                if (left == 0) break;
                if (stack == item || !SameKind(stack, item) || stack.m_stack >= max) continue;
                int moved = Mathf.Min(left, max - stack.m_stack);
                stack.m_stack += moved;
                left -= moved;
            }
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (left <= max)
            {
                item.m_stack = left;
                item.m_gridPos = slot;
                m_inventory.Add(item);
                break;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= max;
        }
        Changed(true, false);
        return true;
    }

    // Puts up to amount of item into cell (x, y): an empty cell takes a copy, a matching stack takes
    // what fits. The accepted amount is taken from item.m_stack unless keepSource is set; true only
    // when all of amount was accepted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool keepSource = false)
    {
        if (item == null || amount <= 0) return false;
        amount = Mathf.Min(amount, item.m_stack);
        int accepted = AddAt(item, amount, x, y);
        if (!keepSource) item.m_stack -= accepted;
        return accepted == amount;
    }

    private int AddAt(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return 0;
        ItemDrop.ItemData there = GetItemAt(x, y);
        int accepted;
        if (there == null)
        {
            accepted = Mathf.Min(amount, MaxStack(item));
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = accepted;
            copy.m_gridPos = new Vector2i(x, y);
            copy.m_equipped = false;
            m_inventory.Add(copy);
        }
        else if (there != item && SameKind(there, item))
            accepted = Mathf.Min(amount, Mathf.Max(0, MaxStack(item) - there.m_stack));
        else return 0;
        if (there != null) there.m_stack += accepted;
        if (accepted > 0) Changed(true, false);
        return accepted;
    }

    // Puts the item into the empty cell pos.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(true, false);
        return true;
    }

    // Adds amount of the item prefab (an ItemDrop) in as many stacks as it needs; null when it does not fit.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // Removes up to amount from the stacks named name (of itemQuality, when it is 0 or more).
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(true, false);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(true, false);
    }

    /// <summary>
    /// matchWorldLevel is ignored here, so every world level is counted. When that flag is set, the
    /// game also skips items below the current world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>
    /// matchWorldLevel is ignored here, and any stack with the name counts. The game also checks
    /// the item's world level when the flag is set.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(ItemDrop.SaveVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    // Items whose prefab ObjectDB does not hold are left out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int hash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, version);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            item.m_shared = drop.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        Changed(true, true);
    }

    private void Changed(bool itemsChanged, bool layoutChanged)
    {
        m_totalWeight = m_inventory.Sum(i => i.GetWeight());
        m_onChanged?.Invoke();
    }
}

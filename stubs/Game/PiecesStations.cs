// Stand-in for the game's fires and furniture (Fireplace, CookingStation and its Switch, Bed, Chair, Teleport,
// Beehive, Door, Fermenter): fuel, cooking slots, owners, honey and door state live in each object's ZDO and
// advance on the ZNet clock; a fire's enabled object (its flames, heat and burning areas) is shown while it burns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each piece keeps its lasting state in the ZDO of its ZNetView, not in fields, and only the
/// view's owner advances it. Fireplace, CookingStation and Beehive poll once a second from Update.
/// Each time, they measure elapsed time as the gap between ZNet clock ticks stored in the ZDO, so
/// progress follows network time rather than frame time. CookingStation wires its two Switch parts
/// in Awake, so an item handed to a switch reaches the station's own UseItem or AddFuel.
/// </summary>
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public bool m_disableCoverCheck;
    public GameObject m_enabledObject;
    public EffectList m_toggleOnEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;
    /// <summary>
    /// Nothing in this stub sets m_blocked or reads m_disableCoverCheck. The game's fireplace tests
    /// what lies above it and stops burning when covered.
    /// </summary>
    private bool m_blocked;
    private float m_nextUpdate;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        UpdateFireplace();
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
    }

    // Burns fuel for the time since the last update, at one unit per m_secPerFuel seconds.
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        double seconds = Math.Max(0, now - last) / (double)TimeSpan.TicksPerSecond;
        if (m_infiniteFuel || zdo.GetInt(ZDOVars.s_state, 1) != 1 || m_secPerFuel <= 0f) return;
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - (float)(seconds / m_secPerFuel)));
    }

    public bool IsBurning()
    {
        if (m_blocked || m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        return zdo.GetInt(ZDOVars.s_state, 1) == 1 && (m_infiniteFuel || zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f);
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
        UpdateFireplace();
    }

    public void AddFuel(float fuel)
    {
        SetFuel(GetFuel() + fuel);
        m_fuelAddedEffects?.Create(transform.position, transform.rotation);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")\n[E] Add fuel";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_fuelItem) return false;
        return UseItem(user, user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name));
    }

    // One unit of the fuel item goes from the user's inventory into the fire.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_fuelItem || m_infiniteFuel || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (GetFuel() > m_maxFuel - 1f) return false;
        Inventory inventory = user.GetInventory();
        if (inventory.CountItems(item.m_shared.m_name) < 1) return false;
        inventory.RemoveItem(item.m_shared.m_name, 1);
        AddFuel(1f);
        return true;
    }
}

// A part of a station that takes items (the cooking station's food and fuel hatches).
public class Switch : MonoBehaviour
{
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    private ZNetView m_nview;
    private float m_nextUpdate;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFoodSwitch) m_addFoodSwitch.m_onUse = (sw, user, item) => UseItem(user, item);
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = (sw, user, item) => AddFuel(user, item);
    }

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        UpdateCooking();
    }

    private bool IsFireLit()
    {
        if (m_fireCheckPoints == null || m_fireCheckPoints.Length == 0) return false;
        return m_fireCheckPoints.All(point => point && EffectArea.IsPointInsideArea(point.position, EffectArea.Type.Burning, m_fireCheckRadius) != null);
    }

    private ItemConversion GetConversion(string itemName) =>
        m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == itemName || c.m_to && c.m_to.gameObject.name == itemName);

    // Slot i keeps its item name and cook time under "slot"+i (string and float), its state under
    // "slotstatus"+i (0 cooking, 1 done, 2 overcooked); fuel burns while something cooks.
    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_startTime, now);
        zdo.Set(ZDOVars.s_startTime, now);
        float seconds = (float)(Math.Max(0, now - last) / (double)TimeSpan.TicksPerSecond);
        bool cooking = Enumerable.Range(0, m_slots.Length).Any(i => zdo.GetString("slot" + i, "") != "");
        if (!cooking || seconds <= 0f) return;
        if (m_requireFire && !IsFireLit()) return;
        if (m_useFuel)
        {
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel <= 0f) return;
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - seconds / Mathf.Max(1, m_secPerFuel)));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            int status = zdo.GetInt("slotstatus" + i, 0);
            if (item == "" || status == 2) continue;
            ItemConversion conversion = GetConversion(item);
            if (conversion == null) continue;
            float time = zdo.GetFloat("slot" + i, 0f) + seconds;
            zdo.Set("slot" + i, time);
            if (m_canOvercookItems && m_overCookedItem && time > conversion.m_cookTime * 2f) SetSlot(i, m_overCookedItem.gameObject.name, 2);
            else if (time > conversion.m_cookTime && status == 0) SetSlot(i, conversion.m_to.gameObject.name, 1);
        }
    }

    private void SetSlot(int slot, string item, int status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, item);
        zdo.Set("slotstatus" + slot, status);
    }

    // A raw item named by a conversion goes into the first empty slot.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_nview == null || !m_nview.IsValid() || !item.m_dropPrefab) return false;
        ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == item.m_dropPrefab.name);
        if (conversion == null) return false;
        ZDO zdo = m_nview.GetZDO();
        int free = Enumerable.Range(0, m_slots.Length).Where(i => zdo.GetString("slot" + i, "") == "").DefaultIfEmpty(-1).First();
        if (free < 0) return false;
        user?.GetInventory().RemoveOneItem(item);
        zdo.Set("slot" + free, 0f);
        zdo.Set(ZDOVars.s_cheatedQueued + free, item.m_cheated);
        SetSlot(free, item.m_dropPrefab.name, 0);
        return true;
    }

    // One unit of the fuel item goes from the user's inventory into the station.
    private bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || !m_fuelItem || m_nview == null || !m_nview.IsValid()) return false;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName) return false;
        Inventory inventory = user.GetInventory();
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel > m_maxFuel - 1f || inventory.CountItems(fuelName) < 1) return false;
        inventory.RemoveItem(fuelName, 1);
        zdo.Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    private string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";

    public void SetOwner(long uid, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set("ownerName", name);
    }

    public Vector3 GetSpawnPoint() => m_spawnPoint ? m_spawnPoint.position : transform.position;

    public string GetHoverName() => "Bed";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwner() == 0L ? "Unclaimed" : GetOwnerName();
        return "Bed (" + owner + ")\n[E] " + (GetOwner() == 0L ? "Claim" : "Sleep");
    }

    // An unclaimed bed becomes the user's; the owner's own bed is where they sleep.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        // Here an owned bed simply reports true for its owner. The game's bed also checks for a
        // fire, a roof and nearby enemies before the player sleeps.
        if (repeat || !(human is Player player)) return false;
        long owner = GetOwner();
        if (owner == 0L)
        {
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            return true;
        }
        return owner == player.GetPlayerID();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// Chair has no members in this stub, while in the game a player can sit on it.
/// </summary>
public class Chair : MonoBehaviour, Hoverable, Interactable { }

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public Teleport m_targetPoint;

    // Moves a player in front of the linked portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPoint || !(character is Player player)) return false;
        Transform target = m_targetPoint.transform;
        return player.TeleportTo(target.position + target.forward, target.rotation, false);
    }
}

/// <summary>
/// Only elapsed time limits honey here, and there is no way to collect it. The game's beehive also
/// needs a suitable biome and free space, and gives its honey on interaction.
/// </summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 600f;
    private ZNetView m_nview;
    private float m_nextUpdate;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Honey (s_level) grows by one unit every m_secPerUnit seconds of the ZNet clock, up to m_maxHoney.
    private void Update()
    {
        if (Time.time < m_nextUpdate || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nextUpdate = Time.time + 1f;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        if (level >= m_maxHoney || m_secPerUnit <= 0f) return;
        float product = zdo.GetFloat("product", 0f) + (float)(Math.Max(0, now - last) / (double)TimeSpan.TicksPerSecond);
        while (product >= m_secPerUnit && level < m_maxHoney) { product -= m_secPerUnit; level++; }
        zdo.Set("product", product);
        zdo.Set(ZDOVars.s_level, level);
    }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // State 0 is closed; 1 and -1 are open away from the side the user stands on.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // No key item or ward access is checked here, unlike the game's door.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) m_nview.GetZDO().Set(ZDOVars.s_state, 0);
        else Open((character.transform.position - transform.position).normalized);
        return true;
    }

    private void Open(Vector3 userDir)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, Vector3.Dot(transform.forward, userDir) < 0f ? 1 : -1);
    }
}

/// <summary>
/// Fermenter keeps only its conversion list here. The game's fermenter also accepts items and
/// ferments them over time.
/// </summary>
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

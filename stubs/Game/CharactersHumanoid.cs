// Stand-in for the game's armed creatures (Humanoid, Attack, Projectile) and the parts of a body
// (VisEquipment, ZSyncAnimation, ZSyncTransform, Ragdoll, CharacterDrop, Talker, TombStone): items are
// held in an inventory and worn in slots, attacks hit what is in reach, bodies draw nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Equipment lives in an Inventory plus six slot fields, and EquipItem only accepts items already
/// in that inventory; every slot change goes through Replace, which keeps each item's m_equipped
/// flag in step with its slot, while hidden hand items stay flagged as equipped. StartAttack clones
/// the current weapon's Attack, and UpdateActions ticks that attack each frame until it reports it
/// is over. At the hit time the attack fires once, either as a melee sweep over
/// Character.GetAllCharacters or as a Projectile that checks the same list on every physics step.
/// SetupEquipment, SetHair and SetBeard pass stable name hashes to VisEquipment, which spawns an
/// empty child object for the hair and the beard on its next Update.
/// </summary>
public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects;
    public EffectList m_pickupEffects;
    public EffectList m_dropEffects;

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    private bool m_blocking;
    private float m_attackDrawTime;
    private bool m_defaultItemsGiven;
    private string m_hairItem = "";
    private string m_beardItem = "";

    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_rightItem = m_leftItem = m_helmetItem = m_chestItem = m_legItem = m_shoulderItem = null;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        m_currentAttack = null;
        m_blocking = false;
        m_attackDrawTime = 0f;
        m_defaultItemsGiven = false;
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        if (!m_defaultItemsGiven) GiveDefaultItems();
    }

    // The default items, then one of the random sets, weapons, armour, shields and chance items.
    private void GiveDefaultItems()
    {
        m_defaultItemsGiven = true;
        foreach (var prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomSets.Length > 0)
            foreach (var prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (var list in new[] { m_randomWeapon, m_randomArmor, m_randomShield })
            if (list.Length > 0) GiveDefaultItem(list[Random.Range(0, list.Length)]);
        foreach (var item in m_randomItems)
            if (Random.value < item.m_chance) GiveDefaultItem(item.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;

    protected override void UpdateActions(float dt)
    {
        if (m_currentAttack != null && !m_currentAttack.Update(dt)) m_currentAttack = null;
    }

    private IEnumerable<ItemDrop.ItemData> EquippedItems() =>
        new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Where(i => i != null);

    // Slots follow the item type: weapons in the right hand, shields and left-handed weapons in the left,
    // armour in its own slot. A two-handed item empties the other hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return item != null;
        if (!m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                Replace(ref m_rightItem, item);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) Replace(ref m_leftItem, null);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Replace(ref m_leftItem, null);
                Replace(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Replace(ref m_rightItem, null);
                Replace(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) Replace(ref m_rightItem, null);
                Replace(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet: Replace(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Replace(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Replace(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Replace(ref m_shoulderItem, item); break;
            default:
                if (item.m_shared.m_buildPieces == null) return false;
                Replace(ref m_rightItem, item);
                break;
        }
        m_hiddenRightItem = m_hiddenLeftItem = null;
        SetupEquipment();
        return true;
    }

    private static void Replace(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) Replace(ref m_rightItem, null);
        if (m_leftItem == item) Replace(ref m_leftItem, null);
        if (m_helmetItem == item) Replace(ref m_helmetItem, null);
        if (m_chestItem == item) Replace(ref m_chestItem, null);
        if (m_legItem == item) Replace(ref m_legItem, null);
        if (m_shoulderItem == item) Replace(ref m_shoulderItem, null);
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in EquippedItems().ToArray()) UnequipItem(item, false);
        m_hiddenRightItem = m_hiddenLeftItem = null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (EquippedItems().Contains(item) || item == m_hiddenRightItem || item == m_hiddenLeftItem);

    // Tells the body what it wears; subclasses react to a changed right hand.
    protected virtual void SetupEquipment()
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetChestItem(ItemHash(m_chestItem));
        m_visEquipment.SetLegItem(ItemHash(m_legItem));
    }

    private static int ItemHash(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    // Picks the carried weapon with the most damage and holds it.
    public void EquipBestWeapon(Character targetCreature, Component targetStatic, Character hurtCharacter, Character friend)
    {
        var best = m_inventory.GetAllItems()
            .Where(i => i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or
                ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow or
                ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            .Where(i => !i.m_shared.m_useDurability || i.m_durability > 0f)
            .Where(i => string.IsNullOrEmpty(i.m_shared.m_ammoType) || Attack.HaveAmmo(this, i))
            .OrderByDescending(i => i.GetDamage().GetTotalDamage()).FirstOrDefault();
        if (best != null && GetCurrentWeapon() != best) EquipItem(best, true);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { m_hiddenRightItem = m_rightItem; Replace(ref m_rightItem, null); m_hiddenRightItem.m_equipped = true; }
        if (!onlyRightHand && m_leftItem != null) { m_hiddenLeftItem = m_leftItem; Replace(ref m_leftItem, null); m_hiddenLeftItem.m_equipped = true; }
        SetupEquipment();
    }

    private void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null && m_rightItem == null) { var item = m_hiddenRightItem; m_hiddenRightItem = null; EquipItem(item, animation); }
        if (!onlyRightHand && m_hiddenLeftItem != null && m_leftItem == null) { var item = m_hiddenLeftItem; m_hiddenLeftItem = null; EquipItem(item, animation); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon, target)) return false;
        m_currentAttack = attack;
        m_attackDrawTime = 0f;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    public float GetAttackDrawPercentage()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw) return 0f;
        float min = weapon.m_shared.m_attack.m_drawDurationMin;
        return min > 0f ? Mathf.Clamp(m_attackDrawTime / min, 0f, 1f) : 1f;
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && (m_leftItem != null || GetCurrentWeapon() != null);

    // A block from the front takes the blocker's armour value of the shield (or weapon) off the hit
    // and wears the blocking item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        var item = m_leftItem ?? GetCurrentWeapon();
        if (item == null) return false;
        float power = Mathf.Max(1f, item.GetArmor());
        float total = hit.GetTotalDamage();
        if (total > 0f) hit.m_damage.Modify(Mathf.Max(0f, total - power) / total);
        if (item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain);
        return true;
    }

    // Wear over time for a held item; the item records carry no passive drain rate, so nothing here
    // calls it on its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item.m_shared.m_useDurability)
            item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain * dt);
    }

    // A hit wears one of the worn armour pieces by the damage it carried.
    protected override void DamageArmorDurability(HitData hit)
    {
        var worn = new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }
            .Where(i => i != null && i.m_shared.m_useDurability).ToArray();
        if (worn.Length == 0 || !IsPlayer()) return;
        var item = worn[Random.Range(0, worn.Length)];
        item.m_durability = Mathf.Max(0f, item.m_durability - hit.GetTotalDamage());
    }

    protected override float GetWornArmor() =>
        new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.GetArmor());

    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
        if (m_visEquipment) m_visEquipment.SetHairItem(m_hairItem == "" ? 0 : m_hairItem.GetStableHashCode());
    }

    public void SetBeard(string beard)
    {
        m_beardItem = beard ?? "";
        if (m_visEquipment) m_visEquipment.SetBeardItem(m_beardItem == "" ? 0 : m_beardItem.GetStableHashCode());
    }

    protected string GetHair() => m_hairItem;
    protected string GetBeard() => m_beardItem;
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public string m_drawAnimationState = "";
    public float m_drawDurationMin;
    public bool m_bowDraw;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_attackRange = 1.5f;
    public float m_attackHitTime = 0.3f;
    public float m_attackDuration = 0.8f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private Character m_target;
    private float m_time;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f) return false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            if (!HaveAmmo(character, weapon)) return false;
            EquipAmmoItem(character, weapon);
        }
        var animation = character.GetComponent<ZSyncAnimation>();
        if (animation && m_attackAnimation != "") animation.SetTrigger(m_attackAnimation + (m_attackChainLevels > 1 ? "0" : ""));
        return true;
    }

    // Advances the swing; the hit lands at the hit time. False once the attack is over.
    public bool Update(float dt)
    {
        if (!m_character || m_character.IsDead()) return false;
        m_time += dt;
        if (!m_triggered && m_time >= m_attackHitTime)
        {
            m_triggered = true;
            if (m_attackProjectile || !string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) ProjectileAttackTriggered();
            else MeleeAttackTriggered();
        }
        return m_time < m_attackDuration;
    }

    private static IEnumerable<ItemDrop.ItemData> Ammo(Humanoid character, ItemDrop.ItemData weapon) =>
        character.GetInventory().GetAllItems().Where(i => i.m_stack > 0 && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
            && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f) return false;
        return Ammo(character, weapon).Any();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon) =>
        string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || Ammo(character, weapon).Any();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        m_ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        var stack = Ammo(m_character, m_weapon).FirstOrDefault();
        if (stack == null) return false;
        ammoItem = stack.Clone();
        ammoItem.m_stack = 1;
        m_character.GetInventory().RemoveItem(stack, 1);
        m_ammoItem = ammoItem;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.GetEyePoint() + m_character.transform.forward * 0.5f;
        aimDir = m_target ? (m_target.GetCenterPoint() - spawnPoint).normalized : m_character.transform.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out ItemDrop.ItemData ammoItem)) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        var prefab = ammoItem?.m_shared.m_attack?.m_attackProjectile ?? m_attackProjectile;
        var hit = NewHit(aimDir);
        if (ammoItem != null) hit.m_damage = Add(hit.m_damage, ammoItem.GetDamage());
        var shot = prefab ? Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir)) : new GameObject("Projectile");
        shot.transform.position = spawnPoint;
        var projectile = shot.GetComponent<Projectile>();
        if (!projectile) projectile = shot.AddComponent<Projectile>();
        projectile.Setup(m_character, aimDir * m_projectileVel, hit);
        WearWeapon();
    }

    // Everything hostile in reach and in front of the attacker takes the weapon's damage.
    private void MeleeAttackTriggered()
    {
        Vector3 forward = m_character.transform.forward;
        foreach (var other in Character.GetAllCharacters().ToArray())
        {
            if (!other || other == m_character || other.IsDead() || !BaseAI.IsEnemy(m_character, other)) continue;
            Vector3 to = other.transform.position - m_character.transform.position;
            to.y = 0f;
            if (to.magnitude > m_attackRange + other.GetRadius() + m_character.GetRadius()) continue;
            if (to.sqrMagnitude > 0.01f && Vector3.Dot(to.normalized, forward) < 0.3f) continue;
            var hit = NewHit(to.sqrMagnitude > 0.01f ? to.normalized : forward);
            hit.m_point = other.GetCenterPoint();
            other.Damage(hit);
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }
        WearWeapon();
    }

    private HitData NewHit(Vector3 dir)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_dir = dir,
            m_point = m_character.GetCenterPoint(),
            m_skill = m_weapon.m_shared.m_skillType,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        hit.SetAttacker(m_character);
        return hit;
    }

    private static HitData.DamageTypes Add(HitData.DamageTypes a, HitData.DamageTypes b) => new HitData.DamageTypes
    {
        m_damage = a.m_damage + b.m_damage, m_blunt = a.m_blunt + b.m_blunt,
        m_chop = a.m_chop + b.m_chop, m_pickaxe = a.m_pickaxe + b.m_pickaxe,
    };

    // Only players wear their weapons by using them.
    private void WearWeapon()
    {
        if (m_character.IsPlayer() && m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_rayRadius = 0.2f;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private float m_age;

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
        m_age = 0f;
    }

    // Flies under gravity and hits the first living character whose body its path passes through.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_hitData == null || m_age > m_ttl) { Destroy(gameObject); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel.normalized);
        foreach (var other in Character.GetAllCharacters().ToArray())
        {
            if (!other || other == m_owner || other.IsDead()) continue;
            if (Distance(other.GetCenterPoint(), from, to) > other.GetRadius() + m_rayRadius + other.GetHeight() * 0.25f) continue;
            m_hitData.m_point = other.GetCenterPoint();
            m_hitData.m_dir = m_vel.normalized;
            other.Damage(m_hitData);
            if (m_owner) m_owner.RaiseSkill(m_hitData.m_skill, 1f);
            m_hitData = null;
            Destroy(gameObject);
            return;
        }
    }

    private static float Distance(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp(Vector3.Dot(point - a, ab) / ab.sqrMagnitude, 0f, 1f) : 0f;
        return Vector3.Distance(point, a + ab * t);
    }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Player m_playerComponent;
    public SkinnedMeshRenderer m_bodyModel;

    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_hairItem;
    private int m_beardItem;
    private int m_chestItem;
    private int m_legItem;
    private int m_currentHairItem;
    private int m_currentBeardItem;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;

    private void Update() => CustomUpdate(Time.deltaTime, Time.time);

    // Brings the worn hair and beard objects and the body colour up to the stored values.
    public void CustomUpdate(float dt, float time)
    {
        if (m_bodyModel && m_bodyModel.materials.Length > 0)
            m_bodyModel.materials[0].SetColor("_SkinColor", new Color(m_skinColor.x, m_skinColor.y, m_skinColor.z));
        m_hairItemInstance = Attach(m_hairItem, ref m_currentHairItem, m_hairItemInstance);
        m_beardItemInstance = Attach(m_beardItem, ref m_currentBeardItem, m_beardItemInstance);
    }

    private GameObject Attach(int hash, ref int current, GameObject instance)
    {
        if (hash == current && (hash == 0 || instance)) return instance;
        if (instance) Destroy(instance);
        current = hash;
        if (hash == 0) return null;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (!prefab) return null;
        var attached = new GameObject(prefab.name);
        attached.transform.SetParent(transform, false);
        return attached;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private string m_lastTrigger = "";

    public void SetTrigger(string name) => m_lastTrigger = name;
    public void SetBool(string name, bool value) => m_bools[name] = value;
    public void SetFloat(string name, float value) => m_floats[name] = value;
}

public class ZSyncTransform : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class Talker : MonoBehaviour { }

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    // Each drop is rolled by its chance and lands its amount of items around the point.
    public void DropLoot(Vector3 point)
    {
        foreach (var drop in m_drops)
        {
            if (!drop.m_prefab || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            for (int i = 0; i < amount; i++)
                Instantiate(drop.m_prefab, point + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f, Quaternion.identity);
        }
    }
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    private string m_ownerName = "";

    public void Setup(string ownerName) => m_ownerName = ownerName;
    public string GetHoverName() => m_ownerName;
    public string GetHoverText() => m_ownerName;
}

// Stand-in for the game's creatures and players (Character, Humanoid, Player, BaseAI, Attack, HitData,
// Skills, PlayerController): they keep their state and follow plain rules (straight-line movement, damage
// taken off health); the game's own combat and movement rules are not here.
// This file: Character (health, damage and death, movement) and HitData; the others are in Characters*.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every character joins one shared static list on Awake and leaves it on destroy; creature minds
/// search that list for targets. Each fixed step of a living character runs four stages in order:
/// walking, regeneration, subclass actions, then a death check. A hit goes through Damage, which
/// applies resistances, armour and blocking to the HitData, and then ApplyDamage, which clamps
/// health, alerts the BaseAI and checks for death. OnDeath drops loot, plays its effects and
/// removes the object. HitData carries the typed damages and finds the attacker by its network id
/// first, then by the reference it kept.
/// </summary>
public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_regenAllHPTime;
    public float m_speed = 4f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_gravity = 20f;
    public Transform m_eye;
    public EffectList m_deathEffects;
    public HitData.DamageModifiers m_damageModifiers;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected BaseAI m_baseAI;
    private Vector3 m_currentVel;
    private float m_maxAirAltitude;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir;
    private bool m_run;
    private bool m_tamed;
    private bool m_dead;
    private float m_currentHealth;
    private float m_maxHealth;
    private bool m_onGround = true;
    private float m_jumpY;
    private float m_regenTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_maxHealth = m_health;
        m_currentHealth = m_health;
        m_dead = false;
        m_moveDir = Vector3.zero;
        m_lookDir = transform.forward;
        m_currentVel = Vector3.zero;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_dead) return;
        UpdateWalking(dt);
        UpdateRegeneration(dt);
        UpdateActions(dt);
        CheckDeath();
    }

    protected virtual void UpdateActions(float dt) { }

    // Moves the body by the stored move direction at the speed the run and encumbrance flags choose (a
    // kinematic body or frozen axis stays put), turns it towards the look direction, and carries a jump up
    // and back down to its take-off height.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        float speed = IsEncumbered() ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (flat.magnitude > 1f) flat = flat.normalized;
        float vertical = m_onGround ? 0f : m_currentVel.y - m_gravity * dt;
        m_currentVel = new Vector3(flat.x * speed, vertical, flat.z * speed);
        if (m_body)
        {
            if (m_body.isKinematic) m_currentVel = Vector3.zero;
            if ((m_body.constraints & RigidbodyConstraints.FreezePositionX) != 0) m_currentVel.x = 0f;
            if ((m_body.constraints & RigidbodyConstraints.FreezePositionY) != 0) m_currentVel.y = 0f;
            if ((m_body.constraints & RigidbodyConstraints.FreezePositionZ) != 0) m_currentVel.z = 0f;
        }
        Vector3 position = transform.position + m_currentVel * dt;
        if (!m_onGround)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, position.y);
            if (position.y <= m_jumpY && m_currentVel.y <= 0f)
            {
                position.y = m_jumpY;
                m_onGround = true;
                m_currentVel = new Vector3(m_currentVel.x, 0f, m_currentVel.z);
            }
        }
        else m_maxAirAltitude = position.y;
        transform.position = position;
        if (m_body) m_body.linearVelocity = m_currentVel;
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look.normalized);
    }

    private void UpdateRegeneration(float dt)
    {
        if (m_regenAllHPTime <= 0f || m_currentHealth >= m_maxHealth) return;
        m_regenTimer += dt;
        if (m_regenTimer < 1f) return;
        SetHealth(m_currentHealth + m_maxHealth / m_regenAllHPTime * m_regenTimer);
        m_regenTimer = 0f;
    }

    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > health) m_currentHealth = health;
    }
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;

    public virtual bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public virtual bool InIntro() => false;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => m_baseAI;

    // Not virtual, so a patch on them reaches every kind of character; kinds differ through the hooks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEncumbered() => IsOverweight();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InBed() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAttached() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => GetWornArmor();

    protected virtual bool IsOverweight() => false;
    protected virtual float GetWornArmor() => 0f;

    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public bool InDodge() => false;
    public bool IsStaggering() => false;
    public bool IsKnockedBack() => false;
    public bool IsSwimming() => false;
    public bool IsOnGround() => m_onGround;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetMoveDir() => m_moveDir;

    public float GetRadius()
    {
        var capsule = GetComponent<CapsuleCollider>();
        return capsule ? capsule.radius * transform.localScale.x : 0.5f * transform.localScale.x;
    }

    public float GetHeight()
    {
        var capsule = GetComponent<CapsuleCollider>();
        return capsule ? capsule.height * transform.localScale.y : 1.8f * transform.localScale.y;
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);

    public virtual string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => "";

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("[" + type + "] " + m_name + ": " + msg + (amount > 0 ? " x" + amount : ""));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    public void Jump(bool force = false)
    {
        if (m_dead || !force && (!m_onGround || IsEncumbered() || InAttack())) return;
        m_onGround = false;
        m_jumpY = transform.position.y;
        m_currentVel = new Vector3(m_currentVel.x, m_jumpForce, m_currentVel.z);
        if (m_body) m_body.linearVelocity = m_currentVel;
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_dead) return false;
        transform.position = pos;
        transform.rotation = rot;
        m_onGround = true;
        m_currentVel = Vector3.zero;
        return true;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // A hit goes through resistances, armour and blocking, then ApplyDamage takes the rest off the health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead || !CanBeDamaged()) return;
        Character attacker = hit.GetAttacker();
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (hit.m_hitType != HitData.HitType.Self)
        {
            float armor = GetBodyArmor();
            if (armor > 0f) hit.m_damage.ApplyArmor(armor);
            if (IsBlocking()) BlockAttack(hit, attacker);
            DamageArmorDurability(hit);
        }
        ApplyDamage(hit, true, true, mod);
    }

    protected virtual bool CanBeDamaged() => true;
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    protected virtual void DamageArmorDurability(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(m_currentHealth - damage);
        Character attacker = hit.GetAttacker();
        if (m_baseAI) m_baseAI.OnDamaged(damage, attacker);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CheckDeath()
    {
        if (m_dead) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    // The character drops its loot, leaves its death effects and is removed from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.DropLoot(transform.position);
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation);
        Remove();
    }

    protected void MarkDead() => m_dead = true;

    protected void Remove()
    {
        if (m_nview && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Self }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_chop;
        public float m_pickaxe;

        public float GetTotalDamage() => m_damage + m_blunt + m_chop + m_pickaxe;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
        }

        // Armour takes a share off each typed damage: all of it up to half the damage, less beyond.
        public void ApplyArmor(float ac)
        {
            float total = m_blunt + m_chop + m_pickaxe;
            if (total <= 0f || ac <= 0f) return;
            float after = ac < total / 2f ? total - ac : total * total / (ac * 4f);
            float factor = Mathf.Clamp(after / total, 0f, 1f);
            m_blunt *= factor;
            m_chop *= factor;
            m_pickaxe *= factor;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public HitType m_hitType;
    public Collider m_hitCollider;
    private Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        var view = attacker ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view && view.IsValid() ? view.GetZDO().m_uid : default;
    }

    public Character GetAttacker()
    {
        if (!m_attacker.Equals(default(ZDOID)) && ZNetScene.instance)
        {
            GameObject found = ZNetScene.instance.FindInstance(m_attacker);
            if (found) return found.GetComponent<Character>();
        }
        return m_attackerCharacter ? m_attackerCharacter : null;
    }

    // Each typed damage is scaled by its modifier; the strongest change is reported.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        m_damage.m_blunt = Resist(m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        m_damage.m_chop = Resist(m_damage.m_chop, modifiers.m_chop, ref significantModifier);
        m_damage.m_pickaxe = Resist(m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
    }

    private static float Resist(float damage, DamageModifier mod, ref DamageModifier significant)
    {
        if (damage <= 0f) return damage;
        if (mod != DamageModifier.Normal && mod != DamageModifier.Ignore) significant = mod;
        return mod switch
        {
            DamageModifier.Resistant => damage * 0.5f,
            DamageModifier.VeryResistant => damage * 0.25f,
            DamageModifier.Weak => damage * 1.5f,
            DamageModifier.VeryWeak => damage * 2f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            _ => damage,
        };
    }
}

// Stand-in for the game's creature minds (BaseAI, MonsterAI, AnimalAI) and navigation (Pathfinding): they steer
// their character straight at or away from points; there is no navigation mesh, paths are straight lines.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every mind first runs BaseAI.UpdateAI each fixed step, which lets it steer only a living
/// character that is owned here. Minds steer only by setting the character's move, run and look
/// values, which the character's own walking step then applies. MonsterAI searches the shared
/// character list for the nearest visible enemy at most once a second, moves into weapon reach and
/// starts attacks spaced by its interval. Damage reaches a mind through OnDamaged: a monster then
/// targets its attacker, and an animal flees it. When a mind has no target or nothing to flee, it
/// wanders around its spawn point. Pathfinding creates agent settings on first request, and every
/// path it returns holds only the start and end points.
/// </summary>
public abstract class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 10f;
    public float m_randomMoveRange = 4f;
    public float m_moveMinAngle = 10f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;

    protected Character m_character;
    protected ZSyncAnimation m_animator;
    protected ZNetView m_nview;
    private bool m_alerted;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_nview = GetComponent<ZNetView>();
        m_alerted = false;
        m_randomMoveTimer = 0f;
    }

    private void FixedUpdate() => UpdateAI(Time.fixedDeltaTime);

    // True while this mind may steer its character: it is alive and, when networked, owned here.
    public virtual bool UpdateAI(float dt)
    {
        if (!m_character || m_character.IsDead()) return false;
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return false;
        return true;
    }

    public abstract Character GetTargetCreature();

    protected internal virtual void OnDamaged(float damage, Character attacker) => SetAlerted(true);

    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    protected void SetAlerted(bool alert) => m_alerted = alert;

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    // Players and tamed creatures are one side; otherwise different factions are enemies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool aPlayers = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool bPlayers = b.m_faction == Character.Faction.Players || b.IsTamed();
        if (aPlayers && bPlayers) return false;
        if (aPlayers != bPlayers) return true;
        return a.m_faction != b.m_faction;
    }

    // In range, inside the view cone and not behind a stand-in collider; ghosts are not seen.
    protected bool CanSeeTarget(Character target)
    {
        if (!target || !m_character) return false;
        if (target is Player player && player.InGhostMode()) return false;
        Vector3 eye = m_character.GetEyePoint();
        Vector3 to = target.GetCenterPoint() - eye;
        if (to.magnitude > m_viewRange) return false;
        if (m_viewAngle < 360f && to.sqrMagnitude > 0.01f && !IsLookingAt(target.GetCenterPoint(), m_viewAngle * 0.5f)) return false;
        return !Physics.Linecast(eye, target.GetCenterPoint(), LayerMask.GetMask("terrain", "piece", "static_solid"));
    }

    protected bool IsLookingAt(Vector3 point, float minAngle)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude < 0.0001f) return true;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        float cos = Vector3.Dot(forward.normalized, to.normalized);
        return cos >= Mathf.Cos(minAngle * Mathf.PI / 180f);
    }

    protected void LookTowards(Vector3 dir)
    {
        if (m_character) m_character.SetLookDir(dir);
    }

    protected void StopMoving()
    {
        if (m_character) m_character.SetMoveDir(Vector3.zero);
    }

    // Steers straight at the point; true once within dist of it.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (!m_character) return false;
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        Vector3 dir = to.normalized;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        LookTowards(dir);
        return false;
    }

    protected bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run) => MoveTo(dt, point, dist, run);

    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = -transform.forward;
        MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
        return true;
    }

    // Wanders to random points around the centre, picking a new one when reached or after a while.
    protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f || Vector3.Distance(m_randomMoveTarget, point) > distance)
        {
            float angle = Random.value * 2f * Mathf.PI, radius = Random.value * distance;
            m_randomMoveTarget = point + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            m_randomMoveTimer = 3f + Random.value * 5f;
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, run)) StopMoving();
    }
}

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 2f;

    private Character m_targetCreature;
    private Vector3 m_spawnPoint;
    private float m_searchTimer;
    private float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        m_targetCreature = null;
        m_spawnPoint = transform.position;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    private void SetTarget(Humanoid attacker)
    {
        if (attacker && !attacker.IsDead()) m_targetCreature = attacker;
    }

    protected internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker && IsEnemy(attacker)) m_targetCreature = attacker;
    }

    // Hunts the nearest enemy it can see and attacks it in reach; otherwise wanders near its spawn.
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_searchTimer -= dt;
        m_attackTimer -= dt;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature) ||
            Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
            m_targetCreature = null;
        if (!m_targetCreature && m_searchTimer <= 0f)
        {
            m_searchTimer = 1f;
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => c && !c.IsDead() && IsEnemy(c) && CanSeeTarget(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        }
        if (!m_targetCreature)
        {
            SetAlerted(false);
            RandomMovementArroundPoint(dt, m_spawnPoint, m_randomMoveRange, false);
            return true;
        }
        SetAlerted(true);
        var humanoid = m_character as Humanoid;
        var weapon = humanoid ? humanoid.GetCurrentWeapon() : null;
        float reach = (weapon?.m_shared.m_attack?.m_attackRange ?? 1.5f) + m_targetCreature.GetRadius() + m_character.GetRadius();
        Vector3 to = m_targetCreature.transform.position - transform.position;
        LookTowards(to);
        if (humanoid && humanoid.InAttack()) { StopMoving(); return true; }
        if (!MoveTo(dt, m_targetCreature.transform.position, reach * 0.9f, true)) return true;
        LookTowards(to);
        if (humanoid && m_attackTimer <= 0f && humanoid.StartAttack(m_targetCreature, false)) m_attackTimer = m_minAttackInterval;
        return true;
    }
}

// A wild animal: it wanders near where it spawned and, once hurt, runs from its attacker for m_timeToSafe seconds.
public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    private Character m_attacker;
    private Vector3 m_spawnPoint;
    private float m_fleeTimer;

    protected override void Awake()
    {
        base.Awake();
        m_spawnPoint = transform.position;
    }

    public override Character GetTargetCreature() => null;

    protected internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_attacker = attacker;
        m_fleeTimer = m_timeToSafe;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_fleeTimer -= dt;
        if (m_attacker && m_fleeTimer > 0f) return Flee(dt, m_attacker.transform.position);
        SetAlerted(false);
        RandomMovementArroundPoint(dt, m_spawnPoint, m_randomMoveRange, false);
        return true;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1 }

    public class AgentSettings
    {
        public BuildSettings m_build;
    }

    public class BuildSettings
    {
        public float agentRadius { get; set; } = 0.4f;
        public float agentHeight { get; set; } = 1.8f;
        public float agentClimb { get; set; } = 0.4f;
    }

    public static Pathfinding instance;

    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out var settings))
            m_agentSettings[agentType] = settings = new AgentSettings { m_build = new BuildSettings() };
        return settings;
    }

    // Without a navigation mesh every path is the straight line between the two points.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireNavmesh = false,
        bool useRepair = true, bool isPatrolPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
}

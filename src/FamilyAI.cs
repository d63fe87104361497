/*
 * Drives one family member's behaviour on each AI tick by extending the game's BaseAI. UpdateAI
 * makes one decision per tick in a fixed priority order: network and enable checks, then recovery,
 * conversation, sleep, fleeing, fighting, interaction holds, post-combat looting, and finally
 * movement for the current order or chore. Every walk request passes through the private MoveTo.
 * MoveTo layers a one-waypoint road detour, a fire-avoiding route, a direct final approach and an
 * optional hop over low obstacles on top of the base pathing. Two Harmony patches reach into
 * instances: one freezes or releases horizontal motion after each character fixed update, and one
 * marks a loot spot when a tracked target dies. Timers are compared against Time.time, or counted
 * down by dt.
 */
using ItemDataType = global::ItemDrop.ItemData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

public sealed class FamilyAI : BaseAI
{
    /// <summary>
    /// Reflected handle to Character's private current-velocity field. HoldForInteraction reads it
    /// and writes back only its vertical component.
    /// </summary>
    private static readonly FieldInfo InteractionVelocity =
        AccessTools.Field(typeof(Character), "m_currentVel");
    /// <summary>
    /// Reflected handle to Humanoid's private attack draw time. FightTarget writes its own draw
    /// timer into it while aiming, and CancelDraw writes zero, so the native draw percentage
    /// follows this AI's timer.
    /// </summary>
    private static readonly FieldInfo DrawTime = AccessTools.Field(typeof(Humanoid),
        "m_attackDrawTime");

    /// <summary>
    /// Postfix on Character.CustomFixedUpdate, which runs for every character. Only characters
    /// carrying a FamilyActor with a Brain are touched.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    private static class InteractionHold
    {
        private static void Postfix(Character __instance)
        {
            FamilyActor actor = __instance.GetComponent<FamilyActor>();
            if (actor == null || actor.Brain == null) return;
            // The hold is reapplied on every fixed step while an interaction lasts. Release
            // restores the saved constraints once it ends, and does nothing when no hold was
            // saved.
            if (actor.Brain.HoldingInteraction) actor.Brain.HoldForInteraction();
            else actor.Brain.ReleaseInteractionHold();
        }
    }

    /// <summary>
    /// A prefix runs before the death is processed, while the dying character's position is still
    /// readable.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class RememberKilledTarget
    {
        private static void Prefix(Character __instance)
        {
            DynastyPlugin plugin = DynastyPlugin.Instance;
            if (plugin?.Family == null) return;
            // Every registered actor whose combat target or prey is the dying character records
            // its position as a loot spot. Only Prey is cleared here; a dead _target is dropped
            // later by UpdateAI's IsDead check.
            foreach (FamilyActor actor in plugin.Actors.Values.Where(
                actor => actor != null && actor.Brain != null))
            {
                FamilyAI ai = actor.Brain;
                if (ai._target != __instance && ai.Prey != __instance) continue;
                ai.RememberLoot(__instance.transform.position);
                if (ai.Prey == __instance) ai.Prey = null;
            }
        }
    }

    /// <summary>
    /// The actor this brain controls. UpdateAI returns early when it is missing, but most other
    /// methods dereference it directly, so it must be set before they are called.
    /// </summary>
    public FamilyActor Resident;
    /// <summary>
    /// Combat target taken from threat scans, AttackNearest or retaliation. It takes precedence
    /// over Prey in GetTargetCreature.
    /// </summary>
    private Character _target;
    /// <summary>
    /// Last hostile character that damaged this actor. FindThreat accepts it even when it is not
    /// targeting the family.
    /// </summary>
    private Character _attacker;
    /// <summary>
    /// Hunting target. It is pursued only under the Home order and is cleared on death, on an order
    /// change, or when the hunt leaves work range.
    /// </summary>
    internal Character Prey;
    /// <summary>
    /// Set by AttackNearest to stop the periodic threat scan from replacing the ordered target.
    /// Only ClearTarget resets it.
    /// </summary>
    private bool _orderedAttack;
    /// <summary>
    /// Flee flag with hysteresis: set below 45% health (60% against a dangerous target) and cleared
    /// only above 80%.
    /// </summary>
    private bool _fleeing;
    private float _scanTimer;
    private float _attackTimer;
    /// <summary>
    /// Rigidbody constraints saved when an interaction hold starts; null while no hold is active.
    /// </summary>
    private RigidbodyConstraints? _interactionConstraints;
    /// <summary>
    /// Seconds spent drawing the current bow. _drawWeapon names the bow whose animator draw flag
    /// CancelDraw must turn off.
    /// </summary>
    private float _drawSeconds;
    /// <summary>
    /// Until this time, FightTarget backs away instead of engaging.
    /// </summary>
    private float _avoidUntil;
    /// <summary>
    /// A found escape point is reused until _nextEscape, which is 0.6 s after the last search.
    /// _hasEscape says whether a point is held.
    /// </summary>
    private float _nextEscape;
    private Vector3 _escapePoint;
    private bool _hasEscape;
    private ItemDataType _drawWeapon;
    /// <summary>
    /// Waypoint FireDestination is currently steering to, or null. FireRouteStatus holds a readable
    /// description of the last routing decision.
    /// </summary>
    internal Vector3? FireDetourPoint;
    internal string FireRouteStatus = "";
    /// <summary>
    /// Checked waypoints around fire hazards. The queue is valid for _fireRouteGoal until
    /// _fireRouteUntil.
    /// </summary>
    private readonly Queue<Vector3> _fireRoute = new();
    private Vector3 _fireRouteGoal;
    private float _fireRouteUntil;
    private float _nextFireSearch;
    /// <summary>
    /// Hazard cache, refreshed every 0.3 s or after the actor moves more than 1 m from
    /// _fireHazardsAt.
    /// </summary>
    private float _fireHazardsUntil;
    private Vector3 _fireHazardsAt;
    private Bounds[] _fireHazards = Array.Empty<Bounds>();
    /// <summary>
    /// Cached result of the native-path fire check. It is reused for 0.5 s while goal and origin
    /// each stay within 0.5 m.
    /// </summary>
    private float _nativeFireCheckUntil;
    private Vector3 _nativeFireGoal;
    private Vector3 _nativeFireOrigin;
    private bool _nativeFireClear;
    /// <summary>
    /// Hop cooldown time. HopIssue holds the reason the last TryHop refused.
    /// </summary>
    private float _nextHop;
    internal string HopIssue = "";
    /// <summary>
    /// Post-combat loot window end time; _lootAt is where the kill happened.
    /// </summary>
    private float _lootUntil;
    /// <summary>
    /// While airborne before _hopUntil, MoveTo keeps pushing along _hopDirection.
    /// </summary>
    private float _hopUntil;
    private Vector3 _hopDirection;
    private Vector3 _lootAt;
    /// <summary>
    /// Scratch lists filled by Pathfinding.GetPath during road planning: the leg to a candidate and
    /// the leg from it to the goal.
    /// </summary>
    private readonly List<Vector3> _roadPath = new();
    private readonly List<Vector3> _roadTail = new();
    /// <summary>
    /// Road planning state: the goal planned for, the chosen road waypoint, whether a waypoint is
    /// in use, and the next replanning time.
    /// </summary>
    private Vector3 _roadGoal;
    private Vector3 _roadVia;
    private bool _roadRoute;
    private float _nextRoadPlan;

    public override Character GetTargetCreature()
    {
        // The combat target wins over prey. Unity's object truth test treats destroyed characters
        // as absent.
        return _target ? _target : Prey;
    }

    /// <summary>
    /// Resets combat and hunting state, including any bow draw. Because _orderedAttack becomes
    /// false, the periodic scan in UpdateAI can choose targets again.
    /// </summary>
    public void ClearTarget()
    {
        CancelDraw();
        _target = null;
        _attacker = null;
        _orderedAttack = false;
        Prey = null;
    }

    /// <summary>
    /// Targets the nearest visible enemy monster within 25 m, whatever it is doing, and throws when
    /// there is none, so callers must handle the exception. Switching the combat mode to Defend
    /// keeps noFight false unless the order is Retreat or the actor cannot fight.
    /// </summary>
    public void AttackNearest()
    {
        _target = FindThreat(25f, true);
        if (!_target)
            throw new InvalidOperationException(
                "No hostile enemy is close enough to attack.");
        _orderedAttack = true;
        Resident.Person.CombatMode = "Defend";
        SetAlerted(true);
    }

    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        // Departure logic is told of every hit, including hits from non-enemies, before the
        // hostility check.
        ResidentDepartures.Hurt(Resident, damage, attacker);
        if (attacker && IsEnemy(attacker))
        {
            // Retaliation replaces any current target, an ordered one included, but leaves
            // _orderedAttack unchanged.
            _attacker = attacker;
            _target = attacker;
        }
    }

    /// <summary>
    /// Returns the nearest living, visible, hostile character driven by MonsterAI within range, or
    /// null; player characters never qualify. When attackAny is false, a candidate must also be
    /// this actor's last attacker, be targeting the local player or any family actor, or be alerted
    /// within 6 m. For example, a wolf 10 m away chasing a deer is skipped, but the same wolf
    /// alerted at 5 m is picked.
    /// </summary>
    private Character FindThreat(float range, bool attackAny)
    {
        return Character.GetAllCharacters().Where(
                c => c && c != m_character && !c.IsDead() && c.GetBaseAI() is MonsterAI &&
                    IsEnemy(c))
            .Where(c => Vector3.Distance(c.transform.position, transform.position) <= range &&
                CanSeeTarget(c))
            .Where(c => attackAny || c == _attacker ||
                c.GetBaseAI().GetTargetCreature() == Player.m_localPlayer || (c.GetBaseAI()
                    .GetTargetCreature() &&
                    c.GetBaseAI().GetTargetCreature().GetComponent<FamilyActor>()) ||
                (c.GetBaseAI().IsAlerted() && Vector3.Distance(c.transform.position,
                    transform.position) < 6f))
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
            .FirstOrDefault();
    }

    /// <summary>
    /// True only with no combat target, no prey and no flee state. Interaction holds, looting and
    /// social visits all depend on it.
    /// </summary>
    internal bool CanSocialize =>
        !_target && !Prey && !_fleeing;

    internal bool HoldingInteraction
    {
        get
        {
            // Requires play to be allowed, the actor to be idle and not recovering, and one of
            // three conditions: an open conversation with this actor, its pack in use, or the
            // inventory GUI showing this actor's panel. && binds tighter than ||, so each
            // alternative groups as written.
            return Resident && Resident.Plugin.CanPlay && CanSocialize && !Resident.Recovering &&
                (Resident.Plugin.ConversationOpen &&
                    CompanionConversation.SpeakingTo == Resident ||
                Resident.Pack && Resident.Pack.IsInUse() ||
                InventoryGui.IsVisible() &&
                    Resident.Plugin.GetComponent<CompanionInventoryPanel>().Actor == Resident);
        }
    }

    internal void ReleaseInteractionHold()
    {
        if (!_interactionConstraints.HasValue) return;
        Rigidbody body = Resident.GetComponent<Rigidbody>();
        if (body) body.constraints = _interactionConstraints.Value;
        _interactionConstraints = null;
    }

    /// <summary>
    /// Stops travel, drawing, movement, running and blocking, and faces the local player. It then
    /// pins horizontal position and clears horizontal velocity both on the rigidbody and in the
    /// character's own velocity field. Both the fixed-update patch and UpdateAI call it repeatedly.
    /// </summary>
    internal void HoldForInteraction()
    {
        Resident.ResetTravel();
        CancelDraw();
        Resident.Body.SetMoveDir(Vector3.zero);
        Resident.Body.SetRun(false);
        Resident.SetBlocking(false);
        Resident.Body.SetLookDir(Player.m_localPlayer.transform.position -
            transform.position);
        Rigidbody body = Resident.GetComponent<Rigidbody>();
        if (body)
        {
            // The original constraints are saved only on the first call. Repeated calls therefore
            // OR the freeze flags onto the true original, and release restores that original
            // rather than a frozen value.
            if (!_interactionConstraints.HasValue)
                _interactionConstraints = body.constraints;
            body.constraints = _interactionConstraints.Value |
                RigidbodyConstraints.FreezePositionX |
                RigidbodyConstraints.FreezePositionZ;
        }
        // Vertical velocity is kept so the actor still falls and settles while pinned
        // horizontally.
        if (body && !body.isKinematic)
        {
            Vector3 velocity = body.linearVelocity;
            body.linearVelocity = new Vector3(0f, velocity.y, 0f);
        }
        // The same horizontal zeroing is applied to the character's internal velocity field.
        var vel = (Vector3)InteractionVelocity.GetValue(Resident.Body);
        InteractionVelocity.SetValue(Resident.Body, new Vector3(0f, vel.y, 0f));
        Resident.Activity =
            Resident.Plugin.ConversationOpen &&
                CompanionConversation.SpeakingTo == Resident
                ? "Talking with " + Player.m_localPlayer.GetPlayerName()
                : "Showing equipment and backpack";
    }

    /// <summary>
    /// Returns false when this client lacks authority, the network is not ready, the component is
    /// disabled, required objects are missing, or the base update refuses. Otherwise it makes
    /// exactly one behaviour decision and returns true. Earlier branches return before later ones,
    /// so their order sets priority.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        // Only the owning client steers; other clients leave movement untouched.
        if (Resident && !Resident.LocalAuthority) return false;
        // While networked but not yet ready, the actor stands still rather than act on
        // unsynchronised state.
        if (Resident && Resident.Plugin.Network.Networked &&
            !Resident.Plugin.Network.Ready)
        {
            Resident.Body.SetMoveDir(Vector3.zero);
            Resident.Body.SetRun(false);
            return false;
        }
        if (!enabled)
        {
            if (Resident && Resident.Body)
            {
                Resident.Body.SetMoveDir(Vector3.zero);
                Resident.Body.SetRun(false);
            }
            return false;
        }
        if (!Resident || Resident.Person == null || !Player.m_localPlayer) return false;
        if (!base.UpdateAI(dt)) return false;
        Person person = Resident.Person;
        Humanoid body = Resident.Body;
        // A dead combat target only marks a loot spot here. The target itself is dropped by the
        // IsDead check before the scan.
        if (_target && _target.IsDead()) RememberLoot(_target.transform.position);
        if (Prey && Prey.IsDead())
        {
            RememberLoot(Prey.transform.position);
            Prey = null;
        }
        // Hunting belongs to the Home order, so any other order drops prey and any bow draw.
        if (person.Order != "Home" && Prey)
        {
            Prey = null;
            CancelDraw();
        }
        // Travel and gathering are reset when the actor leaves home duty (unless it is a working
        // follower), when it has a combat target, or when it is recovering.
        if (person.Order != "Home" && !Resident.WorkingFollower || _target ||
            Resident.Recovering)
        {
            Resident.ResetTravel();
            Resident.EndGathering();
        }
        // A recovering actor sits and does nothing else this tick, even with a target present. The
        // countdown is truncated to whole seconds for the label.
        if (Resident.Recovering)
        {
            CancelDraw();
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            m_animator.SetBool("emote_sit", true);
            Resident.Activity = "Recovering (" + (int)person.RecoverySeconds + "s)";
            Resident.WakeFromBed();
            return true;
        }
        m_animator.SetBool("emote_sit", false);
        // Both timers may go negative; any value at or below zero counts as expired.
        _scanTimer -= dt;
        _attackTimer -= dt;
        // A target that is dead, no longer hostile, or beyond 30 m is dropped. ClearTarget also
        // clears _orderedAttack and prey.
        if (_target && (_target.IsDead() || !IsEnemy(_target) ||
            Vector3.Distance(_target.transform.position, transform.position) > 30f))
            ClearTarget();
        // Scans twice a second unless an ordered attack holds the target. Children under 13 scan
        // 15 m, everyone else 20 m, and an empty scan sets the target to null.
        if (_scanTimer <= 0f && !_orderedAttack)
        {
            _scanTimer = .5f;
            _target = FindThreat(person.Age < 13f ? 15 : 20, false);
        }
        // The conversation hold comes before sleep and combat but requires CanSocialize, so a
        // detected threat breaks it.
        if (Resident.Plugin.ConversationOpen &&
            CompanionConversation.SpeakingTo == Resident && CanSocialize)
        {
            HoldForInteraction();
            return true;
        }
        // A sleeper stays in bed only at night, under the Home order, with no target, a valid bed
        // and no meal due. Any other case wakes it.
        if (Resident.Sleeping)
        {
            if (!_target && person.Order == "Home" && EnvMan.IsNight() &&
                Resident.SleepBedValid &&
                !FamilyState.WantsAMeal(person, Resident.Plugin.WorldDays,
                    Resident.Plugin.DaysBetweenMeals.Value))
            {
                // A valid bed is where an adult intends to stay until morning.
                body.SetMoveDir(Vector3.zero);
                Resident.Activity = "Asleep";
                return true;
            }
            Resident.WakeFromBed();
        }
        bool noFight = person.Order == "Retreat" || person.CombatMode == "Passive" ||
            !Resident.CanFight;
        // Example: at 50% health against a troll, 0.5 < 0.6 starts fleeing; against an ordinary
        // foe, 0.5 ≥ 0.45 does not. Between the two thresholds and 80%, the flag keeps its earlier
        // value.
        if (body.GetHealthPercentage() <
            (_target && Dangerous(_target) ? .6f : .45f)) _fleeing = true;
        if (body.GetHealthPercentage() > .8f) _fleeing = false;
        // Fleeing takes priority over fighting whenever a target exists and the actor either may
        // not fight or is wounded.
        if (_target && (noFight || _fleeing))
        {
            CancelDraw();
            Resident.SetBlocking(false);
            Resident.Activity = _fleeing ? "Wounded, retreating" : "Fleeing danger";
            Flee(dt, _target.transform.position);
            return true;
        }
        // Any remaining target means fighting. Every target case has returned by the end of this
        // branch.
        if (_target && Resident.CanFight)
        {
            FightTarget(dt, _target);
            return true;
        }
        // Reached when this actor is speaking but the earlier hold did not fire, because the
        // conversation is not open or prey or fleeing blocked it. The actor stops and faces the
        // player, but its rigidbody is not pinned here.
        if (CompanionConversation.SpeakingTo == Resident)
        {
            CancelDraw();
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            Resident.SetBlocking(false);
            body.SetLookDir(
                Player.m_localPlayer.transform.position - transform.position);
            Resident.Activity = "Talking with " + Player.m_localPlayer.GetPlayerName();
            return true;
        }
        // Stops movement only; the fixed-update patch applies the positional freeze.
        if (HoldingInteraction)
        {
            CancelDraw();
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            Resident.SetBlocking(false);
            Resident.Activity = "Showing equipment and backpack";
            return true;
        }
        // A bow draw is kept alive only for hunting prey.
        if (!Prey) CancelDraw();
        SetAlerted(false);
        Resident.SetBlocking(false);
        Resident.AutoLootNearby(false, dt);
        if (TryLootAfterCombat(dt)) return true;
        // Under three years old, an actor simply sits where it is.
        if (person.Age < 3f)
        {
            body.SetMoveDir(Vector3.zero);
            m_animator.SetBool("emote_sit", true);
            Resident.Activity = "Resting";
        }
        else if (_fleeing || person.Order == "Retreat")
        {
            Resident.Activity = "Returning to safety";
            // Retreating actors head home running and sit once within 3 m.
            Vector3 home = Settlement.HomeFor(person);
            if (Vector3.Distance(transform.position, home) > 3f)
            {
                FamilyHome.OpenTheWay(Resident);
                MoveTo(dt, home, 2f, true);
            }
            else
            {
                body.SetMoveDir(Vector3.zero);
                m_animator.SetBool("emote_sit", true);
            }
        }
        else if (ExpeditionRules.Returning(person.Expedition))
        {
            // A returning expedition with no return point stands still.
            Vector3? goal = ExpeditionRuntime.ReturnPoint(Resident);
            if (goal.HasValue)
            {
                FamilyHome.OpenTheWay(Resident);
                MoveTo(dt, goal.Value, 2f, !Resident.Overloaded);
            }
            else
            {
                body.SetMoveDir(Vector3.zero);
                body.SetRun(false);
            }
        }
        else
        {
            // An escorting actor holds a spot 2 m behind the escorted character.
            Humanoid escort = NoticeWork.EscortTarget(Resident);
            if (escort != null)
            {
                Resident.Activity = "Protecting " +
                    (escort is Player watched ? watched.GetPlayerName() : "the request poster");
                FamilyHome.OpenTheWay(Resident);
                MoveTo(dt, escort.transform.position - escort.transform.forward * 2f,
                    2f, !Resident.Overloaded);
            }
        else if (person.Order == "Follow" && !Resident.WorkingFollower)
        {
            Player leader = Player.m_localPlayer;
            float leaderDistance = Vector3.Distance(transform.position,
                leader.transform.position);
            // The follow goal sits 1.5 m ahead of the leader indoors and 2 m behind outdoors.
            Vector3 leaderGoal = leader.transform.position + leader.transform.forward *
                (leader.InInterior() ? 1.5f : -2f);
            // Runs when the leader runs, moves faster than 4.5, or is over 5 m away, but never
            // while overloaded.
            bool shouldRun = (leader.IsRunning() || leader.GetVelocity().magnitude > 4.5f ||
                leaderDistance > 5f) && !Resident.Overloaded;
            // Run speed is at least 10 and at least 1.5 above the leader's: a leader at 7 gives
            // 10, a leader at 9 gives 10.5.
            body.m_runSpeed = Mathf.Max(10f, leader.m_runSpeed + 1.5f);
            Resident.Activity = Resident.Overloaded
                ? "Overloaded, struggling to keep up"
                : shouldRun ? "Running to keep up" : "Following";
            Resident.TryFollowerCatchUp();
            FamilyHome.OpenTheWay(Resident);
            MoveTo(dt, leaderGoal, 1.2f, shouldRun);
        }
        else if (person.Order == "Stay")
        {
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            Resident.Activity = "Waiting";
        }
        else
        {
            // A working follower's home is its expedition marker, or its own position when there
            // is no marker. Everyone else uses the settlement home.
            Vector3 home = Resident.WorkingFollower
                ? Resident.ExpeditionMarker?.transform.position ?? transform.position
                : Settlement.HomeFor(person);
            if (person.Order == "Retreat" || _fleeing)
            {
                // A dismissed chore must not be able to send an actor back into
                // the fight that made it retreat.
                Resident.ChorePoint = null;
                Resident.Chore = "";
                Resident.Activity = "Returning to safety";
                if (Vector3.Distance(transform.position, home) > 4f)
                    MoveTo(dt, home, 2f, true);
                else
                {
                    body.SetMoveDir(Vector3.zero);
                    m_animator.SetBool("emote_sit", true);
                }
                return true;
            }
            // Gathering is checked before and after ChooseChore, so an event that starts during
            // chore selection is joined within the same tick.
            if (!Resident.WorkingFollower) Resident.TryEveningRoutine();
            if (Resident.Gathering(dt)) return true;
            // A social visit lasts until SocialUntil, and a due meal overrides it. The visit ends
            // if the partner has died, left the Home order, or is busy.
            if (!Resident.WorkingFollower && Resident.SocialPartner &&
                Time.time < Resident.SocialUntil &&
                !FamilyState.WantsAMeal(person, Resident.Plugin.WorldDays,
                    Resident.Plugin.DaysBetweenMeals.Value))
            {
                if (!Resident.SocialPartner.Person.Alive ||
                    Resident.SocialPartner.Person.Order != "Home" ||
                    !Resident.SocialPartner.Brain.CanSocialize)
                {
                    Resident.SocialUntil = 0f;
                    Resident.SocialPartner = null;
                }
                else if (Vector3.Distance(transform.position,
                    Resident.SocialPartner.transform.position) > 3f)
                {
                    Resident.Activity = "Going to see " +
                        Resident.SocialPartner.Person.Name;
                    FamilyHome.OpenTheWay(Resident);
                    MoveTo(dt, Resident.SocialPartner.transform.position, 2f, false);
                    return true;
                }
                // Covers the partner just cleared above: the tick ends without further movement.
                if (!Resident.SocialPartner) return true;
                Resident.Activity = "Talking with " +
                    Resident.SocialPartner.Person.Name;
                body.SetMoveDir(Vector3.zero);
                body.SetLookDir(Resident.SocialPartner.transform.position -
                    transform.position);
                return true;
            }
            Resident.ChooseChore();
            if (TryIslandExit(dt)) return true;
            if (Resident.Gathering(dt)) return true;
            if (Prey && !Prey.IsDead() && FamilyState.CanHunt(person,
                Resident.Plugin.ElderAge.Value))
            {
                // The hunt is abandoned if the prey is tamed, or if the prey or the actor is at or
                // beyond WorkRange from home. The actor then runs back home.
                if (Prey.IsTamed() || Vector3.Distance(Prey.transform.position, home) >=
                    Resident.Plugin.WorkRange || Vector3.Distance(transform.position,
                    home) >= Resident.Plugin.WorkRange)
                {
                    Prey = null;
                    Resident.Chore = "";
                    Resident.ChorePoint = null;
                    Resident.Activity = "Returning home";
                    MoveTo(dt, home, 2f, true);
                    return true;
                }
                FightTarget(dt, Prey, true);
                return true;
            }
            if (Prey && Prey.IsDead()) Prey = null;
            // The chore point is refreshed before use, so a chore finished elsewhere can clear it
            // this tick.
            Resident.RefreshChorePoint();
            if (Resident.ChorePoint.HasValue)
            {
                Vector3 point = Resident.ChorePoint.Value;
                float cDist = Vector3.Distance(transform.position, point);
                // Turns the chore into a status label. Several labels switch at 2 m from the chore
                // point, and unknown chores read "Working".
                Resident.Activity = Resident.Chore switch
                {
                    "MakeAccess" => "Making the path to my home",
                    "FarmPlant" => cDist <= 2f ? "Planting" :
                        "Going to plant " + (Resident._farmMarker?.Crop ?? "crops"),
                    "Bed" => cDist > Resident.ChoreRange ? "Going to bed" : "Asleep",
                    "HomeSupply" => "Collecting permitted materials for my home",
                    "HomePickup" => "Gathering loose materials for my home",
                    "HomeTimber" => "Cutting timber for my home",
                    "HomeGather" => "Gathering materials for my home",
                    "HomeChop" => "Splitting marked timber for my home",
                    "HomeMine" => "Quarrying marked stone for my home",
                    "SeekMeal" => "Finding a meal before returning to work",
                    "BoardFetch" => "Carrying board job supplies or cooked meals",
                    "FarmFetch" => "Fetching planting supplies",
                    "EquipmentNotice" => cDist <= 2f
                        ? "Collecting or requesting equipment"
                        : "Visiting the board for equipment",
                    "EquipmentDelivery" =>
                        cDist > 2f ? "Delivering spare equipment" :
                        "Handing over spare equipment",
                    "OfferService" => cDist <= 2f ? "Posting a service offer" :
                        "Going to offer work at the board",
                    "BoardWork" => Resident.WorkStatus,
                    "RequestDelivery" => "Delivering a board request",
                    "IslandWork" => Resident.WorkStatus,
                    "Fire" => cDist <= 2f ? "Tending the fire" : "Fetching firewood",
                    "FetchFuel" => "Fetching wood for the fire",
                    "TakeCooked" => cDist <= 2f ? "Taking food off the fire" :
                        "Going to the cooking fire",
                    "Meal" => "Trying to reach food",
                    "FetchFood" => "Fetching household food",
                    "RestockFood" => "Stocking the household pantry",
                    "Clean" => cDist <= 2f ? "Cleaning up" : "Going to clean up",
                    "Stockpile" => "Delivering to a stockpile",
                    "Store" => cDist <= 2f ? "Storing supplies" : "Carrying supplies home",
                    "FetchSupplies" => "Fetching household supplies",
                    "HearthRepair" => "Repairing my household fireplace",
                    "HomeCraft" => "Crafting my construction tools",
                    "HomeLight" => "Lighting my own hearth",
                    "Gather" => cDist <= 2f ? "Gathering" : "Going to pick that up",
                    "HomeHarvest" => "Picking up natural building supplies",
                    "ToolRepair" => cDist <= .3f ? "Maintaining my tools" :
                        "Going to repair my tool",
                    "HomeBootstrap" => "Building my storage and work shelter",
                    "PrepareGround" => "Preparing ground for my home",
                    "ClearSite" => "Clearing obstructions for my home",
                    "HearthRebuild" => "Rebuilding my missing household fireplace",
                    "Harvest" => HouseholdFoodRules.ChildForager(person)
                        ? "Foraging berries and mushrooms"
                        : cDist <= 2f ? "Harvesting" : "Off to the crops",
                    "Cook" => cDist <= 2f ? "Cooking" : "Taking food to the fire",
                    "Mine" => cDist <= 2f ? "Mining rock or ore" :
                        "Going to marked rock",
                    "Chop" => cDist <= 2f ? "Chopping wood" : "Going to marked timber",
                    "Honey" => "Collecting honey",
                    "BuildCottage" => "Building the family cottage",
                    "TendCooking" => "Watching the meat cook",
                    _ => "Working",
                };
                // Read once before the branches, so travel and stop distance use the same answer.
                bool containerOutOfReach = Resident.ContainerOutOfReach;
                if (Resident.Chore == "Bed" && Resident.CanSleepHere)
                {
                    body.SetMoveDir(Vector3.zero);
                    Resident.ResetTravel();
                    Resident.SleepInBed();
                    return true;
                }
                // Tool maintenance completes wherever the actor already stands.
                if (Resident.CanMaintainToolHere)
                {
                    body.SetMoveDir(Vector3.zero);
                    Resident.ResetTravel();
                    Resident.FinishChoreSafely();
                    return true;
                }
                // Travels while out of range, while a container is unreachable, or while the path
                // is blocked. A false result from TrackChoreTravel ends the tick without moving.
                if (cDist > Resident.ChoreRange || containerOutOfReach ||
                    !Resident.ChorePathClear())
                {
                    if (!Resident.TrackChoreTravel(dt)) return true;
                    FamilyHome.OpenTheWay(Resident);
                    float allowedRange = Resident.ChoreRange;
                    float heightDistance = Mathf.Abs(transform.position.y - point.y);
                    // Stop distance is the horizontal reach left inside the ChoreRange sphere
                    // after the height difference, minus 0.25, clamped to 0.1–1.5. Range 2 and
                    // height 1.2 give sqrt(4 - 1.44) - 0.25 = 1.35. A height of 2 or more gives
                    // -0.25, which clamps to 0.1.
                    float horizontalStop = Mathf.Sqrt(Mathf.Max(0f,
                        allowedRange * allowedRange -
                        heightDistance * heightDistance)) - .25f;
                    float stop = Mathf.Clamp(horizontalStop, .1f, 1.5f);
                    // An unreachable container or a blocked path makes the actor close in almost
                    // completely.
                    if (containerOutOfReach || !Resident.ChorePathClear()) stop = .1f;
                    MoveTo(dt, point, stop, false);
                }
                else
                {
                    // In range: stop, clear travel tracking and perform the chore.
                    body.SetMoveDir(Vector3.zero);
                    Resident.ResetTravel();
                    if (Resident.Chore == "IslandWork")
                        Resident.AnimateIslandWork();
                    else if (Resident.Chore == "Bed") Resident.SleepInBed();
                    else Resident.FinishChoreSafely();
                }
            }
            else if (Resident.WorkingFollower && !Resident.ChorePoint.HasValue)
            {
                body.SetMoveDir(Vector3.zero);
                body.SetRun(false);
                Resident.Activity = Resident.WorkStatus;
            }
            else if (Resident.WaitingForChore)
            {
                body.SetMoveDir(Vector3.zero);
            }
            else
            {
            // Village houses are near one another, and a daytime actor only needs
            // to remain close to work.
            if (person.IndependentVillage == "" && !EnvMan.IsNight() &&
                    Resident.Plugin.Family?.Longhouse != null &&
                    Vector3.Distance(home, Resident.Plugin.Home) <=
                        Resident.Plugin.WorkRange)
                if (Cottage.WalkRoute(transform.position,
                        Resident.Plugin.Home)) home = Resident.Plugin.Home;
            // At night without a work status the actor rests at home; by day it spends time
            // nearby.
            Resident.Activity = Resident.WorkStatus != ""
                ? Resident.WorkStatus
                : EnvMan.IsNight() ? "Resting at home" : "Spending time near home";
            // A false result from CanWalkHome ends the tick with no movement.
            if (!Resident.CanWalkHome(home, dt)) return true;
            // Beyond 4 m the actor walks home. Within 4 m it sits at night, and by day it wanders
            // within 3 m of home.
            if (Vector3.Distance(transform.position, home) > 4f)
            {
                FamilyHome.OpenTheWay(Resident);
                MoveTo(dt, home, 2f, false);
            }
            else if (EnvMan.IsNight())
            {
                body.SetMoveDir(Vector3.zero);
                m_animator.SetBool("emote_sit", true);
            }
            else
                RandomMovementArroundPoint(dt, home, 3f, false);
            }
        }
        }
        return true;
    }

    /// <summary>
    /// Steers straight at the exit waypoint on the horizontal plane, without pathfinding or MoveTo.
    /// Returns false when no exit waypoint applies.
    /// </summary>
    private bool TryIslandExit(float dt)
    {
        Vector3? exit = Resident.IslandExitWaypoint();
        if (!exit.HasValue) return false;
        Resident.Activity = "Leaving the home for settlement work";
        FamilyHome.OpenTheWay(Resident);
        Vector3 outward = exit.Value - transform.position;
        outward.y = 0f;
        LookTowards(outward);
        Resident.Body.SetMoveDir(outward.normalized);
        Resident.Body.SetRun(false);
        return true;
    }

    internal void WalkToGathering(float dt, Vector3 point) =>
        MoveTo(dt, point, 1.2f, false);

    internal void GatheringSit(bool sit) => m_animator.SetBool("emote_sit", sit);

    /// <summary>
    /// Dangerous means a boss, a prefab name starting with "Troll" in any case, or max health at
    /// least three times the actor's. For example, 300 against an actor with 100 qualifies.
    /// </summary>
    internal bool Dangerous(Character target) =>
        target && (target.IsBoss() ||
            Utils.GetPrefabName(target.gameObject).StartsWith(
                "Troll", StringComparison.OrdinalIgnoreCase) ||
            target.GetMaxHealth() >= Resident.Body.GetMaxHealth() * 3f);

    internal bool Witnesses(Character target) =>
        target && CanSeeTarget(target);

    /// <summary>
    /// Clears the animator draw flag of the bow being drawn and zeroes both this AI's draw timer
    /// and the native draw time. With no draw in progress, it only zeroes the timers.
    /// </summary>
    internal void CancelDraw()
    {
        if (_drawWeapon != null &&
            !string.IsNullOrEmpty(
                _drawWeapon.m_shared.m_attack.m_drawAnimationState))
            m_animator.SetBool(
                _drawWeapon.m_shared.m_attack.m_drawAnimationState, false);
        _drawSeconds = 0f;
        _drawWeapon = null;
        DrawTime.SetValue(Resident.Body, 0f);
    }

    /// <summary>
    /// Reuses a held escape point for up to 0.6 s while it still lies on the far side of the actor
    /// from the target (positive dot product). Otherwise it tries points 6 m out straight away,
    /// then at ±45° and ±90°. The first point with ground found, a slope normal of at least 0.6,
    /// under 1.5 m height change and a humanoid path is taken. With none, the actor stands and
    /// blocks.
    /// </summary>
    private void BackAway(float dt, Character target, string activity)
    {
        CancelDraw();
        Resident.SetBlocking(false);
        Resident.Activity = activity;
        Vector3 away = transform.position - target.transform.position;
        away.y = 0f;
        // When the two positions coincide, the target's backward direction is used.
        if (away.sqrMagnitude < .01f) away = -target.transform.forward;
        if (_hasEscape && Time.time < _nextEscape &&
            Vector3.Dot(_escapePoint - transform.position,
                transform.position - target.transform.position) > 0f)
        {
            FamilyHome.OpenTheWay(Resident);
            MoveTo(dt, _escapePoint, 1f, true);
            return;
        }
        _hasEscape = false;
        // The cooldown restarts with every search, and a failed search leaves no escape point
        // held.
        _nextEscape = Time.time + .6f;
        foreach (float angle in new[] { 0f, 45f, -45f, 90f, -90f })
        {
            Vector3 destination = transform.position +
                Quaternion.Euler(0f, angle, 0f) * away.normalized * 6f;
            // The probe starts 2 m above the sample and reaches 4 m down, so it finds ground up to
            // 2 m below the sample point.
            if (!Physics.Raycast(destination + Vector3.up * 2f, Vector3.down,
                out RaycastHit hit, 4f,
                LayerMask.GetMask("terrain", "piece", "static_solid"),
                QueryTriggerInteraction.Ignore)) continue;
            if (hit.normal.y < .6f ||
                Mathf.Abs(hit.point.y - transform.position.y) > 1.5f ||
                !Pathfinding.instance.HavePath(transform.position, hit.point,
                    Pathfinding.AgentType.Humanoid)) continue;
            _escapePoint = hit.point;
            _hasEscape = true;
            FamilyHome.OpenTheWay(Resident);
            MoveTo(dt, hit.point, 1f, true);
            return;
        }
        // Do not run into a boss, a wall, or steep ground: hold ground briefly
        // rather than making a doomed movement decision every frame.
        Resident.Body.SetMoveDir(Vector3.zero);
        Resident.SetBlocking(true);
        Resident.Activity = activity + " - escape route blocked";
    }

    /// <summary>
    /// Any hit along the line on a body other than self or the target blocks the shot. After that,
    /// line of sight is also required.
    /// </summary>
    private bool ClearShot(Character target)
    {
        Vector3 from = Resident.Body.GetCenterPoint();
        Vector3 to = target.GetCenterPoint();
        foreach (RaycastHit hit in Physics.RaycastAll(from, (to - from).normalized,
            (to - from).magnitude,
            LayerMask.GetMask("terrain", "piece", "Default", "static_solid",
                "character", "character_net", "character_noenv"),
            QueryTriggerInteraction.Ignore))
        if (!hit.transform.IsChildOf(transform) &&
                !hit.transform.IsChildOf(target.transform)) return false;
        return CanSeeTarget(target);
    }

    /// <summary>
    /// Used both for defence and for hunting; hunt changes the label and lets stale chore travel
    /// stop pursuit. Order: equip, face the target, avoid heavy swings, then the bow logic or
    /// melee.
    /// </summary>
    internal void FightTarget(float dt, Character target, bool hunt = false)
    {
        Humanoid body = Resident.Body;
        FamilyEquipment.EquipCombatWeapon(Resident, target);
        ItemDataType bow = FamilyArchery.Bow(Resident);
        float dist = Vector3.Distance(transform.position, target.transform.position);
        bool dangerous = Dangerous(target);
        // Preferred melee distance is 1.7 plus the target's radius.
        float preferred = 1.7f + target.GetRadius();
        SetAlerted(true);
        body.SetLookDir(target.GetCenterPoint() - body.GetCenterPoint());
        if (dangerous && target.InAttack() && dist < target.GetRadius() + 8f)
        {
            // Back off from a dangerous attacker's swing for a fixed period.
            _avoidUntil = Time.time + 1.2f;
        }
        if (Time.time < _avoidUntil)
        {
            BackAway(dt, target, "Avoiding a heavy attack");
            return;
        }
        // Bow distance bands are measured from the target's radius. For a radius of 0.5 and a
        // normal target, the actor backs away under 8.5 m, aims from 8.5 to 26.5 m, and beyond
        // 26.5 m closes to 16.5 m.
        if (bow != null)
        {
            Resident.SetBlocking(false);
            if ((bow.m_shared.m_useDurability && bow.m_durability <= 0f) ||
                FamilyArchery.Arrow(Resident, bow) == null)
            {
                string issue = bow.m_durability <= 0f ? "Bow needs repair" :
                    "Out of arrows - put arrows in my pack";
                // Without a usable bow or arrows, the actor retreats within radius + 16 and
                // otherwise stands still, showing the problem.
                if (dist < target.GetRadius() + 16f) BackAway(dt, target, issue);
                else
                {
                    CancelDraw();
                    body.SetMoveDir(Vector3.zero);
                    Resident.Activity = issue;
                }
                return;
            }
            // A bow is ineffective at contact, but also unable to defend. Never
            // sit still once something enters that minimum.
            if (dist < target.GetRadius() + (dangerous ? 12f : 8f))
            {
                BackAway(dt, target, "Keeping bow distance");
                return;
            }
            // The bow is equipped only outside an attack, so a swing in progress is not
            // interrupted.
            if (!body.InAttack() && body.GetCurrentWeapon() != bow)
                body.EquipItem(bow, false);
            if (dist > target.GetRadius() + 26f || !ClearShot(target))
            {
                CancelDraw();
                Resident.Activity = "Finding a clear bow shot";
                // Another actor's death can invalidate a hunter's tracked chore;
                // never keep walking after the hunt becomes a stale target.
                if (hunt && !Resident.TrackChoreTravel(dt)) return;
                // When too far, the actor approaches to radius + 16. When closer but blocked, it
                // steps away to find a new angle.
                if (dist > target.GetRadius() + 16f)
                    MoveTo(dt, target.transform.position,
                        target.GetRadius() + 16f, false);
                else BackAway(dt, target, "Repositioning for a clear shot");
                return;
            }
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            Resident.Activity = "Aiming bow";
            // The draw continues only outside an attack, with the cooldown expired and the target
            // within 15° of facing. Otherwise the draw resets, so turning away restarts it.
            if (body.InAttack() || _attackTimer > 0f ||
                !IsLookingAt(target.transform.position, 15f))
            {
                CancelDraw();
                return;
            }
            // The draw accumulates dt and is mirrored into the native field, so
            // GetAttackDrawPercentage tracks it for the animator.
            _drawWeapon = bow;
            _drawSeconds += dt;
            DrawTime.SetValue(body, _drawSeconds);
            var attack = bow.m_shared.m_attack;
            // Maintain the native bow-string state until release.
            if (!string.IsNullOrEmpty(attack.m_drawAnimationState))
                m_animator.SetBool(attack.m_drawAnimationState, true);
            m_animator.SetFloat("drawpercent", body.GetAttackDrawPercentage());
            // Release waits at least the larger of 0.5 s and the weapon's minimum draw; a 0.3 s
            // minimum still means 0.5 s.
            if (_drawSeconds < Mathf.Max(.5f, attack.m_drawDurationMin)) return;
            // A successful shot sets a 1.5 s cooldown. The draw resets whether or not the attack
            // started.
            if (body.StartAttack(target, false))
            {
                _attackTimer = 1.5f;
                Resident.Activity = "Shooting bow";
            }
            CancelDraw();
            return;
        }
        CancelDraw();
        FamilyEquipment.EquipCombatWeapon(Resident, target);
        Resident.Activity = (hunt ? "Hunting " : "Defending against ") +
            Localization.instance.Localize(target.GetHoverName());
        // The actor closes to 80% of the preferred distance: radius 0.5 gives preferred 2.2 and a
        // stop at 1.76.
        if (dist > preferred)
        {
            if (hunt && !Resident.TrackChoreTravel(dt)) return;
            FamilyHome.OpenTheWay(Resident);
            MoveTo(dt, target.transform.position, preferred * .8f, true);
        }
        else
        {
            body.SetMoveDir(Vector3.zero);
            // Swings when the cooldown is over, the target is within 30° and visible, and no
            // attack is running; a swing sets a 1.3 s cooldown. Otherwise it blocks while idle
            // between attacks.
            if (_attackTimer <= 0f && !body.InAttack() &&
                IsLookingAt(target.transform.position, 30f) && CanSeeTarget(target))
            {
                Resident.SetBlocking(false);
                if (body.StartAttack(target, false)) _attackTimer = 1.3f;
            }
            else if (!body.InAttack()) Resident.SetBlocking(true);
        }
    }

    /// <summary>
    /// Exposes the current expanded hazard boxes from the last FireDestination refresh.
    /// </summary>
    internal Bounds[] FireRouteHazards => _fireHazards;

    /// <summary>
    /// Flattens the segment to the horizontal plane and passes each box, as a centre relative to
    /// the start plus x/z extents, to CrowdSpacingRules.BlocksHazard. True if any box blocks.
    /// </summary>
    private static bool CrossesFire(Vector3 from, Vector3 to,
        IEnumerable<Bounds> hazards)
    {
        Vector3 direction = to - from;
        direction.y = 0f;
        return hazards.Any(delegate(Bounds b)
        {
            return CrowdSpacingRules.BlocksHazard(
                b.center.x - from.x, b.center.z - from.z,
                b.extents.x, b.extents.z, direction.x, direction.z,
                direction.magnitude);
        });
    }

    /// <summary>
    /// True when a fire-free route connects the points, with its length returned. A straight
    /// segment is accepted if it misses every hazard and passes DirectFireCorridor. Otherwise a
    /// native humanoid path must end within 0.5 m of the target, and every leg including the last
    /// must miss the hazards.
    /// </summary>
    private bool FirePath(Vector3 from, Vector3 to, Bounds[] hazards,
        out float length)
    {
        length = Vector3.Distance(from, to);
        if (!CrossesFire(from, to, hazards) && DirectFireCorridor(from, to))
            return true;
        var points = new List<Vector3>();
        if (!Pathfinding.instance ||
            !Pathfinding.instance.GetPath(from, to, points, Pathfinding.AgentType.Humanoid,
                true, true, false) || points.Count == 0 ||
            Vector3.Distance(points[points.Count - 1], to) > .5f) return false;
        // On the path branch, length becomes the sum of the legs instead of the straight distance.
        Vector3 previous = from;
        length = 0f;
        foreach (Vector3 point in points)
        {
            if (CrossesFire(previous, point, hazards)) return false;
            length += Vector3.Distance(previous, point);
            previous = point;
        }
        length += Vector3.Distance(previous, to);
        return !CrossesFire(previous, to, hazards);
    }

    // Accepted edges must be traversable by this actor: check a real low
    // corridor and floor support along the way.
    private bool DirectFireCorridor(Vector3 from, Vector3 to)
    {
        // Only segments up to 6 m are considered. A 0.25 m capsule from 0.35 to 1.5 m high is
        // swept along the segment, and any world hit other than a character or item drop rejects
        // it.
        Vector3 delta = to - from;
        if (delta.magnitude > 6f) return false;
        int layerMask = LayerMask.GetMask("terrain", "piece", "static_solid",
            "Default");
        if (Physics.CapsuleCastAll(from + Vector3.up * .35f,
                from + Vector3.up * 1.5f, .25f, delta.normalized, delta.magnitude,
                layerMask, QueryTriggerInteraction.Ignore).Any(
                    h => !h.collider.GetComponentInParent<Character>() &&
                        !h.collider.GetComponentInParent<ItemDrop>()))
            return false;
        Vector3 current = from;
        // Floor is sampled every 0.4 m; a 6 m segment gives 15 samples. Each sample needs ground
        // within 1.2 m below a point 0.6 m up, a normal of at least 0.7, at most 0.6 m rise from
        // the previous sample, a height above water level + 0.1, and either terrain or a piece
        // whose name contains "floor".
        int samples = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / .4f));
        for (int i = 1; i <= samples; i++)
        {
            Vector3 sample = Vector3.Lerp(from, to, (float)i / samples);
            if (!Physics.Raycast(sample + Vector3.up * .6f, Vector3.down,
                    out RaycastHit hit, 1.2f, layerMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < .7f ||
                Mathf.Abs(hit.point.y - current.y) > .6f) return false;
            if (hit.point.y < ZoneSystem.instance.m_waterLevel + .1f) return false;
            if (!hit.collider.GetComponent<Heightmap>())
            {
                var piece = hit.collider.GetComponentInParent<Piece>();
                if (piece == null || !piece.name.Contains("floor")) return false;
            }
            current = hit.point;
        }
        return true;
    }

    private bool DirectFireDetour(Vector3 point) =>
        FireDetourPoint.HasValue &&
        DirectFireCorridor(transform.position, point);

    /// <summary>
    /// Returns the goal itself or the next waypoint of a fire-avoiding route, updating
    /// FireDetourPoint and FireRouteStatus. Steps: refresh hazards; go direct when there are none;
    /// follow a still-valid cached route; accept a clear native path; otherwise search a small
    /// graph around the hazards.
    /// </summary>
    private Vector3 FireDestination(Vector3 goal, float stop)
    {
        Vector3 origin = transform.position;
        // Clearance is the body radius clamped to 0.25–0.65, plus 0.2. Bounds.Expand grows size by
        // the amount given, so each side grows by one clearance: radius 0.4 adds 0.6 m per side.
        float actorRadius = Mathf.Clamp(Resident.Body.GetRadius(), .25f, .65f) + .2f;
        if (Time.time >= _fireHazardsUntil ||
            Vector3.Distance(origin, _fireHazardsAt) > 1f)
        {
            _fireHazardsUntil = Time.time + .3f;
            _fireHazardsAt = origin;
            // Hazards are enabled burning effect areas whose colliders are active, within 16 m and
            // overlapping the actor's height band. Only the 8 nearest are kept.
            _fireHazards = EffectArea.Instances.OfType<EffectArea>()
                .Where(delegate(EffectArea a)
                {
                    return a && a.isActiveAndEnabled &&
                        (a.m_type & EffectArea.Type.Burning) != 0;
                })
                .Select(a => a.GetComponent<Collider>())
                .Where(delegate(Collider c)
                {
                    if (!c || !c.enabled || !c.gameObject.activeInHierarchy)
                        return false;
                    Vector3 d = c.bounds.center - origin;
                    return d.magnitude < 16f && CrowdSpacingRules.OverlapsHeight(
                        origin.y, Resident.Body.GetHeight(),
                        c.bounds.min.y, c.bounds.max.y);
                })
                .OrderBy(c => (c.bounds.center - origin).sqrMagnitude)
                .Take(8)
                .Select(c =>
                {
                    // Remain an actor body width away, plus one body width for
                    // lateral sway and flame variance.
                    Bounds b = c.bounds;
                    b.Expand(new Vector3(actorRadius * 2f, 0f, actorRadius * 2f));
                    return b;
                }).ToArray();
        }
        Bounds[] hazards = _fireHazards;
        // With no hazards, or a goal inside a hazard while the stop distance is at least 1 m, the
        // actor heads straight for the goal and any route is dropped.
        if (hazards.Length == 0 || stop >= 1f && hazards.Any(b =>
                CrowdSpacingRules.ContainsHazard(b.center.x - goal.x,
                    b.center.z - goal.z, b.extents.x, b.extents.z)))
        {
            FireDetourPoint = null;
            _fireRoute.Clear();
            FireRouteStatus = "No detour needed for this interaction";
            return goal;
        }
        // Keep a planned route until it expires or the goal changes, and verify
        // again before following its next point.
        if (Time.time >= _fireRouteUntil ||
            Vector3.Distance(goal, _fireRouteGoal) >= .5f) _fireRoute.Clear();
        // Waypoints within 0.45 m count as reached and are consumed.
        while (_fireRoute.Count > 0 &&
            Vector3.Distance(origin, _fireRoute.Peek()) < .45f)
            _fireRoute.Dequeue();
        // The next cached waypoint is followed only if the straight line to it still misses every
        // hazard. Otherwise the route is discarded.
        if (_fireRoute.Count > 0 && !CrossesFire(origin, _fireRoute.Peek(), hazards))
        {
            FireDetourPoint = _fireRoute.Peek();
            FireRouteStatus =
                "Following complete checked fire route; remaining=" + _fireRoute.Count;
            return FireDetourPoint.Value;
        }
        _fireRoute.Clear();
        FireDetourPoint = null;
        // When the straight line to the goal clears the fire, check whether the
        // native path does too before searching for a detour.
        if (!CrossesFire(origin, goal, hazards))
        {
            // The native path check is cached for 0.5 s unless the goal or origin has moved more
            // than 0.5 m.
            if (Time.time >= _nativeFireCheckUntil ||
                Vector3.Distance(goal, _nativeFireGoal) > .5f ||
                Vector3.Distance(origin, _nativeFireOrigin) > .5f)
            {
                _nativeFireCheckUntil = Time.time + .5f;
                _nativeFireGoal = goal;
                _nativeFireOrigin = origin;
                _nativeFireClear = FirePath(origin, goal, hazards, out _);
            }
            if (_nativeFireClear)
            {
                FireRouteStatus = "Native approach clears fire";
                return goal;
            }
        }
        // Searches are throttled to one every 0.5 s. Between searches, the actor heads for the
        // goal.
        if (Time.time < _nextFireSearch) return goal;
        _nextFireSearch = Time.time + .5f;
        // Caps how many edge checks one search may make.
        int maximumSearchCoverage = 48;
        // Node 0 is the origin and node 1 the goal. Candidates sit at each hazard box's corners at
        // 0.6 and 1 m outward, up to 8 per hazard and 64 for the full 8 hazards.
        var nodes = new List<Vector3> { origin, goal };
        foreach (Bounds box in hazards)
        {
            foreach (float outward in new[] { .6f, 1f })
            foreach (float x in new[] { box.min.x - outward, box.max.x + outward })
            foreach (float z in new[] { box.min.z - outward, box.max.z + outward })
            {
                Vector3 candidate = new Vector3(x, box.center.y, z);
                // Casts from 3 m above down 6 m, keeping only flat hits (normal above 0.7) on
                // terrain or floor pieces, nearest first.
                RaycastHit[] hits = Physics.RaycastAll(
                    candidate + Vector3.up * 3f, Vector3.down, 6f,
                    LayerMask.GetMask("terrain", "piece", "static_solid"),
                    QueryTriggerInteraction.Ignore).Where(h => h.normal.y > .7f &&
                        (h.collider.GetComponent<Heightmap>() ||
                            h.collider.GetComponentInParent<Piece>() is Piece stepped &&
                            stepped.name.Contains("floor")))
                    .OrderBy(h => h.distance).ToArray();
                if (hits.Length == 0) continue;
                candidate = hits[0].point + Vector3.up * .05f;
                // A candidate is rejected if it is within 0.6 m of the origin, near water,
                // access-denied, lacks standing room, lies inside a hazard, or is within 0.3 m of
                // an existing node.
                if (Vector3.Distance(origin, candidate) < .6f ||
                    candidate.y < ZoneSystem.instance.m_waterLevel + .1f ||
                    !PrivateArea.CheckAccess(candidate, 0f, false, false)) continue;
                if (Physics.OverlapCapsule(candidate + Vector3.up * .35f,
                    candidate + Vector3.up * 1.5f, .25f,
                    LayerMask.GetMask("piece", "static_solid", "Default"),
                    QueryTriggerInteraction.Ignore)
                    .Any(c => !c.GetComponentInParent<Character>() &&
                        !c.GetComponentInParent<ItemDrop>())) continue;
                if (hazards.Any(b => CrowdSpacingRules.ContainsHazard(
                    b.center.x - candidate.x, b.center.z - candidate.z,
                    b.extents.x, b.extents.z)) ||
                    nodes.Any(n => Vector3.Distance(n, candidate) < .3f)) continue;
                nodes.Add(candidate);
            }
        }
        // One route segment per feasibility cache prevents one loop frame
        // from paying for the entire no-fire graph.
        var known = new float[nodes.Count, nodes.Count];
        var checkedPairs = new bool[nodes.Count, nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        for (int j = 0; j < nodes.Count; j++)
            known[i, j] = i == j ? 0f : Vector3.Distance(nodes[i], nodes[j]);
        for (int step = 0; step < maximumSearchCoverage; step++)
        {
            int[] steps = FireRouteRules.Find(known);
            // An empty result means no route exists over the current costs.
            if (steps.Length == 0) break;
            int previous = 0; bool finalEdgeChecked = true;
            foreach (int current in steps)
            {
                if (!checkedPairs[previous, current])
                {
                    known[previous, current] = FirePath(nodes[previous], nodes[current],
                        hazards, out float indirectLength) ? indirectLength :
                        float.PositiveInfinity;
                    checkedPairs[previous, current] = true;
                    finalEdgeChecked = false; break;
                }
                previous = current;
            }
            // A route with an edge still unverified triggers another pass.
            if (!finalEdgeChecked) continue;
            // Once every edge is verified, all nodes except the goal (index 1) are queued; the
            // goal is reached through the normal move afterwards. The route stays valid for 30 s.
            foreach (int current in steps.Where(c => c != 1))
                _fireRoute.Enqueue(nodes[current]);
            _fireRouteGoal = goal;
            _fireRouteUntil = Time.time + 30f;
            if (_fireRoute.Count == 0)
            {
                FireRouteStatus = "Native approach clears fire";
                return goal;
            }
            FireDetourPoint = _fireRoute.Peek();
            FireRouteStatus =
                "Following complete checked fire route; remaining=" + _fireRoute.Count;
            return FireDetourPoint.Value;
        }
        // Reached when all 48 passes are used without a fully verified route.
        FireRouteStatus =
            "No complete checked fire route; candidates=" + nodes.Count;
        return goal;
    }

    /// <summary>
    /// Records why a hop was refused and always returns false, so callers can return it directly.
    /// </summary>
    private bool CannotHop(string why)
    {
        HopIssue = why;
        return false;
    }

    /// <summary>
    /// Opens a 30 s window in which TryLootAfterCombat searches around this spot.
    /// </summary>
    private void RememberLoot(Vector3 at)
    {
        _lootAt = at;
        _lootUntil = Time.time + 30f;
    }

    /// <summary>
    /// Returns true when this tick is spent collecting or waiting for loot. Under the Home order it
    /// needs an active village request, and dedicated workers take part only when hunting is their
    /// priority.
    /// </summary>
    private bool TryLootAfterCombat(float dt)
    {
        if (Resident.Person.Order == "Home" && VillageRequestRuntime.Active(Resident) == null)
            return false;
        bool hunter = Resident.Person.Order == "Home" &&
            Resident.Person.WorkPriority == "Hunt";
        if (Resident.Person.Order == "Home" && Resident.DedicatedWork && !hunter)
            return false;
        // Also requires an idle actor, an open loot window, ability to work, the Home or Follow
        // order, and daytime for Home.
        if (!CanSocialize || Time.time >= _lootUntil ||
            !FamilyState.CanWork(Resident.Person) ||
            Resident.Person.Order != "Home" && Resident.Person.Order != "Follow" ||
            Resident.Person.Order == "Home" && EnvMan.IsNight()) return false;
        // A follower more than 20 m from the player does not stop for loot.
        if (Resident.Person.Order == "Follow" && Vector3.Distance(transform.position,
            Player.m_localPlayer.transform.position) > 20f) return false;
        Vector3 home = Settlement.HomeFor(Resident.Person);
        // The nearest drop qualifies when it is auto-pickup and pickable, within 8 m of the kill
        // and 12 m of the actor (60 m for hunters), within home work range under Home,
        // access-permitted, acceptable and carryable.
        ItemDrop drop = SceneIndex.Get<ItemDrop>()
            .Where(d => d && d.m_autoPickup && d.CanPickup(true) &&
                Resident.AcceptsWorkItem(d.m_itemData) &&
                Vector3.Distance(d.transform.position, _lootAt) < 8f &&
                Vector3.Distance(d.transform.position, transform.position) <
                    (hunter ? 60f : 12f) &&
                (Resident.Person.Order != "Home" ||
                    Vector3.Distance(d.transform.position, home) <=
                        Resident.Plugin.WorkRange) &&
                PrivateArea.CheckAccess(d.transform.position, 0f, false, false) &&
                FamilyWork.CanCarryMore(Resident, d))
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position))
            .FirstOrDefault();
        if (!drop)
        {
            // A hunter stays by its kill long enough for native drops to fire,
            // within a brief, bounded window.
            if (hunter && Time.time < _lootUntil - 27f)
            {
                Resident.Body.SetMoveDir(Vector3.zero);
                Resident.Activity = "Waiting for hunting loot";
                return true;
            }
            return false;
        }
        Resident.Activity = hunter ? "Collecting hunting loot" :
            "Collecting loot after combat";
        FamilyHome.OpenTheWay(Resident);
        MoveTo(dt, drop.transform.position, 1.2f, false);
        return true;
    }

    /// <summary>
    /// Returns the base move result only when steering toward the real point. Stuck recovery, hop
    /// flight, road waypoints and direct fire detours return false.
    /// </summary>
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Resident.TryRecoverStuck(point, dist, dt)) return false;
        // While a hop is airborne, the hop direction is kept so the jump carries over the
        // obstacle.
        if (Time.time < _hopUntil && !Resident.Body.IsOnGround())
        {
            Resident.Body.SetMoveDir(_hopDirection);
            return false;
        }
        // The road waypoint is chosen first, and fire avoidance then checks the route toward it.
        Vector3 roadGoal = RoadDestination(point);
        Vector3 navigationGoal = FireDestination(roadGoal, dist);
        bool passThroughFire = Vector3.Distance(navigationGoal, roadGoal) > .1f;
        roadGoal = navigationGoal;
        bool usingRoad = Vector3.Distance(roadGoal, point) > .1f;
        // A detour waypoint with a walkable direct corridor is steered to with obstacle avoidance
        // and a 0.15 m stop.
        if (passThroughFire && DirectFireDetour(roadGoal))
        {
            MoveAndAvoid(dt, roadGoal, .15f, run);
            return false;
        }
        // Stop distance is 0.25 m for fire waypoints, 1 m for road waypoints, and otherwise the
        // caller's.
        bool moved = base.MoveTo(dt, roadGoal, passThroughFire ? .25f : usingRoad ? 1f :
            dist, run);
        if (usingRoad) return false;
        // Once near the job point, move the final approach directly against the
        // original surface rather than stopping short of it.
        if (moved && Resident.ChorePoint.HasValue &&
            Utils.DistanceXZ(transform.position, point) > Mathf.Max(dist, .5f) &&
            Vector3.Distance(transform.position, point) < 4f &&
            Resident.ChorePathClear())
        {
            // A probe 0.7 m ahead must find ground with a normal of at least 0.65 within 0.6 m of
            // the actor's height before steering directly.
            Vector3 approach = point - transform.position;
            approach.y = 0f;
            if (Physics.Raycast(transform.position + approach.normalized * .7f +
                    Vector3.up, Vector3.down, out RaycastHit direct, 1.6f,
                    LayerMask.GetMask("terrain", "piece", "Default", "static_solid"),
                    QueryTriggerInteraction.Ignore) && direct.normal.y >= .65f &&
                    Mathf.Abs(direct.point.y - transform.position.y) <= .6f)
                moved = MoveAndAvoid(dt, point, dist, run);
        }
        // If still more than dist + 0.5 m away horizontally, the actor tries hopping over a low
        // obstacle.
        if (Utils.DistanceXZ(transform.position, point) > dist + .5f) TryHop(point);
        return moved;
    }

    /// <summary>
    /// Checks run in order, with each refusal recording a reason in HopIssue. Returns true only
    /// after a native jump starts with upward velocity and a forward push is added.
    /// </summary>
    internal bool TryHop(Vector3 destination)
    {
        if (Time.time < Resident.CrowdYieldUntil)
            return CannotHop("yielding personal space");
        Humanoid self = Resident.Body;
        HopIssue = "";
        if (Time.time < _nextHop || Resident.Overloaded || Resident.Sleeping ||
            Resident.Person.Age < 3f || !self.IsOnGround() || self.InAttack() ||
            self.IsSwimming() || self.IsStaggering() || self.IsKnockedBack() ||
            self.InDodge())
            return CannotHop("state: ground=" + self.IsOnGround() +
                ", attack=" + self.InAttack() + ", stagger=" + self.IsStaggering() +
                ", knockback=" + self.IsKnockedBack() + ", swim=" + self.IsSwimming());
        // The hop follows the current move direction, or the direction toward the destination when
        // the actor is not moving.
        Vector3 direction = self.GetMoveDir();
        if (direction.sqrMagnitude < .01f) direction = destination - transform.position;
        direction.y = 0f;
        direction.Normalize();
        if (direction.sqrMagnitude < .1f) return CannotHop("no direction");
        Vector3 current = transform.position;
        int layerMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
        // An obstacle must lie within 1.1 m at 0.25 m height, not belong to this actor, not be a
        // door, and be access-permitted.
        if (!Physics.Raycast(current + Vector3.up * .25f, direction,
                out RaycastHit obstacle, 1.1f, layerMask,
                QueryTriggerInteraction.Ignore) ||
            obstacle.transform.IsChildOf(transform) ||
            obstacle.transform.GetComponentInParent<Door>() ||
            !PrivateArea.CheckAccess(obstacle.point, 0f, false, false))
            return CannotHop("no accessible low obstacle");
        // Headroom is checked at 1.25 m height over 1.8 m forward.
        if (Physics.SphereCast(current + Vector3.up * 1.25f, .25f, direction,
            out _, 1.8f, layerMask, QueryTriggerInteraction.Ignore))
            return CannotHop("overhead obstacle");
        // Require real landing support before granting any jump impulse.
        if (!Physics.Raycast(current + direction * 1.6f + Vector3.up * 1.2f,
                Vector3.down, out RaycastHit landing, 1.7f, layerMask,
                QueryTriggerInteraction.Ignore) || landing.normal.y < .65f ||
            landing.point.y - current.y > .8f || landing.point.y < current.y - .4f)
            return CannotHop("unsafe landing height");
        // Never allow locomotion to step a worker out of an enclosed build.
        if (!PrivateArea.CheckAccess(landing.point, 0f, false, false))
            return CannotHop("landing access denied");
        // The landing must have a clear 0.25 m capsule from 0.35 to 1.65 m above it.
        if (Physics.CheckCapsule(landing.point + Vector3.up * .35f,
            landing.point + Vector3.up * 1.65f, .25f, layerMask,
            QueryTriggerInteraction.Ignore))
            return CannotHop("blocked landing");
        // The cooldown is set before jumping, so a declined jump also waits 2 s.
        _nextHop = Time.time + 2f;
        transform.rotation = Quaternion.LookRotation(direction);
        self.SetLookDir(direction);
        self.SetMoveDir(direction);
        // Use native jump state and animation.
        self.Jump(false);
        Rigidbody body = self.GetComponent<Rigidbody>();
        // Never push a character whose native jump did not start.
        if (body.linearVelocity.y <= 0f) return CannotHop("native jump declined");
        // Keep the native vertical velocity and add a forward push.
        body.linearVelocity = direction * 2.8f +
            Vector3.up * body.linearVelocity.y;
        _hopDirection = direction;
        _hopUntil = Time.time + 1.5f;
        return true;
    }

    /// <summary>
    /// Goals under 5 m away, or a swimming actor, bypass roads. Replanning happens every 4 s, and
    /// sooner when the goal moves over 2 m or the actor comes within 2 m of the road waypoint.
    /// </summary>
    private Vector3 RoadDestination(Vector3 goal)
    {
        if (Resident.Body.IsSwimming() || Vector3.Distance(transform.position, goal) < 5f)
        {
            _roadRoute = false;
            return goal;
        }
        if (Vector3.Distance(_roadGoal, goal) > 2f)
        {
            _roadRoute = false;
            _nextRoadPlan = 0f;
        }
        if (_roadRoute && Vector3.Distance(transform.position, _roadVia) < 2f)
        {
            _roadRoute = false;
            _nextRoadPlan = 0f;
        }
        if (Time.time >= _nextRoadPlan)
        {
            _nextRoadPlan = Time.time + 4f;
            _roadGoal = goal;
            _roadRoute = false;
            Vector3 from = transform.position;
            // With no native path, the goal is used directly and no replan happens for 4 s.
            if (!Pathfinding.instance.GetPath(from, goal, _roadPath,
                m_pathAgentType, true, true, false)) return goal;
            // The native path's cost is the baseline a road detour must beat.
            float bestCost = VillageRoads.Cost(from, _roadPath);
            // Deliberately a one-waypoint planner over checked road candidates,
            // never an exhaustive pathfinding search.
            Vector3 direct = goal - from;
            direct.y = 0f;
            direct.Normalize();
            // Candidates lie at -60° to 60° from the direct bearing, at min(12, 0.6 × distance): a
            // 30 m goal puts them 12 m out, a 10 m goal 6 m out.
            foreach (float angle in new[] { -60f, -30f, 0f, 30f, 60f })
            {
                Vector3 candidate = from + Quaternion.Euler(0f, angle, 0f) * direct *
                    Mathf.Min(12f, Vector3.Distance(from, goal) * .6f);
                if (!Physics.Raycast(candidate + Vector3.up * 6f, Vector3.down,
                    out RaycastHit hit, 12f,
                    LayerMask.GetMask("terrain"))) continue;
                candidate = hit.point;
                // A candidate must be on a road, access-permitted, and have paths both to it and
                // from it to the goal.
                if (!VillageRoads.At(candidate) ||
                    !PrivateArea.CheckAccess(candidate, 0f, false, false) ||
                    !Pathfinding.instance.GetPath(from, candidate, _roadPath,
                        m_pathAgentType, true, true, false) ||
                    !Pathfinding.instance.GetPath(candidate, goal, _roadTail,
                        m_pathAgentType, true, true, false)) continue;
                float cost = VillageRoads.Cost(from, _roadPath) +
                    VillageRoads.Cost(candidate, _roadTail);
                // A detour must beat the best cost by more than 0.25 to be chosen.
                if (cost < bestCost - .25f)
                {
                    bestCost = cost;
                    _roadVia = candidate;
                    _roadRoute = true;
                }
            }
        }
        return _roadRoute ? _roadVia : goal;
    }
}

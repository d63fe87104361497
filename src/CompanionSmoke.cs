/*
 * Runs an in-game integration test as a coroutine and writes PASS lines and measurements to a
 * report file in the game root. It picks the first companion that can fight and checks, in order,
 * that the panel blocks input, that following drives movement animation, that a spawned enemy and
 * the companion damage each other, that a wounded companion retreats, and that injuries heal. A
 * failed Require throws and ends the coroutine. The finally block despawns the enemy, restores
 * order, combat mode, health, positions and player modes, then persists.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class CompanionSmoke {
    private static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "dynasties-companion-test.txt");
    internal static IEnumerator Run() {
        File.WriteAllText(Report, "Companion integration test started.\n");
        var plugin = DynastyPlugin.Instance;
        // First throws, ending the test at once, if no companion can fight.
        var actor = plugin.Actors.Values.First(a => a.CanFight);
        var person = actor.Person!;
        var player = Player.m_localPlayer;
        var originalPosition = player.transform.position;
        var originalOrder = person.Order; var originalMode = person.CombatMode;
        var originalHome = plugin.Home; var originalHealth = actor.Body!.GetHealth();
        Character? enemy = null;
        try {
            plugin.Panel = true;
            var controller = player.GetComponent<PlayerController>();
            var takeInput = AccessTools.Method(typeof(PlayerController), "TakeInput");
            // TakeInput is called through reflection with both argument values, and both calls
            // must return false while the panel is open.
            Require(!(bool)takeInput.Invoke(controller, [false]) && !(bool)takeInput.Invoke(controller, [true]), "Panel did not block controller input.");
            Require(!player.StartAttack(null, false), "Panel allowed a player attack.");
            plugin.Say("You need one raspberry to give this gift.");
            yield return new WaitForSeconds(2);
            ScreenCapture.CaptureScreenshot(Path.Combine(BepInEx.Paths.GameRootPath, "dynasties-feedback.png"));
            yield return new WaitForSeconds(1);
            plugin.Panel = false;
            // Input must still be blocked just after the panel closes, so the closing click does
            // not reach the game, and must clear within half a second.
            Require(plugin.InputBlocked, "Closing click was not blocked.");
            yield return new WaitForSeconds(.5f);
            Require(!plugin.InputBlocked, "Input stayed blocked after releasing the panel.");
            Pass("Panel blocks attack/look input and closing-click leakage.");

            // The companion starts at an offset from home and the player 13 units beyond it, so a
            // follower has to run. God and ghost modes keep the player out of the fight.
            var near = Ground(originalHome + new Vector3(18, 0, 18));
            var far = Ground(near + new Vector3(0, 0, 13));
            Warp(actor.Body, near);
            Warp(player, far);
            player.SetGodMode(true); player.SetGhostMode(true);
            person.RecoverySeconds = 0; actor.Body.SetHealth(actor.Body.GetMaxHealth());
            person.Order = "Follow"; person.CombatMode = "Defend"; actor.Brain.ClearTarget();
            var animator = actor.GetComponentInChildren<Animator>();
            var began = actor.transform.position;
            float maxSpeed = 0, maxAnimation = 0;
            var foot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            var firstFoot = actor.transform.InverseTransformPoint(foot.position);
            float footTravel = 0;
            // Takes 100 samples at 0.1 s intervals, about 10 s. It records peak body speed, peak
            // forward_speed and the furthest the left foot moves in the actor's local space.
            for (int i = 0; i < 100; i++) {
                footTravel = Mathf.Max(footTravel, Vector3.Distance(firstFoot, actor.transform.InverseTransformPoint(foot.position)));
                maxSpeed = Mathf.Max(maxSpeed, actor.Body.GetVelocity().magnitude);
                maxAnimation = Mathf.Max(maxAnimation, Mathf.Abs(animator.GetFloat("forward_speed")));
                yield return new WaitForSeconds(.1f);
            }
            File.AppendAllText(Report, "Movement: distance=" + Vector3.Distance(began, actor.transform.position) + ", peak speed=" + maxSpeed +
                ", animation forward_speed=" + maxAnimation + ", foot movement=" + footTravel + ", enabled=" + animator.enabled + "\n");
            Require(Vector3.Distance(began, actor.transform.position) > 3 && maxSpeed > 4, "Follower did not run to catch up.");
            Require(animator.enabled && maxAnimation > 1 && footTravel > .08f, "Native movement animation did not run.");
            Pass("Follower runs with native velocity-driven animation.");

            var point = Ground(actor.transform.position + new Vector3(0, 0, 3));
            enemy = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), point, Quaternion.identity).GetComponent<Character>();
            enemy.SetMaxHealth(250); enemy.SetHealth(250);
            var ai = enemy.GetComponent<MonsterAI>();
            // SetTarget is private, so it is invoked through reflection to aim the monster at the
            // companion.
            AccessTools.Method(typeof(MonsterAI), "SetTarget").Invoke(ai, [actor.Body]);
            ai.Alert();
            Require(BaseAI.IsEnemy(enemy, actor.Body), "Monster does not recognise companion as a target.");
            person.Order = "Stay";
            float enemyHealth = enemy.GetHealth(), companionHealth = actor.Body.GetHealth();
            bool attacked = false, targeted = false;
            // Up to 240 ticks, about 24 s. The loop ends early once both sides have lost health,
            // or when the enemy is gone or dead.
            for (int i = 0; i < 240 && enemy && !enemy.IsDead(); i++) {
                attacked |= actor.Body.InAttack(); targeted |= ai.GetTargetCreature() == actor.Body;
                if (enemy.GetHealth() < enemyHealth && actor.Body.GetHealth() < companionHealth) break;
                yield return new WaitForSeconds(.1f);
            }
            File.AppendAllText(Report, "Combat: attacked=" + attacked + ", targeted=" + targeted + ", enemy health=" +
                (enemy ? enemy.GetHealth() : 0f) + ", companion health=" + actor.Body.GetHealth() + ", activity=" + actor.Activity + "\n");
            // An enemy that no longer exists counts as damaged.
            Require(targeted && attacked && (!enemy || enemy.GetHealth() < enemyHealth), "Native companion combat did not damage the enemy.");
            Require(actor.Body.GetHealth() < companionHealth, "Monster did not damage its companion target.");
            Pass("Monster targets and damages companion; companion auto-defends and damages monster.");

            // Remove the opportunity to re-fight after measuring retreat away from danger.
            if (enemy) { ai.enabled = false; enemy!.SetMoveDir(Vector3.zero); }
            yield return new WaitForSeconds(2f);
            // Health is set to 25, then about 7 s of movement and activity are checked for a
            // retreat.
            actor.Body.SetHealth(25);
            var fleeStart = actor.transform.position;
            for (int i = 0; i < 70; i++) yield return new WaitForSeconds(.1f);
            File.AppendAllText(Report, "Retreat: activity=" + actor.Activity + ", distance=" + Vector3.Distance(fleeStart, actor.transform.position) +
                ", health=" + actor.Body.GetHealth() + "\n");
            Require(actor.Activity.Contains("retreat") || actor.Activity.Contains("safety"), "Wounded companion did not enter retreat.");
            Require(Vector3.Distance(fleeStart, actor.transform.position) > 2, "Wounded companion did not move away.");
            Pass("Low-health companion retreats.");

            actor.Brain.ClearTarget();
            if (enemy) { ZNetScene.instance.Destroy(enemy.gameObject); enemy = null; }
            float injured = actor.Body.GetHealth();
            yield return new WaitForSeconds(5f);
            // Heal progress is measured from the health after the retreat, over five seconds with
            // no enemy.
            Require(person.Alive && actor.Body.GetHealth() > injured, "Surviving injuries did not heal.");
            Pass("Nonlethal injuries heal naturally.");

            Debug.Log("DYNASTIES_COMPANION_PASSED");
        }
        finally {
            if (enemy && ZNetScene.instance) ZNetScene.instance.Destroy(enemy.gameObject);
            person.RecoverySeconds = 0; person.Order = originalOrder; person.CombatMode = originalMode;
            // HealthFraction is synced to the restored health before persisting.
            actor.Brain.ClearTarget(); actor.Body!.SetHealth(originalHealth); person.HealthFraction = actor.Body.GetHealthPercentage();
            actor.WarpHome(); Warp(player, originalPosition); player.SetGhostMode(false); player.SetGodMode(false);
            plugin.Persist();
        }
    }
    /// <summary>
    /// Casts down from 40 units above the point, with a range of 100, against terrain only. The hit
    /// is lifted by 0.1, and the method throws if there is no terrain.
    /// </summary>
    private static Vector3 Ground(Vector3 point) {
        if (!Physics.Raycast(point + Vector3.up * 40, Vector3.down, out var hit, 100, LayerMask.GetMask("terrain")))
            throw new Exception("No terrain for companion test.");
        return hit.point + Vector3.up * .1f;
    }
    /// <summary>
    /// Sets both the transform and the rigidbody position and zeroes the velocity, so the physics
    /// step neither moves the body back nor carries its old momentum.
    /// </summary>
    private static void Warp(Character body, Vector3 point) {
        body.transform.position = point;
        var rigidbody = body.GetComponent<Rigidbody>(); rigidbody.position = point; rigidbody.linearVelocity = Vector3.zero;
    }
    private static void Require(bool result, string failure) { if (!result) throw new Exception(failure); }
    private static void Pass(string result) { File.AppendAllText(Report, "PASS " + result + "\n"); Debug.Log("DYNASTIES_COMPANION: " + result); }
}

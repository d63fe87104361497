/*
 * Tests crowd spacing and fire avoidance for family NPCs, and only when
 * RemovedContentMigration.IsolatedTest is set. Run builds a temporary floor 80 units above the
 * player and spawns two fixture people with actors. It then checks body collision ignoring,
 * pushing between overlapping bodies, sidestepping a resident ahead, and hazard detection around a
 * real campfire, covering refuelling, cached detours, the velocity guard and extinguishing. Every
 * Check writes a PASS/FAIL line to a report in the game root and throws on failure. The finally
 * block removes the fixtures and restores the player's position, controller and god/ghost modes
 * before clearing SceneIndex. CrowdSpacingRules holds static geometry in the horizontal plane: a
 * circle sweep, a fire lookahead distance, a height overlap, and box containment and sweep tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    internal static class CrowdSafetyValidation
    {
        /// <summary>
        /// Computed on every access, so it always points at the current game root folder.
        /// </summary>
        static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "crowd-safety-validation.txt");
        static void Check(bool ok, string text)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
            if (!ok) throw new InvalidOperationException(text);
        }
        /// <summary>
        /// Zeroes the move direction and writes both the transform and the Rigidbody position. It
        /// then clears linear and angular velocity and syncs transforms, so the body starts the
        /// next physics step at rest at the target.
        /// </summary>
        static void Place(Character body, Vector3 at)
        {
            body.SetMoveDir(Vector3.zero);
            var body2D = body.GetComponent<Rigidbody>();
            body.transform.position = at;
            body2D.position = at;
            body2D.linearVelocity = body2D.angularVelocity = Vector3.zero;
            Physics.SyncTransforms();
        }
        internal static IEnumerator Run()
        {
            // Outside isolated tests the coroutine ends without writing a report.
            if (!RemovedContentMigration.IsolatedTest)
            {
                yield break; // No home/terrain work in ordinary gameplay.
            }
            File.WriteAllText(Report,
                "Temporary contact arena: actual Character bodies, native fire; no home/terrain-path proof.\n");
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            var player = Player.m_localPlayer;
            Vector3 previous = player.transform.position;
            // These values, the previous position and the controller state are restored in the
            // finally block.
            bool god = player.InGodMode(), ghost = player.InGhostMode();
            var controller = player.GetComponent<PlayerController>();
            bool controllerEnabled = controller.enabled;
            // The floor box is 1 unit tall and centred 0.5 below origin, so its top surface lies
            // exactly at origin.y.
            Vector3 origin = previous + Vector3.up * 80f;
            var people = new List<Person>();
            var actors = new List<FamilyActor>();
            GameObject floor = null, fireObject = null;
            try
            {
                player.SetGodMode(true);
                player.SetGhostMode(false);
                controller.enabled = false;
                plugin.Panel = false;
                InventoryGui.instance.Hide();
                floor = new GameObject("Isolated crowd contact platform");
                floor.layer = LayerMask.NameToLayer("piece");
                floor.transform.position = origin - Vector3.up * .5f;
                var surface = floor.AddComponent<BoxCollider>();
                surface.size = new Vector3(24f, 1f, 24f);
                Place(player, origin + Vector3.back * 5f + Vector3.up * .1f);

                // Spawns two fixtures 0.1 above the floor, one at origin and one 3 units to its
                // right. They are set to Stay, do not work and are already fed through tomorrow.
                for (int i = 0; i < 2; i++)
                {
                    Vector3 spawn = origin + Vector3.right * i * 3f + Vector3.up * .1f;
                    var person = new Person { Name = "Crowd contact fixture " + i, Age = 24,
                        Affection = 50, Order = "Stay", Works = false, LastMealDay = plugin.WorldDays + 1,
                        X = spawn.x, Y = spawn.y, Z = spawn.z };
                    // Each fixture is also tracked in the local lists, which are the only source
                    // the finally block uses for removal.
                    family.People.Add(person); people.Add(person);
                    var actor = FamilyActor.Create(person, plugin);
                    plugin.Actors.Add(person.Id, actor); actors.Add(actor);
                    actor.enabled = false;
                    actor.Brain.enabled = false;
                    // Keep native contact detection and immunity while removing live movement authority.
                    actor.Body.enabled = true; actor.ApplyGear();
                }
                yield return new WaitForSeconds(1f);
                var left = actors[0]; var right = actors[1];
                var leftBody = left.GetComponent<CapsuleCollider>();
                var rightBody = right.GetComponent<CapsuleCollider>();
                var playerBody = player.GetComponent<CapsuleCollider>();
                // After PreventBodyPushing, all three capsule pairs must ignore each other.
                // Collision with the floor and the colliders themselves must stay enabled.
                left.PreventBodyPushing(.02f); right.PreventBodyPushing(.02f);
                Check(Physics.GetIgnoreCollision(leftBody, rightBody) && Physics.GetIgnoreCollision(leftBody, playerBody) &&
                      Physics.GetIgnoreCollision(rightBody, playerBody), "NPC/NPC and NPC/player body pairs cannot transfer contact force");
                Check(!Physics.GetIgnoreCollision(leftBody, surface) && leftBody.enabled && rightBody.enabled && playerBody.enabled,
                    "World collisions and live body colliders remain enabled");
                // Native Character.FixedUpdate/Rigidbody motion produces and resolves an actual overlap.
                Place(player, origin + Vector3.up * .05f);
                // Places the player at origin and the NPCs 0.15 to either side, so all three
                // capsules start overlapping.
                Place(left.Body, origin + Vector3.right * .15f + Vector3.up * .05f);
                Place(right.Body, origin + Vector3.left * .15f + Vector3.up * .05f);
                Vector3 playerAt = player.transform.position, leftAt = left.transform.position, rightAt = right.transform.position;
                // After 1.5 seconds of physics, each body must have moved less than 0.15
                // horizontally; Distance ignores height.
                yield return new WaitForSeconds(1.5f);
                Check(Distance(playerAt, player.transform.position) < .15f && Distance(leftAt, left.transform.position) < .15f &&
                      Distance(rightAt, right.transform.position) < .15f, "Overlapping dynamic NPC/player capsules do not shove one another during native physics");

                // Steering selects a sideways step instead of walking forward into the person ahead.
                Place(player, origin + Vector3.back * 5f + Vector3.up * .05f);
                // The right NPC stands 1.4 ahead of the left one. Steering toward it must return a
                // direction with z at most 0.01, meaning no forward component.
                Place(right.Body, origin + Vector3.forward * 1.4f + Vector3.up * .05f);
                Place(left.Body, origin + Vector3.up * .05f);
                yield return new WaitForSeconds(.5f);
                Check(left.Body.IsOnGround(), "Native resident is grounded before steering checks");
                var crowdDirection = left.RespectPersonalSpace(Vector3.forward);
                Check(crowdDirection.z <= .01f, "An NPC yields instead of continuing into the resident ahead");

                // Moves the second NPC 7 units aside so it does not affect the fire checks.
                Place(right.Body, origin + Vector3.right * 7f + Vector3.up * .05f);
                // A campfire 5 units ahead, with the cover check off, infinite fuel, its WearNTear
                // disabled and fuel set to 3. After three seconds it must show an active Burning
                // EffectArea.
                var firePrefab = NativeFixture.Require<GameObject>(ZNetScene.instance.GetPrefab("fire_pit"), "native campfire prefab");
                fireObject = UnityEngine.Object.Instantiate(firePrefab,
                    origin + Vector3.forward * 5f, Quaternion.identity);
                var fire = fireObject.GetComponent<Fireplace>();
                fire.m_disableCoverCheck = true;
                fire.m_infiniteFuel = true;
                var fireStructure = fireObject.GetComponent<WearNTear>();
                if (fireStructure) fireStructure.enabled = false;
                var view = fireObject.GetComponent<ZNetView>();
                view.GetZDO().Set(ZDOVars.s_fuel, 3f);
                yield return new WaitForSeconds(3f);
                EffectArea burning = fireObject.GetComponentsInChildren<EffectArea>(true)
                    .FirstOrDefault(e => (e.m_type & EffectArea.Type.Burning) != 0 && e.isActiveAndEnabled);
                Check(fire.IsBurning() && burning, "Real fueled campfire enables a native burning trigger");

                var bounds = burning.GetComponent<Collider>().bounds;
                // Starts the body east of the burning trigger's collider bounds, past the edge by
                // the clamped radius plus 0.55. For a radius of 0.4 the start is 0.95 past the
                // edge, so a 2-unit step left must register as a hazard.
                float radius = Mathf.Clamp(left.Body.GetRadius(), .25f, .65f);
                var near = new Vector3(bounds.max.x + radius + .55f, origin.y + .05f, bounds.center.z);
                Place(left.Body, near);
                yield return new WaitForSeconds(.5f);
                Check(left.BurningStep(Vector3.left, 2f), "Swept body movement detects the lit campfire before entering it");
                var firelessDirection = left.RespectPersonalSpace(Vector3.left);
                Check(!left.BurningStep(firelessDirection, 1f), "Ordinary movement never chooses a step into the lit fire");
                // Places the body 2 units east of the fire's centre. With speed 0, FireLookahead
                // gives its 0.5 minimum, and that short step left must not touch the trigger.
                Vector3 safe = new Vector3(fire.transform.position.x + 2f, origin.y + .05f,
                    fire.transform.position.z);
                Place(left.Body, safe);
                yield return new WaitForSeconds(.5f);
                Check(Vector3.Distance(left.transform.position, fire.transform.position) <= 2.1f &&
                      !left.BurningStep(Vector3.left, CrowdSpacingRules.FireLookahead(0f, .02f)),
                    "A safe stand-off exists inside normal hearth-service reach");
                // Native stationary lookahead must not make every hearth approach select an arbitrary detour.
                firelessDirection = left.RespectPersonalSpace(Vector3.left);
                // The x below -0.9 shows that steering keeps the heading almost straight toward
                // the hearth instead of detouring.
                Check(firelessDirection.x < -.9f, "Fire steering permits a safe approach to ordinary hearth-service reach");
                // Records the fuel and pack Wood, adds one Wood and refuels. Half a second later
                // the Wood count must be back to its prior value and the fuel must have risen by
                // more than 0.9.
                float fuelBefore = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                int woodBefore = VillageRequestRuntime.Count(left.Pack.GetInventory(), "Wood");
                var wood = NativeFixture.Require<ItemDrop.ItemData>(FamilyGear.Build(new PackItem
                {
                    Prefab = "Wood", Stack = 1,
                }), "declared one-Wood refuelling fixture grant");
                Check(left.Pack.GetInventory().AddItem(wood), "One actual Wood fits in the service worker's pack");
                Check(FamilyHome.Refuel(left, fire), "Native household refuelling can consume supplied fuel from the safe stand-off");
                yield return new WaitForSeconds(.5f);
                Check(VillageRequestRuntime.Count(left.Pack.GetInventory(), "Wood") == woodBefore &&
                      view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > fuelBefore + .9f,
                    "Exactly one Wood becomes native fire fuel");
                // Puts the body back beside the trigger and places the other resident 1.3 ahead,
                // so steering has to consider a sidestep.
                Place(left.Body, near);
                yield return new WaitForSeconds(.5f);
                Place(right.Body, left.transform.position + Vector3.forward * 1.3f);
                yield return new WaitForSeconds(.4f);
                // A remembered detour may never bypass the current native hazard recheck.
                AccessTools.Field(typeof(FamilyActor), "_crowdStep").SetValue(left, Vector3.left);
                AccessTools.Field(typeof(FamilyActor), "_nextCrowdStep").SetValue(left, Time.time + 5f);
                var yielded = left.RespectPersonalSpace(Vector3.forward);
                Check(!left.BurningStep(yielded, 1f), "Cached avoidance step is rechecked against live fire hazards");
                // Native velocity guard also wipes horizontal knockback/coast; assert on the actual Rigidbody.
                var body2D = left.GetComponent<Rigidbody>();
                // Sets velocity to (-8, -0.3, 0). After PreventBodyPushing, x must be near 0 while
                // y stays -0.3 within 0.01; the failure text records velocity, knockback and
                // hazard state.
                body2D.linearVelocity = Vector3.left * 8f + Vector3.down * .3f;
                left.PreventBodyPushing(.02f);
                Check(Mathf.Abs(body2D.linearVelocity.x) < .01f && Mathf.Abs(body2D.linearVelocity.y + .3f) < .01f,
                    "Native velocity guard stops coasting toward flames without cancelling gravity: velocity=" +
                    body2D.linearVelocity + ", knockedBack=" + left.Body.IsKnockedBack() +
                    ", hazard=" + left.BurningStep(Vector3.left, .5f));

                // Fuel exhaustion uses Valheim's own actual-burning state, not a local guess.
                fire.m_infiniteFuel = false;
                // Clears the fuel and polls every 0.25 seconds for up to 10 seconds of unscaled
                // real time until the fire and its trigger are both off.
                view.GetZDO().Set(ZDOVars.s_fuel, 0f);
                float extinguishDeadline = Time.realtimeSinceStartup + 10f;
                while ((fire.IsBurning() || burning.isActiveAndEnabled) &&
                       Time.realtimeSinceStartup < extinguishDeadline)
                    yield return new WaitForSeconds(.25f);
                Check(!fire.IsBurning() && !burning.isActiveAndEnabled,
                    "Fixture fire actually extinguishes and disables its burning trigger");
                Check(!fire.IsBurning() && !left.BurningStep(Vector3.left, 2f),
                    "Unlit campfire no longer contributes an active burning hazard");
                File.AppendAllText(Report, "CROWD_SAFETY_NATIVE_PASSED\n");
            }
            finally
            {
                // Cleanup runs on success or failure. Each spawned actor is unregistered and
                // destroyed through ZNetScene and its person is dropped from the family; the
                // network fire is destroyed the same way, and the local floor with Object.Destroy.
                foreach (var actor in actors)
                    if (actor) { plugin.Actors.Remove(actor.Person.Id); ZNetScene.instance.Destroy(actor.gameObject); }
                foreach (var person in people) family.People.Remove(person);
                if (fireObject) ZNetScene.instance.Destroy(fireObject);
                if (floor) UnityEngine.Object.Destroy(floor);
                Place(player, previous);
                controller.enabled = controllerEnabled;
                player.SetGodMode(god); player.SetGhostMode(ghost);
                SceneIndex.Clear();
            }
        }
        /// <summary>
        /// Horizontal distance only; for example (0,0,0) to (3,5,4) gives 5.
        /// </summary>
        internal static float Distance(Vector3 before, Vector3 after) =>
            new Vector2(before.x - after.x, before.z - after.z).magnitude;
    }

    /// <summary>
    /// Pure contact-avoidance mathematics, usable without instantiating
    /// a live FamilyActor/ZNetScene fixture.
    /// </summary>
    internal static class CrowdSpacingRules
    {
        /// <summary>
        /// (x, z) is the obstacle's offset from the mover, and (dx, dz) is the heading. `along`
        /// projects the offset onto the heading. Inside the clearance the move is blocked only when
        /// heading toward the obstacle. Otherwise the nearest point within `step` is tested.
        /// Example: offset (0,2), heading (0,1), clearance 1, step 1.5 gives enter 1.5 and
        /// 4-6+2.25=0.25&lt;1, so it blocks. With step 0.5 the result is 2.25, so it does not
        /// block.
        /// </summary>
        internal static bool Blocks(float x, float z, float dx, float dz,
            float clearance, float step)
        {
            double length = Math.Sqrt(dx * dx + dz * dz);
            // A zero-length heading, or a clearance or step that is not positive, never blocks.
            if (length < .001 || clearance <= 0f || step <= 0f) return false;
            double along = (x * dx + z * dz) / length;
            float lateralSquared = x * x + z * z;
            if (lateralSquared < clearance * clearance) return along > 0;
            double enter = Math.Max(0d, Math.Min(step, along));
            return lateralSquared - 2d * enter * along + enter * enter <
                clearance * clearance;
        }

        /// <summary>
        /// Twice the distance covered in dt, with negative speed or dt treated as 0 and a floor of
        /// 0.5. Speed 5 over 0.02 gives 0.2, which becomes 0.5; speed 20 over 0.1 gives 4.
        /// </summary>
        internal static float FireLookahead(float speed, float dt) =>
            (float)Math.Max(.5, Math.Max(0f, speed) * Math.Max(0f, dt) * 2f);

        /// <summary>
        /// Strict overlap of the vertical spans from feet to feet+height and from bottom to top;
        /// spans that only touch do not overlap.
        /// </summary>
        internal static bool OverlapsHeight(float feet, float height, float bottom,
            float top) => feet + height > bottom && feet < top;

        /// <summary>
        /// Edges count as inside, and a half-extent that is not positive never contains.
        /// </summary>
        internal static bool ContainsHazard(float x, float z, float halfWidth,
            float halfDepth) => halfWidth > 0 && halfDepth > 0 &&
            Math.Abs(x) <= halfWidth && Math.Abs(z) <= halfDepth;

        /// <summary>
        /// Slab test of a ray from the mover against a box centred at the offset (x, z). The
        /// heading is normalised so that the enter and exit values are distances. Example: box at
        /// (2,0) with half-size 0.5, heading (1,0), step 1 gives an x slab of 1.5..2.5, so exit 1
        /// is below enter 1.5 and nothing blocks. With step 2 it blocks.
        /// </summary>
        internal static bool BlocksHazard(float x, float z, float halfWidth,
            float halfDepth, float dx, float dz, float step)
        {
            double length = Math.Sqrt((double)dx * dx + (double)dz * dz);
            if (length < .001 || halfWidth <= 0 || halfDepth <= 0 || step <= 0)
                return false;
            dx = (float)(dx / length); dz = (float)(dz / length);
            // Standing inside a trigger is an active hazard, not a future
            // forward contact.
            if (Math.Abs(x) < halfWidth && Math.Abs(z) < halfDepth) return x * dx + z * dz > 0;
            // The search interval starts as the whole step, from 0 to step, and each axis narrows
            // it.
            double enter = 0, exit = step;
            if (!Clip(x - halfWidth, x + halfWidth, dx, ref enter, ref exit) ||
                !Clip(z - halfDepth, z + halfDepth, dz, ref enter, ref exit)) return false;
            return enter < exit && exit > 0 && enter < step;
        }

        /// <summary>
        /// Narrows [enter, exit] to the span where the ray lies between min and max, swapping the
        /// bounds when the direction is negative. It fails once the interval becomes empty.
        /// </summary>
        static bool Clip(double min, double max, double direction,
            ref double enter, ref double exit)
        {
            // Parallel motion remains permitted beside fire.
            if (Math.Abs(direction) < .00001) return min < 0 && max > 0;
            double a = min / direction, b = max / direction;
            if (a > b) { double s = a; a = b; b = s; }
            enter = Math.Max(enter, a); exit = Math.Min(exit, b);
            return enter <= exit;
        }
    }
}

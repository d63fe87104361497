/*
 * Drives an in-game check of follower landing and catch-up against real world geometry, appending
 * a PASS or FAIL line per check to a report file in the game root. It runs only when
 * RemovedContentMigration.IsolatedTest is set. It freezes the player and existing residents,
 * searches for a flat dry clearing, then creates one resident ordered to Follow. It walls off
 * landing candidates with stacked woodwall pieces and checks catch-up, refusal and respawn. Every
 * resident, wall and player change is undone in Cleanup before the application quits, whether the
 * checks pass or throw.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class FollowerArrivalValidation
{
    private static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "follower-arrival-validation.txt");

    /// <summary>
    /// Each result is appended to the report, and a failure also throws, so the first failing check
    /// ends the run and control goes straight to the finally block.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok) throw new System.InvalidOperationException(text);
    }

    internal static IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest) yield break;

        // Overwrites any earlier report, so each run starts a fresh file.
        File.WriteAllText(Report, "Native follower landing: actual consent, supplied wall stacks and synthetic loaded/unloaded distance; no travel/boat/controller coverage\n");
        DynastyPlugin dynasty = DynastyPlugin.Instance;
        FamilyState family = dynasty.Family;
        Player player = Player.m_localPlayer;
        // God and ghost mode, zero pickup range and closed panels keep the player and UI out of
        // the scene changes that follow.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0f;
        dynasty.Panel = false;
        InventoryGui.instance.Hide();
        // Disables every existing resident's scripts and makes its body kinematic, so only the
        // fixture resident moves during the run.
        foreach (FamilyActor actor in dynasty.Actors.Values)
        {
            actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true;
        }

        // Saved so Cleanup can put the player back where the run began.
        Vector3 playerStart = player.transform.position;
        Quaternion playerRotation = player.transform.rotation;
        Person oldSelection = dynasty.Selected;
        List<GameObject> walls = new();
        Person person = null;
        FamilyActor helper = null;
        int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");

        // The four points checked here, all relative to the player's current facing: 2 m behind, 2
        // m behind shifted 1.5 m right, the same shifted 1.5 m left, and 0.5 m behind.
        Vector3[] Landing() => new[]
        {
            player.transform.position - player.transform.forward * 2f,
            player.transform.position - player.transform.forward * 2f + player.transform.right * 1.5f,
            player.transform.position - player.transform.forward * 2f - player.transform.right * 1.5f,
            player.transform.position - player.transform.forward * 0.5f
        };
        // Every wall goes into walls so Clear and Cleanup can remove it; the pieces sit at ground
        // +1 m and +3 m.
        void Wall(Vector3 target)
        {
            // Two stacked native walls over the landing; no synthetic collider is used.
            Check(CottagePlot.Ground(target, out float terrain), "Native wall fixture has inspected ground");
            for (int level = 0; level < 2; level++)
            {
                GameObject wall = Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), new Vector3(target.x, terrain + 1f + level * 2, target.z), player.transform.rotation);
                wall.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                var wear = wall.GetComponent<WearNTear>();
                if (wear) wear.enabled = false;
                walls.Add(wall);
            }
            // Syncs transforms so raycasts and capsule checks in the same frame already see the
            // new walls.
            Physics.SyncTransforms();
        }
        // The offset is taken from the player's current position, so each call places the helper
        // 100 m along world +X from wherever the player stands; transform and rigidbody are set
        // together so the two positions agree.
        void MoveFollowerToBlocked()
        {
            // Move the follower a hundred metres away so it has to catch up.
            Vector3 blocked = player.transform.position + Vector3.right * 100f;
            helper.transform.position = blocked;
            helper.GetComponent<Rigidbody>().position = blocked;
            helper.CaptureState();
            Physics.SyncTransforms();
        }
        // Empties the list after destroying, so Cleanup finds nothing left to destroy.
        void Clear()
        {
            foreach (GameObject wall in walls) if (wall) ZNetScene.instance.Destroy(wall);
            walls.Clear();
        }

        try
        {
            // Step 1: a native dry, flat clearing that admits all four candidate landings.
            Vector3? clearLanding = null;
            // Scans an 81-point grid from -24 to +24 m in 6 m steps around the start and stops at
            // the first match; the first candidate tried is playerStart + (-24, 0, -24).
            for (int x = -24; x <= 24 && !clearLanding.HasValue; x += 6)
                for (int z = -24; z <= 24 && !clearLanding.HasValue; z += 6)
                {
                    Vector3 candidate = playerStart + new Vector3(x, 0, z);
                    // Skips points with no ground or with ground less than 1 m above water level.
                    if (!CottagePlot.Ground(candidate, out float ground) || ground < ZoneSystem.instance.m_waterLevel + 1f) continue;
                    candidate.y = ground + 0.1f;
                    player.transform.position = candidate;
                    // Identity rotation makes the player's forward world +Z, so Landing yields
                    // fixed world offsets; after a match the player stays on that candidate.
                    player.transform.rotation = Quaternion.identity;
                    player.GetComponent<Rigidbody>().position = candidate;
                    Physics.SyncTransforms();
                    // Each landing needs all of these: a downward ray from 3 m up that hits within
                    // 6 m; a surface normal with y above 0.9, which is under about 26 degrees of
                    // slope; a hit within 0.5 m of the candidate's height; build access; and a
                    // 0.35 m capsule from 0.4 to 1.8 m above the hit that overlaps nothing.
                    if (Landing().All(target =>
                        Physics.Raycast(target + Vector3.up * 3f, Vector3.down, out RaycastHit h, 6f, mask, QueryTriggerInteraction.Ignore) &&
                        h.normal.y > 0.9f && System.Math.Abs(h.point.y - candidate.y) < 0.5f &&
                        PrivateArea.CheckAccess(h.point, 0f, false, false) &&
                        !Physics.CheckCapsule(h.point + Vector3.up * 0.4f, h.point + Vector3.up * 1.8f, 0.35f, mask, QueryTriggerInteraction.Ignore)
                    )) clearLanding = candidate;
                }
            Check(clearLanding.HasValue, "Loaded native dry flat clearing admits all four actual candidate landings");
            yield return new WaitForSecondsRealtime(1f);
            Physics.SyncTransforms();
            // An empty failure string is required along with success; found becomes the preferred
            // landing that gets walled later.
            Check(FollowerArrival.TryFind(player, out Vector3 found, out string failure) && failure == "", "Actual native helper finds an unobstructed dry landing");

            // Step 2: build one resident that accepts Follow, then wall off the
            // preferred landing.
            Vector3 start = player.transform.position + player.transform.forward * 2f;
            // Affection 80 clears the default consent minimum of 20, and Order starts as Home so
            // the Follow request is a real change.
            person = new Person
            {
                Name = "Follower landing fixture",
                Age = 24,
                Affection = 80,
                ParentA = family.ActiveId,
                Works = false,
                Order = "Home",
                X = start.x,
                Y = start.y,
                Z = start.z,
                LastMealDay = dynasty.WorldDays + 10
            };
            // Registering the person in both the family and the actor map lets RefreshActors and
            // Cleanup find it.
            family.People.Add(person);
            helper = FamilyActor.Create(person, dynasty);
            dynasty.Actors.Add(person.Id, helper);
            helper.enabled = false;
            helper.Brain.enabled = false;
            helper.Body.SetHealth(helper.Body.GetMaxHealth());
            helper.GetComponent<Rigidbody>().isKinematic = true;
            // Sets the private _fleeing field on the brain through reflection, so the resident
            // does not start out fleeing.
            AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(helper.Brain, false);
            dynasty.Select(person);
            // The order must both be accepted and be stored on the person.
            Check(dynasty.SetOrder("Follow") && person.Order == "Follow", "Fixture resident actually accepts Follow through current live consent checks");
            Wall(found);
            yield return null;

            // Step 3: the loaded follower catches up at the clear alternative;
            // walling off every other landing then leaves no candidate at all.
            Physics.SyncTransforms();
            // With found walled, a different landing more than 0.5 m away must be chosen.
            Check(FollowerArrival.TryFind(player, out Vector3 alternative, out _) && Vector3.Distance(alternative, found) > 0.5f, "Supplied native wall blocks preferred landing and the helper selects a real clear alternative");
            MoveFollowerToBlocked();
            Check(helper.TryFollowerCatchUp() && Vector3.Distance(helper.transform.position, alternative) < 0.2f, "Loaded accepted follower catches up at the inspected alternative instead of inside the wall");
            // Walls every candidate more than 0.4 m from found horizontally; found is already
            // walled, so all four become blocked.
            foreach (Vector3 earlier in Landing().Where(t => Vector3.Distance(new Vector2(t.x, t.z), new Vector2(found.x, found.z)) > 0.4f)) Wall(earlier);
            yield return null;
            Physics.SyncTransforms();
            Check(!FollowerArrival.TryFind(player, out Vector3 afterMove, out string blockedMessage) && blockedMessage.Contains("clear, dry"), "Four blocked native landings produce an actionable refusal");
            MoveFollowerToBlocked();
            // Catch-up refusal is checked by position: the helper may move less than 0.01 m.
            Vector3 unchanged = helper.transform.position;
            Check(!helper.TryFollowerCatchUp() && Vector3.Distance(helper.transform.position, unchanged) < 0.01f, "Loaded follower remains in place when all native landing candidates are blocked");

            // Step 4: unloaded clear and blocked spawn decisions use the same saved
            // destination.  Remove the actual object, not an in-memory shortcut.
            helper.Despawn();
            // Both the scene object and its map entry are removed, so only RefreshActors could
            // bring the resident back.
            dynasty.Actors.Remove(person.Id);
            helper = null;
            yield return null;
            dynasty.RefreshActors();
            // The person's saved coordinates must equal the blocked spot from which catch-up was
            // refused.
            Check(!dynasty.Actors.ContainsKey(person.Id) && new Vector3(person.X, person.Y, person.Z) == unchanged, "Unloaded follower is not respawned into blocked geometry and keeps its saved position");

            // Removing every wall clears the landings, so the same saved person should now
            // respawn.
            Clear();
            yield return null;
            Physics.SyncTransforms();
            dynasty.RefreshActors();
            Check(dynasty.Actors.TryGetValue(person.Id, out helper) && helper, "A newly clear landing allows the same saved follower to respawn");
            helper = NativeFixture.Require(helper, "respawned accepted follower");
            helper.enabled = false;
            helper.Brain.enabled = false;
            helper.GetComponent<Rigidbody>().isKinematic = true;
            // The respawn counts only if it lands within 5 m of the player.
            Check(Vector3.Distance(helper.transform.position, player.transform.position) < 5f, "Respawn lands beside the player on real inspected ground");

            // Switching the order back to Home checks that catch-up and respawn both refuse a
            // resident that is not following.
            person.Order = "Home";
            MoveFollowerToBlocked();
            Check(!helper.TryFollowerCatchUp(), "A non-follower cannot use loaded catch-up");
            helper.Despawn();
            dynasty.Actors.Remove(person.Id);
            helper = null;
            yield return null;
            dynasty.RefreshActors();
            Check(!dynasty.Actors.ContainsKey(person.Id), "A distant non-follower is not summoned by respawn handling");

            // Written only when every check above has passed.
            File.AppendAllText(Report, "FOLLOWER_ARRIVAL_NATIVE_PASSED\n");
        }
        finally
        {
            // Cleanup and quit run even when a check throws, so the fixture resident and walls never
            // stay in the saved world.
            Cleanup();
            Application.Quit();
        }

        // Destroyed walls read as false and are skipped, so this is safe after Clear or after a
        // partial run; Persist runs last so the saved world no longer holds the resident.
        void Cleanup()
        {
            foreach (GameObject wall in walls) if (wall) ZNetScene.instance.Destroy(wall);
            if (person != null)
            {
                if (dynasty.Actors.TryGetValue(person.Id, out FamilyActor saved) && saved) saved.Despawn();
                dynasty.Actors.Remove(person.Id);
                family.People.Remove(person);
            }
            player.transform.position = playerStart;
            player.transform.rotation = playerRotation;
            player.GetComponent<Rigidbody>().position = playerStart;
            if (oldSelection != null) dynasty.Select(oldSelection);
            dynasty.Persist();
        }
    }
}

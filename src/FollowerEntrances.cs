using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class FollowerEntrances
{
    // Wait up to sixty seconds for the host's teleport to finish, then bring
    // the recorded followers beside the landing.
    private static IEnumerator Arrive(Player player, Vector3 destination, string[] party)
    {
        float until = Time.time + 60f;
        while (player && (player.IsTeleporting() && Time.time < until)) yield return null;
        // Ends if the player has gone, is still teleporting, or landed more than 5 m from the
        // expected point.
        if (!player || player.IsTeleporting() || Vector3.Distance(player.transform.position, destination) > 5f)
            yield break;
        DynastyPlugin dynasty = DynastyPlugin.Instance;
        if (!dynasty.CanPlay || dynasty.Family == null) yield break;

        // The index sets each follower's distance ahead: 1.2 m plus 0.55 m per place in the party.
        for (int i = 0; i < party.Length; i++)
        {
            Person person = dynasty.Family.Residents.FirstOrDefault(p => p.Id == party[i]);
            // Anyone who died, stopped following or left on an ore expedition during the teleport
            // is skipped.
            if (person == null || !person.Alive || person.Order != "Follow" || person.ExpeditionOre != "")
                continue;

            dynasty.Actors.TryGetValue(party[i], out FamilyActor actor);
            if (actor && !actor.LocalAuthority) continue; // another peer owns this resident
            // Place this companion in front of the finished host landing on real
            // terrain/collision; the per-follower offset keeps a group from stacking.
            Vector3 companion = player.transform.position + player.transform.forward * (1.2f + i * 0.55f);
            // Falls back to the player's position when no ground lies within 4 m below a point 2 m
            // up.
            if (!Physics.Raycast(companion + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
                companion = player.transform.position;
            else
            {
                // Do not stand a resident inside a door, wall or ledge; fall back
                // to the host's own position.
                companion = hit.point + Vector3.up * 0.1f;
                // Terrain is left out of the capsule check, so a sloped landing is not refused;
                // only pieces and solids block it.
                if (Physics.CheckCapsule(companion + Vector3.up * 0.45f, companion + Vector3.up * 1.4f,
                    0.35f, LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
                    companion = player.transform.position;
            }
            if (!actor)
            {
                // Not loaded: store the landing so the resident spawns there.
                person.X = companion.x; person.Y = companion.y; person.Z = companion.z;
            }
            else
            {
                // Loaded: move the resident and reset its movement state.
                actor.WakeFromBed();
                actor.Brain.ClearTarget();
                actor.ResetTravel();
                actor.EndGathering();
                actor.transform.SetPositionAndRotation(companion, player.transform.rotation);
                Rigidbody body = actor.GetComponent<Rigidbody>();
                if (body) { body.position = companion; body.linearVelocity = Vector3.zero; }
                // Resets the recorded fall start to the new height, so the jump is not taken as a
                // fall.
                AccessTools.Field(typeof(Character), "m_maxAirAltitude").SetValue(actor.Body, companion.y);
                actor.Body.SetMoveDir(Vector3.zero);
                actor.Body.SetRun(false);
                actor.CaptureState();
            }
        }
        dynasty.RefreshActors();
        dynasty.Persist();
    }

    // Records nearby local followers when the local player uses a portal and
    // brings them along once the teleport has succeeded.
    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    private static class Crossing
    {
        /// <summary>
        /// The state is captured before the portal moves the player; only local, healthy,
        /// non-working followers within 60 m go along.
        /// </summary>
        private static void Prefix(Humanoid character, out string[] __state)
        {
            __state = character == Player.m_localPlayer && DynastyPlugin.Instance.CanPlay
                ? DynastyPlugin.Instance.Actors.Values.Where(a => a && a.LocalAuthority && a.Person.Alive &&
                    a.Person.Order == "Follow" && !a.WorkingFollower && !a.Recovering &&
                    Vector3.Distance(a.transform.position, character.transform.position) < 60f)
                    .Select(a => a.Person.Id).ToArray()
                : new string[0];
        }

        private static void Postfix(Teleport __instance, Humanoid character, bool __result, string[] __state)
        {
            // Only a successful interaction by the local player with a linked portal starts an
            // arrival.
            if (__result && __state.Length > 0 && character == Player.m_localPlayer && __instance.m_targetPoint)
            {
                Teleport destination = __instance.m_targetPoint;
                DynastyPlugin.Instance.StartCoroutine(Arrive(Player.m_localPlayer,
                    destination.transform.position + destination.transform.forward - destination.transform.up, __state));
            }
        }
    }
}

/*
 * Tries up to four points near the player and returns the first one that is level enough, not on a
 * ship, above water, near the player's height, accessible and roomy enough for a capsule. On
 * success issue is empty; otherwise it holds the message.
 */
using UnityEngine;

namespace ZalvaTor {
  /// <summary>Finds a dry, clear and accessible landing spot near the player for a follower.</summary>
  internal static class FollowerArrival {
    internal static bool TryFind(Player player, out Vector3 at, out string issue) {
      at = default;
      issue = "I need a clear, dry, accessible landing before I can catch up.";
      if (player.IsSwimming()) return false;
      // The base point is 1.5 m ahead when the player is indoors and 2 m behind outdoors, and the
      // samples shift it 1.5 m to either side or forward.
      var forward = player.transform.position + player.transform.forward * (player.InInterior() ? 1.5f : -2f);
      var samples = new[] { Vector3.zero, player.transform.right * 1.5f, -player.transform.right * 1.5f, player.transform.forward * 1.5f };
      var mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
      foreach (var sample in samples) {
        if (!Physics.Raycast(forward + sample + Vector3.up * 3f, Vector3.down, out var hit, 6f, mask, QueryTriggerInteraction.Ignore)) continue;
        // Normals whose upward part is below 0.65, meaning slopes steeper than about 49 degrees,
        // are rejected, as are hits on ship colliders.
        if (hit.normal.y < .65f || hit.collider.GetComponentInParent<Ship>()) continue;
        var ground = hit.point + Vector3.up * .1f;
        if (ground.y < ZoneSystem.instance.m_waterLevel + .5f || Mathf.Abs(ground.y - player.transform.position.y) > 3f || !PrivateArea.CheckAccess(ground, 0f, false, false)) continue;
        // The spot needs a free capsule of 0.25 m radius from 0.3 m to 1.65 m above the ground.
        if (!Physics.CheckCapsule(ground + Vector3.up * .3f, ground + Vector3.up * 1.65f, .25f, mask, QueryTriggerInteraction.Ignore)) {
          at = ground;
          issue = "";
          return true;
        }
      }
      return false;
    }
  }
}

/*
 * A placeable marker defines a farm plot and keeps its crop choice and paused state in the
 * networked ZDO under "farm.crop" and "farm.enabled". Slots yields the planting positions: a ring
 * of 8 for a seed farm and a 5×5 grid without its centre, 24 spots, for a food farm. Active is
 * true only when village access, player placement, the enabled flag and the private-area check all
 * hold. The hover text reports these values, and Interact claims the object before it writes
 * either key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaTor {
  public sealed class FarmMarker : MonoBehaviour, Hoverable, Interactable {
    internal const string FoodPrefab = "Dynasties_FoodFarm";
    internal const string SeedPrefab = "Dynasties_SeedFarm";
    internal const float Radius = 6f;
    internal static readonly string[] Crops = { "Carrot", "Turnip", "Onion" };
    [SerializeField] internal bool SeedFarm;
    internal ZDO Data { get { return GetComponent<ZNetView>()?.GetZDO(); } }
    internal string Crop {
      // The stored index is clamped, so a missing ZDO or key reads as 0 ("Carrot") and a stored 7
      // reads as 2 ("Onion").
      get { return Crops[Mathf.Clamp(Data?.GetInt("farm.crop") ?? 0, 0, Crops.Length - 1)]; }
    }
    /// <summary>
    /// Gives 8 or 24, which matches the number of positions Slots yields for each kind.
    /// </summary>
    internal int Capacity { get { return SeedFarm ? 8 : 8 * 3; } }
    internal bool Placed {
      get { return Data != null && GetComponent<Piece>().IsPlacedByPlayer(); }
    }
    internal bool Active {
      get {
        return VillagePieceAccess.Allows(this) && Placed
          && Data.GetBool("farm.enabled", true)
          && PrivateArea.CheckAccess(transform.position, 0f, false, false);
      }
    }
    internal bool Contains(Vector3 at) {
      var offset = at - transform.position;
      // The height difference may be up to 5, and the horizontal test ignores height: an offset of
      // (4, 1, 4) gives about 5.66 ≤ 6, so it is inside.
      return Mathf.Abs(offset.y) < 5f
        && new Vector2(offset.x, offset.z).magnitude <= Radius;
    }
    internal IEnumerable<Vector3> Slots() {
      if (SeedFarm) {
        for (int i = 0; i < 8; i++) {
          // Steps of π/4 (45°) on a circle of radius 3; for example, i = 2 gives angle π/2 and the
          // point (3, 0, 0).
          float angle = i * Mathf.PI / 4f;
          yield return transform.position + new Vector3(
            Mathf.Sin(angle) * 3f, 0, Mathf.Cos(angle) * 3f);
        }
        yield break;
      }
      for (int x = -2; x <= 2; x++) {
        for (int z = -2; z <= 2; z++) {
          // The centre cell, where the marker stands, is skipped. A spacing of 2 reaches ±4, so
          // the corners lie about 5.66 away, still inside Radius.
          if (x != 0 || z != 0)
            yield return transform.position + new Vector3(x * 2f, 0, z * 2f);
        }
      }
    }
    public float GetHoverOffset() { return 1f; }
    public string GetHoverName() { return SeedFarm ? "Seed farm marker" : "Food farm marker"; }
    public string GetHoverText() {
      return Localization.instance.Localize(GetHoverName() + ": " + Crop + " - "
        + (Active ? "Active" : "Paused") + "\n" + Radius + " m radius; "
        + Capacity + " planting spots. "
        + (SeedFarm ? "Vegetables grow into seed plants."
          : "Seeds grow into food.")
        + "\n[<color=yellow><b>$KEY_Use</b></color>] Pause / resume\n" +
        "[<color=yellow><b>Shift + $KEY_Use</b></color>] Change crop");
    }
    public bool Interact(Humanoid user, bool hold, bool alt) {
      if (hold || user != Player.m_localPlayer || !DynastyPlugin.Instance.CanPlay
        || !Placed || !PrivateArea.CheckAccess(transform.position, 0f, false, false)
        || Vector3.Distance(user.transform.position, transform.position) > Radius)
        return false;
      // Ownership is claimed first so that the Set calls below are made by the owning client.
      GetComponent<ZNetView>().ClaimOwnership();
      if (alt || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
        // Moves to the next crop and wraps around: Onion (2) becomes (2+1)%3 = 0, Carrot.
        Data.Set("farm.crop", (Array.IndexOf(Crops, Crop) + 1) % Crops.Length);
      } else {
        // Because the default is true, the first press on a new marker pauses it.
        Data.Set("farm.enabled", !Data.GetBool("farm.enabled", true));
      }
      return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
  }
}

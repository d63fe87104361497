/*
 * Lets a placed piece define a 20 m mining zone that can be paused or resumed, and makes it
 * discoverable through OreChestStorage registration at Start. OreOnly separates ore-chest markers,
 * which also act as chests, from boulder markers. Two Harmony patches route Shift+Use on an ore
 * chest to the pause toggle and replace the chest's hover text.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

public sealed class MiningMarker : MonoBehaviour, Hoverable, Interactable
{
    internal const string Prefab = "Dynasties_MiningMarker", OrePrefab = "Dynasties_OreMarker";
    public bool OreOnly;
    internal const float Radius = 20;
    private void Start() => OreChestStorage.Register(this);
    internal ZDO Data => GetComponent<ZNetView>()?.GetZDO();
    /// <summary>
    /// A marker is active only while village access allows it, its ZDO exists, its enabled flag
    /// (default true) is set, it was placed by a player, and its position passes private-area
    /// access.
    /// </summary>
    internal bool Active => VillagePieceAccess.Allows(this) && Data != null && Data.GetBool("dynasties.mining.enabled", true) && GetComponent<Piece>().IsPlacedByPlayer() && PrivateArea.CheckAccess(transform.position);
    public float GetHoverOffset() => 1;
    public string GetHoverName() => OreOnly ? "Ore chest marker" : "Mining marker";
    public string GetHoverText() => Localization.instance.Localize((OreOnly ? "Ore deposits: 20 m - " : "Boulders only: 20 m - ") + (Active ? "Active" : "Paused") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (Active ? "Pause mining" : "Enable mining"));
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player, within 6 m and with area access, may use it; holding the key does
        // nothing.
        if (hold || user != Player.m_localPlayer || !DynastyPlugin.Instance.CanPlay || Data == null || !PrivateArea.CheckAccess(transform.position) || Vector3.Distance(user.transform.position, transform.position) > 6) return false;
        // A plain use on an ore chest marker opens the chest; alt use falls through to the pause
        // toggle.
        if (OreOnly && GetComponent<Container>() && !alt) return GetComponent<Container>().Interact(user, false, false);
        // Ownership is claimed before writing the flag so the change is stored on the networked
        // ZDO.
        GetComponent<ZNetView>().ClaimOwnership(); Data.Set("dynasties.mining.enabled", !Active); return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))] private static class ChestInteraction
    {
        /// <summary>
        /// For ore chest markers used by the local player, this blocks use without village access
        /// and sends alt or Shift use to the toggle, skipping the chest's own Interact. A plain use
        /// opens the chest normally.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            MiningMarker marker = __instance.GetComponent<MiningMarker>();
            if (!marker || !marker.OreOnly || character != Player.m_localPlayer) return true;
            if (!VillagePieceAccess.Allows(marker)) { __result = false; return false; }
            if (!alt && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return true;
            __result = marker.Interact(character, hold, true); return false;
        }
    }
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))] private static class ChestHover
    {
        /// <summary>
        /// Replaces the entire chest hover text for ore markers, so the chest's usual text never
        /// shows.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            MiningMarker marker = __instance.GetComponent<MiningMarker>();
            if (marker && marker.OreOnly) __result = Localization.instance.Localize("Ore chest marker - " + (marker.Active ? "Mining active" : "Mining paused") + "\nAccepts stone and ores only\n[<color=yellow><b>$KEY_Use</b></color>] Open storage\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Pause/resume mining\nPost funded ore work on the assignment board");
        }
    }
}

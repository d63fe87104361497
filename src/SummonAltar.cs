/*
 * Builds a "Dynasty Altar" build piece and handles its use in play. When ZNetScene wakes, a
 * Harmony postfix clones the guard stone under an inactive holder, strips its guide points and
 * ward component, tints copies of its materials, and sets the piece text, placement rules and
 * cost. The clone is then registered in the scene's named-prefab table and added to the Hammer's
 * build list. In play, interacting with an altar designates it: its key and position are stored in
 * the family state and pending arrivals are moved to a landing point beside it, after which the
 * panel opens. RequireArrivalPoint repeats the access, distance and landing checks before a
 * summon.
 */
using System.Linq;
using UnityEngine;
namespace ZalvaTor;
/// <summary>A native build-menu altar that replaces the floating panel and designates arrivals.</summary>
public sealed class SummonAltar : MonoBehaviour, Hoverable, Interactable
{
    internal const string PrefabName = "Dynasties_SummonAltar";
    /// <summary>
    /// _holder is an inactive parent for the template; _prefab is the clone that is registered and
    /// placed.
    /// </summary>
    static GameObject _holder; static GameObject _prefab;
    static DynastyPlugin Plugin => DynastyPlugin.Instance;

    internal static void Register(ZNetScene scene)
    {
        // Register runs on every ZNetScene Awake, so the previous template is destroyed before a
        // new one is built.
        if (_holder) Object.Destroy(_holder);
        // Cloning under an inactive holder keeps the template's components from waking while it is
        // being stripped and edited.
        _holder = new GameObject("DynastiesAltarTemplate"); _holder.SetActive(false);
        GameObject donor = scene.GetPrefab("guard_stone");
        if (!donor) { Debug.LogError("Dynasties: native guard stone unavailable for altar."); return; }
        _prefab = Object.Instantiate(donor, _holder.transform, false); _prefab.name = PrefabName;
        foreach (GuidePoint point in _prefab.GetComponentsInChildren<GuidePoint>(true)) Object.DestroyImmediate(point);
        // Each material is copied before tinting, so the guard stone's shared materials keep their
        // own colour.
        foreach (MeshRenderer r in _prefab.GetComponentsInChildren<MeshRenderer>(true))
            r.sharedMaterials = r.sharedMaterials.Select(material => { Material m = new(material); if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(.55f, .70f, .85f)); return m; }).ToArray();
        // The ward's visual effects are set first: the area marker is hidden and the enabled glow
        // is kept. The PrivateArea is then removed, so the altar never acts as a ward.
        PrivateArea area = _prefab.GetComponent<PrivateArea>();
        if (area)
        {
            if (area.m_areaMarker) area.m_areaMarker.gameObject.SetActive(false);
            if (area.m_enabledEffect) area.m_enabledEffect.SetActive(true);
            if (area.m_inRangeEffect) area.m_inRangeEffect.SetActive(false);
            if (area.m_connectEffect) area.m_connectEffect.SetActive(false);
            Object.DestroyImmediate(area);
        }
        Piece piece = _prefab.GetComponent<Piece>();
        piece.m_name = "Dynasty Altar";
        piece.m_description = "Mark an outdoor arrival point for summoned companions. Use the altar nearby to manage arrivals and your dynasty.";
        piece.m_category = Piece.PieceCategory.Misc; piece.m_enabled = true; piece.m_dlc = ""; piece.m_craftingStation = null;
        piece.m_groundOnly = true; piece.m_noInWater = true;
        // Costs 10 Stone, 5 Wood and 5 Resin, all refunded on deconstruction. Cost throws if a
        // resource prefab is missing from the scene.
        piece.m_resources = new[] { Cost(scene, "Stone", 10), Cost(scene, "Wood", 5), Cost(scene, "Resin", 5) };
        // The component is added and the template activated, then stored under the stable hash of
        // PrefabName in the scene's private named-prefab dictionary, so lookups by name find it.
        _prefab.AddComponent<SummonAltar>(); _prefab.SetActive(true);
        ((System.Collections.Generic.Dictionary<int, GameObject>)HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene))[PrefabName.GetStableHashCode()] = _prefab;
        ItemDrop hammer = scene.GetPrefab("Hammer")?.GetComponent<ItemDrop>();
        if (hammer && hammer.m_itemData.m_shared.m_buildPieces)
        {
            System.Collections.Generic.List<GameObject> pieces = hammer.m_itemData.m_shared.m_buildPieces.m_pieces;
            // Drops null entries and any earlier altar first, so repeated registration leaves
            // exactly one altar in the Hammer list.
            pieces.RemoveAll(p => !p || p.name == PrefabName); pieces.Add(_prefab);
            DynastiesBuildTab.Configure(hammer.m_itemData.m_shared.m_buildPieces);
        }
    }
    static Piece.Requirement Cost(ZNetScene scene, string name, int amount) => new()
    {
        m_resItem = scene.GetPrefab(name).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = 0, m_recover = true
    };

    /// <summary>
    /// Returns null when the family has no designated key; otherwise returns the first indexed
    /// altar whose settlement key matches it.
    /// </summary>
    internal static SummonAltar Selected() => string.IsNullOrEmpty(Plugin.Family?.SummonAltarKey) ? null
        : SceneIndex.Get<SummonAltar>().FirstOrDefault(a => a && Settlement.Key(a) == Plugin.Family.SummonAltarKey);
    /// <summary>
    /// All five conditions must hold: village access, player-built, a valid network view, network
    /// ownership, and ward access at the altar's position.
    /// </summary>
    internal bool Accessible => VillagePieceAccess.Allows(this) && GetComponent<Piece>().IsPlacedByPlayer()
        && GetComponent<ZNetView>().IsValid() && GetComponent<ZNetView>().IsOwner()
        && PrivateArea.CheckAccess(transform.position, 0, false);
    /// <summary>
    /// The checks run in order and each throws a message for the player: the game must have
    /// started, the player must stand within 6 m of an accessible altar, the altar must be within
    /// 60 m of home, and a landing spot must exist. Only arrivals that are pending and not yet
    /// started are moved to the landing spot.
    /// </summary>
    internal void Designate()
    {
        if (!Plugin.CanPlay || Plugin.Family == null) throw new System.InvalidOperationException("Begin your dynasty at the altar first.");
        if (!Accessible || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > 6) throw new System.InvalidOperationException("Stand beside an accessible altar you built.");
        if (Vector3.Distance(Plugin.Home, transform.position) > 60) throw new System.InvalidOperationException("Build the altar within 60 metres of your home or longhouse.");
        if (!TryLanding(transform.position, out Vector3 landing)) throw new System.InvalidOperationException("The altar needs an open, dry landing clearing beside it.");
        FamilyState state = Plugin.Family;
        state.SummonAltarKey = Settlement.Fixture(this).Key; state.SummonAltarX = transform.position.x; state.SummonAltarY = transform.position.y; state.SummonAltarZ = transform.position.z;
        foreach (Person p in state.Residents.Where(p => p.ArrivalPending && !p.ArrivalStarted)) { p.X = landing.x; p.Y = landing.y; p.Z = landing.z; }
        SceneIndex.Forget<SummonAltar>(); Plugin.Say("Dynasty Altar designated. New companions will arrive beside it.");
    }
    internal static Vector3 RequireArrivalPoint()
    {
        SummonAltar altar = Selected();
        if (!altar || !altar.Accessible) throw new System.InvalidOperationException("Build and designate a Dynasty Altar first (Hammer > Dynasties, then use it).");
        if (Vector3.Distance(Player.m_localPlayer.transform.position, altar.transform.position) > 6) throw new System.InvalidOperationException("Stand within 6 metres of your designated Dynasty Altar to summon.");
        if (Vector3.Distance(Plugin.Home, altar.transform.position) > 60) throw new System.InvalidOperationException("Designate an altar within 60 metres of your home.");
        if (!TryLanding(altar.transform.position, out Vector3 point)) throw new System.InvalidOperationException("Clear the landing space beside your altar before summoning.");
        return point;
    }
    /// <summary>
    /// Feet must be more than 0.3 above water and have ground within 0.5 below them. The ground
    /// normal's y must be at least 0.8, about a 37° slope at most. A 0.45-radius capsule from 0.5
    /// to 2 above the feet must be empty, and a 1.2-radius sphere cast 30 upward must hit nothing,
    /// which requires open sky.
    /// </summary>
    internal static bool ClearLanding(Vector3 feet)
    {
        int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
        return feet.y > ZoneSystem.instance.m_waterLevel + .30f
            && Physics.Raycast(feet + Vector3.up * .30f, Vector3.down, out RaycastHit ground, .8f, mask, QueryTriggerInteraction.Ignore)
            && ground.normal.y >= .8f
            && !Physics.CheckCapsule(feet + Vector3.up * .5f, feet + Vector3.up * 2f, .45f, mask, QueryTriggerInteraction.Ignore)
            && !Physics.SphereCast(feet + Vector3.up * 2f, 1.2f, Vector3.up, out RaycastHit shelter, 30f, mask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Searches three rings of radius 3, 5 and 7 at twelve bearings 30° apart. For example, ring 1
    /// with i = 3 gives a = π/2 and an offset of (5, 0, 0). Each sample casts down 12 from 5 above
    /// and is rejected if it misses, is too steep, lies more than 3 from the altar's height, or is
    /// near water. The first sample with a clear body space and open sky returns its feet 0.15
    /// above the hit; if none qualifies, the centre is returned with false.
    /// </summary>
    internal static bool TryLanding(Vector3 centre, out Vector3 point)
    {
        int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
        for (int ring = 0; ring < 3; ring++) for (int i = 0; i < 12; i++)
        {
            float a = i * Mathf.PI / 6f;
            if (!Physics.Raycast(centre + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * (3 + ring * 2) + Vector3.up * 5,
                    Vector3.down, out RaycastHit h, 12, mask, QueryTriggerInteraction.Ignore) || h.normal.y < .8f ||
                Mathf.Abs(h.point.y - centre.y) > 3 || h.point.y <= ZoneSystem.instance.m_waterLevel + 0.3f) continue;
            Vector3 feet = h.point + Vector3.up * .15f;
            if (!Physics.CheckCapsule(feet + Vector3.up * .5f, feet + Vector3.up * 2, .45f, mask, QueryTriggerInteraction.Ignore)
                && !Physics.SphereCast(feet + Vector3.up * 2, 1.2f, Vector3.up, out RaycastHit overhead, 30, mask, QueryTriggerInteraction.Ignore)) { point = feet; return true; }
        }
        point = centre; return false;
    }
    public float GetHoverOffset() => 2f;
    public string GetHoverName() => "Dynasty Altar";
    /// <summary>
    /// Shows "Open altar" only when this altar has a key and that key is the designated one.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize("Dynasty Altar\n[<color=yellow><b>$KEY_Use</b></color>] " + (Settlement.Key(this) != "" && Plugin.Family?.SummonAltarKey == Settlement.Key(this) ? "Open altar" : "Designate arrival point"));
    /// <summary>
    /// Held presses, other players and inaccessible or distant altars are ignored. An altar that is
    /// not already designated is designated before the panel opens, and returning true marks the
    /// use as handled.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    { if (hold || user != Player.m_localPlayer || !Accessible || Vector3.Distance(user.transform.position, transform.position) > 6) return false; Plugin.Act(() => { if (Plugin.Family != null && (Settlement.Key(this) == "" || Plugin.Family.SummonAltarKey != Settlement.Key(this))) Designate(); Plugin.GetComponent<FamilyPanel>().OpenAltar(this); }); return true; }
    /// <summary>
    /// Only a soul idol used by the local player is accepted; it is released at this altar.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    { if (user != Player.m_localPlayer || !SoulIdol.IsIdol(item)) return false; Plugin.Act(() => SoulIdol.Release(item, this)); return true; }
    /// <summary>
    /// A postfix on ZNetScene.Awake rebuilds and registers the altar each time a scene is created.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPiece { private static void Postfix(ZNetScene __instance) => SummonAltar.Register(__instance); }
}

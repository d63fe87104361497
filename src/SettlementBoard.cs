using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

public sealed class SettlementBoard : MonoBehaviour, Hoverable, Interactable
{
    internal const string Prefab = "Dynasties_NoticeBoard";
    internal const string MarkerPrefab = "Dynasties_LoggingMarker";

    /// <summary>
    /// Builds six placeable pieces from existing game prefabs: the notice board, the logging
    /// marker, the mining marker, the ore chest marker, and the food and seed farm markers. Each
    /// piece gets a timber model made of beams, a box collider and its behaviour component.
    /// </summary>
    internal static void Register(ZNetScene scene, Material timber)
    {
        // Clones the wood stack, then strips every renderer, LOD group and collider so that only
        // the new empty "Timber frame" child is left to hold the caller's beams. DestroyImmediate
        // removes them at once, so later lookups in this method no longer find them. Callers must
        // add their own collider.
        GameObject Make(string id, string name, string description, int wood)
        {
            GameObject go = MeadowsPieces.Clone(scene, scene.GetPrefab("wood_stack"), id, name, description);
            Piece piece = go.GetComponent<Piece>();
            // Sets the amount of the first recipe entry of the cloned stack, for example 10 for
            // the board and 2 for the logging and mining markers.
            piece.m_resources[0].m_amount = wood;
            piece.m_groundOnly = false;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            GameObject frame = new GameObject("Timber frame");
            frame.transform.SetParent(go.transform, false);
            WearNTear wear = go.GetComponent<WearNTear>(); GameObject model = frame;
            // All three wear states point at the same frame, so the beam model looks the same at
            // any damage level.
            wear.m_new = wear.m_worn = wear.m_broken = model;
            return go;
        }
        GameObject board = Make(Prefab, "Notice board", "Browse local requests and post paid work. Use to open.", 10);
        board.GetComponent<Piece>().m_icon = scene.GetPrefab("sign").GetComponent<Piece>().m_icon;
        // This lookup depends on the child name given in Make.
        Transform frame = board.transform.Find("Timber frame");
        // Two posts at x = -0.8 and x = 0.8, each 2 m tall and centred at y = 1, so they stand
        // from the ground up to 2 m.
        MeadowsPieces.Beam(frame, timber, new Vector3(-0.8f, 1, 0), new Vector3(.15f, 2f, .15f));
        MeadowsPieces.Beam(frame, timber, new Vector3(0.8f, 1, 0), new Vector3(.15f, 2f, .15f));
        // Four planks at heights 1.05, 1.30, 1.55 and 1.80. They are 0.25 m apart and 0.23 m tall,
        // so there is a small gap between each pair.
        for (int row = 0; row < 4; row++)
            MeadowsPieces.Beam(frame, timber, new Vector3(0, 1.05f + row * .25f, 0), new Vector3(2f, .23f, 0.12f));
        // Three notes at x = -0.55, 0 and 0.55, set 0.1 m in front of the planks so that they sit
        // on the board's face.
        for (int note = 0; note < 3; note++)
            MeadowsPieces.Beam(frame, timber, new Vector3((note - 1) * .55f, 1.4f, -.1f), new Vector3(.38f, .5f, 0.04f));
        // Replaces the colliders removed in Make. A 2 x 2 m box centred at y = 1 covers the posts
        // from the ground up.
        BoxCollider collider = board.AddComponent<BoxCollider>(); collider.center = new Vector3(0, 1, 0); collider.size = new Vector3(2f, 2f, 0.25f);
        board.AddComponent<SettlementBoard>();
        // The storage copies the wood chest's background and its open and close effects, and has 8
        // x 8 = 64 slots. Emptying it does not destroy the board, and guard stone checks apply.
        Container? container = board.AddComponent<Container>(); var source = scene.GetPrefab("piece_chest_wood").GetComponent<Container>();
        container.m_name = "Notice-board storage"; container.m_width = 8; container.m_height = 8; container.m_bkg = source.m_bkg;
        container.m_openEffects = source.m_openEffects; container.m_closeEffects = source.m_closeEffects;
        container.m_autoDestroyEmpty = false; container.m_checkGuardStone = true;
        // The board takes no wear from lacking a roof or lacking support.
        WearNTear? notice_board_wear_near = board.GetComponent<WearNTear>(); notice_board_wear_near.m_noRoofWear = true; notice_board_wear_near.m_noSupportWear = true;

        GameObject marker = Make(MarkerPrefab, "Logging marker", "Marks a 20 m logging area. Use to enable or pause. Woodcutters need an axe and free stockpile space.", 2);
        marker.GetComponent<Piece>().m_icon = scene.GetPrefab("AxeStone").GetComponent<ItemDrop>().m_itemData.GetIcon();
        Transform markerFrame = marker.transform.Find("Timber frame");
        MeadowsPieces.Beam(markerFrame, timber, new Vector3(0, .7f, 0), new Vector3(.12f, 1.4f, 0.12f));
        MeadowsPieces.Beam(markerFrame, timber, new Vector3(0, 1.1f, 0), new Vector3(.9f, .28f, 0.14f));
        BoxCollider markerCollider = marker.AddComponent<BoxCollider>(); markerCollider.center = new Vector3(0, .7f, 0); markerCollider.size = new Vector3(.9f, 1.4f, 0.2f);
        marker.AddComponent<LoggingMarker>();

        GameObject miningMarker = Make("Dynasties_MiningMarker", "Mining marker", "Marks a 20 m area for stone boulders only. No terrain digging or ore mining. Use to pause. Stonecutters need a pickaxe and stone stockpile space.", 2);
        miningMarker.GetComponent<Piece>().m_icon = scene.GetPrefab("PickaxeAntler").GetComponent<ItemDrop>().m_itemData.GetIcon();
        Transform miningFrame = miningMarker.transform.Find("Timber frame");
        MeadowsPieces.Beam(miningFrame, timber, new Vector3(0, .7f, 0), new Vector3(.12f, 1.4f, 0.12f));
        MeadowsPieces.Beam(miningFrame, timber, new Vector3(0, 1.1f, 0), new Vector3(.9f, .18f, 0.14f));
        MeadowsPieces.Beam(miningFrame, timber, new Vector3(0, .85f, 0), new Vector3(.9f, .18f, 0.14f));
        BoxCollider miningCollider = miningMarker.AddComponent<BoxCollider>(); miningCollider.center = new Vector3(0, .7f, 0); miningCollider.size = new Vector3(.9f, 1.4f, 0.2f);
        miningMarker.AddComponent<MiningMarker>();

        // The ore marker is cloned from the wood chest instead of going through Make. It keeps the
        // chest's model, collider and container, and its storage height is doubled. OreOnly
        // switches the same MiningMarker into ore mode.
        GameObject oreMarker = MeadowsPieces.Clone(scene, scene.GetPrefab("piece_chest_wood"), "Dynasties_OreMarker", "Ore chest marker", "Place beside ore. Stonecutters mine within 20 m and deposit here. E opens storage; Shift+E pauses mining.");
        oreMarker.GetComponent<Piece>().m_resources[0].m_amount = 10;
        oreMarker.GetComponent<Container>().m_height = scene.GetPrefab("piece_chest_wood").GetComponent<Container>().m_height * 2;
        oreMarker.AddComponent<MiningMarker>().OreOnly = true;
        // The post sits beside the chest (x = 0.55, z = 0.25) under its own child, because this
        // clone has no "Timber frame".
        GameObject oreFrame = new GameObject("Ore marker post"); oreFrame.transform.SetParent(oreMarker.transform, false);
        MeadowsPieces.Beam(oreFrame.transform, timber, new Vector3(0.55f, .8f, 0.25f), new Vector3(.12f, 1.6f, 0.12f));
        for (int i = 0; i < 3; i++)
            MeadowsPieces.Beam(oreFrame.transform, timber, new Vector3(.55f, 1.1f + i * .23f, .25f), new Vector3(.65f, .16f, .14f));

        // Runs twice: first the food farm (seed = false) and then the seed farm. The seed farm
        // differs by its id, its name, a seeds icon and a second crossbar at 1.15 m.
        foreach (bool seed in new[] { false, true })
        {
            GameObject farm = Make(seed ? "Dynasties_SeedFarm" : "Dynasties_FoodFarm", seed ? "Seed farm marker" : "Food farm marker", "A 6 m farm area. Farmers harvest and replant cultivated soil. E pauses; Shift+E changes carrot, turnip or onion.", 4);
            farm.GetComponent<Piece>().m_icon = scene.GetPrefab(seed ? "CarrotSeeds" : "Carrot").GetComponent<ItemDrop>().m_itemData.GetIcon();
            Transform post = farm.transform.Find("Timber frame");
            MeadowsPieces.Beam(post, timber, new Vector3(0, .6f, 0), new Vector3(.12f, 1.2f, 0.12f));
            for (int i = 0; i < (seed ? 2 : 1); i++) MeadowsPieces.Beam(post, timber, new Vector3(0, .9f + i * .25f, 0), new Vector3(.9f, .2f, .14f));
            BoxCollider farmCollider = farm.AddComponent<BoxCollider>(); farmCollider.center = new Vector3(0, .65f, 0); farmCollider.size = new Vector3(.9f, 1.3f, 0.2f);
            farm.AddComponent<FarmMarker>().SeedFarm = seed;
        }
    }

    public float GetHoverOffset() => 1.5f;
    public string GetHoverName() => "Notice board";
    public string GetHoverText() => Localization.instance.Localize("Notice board\n[<color=yellow><b>$KEY_Use</b></color>] Browse requests");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores held use, other players, times when play is disabled, missing guard stone
        // access, and users more than 6 m away. Returning false leaves the use unhandled.
        if (hold || user != Player.m_localPlayer || !DynastyPlugin.Instance.CanPlay ||
            !PrivateArea.CheckAccess(transform.position) ||
            Vector3.Distance(user.transform.position, transform.position) > 6f) return false;

        DynastyPlugin plugin = DynastyPlugin.Instance;
        // A use opens this board's panel on its requests; the game's alt flag or either Shift key
        // opens it on the Work areas page.
        plugin.GetComponent<FamilyPanel>().OpenRequests(this);
        if (alt || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) plugin.GetComponent<FamilyPanel>().SwitchPage("Work areas");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public sealed class LoggingMarker : MonoBehaviour, Hoverable, Interactable
{
    internal const float Radius = 20f;
    /// <summary>
    /// Null when the object has no ZNetView or the view has no ZDO, for example before it is
    /// networked.
    /// </summary>
    internal ZDO? Data => GetComponent<ZNetView>()?.GetZDO();
    /// <summary>
    /// The stored flag defaults to true, so a new marker starts enabled. Active also needs village
    /// access, placement by a player and guard stone access, so a marker can read as paused while
    /// its flag is still true.
    /// </summary>
    internal bool Active => VillagePieceAccess.Allows(this) && Data != null && Data.GetBool("dynasties.logging.enabled", true) &&
        GetComponent<Piece>().IsPlacedByPlayer() && PrivateArea.CheckAccess(transform.position);
    /// <summary>
    /// Defaults to false, so planted trees are protected until the player allows cutting them.
    /// </summary>
    internal bool AllowPlanted => Data?.GetBool("dynasties.logging.planted") ?? false;
    public float GetHoverOffset() => 1f;
    public string GetHoverName() => "Logging marker";
    public string GetHoverText() =>
        Localization.instance.Localize("Logging area: 20 m - " + (Active ? "Active" : "Paused") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (Active ? "Pause logging" : "Enable logging") +
            "\nPlanted trees: " + (AllowPlanted ? "may be cut" : "protected") + "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] " + (AllowPlanted ? "Protect planted trees" : "Allow cutting planted trees"));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !DynastyPlugin.Instance.CanPlay || Data == null ||
            !PrivateArea.CheckAccess(transform.position) || Vector3.Distance(user.transform.position, transform.position) > 6f) return false;
        // Takes ownership of the ZDO before writing to it, so that the local change is the one
        // kept and synced to other peers.
        GetComponent<ZNetView>().ClaimOwnership();
        if (alt || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) Data.Set("dynasties.logging.planted", !AllowPlanted);
        else Data.Set("dynasties.logging.enabled", !Active);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// Draws world-space labels in OnGUI. Show keeps a home in static fields for 30 seconds, so the
/// overlay component reads those fields on every frame. Update feeds the hovered companion to
/// CompanionWorkFeedback, and OnGUI draws its destination, farm slots, the home's fixtures and
/// companion speech.
/// </summary>
internal sealed class SettlementOverlay : MonoBehaviour
{
    private static HouseholdSite? _home; private static FamilyState? _family; private static float _until;
    private GUIStyle? _label; internal static void Show(HouseholdSite home)
    {
        // Unscaled time keeps the 30-second window independent of game pause and time scale.
        _home = home; _family = DynastyPlugin.Instance.Family; _until = Time.unscaledTime + 30f;
        DynastyPlugin.Instance.Say("Showing " + home.Name + ": gold marker, blue beds, green chest, red problems. Escape hides labels.");
    }
    internal static void Clear() { _home = null; _family = null; _until = 0; }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) { Clear(); CompanionWorkFeedback.Clear(); return; }
        // Switching to another family drops labels that belong to the previous one.
        if (_family != DynastyPlugin.Instance.Family) Clear();
        DynastyPlugin plugin = DynastyPlugin.Instance;
        if (!plugin.CanPlay || plugin.Panel || plugin.ConversationOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()) { CompanionWorkFeedback.Clear(); return; }
        GameObject? hover = Player.m_localPlayer.GetHoverObject();
        // GetComponentInParent finds the actor even when the hovered object is one of its child
        // colliders.
        FamilyActor? actor = hover ? hover.GetComponentInParent<FamilyActor>() : null;
        if (actor && actor.Person.Alive) CompanionWorkFeedback.Inspect(actor);
    }
    /// <summary>
    /// Holds the label rectangles already placed during the current repaint, which Mark uses to
    /// avoid overlaps. It is cleared at the start of each OnGUI pass.
    /// </summary>
    private readonly List<Rect> _labels = new();
    private void OnGUI()
    {
        // OnGUI also runs for layout and input events, so drawing only on Repaint places each
        // label once per frame.
        DynastyPlugin plugin = DynastyPlugin.Instance; if (!plugin.CanPlay || plugin.Panel || plugin.ConversationOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Event.current.type != EventType.Repaint) return;
        Camera camera = Utils.GetMainCamera(); if (!camera) return;
        _labels.Clear();
        _label ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 15, wordWrap = true, richText = false };
        GameObject? hover = Player.m_localPlayer.GetHoverObject();
        FarmMarker? field = hover ? hover.GetComponentInParent<FarmMarker>() : null;
        if (field)
        {
            Color guiColor = GUI.color;
            GUI.color = field.Active ? new Color(.5f,1,.45f) : new Color(1,.5f,.3f);
            foreach (Vector3 slot in field.Slots())
            {
                Vector3 screen = camera.WorldToScreenPoint(slot + Vector3.up * .15f);
                // GUI y runs downward while screen y runs upward, hence Screen.height - screen.y.
                // A z value of 0 or less means the point is behind the camera.
                if (screen.z > 0) GUI.DrawTexture(new Rect(screen.x - 3, Screen.height - screen.y - 3, 6, 6), Texture2D.whiteTexture);
            }
            GUI.color = guiColor;
        }
        FamilyActor? inspected = CompanionWorkFeedback.Inspected;
        // A range of 1100 m keeps the inspected companion's destination visible from far away. The
        // label turns red when the feedback reports that the route is blocked.
        if (inspected && CompanionWorkFeedback.Destination(inspected, out Vector3 destination, out string destinationReason, out bool blocked))
        {
            // The distance is rounded up, so 12.2 m shows as 13 m.
            int metres = Mathf.CeilToInt(Vector3.Distance(inspected.transform.position, destination));
            Mark(camera, destination, inspected.Person.Name + ": " + destinationReason + " (" + metres + " m)", blocked ? new Color(1, .4f, .3f) : new Color(1, .8f, .3f), null, 1100);
        }
        if (_home != null && Time.unscaledTime < _until)
        {
            Mark(camera, Settlement.Position(_home), _home.Name + " (home marker)", new Color(1, .78f, .25f), null);
            for (int i = 0; i < _home.Beds.Count; i++)
            {
                // A resolved bed is outlined at its own position. Otherwise the label falls back
                // to the stored coordinates and gets no outline.
                HomeFixture fixture = _home.Beds[i]; Bed? bed = Settlement.ResolveBed(fixture);
                // An empty issue string means the bed is fine (cyan label). Any other text is
                // shown in red. Beds are numbered from 1.
                string issue = Settlement.FixtureIssue(_home, fixture, true);
                Mark(camera, bed ? bed.transform.position : new Vector3(fixture.X, fixture.Y, fixture.Z),
                    "Bed " + (i + 1) + (issue == "" ? " - " + _home.Name : ": " + issue), issue == "" ? Color.cyan : new Color(1, .35f, .3f), bed);
            }
            foreach (HomeFixture fixture in _home.Storage)
            {
                // Matches a live chest to the fixture by key. When none matches, the label uses
                // the stored position and gets no outline.
                Container? chest = Settlement.Chests(_home).FirstOrDefault(c => Settlement.Key(c) == fixture.Key);
                string issue = Settlement.FixtureIssue(_home, fixture, false);
                Mark(camera, chest ? chest.transform.position : new Vector3(fixture.X, fixture.Y, fixture.Z), "Chest" + (issue == "" ? " - " + _home.Name : ": " + issue), issue == "" ? Color.green : new Color(1, .35f, .3f), chest);
            }
        }
        foreach (FamilyActor speaker in plugin.Actors.Values)
        {
            // A wish label needs a clear line from the camera to a point 1 m above the companion,
            // and shows only within 12 m.
            if (!speaker || !speaker.Person.Alive || speaker.Person.Wish == "" || !speaker.Brain.CanSocialize || speaker.Recovering ||
                Physics.Linecast(camera.transform.position, speaker.transform.position + Vector3.up, LayerMask.GetMask("piece", "static_solid"), QueryTriggerInteraction.Ignore)) continue;
            Mark(camera, speaker.transform.position + Vector3.up * speaker.LabelHeight, speaker.Person.Name + " would like a word", new Color(1, .8f, .3f), null, 12);
        }
        foreach (FamilyActor speaker in plugin.Actors.Values)
        {
            // A social line shows for at most 3 seconds after SocialLineAt and never after
            // SocialUntil, only for companions whose order is "Home", and within 18 m.
            if (!speaker || !speaker.Person.Alive || Time.time < speaker.SocialLineAt || Time.time >= speaker.SocialLineAt + 3f || Time.time >= speaker.SocialUntil || speaker.Person.Order != "Home" || !speaker.Brain.CanSocialize ||
                speaker.SocialLine == "" || Physics.Linecast(camera.transform.position, speaker.transform.position + Vector3.up * 1.5f,
                    LayerMask.GetMask("piece", "static_solid"), QueryTriggerInteraction.Ignore)) continue;
            Mark(camera, speaker.transform.position + Vector3.up * 1.5f, speaker.Person.Name + ": " + speaker.SocialLine, Color.white, null, 18);
        }
    }
    /// <summary>
    /// Skips points beyond the range or off screen, and outlines the fixture's first collider when
    /// all of its corners are in front of the camera. It then places the label without overlapping
    /// labels already placed this frame, and draws a leader line to it. The finally block restores
    /// GUI.color on every return path.
    /// </summary>
    private void Mark(Camera camera, Vector3 position, string text, Color color, Component? fixture, float range = 80f)
    {
        if (Vector3.Distance(camera.transform.position, position) > range) return;
        // Anchors the label 0.7 m above the given point.
        Vector3 screen = camera.WorldToScreenPoint(position + Vector3.up * .7f);
        if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height) return;
        Color old = GUI.color; GUI.color = color; try
        {
            if (fixture)
            {
                Collider? boundingBox = fixture.GetComponentInChildren<Collider>();
                if (boundingBox)
                {
                    Bounds bounds = boundingBox.bounds;
                    Vector2 minimum = new(float.MaxValue, float.MaxValue), maximum = new(float.MinValue, float.MinValue);
                    bool visible = true;
                    // Projects all eight corners of the bounds and keeps their screen-space
                    // minimum and maximum. If any corner is behind the camera, the outline is
                    // skipped.
                    for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = camera.WorldToScreenPoint(bounds.center + Vector3.Scale(bounds.extents, new(sx, sy, sz)));
                        if (corner.z <= 0) { visible = false; continue; }
                        Vector2 point = new(corner.x, Screen.height - corner.y);
                        minimum = Vector2.Min(minimum, point); maximum = Vector2.Max(maximum, point);
                    }
                    if (visible)
                    {
                        // Draws the rectangle as four edges, each 2 px wide.
                        GUI.DrawTexture(new Rect(minimum.x, minimum.y, maximum.x - minimum.x, 2), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(minimum.x, maximum.y, maximum.x - minimum.x, 2), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(minimum.x, minimum.y, 2, maximum.y - minimum.y), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(maximum.x, minimum.y, 2, maximum.y - minimum.y), Texture2D.whiteTexture);
                    }
                }
            }
            // The width is 270 px, or the screen width less 20 px when the screen is narrower.
            int width = Mathf.Min(270, Screen.width - 20);
            GUIContent content = new(text);
            float height = Mathf.Max(32, _label!.CalcHeight(content, width));
            // Centres the label above the anchor and clamps it to a 10 px margin from the screen
            // edges.
            Rect rect = new(Mathf.Clamp(screen.x - width / 2, 10, Screen.width - width - 10), Mathf.Clamp(Screen.height - screen.y - height, 10, Screen.height - height - 10), width, height);
            bool placed = false;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Offsets alternate around the start position in steps of height + 5: attempt 0
                // keeps it, 1 moves down one step, 2 moves up one step, 3 moves down two steps,
                // and so on up to ten steps.
                Rect candidate = rect; candidate.y += (attempt % 2 == 0 ? -1 : 1) * ((attempt + 1) / 2) * (height + 5);
                if (candidate.y < 10 || candidate.yMax > Screen.height - 10 || _labels.Any(other => other.Overlaps(candidate))) continue;
                rect = candidate; placed = true; break;
            }
            // When all 20 positions overlap or leave the screen, the label is dropped, although
            // any outline has already been drawn.
            if (!placed) return;
            _labels.Add(rect);
            // A 1 px vertical line joins the anchor point to the label's centre height.
            GUI.DrawTexture(new Rect(screen.x, Mathf.Min(Screen.height - screen.y, rect.center.y), 1, Mathf.Abs(Screen.height - screen.y - rect.center.y)), Texture2D.whiteTexture);
            GUI.Box(rect, content, _label);
        }
        finally { GUI.color = old; }
    }
}

// Stand-in for the game's interface, camera and input (Hud, InventoryGui, BuildUi, IPieceList, GameCamera, ZInput,
// ZCursor, MessageHud, Menu, Console, GuiScaler, UIInputHandler, TabHandler, BuildUiPieceButton): panels keep
// their open state and widgets, messages print to the console, input comes from the engine's Input and
// InputSystem; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

static class InterfaceParts
{
    internal static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }
    internal static TMP_Text Label(string name, Transform parent, string text)
    {
        var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    // One tab per build category of the held tool; a tab's label is the category's label.
    public GameObject[] m_pieceCategoryTabs = Array.Empty<GameObject>();
    int m_labelledCategories = -1;

    void Awake()
    {
        instance = this;
        if (!GetComponentInParent<Canvas>()) gameObject.AddComponent<Canvas>();
        if (!m_buildUi)
        {
            m_buildUi = InterfaceParts.Rect("BuildUi", transform).gameObject.AddComponent<BuildUi>();
            m_buildUi.gameObject.SetActive(false);
        }
        if (m_pieceCategoryTabs.Length > 0) return;
        RectTransform bar = InterfaceParts.Rect("PieceCategories", transform);
        bar.gameObject.AddComponent<HorizontalLayoutGroup>();
        int count = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Count(c => c < (int)Piece.PieceCategory.All);
        m_pieceCategoryTabs = new GameObject[count];
        for (int i = 0; i < count; i++)
        {
            GameObject tab = InterfaceParts.Rect("Tab" + i, bar).gameObject;
            InterfaceParts.Label("Text", tab.transform, "");
            int category = i;
            tab.AddComponent<UIInputHandler>().m_onLeftDown = h => { if (Player.m_localPlayer) Player.m_localPlayer.SetBuildCategory(category); };
            m_pieceCategoryTabs[i] = tab;
        }
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdateBuild(Player.m_localPlayer, false);

    // Shows a tab per category of the build tool in hand, labelled when forced or when the categories changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        PieceTable table = player && player.InPlaceMode() ? player.GetBuildTool() : null;
        if (!table) { m_labelledCategories = -1; return; }
        bool relabel = forceUpdateAllBuildStatuses || m_labelledCategories != table.m_categories.Count;
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
        {
            bool shown = i < table.m_categories.Count;
            m_pieceCategoryTabs[i].SetActive(shown);
            if (shown && relabel && i < table.m_categoryLabels.Count)
                foreach (TMP_Text text in m_pieceCategoryTabs[i].GetComponentsInChildren<TMP_Text>(true))
                    text.text = Localization.instance.Localize(table.m_categoryLabels[i]);
        }
        m_labelledCategories = table.m_categories.Count;
    }
}

public interface IPieceList
{
    string DisplayName { get; }
    // tagId -1: every tag.
    void GetAvailablePiecesWithTag(int tagId, PieceTable table, IList<Piece> resultOut);
}

public class BuildUiPieceButton
{
    public Piece Piece { get; }
    internal BuildUiPieceButton(Piece piece) { Piece = piece; }
}

// The build menu: a tab (button and piece list) per build category, and the buttons of the selected list's
// pieces among the local player's build tool's available pieces.
public class BuildUi : MonoBehaviour
{
    private List<IPieceList> m_pieceLists = new();
    private List<Button> m_tabButtons = new();
    private TabHandler m_tabHandler;
    private List<BuildUiPieceButton> m_pieceButtons = new();
    private int m_selectedList;

    sealed class CategoryList : IPieceList
    {
        readonly Piece.PieceCategory m_category;
        public CategoryList(Piece.PieceCategory category) { m_category = category; }
        public string DisplayName => m_category.ToString();
        public void GetAvailablePiecesWithTag(int tagId, PieceTable table, IList<Piece> resultOut)
        {
            foreach (Piece piece in table.m_availablePieces)
                if (piece && piece.m_category == m_category) resultOut.Add(piece);
        }
    }

    void Awake()
    {
        RectTransform bar = InterfaceParts.Rect("Tabs", transform);
        bar.gameObject.AddComponent<HorizontalLayoutGroup>();
        m_tabHandler = bar.gameObject.AddComponent<TabHandler>();
        foreach (Piece.PieceCategory category in Enum.GetValues(typeof(Piece.PieceCategory)))
        {
            if (category >= Piece.PieceCategory.All) continue;
            int index = m_pieceLists.Count;
            var list = new CategoryList(category);
            RectTransform rect = InterfaceParts.Rect(list.DisplayName, bar);
            rect.gameObject.AddComponent<Image>();
            var button = rect.gameObject.AddComponent<Button>();
            InterfaceParts.Label("Text", rect, list.DisplayName);
            button.onClick.AddListener(() => SelectPieceList(index));
            m_pieceLists.Add(list);
            m_tabButtons.Add(button);
            m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_onClick = new UnityEvent() });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        gameObject.SetActive(true);
        SelectPieceList(m_selectedList < m_pieceLists.Count ? m_selectedList : 0);
    }
    public void Close() => gameObject.SetActive(false);

    // Sound is not played by the stand-in.
    public void SelectPieceList(int index, bool playSound = true)
    {
        if (index < 0 || index >= m_pieceLists.Count) return;
        m_selectedList = index;
        if (index < m_tabHandler.m_tabs.Count) m_tabHandler.SetActiveTab(index);
        m_pieceButtons.Clear();
        PieceTable table = Player.m_localPlayer ? Player.m_localPlayer.GetBuildTool() : null;
        if (!table) return;
        var pieces = new List<Piece>();
        m_pieceLists[index].GetAvailablePiecesWithTag(-1, table, pieces);
        foreach (Piece piece in pieces) m_pieceButtons.Add(new BuildUiPieceButton(piece));
    }
}

// Tabs whose button is null are out of the switching.
public class TabHandler : MonoBehaviour
{
    public List<Tab> m_tabs = new();
    private int m_selected;
    public class Tab
    {
        public Button m_button;
        public UnityEvent m_onClick = new();
    }
    public void SetActiveTab(int index)
    {
        if (index < 0 || index >= m_tabs.Count || !m_tabs[index].m_button) return;
        m_selected = index;
        m_tabs[index].m_onClick?.Invoke();
    }
}

/// <summary>
/// Only holds the callback, and nothing in this stub calls m_onLeftDown, so the category tabs built
/// by Hud never react to a click. The game's UIInputHandler handles pointer events and calls this
/// on a left press.
/// </summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
}

// The inventory panel: open with a container or none, and the item being dragged.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container, m_crafting;
    public TMP_Text m_containerName, m_containerWeight, m_recipeName, m_recipeDecription;
    public Button m_craftButton;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private bool m_visible;

    void Awake()
    {
        instance = this;
        if (!GetComponentInParent<Canvas>()) gameObject.AddComponent<Canvas>();
        if (!m_player) m_player = InterfaceParts.Rect("Player", transform);
        if (!m_container)
        {
            m_container = InterfaceParts.Rect("Container", transform);
            m_containerName = InterfaceParts.Label("Name", m_container, "");
            m_containerWeight = InterfaceParts.Label("Weight", m_container, "");
            m_container.gameObject.SetActive(false);
        }
        if (!m_crafting)
        {
            m_crafting = InterfaceParts.Rect("Crafting", transform);
            m_recipeName = InterfaceParts.Label("RecipeName", m_crafting, "");
            m_recipeDecription = InterfaceParts.Label("RecipeDescription", m_crafting, "");
            m_craftButton = InterfaceParts.Rect("CraftButton", m_crafting).gameObject.AddComponent<Button>();
            m_craftButton.targetGraphic = m_craftButton.gameObject.AddComponent<Image>();
        }
    }
    void OnDestroy() { if (instance == this) instance = null; }
    // A container that is gone closes the panel.
    void Update() { if (m_visible && m_currentContainer is not null && !m_currentContainer) Hide(); }

    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        // activeGroup is ignored in this stub; the game's inventory panel uses it to pick which of
        // its groups starts active.
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container);
        if (container) m_containerName.text = Localization.instance.Localize(container.m_name);
    }
    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        SetupDragItem(null, null, 1);
    }
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) =>
        System.Console.WriteLine("[" + type + "] " + Localization.instance.Localize(text));
}

// The in-game menu and the console: shown or hidden, nothing more.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
public class Console : MonoBehaviour
{
    public static Console instance;
    private bool m_visible;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

// Sets the scale factor of the CanvasScaler beside it to the chosen GUI scale.
public class GuiScaler : MonoBehaviour
{
    private static float m_largeGuiScale = 1f;
    static readonly List<GuiScaler> s_scalers = new();
    void Awake() { s_scalers.Add(this); UpdateScale(); }
    void OnDestroy() => s_scalers.Remove(this);
    public static void SetScale(float scale)
    {
        m_largeGuiScale = scale;
        foreach (GuiScaler scaler in s_scalers) scaler.UpdateScale();
    }
    void UpdateScale()
    {
        var canvasScaler = GetComponent<CanvasScaler>();
        if (canvasScaler) canvasScaler.scaleFactor = m_largeGuiScale;
    }
}

// Follows the local player from behind: the right stick turns it, the wheel zooms; the cursor is free while a
// panel or menu is open.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_zoomSens = 1f, m_lookSpeed = 120f;
    float m_yaw, m_pitch = 15f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        if (ZInput.GetJoyRightStick().magnitude > 0.1f)
        {
            m_yaw += ZInput.GetJoyRightStickX() * m_lookSpeed * dt;
            m_pitch = Mathf.Clamp(m_pitch + ZInput.GetJoyRightStickY() * m_lookSpeed * dt, -80f, 80f);
        }
        if (!Player.m_localPlayer) return;
        Quaternion rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
        transform.rotation = rotation;
        transform.position = Player.m_localPlayer.transform.position + Vector3.up * 2f - rotation * Vector3.forward * m_distance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

// The game's input: gamepad reads come from the first enabled "Gamepad" device of the InputSystem (the right
// stick's y turned so that down is positive) while the gamepad is enabled; the wheel from Input.
public static class ZInput
{
    [Flags] public enum InputSource { None = 0 }
    private static InputSource s_inputSwitchingMode;
    private static bool s_gamepadEnabled = true;
    static readonly Dictionary<string, GamepadButton> s_gamepadButtons = new() { ["JoyButtonB"] = GamepadButton.East };
    static int s_buttonsFrame = -1;
    static uint s_buttonsNow, s_buttonsBefore;

    static bool Pad(out GamepadState state)
    {
        state = default;
        if (!s_gamepadEnabled) return false;
        foreach (InputDevice device in InputSystem.devices)
            if (device.enabled && device.layout == "Gamepad") { if (device.state is GamepadState s) state = s; return true; }
        return false;
    }
    public static bool IsGamepadEnabled() => s_gamepadEnabled;
    public static void SetGamepadEnabled(bool enabled) => s_gamepadEnabled = enabled;
    public static bool IsGamepadActive() => Pad(out _);
    public static void SetInputSwitchingMode(InputSource mode) => s_inputSwitchingMode = mode;

    public static float GetJoyRightStickX() => Pad(out GamepadState s) ? s.rightStick.x : 0f;
    public static float GetJoyRightStickY() => Pad(out GamepadState s) ? -s.rightStick.y : 0f;
    public static Vector2 GetJoyRightStick() => new(GetJoyRightStickX(), GetJoyRightStickY());
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    // Pressed this frame and not at the previous read.
    public static bool GetButtonDown(string name)
    {
        // Only "JoyButtonB" is mapped in this stub, so any other button name always reads as not
        // pressed. The game's ZInput keeps bindings for its many named buttons.
        if (!s_gamepadButtons.TryGetValue(name, out GamepadButton button)) return false;
        if (s_buttonsFrame != Time.frameCount)
        {
            s_buttonsFrame = Time.frameCount;
            s_buttonsBefore = s_buttonsNow;
            s_buttonsNow = Pad(out GamepadState s) ? s.buttons : 0u;
        }
        uint bit = 1u << (int)button;
        return (s_buttonsNow & bit) != 0 && (s_buttonsBefore & bit) == 0;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

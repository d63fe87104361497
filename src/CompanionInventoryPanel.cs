/*
 * Replaces the crafting pane of the inventory screen with an equipment panel while the open
 * container is a locally owned companion's pack. Each LateUpdate reads the open container through
 * reflection and closes the panel when that target is not valid. The UI is built once per
 * InventoryGui, then titles, capacity and slot icons are refreshed every frame. Slot clicks and
 * drops both go to UseSlot, which equips the dragged item or takes back worn gear. Closing saves
 * the pack and restores the crafting pane. Two Harmony postfixes rewrite the hover text shown over
 * companions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalvaTor;

public sealed class CompanionInventoryPanel : MonoBehaviour {
    private GameObject? _root;
    private InventoryGui? _gui;
    private FamilyActor? _actor;
    private TMP_Text? _title, _capacity, _feedback;
    /// <summary>
    /// Unscaled time until which a notice stays visible; after that LateUpdate puts the instruction
    /// text back.
    /// </summary>
    private float _noticeUntil;
    /// <summary>
    /// Frame of the last UseSlot call, so a click and a drop on the same frame act only once.
    /// </summary>
    private int _actionFrame = -1;
    /// <summary>
    /// Active state of the crafting pane before the panel hid it; Close restores it.
    /// </summary>
    private bool _craftWasActive;
    private readonly List<(string Slot, Image Icon, Image Background, TMP_Text Name, Button Button)> _slots = [];
    internal GameObject? Root => _root;
    internal FamilyActor? Actor => _actor;
    /// <summary>
    /// Private InventoryGui fields for the open container, the item being dragged and its source
    /// inventory. SetupDragItem is called with nulls to clear the drag.
    /// </summary>
    private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    private static readonly Color Gold = new(.92f, .72f, .35f), Ivory = new(.93f, .88f, .77f);

    private void LateUpdate() {
        // current is null when there is no InventoryGui or it is hidden, which closes the panel
        // below.
        var gui = InventoryGui.instance; Container? current = gui && InventoryGui.IsVisible() ? Current.GetValue(gui) as Container : null;
        var target = current ? current.GetComponent<FamilyActor>() : null;
        // Close checks both _root and _actor, so calling it every frame while nothing applies does
        // no harm.
        if (!gui || target == null || !target.LocalAuthority || target.Person == null || !target.Person.Alive || !DynastyPlugin.Instance.CanPlay) { Close(); return; }
        // A new InventoryGui instance makes the built UI invalid, because it was parented under
        // the old crafting pane's parent, so the panel is destroyed and rebuilt.
        if (_gui != gui) { Close(); if (_root) Destroy(_root); _root = null; _gui = gui; }
        if (_actor != target) {
            // The crafting state is captured only when no companion was shown before. A direct
            // switch between companions would otherwise record the pane as hidden.
            if (!_actor) _craftWasActive = gui.m_crafting.gameObject.activeSelf;
            _actor = target; _noticeUntil = 0; DynastyPlugin.Instance.Panel = false; DynastyPlugin.Instance.Select(target.Person);
        }
        // The hold is renewed each frame, but only while the brain is already holding for an
        // interaction.
        if (target.Brain.HoldingInteraction) target.Brain.HoldForInteraction();
        if (!_root) Build(gui);
        _root!.SetActive(true);
        ((RectTransform)_root.transform).anchoredPosition = gui.m_crafting.anchoredPosition;
        gui.m_crafting.gameObject.SetActive(false);
        var pack = target.Pack.GetInventory();
        _title!.text = target.Person.Name + " - Age " + ((int)target.Person.Age) + " years";
        // Weight is rounded up and capacity down. For example, weight 12.3, capacity 60.9 and 5
        // items in a 4x6 pack read "Carry 13 / 60    Storage 5 / 24".
        _capacity!.text = "Carry " + Mathf.CeilToInt(target.PackWeight) + " / " + Mathf.FloorToInt(target.Capacity) +
            "    Storage " + pack.NrOfItems() + " / " + pack.GetWidth() * pack.GetHeight();
        gui.m_containerName.text = target.Person.Name + "'s backpack";
        gui.m_containerWeight.text = Mathf.CeilToInt(target.PackWeight) + " / " + Mathf.FloorToInt(target.Capacity);
        var dragged = DragItem.GetValue(gui) as ItemDrop.ItemData;
        foreach (var entry in _slots) {
            var gear = target.Person.Worn(entry.Slot);
            var worn = gear == null ? null : FamilyGear.Build(gear);
            // An empty slot shows a stock item's icon at 0.2 alpha as a placeholder.
            var icon = Placeholder(entry.Slot);
            entry.Icon.sprite = worn?.GetIcon() ?? icon?.GetIcon();
            entry.Icon.color = new(1, 1, 1, worn == null ? .2f : 1);
            entry.Name.text = worn == null ? "Empty" : Localization.instance.Localize(worn.m_shared.m_name);
            // While an item is being dragged, slots it fits are lit in brown-gold.
            entry.Background.color = dragged != null && FamilyEquipment.Fits(entry.Slot, dragged)
                ? new(.46f, .35f, .13f, 1) : new(.12f, .105f, .08f, 1);
            entry.Button.interactable = FamilyState.CanBeEquipped(target.Person);
        }
        if (Time.unscaledTime >= _noticeUntil) { _feedback!.color = Ivory;
            _feedback.text = "Pick up an item from either inventory, then click its equipment slot. Click equipped gear to take it back.\nBackpack: 2x carry weight, 24 storage slots."; }
    }
    /// <summary>
    /// Maps a slot name to a stock prefab used only as a placeholder icon. Any unlisted slot, such
    /// as Backpack, falls to the default. Returns null if the prefab or its ItemDrop is not found.
    /// </summary>
    private static ItemDrop.ItemData? Placeholder(string slot) {
        var name = slot switch { "Weapon" => "SwordIron", "Tool" => "AxeStone", "Shield" => "ShieldWood",
            "Helmet" => "HelmetLeather", "Chest" => "ArmorLeatherChest", "Legs" => "ArmorLeatherLegs",
            "Cape" => "CapeDeerHide", _ => "Dynasties_Backpack" };
        return ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
    }
    internal void UseSlot(string slot) {
        // Both the Button click and the IDropHandler drop call this method, and the frame check
        // stops them from acting twice.
        if (_actionFrame == Time.frameCount) return;
        _actionFrame = Time.frameCount;
        if (!_actor || !_gui) return;
        try {
            // Equipping needs both the dragged item and the inventory it came from. The drag is
            // then cleared so the item does not stay on the cursor.
            if (DragItem.GetValue(_gui) is ItemDrop.ItemData item && DragInventory.GetValue(_gui) is Inventory inventory) {
                FamilyEquipment.Equip(_actor, slot, inventory, item);
                ClearDrag.Invoke(_gui, [null, null, 1]); Notice(slot + " equipped.", false);
            } else if (_actor.Person.Worn(slot) != null) { FamilyEquipment.Remove(_actor, slot); Notice(slot + " returned to your inventory.", false); }
            else Notice("Pick up a matching item, then click this slot.", false);
        } catch (Exception error) { Notice(error.Message, true); }
    }
    private void Notice(string message, bool error) {
        if (!_feedback) return;
        // Each notice stays up for seven seconds of unscaled time.
        _feedback.text = message; _feedback.color = error ? new(1f, .55f, .4f) : Gold; _noticeUntil = Time.unscaledTime + 7;
    }
    private void Close() {
        if (_root) _root.SetActive(false);
        if (_actor) {
            // The pack is saved and persisted only while the person is alive.
            if (_actor.Person.Alive) { _actor.SavePack(); DynastyPlugin.Instance.Persist(); }
            if (_gui) _gui.m_crafting.gameObject.SetActive(_craftWasActive);
        }
        _actor = null;
    }
    /// <summary>
    /// Copies the crafting pane's parent, anchors, pivot, position and size so the panel covers
    /// exactly the same area. It reuses that pane's "Bkg" sprite when one is found.
    /// </summary>
    private void Build(InventoryGui gui) {
        _slots.Clear();
        var root = new GameObject("DynastiesCompanionEquipment", typeof(RectTransform)).GetComponent<RectTransform>();
        _root = root.gameObject; root.SetParent(gui.m_crafting.parent, false);
        root.anchorMin = gui.m_crafting.anchorMin; root.anchorMax = gui.m_crafting.anchorMax; root.pivot = gui.m_crafting.pivot;
        root.anchoredPosition = gui.m_crafting.anchoredPosition; root.sizeDelta = gui.m_crafting.sizeDelta;
        var background = root.gameObject.AddComponent<Image>();
        var originalBackground = gui.m_crafting.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.sprite && i.name.Equals("Bkg", StringComparison.OrdinalIgnoreCase));
        if (originalBackground) { background.sprite = originalBackground.sprite; background.type = Image.Type.Sliced; }
        background.color = new(.12f, .095f, .065f, 1);
        _title = Label(root, "Equipment", 28, Gold, new(.055f, .915f), new(.95f, .99f));
        _capacity = Label(root, "", 18, Ivory, new(.055f, .845f), new(.95f, .915f));
        string[] slots = ["Weapon", "Tool", "Shield", "Backpack", "Helmet", "Chest", "Legs", "Cape"];
        for (int i = 0; i < slots.Length; i++) {
            // Slots sit in two columns of four rows. For example, i = 5 (Chest) gives left .515
            // and top .505, so the cell spans .515–.945 across and .36–.505 down.
            string slot = slots[i]; float left = .055f + i % 2 * .46f, top = .825f - i / 2 * .16f;
            var cell = Rect(slot, root, new(left, top - .145f), new(left + .43f, top));
            var image = cell.gameObject.AddComponent<Image>(); image.color = new(.12f, .105f, .08f, 1);
            var border = cell.gameObject.AddComponent<Outline>(); border.effectColor = new(.56f, .42f, .2f, .7f); border.effectDistance = new(1, -1);
            var button = cell.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            // Each lambda captures its own loop-local slot, so every button reports its own slot.
            button.onClick.AddListener(() => UseSlot(slot));
            var dropTarget = cell.gameObject.AddComponent<CompanionGearDrop>(); dropTarget.Panel = this; dropTarget.Slot = slot;
            Label(cell, slot, 18, Gold, new(.055f, .73f), new(.95f, .98f));
            var iconRect = Rect("Icon", cell, new(.05f, .12f), new(.36f, .73f));
            var icon = iconRect.gameObject.AddComponent<Image>(); icon.preserveAspect = true; icon.raycastTarget = false;
            var name = Label(cell, "Empty", 16, Ivory, new(.4f, .08f), new(.96f, .73f));
            name.enableAutoSizing = true; name.fontSizeMin = 12; name.fontSizeMax = 16;
            _slots.Add((slot, icon, image, name, button));
        }
        var action = Rect("Commands & work", root, new(.055f, .105f), new(.95f, .18f));
        var actionImage = action.gameObject.AddComponent<Image>(); actionImage.color = new(.3f, .23f, .12f, 1);
        var actionButton = action.gameObject.AddComponent<Button>(); actionButton.targetGraphic = actionImage;
        // _actor is read when the button is clicked, not when the panel is built.
        actionButton.onClick.AddListener(() => DynastyPlugin.Instance.Act(() => DynastyPlugin.Instance.GetComponent<CompanionConversation>().OpenCommands(_actor!)));
        Label(action, "Commands & work", 20, Gold, new(.04f, 0), new(.96f, 1));
        _feedback = Label(root, "", 18, Ivory, new(.055f, .02f), new(.95f, .1f));
        _feedback.enableAutoSizing = true; _feedback.fontSizeMin = 14; _feedback.fontSizeMax = 18;
    }
    private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max) {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // The anchors stretch the rect and its offsets are zeroed, so the rect fills exactly the
        // anchor box given.
        rect.SetParent(parent, false); rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = rect.offsetMax = Vector2.zero; return rect;
    }
    private TMP_Text Label(Transform parent, string value, int size, Color color, Vector2 min, Vector2 max) {
        // Reads the font from _gui, so LateUpdate must assign _gui before Build calls this method.
        var obj = Rect(value, parent, min, max).gameObject; obj.SetActive(false); var text = obj.AddComponent<TextMeshProUGUI>();
        text.font = _gui!.m_recipeDecription.font; obj.SetActive(true); text.fontSize = size; text.color = color;
        text.text = value; text.alignment = TextAlignmentOptions.MidlineLeft; text.raycastTarget = false; return text;
    }
    /// <summary>
    /// Restores the crafting pane and saves the pack before the panel's objects are removed.
    /// </summary>
    private void OnDestroy() { Close(); if (_root) Destroy(_root); }
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    private static class CharacterHover {
        /// <summary>
        /// Other players' companions get a fixed line. Local companions get name, age, work status
        /// and key hints for inventory and talking.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result) {
            if (__instance.GetComponent<FamilyActor>() is { } actor && !actor.LocalAuthority) __result = (actor.Person?.Name ?? "Villager") + "\nResident of another player's village";
            else if (__instance.GetComponent<FamilyActor>() is { Person: { } person })
                __result = Localization.instance.Localize(person.Name + " - Age " + ((int)person.Age) + " years\n" + CompanionWorkFeedback.Status(__instance.GetComponent<FamilyActor>()) +
                    "\n[<color=yellow><b>$KEY_Use</b></color>] Inventory & equipment\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Talk");
        }
    }
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class Hover {
        /// <summary>
        /// Same text as the Character hover, but for the companion's pack Container, which is what
        /// opens the inventory.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result) {
            if (__instance.GetComponent<FamilyActor>() is { } actor && !actor.LocalAuthority) __result = (actor.Person?.Name ?? "Villager") + "\nResident of another player's village";
            else if (__instance.GetComponent<FamilyActor>() is { Person: { } person })
                __result = Localization.instance.Localize(person.Name + " - Age " + ((int)person.Age) + " years\n" + CompanionWorkFeedback.Status(__instance.GetComponent<FamilyActor>()) +
                    "\n[<color=yellow><b>$KEY_Use</b></color>] Inventory & equipment\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Talk");
        }
    }
}

/// <summary>
/// Forwards drops onto an equipment slot to the panel. Build sets Panel and Slot when it creates
/// the cell.
/// </summary>
public sealed class CompanionGearDrop : MonoBehaviour, IDropHandler {
    internal CompanionInventoryPanel? Panel;
    internal string Slot = "";
    public void OnDrop(PointerEventData eventData) { Panel!.UseSlot(Slot); }
}

/*
 * Builds two pages of a partial panel: the summoning-altar page and the Requests board, both drawn
 * into the `_right` column. It also keeps keyboard and gamepad focus and scrolling usable on the
 * board. Before a rebuild, CaptureBoardFocus stores a key for the selected control, and
 * RestoreBoardFocus later reselects the control with that key. UpdateBoardInput handles Tab
 * cycling, PageUp/PageDown and right-stick scrolling, and scrolls a newly selected control into
 * view. NoticeServiceDetails uses NoticeTargets to list work targets within 40 metres of a board
 * and records the chosen target and product in fields shared with the rest of the panel.
 */
namespace ZalvaTor;

using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class FamilyPanel : MonoBehaviour
{
    /// <summary>
    /// The selection UpdateBoardInput last saw. A change from it triggers scroll-into-view, and it
    /// is the gamepad fallback when the live selection disappears.
    /// </summary>
    private GameObject _lastBoardSelection;
    /// <summary>
    /// Unscaled-time deadline. Each scroll input pushes it 0.25 s ahead, and BoardScrollInProgress
    /// reports true until it passes.
    /// </summary>
    private float _boardScrollUntil;
    /// <summary>
    /// Null until a site is previewed, and cleared whenever a different blueprint is chosen.
    /// </summary>
    private Vector3? _buildSite;
    /// <summary>
    /// Degrees. It starts from the player's yaw and gains 90 per rotate press, without wrapping.
    /// </summary>
    private float _buildYaw;
    private GameObject _root;
    private RectTransform _left;
    private RectTransform _right;
    private ScrollRect _leftScroll;
    private ScrollRect _rightScroll;
    private TMP_Text _notice;
    private TMP_Text _subtitle;
    private TMP_Text _panelTitle;
    private Button _refreshButton;
    private Button _createNoticeButton;
    private RectTransform _panelDivider;
    private TMP_FontAsset _font;
    private TMP_FontAsset _titleFont;
    private Button _buttonSource;
    private TMP_InputField _nameInput;
    private TMP_Text _status;
    private TMP_Text _workStatus;
    private float _noticeUntil;
    private Component _interactionAnchor;
    private int _treeChildrenPage;
    private HouseholdSite _homeDraft;
    private FamilyState _draftFamily;
    private bool _resetPageScroll;
    private int _noticeChoicePage;
    private float? _noticeRestoreScroll;
    private bool _noticeDraft;
    private bool _noticePaymentSet;
    private bool _noticeRestoreFocus;
    private TMP_InputField _noticeSearchInput;
    private Button _noticeReturnButton;
    private SettlementBoard _requestBoard;
    private int _noticePage;
	/// <summary>
	/// Offers designation buttons for treasury chests and nearby altars, then shows pending
	/// arrivals, recipe counts and the offering buttons. Each offering button is enabled only when
	/// Offering.Readiness returns an empty string.
	/// </summary>
	void AltarPage()
	{
        Heading(_right, "Summoning altar");
		Paragraph(_right, "Treasury: " + (WageTreasury.Chest ? "designated vanilla container" : "not designated") + ". Unrelated followers cost " + WageTreasury.Daily + " Coins per in-game day; family follows freely. Work uses paid contracts.");
        // Only household chests within 6 metres of the local player get a button.
        foreach (var container in SceneIndex.Get<Container>().Where(c => c && FamilyHome.IsHouseholdChest(c, true) && Vector3.Distance(Player.m_localPlayer.transform.position, c.transform.position) <= 6f))
        {
            var target = container;
            Action(_right, "Use " + target.name.Replace("(Clone)", "") + " as treasury", () => WageTreasury.Designate(target));
        }
        var altar = SummonAltar.Selected(); var f = Plugin.Family;
		// A null altar shows build instructions; otherwise the distance is rounded, so 5.6 m
		// displays as "6m".
		Paragraph(_right, !altar ? "Build a Dynasty Altar with the Hammer > Dynasties: 10 stone, 5 wood, 5 resin. Use it to designate an outdoor arrival point within 60 metres of your home." : "Arrival point: Dynasty Altar (" + Mathf.RoundToInt(Vector3.Distance(Player.m_localPlayer.transform.position, altar.transform.position)) + "m). Stand within 6 metres to offer.");
		Paragraph(_right, "Offer hospitality: " + Offering.Description + ". New arrivals find or build their own housing; prepared longhouse beds are optional. One offering per in-game day, shared by all altars.");
        foreach (var nearby in SceneIndex.Get<SummonAltar>().Where(a => a && a.Accessible && Vector3.Distance(Player.m_localPlayer.transform.position, a.transform.position) <= 6f))
        {
            // The already selected altar is skipped, so only other accessible altars within 6 m
            // offer to take over arrivals.
            var target = nearby; if (target != altar) Action(_right, "Use this nearby altar for arrivals", () => target.Designate());
        }
        foreach (var arrival in f.Residents.Where(p => p.ArrivalPending))
        {
            var reason = Settlement.ArrivalHousingIssue(arrival);
            // An empty reason means housing is acceptable, and ArrivalStarted then picks between
            // the two delivery messages. Model 0 reads as Man and any other value as Woman.
            Paragraph(_right, arrival.Name + " (" + (arrival.Model == 0 ? "Man" : "Woman") + "): " + (reason != "" ? "Awaiting suitable housing. " + reason : arrival.ArrivalStarted ? "Valkyrie delivery in progress." : "Awaiting a Valkyrie. Stay nearby and keep the landing and approach clear."));
        }
        Paragraph(_right, "Choose the arrival: Man, Woman, or Random (equal chance). This does not promise marriage; get to know eligible adults after they arrive.");
        // -1 is Random, 0 Man and 1 Woman. The button matching `_arrivalChoice` gets the
        // "[Selected] " prefix.
        var sex = Row(_right); foreach (var value in new[] { -1, 0, 1 }) { var selected = value; Action(sex, (_arrivalChoice == value ? "[Selected] " : "") + (value < 0 ? "Random" : value == 0 ? "Man" : "Woman"), () => _arrivalChoice = selected); }
        // Looks up the prefab's shared item name because CountItems counts by that name, giving
        // lines such as "label: 3 / 10".
        foreach (var (item, count, label) in Offering.Recipe) { var itemName = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name; Paragraph(_right, label + ": " + Player.m_localPlayer.GetInventory().CountItems(itemName) + " / " + count); }
        // Shown only while positive, formatted to two decimals, so 0.4567 prints as "0.46".
        var remaining = f.OfferingRemaining(Plugin.WorldDays); if (remaining > 0) Paragraph(_right, "Next offering in " + remaining.ToString("0.00") + " in-game days.");
        // An empty string means ready. Messages starting with "Next offering" are not repeated
        // here, so the countdown appears only once.
        var easyBlocker = Offering.Readiness(false); if (!easyBlocker.StartsWith("Next offering")) Paragraph(_right, easyBlocker == "" ? "Ready: an offering reserves a bed and invites one adult." : easyBlocker);
        Action(_right, "Offer hospitality - welcome a settler", () => Plugin.Offer(_arrivalChoice, false)).interactable = easyBlocker == "";
        // The courtship button appears only while there is no partner and the active member is at
        // least 18, and it uses its own Readiness(true) check.
        if (f.Partner == null && f.Active.Age >= 18f) { var courtBlocker = Offering.Readiness(true); Action(_right, "Offer hospitality - invite a courtship guest", () => Plugin.Offer(_arrivalChoice, true)).interactable = courtBlocker == ""; }
	}
    /// <summary>
    /// Only the Requests page counts. A wheel movement, a held left mouse button, a page key, or
    /// the right stick past 0.2 extends the deadline; with the last wheel tick at t=10.0, this
    /// returns true until 10.25.
    /// </summary>
    bool BoardScrollInProgress()
    {
        if (_page != "Requests") return false;
        if (Mathf.Abs(UnityEngine.Input.mouseScrollDelta.y) > 0.01f || UnityEngine.Input.GetMouseButton(0) || UnityEngine.Input.GetKey(KeyCode.PageUp) || UnityEngine.Input.GetKey(KeyCode.PageDown) || ZInput.IsGamepadEnabled() && ZInput.IsGamepadActive() && Mathf.Abs(ZInput.GetJoyRightStickY()) > 0.2f) _boardScrollUntil = Time.unscaledTime + 0.25f;
        return Time.unscaledTime < _boardScrollUntil;
    }
    /// <summary>
    /// Prefers an explicit NoticeFocusIdentity key, then an input field's index in `_noticeInputs`,
    /// then the button's label text. Buttons with the same label produce the same key, and the
    /// first match wins when focus is restored.
    /// </summary>
    string BoardFocusKey(Selectable control) => control.GetComponent<NoticeFocusIdentity>()?.Key ?? (control is TMP_InputField input ? "input:" + _noticeInputs.IndexOf(input) : "button:" + control.GetComponentInChildren<TMP_Text>()?.text);
    /// <summary>
    /// The stored key is cleared first. A new key is saved only on the Requests page, while the
    /// rendered view matches the current one, and when the selection lies inside the panel root.
    /// </summary>
    void CaptureBoardFocus()
    {
        _boardFocus = "";
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (_page != "Requests" || _renderedNoticeView != _noticeView || !selected || !selected.transform.IsChildOf(_root.transform)) return;
        if (selected.GetComponent<Selectable>() is Selectable control) _boardFocus = BoardFocusKey(control);
    }
    /// <summary>
    /// `rebuilt` tells it the controls were just recreated, so the old selection may no longer
    /// exist.
    /// </summary>
    void RestoreBoardFocus(bool rebuilt = false)
    {
        if (_page != "Requests" || !EventSystem.current) return;
        bool sameView = _renderedNoticeView == _noticeView;
        bool gamepad = ZInput.IsGamepadEnabled() && ZInput.IsGamepadActive();
        // With the same view and no rebuild, only gamepad users need help: a live selection is
        // kept, otherwise the last board selection is restored.
        if (sameView && !rebuilt)
        {
            if (!gamepad) return;
            var current = EventSystem.current.currentSelectedGameObject;
            if (current && current.activeInHierarchy) return;
            if (_lastBoardSelection && _lastBoardSelection.activeInHierarchy) { EventSystem.current.SetSelectedGameObject(_lastBoardSelection); return; }
        }
        // After a rebuild with nothing captured, mouse and keyboard users are left without a
        // forced selection.
        if (sameView && rebuilt && _boardFocus == "" && !gamepad) return;
        var items = _root.GetComponentsInChildren<Selectable>().Where(s => s.IsInteractable() && !(s is Scrollbar)).ToArray();
        var selected = EventSystem.current.currentSelectedGameObject;
        // Reselects only when the view changed or the selection is missing, inactive or outside
        // the root. It prefers the captured key, then the first control in the right column, then
        // any control.
        if (_renderedNoticeView != _noticeView || !selected || !selected.activeInHierarchy || !selected.transform.IsChildOf(_root.transform))
        {
            var focus = items.FirstOrDefault(s => _boardFocus != "" && BoardFocusKey(s) == _boardFocus) ?? items.FirstOrDefault(s => s.transform.IsChildOf(_right)) ?? items.FirstOrDefault();
            EventSystem.current.SetSelectedGameObject(focus ? focus.gameObject : null);
        }
        // Marking the view as rendered makes the next call see sameView.
        _renderedNoticeView = _noticeView;
        // Recording the selection after a same-view rebuild means UpdateBoardInput does not treat
        // it as a change and scroll it into view.
        if (sameView && rebuilt) _lastBoardSelection = EventSystem.current.currentSelectedGameObject;
    }
    void UpdateBoardInput()
    {
        if (_page != "Requests" || !_root || !EventSystem.current) return;
        RestoreBoardFocus();
        var events = EventSystem.current;
        var selected = events.currentSelectedGameObject;
        // While a text field has focus, page-key and stick scrolling are skipped below.
        bool editing = selected && selected.GetComponent<TMP_InputField>() is { isFocused: true };
        if (UnityEngine.Input.GetKeyDown(KeyCode.Tab))
        {
            var items = _root.GetComponentsInChildren<Selectable>().Where(s => s.IsInteractable() && !(s is Scrollbar)).ToArray();
            int index = Array.FindIndex(items, s => s.gameObject == selected);
            int direction = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift) ? -1 : 1;
            // Wraps around the list. With 5 items and no selection, forward gives (-1+1+5)%5=0,
            // the first item; backward from index 0 gives (0-1+5)%5=4, the last item.
            if (index < 0) index = direction > 0 ? -1 : 0;
            if (items.Length > 0) events.SetSelectedGameObject(items[(index + direction + items.Length) % items.Length].gameObject);
            selected = events.currentSelectedGameObject;
        }
        if (!editing)
        {
            // +1 for PageUp, -1 for PageDown, and 0 when both or neither are held.
            int keyboard = (UnityEngine.Input.GetKey(KeyCode.PageUp) ? 1 : 0) - (UnityEngine.Input.GetKey(KeyCode.PageDown) ? 1 : 0);
            float gamepad = ZInput.IsGamepadEnabled() && ZInput.IsGamepadActive() ? -ZInput.GetJoyRightStickY() : 0f;
            // Scrolls the column that holds the selection and defaults to the right column.
            var target = selected && selected.transform.IsChildOf(_left) ? _leftScroll : _rightScroll;
            // Velocity is zeroed first so ScrollRect inertia does not fight the computed position.
            if (keyboard != 0 || Mathf.Abs(gamepad) > 0.2f) { target.velocity = Vector2.zero; target.verticalNormalizedPosition = ConversationLayout.Scroll(target.verticalNormalizedPosition, target.content.rect.height, target.viewport.rect.height, keyboard, gamepad, Time.unscaledDeltaTime); }
        }
        if (selected && selected != _lastBoardSelection)
        {
            var target = selected.GetComponentInParent<ScrollRect>();
            if (target && selected.transform.IsChildOf(target.content))
            {
                // Forces a layout pass so the measured bounds reflect the current layout.
                Canvas.ForceUpdateCanvases();
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(target.viewport, selected.transform as RectTransform);
                var viewport = target.viewport.rect;
                // If the item's top is 120 and the viewport's top is 100, the amount is -20, which
                // moves the content down until the item's top edge is visible.
                float amount = bounds.max.y > viewport.yMax ? viewport.yMax - bounds.max.y : bounds.min.y < viewport.yMin ? viewport.yMin - bounds.min.y : 0f;
                target.content.anchoredPosition += Vector2.up * amount; target.verticalNormalizedPosition = Mathf.Clamp01(target.verticalNormalizedPosition);
            }
        }
        // While a gamepad is active, a null selection does not overwrite the last one, so
        // RestoreBoardFocus can still fall back to it.
        if (selected || !ZInput.IsGamepadActive()) _lastBoardSelection = selected;
    }
    /// <summary>
    /// Collects candidates for the current `_serviceTask`; Build and unknown tasks yield none. It
    /// then keeps player-placed, accessible pieces within 40 m of the board, nearest first.
    /// </summary>
    UnityEngine.Component[] NoticeTargets(SettlementBoard board)
    {
        // Plant uses active farm markers, Cook every cooking station, Refuel fireplaces that still
        // need fuel, and Repair pieces below 99.9% health.
        Component[] raw = _serviceTask switch { "Plant" => SceneIndex.Get<FarmMarker>().Where(m => m && m.Active).Cast<Component>().ToArray(), "Cook" => SceneIndex.Get<CookingStation>().Where(m => m).Cast<Component>().ToArray(), "Refuel" => SceneIndex.Get<Fireplace>().Where(m => m && FamilyHome.FuelNeeded(m) > 0).Cast<Component>().ToArray(), "Repair" => SceneIndex.Get<WearNTear>().Where(m => m && m.GetHealthPercentage() < .999f).Cast<Component>().ToArray(), _ => [] };
        return raw.Where(t => t && VillagePieceAccess.Allows(t) && (t.GetComponent<Piece>()?.IsPlacedByPlayer() ?? false) && Vector3.Distance(t.transform.position, board.transform.position) <= 40f && PrivateArea.CheckAccess(t.transform.position)).OrderBy(t => (t.transform.position - board.transform.position).sqrMagnitude).ToArray();
    }
    void NoticeServiceDetails(SettlementBoard board)
    {
        var targets = NoticeTargets(board);
        // The current target is marked with "> ". Picking one stores its fixture key and clears
        // the product so it is derived again below.
        NoticeChoices(targets.Select(target => ((_serviceTarget != "" && _serviceTarget == Settlement.Key(target) ? "> " : "") + NoticeTargetLabel(target), new Action(() => { _serviceTarget = Settlement.Fixture(target).Key; _serviceProduct = ""; }))));
        var selected = targets.FirstOrDefault(t => t && _serviceTarget != "" && Settlement.Key(t) == _serviceTarget);
        // For farms, fires and repairs the product follows from the target; cooking stations
        // instead need an explicit choice.
        if (selected is FarmMarker farm) _serviceProduct = FamilyFarming.Input(farm);
        if (selected is Fireplace fire) _serviceProduct = fire.m_fuelItem.name;
        if (selected is WearNTear) _serviceProduct = "Repair";
        if (selected is CookingStation station)
            foreach (var conversion in station.m_conversion.Where(c => c.m_to && c.m_from))
            {
                string product = conversion.m_to.name;
                Action(_right, (_serviceProduct == product ? "Selected: " : "") + "Cook " + RequestLabel(product) + " from " + RequestLabel(conversion.m_from.name), () => _serviceProduct = product);
            }
        if (_serviceTask == "Build")
        {
            foreach (var choice in BoardJobRules.Blueprints)
                Action(_right, (_blueprint == choice ? "Selected: " : "") + BoardJobRules.BlueprintLabel(choice), () => { _blueprint = choice; _buildSite = null; });
            Action(_right, "Preview site ahead of me", () => {
                // FourBedHome is previewed 10 m ahead of the player, every other blueprint 4 m
                // ahead.
                int distance = _blueprint == "FourBedHome" ? 10 : 4;
                var site = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * distance;
                // Throws when no floor height can be found, leaving the site unchanged.
                if (!BoardJobs.FloorHeight(site, Player.m_localPlayer.transform.eulerAngles.y, _blueprint, out float terrain)) throw new InvalidOperationException("Wait for terrain to load.");
                site.y = terrain; _buildYaw = Player.m_localPlayer.transform.eulerAngles.y; _buildSite = site; BoardJobPreview.Show(site, _buildYaw, _blueprint == "FourBedHome" ? 3.2f : 1.10f);
            }); Action(_right, "Rotate blueprint 90 degrees", () => { _buildYaw += 90f; if (_buildSite is Vector3 site) BoardJobPreview.Show(site, _buildYaw, _blueprint == "FourBedHome" ? 3.2f : 1.10f); });
            // The product is set to the blueprint name on every render of the Build page.
            Paragraph(_right, "Choose a site and supply the listed materials in your chest. The worker builds this blueprint; gathering materials and choosing a site automatically are not available yet."); Paragraph(_right, "Materials: " + string.Join(", ", Cottage.Cost(BoardJobs.Parts(_blueprint), true).Select(p => p.Value + " " + RequestLabel(p.Key)))); _serviceProduct = _blueprint;
        }
        // Build and Repair take no quantity; every other task gets a work-unit count limited to
        // 1–1000.
        if (_serviceTask != "Build" && _serviceTask != "Repair") { NoticeAmount("Work units", _requestQuantity, value => _requestQuantity = value, 1, 1000); Paragraph(_right, "Plant = plants; Cook = delivered meals; Refuel = fuel added. Full or changed targets pause the job."); }
        // The Build page places its own site, so the empty-target message applies only to the
        // other tasks.
        if (targets.Length == 0 && _serviceTask != "Build") Paragraph(_right, "No suitable work target within 40 metres of this board.");
    }
}

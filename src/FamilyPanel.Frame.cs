/*
 * Part of the family panel: it lays out the cottage-request page, decides each frame whether the
 * panel may stay open, and builds the overlay canvas the first time it is needed. Update closes
 * the panel once the player leaves the board or altar, builds the UI lazily, and refreshes status
 * lines every frame. It also packs the state each page shows into a signature string, so the
 * costly Rebuild runs only when that string changes, the dirty flag is set or a delayed search is
 * due. Rebuilds wait while a text field has focus or a board scroll is in progress.
 */
using System;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace ZalvaTor;

public sealed partial class FamilyPanel : MonoBehaviour {
    /// <summary>
    /// Fills the right column in three passes: designation buttons for nearby household chests,
    /// then messages and vacant-home offers for residents asking for a home, then one section per
    /// accessible plot, nearest first.
    /// </summary>
    void CottagesPage() {
        var f = Plugin.Family;
        Heading(_right, "Cottage requests");
        Help("Choose a three-bed timber cottage or four-bed settler home, each with a food chest and ventilated campfire. Place a vanilla chest or barrel and designate it here, preview its layout here, then approve it for a waiting resident or couple. The entrance faces the gathering place by default. The builder gathers reachable loose materials, splits marked fallen logs with an owned axe, contributes private supplies or buys nearby private surplus when affordable; you can also put the listed materials in that chest. The approved resident or couple builds during daylight when work is enabled. They keep their old beds until the home is ready.");
        // Chests that already carry a CottagePlot are skipped, so a chest is not offered for a
        // second plot; only chests within 6 m of the player are listed.
        foreach (var chest in SceneIndex.Get<Container>().Where(c => c && !c.GetComponent<CottagePlot>() && FamilyHome.IsHouseholdChest(c) && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= 6f)) {
            Paragraph(_right, "Nearby container: " + Localization.instance.Localize(chest.m_name));
            Action(_right, "Use for a three-bed cottage", () => Cottage.Designate(chest, false));
            Action(_right, "Use for a four-bed home", () => Cottage.Designate(chest, true));
        }
        // Materialized once because the requests are walked three times: for messages, vacant-home
        // offers and each plot's approve buttons.
        var requests = Cottage.Requests(f).ToArray();
        foreach (var s in requests)
            Paragraph(_right, s.Name + (f.Married(s) ? " and " + f.People.First(p => p.Id == s.Spouse).Name : "") + " would like a family home.");
        // Offers appear only for requesters with a live actor, and at most three vacant homes are
        // listed for each.
        foreach (var child in requests) if (Plugin.Actors.TryGetValue(child.Id, out var actor) && actor)
            foreach (var home in Settlement.VacantHomes(actor).Take(3))
                Action(_right, "Offer " + home.Name + " to " + child.Name, () => Settlement.AcceptVacantHome(actor, home));
        foreach (var plot in SceneIndex.Get<CottagePlot>().Where(p => p && p.Accessible).OrderBy(p => Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position))) {
            Heading(_right, plot.BedCount + "-bed home plot - " + Mathf.RoundToInt(Vector3.Distance(plot.transform.position, Player.m_localPlayer.transform.position)) + " m");
            if (plot.Completed) Paragraph(_right, "Finished. The construction chest is now spare storage."); else {
                // Progress is also the index of the next part: with 12 parts and Progress 5 this
                // shows "5 / 12 pieces built." and Parts[5].Stage; at Progress 12 that index would
                // be out of range, so the text becomes "Ready for inspection".
                Paragraph(_right, plot.Approved ? (plot.Paused ? "Paused. " : "") + plot.Progress + " / " + plot.Parts.Length + " pieces built. " + (plot.Progress < plot.Parts.Length ? plot.Parts[plot.Progress].Stage : "Ready for inspection") : "Awaiting approval. The marked preparation area permits natural tree, stump and small stone-boulder clearance and lowering up to 1.5 m. Builders need their own usable axe, pickaxe and hoe for the required work.");
                Paragraph(_right, "Remaining materials: " + plot.Materials + ". Add wood to light the completed fire.");
                // An empty string from SiteIssue or Problem means there is nothing to report, so
                // no paragraph is added.
                var site = plot.SiteIssue(!plot.Approved); if (site != "") Paragraph(_right, site);
                if (plot.Problem != "") Paragraph(_right, plot.Problem);
                Action(_right, "Preview cottage", plot.Preview);
                // Facing and rotation can change only before approval; facing the gathering place
                // calls Preview again so the new facing shows at once, and each requester gets
                // their own approve button.
                if (!plot.Approved) { Action(_right, "Face gathering place", () => { plot.FaceCenter(); plot.Preview(); }); Action(_right, "Rotate 90 degrees", plot.Rotate); foreach (var p in requests) Action(_right, "Approve for " + p.Name + (f.Married(p) ? " and spouse" : ""), () => plot.Approve(p)); }
                else Action(_right, plot.Paused ? "Resume construction" : "Pause construction", plot.Pause);
            }
        }
    }

    DynastyPlugin Plugin => DynastyPlugin.Instance;
    bool AtAltar => _interactionAnchor is SummonAltar;
    /// <summary>
    /// True only with an anchor and a local player, and only when InRange accepts the distance, the
    /// anchor's active state, and access granted by both the village piece rule and the ward check
    /// at the anchor.
    /// </summary>
    internal bool LocalSession => _interactionAnchor && Player.m_localPlayer && LocalInteractionRules.InRange(Vector3.Distance(Player.m_localPlayer.transform.position, _interactionAnchor.transform.position), _interactionAnchor.gameObject.activeInHierarchy, VillagePieceAccess.Allows(_interactionAnchor) && PrivateArea.CheckAccess(_interactionAnchor.transform.position, 0f, false, false));
    /// <summary>
    /// The anchor is set before the check because LocalSession reads it; the panel flag is set only
    /// after the check passes and the page is switched.
    /// </summary>
    internal void OpenAltar(SummonAltar altar) { _interactionAnchor = altar; if (!LocalSession) throw new InvalidOperationException("Stand beside an accessible Dynasty Altar."); SwitchPage("Arrivals"); Plugin.Panel = true; }
    /// <summary>
    /// Clears the panel flag before throwing, so the next Update hides the UI even if the caller
    /// swallows the exception.
    /// </summary>
    void RequireLocalSession() { if (!LocalSession) { Plugin.Panel = false; throw new InvalidOperationException("Return to the board or altar to use it."); } }
    void Update() {
        if (Plugin.Panel && !LocalSession) Plugin.Panel = false;
        if (!Plugin.Panel || !Player.m_localPlayer) { if (_root) _root.SetActive(false); return; }
        // Waits for InventoryGui because Build borrows its fonts, button and sprites; showing a
        // hidden root again sets the dirty flag so the content is rebuilt.
        if (!InventoryGui.instance) return; if (!_root) Build(); if (!_root.activeSelf) { _root.SetActive(true); _dirty = true; } UpdateNativeScale();
        // A new notice stays visible for 8 seconds of unscaled time, so it still expires while the
        // game is paused; after that the footer shows key hints.
        if (_lastNotice != Plugin.Notice) { _lastNotice = Plugin.Notice; _noticeUntil = Time.unscaledTime + 8f; }
        _notice.text = Time.unscaledTime < _noticeUntil && !string.IsNullOrEmpty(_lastNotice) ? _lastNotice : _page == "Requests" && _noticeView != "Browse" ? "Escape goes back | Drafts are kept until posted or discarded" : "Escape closes";
        var f = Plugin.Family; UpdateTabs();
        // Health, affection and activity change constantly, so they are written every frame
        // instead of waiting for a rebuild.
        if (_status && Plugin.Selected != null && Plugin.Actors.TryGetValue(Plugin.Selected.Id, out var roster) && roster)
            _status.text = "Affection " + roster.Person.Affection + "/100  |  Health " + Mathf.CeilToInt(roster.Body.GetHealth()) + "/" + (int)roster.Body.GetMaxHealth() + "  |  " + roster.Activity;
        if (_workStatus && Plugin.Selected != null && Plugin.Actors.TryGetValue(Plugin.Selected.Id, out var working) && working) _workStatus.text = working.WorkDetails;
        else if (_workStatus && Plugin.Selected != null && BackgroundTimber.Status.TryGetValue(Plugin.Selected.Id, out var status)) _workStatus.text = status;
        _subtitle.text = f == null ? "Build a home. Begin a family." : f.Active.Name + "   |   Generation " + f.Generation + "   |   " + (f.Heir == null ? "No eligible heir  -  ordinary respawn" : "Heir: " + f.Heir.Name + "  -  succession active");
        if (_page == "Requests") _subtitle.text = "Local requests | Work, trade and rewards";
        // Joins every value the resident pages display; any change to one of them gives a new
        // string and triggers one rebuild.
        var signature = f == null ? "none" : f.ActiveId + ":" + f.PregnancyMother + ":" + f.PendingHeir + ":" + string.Join(";", f.People.Select(p => p.Id + p.Remains)) + ":" + Plugin.Selected?.Id + ":" + string.Join(";", f.Residents.Select(p => p.Id + p.HomeProject + p.Name + p.StageName(Plugin.ElderAge.Value) + (int)p.Age + p.Affection + p.Order + p.CombatMode + Plugin.WorkRange + p.CameOfAge + p.Works + p.WorkPriority + p.AllowRichMeals + (p.RecoverySeconds > 0f) + string.Join(",", p.Gear?.Select(g => g.Slot + g.Prefab + g.Quality) ?? Enumerable.Empty<string>()) + _slot + (Plugin.Actors.TryGetValue(p.Id, out var a) && a && a.Overloaded)));
        // On the Requests page the signature is replaced, not extended, so resident changes there
        // do not force a rebuild.
        if (_page == "Requests" && f != null) signature = f.ActiveId + ":posters:" + string.Join(";", f.People.Select(p => p.Id + ":" + p.Name));
        else if (Plugin.Selected != null) signature += ":near:" + Plugin.Near(Plugin.Selected);
        // Also records whether the player is within 6 m of the board, so walking in or out of
        // range rebuilds the page.
        if (f != null && _page == "Requests") signature += ":requests:" + string.Join(";", f.Requests.Select(q => q.Id + q.State + q.Delivered + q.Earned + q.Paid + q.Refund + q.Refunded + q.Worker + q.Blocker + ((_requestBoard && q.Board.Key == Settlement.Key(_requestBoard) && NoticeCollectibleGoods(q)).ToString()))) + ":near:" + (_requestBoard && Vector3.Distance(Player.m_localPlayer.transform.position, _requestBoard.transform.position) <= 6f);
        if (f != null && _page != "Requests") signature += ":homes:" + f.History.Count + f.Homes.Count + f.HouseholdPregnancies.Count;
        if (f != null && _page == "Requests" && _noticeBoardView == "Offers")
            signature += ":offers:" + (_requestBoard ? string.Join(";", BoardOffers().Select(o => o.Id)) : string.Join(";", f.ServiceOffers.Select(o => o.Id)));
        // A focused search field whose due time has passed triggers a rebuild; the due time is set
        // to infinity below, so each search fires once.
        var timedSearch = _noticeSearchInput && _noticeSearchInput.isFocused && Time.unscaledTime >= _noticeSearchDue;
        if (!BoardScrollInProgress() && (_dirty || signature != _signature || timedSearch) && !(_nameInput && _nameInput.isFocused) && (!_noticeInputs.Any(input => input && input.isFocused) || timedSearch)) {
            // The caret is saved so that, after the rebuild, the search field can be focused again
            // with the caret where it was.
            var commit = timedSearch; var caret = timedSearch ? _noticeSearchInput.caretPosition : 0; _noticeSearchDue = float.PositiveInfinity; _signature = signature; _dirty = false;
            CaptureBoardFocus();
            Rebuild(); RestoreBoardFocus(true); RestoreNoticeNavigation();
            if (commit && _noticeSearchInput) { _noticeSearchInput.Select(); _noticeSearchInput.ActivateInputField(); _noticeSearchInput.caretPosition = caret; }
        }
        UpdateBoardInput();
    }
    void UpdateNativeScale() {
        if (!_root) return; var scale = _root.GetComponent<CanvasScaler>();
        // Scales against a 1240 by 870 reference layout, using the game's own scale read through
        // NativeScaleField, or 1 when that value is not available.
        scale.scaleFactor = ConversationLayout.PanelScale(Screen.width, Screen.height, 1240f, 870f, NativeScaleField?.GetValue(null) as float? ?? 1f);
    }
    void Build() {
        // Sets the dirty flag and clears the signature so the first Update after Build always
        // rebuilds the content.
        _dirty = true; _signature = ""; var native = InventoryGui.instance; _font = native.m_recipeDecription.font; _titleFont = native.m_recipeName.font; _buttonSource = native.m_craftButton;
        _root = new GameObject("DynastiesFamilyPanel", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // A sorting order of 30000 draws this canvas above overlay canvases with a lower order.
        var canvas = _root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
        // Constant pixel size leaves the panel's size to the scale factor set by
        // UpdateNativeScale.
        var scaler = _root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; UpdateNativeScale();
        var shade = Rect("Shade", _root.transform); Fill(shade); shade.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .55f);
        var family = Rect("Family", _root.transform); family.anchorMin = family.anchorMax = new(.5f, .5f); family.sizeDelta = new(1240, 870);
        var familyImage = family.gameObject.AddComponent<Image>();
        // Picks the largest "Bkg" wood-panel sprite from the inventory and crafting panels,
        // skipping mask sprites; if none is found, a flat dark brown fill is used.
        var nativePanel = native.m_player.GetComponentsInChildren<Image>(true).Concat(native.m_crafting.GetComponentsInChildren<Image>(true)).Where(i => i.sprite && !i.sprite.name.EndsWith("_mask", StringComparison.Ordinal) && i.name.Equals("Bkg", StringComparison.OrdinalIgnoreCase) && i.sprite.name.StartsWith("woodpanel_", StringComparison.Ordinal)).OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height).FirstOrDefault();
        if (nativePanel) { familyImage.sprite = nativePanel.sprite; familyImage.type = Image.Type.Sliced; familyImage.color = nativePanel.color; }
        else familyImage.color = new(.10f, .075f, .045f, .99f);
        var inset = Rect("Inset", family); Fill(inset, 18); inset.gameObject.AddComponent<Image>().color = new(.055f, .05f, .04f, .88f);
        _panelTitle = Text(family, "ZalvaTor", 39, Gold, true); Place(_panelTitle.rectTransform, 35, 22, 760, 54);
        _subtitle = Text(family, "", 21, Ivory); Place(_subtitle.rectTransform, 37, 77, 1135, 30);
        Place(Button(family, "Close [Escape]", () => Plugin.Panel = false).GetComponent<RectTransform>(), 1000, 28, 200, 42);
        _refreshButton = Button(family, "Refresh", () => _dirty = true); Place(_refreshButton.GetComponent<RectTransform>(), 830, 28, 155, 42);
        // The request is created inside Plugin.Act after the session check, and the dirty flag is
        // set either way so the page reflects the outcome.
        _createNoticeButton = Button(family, "Create request", () => { Plugin.Act(() => { RequireLocalSession(); BeginNotice(); }); _dirty = true; }); Place(_createNoticeButton.GetComponent<RectTransform>(), 795, 28, 190, 42);
        BuildTabs(family);
        _panelDivider = Rect("Divider", family); Place(_panelDivider, 35, 174, 1170, 2); _panelDivider.gameObject.AddComponent<Image>().color = new(.63f, .42f, .16f, .8f);
        (_leftScroll, _left) = Scroll(family, 35, 192, 290, 580); (_rightScroll, _right) = Scroll(family, 354, 192, 847, 580);
        var feedback = Rect("Feedback", family); Place(feedback, 35, 789, 1170, 52); feedback.gameObject.AddComponent<Image>().color = new(.17f, .125f, .065f, 1);
        _notice = Text(feedback, "", 20, Gold); Fill(_notice.rectTransform, 10);
    }
}

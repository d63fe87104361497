/*
 * Builds the family panel's contents from scratch on each rebuild. Rebuild clears both columns and
 * forgets the widgets of the previous build. It then picks what to show from plugin support, load
 * and network state, whether a family exists, and the current page, and finally restores both
 * scroll positions after a forced layout pass. The small static and instance helpers below
 * assemble every widget from bare RectTransforms plus Unity layout components. Buttons made
 * through Action run their work inside Plugin.Act after a local-session check and then set _dirty.
 * Family-tree buttons go through TreeAction instead.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalvaTor
{
    public sealed partial class FamilyPanel : MonoBehaviour
    {
        /// <summary>
        /// Scroll positions are read before Clear destroys the old children. An empty column counts
        /// as fresh and starts at the top (1 is the top for a vertical normalized position).
        /// </summary>
        private void Rebuild()
        {
            // Saving refreshes the selected resident's task page after player input. Preserve
            // those scroll positions; only a fresh panel/page should begin at its top.
            float leftPosition = _left.childCount == 0 ? 1f : _leftScroll.verticalNormalizedPosition,
                rightPosition = _resetPageScroll || _right.childCount == 0 ? 1f : _rightScroll.verticalNormalizedPosition;
            // The page-reset request applies to this one rebuild only.
            _resetPageScroll = false;
            // Every widget reference from the last build points at an object being destroyed, so
            // each is nulled or cleared here and only reassigned if the new page builds that
            // widget again.
            Clear(_left); Clear(_right);
            _nameInput = null; _status = null; _workStatus = null; _noticeInputs.Clear();
            _noticeSearchInput = null; _noticeReturnButton = null;
            // These gates run in order and each one ends the rebuild with a single message.
            // Unsupported play, a non-empty load error, a networked attach in progress and CanPlay
            // being false all come before any family content.
            if (!Plugin.IsSupported) {
                Paragraph(_right, "Hosted friends play requires Multiplayer.EnableHostedAlpha on the host and every player. Dedicated-server play is not ready.");
                return;
            }
            if (Plugin.LoadError != "") { Paragraph(_right, Plugin.LoadError); return; }
            if (Plugin.Network.Networked && Plugin.Network.Attaching) { Paragraph(_right, "Loading your village from the host..."); return; }
            if (!Plugin.CanPlay) { Paragraph(_right, "Your household will be here when you return."); return; }
            FamilyState family = Plugin.Family;
            // With no family yet, only the founding prompt and its start button are shown.
            if (family == null) {
                Heading(_right, "A place to return to");
                Paragraph(_right, "Choose a sheltered gathering place near your hearth. Build and designate a Dynasty Altar outside, then make an offering to welcome a guest and start your family.");
                Action(_right, "Begin my dynasty here", Plugin.StartFamily);
                Paragraph(_right, "Your family ages with the world. One Valheim day is one year of their lives, so a newborn reaches their teenage years after thirteen days. Raising them takes real time, and losing them costs it.");
                return;
            }
            Sidebar();
            // Companions, Social and Legacy share the resident header built below. Every other
            // page name gets its own builder, and any unmatched name falls through to RecordPage.
            if (_page != "Companions" && _page != "Social" && _page != "Legacy") {
                if (_page == "Requests") RequestsPage();
                else if (_page == "Work") WorkPage();
                else if (_page == "Meals") MealsPage();
                else if (_page == "Homes") HomesPage();
                else if (_page == "Storage") StockpilesPage();
                else if (_page == "Work areas") WorkAreasPage();
                else if (_page == "Settings") SettingsPage();
                else if (_page == "Construction") CottagesPage();
                else if (_page == "Arrivals") AltarPage();
                else if (_page == "Relationships") RelationshipsPage();
                else if (_page == "Equipment" || _page == "Appearance") {
                    // Both of these pages need a selected resident. Equipment additionally needs
                    // FamilyState.CanBeEquipped to accept them.
                    Person worn = Plugin.Selected;
                    if (worn == null) Paragraph(_right, "Select a resident.");
                    else if (_page == "Appearance") { NameEditor(worn); Appearance(worn); }
                    else if (!FamilyState.CanBeEquipped(worn)) Paragraph(_right, "This resident is too young to carry equipment.");
                    else Equipment(worn);
                }
                else RecordPage();
                // The canvas layout is forced first so that the content sizes reflect the new
                // children before the saved normalized positions are applied.
                Canvas.ForceUpdateCanvases();
                _leftScroll.verticalNormalizedPosition = leftPosition;
                _rightScroll.verticalNormalizedPosition = rightPosition;
                return;
            }
            Person p = Plugin.Selected;
            if (p != null) {
                Heading(_right, FamilyNames.FullName(p));
                Paragraph(_right, "Age: " + ((int)p.Age) + " years | " + p.StageName(Plugin.ElderAge.Value));
                IslandSettlement settlement = IslandSettlements.For(p);
                // The resident figure counts only living members of the settlement against
                // IslandRules.Capacity, for example "4/6".
                if (settlement != null) Paragraph(_right, "Independent settlement: " + settlement.Status + " | Food: " + settlement.Food + " | Wood: " + settlement.Count("Wood") + " | Residents: " + settlement.People.Count(x => x.Alive) + "/" + IslandRules.Capacity(settlement));
                if (p.BuildingHome) Paragraph(_right, "Building my approved home. Commands resume when it is finished.");
                Paragraph(_right, p.Model == 0 ? "Man" : "Woman");
                // The home label falls back from the resident's own home to the longhouse, then to
                // the plain gathering-place text.
                Paragraph(_right, "Home: " + (family.HomeOf(p)?.Name ?? family.Longhouse?.Name ?? "Gathering place") + (family.Married(p) ? " | Married to " + family.People.First(x => x.Id == p.Spouse).Name : ""));
                _status = Paragraph(_right, family.Relationship(p) + "  |  " + (string.IsNullOrEmpty(p.Temperament) ? "" : p.Temperament + "  |  ") + "Affection " + p.Affection + "/100  |  " + (Plugin.Actors.TryGetValue(p.Id, out var focusActor) && focusActor ? focusActor.Activity : "At home"));
                // commands is reassigned to each new row as buttons are grouped. Outside
                // Companions it stays the right column.
                RectTransform commands = _right;
                // Order buttons are hidden while the resident is building their home, matching the
                // notice above.
                if (_page == "Companions" && !p.BuildingHome) {
                    commands = Row(_right); Action(commands, "Follow", () => Plugin.SetOrder("Follow")); Action(commands, "Stay", () => Plugin.SetOrder("Stay")); Action(commands, "Home", () => Plugin.SetOrder("Home"));
                    // Combat commands and the order/combat readout start at age 13. Younger
                    // residents get the child notice instead.
                    if (p.Age >= 13) {
                        commands = Row(_right); Action(commands, "Attack", () => Plugin.CommandCombat("Attack")); Action(commands, "Defend", () => Plugin.CommandCombat("Defend")); Action(commands, "Passive", () => Plugin.CommandCombat("Passive")); Action(commands, "Retreat", () => Plugin.SetOrder("Retreat"));
                        Paragraph(_right, "Order: " + p.Order + "  /  Combat: " + p.CombatMode);
                    } else Paragraph(_right, "Children flee danger and stay out of combat, but can still be killed.");
                    // Both checks must pass, so an ElderAge setting below 18 never labels a minor
                    // as frail.
                    if (p.Age >= Plugin.ElderAge.Value && p.Age >= 18) Paragraph(_right, "Age has made " + p.Name + " frail. Elders keep out of fighting and grow weaker until their last years.");
                    // Bed status is shown from age 3. The distance from the bed to Plugin.Home is
                    // rounded to whole metres, so 12.6 displays as 13.
                    if (p.Age >= 3) Paragraph(_right, p.HasBed ? "Sleeps in a claimed bed, " + Mathf.RoundToInt(Vector3.Distance(FamilyHome.BedSpot(p), Plugin.Home)) + " metres from the gathering place." : "Has no bed. Build one near the gathering place and they will claim it at nightfall.");
                    // The travel problem shows only until the actor's TravelProblemUntil time
                    // passes.
                    if (focusActor && Time.time < focusActor.TravelProblemUntil) Paragraph(_right, focusActor.TravelProblem);
                    commands = Row(_right); Action(commands, "Assign work", () => SwitchPage("Work")); Action(commands, "Equipment & pack", () => SwitchPage("Equipment"));
                }
                if (_page == "Social") {
                    if (p.ArrivalPending) Paragraph(_right, "Awaiting arrival at the Dynasty Altar. Stay nearby and keep the landing space clear.");
                    if (!Plugin.Near(p)) Paragraph(_right, "Come within five metres to spend time together.");
                    // These lambdas capture p and family as they were at build time. RequireNear
                    // throws before any effect runs, so a click from too far away changes nothing.
                    Action(_right, "Spend time together  (+15 affection)", () => { RequireNear(p); family.Talk(p); string line = FamilyVoice.Line(p, FamilyVoice.Moment.Talk, Plugin.ElderAge.Value); Plugin.Say(p.Name + (string.IsNullOrEmpty(line) ? " enjoys your company." : ": " + line)); });
                    // The raspberry is checked before Gift and spent only after Gift returns, so a
                    // failed check leaves both affection and inventory unchanged.
                    Action(_right, "Give a raspberry  (+20 affection)", () => { RequireNear(p); if (!Plugin.Has("Raspberry", 1)) throw new InvalidOperationException("You need one raspberry to give this gift."); family.Gift(p); Plugin.Spend("Raspberry", 1); Plugin.Say(p.Name + " appreciates your gift."); });
                    // The marriage button exists only while CanCourt allows the active member to
                    // court this resident.
                    if (family.CanCourt(family.Active, p)) Action(_right, "Ask to marry  (60 affection)", () => { RequireNear(p); family.Marry(p); FamilyAudio.Ceremony(); Plugin.Say("You and " + p.Name + " are now married."); });
                }
                // The ceremony section appears only for someone whose relationship to the player
                // reads "Child".
                if (_page == "Legacy" && family.Relationship(p) == "Child") {
                    Heading(_right, "Your child");
                    if (p.CameOfAge) Paragraph(_right, "Coming-of-age ceremony completed. Eligible for succession.");
                    else if (p.Age < 13) Paragraph(_right, "The ceremony becomes available at age 13. Current age: " + (int)p.Age + ".");
                    else if (!Plugin.Near(p)) Paragraph(_right, "Come within five metres of " + p.Name + " to hold the ceremony. You can also talk to them directly with Shift + E.");
                    if (p.Age >= 13 && !p.CameOfAge) {
                        // The ceremony uses two clicks. The first click stores the child's id in
                        // _ceremony and requests a scroll reset, so the next rebuild shows the
                        // warning and confirm buttons at the top. Interactability reflects
                        // distance only at build time, which is why each click still calls
                        // RequireNear.
                        if (_ceremony != p.Id) Action(_right, "Hold coming-of-age ceremony", () => { RequireNear(p); _ceremony = p.Id; _resetPageScroll = true; }).interactable = Plugin.Near(p);
                        else {
                            Paragraph(_right, "Your next death will end your current character's life. You will continue as your oldest eligible child, inheriting 25% of post-death skills.");
                            // Confirming or declining both clear _ceremony, which returns the
                            // section to its first-step button on the next rebuild.
                            Action(_right, "Confirm ceremony and enable succession", () => { RequireNear(p); family.ComeOfAge(p); _ceremony = ""; FamilyAudio.Ceremony(); Plugin.Say(p.Name + " has come of age. Your legacy has an heir."); }).interactable = Plugin.Near(p);
                            Action(_right, "Not yet", () => _ceremony = "");
                        }
                    }
                }
            }
            // Legacy still shows its family section without a selection. The other two shared
            // pages stop at this prompt.
            if (p == null && _page != "Legacy") Paragraph(_right, "Select a resident from the sidebar.");
            if (_page == "Legacy") {
                Heading(_right, "Family & succession");
                Paragraph(_right, family.Heir == null ? "No eligible heir. Select a child in the sidebar to view their coming-of-age ceremony." : "Heir: " + family.Heir.Name);
                // A pending pregnancy replaces the planning controls. Planning otherwise needs a
                // partner and an active member aged 18 or more.
                if (family.PregnancyMother != "") Paragraph(_right, "Your family is expecting a child.");
                else if (family.Partner != null && family.Active.Age >= 18) {
                    // An empty readiness string means a child can be planned. Any other text is
                    // shown as the reason and disables the button.
                    string blocked = Settlement.PlayerChildReadiness();
                    Paragraph(_right, blocked == "" ? "Your family home has room for a child. Each pregnancy requires approval." : blocked);
                    Action(_right, "Together, choose to have a child", Settlement.PlanPlayerChild).interactable = blocked == "";
                }
            }
            // Same layout-then-restore step as the early-return pages use.
            Canvas.ForceUpdateCanvases(); _leftScroll.verticalNormalizedPosition = leftPosition; _rightScroll.verticalNormalizedPosition = rightPosition;
        }
        /// <summary>
        /// Edits a resident's name. The draft in _rename survives rebuilds while the same person
        /// stays selected, and selecting someone else reseeds it from their current name.
        /// </summary>
        private void NameEditor(Person person)
        {
            Heading(_right, "Name");
            if (_renameFor != person.Id) { _renameFor = person.Id; _rename = person.Name; }
            _nameInput = Input(_right, _rename); _nameInput.onValueChanged.AddListener(value => _rename = value);
            // The draft is reset to person.Name after Rename, and the live actor's body name is
            // updated if that actor exists.
            Action(_right, "Save name", () => { Plugin.Family.Rename(person, _rename); _rename = person.Name; if (Plugin.Actors.TryGetValue(person.Id, out var actor) && actor) actor.Body.m_name = person.Name; Plugin.Say("Companion name saved: " + person.Name + "."); });
        }
        /// <summary>
        /// Adds four appearance selectors (three for a resident with Model 1) followed by a note.
        /// Each selector passes -1 or +1 to a change callback.
        /// </summary>
        private void Appearance(Person person)
        {
            Heading(_right, "Appearance");
            AppearanceChoice("Hair: " + FamilyAppearance.StyleName(person.HairStyle), direction => FamilyAppearance.CycleStyle(person, false, direction));
            // The beard selector is offered only for Model 0, the model shown as "Man" on the
            // resident header.
            if (person.Model == 0) AppearanceChoice("Beard: " + FamilyAppearance.StyleName(person.BeardStyle), direction => FamilyAppearance.CycleStyle(person, true, direction));
            // The new index wraps in both directions. With five colours, index 0 stepping -1 gives
            // (0 - 1 + 5) % 5 = 4, and index 4 stepping +1 gives 0.
            AppearanceChoice("Hair color: " + FamilyAppearance.HairColors[FamilyAppearance.HairIndex(person)].Item1, direction => FamilyAppearance.Change(person, look => look.HairColor = (FamilyAppearance.HairIndex(person) + direction + FamilyAppearance.HairColors.Length) % FamilyAppearance.HairColors.Length));
            AppearanceChoice("Skin tone: " + FamilyAppearance.SkinTones[FamilyAppearance.SkinIndex(person)].Item1, direction => FamilyAppearance.Change(person, look => look.SkinTone = (FamilyAppearance.SkinIndex(person) + direction + FamilyAppearance.SkinTones.Length) % FamilyAppearance.SkinTones.Length));
            Paragraph(_right, "Changes apply immediately and save automatically. Helmets can hide hair and beards.");
        }
        /// <summary>
        /// Lays out one selector row as a "&lt;" button, a caption that takes all leftover width,
        /// and a "&gt;" button.
        /// </summary>
        private void AppearanceChoice(string caption, Action<int> change)
        {
            RectTransform row = Row(_right); var previous = Action(row, "<", () => change(-1)); var text = Text(row, caption, 22, Ivory); text.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            var layout = text.gameObject.AddComponent<LayoutElement>(); layout.minWidth = 0; layout.preferredWidth = 0; layout.flexibleWidth = 1;
            // Action gives buttons a flexible width of 1, so both arrows are overridden to a fixed
            // 48 wide that does not grow.
            var next = Action(row, ">", () => change(1)); foreach (var button in new[] { previous, next }) { var size = button.GetComponent<LayoutElement>(); size.minWidth = size.preferredWidth = 48; size.flexibleWidth = 0; }
        }
        /// <summary>
        /// The open button needs the player nearby and a live actor with a pack. It closes the
        /// panel before handing the pack to the game's inventory screen.
        /// </summary>
        private void Equipment(Person p)
        {
            Heading(_right, "Inventory & equipment");
            Paragraph(_right, "Use the companion directly to open their carried items and equipment together. Weapon, work tool, armour and backpack each have a visible slot.");
            Paragraph(_right, "Craft a Companion backpack at a workbench: 8 leather scraps, 4 deer hide and 5 wood. It doubles carrying weight and expands storage to 24 slots.");
            Action(_right, "Open " + p.Name + "'s inventory & equipment", () => { RequireNear(p); if (!Plugin.Actors.TryGetValue(p.Id, out var actor) || !actor || !actor.Pack) throw new InvalidOperationException("Their inventory is unavailable right now."); Plugin.Panel = false; InventoryGui.instance.Show(actor.Pack, 1); });
        }
        /// <summary>
        /// _helpPage holds the name of the page whose help is open. Opening a different page hides
        /// the help without a reset, because the comparison no longer matches.
        /// </summary>
        private void Help(string text)
        {
            Action(_right, _helpPage == _page ? "Hide help" : "How this works", () => _helpPage = _helpPage == _page ? "" : _page);
            if (_helpPage == _page) Paragraph(_right, text);
        }
        /// <summary>
        /// Throws to abort the surrounding click handler when the player is not near the resident.
        /// </summary>
        private void RequireNear(Person p) { if (!Plugin.Near(p)) throw new InvalidOperationException("Come within five metres of " + p.Name + " first."); }
        private void Heading(Transform parent, string text) => Height(Text(parent, text, 29, Gold, true).gameObject, 42);
        private TMP_Text Paragraph(Transform parent, string text) { var value = Text(parent, text, 22, Ivory); value.gameObject.AddComponent<LayoutElement>().minHeight = 35; return value; }

        /// <summary>
        /// Every click runs the action inside Plugin.Act behind RequireLocalSession, then sets
        /// _dirty. The button fills its row's width at the given height.
        /// </summary>
        private UnityEngine.UI.Button Action(Transform parent, string caption, Action action, float height = 46)
        {
            var button = Button(parent, caption, () => { Plugin.Act(() => { RequireLocalSession(); action(); }); _dirty = true; }); Height(button.gameObject, height); button.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1; return button;
        }
        /// <summary>
        /// Styling comes from _buttonSource: sprite, colour and colour transitions. The label fills
        /// the button, inset by 6 on each side.
        /// </summary>
        private UnityEngine.UI.Button Button(Transform parent, string caption, Action action)
        {
            var obj = Rect(caption, parent); var image = obj.gameObject.AddComponent<Image>(); image.sprite = _buttonSource.image.sprite; image.type = Image.Type.Sliced; image.color = _buttonSource.image.color;
            var button = obj.gameObject.AddComponent<UnityEngine.UI.Button>(); button.targetGraphic = image; button.colors = _buttonSource.colors; button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
            button.onClick.AddListener(() => action()); var text = Text(obj, caption, 22, Ivory); text.alignment = TMPro.TextAlignmentOptions.Center; Fill(text.rectTransform, 6); return button;
        }
        /// <summary>
        /// Builds a 24-character text field. The RectMask2D on the inset viewport clips text that
        /// overflows the box.
        /// </summary>
        private TMP_InputField Input(Transform parent, string value)
        {
            var box = Rect("CompanionName", parent); box.gameObject.AddComponent<Image>().color = new Color(.15f, .12f, .08f); Height(box.gameObject, 46);
            var viewport = Rect("Viewport", box); Fill(viewport, 8); viewport.gameObject.AddComponent<RectMask2D>();
            var text = Text(viewport, "", 23, Ivory); Fill(text.rectTransform); var field = box.gameObject.AddComponent<TMP_InputField>(); field.textViewport = viewport; field.textComponent = text; field.fontAsset = _font; field.characterLimit = 24; field.text = value;
            return field;
        }
        /// <summary>
        /// The font is assigned while the object is inactive, then the object is enabled. Labels
        /// have raycasts off so they never block clicks meant for the widgets underneath them.
        /// </summary>
        private TMP_Text Text(Transform parent, string value, float size, Color color, bool heading = false) { var obj = Rect("Text", parent).gameObject; obj.SetActive(false); var text = obj.AddComponent<TextMeshProUGUI>(); text.font = heading ? _titleFont : _font; obj.SetActive(true); text.fontSize = size; text.color = color; text.text = value; text.textWrappingMode = TMPro.TextWrappingModes.Normal; text.raycastTarget = false; return text; }
        /// <summary>
        /// A horizontal row 46 high whose children share its width equally unless a child overrides
        /// its own LayoutElement.
        /// </summary>
        private static RectTransform Row(Transform parent) { var row = Rect("Commands", parent); var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>(); layout.spacing = 9; layout.childControlHeight = true; layout.childControlWidth = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false; Height(row.gameObject, 46); return row; }
        /// <summary>
        /// Returns the ScrollRect and the content transform that callers fill with widgets. The
        /// content is anchored to the top and grows to its preferred height, so scrolling is
        /// vertical and clamped to the content.
        /// </summary>
        private static (UnityEngine.UI.ScrollRect, RectTransform) Scroll(Transform parent, float x, float y, float width, float height)
        {
            var root = Rect("Scroll", parent); Place(root, x, y, width, height); var scroll = root.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            // The viewport stops 24 short of the right edge to leave room for the 16-wide
            // scrollbar. Its nearly transparent image gives the empty area a graphic that can
            // receive pointer events.
            var viewport = Rect("Viewport", root); Fill(viewport); viewport.offsetMax = new Vector2(-24, 0); viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .01f); viewport.gameObject.AddComponent<RectMask2D>();
            var content = Rect("Content", viewport); content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f, 1); content.sizeDelta = new Vector2(0, 0);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 10; layout.padding = new RectOffset(0, 12, 0, 15); layout.childControlWidth = true; layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 640;
            var bar = Rect("Scrollbar", root); bar.anchorMin = new Vector2(1, 0); bar.anchorMax = Vector2.one; bar.offsetMin = new Vector2(-16, 0); bar.offsetMax = Vector2.zero; bar.gameObject.AddComponent<Image>().color = new Color(.17f, .125f, .065f, 1); var area = Rect("SlidingArea", bar); Fill(area, 2); var handle = Rect("Handle", area); Fill(handle); var handleImage = handle.gameObject.AddComponent<Image>(); handleImage.color = Gold;
            var slider = bar.gameObject.AddComponent<UnityEngine.UI.Scrollbar>(); slider.handleRect = handle; slider.targetGraphic = handleImage; slider.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop; slider.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic }; scroll.verticalScrollbar = slider; scroll.verticalScrollbarVisibility = UnityEngine.UI.ScrollRect.ScrollbarVisibility.AutoHide;
            return (scroll, content);
        }
        /// <summary>
        /// SetParent with false keeps the new rect's local layout values instead of preserving its
        /// world position.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent) { var obj = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); obj.SetParent(parent, false); return obj; }
        /// <summary>
        /// Stretches a rect to its parent, inset by the same amount on every side.
        /// </summary>
        private static void Fill(RectTransform rect, float inset = 0) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = new Vector2(inset, inset); rect.offsetMax = new Vector2(-inset, -inset); }
        /// <summary>
        /// Anchors to the parent's top-left corner, with y measured downward from the top.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height) { rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.pivot = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); }
        private static void Height(GameObject obj, float height) { var layout = obj.AddComponent<LayoutElement>(); layout.minHeight = height; layout.preferredHeight = height; }
        /// <summary>
        /// Destroy takes effect later in the frame, so children are deactivated first, which drops
        /// them from layout groups before the rebuild's forced layout pass.
        /// </summary>
        private static void Clear(Transform parent) { foreach (Transform child in parent) { child.gameObject.SetActive(false); Object.Destroy(child.gameObject); } }

        private void OnDestroy() { if (_root) Object.Destroy(_root); }
        /// <summary>
        /// Tree navigation does not use Plugin.Act. Outside a local session it closes the panel
        /// instead of navigating.
        /// </summary>
        private void TreeAction(string caption, Action view) { var button = Button(_right, caption, () => { if (!LocalSession) { Plugin.Panel = false; return; } view(); _dirty = true; }); Height(button.gameObject, 46); button.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1; }
        private void NameRow(Person person, string relation) => TreeAction(relation + ": " + person.Name, () => _treePerson = person.Id);
        /// <summary>
        /// Shows one person's parents, spouse and children as buttons. Each button re-centres the
        /// tree on that person through _treePerson, and an unknown or cleared id falls back to the
        /// active member.
        /// </summary>
        private void FamilyTree()
        {
            FamilyState family = Plugin.Family;
            Person current = family.People.FirstOrDefault(p => p.Id == _treePerson) ?? family.Active;
            Heading(_right, "Family tree");
            Paragraph(_right, "Follow a name to explore their parents and children. This record includes departed and deceased relatives.");
            Heading(_right, current.Name);
            // Blank ids and self-references are dropped, and a person with both parents set to the
            // same id lists that parent once.
            string[] parents = new[] { current.ParentA, current.ParentB }.Where(id => id != "" && id != current.Id).Distinct().ToArray();
            if (parents.Length == 0) Paragraph(_right, "No parents recorded.");
            // A parent id with no matching record still produces a line, so the parent's existence
            // is not hidden.
            foreach (string id in parents) { Person parent = family.People.FirstOrDefault(p => p.Id == id); if (parent != null) NameRow(parent, "Parent"); else Paragraph(_right, "Parent: no surviving family record"); }
            Person spouse = family.People.FirstOrDefault(p => p.Id == current.Spouse);
            if (spouse != null) NameRow(spouse, "Spouse");
            // Children are filtered to living people, ordered oldest first, with ties broken by
            // name.
            Person[] directChildren = family.People.Where(p => p.Alive && p.Id != current.Id && (p.ParentA == current.Id || p.ParentB == current.Id)).OrderByDescending(p => p.Age).ThenBy(p => p.Name).ToArray();
            if (directChildren.Length == 0) Paragraph(_right, "No children recorded.");
            else { Heading(_right, "Children (" + directChildren.Length + ")"); _treeChildrenPage = Math.Min(_treeChildrenPage, (directChildren.Length - 1) / 12); foreach (Person child in directChildren.Skip(_treeChildrenPage * 12).Take(12)) NameRow(child, "Child"); if (_treeChildrenPage > 0) TreeAction("Previous children", () => _treeChildrenPage--); if ((_treeChildrenPage + 1) * 12 < directChildren.Length) TreeAction("More children", () => _treeChildrenPage++); }
            // The return button is offered whenever the tree is centred on someone other than the
            // active member.
            if (current.Id != family.ActiveId) TreeAction("Return to your branch", () => _treePerson = family.ActiveId);
        }
    }
}

/*
 * Builds the Homes, Relationships, Memorials and family record pages, plus the tab and sidebar
 * navigation around them. A home designation starts in BeginHome, which records a draft and the
 * nearby beds and chests. HomesPage then shows that draft as toggle buttons until it is saved,
 * cleared or cancelled; with no draft, it lists the existing homes. SwitchPage, Back, BuildTabs,
 * UpdateTabs and Sidebar share _page, _remembered and other view state, and several of them set
 * _dirty after changing it. Buttons that show the settlement overlay in the world also close the
 * panel by setting Plugin.Panel to false.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor {
  public sealed partial class FamilyPanel : MonoBehaviour {
    /// <summary>
    /// Starts a draft at the local player's current position, even when editing, which is why the
    /// edit button says "from my position". An edit keeps Id, Name and Starter and works on copies
    /// of the site's beds and storage, so toggling leaves the saved site untouched until Save. With
    /// two existing homes, a new family home is named "Family home 3".
    /// </summary>
    void BeginHome(bool longhouse, HouseholdSite edit = null) {
      var position = Player.m_localPlayer.transform.position;
      _draftFamily = Plugin.Family;
      _homeDraft = new HouseholdSite {
        Id = edit?.Id ?? Guid.NewGuid().ToString("N"),
        Name = edit?.Name ?? (longhouse ? "Longhouse" : $"Family home {Plugin.Family.Homes.Count + 1}"),
        Longhouse = longhouse, Starter = edit?.Starter ?? false, X = position.x, Y = position.y, Z = position.z,
        Beds = edit?.Beds.ToList() ?? new(), Chests = edit?.Storage.ToList() ?? new(),
      };
      // Candidate fixtures are gathered once, around the player, and reused on every redraw of the
      // draft page instead of being queried again.
      _homeBeds = Settlement.NearbyBeds(position);
      _homeChests = Settlement.NearbyChests(position);
    }

    void HomesPage() {
      var family = Plugin.Family;
      // _draftFamily records the family the draft was started for; if Plugin.Family is now a
      // different object, the draft is dropped so it cannot be designated into another family.
      if (!ReferenceEquals(_draftFamily, family)) _homeDraft = null;
      Heading(_right, "Homes");
      var row = _right;
      if (_homeDraft == null) {
        Paragraph(_right, "Stand inside a building to designate its beds and storage.");
        HomeAlerts();
        Help("Longhouses are optional shared housing. Settlers automatically claim vacant homes or build one-bed starter houses nearby; couples move into larger family homes once construction passes inspection. Children live with their parents; widowed residents keep their home. Your married household can also claim a vacant family home. Children need a spare bed in their parents' home, with a recovery interval after every birth.");
        Paragraph(_right, $"{family.Residents.Count()} companions / {family.PopulationLimit} population limit. Expected children reserve a place.");
        row = Row(_right);
        Action(row, family.Longhouse == null ? "Designate longhouse here" : "Edit longhouse here", () => BeginHome(true, family.Longhouse));
        if (family.Longhouse != null) Action(row, "Designate family home here", () => BeginHome(false));
      }
      // In draft mode the block ends with return, so the settlement list below is shown only when
      // no draft is open.
      if (_homeDraft != null) {
        var draft = _homeDraft;
        Help("Select roofed beds and chests within 12 metres. Family homes need two beds; longhouses need at least one unclaimed companion bed. Preview returns to this draft when you return to the board.");
        Heading(_right, $"Designating {(draft.Longhouse ? "the longhouse" : "a family home")}");
        _nameInput = Input(_right, draft.Name);
        _nameInput.characterLimit = 32;
        // Each change trims the name and removes angle brackets, which TMP rich-text tags need,
        // before storing it on the draft.
        _nameInput.onValueChanged.AddListener(value => draft.Name = value.Trim().Replace("<", "").Replace(">", ""));
        Paragraph(_right, $"{draft.Beds.Count} beds selected; {draft.Storage.Count()} chests selected.");
        var number = 0;
        // The Where(b => b) test uses Unity's bool conversion to skip beds destroyed since the
        // draft began, and numbering counts only the remaining ones.
        foreach (var bed in _homeBeds.Where(b => b)) {
          var fixture = Settlement.Fixture(bed);
          var key = fixture.Key; var selected = draft.Beds.Any(b => b.Key == key);
          // Beds are matched by Key. Homes with the draft's own Id are excluded, so an edited home
          // does not lock its own beds; a bed held by any other home disables its button.
          var owner = family.Homes.FirstOrDefault(h => h.Id != draft.Id && h.Beds.Any(b => b.Key == key));
          // Distances are measured from the draft's recorded position, not from where the player
          // stands now. The selected flag is captured when the button is drawn, so the click
          // removes or adds based on the state at that time.
          Action(_right, $"{(selected ? "[Selected] " : "[ ] ")}Bed {++number} - {Mathf.RoundToInt(Vector3.Distance(bed.transform.position, Settlement.Position(draft)))}m{(owner == null ? "" : $" (belongs to {owner.Name})")}",
            () => { if (selected) draft.Beds.RemoveAll(b => b.Key == key); else draft.Beds.Add(fixture); }, 46f).interactable = owner == null;
        }
        if (_homeBeds.Length == 0) Paragraph(_right, "No roofed, accessible beds found nearby.");
        number = 0;
        // Chests follow the same pattern as beds: destroyed ones are skipped and a chest claimed
        // by another home disables its button.
        foreach (var chest in _homeChests.Where(c => c)) {
          var fixture = Settlement.Fixture(chest);
          var owner = family.Homes.FirstOrDefault(h => h.Id != draft.Id && h.Storage.Any(c => c.Key == fixture.Key));
          Action(_right, $"{(draft.Storage.Any(c => c.Key == fixture.Key) ? "[Selected] " : "[ ] ")}Chest {++number} - {Mathf.RoundToInt(Vector3.Distance(chest.transform.position, Settlement.Position(draft)))}m{(owner == null ? "" : $" (belongs to {owner.Name})")}",
            () => { if (draft.Chests.Any(c => c.Key == fixture.Key)) draft.Chests.RemoveAll(c => c.Key == fixture.Key); else draft.Chests.Add(fixture); }, 46f).interactable = owner == null;
        }
        if (_homeChests.Length == 0) Paragraph(_right, "No accessible, closed chest under a roof found nearby.");
        // The draft stays in _homeDraft while the panel is closed, so reopening Homes resumes it
        // after the preview.
        Action(_right, "Preview selected fixtures in the world", () => { SettlementOverlay.Show(draft); Plugin.Panel = false; }, 46f);
        // Settlement.Status returns an empty string when the site meets its requirements; any
        // other text is shown as the unmet requirement.
        var requirement = Settlement.Status(draft);
        Paragraph(_right, requirement == "" ? "Building requirements met. Save to reserve these fixtures." : requirement);
        // Save hands the draft to Settlement.Designate and then closes it. Cancel only drops the
        // draft, so the family's homes stay as they were.
        row = Row(_right); Action(row, "Save designation", () => { Settlement.Designate(draft); _homeDraft = null; }, 46f);
        // Besides emptying both lists, clearing replaces draft.Chest with a new value.
        Action(row, "Clear selections", () => { draft.Beds.Clear(); draft.Chests.Clear(); draft.Chest = new(); }, 46f);
        Action(row, "Cancel", () => _homeDraft = null, 46f);
        return;
      }
      Heading(_right, "Settlement homes");
      // Only homes whose IndependentVillage is empty are listed under settlement homes.
      var settled = family.Homes.Where(h => h.IndependentVillage == "").ToArray();
      for (var i = 0; i < settled.Length; i++) {
        var site = settled[i];
        var residents = family.Occupants(site).ToArray();
        Heading(_right, $"{site.Name}{(site.Longhouse ? " (longhouse)" : "")}");
        Paragraph(_right, $"{site.Beds.Count} beds | {family.ExpectedChildren(site)} expected children | {(residents.Length == 0 ? "Vacant" : string.Join(", ", residents.Select(p => p.Name)))}");
        // The household report comes from the first resident who has an entry in Plugin.Actors; if
        // no resident has one, no report is shown.
        var monitored = residents.FirstOrDefault(p => Plugin.Actors.ContainsKey(p.Id));
        if (monitored != null) {
          Paragraph(_right, HouseholdReport.Describe(Plugin.Actors[monitored.Id]));
          Paragraph(_right, HouseholdReport.Beds(Plugin.Actors[monitored.Id]));
        }
        var problem = Settlement.Status(site);
        // A Status problem takes precedence. Otherwise a longhouse reads ready while residents are
        // fewer than beds (2 residents and 3 beds is ready, 3 and 3 is full), and a family home
        // reports whether it is vacant.
        Paragraph(_right, problem == "" ? site.Longhouse
          ? (residents.Length < site.Beds.Count ? "Ready to welcome companions." : "Longhouse full; new settlers find or build their own housing.")
          : residents.Length == 0 ? "Available: a waiting couple can claim this home; unmarried settlers can accept it through conversation." : "Home requirements met." : problem);
        Action(_right, $"Locate {site.Name} and its fixtures", () => { SettlementOverlay.Show(site); Plugin.Panel = false; }, 46f);
        Action(_right, $"Edit {site.Name} from my position", () => BeginHome(site.Longhouse, site), 46f);
        // Removal is offered only for vacant family homes. Child approval is offered only for
        // occupied family homes, and only when ChildReadiness returns an empty string; any other
        // text is shown instead.
        if (!site.Longhouse && residents.Length == 0) Action(_right, "Remove designation", () => family.RemoveHome(site), 46f);
        if (!site.Longhouse && residents.Length != 0) {
          var readiness = Settlement.ChildReadiness(site);
          if (readiness == "") Action(_right, $"Approve a child for {site.Name}", () => Settlement.PlanChild(site), 46f);
          else Paragraph(_right, readiness);
        }
      }
    }

    /// <summary>
    /// Index of the page group in _pages that contains the current page, or -1 if none does.
    /// </summary>
    int Section => Array.FindIndex(_pages, pages => pages.Contains(_page));
    /// <summary>
    /// Maps internal page names to sidebar labels; pages not listed show their own name.
    /// </summary>
    static string PageLabel(string page) => page switch {
      "Companions" => "Overview",
      "Family record" => "History",
      _ => page,
    };

    internal void OpenQuick() => Plugin.Panel = false;
    /// <summary>
    /// Ignores pages that belong to no section or that LocalInteractionRules disallows for the
    /// current AtAltar state. The page is remembered per section so its tab can reopen it, and
    /// scroll resets only on an actual change.
    /// </summary>
    internal void SwitchPage(string page) {
      var sectionIndex = Array.FindIndex(_pages, pages => pages.Contains(page));
      if (sectionIndex < 0 || !LocalInteractionRules.Page(page, AtAltar)) return;
      if (_page != page) _resetPageScroll = true;
      _page = page; _remembered[sectionIndex] = page; _dirty = true;
    }
    /// <summary>
    /// Undoes one level of in-panel navigation and returns true when it did so; false leaves the
    /// press to the caller. Notice views step back: Details or Kind go to Browse, Cancel to
    /// Details, Requirements to Kind, OfferDetails to Browse, Discard to _noticeDraftView, and any
    /// other view to Requirements.
    /// </summary>
    internal bool Back() {
      if (_page == "Requests" && _noticeView != "Browse") {
        if (_noticeView == "Discard") NoticeView(_noticeDraftView);
        else if (_noticeView == "OfferDetails") NoticeView("Browse");
        else NoticeView(_noticeView is "Details" or "Kind" ? "Browse" : _noticeView == "Cancel" ? "Details" : _noticeView == "Requirements" ? "Kind" : "Requirements");
        return true;
      }
      // After the notice views, the open slot is closed first, then any ceremony or funeral
      // confirmation.
      if (_slot != "") { _slot = ""; _dirty = true; return true; }
      if (_ceremony != "" || _funeral != "") { _ceremony = ""; _funeral = ""; _dirty = true; return true; }
      return false;
    }

    /// <summary>
    /// Creates one button per section at x = 35 + index × 390; index 2 sits at 815 and each is 375
    /// wide. A click reopens the section's remembered page if it is still allowed. Otherwise it
    /// falls back to Family record for index 2, or to Arrivals at the altar and Requests elsewhere.
    /// </summary>
    void BuildTabs(RectTransform window) => _pageButtons = _sections.Select((section, index) => {
      var button = Button(window, section, () => SwitchPage(LocalInteractionRules.Page(_remembered[index], AtAltar) ? _remembered[index] : index == 2 ? "Family record" : AtAltar ? "Arrivals" : "Requests"));
      Place(button.GetComponent<RectTransform>(), 35 + index * 390, 112, 375, 46); return button;
    }).ToArray();

    /// <summary>
    /// The notice board layout raises the scroll areas from 192 to 132 and makes them taller, 640
    /// instead of 580. Creating a request is enabled only beside a notice board and when
    /// Plugin.Network.Networked is false.
    /// </summary>
    void UpdateTabs() {
      var noticePage = _page == "Requests";
      _panelTitle.text = noticePage ? "Notice board" : "ZalvaTor";
      _refreshButton.gameObject.SetActive(!noticePage);
      _createNoticeButton.gameObject.SetActive(noticePage);
      _createNoticeButton.GetComponentInChildren<TMP_Text>().text = _noticeDraft ? "Resume draft" : "Create request";
      _createNoticeButton.interactable = BesideNoticeBoard && !Plugin.Network.Networked;
      Place(_panelDivider, 35, noticePage ? 116 : 174, 1170, 2);
      Place(_leftScroll.GetComponent<RectTransform>(), 35, noticePage ? 132 : 192, 290, noticePage ? 640 : 580);
      Place(_rightScroll.GetComponent<RectTransform>(), 354, noticePage ? 132 : 192, 847, noticePage ? 640 : 580);
      for (var i = 0; i < _pageButtons.Length; i++) {
        // The first tab button is never shown, and no tab buttons are shown on the Requests page.
        _pageButtons[i].gameObject.SetActive(i != 0 && _page != "Requests");
        // The active section uses the same gold tint as the selected sidebar entries.
        _pageButtons[i].image.color = i == Section ? new(1f, .79f, .41f) : _buttonSource.image.color;
      }
    }

    /// <summary>
    /// The Requests page gets its own sidebar. Other pages list the allowed pages of the current
    /// section, and the resident list appears only in section 0 or on Legacy.
    /// </summary>
    void Sidebar() {
      if (_page == "Requests") { NoticeSidebar(); return; }
      Heading(_left, _sections[Section]);
      foreach (var page in _pages[Section].Where(p => LocalInteractionRules.Page(p, AtAltar))) {
        var pageButton = Action(_left, PageLabel(page), () => SwitchPage(page));
        if (_page == page) pageButton.image.color = new(1f, .79f, .41f);
      }
      if (Section != 0 && _page != "Legacy") return;
      Heading(_left, "Residents");
      var people = Plugin.Family.Residents.ToArray();
      for (var i = 0; i < people.Length; i++) {
        var person = people[i];
        var personButton = Action(_left, $"{person.Name} - Age {(int)person.Age} ({person.StageName(Plugin.ElderAge.Value)})", () => {
          // Selecting a resident also loads their name into the rename buffer, closes any ceremony
          // or slot view and resets scrolling.
          Plugin.Select(person); _rename = person.Name; _renameFor = person.Id; _ceremony = ""; _slot = ""; _resetPageScroll = true;
        }, 52);
        if (person == Plugin.Selected) personButton.image.color = new(1f, .79f, .41f);
      }
      if (!Plugin.Family.Residents.Any()) Paragraph(_left, "No residents yet. Welcome a guest in Settlement > Arrivals.");
    }

    /// <summary>
    /// Picks the site to show in this order: the open draft when on Homes for the same family, then
    /// the selected resident's home, or the longhouse when nobody is selected, then the longhouse,
    /// then the first home. The count check above guarantees Homes[0] exists.
    /// </summary>
    void ShowHomesInWorld() {
      var family = Plugin.Family;
      if (family == null || family.Homes.Count == 0) { Plugin.Say("Designate a home in the Homes tab first."); return; }
      var site = _page == "Homes" && ReferenceEquals(_draftFamily, family) ? _homeDraft : null;
      site ??= Plugin.Selected == null ? family.Longhouse : family.HomeOf(Plugin.Selected);
      site ??= family.Longhouse ?? family.Homes[0];
      SettlementOverlay.Show(site); Plugin.Panel = false;
    }

    void HomeAlerts() {
      // Pairs every home with its Status text and keeps only those with a non-empty issue.
      var issues = Plugin.Family.Homes.Select(h => (home: h, issue: Settlement.Status(h))).Where(x => x.issue != "").ToArray();
      if (issues.Length == 0) return;
      Heading(_right, "Homes needing attention");
      foreach (var issue in issues) {
        Paragraph(_right, $"{issue.home.Name}: {issue.issue}");
        Action(_right, $"Locate problem in {issue.home.Name}", () => { SettlementOverlay.Show(issue.home); Plugin.Panel = false; }, 46f);
      }
    }

    void RelationshipsPage() {
      var family = Plugin.Family;
      Heading(_right, "Relationships");
      var row = _right;
      Heading(_right, "Marriage proposals");
      foreach (var bond in family.Bonds
          .Where(b => b.Proposed)) {
        // First throws if a bond's id is missing from People, so both ids of every proposed bond
        // must be present.
        var first = family.People.First(p => p.Id == bond.A);
        var second = family.People.First(p => p.Id == bond.B);
        Paragraph(_right, $"{first.Name} and {second.Name} would like to marry.");
        row = Row(_right);
        Action(row, "Approve marriage", () => family.ApproveMarriage(bond));
        // Deferring also lowers affection by 10, floored at 0, so 6 becomes 0.
        Action(row, "Not yet", () => { family.DeferMarriage(bond); bond.Affection = Mathf.Max(0, bond.Affection - 10); });
      }
      if (!family.Bonds.Any(b => b.Proposed)) Paragraph(_right, "No marriage proposals pending.");
      Heading(_right, "Companion relationships");
      // Dead pairs are skipped after Take, so fewer than 30 may appear. Status checks: spouse
      // first, then courtable with affection at least 40, then at least 20; affection 45 between a
      // pair that cannot court reads Friends.
      foreach (var bond in family.Bonds.OrderByDescending(b => b.Affection).Take(30)) {
        var first = family.People.First(p => p.Id == bond.A); var second = family.People.First(p => p.Id == bond.B);
        if (!first.Alive || !second.Alive) continue;
        var status = first.Spouse == second.Id ? "Married"
          : family.CanCourt(first, second) && bond.Affection >= 40 ? "Courting"
          : bond.Affection >= 20 ? "Friends" : "Acquaintances";
        Paragraph(_right, $"{first.Name} & {second.Name}: {status} ({bond.Affection}/100)");
      }
    }

    void RecordPage() {
      var family = Plugin.Family;
      if (_page == "Memorials") {
        if (family.People.Any(person => !person.Alive && person.Remains != "")) {
          Heading(_right, "Remembering our family");
          if (FamilyRemains.IsCarrying) Action(_right, "Place carried remains", FamilyRemains.Place);
          foreach (var deceased in family.People.Where(person => !person.Alive && person.Remains != "")) {
            Paragraph(_right, $"{deceased.Name} - {deceased.Remains}{(FamilyRemains.Near(deceased) ? " (nearby)" : $" ({(int)Vector3.Distance(Player.m_localPlayer.transform.position, new(deceased.X, deceased.Y, deceased.Z))} metres away)")}");
            if (deceased.Remains == "Ground") { Action(_right, $"Carry {deceased.Name}", () => FamilyRemains.PickUp(deceased)); Action(_right, "Prepare funeral pyre (10 wood, 5 resin)", () => FamilyRemains.Prepare(deceased)); }
            if (deceased.Remains == "Pyre") {
              // Farewell is two steps: _funeral holds the id awaiting confirmation, and lighting
              // or "Not yet" clears it.
              if (_funeral != deceased.Id) Action(_right, $"Say farewell to {deceased.Name}", () => _funeral = deceased.Id);
              else {
                Paragraph(_right, "Lighting the pyre permanently turns these remains into a memorial of ashes.");
                Action(_right, "Light the funeral pyre", () => { FamilyRemains.Light(deceased); _funeral = ""; });
                Action(_right, "Not yet", () => _funeral = "");
              }
            }
          }
        }
      }
      if (_page == "Memorials") {
        if (!family.People.Any(person => !person.Alive && person.Remains != "")) Paragraph(_right, "No remains awaiting a farewell.");
        return;
      }
      if (family.IndependentVillages.Count > 0) {
        Heading(_right, "Independent villages");
        foreach (var village in family.IndependentVillages) {
          Paragraph(_right, IndependentVillageRules.Summary(family, village));
          var target = new Vector3(village.X, village.Y, village.Z); var offset = target - Player.m_localPlayer.transform.position;
          // Direction follows the larger horizontal axis of the offset; an offset of (30, 0, -50)
          // has the larger z, and since it is negative it reads south.
          var direction = Mathf.Abs(offset.x) > Mathf.Abs(offset.z) ? offset.x >= 0 ? "east" : "west" : offset.z >= 0 ? "north" : "south";
          Paragraph(_right, $"{Mathf.RoundToInt(new Vector2(offset.x, offset.z).magnitude)} m {direction} from here. Residents make their own decisions.");
        }
      }
      FamilyTree();
      Heading(_right, "Family record");
      // AsEnumerable makes Reverse the LINQ form, which yields the newest 50 entries first without
      // reordering History itself.
      foreach (var entry in family.History.AsEnumerable().Reverse().Take(50)) Paragraph(_right, entry);
      // Calls Tick with 60 and a day exactly DaysPerYear past LastDay.
      if (Plugin.TestTools) Action(_right, "Testing: advance one year", () => family.Tick(60, family.LastDay + Plugin.DaysPerYear.Value, Plugin.DaysPerYear.Value));
    }
  }
}

/*
 * Builds the notice board and settlement pages that fill the panel's right-hand column. These
 * cover request details, resident service offers, storage, work, meals, settings and work areas.
 * Each page method writes headings, paragraphs and buttons into _right through the Heading,
 * Paragraph, Action and Row helpers. Button callbacks change plugin data or move to another view
 * through NoticeView or SwitchPage. Shared fields such as _noticeId, _serviceOfferId,
 * _noticeSearch, _noticePage and _noticeBoardView decide what the notice pages show, and
 * _requestBoard supplies the board whose settlement key marks requests and offers as local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalvaTor;

public sealed partial class FamilyPanel : MonoBehaviour
{
    private int _arrivalChoice = -1;
    private string _boardFocus = "";
    private string _renderedNoticeView = "";
    private string _serviceTask = "Delivery";
    private string _serviceTarget = "";
    private string _serviceProduct = "";
    private string _blueprint = "FourBedHome";
    private string _helpPage = "";
    private string _lastNotice = "";
    private string _signature = "";
    private string _ceremony = "";
    private string _rename = "";
    private string _funeral = "";
    private string _slot = "";
    private string _renameFor = "";
    private bool _dirty = true;
    private string _treePerson = "";
    private Bed[] _homeBeds = Array.Empty<Bed>();
    private Container[] _homeChests = Array.Empty<Container>();
    private string _page = "Companions";
    private readonly string[] _sections = { "People", "Settlement", "Family" };
    /// <summary>
    /// Page names grouped by section: the outer index follows the order of _sections, so index 1
    /// ("Settlement") holds Homes through Settings.
    /// </summary>
    private readonly string[][] _pages =
    {
        new[]{"Companions","Work","Equipment","Meals","Appearance","Social"},
        new[]{"Homes","Requests","Storage","Work areas","Construction","Arrivals","Settings"},
        new[]{"Relationships","Legacy","Memorials","Family record"}
    };
    /// <summary>
    /// One page name per section, in the same order as _sections; each entry comes from that
    /// section's list in _pages.
    /// </summary>
    private readonly string[] _remembered = { "Companions", "Homes", "Family record" };
    private Button[] _pageButtons = Array.Empty<Button>();
    private int _escortMinutes = 5;
    private int _cookingTier = 1;
    private string _escortDanger = "Meadows";
    private string _noticeChoiceSearch = "";
    private readonly Dictionary<string, Action> _boardUi = new();
    private string _boardUiKey = "";
    private string _noticeSearch = "";
    private string _noticeDraftView = "Kind";
    private float _noticeBrowseScroll = 1;
    private readonly List<TMP_InputField> _noticeInputs = new();
    private float _noticeSearchDue = float.PositiveInfinity;
    private string _requestItem = "Wood";
    private int _requestQuantity = 40;
    private int _requestPrice = 10;
    private string _noticeView = "Browse";
    /// <summary>
    /// Id of the request NoticeDetails shows, matched against Plugin.Family.Requests by Id; an
    /// empty or stale value gives the "no longer available" message.
    /// </summary>
    private string _noticeId = "";
    /// <summary>
    /// _noticeBoardView starts on "Requests", and hiring from an offer sets it back to that value.
    /// </summary>
    private string _noticeFilter = "Current", _noticeCategory = "All", _noticeBoardView = "Requests";
    /// <summary>
    /// Id of the offer chosen in ServiceOffersPage; ServiceOfferDetails reads it, and the offer
    /// list uses it to pick the button stored in _noticeReturnButton.
    /// </summary>
    private string _serviceOfferId = "";
    /// <summary>
    /// Renders one request in these sections: Next action, Work, Supplies and deliveries, Payment,
    /// then manager-only controls. Each section depends on the request's State, Task, Employer and
    /// paid or refunded totals. The early returns stop rendering when the request is gone or cannot
    /// be viewed from this board.
    /// </summary>
    private void NoticeDetails()
    {
        Action(_right, "Back to requests", () => NoticeView("Browse"));
        var request = Plugin.Family.Requests.FirstOrDefault(g => g.Id == _noticeId);
        if (request == null)
        {
            Paragraph(_right, "This request is no longer available.");
            return;
        }

        // The request is local when its board key equals the key of the board the panel was opened
        // from.
        var local = request.Board.Key == Settlement.Key(_requestBoard);
        // "original" is true when VillageRequestRuntime.Board reports no board for the request; it
        // is later shown as the original board being missing or unloaded. Details are visible
        // either from the posting board or from anywhere once that board is gone.
        var original = !VillageRequestRuntime.Board(request.Board);
        if (!local && !original)
        {
            Paragraph(_right, "Visit the board where this request was posted.");
            return;
        }

        Heading(_right, NoticeTitle(request));
        if (request.HuntLoot)
        {
            Paragraph(_right, "The meat quota sets payment. Matching hides and any trophies collected during this job are included; existing belongings are protected. Trophies are not guaranteed.");
        }

        Paragraph(_right, NoticeStatus(request) + " | Posted by " + NoticePoster(request));
        Paragraph(_right, NoticeProgress(request) + " | " + (EquipmentRequestRules.Help(request) ? "Help wanted - no payment" : "Reward: " + request.RewardQuantity + " " + RequestLabel(request.Reward)));
        var worker = Plugin.Family.People.FirstOrDefault(p => p.Id == request.Worker);
        Heading(_right, "Next action");
        // An empty Blocker string means nothing is blocking the request.
        if (request.Blocker != "")
        {
            Paragraph(_right, request.Blocker);
        }

        // Only the first matching branch of this chain is shown, so a dead worker outranks every
        // other state message.
        if (worker != null && !worker.Alive)
        {
            Paragraph(_right, "The worker has died. Cancel this request to settle completed work.");
        }
        else if (!(worker == null || (worker.Works && worker.Order == "Home")))
        {
            Paragraph(_right, "Worker unavailable. Resume their work or cancel the request.");
        }
        else if ((request.State == "Open" || request.State == "Accepted") && BoardJobRules.QueuedBehind(request, Plugin.Family.Requests))
        {
            Paragraph(_right, "An earlier request uses this target. This request can start when that work finishes or is cancelled.");
        }
        else if (request.State == "Open")
        {
            Paragraph(_right, request.Employer == "" ? "Waiting for a suitable worker to accept this request." : "Accept this request to start work.");
        }
        else if (request.State == "Accepted" && request.Blocker == "")
        {
            Paragraph(_right, NoticeWork.OwnedByPlayer(request) ? "Complete the agreed work, then submit it here." : "Work is underway. Deliveries and payment can be collected here when ready.");
        }

        if (NoticeCollectibleGoods(request))
        {
            Action(_right, "Collect deliveries / returned supplies", () => NoticeStorage.Collect(request));
        }

        // Earned minus Paid is the amount still owed to the player; for example, Earned 30 and
        // Paid 20 leaves 10 to collect.
        if (NoticeWork.OwnedByPlayer(request) && request.Earned > request.Paid)
        {
            Action(_right, "Collect my payment", () => NoticeWork.ClaimPlayer(request));
        }

        if (NoticeBoardRules.Manage(request) && request.Refund > request.Refunded)
        {
            Action(_right, "Claim refund", () =>
            {
                // The board is required before the refund is paid, and this happens inside the
                // click handler, so the check uses the state at click time.
                VillageRequestRuntime.RequireBoard(request.Board, true);
                CottageRequests.Refund(request);
            });
        }

        Heading(_right, "Work");
        Paragraph(_right, "Worker: " + (NoticeWork.OwnedByPlayer(request) ? "You" : worker?.Name ?? "Available"));
        if (request.Task == "Escort")
        {
            Paragraph(_right, "Maximum biome danger: " + request.Danger);
        }

        if (request.NoticeContract && request.State == "Open" && request.Employer != "")
        {
            Action(_right, EquipmentRequestRules.Help(request) ? "Volunteer to help" : "Accept request", () => NoticeWork.AcceptPlayer(request));
        }

        if (NoticeWork.OwnedByPlayer(request))
        {
            // The "is ... or ..." pattern binds tighter than &&, so this reads as State ==
            // "Accepted" and Task being one of the four kinds.
            if (request.State == "Accepted" && request.Task is "Delivery" or "Cook" or "Recipe" or "Equipment")
            {
                Action(_right, "Deliver goods from my inventory", () => NoticeWork.DeliverPlayer(request));
            }

            if (request.State == "Accepted" && request.AutoBuild)
            {
                // Only X and Z are shown, each rounded to the nearest whole number, so a target at
                // (123.6, 40, -7.2) appears as "124, -7".
                Paragraph(_right, "Build the approved blueprint at " + Mathf.RoundToInt(request.Target.X) + ", " + Mathf.RoundToInt(request.Target.Z) + ". The site was empty when this request was accepted.");
                Action(_right, "Preview approved house site", () => BoardJobPreview.Show(new Vector3(request.Target.X, request.Target.Y, request.Target.Z), request.Yaw, 3.2f));
                Action(_right, "Submit completed house", () => NoticeWork.SubmitPlayerHouse(request));
            }
        }

        Heading(_right, "Supplies and deliveries");
        if (request.NoticeContract)
        {
            Paragraph(_right, "Deliveries and reserved supplies are held at this board.");
            // Supply buttons are listed only when Employer is empty and the request is still Open
            // or Accepted.
            if (request.Employer == "" && (request.State == "Open" || request.State == "Accepted"))
            {
                // For auto-built houses, the cost covers the blueprint parts left after skipping
                // the Delivered count. Other tasks take their per-unit cost table from
                // NoticeWork.Costs.
                var costs = request.AutoBuild
                    ? Cottage.Cost(BoardJobs.Parts(request.Item).Skip(request.Delivered), true)
                    : NoticeWork.Costs(request);
                foreach (var kv in costs)
                {
                    var tool = kv.Key;
                    // The cost table is per unit, so the total needed is scaled by the work left.
                    // AutoBuild costs already cover the remaining parts and are used as they are.
                    // Recipe tasks round the crafts up: Quantity 10, Delivered 3 and m_amount 2
                    // give (7 + 2 - 1) / 2 = 4 crafts, so a cost of 5 becomes 20. Other tasks
                    // multiply by Quantity minus Delivered.
                    var needed = request.AutoBuild
                        ? kv.Value
                        : request.Task == "Recipe" && NoticeWork.Recipe(request) is { } recipe
                            ? kv.Value * ((request.Quantity - request.Delivered + Math.Max(1, recipe.m_amount) - 1) / Math.Max(1, recipe.m_amount))
                            : kv.Value * (request.Quantity - request.Delivered);
                    var container = VillageRequestRuntime.Chest(request);
                    // Counts stacks of this prefab already in the request's chest that
                    // NoticeStorage.Supply accepts for the request. A missing or destroyed chest
                    // fails Unity's bool test and counts as 0.
                    var contributed = container
                        ? container.GetInventory().GetAllItems().Where(item => NoticeStorage.Supply(item, request) && FamilyGear.PrefabName(item) == tool).Sum(item => item.m_stack)
                        : 0;
                    // The value is clamped at zero so an oversupplied chest shows no button; for
                    // example, needed 20 and contributed 25 gives 0.
                    var supplyNeeded = Math.Max(0, needed - contributed);
                    if (supplyNeeded > 0)
                    {
                        // tool and supplyNeeded are new locals on each loop pass, so each button
                        // deposits its own item and amount.
                        Action(_right, "Supply up to " + supplyNeeded + " " + RequestLabel(tool), () => NoticeStorage.Deposit(request, tool, supplyNeeded));
                    }
                }
            }
        }
        else
        {
            Paragraph(_right, "Legacy delivery chest: " + Mathf.RoundToInt(request.Chest.X) + ", " + Mathf.RoundToInt(request.Chest.Z) + ".");
        }

        if (request.Task == "Build")
        {
            Paragraph(_right, request.AutoBuild ? "The worker finds a site and gathers materials. Payment waits for a usable house." : "The worker builds the approved blueprint using supplied materials at the approved site.");
        }

        Heading(_right, "Payment");
        Paragraph(_right, EquipmentRequestRules.Help(request) ? "Voluntary equipment help. No reward, debt or payment is promised." : "Total reward: " + request.RewardQuantity + " " + RequestLabel(request.Reward) + ". Payment is reserved for this request; completed work is paid proportionally on cancellation.");
        if (request.Earned > request.Paid)
        {
            Paragraph(_right, "Payment waiting for worker: " + (request.Earned - request.Paid) + " " + RequestLabel(request.Reward) + ".");
        }

        if (request.Refund > request.Refunded)
        {
            Paragraph(_right, "Refund remaining: " + (request.Refund - request.Refunded) + " " + RequestLabel(request.Reward) + ".");
        }

        if (NoticeWork.OwnedByPlayer(request) && request.State == "Accepted")
        {
            Action(_right, "End my contract and settle completed work", () => VillageRequestRuntime.Cancel(request));
        }

        // Everything below is for those NoticeBoardRules.Manage allows: cancelling, archiving and
        // the missing-board note.
        if (!NoticeBoardRules.Manage(request))
        {
            return;
        }

        if (original)
        {
            Paragraph(_right, "Original board is missing or unloaded. You can cancel and reclaim this request here.");
        }

        if (request.State == "Open" || request.State == "Accepted")
        {
            Paragraph(_right, "Cancellation pays for completed work proportionally and refunds the rest. Delivered goods remain available for collection.");
            Action(_right, "Cancel request?", () => NoticeView("Cancel"));
        }

        // Archiving needs a settled request with no goods left at the board, so nothing
        // collectable is removed with it.
        if (request.Settled && !NoticeStorage.HasGoods(request))
        {
            Action(_right, "Archive request", () =>
            {
                VillageRequestRuntime.RequireBoard(request.Board, true);
                // The request is removed before Persist so the saved family data no longer
                // contains it, and the view then returns to the list.
                Plugin.Family.Requests.Remove(request);
                Plugin.Persist();
                NoticeView("Browse");
            });
        }
    }

    /// <summary>
    /// Switches board tab, clears the search text and browse position, then returns to the list, so
    /// a search from one tab does not filter the other.
    /// </summary>
    private void BoardView(string view)
    {
        _noticeBoardView = view;
        _noticeSearch = "";
        ResetNoticeBrowse();
        NoticeView("Browse");
    }

    /// <summary>
    /// Falls back to "Resident" when no person has the offer's Person id.
    /// </summary>
    private string OfferPoster(ServiceOffer offer) =>
        Plugin.Family.People.FirstOrDefault(p => p.Id == offer.Person)?.Name ?? "Resident";

    /// <summary>
    /// Offers are kept when ServiceOfferRules.Local accepts them for this board's key at the
    /// current played time and their poster exists and is alive. They are sorted by poster name,
    /// ignoring case.
    /// </summary>
    private ServiceOffer[] BoardOffers() => Plugin.Family.ServiceOffers
        .Where(o => ServiceOfferRules.Local(o, Settlement.Key(_requestBoard), Plugin.Family.PlayedSeconds) &&
                    Plugin.Family.People.Any(p => p.Id == o.Person && p.Alive))
        .OrderBy(OfferPoster, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    private string OfferTitle(ServiceOffer offer) => "Bring " + offer.Quantity + " " + RequestLabel(offer.Item);

    private void ServiceOffersPage()
    {
        Heading(_right, "Services offered by residents");
        Paragraph(_right, "Idle residents visit this board to advertise work they want. Hiring creates a funded request for that person.");
        NoticeSearchField("Search workers or services", _noticeSearch, value =>
        {
            _noticeSearch = value;
            ResetNoticeBrowse();
        });
        if (_noticeSearch != "")
        {
            Action(_right, "Clear search", () =>
            {
                _noticeSearch = "";
                ResetNoticeBrowse();
            });
        }

        // An offer matches when the trimmed search text appears anywhere in "poster title role",
        // ignoring case. An empty search matches every offer because IndexOf returns 0 for an
        // empty string.
        var offers = BoardOffers()
            .Where(o => (OfferPoster(o) + " " + OfferTitle(o) + " " + o.Role)
                .IndexOf(_noticeSearch.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)
            .ToArray();
        // The page is clamped after filtering, so a narrower search cannot leave _noticePage past
        // the last page of results.
        _noticePage = NoticeBoardRules.ClampPage(_noticePage, offers.Length);
        if (offers.Length == 0)
        {
            Paragraph(_right, _noticeSearch == ""
                ? "No service offers yet. Idle, on-duty adults can post here after their needs are met. Offers remain for 20 minutes of played time."
                : "No matching offers. Clear search to see all services.");
        }

        // Six offers per page: page 0 shows offers 0 to 5 and page 2 shows offers 12 to 17.
        foreach (var offer in offers.Skip(_noticePage * 6).Take(6))
        {
            // The id is copied to a loop local so each button's callback keeps its own offer.
            var choice = offer.Id;
            // First finds a match here because BoardOffers kept only offers whose poster is a
            // living person in the family list.
            var person = Plugin.Family.People.First(p => p.Id == offer.Person);
            var availability = ServiceOfferRules.Available(Plugin.Family, person, Plugin.ElderAge.Value)
                ? "Offering work" : "Currently busy or off duty";
            var button = Action(_right, OfferPoster(offer) + " | " + OfferTitle(offer) + "\n" +
                offer.Price + " coins | " + availability, () =>
            {
                _serviceOfferId = choice;
                NoticeView("OfferDetails");
            }, 82);
            button.GetComponentInChildren<TMP_Text>().alignment = TextAlignmentOptions.Left;
            // The button for the offer last opened is stored so the list can refer back to it
            // after returning from the details view.
            if (choice == _serviceOfferId)
            {
                _noticeReturnButton = button;
            }
        }

        var pages = NoticeBoardRules.Pages(offers.Length);
        if (pages > 1)
        {
            Paragraph(_right, "Page " + (_noticePage + 1) + " / " + pages);
            var row = Row(_right);
            Action(row, "Previous", () =>
            {
                _noticePage--;
                _resetPageScroll = true;
            }).interactable = _noticePage > 0;
            Action(row, "Next", () =>
            {
                _noticePage++;
                _resetPageScroll = true;
            }).interactable = _noticePage < pages - 1;
        }
    }

    /// <summary>
    /// Looks the offer up again through BoardOffers rather than the full list, so an expired,
    /// hired, non-local or orphaned offer shows the unavailable message.
    /// </summary>
    private void ServiceOfferDetails()
    {
        Action(_right, "Back to offers", () => NoticeView("Browse"));
        var offer = BoardOffers().FirstOrDefault(o => o.Id == _serviceOfferId);
        if (offer == null)
        {
            Paragraph(_right, "This offer has expired, been hired, or is no longer available at this board.");
            return;
        }

        Heading(_right, OfferPoster(offer) + " offers " + offer.Role.ToLowerInvariant() + " work");
        Paragraph(_right, "I would like to " + OfferTitle(offer).ToLowerInvariant() + " for " + offer.Price + " coins.");
        // Needs text chosen by item name; any item not listed gets the general wording in the last
        // branch.
        var need = offer.Item == "Wood"
            ? "reachable loose wood, or a working equipped axe and eligible timber."
            : offer.Item == "Stone"
                ? "reachable loose stone, or a working pickaxe for stone deposits."
                : offer.Item == "RawMeat"
                    ? "a working weapon, arrows when using a bow, pack space and reachable wild boar."
                    : offer.Item == "Flint"
                        ? "reachable flint and space in the worker's pack."
                        : offer.Item == "Carrot"
                            ? "harvestable carrots the worker is allowed to gather, within work range."
                            : "reachable sources of the requested goods, pack space and a walking route to this board.";
        Paragraph(_right, "Needs: " + need);
        Paragraph(_right, "Hiring reserves the full reward and gives this request to " + OfferPoster(offer) + ". Collect deliveries here; payment follows completed work. This is a finite contract, not a daily wage.");
        // CanHire fills reason with a message that is shown only when hiring is refused.
        var canHire = ServiceOfferRuntime.CanHire(offer, _requestBoard, out var reason);
        if (!canHire)
        {
            Paragraph(_right, reason);
        }

        // Coins are counted in the local player's inventory; a price of 30 with 12 coins shows
        // "You need 18 more coins."
        var coins = VillageRequestRuntime.Count(Player.m_localPlayer.GetInventory(), "Coins");
        if (coins < offer.Price)
        {
            Paragraph(_right, "You need " + (offer.Price - coins) + " more coins.");
        }

        var button = Action(_right, "Hire " + OfferPoster(offer) + " | reserve " + offer.Price + " coins", () =>
        {
            // Hire returns the new request. The view switches to the Requests tab and opens that
            // request's details, so the player sees the funded contract at once.
            var request = ServiceOfferRuntime.Hire(offer, _requestBoard);
            _noticeBoardView = "Requests";
            _noticeId = request.Id;
            NoticeView("Details");
        });
        // The hire button stays visible but is disabled unless both checks pass; the paragraphs
        // above give the reason.
        button.interactable = canHire && coins >= offer.Price;
    }
    private void StockpilesPage()
    {
        Heading(_right, "Vanilla storage");
        Help("Residents use nearby player-built vanilla containers, including chests and barrels. Wood, stone and gathered supplies use normal inventory slots and stack limits. Household ownership, ward access and busy-container checks still apply. No stockpile designation is needed.");
        // Distances are measured from the local player, not from home, and rounded to whole
        // metres.
        foreach (var chest in FamilyHome.AccessibleChests(Plugin.Home))
        {
            Paragraph(_right, Localization.instance.Localize(chest.m_name) + " - " +
                Mathf.RoundToInt(Vector3.Distance(Player.m_localPlayer.transform.position, chest.transform.position)) + " m");
        }
    }
    /// <summary>
    /// Returns early for no selection, a resident building a home, or one attached to an island
    /// settlement. Otherwise it shows live actor details, or the background timber status when no
    /// actor is found.
    /// </summary>
    private void WorkPage()
    {
        Heading(_right, "Work status");
        var person = Plugin.Selected;
        if (person == null)
        {
            Paragraph(_right, "Select a resident to view their work.");
            return;
        }

        Heading(_right, person.Name);
        if (person.BuildingHome)
        {
            Paragraph(_right, "Building an approved home. Movement, occupation and work-break commands resume when construction and inspection finish. I can contribute private materials or buy nearby surplus while keeping food money. You can also supply the construction chest; safety and personal needs still come first.");
            Action(_right, "Construction projects", () => SwitchPage("Construction"));
            return;
        }

        if (IslandSettlements.For(person) is { } island)
        {
            Paragraph(_right, island.Status + " | Food: " + island.Food + " | Wood: " + island.Count("Wood"));
            Paragraph(_right, IslandSettlements.VillageOverview(island));
            if (island.ConnectionIssue != "")
            {
                Paragraph(_right, island.ConnectionIssue);
            }

            Paragraph(_right, "This resident supports an independent settlement. Use conversation for settlement controls; direct movement commands remain available.");
            Action(_right, "Equipment", () => SwitchPage("Equipment"));
            return;
        }

        // The extra actor test is Unity's bool check, so a destroyed actor falls through to the
        // background timber status.
        if (Plugin.Actors.TryGetValue(person.Id, out var actor) && actor)
        {
            _workStatus = Paragraph(_right, actor.WorkDetails);
            if (FamilyWoodcutting.Axe(actor) is { } axe)
            {
                // Both values are rounded up, so 12.3 durability out of 200 shows as "13/200".
                Paragraph(_right, "Axe durability: " + Mathf.CeilToInt(axe.m_durability) + "/" + Mathf.CeilToInt(axe.GetMaxDurability()));
            }
        }
        else if (BackgroundTimber.Status.TryGetValue(person.Id, out var text))
        {
            _workStatus = Paragraph(_right, text);
        }
        Paragraph(_right, "Residents choose suitable funded work from the assignment board themselves. Tools, carrying room, walking routes and personal needs determine what they accept. Direct profession and work commands are retired.");
        Action(_right, "Assignment board", () => SwitchPage("Requests"));
        var row = Row(_right);
        Action(row, "Equipment", () => SwitchPage("Equipment"));
        Action(row, "Storage", () => SwitchPage("Storage"));
        Action(row, "Work areas", () => SwitchPage("Work areas"));
    }

    /// <summary>
    /// Uses the same early returns as WorkPage before the meal choice buttons.
    /// </summary>
    private void MealsPage()
    {
        Heading(_right, "Meals");
        var person = Plugin.Selected;
        if (person == null)
        {
            Paragraph(_right, "Select a resident.");
            return;
        }

        Heading(_right, person.Name);
        if (person.BuildingHome)
        {
            Paragraph(_right, "Building an approved home. Movement, occupation and work-break commands resume when construction and inspection finish. I can contribute private materials or buy nearby surplus while keeping food money. You can also supply the construction chest; safety and personal needs still come first.");
            Action(_right, "Construction projects", () => SwitchPage("Construction"));
            return;
        }

        if (IslandSettlements.For(person) is { } island)
        {
            Paragraph(_right, island.Status + " | Food: " + island.Food + " | Wood: " + island.Count("Wood"));
            Paragraph(_right, IslandSettlements.VillageOverview(island));
            if (island.ConnectionIssue != "")
            {
                Paragraph(_right, island.ConnectionIssue);
            }

            Paragraph(_right, "This resident supports an independent settlement. Use conversation for settlement controls; direct movement commands remain available.");
            Action(_right, "Equipment", () => SwitchPage("Equipment"));
            return;
        }

        Paragraph(_right, "One meal every " + Plugin.DaysBetweenMeals.Value + " game days. Food heals; it does not grant player food buffs.");
        var row = Row(_right);
        var basic = Action(row, "Basic foods only", () => person.AllowRichMeals = false);
        var all = Action(row, "All food", () => person.AllowRichMeals = true);
        (person.AllowRichMeals ? all : basic).image.color = Gold;
        Paragraph(_right, "Basic foods saves prepared advanced meals for you. Store permitted food in the household's assigned chests.");
        Action(_right, "Household storage", () => SwitchPage("Homes"));
    }

    private void SettingsPage()
    {
        Heading(_right, "Settlement settings");
        Paragraph(_right, "Work range applies to every resident, measured from their assigned home. Surveyed autonomous home projects can consume recorded supplies, clear finite timber, prepare native terrain and build while unloaded. Paid board work still needs a loaded worker.");
        // A WorkRange of float.MaxValue is shown as having no distance limit.
        Heading(_right, Plugin.WorkRange == float.MaxValue ? "Work range: no distance limit" : "Work range: " + Plugin.WorkRange + " m");
        // This button only turns the unlimited flag on; choosing any preset below turns it off
        // again.
        Action(_right, "No distance limit", () => Plugin.UnlimitedWorkRange.Value = true);
        // Preset ranges in metres, split over two rows of five and four buttons.
        foreach (var values in new[] { new float[] { 40, 80, 120, 160, 200 }, new float[] { 300, 500, 750, 1000 } })
        {
            var row = Row(_right);
            foreach (var range in values)
            {
                var button = Action(row, range + " m", () =>
                {
                    // The preset sets WorkRadius and clears the unlimited flag, so the chosen
                    // radius takes effect instead of the limit-free mode.
                    Plugin.WorkRadius.Value = range;
                    Plugin.UnlimitedWorkRange.Value = false;
                });
                // The highlight compares floats exactly. A WorkRange of float.MaxValue matches no
                // preset, so no button is gold.
                if (Plugin.WorkRange == range) button.image.color = Gold;
            }
        }
    }

    private void WorkAreasPage()
    {
        Heading(_right, "Mining areas");
        Help("Equip a pickaxe by interacting with the NPC, post a funded stone or ore request on the assignment board, and build a Mining marker (2 wood, Hammer > Dynasties). It covers 20 metres within the worker's home range. Mining markers select stone boulders; Ore markers select ore deposits. Ore requires the native pickaxe tier, free carrying capacity and space in the Ore chest marker. E opens that chest; Shift+E pauses mining. Workers fill their pack before hauling ore. Provide a nearby vanilla container for stone deliveries. Use the marker to pause.");
        // Markers are listed only when they exist, carry Data, and pass the private-area access
        // check at their position. Mining markers keep scene order, while logging markers below
        // are sorted by distance from home.
        foreach (var marker in SceneIndex.Get<MiningMarker>().Where(m => m && m.Data != null && PrivateArea.CheckAccess(m.transform.position)))
        {
            Paragraph(_right, marker.GetHoverName() + " " + Mathf.RoundToInt(Vector3.Distance(Plugin.Home, marker.transform.position)) + " m from home - " + (marker.Active ? "Active" : "Paused"));
        }

        Heading(_right, "Logging areas");
        Help("Build a Logging marker (2 wood) in Hammer > Dynasties. Each marks 20 metres. Post a funded Wood request and provide an axe by interacting with the NPC. Tool tier, durability, storage and work range all apply. Use the marker to pause logging.");
        // This extra note shows only when _helpPage equals the current page.
        if (_helpPage == _page)
        {
            Paragraph(_right, "Trees planted after this update are protected by default. Older grown trees have no planting record: place markers away from trees you want to keep. Falling logs still obey normal physics.");
        }
        foreach (var marker in SceneIndex.Get<LoggingMarker>().Where(m => m && m.Data != null && PrivateArea.CheckAccess(m.transform.position))
                     .OrderBy(m => Vector3.Distance(Plugin.Home, m.transform.position)))
        {
            Paragraph(_right, "Logging area " + Mathf.RoundToInt(Vector3.Distance(Plugin.Home, marker.transform.position)) + " m from home - " + (marker.Active ? "Active" : "Paused"));
            Action(_right, marker.AllowPlanted ? "Planted trees: permitted (protect)" : "Planted trees: protected (permit cutting)", () =>
            {
                // Ownership is claimed before the flag is written. The write stores the opposite
                // of the current AllowPlanted value, so each click toggles it.
                marker.GetComponent<ZNetView>().ClaimOwnership();
                marker.Data.Set("dynasties.logging.planted", !marker.AllowPlanted);
            });
        }
    }

    /// <summary>
    /// Highlight tint for the selected option in meal and work-range choices.
    /// </summary>
    private static readonly Color Gold = new(1f, .77f, .35f);
    private static readonly Color Ivory = new(.91f, .86f, .74f);
    /// <summary>
    /// Reflection handle to the GuiScaler field "m_largeGuiScale", looked up once through
    /// AccessTools.Field.
    /// </summary>
    private static readonly System.Reflection.FieldInfo NativeScaleField =
        AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
}

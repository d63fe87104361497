/*
 * Runs the notice board screen of the family panel: opening a board, keeping each board's screen
 * state, the sidebar of filters, the paged request list, and the text labels for requests.
 * OpenRequests first snapshots the board being left through SaveNoticeUi, then restores this
 * board's snapshot or sets defaults, and always lands on Browse. RequestsPage picks what to draw
 * from _noticeView. NoticeView records scroll and focus, which RestoreNoticeNavigation applies
 * after the next rebuild. All of these methods share the panel's fields, so a change in one view
 * carries into the others.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalvaTor
{
    public sealed partial class FamilyPanel : MonoBehaviour
    {
        internal void OpenRequests(SettlementBoard board)
        {
            // SaveNoticeUi must run before _boardUiKey is reassigned below, so that the snapshot
            // is stored under the board being left and not the one being opened.
            SaveNoticeUi();
            _interactionAnchor = board; RequireLocalSession(); _requestBoard=board; NoticeStorage.Ensure(board); _boardUiKey=Settlement.Key(board);
            // A board seen before gets back its filter, search, draft and scroll from its stored
            // closure; a new board gets defaults, with scroll 1 meaning the top of the list.
            if (_boardUi.TryGetValue(_boardUiKey, out var restore)) restore();
            else { _noticeId=""; _noticePage=0; _noticeFilter="Current"; _noticeCategory="All"; _noticeSearch=""; _noticeBrowseScroll=1; _noticeDraft=false; _noticeBoardView="Requests"; _serviceOfferId=""; }
            // _noticeView is not part of the snapshot, so reopening a board always starts at
            // Browse, even if a details or draft view was open.
            _noticeView="Browse"; NoticeView("Browse"); SwitchPage("Requests"); Plugin.Panel=true;
        }
        void SaveNoticeUi()
        {
            // An empty key means no board has been opened yet, so there is nothing to save.
            if (_boardUiKey=="") return;
            // The live scroll is read only while the browse list is on screen; otherwise the value
            // stored when leaving Browse is kept.
            if (_page=="Requests" && _noticeView=="Browse" && _rightScroll) _noticeBrowseScroll=_rightScroll.verticalNormalizedPosition;
            // The fields are copied into locals so the closure holds the values from this moment;
            // later edits to the fields do not change the stored snapshot.
            var filter=_noticeFilter; var category=_noticeCategory; var search=_noticeSearch; var page=_noticePage; var view=_noticeBoardView; var offer=_serviceOfferId; var scroll=_noticeBrowseScroll; var id=_noticeId; var draft=_noticeDraft; var draftView=_noticeDraftView;
            var item=_requestItem; var quantity=_requestQuantity; var price=_requestPrice; var paymentSet=_noticePaymentSet;
            var task = _serviceTask; var target=_serviceTarget; var product=_serviceProduct; var blueprint=_blueprint; var site=_buildSite; var yaw=_buildYaw; var tier=_cookingTier;
            var danger=_escortDanger; var minutes=_escortMinutes; var choiceSearch=_noticeChoiceSearch; var choicePage=_noticeChoicePage;
            // The closure replaces any earlier snapshot for the same board, so each board keeps
            // only its latest state.
            _boardUi[_boardUiKey]=()=>{
                _noticeFilter=filter; _noticeCategory=category; _noticeSearch=search; _noticePage=page; _noticeBoardView=view; _serviceOfferId=offer; _noticeBrowseScroll=scroll; _noticeId=id; _noticeDraft=draft; _noticeDraftView=draftView;
                _requestItem=item; _requestQuantity=quantity; _requestPrice=price; _noticePaymentSet=paymentSet;
                _serviceTask=task; _serviceTarget=target; _serviceProduct=product; _blueprint=blueprint; _buildSite=site; _buildYaw=yaw; _cookingTier=tier;
                _escortDanger=danger; _escortMinutes=minutes; _noticeChoiceSearch=choiceSearch; _noticeChoicePage=choicePage;
            };
        }
        void ResetNoticeBrowse()
        {
            // Sends the list back to its first page at the top and drops any pending focus return.
            // Filter, category and search changes use this so the user does not land on an
            // out-of-range page.
            _noticePage=0; _noticeBrowseScroll=1; _noticeRestoreFocus=false; _noticeRestoreScroll=1; _resetPageScroll=true;
        }
        void NoticeSearchField(string caption, string value, Action<string> change)
        {
            Paragraph(_right,caption); var f=Input(_right,value); f.characterLimit=80; _noticeInputs.Add(f); _noticeSearchInput=f;
            // Typing only sets a deadline 0.3 s ahead in unscaled time, so the list is not rebuilt
            // on every keystroke.
            f.onValueChanged.AddListener(text=>{ change(text); _noticeSearchDue=Time.unscaledTime+.3f; });
            // Ending the edit cancels the pending deadline by pushing it to infinity and asks for
            // a redraw at once.
            f.onEndEdit.AddListener(_=>{ _noticeSearchDue=float.PositiveInfinity; _dirty=true; });
        }
        void RestoreNoticeNavigation()
        {
            // The saved position is applied once and then cleared, so later rebuilds do not pull
            // the scroll back.
            if (_noticeRestoreScroll is float saved) { _rightScroll.verticalNormalizedPosition=saved; _noticeRestoreScroll=null; }
            // Focus returns to the row of the notice just viewed, but only when a previous view
            // asked for it and that row was drawn in this rebuild.
            if (_noticeRestoreFocus && _noticeReturnButton && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(_noticeReturnButton.gameObject);
            _noticeRestoreFocus=false;
        }
        /// <summary>
        /// Example: an Escort draft with 5 minutes and Meadows reads "Protect you for 5 minutes |
        /// Maximum danger: Meadows". Delivery uses the requested item, and other tasks use the
        /// chosen product, or a prompt when none is set yet.
        /// </summary>
        string NoticeDraftSummary() => _serviceTask=="Escort" ? "Protect you for "+_escortMinutes+" minutes | Maximum danger: "+_escortDanger :
            _serviceTask=="Build" ? "One usable four-bed house" : _serviceTask=="Repair" ? "Repair the selected structure" :
            _serviceTask=="Hunt" ? "Hunt for "+_requestQuantity+" "+RequestLabel(_requestItem)+"; matching hides and trophies included" :
            _requestQuantity+" "+(_serviceTask=="Delivery" ? RequestLabel(_requestItem) : _serviceProduct=="" ? "units (choose an item)" : RequestLabel(_serviceProduct));
        string NoticeTargetLabel(Component target)
        {
            var p=target.GetComponent<Piece>();
            // A piece uses its localized display name; any other object falls back to its object
            // name without the "(Clone)" suffix.
            string name=p && !string.IsNullOrEmpty(p.m_name) ? Localization.instance.Localize(p.m_name) : target.name.Replace("(Clone)","");
            var pos=target.transform.position;
            // The distance is measured from the open board, so _requestBoard must be set. Example
            // result: "Workbench | 12 m | 340, -85".
            return name+" | "+Mathf.RoundToInt(Vector3.Distance(pos,_requestBoard.transform.position))+" m | "+
                Mathf.RoundToInt(pos.x)+", "+Mathf.RoundToInt(pos.z);
        }
        static string RequestLabel(string prefab)
        { var i=ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<ItemDrop>() : null; return i ? Localization.instance.Localize(i.m_itemData.m_shared.m_name) : prefab; }
        /// <summary>
        /// Leaving Browse stores the list scroll so that coming back can restore it.
        /// </summary>
        void NoticeView(string view) { if (_noticeView=="Browse" && view!="Browse" && _rightScroll) _noticeBrowseScroll=_rightScroll.verticalNormalizedPosition;
            // Focus goes back to the list row only when returning from a details view, not from
            // the draft steps.
            if (view=="Browse") { _noticeRestoreScroll=_noticeBrowseScroll; _noticeRestoreFocus=_noticeView=="Details" || _noticeView=="OfferDetails"; }
            // Only the three draft steps are remembered, so "Resume draft" reopens the last step
            // the user was on.
            if (view=="Kind" || view=="Requirements" || view=="Review") _noticeDraftView=view;
            _noticeView=view; _resetPageScroll=true; _dirty=true; }
        void NoticeSidebar()
        {
            Heading(_left,"Notice board");
            var source=Row(_left);
            Action(source,(_noticeBoardView=="Requests"?"> ":"")+"Requests",()=>BoardView("Requests"),46);
            Action(source,(_noticeBoardView=="Offers"?"> ":"")+"Offers",()=>BoardView("Offers"),46);
            // The Offers view ends the sidebar here, so it shows no draft controls and no request
            // filters.
            if (_noticeBoardView=="Offers") { Paragraph(_left,"Residents offer their own services here. Choose an offer to see its price and requirements."); Action(_left,"Close board",()=>Plugin.Panel=false,46); return; }
            if (_noticeDraft) { Action(_left,"Resume draft",()=>NoticeView(_noticeDraftView),46); Action(_left,"Discard draft…",()=>NoticeView("Discard"),46); Paragraph(_left,NoticeDraftSummary()); }
            foreach (var filter in new[]{"Current","Available","My requests","My work","Collect","History","Recovery"}) {
                // Counts always use category "All", so a sidebar count can be larger than the
                // filtered list on the right.
                int count=Plugin.Family.Requests.Count(q=>NoticeMatches(q,filter,"All"));
                // Recovery is hidden unless it has requests or a missing board nearby can be
                // restored.
                if (filter=="Recovery" && count==0 && !NoticeStorage.Recoverable(_requestBoard).Any()) continue;
                { string choice=filter; Action(_left,(_noticeFilter==filter && _noticeView=="Browse"?"> ":"")+NoticeFilterLabel(filter)+" ("+count+")",()=>{_noticeFilter=choice;ResetNoticeBrowse();NoticeView("Browse");},46); }
            }
            Help("Requests and storage belong to this local board. Storage expands automatically for deliveries and supplies. Posting reserves the full reward. Players and NPCs can take work posted by others. Collect goods and payment here. A replacement board within 20 metres can restore a missing board.");
            Action(_left,"Close board",()=>Plugin.Panel=false,46);
        }
        void BeginNotice()
        { _noticeBoardView="Requests"; if (_noticeDraft) NoticeView(_noticeDraftView); else { _noticeDraft=true; _noticePaymentSet=false; _noticeChoiceSearch=""; _noticeChoicePage=0; _requestQuantity=40; _requestPrice=10;
                _serviceTask="Delivery"; _serviceTarget=""; _serviceProduct=""; _buildSite=null; _cookingTier=1; _escortDanger="Meadows"; _escortMinutes=5; NoticeView("Kind"); } }
        /// <summary>
        /// A 6-unit reach from the open board. It reads the local player's position, so a local
        /// player must exist.
        /// </summary>
        bool BesideNoticeBoard => _requestBoard && Vector3.Distance(Player.m_localPlayer.transform.position,_requestBoard.transform.position) <= 6f;
        void RequestsPage()
        { if (Plugin.Network.Networked) { Heading(_right,"Notice board"); Paragraph(_right,"Requests are currently available in single-player worlds only."); return; }
            if (!BesideNoticeBoard) { Heading(_right,"Notice board"); Paragraph(_right,"Open a nearby notice board to browse its requests."); return; }
            // Any view not handled here, such as the draft steps or the discard prompt, falls
            // through to the composer.
            if (_noticeView=="OfferDetails") { ServiceOfferDetails(); }
            else if (_noticeView=="Browse" && _noticeBoardView=="Offers") { ServiceOffersPage(); }
            else if (_noticeView=="Browse") { NoticeList(); }
            else if (_noticeView=="Details") { NoticeDetails(); }
            else { NoticeComposer(); } }
        /// <summary>
        /// Hunt loot is tested first, so a hunt request never gets a title from its task. Escort
        /// quantity is in seconds and is divided as whole numbers: 300 shows as 5 minutes and 90 as
        /// 1.
        /// </summary>
        string NoticeTitle(VillageRequest q) => q.HuntLoot ? "Hunt for "+q.Quantity+" "+RequestLabel(q.Item)+" + hides and trophies" :
            q.Task=="Escort" ? "Protect the poster for "+(q.Quantity/60)+" minutes" :
            q.Task=="Build" && !q.AutoBuild ? "Build "+BoardJobRules.BlueprintLabel(q.Item) :
            q.Task=="Build" ? "Build one four-bed house" : q.Task=="Repair" ? "Repair a structure" :
            q.Task=="Equipment" ? (EquipmentRequestRules.Help(q)?"Help wanted: ":"Provide ")+q.Quantity+" "+RequestLabel(q.Item) :
            (q.Task=="Delivery" ? "Bring " : q.Task=="Plant" ? "Plant " : q.Task=="Refuel" ? "Refuel with " : "Produce ")+q.Quantity+" "+RequestLabel(q.Item);
        static string NoticeFilterLabel(string filter) => filter=="Collect" ? "Ready to collect" : filter=="Current" ? "All current" : filter;
        bool NoticeCollectibleGoods(VillageRequest q)
        {
            var chest=VillageRequestRuntime.Chest(q);
            // Only the player's own notice contracts count. Delivered goods can be collected at
            // any time, but leftover supplies only after the request is completed or cancelled.
            return q.NoticeContract && q.Employer=="" && chest && chest.GetInventory().GetAllItems().Any(i=>
                NoticeStorage.Delivery(i,q) || ((q.State=="Completed" || q.State=="Cancelled") && NoticeStorage.Supply(i,q)));
        }
        /// <summary>
        /// Because of the &amp;&amp; short-circuit, the costly storage scan for collectible goods
        /// runs only for the Collect filter. The recovery flag is set only when the request's board
        /// no longer exists.
        /// </summary>
        bool NoticeMatches(VillageRequest q,string filter,string category) => NoticeBoardRules.Visible(q,Settlement.Key(_requestBoard),filter,category,
            filter=="Recovery" && !VillageRequestRuntime.Board(q.Board),NoticeWork.PlayerWorker,filter=="Collect" && NoticeCollectibleGoods(q));
        /// <summary>
        /// The checks run in priority order: something to collect outranks a queue wait, which
        /// outranks a blocker. A state with no match is shown as it is.
        /// </summary>
        string NoticeStatus(VillageRequest q) => NoticeMatches(q,"Collect","All") ? "Ready to collect" :
            (q.State=="Open"||q.State=="Accepted") && BoardJobRules.QueuedBehind(q,Plugin.Family.Requests) ? "Queued for target" :
            (q.Blocker!="" && q.State=="Accepted") ? "Needs attention" : q.State=="Open" ? "Looking for a worker" : q.State=="Accepted" ? "In progress" : q.State;
        string NoticeProgress(VillageRequest q) => q.Task=="Escort" ? q.Delivered+" / "+q.Quantity+" seconds served" :
            q.Task=="Build" ? q.Delivered+" / "+q.Quantity+" pieces built" : q.Delivered+" / "+q.Quantity+" completed";
        /// <summary>
        /// An empty employer means the player posted the request. An employer id not found among
        /// the people shows as "Resident".
        /// </summary>
        string NoticePoster(VillageRequest q) => q.Employer=="" ? "You" : Plugin.Family.People.FirstOrDefault(p=>p.Id==q.Employer)?.Name ?? "Resident";
        void NoticeList()
        {
            Heading(_right, _noticeFilter=="Recovery" ? "Missing-board requests" : NoticeFilterLabel(_noticeFilter));
            if (_noticeFilter=="Recovery") foreach (var board in NoticeStorage.Recoverable(_requestBoard)) { string key=board.Key; Action(_right,"Restore board at "+Mathf.RoundToInt(board.X)+", "+Mathf.RoundToInt(board.Z),()=>{NoticeStorage.Restore(_requestBoard,key);_noticeFilter="Current";NoticeView("Browse");},46); }
            string[] categories={"All","Gather","Produce","Build","Mercenary","Services","Equipment","Hunt"}; Transform line=null;
            // Eight categories at four per row give two rows of buttons.
            for(int i=0;i<categories.Length;i++){ if(i%4==0)line=Row(_right); string choice=categories[i]; Action(line,(_noticeCategory==choice?"> ":"")+choice,()=>{_noticeCategory=choice;ResetNoticeBrowse();},46); }
            NoticeSearchField("Search requests or posters",_noticeSearch,value=>{_noticeSearch=value;ResetNoticeBrowse();});
            if(_noticeSearch!="" || _noticeCategory!="All") Action(_right,"Clear search and category",()=>{_noticeSearch="";_noticeCategory="All";ResetNoticeBrowse();},46);
            // The search text is compared without case against the title, poster and status
            // together. An empty or blank search matches every request, because IndexOf of ""
            // returns 0.
            var all=Plugin.Family.Requests.Where(q=>NoticeMatches(q,_noticeFilter,_noticeCategory) && (NoticeTitle(q)+" "+NoticePoster(q)+" "+NoticeStatus(q)).IndexOf(_noticeSearch.Trim(), StringComparison.CurrentCultureIgnoreCase)>=0)
                .OrderBy(q=>NoticeMatches(q,"Collect","All") ? 0 : q.State=="Accepted"&&q.Blocker!="" ? 1 : q.State=="Open" ? 2 : 3)
                .ThenBy(q=>q.Id,StringComparer.Ordinal).ToArray();
            // The page is clamped after filtering, so a search that shrinks the list cannot leave
            // the user on a page past the end.
            int pages=NoticeBoardRules.Pages(all.Length); _noticePage=NoticeBoardRules.ClampPage(_noticePage,all.Length);
            // The empty-list message takes the first matching case, so an active search or
            // category outranks the filter-specific hint.
            if(all.Length==0) Paragraph(_right,_noticeSearch!="" || _noticeCategory!="All" ? "No matching requests. Clear search and category to see more." : _noticeFilter=="Collect" ? "Nothing is ready to collect. Deliveries, refunds and earned payment appear here." : _noticeFilter=="My work" ? "You have no accepted work. Choose Available to find a request." : _noticeFilter=="History" ? "No completed or cancelled requests at this board." : _noticeFilter=="Recovery" ? "No missing-board requests to recover nearby." : "No requests here yet. Create a request or choose another view.");
            // Six rows per page. For example, page index 1 shows sorted requests 6 to 11.
            foreach(var q in all.Skip(_noticePage*6).Take(6)){ string choice=q.Id;
                var row=Action(_right,"<b>"+NoticeTitle(q)+"</b>  |  "+(EquipmentRequestRules.Help(q)?"Help wanted - no payment":q.RewardQuantity+" "+RequestLabel(q.Reward))+"\n"+NoticeStatus(q)+" | "+NoticePoster(q)+"\n"+(q.Blocker!="" && q.State=="Accepted"?q.Blocker:NoticeProgress(q)),()=>{_noticeId=choice;NoticeView("Details");},108);
                // The focus key is tied to the request id so the row can be recognised again after
                // a rebuild.
                row.gameObject.AddComponent<NoticeFocusIdentity>().Key="notice:"+q.Id; row.GetComponentInChildren<TMP_Text>().alignment=TextAlignmentOptions.Left; var text=row.GetComponentInChildren<TMP_Text>();
                text.overflowMode=TextOverflowModes.Ellipsis;
                // The row height follows the wrapped text at the row width minus 78 (never below
                // 100), plus 24 of padding, and is held between 108 and 240.
                row.GetComponent<LayoutElement>().preferredHeight=Mathf.Clamp(text.GetPreferredValues(text.text,Mathf.Max(100,_right.rect.width-78),10000).y+24,108,240);
                var item=ZNetScene.instance ? ZNetScene.instance.GetPrefab(q.Item)?.GetComponent<ItemDrop>() : null;
                // The 40-pixel icon sits 28 from the left edge, so the text is pushed right by 54
                // to clear it.
                if(item && item.m_itemData.GetIcon()){ var icon=Rect("Item",row.transform); icon.anchorMin=icon.anchorMax=new Vector2(0,.5f); icon.anchoredPosition=new Vector2(28,0); icon.sizeDelta=new Vector2(40,40); var image=icon.gameObject.AddComponent<Image>(); image.sprite=item.m_itemData.GetIcon(); image.preserveAspect=true; image.raycastTarget=false; row.GetComponentInChildren<TMP_Text>().rectTransform.offsetMin=new Vector2(54,6); }
                // Marks the row of the last opened notice as the target for
                // RestoreNoticeNavigation.
                if(q.Id==_noticeId) _noticeReturnButton=row;
                // The bar fill width is delivered over quantity, clamped to 0..1. Math.Max avoids
                // dividing by zero. For example, 30 of 40 fills 75%.
                if(q.State=="Accepted"){ var track=Rect("Progress",row.transform); track.anchorMin=new Vector2(0,0); track.anchorMax=new Vector2(1,0); track.offsetMin=new Vector2(6,2); track.offsetMax=new Vector2(-6,6); var background=track.gameObject.AddComponent<Image>(); background.color=new Color(.12f,.1f,.07f); background.raycastTarget=false; var fill=Rect("Completed",track); fill.anchorMin=Vector2.zero; fill.anchorMax=new Vector2(Mathf.Clamp01((float)q.Delivered/Math.Max(1,q.Quantity)),1); fill.offsetMin=fill.offsetMax=Vector2.zero; var image=fill.gameObject.AddComponent<Image>(); image.color=Gold; image.raycastTarget=false; }
            }
            { if(pages>1){ Paragraph(_right,"Page "+(_noticePage+1)+" / "+pages); line=Row(_right);
                // The previous and next buttons are disabled at the first and last page. They
                // change only the page and the scroll reset, not the filter or search.
                Action(line,"Previous",()=>{ _noticePage--; _resetPageScroll=true; },46).interactable=_noticePage>0;
                Action(line,"Next",()=>{ _noticePage++; _resetPageScroll=true; },46).interactable=_noticePage<pages-1; } }
        }
    }
}

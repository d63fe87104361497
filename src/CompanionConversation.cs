/*
 * Runs a menu-driven conversation panel with one villager, drawn as a screen overlay canvas that
 * is rebuilt from scratch after every choice. A Shift or alternate interaction on a villager's
 * Container goes through the TalkInteraction prefix to Open. Open stores the villager in the
 * static SpeakingTo, clears the topic and reply, and calls Draw. Draw builds a list of caption and
 * action pairs from the current _topic and the person's wish and status, and RenderChoices turns
 * that list into buttons whose clicks run through Respond, which runs the action, persists and
 * redraws. Update handles scrolling, moves up one topic on Escape, closes the panel when talking
 * is no longer possible, and every five seconds settles proposed marriages and refreshes each
 * villager's wish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;
namespace ZalvaTor
{
 // Unified generated-NPC conversation.
 public sealed class CompanionConversation:MonoBehaviour
 {
  /// <summary>
  /// The villager whose conversation is open. Open sets it, and Close and OnDestroy null it. Update
  /// and Respond close the panel when it no longer refers to a live Unity object.
  /// </summary>
  internal static FamilyActor SpeakingTo;
  /// <summary>
  /// _root is the overlay canvas from the latest Draw. A non-empty _reply replaces the default
  /// text. _topic is the menu state, and "" means the top-level menu. _blockedSince maps a person
  /// Id to the Time.time at which that person first became blocked from work.
  /// </summary>
  GameObject _root;string _reply="";string _topic=""; readonly Dictionary<string,float> _blockedSince=new Dictionary<string,float>();
  /// <summary>
  /// _pagedTopic records which topic _choicePage belongs to, so paging restarts on a topic change.
  /// _focusCaption is the button caption to reselect after a redraw. _inventoryHidingUntil gives
  /// the inventory a grace period so Update does not close the panel while it is still hiding. Both
  /// trade amounts start at 1.
  /// </summary>
  string _pagedTopic="";string _focusCaption="";float _nextWishes;float _inventoryHidingUntil;int _giveAmount=1;int _receiveAmount=1;
  /// <summary>
  /// Edits the choice list in place with settlement and household-membership offers. Draw calls it
  /// after the topic blocks. Confirmation topics clear the list and return, so only the confirm and
  /// back-out pair is shown. Nothing is added in networked sessions, for villagers of an
  /// independent village, or for villagers with mistreatment of 3 or more.
  /// </summary>
  void AgencyChoices(List<(string,Action)> choices,FamilyActor actor){
   if(Plugin.Network.Networked||actor.Person.IndependentVillage!=""||actor.Person.Mistreatment>=3)return;FamilyState f=Plugin.Family;Person p=actor.Person;
   // Offered only to an unmarried adult of 18 or more with no island, no home, no place in the
   // player household and no existing settlement. Choosing it only switches to the "IslandFound"
   // confirmation; nothing is founded yet.
   if(_topic=="Social"&&p.IslandId==""&&!f.PlayerHouseholdMember(p)&&f.HomeOf(p)==null&&!f.Married(p)&&p.Age>=18&&IslandSettlements.For(p)==null)choices.Insert(0,("Establish an independent settlement here",()=>{_topic="IslandFound";_reply="I will search this explored area for a safe home site, gather real food and building materials, and invite settlers only after we have stable supplies and spare beds. This moves my home here.";}));
   // The confirmation step replaces every other choice, so the player must either confirm or back
   // out.
   if(_topic=="IslandFound"){
    choices.Clear();
    choices.Add(("Confirm founding this settlement",()=>{IslandSettlement founded=IslandSettlements.Found(actor);_topic="";_reply=founded.Name+" established. "+founded.Status;}));
    choices.Add(("Stay as we are",()=>{_topic="";_reply="";}));
    return;
   }
   // A villager already tied to a settlement gets settlement controls instead of the normal Daily
   // menu. Without a settlement, the code falls through to the household checks below.
   if(_topic=="Daily"){
    IslandSettlement island=IslandSettlements.For(p);
    if(island!=null){
     choices.Clear();
     choices.Add((island.Paused?"Resume this household":"Pause this household",()=>{island.Paused=!island.Paused;IslandSettlements.Flush();_reply=island.Paused?"This household has paused its work.":"This household will resume its work.";}));
     // Refreshes the remembered resources and road survey, zeroes the survey cursor and both
     // survey timers, reruns the expansion survey and village routes, and then flushes the
     // settlement data.
     choices.Add(("Survey nearby resources again",()=>{IslandSettlements.RememberResources(island,actor.transform.position);IslandSettlements.SurveyRoads(island);island.SurveyCursor=0;island.NextSurvey=0;island.NextConnectionSurvey=0;IslandSettlements.SurveyExpansion(island);IslandSettlements.UpdateVillageRoutes(island);IslandSettlements.Flush();_reply="I've recorded reachable resources in this explored area.";}));
     MovementChoices(choices,actor);
     choices.Add(("Back",()=>{_topic="";_reply="";}));
     return;
    }
   }
   // Household offers go only to unmarried adults who are not candidates and have no island. Join
   // is offered when the villager has no home and the active player has one. Leave is offered when
   // the villager shares the player's home. Inserting at 0 puts the offer first.
   if(_topic=="Social"&&p.IslandId==""&&p.Age>=18&&!p.Candidate&&!f.Married(p)){
    if(f.HomeOf(p)==null&&f.HomeOf(f.Active)!=null)choices.Insert(0,("Would you join my household?",()=>{_topic="HouseholdJoin";_reply="Joining reserves a bed in your family home. My personal possessions remain mine.";}));
    else if(f.HomeOf(p)!=null&&f.HomeOf(p)==f.HomeOf(f.Active))choices.Insert(0,("Would you move to the longhouse?",()=>{_topic="HouseholdLeave";_reply="Moving reserves a longhouse bed and lets me choose my own work. My personal possessions come with me.";}));
   }
   // Only the two confirmation topics continue past this point; every other topic returns with the
   // list untouched.
   if(_topic!="HouseholdJoin"&&_topic!="HouseholdLeave")return;
   bool join=_topic=="HouseholdJoin";choices.Clear();
   choices.Add((join?"Confirm joining my household":"Confirm moving to the longhouse",()=>{
    // The destination is the player's home when joining and the longhouse when leaving. A missing
    // site or a non-empty Settlement.Status throws, and Respond shows the message as the reply.
    HouseholdSite site=join?f.HomeOf(f.Active):f.Longhouse;
    if(site==null||Settlement.Status(site)!="")throw new InvalidOperationException("The destination needs accessible beds and storage under a roof.");
    if(join)f.JoinPlayerHousehold(p,Settlement.PlayerBedKey(site));else f.LeavePlayerHousehold(p);
    // Chore, supply, farm intent and travel are cleared so the villager drops work tied to its
    // previous home arrangement.
    actor.Chore="";actor.ChorePoint=null;actor.CancelSupply();actor.ClearFarmIntent();actor.ResetTravel();_topic="";_reply=join?"I'll settle into your household.":"I'll settle into the longhouse.";
   }));
   choices.Add(("Stay as we are",()=>{_topic="";_reply="";}));
  }
  DynastyPlugin Plugin{get{return DynastyPlugin.Instance;}}
  /// <summary>
  /// Runs every frame. Wish polling comes first, so it runs even when no conversation is open.
  /// </summary>
  void Update(){
   // Runs at most once every 5 seconds of game time, and only while play is possible and a family
   // exists.
   if(Plugin.CanPlay&&Plugin.Family!=null&&Time.time>=_nextWishes){_nextWishes=Time.time+5f;UpdateWishes();}
   if(!Plugin.ConversationOpen)return;
   // Dims a page button to alpha 0.35 unless the content is more than 1 pixel taller than the
   // viewport and can still move that way. A normalized position of 1 is the top, so Earlier is
   // active below 0.999 and More text is active above 0.001.
   if(_responseScroll&&_responseEarlier&&_responseMore){
    bool scrolls=_responseScroll.content.rect.height>_responseScroll.viewport.rect.height+1f;
    _responseEarlier.image.color=new Color(0.25f,0.2f,0.13f,scrolls&&_responseScroll.verticalNormalizedPosition<0.999f?1:0.35f);
    _responseMore.image.color=new Color(0.25f,0.2f,0.13f,scrolls&&_responseScroll.verticalNormalizedPosition>0.001f?1:0.35f);
   }
   // wheel is +1 for PageUp, -1 for PageDown, and 0 when both or neither are held. The stick value
   // is negated and ignored inside a 0.2 dead zone.
   int wheel=(Input.GetKey(KeyCode.PageUp)?1:0)-(Input.GetKey(KeyCode.PageDown)?1:0);
   float stick=ZInput.IsGamepadEnabled()&&ZInput.IsGamepadActive()?-ZInput.GetJoyRightStickY():0f;
   if(_root&&_root.activeInHierarchy&&_responseScroll&&(wheel!=0||Mathf.Abs(stick)>0.2f)){
    ScrollRect scroll=_responseScroll;
    // Velocity is zeroed so ScrollRect inertia does not move the content away from the position
    // set next.
    scroll.velocity=Vector2.zero;
    scroll.verticalNormalizedPosition=ConversationLayout.Scroll(scroll.verticalNormalizedPosition,scroll.content.rect.height,scroll.viewport.rect.height,wheel,stick,Time.unscaledDeltaTime);
   }
   // At the top level this closes the panel. Otherwise it moves to the parent topic and redraws
   // itself, because Go does not draw. Returning skips the close checks for this frame.
   if(Input.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("JoyButtonB")){if(_topic==""){Close();return;}Go(ParentTopic(_topic));Draw();return;}
   // Closes the panel when the villager is gone, dead, out of range, unable to socialize or
   // recovering, or when a plugin panel, a menu, the console or the inventory is open. The
   // inventory only counts once the grace period has passed.
   if(!SpeakingTo||!Plugin.CanPlay||!SpeakingTo.Person.Alive||!Plugin.Near(SpeakingTo.Person)||!SpeakingTo.Brain.CanSocialize||SpeakingTo.Recovering||Plugin.Panel||(InventoryGui.IsVisible()&&Time.time>=_inventoryHidingUntil)||Menu.IsVisible()||Console.IsVisible())Close();
  }
  /// <summary>
  /// Works in two passes. The first tries to turn each proposed bond into a married household. The
  /// second refreshes village life and the wish of every living actor. It persists once at the end,
  /// and only if something changed.
  /// </summary>
  internal void UpdateWishes(){
   FamilyState Family=Plugin.Family;bool changed=false;
   // ToArray snapshots the proposed bonds, so forming a household can change Family.Bonds without
   // breaking the loop.
   foreach(CompanionBond bond in Family.Bonds.Where(b=>b.Proposed).ToArray()){
    // A bond is skipped unless both partners have a loaded, undestroyed actor.
    if(!Plugin.Actors.TryGetValue(bond.A,out FamilyActor a)||!a||!Plugin.Actors.TryGetValue(bond.B,out FamilyActor b)||!b)continue;
    if(TryFormHousehold(a,b,bond)){changed=true;Plugin.Say(a.Person.Name+" and "+b.Person.Name+" have decided to marry.");}
   }
   foreach(FamilyActor a in Plugin.Actors.Values.Where(a=>a&&a.Person.Alive)){
    VillageLife.Refresh(a);Person person=a.Person;
    // Villagers of an independent village have their wish cleared and skip wish handling.
    if(person.IndependentVillage!=""){
     if(person.Wish!=""||person.WishValue!=""){person.Wish=person.WishValue="";changed=true;}continue;
    }
    // Snapshot used to detect a change after the refresh. For example, going from "Help:" to
    // "Work:Forage" counts as a change.
    string before=person.Wish+":"+person.WishValue;
    // Blocked means ordered Home and working, with no chore, a work status other than "" or "No
    // nearby work available", and able to socialize while not recovering.
    bool blocked=person.Order=="Home"&&person.Works&&a.Chore==""&&a.WorkStatus!=""&&a.WorkStatus!="No nearby work available"&&a.Brain.CanSocialize&&!a.Recovering;
    // Records the moment blocking began, and forgets it as soon as the villager is unblocked, so
    // the timer restarts.
    if(!blocked)_blockedSince.Remove(person.Id);
    else if(!_blockedSince.ContainsKey(person.Id))_blockedSince[person.Id]=Time.time;
    // Construction is already a household project.
    bool buildingTogether=SceneIndex.Get<CottagePlot>().Any(plot=>plot&&plot.Approved&&!plot.Completed&&(plot.PartnerA==person.Id||plot.PartnerB==person.Id));
    // While a cottage is being built, Housing and Household wishes are postponed and the wish
    // refresh is skipped.
    if(buildingTogether){
     if(person.Wish=="Housing"||person.Wish=="Household")CompanionWishes.Postpone(Family,person);
    }
    // A Help wish passes the live blocked flag. Otherwise blocked must have lasted 180 seconds:
    // blocked at t=100 passes false at t=250 and true at t=280. The dictionary lookup only runs
    // when blocked is true, and in that case the key was added just above.
    if(!buildingTogether)CompanionWishes.Refresh(Family,person,person.Wish=="Help"?blocked:blocked&&Time.time-_blockedSince[person.Id]>=180f,a.WorkStatus);
    // Only a new, non-empty wish makes the villager ask for a word, shown for 6 seconds.
    if(before!=person.Wish+":"+person.WishValue&&person.Wish!=""&&a.Brain.CanSocialize){a.SocialLine="Have you a moment? I'd like a word.";a.SocialLineAt=Time.time;a.SocialUntil=Time.time+6f;}
    // Also counts wishes that were cleared or changed to an empty value.
    changed|=before!=person.Wish+":"+person.WishValue;
   }
   if(changed)Plugin.Persist();
  }

  /// <summary>
  /// Refuses while either partner cannot socialize, is recovering, or is due a meal. Otherwise it
  /// refreshes both partners and leaves the decision to CompanionWishes.FormHousehold. A false
  /// result leaves the bond for the next five-second poll.
  /// </summary>
  internal static bool TryFormHousehold(FamilyActor a,FamilyActor b,CompanionBond bond){
   DynastyPlugin p=DynastyPlugin.Instance;
   if(!a||!b||!a.Brain.CanSocialize||!b.Brain.CanSocialize||a.Recovering||b.Recovering||FamilyState.WantsAMeal(a.Person,p.WorldDays,p.DaysBetweenMeals.Value)||FamilyState.WantsAMeal(b.Person,p.WorldDays,p.DaysBetweenMeals.Value))return false;
   VillageLife.Refresh(a);VillageLife.Refresh(b);return CompanionWishes.FormHousehold(p.Family,bond);
  }
  /// <summary>
  /// Throws with a player-facing message when the villager cannot talk. Otherwise it resets the
  /// topic, reply, paging, focus and trade selection, closes any plugin panel, selects the person,
  /// and marks the conversation open.
  /// </summary>
  internal void Open(FamilyActor actor){
   if(!actor.LocalAuthority)throw new InvalidOperationException("That villager belongs to another player's village.");
   if(!actor||!Plugin.CanPlay||!Plugin.Near(actor.Person)||!actor.Person.Alive||actor.Person.Age<3f||actor.Recovering||!actor.Brain.CanSocialize)throw new InvalidOperationException("Wait until they are nearby and safe to talk.");
   SpeakingTo=actor;_focusCaption="";_choicePage=0;_pagedTopic="";_tradeQuote=null;_tradeGive=_tradeReceive=null;_tradePage=0;Plugin.Panel=false;Plugin.Select(actor.Person);Plugin.ConversationOpen=true;_reply="";_topic="";
   // The interaction hold is released in Close, so every Open must eventually go through Close.
   actor.ResetTravel();actor.Brain.HoldForInteraction();
   // Unlocks and shows the cursor so the buttons can be clicked.
   ZCursor.LockState=CursorLockMode.None;
   ZCursor.Show();Draw();
  }

  /// <summary>
  /// Hides the inventory, opens the conversation, and sets a one-second grace period so Update does
  /// not close it. It then jumps straight to Daily and redraws, replacing the top-level menu that
  /// Open drew.
  /// </summary>
  internal void OpenCommands(FamilyActor actor){InventoryGui.instance.Hide();Open(actor);_inventoryHidingUntil=Time.time+1f;_topic="Daily";_reply="";Draw();}
  /// <summary>
  /// Adds Follow, Stay and Home. Follow does not set an order; it goes to the expedition agreement
  /// topic, or to the warning topic when a warning is pending. Stay and Home set the order
  /// directly. A refused order keeps the panel open with the plugin notice as the reply.
  /// </summary>
  void MovementChoices(List<(string,Action)> choices,FamilyActor actor){
   foreach(string command in new[]{"Follow","Stay","Home"}){
    // Family members follow for free. Anyone else's label shows the treasury's daily wage.
    string label=command=="Follow"?(HireRules.FamilyMember(Plugin.Family,actor.Person)?"Would you come with me?":"Would you follow me? ("+WageTreasury.Daily+" Coins/day)"):command=="Stay"?"Wait here":"Go home";
    if(command=="Follow"){choices.Add((actor.Person.Expedition?.State=="Warned"?"Discuss the expedition warning":label,()=>Go(actor.Person.Expedition?.State=="Warned"?"ExpeditionWarning":"ExpeditionAgreement")));continue;}
    choices.Add((label,()=>{
     Plugin.Select(actor.Person);
     // On success, the current chore, supply run, farm intent, prey and travel are cleared so the
     // new order starts fresh. The panel closes before the villager's line is spoken.
     if(!Plugin.SetOrder(command,null)){_reply=Plugin.Notice;return;}actor.Chore="";actor.ChorePoint=null;actor.CancelSupply();actor.ClearFarmIntent();actor.Brain.Prey=null;actor.ResetTravel();actor.SocialUntil=0;Close();
     Plugin.Say(actor.Person.Name+": "+(command=="Follow"?"I'll follow you.":command=="Stay"?"I'll wait here.":"I'll head home."));
    }));
   }
  }
  /// <summary>
  /// Releases the hold taken in Open, destroys the canvas, clears SpeakingTo, and tells the plugin
  /// the conversation ended. Each step is guarded by a null or destroyed check.
  /// </summary>
  internal void Close(){if(SpeakingTo)SpeakingTo.Brain.ReleaseInteractionHold();if(_root)Destroy(_root);_root=null;SpeakingTo=null;Plugin.EndConversation();}
  /// <summary>
  /// Every button click goes through here. The villager is checked again because they may have
  /// moved or changed since the menu was drawn. An exception from an action becomes the reply text,
  /// and in that case nothing is persisted.
  /// </summary>
  void Respond(Action action){
   try{if(!SpeakingTo||!Plugin.CanPlay||!Plugin.Near(SpeakingTo.Person)||!SpeakingTo.Person.Alive||!SpeakingTo.Brain.CanSocialize){Close();return;}
    // The caption of the selected button is kept for refocusing only when the action left the
    // topic unchanged. A topic change sends focus to the first button. The redraw is skipped when
    // the action closed the conversation.
    string beforeTopic=_topic;GameObject selectedBeforeRefresh=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;string selectedCaption=selectedBeforeRefresh?selectedBeforeRefresh.GetComponentInChildren<TMPro.TMP_Text>()?.text:"";action();_focusCaption=_topic==beforeTopic?selectedCaption??"":"";Plugin.Persist();if(Plugin.ConversationOpen)Draw();
   }catch(Exception e){_reply=e.Message;if(Plugin.ConversationOpen)Draw();}
  }
  /// <summary>
  /// Rebuilds the whole panel. The old root is deactivated so it stops rendering at once, because
  /// Destroy only takes effect later in the frame. Later topic blocks below often clear and replace
  /// earlier choices, so the order of the blocks decides what is shown.
  /// </summary>
  void Draw(){if(_root){_root.SetActive(false);Destroy(_root);}
   FamilyActor actor=SpeakingTo;Person person=actor.Person;FamilyState Family=Plugin.Family;
   _root=new GameObject("DynastiesConversation",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
   // Sorting order 30001 draws this canvas above overlay canvases with lower orders. With
   // ConstantPixelSize, the scale factor set in RenderChoices controls the size.
   Canvas canvas=_root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=30001;_root.GetComponent<CanvasScaler>().uiScaleMode=CanvasScaler.ScaleMode.ConstantPixelSize;
   // The starting size is replaced in RenderChoices by a width of 760 and a computed height.
   RectTransform window=Rect("Conversation",_root.transform,new Vector2(.5f,0),new Vector2(.5f,0));window.pivot=new Vector2(.5f,0);window.anchoredPosition=new Vector2(0,40);window.sizeDelta=new Vector2(850,480);window.gameObject.AddComponent<Image>().color=new Color(.08f,.065f,.045f,.97f);
   // The header is the first TextMeshPro child, and RenderChoices repositions it as texts[0].
   Label(window,person.Name+" - "+Family.ResidentRole(person)+" - Age "+((int)person.Age)+" years",28,new Vector2(.035f,.87f),new Vector2(.965f,.98f),new Color(1,.78f,.35f));
   // The reply wins over the summary by default. Topic reports then overwrite it, and Daily and
   // Employment prepend the reply to their report. Trade topics always use TradeWords.
   string words=_reply!=""?_reply:ConversationSummary(actor);if(_topic=="Needs"&&_reply=="")words=ConversationSummary(actor);if(_topic=="Daily")words=(_reply!=""?_reply+"\n\n":"")+FollowerReadiness(actor);if(_topic.StartsWith("Trade",StringComparison.Ordinal))words=TradeWords(actor);if(_topic=="HouseholdStatus")words=HouseholdReport.Describe(actor);if(_topic=="HouseholdPlans")words=CompanionWishes.HouseholdPlans(Family,person);if(_topic=="HouseholdBeds")words=HouseholdReport.Beds(actor,8);if(_topic=="ConstructionStatus")words=ConstructionReport.Describe(actor);if(_topic=="ResidentPlans")words=ResidentPlans.Describe(actor)+"\n"+EquipmentRequests.Status(actor);if(_topic=="Career")words=ResidentCareers.Describe(Family,person);if(_topic=="Employment")words=(_reply!=""?_reply+"\n":"")+RequestSuitability.Describe(actor,_employmentPage);
   // This second label is only measured in RenderChoices and then destroyed; the visible text is
   // drawn in the scroll area instead.
   Label(window,words,23,new Vector2(.035f,.58f),new Vector2(.965f,.87f),new Color(.94f,.9f,.8f));
   var defaultChoices=new List<(string,Action)>();
   // A Help wish offers a retry that clears the work status and the blocked timer, so the
   // 180-second wait starts over.
   if(person.Wish=="Help")defaultChoices.Add(("Keep your job; try again",()=>{CompanionWishes.Postpone(Family,person);actor.ResetTravel();actor.WorkStatus="";_blockedSince.Remove(person.Id);_reply="Thank you. I'll try my assigned work again.";}));
   if(person.Wish=="Help")defaultChoices.Add(("Let me check your equipment",()=>{CompanionWishes.Postpone(Family,person);Close();InventoryGui.instance.Show(actor.Pack);}));
   // The offer names foraging only when the wish value is "Forage", and household work otherwise.
   if(person.Wish=="Work")defaultChoices.Add(("Let's try "+(person.WishValue=="Forage"?"foraging":"household work"),()=>{CompanionWishes.AcceptWork(Family,person);actor.Chore="";actor.ChorePoint=null;actor.Brain.Prey=null;actor.WorkStatus="";actor.ResetTravel();_reply="Thank you. I'll give that a try.";}));
   var housingDefaults=new List<(string,Action)>();
   // Housing answers are collected here. normalChoiceCount marks where they begin, so
   // housingDefaults can copy just these for the plans and decisions menus.
   if(person.Wish=="Housing"||person.Wish=="Household"||person.Wish=="OwnHome"||Family.NeedsAutonomousHome(person)){
    int normalChoiceCount=defaultChoices.Count;
    Person spouse=Family.People.FirstOrDefault(p=>p.Id==person.Spouse&&p.Alive);
    // Up to three vacant homes are offered. The reply speaks in the plural when a living spouse
    // exists.
    foreach(HouseholdSite vacant in Settlement.VacantHomes(actor).Take(3))defaultChoices.Add(($"You could live in {vacant.Name}",()=>{Settlement.AcceptVacantHome(actor,vacant);_reply=spouse==null?"I'll move my things in. Thank you.":"We'll move our things in. Thank you.";}));
    // A failed claim removes the home that was just designated, so it does not linger. Both throws
    // reach Respond and appear as the reply.
    if(spouse!=null&&Family.Longhouse!=null)defaultChoices.Add(("Make this building your family home",()=>{if(!Family.Married(person)||Family.HomeOf(person)!=null||Family.HomeOf(spouse)!=null)throw new InvalidOperationException("Your household already has a home.");var home=VillageLife.DesignateHere(false);if(!Family.ClaimHome(home,person,spouse)){Family.RemoveHome(home);throw new InvalidOperationException("The home needs beds for your whole household.");}CompanionWishes.Postpone(Family,person);_reply="We'll settle into this home. Thank you.";}));
    // Sets both the person and their spouse, if there is one, to Home and working, and zeroes the
    // next home survey.
    if(Family.NeedsAutonomousHome(person)||(spouse!=null&&Family.NeedsAutonomousHome(spouse)))defaultChoices.Add(("Yes, find a good spot and build your home",()=>{foreach(Person p in new[]{person,spouse}){if(p!=null){p.Order="Home";p.Works=true;p.NextHomeSurvey=0;}}CompanionWishes.Postpone(Family,person);Family.Remember(person.Name+(spouse==null?"":" and "+spouse.Name)+" will find a site and build their own home.");_reply=(spouse==null?"Thank you! I'll":"Thank you! We'll")+" look for a good spot nearby and build with our own materials during the day.";}));
    // Picks the nearest plot within 12 units that is unapproved, incomplete and accessible.
    var plot=SceneIndex.Get<CottagePlot>().Where(p=>p&&!p.Approved&&!p.Completed&&p.Accessible&&Vector3.Distance(p.transform.position,actor.transform.position)<12f).OrderBy(p=>Vector3.Distance(p.transform.position,actor.transform.position)).FirstOrDefault();
    // The approver is whichever of the person or spouse appears in Cottage.Requests. If neither
    // does, the ?? throws.
    if(plot){if(spouse!=null||Family.CanRequestOwnHome(person))defaultChoices.Add(("Build your cottage at the nearby plot",()=>{Person approver=Cottage.Requests(Family).FirstOrDefault(p=>p.Id==person.Id||(spouse!=null&&p.Id==spouse.Id))??throw new InvalidOperationException("Your household already has a home or construction project.");plot.Approve(approver);CompanionWishes.Postpone(Family,person);_reply="We'll contribute our own supplies or buy nearby surplus when we can afford it. You can also stock the construction chest. "+plot.Materials;}));}
    housingDefaults.AddRange(defaultChoices.Skip(normalChoiceCount));
   }
   if(person.Wish!="")defaultChoices.Add(("Let's talk about this another day",()=>{CompanionWishes.Postpone(Family,person);_reply="All right. We can talk again in a couple of days.";}));
   // Snapshotted before the chat and movement options are added, so the Needs menu holds only wish
   // answers and the postpone option.
   var needsChoices=new List<(string,Action)>(defaultChoices);
   defaultChoices.Add(("Spend a moment together",()=>{Family.Talk(person);_reply="I'm glad you stopped to talk.";}));
   defaultChoices.Add(("Let me see your equipment",()=>{Close();InventoryGui.instance.Show(actor.Pack);}));MovementChoices(defaultChoices,actor);defaultChoices.Add(("See you later",Close));
   // These generic entries are inserted at 0 in turn. Most topic blocks below clear the list, so
   // they only survive where no later block replaces it.
   if(person.Age>=18&&!Plugin.Network.Networked)defaultChoices.Insert(0,("Trade personal goods",()=>{_topic="Trade";_reply="";_tradeQuote=null;}));
   if(_topic=="")defaultChoices.Insert(0,("What are you planning?",()=>{_topic="ResidentPlans";_reply="";}));
   if(_topic=="")defaultChoices.Insert(0,("How is your household doing?",()=>{_topic="HouseholdStatus";_reply=HouseholdReport.Describe(actor);}));
   defaultChoices.Insert(0,("Travel & daily life",()=>{_topic="Daily";_reply="What would you like me to do?";}));
   if(_topic=="Daily"){
    defaultChoices.Clear();
    defaultChoices.Add(("Check assignment board",()=>{_topic="Employment";_employmentPage=0;_reply="";}));
    defaultChoices.Add(("Meals: "+(person.AllowRichMeals?"all food":"basic foods only"),()=>{_topic="Meals";_reply="Which food should I use from our household stores?";}));
    MovementChoices(defaultChoices,actor);
    defaultChoices.Add((Family.Longhouse==null?"Make this building our longhouse":"Make this building a family home",()=>{var designated=VillageLife.DesignateHere(Family.Longhouse==null);_topic="";_reply="We've designated "+designated.Name+" with the nearby roofed beds and storage.";}));
    if(Family.Partner==person)defaultChoices.Add(("Shall we try for a child?",()=>{Settlement.PlanPlayerChild();_topic="";_reply="Our family is expecting a child.";}));
    else{HouseholdSite childHome;if(Family.Married(person)&&(childHome=Family.HomeOf(person))!=null)defaultChoices.Add(("Would your household like a child?",()=>{Settlement.PlanChild(childHome);_topic="";_reply="Their household is expecting a child.";}));}
    defaultChoices.Add(("Back",()=>{_topic="";_reply="";}));
   }
   if((person.ParentA==Family.ActiveId||person.ParentB==Family.ActiveId)&&!person.CameOfAge&&person.Age>=13&&_topic=="Social")defaultChoices.Insert(1,("Hold coming-of-age ceremony",()=>{_topic="ComingOfAge";_reply="This ceremony makes you eligible to inherit. My next death will end my current character's life, and I will continue as my oldest eligible child.";}));
   // Confirmation for the coming-of-age ceremony, reached from the Social menu. Confirming marks
   // the person eligible to inherit and plays the ceremony sound.
   if(_topic=="ComingOfAge"){defaultChoices.Clear();defaultChoices.Add(("Confirm ceremony and enable succession",()=>{Family.ComeOfAge(person);FamilyAudio.Ceremony(actor.transform.position);_topic="";_reply=person.Name+" has come of age and is now eligible for succession.";}));defaultChoices.Add(("Not yet",()=>{_topic="";_reply="We can hold the ceremony another time.";}));}
   // Meal preference menu. Back goes to WorkAndMeals, which is the parent that lists it.
   if(_topic=="Meals"){defaultChoices.Clear();defaultChoices.Add(("Keep to basic foods",()=>{person.AllowRichMeals=false;_topic="";_reply="I'll keep to berries, vegetables and simple cooked meat or fish, leaving advanced meals for you.";}));defaultChoices.Add(("You may eat any available food",()=>{person.AllowRichMeals=true;_topic="";_reply="I'll use any available food from our household stores.";}));defaultChoices.Add(("Back",()=>Go("WorkAndMeals")));}
   // The Back target comes from ConversationNavigation, not a fixed topic.
   if(_topic=="HouseholdStatus"){defaultChoices.Clear();defaultChoices.Add(("What are your marriage and moving plans?",()=>{_topic="HouseholdPlans";_reply="";}));defaultChoices.Add(("Who sleeps here?",()=>{_topic="HouseholdBeds";_reply="";}));defaultChoices.Add(("Check household supplies again",()=>{_reply=HouseholdReport.Describe(actor);}));defaultChoices.Add(("Back",()=>Go(ParentTopic(_topic))));}
   // Reuses the housing answers built above, so the plans menu offers the same homes and plots as
   // a housing wish.
   if(_topic=="HouseholdPlans"){defaultChoices.Clear();defaultChoices.AddRange(housingDefaults);defaultChoices.Add(("Back to household supplies",()=>Go("HouseholdStatus")));defaultChoices.Add(("See you later",Close));}
   if(_topic=="HouseholdBeds"){defaultChoices.Clear();defaultChoices.Add(("Back to household supplies",()=>Go("HouseholdStatus")));defaultChoices.Add(("See you later",Close));}
   if(_topic=="ConstructionStatus"){defaultChoices.Clear();defaultChoices.Add(("Check construction progress again",()=>{_reply="";}));defaultChoices.Add(("Back",()=>Go(ParentTopic(_topic))));defaultChoices.Add(("See you later",Close));}
   if(_topic=="ResidentPlans"){defaultChoices.Clear();defaultChoices.Add(("Which board requests can you take?",()=>{_employmentPage=0;Go("Employment");}));defaultChoices.Add(("Check your plans again",()=>{_reply="";}));defaultChoices.Add(("Back",()=>Go(ParentTopic(_topic))));defaultChoices.Add(("See you later",Close));}
   if(_topic==""&&person.Age>=18&&!person.Candidate&&person.IslandId==""&&!Plugin.Network.Networked&&!person.BuildingHome)defaultChoices.Insert(0,("How is work on the assignment board?",()=>{_topic="Employment";_reply="";}));
   // Employment pages hold 4 requests, rounded up with at least 1 page: 9 nearby requests give 3
   // pages. The label shows the page number with modulo, so a stale page index still prints within
   // range.
   if(_topic=="Employment"){defaultChoices.Clear();int offerPages=Math.Max(1,(RequestSuitability.Nearby(actor).Length+4-1)/4);if(offerPages>1)defaultChoices.Add(("Next requests ("+(_employmentPage%offerPages+1)+"/"+offerPages+")",()=>{_employmentPage=(_employmentPage+1)%offerPages;_reply="";}));defaultChoices.Add(("Check available work again",()=>_reply=""));defaultChoices.Add(("Back",()=>Go(ParentTopic(_topic))));defaultChoices.Add(("See you later",Close));}
   // Runs after the topic blocks so its confirmation topics can replace everything. Its Social
   // insertions are picked up by the Social block below.
   AgencyChoices(defaultChoices,actor);
   // Career is reached from ResidentPlans, and its only way out returns there.
   if(_topic=="ResidentPlans")defaultChoices.Insert(0,("What work do you prefer?",()=>{_topic="Career";_reply="";}));
   if(_topic=="Career"){defaultChoices.Clear();defaultChoices.Add(("Back to your plans",()=>{_topic="ResidentPlans";_reply="";}));}
   if(_topic.StartsWith("Trade",StringComparison.Ordinal))TradeChoices(defaultChoices,actor);
   // A reduced menu while the villager builds a home. Supplying the construction chest is offered
   // only when the local player stands within 4 units of the villager's approved plot.
   if(person.BuildingHome&&_topic=="BuildingLegacy"&&_topic!="HouseholdStatus"&&_topic!="HouseholdBeds"&&_topic!="HouseholdPlans"&&_topic!="ConstructionStatus"&&_topic!="ResidentPlans"){defaultChoices.Clear();defaultChoices.Add(("What are you planning?",()=>{_topic="ResidentPlans";_reply="";}));defaultChoices.Add(("How is your house coming along?",()=>{_topic="ConstructionStatus";_reply="";}));defaultChoices.Add(("How is your household doing?",()=>{_topic="HouseholdStatus";_reply=HouseholdReport.Describe(actor);}));CottagePlot myBuildingPlot=SceneIndex.Get<CottagePlot>().FirstOrDefault(p=>p&&p.Approved&&!p.Completed&&(p.PartnerA==person.Id||p.PartnerB==person.Id));if(myBuildingPlot&&Vector3.Distance(Player.m_localPlayer.transform.position,myBuildingPlot.transform.position)<4f)defaultChoices.Add(("Supply your construction chest",()=>{Close();InventoryGui.instance.Show(myBuildingPlot.GetComponent<Container>());}));defaultChoices.Add(("See you later",Close));}
   // This chain rebuilds each main menu and discards what was built above for that topic. Social
   // keeps the household and settlement offers from AgencyChoices by matching their exact caption
   // text, so changing those captions drops them. Daily is kept when it already holds the
   // settlement survey choice.
   if(_topic==""){defaultChoices.Clear();defaultChoices.Add((person.Wish==""||person.IndependentVillage!=""?"How are you feeling?":"You wanted to talk...",()=>Go("Needs")));defaultChoices.Add((person.IndependentVillage==""?"Travel & equipment":"Travel",()=>Go("Daily")));defaultChoices.Add(("Home & plans",()=>Go("Household")));defaultChoices.Add(("Talk & trade",()=>Go("Social")));defaultChoices.Add(("Goodbye",Close));}
   else if(_topic=="Needs"){defaultChoices=needsChoices;if(defaultChoices.Count==0)defaultChoices.Add(("Tell me about your plans",()=>Go("ResidentPlans")));defaultChoices.Add(("Back",()=>Go("")));}
   else if(_topic=="Household"){defaultChoices.Clear();defaultChoices.Add(("Food, warmth & supplies",()=>Go("HouseholdStatus")));defaultChoices.Add(("Your plans",()=>Go("ResidentPlans")));defaultChoices.Add((person.BuildingHome?"House construction":"Marriage & moving",()=>Go(person.BuildingHome?"ConstructionStatus":"HouseholdPlans")));defaultChoices.Add(("Household decisions",()=>Go("HouseholdDecisions")));defaultChoices.Add(("Back",()=>Go("")));}
   else if(_topic=="Social"){var housingChoices=defaultChoices.Where(c=>c.Item1.Contains("household?")||c.Item1.Contains("longhouse?")).ToList();var islandChoices=defaultChoices.Where(c=>c.Item1=="Establish an independent settlement here").ToList();defaultChoices.Clear();defaultChoices.Add(("Spend a moment together",()=>{Family.Talk(person);_reply="I'm glad you stopped to talk.";}));if(person.Age>=18&&!Plugin.Network.Networked)defaultChoices.Add(("Trade personal goods",()=>Go("Trade")));if((person.ParentA==Family.ActiveId||person.ParentB==Family.ActiveId)&&!person.CameOfAge&&person.Age>=13)defaultChoices.Add(("Coming-of-age ceremony",()=>{Go("ComingOfAge");_reply="Confirming makes you eligible to inherit. My next death ends this character's life and continues as my oldest eligible child.";}));if(person.IndependentVillage==""&&person.Mistreatment<3){defaultChoices.Add(("Give a raspberry (+20 affection)",()=>{if(!Plugin.Has("Raspberry",1))throw new InvalidOperationException("You need one raspberry in your inventory to give this gift.");Family.Gift(person);Plugin.Spend("Raspberry",1);_reply="Thank you for the raspberry. Affection: "+person.Affection+"/100.";}));if(Family.CanCourt(Family.Active,person))defaultChoices.Add(("Discuss marriage (60 affection)",()=>{Go("Marriage");_reply="Affection: "+person.Affection+"/100. Marriage requires 60 affection and two unrelated, unmarried adults. We will become spouses; planning a child is a separate decision and requires a safe family home.";}));}defaultChoices.AddRange(housingChoices);defaultChoices.InsertRange(0,islandChoices);defaultChoices.Add(("Back",()=>Go("")));}
   else if(_topic=="Marriage"){defaultChoices.Clear();defaultChoices.Add(("Ask to marry",()=>{Family.Marry(person);FamilyAudio.Ceremony(actor.transform.position);Go("Social");_reply="We are now married. We can discuss housing and children under Home & plans.";}));defaultChoices.Add(("Back",()=>Go("Social")));}
   else if(_topic=="Daily"&&!defaultChoices.Any(c=>c.Item1=="Survey nearby resources again")){defaultChoices.Clear();MovementChoices(defaultChoices,actor);if(person.IndependentVillage=="")defaultChoices.Add(("Equipment & belongings",()=>{Close();InventoryGui.instance.Show(actor.Pack);}));defaultChoices.Add(("Meals & paid work",()=>Go("WorkAndMeals")));defaultChoices.Add(("Back",()=>Go("")));}
   else if(_topic=="WorkAndMeals"){defaultChoices.Clear();defaultChoices.Add(("Assignment board status",()=>Go("Employment")));if(person.IndependentVillage=="")defaultChoices.Add(("Meal preferences",()=>Go("Meals")));defaultChoices.Add(("Back",()=>Go("Daily")));}
   else if(_topic=="HouseholdDecisions"){defaultChoices.Clear();defaultChoices.AddRange(housingDefaults);if(person.IndependentVillage==""){defaultChoices.Add((Family.Longhouse==null?"Designate our longhouse":"Designate a family home",()=>{var site=VillageLife.DesignateHere(Family.Longhouse==null);_reply="Designated "+site.Name+".";}));if(Family.Partner==person){defaultChoices.Add(("Plan a child together",()=>{Settlement.PlanPlayerChild();_reply="Our family is expecting a child.";}));}else{HouseholdSite site;if(Family.Married(person)&&(site=Family.HomeOf(person))!=null)defaultChoices.Add(("Discuss a child for your household",()=>{Settlement.PlanChild(site);_reply="Their household is expecting a child.";}));}}defaultChoices.Add(("Back",()=>Go("Household")));}
   // Villagers of an independent village, or with mistreatment of 3 or more, get only a plans link
   // and Back in these topics, with follower readiness as the text.
   if(person.IndependentVillage!=""||person.Mistreatment>=3){if(_topic=="Daily"||_topic=="Meals"||_topic=="HouseholdDecisions"||_topic=="Needs"){words=FollowerReadiness(actor);defaultChoices.Clear();defaultChoices.Add(("Your plans",()=>Go("ResidentPlans")));defaultChoices.Add(("Back",()=>Go("")));}}
   // Expedition choices come last so their topics override everything. words is passed by
   // reference because several of them replace the text.
   ExpeditionChoices(defaultChoices,actor,ref words);
   RenderChoices(window,words,defaultChoices);
  }

  static string ParentTopic(string topic) => ConversationNavigation.Parent(topic);

  /// <summary>
  /// Clears the reply and choice page but does not redraw. Respond redraws after the action, and
  /// Update calls Draw itself.
  /// </summary>
  void Go(string topic){_topic=topic;_reply="";_choicePage=0;}
  /// <summary>
  /// Priority order: villagers of an independent village get their village name and intention.
  /// Otherwise a due meal outranks a wish, which outranks home building, which outranks a greeting.
  /// Any departure warning is placed first, and follower readiness is placed last.
  /// </summary>
  string ConversationSummary(FamilyActor actor){Person p=actor.Person;FamilyState Family=Plugin.Family;
   if(p.IndependentVillage!="")return "I now belong to "+Family.IndependentVillages.First(v=>v.Id==p.IndependentVillage).Name+". My home and belongings are my own.\n\n"+p.Intention;
   string warning=DepartureRules.Warning(p);
   string body=FamilyState.WantsAMeal(p,Plugin.WorldDays,Plugin.DaysBetweenMeals.Value)?"I need a meal. Please leave suitable food in my pantry or pack.":p.Wish!=""?CompanionWishes.Words(Family,p):p.BuildingHome?"I'm working on my new home.":"It's good to see you. What would you like to talk about?";
   return (warning!=""?warning+"\n\n":"")+body+"\n\n"+FollowerReadiness(actor);
  }
  /// <summary>
  /// A refusal outranks an active expedition status, which outranks the wage terms. Family members
  /// follow freely.
  /// </summary>
  string FollowerReadiness(FamilyActor actor){
   string refusal=Plugin.FollowerRefusal(actor.Person);
   if(refusal!="")return "Following: "+refusal;
   string deployment=ExpeditionRuntime.Status(actor.Person);
   if(deployment!="")return deployment;
   if(!HireRules.FamilyMember(Plugin.Family,actor.Person))return "Following: I'm willing, if the treasury can pay "+WageTreasury.Daily+" Coins per day.";
   return "Following: I'm willing to come with you. Family follows freely.";
  }
  int _choicePage;
  /// <summary>
  /// Splits out navigation entries, pages the rest 4 at a time, and adds a More choices entry that
  /// wraps around. With 10 choices there are 3 pages; page 3 shows choices 9 and 10, and its More
  /// choices entry returns to page 1.
  /// </summary>
  void RenderChoices(RectTransform window,string words,List<(string,Action)> choices){
   if(_pagedTopic!=_topic){_choicePage=0;_pagedTopic=_topic;}
   // Navigation is recognised by caption text, so these entries stay on every page after the paged
   // choices.
   var navigation=choices.Where(c=>c.Item1=="Back"||c.Item1=="Goodbye"||c.Item1=="See you later"||c.Item1.StartsWith("Back to ",StringComparison.Ordinal)).ToList();
   var ordered=choices.Except(navigation).ToList();
   int pages=Math.Max(1,(ordered.Count+4-1)/4);_choicePage=Math.Max(0,Math.Min(pages-1,_choicePage));
   var shown=ordered.Skip(_choicePage*4).Take(4).ToList();
   if(pages>1)shown.Add(($"More choices ({_choicePage+1}/{pages})",()=>{_choicePage=(_choicePage+1)%pages;}));
   shown.AddRange(navigation);
   // Index 1 is the words label from Draw, used only to measure text wrapped at a width of 660.
   var responseLabel=window.GetComponentsInChildren<TextMeshProUGUI>()[1];responseLabel.enableAutoSizing=false;responseLabel.fontSize=22;responseLabel.textWrappingMode=TMPro.TextWrappingModes.Normal;
   // Height is 128 plus the response height plus 44 per button. For example, 5 buttons with a
   // 200-pixel response give 548. The header is pinned 12 to 56 pixels below the top. The GUI
   // scale is read by reflection and defaults to 1. DestroyImmediate removes the measuring label
   // so the lookups below do not find it.
   float responseHeight=ConversationLayout.ResponseHeight(responseLabel.GetPreferredValues(words,660,0).y+28);float height=128+responseHeight+shown.Count*44;window.sizeDelta=new Vector2(760,height);float guiScale=HarmonyLib.AccessTools.Field(typeof(GuiScaler),"m_largeGuiScale")?.GetValue(null) is float scale?scale:1f;_root.GetComponent<CanvasScaler>().scaleFactor=ConversationLayout.Scale(Screen.width,Screen.height,760f,height,guiScale);TextMeshProUGUI[] texts=window.GetComponentsInChildren<TextMeshProUGUI>();RectTransform summary=texts[0].rectTransform;RectTransform summaryTransform=summary;summaryTransform.anchorMin=summaryTransform.anchorMax=Vector2.zero;summary.offsetMin=new Vector2(28,height-56);summary.offsetMax=new Vector2(732,height-12);UnityEngine.Object.DestroyImmediate(texts[1].gameObject);
   // The hint is the label just added, so Last finds it. It sits just above the button rows.
   Label(window,"Mouse wheel / PgUp-Down / right stick",17,new Vector2(0,0),new Vector2(0,0),new Color(.8f,.75f,.65f));RectTransform ageHint=window.GetComponentsInChildren<TextMeshProUGUI>().Last().rectTransform;ageHint.offsetMin=new Vector2(28,shown.Count*44+26);ageHint.offsetMax=new Vector2(490,shown.Count*44+48);
   // fixed-height scrollable response area above the generated choice buttons
   RectTransform responseFrame=Rect("Response",window,Vector2.zero,Vector2.zero);responseFrame.offsetMin=new Vector2(28,shown.Count*44+62);responseFrame.offsetMax=new Vector2(712,height-66);responseFrame.gameObject.AddComponent<Image>().color=new Color(.11f,.095f,.075f,1);responseFrame.gameObject.AddComponent<RectMask2D>();
   // The content stays inactive while it is configured. Its height is at least the frame height,
   // so short text starts at the top rather than centred.
   RectTransform content=Rect("Content",responseFrame,new Vector2(0,1),new Vector2(1,1));content.pivot=new Vector2(.5f,1);content.gameObject.SetActive(false);TextMeshProUGUI contentText=content.gameObject.AddComponent<TextMeshProUGUI>();contentText.font=InventoryGui.instance.m_recipeDecription.font;contentText.text=words;contentText.fontSize=22;contentText.color=new Color(.94f,.9f,.8f);contentText.alignment=TextAlignmentOptions.TopLeft;contentText.textWrappingMode=TMPro.TextWrappingModes.Normal;contentText.overflowMode=TextOverflowModes.Overflow;contentText.raycastTarget=false;contentText.margin=new Vector4(12,10,12,10);content.sizeDelta=new Vector2(0,Math.Max(responseHeight,contentText.GetPreferredValues(words,660,0).y+28));content.gameObject.SetActive(true);
   // The frame serves as both the viewport and the mask, and scrolling is vertical only and
   // clamped.
   ScrollRect scroll=responseFrame.gameObject.AddComponent<ScrollRect>();_responseScroll=scroll;scroll.viewport=responseFrame;scroll.content=content;scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=28;
   // Auto-hiding scrollbar beside the fixed response window.
   RectTransform track=Rect("Response scrollbar",window,Vector2.zero,Vector2.zero);track.offsetMin=new Vector2(717,shown.Count*44+62);track.offsetMax=new Vector2(732,height-66);track.gameObject.AddComponent<Image>().color=new Color(.08f,.07f,.055f,.8f);Scrollbar bar=track.gameObject.AddComponent<Scrollbar>();bar.direction=Scrollbar.Direction.BottomToTop;RectTransform handle=Rect("Handle",track,Vector2.zero,Vector2.one);Image handleImage=handle.gameObject.AddComponent<Image>();handleImage.color=new Color(.67f,.5f,.26f,.9f);bar.handleRect=handle;bar.targetGraphic=handleImage;scroll.verticalScrollbar=bar;scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;
   // Regular buttons let arrows land on the right-side scroll buttons.
   var pager=new List<Button>();_responseEarlier=ResponsePageButton(window,"Earlier",500,shown.Count*44+24,1);_responseMore=ResponsePageButton(window,"More text",618,shown.Count*44+24,-1);
   // Rows are laid out bottom-up: with 3 choices, the top edges are 152, 108 and 64, each row 38
   // high. The first choice therefore sits highest. choice is copied each iteration so every
   // listener runs its own action. A later row matching _focusCaption overrides the initial
   // selection of row 0.
   for(int i=0;i<shown.Count;i++){var choice=shown[i];int y=(shown.Count-i)*44+20;RectTransform row=Rect(choice.Item1,window,Vector2.zero,Vector2.zero);row.offsetMin=new Vector2(28,y-38);row.offsetMax=new Vector2(732,y);Image image=row.gameObject.AddComponent<Image>();image.color=new Color(.19f,.16f,.115f,1);Button button=row.gameObject.AddComponent<Button>();pager.Add(button);button.targetGraphic=image;button.onClick.AddListener(()=>Respond(choice.Item2));var colors=button.colors;colors.highlightedColor=new Color(1.2f,1.13f,1.02f);colors.selectedColor=colors.highlightedColor;button.colors=colors;Label(row,choice.Item1,21,new Vector2(.025f,0),new Vector2(.975f,1),Color.white);if(i==0||choice.Item1==_focusCaption)if(UnityEngine.EventSystems.EventSystem.current)UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(row.gameObject);}pager.Add(_responseEarlier);pager.Add(_responseMore);
   // Layout is forced so the content size is known, then the view scrolls to the top, where 1
   // means top.
   Canvas.ForceUpdateCanvases();scroll.verticalNormalizedPosition=1;
   // Enumerate the pager explicitly so keyboard/mouse/controller arrows reach scroll buttons.
   for(int p=0;p<pager.Count;p++){var nav=new UnityEngine.UI.Navigation{mode=UnityEngine.UI.Navigation.Mode.Explicit};nav.selectOnUp=pager[(p+pager.Count-1)%pager.Count];nav.selectOnDown=pager[(p+1)%pager.Count];pager[p].navigation=nav;}
  }
  /// <summary>
  /// direction +1 scrolls toward the top and -1 toward the bottom, by 80% of the viewport each
  /// press. With 500 of content and a 200 viewport, travel is 300 and a step is 160/300, about
  /// 0.53. The button does nothing when nothing overflows.
  /// </summary>
  Button ResponsePageButton(RectTransform window,string caption,float x,float y,int direction){RectTransform page=Rect(caption,window,Vector2.zero,Vector2.zero);page.offsetMin=new Vector2(x,y);page.offsetMax=new Vector2(x+110,y+30);Image image=page.gameObject.AddComponent<Image>();image.color=new Color(.25f,.2f,.13f,1);Button button=page.gameObject.AddComponent<Button>();button.targetGraphic=image;Label(page,caption,17,new Vector2(.05f,0),new Vector2(.95f,1),Color.white);button.onClick.AddListener(()=>{if(!_responseScroll)return;ScrollRect scroll=_responseScroll;float travel=scroll.content.rect.height-scroll.viewport.rect.height;if(travel<=0)return;scroll.velocity=Vector2.zero;scroll.verticalNormalizedPosition=Mathf.Clamp01(scroll.verticalNormalizedPosition+direction*scroll.viewport.rect.height*0.8f/travel);});return button;}
  /// <summary>
  /// Creates a RectTransform child anchored at min and max with zero offsets, so it fills that
  /// anchor box until the caller sets offsets.
  /// </summary>
  static RectTransform Rect(string name,Transform parent,Vector2 min,Vector2 max){RectTransform r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);r.anchorMin=min;r.anchorMax=max;r.offsetMin=r.offsetMax=Vector2.zero;return r;}
  /// <summary>
  /// The object stays inactive while the text is configured. The text is single-line with an
  /// ellipsis and auto-sizes from the given size down to 17.
  /// </summary>
  static void Label(Transform parent,string text,float size,Vector2 min,Vector2 max,Color color){GameObject o=Rect("Text",parent,min,max).gameObject;o.SetActive(false);TextMeshProUGUI t=o.AddComponent<TextMeshProUGUI>();t.font=InventoryGui.instance.m_recipeDecription.font;t.text=text;t.fontSize=size;t.color=color;t.raycastTarget=false;t.alignment=TextAlignmentOptions.MidlineLeft;t.enableAutoSizing=true;t.fontSizeMin=17;t.fontSizeMax=size;t.textWrappingMode=TMPro.TextWrappingModes.NoWrap;t.overflowMode=TextOverflowModes.Ellipsis;o.SetActive(true);}
  /// <summary>
  /// Destroys the canvas and clears SpeakingTo without releasing the villager's hold, unlike Close.
  /// </summary>
  void OnDestroy(){if(_root)Destroy(_root);SpeakingTo=null;}
  /// <summary>
  /// Replaces right-stick reads in GameCamera.UpdateCamera with these wrappers, which return zero
  /// while the plugin reports input as blocked. Update reads ZInput directly for scrolling, so the
  /// conversation still sees the stick.
  /// </summary>
  [HarmonyPatch(typeof(GameCamera),"UpdateCamera")]static class ConversationCameraStick{static float ReadX(){return DynastyPlugin.Instance.InputBlocked?0:ZInput.GetJoyRightStickX();}static float ReadY(){return DynastyPlugin.Instance.InputBlocked?0:ZInput.GetJoyRightStickY();}static Vector2 ReadVector(){return DynastyPlugin.Instance.InputBlocked?Vector2.zero:ZInput.GetJoyRightStick();}
   /// <summary>
   /// Only the call target is changed. The wrappers are static, take no arguments and return the
   /// same types, so the surrounding instructions stay valid.
   /// </summary>
   static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions){var x=AccessTools.Method(typeof(ZInput),"GetJoyRightStickX");var y=AccessTools.Method(typeof(ZInput),"GetJoyRightStickY");var vector=AccessTools.Method(typeof(ZInput),"GetJoyRightStick");foreach(var instruction in instructions){if(instruction.Calls(x))instruction.operand=AccessTools.Method(typeof(ConversationCameraStick),nameof(ReadX));else if(instruction.Calls(y))instruction.operand=AccessTools.Method(typeof(ConversationCameraStick),nameof(ReadY));else if(instruction.Calls(vector))instruction.operand=AccessTools.Method(typeof(ConversationCameraStick),nameof(ReadVector));yield return instruction;}}}
  [HarmonyPatch(typeof(Container),nameof(Container.Interact))]
  static class TalkInteraction
  {
   /// <summary>
   /// For another player's villager, the interaction is refused, with the message shown only on a
   /// press, not a hold. Without an actor, for another character, or without alternate or Shift,
   /// the original Container interaction runs. Otherwise the conversation opens through Act and the
   /// original is skipped.
   /// </summary>
   static bool Prefix(Container __instance,Humanoid character,bool hold,bool alt,ref bool __result)
   {
    var actor=__instance.GetComponent<FamilyActor>();
    if(actor&&!actor.LocalAuthority&&character==Player.m_localPlayer){
     __result=false;if(!hold)DynastyPlugin.Instance.Say("That villager belongs to another player's village.");
     return false;
    }
    if(!actor||character!=Player.m_localPlayer||(!alt&&!Input.GetKey(KeyCode.LeftShift)&&!Input.GetKey(KeyCode.RightShift)))return true;
    __result=true;if(!hold)DynastyPlugin.Instance.Act(()=>DynastyPlugin.Instance.GetComponent<CompanionConversation>().Open(actor));return false;
   }
  }
  int _employmentPage;
  // --- independent trade UI; only explicitly offered personal goods can change hands ---
  ItemDrop.ItemData _tradeGive;ItemDrop.ItemData _tradeReceive;int _tradePage;BarterQuote _tradeQuote;
  /// <summary>
  /// Set by RenderChoices on every draw and read by Update and the page buttons; all three refer to
  /// the current canvas.
  /// </summary>
  ScrollRect _responseScroll;Button _responseEarlier;Button _responseMore;
  /// <summary>
  /// The exchange summary appears only in TradeConfirm with a quote and no reply. Each value is the
  /// unit value times the quantity, so 3 items at 5 show a value of 15. Otherwise it shows the
  /// villager's coins and private stacks out of 8.
  /// </summary>
  string TradeWords(FamilyActor actor){return (_topic=="TradeConfirm"&&_tradeQuote!=null&&_reply=="")?"You give: "+_tradeQuote.GiveQuantity+" "+VillageBarter.Label(_tradeQuote.Give)+" (value "+(_tradeQuote.GiveValue*_tradeQuote.GiveQuantity)+").\n"+"You receive: "+_tradeQuote.ReceiveQuantity+" "+VillageBarter.Label(_tradeQuote.Receive)+" (value "+(_tradeQuote.ReceiveValue*_tradeQuote.ReceiveQuantity)+").\n"+"Confirm to exchange these exact goods.":(_reply!=""?_reply+"\n":"")+actor.Person.Name+" owns "+actor.PersonalCoins+" coins and "+actor.PersonalInventory.NrOfItems()+"/8 private stacks.\n"+"Trade uses personal possessions. Two edible portions and the last usable tool of each kind stay reserved. Reference prices appear with each stack.";}
  /// <summary>
  /// Always clears the list first. The pickers list 5 stacks per page, with the page count as
  /// (n+4)/5 and at least 1: 11 offers give 3 pages. The page index is clamped in case the offers
  /// shrank.
  /// </summary>
  void TradeChoices(List<(string,Action)> choices,FamilyActor actor){
   choices.Clear();
   if(_topic=="TradeGive"||_topic=="TradeReceive"){
    bool giving=_topic=="TradeGive";var offers=giving?VillageBarter.PlayerOffers():VillageBarter.ResidentOffers(actor);
    int pages=Math.Max(1,(offers.Length+4)/5);_tradePage=Math.Min(_tradePage,pages-1);
    foreach(var selected in offers.Skip(_tradePage*5).Take(5)){
     var item=selected;int available=giving?item.m_stack:VillageBarter.Sellable(actor,item);
     // Picking a stack stores it, resets that side's amount to 1, drops any quote, and returns to
     // the main trade screen.
     choices.Add((VillageBarter.Label(item)+" | "+available+" available | value "+VillageBarter.Price(item)+" each",()=>{if(giving){_tradeGive=item;_giveAmount=1;}else{_tradeReceive=item;_receiveAmount=1;}_tradeQuote=null;_topic="Trade";_reply="";}));
    }
    // Set after the list is built, so an empty picker explains why it has no stacks.
    if(offers.Length==0)_reply=giving?"You have no tradable unequipped goods.":"I have no personal surplus to sell yet. Paid requests are one way to earn goods.";
    if(_tradePage>0)choices.Add(("Previous stacks",()=>_tradePage--));if(_tradePage+1<pages)choices.Add(("More stacks",()=>_tradePage++));choices.Add(("Back to exchange",()=>{_topic="Trade";_reply="";}));return;
   }
   // Confirmation exchanges exactly the goods in the reviewed quote. A missing quote throws
   // instead.
   if(_topic=="TradeConfirm"){choices.Add(("Confirm this exchange",()=>{if(_tradeQuote==null)throw new InvalidOperationException("Review an exchange first.");VillageBarter.Confirm(actor,_tradeQuote);_tradeQuote=null;_topic="Trade";_reply="The exchange is complete.";}));choices.Add(("Change or refresh the exchange",()=>{_tradeQuote=null;_topic="Trade";_reply="";}));return;}
   // The main screen. The amount buttons below clamp to between 1 and 1000, and every change drops
   // the quote, so confirming needs a fresh review.
   choices.Add(("You give: "+((object)_tradeGive==null?"choose a stack":_giveAmount+" "+VillageBarter.Label(_tradeGive)),()=>{_topic="TradeGive";_tradePage=0;_reply="Choose goods from your own inventory.";}));
   choices.Add(("You receive: "+((object)_tradeReceive==null?"choose a stack":_receiveAmount+" "+VillageBarter.Label(_tradeReceive)),()=>{_topic="TradeReceive";_tradePage=0;_reply="Choose from my personal surplus.";}));
   choices.Add(("Give one fewer",()=>{_giveAmount=Math.Max(1,_giveAmount-1);_tradeQuote=null;}));
   choices.Add(("Give one more",()=>{_giveAmount=Math.Min(1000,_giveAmount+1);_tradeQuote=null;}));
   choices.Add(("Receive one fewer",()=>{_receiveAmount=Math.Max(1,_receiveAmount-1);_tradeQuote=null;}));
   choices.Add(("Receive one more",()=>{_receiveAmount=Math.Min(1000,_receiveAmount+1);_tradeQuote=null;}));
   // Both stacks must be chosen before a quote is made. The quote fixes both items and amounts for
   // the confirm step.
   choices.Add(("Review full exchange",()=>{if((object)_tradeGive==null||(object)_tradeReceive==null)throw new InvalidOperationException("Choose both stacks first.");_tradeQuote=VillageBarter.Quote(actor,_tradeGive,_giveAmount,_tradeReceive,_receiveAmount);_topic="TradeConfirm";_reply="";}));
   choices.Add(("Back to conversation",()=>{_tradeQuote=null;Go("Social");}));
  }
  /// <summary>
  /// Adds expedition topics. Some topics replace words as well as the choices.
  /// </summary>
  void ExpeditionChoices(List<(string,Action)> choices,FamilyActor actor,ref string words){
   var agreement=actor.Person.Expedition;
   // Offered only while an independence notice is pending, not yet final, and there has been no
   // mistreatment. The reply shows the updated departure status.
   if(_topic=="ResidentPlans"&&actor.Person.IndependenceNoticeAt>=0&&!actor.Person.IndependenceReady&&actor.Person.Mistreatment==0)choices.Insert(0,("Would a home and happier life persuade you to stay?",()=>{IndependenceIntent.Reconsider(Plugin.Family,actor.Person);Plugin.Persist();_reply=actor.Person.DepartureStatus;}));
   if(_topic=="Daily")choices.Add(("Our travels and promises",()=>Go("ExpeditionMemories")));
   // A missing trust record shows zero for trust, honoured outings and broken promises. The latest
   // dynasty story is appended when there is one.
   if(_topic=="ExpeditionMemories"){choices.Clear();var relationship=ExpeditionTrust.Find(actor.Person,Plugin.Family.ActiveId);words=ExpeditionPersonality.Summary(actor.Person)+"\nTrust: "+(relationship?.Trust??0)+". Honoured outings: "+(relationship?.Honoured??0)+". Broken promises: "+(relationship?.Breaches??0)+".\n"+actor.Person.ExpeditionMemories.Summary()+"\nDynasty reputation: "+Plugin.Family.ExpeditionReputation+".";if(Plugin.Family.ExpeditionStories.Count>0)words+="\n"+Plugin.Family.ExpeditionStories.Last();choices.Add(("Back",()=>Go("Daily")));}
   if(_topic==""){if(actor.Person.Expedition?.State=="Warned")choices.Insert(0,("About your expedition warning",()=>Go("ExpeditionWarning")));}
   if(_topic=="ExpeditionAgreement"){
    // For a paid follower, the price covers one day from the treasury.
    choices.Clear();bool free=HireRules.FamilyMember(Plugin.Family,actor.Person);words=(_reply!=""?_reply+"\n\n":"")+ExpeditionPersonality.Summary(actor.Person)+" "+(free?"I'll come freely if we agree on the danger.":"Price is for one paid day from the treasury, earned on hire.")+" Choose our hardest biome.";
    foreach(string biome in ExpeditionRules.Biomes){string choice=biome;
     // While a confirmed agreement is still running, only its agreed biome is listed. Family pays
     // 0, and others get a trust-based daily price. Choosing a biome sets the Follow order with
     // that limit, clears the villager's work state, and closes the panel.
     if(agreement!=null&&agreement.Confirmed&&agreement.State!="Ended"&&agreement.Danger!=choice)continue;int price=free?0:ExpeditionTrust.Daily(actor.Person,Plugin.Family.ActiveId,choice,WageTreasury.Daily);choices.Add(("Up to "+choice+(free?" — free":" — "+price+" Coins/day"),()=>{Plugin.Select(actor.Person);if(!Plugin.SetOrder("Follow",choice)){_reply=Plugin.Notice;return;}actor.Chore="";actor.ChorePoint=null;actor.CancelSupply();actor.ClearFarmIntent();actor.Brain.Prey=null;actor.ResetTravel();actor.SocialUntil=0;Close();Plugin.Say(actor.Person.Name+": I'll follow you, up to "+choice+".");}));
    }
    choices.Add(("Back",()=>Go("Daily")));
   }
   if(_topic=="ExpeditionWarning"){choices.Clear();words=(_reply!=""?_reply+"\n\n":"")+ExpeditionRuntime.Status(actor.Person);
    // The four responses appear only when the rules allow the player to respond to this agreement;
    // otherwise only Back remains.
    if(agreement!=null&&ExpeditionRules.MayRespond(agreement,NoticeWork.PlayerWorker)){choices.Add(("We'll turn back",()=>{ExpeditionRuntime.Respond(actor.Person,"TurnBack");_reply="We'll turn back. Your agreement stays unchanged.";}));choices.Add(("Discuss a higher danger limit",()=>Go("ExpeditionRenegotiate")));choices.Add(("I respect your refusal. Head home",()=>{ExpeditionRuntime.Respond(actor.Person,"Respect");Close();}));choices.Add(("I insist we continue",()=>{ExpeditionRuntime.Respond(actor.Person,"Insist");Close();}));}
    choices.Add(("Back",()=>Go("Daily")));
   }
   if(_topic=="ExpeditionRenegotiate"){choices.Clear();words=(_reply!=""?_reply+"\n\n":"")+"Choose a new limit. Paid upgrades are a one-time risk premium earned immediately; the existing service duration stays in force.";
    // Only biomes ranked above the current danger are offered. The first quote that throws
    // replaces the text with its message and stops the listing.
    if(agreement!=null&&ExpeditionRules.MayRespond(agreement,NoticeWork.PlayerWorker))foreach(string biome in ExpeditionRules.Biomes)if(ExpeditionRules.Rank(biome)>ExpeditionRules.Rank(agreement.Danger)){string chosen=biome;try{int price=ExpeditionRuntime.QuoteUpgrade(actor.Person,chosen);choices.Add((chosen+(price==0?" — free":" — pay "+price+" Coins"),()=>{ExpeditionRuntime.Renegotiate(actor.Person,chosen,price);Go("ExpeditionWarning");}));}catch(InvalidOperationException e){words=e.Message;break;}}
    choices.Add(("Back",()=>Go("ExpeditionWarning")));
   }
  }
 }
}

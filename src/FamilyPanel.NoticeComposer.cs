/*
 * Renders the notice board's request wizard and its discard and cancel confirmation screens into
 * the right-hand panel, choosing the screen from the string in _noticeView. The draft is held in
 * shared fields: the task, target, product, item, quantity, price, cooking tier and escort
 * settings. Button callbacks change these fields, and NoticeView switches screens.
 * ChooseNoticeKind resets the draft when a work type is picked. The Requirements step then edits
 * the draft and the Review step prices it. NoticeRequirementsError checks the draft on both
 * screens and again inside PostNotice, which turns it into a posted request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace ZalvaTor{
public sealed partial class FamilyPanel:MonoBehaviour{
void NoticeComposer(){
// The discard screen returns to whichever wizard step was open (_noticeDraftView) or drops the
// draft entirely and goes back to browsing.
if(_noticeView=="Discard"){
Heading(_right,"Discard this draft?");
Paragraph(_right,"This request has not been posted and no coins have been reserved.");
Action(_right,"Keep editing",()=>NoticeView(_noticeDraftView));
Action(_right,"Discard draft",()=>{_noticeDraft=false;NoticeView("Browse");});return;}
// Confirmation is offered only when the request still exists, the player may manage it, and it is
// Open or Accepted. In any other case only "Keep request" is shown.
if(_noticeView=="Cancel"){
Heading(_right,"Cancel this request?");
Paragraph(_right,"Completed work is paid proportionally. The remaining reward is refunded; delivered goods stay available for collection.");
Action(_right,"Keep request",()=>NoticeView("Details"));
var request=Plugin.Family.Requests.FirstOrDefault(item=>item.Id==_noticeId);
if(request!=null&&NoticeBoardRules.Manage(request)&&(request.State=="Open"||request.State=="Accepted"))
Action(_right,"Confirm cancellation",()=>{VillageRequestRuntime.Cancel(request);NoticeView("Details");});
return;}
// Each wizard step goes back one step: Kind goes to Browse, Requirements goes to Kind, and Review
// (the fall-through case) goes to Requirements.
string back=_noticeView=="Kind"?"Browse":_noticeView=="Requirements"?"Kind":"Requirements";
Action(_right,_noticeView=="Kind"?"Back to requests":"Back",()=>NoticeView(back));
Heading(_right,"Create request");
Paragraph(_right,_noticeView=="Kind"?"1 / 3 | What kind of work?":_noticeView=="Requirements"?"2 / 3 | What needs doing?":"3 / 3 | Payment and review");
// Each kind button's label differs from the task it stores: Gather stores Delivery, Produce stores
// Cook and Mercenary stores Escort. The three "Other work" buttons use their label as the task.
if(_noticeView=="Kind"){
NoticeKind("Gather","Delivery","Collect a fixed quantity of goods.");
NoticeKind("Hunt","Hunt","Hunt boar or deer; deliver meat, hides and any trophies.");
NoticeKind("Produce","Cook","Cook basic, medium or high-end food.");
NoticeKind("Build","Build","Gather materials, find a site and build one usable house.");
NoticeKind("Mercenary","Escort","Protect the poster for an agreed time and biome danger limit.");
Heading(_right,"Other work");
var row=Row(_right);foreach(string t in new[]{"Plant","Refuel","Repair"})Action(row,t,()=>ChooseNoticeKind(t));return;}
if(_noticeView=="Requirements"){
Paragraph(_right,"Selected: "+NoticeDraftSummary());
Heading(_right,NoticeBoardRules.Category(_serviceTask));
if(_serviceTask=="Delivery"||_serviceTask=="Hunt"){
Paragraph(_right,_serviceTask=="Hunt"?"Choose boar meat or deer meat and a meat quota. Matching hides and any trophies collected during the job are also delivered. Trophy drops are not guaranteed.":"Choose goods and a quota. Payment is for the full quota. For meat, choose a Hunt request to include hides and trophies.");
// Hunt offers only the two meats, and Delivery offers every other request item, so meat can only
// be requested as a Hunt. A leading "> " marks the current choice, and NoticeChoices relies on
// that marker.
NoticeChoices((_serviceTask=="Hunt"?new[]{"RawMeat","DeerMeat"}:VillageRequest.Items.Where(item=>item!="RawMeat"&&item!="DeerMeat")).Select(item=>((_requestItem==item?"> ":"")+RequestLabel(item),(Action)(()=>_requestItem=item))));
NoticeAmount("Quota",_requestQuantity,value=>_requestQuantity=value);
}else if(_serviceTask=="Cook"||_serviceTask=="Recipe"){
NoticeProduceDetails();
}else if(_serviceTask=="Build"){
Paragraph(_right,"One complete house with four beds, warmth, storage and shelter. The worker finds suitable land within 40 metres and gathers real materials. Payment is per usable house.");
Paragraph(_right,"Materials: "+string.Join(", ",Cottage.Cost(BoardJobs.Parts("FourBedHome"),true).Select(p=>p.Value+" "+RequestLabel(p.Key))));
Paragraph(_right,"You can optionally supply materials through the board after posting.");
}else if(_serviceTask=="Escort"){
Paragraph(_right,"Follow and protect you. Time counts only while both parties are alive, within 15 metres and within the agreed danger limit. Separation or excess danger pauses the clock.");
// Escort length is capped at 15 minutes with a step size of 1.
NoticeAmount("Duration (minutes)",_escortMinutes,value=>_escortMinutes=value,1,15);
Paragraph(_right,"Maximum biome danger: "+_escortDanger);
// The biome danger buttons are laid out three per row by grouping on index / 3. For example,
// indices 0 to 2 share the first row.
foreach(var group in NoticeContractRules.Biomes.Select((name,index)=>new{name,index}).GroupBy(entry=>entry.index/3)){var row=Row(_right);foreach(var entry in group){string choice=entry.name;Action(row,(_escortDanger==choice?"> ":"")+choice,()=>_escortDanger=choice);}}
}else NoticeServiceDetails(_requestBoard);
string error=NoticeRequirementsError();if(error!="")Paragraph(_right,error);
// "Next" stays disabled while the requirements have an error. The suggested price is filled in
// only on the first visit to Review, so a price the player edited is not overwritten when they go
// back and forward.
var next=Action(_right,"Next: payment and review",()=>{if(!_noticePaymentSet){_requestPrice=SuggestedNoticePayment();_noticePaymentSet=true;}NoticeView("Review");});next.interactable=error=="";return;}
Action(_right,"Use suggested payment: "+SuggestedNoticePayment()+" coins",()=>_requestPrice=SuggestedNoticePayment());
NoticeAmount("Total payment (coins)",_requestPrice,value=>_requestPrice=value);
// Everything below is the Review step, the fall-through for any view not handled above.
int coins=VillageRequestRuntime.Count(Player.m_localPlayer.GetInventory(),"Coins");
Paragraph(_right,"You carry "+coins+" coins. The full payment is reserved when you post.");
Paragraph(_right,NoticeBoardRules.Category(_serviceTask)+": "+NoticeDraftSummary());
// Recipe targets are crafting stations, so they are looked up among those. Every other service
// target comes from NoticeTargets around the board.
if(_serviceTarget!=""){var target=_serviceTask=="Recipe"?SceneIndex.Get<CraftingStation>().FirstOrDefault(k=>k&&Settlement.Key(k)==_serviceTarget)as Component:NoticeTargets(_requestBoard).FirstOrDefault(t=>Settlement.Key(t)==_serviceTarget);if(target)Paragraph(_right,"Target: "+NoticeTargetLabel(target));}
Paragraph(_right,"Total reward: "+_requestPrice+" coins. Paid after completion; cancellation pays a proportional share for completed work.");
Paragraph(_right,"The board holds your payment and deliveries. No chest is required.");
// The queue warning applies only to service work on a specific target that already has an Open or
// Accepted service request. Build and Escort are excluded, and so are drafts with no target.
if(_serviceTask!="Build"
&&_serviceTask!="Escort"
&&_serviceTarget!=""
&&Plugin.Family.Requests.Any(q=>BoardJobRules.Service(q)&&q.Target.Key==_serviceTarget&&(q.State=="Open"||q.State=="Accepted")))
Paragraph(_right,"This target already has work. Your request will queue behind it; its payment and supplies stay reserved separately.");
string blocked=NoticeRequirementsError();if(blocked!="")Paragraph(_right,blocked);
if(coins<_requestPrice)Paragraph(_right,"You need "+(_requestPrice-coins)+" more coins.");
var post=Action(_right,"Post request | reserve "+_requestPrice+" coins",PostNotice);
// Posting needs a valid draft and at least the full price in carried coins.
post.interactable=blocked==""&&coins>=_requestPrice;}
/// <summary>
/// The quote's second argument varies by task: escort minutes, 1 for Build, or the quantity for
/// other tasks. Escort passes the danger's position in the biome list; Array.IndexOf gives -1 if
/// the danger is not in that list. Other tasks use the item's reference price, floored at 1, so a
/// worthless item still gets a nonzero unit rate.
/// </summary>
int SuggestedNoticePayment(){
if(_serviceTask=="Escort")return NoticeContractRules.Quote("Escort",_escortMinutes,2,Array.IndexOf(NoticeContractRules.Biomes,_escortDanger));
if(_serviceTask=="Build")return NoticeContractRules.Quote("Build",1,200,0);
// Delivery and Hunt price the requested item. Service tasks price the chosen product.
string item=_serviceTask=="Delivery"||_serviceTask=="Hunt"?_requestItem:_serviceProduct;
return NoticeContractRules.Quote(_serviceTask,_requestQuantity,Math.Max(1,BarterRules.ReferencePrice(item)),0);}
void NoticeProduceDetails(){
// Switching tier clears the product, target and search, and sets the task. Tier 1 is Cook, and
// tiers 2 and 3 are Recipe.
var kind=Row(_right);foreach(int tier in new[]{1,2,3})
{int choice=tier;Action(kind,(_cookingTier==tier?"> ":"")+(tier==2?"Medium":tier==1?"Basic":"High end"),()=>{_noticeChoiceSearch="";_noticeChoicePage=0;_cookingTier=choice;_serviceTask=choice==1?"Cook":"Recipe";_serviceTarget="";_serviceProduct="";});}
Paragraph(_right,_cookingTier==1?"Basic: cook raw food on a fire.":_cookingTier==2?"Medium: recipes with two ingredients.":"High end: recipes with at least three ingredients.");
// Only accessible cooking stations within 40 metres of the board are listed, nearest first. Their
// conversions are flattened and de-duplicated by output name. Because of the ordering, each food
// keeps the nearest station that can cook it.
if(_cookingTier==1){var kitchens=SceneIndex.Get<CookingStation>().Where(k=>k&&VillagePieceAccess.Allows(k)&&PrivateArea.CheckAccess(k.transform.position,0,false,false)&&Vector3.Distance(k.transform.position,_requestBoard.transform.position)<=40).OrderBy(k=>Vector3.Distance(k.transform.position,_requestBoard.transform.position))
.SelectMany(k=>k.m_conversion.Where(c=>c.m_from&&c.m_to).Select(c=>new{Station=k,Conversion=c})).GroupBy(entry=>entry.Conversion.m_to.name).Select(group=>group.First()).ToArray();NoticeChoices(kitchens.Select(entry=>((_serviceProduct==entry.Conversion.m_to.name?"> ":"")+RequestLabel(entry.Conversion.m_to.name)+" from "+RequestLabel(entry.Conversion.m_from.name),(Action)(()=>{_serviceTarget=Settlement.Fixture(entry.Station).Key;_serviceProduct=entry.Conversion.m_to.name;}))));
if(kitchens.Length==0)Paragraph(_right,"Build an accessible cooking fire within 40 metres.");
}else{
var kitchens=SceneIndex.Get<CraftingStation>().Where(k=>k&&VillagePieceAccess.Allows(k)&&PrivateArea.CheckAccess(k.transform.position,0,false,false)&&Vector3.Distance(k.transform.position,_requestBoard.transform.position)<=40).OrderBy(k=>Vector3.Distance(k.transform.position,_requestBoard.transform.position)).ToArray();
// A recipe is offered when it is enabled and yields food. Its count of ingredients with a positive
// amount must map to the selected tier, and some nearby station with the same name must meet its
// minimum level.
var recipes=ObjectDB.instance.m_recipes.Where(r=>r&&r.m_enabled&&r.m_item&&r.m_item.m_itemData.m_shared.m_food>0&&r.m_craftingStation&&NoticeContractRules.Tier(r.m_resources.Count(c=>c.m_resItem&&c.m_amount>0))==_cookingTier&&kitchens.Any(k=>k.m_name==r.m_craftingStation.m_name&&k.GetLevel(true)>=r.m_minStationLevel)).ToArray();
// Picking a recipe binds it to the nearest qualifying station and defaults the quota to five
// batches, capped at 1000. For example, a batch of 3 gives a quota of 15.
NoticeChoices(recipes.Select(recipe=>((_serviceProduct==recipe.m_item.name?"> ":"")+RequestLabel(recipe.m_item.name),(Action)(()=>{var station=kitchens.First(k=>k.m_name==recipe.m_craftingStation.m_name&&k.GetLevel(true)>=recipe.m_minStationLevel);_serviceProduct=recipe.m_item.name;_serviceTarget=Settlement.Fixture(station).Key;_requestQuantity=Math.Min(1000,Math.Max(1,recipe.m_amount)*5);}))));
if(recipes.Length==0)Paragraph(_right,"Build and upgrade a nearby kitchen for this recipe tier.");
var selected=recipes.FirstOrDefault(r=>r.m_item.name==_serviceProduct);
if(selected)Paragraph(_right,"Batch: "+selected.m_amount+" | Ingredients: "+string.Join(", ",selected.m_resources.Where(c=>c.m_resItem&&c.m_amount>0).Select(c=>c.m_amount+" "+RequestLabel(c.m_resItem.name))));}
// For recipes, the quota editor steps in multiples of the recipe's batch size, falling back to 1
// when the recipe cannot be resolved.
NoticeAmount("Food quota",_requestQuantity,value=>_requestQuantity=value,_serviceTask=="Recipe"?Math.Max(1,NoticeWork.Recipe(new VillageRequest{Task="Recipe",Item=_serviceProduct,CookingTier=_cookingTier})?.m_amount??1):1);}
/// <summary>
/// Choices are (label, action) pairs, and the selected one is found by its "&gt; " prefix.
/// Searching matches anywhere in the label, ignoring case; an empty search matches everything.
/// Sorting ignores the prefix, so the selected entry stays in alphabetical place.
/// </summary>
void NoticeChoices(IEnumerable<(string,Action)> choices){
NoticeSearchField("Search choices",_noticeChoiceSearch,value=>{_noticeChoiceSearch=value;_noticeChoicePage=0;});
if(_noticeChoiceSearch!="")Action(_right,"Clear search",()=>{_noticeChoiceSearch="";_noticeChoicePage=0;});
var all=choices.ToArray();var selected=all.FirstOrDefault(entry=>entry.Item1.StartsWith("> ",StringComparison.Ordinal));if(selected.Item1!=null)Paragraph(_right,"Selected: "+selected.Item1.Substring(2));
var filtered=all.Where(entry=>entry.Item1.IndexOf(_noticeChoiceSearch.Trim(),StringComparison.OrdinalIgnoreCase)>=0)
.OrderBy(entry=>entry.Item1.TrimStart('>',' '),StringComparer.CurrentCultureIgnoreCase).ToArray();
// The page is clamped before slicing, so Previous or Next, or a search that shrinks the list,
// cannot leave the view on an empty page. Six choices are shown per page.
_noticeChoicePage=NoticeBoardRules.ClampPage(_noticeChoicePage,filtered.Length);
foreach(var entry in filtered.Skip(_noticeChoicePage*6).Take(6))Action(_right,entry.Item1,entry.Item2);
if(filtered.Length==0)Paragraph(_right,"No matching choices. Clear search or choose another work type.");
int pages=NoticeBoardRules.Pages(filtered.Length);
if(pages>1){
Paragraph(_right,"Page "+(_noticeChoicePage+1)+" / "+pages);
var row=Row(_right);
var previous=Action(row,"Previous",()=>_noticeChoicePage--);
previous.interactable=_noticeChoicePage>0;
var next=Action(row,"Next",()=>_noticeChoicePage++);
next.interactable=_noticeChoicePage<pages-1;}}
void NoticeKind(string label,string task,string description)=>Action(_right,label+" | "+description,()=>ChooseNoticeKind(task),60);
void ChooseNoticeKind(string task){
_noticeChoiceSearch="";
_noticeChoicePage=0;
_serviceTask=task;_serviceTarget="";_serviceProduct="";_buildSite=null;_cookingTier=1;_blueprint="FourBedHome";
_requestQuantity=task=="Delivery"?40:task=="Plant"||task=="Cook"?5:1;
if(task=="Hunt")
{_requestItem="RawMeat";_requestQuantity=10;}
else if(task=="Delivery"&&(_requestItem=="RawMeat"||_requestItem=="DeerMeat"))
_requestItem="Wood";
NoticeView("Requirements");}
/// <summary>
/// The input and the step buttons share the captured amount, so an edit made in the field changes
/// the base that later step clicks start from.
/// </summary>
void NoticeAmount(string label,int amount,Action<int>change,int batch=1,int maximum=1000){
Paragraph(_right,label+(batch>1?" (batches of "+batch+")":""));
var field=Input(_right,amount.ToString());
field.contentType=TMPro.TMP_InputField.ContentType.IntegerNumber;
// A four-character integer field limits typed values to four characters, and values above the
// maximum are then clamped. NoticeBoardRules.Amount fits the result to the batch size.
field.characterLimit=4; _noticeInputs.Add(field);
field.onEndEdit.AddListener(value=>{if(int.TryParse(value,out int v)){amount=NoticeBoardRules.Amount(Math.Min(maximum,v),batch);change(amount);} _dirty=true;});
var row=Row(_right);
// Steps are scaled by the batch size. For example, a batch of 3 gives buttons -30, -3, +3 and +30.
foreach(int delta in new[]{-10,-1,1,10}){int step=delta*batch;Action(row,(step>0?"+":"")+step,()=>{change(NoticeBoardRules.Amount(Math.Min(maximum,amount+step),batch));});}}
string NoticeRequirementsError(){
if(_serviceTask=="Delivery")return"";
if(_serviceTask=="Hunt")return VillageRequest.HuntProducts(_requestItem).Length==0?"Choose boar meat or deer meat.":"";
if(_serviceTask=="Build"||_serviceTask=="Escort")return"";
// The recipe check builds a throwaway request so it can reuse NoticeWork's checks. The quota must
// be a whole number of batches: with a batch of 4, a quota of 12 passes and 10 fails.
if(_serviceTask=="Recipe"){var recipe=new VillageRequest{NoticeContract=true,Task="Recipe",Item=_serviceProduct,CookingTier=_cookingTier,Target=new HomeFixture{Key=_serviceTarget}};if(!NoticeWork.RecipeUsable(recipe))return"Choose a recipe and a usable kitchen with fire, shelter and upgrades.";var selected=NoticeWork.Recipe(recipe);return selected.m_amount<1||_requestQuantity%selected.m_amount!=0?"Food quota must be a multiple of the recipe's batch size ("+selected.m_amount+").":"";}
// All remaining tasks (Cook, Plant, Refuel, Repair) need an accessible target near the board. The
// empty-key guard stops an unset target from matching a fixture whose key is also empty.
var target=NoticeTargets(_requestBoard).FirstOrDefault(t=>_serviceTarget!=""&&Settlement.Key(t)==_serviceTarget);
if(!target)return"Choose an accessible work target.";
if(_serviceProduct=="")return"Choose what to produce at this target.";
// Only cooking fires get the extra check that the chosen food is one of their conversions.
var station=target as CookingStation;
if(station&&!station.m_conversion.Any(c=>c.m_to&&c.m_from&&c.m_to.name==_serviceProduct))return"Choose a food this fire can cook.";return"";}
void PostNotice(){
// The board and its storage are prepared before validation. The draft is then rechecked and an
// exception is thrown if it is invalid, so a stale screen cannot post a bad request.
VillageRequestRuntime.RequireBoard(Settlement.Fixture(_requestBoard),false);NoticeStorage.Ensure(_requestBoard);
string error=NoticeRequirementsError();if(error!="")throw new InvalidOperationException(error);
HomeFixture target=null;string post=_requestItem;int quantity=_requestQuantity;
// Build posts the blueprint with one unit per part, and Escort posts "Protection" measured in
// seconds. For example, 10 minutes gives 600. Both target the board itself.
if(_serviceTask=="Build"){post="FourBedHome";quantity=BoardJobs.Parts(post).Length;target=Settlement.Fixture(_requestBoard);}
else if(_serviceTask=="Escort"){post="Protection";quantity=_escortMinutes*60;target=Settlement.Fixture(_requestBoard);}
else if(_serviceTask=="Recipe"){target=Settlement.Fixture(SceneIndex.Get<CraftingStation>().First(k=>k&&Settlement.Key(k)==_serviceTarget));post=_serviceProduct;}
else if(_serviceTask!="Delivery"&&_serviceTask!="Hunt"){target=Settlement.Fixture(NoticeTargets(_requestBoard).First(t=>Settlement.Key(t)==_serviceTarget));post=_serviceProduct;quantity=_serviceTask=="Repair"?1:_requestQuantity;}
// Hunt is posted as a Delivery task, with the final flag set to true, and paid in coins.
var request=VillageRequestRuntime.Post(_requestBoard,_requestBoard.GetComponent<Container>(),post,quantity,"Coins",_requestPrice,_serviceTask=="Hunt"?"Delivery":_serviceTask,target,_buildYaw,_serviceTask=="Build",_cookingTier,_escortDanger,_serviceTask=="Hunt");
_noticeDraft=false;_noticeId=request.Id;NoticeView("Details");}}}

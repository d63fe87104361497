/*
 * Helpers that let a family actor supply its cottage plot with materials and tools. CanSeek gates
 * all work and Allowed adds plot proximity. Needed names the first material the next remaining
 * part lacks. GatherTarget and Gather move ground drops into the actor's personal inventory.
 * BuyTool buys from nearby actors. Supply tries the actor's own stock, then a purchase from a
 * nearby actor, then posts a request. Contribute moves items through BoardTransferRecovery.
 */
using System;
using System.Linq;
using UnityEngine;
namespace ZalvaTor;
static class CottageProcurement
{
/// <summary>
/// Requirements: the plot's view is valid and locally owned, the plugin is not networked, and the
/// actor has local authority and is building a home. Candidates qualify only for autonomous plots.
/// The actor must have no pending arrival and an empty IslandId. It must be able to socialize, be
/// unrecovering, be accepted by the plot, and have HomeProject match the plot's identity. The plot
/// container must be free and the actor must not want a meal.
/// </summary>
internal static bool CanSeek(FamilyActor actor,CottagePlot plot)=>actor&&plot&&(plot.GetComponent<ZNetView>() is{} plotView)&&plotView&&plotView.IsValid()&&plotView.IsOwner()&&!actor.Plugin.Network.Networked&&actor.LocalAuthority&&actor.Person.BuildingHome&&(!actor.Person.Candidate||plot.Autonomous)&&!actor.Person.ArrivalPending&&actor.Person.IslandId==""&&actor.Brain.CanSocialize&&!actor.Recovering&&plot.CanBuild(actor)&&!plot.GetComponent<Container>().IsInUse()&&actor.Person.HomeProject==BackgroundTimber.Identify(plotView.GetZDO())&&!FamilyState.WantsAMeal(actor.Person,actor.Plugin.WorldDays,actor.Plugin.DaysBetweenMeals.Value);
/// <summary>
/// Proximity is measured to the plot transform.
/// </summary>
internal static bool Allowed(FamilyActor actor,CottagePlot plot)=>CanSeek(actor,plot)&&Vector3.Distance(actor.transform.position,plot.transform.position)<=2.1f;
/// <summary>
/// Returns the first plot naming the actor as PartnerA or PartnerB whose identity matches
/// HomeProject.
/// </summary>
internal static CottagePlot For(FamilyActor actor)=>!actor.Person.BuildingHome?null:SceneIndex.Get<CottagePlot>().FirstOrDefault(p=>p&&(p.PartnerA==actor.Person.Id||p.PartnerB==actor.Person.Id)&&p.GetComponent<ZNetView>() is{} view&&view.IsValid()&&actor.Person.HomeProject==BackgroundTimber.Identify(view.GetZDO()));
internal static string Needed(CottagePlot plot)
{
// Only the first remaining part's requirements are inspected.
int[] parts=plot.Remaining();
if(parts.Length==0)return"";
var inventory=plot.GetComponent<Container>().GetInventory();
// Containers are counted by shared display name, but the prefab object name is returned; "" when
// that part is fully stocked.
return Cottage.Requirements(ZNetScene.instance.GetPrefab(plot.Parts[parts[0]].Prefab),true)
.Where(r=>r.m_resItem&&r.m_amount>0&&inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name,-1,true)<r.m_amount)
.Select(r=>((UnityEngine.Object)r.m_resItem).name).FirstOrDefault()??"";
}
internal static int Outstanding(CottagePlot plot,string material)
{
var inventory=plot.GetComponent<Container>().GetInventory();
int wanted=0;string display=null;
// Sums the matching requirements across every remaining part and subtracts container stock.
// Example: parts needing 4 and 6 with 3 stored returns 7; a material no part uses returns 0.
foreach(int index in plot.Remaining())foreach(var r in Cottage.Requirements(ZNetScene.instance.GetPrefab(plot.Parts[index].Prefab),true).Where(r=>r.m_resItem&&r.m_resItem.name==material))
{wanted+=r.m_amount;display=r.m_resItem.m_itemData.m_shared.m_name;}
return display==null?0:Math.Max(0,wanted-inventory.CountItems(display,-1,true));
}
internal static ItemDrop GatherTarget(FamilyActor actor,CottagePlot plot)
{
if(!CanSeek(actor,plot))return null;
string need=Needed(plot);
// Carrying any of the needed material already ends the search.
if(need==""||VillageRequestRuntime.Count(actor.PersonalInventory,need)>0)return null;
// Nearest first; a drop must yield a positive amount, pass the chore check and be walkable from
// the actor and on to the plot.
foreach(var drop in SceneIndex.Get<ItemDrop>().Where(d=>d&&FamilyGear.PrefabName(d.m_itemData)==need).OrderBy(d=>Vector3.Distance(d.transform.position,actor.transform.position)))
if(GatherAmount(actor,plot,drop)>0&&actor.CanTryChore("HomeGather",drop)&&Cottage.WalkRoute(actor.transform.position,drop.transform.position)&&Cottage.WalkRoute(drop.transform.position,plot.transform.position))return drop;
return null;
}
static int GatherAmount(FamilyActor actor,CottagePlot plot,ItemDrop drop)
{
// Distance is measured from the actor's settlement home against WorkRange, not from the actor
// itself.
if(!drop||!CanSeek(actor,plot)||!drop.m_autoPickup||drop.IsPiece()||drop.InTar()||!drop.CanPickup(false)||!(drop.GetComponent<ZNetView>() is{} dropView)||!dropView.IsValid()||!PrivateArea.CheckAccess(drop.transform.position,0f,false,false)||Vector3.Distance(Settlement.HomeFor(actor.Person),drop.transform.position)>actor.Plugin.WorkRange)return 0;
ItemDrop.ItemData item=drop.m_itemData;
string prefab=FamilyGear.PrefabName(item);
int carried=VillageRequestRuntime.Count(actor.PersonalInventory,prefab);
// The carried amount is capped at 10.
if(carried>=10||prefab!=Needed(plot))return 0;
Inventory inv=plot.GetComponent<Container>().GetInventory();
// Cost totals all remaining parts; a prefab absent from it yields 0.
if(!Cottage.Cost(plot.Remaining().Select(i=>plot.Parts[i]),true).TryGetValue(prefab,out int wanted))return 0;
float per=item.GetWeight()/Math.Max(1,item.m_stack);
// The +.001 absorbs float error. Example: Capacity 300, PackWeight 295, per 2 gives
// floor(5.001/2)=2.
int byWeight=per<=0?int.MaxValue:Math.Max(0,Mathf.FloorToInt((actor.Capacity-actor.PackWeight+.001f)/per));
// Example: carried 3, wanted 20, stored 12, stack 8, byWeight 50 and ample room gives
// min(7,5,8,50,…)=5.
return Math.Max(0,Enumerable.Min(new[]{10-carried,wanted-inv.CountItems(item.m_shared.m_name,-1,true)-carried,item.m_stack,byWeight,NativePropertyTransfer.Room(actor.PersonalInventory,item),NativePropertyTransfer.Room(inv,item)}));
}
internal static bool Gather(FamilyActor actor,CottagePlot plot,ItemDrop drop)
{
// Autonomous plots hand the whole pickup to HousingGroundTransfers.
if(plot.Autonomous)return HousingGroundTransfers.Gather(actor,drop);
if(!drop||Vector3.Distance(actor.transform.position,drop.transform.position)>2.1f)return false;
int use=GatherAmount(actor,plot,drop);
if(use<1)return false;
// No line through a fixed obstruction; any other direct hit is
// the same drop (or the worker) rather than hidden terrain.
if(Physics.Linecast(actor.transform.position+Vector3.up*.8f,drop.transform.position+Vector3.up*.1f,out var hit,LayerMask.GetMask("piece","terrain","Default","static_solid"),QueryTriggerInteraction.Ignore)&&!hit.transform.IsChildOf(drop.transform)&&!hit.transform.IsChildOf(actor.transform))return false;
// Ownership is claimed before the drop's ZDO is rewritten.
var zn=drop.GetComponent<ZNetView>();zn.ClaimOwnership();ItemDrop.ItemData item=drop.m_itemData;
var moved=item.Clone();moved.m_stack=use;
int take=NativePropertyTransfer.Insert(actor.PersonalInventory,moved);if(take<1)return false;
// The stack shrinks by what Insert actually took, which can be less than requested; an emptied
// drop is hidden and destroyed.
item.m_stack-=take;ItemDrop.SaveToZDO(item,zn.GetZDO());if(item.m_stack<=0){drop.gameObject.SetActive(false);ZNetScene.instance.Destroy(drop.gameObject);}
actor.SavePersonal();actor.Plugin.Persist();return true;
}
/// <summary>
/// Priority: the clearance tool, then a Hoe for access or ground preparation, then an Axe for Wood
/// or a Pickaxe for Stone.
/// </summary>
internal static string RequiredTool(CottagePlot plot)=>CottageClearance.Pending(plot)?CottageClearance.Tool(plot):VillageAccess.Pending(plot)||CottageGroundPreparation.Pending(plot)?"Hoe":Needed(plot)=="Wood"?"Axe":Needed(plot)=="Stone"?"Pickaxe":"";
internal static int RequiredToolTier(CottagePlot plot)=>CottageClearance.Pending(plot)?CottageClearance.Tier(plot):0;
internal static bool BuyTool(FamilyActor actor,CottagePlot plot)
{
if(!Allowed(actor,plot))return false;
string kind=RequiredTool(plot);int tier=RequiredToolTier(plot);var family=actor.Plugin.Family;
// Declines when the actor already holds a tool of that kind and tier, or during the purchase
// cooldown.
if(kind==""||(kind!="Hoe"&&!CottageClearance.Pending(plot)&&VillageRequestRuntime.Count(actor.PersonalInventory,Needed(plot))>0)||VillageBarter.HasTool(actor,kind,tier)||family.PlayedSeconds<actor.Person.NextToolPurchase)return false;
// The cooldown is set before trying merchants, so a failed attempt also waits 60 played seconds.
actor.Person.NextToolPurchase=family.PlayedSeconds+60;
// Sellers are other actors within 4 m, nearest first; after a purchase, a tool of the right kind
// and tier is equipped.
foreach(var merchant in actor.Plugin.Actors.Values.Where(a=>a&&a!=actor&&Vector3.Distance(a.transform.position,actor.transform.position)<=4f).OrderBy(a=>Vector3.Distance(a.transform.position,actor.transform.position)))
if(VillageBarter.BuyTool(actor,merchant,kind,plot))
{FamilyEquipment.EnsureTool(actor,i=>VillageBarter.ToolKind(i)==kind&&i.m_shared.m_toolTier>=tier);return true;}
return false;
}
internal static bool Supply(FamilyActor actor,CottagePlot plot,Piece.Requirement[] costs)
{
if(!Allowed(actor,plot))return false;
var inventory=plot.GetComponent<Container>().GetInventory();
// Picks the first cost the container falls short of; if none, there is nothing to supply.
var missing=costs.FirstOrDefault(r=>inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name,-1,true)<r.m_amount);
if(missing==null)return false;
string prefab=((UnityEngine.Object)missing.m_resItem).name;
var cost=Cottage.Cost(plot.Remaining().Select(i=>plot.Parts[i]),true);
// Example: remaining cost 25 with 18 stored gives 7; anything above 10 is capped at 10.
int amount=Math.Min(10,Math.Max(0,cost[prefab]-inventory.CountItems(missing.m_resItem.m_itemData.m_shared.m_name,-1,true)));
if(Contribute(actor,inventory,prefab,amount))return true;
var family=actor.Plugin.Family;
// A purchase needs the cooldown elapsed, personal data and more than 4 coins.
if(family.PlayedSeconds<actor.Person.NextConstructionPurchase||actor.Person.Personal==null||actor.PersonalCoins<=4)return false;
actor.Person.NextConstructionPurchase=family.PlayedSeconds+60;
foreach(var merchant in actor.Plugin.Actors.Values.Where(a=>a&&a!=actor&&Vector3.Distance(a.transform.position,actor.transform.position)<=4f).OrderBy(a=>Vector3.Distance(a.transform.position,actor.transform.position)))
if(VillageBarter.BuyConstructionMaterial(actor,merchant,plot,prefab,amount))return Contribute(actor,inventory,prefab,amount);
// With no seller succeeding, the shortfall is posted as a request.
return CottageRequests.Post(actor,plot,prefab,amount);
}
static bool Contribute(FamilyActor actor,Inventory destination,string prefab,int wanted)
{
// Only the first matching stack is used per call.
var old=actor.PersonalInventory.GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==prefab);
if(old==null)return false;
int amt=Math.Min(wanted,Math.Min(old.m_stack,NativePropertyTransfer.Room(destination,old)));
if(amt<1)return false;
// The container is found by reference to the destination inventory.
var c=SceneIndex.Get<Container>().FirstOrDefault(x=>x&&(object)x.GetInventory()==destination);
if(!c)return false;
// Inside the delegate, the source stack is looked up again and the amount Insert accepted is
// removed; success means more than zero moved.
return BoardTransferRecovery.ExecuteProperty(actor,c,delegate
{
var source=actor.PersonalInventory.GetAllItems().First(i=>FamilyGear.PrefabName(i)==prefab);
var moved=source.Clone();moved.m_stack=amt;int moved_=NativePropertyTransfer.Insert(destination,moved);
if(moved_<1)return 0;
actor.PersonalInventory.RemoveItem(source,moved_);actor.SavePersonal();actor.Plugin.Persist();return moved_;
})>0;
}
}

/*
 * Tracks the requests each adult resident wants to raise with the active family member and turns
 * them into dialogue and household-plan text. CompanionWishes keeps one Wish and WishValue pair on
 * each Person. Refresh first drops requests that no longer apply, then picks a new one by
 * priority, but only once none is left and NextWishDay has come. Postpone, AcceptWork and
 * FormHousehold set or clear that pair and push the cooldown forward. CompanionWorkFeedback holds
 * one inspected actor for eight seconds of unscaled time and describes its work and destination.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZalvaTor {
internal static class CompanionWishes {
 /// <summary>
 /// An adult is age 18 or more; an arriving, dead or non-resident person can never hold a wish.
 /// </summary>
 internal static bool Eligible(FamilyState family,Person p)=>family.Residents.Contains(p)&&p.Alive&&!p.ArrivalPending&&p.Age>=18f;
 internal static void Refresh(FamilyState family,Person p,bool workBlocked,string blocker=""){
  if(!Eligible(family,p)){p.Wish=p.WishValue="";return;}
  if(p.BuildingHome){p.Wish=p.WishValue="";return;}
  // Clearing a stale wish also starts a two-day cooldown: with LastDay 10, no new wish is chosen
  // before day 12.
  if(p.Wish=="OwnHome"&&!family.CanRequestOwnHome(p)){p.Wish=p.WishValue="";p.NextWishDay=family.LastDay+2;}
  if((p.Wish=="Housing"||p.Wish=="Household")&&(!family.Married(p)||p.Spouse==family.ActiveId||family.HomeOf(p)!=null)){p.Wish=p.WishValue="";p.NextWishDay=family.LastDay+2;}
  // This conversion runs before the Help check below, so a blocker-carrying Help wish is still
  // cleared at once if work is not blocked or the person is not on Home orders.
  if(p.Wish=="Work"&&!string.IsNullOrWhiteSpace(blocker)){p.Wish="Help";p.WishValue=blocker;}
  if(p.Wish=="Help"&&(!workBlocked||!p.Works||p.Order!="Home")){p.Wish=p.WishValue="";p.NextWishDay=family.LastDay+2;}
  // A Work wish is dropped without a cooldown once the person stops working or already has the
  // requested priority.
  if(p.Wish=="Work"&&(!p.Works || p.WorkPriority==p.WishValue)){p.Wish=p.WishValue="";}
  // Any surviving wish, or an unfinished cooldown, ends the refresh here.
  if(p.Wish!=""||family.LastDay<p.NextWishDay)return;
  // New wishes are chosen in a fixed order: Housing for a married person whose spouse is not the
  // active member and who has no home, then OwnHome, then Help. Refresh never creates a Work wish.
  if(family.Married(p)&&p.Spouse!=family.ActiveId&&family.HomeOf(p)==null){p.Wish="Housing";p.WishValue=p.Spouse;return;}
  if(family.CanRequestOwnHome(p)){p.Wish="OwnHome";p.WishValue="";return;}
  if(workBlocked&&p.Works){p.Wish="Help";p.WishValue=String.IsNullOrWhiteSpace(blocker)?"My assigned work is blocked. Please check my tools, work markers and delivery storage.":blocker;}
 }
 internal static void Postpone(FamilyState family,Person p){
  // Math.Max keeps the cooldown at day 2 or later even when LastDay is negative.
  bool housing=p.Wish=="Housing"||p.Wish=="Household";p.Wish=p.WishValue="";p.NextWishDay=Math.Max(0,family.LastDay)+2;
  var spouse=family.Residents.FirstOrDefault(other=>other.Id==p.Spouse);
  // The spouse is reset only if it has no wish or a housing wish, so both partners share one
  // housing cooldown and any other request of the spouse is kept.
  if(housing&&spouse!=null&&(spouse.Wish==""||spouse.Wish=="Housing"||spouse.Wish=="Household")){spouse.Wish=spouse.WishValue="";spouse.NextWishDay=p.NextWishDay;}
 }
 internal static void AcceptWork(FamilyState family,Person p){
  if(!Eligible(family,p)||p.Wish!="Work"||(p.WishValue!="General"&&p.WishValue!="Forage"))throw new InvalidOperationException("That request is no longer available.");
  // WorkPriority is copied before Postpone runs, because Postpone clears WishValue.
  p.IndependentWork=false;p.WorkChoiceSet=true;p.WorkPriority=p.WishValue;
  Postpone(family,p);
  family.Remember(p.Name+" chose to try "+(p.WorkPriority=="Forage"?"foraging":"general household work")+" after speaking with "+family.Active.Name+".");
 }
 internal static bool FormHousehold(FamilyState family,CompanionBond bond){
  var a=family.People.FirstOrDefault(p=>p.Id==bond.A);var b=family.People.FirstOrDefault(p=>p.Id==bond.B);
  // Every condition must hold, including happiness of at least 60 for both partners and an
  // accepted proposal; otherwise nothing changes and false is returned.
  if(a==null||b==null||!Eligible(family,a)||!Eligible(family,b)||a.BuildingHome||b.BuildingHome||a.Happiness<60||b.Happiness<60||!bond.Proposed||!family.CanCourt(a,b))return false;
  // Only A carries the Household wish, pointing at B by Id; B gets a cleared wish and a two-day
  // cooldown so the couple raises one request.
  family.ApproveMarriage(bond);a.Wish="Household";a.WishValue=b.Id;
  b.Wish=b.WishValue="";b.NextWishDay=Math.Max(0,family.LastDay)+2;
  return true;
 }
 internal static string HouseholdPlans(FamilyState family,Person p){
  if(!p.Alive)return "My household plans have ended.";
  if(p.ArrivalPending)return "I need to arrive safely before making household plans.";
  if(p.Age<18f)return "I am still growing up. Marriage and a separate home can wait until adulthood.";
  if(p.BuildingHome)return "I am finishing my approved home. My commands are reserved until construction and inspection are complete. Safety, food and warmth still come first.";
  // A spouse counts only when the link points both ways and that person is alive.
  var home=family.HomeOf(p);var spouse=family.People.FirstOrDefault(other=>other.Alive&&other.Id==p.Spouse&&other.Spouse==p.Id);
  if(spouse!=null)return home!=null?"I am married to "+spouse.Name+". We live in "+home.Name+". Our whole household needs beds, food and warmth; expected children also reserve space.":"I am married to "+spouse.Name+". We need a warm, reachable vacant home with beds for us and our dependent children, or we can find a spot and build one ourselves. We stay together until a home is ready.";
  // Among residents this person may court, the bond with the highest affection is picked, and ties
  // go to the lower Id.
  var candidate=family.Residents.Where(other=>family.CanCourt(p,other)).Select(other=>new{Person=other,Bond=family.Bond(p,other)}).Where(pair=>pair.Bond!=null).OrderByDescending(pair=>pair.Bond.Affection).ThenBy(pair=>pair.Person.Id).FirstOrDefault();
  // The happiness check comes before the proposal and cooldown messages, so an unhappy couple with
  // a proposal still hears the happiness message.
  string plan=candidate==null?"I have no courtship with an eligible unrelated adult here. We get to know one another through real, peaceful meetings.":
   p.Happiness<60||candidate.Person.Happiness<60?candidate.Person.Name+" and I need to feel settled before marrying. Both of us need happiness of at least 60; hunger, danger and homelessness matter.":
   candidate.Bond.Proposed?candidate.Person.Name+" and I are planning a household together. We can marry when we are both settled and neither of us is busy building an approved home.":
   family.LastDay<candidate.Bond.ProposalAfter?candidate.Person.Name+" and I are taking time after postponing our plans. We can reconsider after day "+candidate.Bond.ProposalAfter.ToString("0.0")+".":
   "I am getting to know "+candidate.Person.Name+". Our affection is "+candidate.Bond.Affection+"/100; household plans begin at 70 after peaceful meetings.";
  return plan+(home==null?" I can request my own home without marrying. Any move must keep my dependent children with me and reserve enough beds.":" I already have my own home in "+home.Name+".");
 }
 /// <summary>
 /// For Household and Housing wishes WishValue holds the partner's Id; if no person has that Id,
 /// the text falls back to "my partner".
 /// </summary>
 internal static string Words(FamilyState family,Person p){var spouse=family.People.FirstOrDefault(x=>x.Id==p.WishValue)?.Name??"my partner";return p.Wish=="OwnHome"?"I would like to build my own home in our settlement. May I find a spot and build it?":p.Wish=="Household"?spouse+" and I have decided to marry. We'd like a home together. Could you help us find a place?":p.Wish=="Housing"?"I'd like a home with "+spouse+". We can find a spot and build a cottage ourselves.":p.Wish=="Help"?"I need help with my work: "+p.WishValue:p.Wish=="Work"?"I've been struggling with my work. Could I try "+(p.WishValue=="Forage"?"foraging":"helping around the household")+" instead?":"It's good to have a moment together.";}
}
internal static class CompanionWorkFeedback {
 private static FamilyActor _actor;
 private static float _until;

 /// <summary>
 /// Returns null once the eight-second window ends, the person dies, or the Unity object is
 /// destroyed.
 /// </summary>
 internal static FamilyActor Inspected=>!_actor||!_actor.Person.Alive||!(Time.unscaledTime<_until)?null:_actor;
 internal static void Inspect(FamilyActor actor){_actor=actor;_until=Time.unscaledTime+8f;}
 internal static void Clear(){_actor=null;_until=0f;}

 internal static string Status(FamilyActor actor){
  // Companions who are arriving, recovering, not on Home orders, or busy with a chore or prey show
  // their raw activity.
  if(actor.Person.ArrivalPending||actor.Recovering||actor.Person.Order!="Home")return actor.Activity;
  if(actor.Chore!=""||actor.Brain.Prey)return actor.Activity;
  string work=actor.WorkStatus!=""?actor.WorkStatus:actor.Activity;
  if (work=="No suitable assignment on the board; taking care of village life")
   work="No board work accepted. Ask which board requests I can take to see the requirements and blockers.";
  // The blocked route is timed on scaled Time.time, unlike inspection, and is skipped when it
  // would repeat the status text.
  if(Time.time<actor.TravelProblemUntil&&actor.TravelProblem!=""&&actor.TravelProblem!=work)work+="\nLast blocked route: "+actor.TravelProblem;
  return work;
 }

 internal static bool Destination(FamilyActor actor,out Vector3 point,out string label,out bool blocked){
  point=Vector3.zero;label="";blocked=false;
  if(!actor.Person.Alive||actor.Person.ArrivalPending||actor.Recovering||actor.Person.Order!="Home")return false;
  // A chore point takes precedence over the prey's position.
  Vector3? target=actor.ChorePoint??(actor.Brain.Prey?actor.Brain.Prey.transform.position:(Vector3?)null);
  if(target.HasValue){
   point=target.Value;
   label=actor.Chore=="FarmPlant"?"Planting destination":actor.Chore=="FarmFetch"?"Planting supplies":actor.Chore=="Chop"?"Woodcutting destination":actor.Chore=="Mine"?"Mining destination":actor.Chore=="Store"?"Delivery destination":actor.Chore=="Hunt"?"Hunting target":actor.Chore=="Gather"?"Collecting supplies here":actor.Chore=="Bed"?"Bed":actor.Chore=="Meal"?"Food supply":"Current destination";
   return true;
  }
  // With no live target, the last failed work point is shown as blocked while the travel problem
  // is still current.
  if(Time.time<actor.TravelProblemUntil&&actor.FailedWorkPoint.HasValue){point=actor.FailedWorkPoint.Value;label="Last blocked destination";blocked=true;return true;}
  return false;
 }
}
}

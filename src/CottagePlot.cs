/*
 * Runs one cottage build site from a construction chest: it surveys the plot, approves it for a
 * resident or couple, places parts one by one from chest materials, and runs a final inspection
 * before the family moves in. Most state lives in the chest's networked ZDO under "cottage." keys,
 * and only the owning client writes it. An optional SurveySite replaces the ZDO position, yaw and
 * starter flag for autonomous homes. Update polls every three seconds, keeps the partners' home
 * project reserved and calls Finish once Progress reaches the part count. Every placed piece is
 * tagged with the plot Id and its part index, which is how Built and Remaining find what already
 * stands.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Text; using HarmonyLib; using UnityEngine;

namespace ZalvaTor;
/// <summary>
/// When SurveySite is set, the plot counts as autonomous, and its centre, yaw, id and starter flag
/// come from the site instead of the ZDO.
/// </summary>
public sealed class CottagePlot:MonoBehaviour { internal AutonomousHomeSite SurveySite; internal CottagePreparationPlan PreparationCache; internal string PreparationJson="";
 /// <summary>
 /// _next throttles Update and _nextBuild is the earliest time Build may act again. _walkableSince
 /// is when walk routes first passed in Finish; a failed route check resets it to 0.
 /// </summary>
 private ZNetView View=>GetComponent<ZNetView>(); private float _next,_nextBuild; private float _walkableSince;
 internal bool Autonomous=>SurveySite!=null||Data?.GetBool("cottage.autonomous")==true;
 /// <summary>
 /// For surveyed sites, a starter home is any site that is not a family home.
 /// </summary>
 internal bool Starter=>SurveySite==null?Data?.GetBool("cottage.starter")==true:!SurveySite.FamilyHome;
 /// <summary>
 /// A starter footprint spans -2..2 metres (5x5) and a full one spans -3..3 (7x7). EntranceX and
 /// Front place the door in local metres on the front edge.
 /// </summary>
 internal int HalfSize=>Starter?2:3; internal float EntranceX=>Starter?-1:-2; internal float Front=>Starter?-2:-3;
 /// <summary>
 /// The four-bed layout is chosen either by the flag or by the chest's prefab hash matching the
 /// settler plot prefab.
 /// </summary>
 internal bool FourBeds=>Data?.GetBool("cottage.fourBeds")==true||Data?.GetPrefab()==StringExtensionMethods.GetStableHashCode("Dynasties_SettlerHomePlot");
 /// <summary>
 /// Starter is checked before FourBeds here, and the same order is used for WalkPoints and
 /// BedCount, so the three tables always stay consistent.
 /// </summary>
 internal CottagePart[] Parts=>Starter?Cottage.StarterParts:FourBeds?Cottage.SettlerParts:Cottage.Parts;
 internal Vector3[] WalkPoints=>Starter?Cottage.StarterWalkPoints:FourBeds?Cottage.SettlerWalkPoints:Cottage.WalkPoints;
 internal int BedCount=>Starter?1:FourBeds?4:3;
 /// <summary>
 /// Data is null while the view is missing or invalid, so most accessors fall back to false, 0 or
 /// "".
 /// </summary>
 internal ZDO Data=>View&&View.IsValid()?View.GetZDO():null; internal bool Approved=>Data?.GetBool("cottage.approved")==true;
 internal bool Paused=>Data?.GetBool("cottage.paused")==true; internal bool Completed=>Data?.GetBool("cottage.complete")==true;
 /// <summary>
 /// Starter parts are placed in stage order rather than index order, so for them progress is the
 /// stored count of built pieces, with cottage.progress as the fallback.
 /// </summary>
 internal int Progress=>Starter?Data?.GetInt("cottage.count",Data.GetInt("cottage.progress"))??0:Data?.GetInt("cottage.progress")??0;
 /// <summary>
 /// An empty Id means the plot has not been initialised yet; Update and FaceCenter assign a fresh
 /// GUID.
 /// </summary>
 internal string Id=>SurveySite?.Id??Data?.GetString("dynasties.cottage.plot")??""; internal string PartnerA=>Data?.GetString("cottage.a")??""; internal string PartnerB=>Data?.GetString("cottage.b")??"";
 internal Quaternion Rotation=>Quaternion.Euler(0,SurveySite?.Yaw??Data?.GetFloat("cottage.yaw")??0,0);
 /// <summary>
 /// Before approval the centre follows the chest at the offset (-2,.15,4) in the plot frame; with
 /// yaw 90 that offset becomes (4,.15,2). After approval it is the stored foundation.
 /// </summary>
 internal Vector3 Center=>SurveySite==null?(Approved?new Vector3(Data.GetFloat("cottage.x"),Data.GetFloat("cottage.y"),Data.GetFloat("cottage.z")):transform.position+Rotation*new Vector3(-2,.15f,4)):new Vector3(SurveySite.X,SurveySite.Y,SurveySite.Z);
 /// <summary>
 /// A locally set message wins; otherwise the persisted blocked text, which other clients can also
 /// see, is shown.
 /// </summary>
 internal string Problem{get=>_problem!=""?_problem:Data?.GetString("cottage.blocked")??"";set=>_problem=value;}

 /// <summary>
 /// Only the owner counts failures. A repeated identical issue increments the count, which is
 /// clamped so it goes 1, 2, 3; a different issue restarts at 1. Each failure also holds off
 /// building for 3 seconds.
 /// </summary>
 internal void RecordSiteFailure(string issue){ if(Data==null||!View.IsOwner()) return;
  int failures=Data.GetString("cottage.failure")==issue?Math.Min(2,Math.Max(0,Data.GetInt("cottage.failures")))+1:1;
  Data.Set("cottage.failure",issue); Data.Set("cottage.failures",failures); Problem=issue; _nextBuild=Time.time+3;
  // On the third identical failure the plot pauses and the message is persisted as the blocked
  // text.
  if(failures>=3) { Data.Set("cottage.paused",true);
   Problem="Construction paused after repeated site failures: "+issue+" Repair the site, then resume at the nearby board.";
   Data.Set("cottage.blocked",Problem);
   // Autonomous plots schedule an automatic retry 300 played seconds later, which Update carries
   // out by unpausing and clearing failures.
   if(Autonomous){ Data.Set("cottage.retry",true); Data.Set("cottage.retryAt",(float)(DynastyPlugin.Instance.Family?.PlayedSeconds??0)+300); }
  }
 }
 /// <summary>
 /// Resetting routeSince to -1 also restarts the 60-second route timer in InspectionRoute.
 /// </summary>
 internal void ClearSiteFailures(){ Data.Set("cottage.failure",""); Data.Set("cottage.failures",0); Data.Set("cottage.blocked",""); Data.Set("cottage.routeSince",-1f); Problem=""; }
 /// <summary>
 /// Finish passes clear=true only when every walk point is reachable. Otherwise this returns false,
 /// which stops Finish, and restarts the 15-second stability window.
 /// </summary>
 internal bool InspectionRoute(bool clear){
  if(Data==null||!View.IsOwner()||Paused) return false;
  if(clear){ ClearSiteFailures(); return true; }
  _walkableSince=0;
  float now=(float)(DynastyPlugin.Instance.Family?.PlayedSeconds??0), since=Data.GetFloat("cottage.routeSince",-1);
  // -1 means no timer is running; a played clock that went backwards also restarts it.
  if(since<0||now<since) Data.Set("cottage.routeSince",now);
  // Routes blocked for 60 played seconds count as one site failure, so three such checks in a row
  // pause the plot.
  if(now-Data.GetFloat("cottage.routeSince",since)>=60) RecordSiteFailure("Walking routes to the beds and pantry remain blocked.");
  else Problem="Waiting for clear walking routes to the beds and pantry.";
  return false;
 }

 /// <summary>
 /// Surveyed sites skip this check. A chest plot must be placed by a player and its position must
 /// pass PrivateArea.CheckAccess.
 /// </summary>
 internal bool Accessible=>SurveySite!=null||(Data!=null&&GetComponent<Piece>().IsPlacedByPlayer()&&PrivateArea.CheckAccess(transform.position,0,false,false));
 /// <summary>
 /// The preview is checked every frame, before the three-second throttle, so Escape and the
 /// 45-second timeout react at once.
 /// </summary>
 private void Update(){ if(_preview&&(Time.unscaledTime>_previewUntil||Input.GetKeyDown(KeyCode.Escape))) HidePreview();
  if(Time.time<_next||!DynastyPlugin.Instance.CanPlay||DynastyPlugin.Instance.Family==null||!Accessible)return;_next=Time.time+3;
  if(BoardTransferRecovery.Preparing)return;
  // Nothing else runs until board transfer recovery reports success; any exception is shown as the
  // problem.
  try{ if(!BoardTransferRecovery.Recover())return; }catch(Exception e){ Problem=e.Message; return; }
  if(Autonomous&&Paused&&Data.GetBool("cottage.retry")&&(DynastyPlugin.Instance.Family?.PlayedSeconds??0)>=Data.GetFloat("cottage.retryAt")&&View.IsOwner()){ Data.Set("cottage.paused",false); ClearSiteFailures(); }
  // Grass is reset within 5 m of the centre only once per component instance after Progress passes
  // 16.
  if(Progress>16&&!_clutterRefreshed&&ClutterSystem.instance){ ClutterSystem.instance.ResetGrass(Center,5); _clutterRefreshed=true; }
  if(Id=="" && View.IsOwner()){ Data.Set("dynasties.cottage.plot",Guid.NewGuid().ToString("N")); FaceCenter(); }
  if(Approved&&!Completed){ var f=DynastyPlugin.Instance.Family; string designated=BackgroundTimber.Identify(Data);
   // While approved and unfinished, each partner's home project is kept reserved. For player plots
   // this only happens if the partner has no home yet.
   foreach(var p in f.Residents.Where(p=>p.Id==PartnerA||p.Id==PartnerB)) if(!p.BuildingHome&&(Autonomous||f.HomeOf(p)==null)) f.ReserveHomeProject(p,designated);
  }
  // Completed autonomous plots are finished again while any resident's HomeProject still names
  // this plot's designated identity.
  if(Approved&&(!Completed||(Autonomous&&DynastyPlugin.Instance.Family.Residents.Any(p=>p.HomeProject==BackgroundTimber.Identify(Data)))) && Progress>=Parts.Length && !Paused && View.IsOwner()) Finish();
 }
 /// <summary>
 /// LookRotation(-d) points local forward away from Home, so the front edge at negative z faces
 /// home. When the chest is within 1 m of Home, yaw falls back to 0.
 /// </summary>
 internal void FaceCenter(){ if(Approved||!Accessible)return; View.ClaimOwnership(); if(Id=="")Data.Set("dynasties.cottage.plot",Guid.NewGuid().ToString("N")); Vector3 d=DynastyPlugin.Instance.Home-transform.position; d.y=0; Data.Set("cottage.yaw",d.sqrMagnitude<1?0:Quaternion.LookRotation(-d).eulerAngles.y); }
 /// <summary>
 /// Each call turns the plot a quarter turn and redraws the preview; approval locks the
 /// orientation.
 /// </summary>
 internal void Rotate(){ if(Approved||!Accessible)return; View.ClaimOwnership(); Data.Set("cottage.yaw",Data.GetFloat("cottage.yaw")+90); Preview(); }
 /// <summary>
 /// A manual toggle cancels any scheduled retry. Unpausing clears failures and lets the next Build
 /// act at once.
 /// </summary>
 internal void Pause(){ if(!Accessible||Completed)return; View.ClaimOwnership(); Data.Set("cottage.paused",!Paused); Data.Set("cottage.retry",false); if(!Paused){ ClearSiteFailures(); _nextBuild=0; } }
 /// <summary>
 /// Casts from 30 m above the point down 60 m against the terrain layer only. A miss returns false
 /// with y 0.
 /// </summary>
 internal static bool Ground(Vector3 at,out float y){bool h=Physics.Raycast(at+Vector3.up*30,Vector3.down,out var hit,60,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore); y=h?hit.point.y:0; return h;}
 /// <summary>
 /// Returns "" when the site is acceptable, otherwise the first failing reason. allowPreparation
 /// lets uneven ground and obstacles pass if a ground preparation survey covers them, and only
 /// before approval.
 /// </summary>
 internal string SiteIssue(bool allowPreparation=false){ DynastyPlugin g=DynastyPlugin.Instance;
  if(!Accessible) return "Construction chest is not accessible."; if(Id=="")return "Preparing the cottage plot; try again in a moment.";
  if(!Autonomous&&g.Family?.Longhouse==null)return "Designate the longhouse first."; if(!Autonomous&&Vector3.Distance(transform.position,g.Home)>g.WorkRange)return "Increase companion work range or place the construction chest closer to home."; if(!Autonomous&&Vector3.Distance(Center,g.Home)>50)return "Place the cottage within 50 m of the gathering place.";
  float low=float.MaxValue,high=float.MinValue; int z,x;
  // Samples the footprint on a 1 m grid in the plot frame: 49 points for a full cottage and 25 for
  // a starter home. A single terrain miss aborts the check.
  for(z=-HalfSize;z<=HalfSize;z++)for(x=-HalfSize;x<=HalfSize;x++){ Vector3 at=Center+Rotation*new Vector3(x,0,z); if(!Ground(at,out float y))return "Wait for the terrain to load.";
   low=Mathf.Min(low,y); high=Mathf.Max(high,y); if(y<ZoneSystem.instance.m_waterLevel+.25f)return "Choose dry ground above the water."; if(!PrivateArea.CheckAccess(at,0,false,false))return "The plot crosses a protected area.";
  }
  bool prepare=false;
  CottagePreparationPlan clearingPlan=null;
  // Ground is too uneven if the spread exceeds .65 m, any sample rises more than .1 m above the
  // centre, or any falls more than .9 m below it.
  if(high-low>.65f||high>Center.y+.1f||low<Center.y-.9f){
   if(Approved||!allowPreparation) return "Choose flatter ground; the cottage will not alter terrain.";
   string issue=CottageGroundPreparation.Survey(this,out CottagePreparationPlan plan);
   if(issue!="") return issue;
   prepare=true;
  }
  // The box covers from .1 m to 5.5 m above the centre and reaches .15 m past the footprint edge
  // on each side.
  foreach(Collider c in Physics.OverlapBox(Center+Vector3.up*2.8f,new Vector3(HalfSize+.15f,2.7f,HalfSize+.15f),Rotation,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)){
   if(c.GetComponentInParent<CottagePlot>()==this||c.GetComponentInParent<Character>()||c.GetComponentInParent<ItemDrop>()) continue;
   // Pieces already tagged with this plot Id are skipped, and so are housing seed pieces with the
   // same Id when the plot is autonomous.
   var view=c.GetComponentInParent<ZNetView>(); if(view&&view.IsValid()&&(view.GetZDO().GetString("dynasties.cottage.plot")==Id||(Autonomous&&view.GetZDO().GetString("dynasties.housing.seed")==Id))) continue;
   if(!CanClear(c)) return "The cottage footprint overlaps a building, tree or rock.";
  }
  // Samples four points at 1 m steps in front of the door; for a full cottage (Front -3) these are
  // z = -4, -5, -6 and -7.
  for(float z2=Front-1;z2>=Front-4;z2--){ Vector3 at=Center+Rotation*new Vector3(EntranceX,0,z2);
   if(!Ground(at,out float zy))return "The entrance needs a level approach.";
   // Any sample more than .65 m off the centre height fails the check unless a preparation survey
   // can level it.
   if(!prepare&&Mathf.Abs(zy-Center.y)>.65f){ if(!Approved&&allowPreparation&&CottageGroundPreparation.Survey(this,out CottagePreparationPlan plan2)=="") prepare=true; else return "The entrance needs a level approach."; }
   foreach(Collider c in Physics.OverlapBox(at+Vector3.up,new Vector3(.6f,.7f,.45f),Rotation,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)) if(!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<ItemDrop>()&&!CanClear(c)) {
    if(RemovedContentMigration.IsolatedTest) Debug.Log("DYNASTIES_HOME_ENTRY_BLOCKED "+Id+" center="+Center+" sample="+at+" object="+c.name+" root="+(c.GetComponentInParent<Piece>()?.name??c.transform.root.name)+" bounds="+c.bounds);
    return "Clear the walking route in front of the door.";
   }
  }
  // Other approved, unfinished cottages reserve a 10 m radius around their centres.
  foreach(CottagePlot other in SceneIndex.Get<CottagePlot>().Where(p=>p&&p!=this&&p.Approved&&!p.Completed)) if(Vector3.Distance(Center,other.Center)<10) return "Another cottage already reserves this space.";
  return "";
  // Clearing is only possible before approval and only when preparation is allowed.
  bool CanClear(Collider c)=>!Approved&&allowPreparation&&Prepare(c);
  // The preparation survey runs at most once per call and is reused for every collider. If the
  // survey reports an issue, nothing can be cleared.
  bool Prepare(Collider c){ if(clearingPlan==null){ string issue=CottageGroundPreparation.Survey(this,out CottagePreparationPlan preparation); if(issue!="") return false; clearingPlan=preparation; } return CottageClearance.Authorized(c,clearingPlan); }
 }
 /// <summary>
 /// Each failed check throws with a message for the player. The child limit is BedCount minus the
 /// adult beds: a couple in a 3-bed cottage may bring at most one child under 18.
 /// </summary>
 internal void Approve(Person p){ DynastyPlugin g=DynastyPlugin.Instance; FamilyState f=g.Family; if(Approved) throw new InvalidOperationException("This cottage is already approved."); if(!Cottage.Requests(f).Contains(p))throw new InvalidOperationException("Choose a resident or couple still waiting for a home."); Person b=f.Married(p)?f.People.First(x=>x.Id==p.Spouse):null; if(b?.BuildingHome==true)throw new InvalidOperationException("The partner already has a construction project."); if(f.Residents.Count(r=>r.Age<18&&(r.ParentA==p.Id||r.ParentB==p.Id||(b!=null&&(r.ParentA==b.Id||r.ParentB==b.Id))))>BedCount-(b==null?1:2))throw new InvalidOperationException("This family needs more than "+BedCount+" beds; choose a larger home."); string issue=SiteIssue(allowPreparation:true); if(issue!="")throw new InvalidOperationException(issue);
  Vector3 foundation=Center; CottagePreparationPlan plan=null;
  // If the site only passes with preparation, the foundation is raised to the prepared floor plus
  // .1 m and the plan is saved with the plot.
  if(SiteIssue(false)!="" && CottageGroundPreparation.Survey(this,out var prepared)=="") { plan=prepared; foundation.y=prepared.Floor+.1f; }
  // The coordinates are written before the approved flag, so Center switches to the stored
  // foundation with valid values.
  View.ClaimOwnership(); Data.Set("cottage.x",foundation.x); Data.Set("cottage.y",foundation.y); Data.Set("cottage.z",foundation.z); if(plan!=null) CottageGroundPreparation.Save(this,plan); Data.Set("cottage.a",p.Id); Data.Set("cottage.b",b?.Id??""); Data.Set("cottage.approved",true);
  // Each partner's actor drops any expedition, social partner and prey so they are free to start
  // building.
  string designated=BackgroundTimber.Identify(Data); f.ReserveHomeProject(p,designated); if(b!=null)f.ReserveHomeProject(b,designated); foreach(Person x in new[]{p,b}.Where(x=>x!=null)) if(g.Actors.TryGetValue(x.Id,out FamilyActor actor)&&actor){ actor.CancelExpedition(); actor.SocialUntil=0; actor.SocialPartner=null; actor.Brain.Prey=null; }
  f.Remember(p.Name+(b==null?"":" and "+b.Name)+" have an approved cottage plot. Stock its construction chest; they will build during the day."); SceneIndex.Forget<CottagePlot>(); g.Persist(); Preview(); }
 /// <summary>
 /// Starter plots return every unbuilt index in stage order. Other plots return every index at or
 /// above Progress plus any lower index whose piece is missing: with Progress 5 and pieces 0,1,3,4
 /// standing, the result is 2,5,6,...
 /// </summary>
 internal int[] Remaining(){ int[] existing=Built().Select(p=>p.GetComponent<ZNetView>().GetZDO().GetInt("cottage.part",-1)).ToArray(); return Enumerable.Range(0,Parts.Length).Where(i=>Starter?!existing.Contains(i):i>=Progress||!existing.Contains(i)).OrderBy(i=>Starter?StageOrder(Parts[i].Stage):i).ToArray(); }
 /// <summary>
 /// Stages not listed here sort last.
 /// </summary>
 static int StageOrder(string stage)=>stage switch{"Foundation"=>0,"Floor"=>1,"Walls"=>2,"Wall plates"=>3,"Gables"=>4,"Roof"=>5,"Chimney"=>6,"Entrance"=>7,_=>8};
 internal string Materials=>string.Join(", ",Cottage.Cost(Remaining().Select(i=>Parts[i]),true).Select(k=>k.Value+" "+MeadowsPieces.Label(k.Key)));
 /// <summary>
 /// The actor must be one of the partners. For a couple, the actor must still be married to the
 /// other partner; the actor must also be an adult on the Home order, working, rested and fed, it
 /// must be daytime, and their home must lie within work range of the chest.
 /// </summary>
 internal bool CanBuild(FamilyActor actor){ return Accessible&&Approved&&!Paused&&!Completed&&Remaining().Length>0 && (actor.Person.Id==PartnerA||actor.Person.Id==PartnerB) && (PartnerB==""||(DynastyPlugin.Instance.Family?.Married(actor.Person)==true&&(actor.Person.Spouse==PartnerA||actor.Person.Spouse==PartnerB))) && actor.Person.Age>=18 && actor.Person.Order=="Home" && FamilyState.CanWork(actor.Person) && !EnvMan.IsNight() && !actor.Recovering && actor.Brain.CanSocialize && !FamilyState.WantsAMeal(actor.Person,DynastyPlugin.Instance.WorldDays,DynastyPlugin.Instance.DaysBetweenMeals.Value) && Vector3.Distance(Settlement.HomeFor(actor.Person),transform.position)<=DynastyPlugin.Instance.WorkRange;}
 /// <summary>
 /// Gives the first remaining part index whose prefab has a Fireplace, or -1 when none is missing.
 /// </summary>
 internal int MissingHearth=>Remaining().Where(i=>ZNetScene.instance.GetPrefab(Parts[i].Prefab)?.GetComponent<Fireplace>()).DefaultIfEmpty(-1).First();
 internal bool CanRestoreHearth(FamilyActor actor)=>HearthMaintenanceRules.CanRestore(Completed,Approved,Paused,Accessible,actor.Plugin.Family?.HomeOf(actor.Person)?.Id==Id,AutonomousHousing.HearthEligible(actor))&&MissingHearth>=0;
 internal bool RestoreHearth(FamilyActor actor)=>Build(actor,true);
 internal bool Build(FamilyActor actor)=>Build(actor,false);
 /// <summary>
 /// Places at most one part per call. The actor must stand within 2.1 m of the chest, and the
 /// cooldown must have passed.
 /// </summary>
 bool Build(FamilyActor actor,bool restoringHearth){ if(!(restoringHearth?CanRestoreHearth(actor):CanBuild(actor))||Time.time<_nextBuild||Vector3.Distance(actor.transform.position,transform.position)>2.1f)return false;
  if(restoringHearth&&!ZNetScene.instance.IsAreaReady(Center)){ Problem="Waiting for the whole household to load before checking the missing fireplace.";return false; }
  // Building needs the chest closed and owned by this client, and no ground preparation, clearing
  // or village access work may be pending.
  Container c=GetComponent<Container>(); if(c.IsInUse()||!View.IsOwner()){Problem="Close the construction chest before building.";return false;} if(CottageClearance.Pending(this)||VillageAccess.Pending(this)||CottageGroundPreparation.Pending(this)){Problem="Finish the approved ground preparation before building."; return false;}
  // Waiting for terrain to load is not counted as a failure; every other site issue counts toward
  // the automatic pause. A passing check clears the failure count.
  string issue=SiteIssue(false); if(issue!=""){ if(issue=="Wait for the terrain to load.") { Problem=issue; _nextBuild=Time.time+3; } else RecordSiteFailure(issue); return false; } ClearSiteFailures(); if((Autonomous||restoringHearth)&&!AutonomousHousing.HasTool(actor,"Hammer")){Problem="I need my own usable hammer";return false;}
  int index=restoringHearth?MissingHearth:Remaining()[0]; CottagePart part=Parts[index]; GameObject piece=ZNetScene.instance.GetPrefab(part.Prefab);
  // For autonomous builds and hearth restoration, a crafting station with the same name as the
  // piece requires must be within its build range of the part position, in a place that passes the
  // access check.
  if(Autonomous||restoringHearth){var station=piece.GetComponent<Piece>().m_craftingStation; if(station&&!SceneIndex.Get<CraftingStation>().Any(s=>s&&s.m_name==station.m_name&&Vector3.Distance(s.transform.position,Center+Rotation*part.At)<=s.m_rangeBuild&&PrivateArea.CheckAccess(s.transform.position,0,false,false))){Problem="I need a workbench within building range";return false;}}
  var hammer=Autonomous||restoringHearth?FamilyEquipment.EnsureTool(actor,i=>FamilyGear.PrefabName(i)=="Hammer"):null; if((Autonomous||restoringHearth)&&(hammer==null||hammer.m_durability<=0)){Problem="My hammer needs repair";return false;}
  Inventory inv=c.GetInventory(); var requirements=Cottage.Requirements(piece,true).Where(r=>r.m_resItem&&r.m_amount>0).ToArray();
  // Hearth restoration counts only unreserved stacks by prefab name; normal building counts by the
  // item's shared name.
  if(requirements.Any(r=>(restoringHearth?FamilyHome.UnreservedCount(inv,r.m_resItem.name):inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name))<r.m_amount)) {
   if(restoringHearth){Problem="I need permitted materials to rebuild my fireplace.";return false;}
   // If procurement adds supplies, the build is retried after 3 seconds; otherwise the player sees
   // the full remaining material list.
   if(CottageProcurement.Supply(actor,this,requirements)) { Problem="Adding my own supplies to the construction chest."; _nextBuild=Time.time+3; }
   else Problem="Needs materials in the construction chest: "+Materials+". I can gather reachable loose materials, contribute private supplies or buy nearby surplus while keeping food money.";
   return false;
  }
  View.ClaimOwnership();
  foreach(Piece.Requirement r in requirements) {
   if(!restoringHearth) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name,r.m_amount);
   else { int needed=r.m_amount; foreach(ItemDrop.ItemData reservable in inv.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==r.m_resItem.name&&!BoardJobs.Reserved(i)).ToArray()) { int taken=Math.Min(needed,reservable.m_stack); inv.RemoveItem(reservable,taken); needed-=taken; if(needed==0)break; } }
  }
  // Fireplaces are set on the ground .05 m up instead of at the part's stored height.
  Vector3 at=Center+Rotation*part.At; if(piece.GetComponent<Fireplace>()&&Ground(at,out float y))at.y=y+.05f;
  GameObject added=UnityEngine.Object.Instantiate(piece,at,Rotation*Quaternion.Euler(0,part.Yaw,0)); added.GetComponent<Piece>().SetCreator(GetComponent<Piece>().GetCreator(),default);
  // These two values are what Built, Remaining and SiteIssue use to recognise this plot's pieces.
  ZDO addedZdo=added.GetComponent<ZNetView>().GetZDO(); addedZdo.Set("dynasties.cottage.plot",Id); addedZdo.Set("cottage.part",index);
  // The new fireplace starts with no fuel. LightFundedFire adds 5 fuel one frame later, and only
  // on the client that owns the fireplace.
  Fireplace addedFireplace=added.GetComponent<Fireplace>(); if(addedFireplace!=null){ addedZdo.Set(ZDOVars.s_fuel,0f); StartCoroutine(LightFundedFire(addedFireplace)); }
  // Each placement wears the hammer by .5 durability, never below 0, and the change is saved.
  if(hammer!=null){ hammer.m_durability=Math.Max(0,hammer.m_durability-.5f); FamilyGear.Capture(actor); DynastyPlugin.Instance.Persist(); }
  // Max keeps progress from dropping when a missing lower part is rebuilt: rebuilding index 2 at
  // Progress 6 leaves it at 6.
  Data.Set("cottage.progress",Math.Max(Progress,index+1)); SceneIndex.Forget<Piece>(); if(Starter)Data.Set("cottage.count",Built().Length); _nextBuild=Time.time+3; Problem=""; actor.GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
  Settlement.Forget();FamilyHome.Forget(); return true; }

 private static System.Collections.IEnumerator LightFundedFire(Fireplace fire){
  yield return null;
  if(fire){ ZNetView view=fire.GetComponent<ZNetView>(); if(view!=null&&view.IsValid()&&view.IsOwner()) fire.AddFuel(5); }
 }
 /// <summary>
 /// Finds every piece tagged with this plot Id, except the chest itself.
 /// </summary>
 internal Piece[] Built()=>SceneIndex.Get<Piece>().Where(p=>p&&(p.GetComponent<ZNetView>()?.IsValid()==true&&p.GetComponent<ZNetView>().GetZDO().GetString("dynasties.cottage.plot")==Id)&&p.gameObject!=gameObject).ToArray();
 /// <summary>
 /// The count of tagged pieces must equal the part count exactly; missing parts are rebuilt by
 /// Build through Remaining.
 /// </summary>
 internal void Finish(){ if(!Approved||Paused||Progress<Parts.Length||(Completed&&!Autonomous))return; FamilyState f=DynastyPlugin.Instance.Family; var pieces=Built();if(pieces.Length!=Parts.Length){Problem="Missing cottage pieces will be rebuilt from the construction chest.";return;}
  // Autonomous plots wait until every piece that needs support reports support through WearNTear's
  // non-public HaveSupport method.
  if(Autonomous&&pieces.Any(p=>{WearNTear wear=p.GetComponent<WearNTear>();return wear!=null&&wear.m_supports&&!(bool)AccessTools.Method(typeof(WearNTear),"HaveSupport").Invoke(wear,null);})){Problem="Waiting for stable native structural support";return;}
  Bed[] beds=pieces.Select(p=>p.GetComponent<Bed>()).Where(b=>b).ToArray(); Container chest=pieces.Select(p=>p.GetComponent<Container>()).FirstOrDefault(c=>c); Fireplace fire=pieces.Select(p=>p.GetComponent<Fireplace>()).FirstOrDefault(f=>f);
  if(!fire||!fire.IsBurning()){Problem="Light the fireplace with wood before the family moves in.";return;}
  // Beds claimed by a player (non-zero owner) block the move-in.
  if(beds.Any(b=>b.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner)!=0)){Problem="Unclaim the cottage beds so the family can reserve them.";return;}
  if(beds.Length!=BedCount||beds.Any(b=>!FamilyHome.CanSleep(b))){Problem="All "+BedCount+" beds need shelter and warmth. Check the roof and chimney.";return;}
  Door door=pieces.Select(p=>p.GetComponent<Door>()).FirstOrDefault(d=>d);
  // A closed door (state 0) is opened. Offline, the client first claims the door, and the animator
  // is forced to animate and is updated at once.
  if(door)
  {
   if(!DynastyPlugin.Instance.Network.Networked) door.GetComponent<ZNetView>().ClaimOwnership();
   Animator animator=door.GetComponentInChildren<Animator>(); if(animator){ animator.cullingMode=AnimatorCullingMode.AlwaysAnimate; animator.Update(0); }
   if(door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state)==0) door.Interact(Player.m_localPlayer,false,false);
  }
  // The entrance point lies 2 m in front of the front edge, raised .1 m above the ground when
  // terrain is found.
  Vector3 entrance=Center+Rotation*new Vector3(EntranceX,.2f,Front-2); if(Ground(entrance,out float doorY))entrance.y=doorY+.1f;
  if(!InspectionRoute(!WalkPoints.Any(p=>!Cottage.WalkRoute(entrance,Center+Rotation*p)))) return;
  if(!VillageAccess.Inspect(this)) { Problem="Checking the saved path from my entrance to the village"; return; }
  // Routes must stay walkable for 15 seconds without interruption before the family moves in.
  if(_walkableSince==0)_walkableSince=Time.time; if(Time.time-_walkableSince<15){ Problem="Checking cottage walking routes before moving in.";return; }
  // An existing household site with this Id is reused; otherwise a new one is built from the
  // plot's beds, chest and centre.
  HouseholdSite site=f.Homes.FirstOrDefault(h=>h.Id==Id);
  if(site==null){ site=new HouseholdSite();
   site.Id=Id;site.Starter=Starter;site.Name=Starter?"Starter home":FourBeds?"Four-bed settler home":"Timber cottage";site.X=Center.x;site.Y=Center.y;site.Z=Center.z;site.Beds=beds.Select(Settlement.Fixture).ToList();site.Chest=Settlement.Fixture(chest); }
  site.IndependentVillage=f.People.FirstOrDefault(p=>p.Id==PartnerA)?.IndependentVillage??"";
  site.Access=VillageAccess.Read(this);
  string missing=Settlement.Status(site); if(missing!=""){Problem=missing;return;}
  // Moving in is refused if the original resident or couple has died, has changed marriage, or,
  // for player plots, already has a different home.
  Person a=f.People.FirstOrDefault(p=>p.Id==PartnerA), b=f.People.FirstOrDefault(p=>p.Id==PartnerB); if(a==null||!a.Alive||(PartnerB==""?f.Married(a):b==null||!b.Alive||!f.Married(a)||a.Spouse!=b.Id) || (!Autonomous && ((f.HomeOf(a)?.Id!=null&&f.HomeOf(a)?.Id!=Id) || (b!=null&&f.HomeOf(b)?.Id!=null&&f.HomeOf(b)?.Id!=Id)))){Problem="The original resident or couple is no longer waiting for this home; keep it as a player-built home.";return;}
 // An autonomous household that is not yet living here needs board recovery ready and a
 // transaction baseline saved before it moves.
 if(Autonomous) { if(f.HomeOf(a)?.Id!=Id) { BoardTransferRecovery.RequireReady(); NativeTransactionAcknowledgements.SaveBaseline(); } }
 if(!f.Homes.Contains(site))f.Designate(site);
 // Autonomous households move, a single resident claims the home alone, and a couple claims it
 // together; any failure is reported as a shortage of beds.
 if(f.HomeOf(a)?.Id!=Id && !(Autonomous?f.MoveAutonomousHousehold(site,a):b==null?f.ClaimOwnHome(site,a):f.ClaimHome(site,a,b))) {Problem="The family needs more beds before moving in.";return;}
 // Completion clears both partners' project and site references and announces the latest history
 // entry.
 Data.Set("cottage.complete",true); a.HomeSite=null;a.HomeProject="";a.Intention="Settled into my new home"; if(b!=null){b.HomeSite=null;b.HomeProject="";b.Intention="Settled into my new home";} Problem=""; DynastyPlugin.Instance.Persist(); DynastyPlugin.Instance.Say(f.History.Last()); }
 /// <summary>
 /// Draws translucent copies of every part's meshes for 45 seconds, replacing any earlier preview.
 /// </summary>
 internal void Preview(){ HidePreview(); _previewMaterial=new Material(Shader.Find("Sprites/Default")){color=new Color(.3f,.8f,1,.22f)}; _preview=new GameObject("Cottage preview"); _previewUntil=Time.unscaledTime+45;
  foreach(CottagePart p in Parts){ GameObject source=ZNetScene.instance.GetPrefab(p.Prefab); if(!source)continue;
   WearNTear wear=source.GetComponent<WearNTear>();
   // The WearNTear "new" visual is used when present, so the preview shows the undamaged model.
   foreach(MeshFilter filter in (wear&&wear.m_new?wear.m_new:source).GetComponentsInChildren<MeshFilter>(false)) if(filter.sharedMesh&&filter.GetComponent<MeshRenderer>()){
    GameObject copy=new GameObject("Preview "+p.Prefab,typeof(MeshFilter),typeof(MeshRenderer)); copy.transform.SetParent(_preview.transform);
    // Each mesh's offset inside its prefab is turned by the part yaw, moved to the part position,
    // and then placed in the plot frame.
    copy.transform.position=Center+Rotation*(p.At+Quaternion.Euler(0,p.Yaw,0)*source.transform.InverseTransformPoint(filter.transform.position));
    copy.transform.rotation=Rotation*Quaternion.Euler(0,p.Yaw,0)*Quaternion.Inverse(source.transform.rotation)*filter.transform.rotation;
    copy.transform.localScale=filter.transform.lossyScale; copy.GetComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
    copy.GetComponent<MeshRenderer>().sharedMaterials=filter.GetComponent<MeshRenderer>().sharedMaterials.Select(_=>_previewMaterial).ToArray();
   }
  }
  DynastyPlugin.Instance.Panel=false; DynastyPlugin.Instance.Say("Cottage preview for 45 seconds. Construction chest is at the front of the cottage; approve at the notice board."); }
 internal void HidePreview(){ if(_preview)Destroy(_preview); if(_previewMaterial)Destroy(_previewMaterial); }
 private void OnDestroy()=>HidePreview();
 /// <summary>
 /// _clutterRefreshed limits the grass reset to once per instance; _problem holds the local message
 /// that Problem shows first.
 /// </summary>
 private Material _previewMaterial;private GameObject _preview;private float _previewUntil;bool _clutterRefreshed=false;private string _problem=""; }

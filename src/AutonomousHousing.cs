/*
 * Lets an adult resident who still needs a home find and reserve a site, then gather, craft and
 * place the first pieces of an autonomous cottage. Start either moves the resident into a nearby
 * empty home or tests survey candidates with Survey; a chosen site is stored on Person.HomeSite
 * and persisted. Plan and Next then choose one step at a time: craft a tool, place a seed piece,
 * light a cold hearth or fetch a material through SupplyPlan. Craft, Fetch, Bootstrap and Light
 * carry those steps out and each re-checks the plan first. Seed pieces are tagged in their ZDO
 * with the site id and a part index: 0 is the storage chest, 1 to WorkshopParts.Length are the
 * workshop parts, and one past that is an extra workbench.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    internal static class AutonomousHousing
    {
        /// <summary>
        /// Real-time throttle shared by every resident: once a survey attempt passes the per-person
        /// cooldown, Start pushes this 0.2 s ahead, so only one attempt runs in any 0.2 s window.
        /// </summary>
        private static float nextSurvey;

        /// <summary>
        /// ZDO key on each seed piece holding the owning AutonomousHomeSite.Id; SeedPieces matches
        /// on it.
        /// </summary>
        internal const string Seed = "dynasties.housing.seed";
        /// <summary>
        /// ZDO key holding the seed part index: 0 for the chest, i+1 for WorkshopParts[i],
        /// WorkshopParts.Length+1 for the extra workbench.
        /// </summary>
        internal const string SeedPart = "dynasties.housing.part";
        /// <summary>
        /// Grid offsets within 40 m, used around village hubs for ordinary searches.
        /// </summary>
        private static readonly Vector3[] NearOffsets = SurveyOffsets(40);
        /// <summary>
        /// Wider 80 m grid, used when an independent village may still relocate.
        /// </summary>
        private static readonly Vector3[] IndependentOffsets = SurveyOffsets(80);

        // A 4m grid of offsets inside the radius, nearest first.
        private static Vector3[] SurveyOffsets(int radius)
        {
            // For radius 40, span is 21 and half is 10, so each axis runs from (0-10)*4 = -40 to
            // (20-10)*4 = 40. The Where step then trims the square's corners to a circle.
            int span=radius/2+1, half=radius/4;
            return Enumerable.Range(0,span*span).Select(i=>new Vector3((i%span-half)*4f,0,(i/span-half)*4f))
                .Where(v=>v.magnitude<=radius).OrderBy(v=>v.sqrMagnitude).ToArray();
        }

        /// <summary>
        /// Null until Start stores a site; most planning methods return early on null.
        /// </summary>
        internal static AutonomousHomeSite Site(FamilyActor a)=>a.Plugin.Family.HomeReservation(a.Person);
        internal static Vector3 Center(AutonomousHomeSite s) => new Vector3(s.X,s.Y,s.Z);
        internal static Quaternion Rotation(AutonomousHomeSite s) => Quaternion.Euler(0,s.Yaw,0);
        /// <summary>
        /// Lifts the point 0.1 m above the terrain when CottagePlot finds ground; otherwise returns
        /// the point unchanged.
        /// </summary>
        internal static Vector3 Ground(Vector3 at)
        {
            if(CottagePlot.Ground(at,out float y))at.y=y+0.1f;
            return at;
        }
        /// <summary>
        /// Storage chest spot, off one corner of the footprint. The half size is 3 for a family
        /// home and 2 for a starter, so a family home gives local (6,0,-6) and a starter gives
        /// (5,0,-5), both rotated by the site yaw.
        /// </summary>
        internal static Vector3 AnchorPoint(AutonomousHomeSite s)
            =>Ground(Center(s)+Rotation(s)*new Vector3((s.FamilyHome?3:2)+3,0,(s.FamilyHome?-3:-2)-3));
        /// <summary>
        /// Workbench spot on the lot's right-hand axis: local x 8 for a family home and 7 for a
        /// starter, then grounded.
        /// </summary>
        internal static Vector3 Workshop(AutonomousHomeSite s)
            =>Ground(Center(s)+Rotation(s)*new Vector3((s.FamilyHome?3:2)+5,0,0));
        /// <summary>
        /// Scans every indexed piece and keeps those with a valid ZNetView whose Seed value equals
        /// this site's id.
        /// </summary>
        internal static Piece[] SeedPieces(AutonomousHomeSite s)
            =>SceneIndex.Get<Piece>().Where(p=>p&&p.GetComponent<ZNetView>() is ZNetView v
                && v.IsValid()&&v.GetZDO().GetString(Seed,"")==s.Id).ToArray();
        /// <summary>
        /// Gate for building work: a locally controlled adult at home with no pending arrival, no
        /// island assignment, fit to work, not recovering, able to socialize, not hungry, and only
        /// by day.
        /// </summary>
        internal static bool Eligible(FamilyActor a)
            => a&&a.LocalAuthority&&!a.Plugin.Network.Networked&&a.Person.Present&&a.Person.Age>=18&&
               a.Person.Order=="Home"&&
               !a.Person.ArrivalPending&&
               a.Person.IslandId==""&&FamilyState.CanWork(a.Person)&&
               !a.Recovering&&a.Brain.CanSocialize&&!EnvMan.IsNight()&&
               !FamilyState.WantsAMeal(a.Person,a.Plugin.WorldDays,a.Plugin.DaysBetweenMeals.Value);
        /// <summary>
        /// Same gate as Eligible without the night check, so hearths can still be lit after dark.
        /// </summary>
        internal static bool HearthEligible(FamilyActor a)
            =>a&&a.LocalAuthority&&!a.Plugin.Network.Networked&&a.Person.Present&&a.Person.Age>=18&&
                a.Person.Order=="Home"&&!a.Person.ArrivalPending&&a.Person.IslandId==""&&
                FamilyState.CanWork(a.Person)&&!a.Recovering&&a.Brain.CanSocialize&&
                !FamilyState.WantsAMeal(a.Person,a.Plugin.WorldDays,a.Plugin.DaysBetweenMeals.Value);
        /// <summary>
        /// Finds the resident's household plot, only when it is autonomous and completed, and
        /// returns its first built fireplace with no fuel, or null.
        /// </summary>
        internal static Fireplace OwnColdHearth(FamilyActor a)
        {
            HouseholdSite home=a.Plugin.Family?.HomeOf(a.Person);if(home==null)return null;
            CottagePlot p=SceneIndex.Get<CottagePlot>().FirstOrDefault(x=>x&&x.Autonomous&&x.Completed&&x.Id==home.Id);
            return p?p.Built().Select(x=>x.GetComponent<Fireplace>()).FirstOrDefault(f=>f
                &&f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0)<=0):null;
        }
        // Require a complete, supported starter whose walk points are reachable from its entrance.
        private static bool SafeColdStarter(HouseholdSite home)
        {
            // Counts as complete only when every planned part is built. Each piece with m_supports
            // is tested through WearNTear's private HaveSupport, called by reflection.
            var plot=SceneIndex.Get<CottagePlot>().FirstOrDefault(p=>p&&p.Autonomous&&p.Completed&&p.Starter&&p.Id==home.Id);
            if(!plot)return false;var built=plot.Built();
            if(built.Length!=plot.Parts.Length||built.Any(p=>{var w=p.GetComponent<WearNTear>();return w!=null&&w.m_supports&&
                !(bool)AccessTools.Method(typeof(WearNTear),"HaveSupport").Invoke(w,null);}))return false;
            // The walk check starts from a grounded point at the plot's EntranceX and Front-2 in
            // lot space and needs a walk route to every WalkPoint.
            Vector3 entry=Ground(plot.Center+plot.Rotation*new Vector3(plot.EntranceX,0,plot.Front-2));
            return plot.WalkPoints.All(p=>Cottage.WalkRoute(entry,plot.Center+plot.Rotation*p));
        }
        /// <summary>
        /// Carrying any wood means going to light the fire now; otherwise the plan becomes a search
        /// for wood.
        /// </summary>
        internal static (string Need,Component Source,Vector3? Point) WarmPlan(FamilyActor a,Fireplace fire)
            =>VillageRequestRuntime.Count(a.PersonalInventory,"Wood")>0?("HomeLight",fire,fire.transform.position)
                :SupplyPlan(a,"Wood");

        /// <summary>
        /// Looser gate used when only surveying: no night or meal check, but residents marked as
        /// Candidate are excluded.
        /// </summary>
        internal static bool CanSurvey(FamilyActor a)
            =>a&&a.LocalAuthority&&!a.Plugin.Network.Networked&&a.Person.Present&&a.Person.Age>=18
                &&a.Person.Order=="Home"&&!a.Person.ArrivalPending&&
                !a.Person.Candidate&&a.Person.IslandId==""&&FamilyState.CanWork(a.Person)
                &&!a.Recovering&&a.Brain.CanSocialize;

        /// <summary>
        /// Returns false when the resident cannot or need not survey, or has just moved into an
        /// existing home. Returns true while a survey is pending or blocked and once a site is
        /// held; WorkStatus then explains the wait.
        /// </summary>
        internal static bool Start(FamilyActor a,bool surveyOnly=false)
        {
            FamilyState f=a.Plugin.Family;Person p=a.Person;
            // surveyOnly switches to the CanSurvey gate. An active village request also blocks
            // surveying.
            if(!(surveyOnly?CanSurvey(a):Eligible(a))||!f.NeedsAutonomousHome(p)||
                VillageRequestRuntime.Active(a)!=null)return false;
            // For a couple only the spouse with the lexically smaller id surveys.
            if(f.Married(p)&&(string.CompareOrdinal(p.Id,p.Spouse)>0||
                f.Requests.Any(q=>q.State=="Accepted"&&q.Worker==p.Spouse)))return false;
            // A resident who already holds a site keeps it and does not survey again.
            if(p.HomeSite!=null)return true;
            // Per-person cooldown in played seconds, set below from this resident's place in the
            // queue.
            if(f.PlayedSeconds<p.NextHomeSurvey)
            {a.WorkStatus="Looking for safe ground near my arrival or home";return true;}
            if(Time.realtimeSinceStartup<nextSurvey)
            {a.WorkStatus="Looking for safe ground near my arrival or home";return true;}
            nextSurvey=Time.realtimeSinceStartup+0.2f;
            // Counts residents still waiting to survey, using the same rules as this resident.
            // Only one spouse of each couple is counted.
            int rank=f.Residents.Count(other=>other.Order=="Home"&&other.Age>=18&&FamilyState.CanWork(other)&&
                !other.ArrivalPending&&other.IslandId==""&&other.HomeSite==null&&!other.BuildingHome&&
                (!f.Married(other)||string.CompareOrdinal(other.Id,other.Spouse)<0)&&f.NeedsAutonomousHome(other));
            // Backoff grows with the queue: rank 6 gives 1.5 s, and rank 0 or 1 gives the 0.5 s
            // floor.
            p.NextHomeSurvey=f.PlayedSeconds+Math.Max(0.5,rank*0.25);

            // First try to move into the nearest empty, safe and reachable home.
            foreach(var own in f.Homes.Where(h=>!h.Longhouse&&!f.Occupants(h).Any()
                &&f.ExpectedChildren(h)==0&&f.CanMoveAutonomousHousehold(h,p))
                .OrderBy(h=>Vector3.Distance(Settlement.Position(h),a.transform.position)))
            {
                // A home is skipped if it is over 40 m away, has a status or a player bed, has a
                // bed that cannot be slept in (unless it passes SafeColdStarter), cannot be walked
                // to, or refuses the move.
                if(Vector3.Distance(Settlement.Position(own),a.transform.position)>40
                    ||Settlement.Status(own)!=""||Settlement.PlayerBedKey(own)!=""
                    ||(own.Beds.Any(b=>{var bd=Settlement.ResolveBed(b);return bd==null||!FamilyHome.CanSleep(bd);})
                       &&!SafeColdStarter(own))
                    ||!Cottage.WalkRoute(a.transform.position,Settlement.Position(own))
                    ||!f.MoveAutonomousHousehold(own,p))continue;
                // The move succeeded, so cached home data is dropped and saved; false tells the
                // caller no survey is needed.
                FamilyHome.Forget();a.Plugin.Persist();return false;
            }

            // The search centre is the current home's position, or else a stored home origin, or
            // else where the resident stands.
            HouseholdSite originHome=f.HomeOf(p);
            Vector3 origin=originHome!=null?Settlement.Position(originHome):p.HasHomeOrigin
                ?new Vector3(p.HomeOriginX,p.HomeOriginY,p.HomeOriginZ):a.transform.position;
            // An independent village that may still relocate searches a wider area.
            bool independentBroad=p.IndependentVillage!=""&&ResidentDepartures.CanRelocateUnbuilt(a);
            var offsets=independentBroad?IndependentOffsets:NearOffsets;
            // Post-increments the cursor so every call tests a new candidate. The mask keeps the
            // serial non-negative: when the cursor wraps to int.MinValue, the mask gives 0.
            int serial=p.HomeSurveyCursor++&int.MaxValue;Vector3 hub;
            (float x,float z,int yaw)? broad=independentBroad
                ?IndependentVillagePlanningRules.BroadCandidate(serial)
                :default((float,float,int)?);
            // Ordinary residents search around village access hubs near the origin; independent
            // residents use the origin as their single hub.
            Vector3[] hubs=p.IndependentVillage=="" ? VillageAccess.Hubs(origin) : new[]{origin};
            if(hubs.Length==0)
            {
                a.WorkStatus="Waiting for known village terrain to load";return true;
            }
            // In broad mode the serial is shifted down by 640 and floored at 0. For example,
            // serial 700 picks grid candidate 60, and any serial below 640 picks candidate 0.
            var pick=VillagePlotSearch.Candidate(independentBroad
                ?Math.Max(0,serial-640):serial,hubs.Length,offsets.Length);
            hub=hubs[pick.Hub];
            // A broad candidate is an offset from the origin with its own yaw; otherwise the grid
            // offset is added to the selected hub.
            var at=broad.HasValue?origin+new Vector3(broad.Value.x,0,broad.Value.z):hub+offsets[pick.Offset];
            int angle=broad.HasValue?broad.Value.yaw:pick.Rotation;
            // Broad mode tests up to 32 candidates in one call instead of one.
            if(p.IndependentVillage!=""&&independentBroad)
            {
                var watch=System.Diagnostics.Stopwatch.StartNew();
                for(int tick=0;tick<32;tick++)
                {
                    // On success the site is reserved through ResidentDepartures rather than by
                    // the checks further down.
                    if(ResidentDepartures.TrySurveySite(a,at,angle,origin,out var candidate,out var block,
                        out bool hadName))
                    {
                        ResidentDepartures.ReserveUnbuiltSite(a,candidate);return true;
                    }
                    // The status shows the latest reason a candidate failed. Breaking at tick 31
                    // stops the loop before it would consume a serial that is never tested.
                    a.WorkStatus=block;if(tick==31)break;
                    // Yield once this frame's survey budget is spent.
                    if(hadName&&watch.Elapsed.TotalMilliseconds>=4)break;
                    // Advances to the next candidate, mirroring the set-up before the loop.
                    serial=p.HomeSurveyCursor++&int.MaxValue;
                    broad=IndependentVillagePlanningRules.BroadCandidate(serial);
                    pick=VillagePlotSearch.Candidate(Math.Max(0,serial-640),hubs.Length,offsets.Length);
                    // When there is no broad candidate, the grid offset is taken from the origin
                    // rather than a hub.
                    at=broad.HasValue?origin+new Vector3(broad.Value.x,0,broad.Value.z)
                        :origin+offsets[pick.Offset];
                    angle=broad.HasValue?broad.Value.yaw:pick.Rotation;
                }
                // Still true when nothing fit; the advanced cursor lets the next call resume with
                // fresh candidates.
                return true;
            }
            // An independent village keeps 48 m from homes that belong to any other village.
            if(p.IndependentVillage!=""&&f.Homes.Any(h=>h.IndependentVillage!=p.IndependentVillage
                &&Vector3.Distance(Settlement.Position(h),at)<48))
            {a.WorkStatus="Keeping my new village separate from your homes";return true;}
            // Only Meadows ground where CottagePlot finds a surface qualifies.
            if(WorldGenerator.instance.GetBiome(at.x,at.z)!=Heightmap.Biome.Meadows
                ||!CottagePlot.Ground(at,out float y))
            {a.WorkStatus="Looking for reachable dry Meadows ground";return true;}
            // The found height replaces the candidate's y, 0.1 m above the ground.
            at.y=y+0.1f;
            // Spacing rules: 14 m from any other resident's reserved site centre and 12 m from any
            // existing home.
            if(f.Residents.Any(other=>other!=p&&other.HomeSite is AutonomousHomeSite os
                &&Vector3.Distance(Center(os),at)<14)||f.Homes.Any(h=>Vector3.Distance(Settlement.Position(h),at)<12))
            {a.WorkStatus="Leaving room around existing homes";return true;}

            // A family home (married, or a parent of a resident under 18) uses half size 3 instead
            // of 2, which widens the footprint, anchor and workshop offsets.
            AutonomousHomeSite s=new AutonomousHomeSite{X=at.x,Y=at.y,Z=at.z,OriginX=hub.x,
                OriginY=hub.y,OriginZ=hub.z,FamilyHome=f.Married(p)||f.Residents.Any(c=>c.Age<18
                    &&(c.ParentA==p.Id||c.ParentB==p.Id)),Partner=f.Married(p)?p.Spouse:"",Yaw=angle};
            // Looks for an existing usable station of the Hoe recipe's type within 40 m of the hub
            // that the resident can reach and access, choosing the one nearest the origin.
            var table=SceneIndex.Get<CraftingStation>().Where(c=>c&&
                c.m_name==Recipe("Hoe").m_craftingStation.m_name&&Usable(c)&&
                Vector3.Distance(c.transform.position,hub)<=40
                &&PrivateArea.CheckAccess(c.transform.position,0,false,false)
                &&Cottage.WalkRoute(a.transform.position,c.transform.position))
                .OrderBy(c=>Vector3.Distance(c.transform.position,origin)).FirstOrDefault();
            // A found table is claimed and recorded by fixture key; a set Workbench makes Survey
            // skip the workshop checks and Next skip the shelter.
            if(table)
            {table.GetComponent<ZNetView>().ClaimOwnership();s.Workbench=Settlement.Fixture(table).Key;}

            // The preparation plan is discarded here; Bootstrap surveys again when it places the
            // chest at index 0.
            string issue=Survey(s,out _);
            // The storage anchor must also be walkable, not just valid ground.
            if(issue!=""||!Cottage.WalkRoute(a.transform.position,AnchorPoint(s)))
            {
                a.WorkStatus=issue!=""?issue:"Looking for a reachable home entrance";
                return true;
            }
            // Access is assigned only after the path survey returns no issue.
            string access=VillageAccess.Survey(s,a.transform.position,out var newPath);
            if(access!=""){a.WorkStatus=access;return true;}
            s.Access=newPath;
            // Setting HomeSite ends the survey phase; later Start calls return early while it is
            // set.
            p.HomeSite=s;p.Intention="Gathering tools and materials for my "+(s.FamilyHome?"family home":"starter home");
            p.Wish=p.WishValue="";
            // A capture failure is only shown in the status; the site stays reserved and is saved
            // below.
            try{RemoteCottages.Capture(a,false);}
            catch(Exception ex){a.WorkStatus="Remote survey deferred: "+ex.Message;}
            a.Plugin.Persist();
            return true;
        }

        /// <summary>
        /// Returns "" when the site can be built, otherwise the first reason found. The plan is set
        /// only once ground preparation has been surveyed, so it stays null on earlier failures.
        /// </summary>
        internal static string Survey(AutonomousHomeSite s,out CottagePreparationPlan plan)
        {
            plan=null;
            var land=NativeLandProtection.Capture(Center(s));
            // Checks protected land over the footprint plus a 1.5 m margin: 4.5 m half-extent for
            // a family home, 3.5 m for a starter.
            string reason=land.Issue(Center(s),s.Yaw,(s.FamilyHome?3:2)+1.5f,
                (s.FamilyHome?3:2)+1.5f,0.25f);
            if(reason!="")return reason;
            reason=land.Issue(AnchorPoint(s),s.Yaw,1.2f,1.2f,0.25f);
            if(reason!="")return reason;
            // The workshop area needs its own land check only when no existing workbench was
            // assigned.
            if(s.Workbench == "")
            {
                reason=land.Issue(Workshop(s),0,2.2f,2.2f,0.25f);
                if(reason!="")return reason;
            }
            // Temporary probe object so CottagePlot's checks can run against SurveySite; the
            // finally block destroys it on every return path.
            var go=new GameObject("Dynasties housing survey");
            try
            {
                go.transform.position=AnchorPoint(s);var plot=go.AddComponent<CottagePlot>();plot.SurveySite=s;
                // The second argument is true when an access path already exists or no resident
                // yet holds this site id.
                if(VillageAccess.BlocksSite(s,s.Access!=null||
                    !DynastyPlugin.Instance.Family.People.Any(p=>p.HomeSite?.Id==s.Id)))
                    return "Leaving village access paths clear of new building plots";
                reason=AnchorIssue(s);if(reason!="")return reason;
                reason=plot.SiteIssue(true);if(reason!="")return reason;
                reason=CottageGroundPreparation.Survey(plot,out plan);if(reason!="")return reason;
                // Rejects the site if clearing it would mean removing rock or a tree that needs
                // tool tier above 0.
                if(plan.Clearance.Any(k=>{ZDO z=BackgroundTimber.Resolve(k);var t=z!=null
                    ?ZNetScene.instance.GetPrefab(z.GetPrefab()):null;return t && (t.GetComponent<MineRock>()||
                    t.GetComponent<MineRock5>()||(t.GetComponent<TreeBase>() is TreeBase b&&b.m_minToolTier>0));}))
                    return "Looking for ground clearable with starter tools";
                // With an assigned workbench no workshop ground is needed.
                if(s.Workbench!="")return "";
                Vector3 table=Workshop(s);
                // The workbench spot must stand at least 0.5 m above water level.
                if(!CottagePlot.Ground(table,out float tableY)||tableY<ZoneSystem.instance.m_waterLevel+0.5f)
                    return "The workbench needs dry ground";
                int pieceLayers=LayerMask.GetMask("piece","Default","static_solid");
                // The box spans 4.3 x 2.6 x 4.3 m, from 0.1 to 2.7 m above the table spot.
                // Characters and loose items inside it are ignored.
                if(Physics.OverlapBox(table+Vector3.up*1.4f,
                    new Vector3(2.15f,1.3f,2.15f),Quaternion.identity,pieceLayers,QueryTriggerInteraction.Ignore)
                    .Any(c=>!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<ItemDrop>()))
                    return "Looking for clear ground beside the home for a workbench";
                // Samples a 5 x 5 grid at 1 m steps around the table. Each point must be within
                // 0.45 m of the table height, uncultivated and accessible.
                for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)
                {
                    Vector3 p=table+new Vector3(dx,0,dz);
                    bool groundOk=CottagePlot.Ground(p,out float py)&&Math.Abs(py-tableY)<=0.45f
                        &&!(Heightmap.FindHeightmap(p)?.IsCultivated(p)??false) && PrivateArea.CheckAccess(p,0,false,false);
                    if(!groundOk)return "The work shelter needs flat unclaimed ground";
                }
                return "";
            }
            finally{UnityEngine.Object.DestroyImmediate(go);}
        }

        /// <summary>
        /// Returns "" when the chest spot is usable, otherwise a status message. Plan uses it to
        /// drop a site whose anchor has become blocked.
        /// </summary>
        internal static string AnchorIssue(AutonomousHomeSite s)
        {
            Vector3 p=AnchorPoint(s);Heightmap h=Heightmap.FindHeightmap(p);
            if(!h||h.IsCultivated(p)||p.y<ZoneSystem.instance.m_waterLevel+0.5f
                ||!PrivateArea.CheckAccess(p,0,false,false))
                return "Looking for dry unclaimed ground for my storage";
            // Probe box 1.8 x 1.4 x 1.8 m from 0.1 to 1.5 m above the anchor, turned to the site
            // yaw.
            if(Physics.OverlapBox(p+Vector3.up*.8f,new Vector3(.9f,.7f,.9f),Rotation(s),
                LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)
                .Any(c=>!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<ItemDrop>()))
                return "Looking for clear access to my storage";
            return "";
        }

        /// <summary>
        /// Nearest station within 30 m of the resident with the same name, at least the given level
        /// and accessible; when usable is set it must also pass Usable.
        /// </summary>
        internal static CraftingStation Station(FamilyActor a,CraftingStation required,int level,bool usable)
            =>SceneIndex.Get<CraftingStation>().Where(c=>c&&c.m_name==required.m_name&&c.GetLevel(true)>=level
                && PrivateArea.CheckAccess(c.transform.position,0,false,false)
                && Vector3.Distance(c.transform.position,a.transform.position)<=30
                && (!usable||Usable(c))).OrderBy(c=>Vector3.Distance(c.transform.position,a.transform.position)).FirstOrDefault();
        /// <summary>
        /// A station that needs a roof needs cover of at least 0.7 and a true under-roof result. A
        /// station that needs fire is read through its private m_haveFire field by reflection.
        /// </summary>
        internal static bool Usable(CraftingStation station)
        {
            if(station.m_craftRequireRoof)
            {
                Cover.GetCoverForPoint(station.m_roofCheckPoint.position,out float co,out bool underRoof,0.5f);
                if(!underRoof||co<0.7f)return false;
            }
            return !station.m_craftRequireFire||(bool)AccessTools.Field(typeof(CraftingStation),"m_haveFire").GetValue(station);
        }
        /// <summary>
        /// First enabled, craftable, single-recipe match for the item prefab; LINQ First throws
        /// when none matches.
        /// </summary>
        internal static Recipe Recipe(string prefab)=>ObjectDB.instance.m_recipes.First(r=>r.m_enabled&&!r.m_noCraftOnlyUpgrade
            &&r.m_item is ItemDrop d&&d.name==prefab&&!r.m_requireOnlyOneIngredient);
        /// <summary>
        /// Level-1 costs without upgrade-only resources.
        /// </summary>
        internal static Piece.Requirement[] ToolCosts(string prefab)
            =>Recipe(prefab).m_resources.Where(c=>c.m_resItem&&!c.m_upgraderResource&&c.GetAmount(1)>0).ToArray();
        internal static Piece.Requirement[] Costs(string prefab)
            =>ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>().m_resources.Where(c=>c.m_resItem&&c.m_amount>0).ToArray();
        /// <summary>
        /// Returns the first resource name the resident carries too little of, or "" when every
        /// requirement is met.
        /// </summary>
        internal static string Missing(FamilyActor a,IEnumerable<Piece.Requirement> costs)
            =>costs.Where(c=>c.m_resItem&&c.m_amount>VillageRequestRuntime.Count(a.PersonalInventory,c.m_resItem.name))
                .Select(c=>c.m_resItem.name).FirstOrDefault()??"";
        /// <summary>
        /// Removes by shared item name without checking counts; callers check Missing first.
        /// </summary>
        internal static void Spend(FamilyActor a,IEnumerable<Piece.Requirement> costs)
        {
            foreach(var c in costs.Where(c=>c.m_resItem&&c.m_amount>0))
                a.PersonalInventory.RemoveItem(c.m_resItem.m_itemData.m_shared.m_name,c.m_amount,-1);
            a.SavePersonal();
        }
        /// <summary>
        /// A tool counts when it is in the personal inventory or in stored gear, and is not worn
        /// out if it uses durability.
        /// </summary>
        internal static bool HasTool(FamilyActor a,string prefab)
            =>a.PersonalInventory.GetAllItems().Any(i=>FamilyGear.PrefabName(i)==prefab
                &&(!i.m_shared.m_useDurability||i.m_durability>0))
              || a.Person.Gear.Any(g=>g.Prefab==prefab
                &&FamilyGear.Build(g) is ItemDrop.ItemData d
                &&(!d.m_shared.m_useDurability||d.m_durability>0));

        /// <summary>
        /// First workshop part with no placed seed piece, or -1 when all are placed. With seed
        /// parts 1, 2 and 3 present it returns 3, so WorkshopParts[3] comes next.
        /// </summary>
        private static int NextWorkshop(AutonomousHomeSite s)
        {
            var pieces=SeedPieces(s);
            return Enumerable.Range(0,WorkshopParts.Length).Where(i=>!pieces.Any(p=>
                p.GetComponent<ZNetView>().GetZDO().GetInt(SeedPart,-1)==i+1)).DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// Returns the prefab for the next step, or "" when no tool or seed piece is needed. tool
        /// marks a craft, index is the seed part and point is where the piece goes or where to
        /// stand.
        /// </summary>
        private static string Next(FamilyActor a,CottagePlot plot,out bool tool,
            out int index,out Vector3 point)
        {
            tool=true;index=-1;point=a.transform.position;
            // A hammer and a stone-tier axe come before any placement.
            if(!HasTool(a,"Hammer"))return "Hammer";
            if(!VillageBarter.HasTool(a,"Axe",0))return "AxeStone";
            tool=false;index=0;point=AnchorPoint(Site(a));
            // With no plot yet, the first piece is the storage chest at the anchor, index 0.
            if(!plot)return "piece_chest_wood";
            // The shelter is built only when no existing workbench was assigned.
            int shelter=Site(a).Workbench==""?NextWorkshop(Site(a)):-1;
            if(shelter>=0){index=shelter+1;point=Workshop(Site(a));return WorkshopParts[shelter].Prefab;}
            string material=CottageProcurement.RequiredTool(plot);
            int tier = CottageProcurement.RequiredToolTier(plot);
            // Pickaxe needs are skipped here; other ground-preparation tools must be held at the
            // plot's required tier.
            if(material!=""&&material!="Pickaxe"&&!VillageBarter.HasTool(a,material, tier)) {
                tool = true; index = -1;
                // Hoe maps to Hoe; Axe maps to AxeStone at tier 0 or below and to AxeFlint above;
                // any other material maps to PickaxeAntler.
                return material == "Hoe" ? "Hoe" : material=="Axe" ? (tier <= 0 ? "AxeStone" : "AxeFlint"):"PickaxeAntler";
            }
            // Station checks wait until clearance and ground preparation are done and parts
            // remain.
            if(!CottageClearance.Pending(plot) && !CottageGroundPreparation.Pending(plot)
                && plot.Remaining().Length>0)
            {
                var next=plot.Parts[plot.Remaining()[0]];
                var need=ZNetScene.instance.GetPrefab(next.Prefab).GetComponent<Piece>().m_craftingStation;
                // If no matching station lies within build range of the next part, a workbench is
                // placed 2 m beyond the plot's half size at index WorkshopParts.Length+1.
                if(need&&!SceneIndex.Get<CraftingStation>().Any(c=>c&&c.m_name==need.m_name&&
                    Vector3.Distance(c.transform.position,plot.Center+plot.Rotation*next.At)<=c.m_rangeBuild
                    &&PrivateArea.CheckAccess(c.transform.position,0,false,false)))
                {index=WorkshopParts.Length+1;point=Ground(plot.Center+plot.Rotation*new Vector3(0,0,plot.HalfSize+2));return "piece_workbench";}
            }
            return"";
        }

        /// <summary>
        /// Returns the chore name, its target and a stand point; ("",null,null) means nothing to do
        /// now. Craft and Bootstrap act only on matching results.
        /// </summary>
        internal static (string Need,Component Source,Vector3? Point) Plan(FamilyActor a,CottagePlot plot)
        {
            if(Site(a)==null||!Eligible(a)||plot&&plot.Paused)return("",null,null);
            // BuildingHome without a plot means the chest exists but is not loaded, so nothing is
            // planned.
            if(a.Person.BuildingHome&&!plot){a.WorkStatus="Waiting for my saved construction storage to load";return("",null,null);}
            // Before the storage exists, choose another site if its anchor became blocked.
            if(!plot&&AnchorIssue(Site(a))!=""){a.Person.HomeSite=null;a.Person.NextHomeSurvey=0;a.Plugin.Persist();a.WorkStatus="Choosing another site with accessible storage";return("",null,null);}
            bool tool;int index;Vector3 point;
            string item=Next(a,plot,out tool,out index,out point);
            if (item != "")
            {
                // A missing cost turns the step into a supply search for that material.
                var costs=tool?ToolCosts(item):Costs(item);string mat=Missing(a,costs);
                if(mat!="") {
                    return SupplyPlan(a, mat);
                }
                // Choose the native table from each tool's own recipe.
                if (tool) {
                    Recipe recipe = Recipe(item);CraftingStation req=recipe.GetRequiredStation(1);
                    if(req){
                        // Prefers the site's assigned workbench by fixture key, at the needed
                        // level, usable and accessible; otherwise the nearest suitable station
                        // within 30 m.
                        var b=Site(a).Workbench!=""?SceneIndex.Get<CraftingStation>().FirstOrDefault(
                            c=>c&&Settlement.Key(c)==Site(a).Workbench&&c.m_name==req.m_name
                            &&c.GetLevel(true)>=recipe.GetRequiredStationLevel(1)&&Usable(c)
                            &&PrivateArea.CheckAccess(c.transform.position,0,false,false)):Station(a,req,recipe.GetRequiredStationLevel(1),true);
                        if(!b){a.WorkStatus="I need a sheltered usable workbench to craft "+item;return("",null,null);}
                        return("HomeCraft",b,b.transform.position);
                    }
                    // Recipes with no station are crafted in place, with the resident as the
                    // target.
                    return("HomeCraft",a,a.transform.position);
                }
                // Indices 2 to WorkshopParts.Length are walls, door and roof. Index 1, the
                // workbench, is excluded.
                bool shelterPart=index>1&&index<=WorkshopParts.Length;
                CraftingStation bench=shelterPart?SeedPieces(Site(a)).FirstOrDefault(
                    p=>p.GetComponent<ZNetView>().GetZDO().GetInt(SeedPart,-1)==1)?.GetComponent<CraftingStation>():null;
                // Shelter parts use the placed workbench (seed part 1) as target and stand at
                // local (-1,0,-1.3) from the workshop spot.
                return("HomeBootstrap",bench?(Component)bench:a,
                    shelterPart?Ground(Workshop(Site(a))+Rotation(Site(a))*new Vector3(-1,0,-1.3f)):point);
            }
            // A cold hearth is handled after every seed piece and before collecting more
            // materials.
            Fireplace fire=ColdHearth(plot);if(fire){if(VillageRequestRuntime.Count(a.PersonalInventory,"Wood")<=0)return SupplyPlan(a,"Wood");return("HomeLight",fire,fire.transform.position);}
            string material=plot?CottageProcurement.Needed(plot):"";if(material=="")return("",null,null);
            int have=VillageRequestRuntime.Count(a.PersonalInventory,material);
            if(have==0)return SupplyPlan(a,material);
            int stack=ZNetScene.instance.GetPrefab(material)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize??1;
            // Tops up when holding less than min(stack size, still outstanding). With stack 50, 20
            // outstanding and 10 held it looks for more; with 20 held it stops.
            if(have<Math.Min(stack,CottageProcurement.Outstanding(plot,material)))
            {var holding=a.WorkStatus;var topUp=SupplyPlan(a,material);if(topUp.Source)return topUp;a.WorkStatus=holding;}
            return("",null,null);
        }
        /// <summary>
        /// Null when there is no plot, it is completed, or parts remain; otherwise the first built
        /// unfuelled fireplace.
        /// </summary>
        internal static Fireplace ColdHearth(CottagePlot plot)
            =>!plot||plot.Completed||plot.Remaining().Length>0?null:plot.Built().Select(p=>p.GetComponent<Fireplace>())
                .FirstOrDefault(f=>f&&f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0)<=0);
        internal static bool Light(FamilyActor a,Fireplace fire)
        {
            CottagePlot plot=CottageProcurement.For(a);
            // The fire must be the build's or the household's cold hearth, and the resident within
            // 2.1 m.
            if(!HearthEligible(a)||(ColdHearth(plot)!=fire&&OwnColdHearth(a)!=fire)
                || Vector3.Distance(a.transform.position,fire.transform.position)>2.1f)return false;
            Settlement.Fixture(fire);
            return BoardTransferRecovery.Execute(a,null,fire,()=>
            {
                // Gives at most 5 wood, capped by the fuel needed and wood carried: fuel needed 3
                // with 10 wood gives 3. Returns 0 to report nothing moved.
                int give=Math.Min(5,Math.Min(FamilyHome.FuelNeeded(fire),VillageRequestRuntime.Count(a.PersonalInventory,"Wood")));if(give<1)return 0;
                a.PersonalInventory.RemoveItem(fire.m_fuelItem.m_itemData.m_shared.m_name,give,-1);
                fire.AddFuel(give);a.SavePersonal();a.Plugin.Persist();return give;})>0;
        }

        /// <summary>
        /// True while this resident still has home bootstrap work: a paused plot, a cold hearth, a
        /// next step, or a needed material not carried.
        /// </summary>
        internal static bool PendingBootstrap(FamilyActor a,CottagePlot plot)
        {
            if(Site(a)==null)return false;
            if(plot&&plot.Paused)return true;
            bool tool;int index;Vector3 point;
            if(ColdHearth(plot)||Next(a,plot,out tool,out index,out point)!="")return true;
            string need = plot ? CottageProcurement.Needed(plot) : null;
            return need!=null&&need!="" && VillageRequestRuntime.Count(a.PersonalInventory,need)==0;
        }
        // The material this resident should fetch next for its home.
        internal static string Wanted(FamilyActor a)
        {
            // Order: household hearth upkeep, own cold hearth, village material when no site,
            // build hearth, the next step's missing cost, then the plot's needed material.
            string hearth = HouseholdHearthMaintenance.MissingMaterial(a);
            if (hearth != "") return hearth;
            if(OwnColdHearth(a))return VillageRequestRuntime.Count(a.PersonalInventory,"Wood")==0?"Wood":"";
            var plot=CottageProcurement.For(a);
            if(Site(a)==null)return RemoteCottages.VillageMaterial(a);
            if(ColdHearth(plot))return VillageRequestRuntime.Count(a.PersonalInventory,"Wood")==0?"Wood":"";
            string item=Next(a,plot,out bool tool,out _,out _);
            return item==""?(plot?CottageProcurement.Needed(plot):""):Missing(a,tool?ToolCosts(item):Costs(item));
        }
        internal static bool SourceAllowed(FamilyActor a,Component source)
        {
            // houseHearth and villageHome are extra reasons a resident may take supplies besides
            // Eligible.
            bool houseHearth=HearthEligible(a)&&HouseholdHearthMaintenance.MissingMaterial(a)!="";
            bool villageHome=Site(a)==null && Eligible(a) && RemoteCottages.VillageMaterial(a) != "";
            // Items reserved by board jobs are never taken.
            if(source is ItemDrop reservedDrop&&BoardJobs.Reserved(reservedDrop.m_itemData))return false;
            // The resident must qualify by one of those reasons. A resident with no site needs a
            // hearth or village need. The source must lie within work range of the resident's home
            // and be accessible.
            if(! ((Eligible(a)||HearthEligible(a)&&OwnColdHearth(a))||houseHearth)
                || (Site(a)==null && !OwnColdHearth(a) && !houseHearth &&!villageHome
                || !source || Vector3.Distance(source.transform.position,
                    Settlement.HomeFor(a.Person)) > a.Plugin.WorkRange
                || !PrivateArea.CheckAccess(source.transform.position, 0,false,false))) return false;
            // Chests must be the resident's own and a household chest, not another household's
            // completed autonomous cottage, and listed in no other home's storage.
            if(source is Container chest)
            {
                if(!ResidentDepartures.OwnContainer(a,chest))return false;
                if(!FamilyHome.IsHouseholdChest(chest,false))return false;
                var completedCottage=chest.GetComponent<CottagePlot>();
                if(completedCottage!=null&&completedCottage.Autonomous&&completedCottage.Completed
                    &&completedCottage.PartnerA!=a.Person.Id&&completedCottage.PartnerB!=a.Person.Id
                    &&completedCottage.Id!=a.Person.HouseholdId)return false;
                var ownerHome=a.Plugin.Family.Homes.FirstOrDefault(h=>h.Storage.Any(f=>f.Key==Settlement.Key(chest)));return ownerHome==null||ownerHome.Id==a.Person.HouseholdId;
            }var z=source.GetComponent<ZNetView>();return z!=null&&z.IsValid();
        }
        // A drop must not be buried in structures, must end a path nearby and be in clear line from there.
        private static bool ReachableDrop(FamilyActor a,ItemDrop drop)
        {
            // Capsule of radius 0.25 m from 0.35 to 1.5 m above the drop detects it being buried
            // in structures.
            Vector3 at = drop.transform.position;
            int structureMask = LayerMask.GetMask("piece","Default","static_solid");
            if (Physics.OverlapCapsule(at + Vector3.up * .35f, at + Vector3.up * 1.5f, .25f,
                structureMask, QueryTriggerInteraction.Ignore).Any(c =>
                !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>()))return false;
            var path=new List<Vector3>();
            // The path must end within 1.5 m of the drop.
            if(!Pathfinding.instance.GetPath(a.transform.position,at,path,Pathfinding.AgentType.Humanoid,true,true,false)
                || path.Count==0 || Vector3.Distance(path.Last(),at)>1.5f)return false;
            // Line of sight runs from 0.8 m above the path end to 0.1 m above the drop. A hit on
            // the drop or the resident itself does not count.
            return !Physics.Linecast(path.Last()+Vector3.up*.8f,at+Vector3.up*.1f,out var clearanceHit,
                structureMask|LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore)
                || clearanceHit.transform.IsChildOf(drop.transform)
                || clearanceHit.transform.IsChildOf(a.transform);
        }

        /// <summary>
        /// True only when a path ends within 0.5 m of the container's access point. A point equal
        /// to the chest's own position means no access point, so false.
        /// </summary>
        private static bool ChestReachable(FamilyActor actor,Container chest)
        {
            Vector3 target = FamilyHome.ContainerPoint(chest,actor.transform.position);
            if (target == chest.transform.position) return false;
            var path=new List<Vector3>();
            return Pathfinding.instance.GetPath(actor.transform.position,target,path,Pathfinding.AgentType.Humanoid,true,true,false)
                && path.Count>0 && Vector3.Distance(path[path.Count-1],target)<=.5f;
        }

        // Loose drops first, then household chests, wild pickables and finally timber.
        internal static (string Need,Component Source,Vector3? Point) SupplyPlan(FamilyActor a,string prefab)
        {
            // A drop needs room for at least one item of up to 10, and the nearest qualifying drop
            // wins.
            var drop=SceneIndex.Get<ItemDrop>().Where(d=>d && a.CanTryChore("HomePickup",d) && SourceAllowed(a,d)
                && d.m_autoPickup && d.m_itemData.m_stack>0
                && !d.IsPiece() && !d.InTar() && d.CanPickup(false)
                && FamilyGear.PrefabName(d.m_itemData)==prefab
                && Room(a,d.m_itemData,10)>0 && ReachableDrop(a,d))
                .OrderBy(d=>Vector3.Distance(a.transform.position,d.transform.position)).FirstOrDefault();
            if(drop) {
                return ("HomePickup",drop,drop.transform.position);
            }
            var chest=SceneIndex.Get<Container>()
                .Where(c=>c&&a.CanTryChore("HomeSupply",c)&&SourceAllowed(a,c)
                    && c.GetInventory().GetAllItems().Any(i=>FamilyGear.PrefabName(i)==prefab
                        &&!BoardJobs.Reserved(i)&&Room(a,i,10)>0) && ChestReachable(a,c))
                .OrderBy(c=>Vector3.Distance(a.transform.position,c.transform.position)).FirstOrDefault();
            if(chest) {
                var chestPoint = FamilyHome.ContainerPoint(chest,a.transform.position);
                return ("HomeSupply",chest,chestPoint);
            }
            var harvest=SceneIndex.Get<Pickable>()
                .Where(p=>p&&a.CanTryChore("HomeHarvest",p)&&!p.GetPicked()&&p.m_itemPrefab
                    &&p.m_itemPrefab.name==prefab&&!p.GetComponent<Piece>()
                    && SourceAllowed(a,p)&&Cottage.WalkRoute(a.transform.position,p.transform.position))
                .OrderBy(p=>Vector3.Distance(a.transform.position,p.transform.position)).FirstOrDefault();
            if(harvest)
            {
                return("HomeHarvest",harvest,harvest.transform.position);
            }
            // Timber is used only for Wood or Resin with an axe. Logs and small timber sort ahead
            // of standing trees, then by distance.
            if((prefab=="Wood"||prefab=="Resin")&&VillageBarter.HasTool(a,"Axe",0))
            {
                var timber=TimberSources()
                    .Where(t=>FamilyWoodcutting.Products(t.gameObject).Contains(prefab)
                        && TimberAllowed(a,t) && a.CanTryChore("HomeTimber",t)
                        && Cottage.WalkRoute(a.transform.position,
                            FamilyWoodcutting.WorkPoint(t,a.transform.position)))
                    .OrderBy(t=>t is TreeBase?1:0).ThenBy(t=>Vector3.Distance(a.transform.position,t.transform.position)).FirstOrDefault();
                if(timber){return("HomeTimber",timber,FamilyWoodcutting.WorkPoint(timber,a.transform.position));}
            }
            a.WorkStatus="Gathering "+prefab+" for my home - no reachable permitted supply";
            return("",null,null);
        }
        /// <summary>
        /// Only logs, standing trees or small timber that yield Wood qualify; trees flagged as
        /// planted are excluded.
        /// </summary>
        internal static bool TimberAllowed(FamilyActor a,Component timber)
        {
            if(!SourceAllowed(a,timber)||! ((timber is TreeBase||timber is TreeLog||SmallTimber(timber))
                && !timber.GetComponent<ZNetView>().GetZDO().GetBool("dynasties.tree.planted",false)
                && FamilyWoodcutting.Products(timber.gameObject).Contains("Wood")))return false;
            // The held axe must be intact and meet the source's minimum tool tier.
            int tier=timber is TreeBase b?b.m_minToolTier:(timber is TreeLog l?l.m_minToolTier:((Destructible)timber).m_minToolTier);
            var axe=FamilyWoodcutting.Axe(a);if(axe==null||axe.m_durability<=0||tier>axe.m_shared.m_toolTier)return false;
            // No building piece may lie within 25 m of a standing tree or 6 m of other timber.
            if(Physics.OverlapSphere(timber.transform.position,timber is TreeBase?25:6,
                LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore)
                .Any(c=>c.GetComponentInParent<Piece>()))return false;
            Heightmap h=Heightmap.FindHeightmap(timber.transform.position);
            // The ground must not be cultivated, and the inventory must have room for 10 wood.
            return h && !h.IsCultivated(timber.transform.position)
                && NativePropertyTransfer.Room(a.PersonalInventory,FamilyGear.Build(
                new PackItem{Prefab="Wood",Stack=10}))>=10;
        }
        /// <summary>
        /// A plain Destructible whose prefab name contains "small" (any case) and that yields Wood.
        /// </summary>
        private static bool SmallTimber(Component timber)
            =>timber is Destructible d && !d.GetComponent<Piece>() && !d
                    .GetComponent<Pickable>() && Utils.GetPrefabName(d.gameObject)
                    .IndexOf("small",StringComparison.OrdinalIgnoreCase)>=0
                && FamilyWoodcutting.Products(timber.gameObject).Contains("Wood");
        internal static IEnumerable<Component> TimberSources()
            => SceneIndex.Get<TreeLog>().Cast<Component>().Concat(SceneIndex.Get<TreeBase>())
                .Concat(SceneIndex.Get<Destructible>().Where(SmallTimber));

        /// <summary>
        /// Weight per item times the free capacity gives a count. For a stack of 10 weighing 20,
        /// one weighs 2; with 7 free, floor(7.001/2) = 3. The 0.001 keeps an exact fit from
        /// rounding down. The result is capped by limit, stack and inventory room.
        /// </summary>
        internal static int Room(FamilyActor a,ItemDrop.ItemData item,int limit)
        {
            float one=item.GetWeight(-1)/Math.Max(1,item.m_stack),remaining=a.Capacity-a.PackWeight;
            int byWeight=one<=0?limit:Math.Max(0,Mathf.FloorToInt((remaining+0.001f)/one));
            return Math.Min(limit,Math.Min(item.m_stack,Math.Min(byWeight,NativePropertyTransfer.Room(a.PersonalInventory,item))));
        }
        // One native container item per transaction, re-evaluating the cautious
        // receipt room and exact transfer result afterward.
        internal static bool Fetch(FamilyActor a,Container chest)
        {
            // The need comes from Wanted, so the chest is searched for only that one material.
            string need=Wanted(a);if(need==""||!SourceAllowed(a,chest)
                || !FamilyHome.CanReachContainer(a.transform.position,chest))return false;
            return BoardTransferRecovery.ExecuteProperty(a,chest,()=>
            {ItemDrop.ItemData item=chest.GetInventory().GetAllItems().FirstOrDefault(
                    i=>FamilyGear.PrefabName(i)==need && !BoardJobs.Reserved(i));if(item==null)return 0;
                // Moves at most 10 of the first matching unreserved stack, within weight and
                // inventory room.
                int room=Room(a,item,10);if(room<1)return 0;
                // Keep native durability, quality, variant and data.
                ItemDrop.ItemData one=item.Clone();one.m_stack=room;
                int moved=NativePropertyTransfer.Insert(a.PersonalInventory,one);
                // Only the count actually inserted is removed from the chest.
                chest.GetInventory().RemoveItem(item,moved);a.SavePersonal();a.Plugin.Persist();return moved;})>0;
        }
        /// <summary>
        /// Crafts the tool Next asks for, only when the plan is HomeCraft and the resident is
        /// within 2.1 m of its point.
        /// </summary>
        internal static bool Craft(FamilyActor a)
        {
            if(!Eligible(a)||Site(a)==null)return false;
            var plan=Plan(a,CottageProcurement.For(a));
            if(plan.Need!="HomeCraft"||!plan.Source||Vector3.Distance(a.transform.position,plan.Point.Value)>2.1f)return false;
            bool tool;int index;Vector3 point;string prefab=Next(a,CottageProcurement.For(a),out tool,out index,out point);
            if(!tool)return false;NativeTransactionAcknowledgements.RequireSaveable();
            var recipe=Recipe(prefab);
            if(Missing(a,ToolCosts(prefab))!="")return false;
            var made=FamilyGear.Build(new PackItem{Prefab=prefab,Stack=recipe.m_amount});
            // Room for the full output is checked before any cost is spent.
            if(NativePropertyTransfer.Room(a.PersonalInventory,made)<made.m_stack)
            {a.WorkStatus="I need room for my crafted tool";return false;}
            Spend(a,ToolCosts(prefab));
            // After that check a short insertion is treated as an error and throws.
            if(NativePropertyTransfer.Insert(a.PersonalInventory,made)!=made.m_stack)
                throw new InvalidOperationException("Validated tool did not fit");
            a.SavePersonal();a.Plugin.Persist();return true;
        }

        /// <summary>
        /// Returns the same stand point Plan uses, or the resident's position when there is no
        /// site.
        /// </summary>
        internal static Vector3 NextPoint(FamilyActor a)
        {
            if(Site(a)==null)return a.transform.position;
            int index;Vector3 point;bool tool;Next(a,CottageProcurement.For(a),out tool,out index,out point);
            return index>1&&index<=WorkshopParts.Length?Ground(Workshop(Site(a))
                +Rotation(Site(a))*new Vector3(-1,0,-1.3f)):point;
        }
        // Places the next seed piece in one recoverable transaction.
        internal static bool Bootstrap(FamilyActor a)
        {
            // Acts only when Plan asks for HomeBootstrap and the resident stands within 2.1 m of
            // its point.
            var s=Site(a);if(s==null||!Eligible(a))return false;
            CottagePlot plot=CottageProcurement.For(a);
            var plan=Plan(a,plot);
            int index;bool tool;Vector3 at;
            if(plan.Need!="HomeBootstrap"||Vector3.Distance(a.transform.position,plan.Point.Value)>2.1f)return false;
            string prefab=Next(a,plot,out tool,out index,out at);
            if(tool||prefab==""||Missing(a,Costs(prefab))!="")return false;
            CottagePreparationPlan clearance=null;
            // For the chest the site is surveyed again, both to recheck it and to obtain the
            // clearance plan saved in its ZDO.
            if(index==0)
            {
                string blocked=Survey(s,out clearance);if(blocked!=""){a.WorkStatus=blocked;return false;}
            }
            // Workshop parts add their own yaw and a lot-local offset, turned by the site yaw, to
            // the workshop spot.
            float yaw=s.Yaw+(index>0&&index<=WorkshopParts.Length?WorkshopParts[index-1].Yaw:0);
            Vector3 pieceAt = at+(index>0&&index<=WorkshopParts.Length?Rotation(s)*WorkshopParts[index-1].At:Vector3.zero);
            return BoardTransferRecovery.Execute(a,null,a,()=>
            {
                Spend(a,Costs(prefab));
                var go=Spawn(s,index,prefab,pieceAt,yaw);
                // The chest alone is configured as the cottage plot, recorded as HomeProject and
                // given a CottagePlot.
                if(index==0)
                {
                    var z=go.GetComponent<ZNetView>().GetZDO();Configure(z,s,a.Person.Id,clearance);
                    a.Person.HomeProject=BackgroundTimber.Identify(z);Attach(go);
                }
                a.SavePersonal();a.Plugin.Persist();return 1;})>0;
        }
        /// <summary>
        /// Spawns a native piece at the given pose, credits the local player as creator and tags it
        /// with the site id and part index.
        /// </summary>
        internal static GameObject Spawn(AutonomousHomeSite s,int index,string prefab,
            Vector3 at,float yaw)
        {
            var native=ZNetScene.instance.GetPrefab(prefab);
            var go=UnityEngine.Object.Instantiate(native,at,Quaternion.Euler(0,yaw,0));
            go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default(Splatform.PlatformUserID));
            var z=go.GetComponent<ZNetView>().GetZDO();z.Set(Seed,s.Id);z.Set(SeedPart,index);
            // Clearing SceneIndex lets the next queries, such as SeedPieces, see the new piece.
            Settlement.Fixture(go.GetComponent<Piece>());SceneIndex.Clear();return go;
        }
        /// <summary>
        /// Writes the cottage settings onto the chest's ZDO. The y value comes from the preparation
        /// floor plus 0.1 m rather than the surveyed Y.
        /// </summary>
        internal static void Configure(global::ZDO data,AutonomousHomeSite s,string owner,
            CottagePreparationPlan plan)
        {
            data.Set("dynasties.background.identity",s.Id);
            data.Set("cottage.designated",true);data.Set("cottage.autonomous",true);
            // Starter and fourBeds are opposite flags set from FamilyHome.
            data.Set("cottage.starter",!s.FamilyHome);
            data.Set("cottage.fourBeds",s.FamilyHome);data.Set("dynasties.cottage.plot",s.Id);
            // The access path is stored as JSON only when one exists.
            if(s.Access != null)data.Set("cottage.access",Newtonsoft.Json.JsonConvert.SerializeObject(s.Access));
            data.Set("cottage.x",s.X);data.Set("cottage.y",plan.Floor+0.1f);data.Set("cottage.z",s.Z);data.Set("cottage.yaw",s.Yaw);
            data.Set("cottage.a",owner);data.Set("cottage.b",s.Partner);
            data.Set("cottage.approved",true);
            data.Set("cottage.preparation",JsonConvert.SerializeObject(plan));
            BackgroundTimber.Identify(data);
        }
        /// <summary>
        /// Adds a CottagePlot only if absent, then clears the index so the plot is found.
        /// </summary>
        internal static void Attach(GameObject go)
        {
            if(!go.GetComponent<CottagePlot>())go.AddComponent<CottagePlot>();
            SceneIndex.Clear();
        }
        // The workbench and a small walled, roofed shelter around it.
        // X is Right and Z is Forward, lot-local.
        internal static readonly CottagePart[] WorkshopParts = new CottagePart[] {
            new CottagePart("piece_workbench","Tools",0,0,0,0),
            new CottagePart("woodwall","Shelter",-2,1,-1,90),
            new CottagePart("woodwall","Shelter",-2,1, 1,90),
            new CottagePart("woodwall","Shelter", 2,1,-1,270),
            new CottagePart("woodwall","Shelter", 2,1, 1,270),
            new CottagePart("woodwall","Shelter",-1,1, 2,180),
            new CottagePart("woodwall","Shelter", 1,1, 2,180),
            new CottagePart("woodwall","Shelter", 1,1,-2,0),
            new CottagePart("wood_door","Shelter",-1,1,-2,180),
            new CottagePart("wood_roof","Shelter",-1,2,-1,270)
            ,new CottagePart("wood_roof","Shelter",1,2,-1,90)
            ,new CottagePart("wood_roof","Shelter",-1,2,1,270)
            ,new CottagePart("wood_roof","Shelter",1,2,1,90)
        };
    }
}

/*
 * Simulates player-founded settlements whose whole state is stored as JSON on a sign ZDO, so they
 * keep progressing whether or not their area is loaded. Found creates the first settlement from a
 * settler's surroundings, and TryExpand with Register adds further village homes on plots that
 * SurveyExpansion records. Tick restores each settlement from its anchor into Cache, runs Step on
 * at most one settlement per call, and saves the state back. Step reads the household chest into
 * Stock, feeds residents, fuels fires and recruits newcomers, then writes Stock back. Building and
 * harvesting instantiate or destroy scene objects near the player, and create or destroy bare ZDOs
 * when the player is far away. Cache and the round-robin fields are process-wide statics that
 * Reset clears.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Diagnostics; using System.IO; using System.Text; using System.Threading.Tasks; using System.Reflection; using System.Reflection.Emit; using BepInEx; using HarmonyLib; using Newtonsoft.Json; using UnityEngine; using UnityEngine.UI; using Object = UnityEngine.Object;
namespace ZalvaTor
{
        /// <summary>Deterministic independent-island simulation using authoritative background ZDOs.</summary>
        static class IslandSettlements
        {
                /// <summary>
                /// Cooking-station prefab used to look up recipes and costs, and to check that a
                /// stored kitchen key still points at this kind of piece.
                /// </summary>
                const string KitchenPrefab="piece_cookingstation";
                /// <summary>
                /// StateKey holds the serialized settlement JSON on its anchor ZDO. PartTag stamps
                /// pieces, stations and signs with the owning settlement Id, so surveys and Kitchen
                /// can tell a settlement's own pieces from foreign ones.
                /// </summary>
                internal const string StateKey = "dynasties.island.state", PartTag = "dynasties.island.part";
                /// <summary>
                /// Loaded settlements keyed by their anchor's BackgroundTimber identity, not by
                /// settlement Id. FromLink, Anchor and Register all rely on that key.
                /// </summary>
                static readonly Dictionary<string, IslandSettlement> Cache = new Dictionary<string, IslandSettlement>();
                /// <summary>
                /// Snapshot of up to sixteen links for the current Tick round; _nextIsland indexes
                /// the next one to step.
                /// </summary>
                static IslandLink[] _pending=Array.Empty<IslandLink>();
                /// <summary>
                /// Seconds accrued toward the next round, capped at five.
                /// </summary>
                static float _elapsed;
                static int _nextIsland;
                /// <summary>
                /// Real-time start of home validation per settlement Id. The entry is dropped while
                /// the home is remote or unsheltered, so a return restarts the 20-second grace.
                /// </summary>
                static readonly Dictionary<string,float> _homeValidationStarted=new Dictionary<string,float>();
                /// <summary>
                /// Settlement Ids still inside the validation grace. While an Id is here, Step
                /// stops before stability tracking and recruitment.
                /// </summary>
                static readonly HashSet<string> _homeValidationPending=new HashSet<string>();
                /// <summary>
                /// Diagnostics: the duration of the last Tick, the number of steps on remote
                /// settlements, and the number of scene objects this class instantiated.
                /// </summary>
                internal static double LastMilliseconds;
                internal static int RemoteSteps, SceneCreations;

                /// <summary>
                /// Harmony prefix on ZNet.Save writes every cached settlement into its anchor, so
                /// the saved world carries the latest in-memory state.
                /// </summary>
                [HarmonyPatch(typeof(ZNet), "Save", new[] { typeof(bool), typeof(bool), typeof(bool) })]
                static class WorldSave
                {
                        static void Prefix()=>Flush();
                }

                /// <summary>
                /// Returns an empty string when a settlement footprint at center is usable, else a
                /// player-facing reason. With prepare, the site is judged as one still to be
                /// graded: up to 3 m of height spread is allowed, and natural trees, stumps and
                /// reachable small boulders are tolerated as future clearing work. Without prepare,
                /// the spread limit is 0.45 m and only pieces already tagged with this settlement
                /// may stand in the box.
                /// </summary>
                internal static string SiteIssue(Vector3 center,bool prepare=false)
                {
                        // Biome is read at the center only; the edges of the footprint are not
                        // checked for biome.
                        if(WorldGenerator.instance.GetBiome(center.x,center.z)!=Heightmap.Biome.Meadows) return "Choose a Meadows island for the first settlement prototype.";
                        float low=float.MaxValue,high=float.MinValue;
                        // Samples a 5 by 12 grid (x from -4 to 4 in steps of 2, z from -7 to 4 in
                        // steps of 1), 60 points covering the cottage and its entrance side. Any
                        // unloaded, wet, farmed or protected point rejects the site at once.
                        for(int x=-4;x<=4;x+=2)for(int z=-7;z<=4;z++)
                        {
                                Vector3 at=center+new Vector3(x,0,z);
                                if(!CottagePlot.Ground(at,out float h)) return "The settlement site must be on explored, loaded ground.";
                                if(h<ZoneSystem.instance.m_waterLevel+0.5f) return "Choose dry ground above the water.";
                                Heightmap hm=Heightmap.FindHeightmap(at);if(hm&&hm.IsCultivated(at)) return "The home cannot occupy cultivated farm ground.";
                                if(!PrivateArea.CheckAccess(at)) return "The site crosses protected land.";low=Math.Min(low,h);high=Math.Max(high,h);
                        }
                        // Example: heights from 10.2 to 10.9 give a spread of 0.7, which passes a
                        // prepared survey (limit 3) but fails a check on finished ground (limit
                        // 0.45).
                        if(high-low>(prepare?3f:.45f))return "This site needs excessive earthmoving; choose a gentler slope.";
                        // The box spans x ±4, z ±5 and heights from 0.1 to 5.3 above center, on
                        // the piece, default and static layers, ignoring triggers.
                        foreach(Collider c in Physics.OverlapBox(center+Vector3.up*2.7f,new Vector3(4,2.6f,5),Quaternion.identity,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore))
                        {
                                // Characters and dropped items move on their own and never block
                                // the site.
                                if(c.GetComponentInParent<Character>()||c.GetComponentInParent<ItemDrop>())continue;
                                TreeBase natural=c.GetComponentInParent<TreeBase>();
                                // Natural tier-0 trees not flagged as planted can be felled during
                                // clearing, so preparation ignores them.
                                if(prepare&&natural&&natural.m_minToolTier==0&&!(natural.GetComponent<ZNetView>()?.GetZDO()?.GetBool("dynasties.tree.planted",false)??false))continue;
                                if(prepare&&ClearableStump(c.GetComponentInParent<Destructible>()))continue;
                                var rock=FamilyMining.Rock(c);
                                // A boulder is tolerated only if it is small, accessible and
                                // reachable from the entrance point (-2,0,-6), where clearing work
                                // stands.
                                if(!(prepare&&ClearableBoulder(rock)&&BoulderApproach(rock,center+new Vector3(-2,0,-6),out _)))
                                {
                                        ZNetView placed=c.GetComponentInParent<ZNetView>();
                                        // In prepare mode any other collider rejects the site.
                                        // Otherwise a collider passes only when its ZNetView
                                        // carries the PartTag of the settlement nearest center,
                                        // which lets finished home parts sit inside their own
                                        // footprint.
                                        if(prepare||!placed||!placed.IsValid()||placed.GetZDO().GetString(PartTag)!=ForPart(center))
	                                return "The home footprint needs clear ground and a clear entrance.";
                                }
                        }
                        // The empty string is the success value that every caller tests for.
                        return "";
                }

                /// <summary>
                /// Turns the actor's settler into the founder of a new settlement near their
                /// position. It throws InvalidOperationException with a player-facing reason when
                /// any precondition fails. On success, the settler's pack becomes the settlement
                /// stock, a sign is placed as the anchor ZDO, the link and cache entry are added,
                /// and the state is saved and persisted.
                /// </summary>
                internal static IslandSettlement Found(FamilyActor actor)
                {
                        DynastyPlugin plugin=DynastyPlugin.Instance;FamilyState f=plugin.Family;Person p=actor.Person;
                        if(plugin.Network.Networked) throw new InvalidOperationException("Independent islands are single-player only.");
                        // Every listed condition must hold: local authority, no current island,
                        // adult, not a candidate or pending arrival, unmarried, no household, not
                        // in the player's household, not resident elsewhere, recovered, and able
                        // to socialize.
                        if(!actor.LocalAuthority||p.IslandId!=""||p.Age<18||p.Candidate||p.ArrivalPending||f.Married(p)||f.HomeOf(p)!=null||f.PlayerHouseholdMember(p)||For(p)!=null||p.RecoverySeconds>0||!actor.Brain.CanSocialize)
	                throw new InvalidOperationException("Choose a safe, adult free settler without a private household.");
                        if(f.People.Any(c=>c.Alive&&c.Age<18&&(c.ParentA==p.Id||c.ParentB==p.Id)))
	                throw new InvalidOperationException("Move parents with their dependent children through family housing.");
                        // Sixteen is also the number of links Tick takes into each round.
                        if(f.Islands.Count>=16)throw new InvalidOperationException("The prototype supports sixteen independent settlements.");
                        Vector3 origin=actor.transform.position;Vector3? chosen=null;
                        // Candidate offsets form a 9 by 9 grid at 8 m spacing, from -32 to +32 m
                        // on each axis, tried nearest first; the first one passing every check
                        // wins.
                        foreach(Vector3 c in Enumerable.Range(0,81).Select(i=>new Vector3((i%9-4)*8,0,(i/9-4)*8)).OrderBy(v=>v.sqrMagnitude))
                        {
                                Vector3 at=origin+c;
                                // Sites within 30 m of any existing settlement are skipped.
                                if(f.Islands.Any(l=>Vector3.Distance(new Vector3(l.X,l.Y,l.Z),at)<30))continue;
                                if(!CottagePlot.Ground(at,out float h))continue;at.y=h+.1f;
                                // The settler must be able to walk from where they stand to the
                                // future entrance point (-2,0,-6).
                                if(SiteIssue(at,true)==""&&Cottage.WalkRoute(origin,at+new Vector3(-2,0,-6))){chosen=at;break;}
                        }
                        if(!chosen.HasValue)throw new InvalidOperationException("No safe Meadows site with at most three metres of height variation within 32 metres. Try another location.");
                        // The pack is saved before it is copied into Stock and cleared below.
                        actor.BeginIslandLife();actor.SavePack();Vector3 site=chosen.Value;
                        IslandSettlement s=new IslandSettlement{HomeBlueprint="Settler4",
                                Name=p.Name+"'s settlement",X=site.x,Y=site.y,Z=site.z,NextMeal=plugin.WorldDays+.25,NextFuel=plugin.WorldDays,NextArrival=plugin.WorldDays+2};
                        // Resources are remembered relative to the settler's start, so
                        // reachability uses the same walking origin as site selection.
                        s.Stock.AddRange(p.Pack);RememberResources(s,origin);
                        if(!s.Sources.Any(r=>IslandRules.Food(r.Item)))throw new InvalidOperationException("This explored area has no reachable berries or mushrooms. Choose a site with renewable food.");
                        if(!s.Sources.Any(r=>r.Item=="Wood")||!s.Sources.Any(r=>r.Item=="Stone"))throw new InvalidOperationException("This area needs reachable wood and loose stone for tools and building.");
                        // Wood counts as obtainable without an axe only when a non-tree wood
                        // source exists; otherwise the settler's worn tool must build into an axe.
                        if(!s.Sources.Any(r=>r.Item=="Wood"&&r.Kind!="Tree")&&
                                        (FamilyGear.Build(p.Worn("Tool")??new GearSlot())is not ItemDrop.ItemData u||u.m_shared.m_skillType!=Skills.SkillType.Axes))
		        throw new InvalidOperationException("Bring an axe, or choose an area with loose wood to make one.");
                        // SurveyEarthworks sets s.Y to the lowest sampled ground plus 0.1, so site
                        // is re-read from the settlement instead of using the chosen point.
                        SurveyEarthworks(s);site=Center(s);
                        // Each boulder queued for clearing needs a pickaxe already in Stock with
                        // enough tier and durability for its parts. Founding fails rather than
                        // leaving a site that cannot be cleared.
                        foreach(IslandSource boulder in s.Sources.Where(r=>r.Kind=="Rock"&&s.ClearTrees.Contains(r.Key)))
                        {
                                // A prefab with neither rock component yields int.MaxValue, which
                                // no pickaxe tier can meet.
                                GameObject prefab=ZNetScene.instance.GetPrefab(boulder.Prefab);int tier=prefab.GetComponent<MineRock5>()?.m_minToolTier??prefab.GetComponent<MineRock>()?.m_minToolTier??int.MaxValue;
                                if(ClearancePickaxe(s,tier,boulder.Parts)==null)throw new InvalidOperationException("This home site contains a stone boulder. Put a suitable usable pickaxe in the settler's work cargo before founding, or choose clear ground.");
                        }
                        // Keep the persistent marker outside the graded footprint.
                        GameObject sign=ZNetScene.instance.GetPrefab("sign");
                        if(!sign)throw new InvalidOperationException("Native settlement sign prefab is unavailable.");
                        // AnchorFooting searches spots just outside the graded footprint, so
                        // levelling does not reach the sign.
                        if(!AnchorFooting(site,out Vector3 footing))
                                throw new InvalidOperationException("Choose a site with clear dry ground for the project sign outside the leveling footprint.");
                        // SceneCreations counts every instantiation made by this class.
                        GameObject anchor=UnityEngine.Object.Instantiate(sign,footing,Quaternion.identity);SceneCreations++;
                        anchor.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default(Splatform.PlatformUserID));
                        ZDO d=anchor.GetComponent<ZNetView>().GetZDO();
                        // The anchor's identity becomes the key used by the family links, Cache
                        // and Resolve.
                        string key=BackgroundTimber.Identify(d);
                        f.Islands.Add(new IslandLink{Key=key,Name=s.Name,VillageId=IslandRules.Village(s),X=s.X,Y=s.Y,Z=s.Z});
                        // Clearing both the saved pack and the live inventory completes the move
                        // of goods into Stock, so items are not held twice.
                        Cache[key]=s;p.Pack.Clear();actor.Pack.GetInventory().RemoveAll();
                        p.IslandId=s.Id;p.Works=true;p.Order="Home";p.IndependentWork=false;p.WorkChoiceSet=true;p.Intention="Establishing an independent settlement";
                        // State is written onto the anchor after the founder is added, so the
                        // first stored JSON already contains them.
                        s.People.Add(p);Save(d,s);
                        f.Remember(p.Name+" founded "+s.Name+" on an explored site. Growth depends on real food, tools, materials and spare beds.");
                        plugin.Persist();return s;
                }

                /// <summary>
                /// Records food, wood and stone sources within 70 m of the settlement center that
                /// are on accessible land and walkable from origin. Entries are keyed by ZDO
                /// identity and deduplicated, and nothing more is added once 1024 sources exist.
                /// </summary>
                internal static void RememberResources(IslandSettlement s,Vector3 origin)
                {
                        // Filter shared by the three scans; the Unity null test also drops
                        // destroyed components.
                        bool Suitable(Component c)=>c&&Vector3.Distance(c.transform.position,Center(s))<=70&&PrivateArea.CheckAccess(c.transform.position)&&Cottage.WalkRoute(origin,c.transform.position);
                        void Add(Component c,string kind,string item,int amount,float respawn=0)
                        {
                                ZNetView z=c.GetComponent<ZNetView>();if(!z||!z.IsValid())return;ZDO d=z.GetZDO();string key=BackgroundTimber.Identify(d);
                                // Duplicate keys and the 1024-entry cap make repeated surveys of
                                // the same settlement add nothing twice.
                                if(s.Sources.Any(r=>r.Key==key)||s.Sources.Count>=1024)return;
                                Vector3 p=c.transform.position;s.Sources.Add(new IslandSource{Key=key,Prefab=d.GetPrefab(),Kind=kind,Item=item,
                                                Amount=amount,X=p.x,Y=p.y,Z=p.z,RespawnMinutes=respawn});
                        }
                        // Pickables keep their respawn time, so Available can offer them again
                        // after they regrow.
                        foreach(Pickable plant in SceneIndex.Get<Pickable>().Where(Suitable)){if(!plant.m_itemPrefab)continue;string item=plant.m_itemPrefab.name;if(IslandRules.Food(item)||item=="Wood"||item=="Stone")Add(plant,"Pickable",item,plant.m_amount,plant.m_respawnTimeMinutes);}
                        foreach(ItemDrop loose in SceneIndex.Get<ItemDrop>().Where(Suitable))
                        {
                                string item=FamilyGear.PrefabName(loose.m_itemData);
                                // Only plain stacks qualify: no custom data, quality 1, and
                                // currently pickable. The stack size is recorded as the amount.
                                if(loose.m_itemData.m_customData.Count<=0&&loose.m_itemData.m_quality==1&&loose.CanPickup()&&
                                        (IslandRules.Food(item)||item=="Wood"||item=="Stone"))Add(loose,"Drop",item,loose.m_itemData.m_stack);
                        }
                        // Trees are recorded with amount 0 because their yield comes from the drop
                        // table at harvest time.
                        foreach(TreeBase tree in SceneIndex.Get<TreeBase>().Where(Suitable))
                                if(tree.m_minToolTier<=0&&!(tree.GetComponent<ZNetView>()?.GetZDO()?.GetBool("dynasties.tree.planted",false)??false)&&
                                        FamilyWoodcutting.Products(tree.gameObject).Contains("Wood"))Add(tree,"Tree","Wood",0);
                }

                /// <summary>
                /// The Settler4 blueprint selects the settler layout; any other value falls back to
                /// the default cottage parts.
                /// </summary>
                internal static CottagePart[] HomeParts(IslandSettlement s)=>s.HomeBlueprint=="Settler4"?Cottage.SettlerParts:Cottage.Parts;
                /// <summary>
                /// Returns the index of the next home part to build. A recorded part whose ZDO no
                /// longer resolves comes first, so destroyed parts are rebuilt in place; then comes
                /// the next unbuilt index; -1 means every blueprint part exists. Example: Built
                /// holds 3 keys and the second no longer resolves, so 1 is returned; with all 3
                /// present in a 3-part blueprint, the result is -1.
                /// </summary>
                internal static int BuildIndex(IslandSettlement s)
                {
                        for(int i=0;i<s.Built.Count;i++)if(BackgroundTimber.Resolve(s.Built[i])==null)return i;
                        return s.Built.Count>=HomeParts(s).Length?-1:s.Built.Count;
                }
                /// <summary>
                /// Builds the single part that BuildIndex selects, paying its cost from Stock. Near
                /// the player it instantiates the real piece; far away it creates a bare persistent
                /// ZDO with prefab, type and rotation set. Completing the last part registers the
                /// household and marks the home sheltered and validated.
                /// </summary>
                static void Build(IslandSettlement s)
                {
                        int part=BuildIndex(s);
                        if(part<0)return;
                        bool remote=Remote(s);
                        if(!remote)
                        {
                                // Local placement waits until every Level earthwork has been
                                // applied to the terrain.
                                if(s.Earthworks.Any(e=>e.Kind=="Level"&&!e.Applied)){s.Status="Waiting for prepared ground to finish materializing";return;}
                                // The non-prepare check tolerates parts already tagged with this
                                // settlement, so building can resume after earlier parts.
                                string issue=SiteIssue(Center(s));if(issue!=""){s.Status=issue;return;}
                        }
                        CottagePart p=HomeParts(s)[part];GameObject prefab=ZNetScene.instance.GetPrefab(p.Prefab);
                        if(!prefab){s.Status="Missing home prefab "+p.Prefab;return;}
                        Dictionary<string,int> cost=Cottage.Cost(new[]{p},false);
                        // Nothing is built when Pay reports a shortfall.
                        if(!IslandRules.Pay(s,cost)){s.Status="Missing construction materials";return;}
                        Vector3 at=Center(s)+p.At;ZDO d;
                        if(remote)
                        {
                                // A remote ZDO has no ZNetView to initialize it, so prefab,
                                // persistence, type and rotation are set by hand.
                                d=ZDOMan.instance.CreateNewZDO(at,prefab.name.GetStableHashCode());d.SetPrefab(prefab.name.GetStableHashCode());
                                d.Persistent=true;d.Type=prefab.GetComponent<ZNetView>().m_type;d.SetRotation(Quaternion.Euler(0,p.Yaw,0));
                        }
                        else
                        {
                                GameObject newPiece=UnityEngine.Object.Instantiate(prefab,at,Quaternion.Euler(0,p.Yaw,0));SceneCreations++;
                                newPiece.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default(Splatform.PlatformUserID));d=newPiece.GetComponent<ZNetView>().GetZDO();
                        }
                        // The settlement Id tag and the part index mark the piece as this home's
                        // own. The random fixture key is what FixtureOf later exposes as the
                        // fixture identity.
                        Own(d);d.Set(PartTag,s.Id);d.Set("cottage.part",part);
                        d.Set("creator",Player.m_localPlayer.GetPlayerID());
                        d.Set("dimensional.valheim.dynasties.home-fixture",Guid.NewGuid().ToString("N"));
                        // Fireplaces start with no fuel; the daily fuel step in Step fills them.
                        if(prefab.GetComponent<Fireplace>())d.Set(ZDOVars.s_fuel,0f);
                        // A rebuilt part overwrites its old key at the same index and a new part
                        // is appended, keeping Built aligned with the blueprint.
                        if(part<s.Built.Count)s.Built[part]=BackgroundTimber.Identify(d);else s.Built.Add(BackgroundTimber.Identify(d));
                        // Setting NextFuel to 0 makes the next Step fuel the new fire at once.
                        if(BuildIndex(s)<0){EnsureHome(s);s.Sheltered=true;s.Validated=true;s.NextFuel=0;s.Status="Home built from the tested cottage blueprint; maintaining food and fuel";}
                }

                /// <summary>
                /// Creates or refreshes the family HouseholdSite for a finished home, but only when
                /// the number of built beds equals the settlement capacity and a chest exists.
                /// Residents are assigned to the household. Those without a live actor who are not
                /// the active character are placed in a line in front of the entrance, one metre
                /// apart.
                /// </summary>
                internal static void EnsureHome(IslandSettlement s)
                {
                        var f=DynastyPlugin.Instance.Family;
                        var all=s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null).ToArray();
                        // Each bed ZDO becomes a HomeFixture built from its stored fixture key and
                        // position.
                        var fittings=all.Where(d=>ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Bed>()).Select(FixtureOf).ToList();
                        var chest=all.FirstOrDefault(d=>ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Container>());
                        if(fittings.Count!=IslandRules.Capacity(s)||chest==null)return;
                        var h=f.Homes.FirstOrDefault(x=>x.Id==s.Id);
                        if(h==null){h=new HouseholdSite{Id=s.Id,Name=s.Name,X=s.X,Y=s.Y,Z=s.Z};f.Homes.Add(h);}
                        h.Beds=fittings;h.Chest=FixtureOf(chest);
                        // Example: the resident at list index 2 is placed at (X-2, Y+0.2, Z-7).
                        foreach(Person r in s.People){r.IslandId=s.Id;r.HouseholdId=s.Id;r.HouseholdByChoice=true;if(!f.ActiveId.Equals(r.Id)&&
                                        (!DynastyPlugin.Instance.Actors.TryGetValue(r.Id,out var a)||!a))
	                {r.X=s.X-2;r.Y=s.Y+.2f;r.Z=s.Z-5-s.People.IndexOf(r);}}
                }

                /// <summary>
                /// Position is read from the ZDO, so the fixture can be described whether or not
                /// the piece is loaded.
                /// </summary>
                internal static HomeFixture FixtureOf(ZDO d)=>new HomeFixture{Key=d.GetString("dimensional.valheim.dynasties.home-fixture"),X=d.GetPosition().x,Y=d.GetPosition().y,Z=d.GetPosition().z};

                internal static bool HomeValidationPending(IslandSettlement s)=>_homeValidationPending.Contains(s.Id);
                /// <summary>
                /// Checks a loaded, sheltered home against the live scene. Every part ZDO must
                /// exist, every part must be instantiated, the bed count must equal capacity, a
                /// chest must exist, and Settlement.Status must report no issue. Missing ZDOs fail
                /// at once. The other failures are tolerated for 20 real seconds from the first
                /// check, with the settlement marked pending; after that they clear Validated.
                /// </summary>
                internal static void ValidateLoadedHome(IslandSettlement s)
                {
                        void MarkUnavailable(string issue)
                        {
                                // Example: validation started at 100 s. A failure at 112 s only
                                // sets the waiting status, while a failure at 121 s clears
                                // Validated and StableSince.
                                if(Time.realtimeSinceStartup-_homeValidationStarted[s.Id]<20)
                                {
                                        _homeValidationPending.Add(s.Id);
                                        s.Status="Waiting for native home warmth and access to settle";return;
                                }
                                _homeValidationPending.Remove(s.Id);
                                s.Validated=false;s.StableSince=-1;s.Status=issue;
                        }
                        // Remote or unsheltered homes are not inspected. Forgetting their start
                        // time means the grace period restarts when the player returns.
                        if(!s.Sheltered||Remote(s)){_homeValidationStarted.Remove(s.Id);_homeValidationPending.Remove(s.Id);return;}
                        if(!_homeValidationStarted.TryGetValue(s.Id,out float started))_homeValidationStarted[s.Id]=started=Time.realtimeSinceStartup;
                        ZDO[] homea=s.Built.Select(BackgroundTimber.Resolve).ToArray();
                        // A destroyed part unshelters the home without any grace period; Build can
                        // then replace it through BuildIndex.
                        if(homea.Any(d=>d==null)){_homeValidationPending.Remove(s.Id);s.Sheltered=s.Validated=false;s.StableSince=-1;s.Status="Home has missing or destroyed parts; growth paused";return;}
                        GameObject[] background=homea.Select(d=>ZNetScene.instance.FindInstance(d.m_uid)).ToArray();
                        // Parts that exist as ZDOs but are not yet instantiated are treated as
                        // still loading.
                        if(background.Any(p=>!p)){MarkUnavailable("Waiting for the complete native home to load; growth paused");return;}
                        Bed[] beds=background.Select(p=>p.GetComponent<Bed>()).Where(b=>b).ToArray();Container chest=background.Select(p=>p.GetComponent<Container>()).FirstOrDefault(c=>c);
                        if(beds.Length!=IslandRules.Capacity(s)||!chest){MarkUnavailable("Native home fixtures need inspection; growth paused");return;}
                        // A temporary HouseholdSite built from the live beds and chest lets the
                        // shared household check judge this house.
                        string issue=Settlement.Status(new HouseholdSite{Id=s.Id,Name=s.Name,X=s.X,Y=s.Y,Z=s.Z,Beds=beds.Select(Settlement.Fixture).ToList(),Chest=Settlement.Fixture(chest)});
                        if(issue!=""){MarkUnavailable(issue);return;}
                        // Status is only replaced on the change to validated, so later steps keep
                        // their own messages.
                        _homeValidationPending.Remove(s.Id);if(!s.Validated)s.Status="Home verified; maintaining food and fuel before inviting settlers";
                        s.Validated=true;
                }

                /// <summary>
                /// Drives the settler's behaviour while their order is Home. It opens nearby doors,
                /// sends the settler to a bed at night, idles them when no work applies, and
                /// otherwise walks them to the current source or work point. Returns false when the
                /// person has no settlement or has another order, leaving them to the caller's
                /// other planning.
                /// </summary>
                internal static bool Plan(FamilyActor actor)
                {
                        IslandSettlement s=For(actor.Person);if(s==null||actor.Person.Order!="Home")return false;
                        actor.WorkStatus=s.Status;
                        // Only parts of this home within 4 m of the actor are considered for
                        // opening.
                        foreach(ZDO d in s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null&&Vector3.Distance(d.GetPosition(),actor.transform.position)<4))
                        {
                                var loaded=ZNetScene.instance.FindInstance(d.m_uid);Door door=loaded?loaded.GetComponent<Door>():null;
                                // Doors whose stored state is 0 are opened through the private
                                // Open method, facing away from the actor.
                                if(door&&d.GetInt(ZDOVars.s_state,0)==0&&PrivateArea.CheckAccess(door.transform.position))
			        AccessTools.Method(typeof(Door),"Open").Invoke(door,new object[]{(actor.transform.position-door.transform.position).normalized});
                        }
                        if(EnvMan.IsNight()&&s.Sheltered)
                        {
	                // Slot is the actor's position among living residents, and it chooses which
	                // loaded bed they take. Example: the third living resident skips two beds and
	                // takes the third loaded bed. An actor who is not found gets slot 0 through
	                // Math.Max.
	                int slot=s.People.Where(p=>p.Alive).ToList().FindIndex(p=>p.Id==actor.Person.Id);
	                Bed bed=s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null).Select(d=>ZNetScene.instance.FindInstance(d.m_uid)).Where(go=>go)
		        .Select(go=>go.GetComponent<Bed>()).Where(b=>b).Skip(Math.Max(0,slot)).FirstOrDefault();
	                if(bed&&FamilyHome.CanSleep(bed)){actor.SetIslandBed(bed);return true;}
                        }
                        // Idle covers a paused settlement, no job, a non-worker, a minor or a
                        // recovering settler.
                        if(s.Paused||s.Job==""||!actor.Person.Works||actor.Person.Age<18||actor.Person.RecoverySeconds>0)
                        {actor.SetIslandIdle();return true;}
                        // When the chosen source is unloaded or gone, the worker still walks to
                        // its recorded position with no target transform. With no source at all,
                        // the worker falls back to WorkPoint.
                        IslandSource source=s.Sources.FirstOrDefault(r=>r.Key==s.Source);ZDO d2=source==null?null:BackgroundTimber.Resolve(source.Key);
                        var go2=d2==null?null:ZNetScene.instance.FindInstance(d2.m_uid);
                        actor.SetIslandWork(source==null?WorkPoint(s):new Vector3(source.X,source.Y,source.Z),go2?go2.transform:null);
                        return true;
                }

                /// <summary>
                /// Finds a spot for the settlement sign outside the building footprint. Eight
                /// candidates are tried in order, at z -9 and then z +7, each with x -3, -1, 1 and
                /// 3. A spot needs loaded ground at least 0.6 m above water, no farming or
                /// protection, and an empty 1 by 1.4 by 1 box above it, apart from characters and
                /// drops.
                /// </summary>
                internal static bool AnchorFooting(Vector3 center,out Vector3 footing)
                {
                        foreach(int z in new[]{-9,7})foreach(int x in new[]{-3,-1,1,3})
                        {
                                Vector3 at=center+new Vector3(x,0,z);
                                if(!CottagePlot.Ground(at,out float h)||h<ZoneSystem.instance.m_waterLevel+.6f)continue;
                                // The footing sits 0.05 m above the ground.
                                at.y=h+.05f;Heightmap hm=Heightmap.FindHeightmap(at);
                                if(!hm||hm.IsCultivated(at)||!PrivateArea.CheckAccess(at))continue;
                                if(!Physics.OverlapBox(at+Vector3.up*.75f,new Vector3(.5f,.7f,.5f),Quaternion.identity,
                                                LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)
		                .Any(c=>!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<ItemDrop>())){footing=at;return true;}
                        }
                        footing=default;return false;
                }

                /// <summary>
                /// A stump qualifies for clearing when it is a tier-0 destructible stump that is
                /// not a player piece, has a valid network view, is not flagged as planted, and
                /// lies on accessible land.
                /// </summary>
                internal static bool ClearableStump(Destructible stump)
                {
                        if(!stump||!FamilyWoodcutting.IsStump(stump)||stump.m_minToolTier>0||stump.GetComponent<Piece>())return false;
                        ZNetView z=stump.GetComponent<ZNetView>();
                        return z&&z.IsValid()&&!z.GetZDO().GetBool("dynasties.tree.planted",false)&&PrivateArea.CheckAccess(stump.transform.position);
                }

                /// <summary>
                /// Adds clearable stumps inside the home box to both the clear list and the
                /// sources, as wood. The loop stops at 128 clear entries and returns at 1024
                /// sources. Distinct keeps a stump with several colliders from being handled twice.
                /// </summary>
                internal static void SurveyStumps(IslandSettlement s)
                {
                        foreach(Destructible stump in Physics.OverlapBox(Center(s)+Vector3.up*2.7f,new Vector3(4,2.6f,5),Quaternion.identity,
                                                LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)
		        .Select(c=>c.GetComponentInParent<Destructible>()).Where(ClearableStump).Distinct())
		{
                                if(s.ClearTrees.Count>=128)break;
                                if(s.Sources.Count>=1024)return;
                                ZDO d=stump.GetComponent<ZNetView>().GetZDO();string key=BackgroundTimber.Identify(d);
                                if(!s.ClearTrees.Contains(key))s.ClearTrees.Add(key);
                                if(!s.Sources.Any(r=>r.Key==key)){Vector3 at=stump.transform.position;s.Sources.Add(new IslandSource{Key=key,Prefab=d.GetPrefab(),Kind="Stump",Item="Wood",X=at.x,Y=at.y,Z=at.z});}
                        }
                }

                /// <summary>
                /// A MineRock with an area root spreads its colliders under that root, so those are
                /// used; otherwise the rock's own child colliders are used.
                /// </summary>
                internal static Collider[] RockParts(Component rock)=>rock is MineRock mineRock&&mineRock.m_areaRoot?mineRock.m_areaRoot.GetComponentsInChildren<Collider>():rock.GetComponentsInChildren<Collider>();
                /// <summary>
                /// A boulder counts as small when it has 1 to 8 colliders and, if it is a scene
                /// object, combined bounds of no more than 6 m on any axis. Prefabs are not in a
                /// valid scene, so only their collider count is checked.
                /// </summary>
                internal static bool SmallBoulder(Component rock)
                {
                        if(!rock||!FamilyMining.Boulder(rock))return false;Collider[] colliders=RockParts(rock);
                        if(colliders.Length<1||colliders.Length>8)return false;
                        if(rock.gameObject.scene.IsValid()){Bounds b=colliders[0].bounds;foreach(Collider c in colliders)b.Encapsulate(c.bounds);if(b.size.x>6||b.size.z>6||b.size.y>6)return false;}
                        return true;
                }
                internal static bool ClearableBoulder(Component rock){if(!SmallBoulder(rock))return false;ZNetView z=rock.GetComponent<ZNetView>();return z&&z.IsValid()&&PrivateArea.CheckAccess(rock.transform.position);}
                /// <summary>
                /// Picks the rock collider nearest the entrance, asks FamilyMining for a work point
                /// on it, then moves 1 m horizontally toward the entrance. The result must have
                /// ground under it and a humanoid path from the entrance; at returns the grounded
                /// point.
                /// </summary>
                internal static bool BoulderApproach(Component rock,Vector3 entrance,out Vector3 at)
                {
                        Collider part=RockParts(rock).OrderBy(c=>c.bounds.SqrDistance(entrance)).First();
                        at=FamilyMining.WorkPoint(part,entrance);at+=Vector3.ProjectOnPlane(entrance-at,Vector3.up).normalized;
                        if(!CottagePlot.Ground(at,out float y))return false;
                        at.y=y;return Pathfinding.instance.HavePath(entrance,at,Pathfinding.AgentType.Humanoid);
                }

                /// <summary>
                /// Queues small, reachable boulders inside the home box for clearing. Each one
                /// stores its approach point as the source position and its collider count as
                /// Parts, for later section checks. Boulders with no approach are skipped here, and
                /// they go on failing SiteIssue in prepare mode.
                /// </summary>
                internal static void SurveyBoulders(IslandSettlement s)
                {
                        Vector3 entrance=Center(s)+new Vector3(-2,0,-6);
                        foreach(Component rock in Physics.OverlapBox(Center(s)+Vector3.up*2.7f,new Vector3(4,2.6f,5),Quaternion.identity,
                                        LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)
		        .Select(FamilyMining.Rock).Where(ClearableBoulder).Distinct())
		{
                                if(s.ClearTrees.Count>=128)break;
                                if(s.Sources.Count>=1024)return;
                                Collider[] parts=RockParts(rock);
                                if(!BoulderApproach(rock,entrance,out Vector3 at))continue;
                                ZDO d=rock.GetComponent<ZNetView>().GetZDO();string key=BackgroundTimber.Identify(d);
                                if(!s.ClearTrees.Contains(key))s.ClearTrees.Add(key);
                                if(!s.Sources.Any(r=>r.Key==key))s.Sources.Add(new IslandSource{Key=key,Prefab=d.GetPrefab(),Kind="Rock",Item="Stone",Parts=parts.Length,X=at.x,Y=at.y,Z=at.z});
                        }
                }

                /// <summary>
                /// Counts the boulder sections still standing from the ZDO. Returns -1 when the
                /// prefab is no longer a small boulder with the expected number of parts, or when
                /// the stored health data does not match.
                /// </summary>
                internal static int RemainingBoulder(ZDO data,GameObject prefab,int expected)
                {
                        if(!SmallBoulder(FamilyMining.Rock(prefab.transform))||RockParts(FamilyMining.Rock(prefab.transform)).Length!=expected)return -1;
                        float[] parts=new float[expected];
                        if(prefab.GetComponent<MineRock5>())
                        {
                                // MineRock5 keeps all section healths as one base64 ZPackage: a
                                // count followed by one float per section. An empty string means
                                // untouched, so every part is set to 1.
                                string encoded=data.GetString(ZDOVars.s_health,"");
                                if(encoded=="")for(int i=0;i<expected;i++)parts[i]=1;
                                else
                                {
                                        try
                                        {
                                                // Oversized, wrongly counted or malformed data
                                                // returns -1 instead of a guessed count.
                                                if(encoded.Length>256)return -1;
                                                ZPackage p=new ZPackage(Convert.FromBase64String(encoded));
                                                if(p.ReadInt()!=expected)return -1;
                                                for(int i=0;i<expected;i++)parts[i]=p.ReadSingle();
                                                // Every byte must be consumed, so trailing data also
                                                // counts as a mismatch.
                                                if(p.GetPos()!=p.Size())return -1;
                                        }
                                        catch{return -1;}
                                }
                        }
                        else if(prefab.GetComponent<MineRock>())for(int i=0;i<expected;i++)parts[i]=data.GetFloat("Health"+i,1);
                        else return -1;
                        // IslandRules turns the health array into the number of remaining parts.
                        return IslandRules.RemainingRockParts(parts,expected);
                }

                /// <summary>
                /// Returns the first Stock item that builds into a pickaxe with pickaxe damage, at
                /// least the required tier, and durability of at least five per part, with a
                /// minimum of one. Example: a three-part boulder needs durability 15, and a fully
                /// mined one still needs 1.
                /// </summary>
                static PackItem ClearancePickaxe(IslandSettlement s,int tier,int parts)=>s.Stock.FirstOrDefault(saved=>
                                FamilyGear.Build(saved) is ItemDrop.ItemData item&&item.m_shared.m_skillType==Skills.SkillType.Pickaxes&&item.GetDamage().m_pickaxe>0&&
                                item.m_shared.m_toolTier>=tier&&item.m_durability>=Math.Max(1,parts*5));

                /// <summary>
                /// Lays a road of earthwork cells from this settlement's entrance to the
                /// destination's entrance along the game's humanoid path. Cells are sampled every 2
                /// m or less, skipped inside either home footprint, and merged when within 1.2 m of
                /// each other. An unloaded or out-of-range point, or more than 40 cells, abandons
                /// the road, while a terrain hazard hands over to DetourHomeConnection.
                /// ConnectionIssue explains any empty result.
                /// </summary>
                internal static List<IslandEarthwork> SurveyHomeConnection(IslandSettlement parent,Vector3 destination)
                {
                        // Footprint test: within 4.5 m of a home center in x, and from -5 to +4.5
                        // m in z.
                        bool Footprint(Vector3 center,Vector3 o)=>Mathf.Abs(o.x-center.x)<4.5f&&o.z>center.z-5&&o.z<center.z+4.5f;
                        // Roads are only surveyed near the player; a remote settlement returns an
                        // empty list with no issue.
                        var road=new List<IslandEarthwork>();parent.ConnectionIssue="";if(Remote(parent))return road;
                        Vector3 origin=Center(parent)+new Vector3(-2,0,-6),goalWorld=destination+new Vector3(-2,0,-6);
                        if(!CottagePlot.Ground(origin,out float oh)||!CottagePlot.Ground(goalWorld,out float gh)){parent.ConnectionIssue="Home connection waits for visited terrain to load";return road;}
                        origin.y=oh;goalWorld.y=gh;var corners=new List<Vector3>();
                        if(!Pathfinding.instance.GetPath(origin,goalWorld,corners,Pathfinding.AgentType.Humanoid,true,true,false))
	                {parent.ConnectionIssue="No complete walking route between these homes yet";return road;}
                        Vector3 start=origin;
                        foreach(Vector3 corner in corners)
                        {
                                // Example: a 5 m segment gives major=3, sampled at 1/6, 1/2 and
                                // 5/6 of its length, about 0.8, 2.5 and 4.2 m from its start.
                                int major=Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(start,corner)/2));
                                for(int i=0;i<major;i++)
                                {
                                        Vector3 at=Vector3.Lerp(start,corner,(i+.5f)/major);
                                        if(Footprint(Center(parent),at)||Footprint(destination,at))continue;
                                        // Leaving the 70 m survey radius or meeting unloaded
                                        // ground abandons the whole route, not just this point.
                                        if(Vector3.Distance(Center(parent),at)>70||!CottagePlot.Ground(at,out float h)){parent.ConnectionIssue="Home connection exceeds the surveyed land boundary";return new List<IslandEarthwork>();}
                                        at.y=h;string hazard=EarthworkIssue(at,1.5f);
                                        // A hazard is not final: a grid search for a detour
                                        // replaces the direct route.
                                        if(hazard!=""){parent.ConnectionIssue="Home connection paused: "+hazard;return DetourHomeConnection(parent,destination);}
                                        if(road.All(e=>Vector3.Distance(new Vector3(e.X,e.Y,e.Z),at)>1.2f))road.Add(new IslandEarthwork{Kind="Road",X=at.x,Y=at.y,Z=at.z});
                                        if(road.Count>40){parent.ConnectionIssue="Home connection needs a shorter safe route";return new List<IslandEarthwork>();}
                                }
                                start=corner;
                        }
                        return road;
                }

                /// <summary>
                /// Searches a 2 m grid anchored at the parent entrance for a hazard-free route to
                /// the destination entrance. Each end is first moved to a safe cell within two grid
                /// steps that a walk of at most 6 m reaches from the door. A best-first search
                /// follows, with unit step cost, straight-line distance as the estimate, and at
                /// most 512 expansions. Cells are returned from start to goal only if there are at
                /// most 40 of them and each walk between neighbours stays within 5 m; otherwise the
                /// list is empty and the reason is appended to ConnectionIssue.
                /// </summary>
                static List<IslandEarthwork> DetourHomeConnection(IslandSettlement parent,Vector3 destination)
                {
                        // A first path-brush lane may obstruct the corridor from which it was derived.
                        // Search a bounded detour before accepting that the neighbour is disconnected.
                        static bool Footprint(Vector3 center,Vector3 o)=>Mathf.Abs(o.x-center.x)<4.5f&&o.z>center.z-5&&o.z<center.z+4.5f;
                        Vector3 origin=Center(parent)+new Vector3(-2,0,-6);
                        Vector3 entry=destination+new Vector3(-2,0,-6);
                        // The goal is in grid units. Example: an entry 10 m east and 4 m north of
                        // the origin gives (5, 2).
                        Vector2Int goal=new Vector2Int(Mathf.RoundToInt((entry.x-origin.x)/2),Mathf.RoundToInt((entry.z-origin.z)/2));
                        var open=new List<Vector2Int>{Vector2Int.zero};var costs=new Dictionary<Vector2Int,float>{[Vector2Int.zero]=0};
                        var parents=new Dictionary<Vector2Int,Vector2Int>();var ground=new Dictionary<Vector2Int,Vector3>();var blocked=new HashSet<Vector2Int>();var closed=new HashSet<Vector2Int>();
                        // Classifies a cell once and caches the answer. A cell is blocked inside a
                        // footprint, beyond 70 m, without ground, or when it fails the 1.5 m
                        // earthwork check; otherwise its grounded position is kept in ground.
                        bool Safe(Vector2Int key,out Vector3 at)
                        {
                                if(ground.TryGetValue(key,out at))return true;if(blocked.Contains(key)){return false;}
                                at=origin+new Vector3(key.x*2,0,key.y*2);
                                if(Footprint(Center(parent),at)||Footprint(destination,at)){blocked.Add(key);return false;}
                                if(Vector3.Distance(Center(parent),at)>70||!CottagePlot.Ground(at,out float h)){blocked.Add(key);return false;}
                                at.y=h;if(EarthworkIssue(at,1.5f)!=""){blocked.Add(key);return false;}ground[key]=at;return true;
                        }
                        // Accepts the first safe cell near the door, nearest offset first, that a
                        // walking path of at most 6 m reaches from the door point.
                        bool Nearby(Vector2Int door,out Vector2Int chosen)
                        {
                                Vector3 home=origin+new Vector3(door.x*2,0,door.y*2);CottagePlot.Ground(home,out float h);home.y=h;var path=new List<Vector3>();
                                foreach(Vector2Int offset in Enumerable.Range(0,25).Select(i=>new Vector2Int(i%5-2,i/5-2)).OrderBy(k=>k.sqrMagnitude))
                                {
                                        // Offsets with sqrMagnitude above 4, such as (2,1), are
                                        // dropped, leaving a disc of radius two cells.
                                        Vector2Int candidate=door+offset;if(offset.sqrMagnitude>4||!Safe(candidate,out Vector3 at))continue;
                                        if(Pathfinding.instance.GetPath(home,at,path,Pathfinding.AgentType.Humanoid,true,true,false)&&
                                                        path.Zip(path.Skip(1),(a,b)=>Vector3.Distance(a,b)).Sum()<=6){chosen=candidate;return true;}
                                }
                                chosen=door;return false;
                        }
                        if(!Nearby(Vector2Int.zero,out Vector2Int start)||!Nearby(goal,out goal))
	        {parent.ConnectionIssue+="; no safe path-brush approach to an entrance";return new List<IslandEarthwork>();}
                        // The search restarts from the adjusted start, whose ground position Safe
                        // has already cached.
                        open.Clear();open.Add(start);costs.Clear();costs[start]=0;
                        Vector2Int[] N={Vector2Int.left,Vector2Int.right,Vector2Int.up,Vector2Int.down};
                        // At most 512 expansions bound the cost of a failed search.
                        for(int n=0;open.Count>0&&n<512;n++)
                        {
                                // A linear scan of open picks the cell with the lowest cost plus
                                // distance to the goal.
                                Vector2Int current=open.OrderBy(k=>costs[k]+Vector2Int.Distance(k,goal)).First();open.Remove(current);closed.Add(current);
                                if(current==goal)
                                {
                                        var reversed=new List<IslandEarthwork>();
                                        while(current!=start)
                                        {
                                                // Walks the parents back from the goal; routes
                                                // longer than 40 cells are rejected.
                                                Vector3 c=ground[current];reversed.Add(new IslandEarthwork{Kind="Road",X=c.x,Y=c.y,Z=c.z});current=parents[current];
                                                if(reversed.Count>40)return new List<IslandEarthwork>();
                                        }
                                        Vector3 first=ground[start];reversed.Add(new IslandEarthwork{Kind="Road",X=first.x,Y=first.y,Z=first.z});
                                        if(reversed.Count>40)return new List<IslandEarthwork>();
                                        var ordered=new List<IslandEarthwork>();for(int i=reversed.Count-1;i>=0;i--)ordered.Add(reversed[i]);
                                        Vector3 before=ground[start];var path=new List<Vector3>();
                                        foreach(IslandEarthwork lane in ordered)
                                        {
                                                Vector3 at=new Vector3(lane.X,lane.Y,lane.Z);if(Vector3.Distance(before,at)<.1f)continue;
                                                // Each consecutive pair of cells must be joined by a
                                                // walking path no longer than 5 m, so the grid route
                                                // is confirmed as walkable.
                                                if(!Pathfinding.instance.GetPath(before,at,path,Pathfinding.AgentType.Humanoid,true,true,false)||
                                                                path.Zip(path.Skip(1),(a,b)=>Vector3.Distance(a,b)).Sum()>5)
	                        {parent.ConnectionIssue+="; detour is not walkable";return new List<IslandEarthwork>();}
                                                before=at;
                                        }
                                        parent.ConnectionIssue="";return ordered;
                                }
                                foreach(Vector2Int offset in N)
                                {
                                        // A neighbour must be unvisited, safe, and within 1.6 m of
                                        // the current cell's height.
                                        Vector2Int key=current+offset;if(closed.Contains(key)||!Safe(key,out Vector3 at)||Mathf.Abs(at.y-ground[current].y)>1.6f)continue;
                                        // The midpoint between the two cells is also checked, so a
                                        // step cannot pass over an obstacle lying between them.
                                        Vector3 point=(at+ground[current])*.5f;if(!CottagePlot.Ground(point,out float pointY))continue;point.y=pointY;
                                        if(EarthworkIssue(point,1.5f)!="")continue;
                                        float cost=costs[current]+1;
                                        // Keeps the cheaper cost and its parent, and adds the cell
                                        // back to open if it is not already there.
                                        if(!costs.TryGetValue(key,out float old)||cost<old){costs[key]=cost;parents[key]=current;if(!open.Contains(key))open.Add(key);}
                                }
                        }
                        parent.ConnectionIssue+="; bounded detour could not find a clear route";return new List<IslandEarthwork>();
                }

                /// <summary>
                /// Links a parent home to a child home with the plot's surveyed road cells. The
                /// child's anchor is recorded on the parent as a Home source at the child's
                /// entrance, and each cell is tagged with that key, so road work can wait until the
                /// destination is occupied. Nothing is added when the plot has no cells, the total
                /// would exceed 240 earthworks, either anchor is missing, or either side already
                /// links the other.
                /// </summary>
                internal static void ConnectVillageHome(IslandSettlement parent,IslandSettlement child,IslandPlot plot)
                {
                        if(plot.Connection.Count==0||parent.Earthworks.Count+plot.Connection.Count>240)return;
                        ZDO d=Anchor(child);if(d==null)return;
                        string key=BackgroundTimber.Identify(d);
                        // A plot may have been surveyed before an earlier half of this one-step network was joined.
                        ZDO pd=Anchor(parent);if(pd==null)return;
                        string ownKey=BackgroundTimber.Identify(pd);
                        if(parent.Sources.Any(r=>r.Kind=="Home"&&r.Key==key)||child.Sources.Any(r=>r.Kind=="Home"&&r.Key==ownKey))return;
                        parent.Sources.Add(new IslandSource{Kind="Home",Key=key,Prefab=d.GetPrefab(),X=child.X-2,Y=child.Y,Z=child.Z-6});
                        foreach(IslandEarthwork cell in plot.Connection){cell.Source=key;parent.Earthworks.Add(cell);}
                }

                /// <summary>
                /// Every 0.05 world days, a loaded, sheltered settlement surveys a road toward one
                /// unlinked neighbour in its village that is sheltered and validated. Then each
                /// Home route is marked Ready when its destination is cached, sheltered and
                /// validated, has a living resident, and still has a resolvable anchor.
                /// </summary>
                internal static void UpdateVillageRoutes(IslandSettlement s)
                {
                        FamilyState f=DynastyPlugin.Instance.Family;
                        if(!Remote(s)&&s.Sheltered&&DynastyPlugin.Instance.WorldDays>=s.NextConnectionSurvey)
                        {
                                s.NextConnectionSurvey=DynastyPlugin.Instance.WorldDays+.05;
                                ZDO ownAnchor=Anchor(s);string ownKey=ownAnchor==null?"":BackgroundTimber.Identify(ownAnchor);
                                // The ordinal Id comparison picks one direction per pair: only the
                                // settlement with the smaller Id surveys toward the larger.
                                IslandSettlement neighbor=Cache.Values.FirstOrDefault(h=>h!=s&&IslandRules.Village(h)==IslandRules.Village(s)&&h.Sheltered&&h.Validated&&
                                                string.CompareOrdinal(s.Id,h.Id)<0&&!s.Sources.Any(r=>r.Kind=="Home"&&Anchor(h)!=null&&r.Key==BackgroundTimber.Identify(Anchor(h)))
                                                &&!h.Sources.Any(r=>r.Kind=="Home"&&r.Key==ownKey));
                                if(neighbor!=null)ConnectVillageHome(s,neighbor,new IslandPlot{Connection=SurveyHomeConnection(s,Center(neighbor))});
                        }
                        foreach(IslandSource route in s.Sources.Where(r=>r.Kind=="Home"))
                        {
                                IslandLink link=f.Islands.FirstOrDefault(l=>l.Key==route.Key);
                                IslandSettlement home=link==null?null:FromLink(link);
                                route.Ready=home!=null&&home.Sheltered&&home.Validated&&home.People.Any(p=>p.Alive)&&BackgroundTimber.Resolve(route.Key)!=null;
                        }
                }

                /// <summary>
                /// Returns the first cooking-station conversion whose raw item is in Stock, whose
                /// product counts as food, and whose cook time is above 0 and at most 600. A given
                /// input restricts the raw item. Returns null when the station prefab or a matching
                /// recipe is missing.
                /// </summary>
                internal static CookingStation.ItemConversion CookingRecipe(IslandSettlement s,string input=null)
                {
                        var station=ZNetScene.instance.GetPrefab(KitchenPrefab)?.GetComponent<CookingStation>();
                        return station?.m_conversion.FirstOrDefault(r=>r.m_from&&r.m_to&&(input==null||r.m_from.name==input)&&
                                s.Count(r.m_from.name)>0&&IslandRules.Food(r.m_to.name)&&r.m_cookTime>0&&r.m_cookTime<=600);
                }

                /// <summary>
                /// Resolves the stored kitchen key but returns null unless the object is still a
                /// cooking station tagged with this settlement's Id. A key that now names another
                /// object, or another settlement's station, is therefore not used.
                /// </summary>
                internal static ZDO Kitchen(IslandSettlement s)
                {
                        ZDO d=BackgroundTimber.Resolve(s.Kitchen);
                        return d==null||d.GetPrefab()!=KitchenPrefab.GetStableHashCode()||d.GetString(PartTag)!=s.Id?null:d;
                }
                internal static Vector3 KitchenPoint(IslandSettlement s)=>Center(s)+new Vector3(.75f,0,-.75f);
                /// <summary>
                /// A settlement can cook when its home is sheltered and validated, its loaded
                /// kitchen station (if there is one) reports a lit fire on accessible land, and at
                /// least one built fireplace burns. Loaded fireplaces are asked directly; unloaded
                /// or remote ones count when their ZDO fuel is above zero.
                /// </summary>
                internal static bool CookingFire(IslandSettlement s)
                {
                        if(!s.Sheltered||!s.Validated)return false;
                        bool remote=Remote(s);ZDO cd=Kitchen(s);
                        GameObject station=remote||cd==null?null:ZNetScene.instance.FindInstance(cd.m_uid);
                        if(station)
                        {
                                CookingStation local=station.GetComponent<CookingStation>();
                                if(local!=null&&(!(bool)AccessTools.Method(typeof(CookingStation),"IsFireLit").Invoke(local,Array.Empty<object>())||
                                                !PrivateArea.CheckAccess(local.transform.position)))return false;
                        }
                        foreach(ZDO d in s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null&&ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Fireplace>()))
                        {
                                GameObject go=remote?null:ZNetScene.instance.FindInstance(d.m_uid);
                                Fireplace active=go?go.GetComponent<Fireplace>():null;
                                if(active?active.IsBurning():d.GetFloat(ZDOVars.s_fuel)>0)return true;
                        }
                        return false;
                }
                /// <summary>
                /// The station is free when every slot key in its ZDO is empty, so existing
                /// contents are never overwritten.
                /// </summary>
                internal static bool KitchenFree(IslandSettlement s)
                {
                        ZDO d=Kitchen(s);if(d==null)return false;
                        CookingStation st=ZNetScene.instance.GetPrefab(KitchenPrefab).GetComponent<CookingStation>();
                        for(int i=0;i<st.m_slots.Length;i++)if(d.GetString("slot"+i)!="")return false;return true;
                }

                /// <summary>
                /// Cost of one cooking station, reusing the cottage cost table with a single part.
                /// </summary>
                static Dictionary<string,int> KitchenCost()=>Cottage.Cost(new[]{new CottagePart(KitchenPrefab,"Cooking",0,0,0,0)},false);

                /// <summary>
                /// Decides whether cooking is the next job, and sets Job, Source and Status when it
                /// is. Without a station, it first saves the materials plus a 4-wood firewood
                /// reserve, then makes a hammer if none is usable, then builds the station. With a
                /// station, it needs a working fire, an empty station and pantry room for the meal.
                /// On false, wanted names a material to gather or stays empty.
                /// </summary>
                static bool ChooseCooking(IslandSettlement s,out string wanted)
                {
                        wanted="";
                        CookingStation.ItemConversion recipe=CookingRecipe(s);
                        if(!s.Sheltered||!s.Validated||recipe==null)return false;
                        if(Kitchen(s)==null)
                        {
                                // Example: if the station cost 5 wood, it would only be afforded
                                // with 9 wood in Stock.
                                var missing=KitchenCost().FirstOrDefault(c=>s.Count(c.Key)<c.Value+(c.Key=="Wood"?4:0));
                                if(missing.Key!=null){wanted=missing.Key;s.Status="Saving cooking-station materials without spending the firewood reserve";return false;}
                                if(!s.Stock.Any(i=>i.Prefab=="Hammer"&&FamilyGear.Build(i) is {} h&&h.m_durability>0)){
                                        if(s.Count("Wood")>=7&&s.Count("Stone")>=2){s.Job="Hammer";s.Status="Making a shared hammer for the cooking station";return true;}
                                        wanted=s.Count("Wood")<7?"Wood":"Stone";s.Status="Cooking needs materials for a usable shared construction hammer";return false;
                                }
                                s.Job="Kitchen";s.Status="Building a cooking station for the household's available meat";return true;
                        }
                        // Setting NextFuel to 0 asks the next Step to refuel. Wood is requested
                        // when fewer than the 4 pieces one fueling takes remain.
                        if(!CookingFire(s)){wanted=s.Count("Wood")<4?"Wood":"";s.NextFuel=0;s.Status="Cooking waits for a working fueled household fire";return false;}
                        if(!KitchenFree(s)){s.Status="Cooking station is occupied; household preserves its existing contents";return false;}
                        // The trial run through CookingInventory checks for room for the result
                        // without changing Stock.
                        if(CookingInventory(s,recipe)==null){s.Status="Cooking waits for space for the cooked meal in the household pantry";return false;}
                        s.Job="Cook";s.Source=recipe.m_from.name;s.Status="Cooking "+MeadowsPieces.Label(s.Source)+" for the household";return true;
                }

                /// <summary>
                /// Places the household cooking station at its fixed offset from the center, once
                /// per settlement. It needs a verified home, a usable hammer, hazard-free ground
                /// when loaded, and the native materials. It then instantiates the station (or
                /// creates a bare ZDO when far away), costs the hammer one durability, tags the
                /// station and stores its key.
                /// </summary>
                internal static void BuildKitchen(IslandSettlement s)
                {
                        if(Kitchen(s)!=null)return;
                        if(!s.Sheltered||!s.Validated){s.Status="Cooking station waits for a verified sheltered home";return;}
                        Vector3 at=KitchenPoint(s);
                        PackItem hammer=s.Stock.FirstOrDefault(i=>i.Prefab=="Hammer"&&FamilyGear.Build(i) is {} h&&h.m_durability>0);
                        if(hammer==null){s.Status="Cooking station construction needs a usable shared hammer";return;}
                        // The ground check needs loaded terrain, so it is skipped when remote.
                        if(!Remote(s)){string hazard=EarthworkIssue(at,.5f);if(hazard!=""){s.Status="Cooking station waits: "+hazard;return;}}
                        GameObject prefab=ZNetScene.instance.GetPrefab(KitchenPrefab);
                        if(!prefab||!IslandRules.Pay(s,KitchenCost())){s.Status="Cooking station needs its actual native building materials";return;}
                        ZDO d;
                        if(Remote(s))
                        {
                                d=ZDOMan.instance.CreateNewZDO(at,KitchenPrefab.GetStableHashCode());d.SetPrefab(KitchenPrefab.GetStableHashCode());
                                d.Persistent=true;d.Type=prefab.GetComponent<ZNetView>().m_type;
                        }
                        else
                        {
                                GameObject station=UnityEngine.Object.Instantiate(prefab,at,Quaternion.identity);SceneCreations++;
                                station.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default(Splatform.PlatformUserID));d=station.GetComponent<ZNetView>().GetZDO();
                        }
                        ItemDrop.ItemData tool=FamilyGear.Build(hammer);
                        // Hammer wear is written back into the saved item.
                        tool.m_durability=Math.Max(0,tool.m_durability-1);hammer.Data=FamilyGear.SaveItem(tool);
                        Own(d);d.Set(PartTag,s.Id);d.Set("creator",Player.m_localPlayer.GetPlayerID());
                        s.Kitchen=BackgroundTimber.Identify(d);s.Status="Household cooking station is ready";
                }

                /// <summary>
                /// Cooks one raw item in memory. It rechecks the recipe for the chosen Source, the
                /// fire, an empty station and at least one raw item, then replaces Stock with the
                /// simulated pantry in which one raw item has become one cooked item.
                /// </summary>
                internal static bool CompleteCooking(IslandSettlement s)
                {
                        var station=ZNetScene.instance.GetPrefab(KitchenPrefab)?.GetComponent<CookingStation>();
                        var recipe=station?.m_conversion.FirstOrDefault(r=>r.m_from&&r.m_from.name==s.Source&&r.m_to&&IslandRules.Food(r.m_to.name)&&
                                        r.m_cookTime>0&&r.m_cookTime<=600);
                        if(recipe==null||!CookingFire(s)||!KitchenFree(s)||s.Count(s.Source)<1)
                        {s.Status="Cooking paused: check meat, station space and the household fire";return false;}
                        Inventory result=CookingInventory(s,recipe);if(result==null)return false;
                        // Stock is rebuilt from the simulated inventory; this is the step that
                        // makes the swap real.
                        s.Stock=result.GetAllItems().Select(FamilyGear.SaveCargo).ToList();
                        s.Status="Cooked a real meal from household supplies";return true;
                }

                /// <summary>
                /// Simulates the pantry in a 5 by 2 inventory of 10 slots: it loads every Stock
                /// item, removes one raw item and inserts one cooked copy. Returns null when Stock
                /// already overflows, the raw item is absent, or the meal does not fit. s.Stock
                /// itself is not changed.
                /// </summary>
                static Inventory CookingInventory(IslandSettlement s,CookingStation.ItemConversion recipe)
                {
                        Inventory work=new Inventory("Household cooking capacity",null,5,2);
                        foreach(PackItem saved in s.Stock)
                        {
                                ItemDrop.ItemData item=FamilyGear.Build(saved);
                                if(item==null||work.Insert(item)!=item.m_stack){s.Status="Household cooking needs valid pantry space";return null;}
                        }
                        ItemDrop.ItemData raw=work.GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==recipe.m_from.name);
                        if(raw==null)return null;work.RemoveItem(raw,1);
                        ItemDrop.ItemData cooked=recipe.m_to.m_itemData.Clone();
                        // The meal keeps the raw item's cheated flag and points at the product
                        // prefab as its drop prefab.
                        cooked.m_dropPrefab=recipe.m_to.gameObject;cooked.m_stack=1;cooked.m_cheated=raw.m_cheated;
                        if(work.Insert(cooked)!=1){s.Status="Cooked food needs space in the household pantry";return null;}
                        return work;
                }

                /// <summary>
                /// Returns every static field to its initial value.
                /// </summary>
                internal static void Reset(){Cache.Clear();_homeValidationStarted.Clear();_homeValidationPending.Clear();_elapsed=0;_pending=Array.Empty<IslandLink>();_nextIsland=0;LastMilliseconds=0;RemoteSteps=SceneCreations=0;}
                /// <summary>
                /// The /3 matches the limit of three homes per village that SurveyExpansion
                /// enforces.
                /// </summary>
                internal static string VillageOverview(IslandSettlement s)=>"Village homes: "+DynastyPlugin.Instance.Family.Islands.Count(l=>l.VillageId==IslandRules.Village(s))
                        +"/3 | Surveyed home sites: "+s.Plots.Count;
                internal static IslandSettlement FromLink(IslandLink link)=>Cache.TryGetValue(link.Key,out IslandSettlement s)?s:null;
                /// <summary>
                /// Returns the center of another sheltered settlement whose footprint contains at,
                /// within ±3.2 m in x, ±3.6 m in z and ±4 m in height. Casting to Vector3? makes
                /// the result null, not the zero vector, when nothing matches.
                /// </summary>
                internal static Vector3? ForeignHomeAt(IslandSettlement current,Vector3 at)=>Cache.Values.Where(s=>s!=current&&s.Sheltered)
                        .Select(Center).Where(c=>Mathf.Abs(at.x-c.x)<3.2f&&Mathf.Abs(at.z-c.z)<3.6f&&Mathf.Abs(at.y-c.y)<4)
                        .Select<Vector3,Vector3?>(c=>c).FirstOrDefault();
                /// <summary>
                /// Settlement whose People list contains this person's Id, or null.
                /// </summary>
                internal static IslandSettlement For(Person p)=>Cache.Values.FirstOrDefault(s=>s.People.Any(a=>a.Id==p.Id));
                internal static Vector3 Center(IslandSettlement s)=>new Vector3(s.X,s.Y,s.Z);
                /// <summary>
                /// A settlement counts as remote when there is no local player or the player is
                /// more than 256 m away. Remote settlements are simulated through ZDOs only.
                /// </summary>
                internal static bool Remote(IslandSettlement s)=>!Player.m_localPlayer||Vector3.Distance(Center(s),Player.m_localPlayer.transform.position)>256;
                /// <summary>
                /// Claims the ZDO for the local session before it is written.
                /// </summary>
                internal static void Own(ZDO d)=>d.SetOwner(ZDOMan.GetSessionID());
                /// <summary>
                /// Stores the whole settlement as JSON under StateKey, and refreshes the sign text
                /// with the name, status, living residents over capacity, food and wood.
                /// </summary>
                internal static void Save(ZDO anchor,IslandSettlement s)
                {
                        Own(anchor);anchor.Set(PartTag,s.Id);anchor.Set(StateKey,JsonConvert.SerializeObject(s));
                        anchor.Set("text",s.Name+"\n"+s.Status+"\nResidents: "+s.People.Count(p=>p.Alive)+"/"+IslandRules.Capacity(s)+" | Food: "+s.Food+" | Wood: "+s.Count("Wood"));
                }
                /// <summary>
                /// Writes every cached settlement whose anchor resolves. Does nothing in networked
                /// play, or before the scene, ZDO manager and family exist.
                /// </summary>
                internal static void Flush()
                {
                        if(!ZNetScene.instance||ZDOMan.instance==null||DynastyPlugin.Instance.Family==null||DynastyPlugin.Instance.Network.Networked)return;
                        foreach(IslandSettlement s in Cache.Values){ZDO d=Anchor(s);if(d!=null)Save(d,s);}
                }

                /// <summary>
                /// Round-robin driver. It accumulates real seconds, starts a new round of up to 16
                /// links every five seconds, and steps at most one link per call until the round
                /// ends. The first time a link is seen, its JSON is loaded into Cache and its
                /// residents are reconciled with the family roster. Errors are logged per
                /// settlement so that one bad state does not stop the others.
                /// </summary>
                internal static void Tick(DynastyPlugin plugin,float seconds)
                {
                        if(plugin.Network.Networked||plugin.Family==null||ZDOMan.instance==null||!ZNetScene.instance)return;
                        // Each call adds at most one second and the total is capped at 5, so a
                        // long hitch cannot queue extra rounds.
                        _elapsed=Math.Min(5,_elapsed+Math.Max(0,Math.Min(1,seconds)));
                        // A new snapshot is taken only after the previous round has passed every
                        // link.
                        if(_nextIsland>=_pending.Length)
                        {
                                // Fixed per-frame work also sets the steady-state rate when islands multiply.
                                if(_elapsed<5)return;_elapsed=0;
                                // Only the first 16 links are stepped.
                                _pending=plugin.Family.Islands.Take(16).ToArray();_nextIsland=0;
                        }
                        if(_nextIsland>=_pending.Length)return;
                        // Each step simulates five seconds, the round interval, whatever time
                        // actually passed.
                        seconds=5;
                        Stopwatch watch=Stopwatch.StartNew();
                        // The index advances even when the link is skipped below, so a missing
                        // anchor or empty state does not stall the round.
                        foreach(IslandLink link in _pending.Skip(_nextIsland++).Take(1))
                        {
	                ZDO d=BackgroundTimber.Resolve(link.Key);
	                if(d==null)continue;
                                try{
		                if(!Cache.TryGetValue(link.Key,out IslandSettlement s))
		                {
		                        string data=d.GetString(StateKey);if(data=="")continue;
		                        // The state is validated before use, and the village Id is
		                        // recomputed and copied onto the link.
		                        s=JsonConvert.DeserializeObject<IslandSettlement>(data);IslandRules.Validate(s);
                                                link.VillageId=s.VillageId=IslandRules.Village(s);
		                        Cache[link.Key]=s;
		                        foreach(Person resident in s.People.ToArray())
		                        {
		                                // The active character's live Person object replaces the
		                                // saved copy, so both lists refer to the same instance.
		                                if(resident.Id==plugin.Family.ActiveId){s.People[s.People.IndexOf(resident)]=plugin.Family.Active;continue;}
		                                if(plugin.Actors.TryGetValue(resident.Id,out FamilyActor actor)&&actor)
		                                {
		                                        // Spawned actors for these residents are despawned,
		                                        // and each family roster entry is replaced by the
		                                        // deserialized Person, making the settlement's copy
		                                        // the one in use.
		                                        actor.Despawn();plugin.Actors.Remove(resident.Id);
		                                }
		                                plugin.Family.People.RemoveAll(p=>p.Id==resident.Id);plugin.Family.People.Add(resident);
		                        }
		                }
		                if(Remote(s))RemoteSteps++;
		                Step(plugin,s,seconds,plugin.WorldDays);
                                // State is saved back to the anchor after every step.
                                Save(d,s);
                                }catch(Exception e){plugin.LoggerForIslands(e.Message);}
                        }
                        LastMilliseconds=watch.Elapsed.TotalMilliseconds;
                }

                /// <summary>
                /// Advances one settlement by one scheduled step, in a fixed order. Residents are
                /// adopted and the home is validated; the pantry is read into Stock; routes and
                /// fires are updated and any pending harvest is finished; then meals and fuel
                /// consume Stock. Every exit after that point writes Stock back to the pantry.
                /// Danger or a pending validation stops the step before stability tracking and
                /// recruitment.
                /// </summary>
                internal static void Step(DynastyPlugin plugin,IslandSettlement s,float seconds,double day)
                {
                        if(s.Paused){s.Status="Settlement paused";return;}
                        // Family residents whose household is this settlement, but who are not yet
                        // listed, are adopted.
                        foreach(Person p in plugin.Family.Residents.Where(p=>p.HouseholdId==s.Id&&!s.People.Any(r=>r.Id==p.Id)).ToArray())
                        {p.IslandId=s.Id;s.People.Add(p);}
                        // The player-controlled character and followers do not count as residents
                        // staying here.
                        Person[] alive=s.People.Where(p=>p.Alive&&p.Id!=plugin.Family.ActiveId&&p.Order!="Follow").ToArray();
                        if(alive.Length==0){s.Status="No residents staying at the settlement";s.StableSince=-1;return;}
                        ValidateLoadedHome(s);
                        ZDO pantry=Pantry(s);GameObject open=pantry==null?null:ZNetScene.instance.FindInstance(pantry.m_uid);
                        // Work stops while someone has the chest open, so the pantry is not edited
                        // underneath them.
                        if(open&&open.GetComponent<Container>() is {} busyChest&&busyChest.IsInUse()){s.Status="Household chest is open; work paused";return;}
                        ReadPantry(s);
                        UpdateVillageRoutes(s);
                        SyncUnloadedFires(s);
                        // A harvest left pending by an earlier step is completed first.
                        if(s.PendingSource!="")FinishHarvest(s);
                        if(day>=s.NextMeal)
                        {
                                // Minors eat first (sort key 0 before 1), then adults by lowest
                                // health.
                                foreach(Person p in alive.OrderBy(p=>p.Age>=18?1:0).ThenBy(p=>p.HealthFraction))
                                {
                                        // Food comes from the settlement stock first, then from a
                                        // spawned actor's personal meal, then from an allowed item
                                        // in the saved personal pack when no actor exists.
                                        plugin.Actors.TryGetValue(p.Id,out FamilyActor actor);bool hasFood=IslandRules.Eat(s,1);
                                        if(!hasFood&&actor)hasFood=actor.EatPersonalMeal();
                                        if(!hasFood&&!actor)
                                        {
                                                PackItem meal=p.Personal.FirstOrDefault(i=>FamilyGear.Build(i) is {} item&&FamilyMeals.Allowed(p,item));
                                                if(meal!=null){meal.Stack--;if(meal.Stack==0)p.Personal.Remove(meal);hasFood=true;}
                                        }
                                        // A spawned actor's real health is read first, so damage
                                        // taken in the scene carries into the meal result.
                                        if(actor)p.HealthFraction=actor.Body.GetHealthPercentage();
                                        // Example: health 0.25 with three missed meals goes to
                                        // 0.15, 0.05, then 0, and at zero the resident dies. A
                                        // meal restores 0.05, up to 1.
                                        if(hasFood)
                                        {
                                                p.LastMealDay=day;p.HealthFraction=Math.Min(1,p.HealthFraction+.05f);
                                        }
                                        else
                                        {
                                                p.HealthFraction=Math.Max(0,p.HealthFraction-.1f);p.Intention="Looking for food";
                                        }
                                        if(actor)
                                        {
                                                if(p.HealthFraction<=0)actor.Die(false);
                                                else actor.Body.SetHealth(actor.Body.GetMaxHealth()*p.HealthFraction);
                                        }
                                        else if(p.HealthFraction<=0)plugin.Family.RecordDeath(p,false);
                                }
                                s.NextMeal=day+1;
                        }
                        if(s.Sheltered&&day>=s.NextFuel)
                        {
                                // The fire costs 4 wood a day. Without it, the check retries every
                                // 0.01 world days and stability resets.
                                if(!IslandRules.Take(s,"Wood",4))
                                {
                                        s.Status="No fuel for the household fire";s.StableSince=-1;s.NextFuel=day+.01;
                                }
                                else {Fuel(s);s.NextFuel=day+1;}
                        }
                        // Any spawned resident who cannot socialize pauses work for the whole
                        // settlement.
                        if(s.People.Any(p=>plugin.Actors.TryGetValue(p.Id,out FamilyActor actor)&&actor&&!actor.Brain.CanSocialize))
                        {
                                s.Status="Settlement work paused for nearby danger";s.StableSince=-1;WritePantry(s);return;
                        }
                        if(HomeValidationPending(s))
                        {
                                WritePantry(s);return;
                        }
                        // StableSince records when the settlement last became stable; any unstable
                        // step resets it.
                        if(!IslandRules.Stable(s))s.StableSince=-1;
                        else if(s.StableSince<0)s.StableSince=day;
                        // IslandRules decides recruitment from family size and limit; a newcomer
                        // costs 10 wood and 3 food.
                        if(IslandRules.CanRecruit(s,plugin.Family.Residents.Count(),plugin.Family.PopulationLimit,day))
                        {
                                if(IslandRules.Pay(s,new Dictionary<string,int>{["Wood"]=10})&&IslandRules.Eat(s,3))
                                {
                                        int model=plugin.Family.People.Count%2;
                                        // The model alternates with the parity of the roster size,
                                        // the naming seed is the roster count times 37, and the
                                        // newcomer is placed in the entrance line according to
                                        // settlement size.
                                        Person newcomer=new Person{Name=FamilyNames.Name(model,plugin.Family.People.Select(p=>p.Name),
                                                        plugin.Family.People.Count*37),Model=model,
                                                Age=24,Works=true,Order="Home",LastMealDay=day,LastReliefDay=day,X=s.X-2,Y=s.Y+.2f,Z=s.Z-5-s.People.Count,
                                                IslandId=s.Id,HouseholdByChoice=true,HouseholdId=s.Sheltered?s.Id:"",Intention="Settling into an independent village"};
                                        // The newcomer joins both the settlement and the family
                                        // roster.
                                        s.People.Add(newcomer);plugin.Family.People.Add(newcomer);
                                        // The next arrival waits two world days, and stability
                                        // must be earned again.
                                        s.NextArrival=day+2;s.StableSince=-1;plugin.Family.Remember(newcomer.Name+" answered the invitation to "+s.Name+" after it established food and shelter.");
                                }
                        }
                        // Status is overwritten at the end of every full step.
                        s.Status="Village production waits for assignment-board support";
                        WritePantry(s);
                }

                /// <summary>
                /// Chooses the next job in a fixed priority: cooking when food is below target, an
                /// axe, a hammer, clearing the home site, earthworks, the next home part, a wood
                /// reserve, and stone savings. The first unmet need sets wanted. If no job was set
                /// directly, the nearest available source of that item is harvested, and trees and
                /// stumps count only when the worker has a usable axe.
                /// </summary>
                static void ChooseJob(IslandSettlement s,Person worker)
                {
                        string wanted="",fallback="";
                        if(s.Food<IslandRules.FoodTarget(s))
                        {
                                if(ChooseCooking(s,out string cookingNeed))return;
                                // When cooking is blocked but would otherwise be possible, its
                                // status is kept as the message for when no food source is found.
                                if(s.Sheltered&&s.Validated&&CookingRecipe(s)!=null)fallback=s.Status;
                                wanted=cookingNeed!=""?cookingNeed:"Food";
                        }
                        GearSlot tool=worker.Worn("Tool");ItemDrop.ItemData axe=tool==null?null:FamilyGear.Build(tool);
                        bool usable=axe!=null&&axe.m_shared.m_skillType==Skills.SkillType.Axes&&axe.m_durability>0;
                        if(wanted==""&&!usable)
                        {
                                // An axe needs 5 wood and 4 stone in Stock; otherwise wood is
                                // gathered until there are 5, then stone.
                                if(s.Count("Wood")>=5&&s.Count("Stone")>=4){s.Job="Axe";s.Status="Making a stone axe from gathered materials";return;}
                                wanted=s.Count("Wood")<5?"Wood":"Stone";
                        }
                        if(wanted==""&&s.Count("Hammer")==0)
                        {
                                // A hammer needs 3 wood and 2 stone on this path.
                                if(s.Count("Wood")>=3&&s.Count("Stone")>=2){s.Job="Hammer";s.Status="Making a construction hammer";return;}
                                wanted=s.Count("Wood")<3?"Wood":"Stone";
                        }
                        if(wanted=="")
                        {
                                // The first recorded clearing target that is still available is
                                // cleared before any earthworks or building.
                                IslandSource clearing=s.Sources.FirstOrDefault(r=>s.ClearTrees.Contains(r.Key)&&Available(r));
                                if(clearing!=null&&usable)
                                {
                                        if(clearing.Kind=="Rock")
                                        {
                                                GameObject boulder=ZNetScene.instance.GetPrefab(clearing.Prefab);
                                                int tier=boulder.GetComponent<MineRock5>()?.m_minToolTier??boulder.GetComponent<MineRock>()?.m_minToolTier??int.MaxValue;
                                                ZDO d=BackgroundTimber.Resolve(clearing.Key);
                                                // A result of 0 means the boulder is already mined,
                                                // so the target is dropped. A result of -1 means the
                                                // rock no longer matches its survey, so clearing
                                                // pauses.
                                                int remaining=d==null?-1:RemainingBoulder(d,boulder,clearing.Parts);
                                                if(remaining==0){s.ClearTrees.Remove(clearing.Key);s.Sources.Remove(clearing);s.Status="Previously mined boulder needs no further clearance";return;}
                                                if(remaining<0){s.Status="Rock sections changed; clearance paused for inspection";return;}
                                                // The pickaxe must cover only the sections still
                                                // standing.
                                                if(ClearancePickaxe(s,tier,remaining)==null){s.Status="Site clearing needs a suitable shared pickaxe with enough durability; deposit one in the household supplies";return;}
                                        }
                                        s.Job="Harvest";s.Source=clearing.Key;
                                        s.Status=clearing.Kind=="Rock"?
	                        "Clearing a small stone boulder from the future home site":clearing.Kind=="Stump"?
		        "Clearing an existing stump from the future home site":
			"Clearing a natural tree from the future home site";
                                        return;
                                }
                                if(IslandRules.NextEarthwork(s)>=0)
                                {
                                        // Earthworks go ahead with a working hoe, or with 5 wood
                                        // and 2 stone to make one.
                                        if(s.Stock.Any(i=>i.Prefab=="Hoe"&&FamilyGear.Build(i) is {} h&&h.m_durability>0)||
                                                 s.Count("Wood")>=5&&s.Count("Stone")>=2){if(ChooseEarthwork(s))return;}
                                        else wanted=s.Count("Wood")<5?"Wood":"Stone";
                                }
                        }
                        if(wanted==""&&BuildIndex(s)>=0)
                        {
                                // wanted becomes the first material of the next part that Stock
                                // cannot cover; if nothing is missing, the part is built.
                                var c=Cottage.Cost(new[]{HomeParts(s)[BuildIndex(s)]},false);
                                wanted=c.Keys.FirstOrDefault(k=>s.Count(k)<c[k])??"";
                                if(wanted==""){s.Job="Build";s.Status="Building the home: "+HomeParts(s)[BuildIndex(s)].Stage;return;}
                        }
                        // After the home is built, wood is kept up to the rules' target and, while
                        // saving for expansion, stone up to 8.
                        if(wanted==""&&s.Count("Wood")<IslandRules.WoodTarget(s))wanted="Wood";
                        if(wanted==""&&IslandRules.SavingForExpansion(s)&&s.Count("Stone")<8)wanted="Stone";
                        // With nothing wanted, the status explains the wait, preferring any
                        // expansion issue.
                        if(wanted==""){s.Status=s.ExpansionIssue!=""?s.ExpansionIssue:IslandRules.SavingForExpansion(s)?
	                "Maintaining reserves and waiting for stability before starting another village home":
		IslandRules.Stable(s)?(s.People.Count(p=>p.Alive)>=IslandRules.Capacity(s)?
			"Full home; waiting for a suitable surveyed expansion site":
		"Stable home; preparing to welcome another settler"):"Maintaining the settlement";return;}
                        // Rocks are never ordinary gathering targets; they are only mined as
                        // clearing work.
                        IslandSource target=s.Sources.Where(r=>(wanted=="Food"?IslandRules.Food(r.Item):r.Item==wanted)&&r.Kind!="Rock"&&Available(r)&&(r.Kind!="Tree"&&r.Kind!="Stump"||usable))
	        .OrderBy(r=>Vector3.Distance(Center(s),new Vector3(r.X,r.Y,r.Z))).FirstOrDefault();
                        if(target==null){s.Status=fallback!=""?fallback:
                                "No reachable recorded "+wanted.ToLowerInvariant()+"; settlement growth paused";return;}
                        s.Job="Harvest";s.Source=target.Key;s.Status="Gathering "+target.Item+" for the settlement";
                }

                /// <summary>
                /// A source is usable when its ZDO still resolves to the recorded prefab and, if
                /// loaded, stands on accessible land. Non-pickables are then ready. A pickable is
                /// ready when unpicked, or once its respawn minutes have passed since picking.
                /// Example: with a respawn of 300 minutes, a plant picked 301 minutes ago is
                /// available.
                /// </summary>
                static bool Available(IslandSource r)
                {
                        ZDO d=BackgroundTimber.Resolve(r.Key);if(d==null||d.GetPrefab()!=r.Prefab)return false;
                        GameObject o=ZNetScene.instance.FindInstance(d.m_uid);if(o&&!PrivateArea.CheckAccess(o.transform.position)) return false;
                        if(r.Kind!="Pickable")return true;
                        if(!d.GetBool(ZDOVars.s_picked))return true;
                        return r.RespawnMinutes>0&&(ZNet.instance.GetTime().Ticks-d.GetLong(ZDOVars.s_pickedTime))/(double)TimeSpan.TicksPerMinute>=r.RespawnMinutes;
                }

                /// <summary>
                /// Gathers one source into Pending. Trees and stumps need a worn axe able to chop
                /// them, and use the prefab's drop table. Rocks need enough shared pickaxe
                /// durability and roll the drop table once per remaining section, stopping at any
                /// non-stone drop. Drops take their live or stored stack, and pickables use the
                /// recorded amount. Everything must fit beside Stock in ten slots before tools
                /// wear, the pending harvest is saved, and FinishHarvest applies it.
                /// </summary>
                internal static void Harvest(IslandSettlement s,IslandSource r,Person worker)
                {
                        ZDO d=BackgroundTimber.Resolve(r.Key);if(d==null||!Available(r))return;
                        Dictionary<string,int> amounts=new Dictionary<string,int>();GearSlot tool=null;ItemDrop.ItemData work=null;
                        PackItem rock=null;ItemDrop.ItemData rockPick=null;int rockDurability=0;
                        if(r.Kind=="Tree"||r.Kind=="Stump")
                        {
                                GearSlot axeSlot=worker.Worn("Tool");ItemDrop.ItemData axe=axeSlot==null?null:FamilyGear.Build(axeSlot);
                                if(axe==null||axe.m_durability<=0||axe.m_shared.m_skillType!=Skills.SkillType.Axes||axe.GetDamage().m_chop<=0)return;
                                GameObject prefab=ZNetScene.instance.GetPrefab(r.Prefab);
                                // Trees flagged as planted are not harvested as settlement wood.
                                if(prefab==null||d.GetBool("dynasties.tree.planted",false))return;
                                if(r.Kind=="Stump"){
                                        Destructible stump=prefab.GetComponent<Destructible>();
                                        // Stumps already at zero health are skipped.
                                        if(stump==null||!FamilyWoodcutting.IsStump(stump)||stump.m_minToolTier>axe.m_shared.m_toolTier||d.GetFloat(ZDOVars.s_health,stump.m_health)<=0)return;
                                }
                                else{
                                        TreeBase tree=prefab.GetComponent<TreeBase>();
                                        if(tree==null||tree.m_minToolTier>axe.m_shared.m_toolTier)return;
                                }BackgroundTimber.Drops(prefab,amounts,0);tool=axeSlot;work=axe;
                        }
                        else if(r.Kind=="Rock")
                        {
                                GameObject prefab=ZNetScene.instance.GetPrefab(r.Prefab);if(!prefab)return;
                                GameObject loaded=ZNetScene.instance.FindInstance(d.m_uid);
                                if(loaded&&!ClearableBoulder(FamilyMining.Rock(loaded.transform)))return;
                                int parts=RemainingBoulder(d,prefab,r.Parts);
                                if(parts<=0){s.Status="Rock sections changed or are already mined; clearance paused";return;}
                                int toolTier=prefab.GetComponent<MineRock5>()?.m_minToolTier??prefab.GetComponent<MineRock>()?.m_minToolTier??int.MaxValue;
                                rock=ClearancePickaxe(s,toolTier,parts);if(rock==null){s.Status="Site clearing needs a suitable shared pickaxe";return;}
                                // Pickaxe wear is five per section, matching what ClearancePickaxe
                                // requires.
                                rockPick=FamilyGear.Build(rock);rockDurability=parts*5;
                                DropTable table=FamilyMining.Drops(prefab.transform);
                                for(int i=0;i<parts;i++)foreach(GameObject drop in table.GetDropList()){ItemDrop item=drop.GetComponent<ItemDrop>();
                                        // Stone is summed across every drop entry of every
                                        // section.
                                        if(!item||drop.name!="Stone")return;amounts["Stone"]=amounts.TryGetValue("Stone",out int current)?current+item.m_itemData.m_stack:item.m_itemData.m_stack;}
                        }
                        else if(r.Kind=="Drop")
                        {
                                // A protected drop can change or be picked by its owner between settlement steps.
                                GameObject weapon=ZNetScene.instance.FindInstance(d.m_uid);
                                ItemDrop item=weapon?weapon.GetComponent<ItemDrop>():null;
                                // A loaded drop that now has custom data, a different quality, or
                                // cannot be picked up is left alone.
                                if(item&&(item.m_itemData.m_customData.Count>0||item.m_itemData.m_quality!=1||!item.CanPickup()))return;
                                // An unloaded drop falls back to the stored stack, then to the
                                // surveyed amount.
                                int amount=item?item.m_itemData.m_stack:d.GetInt(ZDOVars.s_stack,r.Amount);if(amount<1)return;
                                amounts[r.Item]=amount;
                        }
                        else amounts[r.Item]=r.Amount;
                        // A 5 by 2 scratch inventory checks that Stock plus the harvest fit before
                        // anything is spent.
                        Inventory capacity=new Inventory("Settlement harvest capacity",null,5,2);
                        foreach(PackItem saved in s.Stock){ItemDrop.ItemData item=FamilyGear.Build(saved);if(item==null||capacity.Insert(item)!=item.m_stack){s.Status="Household storage is full; growth paused";return;}}
                        foreach(var amount in amounts){ItemDrop.ItemData item=FamilyGear.Build(new PackItem{Prefab=amount.Key,Stack=amount.Value});if(item==null||capacity.Insert(item)!=item.m_stack){s.Status="Household storage is full; harvest paused";return;}}
                        if(tool!=null)
                        {
                                // Axe wear is 10 per harvest; a spawned worker re-equips the
                                // updated item.
                                work.m_durability=Math.Max(0,work.m_durability-10);tool.Data=FamilyGear.SaveItem(work);if(DynastyPlugin.Instance.Actors.TryGetValue(worker.Id,out FamilyActor actor)&&actor)actor.ApplyGear();
                        }
                        if(rockPick!=null){rockPick.m_durability=Math.Max(0,rockPick.m_durability-rockDurability);rock.Data=FamilyGear.SaveItem(rockPick);}
                        // Pending and PendingSource are saved on the anchor before the world
                        // object is consumed, so Step can finish the harvest from them if this
                        // call does not.
                        s.PendingSource=r.Key;s.Pending=amounts;
                        ZDO anchor=Anchor(s);if(anchor==null)return;
                        Save(anchor,s);
                        FinishHarvest(s);
                }

                /// <summary>
                /// Applies a pending harvest. Pickables are marked picked with the current time,
                /// and a loaded plant is updated too; other sources are destroyed in the scene or
                /// as ZDOs. The pending amounts then enter Stock, the source leaves the clear list,
                /// and non-pickables leave Sources. If the record is already gone, only the pending
                /// state is cleared.
                /// </summary>
                internal static void FinishHarvest(IslandSettlement s)
                {
                        ZDO source=BackgroundTimber.Resolve(s.PendingSource);IslandSource record=s.Sources.FirstOrDefault(r=>r.Key==s.PendingSource);
                        if(record==null){s.PendingSource="";s.Pending.Clear();return;}
                        if(record.Kind=="Pickable")
                        {
                                if(source!=null)
                                {
                                        Own(source);source.Set(ZDOVars.s_picked,true);source.Set(ZDOVars.s_pickedTime,ZNet.instance.GetTime().Ticks);
                                        GameObject open=ZNetScene.instance.FindInstance(source.m_uid);
                                        if(open&&open.GetComponent<Pickable>())AccessTools.Method(typeof(Pickable),"SetPicked").Invoke(open.GetComponent<Pickable>(),new object[]{true});
                                }
                        }
                        else if(source!=null)
                        {
                                Own(source);GameObject loaded=ZNetScene.instance.FindInstance(source.m_uid);
                                // A loaded object is destroyed through the scene, an unloaded one
                                // only as a ZDO.
                                if(loaded)ZNetScene.instance.Destroy(loaded);else ZDOMan.instance.DestroyZDO(source);
                        }
                        foreach(var amount in s.Pending)IslandRules.Add(s,amount.Key,amount.Value);
                        record.Trips++;s.ClearTrees.Remove(record.Key);
                        if(record.Kind!="Pickable")s.Sources.Remove(record);s.PendingSource="";s.Pending.Clear();
                }

                /// <summary>
                /// Adds a settlement to Cache under its anchor key, creates the family link only if
                /// it is missing, and saves the state.
                /// </summary>
                internal static void Register(ZDO anchor,IslandSettlement s)
                {
                        FamilyState f=DynastyPlugin.Instance.Family;string key=BackgroundTimber.Identify(anchor);
                        Cache[key]=s;
                        if(!f.Islands.Any(l=>l.Key==key))f.Islands.Add(new IslandLink{Key=key,Name=s.Name,VillageId=IslandRules.Village(s),X=s.X,Y=s.Y,Z=s.Z});
                        Save(anchor,s);
                }

                /// <summary>
                /// Finds the anchor by searching the family links whose cached settlement is this
                /// instance; a settlement that is not in Cache has no anchor.
                /// </summary>
                internal static ZDO Anchor(IslandSettlement s)=>DynastyPlugin.Instance.Family.Islands.Where(l=>Cache.TryGetValue(l.Key,out IslandSettlement v)&&v==s).Select(l=>BackgroundTimber.Resolve(l.Key)).FirstOrDefault(d=>d!=null);
                /// <summary>
                /// The pantry is the first built part whose prefab has a Container.
                /// </summary>
                static ZDO Pantry(IslandSettlement s)=>s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null).FirstOrDefault(d=>ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Container>());
                /// <summary>
                /// Copies the chest contents into Stock, from the live container when loaded and
                /// otherwise from the item bytes in its ZDO. An open chest leaves Stock unchanged,
                /// and a chest ZDO with no item data yields an empty Stock.
                /// </summary>
                static void ReadPantry(IslandSettlement s)
                {
                        ZDO a=Pantry(s);if(a==null)return;
                        GameObject open=ZNetScene.instance.FindInstance(a.m_uid);
                        Container c=open?open.GetComponent<Container>():null;
                        if(c&&c.IsInUse()){s.Status="Household chest is open; work paused";return;}
                        Inventory inventory=c?c.GetInventory():new Inventory("Settlement pantry",null,5,2);
                        if(!c){
                                byte[] encoded=a.GetByteArray(ZDOVars.s_items);
                                if(encoded!=null)NativeInventoryData.Load(inventory,new ZPackage(encoded));
                        }
                        s.Stock=inventory.GetAllItems().Select(FamilyGear.SaveCargo).ToList();
                }
                /// <summary>
                /// Writes Stock into the chest ZDO by loading it into a 10-slot inventory and
                /// saving the package; a loaded chest is then refilled from the same bytes. If
                /// Stock does not fit, nothing is written and the status says so. An open chest is
                /// skipped.
                /// </summary>
                internal static void WritePantry(IslandSettlement s)
                {
                        ZDO a=Pantry(s);if(a==null)return;
                        GameObject open=ZNetScene.instance.FindInstance(a.m_uid);
                        Container c=open?open.GetComponent<Container>():null;
                        if(c&&c.IsInUse())return;
                        Inventory inventory=new Inventory("Settlement pantry",null,5,2);
                        foreach(PackItem saved in s.Stock){ItemDrop.ItemData item=FamilyGear.Build(saved);
                                if(item==null||inventory.Insert(item)!=item.m_stack){s.Status="Household storage is full; clear space";return;}}
                        ZPackage p=new ZPackage();inventory.Save(p);Own(a);a.Set(ZDOVars.s_items,p.GetArray());
                        // Rewinding the package lets the same bytes fill the live container.
                        if(c){p.SetPos(0);NativeInventoryData.Load(c.GetInventory(),p);}
                }
                /// <summary>
                /// Stamps each unloaded fireplace ZDO with the current time, so its last-update
                /// time keeps up while the fire is out of the scene.
                /// </summary>
                static void SyncUnloadedFires(IslandSettlement s)
                {
                        foreach(ZDO d in s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null&&ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Fireplace>()))
                                if(!ZNetScene.instance.FindInstance(d.m_uid)){Own(d);d.Set(ZDOVars.s_lastTime,ZNet.instance.GetTime().Ticks);}
                }
                /// <summary>
                /// Fills every built fireplace to 4 fuel and stamps the time; Step calls this after
                /// taking 4 wood.
                /// </summary>
                static void Fuel(IslandSettlement s)
                {
                        foreach(ZDO d in s.Built.Select(BackgroundTimber.Resolve).Where(d=>d!=null&&ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Fireplace>()))
	                {Own(d);d.Set(ZDOVars.s_fuel,4f);d.Set(ZDOVars.s_lastTime,ZNet.instance.GetTime().Ticks);}
                }

                /// <summary>
                /// Prepares a home site. It samples a 5 by 6 grid (x from -4 to 4, z from -6 to 4,
                /// in steps of 2) and sets Y to the lowest height plus 0.1. When the spread exceeds
                /// 0.35 m, it adds one Level cell per sample, with labor scaled to the ground to be
                /// cut. It then queues natural trees, stumps and boulders inside the footprint for
                /// clearing and surveys roads to food. Throws when any sample is unloaded.
                /// </summary>
                internal static void SurveyEarthworks(IslandSettlement s)
                {
                        Vector3 c=Center(s);float low=float.MaxValue,high=float.MinValue;
                        for(int x=-4;x<=4;x+=2)for(int z=-6;z<=4;z+=2)
                        {
                                if(!CottagePlot.Ground(c+new Vector3(x,0,z),out float h))throw new InvalidOperationException("Load the whole home site before preparing it.");
                                low=Math.Min(low,h);high=Math.Max(high,h);
                        }
                        s.Y=low+.1f;c=Center(s);
                        if(high-low>.35f)
                                for(int x=-4;x<=4;x+=2)for(int z=-6;z<=4;z+=2)
                                {
                                        // Example: with low at 10, a sample at 10.6 gives a cell
                                        // at Y 10 with CutLabor(0.6), and the lowest sample gets
                                        // CutLabor(0).
                                        CottagePlot.Ground(c+new Vector3(x,0,z),out float h);s.Earthworks.Add(new IslandEarthwork{X=s.X+x,Y=s.Y-.1f,Z=s.Z+z,Labor=IslandRules.CutLabor(Math.Max(0,h-low))});
                                }
                        foreach(TreeBase tree in Physics.OverlapBox(c+Vector3.up*2.7f,new Vector3(4,2.6f,5),Quaternion.identity,
                                                LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)
		        .Select(col=>col.GetComponentInParent<TreeBase>()).Where(t=>t).Distinct())
		{
                                var natural=tree.GetComponent<ZNetView>();
                                // Only valid tier-0 trees that are not flagged as planted are
                                // queued for clearing.
                                if(!(natural&&natural.IsValid()&&tree.m_minToolTier<=0&&!natural.GetZDO().GetBool("dynasties.tree.planted")))continue;
                                string key=BackgroundTimber.Identify(natural.GetZDO());s.ClearTrees.Add(key);
                                if(!s.Sources.Any(r=>r.Key==key)){Vector3 p=tree.transform.position;s.Sources.Add(new IslandSource{Key=key,Prefab=natural.GetZDO().GetPrefab(),Kind="Tree",Item="Wood",X=p.x,Y=p.y,Z=p.z});}
                        }
                        SurveyStumps(s);
                        SurveyBoulders(s);
                        SurveyRoads(s);
                }

                /// <summary>
                /// Plans path cells from the entrance to the three nearest food pickables, skipping
                /// any already served by a road or within 6 m. A lane is kept only if every sample
                /// is within 70 m, hazard-free and on ground, and the lane has at most 40 cells.
                /// Cells inside the footprint are skipped and close samples are merged. The total
                /// stays within 240 earthworks.
                /// </summary>
                internal static void SurveyRoads(IslandSettlement s)
                {
                        if(Remote(s)||s.Earthworks.Count>=240)return;Vector3 entrance=Center(s)+new Vector3(-2,0,-6);
                        var lanes=new List<Vector3>();
                        foreach(IslandSource source in s.Sources.Where(r=>r.Kind=="Pickable"&&IslandRules.Food(r.Item)).OrderBy(r=>Vector3.Distance(entrance,new Vector3(r.X,r.Y,r.Z))).Take(3))
	        {
                                if(s.Earthworks.Any(e=>e.Kind=="Road"&&e.Source==source.Key)||Vector3.Distance(entrance,new Vector3(source.X,source.Y,source.Z))<6)continue;
                                Vector3 target=new Vector3(source.X,source.Y,source.Z);
                                // GetPath refills lanes for each target.
                                if(!Pathfinding.instance.GetPath(entrance,target,lanes,Pathfinding.AgentType.Humanoid,true,true,false))continue;
                                Vector3 before=entrance;var added=new List<IslandEarthwork>();bool safe=true;
                                foreach(Vector3 corner in lanes)
                                {
                                        int major=Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(before,corner)/2));
                                        for(int i=0;i<major;i++)
                                        {
                                                Vector3 at=Vector3.Lerp(before,corner,(i+.5f)/major);
                                                if(Vector3.Distance(at,Center(s))>70||EarthworkIssue(at,1.5f)!=""){safe=false;break;}
                                                if(!CottagePlot.Ground(at,out float h)){safe=false;break;}at.y=h;
                                                if(Mathf.Abs(at.x-s.X)<4.5f&&at.z>s.Z-5&&at.z<s.Z+4.5f)continue;
                                                if(added.All(e=>Vector3.Distance(new Vector3(e.X,e.Y,e.Z),at)>1.2f))
                                                        added.Add(new IslandEarthwork{Kind="Road",Source=source.Key,X=at.x,Y=at.y,Z=at.z});
                                                if(added.Count>40){safe=false;break;}
                                        }
                                        if(!safe)break;before=corner;
                                }
                                // A lane is added whole or not at all.
                                if(safe&&s.Earthworks.Count+added.Count<=240)s.Earthworks.AddRange(added);
                        }
                }

                /// <summary>
                /// Returns an empty string when the ground at at can be worked, else a reason. Nine
                /// samples on a 3 by 3 grid spaced by radius must be loaded, at least 0.5 m above
                /// water, within maxChange of at.y, and free of farming and protection. Then a box
                /// with half-width radius and 0.8 m half-height, centred 1 m up, must hold nothing
                /// but characters, drops and pieces of the nearby settlement.
                /// </summary>
                internal static string EarthworkIssue(Vector3 at,float radius,float maxChange=1.6f)
                {
                        for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++)
                        {
                                Vector3 p=at+new Vector3(x*radius,0,z*radius);Heightmap h=Heightmap.FindHeightmap(p);
                                if(!h||!CottagePlot.Ground(p,out float y))return "Waiting for surveyed terrain to load";
                                // Example: with at.y at 12 and maxChange 1.6, a sample at 13.7
                                // rejects the spot.
                                if(y<ZoneSystem.instance.m_waterLevel+.5f||Mathf.Abs(y-at.y)>maxChange)return "Terrain changed or needs excessive earthmoving; work paused";
                                if(h.IsCultivated(p)||!PrivateArea.CheckAccess(p))return "Earthworks avoid farms and protected land";
                        }
                        foreach(Collider c in Physics.OverlapBox(at+Vector3.up,new Vector3(radius,.8f,radius),Quaternion.identity,
                                                LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore))
		{
                                if(c.GetComponentInParent<Character>()||c.GetComponentInParent<ItemDrop>())continue;
                                ZNetView source=c.GetComponentInParent<ZNetView>();
                                // Pieces tagged with the settlement within 10 m of at belong to it
                                // and do not block.
                                if(source&&source.IsValid()&&source.GetZDO().GetString(PartTag)==ForPart(at))continue;
                                if(c.GetComponentInParent<TreeBase>())return "Earthworks blocked by a natural tree";
                                if(FamilyMining.Rock(c))return "Earthworks blocked by a rock";
                                if(c.GetComponentInParent<Piece>())return "Earthworks blocked by a building";
                                return "Earthworks blocked by an obstacle";
                        }
                        return "";
                }
                /// <summary>
                /// Id of the first cached settlement within 10 m of at; otherwise the literal
                /// no-settlement, which only equals a tag with that exact text.
                /// </summary>
                static string ForPart(Vector3 at)=>Cache.Values.FirstOrDefault(s=>Vector3.Distance(Center(s),at)<10)?.Id??"no-settlement";

                /// <summary>
                /// Kitchen and cooking jobs stand at the first cottage walk point, Level and Road
                /// jobs at their current cell, and any other job at the center.
                /// </summary>
                internal static Vector3 WorkPoint(IslandSettlement s)
                {
                        if(s.Job=="Kitchen"||s.Job=="Cook")return Center(s)+Cottage.WalkPoints[0];
                        if(s.WorkCell<0||s.WorkCell>=s.Earthworks.Count||(s.Job!="Level"&&s.Job!="Road"))return Center(s);
                        IslandEarthwork cell=s.Earthworks[s.WorkCell];Vector3 point=new Vector3(cell.X,cell.Y,cell.Z);
                        // Follow only materialized local terrain.
                        if(cell.Kind=="Road"&&!Remote(s)&&CottagePlot.Ground(point,out float v)){point.y=v;cell.Y=v;}
                        return point;
                }

                /// <summary>
                /// Selects the next earthwork cell and sets the job to its kind, or to making a hoe
                /// when no working hoe exists. Returns false when no cell remains or the hoe
                /// materials are short.
                /// </summary>
                static bool ChooseEarthwork(IslandSettlement s)
                {
                        s.WorkCell=IslandRules.NextEarthwork(s);if(s.WorkCell<0)return false;
                        if(!s.Stock.Any(i=>i.Prefab=="Hoe"&&FamilyGear.Build(i) is {} h&&h.m_durability>0))
                        {
                                if(s.Count("Wood")<5||s.Count("Stone")<2){s.Status="Earthworks need five wood and two stone for a hoe";return false;}
                                s.Job="Hoe";s.Status="Making a hoe to improve the settlement ground";return true;
                        }
                        IslandEarthwork cell=s.Earthworks[s.WorkCell];s.Job=cell.Kind;
                        s.Status=cell.Kind=="Level"?"Preparing level ground for a safe home":
                                s.Sources.Any(r=>r.Key==cell.Source&&r.Kind=="Home")?"Connecting neighboring village households":
                                "Making a path along a frequently used gathering route";return true;
                }
                /// <summary>
                /// Makes or repairs a hoe for 5 wood and 2 stone, reusing a broken single hoe from
                /// Stock at full durability. Before paying, the rest of Stock is packed into a
                /// 10-slot inventory with the payment deducted, and the hoe must still fit;
                /// otherwise nothing changes.
                /// </summary>
                static void MakeHoe(IslandSettlement s)
                {
                        if(s.Count("Wood")<5||s.Count("Stone")<2)return;
                        PackItem old=s.Stock.FirstOrDefault(i=>i.Prefab=="Hoe"&&i.Stack==1&&FamilyGear.Build(i) is {} h&&h.m_durability<=0);
                        ItemDrop.ItemData hoe=FamilyGear.Build(old??new PackItem{Prefab="Hoe",Stack=1});hoe.m_durability=hoe.GetMaxDurability();
                        Inventory capacity=new Inventory("Earthworks tool capacity",null,5,2);int wood=5,stone=2;
                        foreach(PackItem saved in s.Stock)if(saved!=old){ItemDrop.ItemData item=FamilyGear.Build(saved);if(item==null)return;
                                if(saved.Prefab=="Wood"){int payment=Math.Min(wood,item.m_stack);wood-=payment;item.m_stack-=payment;}
                                if(saved.Prefab=="Stone"){int payment=Math.Min(stone,item.m_stack);stone-=payment;item.m_stack-=payment;}
                                if(item.m_stack>0&&capacity.Insert(item)!=item.m_stack){s.Status="Clear household storage before making a hoe";return;}}
                        if(capacity.Insert(hoe)!=1){s.Status="Clear household storage before making a hoe";return;}
                        IslandRules.Pay(s,new Dictionary<string,int>{["Wood"]=5,["Stone"]=2});if(old!=null)s.Stock.Remove(old);s.Stock.Add(FamilyGear.SaveCargo(hoe));
                }
                /// <summary>
                /// Performs labor on the current cell through IslandRules.WorkTerrain and wears the
                /// hoe by 1. Road cells wait until improvements are ready and any Home destination
                /// is Ready. Loaded cells are rechecked for hazards, Level cells with radius 1.1
                /// and up to 3.1 m of change. Near the player, one finished cell is applied to the
                /// terrain right away.
                /// </summary>
                internal static void CompleteEarthwork(IslandSettlement s)
                {
                        if(s.WorkCell<0||s.WorkCell>=s.Earthworks.Count)return;
                        IslandEarthwork cell=s.Earthworks[s.WorkCell];if(cell.Done)return;
                        if(s.Job=="Road"&&(!IslandRules.ImprovementsReady(s)||s.Sources.Any(r=>r.Key==cell.Source&&r.Kind=="Home"&&!r.Ready)))
                        {s.Status="Road work waits for household reserves and an occupied destination";return;}
                        if(cell.Kind=="Road"&&!Remote(s)&&CottagePlot.Ground(new Vector3(cell.X,cell.Y,cell.Z),out float measured))cell.Y=measured;
                        if(!Remote(s))
                        {
                                string hazard=EarthworkIssue(new Vector3(cell.X,cell.Y,cell.Z),cell.Kind=="Level"?1.1f:1.5f,cell.Kind=="Level"?3.1f:1.6f);
                                if(hazard!=""){s.Status=hazard;return;}
                        }
                        PackItem hoe=s.Stock.FirstOrDefault(i=>i.Prefab=="Hoe"&&FamilyGear.Build(i) is {} h&&h.m_durability>0);if(hoe==null)return;
                        ItemDrop.ItemData work=FamilyGear.Build(hoe);if(!IslandRules.WorkTerrain(cell))return;
                        work.m_durability=Math.Max(0,work.m_durability-1);hoe.Data=FamilyGear.SaveItem(work);
                        if(!Remote(s))ApplyEarthworks(s,1);
                }
                /// <summary>
                /// Writes up to budget done but unapplied cells into the terrain near the player,
                /// and returns how many changed. Each cell copies the native dirt-painting op
                /// settings, then sets a square level for Level cells or cleared paint for Road
                /// cells. Cells that are blocked, whose heightmaps have a queued rebuild, or whose
                /// terrain compilers are not initialized stay unapplied and are retried on a later
                /// call.
                /// </summary>
                internal static int ApplyEarthworks(IslandSettlement s,int budget=2)
                {
                        if(Remote(s))return 0;int changed=0;
                        foreach(IslandEarthwork cell in s.Earthworks.Where(e=>e.Done&&!e.Applied).Take(budget))
                        {
                                Vector3 center=new Vector3(cell.X,cell.Y,cell.Z);
                                if(cell.Kind=="Road"&&CottagePlot.Ground(center,out float measured)){center.y=measured;cell.Y=measured;}
                                float radius=cell.Kind=="Level"?1.1f:1.5f;
                                string blocked=EarthworkIssue(center,radius,cell.Kind=="Level"?3.1f:1.6f);
                                if(blocked!=""){s.Status=blocked;continue;}
                                HashSet<Heightmap> affected=new HashSet<Heightmap>();
                                for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++)affected.Add(Heightmap.FindHeightmap(center+new Vector3(x*radius,0,z*radius)));
                                // The base op is the first one in ObjectDB that paints cleared
                                // dirt without raising, levelling or smoothing.
                                TerrainOp.Settings native=ObjectDB.instance.m_terrainOps.First(o=>o&&o.m_settings.m_paintCleared&&o.m_settings.m_paintType==TerrainModifier.PaintType.Dirt&&
                                        !o.m_settings.m_raise&&!o.m_settings.m_level&&!o.m_settings.m_smooth).m_settings;
                                var settings=new TerrainOp.Settings();
                                // Public fields are copied into a new Settings, so the shared op
                                // in ObjectDB is left unchanged.
                                foreach(FieldInfo field in typeof(TerrainOp.Settings).GetFields(BindingFlags.Instance|BindingFlags.Public))field.SetValue(settings,field.GetValue(native));
                                settings.m_level=cell.Kind=="Level";settings.m_levelRadius=radius;
                                settings.m_levelOffset=0;settings.m_square=cell.Kind=="Level";
                                settings.m_paintCleared=cell.Kind=="Road";settings.m_paintRadius=radius;
                                settings.m_paintHeightCheck=false;
                                if(affected.Any(m=>m.HaveQueuedRebuild()))continue;
                                TerrainComp[] compilers=affected.Select(m=>m.GetAndCreateTerrainCompiler()).ToArray();
                                if(compilers.Any(c=>!(bool)AccessTools.Field(typeof(TerrainComp),"m_initialized").GetValue(c)))continue;
                                foreach(TerrainComp compiler in compilers){
                                        // Ownership of each compiler is claimed before it runs the
                                        // operation; the heightmaps regenerate afterwards.
                                        compiler.GetComponent<ZNetView>().ClaimOwnership();
                                        AccessTools.Method(typeof(TerrainComp),"DoOperation").Invoke(compiler,new object[]{center,Vector3.zero,settings});
                                }
                                foreach(Heightmap m in affected)m.Regenerate();
                                cell.Applied=true;changed++;
                        }
                        return changed;
                }
                /// <summary>
                /// Applies earthworks for loaded settlements, but saves and stops after the first
                /// settlement that changed, so terrain work touches one settlement per call.
                /// </summary>
                internal static void MaterializeEarthworks()
                {
                        foreach(IslandSettlement s in Cache.Values.Where(s=>!Remote(s)))
                        {
                                if(ApplyEarthworks(s)>0){ZDO anchor=Anchor(s);if(anchor!=null)Save(anchor,s);break;}
                        }
                }
                /// <summary>
                /// Finds at most two building plots near a full, ready settlement for new village
                /// homes. Each call tests up to four offsets from a 9 by 9 grid at 12 m spacing,
                /// nearest first, resuming at SurveyCursor. After all 81 are scanned, it waits
                /// until NextSurvey, one world day after the last call that ran, before restarting.
                /// A plot needs 22 m of distance from homes and other plots, a preparable and
                /// walkable site, reachable food, wood and stone, a sign footing, and no more than
                /// 128 clearings and 240 earthworks.
                /// </summary>
                internal static void SurveyExpansion(IslandSettlement s)
                {
                        DynastyPlugin plugin=DynastyPlugin.Instance;FamilyState f=plugin.Family;
                        string village=IslandRules.Village(s);
                        // A village with 3 homes, or 16 settlements in all, discards its plots.
                        if(f.Islands.Count(l=>l.VillageId==village)>=3||f.Islands.Count>=16){s.Plots.Clear();return;}
                        if(Remote(s)||!IslandRules.ImprovementsReady(s)||s.People.Count(p=>p.Alive)<IslandRules.Capacity(s)||s.Plots.Count>=2)return;
                        if(s.SurveyCursor>=81)
                        {
                                if(plugin.WorldDays<s.NextSurvey)return;s.SurveyCursor=0;
                        }
                        s.NextSurvey=plugin.WorldDays+1;
                        Vector3[] ring=Enumerable.Range(0,81).Select(i=>new Vector3((i%9-4)*12,0,(i/9-4)*12)).OrderBy(v=>v.sqrMagnitude).ToArray();
                        for(int pass=0;pass<4&&s.SurveyCursor<ring.Length;pass++)
                        {
                                Vector3 at=Center(s)+ring[s.SurveyCursor++];
                                if(f.Islands.Any(l=>Vector3.Distance(new Vector3(l.X,l.Y,l.Z),at)<22))continue;
                                if(Cache.Values.SelectMany(v=>v.Plots).Any(p=>Vector3.Distance(new Vector3(p.X,p.Y,p.Z),at)<22))continue;
                                if(!CottagePlot.Ground(at,out float h))continue;at.y=h+.1f;
                                if(SiteIssue(at,true)!="")continue;
                                if(!Cottage.WalkRoute(Center(s)+new Vector3(-2,0,-6),at+new Vector3(-2,0,-6)))continue;
                                // A temporary settlement at the candidate center collects
                                // resources and earthworks, with the parent entrance as the
                                // walking origin.
                                IslandSettlement candidate=new IslandSettlement{X=at.x,Y=at.y,Z=at.z};RememberResources(candidate,Center(s)+new Vector3(-2,0,-6));
                                if(!candidate.Sources.Any(r=>IslandRules.Food(r.Item))||!candidate.Sources.Any(r=>r.Item=="Wood")||!candidate.Sources.Any(r=>r.Item=="Stone"))
                                {s.ExpansionIssue="Nearby home sites need reachable food, wood and loose stone";continue;}
                                SurveyEarthworks(candidate);
                                if(!AnchorFooting(Center(candidate),out Vector3 anchor)||candidate.ClearTrees.Count>=128||candidate.Earthworks.Count>=240)continue;
                                // The plot keeps the survey's cells, sources, clearance list, road
                                // connection and sign footing for TryExpand.
                                s.Plots.Add(new IslandPlot{X=candidate.X,Y=candidate.Y,Z=candidate.Z,Earthworks=candidate.Earthworks,Sources=candidate.Sources,Clearance=candidate.ClearTrees,
                                        Connection=SurveyHomeConnection(s,Center(candidate)),HasAnchor=true,AnchorX=anchor.x,AnchorY=anchor.y,AnchorZ=anchor.z});
                                s.Status="Surveyed a reachable site for another village household";
                                return;
                        }
                }
                /// <summary>
                /// Starts a village home on the first surveyed plot when IslandRules allows it. A
                /// free adult moves there with expansion supplies, plus one shared pickaxe that
                /// suits every boulder to be cleared, if there are any. A sign anchors the child,
                /// which is registered and connected to the parent by the plot's road, and both
                /// sides are saved.
                /// </summary>
                internal static bool TryExpand(IslandSettlement s,double day)
                {
                        DynastyPlugin plugin=DynastyPlugin.Instance;FamilyState f=plugin.Family;
                        string village=IslandRules.Village(s);s.ExpansionIssue="";
                        if(Anchor(s)==null)return false;
                        if(!IslandRules.CanExpand(s,f.Islands.Count(l=>l.VillageId==village),f.Islands.Count,day))return false;
                        // Skip(1) keeps the first listed resident; the last qualifying resident
                        // after that one moves.
                        Person a=s.People.Skip(1).LastOrDefault(p=>p.Id!=plugin.Family.ActiveId&&p.Alive&&p.Age>=18&&p.Works&&p.Order=="Home"&&
                                        p.RecoverySeconds<=0&&!f.Married(p)&&!f.People.Any(c=>c.Alive&&c.Age<18&&(c.ParentA==p.Id||c.ParentB==p.Id)));
                        if(a==null){s.ExpansionIssue="Another home needs an available adult without dependent children";return false;}
                        IslandPlot plot=s.Plots.First();Vector3 c=new Vector3(plot.X,plot.Y,plot.Z);
                        // Plots now near an existing home, or no longer preparable when checked
                        // locally, are discarded.
                        if(f.Islands.Any(l=>Vector3.Distance(new Vector3(l.X,l.Y,l.Z),c)<22)){s.Plots.Remove(plot);return false;}
                        if(!Remote(s)&&SiteIssue(c,true)!=""){s.Plots.Remove(plot);return false;}
                        if(!plot.HasAnchor){if(Remote(s)||!AnchorFooting(c,out Vector3 anchor)){s.ExpansionIssue="Waiting for a safe surveyed project-sign footing";return false;}
                                plot.HasAnchor=true;plot.AnchorX=anchor.x;plot.AnchorY=anchor.y;plot.AnchorZ=anchor.z;}
                        Vector3 at=new Vector3(plot.AnchorX,plot.AnchorY,plot.AnchorZ);
                        // ExpansionSupplies returns null when the parent cannot spare them.
                        var supplies=IslandRules.ExpansionSupplies(s);if(supplies==null)return false;
                        IslandSettlement child=new IslandSettlement{HomeBlueprint="Settler4",Id=plot.Id,Name=a.Name+"'s home",VillageId=village,
                                X=plot.X,Y=plot.Y,Z=plot.Z,Earthworks=plot.Earthworks,Sources=plot.Sources,ClearTrees=plot.Clearance,
                                NextMeal=day+1,NextFuel=day+1,NextArrival=day+2,NextExpansion=day+4};
                        // The supplies, and the pickaxe if one is needed, must fit a 10-slot
                        // household store before anything is transferred.
                        Inventory providable=new Inventory("New household supplies",null,5,2);
                        foreach(PackItem saved in supplies){ItemDrop.ItemData item=FamilyGear.Build(saved);
                                if(item==null||providable.Insert(item)!=item.m_stack)return false;}
                        PackItem provided=null;
                        foreach(IslandSource boulder in child.Sources.Where(r=>r.Kind=="Rock"&&child.ClearTrees.Contains(r.Key)))
                        {
                                GameObject prefab=ZNetScene.instance.GetPrefab(boulder.Prefab);
                                int tier=prefab.GetComponent<MineRock5>()?.m_minToolTier??prefab.GetComponent<MineRock>()?.m_minToolTier??int.MaxValue;
                                PackItem pick=ClearancePickaxe(s,tier,boulder.Parts);
                                if(pick==null){s.ExpansionIssue="A surveyed home needs a suitable shared pickaxe before expansion";return false;}
                                // Every boulder must accept the same pickaxe; needing different
                                // picks aborts the expansion.
                                if(provided!=null&&pick!=provided)return false;provided=pick;
                        }
                        if(provided!=null){ItemDrop.ItemData item=FamilyGear.Build(provided);if(item==null||providable.Insert(item)!=item.m_stack)return false;}
                        GameObject sign=ZNetScene.instance.GetPrefab("sign");if(!sign)return false;
                        ZDO d;
                        if(Remote(s))
                        {
                                d=ZDOMan.instance.CreateNewZDO(at,"sign".GetStableHashCode());d.SetPrefab("sign".GetStableHashCode());
                                d.Persistent=true;d.Type=sign.GetComponent<ZNetView>().m_type;
                        }
                        else
                        {
                                GameObject anchor=UnityEngine.Object.Instantiate(sign,at,Quaternion.identity);SceneCreations++;
                                anchor.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default(Splatform.PlatformUserID));d=anchor.GetComponent<ZNetView>().GetZDO();
                        }
                        Own(d);d.Set(PartTag,child.Id);IslandRules.TransferExpansionSupplies(s,child);
                        if(provided!=null){s.Stock.Remove(provided);child.Stock.Add(provided);}
                        // The mover leaves their old household and bed behind until the child home
                        // is built.
                        s.People.Remove(a);child.People.Add(a);a.IslandId=child.Id;a.HouseholdId="";a.HouseholdByChoice=true;a.HasBed=false;a.Intention="Establishing a new village household";
                        if(plugin.Actors.TryGetValue(a.Id,out FamilyActor arriving)&&arriving)arriving.BeginIslandLife();
                        else
                        {
                                // Without a spawned actor, the mover is placed at the child's
                                // entrance point.
                                a.X=child.X-2;a.Y=child.Y+.2f;a.Z=child.Z-6;
                        }
                        // The parent waits four world days before expanding again and two before
                        // the next arrival.
                        s.Plots.Remove(plot);s.NextExpansion=day+4;s.StableSince=-1;s.NextArrival=day+2;
                        // Register adds the child to Cache and the links before
                        // ConnectVillageHome, whose Anchor lookup needs both.
                        Register(d,child);ConnectVillageHome(s,child,plot);WritePantry(s);
                        ZDO parent=Anchor(s);if(parent!=null)Save(parent,s);
                        f.Remember(a.Name+" used village supplies to start a separately planned home near "+s.Name+".");
                        plugin.Persist();return true;
                }
        }
}

/*
 * Clears natural obstructions (trees, logs, clearable stumps and boulders) from an approved
 * cottage ground plan, one worker tick at a time. Survey scans the plan's cells with physics boxes
 * and stores an identity key for each suitable obstruction in the plan's Clearance list. Next,
 * Point, Tool and Tier then pick the first listed source that is still loaded and tell a worker
 * where to stand and which tool to carry. Step adds the worker's tool damage to a counter on the
 * source's ZDO without damaging the object itself, and fixes the loot plan and a health
 * fingerprint on the first cut. Once the counter reaches the source's total health, Step saves a
 * receipt on the ZDO and passes it to Commit, which writes the precomputed chest contents and
 * destroys the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    internal static class CottageClearance
    {
        /// <summary>
        /// ZDO keys on the source object: the accumulated tool damage, the JSON loot plan fixed on
        /// the first cut, and the JSON transfer receipt written just before delivery.
        /// </summary>
        private const string Work = "cottage.clear.work", Loot = "cottage.clear.loot", Receipt = "cottage.clear.receipt";
        /// <summary>
        /// Resolves a hit collider to the object that owns it, trying in order a standing tree, a
        /// log, a clearable stump and then a rock; the result can be null when none match.
        /// </summary>
        internal static Component Root(Collider c)
        {
            Component t = c.GetComponentInParent<TreeBase>();
            if (!t) t = c.GetComponentInParent<TreeLog>();
            if (!t) { Destructible s = c.GetComponentInParent<Destructible>(); if (s && IslandSettlements.ClearableStump(s)) return s; t = FamilyMining.Rock(c); }
            return t;
        }
        /// <summary>
        /// Decides whether a root may be cleared for this plan; every test must pass, and the final
        /// test depends on which kind of object the root is.
        /// </summary>
        internal static bool Suitable(Component root, CottagePreparationPlan plan)
        {
            if (!root || root.GetComponent<Piece>()) return false;
            // Objects without a valid network view are rejected, because later steps read and
            // write their ZDO; trees carrying the planted flag are also excluded.
            ZNetView view = root.GetComponent<ZNetView>(); if (!view || !view.IsValid() || view.GetZDO().GetBool("dynasties.tree.planted")) return false;
            Vector3 p = root.transform.position;
            // The root's position must lie inside the plan with a 0.5 margin and must not be
            // inside a private area the local player cannot access.
            if (!plan.Contains(p.x, p.z, 0.5f) || !PrivateArea.CheckAccess(p, 0, false)) return false;
            Heightmap hm = Heightmap.FindHeightmap(p);
            if (!hm || hm.IsCultivated(p)) return false;
            // Trees must need tool tier 1 or less and must yield Wood.
            if (root is TreeBase tree) return tree.m_minToolTier <= 1 && FamilyWoodcutting.Products(root.gameObject, 0).Contains("Wood");
            // Logs also need every solid collider to lie within the plan, so a long log that
            // reaches outside the plot is refused.
            if (root is TreeLog log) return log.m_minToolTier <= 1 && FamilyWoodcutting.Products(root.gameObject, 0).Contains("Wood") && BoundsInside(root.GetComponentsInChildren<Collider>(), plan);
            if (root is Destructible stump) return IslandSettlements.ClearableStump(stump);
            // Any other root must be a clearable boulder whose rock parts all lie inside the plan.
            return IslandSettlements.ClearableBoulder(root) && BoundsInside(IslandSettlements.RockParts(root), plan);
        }
        /// <summary>
        /// Checks the four XZ corners of each enabled, non-trigger collider's bounds against the
        /// plan with a 0.2 margin. An empty set of colliders passes.
        /// </summary>
        private static bool BoundsInside(IEnumerable<Collider> parts, CottagePreparationPlan plan)
        { return parts.Where(c => c.enabled && !c.isTrigger).All(c => plan.Contains(c.bounds.min.x,c.bounds.min.z,.2f)&&plan.Contains(c.bounds.min.x,c.bounds.max.z,.2f)&&plan.Contains(c.bounds.max.x,c.bounds.min.z,.2f)&&plan.Contains(c.bounds.max.x,c.bounds.max.z,.2f)); }
        /// <summary>
        /// Fills plan.Clearance and returns an empty string on success, or a message for the first
        /// unsuitable obstruction or for going over sixteen entries. Keys are added while scanning,
        /// so the list can be partly filled when a message is returned.
        /// </summary>
        internal static string Survey(CottagePlot plot, CottagePreparationPlan plan)
        {
            var map = new Dictionary<ZDO, Component>();
            // Each cell is probed with a 2.8-unit cube centred 1.5 above the plan floor. Distinct
            // keeps a collider that overlaps several cells from being handled twice.
            foreach (Collider col in plan.Cells.SelectMany(cell => Physics.OverlapBox(new Vector3(cell.X, plan.Floor + 1.5f, cell.Z), new Vector3(1.4f, 1.4f, 1.4f), Quaternion.identity, LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore)).Distinct())
            {
                // Characters, dropped items and the plot's own colliders are not obstructions.
                if (col.GetComponentInParent<Character>() || col.GetComponentInParent<ItemDrop>() || col.GetComponentInParent<CottagePlot>() == plot) continue;
                Component rc = Root(col); if (!Suitable(rc, plan)) return "The home contains an obstruction that cannot be safely cleared.";
                // Duplicate keys are skipped, so the several colliders of one tree or rock add
                // only one entry.
                string key = BackgroundTimber.Identify(rc.GetComponent<ZNetView>().GetZDO()); if (!plan.Clearance.Contains(key)) plan.Clearance.Add(key);
                // The limit is checked after each addition, so a seventeenth distinct source fails
                // the survey.
                if (plan.Clearance.Count > 16) return "Approve a smaller clearing project with at most sixteen natural obstructions.";
            }
            return "";
        }
        /// <summary>
        /// A collider is authorized only when its root is still suitable and that root's ZDO
        /// matches one of the plan's Clearance keys.
        /// </summary>
        internal static bool Authorized(Collider c, CottagePreparationPlan plan)
        { Component root = Root(c); if (!Suitable(root, plan)) return false; ZDO data = root.GetComponent<ZNetView>().GetZDO(); return plan.Clearance.FirstOrDefault(k => BackgroundTimber.Resolve(k) == data) != null; }
        /// <summary>
        /// Returns the first Clearance source whose ZDO still exists and whose object is loaded.
        /// Entries that resolve to a ZDO but are not loaded are skipped, and the result is null
        /// when nothing qualifies.
        /// </summary>
        internal static Component Next(CottagePlot plot)
        {
            CottagePreparationPlan plan = CottageGroundPreparation.Read(plot); if (plan == null) return null;
            foreach (string key in plan.Clearance)
            {
                ZDO data = BackgroundTimber.Resolve(key); if (data == null) continue;
                // The component is picked in a fixed order: tree, log, MineRock5, MineRock, then
                // Destructible.
                GameObject obj = ZNetScene.instance.FindInstance(data.m_uid); if (obj) return obj.GetComponent<TreeBase>() ?? (Component)obj.GetComponent<TreeLog>() ?? obj.GetComponent<MineRock5>() ?? (Component)obj.GetComponent<MineRock>() ?? obj.GetComponent<Destructible>();
            }
            return null;
        }
        /// <summary>
        /// Unlike Next, this counts sources whose ZDO still exists even if their object is not
        /// loaded.
        /// </summary>
        internal static bool Pending(CottagePlot plot)
        { CottagePreparationPlan plan = CottageGroundPreparation.Read(plot); return plan != null && plan.Clearance.Any(k => BackgroundTimber.Resolve(k) != null); }
        /// <summary>
        /// Gives the position a worker should stand at for the current source, or the plot position
        /// when nothing is left to clear.
        /// </summary>
        internal static Vector3 Point(CottagePlot plot, Vector3? from = null)
        {
            Component c = Next(plot); if (!c) return plot.transform.position; Vector3 origin = from ?? plot.transform.position;
            // For a boulder, the target is the enabled part with health left that lies nearest the
            // origin; if there is no such part, the woodcutting work point is used instead.
            if (FamilyMining.Boulder(c)) { Collider part = IslandSettlements.RockParts(c).Where(k=>k.enabled && FamilyMining.Health(k)>0).OrderBy(k=>k.bounds.SqrDistance(origin)).FirstOrDefault(); if (part) return FamilyMining.WorkPoint(part, origin); }
            return FamilyWoodcutting.WorkPoint(c, origin);
        }
        /// <summary>
        /// Trees, logs and stumps need an axe, and every other source needs a pickaxe. The result
        /// is empty when nothing is queued.
        /// </summary>
        internal static string Tool(CottagePlot plot) { Component c=Next(plot); return c==null?"":(c is TreeBase||c is TreeLog||c is Destructible?"Axe":"Pickaxe"); }
        /// <summary>
        /// Returns the source's minimum tool tier, or 0 when the source is null or of another type.
        /// </summary>
        internal static int Tier(Component source) { return source is TreeBase t ? t.m_minToolTier : source is TreeLog l ? l.m_minToolTier : (source is MineRock5 r5 ? r5.m_minToolTier : (source is MineRock r ? r.m_minToolTier : (source as Destructible)?.m_minToolTier ?? 0)); }
        internal static int Tier(CottagePlot plot) { return Tier(Next(plot)); }
        private static byte[] Bytes(Inventory inventory) { ZPackage package = new ZPackage(); inventory.Save(package); return package.GetArray(); }
        /// <summary>
        /// Sums the health of a tree prefab and the prefabs it breaks into. For example, a tree of
        /// 100 with a log of 60 carrying 2 sub-log points of 30, plus a stump of 40, gives 100 +
        /// (60 + 2×30) + 40 = 260.
        /// </summary>
        private static float Health(GameObject prefab, int depth = 0)
        {
            // Recursion stops at depth 5 and adds 0 from there, which bounds loops in prefab
            // references.
            if (depth > 5) return 0;
            TreeBase tree = prefab.GetComponent<TreeBase>(); if (tree != null) return tree.m_health + (tree.m_logPrefab ? Health(tree.m_logPrefab,depth+1):0f) + (tree.m_stubPrefab ? Health(tree.m_stubPrefab,depth+1):0f);
            TreeLog log = prefab.GetComponent<TreeLog>(); if (log != null) return log.m_health + (log.m_subLogPrefab ? log.m_subLogPoints.Length * Health(log.m_subLogPrefab,depth+1):0f);
            return prefab.GetComponent<Destructible>()?.m_health ?? 0f;
        }
        /// <summary>
        /// Performs one cut and returns true only when work was recorded without finishing, or when
        /// the delivery was committed. Every refusal returns false, often after setting a message
        /// on the plot.
        /// </summary>
        internal static bool Step(FamilyActor actor, CottagePlot plot)
        {
            if (!CottageProcurement.CanSeek(actor,plot) || plot.Progress != 0) return false;
            CottagePreparationPlan plan = CottageGroundPreparation.Read(plot); if (plan == null) return false;
            // The worker must be within 2.1 units of the work point computed from its own
            // position.
            Component source = Next(plot); if (!source || !Suitable(source,plan) || Vector3.Distance(actor.transform.position,Point(plot,actor.transform.position))>2.1f) return false;
            // Every cell must pass the ground-preparation check before any work counts, and the
            // first problem found is recorded.
            foreach (CottageGroundCell cell in plan.Cells) { string error=CottageGroundPreparation.Issue(plot,plan,cell,true); if(error!=""){plot.RecordSiteFailure(error);return false;} }
            ZNetView view=source.GetComponent<ZNetView>(); ZDO sourceData=view.GetZDO(); GameObject prefab=ZNetScene.instance.GetPrefab(sourceData.GetPrefab());
            string receipt=sourceData.GetString(Receipt,"");
            // A saved receipt means the work is already complete, so only the delivery is retried
            // and no further cut is made.
            if(receipt!="")
            {
                try {
                    // Receipts over 140000 characters are rejected before parsing, and parsing is
                    // limited to depth 8.
                    if(receipt.Length>140000) throw new InvalidOperationException();
                    CottageClearingTransfer savedTransfer=JsonConvert.DeserializeObject<CottageClearingTransfer>(receipt,new JsonSerializerSettings{MaxDepth=8});
                    return savedTransfer!=null && Commit(plot,source,savedTransfer);
                }
                catch(Exception ex) when(ex is JsonException||ex is FormatException||ex is InvalidOperationException){plot.RecordSiteFailure("The saved clearing delivery needs inspection; source and supplies are preserved.");return false;}
            }
            // The tool must match the source's kind, still have durability, and meet the source's
            // tier.
            string kind=Tool(plot); int tier=Tier(source);
            ItemDrop.ItemData tool=FamilyEquipment.EnsureTool(actor,item=>VillageBarter.ToolKind(item)==kind&&item.m_durability>0&&item.m_shared.m_toolTier>=tier);
            if(tool==null||tool.m_shared.m_toolTier<tier){plot.Problem="Clearing needs my usable owned "+kind.ToLowerInvariant()+" of tier "+tier+" or better.";actor.WorkStatus=plot.Problem;return false;}
            // Returns without recording work while the body is attacking or when the tool cannot
            // be equipped.
            if(actor.Body.InAttack()||actor.Body.GetCurrentWeapon()!=tool&&!actor.Body.EquipItem(tool,false))return false;
            Inventory site=plot.GetComponent<Container>().GetInventory(); string loot=sourceData.GetString(Loot,""); bool rock=FamilyMining.Boulder(source);
            int partCount=rock?IslandSettlements.RockParts(source).Count(k=>k.enabled&&FamilyMining.Health(k)>0):0;
            // Builds a fingerprint from the ZDO health (-1 when unset) and, for rocks, each part's
            // health, with round-trip invariant formatting so that equal values produce equal
            // text.
            string health=sourceData.GetFloat(ZDOVars.s_health,-1f).ToString("R",CultureInfo.InvariantCulture)+":"+(rock?string.Join(",",IslandSettlements.RockParts(source).Select(k=>FamilyMining.Health(k).ToString("R",CultureInfo.InvariantCulture))):"");
            string nativeHealth=sourceData.GetString("cottage.clear.native-health","");
            // The fingerprint is saved on the first cut. If the source is later changed by
            // anything other than this recorded work, the cut is refused.
            if(nativeHealth!=""&&nativeHealth!=health){plot.RecordSiteFailure("The clearing source was changed by another worker; preserve it for inspection.");return false;}
            Dictionary<string,int> planned;
            if(loot=="")
            {
                planned=new Dictionary<string,int>();
                // For rocks, each remaining part adds the stack size of every prefab in its drop
                // list to the plan, so two parts each dropping 2 stones plan 4.
                if(rock){DropTable drops=FamilyMining.Drops(source);for(int part=0;part<partCount;part++)foreach(GameObject prefabItem in drops.GetDropList()){ItemDrop drop=prefabItem.GetComponent<ItemDrop>();if(drop!=null)planned[prefabItem.name]=(planned.TryGetValue(prefabItem.name,out int stack)?stack:0)+drop.m_itemData.m_stack;}}
                else BackgroundTimber.Drops(prefab,planned,0);
                // An empty plan, or any entry outside 1 to 1000, stops the work before anything is
                // saved.
                if(planned.Count==0||planned.Any(k=>k.Value<1||k.Value>1000)){plot.Problem="The clearing source needs loot inspection.";return false;}
                // Ownership is claimed first so the ZDO writes come from this client.
                view.ClaimOwnership(); sourceData.Set(Loot,JsonConvert.SerializeObject(planned)); sourceData.Set("cottage.clear.native-health",health);
            }
            else
            {
                // Saved loot is limited to 65536 characters, 32 entries, non-blank names and
                // counts from 1 to 1000.
                try{if(loot.Length>65536)throw new InvalidOperationException();planned=JsonConvert.DeserializeObject<Dictionary<string,int>>(loot,new JsonSerializerSettings{MaxDepth=8});if(planned==null||planned.Count>32||planned.Any(k=>string.IsNullOrWhiteSpace(k.Key)||k.Value<1||k.Value>1000))throw new InvalidOperationException();}catch(Exception ex)when(ex is JsonException||ex is InvalidOperationException){plot.RecordSiteFailure("Saved clearing loot needs inspection; the source is preserved.");return false;}
            }
            // A copy of the chest is used to test the whole delivery. A copy, rather than the
            // chest, means a partial fit changes nothing.
            Inventory simulated=new Inventory("Clearing capacity",null,site.GetWidth(),site.GetHeight()); NativeInventoryData.Load(simulated,new ZPackage(Bytes(site)));
            // Each planned stack must fit in full; for example, inserting 30 when only 20 fits
            // stops the work.
            foreach(var output in planned){ItemDrop.ItemData clone=FamilyGear.Build(new PackItem{Prefab=output.Key,Stack=output.Value});if(clone==null||NativePropertyTransfer.Insert(simulated,clone)!=output.Value){plot.Problem="Make room in the construction chest for all finite clearing materials.";return false;}}
            // Axes use chop damage and pickaxes use pickaxe damage; a non-positive or non-finite
            // value is refused.
            float hit=kind=="Axe"?tool.GetDamage().m_chop:tool.GetDamage().m_pickaxe; if(hit<=0||float.IsNaN(hit)||float.IsInfinity(hit))return false;
            // For rocks, the total is the remaining health of the enabled parts. For other
            // sources, it is the prefab health scaled by world level, for example 260 × (1 + 2 ×
            // 0.5) = 520.
            float total=rock?IslandSettlements.RockParts(source).Where(k=>k.enabled).Sum(k=>Math.Max(0f,FamilyMining.Health(k))):Health(prefab,0)*(1f+Game.m_worldLevel*Game.instance.m_worldLevelMineHPMultiplier);
            float previous=sourceData.GetFloat(Work,0);if(float.IsNaN(previous)||float.IsInfinity(previous)||previous<0||float.IsNaN(total)||float.IsInfinity(total)||total<=0){plot.RecordSiteFailure("The clearing work record needs inspection; source and tools are preserved.");return false;}
            // Work is stored as accumulated damage on the source's ZDO rather than applied as
            // damage to the object.
            view.ClaimOwnership(); sourceData.Set(Work,previous+hit);
            // Each cut costs one point of durability, never going below zero, and the actor's gear
            // is then captured and persisted.
            tool.m_durability=Math.Max(0,tool.m_durability-1);FamilyGear.Capture(actor);actor.Plugin.Persist(null);
            Vector3 look=source.transform.position-actor.transform.position;if(look.sqrMagnitude>.01f)actor.Body.SetLookDir(look.normalized);
            var attack=tool.m_shared.m_attack;actor.GetComponent<ZSyncAnimation>()?.SetTrigger(attack.m_attackAnimation+(attack.m_attackChainLevels>1?"0":""));
            // Counts cuts as ceiling(total / hit). For example, total 520 and hit 40 give 13 cuts,
            // and previous 80 plus 40 shows 3/13; the Min keeps the count from passing the total.
            plot.Problem="Carefully clearing the approved "+(rock?"boulder":"timber")+" for my home ("+Math.Min(Mathf.CeilToInt(total/hit),Mathf.CeilToInt((previous+hit)/hit))+"/"+Mathf.CeilToInt(total/hit)+" cuts)";actor.WorkStatus=plot.Problem;
            // Returns here while the accumulated work is below the total. Reaching or passing the
            // total falls through to delivery.
            if(previous+hit<total)return true;
            // The receipt holds the chest contents as they are now and as they will be after
            // delivery.
            var transfer=new CottageClearingTransfer{Project=plot.Id,Source=BackgroundTimber.Identify(sourceData),Prefab=sourceData.GetPrefab(),Before=Convert.ToBase64String(Bytes(site)),After=Convert.ToBase64String(Bytes(simulated))};
            // The receipt is saved before committing, so an interrupted delivery resumes through
            // the receipt branch on a later call.
            sourceData.Set(Receipt,JsonConvert.SerializeObject(transfer));
            return Commit(plot,source,transfer);
        }
        /// <summary>
        /// Delivers the receipt's chest contents and removes the source; it returns false when the
        /// source no longer matches the plan or the receipt.
        /// </summary>
        private static bool Commit(CottagePlot plot,Component root,CottageClearingTransfer transfer)
        {
            CottagePreparationPlan plan=CottageGroundPreparation.Read(plot);ZDO data=root.GetComponent<ZNetView>().GetZDO();Container container=plot.GetComponent<Container>();
            // The receipt's source must still be listed in the plan and must resolve to this
            // root's ZDO.
            if(!plan.Clearance.Contains(transfer.Source)||BackgroundTimber.Resolve(transfer.Source)!=data)return false;
            // Disposition compares the receipt against the current project, source, prefab and
            // chest contents. An empty result means they disagree.
            Inventory inventory=container.GetInventory();string before=Convert.ToBase64String(Bytes(inventory));string disposition=transfer.Disposition(plot.Id,transfer.Source,data.GetPrefab(),before);
            if(disposition=="")
            {
                plot.RecordSiteFailure("The clearing delivery changed; preserve the source for inspection.");return false;
            }
            if(disposition=="Apply")
            {
                // Only "Apply" replaces the chest contents, then calls Container's non-public Save
                // through reflection. Any other non-empty result leaves the chest unchanged but
                // still removes the source.
                NativeInventoryData.Load(inventory,new ZPackage(Convert.FromBase64String(transfer.After)));AccessTools.Method(typeof(Container),"Save").Invoke(container,Array.Empty<object>());
            }
            // Colliders are disabled before the source is destroyed, and ownership is claimed
            // first so this client can destroy it.
            root.GetComponent<ZNetView>().ClaimOwnership();foreach(Collider col in root.GetComponentsInChildren<Collider>())col.enabled=false;ZNetScene.instance.Destroy(root.gameObject);
            SceneIndex.Clear();plot.ClearSiteFailures();return true;
        }
    }
}

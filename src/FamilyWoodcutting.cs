/*
 * Lets a settlement worker find and cut trees, logs and stumps near active logging markers. Target
 * narrows the loaded timber in stages: a working axe, reachable markers, timber near a marker,
 * area access, tool tier, and storage room for the drops. At the first stage that leaves nothing,
 * it writes a reason into WorkStatus. Chop re-checks the chosen target, equips the axe, claims
 * network ownership and applies chop-only damage. Products works out what cutting yields, which
 * the storage checks rely on. A Harmony postfix flags trees grown from plants so markers can
 * exclude them.
 */
namespace ZalvaTor;

using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class FamilyWoodcutting {
    /// <summary>
    /// ZDO key set on trees grown from plants; InArea rejects such targets unless the covering
    /// marker allows planted trees.
    /// </summary>
    internal const string Planted = "dynasties.tree.planted";
    /// <summary>
    /// Stub prefab names taken from every TreeBase prefab; the set is rebuilt whenever
    /// ZNetScene.instance differs from _stumpScene.
    /// </summary>
    static readonly HashSet<string> StumpPrefabs = [];
    static ZNetScene? _stumpScene;
    /// <summary>
    /// Only an axe-skill tool with positive chop damage counts; durability is not checked here, so
    /// callers test it separately.
    /// </summary>
    internal static ItemDrop.ItemData? Axe(FamilyActor actor) {
        ItemDrop.ItemData? tool = FamilyEquipment.WorkTool(actor, Skills.SkillType.Axes);
        return tool != null && tool.m_shared.m_skillType == Skills.SkillType.Axes && tool.GetDamage().m_chop > 0f ? tool : null;
    }
    /// <summary>
    /// A missing view or ZDO reads as not planted, so such targets pass the planted test.
    /// </summary>
    internal static bool InArea(FamilyActor actor, Component target) => target && Vector3.Distance(Settlement.HomeFor(actor.Person), target.transform.position) <= actor.Plugin.WorkRange && PrivateArea.CheckAccess(target.transform.position, 0f, false, false) && SceneIndex.Get<LoggingMarker>().Any(m => m && m.Active && Vector3.Distance(m.transform.position, target.transform.position) <= 20f && (m.AllowPlanted || target.GetComponent<ZNetView>()?.GetZDO()?.GetBool(Planted, false) != true));
    /// <summary>
    /// proposedTool lets a caller test a tool other than the worker's current axe.
    /// </summary>
    internal static bool Cuttable(FamilyActor actor, Component target, ItemDrop.ItemData? proposedTool = null) {
        ItemDrop.ItemData? tool = proposedTool ?? Axe(actor);
        if (tool == null || tool.m_shared.m_skillType != Skills.SkillType.Axes || tool.GetDamage().m_chop <= 0f || tool.m_durability <= 0f || !target || !InArea(actor, target)) return false;
        ZNetView? view = target.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        // Any other type gets int.MaxValue and always fails the tier test; a tier 2 axe cuts a
        // tier 2 log but not a tier 3 one.
        int tier = target switch { TreeBase tree => tree.m_minToolTier, TreeLog log => log.m_minToolTier, Destructible stump when IsStump(stump) => stump.m_minToolTier, _ => int.MaxValue };
        return tier <= tool.m_shared.m_toolTier;
    }
    internal static bool IsStump(Destructible target) {
        if (!target || !ZNetScene.instance) return false;
        if (_stumpScene != ZNetScene.instance) {
            _stumpScene = ZNetScene.instance;
            StumpPrefabs.Clear();
            foreach (GameObject prefab in _stumpScene.m_prefabs.Where(prefab => prefab)) if (prefab.GetComponent<TreeBase>() is { } tree && tree.m_stubPrefab) StumpPrefabs.Add(tree.m_stubPrefab.name);
        }
        return StumpPrefabs.Contains(Utils.GetPrefabName(target.gameObject));
    }
    /// <summary>
    /// Follows drop tables, objects spawned on destruction, and tree to log to sub-log prefabs.
    /// Depth 0 to 5 is walked and deeper calls yield nothing, which bounds prefab cycles. Names can
    /// repeat, so callers apply Distinct.
    /// </summary>
    internal static IEnumerable<string> Products(GameObject prefab, int depth = 0) {
        if (prefab) {
            if (depth > 5) yield break;
            TreeBase? tree = prefab.GetComponent<TreeBase>();
            TreeLog? log = prefab.GetComponent<TreeLog>();
            // The drop table is taken from TreeBase first, then TreeLog, then DropOnDestroyed.
            DropTable? drops = tree ? tree.m_dropWhenDestroyed : log ? log.m_dropWhenDestroyed : prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
            if (drops != null) foreach (DropTable.DropData drop in drops.m_drops) if (drop.m_item && FamilyStockpile.Supported(drop.m_item.name)) yield return drop.m_item.name;
            Destructible? destructible = prefab.GetComponent<Destructible>();
            if (destructible && destructible.m_spawnWhenDestroyed is GameObject spawned && spawned) {
                // The spawned object is yielded itself only if it is an item; its own products are
                // searched either way.
                if (spawned.GetComponent<ItemDrop>() && FamilyStockpile.Supported(spawned.name)) yield return spawned.name;
                foreach (string product in Products(spawned, depth + 1)) yield return product;
            }
            GameObject? nested = tree ? tree.m_logPrefab : log ? log.m_subLogPrefab : null;
            if (nested) foreach (string product in Products(nested, depth + 1)) yield return product;
        }
    }
    /// <summary>
    /// Each distinct product is sampled as a stack of 10, and CollectAmount must accept all 10. A
    /// stump with no products passes, because All is true on an empty list; other targets with no
    /// products fail.
    /// </summary>
    internal static bool StorageRoom(FamilyActor actor, Component target) {
        string[] products = Products(target.gameObject).Distinct().ToArray();
        if (products.Length == 0 && (target is not Destructible stump || !IsStump(stump))) return false;
        return products.All(resource => {
            ItemDrop.ItemData? sample = FamilyGear.Build(new PackItem { Prefab = resource });
            if (sample == null) return false;
            sample.m_stack = 10;
            return FamilyWork.CollectAmount(actor, sample, wholeHarvest: true) >= 10;
        });
    }
    /// <summary>
    /// Each stage filters the previous set, so the status always names the first stage that emptied
    /// it.
    /// </summary>
    internal static Component? Target(FamilyActor actor) {
        ItemDrop.ItemData? axe = Axe(actor);
        if (axe == null) {
            GearSlot? weapon = actor.Person.Worn("Weapon");
            ItemDrop.ItemData? equipped = weapon == null ? null : FamilyGear.Build(weapon);
            // Separates a worn axe with no durability from having no usable axe at all.
            actor.WorkStatus = equipped is { m_shared.m_skillType: Skills.SkillType.Axes, m_durability: <= 0f } ? "Axe needs repair" : "Woodcutter needs an equipped axe";
            return null;
        }
        if (axe.m_durability <= 0f) { actor.WorkStatus = "Axe needs repair"; return null; }
        LoggingMarker[] markers = SceneIndex.Get<LoggingMarker>().Where(m => m && m.Active).ToArray();
        if (markers.Length == 0) { actor.WorkStatus = "No active logging markers in loaded areas - place or enable a marker"; return null; }
        Vector3 home = Settlement.HomeFor(actor.Person);
        // Markers cover 20 units, so a marker is still useful up to WorkRange + 20 from home. With
        // WorkRange 50, a marker 70 away is kept and one 71 away is not.
        if (markers.All(m => Vector3.Distance(home, m.transform.position) > actor.Plugin.WorkRange + 20f)) { actor.WorkStatus = "Logging areas are outside this worker's home work range"; return null; }
        // Stumps are only the Destructibles that IsStump recognises; every candidate must lie
        // within 20 units of an active marker.
        Component[] loaded = SceneIndex.Get<TreeLog>().Cast<Component>().Concat(SceneIndex.Get<Destructible>().Where(IsStump)).Concat(SceneIndex.Get<TreeBase>()).Where(t => t && markers.Any(m => Vector3.Distance(m.transform.position, t.transform.position) <= 20f)).ToArray();
        if (loaded.Length == 0) { actor.WorkStatus = "No trees, logs or stumps loaded inside the active logging areas"; return null; }
        Component[] allowed = loaded.Where(t => InArea(actor, t)).ToArray();
        if (allowed.Length == 0) { actor.WorkStatus = "Marked timber is outside work range, protected by a ward, or planted-tree protection"; return null; }
        Component[] ready = allowed.Where(t => Cuttable(actor, t)).ToArray();
        if (ready.Length == 0) { actor.WorkStatus = "Marked timber needs a stronger axe or is not ready in the loaded world"; return null; }
        Component[] stored = ready.Where(t => StorageRoom(actor, t)).ToArray();
        // The reason is built from the first ready target only.
        if (stored.Length == 0) { actor.WorkStatus = StorageProblem(actor, ready[0]); return null; }
        // CanTryChore drops targets that cannot be tried now. Logs and stumps (key 0) sort before
        // standing trees (key 1), then by distance from the worker.
        Component? target = stored.Where(t => actor.CanTryChore("Chop", t)).OrderBy(t => t is TreeBase ? 1 : 0).ThenBy(t => Vector3.Distance(actor.transform.position, t.transform.position)).FirstOrDefault();
        if (!target) actor.WorkStatus = "Marked timber is temporarily blocked - retrying after the route or axe failure";
        return target;
    }
    /// <summary>
    /// Reports the first product that lacks pack room, checked before stockpile capacity. The
    /// stockpile message depends on whether any stockpile for that item is near home. The fallback
    /// covers targets where no product gives a reason, such as a stump with no products.
    /// </summary>
    static string StorageProblem(FamilyActor actor, Component target) {
        foreach (string resource in Products(target.gameObject).Distinct()) {
            ItemDrop.ItemData? sample = FamilyGear.Build(new PackItem { Prefab = resource });
            if (sample == null) continue;
            sample.m_stack = 10;
            if (FamilyWork.CarryRoom(actor, sample) < 10) return $"Pack cannot carry another 10 {resource} - unload supplies";
            if (FamilyWork.CollectAmount(actor, sample, wholeHarvest: true) < 10) return FamilyStockpile.Near(Settlement.HomeFor(actor.Person), resource).Length == 0 ? FamilyStockpile.MissingReason(Settlement.HomeFor(actor.Person), resource) : $"{resource} stockpile needs 10 free, unreserved spaces before more timber is cut";
        }
        return "No usable storage for this timber's drops";
    }
    /// <summary>
    /// Standing trees are approached at their pivot. Other targets use the nearest surface point
    /// among enabled, non-trigger colliders, or their position if there are none.
    /// </summary>
    internal static Vector3 WorkPoint(Component target, Vector3 from) {
        if (target is TreeBase) return target.transform.position;
        Vector3[] points = [.. target.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).Select(c => SurfacePoint(c, from)).OrderBy(p => Vector3.Distance(from, p))];
        return points.Length == 0 ? target.transform.position : points[0];
    }
    /// <summary>
    /// Non-convex mesh colliders are not passed to ClosestPoint. They are raycast from half a unit
    /// above `from` instead: first toward the bounds centre at the origin's height, then toward the
    /// true centre, else the centre itself is used.
    /// </summary>
    static Vector3 SurfacePoint(Collider collider, Vector3 from) {
        if (collider is MeshCollider { convex: false }) {
            Bounds bounds = collider.bounds;
            Vector3 origin = from + Vector3.up * 0.5f;
            Vector3 proposed = bounds.center;
            // Clamping keeps the aim point just inside the bounds, so the ray stays level when the
            // origin is within the collider's height.
            proposed.y = Mathf.Clamp(origin.y, bounds.min.y + 0.01f, bounds.max.y - 0.01f);
            Vector3 toward = proposed - origin;
            // Adding the bounds diagonal to the length lets the ray cross the whole collider.
            if (collider.Raycast(new(origin, toward.normalized), out RaycastHit hit, toward.magnitude + bounds.size.magnitude)) return hit.point;
            toward = bounds.center - origin;
            return collider.Raycast(new(origin, toward.normalized), out hit, toward.magnitude + bounds.size.magnitude) ? hit.point : bounds.center;
        }
        return collider.ClosestPoint(from);
    }
    /// <summary>
    /// Which rules apply depends on the case: a cottage project, the HomeTimber chore, or ordinary
    /// woodcutting. Ordinary work needs Woodcutter priority, the Home order, age 13 or more, and
    /// the ability to work, plus Cuttable and StorageRoom. Returns true only when a hit was
    /// delivered.
    /// </summary>
    internal static bool Chop(FamilyActor actor, Component target, CottagePlot? project = null) {
        if (project != null ? !CottageTimber.Allowed(actor, project, target) : actor.Chore == "HomeTimber" ? !AutonomousHousing.TimberAllowed(actor, target) : actor.Person.WorkPriority != "Woodcutter" || actor.Person.Order != "Home" || actor.Person.Age < 13f || !FamilyState.CanWork(actor.Person) || !Cuttable(actor, target) || !StorageRoom(actor, target)) return false;
        Vector3 point = WorkPoint(target, actor.transform.position);
        // The worker must be within 2.1 units of the work point and not already attacking.
        if (Vector3.Distance(actor.transform.position, point) > 2.1f || actor.Body.InAttack()) return false;
        ItemDrop.ItemData axe = Axe(actor)!;
        if (actor.Body.GetCurrentWeapon() != axe && !actor.Body.EquipItem(axe, false)) return false;
        ZNetView view = target.GetComponent<ZNetView>();
        // Damage is applied only by the ZDO owner, so if claiming fails, no hit is made.
        view.ClaimOwnership();
        if (!view.IsOwner()) return false;
        HitData hit = new() { m_toolTier = (short)axe.m_shared.m_toolTier, m_point = point + Vector3.up * 0.5f, m_dir = (target.transform.position - actor.transform.position).normalized, m_damage = axe.GetDamage() };
        hit.SetAttacker(actor.Body);
        // Replaces the full weapon damage so only the chop component is dealt.
        hit.m_damage = new() { m_chop = axe.GetDamage().m_chop };
        ZDO damageZdo = view.GetZDO();
        int maxHealthHash = ZDOVars.s_health;
        float maximumHealth = target switch { TreeBase tree => tree.m_health, TreeLog log => log.m_health, _ => ((Destructible)target).m_health };
        // Health is read before the hit, defaulting to the prefab value when the ZDO has none
        // stored.
        float maximumBeforeDamage = damageZdo.GetFloat(maxHealthHash, maximumHealth);
        actor.Body.SetLookDir(hit.m_dir);
        Attack attack = axe.m_shared.m_attack;
        // Weapons with attack chains use the first chain animation, suffixed "0".
        actor.GetComponent<ZSyncAnimation>().SetTrigger(attack.m_attackAnimation + (attack.m_attackChainLevels > 1 ? "0" : ""));
        ((IDestructible)target).Damage(hit);
        // Captures gear and persists it so the durability lost to the hit is saved.
        FamilyGear.Capture(actor);
        actor.Plugin.Persist();
        if (axe.m_durability <= 0f) { actor.WorkStatus = "Axe needs repair"; actor.Plugin.Say($"{actor.Person.Name}: Axe needs repair."); }
        // If health did not drop, the target is passed to DeferWoodcutting under "Chop", or
        // "HomeChop" for projects.
        if (target && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_health, maximumBeforeDamage) >= maximumBeforeDamage) actor.DeferWoodcutting(target, project == null ? "Chop" : "HomeChop");
        return true;
    }
    /// <summary>
    /// After Plant.Grow, a grown tree is flagged in its ZDO with the Planted key.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "Grow")]
    static class RememberPlanted { static void Postfix(GameObject __result) { if (__result && __result.GetComponent<TreeBase>()) __result.GetComponent<ZNetView>()?.GetZDO()?.Set(Planted, true); } }
}

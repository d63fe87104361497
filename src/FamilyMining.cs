/*
 * Decides which rocks family members may mine, which chests receive the yield, and performs a
 * single pickaxe swing. Rock resolves any collider or component to its MineRock5, MineRock or
 * Destructible owner, and Boulder, Ore and Drops classify it by prefab name and drop table. Target
 * scans every indexed rock and keeps colliders that pass Mineable (tool, tier, health, marker
 * area) and StorageRoom, picking the nearest. Mine then re-checks those gates, takes network
 * ownership, strikes, drains durability and persists gear. MiningMarker instances found through
 * SceneIndex decide both the mining area and which chests take ore.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class FamilyMining
{
    /// <summary>
    /// Returns the target itself when it already is one of the three rock types; otherwise it
    /// searches parents, including inactive ones, in the order MineRock5, MineRock, Destructible. A
    /// destroyed or null target yields null.
    /// </summary>
    internal static Component Rock(Component target)
    {
        return !target
            ? null
            : target is MineRock5 or MineRock or Destructible ? target : (Component)target.GetComponentInParent<MineRock5>(true) ?? target.GetComponentInParent<MineRock>(true) ?? (Component)target.GetComponentInParent<Destructible>(true);
    }
    internal static bool Boulder(Component target)
    {
        Component rock = Rock(target);
        // Only MineRock5 and MineRock expose a drop table here, so a Destructible never counts as
        // a boulder.
        DropTable drops = rock is MineRock5 five ? five.m_dropItems : (rock as MineRock)?.m_dropItems;
        ZNetView view = rock ? rock.GetComponent<ZNetView>() : null;
        // The networked prefab name is preferred because the scene object's name may differ from
        // it; the local prefab name is the fallback when the view is missing or invalid.
        GameObject prefab = view && view.IsValid() ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
        string name = prefab ? prefab.name : rock ? Utils.GetPrefabName(rock.gameObject) : "";
        // A boulder needs a matching name, no Piece component (so player-built stone is excluded),
        // at least one drop entry, and every entry must be Stone.
        return (name.StartsWith("rock", StringComparison.OrdinalIgnoreCase) || name == "MineRock_Stone" || name.StartsWith("highstone", StringComparison.Ordinal) || name.StartsWith("widestone", StringComparison.Ordinal)) && rock && !rock.GetComponent<Piece>() && drops?.m_drops.Count > 0 && drops.m_drops.All(d => d.m_item && d.m_item.name == "Stone");
    }
    internal static bool OreLoot(string name) { return name is "CopperOre" or "TinOre" or "SilverOre" or "IronScrap" or "FlametalOre" or "FlametalNew" or "Obsidian"; }
    internal static bool Ore(Component target)
    {
        Component rock = Rock(target);
        DropTable drops = Drops(target);
        // An ore rock needs at least one ore entry, and all of its entries must be ore or Stone,
        // so a table mixing ore with anything else is rejected.
        return rock && !rock.GetComponent<Piece>() && drops != null && drops.m_drops.Any(d => d.m_item && OreLoot(d.m_item.name)) && drops.m_drops.All(d => d.m_item && (OreLoot(d.m_item.name) || d.m_item.name == "Stone"));
    }
    internal static DropTable Drops(Component target)
    {
        Component rock = Rock(target);
        if (rock is MineRock5 five) return five.m_dropItems;
        if (rock is MineRock one) return one.m_dropItems;
        // For a Destructible, drops come from DropOnDestroyed first, otherwise from the rock
        // prefab it spawns; the damaged spawn is preferred over the destroyed one.
        if (rock is not Destructible destructible) return null;
        DropOnDestroyed drop = destructible.GetComponent<DropOnDestroyed>();
        if (drop) return drop.m_dropWhenDestroyed;
        GameObject spawn = destructible.m_spawnWhenDamaged ? destructible.m_spawnWhenDamaged : destructible.m_spawnWhenDestroyed;
        if (!spawn) return null;
        return spawn.GetComponent<MineRock5>()?.m_dropItems ?? spawn.GetComponent<MineRock>()?.m_dropItems;
    }
    internal static Container SourceChest(FamilyActor actor, Collider target)
    {
        // Finds the nearest household chest under an active ore-only marker whose position lies
        // within 20 m of the target's bounds (compared as squared distance, 400). Returns null
        // when none qualifies.
        return SceneIndex.Get<MiningMarker>().Where(m => m && m.OreOnly && m.Active && target.bounds.SqrDistance(m.transform.position) <= 20f * 20f).Select(m => m.GetComponent<Container>()).Where(c => c && FamilyHome.IsHouseholdChest(c, false)).OrderBy(c => Vector3.Distance(target.bounds.center, c.transform.position)).FirstOrDefault();
    }
    /// <summary>
    /// Follower mode and an assigned mining chest each limit delivery to a single chest; otherwise
    /// every ore-marker chest within work range of home is returned, nearest to the actor first. An
    /// empty array means nowhere to deliver.
    /// </summary>
    internal static Container[] OreChests(FamilyActor actor)
    {
        bool OreChest(Container c) => c && VillagePieceAccess.Allows(c) && FamilyHome.IsHouseholdChest(c, false) && Vector3.Distance(Settlement.HomeFor(actor.Person), c.transform.position) <= actor.Plugin.WorkRange && actor.DestinationAllowed("Store", c);
        if (actor.WorkingFollower)
        {
            Container attached = actor.ExpeditionMarker?.GetComponent<Container>();
            if (!attached || !VillagePieceAccess.Allows(attached) || !FamilyHome.IsHouseholdChest(attached, false) || !actor.DestinationAllowed("Store", attached))
                return Array.Empty<Container>();
            return new[] { attached };
        }
        if (actor.MiningChest)
        {
            if (!OreChest(actor.MiningChest)) return Array.Empty<Container>();
            return new[] { actor.MiningChest };
        }
        // This branch checks only that the marker has network data, not that it is Active, so a
        // paused ore marker's chest can still take deliveries.
        return SceneIndex.Get<MiningMarker>().Where(m => m && m.OreOnly && m.Data != null).Select(m => m.GetComponent<Container>()).Where(OreChest)
            .OrderBy(c => Vector3.Distance(actor.transform.position, c.transform.position)).ToArray();
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, ore is always cargo for a Stonecutter, but Stone
    /// counts only for a working follower or an actor with an assigned mining chest.
    /// </summary>
    internal static bool OreChestCargo(FamilyActor actor, ItemDrop.ItemData item) => actor.EffectivePriority == "Stonecutter" && item.m_dropPrefab && (OreLoot(item.m_dropPrefab.name) || item.m_dropPrefab.name == "Stone" && (actor.WorkingFollower || actor.MiningChest));
    internal static Container OreDelivery(FamilyActor actor) => OreChests(actor).FirstOrDefault(c => FamilyWork.CanStock(actor, c));
    internal static ItemDrop.ItemData Pickaxe(FamilyActor actor)
    {
        ItemDrop.ItemData weapon = FamilyEquipment.WorkTool(actor, Skills.SkillType.Pickaxes);
        // The tool must be a pickaxe-skill item that actually deals pickaxe damage; anything else
        // yields null.
        return weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes && weapon.GetDamage().m_pickaxe > 0 ? weapon : null;
    }
    internal static Vector3 WorkPoint(Component target, Vector3 from)
    {
        if (target is not Collider collider) return target.transform.position;
        // The ray starts 0.8 m above the feet. Its length is the distance to the centre plus the
        // bounds diagonal plus 1, so it can always reach the far side of the collider. If it
        // misses, the closest point on the bounds is used.
        Vector3 origin = from + Vector3.up * .8f, direction = collider.bounds.center - origin;
        return collider.Raycast(new Ray(origin, direction.normalized), out var hit, direction.magnitude + collider.bounds.size.magnitude + 1f) ? hit.point : collider.ClosestPointOnBounds(origin);
    }
    internal static bool InArea(FamilyActor actor, Collider target)
    {
        // A follower's home is its expedition marker, or its own position when it has no marker;
        // everyone else uses the settlement home.
        Vector3 home = actor.WorkingFollower ? (actor.ExpeditionMarker is { } expedition ? expedition.transform.position : actor.transform.position) : Settlement.HomeFor(actor.Person);
        float range = actor.Plugin.WorkRange;
        if (target.bounds.SqrDistance(home) > range * range) return false;
        // The marker type must match the rock: ore markers cover only ore rocks and boulder
        // markers only boulders. A follower may use only its own expedition marker.
        var markers = SceneIndex.Get<MiningMarker>().Where(m => m && (!actor.WorkingFollower || m == actor.ExpeditionMarker) && m.Active && m.OreOnly == Ore(target) && target.bounds.SqrDistance(m.transform.position) <= 20f * 20f).ToArray();
        if (markers.Length == 0) return false;
        Vector3 point = WorkPoint(target, actor.transform.position);
        // The cheap bounds test runs before the raycast. The exact work point must then be within
        // range of home, be accessible under private-area rules, and lie within 20 m of a
        // qualifying marker.
        return Vector3.Distance(home, point) <= range && PrivateArea.CheckAccess(point) && markers.Any(m => Vector3.Distance(m.transform.position, point) <= 20f);
    }
    internal static bool Mineable(FamilyActor actor, Collider target, ItemDrop.ItemData proposedTool = null)
    {
        // A proposed tool lets callers test a pickaxe the actor has not equipped yet.
        ItemDrop.ItemData tool = proposedTool ?? Pickaxe(actor);
        Component rock = Rock(target);
        // The rock's ZNetView is read only after this gate: a passing Boulder or Ore check
        // guarantees that Rock returned a component.
        if (!target || !target.enabled || !target.gameObject.activeInHierarchy || target.isTrigger || (!Boulder(target) && !Ore(target)) || tool == null || tool.m_shared.m_skillType != Skills.SkillType.Pickaxes || tool.GetDamage().m_pickaxe <= 0 || tool.m_durability <= 0 || !InArea(actor, target)) return false;
        ZNetView view = rock.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        // Rock only ever returns these three types, so the final cast holds.
        int tier = rock is MineRock5 five ? five.m_minToolTier : rock is MineRock one ? one.m_minToolTier : ((Destructible)rock).m_minToolTier;
        // Example: a rock with tier 2 and a tier 1 pickaxe fails here even at full health.
        return tier <= tool.m_shared.m_toolTier && Health(target) > 0;
    }
    /// <summary>
    /// Returns 0 whenever health cannot be determined, which callers treat as not mineable.
    /// </summary>
    internal static float Health(Collider target)
    {
        Component rock = Rock(target);
        if (!rock) return 0;
        if (rock is Destructible destructible)
        {
            ZNetView view = destructible.GetComponent<ZNetView>();
            // A Destructible's health is read from the networked ZDO, falling back to its prefab
            // m_health when the value has not been written yet.
            return view && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, destructible.m_health) : 0;
        }
        // MineRock and MineRock5 track health per hit area and are read through reflection. A null
        // m_hitAreas, or a collider that maps to no area (index below 0), gives 0.
        if (AccessTools.Field(rock.GetType(), "m_hitAreas").GetValue(rock) == null) return 0;
        int index = (int)AccessTools.Method(rock.GetType(), "GetAreaIndex").Invoke(rock, new object[] { target });
        if (index < 0) return 0;
        // MineRock stores each area's health in the ZDO under "Health" plus the area index, for
        // example "Health2" for area 2, with the rock's base health as the default.
        if (rock is MineRock old) return old.GetComponent<ZNetView>().GetZDO()?.GetFloat("Health" + index, old.GetHealth()) ?? 0;
        // MineRock5 keeps health on the hit-area object itself, so its m_health field is read
        // directly.
        object area = AccessTools.Method(typeof(MineRock5), "GetHitArea").Invoke(rock, new object[] { index });
        return area == null ? 0 : (float)AccessTools.Field(area.GetType(), "m_health").GetValue(area);
    }
    /// <summary>
    /// Checks for room by offering a 10-stone probe; anything short of the full 10 is treated as no
    /// room.
    /// </summary>
    internal static bool StorageRoom(FamilyActor actor)
    {
        ItemDrop.ItemData probe = FamilyGear.Build(new GearSlot { Prefab = "Stone" });
        if (probe == null) return false;
        probe.m_stack = 10;
        return FamilyWork.CollectAmount(actor, probe, true) >= 10;
    }
    internal static bool StorageRoom(FamilyActor actor, Component target)
    {
        // Boulders only ever yield stone, so they use the generic stone probe.
        if (!Ore(target)) return StorageRoom(actor);
        DropTable drops = Drops(target);
        Container original = actor.MiningChest;
        Collider collider = target as Collider ?? target.GetComponentsInChildren<Collider>().FirstOrDefault();
        // MiningChest is swapped to the target's own ore chest so that CollectAmount measures room
        // for that chest. The finally block restores the assignment even if a probe throws.
        // Working followers keep their expedition chest.
        if (!actor.WorkingFollower && collider) actor.MiningChest = SourceChest(actor, collider) ?? original;
        // Each ore or Stone drop is probed with a one-item clone, and every one of them must fit.
        // A missing drop table fails, while a table with no ore or Stone entries passes vacuously.
        try { return drops != null && drops.m_drops.Where(d => d.m_item && (OreLoot(d.m_item.name) || d.m_item.name == "Stone")).All(d => { ItemDrop.ItemData probe = d.m_item.GetComponent<ItemDrop>()?.m_itemData.Clone(); if (probe == null) return false; probe.m_dropPrefab = d.m_item; probe.m_stack = 1; return FamilyWork.CollectAmount(actor, probe, true) >= 1; }); }
        finally { actor.MiningChest = original; }
    }
    internal static Collider Target(FamilyActor actor)
    {
        ItemDrop.ItemData tool = Pickaxe(actor);
        if (tool == null || tool.m_durability <= 0)
        {
            GearSlot slot = actor.Person.Worn("Weapon");
            ItemDrop.ItemData weapon = slot == null ? null : FamilyGear.Build(slot);
            // Distinguishes a worn-out pickaxe, whether from the work tool or the worn weapon
            // slot, from having no pickaxe at all, so the status tells the player what to fix.
            actor.WorkStatus = tool != null || (weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes && weapon.m_durability <= 0) ? "Pickaxe needs repair" : "Stonecutter needs an equipped pickaxe";
            return null;
        }
        // Each rock contributes every child collider, because MineRock5 and MineRock track damage
        // per collider area.
        Collider target = (SceneIndex.Get<MineRock5>().Cast<Component>().Concat(SceneIndex.Get<MineRock>()).Concat(SceneIndex.Get<Destructible>()))
            .Where(r => r && (Boulder(r) || Ore(r)))
            .SelectMany(r => r.GetComponentsInChildren<Collider>())
            .Where(c =>
            {
                if (!Mineable(actor, c, null)) return false;
                VillageRequest request = VillageRequestRuntime.Active(actor);
                // During an active village request, only rocks whose drop table contains the
                // requested item are eligible.
                if (request != null && !(Drops(c)?.m_drops.Any(d => d.m_item && d.m_item.name == request.Item) ?? false)) return false;
                return StorageRoom(actor, c) && actor.CanTryChore("Mine", c);
            }).OrderBy(c => Vector3.Distance(actor.transform.position, WorkPoint(c, actor.transform.position))).FirstOrDefault();
        if (!target) actor.WorkStatus = "No mineable marked rock: check marker, pickaxe tier, free pack weight/slots and delivery storage";
        return target;
    }
    internal static bool Mine(FamilyActor actor, Collider target, CottagePlot project = null)
    {
        // A cottage project replaces the normal gates with CottageQuarry.Allowed. Otherwise the
        // actor needs the Stonecutter priority, must be at least 13, and must have the Home order
        // and pass CanWork unless they are a working follower. Mineable and StorageRoom are then
        // re-checked.
        if (actor.Body.InAttack() || (project ? !CottageQuarry.Allowed(actor, project, target) : actor.EffectivePriority != "Stonecutter" || actor.Person.Order != "Home" && !actor.WorkingFollower || actor.Person.Age < 13 || !FamilyState.CanWork(actor.Person) && !actor.WorkingFollower || !Mineable(actor, target) || !StorageRoom(actor, target)))
            return false;
        Vector3 point = WorkPoint(target, actor.transform.position);
        // The actor must be within 2.1 m of the work point; walking there is left to the caller.
        if (Vector3.Distance(actor.transform.position, point) > 2.1f) return false;
        Component rock = Rock(target);
        ZNetView view = rock.GetComponent<ZNetView>();
        // Damage is applied only by the ZDO owner, so ownership is claimed first and the swing is
        // abandoned if it was not granted.
        view.ClaimOwnership();
        if (!view.IsOwner()) return false;
        ItemDrop.ItemData tool = Pickaxe(actor);
        if (actor.Body.GetCurrentWeapon() != tool && !actor.Body.EquipItem(tool, false)) return false;
        // Health is sampled before the hit, so the drop can be compared afterwards. Drain scales
        // with the global durability rate, and an invalid or negative result aborts before any
        // damage.
        float health = Health(target), drain = tool.m_shared.m_useDurability ? tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate : 0;
        if (float.IsNaN(drain) || float.IsInfinity(drain) || drain < 0) return false;
        HitData hit = new HitData { m_hitCollider = target, m_point = point, m_dir = (point - actor.transform.position).normalized, m_toolTier = (short)tool.m_shared.m_toolTier, m_damage = new HitData.DamageTypes { m_pickaxe = tool.GetDamage().m_pickaxe } };
        hit.SetAttacker(actor.Body); actor.Body.SetLookDir(hit.m_dir);
        var attack = tool.m_shared.m_attack;
        // Chained attacks name their first animation step with a trailing 0, so it is appended
        // when there is more than one chain level.
        actor.GetComponent<ZSyncAnimation>().SetTrigger(attack.m_attackAnimation + (attack.m_attackChainLevels > 1 ? "0" : ""));
        ((IDestructible)rock).Damage(hit);
        // Durability is charged only when the hit had effect: the rock was destroyed, invalidated,
        // or lost health. Example: durability 3 with drain 1.5 becomes 1.5; it is clamped at 0.
        if ((!target || !rock || !view.IsValid() || Health(target) < health) && tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0, tool.m_durability - drain);
        FamilyGear.Capture(actor); actor.Plugin.Persist();
        if (tool.m_durability <= 0) { actor.WorkStatus = "Pickaxe needs repair"; actor.Plugin.Say(actor.Person.Name + ": Pickaxe needs repair."); }
        // A hit that left health unchanged defers this collider under a "Mine" or "HomeMine"
        // label, so the same target is not chosen again straight away.
        if (target && rock && view.IsValid() && Health(target) >= health) actor.DeferMining(target, project ? "HomeMine" : "Mine");
        return true;
    }
}

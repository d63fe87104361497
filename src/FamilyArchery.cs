/*
 * Makes bodies carrying a FamilyActor draw arrows from that actor's pack instead of their own
 * inventory. Harmony prefixes on Attack replace the ammo check, ammo selection and ammo
 * consumption for such bows. Every other character returns true and runs the game's own code. A
 * postfix on the spawn point recomputes the aim for target motion and projectile drop, and a
 * postfix after the shot captures gear and saves the pack.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

static class FamilyArchery
{
    // A follower's drawn, ammo-using bow takes its arrows from the follower's
    // pack rather than from the body's own inventory.
    internal static bool IsBow(ItemDrop.ItemData item) =>
        item != null
        && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
        && item.m_shared.m_attack.m_bowDraw
        && !string.IsNullOrEmpty(item.m_shared.m_ammoType);

    /// <summary>
    /// Returns the first item in the body's inventory that passes IsBow, or null.
    /// </summary>
    internal static ItemDrop.ItemData Bow(FamilyActor actor)
        => actor.Body.GetInventory().GetAllItems().FirstOrDefault(IsBow);

    internal static ItemDrop.ItemData Arrow(FamilyActor actor, ItemDrop.ItemData bow)
    {
        // No pack, or a pack that someone has open, means no shot.
        if (!actor.Pack || actor.Pack.IsInUse()) return null;
        // When several stacks match the bow's ammo type, the pack's inventory order decides which
        // kind is fired.
        return actor.Pack.GetInventory().GetAllItems().FirstOrDefault(
            i => i.m_stack > 0 && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                 && i.m_shared.m_ammoType == bow.m_shared.m_ammoType);
    }

    /// <summary>
    /// The actor is assigned even when the result is false. The result is true only for a body with
    /// a FamilyActor holding a qualifying bow.
    /// </summary>
    static bool Handles(Humanoid body, ItemDrop.ItemData bow, out FamilyActor actor)
        => (actor = body.GetComponent<FamilyActor>()) && IsBow(bow);

    [HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
    static class HasArrows
    {
        static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            // Returning false skips the original HaveAmmo, so __result is the whole answer.
            if (!Handles(character, weapon, out var actor)) return true;
            // A bow worn down to no durability cannot be drawn.
            __result = (!weapon.m_shared.m_useDurability || weapon.m_durability > 0f)
                       && Arrow(actor, weapon) != null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.EquipAmmoItem))]
    static class SelectArrow
    {
        static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!Handles(character, weapon, out var actor)) return true;
            // Only reports whether a matching arrow exists. Nothing is moved into the body's
            // inventory here.
            __result = Arrow(actor, weapon) != null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    static class ConsumeArrow
    {
        static bool Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ___m_ammoItem, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            if (!Handles(___m_character, ___m_weapon, out var actor)) return true;
            // Both the parameter and the attack's field are cleared first, so a failed shot leaves
            // no ammo item from an earlier one.
            ammoItem = ___m_ammoItem = null;
            __result = false;
            var arrow = Arrow(actor, ___m_weapon);
            if (arrow == null || ___m_weapon.m_shared.m_useDurability && ___m_weapon.m_durability <= 0f)
                return false;
            // The clone is taken before RemoveItem, since removing the last arrow may drop that
            // entry from the pack. The projectile then gets a single arrow while the pack stack
            // shrinks by one.
            var selected = arrow.Clone();
            selected.m_stack = 1;
            actor.Pack.GetInventory().RemoveItem(arrow, 1);
            ammoItem = ___m_ammoItem = selected;
            __result = true;
            // The pack is saved after every arrow removed.
            actor.SavePack();
            return false;
        }
    }

    // Lead the moving target by flight time, then lift the aim against the
    // projectile's gravity.
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    static class AimArrow
    {
        static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammoItem, Vector3 spawnPoint, ref Vector3 aimDir)
        {
            if (!Handles(___m_character, ___m_weapon, out var actor)) return;
            var target = actor.Brain.GetTargetCreature();
            if (!target || target.IsDead()) return;           // keep engine's aim
            var attack = ___m_weapon.m_shared.m_attack;
            var projectile = ___m_ammoItem?.m_shared.m_attack.m_attackProjectile
                             ?? attack.m_attackProjectile;
            // With no projectile prefab or Projectile component, gravity is 0 and only the lead is
            // applied.
            float gravity = projectile ? projectile.GetComponent<Projectile>()?.m_gravity ?? 0f : 0f;
            // The speed floor of 1 keeps the flight-time division finite.
            float speed = Mathf.Max(1f, attack.m_projectileVel);
            var d = target.GetCenterPoint() - spawnPoint; // spawn = muzzle origin
            float t = d.magnitude / speed;                // distance / speed, to first order
            // The flight time is distance over speed: 30 m at 60 gives t = 0.5. A target moving at
            // (4,0,0) shifts the aim 2 m, and a gravity of 5 lifts it by 0.5·5·0.25 = 0.625.
            var aim = target.GetCenterPoint() + target.GetVelocity() * t
                      + Vector3.up * (0.5f * gravity * t * t);
            aimDir = (aim - spawnPoint).normalized;
        }
    }

    // Ammo comes from the follower's pack, which they can open, so each
    // loosed arrow is persisted.
    [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
    static class SaveShot
    {
        static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (!Handles(___m_character, ___m_weapon, out var actor)) return;
            // Runs after the projectile is released, so the pack saved here already lacks the
            // arrow that UseAmmo took.
            FamilyGear.Capture(actor);
            actor.SavePack();
        }
    }
}

/*
 * Decides whether a family actor can go hunting right now and which game animals and drops count
 * as hunting targets and loot. Ready runs its checks in a fixed order: age and duty, protective
 * gear, weapon, weapon durability, arrows, then pack and delivery space for each expected product.
 * The first check that fails writes a message to the actor's WorkStatus and returns false, so only
 * one reason shows at a time.
 */
using UnityEngine;
namespace ZalvaTor;
internal static class FamilyHunting
{
    /// <summary>
    /// Only living, untamed animals whose prefab is exactly Boar or Deer count as prey.
    /// </summary>
    internal static bool IsPrey(Character animal) => animal && !animal.IsDead() && !animal.IsTamed() && (Utils.GetPrefabName(animal.gameObject) == "Boar" || Utils.GetPrefabName(animal.gameObject) == "Deer");
    internal static bool IsLoot(string prefab) => prefab == "RawMeat" || prefab == "DeerMeat" || prefab == "LeatherScraps" || prefab == "DeerHide" || prefab == "TrophyBoar" || prefab == "TrophyDeer";
    internal static bool Ready(FamilyActor actor, string meat = null)
    {
        if (!FamilyState.CanHunt(actor.Person, actor.Plugin.ElderAge.Value)) { actor.WorkStatus = "Hunting requires an adult below elder age who is on duty"; return false; }
        if (!FamilyEquipment.BasicProtection(actor)) { actor.WorkStatus = "I need usable leather body and leg protection before hunting; help me obtain gear at the board"; return false; }
        // A bow is preferred; the combat weapon is the fallback when no bow is found.
        var weapon = FamilyArchery.Bow(actor) ?? FamilyEquipment.CombatWeapon(actor);
        if (weapon == null || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed) { actor.WorkStatus = "Hunter needs an equipped weapon"; return false; }
        if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0) { actor.WorkStatus = "Hunting weapon needs repair"; return false; }
        // Arrows are only checked when a bow is the chosen weapon, so melee hunters skip this
        // step.
        if (FamilyArchery.Bow(actor) != null && FamilyArchery.Arrow(actor, weapon) == null) { actor.WorkStatus = "Hunter needs arrows in their pack"; return false; }
        var request = VillageRequestRuntime.Active(actor);
        // An explicit meat argument wins over an active hunt request, and with neither, the four
        // default meat and hide drops are checked.
        var products = meat != null ? VillageRequest.HuntProducts(meat) : request != null && request.HuntLoot ? VillageRequest.HuntProducts(request.Item) : new[] { "RawMeat", "DeerMeat", "LeatherScraps", "DeerHide" };
        foreach (var prefab in products)
        {
            var item = FamilyGear.Build(new GearSlot { Prefab = prefab });
            // A product that cannot be built is reported the same way as a full pack.
            if (item == null || FamilyWork.CarryRoom(actor, item) == 0) { actor.WorkStatus = "Hunter's pack is full - unload hunting loot"; return false; }
            // Even with pack room, every product also needs nonzero room at the active request's
            // collection point.
            var room = VillageRequestRuntime.CollectionRoom(actor, item, false);
            if (room == 0) { actor.WorkStatus = "Hunting request needs delivery space: collect goods at its board, close its storage, and keep the board available. Legacy requests need room in their delivery chest."; return false; }
        }
        return true;
    }
}

using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Family-member equipment durability policy. A named villager's worn gear is
/// part of family care and production, not something that silently erodes while
/// they are away or merely walking.
/// </summary>
internal static class FamilyGearDurability
{
    // While a family actor exists, vanilla passive equipment wear is skipped.
    [HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
    private static class PassiveWear
    {
        /// <summary>
        /// Returning false skips vanilla passive wear for any humanoid carrying a FamilyActor.
        /// </summary>
        private static bool Prefix(Humanoid __instance) =>
            !__instance.GetComponent<FamilyActor>();
    }

    // Restore the held shield's (or otherwise the current weapon's) durability
    // immediately after the vanilla block drain, while still letting native
    // block stamina, skills and animations happen.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class BlockingWear
    {
        /// <summary>
        /// The shield in the left hand is chosen first, otherwise the current weapon; non-family
        /// humanoids record null and are left alone.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData ___m_leftItem,
                                   out ValueTuple<ItemDrop.ItemData, float> __state)
        {
            var item = __instance.GetComponent<FamilyActor>()
                ? ___m_leftItem ?? __instance.GetCurrentWeapon()
                : null;
            __state = new ValueTuple<ItemDrop.ItemData, float>(item, item?.m_durability ?? 0f);
        }

        private static void Postfix(
            ValueTuple<ItemDrop.ItemData, float> __state)
        {
            // Only durability is restored, so block stamina, skills and animations still follow
            // vanilla.
            if (__state.Item1 != null) __state.Item1.m_durability = __state.Item2;
        }
    }
}

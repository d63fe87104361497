/*
 * Harmony prefix that blocks player profile saves while a board transfer is being prepared,
 * reporting failure to the caller instead.
 */
using HarmonyLib;

namespace ZalvaTor;

internal static partial class TransactionPreparationGuard
{
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    private static class CharacterSave
    {
        /// <summary>
        /// Priority.First makes this prefix run ahead of other prefixes on the same method, so no
        /// earlier patch acts on a save that is about to be dropped.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            if (!BoardTransferRecovery.Preparing) return true;
            // Returning false skips the original Save, so __result is what callers see; false
            // reports that nothing was written.
            __result = false;
            return false;
        }
    }
}

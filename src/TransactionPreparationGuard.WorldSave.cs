/*
 * Harmony prefix that skips the world save entirely while a board transfer is being prepared.
 */
using HarmonyLib;

namespace ZalvaTor;

internal static partial class TransactionPreparationGuard
{
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    private static class WorldSave
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix() => !BoardTransferRecovery.Preparing;
    }
}

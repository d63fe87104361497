/*
 * Limits interaction with village pieces in networked play. A Harmony prefix on each listed type's
 * Interact method lets the call run only when Allows accepts the piece. Otherwise it returns false
 * and tells the player the piece belongs to someone else.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class VillagePieceAccess
{
    /// <summary>
    /// Offline play allows everything. Networked play refuses until the network is ready, then
    /// allows only pieces whose creator ID matches the local player's.
    /// </summary>
    internal static bool Allows(Component piece)
    {
        var network = DynastyPlugin.Instance.Network;
        if (!network.Networked) return true;
        if (!network.Ready) return false;
        var p = piece ? piece.GetComponent<Piece>() : null;
        return p && Player.m_localPlayer && p.GetCreator() == Player.m_localPlayer.GetPlayerID();
    }

    [HarmonyPatch]
    private static class ProtectVillagePieces
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] {typeof(SettlementBoard), typeof(LoggingMarker),
                typeof(MiningMarker), typeof(FarmMarker), typeof(SummonAltar),
                typeof(EmptyStockpile), typeof(CottagePlot)})
            {
                // Types without an Interact method are skipped rather than patched.
                MethodInfo method = AccessTools.Method(type, "Interact");
                if (method != null) yield return method;
            }
        }

        private static bool Prefix(Component __instance, ref bool __result)
        {
            if (VillagePieceAccess.Allows(__instance)) return true;
            __result = false;
            DynastyPlugin.Instance.Say("That village piece belongs to another player.");
            return false;
        }
    }
}

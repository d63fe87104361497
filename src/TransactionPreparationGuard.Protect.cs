using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// While a board transfer is being prepared, world and character saves are
/// suppressed so that no half-prepared withdrawal is written to disk.
/// </summary>
internal static partial class TransactionPreparationGuard
{
}

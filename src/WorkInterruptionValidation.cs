using System;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Native product validation for village work that no longer remains identified
/// exclusively by a detached controller. Partial cancellation must settle what
/// has already arrived, unavailable contract workers must not advance offline,
/// a normal worker must produce real native fuel, and its unfinished job must
/// survive a genuine actor unload/reload and still pay exactly once.
/// </summary>
internal static partial class WorkInterruptionValidation
{
    /// <summary>
    /// The report sits in the game root; the first stage overwrites it and the restart stage
    /// appends to it.
    /// </summary>
    private static string Report =>
        System.IO.Path.Combine(Paths.GameRootPath, "work-interruption-validation.txt");

    private static void Check(bool ok, string message)
    {
        System.IO.File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
        // Throwing ends the running coroutine, so the first failed check stops every later step
        // and leaves FAIL as the last report line.
        if (!ok) throw new InvalidOperationException(message);
    }

    /// <summary>Add fixture supplies through the same native item lifecycle the boards run.</summary>
    internal static void Supply(Inventory inv, string prefab, int count)
    {
        // A rejected add, for example from a full inventory, fails the run here instead of letting
        // later counts drift.
        Check(inv.AddItem(FamilyGear.Build(new PackItem { Prefab = prefab, Stack = count })),
            "Native interruption supplies " + prefab + " x" + count);
    }
}

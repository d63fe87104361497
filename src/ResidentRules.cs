using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

// ── Personal space (design: "personal-space smoothing ... so they never
// overlap their props or other people") ──

[HarmonyPatch(typeof(Character), nameof(Character.SetMoveDir))]
static class ResidentPersonalSpaceMovement
{
    static void Prefix(Character __instance, ref Vector3 dir)
    {
        // Near-zero directions (squared length below 0.001) are left alone, so a standing resident
        // is never nudged into motion by the spacing rule.
        if (dir.sqrMagnitude >= 0.001f)
        {
            var actor = __instance.GetComponent<FamilyActor>();
            if (actor)
                dir = actor.RespectPersonalSpace(dir);
        }
    }
}

/// <summary>
/// Runs only for characters carrying a FamilyActor; every other character keeps the run flag it
/// asked for.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetRun))]
static class ResidentPersonalSpaceRunning
{
    static void Prefix(Character __instance, ref bool run)
    {
        // A resident yielding to a crowd walks instead of running.
        if (!run) return;
        var actor = __instance.GetComponent<FamilyActor>();
        if (actor && Time.time < actor.CrowdYieldUntil) run = false;
    }
}

// Runs after Character.CustomFixedUpdate has moved the body, hence a postfix.
[HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
static class ResidentContactSafety
{
    /// <summary>
    /// Called every physics step with that step's dt, so any pushing correction must scale with dt
    /// rather than assume a fixed frame.
    /// </summary>
    static void Postfix(Character __instance, float dt)
    {
        var actor = __instance.GetComponent<FamilyActor>();
        if (actor) actor.PreventBodyPushing(dt);
    }
}

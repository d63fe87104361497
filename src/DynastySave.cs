/*
 * Isolates saves for test runs: when the command line has -dynasties-isolated and a -savedir value
 * containing dynasties-test, one prefix reports cloud storage as unsupported and the other returns
 * that value as the save path.
 */
using System;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;

namespace ZalvaTor;

[HarmonyPatch(typeof(FileHelpers), nameof(FileHelpers.CloudStorageSupported), MethodType.Getter)]
internal static class IsolatedCloudPatch
{
    private static bool Prefix(ref bool __result)
    {
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-savedir");
        // If -savedir is the last argument, i + 1 equals the length, so the original getter runs.
        if (!args.Contains("-dynasties-isolated") || i < 0 || i + 1 >= args.Length ||
            !args[i + 1].Contains("dynasties-test"))
            return true;
        __result = false;
        // Returning false skips the original getter, so the false result stands.
        return false;
    }
}

[HarmonyPatch(typeof(Utils), nameof(Utils.GetSaveDataPath))]
internal static class IsolatedSavePathPatch
{
    private static bool Prefix(ref string __result)
    {
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-savedir");
        if (!args.Contains("-dynasties-isolated") || i < 0 || i + 1 >= args.Length ||
            !args[i + 1].Contains("dynasties-test"))
            return true;
        __result = args[i + 1];
        return false;
    }
}

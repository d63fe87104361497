/*
 * Fixes the release's version strings: a prerelease label and a numeric plugin version.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class ReleaseIdentity
{
    internal const string Version = "0.2.5-alpha.1";
    internal const string PluginVersion = "0.2.5.1";
}

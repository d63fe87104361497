/*
 * Collects frame times and the durations of selected plugin methods when the game is launched with
 * -dynasties-profile. Every 30 real seconds it appends one JSON line of summaries to a file in the
 * game root. Harmony prefixes stamp a timestamp, and the matching postfix hands it to Record.
 * Update samples each frame's duration and, at each flush, adds GC collection deltas, memory
 * figures and transaction-file totals. Both sample sets are cleared after every flush, so each
 * line covers one window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Bounded opt-in profiling capturing frame time, allocation, GC and selected plugin operation timings.
/// Enabled with the game launch argument -dynasties-profile; no observer is registered in normal play.
/// </summary>
internal sealed class RuntimeMeasurements : MonoBehaviour
{
    /// <summary>
    /// Read once from the command line; both the hooks and Record check it.
    /// </summary>
    internal static readonly bool Enabled = Environment.GetCommandLineArgs().Contains("-dynasties-profile");
    private static readonly Dictionary<string, List<double>> Timings = new();
    /// <summary>
    /// Holds at most 8192 frame samples per window; further frames are dropped until the next
    /// flush.
    /// </summary>
    private readonly List<double> frames = new(8192);
    /// <summary>
    /// Stores the last seen collection count for generations 0 to 2, so each flush reports only the
    /// collections since the previous one.
    /// </summary>
    private readonly int[] collections = new int[3];
    private float next;

    internal static void Record(string name, long start)
    {
        if (!Enabled || start == 0L) return;
        if (!Timings.TryGetValue(name, out var values)) Timings[name] = values = new List<double>();
        // Ticks become milliseconds: with a Frequency of 10,000,000, a difference of 25,000 ticks
        // gives 2.5 ms. Each name keeps at most 8192 samples per window.
        if (values.Count < 8192)
            values.Add((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
    }

    private void Awake()
    {
        next = Time.realtimeSinceStartup + 30f;
        for (var i = 0; i < 3; i++) collections[i] = GC.CollectionCount(i);
    }

    private static long? WorkingSet()
    {
        // Any failure, or a reading that is not positive, gives null in the JSON.
        try { using var p = System.Diagnostics.Process.GetCurrentProcess(); p.Refresh(); var v = p.WorkingSet64; return v > 0 ? v : null; }
        catch { return null; }
    }

    private static object Stats(List<double> samples)
    {
        var sorted = samples.OrderBy(x => x).ToArray();
        // Nearest-rank percentile: with 10 samples, q .95 picks index ceil(9.5)-1 = 9, the
        // maximum, and q .5 picks index 4. Empty sets report zeros.
        double P(double q) => sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(q * sorted.Length) - 1)];
        return new { count = sorted.Length, avgMs = sorted.Length == 0 ? 0 : sorted.Average(), p50Ms = P(.5), p95Ms = P(.95), p99Ms = P(.99), maxMs = sorted.Length == 0 ? 0 : sorted[^1] };
    }

    private void Update()
    {
        if (frames.Count < 8192) frames.Add(Time.unscaledDeltaTime * 1000.0);
        if (Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + 30f;
        try
        {
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            var gc = new int[3];
            for (var generation = 0; generation < 3; generation++)
            {
                var count = GC.CollectionCount(generation);
                gc[generation] = count - collections[generation];
                collections[generation] = count;
            }
            // JSON files in the transactions folder are counted and their sizes summed; a missing
            // folder counts as none.
            var transactions = Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions");
            var files = Directory.Exists(transactions) ? Directory.GetFiles(transactions, "*.json").Select(p => new FileInfo(p)).ToArray() : Array.Empty<FileInfo>();
            var info = new
            {
                recordedUtc = DateTime.UtcNow.ToString("O"),
                plugin = "0.2.5-alpha.1",
                unityTimeMs = Time.realtimeSinceStartup,
                timeScale = Time.timeScale,
                // Nearby world/NPC profiles contain no player or account information.
                localPlayer = Player.m_localPlayer != null,
                residents = family?.People.Count(p => p.Alive),
                activeAgents = plugin.Actors.Count,
                activeAgentsCaptured = plugin.Actors.Values.Count(a => a && a.gameObject.activeInHierarchy),
                homes = family?.Homes.Count,
                externalJobs = family?.Requests.Count,
                frame = Stats(frames),
                timings = Timings.ToDictionary(p => p.Key, p => Stats(p.Value)),
                managedMemoryBytes = GC.GetTotalMemory(false),
                workingSetBytes = WorkingSet(),
                gcDelta = gc,
                transactionFiles = files.Length,
                transactionBytes = files.Sum(p => p.Length),
            };
            File.AppendAllText(Path.Combine(BepInEx.Paths.GameRootPath, "dynasties-performance.jsonl"),
                Newtonsoft.Json.JsonConvert.SerializeObject(info) + "\n");
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogWarning("Dynasties measurements unavailable: " + exception.Message);
        }
        // Both sample sets are cleared whether or not the write succeeded, so a failed window is
        // not carried into the next one.
        frames.Clear();
        Timings.Clear();
    }
}

[HarmonyPatch]
internal static class RuntimeMeasurementHooks
{
    /// <summary>
    /// Seven methods are timed; each recorded name is the declaring type name plus the method name.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(DynastyPlugin), "Update");
        yield return AccessTools.Method(typeof(DynastyPlugin), nameof(DynastyPlugin.Persist));
        yield return AccessTools.Method(typeof(RemoteJobs), nameof(RemoteJobs.Tick));
        yield return AccessTools.Method(typeof(RemoteCottages), nameof(RemoteCottages.Tick));
        yield return AccessTools.Method(typeof(ResidentDepartures), nameof(ResidentDepartures.Tick));
        yield return AccessTools.Method(typeof(AutonomousHousing), nameof(AutonomousHousing.Start));
        yield return AccessTools.Method(typeof(AutonomousHousing), nameof(AutonomousHousing.Survey));
    }

    /// <summary>
    /// Returning false when profiling is off stops Harmony from patching these methods.
    /// </summary>
    static bool Prepare() => RuntimeMeasurements.Enabled;
    static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();
    static void Postfix(MethodBase __originalMethod, long __state) =>
        RuntimeMeasurements.Record(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name, __state);
}

/*
 * Measures code sections and frames against one shared stopwatch and logs warnings only while the
 * performance log setting is on. A timed action or Laps sequence reports when it reaches 5 ms, and
 * a frame reports at 50 ms or more, at most once per second. Laps gathers named split times
 * between Mark calls and prints them all in one warning.
 */
using System.Diagnostics;
using UnityEngine;

namespace ZalvaTor;

// Config-gated spike reporter: quiet generally, shows only stalls and frames that
// are genuinely bad, with the count of simulated residents present at the time.
internal static class FrameProbe
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private const double StepMs = 5;
    private const double FrameMs = 50;
    private static float _nextFrameReport;

    /// <summary>
    /// Create one per measured sequence, call Mark after each part, then call Report once.
    /// </summary>
    internal sealed class Laps
    {
        private readonly string _name;
        private readonly double _start;
        private double _last;
        private readonly System.Text.StringBuilder _parts = new();

        internal Laps(string name) { _name = name; _start = _last = Clock.Elapsed.TotalMilliseconds; }

        internal void Mark(string part)
        {
            double now = Clock.Elapsed.TotalMilliseconds;
            // Appends " part=ms" for the time since the previous mark, for example " load=3.2".
            _parts.Append(' ').Append(part).Append('=').Append((now - _last).ToString("0.0"));
            _last = now;
        }

        internal void Report()
        {
            // The total runs from construction to now, so it includes any time after the last
            // Mark.
            double total = Clock.Elapsed.TotalMilliseconds - _start;
            // Still gated by the coarser step threshold so only real stalls report.
            if (On && total >= StepMs)
                DynastyPlugin.Instance.Log.LogWarning(
                    $"[Perf] {_name} {total:0.0} ms:{_parts}");
        }
    }
    
    /// <summary>
    /// Reads as false when the config entry is null.
    /// </summary>
    private static bool On => DynastyPlugin.Instance.LogPerformance?.Value ?? false;

    internal static void Time(string name, System.Action action)
    {
        if (!On) { action(); return; }
        double started = Clock.Elapsed.TotalMilliseconds;
        // The duration is logged even if the action throws; the exception still propagates.
        try { action(); }
        finally
        {
            double ms = Clock.Elapsed.TotalMilliseconds - started;
            if (ms >= StepMs) DynastyPlugin.Instance.Log.LogWarning($"[Perf] {name} took {ms:0.0} ms");
        }
    }

    internal static void Frame()
    {
        if (!On) return;
        float ms = UnityEngine.Time.unscaledDeltaTime * 1000f;
        // For example, a 60 ms frame at time 10.0 logs, and further spikes stay silent until 11.0;
        // a 49 ms frame never logs.
        if (ms < FrameMs || UnityEngine.Time.unscaledTime < _nextFrameReport) return;
        _nextFrameReport = UnityEngine.Time.unscaledTime + 1f;
        DynastyPlugin.Instance.Log.LogWarning(
            $"[Perf] Frame spike {ms:0} ms (residents loaded {DynastyPlugin.Instance.Actors.Count})");
    }
}

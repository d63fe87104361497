/*
 * Takes a restorable snapshot of a plot's road plan together with the native terrain data it
 * paints. Capture keeps the plan's raw saved string and one Base64 copy of TCData per distinct
 * terrain key, sorted ordinally; a missing array is stored as empty. Restore checks the whole
 * snapshot before writing anything. It allows at most 16 unique terrains whose keys and pitches
 * match the plan's exactly, and each must resolve and parse. Only then does it write every terrain
 * and finally the plan string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ZalvaTor;

/// <summary>
/// Captures a saved road plan together with the native terrain data of every terrain it touches,
/// and restores both from such a snapshot after checking that its participants match the plan.
/// </summary>
internal static class VillageAccessEffects
{
    private sealed class Terrain { public string Key = "", Data = ""; public int Pitch; }
    private sealed class Snapshot { public string Plan = ""; public List<Terrain> Terrain = []; }

    internal static string Capture(CottagePlot plot)
    {
        var plan = VillageAccess.Read(plot) ?? throw new InvalidOperationException("Missing saved access corridor");
        var saved = new Snapshot { Plan = plot.Data.GetString("cottage.access") };
        // A terrain shared by several cells is saved once, with the pitch of its first reference.
        foreach (var r in plan.Cells.SelectMany(c => c.Native).GroupBy(r => r.Key)
            .Select(g => g.First()).OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            var z = BackgroundTimber.Resolve(r.Key) ??
                throw new InvalidOperationException("Missing native access terrain");
            saved.Terrain.Add(new Terrain { Key = r.Key, Pitch = r.Pitch,
                Data = Convert.ToBase64String(z.GetByteArray(ZDOVars.s_TCData) ?? []) });
        }
        return JsonConvert.SerializeObject(saved);
    }

    internal static void Restore(CottagePlot plot, string json)
    {
        var saved = JsonConvert.DeserializeObject<Snapshot>(json) ??
            throw new InvalidOperationException("Missing access snapshot");
        var plan = VillageAccess.Parse(saved.Plan, plot.Id);
        // Rejects more than 16 terrains or a repeated key before comparing with the plan.
        if (saved.Terrain == null || saved.Terrain.Count > 16 ||
            saved.Terrain.Select(t => t.Key).Distinct().Count() != saved.Terrain.Count)
            throw new InvalidOperationException("Invalid access terrain participants");
        var expected = plan.Cells.SelectMany(c => c.Native).GroupBy(n => n.Key)
            .ToDictionary(g => g.Key, g => g.First().Pitch);
        if (saved.Terrain.Count != expected.Count || saved.Terrain.Any(t =>
                !expected.TryGetValue(t.Key, out int pitch) || pitch != t.Pitch))
            throw new InvalidOperationException("Access snapshot participants do not match the saved survey");
        foreach (var t in saved.Terrain)
        {
            if (BackgroundTimber.Resolve(t.Key) == null)
                throw new InvalidOperationException("Missing original access terrain");
            // Parsed only to validate; the result is discarded.
            RemoteTerrainData.Read(Convert.FromBase64String(t.Data), t.Pitch);
        }
        // Writes start only after every terrain has passed the checks above.
        foreach (var t in saved.Terrain) VillageAccess.WriteTerrain(t.Key, t.Data);
        plot.Data.Set("cottage.access", saved.Plan);
    }
}

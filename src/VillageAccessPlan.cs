/*
 * Holds the saved road model: a centerline of points and grid cells, each with up to four native
 * paint references. Valid bounds every field: version 1, a 32-hex project id, 2 to 129 finite
 * points with positive length, 1 to 512 cells unique by X and Z, each cell's center within 1.2 of
 * the centerline, and keys unique per cell. Surveyed adds that every unapplied cell has paint
 * references. Distance, Length and CrossesBox work in the X-Z plane only and ignore Y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

[Serializable] public sealed class AccessPoint { public float X, Y, Z; }
[Serializable] public sealed class AccessPaintRef
{
    /// <summary>
    /// Pitch defaults to 65, inside the 2 to 257 range Valid accepts.
    /// </summary>
    public int Index, Pitch = 65;
    public float R, G, B, A;
    public string Key = "";
}
[Serializable] public sealed class AccessCell
{
    public int X, Z;
    public float Y;
    public bool Applied;
    public List<AccessPaintRef> Native = [];
}
[Serializable] public sealed class VillageAccessPlan
{
    public int Version = 1;
    public string Project = "";
    public string Destination = "";
    public List<AccessPoint> Points = [];
    public List<AccessCell> Cells = [];
    public bool Valid => Version == 1 && Project?.Length == 32 &&
        Project.All(Uri.IsHexDigit) && Destination != null && Destination.Length <= 128 &&
        Points != null && Points.Count >= 2 && Points.Count <= 129 &&
        Points.All(p => p != null && Finite(p.X) && Finite(p.Y) && Finite(p.Z)) &&
        Length > 0 && Cells != null && Cells.Count > 0 && Cells.Count <= 512 &&
        Cells.All(c => c != null) &&
        Cells.Select(c => (c.X, c.Z)).Distinct().Count() == Cells.Count &&
        Cells.All(c => c != null && Finite(c.Y) &&
        Distance(c.X + .5f, c.Z + .5f) <= 1.2f &&
        c.Native != null && c.Native.Count <= 4 && c.Native.All(n => n != null) &&
        c.Native.Select(n => n.Key).Distinct().Count() == c.Native.Count &&
        c.Native.All(n => n?.Key != null && n.Key.Length == 32 &&
        n.Key.All(Uri.IsHexDigit) && n.Pitch >= 2 && n.Pitch <= 257 &&
        n.Index >= 0 && n.Index < n.Pitch * n.Pitch && Finite(n.R) && Finite(n.G) &&
        Finite(n.B) && Finite(n.A)));
    public bool Surveyed => Valid && Cells.All(c => c.Applied || c.Native.Count > 0);
    static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    /// <summary>
    /// Sums the horizontal segment lengths; points (0,0) then (3,4) give 5.
    /// </summary>
    public double Length => Points == null ? 0 :
        Points.Zip(Points.Skip(1), (a, b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) +
            (a.Z - b.Z) * (a.Z - b.Z))).Sum();
    /// <summary>
    /// Projects the point onto each segment, clamping t to 0..1, and keeps the smallest distance.
    /// Segment (0,0)-(10,0) and point (5,2) give t 0.5 and distance 2. A zero-length segment uses
    /// its start point. Fewer than two points returns double.MaxValue.
    /// </summary>
    public double Distance(float x, float z)
    {
        double best = double.MaxValue;
        if (Points == null) return best;
        for (int i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1]; var b = Points[i];
            double vx = b.X - a.X, vz = b.Z - a.Z, len = vx * vx + vz * vz;
            double t = len <= 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * vx + (z - a.Z) * vz) / len));
            best = Math.Min(best, Math.Sqrt(Math.Pow(x - a.X - t * vx, 2) + Math.Pow(z - a.Z - t * vz, 2)));
        }
        return best;
    }
    /// <summary>Samples the saved centerline across a site's oriented footprint so the clearance
    /// is capped at every interval rather than only at waypoints.</summary>
    public bool CrossesBox(float x, float z, float yaw, float halfX, float halfZ, float clearance = 1.1f)
    {
        double r = yaw * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
        for (int i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1]; var b = Points[i];
            // Samples at most every 0.5 units; a 3-unit segment gives 6 intervals and 7 samples.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Z - a.Z, 2)) / .5));
            // A segment needing more than 2048 intervals, over 1024 units, counts as crossing
            // without sampling.
            if (n > 2048) return true;
            for (int step = 0; step <= n; step++)
            {
                double t = (double)step / n, px = a.X + (b.X - a.X) * t - x, pz = a.Z + (b.Z - a.Z) * t - z;
                // The sample's offset is rotated by the yaw into the box's own axes, then compared
                // with each half-extent widened by the clearance.
                if (Math.Abs(px * cos - pz * sin) <= halfX + clearance &&
                    Math.Abs(px * sin + pz * cos) <= halfZ + clearance) return true;
            }
        }
        return false;
    }
}
/// <summary>
/// Maps a village plot search cursor to a hub, an offset and a quarter-turn rotation.
/// </summary>
internal static class VillagePlotSearch
{
    /// <summary>
    /// Rotation changes fastest, then hub, then offset. Cursor 9 with 2 hubs and 3 offsets gives
    /// hub 9/4%2 = 0, offset 9/8%3 = 1 and rotation 1*90 = 90. The long multiply keeps 4 times hubs
    /// from overflowing int.
    /// </summary>
    internal static (int Hub, int Offset, int Rotation) Candidate(int cursor, int hubs, int offsets)
    {
        if (cursor < 0 || hubs < 1 || offsets < 1) throw new InvalidOperationException("Invalid village plot search");
        return (cursor / 4 % hubs, (int)(cursor / (4L * hubs) % offsets), cursor % 4 * 90);
    }
}

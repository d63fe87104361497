/*
 * Plans, reserves and builds a walking path from an autonomous home site's entrance to a nearby
 * hub: another home, a board, an altar, the arrival point or an existing road. Survey asks the
 * navmesh pathfinder for routes to the nearest hubs and samples each route for dry, open ground.
 * It turns each passing route into one-metre cells and keeps the cheapest; Capture then records
 * the current terrain paint under each unapplied cell. The plan is stored as JSON in the plot's
 * data under Key, and Read and Parse restore it. Step paints one cell per call, rewrites the
 * terrain data through WriteTerrain and saves the plan again, with NextWork as a per-plot
 * cooldown. Inspect checks that a finished path is still walkable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

internal static class VillageAccess
{
    /// <summary>
    /// Keyed by plot Id, holds the Time.time before which Step will not work that plot again; it is
    /// set 3 seconds ahead after each success or surface failure and lives only in memory.
    /// </summary>
    private static readonly Dictionary<string, float> NextWork = new();
    internal const string Key = "cottage.access";
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    internal static Vector3 Point(AccessPoint p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Cells are addressed by floored coordinates, so the centre is offset by half a unit: cell (3,
    /// -2) at height 10 gives (3.5, 10, -1.5).
    /// </summary>
    internal static Vector3 Point(AccessCell c) => new(c.X + 0.5f, c.Y, c.Z + 0.5f);
    /// <summary>
    /// The local offset is (-2, 0, -7) for a family home and (-1, 0, -6) otherwise, rotated by the
    /// site's rotation and dropped to the ground.
    /// </summary>
    internal static Vector3 Entry(AutonomousHomeSite s) => AutonomousHousing.Ground(AutonomousHousing.Center(s) + AutonomousHousing.Rotation(s) * new Vector3(s.FamilyHome ? -2 : -1, 0, (s.FamilyHome ? -3 : -2) - 4));
    /// <summary>
    /// A plan held by both a living resident and a home appears twice, so grouping by Project keeps
    /// one plan per project.
    /// </summary>
    internal static IEnumerable<VillageAccessPlan> Reservations() => Plugin.Family.People.Where(p => p.Alive && p.HomeSite?.Access != null).Select(p => p.HomeSite.Access).Concat(Plugin.Family.Homes.Where(h => h.Access != null).Select(h => h.Access)).GroupBy(a => a.Project).Select(g => g.First());
    /// <summary>
    /// Each home contributes its plan's first point, or for a completed plot without a plan, a
    /// grounded point 4 units ahead of its front along the entrance column. Points without a
    /// heightmap are dropped. Points that round to the same 4-unit bucket collapse to the first
    /// one, e.g. x 4.4 and 5.6 both give bucket 1.
    /// </summary>
    internal static Vector3[] Hubs(Vector3 origin)
    {
        List<Vector3> points = new() { origin };
        foreach (HouseholdSite home in Plugin.Family.Homes)
        {
            VillageAccessPlan access = home.Access;
            if (access != null) { points.Add(Point(access.Points[0])); continue; }
            CottagePlot p = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && p.Completed && p.Id == home.Id);
            if (p) points.Add(AutonomousHousing.Ground(p.Center + p.Rotation * new Vector3(p.EntranceX, 0, p.Front - 4)));
        }
        return points.Where(p => Heightmap.FindHeightmap(p)).GroupBy(p => (Mathf.RoundToInt(p.x / 4), Mathf.RoundToInt(p.z / 4))).Select(g => g.First()).ToArray();
    }
    internal static bool NativeRoadInFootprint(AutonomousHomeSite site)
    {
        // Samples a square at 0.5 steps from -half-0.5 to half+0.5 in site-local space; half 3
        // gives 15 by 15, or 225 ground checks.
        bool Painted(Vector3 center, int half)
        {
            for (float x = -half - .5f; x <= half + .5f; x += .5f)
                for (float z = -half - .5f; z <= half + .5f; z += .5f)
                    if (VillageRoads.At(AutonomousHousing.Ground(center + AutonomousHousing.Rotation(site) * new Vector3(x, 0, z)))) return true;
            return false;
        }
        // The workshop square is only checked when Workbench is the empty string, matching the
        // other footprint tests in this class.
        return Painted(AutonomousHousing.Center(site), site.FamilyHome ? 3 : 2) || Painted(AutonomousHousing.AnchorPoint(site), 1) || (site.Workbench == "" && Painted(AutonomousHousing.Workshop(site), 2));
    }
    internal static bool BlocksSite(AutonomousHomeSite site, bool preserveNativeRoads = true)
    {
        Vector3 center = AutonomousHousing.Center(site), cache = AutonomousHousing.AnchorPoint(site), workshop = AutonomousHousing.Workshop(site);
        int half = site.FamilyHome ? 3 : 2;
        // Plans belonging to this site's own project are excluded, so a re-survey is not blocked
        // by the plan it is replacing.
        return (preserveNativeRoads && NativeRoadInFootprint(site)) || Reservations().Where(p => p.Project != site.Id).Any(p => p.CrossesBox(center.x, center.z, site.Yaw, half + .2f, half + .2f, 1.1f) || p.CrossesBox(cache.x, cache.z, site.Yaw, 1, 1, 1.1f) || (site.Workbench == "" && p.CrossesBox(workshop.x, workshop.z, site.Yaw, 2.2f, 2.2f, 1.1f)));
    }
    private static bool Inside(float x, float z, float cx, float cz, float yaw, float half)
    {
        // Rotating the offset by the inverse yaw puts the point into the box's local frame; the
        // comparison is strict, so a point exactly on the edge is outside.
        Vector3 p = Quaternion.Inverse(Quaternion.Euler(0, yaw, 0)) * new Vector3(x - cx, 0, z - cz);
        return Mathf.Abs(p.x) < half && Mathf.Abs(p.z) < half;
    }
    /// <summary>
    /// Ground is reserved if it lies in this site's footprint plus 0.9, within 1.8 of its anchor,
    /// or in its workshop box. It is also reserved near any other resident's site, with a margin of
    /// 1, or inside any other home's axis-aligned square, half 2 for a starter home and 3
    /// otherwise, plus 0.9.
    /// </summary>
    private static bool ReservedGround(Vector3 at, AutonomousHomeSite site)
    {
        int half = site.FamilyHome ? 3 : 2;
        if (Inside(at.x, at.z, site.X, site.Z, site.Yaw, half + .9f)) return true;
        Vector3 cache = AutonomousHousing.AnchorPoint(site), workshop = AutonomousHousing.Workshop(site);
        if (Vector3.Distance(at, cache) < 1.8f || (site.Workbench == "" && Inside(at.x, at.z, workshop.x, workshop.z, site.Yaw, 3))) return true;
        if (Plugin.Family.Residents.Any(p =>
        {
            AutonomousHomeSite s = p.HomeSite;
            return s != null && s.Id != site.Id && (Inside(at.x, at.z, s.X, s.Z, s.Yaw, (s.FamilyHome ? 3 : 2) + 1) || Vector3.Distance(at, AutonomousHousing.AnchorPoint(s)) < 1.8f || (s.Workbench == "" && Vector3.Distance(at, AutonomousHousing.Workshop(s)) < 3));
        })) return true;
        return Plugin.Family.Homes.Any(h => h.Id != site.Id && Inside(at.x, at.z, h.X, h.Z, 0, (h.Starter ? 2 : 3) + .9f));
    }
    /// <summary>
    /// ground keeps the input point on early failures and becomes the raycast hit afterwards. A
    /// normal y below 0.82 rejects slopes steeper than about 35 degrees, and ground must stand 0.75
    /// above water.
    /// </summary>
    internal static bool Surface(Vector3 at, AutonomousHomeSite site, out Vector3 ground)
    {
        ground = at;
        if (NativeLandProtection.Issue(at, 0, .75f, .75f, .25f) != "") return false;
        if (!Physics.Raycast(at + Vector3.up * 8, Vector3.down, out RaycastHit hit, 20, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
            || hit.normal.y < .82f || hit.point.y < ZoneSystem.instance.m_waterLevel + .75f) return false;
        ground = hit.point;
        Heightmap hm = hit.collider.GetComponent<Heightmap>();
        if (!hm || hm.IsCultivated(ground) || !PrivateArea.CheckAccess(ground, 0, false, false) || ReservedGround(ground, site)) return false;
        // The capsule spans 0.4 to 1.65 above the ground; colliders belonging to characters or
        // item drops do not count as obstructions.
        Collider[] bad = Physics.OverlapCapsule(ground + Vector3.up * .4f, ground + Vector3.up * 1.65f, .45f,
            LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"), QueryTriggerInteraction.Ignore);
        return !bad.Any(c => !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>());
    }
    /// <summary>
    /// Returns "" on success and a status message otherwise. When Capture fails, plan is still set
    /// even though a message is returned.
    /// </summary>
    internal static string Survey(AutonomousHomeSite site, Vector3 from, out VillageAccessPlan plan)
    {
        plan = null;
        if (BlocksSite(site)) return "Leaving existing village paths and entrances clear";
        Vector3 entry = Entry(site);
        if (!Surface(entry, site, out entry) || !Cottage.WalkRoute(from, entry)) return "Looking for a clear, dry home entrance connected to the village";
        // G biases both the ordering and the final score: existing native paths get -4, the
        // arrival origin +8, and homes, boards and altars 0.
        List<(Vector3 P, string Name, float G)> hubs = new();
        foreach (HouseholdSite h in Plugin.Family.Homes.Where(h => h.Id != site.Id))
        {
            VillageAccessPlan other = h.Access;
            if (other != null) { hubs.Add((Point(other.Points[0]), "Home " + h.Id, 0)); continue; }
            CottagePlot p = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && p.Id == h.Id);
            if (p) hubs.Add((AutonomousHousing.Ground(p.Center + p.Rotation * new Vector3(p.EntranceX, 0, p.Front - 4)), "Home " + h.Id, 0));
        }
        foreach (var b in SceneIndex.Get<SettlementBoard>().Where(b => b && VillagePieceAccess.Allows(b)).Take(16))
        {
            Vector3? p = ToolMaintenance.Point(b, 2.5f, entry); if (p != null) hubs.Add((p.Value, "Assignment board", 0));
        }
        foreach (var a in SceneIndex.Get<SummonAltar>().Where(a => a && VillagePieceAccess.Allows(a)).Take(8))
        {
            Vector3? p = ToolMaintenance.Point(a, 2.5f, entry); if (p != null) hubs.Add((p.Value, "Altar", 0));
        }
        Vector3 origin = new(site.OriginX, site.OriginY, site.OriginZ);
        hubs.Add((origin, "Arrival or previous home approach", 8));
        // Scans a 9 by 9 grid at 4-unit spacing within 16 units of the entry for painted road.
        for (int x = -16; x <= 16; x += 4)
            for (int z = -16; z <= 16; z += 4)
            {
                Vector3 road = AutonomousHousing.Ground(entry + new Vector3(x, 0, z));
                if (VillageRoads.At(road)) hubs.Add((road, "Existing native path", -4));
            }
        float best = float.MaxValue;
        // Only the 24 hubs with the lowest distance plus bias are tried, since each needs a full
        // path query.
        foreach ((Vector3 P, string Name, float G) hub in hubs.OrderBy(t => Vector3.Distance(entry, t.P) + t.G).Take(24))
        {
            if (!Surface(hub.P, site, out Vector3 target)) continue;
            List<Vector3> path = new();
            // A path counts only if it ends within 1.5 of the hub's ground point.
            if (!Pathfinding.instance.GetPath(entry, target, path, Pathfinding.AgentType.Humanoid, requireNavmesh: true, useRepair: true, isPatrolPath: false) || path.Count == 0 || Vector3.Distance(path.Last(), target) > 1.5f) continue;
            List<Vector3> raw = new() { entry }; raw.AddRange(path); raw.Add(target);
            // Consecutive points closer than 0.1 are merged, for example when the pathfinder's
            // first point repeats the entry.
            List<Vector3> points = raw.Aggregate(new List<Vector3>(), (list, p) => { if (list.Count == 0 || Vector3.Distance(list.Last(), p) > .1f) list.Add(p); return list; });
            if (points.Count < 2 || points.Count > 129) continue;
            VillageAccessPlan candidate = new() { Project = site.Id, Destination = hub.Name, Points = points.Select(p => new AccessPoint { X = p.x, Y = p.y, Z = p.z }).ToList() };
            if (candidate.Length > 160) continue;
            // Prove the finite sampled centreline before reserving any cell.
            // A missed gap fails cleanly and the next candidate is evaluated.
            List<Vector3> sampled = new(); bool centeredDry = true;
            for (int i = 1; i < points.Count && centeredDry; i++)
            {
                Vector3 a = points[i - 1], b = points[i];
                // Sampling is at most 0.7 apart and includes both ends: a 2.0 segment gives
                // ceil(2.86) = 3 steps, so positions at 0, 2/3, 4/3 and 2.
                int samples = Math.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / .7f));
                for (int s = 0; s <= samples; s++)
                    if (!Surface(Vector3.Lerp(a, b, s / (float)samples), site, out Vector3 p)) { centeredDry = false; break; } else sampled.Add(p);
            }
            if (!centeredDry) continue;
            HashSet<(int, int)> area = new();
            // For each sample, the cells within one unit are kept when candidate.Distance of the
            // cell centre is at most 0.85, building a strip roughly 1.7 wide.
            foreach (Vector3 p in sampled)
                for (int x = Mathf.FloorToInt(p.x - 1); x <= Mathf.FloorToInt(p.x + 1); x++)
                    for (int z = Mathf.FloorToInt(p.z - 1); z <= Mathf.FloorToInt(p.z + 1); z++)
                        if (candidate.Distance(x + .5f, z + .5f) <= .85f) area.Add((x, z));
            if (area.Count == 0 || area.Count > 512) continue;
            // Cells are ordered by the index of the first sample within 1.2, so painting runs from
            // the entry outward. FindIndex gives -1 when no sample is that close, which puts such
            // cells first.
            foreach ((int x, int z) in area.OrderBy(c => sampled.FindIndex(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(c.Item1 + .5f, c.Item2 + .5f)) < 1.2f)))
            {
                // The nearest sample's height seeds the raycast, so the check starts close to the
                // path rather than at an arbitrary level.
                Vector3 near = sampled.OrderBy(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(x + .5f, z + .5f))).First();
                if (!Surface(new Vector3(x + .5f, near.y, z + .5f), site, out Vector3 ground)) { centeredDry = false; break; }
                // Cells already on a native road are marked applied, so Capture and Step skip
                // them.
                candidate.Cells.Add(new AccessCell { X = x, Z = z, Y = ground.y, Applied = VillageRoads.At(ground + Vector3.up * .1f) });
            }
            if (!centeredDry || !candidate.Valid) continue;
            float score = VillageRoads.Cost(entry, points.Skip(1).ToList()) + hub.G;
            // Only a strictly lower score replaces the current best, so on a tie the earlier,
            // nearer hub wins.
            if (score < best) { best = score; plan = candidate; }
        }
        if (plan == null) return "Looking for a dry unobstructed connection to a path, village or arrival area";
        if (!Capture(plan)) return "Waiting for the native terrain needed by my access path";
        return "";
    }
    /// <summary>
    /// For each unapplied cell, probes a 3 by 3 pattern 0.51 apart to find every heightmap touching
    /// the cell. Native is cleared first so a repeat capture does not duplicate entries. It returns
    /// false at the first problem, leaving earlier cells already captured.
    /// </summary>
    internal static bool Capture(VillageAccessPlan plan)
    {
        foreach (AccessCell c in plan.Cells.Where(c => !c.Applied))
        {
            c.Native.Clear(); Vector3 at = Point(c);
            HashSet<Heightmap> maps = new();
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                {
                    Heightmap hm = Heightmap.FindHeightmap(at + new Vector3(x * .51f, 0, z * .51f));
                    if (!hm) return false; maps.Add(hm);
                }
            foreach (Heightmap hm in maps)
            {
                // Only unscaled heightmaps with no queued rebuild are used, because the vertex
                // index below assumes one vertex per unit.
                if (Math.Abs(hm.m_scale - 1) > .001f || hm.HaveQueuedRebuild()) return false;
                hm.WorldToVertexMask(at, out int x, out int z);
                // The bound includes m_width because each side has m_width + 1 vertices.
                if (x >= 0 && z >= 0 && x <= hm.m_width && z <= hm.m_width)
                {
                    TerrainComp tc = hm.GetAndCreateTerrainCompiler();
                    if (!(bool)AccessTools.Field(typeof(TerrainComp), "m_initialized").GetValue(tc)) return false;
                    // Ownership is claimed and the private Save method is invoked before the ZDO
                    // byte array is read, so the read follows the save.
                    tc.GetComponent<ZNetView>().ClaimOwnership();
                    AccessTools.Method(typeof(TerrainComp), "Save", null, null).Invoke(tc, new object[] { false });
                    byte[] packet = tc.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_TCData) ?? Array.Empty<byte>();
                    RemoteTerrainData data = RemoteTerrainData.Read(packet, hm.m_width + 1);
                    // Vertices are row-major with pitch width + 1 and four colour floats each.
                    // With width 64, vertex (3, 2) is index 133, and its green channel is at 533.
                    int i = z * (hm.m_width + 1) + x;
                    // A vertex whose green channel is already above 0.01 fails the capture.
                    if (data.Color[i * 4 + 1] > .01f) return false;
                    c.Native.Add(new AccessPaintRef
                    {
                        Key = BackgroundTimber.Identify(tc.GetComponent<ZNetView>().GetZDO()), Pitch = hm.m_width + 1, Index = i,
                        R = data.Color[i * 4], G = data.Color[i * 4 + 1], B = data.Color[i * 4 + 2], A = data.Color[i * 4 + 3]
                    });
                }
            }
            // A cell that maps to no in-range vertex on any heightmap cannot be painted, so the
            // capture fails.
            if (c.Native.Count == 0) return false;
        }
        return plan.Valid;
    }
    internal static VillageAccessPlan Read(CottagePlot plot)
    {
        // Returns null when nothing is stored; malformed or foreign JSON throws from Parse
        // instead.
        string json = plot.Data?.GetString(Key, "") ?? "";
        if (json == "") return null;
        return Parse(json, plot.Id);
    }
    internal static VillageAccessPlan Parse(string json, string project)
    {
        // Input is capped at 262144 characters and depth 10, and type names are not honoured. A
        // plan that is not surveyed or that names another project throws.
        if (json.Length > 262144)
            throw new InvalidOperationException("Access plan is too large");
        VillageAccessPlan plan = JsonConvert.DeserializeObject<VillageAccessPlan>(
            json, new JsonSerializerSettings { MaxDepth = 10, TypeNameHandling = TypeNameHandling.None });
        if (plan == null || !plan.Surveyed || plan.Project != project) throw new InvalidOperationException("Saved access plan needs inspection");
        return plan;
    }
    /// <summary>
    /// Parses the stored JSON on every call.
    /// </summary>
    internal static bool Pending(CottagePlot plot) { VillageAccessPlan p = Read(plot); return p != null && p.Cells.Any(c => !c.Applied); }
    internal static Vector3 WorkPoint(CottagePlot plot)
    {
        VillageAccessPlan p = Read(plot);
        AccessCell c = p?.Cells.FirstOrDefault(c => !c.Applied);
        // Falls back to the plot's own position when no plan exists or every cell is applied.
        return c == null ? plot.transform.position : Point(c);
    }
    /// <summary>
    /// Resolves the key to a ZDO, requires its prefab to carry a TerrainComp, decodes the base64
    /// data and stores it as this session's. If the compiler instance is loaded, it reloads through
    /// the private Load method, regenerates the heightmap and resets grass within 34; otherwise
    /// only the ZDO changes.
    /// </summary>
    internal static void WriteTerrain(string key, string packet)
    {
        ZDO z = BackgroundTimber.Resolve(key) ?? throw new InvalidOperationException("Missing path terrain compiler");
        if (ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<TerrainComp>() == null)
            throw new InvalidOperationException("Access participant is not native terrain");
        byte[] data = Convert.FromBase64String(packet);
        z.SetOwner(ZDOMan.GetSessionID());
        z.Set(ZDOVars.s_TCData, data);
        GameObject instance = ZNetScene.instance.FindInstance(z.m_uid);
        TerrainComp comp = instance ? instance.GetComponent<TerrainComp>() : null;
        if (comp)
        {
            if (!(bool)AccessTools.Method(typeof(TerrainComp), "Load", null, null).Invoke(comp, null)) throw new InvalidOperationException("Native path terrain could not reload");
            Heightmap hm = Heightmap.FindHeightmap(comp.transform.position); if (hm) hm.Regenerate();
            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(comp.transform.position, 34);
        }
    }
    internal static bool Step(FamilyActor actor, CottagePlot plot)
    {
        // Returns true only when a cell is actually painted. Plots with pending clearance, no
        // pending cells or an active cooldown are skipped.
        if (!plot.Autonomous || !CottageProcurement.CanSeek(actor, plot) || CottageClearance.Pending(plot) || !Pending(plot) || (NextWork.TryGetValue(plot.Id, out float wait) && Time.time < wait)) return false;
        AutonomousHomeSite site = AutonomousHousing.Site(actor);
        VillageAccessPlan plan = Read(plot);
        AccessCell cell = plan.Cells.First(c => !c.Applied);
        // The actor must be within 2.1 of the cell centre; Pending above guarantees First finds a
        // cell.
        if (site == null || Vector3.Distance(actor.transform.position, Point(cell)) > 2.1f) return false;
        // The cell is re-checked and its ground may drift at most 0.12 from the surveyed height;
        // otherwise the plot records a failure and waits 3 seconds.
        if (!Surface(Point(cell), site, out Vector3 newGround) || Math.Abs(newGround.y - cell.Y) > .12f)
        {
            NextWork[plot.Id] = Time.time + 3;
            plot.RecordSiteFailure("The surveyed access path changed, became protected or is obstructed.");
            actor.WorkStatus = plot.Problem;
            return false;
        }
        ItemDrop.ItemData hoe = FamilyEquipment.EnsureTool(actor, i => FamilyGear.PrefabName(i) == "Hoe");
        // A hoe with durability is usable only while durability is above zero.
        if (hoe == null || (hoe.m_shared.m_useDurability && hoe.m_durability <= 0))
        {
            actor.WorkStatus = "I need my own usable hoe for the access path";
            return false;
        }
        // Runs inside BoardTransferRecovery.Execute, where a result above zero counts as success.
        return BoardTransferRecovery.Execute(actor, null, plot, () =>
        {
            foreach (AccessPaintRef r in cell.Native)
            {
                // Each recorded paint reference re-reads the current terrain data with its stored
                // pitch, paints the cell centre at the surveyed height and writes it back.
                ZDO z = BackgroundTimber.Resolve(r.Key) ?? throw new InvalidOperationException("Access terrain disappeared");
                RemoteTerrainData d = RemoteTerrainData.Read(z.GetByteArray(ZDOVars.s_TCData) ?? Array.Empty<byte>(), r.Pitch);
                d.Path(r, cell.X + .5f, cell.Y, cell.Z + .5f);
                WriteTerrain(r.Key, Convert.ToBase64String(d.Write()));
            }
            // The plan is saved right after marking the cell, because Read reparses the stored
            // JSON and would otherwise hand back the same cell.
            cell.Applied = true; plot.ClearSiteFailures(); plot.Data.Set(Key, JsonConvert.SerializeObject(plan));
            if (hoe.m_shared.m_useDurability) hoe.m_durability = Math.Max(0, hoe.m_durability - 1);
            FamilyGear.Capture(actor); NextWork[plot.Id] = Time.time + 3;
            actor.WorkStatus = "Making the village access path: " + plan.Cells.Count(c => c.Applied) + "/" + plan.Cells.Count;
            return 1;
        }, false) > 0;
    }
    /// <summary>
    /// True when there is no plan; false while any cell is unpainted; otherwise every consecutive
    /// pair of grounded plan points must remain walkable.
    /// </summary>
    internal static bool Inspect(CottagePlot plot)
    {
        VillageAccessPlan plan = Read(plot);
        if (plan == null) return true;
        if (plan.Cells.Any(c => !c.Applied)) return false;
        Vector3[] p = plan.Points.Select(p => AutonomousHousing.Ground(Point(p))).ToArray();
        for (int i = 1; i < p.Length; i++) if (!Cottage.WalkRoute(p[i - 1], p[i])) return false;
        return true;
    }
}

/*
 * Surveys the one-metre terrain vertices under a cottage plot and its entrance path, records each
 * vertex's original height and one shared floor height, then lowers the vertices one at a time
 * while a family actor works with a hoe. The plan is stored as JSON in the plot's networked data
 * under Key. Read parses and caches it on the plot, and Save writes it back and refreshes that
 * cache. Survey builds the plan, Issue rechecks a cell before and during work, Point gives the
 * actor's target, and Step spends labor and then cuts and verifies one vertex.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    internal static class CottageGroundPreparation
    {
        internal const string Key = "cottage.preparation";

        internal static CottagePreparationPlan Read(CottagePlot plot)
        {
            // Missing data or a missing key both give an empty string, which means no plan.
            string raw = plot.Data?.GetString(Key, "") ?? "";
            if (raw == "")
                return null;
            // The cache is reused only while the stored JSON is unchanged and the cached plan
            // still names this plot's id.
            if (plot.PreparationJson == raw && plot.PreparationCache?.Project == plot.Id)
                return plot.PreparationCache;

            try
            {
                // Oversized input is routed through InvalidOperationException so that it reaches
                // the same recovery path as malformed JSON.
                if (raw.Length > 65_536)
                    throw new InvalidOperationException();

                var plan = JsonConvert.DeserializeObject<CottagePreparationPlan>(raw, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    MaxDepth = 8
                });
                // Parsed plans that are null, fail Valid, have no cells or belong to another
                // project are all treated as damaged.
                if (plan == null || !plan.Valid || plan.Cells.Count == 0 || plan.Project != plot.Id)
                    throw new InvalidOperationException();

                plot.PreparationJson = raw;
                plot.PreparationCache = plan;
                return plan;
            }
            catch (Exception error) when (error is JsonException || error is InvalidOperationException)
            {
                // The stored JSON is left untouched. Only the network owner writes the paused and
                // blocked flags; other clients just set the local Problem. Returning null makes
                // callers behave as if there were no usable plan.
                plot.Problem = "Saved ground preparation needs inspection; the original project is preserved.";
                var view = plot.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.IsOwner())
                {
                    plot.Data.Set("cottage.paused", true);
                    plot.Data.Set("cottage.blocked", plot.Problem);
                }
                return null;
            }
        }

        internal static bool Pending(CottagePlot plot)
        {
            var plan = Read(plot);
            // When the plan cannot be read but a raw value exists, preparation still counts as
            // pending, so a damaged plan keeps blocking. When Data is null, the result is false.
            return plan != null
                ? plan.Cells.Any(c => !c.Applied)
                : plot.Data?.GetString(Key, "") != "" && plot.Data != null;
        }

        /// <summary>
        /// Returns an empty string on success and a reason otherwise. On failure the out plan may
        /// be partly filled and should be discarded. Version is 3 for autonomous plots and 2
        /// otherwise.
        /// </summary>
        internal static string Survey(CottagePlot plot, out CottagePreparationPlan plan)
        {
            var center = plot.Center;
            plan = new CottagePreparationPlan
            {
                Version = plot.Autonomous ? 3 : 2,
                HalfSize = plot.HalfSize,
                EntranceX = plot.EntranceX,
                Front = plot.Front,
                Yaw = plot.Rotation.eulerAngles.y,
                Project = plot.Id,
                X = center.x,
                Z = center.z
            };
            if (DynastyPlugin.Instance.Network.Networked)
                return "Mainland ground preparation is currently single-player only.";
            if (plot.Progress > 0)
                return "Ground preparation must be approved before building starts.";
            // Checks protected land over the plot square plus a 1.5 m margin, then over the
            // entrance strip centred at Front - 2.5 in plot-local space.
            ProtectedLandSurvey land = NativeLandProtection.Capture(center);
            string issue = land.Issue(center, plot.Rotation.eulerAngles.y,
                plot.HalfSize + 1.5f,
                plot.HalfSize + 1.5f, 0.25f);
            if (issue != "")
                return issue;
            issue = land.Issue(center + plot.Rotation * new Vector3(plot.EntranceX, 0f, plot.Front - 2.5f),
                plot.Rotation.eulerAngles.y, 1.5f, 2.5f, 0.25f);
            if (issue != "")
                return issue;

            var vertices = new HashSet<(int X, int Z)>();
            // Adds the four integer corners of the grid square containing the sample. For example,
            // (3.4, 7.9) adds (3,7), (4,7), (3,8) and (4,8). The HashSet drops corners shared with
            // neighbouring samples.
            void Include(Vector3 sample)
            {
                int minimumX = Mathf.FloorToInt(sample.x);
                int minimumZ = Mathf.FloorToInt(sample.z);
                vertices.Add((minimumX, minimumZ));
                vertices.Add((minimumX + 1, minimumZ));
                vertices.Add((minimumX, minimumZ + 1));
                vertices.Add((minimumX + 1, minimumZ + 1));
            }
            // Samples every integer offset across the rotated plot square, so HalfSize 2 gives 25
            // samples.
            for (int x = -plot.HalfSize; x <= plot.HalfSize; x++)
                for (int z = -plot.HalfSize; z <= plot.HalfSize; z++)
                    Include(center + plot.Rotation * new Vector3(x, 0f, z));
            // Adds four samples along the entrance line, from Front - 1 down to Front - 4.
            for (float z = plot.Front - 1f; z >= plot.Front - 4f; z--)
                Include(center + plot.Rotation * new Vector3(plot.EntranceX, 0f, z));

            // Sorting by X and then Z fixes the cell order, and therefore the order in which Step
            // works the cells.
            foreach (var position in vertices.OrderBy(v => v.X).ThenBy(v => v.Z))
            {
                var sample = new Vector3(position.X, center.y, position.Z);
                if (!plan.Contains(position.X, position.Z, 1.45f))
                    return "The native terrain influence would cross the approved preparation boundary.";
                var map = Heightmap.FindHeightmap(sample);
                // Each heightmap must be loaded at a scale of exactly one metre, and ground
                // sampling must succeed there.
                if (!map || Mathf.Abs(map.m_scale - 1f) > 0.001f || !CottagePlot.Ground(sample, out float height))
                    return "Wait for the native one-metre terrain grid to load.";
                // Rebuilds the world position of the heightmap vertex from its index and the map
                // origin. A mismatch above 0.01 m means the native grid is not aligned to integer
                // coordinates.
                map.WorldToVertex(sample, out int mapX, out int mapZ);
                var exact = map.transform.position +
                    new Vector3((mapX - map.m_width / 2) * map.m_scale, 0f, (mapZ - map.m_width / 2) * map.m_scale);
                if (Mathf.Abs(exact.x - position.X) > 0.01f || Mathf.Abs(exact.z - position.Z) > 0.01f)
                    return "Ground preparation requires the surveyed native terrain grid.";
                plan.Cells.Add(new CottageGroundCell { X = position.X, Z = position.Z, Original = height });
            }
            // A plan must have between 1 and 144 vertices.
            if (plan.Cells.Count == 0 || plan.Cells.Count > 144)
                return "The home needs a complete bounded ground survey.";
            // Every cell is lowered to the lowest original height. For example, heights 10.2, 10.9
            // and 11.5 give a floor of 10.2 and a spread of 1.3, which is accepted. A cell at 11.8
            // would give a spread of 1.6, which is rejected. The floor must also sit at least 0.5
            // m above water level.
            plan.Floor = plan.Cells.Min(c => c.Original);
            if (plan.Floor < ZoneSystem.instance.m_waterLevel + 0.5f ||
                plan.Cells.Max(c => c.Original) - plan.Floor > 1.5f)
                return "Choose dry ground requiring no more than 1.5 metres of lowering.";
            string clearance = CottageClearance.Survey(plot, plan);
            if (clearance != "")
                return clearance;
            foreach (var cell in plan.Cells)
            {
                string safety = Issue(plot, plan, cell, false);
                if (safety != "")
                    return safety;
                // Cells already within 0.025 m of the floor get their full labor and are marked
                // applied, so Step skips them.
                if (cell.Original - plan.Floor < 0.025f)
                {
                    cell.Worked = plan.Labor(cell);
                    cell.Applied = true;
                }
            }
            return plan.Valid ? "" : "The ground survey exceeds its permitted bounds.";
        }

        /// <summary>
        /// Returns an empty string when the cell may be worked. Setting working adds a live
        /// land-protection check at the floor point.
        /// </summary>
        internal static string Issue(CottagePlot plot, CottagePreparationPlan plan,
            CottageGroundCell cell, bool working)
        {
            var point = new Vector3(cell.X, plan.Floor, cell.Z);
            if (working)
            {
                string access = NativeLandProtection.Issue(point, 0f,
                    1.4f, 1.4f, 0.25f);
                if (access != "") return access;
            }
            if (!plan.Contains(cell.X, cell.Z, 1.45f))
                return "Preparation would cross its saved permission boundary.";
            // Checks a 3x3 pattern of samples 1.4 m apart around the vertex. Each sample must be
            // loaded, uncultivated, accessible and at least 0.5 m above water.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    var sample = point + new Vector3(x * 1.4f, 0f,
                        z * 1.4f);
                    var map = Heightmap.FindHeightmap(sample);
                    if (!map || !CottagePlot.Ground(sample, out float height))
                        return "Waiting for surveyed preparation terrain to load.";
                    if (map.IsCultivated(sample) || !PrivateArea.CheckAccess(sample, 0f, false, false))
                        return "Preparation avoids farms and protected land.";
                    if (height < ZoneSystem.instance.m_waterLevel + 0.5f)
                        return "Preparation must stay above water.";
                }
            // The current ground must lie between floor - 0.1 and original + 0.1. Anything outside
            // that range means the terrain changed after the survey.
            if (!CottagePlot.Ground(point, out float current) ||
                current > cell.Original + 0.1f || current < plan.Floor - 0.1f)
                return "The approved ground has changed; preparation needs inspection.";
            // Cells within 2 m of the plot's transform are rejected when they need a cut deeper
            // than 0.1 m.
            if (Vector2.Distance(new Vector2(cell.X, cell.Z), new Vector2(plot.transform.position.x,
                    plot.transform.position.z)) < 2f && cell.Original - plan.Floor > 0.1f)
                return "Lowering here would undermine the construction chest; choose another plot.";
            // Searches a 1.4 m half-extent box centred 1.5 m above the floor point. Characters,
            // item drops, this plot's own parts and colliders authorized by the clearance plan are
            // ignored.
            foreach (var collider in Physics.OverlapBox(point + Vector3.up * 1.5f,
                         new Vector3(1.4f, 1.4f, 1.4f), Quaternion.identity,
                         LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
            {
                if (!collider.GetComponentInParent<Character>() &&
                    !collider.GetComponentInParent<ItemDrop>() &&
                    collider.GetComponentInParent<CottagePlot>() != plot &&
                    !CottageClearance.Authorized(collider, plan))
                    return "Ground preparation is blocked by a building, tree, rock or other obstacle.";
            }
            // Iterates over a snapshot of the plots. Only other plots that are approved and not
            // completed can block this cell.
            foreach (var other in SceneIndex.Get<CottagePlot>().ToArray())
            {
                if (!other || other == plot || !other.Approved || other.Completed)
                    continue;
                var otherPlan = Read(other);
                var relative = Quaternion.Inverse(other.Rotation) * (point - other.Center);
                // When another plot has a readable plan, a negative 1.45 margin is passed to its
                // Contains. Otherwise fixed rectangles in that plot's local frame are used: a 4.6
                // m half-square and an entrance strip.
                bool protectedZone = otherPlan != null
                    ? otherPlan.Contains(cell.X, cell.Z, -1.45f)
                    : Mathf.Abs(relative.x) <= 4.6f &&
                      Mathf.Abs(relative.z) <= 4.6f ||
                      relative.x >= -4.05f &&
                      relative.x <= 0.05f &&
                      relative.z >= -8.45f &&
                      relative.z <= -2.55f;
                if (Vector3.Distance(plot.Center, other.Center) < 14f || protectedZone)
                    return "Ground preparation overlaps another reserved home area.";
            }
            return "";
        }

        /// <summary>
        /// Gives the world position of the first unapplied cell, snapped to the ground when
        /// possible. It falls back to the plot's transform when there is no plan or no remaining
        /// work.
        /// </summary>
        internal static Vector3 Point(CottagePlot plot)
        {
            var plan = Read(plot);
            var cell = plan?.Cells.FirstOrDefault(c => !c.Applied);
            if (cell == null)
                return plot.transform.position;
            var point = new Vector3(cell.X, plot.Center.y, cell.Z);
            if (CottagePlot.Ground(point, out float height))
                point.y = height;
            return point;
        }

        internal static void Save(CottagePlot plot, CottagePreparationPlan plan)
        {
            // Ownership is claimed before writing, and the cache is updated so the next Read
            // matches without reparsing.
            plot.GetComponent<ZNetView>().ClaimOwnership();
            string raw = JsonConvert.SerializeObject(plan);
            plot.Data.Set(Key, raw);
            plot.PreparationJson = raw;
            plot.PreparationCache = plan;
        }

        /// <summary>
        /// Returns true when labor was spent or a cut succeeded. Returns false when nothing could
        /// be done on this call.
        /// </summary>
        internal static bool Step(FamilyActor actor, CottagePlot plot)
        {
            // Work is allowed only before building progress starts and after clearance has
            // finished.
            if (!CottageProcurement.CanSeek(actor, plot) || plot.Progress != 0 ||
                CottageClearance.Pending(plot))
                return false;
            var plan = Read(plot);
            var cell = plan?.Cells.FirstOrDefault(c => !c.Applied);
            // The actor must be within 2.1 m of the target vertex.
            if (plan == null || cell == null || Vector3.Distance(actor.transform.position, Point(plot)) > 2.1f)
                return false;
            string safety = Issue(plot, plan, cell, true);
            if (safety != "")
            {
                plot.RecordSiteFailure(safety);
                return false;
            }
            plot.ClearSiteFailures();

            var hoe = FamilyEquipment.EnsureTool(actor, item =>
                FamilyGear.PrefabName(item) == "Hoe");
            // A hoe with no durability is tolerated only when the cell's labor is already complete
            // and only the cut remains.
            if (hoe == null || (hoe.m_durability <= 0f && cell.Worked < plan.Labor(cell)))
            {
                plot.Problem = "Ground preparation needs my usable owned hoe.";
                actor.WorkStatus = plot.Problem;
                return false;
            }

            var maps = new HashSet<Heightmap>();
            // Probes 0.02 m around the vertex to collect every heightmap that shares it, since a
            // vertex on a chunk edge belongs to several. A missing map or a pending rebuild
            // postpones the cut.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    var map = Heightmap.FindHeightmap(new Vector3(cell.X + x * 0.02f, plan.Floor, cell.Z + z * 0.02f));
                    if (!map || map.HaveQueuedRebuild())
                        return false;
                    maps.Add(map);
                }
            var compilers = maps.Select(m => m.GetAndCreateTerrainCompiler()).ToArray();
            // Reads the private m_initialized field by reflection. Every compiler must be ready
            // before labor or the cut proceeds.
            if (compilers.Any(c => !(bool)AccessTools.Field(typeof(TerrainComp), "m_initialized").GetValue(c)))
                return false;

            // Spends one unit of labor per call. The hoe loses 1 durability, clamped at zero, and
            // both the plan and the plugin state are persisted.
            if (cell.Worked < plan.Labor(cell))
            {
                plan.Work(cell);
                hoe.m_durability = Math.Max(0f, hoe.m_durability - 1f);
                FamilyGear.Capture(actor);
                Save(plot, plan);
                actor.Plugin.Persist(null);
                actor.GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
            }
            // While labor is still short, the call ends here and the cut waits for a later call.
            if (cell.Worked < plan.Labor(cell))
                return true;

            // A level-only operation with a tiny radius and no raising, smoothing or painting, so
            // only this vertex is set to the floor height.
            var settings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = 0.01f,
                m_square = false,
                m_levelOffset = 0f,
                m_paintCleared = false,
                m_raise = false,
                m_smooth = false
            };
            foreach (var compiler in compilers)
            {
                // Each compiler is claimed, then its private DoOperation is called by reflection
                // at the vertex.
                compiler.GetComponent<ZNetView>().ClaimOwnership();
                AccessTools.Method(typeof(TerrainComp), "DoOperation")
                    .Invoke(compiler, new object[] { new Vector3(cell.X, plan.Floor, cell.Z), Vector3.zero, settings });
            }
            // Regenerates the maps, then checks the vertex height on each one. A result more than
            // 0.025 m off the floor records a failure and leaves the cell unapplied for
            // inspection.
            foreach (var map in maps) map.Regenerate();
            foreach (var map in maps)
            {
                map.WorldToVertex(new Vector3(cell.X, plan.Floor, cell.Z), out int x, out int z);
                if (Mathf.Abs(map.GetHeight(x, z) + map.transform.position.y - plan.Floor) >
                    0.025f)
                {
                    plot.RecordSiteFailure("The native terrain limit prevented the approved cut; preserve it for inspection.");
                    return false;
                }
            }
            // Marks the cell applied, saves the plan and reports progress as applied cells over
            // total cells.
            cell.Applied = true;
            Save(plot, plan);
            plot.Problem = $"Preparing approved ground: {plan.Cells.Count(c => c.Applied)}/{plan.Cells.Count} native vertices";
            return true;
        }
    }
}

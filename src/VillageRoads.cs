/*
 * Detects road ground from terrain paint and turns it into movement speed and path cost. At
 * raycasts under a point and asks VillageRules.Road whether the paint reads as road. Cost weighs
 * path segments by it, and a Harmony patch raises walking speeds on road only for the duration of
 * each UpdateWalking call. VillageRoadSmoke paints real terrain, tests these pieces and writes
 * PASS or FAIL lines to a report file.
 */
using HarmonyLib; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine;

namespace ZalvaTor
{
internal static class VillageRoads
{
/// <summary>
/// Casts 1.3 down from 0.4 above the point. Only heightmap ground above the water line counts, and
/// the paint mask's red, green and blue channels are read as dirt, cultivated and paved.
/// </summary>
internal static bool At(Vector3 at) { return Physics.Raycast(at + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.3f, LayerMask.GetMask("terrain", "piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore) && hit.collider.GetComponent<Heightmap>() && hit.point.y > ZoneSystem.instance.m_waterLevel + 0.1f && VillageRules.Road(hit.collider.GetComponent<Heightmap>().GetPaintMask(hit.point).r, hit.collider.GetComponent<Heightmap>().GetPaintMask(hit.point).g, hit.collider.GetComponent<Heightmap>().GetPaintMask(hit.point).b); }

            internal static float Cost(Vector3 start, List<Vector3> points)
            {
                float cost = 0f;
                // Each segment is sampled at the midpoints of 1 to 32 steps of about 2 units. Each
                // step costs its length times 8 under water, 1/1.3 on road and 1 elsewhere, so a
                // 10-unit road segment costs about 7.69.
                foreach (Vector3 point in points) { float distance = Vector3.Distance(start, point); for (int step = Mathf.Max(1, Mathf.Min(32, Mathf.CeilToInt(distance / 2f))), i = 0; i < step; i++) { Vector3 mid = Vector3.Lerp(start, point, (i + .5f) / step); cost += distance / step * (mid.y < ZoneSystem.instance.m_waterLevel + .1f ? 8f : At(mid) ? 1f / 1.3f : 1f); } start = point; }
                return cost;
            }

/// <summary>
/// The prefix saves the speeds and the postfix puts them back, so the bonus never compounds from
/// frame to frame.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateWalking")] private static class Speed
{
    static void Prefix(Character __instance, out Vector3 __state)
    {
        __state = new Vector3(__instance.m_speed, __instance.m_walkSpeed, __instance.m_runSpeed);
        if ((__instance is Player || __instance.GetComponent<FamilyActor>()) && __instance.IsOnGround() && !__instance.IsSwimming() && At(__instance.transform.position)) { __instance.m_speed *= VillageRules.RoadMultiplier; __instance.m_walkSpeed *= VillageRules.RoadMultiplier; __instance.m_runSpeed *= VillageRules.RoadMultiplier; }
    }
    static void Postfix(Character __instance, Vector3 __state) { __instance.m_speed = __state.x; __instance.m_walkSpeed = __state.y; __instance.m_runSpeed = __state.z; }
}
}

internal static class VillageRoadSmoke
{
    internal static IEnumerator Run(FamilyActor actor, string report)
    {
        Player player = Player.m_localPlayer; Vector3 point = Vector3.zero; bool found = false;
        // Tries a 5 by 6 grid 15 to 23 units along x and 0 to 10 along z from the player. It looks
        // for flat heightmap ground, with a normal y above 0.85, lying 0.5 above water.
        for(int attempt = 0; attempt < 30; attempt++){if(Physics.Raycast(player.transform.position + new Vector3(15 + (attempt % 5) * 2, 0, (attempt / 5) * 2) + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 50f, LayerMask.GetMask("terrain", "piece", "static_solid", "Default")) && hit.collider.GetComponent<Heightmap>() && hit.normal.y > 0.85f && hit.point.y > ZoneSystem.instance.m_waterLevel + .5f){point = hit.point;found = true;break;}}
        if(!found) throw new System.Exception("No clear dry road fixture terrain");
        Vector3 restore = actor.transform.position; List<TerrainOp> terrainOps = ObjectDB.instance.m_terrainOps; actor.transform.position = point + Vector3.up * .1f; actor.GetComponent<Rigidbody>().position = actor.transform.position;
        Paint(TerrainModifier.PaintType.Dirt, terrainOps, point, report); yield return new WaitForSeconds(2f);
        Heightmap dirt = Heightmap.FindHeightmap(actor.transform.position); Physics.Raycast(actor.transform.position + Vector3.up * .4f, Vector3.down, out RaycastHit tested, 1.3f, LayerMask.GetMask("terrain", "piece", "static_solid", "Default"));
        Check(VillageRoads.At(actor.transform.position), "Native dirt painting is recognized as a road. At=" + actor.transform.position + " paint=" + dirt.GetPaintMask(actor.transform.position) + " surface=" + (tested.collider ? tested.collider.name : "none"), report);
        // Invokes the patch by reflection: the prefix's out value lands in state[1], which the
        // postfix then receives.
        var prefix = AccessTools.Method(AccessTools.Inner(typeof(VillageRoads), "Speed"), "Prefix", null, null); var post = AccessTools.Method(AccessTools.Inner(typeof(VillageRoads), "Speed"), "Postfix", null, null); var humanoid = actor.Body; var before = new Vector3(humanoid.m_speed, humanoid.m_walkSpeed, humanoid.m_runSpeed); object[] state = { humanoid, Vector3.zero };
        prefix.Invoke(null, state); Check(Mathf.Abs(humanoid.m_speed - before.x * 1.3f) < 0.001f && Mathf.Abs(humanoid.m_runSpeed - before.z * 1.3f) < 0.001f && Mathf.Abs(humanoid.m_walkSpeed - before.y * 1.3f) < 0.001f, "Road multiplies native walking, jogging and running speeds by thirty percent.", report); post.Invoke(null, state); Check(humanoid.m_speed == before.x && humanoid.m_runSpeed == before.z, "Native movement fields restore after road movement; no stacking.", report);
        Paint(TerrainModifier.PaintType.Cultivate, terrainOps, point, report); yield return new WaitForSeconds(2f);
        Check(!VillageRoads.At(actor.transform.position), "Cultivated farm ground receives no road bonus.", report); actor.transform.position = restore; actor.GetComponent<Rigidbody>().position = restore; File.AppendAllText(report, "ROAD_NATIVE_PASSED\n");
    }
        /// <summary>
        /// A failure throws and ends the coroutine.
        /// </summary>
        static void Check(bool ok, string reason, string report) { File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + reason + "\n"); if (!ok) throw new System.Exception(reason); }

        static void Paint(TerrainModifier.PaintType type, List<TerrainOp> terrainOps, Vector3 point, string report)
        {
            // Picks the first op that paints the wanted type and clears paint without raising,
            // levelling or smoothing; First throws if there is none.
            TerrainOp op = terrainOps.First(o => o && o.m_settings.m_paintCleared && o.m_settings.m_paintType == type && !o.m_settings.m_raise && !o.m_settings.m_level && !o.m_settings.m_smooth);
            // The saved radius is restored in finally, even if logging or instantiation throws.
            TerrainOp.Settings settings = op.m_settings; float radius = settings.m_paintRadius; settings.m_paintRadius = 3f;
            try
            {
                File.AppendAllText(report, "PAINT " + op.name + " active=" + op.gameObject.activeSelf + " point=" + point + "\n");
                GameObject painted = Object.Instantiate(op.gameObject, point, Quaternion.identity);
                if (!painted.activeSelf) painted.SetActive(true);
            }
            finally { settings.m_paintRadius = radius; }
        }
}

internal static class VillageRules
{
    internal const float RoadMultiplier = 1.3f;
    /// <summary>
    /// The check is due between 0.65 and 0.8 of a day if none has run that day. At 12.7 days it is
    /// due when the last run was on day 11, and not due when it was on day 12.
    /// </summary>
    internal static bool EveningDue(double worldDays, double lastEveningDay) { double day = System.Math.Floor(worldDays); double time = worldDays - day; return time >= 0.65 && time <= 0.8 && lastEveningDay < day; }
    /// <summary>
    /// Happiness is 40 plus 10 per comfort point up to 4, plus 15 when fed and 5 when healthy. It
    /// is capped at 45 when unfed, at 50 when fed but lacking health or comfort, and at 100
    /// otherwise. Comfort 0, fed and healthy gives 60, which is capped to 50.
    /// </summary>
    internal static int Happiness(int comfort, bool fed, bool healthy) { int raw = 40 + System.Math.Min(4, System.Math.Max(0, comfort)) * 10 + (fed ? 15 : 0) + (healthy ? 5 : 0); int cap = fed ? (healthy && comfort > 0 ? 100 : 50) : 45; return System.Math.Max(0, System.Math.Min(cap, raw)); }
    /// <summary>
    /// Cultivation wins: ground counts as road only when it is under half cultivated and over half
    /// dirt or paved.
    /// </summary>
    internal static bool Road(float dirt, float cultivated, float paved) { return cultivated < 0.5f && (dirt > 0.5f || paved > 0.5f); }
}
}

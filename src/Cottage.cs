/*
 * Holds the build plans for family cottages as ordered lists of placed pieces, plus the helpers
 * around them. The standard, settler and starter plans are each generated once from the yield
 * methods; the settler plan reuses the standard one with moved furnishings. Designate marks a
 * container with ZDO flags and attaches plot components, and a Container.Awake patch re-attaches
 * them whenever such a container loads. Cost and CostText total a plan's materials per item,
 * Requests and ReconcileProjects decide who may start or keep a home project, and a clutter patch
 * suppresses ground clutter inside approved plots once Progress exceeds 16.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor {
    internal static class Cottage {
        internal const string SettlerPrefab = "Dynasties_SettlerHomePlot";
        internal const string Prefab = "Dynasties_CottagePlot";
        internal const string Tag = "dynasties.cottage.plot";
        internal const int StartingFuel = 5;
        internal static readonly UnityEngine.Vector3[] WalkPoints = new UnityEngine.Vector3[] { new UnityEngine.Vector3(-0.95f, 0.2f, -0.3f), new UnityEngine.Vector3(-0.75f, 0.2f, 1f), new UnityEngine.Vector3(1f, 0.2f, 1f), new UnityEngine.Vector3(1f, 0.2f, 0.6f) };
        /// <summary>
        /// Built once when the class loads. The yield order is the part order, so index-based skips
        /// such as Cost(from) depend on it.
        /// </summary>
        internal static readonly CottagePart[] Parts = Design().ToArray();
        internal static readonly CottagePart[] SettlerParts = SettlerDesign().ToArray();
        /// <summary>
        /// The four standard points followed by two extra ones, six in all.
        /// </summary>
        internal static readonly UnityEngine.Vector3[] SettlerWalkPoints = WalkPoints.Concat(new[] { new UnityEngine.Vector3(1f, 0.2f, 0.3f), new UnityEngine.Vector3(2.45f, 0.2f, -1.4f) }).ToArray();
        internal static readonly CottagePart[] StarterParts = StarterDesign().ToArray();
        internal static readonly UnityEngine.Vector3[] StarterWalkPoints = new UnityEngine.Vector3[] { new UnityEngine.Vector3(-1f, 0.2f, -0.4f), new UnityEngine.Vector3(-1f, 0.2f, 0.1f), new UnityEngine.Vector3(0.4f, 0.2f, 0.55f) };
        private static System.Collections.Generic.IEnumerable<CottagePart> StarterDesign()
        {
            // Nine poles on the grid -2, 0, 2 in both axes, a 4 by 4 footprint instead of the
            // standard 6 by 6.
            for (int x = -2; x <= 2; x += 2) for (int z = -2; z <= 2; z += 2) yield return new CottagePart("wood_pole", "Foundation", x, -0.5f, z, 0);
            // Sixteen cells centred from -1.5 to 1.5. The condition drops the four cells with x
            // index 2–3 and z index 0–1 (centres x 0.5/1.5, z -1.5/-0.5), leaving 12 tiles and an
            // opening where the fire pit at (0.75, -0.75) sits.
            for (int x = 0; x < 4; x++) for (int z = 0; z < 4; z++) if (x < 2 || z > 1) yield return new CottagePart("wood_floor_1x1", "Floor", x - 1.5f, 0, z - 1.5f, 0);
            for (int x = -1; x <= 1; x += 2) { yield return new CottagePart("woodwall", "Walls", -2, 1, x, 90); yield return new CottagePart("woodwall", "Walls", 2, 1, x, 270); }
            // The back row at z 2 gets two walls. The front row at z -2 gets a wall at x 1 and the
            // door at x -1.
            yield return new CottagePart("woodwall", "Walls", -1, 1, 2, 180); yield return new CottagePart("woodwall", "Walls", 1, 1, 2, 180); yield return new CottagePart("woodwall", "Walls", 1, 1, -2, 0); yield return new CottagePart("wood_door", "Walls", -1, 1, -2, 180);
            foreach (int z in new[] { -2, 2 }) { yield return new CottagePart("wood_wall_roof_a", "Gables", -1, 2.5f, z, 0); yield return new CottagePart("wood_wall_roof_a", "Gables", 1, 2.5f, z, 180); }
            // The x -1 side is roofed at z -1 and 1, but the x 1 side only at z 1.
            for (int x = -1; x <= 1; x += 2) { yield return new CottagePart("wood_roof", "Roof", -1, 2.5f, x, 270); if (x != -1) yield return new CottagePart("wood_roof", "Roof", 1, 2.5f, x, 90); }
            // The nested loops yield the four poles. The trailing yield is outside them, so it
            // runs once and caps the chimney.
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) yield return new CottagePart("wood_pole2", "Chimney", x, 3.5f, z, 0); yield return new CottagePart("wood_roof_top", "Chimney", 0, 4.5f, 0, 90);
            yield return new CottagePart("wood_floor", "Entrance", -1, -0.15f, -3, 0); yield return new CottagePart("bed", "Furnishings", -1, 0.12f, 1.05f, 90); yield return new CottagePart("piece_chest_wood", "Furnishings", 1.1f, 0.12f, 1.55f, 180); yield return new CottagePart("fire_pit", "Furnishings", .75f, -.1f, -.75f, 0);
            for (int x = -1; x <= 1; x += 2) { yield return new CottagePart("wood_wall_half", "Wall plates", -2, 2.5f, x, 90); yield return new CottagePart("wood_wall_half", "Wall plates", 2, 2.5f, x, 270); }
            for (int x = -1; x <= 1; x += 2) { yield return new CottagePart("wood_wall_half", "Wall plates", x, 2.5f, 2, 180); yield return new CottagePart("wood_wall_half", "Wall plates", x, 2.5f, -2, 0); }
        }
        private static System.Collections.Generic.IEnumerable<CottagePart> SettlerDesign()
        {
            foreach (var p in Design()) {
                // The chest entry becomes a fourth bed plus the chest moved to (2.3, -2.2), which
                // gives this plan four beds against the standard three.
                if (p.Prefab == "piece_chest_wood") { yield return new CottagePart("bed", "Furnishings", 2.2f, .12f, .05f, 0); yield return new CottagePart("piece_chest_wood", "Furnishings", 2.3f, .12f, -2.2f, 270); }
                else if (p.Prefab == "bed" && p.At.x < -2) yield return new CottagePart(p.Prefab, p.Stage, p.At.x, p.At.y, .05f, p.Yaw);
                else if (p.Stage == "Entrance") yield return new CottagePart(p.Prefab, p.Stage, p.At.x, -.15f, p.At.z, p.Yaw);
                else yield return p;
            }
        }
        private static System.Collections.Generic.IEnumerable<CottagePart> Design()
        {
            // Sixteen poles on the odd grid -3 to 3. Because they come first, they are Parts
            // indices 0 to 15.
            for (int x = -3; x <= 3; x += 2) for (int z = -3; z <= 3; z += 2) yield return new CottagePart("wood_pole", "Foundation", x, -0.5f, z, 0);
            // There are 36 cells centred from -2.5 to 2.5. Excluding x index 3–4 with z index 1–2
            // (centres x 0.5/1.5, z -1.5/-0.5) leaves 32 tiles, with the opening holding the fire
            // pit at (0.75, -0.75).
            for (int x = 0; x < 6; x++) for (int z = 0; z < 6; z++) if (x < 3 || x > 4 || z < 1 || z > 2) yield return new CottagePart("wood_floor_1x1", "Floor", x - 2.5f, 0, z - 2.5f, 0);
            for (int z = -2; z <= 2; z += 2) { yield return new CottagePart("woodwall", "Walls", -3, 1, z, 90); yield return new CottagePart("woodwall", "Walls", 3, 1, z, 270); }
            // The front row at z -3 skips x -2, where the door below goes.
            for (int x = -2; x <= 2; x += 2) { yield return new CottagePart("woodwall", "Walls", x, 1, 3, 180); if (x != -2) yield return new CottagePart("woodwall", "Walls", x, 1, -3, 0); }
            yield return new CottagePart("wood_door", "Walls", -2, 1, -3, 180);
            foreach (int z in new[] { -3, 3 }) { yield return new CottagePart("wood_wall_half", "Gables", 0, 2.5f, z, 0); yield return new CottagePart("wood_wall_roof_a", "Gables", -2, 2, z, 0); yield return new CottagePart("wood_wall_roof_a", "Gables", 2, 2, z, 180); yield return new CottagePart("wood_wall_roof_top", "Gables", 0, 3, z, 0); }
            yield return new CottagePart("wood_floor", "Entrance", -2, -.3f, -4, 0);
            // Roof tops go only at z ±2; z 0 gets none, and the chimney poles stand around it.
            for (int z = -2; z <= 2; z += 2) { yield return new CottagePart("wood_roof", "Roof", -2, 2, z, 270); yield return new CottagePart("wood_roof", "Roof", 2, 2, z, 90); if (z != 0) yield return new CottagePart("wood_roof_top", "Roof", 0, 3, z, 90); }
            // As in the starter plan, the final yield follows the loops and runs once.
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) yield return new CottagePart("wood_pole2", "Chimney", x, 4, z, 0); yield return new CottagePart("wood_roof_top", "Chimney", 0, 5, 0, 90);
            yield return new CottagePart("bed", "Furnishings", -1.4f, 0.12f, 2.15f, 90); yield return new CottagePart("bed", "Furnishings", 1.4f, 0.12f, 2.15f, 90); yield return new CottagePart("bed", "Furnishings", -2.2f, 0.12f, -0.3f, 0); yield return new CottagePart("piece_chest_wood", "Furnishings", 2.3f, 0.12f, 0.4f, 270); yield return new CottagePart("fire_pit", "Furnishings", .75f, -.1f, -.75f, 0);
        }
        internal static void Designate(Container chest, bool fourBeds) {
            // The 6 unit limit is measured from the container to the local player.
            if (!FamilyHome.IsHouseholdChest(chest, false) || Vector3.Distance(chest.transform.position, Player.m_localPlayer.transform.position) > 6) throw new InvalidOperationException("Stand beside an accessible vanilla container you built.");
            // Stored on the container's ZDO, so the flags outlive this object and are read back by
            // RestoreDesignatedContainer.
            var zdo = chest.GetComponent<ZNetView>().GetZDO(); zdo.Set("cottage.designated", true); zdo.Set("cottage.fourBeds", fourBeds);
            // The guards stop a repeat designation from adding duplicate components.
            if (!chest.GetComponent<CottagePlot>()) chest.gameObject.AddComponent<CottagePlot>();
            if (!chest.GetComponent<CottagePlotBoundary>()) chest.gameObject.AddComponent<CottagePlotBoundary>();
            SceneIndex.Forget<CottagePlot>(); FamilyHome.Forget();
            DynastyPlugin.Instance.Say("Container designated for a " + (fourBeds ? "four-bed home" : "three-bed cottage") + ". Preview and approve it in Construction.");
        }
        internal static bool WalkRoute(Vector3 from, Vector3 to) => RouteMemory.Walk(from, to);
        internal static Piece.Requirement[] Requirements(GameObject prefab, bool startingFuel = true) {
            // Each requirement is copied into a new object, so the fuel added below never changes
            // the prefab's own m_resources.
            var requirements = prefab.GetComponent<Piece>().m_resources.Select(r => new Piece.Requirement { m_resItem = r.m_resItem, m_amount = r.m_amount }).ToList();
            var fire = prefab.GetComponent<Fireplace>();
            // Only fireplaces with a fuel item qualify. For example, if a recipe already lists 2
            // of its fuel, the result lists 7; otherwise a new entry of 5 is appended.
            if (startingFuel && fire && fire.m_fuelItem) {
                var fuel = requirements.FirstOrDefault(r => r.m_resItem == fire.m_fuelItem);
                if (fuel != null) fuel.m_amount += StartingFuel; else requirements.Add(new Piece.Requirement { m_resItem = fire.m_fuelItem, m_amount = StartingFuel });
            }
            return requirements.ToArray();
        }
        /// <summary>
        /// from skips leading parts of the standard plan; Cost(16), for example, leaves out the 16
        /// foundation poles.
        /// </summary>
        internal static Dictionary<string, int> Cost(int from = 0) => Cost(Parts.Skip(from), true);
        internal static Dictionary<string, int> Cost(IEnumerable<CottagePart> parts, bool startingFuel = true) {
            var costs = new Dictionary<string, int>();
            // Keys are item object names. Entries with no item or a non-positive amount are
            // ignored, and repeats add up: two parts each needing 2 of one item give that key 4.
            foreach (var p in parts) foreach (var r in Requirements(ZNetScene.instance.GetPrefab(p.Prefab), startingFuel)) if (r.m_resItem && r.m_amount > 0) { var n = r.m_resItem.name; costs[n] = (costs.TryGetValue(n, out var a) ? a : 0) + r.m_amount; }
            return costs;
        }
        internal static void ReconcileProjects(FamilyState family) {
            bool changed = false;
            // A project is dropped when its owner is dead, its ZDO cannot be resolved, or the plot
            // is complete or not approved. Each case clears HomeProject and resets the intention.
            foreach (var p in family.People.Where(p => p.HomeProject != "")) { var zdo = BackgroundTimber.Resolve(p.HomeProject); if (!p.Alive || zdo == null || zdo.GetBool("cottage.complete") || !zdo.GetBool("cottage.approved")) { p.HomeProject = ""; p.Intention = "Choosing work after my home project"; changed = true; } }
            // Saves once after the loop, and only if something was cleared.
            if (changed) DynastyPlugin.Instance.Persist();
        }
        /// <summary>
        /// Produces text like "10 X, 4 Y", with amounts before labels in dictionary order.
        /// </summary>
        internal static string CostText(int from = 0) => string.Join(", ", Cost(from).Select(k => k.Value + " " + MeadowsPieces.Label(k.Key)));
        /// <summary>
        /// The first list holds residents allowed their own home. The second adds married,
        /// unhoused, non-arriving couples not already in an approved plot and not married to the
        /// active id; the ordinal Id comparison keeps only the partner whose Id sorts first, so
        /// each couple is offered once.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Person> Requests(FamilyState family) => family.Residents.Where(p => family.CanRequestOwnHome(p)).Concat(family.Residents.Where(p => !p.BuildingHome && family.Married(p) && !p.ArrivalPending && p.Spouse != family.ActiveId && family.HomeOf(p) == null && string.CompareOrdinal(p.Id, p.Spouse) < 0 && family.Residents.Any(s => s.Id == p.Spouse && !s.BuildingHome && !s.ArrivalPending && family.HomeOf(s) == null) && !SceneIndex.Get<CottagePlot>().Any(plot => plot && plot.Approved && (plot.PartnerA == p.Id || plot.PartnerB == p.Id))));

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class RestoreDesignatedContainer {
            /// <summary>
            /// Re-adds the plot components on every load of a container whose ZDO carries the
            /// designation flag, because only that flag is stored.
            /// </summary>
            private static void Postfix(Container __instance) {
                var view = __instance.GetComponent<ZNetView>();
                // The view must be valid before its ZDO is read.
                if (!view || !view.IsValid() || !view.GetZDO().GetBool("cottage.designated")) return;
                if (!__instance.GetComponent<CottagePlot>()) __instance.gameObject.AddComponent<CottagePlot>();
                if (!__instance.GetComponent<CottagePlotBoundary>()) __instance.gameObject.AddComponent<CottagePlotBoundary>();
            }
        }
        [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
        private static class CottageGroundClutter {
            /// <summary>
            /// Runs only when ground info was found; setting __result to false makes the call
            /// report no ground at that point.
            /// </summary>
            private static void Postfix(Vector3 p, ref bool __result) {
                if (!__result) return;
                // Only approved plots with Progress above 16 suppress clutter.
                foreach (var cottage in SceneIndex.Get<CottagePlot>().Where(c => c && c.Approved && c.Progress > 16)) {
                    // Moves the point into the plot's own frame. For example, with no rotation a
                    // point 2 units east of the centre gives local x 2 and is suppressed, while
                    // 3.5 units is not.
                    Vector3 local = Quaternion.Inverse(cottage.Rotation) * (p - cottage.Center);
                    // The ±3 test covers the 6 by 6 footprint, the same extent as the standard
                    // foundation grid.
                    if (Mathf.Abs(local.x) < 3f && Mathf.Abs(local.z) < 3f) { __result = false; return; }
                }
            }
        }
    }
}

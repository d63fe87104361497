/*
 * Marks player-placed chests as protected home storage when they sit beneath a roof that connects
 * to a claimed, sheltered bed. Refresh runs at most once every two seconds and is guarded against
 * nesting. It finds the roof above each owned bed with enough cover, floods outward through roof
 * pieces whose collider bounds touch, and writes the Protected and Classified flags into the ZDO
 * of each chest this client owns. Private reads those flags, the hover patch adds a label, and the
 * bed-interaction patch resets the throttle so the next Refresh scans at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    // Vanilla privacy already understands beds. This keeps that rule durable
    // when the native owner clears, refuses explicit supply access, and
    // explains the protection in the game world.
    internal sealed class PlayerHomeStorage : MonoBehaviour
    {
        /// <summary>
        /// Set true on every chest a scan has judged, whether or not it is protected. Private
        /// treats a public chest that lacks this flag as private.
        /// </summary>
        internal const string Classified = "dynasties.storage.classified";
        internal const string Protected = "dynasties.storage.player-home";
        /// <summary>
        /// Earliest Time.time at which Refresh may scan again. Zero lets the next call through at
        /// once.
        /// </summary>
        static float next;
        /// <summary>
        /// Set during a scan so any nested Refresh call returns immediately.
        /// </summary>
        static bool refreshing;

        internal static void Invalidate()
        {
            next = 0f;
        }

        void Update()
        {
            if (DynastyPlugin.Instance.CanPlay)
            {
                Refresh();
            }
        }

        private sealed class Roof
        {
            internal Piece Piece;
            internal Bounds Bounds;
        }

        /// <summary>
        /// Casts upward for 64 units, starting 0.15 above the point, against the piece layer only,
        /// ignoring triggers. RaycastAll does not sort its hits, so they are ordered by distance
        /// and the nearest roof piece wins; the result is null if none is found.
        /// </summary>
        static Piece RoofAbove(Vector3 point)
        {
            RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 0.15f,
                Vector3.up, 64f, LayerMask.GetMask("piece"),
                QueryTriggerInteraction.Ignore);
            return hits.OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponentInParent<Piece>())
                .FirstOrDefault(IsRoof);
        }

        /// <summary>
        /// A roof is any piece whose object name contains "roof" in any letter case and that
        /// carries a WearNTear component.
        /// </summary>
        static bool IsRoof(Piece piece)
        {
            return piece && piece.name.IndexOf(
                "roof", StringComparison.OrdinalIgnoreCase) >= 0
                && piece.GetComponent<WearNTear>();
        }

        internal static void Refresh()
        {
            if (refreshing || !Player.m_localPlayer || !ZNetScene.instance ||
                Time.time < next)
            {
                return;
            }

            refreshing = true;
            try
            {
                // The next allowed time is set before the work starts, so a scan that throws still
                // waits two seconds; finally clears the nesting guard.
                next = Time.time + 2f;
                // Each roof's bounds merge its enabled, non-trigger colliders. A roof with no such
                // collider gets a zero-size box at its position.
                Roof[] roofs = SceneIndex.Get<Piece>().Where(IsRoof).Select(p =>
                {
                    var cols = p.GetComponentsInChildren<Collider>()
                        .Where(c => c.enabled && !c.isTrigger).ToArray();
                    Bounds b = new Bounds(p.transform.position, Vector3.zero);
                    if (cols.Length > 0)
                    {
                        b = cols[0].bounds;
                        foreach (Collider c in cols.Skip(1)) b.Encapsulate(c.bounds);
                    }
                    return new Roof { Piece = p, Bounds = b };
                }).ToArray();

                HashSet<Piece> attached = new HashSet<Piece>();
                Queue<Roof> queue = new Queue<Roof>();
                // Only beds whose synced owner id is nonzero, meaning claimed, seed the search.
                foreach (Bed bed in SceneIndex.Get<Bed>().Where(b =>
                {
                    ZNetView value = b ? b.GetComponent<ZNetView>() : null;
                    return value != null && value.IsValid()
                        && value.GetZDO().GetLong(ZDOVars.s_owner, 0L) != 0L;
                }))
                {
                    Cover.GetCoverForPoint(bed.GetSpawnPoint(), out float cover,
                        out bool roof, 0.5f);
                    // A bed with no roof over its spawn point, or with cover below 0.8, counts as
                    // exposed and adds nothing.
                    if (!roof || cover < 0.8f)
                    {
                        continue;
                    }
                    Piece piece = RoofAbove(bed.transform.position);
                    Roof first = piece ? roofs.FirstOrDefault(r => r.Piece == piece) : null;
                    // HashSet.Add returns false for a roof another bed has already seeded, so each
                    // roof is queued once.
                    if (first != null && attached.Add(first.Piece))
                    {
                        queue.Enqueue(first);
                    }
                }

                // Breadth-first flood: any roof whose bounds intersect an attached roof's bounds,
                // expanded by 0.15, joins the set. The whole connected roof therefore counts even
                // when only one piece lies over the bed.
                while (queue.Count > 0)
                {
                    Bounds current = queue.Dequeue().Bounds;
                    current.Expand(0.15f);
                    foreach (Roof candidate in roofs)
                    {
                        if (!attached.Contains(candidate.Piece) &&
                            current.Intersects(candidate.Bounds))
                        {
                            attached.Add(candidate.Piece);
                            queue.Enqueue(candidate);
                        }
                    }
                }

                foreach (Container chest in SceneIndex.Get<Container>())
                {
                    if (!chest)
                    {
                        continue;
                    }
                    Piece piece = chest.GetComponent<Piece>();
                    if (piece == null || !piece.IsPlacedByPlayer())
                    {
                        continue;
                    }
                    ZNetView view = chest.GetComponent<ZNetView>();
                    if (!view || !view.IsValid() || !view.IsOwner())
                    {
                        continue;
                    }
                    Vector3 point = chest.transform.position;
                    // Terrain heightmaps must exist 64 units away in all four directions. A chest
                    // failing this test is skipped, and its stored flags are left as they were.
                    bool interior = Heightmap.FindHeightmap(
                        point + Vector3.left * 64f)
                        && Heightmap.FindHeightmap(
                        point + Vector3.right * 64f)
                        && Heightmap.FindHeightmap(
                        point + Vector3.forward * 64f)
                        && Heightmap.FindHeightmap(
                        point + Vector3.back * 64f);
                    if (!interior)
                    {
                        continue;
                    }
                    Piece cover = RoofAbove(point);
                    ZDO data = view.GetZDO();
                    // A chest is protected only when the nearest roof above it is in the attached
                    // set. Classified is written either way.
                    bool owned = cover && attached.Contains(cover);
                    data.Set(Protected, owned);
                    data.Set(Classified, true);
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        internal static bool Private(Container chest)
        {
            Refresh();
            ZNetView view = chest.GetComponent<ZNetView>();
            // Returns false only for a valid, public, classified chest that is not protected.
            // Every other case, including a public chest never classified, counts as private.
            return chest.m_privacy != Container.PrivacySetting.Public
                || !view || !view.IsValid()
                || !view.GetZDO().GetBool(Classified, false)
                || view.GetZDO().GetBool(Protected, false);
        }

        internal static bool Private(ZDO data)
        {
            // Works from saved data alone, using the prefab's default privacy. It does not call
            // Refresh, so it relies on flags already written; an unknown prefab counts as private.
            GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
            Container chest = prefab ? prefab.GetComponent<Container>() : null;
            return chest == null || chest.m_privacy != Container.PrivacySetting.Public
                || !data.GetBool(Classified, false)
                || data.GetBool(Protected, false);
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class StorageLabel
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!DynastyPlugin.Instance.CanPlay)
                {
                    return;
                }
                Refresh();
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.GetZDO().GetBool(Protected, false))
                {
                    __result += "\nPrivate home storage (claimed bed)";
                }
            }
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        private static class BedChanged
        {
            private static void Postfix()
            {
                // Any bed interaction may change a claim, so the throttle is reset and SceneIndex
                // is told to forget its Bed entries before the next scan.
                Invalidate();
                SceneIndex.Forget<Bed>();
            }
        }
    }
}

/*
 * Registers custom build pieces on ZNetScene Awake. Register rebuilds an inactive holder object,
 * then passes a non-snow material taken from wood_beam to SettlementBoard. Clone copies a source
 * prefab under that holder, makes it cost four Wood, and indexes it by name hash in the scene's
 * prefab table. It also adds the copy to the Hammer's list. When the local player spawns, the
 * known-recipes list is refreshed through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class MeadowsPieces
{
    internal const string Stool = "Dynasties_RoughStool";
    /// <summary>
    /// Example: Pile("Stone") gives Dynasties_EmptyPile_Stone, a prefix that Clone keeps off the
    /// Hammer list.
    /// </summary>
    internal static string Pile(string resource) { return "Dynasties_EmptyPile_" + resource; }
    /// <summary>
    /// RoundLog and FineWood get readable labels, and the rest are lowercased, so Wood becomes
    /// wood.
    /// </summary>
    internal static string Label(string resource) { return resource == "RoundLog" ? "core wood" : resource == "FineWood" ? "fine wood" : resource.ToLowerInvariant(); }
    internal static readonly string[] Resources = { "Wood", "Stone", "Flint", "RoundLog", "FineWood" };

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPieces { private static void Postfix(ZNetScene __instance) { Register(__instance); } }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class LearnPieces { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(__instance, null); } }

    private static GameObject _holder;
    private static void Register(ZNetScene scene)
    {
        // A holder left from an earlier Awake is destroyed, along with its templates, before a
        // fresh one is made.
        if (_holder) UnityEngine.Object.Destroy(_holder);
        _holder = new GameObject("DynastiesMeadowsTemplates");
        // Because the holder is inactive, cloned templates stay inactive in the hierarchy even
        // after their own SetActive(true).
        _holder.SetActive(false);
        Material mat = scene.GetPrefab("wood_beam").GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => r.sharedMaterials).First(m => m && !m.shader.name.ToLowerInvariant().Contains("snow"));
        SettlementBoard.Register(scene, mat);
    }

    internal static GameObject Clone(ZNetScene scene, GameObject source, string id, string name, string description)
    {
        GameObject piece = UnityEngine.Object.Instantiate(source, _holder.transform, false);
        piece.name = id;
        Piece p = piece.GetComponent<Piece>();
        p.m_name = name; p.m_description = description; p.m_category = Piece.PieceCategory.Misc;
        p.m_enabled = true; p.m_dlc = ""; p.m_craftingStation = null;
        p.m_resources = new[] { new Piece.Requirement { m_resItem = scene.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 4, m_amountPerLevel = 0, m_recover = true } };
        p.m_groundOnly = true; p.m_noInWater = true;
        ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene))[id.GetStableHashCode()] = piece;
        List<GameObject> pieces = scene.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        // Removing destroyed entries and any earlier copy with this id keeps repeated registration
        // from duplicating the piece.
        pieces.RemoveAll(g => !g || g.name == id);
        // The stool, the empty piles and the two plot pieces are registered but not offered on the
        // hammer.
        if (id != Stool && !id.StartsWith("Dynasties_EmptyPile_", StringComparison.Ordinal) && id != "Dynasties_CottagePlot" && id != "Dynasties_SettlerHomePlot") pieces.Add(piece);
        piece.SetActive(true);
        DynastiesBuildTab.Configure(scene.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        return piece;
    }

    internal static void Beam(Transform parent, Material material, Vector3 at, Vector3 size)
    {
        GameObject log = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        log.name = "Timber edging";
        UnityEngine.Object.DestroyImmediate(log.GetComponent<Collider>());
        log.transform.SetParent(parent, false);
        log.transform.localPosition = at;
        log.transform.localScale = size;
        log.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static GameObject ItemVisual(GameObject source, Transform parent)
    {
        MeshFilter model = source.GetComponentsInChildren<MeshFilter>(true).First(m => m.sharedMesh && m.GetComponent<MeshRenderer>());
        GameObject anchor = new GameObject("Resource portion");
        anchor.transform.SetParent(parent, false);
        GameObject mesh = new GameObject("Resource mesh", typeof(MeshFilter), typeof(MeshRenderer));
        mesh.transform.SetParent(anchor.transform, false);
        mesh.GetComponent<MeshFilter>().sharedMesh = model.sharedMesh;
        mesh.GetComponent<MeshRenderer>().sharedMaterials = model.GetComponent<MeshRenderer>().sharedMaterials;
        Bounds b = model.sharedMesh.bounds;
        // Scales the longest side to 0.75, so a mesh 1.5 tall gives a fit of 0.5.
        float fit = 0.75f / Mathf.Max(b.size.x, b.size.y, b.size.z);
        mesh.transform.localScale = Vector3.one * fit;
        // Centres the mesh horizontally and rests its bounds' bottom on the anchor's origin, in
        // scaled units.
        mesh.transform.localPosition = new Vector3(-b.center.x, -b.min.y, -b.center.z) * fit;
        return anchor;
    }
}

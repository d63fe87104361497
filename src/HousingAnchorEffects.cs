/*
 * Snapshots the pieces of a housing site into JSON and rebuilds them from it. Capture reads each
 * seeded piece's position, yaw, stored ZDO fields and any container contents into a Part and sorts
 * the parts by index. Restore validates a whole snapshot first, then destroys site pieces whose
 * index it lacks, reuses or spawns a piece for each entry, writes the stored fields back, and
 * clears the scene index. Only the piece with index 0 has its owner, survey plan and progress
 * fields reapplied.
 */
namespace ZalvaTor;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
internal static class HousingAnchorEffects
{
  /// <summary>
  /// One captured piece; Index is the part number stored on the piece's ZDO, or -1 when absent, and
  /// it is the key Restore matches existing pieces by.
  /// </summary>
  private sealed class Part
  {
    public int Index;
    public string Prefab = "";
    public float X, Y, Z, Yaw;
    public string Owner = "";
    public string Preparation = "";
    public string Fixture = "";
    public string Inventory = "";
    public int Progress, Count;
    public float CenterY;
    public bool Completed;
  }

  internal static string Capture(FamilyActor actor)
  {
    return Capture(AutonomousHousing.Site(actor) ?? throw new InvalidOperationException("Housing site is missing"));
  }

  internal static string Capture(AutonomousHomeSite site)
  {
    Piece[] pieces = AutonomousHousing.SeedPieces(site);
    List<Part> parts = [];
    foreach (Piece piece in pieces)
    {
      ZDO z = piece.GetComponent<ZNetView>().GetZDO();
      Part part = new()
      {
        Index = z.GetInt("dynasties.housing.part", -1),
        Prefab = Utils.GetPrefabName(piece.gameObject),
        X = piece.transform.position.x,
        Y = piece.transform.position.y,
        Z = piece.transform.position.z,
        Yaw = piece.transform.eulerAngles.y,
        Owner = z.GetString("cottage.a"),
        Preparation = z.GetString("cottage.preparation"),
        Fixture = z.GetString("dimensional.valheim.dynasties.home-fixture")
      };
      if (piece.GetComponent<Container>() is Container c) part.Inventory = WageRecovery.Projection(c.GetInventory(), false);
      part.Progress = z.GetInt("cottage.progress");
      // Count falls back to the stored progress when no count was written, so a piece with
      // progress 4 and no count captures Count = 4.
      part.Count = z.GetInt("cottage.count", z.GetInt("cottage.progress"));
      // CenterY defaults to the site's own Y when the piece has no stored value.
      part.CenterY = z.GetFloat("cottage.y", site.Y);
      part.Completed = z.GetBool("cottage.complete");
      parts.Add(part);
    }
    // Ordering by Index puts any unnumbered piece (-1) first, then the anchor at 0.
    return JsonConvert.SerializeObject(parts.OrderBy(p => p.Index).ToArray());
  }

  internal static void Restore(FamilyActor actor, string json)
  {
    Restore(AutonomousHousing.Site(actor) ?? throw new InvalidOperationException("Housing site is missing"), json);
  }

  internal static void Restore(AutonomousHomeSite site, string json)
  {
    List<Part> parts = JsonConvert.DeserializeObject<List<Part>>(json) ?? throw new InvalidOperationException("Invalid housing pieces");
    // The snapshot is rejected as a whole before the scene changes: more than 32 entries, a
    // repeated index, an index outside 0..32, an unknown prefab, or a NaN or infinite coordinate
    // or yaw. Summing the four floats lets one test cover all of them, since NaN or infinity in
    // any term carries into the sum.
    if (parts.Count > 32 ||
        parts.Select(p => p.Index).Distinct().Count() != parts.Count ||
        parts.Any(p => p.Index < 0 || p.Index > 32 ||
                       !ZNetScene.instance.GetPrefab(p.Prefab) ||
                       float.IsNaN(p.X + p.Y + p.Z + p.Yaw) || float.IsInfinity(p.X + p.Y + p.Z + p.Yaw)))
      throw new InvalidOperationException("Invalid housing piece snapshot");
    Piece[] seed = AutonomousHousing.SeedPieces(site);
    // Site pieces whose part index appears nowhere in the snapshot are removed, with their
    // colliders disabled before Destroy.
    foreach (Piece existing in seed.Where(p => !parts.Any(s => s.Index == p.GetComponent<ZNetView>().GetZDO().GetInt("dynasties.housing.part", -1))))
    {
      foreach (Collider c in existing.GetComponentsInChildren<Collider>()) c.enabled = false;
      ZNetScene.instance.Destroy(existing.gameObject);
    }
    foreach (Part part in parts)
    {
      // A live piece with a valid net view and the same part index is reused instead of respawned,
      // so its object and ZDO carry over.
      Piece? existing = seed.FirstOrDefault(p => p && p.GetComponent<ZNetView>() is ZNetView view && view.IsValid() && view.GetZDO().GetInt("dynasties.housing.part", -1) == part.Index);
      GameObject gameObject = existing ? existing.gameObject : AutonomousHousing.Spawn(site, part.Index, part.Prefab, new Vector3(part.X, part.Y, part.Z), part.Yaw);
      ZDO z = gameObject.GetComponent<ZNetView>().GetZDO();
      // The fixture key is written on every piece, whether reused or newly spawned.
      z.Set("dimensional.valheim.dynasties.home-fixture", part.Fixture);
      // For the anchor only, a missing or invalid survey plan throws here, after earlier pieces in
      // the loop have already been handled.
      if (part.Index == 0)
      {
        CottagePreparationPlan plan = JsonConvert.DeserializeObject<CottagePreparationPlan>(part.Preparation) ?? throw new InvalidOperationException("Missing housing survey");
        if (!plan.Valid) throw new InvalidOperationException("Invalid housing survey");
        AutonomousHousing.Configure(z, site, part.Owner, plan);
        z.Set("cottage.progress", part.Progress);
        z.Set("cottage.count", part.Count);
        z.Set("cottage.complete", part.Completed);
        z.Set("cottage.y", part.CenterY);
        AutonomousHousing.Attach(gameObject);
      }
      // An empty Inventory string means no container was captured, so the piece's container is
      // left as it is.
      if (part.Inventory != "") WageRecovery.RestoreProjection(gameObject.GetComponent<Container>().GetInventory(), part.Inventory, false);
    }
    // The index is cleared because pieces were destroyed and spawned above.
    SceneIndex.Clear();
  }
}

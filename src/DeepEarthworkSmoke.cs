/*
 * Runs an in-game smoke test, as a coroutine, of multi-stroke earthworks on ground raised well
 * above its surveyed height. It takes a point from a stored probe settlement and raises the ground
 * there with a native level operation. A one-earthwork site then labors on that point while the
 * player is far away, is round-tripped through JSON, and is applied until the ground returns to
 * its first height. Each check appends a PASS or FAIL line to the report, and the first failure
 * throws and ends the run.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor;

internal static class DeepEarthworkSmoke {
  internal static IEnumerator Run(IslandSettlement owner, string report) {
    // Logs the outcome and throws on failure, so each later step runs only after every earlier
    // check has passed.
    void cmd(bool ok, string text) {
      System.IO.File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + text + "\n");
      if (!ok) throw new Exception(text);
    }
    var owns = IslandSettlements.Anchor(owner);
    var probe = JsonConvert.DeserializeObject<IslandSettlement>(owns.GetString("dynasties.earthwork.probe", "")).Earthworks.First(e => e.Kind == "Level");
    var at = new Vector3(probe.X, probe.Y, probe.Z);
    cmd(CottagePlot.Ground(at, out float original), "Deep-cut probe reuses a loaded disposable native earthwork point.");
    var hm = Heightmap.FindHeightmap(at);
    var comp = hm.GetAndCreateTerrainCompiler();
    yield return null;
    // A square level with zero offset, centered 2.4 units above the point, pulls the ground up
    // toward that height; the next check needs it to rise by more than 1.5.
    var op = new TerrainOp.Settings { m_level = true, m_levelRadius = 1.2f, m_square = true,
      m_levelOffset = 0f };
    // Claims ownership so that this client owns the terrain component when the reflected
    // DoOperation call runs.
    comp.GetComponent<ZNetView>().ClaimOwnership();
    AccessTools.Method(typeof(TerrainComp), "DoOperation")
      .Invoke(comp, new object[] { at + Vector3.up * 2.4f, Vector3.zero, op });
    hm.Regenerate();
    yield return new WaitForSeconds(2f);
    cmd(CottagePlot.Ground(at, out float deep) && deep - original > 1.5f,
        "Native fixture creates a cut beyond the old modest-slope limit.");

    // Labor = 4 means four paid strokes, as the wear check below expects; the earthwork targets
    // the height read before the fixture raised the ground.
    var site = new IslandSettlement { X = at.x, Y = original + .1f, Z = at.z,
      Earthworks = { new IslandEarthwork { X = at.x, Y = original, Z = at.z, Labor = 4 } },
      WorkCell = 0 };
    var hoe = FamilyGear.Build(new PackItem { Prefab = "Hoe", Stack = 1 });
    hoe.m_customData["deep-cut.probe"] = "kept";
    // Baseline for the wear check: four strokes must leave exactly original0 - 4.
    float original0 = hoe.m_durability;
    site.Stock.Add(FamilyGear.SaveCargo(hoe));
    var player = Player.m_localPlayer;
    var playerAt = player.transform.position;
    int renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length;
    try {
      // Moves the player 5000 units away so the labor runs as distant work; the renderer count
      // taken before must not change.
      player.transform.position = playerAt + Vector3.right * 5000f;
      IslandSettlements.CompleteEarthwork(site);
      cmd(!site.Earthworks[0].Done && site.Earthworks[0].Worked == 1,
          "Deep cut remains unfinished after its first paid labor stroke.");
      // Serializing and reloading stands in for a save, so the remaining strokes must resume from
      // Worked == 1.
      site = JsonConvert.DeserializeObject<IslandSettlement>(JsonConvert.SerializeObject(site));
      IslandRules.Validate(site);
      // Three strokes finish the four; the extra call after them must not wear the hoe again,
      // since the check expects exactly four points lost.
      for (int i = 0; i < 3; i++) IslandSettlements.CompleteEarthwork(site);
      IslandSettlements.CompleteEarthwork(site);
      cmd(site.Earthworks[0].Done && !site.Earthworks[0].Applied
      && FamilyGear.Build(site.Stock.Single()).m_durability == original0 - 4f,
          "Saved partial earthwork resumes and wears its hoe exactly four times.");
      cmd(UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length == renderers,
          "Distant deep-cut labor creates no renderers.");
    } finally { player.transform.position = playerAt; }
    // Application is polled once per frame for at most ten real seconds.
    float expires = Time.realtimeSinceStartup + 10f;
    while (!site.Earthworks[0].Applied && Time.realtimeSinceStartup < expires) {
      IslandSettlements.ApplyEarthworks(site, 2);
      yield return null;
    }
    yield return new WaitForSeconds(2f);
    // Passes only if the earthwork is applied and the ground lies within .12 of the height read
    // before the fixture raised it.
    cmd(site.Earthworks[0].Applied && CottagePlot.Ground(at, out float restored)
        && Math.Abs(restored - original) < .12f,
        "Completed deeper cut restores the actual native surveyed ground height.");
    // The custom data set before storing must survive storage, the JSON round trip and all four
    // strokes.
    cmd(FamilyGear.Build(site.Stock.Single()).m_customData["deep-cut.probe"] == "kept",
        "Deeper earthworks retain shared hoe metadata.");
    System.IO.File.AppendAllText(report, "DEEP_EARTHWORK_PASSED\n");
  }
}

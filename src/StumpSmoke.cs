/*
 * Spawns a native tree stump near a settlement and drives the settlement survey, save round-trip
 * and harvest routines against it, as a coroutine. Each check appends a PASS or FAIL line to the
 * report file, and the first failure throws, which ends the run. The steps depend on each other in
 * order: classification, a repeated survey, a JSON round-trip, two refused harvests, then a
 * distant harvest finished twice, and finally a confirmation that the stump is gone. The outer
 * finally destroys the stump whether the run passes or fails.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor;
/// Native axe/stump contract proof.
internal static class StumpSmoke
{
    /// Prove completed stump logic from actual loot, durability and cleanup.
    internal static System.Collections.IEnumerator Run(IslandSettlement owner, string report)
    {
        // Takes the first prefab whose tree needs tool tier 0 and whose stub prefab carries a
        // Destructible; First throws if no prefab qualifies.
        TreeBase basic = ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<TreeBase>()).First(t => t && t.m_minToolTier == 0 && t.m_stubPrefab && t.m_stubPrefab.GetComponent<Destructible>());
        Vector3 position = IslandSettlements.Center(owner) + Vector3.right * 12f;
        if (CottagePlot.Ground(position, out float h)) position.y = h;
        GameObject stump = Object.Instantiate(basic.m_stubPrefab, position, Quaternion.identity);
        // Waits one frame and syncs transforms so the new stump is settled and visible to physics
        // queries before it is classified.
        yield return null;
        Physics.SyncTransforms();
        ZDO zdo = stump.GetComponent<ZNetView>().GetZDO();
        Destructible destructible = stump.GetComponent<Destructible>();
        try
        {
            check(IslandSettlements.ClearableStump(destructible),
                "Native basic stump is positively classified for site clearance.");
            // Setting the planted flag on the stump's ZDO must flip the classification; the flag
            // is cleared again so the later survey sees a clearable stump.
            zdo.Set("dynasties.tree.planted", true);
            check(!IslandSettlements.ClearableStump(destructible),
                "Planted stump is protected from independent site clearance.");
            zdo.Set("dynasties.tree.planted", false);
            Person strong = new() { Name = "Stump fixture", Works = true, Order = "Home", Age = 24f };
            strong.Gear.Add(new GearSlot { Slot = "Tool", Prefab = "AxeStone", Personal = true });
            IslandSettlement s = new() { X = position.x, Y = position.y, Z = position.z };
            s.People.Add(strong); IslandSettlements.SurveyStumps(s);
            check(s.Sources.Count == 1 && s.Sources[0].Kind == "Stump" && s.ClearTrees.Count == 1,
                "Footprint survey records the existing stump once with its native identity.");
            // A second survey of the same footprint must leave exactly one source, so repeated
            // surveys cannot duplicate the haul.
            IslandSettlements.SurveyStumps(s);
            check(s.Sources.Count == 1, "Repeated stump survey cannot duplicate its haul.");
            // Round-trips the settlement through JSON and validates it, so every later step runs
            // on deserialized data; strong and source are therefore re-read from the new object.
            s = JsonConvert.DeserializeObject<IslandSettlement>(JsonConvert.SerializeObject(s));
            IslandRules.Validate(s);
            strong = s.People[0]; IslandSource source = s.Sources.Single();
            GearSlot axe = strong.Worn("Tool");
            ItemDrop.ItemData original = FamilyGear.Build(axe);
            // Tags the axe's custom data so the final checks can prove that wearing the axe keeps
            // its metadata.
            original.m_customData["stump.probe"] = "owned"; axe.Data = FamilyGear.SaveItem(original);
            float durability = original.m_durability;
            // Ten one-item axe stacks fill the stock, so this harvest meets full storage and must
            // leave the stump, its loot and the axe untouched.
            for (int i = 0; i < 10; i++) s.Stock.Add(new PackItem { Prefab = "AxeStone", Stack = 1 });
            IslandSettlements.Harvest(s, source, strong);
            check(s.PendingSource == "" && BackgroundTimber.Resolve(source.Key) != null &&
                FamilyGear.Build(axe).m_durability == durability,
                "Full storage preserves the stump, its loot and axe durability.");
            s.Stock.Clear(); axe.Prefab = "Hammer"; axe.Data = "";
            IslandSettlements.Harvest(s, source, strong);
            check(s.PendingSource == "" && BackgroundTimber.Resolve(source.Key) != null, "A hammer cannot clear a stump.");
            axe.Prefab = "AxeStone"; axe.Data = FamilyGear.SaveItem(original);
            Player player = Player.m_localPlayer;
            Vector3 where = player.transform.position;
            // Renderer and heightmap counts are taken before the player moves away, so the distant
            // harvest can be shown to create no new ones.
            int renderers = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length;
            int terrain = Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length;
            try
            {
                // Moving the player 5000 units away makes the stump distant; the inner finally
                // always restores the position.
                player.transform.position = where + Vector3.right * 5000f;
                IslandSettlements.Harvest(s, source, strong);
                check(s.PendingSource == source.Key && s.Pending.Values.Sum() > 0,
                    "Distant stump clearance journals actual native timber loot.");
                IslandSettlements.FinishHarvest(s);
                // Calling FinishHarvest a second time must leave the stored total unchanged, which
                // proves the loot is paid only once.
                int storedAfterOnce = s.Stock.Sum(i => i.Stack);
                IslandSettlements.FinishHarvest(s);
                check(s.ClearTrees.Count == 0 && s.Sources.Count == 0 &&
                    s.Stock.Sum(i => i.Stack) == storedAfterOnce,
                    "Stump completion removes its clearance target and cannot pay loot twice.");
                check(FamilyGear.Build(axe).m_durability == durability - 10f &&
                    FamilyGear.Build(axe).m_customData["stump.probe"] == "owned",
                    "Successful stump hauling wears the owned axe once and preserves its metadata.");
                check(Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length <= renderers &&
                    Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length == terrain,
                    "Distant stump clearance creates no renderers or terrain meshes.");
            }
            finally { player.transform.position = where; }
            // The one-second wait gives the world time to remove the stump before that removal is
            // checked.
            yield return new WaitForSeconds(1f);
            check(BackgroundTimber.Resolve(source.Key) == null,
                "Cleared native stump is actually removed from the world.");
            File.AppendAllText(report, "STUMP_CLEARANCE_PASSED\n");
        }
        finally { if (stump) ZNetScene.instance.Destroy(stump); }
        // Writes the result line first, then throws on failure, so the report keeps the failing
        // reason.
        void check(bool ok, string reason)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + reason + "\n");
            if (!ok) throw new System.Exception(reason);
        }
    }
}

/*
 * Runs a smoke test of family mining, switched on by the -dynasties-mining-test launch flag for
 * the prefab catalog. The Catalog patch writes one line per registered MineRock5 or MineRock
 * prefab, showing whether FamilyMining.Boulder accepts it. Run is a coroutine. With reload false
 * it sets up an adult Stonecutter near home with a marker, a stone stockpile and the cheapest
 * native boulder, then asserts the mining rules, pauses the marker, saves and quits. With reload
 * true it checks that the duty, the broken pickaxe and the paused marker survived, tests chore
 * selection and legacy MineRock damage, then breaks and pauses again before saving and quitting.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;

internal static class MiningSmoke
{
    /// <summary>
    /// The reload-false pass truncates this report before it starts; every later write, and the
    /// whole reload pass, only appends.
    /// </summary>
    static string Report => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-mining-test.txt");
    /// <summary>
    /// Throws before writing anything, so a failed assertion leaves no PASS line and the exception
    /// ends the coroutine.
    /// </summary>
    static void Check(bool ok, string why) {if (!ok) throw new Exception("Mining: " + why); File.AppendAllText(Report, "PASS " + why + "\n");}

    /// <summary>
    /// Casts down from 100 above the point over 200 units, so it finds terrain within 100 units
    /// above or below; a miss gives NaN, and because NaN comparisons are false the later
    /// height-equality checks then fail.
    /// </summary>
    internal static float Height(Vector3 at) =>
        Physics.Raycast(at + Vector3.up * 100f, Vector3.down, out var hit, 200f, LayerMask.GetMask("terrain")) ? hit.point.y : float.NaN;

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class Catalog
    {
        /// <summary>
        /// Reads the private m_namedPrefabs dictionary by reflection; unset or destroyed entries
        /// drop out through Unity's bool conversion.
        /// </summary>
        static void Postfix(ZNetScene __instance)
        {
            // Normal launches return here and write nothing.
            if (!Environment.GetCommandLineArgs().Contains("-dynasties-mining-test")) return;
            var lines = ((System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance)).Values.Where(p => p && (p.GetComponent<MineRock5>() || p.GetComponent<MineRock>()))
                .Select(p => { var r = p.GetComponent<MineRock5>(); var legacy = p.GetComponent<MineRock>(); var drops = r ? r.m_dropItems : legacy.m_dropItems;
                    // Prefers MineRock5 when a prefab has both components, so tier and drops come
                    // from it; a line looks like "name type=MineRock5 tier=... piece=False
                    // drops=Stone allowed=True".
                    return p.name + " type=" + (r ? "MineRock5" : "MineRock") + " tier=" + (r ? r.m_minToolTier : legacy.m_minToolTier) + " piece=" + (bool)p.GetComponent<Piece>()
                        + " drops=" + string.Join(",", drops.m_drops.Select(d => d.m_item ? d.m_item.name : "null")) + " allowed=" + FamilyMining.Boulder(r ? (Component)r : legacy); });
            // Overwrites the catalog on every Awake.
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-mining-prefabs.txt"), lines);
        }
    }

    internal static IEnumerator Run(bool reload) {
        // These locals are captured by the local functions below; scene stays null until it is
        // assigned further down, so Actor can only be used after that.
        var scene = default(ZNetScene);
        var home = default(Vector3);
        var tool = default(ItemDrop.ItemData);
        var part = default(Collider);
        FamilyActor actor = null;
        Person owner = null;
        MiningMarker firstMarker = null;
        Vector3[] before = default;
        float[] beforeHeights = default;
        var panel = default(FamilyPanel);
        GameObject Actor(string prefab, Vector3 offset)
        {
            var spawned = UnityEngine.Object.Instantiate(scene.GetPrefab(prefab), home + offset, Quaternion.identity);
            // Stamps the local player as creator on spawned pieces; spawns without a Piece skip it
            // through ?..
            spawned.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer.GetPlayerID(), default);
            return spawned;
        }
        // Accepts only MineRock5 prefabs whose required tier the equipped pickaxe meets, so it
        // depends on tool being assigned first.
        bool Boulder(GameObject p) => p && p.GetComponent<MineRock5>() is MineRock5 r && r.m_minToolTier <= tool.m_shared.m_toolTier && FamilyMining.Boulder(r);
        // Lays a 3×3 grid three units apart around the work point: i=0 gives offset (-3,0,-3), i=4
        // the point itself and i=8 gives (3,0,3).
        Vector3 Work(int i) => FamilyMining.WorkPoint(part, actor.transform.position) + new Vector3(i % 3 - 1, 0, i / 3 - 1) * 3f;
        var p = DynastyPlugin.Instance;
        // First throws when no person is at least 18, which aborts the test.
        actor = p.Actors.Values.First(a => a.Person.Age >= 18f);
        owner = actor.Person;
        if (reload) {
            Check(owner.WorkPriority == "Stonecutter" && FamilyGear.Build(owner.Worn("Weapon")).m_durability == 0f, "Duty and broken pickaxe survive reload without free repairs.");
            Check(SceneIndex.Get<MiningMarker>().Any(m => m && m.Data?.GetBool("dynasties.mining.enabled", true) == false), "Paused mining marker survives reload.");
            FamilyMining.Target(actor); Check(actor.WorkStatus == "Pickaxe needs repair", "Reloaded broken tool reports repair requirement.");
            // Disables the actor, its brain and its pack contents so that only the calls below
            // drive it.
            actor.enabled = false; actor.Brain.enabled = false; actor.Pack.GetInventory().RemoveAll();
            var releaseHome = Settlement.HomeFor(owner);
            firstMarker = SceneIndex.Get<MiningMarker>().First(m => m);
            // Unpauses the saved marker so chore selection can pick it.
            firstMarker.Data.Set("dynasties.mining.enabled", true);
            owner.Wear("Weapon", "PickaxeAntler", 1); actor.ApplyGear();
            var fixture = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MineRock_Stone"), releaseHome + Vector3.forward * 4f, Quaternion.identity);
            var legacyRock = fixture.GetComponent<MineRock>();
            // Waits one frame so the new rock finishes its first frame before its colliders and
            // health are read.
            yield return null;
            var releaseParts = legacyRock.GetComponentsInChildren<Collider>().First(c => c.enabled && !c.isTrigger && FamilyMining.Health(c) > 0f);
            actor.transform.position = releaseParts.bounds.center + Vector3.right * (releaseParts.bounds.extents.x + 1f);
            // Marks today's meal and relief and forces day through the private static s_isNight,
            // so needs and night don't steer the chore choice.
            owner.LastMealDay = owner.LastReliefDay = p.WorldDays; AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Zeroes the private _nextChore and clears the cached rock and stockpile indexes, so
            // ChooseChore sees the rock just spawned.
            AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actor, 0f); SceneIndex.Forget<MineRock>(); FamilyStockpile.Forget(); actor.ChooseChore();
            Check(actor.Chore == "Mine", "Normal chore selection assigns a marked boulder to a Stonecutter.");
            var beforeCombat = FamilyMining.Health(releaseParts);
            // Counts as passed if the hit is accepted and the rock is gone, its network view is
            // invalid, or its health dropped.
            Check(FamilyMining.Mine(actor, releaseParts) && (!legacyRock || !legacyRock.GetComponent<ZNetView>().IsValid() || FamilyMining.Health(releaseParts) < beforeCombat), "Legacy MineRock boulders also receive native mining damage.");
            // Breaks and captures the pickaxe, then re-pauses the marker, so the next reload finds
            // the same states that the reload checks expect.
            FamilyMining.Pickaxe(actor).m_durability = 0f; FamilyGear.Capture(actor);
            firstMarker.Data.Set("dynasties.mining.enabled", false);
            p.Persist();
            Application.Quit();
            yield break;
        }
        // Starts a fresh report for the first pass.
        File.WriteAllText(Report, "Stonecutter integration.\n");
        home = Settlement.HomeFor(owner);
        Player.m_localPlayer.transform.position = home;
        Player.m_localPlayer.SetGodMode(true);
        // The loop also covers the test actor, so every actor is idle and fed, and the tests call
        // mining directly.
        foreach (var other in p.Actors.Values) { other.enabled = false; other.Brain.enabled = false; other.Person.LastMealDay = p.WorldDays; other.Person.LastReliefDay = p.WorldDays; }
        owner.WorkPriority = "Stonecutter"; owner.Works = true; owner.Order = "Home";
        actor.transform.position = home;
        actor.Pack.GetInventory().RemoveAll();
        owner.Wear("Weapon", "PickaxeAntler", 1);
        actor.ApplyGear();
        scene = ZNetScene.instance;
        // Forgets the marker index so that the marker just spawned is found.
        var marker = Actor("Dynasties_MiningMarker", Vector3.zero).GetComponent<MiningMarker>(); SceneIndex.Forget<MiningMarker>();
        var stockpile = Actor(MeadowsPieces.Pile("Stone"), Vector3.left * 3f).GetComponent<Piece>();
        FamilyStockpile.Designate(stockpile); FamilyStockpile.Forget();
        Check(marker.GetComponent<Piece>().m_resources.Single().m_amount == 2 && marker.GetComponent<Piece>().m_craftingStation == null, "Mining marker uses two wood and no crafting station.");
        tool = FamilyMining.Pickaxe(actor);
        Check(tool != null, "Native pickaxe can be equipped through the existing equipment slot.");
        var prefabs = ((System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene)).Values;
        // Picks the qualifying boulder with the fewest colliders, inactive ones included; First
        // throws if none qualifies.
        var prefab = prefabs.Where(Boulder).OrderBy(p => p.GetComponentsInChildren<Collider>(true).Length).First();
        // Turns off support checking, so the sections change only through the test's own hits.
        var rock = Actor(prefab.name, Vector3.forward * 6f).GetComponent<MineRock5>(); rock.m_supportCheck = false;
        part = rock.GetComponentsInChildren<Collider>().First(c => c.enabled && !c.isTrigger);
        File.AppendAllText(Report, "Native fixture: " + prefab.name + "\n");
        // Stands the actor one unit past the section's x extent, just outside its bounds.
        actor.transform.position = part.bounds.center + Vector3.right * (part.bounds.extents.x + 1f);
        // Records terrain heights on the grid before any hit, for comparison after mining.
        before = Enumerable.Range(0, 9).Select(Work).ToArray();
        beforeHeights = before.Select(Height).ToArray();
        var terrain = Physics.Raycast(home + Vector3.up * 100f, Vector3.down, out var terrainHit, 200f, LayerMask.GetMask("terrain")) ? terrainHit.collider : null;
        Check(terrain && !FamilyMining.Boulder(terrain) && !FamilyMining.Mine(actor, terrain), "Terrain collider cannot be selected or mined.");
        Check(!FamilyMining.Boulder(stockpile), "Built stone storage is not a boulder.");
        // Picks the first MineRock5 that drops anything other than Stone; First throws if no such
        // deposit exists.
        Check(!FamilyMining.Boulder(prefabs.Select(p => p ? p.GetComponent<MineRock5>() : null).First(r => r && r.m_dropItems.m_drops.Any(d => d.m_item && d.m_item.name != "Stone"))), "Ore-bearing deposits are excluded.");
        Check(FamilyMining.Mineable(actor, part), "Marked native stone boulder is mineable. name=" + rock.name
            + " boulder=" + FamilyMining.Boulder(part) + " area=" + FamilyMining.InArea(actor, part) + " health=" + FamilyMining.Health(part)
            + " active=" + part.gameObject.activeInHierarchy + " tier=" + rock.m_minToolTier + "/" + tool.m_shared.m_toolTier);
        marker.Data.Set("dynasties.mining.enabled", false);
        Check(!FamilyMining.Mineable(actor, part), "Paused/unmarked rock cannot be mined.");
        marker.Data.Set("dynasties.mining.enabled", true);
        // Raises the required tier one above the pickaxe's tier and restores it right after the
        // check.
        var tier = rock.m_minToolTier; rock.m_minToolTier = tool.m_shared.m_toolTier + 1;
        Check(!FamilyMining.Mineable(actor, part), "Insufficient pickaxe tier is rejected before swinging.");
        rock.m_minToolTier = tier;
        // A count of 1000 is used as full storage; resetting to 0 lets the following hits go
        // through.
        FamilyStockpile.Data(stockpile).Set("dynasties.stockpile.count", 1000);
        Check(!FamilyMining.Mine(actor, part), "Full stone storage prevents mining.");
        FamilyStockpile.Data(stockpile).Set("dynasties.stockpile.count", 0);
        var health = FamilyMining.Health(part); var durability = tool.m_durability;
        Check(FamilyMining.Mine(actor, part), "Targeted native mining hit accepted.");
        // !part tolerates a section destroyed by the hit; durability must stay exactly the same.
        Check((!part || FamilyMining.Health(part) < health) && tool.m_durability == durability, "Boulder section takes damage without pickaxe wear.");
        Check(before.Select(Height).Zip(beforeHeights, (a, b) => Mathf.Abs(a - b) < 0.001f).All(equal => equal), "Terrain heights are unchanged after mining.");
        yield return new WaitForSeconds(2f);
        // Only runs when the section survived the first hit.
        if (part && part.enabled && FamilyMining.Health(part) > 0f)
        {
            // Sets the section's hit-area health to 0.01 through private MineRock5 members, so the
            // next hit breaks it.
            var area = (int)AccessTools.Method(typeof(MineRock5), "GetAreaIndex").Invoke(rock, new object[] { part });
            var hitArea = AccessTools.Method(typeof(MineRock5), "GetHitArea").Invoke(rock, new object[] { area });
            AccessTools.Field(hitArea.GetType(), "m_health").SetValue(hitArea, 0.01f);
            actor.transform.position = part.bounds.center + Vector3.right * (part.bounds.extents.x + 1f);
            // Sums the Stone stacks already on the ground, so that only new drops count.
            var stones = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d && d.name.StartsWith("Stone(")).Sum(d => d.m_itemData.m_stack);
            Check(FamilyMining.Mine(actor, part), "Finishing blow accepted on the rock section.");
            yield return new WaitForSeconds(0.2f);
            Check(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d && d.name.StartsWith("Stone(")).Sum(d => d.m_itemData.m_stack) > stones, "Destroyed boulder section produces native stone drops.");
            Check(before.Select(Height).Zip(beforeHeights, (a, b) => Mathf.Abs(a - b) < 0.001f).All(equal => equal), "Breaking the rock section leaves terrain unchanged.");
            yield return new WaitForSeconds(2f);
        }
        var rock2 = Actor(prefab.name, Vector3.back * 6f).GetComponent<MineRock5>(); rock2.m_supportCheck = false;
        var part2 = rock2.GetComponentsInChildren<Collider>().First(c => c.enabled && !c.isTrigger);
        actor.transform.position = part2.bounds.center + Vector3.right * (part2.bounds.extents.x + 1f);
        // Checks the edge case just above broken: 0.01 must stay 0.01 after a hit.
        tool.m_durability = 0.01f;
        Check(FamilyMining.Mine(actor, part2) && tool.m_durability == .01f, "Mining preserves even low pickaxe durability.");
        // Capture writes the broken pickaxe into the worn gear, which Build then reads back as
        // durability 0.
        tool.m_durability = 0; FamilyGear.Capture(actor);
        Check(!FamilyMining.Mine(actor, part2) && FamilyGear.Build(owner.Worn("Weapon")).m_durability == 0f, "Broken pickaxe stops work and saves its broken state.");
        Player.m_localPlayer.transform.position = home;
        // Interact must both succeed and leave the marker inactive.
        Check(marker.Interact(Player.m_localPlayer, false, false) && !marker.Active, "Using mining marker pauses its area.");
        panel = p.GetComponent<FamilyPanel>();
        // Waits a second so the Work page is built before its private _root texts are searched.
        p.Select(owner); panel.SwitchPage("Work"); p.Panel = true; yield return new WaitForSeconds(1f);
        Check(((GameObject)AccessTools.Field(typeof(FamilyPanel), "_root").GetValue(panel)).GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == "Stonecutter"), "Stonecutter duty appears on the notice board.");
        // Saves the plugin state, the player profile and the world, then waits three seconds
        // before the pass marker and quit.
        p.Panel = false; p.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(3f);
        File.AppendAllText(Report, "MINING_FIRST_PASSED\n");
        Application.Quit();
    }
}

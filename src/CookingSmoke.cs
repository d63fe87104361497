/*
 * Runs a coroutine that tests household cooking for a saved island settlement, appending PASS or
 * FAIL lines to a report file and stopping at the first failure. On a first run it stocks a
 * distant household with raw meat and steps the settlement model while the player is moved far
 * away. It then checks station construction costs, the recipe lookup, the blocked cooking cases
 * and that no scene objects appear. On a reload run, detected through a probe key on the anchor
 * ZDO, it checks a physical resident cooking from the real pantry. Both runs then verify the
 * materialized station and chest, record the probe key and save. CottagePart is a plain record of
 * a prefab, a stage, a position and a yaw.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZalvaTor
{
    internal static class CookingSmoke
    {
        /// <summary>
        /// Expects the anchor ZDO to hold two household keys joined by '|'. Check writes its line
        /// to the report before throwing, so a failed step is recorded and the nested finally
        /// blocks still restore the settlement and the simulation component.
        /// </summary>
        internal static System.Collections.IEnumerator Run(IslandSettlement owner, string report)
        {
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState state = plugin.Family;
            Player player = Player.m_localPlayer;
            ZDO anchor = IslandSettlements.Anchor(owner);
            // Splitting "a|b" gives two keys. A missing value gives a single empty entry, so the
            // first Check fails rather than indexing past the array.
            string[] keys = anchor.GetString("dynasties.expansion.probe", "").Split('|');
            void Check(bool ok, string text)
            {
                System.IO.File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + text + "\n");
                if (!ok) throw new System.Exception(text);
            }
            Check(keys.Length == 2, "Cooking probe has two saved native households.");
            // Advances every island settlement through 25 one-unit ticks before the two households
            // are resolved from the family's island links.
            for (int i = 0; i < 25; i++) IslandSettlements.Tick(plugin, 1f);
            // First throws if no link has the saved key, which ends the coroutine with an
            // exception rather than a FAIL line.
            IslandSettlement settlement = IslandSettlements.FromLink(state.Islands
                .First(l => l.Key == keys[0]));
            IslandSettlement other = IslandSettlements.FromLink(state.Islands
                .First(l => l.Key == keys[1]));
            // reload is true only after a previous run stored keys[0] under the cooking probe key
            // near the end of this method. The first launch takes the staging branch and a later
            // launch takes the loaded-actor branch.
            bool reload = anchor.GetString("dynasties.cooking.probe", "") == keys[0];
            // Places the player 8 units behind and 1 unit above the household centre, then waits
            // 25 seconds for the area around the hearth to load.
            Check(player.TeleportTo(IslandSettlements.Center(settlement) + Vector3.back * 8f + Vector3.up,
                Quaternion.identity, true),
                "Native visit loads the household's actual hearth.");
            yield return new WaitForSeconds(25f);
            // Saves the component's current enabled flag and switches it off, so only the explicit
            // Step calls below advance this settlement. The outermost finally puts the saved flag
            // back.
            IslandSimulation simulate = plugin.GetComponent<IslandSimulation>();
            bool paused = simulate.enabled;
            simulate.enabled = false;
            try
            {
                IslandSettlements.ValidateLoadedHome(settlement);
                Check(settlement.Validated, "Cooking household has a physically verified home.");
                if (!reload)
                {
                    // Moves every food stack to the other household, so the three raw meat added
                    // below are the only food here. ToArray copies the matches first because the
                    // loop removes from the same list. WritePantry then stores the receiving
                    // household's pantry.
                    foreach (PackItem food in settlement.Stock.Where(i => IslandRules.Food(i.Prefab)).ToArray())
                    {
                        settlement.Stock.Remove(food);
                        other.Stock.Add(food);
                    }
                    IslandSettlements.WritePantry(other);
                    // Drops any existing raw or cooked meat, then adds exactly three raw meat
                    // built and saved through FamilyGear, so later counts start from a known 3 and
                    // 0.
                    settlement.Stock.RemoveAll(i => i.Prefab == "RawMeat" || i.Prefab == "CookedMeat");
                    settlement.Stock.Add(FamilyGear.SaveCargo(FamilyGear.Build(
                        new PackItem { Prefab = "RawMeat", Stack = 3 })));
                    Check(settlement.Stock.Any(i => i.Prefab == "Hammer" && FamilyGear.Build(i) is { } h &&
                        h.m_durability > 0f),
                        "Cooking fixture uses a real existing shared hammer.");
                    Check(settlement.Count("Wood") >= 6 && settlement.Workers >= 2,
                        "Two adults have real cooking-station supplies and a firewood reserve.");
                    // Resets the household's job and progress and puts the next meal one world day
                    // ahead. NextFuel of zero is a time that has already passed.
                    settlement.Paused = false;
                    settlement.Source = settlement.Job = "";
                    settlement.Progress = 0f;
                    settlement.NextMeal = plugin.WorldDays + 1d;
                    settlement.NextFuel = 0d;
                    IslandSettlements.WritePantry(settlement);
                    // Captures and despawns any spawned actor of this household, so the following
                    // steps run on the saved model alone.
                    foreach (Person person in settlement.People)
                        if (plugin.Actors.TryGetValue(person.Id, out FamilyActor active) && active)
                        {
                            active.CaptureState();
                            active.Despawn();
                            plugin.Actors.Remove(person.Id);
                        }
                    // Baseline counts of renderers, heightmaps and scene creations. The final
                    // distant-cooking check compares against these to show that the model steps
                    // created nothing in the scene.
                    Vector3 origin = player.transform.position;
                    int renderers = UnityEngine.Object
                        .FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length;
                    int terrain = UnityEngine.Object.FindObjectsByType<Heightmap>(
                        FindObjectsSortMode.None).Length;
                    int scene = IslandSettlements.SceneCreations;
                    try
                    {
                        // Moves the player 5000 units east so the household is distant while it is
                        // stepped. The finally block returns the player to origin.
                        player.transform.position = origin + Vector3.right * 5000f;
                        // The expected costs depend on whether a station already existed. Without
                        // one, wood drops by 2 + 4 = 6 and hammer durability by 1. With one, only
                        // the 4 firewood is taken and the hammer is unchanged.
                        bool hadStation = IslandSettlements.Kitchen(settlement) != null;
                        int wood = settlement.Count("Wood");
                        float hammer = FamilyGear.Build(settlement.Stock.First(
                            i => i.Prefab == "Hammer")).m_durability;
                        IslandSettlements.Step(plugin, settlement, 5f, plugin.WorldDays);
                        // Takes up to 100 more 5-unit steps until a kitchen appears. If none
                        // appears, the following Check fails.
                        for (int i = 0; i < 100 && IslandSettlements.Kitchen(settlement) == null; i++)
                            IslandSettlements.Step(plugin, settlement, 5f, plugin.WorldDays);
                        System.IO.File.AppendAllText(report,
                            "Cooking station setup: kitchen=" + settlement.Kitchen +
                            " wood=" + wood + "->" + settlement.Count("Wood") +
                            " status=" + settlement.Status + "\n");
                        Check(IslandSettlements.Kitchen(settlement) != null &&
                            settlement.Count("Wood") == wood -
                            (4 + (hadStation ? 0 : 2)),
                            "Household pays two native station wood and four actual firewood while distant.");
                        Check(FamilyGear.Build(settlement.Stock.First(
                            i => i.Prefab == "Hammer")).m_durability == hammer -
                            (hadStation ? 0 : 1),
                            "Station construction wears its actual shared hammer once.");

                        // Clears the job state left by construction, so the next step starts
                        // cooking from zero progress.
                        settlement.Source = settlement.Job = "";
                        settlement.Progress = 0f;
                        CookingStation.ItemConversion conversion =
                            IslandSettlements.CookingRecipe(settlement, null);
                        Check(conversion.m_from.name == "RawMeat" &&
                            conversion.m_to.name == "CookedMeat",
                            "Household uses the installed native meat conversion.");
                        // A single 5-unit step should leave progress at exactly 5, still below the
                        // recipe's cook time, with all three raw meat still present.
                        IslandSettlements.Step(plugin, settlement, 5f, plugin.WorldDays);
                        Check(settlement.Count("RawMeat") == 3 &&
                            settlement.Progress == 5f &&
                            settlement.Progress < conversion.m_cookTime,
                            "Two adults cannot accelerate the physical cooking time or eat raw meat.");
                        // Keeps the real stock list and source, then swaps in a pantry of 2 raw
                        // meat plus nine stacks of 50 resin (450 in total). CompleteCooking must
                        // then refuse and leave both counts unchanged. The finally block restores
                        // the original list.
                        List<PackItem> stock = settlement.Stock;
                        string source = settlement.Source;
                        try
                        {
                            settlement.Stock = new List<PackItem>
                            {
                                new PackItem { Prefab = "RawMeat", Stack = 2 }
                            };
                            for (int i = 0; i < 9; i++)
                                settlement.Stock.Add(new PackItem { Prefab = "Resin", Stack = 50 });
                            Check(!IslandSettlements.CompleteCooking(settlement) &&
                                settlement.Count("RawMeat") == 2 && settlement.Count("Resin") == 450,
                                "Full pantry preserves raw ingredients when the cooked meal has no slot.");
                        }
                        finally
                        {
                            settlement.Stock = stock;
                            settlement.Source = source;
                        }
                        ZDO station = IslandSettlements.Kitchen(settlement);
                        // Fills slot0 of the station ZDO with raw meat to stand for an occupied
                        // grill, then clears it after the check.
                        station.Set("slot0", "RawMeat");
                        Check(!IslandSettlements.CompleteCooking(settlement) &&
                            settlement.Count("RawMeat") == 3 &&
                            station.GetString("slot0", "") == "RawMeat",
                            "An occupied native grill preserves its contents and household ingredients.");
                        station.Set("slot0", "");
                        // Collects the built objects whose prefab carries a Fireplace component.
                        // Their fuel is set to 0 to test an unlit fire, then to 4 so cooking can
                        // resume.
                        ZDO[] fire = settlement.Built.Select(BackgroundTimber.Resolve)
                            .Where(d => d != null && ZNetScene.instance.GetPrefab(
                                d.GetPrefab())?.GetComponent<Fireplace>()).ToArray();
                        foreach (ZDO hearth in fire) hearth.Set(ZDOVars.s_fuel, 0f);
                        Check(!IslandSettlements.CompleteCooking(settlement) &&
                            settlement.Count("RawMeat") == 3,
                            "An extinguished fire cannot convert or consume raw ingredients.");
                        foreach (ZDO hearth in fire) hearth.Set(ZDOVars.s_fuel, 4f);
                        // Steps up to 100 times until no raw meat remains. Three raw meat must
                        // become exactly three cooked meat.
                        for (int i = 0; i < 100 && settlement.Count("RawMeat") > 0; i++)
                            IslandSettlements.Step(plugin, settlement, 5f, plugin.WorldDays);
                        Check(settlement.Count("RawMeat") == 0 &&
                            settlement.Count("CookedMeat") == 3,
                            "Residents autonomously turn exactly three supplied raw meats into three real cooked meals.");
                        // Eating one meal must succeed and drop cooked meat from 3 to 2. These two
                        // remaining meals are what the later chest check expects.
                        Check(IslandRules.Eat(settlement, 1) && settlement.Count("CookedMeat") == 2,
                            "Cooked native meals support household survival.");
                        Check(UnityEngine.Object.FindObjectsByType<Renderer>(
                                FindObjectsSortMode.None).Length == renderers &&
                            UnityEngine.Object.FindObjectsByType<Heightmap>(
                                FindObjectsSortMode.None).Length == terrain &&
                            IslandSettlements.SceneCreations == scene,
                            "Distant cooking and station construction add no scene objects, renderers or terrain meshes.");
                    }
                    finally
                    {
                        // Returns the player, pauses the household and writes its pantry even if a
                        // Check threw. The 15-second wait after the block lets the returned area
                        // load.
                        player.transform.position = origin;
                        settlement.Paused = true;
                        settlement.Source = settlement.Job = "";
                        settlement.Progress = 0f;
                        IslandSettlements.WritePantry(settlement);
                    }
                    yield return new WaitForSeconds(15f);
                }
                // Runs once per fixture, because the loaded.actor flag is set on the anchor after
                // this branch succeeds.
                if (reload && !anchor.GetBool("dynasties.cooking.loaded.actor", false))
                {
                    // Takes a stone stack, or a wood stack if there is no stone, and moves it into
                    // the player's inventory to free a pantry slot. It checks that the inventory
                    // has room for the whole stack and that the insert took all of it before
                    // removing the record.
                    PackItem material = settlement.Stock.FirstOrDefault(i => i.Prefab == "Stone") ??
                        settlement.Stock.FirstOrDefault(i => i.Prefab == "Wood");
                    if (material != null)
                    {
                        ItemDrop.ItemData moved = FamilyGear.Build(material);
                        Check(NativePropertyTransfer.Room(player.GetInventory(), moved) >= moved.m_stack,
                            "Loaded fixture can conserve a material stack while making pantry room.");
                        Check(NativePropertyTransfer.Insert(player.GetInventory(), moved) == moved.m_stack,
                            "Pantry preparation transfers actual materials without loss.");
                        settlement.Stock.Remove(material);
                    }
                    // Marks the single raw meat as cheated, so the later check can confirm the
                    // cooked result keeps that flag.
                    ItemDrop.ItemData raw = FamilyGear.Build(new PackItem { Prefab = "RawMeat", Stack = 1 });
                    raw.m_cheated = true;
                    settlement.Stock.Add(FamilyGear.SaveCargo(raw));
                    settlement.Paused = false;
                    settlement.Source = settlement.Job = "";
                    settlement.Progress = 0f;
                    // Pushes the next meal and fuel one day ahead and marks every resident as fed
                    // and relieved now, leaving cooking as the only task due.
                    settlement.NextMeal = settlement.NextFuel = plugin.WorldDays + 1d;
                    foreach (Person person in settlement.People)
                        person.LastMealDay = person.LastReliefDay = plugin.WorldDays;
                    IslandSettlements.WritePantry(settlement);
                    // The pantry is the first Container found on a live instance of the
                    // household's built objects.
                    Container pantry = settlement.Built.Select(BackgroundTimber.Resolve).Where(d => d != null)
                        .Select(d => ZNetScene.instance.FindInstance(d.m_uid))
                        .Where(go => go).Select(go => go.GetComponent<Container>()).First(c => c);
                    System.IO.File.AppendAllText(report,
                        "Loaded pantry setup: modelRaw=" + settlement.Count("RawMeat") +
                        " nativeRaw=" + VillageRequestRuntime.Count(pantry.GetInventory(), "RawMeat") +
                        " cooked=" + VillageRequestRuntime.Count(pantry.GetInventory(), "CookedMeat") +
                        " status=" + settlement.Status + "\n");
                    Check(VillageRequestRuntime.Count(pantry.GetInventory(), "RawMeat") == 1 &&
                        VillageRequestRuntime.Count(pantry.GetInventory(), "CookedMeat") == 2,
                        "Loaded cooking starts with one real raw ingredient and two actual saved meals in the pantry.");
                    try
                    {
                        // Picks the first living adult worker ordered Home; First throws if there
                        // is none. That person must have a spawned actor.
                        Person resident = settlement.People.First(
                            p => p.Alive && p.Works && p.Order == "Home" && p.Age >= 18f);
                        Check(plugin.Actors.TryGetValue(resident.Id, out FamilyActor actor) && actor,
                            "Loaded cooking has a physical resident rather than only a saved worker record.");
                        // Allows 90 seconds of real time, one 5-unit step per second, until three
                        // cooked meals exist.
                        float deadline = UnityEngine.Time.realtimeSinceStartup + 90f;
                        while (settlement.Count("CookedMeat") < 3 &&
                            UnityEngine.Time.realtimeSinceStartup < deadline)
                        {
                            IslandSettlements.Step(plugin, settlement, 5f, plugin.WorldDays);
                            yield return new WaitForSeconds(1f);
                        }
                        System.IO.File.AppendAllText(report,
                            "Loaded cooking: " + settlement.Status +
                            " raw=" + settlement.Count("RawMeat") +
                            " cooked=" + settlement.Count("CookedMeat") + "\n");
                        Check(settlement.Count("RawMeat") == 0 && settlement.Count("CookedMeat") == 3,
                            "Visible residents return to the interior hearth and cook actual pantry meat without leaving on a gathering route.");
                        // The actor must end within 2.1 units of the household centre offset by
                        // the first cottage walk point.
                        Check(actor && Vector3.Distance(actor.transform.position,
                            IslandSettlements.Center(settlement) + Cottage.WalkPoints[0]) <= 2.1f,
                            "The physical cook reaches the safe interior work point.");
                        Check(settlement.Stock.Where(i => i.Prefab == "CookedMeat").Any(
                            i => FamilyGear.Build(i).m_cheated),
                            "Cooking retains the native ingredient provenance flag.");
                        Check(IslandRules.Eat(settlement, 1) && settlement.Count("CookedMeat") == 2,
                            "Loaded household preserves exact cooked-meal accounting.");
                        anchor.Set("dynasties.cooking.loaded.actor", true);
                        actor = null;
                    }
                    finally
                    {
                        // Pauses the household and writes the pantry whether or not the loaded
                        // checks passed.
                        settlement.Paused = true;
                        settlement.Job = settlement.Source = "";
                        settlement.Progress = 0f;
                        IslandSettlements.WritePantry(settlement);
                    }
                }
                // Finds the live station for the saved kitchen ZDO, calls its IsFireLit through
                // reflection and requires KitchenFree.
                ZDO cookingHome = IslandSettlements.Kitchen(settlement);
                GameObject cookingStation = cookingHome == null ? null :
                    ZNetScene.instance.FindInstance(cookingHome.m_uid);
                CookingStation station2 = cookingStation ? cookingStation.GetComponent<CookingStation>() : null;
                Check(station2 && (bool)AccessTools.Method(typeof(CookingStation), "IsFireLit")
                    .Invoke(station2, Array.Empty<object>()) && IslandSettlements.KitchenFree(settlement),
                    "Returning materializes the real supported native cooking station with empty slots.");
                // The first Container among the household's live built objects must hold the two
                // cooked meals left after eating and no raw meat.
                Container cook = settlement.Built.Select(BackgroundTimber.Resolve).Where(d => d != null)
                    .Select(d => ZNetScene.instance.FindInstance(d.m_uid))
                    .Where(go => go).Select(go => go.GetComponent<Container>()).Where(c => c).First();
                Check(VillageRequestRuntime.Count(cook.GetInventory(), "CookedMeat") == 2 &&
                    VillageRequestRuntime.Count(cook.GetInventory(), "RawMeat") == 0,
                    "Exactly two remaining cooked meals persist in the actual native household chest.");
                // Storing keys[0] makes the next launch take the reload path. The settlements, the
                // family, the player profile and the world are then saved, with a 3-second wait
                // before the final marker.
                anchor.Set("dynasties.cooking.probe", keys[0]);
                IslandSettlements.Flush();
                plugin.Persist();
                Game.instance.SavePlayerProfile(true, false);
                ZNet.instance.Save(true, false, false);
                yield return new WaitForSeconds(3f);
                System.IO.File.AppendAllText(report, reload ?
                    "HOUSEHOLD_COOKING_RELOAD_PASSED\n" : "HOUSEHOLD_COOKING_PASSED\n");
            }
            finally
            {
                // Returns the simulation component to the enabled state it had before the test.
                simulate.enabled = paused;
            }
        }
    }
    /// <summary>
    /// Plain layout record. The constructor packs the coordinates into At, and yaw defaults to 0.
    /// </summary>
    internal sealed class CottagePart
    {
        internal string Prefab;
        internal string Stage;
        internal Vector3 At;
        internal float Yaw;
        internal CottagePart(string prefab, string stage, float x, float y, float z,
            float yaw = 0f)
        {
            Prefab = prefab;
            Stage = stage;
            At = new Vector3(x, y, z);
            Yaw = yaw;
        }
    }
}

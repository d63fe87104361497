/*
 * Coroutine that checks the farming cycle end to end and runs in two passes. The first pass builds
 * an isolated home with seed and food markers and a chest, cultivates the soil, and steps one
 * adult actor by hand through fetch, plant, forced growth, harvest, gathering, storage and meals.
 * It then sets markers that the second pass checks, saves, and quits. The reload pass checks the
 * persisted state, hands the actor back to normal AI and waits for it to plant on its own. Every
 * check writes a PASS/FAIL line to a report file, and a failure throws, which stops the coroutine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor {
  // Physical-interface test for the seed/food cycle and Farmer orchestration.
  internal static class FarmingSmoke {
    internal static System.Collections.IEnumerator Run(bool reload) {
      var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "dynasties-farming-test.txt");
      // Only the first pass truncates the report; the reload pass appends, so both passes end up
      // in one file.
      if (!reload) File.WriteAllText(report, "Food and seed farming cycle\n");

      var plugin = DynastyPlugin.Instance;
      var player = Player.m_localPlayer;
      var family = plugin.Family;
      // Picks the first adult (age 18 or more); First throws if there is none.
      var actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
      var person = actor.Person;
      // Logs the result, then throws on failure, so no later step runs once a check fails.
      void ok(bool value, string why) {
        File.AppendAllText(report, (value ? "PASS " : "FAIL ") + why + "\n");
        if (!value) throw new Exception(why);
      }
      // Spawns the prefab on the terrain and sets the local player as the creator of any Piece,
      // which the marker's Placed check reads.
      GameObject make(string prefab, Vector3 pos) {
        var prefabObject = ZNetScene.instance.GetPrefab(prefab);
        var made = UnityEngine.Object.Instantiate(prefabObject, Ground(pos),
          Quaternion.identity);
        var piece = made.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(player.GetPlayerID());
        return made;
      }
      // Sets both the transform and the Rigidbody position, so the body and the transform agree at
      // the new point.
      void move(Vector3 point) {
        actor.transform.position = point;
        actor.GetComponent<Rigidbody>().position = point;
      }
      ItemDrop.ItemData give(Inventory inventory, string prefab, int count) {
        var item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = count });
        ok(inventory.AddItem(item), "Fixture supplies: " + prefab);
        return item;
      }
      // With every NPC and its Brain disabled and its targets cleared, the actor moves only
      // through the explicit calls below.
      foreach (var npc in plugin.Actors.Values) {
        npc.enabled = false; npc.Brain.enabled = false;
        npc.Brain.ClearTarget(); npc.Brain.Prey = null;
      }
      plugin.GetComponent<CompanionConversation>().enabled = false;
      player.SetGodMode(true); player.SetGhostMode(true);
      // An auto-pickup range of 0 stops the player from taking drops that the farmer is meant to
      // gather.
      player.m_autoPickupRange = 0f;
      plugin.Panel = false;
      // Fixes the time of day at 0.5 for the whole run.
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = .5f;
      var inventory = actor.Pack.GetInventory();

      if (reload) {
        ok(person.WorkPriority == "Farmer" && person.Worn("Tool")?.Prefab == "Cultivator",
          "Farmer occupation and vanilla cultivator survive reload.");
        var markers = SceneIndex.Get<FarmMarker>();
        // These are the values the first pass leaves behind: the seed marker on crop 0 and the
        // food marker on crop 2 and paused.
        ok(markers.Any(m => m && m.SeedFarm && m.Capacity == 8 && m.Crop == "Carrot")
          && markers.Any(m => m && !m.SeedFarm && m.Capacity == 24 && m.Crop == "Onion"
            && !m.Active),
          "Both marker types, crop selection and paused setting survive reload.");
        ok(SceneIndex.Get<Plant>().Any(p => p && FamilyFarming.At(p.transform.position)?.SeedFarm == true),
          "Replanted native seed crop survives reload.");
        File.AppendAllText(report, "FARMING_RELOAD_PASSED\n");
        var seedMarker = markers.First(m => m && m.SeedFarm && m.Crop == "Carrot");
        // Counts the plants that lie on the seed marker's plot.
        int plants() => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
          .Count(p => p && FamilyFarming.At(p.transform.position) == seedMarker);
        int planted = plants();
        Vector3 source = actor.transform.position;
        // Needs, order and chore state are reset before the AI is turned back on.
        person.LastMealDay = plugin.WorldDays;
        person.LastReliefDay = plugin.WorldDays;
        person.Works = true;
        person.Order = "Home";
        actor.Chore = "";
        actor.ChorePoint = null;
        actor.ClearFarmIntent();
        actor.enabled = true;
        actor.Brain.enabled = true;
        // Polls every 5 s for up to 120 s and stops as soon as the plant count rises, logging the
        // actor's state at each poll.
        for (int second = 0; second < 120 && plants() <= planted; second += 5) {
          yield return new WaitForSeconds(5);
          File.AppendAllText(report, "WALK t=" + (second + 5)
            + " position=" + actor.transform.position
            + " chore=" + actor.Chore
            + " activity=" + actor.Activity
            + " status=" + actor.WorkStatus
            + " travel=" + actor.TravelProblem + "\n");
        }
        // Moving more than 3 m from the starting point shows that the actor travelled rather than
        // planted in place.
        ok(plants() > planted && Vector3.Distance(source, actor.transform.position) > 3f,
          "Farmer walks from storage to the seed plot and plants through normal AI without teleporting.");
        actor.enabled = false; actor.Brain.enabled = false;
        File.AppendAllText(report, "FARMING_WALK_PASSED\n");
        Application.Quit();
        yield break;
      }

      // First isolated home: triple-yield seed cultivation, then normal food cycle.
      var home = Ground(player.transform.position + Vector3.forward * 30f);
      // The home is placed on the ground 30 m ahead of the player, and the markers 10 m to either
      // side of it.
      family.HomeX = home.x; family.HomeY = home.y; family.HomeZ = home.z;
      move(home);
      player.transform.position = home + Vector3.back * 4f;
      person.Order = "Home"; person.Works = true; person.WorkPriority = "Farmer";
      person.Gear.Clear(); inventory.RemoveAll();
      person.Wear("Tool", "Cultivator", 1);
      actor.ApplyGear();
      var seed = make("Dynasties_SeedFarm", home + Vector3.right * 10f)
        .GetComponent<FarmMarker>();
      var food = make("Dynasties_FoodFarm", home + Vector3.left * 10f)
        .GetComponent<FarmMarker>();
      var chest = make("piece_chest_wood", home + Vector3.forward * 3f)
        .GetComponent<Container>();
      chest.GetInventory().RemoveAll();
      SceneIndex.Clear();
      // Slots must yield 8 positions for the seed farm and 24 for the food farm.
      ok(seed.SeedFarm && !food.SeedFarm && seed.Slots().Count() == 8
        && food.Slots().Count() == 24,
        "Distinct seed and food markers define the intended planting capacities.");
      // Each of the three crops is tried on both markers, then both are reset to 0 (Carrot).
      foreach (var crop in FarmMarker.Crops) {
        seed.Data.Set("farm.crop", Array.IndexOf(FarmMarker.Crops, crop));
        food.Data.Set("farm.crop", Array.IndexOf(FarmMarker.Crops, crop));
        ok((bool)FamilyFarming.Recipe(seed) && (bool)FamilyFarming.Recipe(food),
          crop + " uses native vegetable-to-seed and seed-to-food recipes.");
      }
      seed.Data.Set("farm.crop", 0);
      food.Data.Set("farm.crop", 0);
      // Finds the cultivator build piece whose TerrainOp paints Cultivate; First throws if there
      // is none.
      var cultivator = ZNetScene.instance.GetPrefab("Cultivator")
        .GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
        .First(p => p && p.GetComponent<TerrainOp>()
          && p.GetComponent<TerrainOp>().m_settings.m_paintType == TerrainModifier.PaintType.Cultivate);
      var cultivatorSettings = cultivator.GetComponent<TerrainOp>().m_settings;
      float originalRadius = cultivatorSettings.m_paintRadius;
      // Widens the shared prefab setting to 7 so that one spawn cultivates past the marker radius
      // of 6. The finally block restores it even if Instantiate throws.
      cultivatorSettings.m_paintRadius = 7f;
      try {
        UnityEngine.Object.Instantiate(cultivator, seed.transform.position, Quaternion.identity);
        UnityEngine.Object.Instantiate(cultivator, food.transform.position, Quaternion.identity);
      } finally {
        cultivatorSettings.m_paintRadius = originalRadius;
      }
      // Waits 2 s before the heightmap is read.
      yield return new WaitForSeconds(2);
      ok(Heightmap.FindHeightmap(seed.transform.position).IsCultivated(seed.transform.position),
        "Fixture soil is natively cultivated.");

      give(chest.GetInventory(), "Carrot", 1);
      give(chest.GetInventory(), "CarrotSeeds", 1);
      move(chest.transform.position + Vector3.back);
      ok(actor.TryFarmWork() && actor.Chore == "FarmFetch",
        "Farmer plans a physical trip for seed-planting supplies.");
      ok(actor.FetchFarmInput(chest)
        && !chest.GetInventory().HaveItem("$item_carrot"),
        "Fetching moves one carrot from storage into the pack.");
      ok(actor.TryFarmWork() && actor.Chore == "FarmPlant",
        "Reserved carrot continues toward the seed plot.");
      move(actor.ChorePoint.Value);
      ok(actor.PlantFarmInput() && !inventory.GetAllItems().Any(i =>
        i.m_dropPrefab.name == "Carrot"),
        "Planting a native seed crop consumes exactly one carrot.");
      Plant seedPlant = SceneIndex.Get<Plant>()
        .First(p => p && FamilyFarming.At(p.transform.position) == seed);
      // UpdateHealth and Grow force the plant to ripen now instead of over game time.
      seedPlant.UpdateHealth(20);
      var seedPickable = seedPlant.Grow().GetComponent<Pickable>();
      SceneIndex.Clear();
      ok(seedPickable.m_itemPrefab.name == "CarrotSeeds" && seedPickable.m_amount == 3,
        "One carrot grows into a native three-seed harvest.");
      person.WorkPriority = "General";
      // The priority is lowered to General only for this check and restored on the next line.
      ok(!FamilyWork.CanHarvest(actor, seedPickable),
        "Ordinary workers cannot strip a marked seed farm.");
      person.WorkPriority = "Farmer";
      move(seedPickable.transform.position);
      ok(FamilyWork.Harvest(actor, seedPickable), "Farmer harvests ripe seed plants.");
      // Waits 5 s for the harvest to drop its items.
      yield return new WaitForSeconds(5);
      SceneIndex.Forget<ItemDrop>();
      // Logs the drops within 30 m and the player's inventory to help diagnose a failed seed
      // count.
      File.AppendAllText(report, "Nearby drops: "
        + string.Join(";", SceneIndex.Get<ItemDrop>()
          .Where(d => d && Vector3.Distance(d.transform.position, actor.transform.position) < 30)
          .Select(d => d.name + "/"
            + (d.m_itemData.m_dropPrefab ? d.m_itemData.m_dropPrefab.name : "null")))
        + "; player=" + string.Join(",", player.GetInventory().GetAllItems()
          .Select(i => i.m_shared.m_name + ":" + i.m_stack)) + "\n");
      // Gathers each CarrotSeeds drop within 20 m and logs why a pickup might not count.
      foreach (var drop in SceneIndex.Get<ItemDrop>()
        .Where(d => d && d.m_itemData.m_dropPrefab
          && d.m_itemData.m_dropPrefab.name == "CarrotSeeds"
          && Vector3.Distance(d.transform.position, actor.transform.position) < 20)) {
        var picked = FamilyWork.Gather(actor, drop);
        File.AppendAllText(report, "Seed drop: picked=" + picked
          + "; pickup=" + drop.CanPickup(false)
          + "; tar=" + drop.InTar()
          + "; room=" + FamilyWork.CollectAmount(actor, drop.m_itemData, true) + "\n");
      }
      ok(inventory.GetAllItems()
        .Where(i => i.m_dropPrefab.name == "CarrotSeeds").Sum(i => i.m_stack) == 3,
        "Farmer collects all three real seed drops.");
      SceneIndex.Clear();
      yield return null;
      // With seeds already in the pack, TryFarmWork should head straight for the food marker, with
      // no fetch trip.
      bool foodCollected = actor.TryFarmWork();
      ok(foodCollected && actor.Chore == "FarmPlant" && actor._farmMarker == food,
        "Seed harvest feeds the consumption farm. Chore=" + actor.Chore
        + "; status=" + actor.WorkStatus);
      move(actor.ChorePoint.Value);
      ok(actor.PlantFarmInput(), "Food planting consumes a carried seed.");
      Plant foodPlant = SceneIndex.Get<Plant>()
        .First(p => p && FamilyFarming.At(p.transform.position) == food);
      foodPlant.UpdateHealth(20);
      var foodPickable = foodPlant.Grow().GetComponent<Pickable>();
      SceneIndex.Clear();
      ok(foodPickable.m_itemPrefab.name == "Carrot" && foodPickable.m_amount == 1,
        "Food farm grows native edible carrots.");
      move(foodPickable.transform.position);
      ok(FamilyWork.Harvest(actor, foodPickable), "Farmer harvests food carrots.");
      yield return new WaitForSeconds(5);
      SceneIndex.Forget<ItemDrop>();
      foreach (var drop in SceneIndex.Get<ItemDrop>()
        .Where(d => d && d.m_itemData.m_dropPrefab.name == "Carrot"
          && Vector3.Distance(d.transform.position, actor.transform.position) < 20))
        FamilyWork.Gather(actor, drop);
      var food1 = inventory.GetAllItems().First(i => i.m_dropPrefab.name == "Carrot");
      // A surplus of 0 means that one carrot in the pack is kept back for replanting.
      ok(FamilyFarming.EdibleSurplus(person, inventory, food1) == 0,
        "The last harvested carrot is reserved for seed multiplication.");
      move(chest.transform.position + Vector3.back);
      ok(FamilyWork.Stock(actor, chest) > 0,
        "Harvest is delivered into actual household storage.");
      // The chain runs fetch planning, taking from the chest, and planting planning, in that
      // order.
      ok(actor.TryFarmWork() && actor.FetchFarmInput(chest) && actor.TryFarmWork(),
        "Delivered carrot is fetched back for the next seed cycle.");
      move(actor.ChorePoint.Value);
      ok(actor.PlantFarmInput(), "Seed farm replants after the food harvest.");

      inventory.RemoveAll();
      chest.GetInventory().RemoveAll();
      // Ten carrots against a reserve of 8 seed spots leaves 10 − 8 = 2 edible.
      var food2 = give(chest.GetInventory(), "Carrot", 10);
      ok(FamilyFarming.EdibleSurplus(person, chest.GetInventory(), food2) == 2,
        "Seed farm reserves eight roots and leaves surplus food available.");
      // Each meal takes one carrot: two meals succeed, the third is refused, and the stack stops
      // at 8.
      ok(FamilyHome.Eat(actor, chest) && FamilyHome.Eat(actor, chest)
        && !FamilyHome.Eat(actor, chest) && food2.m_stack == 8,
        "NPC meals consume surplus but preserve the next planting cycle.");
      // Sets crop 2 (Onion) and pauses the food marker; the reload pass checks both values.
      food.Data.Set("farm.crop", 2); food.Data.Set("farm.enabled", false);
      // Saves the pack, the plugin state, the profile and the world, then waits 3 s before
      // quitting.
      actor.SavePack(); plugin.Persist(); Game.instance.SavePlayerProfile(true);
      ZNet.instance.Save(true, false);
      yield return new WaitForSeconds(3);
      File.AppendAllText(report, "FARMING_FIRST_PASSED\n");
      Application.Quit();
    }

    /// <summary>
    /// Casts 70 m downward from 30 m above p on the terrain layer, so it finds ground between 30 m
    /// above and 40 m below p and throws otherwise.
    /// </summary>
    internal static Vector3 Ground(Vector3 p) {
      if (!Physics.Raycast(p + Vector3.up * 30, Vector3.down, out var hit, 70,
        LayerMask.GetMask("terrain"))) {
        throw new Exception("Fixture terrain missing");
      }
      return hit.point;
    }
  }
}

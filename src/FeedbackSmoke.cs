/*
 * Runs an in-game diagnostic across two launches and records each passed assertion in a text
 * report beside the game executable. When reload is false, Run builds a cottage household with two
 * chests, resource stockpiles and loot drops. It drives one adult family actor through depositing,
 * looting, bed and panel checks, then saves the world and quits. When reload is true, it relies on
 * that saved state: it verifies that the chests, stockpile counts and rake prefab survived the
 * restart, then tests jumping, post-combat looting and a flint pile before quitting again. Build,
 * Place and Item spawn fixtures, teleport the actor and make item stacks.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalvaTor {
  /// <summary>Native visual and movement diagnostics.</summary>
  internal static class FeedbackSmoke {
    /// <summary>
    /// The first launch truncates this report and every later write appends to it, so the reload
    /// launch's lines follow the first launch's.
    /// </summary>
    private static string Report => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-feedback-test.txt");
    /// <summary>
    /// A failed check throws, which ends the coroutine at that step, while a passed one appends a
    /// PASS line, so the report shows progress up to the first failure. The attribute lets the
    /// compiler treat the condition as true after the call.
    /// </summary>
    private static void Check([DoesNotReturnIf(false)] bool ok, string message) {
      if (!ok) throw new Exception("Feedback: " + message);
      File.AppendAllText(Report, "PASS " + message + "\n");
    }

    /// <summary>
    /// Spawns a prefab rotated only by yaw, makes the local player the creator of any Piece, and
    /// tags its ZDO with the DynastiesSettlementFixture flag. Any WearNTear component is disabled
    /// so its own wear handling does not run on the fixture.
    /// </summary>
    private static GameObject Build(string id, Vector3 at, float yaw = 0f) {
      var gameObject = Object.Instantiate(ZNetScene.instance.GetPrefab(id), at, Quaternion.Euler(0f, yaw, 0f));
      gameObject.GetComponent<Piece>()?.SetCreator(global::Player.m_localPlayer.GetPlayerID(), default);
      gameObject.GetComponent<ZNetView>().GetZDO().Set("DynastiesSettlementFixture", true);
      var wear = gameObject.GetComponent<WearNTear>();
      if (wear is not null) wear.enabled = false;
      return gameObject;
    }

    /// <summary>
    /// Teleports the actor with no leftover input or momentum by clearing movement and running,
    /// moving both transform and rigidbody, and zeroing velocity. Physics.SyncTransforms pushes the
    /// position to the physics scene at once, so raycasts and ground checks made before the next
    /// physics step already see it.
    /// </summary>
    private static void Place(FamilyActor actor, Vector3 at) {
      actor.Body.SetMoveDir(Vector3.zero);
      actor.Body.SetRun(false);
      actor.transform.position = at;
      actor.GetComponent<Rigidbody>().position = at;
      actor.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
      Physics.SyncTransforms();
    }

    /// <summary>
    /// Builds an ItemData stack of count items through FamilyGear; it is used to fill the pack, to
    /// create drops and to look up item names.
    /// </summary>
    private static ItemDrop.ItemData Item(string id, int count) => FamilyGear.Build(new PackItem { Prefab = id, Stack = count });

    /// <summary>
    /// The reload flag selects the second-launch branch, and both branches end with
    /// Application.Quit.
    /// </summary>
    internal static IEnumerator Run(bool reload) {
      var plugin = DynastyPlugin.Instance;
      var family = plugin.Family;
      var player = global::Player.m_localPlayer;
      // God and ghost mode keep the player from being harmed or targeted while it is moved between
      // test sites.
      player.SetGodMode(true);
      player.SetGhostMode(true);
      plugin.Panel = false;
      // Every actor and its brain are disabled and ordered to stay, and their last meal and relief
      // days are set to the current world day, so no member acts on its own while the test drives
      // one of them by direct calls.
      foreach (var member in plugin.Actors.Values) {
        member.enabled = false;
        member.Brain.enabled = false;
        member.Person.Order = "Stay";
        member.Person.LastMealDay = member.Person.LastReliefDay = plugin.WorldDays;
      }
      // First throws when no member is at least 18, which ends the run. The chosen actor stays
      // disabled from the loop above, so all of its behaviour below comes from explicit calls.
      var actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
      actor.Person.Works = true;
      actor.Person.Order = "Home";
      actor.Pack.GetInventory().RemoveAll();
      var pack = actor.Pack.GetInventory();
      if (reload) {
        // Dropping these caches makes chest and stockpile lookups resolve from persisted data.
        Settlement.Forget();
        FamilyStockpile.Forget();
        Check(family.Longhouse.Storage.Count() == 2 && Settlement.Chests(family.Longhouse).Length == 2, "Both selected chests resolve after process restart.");
        // The first launch wrote the 1000 count into each pile's data, so this passes only if that
        // value was saved with the world.
        Check(MeadowsPieces.Resources.All(r => FamilyStockpile.All().Any(p => FamilyStockpile.Resource(p) == r && FamilyStockpile.Count(p) == 1000)), "All five 1000-item stockpiles retain contents after restart.");
        Check((bool)ObjectDB.instance.GetItemPrefab("Cultivator"), "Wooden rake registers after restart.");
        // Four floor pieces are laid at forward offsets of -2, 0, 2 and 4 m from a point 12 m
        // along z from the longhouse position.
        var runCenter = Settlement.Position(family.Longhouse);
        var runAt = runCenter + new Vector3(0f, 0f, 12f);
        for (var step = -2; step <= 4; step += 2) Build("wood_floor", runAt + Vector3.forward * step);
        // The cube is on the piece layer, 2 m wide, 0.2 m deep and 0.5 m tall, with its centre
        // 0.25 m up. It therefore spans floor level to 0.5 m high, and 0.7 to 0.9 m ahead of the
        // start point.
        var obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
        obstacle.name = "Disposable hop test";
        obstacle.layer = LayerMask.NameToLayer("piece");
        obstacle.transform.position = runAt + new Vector3(0f, .25f, .8f);
        obstacle.transform.localScale = new Vector3(2f, .5f, .2f);
        player.transform.position = runAt + Vector3.left * 4f;
        // Starting 0.1 m above the floor and waiting a second lets the body settle before the
        // ground check.
        Place(actor, runAt + Vector3.up * .1f);
        yield return new WaitForSeconds(1f);
        Check(actor.Body.IsOnGround(), "Jump test companion stands on the native floor.");
        var beforeHop = actor.transform.position.y;
        // The destination lies 3 m ahead, past the cube, and the brain's HopIssue text is appended
        // so a failure records why the hop was refused.
        Check(actor.Brain.TryHop(runAt + Vector3.forward * 3f), "Clear low obstacle triggers a native jump: " + actor.Brain.HopIssue);
        yield return new WaitForSeconds(.15f);
        // 0.15 s after the jump, the body must be more than 0.1 m higher than it was before.
        Check(actor.transform.position.y > beforeHop + .1f, "Native jump actually lifts the companion.");
        Check(!actor.Brain.TryHop(runAt + Vector3.forward * 3f), "Airborne companion cannot jump repeatedly.");
        // MoveTo is private, so it is invoked by reflection once per frame for 1.5 s with that
        // frame's delta time and the same destination, in place of the disabled brain's own
        // update.
        var move = AccessTools.Method(typeof(FamilyAI), "MoveTo");
        var obstacleRunUntil = Time.time + 1.5f;
        while (Time.time < obstacleRunUntil) {
          move.Invoke(actor.Brain, new object[] { Time.deltaTime, runAt + Vector3.forward * 3f, 1f, false });
          yield return null;
        }
        // Ending more than 1 m ahead means the actor got past the cube's far face at 0.9 m.
        Check(actor.transform.position.z > runAt.z + 1f, "Companion clears the low obstacle while moving to its destination.");
        yield return new WaitForSeconds(1f);
        Place(actor, runAt + Vector3.up * .1f);
        actor.Body.SetMoveDir(Vector3.zero);
        // Moved and resized, the cube now spans 0 to 2 m high at the same distance, and
        // SyncTransforms applies this before the settle wait and the hop check.
        obstacle.transform.position = runAt + new Vector3(0f, 1f, .8f);
        obstacle.transform.localScale = new Vector3(2f, 2f, .2f);
        Physics.SyncTransforms();
        yield return new WaitForSeconds(.6f);
        Check(!actor.Brain.TryHop(runAt + Vector3.forward * 3f), "Tall wall blocks unsafe jumping.");
        Object.Destroy(obstacle);
        // The post-combat loot test needs a Follow order and a boar 2 m ahead, with the boar's AI
        // disabled and set as the brain's prey.
        actor.Person.Order = "Follow";
        Place(actor, runAt);
        player.transform.position = runAt + Vector3.left * 3f;
        var creature = Build("Boar", runAt + Vector3.forward * 2f);
        var victim = creature.GetComponent<Character>();
        victim.GetComponent<BaseAI>().enabled = false;
        actor.Brain.Prey = victim;
        yield return new WaitForSeconds(.5f);
        // Killing the boar through SetHealth and OnDeath must leave the private _lootUntil time,
        // read by reflection, in the future and must clear Prey.
        victim.SetHealth(0f);
        victim.OnDeath();
        Check((float)AccessTools.Field(typeof(FamilyAI), "_lootUntil").GetValue(actor.Brain) > Time.time && !actor.Brain.Prey, "Creature death preserves the loot location before its object disappears.");
        var collected = false;
        // Polls every 0.5 s for up to 15 s and stops at the first successful call to
        // TryLootAfterCombat, a private method invoked by reflection.
        var waitUntil = Time.time + 15f;
        while (Time.time < waitUntil && !collected) {
          yield return new WaitForSeconds(.5f);
          // Drops appear only once the corpse releases them, so refresh the
          // cached scene drops on every pass.
          SceneIndex.Forget<ItemDrop>();
          // Looting must still work at night.
          AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, true);
          collected = (bool)AccessTools.Method(typeof(FamilyAI), "TryLootAfterCombat").Invoke(actor.Brain, new object[] { .1f });
        }
        Check(collected, "Follower seeks native creature drops after the corpse releases them, including at night.");
        actor.Person.Order = "Home";
        // A flint pile 3 m to the side is designated with the player standing on it, and the
        // caches are dropped afterwards so Destination can see it.
        var stockpile = Build("flint_pile", runAt + Vector3.right * 3f);
        var pile = stockpile.GetComponent<Piece>();
        player.transform.position = pile.transform.position;
        FamilyStockpile.Designate(pile);
        FamilyStockpile.Forget();
        Place(actor, pile.transform.position + Vector3.back);
        pack.RemoveAll();
        pack.AddItem(Item("Flint", 12));
        var destination = FamilyStockpile.Destination(actor);
        // The chosen destination must be the flint pile, and it must take all 12 carried flint.
        Check(destination && Utils.GetPrefabName(destination.gameObject) == "flint_pile" && FamilyStockpile.Deposit(actor, destination) == 12, "Native flint pile accepts companion deliveries.");
        // A new chest 2 m behind the longhouse centre was never selected, so ChestAllowed must
        // refuse it.
        Check(!Settlement.ChestAllowed(Build("piece_chest_wood", runCenter + Vector3.back * 2f).GetComponent<Container>(), runCenter), "Designated households leave unselected chests alone.");
        var panel = plugin.GetComponent<FamilyPanel>();
        // The Homes page is shown for 0.6 s before CapturePanel writes a 1280 by 800 image.
        panel.OpenQuick();
        panel.SwitchPage("Homes");
        plugin.Panel = true;
        yield return new WaitForSeconds(.6f);
        SettlementSmoke.CapturePanel(plugin, "dynasties-feedback-homes.png", "Homes", 1280, 800);
        plugin.Panel = false;
        // This marker is reached only if every check above passed, because any failure throws
        // first.
        File.AppendAllText(Report, "FEEDBACK_RELOAD_PASSED\n");
        Application.Quit();
        yield break;
      }
      File.WriteAllText(Report, "Player feedback integration.\n");

      // Start from an ordinary first household. One complete real cottage may be
      // designated afterwards to verify selected chests and their native UI.
      family.Homes.Clear();
      // Each person loses household, bed key and bed flag, so no earlier assignment carries into
      // the new home.
      foreach (var person in family.People) {
        person.HouseholdId = "";
        person.BedKey = "";
        person.HasBed = false;
      }

      // The site is 12 m along x and 5 m above the player, and the family home coordinates are set
      // to it before the cottage parts are spawned at their offsets.
      var center = player.transform.position + new Vector3(12f, 5f, 0f);
      family.HomeX = center.x;
      family.HomeY = center.y;
      family.HomeZ = center.z;
      var parts = Cottage.Parts.Select(p => Build(p.Prefab, center + p.At, p.Yaw)).ToArray();
      // First throws if the cottage has no bed or no container. The extra chest sits 2.2 m and 1.5
      // m off centre, turned 270 degrees.
      var bed = parts.Select(p => p.GetComponent<Bed>()).First(b => b);
      var chest = parts.Select(p => p.GetComponent<Container>()).First(c => c);
      var secondChest = Build("piece_chest_wood", center + new Vector3(2.2f, .12f, 1.5f), 270f).GetComponent<Container>();
      var home = new HouseholdSite {
        Name = "Feedback longhouse", Longhouse = true,
        X = center.x, Y = center.y, Z = center.z,
        Chests = { Settlement.Fixture(chest), Settlement.Fixture(secondChest) }
      };
      home.Beds.AddRange(parts.Select(p => p.GetComponent<Bed>()).Where(b => b).Select(Settlement.Fixture));

      player.transform.position = center;
      Place(actor, center + new Vector3(-.8f, .25f, .7f));
      // Two seconds pass before the caches are dropped, so Status evaluates the spawned pieces. An
      // empty status is the passing case, and any other text is appended to the message.
      yield return new WaitForSeconds(2f);
      Settlement.Forget(); PlayerHomeStorage.Invalidate();
      Check(Settlement.Status(home) == "", "Native cottage accepts two selected roofed chests: " + Settlement.Status(home));
      // The following checks read the chests and the actor's reserved bed back after designation.
      Settlement.Designate(home);
      Check(Settlement.Chests(home).Length == 2 && home.Storage.Count() == 2, "Both chests belong to the designated longhouse.");
      var ownBed = Settlement.BedFor(actor.Person);
      Check(ownBed && ownBed.GetHoverText().Contains(actor.Person.Name), "Bed hover identifies its reserved companion.");

      // Native Meadows resource piles: each resource routes to its matching
      // pile, which takes the whole carried batch and holds 1000 items.
      var scene = ZNetScene.instance;
      // Logs, as NATIVE lines, the name of every scene prefab whose name contains stack or pile.
      foreach (var prefab in scene.m_prefabs.Where(p => p && (p.name.Contains("stack") || p.name.Contains("pile")))) File.AppendAllText(Report, "NATIVE " + prefab.name + "\n");
      var offset = 0;
      foreach (var resource in MeadowsPieces.Resources) {
        var at = center + new Vector3(-8f + offset * 4f, 0f, -8f);
        offset++;
        var resourcePile = Build(MeadowsPieces.Pile(resource), at);
        var piece = resourcePile.GetComponent<Piece>();
        player.transform.position = at + Vector3.back;
        FamilyStockpile.Designate(piece);
        FamilyStockpile.Forget();
        // Each pile's build icon must be the same icon object as its resource item's.
        Check(piece.m_icon == scene.GetPrefab(resource).GetComponent<ItemDrop>().m_itemData.GetIcon(), $"{resource} has its own crafting icon.");
        Place(actor, at + Vector3.back);
        pack.RemoveAll();
        pack.AddItem(Item(resource, 30));
        Check(FamilyStockpile.Destination(actor) == piece, $"{resource} routes to its matching stockpile.");
        // All 30 items must move, which leaves the pile at 30 and the pack empty, so the Stock
        // call on the cottage chest after it must find nothing.
        Check(FamilyStockpile.Deposit(actor, piece) == 30 && FamilyStockpile.Count(piece) == 30 && pack.NrOfItems() == 0, $"{resource} deposits the entire carried batch.");
        Check(FamilyWork.Stock(actor, chest) == 0, $"{resource} was not delivered into a chest.");
        // Writing 1000 as the count must leave zero room, and the reload launch reads this value
        // back after the world save.
        FamilyStockpile.Data(piece).Set("dynasties.stockpile.count", 1000);
        Check(FamilyStockpile.Room(piece) == 0, $"{resource} capacity is 1000.");
      }

      // Creature drops, raw meat and player-disabled pickup while following.
      var lootAt = center + new Vector3(0f, 0f, -8f);
      Place(actor, lootAt);
      player.transform.position = lootAt + Vector3.back * 4f;
      actor.Person.Order = "Follow";
      // Three stacks of three are dropped 0.2 m above the spot, along with two stone that have
      // auto-pickup turned off, and a floor is placed beneath them.
      var drops = new[] { "LeatherScraps", "TrophyBoar", "RawMeat" }.Select(id => ItemDrop.DropItem(Item(id, 3), 3, lootAt + Vector3.up * .2f, Quaternion.identity)).ToArray();
      var ignored = ItemDrop.DropItem(Item("Stone", 2), 2, lootAt + Vector3.up * .2f, Quaternion.identity);
      ignored.m_autoPickup = false;
      Build("wood_floor", lootAt - Vector3.up * .1f);
      yield return new WaitForSeconds(.65f);
      // After 0.65 s for landing, the drop cache is cleared. AutoLootNearby then runs up to 50
      // times at 0.02 s, about one second, passing true only on the first tick, and stops once
      // every looted drop object has been destroyed.
      SceneIndex.Forget<ItemDrop>();
      for (var tick = 0; tick < 50 && drops.Any(d => d); tick++) {
        actor.AutoLootNearby(tick == 0, .02f);
        yield return new WaitForSeconds(.02f);
      }
      Check(new[] { "LeatherScraps", "TrophyBoar", "RawMeat" }.All(id => pack.CountItems(Item(id, 1).m_shared.m_name) == 3), "Autoloot collects multiple stacks including raw meat, hides and trophies while following.");
      // The stone drop must still exist with its stack of 2.
      Check(ignored && ignored.m_itemData.m_stack == 2, "Autoloot respects player-disabled pickup.");

      // Deliver the collected loot to household storage.
      actor.Person.Order = "Home";
      Place(actor, secondChest.transform.position + Vector3.left);
      // The nine looted items, three of each kind, must end up spread across the two household
      // chests in any split.
      Check(FamilyWork.Stock(actor, chest) + FamilyWork.Stock(actor, secondChest) == 9, "Creature loot is delivered to household storage.");

      // A complete stack is collected in one successful pickup when free pack
      // capacity permits.
      pack.RemoveAll();
      actor.Person.Order = "Follow";
      // One 50-wood drop must be gathered whole, leaving 50 wood in the pack.
      var fullStack = ItemDrop.DropItem(Item("Wood", 50), 50, lootAt, Quaternion.identity);
      Check(FamilyWork.Gather(actor, fullStack) && pack.CountItems(Item("Wood", 1).m_shared.m_name) == 50, "A full 50-item stack is collected when capacity permits.");
      actor.Person.Order = "Home";
      pack.RemoveAll();

      // Native recipe and Cultivator rules, then a fueled fire for the reserved bed.
      var rake = ObjectDB.instance.GetItemPrefab("Cultivator");
      // Single throws unless exactly one recipe produces the rake. The check then requires a
      // workbench station and only wood and resin as requirements.
      var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject == rake);
      Check(recipe.m_craftingStation && recipe.m_craftingStation.name == "piece_workbench" && recipe.m_resources.All(r => r.m_resItem.name is "Wood" or "Resin"), "Wooden rake crafts at a level-one workbench using wood and resin.");
      Check(rake.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces == scene.GetPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces, "Rake uses native cultivation and planting rules.");
      var fireplace = parts.Select(p => p.GetComponent<Fireplace>()).Single(f => f);
      // Ten fuel is written into the fireplace data, and the private UpdateFireplace is invoked by
      // reflection so it applies that fuel now. Two seconds later the reserved bed must pass
      // CanSleep.
      fireplace.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 10f);
      AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fireplace, null);
      yield return new WaitForSeconds(2f);
      Check(FamilyHome.CanSleep(NativeFixture.Require(ownBed, "reserved warm bed")), "Reserved bed has native shelter and heat.");

      // The actor starts 1.1 m behind the bed, and the private SetChore is invoked by reflection
      // to make the bed its chore before SleepInBed.
      var approach = ownBed.transform.position + Vector3.back * 1.1f;
      Place(actor, approach);
      AccessTools.Method(typeof(FamilyActor), "SetChore").Invoke(actor, new object[] { "Bed", ownBed });
      actor.SleepInBed();
      // Sleeping must attach the body in bed within 0.02 m of the bed's spawn point, and waking
      // must return it to within 0.02 m of the approach point.
      Check(actor.Sleeping && actor.Body.IsAttached() && actor.Body.InBed() && Vector3.Distance(actor.transform.position, ownBed.m_spawnPoint.position) < .02f, "Companion lies at the native bed attachment point.");
      actor.WakeFromBed();
      Check(!actor.Sleeping && !actor.Body.IsAttached() && Vector3.Distance(actor.transform.position, approach) < .02f, "Waking restores the accessible approach position and releases attachment.");

      var home2 = plugin.GetComponent<FamilyPanel>();
      home2.OpenQuick();
      home2.SwitchPage("Homes");
      plugin.Panel = true;
      yield return new WaitForSeconds(1f);
      SettlementSmoke.CapturePanel(plugin, "dynasties-feedback-homes.png", "Homes", 1280, 800);
      plugin.Panel = false;

      // The actor is left staying at the centre before the plugin state, player profile and world
      // are saved, and the three-second wait gives the saves time before the marker and quit.
      actor.Person.Order = "Stay";
      player.transform.position = center;
      Place(actor, center);
      plugin.Persist();
      Game.instance.SavePlayerProfile(true);
      ZNet.instance.Save(true, false, false);
      yield return new WaitForSeconds(3f);
      File.AppendAllText(Report, "FEEDBACK_FIRST_PASSED\n");
      Application.Quit();
    }
  }
}

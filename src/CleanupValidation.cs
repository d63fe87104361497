/*
 * Runs a scripted in-game validation, but only when RemovedContentMigration.IsolatedTest is set,
 * and writes a PASS line for each check to a report file in the game root. Run waits for the
 * startup scene, loads a copied profile and world, hosts it locally, waits for the player to
 * spawn, then uses command-line flags to pick a branch. The branch either hands off to another
 * validation routine, runs a reload pass, or runs the default copy pass. The copy pass saves a
 * fixture chest with the ZDO keys "cleanup.fixture", "cleanup.expectedWood" and
 * "cottage.progress", and the reload pass reads them back, so a copy run must come first on the
 * same world. Start steps Run itself so that any exception becomes a FAILED line and the
 * application quits.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Splatform;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalvaTor;

public sealed class CleanupValidation : MonoBehaviour {
  /// <summary>
  /// The path is rebuilt on every access, and the report is shared by Require, Start and the marker
  /// lines.
  /// </summary>
  string Report => Path.Combine(Paths.GameRootPath, "cleanup-validation.txt");
  /// <summary>
  /// A true condition appends a PASS line; a false one throws, and Start turns that into a FAILED
  /// line and a quit. DoesNotReturnIf(false) lets null-state analysis treat the condition as true
  /// after the call. Unity objects passed here convert to bool through Unity's operator, which is
  /// also false for destroyed objects.
  /// </summary>
  void Require([DoesNotReturnIf(false)] bool condition, string message) {
    if (condition) File.AppendAllText(Report, "PASS " + message + "\n");
    else throw new Exception(message);
  }

  IEnumerator Start() {
    if (!RemovedContentMigration.IsolatedTest) yield break;
    // WriteAllText truncates the report, so each run starts with an empty file.
    File.WriteAllText(Report, "Isolated cleanup validation started.\n");
    // Nested enumerators are pushed and stepped here rather than handed to Unity, so their throws
    // also reach the catch below.
    var steps = new Stack<IEnumerator>();
    steps.Push(Run());
    while (steps.Count > 0) {
      // C# forbids yield return inside a try that has a catch, so MoveNext and Current are read
      // inside the try and the value is yielded after it.
      bool more;
      object current = null;
      try {
        more = steps.Peek().MoveNext();
        if (more) current = steps.Peek().Current;
      } catch (Exception error) {
        File.AppendAllText(Report, "FAILED " + error + "\n");
        Debug.LogError(error);
        // Quit may not stop the frame at once, so the yield break also stops any further stepping.
        Application.Quit();
        yield break;
      }
      // When the top enumerator finishes it is popped and its parent resumes. A yielded
      // IEnumerator, such as a validation Run, is pushed and completes before its parent
      // continues. Any other value, such as WaitForSeconds or null, goes to Unity unchanged.
      if (!more) steps.Pop();
      else if (current is IEnumerator nested) steps.Push(nested);
      else yield return current;
    }
  }

  IEnumerator Run() {
    // After a fixed 12-second wait, the loop polls each frame for up to 90 seconds of real time,
    // which ignores timeScale.
    yield return new WaitForSeconds(12f);
    var startup = FindFirstObjectByType<FejdStartup>();
    float timeout = Time.realtimeSinceStartup + 90f;
    while (!startup && Time.realtimeSinceStartup < timeout) { yield return null; startup = FindFirstObjectByType<FejdStartup>(); }
    Require(startup, "Native startup loaded.");
    var profile = new PlayerProfile("prisario", FileHelpers.FileSource.Legacy);
    Require(profile.Load(), "Copied player profile loads.");
    bool soulExtra = Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-soul-extra");
    // The destination world is used only when both soul flags are given; otherwise the world is
    // "dynasties".
    string worldName = soulExtra && Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-soul-destination") ? "dynasties-soul-destination" : "dynasties";
    // A missing destination world gets freshly saved metadata, and the cache is invalidated so the
    // lookup below can find the new save.
    if (soulExtra && worldName != "dynasties" && !SaveSystem.TryGetSaveByName(worldName, SaveDataType.World, out _)) {
      new World(worldName, "dynasties-soul-validation") { m_fileSource = FileHelpers.FileSource.Legacy }.SaveWorldFWLData(DateTime.Now);
      SaveSystem.InvalidateCache(SaveDataType.World);
    }
    Require(SaveSystem.TryGetSaveByName(worldName, SaveDataType.World, out var save), "Copied world is discoverable.");
    var world = World.LoadWorld(save);
    Require(world.m_dataError == World.SaveDataError.None, "Copied world metadata loads.");
    Game.SetProfile("prisario", FileHelpers.FileSource.Legacy);
    // Hosts the loaded world as a local server, then calls the private LoadMainScene on the
    // startup object through reflection.
    ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
    ZNet.SetServer(true, false, false, world.m_name, "", world);
    ZNet.ResetServerHost();
    AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(startup, null);
    timeout = Time.realtimeSinceStartup + 180f;
    while (!Player.m_localPlayer && Time.realtimeSinceStartup < timeout) yield return null;
    Require(Player.m_localPlayer, "Player spawned in copied world.");
    var player = NativeFixture.Require(Player.m_localPlayer, "copied player after spawn timeout");
    player.SetGodMode(true);
    var plugin = DynastyPlugin.Instance;
    // Ten passes, one second apart, disable every live actor and its Brain, so actors added to
    // plugin.Actors after the first pass are disabled as well.
    for (int i = 0; i < 10; i++) {
      foreach (var actor in plugin.Actors.Values) if (actor) { actor.enabled = false; actor.Brain.enabled = false; }
      yield return new WaitForSeconds(1f);
    }
    // The first matching flag wins. The chosen routine is yielded so that Start runs it nested,
    // and the yield break that follows skips every cleanup check. The base-storage flag ends the
    // run with no checks.
    if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-notice-board-display")) {
      yield return ExtendedWorkValidation.Run();
      yield break;
    }
    if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-daily-life-acceptance")) {
      yield return ExtendedWorkValidation.Run();
      yield break;
    }
    if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-stuck-recovery")) {
      yield return StuckRecoveryValidation.Run();
      yield break;
    }
    if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-base-storage")) {
      yield break;
    }
    if (soulExtra) {
      yield return SoulIdolExtraValidation.Run();
      yield break;
    }
    var family = NativeFixture.Require(plugin.Family, "copied family and followers");
    Require(family.People.Any(p => p.Id == family.ActiveId), "Copied family and followers loaded.");
    if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-soul-test")) {
      yield return SoulIdolValidation.Run();
      yield break;
    }
    // Both ID lists are sorted before comparison, so order does not matter, but a duplicated ID
    // must appear the same number of times on each side.
    var expectedFamily = FamilyJson.Read(File.ReadAllText(Path.Combine(Paths.GameRootPath, "cleanup-family-before.json")));
    Require(expectedFamily.People.Select(p => p.Id).OrderBy(x => x).SequenceEqual(family.People.Select(p => p.Id).OrderBy(x => x)), "All family member identities preserved.");
    Require(expectedFamily.Generation == family.Generation && expectedFamily.ActiveId == family.ActiveId, "Active heir and generation preserved.");
    File.AppendAllText(Report, $"Family members: {expectedFamily.People.Count}; live actors: {plugin.Actors.Count}\n");
    var altar = ZNetScene.instance.GetPrefab("Dynasties_SummonAltar");
    Require(altar && altar.GetComponentsInChildren<GuidePoint>(true).Length == 0 && !altar.GetComponent<PrivateArea>(), "Altar has no ward controller or raven guide.");
    Require(ZNetScene.instance.GetPrefab("guard_stone").GetComponentsInChildren<GuidePoint>(true).Length != 0, "Vanilla ward retains its raven guide.");
    var hammerPieces = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    Require(!hammerPieces.m_pieces.Any(p => p && (p.name == "Dynasties_RoughStool" || p.name.StartsWith("Dynasties_EmptyPile_") || p.name == "Dynasties_CottagePlot" || p.name == "Dynasties_SettlerHomePlot")), "Removed special pieces absent from build recipes.");
    Require(!ObjectDB.instance.m_recipes.Any(recipe => recipe.m_item && recipe.m_item.name == "Dynasties_WoodenRake"), "Removed rake has no recipe.");
    // The old item names must resolve through ObjectDB to prefabs named as their native
    // replacements.
    Require(ObjectDB.instance.GetItemPrefab("Dynasties_WoodenRake").name == "Cultivator" && ObjectDB.instance.GetItemPrefab("DynastiesManure").name == "Guck" && ObjectDB.instance.GetItemPrefab("DynastiesFertiliser").name == "Coal", "Old item IDs resolve to native replacements in copy.");
    Require(!ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>().m_conversion.Any(c => c.m_from && c.m_from.name == "DynastiesManure"), "Fermenter has no manure recipe.");
    // Reload pass: checks the state that the copy pass below saved into the world.
    if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-dynasties-cleanup-reload")) {
      // Finds the chest whose ZDO carries the "cleanup.fixture" flag; Progress 7 matches the value
      // the copy pass wrote to "cottage.progress".
      var found = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && p.Data != null && p.Data.GetBool("cleanup.fixture", false));
      Require(found && found.FourBeds && found.Progress == 7, "Native construction designation and progress survive reload.");
      var npc = NativeFixture.Require(found, "reloaded construction plot");
      var data = NativeFixture.Require(npc.Data, "reloaded construction data");
      var cargo = npc.GetComponent<Container>();
      int wood = data.GetInt("cleanup.expectedWood", -1);
      // Wood in the chest plus the pending stockpile count must equal the total recorded at save
      // time. If the key is missing, -1 is used, which fails the check whenever the totals are
      // non-negative.
      Require(cargo.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").Sum(i => i.m_stack) + data.GetInt("dynasties.stockpile.count", 0) == wood, "Converted native cargo quantity survives reload.");
      Require(data.GetPrefab() == StringExtensionMethods.GetStableHashCode("piece_chest_wood"), "Saved construction object uses native prefab.");
      // First throws if no actor qualifies, and Start reports that as FAILED.
      var worker = plugin.Actors.Values.First(a => a && !a.Person.BuildingHome && VillageRequestRuntime.Active(a) == null);
      var target = Settlement.HomeFor(worker.Person);
      var testChest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), target + Vector3.right * 2f, Quaternion.identity);
      testChest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new PlatformUserID());
      yield return new WaitForSeconds(1f);
      var target2 = testChest.GetComponent<Container>();
      var home = family.HomeOf(worker.Person) ?? family.Longhouse;
      // The test chest joins the worker's household only for this check and is removed again after
      // delivery.
      if (home != null) home.Chests.Add(Settlement.Fixture(target2));
      worker.transform.position = testChest.transform.position;
      worker.GetComponent<Rigidbody>().position = worker.transform.position;
      // These caches are cleared so the new chest and the moved worker are seen.
      SceneIndex.Forget<Container>();
      FamilyHome.Forget(); PlayerHomeStorage.Invalidate();
      var pack = NativeFixture.Require(worker.Pack, "copied worker pack");
      var inventory = pack.GetInventory();
      // Clones of the worker's own items are kept aside and restored, then saved, after the
      // delivery test.
      var carried = inventory.GetAllItems().Select(i => i.Clone()).ToArray();
      inventory.RemoveAll();
      // Each resource is given a stack of 5. With the five resources the messages name, the
      // expected total is 5 × 5 = 25.
      foreach (string resource in MeadowsPieces.Resources) {
        var item = NativeFixture.Require(FamilyGear.Build(new GearSlot { Prefab = resource }), $"cargo prefab {resource}");
        item.m_stack = 5;
        Require(inventory.AddItem(item), $"Worker can carry {resource} fixture.");
      }
      var plan = DeliveryPlan.Build(worker);
      Require(plan.Loads.Where(l => l.Actor == worker && l.Target == target2).Sum(l => l.Count) == 25, "All five bulk resources route to native household chest.");
      Require(FamilyWork.Stock(worker, target2) == 25, "Worker deposits all bulk resources into native inventory.");
      // After stocking, the pack must be empty and the chest must hold exactly the 25 units.
      Require(inventory.NrOfItems() == 0 && target2.GetInventory().GetAllItems().Sum(i => i.m_stack) == 25, "NPC delivery preserves quantities between pack and chest.");
      foreach (var item in carried) inventory.AddItem(item);
      worker.SavePack();
      if (home != null) home.Chests.RemoveAll(c => c.Key == Settlement.Key(target2));
      // Every native container piece prefab is tested, leaving out Dynasties-named ones and any
      // that sit under a Ship or a Vagon.
      var originals = ZNetScene.instance.m_prefabs.Where(prefab => prefab && prefab.GetComponent<Container>() && prefab.GetComponent<Piece>() && !prefab.name.StartsWith("Dynasties") && !prefab.GetComponentInParent<Ship>() && !prefab.GetComponentInParent<Vagon>()).ToArray();
      for (int i = 0; i < originals.Length; i++) {
        var copy = UnityEngine.Object.Instantiate(originals[i], target + Vector3.right * 8f, Quaternion.identity);
        copy.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new PlatformUserID());
        // One frame passes so the copy initialises, and the caches are cleared before it is
        // checked as a household chest.
        yield return null;
        SceneIndex.Forget<Container>(); PlayerHomeStorage.Invalidate();
        var copied = copy.GetComponent<Container>();
        Require(FamilyHome.IsHouseholdChest(copied, false), "Native container supported: " + originals[i].name);
      }
      // The retired type must no longer exist in the plugin assembly.
      Require(typeof(DynastyPlugin).Assembly.GetType("ZalvaTor.FamilyPrivy") == null, "Retired hygiene component absent.");
      File.AppendAllText(Report, "CLEANUP_RELOAD_PASSED\n");
      Application.Quit();
      yield break;
    }
    // Copy pass: builds a chest fixture next to the player.
    var chestPosition = player.transform.position + Vector3.right * 4f;
    var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), chestPosition, Quaternion.identity);
    chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new PlatformUserID());
    yield return new WaitForSeconds(1f);
    var chestComponent = chest.GetComponent<Container>();
    var chestData = chest.GetComponent<ZNetView>().GetZDO();
    // Counts wood in the chest plus stockpile units still pending in the ZDO, so the total stays
    // the same however Recover splits the two.
    int WoodTotal() => chestComponent.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").Sum(i => i.m_stack) + chestData.GetInt("dynasties.stockpile.count", 0);
    // Legacy stockpile data of 1000 wood is written, and Recover converts it into native inventory
    // with any overflow left pending.
    chestData.Set("dynasties.legacy.resource", "Wood");
    chestData.Set("dynasties.stockpile.count", 1000);
    var cargo2 = chest.AddComponent<LegacyContainerCargo>();
    cargo2.Recover();
    Require(WoodTotal() == 1000, "1000 stockpile wood preserved across native capacity and pending overflow.");
    int held = chestComponent.GetInventory().GetAllItems().Sum(i => i.m_stack);
    // A second Recover must leave the total at 1000.
    cargo2.Recover();
    Require(WoodTotal() == 1000, "Repeated cargo recovery does not duplicate resources.");
    Require(chestComponent.GetInventory().GetWidth() == 5 && chestComponent.GetInventory().GetHeight() == 2, "Wood chest retains native capacity.");
    var nativeStone = NativeFixture.Require(FamilyGear.Build(new GearSlot { Prefab = "Stone" }), "native Stone item");
    Require(FamilyWork.Storable(nativeStone), "Stone can be stored in normal containers.");
    // Emptying the chest removes held units, so they are added back in the check. For example, if
    // 500 were held and 500 pending, Recover refills from the pending 500 and WoodTotal + held
    // still equals 1000.
    chestComponent.GetInventory().RemoveAll();
    cargo2.Recover();
    Require(WoodTotal() + held == 1000, "Overflow recovery after emptying the chest preserves total quantity.");
    // Pending stock is zeroed so the expected total saved below counts only inventory.
    chestData.Set("dynasties.stockpile.count", 0);
    var person = plugin.Actors.Values.FirstOrDefault(a => a);
    Require(person, "At least one copied follower spawned.");
    var homePosition = Settlement.HomeFor(NativeFixture.Require(person, "copied follower").Person);
    // The chest moves near a follower's home, and the caches are cleared so the household check
    // sees the new position.
    chest.transform.position = homePosition + Vector3.right * 3f;
    SceneIndex.Forget<Container>();
    FamilyHome.Forget(); PlayerHomeStorage.Invalidate();
    Require(FamilyHome.IsHouseholdChest(chestComponent, false), "Native wood chest is accessible storage.");
    player.transform.position = chest.transform.position;
    // Designation as a four-bed cottage must keep the native wood-chest prefab hash.
    Cottage.Designate(chestComponent, true);
    Require(chestComponent.GetComponent<CottagePlot>().FourBeds && chestData.GetPrefab() == StringExtensionMethods.GetStableHashCode("piece_chest_wood"), "Four-bed construction uses native chest prefab.");
    const int expectedWood = 7;
    chestData.Set("cottage.progress", expectedWood);
    chestData.Set("cleanup.fixture", true);
    // The ZDO position is synced to the moved transform so the reload pass finds the chest where
    // it now stands.
    chestData.SetPosition(chest.transform.position);
    chestData.Set("cleanup.expectedWood", chestComponent.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").Sum(i => i.m_stack) + chestData.GetInt("dynasties.stockpile.count", 0));
    // Plugin state, profile and world are saved, and five seconds pass before the marker is
    // written and the application quits.
    plugin.Persist(null);
    Game.instance.SavePlayerProfile(true, false);
    ZNet.instance.Save(true, false, false);
    yield return new WaitForSeconds(5f);
    File.AppendAllText(Report, "CLEANUP_COPY_PASSED\n");
    Application.Quit();
  }
}

/*
 * Runs an in-game smoke test of the Dynasties Meadows content as a Unity coroutine, appending a
 * PASS line per check to a report file beside the game executable and throwing on the first
 * failure. The reload flag picks the phase. The first phase checks piece costs, hammer
 * registration, recipe learning, the classic and advanced build tabs, a stool seat and each
 * resource stockpile, then leaves every pile holding 37, saves, and quits. The reload phase
 * expects exactly five designated empty piles of 37 each, rechecks the restored build tabs,
 * captures the build menu and quits. The closing marker line is only written if every earlier
 * check passed.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using TMPro;
using Path = System.IO.Path;

namespace ZalvaTor;

/// <summary>Hermetic lifecycle checks for pleasantly rough provisioning and island actions.</summary>
static class MeadowsSmoke {
  /// <summary>
  /// Resolved on each access; the first phase overwrites this file and the reload phase only
  /// appends, so one file collects both phases.
  /// </summary>
  static string Report => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-meadows-test.txt");
  /// <summary>
  /// DoesNotReturnIf(false) lets nullable analysis assume the condition is true after a call. A
  /// failure throws before anything is written, so the report lists only passed checks.
  /// </summary>
  static void Check([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string message) {
    if (!ok) throw new Exception("Meadows: " + message);
    File.AppendAllText(Report, "PASS " + message + "\n");
  }

  internal static IEnumerator Run(bool reload) {
    var plugin = DynastyPlugin.Instance;
    if (reload) {
      FamilyStockpile.Forget();
      // Five piles with 37 each match what the first phase leaves behind: one placed frame per
      // MeadowsPieces resource, reset to a count of 37 before saving.
      Piece[] piles = FamilyStockpile.All().Where(p => p.GetComponent<EmptyStockpile>() && FamilyStockpile.Designated(p)).ToArray();
      Check(piles.Length == 5 && piles.All(p => FamilyStockpile.Count(p) == 37), "All five empty-frame prefabs persist with designation and 37 resources.");
      Player player = Player.m_localPlayer;
      // God and ghost mode keep the world from interfering with the player while the menu checks
      // run.
      player.SetGodMode(true);
      player.SetGhostMode(true);
      var hammer = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == "Hammer");
      player.EquipItem(hammer, true);
      // UpdateAvailablePiecesList is non-public, so reflection is used to rebuild the equipped
      // hammer's piece table the way equipping does.
      AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(player, null);
      var hammerTable = hammer.m_shared.m_buildPieces;
      // Exactly one Dynasties label is required, so a tab duplicated on restore fails this check.
      Check(hammerTable.m_categoryLabels.Count(label => label == "Dynasties") == 1 &&
        hammerTable.m_pieces.Where(DynastiesBuildTab.Own).All(go => go.GetComponent<Piece>().m_category == DynastiesBuildTab.Category),
        "Fresh-process hammer restores one Dynasties category for every custom build piece.");
      Hud.instance.m_buildUi.OpenBuildMenu();
      // m_pieceLists is a private BuildUi field; the advanced tab is found by its display name
      // rather than a fixed index.
      var advancedLists = (List<IPieceList>)AccessTools.Field(typeof(BuildUi), "m_pieceLists").GetValue(Hud.instance.m_buildUi);
      int reloadIndex = advancedLists.FindIndex(list => list.DisplayName == "Dynasties");
      Check(reloadIndex >= 0, "Advanced Dynasties tab returns after reload.");
      Hud.instance.m_buildUi.SelectPieceList(reloadIndex, false);
      // Half a second lets the selected list render before the screenshot.
      yield return new WaitForSeconds(.5f);
      var buildCanvas = NativeFixture.Require(Hud.instance.m_buildUi.GetComponentInParent<Canvas>(), "advanced build menu canvas");
      // The object cast tests for a null reference, and the Unity bool conversion rejects a
      // destroyed object.
      Check((object)buildCanvas != null && buildCanvas, "Native advanced build menu has a rendering canvas.");
      ConversationSmoke.Capture(buildCanvas.gameObject, "dynasties-build-tab.png");
      Hud.instance.m_buildUi.Close();
      File.AppendAllText(Report, "BUILD_TAB_RELOAD_PASSED\n");
      Application.Quit();
      yield break;
    }
    // The first phase truncates the report, which discards results from any earlier run.
    File.WriteAllText(Report, "Meadows integration started.\n");
    var scene = ZNetScene.instance;
    // Checks the stool plus one pile prefab per resource: each needs no station and exactly one
    // requirement of 4 Wood.
    foreach (string id in new[] { "Dynasties_RoughStool" }.Concat(MeadowsPieces.Resources.Select(MeadowsPieces.Pile))) {
      var cost = scene.GetPrefab(id).GetComponent<Piece>();
      Check(cost.m_craftingStation == null && cost.m_resources.Length == 1 && cost.m_resources[0].m_resItem.name == "Wood" && cost.m_resources[0].m_amount == 4, id + " costs four ordinary wood, no station.");
      Check(scene.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Contains(scene.GetPrefab(id)), id + " registered in hammer.");
    }

    Player p = Player.m_localPlayer; p.SetGodMode(true);
    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
    // PieceTable converts to bool through Unity's object test, so this picks the first item that
    // has a build table.
    p.EquipItem(p.GetInventory().GetAllItems().First(i => i.m_shared.m_buildPieces), true);
    var known = (HashSet<string>)AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(p);
    var recipes = new[] { "Dynasties_RoughStool", "Dynasties_NoticeBoard" }.Concat(MeadowsPieces.Resources.Select(MeadowsPieces.Pile)).Select(id => scene.GetPrefab(id).GetComponent<Piece>()).ToArray();
    // Removing these names from the known set forces the spawn path below to teach them again. The
    // notice board is only part of this recipe check.
    foreach (Piece recipe in recipes) known.Remove(recipe.m_name);
    p.OnSpawned(false);
    // A fresh spawn and every later equip run through this exact presentation
    // routine. This verifies the known-piece synchronization and portable
    // table adapter without component-local calls.
    AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
    var table = p.GetInventory().GetAllItems().First(i => i.m_shared.m_buildPieces).m_shared.m_buildPieces;
    foreach (Piece recipe in recipes) Check(known.Contains(recipe.m_name) && table.m_availablePieces.Contains(recipe), recipe.name + " is learned on spawn and offered by the equipped hammer.");

    Piece[] adapted = table.m_pieces.Where(DynastiesBuildTab.Own).Select(go => go.GetComponent<Piece>()).ToArray();
    // Requires at least 12 custom pieces, all moved into the Dynasties category.
    Check(adapted.Length >= 12 && adapted.All(p => p.m_category == DynastiesBuildTab.Category), "All Dynasties hammer pieces share the dedicated category, including altar, markers and cottage chest.");
    Check(table.m_categoryLabels.Count(label => label == "Dynasties") == 1, "Hammer has exactly one Dynasties tab.");
    table.SetCategory(DynastiesBuildTab.Category);
    table.SetSelected(Vector2Int.zero);
    // Pieces in the All category are native actions shown under every tab, so they are allowed
    // alongside Dynasties pieces.
    Check(table.GetPiecesInSelectedCategory().Count > 0 && table.GetPiecesInSelectedCategory().All(p => DynastiesBuildTab.Own(p.gameObject) || p.m_category == Piece.PieceCategory.All), "Custom category selection contains only Dynasties pieces and native universal actions.");
    // Only available pieces can be indexed and selected, so unavailable ones are skipped here.
    foreach (Piece adaptedPiece in adapted.Where(table.m_availablePieces.Contains)) {
      Check(table.GetPieceIndex(adaptedPiece, out var slot, out var category) && category == DynastiesBuildTab.Category, "Native build indexing resolves " + adaptedPiece.name);
      table.SetSelected(slot);
      Check(table.GetSelectedPrefab() == adaptedPiece.gameObject, "Native build selection works for " + adaptedPiece.name);
    }

    Hud hud = Hud.instance;
    hud.m_buildUi.OpenBuildMenu();
    // UpdateBuild is invoked directly, and one frame is yielded so the HUD tab objects update
    // before they are read.
    AccessTools.Method(typeof(Hud), "UpdateBuild").Invoke(hud, new object[] { p, true });
    yield return null;
    // HUD tab objects line up with the table's category list, so the category's position selects
    // its tab.
    int tabIndex = table.m_categories.IndexOf(DynastiesBuildTab.Category);
    Check(tabIndex >= 0 && hud.m_pieceCategoryTabs.Length > tabIndex && hud.m_pieceCategoryTabs[tabIndex].activeSelf && hud.m_pieceCategoryTabs[tabIndex].GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains("Dynasties")), "Native hammer menu renders the Dynasties tab.");
    // Keyboard tab input derives the selected category from the slot index,
    // not from the clicked button's enum value. Exercise clicking the final tab
    // directly so making a custom tab “known” can never again relabel it Base.
    table.SetCategory(Piece.PieceCategory.Misc);
    // Misc is selected first so the click must actually change the selection. The handler's
    // left-down delegate is called with the handler itself, as a real click would be.
    hud.m_pieceCategoryTabs[tabIndex].GetComponent<UIInputHandler>().m_onLeftDown(hud.m_pieceCategoryTabs[tabIndex].GetComponent<UIInputHandler>());
    Check(table.GetSelectedCategory() == DynastiesBuildTab.Category, "Mouse interaction selects the Dynasties tab.");
    // Moving forward then back must land on the custom category again.
    table.NextCategory();
    table.PrevCategory();
    Check(table.GetSelectedCategory() == DynastiesBuildTab.Category, "Category cycling returns to Dynasties.");

    // Advanced Build uses the game's BuildUi tab path, not the classic tab
    // indices above. Opening the latter checks must not replace the advanced
    // selected list; otherwise its address becomes stale and compatibility
    // zones or other out-of-range tabs can explode during build rendering.
    var buildPieceLists = (List<IPieceList>)AccessTools.Field(typeof(BuildUi), "m_pieceLists").GetValue(hud.m_buildUi);
    int advancedIndex = buildPieceLists.FindIndex(list => list.DisplayName == "Dynasties");
    Check(advancedIndex >= 0, "Advanced hammer menu has a dedicated Dynasties tab.");
    var advancedTabs = (List<Button>)AccessTools.Field(typeof(BuildUi), "m_tabButtons").GetValue(hud.m_buildUi);
    // Invoking the button's onClick follows the same path as a click, and the frame yield lets
    // BuildUi repopulate m_pieceButtons.
    advancedTabs[advancedIndex].onClick.Invoke();
    yield return null;
    var shownAdvancedButtons = (List<BuildUiPieceButton>)AccessTools.Field(typeof(BuildUi), "m_pieceButtons").GetValue(hud.m_buildUi);
    Check(shownAdvancedButtons.Count > 0 && shownAdvancedButtons.All(button => DynastiesBuildTab.Own(button.Piece.gameObject)), "Advanced Dynasties tab displays only our available pieces.");
    // Passing true includes inactive children, so the label is found even if its object is hidden.
    Check(advancedTabs[advancedIndex].GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == "Dynasties"), "Advanced tab label renders Dynasties.");
    hud.m_buildUi.Close();

    // Hermetic interior lifecycle, without exercising either table interface.
    Vector3 at = p.transform.position;
    // Spawned one unit to the right and credited to the local player with an empty platform ID.
    var stool = UnityEngine.Object.Instantiate(scene.GetPrefab("Dynasties_RoughStool"), at + Vector3.right, Quaternion.identity);
    stool.GetComponent<Piece>().SetCreator(p.GetPlayerID(), new PlatformUserID());
    yield return new WaitForSeconds(.5f);
    // The seat lookup uses a 1-unit radius around the stool.
    Check(FamilyHome.SeatNear(stool.transform.position, 1f) != null, "Rough stool recognized as a privy-compatible seat.");

    foreach (string resource in MeadowsPieces.Resources) {
      // Every pile is spawned at the same spot two units ahead, and earlier piles stay in place.
      var go = UnityEngine.Object.Instantiate(scene.GetPrefab(MeadowsPieces.Pile(resource)), at + Vector3.forward * 2, Quaternion.identity);
      var piece = go.GetComponent<Piece>(); piece.SetCreator(p.GetPlayerID(), new PlatformUserID());
      yield return new WaitForSeconds(.5f);
      var pile = go.GetComponent<EmptyStockpile>();
      Check(FamilyStockpile.Count(piece) == 0 && pile.VisiblePortions == 0 && FamilyStockpile.Resource(piece) == resource, resource + " starts empty with no cargo decoration.");
      FamilyStockpile.Forget();
      Check(FamilyStockpile.Designated(piece) && FamilyStockpile.Near(at, resource).Contains(piece), resource + " placed frame routes immediately without explicit designation.");
      // Writes 50 straight into the pile's stored data to check that visuals follow the stored
      // value, not deposits.
      FamilyStockpile.Data(piece).Set("dynasties.stockpile.count", 50);
      yield return new WaitForSeconds(.5f);
      Check(pile.VisiblePortions == 1, resource + " visible contents follow stored amount.");
      var gear = FamilyGear.Build(new GearSlot { Prefab = resource });
      int before = p.GetInventory().CountItems(gear.m_shared.m_name, -1, true);
      FamilyStockpile.Withdraw(piece);
      // Conservation: the inventory gain must equal what left the pile. For example, if 10 remain
      // after withdrawal, the inventory must rise by exactly 40.
      Check(p.GetInventory().CountItems(gear.m_shared.m_name, -1, true) - before == 50 - FamilyStockpile.Count(piece), resource + " withdrawal conserves contents.");
      // Leaves 37 in each pile, the value the reload phase expects after the save.
      FamilyStockpile.Data(piece).Set("dynasties.stockpile.count", 37);
    }
    FamilyStockpile.Forget();
    Check(FamilyStockpile.UsesPile(at, "Flint"), "Designated flint frame enables flint storage routing.");

    plugin.Persist(null);
    // Use the same lifecycle tail as ordinary fixtures here, not Player.Save's
    // exclusive primary-player write.
    Game.instance.SavePlayerProfile(true, false);
    ZNet.instance.Save(true, false, false);
    yield return new WaitForSeconds(3f);
    File.AppendAllText(Report, "MEADOWS_FIRST_PASSED\n");
    Application.Quit();
  }
}

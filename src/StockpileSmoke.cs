/*
 * Runs an in-game stockpile integration check against one follower actor, and Reload checks the
 * result after a world reload. Run empties the actor's pack and spawns designated wood piles, a
 * branch, a drop and a fire pit. It then steps through capacity, partial pickup, deposit, fuel
 * fetching, player withdrawal and dismantling, appending a PASS line after each group, while
 * Require throws on the first failure. The finally block restores the pack and destroys the
 * remaining fixtures, but one pile is left with 37 wood and a test flag for Reload to find.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class StockpileSmoke
{
	/// <summary>
	/// The report is in the process base directory; Run overwrites it at the start and Pass appends
	/// to it.
	/// </summary>
	private static string Report => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-stockpile-test.txt");
	/// <summary>
	/// Failures throw instead of writing to the report, so the report ends at the last group that
	/// passed.
	/// </summary>
	private static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException("Stockpile: " + message); }
	private static void Pass(string message) => File.AppendAllText(Report, "PASS " + message + "\n");
	internal static void Reload()
	{
		FamilyStockpile.Forget();
		// Finds the pile that Run flagged with dynasties.stockpile.test; a pile with no data
		// counts as unflagged through the null-coalescing false.
		Piece pile = FamilyStockpile.All().FirstOrDefault(p => FamilyStockpile.Data(p)?.GetBool("dynasties.stockpile.test") ?? false);
		// 37 is the count Run leaves on that pile, and the Unity bool conversion of pile fails the
		// check when no pile was found.
		Require(pile && FamilyStockpile.Designated(pile) && FamilyStockpile.Count(pile) == 37, "World stockpile designation/count lost on reload.");
		Pass("Fresh-process world save restores the designated pile and exactly 37 stored wood. DYNASTIES_STOCKPILE_RELOAD_PASSED");
	}
	/// <summary>
	/// Totals the stack sizes of all live Wood drops in the scene; Run uses this before and after
	/// dismantling to measure how much wood was released.
	/// </summary>
	internal static int LooseWood() =>
		UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
			.Where(d => d && d.m_itemData.m_dropPrefab && d.m_itemData.m_dropPrefab.name == "Wood")
			.Sum(d => d.m_itemData.m_stack);
	internal static IEnumerator Run(FamilyActor actor)
	{
		File.WriteAllText(Report, "Stockpile integration started.\n");
		var plugin = DynastyPlugin.Instance;
		var savedPosition = Settlement.HomeFor(actor.Person);
		// Copies the item references before RemoveAll so the finally block can put them back.
		var savedItems = actor.Pack.GetInventory().GetAllItems().ToArray();
		var inventory = actor.Pack.GetInventory();
		inventory.RemoveAll();
		var fixtures = new List<GameObject>();
		// Each pile is spawned, recorded in fixtures for cleanup, given the local player as
		// creator and designated, and then Forget is called before the next query.
		Piece Pile(Vector3 at)
		{
			var pileObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_stack"), at, Quaternion.identity);
			fixtures.Add(pileObject);
			var piece = pileObject.GetComponent<Piece>();
			piece.SetCreator(Player.m_localPlayer.GetPlayerID(), default);
			FamilyStockpile.Designate(piece); FamilyStockpile.Forget(); return piece;
		}
		try
		{
			actor.transform.position = savedPosition;
			ItemDrop.ItemData wood = FamilyGear.Build(new GearSlot { Prefab = "Wood" });
			// With an empty pack and no designated pile yet, the worker must have no room to
			// collect wood.
			Require(FamilyWork.CollectAmount(actor, wood, true) == 0, "Wood collected without a stockpile.");
			Piece fullPile = Pile(savedPosition + Vector3.right);
			var branch = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Branch"), savedPosition + Vector3.forward, Quaternion.identity).GetComponent<Pickable>();
			fixtures.Add(branch.gameObject);
			Require(FamilyWork.CanHarvest(actor, branch), "Natural branch not harvestable with space.");
			// A count of 1000 fills the pile: later a pile at 998 takes exactly 2 more before
			// reaching 1000. So this value leaves no space for the wood or the branch.
			FamilyStockpile.Data(fullPile).Set("dynasties.stockpile.count", 1000);
			Require(FamilyWork.CollectAmount(actor, wood, true) == 0 && !FamilyWork.CanHarvest(actor, branch), "Full pile did not stop loose and natural resource gathering. count=" + FamilyStockpile.Count(fullPile) + " collect=" + FamilyWork.CollectAmount(actor, wood, true) + " harvest=" + FamilyWork.CanHarvest(actor, branch) + " prefab=" + branch.m_itemPrefab.name + " piles=" + FamilyStockpile.Near(savedPosition, "Wood").Length);
			Piece secondPile = Pile(savedPosition + Vector3.left);
			// The new pile has no count set, and CollectAmount must now report 1.
			Require(FamilyWork.CollectAmount(actor, wood, true) == 1, "Additional pile did not resume gathering.");
			FamilyStockpile.Data(secondPile).Set("dynasties.stockpile.count", 998);
			var pickup = ItemDrop.DropItem(wood, 5, savedPosition, Quaternion.identity);
			fixtures.Add(pickup.gameObject);
			// With the second pile at 998 only 2 more fit. Gathering a drop of 5 moves 2 into the
			// pack and leaves 3 on the ground, so no item is created or lost.
			Require(FamilyWork.Gather(actor, pickup) && pickup.m_itemData.m_stack == 3 && inventory.CountItems(wood.m_shared.m_name, -1, true) == 2, "Partial pickup did not conserve items.");
			// The 2 wood being carried already claim the pile's last 2 places, so availability is
			// 0 and the actor may not take more from the drop.
			Require(FamilyStockpile.Available(actor, wood) == 0 && !FamilyWork.CanCarryMore(actor, pickup), "Incoming delivery did not reserve capacity.");
			// Depositing the 2 brings the pile to exactly 1000 and empties the pack.
			Require(FamilyStockpile.Deposit(actor, secondPile) == 2 && FamilyStockpile.Count(secondPile) == 1000 && inventory.NrOfItems() == 0, "Pile overfilled or lost cargo.");
			Pass("Full piles stop loose/natural gathering; a second pile resumes it; incoming deliveries reserve capacity and partial pickups conserve items.");
			// Fetching 1 wood for fuel takes it from the full pile into the pack, so the count
			// goes from 1000 to 999.
			Require(FamilyStockpile.FetchFuel(actor, fullPile, 1) && FamilyStockpile.Count(fullPile) == 999, "Fuel fetch failed.");
			GameObject hearthObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), savedPosition + Vector3.forward * 2f, Quaternion.identity);
			fixtures.Add(hearthObject);
			var hearth = hearthObject.GetComponent<Fireplace>();
			var hearthZdo = hearthObject.GetComponent<ZNetView>().GetZDO();
			// Empties the hearth's fuel in its ZDO so Refuel has room and a rise in fuel can be
			// seen.
			hearthZdo.Set(ZDOVars.s_fuel, 0f);
			Require(FamilyHome.Refuel(actor, hearth) && inventory.CountItems(wood.m_shared.m_name, -1, true) == 0 && hearthZdo.GetFloat(ZDOVars.s_fuel) > 0f, "Fetched wood not consumed by fire.");
			Require(FamilyWork.CollectAmount(actor, wood, true) == 1, "Fire consumption did not reopen gathering capacity.");
			Pass("Worker fetches stockpile wood into their pack and consumes it in a native fire; gathering resumes.");
			int before = Player.m_localPlayer.GetInventory().CountItems(wood.m_shared.m_name, -1, true);
			FamilyStockpile.Withdraw(fullPile);
			int withdrawn = Player.m_localPlayer.GetInventory().CountItems(wood.m_shared.m_name, -1, true) - before;
			// Withdrawal is measured as the change in the player's wood count, and the pile must
			// drop by exactly that amount from 999.
			Require(withdrawn > 0 && FamilyStockpile.Count(fullPile) == 999 - withdrawn, "Player withdrawal was not conserved.");
			Pass("Player withdrawal conserves stockpile contents.");
			// Sets 17 wood in the second pile, so dismantling must drop the recipe's wood refund
			// plus these 17, each once.
			FamilyStockpile.Data(secondPile).Set("dynasties.stockpile.count", 17);
			int looseBefore = LooseWood();
			int materials = secondPile.m_resources.Where(x => x.m_resItem && x.m_resItem.name == "Wood").Sum(x => x.m_amount);
			// Calls the private WearNTear.Destroy by reflection with a null hit and false, so the
			// pile is removed through the game's own destroy routine.
			AccessTools.Method(typeof(WearNTear), "Destroy").Invoke(secondPile.GetComponent<WearNTear>(), new object[] { null, false });
			Require(LooseWood() == looseBefore + materials + 17, "Dismantling did not release building materials plus stored cargo exactly once.");
			Pass("Dismantling drops stored cargo separately from the native building-material refund.");
			// Keep this pile with 37 wood in the world for the later clean-reload check.
			FamilyStockpile.Data(fullPile).Set("dynasties.stockpile.count", 37);
			FamilyStockpile.Data(fullPile).Set("dynasties.stockpile.test", true);
			// Taking the pile out of fixtures keeps the finally block from destroying it.
			fixtures.Remove(fullPile.gameObject);
			// Opens the panel on the Storage page and waits two frames before capturing it.
			plugin.Panel = true; plugin.GetComponent<FamilyPanel>().SwitchPage("Storage"); yield return null;
			yield return null;
			SettlementSmoke.CapturePanel(plugin, "dynasties-stockpiles.png", "Communal stockpiles", 1280, 800);
			plugin.Panel = false;
			Pass("F6 renders stockpile controls; 37 wood retained for world reload. DYNASTIES_STOCKPILE_FIRST_PASSED");
		}
		finally
		{
			// Restores the actor's original items and saves the pack whether the run passed or
			// threw.
			inventory.RemoveAll();
			foreach (var item in savedItems) inventory.AddItem(item);
			actor.SavePack();
			// The Unity null check skips fixtures that are already destroyed, such as the
			// dismantled second pile.
			foreach (var fixture in fixtures) if (fixture) ZNetScene.instance.Destroy(fixture);
			FamilyStockpile.Forget(); FamilyWork.Forget(); FamilyHome.Forget();
		}
	}
}

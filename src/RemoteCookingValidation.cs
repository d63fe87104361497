/*
 * Runs an in-game coroutine test, across two launches, of a worker tending a real oven while
 * unloaded far from the player. The first launch builds a chest, notice board and oven, fuels the
 * oven, and posts a Cook request. A loaded tender then carries the raw input into the oven, after
 * which the player moves 1800 metres away. The test polls until the job settles, checks output,
 * private meals, fuel and payment, stores the worker and request ids in player custom data, saves
 * and quits. The next launch finds those ids and checks that the results survived the restart.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Executes through the actual native oven: the prefab yields its real recipe
/// after its actual timer while the far tender remains unloaded.
/// </summary>
internal static class RemoteCookingValidation
{
	/// <summary>
	/// The report is only ever appended to, so lines from both launches and from earlier runs
	/// accumulate in one file.
	/// </summary>
	private static string Report => Path.Combine(Paths.GameRootPath, "remote-cooking-validation.txt");

	/// <summary>
	/// Writes a PASS or FAIL line, then throws on failure, which ends the coroutine at the first
	/// failed check while keeping every earlier line in the report.
	/// </summary>
	private static void Check(bool ok, string text)
	{
		File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
		if (!ok) throw new InvalidOperationException(text);
	}

	internal static IEnumerator Run()
	{
		// Outside the isolated test mode nothing here runs.
		if (!RemovedContentMigration.IsolatedTest) yield break;
		DynastyPlugin plugin = DynastyPlugin.Instance;
		FamilyState family = plugin.Family;
		Player player = Player.m_localPlayer;
		// With auto pickup at zero, the player cannot collect fuel, input or output items that
		// later checks count.
		player.SetGodMode(true);
		player.SetGhostMode(true);
		player.m_autoPickupRange = 0;
		// Existing residents and actors are frozen so only the tender created below acts on the
		// fixtures.
		foreach (Person resident in family.Residents) resident.Order = "Stay";
		foreach (FamilyActor actor in plugin.Actors.Values)
		{
			actor.enabled = false;
			actor.Brain.enabled = false;
			actor.Body.enabled = false;
			actor.GetComponent<Rigidbody>().isKinematic = true;
		}
		// Time is pinned at midday, and the non-public static night flag is cleared through
		// reflection.
		EnvMan.instance.m_debugTimeOfDay = true;
		EnvMan.instance.m_debugTime = 0.5f;
		AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

		// This key is written only at the end of a fully passing first launch, so its presence
		// selects the restart checks.
		if (player.m_customData.TryGetValue("remote.cooking.worker", out string saved))
		{
			Person worker = family.People.Single(p => p.Id == saved);
			VillageRequest finished = family.Requests.Single(q => q.Id == player.m_customData["remote.cooking.request"]);
			Check(finished.State == "Completed" && finished.Delivered == 1 && finished.Paid == 2 && finished.Settled,
				"One native oven meal and exact payment survive fresh-process restart");
			// Expects the four marked meals added before the job plus the two escrowed Coins, and
			// nothing more.
			Check(worker.Pack.Where(i => i.Prefab == finished.Item).Sum(i => i.Stack) == 4 &&
				worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 2,
				"Original private meals and actual oven earnings survive restart");
			// Recovery is run again on already settled state and must still report success.
			Check(BoardTransferRecovery.Recover(), "Oven transfer recovery is idempotent after restart");
			File.AppendAllText(Report, "REMOTE_COOKING_RESTART_PASSED\n");
			Application.Quit();
			yield break;
		}

		Vector3 home = Settlement.Position(family.Homes.First(h => h.Starter));
		player.transform.position = home + Vector3.back * 10;
		// The rigidbody position and synced transforms are updated too, so physics uses the
		// teleported position rather than the old one.
		player.GetComponent<Rigidbody>().position = player.transform.position;
		Physics.SyncTransforms();
		yield return new WaitForSeconds(25);
		plugin.RefreshActors();
		SceneIndex.Clear();
		GameObject chestObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_blackmetal"),
			AutonomousHousing.Ground(home + new Vector3(-10, 0, -12)), Quaternion.identity);
		chestObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
		Container chest = chestObject.GetComponent<Container>();
		chest.m_privacy = Container.PrivacySetting.Public;
		GameObject boardObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"),
			AutonomousHousing.Ground(chest.transform.position + Vector3.left * 3), Quaternion.identity);
		boardObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
		SettlementBoard board = boardObject.GetComponent<SettlementBoard>();
		GameObject ovenObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_oven"),
			AutonomousHousing.Ground(chest.transform.position + Vector3.right * 4), Quaternion.identity);
		ovenObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
		CookingStation oven = ovenObject.GetComponent<CookingStation>();
		Check(RemoteOvens.Supported(oven), "Actual native oven has its own finite fuel and no external-fire assumption");
		// The first conversion with both prefabs and a positive cook time is used; its input and
		// output names drive every later count.
		CookingStation.ItemConversion conversion = oven.m_conversion.First(c =>
			c.m_from && c.m_to && c.m_cookTime > 0);
		string cooked = conversion.m_to.name;
		File.AppendAllText(Report, "RECIPE " + conversion.m_from.name + " -> " + cooked + " nativeSeconds=" + conversion.m_cookTime +
			" fuelSeconds=" + oven.m_secPerFuel + "\n");
		ZDO found = oven.GetComponent<ZNetView>().GetZDO();
		// Baseline fuel, so the check after the switch use can prove fuel actually rose.
		float originalFuel = found.GetFloat(ZDOVars.s_fuel, 0);
		ItemDrop.ItemData fuel = FamilyGear.Build(new PackItem { Prefab = oven.m_fuelItem.name, Stack = 1 });
		Check(player.GetInventory().AddItem(fuel), "One real native oven fuel input exists before consumption");
		Check(oven.m_addFuelSwitch && oven.m_addFuelSwitch.UseItem(player, fuel),
			"Native oven consumes the actual fixture fuel through its normal switch");
		yield return new WaitForSeconds(2);
		Check(found.GetFloat(ZDOVars.s_fuel, 0) > originalFuel, "Native oven records the actual supplied fuel");
		// Insert returns how many items went in, so exactly one raw input must land in the chest.
		Check(NativePropertyTransfer.Insert(chest.GetInventory(), FamilyGear.Build(new PackItem { Prefab = conversion.m_from.name, Stack = 1 })) == 1,
			"One real native recipe input exists in the supply chest");

		Vector3 base0 = AutonomousHousing.Ground(boardObject.transform.position + Vector3.back * 2);
		// LastMealDay is set 100 world days ahead of the current day.
		Person tender = new() { Name = "Remote native oven tender", Age = 24, Works = true, Order = "Home",
			X = base0.x, Y = base0.y, Z = base0.z, LastMealDay = plugin.WorldDays + 100 };
		family.People.Add(tender);
		plugin.RefreshActors();
		FamilyActor loadedTender = plugin.Actors[tender.Id];
		// The tender's behaviour is disabled so the test alone drives it, through PlanRequest and
		// FinishChore.
		loadedTender.enabled = false;
		loadedTender.Brain.enabled = false;
		loadedTender.Body.enabled = false;
		loadedTender.GetComponent<Rigidbody>().isKinematic = true;
		ItemDrop.ItemData privateMeal = FamilyGear.Build(new PackItem { Prefab = cooked, Stack = 4 });
		// This marker lets the final check tell the pre-existing meals apart from any delivered
		// output.
		privateMeal.m_customData["remote.cooking.private"] = "keep";
		Check(NativePropertyTransfer.Insert(loadedTender.Pack.GetInventory(), privateMeal) == 4,
			"Four existing private cooked meals are protected from service delivery");
		// Saves the actor's inventory back into the Person, whose Pack the later checks read.
		loadedTender.SavePack();
		// These two Coins fund the reward of 2 named in the request posted below.
		Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 2 })),
			"Two real native Coins exist before contract escrow");
		player.transform.position = boardObject.transform.position + Vector3.back;
		player.GetComponent<Rigidbody>().position = player.transform.position;
		Physics.SyncTransforms();
		SceneIndex.Clear();
		VillageRequest job = VillageRequestRuntime.Post(board, chest, cooked, 1, "Coins", 2, "Cook",
			Settlement.Fixture(oven), 0, false, 1, "Meadows");
		// Acceptance is retried every 2 seconds for up to 45 seconds, and the last blocker is
		// included in the failure text.
		float loadedDeadline = Time.realtimeSinceStartup + 45;
		while (!RequestEmployment.CanAccept(loadedTender, job, out string oracleBlocker))
		{
			Check(Time.realtimeSinceStartup < loadedDeadline, "Native oven readiness can retry loaded routes: " + oracleBlocker);
			yield return new WaitForSeconds(2);
		}
		Check(RequestEmployment.Accept(loadedTender, job, out string error), "Worker accepts the physically valid funded native oven job: " + error);
		// Two passes are run: first the fetch from the chest, then the insertion into the oven.
		// Each teleports the tender to its chore point and completes the chore directly.
		for (int pass = 0; pass < 2; pass++)
		{
			Check(loadedTender.PlanRequest() && loadedTender.ChorePoint.HasValue, "Loaded worker plans actual input fetch or insertion: " + job.Blocker);
			loadedTender.transform.position = loadedTender.ChorePoint.Value;
			loadedTender.GetComponent<Rigidbody>().position = loadedTender.transform.position;
			Physics.SyncTransforms();
			loadedTender.RefreshChorePoint();
			loadedTender.FinishChore();
			yield return new WaitForSeconds(3);
		}
		Check(VillageRequestRuntime.Count(chest.GetInventory(), conversion.m_from.name) == 0 && BoardJobs.HasReservedCooking(oven) &&
			job.Delivered == 0 && job.Paid == 0,
			"Actual raw input entered a reserved native oven slot without early output or reward");
		Check(RemoteJobs.Capture(loadedTender, true) && RemoteJobs.Read(tender).OvenSurveyed,
			"Loaded evidence records exact native oven pose and routes");
		// Identifiers and chest dimensions are captured while the objects are loaded, because
		// after the move they are rebuilt only from stored data.
		string chestPath = BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO());
		int chestWidth = chest.GetInventory().GetWidth(), chestHeight = chest.GetInventory().GetHeight();
		string ovenPath = BackgroundTimber.Identify(found);
		// Fuel after insertion is the baseline for proving that cooking burned fuel.
		float fuelAfterInsert = found.GetFloat(ZDOVars.s_fuel, 0);

		// Moving 1800 metres away unloads the tender's area, which the check after the 20-second
		// wait confirms.
		player.transform.position = base0 + new Vector3(1800, 100, 0);
		player.GetComponent<Rigidbody>().position = player.transform.position;
		Physics.SyncTransforms();
		plugin.RefreshActors();
		yield return new WaitForSeconds(20);
		Check(!plugin.Actors.ContainsKey(tender.Id), "Native oven tender is actually unloaded at 1800 metres");
		// The wait is at least 180 seconds. For example, a cook time of 60 gives 180, and 120
		// gives 210.
		float deadline = Time.realtimeSinceStartup + Math.Max(180, conversion.m_cookTime + 90);
		while (!job.Settled && Time.realtimeSinceStartup < deadline)
		{
			// The oven is read from its stored data, with the prefab's station supplying its
			// configuration, and one log line is written every 3 seconds.
			RemoteOvenState state = RemoteOvens.Read(BackgroundTimber.Resolve(ovenPath), ZNetScene.instance.GetPrefab("piece_oven").GetComponent<CookingStation>());
			File.AppendAllText(Report, "COOK " + job.State + " " + job.Blocker + " plan=" + RemoteJobs.Read(tender)?.Status + " native=" + RemoteTransactions.Json(state) + "\n");
			yield return new WaitForSeconds(3);
		}
		Check(job.State == "Completed" && job.Delivered == 1 && job.Paid == 2 && job.Settled,
			"Unloaded native oven progress, collection, delivery and exact escrow payment complete");
		// Rebuilds the chest inventory from stored data using the dimensions recorded earlier.
		Inventory result = RemoteCottages.Container(BackgroundTimber.Resolve(chestPath), chestWidth, chestHeight);
		Check(VillageRequestRuntime.Count(result, cooked) == 1 && VillageRequestRuntime.Count(result, conversion.m_from.name) == 0,
			"Exactly one real cooked output reaches the native chest from the consumed raw input");
		// Both the stack total and the marker on every cooked item in a 4-by-3 rebuilt pack are
		// checked.
		Check(tender.Pack.Where(i => i.Prefab == cooked).Sum(i => i.Stack) == 4 &&
			RemoteCottages.Inventory(tender.Pack, 4, 3).GetAllItems()
				.Where(i => FamilyGear.PrefabName(i) == cooked)
				.All(i => i.m_customData.TryGetValue("remote.cooking.private", out string marker) && marker == "keep"),
			"Four earlier private cooked meals keep their exact metadata");
		RemoteOvenState finalOven = RemoteOvens.Read(BackgroundTimber.Resolve(ovenPath), ZNetScene.instance.GetPrefab("piece_oven").GetComponent<CookingStation>());
		// Each slot must hold neither an item nor a reservation, and fuel must be below its level
		// after insertion.
		Check(finalOven.Fuel < fuelAfterInsert && finalOven.Slots.All(s => s.Item == "" && s.Reservation == ""),
			"Native fuel was consumed and the reserved input/output slot cleared exactly once");
		Check(tender.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 2,
			"Worker receives only the two actual escrowed Coins");
		// Stored ids make the next launch take the restart branch.
		player.m_customData["remote.cooking.worker"] = tender.Id;
		player.m_customData["remote.cooking.request"] = job.Id;
		// The state is persisted and the acknowledgement baseline saved, then the coroutine waits
		// 5 seconds before quitting.
		plugin.Persist(null);
		NativeTransactionAcknowledgements.SaveBaseline();
		yield return new WaitForSeconds(5);
		File.AppendAllText(Report, "REMOTE_COOKING_NATIVE_PASSED\n");
		Application.Quit();
	}
}

/*
 * Runs a live, in-game smoke test of household supply requests from posting to settlement. It
 * first snapshots inventories, positions, work orders, meal and household fields and kitchen
 * fireplace fuel. It then empties the household chests and gives the owner exactly 24 coins. With
 * that baseline it drives a request through posting, conversation acceptance, gathering, delivery,
 * save round-trip, cancellation on moving out and cancellation by direct supply. Each check
 * appends PASS or FAIL to a report file and throws on failure, which ends the coroutine early. The
 * finally block always rolls the world back and persists it; Option and Restore are the
 * button-lookup and inventory-rollback helpers it uses.
 */
using System;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    internal static class HouseholdRequestSmoke
    {
        /// <summary>
        /// Must be driven as a coroutine: the waits let game systems tick between steps, and a
        /// thrown check exits the iterator while the finally block still runs its restoration.
        /// </summary>
        internal static IEnumerator Run()
        {
            var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-household-request-test.txt");
            // WriteAllText truncates any earlier report, so each run starts with a fresh file in
            // the application's base directory.
            File.WriteAllText(report, "Native household supply funding.\n");
            Action<bool, string> ok = (passed, why) =>
            {
                File.AppendAllText(report, (passed ? "PASS " : "FAIL ") + why + "\n");
                // The FAIL line is written before the throw, so the report names the first failed
                // check even though later checks never run.
                if (!passed) throw new Exception(why);
            };
            var plugin = DynastyPlugin.Instance;
            var state = plugin.Family;
            var player = Player.m_localPlayer;
            var playerMagnet = player.m_autoPickupRange;
            // A zero pickup range stops the player from collecting the berry pickup spawned later;
            // the original range is restored in finally.
            player.m_autoPickupRange = 0f;
            // The owner is matched with First, which tolerates several actors with that name,
            // while the supplier uses Single, which throws unless exactly one actor matches.
            var owner = plugin.Actors.Values.First(a => a.Person.Name == "Quarry construction builder with funded hearth");
            var supplier = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
            var home = state.HomeOf(owner.Person);
            var at = Settlement.Position(home);
            player.transform.position = at + Vector3.right * 10f;
            // Startup recovery must complete before reading registered chests.
            var loadDeadline = Time.time + 60f;
            // Retries once per second for up to 60 seconds, calling FamilyHome.Forget before each
            // wait; if the deadline passes with no chests, the check on the next lines fails.
            while (FamilyHome.AccessibleChests(at).Length == 0 && Time.time < loadDeadline)
            { FamilyHome.Forget(); yield return new WaitForSeconds(1f); }
            var initialHomes = FamilyHome.AccessibleChests(at);
            ok(initialHomes.Length > 0, "Completed registered household storage loads.");
            // The first accessible chest is the single delivery target for every request in the
            // test.
            var home_chest = initialHomes[0];
            // Items are cloned so that later RemoveAll and delivery calls cannot change the copies
            // that finally writes back.
            var containerSnapshots = initialHomes.Select(c =>
                (c, c.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray())).ToArray();
            var ownerSnapshot = owner.PersonalInventory.GetAllItems()
                .Select(i => i.Clone()).ToArray();
            var supplierSnapshot = supplier.PersonalInventory.GetAllItems()
                .Select(i => i.Clone()).ToArray();
            var packSnapshot = supplier.Pack.GetInventory().GetAllItems()
                .Select(i => i.Clone()).ToArray();
            // Any request whose Id is not in this set was created by the test and is removed in
            // finally.
            var originalIds = state.Requests.Select(q => q.Id).ToHashSet();
            var ownerPosition = owner.transform.position;
            var supplierPosition = supplier.transform.position;
            var playerPosition = player.transform.position;
            var ownerOrder = owner.Person.Order;
            var supplierOrder = supplier.Person.Order;
            var ownerWorks = owner.Person.Works;
            var supplierWorks = supplier.Person.Works;
            var ownerNextPosting = owner.Person.NextHouseholdRequest;
            var ownerStatus = owner.WorkStatus;
            var ownerHousehold = owner.Person.HouseholdId;
            var supplierHousehold = supplier.Person.HouseholdId;
            var originalMeal = supplier.Person.LastMealDay;
            // Only fireplaces with a valid network view that count as a kitchen at this home are
            // captured, each with its current fuel, so the firewood step can zero them and finally
            // can put the fuel back.
            var fireplaces = SceneIndex.Get<Fireplace>()
                .Where(f => f && FamilyMeals.KitchenAt(f, at)
                    && (f.GetComponent<ZNetView>()?.IsValid() ?? false))
                .Select(f => (f, f.GetComponent<ZNetView>().GetZDO()
                    .GetFloat(ZDOVars.s_fuel, 0f))).ToArray();
            // Isolate this native-system test from unrelated active wishes
            // while preserving the campaign cadence afterward.
            var conversation = DynastyPlugin.Instance
                .GetComponent<CompanionConversation>();
            // AccessTools.Field looks up the private field by exact name; the float cast and
            // SetValue depend on that field existing with a float type.
            var nextWishes = AccessTools.Field(
                typeof(CompanionConversation), "_nextWishes");
            var originalWishes = (float)nextWishes.GetValue(conversation);
            nextWishes.SetValue(conversation, Time.time + 3600f);
            // Declared outside the try so finally can destroy them; they stay null if a check
            // fails before they are spawned, and the truthiness checks skip them.
            GameObject board = null;
            GameObject unattendedPickup = null;
            try
            {
                // Emptying every household chest removes stored food, so FoodNeed reports a
                // shortage for the first request.
                foreach (var chest in initialHomes) chest.GetInventory().RemoveAll();
                owner.PersonalInventory.RemoveAll();
                // The 24 coins are the baseline for the money checks: owner coins plus escrow must
                // always add back up to 24.
                owner.PersonalInventory.AddItem(FamilyGear.Build(new PackItem
                { Prefab = "Coins", Stack = 24 }));
                owner.Person.Order = supplier.Person.Order = "Home";
                owner.Person.Works = supplier.Person.Works = true;
                // The posting time is reset to 0 before each TryPost call, so a refusal points to
                // the request rules being tested.
                owner.Person.NextHouseholdRequest = 0d;
                owner.transform.position = home_chest.transform.position
                    + Vector3.back * 2f;
                supplier.transform.position = home_chest.transform.position
                    + Vector3.back;
                var boardPosition = home_chest.transform.position
                    + Vector3.back * 4f;
                // Ground returns the terrain height at the spot, and the board is placed at that
                // height.
                CottagePlot.Ground(boardPosition, out var boardGround);
                boardPosition.y = boardGround;
                board = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(
                    "Dynasties_NoticeBoard"), boardPosition,
                    Quaternion.identity);
                board.GetComponent<Piece>().SetCreator(
                    player.GetPlayerID(), default);
                // The board cache is cleared and transforms synced; the two-second wait then lets
                // the world catch up before the board-dependent steps.
                SceneIndex.Forget<SettlementBoard>();
                Physics.SyncTransforms();
                yield return new WaitForSeconds(2f);
                // The && short-circuits, so TryPost runs only when the home really lacks food.
                ok(HouseholdRequests.FoodNeed(home) > 0
                    && HouseholdRequests.TryPost(owner),
                    "Resident autonomously posts a funded request for missing household meals.");
                // Single throws unless the posting created exactly one new request.
                var request = state.Requests.Single(q => !originalIds.Contains(q.Id));
                var originalEscrow = request.RewardQuantity;
                var originalWorkerCoins = supplier.PersonalCoins;
                var originalPlayerCoins = VillageRequestRuntime.Count(
                    player.GetInventory(), "Coins");
                // Example: an escrow of 20 leaves the owner 4 coins, which passes both the 20 + 4
                // == 24 total and the floor of 4 kept for meals.
                ok(request.Purpose == "Household"
                    && request.Project == home.Id
                    && request.Item == "Raspberry"
                    && owner.PersonalCoins + originalEscrow == 24
                    && owner.PersonalCoins >= 4
                    && CottageRequests.Chest(request, home_chest),
                    "Private escrow preserves meal money and targets only the employer's registered household chest.");
                owner.Person.NextHouseholdRequest = 0d;
                ok(!HouseholdRequests.TryPost(owner),
                    "Unsettled household need cannot fund a duplicate contract.");
                // The refusal reason is captured but not checked; only the false result matters.
                ok(!RequestReadiness.CanAccept(owner, request, out var ownRequestReason, null, null),
                    "Employer cannot accept their own supply contract.");
                // The supplier temporarily joins the owner's household and is marked fed today;
                // both fields are put back later and again in finally.
                supplier.Person.HouseholdId = home.Id;
                supplier.Person.LastMealDay = plugin.WorldDays;
                // A genuine, finite pickup gives this worker a
                // native source for the acceptance/readiness proof.
                // Its delivery is performed afterward through the
                // real FamilyWork.Gather operation.
                unattendedPickup = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab(request.Item),
                    supplier.transform.position + Vector3.back,
                    Quaternion.identity);
                var pickup = unattendedPickup
                    .GetComponent<ItemDrop>();
                // Setting the stack to the requested quantity lets this one pickup cover the whole
                // delivery.
                pickup.m_itemData.m_stack = request.Quantity;
                pickup.m_itemData.m_dropPrefab = ZNetScene.instance
                    .GetPrefab(request.Item);
                // Writing the edited item data to the pickup's ZDO keeps its networked state in
                // line with the new stack and drop prefab.
                ItemDrop.SaveToZDO(pickup.m_itemData, pickup
                    .GetComponent<ZNetView>().GetZDO(), -1);
                SceneIndex.Forget<ItemDrop>();
                yield return new WaitForSeconds(2f);
                ok(RequestReadiness.CanAccept(supplier, request, out var ready, null, null),
                    "Real finite berry source and native walking routes permit acceptance: " + ready);
                // The pack count taken before acceptance must equal ProtectedCargo after
                // acceptance and must be the count again after delivery.
                var workerCargoBefore = VillageRequestRuntime.Count(
                    supplier.Pack.GetInventory(), request.Item);
                player.transform.position = supplier.transform.position + Vector3.right;
                // Both Rigidbody positions are set as well as the transforms, and SyncTransforms
                // applies them, so physics agrees with the moved positions.
                player.GetComponent<Rigidbody>().position = player.transform.position;
                supplier.GetComponent<Rigidbody>().position = supplier.transform.position;
                Physics.SyncTransforms();
                InventoryGui.instance.Hide();
                conversation.Open(supplier);
                // One frame passes so the opened conversation can build its buttons before Option
                // searches them.
                yield return null;

                // Option throws unless exactly one conversation button has this exact label.
                Option("Would you take paid work from the board?").onClick.Invoke();
                yield return null;
                ok(request.State == "Open" && request.Worker == ""
                    && request.Escrow.Sum(i => i.Stack) == originalEscrow,
                    "Reading native employment offers does not reserve work or spend escrow.");
                var text = GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>()
                    .First(t => t.text.StartsWith("These nearby requests"));
                text.ForceMeshUpdate();
                ok(!text.isTextOverflowing,
                    "Native employment terms and readiness reasons fit the conversation.");
                // This must match the button text exactly; with a quantity of 5 and a reward of
                // 20, it reads "Consider 5 <item label> for 20 <reward label>".
                var nativeOffer = "Consider " + request.Quantity + " "
                    + MeadowsPieces.Label(request.Item) + " for "
                    + request.RewardQuantity + " "
                    + MeadowsPieces.Label(request.Reward);
                // A last meal ten days ago makes the supplier hungry, which must make the same
                // offer fail without reserving the job.
                supplier.Person.LastMealDay = plugin.WorldDays - 10d;
                Option(nativeOffer).onClick.Invoke();
                yield return null;
                ok(request.State == "Open" && request.Worker == "",
                    "Hungry resident refuses the offered contract without reserving it.");
                supplier.Person.LastMealDay = plugin.WorldDays;
                Option(nativeOffer).onClick.Invoke();
                yield return null;
                ok(request.State == "Accepted"
                    && request.Worker == supplier.Person.Id
                    && request.ProtectedCargo == workerCargoBefore,
                    "Fed suitable resident accepts the specific funded contract through native conversation.");
                // Accept is called directly, without the UI, to confirm a second reservation is
                // refused and protected cargo stays the same.
                ok(!RequestEmployment.Accept(supplier, request,
                    out var repeated) && request.ProtectedCargo == workerCargoBefore,
                    "Repeated or stale employment offers cannot reserve the job twice.");
                ConversationSmoke.Capture(GameObject.Find(
                    "DynastiesConversation"), "dynasties-employment.png");
                conversation.Close();
                // The (bool) cast on the pickup records in the message whether the Unity object
                // still exists.
                ok(RequestReadiness.Source(supplier, request, out var sourceContainer, out var sourceChore,
                        null, null, null, false, false) && sourceContainer
                    && sourceChore == "Gather",
                    "Accepted household contract retains a finite native pickup source. drop=" +
                    (bool)pickup + " chore=" + sourceChore);
                ok(FamilyWork.Gather(supplier, pickup),
                    "Worker gathers the actual native berry portions after accepting through conversation.");
                // Maintain runs after gathering but before delivery, so carried but undelivered
                // cargo must not cancel the request.
                CottageRequests.Maintain(owner);
                ok(request.State == "Accepted",
                    "Undelivered worker cargo does not cancel the household need.");
                // Example: with escrow 20 and a supplier starting at 3 coins, delivery leaves the
                // supplier 23, the owner 4, a pair total of 27 = 24 + 3, and the player's coin
                // count unchanged.
                ok(VillageRequestRuntime.Deliver(supplier, request, home_chest) == request.Quantity
                    && request.Settled
                    && supplier.PersonalCoins == originalWorkerCoins + originalEscrow
                    && owner.PersonalCoins + supplier.PersonalCoins == 24 + originalWorkerCoins
                    && VillageRequestRuntime.Count(supplier.Pack.GetInventory(), request.Item) == workerCargoBefore
                    && VillageRequestRuntime.Count(player.GetInventory(), "Coins") == originalPlayerCoins,
                    "Actual household delivery pays private coins once and protects prior cargo and player property.");
                // Standing and commitments must persist even if an
                // autosave or disconnect occurs before arrival.
                var restored = FamilyJson.Read(FamilyJson.Write(
                    state, false));
                restored.Validate();
                ok(restored.Requests.Single(q => q.Id == request.Id)
                        .Purpose == "Household"
                    && restored.People.Single(p =>
                        p.Id == owner.Person.Id).NextHouseholdRequest
                        == owner.Person.NextHouseholdRequest,
                    "Purpose, escrow settlement and posting interval survive save serialization.");
                supplier.Person.HouseholdId = supplierHousehold;
                // Zeroing fuel in every captured kitchen fireplace creates the firewood shortage
                // tested next.
                foreach (var fireplace_entry in fireplaces)
                    fireplace_entry.Item1.GetComponent<ZNetView>().GetZDO()
                        .Set(ZDOVars.s_fuel, 0f);
                owner.Person.NextHouseholdRequest = 0d;
                ok(HouseholdRequests.TryPost(owner), "Fed household requests actual missing hearth firewood.");
                // Last assumes TryPost appends its new request to the end of the list.
                var fuelRequest = state.Requests.Last();
                ok(fuelRequest.Item == "Wood" && fuelRequest.Quantity <= 4,
                    "Firewood reserve is bounded to four actual pieces.");
                var refundCoins = owner.PersonalCoins;
                // An empty household id means the owner has moved out, so the chest must stop
                // accepting this request.
                owner.Person.HouseholdId = "";
                ok(!CottageRequests.Chest(fuelRequest, home_chest),
                    "Moving out revokes delivery permission for the former household.");
                CottageRequests.Maintain(owner);
                // The refund check compares against the coins read just before cancellation, so it
                // expects exactly RewardQuantity to come back.
                ok(fuelRequest.State == "Cancelled"
                    && fuelRequest.Settled
                    && owner.PersonalCoins == refundCoins
                    + fuelRequest.RewardQuantity,
                    "Changed household cancels the obsolete need and returns its exact unearned coins.");
                owner.Person.HouseholdId = ownerHousehold;
                owner.Person.NextHouseholdRequest = 0d;
                ok(HouseholdRequests.TryPost(owner),
                    "New valid fuel need can be funded after settled cancellation.");
                var direct = state.Requests.Last();
                // Four wood placed straight into the chest meets the four-piece cap, so Maintain
                // should cancel the redundant request it has just funded.
                home_chest.GetInventory().AddItem(FamilyGear.Build(
                    new PackItem { Prefab = "Wood", Stack = 4 }));
                CottageRequests.Maintain(owner);
                ok(direct.State == "Cancelled" && direct.Settled,
                    "A direct real supply contribution cancels and refunds redundant fuel funding.");
                owner.Person.NextHouseholdRequest = 0d;
                ok(!HouseholdRequests.TryPost(owner),
                    "Satisfied household posts no unnecessary supply requests.");
            }
            finally
            {
                // The conversation is closed again here because a check may have failed while it
                // was still open.
                conversation.Close();
                nextWishes.SetValue(conversation, originalWishes);
                player.m_autoPickupRange = playerMagnet;
                // Each chest gets back the cloned items captured before it was emptied.
                foreach (var container in containerSnapshots)
                    Restore(container.Item1.GetInventory(),
                        container.Item2);
                Restore(owner.PersonalInventory, ownerSnapshot);
                Restore(supplier.PersonalInventory, supplierSnapshot);
                Restore(supplier.Pack.GetInventory(), packSnapshot);
                // Fireplaces destroyed during the test are skipped by the (bool) check rather than
                // dereferenced.
                foreach (var f in fireplaces)
                    if ((bool)f.Item1)
                        f.Item1.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, f.Item2);
                owner.Person.Order = ownerOrder;
                supplier.Person.Order = supplierOrder;
                owner.Person.Works = ownerWorks;
                supplier.Person.Works = supplierWorks;
                owner.Person.NextHouseholdRequest = ownerNextPosting;
                owner.Person.HouseholdId = ownerHousehold;
                supplier.Person.HouseholdId = supplierHousehold;
                supplier.Person.LastMealDay = originalMeal;
                owner.WorkStatus = ownerStatus;
                owner.transform.position = ownerPosition;
                supplier.transform.position = supplierPosition;
                player.transform.position = playerPosition;
                // Requests created during the test are dropped from the shared list; requests that
                // existed before the test are kept.
                state.Requests.RemoveAll(q => !originalIds.Contains(q.Id));
                // The personal inventories and pack are saved after being restored, so the saved
                // state reflects the snapshots rather than test leftovers.
                owner.SavePersonal();
                supplier.SavePersonal();
                supplier.SavePack();
                if (board) ZNetScene.instance.Destroy(board);
                if (unattendedPickup) ZNetScene.instance.Destroy(unattendedPickup);
                FamilyHome.Forget();
                // Persists the restored family state once all rollback steps are done.
                plugin.Persist(null);
            }
            // The marker is written only when every check passed, because any failure throws
            // before reaching it.
            File.AppendAllText(report, "HOUSEHOLD_REQUESTS_PASSED\n");
        }
        /// <summary>
        /// Finds the button whose child text matches exactly; Single throws when no button or more
        /// than one matches.
        /// </summary>
        internal static Button Option(string text) =>
            GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>()
                .Single(b => b.GetComponentInChildren<TMP_Text>().text == text);
        /// <summary>
        /// Replaces the inventory contents with the given items, adding them back one at a time
        /// after clearing it.
        /// </summary>
        internal static void Restore(Inventory inventory, ItemDrop.ItemData[] goods)
        {
            inventory.RemoveAll();
            foreach (var good in goods) inventory.AddItem(good);
        }
    }
}

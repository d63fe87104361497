/*
 * Runs an in-game coroutine that checks how a builder funds a construction-material request from
 * his own coins. The builder posts a Wood request at a temporary notice board, and the full reward
 * is held as escrow. A second actor accepts the request, delivers the Wood to the plot chest and
 * is paid from that escrow. A second request is then cancelled and refunded. Each check appends a
 * PASS or FAIL line to a report file and throws on failure. A finally block restores the requests,
 * inventories, pause flag and actor fields captured before the test, then the household request
 * test runs and the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    // Native validation of privately funded, owned construction materials.
    internal static class CottageRequestSmoke
    {
        internal static IEnumerator Run()
        {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-request-test.txt");
            // Throwing on a failed check ends the coroutine at once, but the finally block still
            // runs Cleanup, so a failing run leaves no test state behind.
            void ok(bool pass, string why) { File.AppendAllText(report, (pass ? "PASS " : "FAIL ") + why + "\n"); if (!pass) throw new Exception(why); }
            File.WriteAllText(report, "Native privately funded construction requests.\n");

            var plugin = DynastyPlugin.Instance;
            var state = plugin.Family;
            var player = Player.m_localPlayer;
            // Disabling the actors, their brains and their physics keeps them from wandering or
            // taking jobs while the test moves them and checks their coins and inventories.
            foreach (var a in plugin.Actors.Values) { a.enabled = false; a.Brain.enabled = false; a.Brain.ClearTarget(); a.GetComponent<Rigidbody>().isKinematic = true; }
            var builder = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase builder");
            var seller = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
            var timber = BackgroundTimber.Resolve(builder.Person.HomeProject);
            player.transform.position = timber.GetPosition() + Vector3.right * 10f; player.SetGodMode(true); player.SetGhostMode(true);
            CottagePlot plot = null;
            float deadline = Time.time + 60f;
            // Polls once a second for up to 60 seconds, clearing the scene index of plots before
            // each retry so a plot that loads later can still be found.
            while ((plot = CottageProcurement.For(builder)) == null && Time.time < deadline) { SceneIndex.Forget<CottagePlot>(); yield return new WaitForSeconds(1f); }
            ok(plot != null, "Load the existing reserved project.");
            var site = plot.GetComponent<Container>(); var chest = site.GetInventory();
            // The clones are snapshots taken before anything changes, so Restore can rebuild each
            // inventory even after the test has moved or removed the live items.
            var baseBuilder = builder.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
            var baseWorker = seller.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
            var basePack = seller.Pack.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
            var baseCargo = chest.GetAllItems().Select(i => i.Clone()).ToArray();
            // Requests already present are recorded by Id so Cleanup removes only the ones this
            // test creates.
            var existing = state.Requests.Select(q => q.Id).ToHashSet();
            bool previousPause = plot.Paused;
            bool previousWorks = seller.Person.Works;
            string previousOrder = seller.Person.Order;
            double previousBuilderMeal = builder.Person.LastMealDay;
            double previousWorkerMeal = seller.Person.LastMealDay;
            GameObject probe = null;

            void Cleanup()
            {
                // Deletes only requests whose Id was not in the starting set, so requests that
                // existed before the test survive.
                state.Requests.RemoveAll(q => !existing.Contains(q.Id));
                timber.Set("cottage.paused", previousPause);
                seller.Person.Works = previousWorks; seller.Person.Order = previousOrder;
                builder.Person.LastMealDay = previousBuilderMeal; seller.Person.LastMealDay = previousWorkerMeal;
                Restore(builder.PersonalInventory, baseBuilder); Restore(seller.PersonalInventory, baseWorker); Restore(seller.Pack.GetInventory(), basePack); Restore(chest, baseCargo);
                builder.SavePersonal(); seller.SavePersonal(); seller.SavePack(); if (probe) ZNetScene.instance.Destroy(probe); plugin.Persist();
            }
            try
            {
                // Emptying the chest and the builder's Wood makes the material truly missing and
                // lets the delivery check count Wood in the chest from zero.
                chest.RemoveAll();
                foreach (var item in builder.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").ToArray()) builder.PersonalInventory.RemoveItem(item);
                timber.Set("cottage.paused", false);
                // Both actors start with a meal recorded on the current world day.
                builder.Person.LastMealDay = seller.Person.LastMealDay = plugin.WorldDays;
                seller.Person.Works = true; seller.Person.Order = "Home";
                // Forces the daytime clock to midday, and clears the night flag through reflection
                // because it is a non-public static field of the environment manager.
                EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
                builder.transform.position = plot.transform.position;
                seller.transform.position = plot.transform.position + Vector3.back;
                // The board position is 6 units behind the plot, with its height snapped to the
                // ground there.
                Vector3 target = plot.transform.position + Vector3.back * 6f; CottagePlot.Ground(target, out float groundHeight); target.y = groundHeight;
                probe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"), target, Quaternion.identity);
                probe.GetComponent<Piece>().SetCreator(player.GetPlayerID());
                // The board index is cleared and transforms are synced before the 2 second wait,
                // so the new board can be found at its placed position.
                SceneIndex.Forget<SettlementBoard>();
                Physics.SyncTransforms();
                yield return new WaitForSeconds(2f);

                int builderCoins = builder.PersonalCoins, sellerCoins = seller.PersonalCoins, playerCoins = VillageRequestRuntime.Count(player.GetInventory(), "Coins");
                ok(CottageRequests.Post(builder, plot, "Wood", 10), "Approved builder posts an actual missing-material request at a reachable nearby board.");
                var request = state.Requests.Single(q => !existing.Contains(q.Id));
                // Conservation check, for example: if the builder had 20 coins and the escrow
                // holds 10, his purse must now be 10. A purse of at least 4 means the payment did
                // not drain the builder completely.
                ok(request.Employer == builder.Person.Id && request.Project == builder.Person.HomeProject && builder.PersonalCoins + request.Escrow.Sum(i => i.Stack) == builderCoins && builder.PersonalCoins >= 4, "Full reward leaves the builder's private purse and becomes owned escrow, preserving the meal reserve.");
                ok(!CottageRequests.Post(builder, plot, "Wood", 10), "An unsettled owned request prevents duplicate funding.");
                ok(!RequestReadiness.CanAccept(builder, request, out string selfWhy) && selfWhy.Contains("own funded request"), "Employer is refused before readiness or source selection.");
                // The held count of 7 does not matter here, because the call is expected to throw
                // before it is used.
                bool directRejected = false; try { request.Accept(builder.Person.Id, 7); } catch (InvalidOperationException) { directRejected = true; }
                ok(directRejected && request.State == "Open" && request.Worker == "" && request.ProtectedCargo == 0 && request.Escrow.Sum(i => i.Stack) == request.RewardQuantity, "Direct self acceptance leaves the funded contract and protected cargo unchanged.");
                ok(!FamilyHome.IsHouseholdChest(site, false) && CottageRequests.Chest(request, site), "Construction delivery is permitted only by its owned request, without exposing the project as communal storage.");
                timber.Set("cottage.paused", true);
                ok(!CottageRequests.Chest(request, site), "Paused construction blocks request delivery while preserving escrow.");
                timber.Set("cottage.paused", false);
                int heldBefore = VillageRequestRuntime.Count(seller.Pack.GetInventory(), "Wood");
                // The seller accepts with the Wood already in its pack as the baseline. This is
                // why the delivery check expects exactly that amount to stay in the pack
                // afterwards.
                request.Accept(seller.Person.Id, heldBefore);
                var material = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = request.Quantity });
                // Marks the made-up Wood stack as a test fixture item.
                material.m_customData["dynasties.request.fixture"] = "owned-construction";
                ok(seller.Pack.GetInventory().AddItem(material), "Manufactured test-source materials enter the worker's actual native pack.");
                ok(VillageRequestRuntime.Deliver(seller, request, site) == request.Quantity && request.Settled && VillageRequestRuntime.Count(chest, "Wood") == request.Quantity && VillageRequestRuntime.Count(seller.Pack.GetInventory(), "Wood") == heldBefore, "Native delivery transfers only newly gathered cargo and completes the funded order.");
                // Three checks at once: the seller gains exactly the reward, builder and seller
                // coins together are unchanged, and the player's coins are untouched.
                ok(seller.PersonalCoins - sellerCoins == request.RewardQuantity && builder.PersonalCoins + seller.PersonalCoins == builderCoins + sellerCoins && VillageRequestRuntime.Count(player.GetInventory(), "Coins") == playerCoins, "Completed order pays the worker from builder escrow; total coins and the player purse are conserved.");

                chest.RemoveAll();
                ok(CottageRequests.Post(builder, plot, "Wood", 10), "Settled payment permits the next bounded material request.");
                // The new request is taken as the last entry in the request list.
                var refunded = state.Requests.Last();
                int builderAfterPayment = builder.PersonalCoins;
                refunded.Cancel();
                // Claiming into the player's inventory must return nothing and leave the refunded
                // amount at zero.
                ok(VillageRequestRuntime.Claim(refunded, player.GetInventory(), true) == 0 && refunded.Refunded == 0, "Player inventory cannot receive an NPC employer's refund.");
                ok(CottageRequests.Refund(refunded) == refunded.RewardQuantity && builder.PersonalCoins == builderAfterPayment + refunded.RewardQuantity && refunded.Settled, "Cancellation returns the exact unearned reward to the builder's personal goods.");
            }
            finally
            {
                // Runs on success and when any check throws, restoring everything captured above.
                Cleanup();
            }

            yield return HouseholdRequestSmoke.Run();
            // The success marker is reached only if every check, including the household test,
            // completed without throwing.
            File.AppendAllText(report, "COTTAGE_REQUEST_PAYMENT_REFUND_PASSED\n"); Application.Quit();
        }

        /// <summary>
        /// Empties the inventory, then adds back the snapshot items.
        /// </summary>
        internal static void Restore(Inventory inventory, ItemDrop.ItemData[] goods) { inventory.RemoveAll(); foreach (var item in goods) inventory.AddItem(item); }
    }
}

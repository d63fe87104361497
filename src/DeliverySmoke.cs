/*
 * Runs an in-game coroutine that checks family delivery behaviour end to end against a live actor.
 * It adds a helper worker and places fixtures near the actor's home. It then checks pile and chest
 * reservations, scene-scan reuse, physical fetching for a fire and a cooking station, pack reload,
 * and weight-limited pickup. Each check calls Require, which throws and ends the run on failure,
 * while Pass appends a line to a report file in the application base directory. The finally block
 * puts back the actor's pack, orders, position, carry capacity and night flag, and removes the
 * helper and every fixture. Callers must run it as a coroutine because it waits frames for
 * spawning and destruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    internal static class DeliverySmoke
    {
        /// <summary>
        /// The path is rebuilt on each access. Run truncates this file at its start, so each run
        /// produces a fresh report that Pass then appends to.
        /// </summary>
        private static string Report => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-delivery-test.txt");
        /// <summary>
        /// The failure message is prefixed with "Delivery: " so it can be told apart from other
        /// exceptions raised during the run.
        /// </summary>
        private static void Require(bool ok, string why) { if (!ok) throw new Exception("Delivery: " + why); }
        private static void Pass(string text) => File.AppendAllText(Report, "PASS " + text + "\n");
        internal static IEnumerator Run(FamilyActor actor)
        {
            File.WriteAllText(Report, "Five audit fixes integration started.\n");
            // The actor's current pack contents are copied out and the pack is emptied, so every
            // later count sees only cargo created here. The finally block adds these items back.
            var plugin = DynastyPlugin.Instance; var home = Settlement.HomeFor(actor.Person); Inventory inventory = actor.Pack.GetInventory();
            var packed = inventory.GetAllItems().ToArray(); inventory.RemoveAll(); bool works = actor.Person.Works; string order = actor.Person.Order;
            // The private static night flag is read by reflection so it can be forced to day below
            // and restored afterwards.
            Vector3 start = actor.transform.position; bool night = (bool)AccessTools.Field(typeof(EnvMan), "s_isNight").GetValue(null);
            // The helper starts on duty with the Home order at the home coordinates. Its fixed Id
            // is what the cleanup uses to remove it from the actor table.
            float capacity = plugin.CarryCapacity.Value; var fixtures = new List<GameObject>(); Person worker = new Person { Id = "000-delivery-test", Name = "Delivery test", Age = 30, Order = "Home", Works = true, X = home.x, Y = home.y, Z = home.z };
            FamilyActor test = null;
            try
            {
                plugin.Family.People.Add(worker); plugin.RefreshActors();
                // The actor for the new person is looked up only after one frame has passed since
                // RefreshActors.
                yield return null;
                // The helper's Brain is disabled so it does not pick chores of its own and disturb
                // the reservation counts.
                test = plugin.Actors[worker.Id]; test.Brain.enabled = false;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false); actor.Person.Works = true; actor.Person.Order = "Home"; actor.transform.position = home;
                Inventory remote = test.Pack.GetInventory(); remote.RemoveAll();
                // Instantiates a prefab at home plus an offset and records it in fixtures for
                // cleanup. When the object has a Piece, the local player is set as its creator.
                GameObject Build(string prefab, Vector3 offset)
                {
                    var gameObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), home + offset, Quaternion.identity);
                    fixtures.Add(gameObject); var piece = gameObject.GetComponent<Piece>();
                    if (piece) piece.SetCreator(Player.m_localPlayer.GetPlayerID(), default);
                    return gameObject;
                }
                var pile = Build("wood_stack", Vector3.right).GetComponent<Piece>(); FamilyStockpile.Designate(pile); FamilyStockpile.Forget();
                // The pile's stored count is set to 195. The check below expects the 5 wood in the
                // helper's pack to take all remaining room, so Available returns 0.
                FamilyStockpile.Data(pile).Set("dynasties.stockpile.count", 195);
                ItemDrop.ItemData inbound = Cargo("Wood", 5); remote.AddItem(inbound);
                Require(FamilyStockpile.Available(actor, inbound) == 0, "Active cargo did not reserve pile.");
                // Switching the helper to Follow or to Stay must drop its claim, giving back all 5
                // units of room.
                foreach (var mode in new[] { "Follow", "Stay" })
                {
                    worker.Order = mode;
                    Require(FamilyStockpile.Available(actor, inbound) == 5, mode + " retained reservation.");
                }
                worker.Order = "Home"; worker.Works = false; Require(FamilyStockpile.Available(actor, inbound) == 5, "Off-duty cargo retained reservation.");
                // SetChore is private, so it is invoked by reflection to send the helper toward
                // the pile with the Stockpile chore.
                worker.Works = true; AccessTools.Method(typeof(FamilyActor), "SetChore", null, null).Invoke(test, new object[] { "Stockpile", pile });
                // Travel is advanced in 1-second steps, up to 21 times, and stops as soon as
                // TrackChoreTravel returns false. The route then counts as failed, and its
                // reservation must be released.
                test.ResetTravel(); for (int i = 0; i < 21; i++) if (!test.TrackChoreTravel(1f)) break;
                Require(FamilyStockpile.Available(actor, inbound) == 5, "Failed route retained reservation.");
                Pass("Follow, Stay, off-duty and failed routes release incoming pile capacity.");
                remote.RemoveAll();

                // A chest with one free slot must serve only one carrier/resource pair; other
                // goods still keep independent reservations without hogging the same stack.
                var shared = Build("piece_chest_wood", Vector3.forward * 4).GetComponent<Container>(); FamilyHome.Forget();
                var sharedInv = shared.GetInventory();
                // The loop starts at 1, so it fills all but one slot with a single club each. A 4
                // by 2 chest, for example, gets 7 clubs and keeps one empty slot.
                for (int i = 1; i < sharedInv.GetWidth() * sharedInv.GetHeight(); i++) sharedInv.AddItem(Cargo("Club", 1));
                var scraps = Cargo("LeatherScraps", 3); var resin = Cargo("Resin", 2); remote.AddItem(scraps);
                // The helper's scraps hold the last free slot, so the actor's resin must see no
                // space.
                Require(DeliveryPlan.Build(actor).Space(actor, resin) == 0, "Different resources double-booked last chest slot.");
                inventory.AddItem(resin);
                // The actor's Stock must move nothing and leave both resin in its pack. The
                // helper's Stock must move its 3 scraps into the reserved slot.
                Require(FamilyWork.Stock(actor, shared) == 0 && inventory.CountItems(resin.m_shared.m_name) == 2, "Transfer stole reserved slot or lost cargo.");
                Require(FamilyWork.Stock(test, shared) == 3, "Allocated flint failed to arrive.");
                // Taking the scraps back out frees the slot, so the actor can now store its 2
                // resin.
                sharedInv.RemoveItem(scraps.m_shared.m_name, 3);
                Require(FamilyWork.Stock(actor, shared) == 2, "Withdrawal did not release slot.");
                Pass("Cross-resource slot reservations and arrival transfers conserve both carriers' cargo.");
                sharedInv.RemoveAll(); inventory.RemoveAll();

                // Queries for alternating households must reuse scene scans, and homes far away
                // must not see this chest.
                FamilyWork.Forget(); SceneIndex.Clear(); FamilyHome.AccessibleChests(home); FamilyWork.LooseSupplies(home, home, null, false);
                var scans = SceneIndex.ScanCount; var watch = Stopwatch.StartNew();
                for (int i = 0; i < 20; i++)
                {
                    // The distant points lie 100, 200, up to 2000 units along x. Each is followed
                    // by a query back at home, so the two sets of queries alternate.
                    var distant = home + Vector3.right * (100 + i * 100);
                    Require(!FamilyHome.AccessibleChests(distant).Contains(shared), "Home filtering leaked distant chest.");
                    FamilyWork.LooseSupplies(distant, distant, null, false); FamilyHome.AccessibleChests(home); FamilyWork.LooseSupplies(home, home, null, false);
                }
                // Only the scan count is checked. The elapsed time is written to the report for
                // information only.
                watch.Stop(); Require(SceneIndex.ScanCount == scans, "Alternating households triggered repeated world sweeps.");
                Pass("20 alternating household queries reuse scene scans (" + watch.ElapsedMilliseconds.ToString() + " ms; no FPS claim).");

                var fire = Build("fire_pit", Vector3.back).GetComponent<Fireplace>(); var fuel = fire.GetComponent<ZNetView>().GetZDO();
                // The fire starts with no fuel, and the chest holds 5 wood. Refuel from the
                // actor's spot at home must fail and leave all 5 in the chest.
                fuel.Set(ZDOVars.s_fuel, 0f); sharedInv.AddItem(Cargo("Wood", 5)); FamilyHome.Forget();
                Require(!FamilyHome.Refuel(actor, fire) && sharedInv.CountItems(inbound.m_shared.m_name) == 5, "Fire remotely consumed wood.");

                // Meal and relief are marked done today, and the private chore timer is zeroed, so
                // ChooseChore runs at once and its choice can only come from the empty fire.
                actor.Person.LastMealDay = actor.Person.LastReliefDay = plugin.WorldDays;
                AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actor, 0f);
                actor.ChooseChore();
                Require(actor.Chore == "FetchSupplies", "Autonomous fire fetch not selected: " + actor.Chore);
                // The actor is still at home, not at the chest, so fetching must be refused and
                // take no wood.
                Require(!actor.FetchSupplies(shared) && sharedInv.CountItems(inbound.m_shared.m_name) == 5, "Distant source was consumed.");
                // Emptying the source after BeginSupply must make ContinueSupply give up with
                // nothing carried.
                actor.BeginSupply(fire, shared, inbound, 5); sharedInv.RemoveItem(inbound.m_shared.m_name, 5);
                Require(!actor.ContinueSupply() && inventory.NrOfItems() == 0, "Empty source kept fetch alive.");
                sharedInv.AddItem(Cargo("Wood", 5));
                actor.BeginSupply(fire, shared, inbound, 5);
                // Standing at the chest is not enough while it is set to Group privacy.
                actor.transform.position = shared.transform.position; shared.m_privacy = Container.PrivacySetting.Group;
                Require(!actor.FetchSupplies(shared), "Restricted source was consumed.");
                shared.m_privacy = Container.PrivacySetting.Public;
                Require(actor.BeginSupply(fire, shared, inbound, 5) && actor.FetchSupplies(shared), "Physical wood fetch failed.");
                // After a public fetch, all 5 wood move from chest to pack, and ContinueSupply
                // switches the chore to Fire.
                Require(sharedInv.CountItems(inbound.m_shared.m_name) == 0 && inventory.CountItems(inbound.m_shared.m_name) == 5 && actor.ContinueSupply() && actor.Chore == "Fire", "Fetched wood not carried to fire.");
                // A fire that is already full must end the supply run while the 5 wood stay in the
                // pack.
                fuel.Set(ZDOVars.s_fuel, fire.m_maxFuel);
                Require(!actor.ContinueSupply() && inventory.CountItems(inbound.m_shared.m_name) == 5, "Full fire lost carried fuel.");
                fuel.Set(ZDOVars.s_fuel, 0f); actor.transform.position = fire.transform.position;
                // At the fire, Refuel must use up all 5 carried wood in one call.
                Require(FamilyHome.Refuel(actor, fire) && inventory.CountItems(inbound.m_shared.m_name) == 0, "Carried wood not consumed once.");
                Pass("Chest-fed fire requires physical fetch; distant/locked sources and filled destinations retain supplies.");

                // Setting the last meal day to -1 leaves the actor unfed.
                actor.Person.LastMealDay = -1;
                // Turning off m_requireFire lets the station accept food without a fire next to
                // it.
                var station = Build("piece_cookingstation", Vector3.left).GetComponent<CookingStation>(); station.m_requireFire = false;
                // The first conversion with both a raw and a cooked item is used. The raw item's
                // prefab name supplies the ingredient.
                var cook = station.m_conversion.First(c => c.m_from && c.m_to);
                var recipe = Cargo(cook.m_from.name, 2); sharedInv.AddItem(recipe); FamilyWork.Forget();
                Require(!FamilyWork.StartCooking(actor, station), "Cooking remotely consumed raw food.");
                actor.transform.position = shared.transform.position;
                Require(actor.BeginSupply(station, shared, recipe, 1) && actor.FetchSupplies(shared), "Raw food fetch failed.");
                // A carried ingredient must not appear in the delivery plan as goods for the actor
                // to store.
                Require(DeliveryPlan.Build(actor).Loads.All(l => l.Actor != actor), "Cooking ingredient reserved for outgoing storage.");
                var stationData = station.GetComponent<ZNetView>().GetZDO();
                // Every slot is given the raw item so the station counts as full, and the next
                // line must keep the carried item. The loop after that empties the slots again.
                for (int i = 0; i < station.m_slots.Length; i++) stationData.Set("slot" + i, recipe.m_dropPrefab.name);
                Require(!actor.ContinueSupply() && inventory.CountItems(recipe.m_shared.m_name) == 1, "Filled cooker lost carried ingredient.");
                for (int i = 0; i < station.m_slots.Length; i++) stationData.Set("slot" + i, "");

                // Reloading the pack must keep the carried ingredient.
                actor.SavePack(); actor.CancelSupply(); inventory.RemoveAll(); actor.LoadPack();
                Require(inventory.CountItems(recipe.m_shared.m_name) == 1, "Carried ingredient lost across pack reload.");
                actor.transform.position = station.transform.position;
                // Cooking must take only the carried item and leave the other one in the chest.
                Require(FamilyWork.StartCooking(actor, station) && inventory.CountItems(recipe.m_shared.m_name) == 0 && sharedInv.CountItems(recipe.m_shared.m_name) == 1, "Cooking did not consume only the carried ingredient.");
                // One frame passes before slot0 is read, to give the station time to register the
                // food.
                yield return null;
                Require(stationData.GetString("slot0", "") == recipe.m_dropPrefab.name, "Native station did not receive food.");
                var source2 = Build("piece_chest_wood", Vector3.right * 3).GetComponent<Container>();
                source2.GetInventory().AddItem(Cargo(recipe.m_dropPrefab.name, 1)); FamilyHome.Forget();
                Require(actor.BeginSupply(station, source2, recipe, 1), "Destroyed-source setup failed.");
                // The source chest is destroyed after BeginSupply, and one frame is allowed for
                // the removal. The supply run must then stop with an empty pack.
                ZNetScene.instance.Destroy(source2.gameObject); yield return null;
                Require(!actor.ContinueSupply() && inventory.NrOfItems() == 0, "Destroyed source kept fetch alive.");
                Pass("Cooking fetches and carries one ingredient, survives filled stations/pack reload and cancels destroyed sources.");
                actor.CancelSupply(); inventory.RemoveAll();

                // With a small carry capacity only part of a heavy ground stack is picked up.
                FamilyStockpile.Data(pile).Set("dynasties.stockpile.count", 0);
                // With capacity 20, a club and 8 wood already in the pack, and 50 wood on the
                // ground, the check expects exactly one more wood. That makes 9 in the pack and 49
                // left on the ground, with the weight within capacity.
                plugin.CarryCapacity.Value = 20f; inventory.AddItem(Cargo("Club", 1)); inventory.AddItem(Cargo("Wood", 8));
                var ground = ItemDrop.DropItem(Cargo("Wood", 50), 50, home, Quaternion.identity);
                fixtures.Add(ground.gameObject);
                bool altered = FamilyWork.Gather(actor, ground) && inventory.CountItems(inbound.m_shared.m_name) == 9 && ground.m_itemData.m_stack == 49 && actor.PackWeight <= actor.Capacity;
                Require(altered, "Weight-limited partial pickup failed conservation: capacity=" + actor.Capacity + ", weight=" + actor.PackWeight + ", wood=" + inventory.CountItems(inbound.m_shared.m_name) + ", ground=" + ground.m_itemData.m_stack);
                // A second gather at the same limit must fail and leave the 49 on the ground
                // untouched.
                Require(!FamilyWork.Gather(actor, ground) && ground.m_itemData.m_stack == 49, "Overweight pickup changed remainder.");
                plugin.CarryCapacity.Value = capacity; inventory.RemoveAll();
                // With normal capacity and an empty pack, all 49 must be taken, and the ground
                // object must be destroyed, as Unity's null check shows.
                Require(FamilyWork.Gather(actor, ground) && inventory.CountItems(inbound.m_shared.m_name) == 49 && !ground, "Available stack was not collected.");
                Pass("Heavy stacks obey remaining carry weight and larger resource batches; ground remainder conserved. DYNASTIES_DELIVERY_PASSED");
            }
            finally
            {
                // This block runs whether the checks finish or Require throws, and undoes the
                // setup so the actor and world go back to their earlier state.
                actor.CancelSupply(); actor.Person.Works = works; actor.Person.Order = order; actor.transform.position = start; actor.Chore = "";
                actor.ChorePoint = null; plugin.CarryCapacity.Value = capacity;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, night); inventory.RemoveAll();
                foreach (var item in packed) inventory.AddItem(item);
                // test stays null if the helper lookup failed, and the Unity bool check then skips
                // Despawn. The Id and Person are removed from the tables either way.
                actor.SavePack(); if (test) test.Despawn(); plugin.Actors.Remove(worker.Id);
                plugin.Family.People.Remove(worker);
                foreach (var fixture in fixtures) if (fixture) ZNetScene.instance.Destroy(fixture);
                FamilyHome.Forget(); FamilyWork.Forget(); FamilyStockpile.Forget();
            }
        }
        /// <summary>
        /// Builds an item from a GearSlot that sets only the prefab, then overwrites the stack size
        /// with count without checking it against the item's maximum stack.
        /// </summary>
        internal static ItemDrop.ItemData Cargo(string prefab, int count = 1)
        {
            var item = FamilyGear.Build(new GearSlot { Prefab = prefab });
            item.m_stack = count;
            return item;
        }
    }
}

/*
 * An off-screen household member whose order is "Home" can eat a ready meal or restore a worn
 * tool, using a care plan captured from the live actor. Capture records reachable home chests and
 * workshops, Validate rejects a stored plan out of bounds, and Tick chooses at most one task per
 * call. Tick banks labour through Clock and applies the result through Commit, which clears the
 * progress in the same transaction that moves items. RemoteCareTransferValidation stages an
 * interrupted pantry meal, saves only the world or only the player profile, and on a relaunch
 * checks that recovery applied the meal exactly once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor {
    internal static class RemoteCare {
        private static DynastyPlugin Plugin { get { return DynastyPlugin.Instance; } }
        /// <summary>
        /// Throws rather than repairing. Pantry and home keys must be 32-digit Guids in "N" form,
        /// and grids must be 1 to 32 cells per side. Lists are capped at 32 pantries and 8
        /// workshops, and the plan's Worker must equal the given person.
        /// </summary>
        internal static void Validate(RemoteCarePlan care, string person) {
            if (care == null || care.Worker != person || care.Pantries == null || care.Pantries.Count > 32 || care.Pantries.Any(p => p == null || !Guid.TryParseExact(p.Key, "N", out Guid _) || !Guid.TryParseExact(p.Home, "N", out Guid _) || p.Width < 1 || p.Width > 32 || p.Height < 1 || p.Height > 32 || !Finite(p.Point)) || care.Workshops == null || care.Workshops.Count > 8) throw new InvalidOperationException("Invalid remembered household care; property preserved");
            foreach (RemoteWorkshop shop in care.Workshops) RemoteJobs.ValidateWorkshop(shop);
            RemoteHouseholdRequests.Validate(care);
        }
        /// <summary>
        /// A NaN or infinite component in any axis fails the whole point.
        /// </summary>
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z); }
        /// <summary>
        /// Takes at most 32 accessible chests around the home and keeps only those with a walk
        /// route from the actor's current position. The stored Point is later the walking target
        /// and the basis of the labour cost.
        /// </summary>
        internal static RemoteCarePlan Capture(FamilyActor actor) {
            Person p = actor.Person;
            RemoteCarePlan care = new RemoteCarePlan { Worker = p.Id, Creator = Player.m_localPlayer.GetPlayerID(), Workshops = RemoteJobs.CaptureWorkshops(actor) };
            HouseholdSite home = Plugin.Family.HomeOf(p);
            // With no home, no pantries are added, but workshops and household requests are still
            // captured.
            if (home != null) foreach (Container container in FamilyHome.AccessibleChests(Settlement.Position(home)).Take(32)) {
                    Vector3 point = FamilyHome.ContainerPoint(container, actor.transform.position);
                    if (!Cottage.WalkRoute(actor.transform.position, point)) continue;
                    ZDO data = container.GetComponent<ZNetView>().GetZDO();
                    care.Pantries.Add(new RemotePantry { Key = BackgroundTimber.Identify(data), Home = home.Id, Creator = data.GetLong("creator", 0), Width = container.GetInventory().GetWidth(), Height = container.GetInventory().GetHeight(), Point = point });
                }
            RemoteHouseholdRequests.Capture(actor, care);
            return care;
        }
        /// <summary>
        /// Returns null unless every stored fact still holds. The home must be unchanged, the
        /// object must resolve, must not be private and must not be loaded in the scene. Its
        /// creator must match, it must still be tied to a home storage fixture, the creator must
        /// have access, and its prefab must still be a container.
        /// </summary>
        internal static ZDO Pantry(Person p, RemotePantry pantry, long creator) {
            HouseholdSite home = Plugin.Family.HomeOf(p);
            ZDO data = BackgroundTimber.Resolve(pantry.Key);
            return (home?.Id != pantry.Home || data == null || PlayerHomeStorage.Private(data) || (bool)ZNetScene.instance.FindInstance(data.m_uid) || data.GetLong("creator", 0) != pantry.Creator || !home.Storage.Any(f => f.Key == data.GetString("dimensional.valheim.dynasties.home-fixture", "")) || !RemoteJobs.Access(data, creator) || ZNetScene.instance.GetPrefab(data.GetPrefab())?.GetComponent<Container>() == null) ? null : data;
        }
        /// <summary>
        /// A new task restarts the clock and returns false, so no task completes on its first call.
        /// Labour grows by played seconds elapsed, capped at 600. For a cost of 7 first seen at
        /// t=100, a call at 104 banks 4 and returns false; at 108 it banks 8 and returns true.
        /// </summary>
        private static bool Clock(Person p, RememberedOffers memory, string task, double cost) {
            double now = Plugin.Family.PlayedSeconds;
            if (memory.CareTask != task) { memory.CareTask = task; memory.CareClock = now; memory.CareLabor = 0; memory.Chosen = ""; memory.Arrive = 0; return false; }
            memory.CareLabor = Math.Min(600, memory.CareLabor + Math.Max(0, now - memory.CareClock)); memory.CareClock = now; return memory.CareLabor >= cost;
        }
        /// <summary>
        /// Progress is zeroed inside the same wallet that carries the new inventory, gear, meal day
        /// and position, so a recovered write cannot replay banked labour. Without patches only the
        /// character side is written.
        /// </summary>
        private static void Commit(Person p, RememberedOffers memory, Inventory personal, List<GearSlot> gear, List<RemotePatch> patches, Vector3? at = null, double? meal = null) {
            memory.CareTask = ""; memory.CareClock = memory.CareLabor = 0; memory.Chosen = ""; memory.Arrive = 0;
            RemoteWallet after = RemoteTransactions.Capture(p); after.Personal = RemoteTransactions.Json(RemoteCottages.Save(personal)); after.Gear = RemoteTransactions.Json(gear); after.Offers = RemoteTransactions.Json(memory); if (meal.HasValue) after.Meal = meal.Value; if (at.HasValue) { after.X = at.Value.x; after.Y = at.Value.y; after.Z = at.Value.z; }
            if (patches.Count > 0) RemoteTransactions.Execute(p, patches, after); else RemoteTransactions.CharacterOnly(p, after);
        }
        /// <summary>
        /// Returns true when it advanced or finished a task this call. It returns false when
        /// nothing applies, after clearing any stale task.
        /// </summary>
        internal static bool Tick(Person p, RememberedOffers memory) {
            FamilyState f = Plugin.Family; RemoteCarePlan care = memory.Care;
            // Any blocking condition, including an accepted request for this worker, drops partial
            // progress so labour is not kept across interruptions.
            if (care == null || p.Order != "Home" || p.ArrivalPending || p.BuildingHome || p.HomeSite != null || p.RecoverySeconds > 0 || p.HealthFraction < .5f || f.Requests.Any(q => q.Worker == p.Id && q.State == "Accepted")) { if (memory.CareTask != "") { memory.CareTask = ""; memory.CareClock = memory.CareLabor = 0; RemoteOffers.Save(p, memory); } return false; }
            // Household requests are handled before meals and tools.
            if (RemoteHouseholdRequests.Tick(p, memory)) return true;
            // Personal stock is rebuilt as a 4x2 grid. Gear is copied through a JSON round-trip so
            // edits stay local until Commit saves them.
            Inventory stock = RemoteCottages.Inventory(p.Personal, 4, 2); List<GearSlot> gear = JsonConvert.DeserializeObject<List<GearSlot>>(RemoteTransactions.Json(p.Gear));
            // The worker's own ready meal costs a flat 2 seconds; otherwise pantries are tried
            // nearest first. Walking cost is distance minus 1 (not below 0) plus 2, so a pantry 11
            // units away costs 12 seconds. The pantry key is in the task name, so switching
            // pantries restarts the clock. A hungry worker with no meal returns false and skips
            // tool work.
            if (FamilyState.WantsAMeal(p, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) { ItemDrop.ItemData own = RemoteJobs.Meal(p, stock); if (own != null) { if (!Clock(p, memory, "Eating my own ready meal", 2)) { RemoteOffers.Save(p, memory); return true; } stock.RemoveItem(own, 1); Commit(p, memory, stock, gear, new List<RemotePatch>(), null, HouseholdEconomyRules.AfterMealDay(Plugin.WorldDays)); return true; } foreach (RemotePantry pantry in care.Pantries.OrderBy(c => Vector3.Distance(new Vector3(p.X, p.Y, p.Z), c.Point))) { ZDO data = Pantry(p, pantry, care.Creator); if (data == null) continue; Inventory pantryStock = RemoteCottages.Container(data, pantry.Width, pantry.Height); ItemDrop.ItemData meal = RemoteJobs.Meal(p, pantryStock); if (meal == null) continue; double cost = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), pantry.Point) - 1) + 2; if (!Clock(p, memory, "Walking to my household pantry " + pantry.Key, cost)) { RemoteOffers.Save(p, memory); return true; } RemotePatch patch = new RemotePatch { Key = pantry.Key, Field = "items", Prefab = data.GetPrefab() }; patch.Before = RemoteTransactions.Read(patch); pantryStock.RemoveItem(meal, 1); patch.After = RemoteCottages.Items(pantryStock); Commit(p, memory, stock, gear, new List<RemotePatch> { patch }, pantry.Point, HouseholdEconomyRules.AfterMealDay(Plugin.WorldDays)); return true; } if (memory.CareTask != "") { memory.CareTask = ""; memory.CareClock = memory.CareLabor = 0; RemoteOffers.Save(p, memory); } return false; }
            // Only working adults below elder age act, and only in daytime. Candidate tools come
            // from gear slots and personal stock, and the nearest valid workshop that fits one of
            // them is used. Durability is set to its maximum; a gear tool is written back into its
            // slot, while a stock item is changed in place and saved through Commit's personal
            // inventory.
            if (p.Works && p.Age >= 18 && p.Age < Plugin.ElderAge.Value && !EnvMan.IsNight()) { var tools = gear.Select(g => (tool: FamilyGear.Build(g), slot: (GearSlot)g)).Concat(stock.GetAllItems().Select(i => (tool: i, slot: (GearSlot)null))).Where(t => t.tool != null && ToolMaintenance.Needs(t.tool)).ToArray(); foreach (RemoteWorkshop shop in care.Workshops.OrderBy(w => Vector3.Distance(new Vector3(p.X, p.Y, p.Z), w.Point))) { var t = tools.FirstOrDefault(c => ToolMaintenance.Compatible(c.tool, shop.Name, 1)); if (t.tool == null || !RemoteJobs.WorkshopValid(shop, care.Creator)) continue; double cost = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), shop.Point) - 1) + 2; if (!Clock(p, memory, "Maintaining my own tool " + shop.Key, cost)) { RemoteOffers.Save(p, memory); return true; } t.tool.m_durability = t.tool.GetMaxDurability(); if (t.slot != null) t.slot.Data = FamilyGear.SaveItem(t.tool); Commit(p, memory, stock, gear, new List<RemotePatch>(), shop.Point); return true; } }
            if (memory.CareTask != "") { memory.CareTask = ""; memory.CareClock = memory.CareLabor = 0; RemoteOffers.Save(p, memory); } return false;
        }
    }
    /// <summary>
    /// Runs only in an isolated test session and writes a PASS or FAIL line for each check.
    /// </summary>
    internal static class RemoteCareTransferValidation {
        private static string Report { get { return Path.Combine(Paths.GameRootPath, "remote-care-transfer-validation.txt"); } }
        private static string Saved { get { return Path.Combine(Paths.GameRootPath, "remote-care-transfer-scenario.json"); } }
        /// <summary>
        /// A failure is logged first and then thrown, which ends the coroutine at that check.
        /// </summary>
        private static void Check(bool ok, string text) { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n"); if (!ok) throw new InvalidOperationException(text); }
        /// <summary>
        /// Counts stack units, not item entries, and skips crops, reserved items and foods the
        /// person may not eat.
        /// </summary>
        private static int Meals(Person p, Inventory stock) { return stock.GetAllItems().Where(i => !FarmMarker.Crops.Contains(FamilyGear.PrefabName(i)) && !BoardJobs.Reserved(i) && FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack); }
        /// <summary>
        /// Compares live state with the scenario saved before the simulated interruption.
        /// </summary>
        private static void Verify(Scenario s) {
            Person p = DynastyPlugin.Instance.Family.People.Single(q => q.Id == s.Person);
            Check(Math.Abs(p.LastMealDay - s.Fed) < .000001, "Interrupted household meal advances the NPC's actual meal clock exactly once");
            Check(Meals(p, RemoteCottages.Container(BackgroundTimber.Resolve(s.Pantry), s.Width, s.Height)) == s.Meals - 1, "Exactly one actual native pantry portion is consumed after recovery");
            Check(RemoteTransactions.Json(p.Personal) == s.Personal && RemoteTransactions.Json(p.Pack) == s.Pack && RemoteTransactions.Json(p.Gear) == s.Gear, "Private funds, work cargo, owned gear and all native metadata remain unchanged");
            RememberedOffers memory = RemoteOffers.Read(p); Check(memory.CareTask == "" && memory.CareLabor == 0 && memory.CareClock == 0, "Care progress commits with consumption and cannot replay banked labour");
        }
        internal static IEnumerator Run() {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            DynastyPlugin plugin = DynastyPlugin.Instance; FamilyState f = plugin.Family; Player player = Player.m_localPlayer; player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0;
            // The relaunch path recovers twice to show a second recovery changes nothing. After
            // persisting and waiting for both native saves, it expects the board journal to be
            // fully compacted.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-remote-care-transfer-recover")) {
                Scenario s = JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved));
                Check(BoardTransferRecovery.Recover(), "Idle care split-save intent recovers before new decisions");
                Verify(s);
                Check(BoardTransferRecovery.Recover(), "Repeated idle care recovery is idempotent");
                Verify(s);
                plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline(); yield return new WaitForSeconds(5);
                Check(BoardTransferRecovery.Recover(), "Idle care remains consistent after both native acknowledgements");
                Verify(s); WageLedger compact = new WageJournal(Path.Combine(Paths.ConfigPath, "ZalvaTor", "transactions"), f.World, player.GetPlayerID(), "board").Load();
                Check(compact.Entries.Count == 0 && compact.Floor == compact.Last, "Idle care compacts only after both native writers acknowledge it");
                File.AppendAllText(Report, "REMOTE_CARE_TRANSFER_RECOVERED " + s.Side + "\n"); Application.Quit(); yield break;
            }
            // Every resident is told to stay and every actor is frozen, so no other decision can
            // touch the staged state.
            foreach (Person r in f.Residents) r.Order = "Stay"; foreach (FamilyActor actor in plugin.Actors.Values) { actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true; }
            Person worker = f.People.Single(p => p.Id == Player.m_localPlayer.m_customData["remote.offers.worker"]);
            RememberedOffers memory = RemoteOffers.Read(worker);
            Check(memory.Care != null, "Original actual household care survey exists");
            // First throws if no remembered pantry passes the Pantry checks.
            RemotePantry pantry = memory.Care.Pantries.First(c => RemoteCare.Pantry(worker, c, memory.Care.Creator) != null);
            ZDO pantryData = BackgroundTimber.Resolve(pantry.Key);
            Inventory pantryStock = RemoteCottages.Container(pantryData, pantry.Width, pantry.Height);
            ItemDrop.ItemData food = RemoteJobs.Meal(worker, pantryStock);
            Check(food != null, "Actual permitted native pantry meal is available before the baseline");
            string side = Environment.GetCommandLineArgs().Contains("-dynasties-remote-care-transfer-world-only") ? "world-only" : "character-only";
            // Puts the last meal just over one meal interval ago, so the worker counts as hungry.
            worker.LastMealDay = plugin.WorldDays - plugin.DaysBetweenMeals.Value - .001;
            // Banks 2 seconds of labour on a task so the check can prove Commit clears it.
            memory.CareTask = "Interrupted household meal"; memory.CareClock = f.PlayedSeconds; memory.CareLabor = 2;
            memory.Chosen = ""; memory.Arrive = 0; RemoteOffers.Save(worker, memory);
            // Snapshots the pantry count and the worker's personal, pack and gear data before the
            // meal is taken.
            Scenario scenario = new Scenario { Person = worker.Id, Pantry = pantry.Key, Width = pantry.Width, Height = pantry.Height, Side = side, Meals = Meals(worker, pantryStock), Personal = RemoteTransactions.Json(worker.Personal), Pack = RemoteTransactions.Json(worker.Pack), Gear = RemoteTransactions.Json(worker.Gear), Fed = HouseholdEconomyRules.AfterMealDay(plugin.WorldDays) };
            // Builds by hand the same wallet and pantry patch that Commit and Tick would produce.
            RemoteWallet after = RemoteTransactions.Capture(worker);
            after.Meal = scenario.Fed; after.X = pantry.Point.x; after.Y = pantry.Point.y; after.Z = pantry.Point.z;
            memory.CareTask = ""; memory.CareClock = memory.CareLabor = 0; after.Offers = RemoteTransactions.Json(memory);
            RemotePatch succeeded = new RemotePatch { Key = pantry.Key, Field = "items", Prefab = pantryData.GetPrefab() }; succeeded.Before = RemoteTransactions.Read(succeeded); pantryStock.RemoveItem(food, 1); succeeded.After = RemoteCottages.Items(pantryStock);
            RemoteTransactions.Execute(worker, new List<RemotePatch> { succeeded }, after); Verify(scenario); File.WriteAllText(Saved, JsonConvert.SerializeObject(scenario)); plugin.Persist();
            // Only one of the two native saves is written, leaving the other side behind for
            // recovery to reconcile.
            if (side == "world-only") ZNet.instance.Save(true, false, false); else Game.instance.SavePlayerProfile(true, false);
            // After the ready marker the coroutine waits forever and never finishes on its own.
            yield return new WaitForSeconds(5); File.AppendAllText(Report, "REMOTE_CARE_CRASH_READY " + side + "\n");
            while (true) yield return new WaitForSeconds(1);
        }
        /// <summary>
        /// Saved to JSON between launches; Meals is the portion count before consumption, and Fed
        /// is the meal day expected after it.
        /// </summary>
        private sealed class Scenario { public string Person=""; public string Pantry=""; public int Width, Height; public string Side=""; public int Meals; public string Personal="", Pack="", Gear=""; public double Fed; }
    }
}

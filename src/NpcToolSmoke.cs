/*
 * Runs an in-game smoke test of NPC work-tool buying, checks whether the player's settler offering
 * can start, and keeps ore-only chests limited to stone and ore. The test coroutine runs across
 * two launches. The first launch sets up a buyer and a seller, checks each purchase rule in order,
 * then saves and quits. The second launch sees the saved buyer and checks that coins, gear and
 * item data came back. The chest rule works through Harmony prefixes on the Inventory add methods.
 * A per-inventory counter lifts the rule while Load runs.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZalvaTor
{
    internal static class NpcToolSmoke
    {
        private sealed class TestContext
        {
            public string report;
            public FamilyActor Buyer;
            public FamilyActor Seller;

            /// <summary>
            /// Writes a PASS or FAIL line to the report, then throws on failure, so the run stops
            /// at the first failing check and earlier lines stay in the file.
            /// </summary>
            internal void Check(bool ok, string message)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
                if (!ok) throw new Exception(message);
            }

            internal bool BothHaveTool(string kind) { return VillageBarter.HasTool(Buyer, kind, 0) && VillageBarter.HasTool(Seller, kind, 0); }
        }

        /// <summary>
        /// Chooses its phase from the saved state: a buyer with TradeRevision 3 exists only after
        /// the first phase has finished its three purchases and saved. Both phases call
        /// Application.Quit.
        /// </summary>
        internal static System.Collections.IEnumerator Run()
        {
            var context = new TestContext();
            var plugin = DynastyPlugin.Instance;
            var state = plugin.Family;
            context.report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-npc-tool-test.txt");
            // Stops every resident's behaviour and targeting so nothing else trades or moves while
            // the test runs.
            foreach (var disabled in plugin.Actors.Values)
            {
                disabled.enabled = false;
                disabled.Brain.enabled = false;
                disabled.Brain.ClearTarget();
            }
            var reloadedBuyer = state.Residents.FirstOrDefault(p => p.Name == "Tool purchase buyer");
            if (reloadedBuyer != null && reloadedBuyer.TradeRevision == 3)
            {
                var buyerActor = plugin.Actors[reloadedBuyer.Id];
                var sellerActor = plugin.Actors[state.Residents.Single(p => p.Name == "Tool purchase seller").Id];
                // Gear is applied before reading the inventories, so equipped items are in place
                // for the checks below.
                buyerActor.ApplyGear();
                sellerActor.ApplyGear();
                // The diagnostic line is written before any check, so it stays in the report even
                // if a check throws.
                File.AppendAllText(context.report,
                    "DIAG private=" + string.Join(",", buyerActor.PersonalInventory.GetAllItems().Select(i => FamilyGear.PrefabName(i))) +
                    " pack=" + string.Join(",", buyerActor.Pack.GetInventory().GetAllItems().Select(i => FamilyGear.PrefabName(i))) +
                    " body=" + string.Join(",", buyerActor.Body.GetInventory().GetAllItems().Select(i => FamilyGear.PrefabName(i))) +
                    " savedGear=" + string.Join(",", reloadedBuyer.Gear.Select(g => g.Slot + ":" + g.Prefab)) + "\n");
                context.Check(new[] { "Axe", "Pickaxe", "Cultivator" }.All(kind => VillageBarter.HasTool(buyerActor, kind, 0)), "Fresh process preserves all three purchased tool kinds across private inventory and equipped gear.");
                // The two residents started with 100 coins in total. At least 4 must stay with the
                // buyer, matching the meal reserve checked in the first phase.
                context.Check(buyerActor.PersonalCoins + sellerActor.PersonalCoins == 100 && buyerActor.PersonalCoins >= 4 &&
                        sellerActor.Person.TradeRevision == 3, "Fresh process preserves actual coins, food money and both transaction revisions.");
                context.Check(reloadedBuyer.NextToolPurchase > 0 && reloadedBuyer.Worn("Tool")?.Personal == true && !buyerActor.TryBuyWorkTool(),
                    "Reloaded worker keeps personally owned equipped tool and does not purchase again.");
                var reloaded = buyerActor.PersonalInventory.GetAllItems().Single(i => VillageBarter.ToolKind(i) == "Axe");
                const string fixtureKey = "dynasties.tool.fixture";
                // Quality 2, durability at 35% of max and the fixture value all come from how the
                // first phase built the seller's axe with Item.
                context.Check(reloaded.m_quality == 2 && reloaded.m_customData.TryGetValue(fixtureKey, out var fixture) && fixture == "seller" && reloaded.m_durability < reloaded.GetMaxDurability(),
                    "Purchased quality, wear and metadata persist across restart.");
                File.AppendAllText(context.report, "NPC_TOOL_RELOAD_PASSED\n");
                Application.Quit();
                yield break;
            }
            // WriteAllText truncates the report, so each first-phase run starts a fresh file.
            File.WriteAllText(context.report, "Native nearby work-tool purchases.\n");
            // Clears fixture residents left by an earlier run, along with their actors and bonds.
            // ToArray copies the matches because People is changed inside the loop.
            foreach (var old in state.People.Where(p => p.Name == "Tool purchase buyer" || p.Name == "Tool purchase seller").ToArray())
            {
                if (plugin.Actors.TryGetValue(old.Id, out var actor)) { actor.Despawn(); plugin.Actors.Remove(old.Id); }
                state.Bonds.RemoveAll(b => b.A == old.Id || b.B == old.Id);
                state.People.Remove(old);
            }
            // Places the pair 40 units from home, snapped 0.1 above the floor height that
            // FindFloor returns.
            var point = plugin.Home + Vector3.right * 40f;
            ZoneSystem.instance.FindFloor(point, out var floor);
            point.y = floor + 0.1f;
            var buyer = new Person { Name = "Tool purchase buyer", Age = 25, Order = "Home", Works = true,
                WorkPriority = "Woodcutter", LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays,
                X = point.x, Y = point.y, Z = point.z };
            var seller = new Person { Name = "Tool purchase seller", Age = 25, Order = "Stay", Works = false,
                LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays, X = point.x, Y = point.y,
                Z = point.z + 2f };
            state.People.Add(buyer); state.People.Add(seller);
            plugin.RefreshActors();
            context.Buyer = plugin.Actors[buyer.Id]; context.Seller = plugin.Actors[seller.Id];
            // Disables the actors again, now including the two new ones, and makes their
            // rigidbodies kinematic so physics cannot push them apart.
            foreach (var actor in plugin.Actors.Values)
            {
                actor.enabled = false; actor.Brain.enabled = false; actor.Brain.ClearTarget();
                actor.GetComponent<Rigidbody>().isKinematic = true;
            }
            context.Buyer.transform.position = point;
            context.Seller.transform.position = point + Vector3.forward * 2f;
            // Syncs transforms so the Linecast below sees the positions just set.
            Physics.SyncTransforms();
            var stoneAxe = Item("AxeStone", 1, 2);
            stoneAxe.m_durability = stoneAxe.GetMaxDurability() * 0.35f;
            context.Check(context.Buyer.PersonalInventory.AddItem(Item("Coins", 100)) &&
                    context.Seller.PersonalInventory.AddItem(stoneAxe),
                "Disposable residents own real coins and a quality-two worn axe.");
            context.Check(!Physics.Linecast(context.Buyer.transform.position + Vector3.up,
                    context.Seller.transform.position + Vector3.up, LayerMask.GetMask("piece", "Default", "static_solid")),
                "Tool inventory cases begin with an unobstructed exchange route.");
            // The seller owns only one axe at this point, so the sale is refused and the buyer
            // keeps all 100 coins.
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null) && context.Buyer.PersonalCoins == 100,
                "Seller protects the last usable axe.");
            // A spare with zero durability does not count as usable, so the seller still refuses.
            var broken = Item("AxeStone");
            broken.m_durability = 0;
            context.Seller.PersonalInventory.AddItem(broken);
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null),
                "Broken spare cannot justify selling the only usable axe.");
            // Repairing the spare gives the seller two usable axes. Removing 100 minus the price
            // leaves the buyer with exactly the price, which breaks the four-coin reserve. Single
            // assumes coins are the buyer's only item.
            broken.m_durability = broken.GetMaxDurability();
            var removableCoin = context.Buyer.PersonalInventory.GetAllItems().Single();
            context.Buyer.PersonalInventory.RemoveItem(removableCoin, 100 - VillageBarter.Price(stoneAxe));
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null),
                "Worker keeps four coins for two reference-price meals.");
            // Tops the buyer back up to 100 coins.
            context.Buyer.PersonalInventory.AddItem(Item("Coins", 100 - context.Buyer.PersonalCoins));
            // A meal day far in the past marks the buyer as hungry.
            buyer.LastMealDay = -100;
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null),
                "Hungry worker does not spend coins on a tool first.");
            buyer.LastMealDay = plugin.WorldDays;
            buyer.HomeProject = "tool-fixture";
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null),
                "Reserved home builder does not shop for unrelated work tools.");
            buyer.HomeProject = "";
            while (context.Buyer.PersonalInventory.HaveEmptySlot()) context.Buyer.PersonalInventory.AddItem(Item("Hammer"));
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null) && context.Buyer.PersonalCoins == 100,
                "Full buyer inventory leaves actual coins and tools unchanged.");
            foreach (var filler in context.Buyer.PersonalInventory.GetAllItems().Where(i =>
                         FamilyGear.PrefabName(i) == "Hammer").ToArray()) context.Buyer.PersonalInventory.RemoveItem(filler);
            var price = VillageBarter.Price(stoneAxe);
            // This is the first purchase allowed. Exactly the worn axe's price moves from buyer to
            // seller.
            context.Check(VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null) && context.Buyer.PersonalCoins == 100 - price &&
                    context.Seller.PersonalCoins == price,
                "Nearby worker buys actual surplus axe at its worn-quality reference price.");
            // A second attempt is refused because the buyer now owns an axe, and the seller still
            // holds the repaired spare.
            context.Check(!VillageBarter.BuyTool(context.Buyer, context.Seller, "Axe", null, null) && VillageBarter.HasTool(context.Seller, "Axe", 0),
                "Owned axe prevents duplicate purchase and seller keeps a usable axe.");
            // Two of each kind go to the seller, so one usable tool of each kind is left after
            // each sale.
            foreach (var second in new[] { "PickaxeAntler", "Cultivator" })
            {
                context.Seller.PersonalInventory.AddItem(Item(second));
                context.Seller.PersonalInventory.AddItem(Item(second));
            }
            buyer.WorkPriority = "Stonecutter";
            buyer.NextToolPurchase = 0;
            // Forces midday and clears the private night flag and chore timer through reflection,
            // so ChooseChore acts right away instead of waiting.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(context.Buyer, 0f);
            context.Buyer.ChooseChore();
            // Revision 2 means two trades so far, the axe and now the pickaxe. The equipped tool
            // slot must hold a personally owned pickaxe.
            context.Check(buyer.TradeRevision == 2 && FamilyGear.Build(buyer.Worn("Tool")) is { } tool &&
                    VillageBarter.ToolKind(tool) == "Pickaxe" && buyer.Worn("Tool").Personal,
                "Needs planner autonomously buys and equips a personally owned pickaxe.");
            buyer.WorkPriority = "Farmer";
            buyer.NextToolPurchase = 0;
            // Calls the purchase directly, without the chore planner. The cultivator becomes the
            // third trade, so the revision is 3.
            context.Check(context.Buyer.TryBuyWorkTool() && FamilyGear.Build(buyer.Worn("Tool")) is { } hoe &&
                    VillageBarter.ToolKind(hoe) == "Cultivator" && buyer.TradeRevision == 3,
                "Farmer buys and equips a real cultivator, preserving the replaced private pickaxe.");
            // After three sales the coins still sum to 100, and each resident keeps a usable tool
            // of every kind.
            context.Check(context.Buyer.PersonalCoins + context.Seller.PersonalCoins == 100 && context.Buyer.PersonalCoins >= 4 && new[] { "Axe", "Pickaxe", "Cultivator" }.All(context.BothHaveTool),
                "All three purchases conserve money and reserve a usable seller tool of every kind.");
            // Saves the packs, validates and persists the family state, then saves the profile and
            // the world, so the next launch takes the reload branch.
            context.Buyer.SavePack(); context.Seller.SavePack();
            state.Validate();
            plugin.Persist();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            File.AppendAllText(context.report, "NPC_TOOL_PASSED\n");
            Application.Quit();
        }

        /// <summary>
        /// Builds an item through FamilyGear.Build and tags it with the fixture key. The reload
        /// phase reads that key back to prove custom data was saved.
        /// </summary>
        internal static ItemDrop.ItemData Item(string name, int quantity = 1, int quality = 1)
        {
            var entry = FamilyGear.Build(new PackItem { Prefab = name, Stack = quantity, Quality = quality });
            entry.m_customData["dynasties.tool.fixture"] = "seller";
            return entry;
        }
    }
    internal static class Offering
    {
        internal static readonly (string Prefab, int Quantity, string Label)[] Recipe =
        {
            ("TrophyDeer", 1, "deer trophy"),
            ("CookedDeerMeat", 2, "cooked deer meat"),
            ("Raspberry", 5, "raspberries")
        };
        internal static readonly (string Prefab, int Quantity, string Label)[] ResidentRecipe =
        {
            ("Wood", 10, "wood"),
            ("Stone", 5, "stone"),
            ("Raspberry", 5, "raspberries"),
            ("Mushroom", 5, "mushrooms")
        };

        /// <summary>
        /// Joins the recipe as quantity and label, giving "1 deer trophy, 2 cooked deer meat, 5
        /// raspberries".
        /// </summary>
        internal static string Description => string.Join(", ",
            Recipe.Select(r => r.Quantity + " " + r.Label));

        /// <summary>
        /// Returns an empty string when the offering can proceed. Otherwise it returns the first
        /// blocking reason, checked in order: play state, recruitment reserves, networked play,
        /// arrival point, then the recipe items the player holds.
        /// </summary>
        internal static string Readiness(bool guest)
        {
            var plugin = DynastyPlugin.Instance;
            var state = plugin.Family;
            if (!plugin.CanPlay || state == null) return "Begin your dynasty first.";
            var reserves = state.RecruitmentReadiness(guest, plugin.WorldDays);
            if (reserves != "") return reserves;
            if (plugin.Network.Networked) return "Autonomous settler arrivals currently require solo play.";
            // Only InvalidOperationException is turned into a message; any other exception
            // propagates to the caller.
            try { SummonAltar.RequireArrivalPoint(); }
            catch (InvalidOperationException exception) { return exception.Message; }
            return Recipe.All(r => plugin.Has(r.Prefab, r.Quantity)) ? ""
                : "The offering needs " + Description + ".";
        }
    }
    /// <summary>
    /// Limits registered ore-only chests to stone and ore loot. Items loading from a save are let
    /// through.
    /// </summary>
    internal static class OreChestStorage
    {
        private sealed class State
        {
            internal MiningMarker Marker;
            internal int Loading;
        }

        /// <summary>
        /// Keys state by inventory without keeping the inventory alive; an entry goes away once its
        /// inventory is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, State> Inventories = new ConditionalWeakTable<Inventory, State>();

        /// <summary>
        /// Registers only markers with OreOnly set whose object has a Container. Registering again
        /// reuses the existing State and replaces its marker.
        /// </summary>
        internal static void Register(MiningMarker marker)
        {
            var container = marker.GetComponent<Container>();
            var inventory = container ? container.GetInventory() : null;
            if (marker.OreOnly && inventory != null)
                Inventories.GetValue(inventory, _ => new State()).Marker = marker;
        }

        /// <summary>
        /// A null item or a missing drop prefab converts to false through Unity's object truth
        /// test, so such items are refused.
        /// </summary>
        internal static bool Accepts(ItemDrop.ItemData item)
        {
            var prefab = item?.m_dropPrefab;
            return prefab && (prefab.name == "Stone" || FamilyMining.OreLoot(prefab.name));
        }

        /// <summary>
        /// A destroyed marker, a marker no longer ore-only, or a Load in progress all leave the
        /// inventory unrestricted.
        /// </summary>
        private static bool Restricted(Inventory inventory)
        {
            return Inventories.TryGetValue(inventory, out var state) &&
                   state.Marker && state.Marker.OreOnly && state.Loading == 0;
        }

        [HarmonyPatch]
        private static class Insertion
        {
            /// <summary>
            /// Patches every AddItem and CanAddItem overload that returns bool and takes ItemData
            /// as its first parameter.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => (m.Name == "AddItem" || m.Name == "CanAddItem") &&
                                m.ReturnType == typeof(bool) && m.GetParameters().Length > 0 &&
                                m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));
            }

            /// <summary>
            /// Returning false skips the original method and reports false to the caller, so a
            /// refused item is never added.
            /// </summary>
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
            {
                if (!Restricted(__instance) || Accepts(__0)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class Loading
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "Load");
            }

            /// <summary>
            /// __state records whether the inventory is tracked, so the finalizer decrements only
            /// what was incremented.
            /// </summary>
            private static void Prefix(Inventory __instance, out bool __state)
            {
                __state = Inventories.TryGetValue(__instance, out var state);
                if (__state) state.Loading++;
            }

            /// <summary>
            /// A finalizer runs even when Load throws, so the counter returns to zero and the
            /// restriction comes back.
            /// </summary>
            private static void Finalizer(Inventory __instance, bool __state)
            {
                if (__state && Inventories.TryGetValue(__instance, out var state)) state.Loading--;
            }
        }
    }
}

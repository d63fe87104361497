/*
 * Runs a coroutine smoke test of meal purchases between two throwaway native residents, writing
 * PASS/FAIL lines to a report file in the application base directory and quitting the game at the
 * end. It works across two launches. The first launch rebuilds the buyer and seller beside the
 * home, checks each rejection case, then a direct purchase and one made by the needs planner, and
 * saves the world. The next launch finds the buyer at trade revision 2 and only checks that coins,
 * meals, revisions and item metadata survived the reload. Every check goes through Expect, which
 * stops the run at the first failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>Real ground-domain settlement exchange between two disposable native NPCs.</summary>
internal static class NpcMealSmoke
{
    /// <summary>
    /// Yields only once, after the wall is destroyed, so the physics scene can drop it before the
    /// trades that follow.
    /// </summary>
    internal static IEnumerator Run()
    {
        var plugin = DynastyPlugin.Instance;
        var state = plugin.Family;
        Player player = Player.m_localPlayer;
        var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-npc-meal-test.txt");

        // Logs before throwing, so a failing message is always the last line of the report and
        // later steps never run against a broken fixture.
        void Expect(bool ok, string message)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new Exception(message);
        }

        // First prove a fresh process preserves earned coins and the protected sale meal.
        foreach (var a in plugin.Actors.Values)
        {
            // Freezes every actor's update and AI so that no resident moves or trades on its own
            // while the saved counts are read.
            a.enabled = false;
            a.Brain.enabled = false;
            a.Brain.ClearTarget();
        }

        var saved = state.Residents.FirstOrDefault(p => p.Name == "Meal purchase buyer");
        // A completed first launch leaves the buyer at revision 2, one step for each of its two
        // purchases, so this value selects the reload-only branch.
        if (saved is not null && saved.TradeRevision == 2)
        {
            FamilyActor savedBuyer = plugin.Actors[saved.Id];
            FamilyActor savedSeller = plugin.Actors[state.Residents.Single(p => p.Name == "Meal purchase seller").Id];
            // Expected totals, traced from the first launch: buyer coins 6, then 4, then 2. Seller
            // coins 0, then 2, then 4. Seller meals go 3, 2 after the first sale, 3 after a
            // refill, then 2 after the second sale.
            Expect(Count(savedBuyer, "Coins") == 2 && Count(savedSeller, "Coins") == 4 && Count(savedSeller, "Raspberry") == 2 && Count(savedBuyer, "Raspberry") == 0,
                "Fresh process preserves actual coins and two protected seller meals after two purchases.");
            Expect(savedBuyer.Person.TradeRevision == 2 && savedSeller.Person.TradeRevision == 2 && savedBuyer.Person.NextFoodPurchase > 0,
                "Both completed transaction revisions and purchase decision interval persist.");
            Expect(!savedBuyer.TryBuyPersonalMeal() && Count(savedBuyer, "Coins") == 2, "Fed or cooling-down buyer does not pay again after reload.");
            // Every coin stack the seller holds must still carry the buyer's tag, which shows the
            // payment moved as the tagged item itself.
            Expect(savedSeller.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins")
                .All(i => i.m_customData.TryGetValue("dynasties.meal.fixture", out var id) && id == "buyer"), "Payment item metadata persists across reload.");
            File.AppendAllText(report, "NPC_MEAL_RELOAD_PASSED\n");
            Application.Quit();
            yield break;
        }

        // Truncates the report so this launch's results start fresh.
        File.WriteAllText(report, "Native NPC meal purchases.\n");
        // ToArray snapshots the matches so that removing people does not alter the sequence being
        // enumerated. It clears fixtures left by an earlier aborted launch, along with their
        // actors and bonds.
        foreach (var previous in state.People.Where(p => p.Name is "Meal purchase buyer" or "Meal purchase seller").ToArray())
        {
            if (plugin.Actors.TryGetValue(previous.Id, out var old)) { old.Despawn(); plugin.Actors.Remove(previous.Id); }
            state.Bonds.RemoveAll(b => b.A == previous.Id || b.B == previous.Id);
            state.People.Remove(previous);
        }
        // The pair stands 22 units to the right of the home anchor.
        Vector3 settlementCenter = plugin.Home + Vector3.right * 22f;
        // Stand the NPCs on the actually sampled floor rather than the raw anchor height.
        ZoneSystem.instance.FindFloor(settlementCenter, out float localFloor);
        settlementCenter.y = localFloor + 0.1f;
        // LastMealDay of -100 makes the buyer hungry. The seller counts as fed today, so only the
        // buyer wants food.
        var buyer = new Person { Name = "Meal purchase buyer", Age = 25, Order = "Home", Works = true,
            X = settlementCenter.x, Y = settlementCenter.y, Z = settlementCenter.z, LastMealDay = -100d, LastReliefDay = plugin.WorldDays };
        var seller = new Person { Name = "Meal purchase seller", Age = 25, Order = "Stay", Works = false,
            X = settlementCenter.x, Y = settlementCenter.y, Z = settlementCenter.z + 2, LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays };
        state.People.Add(buyer);
        state.People.Add(seller);
        // Spawns actors for the new people, and the indexers below rely on that.
        plugin.RefreshActors();
        var buyerActor = plugin.Actors[buyer.Id];
        var sellerActor = plugin.Actors[seller.Id];
        // Every actor is frozen, not just the pair. A kinematic Rigidbody keeps the positions set
        // directly below.
        foreach (var actor in plugin.Actors.Values)
        {
            actor.enabled = false;
            actor.Brain.enabled = false;
            actor.Brain.ClearTarget();
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        buyerActor.transform.position = settlementCenter;
        sellerActor.transform.position = settlementCenter + Vector3.forward * 2f;
        // Pushes the moved transforms into physics so the linecast below sees them at once.
        Physics.SyncTransforms();
        Expect(buyerActor.PersonalInventory.AddItem(Item("Coins", 6, "buyer")) && sellerActor.PersonalInventory.AddItem(Item("Raspberry", 3, "seller")),
            "Disposable residents own real payment and sale stock.");
        // The line runs 1 unit above the feet. A clear route here means the rejections below come
        // from inventories, not from line of sight.
        Expect(!Physics.Linecast(buyerActor.transform.position + Vector3.up, sellerActor.transform.position + Vector3.up,
            LayerMask.GetMask("piece", "Default", "static_solid")), "Inventory rejection tests start with an unobstructed exchange route.");

        // Payment and sale limits are independent invariants.
        var payment = buyerActor.PersonalInventory.GetAllItems().Single();
        // Leaves 1 coin, which is below the two-coin price.
        buyerActor.PersonalInventory.RemoveItem(payment, 5);
        Expect(!VillageBarter.BuyMeal(buyerActor, sellerActor) && Count(buyerActor, "Coins") == 1 && Count(sellerActor, "Raspberry") == 3,
            "Insufficient money moves neither goods nor coins.");
        // Coins return to 6. The seller then drops to 2 meals, which is the stock it must keep.
        buyerActor.PersonalInventory.AddItem(Item("Coins", 5, "buyer"));
        var lastMeal = sellerActor.PersonalInventory.GetAllItems().Single();
        sellerActor.PersonalInventory.RemoveItem(lastMeal, 1);
        Expect(!VillageBarter.BuyMeal(buyerActor, sellerActor) && Count(sellerActor, "Raspberry") == 2,
            "Seller never sells the last two private meals.");
        sellerActor.PersonalInventory.AddItem(Item("Raspberry", 1, "seller"));
        while (buyerActor.PersonalInventory.HaveEmptySlot()) buyerActor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Hammer", Stack = 1 }));
        Expect(!VillageBarter.BuyMeal(buyerActor, sellerActor) && Count(buyerActor, "Coins") == 6 && Count(sellerActor, "Raspberry") == 3,
            "Full buyer inventory rejects payment before exchange.");
        foreach (var filler in buyerActor.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Hammer").ToArray())
            buyerActor.PersonalInventory.RemoveItem(filler);
        while (sellerActor.PersonalInventory.HaveEmptySlot()) sellerActor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Hammer", Stack = 1 }));
        Expect(!VillageBarter.BuyMeal(buyerActor, sellerActor) && Count(buyerActor, "Coins") == 6 && Count(sellerActor, "Raspberry") == 3,
            "Full seller inventory rejects an exchange before taking coins.");
        foreach (var filler in sellerActor.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Hammer").ToArray())
            sellerActor.PersonalInventory.RemoveItem(filler);

        // Places a wall 1 unit forward and 1 unit up, which is the midpoint between the two actors
        // standing 2 units apart.
        var worldPlayer = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), settlementCenter + Vector3.forward + Vector3.up, Quaternion.identity);
        worldPlayer.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
        Physics.SyncTransforms();
        Expect(!VillageBarter.BuyMeal(buyerActor, sellerActor), "A physical wall prevents trading through rooms.");
        // Disables the colliders first, so the wall cannot block later linecasts even if the
        // object lingers until the yield.
        foreach (var collider in worldPlayer.GetComponentsInChildren<Collider>()) collider.enabled = false;
        ZNetScene.instance.Destroy(worldPlayer);

        yield return null;
        Physics.SyncTransforms();

        // Moves the pair 10 units further along x and samples the floor again, which is away from
        // where the wall stood.
        var settlementFloor = settlementCenter;
        settlementFloor.x += 10f;
        ZoneSystem.instance.FindFloor(settlementFloor, out float floor);
        settlementFloor.y = floor + 0.1f;
        buyerActor.transform.position = settlementFloor;
        sellerActor.transform.position = settlementFloor + Vector3.forward * 2f;
        Physics.SyncTransforms();
        // The hit is only written to the DIAG line. The test does not depend on it.
        Physics.Linecast(buyerActor.transform.position + Vector3.up,
            sellerActor.transform.position + Vector3.up, out RaycastHit contactHit, LayerMask.GetMask("piece", "Default", "static_solid"));
        // Records every input the purchase depends on, so a failure on the next check can be
        // diagnosed from the report alone.
        File.AppendAllText(report, $"DIAG authority={buyerActor.LocalAuthority}/{sellerActor.LocalAuthority} social={buyerActor.Brain.CanSocialize}/{sellerActor.Brain.CanSocialize} recovering={buyerActor.Recovering}/{sellerActor.Recovering} candidate={buyer.Candidate}/{seller.Candidate} island='{buyer.IslandId}'/'{seller.IslandId}' hungry={FamilyState.WantsAMeal(buyer, plugin.WorldDays, plugin.DaysBetweenMeals.Value)} existingFood={FamilyMeals.Select(buyer, buyerActor.PersonalInventory) is not null} distance={Vector3.Distance(buyerActor.transform.position, sellerActor.transform.position)} hit={contactHit.collider?.name} stock={Count(sellerActor, "Raspberry")} sellable={sellerActor.PersonalInventory.GetAllItems().Select(i => SellableText(sellerActor, i)).FirstOrDefault()} coins={Count(buyerActor, "Coins")}\n");
        // At the price of 2 coins, buyer coins go 6 to 4, seller coins 0 to 2, and seller meals 3
        // to 2.
        Expect(VillageBarter.BuyMeal(buyerActor, sellerActor) && Count(buyerActor, "Coins") == 4 && Count(sellerActor, "Coins") == 2 && Count(buyerActor, "Raspberry") == 1 && Count(sellerActor, "Raspberry") == 2,
            "Nearby adults exchange one real meal for its two-coin reference price.");
        Expect(buyerActor.PersonalInventory.GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Raspberry" && i.m_customData.TryGetValue("dynasties.meal.fixture", out var origin) && origin == "seller"),
            "Purchased meal keeps its original metadata.");
        // The meal it already holds blocks a second purchase.
        Expect(!VillageBarter.BuyMeal(buyerActor, sellerActor) && Count(buyerActor, "Coins") == 4,
            "Existing private food prevents repeat purchase.");
        Expect(buyerActor.EatPersonalMeal() && Count(buyerActor, "Raspberry") == 0, "Buyer consumes exactly the purchased private meal.");
        // Restores the seller to 3 meals, so it can sell one without breaking its keep-two rule.
        sellerActor.PersonalInventory.AddItem(Item("Raspberry", 1, "seller"));
        // Clearing both the meal day and the purchase cooldown lets the planner choose to buy.
        buyer.LastMealDay = -100d;
        buyer.NextFoodPurchase = 0d;
        // Forces midday. s_isNight is static, which is why it is set with a null target.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        // Run the native needs planner itself: hunger comes before otherwise-eligible chores.
        AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(buyerActor, 0f);
        buyerActor.ChooseChore();
        // The second sale moves buyer coins 4 to 2, seller coins 2 to 4, and seller meals 3 to 2.
        // A LastMealDay of today shows the buyer also ate.
        Expect(buyer.LastMealDay == plugin.WorldDays && Count(buyerActor, "Coins") == 2 && Count(sellerActor, "Coins") == 4 && Count(sellerActor, "Raspberry") == 2,
            "Native needs planner autonomously buys and eats before starting work.");
        Expect(buyer.TradeRevision == 2 && seller.TradeRevision == 2, "Both parties advance revision for each completed purchase.");
        // Writes the live inventories into the person records before validation and persistence.
        // Then the profile and world saves let the next launch take the reload branch.
        buyerActor.SavePack();
        sellerActor.SavePack();
        state.Validate();
        plugin.Persist();
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        File.AppendAllText(report, "NPC_MEAL_PASSED\n");
        Application.Quit();
    }

    /// <summary>
    /// Used only by the DIAG line.
    /// </summary>
    internal static string SellableText(FamilyActor actor, ItemDrop.ItemData item) =>
        $"{FamilyGear.PrefabName(item)}:{VillageBarter.Sellable(actor, item)} price={VillageBarter.Price(item)}";

    internal static int Count(FamilyActor actor, string name) =>
        VillageRequestRuntime.Count(actor.PersonalInventory, name);

    /// <summary>
    /// An empty tag leaves the item without the fixture key. Otherwise the tag marks where the item
    /// came from, so the checks can follow it through a trade.
    /// </summary>
    internal static ItemDrop.ItemData Item(string name, int count, string tag = "")
    {
        var item = FamilyGear.Build(new PackItem { Prefab = name, Stack = count });
        if (tag != "") item.m_customData["dynasties.meal.fixture"] = tag;
        return item;
    }
}

/*
 * Runs a two-phase in-game acceptance test of residents' private property, barter and independent
 * work, writing PASS/FAIL lines to a text file beside the executable. The first process run resets
 * one adult resident. It then checks that request pay goes to private stock, that barter moves
 * goods both ways, that some goods are held back, and that owned tools, meals and coins behave. It
 * tags a coin stack, saves the world and quits. A second, fresh run finds that tagged stack and
 * switches to reload checks. Those checks confirm the saved state and drive the conversation
 * buttons. Every failed check throws and stops the coroutine.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor;

// <summary>Native personal-property, barter and independent-work acceptance.</summary>
internal static class EconomySmoke
{
    /// <summary>
    /// Custom-data key stamped on item instances: "reload" on a coin stack marks a completed first
    /// phase, while "earned" and "offered" let checks follow specific stacks across the exchange.
    /// </summary>
    private const string Tag = "dynasties.economy.test";
    /// <summary>
    /// Coroutine, so the yields give the save time to finish and the UI a frame to build; both
    /// branches end by quitting the application unless a check throws first.
    /// </summary>
    internal static IEnumerator Run()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer;
        // Turns off every resident and its brain and clears targets, so AI behaviour cannot move
        // items or positions while counts are compared.
        foreach (var resident in plugin.Actors.Values)
        {
            resident.enabled = false; resident.Brain.enabled = false; resident.Brain.ClearTarget();
        }
        // Picks the first resident aged 18 or more; First throws if there is none.
        FamilyActor actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
        Person person = actor.Person;
        Inventory mine = actor.PersonalInventory;
        Inventory pack = actor.Pack.GetInventory();
        Inventory inventory = player.GetInventory();
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-economy-test.txt");
        // The coin stack tagged "reload" is only added at the end of the first phase, so finding
        // it in the personal inventory means this is the saved world loaded in a new process.
        bool reload = mine.GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Coins" &&
            i.m_customData.TryGetValue(Tag, out string value) && value == "reload");
        // Only the first phase truncates the report; the reload phase appends, so one file holds
        // both runs.
        if (!reload) File.WriteAllText(report, "Native personal ownership and barter integration\n");
        void Check(bool ok, string message)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new Exception(message);
        }
        // Passes only when the action throws InvalidOperationException; a normal return is logged
        // as FAIL, and other exception types escape unlogged.
        void Rejects(Action action, string message)
        {
            bool rejected = false;
            try { action(); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, message);
        }
        person.Works = true;
        person.Order = "Home";
        person.WorkPriority = "Wood";
        person.RecoverySeconds = 0f;
        // Marks meal and relief as just taken so needs do not interrupt the test; the meal check
        // later moves LastMealDay back on purpose.
        person.LastMealDay = person.LastReliefDay = plugin.WorldDays;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        plugin.Panel = false;

        if (!reload)
        {
            // Empties personal inventory, pack and gear and zeroes the trade revision, so later
            // exact counts such as 8 berries and revision 1 hold.
            mine.RemoveAll();
            pack.RemoveAll();
            person.Gear.Clear();
            actor.ApplyGear();
            person.TradeRevision = 0;
            SettlementBoard board = SceneIndex.Get<SettlementBoard>().FirstOrDefault(b => b && b.GetComponent<Piece>().IsPlacedByPlayer());
            // Needs a player-placed board left by the earlier request fixture, plus a household
            // chest within 12 units of it.
            if (!board) throw new Exception("Run the request fixture first; it supplies the disposable board and chest.");
            Container chest = SceneIndex.Get<Container>().First(c => c && FamilyHome.IsHouseholdChest(c) &&
                Vector3.Distance(c.transform.position, board.transform.position) < 12f);
            player.transform.position = board.transform.position + Vector3.forward;
            actor.transform.position = chest.transform.position + Vector3.forward;
            Check(inventory.AddItem(Supply("Raspberry", 12)), "Disposable player has physical payment supplies.");
            // Posts a request for 4 Wood paid with 8 Raspberry; the check below expects delivery
            // of 4, payment of 8, and all 8 berries in private stock with none in the pack.
            VillageRequest request = VillageRequestRuntime.Post(board, chest, "Wood", 4, "Raspberry", 8,
                "Delivery", null, 0f, false, 1, "Meadows", false);
            request.Accept(person.Id, 0);
            pack.AddItem(Supply("Wood", 4));
            Check(VillageRequestRuntime.Deliver(actor, request, chest) == 4 && request.Paid == 8 &&
                Count(mine, "Raspberry") == 8 && Count(pack, "Raspberry") == 0,
                "Request earnings enter private property instead of household work cargo.");
            pack.AddItem(Supply("Raspberry", 3));
            // The 3 berries just put in the pack count as household cargo: stocking moves exactly
            // 3 and leaves the 8 private berries alone.
            int stocked = FamilyWork.Stock(actor, chest);
            Check(stocked == 3 && Count(mine, "Raspberry") == 8,
                "Native household delivery moves shared cargo and preserves private earnings.");

            ItemDrop.ItemData berries = mine.GetAllItems().First(i => FamilyGear.PrefabName(i) == "Raspberry");
            berries.m_customData[Tag] = "earned";
            Check(inventory.AddItem(Supply("Wood", 40)), "Player has native goods to barter.");
            ItemDrop.ItemData wood = inventory.GetAllItems().First(i => FamilyGear.PrefabName(i) == "Wood" && i.m_stack >= 8);
            wood.m_customData[Tag] = "offered";
            player.transform.position = actor.transform.position + Vector3.forward;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            int beforeWood = Count(inventory, "Wood");
            int beforeBerries = Count(inventory, "Raspberry");
            // Quote for the player giving 8 wood and receiving 4 berries; quoting alone must leave
            // both sides unchanged.
            BarterQuote quote = VillageBarter.Quote(actor, wood, 8, berries, 4);
            Check(Count(inventory, "Wood") == beforeWood && Count(mine, "Raspberry") == 8,
                "Reviewing the complete exchange moves no items.");
            VillageBarter.Confirm(actor, quote);
            // Worked totals: player wood falls by 8 and berries rise by 4, the resident holds 8
            // wood and 4 of its 8 berries, and the revision goes from 0 to 1.
            Check(Count(inventory, "Wood") == beforeWood - 8 && Count(inventory, "Raspberry") == beforeBerries + 4 &&
                Count(mine, "Wood") == 8 && Count(mine, "Raspberry") == 4 && person.TradeRevision == 1,
                "Confirmed barter conserves quantities on both sides and advances the transaction revision.");
            // Diagnostic only: logs each item's custom data on both sides to help read a failing
            // metadata check.
            File.AppendAllText(report,
                "Trade metadata: owned=" + string.Join(";", mine.GetAllItems().Select(i => FamilyGear.PrefabName(i) + ":" +
                string.Join(",", i.m_customData.Select(pair => pair.Key + "=" + pair.Value)))) +
                " player=" + string.Join(";", inventory.GetAllItems()
                .Where(i => FamilyGear.PrefabName(i) == "Raspberry")
                .Select(i => i.m_stack + ":" + string.Join(",", i.m_customData.Select(pair => pair.Key + "=" + pair.Value)))) + "\n");
            Check(mine.GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Wood" && i.m_customData.TryGetValue(Tag, out string value) && value == "offered") &&
                inventory.GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Raspberry" && i.m_customData.TryGetValue(Tag, out string value) && value == "earned"),
                "Exchange preserves native item instance metadata.");
            Check(player.GetCurrentWeapon() == weapon, "Barter preserves the native equipped weapon reference.");
            // Confirming the same quote again must throw rather than repeat the transfer.
            Rejects(() => VillageBarter.Confirm(actor, quote), "Repeated confirmation cannot duplicate an exchange.");

            berries = mine.GetAllItems().First(i => FamilyGear.PrefabName(i) == "Raspberry");
            wood = inventory.GetAllItems().First(i => FamilyGear.PrefabName(i) == "Wood" && i.m_stack >= 2);
            BarterQuote stale = VillageBarter.Quote(actor, wood, 2, berries, 1);
            inventory.AddItem(Supply("Coins", 1));
            // A coin added to the player's inventory after quoting must make the old quote fail on
            // confirm.
            Rejects(() => VillageBarter.Confirm(actor, stale), "An inventory change invalidates the previous quote before any transfer.");
            // The resident now has 4 berries and only 2 are sellable, so 2 are held back; the
            // quote for 3 below must therefore be rejected.
            Check(VillageBarter.Sellable(actor, berries) == 2, "Trading reserves the resident's last two edible portions.");
            Rejects(() => VillageBarter.Quote(actor, wood, 6, berries, 3), "A quote cannot sell reserved meals.");
            mine.AddItem(Supply("AxeFlint", 1));
            ItemDrop.ItemData only = mine.GetAllItems().First(i => FamilyGear.PrefabName(i) == "AxeFlint");
            // With one flint axe none is sellable; adding a second makes exactly one sellable.
            Check(VillageBarter.Sellable(actor, only) == 0, "The only usable personal axe cannot be sold.");
            mine.AddItem(Supply("AxeFlint", 1));
            Check(VillageBarter.Sellable(actor, only) == 1, "A spare usable tool can be traded.");
            int inventoryAxes = Count(inventory, "AxeFlint");
            // Equipping from the personal inventory lowers its axe count from 2 to 1 while the
            // worn item stays flagged personal.
            FamilyEquipment.Equip(actor, "Tool", mine, only);
            Check(person.Worn("Tool")?.Personal == true && Count(mine, "AxeFlint") == 1,
                "A purchased tool can be equipped while retaining personal ownership.");
            FamilyEquipment.Remove(actor, "Tool");
            // After removal the axe is back in the personal inventory (2), and the player's axe
            // count is unchanged.
            Check(Count(mine, "AxeFlint") == 2 && Count(inventory, "AxeFlint") == inventoryAxes,
                "Removing an owned tool returns it to its owner rather than giving it to the player.");
            Check(FamilyEquipment.WorkTool(actor, Skills.SkillType.Axes) != null && person.Worn("Tool")?.Personal == true,
                "Native work-tool selection can use personally owned tools.");
            FamilyEquipment.Remove(actor, "Tool");
            while (mine.HaveEmptySlot()) mine.AddItem(Supply("Hammer", 1));
            inventory.AddItem(Supply("Stone", 2));
            ItemDrop.ItemData stone = inventory.GetAllItems().First(i => FamilyGear.PrefabName(i) == "Stone" && i.m_stack >= 2);
            Rejects(() => VillageBarter.Quote(actor, stone, 2, berries, 1), "A full personal inventory rejects an exchange before withdrawing goods.");
            foreach (ItemDrop.ItemData remove in mine.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Hammer").ToArray()) mine.RemoveItem(remove);
            int berriesBeforeMeal = Count(mine, "Raspberry");
            // Moving the last meal 100 days back makes the resident hungry; eating must use one
            // berry (4 to 3) and set LastMealDay to the current day, which is why reload expects 3
            // berries.
            person.LastMealDay = plugin.WorldDays - 100.0;
            Check(actor.EatPersonalMeal() && Count(mine, "Raspberry") == berriesBeforeMeal - 1 && person.LastMealDay == plugin.WorldDays,
                "Resident can eat a privately purchased meal through the native needs system.");
            // The 17 tagged coins act as both the purse check and the marker that switches the
            // next run to the reload branch.
            ItemDrop.ItemData coins = Supply("Coins", 17);
            coins.m_customData[Tag] = "reload";
            Check(mine.AddItem(coins), "Coin purse contains actual native coin items.");
            Check(actor.Load >= mine.GetTotalWeight() && actor.PersonalCoins == 17,
                "Private possessions contribute to carrying weight and purse display.");
            // Saves the pack, plugin state, player profile and world, then waits 3 seconds before
            // writing the first-phase marker and quitting.
            actor.SavePack();
            plugin.Persist();
            family.Validate();
            Game.instance.SavePlayerProfile(true);
            ZNet.instance.Save(true, false);
            yield return new WaitForSeconds(3f);
            File.AppendAllText(report, "ECONOMY_FIRST_PASSED\n");
        }
        else
        {
            // Reload expectations come from phase one: 17 coins, revision 1, 8 wood, 3 berries
            // after the meal, and 2 axes.
            Check(actor.PersonalCoins == 17 && person.TradeRevision == 1,
                "Fresh-process reload preserves actual coins and completed trade revision.");
            Check(Count(mine, "Wood") == 8 && Count(mine, "Raspberry") == 3 && Count(mine, "AxeFlint") == 2 &&
                mine.GetAllItems().Any(i => i.m_customData.TryGetValue(Tag, out string value) && value == "offered"),
                "Fresh-process reload preserves private goods, spare tools and native metadata.");
            Check(Count(pack, "Coins") == 0 && Count(pack, "Wood") == 0, "Reload keeps private property separate from household cargo.");
            player.transform.position = actor.transform.position + Vector3.forward;
            CompanionConversation conversation = plugin.GetComponent<CompanionConversation>();
            conversation.Open(actor);
            yield return null;
            // Buttons are found by GameObject name after a frame's wait; Check uses Unity's
            // object-to-bool conversion, so a missing button fails.
            Button barter = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.name == "Trade personal goods");
            Check(barter, "Native conversation offers personal barter.");
            barter.onClick.Invoke();
            yield return null;
            Check(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => t.text.Contains("private stacks")),
                "Native barter interface displays purse, personal inventory and essential reserves.");
            conversation.Close();
            // Saves the household, spouse, independence and age, then makes the resident an
            // unattached 25-year-old who is neither a candidate nor pending arrival, so the
            // commands panel shows the free settler role; these values are restored below.
            string originalHousehold = person.HouseholdId, originalSpouse = person.Spouse;
            bool originalIndependent = person.IndependentWork; float originalAge = person.Age;
            person.HouseholdId = ""; person.Spouse = ""; person.Age = 25f;
            person.Candidate = false; person.ArrivalPending = false;
            conversation.OpenCommands(actor);
            yield return null;
            Check(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => t.text.Contains("Free settler")),
                "Native conversation displays the free settler role.");
            Button independent = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.name == "Choose your own work");
            Check(independent, "Native commands offer voluntary independent work.");
            independent.onClick.Invoke();
            yield return null;
            // Choosing independent work must set the flag and reset NextWorkDecision to zero.
            Check(person.IndependentWork && person.NextWorkDecision == 0.0,
                "Native work choice enables the saved independent planner.");
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .First(b => b.name == "Work: Forage").onClick.Invoke();
            yield return null;
            Check(!person.IndependentWork && person.WorkPriority == "Forage",
                "A direct conversation assignment overrides independent work.");
            // Restores the changed fields, sets the priority back to Wood, clears the intention
            // and persists, so the saved world matches the resident's earlier setup.
            person.HouseholdId = originalHousehold; person.Spouse = originalSpouse;
            person.Age = originalAge; person.IndependentWork = originalIndependent; person.WorkPriority = "Wood";
            person.Intention = "";
            plugin.Persist();
            File.AppendAllText(report, "AGENCY_CONVERSATION_PASSED\nECONOMY_RELOAD_PASSED\n");
        }
        Application.Quit();
    }

    // <summary>Creates an unloaded native item.</summary>
    internal static ItemDrop.ItemData Supply(string prefab, int amount = 1)
    {
        // Builds a loose item through FamilyGear.Build from a pack record; it is not placed in any
        // inventory.
        return FamilyGear.Build(new PackItem { Prefab = prefab, Stack = amount });
    }

    /// <summary>
    /// Counts by prefab using the request runtime's counter, the same one used in the delivery
    /// checks.
    /// </summary>
    internal static int Count(Inventory target, string prefab) => VillageRequestRuntime.Count(target, prefab);
}

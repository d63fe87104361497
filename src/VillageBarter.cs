/*
 * Prices items, decides how much of a stack a resident can spare, and moves goods either between
 * the local player and a resident or between two residents paying in coins. Player trades run in
 * two steps: Quote validates the offer, snapshots both inventories and dry-runs the exchange on
 * copies, then Confirm rechecks those snapshots and the trade revision before moving anything.
 * Resident purchases of meals, tools and building materials each pass CanExchange, choose the
 * goods and hand off to BuyOne. Both movers record the inventories with SavedInventory and restore
 * them if a removal or insertion fails, then bump TradeRevision so older quotes stop matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class VillageBarter
{
    /// <summary>
    /// The quality suffix appears only above 1; quality 3 adds " (quality 3)".
    /// </summary>
    internal static string Label(ItemDrop.ItemData item) =>
        Localization.instance.Localize(item.m_shared.m_name) +
        (item.m_quality > 1 ? " (quality " + item.m_quality + ")" : "");

    /// <summary>
    /// A positive reference price wins; otherwise only tools get a computed price, and every other
    /// item is worth 0, which PlayerOffers, Sellable and the purchase filters treat as not
    /// tradeable.
    /// </summary>
    internal static int Price(ItemDrop.ItemData item)
    {
        int stock = BarterRules.ReferencePrice(FamilyGear.PrefabName(item));
        if (stock > 0) return stock;
        if (!FamilyEquipment.IsTool(item)) return 0;
        // Example: tool tier 2 at quality 3 gives 10 * 3 * 3 = 90; a tier of -1 or a quality of 0
        // is floored to a factor of 1.
        int baseValue = 10 * Math.Max(1, item.m_shared.m_toolTier + 1) * Math.Max(1, item.m_quality);
        // Durability tools scale by the remaining fraction, clamped to 0..1 and rounded up with a
        // floor of 1: 90 at 50 of 200 durability gives ceil(22.5) = 23, and a broken tool still
        // prices at 1.
        return item.m_shared.m_useDurability
            ? Math.Max(1, (int)Math.Ceiling(baseValue * Mathf.Clamp01(item.m_durability / Math.Max(1f, item.GetMaxDurability()))))
            : baseValue;
    }

    /// <summary>
    /// Non-tools return an empty kind; any tool that is not a hammer, hoe, cultivator or axe-skill
    /// item falls through to "Pickaxe".
    /// </summary>
    internal static string ToolKind(ItemDrop.ItemData item) => !FamilyEquipment.IsTool(item) ? ""
        : FamilyGear.PrefabName(item) == "Hammer" ? "Hammer"
        : FamilyGear.PrefabName(item) == "Hoe" ? "Hoe"
        : FamilyFarming.IsCultivator(item) ? "Cultivator"
        : item.m_shared.m_skillType == Skills.SkillType.Axes ? "Axe" : "Pickaxe";

    /// <summary>
    /// Items that don't use durability always count as usable.
    /// </summary>
    private static bool Usable(ItemDrop.ItemData item) => !item.m_shared.m_useDurability || item.m_durability > 0f;

    /// <summary>
    /// Returns how many units the resident may give up: zero unless the stack is in their personal
    /// inventory, priced and not equipped, then capped by the food and tool surplus rules.
    /// </summary>
    internal static int Sellable(FamilyActor actor, ItemDrop.ItemData item)
    {
        Inventory personal = actor.PersonalInventory;
        if (!personal.ContainsItem(item) || Price(item) <= 0 || item.m_equipped) return 0;
        int quantity = item.m_stack;
        if (FamilyMeals.Allowed(actor.Person, item))
        {
            // The food total includes this stack and every other meal the person may eat, so
            // FoodSurplus sees the whole supply.
            int food = personal.GetAllItems().Where(i => FamilyMeals.Allowed(actor.Person, i)).Sum(i => i.m_stack);
            quantity = Math.Min(quantity, BarterRules.FoodSurplus(item.m_stack, food));
        }
        string kind = ToolKind(item);
        if (kind != "" && Usable(item))
        {
            // Counts tools of the same kind across personal, pack and body inventories, but only
            // usable ones at this item's tier or higher, so lower-tier tools never count as a
            // replacement for it.
            int tools = personal.GetAllItems()
                .Concat(actor.Pack?.GetInventory().GetAllItems() ?? [])
                .Concat(actor.Body.GetInventory().GetAllItems())
                .Where(i => ToolKind(i) == kind && Usable(i) && i.m_shared.m_toolTier >= item.m_shared.m_toolTier)
                .Sum(i => i.m_stack);
            quantity = Math.Min(quantity, BarterRules.ToolSurplus(item.m_stack, tools));
        }
        // Floors the result at zero so a negative surplus never reads as a sale.
        return Math.Max(0, quantity);
    }

    internal static ItemDrop.ItemData[] PlayerOffers() => Player.m_localPlayer.GetInventory().GetAllItems()
        .Where(i => Price(i) > 0 && !Player.m_localPlayer.IsItemEquiped(i)).ToArray();
    internal static ItemDrop.ItemData[] ResidentOffers(FamilyActor actor) => actor.PersonalInventory.GetAllItems()
        .Where(i => Sellable(actor, i) > 0).ToArray();

    private static string Snapshot(Inventory inventory)
    { var package = new ZPackage(); inventory.Save(package); return Convert.ToBase64String(package.GetArray()); }

    /// <summary>
    /// Throws unless the local-request check passes and the resident exists, is locally owned,
    /// alive, at least 18, not recovering, able to socialize and near according to the plugin.
    /// </summary>
    private static void Require(FamilyActor actor)
    {
        VillageRequestRuntime.RequireLocal();
        if (!actor || !actor.LocalAuthority || !actor.Person.Alive || actor.Person.Age < 18f ||
            actor.Recovering || !actor.Brain.CanSocialize || !actor.Plugin.Near(actor.Person))
            throw new InvalidOperationException("Stand beside a safe adult resident to trade.");
    }

    internal static BarterQuote Quote(FamilyActor actor, ItemDrop.ItemData give, int giveQuantity,
        ItemDrop.ItemData receive, int receiveQuantity)
    {
        Require(actor);
        Inventory mine = Player.m_localPlayer.GetInventory(), personal = actor.PersonalInventory;
        if (!mine.ContainsItem(give) || Player.m_localPlayer.IsItemEquiped(give) || !personal.ContainsItem(receive) ||
            give.m_stack < giveQuantity || Sellable(actor, receive) < receiveQuantity)
            throw new InvalidOperationException("The offered goods are unavailable or reserved for essential needs.");
        int offerValue = Price(give), requestedValue = Price(receive);
        // Value is unit price times quantity on each side; a refusal shows both totals, so 3 of a
        // 10-value item against 1 of 40 reads "at least 40 ... worth 30".
        if (!BarterRules.Fair(offerValue, giveQuantity, requestedValue, receiveQuantity))
            throw new InvalidOperationException("Offer at least " + (requestedValue * receiveQuantity) +
                " in reference value. Your offer is worth " + (offerValue * giveQuantity) + ".");
        // A revision at long.MaxValue could not be incremented after the trade, so the quote is
        // refused.
        if (actor.Person.TradeRevision == long.MaxValue) throw new InvalidOperationException("The trade ledger cannot accept another transaction.");
        // The revision and Base64 snapshots are what Confirm compares to detect any change between
        // quoting and confirming.
        var quote = new BarterQuote { Person = actor.Person.Id, Revision = actor.Person.TradeRevision, Give = give,
            Receive = receive, GiveQuantity = giveQuantity, ReceiveQuantity = receiveQuantity, GiveValue = offerValue,
            ReceiveValue = requestedValue, PlayerSnapshot = Snapshot(mine), PersonalSnapshot = Snapshot(personal) };
        // Throws if either side would lack room, so a returned quote is known to fit.
        PreviewCapacity(mine, personal, quote);
        return quote;
    }

    private static Inventory Copy(Inventory inventory)
    {
        var copy = new Inventory("Barter preview", null, inventory.GetWidth(), inventory.GetHeight());
        // SetPos(0) rewinds the package after saving so Load reads it from the start.
        var package = new ZPackage(); inventory.Save(package); package.SetPos(0); copy.Load(package); return copy;
    }

    private static void RemoveCopy(Inventory copy, ItemDrop.ItemData original, int amount)
    {
        // Copied items are different objects, so the original stack is found by grid position and
        // prefab name; a missing or short stack throws.
        var match = copy.GetAllItems().FirstOrDefault(i => i.m_gridPos == original.m_gridPos && FamilyGear.PrefabName(i) == FamilyGear.PrefabName(original));
        if (match == null || match.m_stack < amount) throw new InvalidOperationException("The selected stack changed.");
        copy.RemoveItem(match, amount);
    }

    /// <summary>
    /// Removes each side's outgoing goods first so freed slots count, then requires both Room and
    /// the actual Insert to take the full incoming stacks; only copies are touched.
    /// </summary>
    private static void PreviewCapacity(Inventory player, Inventory personal, BarterQuote q)
    {
        Inventory inputPlayer = Copy(player), inputPersonal = Copy(personal);
        RemoveCopy(inputPlayer, q.Give, q.GiveQuantity);
        RemoveCopy(inputPersonal, q.Receive, q.ReceiveQuantity);
        ItemDrop.ItemData incomingPlayer = q.Give.Clone(); incomingPlayer.m_stack = q.GiveQuantity;
        ItemDrop.ItemData incomingPersonal = q.Receive.Clone(); incomingPersonal.m_stack = q.ReceiveQuantity;
        if (NativePropertyTransfer.Room(inputPlayer, incomingPersonal) < incomingPersonal.m_stack ||
            NativePropertyTransfer.Room(inputPersonal, incomingPlayer) < incomingPlayer.m_stack ||
            NativePropertyTransfer.Insert(inputPlayer, incomingPersonal) != incomingPersonal.m_stack ||
            NativePropertyTransfer.Insert(inputPersonal, incomingPlayer) != incomingPlayer.m_stack)
            throw new InvalidOperationException("Both sides need room for the complete exchange. No items have moved.");
    }

    private static bool CanExchange(FamilyActor buyer, FamilyActor seller)
    {
        // Residents trade only as two distinct actors of one plugin in a non-networked session,
        // both locally owned and both listed as family residents.
        if (!buyer || !seller || buyer == seller || buyer.Plugin != seller.Plugin || buyer.Plugin.Network.Networked ||
            !buyer.LocalAuthority || !seller.LocalAuthority ||
            buyer.Plugin.Family?.Residents.Contains(buyer.Person) != true ||
            buyer.Plugin.Family?.Residents.Contains(seller.Person) != true) return false;
        var actors = new[] { buyer, seller };
        // Both must be adults who are settled (not candidates, not arriving, empty island id),
        // ready to socialize and able to take another revision; they must also be within 4 units,
        // neither may be the SpeakingTo target, and no piece, default or static-solid collider may
        // lie between points one unit above each.
        if (actors.Any(a => !a.Person.Alive || a.Person.Age < 18f || a.Person.Candidate || a.Person.ArrivalPending ||
                a.Person.IslandId != "" || a.Recovering || !a.Brain.CanSocialize || a.Person.TradeRevision == long.MaxValue) ||
            Vector3.Distance(buyer.transform.position, seller.transform.position) > 4f ||
            CompanionConversation.SpeakingTo == buyer || CompanionConversation.SpeakingTo == seller ||
            Physics.Linecast(buyer.transform.position + Vector3.up, seller.transform.position + Vector3.up,
                LayerMask.GetMask("piece", "Default", "static_solid"))) return false;
        return true;
    }

    internal static bool BuyMeal(FamilyActor buyer, FamilyActor seller)
    {
        // Buys only when the buyer wants a meal and has no meal of their own to select.
        if (!CanExchange(buyer, seller) ||
            !FamilyState.WantsAMeal(buyer.Person, buyer.Plugin.WorldDays, buyer.Plugin.DaysBetweenMeals.Value) ||
            FamilyMeals.Select(buyer.Person, buyer.PersonalInventory) != null) return false;
        // Takes the cheapest allowed food that one coin stack can cover outright, matching the
        // single stack BuyOne pays from.
        ItemDrop.ItemData item = seller.PersonalInventory.GetAllItems()
            .Where(i => FamilyMeals.Allowed(buyer.Person, i) && Sellable(seller, i) > 0 && Price(i) > 0)
            .OrderBy(Price).FirstOrDefault(i => buyer.PersonalInventory.GetAllItems()
                .Any(c => FamilyGear.PrefabName(c) == "Coins" && c.m_stack >= Price(i)));
        return item != null && BuyOne(buyer, seller, item, "Buying food before returning to work");
    }


    internal static bool HasTool(FamilyActor actor, string kind, int minimumTier = 0) => actor.PersonalInventory.GetAllItems().Concat(
        actor.Pack?.GetInventory().GetAllItems() ?? []).Concat(actor.Body.GetInventory().GetAllItems())
        .Any(i => ToolKind(i) == kind && Usable(i) && i.m_shared.m_toolTier >= minimumTier);

    /// <summary>
    /// With a project, the tier and tool kind come from CottageProcurement and the buyer must be
    /// allowed on it; without one, a buyer already building a home is refused.
    /// </summary>
    internal static bool BuyTool(FamilyActor buyer, FamilyActor seller, string kind, CottagePlot project = null,
        Func<ItemDrop.ItemData, bool> suitable = null)
    {
        int minimumTier = project ? CottageProcurement.RequiredToolTier(project) : 0;
        if (!CanExchange(buyer, seller) || kind is not ("Axe" or "Pickaxe" or "Cultivator" or "Hoe" or "Hammer") ||
            !buyer.Person.Works || buyer.Person.Order != "Home" ||
            (project == null ? buyer.Person.BuildingHome : !CottageProcurement.Allowed(buyer, project) || CottageProcurement.RequiredTool(project) != kind) ||
            FamilyState.WantsAMeal(buyer.Person, buyer.Plugin.WorldDays, buyer.Plugin.DaysBetweenMeals.Value) ||
            HasTool(buyer, kind, minimumTier)) return false;
        // The cheapest match must leave at least 4 personal coins and fit one coin stack; with 12
        // coins, a tool priced 9 is skipped while one priced 8 passes.
        ItemDrop.ItemData item = seller.PersonalInventory.GetAllItems()
            .Where(i => ToolKind(i) == kind && Usable(i) && i.m_shared.m_toolTier >= minimumTier && Sellable(seller, i) > 0 &&
                (suitable == null || suitable(i))).OrderBy(Price)
            .FirstOrDefault(i => buyer.PersonalCoins - Price(i) >= 4 &&
                buyer.PersonalInventory.GetAllItems().Any(c => FamilyGear.PrefabName(c) == "Coins" && c.m_stack >= Price(i)));
        return item != null && BuyOne(buyer, seller, item, "Bought my missing work tool");
    }

    internal static bool BuyConstructionMaterial(FamilyActor buyer, FamilyActor seller, CottagePlot plot, string prefab, int wanted)
    {
        if (!CanExchange(buyer, seller) || !CottageProcurement.Allowed(buyer, plot) || wanted < 1) return false;
        // Materials are bought only if the prefab appears in the cost of the plot's remaining
        // parts.
        if (!Cottage.Cost(plot.Remaining().Select(i => plot.Parts[i]), true).TryGetValue(prefab, out int required)) return false;
        Inventory stock = plot.GetComponent<Container>().GetInventory();
        ItemDrop.ItemData item = seller.PersonalInventory.GetAllItems()
            .FirstOrDefault(i => FamilyGear.PrefabName(i) == prefab && Sellable(seller, i) > 0);
        if (item == null) return false;
        int unitPrice = Price(item);
        ItemDrop.ItemData coins = buyer.PersonalInventory.GetAllItems()
            .Where(i => FamilyGear.PrefabName(i) == "Coins").OrderByDescending(i => i.m_stack).FirstOrDefault();
        if (coins == null || unitPrice < 1) return false;
        // Needed is what remains after the plot's container and the buyer's own carry: 20
        // required, 6 stored and 5 carried gives 9.
        int needed = Math.Max(0, required - stock.CountItems(item.m_shared.m_name) - VillageRequestRuntime.Count(buyer.PersonalInventory, prefab));
        // Smallest of 10, wanted, needed, the seller's spare units, what the largest coin stack
        // pays for, and what keeps 4 coins in reserve; at price 2 with 30 coins that reserve term
        // is 13.
        int quantity = Math.Min(Math.Min(Math.Min(10, wanted), needed), Math.Min(Sellable(seller, item),
            Math.Min(coins.m_stack / unitPrice, Math.Max(0, buyer.PersonalCoins - 4) / unitPrice)));
        // Also capped by free room in both the plot container and the buyer's inventory.
        quantity = Math.Min(quantity, Math.Min(NativePropertyTransfer.Room(stock, item), NativePropertyTransfer.Room(buyer.PersonalInventory, item)));
        return quantity > 0 && BuyOne(buyer, seller, item, "Buying supplies for my approved home", quantity);
    }

    private static bool BuyOne(FamilyActor buyer, FamilyActor seller, ItemDrop.ItemData goods, string intention, int quantity = 1)
    {
        int price = Price(goods) * quantity;
        // Pays from the first stack covering the whole price; each caller has already checked that
        // such a stack exists.
        ItemDrop.ItemData coins = buyer.PersonalInventory.GetAllItems().First(c => FamilyGear.PrefabName(c) == "Coins" &&
            c.m_stack >= price);
        var prospective = new BarterQuote { Give = coins, GiveQuantity = price, Receive = goods, ReceiveQuantity = quantity };
        // A failed dry run becomes a plain refusal instead of an exception.
        try { PreviewCapacity(buyer.PersonalInventory, seller.PersonalInventory, prospective); } catch (InvalidOperationException) { return false; }
        var buyerBefore = new SavedInventory(buyer.PersonalInventory);
        var sellerBefore = new SavedInventory(seller.PersonalInventory);
        ItemDrop.ItemData payment = coins.Clone(); payment.m_stack = price;
        ItemDrop.ItemData bought = goods.Clone(); bought.m_stack = quantity;
        try
        {
            buyer.PersonalInventory.RemoveItem(coins, price);
            seller.PersonalInventory.RemoveItem(goods, quantity);
            if (NativePropertyTransfer.Insert(seller.PersonalInventory, payment) != price ||
                NativePropertyTransfer.Insert(buyer.PersonalInventory, bought) != quantity)
                throw new InvalidOperationException("Purchase could not complete.");
        }
        catch { buyerBefore.Restore(); sellerBefore.Restore(); return false; }
        // Bumping both revisions invalidates any open player quote with either resident.
        buyer.Person.TradeRevision++; seller.Person.TradeRevision++;
        buyer.SavePersonal(); seller.SavePersonal();
        buyer.Plugin.Family.Remember(buyer.Person.Name + " bought " + quantity + " " + Label(bought) + " from " +
            seller.Person.Name + " for " + price + " coins.");
        buyer.Person.Intention = intention; buyer.Plugin.Persist();
        return true;
    }

    /// <summary>
    /// Rejects a quote for another person, an older revision or changed inventories, then reruns
    /// Quote to recheck eligibility, fairness and room; its return value is discarded. Unlike
    /// BuyOne, a failed move restores and rethrows so the caller sees the message.
    /// </summary>
    internal static void Confirm(FamilyActor actor, BarterQuote q)
    {
        Require(actor);
        Inventory player = Player.m_localPlayer.GetInventory(), personal = actor.PersonalInventory;
        if (q.Person != actor.Person.Id || q.Revision != actor.Person.TradeRevision ||
            q.PlayerSnapshot != Snapshot(player) || q.PersonalSnapshot != Snapshot(personal))
            throw new InvalidOperationException("The inventories changed. Review a fresh exchange before confirming.");
        Quote(actor, q.Give, q.GiveQuantity, q.Receive, q.ReceiveQuantity);
        var playerBefore = new SavedInventory(player);
        var personalBefore = new SavedInventory(personal);
        ItemDrop.ItemData localCopy = q.Give.Clone(); localCopy.m_stack = q.GiveQuantity;
        ItemDrop.ItemData residentCopy = q.Receive.Clone(); residentCopy.m_stack = q.ReceiveQuantity;
        try
        {
            player.RemoveItem(q.Give, q.GiveQuantity);
            personal.RemoveItem(q.Receive, q.ReceiveQuantity);
            if (NativePropertyTransfer.Insert(player, residentCopy) != residentCopy.m_stack ||
                NativePropertyTransfer.Insert(personal, localCopy) != localCopy.m_stack)
                throw new InvalidOperationException("The exchange could not finish; both inventories have been restored.");
        }
        catch
        {
            playerBefore.Restore();
            personalBefore.Restore();
            throw;
        }
        // Only the resident carries a revision; incrementing it makes this quote fail any repeat
        // confirmation.
        actor.Person.TradeRevision++;
        actor.SavePersonal();
        actor.Plugin.Persist();
    }

    /// <summary>
    /// Keeps the original item objects with their stack and grid position; Restore edits the list
    /// GetAllItems returns in place, drops anything inserted since, and invokes Inventory's private
    /// Changed method through reflection.
    /// </summary>
    private sealed class SavedInventory
    {
        private readonly Inventory _inventory;
        private readonly List<(ItemDrop.ItemData Item, int Stack, Vector2i Position)> _items;
        internal SavedInventory(Inventory inventory)
        {
            _inventory = inventory;
            _items = inventory.GetAllItems().Select(i => (i, i.m_stack, i.m_gridPos)).ToList();
        }
        internal void Restore()
        {
            var rows = _inventory.GetAllItems(); rows.Clear();
            foreach ((ItemDrop.ItemData item, int stack, Vector2i position) in _items)
            { item.m_stack = stack; item.m_gridPos = position; rows.Add(item); }
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(_inventory, [false, false]);
        }
    }
}

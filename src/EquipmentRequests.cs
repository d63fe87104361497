/*
 * Lets family actors work out which tool, bow, arrows or leather armour they lack and post
 * equipment requests at settlement boards, with reward coins held in escrow; other actors can then
 * supply those items and the requester collects them. Need picks one item to ask for. CanPost and
 * Post turn that item into a request, and Visit runs when the actor reaches a board, where it
 * cancels, refunds, funds or posts requests. CanSupply and Deliver count only spare items via
 * Spare, and Collect moves delivered goods to the requester and equips them. Coin removals in Post
 * and FundHelp are rolled back from an inventory projection if a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalvaTor;

internal static class EquipmentRequests
{
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;

    /// <summary>
    /// Items without durability are always usable; items with durability need more than zero left.
    /// </summary>
    internal static bool Usable(ItemDrop.ItemData item) => !item.m_shared.m_useDurability || item.m_durability > 0f;

    /// <summary>
    /// Gate for posting and visiting: a local, non-networked, living adult (age 18 or more) who is
    /// at home and working, is not leaving, is not recovering and has no island id. It also needs a
    /// pack that is not in use, daytime, and no meal currently due.
    /// </summary>
    private static bool Eligible(FamilyActor a)
    {
        return !Plugin.Network.Networked && a.LocalAuthority && a.Person.Alive && a.Person.Age >= 18f &&
               !a.Person.Candidate && !a.Person.ArrivalPending && a.Person.IslandId == "" &&
               !DepartureRules.Leaving(a.Person) && a.Person.Order == "Home" && a.Person.Works && a.Brain.CanSocialize &&
               !a.Recovering && a.Pack && !a.Pack.IsInUse() && !EnvMan.IsNight() &&
               !FamilyState.WantsAMeal(a.Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value);
    }

    /// <summary>
    /// Returns the prefab name to request, or an empty string when nothing is needed. Checks run in
    /// a fixed order: home building, then the active task, then work priority. Next, for General
    /// workers only, come other actors' open board requests within WorkRange. Leather chest and leg
    /// armour are checked last.
    /// </summary>
    internal static string Need(FamilyActor a)
    {
        var active = VillageRequestRuntime.Active(a);
        var priority = a.Person.Wish == "Work" ? a.Person.WishValue : a.Person.WorkPriority;
        var prefab = "";
        // While building a home, the Hammer is checked before the Axe, so only one tool is asked
        // for at a time.
        if (a.Person.BuildingHome || a.Person.HomeSite != null)
        {
            if (!VillageBarter.HasTool(a, "Hammer")) prefab = "Hammer";
            else if (!VillageBarter.HasTool(a, "Axe")) prefab = "Axe";
        }
        else if (active is not null && active.Task is "Build" or "Repair") prefab = "Hammer";
        else if (active?.Task == "Plant") prefab = "Cultivator";
        else if (priority == "Woodcutter") prefab = "Axe";
        else if (priority is "Stonecutter" or "GoldMiner") prefab = "Pickaxe";
        else if (priority == "Farmer") prefab = "Cultivator";
        else if (priority == "Hunt")
        {
            var bow = FamilyArchery.Bow(a);
            // Hunters return immediately, so a missing bow or arrows is requested before any
            // armour.
            if (bow is null || !Usable(bow)) return "Bow";
            if (FamilyArchery.Arrow(a, bow) is null) return "ArrowWood";
        }

        if (prefab == "" && priority == "General")
        {
            foreach (var board in Plugin.Family.Requests.Where(q => q.State == "Open" && q.Employer != a.Person.Id &&
                         VillageRequestRuntime.Board(q.Board) &&
                         Vector3.Distance(Settlement.HomeFor(a.Person),
                             new Vector3(q.Board.X, q.Board.Y, q.Board.Z)) <= Plugin.WorkRange))
            {
                // Maps a board task to the tool needed to take it. For example, a Delivery of
                // SilverOre maps to PickaxeIron and needs a tier 2 pickaxe, while Stone or other
                // ore maps to PickaxeAntler with no tier minimum.
                var tool = board.Task is "Build" or "Repair" ? "Hammer" : board.Task == "Plant" ? "Cultivator"
                    : board.Task == "Delivery" && board.Item == "Wood" ? "AxeStone"
                    : board.Task == "Delivery" && (board.Item == "Stone" || FamilyMining.OreLoot(board.Item)) ?
                        (board.Item == "SilverOre" ? "PickaxeIron" : "PickaxeAntler") : "";
                if (tool == "") continue;
                // HasTool compares by tool kind, so the concrete prefab is reduced to Axe or
                // Pickaxe here.
                var kind = tool == "AxeStone" ? "Axe" : tool.StartsWith("Pickaxe", StringComparison.Ordinal) ? "Pickaxe" : tool;
                if (!VillageBarter.HasTool(a, kind, tool == "PickaxeIron" ? 2 : 0))
                    return tool;
            }
        }

        if (prefab != "")
        {
            // Generic kinds become concrete prefabs: Axe becomes AxeStone, and Pickaxe becomes
            // PickaxeIron for an active SilverOre task, otherwise PickaxeAntler. The pickaxe must
            // then be tier 2 only in the SilverOre case.
            if (!VillageBarter.HasTool(a, prefab, prefab == "Pickaxe" && active?.Item == "SilverOre" ? 2 : 0))
                return prefab == "Axe" ? "AxeStone" : prefab == "Pickaxe" ?
                    active?.Item == "SilverOre" ? "PickaxeIron" : "PickaxeAntler" : prefab;
        }

        // The threshold of 2 is the same one Satisfied uses, so a request stops being needed
        // exactly when it is met.
        if (FamilyEquipment.OwnedProtection(a, "Chest") < 2f)
        {
            return "ArmorLeatherChest";
        }
        if (FamilyEquipment.OwnedProtection(a, "Legs") < 2f)
        {
            return "ArmorLeatherLegs";
        }

        return "";
    }

    /// <summary>
    /// An unsettled equipment request takes priority, and its payment and delivery progress are
    /// shown. Otherwise the text describes the current need and whether personal coins can fund it.
    /// </summary>
    internal static string Status(FamilyActor a)
    {
        var active = Plugin.Family.Requests.FirstOrDefault(q => q.Task == "Equipment" && q.Employer == a.Person.Id && !q.Settled);
        if (active is not null) return EquipmentRequestRules.Payment(active) +
            ". Equipment request: " + active.Delivered + "/" + active.Quantity + " " + MeadowsPieces.Label(active.Item) + " at the board.";
        var need = Need(a);
        if (need == "") return "";
        var price = EquipmentRequestRules.Price(need);
        return "I need " + MeadowsPieces.Label(need) + ". A board request costs " + price +
            " coins, keeping my meal money. " + (EquipmentRequestRules.Funded(a.PersonalCoins, price) ?
            "I can fund it at a nearby board." : "I will ask the settlement for help without payment; my meal money stays reserved.");
    }

    /// <summary>
    /// Allows at most one equipment request per employer. A settled request still blocks a new post
    /// while its goods remain in storage.
    /// </summary>
    internal static bool CanPost(FamilyActor a) => Eligible(a) && Need(a) is { Length: > 0 } need &&
        !Plugin.Family.Requests.Any(q => q.Task == "Equipment" && q.Employer == a.Person.Id && (!q.Settled || NoticeStorage.HasGoods(q)));

    private static void Post(FamilyActor a, SettlementBoard board)
    {
        // CanPost is checked again here because Post can also be reached directly, and the board
        // needs notice storage before a request can point at it.
        if (!CanPost(a) || NoticeStorage.Ensure(board) is null) return;
        var item = Need(a);
        var price = EquipmentRequestRules.Price(item);
        // If the actor cannot afford the price, the request is still posted, but with a reward of
        // zero.
        var reward = EquipmentRequestRules.Funded(a.PersonalCoins, price) ? price : 0;
        var family = Plugin.Family;
        // Caps the shared request list at 192 entries.
        if (family.Requests.Count >= 192) return;
        var request = new VillageRequest
        {
            Task = "Equipment", NoticeContract = true, Purpose = "Notice", Employer = a.Person.Id,
            Project = $"equipment:{a.Person.Id}", Board = Settlement.Fixture(board),
            Chest = Settlement.Fixture(board.GetComponent<Container>()), Item = item,
            Quantity = EquipmentRequestRules.Quantity(item), Reward = "Coins", RewardQuantity = reward
        };
        var wallet = reward;
        var inventory = a.PersonalInventory;
        // Escrow is built from clones before any coins are removed, because removal changes the
        // stack sizes. For example, a reward of 30 taken from stacks of 20 and 25 gives escrow
        // entries of 20 and 10. With a reward of 0, nothing is added and the loop stops at once.
        foreach (var coin in inventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins"))
        {
            var escrow = coin.Clone();
            escrow.m_stack = Math.Min(wallet, coin.m_stack); if (escrow.m_stack > 0) request.Escrow.Add(FamilyGear.SaveCargo(escrow));
            wallet -= escrow.m_stack; if (wallet == 0) break;
        }
        // Validate runs before the projection is taken, so if it throws, no coins have been
        // touched.
        request.Validate();
        var coinProjection = WageRecovery.Projection(inventory);
        try
        {
            wallet = reward;
            foreach (var coin in inventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins").ToArray())
            {
                var removed = Math.Min(wallet, coin.m_stack); inventory.RemoveItem(coin, removed); wallet -= removed;
                if (wallet == 0) break;
            }
            family.Requests.Add(request);
            a.SavePersonal(); Plugin.Persist();
        }
        catch
        {
            family.Requests.Remove(request);
            WageRecovery.RestoreProjection(inventory, coinProjection); a.SavePersonal(); throw;
        }
    }

    /// <summary>
    /// Returns how many of this exact item the actor can give away. Equipped, reserved, unusable or
    /// non-personal items give 0. The count covers usable, unreserved items in the personal, pack
    /// and body inventories and is passed to Surplus with a reserve of 1. For arrows the reserve is
    /// 20 when the actor has a bow or hunts, and 0 otherwise.
    /// </summary>
    private static int Spare(FamilyActor a, ItemDrop.ItemData item)
    {
        if (item.m_equipped || BoardJobs.Reserved(item) || !Usable(item) || !a.PersonalInventory.ContainsItem(item)) return 0;
        var spare = a.PersonalInventory.GetAllItems().Concat(a.Pack.GetInventory().GetAllItems()).Concat(a.Body.GetInventory().GetAllItems())
            .Where(i => !BoardJobs.Reserved(i) && Usable(i)).ToArray();
        var prefab = FamilyGear.PrefabName(item); var kind = VillageBarter.ToolKind(item);
        // For tools, any item of the same kind at equal or higher tier counts as owned, so giving
        // away a weaker duplicate is allowed.
        var owned = kind != "" ? spare.Where(i => VillageBarter.ToolKind(i) == kind && i.m_shared.m_toolTier >= item.m_shared.m_toolTier).Sum(i => i.m_stack) :
            spare.Where(i => FamilyGear.PrefabName(i) == prefab).Sum(i => i.m_stack);
        var slot = FamilyGear.SlotFor(item);
        if (slot is "Chest" or "Legs")
        {
            var better = spare.Where(i => FamilyGear.SlotFor(i) == slot && i != item).ToArray();
            // A chest or leg piece is spare only if another piece in the same slot has at least as
            // much armour, so the best piece is never given away.
            if (better.Length == 0 || better.Max(i => i.GetArmor()) < item.GetArmor()) return 0;
            owned = spare.Where(i => FamilyGear.SlotFor(i) == slot).Sum(i => i.m_stack);
        }
        var arrows = prefab == "ArrowWood" && (spare.Any(FamilyArchery.IsBow) || a.Person.WorkPriority == "Hunt") ? 20 : 0;
        return Math.Min(item.m_stack, EquipmentRequestRules.Surplus(owned, prefab == "ArrowWood" ? arrows : 1));
    }

    internal static bool CanSupply(FamilyActor a, VillageRequest q, out string reason)
    {
        // This default reason is kept when every check passes but the spare count is too low.
        reason = "I need enough spare usable equipment in my personal possessions. I keep my last usable tool or bow and a hunting arrow reserve.";
        var board = VillageRequestRuntime.Board(q.Board);
        var chest = VillageRequestRuntime.Chest(q);
        if (!board || !chest || !NoticeStorage.Available(q, chest))
        {
            reason = "The equipment request's board is unavailable."; return false;
        }
        if (!Cottage.WalkRoute(a.transform.position, FamilyHome.ContainerPoint(chest, a.transform.position)))
        {
            reason = "There is no walking route to this board."; return false;
        }
        // Spare is summed over personal items only. For arrows, the sum is also capped by the
        // surplus across every inventory, including unusable stacks.
        var matching = a.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == q.Item && !BoardJobs.Reserved(i) && Usable(i)).ToArray();
        var spare = matching.Sum(i => Spare(a, i));
        if (q.Item == "ArrowWood")
        {
            var arrows = a.PersonalInventory.GetAllItems().Concat(a.Pack.GetInventory().GetAllItems()).Concat(a.Body.GetInventory().GetAllItems())
                .Where(i => !BoardJobs.Reserved(i)).ToArray();
            var minimum = arrows.Any(FamilyArchery.IsBow) || a.Person.WorkPriority == "Hunt" ? 20 : 0;
            spare = Math.Min(spare, EquipmentRequestRules.Surplus(arrows.Where(i => FamilyGear.PrefabName(i) == q.Item).Sum(i => i.m_stack), minimum));
        }
        return spare >= q.Quantity - q.Delivered;
    }

    /// <summary>
    /// Only the accepted worker can deliver. Spare is recomputed for each stack after the earlier
    /// removals, so the reserve still holds as items leave. Returns the number of items moved.
    /// </summary>
    internal static int Deliver(FamilyActor a, VillageRequest q, Container board)
    {
        if (q.State != "Accepted" || q.Worker != a.Person.Id || !NoticeStorage.Available(q, board)) return 0;
        return BoardTransferRecovery.Execute(a, q, board, () =>
        {
            var remaining = q.Quantity - q.Delivered; var moved = 0;
            foreach (var item in a.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == q.Item).ToArray())
            {
                var actual = NoticeStorage.MarkDelivery(item, q);
                actual.m_stack = Math.Min(remaining, Spare(a, item));
                if (actual.m_stack < 1) continue;
                // Removes only as many as Insert reports placed, so a full chest leaves the rest
                // of the stack in the inventory.
                var movedNow = NativePropertyTransfer.Insert(board.GetInventory(), actual);
                a.PersonalInventory.RemoveItem(item, movedNow);
                q.RecordDelivery(a.Person.Id, movedNow);
                remaining -= movedNow; moved += movedNow; if (remaining == 0) break;
            }
            // Pays the worker any reward that has been earned but not yet paid.
            if (q.Earned > q.Paid) VillageRequestRuntime.Claim(q, a.PersonalInventory);
            a.SavePersonal(); return moved;
        });
    }

    internal static void Collect(FamilyActor a, VillageRequest q, Container board)
    {
        BoardTransferRecovery.Execute(a, q, board, () =>
        {
            // Arrows go to the pack because Satisfied counts arrows only in the pack.
            var destination = q.Item == "ArrowWood" ? a.Pack.GetInventory() : a.PersonalInventory;
            var moved = NoticeStorage.Move(board.GetInventory(), destination, i => NoticeStorage.Delivery(i, q), strip: true);
            a.SavePack(); a.SavePersonal(); return moved;
        });
        // Equipping happens after the transfer so the collected item can be the one chosen.
        FamilyEquipment.EquipRequested(a, q.Item);
    }

    /// <summary>
    /// Collects finished notice work first, then handles this actor's open or accepted equipment
    /// requests. Cancelling, refunding and funding happen only for requests posted at this board.
    /// </summary>
    internal static void Visit(FamilyActor a, SettlementBoard board)
    {
        NoticeWork.CollectNpc(a);
        foreach (var q in Plugin.Family.Requests.Where(q => q.Task == "Equipment" && q.Employer == a.Person.Id &&
                     (q.State == "Open" || q.State == "Accepted")).ToArray())
        {
            if (Satisfied(a, q.Item))
            {
                if (q.Board.Key == Settlement.Key(board))
                {
                    // The item is no longer needed, so the request is withdrawn and its escrow is
                    // refunded.
                    q.Cancel(); CottageRequests.Refund(q); Plugin.Persist();
                }
            }
            else if (EquipmentRequestRules.Help(q) && q.State == "Open" && q.Board.Key == Settlement.Key(board))
            {
                FundHelp(a, q);
            }
        }
        if (CanPost(a)) Post(a, board);
    }

    /// <summary>
    /// Funds an unpaid help request once the actor can afford the price. It follows Post's order:
    /// clone coins into escrow, attach the escrow, then remove the coins. On failure, the reward
    /// and escrow are reset and the coins are restored.
    /// </summary>
    private static void FundHelp(FamilyActor a, VillageRequest q)
    {
        var price = EquipmentRequestRules.Price(q.Item);
        if (!EquipmentRequestRules.Funded(a.PersonalCoins, price)) return;
        var inventory = a.PersonalInventory;
        var coinProjection = WageRecovery.Projection(inventory);
        var wallet = price; var escrow = new List<PackItem>();
        foreach (var coin in inventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins"))
        {
            var item = coin.Clone(); item.m_stack = Math.Min(wallet, coin.m_stack);
            if (item.m_stack > 0) escrow.Add(FamilyGear.SaveCargo(item)); wallet -= item.m_stack; if (wallet == 0) break;
        }
        try
        {
            EquipmentRequestRules.FundHelp(q, escrow);
            wallet = price;
            foreach (var coin in inventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins").ToArray())
            {
                var removed = Math.Min(wallet, coin.m_stack); inventory.RemoveItem(coin, removed); wallet -= removed;
                if (wallet == 0) break;
            }
            a.SavePersonal(); Plugin.Persist();
        }
        catch
        {
            q.RewardQuantity = 0; q.Escrow.Clear();
            WageRecovery.RestoreProjection(inventory, coinProjection); a.SavePersonal(); throw;
        }
    }

    /// <summary>
    /// Armour needs protection of at least 2, arrows need 20 unreserved ones in the pack, and a bow
    /// must be usable. Other items are built from their prefab so their tool kind and tier can be
    /// checked.
    /// </summary>
    internal static bool Satisfied(FamilyActor a, string item)
    {
        if (item is "ArmorLeatherChest" or "ArmorLeatherLegs")
            return FamilyEquipment.OwnedProtection(a, item == "ArmorLeatherChest" ? "Chest" : "Legs") >= 2f;
        if (item == "ArrowWood")
            return a.Pack.GetInventory().GetAllItems().Where(i => !BoardJobs.Reserved(i) && FamilyGear.PrefabName(i) == item).Sum(i => i.m_stack) >= 20;
        if (item == "Bow") { var bow = FamilyArchery.Bow(a); return bow is not null && Usable(bow); }
        var built = FamilyGear.Build(new GearSlot { Prefab = item });
        return built is not null && VillageBarter.HasTool(a, VillageBarter.ToolKind(built), built.m_shared.m_toolTier);
    }

    /// <summary>
    /// Returns true for every eligible actor. Before the visit it equips owned armour, and hunters
    /// without a usable bow equip one.
    /// </summary>
    internal static bool ReadyToVisit(FamilyActor a)
    {
        if (!Eligible(a)) return false;
        FamilyEquipment.EquipOwnedArmour(a);
        var bow = FamilyArchery.Bow(a);
        if ((a.Person.WorkPriority == "Hunt" || (a.Person.Wish == "Work" && a.Person.WishValue == "Hunt")) && (bow is null || !Usable(bow)))
            FamilyEquipment.EquipRequested(a, "Bow");
        return true;
    }
}

/*
 * Builders use these routines to post, fund, refund and maintain coin-paid construction contracts
 * in the family request ledger. Post checks that the plot needs the item and that there is a
 * reachable player-built board nearby. It then calls Fund, which moves private coins into the
 * request's escrow. Chest decides which container can receive deliveries for a contract. Refund
 * and Maintain return escrow to the employer or the local player once a contract is canceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    // Construction contracts use the existing request ledger and
    // settle reservations only by validated claim or invalidation.
    internal static class CottageRequests
    {
        /// <summary>
        /// Picks the chest rule by contract kind: notice contracts, employerless requests and
        /// household requests each use their own check. A construction chest must sit on a
        /// CottagePlot whose ZDO identity equals the request's project. The employer must be alive
        /// and still building that project, and the plot must be approved, unfinished, unpaused,
        /// accessible and not in use.
        /// </summary>
        internal static bool Chest(VillageRequest request, Container chest) => request.NoticeContract ? NoticeStorage.Available(request, chest) :
            request.Employer == "" ? FamilyHome.IsHouseholdChest(chest, true) : request.Purpose == "Household" ? HouseholdRequests.Chest(request, chest) :
            (chest ? chest.GetComponent<CottagePlot>() : null) is CottagePlot plot && plot && DynastyPlugin.Instance.Family?.People.FirstOrDefault(p => p.Id == request.Employer) is Person owner &&
            owner.Alive && owner.BuildingHome && owner.HomeProject == request.Project && BackgroundTimber.Identify(plot.GetComponent<ZNetView>().GetZDO()) == request.Project &&
            plot.Approved && !plot.Completed && !plot.Paused && plot.Accessible && !chest.IsInUse();
        internal static bool Post(FamilyActor actor, CottagePlot plot, string item, int wanted)
        {
            // The employer is refused when the ledger holds 256 requests or when they already have
            // any unsettled non-notice request, so each builder funds at most one contract at a
            // time.
            FamilyState family = actor.Plugin.Family; if (!CottageProcurement.Allowed(actor, plot) || !VillageRequest.Items.Contains(item) || wanted < 1 || family.Requests.Count >= 256 ||
                family.Requests.Any(q => q.Employer == actor.Person.Id && q.Purpose != "Notice" && !q.Settled)) return false;
            // Takes the first qualifying board within 12 units of the plot that the actor has a
            // walk route to.
            SettlementBoard board = SceneIndex.Get<SettlementBoard>().Where(b => b && VillagePieceAccess.Allows(b) && b.GetComponent<Piece>().IsPlacedByPlayer() &&
                PrivateArea.CheckAccess(b.transform.position, 0, false, false) && Vector3.Distance(b.transform.position, plot.transform.position) <= 12).FirstOrDefault(
                b => Cottage.WalkRoute(actor.transform.position, b.transform.position)); if (!board) return false;
            Dictionary<string, int> needs = Cottage.Cost(plot.Remaining().Select(i => plot.Parts[i]), true);
            // Only the item that procurement currently names as needed can be requested.
            if (CottageProcurement.Needed(plot) != item || !needs.TryGetValue(item, out int needed)) return false;
            // Caps the request at the shortfall. For example, needing 10 with 2 in the chest and 1
            // carried caps it at 7. A shortfall of zero yields 0, which Fund rejects.
            wanted = Math.Min(wanted, Math.Max(0, needed - VillageRequestRuntime.Count(plot.GetComponent<Container>().GetInventory(), item) - VillageRequestRuntime.Count(actor.PersonalInventory, item)));
            ItemDrop.ItemData sample = FamilyGear.Build(new PackItem { Prefab = item, Stack = 1 });
            if (sample == null) return false; int unit = VillageBarter.Price(sample);
            if (unit < 1 || NativePropertyTransfer.Room(plot.GetComponent<Container>().GetInventory(), sample) < 1) return false;
            return Fund(actor, board, plot.GetComponent<Container>(), actor.Person.HomeProject, "Construction", item, wanted);
        }
        internal static bool Fund(FamilyActor actor, SettlementBoard board, Container chest, string project, string purpose, string item, int wanted, string task = "Delivery", UnityEngine.Component target = null)
        {
            FamilyState family = actor.Plugin.Family; if (wanted < 1 || family.Requests.Count >= 256 || family.Requests.Any(q => q.Employer == actor.Person.Id && q.Purpose != "Notice" && !q.Settled)) return false;
            ItemDrop.ItemData sample = FamilyGear.Build(new PackItem { Prefab = item, Stack = 1 }); if (sample == null && task == "Delivery") return false;
            int unit = task == "Delivery" ? VillageBarter.Price(sample) : 1; if (unit < 1) return false;
            int room = task == "Delivery" || task == "Cook" ? sample == null ? 0 : NativePropertyTransfer.Room(chest.GetInventory(), sample) : 10;
            // Keeps 4 coins back and pays a whole unit price per item. For example, 50 coins at a
            // price of 3 with room for 20 and 7 wanted gives min(10, 7) = 7 and min(20, 46/3 = 15)
            // = 15, so quantity 7 and reward 21.
            int quantity = Math.Min(Math.Min(10, wanted), Math.Min(room, Math.Max(0, actor.PersonalCoins - 4) / unit)); if (quantity < 1) return false;
            int reward = quantity * unit; ItemDrop.ItemData[] owned = actor.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins").ToArray();
            VillageRequest request = new VillageRequest { Task = task, Target = target ? Settlement.Fixture(target) : new HomeFixture(), Employer = actor.Person.Id, Project = project, Purpose = purpose, Board = Settlement.Fixture(board), Chest = Settlement.Fixture(chest), Item = item, Quantity = quantity, Reward = "Coins", RewardQuantity = reward };
            // Escrow copies coin stacks in order up to the reward. With stacks of 15 and 20 and a
            // reward of 21, it records 15 and 6. The removal loop below takes the same amounts
            // after validation.
            int funded = reward; foreach (ItemDrop.ItemData stack in owned) { ItemDrop.ItemData cargo = stack.Clone(); cargo.m_stack = Math.Min(funded, stack.m_stack); request.Escrow.Add(FamilyGear.SaveCargo(cargo)); funded -= cargo.m_stack; if (funded == 0) break; }
            request.Validate(); if (BoardJobRules.Service(request)) BoardJobs.RequirePost(request);
            funded = reward; foreach (ItemDrop.ItemData stack in owned) { int take = Math.Min(funded, stack.m_stack); actor.PersonalInventory.RemoveItem(stack, take); funded -= take; if (funded == 0) break; }
            if (BoardJobRules.Service(request)) family.Version = 3;
            family.Requests.Add(request); actor.SavePersonal(); actor.Plugin.Persist(null); actor.WorkStatus = "Posted a funded " + item + " request for my " + (purpose == "Household" ? "household" : "home"); return true;
        }
        internal static int Refund(VillageRequest request)
        {
            // Employerless requests refund into the local player's inventory. An employer's refund
            // needs that actor to be loaded and locally authoritative, and otherwise returns 0.
            if (request.Employer == "") return VillageRequestRuntime.Claim(request, Player.m_localPlayer.GetInventory(), true);
            if (!DynastyPlugin.Instance.Actors.TryGetValue(request.Employer, out FamilyActor actor) || !actor || !actor.LocalAuthority) return 0;
            int refunded = VillageRequestRuntime.Claim(request, actor.PersonalInventory, true); actor.SavePersonal(); actor.Plugin.Persist(null); return refunded;
        }
        // A settlement keeps its bounded ledger but a contract is canceled if its builder leaves/changes.
        internal static void Maintain(FamilyActor actor)
        {
            // Runs only for the local authority in a non-networked session.
            if (actor.Plugin.Network.Networked || !actor.LocalAuthority || actor.Plugin.Family == null) return;
            foreach (VillageRequest request in actor.Plugin.Family.Requests.Where(q => q.Employer == actor.Person.Id && q.Purpose != "Notice" && !q.Settled))
            {
                // Household contracts stay valid while still needed. Construction contracts stay
                // valid while the builder is building the same project.
                bool valid = request.Purpose == "Household" ? HouseholdRequests.Needed(request) : actor.Person.BuildingHome && actor.Person.HomeProject == request.Project;
                if (!valid && (request.State == "Open" || request.State == "Accepted")) request.Cancel();
                // The refund is driven by the ledger's Refund and Refunded fields rather than the
                // returned amount, so it runs on every call while they differ.
                if (request.Refund > request.Refunded) Refund(request);
            }
        }
    }
}

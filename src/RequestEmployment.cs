/*
 * Decides which village board requests a resident may take, picks one and records the acceptance.
 * `Choose` keeps the open requests on loaded boards that `CanAccept` passes, each paired with its
 * distance to the delivery chest, and lets `ResidentCareers.Choose` pick among them. `CanAccept`
 * applies shared gates in a fixed order, and the first failure supplies the spoken reason; it then
 * hands off by task kind to equipment, notice, resource or service checks. `Accept` re-runs
 * `CanAccept`, sets the resident's work priority, records the pack baselines, marks the request
 * accepted and persists. `Offers` and `Describe` turn the same data into text for the resident.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor;

internal static class RequestEmployment
{
    internal static VillageRequest Choose(FamilyActor actor)
    {
        // Rewards and durable household relationship affect work choice; none bypasses reservations or needs.
        var family = actor.Plugin.Family;
        var career = ResidentCareers.Ensure(family, actor.Person);
        var viable = new List<(VillageRequest request, float distance)>();
        // Holds the refusal reason from the first blocked request in the resident's preferred
        // trade.
        var preferredBlocker = "";
        foreach (var request in family.Requests.Where(q => q.State == "Open" && VillageRequestRuntime.Board(q.Board)))
        {
            if (CanAccept(actor, request, out var reason))
                viable.Add((request, Vector3.Distance(actor.transform.position, new Vector3(request.Chest.X, request.Chest.Y, request.Chest.Z))));
            else if (preferredBlocker == "" && ResidentCareers.RequestTrade(request) == career.PreferredTrade)
                preferredBlocker = reason;
        }
        var selected = ResidentCareers.Choose(family, actor.Person, viable);
        // The blocker is appended to the career reason only when no request was picked, or the
        // pick is in another trade.
        if (preferredBlocker != "" && (selected == null || ResidentCareers.RequestTrade(selected) != career.PreferredTrade))
            career.Reason += " Preferred work is blocked: " + preferredBlocker;
        return selected;
    }
    /// <summary>
    /// Maps an item to a work role; tests run in order, so `Stone` and ore loot become Stonecutter,
    /// and an item matching none is Farmer if it is produce, otherwise Forage.
    /// </summary>
    internal static string Role(string item)
    {
        if (item == "Coins") return "GoldMiner";
        if (item == "Wood") return "Woodcutter";
        if (item == "Stone" || FamilyMining.OreLoot(item)) return "Stonecutter";
        if (item == "Flint") return "Flint";
        if (item == "RawMeat") return "Hunt";
        return FamilyFarming.IsProduce(item) ? "Farmer" : "Forage";
    }
    /// <summary>
    /// Returns at most three open requests, in list order, whose board and chest are loaded and
    /// whose chest lies within work range of home; acceptability is not checked here.
    /// </summary>
    internal static VillageRequest[] Offers(FamilyActor actor) =>
        actor.Plugin.Family.Requests.Where(q => q.State == "Open" && VillageRequestRuntime.Board(q.Board) && VillageRequestRuntime.Chest(q) &&
            Vector3.Distance(Settlement.HomeFor(actor.Person), new Vector3(q.Chest.X, q.Chest.Y, q.Chest.Z)) <= actor.Plugin.WorkRange).Take(3).ToArray();
    internal static bool CanAccept(FamilyActor actor, VillageRequest request, out string reason, ItemDrop.ItemData? proposedTool = null)
    {
        var person = actor.Person; reason = "";
        // Networked sessions and residents without local authority are always refused, together
        // with the rest of the personal and duty gates.
        if (actor.Plugin.Network.Networked || !actor.LocalAuthority ||
            !person.Alive || person.Candidate || person.ArrivalPending || person.IslandId != "" || person.Age < 18 ||
            person.BuildingHome || person.HomeSite != null || actor.IsElder || actor.Recovering ||
            person.Order != "Home" || !person.Works || actor.Pack == null || actor.Pack.IsInUse()) { reason = "I need to be a healthy adult, at home and on duty before taking paid work."; return false; }
        if (!DepartureRules.CanWorkFor(actor.Plugin.Family, person, request))
        { reason = DepartureRules.Leaving(person) ? "I am leaving after mistreatment and will not accept new work." : "I work for my own village now."; return false; }
        if (ExpeditionRules.Returning(person.Expedition)) { reason = "I am returning home after an expedition"; return false; }
        if (request.Employer == person.Id) { reason = "I cannot accept my own funded household request."; return false; }
        if (request.NoticeContract && request.Task == "Escort")
        {
            // An escort contract with no employer is judged against the active family member, by
            // trust first, then personality.
            var employer = request.Employer == "" ? actor.Plugin.Family.ActiveId : request.Employer;
            reason = ExpeditionTrust.Refusal(person, employer, request.Danger);
            if (reason != "") return false;
            reason = ExpeditionPersonality.Refusal(actor.Plugin.Family, person, employer, request.Danger);
            if (reason != "") return false;
        }
        // A resident may hold only one accepted contract at a time.
        if (request.State != "Open" || actor.Plugin.Family.Requests.Any(q => q.State == "Accepted" && q.Worker == person.Id))
        { reason = "That work is already reserved, or I already have a contract."; return false; }
        // Any contract whose earnings exceed the amount paid blocks new work until that payment is
        // collected.
        if (actor.Plugin.Family.Requests.Any(q => q.Worker == person.Id && q.Earned > q.Paid))
        { reason = "I need space in my personal possessions to collect my previous payment first."; return false; }
        if (Vector3.Distance(Settlement.HomeFor(person), new Vector3(request.Chest.X, request.Chest.Y, request.Chest.Z)) > actor.Plugin.WorkRange)
        { reason = "The delivery chest is outside my configured work range."; return false; }
        // Order decides which check runs: equipment first, then special or auto-build notices,
        // then non-service resource requests using the item's `Role`, and otherwise board service
        // jobs.
        if (request.Task == "Equipment") return EquipmentRequests.CanSupply(actor, request, out reason);
        if (NoticeWork.Special(request) || request.AutoBuild) return NoticeWork.Ready(actor, request, out reason);
        if (!BoardJobRules.Service(request)) return RequestReadiness.CanAccept(actor, request, out reason, Role(request.Item), proposedTool);
        return BoardJobs.Ready(actor, request, out reason, proposedTool);
    }
    internal static bool Accept(FamilyActor actor, VillageRequest request, out string reason)
    {
        // The default reason survives only when the request is missing from the list; otherwise
        // `CanAccept` overwrites it.
        reason = "This request is no longer on the board.";
        if (!actor.Plugin.Family.Requests.Contains(request) || !CanAccept(actor, request, out reason)) return false;
            ResidentCareers.Ensure(actor.Plugin.Family, actor.Person);
        // A hunt-loot request gives Hunt, an equipment request keeps the current priority, and a
        // service request gives Farmer for planting or General otherwise; any other request gives
        // the item's role, such as Woodcutter for `Wood`.
        actor.Person.WorkPriority = request.HuntLoot ? "Hunt" : request.Task == "Equipment" ? actor.Person.WorkPriority : BoardJobRules.Service(request) ? (request.Task == "Plant" ? "Farmer" : "General") : Role(request.Item);
        actor.Person.IndependentWork = true;
        actor.Person.WorkChoiceSet = true;
        // The pack is captured before `request.Accept`, which receives the number of the requested
        // item already held, so those items can be told apart from later gathering.
        request.MaterialBaseline = actor.Pack.GetInventory().GetAllItems().Select(FamilyGear.SaveCargo).ToList();
        request.Accept(actor.Person.Id, VillageRequestRuntime.Count(actor.Pack.GetInventory(), request.Item));
        request.ProtectedItems = actor.Pack.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == request.Item)
            .Select(FamilyGear.SaveCargo).ToList();
        request.ProtectionRecorded = true;
        actor.Plugin.Persist(); return true;
    }
    internal static string Describe(FamilyActor actor)
    {
        var current = actor.Plugin.Family.Requests.FirstOrDefault(q => q.Worker == actor.Person.Id && q.State == "Accepted");
        // An accepted contract takes precedence over listing offers.
        if (current != null) return "I already have paid work: " + current.Delivered + "/" + current.Quantity + " " + MeadowsPieces.Label(current.Item) + " delivered. Food, safety and shelter still come first.";
        var offers = Offers(actor);
        if (offers.Length == 0) return "There are no open funded requests at a loaded board near my home. The board needs a reachable delivery chest and a real reserved reward.";
        // Each offer is followed by its own `CanAccept` result or refusal reason.
        return "These nearby requests have real rewards reserved. I will accept suitable work only when my needs, tools, pack and walking routes permit it.\n" + string.Join("\n", offers.Select(q => q.Quantity + " " + MeadowsPieces.Label(q.Item) + " for " + q.RewardQuantity + " " + MeadowsPieces.Label(q.Reward) + ": " + (CanAccept(actor, q, out var reason) ? "I can take this work." : reason)));
    }
}

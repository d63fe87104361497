/*
 * Lets a family member post a time-limited offer of delivery work at a nearby settlement board,
 * and lets the player hire them from it. Eligible checks the offer rules, local authority,
 * non-networked play, an unused pack, daytime and the absence of a pending meal; Wanted also
 * requires no unexpired offer from the same person. Post prunes stale offers and stores a new one.
 * Hire rechecks the offer through CanHire, posts a real request and accepts it for the worker. The
 * family data is persisted after each change to the offers.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class ServiceOfferRuntime
{
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;

    internal static bool Eligible(FamilyActor actor) =>
        ServiceOfferRules.Available(Plugin.Family, actor.Person, Plugin.ElderAge.Value) &&
        actor.LocalAuthority && !Plugin.Network.Networked && actor.Brain.CanSocialize &&
        !actor.Recovering && actor.Pack && !actor.Pack.IsInUse() && !EnvMan.IsNight() &&
        !FamilyState.WantsAMeal(actor.Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value);

    internal static bool Wanted(FamilyActor actor) =>
        Eligible(actor) && !Plugin.Family.ServiceOffers.Any(o =>
            o.Person == actor.Person.Id && o.Expires > Plugin.Family.PlayedSeconds);

    internal static string Role(FamilyActor actor)
    {
        var p = actor.Person;
        var role = p.Wish == "Work" ? p.WishValue : p.WorkPriority;
        // The work wish value takes precedence over the work priority; a role with no item falls
        // back to Forage.
        return ServiceOfferRules.Item(role) == "" ? "Forage" : role;
    }

    internal static bool Post(FamilyActor actor, SettlementBoard board)
    {
        // The actor must stand within 2.1 units of the board, and its home must be within work
        // range of that board.
        if (!Wanted(actor) || !board ||
            Vector3.Distance(actor.transform.position, board.transform.position) > 2.1f ||
            Vector3.Distance(Settlement.HomeFor(actor.Person), board.transform.position) > Plugin.WorkRange)
            return false;
        if (NoticeStorage.Ensure(board) == null) return false;
        var family = Plugin.Family;
        // Drops the person's earlier offer, expired offers and offers from people no longer alive
        // or listed, before the cap of 256 is checked.
        family.ServiceOffers.RemoveAll(o => o.Person == actor.Person.Id || o.Expires <= family.PlayedSeconds ||
            !family.People.Any(p => p.Id == o.Person && p.Alive));
        if (family.ServiceOffers.Count >= 256) return false;
        var role = Role(actor);
        var item = ServiceOfferRules.Item(role);
        // Wood and Stone give 40, Flint 20 and anything else 10; the quote uses a reference price
        // of at least 1, and the offer expires 1200 played seconds after posting.
        var quantity = item == "Wood" || item == "Stone" ? 40 : item == "Flint" ? 20 : 10;
        family.ServiceOffers.Add(new ServiceOffer
        {
            Person = actor.Person.Id, Board = Settlement.Fixture(board).Key, Role = role, Item = item,
            Quantity = quantity, Price = NoticeContractRules.Quote("Delivery", quantity, Math.Max(1, BarterRules.ReferencePrice(item)), 0),
            Posted = family.PlayedSeconds, Expires = family.PlayedSeconds + 20 * 60.0,
        });
        Plugin.Persist();
        actor.WorkStatus = "Posted a service offer at the notice board";
        return true;
    }

    /// <summary>
    /// Builds an unposted request shaped like the one Hire posts, so CanAccept can be checked
    /// without posting anything.
    /// </summary>
    private static VillageRequest Trial(ServiceOffer offer, SettlementBoard board) => new()
    {
        NoticeContract = true, Purpose = "Notice", Task = "Delivery", Board = Settlement.Fixture(board),
        Chest = Settlement.Fixture(board.GetComponent<Container>()), Item = offer.Item,
        Quantity = offer.Quantity, Reward = "Coins", RewardQuantity = offer.Price,
    };

    internal static bool CanHire(ServiceOffer offer, SettlementBoard board, out string reason)
    {
        // This default reason is kept when the offer is gone or fails the local check.
        reason = "This offer is no longer available.";
        var family = Plugin.Family;
        if (!family.ServiceOffers.Contains(offer) || !ServiceOfferRules.Local(offer, Settlement.Key(board), family.PlayedSeconds)) return false;
        if (!Plugin.Actors.TryGetValue(offer.Person, out var actor) || !actor)
        {
            reason = "The worker is not loaded nearby. Return when they are in the area.";
            return false;
        }
        if (!Eligible(actor))
        {
            reason = "The worker is busy, off duty or attending to personal needs. Check their plans and try later.";
            return false;
        }
        return RequestEmployment.CanAccept(actor, Trial(offer, board), out reason);
    }

    internal static VillageRequest Hire(ServiceOffer offer, SettlementBoard board)
    {
        if (!CanHire(offer, board, out var reason)) throw new InvalidOperationException(reason);
        var actor = Plugin.Actors[offer.Person];
        var request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), offer.Item,
            offer.Quantity, "Coins", offer.Price, "Delivery", null, 0f, false, 1, "Meadows", false);
        // Cancels the just-posted request if acceptance fails or throws, then rethrows; the offer
        // stays listed.
        try
        {
            if (!RequestEmployment.Accept(actor, request, out reason)) throw new InvalidOperationException(reason);
        }
        catch
        {
            VillageRequestRuntime.Cancel(request);
            throw;
        }
        Plugin.Family.ServiceOffers.Remove(offer);
        Plugin.Persist();
        return request;
    }
}

/*
 * Tracks the danger agreement between an expedition leader (the local player or another villager)
 * and a companion, from the start checks through warnings, renegotiation and the walk home. The
 * agreement sits on the companion's Person, or on the escort notice itself when the local player
 * is the notice's worker. Tick runs on the non-networked host and keeps each agreement in step
 * with orders and contracts. It feeds leader and worker positions to Observe, which turns
 * ExpeditionRules verdicts into messages, trust breaches and Return. Respond and Renegotiate are
 * the player's answers to a warning. ReturnPoint then steers a returning companion home or to its
 * last safe point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class ExpeditionRuntime
{
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    /// <summary>
    /// Last leader position per person, tagged with the agreement Id it was taken under, so service
    /// time is only accrued between two samples from the same outing.
    /// </summary>
    private static readonly Dictionary<string, (string session, Vector3 point)> TravelSamples = new();
    /// <summary>
    /// Cached route check per person: the time it expires, the home it was computed for, and
    /// whether the home is directly walkable.
    /// </summary>
    private static readonly Dictionary<string, (float until, Vector3 home, bool direct)> Routes = new();
    internal static string Biome(Vector3 point) => WorldGenerator.instance.GetBiome(point.x, point.z).ToString();
    internal static string DefaultDanger
    {
        get
        {
            // Rank below zero means the player stands in a biome ExpeditionRules does not support,
            // so the agreement falls back to "Meadows".
            int rank = ExpeditionRules.Rank(Biome(Player.m_localPlayer.transform.position));
            return rank < 0 ? "Meadows" : ExpeditionRules.Biomes[rank];
        }
    }
    /// <summary>
    /// The principal is who the companion holds the promise with: the active family member when the
    /// player leads, otherwise the leading villager.
    /// </summary>
    private static ExpeditionAgreement New(string leader, string worker, string danger, string source,
        string contract = "", bool confirmed = true) => new()
    {
        Leader = leader, Principal = leader == NoticeWork.PlayerWorker ? Plugin.Family.ActiveId : leader, Worker = worker,
        Danger = danger, Source = source, Contract = contract, Confirmed = confirmed
    };
    internal static void RequireStart(Person person, string danger)
    {
        // An explicit danger wins, then the current agreement's danger, then the biome the player
        // is standing in.
        string target = danger ?? person.Expedition?.Danger ?? DefaultDanger;
        string refusal = ExpeditionTrust.Refusal(person, Plugin.Family.ActiveId, target);
        if (refusal != "") throw new InvalidOperationException(refusal);
        refusal = ExpeditionPersonality.Refusal(Plugin.Family, person, Plugin.Family.ActiveId, target);
        if (refusal != "") throw new InvalidOperationException(refusal);
        // Hired outsiders with paid time left cannot start above the danger they were hired for.
        // Raising it goes through QuoteUpgrade and Renegotiate at a warning.
        if (!HireRules.FamilyMember(Plugin.Family, person) && person.HireUntil > Plugin.WorldDays &&
            ExpeditionRules.Rank(target) > ExpeditionRules.Rank(person.HireDanger))
            throw new InvalidOperationException($"Your paid day covers {person.HireDanger}. Keep that agreement and negotiate a top-up at a danger warning.");
        // Both the player and the companion's actor, when loaded, must stand at or below the
        // target rank, so an outing cannot begin already in breach.
        if (ExpeditionRules.Rank(Biome(Player.m_localPlayer.transform.position)) > ExpeditionRules.Rank(target) ||
            Plugin.Actors.TryGetValue(person.Id, out var actor) && actor && ExpeditionRules.Rank(Biome(actor.transform.position)) > ExpeditionRules.Rank(target))
            throw new InvalidOperationException("Return to the agreed biome before starting this outing, or choose the current danger level");
        if (danger != null && ExpeditionRules.Rank(danger) < 0) throw new InvalidOperationException("Choose a supported biome agreement");
        if (ExpeditionRules.Returning(person.Expedition))
            throw new InvalidOperationException(person.Name + " is returning home after refusing the expedition");
        if (person.Expedition?.State == "Warned") throw new InvalidOperationException("Respond to the expedition warning before asking them to follow again");
        // A confirmed, unfinished outing may be restarted at its own danger or with no danger
        // given, but not switched to another biome.
        if (person.Expedition is { Confirmed: true, State: not "Ended" } && danger != null && person.Expedition.Danger != danger)
            throw new InvalidOperationException("End the current outing before agreeing to a different biome");
    }
    internal static void BeginDirect(Person person, string danger)
    {
        // An agreement that is confirmed and not ended is kept as it is. Unconfirmed or ended ones
        // are replaced by a fresh confirmed one.
        if (person.Expedition is { Confirmed: true, State: not "Ended" }) return;
        person.Expedition = New(NoticeWork.PlayerWorker, person.Id, danger ?? DefaultDanger,
            HireRules.FamilyMember(Plugin.Family, person) ? "Family" : "Hire");
        person.Expedition.State = "Travelling";
    }
    internal static ExpeditionAgreement ForNotice(VillageRequest q)
    {
        // An empty Employer means the player posted the notice, so the player leads.
        string leader = q.Employer == "" ? NoticeWork.PlayerWorker : q.Employer;
        // When the player is the worker, the agreement is created once on the request and reused
        // afterwards.
        if (NoticeWork.OwnedByPlayer(q)) return q.Expedition ??= New(leader, q.Worker, q.Danger, "Notice", q.Id);
        // First throws if the worker is not a family person. AllowsService checks for that before
        // calling here.
        var person = Plugin.Family.People.First(p => p.Id == q.Worker);
        // The person's agreement is replaced whenever it belongs to a different contract, so each
        // notice gets a fresh agreement.
        if (person.Expedition?.Contract != q.Id) person.Expedition = New(leader, q.Worker, q.Danger, "Notice", q.Id);
        return person.Expedition;
    }
    internal static bool AllowsService(VillageRequest q)
    {
        if (!NoticeWork.OwnedByPlayer(q) && !Plugin.Family.People.Any(p => p.Id == q.Worker)) return false;
        // Service is only allowed while the agreement is Travelling, not while it is warned,
        // returning or ended.
        return ForNotice(q).State == "Travelling";
    }
    /// <summary>
    /// Returns null when a villager leader has no live actor loaded, so callers must check it.
    /// </summary>
    private static Humanoid Leader(ExpeditionAgreement a) => a.Leader == NoticeWork.PlayerWorker ? Player.m_localPlayer :
        Plugin.Actors.TryGetValue(a.Leader, out var actor) && actor ? actor.Body : null;
    private static bool Beyond(Vector3 point, ExpeditionAgreement a)
    {
        int rank = ExpeditionRules.Rank(Biome(point));
        // Unsupported biomes rank below zero and never count as beyond. For example, agreed rank 1
        // with a point at rank 2 is beyond, and rank 1 is not.
        return rank >= 0 && rank > ExpeditionRules.Rank(a.Danger);
    }
    /// <summary>
    /// True only when points 8 units north, south, east and west are all beyond, meaning the leader
    /// is well inside the forbidden biome and not just at its edge.
    /// </summary>
    private static bool Deep(Vector3 point, ExpeditionAgreement a) =>
        new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }.All(direction => Beyond(point + direction * 8f, a));
    private static void Settle(VillageRequest q)
    {
        // Only Open or Accepted requests are settled, which makes repeated calls harmless once the
        // request has been cancelled.
        if (q.State is not ("Open" or "Accepted")) return;
        q.Cancel();
        // Earnings not yet paid go to whoever did the work: the player's inventory, or the
        // worker's personal inventory, which is then saved.
        if (q.Earned > q.Paid)
        {
            if (NoticeWork.OwnedByPlayer(q)) VillageRequestRuntime.Claim(q, Player.m_localPlayer.GetInventory(), false);
            else if (Plugin.Actors.TryGetValue(q.Worker, out var actor) && actor)
            {
                VillageRequestRuntime.Claim(q, actor.PersonalInventory, false);
                actor.SavePersonal();
            }
        }
        CottageRequests.Refund(q);
    }
    /// <summary>
    /// Clears every task, target and travel state on the loaded actor so nothing pulls it away from
    /// heading home. A notice-based outing also settles its contract.
    /// </summary>
    private static void Return(Person person, ExpeditionAgreement a)
    {
        a.State = "Returning";
        person.Order = "Home";
        if (Plugin.Actors.TryGetValue(person.Id, out var actor) && actor)
        {
            actor.CancelExpedition();
            actor.CancelSupply();
            actor.ClearFarmIntent();
            actor.Chore = "";
            actor.ChorePoint = null;
            actor.Brain.Prey = null;
            actor.Brain.ClearTarget();
            actor.ResetTravel();
        }
        if (a.Source == "Notice")
        {
            var q = Plugin.Family.Requests.FirstOrDefault(q => q.Id == a.Contract);
            if (q != null) Settle(q);
        }
    }
    internal static void Respond(Person person, string response)
    {
        if (DepartureRules.Leaving(person) || person.IndependentVillage != "")
            throw new InvalidOperationException("They make their own travel decisions after leaving your village");
        var a = person.Expedition ?? throw new InvalidOperationException("No expedition agreement");
        if (!ExpeditionRules.MayRespond(a, NoticeWork.PlayerWorker)) throw new InvalidOperationException("Only the expedition leader can respond to this warning");
        // Older agreements without a principal are adopted by the active family member here.
        if (a.Principal == "") a.Principal = Plugin.Family.ActiveId;
        // When the agreement belongs to a predecessor, Respect is the only answer accepted.
        // TurnBack and Insist are refused.
        if (response != "Respect" && a.Principal != "" && a.Principal != Plugin.Family.ActiveId)
            throw new InvalidOperationException("Respect your predecessor's agreement and let this companion return home before arranging a new outing.");
        if (response == "TurnBack")
        {
            ExpeditionRules.TurnBack(a);
            Plugin.Say(person.Name + ": I'll give you time to turn back.");
        }
        else
        {
            if (a.State != "Warned") throw new InvalidOperationException("There is no active expedition warning");
            if (response is not ("Insist" or "Respect"))
                throw new InvalidOperationException("Unknown expedition response");
            // A refusal only counts as a breach candidate when the player insists while the leader
            // is actually standing beyond the agreed danger.
            bool beyond = response == "Insist" && Leader(a) is { } leader && Beyond(leader.transform.position, a);
            // Reputation drops only when Refuse reports a breach and Breach records a new one for
            // this agreement, which stops double penalties.
            if (ExpeditionRules.Refuse(a, beyond) && ExpeditionTrust.Breach(person, a, Plugin.Family.PlayedSeconds))
                ExpeditionLegacy.Reputation(Plugin.Family, false);
            Return(person, a);
            Plugin.Say(person.Name + ": I'm heading home. I'll look for a safe route.");
        }
        Plugin.Persist();
    }
    /// <summary>
    /// Prices a danger raise during a warning and throws on any reason the companion refuses.
    /// Family companions cost 0. A hire pays for the rest of its paid day, capped at one day. A
    /// notice pays for its undelivered share, for example Quantity 4 with Delivered 1 gives 0.75.
    /// </summary>
    internal static int QuoteUpgrade(Person person, string danger)
    {
        var a = person.Expedition ?? throw new InvalidOperationException("No expedition agreement");
        if (!ExpeditionRules.MayRespond(a, NoticeWork.PlayerWorker) || DepartureRules.Leaving(person) || person.IndependentVillage != "")
            throw new InvalidOperationException("Only your willing companion's active warning can be renegotiated");
        if (a.Principal != "" && a.Principal != Plugin.Family.ActiveId)
            throw new InvalidOperationException("This agreement belongs to your predecessor. Respect the refusal and arrange a new outing afterwards.");
        if (ExpeditionRules.Rank(danger) <= ExpeditionRules.Rank(a.Danger)) throw new InvalidOperationException("Choose a higher danger limit");
        string refusal = ExpeditionTrust.Refusal(person, Plugin.Family.ActiveId, danger);
        if (refusal != "") throw new InvalidOperationException(refusal);
        refusal = ExpeditionPersonality.Refusal(Plugin.Family, person, Plugin.Family.ActiveId, danger);
        if (refusal != "") throw new InvalidOperationException(refusal);
        if (person.Mistreatment > 0 || !person.Present || person.Age < 18)
            throw new InvalidOperationException("They do not consent to greater danger. Respect the refusal and head home.");
        if (a.Source == "Family") return 0;
        // HireUntil minus WorldDays, clamped to 0..1, so a hire paid for several days ahead is
        // still only charged for one.
        double days = Math.Max(0, Math.Min(1, person.HireUntil - Plugin.WorldDays));
        if (a.Source == "Notice")
        {
            var q = Plugin.Family.Requests.FirstOrDefault(q => q.Id == a.Contract && q.Worker == person.Id && q.State == "Accepted")
                ?? throw new InvalidOperationException("The escort contract is no longer active");
            days = (double)(q.Quantity - q.Delivered) / q.Quantity;
        }
        else if (days <= 0) throw new InvalidOperationException("The paid day has ended. Return home before agreeing to a new outing.");
        return ExpeditionTrust.TopUp(person, Plugin.Family.ActiveId, a.Danger, danger, WageTreasury.Daily, days);
    }
    internal static void Renegotiate(Person person, string danger, int displayedPrice)
    {
        // Pending board transfers and wage payments must be resolved first, so a new payment
        // cannot overlap an unfinished one.
        BoardTransferRecovery.RequireReady();
        if (!WageRecovery.Recover()) throw new InvalidOperationException("An earlier payment awaits recovery");
        int price = QuoteUpgrade(person, danger);
        // The quote is recomputed and must match the one the player saw, so trust or contract
        // changes since then cannot silently change the price.
        if (price != displayedPrice) throw new InvalidOperationException("The quote changed. Review the new offer before accepting.");
        var a = person.Expedition!;
        if (a.Principal == "") a.Principal = Plugin.Family.ActiveId;
        // Free raises apply straight away through Raise. Paid raises go through WageRecovery.Pay,
        // which needs the household treasury chest and a nearby actor under local authority.
        if (price == 0)
        {
            ExpeditionTrust.Raise(a, danger);
            Plugin.Persist();
        }
        else
        {
            var chest = WageTreasury.Chest;
            if (!chest || !FamilyHome.IsHouseholdChest(chest, true))
                throw new InvalidOperationException("Load your accessible designated treasury and deposit Coins before making this offer.");
            if (!Plugin.Actors.TryGetValue(person.Id, out var actor) || !actor || !actor.LocalAuthority)
                throw new InvalidOperationException("The companion must be loaded nearby to receive the payment.");
            WageRecovery.Pay(actor, chest, price, person.HireUntil, danger);
        }
        Plugin.Say($"{person.Name}: Agreed. I'll travel up to {danger}.");
    }
    private static void Observe(ExpeditionAgreement a, Humanoid leader, Humanoid worker,
        Person person, double seconds, bool advancing)
    {
        bool leaderBeyond = Beyond(leader.transform.position, a), workerBeyond = Beyond(worker.transform.position, a);
        // For notice escorts, Muster can hold off all observation, including the safe point, until
        // its own conditions on position and separation are met.
        if (a.Source == "Notice" &&
            !ExpeditionRules.Muster(a, !leaderBeyond, !workerBeyond, Vector3.Distance(leader.transform.position, worker.transform.position))) return;
        // The safe point is the worker's last position while both sides were within the agreement.
        // ReturnPoint retreats there when home is not walkable.
        if (!leaderBeyond && !workerBeyond)
        {
            a.HasSafePoint = true;
            a.SafeX = worker.transform.position.x;
            a.SafeY = worker.transform.position.y;
            a.SafeZ = worker.transform.position.z;
        }
        // Advancing alone is not enough to count as pushing on. The leader must also be deep
        // inside a forbidden biome.
        string message = ExpeditionRules.Observe(a, leaderBeyond, workerBeyond, advancing && Deep(leader.transform.position, a), seconds);
        if (message == "Warned")
            Plugin.Say($"{person?.Name ?? "Expedition"}: This is beyond our {a.Danger} agreement. Turn back or speak with me before we continue.");
        if (message == "Cleared") Plugin.Say($"{person?.Name ?? "Expedition"}: We're back within our agreement. Thank you.");
        if (message == "Breached")
        {
            // With no person, the worker is the local player on a notice, so there is no trust to
            // lose. The contract is settled and the agreement ended.
            if (person != null)
            {
                if (ExpeditionTrust.Breach(person, a, Plugin.Family.PlayedSeconds)) ExpeditionLegacy.Reputation(Plugin.Family, false);
                Return(person, a);
            }
            else
            {
                var q = Plugin.Family.Requests.FirstOrDefault(q => q.Id == a.Contract);
                if (q != null)
                {
                    Settle(q);
                    a.State = "Ended";
                }
            }
            Plugin.Say($"{person?.Name ?? "Expedition"}: We kept going beyond the agreement. The expedition is over.");
        }
    }
    internal static void Tick(double seconds)
    {
        // Runs only when not networked.
        if (Plugin.Family == null || Plugin.Network.Networked) return;
        foreach (var person in Plugin.Family.People)
        {
            // Companions who are leaving or live in another village lose their agreement and
            // cached route.
            if (DepartureRules.Leaving(person) || person.IndependentVillage != "")
            {
                if (person.Expedition != null) person.Expedition.State = "Ended";
                Routes.Remove(person.Id);
                continue;
            }
            if (person.Present && Plugin.Actors.TryGetValue(person.Id, out var actor) && actor && !actor.Body.IsDead())
            {
                var q = Plugin.Family.Requests.FirstOrDefault(q => q.Worker == person.Id && q.Task == "Escort" &&
                    q.NoticeContract && q.State == "Accepted");
                // Keeps the person's agreement bound to their active escort contract before the
                // checks below.
                if (q != null) ForNotice(q);
                // A follower with no agreement gets an unconfirmed one at the current biome.
                // Status then asks the player to confirm it.
                if (person.Expedition == null && person.Order == "Follow")
                    person.Expedition = New(NoticeWork.PlayerWorker, person.Id, DefaultDanger,
                        HireRules.FamilyMember(Plugin.Family, person) ? "Family" : "Hire", "", false);
                var a = person.Expedition;
                if (a == null || a.State == "Ended") continue;
                if (a.Principal == "") a.Principal = a.Leader == NoticeWork.PlayerWorker ? Plugin.Family.ActiveId : a.Leader;
                // When the active family member changes, a player-led outing under the previous
                // principal is ended by sending the companion home.
                if (a.Leader == NoticeWork.PlayerWorker && a.Principal != Plugin.Family.ActiveId && !ExpeditionRules.Returning(a))
                {
                    Return(person, a);
                    continue;
                }
                else if (ExpeditionRules.Returning(a))
                {
                    if (q != null) Settle(q);
                    // A returning agreement only ends once the actor is within 3 units of its
                    // home. Until then it keeps settling its contract.
                    if (Vector3.Distance(actor.transform.position, Settlement.HomeFor(person)) <= 3f)
                    {
                        a.State = "Ended";
                        Routes.Remove(person.Id);
                    }
                    continue;
                }
                else if (a.Source == "Notice" && q == null)
                {
                    if (Plugin.Family.Requests.Any(q => q.Id == a.Contract && q.State == "Completed") &&
                        ExpeditionTrust.Finish(person, a, Plugin.Family.PlayedSeconds))
                        ExpeditionLegacy.Reputation(Plugin.Family, true);
                    Return(person, a);
                    continue;
                }
                // Non-notice outings end when the companion stops following. Being told to Stay
                // during a warning keeps the agreement open so the warning can still be answered.
                if (a.Source != "Notice" && person.Order != "Follow" && !(person.Order == "Stay" && a.State == "Warned"))
                {
                    if (ExpeditionTrust.Finish(person, a, Plugin.Family.PlayedSeconds))
                        ExpeditionLegacy.Reputation(Plugin.Family, true);
                    a.State = "Ended";
                    continue;
                }
                var leader = Leader(a);
                if (!leader || leader.IsDead()) continue;
                Observe(a, leader, actor.Body, person, seconds, actor.Brain.CanSocialize && !actor.Recovering &&
                    (person.Order == "Follow" || q != null));
                var marker = leader.transform.position;
                // Service time accrues only when the companion is within 30 units of the leader
                // and has a sample from this same agreement. The distance moved is the leader's
                // movement since the last tick, and danger counts when the actor's biome rank is
                // above 0.
                if (actor.Brain.CanSocialize && !actor.Recovering && Vector3.Distance(marker, actor.transform.position) <= 30f && TravelSamples.TryGetValue(person.Id, out var old) && old.session == a.Id)
                    ExpeditionTrust.Accrue(a, seconds, Vector3.Distance(marker, old.point), ExpeditionRules.Rank(Biome(actor.transform.position)) > 0);
                TravelSamples[person.Id] = (a.Id, marker);
                // A warned escort contract shows the warning text as its blocker.
                if (q != null && a.State == "Warned") q.Blocker = Status(person);
            }
        }
        // Escort notices worked by the local player are observed separately, with the player's
        // character as the worker and no Person. ToArray fixes the set before Observe can settle
        // requests.
        foreach (var q in Plugin.Family.Requests
            .Where(q => q.NoticeContract && q.Task == "Escort" && q.State == "Accepted" && NoticeWork.OwnedByPlayer(q))
            .ToArray())
        {
            var a = ForNotice(q);
            var leader = Leader(a);
            if (leader && !leader.IsDead() && !Player.m_localPlayer.IsDead())
                Observe(a, leader, Player.m_localPlayer, null, seconds, true);
        }
    }
    internal static Vector3? ReturnPoint(FamilyActor actor)
    {
        Vector3 home = Settlement.HomeFor(actor.Person);
        // The walkability check is repeated at most every 3 seconds, or sooner if the home point
        // moved more than 2 units.
        if (!Routes.TryGetValue(actor.Person.Id, out var route) || Time.time >= route.until || Vector3.Distance(route.home, home) > 2f)
        {
            route = (Time.time + 3f, home, Cottage.WalkRoute(actor.transform.position, home));
            Routes[actor.Person.Id] = route;
        }
        if (route.direct)
        {
            actor.Activity = "Returning home after the expedition";
            return home;
        }
        // Without a direct route, the actor goes back to its safe point if one is recorded, more
        // than 2 units away and walkable. Otherwise it returns null and waits in place.
        var a = actor.Person.Expedition!;
        var point = new Vector3(a.SafeX, a.SafeY, a.SafeZ);
        actor.Activity = "Waiting for a safe route home";
        return a.HasSafePoint && Vector3.Distance(actor.transform.position, point) > 2f && Cottage.WalkRoute(actor.transform.position, point)
            ? point : null;
    }
    internal static string Status(Person person)
    {
        var a = person.Expedition;
        if (a == null) return "";
        if (!a.Confirmed) return "Confirm a biome agreement before our next outing. Existing paid time is preserved.";
        // The warning countdown is 30 seconds minus exposure, rounded up. For example, 12.4
        // seconds of exposure shows 18.
        if (a.State == "Warned") return $"Beyond our {a.Danger} agreement. Turn back or discuss the warning ({Math.Ceiling(30 - a.ExposureSeconds)} seconds remaining).";
        if (ExpeditionRules.Returning(a)) return "Returning home after refusing the expedition; waiting if the route is unsafe.";
        return a.State == "Ended" ? "" : $"Agreed danger: {a.Danger}.";
    }
}

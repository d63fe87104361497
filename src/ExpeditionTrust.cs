/*
 * Keeps each companion's trust history with every leader it has followed and turns it into
 * refusals, daily wage quotes, danger top-ups and service accounting. Breach and Finish move trust
 * down or up, recording each agreement once through the companion's expedition memories. Refusal
 * and Daily read the same records to decide whether greater danger is allowed and what it costs.
 * Records are capped at 128 per companion, and Validate enforces these limits on loaded data.
 */
using System;
using System.Linq;

namespace ZalvaTor;

[Serializable]
public sealed class ExpeditionRelationship
{
    public string Leader = "";
    public int Trust;
    public int Breaches;
    public int Honoured;
    /// <summary>
    /// -1 means this leader has never had an outing honoured.
    /// </summary>
    public double LastHonoured = -1;
}

internal static class ExpeditionTrust
{
    internal static ExpeditionRelationship? Find(Person p, string leader) => p.ExpeditionRelationships.FirstOrDefault(r => r.Leader == leader);
    private static ExpeditionRelationship Get(Person p, string leader)
    {
        // A companion cannot hold a relationship with itself. New records are refused once 128
        // exist.
        if (string.IsNullOrWhiteSpace(leader) || leader.Length > 128 || leader == p.Id)
            throw new InvalidOperationException("Invalid expedition relationship identity");
        var found = Find(p, leader);
        if (found != null) return found;
        if (p.ExpeditionRelationships.Count >= 128)
            throw new InvalidOperationException("This companion's relationship history is full");
        var relationship = new ExpeditionRelationship { Leader = leader };
        p.ExpeditionRelationships.Add(relationship);
        return relationship;
    }
    internal static void Validate(Person p)
    {
        var values = p.ExpeditionRelationships;
        if (values == null || values.Count > 128 || values.Any(r => r == null || string.IsNullOrWhiteSpace(r.Leader) ||
            r.Leader == p.Id || r.Leader.Length > 128 || r.Trust is < -100 or > 100 || r.Breaches is < 0 or > 1000000 || r.Honoured is < 0 or > 1000000 ||
            double.IsNaN(r.LastHonoured) || double.IsInfinity(r.LastHonoured) || r.LastHonoured < -1) ||
            values.Select(r => r.Leader).Distinct().Count() != values.Count)
            throw new InvalidOperationException("Invalid expedition relationship history; original save preserved");
    }
    internal static bool Breach(Person p, ExpeditionAgreement a, double played = 0)
    {
        var relationship = Get(p, a.Principal);
        // When the memory for this agreement Id is already recorded, Record reports false and
        // trust is left untouched, so one agreement is penalised at most once.
        if (!p.ExpeditionMemories.Record(a.Id, "Breach", a.Principal, a.Danger, "", played))
            return false;
        relationship.Trust = Math.Max(-100, relationship.Trust - 20);
        relationship.Breaches = Math.Min(1000000, relationship.Breaches + 1);
        p.BrokenExpeditionPromises = Math.Min(1000000, p.BrokenExpeditionPromises + 1);
        return true;
    }
    internal static bool Finish(Person p, ExpeditionAgreement a, double played)
    {
        // Only outings with at least 300 seconds of service, some danger met, and no earlier
        // honour or breach qualify.
        if (a.HonourRecorded || a.BreachRecorded || a.ServiceSeconds < 300 || !a.EncounteredDanger ||
            played < 0 || double.IsNaN(played) || double.IsInfinity(played)) return false;
        a.HonourRecorded = true;
        p.ExpeditionMemories.Record(a.Id, "Outing", a.Principal, a.Danger, "", played);
        var relationship = Get(p, a.Principal);
        // A second honour within 1200 played seconds of the last one under the same principal only
        // records the memory and gives no trust or courage.
        if (relationship.LastHonoured >= 0 && played - relationship.LastHonoured < 1200) return false;
        relationship.LastHonoured = played;
        relationship.Honoured = Math.Min(1000000, relationship.Honoured + 1);
        relationship.Trust = Math.Min(100, relationship.Trust + 5);
        ExpeditionPersonality.Ensure(p);
        p.Courage = Math.Min(100, p.Courage + 1);
        return true;
    }
    internal static string Refusal(Person p, string leader, string danger)
    {
        var relationship = Find(p, leader);
        if (relationship == null && p.ExpeditionRelationships.Count >= 128)
            return "My relationship history is full. Ask another companion for this expedition.";
        // Refusal needs trust of -60 or lower and a danger above rank 1. A companion with a full
        // history also refuses any new leader.
        if (relationship == null || relationship.Trust > -60 || ExpeditionRules.Rank(danger) <= 1) return "";
        return "You repeatedly broke our agreements. Honour safer outings in Meadows or Black Forest before asking for greater danger.";
    }
    internal static int Daily(Person p, string leader, string danger, int basic)
    {
        int rank = ExpeditionRules.Rank(danger);
        if (rank < 0 || basic < 1 || basic > 1000000) throw new InvalidOperationException("Invalid expedition quote");
        var relationship = Find(p, leader);
        // One loyalty point per three honoured outings, up to 3.
        int loyalty = Math.Min(3, (relationship?.Honoured ?? 0) / 3);
        ExpeditionPersonality.Ensure(p);
        // For example, basic 10, rank 2, trust -40, Honoured 7 and no Wealth ambition gives 10 +
        // 10 + 4 + 2 = 26.
        return checked(basic + rank * Math.Max(1, basic / 2) +
            Math.Max(0, -(relationship?.Trust ?? 0)) / 10 + loyalty + (p.Ambition == "Wealth" ? Math.Max(1, basic / 2) : 0));
    }
    internal static int TopUp(Person p, string leader, string before, string after, int basic, double days)
    {
        if (ExpeditionRules.Rank(after) <= ExpeditionRules.Rank(before) || double.IsNaN(days) || double.IsInfinity(days) || days < 0 || days > 1)
            throw new InvalidOperationException("Choose a higher danger limit for the remaining paid day");
        // The daily difference is scaled by the days left and rounded up, with a floor of 1. For
        // example, a difference of 10 over 0.75 days gives 8.
        return Math.Max(1, (int)Math.Ceiling((double)(Daily(p, leader, after, basic) - Daily(p, leader, before, basic)) * days));
    }
    internal static void Raise(ExpeditionAgreement a, string danger)
    {
        // Raising clears exposure, safe time and the turn-back choice, so the warning restarts
        // from zero at the new limit.
        if (a.State != "Warned" || ExpeditionRules.Rank(danger) <= ExpeditionRules.Rank(a.Danger))
            throw new InvalidOperationException("Only an unresolved warning can be renegotiated to a higher danger");
        a.Danger = danger;
        a.State = "Travelling";
        a.ExposureSeconds = 0;
        a.SafeSeconds = 0;
        a.TurnBackChosen = false;
    }
    internal static void Accrue(ExpeditionAgreement a, double seconds, double moved, bool danger)
    {
        // Only movement of 0.5 to 8 units per sample counts as service. Standing still and jumps
        // such as teleports are ignored.
        if (a.State != "Travelling" || !a.Confirmed || double.IsNaN(seconds) || double.IsInfinity(seconds) ||
            seconds <= 0 || double.IsNaN(moved) || double.IsInfinity(moved) || moved < .5 || moved > 8)
            return;
        // Each call adds at most 2 seconds, so one long frame cannot inflate service time.
        a.ServiceSeconds = Math.Min(1e9, a.ServiceSeconds + Math.Min(2, seconds));
        a.EncounteredDanger |= danger;
    }
}

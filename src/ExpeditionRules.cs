/*
 * Runs the expedition agreement state machine and records what follows a death. ExpeditionRules
 * moves an agreement from Agreed to Travelling at muster, to Warned when either party goes past
 * the boundary, back to Travelling after a clear period, and to Refused on a breach.
 * ExpeditionLegacy records losses, notifies relatives, writes a memorial story and adjusts family
 * reputation.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    static class ExpeditionRules
    {
        internal const double GraceSeconds = 30;
        internal const double ClearSeconds = 8;
        internal static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
        /// <summary>
        /// Returns the case-insensitive position in Biomes, or -1 when the name is unknown.
        /// </summary>
        internal static int Rank(string biome) => Array.FindIndex(Biomes, b => b.Equals(biome, StringComparison.OrdinalIgnoreCase));
        internal static bool Returning(ExpeditionAgreement agreement) => agreement is { State: "Refused" or "Returning" };
        internal static bool MayRespond(ExpeditionAgreement a, string leader) => a.Leader == leader && a.State == "Warned";
        internal static bool Muster(ExpeditionAgreement a, bool leaderAllowed, bool workerAllowed, double distance)
        {
            // Travel starts only from a confirmed agreement with both parties allowed and no more
            // than 15 units apart. An agreement already travelling or warned passes, and any other
            // state fails.
            if (a.State == "Agreed") { if (!a.Confirmed || !leaderAllowed || !workerAllowed || double.IsNaN(distance) || distance < 0 || distance > 15) return false; a.State = "Travelling"; return true; }
            return a.State is "Travelling" or "Warned";
        }
        internal static string Observe(ExpeditionAgreement a, bool leaderBeyond, bool workerBeyond, bool leaderDeep, double seconds)
        {
            a.Validate();
            if (!a.Confirmed || a.State == "Ended" || Returning(a)) return "";
            if (!Finite(seconds) || seconds <= 0) return "";
            // Each step counts at most 2 seconds, so one long frame gap cannot clear or breach in
            // a single call.
            seconds = Math.Min(seconds, 2);
            if (!leaderBeyond && !workerBeyond)
            {
                // While warned, 8 seconds spent inside the boundary clear the warning, e.g. four
                // 2-second steps. Clearing resets exposure and the turn-back choice.
                if (a.State == "Warned") { a.SafeSeconds = Math.Min(ClearSeconds, a.SafeSeconds + seconds); if (a.SafeSeconds < ClearSeconds) return ""; a.State = "Travelling"; a.ExposureSeconds = 0; a.SafeSeconds = 0; a.TurnBackChosen = false; return "Cleared"; }
                a.State = "Travelling"; return "";
            }
            // The first step past the boundary only warns. Exposure grows from the next step, and
            // only while the leader is beyond and deep; at 30 seconds the agreement becomes a
            // breach.
            bool entered = a.State != "Warned";
            a.State = "Warned"; a.SafeSeconds = 0;
            if (!entered && leaderBeyond && leaderDeep) a.ExposureSeconds = Math.Min(GraceSeconds, a.ExposureSeconds + seconds);
            if (a.ExposureSeconds >= GraceSeconds) { Refuse(a, true); return "Breached"; }
            return entered ? "Warned" : "";
        }
        internal static void TurnBack(ExpeditionAgreement a)
        {
            a.Validate();
            if (a.State != "Warned") throw new InvalidOperationException("There is no active expedition warning");
            // Turn back takes effect once per warning and removes 15 seconds of exposure, never
            // going below zero.
            if (!a.TurnBackChosen) { a.TurnBackChosen = true; a.ExposureSeconds = Math.Max(0, a.ExposureSeconds - 15); }
        }
        internal static bool Refuse(ExpeditionAgreement a, bool breach)
        {
            if (Returning(a) || a.State == "Ended") return false;
            if (breach && a.State != "Warned") throw new InvalidOperationException("A boundary warning must precede a breach");
            a.State = "Refused";
            // Returns true only for the first recorded breach, so the caller acts on it once.
            if (!breach || a.BreachRecorded) return false;
            a.BreachRecorded = true; return true;
        }
        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    }

    static class ExpeditionLegacy
    {
        /// <summary>
        /// Includes the death count, so each death of the same person has its own id.
        /// </summary>
        internal static string DeathId(Person p) => p.Id + ":" + p.DeathCount;
        internal static void Loss(FamilyState f, Person witness, Person deceased, bool seen)
        {
            string id = DeathId(deceased);
            if (!seen && witness.ExpeditionMemories.Seen.Contains("WitnessedLoss:" + id)) return;
            // Grief runs until 1800 played seconds after this memory is first recorded; a later
            // grief time is kept.
            if (witness.ExpeditionMemories.Record(id, seen ? "WitnessedLoss" : "HeardLoss", deceased.Id, "", "", f.PlayedSeconds)) witness.GriefUntil = Math.Max(witness.GriefUntil, f.PlayedSeconds + 1800);
        }
        internal static void NotifyRelatives(FamilyState f, Person deceased)
        {
            foreach (Person other in f.People.Where(p => p.Present && p.Id != deceased.Id && (p.Spouse == deceased.Id || deceased.Spouse == p.Id || f.Related(p, deceased)))) Loss(f, other, deceased, false);
        }
        internal static void Death(FamilyState f, Person deceased, bool notify = true)
        {
            deceased.DeathCount = Math.Min(1000000, deceased.DeathCount + 1);
            if (deceased.Expedition != null) deceased.Expedition.State = "Ended";
            if (notify) NotifyRelatives(f, deceased);
            string story = deceased.Name + " is remembered for " + deceased.ExpeditionMemories.Count("Outing") + " honoured outings and " + deceased.ExpeditionMemories.Count("Battle") + " major battles.";
            f.ExpeditionStories.Add(story);
            // Keeps only the newest eight stories, the limit Validate enforces.
            if (f.ExpeditionStories.Count > 8) f.ExpeditionStories.RemoveAt(0);
        }
        internal static void Validate(FamilyState f, Person p)
        {
            if (p.DeathCount < 0 || p.DeathCount > 1000000 || double.IsNaN(p.GriefUntil) || double.IsInfinity(p.GriefUntil) || p.GriefUntil < 0 || f.ExpeditionReputation < -20 || f.ExpeditionReputation > 20 || f.ExpeditionStories == null || f.ExpeditionStories.Count > 8 || f.ExpeditionStories.Any(s => s == null || s.Length > 256)) throw new InvalidOperationException("Invalid expedition legacy; original save preserved");
        }
        /// <summary>
        /// An honoured outing adds 1 and a broken one subtracts 2, held within -20 to 20.
        /// </summary>
        internal static void Reputation(FamilyState f, bool honoured) => f.ExpeditionReputation = Math.Max(-20, Math.Min(20, f.ExpeditionReputation + (honoured ? 1 : -2)));
    }
}

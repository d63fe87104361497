/*
 * Decides when a family member leaves to found an independent village, and carries out the move.
 * Harm raises a mistreatment counter that is capped at LeaveThreshold and counts at most once
 * every 5 seconds. RecoverTrust clears the counter after 1800 played seconds without harm, unless
 * the person is already leaving. Leaving combines the counter with voluntary readiness, and
 * Warning and Blocker turn that state into text. Depart goes ahead only when Blocker returns an
 * empty string. It then moves the person, a qualifying spouse and qualifying minors into a new
 * IndependentVillage.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    internal static class DepartureRules
    {
        /// <summary>
        /// Three counted harms make a person leave, and Harm never raises the counter past this
        /// value.
        /// </summary>
        internal const int LeaveThreshold = 3;
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        /// <summary>
        /// A leaver cannot be hired. A person already in an independent village may only work for
        /// an employer from that same village, and anyone else may work for any employer.
        /// </summary>
        internal static bool CanWorkFor(FamilyState family, Person worker, VillageRequest request)
            => !Leaving(worker) && (worker.IndependentVillage == "" || family.People.Any(owner => owner.Id == request.Employer && owner.IndependentVillage == worker.IndependentVillage));
        /// <summary>
        /// Only people not yet in an independent village count as leaving.
        /// </summary>
        internal static bool Leaving(Person p) => (p.Mistreatment >= LeaveThreshold || p.IndependenceReady) && p.IndependentVillage == "";
        /// <summary>
        /// Messages are checked in priority order: already gone, leaving (voluntary only when the
        /// counter is below 3), two harms, one harm, then any pending independence notice.
        /// </summary>
        internal static string Warning(Person p) => p.IndependentVillage != ""
            ? "I have left your village."
            : Leaving(p) ? (p.IndependenceReady && p.Mistreatment < LeaveThreshold ? "I have decided to establish my own village. " : "You kept hurting me. I'm leaving to build a village of my own. ") + p.DepartureStatus
            : p.Mistreatment == 2 ? "Stop hurting me. If you attack me again, I will leave and start my own village."
            : p.Mistreatment == 1 ? "You hurt me. Stop attacking me. I need time to feel safe again."
            : p.IndependenceNoticeAt >= 0 ? p.DepartureStatus : "";
        internal static bool Harm(FamilyState f, Person p, double seconds)
        {
            // Because && binds tighter than ||, the cooldown applies only after a counted harm.
            // With the last one at 100, a hit at 103 is ignored, while one at 105 counts.
            if (!f.Residents.Contains(p) || p.IndependentVillage != "" || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || p.LastMistreatment >= 0 && seconds - p.LastMistreatment < 5) return false;
            p.LastMistreatment = seconds;
            // The counter stops at 3, and affection drops by 25 but never below 0.
            p.Mistreatment = Math.Min(LeaveThreshold, p.Mistreatment + 1);
            p.Affection = Math.Max(0, p.Affection - 25);
            p.Order = "Home";
            p.ExpeditionOre = "";
            p.HireUntil = -1;
            // The status text is set only once the person is leaving. Minors get a message saying
            // they wait for adulthood.
            if (Leaving(p)) p.DepartureStatus = p.Age < 18 ? "I will leave when I am an adult; children do not leave alone." : "Looking for safe ground and settling outstanding commitments.";
            f.Remember(p.Name + ": " + Warning(p));
            return true;
        }
        internal static bool RecoverTrust(FamilyState f, Person p)
        {
            // The time is measured in the family's played seconds. With the last harm at 100,
            // trust returns at 1900 or later.
            if (p.Mistreatment <= 0 || Leaving(p) || p.IndependentVillage != "" || p.LastMistreatment < 0 || f.PlayedSeconds - p.LastMistreatment < 1800) return false;
            p.Mistreatment = 0;
            p.LastMistreatment = -1;
            f.Remember(p.Name + " feels safe again after a peaceful day.");
            return true;
        }
        internal static Person[] Household(FamilyState f, Person p)
        {
            // A spouse is taken only if the marriage is mutual, the spouse is present, is not the
            // active person and is not already independent.
            Person spouse = f.People.FirstOrDefault(s => s.Present && s.Id == p.Spouse && s.Spouse == p.Id && s.Id != f.ActiveId && s.IndependentVillage == "");
            // Minors are included if they are the person's or the spouse's children, live in the
            // family and have no parent who is the active person. Distinct removes a child reached
            // through both parents.
            return new[] { p, spouse }.Where(s => s != null).Cast<Person>().Concat(f.Residents.Where(c => c.Age < 18 && c.IndependentVillage == "" && c.ParentA != f.ActiveId && c.ParentB != f.ActiveId && (c.ParentA == p.Id || c.ParentB == p.Id || spouse != null && (c.ParentA == spouse.Id || c.ParentB == spouse.Id)))).Distinct().ToArray();
        }
        internal static string Blocker(FamilyState f, Person p)
        {
            // This first check returns the same text for anyone who is not leaving, not present or
            // under 18. The checks below run in order, and the first match wins.
            if (!Leaving(p) || !p.Present || p.Age < 18) return "Children wait for adulthood before leaving independently.";
            var moving = Household(f, p);
            if (f.IndependentVillages.Count >= f.IndependentVillageLimit) return "The independent-village limit has been reached. Waiting here with our property until a settlement slot is available.";
            // The paid follower check applies only to voluntary leavers. It compares HireUntil
            // with the last day, floored at 0.
            if (p.IndependenceReady && moving.Any(s => s.HireUntil > Math.Max(0, f.LastDay))) return "Finishing our paid follower day before leaving. Existing wages and belongings remain ours.";
            if (moving.Any(s => s.Age < 3)) return "Waiting until our youngest child can walk so our household can leave together safely.";
            if (moving.Any(s => s.BuildingHome || s.HomeSite != null || s.IslandId != "")) return "Finishing an existing home project before leaving.";
            if (moving.Any(s => s.Id == f.PendingHeir || s.Id == f.PregnancyMother || s.Id == f.PregnancyFather) || f.HouseholdPregnancies.Any(g => moving.Any(s => s.Id == g.Mother || s.Id == g.Father))) return "Keeping the household safe through its pending birth or inheritance.";
            if (f.Requests.Any(q => (q.State == "Open" || q.State == "Accepted") && moving.Any(s => q.Worker == s.Id || q.Employer == s.Id))) return "Ending existing work before leaving; earned payment and refunds remain reserved.";
            return "";
        }
        internal static IndependentVillage Depart(FamilyState f, Person p, float x, float y, float z)
        {
            string blocked = Blocker(f, p);
            if (blocked != "") throw new InvalidOperationException(blocked);
            // Coordinates must be finite, and a fixed cap of 1000 villages applies on top of the
            // family's own limit.
            if (!Finite(x) || !Finite(y) || !Finite(z) || f.IndependentVillages.Count >= 1000) throw new InvalidOperationException("A valid independent settlement site is required.");
            var moving = Household(f, p);
            bool voluntarilyReady = p.IndependenceReady && p.Mistreatment < LeaveThreshold;
            var village = new IndependentVillage { Name = p.Name + "'s village", Founder = p.Id, Steward = p.Id, X = x, Y = y, Z = z, FoundedDay = Math.Max(0, f.LastDay) };
            // A marriage to the active person is cleared on both sides before the move, so that
            // spouse stays behind.
            if (p.Spouse == f.ActiveId) { f.Active.Spouse = ""; p.Spouse = ""; }
            foreach (var s in moving)
            {
                s.IndependentVillage = village.Id;
                s.HouseholdId = ""; s.BedKey = ""; s.HasBed = false; s.HouseholdByChoice = true; s.Candidate = false; s.CameOfAge = false;
                s.Order = "Home"; s.HireUntil = -1; s.IndependentWork = true; s.WorkChoiceSet = true; s.Works = true; s.ExpeditionOre = "";
                // Each mover's home origin becomes the new site, and home survey progress starts
                // again from zero.
                s.HasHomeOrigin = true; s.HomeOriginX = x; s.HomeOriginY = y; s.HomeOriginZ = z;
                s.HomeSurveyCursor = 0; s.NextHomeSurvey = 0;
                s.RemoteWorkState = s.RemoteJobState = s.RemoteOffersState = "";
                s.Wish = s.WishValue = ""; s.DepartureStatus = "";
                s.Intention = "Establishing " + village.Name + " with real materials";
            }
            f.IndependentVillages.Add(village);
            // The memory line records whether the person left by choice or because of
            // mistreatment.
            f.Remember(p.Name + (voluntarilyReady ? " pursued independence and founded " : " left after repeated mistreatment and founded ") + village.Name + ". Their household and belongings remain theirs.");
            return village;
        }
    }
}

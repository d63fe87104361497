/*
 * Decides when a resident with the independence ambition gives notice, when that notice matures
 * into a firm departure, and when the resident can be talked out of it. The person's
 * IndependenceNoticeAt is the shared state: -1 means no notice, and any value of zero or more is
 * the PlayedSeconds at which notice was given. Consider advances that state and returns true only
 * when something changed that is worth reporting. Reconsider cancels a pending notice, and
 * Validate rejects loaded values that break these rules.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    internal static class IndependenceIntent
    {
        internal static bool Consider(FamilyState f, Person p)
        {
            // Once notice is given, only the waiting period matters, not the eligibility checks
            // below.
            if (p.IndependenceNoticeAt >= 0)
            {
                // After 1800 played seconds, an active hire or any unsettled request naming the
                // person as worker or employer holds back readiness. The status is set once, so
                // this returns true a single time and false on later calls while the commitments
                // last.
                if (!p.IndependenceReady && f.PlayedSeconds - p.IndependenceNoticeAt >= 1800 &&
                    (p.HireUntil > Math.Max(0, f.LastDay) || f.Requests.Any(q => !q.Settled && (q.Worker == p.Id || q.Employer == p.Id))))
                {
                    if (p.DepartureStatus == "I still want independence, but I will settle my paid commitments before leaving.")
                    {
                        return false;
                    }
                    p.DepartureStatus = "I still want independence, but I will settle my paid commitments before leaving.";
                    return true;
                }

                // Example: notice at 2000 makes the person ready from 3800, if no commitments
                // remain.
                if (!p.IndependenceReady && f.PlayedSeconds - p.IndependenceNoticeAt >= 1800)
                {
                    p.IndependenceReady = true;
                    return true;
                }
                return false;
            }

            // Every condition must pass: an adult of 25 or more who is present and free of
            // existing village, island, mistreatment or ties to the active character, past the
            // decision cooldown, and holding at least 100 Coins in personal stacks.
            if (p.Ambition != "Independence" || p.Age < 25f || !p.Present || p.Candidate ||
                p.IndependentVillage != "" || p.IslandId != "" || p.Mistreatment > 0 ||
                p.Spouse == f.ActiveId || p.Id == f.ActiveId ||
                f.PlayedSeconds < Math.Max(1800, p.NextIndependenceDecision) ||
                p.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) < 100)
            {
                return false;
            }
            p.IndependenceNoticeAt = f.PlayedSeconds;
            p.DepartureStatus = "I want to establish my own village. We have a full peaceful day to discuss it; my household and paid obligations come with me.";
            f.Remember(p.Name + " wants an independent village and has given a day's notice.");
            return true;
        }

        internal static void Reconsider(FamilyState f, Person p)
        {
            // Reconsider only applies to a pending notice that has not matured and has not been
            // triggered by mistreatment.
            if (p.IndependenceNoticeAt < 0 || p.IndependenceReady || p.Mistreatment > 0)
            {
                throw new InvalidOperationException("They have already decided to leave");
            }
            if (p.Happiness < 80 || f.HomeOf(p) == null)
            {
                throw new InvalidOperationException("I need a home of my own and a happier daily life before I will reconsider staying.");
            }
            p.IndependenceNoticeAt = -1;
            // Dropping the notice pushes the next possible decision 5400 played seconds later.
            p.NextIndependenceDecision = f.PlayedSeconds + 5400;
            p.DepartureStatus = "I will stay for now, with my own home and a happier daily life.";
        }

        internal static void Validate(Person p)
        {
            if (double.IsNaN(p.IndependenceNoticeAt) || double.IsInfinity(p.IndependenceNoticeAt) ||
                p.IndependenceNoticeAt < -1 || double.IsNaN(p.NextIndependenceDecision) ||
                double.IsInfinity(p.NextIndependenceDecision) || p.NextIndependenceDecision < 0 ||
                (p.IndependenceReady && p.IndependenceNoticeAt < 0))
            {
                throw new InvalidOperationException("Invalid independent departure intent; original save preserved");
            }
        }
    }
}

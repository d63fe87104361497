/*
 * Keeps each independent village's steward current and builds a readable status line for a
 * village. Refresh keeps an existing steward while they are still an adult resident. Otherwise it
 * picks the founder first, then the oldest adult, then the lowest Id by ordinal comparison.
 * Summary counts residents and homes and names the steward only if that steward is a present
 * adult.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    internal static class IndependentVillageRules
    {
        internal static bool Refresh(FamilyState family)
        {
            bool changed = false;
            foreach (IndependentVillage village in family.IndependentVillages)
            {
                Person[] adults = family.Residents.Where(
                    p => p.IndependentVillage == village.Id && p.Age >= 18).ToArray();
                Person steward = adults.FirstOrDefault(p => p.Id == village.Steward) ?? adults
                    .OrderByDescending(p => p.Id == village.Founder)
                    .ThenByDescending(p => p.Age)
                    .ThenBy(p => p.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                // A village with no adult residents gets an empty steward, and the change is
                // counted without a memory note.
                string next = steward?.Id ?? "";
                if (next == village.Steward)
                {
                    continue;
                }
                village.Steward = next;
                changed = true;
                if (steward != null)
                {
                    family.Remember(steward.Name + " now looks after " + village.Name +
                        ". Its original founder and property remain recorded.");
                }
            }
            // True if any village's steward changed, so the caller can tell whether the state is
            // now different.
            return changed;
        }

        internal static string Summary(FamilyState family, IndependentVillage village)
        {
            Person[] residents = family.Residents.Where(p => p.IndependentVillage == village.Id).ToArray();
            int homes = family.Homes.Count(h => h.IndependentVillage == village.Id);
            if (residents.Length == 0)
            {
                // An empty village keeps its record and only reports the retained property.
                return village.Name + ": no present residents. Homes and private ownership are retained; the village is not silently deleted.";
            }
            Person steward = residents.FirstOrDefault(p => p.Id == village.Steward && p.Age >= 18);
            return village.Name + ": " + residents.Length + " resident" + (residents.Length == 1 ? "" : "s") +
                ", " + homes + " home" + (homes == 1 ? "" : "s") + ". " +
                (steward == null ? "No adult steward; dependent residents keep their home." :
                    steward.Name + " looks after this village.");
        }
    }
}

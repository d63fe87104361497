using System;
using System.Linq;

namespace ZalvaTor
{
    // Pure rules behind independent-village planning.
    internal static class IndependentVillagePlanningRules
    {
        /// <summary>
        /// Sixteen directions times ten distances times four turns gives this total.
        /// </summary>
        internal const int BroadCandidates = 640;

        /// <summary>
        /// Walks outward around an origin in fixed steps. Each group of four cursors shares one
        /// position with turns of 0, 90, 180 and 270. The integer ring/10 picks one of 16
        /// directions π/8 apart, and ring%10 picks a distance from 8 to 80. Example: cursor 45
        /// gives ring 11, angle π/8, distance 16 and turn 90. Past the last cursor it returns null.
        /// </summary>
        internal static (float X, float Z, int Turn)? BroadCandidate(int cursor)
        {
            if (cursor < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(cursor));
            }
            if (cursor >= BroadCandidates)
            {
                return null;
            }
            int ring = cursor / 4;
            double base_angle = ring / 10 * Math.PI / 8;
            float distance = 8 * (1 + ring % 10);
            return ((float)Math.Sin(base_angle) * distance,
                (float)Math.Cos(base_angle) * distance,
                cursor % 4 * 90);
        }

        /// <summary>
        /// Allows replanning only for a current resident of a recorded village where no member yet
        /// has a home site, project or household, and no home is tagged with that village.
        /// </summary>
        internal static bool MayReplanUnbuilt(FamilyState family, Person resident)
        {
            if (family.Residents.Contains(resident) == false ||
                resident.IndependentVillage == "" ||
                family.IndependentVillages.Any(v => v.Id == resident.IndependentVillage) == false)
            {
                return false;
            }
            Person[] group = family.People.Where(p => p.IndependentVillage == resident.IndependentVillage).ToArray();
            return !group.Any(p => p.HomeSite != null || p.HomeProject != "" || p.HouseholdId != "") &&
                !family.Homes.Any(h => h.IndependentVillage == resident.IndependentVillage);
        }
    }
}

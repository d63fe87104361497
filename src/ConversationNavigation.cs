/*
 * Maps each conversation topic to its parent topic. Chains of parents meet at Daily, Household or
 * Social, which have no parent and map to an empty string.
 */
using System;

namespace ZalvaTor
{
    // Pure breadcrumb route used by the native conversation menu. Several
    // topics deliberately share one parent destination.
    internal static class ConversationNavigation
    {
        internal static string Parent(string topic)
        {
            switch (topic)
            {
                case "Career": return "ResidentPlans";
                case "Meals": case "Employment": return "WorkAndMeals";
                case "WorkAndMeals": return "Daily";
                case "ExpeditionAgreement": return "Daily";
                case "ExpeditionWarning": return "Daily";
                // This is the only two-step branch: ExpeditionRenegotiate leads to
                // ExpeditionWarning, which leads to Daily.
                case "ExpeditionRenegotiate": return "ExpeditionWarning";
                case "ExpeditionMemories": return "Daily";
                case "HouseholdBeds": case "HouseholdPlans": return "HouseholdStatus";
                case "ConstructionStatus": case "HouseholdDecisions": case "ResidentPlans": case "HouseholdStatus": return "Household";
                case "Trade": case "HouseholdJoin": case "HouseholdLeave":
                case "ComingOfAge": case "IslandFound": case "Marriage": return "Social";
            }
            // Unlisted topics whose names start with "Trade" get Trade as their parent, while
            // Trade itself already matched Social above. Anything else yields an empty string, and
            // a null topic throws here.
            return topic.StartsWith("Trade", StringComparison.Ordinal) ? "Trade" : "";
        }
    }
}

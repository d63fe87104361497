/*
 * Picks one refusal message for a follow request by testing conditions in a fixed priority order
 * and returning the first that applies, so a resident who is both mistreated and building a home
 * hears only about mistreatment.
 */
using System.Linq;

namespace ZalvaTor;

internal static class FollowerConsent
{
    // Live refusal text for a follow request; empty when the person agrees.
    // This method never stores an order.
    internal static string Refusal(FamilyState family, Person person, int minimumAffection = 20)
    {
        if (person.IndependentVillage != "")
            return "I belong to my own village now; I will not follow your orders.";
        if (DepartureRules.Leaving(person))
            return DepartureRules.Warning(person);
        if (person.Mistreatment > 0)
            return "You hurt me. I need to feel safe before I will travel with you. Stop attacking me; trust needs a full peaceful day.";
        if (ExpeditionRules.Returning(person.Expedition))
            return "I refused this expedition and am returning home. Ask again when I get there.";
        if (!person.Present || person.ArrivalPending)
            return "I am not available yet.";
        // Building a home or having a home site takes priority over an island commitment, which
        // takes priority over an accepted paid job.
        if (person.BuildingHome || person.HomeSite != null || person.IslandId != "" ||
            family.Requests.Any(q => q.State == "Accepted" && q.Worker == person.Id))
        {
            return person.BuildingHome || person.HomeSite != null
                ? "I am building my home. Ask when construction is finished."
                : person.IslandId != "" ? "I am committed to my own settlement." : "I accepted a paid job. Ask when it is finished.";
        }
        // The comparison is strict: with the default of 20, affection 19 refuses and affection 20
        // agrees.
        if (person.Affection < minimumAffection)
            return "I do not know you well enough to follow you yet. Spend time talking with me before asking again.";
        return "";
    }
}

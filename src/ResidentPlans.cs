/*
 * Builds the text a resident shows the player about their current state. Departure states return
 * early with the notice or an independent-village summary. Otherwise one "First:" line is chosen
 * by priority, and an island settlement summary may end the text there. If not, lines about social
 * plans, activity, paid work, household requests, home building, dependents and savings are added
 * in a fixed order.
 */
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

/// Player-facing explanation of current needs and autonomous home plans.
internal static class ResidentPlans
{
    /// <summary>
    /// A pending notice before independence, an existing independent village and any other leaving
    /// state each replace the whole description, and are tested in that order.
    /// </summary>
    internal static string Describe(FamilyActor actor)
    {
        var person = actor.Person;
        var family = actor.Plugin.Family;
        if (person.IndependenceNoticeAt >= 0 && person.IndependentVillage == "")
            return DepartureRules.Warning(person) +
                (person.IndependenceReady ? "" : " We can discuss what would make staying worthwhile before my notice expires.");
        if (person.IndependentVillage != "")
            return (person.IndependenceReady && person.Mistreatment < 3 ?
                    "I chose an independent life. " : "I left after repeated mistreatment. ") +
                "My movements, equipment and belongings are my own.\n" +
                IndependentVillageRules.Summary(family, family.IndependentVillages.First(v => v.Id == person.IndependentVillage)) +
                "\n\n" + person.Intention + "\n" + actor.WorkDetails;
        if (DepartureRules.Leaving(person)) return DepartureRules.Warning(person);
        var status = "My role: " + family.ResidentRole(person) + ".\n";
        // Only the first matching condition is reported: arrival, recovery, a non-Home order, a
        // due meal, night, a break, home building, then the normal work focus.
        if (person.ArrivalPending) status += "First: arrive safely before choosing work or a home.\n";
        else if (actor.Recovering || !actor.Brain.CanSocialize)
            status += "First: get safe and recover before working.\n";
        else if (person.Order != "Home") status += "First: keep my current " + person.Order.ToLowerInvariant() + " command.\n";
        else if (FamilyState.WantsAMeal(person, actor.Plugin.WorldDays, actor.Plugin.DaysBetweenMeals.Value))
            status += "First: find or cook an accessible meal before returning to work.\n";
        else if (EnvMan.IsNight()) status += "First: rest with shelter and warmth. Daytime work can wait.\n";
        else if (!person.Works) status += "First: take a break from work.\n";
        else if (person.BuildingHome)
            status += "First: finish my approved home; my commands stay reserved until inspection passes.\n";
        else status += "First: household food and warmth, then " +
            (person.IndependentWork ? "suitable paid work or an available work site" :
                "my agreed " + person.WorkPriority.ToLowerInvariant() + " assignment") + ".\n";
        // Island residents get the island's status, food, and count of living residents against
        // capacity instead of the remaining lines.
        var island = IslandSettlements.For(person);
        if (island != null)
            return status + $"{island.Name}: {island.Status}\nFood: {island.Food}; residents: {island.People.Count(p => p.Alive)}/{IslandRules.Capacity(island)}. Growth waits for stable supplies and spare housing.";
        // Requires a Home order, no home building, a break ending after the current played
        // seconds, and a work status mentioning neighbours.
        if (person.Order == "Home" && !person.BuildingHome && person.SocialBreakUntil > family.PlayedSeconds &&
            actor.WorkStatus.Contains("neighbours"))
            status += "Social plans: a short break to meet neighbours, then back to work. Needs and your commands still come first.\n";
        var effort = CompanionWorkFeedback.Status(actor);
        if (effort != "") status += "Current activity: " + effort + "\n";
        var accepted = family.Requests.FirstOrDefault(q => q.State == "Accepted" && q.Worker == person.Id);
        if (accepted != null)
            status += $"Accepted paid work: {accepted.Delivered}/{accepted.Quantity} {MeadowsPieces.Label(accepted.Item)} delivered. Urgent needs still come first.\n";
        // Only the first unsettled household request that this resident employs is shown.
        var household = family.Requests.FirstOrDefault(q => q.Purpose == "Household" &&
            q.Employer == person.Id && !q.Settled);
        if (household != null)
            status += $"Household request: {household.Delivered}/{household.Quantity} {MeadowsPieces.Label(household.Item)}; {household.RewardQuantity} of my coins reserved.\n";
        if (person.BuildingHome)
        {
            var plot = CottageProcurement.For(actor);
            status += plot != null ?
                "Home: " + plot.Progress + "/" + plot.Parts.Length + " stages; " +
                (plot.Paused ? "paused" : "building or inspecting") + ".\n" :
                "Home: my approved project is saved; waiting for its site to load.\n";
            status += "I put my private supplies and savings toward this home.\n";
        }
        else if (person.Wish == "OwnHome" || person.Wish == "Housing" || person.Wish == "Household")
            status += "Home plan: find a warm vacant home or obtain approval for a suitable construction plot.\n";
        // Dependents are living residents under 18 with this resident as either parent.
        var dependents = family.People.Where(p => p.Alive && p.Age < 18 &&
            (p.ParentA == person.Id || p.ParentB == person.Id)).ToArray();
        if (dependents.Length != 0)
            status += $"Family: supporting {dependents.Length} dependent {(dependents.Length == 1 ? "child" : "children")}; food, warmth and enough household beds come before expansion.\n";
        status += $"Private savings: {actor.PersonalCoins} coins. I keep {4} for food before buying construction materials or tools.\n";
        return status + "My personal possessions remain separate from work cargo and shared supplies.";
    }
}

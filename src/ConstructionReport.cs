/*
 * Builds a multi-line status text about a family member's approved home project. It returns early
 * when there is no project or the site is not loaded. Otherwise it reports progress, the next
 * stage, up to five supply lines, coins and any open material request. It then adds exactly one
 * status reason, picked in a fixed order of priority.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    internal static class ConstructionReport
    {
        internal static string Describe(FamilyActor actor)
        {
            if (!actor.Person.BuildingHome) return "I have no approved home project at the moment.";
            var plot = CottageProcurement.For(actor);
            // The plot is a Unity component, so this check is false both for a null result and for
            // a destroyed object.
            if (!plot) return "My approved construction site is not loaded. My building reservation remains saved; I can continue when the site is available.";
            // Holds indexes into plot.Parts. An empty array means every part is standing.
            var missing = plot.Remaining();
            var chest = plot.GetComponent<Container>();
            var inv = chest.GetInventory();
            var text = plot.BedCount + "-bed home: " + plot.Progress + " / " + plot.Parts.Length +
                " stages reached; " + plot.Built().Length + " pieces standing.\n";
            // With nothing missing, the next step is inspection; otherwise it is the stage of the
            // first missing index.
            text += missing.Length == 0 ? "Next: inspection of support, warmth and walking routes.\n" :
                "Next: " + plot.Parts[missing[0]].Stage + ". Missing earlier pieces are repaired first.\n";
            // Totals per item key cover only the missing parts, so the supply lines shrink as
            // pieces get built.
            var cost = Cottage.Cost(missing.Select(i => plot.Parts[i]), true);
            text += "Construction supplies:";
            // Only the first five items, in the order Cost yields them, are listed; any others are
            // left out.
            foreach (var item in cost.Take(5))
                text += "\n" + MeadowsPieces.Label(item.Key) + ": " + VillageRequestRuntime.Count(inv, item.Key) +
                    " in the project chest, " + VillageRequestRuntime.Count(actor.PersonalInventory, item.Key) +
                    " personally owned; " + item.Value + " needed for construction and the first fire.";
            text += "\nPrivate coins: " + actor.PersonalCoins + "; I keep " + 4 +
                " for food before buying materials.\n";
            // Finds the first unsettled request employed by this person. When Family is null,
            // request is null and the line is skipped.
            var request = actor.Plugin.Family?.Requests.FirstOrDefault(q => q.Employer == actor.Person.Id && !q.Settled);
            if (request != null)
                text += "Material request: " + request.Delivered + " / " + request.Quantity + " " +
                    MeadowsPieces.Label(request.Item) + "; " + request.Escrow.Sum(i => i.Stack) + " coins reserved.\n";
            // Only one reason is appended. The order is: paused, recovering or unable to
            // socialize, hungry, night, chest in use, recorded problem, and otherwise the ways to
            // get supplies.
            if (plot.Paused)
                text += "Paused: " + (plot.Problem != "" ? plot.Problem : "Resume construction from F6 > Construction when the site is ready.");
            else if (actor.Recovering || !actor.Brain.CanSocialize)
                text += "Safety and recovery come before building.";
            else if (FamilyState.WantsAMeal(actor.Person, actor.Plugin.WorldDays, actor.Plugin.DaysBetweenMeals.Value))
                text += "I need a meal before collecting or buying construction supplies.";
            else if (EnvMan.IsNight())
                text += "I rest at night and build in daylight.";
            else if (chest.IsInUse())
                text += "Close the construction chest so I can use its supplies.";
            else if (plot.Problem != "")
                text += plot.Problem;
            else text += "I can gather loose supplies, split marked logs, quarry marked Stone, contribute private goods, buy surplus or fund a material request at a nearby board.";
            return text + "\nMy commands remain reserved until the home passes inspection.";
        }
    }
}

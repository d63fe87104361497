/*
 * Recomputes a resident's home comfort and happiness, and registers a new household site at the
 * local player's position with the unclaimed beds and chests around it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class VillageLife
{
    internal static void Refresh(FamilyActor actor)
    {
        Person person = actor.Person;
        Bed bed = Settlement.BedFor(person);
        // Comfort counts only for an assigned bed under a roof; otherwise it is 0.
        person.HomeComfort = bed && FamilyHome.UnderRoof(bed) ? SE_Rested.CalculateComfortLevel(true, bed.transform.position) : 0;
        person.Happiness = VillageRules.Happiness(person.HomeComfort, !FamilyState.WantsAMeal(
            person, actor.Plugin.WorldDays, actor.Plugin.DaysBetweenMeals.Value), person.HealthFraction >= .5f &&
            !actor.Recovering && actor.Brain.CanSocialize);
    }

    internal static HouseholdSite DesignateHere(bool longhouse)
    {
        var plugin = DynastyPlugin.Instance; var family = plugin.Family; Vector3 position = Player.m_localPlayer.transform.position;
        // Beds and chests already listed by an existing home are matched by key and left out.
        List<HomeFixture> beds = Settlement.NearbyBeds(position).Where(b => !family.Homes.Any(h => h.Beds.Any(f => f.Key == Settlement.Key(b)))).Select(Settlement.Fixture).ToList();
        List<HomeFixture> chests = Settlement.NearbyChests(position).Where(c => !family.Homes.Any(h => h.Storage.Any(f => f.Key == Settlement.Key(c)))).Select(Settlement.Fixture).ToList();
        // Regular homes number from the current count, so with two homes the name is "Family home
        // 3".
        var home = new HouseholdSite { Name = longhouse ? "Longhouse" : "Family home " + (family.Homes.Count + 1),
            Longhouse = longhouse, X = position.x, Y = position.y, Z = position.z, Beds = beds, Chests = chests };
        Settlement.Designate(home);
        return home;
    }
}

/*
 * Food stock sizing and checks for foragers and wild food.
 */
using System.Linq;
namespace ZalvaTor;
internal static class HouseholdFoodRules
{
    /// <summary>
    /// Zero residents still gives a target of 2.
    /// </summary>
    internal static int Target(int residents) => System.Math.Max(1, residents)*2;
    internal static int Refill(int residents, int stored, int incoming, int available, int longhouseResidents)
    {
        // Two meals per resident are stored.
        int pull = Target(residents)-stored-incoming;
        // Example: 3 residents give a target of 6; with 1 stored and 1 incoming, pull is 4. With 5
        // available and 2 longhouse residents, the result is 3. It is capped at 4 and never
        // negative.
        return System.Math.Max(0, System.Math.Min(4, System.Math.Min(pull, available-System.Math.Max(0,longhouseResidents))));
    }
    internal static bool ChildForager(Person p) =>
        FamilyState.CanWork(p) && p.Age < 13f && p.WorkPriority=="General";
    internal static bool WildFood(string name) => name=="Raspberry"||name=="Blueberries"||name=="Mushroom"||name=="MushroomYellow"||name=="Cloudberry";
}

/*
 * Pure integer rules for barter: a fairness test that compares total offered value with total
 * requested value, surplus counts that hold back a food reserve or one tool, and a fixed price
 * table per prefab name that returns 0 for any name it does not list.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    // Small pure rules; Unity objects stay in adapters.
    internal static class BarterRules
    {
        /// <summary>
        /// Food portions withheld from trade; FoodSurplus subtracts this before capping the result
        /// at the stack size.
        /// </summary>
        internal const int MealReserve = 2;

        internal static bool Fair(int offeredValue, int offeredQuantity,
            int requestedValue, int requestedQuantity)
        {
            // Both values must be positive and both quantities must lie in 1..1000. The totals are
            // widened to long so value times quantity cannot overflow int. Example: 3 items at
            // value 4 (12) against 5 items at value 2 (10) is fair, but the reverse is not.
            return offeredValue > 0
                && requestedValue > 0
                && offeredQuantity > 0
                && offeredQuantity <= 1000
                && requestedQuantity > 0
                && requestedQuantity <= 1000
                && (long)offeredValue * offeredQuantity
                >= (long)requestedValue * requestedQuantity;
        }

        internal static int FoodSurplus(int stack, int ediblePortions)
        {
            // Example: stack 10 with 5 portions gives min(10, 3) = 3. With 1 portion, 1 - 2 = -1
            // clamps to 0.
            return Math.Max(0, Math.Min(stack, ediblePortions - MealReserve));
        }

        internal static int ToolSurplus(int stack, int usableTools)
        {
            // One usable tool is always kept. With 3 usable tools on a stack of 5 the surplus is
            // 2; with one tool or none it is 0.
            return usableTools <= 1 ? 0 : Math.Max(0, Math.Min(stack, usableTools - 1));
        }

        internal static int ReferencePrice(string prefab)
        {
            // An unlisted name, or null, falls through to default and gets price 0.
            switch (prefab)
            {
                case "Coins": return 1;
                case "Wood": case "Stone": case "Resin":
                case "Feathers": case "CarrotSeeds":
                case "TurnipSeeds": return 1;
                case "Flint": case "RoundLog": case "Coal":
                case "Raspberry": case "Blueberries": case "Mushroom":
                case "NeckTail": case "LeatherScraps":
                case "OnionSeeds": return 2;
                case "FineWood": case "MushroomYellow": case "Cloudberry":
                case "RawMeat": case "DeerMeat": case "Carrot":
                case "Turnip": case "Honey": case "DeerHide": return 3;
                case "FishRaw": case "CookedNeckTail": case "NeckTailGrilled":
                case "Onion": case "CopperOre": case "TinOre": return 4;
                case "CookedMeat": case "CookedDeerMeat":
                case "IronScrap": return 6;
                case "CookedFish": case "FishCooked":
                case "SilverOre": return 8;
                default: return 0;
            }
        }
    }
}

/*
 * Holds one village work request as serializable data and moves it from Open to Accepted, then to
 * Completed or Cancelled. Accept fixes the worker and how much of the item they already carry.
 * RememberCargo snapshots that cargo once, so that CollectionNeeded counts only what is gathered
 * afterwards. RecordDelivery adds units and completes the request at the full quantity. Earned,
 * Refund and Settled derive the payout from the state and the Paid and Refunded counters, and
 * Validate rejects loaded records that break these rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    [Serializable]
    public sealed class VillageRequest
    {
        /// <summary>
        /// The fixed goods plus every household food, with duplicates removed; Validate requires a
        /// delivery item from this list unless it is a deer hunt.
        /// </summary>
        public static readonly string[] Items = new[] { "Wood", "Stone", "Flint", "Raspberry", "Blueberries", "RawMeat", "CopperOre", "TinOre", "IronScrap", "SilverOre", "Coins", "Carrot", "Turnip", "Onion", "Barley", "Flax" }.Concat(HouseholdEconomyRules.Foods).Distinct().ToArray();
        public static readonly string[] Rewards = { "Raspberry", "Blueberries", "Coins" };
        public string Task = "Delivery", Id = Guid.NewGuid().ToString("N"), Employer = "", Project = "", Purpose = "Construction", Item = "Wood", Reward = "Raspberry";
        public HomeFixture Target = new(), Board = new(), Chest = new();
        public string Danger = "Meadows", BuildMaterial = "";
        /// <summary>
        /// ProtectedCargo counts units of Item the worker already carried when accepting, which
        /// never count as newly collected.
        /// </summary>
        public int Quantity = 40, RewardQuantity = 10, CookingTier = 1, Delivered, ProtectedCargo, Paid, Refunded;
        public float Yaw;
        public bool NoticeContract, AutoBuild, SiteChosen, HuntLoot, ProtectionRecorded;
        public ExpeditionAgreement Expedition;
        public List<PackItem> MaterialBaseline = new(), Escrow = new(), ProtectedItems = new();
        public string Worker = "", State = "Open", Blocker = "";
        public const string OPEN = "Open", ACCEPTED = "Accepted";
        /// <summary>
        /// A cancelled request pays pro rata, rounded down and multiplied in long. For example, a
        /// reward of 10 with 15 of 40 delivered gives 150 / 40 = 3. Otherwise it pays in full only
        /// when everything is delivered, and Validate keeps Quantity at least 1.
        /// </summary>
        public int Earned => State == "Cancelled" ? (int)((long)RewardQuantity * Delivered / Quantity) : Delivered == Quantity ? RewardQuantity : 0;
        /// <summary>
        /// A cancelled request refunds the unearned part, which is 7 in the example above.
        /// </summary>
        public int Refund => State == "Cancelled" ? RewardQuantity - Earned : 0;
        public bool Settled => State != "Open" && State != "Accepted" && Paid == Earned && Refunded == Refund;

        public void Accept(string worker, int existingCargo)
        {
            if (State != "Open" || string.IsNullOrWhiteSpace(worker) || worker == Employer || existingCargo < 0) throw new InvalidOperationException("This request cannot be accepted.");
            // With no existing cargo there is nothing to snapshot, so protection counts as already
            // recorded.
            Worker = worker; ProtectedCargo = existingCargo; ProtectionRecorded = existingCargo == 0; State = "Accepted"; Blocker = "";
        }

        internal bool RememberCargo(string worker, IEnumerable<PackItem> current)
        {
            // Runs once per acceptance, for the accepted worker only, and returns true when it
            // records.
            if (State != "Accepted" || Worker != worker || ProtectionRecorded) return false;
            if (ProtectedCargo > 0 && ProtectedItems.Count == 0)
            {
                // Builds new PackItem records for the matching stacks, keeping prefab, stack,
                // quality and data.
                var source = current.Where(i => i.Prefab == Item).Select(i => new PackItem { Prefab = i.Prefab, Stack = i.Stack, Quality = i.Quality, Data = i.Data }).ToList();
                if (source.Any(i => i.Stack < 1 || i.Quality < 1) || source.Sum(i => (long)i.Stack) > int.MaxValue) throw new InvalidOperationException("Invalid legacy work cargo");
                // Protection only grows: if 8 units were declared but 12 are found, 12 become
                // protected.
                ProtectedCargo = Math.Max(ProtectedCargo, source.Sum(i => i.Stack));
                ProtectedItems = source;
            }
            ProtectionRecorded = true; return true;
        }
        internal int CollectionNeeded(int carried)
        {
            if (State != "Accepted") return 0;
            // Only carried units beyond the protected amount count. With quantity 40, delivered
            // 10, protected 5 and 20 carried, 40 - 10 - 15 = 15 remain, and the result is never
            // below zero.
            long addition = Math.Max(0L, (long)carried - ProtectedCargo);
            return (int)Math.Max(0L, (long)Quantity - Delivered - addition);
        }
        internal bool Collects(string prefab) => prefab == Item || (HuntLoot && HuntProducts(Item).Contains(prefab));

        internal static string[] HuntProducts(string meat) => meat == "RawMeat"
            ? new[] { "RawMeat", "LeatherScraps", "TrophyBoar" }
            : meat == "DeerMeat" ? new[] { "DeerMeat", "DeerHide", "TrophyDeer" } : Array.Empty<string>();

        /// <summary>
        /// Return when the cargo covers what remains, or with any cargo once nothing more is
        /// reachable. With 40 wanted and 30 delivered, a cargo of 10 returns.
        /// </summary>
        internal bool ReturnHaul(int cargo, bool moreReachable) => cargo > 0 && (cargo >= Quantity - Delivered || !moreReachable);

        /// <summary>
        /// Counts byproducts carried beyond the baseline recorded for that prefab; the requested
        /// meat itself is never surplus.
        /// </summary>
        internal int HuntSurplus(string prefab, int carried) => HuntLoot && prefab != Item && Collects(prefab)
            ? Math.Max(0, carried - MaterialBaseline.Where(i => i.Prefab == prefab).Sum(i => i.Stack)) : 0;

        public void RecordDelivery(string worker, int amount = 1)
        {
            // Rejects a delivery from another worker, after the request ended, or one that would
            // overshoot the quantity.
            if (State != "Accepted" || Worker != worker || amount <= 0 || amount > Quantity - Delivered)
                throw new InvalidOperationException("This delivery is no longer valid.");
            Delivered += amount; Blocker = "";
            if (Delivered == Quantity) State = "Completed";
        }
        public void Cancel()
        {
            if (State != "Open" && State != "Accepted") throw new InvalidOperationException("This request has already ended.");
            State = "Cancelled"; Blocker = "";
        }
        public void Validate()
        {
            if (HuntLoot && (!NoticeContract || Task != "Delivery" || HuntProducts(Item).Length == 0)) throw new InvalidOperationException("Invalid hunting request");
            if (!EquipmentRequestRules.Valid(this)) throw new InvalidOperationException("Invalid equipment request; original save preserved");
            BoardJobRules.Validate(this);
            Expedition?.Validate();
            if (Expedition != null && (Task != "Escort" || Expedition.Source != "Notice" || Expedition.Contract != Id || Expedition.Worker != Worker))
                throw new InvalidOperationException("Invalid contract expedition agreement");
            // The notice flag must match the Notice purpose, and escorts carry Protection in
            // amounts from 60 to 900. The baseline holds at most 128 valid stacks.
            if (NoticeContract != (Purpose == "Notice") || (Task == "Escort" && (Item != "Protection" || Quantity < 60 || Quantity > 900))
                || (Task == "Recipe" && CookingTier < 2) || MaterialBaseline == null || MaterialBaseline.Count > 128
                || MaterialBaseline.Any(i => i == null || string.IsNullOrWhiteSpace(i.Prefab) || i.Stack < 1 || i.Quality < 1)
                || !NoticeContractRules.Biomes.Contains(Danger) || CookingTier is < 1 or > 3 || (AutoBuild && (!NoticeContract || Task != "Build" || Item != "FourBedHome"))
                || (Task == "Escort" || Task == "Recipe") && !NoticeContract)
                throw new InvalidOperationException("Invalid notice contract");
            // Employer and project are both set or both empty. Open holds no worker or deliveries,
            // Accepted is short of the quantity and Completed has all of it. Payouts stay within
            // Earned and Refund, and escrow holds exactly the reward not yet paid or refunded.
            if ((Purpose != "Construction" && Purpose != "Household" && Purpose != "Notice")
                || !HouseholdEconomyRules.RequestAllowed(this)
                || Employer == null || (Project == null || (Employer == "") != (Project == "")) || (Employer != "" && ((Purpose != "Notice" && Reward != "Coins") || Worker == Employer))
                || string.IsNullOrWhiteSpace(Id) || Board == null || Chest == null || Board.Key == "" || Chest.Key == ""
                || Task == "Delivery" && (!Items.Contains(Item) && (!HuntLoot || Item != "DeerMeat")) || !Rewards.Contains(Reward) || Quantity is < 1 or > 1000 || RewardQuantity is < 0 or > 1000 || (RewardQuantity == 0 && !EquipmentRequestRules.Help(this)) || Delivered is < 0 || Delivered > Quantity
                || ProtectedCargo < 0 || !new[] { "Open", "Accepted", "Completed", "Cancelled" }.Contains(State) || ((State == "Accepted" || State == "Completed" || Delivered > 0) && Worker == "")
                || State == "Open" && (Worker != "" || Delivered != 0)
                || State == "Accepted" && Delivered == Quantity || State == "Completed" && Delivered != Quantity || Paid is < 0 || Paid > Earned || Refunded is < 0 || Refunded > Refund
                || Escrow == null || ProtectedItems == null || ProtectedItems.Count > 128 || ProtectedItems.Any(i => i == null || i.Prefab != Item || i.Stack < 1)
                || ProtectedItems.Sum(i => (long)i.Stack) > ProtectedCargo
                || Escrow.Any(i => i == null || i.Prefab != Reward || i.Stack <= 0 || i.Quality < 1) || Escrow.Sum(i => (long)i.Stack) != RewardQuantity - Paid - Refunded)
                throw new InvalidOperationException("Invalid village request; the original save has been preserved.");
        }
    }
}

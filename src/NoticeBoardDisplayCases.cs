/*
 * Builds sample accepted equipment notices with long text for checking the notice-board row
 * layout. It also defines a component that calls a supplied delegate every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

// Concrete rows prove the customs, wages and fruit columns can all occupy the
// native fixed-width icon, type, supply, task, reward and name columns.
internal static class NoticeBoardDisplayCases
{
    internal static VillageRequest Notice(string token, int index, string employer, string worker, HomeFixture fixture)
    {
        // Even indexes give ArrowWood and odd ones AxeStone. Token "t" with index 3 makes ID
        // "t-03". The blocker repeats one sentence 18 times to fill the name column.
        string item = index % 2 == 0 ? "ArrowWood" : "AxeStone";
        VillageRequest request = new()
        {
            Id = token + "-" + index.ToString("D2"),
            Task = "Equipment",
            NoticeContract = true,
            Purpose = "Notice",
            Employer = employer,
            Project = "ui:" + token,
            Board = fixture,
            Chest = fixture,
            Item = item,
            Quantity = EquipmentRequestRules.Quantity(item),
            Reward = "Coins",
            RewardQuantity = 1,
            State = "Accepted",
            Worker = worker,
            Blocker = string.Join(" ", Enumerable.Repeat(
                "Needs permitted supplies, safe access and free delivery space; clear the route before trying again.",
                18))
        };
        request.Escrow.Add(new() { Prefab = "Coins", Stack = 1, Quality = 1 });
        // Validate runs after the coin escrow is added, so each case is checked whole.
        request.Validate();
        return request;
    }
}

/// <summary>
/// An execution order of -10000 makes Update run before scripts with higher order values. A null
/// Pump does nothing.
/// </summary>
[DefaultExecutionOrder(-10000)]
internal sealed class NoticeVirtualInputPump : MonoBehaviour
{
    internal Action Pump;
    private void Update() => Pump?.Invoke();
}

/*
 * Copies a cooking station's saved network state into plain objects and back, so it can be checked
 * and changed while the station is not loaded. Read takes fuel, the start clock and per-slot
 * fields from the ZDO. Parse deserializes JSON and rejects any value out of range for the given
 * station, and Write stores a state under the same keys Read uses. Supported limits all of this to
 * fuel-burning stations without a fire requirement and with one to eight slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Status 0 holds the input item, 1 the converted item, and 2 the overcooked item; Parse enforces
/// this range.
/// </summary>
internal sealed class RemoteOvenSlot
{
    public string Item = "";
    public float Time;
    public int Status;
    public bool Cheated;
    /// <summary>
    /// Either empty or exactly 32 hex characters.
    /// </summary>
    public string Reservation = "";
}

internal sealed class RemoteOvenState
{
    public float Fuel;
    /// <summary>
    /// Ticks; when the ZDO has no start time, Read uses the current network time.
    /// </summary>
    public long Clock;
    public List<RemoteOvenSlot> Slots = new();
}

internal static class RemoteOvens
{
    internal static bool Supported(CookingStation station)
    {
        return station && station.m_useFuel && !station.m_requireFire && station.m_secPerFuel > 0
            && station.m_slots.Length > 0 && station.m_slots.Length <= 8
            && (!station.m_canOvercookItems || station.m_overCookedItem);
    }

    internal static RemoteOvenState Read(ZDO data, CookingStation station)
    {
        var state = new RemoteOvenState
        {
            Fuel = data.GetFloat(ZDOVars.s_fuel),
            Clock = data.GetLong(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks)
        };
        // Item and time share the key "slot"+i and are told apart only by their value type.
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            state.Slots.Add(new RemoteOvenSlot
            {
                Item = data.GetString("slot" + i),
                Time = data.GetFloat("slot" + i),
                Status = data.GetInt("slotstatus" + i),
                Cheated = data.GetBool(ZDOVars.s_cheatedQueued + i),
                Reservation = data.GetString("board.cook." + i)
            });
        }
        return state;
    }

    private static bool NativeSlot(RemoteOvenSlot slot, CookingStation station)
    {
        // An empty slot is valid only with status 0 and zero time.
        if (slot.Item == "") return slot.Status == 0 && slot.Time == 0;
        if (slot.Status == 2) return station.m_overCookedItem && slot.Item == station.m_overCookedItem.name;
        // A status 0 slot must name a conversion's source item, and any other status must name its
        // result.
        return station.m_conversion.Any(c => c.m_from && c.m_to && (slot.Status == 0 ? c.m_from.name : c.m_to.name) == slot.Item);
    }

    internal static RemoteOvenState Parse(string json, CookingStation station)
    {
        var state = JsonConvert.DeserializeObject<RemoteOvenState>(json)
            ?? throw new InvalidOperationException("Missing native oven state");
        if (!Supported(station) || float.IsNaN(state.Fuel) || float.IsInfinity(state.Fuel) || state.Fuel < 0f
            || state.Fuel > station.m_maxFuel || state.Clock < 0 || state.Clock > DateTime.MaxValue.Ticks
            || state.Slots == null || state.Slots.Count != station.m_slots.Length
            || state.Slots.Any(slot => slot == null || slot.Item == null || slot.Item.Length > 128
                || slot.Reservation == null || slot.Reservation != "" && (slot.Reservation.Length != 32 || !slot.Reservation.All(Uri.IsHexDigit))
                || float.IsNaN(slot.Time) || float.IsInfinity(slot.Time) || slot.Time < 0 || slot.Status < 0 || slot.Status > 2
                || !NativeSlot(slot, station)))
            throw new InvalidOperationException("Invalid native oven state; property preserved");
        return state;
    }

    internal static bool Single(RemoteOvenState s, VillageRequest q, out int slot)
    {
        // True only for a quantity-one request whose reserved slot holds an item while no other
        // slot is occupied or reserved. With two slots, one holding this request's item and the
        // other empty and unreserved, the result is true.
        slot = s.Slots.FindIndex(entry => entry.Reservation == q.Id && entry.Item != "");
        return q.Quantity == 1 && slot >= 0 && s.Slots.Count(entry => entry.Item != "" || entry.Reservation != "") == 1;
    }

    internal static void Write(ZDO data, RemoteOvenState s)
    {
        data.Set(ZDOVars.s_fuel, s.Fuel);
        data.Set(ZDOVars.s_startTime, s.Clock);
        // Writes as many slots as the state has; Parse guarantees this matches the station's slot
        // count.
        for (int i = 0; i < s.Slots.Count; i++)
        {
            var slot = s.Slots[i];
            data.Set("slot" + i, slot.Item);
            data.Set("slot" + i, slot.Time);
            data.Set("slotstatus" + i, slot.Status);
            data.Set(ZDOVars.s_cheatedQueued + i, slot.Cheated);
            data.Set("board.cook." + i, slot.Reservation);
        }
    }
}

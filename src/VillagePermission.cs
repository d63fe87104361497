/*
 * Bit flags for household capabilities, so one value can hold any combination of them.
 */
using System;
using BepInEx;

namespace ZalvaTor;

/// <summary>The only household capabilities this release enforces.</summary>
[Flags]
public enum VillagePermission
{
    None = 0,
    CommandFollowers = 1 << 0,
    AssignWork = 1 << 1,
    ManageHomes = 1 << 2,
    ManageEquipment = 1 << 3,
    InviteSettlers = 1 << 4,
    /// <summary>
    /// All is the union of the five single-bit flags, 31; None, 0, grants nothing.
    /// </summary>
    All = CommandFollowers | AssignWork | ManageHomes | ManageEquipment | InviteSettlers,
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

// The family's tools and clothes are ObjectDB items, kept as saved records and rebuilt on demand.
internal static class FamilyGear
{
    /// <summary>
    /// Keyed by prefab name plus saved data, so each distinct unreadable record warns only once per
    /// session.
    /// </summary>
    static readonly HashSet<string> Unreadable = new();

    // Everything a dead companion is carrying, in his pack and in his hands, goes on
    // the ground where he fell.
    internal static void DropCargo(Person person)
    {
        // Only the dead drop their cargo; a living companion keeps everything.
        if (person.Alive)
            return;

        Vector3 at = new(person.X, person.Y, person.Z);

        // Each list is walked over a copy because entries are removed during the loop. A record is
        // removed only when it was rebuilt and actually dropped, so an unreadable one stays in the
        // save.
        foreach (PackItem cargo in person.Pack?.ToArray() ?? [])
            if (Build(cargo) is { } item && Drop(item, at))
                person.Pack.Remove(cargo);

        foreach (PackItem cargo in person.Personal?.ToArray() ?? [])
            if (Build(cargo) is { } item && Drop(item, at))
                person.Personal.Remove(cargo);

        // What he was wearing goes down too.
        foreach (GearSlot worn in person.Gear?.ToArray() ?? [])
            if (worn.Prefab != "" && Build(worn) is { } item && Drop(item, at))
                person.Gear.Remove(worn);
    }

    /// <summary>
    /// Lifts the drop 0.4 above the body and scatters it up to 0.6 in any direction, so a pile of
    /// items does not stack on one point.
    /// </summary>
    static bool Drop(ItemDrop.ItemData item, Vector3 at) =>
        ItemDrop.DropItem(item, item.m_stack, at + Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.6f, Quaternion.identity) != null;

    // Which single kit slot a tool or a garment belongs in, or null if it is neither.
    internal static string? SlotFor(ItemDrop.ItemData item)
    {
        // The backpack is recognised by its prefab name before any type check, since its item type
        // would not map to a kit slot.
        if (item is not null && item.m_dropPrefab && item.m_dropPrefab.name == "Dynasties_Backpack")
            return "Backpack";

        if (FamilyEquipment.IsTool(item))
            return "Tool";

        // Ammunition is not gear; a bow that takes ammunition still is.
        return item is { m_shared.m_itemType: var type } &&
            (string.IsNullOrEmpty(item.m_shared.m_ammoType) || FamilyArchery.IsBow(item)) ?
            type switch
            {
                ItemDrop.ItemData.ItemType.Bow => FamilyArchery.IsBow(item) ? "Weapon" : null,
                ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => "Weapon",
                ItemDrop.ItemData.ItemType.Shield => "Shield",
                ItemDrop.ItemData.ItemType.Chest => "Chest",
                ItemDrop.ItemData.ItemType.Legs => "Legs",
                ItemDrop.ItemData.ItemType.Helmet => "Helmet",
                ItemDrop.ItemData.ItemType.Shoulder => "Cape",
                _ => null,
            } : null;
    }

    /// <summary>
    /// Falls back to the shared display token when there is no drop prefab, so such items never
    /// match a saved prefab name.
    /// </summary>
    internal static string PrefabName(ItemDrop.ItemData item) =>
        item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

    // What the player could hand over right now for `slot`: distinct items from their
    // own inventory, best quality first.
    internal static List<ItemDrop.ItemData> Offerable(string slot)
    {
        Player? me = Player.m_localPlayer;
        if (!me)
            return new();

        // Items without a drop prefab are skipped, because the kit is saved and rebuilt by prefab
        // name.
        return me.GetInventory().GetAllItems()
            .Where(item => item is not null && item.m_dropPrefab && FamilyEquipment.Fits(slot, item))
            // One of each; the good one.
            .GroupBy(PrefabName).Select(group => group.OrderByDescending(i => i.m_quality).First())
            .OrderByDescending(i => i.m_quality)
            .ThenBy(i => i.m_shared.m_name)
            .Take(8)
            .ToList();
    }

    // Items are saved with Valheim's own serializer, so a paint job is there to
    // recover instead of being flattened to a prefab and a number.
    internal static string SaveItem(ItemDrop.ItemData item)
    {
        ZPackage package = new();
        package.Write((byte)110);
        item.Save(package);
        return Convert.ToBase64String(package.GetArray());
    }

    /// <summary>
    /// Prefab, quality and stack are kept beside the serialized data so a record can still be
    /// rebuilt plainly when the data is empty.
    /// </summary>
    internal static PackItem SaveCargo(ItemDrop.ItemData item) => new()
    {
        Prefab = PrefabName(item),
        Quality = item.m_quality,
        Stack = item.m_stack,
        Data = SaveItem(item),
    };

    internal static ItemDrop.ItemData? Build(GearSlot worn) => Build(worn.Prefab, worn.Quality, 1, worn.Data);
    internal static ItemDrop.ItemData? Build(PackItem cargo) => Build(cargo.Prefab, cargo.Quality, cargo.Stack, cargo.Data);

    // A record that cannot be read is kept in the save, with a warning once, and
    // nothing is built from it.
    static ItemDrop.ItemData? Build(string name, int quality, int stack, string data)
    {
        GameObject? prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop? drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop)
            return null;

        // Cloned so the prefab's template item is never changed by the load or by the quality and
        // stack set below.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;

        if (!string.IsNullOrEmpty(data))
        {
            try
            {
                // Replays exactly what the game wrote when the item was saved.
                ZPackage record = new(Convert.FromBase64String(data));
                Version.Item dialect = (Version.Item)record.ReadByte();
                // A record written by a newer format is not guessed at; it goes through the same
                // unreadable path as corrupt data.
                if ((int)dialect > 110)
                    throw new InvalidOperationException("it was saved by a newer game version");
                ItemDrop.ItemData.Load(record, item, dialect);
            }
            catch (Exception ex)
            {
                if (Unreadable.Add(name + data))
                    Debug.LogWarning("ZalvaTor: kept unreadable " + name + " in the family save: " + ex.Message);
                return null;
            }
        }
        else
        {
            // Records without data are plain: at least quality 1 and full durability. Quality 0 or
            // a negative one becomes 1.
            item.m_quality = Mathf.Max(1, quality);
            item.m_durability = item.GetMaxDurability();
        }
        // Stack is clamped to at least 1 even after a full load, so a zero or negative stack never
        // reaches the inventory.
        item.m_stack = Mathf.Max(1, stack);
        // A rebuilt item is never marked equipped; equipping is done afterwards on the body.
        item.m_equipped = false;
        return item;
    }

    // ---- touching the inventory -----------------------------------------

    // Nobody hands a companion a sword from the other end of the map. The item
    // is assigned to his slot and worn on his own body.
    internal static void Give(Person person, ItemDrop.ItemData item)
    {
        // The companion's actor must be loaded nearby; otherwise nothing is changed and the player
        // is told to come closer.
        if (!DynastyPlugin.Instance.Actors.TryGetValue(person.Id, out FamilyActor actor) || !actor)
            throw new InvalidOperationException("Stand beside the companion to change equipment.");

        string slot = SlotFor(item) ?? throw new InvalidOperationException("They cannot use that.");
        FamilyEquipment.Equip(actor, slot, Player.m_localPlayer.GetInventory(), item);
    }

    // Takes what is in `slot` back off the companion, who must be close by.
    internal static void TakeBack(Person person, string slot, bool announce = true)
    {
        if (!DynastyPlugin.Instance.Actors.TryGetValue(person.Id, out FamilyActor actor) || !actor)
            throw new InvalidOperationException("Stand beside the companion to change equipment.");
        FamilyEquipment.Remove(actor, slot);
    }

    // The body is only a view of the kit. Capture the resolved record before Apply
    // rebuilds any visible item from the current ObjectDB.
    internal static void Capture(FamilyActor actor)
    {
        if (!actor.Body || actor.Person.Gear is null)
            return;

        foreach (GearSlot worn in actor.Person.Gear)
        {
            // Matches by prefab, fit and the slot marker Apply wrote, so two items of the same
            // prefab in different slots are not confused.
            ItemDrop.ItemData? item = actor.Body.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab && PrefabName(i) == worn.Prefab && FamilyEquipment.Fits(worn.Slot, i)
                    && i.m_customData.TryGetValue("dynasties.gear.slot", out string? markedSlot) && markedSlot == worn.Slot);
            if (item is null)
                continue;

            ItemDrop.ItemData stored = item.Clone();
            // The marker belongs only to the body's copy; it is stripped so the saved record stays
            // the plain item.
            stored.m_customData.Remove("dynasties.gear.slot");
            worn.Quality = item.m_quality;
            worn.Data = SaveItem(stored);
        }
    }

    static void Refresh(Person person)
    {
        if (DynastyPlugin.Instance.Actors.TryGetValue(person.Id, out FamilyActor actor) && actor)
            actor.ApplyGear();
    }

    // Dresses the body in the person's kit. Without kit, or before they may be
    // equipped, they wear rags.
    internal static void Apply(FamilyActor actor)
    {
        Person person = actor.Person;
        Humanoid body = actor.Body;
        if (person is null || !body)
            return;

        // The body is emptied completely before dressing, so Apply can run again without doubling
        // items.
        body.UnequipAllItems();
        Inventory inventory = body.GetInventory();
        inventory.RemoveAll();
        FamilyEquipment.ResizePack(actor);
        CompanionBackpack.RefreshVisual(actor);
        if (!person.HasGear || !FamilyState.CanBeEquipped(person))
        {
            // The worn kit is remembered for when they are grown; a child is only ever
            // dressed in rags, and only the grown get a club besides.
            foreach (string name in new[] { "ArmorRagsChest", "ArmorRagsLegs", "Club" })
            {
                // Under 13 is a child and gets no club.
                if (name == "Club" && person.Age < 13f)
                    continue;
                if (Build(new GearSlot { Prefab = name }) is { } set && inventory.AddItem(set))
                    body.EquipItem(set, false);
            }
            return;
        }

        // The tool is carried, never worn. Everything else the game holds for you.
        foreach (GearSlot worn in FamilyState.GearSlots.Select(person.Worn).OfType<GearSlot>())
        {
            // The backpack is not an item on the body; ResizePack and the visual above account for
            // it.
            if (worn.Slot == "Backpack")
                continue;
            if (Build(worn) is not { } item)
                continue;
            // A saved item that no longer maps to a slot is left off the body, except a weapon,
            // which is replaced by a club so the companion is not unarmed.
            if (SlotFor(item) is null)
            {
                if (worn.Slot != "Weapon")
                    continue;

                item = Build(new GearSlot { Prefab = "Club" });
                if (item is null)
                    continue;
            }
            // Marks which kit slot this body item came from, for Capture to find it again.
            item.m_customData["dynasties.gear.slot"] = worn.Slot;
            inventory.AddItem(item);
            // Tools go in the inventory but are not equipped.
            if (worn.Slot != "Tool")
                body.EquipItem(item, false);
        }
    }

    internal static string Describe(Person person, string slot)
    {
        GearSlot? worn = person.Worn(slot);
        if (worn is null)
            return $"{slot}: nothing";

        ItemDrop.ItemData? item = Build(worn);
        string name = item is not null ? Localization.instance.Localize(item.m_shared.m_name) : worn.Prefab;
        if (item is not null && SlotFor(item) is null)
            name += " (unsupported; take back)";
        // Quality is shown only above 1, e.g. "Weapon: Bronze axe (3)".
        return $"{slot}: {name}" + (worn.Quality > 1 ? $" ({worn.Quality})" : "");
    }
}

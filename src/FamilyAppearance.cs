/*
 * Stores a person's hair colour and skin tone as indices into fixed palettes, lists the hair and
 * beard customization items known to ObjectDB, and pushes a person's whole look onto a live body.
 * Edits go through Change, which requires play to be allowed and the person to be a current
 * resident. It then mutates the appearance, re-applies it to a spawned actor body if there is one,
 * and persists and announces the result. CycleStyle picks the neighbouring style and routes it
 * through Change.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

static class FamilyAppearance
{
    internal static readonly (string Name, Vector3 Color)[] HairColors =
    {
        ("Dark brown", new(0.20f,0.12f,0.06f)), ("Black", new(0.045f,0.035f,0.03f)),
        ("Brown", new(0.38f,0.23f,0.12f)), ("Auburn", new(0.55f,0.20f,0.08f)),
        ("Blond", new(0.80f,0.65f,0.35f)), ("Grey", new(0.45f,0.45f,0.45f)),
        ("White", new(0.85f,0.85f,0.82f)),
    };
    internal static readonly (string Name, Vector3 Color)[] SkinTones =
    {
        ("Default", new(0.85f,0.72f,0.62f)), ("Fair", new(0.96f,0.84f,0.75f)),
        ("Light", new(0.90f,0.75f,0.62f)), ("Medium", new(0.70f,0.50f,0.35f)),
        ("Tan", new(0.53f,0.35f,0.23f)), ("Deep", new(0.30f,0.19f,0.13f)),
    };

    /// <summary>
    /// A missing appearance reads as index 0, and stored values outside the palette are clamped: a
    /// HairColor of 9 gives 6 (White), and -1 gives 0.
    /// </summary>
    internal static int HairIndex(Person p) => Mathf.Clamp(p.Appearance?.HairColor ?? 0, 0, HairColors.Length - 1);
    internal static int SkinIndex(Person p) => Mathf.Clamp(p.Appearance?.SkinTone ?? 0, 0, SkinTones.Length - 1);
    internal static Vector3 HairColor(Person p) => HairColors[HairIndex(p)].Color;
    internal static Vector3 SkinColor(Person p) => SkinTones[SkinIndex(p)].Color;

    internal static ItemDrop[] Styles(bool beard)
    {
        if (!ObjectDB.instance) return Array.Empty<ItemDrop>();
        // Null items and names containing an underscore are dropped. Any name ending in "None"
        // sorts first, and the rest follow by localized display name. Before ObjectDB exists the
        // list is empty.
        return ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, beard ? "Beard" : "Hair")
            .Where(i => i && !i.name.Contains("_"))              // hides variant helper items
            .OrderBy(i => i.name.EndsWith("None", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(i => Localization.instance.Localize(i.m_itemData.m_shared.m_name)).ToArray();
    }
    internal static string StyleName(string name)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        // Falls back to the raw prefab name when ObjectDB, the prefab or its ItemDrop is absent.
        return item ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : name;
    }

    internal static void Change(Person p, Action<PersonAppearance> change)
    {
        var dyn = DynastyPlugin.Instance;
        if (!dyn.CanPlay || dyn.Family == null || !dyn.Family.Residents.Contains(p))
            throw new InvalidOperationException("Select a living follower to change their appearance.");
        // The appearance is created on first edit, so the change delegate never receives null.
        p.Appearance ??= new();
        change(p.Appearance);
        // Without a live actor body the visual update is skipped, but the change is still
        // persisted.
        if (dyn.Actors.TryGetValue(p.Id, out var a) && a) Apply(a.Body, p);
        dyn.Persist(); dyn.Say($"{p.Name}'s appearance has been saved.");
    }
    internal static void CycleStyle(Person p, bool beard, int direction)
    {
        var styles = Styles(beard);
        if (styles.Length == 0) throw new InvalidOperationException("No styles are available yet.");
        var current = beard ? p.BeardStyle : p.HairStyle;
        var index = Array.FindIndex(styles, i => i.name == current);
        // A current style missing from the list (index -1) counts as 0. Adding Length keeps the
        // sum non-negative: with 5 styles, index 0 and direction -1 gives (0-1+5)%5 = 4, and index
        // 4 with +1 wraps to 0.
        var next = styles[(Math.Max(0, index) + direction + styles.Length) % styles.Length].name;
        Change(p, look => { if (beard) look.Beard = next; else look.Hair = next; });
    }

    internal static void Apply(Humanoid body, Person p)
    {
        var vis = body.GetVisEquipment();
        // Ownership of the networked object is claimed before any of the visual setters below run.
        body.GetComponent<ZNetView>().ClaimOwnership();
        vis.m_isPlayer = true;
        vis.SetModel(p.Model);
        vis.SetHairColor(HairColor(p));
        vis.SetSkinColor(SkinColor(p));
        body.SetHair(p.HairStyle);
        body.SetBeard(p.BeardStyle);
        vis.SetHairItem(p.HairStyle.GetStableHashCode());
        vis.SetBeardItem(p.BeardStyle.GetStableHashCode());
        // Forces the new model, colours and items to show now rather than on the next regular
        // update.
        vis.CustomUpdate(0f, Time.time);
    }
}

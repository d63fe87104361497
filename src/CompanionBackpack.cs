/*
 * Builds a companion backpack item at runtime. It copies the BeltStrength prefab, replaces its
 * data, icon and model, and creates a crafting recipe, then registers both into the item database
 * and the network scene. Ensure does the one-time construction. Each Harmony postfix calls it with
 * its own database lookup, so whichever of ObjectDB or ZNetScene wakes first creates the shared
 * static template. Register and the scene postfix add the prefab and recipe only when they are
 * absent, so repeated awakenings do not duplicate them. RefreshVisual attaches or removes a
 * separate worn model on a family actor, and an EquipItem prefix blocks equipping the item through
 * Humanoid.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.Object;

namespace ZalvaTor;

internal static class CompanionBackpack
{
    /// <summary>
    /// _holder is an inactive parent that persists across scenes, and _prefab is the template item
    /// under it; _prefab also serves as Ensure's early-exit flag.
    /// </summary>
    private static GameObject _holder, _prefab;
    private static Recipe _recipe;
    /// <summary>
    /// These materials are created once in Ensure and shared by every model that Model builds, both
    /// on the template and on worn copies.
    /// </summary>
    private static Material _leather, _strap;

    private static void Ensure(System.Func<string, GameObject> find)
    {
        // Construction happens once, and later calls return at once. If BeltStrength or
        // LeatherScraps is not found, nothing is created and a later call can try again.
        if (_prefab) return;
        var belt = find("BeltStrength");
        var scraps = find("LeatherScraps");
        if (!belt || !scraps) return;

        // Instantiating under an inactive parent keeps the template inactive in the hierarchy, so
        // it never shows in the world. DontDestroyOnLoad keeps it across scene loads.
        _holder = new GameObject("DynastiesBackpackTemplate"); _holder.SetActive(false);
        DontDestroyOnLoad(_holder);
        _prefab = Instantiate(belt, _holder.transform, false); _prefab.name = "Dynasties_Backpack";
        var item = _prefab.GetComponent<ItemDrop>();
        item.m_itemData = item.m_itemData.Clone();
        // MemberwiseClone makes a shallow copy of the shared data, and that copy replaces
        // m_shared, so the name, weight and icon edits below land on the new object. m_dropPrefab
        // is pointed back at the template.
        var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item.m_itemData.m_shared, null);
        item.m_itemData.m_shared = shared; item.m_itemData.m_dropPrefab = _prefab;
        shared.m_name = "Companion backpack";
        shared.m_description = "A sturdy leather pack for a companion. Equip in their Backpack slot: doubles carrying " +
            "weight and expands storage from 12 to 24 slots. Unload excess cargo before removing.";
        shared.m_weight = 2; shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_useDurability = false;
        shared.m_equipStatusEffect = null;
        // The icon is a sprite drawn pixel by pixel in Icon rather than loaded from an asset.
        shared.m_icons =
        [
            Icon()
        ];
        // The leather material copies the first material on the Wood prefab's mesh renderers whose
        // shader name lacks "particle", then recolours it brown. The strap material is a darker
        // copy of the leather.
        _leather = new Material(find("Wood").GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => r.sharedMaterials).First(m => m && !m.shader.name.ToLowerInvariant().Contains("particle")));
        _leather.color = new Color(0.48f, 0.28f, 0.12f);
        _strap = new Material(_leather) { color = new Color(0.19f, 0.12f, 0.065f) };
        // The belt's own renderers and LOD groups are removed so only the primitives that Model
        // adds are drawn.
        foreach (var renderer in _prefab.GetComponentsInChildren<Renderer>(true)) DestroyImmediate(renderer);
        foreach (var lod in _prefab.GetComponentsInChildren<LODGroup>(true)) DestroyImmediate(lod);
        var attach = _prefab.transform.Find("attach");
        // The model is built under an attach child, which is created when the copied belt has
        // none.
        if (!attach) { attach = new GameObject("attach").transform; attach.SetParent(_prefab.transform, false); }
        Model(attach);

        // The recipe costs 8 leather scraps, 4 deer hide and 5 wood at station level 1. Register
        // fills in the crafting station later.
        _recipe = ScriptableObject.CreateInstance<Recipe>(); _recipe.name = "Dynasties_BackpackRecipe"; _recipe.m_item = item;
        _recipe.m_amount = 1; _recipe.m_enabled = true; _recipe.m_minStationLevel = 1;
        _recipe.m_resources =
        [
            new Piece.Requirement { m_resItem = scraps.GetComponent<ItemDrop>(), m_amount = 8 },
            new Piece.Requirement { m_resItem = find("DeerHide").GetComponent<ItemDrop>(), m_amount = 4 },
            new Piece.Requirement { m_resItem = find("Wood").GetComponent<ItemDrop>(), m_amount = 5 }
        ];
    }

    private static Sprite Icon()
    {
        // Point filtering keeps the hard pixel edges of the drawn rectangles.
        var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        for (var y = 0; y < 96; y++)
        for (var x = 0; x < 96; x++)
        {
            // Each test paints an axis-aligned rectangle, and later tests overwrite earlier ones.
            // For example, pixel (35, 70) lies inside the first three rectangles, so it ends with
            // the third's dark colour. A pixel outside every rectangle stays transparent.
            var c = Color.clear;
            if (x is >= 26 and < 70 && y is >= 17 and < 75) c = new Color(0.52f + x * 0.002f, 0.29f + y * 0.0015f, 0.12f);
            if (x is >= 20 and < 76 && y is >= 64 and < 79) c = new Color(0.73f, 0.49f, 0.23f);
            if ((x is >= 32 and < 38 or >= 58 and < 64) && y is >= 15 and < 79) c = new Color(0.27f, 0.17f, 0.08f);
            if (x is >= 38 and < 59 && y is >= 26 and < 48) c = new Color(0.70f, 0.43f, 0.18f);
            if ((x is >= 31 and < 39 or >= 57 and < 65) && y is >= 49 and < 56) c = new Color(0.85f, 0.69f, 0.33f);
            if (x is >= 38 and < 59 && y is >= 79 and < 84) c = new Color(0.29f, 0.18f, 0.08f);
            texture.SetPixel(x, y, c);
        }
        texture.Apply();
        // A pixels-per-unit value of 96 makes the 96-pixel sprite one unit wide, with its pivot at
        // the centre.
        return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 96);
    }

    private static void Model(Transform parent)
    {
        // Each part is a primitive parented at a local position and scale, using the strap or
        // leather material. Its collider is destroyed so the model adds no physics.
        void Part(string name, Vector3 at, Vector3 scale, bool strap = false, PrimitiveType shape = PrimitiveType.Cube)
        {
            var part = GameObject.CreatePrimitive(shape); part.name = name;
            part.transform.SetParent(parent, false); part.transform.localPosition = at; part.transform.localScale = scale;
            DestroyImmediate(part.GetComponent<Collider>());
            part.GetComponent<Renderer>().sharedMaterial = strap ? _strap : _leather;
        }
        Part("Leather sack", Vector3.zero, new Vector3(.42f, .52f, .22f), false, PrimitiveType.Sphere);
        Part("Flap", new Vector3(0, .14f, -.035f), new Vector3(.40f, .14f, .22f), false, PrimitiveType.Cube);
        Part("Pocket", new Vector3(0, -.08f, -.11f), new Vector3(.23f, .20f, .07f), false, PrimitiveType.Cube);
        // Two straps are mirrored at x = -0.13 and x = 0.13.
        foreach (var x in new[] { -.13f, .13f }) Part("Strap", new Vector3(x, 0, -.125f), new Vector3(.045f, .50f, .02f), true);
    }

    internal static void RefreshVisual(FamilyActor actor)
    {
        // The worn model is found by name among all children, inactive ones included.
        var holder = actor.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "DynastiesWornBackpack");
        if (!FamilyState.HasBackpack(actor.Person))
        {
            // Destroy is deferred to the end of the frame. Renaming and deactivating the model
            // makes it vanish now and keeps the name lookup above from finding it in the meantime.
            if (holder) { holder.name = "DynastiesRemovedBackpack"; holder.gameObject.SetActive(false); Destroy(holder.gameObject); }
            return;
        }
        // An existing worn model is kept, so repeated calls do not stack copies. Without the
        // template, the materials that Model needs were never created.
        if (holder || !_prefab) return;
        var worn = new GameObject("DynastiesWornBackpack"); worn.transform.SetParent(actor.transform, false);
        // The worn model sits 1.25 units up and 0.35 units back from the actor's origin.
        worn.transform.localPosition = new Vector3(0, 1.25f, -.35f); Model(worn.transform);
    }

    private static void Register(ObjectDB db)
    {
        Ensure(db.GetItemPrefab);
        if (!_prefab || !_recipe) return;
        // The station is borrowed from any existing recipe whose station is named piece_workbench.
        // It stays null if no such recipe exists.
        _recipe.m_craftingStation = db.m_recipes.FirstOrDefault(r =>
            r.m_craftingStation && r.m_craftingStation.name == "piece_workbench")?.m_craftingStation;
        if (!db.m_items.Contains(_prefab)) { db.m_items.Add(_prefab);
            // UpdateRegisters is private, so it is invoked through reflection right after the item
            // is added. This rebuilds the database's registers with the new item included.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null); }
        if (!db.m_recipes.Contains(_recipe)) db.m_recipes.Add(_recipe);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")] private static class DatabaseAwake { private static void Postfix(ObjectDB __instance) => Register(__instance); }
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] private static class DatabaseCopy { private static void Postfix(ObjectDB __instance) => Register(__instance); }
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            Ensure(__instance.GetPrefab);
            if (!_prefab) return;
            // m_namedPrefabs is private. Storing the template under the stable hash of its name
            // lets scene lookups by that name find it.
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
            named[StringExtensionMethods.GetStableHashCode("Dynasties_Backpack")] = _prefab;
            if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab);
            // If the item database already exists, the item and recipe are registered into it now
            // as well.
            if (ObjectDB.instance) Register(ObjectDB.instance);
        }
    }
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class CompanionOnly
    {
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            // Returning false with a false result skips the original method. This blocks equipping
            // this item through Humanoid.EquipItem for any humanoid, matched by drop prefab name.
            if (item?.m_dropPrefab && item.m_dropPrefab.name == "Dynasties_Backpack") { __result = false; return false; }
            return true;
        }
    }
}

// The game's content that a start-up and a basic play session need, given to the stand-in as the game has
// it in its own scenes and assets: item and piece prefabs (ObjectDB and ZNetScene), recipes, the player, the
// terrain compiler, the start menu and the main scene. Plain data only: names as the game spells them, stack
// sizes, weights, costs. The prefabs stay under an inactive holder, so they never wake.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameContent
{
    static Transform s_holder;
    static readonly List<GameObject> s_items = new();
    static readonly List<Recipe> s_recipes = new();
    static readonly Dictionary<string, GameObject> s_itemsByName = new();

    // Registers the content and returns the start scene's root (FejdStartup and the main menu), inactive:
    // the host shows it once the loader has run.
    public static GameObject Register()
    {
        s_items.Clear(); s_recipes.Clear(); s_itemsByName.Clear();
        var holder = new GameObject("_GamePrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        s_holder = holder.transform;
        Material wood = new(Shader.Find("Custom/Piece")) { name = "wood" }, stone = new(Shader.Find("Custom/Piece")) { name = "stone" };
        Material itemMaterial = new(Shader.Find("Custom/Item")) { name = "item" };

        foreach (var (name, token, stack, weight) in new[] {
            ("Wood", "$item_wood", 50, 2f), ("Stone", "$item_stone", 50, 2f), ("Flint", "$item_flint", 50, 1f),
            ("RoundLog", "$item_roundlog", 50, 2f), ("Iron", "$item_iron", 30, 1f), ("FineWood", "$item_finewood", 50, 2f), ("Resin", "$item_resin", 50, 0.3f),
            ("Coins", "$item_coins", 999, 0.01f), ("GreydwarfEye", "$item_greydwarfeye", 50, 0.2f),
            ("LeatherScraps", "$item_leatherscraps", 50, 0.5f), ("DeerHide", "$item_deerhide", 50, 1f),
            ("HardAntler", "$item_hardantler", 50, 1f), ("GoblinTotem", "$item_goblintotem", 50, 0.1f),
            ("CarrotSeeds", "$item_carrotseeds", 100, 0.1f) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.Material, stack, weight, itemMaterial);
        // The stand-in's item types have no consumable, utility or tool: those items stay of type None.
        AddItem("Carrot", "$item_carrot", ItemDrop.ItemData.ItemType.None, 50, 0.3f, itemMaterial, s => { s.m_food = 10f; s.m_foodStamina = 32f; });
        // The altar's offering: a deer trophy, cooked deer meat and raspberries (mushrooms for a resident's).
        AddItem("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, itemMaterial);
        foreach (var (name, token, health, stamina) in new[] { ("CookedDeerMeat", "$item_deer_meat_cooked", 35f, 12f),
            ("Raspberry", "$item_raspberries", 7f, 20f), ("Mushroom", "$item_mushroomcommon", 15f, 15f) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.None, 50, 0.1f, itemMaterial, s => { s.m_food = health; s.m_foodStamina = stamina; });
        AddItem("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.None, 1, 1f, itemMaterial);
        AddItem("ArmorRagsChest", "$item_chest_rags", ItemDrop.ItemData.ItemType.Chest, 1, 5f, itemMaterial, s => { s.m_armor = 1f; s.m_useDurability = true; s.m_maxDurability = 200f; });
        AddItem("ArmorRagsLegs", "$item_legs_rags", ItemDrop.ItemData.ItemType.Legs, 1, 5f, itemMaterial, s => { s.m_armor = 1f; s.m_useDurability = true; s.m_maxDurability = 200f; });
        AddItem("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Clubs; s.m_damages.m_blunt = 12f; s.m_useDurability = true; });
        AddItem("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Swords; s.m_useDurability = true; });
        AddItem("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Axes; s.m_damages.m_chop = 15f; s.m_damages.m_blunt = 5f; s.m_useDurability = true; });
        AddItem("PickaxeAntler", "$item_pickaxe_antler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Pickaxes; s.m_damages.m_pickaxe = 20f; s.m_toolTier = 1; s.m_useDurability = true; });
        GameObject hammer = AddItem("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.None, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.None; s.m_useDurability = true; });

        // Buildings: each is a networked piece with its costs, wear and a model of the given material.
        GameObject workbench = AddPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, wood, ("Wood", 10));
        CraftingStation station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench"; station.m_roofCheckPoint = Child(workbench, "roof_check").transform;
        GameObject beam = AddPiece("wood_beam", "$piece_woodbeam", Piece.PieceCategory.BuildingWorkbench, wood, ("Wood", 2));
        GameObject woodStack = AddPiece("wood_stack", "$piece_woodstack", Piece.PieceCategory.Misc, wood, ("Wood", 10));
        GameObject sign = AddPiece("sign", "$piece_sign", Piece.PieceCategory.Furniture, wood, ("FineWood", 1));
        Child(sign, "Text").AddComponent<TextMeshPro>();
        GameObject chest = AddPiece("piece_chest_wood", "$piece_chestwooden", Piece.PieceCategory.Furniture, wood, ("Wood", 10));
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwooden"; container.m_width = 5; container.m_height = 2; container.m_bkg = Icon("chest_bkg");
        container.m_checkGuardStone = true;
        GameObject ward = AddPiece("guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, stone, ("FineWood", 5), ("GreydwarfEye", 5));
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_radius = 32f; area.m_areaMarker = Child(ward, "AreaMarker").transform; area.m_enabledEffect = Child(ward, "WayEffect");
        GameObject firePit = AddPiece("fire_pit", "$piece_firepit", Piece.PieceCategory.Misc, stone, ("Stone", 5), ("Wood", 2));
        Fireplace fire = firePit.AddComponent<Fireplace>();
        fire.m_name = "$piece_firepit"; fire.m_fuelItem = s_itemsByName["Wood"].GetComponent<ItemDrop>(); fire.m_secPerFuel = 5000f;
        GameObject flames = Child(firePit, "fire");
        flames.AddComponent<ParticleSystem>();
        flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "flame" };
        PieceTable hammerPieces = Child(holder, "_HammerPieceTable").AddComponent<PieceTable>();
        hammerPieces.m_pieces.AddRange(new[] { workbench, beam, woodStack, sign, chest, ward, firePit });
        foreach (var (category, label) in new[] { (Piece.PieceCategory.Misc, "$hud_misc"), (Piece.PieceCategory.Crafting, "$hud_crafting"),
            (Piece.PieceCategory.BuildingWorkbench, "$hud_building"), (Piece.PieceCategory.BuildingStonecutter, "$hud_building2"), (Piece.PieceCategory.Furniture, "$hud_furniture") })
        { hammerPieces.m_categories.Add(category); hammerPieces.m_categoryLabels.Add(label); }
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerPieces;

        // A boulder of the meadows: hit with a pickaxe, it breaks into stone.
        GameObject rock = Prefab("rock4");
        rock.AddComponent<ZNetView>().m_persistent = true;
        Model(rock, stone, new Vector3(4f, 3f, 4f));
        MineRock mineRock = rock.AddComponent<MineRock>();
        mineRock.m_health = 50f; mineRock.m_areaRoot = rock.transform.Find("model").gameObject;
        mineRock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = s_itemsByName["Stone"], m_stackMin = 6, m_stackMax = 10, m_weight = 1f });
        ZNetScene.AddPrefab(rock);

        AddRecipe("Hammer", null, ("Wood", 3), ("Stone", 2));
        AddRecipe("Club", null, ("Wood", 6));
        AddRecipe("AxeStone", null, ("Wood", 5), ("Stone", 4));
        AddRecipe("PickaxeAntler", station, ("Wood", 10), ("HardAntler", 1));
        AddRecipe("ArmorRagsChest", station, ("LeatherScraps", 5));
        AddRecipe("ArmorRagsLegs", station, ("LeatherScraps", 5));

        GameObject player = PlayerPrefab(itemMaterial);
        // The networked object that keeps a zone's terrain edits.
        GameObject terrain = Prefab("_TerrainCompiler");
        terrain.AddComponent<ZNetView>().m_persistent = true;
        terrain.AddComponent<TerrainComp>();
        ZNetScene.AddPrefab(terrain);

        return StartScene(MainScene(player, terrain));
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        return go;
    }
    static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
    static GameObject Child(Transform parent, string name) => Child(parent.gameObject, name);

    // A model child with a mesh of the given size and material, and a box collider around it on the object.
    static void Model(GameObject go, Material material, Vector3 size)
    {
        GameObject model = Child(go, "model");
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        BoxCollider collider = model.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y / 2f, 0f); collider.size = size;
    }

    static Sprite Icon(string name)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    static GameObject AddItem(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float weight, Material material,
        System.Action<ItemDrop.ItemData.SharedData> more = null)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        Model(go, material, new Vector3(0.4f, 0.2f, 0.4f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token; shared.m_description = token + "_description"; shared.m_itemType = type;
        shared.m_maxStackSize = maxStack; shared.m_weight = weight; shared.m_icons = new[] { Icon(name) };
        more?.Invoke(shared);
        drop.m_itemData.m_durability = shared.m_maxDurability;
        drop.m_itemData.m_dropPrefab = go;
        s_items.Add(go); s_itemsByName[name] = go;
        ZNetScene.AddPrefab(go);
        return go;
    }

    static Piece.Requirement[] Costs((string item, int amount)[] costs)
    {
        var requirements = new Piece.Requirement[costs.Length];
        for (int i = 0; i < costs.Length; i++)
            requirements[i] = new Piece.Requirement { m_resItem = s_itemsByName[costs[i].item].GetComponent<ItemDrop>(), m_amount = costs[i].amount };
        return requirements;
    }

    static GameObject AddPiece(string name, string token, Piece.PieceCategory category, Material material, params (string item, int amount)[] costs)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        Model(go, material, Vector3.one);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token; piece.m_description = token + "_description"; piece.m_category = category;
        piece.m_icon = Icon(name); piece.m_resources = Costs(costs);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = go.transform.Find("model").gameObject;
        ZNetScene.AddPrefab(go);
        return go;
    }

    static void AddRecipe(string item, CraftingStation station, params (string item, int amount)[] costs)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = s_itemsByName[item].GetComponent<ItemDrop>();
        recipe.m_craftingStation = station; recipe.m_repairStation = station;
        recipe.m_resources = Costs(costs);
        s_recipes.Add(recipe);
    }

    // A humanoid body: a visual with an animator over a skeleton (bones named as the engine's human bones),
    // a skinned mesh and its equipment.
    static VisEquipment Body(GameObject go, Material material)
    {
        GameObject visual = Child(go, "Visual");
        visual.AddComponent<Animator>();
        var bones = new Dictionary<string, Transform> { [""] = visual.transform };
        foreach (var (bone, parent) in new[] { ("Hips", ""), ("Spine", "Hips"), ("Chest", "Spine"), ("Neck", "Chest"), ("Head", "Neck"),
            ("LeftShoulder", "Chest"), ("LeftUpperArm", "LeftShoulder"), ("LeftLowerArm", "LeftUpperArm"), ("LeftHand", "LeftLowerArm"),
            ("RightShoulder", "Chest"), ("RightUpperArm", "RightShoulder"), ("RightLowerArm", "RightUpperArm"), ("RightHand", "RightLowerArm"),
            ("LeftUpperLeg", "Hips"), ("LeftLowerLeg", "LeftUpperLeg"), ("LeftFoot", "LeftLowerLeg"),
            ("RightUpperLeg", "Hips"), ("RightLowerLeg", "RightUpperLeg"), ("RightFoot", "RightLowerLeg") })
            bones[bone] = Child(bones[parent], bone).transform;
        SkinnedMeshRenderer skin = Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        skin.sharedMaterial = new Material(material) { name = "player" };
        VisEquipment equipment = go.AddComponent<VisEquipment>();
        equipment.m_isPlayer = true; equipment.m_bodyModel = skin;
        return equipment;
    }

    // The player: a networked humanoid on the player layer with skills and controls; dead, it leaves a ragdoll and a
    // tombstone.
    static GameObject PlayerPrefab(Material material)
    {
        GameObject ragdoll = Prefab("Player_ragdoll");
        ragdoll.AddComponent<ZNetView>();
        ragdoll.AddComponent<Ragdoll>();
        Body(ragdoll, material);
        ragdoll.transform.Find("Visual/Hips").gameObject.AddComponent<Rigidbody>();
        ZNetScene.AddPrefab(ragdoll);
        GameObject tombstone = Prefab("Player_tombstone");
        tombstone.AddComponent<ZNetView>().m_persistent = true;
        Model(tombstone, material, new Vector3(0.6f, 1f, 0.3f));
        Container grave = tombstone.AddComponent<Container>();
        grave.m_name = "$piece_tombstone"; grave.m_width = 8; grave.m_height = 4; grave.m_autoDestroyEmpty = true;
        tombstone.AddComponent<TombStone>();
        ZNetScene.AddPrefab(tombstone);

        GameObject go = Prefab("Player");
        go.layer = LayerMask.NameToLayer("player");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f); body.height = 1.8f; body.radius = 0.4f;
        VisEquipment equipment = Body(go, material);
        Player player = go.AddComponent<Player>();
        player.m_name = "Human"; player.m_faction = Character.Faction.Players; player.m_health = 25f;
        player.m_eye = Child(go, "EyePos").transform;
        player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        player.m_tombstone = tombstone;
        player.m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } } };
        equipment.m_playerComponent = player;
        go.AddComponent<PlayerController>();
        go.AddComponent<Skills>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Talker>();
        // The Valkyrie that carries a new character down: an animated bird, and under it the attach point where
        // the rider hangs.
        GameObject valkyrie = Prefab("Valkyrie");
        GameObject bird = Child(valkyrie, "Visual", typeof(Animator));
        bird.transform.localPosition = new Vector3(0f, 2f, 0f);
        Child(bird, "body").AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
        valkyrie.AddComponent<Valkyrie>().m_attachPoint = Child(valkyrie, "attach").transform;
        player.m_valkyrie = new SoftReferenceableAssets.SoftReference<GameObject>(valkyrie);
        ZNetScene.AddPrefab(go);
        return go;
    }

    // The main scene, as the start menu loads it: the world's session, network, databases and navigation, the
    // interface and the camera. Inactive: FejdStartup.LoadMainScene makes it live.
    static GameObject MainScene(GameObject player, GameObject terrain)
    {
        var main = new GameObject("main");
        main.SetActive(false);
        GameObject world = Child(main, "_GameMain");
        world.AddComponent<ZNet>();
        ObjectDB db = world.AddComponent<ObjectDB>();
        db.m_items.AddRange(s_items); db.m_recipes.AddRange(s_recipes);
        world.AddComponent<Game>().m_playerPrefab = player;
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>().m_terrainCompilerPrefab = terrain;
        world.AddComponent<EnvMan>();
        world.AddComponent<ClutterSystem>();
        world.AddComponent<Pathfinding>();
        GameObject gui = Child(main, "GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        gui.AddComponent<CanvasScaler>();
        gui.AddComponent<GuiScaler>();
        Child(gui, "Hud", typeof(RectTransform)).AddComponent<Hud>();
        Child(gui, "Inventory_screen", typeof(RectTransform)).AddComponent<InventoryGui>();
        Child(gui, "MessageHud", typeof(RectTransform)).AddComponent<MessageHud>();
        Child(gui, "Menu", typeof(RectTransform)).AddComponent<Menu>();
        Child(gui, "Console", typeof(RectTransform)).AddComponent<Console>();
        Child(main, "EventSystem").AddComponent<EventSystem>();
        GameObject camera = Child(main, "Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        return main;
    }

    // The start scene: the start menu with its logo, version label and FejdStartup, which holds the main scene.
    static GameObject StartScene(GameObject mainScene)
    {
        var root = new GameObject("StartGui", typeof(RectTransform));
        root.SetActive(false);
        root.AddComponent<Canvas>();
        GameObject menu = Child(root, "Menu", typeof(RectTransform));
        Image logo = Child(menu, "Logo", typeof(RectTransform)).AddComponent<Image>();
        logo.sprite = Icon("game_logo");
        logo.rectTransform.sizeDelta = new Vector2(800f, 300f);
        TextMeshProUGUI version = Child(menu, "Version", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        version.font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" };
        version.text = "Version 0.0.0 (stand-in)";
        Child(root, "EventSystem").AddComponent<EventSystem>();
        FejdStartup startup = root.AddComponent<FejdStartup>();
        startup.m_mainMenu = menu; startup.m_versionLabel = version; startup.m_mainScene = mainScene;
        return root;
    }
}

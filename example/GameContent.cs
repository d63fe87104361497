// The game's content that a start-up and a basic play session need, given to the stand-in as the game has
// it in its own scenes and assets: item and piece prefabs (ObjectDB and ZNetScene), recipes, the player, the
// terrain compiler, the start menu and the main scene. Plain data only: names as the game spells them, stack
// sizes, weights, costs. The prefabs stay under an inactive holder, so they never wake.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds in code every prefab, recipe and scene object that a start-up and a basic play session
/// look up, then hands back the start menu's root for the host to show. Register is the one entry
/// point: it resets the shared lists, creates the inactive holder, and calls the builders in a
/// fixed order. The order matters because each builder finds items by name in s_itemsByName and
/// pieces by name under s_holder, and looking up a name before it is added throws. Every prefab is
/// parented under the holder, and most are also registered with ZNetScene. Items, recipes, terrain
/// ops and vegetation collect in static lists that MainScene copies into ObjectDB and ZoneSystem as
/// the last step, and both scenes come back inactive so none of their components run until they are
/// switched on.
/// </summary>
public static class GameContent
{
    /// <summary>
    /// Root of every prefab made here; Prefab and Child parent under it, so Register must set it
    /// before any builder runs.
    /// </summary>
    static Transform s_holder;
    /// <summary>
    /// Every item in creation order; MainScene copies this list into ObjectDB.m_items.
    /// </summary>
    static readonly List<GameObject> s_items = new();
    /// <summary>
    /// Recipes made by AddRecipe; MainScene copies them into ObjectDB.m_recipes.
    /// </summary>
    static readonly List<Recipe> s_recipes = new();
    /// <summary>
    /// Item prefabs by name, read by Costs, Drop, AddRecipe, Creature and the pickables; a name
    /// registered twice keeps only the later prefab here, while s_items holds both.
    /// </summary>
    static readonly Dictionary<string, GameObject> s_itemsByName = new();

    // Registers the content and returns the start scene's root (FejdStartup and the main menu), inactive:
    // the host shows it once the loader has run.
    public static GameObject Register()
    {
        // Emptied first so that a second Register starts from nothing instead of appending to the
        // last run's lists; WorldObjects clears s_vegetation in the same way.
        s_items.Clear(); s_recipes.Clear(); s_itemsByName.Clear();
        var holder = new GameObject("_GamePrefabs");
        // Deactivated before any child exists, so no component added to a prefab below gets Awake
        // or Start while it sits under the holder.
        holder.SetActive(false);
        // Kept across scene loads so that the prefabs outlive the switch from the start scene to
        // the main scene.
        Object.DontDestroyOnLoad(holder);
        s_holder = holder.transform;
        // Two piece materials and one item material are shared by every model built below; wood
        // and stone use the same shader and differ only by name.
        Material wood = new(Shader.Find("Custom/Piece")) { name = "wood" }, stone = new(Shader.Find("Custom/Piece")) { name = "stone" };
        Material itemMaterial = new(Shader.Find("Custom/Item")) { name = "item" };

        // Plain materials: each tuple gives the name, its localisation token, the stack size and
        // the weight, and all of them share one model size and material.
        foreach (var (name, token, stack, weight) in new[] {
            ("Wood", "$item_wood", 50, 2f), ("Stone", "$item_stone", 50, 2f), ("Flint", "$item_flint", 50, 1f),
            ("RoundLog", "$item_roundlog", 50, 2f), ("Iron", "$item_iron", 30, 10f), ("FineWood", "$item_finewood", 50, 2f), ("Resin", "$item_resin", 50, 0.3f),
            ("Coins", "$item_coins", 999, 0.01f), ("GreydwarfEye", "$item_greydwarfeye", 50, 0.2f),
            ("LeatherScraps", "$item_leatherscraps", 50, 0.5f), ("DeerHide", "$item_deerhide", 50, 1f),
            ("HardAntler", "$item_hardantler", 50, 1f), ("GoblinTotem", "$item_goblintotem", 50, 0.1f),
            ("CarrotSeeds", "$item_carrotseeds", 100, 0.1f) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.Material, stack, weight, itemMaterial);
        // The stand-in's item types have no consumable, utility or tool: those items stay of type None.
        AddItem("Carrot", "$item_carrot", ItemDrop.ItemData.ItemType.None, 50, 0.3f, itemMaterial, s => { s.m_food = 10f; s.m_foodStamina = 32f; });
        // The altar's offering: a deer trophy, cooked deer meat and raspberries (mushrooms for a resident's).
        AddItem("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, itemMaterial);
        // Each food takes health and stamina from its tuple; every lambda captures that
        // iteration's own variables, so Raspberry gets 7 and 20 rather than the last row's values.
        foreach (var (name, token, health, stamina) in new[] { ("CookedDeerMeat", "$item_deer_meat_cooked", 35f, 12f),
            ("Raspberry", "$item_raspberries", 7f, 20f), ("Mushroom", "$item_mushroomcommon", 15f, 15f) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.None, 50, 0.1f, itemMaterial, s => { s.m_food = health; s.m_foodStamina = stamina; });
        // The equip effect is a fresh StatusEffect with its default fields, made once for the
        // prefab's shared data.
        AddItem("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.None, 1, 1f, itemMaterial,
            s => s.m_equipStatusEffect = ScriptableObject.CreateInstance<StatusEffect>());
        // Armour starts at full wear, because AddItem copies the m_maxDurability set here (200)
        // into the item's durability after this lambda runs.
        AddItem("ArmorRagsChest", "$item_chest_rags", ItemDrop.ItemData.ItemType.Chest, 1, 5f, itemMaterial, s => { s.m_armor = 1f; s.m_useDurability = true; s.m_maxDurability = 200f; });
        AddItem("ArmorRagsLegs", "$item_legs_rags", ItemDrop.ItemData.ItemType.Legs, 1, 5f, itemMaterial, s => { s.m_armor = 1f; s.m_useDurability = true; s.m_maxDurability = 200f; });
        AddItem("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Clubs; s.m_damages.m_blunt = 12f; s.m_useDurability = true; });
        AddItem("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Swords; s.m_useDurability = true; });
        AddItem("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Axes; s.m_damages.m_chop = 15f; s.m_damages.m_blunt = 5f; s.m_useDurability = true; });
        // Among these first tools, only the antler pickaxe sets a tool tier, 1.
        AddItem("PickaxeAntler", "$item_pickaxe_antler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.Pickaxes; s.m_damages.m_pickaxe = 20f; s.m_toolTier = 1; s.m_useDurability = true; });
        // Kept so that its shared data can be given the hammer's piece table once the pieces
        // exist.
        GameObject hammer = AddItem("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.None, 1, 2f, itemMaterial, s => { s.m_skillType = Skills.SkillType.None; s.m_useDurability = true; });

        // Buildings: each is a networked piece with its costs, wear and a model of the given material.
        GameObject workbench = AddPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, wood, ("Wood", 10));
        // AddPiece looks up each cost by item name, so all the items above must exist before the
        // first piece is built.
        CraftingStation station = workbench.AddComponent<CraftingStation>();
        // The roof check point is a child of the bench, so it moves with each placed copy.
        station.m_name = "$piece_workbench"; station.m_roofCheckPoint = Child(workbench, "roof_check").transform;
        station.m_roofCheckPoint.localPosition = new Vector3(0f, 1.5f, 0f); // above the bench, where its roof is checked
        GameObject beam = AddPiece("wood_beam", "$piece_woodbeam", Piece.PieceCategory.BuildingWorkbench, wood, ("Wood", 2));
        GameObject woodStack = AddPiece("wood_stack", "$piece_woodstack", Piece.PieceCategory.Misc, wood, ("Wood", 10));
        GameObject sign = AddPiece("sign", "$piece_sign", Piece.PieceCategory.Furniture, wood, ("FineWood", 1));
        // The sign's text lives on its own child named Text.
        Child(sign, "Text").AddComponent<TextMeshPro>();
        GameObject chest = AddPiece("piece_chest_wood", "$piece_chestwooden", Piece.PieceCategory.Furniture, wood, ("Wood", 10));
        Container container = chest.AddComponent<Container>();
        // A 5 by 2 chest, giving 10 slots, whose background is a blank 64 by 64 icon.
        container.m_name = "$piece_chestwooden"; container.m_width = 5; container.m_height = 2; container.m_bkg = Icon("chest_bkg");
        container.m_checkGuardStone = true;
        GameObject ward = AddPiece("guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, stone, ("FineWood", 5), ("GreydwarfEye", 5));
        PrivateArea area = ward.AddComponent<PrivateArea>();
        // The marker and the effect object are children of the ward, so every placed ward carries
        // its own.
        area.m_radius = 32f; area.m_areaMarker = Child(ward, "AreaMarker").transform; area.m_enabledEffect = Child(ward, "WayEffect");
        GameObject firePit = AddPiece("fire_pit", "$piece_firepit", Piece.PieceCategory.Misc, stone, ("Stone", 5), ("Wood", 2));
        Fireplace fire = firePit.AddComponent<Fireplace>();
        // Wood is looked up by name here, so the items must exist before the fire pit is built.
        fire.m_name = "$piece_firepit"; fire.m_fuelItem = s_itemsByName["Wood"].GetComponent<ItemDrop>(); fire.m_secPerFuel = 5000f;
        GameObject flames = Child(firePit, "fire");
        // Adding a ParticleSystem also adds its ParticleSystemRenderer, which the next line reads
        // and gives a material.
        flames.AddComponent<ParticleSystem>();
        flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "flame" };
        // The table lives under the holder too, so it stays inactive and survives the scene change
        // along with the prefabs.
        PieceTable hammerPieces = Child(holder, "_HammerPieceTable").AddComponent<PieceTable>();
        hammerPieces.m_pieces.AddRange(new[] { workbench, beam, woodStack, sign, chest, ward, firePit });
        // Categories and labels are two parallel lists: the label at each index names the category
        // at the same index, so they are always added in pairs.
        foreach (var (category, label) in new[] { (Piece.PieceCategory.Misc, "$hud_misc"), (Piece.PieceCategory.Crafting, "$hud_crafting"),
            (Piece.PieceCategory.BuildingWorkbench, "$hud_building"), (Piece.PieceCategory.BuildingStonecutter, "$hud_building2"), (Piece.PieceCategory.Furniture, "$hud_furniture") })
        { hammerPieces.m_categories.Add(category); hammerPieces.m_categoryLabels.Add(label); }
        // The hammer reaches its buildable pieces through this table in its shared item data;
        // HousePieces and Stations later append to the same table.
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerPieces;
        // Runs after the pieces above because it finds the workbench, fire pit, ward and beam by
        // name under the holder.
        HousePieces(hammerPieces, wood, stone);

        // With a null station, the hammer, club and stone axe recipes name neither a crafting nor
        // a repair station, unlike the workbench recipes below.
        AddRecipe("Hammer", null, ("Wood", 3), ("Stone", 2));
        AddRecipe("Club", null, ("Wood", 6));
        AddRecipe("AxeStone", null, ("Wood", 5), ("Stone", 4));
        AddRecipe("PickaxeAntler", station, ("Wood", 10), ("HardAntler", 1));
        AddRecipe("ArmorRagsChest", station, ("LeatherScraps", 5));
        AddRecipe("ArmorRagsLegs", station, ("LeatherScraps", 5));
        // The order of these calls matters. MoreItems adds the meat, coal and dough that Stations
        // converts, Farming needs Carrot and CarrotSeeds from above, and WorldObjects needs the
        // food, trophy and wood items for its drops.
        MoreItems(itemMaterial, station);
        Farming(itemMaterial);
        Stations(hammerPieces, wood, stone);
        WorldObjects(wood, stone, itemMaterial);

        // Built after the items; MainScene needs it to set Game's player prefab.
        GameObject player = PlayerPrefab(itemMaterial);
        // The networked object that keeps a zone's terrain edits.
        GameObject terrain = Prefab("_TerrainCompiler");
        terrain.AddComponent<ZNetView>().m_persistent = true;
        terrain.AddComponent<TerrainComp>();
        // Registered with ZNetScene like the other networked prefabs, and handed to ZoneSystem in
        // MainScene.
        ZNetScene.AddPrefab(terrain);

        // The main scene is built last, once every list it copies is full, and is then handed to
        // the start scene, whose FejdStartup holds it.
        return StartScene(MainScene(player, terrain));
    }

    // Tools, weapons, armour, food and materials that residents use, ask for, hunt, cook and mine, the
    // appearance's hair models, and the workbench recipes that residents craft from.
    static void MoreItems(Material material, CraftingStation workbench)
    {
        // Raw materials and ores: the two ores stack to 30 and weigh 10, dough stacks to 10, and
        // the rest stack to 50.
        foreach (var (name, token, stack, weight) in new[] {
            ("RawMeat", "$item_meat_raw", 50, 1f), ("DeerMeat", "$item_deer_meat", 50, 1f), ("Coal", "$item_coal", 50, 2f),
            ("CopperOre", "$item_copperore", 30, 10f), ("TinOre", "$item_tinore", 30, 10f), ("BreadDough", "$item_breaddough", 10, 1f),
            ("Guck", "$item_guck", 50, 1f) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.Material, stack, weight, material);
        // Each tuple is health, then stamina; for example, Bread gives 23 health and 70 stamina.
        foreach (var (name, token, health, stamina) in new[] { ("CookedMeat", "$item_meat_cooked", 30f, 10f),
            ("Honey", "$item_honey", 8f, 35f), ("Blueberries", "$item_blueberries", 8f, 25f), ("LoxPie", "$item_loxpie", 80f, 26f),
            ("Bread", "$item_bread", 23f, 70f) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.None, 50, 0.2f, material, s => { s.m_food = health; s.m_foodStamina = stamina; });
        // Three axes that differ only in chop damage and tier (flint 25 and 1, bronze 35 and 2,
        // iron 45 and 3), each with a maximum durability of 150.
        foreach (var (name, token, chop, tier) in new[] { ("AxeFlint", "$item_axe_flint", 25f, 1), ("AxeBronze", "$item_axe_bronze", 35f, 2),
            ("AxeIron", "$item_axe_iron", 45f, 3) })
            AddItem(name, token, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, material,
                s => { s.m_skillType = Skills.SkillType.Axes; s.m_damages.m_chop = chop; s.m_toolTier = tier; s.m_useDurability = true; s.m_maxDurability = 150f; });
        // The iron pickaxe deals 42 pickaxe damage at tier 3, against the antler pickaxe's 20 at
        // tier 1.
        AddItem("PickaxeIron", "$item_pickaxe_iron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2.5f, material,
            s => { s.m_skillType = Skills.SkillType.Pickaxes; s.m_damages.m_pickaxe = 42f; s.m_toolTier = 3; s.m_useDurability = true; s.m_maxDurability = 200f; });
        // A shield's armour is its block power in the stand-in's blocking.
        AddItem("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 1, 4f, material,
            s => { s.m_skillType = Skills.SkillType.Blocking; s.m_armor = 10f; s.m_useDurability = true; s.m_maxDurability = 150f; });
        // The bow's ammo type is the same string the arrows carry, which is what pairs the two.
        AddItem("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, 1f, material, s => { s.m_skillType = Skills.SkillType.Bows; s.m_ammoType = "$ammo_arrows";
            // The attack object draws for at least 0.8 and fires at a projectile speed of 60.
            s.m_damages.m_damage = 22f; s.m_useDurability = true; s.m_attack = new Attack { m_bowDraw = true, m_drawDurationMin = .8f, m_projectileVel = 60f }; });
        AddItem("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f, material,
            s => { s.m_ammoType = "$ammo_arrows"; s.m_damages.m_damage = 22f; });
        // Maximum durability is armour times 100: leather's 2 gives 200, iron's 20 gives 2000, and
        // the cape's 1 gives 100.
        foreach (var (name, token, type, armor) in new[] { ("ArmorLeatherChest", "$item_chest_leather", ItemDrop.ItemData.ItemType.Chest, 2f),
            ("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 2f), ("ArmorIronChest", "$item_chest_iron", ItemDrop.ItemData.ItemType.Chest, 20f),
            ("ArmorIronLegs", "$item_legs_iron", ItemDrop.ItemData.ItemType.Legs, 20f), ("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 1f) })
            AddItem(name, token, type, 1, 5f, material, s => { s.m_armor = armor; s.m_useDurability = true; s.m_maxDurability = armor * 100f; });
        // Tools and the torch are of type None here, as the consumables above (see Register).
        AddItem("Torch", "$item_torch", ItemDrop.ItemData.ItemType.None, 1, 1f, material, s => { s.m_useDurability = true; s.m_maxDurability = 20f; });
        AddItem("Hoe", "$item_hoe", ItemDrop.ItemData.ItemType.None, 1, 5f, material, s => { s.m_skillType = Skills.SkillType.None; s.m_useDurability = true; });
        // Hair and beard styles are items of the Customization type with zero weight and one per
        // stack.
        foreach (var (name, token) in new[] { ("Hair1", "$customization_hair1"), ("Hair2", "$customization_hair2"), ("BeardNone", "$customization_beardnone") })
            AddItem(name, token, ItemDrop.ItemData.ItemType.Customization, 1, 0f, material);
        // Both recipes use the workbench passed in from Register for crafting and for repair.
        AddRecipe("Hoe", workbench, ("Wood", 5), ("Stone", 2));
        AddRecipe("AxeFlint", workbench, ("Wood", 4), ("Flint", 6));

        // The hoe's path: paints the ground as dirt.
        Prefab("path").AddComponent<TerrainOp>().m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
    }

    // The cultivator: it tills soil and plants each crop, its seeds grow into food and the crop itself into three seeds.
    static void Farming(Material material)
    {
        // The crops and seeds are added before the loops below, which look each of them up by
        // name.
        AddItem("Turnip", "$item_turnip", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, material);
        AddItem("Onion", "$item_onion", ItemDrop.ItemData.ItemType.None, 50, 0.3f, material, s => { s.m_food = 13f; s.m_foodStamina = 40f; });
        foreach (var (name, token) in new[] { ("TurnipSeeds", "$item_turnipseeds"), ("OnionSeeds", "$item_onionseeds") })
            AddItem(name, token, ItemDrop.ItemData.ItemType.Material, 100, 0.1f, material);
        // The cultivator's prefab is kept so that its build table can be attached at the end.
        GameObject cultivator = AddItem("Cultivator", "$item_cultivator", ItemDrop.ItemData.ItemType.None, 1, 5f, material,
            s => { s.m_skillType = Skills.SkillType.None; s.m_useDurability = true; s.m_maxDurability = 200f; });
        // A table separate from the hammer's, also kept under the holder.
        PieceTable table = Child(s_holder, "_CultivatorPieceTable").AddComponent<PieceTable>();
        // The tilling entry is a Piece with a TerrainOp and no model or cost; MainScene finds its
        // TerrainOp among the holder's children.
        GameObject cultivate = Prefab("cultivate");
        Piece till = cultivate.AddComponent<Piece>();
        till.m_name = "$piece_cultivate"; till.m_icon = Icon("cultivate");
        cultivate.AddComponent<TerrainOp>().m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
        table.m_pieces.Add(cultivate);
        // Each crop gives two plants: seeds grow into a pickable that yields one crop, and the
        // crop grows into one that yields three seeds. For Carrot, Plant_Carrot costs 1
        // CarrotSeeds and grows Pickable_Carrot (1 Carrot), while Plant_CarrotSeeds costs 1 Carrot
        // and grows Pickable_CarrotSeeds (3 CarrotSeeds), making six plants in all.
        foreach (string crop in new[] { "Carrot", "Turnip", "Onion" })
            foreach (var (input, yield, amount) in new[] { (crop + "Seeds", crop, 1), (crop, crop + "Seeds", 3) })
            {
                // The grown, pickable stage, modelled larger than the seedling.
                GameObject picked = Prefab("Pickable_" + yield);
                picked.AddComponent<ZNetView>().m_persistent = true;
                Model(picked, material, new Vector3(0.3f, 0.4f, 0.3f));
                Pickable pickable = picked.AddComponent<Pickable>();
                pickable.m_itemPrefab = s_itemsByName[yield]; pickable.m_amount = amount;
                ZNetScene.AddPrefab(picked);
                GameObject seedling = Prefab("Plant_" + yield);
                // Seedlings go on the piece_nonsolid layer, whereas AddPiece puts the hammer's
                // pieces on piece.
                seedling.layer = LayerMask.NameToLayer("piece_nonsolid");
                seedling.AddComponent<ZNetView>().m_persistent = true;
                Model(seedling, material, new Vector3(0.2f, 0.2f, 0.2f));
                Piece piece = seedling.AddComponent<Piece>();
                // The name and icon follow the yield, e.g. $piece_plant_carrotseeds and an icon
                // named Plant_CarrotSeeds; the single cost is one unit of the input.
                piece.m_name = "$piece_plant_" + yield.ToLowerInvariant(); piece.m_icon = Icon(seedling.name); piece.m_resources = Costs(new[] { (input, 1) });
                Plant plant = seedling.AddComponent<Plant>();
                // The pickable made above is the plant's only grown prefab, and every plant shares
                // a grow time of 4000.
                plant.m_growTime = 4000f; plant.m_growRadius = 0.5f; plant.m_grownPrefabs = new[] { picked };
                // The biome flags are OR-ed together into one mask of three biomes.
                plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
                ZNetScene.AddPrefab(seedling);
                table.m_pieces.Add(seedling);
            }
        // Attached last, once the tilling entry and all six plants are in the table.
        cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
    }

    // Production stations: the cooking station over a fire, the oven with its own fuel, the fermenter and the beehive.
    static void Stations(PieceTable hammerPieces, Material wood, Material stone)
    {
        // Local lookup that throws for any name not yet added, so every item named in this method
        // comes from Register or MoreItems.
        ItemDrop Item(string name) => s_itemsByName[name].GetComponent<ItemDrop>();
        // Makes count children named slot0 up to slot(count-1) and returns them in that order; a
        // count of 2 gives slot0 and slot1.
        Transform[] Slots(GameObject go, int count)
        {
            var slots = new Transform[count];
            for (int i = 0; i < count; i++) slots[i] = Child(go, "slot" + i).transform;
            return slots;
        }
        GameObject spit = AddPiece("piece_cookingstation", "$piece_cookingstation", Piece.PieceCategory.Crafting, wood, ("Wood", 2));
        CookingStation cooking = spit.AddComponent<CookingStation>();
        // The fire check point is a child of the spit, so each placed copy checks at its own
        // position.
        cooking.m_name = "$piece_cookingstation"; cooking.m_slots = Slots(spit, 2); cooking.m_fireCheckPoints = new[] { Child(spit, "FireCheck").transform };
        // Coal is the over-cooked item for both the spit and the oven.
        cooking.m_overCookedItem = Item("Coal"); cooking.m_addFoodSwitch = Child(spit, "AddFood").AddComponent<Switch>();
        // Both meats take the same cook time, 25.
        foreach (var (raw, cooked) in new[] { ("RawMeat", "CookedMeat"), ("DeerMeat", "CookedDeerMeat") })
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(raw), m_to = Item(cooked), m_cookTime = 25f });
        GameObject ovenPiece = AddPiece("piece_oven", "$piece_oven", Piece.PieceCategory.Crafting, stone, ("Stone", 15), ("FineWood", 4));
        CookingStation oven = ovenPiece.AddComponent<CookingStation>();
        // The oven needs no fire beneath it and burns its own fuel instead, Wood, holding at most
        // 10.
        oven.m_name = "$piece_oven"; oven.m_slots = Slots(ovenPiece, 4); oven.m_requireFire = false; oven.m_useFuel = true;
        oven.m_fuelItem = Item("Wood"); oven.m_maxFuel = 10; oven.m_secPerFuel = 5000; oven.m_overCookedItem = Item("Coal");
        oven.m_addFoodSwitch = Child(ovenPiece, "AddFood").AddComponent<Switch>(); oven.m_addFuelSwitch = Child(ovenPiece, "AddFuel").AddComponent<Switch>();
        // Its only conversion turns dough into bread in 50, twice the spit's time for meat.
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("BreadDough"), m_to = Item("Bread"), m_cookTime = 50f });
        GameObject fermenter = AddPiece("fermenter", "$piece_fermenter", Piece.PieceCategory.Crafting, wood, ("FineWood", 30), ("Resin", 10));
        // The fermenter gets its component with default fields only.
        fermenter.AddComponent<Fermenter>();
        GameObject hive = AddPiece("piece_beehive", "$piece_beehive", Piece.PieceCategory.Misc, wood, ("Wood", 10));
        Beehive bees = hive.AddComponent<Beehive>();
        // Holds at most 4 honey and makes one unit every 1200.
        bees.m_honeyItem = Item("Honey"); bees.m_maxHoney = 4; bees.m_secPerUnit = 1200f;
        // Appended to the hammer's table after the house pieces that HousePieces added.
        hammerPieces.m_pieces.AddRange(new[] { spit, ovenPiece, fermenter, hive });
    }

    // A silent sound (the art is missing) as a prefab, or as a child of the given object, and the effect list that plays it.
    static GameObject Sound(string name, GameObject parent = null)
    {
        // A Unity object converts to false when it is null, so a call without a parent makes a
        // top-level prefab under the holder instead of a child.
        GameObject sfx = parent ? Child(parent, name) : Prefab(name);
        // The one clip is 1 sample long, mono, at 44100 Hz, with no data written into it.
        sfx.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("silence", 1, 1, 44100, false) };
        sfx.AddComponent<AudioSource>();
        return sfx;
    }
    /// <summary>
    /// Wraps a single prefab in an EffectList; it is used for the sounds and for the player's
    /// ragdoll.
    /// </summary>
    static EffectList Effect(GameObject sfx) => new() { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx } } };

    // The hammer's house pieces, furniture and stacks. Walls, posts and floors are boxes of their size around their
    // pivot; gables and roofs rise from it; these and the furniture are built near a workbench, which needs a roof
    // but no fire. The fire pit, while lit, warms and burns around it; the ward keeps the raven's guide point;
    // building, breaking and fuelling make their (silent) sounds, and the fire its loop.
    static void HousePieces(PieceTable hammerPieces, Material wood, Material stone)
    {
        // Transform.Find with a plain name searches only the holder's direct children, where
        // Prefab puts every piece; a name not yet built returns null, and reading gameObject from
        // it throws.
        GameObject Existing(string name) => s_holder.Find(name).gameObject;
        // One build effect and one break effect, each backed by a single sound prefab, shared by
        // every piece below.
        EffectList build = Effect(Sound("sound_build_wood")), broken = Effect(Sound("sound_break_wood"));
        CraftingStation workbench = Existing("piece_workbench").GetComponent<CraftingStation>();
        // Crafting at the workbench is set not to need a fire.
        workbench.m_craftRequireFire = false;
        var pieces = new List<GameObject>();
        // Each tuple is the name, the token, the category, the box size, the height of the box's
        // centre above the pivot, and the wood cost.
        foreach (var (name, token, category, size, rise, cost) in new[] {
            ("woodwall", "$piece_woodwall", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 2f, .2f), 0f, 2),
            ("wood_wall_half", "$piece_woodwallhalf", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 1f, .2f), 0f, 1),
            ("wood_wall_roof_a", "$piece_woodwallroof", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 1f, .2f), .5f, 2),
            ("wood_wall_roof_top", "$piece_woodwallrooftop", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, .5f, .2f), .25f, 2),
            ("wood_pole", "$piece_woodpole", Piece.PieceCategory.BuildingWorkbench, new Vector3(.2f, 1f, .2f), 0f, 1),
            ("wood_pole2", "$piece_woodpole2", Piece.PieceCategory.BuildingWorkbench, new Vector3(.2f, 2f, .2f), 0f, 2),
            ("wood_floor", "$piece_woodfloor", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, .2f, 2f), 0f, 2),
            ("wood_floor_1x1", "$piece_woodfloor1x1", Piece.PieceCategory.BuildingWorkbench, new Vector3(1f, .2f, 1f), 0f, 1),
            ("wood_roof", "$piece_woodroof", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 1f, 2f), .5f, 2),
            ("wood_roof_top", "$piece_woodrooftop", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, .5f, 2f), .25f, 2),
            ("wood_roof_45", "$piece_woodroof45", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 2f, 2f), 1f, 2),
            ("wood_door", "$piece_wooddoor", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 2f, .2f), 0f, 4),
            ("bed", "$piece_bed", Piece.PieceCategory.Furniture, new Vector3(1f, .5f, 2f), .25f, 8),
            ("piece_table", "$piece_table", Piece.PieceCategory.Furniture, new Vector3(2f, 1f, 1f), .5f, 4),
            ("piece_chair", "$piece_chair", Piece.PieceCategory.Furniture, new Vector3(.6f, 1f, .6f), .5f, 2) })
        {
            GameObject go = AddPiece(name, token, category, wood, ("Wood", cost));
            GameObject model = go.transform.Find("model").gameObject;
            // Model leaves its child on the default layer; this moves the child onto the piece
            // layer with its parent.
            model.layer = go.layer;
            BoxCollider box = model.GetComponent<BoxCollider>();
            // Model centred the box at half its height, and this recentres it on rise. A woodwall
            // (height 2, rise 0) spans -1 to 1 about the pivot, while wood_roof_45 (height 2, rise
            // 1) spans 0 to 2.
            box.center = new Vector3(0f, rise, 0f); box.size = size;
            // Each Model call made its own Mesh, so changing these bounds affects only this piece
            // and keeps the mesh in line with its collider.
            model.GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(box.center, size);
            // Only the pieces from this loop are given the workbench as their station here; the
            // stacks, the iron chest and the earlier pieces are not.
            go.GetComponent<Piece>().m_craftingStation = workbench;
            pieces.Add(go);
        }
        // The door, bed and chair get their behaviour after the loop, found again by name.
        Existing("wood_door").AddComponent<Door>();
        GameObject bed = Existing("bed");
        Transform spawnPoint = Child(bed, "spawnpoint").transform;
        // The spawn point sits half a unit above the bed's pivot.
        spawnPoint.localPosition = new Vector3(0f, .5f, 0f);
        bed.AddComponent<Bed>().m_spawnPoint = spawnPoint;
        Existing("piece_chair").AddComponent<Chair>();
        // Stacks of ten of one item, using the stone material for stone and flint and the wood
        // material otherwise.
        foreach (var (name, token, item) in new[] { ("wood_fine_stack", "$piece_woodfinestack", "FineWood"),
            ("wood_core_stack", "$piece_woodcorestack", "RoundLog"), ("stone_pile", "$piece_stonepile", "Stone"), ("flint_pile", "$piece_flintpile", "Flint") })
            pieces.Add(AddPiece(name, token, Piece.PieceCategory.Misc, item == "Stone" || item == "Flint" ? stone : wood, (item, 10)));
        GameObject vault = AddPiece("piece_chest_blackmetal", "$piece_chestblackmetal", Piece.PieceCategory.Furniture, stone, ("FineWood", 10), ("Iron", 6));
        Container container = vault.AddComponent<Container>();
        // An 8 by 4 container, 32 slots, against the wooden chest's 10.
        container.m_name = "$piece_chestblackmetal"; container.m_width = 8; container.m_height = 4; container.m_bkg = Icon("chest_bkg");
        container.m_checkGuardStone = true;
        pieces.Add(vault);
        // The hammer's table receives the new pieces here. wood_beam joins the list only
        // afterwards because it is already in the table from Register, so it gets the sounds
        // without being listed twice.
        hammerPieces.m_pieces.AddRange(pieces);
        pieces.Add(Existing("wood_beam"));
        foreach (GameObject piece in pieces)
        { piece.GetComponent<Piece>().m_placeEffect = build; piece.GetComponent<WearNTear>().m_destroyedEffect = broken; }

        Fireplace fire = Existing("fire_pit").GetComponent<Fireplace>();
        fire.m_fuelAddedEffects = Effect(Sound("sound_fire_fuel"));
        // The warmth and burning areas and the fire loop are all grouped under this one object.
        fire.m_enabledObject = Child(fire.gameObject, "_enabled");
        // Warmth reaches out 3 from the fire, burning only 0.5.
        foreach (var (area, type, radius) in new[] { ("FireWarmth", EffectArea.Type.Heat, 3f), ("Burning", EffectArea.Type.Burning, .5f) })
        {
            GameObject go = Child(fire.m_enabledObject, area);
            // Each area is a trigger sphere on the effect_area layer.
            go.layer = LayerMask.NameToLayer("effect_area");
            SphereCollider sphere = go.AddComponent<SphereCollider>();
            sphere.isTrigger = true; sphere.radius = radius;
            go.AddComponent<EffectArea>().m_type = type;
        }
        // Unlike the one-shot effects, the fire's sound is set to loop.
        Sound("fire_loop", fire.m_enabledObject).GetComponent<AudioSource>().loop = true;
        // The guide point is a child of the ward prefab, so every placed ward has one.
        Child(Existing("guard_stone"), "GuidePoint").AddComponent<GuidePoint>();
    }

    // The world's own objects near the spawn and beyond, and what grows where: the Meadows around the world's
    // centre with their trees, bushes, pickables, boulders and deer, the Black Forest beyond 600 m; the start
    // area around the spawn is kept clear. The log and stump names of the beech are placeholders.
    const float StartArea = 40f;
    /// <summary>
    /// Vegetation entries recorded by Grows, which MainScene copies into ZoneSystem; cleared at the
    /// start of each WorldObjects run.
    /// </summary>
    static readonly List<ZoneVegetation> s_vegetation = new();
    static void WorldObjects(Material wood, Material stone, Material itemMaterial)
    {
        // Added here because the boar's drops below name it.
        AddItem("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, itemMaterial);
        s_vegetation.Clear();
        // Picks the biome by distance from the origin: (300, 400) is 500 away and Meadows, (500,
        // 400) is about 640 away and Black Forest, and exactly 600 stays Meadows because the test
        // is strict.
        WorldGenerator.Biomes = (x, z) => new Vector2(x, z).magnitude > 600f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;

        // A beech: chopped down it leaves its stump and falls into a log, which breaks into wood.
        GameObject log = WorldObject("Beech1_log", wood, new Vector3(0.8f, 0.8f, 6f));
        // The log and the stump are built before the tree, which references both.
        TreeLog treeLog = log.AddComponent<TreeLog>();
        // A log with 30 health drops 8 to 10 wood when destroyed.
        treeLog.m_health = 30f; treeLog.m_dropWhenDestroyed.m_drops.Add(Drop("Wood", 8, 10));
        GameObject stump = WorldObject("Beech1_stump", wood, new Vector3(1f, 0.6f, 1f));
        stump.AddComponent<Destructible>().m_health = 20f;
        // The stump's drop of 1 to 2 wood lives on a separate DropOnDestroyed component.
        stump.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(Drop("Wood", 1, 2));
        GameObject beech = WorldObject("Beech1", wood, new Vector3(1f, 8f, 1f));
        TreeBase tree = beech.AddComponent<TreeBase>();
        tree.m_health = 30f; tree.m_logPrefab = log; tree.m_stubPrefab = stump;
        // Beeches are the only entry with a minimum of 1; every other entry uses 0 to 1.
        Grows(beech, Heightmap.Biome.Meadows, 1, 2);
        // Pickables: berries grow back; a mushroom or a branch is gone once picked.
        foreach (var (name, item, respawn, biome) in new[] { ("RaspberryBush", "Raspberry", 300f, Heightmap.Biome.Meadows),
            ("Pickable_Mushroom", "Mushroom", 0f, Heightmap.Biome.BlackForest),
            ("Pickable_Branch", "Wood", 0f, Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest) })
        {
            // Every pickable plant uses the wood material and a 0.6 cube.
            GameObject plant = WorldObject(name, wood, new Vector3(0.6f, 0.6f, 0.6f));
            Pickable pickable = plant.AddComponent<Pickable>();
            // Respawn is given in minutes: raspberries come back after 300, while the mushroom and
            // the branch use 0.
            pickable.m_itemPrefab = s_itemsByName[item]; pickable.m_respawnTimeMinutes = respawn;
            Grows(plant, biome, 0, 1);
        }
        // Boulders: hit with a pickaxe, each section breaks into stone (and ore).
        GameObject rock = WorldObject("rock4", stone, new Vector3(4f, 3f, 4f));
        MineRock5 boulder = rock.AddComponent<MineRock5>();
        // Drop gives every entry a weight of 1; here the single entry is 6 to 10 stone.
        boulder.m_health = 50f; boulder.m_dropItems.m_drops.Add(Drop("Stone", 6, 10));
        Grows(rock, Heightmap.Biome.Meadows, 0, 1);
        GameObject smallRock = WorldObject("MineRock_Stone", stone, new Vector3(2f, 1.5f, 2f));
        MineRock mineRock = smallRock.AddComponent<MineRock>();
        // The area root is the model child that Model created.
        mineRock.m_health = 30f; mineRock.m_areaRoot = smallRock.transform.Find("model").gameObject;
        mineRock.m_dropItems.m_drops.Add(Drop("Stone", 3, 5));
        Grows(smallRock, Heightmap.Biome.BlackForest, 0, 1);
        // A copper deposit is whole until the first hit breaks it into chunks (their name is a placeholder) that hold the ore.
        GameObject copper = WorldObject("rock4_copper", stone, new Vector3(4f, 3f, 4f));
        // The broken form is its own registered prefab; the whole deposit only names it as what to
        // spawn when damaged.
        GameObject copperBroken = WorldObject("rock4_copper_broken", stone, new Vector3(4f, 3f, 4f));
        copper.AddComponent<Destructible>().m_spawnWhenDamaged = copperBroken;
        MineRock5 copperVein = copperBroken.AddComponent<MineRock5>();
        // The minimum and maximum drop counts are both 2, and the one-of-each flag is set over the
        // ore and stone entries.
        copperVein.m_health = 50f; copperVein.m_dropItems.m_dropMin = copperVein.m_dropItems.m_dropMax = 2; copperVein.m_dropItems.m_oneOfEach = true;
        copperVein.m_dropItems.m_drops.AddRange(new[] { Drop("CopperOre", 2, 4), Drop("Stone", 2, 4) });
        Grows(copper, Heightmap.Biome.BlackForest, 0, 1);
        // A tin deposit (its name is a placeholder), registered but not placed: mined, it breaks into tin ore and stone.
        GameObject tin = WorldObject("tin_deposit", stone, new Vector3(2f, 1f, 2f));
        // This deposit is never passed to Grows, so it stays out of the vegetation list.
        MineRock tinRock = tin.AddComponent<MineRock>();
        tinRock.m_health = 40f; tinRock.m_areaRoot = tin.transform.Find("model").gameObject;
        tinRock.m_dropItems.m_drops.AddRange(new[] { Drop("TinOre", 1, 2), Drop("Stone", 1, 2) });
        // Animals: deer graze in the meadows and flee when hurt; the boar, which fights back, is registered but not placed.
        Grows(Creature("Deer", "$enemy_deer", 10f, typeof(AnimalAI), typeof(Character), ("DeerMeat", 1, 2, 1f), ("DeerHide", 1, 2, 1f), ("TrophyDeer", 1, 1, 0.5f)),
            Heightmap.Biome.Meadows, 0, 1);
        // Unlike the deer, whose returned prefab goes straight to Grows, the boar's is discarded,
        // so the boar is registered with ZNetScene but never listed as vegetation.
        Creature("Boar", "$enemy_boar", 10f, typeof(MonsterAI), typeof(Character), ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 2, 1f), ("TrophyBoar", 1, 1, 0.5f));
        // The troll: a forest humanoid that fights with its bare fists (the attack's name is a placeholder); registered
        // but not placed.
        ItemDrop fists = Prefab("Troll_fists").AddComponent<ItemDrop>();
        // The fists are an item prefab under the holder with no ZNetView; they are added neither
        // to ZNetScene nor to s_items, and serve only as the troll's unarmed weapon.
        fists.m_itemData.m_shared.m_damages.m_blunt = 60f;
        // The attack reaches 2.5 and hits at 1 into an attack lasting 2.
        fists.m_itemData.m_shared.m_attack = new Attack { m_attackRange = 2.5f, m_attackHitTime = 1f, m_attackDuration = 2f };
        // Humanoid is passed as the kind, so GetComponent finds the component Creature added; with
        // no drops passed, the loot list stays empty.
        Humanoid troll = Creature("Troll", "$enemy_troll", 600f, typeof(MonsterAI), typeof(Humanoid)).GetComponent<Humanoid>();
        // Overwrites the AnimalsVeg faction that Creature set.
        troll.m_faction = Character.Faction.ForestMonsters; troll.m_unarmedWeapon = fists;
    }

    /// <summary>
    /// A persistent networked object with a model, registered with ZNetScene; used for the trees,
    /// rocks and pickables.
    /// </summary>
    static GameObject WorldObject(string name, Material material, Vector3 size)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        Model(go, material, size);
        ZNetScene.AddPrefab(go);
        return go;
    }
    /// <summary>
    /// A drop entry of weight 1 for a registered item; an unknown name throws.
    /// </summary>
    static DropTable.DropData Drop(string item, int min, int max) =>
        new() { m_item = s_itemsByName[item], m_stackMin = min, m_stackMax = max, m_weight = 1f };
    /// <summary>
    /// Only records the entry; MainScene hands the list to ZoneSystem.
    /// </summary>
    static void Grows(GameObject prefab, Heightmap.Biome biome, int min, int max) =>
        s_vegetation.Add(new ZoneVegetation { m_prefab = prefab, m_biome = biome, m_min = min, m_max = max });

    // A wild animal of the given mind and kind: a networked body on the character layer that drops its loot when it dies.
    static GameObject Creature(string name, string token, float health, System.Type mind, System.Type kind, params (string item, int min, int max, float chance)[] drops)
    {
        // The kind must be Character or a type derived from it, because the component added for it
        // is cast to Character; mind is added as given.
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        // The capsule runs from the pivot up to 1.2, with its centre at 0.6.
        body.center = new Vector3(0f, 0.6f, 0f); body.height = 1.2f; body.radius = 0.5f;
        Character character = (Character)go.AddComponent(kind);
        // Every creature starts in the AnimalsVeg faction; the troll replaces its faction
        // afterwards.
        character.m_name = token; character.m_faction = Character.Faction.AnimalsVeg; character.m_health = health;
        go.AddComponent(mind);
        go.AddComponent<ZSyncAnimation>();
        CharacterDrop loot = go.AddComponent<CharacterDrop>();
        // Each tuple is the item, the minimum and maximum amounts, and the chance, in that order.
        foreach (var (item, min, max, chance) in drops)
            loot.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_itemsByName[item], m_amountMin = min, m_amountMax = max, m_chance = chance });
        ZNetScene.AddPrefab(go);
        return go;
    }

    /// <summary>
    /// A bare, named object under the holder; with worldPositionStays false, its local transform
    /// stays at identity.
    /// </summary>
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        return go;
    }
    /// <summary>
    /// The components are added as the object is created, which is how the UI children get a
    /// RectTransform before their other components.
    /// </summary>
    static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
    /// <summary>
    /// Overload for parents held as transforms, such as the holder.
    /// </summary>
    static GameObject Child(Transform parent, string name) => Child(parent.gameObject, name);

    // A model child with a mesh of the given size and material, and a box collider around it on the object.
    static void Model(GameObject go, Material material, Vector3 size)
    {
        // The child is always named model, and AddPiece, AddItem, HousePieces and the rocks find
        // it by that name.
        GameObject model = Child(go, "model");
        // The mesh has bounds only, lifted so its base sits on the pivot: a size of (1, 8, 1)
        // gives a centre at 4 and a span from 0 to 8.
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        // The collider matches the mesh bounds and sits on the model child rather than the root.
        BoxCollider collider = model.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y / 2f, 0f); collider.size = size;
    }

    static Sprite Icon(string name)
    {
        // A blank 64 by 64 texture without mipmaps, wrapped whole in a sprite pivoted at its
        // centre; icons differ only by name.
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// Builds one item prefab, registers it with ZNetScene and with both item lists, and returns
    /// it; the optional lambda sets extra shared fields.
    /// </summary>
    static GameObject AddItem(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float weight, Material material,
        System.Action<ItemDrop.ItemData.SharedData> more = null)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        Model(go, material, new Vector3(0.4f, 0.2f, 0.4f));
        // The chained assignment puts both the model child and the root on the item layer.
        go.layer = go.transform.Find("model").gameObject.layer = LayerMask.NameToLayer("item"); // items lie on the game's item layer
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // The description token is the name token with _description appended, e.g.
        // $item_wood_description.
        shared.m_name = token; shared.m_description = token + "_description"; shared.m_itemType = type;
        shared.m_maxStackSize = maxStack; shared.m_weight = weight; shared.m_icons = new[] { Icon(name) };
        // Runs before durability is copied, so any maximum set here becomes the item's starting
        // durability.
        more?.Invoke(shared);
        drop.m_itemData.m_durability = shared.m_maxDurability;
        // An item's drop prefab is its own prefab.
        drop.m_itemData.m_dropPrefab = go;
        // The dictionary overwrites a repeated name while the list appends it.
        s_items.Add(go); s_itemsByName[name] = go;
        ZNetScene.AddPrefab(go);
        return go;
    }

    /// <summary>
    /// Turns name and amount pairs into requirements in the same order; an unknown name throws
    /// KeyNotFoundException, so items must be added before any piece, plant or recipe that costs
    /// them.
    /// </summary>
    static Piece.Requirement[] Costs((string item, int amount)[] costs)
    {
        var requirements = new Piece.Requirement[costs.Length];
        for (int i = 0; i < costs.Length; i++)
            requirements[i] = new Piece.Requirement { m_resItem = s_itemsByName[costs[i].item].GetComponent<ItemDrop>(), m_amount = costs[i].amount };
        return requirements;
    }

    /// <summary>
    /// Builds a networked one-unit piece with its costs and a WearNTear whose m_new is the model
    /// child; the model itself stays on the default layer here.
    /// </summary>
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
        // Named Recipe_ plus the item, e.g. Recipe_Hammer; the item must already exist, and the
        // same station serves for both crafting and repair.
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
        // The empty-string key maps to the visual itself, so Hips, whose parent is empty, hangs
        // directly under it.
        var bones = new Dictionary<string, Transform> { [""] = visual.transform };
        // Each bone is created under its parent by name, so every parent must appear before its
        // children in this list.
        foreach (var (bone, parent) in new[] { ("Hips", ""), ("Spine", "Hips"), ("Chest", "Spine"), ("Neck", "Chest"), ("Head", "Neck"),
            ("LeftShoulder", "Chest"), ("LeftUpperArm", "LeftShoulder"), ("LeftLowerArm", "LeftUpperArm"), ("LeftHand", "LeftLowerArm"),
            ("RightShoulder", "Chest"), ("RightUpperArm", "RightShoulder"), ("RightLowerArm", "RightUpperArm"), ("RightHand", "RightLowerArm"),
            ("LeftUpperLeg", "Hips"), ("LeftLowerLeg", "LeftUpperLeg"), ("LeftFoot", "LeftLowerLeg"),
            ("RightUpperLeg", "Hips"), ("RightLowerLeg", "RightUpperLeg"), ("RightFoot", "RightLowerLeg") })
            bones[bone] = Child(bones[parent], bone).transform;
        SkinnedMeshRenderer skin = Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        // A renamed copy of the given material, so the body has a material object of its own.
        skin.sharedMaterial = new Material(material) { name = "player" };
        VisEquipment equipment = go.AddComponent<VisEquipment>();
        equipment.m_isPlayer = true; equipment.m_bodyModel = skin;
        return equipment;
    }

    // The player: a networked humanoid on the player layer with skills and controls; dead, it leaves a ragdoll and a
    // tombstone.
    static GameObject PlayerPrefab(Material material)
    {
        // The ragdoll is built first because the player's death effect below spawns it.
        GameObject ragdoll = Prefab("Player_ragdoll");
        ragdoll.AddComponent<ZNetView>();
        ragdoll.AddComponent<Ragdoll>();
        Body(ragdoll, material);
        // Visual/Hips and all its descendants, 19 bones in total, each get a rigidbody and a
        // sphere collider of radius 0.1.
        foreach (Transform bone in ragdoll.transform.Find("Visual/Hips").GetComponentsInChildren<Transform>(true))
        { bone.gameObject.AddComponent<Rigidbody>(); bone.gameObject.AddComponent<SphereCollider>().radius = .1f; }
        ZNetScene.AddPrefab(ragdoll);
        GameObject tombstone = Prefab("Player_tombstone");
        tombstone.AddComponent<ZNetView>().m_persistent = true;
        Model(tombstone, material, new Vector3(0.6f, 1f, 0.3f));
        Container grave = tombstone.AddComponent<Container>();
        // An 8 by 4 grave container with m_autoDestroyEmpty set.
        grave.m_name = "$piece_tombstone"; grave.m_width = 8; grave.m_height = 4; grave.m_autoDestroyEmpty = true;
        tombstone.AddComponent<TombStone>();
        ZNetScene.AddPrefab(tombstone);

        GameObject go = Prefab("Player");
        go.layer = LayerMask.NameToLayer("player");
        // Unlike the tombstone's, the player's ZNetView is not marked persistent.
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        // The capsule runs from 0 to 1.8, with its centre at 0.9.
        body.center = new Vector3(0f, 0.9f, 0f); body.height = 1.8f; body.radius = 0.4f;
        VisEquipment equipment = Body(go, material);
        Player player = go.AddComponent<Player>();
        player.m_name = "Human"; player.m_faction = Character.Faction.Players; player.m_health = 25f;
        player.m_eye = Child(go, "EyePos").transform;
        // The eye sits at 1.6, inside the 1.8 capsule.
        player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        player.m_tombstone = tombstone;
        // Death spawns the ragdoll prefab through an effect list.
        player.m_deathEffects = Effect(ragdoll);
        player.m_pickupEffects = Effect(Sound("sfx_pickup")); player.m_dropEffects = Effect(Sound("sfx_drop"));
        player.m_skillLevelupEffects = Effect(Sound("sfx_skillup"));
        // The VisEquipment returned by Body gets a reference back to this Player.
        equipment.m_playerComponent = player;
        go.AddComponent<PlayerController>();
        go.AddComponent<Skills>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Talker>();
        // The Valkyrie that carries a new character down: an animated bird, and under it the attach point where
        // the rider hangs.
        GameObject valkyrie = Prefab("Valkyrie");
        // The bird's visual is raised 2 above the root, while the attach point stays at the root.
        GameObject bird = Child(valkyrie, "Visual", typeof(Animator));
        bird.transform.localPosition = new Vector3(0f, 2f, 0f);
        Child(bird, "body").AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
        valkyrie.AddComponent<Valkyrie>().m_attachPoint = Child(valkyrie, "attach").transform;
        // The Valkyrie is held only through this soft reference and is not registered with
        // ZNetScene.
        player.m_valkyrie = new SoftReferenceableAssets.SoftReference<GameObject>(valkyrie);
        ZNetScene.AddPrefab(go);
        return go;
    }

    // The main scene, as the start menu loads it: the world's session, network, databases and navigation, the
    // interface and the camera. Inactive: FejdStartup.LoadMainScene makes it live.
    static GameObject MainScene(GameObject player, GameObject terrain)
    {
        // Inactive from the start, so none of the session's components wake until FejdStartup
        // activates the scene.
        var main = new GameObject("main");
        main.SetActive(false);
        GameObject world = Child(main, "_GameMain");
        world.AddComponent<ZNet>();
        ObjectDB db = world.AddComponent<ObjectDB>();
        // The item and recipe lists are complete by now, which is why Register calls this method
        // last.
        db.m_items.AddRange(s_items); db.m_recipes.AddRange(s_recipes);
        // The true argument includes inactive objects, and everything under the holder is
        // inactive; this finds the path and cultivate ops.
        db.m_terrainOps.AddRange(s_holder.GetComponentsInChildren<TerrainOp>(true));
        world.AddComponent<Game>().m_playerPrefab = player;
        world.AddComponent<ZNetScene>();
        ZoneSystem zones = world.AddComponent<ZoneSystem>();
        // The start area radius comes from StartArea, 40.
        zones.m_terrainCompilerPrefab = terrain; zones.m_vegetation.AddRange(s_vegetation); zones.m_startAreaRadius = StartArea;
        world.AddComponent<EnvMan>();
        world.AddComponent<ClutterSystem>();
        world.AddComponent<Pathfinding>();
        // Created with a RectTransform so that the canvas and its children are laid out as UI.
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
        // Tagged MainCamera so that Camera.main finds it.
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        return main;
    }

    // The start scene: the start menu with its logo, version label and FejdStartup, which holds the main scene.
    static GameObject StartScene(GameObject mainScene)
    {
        // Given a RectTransform at creation so that the Canvas on it and the menu below are UI
        // objects.
        var root = new GameObject("StartGui", typeof(RectTransform));
        root.SetActive(false);
        root.AddComponent<Canvas>();
        GameObject menu = Child(root, "Menu", typeof(RectTransform));
        Image logo = Child(menu, "Logo", typeof(RectTransform)).AddComponent<Image>();
        logo.sprite = Icon("game_logo");
        // The logo is a blank sprite sized 800 by 300.
        logo.rectTransform.sizeDelta = new Vector2(800f, 300f);
        TextMeshProUGUI version = Child(menu, "Version", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        // The font asset is created with only its name set.
        version.font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" };
        version.text = "Version 0.0.0 (stand-in)";
        Child(root, "EventSystem").AddComponent<EventSystem>();
        FejdStartup startup = root.AddComponent<FejdStartup>();
        // FejdStartup holds the menu, the version label and the inactive main scene.
        startup.m_mainMenu = menu; startup.m_versionLabel = version; startup.m_mainScene = mainScene;
        return root;
    }
}

using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalvaTor;

// Expeditions, the gold vein, work markers, daily work, meals and fires, and barter (J20-J25), run
// through the game as it is joined: the conversation, the markers' use, the board and the residents'
// own frames. The job tests come first, then the tests of the rules they rest on.
public class WorkTests
{
    // It is daytime; the family is founded and one settler, fed, has arrived beside the player.
    static FamilyActor Settler(TestGame game)
    {
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        Person settler = TestGame.Family.WelcomeSettler(FamilyNames.Female, TestGame.Plugin.WorldDays);
        settler.LastMealDay = TestGame.Plugin.WorldDays;
        TestGame.Plugin.RefreshActors();
        game.Run(0.5f);
        return TestGame.Plugin.Actors[settler.Id];
    }

    // A settler married to the player: a member of the player's household, who follows freely,
    // needs no home of her own and carries two meals, so she need not forage before work.
    static FamilyActor Wife(TestGame game)
    {
        FamilyActor actor = Settler(game);
        actor.Person.Affection = 60;
        TestGame.Family.Marry(actor.Person);
        Assert.True(actor.PersonalInventory.AddItem(Item("Raspberry", 2)));
        return actor;
    }

    // The wife in leather armour with a bow and twenty arrows (the player's gifts), beside a notice board,
    // and the player has the coins to fund a request there.
    static FamilyActor Hunter(TestGame game, out SettlementBoard board)
    {
        FamilyActor actor = Wife(game);
        actor.Person.Wear("Chest", "ArmorLeatherChest"); actor.Person.Wear("Legs", "ArmorLeatherLegs"); actor.Person.Wear("Weapon", "Bow");
        actor.ApplyGear();
        Assert.True(actor.Pack.GetInventory().AddItem(Item("ArrowWood", 20)));
        board = TestGame.Build(SettlementBoard.Prefab, new Vector3(3f, 0f, 0f)).GetComponent<SettlementBoard>();
        Assert.True(TestGame.Player.GetInventory().AddItem(Item("Coins", 4)));
        game.Run(3f);
        return actor;
    }

    // A stack of a registered item, as the game makes one from its prefab.
    static ItemDrop.ItemData Item(string prefab, int stack)
    {
        GameObject source = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = source.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack; item.m_dropPrefab = source;
        return item;
    }

    // Clicks the one shown button whose caption starts so (captions that carry counts or values).
    static void ClickStarting(string start)
    {
        var button = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .Single(b => b.name.StartsWith(start, StringComparison.Ordinal) && b.gameObject.activeInHierarchy);
        button.onClick.Invoke();
    }

    // The open conversation shows these words.
    static bool Says(string words) => UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None)
        .Any(t => t.gameObject.activeInHierarchy && t.text.Contains(words));

    // J20: a companion agrees to follow up to Meadows; when the player leads on into the Black Forest
    // she warns, and insisting breaks the agreement: trust and the dynasty's reputation fall and she
    // heads home.
    [Fact]
    public void InsistingBeyondTheAgreedBiomeBreaksTheExpeditionAndSendsTheCompanionHome()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        Person wife = actor.Person;
        FamilyState family = TestGame.Family;

        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        TestGame.Click("Travel & equipment");
        TestGame.Click("Would you come with me?");
        TestGame.Click("Up to Meadows — free");
        Assert.Equal("Follow", wife.Order);
        Assert.Equal(("Meadows", "Travelling"), (wife.Expedition.Danger, wife.Expedition.State));

        TestGame.Player.transform.position = new Vector3(700f, 0f, 0f);
        actor.transform.position = new Vector3(701f, 0f, 0f);
        game.Run(1.5f);
        Assert.Equal("Warned", wife.Expedition.State);

        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        TestGame.Click("About your expedition warning");
        TestGame.Click("I insist we continue");
        Assert.Equal("Home", wife.Order);
        Assert.True(ExpeditionRules.Returning(wife.Expedition));
        Assert.Equal(1, wife.BrokenExpeditionPromises);
        Assert.Equal(-20, ExpeditionTrust.Find(wife, family.ActiveId).Trust);
        Assert.Equal(-2, family.ExpeditionReputation);
    }

    // J21: the golden boulder is on the hammer's build list; built, a resident on duty with a pickaxe
    // takes a Coins request from the board, mines the vein until it yields a Coin and delivers it.
    [Fact]
    public void AResidentMinesTheGoldenBoulderForACoinsRequestAndDeliversTheCoin()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        Person wife = actor.Person;
        wife.Wear("Weapon", "PickaxeAntler", 1); actor.ApplyGear();
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(hammer.m_pieces, p => p.name == GoldRock.PrefabName);
        TestGame.Plugin.Config.Bind("Economy", "GoldRockSecondsPerCoin", 180f).Value = 30f;
        GoldRock rock = TestGame.Build(GoldRock.PrefabName, new Vector3(0f, 0f, 8f)).GetComponent<GoldRock>();
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(3f, 0f, 0f)).GetComponent<SettlementBoard>();
        Assert.True(TestGame.Player.GetInventory().AddItem(Item("Coins", 2)));
        game.Run(3f);
        ZDO vein = rock.GetComponent<ZNetView>().GetZDO();
        vein.Set("gold.work", 25f);
        VillageRequest request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Coins", 1, "Coins", 2);

        for (int second = 0; second < 30 && request.State != "Completed"; second++) game.Run(1f);
        Assert.Equal(wife.Id, request.Worker);
        Assert.Equal("Completed", request.State);
        Assert.InRange(vein.GetFloat("gold.work"), 0f, 3f);
        Assert.Equal(1, VillageRequestRuntime.Count(board.GetComponent<Container>().GetInventory(), "Coins"));
        Assert.Equal(2, actor.PersonalCoins);
    }

    // J22: the player places the work markers; E pauses an area (or opens the ore chest) and Shift+E
    // changes its option; the ore chest keeps to stone and ore, and the settings stay with the world.
    [Fact]
    public void WorkMarkersTogglePauseAndOptionsWhichStayWithTheWorld()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        var logging = TestGame.Build(SettlementBoard.MarkerPrefab, new Vector3(2f, 0f, 0f)).GetComponent<LoggingMarker>();
        var mining = TestGame.Build(MiningMarker.Prefab, new Vector3(-2f, 0f, 0f)).GetComponent<MiningMarker>();
        var ore = TestGame.Build(MiningMarker.OrePrefab, new Vector3(0f, 0f, 2f)).GetComponent<MiningMarker>();
        var farm = TestGame.Build(FarmMarker.FoodPrefab, new Vector3(0f, 0f, -2f)).GetComponent<FarmMarker>();
        game.Run(0.2f);
        Assert.True(logging.Active && mining.Active && ore.Active && farm.Active);

        Assert.True(TestGame.Use(logging));
        Assert.True(TestGame.Use(logging, alt: true));
        Assert.True(TestGame.Use(mining));
        Assert.True(TestGame.Use(farm, alt: true));
        Assert.True(TestGame.Use(farm));
        Assert.True(TestGame.Use(ore.GetComponent<Container>(), alt: true));
        Assert.False(logging.Active || mining.Active || ore.Active || farm.Active);
        Assert.True(logging.AllowPlanted);
        Assert.Equal("Turnip", farm.Crop);

        Assert.True(TestGame.Use(ore.GetComponent<Container>()));
        Assert.True(InventoryGui.IsVisible());
        Inventory oreStore = ore.GetComponent<Container>().GetInventory();
        Assert.False(oreStore.AddItem(Item("Wood", 5)));
        Assert.True(oreStore.AddItem(Item("Stone", 5)));

        game.Restart();
        Assert.False(SceneIndex.Get<LoggingMarker>().Single().Active);
        Assert.True(SceneIndex.Get<LoggingMarker>().Single().AllowPlanted);
        Assert.Equal("Turnip", SceneIndex.Get<FarmMarker>().Single().Crop);
        MiningMarker[] reloaded = SceneIndex.Get<MiningMarker>();
        Assert.Equal(2, reloaded.Length);
        Assert.All(reloaded, m => Assert.False(m.Active));
    }

    // J23: a resident on duty takes a funded Stone request from the board, mines the boulder inside
    // a mining marker with her pickaxe, gathers the stone and delivers it to the board for her pay.
    [Fact]
    public void AResidentMinesAMarkedBoulderForABoardRequestAndDeliversTheStone()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        Person wife = actor.Person;
        wife.Wear("Weapon", "PickaxeAntler", 1); actor.ApplyGear();
        TestGame.Build(MiningMarker.Prefab, new Vector3(0f, 0f, 6f));
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4"), new Vector3(0f, 0f, 10f), Quaternion.identity);
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(3f, 0f, 0f)).GetComponent<SettlementBoard>();
        Assert.True(TestGame.Player.GetInventory().AddItem(Item("Coins", 5)));
        game.Run(3f);
        VillageRequest request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Stone", 5, "Coins", 5);

        for (int second = 0; second < 40 && request.Delivered < 5; second++) game.Run(1f);
        Assert.Equal(wife.Id, request.Worker);
        Assert.Equal(5, request.Delivered);
        Assert.Equal(5, VillageRequestRuntime.Count(board.GetComponent<Container>().GetInventory(), "Stone"));
        Assert.Equal(5, actor.PersonalCoins);
    }

    // J23: a woodcutter takes a 6-Wood request from the board, fells the nearest of the world's beeches
    // inside a logging marker (a whole harvest, though fewer than ten are still needed), chops its log
    // and delivers the wood.
    [Fact]
    public void AResidentFellsOneOfTheWorldsTreesForASmallWoodRequest()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        actor.Person.Wear("Weapon", "AxeStone", 1); actor.ApplyGear();
        foreach (Pickable plant in SceneIndex.Get<Pickable>()) ZNetScene.instance.Destroy(plant.gameObject); // picked already
        TreeBase tree = SceneIndex.Get<TreeBase>().OrderBy(t => t.transform.position.magnitude).First();
        TestGame.Build(SettlementBoard.MarkerPrefab, tree.transform.position + Vector3.right * 3f - TestGame.Player.transform.position);
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(3f, 0f, 0f)).GetComponent<SettlementBoard>();
        Assert.True(TestGame.Player.GetInventory().AddItem(Item("Coins", 6)));
        game.Run(3f);
        VillageRequest request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Wood", 6, "Coins", 6);

        for (int second = 0; second < 90 && request.State != "Completed"; second++) game.Run(1f);
        Assert.False(tree);
        Assert.Equal(("Completed", 6), (request.State, request.Delivered));
        Assert.Equal(6, VillageRequestRuntime.Count(board.GetComponent<Container>().GetInventory(), "Wood"));
    }

    // J23: a hunter in leather with a bow and arrows takes a board Hunt request for one DeerMeat, shoots
    // the nearest of the world's deer and delivers its meat for her pay.
    [Fact]
    public void AHunterShootsTheNearestWorldDeerForAHuntRequestAndDeliversTheMeat()
    {
        using var game = new TestGame();
        FamilyActor actor = Hunter(game, out SettlementBoard board);
        Character nearest = Character.GetAllCharacters().Where(FamilyHunting.IsPrey)
            .OrderBy(c => Vector3.Distance(actor.transform.position, c.transform.position)).First();
        VillageRequest request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "DeerMeat", 1, "Coins", 4, hunt: true);

        for (int second = 0; second < 300 && request.State != "Completed"; second++) game.Run(1f);
        Assert.True(nearest.IsDead());
        Assert.Equal(("Completed", 1), (request.State, request.Delivered));
        Assert.Equal(1, VillageRequestRuntime.Count(board.GetComponent<Container>().GetInventory(), "DeerMeat"));
        Assert.Equal(4, actor.PersonalCoins);
    }

    // J23: a hunter who already carries all the meat her request still needs leaves a leftover meat drop
    // lying beside her and delivers.
    [Fact]
    public void AHunterCarryingTheNeededMeatLeavesTheLeftoverDropAndDelivers()
    {
        using var game = new TestGame();
        FamilyActor actor = Hunter(game, out SettlementBoard board);
        VillageRequest request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "DeerMeat", 1, "Coins", 4, hunt: true);
        for (int second = 0; second < 10 && request.State == "Open"; second++) game.Run(1f);
        Assert.Equal(("Accepted", actor.Person.Id), (request.State, request.Worker));
        Assert.True(actor.Pack.GetInventory().AddItem(Item("DeerMeat", 1)));
        ItemDrop leftover = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("DeerMeat"), actor.transform.position + new Vector3(1.5f, 0f, 0f), Quaternion.identity).GetComponent<ItemDrop>();

        for (int second = 0; second < 60 && request.State != "Completed"; second++) game.Run(1f);
        Assert.Equal(("Completed", 1), (request.State, request.Delivered));
        Assert.True(leftover);
    }

    // J23: a resident following the player pulls a drop lying beside her, out of the player's reach, into her pack.
    [Fact]
    public void AResidentFollowingThePlayerPullsInADropBesideHer()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        actor.Person.Order = "Follow";
        Transform player = TestGame.Player.transform;
        actor.transform.position = player.position - player.forward * 2f;
        ItemDrop drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("DeerHide"), player.position - player.forward * 3.5f, Quaternion.identity).GetComponent<ItemDrop>();
        game.Run(1.5f);
        Assert.False(drop);
        Assert.Equal(1, VillageRequestRuntime.Count(actor.Pack.GetInventory(), "DeerHide"));
    }

    // J24: a resident with a worn pickaxe walks to the player's workbench under a roof and repairs it there.
    [Fact]
    public void AResidentRepairsHerWornPickaxeAtARoofedWorkbench()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        actor.Person.Wear("Weapon", "PickaxeAntler"); actor.ApplyGear();
        ItemDrop.ItemData pickaxe = actor.Body.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "PickaxeAntler");
        pickaxe.m_durability = pickaxe.GetMaxDurability() * .15f;
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++) TestGame.Build("wood_roof", new Vector3(6f + x * 2f, 3f, z * 2f));
        TestGame.Build("piece_workbench", new Vector3(6f, 0f, 0f));

        for (int second = 0; second < 30 && pickaxe.m_durability < pickaxe.GetMaxDurability(); second++) game.Run(1f);
        Assert.Equal(pickaxe.GetMaxDurability(), pickaxe.m_durability);
    }

    // J24: a hungry resident eats from her own possessions, then feeds the home's low fire from the
    // wood in her pack (at most five at a time).
    [Fact]
    public void AHungryResidentEatsHerOwnFoodAndFeedsTheLowHomeFire()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Fireplace fire = TestGame.Build("fire_pit", new Vector3(4f, 0f, 0f)).GetComponent<Fireplace>();
        ZDO hearth = fire.GetComponent<ZNetView>().GetZDO();
        Assert.True(actor.PersonalInventory.AddItem(Item("Raspberry", 3)));
        Assert.True(actor.Pack.GetInventory().AddItem(Item("Wood", 10)));
        actor.Person.LastMealDay = -100;
        float fuel = hearth.GetFloat(ZDOVars.s_fuel);

        game.Run(8f);
        Assert.InRange(actor.Person.LastMealDay, 0d, TestGame.Plugin.WorldDays);
        Assert.Equal(2, VillageRequestRuntime.Count(actor.PersonalInventory, "Raspberry"));
        Assert.Equal(5, VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood"));
        Assert.InRange(hearth.GetFloat(ZDOVars.s_fuel), fuel + 4.9f, fuel + 5f);
    }

    // J24: a hungry resident with nothing to eat picks a raspberry from one of the world's bushes and eats it.
    [Fact]
    public void AHungryResidentPicksARaspberryFromABushAndEatsIt()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Pickable bush = TestGame.Build("RaspberryBush", new Vector3(3f, 0f, 0f)).GetComponent<Pickable>();
        actor.Person.LastMealDay = -100;
        game.Run(10f);
        Assert.True(bush.GetPicked());
        Assert.InRange(actor.Person.LastMealDay, 0d, TestGame.Plugin.WorldDays);
    }

    // J25: in conversation the player trades personal goods with a resident: four Coins for two of
    // her Flint, at their reference prices, reviewed and then confirmed.
    [Fact]
    public void ThePlayerTradesPersonalGoodsWithAResidentAtFairReferencePrices()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Assert.True(actor.PersonalInventory.AddItem(Item("Flint", 5)));
        Inventory mine = TestGame.Player.GetInventory();
        Assert.True(mine.AddItem(Item("Coins", 10)));

        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        TestGame.Click("Talk & trade");
        TestGame.Click("Trade personal goods");
        TestGame.Click("You give: choose a stack");
        ClickStarting(VillageBarter.Label(Item("Coins", 1)) + " |");
        TestGame.Click("You receive: choose a stack");
        ClickStarting(VillageBarter.Label(Item("Flint", 1)) + " |");
        for (int i = 0; i < 3; i++) TestGame.Click("Give one more");
        ClickStarting("More choices");
        TestGame.Click("Receive one more");
        TestGame.Click("Review full exchange");
        TestGame.Click("Confirm this exchange");

        Assert.Equal(6, VillageRequestRuntime.Count(mine, "Coins"));
        Assert.Equal(2, VillageRequestRuntime.Count(mine, "Flint"));
        Assert.Equal(4, actor.PersonalCoins);
        Assert.Equal(3, VillageRequestRuntime.Count(actor.PersonalInventory, "Flint"));
        Assert.Equal(1, actor.Person.TradeRevision);
    }

    // J20: a companion refuses an agreement beyond her willingness, and one below the biome the
    // party stands in; she follows on an agreement she can keep.
    [Fact]
    public void ACompanionAgreesOnlyToADangerSheIsWillingToFaceFromWhereThePartyStands()
    {
        using var game = new TestGame();
        FamilyActor actor = Wife(game);
        Person wife = actor.Person;
        wife.Courage = 0; wife.Ambition = "Security";
        TestGame.Player.transform.position = new Vector3(700f, 0f, 0f);
        actor.transform.position = new Vector3(701f, 0f, 0f);

        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        TestGame.Click("Travel & equipment");
        TestGame.Click("Would you come with me?");
        TestGame.Click("Up to Swamp — free");
        Assert.True(Says("I value security over a dangerous expedition. Agree to BlackForest or safer"));
        TestGame.Click("Up to Meadows — free");
        Assert.True(Says("Return to the agreed biome before starting this outing"));
        Assert.Equal("Home", wife.Order);
        Assert.Null(wife.Expedition);
        TestGame.Click("Up to BlackForest — free");
        Assert.Equal("Follow", wife.Order);
        Assert.Equal(("BlackForest", true), (wife.Expedition.Danger, wife.Expedition.Confirmed));
    }

    // J8/J20: a spouse who sees a resident die remembers witnessing the loss, not hearing of it.
    [Fact]
    public void ASpouseWhoWitnessesADeathRemembersSeeingItNotHearingOfIt()
    {
        using var game = new TestGame();
        FamilyActor deceased = Settler(game);
        FamilyState family = TestGame.Family;
        Person widower = family.WelcomeSettler(FamilyNames.Male, TestGame.Plugin.WorldDays + 1);
        widower.LastMealDay = TestGame.Plugin.WorldDays;
        var bond = new CompanionBond { A = deceased.Person.Id, B = widower.Id, Proposed = true };
        family.Bonds.Add(bond);
        family.ApproveMarriage(bond);
        TestGame.Plugin.RefreshActors();
        FamilyActor witness = TestGame.Plugin.Actors[widower.Id];
        witness.transform.position = deceased.transform.position + new Vector3(0f, 0f, -2f);
        witness.transform.rotation = Quaternion.identity;

        var hit = new HitData();
        hit.m_damage.m_damage = 100000f;
        deceased.Body.Damage(hit);
        game.Run(0.5f);
        Assert.False(deceased.Person.Alive);
        Assert.Equal(1, widower.ExpeditionMemories.Count("WitnessedLoss"));
        Assert.Equal(0, widower.ExpeditionMemories.Count("HeardLoss"));
    }

    // J21: the first blow counts one second of work, later ones at most three; a full measure of work
    // seconds yields one Coin and the rest carries over. A resident's blows count only for her
    // accepted Coins request.
    [Fact]
    public void TheGoldenBoulderCreditsAtMostThreeSecondsABlowAndCarriesOverTheRest()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        TestGame.Plugin.Config.Bind("Economy", "GoldRockSecondsPerCoin", 180f).Value = 30f;
        GoldRock rock = TestGame.Build(GoldRock.PrefabName, new Vector3(3f, 0f, 0f)).GetComponent<GoldRock>();
        game.Run(0.2f);
        ZDO vein = rock.GetComponent<ZNetView>().GetZDO();
        vein.Set("gold.work", 27.5f);

        void Strike(Character miner)
        {
            var hit = new HitData { m_point = rock.WorkPoint(miner.transform.position) };
            hit.m_damage.m_pickaxe = 20f;
            hit.SetAttacker(miner);
            rock.Damage(hit);
        }
        actor.transform.position = TestGame.Player.transform.position;
        Strike(actor.Body);
        Assert.Equal(27.5f, vein.GetFloat("gold.work"));
        Strike(TestGame.Player);
        Assert.Equal(28.5f, vein.GetFloat("gold.work"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("Coins"));
        game.Run(5f);
        Strike(TestGame.Player);
        Assert.Equal(1.5f, vein.GetFloat("gold.work"), 3);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("Coins") && d.m_itemData.m_stack == 1);
    }

    // J22/J23: a stonecutter's boulder must lie within twenty metres of an active boulder marker;
    // pausing it, or an ore chest marker instead, leaves the boulder alone, as does a missing pickaxe.
    [Fact]
    public void OnlyAnActiveBoulderMarkerOpensItsBouldersToMining()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Person p = actor.Person;
        p.Order = "Stay";
        MiningMarker marker = TestGame.Build(MiningMarker.Prefab, new Vector3(0f, 0f, 6f)).GetComponent<MiningMarker>();
        TestGame.Build(MiningMarker.OrePrefab, new Vector3(2f, 0f, 6f));
        GameObject near = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4"), new Vector3(0f, 0f, 12f), Quaternion.identity);
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4"), new Vector3(0f, 0f, 32f), Quaternion.identity);
        game.Run(3.1f);
        p.Order = "Stay";
        Assert.Null(FamilyMining.Target(actor));
        Assert.Equal("Stonecutter needs an equipped pickaxe", actor.WorkStatus);
        p.Wear("Weapon", "PickaxeAntler", 1); actor.ApplyGear();
        Collider target = FamilyMining.Target(actor);
        Assert.NotNull(target);
        Assert.True(target.transform.IsChildOf(near.transform));
        Assert.True(TestGame.Use(marker));
        Assert.Null(FamilyMining.Target(actor));
    }

    // J23: a rock broken by a blow has no health left for the mining rules, though the engine removes it only at the
    // frame's end.
    [Fact]
    public void ARockBrokenThisFrameHasNoHealthLeft()
    {
        using var game = new TestGame();
        GameObject rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MineRock_Stone"), new Vector3(0f, 0f, 12f), Quaternion.identity);
        game.Run(0.5f);
        Collider section = rock.GetComponentInChildren<Collider>();
        Assert.Equal(30f, FamilyMining.Health(section));
        ZNetScene.instance.Destroy(rock);
        Assert.Equal(0f, FamilyMining.Health(section));
    }

    // J23: what a resident picks up of a loose stack: haul batches of fifty resources (not for
    // stonecutters), the weight she can still carry, all the loot she can carry, and at home no more
    // than her household storage can take.
    [Fact]
    public void ResidentsPickUpOnlyWhatTheirBatchWeightAndStorageAllow()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Person p = actor.Person;
        Assert.True(actor.Pack.GetInventory().AddItem(Item("Wood", 20)));
        p.Order = "Stay";
        Assert.Equal(30, FamilyWork.CollectAmount(actor, Item("Wood", 45)));
        p.WorkPriority = "Stonecutter";
        Assert.Equal(45, FamilyWork.CollectAmount(actor, Item("Stone", 45)));
        Assert.Equal(55, FamilyWork.CollectAmount(actor, Item("Stone", 80)));
        p.WorkPriority = "General"; p.Order = "Home";
        Assert.Equal(0, FamilyWork.CollectAmount(actor, Item("Wood", 45)));
        Assert.Equal(10, FamilyWork.CollectAmount(actor, Item("LeatherScraps", 10)));
    }

    // J23/J24: a seed farm keeps its planting stock of its crop out of meals and trade; other crops
    // stay spare in full.
    [Fact]
    public void ASeedFarmKeepsItsPlantingStockOutOfMeals()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Inventory pack = actor.Pack.GetInventory();
        Assert.True(pack.AddItem(Item("Carrot", 10)));
        ItemDrop.ItemData carrots = pack.GetAllItems().Single();
        Assert.Equal(10, FamilyFarming.EdibleSurplus(actor.Person, pack, carrots));
        FarmMarker farm = TestGame.Build(FarmMarker.SeedPrefab, new Vector3(0f, 0f, 4f)).GetComponent<FarmMarker>();
        game.Run(3.1f);
        Assert.Equal(8, farm.Capacity);
        Assert.Equal(2, FamilyFarming.EdibleSurplus(actor.Person, pack, carrots));
        Assert.True(TestGame.Use(farm, alt: true));
        Assert.Equal(10, FamilyFarming.EdibleSurplus(actor.Person, pack, carrots));
    }

    // J24: a hungry resident with no food of her own and no pantry walks to loose berries nearby,
    // picks up one and eats it.
    [Fact]
    public void AHungryResidentWithoutFoodGathersAndEatsLooseBerries()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        GameObject berries = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Raspberry"), actor.transform.position + new Vector3(5f, 0f, 0f), Quaternion.identity);
        ItemDrop drop = berries.GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = 3;
        actor.Person.LastMealDay = -100;
        game.Run(3.1f);
        for (int second = 0; second < 10 && actor.Person.LastMealDay < 0; second++) game.Run(1f);
        Assert.InRange(actor.Person.LastMealDay, 0d, TestGame.Plugin.WorldDays);
        Assert.Equal(2, drop.m_itemData.m_stack);
    }

    // J25: a resident sells only what she can spare (two meals and her last axe stay), an unfair or
    // oversized offer is refused with its reason, and a quote goes stale once an inventory changes.
    [Fact]
    public void BarterRefusesReservedGoodsUnfairOffersAndStaleQuotes()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Inventory personal = actor.PersonalInventory, mine = TestGame.Player.GetInventory();
        Assert.True(personal.AddItem(Item("Raspberry", 3)));
        Assert.True(personal.AddItem(Item("AxeStone", 1)));
        Assert.True(mine.AddItem(Item("Wood", 10)));
        ItemDrop.ItemData berries = personal.GetAllItems().Single(i => i.m_dropPrefab.name == "Raspberry");
        ItemDrop.ItemData axe = personal.GetAllItems().Single(i => i.m_dropPrefab.name == "AxeStone");
        ItemDrop.ItemData wood = mine.GetAllItems().Single();
        Assert.Equal(1, VillageBarter.Sellable(actor, berries));
        Assert.Equal(0, VillageBarter.Sellable(actor, axe));
        Assert.True(actor.Pack.GetInventory().AddItem(Item("AxeStone", 1)));
        Assert.Equal(1, VillageBarter.Sellable(actor, axe));

        var unfair = Assert.Throws<InvalidOperationException>(() => VillageBarter.Quote(actor, wood, 1, berries, 1));
        Assert.Equal("Offer at least 2 in reference value. Your offer is worth 1.", unfair.Message);
        Assert.Throws<InvalidOperationException>(() => VillageBarter.Quote(actor, wood, 10, berries, 2));
        BarterQuote quote = VillageBarter.Quote(actor, wood, 2, berries, 1);
        Assert.True(mine.AddItem(Item("Stone", 1)));
        Assert.Throws<InvalidOperationException>(() => VillageBarter.Confirm(actor, quote));
        Assert.Equal(3, VillageRequestRuntime.Count(personal, "Raspberry"));
        Assert.Equal(10, VillageRequestRuntime.Count(mine, "Wood"));
        VillageBarter.Confirm(actor, VillageBarter.Quote(actor, wood, 2, berries, 1));
        Assert.Equal((2, 8, 1), (VillageRequestRuntime.Count(personal, "Raspberry"), VillageRequestRuntime.Count(mine, "Wood"), VillageRequestRuntime.Count(mine, "Raspberry")));
    }

    // J25: a hungry resident buys a meal from a neighbour at its reference price only with coins in
    // one stack, never while carrying food, and never the seller's last two meals.
    [Fact]
    public void AHungryResidentBuysAMealFromANeighbourButNotTheirLastTwo()
    {
        using var game = new TestGame();
        FamilyActor seller = Settler(game);
        Person buyerPerson = TestGame.Family.WelcomeSettler(FamilyNames.Male, TestGame.Plugin.WorldDays + 1);
        TestGame.Plugin.RefreshActors();
        FamilyActor buyer = TestGame.Plugin.Actors[buyerPerson.Id];
        buyer.transform.position = seller.transform.position + new Vector3(1.5f, 0f, 0f);
        buyerPerson.LastMealDay = -100;
        Assert.True(seller.PersonalInventory.AddItem(Item("Raspberry", 3)));
        Assert.True(buyer.PersonalInventory.AddItem(Item("Coins", 1)));

        Assert.False(VillageBarter.BuyMeal(buyer, seller));
        Assert.True(buyer.PersonalInventory.AddItem(Item("Coins", 3)));
        Assert.True(VillageBarter.BuyMeal(buyer, seller));
        Assert.Equal((2, 2, 1), (buyer.PersonalCoins, seller.PersonalCoins, VillageRequestRuntime.Count(buyer.PersonalInventory, "Raspberry")));
        Assert.False(VillageBarter.BuyMeal(buyer, seller));
        Assert.True(buyer.EatPersonalMeal());
        buyerPerson.LastMealDay = -100;
        Assert.False(VillageBarter.BuyMeal(buyer, seller));
        Assert.Equal((2, 2), (buyer.PersonalCoins, VillageRequestRuntime.Count(seller.PersonalInventory, "Raspberry")));
    }
}

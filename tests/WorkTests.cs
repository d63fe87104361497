using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using ZalvaTor;

public class WorkTests
{
    readonly ITestOutputHelper _out;
    public WorkTests(ITestOutputHelper o) { _out = o; }

    // The game's main scene holds the navigation service and it is daytime; the family is founded
    // and one settler, fed, has arrived and stands beside the player.
    static FamilyActor Settler(TestGame game)
    {
        new GameObject("_Pathfinding").AddComponent<Pathfinding>();
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        TestGame.Plugin.StartFamily();
        Person settler = TestGame.Family.WelcomeSettler(FamilyNames.Female, TestGame.Plugin.WorldDays);
        settler.LastMealDay = TestGame.Plugin.WorldDays;
        TestGame.Plugin.RefreshActors();
        game.Run(0.5f);
        return TestGame.Plugin.Actors[settler.Id];
    }

    // J20: a companion agrees to follow up to Meadows; when the player leads on into the Black Forest
    // she warns, and insisting breaks the agreement: trust and the dynasty's reputation fall and she
    // heads home.
    [Fact]
    public void InsistingBeyondTheAgreedBiomeBreaksTheExpeditionAndSendsTheCompanionHome()
    {
        using var game = new TestGame();
        FamilyActor actor = Settler(game);
        Person wife = actor.Person;
        FamilyState family = TestGame.Family;
        wife.Affection = 60; family.Marry(wife);
        WorldGenerator.instance.GroundBiome = (x, z) => x > 30f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;

        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        TestGame.Click("Travel & equipment");
        TestGame.Click("Would you come with me?");
        TestGame.Click("Up to Meadows — free");
        Assert.Equal("Follow", wife.Order);
        Assert.Equal(("Meadows", "Travelling"), (wife.Expedition.Danger, wife.Expedition.State));

        TestGame.Player.transform.position = new Vector3(60f, 0f, 0f);
        actor.transform.position = new Vector3(61f, 0f, 0f);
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

    static ItemDrop.ItemData Item(string prefab, int stack)
    {
        GameObject source = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = source.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack; item.m_dropPrefab = source;
        return item;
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
        Assert.All(SceneIndex.Get<MiningMarker>(), m => Assert.False(m.Active));
    }
}

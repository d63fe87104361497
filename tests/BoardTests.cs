using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalvaTor;

public class BoardTests
{
    // The game's path finder (a part of its main scene, which the start leaves out) and daylight.
    static void Daylight()
    {
        if (!Pathfinding.instance) new GameObject("_Pathfinding").AddComponent<Pathfinding>();
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
    }

    // A notice board built beside the player, who carries coins; the scene's lookups see it after a few seconds.
    static SettlementBoard BoardWithCoins(TestGame game, int coins)
    {
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(0f, 0f, 2f)).GetComponent<SettlementBoard>();
        TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), coins);
        game.Run(3.1f);
        return board;
    }

    // The player's spouse: a household member who works at home and has eaten today.
    static FamilyActor Spouse()
    {
        var family = TestGame.Family;
        var guest = family.Invite("Astrid", 0, -1, TestGame.Plugin.WorldDays);
        guest.Affection = 60; family.Marry(guest);
        guest.LastMealDay = TestGame.Plugin.WorldDays;
        TestGame.Plugin.RefreshActors();
        return TestGame.Plugin.Actors[guest.Id];
    }

    static GameObject Drop(string prefab, int stack, Vector3 at)
    {
        var drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        drop.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
        return drop;
    }

    static int Count(Inventory inventory, string prefab) => VillageRequestRuntime.Count(inventory, prefab);

    static void ClickStarting(string prefix)
    {
        var button = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.name.StartsWith(prefix) && b.gameObject.activeInHierarchy);
        Assert.True(button != null, "No button \"" + prefix + "...\" is shown.");
        button.onClick.Invoke();
    }

    static bool Shown(string caption) => UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
        .Any(b => b.name == caption && b.gameObject.activeInHierarchy);

    // Runs frames until the condition holds, at most the given game seconds.
    static bool RunUntil(TestGame game, Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 1f) game.Run(1f);
        return done();
    }

    // J16: at a notice board the player composes a gathering request, posts it (the full reward is
    // reserved), finds it on the board, cancels it, gets the reward back and archives it.
    [Fact]
    public void APostedRequestReservesItsRewardAndCancellingRefundsIt()
    {
        using var game = new TestGame();
        Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 100);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        TestGame.Click("Create request"); game.Run(0.1f);
        ClickStarting("Gather | "); game.Run(0.1f);
        TestGame.Click("Next: payment and review"); game.Run(0.1f);
        ClickStarting("Post request | reserve "); game.Run(0.1f);

        var request = Assert.Single(TestGame.Family.Requests);
        Assert.Equal(("Open", "Wood", 40, "Coins"), (request.State, request.Item, request.Quantity, request.Reward));
        Assert.Equal(request.RewardQuantity, request.Escrow.Sum(i => i.Stack));
        Assert.Equal(100 - request.RewardQuantity, Count(TestGame.Player.GetInventory(), "Coins"));
        Assert.True(Shown("Available (1)"));

        TestGame.Click("Cancel request?"); game.Run(0.1f);
        TestGame.Click("Confirm cancellation"); game.Run(0.1f);
        Assert.Equal("Cancelled", request.State);
        Assert.True(request.Settled);
        Assert.Equal(100, Count(TestGame.Player.GetInventory(), "Coins"));
        TestGame.Click("Archive request"); game.Run(0.1f);
        Assert.Empty(TestGame.Family.Requests);
    }

    // J17: a resident takes an open contract by themself, picks up the goods, delivers them to the
    // board and is paid into their own purse; the poster collects the delivery at the board.
    [Fact]
    public void AResidentTakesAContractDeliversToTheBoardAndIsPaid()
    {
        using var game = new TestGame();
        Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 20);
        var worker = Spouse();
        var request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Wood", 5, "Coins", 5);
        Drop("Wood", 5, new Vector3(6f, 0f, -4f));

        Assert.True(RunUntil(game, () => request.Settled, 20f), "State " + request.State + ", status " + worker.WorkStatus);
        Assert.Equal(worker.Person.Id, request.Worker);
        Assert.Equal(("Completed", 5, 5), (request.State, request.Delivered, request.Paid));
        Assert.Equal(5, Count(worker.PersonalInventory, "Coins"));
        Assert.Equal(5, board.GetComponent<Container>().GetInventory().GetAllItems().Where(i => NoticeStorage.Delivery(i, request)).Sum(i => i.m_stack));

        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        TestGame.Click("Ready to collect (1)"); game.Run(0.1f);
        ClickStarting("<b>Bring 5 "); game.Run(0.1f);
        TestGame.Click("Collect deliveries / returned supplies"); game.Run(0.1f);
        Assert.Equal(5, Count(TestGame.Player.GetInventory(), "Wood"));
        Assert.Equal(0, Count(board.GetComponent<Container>().GetInventory(), "Wood"));
    }

    // J18: a resident with missing equipment posts a help request of their own and offers their
    // work at the board; the player hires them there and the hire becomes their accepted contract.
    [Fact]
    public void AResidentPostsTheirOwnRequestAndAnOfferThatThePlayerHiresAtTheBoard()
    {
        using var game = new TestGame();
        Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 100);
        var resident = Spouse();
        var family = TestGame.Family;
        Assert.True(RunUntil(game, () => family.ServiceOffers.Count > 0, 20f), resident.WorkStatus);
        var own = Assert.Single(family.Requests);
        Assert.Equal(("Equipment", resident.Person.Id, "Open"), (own.Task, own.Employer, own.State));
        var offer = Assert.Single(family.ServiceOffers);
        Assert.Equal(resident.Person.Id, offer.Person);

        Drop(offer.Item, offer.Quantity, new Vector3(6f, 0f, -4f));
        game.Run(3.1f);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        TestGame.Click("Offers"); game.Run(0.1f);
        ClickStarting(resident.Person.Name + " | "); game.Run(0.1f);
        TestGame.Click("Hire " + resident.Person.Name + " | reserve " + offer.Price + " coins"); game.Run(0.1f);

        Assert.Empty(family.ServiceOffers);
        var hire = family.Requests.Single(q => q != own);
        Assert.Equal(("Accepted", resident.Person.Id, offer.Item, offer.Quantity), (hire.State, hire.Worker, hire.Item, hire.Quantity));
        Assert.Equal(offer.Price, hire.Escrow.Sum(i => i.Stack));
        Assert.Equal(100 - offer.Price, Count(TestGame.Player.GetInventory(), "Coins"));
    }

    // J19: the player makes a chest the treasury on the altar's Arrivals page; an unrelated settler
    // who agrees to follow is paid a day's wage from it, paid again when the day ends, and goes home
    // when the treasury cannot pay.
    [Fact]
    public void AnUnrelatedFollowerIsPaidDailyFromTheTreasuryAndGoesHomeWhenItRunsDry()
    {
        using var game = new TestGame();
        Daylight();
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f)).GetComponent<SummonAltar>();
        var chest = TestGame.Build("piece_chest_wood", new Vector3(-2f, 0f, 0f)).GetComponent<Container>();
        TestGame.Plugin.StartFamily();
        var family = TestGame.Family;
        var settler = family.WelcomeSettler(0, TestGame.Plugin.WorldDays);
        settler.Affection = 30; settler.LastMealDay = TestGame.Plugin.WorldDays;
        TestGame.Plugin.RefreshActors();
        var actor = TestGame.Plugin.Actors[settler.Id];
        game.Run(3.1f);
        Assert.True(TestGame.Use(altar));
        game.Run(0.1f);
        TestGame.Click("Use piece_chest_wood as treasury"); game.Run(0.1f);
        Assert.Equal(Settlement.Key(chest), family.Treasury.Key);
        TestGame.Plugin.Panel = false;

        int due = ExpeditionTrust.Daily(settler, family.ActiveId, "Meadows", WageTreasury.Daily);
        chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 2 * due);
        EnvMan.instance.m_dayLengthSec = 10;
        TestGame.Plugin.GetComponent<CompanionConversation>().OpenCommands(actor); game.Run(0.1f);
        ClickStarting("Would you follow me?"); game.Run(0.1f);
        TestGame.Click("Up to Meadows — " + due + " Coins/day"); game.Run(0.1f);
        Assert.Equal("Follow", settler.Order);
        Assert.Equal((due, due), (Count(chest.GetInventory(), "Coins"), Count(actor.PersonalInventory, "Coins")));
        Assert.True(settler.HireUntil > TestGame.Plugin.WorldDays);

        Assert.True(RunUntil(game, () => Count(actor.PersonalInventory, "Coins") == 2 * due, 12f));
        Assert.Equal(0, Count(chest.GetInventory(), "Coins"));
        Assert.True(RunUntil(game, () => settler.Order == "Home", 12f));
        Assert.Equal(2 * due, Count(actor.PersonalInventory, "Coins"));
    }
}

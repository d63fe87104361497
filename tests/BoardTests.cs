/*
 * End-to-end tests of the settlement notice board, run inside a live TestGame session. Each test
 * builds a board beside the player and gives the player coins. It then either clicks board
 * buttons, found by the button object's name, or calls VillageRequestRuntime, RequestEmployment,
 * EquipmentRequests and WageRecovery directly, and checks request state, escrow and inventory
 * counts. The helpers read the static TestGame player, family and plugin, so every test first
 * opens its own TestGame in a using block and calls StartFamily before touching family data. Game
 * time advances only through game.Run, and every click is followed by a short Run before the next
 * lookup. Tests that call game.Restart look the board and request up again, because the old
 * references belong to the previous session.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalvaTor;

public class BoardTests
{
    // A notice board built beside the player, who carries coins; the scene's lookups see it after a few seconds.
    static SettlementBoard BoardWithCoins(TestGame game, int coins)
    {
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(0f, 0f, 2f)).GetComponent<SettlementBoard>();
        // Coins go straight into the player's inventory, and posting reserves the reward from
        // there: after a post the player holds the starting amount minus the reward.
        TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), coins);
        game.Run(3.1f);
        return board;
    }

    // The player's spouse: a household member who works at home, has eaten today and carries two meals.
    static FamilyActor Spouse()
    {
        var family = TestGame.Family;
        // Invite is given the current world day as its last argument, so the new member counts as
        // arriving today.
        var guest = family.Invite("Astrid", 0, -1, TestGame.Plugin.WorldDays);
        // Marry refuses affection below 60 (see the marriage rules test), so affection is raised
        // first.
        guest.Affection = 60; family.Marry(guest);
        // A meal recorded today keeps the spouse eligible for work; the refusal test shows that
        // CanAccept says no when LastMealDay is -1.
        guest.LastMealDay = TestGame.Plugin.WorldDays;
        guest.Personal.Add(new PackItem { Prefab = "Raspberry", Stack = 2 });
        // The actor for the new member is expected in Actors only after this refresh, so the
        // indexer lookup below depends on it.
        TestGame.Plugin.RefreshActors();
        return TestGame.Plugin.Actors[guest.Id];
    }

    /// <summary>
    /// Spawns a loose item drop of the prefab in the world, so residents have goods on the ground
    /// to fetch.
    /// </summary>
    static GameObject Drop(string prefab, int stack, Vector3 at)
    {
        var drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        // The stack is set after Instantiate, so it replaces whatever stack size the prefab
        // carries.
        drop.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
        return drop;
    }

    /// <summary>
    /// Counts with the runtime's own Count, so the tests total stacks exactly as the request code
    /// does.
    /// </summary>
    static int Count(Inventory inventory, string prefab) => VillageRequestRuntime.Count(inventory, prefab);

    /// <summary>
    /// Clicks by prefix for captions whose tail holds an amount or name that varies.
    /// FindObjectsSortMode.None gives no order, so the prefix must match only one active button.
    /// </summary>
    static void ClickStarting(string prefix)
    {
        var button = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.name.StartsWith(prefix) && b.gameObject.activeInHierarchy);
        // Fails with the missing caption rather than a null reference on the next line.
        Assert.True(button != null, "No button \"" + prefix + "...\" is shown.");
        button.onClick.Invoke();
    }

    /// <summary>
    /// An exact name match. ShownStarting below matches by prefix and is used when the caption's
    /// tail varies.
    /// </summary>
    static bool Shown(string caption) => ShownStarting(caption, exact: true);

    static bool ShownStarting(string prefix, bool exact = false) => UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
        .Any(b => (exact ? b.name == prefix : b.name.StartsWith(prefix)) && b.gameObject.activeInHierarchy);

    // Runs frames until the condition holds, at most the given game seconds.
    static bool RunUntil(TestGame game, Func<bool> done, float seconds)
    {
        // The loop steps one game second at a time, so a budget of 20 means at most 20 Run(1f)
        // calls. done is tested again for the return value, so a condition that becomes true on
        // the last step still passes.
        for (float t = 0f; t < seconds && !done(); t += 1f) game.Run(1f);
        return done();
    }

    // J16: compose and post at the board, reload, cancel, refund, archive.
    [Fact]
    public void APostedRequestReservesItsRewardAndCancellingRefundsIt()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 100);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        // The posting wizard runs in order: Create request, pick the first Gather entry, open the
        // payment page, post. Skipping a step leaves the next button hidden.
        TestGame.Click("Create request"); game.Run(0.1f);
        ClickStarting("Gather | "); game.Run(0.1f);
        TestGame.Click("Next: payment and review"); game.Run(0.1f);
        // The caption goes on with the amount to reserve, so only its fixed start is matched.
        ClickStarting("Post request | reserve "); game.Run(0.1f);

        var request = Assert.Single(TestGame.Family.Requests);
        // No amount is changed in the wizard, so these are the defaults of the chosen Gather
        // entry.
        Assert.Equal(("Open", "Wood", 40, "Coins"), (request.State, request.Item, request.Quantity, request.Reward));
        // Escrow holds exactly the reward, and the player's coins drop by it. A reward of 10 would
        // leave 90 of the 100.
        Assert.Equal(request.RewardQuantity, request.Escrow.Sum(i => i.Stack));
        Assert.Equal(100 - request.RewardQuantity, Count(TestGame.Player.GetInventory(), "Coins"));
        Assert.True(Shown("Available (1)"));

        // The reward is kept in a local because the request object is replaced by the reload.
        int reward = request.RewardQuantity;
        game.Restart();
        request = Assert.Single(TestGame.Family.Requests);
        Assert.Equal(("Open", reward), (request.State, request.Escrow.Sum(i => i.Stack)));
        // A board is found again after the reload. Single also proves the reload did not duplicate
        // it.
        board = UnityEngine.Object.FindObjectsByType<SettlementBoard>(FindObjectsSortMode.None).Single();
        game.Run(3.1f);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        // List entries begin with rich-text bold tags, so the prefix includes them.
        ClickStarting("<b>Bring 40 "); game.Run(0.1f);
        // Cancelling takes two clicks, a question and then a confirmation.
        TestGame.Click("Cancel request?"); game.Run(0.1f);
        TestGame.Click("Confirm cancellation"); game.Run(0.1f);
        Assert.Equal("Cancelled", request.State);
        Assert.True(request.Settled);
        // Nothing was delivered, so the whole reward comes back and the player again holds all 100
        // coins.
        Assert.Equal(100, Count(TestGame.Player.GetInventory(), "Coins"));
        TestGame.Click("Archive request"); game.Run(0.1f);
        // Archiving a settled request removes it from the family's list altogether.
        Assert.Empty(TestGame.Family.Requests);
    }

    // J17: a resident takes a delivery contract, delivers to the board, is paid; the poster collects after a reload.
    [Fact]
    public void AResidentTakesAContractDeliversToTheBoardAndIsPaid()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 20);
        var worker = Spouse();
        // Posts without the UI, using the board's own container as storage: 5 Wood for 5 Coins.
        var request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Wood", 5, "Coins", 5);
        // The wood lies on the ground away from the board, so the worker has to fetch it before
        // delivering.
        Drop("Wood", 5, new Vector3(6f, 0f, -4f));

        // The failure message carries the request state and the worker's status, to show where a
        // timed-out contract stopped.
        Assert.True(RunUntil(game, () => request.Settled, 20f), "State " + request.State + ", status " + worker.WorkStatus);
        Assert.Equal(worker.Person.Id, request.Worker);
        Assert.Equal(("Completed", 5, 5), (request.State, request.Delivered, request.Paid));
        Assert.Equal(5, Count(worker.PersonalInventory, "Coins"));
        // Delivered goods stay in the board container, marked for this request, until the poster
        // collects them.
        Assert.Equal(5, board.GetComponent<Container>().GetInventory().GetAllItems().Where(i => NoticeStorage.Delivery(i, request)).Sum(i => i.m_stack));

        game.Restart();
        board = UnityEngine.Object.FindObjectsByType<SettlementBoard>(FindObjectsSortMode.None).Single();
        game.Run(3.1f);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        // After the reload the finished contract is listed under the ready-to-collect tab rather
        // than Available.
        TestGame.Click("Ready to collect (1)"); game.Run(0.1f);
        ClickStarting("<b>Bring 5 "); game.Run(0.1f);
        TestGame.Click("Collect deliveries / returned supplies"); game.Run(0.1f);
        Assert.Equal(5, Count(TestGame.Player.GetInventory(), "Wood"));
        // Collecting moves all 5 delivered Wood to the player and leaves none in the board
        // container.
        Assert.Equal(0, Count(board.GetComponent<Container>().GetInventory(), "Wood"));
    }

    // J17: a board service job (refuel) composed at the board, supplied there and done by a resident.
    [Fact]
    public void AResidentFeedsAFireForABoardJobWithFuelSuppliedAtTheBoard()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var fire = TestGame.Build("fire_pit", new Vector3(4f, 0f, 4f)).GetComponent<ZNetView>();
        // The player carries the fuel, which is supplied at the board after posting.
        TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
        var board = BoardWithCoins(game, 20);
        // Reads the fire's current fuel from its network data, as a baseline for the rise checked
        // at the end.
        float fuel = fire.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        TestGame.Click("Create request"); game.Run(0.1f);
        TestGame.Click("Refuel"); game.Run(0.1f);
        // A row starting with "> $piece_firepit" is absent until the fire pit target has been
        // picked, and present afterwards.
        Assert.False(ShownStarting("> $piece_firepit"));
        ClickStarting("$piece_firepit | "); game.Run(0.1f);
        Assert.True(ShownStarting("> $piece_firepit"));
        // A single +1 ends with a job quantity of 2 in the assertion below, so the quantity starts
        // at 1.
        TestGame.Click("+1"); game.Run(0.1f);
        TestGame.Click("Next: payment and review"); game.Run(0.1f);
        ClickStarting("Post request | reserve "); game.Run(0.1f);
        var job = Assert.Single(TestGame.Family.Requests);
        // The target is checked by its settlement key, the same key Settlement.Key gives for the
        // fire's ZNetView.
        Assert.Equal(("Refuel", "Wood", 2, Settlement.Key(fire)), (job.Task, job.Item, job.Quantity, job.Target.Key));
        TestGame.Click("Supply up to 2 $item_wood"); game.Run(0.1f);
        // Supplying moves the 2 logs from the player into the board: 10 - 2 = 8.
        Assert.Equal(8, Count(TestGame.Player.GetInventory(), "Wood"));
        // Closes the board panel before the resident starts working.
        TestGame.Plugin.Panel = false;

        var worker = Spouse();
        Assert.True(RunUntil(game, () => job.Settled, 25f), "State " + job.State + ", status " + worker.WorkStatus);
        Assert.Equal((worker.Person.Id, 2), (job.Worker, job.Delivered));
        // Fuel must rise by about the 2 logs. The range stops just under 2 to allow for small
        // losses during the run.
        Assert.InRange(fire.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) - fuel, 1.9f, 2f);
        Assert.Equal(job.RewardQuantity, Count(worker.PersonalInventory, "Coins"));
        // Both supplied logs were taken out of the board; none remain in it.
        Assert.Equal(0, Count(board.GetComponent<Container>().GetInventory(), "Wood"));
    }

    // J17/J22/J23: a board job plants a food farm marker's crop: on ground the player tilled with the
    // cultivator, a resident with her own cultivator plants the seeds supplied at the board.
    [Fact]
    public void AResidentPlantsAFarmMarkersCropForABoardJob()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var farm = TestGame.Build(FarmMarker.FoodPrefab, new Vector3(6f, 0f, 0f)).GetComponent<FarmMarker>();
        // Takes the cultivator's build piece that carries a TerrainOp, the one that works the
        // ground.
        var till = ZNetScene.instance.GetPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
            .Single(p => p.GetComponent<TerrainOp>());
        // A paint radius of 7 makes one placement cover the farm area around the marker.
        till.GetComponent<TerrainOp>().m_settings.m_paintRadius = 7f;
        // Placing the piece at the farm's position works the ground there before any planting.
        UnityEngine.Object.Instantiate(till, farm.transform.position, Quaternion.identity);
        TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CarrotSeeds"), 5);
        var board = BoardWithCoins(game, 20);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        TestGame.Click("Create request"); game.Run(0.1f);
        TestGame.Click("Plant"); game.Run(0.1f);
        ClickStarting("Food farm"); game.Run(0.1f);
        TestGame.Click("Next: payment and review"); game.Run(0.1f);
        ClickStarting("Post request | reserve "); game.Run(0.1f);
        var job = Assert.Single(TestGame.Family.Requests);
        // The job's seed type and quantity of 5 come from what the player carries.
        Assert.Equal(("Plant", "CarrotSeeds", 5), (job.Task, job.Item, job.Quantity));
        TestGame.Click("Supply up to 5 $item_carrotseeds"); game.Run(0.1f);
        TestGame.Plugin.Panel = false;

        var worker = Spouse();
        // The resident is given a cultivator and the gear is applied, so the tool is in use before
        // the job runs.
        worker.Person.Wear("Tool", "Cultivator", 1); worker.ApplyGear();
        // Planting takes longer than hauling, so this budget is 60 seconds.
        Assert.True(RunUntil(game, () => job.Settled, 60f), "State " + job.State + ", status " + worker.WorkStatus);
        // All 5 seeds grew into plants that FamilyFarming.At maps to this farm marker.
        Assert.Equal(5, SceneIndex.Get<Plant>().Count(p => FamilyFarming.At(p.transform.position) == farm));
    }

    // J18: a resident's own help request and service offer; the player hires them at the board.
    [Fact]
    public void AResidentPostsTheirOwnRequestAndAnOfferThatThePlayerHiresAtTheBoard()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 100);
        var resident = Spouse();
        var family = TestGame.Family;
        // The resident posts both a request and a service offer without any player input; the test
        // waits for the offer to appear.
        Assert.True(RunUntil(game, () => family.ServiceOffers.Count > 0, 20f), resident.WorkStatus);
        var own = Assert.Single(family.Requests);
        // The resident's own request is an Equipment request, with the resident as employer.
        Assert.Equal(("Equipment", resident.Person.Id, "Open"), (own.Task, own.Employer, own.State));
        var offer = Assert.Single(family.ServiceOffers);
        Assert.Equal(resident.Person.Id, offer.Person);

        // Drops loose goods of the offer's prefab and count near the board before the hire.
        Drop(offer.Item, offer.Quantity, new Vector3(6f, 0f, -4f));
        game.Run(3.1f);
        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        TestGame.Click("Offers"); game.Run(0.1f);
        ClickStarting(resident.Person.Name + " | "); game.Run(0.1f);
        // The hire caption carries the resident's name and the offer's price in coins.
        TestGame.Click("Hire " + resident.Person.Name + " | reserve " + offer.Price + " coins"); game.Run(0.1f);

        // Hiring uses up the offer and turns it into a second request, already Accepted, with the
        // resident as worker.
        Assert.Empty(family.ServiceOffers);
        var hire = family.Requests.Single(q => q != own);
        Assert.Equal(("Accepted", resident.Person.Id, offer.Item, offer.Quantity), (hire.State, hire.Worker, hire.Item, hire.Quantity));
        // The offer's price is held in escrow and taken from the player: 100 - price.
        Assert.Equal(offer.Price, hire.Escrow.Sum(i => i.Stack));
        Assert.Equal(100 - offer.Price, Count(TestGame.Player.GetInventory(), "Coins"));
    }

    // J18: a resident wears the armour the player brought for their help request.
    [Fact]
    public void AResidentWearsTheArmourThePlayerBroughtForTheirHelpRequest()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("ArmorLeatherChest"), 1);
        // Zero coins: this help request pays nothing, so no money is needed.
        var board = BoardWithCoins(game, 0);
        var resident = Spouse();
        var family = TestGame.Family;
        Assert.True(RunUntil(game, () => family.Requests.Count > 0, 10f), resident.WorkStatus);
        var help = Assert.Single(family.Requests);
        // The resident asks for the very chest piece the player carries, with a reward of 0.
        Assert.Equal(("Equipment", "ArmorLeatherChest", 0), (help.Task, help.Item, help.RewardQuantity));

        Assert.True(TestGame.Use(board));
        game.Run(0.1f);
        ClickStarting("<b>Help wanted: 1 "); game.Run(0.1f);
        TestGame.Click("Volunteer to help"); game.Run(0.1f);
        // Delivering from the player's inventory completes the request at once and takes the
        // armour.
        TestGame.Click("Deliver goods from my inventory"); game.Run(0.1f);
        Assert.Equal("Completed", help.State);
        Assert.Equal(0, Count(TestGame.Player.GetInventory(), "ArmorLeatherChest"));
        TestGame.Plugin.Panel = false;

        // Puts the resident 1 m from the board and calls Visit directly, without waiting for them
        // to walk there.
        resident.transform.position = board.transform.position + Vector3.forward;
        EquipmentRequests.Visit(resident, board);
        Assert.Equal("ArmorLeatherChest", resident.Person.Worn("Chest")?.Prefab);
        // After wearing the armour the resident posts no new request for the same item.
        Assert.DoesNotContain(family.Requests, q => q != help && q.Item == "ArmorLeatherChest");
    }

    // J19: treasury chosen on the Arrivals page pays an unrelated follower daily until it runs dry.
    [Fact]
    public void AnUnrelatedFollowerIsPaidDailyFromTheTreasuryAndGoesHomeWhenItRunsDry()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f)).GetComponent<SummonAltar>();
        var chest = TestGame.Build("piece_chest_wood", new Vector3(-2f, 0f, 0f)).GetComponent<Container>();
        TestGame.Plugin.StartFamily();
        var family = TestGame.Family;
        // A settler who is not part of the household, so the follow conversation offers a wage.
        var settler = family.WelcomeSettler(0, TestGame.Plugin.WorldDays);
        settler.Affection = 30;
        TestGame.Plugin.RefreshActors();
        var actor = TestGame.Plugin.Actors[settler.Id];
        game.Run(3.1f);
        Assert.True(TestGame.Use(altar));
        game.Run(0.1f);
        // The treasury is chosen at the altar and saved by the settlement key of the chest.
        TestGame.Click("Use piece_chest_wood as treasury"); game.Run(0.1f);
        Assert.Equal(Settlement.Key(chest), family.Treasury.Key);
        TestGame.Plugin.Panel = false;

        // The daily wage is computed the same way the runtime computes it, and the chest is seeded
        // with exactly two days' pay.
        int due = ExpeditionTrust.Daily(settler, family.ActiveId, "Meadows", WageTreasury.Daily);
        chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 2 * due);
        // With 10-second days, each 12-second wait below covers a day change. The meal keeps the
        // settler willing to act.
        EnvMan.instance.m_dayLengthSec = 10; settler.LastMealDay = TestGame.Plugin.WorldDays;
        TestGame.Plugin.GetComponent<CompanionConversation>().OpenCommands(actor); game.Run(0.1f);
        ClickStarting("Would you follow me?"); game.Run(0.1f);
        // The caption names the region limit and the daily wage.
        TestGame.Click("Up to Meadows — " + due + " Coins/day"); game.Run(0.1f);
        Assert.Equal("Follow", settler.Order);
        // The first day's wage is paid at once: chest and settler each hold one day's pay.
        Assert.Equal((due, due), (Count(chest.GetInventory(), "Coins"), Count(actor.PersonalInventory, "Coins")));
        Assert.True(settler.HireUntil > TestGame.Plugin.WorldDays);

        Assert.True(RunUntil(game, () => Count(actor.PersonalInventory, "Coins") == 2 * due, 12f));
        // The second day's wage empties the chest, and the settler has been paid twice.
        Assert.Equal(0, Count(chest.GetInventory(), "Coins"));
        // With the treasury empty the settler's order turns to Home, and they keep the two wages
        // already paid.
        Assert.True(RunUntil(game, () => settler.Order == "Home", 12f));
        Assert.Equal(2 * due, Count(actor.PersonalInventory, "Coins"));
    }

    // J16: Post refusals, and Claim's payment and refund branches after a cancel of half-done work.
    [Fact]
    public void ClaimPaysTheWorkersShareOnceAndCancelRefundsOnlyTheRest()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var board = BoardWithCoins(game, 30);
        var storage = board.GetComponent<Container>();
        var player = TestGame.Player.GetInventory();
        // A chest 20 m from the board, used below as storage that Post refuses.
        var far = TestGame.Build("piece_chest_wood", new Vector3(0f, 0f, 20f)).GetComponent<Container>();
        // A reward of 31 with only 30 coins is refused.
        Assert.Throws<InvalidOperationException>(() => VillageRequestRuntime.Post(board, storage, "Wood", 40, "Coins", 31));
        // Storage 20 m away is refused. Both refusals leave no request and take no coins.
        Assert.Throws<InvalidOperationException>(() => VillageRequestRuntime.Post(board, far, "Wood", 40, "Coins", 10));
        Assert.Empty(TestGame.Family.Requests);
        Assert.Equal(30, Count(player, "Coins"));

        var request = VillageRequestRuntime.Post(board, storage, "Wood", 40, "Coins", 10);
        // Posting a reward of 10 leaves 30 - 10 = 20.
        Assert.Equal(20, Count(player, "Coins"));
        // While it holds escrow, the board cannot be removed.
        Assert.False(board.GetComponent<WearNTear>().CanBeRemoved());
        request.Accept("absent worker", 0);
        // A worker who is not in the world has delivered 20 of the 40 Wood, half the work.
        request.RecordDelivery("absent worker", 20);
        VillageRequestRuntime.Cancel(request);
        // Cancelling after half the work splits the 10 coins: 5 are refunded, and 5 stay in escrow
        // as the worker's share. Nothing has been paid yet.
        Assert.Equal((5, 0, 5), (request.Refunded, request.Paid, request.Escrow.Sum(i => i.Stack)));
        Assert.Equal(25, Count(player, "Coins"));
        // Claiming into the player's inventory with the flag set yields nothing; the worker's 5
        // stay in escrow.
        Assert.Equal(0, VillageRequestRuntime.Claim(request, player, true));

        var full = new Inventory("Full purse", null, 1, 1);
        full.AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
        // An inventory with no free slot receives nothing, and the escrow is kept.
        Assert.Equal(0, VillageRequestRuntime.Claim(request, full, false));
        var purse = new Inventory("Purse", null, 2, 1);
        Assert.Equal(5, VillageRequestRuntime.Claim(request, purse, false));
        // The 5 coins are paid once; a second claim returns 0.
        Assert.Equal(0, VillageRequestRuntime.Claim(request, purse, false));
        Assert.Equal(5, Count(purse, "Coins"));
        Assert.True(request.Settled);
        Assert.Empty(request.Escrow);
        // With the escrow empty the request is settled, and the board can be removed again.
        Assert.True(board.GetComponent<WearNTear>().CanBeRemoved());
    }

    // J17: RequestEmployment.CanAccept refusals and Accept's protected cargo.
    [Fact]
    public void AResidentRefusesContractsTheyMayNotTake()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        // Loose wood near the board for the contracts below.
        Drop("Wood", 10, new Vector3(6f, 0f, -4f));
        var board = BoardWithCoins(game, 20);
        var worker = Spouse();
        var person = worker.Person;
        game.Run(0.1f);
        var first = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Wood", 5, "Coins", 5);
        var second = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Wood", 5, "Coins", 5);
        // Local helper that drops the refusal reason.
        bool Accepts(VillageRequest q) => RequestEmployment.CanAccept(worker, q, out _);

        // Each refusal is tested alone, and the field is put back before the next one: not
        // working, ordered to Stay, not fed today.
        person.Works = false; Assert.False(Accepts(first)); person.Works = true;
        person.Order = "Stay"; Assert.False(Accepts(first)); person.Order = "Home";
        person.LastMealDay = -1; Assert.False(Accepts(first)); person.LastMealDay = TestGame.Plugin.WorldDays;
        Assert.True(RequestEmployment.CanAccept(worker, first, out var reason), reason);

        // Wood already in the pack when accepting is recorded as ProtectedCargo, so these 3 do not
        // count as deliveries.
        worker.Pack.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 3);
        Assert.True(RequestEmployment.Accept(worker, first, out reason), reason);
        Assert.Equal((person.Id, 3), (first.Worker, first.ProtectedCargo));
        Assert.False(Accepts(first));
        // A worker holding one contract may take neither that contract again nor another one.
        Assert.False(Accepts(second));
        first.RecordDelivery(person.Id, 5);
        // A finished delivery alone does not free the worker; the payment must be claimed first.
        Assert.False(Accepts(second));
        Assert.Equal(5, VillageRequestRuntime.Claim(first, worker.PersonalInventory));
        Assert.True(Accepts(second));
    }

    // J19: WageRecovery projections and their restore.
    [Fact]
    public void AWageSnapshotIgnoresSlotsAndRestoringItNeverOverfills()
    {
        using var game = new TestGame();
        GameObject coins = ZNetScene.instance.GetPrefab("Coins"), wood = ZNetScene.instance.GetPrefab("Wood");
        var one = new Inventory("One", null, 4, 1);
        one.AddItem(coins, 30); one.AddItem(wood, 5);
        var other = new Inventory("Other", null, 4, 1);
        other.AddItem(wood, 5);
        var split = other.AddItem(coins, 20).Clone();
        // Adds 10 coins as a second stack in slot (3, 0), so this inventory holds 30 coins split
        // across two stacks.
        other.AddItem(split, 10, 3, 0);
        Assert.Equal(2, other.GetAllItems().Count(i => i.m_shared.m_name == "$item_coins"));
        // Two stacks of 20 and 10 give the same projection as one stack of 30, so projections
        // ignore slots and stack splits.
        Assert.Equal(WageRecovery.Projection(one), WageRecovery.Projection(other));
        // With the flag set, the projection leaves out Wood.
        Assert.DoesNotContain("Wood", WageRecovery.Projection(one, true));

        var small = new Inventory("Small", null, 1, 1);
        small.AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
        string before = WageRecovery.Projection(small);
        // Restoring into a full 1x1 inventory throws, and the inventory is left exactly as it was.
        Assert.Throws<InvalidOperationException>(() => WageRecovery.RestoreProjection(small, WageRecovery.Projection(one)));
        Assert.Equal(before, WageRecovery.Projection(small));

        var treasury = new Inventory("Treasury", null, 4, 1);
        treasury.AddItem(wood, 3); treasury.AddItem(coins, 1);
        WageRecovery.RestoreProjection(treasury, WageRecovery.Projection(one, true), true);
        // The treasury ends with exactly 30 coins, not the 31 an addition would give, and its 3
        // Wood are untouched.
        Assert.Equal((3, 30), (Count(treasury, "Wood"), Count(treasury, "Coins")));
    }
}

/*
 * Checks the notice board's rule types on hand-built requests, board records, families and wage
 * entries, so each rule runs without a game session. Two helpers build a delivery request and a
 * board job whose escrow already covers the reward. Most tests move these through Accept,
 * RecordDelivery, Cancel or Validate and assert the state, payout and refusals. The theories start
 * from a record that validates, break one field for each fault name, and expect
 * InvalidOperationException. The last test writes a wage journal into a fresh temporary folder and
 * deletes that folder in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZalvaTor;

// The rules under the notice board, contracts and wages, checked without a game session.
public class BoardRulesTests
{
    // A posted 40-Wood delivery at a board, its 10-Coin reward held in escrow, as the ledger stores it.
    static VillageRequest Request(int quantity = 40, int reward = 10) => new VillageRequest
    {
        Board = new HomeFixture { Key = "board" }, Chest = new HomeFixture { Key = "chest" },
        Item = "Wood", Quantity = quantity, Reward = "Coins", RewardQuantity = reward,
        Escrow = { new PackItem { Prefab = "Coins", Stack = reward } },
    };

    /// <summary>
    /// Builds a board job aimed at a target fixture keyed by the given string, with a 5-Coin reward
    /// fully escrowed. Passing an empty key gives a job whose target key is blank.
    /// </summary>
    static VillageRequest Job(string task, string item, int quantity = 1, string target = "target") => new VillageRequest
    {
        Task = task, Item = item, Quantity = quantity, Target = new HomeFixture { Key = target },
        Board = new HomeFixture { Key = "board" }, Chest = new HomeFixture { Key = "chest" },
        Reward = "Coins", RewardQuantity = 5, Escrow = { new PackItem { Prefab = "Coins", Stack = 5 } },
    };

    // J16/J17: VillageRequest.Accept and RecordDelivery refusals and completion.
    [Fact]
    public void ARequestTakesDeliveriesOnlyFromItsWorkerUpToItsQuota()
    {
        // An employer with a project makes this a resident's request, so the employer itself must
        // not take it.
        var q = Request();
        q.Employer = "resident"; q.Project = "home";
        // The three refusals are a blank worker, the employer as its own worker, and a negative
        // count of protected cargo; none of them may move the request out of Open.
        Assert.Throws<InvalidOperationException>(() => q.Accept(" ", 0));
        Assert.Throws<InvalidOperationException>(() => q.Accept("resident", 0));
        Assert.Throws<InvalidOperationException>(() => q.Accept("worker", -1));
        Assert.Equal("Open", q.State);
        // A successful Accept stores the cargo count given here but leaves ProtectionRecorded
        // false until RememberCargo runs.
        q.Accept("worker", 5);
        Assert.Equal(("Accepted", 5, false), (q.State, q.ProtectedCargo, q.ProtectionRecorded));
        // Once a worker holds the request, a second worker is refused.
        Assert.Throws<InvalidOperationException>(() => q.Accept("other", 0));

        // Deliveries are refused from anyone but the worker, for zero, and for more than the 40
        // still owed.
        Assert.Throws<InvalidOperationException>(() => q.RecordDelivery("other", 1));
        Assert.Throws<InvalidOperationException>(() => q.RecordDelivery("worker", 0));
        Assert.Throws<InvalidOperationException>(() => q.RecordDelivery("worker", 41));
        // Nothing is earned while the quota is short. The last unit completes the request with the
        // full 10 earned and nothing refunded, and after that further deliveries and cancelling
        // are both refused.
        q.RecordDelivery("worker", 39);
        Assert.Equal(("Accepted", 0), (q.State, q.Earned));
        q.RecordDelivery("worker", 1);
        Assert.Equal(("Completed", 10, 0), (q.State, q.Earned, q.Refund));
        Assert.Throws<InvalidOperationException>(() => q.RecordDelivery("worker", 1));
        Assert.Throws<InvalidOperationException>(() => q.Cancel());
    }

    // J16: VillageRequest.Earned and Refund on cancellation, and Settled.
    [Theory]
    [InlineData(10, 40, 7, 1, 9)]
    [InlineData(10, 40, 0, 0, 10)]
    [InlineData(1000, 1000, 999, 999, 1)]
    public void CancellingPaysTheDeliveredShareAndRefundsTheRest(int reward, int quantity, int delivered, int earned, int refund)
    {
        // Traced for the first row: 7 of 40 delivered against a 10-Coin reward gives 10 × 7 / 40 =
        // 1.75, paid as 1 with 9 refunded. The last row shows the share rounds down even at 999 of
        // 1000.
        var q = Request(quantity, reward);
        q.Accept("worker", 0);
        if (delivered > 0) q.RecordDelivery("worker", delivered);
        // Before cancelling, a partial delivery earns nothing and refunds nothing.
        Assert.Equal((0, 0), (q.Earned, q.Refund));
        q.Cancel();
        Assert.Equal(("Cancelled", earned, refund), (q.State, q.Earned, q.Refund));
        // Settled stays false until Paid and Refunded are set to exactly the earned and refunded
        // amounts.
        Assert.False(q.Settled);
        q.Paid = earned; q.Refunded = refund;
        Assert.True(q.Settled);
    }

    // J17: VillageRequest.RememberCargo and CollectionNeeded protect cargo carried before the contract.
    [Fact]
    public void CargoCarriedBeforeTheContractIsProtectedFromDelivery()
    {
        var q = Request();
        // With nothing accepted and no cargo, no collection is needed.
        Assert.Equal(0, q.CollectionNeeded(0));
        q.Accept("worker", 20);
        // Only the worker can record cargo. The first recording keeps only the item the request
        // wants, so the 9 Stone is dropped.
        Assert.False(q.RememberCargo("other", Array.Empty<PackItem>()));
        Assert.True(q.RememberCargo("worker", new[] { new PackItem { Prefab = "Wood", Stack = 25 }, new PackItem { Prefab = "Stone", Stack = 9 } }));
        Assert.Equal(25, q.ProtectedCargo);
        Assert.Equal("Wood", Assert.Single(q.ProtectedItems).Prefab);
        // A second recording returns false and leaves the protected 25 unchanged, even though a
        // larger stack is offered.
        Assert.False(q.RememberCargo("worker", new[] { new PackItem { Prefab = "Wood", Stack = 50 } }));
        Assert.Equal(25, q.ProtectedCargo);
        // These expected values treat the protected 25 as excluded. Carrying 10 leaves all 40 to
        // collect; carrying 55 counts 55 − 25 = 30, so 10 remain; carrying 90 covers the quota.
        Assert.Equal(40, q.CollectionNeeded(10));
        Assert.Equal(10, q.CollectionNeeded(55));
        Assert.Equal(0, q.CollectionNeeded(90));

        var bad = Request();
        bad.Accept("worker", 3);
        // An empty stack in the remembered cargo is rejected rather than ignored.
        Assert.Throws<InvalidOperationException>(() => bad.RememberCargo("worker", new[] { new PackItem { Prefab = "Wood", Stack = 0 } }));
    }

    // J16: VillageRequest.Validate refuses a saved request that does not add up.
    [Theory]
    [InlineData("escrow short of the unpaid reward")]
    [InlineData("open with a worker")]
    [InlineData("completed short of the quota")]
    [InlineData("paid before it was earned")]
    [InlineData("hunt outside a notice contract")]
    [InlineData("escort longer than fifteen minutes")]
    [InlineData("reward that is not a reward item")]
    [InlineData("employer without a project")]
    [InlineData("employer paying in berries")]
    [InlineData("unknown delivery item")]
    public void ValidateRefusesARequestThatDoesNotAddUp(string fault)
    {
        var q = Request();
        // The unbroken request must pass first, so each failure below comes from the single field
        // changed for that fault.
        q.Validate();
        switch (fault)
        {
            case "escrow short of the unpaid reward": q.Escrow[0].Stack = 9; break;
            case "open with a worker": q.Worker = "worker"; break;
            // The worker is set as well, so the only fault left is 39 delivered against a quota of
            // 40.
            case "completed short of the quota": q.Worker = "worker"; q.State = "Completed"; q.Delivered = 39; break;
            // The escrow is cut to 9 along with the payment of 1, so the escrow still adds up and
            // only the payment ahead of earning is at fault.
            case "paid before it was earned": q.Paid = 1; q.Escrow[0].Stack = 9; break;
            case "hunt outside a notice contract": q.HuntLoot = true; q.Item = "RawMeat"; break;
            case "escort longer than fifteen minutes":
                q.NoticeContract = true; q.Purpose = "Notice"; q.Task = "Escort"; q.Item = "Protection"; q.Target = new HomeFixture { Key = "board" };
                // 900 must still validate and 901 must not, so the limit sits exactly at 900.
                q.Quantity = 900; q.Validate(); q.Quantity = 901; break;
            // The escrow item changes with the reward, so the only fault is the reward item
            // itself.
            case "reward that is not a reward item": q.Reward = "Wood"; q.Escrow[0].Prefab = "Wood"; break;
            case "employer without a project": q.Employer = "resident"; break;
            case "employer paying in berries": q.Employer = "resident"; q.Project = "home"; q.Reward = "Raspberry"; q.Escrow[0].Prefab = "Raspberry"; break;
            case "unknown delivery item": q.Item = "Dragonegg"; break;
        }
        // Every case must throw, including the escort case, whose extra Validate call at 900
        // passed.
        Assert.Throws<InvalidOperationException>(() => q.Validate());
    }

    // J17: BoardJobRules.Validate, QueuedBehind and Reconcile.
    [Fact]
    public void BoardJobsAreValidatedQueuedPerTargetAndReconciledFromReceipts()
    {
        // Repair and a single beam must be for one unit each, while the named home build may ask
        // for 20.
        BoardJobRules.Validate(Job("Repair", "Repair"));
        BoardJobRules.Validate(Job("Build", "wood_beam"));
        BoardJobRules.Validate(Job("Build", "FourBedHome", 20));
        // Each job breaks one rule: an unknown task, a Repair or beam build for more than one, an
        // unknown build, an unknown plant item, a blank or NaN target, and a board job tied to an
        // employer's project.
        foreach (var bad in new[] { Job("Dig", "Repair"), Job("Repair", "Repair", 2), Job("Build", "wood_beam", 2), Job("Build", "castle"),
            Job("Plant", "Carrot seeds", 5), Job("Refuel", "Wood", 1, ""), new Func<VillageRequest>(() => { var j = Job("Refuel", "Wood"); j.Target.X = float.NaN; return j; })(),
            new Func<VillageRequest>(() => { var j = Job("Refuel", "Wood"); j.Employer = "resident"; j.Project = "home"; return j; })() })
            Assert.Throws<InvalidOperationException>(() => BoardJobRules.Validate(bad));

        // The two Repairs share the default target, the Refuel has its own target, and the escort
        // also uses the default target but is not queued.
        VillageRequest first = Job("Repair", "Repair"), second = Job("Repair", "Repair"), elsewhere = Job("Refuel", "Wood", 1, "fire"),
            escort = Job("Escort", "Protection"), delivery = Request();
        var all = new[] { first, second, elsewhere, escort, delivery };
        // Only the second Repair waits; the first request at a target is never queued behind
        // itself.
        Assert.Equal(new[] { false, true, false, false, false }, all.Select(q => BoardJobRules.QueuedBehind(q, all)));
        // A cancelled job stops holding the queue, so the next job at that target is free.
        first.Cancel();
        Assert.False(BoardJobRules.QueuedBehind(second, all));

        var plant = Job("Plant", "Carrot", 5);
        // A receipt before acceptance changes nothing.
        BoardJobRules.Reconcile(plant, 3);
        Assert.Equal(0, plant.Delivered);
        plant.Accept("worker", 0);
        // Repeated and lower receipts keep the highest count, so 3, 3 and 2 leave Delivered at 3
        // rather than adding them up.
        BoardJobRules.Reconcile(plant, 3);
        BoardJobRules.Reconcile(plant, 3);
        BoardJobRules.Reconcile(plant, 2);
        Assert.Equal(3, plant.Delivered);
        // A count above the quantity of 5 and a negative count are both refused.
        Assert.Throws<InvalidOperationException>(() => BoardJobRules.Reconcile(plant, 6));
        Assert.Throws<InvalidOperationException>(() => BoardJobRules.Reconcile(plant, -1));
        // A receipt equal to the quantity completes the job.
        BoardJobRules.Reconcile(plant, 5);
        Assert.Equal(("Completed", 5), (plant.State, plant.Delivered));
    }

    // J16: NoticeBoardRules.Visible, Amount, Pages and ClampPage.
    [Fact]
    public void BoardFiltersShowEachRequestToWhoeverMustActOnIt()
    {
        var mine = Request();
        // A delivery request appears on its own board under Available and My requests, is hidden
        // on another board, and appears under the Hunt filter only once HuntLoot is set.
        Assert.True(NoticeBoardRules.Visible(mine, "board", "Available", "All", false));
        Assert.True(NoticeBoardRules.Visible(mine, "board", "My requests", "Gather", false));
        Assert.False(NoticeBoardRules.Visible(mine, "another", "Available", "All", false));
        Assert.False(NoticeBoardRules.Visible(mine, "board", "Available", "Hunt", false));
        mine.HuntLoot = true;
        Assert.True(NoticeBoardRules.Visible(mine, "board", "Available", "Hunt", false));
        Assert.False(NoticeBoardRules.Visible(mine, "board", "Available", "Gather", false));
        // The Recovery view ignores the board key and depends on the last flag.
        Assert.True(NoticeBoardRules.Visible(mine, "", "Recovery", "All", true));
        Assert.False(NoticeBoardRules.Visible(mine, "", "Recovery", "All", false));

        var theirs = Request(); theirs.Employer = "resident"; theirs.Project = "home";
        // Even with that flag, a resident's request stays out of Recovery.
        Assert.False(NoticeBoardRules.Visible(theirs, "", "Recovery", "All", true));
        theirs.Accept("player", 0); theirs.RecordDelivery("player", 40);
        // After the player completes the resident's request, Collect shows it to that player only,
        // and History shows it to anyone.
        Assert.True(NoticeBoardRules.Visible(theirs, "board", "Collect", "All", false, "player"));
        Assert.False(NoticeBoardRules.Visible(theirs, "board", "Collect", "All", false, "someone"));
        Assert.True(NoticeBoardRules.Visible(theirs, "board", "History", "All", false));

        var cancelled = Request(); cancelled.Cancel();
        // A cancelled request stays under Collect and Current until its refund is recorded.
        // Setting Refunded to the full 10 with nothing earned makes it settled, and it drops out
        // of both.
        Assert.True(NoticeBoardRules.Visible(cancelled, "board", "Collect", "All", false));
        Assert.True(NoticeBoardRules.Visible(cancelled, "board", "Current", "All", false));
        cancelled.Refunded = 10;
        Assert.False(NoticeBoardRules.Visible(cancelled, "board", "Collect", "All", false));
        Assert.False(NoticeBoardRules.Visible(cancelled, "board", "Current", "All", false));

        // Amount clamps to 1 through 1000 and rounds down to the step: 22 with step 4 gives 20,
        // and 1001 with step 3 gives 999. A step of 0 leaves 5 as it is.
        Assert.Equal(new[] { 1, 1000, 20, 999, 5, 1 }, new[] { NoticeBoardRules.Amount(0), NoticeBoardRules.Amount(1001),
            NoticeBoardRules.Amount(22, 4), NoticeBoardRules.Amount(1001, 3), NoticeBoardRules.Amount(5, 0), NoticeBoardRules.Amount(-5) });
        // These counts fit six rows a page, with at least one page even when empty: 12 fills 2
        // pages and 13 needs 3.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { NoticeBoardRules.Pages(0), NoticeBoardRules.Pages(12), NoticeBoardRules.Pages(13) });
        // Seven rows make two pages, so page 9 clamps to index 1 and −1 clamps to 0.
        Assert.Equal((1, 0), (NoticeBoardRules.ClampPage(9, 7), NoticeBoardRules.ClampPage(-1, 7)));
    }

    // J16: NoticeContractRules.StorageRows, Quote, ServeEscort and CanRestore.
    [Fact]
    public void BoardStorageGrowsInBlocksAndQuotesStayWithinBounds()
    {
        // Expected values for growth in blocks: 70 and 5 take an 8-row minimum to 16, 60 and 4
        // stay at 8, and a current 24 is kept.
        Assert.Equal(16, NoticeContractRules.StorageRows(8, 8, 70, 5));
        Assert.Equal(8, NoticeContractRules.StorageRows(8, 8, 60, 4));
        Assert.Equal(24, NoticeContractRules.StorageRows(8, 24, 0, 0));
        // A zero minimum or a negative count is refused. A count past the int range raises
        // OverflowException rather than InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => NoticeContractRules.StorageRows(0, 8, 0, 0));
        Assert.Throws<InvalidOperationException>(() => NoticeContractRules.StorageRows(8, 8, -1, 0));
        Assert.Throws<OverflowException>(() => NoticeContractRules.StorageRows(1, 8, int.MaxValue * 2L, 0));

        // With the same inputs, an Escort quotes 30 and a Delivery quotes 10. The biome index must
        // be below Biomes.Length.
        Assert.Equal(30, NoticeContractRules.Quote("Escort", 5, 2, 2));
        Assert.Equal(10, NoticeContractRules.Quote("Delivery", 5, 2, 2));
        Assert.Equal(1000, NoticeContractRules.Quote("Delivery", 1000, 1000));
        Assert.Throws<InvalidOperationException>(() => NoticeContractRules.Quote("Delivery", 0, 2));
        Assert.Throws<InvalidOperationException>(() => NoticeContractRules.Quote("Escort", 5, 2, NoticeContractRules.Biomes.Length));

        // Fifteen minutes is the inclusive bound, and NaN is refused rather than compared.
        Assert.True(NoticeContractRules.ServeEscort(true, true, true, 15f));
        Assert.False(NoticeContractRules.ServeEscort(true, true, true, 15.1f));
        Assert.False(NoticeContractRules.ServeEscort(true, true, true, float.NaN));
        // Restoring a default record is allowed at 20 but not at 5 when either flag is set.
        Assert.True(NoticeContractRules.CanRestore(new NoticeBoardRecord(), 20f, false, false));
        Assert.False(NoticeContractRules.CanRestore(new NoticeBoardRecord(), 5f, true, false));
        Assert.False(NoticeContractRules.CanRestore(new NoticeBoardRecord(), 5f, false, true));
    }

    // J16/J18: NoticeContractRules.Validate refuses broken board records and service offers.
    [Theory]
    [InlineData("too few storage rows")]
    [InlineData("a board key twice")]
    [InlineData("a board off the map")]
    [InlineData("a pending job twice")]
    [InlineData("two offers by one person")]
    [InlineData("an offer for the wrong item")]
    [InlineData("an offer that expires as it is posted")]
    public void NoticeRegistryValidationRefusesBrokenRecords(string fault)
    {
        // The family starts valid: two distinct boards, one pending job, and offers by different
        // people for the items their roles supply.
        var family = FamilyState.Create(1, "Founder", 0);
        family.NoticeBoards.Add(new NoticeBoardRecord { Key = "a", PendingJobs = { "job" } });
        family.NoticeBoards.Add(new NoticeBoardRecord { Key = "b" });
        family.ServiceOffers.Add(new ServiceOffer { Person = "p1", Board = "a", Role = "Woodcutter", Item = "Wood", Quantity = 40, Price = 20, Posted = 0, Expires = 60 });
        family.ServiceOffers.Add(new ServiceOffer { Person = "p2", Board = "a", Role = "Forage", Item = "Raspberry", Quantity = 10, Price = 20, Posted = 0, Expires = 60 });
        // The unbroken family must validate first, so each case below fails only for its own edit.
        NoticeContractRules.Validate(family);
        switch (fault)
        {
            // Fewer than 8 storage rows is refused, matching the minimum that StorageRows takes
            // above.
            case "too few storage rows": family.NoticeBoards[0].StorageRows = 7; break;
            case "a board key twice": family.NoticeBoards[1].Key = "a"; break;
            case "a board off the map": family.NoticeBoards[1].X = float.NaN; break;
            case "a pending job twice": family.NoticeBoards[0].PendingJobs.Add("job"); break;
            case "two offers by one person": family.ServiceOffers[1].Person = "p1"; break;
            case "an offer for the wrong item": family.ServiceOffers[1].Item = "Wood"; break;
            // An offer whose expiry equals its posting time is refused as already expired.
            case "an offer that expires as it is posted": family.ServiceOffers[1].Expires = 0; break;
        }
        Assert.Throws<InvalidOperationException>(() => NoticeContractRules.Validate(family));
    }

    // J18: EquipmentRequestRules.Funded and FundHelp.
    [Fact]
    public void EquipmentHelpIsFundedOnlyByItsExactPrice()
    {
        // Going only by these values, 14 against 10 counts as funded, 13 does not, and a price of
        // 0 is never funded.
        Assert.True(EquipmentRequestRules.Funded(14, 10));
        Assert.False(EquipmentRequestRules.Funded(13, 10));
        Assert.False(EquipmentRequestRules.Funded(10, 0));
        // The help request starts with no reward, and its board and chest share one key, so
        // FundHelp supplies the whole reward.
        VillageRequest Help() => new VillageRequest
        {
            Task = "Equipment", NoticeContract = true, Purpose = "Notice", Employer = "resident", Project = "equipment:resident",
            Board = new HomeFixture { Key = "board" }, Chest = new HomeFixture { Key = "board" }, Item = "Hammer", Quantity = 1, Reward = "Coins", RewardQuantity = 0,
        };
        var coins = new System.Collections.Generic.List<PackItem> { new PackItem { Prefab = "Coins", Stack = 6 }, new PackItem { Prefab = "Coins", Stack = 4 } };
        // A single 6-Coin stack is too little and berries are not coins. A request that is already
        // accepted cannot be funded either.
        Assert.Throws<InvalidOperationException>(() => EquipmentRequestRules.FundHelp(Help(), coins.Take(1).ToList()));
        Assert.Throws<InvalidOperationException>(() => EquipmentRequestRules.FundHelp(Help(), new() { new PackItem { Prefab = "Raspberry", Stack = 10 } }));
        var accepted = Help(); accepted.Accept("worker", 0);
        Assert.Throws<InvalidOperationException>(() => EquipmentRequestRules.FundHelp(accepted, coins));
        var help = Help();
        // The two stacks together fund 10, after which the request validates. Funding it a second
        // time is refused.
        EquipmentRequestRules.FundHelp(help, coins);
        Assert.Equal(10, help.RewardQuantity);
        help.Validate();
        Assert.Throws<InvalidOperationException>(() => EquipmentRequestRules.FundHelp(help, coins));
    }

    // J18: RemoteOfferRules.Scan and Matches.
    [Fact]
    public void RemoteOfferDiscoveryIsBoundedAndMatchesOnlyTheSameOpenRequest()
    {
        // The scan starts at the offset and wraps modulo the count: from 8 in 10 it yields 8, 9,
        // 0…5, stopping at the batch of 8.
        Assert.Equal(new[] { 8, 9, 0, 1, 2, 3, 4, 5 }, RemoteOfferRules.Scan(10, 8, 8));
        // With fewer entries than the batch, each index appears once. An empty list yields
        // nothing, a batch of 9 or a count of 257 is refused.
        Assert.Equal(new[] { 1, 0 }, RemoteOfferRules.Scan(2, 1, 8));
        Assert.Empty(RemoteOfferRules.Scan(0, 0, 8));
        Assert.Throws<InvalidOperationException>(() => RemoteOfferRules.Scan(10, 0, 9));
        Assert.Throws<InvalidOperationException>(() => RemoteOfferRules.Scan(257, 0, 8));

        var q = Request();
        // The local helper varies one field at a time against the request's own board, chest, task
        // and item.
        bool Matches(string board = "board", string item = "Wood", string task = "Delivery") =>
            RemoteOfferRules.Matches(q, board, "chest", "", task, item, "", "", "Construction");
        Assert.True(Matches());
        Assert.False(Matches(board: "other"));
        Assert.False(Matches(item: "Stone"));
        Assert.False(Matches(task: "Build"));
        // An escrow short of the reward stops matching, and so does a cancelled request, even
        // after the escrow is restored.
        q.Escrow[0].Stack = 9;
        Assert.False(Matches());
        q.Escrow[0].Stack = 10; q.Cancel();
        Assert.False(Matches());
    }

    // J19: HireRules.
    [Fact]
    public void FamilyFollowsFreelyAndOthersOnlyForTheirPaidDay()
    {
        var family = FamilyState.Create(1, "Founder", 0);
        Person spouse = new Person { Name = "Astrid", Model = 1 }, child = new Person { Name = "Ulf", ParentA = family.ActiveId }, stranger = new Person { Name = "Ivar" };
        spouse.Spouse = family.ActiveId; family.Active.Spouse = spouse.Id;
        family.People.AddRange(new[] { spouse, child, stranger });
        // The active person, a spouse linked both ways and a child of the active person count as
        // family; the unrelated person does not.
        Assert.Equal(new[] { true, true, true, false }, new[] { family.Active, spouse, child, stranger }.Select(p => HireRules.FamilyMember(family, p)));
        // Family counts as paid at any time, while others are paid only strictly before HireUntil,
        // so 3.5 itself has run out.
        Assert.True(HireRules.Paid(family, child, 10));
        stranger.HireUntil = 3.5;
        Assert.True(HireRules.Paid(family, stranger, 3.4));
        Assert.False(HireRules.Paid(family, stranger, 3.5));
        // A negative time still gives day 1, and 2.5 moves to 3.5.
        Assert.Equal(new[] { 1d, 3.5d }, new[] { HireRules.NextPaidDay(-5), HireRules.NextPaidDay(2.5) });
        // Mining credit maps NaN, infinity and negatives to 0, caps 10 at 3, and passes 1.5
        // through.
        Assert.Equal(new[] { 0d, 0d, 3d, 0d, 1.5d }, new[] { double.NaN, double.PositiveInfinity, 10, -2, 1.5 }.Select(HireRules.MiningCredit));
    }

    // J19: WageLedger.ApplySide, ValidateReceipt and Validate, and the WageJournal's append, compact and load.
    [Fact]
    public void TheWageJournalReplaysEachSideOnceAndRefusesConflicts()
    {
        var entry = new WageEntry { Sequence = 3, Treasury = "chest", Person = "p", SourceBefore = "10", SourceAfter = "5", WalletBefore = "0", WalletAfter = "5", UntilBefore = 1, UntilAfter = 2 };
        // The side still at its before value is applied. A side already at its after value, or an
        // entry at or below the last applied sequence, is skipped with false.
        Assert.True(WageLedger.ApplySide(2, entry, "10", "10", "5"));
        Assert.False(WageLedger.ApplySide(2, entry, "5", "10", "5"));
        Assert.False(WageLedger.ApplySide(3, entry, "7", "10", "5"));
        // A side that matches neither value under an unapplied sequence is a conflict and throws.
        Assert.Throws<InvalidOperationException>(() => WageLedger.ApplySide(2, entry, "7", "10", "5"));
        // The receipt passes within the range given by the second and third arguments; 4 lies
        // above it and 0 below it.
        WageLedger.ValidateReceipt(3, 3, 1);
        Assert.Throws<InvalidOperationException>(() => WageLedger.ValidateReceipt(4, 3, 1));
        Assert.Throws<InvalidOperationException>(() => WageLedger.ValidateReceipt(0, 3, 1));

        string folder = Path.Combine(Path.GetTempPath(), "zalvator-tests", Guid.NewGuid().ToString("N"));
        try
        {
            // The same two numbers must be passed again to Validate; the call with 8 instead of 9
            // fails.
            var journal = new WageJournal(folder, 7, 9);
            var ledger = journal.Load();
            WageEntry Wage(double from) => new WageEntry { Treasury = "chest", Person = "p", SourceBefore = "10", SourceAfter = "5", WalletBefore = "0", WalletAfter = "5", UntilBefore = from, UntilAfter = from + 1 };
            journal.Append(ledger, Wage(0));
            journal.Append(ledger, Wage(1));
            // Each append takes the next sequence, starting from 1.
            Assert.Equal(new long[] { 1, 2 }, journal.Load().Entries.Select(e => e.Sequence));
            // An entry whose time does not move past its start is refused.
            var stale = Wage(2); stale.UntilAfter = 2;
            Assert.Throws<InvalidOperationException>(() => journal.Append(ledger, stale));
            // Sequences must run without gaps, so changing 2 to 3 fails validation.
            var gap = journal.Load(); gap.Entries[1].Sequence = 3;
            Assert.Throws<InvalidOperationException>(() => gap.Validate(7, 9));
            Assert.Throws<InvalidOperationException>(() => journal.Load().Validate(7, 8));

            // Compacting sets the floor to 1 and keeps only entry 2. The in-memory ledger
            // continues from there, so the next append is 3.
            journal.Compact(ledger, 2, 1);
            var compacted = journal.Load();
            Assert.Equal((1L, 2L), (compacted.Floor, compacted.Entries.Single().Sequence));
            journal.Append(ledger, Wage(2));
            Assert.Equal(3, ledger.Last);

            // Exactly one primary journal file exists. Once it is deleted its .previous copy
            // remains, yet Load still throws.
            string primary = Directory.GetFiles(folder, "*.wages.json").Single();
            File.Delete(primary);
            Assert.True(File.Exists(primary + ".previous"));
            Assert.Throws<InvalidOperationException>(() => journal.Load());
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}

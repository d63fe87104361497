using System;
using System.Linq;
using Xunit;
using ZalvaTor;

// The rules under the expedition, barter, upkeep and farming jobs: pure functions of their inputs.
public class WorkRulesTests
{
    static ExpeditionAgreement Agreement(string state = "Travelling") =>
        new ExpeditionAgreement { Leader = "leader", Worker = "worker", Principal = "leader", State = state };

    static Person Companion() => new Person { Name = "Companion", Courage = 40, Ambition = "Respect" };

    // J20: the first tick beyond the limit only warns; exposure then counts two seconds a tick at
    // most, only while the leader is deep beyond it, and thirty seconds of it end in one breach.
    [Fact]
    public void ExposureDeepBeyondTheLimitTurnsAWarningIntoABreachAfterThirtySeconds()
    {
        var a = Agreement();
        Assert.Equal("Warned", ExpeditionRules.Observe(a, true, false, true, 2));
        Assert.Equal(0, a.ExposureSeconds);
        Assert.Equal("", ExpeditionRules.Observe(a, true, true, false, 2));
        Assert.Equal("", ExpeditionRules.Observe(a, false, true, true, 2));
        Assert.Equal(0, a.ExposureSeconds);
        for (int tick = 0; tick < 14; tick++) Assert.Equal("", ExpeditionRules.Observe(a, true, false, true, 100));
        Assert.Equal(28, a.ExposureSeconds);
        Assert.Equal("Breached", ExpeditionRules.Observe(a, true, false, true, 2));
        Assert.Equal("Refused", a.State);
        Assert.True(a.BreachRecorded);
        Assert.Equal("", ExpeditionRules.Observe(a, true, false, true, 2));
    }

    // J20: a warning clears only after eight unbroken safe seconds (a tick beyond restarts the
    // count), clearing resets exposure; turning back refunds fifteen seconds once per warning.
    [Fact]
    public void AWarningClearsAfterEightUnbrokenSafeSecondsAndTurningBackRefundsOnce()
    {
        var a = Agreement();
        Assert.Throws<InvalidOperationException>(() => ExpeditionRules.TurnBack(a));
        ExpeditionRules.Observe(a, true, false, true, 2);
        for (int tick = 0; tick < 10; tick++) ExpeditionRules.Observe(a, true, false, true, 2);
        ExpeditionRules.TurnBack(a);
        ExpeditionRules.TurnBack(a);
        Assert.Equal(5, a.ExposureSeconds);
        for (int tick = 0; tick < 3; tick++) Assert.Equal("", ExpeditionRules.Observe(a, false, false, false, 2));
        ExpeditionRules.Observe(a, false, true, false, 2);
        Assert.Equal(0, a.SafeSeconds);
        for (int tick = 0; tick < 3; tick++) Assert.Equal("", ExpeditionRules.Observe(a, false, false, false, 2));
        Assert.Equal("Cleared", ExpeditionRules.Observe(a, false, false, false, 2));
        Assert.Equal(("Travelling", 0d, false), (a.State, a.ExposureSeconds, a.TurnBackChosen));
    }

    // J20: an escort sets out only when the agreement is confirmed, both parties are within the
    // limit and at most fifteen metres apart; one already under way goes on.
    [Theory]
    [InlineData("Agreed", true, true, true, 15d, true)]
    [InlineData("Agreed", true, true, true, 15.1d, false)]
    [InlineData("Agreed", true, true, true, double.NaN, false)]
    [InlineData("Agreed", true, true, true, -1d, false)]
    [InlineData("Agreed", false, true, true, 1d, false)]
    [InlineData("Agreed", true, false, true, 1d, false)]
    [InlineData("Agreed", true, true, false, 1d, false)]
    [InlineData("Warned", true, false, false, 100d, true)]
    [InlineData("Refused", true, true, true, 1d, false)]
    public void AnEscortMustersOnlyWhenConfirmedAllowedAndClose(string state, bool confirmed, bool leader, bool worker, double distance, bool musters)
    {
        var a = Agreement(state);
        a.Confirmed = confirmed;
        Assert.Equal(musters, ExpeditionRules.Muster(a, leader, worker, distance));
        if (state == "Agreed") Assert.Equal(musters ? "Travelling" : "Agreed", a.State);
    }

    // J20: a breach needs a warning first and is recorded once; each agreement costs twenty trust
    // once, never below -100; trust of -60 or less refuses only dangers above the Black Forest.
    [Fact]
    public void BreachesAreRecordedOnceAndRepeatedOnesRefuseGreaterDanger()
    {
        Assert.Throws<InvalidOperationException>(() => ExpeditionRules.Refuse(Agreement(), true));
        var quiet = Agreement();
        Assert.False(ExpeditionRules.Refuse(quiet, false));
        Assert.Equal("Refused", quiet.State);
        var warned = Agreement("Warned");
        Assert.True(ExpeditionRules.Refuse(warned, true));
        Assert.False(ExpeditionRules.Refuse(warned, true));

        Person p = Companion();
        var first = Agreement();
        Assert.True(ExpeditionTrust.Breach(p, first));
        Assert.False(ExpeditionTrust.Breach(p, first));
        Assert.True(ExpeditionTrust.Breach(p, Agreement()));
        var bond = ExpeditionTrust.Find(p, "leader");
        Assert.Equal((-40, 2, 2), (bond.Trust, bond.Breaches, p.BrokenExpeditionPromises));
        Assert.Equal("", ExpeditionTrust.Refusal(p, "leader", "Swamp"));
        ExpeditionTrust.Breach(p, Agreement());
        Assert.Equal("", ExpeditionTrust.Refusal(p, "leader", "BlackForest"));
        Assert.NotEqual("", ExpeditionTrust.Refusal(p, "leader", "Swamp"));
        Assert.Equal("", ExpeditionTrust.Refusal(p, "someone else", "Swamp"));
        for (int i = 0; i < 5; i++) ExpeditionTrust.Breach(p, Agreement());
        Assert.Equal(-100, bond.Trust);
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.Breach(p, new ExpeditionAgreement { Leader = "leader", Worker = "worker", Principal = p.Id }));
    }

    // J20: an outing is honoured after five minutes of moving service that met danger; the memory is
    // kept each time, but trust (+5) and courage (+1) rise at most once in twenty minutes.
    [Fact]
    public void HonouredOutingsNeedServiceAndDangerAndRaiseTrustOnlyAfterACooldown()
    {
        Person p = Companion();
        var a = Agreement();
        for (int tick = 0; tick < 149; tick++) ExpeditionTrust.Accrue(a, 5, 3, false);
        ExpeditionTrust.Accrue(a, 2, 0.4, true);
        ExpeditionTrust.Accrue(a, 2, 9, true);
        Assert.Equal((298d, false), (a.ServiceSeconds, a.EncounteredDanger));
        Assert.False(ExpeditionTrust.Finish(p, a, 100));
        ExpeditionTrust.Accrue(a, 2, 3, true);
        Assert.True(ExpeditionTrust.Finish(p, a, 100));
        Assert.False(ExpeditionTrust.Finish(p, a, 5000));
        var bond = ExpeditionTrust.Find(p, "leader");
        Assert.Equal((5, 1, 41), (bond.Trust, bond.Honoured, p.Courage));

        var soon = Agreement(); soon.ServiceSeconds = 300; soon.EncounteredDanger = true;
        Assert.False(ExpeditionTrust.Finish(p, soon, 1299));
        Assert.Equal(2, p.ExpeditionMemories.Count("Outing"));
        var later = Agreement(); later.ServiceSeconds = 300; later.EncounteredDanger = true;
        Assert.True(ExpeditionTrust.Finish(p, later, 1300));
        Assert.Equal((10, 2), (bond.Trust, bond.Honoured));

        var idle = Agreement("Warned");
        ExpeditionTrust.Accrue(idle, 2, 3, true);
        Assert.Equal(0, idle.ServiceSeconds);
    }

    // J19/J20: the daily wage adds half the basic wage per danger rank, a tenth of any negative trust,
    // one loyalty coin per three honoured outings (at most three) and half again for the ambitious;
    // a raise mid-day is charged for the remaining share of the day, at least one coin.
    [Fact]
    public void ExpeditionWagesGrowWithDangerDistrustLoyaltyAndAmbition()
    {
        Person p = Companion();
        Assert.Equal(10, ExpeditionTrust.Daily(p, "leader", "Meadows", 10));
        p.ExpeditionRelationships.Add(new ExpeditionRelationship { Leader = "leader", Trust = -30 });
        Assert.Equal(23, ExpeditionTrust.Daily(p, "leader", "Swamp", 10));
        p.ExpeditionRelationships[0].Honoured = 4;
        Assert.Equal(24, ExpeditionTrust.Daily(p, "leader", "Swamp", 10));
        p.ExpeditionRelationships[0].Honoured = 30;
        Assert.Equal(26, ExpeditionTrust.Daily(p, "leader", "Swamp", 10));
        p.Ambition = "Wealth";
        Assert.Equal(31, ExpeditionTrust.Daily(p, "leader", "Swamp", 10));
        Assert.Equal(1, ExpeditionTrust.Daily(p, "leader", "BlackForest", 1) - ExpeditionTrust.Daily(p, "leader", "Meadows", 1));
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.Daily(p, "leader", "Ocean", 10));
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.Daily(p, "leader", "Meadows", 0));

        Person q = Companion();
        Assert.Equal(4, ExpeditionTrust.TopUp(q, "leader", "BlackForest", "Swamp", 14, .5));
        Assert.Equal(1, ExpeditionTrust.TopUp(q, "leader", "BlackForest", "Swamp", 14, 0));
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.TopUp(q, "leader", "Swamp", "Swamp", 14, .5));
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.TopUp(q, "leader", "Swamp", "BlackForest", 14, .5));
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.TopUp(q, "leader", "BlackForest", "Swamp", 14, 1.5));
    }

    // J20: only an unresolved warning can be renegotiated, and only upwards; the new limit starts a
    // fresh warning window.
    [Fact]
    public void OnlyAnUnresolvedWarningCanBeRaisedToAHigherDanger()
    {
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.Raise(Agreement(), "Swamp"));
        var a = Agreement("Warned");
        a.Danger = "BlackForest"; a.ExposureSeconds = 12; a.SafeSeconds = 3; a.TurnBackChosen = true;
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.Raise(a, "BlackForest"));
        Assert.Throws<InvalidOperationException>(() => ExpeditionTrust.Raise(a, "Meadows"));
        ExpeditionTrust.Raise(a, "Swamp");
        Assert.Equal(("Swamp", "Travelling", 0d, 0d, false), (a.Danger, a.State, a.ExposureSeconds, a.SafeSeconds, a.TurnBackChosen));
    }

    // J20/J36: a saved agreement outside what the rules produce is refused on load.
    [Theory]
    [InlineData("notice without contract")]
    [InlineData("contract without notice")]
    [InlineData("unknown biome")]
    [InlineData("unknown state")]
    [InlineData("leader is worker")]
    [InlineData("exposure over thirty")]
    [InlineData("safe over eight")]
    [InlineData("breach while travelling")]
    [InlineData("endless service")]
    [InlineData("bad id")]
    public void ASavedAgreementOutsideTheRulesIsRefused(string fault)
    {
        var a = Agreement();
        a.Validate();
        switch (fault)
        {
            case "notice without contract": a.Source = "Notice"; break;
            case "contract without notice": a.Contract = "request"; break;
            case "unknown biome": a.Danger = "Ocean"; break;
            case "unknown state": a.State = "Lost"; break;
            case "leader is worker": a.Worker = a.Leader; break;
            case "exposure over thirty": a.ExposureSeconds = 30.5; break;
            case "safe over eight": a.SafeSeconds = 8.5; break;
            case "breach while travelling": a.BreachRecorded = true; break;
            case "endless service": a.ServiceSeconds = double.PositiveInfinity; break;
            case "bad id": a.Id = "not-a-guid"; break;
        }
        Assert.Throws<InvalidOperationException>(a.Validate);
    }

    // J20: each event is remembered once; like events within a minute of the last merge into one
    // entry, totals count every event, and the newest three are told first.
    [Fact]
    public void ExpeditionMemoriesCountEachEventOnceAndMergeCloseRepeats()
    {
        var book = new ExpeditionMemoryBook();
        Assert.Equal("We have no shared expedition memories yet.", book.Summary());
        Assert.True(book.Record("a", "Battle", "", "Meadows", "Greyling", 10));
        Assert.False(book.Record("a", "Battle", "", "Meadows", "Greyling", 20));
        Assert.True(book.Record("b", "Battle", "", "Meadows", "Greyling", 40));
        Assert.True(book.Record("c", "Battle", "", "Meadows", "Greyling", 95));
        Assert.True(book.Record("d", "Battle", "", "Meadows", "Greyling", 160));
        Assert.True(book.Record("e", "Battle", "", "Meadows", "Troll", 170));
        Assert.Equal(new[] { 3, 1, 1 }, book.Recent.Select(m => m.Count));
        Assert.Equal(5, book.Count("Battle"));
        Assert.Equal(1, book.Confidence);
        book.Record("f", "NearDeath", "", "Swamp", "", 200);
        Assert.Equal(0, book.Confidence);
        Assert.StartsWith("A close brush with death in Swamp.\nFacing Troll in Meadows.", book.Summary());
        Assert.Throws<InvalidOperationException>(() => book.Record("g", "Picnic", "", "Meadows", "", 1));
        Assert.Throws<InvalidOperationException>(() => book.Record("g", "Battle", "", "Meadows", "", -1));
        book.Validate();
    }

    // J20: willingness rises with courage, adventure and a trusted leader, and falls with age, young
    // children and grief; the refusal names the first reason and the safest acceptable biome.
    [Fact]
    public void ACompanionsDangerLimitFollowsCourageFamilyAgeGriefAndTrust()
    {
        FamilyState f = FamilyState.Create(1, "Founder", 0);
        Person p = Companion();
        f.People.Add(p);
        Assert.Equal(3, ExpeditionPersonality.Limit(f, p, "leader"));
        Assert.Equal("", ExpeditionPersonality.Refusal(f, p, "leader", "Mountain"));
        Assert.StartsWith("That danger is beyond my courage and experience. Agree to Mountain or safer",
            ExpeditionPersonality.Refusal(f, p, "leader", "Plains"));
        p.ExpeditionRelationships.Add(new ExpeditionRelationship { Leader = "leader", Trust = 40 });
        Assert.Equal(4, ExpeditionPersonality.Limit(f, p, "leader"));
        p.Age = 60;
        Assert.Equal(3, ExpeditionPersonality.Limit(f, p, "leader"));
        p.Age = 30;
        var older = new Person { Age = 8, ParentA = p.Id };
        f.People.Add(older);
        Assert.Equal(3, ExpeditionPersonality.Limit(f, p, "leader"));
        f.People.Add(new Person { Age = 2, ParentB = p.Id });
        Assert.Equal(2, ExpeditionPersonality.Limit(f, p, "leader"));
        Assert.StartsWith("My children need me home safely. Agree to Swamp or safer",
            ExpeditionPersonality.Refusal(f, p, "leader", "Mountain"));
        p.GriefUntil = f.PlayedSeconds + 10;
        Assert.Equal(1, ExpeditionPersonality.Limit(f, p, "leader"));
        Assert.StartsWith("I need time to grieve before facing greater danger. Agree to BlackForest or safer",
            ExpeditionPersonality.Refusal(f, p, "leader", "Swamp"));
        p.Courage = 101;
        Assert.Throws<InvalidOperationException>(() => ExpeditionPersonality.Limit(f, p, "leader"));
    }

    // J20/J8: a death is remembered by relatives as grief for 1800 seconds (not twice by a witness),
    // the deceased's agreement ends, only the newest eight stories stay, and reputation stays in
    // -20..20.
    [Fact]
    public void ADeathGrievesRelativesOnceEndsTheAgreementAndKeepsEightStories()
    {
        FamilyState f = FamilyState.Create(1, "Founder", 0);
        f.PlayedSeconds = 100;
        Person deceased = Companion(), spouse = Companion(), stranger = Companion();
        deceased.Spouse = spouse.Id; spouse.Spouse = deceased.Id;
        deceased.Expedition = Agreement();
        f.People.AddRange(new[] { deceased, spouse, stranger });
        ExpeditionLegacy.Death(f, deceased);
        ExpeditionLegacy.Loss(f, stranger, deceased, true);
        Assert.Equal("Ended", deceased.Expedition.State);
        Assert.Equal(1900, spouse.GriefUntil);
        Assert.Equal(1, spouse.ExpeditionMemories.Count("HeardLoss"));
        ExpeditionLegacy.Loss(f, stranger, deceased, false);
        Assert.Equal((1, 0), (stranger.ExpeditionMemories.Count("WitnessedLoss"), stranger.ExpeditionMemories.Count("HeardLoss")));
        for (int i = 0; i < 8; i++) ExpeditionLegacy.Death(f, deceased, false);
        Assert.Equal(8, f.ExpeditionStories.Count);
        Assert.Equal(9, deceased.DeathCount);

        for (int i = 0; i < 25; i++) ExpeditionLegacy.Reputation(f, true);
        Assert.Equal(20, f.ExpeditionReputation);
        ExpeditionLegacy.Reputation(f, false);
        Assert.Equal(18, f.ExpeditionReputation);
        for (int i = 0; i < 25; i++) ExpeditionLegacy.Reputation(f, false);
        Assert.Equal(-20, f.ExpeditionReputation);
    }

    // J25: an offer is fair when its total reference value covers the request; quantities are 1..1000
    // and totals do not overflow.
    [Theory]
    [InlineData(3, 4, 6, 2, true)]
    [InlineData(3, 3, 5, 2, false)]
    [InlineData(0, 5, 1, 1, false)]
    [InlineData(1, 1, 0, 1, false)]
    [InlineData(1, 0, 1, 0, false)]
    [InlineData(1, 1001, 1, 1, false)]
    [InlineData(1, 1, 1, 1001, false)]
    [InlineData(int.MaxValue, 1000, int.MaxValue, 999, true)]
    [InlineData(int.MaxValue, 999, int.MaxValue, 1000, false)]
    public void AnOfferIsFairWhenItsReferenceValueCoversTheRequest(int offered, int offeredQuantity, int requested, int requestedQuantity, bool fair) =>
        Assert.Equal(fair, BarterRules.Fair(offered, offeredQuantity, requested, requestedQuantity));

    // J25: two meals and the last usable tool are never for sale, and unknown goods have no price.
    [Fact]
    public void ResidentsKeepTwoMealsAndTheirLastToolOutOfTrade()
    {
        Assert.Equal(3, BarterRules.FoodSurplus(10, 5));
        Assert.Equal(0, BarterRules.FoodSurplus(10, 1));
        Assert.Equal(2, BarterRules.FoodSurplus(2, 8));
        Assert.Equal(0, BarterRules.ToolSurplus(1, 1));
        Assert.Equal(1, BarterRules.ToolSurplus(1, 2));
        Assert.Equal(2, BarterRules.ToolSurplus(3, 3));
        Assert.Equal(1, BarterRules.ReferencePrice("Coins"));
        Assert.Equal(2, BarterRules.ReferencePrice("Raspberry"));
        Assert.Equal(6, BarterRules.ReferencePrice("CookedDeerMeat"));
        Assert.Equal(0, BarterRules.ReferencePrice("SwordIron"));
    }

    // J24: a hearth is restored only when every condition holds; its rebuild names the first
    // material that stored plus personal stock cannot cover, summing repeated costs.
    [Fact]
    public void AHearthIsRestoredOnlyWhenEverythingHoldsAndNamesItsFirstMissingMaterial()
    {
        Assert.True(HearthMaintenanceRules.CanRestore(true, true, false, true, true, true));
        Assert.False(HearthMaintenanceRules.CanRestore(false, true, false, true, true, true));
        Assert.False(HearthMaintenanceRules.CanRestore(true, false, false, true, true, true));
        Assert.False(HearthMaintenanceRules.CanRestore(true, true, true, true, true, true));
        Assert.False(HearthMaintenanceRules.CanRestore(true, true, false, false, true, true));
        Assert.False(HearthMaintenanceRules.CanRestore(true, true, false, true, false, true));
        Assert.False(HearthMaintenanceRules.CanRestore(true, true, false, true, true, false));

        var stored = new System.Collections.Generic.Dictionary<string, int> { ["Stone"] = 3, ["Wood"] = 1 };
        var personal = new System.Collections.Generic.Dictionary<string, int> { ["Stone"] = 2, ["Wood"] = -5 };
        int Stored(string p) => stored.TryGetValue(p, out int n) ? n : 0;
        int Personal(string p) => personal.TryGetValue(p, out int n) ? n : 0;
        Assert.Equal("", HearthMaintenanceRules.Missing(new[] { ("Stone", 3), ("Stone", 2), ("Wood", 1), ("Resin", -4) }, Stored, Personal));
        Assert.Equal("Stone", HearthMaintenanceRules.Missing(new[] { ("Wood", 1), ("Stone", 3), ("Stone", 3) }, Stored, Personal));
        Assert.Equal("Wood", HearthMaintenanceRules.Missing(new[] { ("Wood", 2), ("Flint", 1) }, Stored, Personal));
    }

    // J24: a tool is worn at a fifth of its durability or less; a station repairs it when it is the
    // recipe's crafting or repair station (or the tool is from an earlier world level) at the
    // recipe's level, counting station levels up to four.
    [Fact]
    public void AWornToolIsRepairedOnlyAtItsOwnStationOfSufficientLevel()
    {
        Assert.True(ToolMaintenanceRules.Worn(20, 100));
        Assert.True(ToolMaintenanceRules.Worn(0, 100));
        Assert.False(ToolMaintenanceRules.Worn(20.1f, 100));
        Assert.False(ToolMaintenanceRules.Worn(-1, 100));
        Assert.False(ToolMaintenanceRules.Worn(0, 0));
        Assert.False(ToolMaintenanceRules.Worn(float.NaN, 100));

        Assert.True(ToolMaintenanceRules.Compatible(true, "forge", "forge", "", 1, 1, 0, 0));
        Assert.True(ToolMaintenanceRules.Compatible(true, "forge", "workbench", "forge", 2, 2, 0, 0));
        Assert.False(ToolMaintenanceRules.Compatible(true, "forge", "workbench", "", 3, 1, 0, 0));
        Assert.True(ToolMaintenanceRules.Compatible(true, "forge", "workbench", "", 3, 1, 0, 1));
        Assert.False(ToolMaintenanceRules.Compatible(false, "forge", "forge", "", 1, 1, 0, 0));
        Assert.False(ToolMaintenanceRules.Compatible(true, "", "", "", 1, 1, 0, 1));
        Assert.False(ToolMaintenanceRules.Compatible(true, "forge", "forge", "", 1, 2, 0, 0));
        Assert.False(ToolMaintenanceRules.Compatible(true, "forge", "forge", "", 9, 5, 0, 0));
    }

    // J23: planting reserves fill from the first stacks on; only the balance is surplus.
    [Fact]
    public void PlantingReservesFillFromTheFirstStacksAndLeaveTheBalance()
    {
        Assert.Equal(new[] { 0, 2, 7 }, FarmingRules.Surplus(8, new[] { 5, 5, 7 }));
        Assert.Equal(new[] { 3 }, FarmingRules.Surplus(0, new[] { 3 }));
        Assert.Empty(FarmingRules.Surplus(8, new int[0]));
        Assert.Throws<ArgumentOutOfRangeException>(() => FarmingRules.Surplus(-1, new[] { 3 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => FarmingRules.Surplus(1, new[] { 3, -1 }));
        Assert.Equal(FarmingRules.SeedSpots * 3, FarmingRules.FoodSpots);
    }

    // J24: a home keeps two meals per resident, pulling at most four at a time and leaving one per
    // longhouse resident behind.
    [Theory]
    [InlineData(3, 0, 0, 20, 0, 4)]
    [InlineData(3, 4, 0, 20, 0, 2)]
    [InlineData(3, 2, 3, 20, 0, 1)]
    [InlineData(3, 6, 0, 20, 0, 0)]
    [InlineData(3, 0, 0, 5, 3, 2)]
    [InlineData(3, 0, 0, 2, 5, 0)]
    [InlineData(0, 0, 0, 20, -2, 2)]
    public void HouseholdsRefillTwoMealsPerResidentFourAtATime(int residents, int stored, int incoming, int available, int longhouse, int pulled) =>
        Assert.Equal(pulled, HouseholdFoodRules.Refill(residents, stored, incoming, available, longhouse));
}

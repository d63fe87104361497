/*
 * Pure rule tests that never start a game session. Each builds a fresh FamilyState through
 * NewFamily and moves time only through Tick, wrapped by Pass, or AdvanceDays, so both world day
 * and elapsed seconds are chosen by the test. Refusals are checked by the exact
 * InvalidOperationException message, so changing a message's wording in the rules breaks these
 * tests. The save tests write a family with FamilyJson, damage the JSON with Newtonsoft's JObject,
 * then read it back and call Validate.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalvaTor;

// The family rules the family-life jobs (J3-J8) rest on: FamilyState's courtship, marriage, pregnancy,
// ageing, death and succession rules and their refusals, FamilyNames, FamilyJson and Validate, and the
// household growth rule. These run on the plug-in's own state classes, without a game session.
public class FamilyLifeRulesTests
{
    static FamilyState NewFamily() => FamilyState.Create(7, "Founder", FamilyNames.Male);

    // A settler answers the next offering, once the offering cooldown has passed.
    static Person Settler(FamilyState family, int model) => family.WelcomeSettler(model, family.NextOfferingDay);

    // Seconds of play pass at the given world day, as the plug-in's frame tick passes them.
    static Person Pass(FamilyState family, double seconds, double day = 0) => family.Tick(seconds, day, 1);

    // A child is born to the pair on the current day.
    static Person Born(FamilyState family, Person mother, Person father)
    {
        // Fills in the pregnancy fields directly, with the birth due on the current day, so the
        // tick below delivers at once. LastDay may be below zero on a new family, hence the clamp
        // to 0.
        family.PregnancyMother = mother.Id; family.PregnancyFather = father.Id; family.BirthDay = Math.Max(0, family.LastDay);
        return Pass(family, 0, Math.Max(0, family.LastDay));
    }

    /// <summary>
    /// Builds a home with the given number of beds, keyed "&lt;name&gt; bed &lt;i&gt;", and one
    /// chest keyed "&lt;name&gt; chest". The save test checks those chest keys.
    /// </summary>
    static HouseholdSite Home(string name, bool longhouse, int beds) => new HouseholdSite
    {
        Name = name, Longhouse = longhouse,
        Beds = Enumerable.Range(0, beds).Select(i => new HomeFixture { Key = name + " bed " + i }).ToList(),
        Chests = { new HomeFixture { Key = name + " chest" } },
    };

    /// <summary>
    /// Checks both the exception type and its exact message.
    /// </summary>
    static void Refused(string message, Action action) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);

    // J3: talking and gifts raise affection only after their cooldowns, up to 100, and only for others.
    [Fact]
    public void TalksAndGiftsRaiseAffectionOnlyAfterTheirCooldowns()
    {
        var family = NewFamily();
        var guest = family.Invite("Freya", today: 0);
        family.Talk(guest);
        family.Gift(guest);
        // On a fresh guest, one talk and one gift together raise affection to 35.
        Assert.Equal(35, guest.Affection);
        Refused("Give them a little time before another conversation.", () => family.Talk(guest));
        Refused("They are still enjoying your last gift.", () => family.Gift(guest));
        // After 20 seconds talking is allowed again, but the gift cooldown has not yet run out.
        Pass(family, 20);
        family.Talk(guest);
        Refused("They are still enjoying your last gift.", () => family.Gift(guest));
        Pass(family, 10);
        family.Gift(guest);
        // After 30 seconds in all, a gift is accepted again: 35 more, 70 in total.
        Assert.Equal(70, guest.Affection);
        guest.Affection = 95;
        Pass(family, 30);
        family.Talk(guest);
        // From 95, one talk stops at the cap of 100.
        Assert.Equal(100, guest.Affection);
        // The player's active member cannot be courted, and neither can the dead.
        Refused("Choose a living family member.", () => family.Talk(family.Active));
        family.RecordDeath(guest);
        Refused("Choose a living family member.", () => family.Gift(guest));
    }

    // J3: the player may marry only an unrelated, unmarried adult with affection of at least 60.
    [Fact]
    public void ThePlayerMarriesOnlyAnUnrelatedUnmarriedAdultWithSixtyAffection()
    {
        var family = NewFamily();
        var settler = Settler(family, FamilyNames.Female);
        var other = Settler(family, FamilyNames.Male);
        var child = Born(family, settler, family.Active);
        child.Age = 20; child.Affection = 100;
        var young = Settler(family, FamilyNames.Female);
        young.Age = 17; young.Affection = 100;
        const string courtship = "Choose an unrelated, unmarried adult who has arrived.";
        // A related adult and a 17-year-old get the same courtship refusal.
        Refused(courtship, () => family.Marry(child));
        Refused(courtship, () => family.Marry(young));
        settler.Affection = 59;
        Refused("Build affection to 60 first.", () => family.Marry(settler));
        // Gives the settler an open proposal with another resident; marrying the player must clear
        // it.
        family.Socialize(settler, other);
        var proposal = family.Bond(settler, other);
        proposal.Proposed = true;
        settler.Affection = 60;
        family.Marry(settler);
        Assert.Same(settler, family.Partner);
        Assert.Equal(family.ActiveId, settler.Spouse);
        Assert.False(proposal.Proposed);
        other.Affection = 100;
        // Once the player is married, nobody else can be married. The death below lifts that rule.
        Refused(courtship, () => family.Marry(other));
        // A widower may marry again.
        family.RecordDeath(settler);
        family.Marry(other);
        Assert.Same(other, family.Partner);
    }

    // J4: meetings (once a minute) build affection by temperament, and a pair proposes at 70.
    [Fact]
    public void ResidentMeetingsBuildAffectionByTemperamentAndProposeAtSeventy()
    {
        var family = NewFamily();
        var a = Settler(family, FamilyNames.Male);
        var b = Settler(family, FamilyNames.Female);
        a.Temperament = "Warm"; b.Temperament = "Bold";
        // The first meeting of a pair produces a message.
        Assert.Equal(a.Name + " and " + b.Name + " spend time together.", family.Socialize(a, b));
        // Meeting again within the same minute, even in the reverse order, returns an empty string
        // and changes nothing.
        Assert.Equal("", family.Socialize(b, a));
        var bond = family.Bond(a, b);
        // A Warm and a Bold member gain 5 per meeting: five more meetings, one a minute, raise the
        // bond from 5 to 30.
        Assert.Equal(5, bond.Affection);
        for (int meeting = 2; meeting <= 6; meeting++) { Pass(family, 60); family.Socialize(a, b); }
        Assert.Equal(30, bond.Affection);
        Pass(family, 60);
        Assert.EndsWith("have a small disagreement.", family.Socialize(a, b));
        // The seventh meeting of this pair is a disagreement that costs 2: 30 to 28.
        Assert.Equal(28, bond.Affection);
        b.Temperament = "Warm";
        Pass(family, 60);
        family.Socialize(a, b);
        // Two Warm members gain 7 per meeting: 28 + 7 = 35, still no proposal.
        Assert.Equal(35, bond.Affection);
        Assert.False(bond.Proposed);
        bond.Affection = 63;
        Pass(family, 60);
        // 63 + 7 reaches 70, which brings the proposal, records it in the family history and
        // returns its message.
        Assert.Equal(a.Name + " and " + b.Name + " are making plans for a household together.", family.Socialize(a, b));
        Assert.True(bond.Proposed);
        Assert.Contains(a.Name + " and " + b.Name + " are making plans for a household together.", family.History);
        Refused("Choose two living companions.", () => family.Socialize(a, family.Active));
    }

    // J4: a deferred proposal waits two days; approval marries; a pair that may no longer court loses it.
    [Fact]
    public void AProposalIsApprovedOrDeferredForTwoDaysAndLapsesOnceThePairMayNotCourt()
    {
        var family = NewFamily();
        // Sets the clock to day 1 so the days of deferral can be counted.
        Pass(family, 0, 1);
        var a = Settler(family, FamilyNames.Male);
        var b = Settler(family, FamilyNames.Female);
        var c = Settler(family, FamilyNames.Female);
        a.Temperament = b.Temperament = c.Temperament = "Warm";
        family.Socialize(a, b);
        var bond = family.Bond(a, b);
        // A bond without a proposal cannot be approved.
        Refused("This proposal is no longer available.", () => family.ApproveMarriage(bond));
        bond.Affection = 90;
        Pass(family, 60, 1);
        family.Socialize(a, b);
        Assert.True(bond.Proposed);
        family.DeferMarriage(bond);
        // Deferring withdraws the proposal. On day 2 affection alone does not bring it back; from
        // day 3 the pair proposes again.
        Assert.False(bond.Proposed);
        Pass(family, 60, 2);
        family.Socialize(a, b);
        Assert.False(bond.Proposed);
        Pass(family, 60, 3);
        family.Socialize(a, b);
        Assert.True(bond.Proposed);
        family.Socialize(a, c);
        var rival = family.Bond(a, c);
        rival.Proposed = true;
        // Approval marries the pair on the current day, 3, and clears any other open proposal of
        // either member.
        family.ApproveMarriage(bond);
        Assert.Equal(b.Id, a.Spouse);
        Assert.Equal(a.Id, b.Spouse);
        Assert.Equal(3, a.MarriedDay);
        Assert.False(rival.Proposed);
        Assert.Contains(a.Name + " and " + b.Name + " married. They can now claim a family home.", family.History);
        Refused("This proposal is no longer available.", () => family.ApproveMarriage(bond));
        // c's proposal with a married man lapses on the next household tick and cannot be approved.
        rival.Proposed = true;
        // After the marriage a rival proposal is refused when approved. The next household tick
        // withdraws it.
        Refused("Both companions must be unrelated, unmarried adults.", () => family.ApproveMarriage(rival));
        family.TickHouseholds();
        Assert.False(rival.Proposed);
    }

    // J3, J4: only present, unrelated, unmarried adults of the same village who have arrived may court.
    [Fact]
    public void OnlyUnrelatedUnmarriedAdultsOfOneVillageMayCourt()
    {
        var family = NewFamily();
        var mother = Settler(family, FamilyNames.Female);
        var father = Settler(family, FamilyNames.Male);
        var stranger = Settler(family, FamilyNames.Female);
        var son = Born(family, mother, father);
        var daughter = Born(family, mother, father);
        son.Age = daughter.Age = 20;
        Assert.True(family.CanCourt(son, stranger));
        // Siblings, parent and child, and a member paired with themselves cannot court.
        Assert.False(family.CanCourt(son, daughter));
        Assert.False(family.CanCourt(father, daughter));
        Assert.False(family.CanCourt(son, son));
        stranger.Age = 17.9f;
        // Courting needs 18: 17.9 is refused.
        Assert.False(family.CanCourt(son, stranger));
        stranger.Age = 30;
        stranger.ArrivalPending = true;
        Assert.False(family.CanCourt(son, stranger));
        stranger.ArrivalPending = false;
        stranger.IndependentVillage = Guid.NewGuid().ToString("N");
        // A member waiting to arrive, or one from another independent village, cannot court.
        Assert.False(family.CanCourt(son, stranger));
    }

    // J5: the refusals of a player child, and the end of a pregnancy with the mother's death.
    [Fact]
    public void APlayerChildIsPlannedOnlyByAMarriedCoupleInAFamilyHomeWithRoom()
    {
        var family = NewFamily();
        var wife = Settler(family, FamilyNames.Female);
        // The readiness checks answer in a fixed order: marriage, family home, spare bed,
        // population limit, existing pregnancy. Each message shows only after the earlier checks
        // pass.
        Assert.Equal("Both parents must be married adults.", family.PlayerChildReadiness());
        wife.Affection = 60;
        family.Marry(wife);
        Assert.Equal("Move your married household into a designated family home first.", family.PlayerChildReadiness());
        family.Designate(Home("Longhouse", true, 1));
        var home = Home("Home", false, 2);
        family.Designate(home);
        Assert.True(family.ClaimHome(home, wife, family.Active));
        // The couple uses both beds of the home, so a child needs a third.
        Assert.Equal("Needs a spare bed for a child.", family.PlayerChildReadiness());
        home.Beds.Add(new HomeFixture { Key = "Home bed 2" });
        family.PopulationLimit = 1;
        Assert.Equal("The settlement population limit has been reached.", family.PlayerChildReadiness());
        family.PopulationLimit = 20;
        Assert.Equal("", family.PlayerChildReadiness());
        // The argument is the delay in days. The next test plans at day 10 with 0.5 and gets a
        // birth at 10.5.
        family.PlanChild(0.5);
        Assert.Equal("Already expecting a child.", family.PlayerChildReadiness());
        Refused("Already expecting a child.", () => family.PlanChild(0.5));
        Assert.Equal(1, family.ExpectedChildren(home));
        family.RecordDeath(wife);
        Assert.Equal("", family.PregnancyMother);
        // The mother's death cleared the pregnancy, so no child is born and none has her as
        // parent.
        Assert.Null(Pass(family, 1, 1));
        Assert.DoesNotContain(family.People, p => p.ParentA == wife.Id);
    }

    // J5: a player child is born when due, named after its father, sexes alternating, parents resting after.
    [Fact]
    public void APlannedChildIsBornOnItsDueDayAndItsParentsRestBeforeAnother()
    {
        var family = NewFamily();
        // Sets the clock to day 10, so the due days below can be read directly.
        Pass(family, 0, 10);
        var wife = Settler(family, FamilyNames.Female);
        wife.Affection = 60;
        family.Marry(wife);
        family.Designate(Home("Longhouse", true, 1));
        var home = Home("Home", false, 4);
        family.Designate(home);
        family.ClaimHome(home, wife, family.Active);
        family.ChildRecoveryDays = 2;
        family.PlanChild(0.5);
        Assert.Equal(wife.Id, family.PregnancyMother);
        Assert.Equal(family.ActiveId, family.PregnancyFather);
        // At day 10.4 the birth due at 10.5 has not yet come.
        Assert.Null(Pass(family, 1, 10.4));
        var son = Pass(family, 1, 10.5);
        Assert.NotNull(son);
        // The first child is male, takes the father's patronymic and belongs to the household's
        // home.
        Assert.Equal((wife.Id, family.ActiveId, FamilyNames.Male, "Foundersson", home.Id), (son.ParentA, son.ParentB, son.Model, son.Patronymic, son.HouseholdId));
        Assert.Equal(0f, son.Age);
        Assert.Contains(son.Name + " was born.", family.History);
        Assert.Equal("", family.PregnancyMother);
        Assert.Equal(12.5, wife.NextChildDay, 6);
        // With two recovery days, both parents may have another child from 10.5 + 2 = 12.5.
        Assert.Equal(12.5, family.Active.NextChildDay, 6);
        Assert.Equal("The parents need more time before another child.", family.PlayerChildReadiness());
        Pass(family, 1, 11.5);
        Pass(family, 1, 12.5);
        Assert.Equal("", family.PlayerChildReadiness());
        family.PlanChild(0);
        // A delay of 0 still puts the birth at 12.55, 0.05 days after the current day 12.5.
        Assert.Equal(12.55, family.BirthDay, 6);
        var daughter = Pass(family, 1, 12.55);
        // The second child is female, the opposite sex of the first, with the female patronymic.
        Assert.Equal((FamilyNames.Female, "Foundersdottir"), (daughter.Model, daughter.Patronymic));
        Assert.NotEqual(son.Name, daughter.Name);
    }

    // J5: a resident household's child is born in its home when due, unless the mother has died.
    [Fact]
    public void AHouseholdChildIsBornOnItsDueDayUnlessTheMotherDies()
    {
        var family = NewFamily();
        var husband = Settler(family, FamilyNames.Male);
        var wife = Settler(family, FamilyNames.Female);
        family.Socialize(husband, wife);
        var bond = family.Bond(husband, wife);
        bond.Proposed = true;
        // Approving a proposal is how two residents marry; they then claim the home themselves.
        family.ApproveMarriage(bond);
        family.Designate(Home("Longhouse", true, 1));
        var home = Home("Cottage", false, 3);
        family.Designate(home);
        Assert.True(family.ClaimHome(home, husband, wife));
        Assert.Equal("", family.ChildReadiness(home));
        // The longhouse has no married couple, so it gives the readiness refusal.
        Assert.Equal("A married couple must live here first.", family.ChildReadiness(family.Longhouse));
        family.PlanHouseholdChild(home, 1);
        Assert.Equal("Already expecting a child.", family.ChildReadiness(home));
        // Until a tick reaches the due day, TickHouseholds returns no children.
        Assert.Empty(family.TickHouseholds());
        Pass(family, 1, 1);
        var child = Assert.Single(family.TickHouseholds());
        Assert.Equal((wife.Id, husband.Id, home.Id), (child.ParentA, child.ParentB, child.HouseholdId));
        Assert.Equal(FamilyNames.Patronymic(husband.Name, child.Model), child.Patronymic);
        // Born on day 1, with no recovery days set here, the mother's next child day is 3.
        Assert.Equal(3, wife.NextChildDay, 6);
        Assert.Empty(family.HouseholdPregnancies);
        Pass(family, 1, 2); Pass(family, 1, 3);
        home.Beds.Add(new HomeFixture { Key = "Cottage bed 3" });
        family.PlanHouseholdChild(home, 1);
        // A bed is added, since the child now uses the third, and a second child is planned. The
        // mother's death before it is due leaves no birth and no pending pregnancy.
        family.RecordDeath(wife);
        Pass(family, 1, 4);
        Assert.Empty(family.TickHouseholds());
        Assert.Empty(family.HouseholdPregnancies);
    }

    // J6: the family ages by the days passed, at most a day a tick, and not when the clock is new or goes back.
    [Fact]
    public void TheFamilyAgesByTheDaysThatPassAtMostOneDayATick()
    {
        var family = NewFamily();
        var founder = family.Active;
        // The first call on a new clock returns 0. Half a day later, with 2 as the second
        // argument, it returns 0.25.
        Assert.Equal(0, family.AdvanceDays(5, 1));
        Assert.Equal(0.25, family.AdvanceDays(5.5, 2), 6);
        // From 5.5 to 9 is 3.5 days, but one call returns at most 1 and moves LastDay to 9.
        Assert.Equal(1, family.AdvanceDays(9, 1));
        Assert.Equal(9, family.LastDay);
        // A clock that goes back returns 0 and takes the earlier day as its new LastDay.
        Assert.Equal(0, family.AdvanceDays(3, 1));
        Assert.Equal(3, family.LastDay);
        Assert.Equal(100, family.AdvanceDays(4, 0), 6);
        Pass(family, 1, 4.5);
        Assert.Equal(24.5f, founder.Age, 3);
        family.RecordDeath(founder);
        Pass(family, 1, 5);
        // After death, ticks no longer change the dead member's age.
        Assert.Equal(24.5f, founder.Age, 3);
    }

    // J6: elders weaken from the elder age to the final strength at the maximum age.
    [Theory]
    [InlineData(59f, 60f, 80f, 1f)]
    [InlineData(70f, 60f, 80f, 0.7f)]
    [InlineData(80f, 60f, 80f, 0.4f)]
    [InlineData(95f, 60f, 80f, 0.4f)]
    [InlineData(61f, 60f, 60f, 0.4f)]
    public void EldersWeakenFromTheElderAgeToTheFinalStrength(float age, float elder, float max, float strength) =>
        Assert.Equal(strength, FamilyState.Frailty(age, elder, max), 4);

    // J6: a grown member is warned three times as the end of life nears, each warning once.
    [Fact]
    public void TheEndOfLifeIsAnnouncedInThreeStagesEachOnce()
    {
        var family = NewFamily();
        var elder = Settler(family, FamilyNames.Female);
        elder.Age = 71;
        // With a maximum age of 80, a member aged 72 is told they are growing old and 77 very
        // frail; 71 gets no warning.
        Assert.Null(family.AgeWarningFor(elder, 80));
        elder.Age = 72;
        Assert.Equal(elder.Name + " is growing old.", family.AgeWarningFor(elder, 80));
        // Each stage is announced once; asking again at the same stage returns null.
        Assert.Null(family.AgeWarningFor(elder, 80));
        elder.Age = 77;
        Assert.Equal(elder.Name + " is growing very frail.", family.AgeWarningFor(elder, 80));
        family.Active.Age = 79.5f;
        // The player's active member gets a wording of their own for the final stage.
        Assert.Equal("Your hands are not what they were. Set your house in order.", family.AgeWarningFor(family.Active, 80));
        Assert.Null(family.AgeWarningFor(family.Active, 80));
    }

    // J6: children come of age once from 13; old age takes residents, and the player only with an heir.
    [Fact]
    public void ChildrenComeOfAgeOnceFromThirteenAndOldAgeTakesThePlayerOnlyWithAnHeir()
    {
        var family = NewFamily();
        var wife = Settler(family, FamilyNames.Female);
        var neighbour = Settler(family, FamilyNames.Male);
        var child = Born(family, wife, family.Active);
        var theirs = Born(family, wife, neighbour);
        const string heirsOnly = "Only your children aged 13 or older can become heirs.";
        child.Age = 12.9f;
        Refused(heirsOnly, () => family.ComeOfAge(child));
        theirs.Age = 14;
        // Only the player's own children aged 13 or older can come of age: 12.9 and another
        // couple's child are both refused.
        Refused(heirsOnly, () => family.ComeOfAge(theirs));
        family.Active.Age = wife.Age = neighbour.Age = 80;
        // Everyone is 80, but without an heir EndOfLife is false.
        Assert.False(family.EndOfLife(80));
        child.Age = 13;
        family.ComeOfAge(child);
        Refused("Their coming-of-age ceremony has already taken place.", () => family.ComeOfAge(child));
        Assert.Same(child, family.Heir);
        // With an heir, old age may end life.
        Assert.True(family.EndOfLife(80));
        var dead = family.TakeAgeDeaths(80);
        // Old age takes the wife and the neighbour but not the player, who stays alive.
        Assert.Equal(new[] { wife, neighbour }, dead);
        Assert.True(family.Active.Alive);
        Assert.True(wife.DiedOfAge);
        Assert.Equal("Ground", wife.Remains);
        Assert.Contains(wife.Name + " died peacefully of old age, aged 80.", family.History);
        // Recording a second death for someone already dead returns false.
        Assert.False(family.RecordDeath(wife));
    }

    // J7: succession records the death and passes the line to the oldest child who came of age, once.
    [Fact]
    public void SuccessionPassesTheLineToTheOldestChildWhoCameOfAge()
    {
        var family = NewFamily();
        var founder = family.Active;
        var wife = Settler(family, FamilyNames.Female);
        // No child has come of age, so succession cannot begin.
        Assert.False(family.BeginSuccession());
        var elder = Born(family, wife, founder);
        var younger = Born(family, wife, founder);
        var eldest = Born(family, wife, founder);
        elder.Age = 20; younger.Age = 15; eldest.Age = 30;
        family.ComeOfAge(elder);
        family.ComeOfAge(younger);
        // The eldest, aged 30, never came of age, so the heir is the older of the two who did.
        Assert.Same(elder, family.Heir);
        family.PregnancyMother = founder.Id; family.PregnancyFather = wife.Id; family.BirthDay = 5;
        Assert.True(family.BeginSuccession());
        Assert.False(founder.Alive);
        Assert.Equal("", family.PregnancyMother);
        Assert.Equal(elder.Id, family.PendingHeir);
        // Beginning succession kills the active member, clears the pregnancy and names the pending
        // heir, but the dead member stays Active until FinishSuccession.
        Assert.Same(founder, family.Active);
        Assert.False(family.BeginSuccession());
        elder.Order = "Follow";
        Assert.True(family.FinishSuccession());
        Assert.Same(elder, family.Active);
        // Finishing makes the heir active, sets their order to Home, raises the generation to 2
        // and marks their belongings as pending.
        Assert.Equal(("Home", 2, elder.Id, ""), (elder.Order, family.Generation, family.PendingBelongings, family.PendingHeir));
        // Succession runs once: with nothing pending, a second finish returns false and no heir
        // remains.
        Assert.False(family.FinishSuccession());
        Assert.Null(family.Heir);
        Assert.Contains("Founder died. " + elder.Name + " inherits the family legacy.", family.History);
    }

    // J7: the heir's belongings stay pending until handed over; a pending heir who died stops succession.
    [Fact]
    public void TheHeirsBelongingsStayPendingUntilHandedOverAndADeadHeirStopsSuccession()
    {
        var family = NewFamily();
        var wife = Settler(family, FamilyNames.Female);
        var heir = Born(family, wife, family.Active);
        heir.Age = 13;
        family.ComeOfAge(heir);
        family.BeginSuccession();
        family.FinishSuccession();
        heir.Wear("Weapon", "Club");
        // The heir still wears a weapon, so a plain CompleteBelongings leaves the hand-over
        // pending.
        family.CompleteBelongings();
        Assert.Equal(heir.Id, family.PendingBelongings);
        // When only unavailable items are left, the hand-over can be closed. ResumeBelongings
        // reopens it while the weapon is still worn.
        family.CompleteBelongings(onlyUnavailableLeft: true);
        Assert.Equal("", family.PendingBelongings);
        family.ResumeBelongings();
        Assert.Equal(heir.Id, family.PendingBelongings);
        heir.TakeOff("Weapon");
        family.CompleteBelongings();
        // With nothing worn, the hand-over completes, and resuming no longer reopens it.
        Assert.Equal("", family.PendingBelongings);
        family.ResumeBelongings();
        Assert.Equal("", family.PendingBelongings);

        var grandchild = Born(family, wife, heir);
        grandchild.Age = 13;
        family.ComeOfAge(grandchild);
        family.BeginSuccession();
        family.RecordDeath(grandchild);
        // A pending heir who died stops both FinishSuccession and Validate, each with its own
        // message.
        Refused("The pending heir is missing.", () => family.FinishSuccession());
        Refused("Pending heir is missing.", family.Validate);
    }

    // J5: names skip those in use (any case) and are numbered once used up; patronymics follow the father.
    [Fact]
    public void NamesSkipThoseInUseAndPatronymicsFollowTheFather()
    {
        Assert.Equal("Sten", FamilyNames.Name(FamilyNames.Male, new string[0], 19));
        // Names in use are skipped without regard to case.
        Assert.Equal("Halvard", FamilyNames.Name(FamilyNames.Male, new[] { "STEN" }, 19));
        Assert.Equal("Leif", FamilyNames.Name(FamilyNames.Male, FamilyNames.Men.Skip(1), 5));
        // Once every male name is in use, the result carries a number.
        Assert.Equal("Sten 17", FamilyNames.Name(FamilyNames.Male, FamilyNames.Men, 19));
        Assert.Equal("Freya", FamilyNames.Name(FamilyNames.Female, new string[0], -17));
        Assert.Equal("Leifsson", FamilyNames.Patronymic("Leif", FamilyNames.Male));
        // The father's name is trimmed before the suffix is added; a blank name gives an empty
        // patronymic.
        Assert.Equal("Ivarsdottir", FamilyNames.Patronymic(" Ivar ", FamilyNames.Female));
        Assert.Equal("Hansson", FamilyNames.Patronymic("Hans", FamilyNames.Male));
        Assert.Equal("", FamilyNames.Patronymic("  ", FamilyNames.Female));
        // A negative seed is accepted for temperament as well as for names.
        Assert.Equal("Bold", FamilyNames.Temperament(-9));
    }

    // J2-J8: a lived-in family (marriages, heir, pregnancy, proposal, homes) round-trips and validates.
    [Fact]
    public void ALivedInFamilyRoundTripsThroughItsSaveFormat()
    {
        var family = NewFamily();
        Pass(family, 30, 2);
        var wife = Settler(family, FamilyNames.Female);
        var a = Settler(family, FamilyNames.Male);
        var b = Settler(family, FamilyNames.Female);
        wife.Affection = 60;
        family.Marry(wife);
        var child = Born(family, wife, family.Active);
        child.Age = 14;
        family.ComeOfAge(child);
        child.Wear("Weapon", "Club", 2);
        family.Socialize(a, b);
        family.Bond(a, b).Proposed = true;
        family.Designate(Home("Longhouse", true, 1));
        var home = Home("Home", false, 4);
        family.Designate(home);
        family.ClaimHome(home, wife, family.Active);
        Pass(family, 1, 3); Pass(family, 1, 4);
        family.PlanChild(1);
        family.RecordDeath(a);

        family.Validate();
        string saved = FamilyJson.Write(family);
        var read = FamilyJson.Read(saved);
        read.Validate();
        // Writing the read family gives exactly the same text, so nothing is lost or reordered in
        // a round trip.
        Assert.Equal(saved, FamilyJson.Write(read));
        Assert.Equal(wife.Id, read.Partner.Id);
        Assert.Equal(child.Id, read.Heir.Id);
        Assert.Equal("Club", read.Heir.Worn("Weapon").Prefab);
        Assert.Equal((wife.Id, home.Id, family.BirthDay), (read.PregnancyMother, read.PregnancyHome, read.BirthDay));
        Assert.True(read.Bonds.Single().Proposed);
        // Homes come back in the order they were designated, each with its chest.
        Assert.Equal(new[] { "Longhouse chest", "Home chest" }, read.Homes.Select(h => h.Storage.Single().Key));
        Assert.Equal("Ground", read.People.Single(p => p.Id == a.Id).Remains);
        Assert.Equal(family.History, read.History);
    }

    // J2-J8: an empty, over-nested or damaged save is refused rather than loaded.
    [Theory]
    [InlineData("version", "Unsupported family save version. Your original data has been preserved.")]
    [InlineData("no people", "Invalid family members. Your original data has been preserved.")]
    [InlineData("twin ids", "Invalid family members. Your original data has been preserved.")]
    [InlineData("no active", "Active family member is missing.")]
    [InlineData("living remains", "Invalid family remains. Your original data has been preserved.")]
    [InlineData("unknown remains", "Invalid family remains. Your original data has been preserved.")]
    [InlineData("two carried", "More than one carried body was found. Your original data has been preserved.")]
    [InlineData("dead pending heir", "Pending heir is missing.")]
    [InlineData("self bond", "Invalid companion relationships.")]
    [InlineData("bond with nobody", "Invalid companion relationships.")]
    [InlineData("orphan pregnancy", "Invalid household pregnancies.")]
    [InlineData("household in longhouse", "A resident's household is missing.")]
    [InlineData("two longhouses", "Invalid household records.")]
    public void ADamagedFamilySaveIsRefused(string damage, string refusal)
    {
        var family = NewFamily();
        var wife = Settler(family, FamilyNames.Female);
        var friend = Settler(family, FamilyNames.Male);
        var child = Born(family, wife, family.Active);
        family.Socialize(wife, friend);
        family.RecordDeath(friend);
        family.Designate(Home("Longhouse", true, 1));
        family.Designate(Home("Home", false, 2));
        // Works on the parsed JSON, so each case damages one field of an otherwise valid save.
        var json = JObject.Parse(FamilyJson.Write(family));
        var people = (JArray)json["People"];
        // Finds a person's JSON entry by Id.
        JObject Person(Person p) => (JObject)people.Single(x => (string)x["Id"] == p.Id);
        switch (damage)
        {
            case "version": json["Version"] = 4; break;
            case "no people": people.Clear(); break;
            // Gives the child the wife's Id, so two members share one Id.
            case "twin ids": Person(child)["Id"] = wife.Id; break;
            case "no active": json["ActiveId"] = "nobody"; break;
            case "living remains": Person(wife)["Remains"] = "Ground"; break;
            case "unknown remains": Person(friend)["Remains"] = "Buried"; break;
            // Two dead members both recorded as carried.
            case "two carried": Person(friend)["Remains"] = "Carried"; Person(child)["Alive"] = false; Person(child)["Remains"] = "Carried"; break;
            case "dead pending heir": json["PendingHeir"] = friend.Id; break;
            case "self bond": json["Bonds"][0]["B"] = json["Bonds"][0]["A"]; break;
            case "bond with nobody": json["Bonds"][0]["B"] = "nobody"; break;
            // A household pregnancy whose mother is nobody in the family.
            case "orphan pregnancy": json["HouseholdPregnancies"] = JArray.FromObject(new[] { new { Mother = "nobody", Father = family.ActiveId, Home = family.Homes[1].Id } }); break;
            case "household in longhouse": Person(child)["HouseholdId"] = family.Longhouse.Id; break;
            case "two longhouses": json["Homes"][1]["Longhouse"] = true; break;
        }
        // Some damage is refused by Read and some only by Validate. Both run inside the lambda, so
        // either stage may throw.
        Refused(refusal, () => FamilyJson.Read(json.ToString()).Validate());
    }

    // J2-J8: an empty document and a document nested beyond the save format's depth are refused.
    [Fact]
    public void AnEmptyOrOverNestedSaveIsRefused()
    {
        // A JSON null document is refused as an empty save.
        Assert.Equal("Family save is empty.", Assert.Throws<InvalidOperationException>(() => FamilyJson.Read("null")).Message);
        // Forty nested arrays are already deeper than the reader allows, so Newtonsoft's reader
        // throws before any family is built.
        string nested = "{\"History\":" + new string('[', 40) + new string(']', 40) + "}";
        Assert.Throws<JsonReaderException>(() => FamilyJson.Read(nested));
    }

    // J5: a household grows only after a stable day of readiness, once its next growth day has come.
    [Fact]
    public void AHouseholdGrowsOnlyAfterAStableDayOfReadiness()
    {
        var home = new HouseholdSite { NextGrowthDay = 11 };
        // Readiness before the growth day starts the clock at 10.2 but does not grow.
        Assert.False(HouseholdGrowthRules.Observe(home, 10.2, true));
        Assert.Equal(10.2, home.GrowthReadySince);
        // At 11.1 the growth day has come, but readiness has lasted only 0.9 days.
        Assert.False(HouseholdGrowthRules.Observe(home, 11.1, true));
        // At 11.2 one full day of readiness has passed since 10.2, so the household grows.
        Assert.True(HouseholdGrowthRules.Observe(home, 11.2, true));
        Assert.False(HouseholdGrowthRules.Observe(home, 11.3, false));
        // A moment of not being ready resets the start to -1.
        Assert.Equal(-1, home.GrowthReadySince);
        HouseholdGrowthRules.Observe(home, 12, true);
        Assert.False(HouseholdGrowthRules.Observe(home, 11.5, true));
        // A day earlier than the recorded start, 11.5 after 12, restarts readiness at 11.5.
        Assert.Equal(11.5, home.GrowthReadySince);
        Assert.False(HouseholdGrowthRules.Observe(home, double.NaN, true));
        // A NaN day resets readiness as well.
        Assert.Equal(-1, home.GrowthReadySince);
        home.NextGrowthDay = 20;
        HouseholdGrowthRules.Observe(home, 12, true);
        Assert.False(HouseholdGrowthRules.Observe(home, 19, true));
        // Ready since 12, the household waits until its growth day of 20 even though more than a
        // day has passed.
        Assert.True(HouseholdGrowthRules.Observe(home, 20, true));
        // With 0 as the last argument, the household does not grow.
        Assert.False(HouseholdGrowthRules.Observe(home, 21, true, 0));
    }
}

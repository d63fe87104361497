/*
 * Exercises the plug-in's altar offerings, Soul Idols, followers, build tab, main-menu wordmark
 * and funerals, some inside a running TestGame and some directly on FamilyState and the rule
 * classes. Game tests open a TestGame in a using block, advance time with Run so that spawns,
 * flights and timers make progress, and drive the interface through Use and Click with on-screen
 * captions or names. Pure tests build a family with FamilyState.Create and pass day numbers
 * explicitly, so no game is needed. The static helpers reach TestGame's current player, family and
 * plug-in, so they only work while a game is open. Refusals are checked through Throws, which
 * matches part of an InvalidOperationException message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalvaTor;
using Object = UnityEngine.Object;

public class AltarTests
{
    // Founds the dynasty at a newly built altar through the panel, as DynastyTests does.
    static SummonAltar Found(TestGame game)
    {
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f)).GetComponent<SummonAltar>();
        // The first half second lets the newly built altar start up before it is used; the second
        // lets the panel open before its button is clicked.
        game.Run(0.5f);
        Assert.True(TestGame.Use(altar));
        game.Run(0.5f);
        TestGame.Click("Begin my dynasty here");
        return altar;
    }

    // Items picked up into the player's inventory.
    static ItemDrop.ItemData Give(string prefab, int amount = 1)
    {
        // Assert.True fails the test at once if the inventory refuses the item, for instance when
        // it is full.
        var item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = amount });
        Assert.True(TestGame.Player.GetInventory().AddItem(item));
        return item;
    }

    /// <summary>
    /// CountItems is given the item's shared name, looked up through the prefab's ItemDrop, so
    /// callers can pass a prefab name such as "TrophyDeer".
    /// </summary>
    static int Count(string prefab) => TestGame.Player.GetInventory().CountItems(
        ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    /// <summary>
    /// The third element of each recipe entry is not needed for paying and is discarded.
    /// </summary>
    static void GiveOffering() { foreach (var (prefab, amount, _) in Offering.Recipe) Give(prefab, amount); }

    // A resident welcomed by the family's own path and given a body near the player.
    static FamilyActor Settle(TestGame game, int model = 0)
    {
        // The settler arrives on the current world day; RefreshActors and the half-second run give
        // them a body, which Actors then holds under the person's Id.
        var person = TestGame.Family.WelcomeSettler(model, TestGame.Plugin.WorldDays);
        TestGame.Plugin.RefreshActors();
        game.Run(0.5f);
        return TestGame.Plugin.Actors[person.Id];
    }

    /// <summary>
    /// Only an InvalidOperationException passes, and its message needs to contain the fragment, not
    /// equal it.
    /// </summary>
    static void Throws(string message, Action action) =>
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(action).Message);

    // J13: at the designated altar the player pays the offering on the Arrivals page; a settler answers,
    // and a Valkyrie carries them down beside the altar, wearing one starter kit.
    [Fact]
    public void AnOfferingAtTheAltarBringsASettlerWhomAValkyrieSetsDownBesideIt()
    {
        using var game = new TestGame();
        var altar = Found(game);
        GiveOffering();
        Assert.True(TestGame.Use(altar));
        game.Run(0.5f);
        // Founding through the panel has already designated this altar, so the offering goes to
        // it.
        Assert.Equal(Settlement.Key(altar), TestGame.Family.SummonAltarKey);
        TestGame.Click("Offer hospitality - welcome a settler");
        var settler = TestGame.Family.Residents.Single();
        Assert.False(settler.Candidate);
        Assert.True(settler.ArrivalPending);
        // The recipe's single deer trophy is gone, showing the offering was paid when the settler
        // was accepted.
        Assert.Equal(0, Count("TrophyDeer"));

        // After six seconds the Valkyrie is in the air carrying the new settler; eight more
        // seconds let it land and free the passenger.
        game.Run(6f);
        var arrival = TestGame.Plugin.GetComponent<SummonArrival>();
        Assert.True(arrival.Flying);
        Assert.Same(settler, arrival.Passenger.Person);
        game.Run(8f);
        Assert.False(settler.ArrivalPending);
        var landed = TestGame.Plugin.Actors[settler.Id];
        // The settler is set down beside the altar, between 2.5 and 7.5 metres from it, rather
        // than on it.
        Assert.InRange(Vector3.Distance(landed.transform.position, altar.transform.position), 2.5f, 7.5f);
        // Names are sorted before comparing, so the order in which the kit was put into the
        // inventory does not matter.
        Assert.Equal(new[] { "ArmorRagsChest", "ArmorRagsLegs", "Club" }, landed.Body.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
    }

    // J13: an offering that cannot go ahead (no designated altar, a covered landing, missing goods, a bad
    // choice, the daily cooldown) is refused before anything is paid; an altar far from home is refused.
    [Fact]
    public void OfferingsThatCannotGoAheadAreRefusedBeforeAnythingIsPaid()
    {
        using var game = new TestGame();
        // The family starts without any altar, so the first refusal is the missing designated
        // altar.
        TestGame.Plugin.StartFamily();
        var plugin = TestGame.Plugin;
        var family = TestGame.Family;
        GiveOffering();
        Throws("Build and designate a Dynasty Altar first", () => plugin.Offer(0, false));
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f)).GetComponent<SummonAltar>();
        game.Run(0.2f);
        // Designate is called directly here instead of through the altar's panel.
        altar.Designate();
        var roof = new GameObject("roof");
        roof.transform.position = altar.transform.position + Vector3.up * 3f;
        // A 25 by 25 metre slab three metres above the altar covers the landing space and triggers
        // the landing refusal.
        roof.AddComponent<BoxCollider>().size = new Vector3(25f, 1f, 25f);
        Throws("Clear the landing space", () => plugin.Offer(0, false));
        // DestroyImmediate removes the slab without waiting for a frame, so the next offer no
        // longer sees it.
        Object.DestroyImmediate(roof);
        // Only 0 and 1 are accepted as choices here; 2 is refused.
        Throws("Choose Man, Woman or Random", () => plugin.Offer(2, false));
        // After three refusals the single trophy, the cooldown day of 0 and the empty resident
        // list show nothing was paid or started.
        Assert.Equal(1, Count("TrophyDeer"));
        Assert.Equal(0, family.NextOfferingDay);
        Assert.Empty(family.Residents);

        // Model 1 is accepted and becomes the new resident's model.
        plugin.Offer(1, false);
        Assert.Equal(1, family.Residents.Single().Model);
        GiveOffering();
        // The second offering is refused by the cooldown even with all goods in hand; the resident
        // count and the fresh trophy stay unchanged.
        Throws("Next offering in", () => plugin.Offer(0, false));
        Assert.Single(family.Residents);
        Assert.Equal(1, Count("TrophyDeer"));
        // Taking one raspberry and clearing the cooldown leaves missing goods as the only reason,
        // and the message lists the whole recipe rather than just the shortfall.
        TestGame.Player.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
        family.NextOfferingDay = 0;
        Assert.Equal("The offering needs 1 deer trophy, 2 cooked deer meat, 5 raspberries.", Offering.Readiness(false));

        // The far altar stands at x = 70, 68 metres from the first one at x = 2; the player is
        // moved next to it so standing too far from the player is not what refuses it.
        var far = TestGame.Build(SummonAltar.PrefabName, new Vector3(70f, 0f, 0f)).GetComponent<SummonAltar>();
        TestGame.Player.transform.position = far.transform.position + Vector3.right;
        Throws("within 60 metres of your home", far.Designate);
        // The failed designation leaves the first altar designated.
        Assert.Equal(Settlement.Key(altar), family.SummonAltarKey);
    }

    // J13: recruitment readiness: guests need an adult, unmarried player; everyone needs population room
    // and the one-day cooldown that each admission starts.
    [Fact]
    public void RecruitmentFollowsAgeMarriagePopulationAndTheSharedCooldown()
    {
        // No game runs here; day numbers are passed in, so the cooldown can be traced exactly.
        var family = FamilyState.Create(1, "Founder", FamilyNames.Male);
        family.Active.Age = 16f;
        // The true argument asks about a courted guest and the false one about a settler; an empty
        // string means ready.
        Assert.Equal("Courtship becomes available in adulthood.", family.RecruitmentReadiness(true, 5));
        Assert.Equal("", family.RecruitmentReadiness(false, 5));
        family.Active.Age = 24f;
        // The guest is invited on day 5 with model -1 and comes out female; the admission sets the
        // next offering to day 6.
        var guest = family.Invite("Astrid", 0, -1, 5);
        Assert.Equal(FamilyNames.Female, guest.Model);
        Assert.True(guest.Candidate);
        Assert.Equal(6, family.NextOfferingDay);
        // On day 5.5 there are 6 - 5.5 = 0.50 days left, written with two decimals.
        Assert.Equal("Next offering in 0.50 in-game days.", family.RecruitmentReadiness(false, 5.5));
        Throws("Next offering in", () => family.WelcomeSettler(0, 5.5));
        // On day 6 the cooldown is over, so the refusal comes from model 2; both refusals leave
        // the founder and the guest as the only two people.
        Throws("Choose a man or woman", () => family.WelcomeSettler(2, 6));
        Assert.Equal(2, family.People.Count);

        guest.Affection = 60;
        family.Marry(guest);
        Assert.StartsWith("You already have a spouse", family.RecruitmentReadiness(true, 6));
        // Being married blocks another guest, but a settler can still be welcomed on day 6 and is
        // not a candidate.
        Assert.False(family.WelcomeSettler(0, 6).Candidate);
        family.PopulationLimit = family.Residents.Count();
        // The limit is set to the current resident count; day 9 is past the cooldown of the day-6
        // welcome, so the population message is what remains.
        Assert.Equal("The settlement population limit has been reached.", family.RecruitmentReadiness(false, 9));
    }

    // J14: an empty Soul Idol used on a follower (twice, to confirm) takes them in; the idol keeps them
    // through a save, and used at the altar (twice) it releases them there.
    [Fact]
    public void ASoulIdolCarriesAFollowerThroughASaveAndReleasesThemAtTheAltar()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Build(SummonAltar.PrefabName, new Vector3(3f, 0f, 0f));
        // The altar is built first, since the idol is later used at it after the restart.
        var actor = Settle(game, 1);
        var person = actor.Person;
        person.Age = 31f;
        var idol = Give(SoulIdol.PrefabName);
        var body = actor.GetComponent<Container>();
        // The first use only asks for confirmation, so no SoulToken is set and the follower stays.
        Assert.True(body.UseItem(TestGame.Player, idol));
        Assert.Equal("", person.SoulToken);
        // The second use binds: the person leaves the settlement and their body is removed from
        // Actors.
        Assert.True(body.UseItem(TestGame.Player, idol));
        Assert.False(person.Present);
        Assert.False(TestGame.Plugin.Actors.ContainsKey(person.Id));
        Assert.Equal("Soul Idol: " + person.Name + " — living follower", SoulIdol.Label(idol));

        // Restart goes through the save, so the idol and its label have to be read back from the
        // saved inventory.
        game.Restart();
        idol = TestGame.Player.GetInventory().GetAllItems().Single(SoulIdol.IsIdol);
        Assert.Contains(person.Name, idol.GetTooltip(-1));
        var altar = Object.FindObjectsByType<SummonAltar>(FindObjectsSortMode.None).Single();
        // Again the first use at the altar confirms and the second releases the follower beside
        // it.
        Assert.True(altar.UseItem(TestGame.Player, idol));
        Assert.True(altar.UseItem(TestGame.Player, idol));
        var back = TestGame.Family.People.Single(p => p.Id == person.Id);
        Assert.True(back.Present);
        // The age of 31 set before binding survives the idol and the restart.
        Assert.Equal(31f, back.Age);
        Assert.True(TestGame.Plugin.Actors.ContainsKey(back.Id));
        Assert.Equal("Soul Idol (empty)", SoulIdol.Label(idol));
    }

    // J14: a binding whose save fails is rolled back: the follower stays, the idol stays empty.
    [Fact]
    public void ASoulIdolBindingThatCannotBeSavedChangesNothing()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        var actor = Settle(game);
        var idol = Give(SoulIdol.PrefabName);
        var body = actor.GetComponent<Container>();
        // The first use is the confirmation; saving is disabled only for the second, which does
        // the transfer.
        body.UseItem(TestGame.Player, idol);
        SaveSystem.SetSessionFlags(SaveSystemSessionFlags.DisableCharacterSaving);
        try { body.UseItem(TestGame.Player, idol); }
        finally { SaveSystem.SetSessionFlags(SaveSystemSessionFlags.None); }
        Assert.Equal("Character saving is disabled; Soul Idol transfer cancelled.", TestGame.Plugin.Notice);
        Assert.True(actor.Person.Present);
        // Assert.Same shows the original Person object is still in the family, not a copy made
        // during the attempt.
        Assert.Same(actor.Person, TestGame.Family.People.Single(p => p.Id == actor.Person.Id));
        Assert.Equal(1, TestGame.Family.Version);
        var held = TestGame.Player.GetInventory().GetAllItems().Single(SoulIdol.IsIdol);
        // Without the payload key the held idol carries no record of the follower.
        Assert.False(held.m_customData.ContainsKey(SoulIdol.PayloadKey));
    }

    // A family of the given world with a settled adult resident, and that resident's idol record.
    static (FamilyState, Person, SoulIdolPayload) Soul(long world = 1, long keeper = 7)
    {
        // The keeper defaults to 7 and the settler arrives on day 0, already an adult.
        var family = FamilyState.Create(world, "Founder", FamilyNames.Male);
        var person = family.WelcomeSettler(FamilyNames.Female, 0);
        return (family, person, SoulIdolRules.Snapshot(family, person, keeper));
    }

    // J14: the idol's record round-trips, and records that are malformed, tampered with or too large are
    // refused.
    [Fact]
    public void SoulIdolRecordsRoundTripAndMalformedOnesAreRefused()
    {
        var (family, person, _) = Soul();
        // A stack of 13 wood is added before the snapshot so the pack's round trip can be checked.
        person.Pack.Add(new PackItem { Prefab = "Wood", Stack = 13 });
        var soul = SoulIdolRules.Snapshot(family, person, 7);
        string json = SoulIdolRules.Encode(soul);
        var read = SoulIdolRules.Decode(json);
        Assert.Equal((soul.Token, person.Id, person.Name, 7L), (read.Token, read.Person.Id, read.Person.Name, read.Keeper));
        Assert.Equal(13, read.Person.Pack.Single(i => i.Prefab == "Wood").Stack);

        // Each bad record is made from the good JSON with one edit, so exactly that edit causes
        // the refusal.
        string Edit(Action<JObject> edit) { var o = JObject.Parse(json); edit(o); return o.ToString(); }
        // The list covers an empty string, one character over MaximumBytes, version 2, a token
        // that is not a GUID, keeper 0, a deceased flag on a living person, a 65-character name,
        // and a dead person who still holds the wood.
        foreach (string bad in new[] {
            "", new string('x', SoulIdolRules.MaximumBytes + 1),
            Edit(o => o["Version"] = 2), Edit(o => o["Token"] = "not-a-guid"), Edit(o => o["Keeper"] = 0),
            Edit(o => o["Deceased"] = true), Edit(o => o["Person"]["Name"] = new string('a', 65)),
            Edit(o => { o["Deceased"] = true; o["Person"]["Alive"] = false; }) })
            Assert.Throws<InvalidOperationException>(() => SoulIdolRules.Decode(bad));
        // The same dead record is accepted once its pack is emptied, so the last refusal above
        // comes from the belongings.
        Assert.True(SoulIdolRules.Decode(Edit(o => { o["Deceased"] = true; o["Person"]["Alive"] = false; o["Person"]["Pack"] = new JArray(); })).Deceased);
    }

    // J14: only free, settled adults, and the burnt ashes of the dead, can be bound; once.
    [Fact]
    public void SoulIdolsBindOnlyFreeAdultsAndUncollectedAshes()
    {
        var (family, person, _) = Soul();
        // The active player character cannot be bound at all.
        Throws("cannot enter another Soul Idol", () => SoulIdolRules.CheckBinding(family, family.Active));
        person.Age = 17f;
        Throws("Only unmarried settled adults", () => SoulIdolRules.CheckBinding(family, person));
        person.Age = 30f;
        person.Affection = 60;
        family.Marry(person);
        Throws("Only unmarried settled adults", () => SoulIdolRules.CheckBinding(family, person));
        var other = family.WelcomeSettler(FamilyNames.Male, 1);
        // Giving the other settler a child is enough to block binding.
        family.People.Add(new Person { Name = "Child", Age = 5f, ParentA = other.Id });
        Throws("Only unmarried settled adults", () => SoulIdolRules.CheckBinding(family, other));
        other.IndependenceNoticeAt = 1;
        // With both a child and an independence notice, the independence message is the one given.
        Throws("chosen independence", () => SoulIdolRules.CheckBinding(family, other));

        var elder = family.WelcomeSettler(FamilyNames.Male, 2);
        family.RecordDeath(elder);
        // A dead person can only be bound once their remains have turned to ashes.
        Throws("Lay them to rest on their funeral pyre", () => SoulIdolRules.CheckBinding(family, elder));
        elder.Remains = "Ashes";
        var soul = SoulIdolRules.Snapshot(family, elder, 7);
        Assert.True(soul.Deceased);
        SoulIdolRules.MarkBound(family, elder, soul);
        Assert.True(elder.SoulCollected);
        // Marking the bound ashes raises the family's Version to 2 and sets SoulCollected, which
        // blocks a second binding.
        Assert.Equal(2, family.Version);
        Throws("cannot enter another Soul Idol", () => SoulIdolRules.CheckBinding(family, elder));
    }

    // J14: a soul is released once, by its keeper, in its own world unless imports are allowed; the dead
    // return as young adults without belongings; timers carry over by what was left of them.
    [Fact]
    public void ReleasingASoulChecksKeeperWorldAndReceiptAndRestartsItsTimers()
    {
        var (family, person, soul) = Soul();
        person.LastMealDay = 40;
        soul = SoulIdolRules.Snapshot(family, person, 7);
        // The snapshot is taken on day 45 at clock 600, with the last meal on day 40 and the next
        // talk at 900.
        soul.SourceDay = 45; soul.SourceClock = 600; soul.Person.NextTalk = 900;
        SoulIdolRules.MarkBound(family, person, soul);
        family.LastDay = 10; family.PlayedSeconds = 50;
        // Keeper 8 is refused because the soul was taken by keeper 7.
        Throws("belongs to another keeper", () => SoulIdolRules.Release(family, soul, 8, false));
        var elsewhere = FamilyState.Create(2, "Other", FamilyNames.Male);
        Throws("imports are disabled", () => SoulIdolRules.Release(elsewhere, soul, 7, false));
        // The refused import adds no one; the other family still holds only its founder.
        Assert.Single(elsewhere.People);

        var back = SoulIdolRules.Release(family, soul, 7, false);
        // Released in its own family, the same Person object comes back rather than a new one.
        Assert.Same(person, back);
        Assert.True(back.Present);
        // The meal timer keeps its gap: the last meal was 45 - 40 = 5 days before the snapshot, so
        // on day 10 it becomes 10 - 5 = 5.
        Assert.Equal(5, back.LastMealDay);
        // The talk timer keeps what was left: 900 - 600 = 300 seconds, so at 50 played seconds it
        // becomes 50 + 300 = 350.
        Assert.Equal(350, back.NextTalk);
        Assert.Contains(soul.Token, family.ConsumedSouls);
        string before = FamilyJson.Write(family, false);
        Throws("already been released here", () => SoulIdolRules.Release(family, soul, 7, false));
        // Comparing the written JSON shows the refused second release changed nothing in the
        // family.
        Assert.Equal(before, FamilyJson.Write(family, false));

        var (other, elder, _) = Soul(2);
        elder.Age = 80f;
        // The elder of world 2 dies at 80 and is burned to ashes before the snapshot.
        other.RecordDeath(elder, true);
        elder.Remains = "Ashes";
        var ashes = SoulIdolRules.Snapshot(other, elder, 7);
        // With imports allowed the ashes can be released in world 1, returning as a living
        // 24-year-old at full health with no gear.
        var reborn = SoulIdolRules.Release(family, ashes, 7, true);
        Assert.Equal((24f, 1f, true), (reborn.Age, reborn.HealthFraction, reborn.Alive));
        Assert.Empty(reborn.Gear);
        // With the limit at the current resident count, a further living soul is refused for
        // population.
        family.PopulationLimit = family.Residents.Count();
        var (_, third, late) = Soul(1);
        Throws("population limit", () => SoulIdolRules.Release(family, late, 7, false));
    }

    // J14: a transfer rolls back when it fails before its save is done, and not after.
    [Fact]
    public void ASoulTransferRollsBackOnlyUntilItsSaveIsDone()
    {
        var steps = new List<string>();
        // Here the save step throws: apply has run, so rollback follows and finish never runs.
        Assert.Throws<InvalidOperationException>(() => SoulTransferTransaction.Run(() => steps.Add("apply"), () => steps.Add("rollback"),
            () => throw new InvalidOperationException("save"), () => steps.Add("finish"), steps.Add));
        Assert.Equal(new[] { "prepared", "apply", "applied", "rollback" }, steps);
        steps.Clear();
        // Here finish throws after "saved" is logged, so no rollback is recorded, though the
        // exception still propagates.
        Assert.Throws<InvalidOperationException>(() => SoulTransferTransaction.Run(() => steps.Add("apply"), () => steps.Add("rollback"),
            () => steps.Add("save"), () => throw new InvalidOperationException("finish"), steps.Add));
        Assert.Equal(new[] { "prepared", "apply", "applied", "save", "saved" }, steps);
    }

    // J15: a spouse agrees in conversation to follow, takes a combat stance, and comes through a portal
    // with the player, landing just ahead of them.
    [Fact]
    public void AFollowerAgreesInConversationTakesAStanceAndComesThroughAPortal()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        // The guest is invited as model 1 with a female model on the current world day.
        var spouse = TestGame.Family.Invite("Astrid", 1, FamilyNames.Female, TestGame.Plugin.WorldDays);
        TestGame.Plugin.RefreshActors();
        game.Run(0.5f);
        spouse.Affection = 60;
        TestGame.Family.Marry(spouse);
        spouse.LastMealDay = TestGame.Plugin.WorldDays;
        var actor = TestGame.Plugin.Actors[spouse.Id];
        // The alternate use opens the conversation, whose pages are then followed by their
        // captions.
        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        TestGame.Click("Travel & equipment");
        TestGame.Click("Would you come with me?");
        // The chosen option, free up to the Meadows, is what makes the spouse's order Follow.
        TestGame.Click("Up to Meadows — free");
        Assert.Equal("Follow", spouse.Order);
        TestGame.Plugin.CommandCombat("Passive");
        Assert.Equal("Passive", spouse.CombatMode);

        var from = new GameObject("portal").AddComponent<Teleport>();
        from.transform.position = TestGame.Player.transform.position + Vector3.forward;
        var to = new GameObject("portal").AddComponent<Teleport>();
        to.transform.position = new Vector3(120f, 0f, 0f);
        // The target portal stands at x = 120, far from the player, so the follower has to be
        // carried along.
        from.m_targetPoint = to;
        Assert.True(TestGame.Use(from));
        game.Run(1f);
        // The actor's Unity object is still alive after the portal, not destroyed and rebuilt.
        Assert.True(actor);
        Assert.InRange(Vector3.Distance(actor.transform.position, TestGame.Player.transform.position), 0f, 2f);
        // The stored X is within five metres of 120, matching the body's new place beside the
        // player.
        Assert.InRange(spouse.X, 115f, 125f);
    }

    // J15: a follow request is refused with the first reason that applies, and a follower far behind is
    // caught up only while following and available.
    [Fact]
    public void FollowingIsRefusedForTheFirstReasonThatAppliesAndCatchUpOnlyWhileFollowing()
    {
        var family = FamilyState.Create(1, "Founder", FamilyNames.Male);
        var p = family.WelcomeSettler(FamilyNames.Female, 0);
        // With no affection the spouse-to-be refuses; an affection of 20 is enough to clear that
        // reason.
        Assert.StartsWith("I do not know you well enough", FollowerConsent.Refusal(family, p));
        p.Affection = 20;
        Assert.Equal("", FollowerConsent.Refusal(family, p));
        family.Requests.Add(new VillageRequest { State = "Accepted", Worker = p.Id });
        Assert.Equal("I accepted a paid job. Ask when it is finished.", FollowerConsent.Refusal(family, p));
        p.ArrivalPending = true;
        Assert.Equal("I am not available yet.", FollowerConsent.Refusal(family, p));
        p.Mistreatment = 1;
        Assert.StartsWith("You hurt me.", FollowerConsent.Refusal(family, p));
        p.IndependentVillage = "village";
        // Each step adds one more reason and its message replaces the last, so the reasons are
        // checked from independent village, mistreatment, pending arrival and accepted job down to
        // affection.
        Assert.StartsWith("I belong to my own village", FollowerConsent.Refusal(family, p));

        var q = family.WelcomeSettler(FamilyNames.Male, 1);
        q.Order = "Follow";
        // With 70 as the second argument, 80 gives true while 60 and positive infinity give false.
        Assert.True(FollowerTravel.CatchUp(q, 80, 70));
        Assert.False(FollowerTravel.CatchUp(q, 60, 70));
        Assert.False(FollowerTravel.CatchUp(q, double.PositiveInfinity, 70));
        q.ArrivalPending = true;
        Assert.False(FollowerTravel.CatchUp(q, 80, 70));
        q.ArrivalPending = false; q.Order = "Stay";
        // A pending arrival or a Stay order stops catch-up even at 80.
        Assert.False(FollowerTravel.CatchUp(q, 80, 70));
    }

    // J15: orders need a selected, nearby, grown companion who has arrived.
    [Fact]
    public void OrdersNeedASelectedNearbyGrownCompanion()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        var plugin = TestGame.Plugin;
        // With nobody selected SetOrder reports false rather than throwing.
        Assert.False(plugin.SetOrder("Follow"));
        var actor = Settle(game);
        plugin.Select(actor.Person);
        actor.Person.Age = 10f;
        Throws("Select a grown companion first", () => plugin.CommandCombat("Passive"));
        actor.Person.Age = 30f;
        // Follow is refused for the new settler's lack of affection, and the order stays Home,
        // while Stay is accepted without it.
        Throws("I do not know you well enough", () => plugin.SetOrder("Follow"));
        Assert.Equal("Home", actor.Person.Order);
        Assert.True(plugin.SetOrder("Stay"));
        TestGame.Player.transform.position += Vector3.right * 20f;
        // Twenty metres away the order cannot be changed, and Stay remains.
        Throws("in person first", () => plugin.SetOrder("Home"));
        Assert.Equal("Stay", actor.Person.Order);
    }

    // J33: the main menu shows the embedded Dynasties wordmark and version under the game's logo, without
    // catching clicks, while the menu is open and the setting allows it.
    [Fact]
    public void TheMainMenuShowsTheDynastiesWordmarkUnderTheGameLogo()
    {
        // The game stops at the main menu; a second and a half lets the wordmark be placed under
        // the logo.
        using var game = new TestGame(enterWorld: false);
        game.Run(1.5f);
        var menu = FejdStartup.instance.m_mainMenu;
        var title = menu.transform.Find("Logo/DynastiesTitle").gameObject;
        Assert.True(title.activeInHierarchy);
        var wordmark = title.GetComponentInChildren<Image>();
        Assert.Equal("Dynasties carved oak", wordmark.sprite.name);
        Assert.Contains("ZalvaTor", title.GetComponentInChildren<TMP_Text>().text);
        // No graphic of the wordmark is a raycast target, so clicks reach the menu beneath it.
        Assert.DoesNotContain(title.GetComponentsInChildren<Graphic>(), g => g.raycastTarget);

        TestGame.Plugin.MenuBranding.Value = false;
        game.Run(0.1f);
        // Turning the setting off hides the wordmark; turning it back on while the menu is closed
        // still leaves it off.
        Assert.False(title.activeSelf);
        TestGame.Plugin.MenuBranding.Value = true;
        menu.SetActive(false);
        game.Run(0.1f);
        Assert.False(title.activeSelf);
        menu.SetActive(true);
        game.Run(0.1f);
        Assert.True(title.activeInHierarchy);
    }

    // J34: with the hammer in hand, the plug-in's pieces sit under their own "Dynasties" build tab, in the
    // build menu and on the hud; its Soul Idol and backpack are craftable items.
    [Fact]
    public void TheHammerOffersTheDynastiesPiecesUnderTheirOwnTab()
    {
        using var game = new TestGame();
        var player = TestGame.Player;
        // God mode is switched on before the hammer is equipped and the build hud is read.
        player.SetGodMode(true);
        Assert.True(player.EquipItem(Give("Hammer")));
        game.Run(0.1f);
        var hudTab = Hud.instance.m_pieceCategoryTabs.Single(t => t.activeSelf && t.GetComponentInChildren<TMP_Text>().text == DynastiesBuildTab.Label);
        // The tab's left-click handler is called directly with its own input handler, as a click
        // would.
        hudTab.GetComponent<UIInputHandler>().m_onLeftDown(hudTab.GetComponent<UIInputHandler>());
        Assert.Equal(DynastiesBuildTab.Category, player.GetBuildTool().GetSelectedCategory());

        Hud.instance.m_buildUi.OpenBuildMenu();
        TestGame.Click("DynastiesBuildTab");
        // The build menu's piece buttons are private, so they are read through reflection.
        var listed = ((System.Collections.IList)HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_pieceButtons").GetValue(Hud.instance.m_buildUi))
            .Cast<BuildUiPieceButton>().Select(b => b.Piece.name).ToList();
        Assert.Contains(SummonAltar.PrefabName, listed);
        Assert.Contains(GoldRock.PrefabName, listed);
        Assert.Contains("Dynasties_NoticeBoard", listed);
        // Every listed piece has the Dynasties_ prefix, so no game pieces slip under the tab.
        Assert.All(listed, name => Assert.StartsWith("Dynasties_", name));
        foreach (string item in new[] { SoulIdol.PrefabName, FamilyState.BackpackPrefab })
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item && r.m_item.name == item);
    }

    // J34: the Dynasties tab takes the first category free of tabs and other pieces, once, and its pieces
    // move under it.
    [Fact]
    public void TheDynastiesTabTakesTheFirstFreeCategoryOnce()
    {
        GameObject Make(string name, Piece.PieceCategory category)
        {
            var go = new GameObject(name);
            go.AddComponent<Piece>().m_category = category;
            return go;
        }
        var table = new GameObject("table").AddComponent<PieceTable>();
        // Category 11 already has another tab, and the piece below takes category 10.
        table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, (Piece.PieceCategory)11 });
        table.m_categoryLabels.AddRange(new[] { "$hud_misc", "Other mod" });
        table.m_pieces.Add(Make("their_piece", (Piece.PieceCategory)10));
        DynastiesBuildTab.Configure(table);
        // With no Dynasties_ piece in the table, the first Configure adds no category.
        Assert.Equal(2, table.m_categories.Count);
        var ours = Make("Dynasties_Thing", Piece.PieceCategory.Misc);
        table.m_pieces.Add(ours);
        DynastiesBuildTab.Configure(table);
        DynastiesBuildTab.Configure(table);
        // With 10 taken by a piece and 11 by a tab, the Dynasties tab lands on 12, and the
        // repeated call adds no second label.
        Assert.Equal((Piece.PieceCategory)12, DynastiesBuildTab.Category);
        Assert.Equal(1, table.m_categoryLabels.Count(l => l == DynastiesBuildTab.Label));
        Assert.Equal(DynastiesBuildTab.Category, ours.GetComponent<Piece>().m_category);
        table.UpdateAvailable();
        // After UpdateAvailable the selection array is longer than 12, so it has a slot for
        // category 12.
        Assert.True(table.m_selectedPiece.Length > 12);
    }

    // J35: a resident killed dies into remains; the player carries them, sets them down, prepares a pyre and
    // lights it from the altar's Memorials page; the pyre burns down to ashes.
    [Fact]
    public void ADeadResidentIsCarriedLaidOnAPyreAndBurnedToAshes()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(0f, 0f, 3f)).GetComponent<SummonAltar>();
        var actor = Settle(game);
        var person = actor.Person;
        var lethal = new HitData();
        lethal.m_damage.m_damage = 99999f;
        // Damage of 99999 kills the resident outright; a second later their remains lie on the
        // ground.
        actor.Body.Damage(lethal);
        game.Run(1f);
        Assert.Equal("Ground", person.Remains);
        Assert.Single(Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None), v => v.name == "Remains of " + person.Name);
        TestGame.Use(Object.FindObjectsByType<RemainsInteraction>(FindObjectsSortMode.None).Single());
        Assert.Equal("Carried", person.Remains);
        game.Run(0.2f);
        // Equipping a weapon while carrying sets the remains down again.
        Assert.True(TestGame.Player.EquipItem(Give("Club")));
        Assert.Equal("Ground", person.Remains);
        game.Run(0.2f);
        Give("Wood", 10);
        Give("Resin", 5);
        // The alternate use on the placed remains prepares the pyre and uses up all ten wood
        // given.
        TestGame.Use(Object.FindObjectsByType<RemainsInteraction>(FindObjectsSortMode.None).Single(), alt: true);
        Assert.Equal("Pyre", person.Remains);
        Assert.Equal(0, Count("Wood"));

        Assert.True(TestGame.Use(altar));
        game.Run(0.2f);
        // The pyre is lit by following the altar's pages, pausing a tenth of a second after each
        // click.
        foreach (string caption in new[] { "Family", "Memorials", "Say farewell to " + person.Name, "Light the funeral pyre" })
        {
            TestGame.Click(caption);
            game.Run(0.1f);
        }
        Assert.Equal("Burning", person.Remains);
        Assert.Equal("", FamilyAudio.Audit()); // every family sound comes from the game's own effects
        // After 31 seconds, past the burn time, the remains have become ashes and one remains
        // object is left.
        game.Run(31f);
        Assert.Equal("Ashes", person.Remains);
        Assert.Single(Object.FindObjectsByType<RemainsInteraction>(FindObjectsSortMode.None));
    }

    // J35: funeral steps go in order (carry one at a time, place, prepare, light), a pyre burns for thirty
    // seconds into ashes once, and a death is recorded once.
    [Fact]
    public void FuneralStepsGoInOrderAndAPyreBurnsToAshesOnce()
    {
        var family = FamilyState.Create(1, "Founder", FamilyNames.Male);
        var a = family.WelcomeSettler(0, 0);
        var b = family.WelcomeSettler(1, 2);
        Throws("cannot be picked up", () => family.CarryRemains(a));
        Assert.True(family.RecordDeath(a));
        // A second RecordDeath for the same person returns false, so a death is kept only once.
        Assert.False(family.RecordDeath(a));
        family.RecordDeath(b);
        Throws("Prepare a funeral pyre first", () => family.LightPyre(a));
        family.CarryRemains(a);
        Throws("already carrying someone", () => family.CarryRemains(b));
        Throws("Place the remains down first", () => family.PreparePyre(a));
        family.PlaceRemains(a, 1, 2, 3);
        // Placing at 1, 2, 3 stores X = 1 and Z = 3; the height is not checked.
        Assert.Equal(("Ground", 1f, 3f), (a.Remains, a.X, a.Z));
        Throws("You are not carrying these remains", () => family.PlaceRemains(a, 0, 0, 0));
        family.PreparePyre(a);
        family.LightPyre(a);
        family.Tick(29, 0, 1);
        Assert.Equal("Burning", a.Remains);
        // 29 seconds leave it burning; one more reaches 30 and gives ashes, and five more add no
        // second history entry.
        family.Tick(1, 0, 1);
        family.Tick(5, 0, 1);
        Assert.Equal("Ashes", a.Remains);
        Assert.Single(family.History, h => h == a.Name + " was laid to rest.");
    }
}

using System.Linq;
using UnityEngine;
using Xunit;
using ZalvaTor;

// Family life in a game session: courtship and marriage with the player (J3), residents marrying each
// other (J4), pregnancy and birth (J5), ageing and death of old age (J6), succession (J7) and the death
// of a resident (J8).
public class FamilyLifeTests
{
    // A room of 6 x 6 metres under a roof at the given point, with beds along its back and a chest.
    static Container House(Vector3 center, int beds)
    {
        Vector3 at(Vector3 point) => point - TestGame.Player.transform.position;
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++) TestGame.Build("wood_roof", at(center + new Vector3(x * 2f, 3f, z * 2f)));
        for (int i = 0; i < beds; i++) TestGame.Build("bed", at(center + new Vector3(-2f + i * 1.2f, 0f, 2f)));
        var chest = TestGame.Build("piece_chest_wood", at(center + new Vector3(0f, 0f, -2f))).GetComponent<Container>();
        // The plug-in classifies chests as household or private storage on a timer that is a static of
        // its assembly, so it outlives the earlier sessions of this test process; ask for a fresh
        // classification, as the plug-in's own storage scenario does after building.
        PlayerHomeStorage.Invalidate();
        return chest;
    }

    // Married to a guest who answered the offering, as the conversation's marriage does.
    static Person Spouse(FamilyState family)
    {
        var spouse = family.Invite("Freya", today: 0);
        spouse.Affection = 60;
        family.Marry(spouse);
        return spouse;
    }

    // The pregnancy is due at once and the next family tick brings the child.
    static Person BornNow(TestGame game, FamilyState family, Person mother)
    {
        family.PregnancyMother = mother.Id; family.PregnancyFather = family.ActiveId; family.BirthDay = System.Math.Max(0, family.LastDay);
        game.Run(1.1f);
        return family.People.Single(p => p.ParentA == mother.Id);
    }

    // The player stands beside the resident, opens the conversation (Shift+E) and picks the choices.
    // At midday, the family founded where the player stands, in a longhouse with the given beds around them;
    // returns that spot.
    static Vector3 Longhouse(TestGame game, int beds)
    {
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        var start = TestGame.Player.transform.position;
        House(start, beds);
        game.Run(3.1f);
        VillageLife.DesignateHere(true);
        return start;
    }

    static void Converse(TestGame game, Person person, params string[] choices)
    {
        var actor = TestGame.Plugin.Actors[person.Id];
        TestGame.Player.transform.position = actor.transform.position + Vector3.right;
        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        game.Run(0.02f);
        foreach (var choice in choices) { TestGame.Click(choice); game.Run(0.02f); }
    }

    static int Count(Inventory inventory, string prefab) =>
        inventory.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    // J3: courting a guest in conversation (time together, a raspberry) to 60 affection, then marrying her.
    [Fact]
    public void ThePlayerCourtsAGuestInConversationAndMarriesHer()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        var family = TestGame.Family;
        var guest = family.Invite("Freya", today: 0);
        guest.Affection = 25;
        TestGame.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 1);
        game.Run(1.1f);

        Converse(game, guest, "Talk & trade", "Spend a moment together", "Give a raspberry (+20 affection)");
        Assert.Equal(60, guest.Affection);
        Assert.Equal(0, Count(TestGame.Player.GetInventory(), "Raspberry"));
        TestGame.Click("More choices (1/2)");
        game.Run(0.02f);
        TestGame.Click("Discuss marriage (60 affection)");
        game.Run(0.02f);
        TestGame.Click("Ask to marry");
        Assert.Same(guest, family.Partner);
        Assert.Equal(family.ActiveId, guest.Spouse);
        Assert.False(guest.Candidate);
        Assert.Equal("Spouse", family.Relationship(guest));
        Assert.Contains("Founder and Freya married.", family.History);
    }

    // J4: settlers who meet by day reach 70 affection, propose, marry as happy residents and ask for a home.
    [Fact]
    public void SettledResidentsWhoMeetOftenEnoughMarryAndAskForAHome()
    {
        using var game = new TestGame();
        // The player stands aside, out of the way between the two.
        TestGame.Player.transform.position = Longhouse(game, 2) + new Vector3(2.5f, 0f, -1f);
        var family = TestGame.Family;
        var a = family.WelcomeSettler(FamilyNames.Male, 0);
        var b = family.WelcomeSettler(FamilyNames.Female, 1);
        a.LastMealDay = b.LastMealDay = TestGame.Plugin.WorldDays;
        foreach (var p in new[] { a, b }) p.Personal.Add(new PackItem { Prefab = "Raspberry", Stack = 2 });
        TestGame.Plugin.RefreshActors();
        for (int i = 0; i < 8 && family.Bond(a, b) == null; i++) game.Run(1f);
        var bond = family.Bond(a, b);
        Assert.Equal(1, bond.Meetings);
        Assert.False(family.Married(a));

        // Many peaceful meetings later, a minute after the last one:
        bond.Affection = 66; bond.NextMeeting = family.PlayedSeconds;
        for (int i = 0; i < 12 && !family.Married(a); i++) game.Run(1f);
        Assert.Equal((b.Id, a.Id), (a.Spouse, b.Spouse));
        Assert.True(bond.Affection >= 70);
        Assert.False(bond.Proposed);
        Assert.Contains(a.Name + " and " + b.Name + " married. They can now claim a family home.", family.History);
        var first = family.People.Single(p => p.Id == bond.A);
        Assert.Equal(("Household", first.Spouse), (first.Wish, first.WishValue));
    }

    // J5: the player's child, planned in conversation in a stocked family home, is born there when due.
    [Fact]
    public void AMarriedCoupleInTheirFamilyHomePlansAChildAndItIsBornThere()
    {
        using var game = new TestGame();
        var plugin = TestGame.Plugin;
        EnvMan.instance.m_dayLengthSec = 20;
        plugin.PregnancyDays.Value = 0.05f;
        var start = Longhouse(game, 1);
        var family = TestGame.Family;
        var spouse = Spouse(family);
        spouse.LastMealDay = plugin.WorldDays;
        var homeAt = start + new Vector3(7f, 0f, 0f);
        var pantry = House(homeAt, 3);
        game.Run(3.1f);
        TestGame.Player.transform.position = homeAt;
        var home = VillageLife.DesignateHere(false);
        game.Run(1f);
        Assert.Same(home, family.HomeOf(spouse));
        Assert.Same(home, family.HomeOf(family.Active));
        Assert.Equal("Stock at least one edible food per resident and expected child in this home's chest.", Settlement.PlayerChildReadiness());
        pantry.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);

        Converse(game, spouse, "Home & plans", "Household decisions", "Plan a child together");
        Assert.Equal((spouse.Id, family.ActiveId, home.Id), (family.PregnancyMother, family.PregnancyFather, family.PregnancyHome));
        Assert.Equal(1, family.ExpectedChildren(home));
        game.Run(3f);
        var child = family.People.Single(p => p.ParentA == spouse.Id);
        Assert.Equal((family.ActiveId, home.Id, "Foundersson"), (child.ParentB, child.HouseholdId, child.Patronymic));
        Assert.Contains(child.Name, FamilyNames.Pool(child.Model));
        Assert.Equal("", family.PregnancyMother);
        Assert.True(plugin.Actors.ContainsKey(child.Id));
        Assert.True(spouse.NextChildDay > family.LastDay + 1);
        Assert.Equal("The parents need more time before another child.", family.ChildReadiness(Grown(home)));
    }

    // J5: a resident couple's child, approved on the altar's Homes page, is born in their home when due.
    [Fact]
    public void AResidentCoupleHasTheChildThePlayerApprovesOnTheHomesPage()
    {
        using var game = new TestGame();
        var plugin = TestGame.Plugin;
        EnvMan.instance.m_dayLengthSec = 20;
        plugin.PregnancyDays.Value = 0.05f;
        var start = Longhouse(game, 1);
        var family = TestGame.Family;
        var husband = family.WelcomeSettler(FamilyNames.Male, 0);
        var wife = family.WelcomeSettler(FamilyNames.Female, 1);
        family.Socialize(husband, wife);
        family.Bond(husband, wife).Proposed = true;
        family.ApproveMarriage(family.Bond(husband, wife));
        var homeAt = start + new Vector3(7f, 0f, 0f);
        House(homeAt, 3).GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);
        game.Run(3.1f);
        TestGame.Player.transform.position = homeAt;
        var home = VillageLife.DesignateHere(false);
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(0f, 0f, -4f));
        game.Run(1.5f);
        Assert.Same(home, family.HomeOf(wife));
        Assert.Same(home, family.HomeOf(husband));

        Assert.True(TestGame.Use(altar.GetComponent<SummonAltar>()));
        game.Run(0.1f);
        TestGame.Click("Homes");
        game.Run(0.1f);
        TestGame.Click("Approve a child for " + home.Name);
        var pregnancy = Assert.Single(family.HouseholdPregnancies);
        Assert.Equal((wife.Id, husband.Id, home.Id), (pregnancy.Mother, pregnancy.Father, pregnancy.Home));
        game.Run(3f);
        var child = family.People.Single(p => p.ParentA == wife.Id);
        Assert.Equal((husband.Id, home.Id, FamilyNames.Patronymic(husband.Name, child.Model)), (child.ParentB, child.HouseholdId, child.Patronymic));
        Assert.Empty(family.HouseholdPregnancies);
        Assert.Contains(child.Name + " was born to " + wife.Name + " and " + husband.Name + ".", family.History);
    }

    // The home with another bed, so only the parents' rest stands in the way of another child.
    static HouseholdSite Grown(HouseholdSite home)
    {
        home.Beds.Add(new HomeFixture { Key = "another bed" });
        return home;
    }

    // J6: a child grows up and comes of age at the ceremony; the parents grow frail and die of old age.
    [Fact]
    public void ChildrenGrowUpAndComeOfAgeWhileTheirParentsGrowFrailAndDieOfOldAge()
    {
        using var game = new TestGame();
        var plugin = TestGame.Plugin;
        plugin.DaysPerYear.Value = 0.05f; plugin.ElderAge.Value = 30f; plugin.MaxAge.Value = 40f;
        EnvMan.instance.m_dayLengthSec = 20;
        plugin.StartFamily();
        var family = TestGame.Family;
        var founder = family.Active;
        var spouse = Spouse(family);
        var child = BornNow(game, family, spouse);
        for (int i = 0; i < 40 && child.Age < 13f; i++) game.Run(0.5f);
        Assert.Equal("Teenager", child.Stage);
        Assert.True(founder.Alive);
        var elder = plugin.Actors[spouse.Id];
        Assert.True(elder.IsElder);
        Assert.False(elder.CanFight);
        Assert.Equal(plugin.ResidentHealth.Value * FamilyState.Frailty(spouse.Age, 30f, 40f), elder.Body.GetMaxHealth(), 0);
        Assert.True(elder.Body.GetMaxHealth() < plugin.ResidentHealth.Value);

        Converse(game, child, "Talk & trade", "Coming-of-age ceremony", "Confirm ceremony and enable succession");
        Assert.True(child.CameOfAge);
        Assert.Same(child, family.Heir);
        var player = TestGame.Player;
        for (int i = 0; i < 30 && TestGame.Player == player; i++) game.Run(1f);
        Assert.Equal((false, true, "Ground"), (spouse.Alive, spouse.DiedOfAge, spouse.Remains));
        Assert.Equal((false, true), (founder.Alive, founder.DiedOfAge));
        Assert.Contains(spouse.Name + " died peacefully of old age, aged 40.", family.History);
        Assert.Equal(child.Name, TestGame.Player.GetPlayerName());
        Assert.Equal(2, TestGame.Family.Generation);
    }

    // J7: on the player's death the heir respawns with a quarter of the skills and their own belongings.
    [Fact]
    public void WhenThePlayerDiesTheHeirTakesOverWithTheirOwnBelongings()
    {
        using var game = new TestGame();
        var plugin = TestGame.Plugin;
        plugin.StartFamily();
        var family = TestGame.Family;
        var founder = family.Active;
        var heir = BornNow(game, family, Spouse(family));
        heir.Age = 13f;
        family.ComeOfAge(heir);
        var pack = plugin.Actors[heir.Id].Pack.GetInventory();
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 5);
        for (int i = 0; i < 8; i++) TestGame.Player.RaiseSkill(Skills.SkillType.Clubs, 100f);

        var founderBody = TestGame.Player;
        var lethal = new HitData { m_hitType = HitData.HitType.Self };
        lethal.m_damage.m_damage = 99999f;
        founderBody.Damage(lethal);
        Assert.False(founder.Alive);
        Assert.Equal(heir.Id, family.PendingHeir);
        Assert.False(plugin.Actors.ContainsKey(heir.Id));
        game.Run(13f);

        var player = TestGame.Player;
        Assert.NotSame(founderBody, player);
        Assert.Equal((heir.Name, heir.Model), (player.GetPlayerName(), player.GetPlayerModel()));
        Assert.Equal((heir.Id, 2, ""), (TestGame.Family.ActiveId, TestGame.Family.Generation, TestGame.Family.PendingBelongings));
        Assert.Equal(2f, player.GetSkills().GetSkillList().Single(s => s.m_skill == Skills.SkillType.Clubs).m_level);
        Assert.Equal((1, 5), (Count(player.GetInventory(), "Club"), Count(player.GetInventory(), "Flint")));
        Assert.Empty(TestGame.Family.Active.Pack);

        game.Restart();
        Assert.Equal("", TestGame.Plugin.LoadError);
        Assert.Equal((heir.Id, 2), (TestGame.Family.ActiveId, TestGame.Family.Generation));
        Assert.Equal(heir.Name, TestGame.Player.GetPlayerName());
    }

    // J8: lethal damage kills a resident for good: death recorded, cargo dropped, remains left where they fell.
    [Fact]
    public void AResidentKilledInTheWorldDiesForGoodAndLeavesRemains()
    {
        using var game = new TestGame();
        var plugin = TestGame.Plugin;
        plugin.StartFamily();
        var family = TestGame.Family;
        var settler = family.WelcomeSettler(FamilyNames.Male, 0);
        game.Run(1.1f);
        var actor = plugin.Actors[settler.Id];
        actor.Pack.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 3);
        float health = actor.Body.GetHealth();
        var hit = new HitData();
        hit.m_damage.m_damage = 20f;
        actor.Body.Damage(hit);
        Assert.Equal(health - 20f * plugin.ResidentDamage.Value, actor.Body.GetHealth(), 2);
        Assert.True(settler.Alive);

        var lethal = new HitData();
        lethal.m_damage.m_damage = 99999f;
        actor.Body.Damage(lethal);
        Assert.Equal((false, false, "Ground"), (settler.Alive, settler.DiedOfAge, settler.Remains));
        Assert.Contains(settler.Name + " died. Their remains await a farewell.", family.History);
        Assert.Empty(settler.Pack);
        Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_dropPrefab.name == "Flint" && d.m_itemData.m_stack == 3);
        game.Run(2f);
        Assert.False(actor);
        Assert.False(plugin.Actors.ContainsKey(settler.Id));
        Assert.Single(Object.FindObjectsByType<RemainsInteraction>(FindObjectsSortMode.None), r => r.Person == settler);
        var body = Assert.Single(Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None), v => v.name == "Remains of " + settler.Name);
        Assert.Null(body.GetComponent<Ragdoll>());
        Assert.DoesNotContain(settler, family.Residents);
    }
}

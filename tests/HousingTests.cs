using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZalvaTor;

public class HousingTests
{
    // Long enough for the plug-in's scene caches (3 s) and its home storage survey (every 2 s) to see a new piece.
    const float Settle = 5.5f;

    // A settler, carrying a hammer, an axe and wood, reserves a site of its own and sets down its storage.
    internal static (FamilyActor, CottagePlot) SettlerWithStorage(TestGame game)
    {
        TestGame.Plugin.StartFamily();
        TestGame.Daylight();
        var settler = TestGame.Family.WelcomeSettler(0);
        settler.LastMealDay = TestGame.Plugin.WorldDays + 10;
        foreach (var tool in new[] { "Hammer", "AxeStone" }) settler.Personal.Add(new PackItem { Prefab = tool });
        settler.Personal.Add(new PackItem { Prefab = "Wood", Stack = 10 });
        settler.Personal.Add(new PackItem { Prefab = "Raspberry", Stack = 2 });
        TestGame.Plugin.RefreshActors();
        for (int i = 0; i < 60 && settler.HomeProject == ""; i++) game.Run(1f);
        var actor = TestGame.Plugin.Actors[settler.Id];
        return (actor, CottageProcurement.For(actor));
    }

    // Places a registered piece at a point, turned by yaw, as building it with the hammer does.
    static GameObject Place(string prefab, Vector3 at, float yaw = 0f)
    {
        var piece = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, yaw, 0f));
        piece.GetComponent<Piece>()?.SetCreator(TestGame.Player.GetPlayerID());
        return piece;
    }

    // A chest placed outside the longhouse for a cottage plot, with the player beside it once the plug-in has seen it.
    static GameObject PlotChest(TestGame game)
    {
        var chest = Place("piece_chest_wood", new Vector3(8f, 0f, 0f));
        TestGame.Player.transform.position = new Vector3(5f, 0f, 2f);
        game.Run(Settle);
        return chest;
    }

    // A closed 6 by 6 metre room around the centre: wooden walls and a flat roof at 2 metres.
    static void BuildRoom(Vector3 center)
    {
        for (int i = -2; i <= 2; i += 2)
        {
            Place("woodwall", center + new Vector3(-3f, 1f, i), 90f); Place("woodwall", center + new Vector3(3f, 1f, i), 90f);
            Place("woodwall", center + new Vector3(i, 1f, -3f)); Place("woodwall", center + new Vector3(i, 1f, 3f));
            for (int j = -2; j <= 2; j += 2) Place("wood_roof", center + new Vector3(i, 2f, j));
        }
    }

    static void Drop(string item, int stack, Vector3 at) =>
        ItemDrop.DropItem(ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone(), stack, at, Quaternion.identity);

    // Clicks the shown button whose caption starts so (captions end with distances).
    static void ClickStarting(string start) =>
        TestGame.Click(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.gameObject.activeInHierarchy && b.name.StartsWith(start))?.name ?? start);

    static bool Shown(string text) =>
        UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => t.gameObject.activeInHierarchy && t.text == text);

    // Founds the dynasty at an altar beside a roofed room with a bed and a chest, and begins to designate the
    // room as the longhouse on the Homes page.
    static (SummonAltar, Bed) LonghouseDraft(TestGame game)
    {
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(4.5f, 0f, 0f)).GetComponent<SummonAltar>();
        game.Run(0.5f);
        TestGame.Use(altar); game.Run(0.3f);
        TestGame.Click("Begin my dynasty here"); game.Run(0.3f);
        BuildRoom(Vector3.zero);
        var bed = Place("bed", new Vector3(-1.5f, 0f, 1.5f)).GetComponent<Bed>();
        Place("piece_chest_wood", new Vector3(-1.5f, 0f, -1.5f));
        game.Run(Settle);
        TestGame.Click("Homes"); game.Run(0.2f);
        TestGame.Click("Designate longhouse here"); game.Run(0.2f);
        return (altar, bed);
    }

    // The same, with the room's bed and chest selected and the designation saved.
    static SummonAltar FoundWithLonghouse(TestGame game)
    {
        var (altar, _) = LonghouseDraft(game);
        ClickStarting("[ ] Bed 1"); game.Run(0.2f);
        ClickStarting("[ ] Chest 1"); game.Run(0.2f);
        TestGame.Click("Save designation"); game.Run(0.2f);
        return altar;
    }

    // J26, J24: the player stands in a roofed room, designates it as the longhouse on the Homes page with its bed
    // and chest, and a settler who arrives then has that bed reserved, and sleeps in it at night by the lit fire.
    [Fact]
    public void TheLonghouseDesignatedOnTheHomesPageGivesANewSettlerItsBedToSleepIn()
    {
        using var game = new TestGame();
        FoundWithLonghouse(game);
        var longhouse = TestGame.Family.Longhouse;
        Assert.NotNull(longhouse);
        Assert.Single(longhouse.Beds);
        Assert.Single(longhouse.Storage);

        var settler = TestGame.Family.WelcomeSettler(0);
        TestGame.Plugin.RefreshActors();
        game.Run(1.5f);
        Assert.Equal(longhouse.Beds[0].Key, settler.BedKey);
        Assert.True(settler.HasBed);

        Place("fire_pit", new Vector3(1.5f, 0f, -1.5f));
        settler.LastMealDay = TestGame.Plugin.WorldDays + 10;
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0f;
        var actor = TestGame.Plugin.Actors[settler.Id];
        for (int i = 0; i < 30 && !actor.Sleeping; i++) game.Run(1f);
        Assert.True(actor.Sleeping);
    }

    // J26: claiming a bed in a roofed room (E on the bed) makes the chest under the same roof the player's
    // private home storage, which the household no longer uses and whose hover text says so.
    [Fact]
    public void ClaimingABedMakesTheChestUnderTheSameRoofPrivateHomeStorage()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        BuildRoom(Vector3.zero);
        var bed = Place("bed", new Vector3(-1.5f, 0f, 1.5f)).GetComponent<Bed>();
        var chest = Place("piece_chest_wood", new Vector3(1.5f, 0f, 1.5f)).GetComponent<Container>();
        game.Run(Settle);
        Assert.True(FamilyHome.IsHouseholdChest(chest));

        Assert.True(TestGame.Use(bed));
        game.Run(0.5f);
        Assert.False(FamilyHome.IsHouseholdChest(chest));
        Assert.Contains("Private home storage (claimed bed)", chest.GetHoverText());
    }

    // J26: the Homes page names what a longhouse still lacks (a bed, then a chest) before it can be saved,
    // and refuses a bed that the player has claimed.
    [Fact]
    public void TheHomesPageNamesWhatALonghouseStillLacks()
    {
        using var game = new TestGame();
        var (_, bed) = LonghouseDraft(game);
        Assert.True(Shown("Needs a companion bed."));
        TestGame.Click("Save designation"); game.Run(0.2f);
        Assert.Null(TestGame.Family.Longhouse);

        ClickStarting("[ ] Bed 1"); game.Run(0.2f);
        Assert.True(Shown("Choose at least one chest."));
        ClickStarting("[ ] Chest 1"); game.Run(0.2f);
        Assert.True(Shown("Building requirements met. Save to reserve these fixtures."));
        bed.SetOwner(TestGame.Player.GetPlayerID(), "Founder");
        TestGame.Click("Clear selections"); game.Run(0.2f);
        ClickStarting("[ ] Bed 1"); game.Run(0.2f);
        ClickStarting("[ ] Chest 1"); game.Run(0.2f);
        Assert.True(Shown("Bed 1: claimed by a player."));
    }

    // J27: on the Construction page the player designates a chest as a cottage plot, whose outline shows
    // nearby and whose materials are listed; rotates it (which shows its preview) and approves it for a settler
    // waiting for a home, whose home project it becomes.
    [Fact]
    public void ACottagePlotIsDesignatedRotatedPreviewedAndApprovedOnTheConstructionPage()
    {
        using var game = new TestGame();
        var altar = FoundWithLonghouse(game);
        var settler = TestGame.Family.WelcomeSettler(0);
        TestGame.Plugin.RefreshActors();
        var chest = PlotChest(game);
        TestGame.Click("Construction"); game.Run(0.2f);
        TestGame.Click("Use for a three-bed cottage"); game.Run(0.5f);
        var plot = chest.GetComponent<CottagePlot>();
        Assert.NotNull(plot);
        Assert.Equal(3, plot.BedCount);
        Assert.True(chest.GetComponent<CottagePlotBoundary>().Visible);
        Assert.True(Shown("Remaining materials: 157 wood, 5 stone. Add wood to light the completed fire."));
        float yaw = plot.Rotation.eulerAngles.y;

        TestGame.Click("Rotate 90 degrees"); game.Run(0.2f);
        Assert.Equal((yaw + 90f) % 360f, plot.Rotation.eulerAngles.y, 3);
        Assert.NotNull(GameObject.Find("Cottage preview"));

        TestGame.Use(altar); game.Run(0.3f);
        TestGame.Click("Construction"); game.Run(0.2f);
        TestGame.Click("Approve for " + settler.Name); game.Run(0.5f);
        Assert.True(plot.Approved);
        Assert.Equal(settler.Id, plot.PartnerA);
        Assert.Equal(BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO()), settler.HomeProject);
    }

    // J27: a plot is refused while its footprint holds a building or another approved cottage lies within
    // 10 metres, and a parent whose children outnumber the spare beds cannot be approved for it.
    [Fact]
    public void ACottagePlotRefusesABlockedFootprintACrowdedSiteAndAFamilyTooLarge()
    {
        using var game = new TestGame();
        FoundWithLonghouse(game);
        var family = TestGame.Family;
        var parent = family.WelcomeSettler(0);
        family.NextOfferingDay = 0;
        var single = family.WelcomeSettler(1);
        for (int i = 0; i < 3; i++) family.People.Add(new Person { Name = "Child " + i, Age = 6 + i, ParentA = parent.Id });
        TestGame.Plugin.RefreshActors();
        var first = PlotChest(game);
        TestGame.Click("Construction"); game.Run(0.2f);
        TestGame.Click("Use for a three-bed cottage"); game.Run(0.5f);
        var plot = first.GetComponent<CottagePlot>();
        Assert.Equal("", plot.SiteIssue(true));

        var wall = Place("woodwall", plot.Center);
        Assert.Equal("The cottage footprint overlaps a building, tree or rock.", plot.SiteIssue(true));
        Assert.True(wall.GetComponent<WearNTear>().Remove());
        game.Run(0.1f);

        var refused = Assert.Throws<InvalidOperationException>(() => plot.Approve(parent));
        Assert.Equal("This family needs more than 3 beds; choose a larger home.", refused.Message);
        plot.Approve(single);
        Assert.True(plot.Approved);

        var second = Place("piece_chest_wood", new Vector3(12f, 0f, -6f));
        TestGame.Player.transform.position = new Vector3(9f, 0f, -4f);
        game.Run(Settle);
        Cottage.Designate(second.GetComponent<Container>(), true);
        game.Run(0.5f);
        Assert.Equal("Another cottage already reserves this space.", second.GetComponent<CottagePlot>().SiteIssue(true));
    }

    // J27: on a slope with a boulder a plot passes only with ground preparation, never over 1.5 metres of
    // lowering; approved, it keeps a plan that clears the boulder with a pickaxe first, then lowers the ground
    // to the lowest surveyed point, with the floor just above it.
    [Fact]
    public void ASlopedPlotWithABoulderIsApprovedWithAPlanToClearAndLowerIt()
    {
        using var game = new TestGame();
        FoundWithLonghouse(game);
        var settler = TestGame.Family.WelcomeSettler(0);
        TestGame.Plugin.RefreshActors();
        var chest = PlotChest(game);
        Cottage.Designate(chest.GetComponent<Container>(), false);
        game.Run(0.5f);
        var plot = chest.GetComponent<CottagePlot>();
        void Slope(float rise)
        {
            WorldGenerator.instance.GroundHeight = (x, z) => Math.Max(0f, x - 9f) * rise;
            Heightmap.FindHeightmap(plot.Center).Regenerate();
        }
        Slope(.4f);
        Assert.Equal("Choose dry ground requiring no more than 1.5 metres of lowering.", plot.SiteIssue(true));
        Slope(.15f);
        Assert.Equal("Choose flatter ground; the cottage will not alter terrain.", plot.SiteIssue(false));
        Assert.Equal("", plot.SiteIssue(true));
        var boulder = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4"), plot.Center + new Vector3(1f, 0f, 0f), Quaternion.identity);
        Assert.Equal("", plot.SiteIssue(true));

        plot.Approve(settler);
        Assert.True(plot.Approved);
        var plan = CottageGroundPreparation.Read(plot);
        Assert.Equal(0f, plan.Floor, 3);
        Assert.Equal(.1f, plot.Center.y, 3);
        Assert.Equal(new[] { BackgroundTimber.Identify(boulder.GetComponent<ZNetView>().GetZDO()) }, plan.Clearance);
        Assert.True(CottageClearance.Pending(plot));
        Assert.Equal("Pickaxe", CottageProcurement.RequiredTool(plot));
        Assert.True(CottageGroundPreparation.Pending(plot));
        Assert.All(plan.Cells, c => Assert.Equal(c.Original - plan.Floor < .025f, c.Applied));
        Assert.Contains(plan.Cells, c => !c.Applied && c.Original > 1f);
    }

    // J28: a settler without a home, with loose wood and stone nearby, surveys a site with an access path
    // to the village, crafts a hammer and an axe and sets down its own construction storage there.
    [Fact]
    public void AHomelessSettlerSurveysASiteWithAnAccessPathAndSetsDownItsConstructionStorage()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Daylight();
        var settler = TestGame.Family.WelcomeSettler(0);
        settler.LastMealDay = TestGame.Plugin.WorldDays + 10;
        settler.Personal.Add(new PackItem { Prefab = "Raspberry", Stack = 2 });
        TestGame.Plugin.RefreshActors();
        Drop("Wood", 50, new Vector3(3f, .2f, 3f));
        Drop("Stone", 30, new Vector3(4f, .2f, 3f));
        for (int i = 0; i < 60 && settler.HomeProject == ""; i++) game.Run(1f);

        var site = settler.HomeSite;
        Assert.NotNull(site);
        Assert.True(site.Access.Surveyed);
        var actor = TestGame.Plugin.Actors[settler.Id];
        Assert.True(AutonomousHousing.HasTool(actor, "Hammer"));
        var plot = CottageProcurement.For(actor);
        Assert.True(plot && plot.Autonomous && plot.Approved);
        Assert.Equal(site.Id, plot.Id);
        Assert.Equal(site.Access.Cells.Count, VillageAccess.Read(plot).Cells.Count);
    }

    // J28: a home site at the foot of a slope gets an access path up to the arrival point on a plateau twelve
    // metres above it.
    [Fact]
    public void AnAccessPathClimbsASlopeToTheArrivalPoint()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        var start = TestGame.Player.transform.position;
        WorldGenerator.instance.GroundHeight = (x, z) => Mathf.Clamp((start.x - 5f - x) * .3f, 0f, 12f);
        foreach (var map in UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None)) map.Regenerate();
        var site = new AutonomousHomeSite { X = start.x + 10f, Z = start.z, OriginX = start.x - 60f, OriginY = 12f, OriginZ = start.z - 6f };

        string issue; VillageAccessPlan plan;
        // Each try sets up the terrain data of one more zone that the path crosses, as the settler's retries do.
        for (int i = 0; (issue = VillageAccess.Survey(site, new Vector3(site.X, 0f, site.Z), out plan)) != "" && i < 5; i++) game.Run(.5f);
        Assert.Equal("", issue);
        Assert.Equal("Arrival or previous home approach", plan.Destination);
        Assert.Contains(plan.Cells, c => c.Y > 10f);
    }

    // J28: a settler who has reserved a site and set down its storage needs its own hoe for its access path;
    // with one, a step of its work paints the first cell into the zone's saved terrain data (read and written
    // through RemoteTerrainData), and the ground there reads as a road with its height unchanged.
    [Fact]
    public void AnAccessPathCellIsPaintedIntoTheZoneTerrainDataWithTheSettlersOwnHoe()
    {
        using var game = new TestGame();
        var (actor, plot) = SettlerWithStorage(game);
        var cell = VillageAccess.Read(plot).Cells.First(c => !c.Applied);
        var at = VillageAccess.Point(cell);
        actor.transform.position = at;
        Assert.False(VillageAccess.Step(actor, plot));
        Assert.Equal("I need my own usable hoe for the access path", actor.WorkStatus);

        Assert.True(actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Hoe" })));
        Assert.True(VillageAccess.Step(actor, plot));
        game.Run(0.1f);
        Assert.True(VillageAccess.Read(plot).Cells.Single(c => c.X == cell.X && c.Z == cell.Z).Applied);
        var native = cell.Native[0];
        var data = RemoteTerrainData.Read(BackgroundTimber.Resolve(native.Key).GetByteArray(ZDOVars.s_TCData), native.Pitch);
        Assert.Equal(new[] { 1f, 0f, 0f, 1f }, data.Color.Skip(native.Index * 4).Take(4));
        Assert.False(data.Height[native.Index]);
        Assert.True(VillageRoads.At(at));
        Assert.True(Heightmap.FindHeightmap(at).GetHeight(at, out float height) && Math.Abs(height) < .001f);
    }

    // J28: a snapshot of a settler's housing pieces brings back a lost construction storage with its plan,
    // approval and contents, and a snapshot naming an unknown piece is refused before anything changes.
    [Fact]
    public void AHousingSnapshotRestoresALostStorageWithItsPlanAndContents()
    {
        using var game = new TestGame();
        var (actor, plot) = SettlerWithStorage(game);
        var site = AutonomousHousing.Site(actor);
        plot.GetComponent<Container>().GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Flint", Stack = 4 }));
        string snapshot = HousingAnchorEffects.Capture(site);
        int pieces = AutonomousHousing.SeedPieces(site).Length;

        Assert.Throws<InvalidOperationException>(() => HousingAnchorEffects.Restore(site, snapshot.Replace("piece_chest_wood", "no_such_piece")));
        Assert.Equal(pieces, AutonomousHousing.SeedPieces(site).Length);
        Assert.True(plot.GetComponent<WearNTear>().Remove());
        game.Run(0.1f);
        SceneIndex.Clear();
        Assert.Equal(pieces - 1, AutonomousHousing.SeedPieces(site).Length);

        HousingAnchorEffects.Restore(site, snapshot);
        var restored = SceneIndex.Get<CottagePlot>().Single(p => p && p.Id == site.Id);
        Assert.NotSame(plot, restored);
        Assert.True(restored.Autonomous && restored.Approved);
        Assert.Equal(actor.Person.Id, restored.PartnerA);
        Assert.Equal(4, restored.GetComponent<Container>().GetInventory().CountItems("$item_flint"));
        Assert.Equal(pieces, AutonomousHousing.SeedPieces(site).Length);
    }

    // J29: the player hurts a resident three times, a few seconds apart; the resident warns, then leaves and
    // founds an independent village on a surveyed site of its own, takes no more orders, and its pack is its
    // own (E on it opens a conversation instead).
    [Fact]
    public void AResidentHurtThreeTimesLeavesAndFoundsAnIndependentVillage()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Daylight();
        var settler = TestGame.Family.WelcomeSettler(0);
        settler.LastMealDay = TestGame.Plugin.WorldDays + 10;
        TestGame.Plugin.RefreshActors();
        game.Run(1f);
        var actor = TestGame.Plugin.Actors[settler.Id];
        for (int i = 1; i <= 3; i++)
        {
            var hit = new HitData { m_point = actor.transform.position };
            hit.m_damage.m_damage = 1f; hit.SetAttacker(TestGame.Player);
            actor.Body.Damage(hit);
            Assert.Equal(i, settler.Mistreatment);
            game.Run(5.5f);
        }
        for (int i = 0; i < 20 && settler.IndependentVillage == ""; i++) game.Run(1f);

        var village = Assert.Single(TestGame.Family.IndependentVillages);
        Assert.Equal(village.Id, settler.IndependentVillage);
        Assert.Equal(settler.Id, village.Founder);
        Assert.NotNull(settler.HomeSite);
        Assert.Throws<InvalidOperationException>(() => TestGame.Family.RequireCanCommand(settler));
        TestGame.Player.transform.position = actor.transform.position + Vector3.back * 2f;
        Assert.True(TestGame.Use(actor.GetComponent<Container>()));
        game.Run(0.2f);
        Assert.True(TestGame.Plugin.ConversationOpen);
        Assert.False(InventoryGui.IsVisible());
    }

    // J29: of two residents who leave, one is recovering from a blow and the other waits for her infant
    // to walk; once the infant walks, her household's search for a site goes on although the first is
    // still recovering.
    [Fact]
    public void ARecoveringLeaverDoesNotHoldBackAnotherDeparture()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Daylight();
        var recovering = TestGame.Family.WelcomeSettler(FamilyNames.Male, 0);
        var mother = TestGame.Family.WelcomeSettler(FamilyNames.Female, 1);
        var infant = new Person { Name = "Infant", Age = 1, ParentA = mother.Id };
        TestGame.Family.People.Add(infant);
        foreach (var p in new[] { recovering, mother })
        {
            p.LastMealDay = TestGame.Plugin.WorldDays + 10;
            p.Mistreatment = DepartureRules.LeaveThreshold; p.LastMistreatment = TestGame.Family.PlayedSeconds;
        }
        recovering.RecoverySeconds = 600f;
        TestGame.Plugin.RefreshActors();
        const string waiting = "Waiting until our youngest child can walk";
        game.Run(5f);
        Assert.StartsWith(waiting, mother.DepartureStatus);

        infant.Age = 4;
        game.Run(5f);
        Assert.DoesNotContain(waiting, mother.DepartureStatus);
        Assert.True(recovering.RecoverySeconds > 0f);
    }

    // J30: in conversation the player asks a free settler to establish an independent settlement; the Travel
    // page pauses it, and its state is saved with the world and read back in the next session.
    [Fact]
    public void AnIslandSettlementFoundedInConversationIsSavedWithTheWorld()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Daylight();
        var settler = TestGame.Family.WelcomeSettler(0);
        TestGame.Plugin.RefreshActors();
        Drop("Wood", 20, new Vector3(3f, .2f, -6f));
        Drop("Stone", 10, new Vector3(4f, .2f, -6f));
        Drop("Raspberry", 10, new Vector3(5f, .2f, -6f));
        game.Run(1f);
        var actor = TestGame.Plugin.Actors[settler.Id];
        TestGame.Player.transform.position = actor.transform.position + Vector3.back * 2f;
        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        game.Run(0.3f);
        TestGame.Click("Talk & trade"); game.Run(0.3f);
        TestGame.Click("Establish an independent settlement here"); game.Run(0.3f);
        TestGame.Click("Confirm founding this settlement"); game.Run(0.3f);
        var island = IslandSettlements.For(settler);
        Assert.NotNull(island);
        Assert.Equal(island.Id, settler.IslandId);
        TestGame.Click("Travel & equipment"); game.Run(0.3f);
        TestGame.Click("Pause this household"); game.Run(0.3f);
        Assert.True(island.Paused);
        island.Stock.Add(new PackItem { Prefab = "Mushroom", Stack = 7 });

        game.Restart();
        TestGame.Daylight();
        game.Run(6f);
        var again = IslandSettlements.For(TestGame.Family.People.Single(p => p.Id == settler.Id));
        Assert.NotNull(again);
        Assert.NotSame(island, again);
        Assert.Equal(island.Id, again.Id);
        Assert.Equal(7, again.Count("Mushroom"));
        Assert.True(again.Paused);
    }

    // J30: founding a settlement is refused for a married settler and where no food, or no wood and stone,
    // lies within reach; once both are there, the settler's pack becomes the settlement's first stock.
    [Fact]
    public void FoundingASettlementNeedsAFreeSettlerFoodWoodAndStone()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Daylight();
        var family = TestGame.Family;
        var settler = family.WelcomeSettler(0);
        family.NextOfferingDay = 0;
        var spouse = family.WelcomeSettler(1);
        settler.Spouse = spouse.Id; spouse.Spouse = settler.Id;
        settler.Pack.Add(new PackItem { Prefab = "Flint", Stack = 3 });
        TestGame.Plugin.RefreshActors();
        game.Run(1f);
        var actor = TestGame.Plugin.Actors[settler.Id];
        Assert.Equal("Choose a safe, adult free settler without a private household.",
            Assert.Throws<InvalidOperationException>(() => IslandSettlements.Found(actor)).Message);

        settler.Spouse = spouse.Spouse = "";
        Assert.Contains("no reachable berries or mushrooms", Assert.Throws<InvalidOperationException>(() => IslandSettlements.Found(actor)).Message);
        Drop("Raspberry", 10, actor.transform.position + new Vector3(5f, .2f, -6f));
        game.Run(Settle);
        Assert.Contains("reachable wood and loose stone", Assert.Throws<InvalidOperationException>(() => IslandSettlements.Found(actor)).Message);
        Drop("Wood", 20, actor.transform.position + new Vector3(3f, .2f, -6f));
        Drop("Stone", 10, actor.transform.position + new Vector3(4f, .2f, -6f));
        game.Run(Settle);
        var island = IslandSettlements.Found(actor);
        Assert.Equal(3, island.Count("Flint"));
        Assert.Empty(settler.Pack);
    }

    // J29: harm counts once per five seconds, takes affection, caps at the leaving threshold and tells a minor
    // that it waits for adulthood; trust returns after a peaceful half hour.
    [Fact]
    public void HarmCountsOncePerFiveSecondsAndTrustReturnsAfterAPeacefulHalfHour()
    {
        var family = FamilyState.Create(1, "Founder", 0);
        var adult = family.WelcomeSettler(0, 0);
        var child = family.WelcomeSettler(1, 1);
        child.Age = 10;
        adult.Affection = 60;
        Assert.False(DepartureRules.Harm(family, family.Active, 0));
        Assert.True(DepartureRules.Harm(family, adult, 10));
        Assert.Equal(35, adult.Affection);
        Assert.False(DepartureRules.Harm(family, adult, 14.9));
        Assert.False(DepartureRules.Harm(family, adult, double.NaN));
        Assert.True(DepartureRules.Harm(family, adult, 15));
        Assert.False(DepartureRules.Leaving(adult));
        Assert.True(DepartureRules.Harm(family, adult, 20));
        Assert.True(DepartureRules.Harm(family, adult, 30));
        Assert.Equal(DepartureRules.LeaveThreshold, adult.Mistreatment);
        Assert.Equal(0, adult.Affection);
        Assert.True(DepartureRules.Leaving(adult));
        Assert.False(DepartureRules.RecoverTrust(family, adult));

        foreach (var second in new[] { 0, 5, 10 }) DepartureRules.Harm(family, child, second);
        Assert.Equal("I will leave when I am an adult; children do not leave alone.", child.DepartureStatus);

        child.Mistreatment = 1; child.LastMistreatment = 100;
        family.PlayedSeconds = 1899;
        Assert.False(DepartureRules.RecoverTrust(family, child));
        family.PlayedSeconds = 1900;
        Assert.True(DepartureRules.RecoverTrust(family, child));
        Assert.Equal(0, child.Mistreatment);
    }

    // J29: a leaving resident waits for a village slot, an infant, a home project, paid work and (when leaving
    // by choice) a paid follower day, in that order; then it leaves with its spouse and children, and a
    // marriage to the player ends.
    [Fact]
    public void ADepartureWaitsForItsBlockersThenTakesTheHousehold()
    {
        var family = FamilyState.Create(1, "Founder", 0);
        var leaver = family.WelcomeSettler(0, 0);
        var spouse = family.WelcomeSettler(1, 1);
        leaver.Spouse = spouse.Id; spouse.Spouse = leaver.Id;
        var child = new Person { Name = "Child", Age = 1, ParentA = spouse.Id };
        var playersChild = new Person { Name = "Heir", Age = 5, ParentA = family.ActiveId, ParentB = leaver.Id };
        family.People.Add(child); family.People.Add(playersChild);
        leaver.Mistreatment = DepartureRules.LeaveThreshold;

        Assert.Equal(new[] { leaver, spouse, child }, DepartureRules.Household(family, leaver));
        family.IndependentVillageLimit = 0;
        Assert.StartsWith("The independent-village limit", DepartureRules.Blocker(family, leaver));
        family.IndependentVillageLimit = 3;
        Assert.StartsWith("Waiting until our youngest child can walk", DepartureRules.Blocker(family, leaver));
        child.Age = 4;
        spouse.HomeSite = new AutonomousHomeSite();
        Assert.StartsWith("Finishing an existing home project", DepartureRules.Blocker(family, leaver));
        spouse.HomeSite = null;
        var work = new VillageRequest { State = "Open", Worker = child.Id };
        family.Requests.Add(work);
        Assert.StartsWith("Ending existing work", DepartureRules.Blocker(family, leaver));
        family.Requests.Remove(work);
        spouse.HireUntil = 5; family.LastDay = 2;
        Assert.Equal("", DepartureRules.Blocker(family, leaver));
        leaver.Mistreatment = 0; leaver.IndependenceReady = true; leaver.IndependenceNoticeAt = 0;
        Assert.StartsWith("Finishing our paid follower day", DepartureRules.Blocker(family, leaver));
        spouse.HireUntil = -1;

        Assert.Throws<InvalidOperationException>(() => DepartureRules.Depart(family, leaver, float.NaN, 0, 0));
        var village = DepartureRules.Depart(family, leaver, 100, 0, 50);
        Assert.All(new[] { leaver, spouse, child }, p => Assert.Equal(village.Id, p.IndependentVillage));
        Assert.Equal("", playersChild.IndependentVillage);
        Assert.Equal(100f, child.HomeOriginX);
        Assert.Equal(leaver.Id, spouse.Spouse);

        var wife = family.WelcomeSettler(1, 2);
        family.Active.Spouse = wife.Id; wife.Spouse = family.ActiveId;
        wife.Mistreatment = DepartureRules.LeaveThreshold;
        Assert.Equal(new[] { wife }, DepartureRules.Household(family, wife));
        DepartureRules.Depart(family, wife, 200, 0, 0);
        Assert.Equal("", family.Active.Spouse);
        Assert.Equal("", wife.Spouse);
        Assert.Equal("", family.Active.IndependentVillage);
    }

    // J29: a resident with the ambition gives a day's notice once old, rich and settled long enough, and is
    // ready to leave a day later unless paid commitments hold it back; a ready resident cannot be talked out of
    // it, and a readiness without notice is refused as a corrupt save.
    [Fact]
    public void IndependenceNeedsNoticeADayAndSettledCommitments()
    {
        var family = FamilyState.Create(1, "Founder", 0);
        var p = family.WelcomeSettler(0, 0);
        p.Ambition = "Independence"; p.Age = 30;
        p.Personal.Add(new PackItem { Prefab = "Coins", Stack = 99 });
        family.PlayedSeconds = 1800;
        Assert.False(IndependenceIntent.Consider(family, p));
        p.Personal[0].Stack = 100;
        family.PlayedSeconds = 1799;
        Assert.False(IndependenceIntent.Consider(family, p));
        family.PlayedSeconds = 1800;
        Assert.True(IndependenceIntent.Consider(family, p));
        Assert.Equal(1800, p.IndependenceNoticeAt);
        Assert.False(DepartureRules.Leaving(p));
        p.Happiness = 50;
        Assert.StartsWith("I need a home", Assert.Throws<InvalidOperationException>(() => IndependenceIntent.Reconsider(family, p)).Message);

        var job = new VillageRequest { State = "Accepted", Employer = p.Id };
        family.Requests.Add(job);
        family.PlayedSeconds = 3600;
        Assert.True(IndependenceIntent.Consider(family, p));
        Assert.False(IndependenceIntent.Consider(family, p));
        Assert.False(p.IndependenceReady);
        family.Requests.Remove(job);
        Assert.True(IndependenceIntent.Consider(family, p));
        Assert.True(DepartureRules.Leaving(p));
        Assert.StartsWith("They have already decided", Assert.Throws<InvalidOperationException>(() => IndependenceIntent.Reconsider(family, p)).Message);

        var corrupt = new Person { IndependenceReady = true };
        Assert.Throws<InvalidOperationException>(() => IndependenceIntent.Validate(corrupt));
    }

    // J29: a village keeps its steward while an adult; otherwise the founder, then the oldest adult takes over,
    // and with no adult left the post stays empty. An unbuilt village may move only while nothing is built.
    [Fact]
    public void AVillageStewardPassesToTheFounderThenTheOldestAdult()
    {
        var family = FamilyState.Create(1, "Founder", 0);
        var founder = family.WelcomeSettler(0, 0);
        var elder = family.WelcomeSettler(1, 1);
        elder.Age = 50;
        founder.Mistreatment = DepartureRules.LeaveThreshold;
        var village = DepartureRules.Depart(family, founder, 0, 0, 0);
        elder.IndependentVillage = village.Id;
        var child = new Person { Name = "Child", Age = 12, IndependentVillage = village.Id };
        family.People.Add(child);

        Assert.False(IndependentVillageRules.Refresh(family));
        village.Steward = elder.Id;
        Assert.False(IndependentVillageRules.Refresh(family));
        elder.Alive = false;
        Assert.True(IndependentVillageRules.Refresh(family));
        Assert.Equal(founder.Id, village.Steward);
        elder.Alive = true; village.Steward = "";
        IndependentVillageRules.Refresh(family);
        Assert.Equal(founder.Id, village.Steward);
        founder.Alive = false;
        IndependentVillageRules.Refresh(family);
        Assert.Equal(elder.Id, village.Steward);
        elder.Alive = false;
        int remembered = family.History.Count;
        Assert.True(IndependentVillageRules.Refresh(family));
        Assert.Equal("", village.Steward);
        Assert.Equal(remembered, family.History.Count);
        Assert.Contains("No adult steward", IndependentVillageRules.Summary(family, village));

        Assert.True(IndependentVillagePlanningRules.MayReplanUnbuilt(family, child));
        child.HomeProject = "plot";
        Assert.False(IndependentVillagePlanningRules.MayReplanUnbuilt(family, child));
    }

    // J28, J29: site searches walk every hub, offset and quarter turn once per cycle, and the broad search for
    // a new village goes out in rings of ten distances before turning.
    [Fact]
    public void SiteSearchesCoverEveryCandidateOncePerCycle()
    {
        var seen = Enumerable.Range(0, 4 * 3 * 5).Select(c => VillagePlotSearch.Candidate(c, 3, 5)).ToList();
        Assert.Equal(60, seen.Distinct().Count());
        Assert.All(seen, s => Assert.True(s.Hub < 3 && s.Offset < 5 && s.Rotation % 90 == 0 && s.Rotation < 360));
        Assert.Equal((0, 1, 90), VillagePlotSearch.Candidate(13, 3, 5));
        Assert.Equal(VillagePlotSearch.Candidate(0, 3, 5), VillagePlotSearch.Candidate(60, 3, 5));
        Assert.Throws<InvalidOperationException>(() => VillagePlotSearch.Candidate(-1, 3, 5));
        Assert.Throws<InvalidOperationException>(() => VillagePlotSearch.Candidate(0, 0, 5));

        Assert.Equal((0f, 8f, 0), IndependentVillagePlanningRules.BroadCandidate(0).Value);
        var turned = IndependentVillagePlanningRules.BroadCandidate(45).Value;
        Assert.Equal(16f * (float)Math.Sin(Math.PI / 8), turned.X, 4);
        Assert.Equal(16f * (float)Math.Cos(Math.PI / 8), turned.Z, 4);
        Assert.Equal(90, turned.Turn);
        Assert.Equal(80f, IndependentVillagePlanningRules.BroadCandidate(39).Value.Z, 4);
        Assert.NotNull(IndependentVillagePlanningRules.BroadCandidate(639));
        Assert.Null(IndependentVillagePlanningRules.BroadCandidate(640));
        Assert.Throws<ArgumentOutOfRangeException>(() => IndependentVillagePlanningRules.BroadCandidate(-1));
    }

    // J28: a saved home site is valid only with a hex id, finite coordinates, a partner only on a family home
    // and an access plan of its own; a plan needs a real path whose cells lie along it, each with its terrain
    // recorded, and it crosses a turned footprint only where the footprint really lies.
    [Fact]
    public void SavedHomeSitesAndAccessPlansAreCheckedBeforeUse()
    {
        Assert.True(new AutonomousHomeSite().Valid);
        Assert.False(new AutonomousHomeSite { Partner = "spouse" }.Valid);
        Assert.True(new AutonomousHomeSite { Partner = "spouse", FamilyHome = true }.Valid);
        Assert.False(new AutonomousHomeSite { Yaw = float.NaN }.Valid);
        Assert.False(new AutonomousHomeSite { Id = "not-a-guid" }.Valid);

        var site = new AutonomousHomeSite();
        VillageAccessPlan Plan() => new()
        {
            Project = site.Id,
            Points = { new AccessPoint { X = 0, Z = 0 }, new AccessPoint { X = 4, Z = 0 } },
            Cells = { new AccessCell { X = 1, Z = -1, Native = { new AccessPaintRef { Key = site.Id, Index = 100 } } } }
        };
        var plan = Plan();
        Assert.True(plan.Surveyed);
        site.Access = plan;
        Assert.True(site.Valid);
        site.Access = new VillageAccessPlan { Project = new AutonomousHomeSite().Id, Points = plan.Points, Cells = plan.Cells };
        Assert.False(site.Valid);

        plan.Cells[0].Native.Clear();
        Assert.True(plan.Valid);
        Assert.False(plan.Surveyed);
        plan.Cells[0].Applied = true;
        Assert.True(plan.Surveyed);
        plan = Plan(); plan.Cells[0].Z = 2;
        Assert.False(plan.Valid);
        plan = Plan(); plan.Cells.Add(new AccessCell { X = 1, Z = -1, Applied = true });
        Assert.False(plan.Valid);
        plan = Plan(); plan.Points.RemoveAt(1);
        Assert.False(plan.Valid);
        plan = Plan(); plan.Cells[0].Native[0].Index = 65 * 65;
        Assert.False(plan.Valid);

        var path = new VillageAccessPlan { Points = { new AccessPoint { X = -10 }, new AccessPoint { X = 10 } } };
        Assert.False(path.CrossesBox(0, 5, 0, 1, 1));
        Assert.True(path.CrossesBox(0, 2, 0, 1, 1));
        Assert.True(path.CrossesBox(0, 3, 0, .5f, 3));
        Assert.False(path.CrossesBox(0, 3, 90, .5f, 3));
        Assert.True(path.CrossesBox(0, 3, 90, 3, .5f));
        var half = new VillageAccessPlan { Points = { new AccessPoint { X = -10 }, new AccessPoint { X = 0 } } };
        Assert.True(half.CrossesBox(0, 3, 45, .3f, 5, .1f));
        Assert.False(half.CrossesBox(0, 3, -45, .3f, 5, .1f));
    }

    // J27: a saved ground preparation plan is refused when its version, project, floor, size, cells, labour
    // or clearance are out of bounds, and each cell takes exactly its labour of work.
    [Fact]
    public void AGroundPreparationPlanIsCheckedAndEachCellTakesItsLabour()
    {
        CottagePreparationPlan Plan() => new()
        {
            Version = 3, Project = "plot", HalfSize = 3, EntranceX = -2, Front = -3,
            Cells = { new CottageGroundCell { X = 1, Z = 1, Original = .7f } }
        };
        var plan = Plan();
        Assert.True(plan.Valid);
        var cell = plan.Cells[0];
        Assert.Equal(2, plan.Labor(cell));
        Assert.True(plan.Work(cell)); Assert.True(plan.Work(cell)); Assert.False(plan.Work(cell));
        Assert.False(plan.Work(new CottageGroundCell { X = 1, Z = 1, Original = .7f }));
        cell.Applied = true;
        Assert.True(plan.Valid);

        foreach (Action<CottagePreparationPlan> fault in new Action<CottagePreparationPlan>[] {
            p => p.Version = 4, p => p.Project = " ", p => p.Floor = float.NaN, p => p.HalfSize = 4, p => p.Front = -1,
            p => p.Cells[0].Original = 1.6f, p => p.Cells[0].Original = -.1f, p => p.Cells[0].X = 8,
            p => p.Cells[0].Applied = true, p => p.Cells[0].Worked = 3,
            p => p.Cells.Add(new CottageGroundCell { X = 1, Z = 1, Original = .2f }),
            p => p.Clearance.AddRange(new[] { "a", "a" }), p => p.Clearance.AddRange(Enumerable.Range(0, 17).Select(i => "k" + i)),
            p => p.Cells[0].Remote.Add(new RemoteGroundRef { Key = new string('a', 31) }) })
        {
            var broken = Plan(); fault(broken);
            Assert.False(broken.Valid);
        }

        var turned = new CottagePreparationPlan { Project = "plot", Yaw = 90 };
        Assert.True(turned.Contains(-8, 0));
        Assert.False(turned.Contains(8, 0));
        Assert.True(new CottagePreparationPlan { Version = 1 }.Contains(-2, -8));
        Assert.False(new CottagePreparationPlan { Version = 1 }.Contains(-2, 8));
    }

    // J28: land near a marker or remains is protected by distance from the turned footprint, at the edge
    // included, and corrupt footprints count as overlapping; only remains at rest are protected.
    [Fact]
    public void ProtectedLandOverlapsByDistanceFromTheTurnedFootprint()
    {
        Assert.False(ProtectedLandRules.OverlapsBox(3, 0, 1, 0, 0, 0, 1, 1));
        Assert.True(ProtectedLandRules.OverlapsBox(2.25f, 0, 1, 0, 0, 0, 1, 1));
        Assert.False(ProtectedLandRules.OverlapsBox(3, 0, .5f, 0, 0, 0, 1, 4));
        Assert.True(ProtectedLandRules.OverlapsBox(3, 0, .5f, 0, 0, 90, 1, 4));
        Assert.True(ProtectedLandRules.OverlapsBox(2, 2, .5f, 0, 0, 45, .5f, 4));
        Assert.False(ProtectedLandRules.OverlapsBox(-2, 2, .5f, 0, 0, 45, .5f, 4));
        Assert.True(ProtectedLandRules.OverlapsBox(100, 0, float.NaN, 0, 0, 0, 1, 1));
        Assert.True(ProtectedLandRules.OverlapsBox(100, 0, 1, 0, 0, 0, -1, 1));

        Assert.True(ProtectedLandRules.StationaryRemains(new Person { Alive = false, Remains = "Pyre" }));
        Assert.False(ProtectedLandRules.StationaryRemains(new Person { Alive = false, Remains = "" }));
        Assert.False(ProtectedLandRules.StationaryRemains(new Person { Remains = "Ground" }));
    }

    // J28: a player-built farm marker and a family member's resting place keep new homes off their ground;
    // land farther off stays free, and a footprint far from the surveyed spot needs a closer inspection.
    [Fact]
    public void FarmsAndRestingPlacesKeepNewHomesOffTheirGround()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Build(FarmMarker.FoodPrefab, new Vector3(20f, 0f, 0f));
        TestGame.Family.People.Add(new Person { Name = "Grandmother", Alive = false, Remains = "Ground", X = -20f });
        game.Run(0.5f);
        Assert.Equal("Keep the full farm area clear; move the home or access path", NativeLandProtection.Issue(new Vector3(12f, 0f, 0f), 0f, 3f, 3f));
        Assert.Equal("", NativeLandProtection.Issue(new Vector3(8f, 0f, 0f), 0f, 3f, 3f));
        Assert.Equal("Keep the full remains or memorial area clear; move the home or access path", NativeLandProtection.Issue(new Vector3(-17f, 0f, 0f), 0f, 2f, 2f));
        Assert.Equal("", NativeLandProtection.Issue(new Vector3(-10f, 0f, 0f), 0f, 2f, 2f));
        Assert.StartsWith("The protected-area survey needs a closer inspection", NativeLandProtection.Capture(Vector3.zero).Issue(new Vector3(9f, 0f, 0f), 0f, 2f, 2f));
    }

    // J30: a settlement pays, takes and eats across its stacks all or nothing, packs expansion supplies only
    // when all of them are there, works each earthwork only up to its labour, and refuses a corrupt save.
    [Fact]
    public void ASettlementPaysEatsAndPacksAllOrNothing()
    {
        var s = new IslandSettlement();
        s.Stock.Add(new PackItem { Prefab = "Wood", Stack = 10 });
        s.Stock.Add(new PackItem { Prefab = "Stone", Stack = 2 });
        s.Stock.Add(new PackItem { Prefab = "Raspberry", Stack = 2 });
        s.Stock.Add(new PackItem { Prefab = "Mushroom", Stack = 3 });
        Assert.False(IslandRules.Pay(s, new() { ["Wood"] = 5, ["Stone"] = 3 }));
        Assert.Equal(10, s.Count("Wood"));
        Assert.False(IslandRules.Pay(s, new() { ["Wood"] = -1 }));
        Assert.True(IslandRules.Pay(s, new() { ["Wood"] = 5, ["Stone"] = 2 }));
        Assert.Equal(5, s.Count("Wood"));
        Assert.DoesNotContain(s.Stock, i => i.Prefab == "Stone");
        Assert.True(IslandRules.Eat(s, 4));
        Assert.Equal(1, s.Food);
        Assert.False(IslandRules.Eat(s, 2));
        Assert.Equal(1, s.Food);

        var full = new IslandSettlement();
        IslandRules.Add(full, "Wood", 30); IslandRules.Add(full, "Stone", 8); IslandRules.Add(full, "Raspberry", 5);
        Assert.Null(IslandRules.ExpansionSupplies(full));
        IslandRules.Add(full, "Mushroom", 4);
        var child = new IslandSettlement();
        Assert.True(IslandRules.TransferExpansionSupplies(full, child));
        Assert.Equal((6, 0, 3), (full.Count("Wood"), full.Count("Stone"), full.Food));
        Assert.Equal((24, 8, 6), (child.Count("Wood"), child.Count("Stone"), child.Food));

        Assert.Equal(new[] { 1, 1, 2, 5, -1, -1 }, new[] { 0f, .75f, .76f, 3.05f, 3.1f, float.NaN }.Select(IslandRules.CutLabor));
        var cell = new IslandEarthwork { Labor = 2 };
        Assert.True(IslandRules.WorkTerrain(cell)); Assert.False(cell.Done);
        Assert.True(IslandRules.WorkTerrain(cell)); Assert.True(cell.Done);
        Assert.False(IslandRules.WorkTerrain(cell));
        Assert.Equal(2, IslandRules.RemainingRockParts(new[] { 5f, 0f, 2f }, 3));
        Assert.Equal(-1, IslandRules.RemainingRockParts(new[] { 5f, float.NaN }, 2));
        s.Earthworks.Add(new IslandEarthwork { Kind = "Road", Source = "grove", Done = true });
        s.Earthworks.Add(new IslandEarthwork { Kind = "Road", Source = "grove" });
        Assert.Equal(13f, IslandRules.TravelSeconds(s, "grove", 13));
        s.Earthworks[1].Done = true;
        Assert.Equal(10f, IslandRules.TravelSeconds(s, "grove", 13), 4);

        IslandSettlement Saved() { var saved = new IslandSettlement(); saved.Earthworks.Add(new IslandEarthwork()); return saved; }
        IslandRules.Validate(s);
        IslandRules.Validate(Saved());
        foreach (Action<IslandSettlement> fault in new Action<IslandSettlement>[] {
            b => b.HomeBlueprint = "Castle", b => b.WorkCell = 5, b => b.Earthworks[0].Applied = true,
            b => b.Stock.Add(new PackItem { Prefab = "Wood", Stack = 0 }), b => b.X = float.PositiveInfinity })
        {
            var broken = Saved();
            fault(broken);
            Assert.Throws<InvalidOperationException>(() => IslandRules.Validate(broken));
        }
    }
}

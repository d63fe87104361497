/*
 * xUnit tests that drive a running game to check resident bodies, the family panel, conversations,
 * companion equipment and the layout arithmetic behind them. Most facts build their own TestGame,
 * found a family and load one resident through Settle, then act through TestGame.Use and Click,
 * FrameDriver keys and scrolling, or reflective calls into game methods. They advance time with
 * game.Run so that per-frame updates apply each change before the next assertion. Text checks read
 * only active TMP_Text under a named root and the names of active buttons, so they see exactly
 * what is on screen in that frame. The theories and the layout fact call pure rule methods
 * directly, without a game.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ZalvaTor;

/// <summary>
/// Tests reach the game through the static TestGame.Plugin, Family and Player, so each one relies
/// on its own TestGame being the live game while it runs.
/// </summary>
public class PanelTests
{
    // J9: resident bodies stand near the player (Humanoid, family brain, pack, rags) and unload far away.
    [Fact]
    public void ResidentsStandInTheWorldNearThePlayerAndAreUnloadedFarAway()
    {
        // The using declaration disposes the game when the test returns, whether it passes or
        // fails.
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        Person person = actor.Person;
        // The resident prefab is registered with the scene, and the body carries the family brain
        // and replica components rather than a Player component.
        Assert.NotNull(ZNetScene.instance.GetPrefab("DynastiesResident"));
        Assert.False(actor.GetComponent<Player>());
        Assert.Equal(person.Name, actor.Body.m_name);
        Assert.True(actor.GetComponent<FamilyAI>());
        Assert.True(actor.GetComponent<FamilyReplica>());
        Inventory pack = actor.GetComponent<Container>().GetInventory();
        // A bare pack is four columns by three rows, which gives the twelve storage slots that the
        // pack view reports later.
        Assert.Equal((4, 3), (pack.GetWidth(), pack.GetHeight()));
        // Ordering the equipped prefab names makes the comparison independent of the order in
        // which the body's inventory lists them.
        Assert.Equal(new[] { "ArmorRagsChest", "ArmorRagsLegs", "Club" },
            actor.Body.GetInventory().GetAllItems().Where(i => i.m_equipped).Select(i => i.m_dropPrefab.name).OrderBy(n => n));

        // Halving health before the unload lets the test check that the fraction survives the
        // round trip from body to record and back.
        actor.Body.SetHealth(actor.Body.GetMaxHealth() / 2f);
        // At 200 m the resident is out of range, and the 1.5 second run gives the plug-in time to
        // unload the body.
        TestGame.Player.transform.position = new Vector3(200f, 0f, 0f);
        game.Run(1.5f);
        // Unity's bool conversion reports a destroyed object as false, so this checks that the
        // body was destroyed, not only that it was dropped from the actor table.
        Assert.False(actor);
        Assert.False(TestGame.Plugin.Actors.ContainsKey(person.Id));
        // The Person record outlives the body and keeps the health it had. The range leaves room
        // above one half.
        Assert.InRange(person.HealthFraction, 0.5f, 0.6f);

        // Standing one metre from the stored position brings the resident back into load range.
        TestGame.Player.transform.position = new Vector3(person.X + 1f, person.Y, person.Z);
        game.Run(1.5f);
        // A new FamilyActor must appear under the same person id, and the trailing check makes
        // sure it is still alive.
        Assert.True(TestGame.Plugin.Actors.TryGetValue(person.Id, out FamilyActor back) && back);
        // The reloaded body's health percentage matches the stored fraction to three decimal
        // places.
        Assert.Equal(person.HealthFraction, back.Body.GetHealthPercentage(), 3);
    }

    // J10: the altar and a board (E, Shift+E) open the panel; each page they offer builds its own content, no exception.
    [Fact]
    public void TheAltarAndTheBoardOpenThePanelAndEachPageShowsItsOwnContent()
    {
        // Logged captures console output for the whole body, game disposal included, so the last
        // assertion sees any exception text written while pages were built.
        string log = Logged(() =>
        {
            using var game = new TestGame();
            Settle(game);
            // The altar is 2 m and the board 2 m away on either side, both within the 6 m reach
            // that the range theory below pins down.
            var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f));
            var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(-2f, 0f, 0f));
            game.Run(0.2f);
            Assert.True(TestGame.Use(altar.GetComponent<SummonAltar>()));
            game.Run(0.1f);
            Assert.True(TestGame.Plugin.Panel);
            // Each tuple clicks a tab and then a page inside it, and expects one text element
            // unique to that page. For example, Family then Memorials must show the empty memorial
            // message.
            foreach (var (tab, page, content) in new[] {
                ("Settlement", "Arrivals", "Summoning altar"), ("Settlement", "Homes", "Stand inside a building to designate its beds and storage."),
                ("Settlement", "Storage", "Vanilla storage"), ("Settlement", "Construction", "Cottage requests"),
                ("Family", "Memorials", "No remains awaiting a farewell."), ("Family", "History", "Family tree") })
            {
                // A short run between the two clicks lets the panel rebuild, so the page button
                // exists when it is clicked.
                TestGame.Click(tab);
                game.Run(0.05f);
                TestGame.Click(page);
                game.Run(0.1f);
                // Shown returns an array, so Contains here needs an element equal to the whole
                // expected text, not a substring.
                Assert.Contains(content, Shown("DynastiesFamilyPanel"));
            }
            // The welcome entry names the settler that Settle created, the first resident.
            Assert.Contains(TestGame.Family.Residents.First().Name + " was welcomed to the settlement.", Shown("DynastiesFamilyPanel"));
            // A married couple: the tree names the spouse, and following the name moves the tree to them.
            Person settler = TestGame.Family.Residents.First();
            settler.Affection = 60;
            TestGame.Family.Marry(settler);
            TestGame.Click("History");
            game.Run(0.1f);
            // Following the spouse's name moves the tree to the settler. Their spouse line then
            // names the active founder, and a button offers the way back.
            TestGame.Click("Spouse: " + settler.Name);
            game.Run(0.1f);
            Assert.Contains("Spouse: " + TestGame.Family.Active.Name, Shown("DynastiesFamilyPanel"));
            Assert.Contains("Return to your branch", Buttons());

            // Using the board while the altar's panel is open switches the same panel to the
            // board's view.
            Assert.True(TestGame.Use(board.GetComponent<SettlementBoard>()));
            game.Run(0.1f);
            Assert.Contains("Notice board", Shown("DynastiesFamilyPanel"));
            Assert.Contains("No requests here yet. Create a request or choose another view.", Shown("DynastiesFamilyPanel"));
            // Shift+E opens the board's Work areas, whose tabs reach Settings; the altar's Arrivals stays shut here.
            Assert.True(TestGame.Use(board.GetComponent<SettlementBoard>(), alt: true));
            game.Run(0.1f);
            Assert.Contains("Mining areas", Shown("DynastiesFamilyPanel"));
            TestGame.Click("Settings");
            game.Run(0.1f);
            // SwitchPage is called directly because the board shows no Arrivals button. Settings
            // still showing afterwards proves the board refuses that page.
            TestGame.Plugin.GetComponent<FamilyPanel>().SwitchPage("Arrivals");
            game.Run(0.1f);
            Assert.Contains("Settlement settings", Shown("DynastiesFamilyPanel"));
        });
        // Any console text containing "Exception", from anywhere in the run, fails the test.
        Assert.DoesNotContain("Exception", log);
    }

    // J10: Escape steps back within the panel (composing a request) before it closes the panel.
    [Fact]
    public void EscapeStepsBackWithinThePanelBeforeClosingIt()
    {
        using var game = new TestGame();
        Settle(game);
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(-2f, 0f, 0f));
        game.Run(0.2f);
        TestGame.Use(board.GetComponent<SettlementBoard>());
        game.Run(0.1f);
        // Creating a request opens the composing view, which shows a button back to the request
        // list.
        TestGame.Click("Create request");
        game.Run(0.1f);
        Assert.Contains("Back to requests", Buttons());

        // The first Escape leaves the composing view but keeps the panel open on the empty request
        // list.
        Escape(game);
        Assert.True(TestGame.Plugin.Panel);
        Assert.DoesNotContain("Back to requests", Buttons());
        Assert.Contains("No requests here yet. Create a request or choose another view.", Shown("DynastiesFamilyPanel"));

        // The second Escape closes the panel. Shown filters on activeInHierarchy, so a closed
        // panel yields no text at all.
        Escape(game);
        Assert.False(TestGame.Plugin.Panel);
        Assert.Empty(Shown("DynastiesFamilyPanel"));
    }

    // J10: the "advance one year" test tool shows only with test tools on and ages the family a year.
    [Fact]
    public void TheTestToolAdvancesTheFamilyByOneYear()
    {
        using var game = new TestGame();
        Person resident = Settle(game).Person;
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f));
        game.Run(0.2f);
        TestGame.Use(altar.GetComponent<SummonAltar>());
        game.Run(0.1f);
        TestGame.Click("Family");
        game.Run(0.1f);
        // With the test tools off, the Family page offers no advance-year button.
        Assert.DoesNotContain("Testing: advance one year", Buttons());

        // Binding the same section and key returns the plug-in's existing config entry, so setting
        // Value turns the tools on. Refresh then rebuilds the page so that the button appears.
        TestGame.Plugin.Config.Bind("Testing", "EnableTestTools", false).Value = true;
        TestGame.Click("Refresh");
        game.Run(0.1f);
        float founder = TestGame.Family.Active.Age, settler = resident.Age;
        // No frames run after the click, so the ageing happens within the click itself. Both the
        // founder and the settler gain one year, compared to two decimals.
        TestGame.Click("Testing: advance one year");
        Assert.Equal(founder + 1f, TestGame.Family.Active.Age, 2);
        Assert.Equal(settler + 1f, resident.Age, 2);
    }

    // J11: Shift+E beside a resident opens the conversation; choices act or say why not; Escape steps back.
    [Fact]
    public void ShiftEOnAResidentOpensAConversationWhoseChoicesActAndEscapeStepsBack()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        // At 8 m the resident is too far to talk, so the use only sets a notice and the
        // conversation stays shut.
        TestGame.Player.transform.position = actor.transform.position + new Vector3(8f, 0f, 0f);
        TestGame.Use(actor.GetComponent<Container>(), alt: true);
        Assert.False(TestGame.Plugin.ConversationOpen);
        Assert.Equal("Wait until they are nearby and safe to talk.", TestGame.Plugin.Notice);

        TestGame.Player.transform.position = actor.transform.position;
        // Standing on the resident's own position puts the player beside them.
        Assert.True(TestGame.Use(actor.GetComponent<Container>(), alt: true));
        game.Run(0.1f);
        Assert.True(TestGame.Plugin.ConversationOpen);
        // Shift+E opens the conversation instead of the inventory view, and the resident's brain
        // holds them for the interaction until the conversation closes.
        Assert.False(InventoryGui.IsVisible());
        Assert.True(actor.Brain.HoldingInteraction);
        // The header shows name, status and age. A freshly welcomed settler is 24 years old.
        Assert.Contains(actor.Person.Name + " - Free settler - Age 24 years", Shown("DynastiesConversation"));

        TestGame.Click("Talk & trade");
        // Spending a moment together raises affection to 15 and shows the resident's reply in the
        // conversation.
        TestGame.Click("Spend a moment together");
        Assert.Equal(15, actor.Person.Affection);
        Assert.Contains("I'm glad you stopped to talk.", Shown("DynastiesConversation"));
        // Without a raspberry in the player's inventory, the gift is refused with its reason and
        // affection stays at 15.
        TestGame.Click("Give a raspberry (+20 affection)");
        Assert.Equal(15, actor.Person.Affection);
        Assert.Contains("You need one raspberry in your inventory to give this gift.", Shown("DynastiesConversation"));

        // The first Escape steps back to the opening choices, where Talk & trade shows again. The
        // second closes the conversation and releases the resident's hold.
        Escape(game);
        Assert.True(TestGame.Plugin.ConversationOpen);
        Assert.Contains("Talk & trade", Buttons());
        Escape(game);
        Assert.False(TestGame.Plugin.ConversationOpen);
        Assert.Empty(Shown("DynastiesConversation"));
        Assert.False(actor.Brain.HoldingInteraction);
    }

    // J12: E on a resident opens pack and equipment panel; gear dropped on a slot is worn, a click returns it.
    [Fact]
    public void EOnAResidentOpensTheirPackAndGearDroppedOnASlotIsWornUntilClickedBack()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        Inventory mine = TestGame.Player.GetInventory();
        // The axe is added to the player's inventory up front, for use after the refused wood.
        ItemDrop.ItemData axe = mine.AddItem(ZNetScene.instance.GetPrefab("AxeStone"), 1);
        Assert.True(TestGame.Use(actor.GetComponent<Container>()));
        game.Run(0.1f);
        Assert.True(InventoryGui.IsVisible());
        Assert.False(TestGame.Plugin.ConversationOpen);
        // The pack header shows the empty carry weight of 150 and the twelve storage slots of the
        // bare pack.
        Assert.Contains("Carry 0 / 150    Storage 0 / 12", Shown("main"));

        ItemDrop.ItemData wood = mine.AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
        // Wood cannot go in the tool slot. The drop is refused with a message in the inventory
        // view and nothing is worn.
        PickUp(wood, mine);
        DropOn("Tool");
        Assert.Null(actor.Person.Worn("Tool"));
        Assert.Contains("That item does not fit the tool slot.", Shown("main"));
        game.Run(0.1f);

        // Dropping the axe moves it out of the player's inventory into the resident's body
        // inventory and records it as worn in the Tool slot.
        PickUp(axe, mine);
        DropOn("Tool");
        Assert.Equal("AxeStone", actor.Person.Worn("Tool")?.Prefab);
        Assert.False(mine.ContainsItem(axe));
        Assert.Contains(actor.Body.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "AxeStone");
        game.Run(0.1f);
        // After a frame, the slot shows the worn item under its name token.
        Assert.Contains("$item_axe_stone", Shown("main"));

        game.Run(0.1f);
        // Clicking the filled slot returns the axe. The player again holds exactly one, and the
        // body holds none.
        TestGame.Click("Tool");
        Assert.Null(actor.Person.Worn("Tool"));
        Assert.Equal(1, mine.CountItems("$item_axe_stone"));
        Assert.DoesNotContain(actor.Body.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "AxeStone");
    }

    // J12: the companion backpack doubles pack and carry weight, and stays on while over 12 stacks are packed.
    [Fact]
    public void ACompanionBackpackDoublesTheResidentsPackAndStaysOnWhileItIsFull()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        Inventory mine = TestGame.Player.GetInventory();
        ItemDrop.ItemData backpack = mine.AddItem(ZNetScene.instance.GetPrefab("Dynasties_Backpack"), 1);
        // The player cannot equip the companion backpack, so it can only be worn through a
        // resident's slot.
        Assert.False(TestGame.Player.EquipItem(backpack));
        // Capacity is read before the backpack goes on, so the doubled value can be compared
        // against it.
        float capacity = actor.Capacity;
        TestGame.Use(actor.GetComponent<Container>());
        game.Run(0.1f);
        PickUp(backpack, mine);
        DropOn("Backpack");
        Inventory pack = actor.Pack.GetInventory();
        // Wearing the backpack widens the pack from 4×3 to 8×3, or 24 slots.
        Assert.Equal((8, 3), (pack.GetWidth(), pack.GetHeight()));
        Assert.Equal(capacity * 2f, actor.Capacity);
        game.Run(0.1f);
        // The header truncates capacity to an integer. With a capacity of 150, it reads "Carry 0 /
        // 300".
        Assert.Contains("Carry 0 / " + (int)(capacity * 2f) + "    Storage 0 / 24", Shown("main"));

        // Stone i goes to column i % 8 and row i / 8. Stones 0 to 7 fill the first row and 8 to 12
        // take columns 0 to 4 of the second, so 13 slots are occupied, one more than a bare pack
        // holds.
        for (int i = 0; i < 13; i++) pack.AddItem(Item("Stone"), 1, i % 8, i / 8);
        // Trying to remove the backpack is refused with the unload limit. It stays worn and the
        // pack keeps all 24 slots.
        TestGame.Click("Backpack");
        Assert.Equal("Dynasties_Backpack", actor.Person.Worn("Backpack")?.Prefab);
        Assert.Contains("Unload to 12 occupied slots before removing the backpack.", Shown("main"));
        Assert.Equal(24, pack.GetWidth() * pack.GetHeight());
    }

    // J12: each kit slot takes only its own kind of item (an axe may be wielded, a hammer not).
    [Fact]
    public void EachKitSlotTakesOnlyItsOwnKindOfItem()
    {
        using var game = new TestGame();
        // SlotFor gives an item's default slot, or null for non-gear such as wood. Fits is
        // broader: an axe defaults to Tool but also fits Weapon, and a hammer fits Tool only.
        Assert.Equal("Weapon", FamilyGear.SlotFor(Item("Club")));
        Assert.Equal("Tool", FamilyGear.SlotFor(Item("AxeStone")));
        Assert.Equal("Tool", FamilyGear.SlotFor(Item("PickaxeAntler")));
        Assert.Equal("Chest", FamilyGear.SlotFor(Item("ArmorRagsChest")));
        Assert.Equal("Legs", FamilyGear.SlotFor(Item("ArmorRagsLegs")));
        Assert.Null(FamilyGear.SlotFor(Item("Wood")));
        Assert.True(FamilyEquipment.Fits("Weapon", Item("AxeStone")));
        Assert.True(FamilyEquipment.Fits("Tool", Item("Hammer")));
        Assert.False(FamilyEquipment.Fits("Weapon", Item("Hammer")));
        Assert.False(FamilyEquipment.Fits("Tool", Item("Club")));
        Assert.False(FamilyEquipment.Fits("Legs", Item("ArmorRagsChest")));
        Assert.False(FamilyEquipment.Fits("Backpack", Item("Club")));
    }

    // J12: kit records keep wear and quality through capture and rebuild; unreadable records build nothing.
    [Fact]
    public void TheKitIsSavedAsItIsWornAndRebuiltFromItsRecord()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        ItemDrop.ItemData club = TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
        club.m_quality = 2;
        // Quality is set before Give. Durability is set afterwards on the body's current weapon,
        // so CaptureState must read the worn item back from the body.
        FamilyGear.Give(actor.Person, club);
        actor.Body.GetCurrentWeapon().m_durability = 37f;
        actor.CaptureState();
        ItemDrop.ItemData worn = FamilyGear.Build(actor.Person.Worn("Weapon"));
        // The rebuilt item keeps durability 37 and quality 2, is a single item, and comes back
        // unequipped.
        Assert.Equal((37f, 2, 1, false), (worn.m_durability, worn.m_quality, worn.m_stack, worn.m_equipped));

        // A record saved from the rebuilt item rebuilds with the same durability.
        PackItem record = FamilyGear.SaveCargo(worn);
        Assert.Equal(37f, FamilyGear.Build(record).m_durability);
        // Data written with an extra leading byte ahead of the item's saved bytes, and plain text,
        // are both unreadable, so Build returns null for each.
        var newer = new ZPackage();
        newer.Write((byte)111);
        worn.Save(newer);
        foreach (string unreadable in new[] { "not a record", Convert.ToBase64String(newer.GetArray()) })
        {
            record.Data = unreadable;
            Assert.Null(FamilyGear.Build(record));
        }
        // With no stored data and zero quality and stack, Build still gives quality 1, full
        // durability and a stack of 1.
        record.Data = ""; record.Quality = 0; record.Stack = 0;
        ItemDrop.ItemData plain = FamilyGear.Build(record);
        Assert.Equal((1, plain.GetMaxDurability(), 1), (plain.m_quality, plain.m_durability, plain.m_stack));
        // A prefab name the object database does not know builds nothing.
        record.Prefab = "NoSuchItem";
        Assert.Null(FamilyGear.Build(record));
    }

    // J12: an equipment change that cannot be done is refused with its reason and changes nothing.
    [Fact]
    public void EquipmentChangesThatCannotBeDoneAreRefusedAndChangeNothing()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        Person person = actor.Person;
        Inventory mine = TestGame.Player.GetInventory();
        ItemDrop.ItemData club = mine.AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
        ItemDrop.ItemData wood = mine.AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
        // Each refusal must throw with its exact message. In order these are an item they cannot
        // use, the wrong slot, a copy of a club held in no inventory, a twelve-year-old, and a
        // player standing 8 m away.
        Refused("They cannot use that.", () => FamilyGear.Give(person, wood));
        Refused("That item does not fit the legs slot.", () => FamilyEquipment.Equip(actor, "Legs", mine, club));
        Refused("That item is no longer available in these inventories.", () => FamilyEquipment.Equip(actor, "Weapon", mine, Item("Club")));
        person.Age = 12f;
        Refused("Only living grown companions can change equipment.", () => FamilyGear.Give(person, club));
        person.Age = 24f;
        TestGame.Player.transform.position = actor.transform.position + new Vector3(8f, 0f, 0f);
        Refused("Stand beside " + person.Name + " to change equipment.", () => FamilyGear.Give(person, club));
        // After all the refusals, the resident wears nothing and the club is still in the player's
        // inventory.
        Assert.False(person.HasGear);
        Assert.True(mine.ContainsItem(club));

        TestGame.Player.transform.position = actor.transform.position;
        FamilyGear.Give(person, club);
        // Stacks of 50 stone are added until AddItem returns null, with at most 100 tries, so the
        // player's inventory has no room for the club.
        for (int i = 0; i < 100 && mine.AddItem(ZNetScene.instance.GetPrefab("Stone"), 50) != null; i++) { }
        // Taking the club back into a full inventory is refused, and the resident keeps wearing
        // it.
        Refused("Your inventory is full.", () => FamilyGear.TakeBack(person, "Weapon"));
        Assert.Equal("Club", person.Worn("Weapon")?.Prefab);
    }

    // J12: a resident's gear does not wear while carried or blocking (FamilyGearDurability); the player's does.
    [Fact]
    public void AResidentsGearDoesNotWearWhileCarriedOrBlocking()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        ItemDrop.ItemData theirs = actor.Body.GetCurrentWeapon();
        ItemDrop.ItemData mine = TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
        TestGame.Player.EquipItem(mine);
        float theirDurability = theirs.m_durability, myDurability = mine.m_durability;
        foreach (Humanoid body in new Humanoid[] { actor.Body, TestGame.Player })
        {
            // The private Humanoid wear paths are called through reflection on both bodies: one
            // durability drain of 1 and one blocked hit.
            AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability").Invoke(body, new object[] { body.GetCurrentWeapon(), 1f });
            AccessTools.Method(typeof(Humanoid), "BlockAttack").Invoke(body, new object[] { new HitData(), null });
        }
        // The resident's weapon keeps its durability exactly, while the player's club loses at
        // least 2 across the two calls.
        Assert.Equal(theirDurability, theirs.m_durability);
        Assert.True(mine.m_durability <= myDurability - 2f);
    }

    // J37: an open panel or conversation holds back the player's input (zoom, cursor) until shortly after.
    [Fact]
    public void AnOpenPanelOrConversationHoldsBackThePlayersInput()
    {
        using var game = new TestGame();
        FamilyActor actor = Settle(game);
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f));
        // Half a second of play settles the world view, with the cursor locked.
        game.Run(0.5f);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        TestGame.Use(altar.GetComponent<SummonAltar>());
        float zoom = GameCamera.instance.m_distance;
        // One scroll notch while the panel is open must leave the camera distance unchanged and
        // the cursor free.
        FrameDriver.Scroll(new Vector2(0f, 1f));
        game.Run(0.1f);
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // Closing the panel and opening a conversation straight away keeps input held, so
        // scrolling still does nothing after half a second.
        TestGame.Click("Close [Escape]");
        TestGame.Use(actor.GetComponent<Container>(), alt: true);
        game.Run(0.5f);
        FrameDriver.Scroll(new Vector2(0f, 1f));
        game.Run(0.1f);
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // After Goodbye and a 0.3 second wait, scrolling reaches the camera again: distance drops
        // by one and the cursor locks.
        TestGame.Click("Goodbye");
        game.Run(0.3f);
        FrameDriver.Scroll(new Vector2(0f, 1f));
        game.Run(0.1f);
        Assert.Equal(zoom - 1f, GameCamera.instance.m_distance);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    // J37: the Homes page's "Locate" button shows the home in the world and closes the panel.
    [Fact]
    public void LocatingAHomeShowsItInTheWorldAndClosesThePanel()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        // A bed and a chest stand 3 m either side of the origin, with beams overhead at 3 m
        // spanning them.
        TestGame.Build("bed", new Vector3(3f, 0f, 0f));
        TestGame.Build("piece_chest_wood", new Vector3(-3f, 0f, 0f));
        foreach (float x in new[] { -3f, 0f, 3f }) TestGame.Build("wood_beam", new Vector3(x, 3f, 0f));
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(0f, 0f, 2f));
        // The plug-in looks for beds and chests at most every three seconds.
        game.Run(3.1f);
        TestGame.Use(altar.GetComponent<SummonAltar>());
        game.Run(0.1f);
        TestGame.Click("Homes");
        game.Run(0.1f);
        TestGame.Click("Designate longhouse here");
        game.Run(0.1f);
        // The fixture buttons show an empty check box, a number and the distance. Clicking them
        // selects the bed and chest for the designation.
        TestGame.Click("[ ] Bed 1 - 3m");
        TestGame.Click("[ ] Chest 1 - 3m");
        game.Run(0.1f);
        TestGame.Click("Save designation");
        game.Run(0.1f);
        TestGame.Click("Locate Longhouse and its fixtures");
        // Locate acts within the click, with no frames run: the panel closes and the notice
        // explains the marker colours.
        Assert.False(TestGame.Plugin.Panel);
        Assert.StartsWith("Showing Longhouse: gold marker, blue beds, green chest, red problems.", TestGame.Plugin.Notice);
    }

    // J37: LogPerformance reports slow frames only when on; without -dynasties-profile nothing is measured.
    [Fact]
    public void LogPerformanceReportsSlowFramesOnlyWhenItIsOn()
    {
        string log = Logged(() =>
        {
            using var game = new TestGame();
            // With profiling off, no measurement component exists and the plug-in's Update carries
            // no Harmony patch.
            Assert.False(TestGame.Plugin.GetComponent<RuntimeMeasurements>());
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(DynastyPlugin), "Update")));
            // A 200 ms frame before LogPerformance is on must produce no report. The console
            // marker then splits the log into before and after.
            FrameDriver.Step(0.2f);
            System.Console.WriteLine("-- LogPerformance on --");
            TestGame.Plugin.LogPerformance.Value = true;
            game.Run(1.1f);
            // After the option is on and a second has passed, the same 200 ms frame is reported as
            // a spike.
            FrameDriver.Step(0.2f);
        });
        // parts[0] is everything written before the marker and parts[1] everything after it.
        string[] parts = log.Split("-- LogPerformance on --");
        Assert.DoesNotContain("[Perf]", parts[0]);
        Assert.Contains("[Perf] Frame spike 200 ms (residents loaded 0)", parts[1]);
    }

    // J10/J37: the panel works only beside an accessible board or altar, within 6 metres (inclusive).
    [Theory]
    [InlineData(6.0, true, true, true)]
    [InlineData(6.01, true, true, false)]
    [InlineData(double.NaN, true, true, false)]
    [InlineData(double.PositiveInfinity, true, true, false)]
    [InlineData(-1.0, true, true, false)]
    [InlineData(1.0, false, true, false)]
    [InlineData(1.0, true, false, false)]
    public void ThePanelIsUsedOnlyBesideAnAccessibleBoardOrAltar(double distance, bool available, bool allowed, bool inRange) =>
        Assert.Equal(inRange, LocalInteractionRules.InRange(distance, available, allowed));

    // J10: the altar and a board each offer their own panel pages; resident pages are not panel pages there.
    [Theory]
    [InlineData("Homes", true, true)]
    [InlineData("Family record", true, true)]
    [InlineData("Arrivals", true, false)]
    [InlineData("Memorials", true, false)]
    [InlineData("Requests", false, true)]
    [InlineData("Settings", false, true)]
    [InlineData("Companions", false, false)]
    public void EachPlaceOffersItsOwnPanelPages(string page, bool atAltar, bool atBoard)
    {
        // Page takes true for the altar and false for the board. Homes and Family record appear at
        // both, and Companions at neither.
        Assert.Equal(atAltar, LocalInteractionRules.Page(page, true));
        Assert.Equal(atBoard, LocalInteractionRules.Page(page, false));
    }

    // J11: Escape in a conversation walks up the topic tree to the parent each topic names.
    [Theory]
    [InlineData("Career", "ResidentPlans")]
    [InlineData("Meals", "WorkAndMeals")]
    [InlineData("WorkAndMeals", "Daily")]
    [InlineData("ExpeditionRenegotiate", "ExpeditionWarning")]
    [InlineData("HouseholdBeds", "HouseholdStatus")]
    [InlineData("HouseholdStatus", "Household")]
    [InlineData("Marriage", "Social")]
    [InlineData("TradeConfirm", "Trade")]
    [InlineData("Social", "")]
    public void EachConversationTopicStepsBackToItsParent(string topic, string parent) =>
        Assert.Equal(parent, ConversationNavigation.Parent(topic));

    // J11/J10: conversation and panel layouts fit the screen and scroll by keys or stick within their ends.
    [Fact]
    public void TheConversationAndPanelLayoutFitsTheScreenAndScrollsWithinItsEnds()
    {
        // ResponseHeight never goes below 240, for NaN or a small input alike. An input of 900
        // gives 430.
        Assert.Equal(240f, ConversationLayout.ResponseHeight(float.NaN));
        Assert.Equal(240f, ConversationLayout.ResponseHeight(100f));
        Assert.Equal(430f, ConversationLayout.ResponseHeight(900f));
        // A 1280-wide screen scales a 900 by 600 layout to 1280 / 1920, about 0.667. A wide but
        // short 3840 by 720 screen at scale 2 is held to (720 − 32) / 680, about 1.012.
        Assert.Equal(1280f / 1920f, ConversationLayout.Scale(1280, 720, 900f, 600f, 1f), 3);
        Assert.Equal((720f - 32f) / 680f, ConversationLayout.Scale(3840, 720, 900f, 640f, 2f), 3);
        // A NaN user scale falls back to 1 at 1920 by 1080, and a screen only 32 pixels wide
        // throws.
        Assert.Equal(1f, ConversationLayout.PanelScale(1920, 1080, 1240f, 870f, float.NaN), 3);
        Assert.Throws<ArgumentOutOfRangeException>(() => ConversationLayout.PanelScale(32, 1080, 1240f, 870f, 1f));

        // With 860 of content in a 430 view, key input of ±1 over 0.1 s moves position 0.5 by 0.18
        // either way. When key and stick disagree, the result follows the key.
        Assert.Equal(0.68f, ConversationLayout.Scroll(0.5f, 860f, 430f, 1f, 0f, 0.1f), 3);
        Assert.Equal(0.32f, ConversationLayout.Scroll(0.5f, 860f, 430f, -1f, 1f, 0.1f), 3);
        // A stick value of 0.2 leaves the position unchanged, while 0.6 moves it by 0.09.
        Assert.Equal(0.5f, ConversationLayout.Scroll(0.5f, 860f, 430f, 0f, 0.2f, 0.1f), 3);
        Assert.Equal(0.59f, ConversationLayout.Scroll(0.5f, 860f, 430f, 0f, 0.6f, 0.1f), 3);
        // A large step from 0.95 stops at 1, and content shorter than its view does not scroll at
        // all.
        Assert.Equal(1f, ConversationLayout.Scroll(0.95f, 860f, 430f, 1f, 0f, 1f), 3);
        Assert.Equal(0.5f, ConversationLayout.Scroll(0.5f, 400f, 430f, 1f, 0f, 0.1f), 3);
    }

    // A fresh copy of a game item, as the item's prefab holds it.
    static ItemDrop.ItemData Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();

    /// <summary>
    /// Assert.Throws accepts only the exact exception type, and the message must match the reason
    /// word for word.
    /// </summary>
    static void Refused(string reason, Action change) =>
        Assert.Equal(reason, Assert.Throws<InvalidOperationException>(change).Message);

    // A resident living in a freshly founded family, loaded beside the player.
    static FamilyActor Settle(TestGame game)
    {
        // The first welcomed settler joins a fresh family. The run lets their body load, since the
        // Actors indexer needs the entry to exist.
        TestGame.Plugin.StartFamily();
        Person person = TestGame.Family.WelcomeSettler(0, TestGame.Plugin.WorldDays);
        game.Run(1.5f);
        return TestGame.Plugin.Actors[person.Id];
    }

    // What the console shows while the action runs (the stand-in prints logged errors and exceptions there).
    static string Logged(Action action)
    {
        // The console writers are restored in finally, so a failed assertion inside the action
        // still leaves the console as it was.
        TextWriter output = System.Console.Out, error = System.Console.Error;
        var log = new StringWriter();
        System.Console.SetOut(log); System.Console.SetError(log);
        try { action(); }
        finally { System.Console.SetOut(output); System.Console.SetError(error); }
        return log.ToString();
    }

    /// <summary>
    /// Shown keeps only active text whose topmost transform has the given name. "main" is the
    /// inventory view's root in these tests.
    /// </summary>
    static string[] Shown(string root) => UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
        .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == root).Select(t => t.text).ToArray();

    /// <summary>
    /// Buttons returns the button objects' names, not their captions, and only for active buttons.
    /// </summary>
    static string[] Buttons() => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
        .Where(b => b.gameObject.activeInHierarchy).Select(b => b.name).ToArray();

    // The player lets go of the dragged item over an equipment slot.
    static void DropOn(string slot) => UnityEngine.Object.FindObjectsByType<CompanionGearDrop>(FindObjectsSortMode.None)
        .Single(d => d.gameObject.activeInHierarchy && d.name == slot).OnDrop(new PointerEventData(EventSystem.current));

    /// <summary>
    /// Escape is pressed and released across separate short runs, so each call is seen as one
    /// distinct key press.
    /// </summary>
    static void Escape(TestGame game)
    {
        FrameDriver.Press(KeyCode.Escape);
        game.Run(0.04f);
        FrameDriver.Release(KeyCode.Escape);
        game.Run(0.04f);
    }

    // The player picks an item up in the inventory panel, as the game's drag does.
    static void PickUp(ItemDrop.ItemData item, Inventory from) =>
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(InventoryGui.instance, new object[] { item, from, 1 });
}

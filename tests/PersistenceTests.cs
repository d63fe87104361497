/*
 * Tests how the plugin saves and reloads its data and how settlers keep working while the player
 * is far away, all against a simulated game host. Most tests drive TestGame and its shared static
 * Plugin, Family and Player forward with Run, Restart, or the crash and travel helpers, then check
 * what was saved: dynasty JSON, wage journals, village stores and remote-work patches. The helpers
 * build shared fixtures: a distant settler, a terrain edit and its compiler ZDO, a temporary
 * folder and a sample wage entry. Pure rule classes are checked directly with worked inputs. The
 * last two tests launch the built example program as a separate dotnet process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using ZalvaTor;

/// <summary>
/// Each game test makes its own TestGame in a using block, so disposal ends that session. Tests
/// that only touch files make a fresh temporary folder instead and delete it at the end.
/// </summary>
public class PersistenceTests
{
    /// <summary>
    /// Holds xUnit's per-test output sink, which the process tests use to show the program's output
    /// and report in the test log.
    /// </summary>
    readonly ITestOutputHelper _out;
    public PersistenceTests(ITestOutputHelper output) { _out = output; }

    // A founded dynasty with one settler who lives far from the player, so no body is loaded for them.
    static Person DistantSettler()
    {
        // The dynasty must be founded first, because WelcomeSettler adds the settler to
        // TestGame.Family.
        TestGame.Plugin.StartFamily();
        Person settler = TestGame.Family.WelcomeSettler(FamilyNames.Male);
        // The settler is placed 400 units along x from the player. The unloaded-worker test
        // asserts that no actor exists for this id, which confirms no body was made.
        Vector3 far = TestGame.Player.transform.position + new Vector3(400f, 0f, 0f);
        settler.X = far.x; settler.Y = far.y; settler.Z = far.z;
        // RefreshActors runs after the coordinates change, so the actor set is built from the
        // distant position.
        TestGame.Plugin.RefreshActors();
        return settler;
    }

    // J31: a settler who leads the village plans an altar and a board beside their home, and works on from
    // that saved plan while the player is far away.
    [Fact]
    public void AnUnloadedVillageLeaderWorksOnFromThePlannedAltarAndBoard()
    {
        using var game = new TestGame();
        // SettlerWithStorage comes from the housing tests, and the first item of its tuple carries
        // the settler used here.
        Person settler = HousingTests.SettlerWithStorage(game).Item1.Person;
        // Moving the player 1000 units away unloads the settler, so the next ten seconds run only
        // the remote path.
        TestGame.Player.transform.position += new Vector3(1000f, 0f, 0f);
        game.Run(10f);
        RemoteHome home = RemoteCottages.Read(settler);
        // Two community fixtures mean both the altar and the board were planned. The next
        // assertion shows the status has moved past the preparing message.
        Assert.Equal(2, home.Community.Count);
        Assert.NotEqual("Preparing my home while away", home.Status);
    }

    // J31: a settler away from the player collects a wage owed from a contract's escrow on their own.
    [Fact]
    public void AnUnloadedWorkerCollectsAWageOwedToThemAsTimePasses()
    {
        using var game = new TestGame();
        Person worker = DistantSettler();
        Assert.False(TestGame.Plugin.Actors.ContainsKey(worker.Id));
        // The board and chest get fresh random keys, and the request asks 2 Stone for 2 Coins with
        // those 2 Coins held in escrow.
        var request = new VillageRequest { Board = new HomeFixture { Key = Guid.NewGuid().ToString("N") }, Chest = new HomeFixture { Key = Guid.NewGuid().ToString("N") },
            Item = "Stone", Quantity = 2, Reward = "Coins", RewardQuantity = 2, Escrow = { new PackItem { Prefab = "Coins", Stack = 2 } } };
        // Accepting, recording a delivery and then cancelling leaves part of the wage owed. Three
        // seconds later exactly 1 of the 2 escrowed Coins must have been paid.
        request.Accept(worker.Id, 0);
        request.RecordDelivery(worker.Id, 1);
        request.Cancel();
        TestGame.Family.Requests.Add(request);
        game.Run(3f);
        // Paid rises to 1 and the escrow drops from 2 Coins to 1. The next assertion finds that
        // Coin in the worker's Personal items, so no Coin is created or lost.
        Assert.Equal((1, 1), (request.Paid, request.Escrow.Sum(i => i.Stack)));
        Assert.Equal(1, worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack));
    }

    // J31: a resident who took a Flint delivery at the board works it while the player is far away: the
    // delivery completes, she is paid, and the dynasty loads again after a restart.
    [Fact]
    public void AnUnloadedResidentCompletesABoardDeliveryAndIsPaid()
    {
        using var game = new TestGame();
        TestGame.Daylight();
        TestGame.Plugin.StartFamily();
        Person worker = TestGame.Family.WelcomeSettler(FamilyNames.Female);
        worker.LastMealDay = TestGame.Plugin.WorldDays;
        var board = TestGame.Build(SettlementBoard.Prefab, new Vector3(0f, 0f, 2f)).GetComponent<SettlementBoard>();
        // The 12 Coins in the player's inventory match the reward posted below, and the 6 Flint
        // dropped beside the player match the quantity asked.
        TestGame.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 12);
        ItemDrop.DropItem(ZNetScene.instance.GetPrefab("Flint").GetComponent<ItemDrop>().m_itemData, 6, TestGame.Player.transform.position + new Vector3(6f, 0f, -4f), Quaternion.identity);
        TestGame.Plugin.RefreshActors();
        game.Run(3.1f);
        // The request is posted on the board with the board's own Container passed alongside it,
        // asking 6 Flint for 12 Coins.
        var request = VillageRequestRuntime.Post(board, board.GetComponent<Container>(), "Flint", 6, "Coins", 12);
        // Accept reports its refusal reason through why, which becomes the assertion message if it
        // fails.
        Assert.True(RequestEmployment.Accept(TestGame.Plugin.Actors[worker.Id], request, out string why), why);
        game.Run(2f);
        // The worker is loaded when the job is accepted and is only unloaded afterwards, so the
        // delivery is finished on the remote path.
        TestGame.Player.transform.position += new Vector3(1000f, 0f, 0f);
        game.Run(20f);
        // A Completed state with all 12 Coins paid and no escrow items left means the whole reward
        // moved. The next line finds those 12 Coins with the worker.
        Assert.Equal(("Completed", 12, 0), (request.State, request.Paid, request.Escrow.Count));
        Assert.Equal(12, worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack));
        // Restart reloads from the saves, so finding the request still Completed shows the remote
        // result was persisted.
        game.Restart();
        Assert.Contains(TestGame.Family.Requests, q => q.Id == request.Id && q.State == "Completed");
    }

    // The game's own terrain edit (a levelling, paving TerrainOp) at a point, kept by its zone's compiler.
    static void EditTerrain(Vector3 at)
    {
        // In Unity a component added to an inactive object does not run Awake until the object is
        // activated. Building the object inactive means the TerrainOp settings below are in place
        // when the op first runs.
        var edit = new GameObject("terrain edit");
        edit.SetActive(false);
        edit.transform.position = at;
        var op = edit.AddComponent<TerrainOp>();
        // The op lowers terrain by 0.5 within radius 1.5 and paints paving within radius 1. The
        // terrain round-trip test relies on finding a vertex that is both levelled and paved.
        op.m_settings.m_level = true; op.m_settings.m_levelOffset = -0.5f; op.m_settings.m_levelRadius = 1.5f;
        op.m_settings.m_paintType = TerrainModifier.PaintType.Paved; op.m_settings.m_paintRadius = 1f;
        edit.SetActive(true);
    }

    /// <summary>
    /// Returns the single _TerrainCompiler ZDO in the zone holding the point. Single throws if the
    /// zone has none or more than one, so callers must already have edited terrain there.
    /// </summary>
    static ZDO TerrainCompilerAt(Vector3 at)
    {
        var zdos = new List<ZDO>();
        // Only objects of the zone containing the point are collected into zdos.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(0, 0, false), zdos);
        return zdos.Single(z => z.GetPrefab() == "_TerrainCompiler".GetStableHashCode());
    }

    // The game dies without saving, then starts again on the same folder.
    static void CrashAndStartAgain(TestGame game)
    {
        // Nothing is saved before the host restarts, so the new session sees only what was last
        // written to disk. FrameDriver is reset before Start, the same order TravelTo uses.
        FrameDriver.Reset();
        Host.Start(game.Root);
        Host.Run(1f);
        // The same character and world are entered again, so the session reads the files the dead
        // session left behind.
        Host.EnterWorld("Founder", "Meadows");
        Host.Run(2f);
    }

    // J31: an unloaded worker's journalled job is completed after the game dies between its two saves.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnUnloadedWorkersJournalledJobIsCompletedAfterACrashBetweenTheSaves(bool characterSaved)
    {
        // This test runs twice, once saving only the character profile after the transaction and
        // once saving only the world. Each crash therefore leaves exactly one of the two saves
        // holding the job.
        using var game = new TestGame();
        Person worker = DistantSettler();
        Vector3 site = new Vector3(worker.X, worker.Y, worker.Z);
        EditTerrain(site);
        // After one second the edit is held by the zone's compiler ZDO. FindInstance returning
        // null shows the compiler has no scene object, so the work acts on saved data only.
        game.Run(1f);
        ZDO compiler = TerrainCompilerAt(site);
        Assert.Null(ZNetScene.instance.FindInstance(compiler));
        // The compiler's saved bytes are read as a 65-wide grid, the same size the terrain
        // round-trip test uses.
        var terrain = RemoteTerrainData.Read(compiler.GetByteArray(ZDOVars.s_TCData), 65);
        // 32 * 65 + 40 = 2120, one vertex index inside that grid.
        int vertex = 32 * 65 + 40;
        // The cut starts from the vertex's current level and smooth values. By the rule checked in
        // the round-trip test, the new level becomes 2 - (3 - level - smooth) and the smooth value
        // becomes 0.
        terrain.Cut(vertex, terrain.Level[vertex], terrain.Smooth[vertex], 3f, 2f, site.x, site.z);
        // The patch names the compiler through BackgroundTimber.Identify and carries the new
        // terrain as base64, the same form the final assertion compares against.
        var patch = new RemotePatch { Key = BackgroundTimber.Identify(compiler), Field = "terrain", After = Convert.ToBase64String(terrain.Write()) };
        // Before is filled from the current world value for this key and field.
        patch.Before = RemoteTransactions.Read(patch);
        RemoteWallet after = RemoteTransactions.Capture(worker);
        // After the job the wallet holds exactly 3 Coins, which is what the recovered settler must
        // end with.
        after.Personal = RemoteTransactions.Json(new List<PackItem> { new PackItem { Prefab = "Coins", Stack = 3 } });
        // Only one of the two saves follows Execute, so the crash lands between them.
        RemoteTransactions.Execute(worker, new List<RemotePatch> { patch }, after);
        if (characterSaved) Game.instance.SavePlayerProfile(true); else ZNet.instance.Save(true, false, false);

        CrashAndStartAgain(game);
        // Recover must return true and finish the job from the journal, whichever side the crash
        // left unsaved.
        Assert.True(BoardTransferRecovery.Recover());
        Person recovered = TestGame.Family.People.Single(p => p.Id == worker.Id);
        Assert.Equal(3, recovered.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack));
        // The compiler is looked up again because the ZDO fetched earlier belongs to the session
        // that died.
        Assert.Equal(patch.After, Convert.ToBase64String(TerrainCompilerAt(site).GetByteArray(ZDOVars.s_TCData)));
    }

    // J31: an unloaded oven's saved state reads back as written, and a state the oven could not hold is refused.
    [Fact]
    public void AnUnloadedOvensSavedStateReadsBackAsWrittenAndImpossibleStatesAreRefused()
    {
        using var game = new TestGame();
        CookingStation oven = ZNetScene.instance.GetPrefab("piece_oven").GetComponent<CookingStation>();
        // Builds a fresh state on every call, so each refusal starts from the same valid state.
        // That state has 3 fuel, a clock of 1000 and four slots: dough with a reservation, bread
        // with status 1, coal with status 2, and one empty slot.
        RemoteOvenState State() => new RemoteOvenState { Fuel = 3f, Clock = 1000, Slots = {
            new RemoteOvenSlot { Item = "BreadDough", Time = 5f, Reservation = Guid.NewGuid().ToString("N") },
            new RemoteOvenSlot { Item = "Bread", Time = 30f, Status = 1 }, new RemoteOvenSlot { Item = "Coal", Time = 70f, Status = 2 }, new RemoteOvenSlot() } };
        RemoteOvenState state = State();
        // The oven ZDO is created 400 units from the player, like the distant settler.
        ZDO data = ZDOMan.instance.CreateNewZDO(TestGame.Player.transform.position + new Vector3(400f, 0f, 0f), "piece_oven".GetStableHashCode());
        // Parse is checked against the prefab's CookingStation. The written state must read back
        // as JSON identical to the original.
        RemoteOvens.Write(data, RemoteOvens.Parse(RemoteTransactions.Json(state), oven));
        Assert.Equal(RemoteTransactions.Json(state), RemoteTransactions.Json(RemoteOvens.Read(data, oven)));

        // Applies one change to a fresh valid state and expects Parse to refuse it with
        // InvalidOperationException.
        void Refused(Action<RemoteOvenState> change)
        {
            RemoteOvenState wrong = State();
            change(wrong);
            Assert.Throws<InvalidOperationException>(() => RemoteOvens.Parse(RemoteTransactions.Json(wrong), oven));
        }
        // Each case breaks one value. The cases are fuel of 11, a negative clock, a missing slot,
        // an item swapped in a slot whose status it does not fit, time set in the empty slot,
        // status 3, and a reservation that is not a 32-digit hex id.
        Refused(s => s.Fuel = 11f);
        Refused(s => s.Clock = -1);
        Refused(s => s.Slots.RemoveAt(3));
        Refused(s => s.Slots[0].Item = "Bread");
        Refused(s => s.Slots[1].Item = "BreadDough");
        Refused(s => s.Slots[2].Item = "Bread");
        Refused(s => s.Slots[3].Time = 5f);
        Refused(s => s.Slots[1].Status = 3);
        Refused(s => s.Slots[0].Reservation = "mine");
        // Once m_requireFire is set on the prefab component, even the state accepted above is
        // refused.
        oven.m_requireFire = true;
        Assert.Throws<InvalidOperationException>(() => RemoteOvens.Parse(RemoteTransactions.Json(state), oven));
    }

    /// <summary>
    /// Each call gives a new GUID-named folder under the system temp path, so tests never share
    /// journal or store files.
    /// </summary>
    static string TemporaryFolder() => Path.Combine(Path.GetTempPath(), "zalvator-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Builds a wage entry whose before and after values differ on every side, and tests change one
    /// field to get a refused entry. The Sequence of 99 is replaced on Append, as the next test
    /// shows with numbers 1, 2, 3.
    /// </summary>
    static WageEntry Wage(string person = "worker") =>
        new WageEntry { Sequence = 99, Treasury = "chest", Person = person, SourceBefore = "10", SourceAfter = "7", WalletBefore = "0", WalletAfter = "3", UntilBefore = 1, UntilAfter = 2 };

    // J36: the journal numbers entries on from its last, refuses bad ones, and compacts only what both saves hold.
    [Fact]
    public void TheJournalNumbersItsEntriesAndCompactsOnlyWhatBothSavesHold()
    {
        string folder = TemporaryFolder();
        // World 7, character 9 and the name board select the journal. A second WageJournal on the
        // same folder with the same arguments reads the same file.
        var journal = new WageJournal(folder, 7, 9, "board");
        WageLedger ledger = journal.Load();
        Assert.Empty(ledger.Entries);
        // Three appends get sequences 1, 2 and 3 whatever Sequence the entry held. A fresh
        // instance then sees Last as 3, so each append reached the disk.
        for (int i = 0; i < 3; i++) journal.Append(ledger, Wage());
        Assert.Equal(new long[] { 1, 2, 3 }, ledger.Entries.Select(e => e.Sequence));
        Assert.Equal(3, new WageJournal(folder, 7, 9, "board").Load().Last);

        // Compact with acknowledgements 3 and 2 keeps everything above the smaller one: Floor
        // becomes 2 and only entry 3 remains. With both at 3, every entry goes.
        journal.Compact(ledger, 3, 2);
        WageLedger reloaded = new WageJournal(folder, 7, 9, "board").Load();
        Assert.Equal(2, reloaded.Floor);
        Assert.Equal(new long[] { 3 }, reloaded.Entries.Select(e => e.Sequence));
        journal.Compact(ledger, 3, 3);
        Assert.Empty(ledger.Entries);
        // Numbering continues at 4 after compaction emptied the list, so the last sequence is kept
        // apart from the entries themselves.
        journal.Append(ledger, Wage());
        Assert.Equal(4, new WageJournal(folder, 7, 9, "board").Load().Last);

        // Acknowledgements of 5 and 4 reach past the last sequence written, which is 4, so Compact
        // refuses them.
        Assert.Throws<InvalidOperationException>(() => journal.Compact(ledger, 5, 4));
        // A blank person and an unchanged wallet are both refused. The reload afterwards still
        // shows Last as 4, so a refused append writes nothing.
        Assert.Throws<InvalidOperationException>(() => journal.Append(ledger, Wage(person: " ")));
        var unchanged = Wage(); unchanged.WalletAfter = unchanged.WalletBefore;
        Assert.Throws<InvalidOperationException>(() => journal.Append(ledger, unchanged));
        Assert.Equal(4, new WageJournal(folder, 7, 9, "board").Load().Last);
        Directory.Delete(folder, true);
    }

    // J36: a damaged or half-replaced journal is refused, and a side is recovered only from its own "before".
    [Fact]
    public void ADamagedOrMismatchedJournalIsRefusedAndRecoveryNeverOverwritesNewerProperty()
    {
        string folder = TemporaryFolder();
        // This journal is made without a name. Asking for the name other on the same folder later
        // throws ArgumentException.
        var journal = new WageJournal(folder, 7, 9);
        journal.Append(journal.Load(), Wage());
        // Moving the only file aside as .previous leaves no main file, and Load reports it missing
        // instead of starting an empty ledger.
        string file = Directory.GetFiles(folder).Single();
        File.Move(file, file + ".previous");
        Assert.Contains("missing", Assert.Throws<InvalidOperationException>(() => journal.Load()).Message);
        // A cut-off JSON object is reported as Damaged.
        File.WriteAllText(file, "{\"Version\":1,\"World\":7,");
        Assert.Contains("Damaged", Assert.Throws<InvalidOperationException>(() => journal.Load()).Message);
        // A complete, well-formed object with matching World and Character is still refused
        // because of its content.
        File.WriteAllText(file, "{\"Version\":1,\"World\":7,\"Character\":9,\"Floor\":3,\"Entries\":[]}");
        Assert.Throws<InvalidOperationException>(() => journal.Load());
        Assert.Throws<ArgumentException>(() => new WageJournal(folder, 7, 9, "other"));

        // A receipt of 3 passes against 5 and 2, while 6 (above 5) and 1 (below 2) are refused.
        WageLedger.ValidateReceipt(3, 5, 2);
        Assert.Throws<InvalidOperationException>(() => WageLedger.ValidateReceipt(6, 5, 2));
        Assert.Throws<InvalidOperationException>(() => WageLedger.ValidateReceipt(1, 5, 2));
        WageEntry entry = Wage(); entry.Sequence = 4;
        // Nothing is applied when the acknowledged sequence already reaches the entry's 4, or when
        // the side already holds its after value. A side still holding before is moved forward and
        // returns true. A value matching neither is refused rather than overwritten.
        Assert.False(WageLedger.ApplySide(4, entry, "before", "before", "after"));
        Assert.False(WageLedger.ApplySide(3, entry, "after", "before", "after"));
        Assert.True(WageLedger.ApplySide(3, entry, "before", "before", "after"));
        Assert.Throws<InvalidOperationException>(() => WageLedger.ApplySide(3, entry, "newer", "before", "after"));
        Directory.Delete(folder, true);
    }

    // J36: a soul transfer rolls back whatever failed before its save, and never after the save made it durable.
    [Fact]
    public void ASoulTransferRollsBackOnlyWhatFailedBeforeItsSave()
    {
        var steps = new List<string>();
        // Run wires the five callbacks to record each step and to throw at the named one. The last
        // callback receives the transaction's own checkpoint names, which land in the same list.
        void Run(string failAt) => SoulTransferTransaction.Run(
            () => { steps.Add("apply"); if (failAt == "apply") throw new InvalidOperationException(failAt); },
            () => steps.Add("rollback"),
            () => { steps.Add("save"); if (failAt == "save") throw new InvalidOperationException(failAt); },
            () => { steps.Add("finish"); if (failAt == "finish") throw new InvalidOperationException(failAt); },
            c => steps.Add(c));
        Run("");
        // A clean run puts a checkpoint between steps: prepared before apply, applied before save,
        // saved before finish.
        Assert.Equal(new[] { "prepared", "apply", "applied", "save", "saved", "finish" }, steps);
        steps.Clear(); Assert.Throws<InvalidOperationException>(() => Run("apply"));
        // A failure in apply is followed by rollback and nothing after it.
        Assert.Equal(new[] { "prepared", "apply", "rollback" }, steps);
        steps.Clear(); Assert.Throws<InvalidOperationException>(() => Run("save"));
        // A failed save still ends in rollback, because the change was never made durable.
        Assert.Equal("rollback", steps.Last());
        steps.Clear(); Assert.Throws<InvalidOperationException>(() => Run("finish"));
        // Once save has passed, a failing finish does not roll back, though its exception still
        // propagates.
        Assert.DoesNotContain("rollback", steps);
    }

    // J36: housing recovery undoes a home link that only the world save introduced, and nothing else.
    [Fact]
    public void HousingRecoveryUndoesOnlyAHomeLinkThatTheWorldSaveIntroduced()
    {
        // before and after differ in both HomeProject and Pack. linked has the after home link
        // with the before pack, so only the link has moved.
        const string before = "{\"HomeProject\":\"\",\"Pack\":\"a\"}", after = "{\"HomeProject\":\"site\",\"Pack\":\"b\"}";
        const string linked = "{\"HomeProject\":\"site\",\"Pack\":\"a\"}";
        // Only a matching site with the flag set takes the link back to before. A false flag, an
        // empty site or a different site leave it as it is.
        Assert.Equal(before, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "site", true));
        Assert.Equal(linked, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "site", false));
        Assert.Equal(linked, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "", true));
        Assert.Equal(linked, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "other", true));
        const string moved = "{\"HomeProject\":\"site\",\"Pack\":\"c\"}";
        // When Pack also differs from before, the value comes back unchanged, so only a state
        // whose sole difference is the link is undone.
        Assert.Equal(moved, HousingRecoveryState.NormalizeDerivedLink(moved, before, after, "site", true));
    }

    // J32: a resident's message counts only from its own connection, inventory requests only from its simulator.
    [Theory]
    [InlineData(5, 5, 9, false, true)]
    [InlineData(5, 6, 9, false, false)]
    [InlineData(0, 0, 9, false, false)]
    [InlineData(5, 5, 9, true, false)]
    [InlineData(9, 9, 9, true, true)]
    public void AResidentsMessagesAreAcceptedOnlyFromTheirOwnConnection(long connection, long sender, long simulator, bool inventory, bool accepted) =>
        Assert.Equal(accepted, VillageTransportRules.AcceptNpcMessage(connection, sender, simulator, inventory));

    // J31: unloaded ovens, labour and mining advance only from valid saved values and within their bounds.
    [Fact]
    public void UnloadedWorkAdvancesOnlyFromValidSavedValuesAndWithinItsBounds()
    {
        // With 2 in the first argument and 10 in the fourth, the result is (0, 10, 1): the first
        // value is used up, the second rises to 10, and status goes from 0 to 1. With 0 in the
        // first argument nothing advances.
        Assert.Equal((0f, 10f, 1), RemoteOvenRules.Advance(2f, 0f, 0, 10f, 5f, 8f, true));
        Assert.Equal((0f, 0f, 0), RemoteOvenRules.Advance(0f, 0f, 0, 10f, 5f, 8f, true));
        // The last flag decides whether status 1 moves on to 2. Once status is 2, the second value
        // stays at 17.
        Assert.Equal(2, RemoteOvenRules.Advance(5f, 10f, 1, 7f, 5f, 8f, true).Status);
        Assert.Equal(1, RemoteOvenRules.Advance(5f, 10f, 1, 7f, 5f, 8f, false).Status);
        Assert.Equal(17f, RemoteOvenRules.Advance(5f, 17f, 2, 7f, 5f, 8f, true).Cooked);
        // A NaN input and status 3 are refused.
        Assert.Throws<InvalidOperationException>(() => RemoteOvenRules.Advance(float.NaN, 0f, 0, 1f, 5f, 8f, true));
        Assert.Throws<InvalidOperationException>(() => RemoteOvenRules.Advance(1f, 0f, 3, 1f, 5f, 8f, true));

        // A rounding-sized negative of -1e-7 is clamped to 0, while -1e-3 is refused.
        Assert.Equal(0.0, RemoteLaborRules.Normalize(-1e-7));
        Assert.Throws<InvalidOperationException>(() => RemoteLaborRules.Normalize(-1e-3));
        // Spending 1.5 from 4 leaves 2.5, and spending more than is held throws.
        Assert.Equal(2.5, RemoteLaborRules.Spend(4, 1.5));
        Assert.Throws<InvalidOperationException>(() => RemoteLaborRules.Spend(1, 1.5));
        // A first value of 0.1 yields at most 0.1, and (5, 3) yields 3.
        Assert.True(RemoteLaborRules.NativeSeconds(0.1, 10) <= 0.1);
        Assert.Equal(3f, RemoteLaborRules.NativeSeconds(5, 3));

        // Hit(10, 6, 1) leaves 4. A hit of 10 on 10 is refused when the third argument is 1, but
        // gives 0 when it is 2 or when the last flag is set.
        Assert.Equal(4f, RemoteMiningRules.Hit(10f, 6f, 1));
        Assert.Throws<InvalidOperationException>(() => RemoteMiningRules.Hit(10f, 10f, 1));
        Assert.Equal(0f, RemoteMiningRules.Hit(10f, 10f, 2));
        Assert.Equal(0f, RemoteMiningRules.Hit(10f, 10f, 1, true));
        // LootBound gives 256 for (4, 16, 2) and 16 when the second argument is 0, and it refuses
        // a first argument of 5.
        Assert.Equal(256, RemoteMiningRules.LootBound(4, 16, 2f));
        Assert.Equal(16, RemoteMiningRules.LootBound(4, 0, 1.5f));
        Assert.Throws<InvalidOperationException>(() => RemoteMiningRules.LootBound(5, 16, 2f));

        // Quantity gives 1 for (1, 9, 5, 1), but 0 when the second argument drops to 8 or the last
        // to 0.
        Assert.Equal(1, RemoteHouseholdRules.Quantity(1, 9, 5, 1));
        Assert.Equal(0, RemoteHouseholdRules.Quantity(1, 8, 5, 1));
        Assert.Equal(0, RemoteHouseholdRules.Quantity(1, 9, 5, 0));
    }

    // J36: a saved dynasty that breaks the family's own rules is refused as a whole, with the reason.
    [Fact]
    public void AFamilySaveThatBreaksItsRulesIsRefusedWithItsReason()
    {
        // A local factory, so every case starts from the same valid two-member family.
        static FamilyState Family()
        {
            FamilyState family = FamilyState.Create(7, "Founder", FamilyNames.Male);
            family.People.Add(new Person { Name = "Astrid", Model = FamilyNames.Female });
            return family;
        }
        // The undamaged family must pass, so each refusal below comes from its single change.
        Family().Validate();
        // Checks that the message contains the expected reason, which tells the rules apart even
        // though they share one exception type.
        void Refused(Action<FamilyState> damage, string reason)
        {
            FamilyState family = Family();
            damage(family);
            Assert.Contains(reason, Assert.Throws<InvalidOperationException>(family.Validate).Message);
        }
        // The cases cover a version of 4, a duplicate id, a missing active member, an heir who is
        // dead, unknown remains, two carried bodies, an active soul token, a soul consumed twice,
        // a zero stack, null remote-job state, and a Task request that needs schema 3 while the
        // version is 2.
        Refused(f => f.Version = 4, "Unsupported family save version");
        Refused(f => f.People[1].Id = f.ActiveId, "Invalid family members");
        Refused(f => f.ActiveId = Guid.NewGuid().ToString("N"), "Active family member is missing");
        Refused(f => { f.PendingHeir = f.People[1].Id; f.People[1].Alive = false; f.People[1].Remains = "Ground"; }, "Pending heir is missing");
        Refused(f => f.People[1].Remains = "Ashes", "Invalid family remains");
        Refused(f => { foreach (Person p in new[] { new Person(), new Person() }) { p.Alive = false; p.Remains = "Carried"; f.People.Add(p); } }, "More than one carried body");
        Refused(f => f.Active.SoulToken = Guid.NewGuid().ToString("N"), "Invalid stored soul identity");
        Refused(f => { string soul = Guid.NewGuid().ToString("N"); f.ConsumedSouls.Add(soul); f.ConsumedSouls.Add(soul); }, "Invalid Soul Idol consumption records");
        Refused(f => f.People[1].Personal.Add(new PackItem { Prefab = "Coins", Stack = 0 }), "Invalid personal property");
        Refused(f => f.People[1].RemoteJobState = null, "Invalid saved remote work state");
        Refused(f => { f.Version = 2; f.Requests.Add(new VillageRequest { Task = "Repair" }); }, "schema 3");
    }

    // J36: an older dynasty save (schema 1, undated pregnancy, no temperaments) is migrated on spawn and written back.
    [Fact]
    public void AnOlderDynastySaveIsMigratedWhenTheCharacterSpawnsAndWrittenBack()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        FamilyState old = TestGame.Family;
        Person mother = old.WelcomeSettler(FamilyNames.Female);
        // Version 1, a blank temperament and a BirthDay of -1 give the live family the shape of an
        // older save before Restart reloads it.
        old.Version = 1; mother.Temperament = "";
        old.PregnancyMother = mother.Id; old.PregnancyFather = old.ActiveId; old.BirthDay = -1;

        game.Restart();
        FamilyState loaded = TestGame.Family;
        Assert.NotNull(loaded);
        // After loading, the birth day is at least 1 with a history note, and the mother has a
        // temperament. The JSON under SaveKey already carries the same BirthDay, so the migration
        // was written back.
        Assert.True(loaded.BirthDay >= 1);
        Assert.Contains("The expected child is now due within a day.", loaded.History);
        Assert.NotEqual("", loaded.People.Single(p => p.Id == mother.Id).Temperament);
        FamilyState written = FamilyJson.Read(TestGame.Player.m_customData[DynastyPlugin.SaveKey]);
        Assert.Equal(loaded.BirthDay, written.BirthDay);
    }

    // J36: a dynasty save that fails its checks is kept as it was through later saves and not founded over.
    [Fact]
    public void ADynastySaveThatCannotBeReadIsPreservedAndNotFoundedOver()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        // Version 9 is beyond what Validate accepts, so after Restart the family does not load.
        TestGame.Family.Version = 9;
        game.Restart();
        // The raw JSON stays under SaveKey with its version intact, and LoadError gives the
        // reason.
        string kept = TestGame.Player.m_customData[DynastyPlugin.SaveKey];
        Assert.Contains("\"Version\":9", kept);
        Assert.Null(TestGame.Family);
        Assert.Contains("Unsupported family save version", TestGame.Plugin.LoadError);
        // StartFamily founds nothing while the load error stands, so no new dynasty replaces the
        // kept save.
        TestGame.Plugin.StartFamily();
        Assert.Null(TestGame.Family);

        game.Restart();
        // After another restart the stored text is identical and still does not load.
        Assert.Equal(kept, TestGame.Player.m_customData[DynastyPlugin.SaveKey]);
        Assert.Null(TestGame.Family);
    }

    // The game saves on logout, then the character enters another world (created if new).
    static void TravelTo(TestGame game, string world)
    {
        // Unlike CrashAndStartAgain, this saves and quits before the host starts again, then
        // enters the named world.
        Host.Save();
        Host.Quit();
        FrameDriver.Reset();
        Host.Start(game.Root);
        Host.Run(1f);
        Host.EnterWorld("Founder", world);
        Host.Run(2f);
    }

    // J36: a character keeps a separate dynasty in each world and gets the first back on returning.
    [Fact]
    public void EachWorldKeepsItsOwnDynastyForTheSameCharacter()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        // The first dynasty's active member and world id are kept to compare against after
        // returning.
        string first = TestGame.Family.Active.Id;
        long home = TestGame.Family.World;

        TravelTo(game, "Blackwoods");
        // The new world starts with no dynasty and an empty LoadError, unlike an unreadable save.
        Assert.Null(TestGame.Family);
        Assert.Equal("", TestGame.Plugin.LoadError);
        TestGame.Plugin.StartFamily();
        // The family founded here gets a different World id, so the two dynasties exist side by
        // side.
        Assert.NotEqual(home, TestGame.Family.World);

        TravelTo(game, "Meadows");
        Assert.Equal(home, TestGame.Family.World);
        Assert.Equal(first, TestGame.Family.Active.Id);

        // On a copy of the custom data, the dynasty JSON moves under the per-world key for 5 and
        // the main key is removed. Select for world 5 then refuses that copy.
        var data = new Dictionary<string, string>(TestGame.Player.m_customData);
        data[SoloWorldFamilies.Key(DynastyPlugin.SaveKey, 5)] = data[DynastyPlugin.SaveKey];
        data.Remove(DynastyPlugin.SaveKey);
        Assert.Throws<InvalidOperationException>(() => SoloWorldFamilies.Select(data, DynastyPlugin.SaveKey, 5));
    }

    // J32: a world hosted open (the start's --server) gets no village until hosted play is turned on; then the
    // host signs its player in, founds the village in its own store and serves it back, and its pieces open.
    [Fact]
    public void HostedVillagesAreOptInAndTheHostServesItsOwnVillageFromItsStore()
    {
        // Before opting in, the hosted network is Networked but not Enabled, the plugin reports
        // itself unsupported, and no family exists.
        using var game = new TestGame(server: true);
        HostedVillageNetwork network = TestGame.Plugin.Network;
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f)).GetComponent<SummonAltar>();
        Assert.False(network.Enabled);
        Assert.True(network.Networked);
        Assert.False(TestGame.Plugin.IsSupported);
        Assert.Null(TestGame.Family);

        // Turns on EnableHostedAlpha in the Multiplayer section, then attaches the player again.
        TestGame.Plugin.Config["Multiplayer", "EnableHostedAlpha"].BoxedValue = true;
        TestGame.Plugin.Attach(TestGame.Player);
        game.Run(0.5f);
        Assert.Equal("", TestGame.Plugin.LoadError);
        Assert.True(network.Ready);
        TestGame.Plugin.StartFamily();
        Assert.NotNull(TestGame.Family);
        // The host's store file is named after the world UID under the plugin's server-villages
        // config folder, and it must contain the new village's id.
        string store = Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "server-villages", ZNet.instance.GetWorldUID() + ".villages.json");
        Assert.Contains(network.VillageId, File.ReadAllText(store));
        // The altar built before opting in can now be used.
        Assert.True(TestGame.Use(altar));
    }

    // J32: the host's village store recovers a damaged file, keeps it aside, and refuses broken registries.
    [Fact]
    public void TheHostsVillageStoreKeepsVillagesSafelyAndRefusesBrokenRegistries()
    {
        string folder = TemporaryFolder();
        var chieftain = new VillagePlayer { Account = "76561190000000001", Character = 11 };
        var registry = VillageRegistry.Create(7);
        // The given name is trimmed of surrounding spaces. The registry refuses a second founding
        // by the same player, another account with the same character number, an account
        // containing a colon, and a family from world 8 in a world-7 registry.
        VillageRecord village = registry.Found(chieftain, " Founder's village ", FamilyState.Create(7, "Founder", FamilyNames.Male));
        Assert.Equal("Founder's village", village.Name);
        Assert.Throws<InvalidOperationException>(() => registry.Found(chieftain, "Second", FamilyState.Create(7, "Other", FamilyNames.Male)));
        Assert.Throws<InvalidOperationException>(() => registry.Found(new VillagePlayer { Account = "other", Character = 11 }, "Third", FamilyState.Create(7, "Other", FamilyNames.Male)));
        Assert.Throws<InvalidOperationException>(() => registry.Found(new VillagePlayer { Account = "a:b", Character = 12 }, "Fourth", FamilyState.Create(7, "Other", FamilyNames.Male)));
        Assert.Throws<InvalidOperationException>(() => registry.Found(new VillagePlayer { Account = "other", Character = 12 }, "Elsewhere", FamilyState.Create(8, "Other", FamilyNames.Male)));

        // The first save holds revision 1 and the second revision 2, and a fresh store reads back
        // 2.
        var store = new VillageStore(folder, 7);
        store.Save(registry);
        village.Revision = 2;
        store.Save(registry);
        Assert.Equal(2, new VillageStore(folder, 7).Load().Get(village.Id).Revision);
        string file = Path.Combine(folder, "7.villages.json");
        // With the main file damaged, Load returns an earlier saved copy at revision 1 and reports
        // one message.
        File.WriteAllText(file, "{ damaged");
        var messages = new List<string>();
        var recovering = new VillageStore(folder, 7);
        Assert.Equal(1, recovering.Load(messages.Add).Get(village.Id).Revision);
        Assert.Single(messages);
        // Saving after recovery keeps the damaged file aside under a .damaged. name and writes
        // revision 2 again.
        recovering.Save(registry);
        Assert.Single(Directory.GetFiles(folder, "7.villages.json.damaged.*"));
        Assert.Equal(2, new VillageStore(folder, 7).Load().Get(village.Id).Revision);
        // A store or Decode for world 8 refuses the world-7 registry.
        Assert.Throws<InvalidOperationException>(() => new VillageStore(folder, 8).Save(registry));
        Assert.Throws<InvalidOperationException>(() => VillageStore.Decode(File.ReadAllText(file), 8));

        // Making the active member a follower controlled by the chieftain makes Save refuse the
        // registry, and the file still holds revision 2.
        village.Family.Active.Order = "Follow";
        village.Followers.Add(new VillageFollower { Person = village.Family.ActiveId, Controller = chieftain.Key });
        Assert.Throws<InvalidOperationException>(() => store.Save(registry));
        Assert.Equal(2, new VillageStore(folder, 7).Load().Get(village.Id).Revision);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Sums stack sizes across all stacks whose FamilyGear prefab name matches.
    /// </summary>
    static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == prefab).Sum(i => i.m_stack);

    // J36: an item transfer saves nothing while prepared, and its journal entry goes only once both saves hold it.
    [Fact]
    public void AnItemTransferIsJournalledAndCompactedOnlyOnceBothSavesHoldIt()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        Person settler = TestGame.Family.WelcomeSettler(FamilyNames.Male);
        TestGame.Plugin.RefreshActors();
        FamilyActor actor = TestGame.Plugin.Actors[settler.Id];
        Container chest = TestGame.Build("piece_chest_wood", new Vector3(0f, 0f, 2f)).GetComponent<Container>();
        game.Run(3f);
        // The settler's inventory gets 5 Wood and the world is saved, so the write times recorded
        // next are the baseline.
        Assert.True(actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 5 })));
        ZNet.instance.Save(true);
        string character = Game.instance.GetPlayerProfile().GetPath(), world = ZNet.instance.GetWorld().GetDBPath();
        DateTime characterWritten = File.GetLastWriteTimeUtc(character), worldWritten = File.GetLastWriteTimeUtc(world);
        long worldId = TestGame.Family.World, player = TestGame.Player.GetPlayerID();

        // Inside the prepared callback both saves are called, yet neither file's write time
        // changes, so saving is held back while the transfer is prepared. The callback moves 3
        // Wood and returns that count.
        int moved = BoardTransferRecovery.ExecuteProperty(actor, chest, () =>
        {
            Game.instance.SavePlayerProfile(true);
            ZNet.instance.Save(true);
            Assert.Equal(characterWritten, File.GetLastWriteTimeUtc(character));
            Assert.Equal(worldWritten, File.GetLastWriteTimeUtc(world));
            ItemDrop.ItemData wood = actor.PersonalInventory.GetAllItems().Single();
            actor.PersonalInventory.RemoveItem(wood, 3);
            Assert.True(chest.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 3 })));
            return 3;
        });
        Assert.Equal(3, moved);
        Assert.Equal(3, Count(chest.GetInventory(), "Wood"));
        Assert.Equal(2, Count(actor.PersonalInventory, "Wood"));
        // Only after the callback do both files change. The board journal then holds sequence 1,
        // and the character's receipt key for this world is 1.
        Assert.NotEqual(characterWritten, File.GetLastWriteTimeUtc(character));
        Assert.NotEqual(worldWritten, File.GetLastWriteTimeUtc(world));
        var journal = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), worldId, player, "board");
        Assert.Equal(1, journal.Load().Entries.Single().Sequence);
        Assert.Equal("1", TestGame.Player.m_customData["dynasties.board.receipt." + worldId]);
        // The acknowledgement floor stays at 0 after the transfer and after a further world save.
        // It rises to 1 only once the character save follows.
        Assert.Equal(0, NativeTransactionAcknowledgements.Floor(worldId, player, "board"));

        ZNet.instance.Save(true);
        Assert.Equal(0, NativeTransactionAcknowledgements.Floor(worldId, player, "board"));
        Game.instance.SavePlayerProfile(true);
        Assert.Equal(1, NativeTransactionAcknowledgements.Floor(worldId, player, "board"));
        // Recover then compacts the journal, leaving no entries and a Floor of 1.
        Assert.True(BoardTransferRecovery.Recover());
        WageLedger compacted = journal.Load();
        Assert.Empty(compacted.Entries);
        Assert.Equal(1, compacted.Floor);

        try
        {
            // With session saves disabled, ExecuteProperty throws before calling the callback, so
            // prepared stays false. The finally block restores the flags whatever happens.
            SaveSystem.SetSessionFlags(SaveSystemSessionFlags.SessionSaveDisabled);
            bool prepared = false;
            Assert.Contains("Native saving is disabled", Assert.Throws<InvalidOperationException>(() =>
                BoardTransferRecovery.ExecuteProperty(actor, chest, () => { prepared = true; return 0; })).Message);
            Assert.False(prepared);
        }
        finally { SaveSystem.SetSessionFlags(SaveSystemSessionFlags.None); }
    }

    // J31: an unloaded-household transaction with badly shaped world writes is refused before anything is written.
    [Fact]
    public void RemoteWorkWithBadlyShapedWorldWritesIsRefusedBeforeAnythingIsWritten()
    {
        using var game = new TestGame();
        Person worker = DistantSettler();
        int sapling = "Plant_Carrot".GetStableHashCode();
        // The wallet before and after is the same captured JSON, so only the world writes decide
        // the outcome.
        string wallet = RemoteTransactions.Json(RemoteTransactions.Capture(worker));
        Vector3 site = new Vector3(worker.X, worker.Y, worker.Z);
        // Builds a valid construction patch: absent to present, a wood_beam prefab, fresh project
        // and fixture ids, and the worker's position.
        RemotePatch Spawn() => new RemotePatch { Key = Guid.NewGuid().ToString("N"), Field = "spawn", Before = "absent", After = "present",
            Prefab = "wood_beam".GetStableHashCode(), Project = Guid.NewGuid().ToString("N"), Fixture = Guid.NewGuid().ToString("N"), Position = site };
        // Builds a Plant_Carrot planting patch with a FireTime of 1000 and no fixture.
        RemotePatch Plant() => new RemotePatch { Key = Guid.NewGuid().ToString("N"), Field = "plant", Before = "absent", After = "present",
            Prefab = sapling, Project = Guid.NewGuid().ToString("N"), Position = site, FireTime = 1000 };
        // Returns written on success, or else the refusal message. On refusal it first asserts
        // that no patch key resolves to an object, so nothing was written.
        string Replay(params RemotePatch[] patches)
        {
            var entry = new WageEntry { Treasury = "remote:" + worker.Id, Person = worker.Id, SourceAfter = RemoteTransactions.Json(patches), WalletBefore = wallet, WalletAfter = wallet };
            try { RemoteTransactions.Replay(entry, false, false); return "written"; }
            catch (InvalidOperationException refused) { Assert.All(patches, p => Assert.Null(BackgroundTimber.Resolve(p.Key))); return refused.Message; }
        }

        RemotePatch built = Spawn();
        // The valid spawn is written, and its key resolves to an object of the wood_beam prefab.
        Assert.Equal("written", Replay(built));
        Assert.Equal("wood_beam".GetStableHashCode(), BackgroundTimber.Resolve(built.Key).GetPrefab());
        const string construction = "Invalid native remote construction intent";
        // Each case breaks one field: Before already present, an item prefab, a short fixture, a
        // non-unit rotation, negative fuel, a NaN float, or 65 Ints entries. All give the same
        // construction message.
        RemotePatch p = Spawn(); p.Before = "present"; Assert.Equal(construction, Replay(p));
        p = Spawn(); p.Prefab = "Wood".GetStableHashCode(); Assert.Equal(construction, Replay(p));
        p = Spawn(); p.Fixture = "short"; Assert.Equal(construction, Replay(p));
        p = Spawn(); p.Rotation = new Quaternion(0f, 0f, 0f, 2f); Assert.Equal(construction, Replay(p));
        p = Spawn(); p.Fuel = -1f; Assert.Equal(construction, Replay(p));
        p = Spawn(); p.Floats["fuel"] = float.NaN; Assert.Equal(construction, Replay(p));
        p = Spawn(); for (int i = 0; i < 65; i++) p.Ints["part" + i] = i; Assert.Equal(construction, Replay(p));

        // A well-formed planting is still refused because the site changed since it was surveyed.
        // The malformed plantings below get the general planting message instead.
        Assert.StartsWith("Surveyed planting site changed", Replay(Plant()));
        const string planting = "Invalid surveyed native planting intent";
        p = Plant(); p.Prefab = "wood_beam".GetStableHashCode(); Assert.Equal(planting, Replay(p));
        p = Plant(); p.Part = 1; Assert.Equal(planting, Replay(p));
        p = Plant(); p.FireTime = 0; Assert.Equal(planting, Replay(p));
        p = Plant(); p.Rotation = new Quaternion(float.NaN, 0f, 0f, 1f); Assert.Equal(planting, Replay(p));
        p = Plant(); p.Project = "not a project"; Assert.Equal(planting, Replay(p));

        // These shape checks apply to any patch: a short key, the same patch twice, an unknown
        // field, and an empty patch list.
        p = Spawn(); p.Key = "short"; Assert.Equal("Invalid remote work bounds", Replay(p));
        p = Spawn(); Assert.Equal("Duplicate remote world participant", Replay(p, p));
        p = Spawn(); p.Field = "int:anything"; Assert.Equal("Unknown remote patch field", Replay(p));
        Assert.Equal("Invalid remote work bounds", Replay());
    }

    /// <summary>
    /// Asserts that every index of before equals after except those listed in except.
    /// </summary>
    static void Unchanged<T>(T[] before, T[] after, params int[] except) =>
        Assert.All(Enumerable.Range(0, before.Length).Where(i => !except.Contains(i)), i => Assert.Equal(before[i], after[i]));

    // J31: saved terrain data round-trips unchanged; a cut or a path changes only its vertex; other shapes are refused.
    [Fact]
    public void SavedTerrainDataRoundTripsAndAnEditChangesOnlyItsVertex()
    {
        using var game = new TestGame();
        Vector3 at = TestGame.Player.transform.position + new Vector3(6f, 0f, 6f);
        EditTerrain(at);
        byte[] saved = TerrainCompilerAt(at).GetByteArray(ZDOVars.s_TCData);
        var terrain = RemoteTerrainData.Read(saved, 65);
        // Write must reproduce the saved bytes exactly, so Read loses nothing.
        Assert.Equal(saved, terrain.Write());
        // A vertex the edit levelled and paved, and one it left alone.
        int levelled = Enumerable.Range(0, terrain.Height.Length).First(i => terrain.Height[i] && terrain.Color[i * 4 + 2] == 1f);
        // IndexOf finds the first vertex with no height edit.
        int plain = Array.IndexOf(terrain.Height, false);

        var cut = RemoteTerrainData.Read(saved, 65);
        // With 5 and 4 the expected level is 4 - (5 - level - smooth) and smooth becomes 0. For
        // example, a level of 0.2 and smooth of 0.3 give 4 - 4.5 = -0.5.
        cut.Cut(levelled, terrain.Level[levelled], terrain.Smooth[levelled], 5f, 4f, at.x, at.z);
        // Reading back the written bytes checks that the cut survives a round trip.
        cut = RemoteTerrainData.Read(cut.Write(), 65);
        Assert.Equal(4f - (5f - terrain.Level[levelled] - terrain.Smooth[levelled]), cut.Level[levelled], 4);
        Assert.Equal(0f, cut.Smooth[levelled]);
        // The operation count rises by one, and nothing but this vertex's level and smooth
        // changes.
        Assert.Equal(terrain.Operations + 1, cut.Operations);
        Unchanged(terrain.Level, cut.Level, levelled);
        Unchanged(terrain.Smooth, cut.Smooth, levelled);
        Unchanged(terrain.Height, cut.Height);
        Unchanged(terrain.Color, cut.Color);

        var path = RemoteTerrainData.Read(saved, 65);
        // Path paints the plain vertex, so its four colour channels become 1, 0, 0, 1 and only
        // those four values change.
        path.Path(new AccessPaintRef { Index = plain }, at.x, at.y, at.z);
        path = RemoteTerrainData.Read(path.Write(), 65);
        Assert.Equal(new[] { 1f, 0f, 0f, 1f }, path.Color.Skip(plain * 4).Take(4));
        Assert.Equal(terrain.Operations + 1, path.Operations);
        Unchanged(terrain.Color, path.Color, Enumerable.Range(plain * 4, 4).ToArray());
        Unchanged(terrain.Height, path.Height);
        Unchanged(terrain.Level, path.Level);

        // Empty data reads as a grid with no height edits.
        Assert.DoesNotContain(true, RemoteTerrainData.Read(Array.Empty<byte>(), 65).Height);
        // A grid of 1 is refused outright, and 33 is refused because the data was written for 65.
        // Data three bytes short is truncated, and a first byte of 2 is an unknown version.
        Assert.Equal("Invalid terrain grid", Assert.Throws<InvalidOperationException>(() => RemoteTerrainData.Read(saved, 1)).Message);
        Assert.Equal("Terrain data does not match its grid", Assert.Throws<InvalidOperationException>(() => RemoteTerrainData.Read(saved, 33)).Message);
        Assert.Equal("Truncated terrain data", Assert.Throws<InvalidOperationException>(() => RemoteTerrainData.Read(saved[..^3], 65)).Message);
        byte[] future = (byte[])saved.Clone(); future[0] = 2;
        Assert.Equal("Unknown terrain data version", Assert.Throws<InvalidOperationException>(() => RemoteTerrainData.Read(future, 65)).Message);
    }

    // J36: a save claiming a transfer the journal never held pauses recovery and the village, with its first reason.
    [Fact]
    public void ASaveOutOfStepWithTheJournalPausesTheVillageWithItsReason()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        game.Run(1.5f);
        string receipt = "dynasties.board.receipt." + TestGame.Family.World;
        // A receipt of 5 claims transfers the empty journal never held.
        TestGame.Player.m_customData[receipt] = "5";
        double played = TestGame.Family.PlayedSeconds;
        // PlayedSeconds grew before the bad receipt but stays fixed over the next two seconds, so
        // the village is paused.
        Assert.True(played > 0);
        game.Run(2f);
        Assert.Equal(played, TestGame.Family.PlayedSeconds);
        string reason = Assert.Throws<InvalidOperationException>(() => BoardTransferRecovery.Recover()).Message;
        Assert.Equal("Board recovery paused: Wage receipt is outside its matching journal.", reason);
        // Setting the receipt back to 0 does not clear the pause, and the first reason keeps being
        // reported.
        TestGame.Player.m_customData[receipt] = "0";
        Assert.Equal(reason, Assert.Throws<InvalidOperationException>(() => BoardTransferRecovery.Recover()).Message);
    }

    // The built start (example/bin/<configuration>/<framework>) run as the game's process in its own folder.
    static (int Exit, string Output) Start(string folder, params string[] args)
    {
        // Walks four levels up from the test binaries folder, then reuses the test build's
        // configuration and framework folder names to find Example.dll.
        var build = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string start = Path.Combine(build.Parent.Parent.Parent.Parent.FullName, "example", "bin", build.Parent.Name, build.Name, "Example.dll");
        Directory.CreateDirectory(folder);
        var info = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(start);
        // Each run gets its own game root inside the folder and a 120-second limit, placed before
        // the caller's arguments.
        foreach (string arg in new[] { "--root", Path.Combine(folder, "game"), "--seconds", "120" }.Concat(args)) info.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(info);
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe fills up and blocks the process. Exit is awaited for up to 180 seconds.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(180000), "The start did not quit.");
        return (process.ExitCode, output + error.Result);
    }

    // J38: -dynasties-smoke on an isolated save folder plays its scenario (a family, then the player's death and
    // the heir's succession) in its own world and reports it.
    [Fact]
    public void TheSmokeRunnerPlaysItsScenarioInAnIsolatedWorldAndReportsIt()
    {
        string folder = TemporaryFolder(), saves = Path.Combine(folder, "dynasties-test");
        // The save directory sits inside dynasties-test, which the smoke runner requires for
        // isolation.
        var (exit, output) = Start(folder, "-dynasties-smoke", "-dynasties-smoke-exit", "-dynasties-isolated", "-savedir", saves);
        _out.WriteLine(output);
        Assert.Equal(0, exit);
        Assert.Contains("DYNASTIES_SMOKE: loading isolated world, reload=False", output);
        // The isolated world and character files appear under the given save directory.
        Assert.True(File.Exists(Path.Combine(saves, "worlds_local", "DynastiesSmoke.fwl")));
        Assert.True(File.Exists(Path.Combine(saves, "characters_local", "DynastiesSmoke.fch")));
        string report = File.ReadAllText(Path.Combine(folder, "game", "dynasties-smoke.txt"));
        _out.WriteLine(report);
        Assert.StartsWith("Integration test started.", report);
        Assert.Contains("Family actors, courtship, birth, coming-of-age and serialization passed.", report);
        Assert.Contains("DYNASTIES_SMOKE_PASSED: actual death and succession", output);
        Directory.Delete(folder, true);
    }

    // J38: the smoke, wood-route and cleanup runners refuse to run outside their own test save folders.
    [Fact]
    public void TheInGameRunnersRefuseToRunOutsideTheirTestSaveFolders()
    {
        string folder = TemporaryFolder(), saves = Path.Combine(folder, "my-saves");
        // The save directory is named my-saves and lacks dynasties-test, so all three runners are
        // expected to refuse.
        var (exit, output) = Start(folder, "-dynasties-smoke", "-dynasties-smoke-exit", "-dynasties-wood-route", "-dynasties-cleanup-test",
            "-dynasties-isolated", "-savedir", saves);
        _out.WriteLine(output);
        Assert.Equal(0, exit);
        // The smoke and wood-route runners write their refusals into their reports. The cleanup
        // runner writes no report, and the save directory is never created.
        Assert.Contains("An isolated -savedir containing dynasties-test is required.", File.ReadAllText(Path.Combine(folder, "game", "dynasties-smoke.txt")));
        Assert.Contains("A separate dynasties-test-dagny copied-save directory is required.", File.ReadAllText(Path.Combine(folder, "game", "wood-route.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "game", "cleanup-validation.txt")));
        Assert.False(Directory.Exists(saves));
        Directory.Delete(folder, true);
    }
}

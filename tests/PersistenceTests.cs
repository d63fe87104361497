using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using ZalvaTor;

public class PersistenceTests
{
    readonly ITestOutputHelper _out;
    public PersistenceTests(ITestOutputHelper output) { _out = output; }

    // A founded dynasty with one settler who lives far from the player, so no body is loaded for them.
    static Person DistantSettler()
    {
        TestGame.Plugin.StartFamily();
        Person settler = TestGame.Family.WelcomeSettler(FamilyNames.Male);
        Vector3 far = TestGame.Player.transform.position + new Vector3(400f, 0f, 0f);
        settler.X = far.x; settler.Y = far.y; settler.Z = far.z;
        TestGame.Plugin.RefreshActors();
        return settler;
    }

    // J31: a settler away from the player who is owed a wage collects it from the contract's escrow on
    // their own as time passes.
    [Fact]
    public void AnUnloadedWorkerCollectsAWageOwedToThemAsTimePasses()
    {
        using var game = new TestGame();
        Person worker = DistantSettler();
        Assert.False(TestGame.Plugin.Actors.ContainsKey(worker.Id));
        var request = new VillageRequest { Board = new HomeFixture { Key = Guid.NewGuid().ToString("N") }, Chest = new HomeFixture { Key = Guid.NewGuid().ToString("N") },
            Item = "Stone", Quantity = 2, Reward = "Coins", RewardQuantity = 2, Escrow = { new PackItem { Prefab = "Coins", Stack = 2 } } };
        request.Accept(worker.Id, 0);
        request.RecordDelivery(worker.Id, 1);
        request.Cancel();
        TestGame.Family.Requests.Add(request);
        game.Run(3f);
        _out.WriteLine(TestGame.Plugin.LoadError);
        Assert.Equal(1, request.Paid);
        Assert.Equal(1, worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack));
    }

    // The game's own terrain edit (a levelling and painting TerrainOp) at a point; its zone's compiler keeps
    // the edit in its saved data.
    static void EditTerrain(Vector3 at)
    {
        var edit = new GameObject("terrain edit");
        edit.SetActive(false);
        edit.transform.position = at;
        var op = edit.AddComponent<TerrainOp>();
        op.m_settings.m_level = true; op.m_settings.m_levelOffset = -0.5f; op.m_settings.m_levelRadius = 1.5f;
        op.m_settings.m_paintType = TerrainModifier.PaintType.Paved; op.m_settings.m_paintRadius = 1f;
        edit.SetActive(true);
    }

    static ZDO TerrainCompilerAt(Vector3 at)
    {
        var zdos = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(0, 0, false), zdos);
        return zdos.Single(z => z.GetPrefab() == "_TerrainCompiler".GetStableHashCode());
    }

    // The game dies without saving, then starts again on the same folder.
    static void CrashAndStartAgain(TestGame game)
    {
        FrameDriver.Reset();
        Host.Start(game.Root);
        Host.Run(1f);
        Host.EnterWorld("Founder", "Meadows");
        Host.Run(2f);
    }

    // J31: an unloaded worker's levelling of distant ground is committed with their wages as one journalled
    // transaction; the game saved only one side before it died, and the next session completes the other.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnUnloadedWorkersJournalledJobIsCompletedAfterACrashBetweenTheSaves(bool characterSaved)
    {
        using var game = new TestGame();
        Person worker = DistantSettler();
        Vector3 site = new Vector3(worker.X, worker.Y, worker.Z);
        EditTerrain(site);
        game.Run(1f);
        ZDO compiler = TerrainCompilerAt(site);
        Assert.Null(ZNetScene.instance.FindInstance(compiler));
        byte[] saved = compiler.GetByteArray(ZDOVars.s_TCData);
        var terrain = RemoteTerrainData.Read(saved, 65);
        Assert.Equal(saved, terrain.Write());
        int vertex = 32 * 65 + 40;
        terrain.Cut(vertex, terrain.Level[vertex], terrain.Smooth[vertex], 3f, 2f, site.x, site.z);
        var patch = new RemotePatch { Key = BackgroundTimber.Identify(compiler), Field = "terrain", After = Convert.ToBase64String(terrain.Write()) };
        patch.Before = RemoteTransactions.Read(patch);
        RemoteWallet after = RemoteTransactions.Capture(worker);
        after.Personal = RemoteTransactions.Json(new List<PackItem> { new PackItem { Prefab = "Coins", Stack = 3 } });
        RemoteTransactions.Execute(worker, new List<RemotePatch> { patch }, after);
        if (characterSaved) Game.instance.SavePlayerProfile(true); else ZNet.instance.Save(true, false, false);

        CrashAndStartAgain(game);
        _out.WriteLine(TestGame.Plugin.LoadError);
        Assert.True(BoardTransferRecovery.Recover());
        Person recovered = TestGame.Family.People.Single(p => p.Id == worker.Id);
        Assert.Equal(3, recovered.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack));
        Assert.Equal(patch.After, Convert.ToBase64String(TerrainCompilerAt(site).GetByteArray(ZDOVars.s_TCData)));
    }

    static string TemporaryFolder() => Path.Combine(Path.GetTempPath(), "zalvator-tests", Guid.NewGuid().ToString("N"));

    static WageEntry Wage(string person = "worker") =>
        new WageEntry { Sequence = 99, Treasury = "chest", Person = person, SourceBefore = "10", SourceAfter = "7", WalletBefore = "0", WalletAfter = "3", UntilBefore = 1, UntilAfter = 2 };

    // J36: the transaction journal numbers each entry after the last one, writes it before the ledger in
    // memory changes, and compaction drops only what both native saves hold, numbering on from there.
    [Fact]
    public void TheJournalNumbersItsEntriesAndCompactsOnlyWhatBothSavesHold()
    {
        string folder = TemporaryFolder();
        var journal = new WageJournal(folder, 7, 9, "board");
        WageLedger ledger = journal.Load();
        Assert.Empty(ledger.Entries);
        for (int i = 0; i < 3; i++) journal.Append(ledger, Wage());
        Assert.Equal(new long[] { 1, 2, 3 }, ledger.Entries.Select(e => e.Sequence));
        Assert.Equal(3, new WageJournal(folder, 7, 9, "board").Load().Last);

        journal.Compact(ledger, 3, 2);
        WageLedger reloaded = new WageJournal(folder, 7, 9, "board").Load();
        Assert.Equal(2, reloaded.Floor);
        Assert.Equal(new long[] { 3 }, reloaded.Entries.Select(e => e.Sequence));
        journal.Compact(ledger, 3, 3);
        Assert.Empty(ledger.Entries);
        journal.Append(ledger, Wage());
        Assert.Equal(4, new WageJournal(folder, 7, 9, "board").Load().Last);

        Assert.Throws<InvalidOperationException>(() => journal.Compact(ledger, 5, 4));
        Assert.Throws<InvalidOperationException>(() => journal.Append(ledger, Wage(person: " ")));
        var unchanged = Wage(); unchanged.WalletAfter = unchanged.WalletBefore;
        Assert.Throws<InvalidOperationException>(() => journal.Append(ledger, unchanged));
        Assert.Equal(4, new WageJournal(folder, 7, 9, "board").Load().Last);
        Directory.Delete(folder, true);
    }

    // J36: a journal that is damaged, half replaced or out of step with a save is refused rather than
    // started afresh, and a recovered side is applied only when it still holds its "before".
    [Fact]
    public void ADamagedOrMismatchedJournalIsRefusedAndRecoveryNeverOverwritesNewerProperty()
    {
        string folder = TemporaryFolder();
        var journal = new WageJournal(folder, 7, 9);
        journal.Append(journal.Load(), Wage());
        string file = Directory.GetFiles(folder).Single();
        File.Move(file, file + ".previous");
        Assert.Contains("missing", Assert.Throws<InvalidOperationException>(() => journal.Load()).Message);
        File.WriteAllText(file, "{\"Version\":1,\"World\":7,");
        Assert.Contains("Damaged", Assert.Throws<InvalidOperationException>(() => journal.Load()).Message);
        File.WriteAllText(file, "{\"Version\":1,\"World\":7,\"Character\":9,\"Floor\":3,\"Entries\":[]}");
        Assert.Throws<InvalidOperationException>(() => journal.Load());
        Assert.Throws<ArgumentException>(() => new WageJournal(folder, 7, 9, "other"));

        WageLedger.ValidateReceipt(3, 5, 2);
        Assert.Throws<InvalidOperationException>(() => WageLedger.ValidateReceipt(6, 5, 2));
        Assert.Throws<InvalidOperationException>(() => WageLedger.ValidateReceipt(1, 5, 2));
        WageEntry entry = Wage(); entry.Sequence = 4;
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
        void Run(string failAt) => SoulTransferTransaction.Run(
            () => { steps.Add("apply"); if (failAt == "apply") throw new InvalidOperationException(failAt); },
            () => steps.Add("rollback"),
            () => { steps.Add("save"); if (failAt == "save") throw new InvalidOperationException(failAt); },
            () => { steps.Add("finish"); if (failAt == "finish") throw new InvalidOperationException(failAt); },
            c => steps.Add(c));
        Run("");
        Assert.Equal(new[] { "prepared", "apply", "applied", "save", "saved", "finish" }, steps);
        steps.Clear(); Assert.Throws<InvalidOperationException>(() => Run("apply"));
        Assert.Equal(new[] { "prepared", "apply", "rollback" }, steps);
        steps.Clear(); Assert.Throws<InvalidOperationException>(() => Run("save"));
        Assert.Equal("rollback", steps.Last());
        steps.Clear(); Assert.Throws<InvalidOperationException>(() => Run("finish"));
        Assert.DoesNotContain("rollback", steps);
    }

    // J36: housing recovery treats a home link that only the world save introduced as the state before it,
    // and anything else as it is.
    [Fact]
    public void HousingRecoveryUndoesOnlyAHomeLinkThatTheWorldSaveIntroduced()
    {
        const string before = "{\"HomeProject\":\"\",\"Pack\":\"a\"}", after = "{\"HomeProject\":\"site\",\"Pack\":\"b\"}";
        const string linked = "{\"HomeProject\":\"site\",\"Pack\":\"a\"}";
        Assert.Equal(before, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "site", true));
        Assert.Equal(linked, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "site", false));
        Assert.Equal(linked, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "", true));
        Assert.Equal(linked, HousingRecoveryState.NormalizeDerivedLink(linked, before, after, "other", true));
        const string moved = "{\"HomeProject\":\"site\",\"Pack\":\"c\"}";
        Assert.Equal(moved, HousingRecoveryState.NormalizeDerivedLink(moved, before, after, "site", true));
    }

    // J32: a resident's network message is taken only from the connection it claims, and inventory requests
    // only from the peer that simulates the resident.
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
        Assert.Equal((0f, 10f, 1), RemoteOvenRules.Advance(2f, 0f, 0, 10f, 5f, 8f, true));
        Assert.Equal((0f, 0f, 0), RemoteOvenRules.Advance(0f, 0f, 0, 10f, 5f, 8f, true));
        Assert.Equal(2, RemoteOvenRules.Advance(5f, 10f, 1, 7f, 5f, 8f, true).Status);
        Assert.Equal(1, RemoteOvenRules.Advance(5f, 10f, 1, 7f, 5f, 8f, false).Status);
        Assert.Equal(17f, RemoteOvenRules.Advance(5f, 17f, 2, 7f, 5f, 8f, true).Cooked);
        Assert.Throws<InvalidOperationException>(() => RemoteOvenRules.Advance(float.NaN, 0f, 0, 1f, 5f, 8f, true));
        Assert.Throws<InvalidOperationException>(() => RemoteOvenRules.Advance(1f, 0f, 3, 1f, 5f, 8f, true));

        Assert.Equal(0.0, RemoteLaborRules.Normalize(-1e-7));
        Assert.Throws<InvalidOperationException>(() => RemoteLaborRules.Normalize(-1e-3));
        Assert.Equal(2.5, RemoteLaborRules.Spend(4, 1.5));
        Assert.Throws<InvalidOperationException>(() => RemoteLaborRules.Spend(1, 1.5));
        Assert.True(RemoteLaborRules.NativeSeconds(0.1, 10) <= 0.1);
        Assert.Equal(3f, RemoteLaborRules.NativeSeconds(5, 3));

        Assert.Equal(4f, RemoteMiningRules.Hit(10f, 6f, 1));
        Assert.Throws<InvalidOperationException>(() => RemoteMiningRules.Hit(10f, 10f, 1));
        Assert.Equal(0f, RemoteMiningRules.Hit(10f, 10f, 2));
        Assert.Equal(0f, RemoteMiningRules.Hit(10f, 10f, 1, true));
        Assert.Equal(256, RemoteMiningRules.LootBound(4, 16, 2f));
        Assert.Equal(16, RemoteMiningRules.LootBound(4, 0, 1.5f));
        Assert.Throws<InvalidOperationException>(() => RemoteMiningRules.LootBound(5, 16, 2f));

        Assert.Equal(1, RemoteHouseholdRules.Quantity(1, 9, 5, 1));
        Assert.Equal(0, RemoteHouseholdRules.Quantity(1, 8, 5, 1));
        Assert.Equal(0, RemoteHouseholdRules.Quantity(1, 9, 5, 0));
    }

    // J36: a saved dynasty that breaks the family's own rules is refused as a whole, with the reason.
    [Fact]
    public void AFamilySaveThatBreaksItsRulesIsRefusedWithItsReason()
    {
        static FamilyState Family()
        {
            FamilyState family = FamilyState.Create(7, "Founder", FamilyNames.Male);
            family.People.Add(new Person { Name = "Astrid", Model = FamilyNames.Female });
            return family;
        }
        Family().Validate();
        void Refused(Action<FamilyState> damage, string reason)
        {
            FamilyState family = Family();
            damage(family);
            Assert.Contains(reason, Assert.Throws<InvalidOperationException>(family.Validate).Message);
        }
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

    // J36: a dynasty saved by an older version (schema 1, a pregnancy without a due date, residents without a
    // temperament) is validated and migrated when the character next spawns, and written back at once.
    [Fact]
    public void AnOlderDynastySaveIsMigratedWhenTheCharacterSpawnsAndWrittenBack()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        FamilyState old = TestGame.Family;
        Person mother = old.WelcomeSettler(FamilyNames.Female);
        old.Version = 1; mother.Temperament = "";
        old.PregnancyMother = mother.Id; old.PregnancyFather = old.ActiveId; old.BirthDay = -1;

        game.Restart();
        FamilyState loaded = TestGame.Family;
        Assert.NotNull(loaded);
        Assert.Equal(1, loaded.Version);
        Assert.True(loaded.BirthDay >= 1);
        Assert.Contains("The expected child is now due within a day.", loaded.History);
        Assert.NotEqual("", loaded.People.Single(p => p.Id == mother.Id).Temperament);
        FamilyState written = FamilyJson.Read(TestGame.Player.m_customData[DynastyPlugin.SaveKey]);
        Assert.Equal(loaded.BirthDay, written.BirthDay);
    }

    // J36: a dynasty save that fails its checks is left exactly as it was through later saves, and founding
    // a new dynasty over it is refused.
    [Fact]
    public void ADynastySaveThatCannotBeReadIsPreservedAndNotFoundedOver()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        TestGame.Family.Version = 9;
        game.Restart();
        string kept = TestGame.Player.m_customData[DynastyPlugin.SaveKey];
        Assert.Contains("\"Version\":9", kept);
        Assert.Null(TestGame.Family);
        Assert.Contains("Unsupported family save version", TestGame.Plugin.LoadError);
        TestGame.Plugin.StartFamily();
        Assert.Null(TestGame.Family);

        game.Restart();
        Assert.Equal(kept, TestGame.Player.m_customData[DynastyPlugin.SaveKey]);
        Assert.Null(TestGame.Family);
    }

    // The game saves on logout, then the character enters another world (created if new).
    static void TravelTo(TestGame game, string world)
    {
        Host.Save();
        Host.Quit();
        FrameDriver.Reset();
        Host.Start(game.Root);
        Host.Run(1f);
        Host.EnterWorld("Founder", world);
        Host.Run(2f);
    }

    // J36: a character keeps a separate dynasty in each world: visiting another world starts without one,
    // and returning brings the first one back.
    [Fact]
    public void EachWorldKeepsItsOwnDynastyForTheSameCharacter()
    {
        using var game = new TestGame();
        TestGame.Plugin.StartFamily();
        string first = TestGame.Family.Active.Id;
        long home = TestGame.Family.World;

        TravelTo(game, "Blackwoods");
        Assert.Null(TestGame.Family);
        Assert.Equal("", TestGame.Plugin.LoadError);
        TestGame.Plugin.StartFamily();
        Assert.NotEqual(home, TestGame.Family.World);

        TravelTo(game, "Meadows");
        Assert.Equal(home, TestGame.Family.World);
        Assert.Equal(first, TestGame.Family.Active.Id);

        var data = new Dictionary<string, string>(TestGame.Player.m_customData);
        data[SoloWorldFamilies.Key(DynastyPlugin.SaveKey, 5)] = data[DynastyPlugin.SaveKey];
        data.Remove(DynastyPlugin.SaveKey);
        Assert.Throws<InvalidOperationException>(() => SoloWorldFamilies.Select(data, DynastyPlugin.SaveKey, 5));
    }
}

/*
 * Keeps one world's village registry as JSON beside a ".previous" backup and hands it to callers
 * through Load and Save. It also holds a crash test for wage payments that runs across two
 * separate game processes. Saves write a temporary file and swap it into place. A load that falls
 * back to the backup sets a flag so that the next save keeps the bad primary under its own name.
 * The test's first run builds a frozen worker and a Coin treasury, records a scenario file and
 * pays one wage. It then saves only one side and idles until the process is killed. The second run
 * reads the scenario and checks that recovery settles the payment exactly once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal sealed class VillageStore
{
    /// <summary>
    /// The 16 MiB limit (16,777,216 bytes) is checked three times: against the encoded text in
    /// Decode, against the file length before reading, and against the serialized output before
    /// writing.
    /// </summary>
    internal const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// TypeNameHandling.None stops the JSON from choosing .NET types, and MaxDepth 48 caps nesting.
    /// The contract resolver is shared with FamilyJson.
    /// </summary>
    static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.None, MaxDepth = 48, ContractResolver = FamilyJson.Resolver };
    private readonly string _path;
    private readonly long _world;
    /// <summary>
    /// Set when Load had to fall back to ".previous". The next Save then moves the damaged primary
    /// aside instead of overwriting the backup that was just loaded, and clears the flag.
    /// </summary>
    private bool _recovered;

    internal VillageStore(string directory, long world)
    {
        _world = world;
        // For world 42 the path is "<directory>/42.villages.json". Invariant culture keeps the
        // digits and any minus sign the same on every locale.
        _path = Path.Combine(directory, world.ToString(CultureInfo.InvariantCulture) + ".villages.json");
    }

    internal static string Encode(VillageRegistry registry) => JsonConvert.SerializeObject(registry, Settings);

    internal static VillageRegistry Decode(string json, long world)
    {
        // The limit counts encoded UTF-8 bytes rather than characters, so multi-byte text is
        // measured by its saved size.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidOperationException("Village registry exceeds its save limit.");
        VillageRegistry registry = JsonConvert.DeserializeObject<VillageRegistry>(json, Settings) ?? throw new InvalidOperationException("Village registry is empty.");
        // Validate can hit null members left by missing JSON fields. Converting that into
        // InvalidOperationException lets Load's exception filter catch it and try the backup.
        try { registry.Validate(world); }
        catch (NullReferenceException exception) { throw new InvalidOperationException("Invalid village registry structure.", exception); }
        return registry;
    }

    internal VillageRegistry Load(Action<string> recovery = null)
    {
        // A fresh registry is created only when neither file exists. If just ".previous" exists,
        // reading the missing primary throws FileNotFoundException, which is an IOException, so
        // the backup is used.
        if (!File.Exists(_path) && !File.Exists(_path + ".previous")) return VillageRegistry.Create(_world);
        // Only I/O, JSON and InvalidOperationException failures lead to the backup; any other
        // exception propagates unchanged.
        try { return Read(_path); }
        catch (Exception exception) when (exception is IOException || exception is JsonException || exception is InvalidOperationException)
        {
            try
            {
                VillageRegistry backup = Read(_path + ".previous");
                _recovered = true;
                recovery?.Invoke("Recovered the previous village registry; the damaged file has been preserved.");
                return backup;
            }
            catch (Exception backup) when (backup is IOException || backup is JsonException || backup is InvalidOperationException)
            { throw new InvalidOperationException("Cannot load this world's village registry or backup. Original files have been preserved.", exception); }
        }
    }

    private VillageRegistry Read(string path)
    {
        // The length is checked before ReadAllText so an oversized file is never loaded into
        // memory.
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidOperationException("Village registry exceeds its save limit.");
        return Decode(File.ReadAllText(path, Encoding.UTF8), _world);
    }

    internal void Save(VillageRegistry registry)
    {
        // Validating first means an invalid registry never reaches disk and never displaces the
        // backup.
        registry.Validate(_world);
        string json = Encode(registry);
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidOperationException("Village registry exceeds its save limit.");
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        string temporary = _path + ".tmp";
        // FileMode.Create truncates any ".tmp" left behind by an interrupted save.
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes to disk before the swap, so the file that replaces the
            // primary is complete.
            stream.Flush(true);
        }
        // File.Replace moves the old primary to the backup name. After a recovery that name
        // becomes, for example, "42.villages.json.damaged.<ticks>", which leaves the loaded
        // ".previous" intact.
        if (File.Exists(_path)) File.Replace(temporary, _path, _recovered ? _path + ".damaged." + DateTime.UtcNow.Ticks : _path + ".previous");
        else File.Move(temporary, _path);
        _recovered = false;
    }
}

internal static class WageCrashValidation
{
    /// <summary>
    /// Scenario handed from the first run to the second. Wallet and Coins are the counts before the
    /// wage, Person and Mark both hold the fixture's id, Treasury is the chest's key, Side names
    /// the side that was saved, and Wood is the serialized Wood stack.
    /// </summary>
    private sealed class State { public int Wallet, Coins; public string Person = "", Treasury = "", Side = "", Mark = "", Wood = ""; }
    private static string Report => Path.Combine(Paths.GameRootPath, "wage-crash-validation.txt");
    private static string Scenario => Path.Combine(Paths.GameRootPath, "wage-crash-scenario.json");

    /// <summary>
    /// Each result is appended, so one report gathers both runs. A failure throws and ends the
    /// coroutine at that check.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
        if (!ok) throw new InvalidOperationException(message);
    }

    internal static System.Collections.IEnumerator Run()
    {
        if (!RemovedContentMigration.IsolatedTest) yield break;
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer;
        // Single throws unless exactly one person's Id matches the value stored in the player's
        // custom data.
        HouseholdSite site = family.HomeOf(family.People.Single(p => p.Id == player.m_customData["board.services.worker"]));
        Vector3 center = Settlement.Position(site);
        // An auto-pickup range of 0 keeps the player from collecting items during the test.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
        player.transform.position = center + Vector3.back * 6f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        plugin.RefreshActors();
        yield return new WaitForSeconds(3f);
        SceneIndex.Clear();
        // Every actor is frozen: sent Home, its components disabled and its rigidbody made
        // kinematic, so no actor moves or acts during the checks.
        foreach (FamilyActor fixtureActor in plugin.Actors.Values)
        {
            fixtureActor.Person.Order = "Home";
            fixtureActor.enabled = false;
            fixtureActor.Brain.enabled = fixtureActor.Body.enabled = false;
            fixtureActor.GetComponent<Rigidbody>().isKinematic = true;
        }
        // Second run: the scenario file already holds the values from before the crash.
        if (Environment.GetCommandLineArgs().Contains("-dynasties-wage-recover"))
        {
            State expected = JsonConvert.DeserializeObject<State>(File.ReadAllText(Scenario));
            Person original = family.People.Single(p => p.Id == expected.Person);
            plugin.RefreshActors();
            Check(plugin.Actors.TryGetValue(original.Id, out FamilyActor recovered), "Original wage resident loads from native character snapshot");
            Container chest2 = SceneIndex.Get<Container>().Single(c => c && Settlement.Key(c) == expected.Treasury);
            Check(WageRecovery.Recover(), "Durable journal reconciles " + expected.Side + " native crash ordering");
            // Whichever side was saved, recovery must leave the wallet one Daily higher and the
            // chest one Daily lower than the snapshot. With the fixture's 30 Coins, the chest must
            // hold 30 minus Daily.
            Check(recovered.PersonalCoins == expected.Wallet + WageTreasury.Daily
                && VillageRequestRuntime.Count(chest2.GetInventory(), "Coins") == expected.Coins - WageTreasury.Daily,
                "Split native snapshots recover exact debit and private credit");
            // A second Recover must still return true and leave both totals unchanged, proving the
            // payment is not applied twice.
            Check(WageRecovery.Recover()
                && recovered.PersonalCoins == expected.Wallet + WageTreasury.Daily
                && VillageRequestRuntime.Count(chest2.GetInventory(), "Coins") == expected.Coins - WageTreasury.Daily,
                "Repeated native crash recovery does not replay payment");
            // Every Coin stack on both sides must still carry the fixture mark, which equals the
            // person's id.
            Check(chest2.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins")
                .Concat(recovered.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins"))
                .All(i => i.m_customData.TryGetValue("dynasties.wage.fixture", out string mark) && mark == expected.Mark),
                "Split-save recovery preserves native Coin instance metadata on both sides");
            Check(FamilyGear.SaveItem(chest2.GetInventory().GetAllItems().Single(i => FamilyGear.PrefabName(i) == "Wood")) == expected.Wood,
                "Recovery preserves unrelated native container goods and metadata");
            // Everything is saved and the run waits 10 seconds before writing the recovered
            // marker.
            plugin.Persist(null);
            Game.instance.SavePlayerProfile(true);
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(10f);
            File.AppendAllText(Report, "WAGE_CRASH_RECOVERED " + expected.Side + "\n");
            yield break;
        }
        string side = Environment.GetCommandLineArgs().Contains("-dynasties-wage-world-only") ? "world-only" : "character-only";
        File.AppendAllText(Report, "PREPARING " + side + " with actual forced process termination, not graceful quit.\n");
        Person fixture = new()
        {
            Name = "Wage crash " + side, Age = 24f, Affection = 75, Works = false, Order = "Home",
            X = center.x - 2f, Y = center.y, Z = center.z - 6f, LastMealDay = plugin.WorldDays, HireUntil = -1D
        };
        // The new fixture is frozen in the same way as the existing actors.
        family.People.Add(fixture);
        plugin.RefreshActors();
        FamilyActor worker = plugin.Actors[fixture.Id];
        worker.enabled = false;
        worker.Brain.enabled = worker.Body.enabled = false;
        worker.GetComponent<Rigidbody>().isKinematic = true;
        Vector3 chestPosition = center + new Vector3(5f, 0f, -8f);
        CottagePlot.Ground(chestPosition, out float chestGround);
        // The chest sits 0.05 above the ground height found below its position.
        chestPosition.y = chestGround + .05f;
        GameObject chestObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), chestPosition, Quaternion.identity);
        Container chest = chestObject.GetComponent<Container>();
        chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
        player.transform.position = chestPosition + Vector3.back;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        WageTreasury.Designate(chest);
        Check((bool)chest, "Native designated treasury loads for crash fixture");
        ItemDrop.ItemData coins = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 30 });
        coins.m_customData["dynasties.wage.fixture"] = fixture.Id;
        Check(chest.GetInventory().AddItem(coins), "Crash fixture has actual native treasury Coins");
        ItemDrop.ItemData wood = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 5 });
        wood.m_customData["dynasties.wage.fixture"] = "untouched-wood";
        Check(chest.GetInventory().AddItem(wood), "Unrelated native goods share the treasury");
        // Both the character and the world are saved in full before the wage, giving a consistent
        // starting point.
        worker.SavePersonal();
        plugin.Persist(null);
        Game.instance.SavePlayerProfile(true);
        ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        // The snapshot is taken after that save and before the wage. It is written out before
        // EnsureHire so the second run knows the expected values.
        State state = new()
        {
            Person = fixture.Id, Treasury = Settlement.Key(chest), Side = side,
            Wallet = worker.PersonalCoins, Coins = VillageRequestRuntime.Count(chest.GetInventory(), "Coins"),
            Mark = fixture.Id, Wood = FamilyGear.SaveItem(wood)
        };
        File.WriteAllText(Scenario, JsonConvert.SerializeObject(state));
        WageTreasury.EnsureHire(fixture, null);
        // The live payment must move exactly one Daily from the chest to the wallet.
        Check(worker.PersonalCoins == state.Wallet + WageTreasury.Daily
            && VillageRequestRuntime.Count(chest.GetInventory(), "Coins") == state.Coins - WageTreasury.Daily,
            "Journal-backed live wage moves exact Coins before forced crash");
        // Only one side is saved after the payment, leaving the world and character saves in
        // disagreement for recovery to settle.
        if (side == "character-only") Game.instance.SavePlayerProfile(true);
        else ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        // The coroutine then loops forever, waiting for the process to be killed from outside.
        File.AppendAllText(Report, "WAGE_CRASH_READY " + side + "\n");
        while (true) yield return new WaitForSeconds(1f);
    }
}

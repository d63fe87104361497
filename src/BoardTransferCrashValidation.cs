/*
 * Drives a two-process crash test for village-board transfers, writing PASS/FAIL lines and
 * progress markers to a report file in the game root. Run first stages one scenario (a case chosen
 * from command-line flags), runs the real transfer, checks the result and saves only the character
 * or only the world side, then idles so the process can be killed. A second launch with the
 * recover flag reads the saved State from the scenario JSON, runs BoardTransferRecovery.Recover
 * twice and checks after each run that Verify's case-specific postconditions still hold. It then
 * saves both sides and expects the transaction journal to be fully compacted.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

internal static class BoardTransferCrashValidation
{
    /// <summary>
    /// Report and scenario files sit in the game root, so the preparing run and the later
    /// recovering run find the same paths.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath, "board-transfer-crash-validation.txt");
    private static string Scenario => Path.Combine(Paths.GameRootPath, "board-transfer-crash-scenario.json");
    /// <summary>
    /// Logs every assertion to the report and throws on failure, which ends the Run coroutine at
    /// the first failed check.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
        if (!ok) throw new InvalidOperationException(message);
    }

    private static bool Cooking(string kind) => kind is "CookInsert" or "CookCollect" or "CookDeliver";
    /// <summary>
    /// Sums stack sizes, not item count, of pack items whose custom-data tag holds this request's
    /// Id, so a stack of 2 tagged items counts as 2.
    /// </summary>
    private static int Tagged(FamilyActor actor, VillageRequest q, string tag) =>
        actor.Pack.GetInventory().GetAllItems().Where(i => i.m_customData.TryGetValue(tag, out var id) && id == q.Id).Sum(i => i.m_stack);

    /// <summary>
    /// Checks the post-transfer state for the case in s. The same checks run in the preparing
    /// process right after the transfer, and twice in the recovering process, so recovery must land
    /// on exactly the state the live transfer produced.
    /// </summary>
    private static void Verify(State s, FamilyActor actor, VillageRequest q, Container chest)
    {
        // Delivery posts 3 Wood for 2 Coins: all 3 must move from pack to chest, and the wallet
        // must rise by exactly the 2-Coin escrow.
        if (s.Case == "Delivery")
        {
            Check(q.State == "Completed" && q.Delivered == 3 && q.Paid == 2 && actor.PersonalCoins == s.Wallet + 2 &&
                VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood") == 0 &&
                VillageRequestRuntime.Count(chest.GetInventory(), "Wood") == 3,
                "Cargo debit, delivery, escrow and worker credit recover exactly once");
            // All() is vacuously true on an empty chest, but the Wood count of 3 checked just
            // above rules that out. The tag must equal s.Mark, the worker Id written into the
            // supply at staging.
            Check(chest.GetInventory().GetAllItems()
                .Where(i => FamilyGear.PrefabName(i) == "Wood")
                .All(i => i.m_customData.TryGetValue("dynasties.board.fixture", out var id) && id == s.Mark),
                "Delivered goods preserve native instance metadata");
        }
        else if (s.Case == "Property")
        {
            // Property moves 3 Wood out of the worker's personal inventory with no payment, so the
            // wallet stays at the captured value and Paid stays 0.
            Check(VillageRequestRuntime.Count(actor.PersonalInventory, "Wood") == 0 &&
                VillageRequestRuntime.Count(chest.GetInventory(), "Wood") == 3 &&
                actor.PersonalCoins == s.Wallet && q.Paid == 0,
                "Private material contribution debits its owner and credits the native container once");
            Check(actor.Person.Worn("Tool")?.Personal == true, "Transaction recovery preserves privately owned equipment ownership");
        }
        else if (s.Case == "Gold")
        {
            // Finds the rock again by settlement key, because the recovering process has new
            // object instances; Single throws unless exactly one live rock matches.
            var rock = SceneIndex.Get<GoldRock>().Single(r => r && Settlement.Key(r) == s.Target);
            // Staging set the rock's work to one second short of GoldRock.Seconds, so after one
            // hit the counter is expected below 1 with exactly one Coin in the pack. The
            // contract's Delivered and Paid must stay 0.
            Check(VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Coins") == 1 && actor.PersonalCoins == s.Wallet &&
                q.Delivered == 0 && q.Paid == 0 && rock.GetComponent<ZNetView>().GetZDO().GetFloat("gold.work", 0f) < 1f,
                "One minted Coin consumes its labor without claiming an undelivered contract reward");
        }
        else if (s.Case == "Fetch")
        {
            // Fetch withdraws a single Wood from the chest into the pack, tagged as this job's
            // input, with nothing delivered or paid yet.
            Check(Tagged(actor, q, "dynasties.board.input") == 1 && VillageRequestRuntime.Count(chest.GetInventory(), "Wood") == 0 &&
                q.Delivered == 0 && q.Paid == 0 && actor.PersonalCoins == s.Wallet,
                "Supply withdrawal reserves exactly one native input without paying early");
        }
        else if (s.Case == "CookInsert")
        {
            var station = (CookingStation)BoardJobs.Target(q);
            var data = station.GetComponent<ZNetView>().GetZDO();
            // Counts station slots that both carry this job's reservation key and hold an item;
            // exactly one must match, and the pack must hold no tagged input.
            Check(Tagged(actor, q, "dynasties.board.input") == 0 &&
                Enumerable.Range(0, station.m_slots.Length).Count(i => data.GetString($"board.cook.{i}", "") == q.Id && data.GetString($"slot{i}", "") != "") == 1 &&
                q.Paid == 0 && actor.PersonalCoins == s.Wallet,
                "Native cooking input exists in one reserved slot and is not also in the worker pack");
        }
        else if (s.Case == "CookCollect")
        {
            // Only slot 0 was seeded for CookCollect, so only its reservation key is checked for
            // being cleared once the output is in the pack.
            Check(Tagged(actor, q, "dynasties.board.output") == 1 && q.Delivered == 0 && q.Paid == 0 && actor.PersonalCoins == s.Wallet &&
                ((CookingStation)BoardJobs.Target(q)).GetComponent<ZNetView>().GetZDO().GetString("board.cook.0", "") == "",
                "Cooked output leaves its native slot exactly once without premature payment");
        }
        else
        {
            // Covers Refuel, Build and CookDeliver: one unit delivered, the 2-Coin reward paid
            // once, and no input or output tags left in the pack.
            Check(q.Delivered == 1 && q.Paid == 2 && actor.PersonalCoins == s.Wallet + 2 &&
                Tagged(actor, q, "dynasties.board.input") == 0 && Tagged(actor, q, "dynasties.board.output") == 0,
                "World effect, consumed inputs and escrow reward recover together");
            if (s.Case == "Refuel")
                Check(((Fireplace)BoardJobs.Target(q)).GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f,
                    "Native fireplace keeps recovered work fuel");
            if (s.Case == "Build")
                Check(SceneIndex.Get<Piece>().Count(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == q.Id) == 1,
                    "Construction recovery creates exactly one native piece");
            if (s.Case == "CookDeliver")
                Check(VillageRequestRuntime.Count(chest.GetInventory(), "CookedMeat") == 1, "Cooked output reaches the actual native destination chest");
        }
        // Runs for every case: the 5 Stone tagged "unrelated", inserted before the contract was
        // posted, must survive untouched.
        Check(VillageRequestRuntime.Count(chest.GetInventory(), "Stone") == 5 &&
            chest.GetInventory().GetAllItems().Single(i => FamilyGear.PrefabName(i) == "Stone").m_customData["dynasties.board.fixture"] == "unrelated",
            "Unrelated tagged container property survives recovery");
    }

    internal static IEnumerator Run()
    {
        // Does nothing outside the isolated test mode.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        var player = Player.m_localPlayer;

        // Places a prefab on the ground 0.05 above the sampled height and marks the local player
        // as its creator.
        GameObject Place(string prefab, Vector3 position)
        {
            CottagePlot.Ground(position, out var ground);
            position.y = ground + 0.05f;
            var placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            placed.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
            return placed;
        }

        // The test worker is the person whose Id is stored on the player; Single throws unless
        // exactly one person matches.
        var person = family.People.Single(p => p.Id == player.m_customData["board.services.worker"]);
        var source = family.HomeOf(person);
        var home = Settlement.Position(source);
        // God and ghost mode plus zero pickup range keep the player from being hurt and from
        // picking up scenario items.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0f;
        player.transform.position = home + Vector3.back * 6f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        plugin.RefreshActors();
        yield return new WaitForSeconds(3f);
        SceneIndex.Clear();
        // Freezes every loaded actor with AI, body, physics and colliders off, so no villager
        // moves or touches the staged objects during the test.
        foreach (var existing in plugin.Actors.Values)
        {
            existing.Person.Order = "Home";
            existing.enabled = false;
            existing.Brain.enabled = false;
            existing.Body.enabled = false;
            existing.GetComponent<Rigidbody>().isKinematic = true;
            foreach (var collider in existing.GetComponentsInChildren<Collider>()) collider.enabled = false;
        }
        // Recovery phase, run in the relaunched process after the forced termination.
        if (Environment.GetCommandLineArgs().Contains("-dynasties-board-transfer-recover"))
        {
            var state = JsonConvert.DeserializeObject<State>(File.ReadAllText(Scenario));
            var recovered = family.People.Single(p => p.Id == state.Person);
            plugin.RefreshActors();
            // The worker must come back from the saved character data; TryGetValue also provides
            // the actor instance handed to Verify.
            Check(plugin.Actors.TryGetValue(recovered.Id, out var restored), "Original worker loads from native character snapshot");
            var destination = SceneIndex.Get<Container>().Single(c => c && Settlement.Key(c) == state.Chest);
            var recoveredJob = family.Requests.Single(q => q.Id == state.Job);
            // Recovery runs twice with Verify after each run, so a second pass that re-applied a
            // debit, credit or payment would fail the same checks.
            Check(BoardTransferRecovery.Recover(), $"Durable journal reconciles {state.Case} {state.Side} forced native crash");
            Verify(state, restored, recoveredJob, destination);
            Check(BoardTransferRecovery.Recover(), "Repeated recovery succeeds");
            Verify(state, restored, recoveredJob, destination);
            // Saves both sides and waits 10 seconds, then runs Recover once more.
            plugin.Persist();
            Game.instance.SavePlayerProfile(true);
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(10f);
            Check(BoardTransferRecovery.Recover(), "Acknowledged native saves reconcile");
            var compacted = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), family.World, player.GetPlayerID(), "board").Load();
            // Floor equal to Last with no entries means every journaled transfer was settled and
            // dropped.
            Check(compacted.Floor == compacted.Last && compacted.Entries.Count == 0, "Journal compacts only after both native writers acknowledge saved receipts");
            File.AppendAllText(Report, $"CASE_PASSED {state.Case} {state.Side}\nBOARD_TRANSFER_CRASH_RECOVERED {state.Side}\n");
            yield break;
        }
        // Side defaults to character-only. Case is the first name in this array whose lowercase
        // flag is present, e.g. -dynasties-board-cookinsert picks CookInsert; with no such flag it
        // is Delivery.
        string selectedSide = Environment.GetCommandLineArgs().Contains("-dynasties-board-transfer-world-only") ? "world-only" : "character-only";
        string selectedCase = new[] { "Property", "Fetch", "Refuel", "Build", "Gold", "CookInsert", "CookCollect", "CookDeliver" }.FirstOrDefault(c => Environment.GetCommandLineArgs().Contains($"-dynasties-board-{c.ToLowerInvariant()}")) ?? "Delivery";
        File.AppendAllText(Report, $"PREPARING {selectedCase} {selectedSide} with actual forced process termination.\n");
        // The last Id in the player's "|"-separated job list supplies only the board the new
        // contract is posted on.
        var job = family.Requests.Single(q => q.Id == player.m_customData["autonomous.work.jobs"].Split('|').Last());
        var board = VillageRequestRuntime.Board(job.Board);
        var chest = Place("piece_chest_wood", home + new Vector3(7f, 0f, -8f)).GetComponent<Container>();
        SceneIndex.Clear();
        // A fresh worker is created for each scenario, so its Id in State and in the item tags is
        // unique to this run.
        var worker = new Person { Name = $"Crash {selectedCase} {selectedSide}", Age = 24, Affection = 75, Works = false, Order = "Home", X = chest.transform.position.x, Y = chest.transform.position.y, Z = chest.transform.position.z - 1f, LastMealDay = plugin.WorldDays };
        family.People.Add(worker);
        plugin.RefreshActors();
        var actor = plugin.Actors[worker.Id];
        actor.enabled = false;
        actor.Brain.enabled = false;
        actor.Body.enabled = false;
        actor.GetComponent<Rigidbody>().isKinematic = true;
        // The workplace defaults to the chest. Refuel and Fetch use an unfueled fire pit, cooking
        // cases a station over a pit fueled to 15, and Gold a placed gold rock.
        var workplace = (Component)chest;
        HomeFixture fixture = null;
        if (selectedCase is "Refuel" or "Fetch")
            workplace = Place("fire_pit", home + new Vector3(22f, 0f, -8f)).GetComponent<Fireplace>();
        if (workplace is Fireplace fire)
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
        if (Cooking(selectedCase))
        {
            var fed = Place("fire_pit", home + new Vector3(24f, 0f, -4f)).GetComponent<Fireplace>();
            fed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 15f);
            var cooking = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cookingstation"), fed.transform.position + Vector3.up * 0.05f, Quaternion.identity);
            cooking.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
            workplace = cooking.GetComponent<CookingStation>();
        }
        if (selectedCase == "Gold")
        {
            workplace = Place("Dynasties_GoldRock", home + new Vector3(26f, 0f, 6f)).GetComponent<GoldRock>();
            worker.WorkPriority = "GoldMiner";
            worker.Wear("Tool", "PickaxeAntler", 1);
            actor.ApplyGear();
            // One second short of GoldRock.Seconds, so a single pickaxe hit should finish one
            // Coin's worth of labor.
            workplace.GetComponent<ZNetView>().GetZDO().Set("gold.work", GoldRock.Seconds - 1f);
        }
        if (selectedCase == "Property")
        {
            // Keep the privately owned tool equipped so recovery also proves personal gear ownership survives resume.
            worker.Wear("Tool", "Hammer", 1);
            worker.Worn("Tool").Personal = true;
            actor.ApplyGear();
        }
        if (selectedCase == "Build")
        {
            worker.Wear("Tool", "Hammer", 1);
            actor.ApplyGear();
            // Scans a 20 by 20 grid, 3 units apart from -28 to 28 around home. It stops at the
            // first point with a wood_floor height, no SiteIssue and within 40 of the board.
            for (int x = -28; x <= 28 && fixture == null; x += 3)
                for (int z = -28; z <= 28 && fixture == null; z += 3)
                {
                    var point = home + new Vector3(x, 0f, z); if (!BoardJobs.FloorHeight(point, 0f, "wood_floor", out var y)) continue;
                    point.y = y; var candidate = new HomeFixture { Key = Settlement.Fixture(chest).Key, X = point.x, Y = point.y, Z = point.z };
                    if (BoardJobs.SiteIssue(new VillageRequest { Task = "Build", Item = "wood_floor", Quantity = 1, Board = Settlement.Fixture(board), Target = candidate }) == "" &&
                        Vector3.Distance(point, board.transform.position) <= 40f) fixture = candidate;
                }
            Check(fixture != null, "Naturally clear native construction site exists");
        }
        yield return new WaitForSeconds(3f);
        SceneIndex.Clear();
        // This Stone stack is the untouched bystander checked at the end of every Verify.
        var unrelated = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 5 });
        unrelated.m_customData["dynasties.board.fixture"] = "unrelated";
        Check(NativePropertyTransfer.Insert(chest.GetInventory(), unrelated) == 5, "Destination contains unrelated native Stone");
        player.transform.position = board.transform.position + Vector3.back;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // Gives the player the 2 Coins the contract offers as its reward.
        Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 2 })), "Player holds actual contract reward");
        // Maps the case to a task: cooking cases to Cook, Fetch to Refuel, and Gold, Delivery and
        // Property to Delivery. Refuel and Build keep their own names; only Delivery asks for
        // quantity 3.
        string task = Cooking(selectedCase) ? "Cook" : selectedCase == "Fetch" ? "Refuel" : selectedCase is "Gold" or "Delivery" or "Property" ? "Delivery" : selectedCase;
        string item = Cooking(selectedCase) ? "CookedMeat" : selectedCase == "Gold" ? "Coins" : selectedCase == "Build" ? "wood_floor" : "Wood";
        var contract = VillageRequestRuntime.Post(board, chest, item, selectedCase == "Delivery" ? 3 : 1, "Coins", 2, task, fixture ?? Settlement.Fixture(workplace), 0f, false, 1, "Meadows", false);
        contract.Accept(worker.Id, 0);
        // Gold mints its item and CookCollect takes it from the seeded slot, so neither gets a
        // supply stack.
        if (selectedCase != "Gold" && selectedCase != "CookCollect")
        {
            string prefab = selectedCase == "CookInsert" ? "RawMeat" : selectedCase == "CookDeliver" ? "CookedMeat" : "Wood";
            // Stack is 3 for Delivery and Property, 2 for Build and 1 otherwise. The fixture tag
            // equals the worker Id, which State also saves as Mark for the Delivery metadata
            // check.
            var supply = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = selectedCase is "Delivery" or "Property" ? 3 : selectedCase == "Build" ? 2 : 1 });
            supply.m_customData["dynasties.board.fixture"] = worker.Id;
            // Refuel, Build and CookInsert supplies are pre-reserved as job input and CookDeliver
            // as job output; Fetch's Wood sits untagged in the chest.
            if (selectedCase != "Delivery" && selectedCase != "Fetch" && selectedCase != "Property")
                supply.m_customData[selectedCase == "CookDeliver" ? "dynasties.board.output" : "dynasties.board.input"] = contract.Id;
            var into = selectedCase == "Property" ? actor.PersonalInventory : selectedCase == "Fetch" ? chest.GetInventory() : actor.Pack.GetInventory();
            int stack = supply.m_stack;
            Check(NativePropertyTransfer.Insert(into, supply) == stack, "Actual native scenario supplies and reservation metadata are inserted together");
        }
        if (selectedCase == "CookCollect")
        {
            // Seeds slot 0 with a cooked item reserved for this contract, so the collect step has
            // something to take without actually cooking.
            var slots = workplace.GetComponent<ZNetView>().GetZDO();
            slots.Set("slot0", "CookedMeat");
            slots.Set("slot0", 0f);
            slots.Set("slotstatus0", 1);
            slots.Set("board.cook.0", contract.Id);
        }
        // Gold works at the rock's own work point, Fetch, CookDeliver and Delivery one unit behind
        // the chest, and every other case at the contract's board work point.
        var spot = selectedCase == "Gold" ? ((GoldRock)workplace).WorkPoint(actor.transform.position)
            : selectedCase is "Fetch" or "CookDeliver" ? chest.transform.position + Vector3.back
            : selectedCase == "Delivery" ? chest.transform.position + Vector3.back
            : BoardJobs.WorkPoint(contract, null);
        actor.transform.position = spot;
        actor.GetComponent<Rigidbody>().position = spot;
        worker.X = spot.x;
        worker.Y = spot.y;
        worker.Z = spot.z;
        actor.Chore = selectedCase is "Fetch" or "CookDeliver" ? "BoardFetch" : "BoardWork";
        actor.ChorePoint = spot;
        // Everything staged so far is saved to both sides before the transfer, so only the
        // transfer itself can be half-saved.
        actor.SavePack();
        plugin.Persist();
        Game.instance.SavePlayerProfile(true);
        ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        // Wallet is read after the saves and before the transfer, giving Verify its baseline for
        // "+2" or "unchanged".
        var scenario = new State { Person = worker.Id, Chest = Settlement.Key(chest), Job = contract.Id, Side = selectedSide, Wallet = actor.PersonalCoins, Mark = worker.Id, Case = selectedCase, Target = Settlement.Key(workplace) };
        File.WriteAllText(Scenario, JsonConvert.SerializeObject(scenario));
        // Property first proves that Contribute refuses to run while either save path is disabled.
        if (selectedCase == "Property")
        {
            var flagsField = AccessTools.Field(typeof(SaveSystem), "s_sessionFlags");
            var flags = (SaveSystemSessionFlags)flagsField.GetValue(null);
            var journal = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), family.World, player.GetPlayerID(), "board");
            long last = journal.Load().Last;
            foreach (var disabled in new[] { SaveSystemSessionFlags.DisableCharacterSaving, SaveSystemSessionFlags.DisableWorldSave })
            {
                bool rejected = false;
                try
                {
                    SaveSystem.SetSessionFlags(disabled);
                    // Reflection wraps the expected InvalidOperationException in a
                    // TargetInvocationException; any other exception escapes the loop. The finally
                    // restores the original flags even when the call succeeds.
                    AccessTools.Method(typeof(CottageProcurement), "Contribute").Invoke(null, new object[] { actor, chest.GetInventory(), "Wood", 3 });
                }
                catch (TargetInvocationException error) when (error.InnerException is InvalidOperationException)
                {
                    rejected = true;
                }
                finally
                {
                    flagsField.SetValue(null, flags);
                }
                // A refusal must leave the journal's Last Id, both Wood counts and the tool's
                // private ownership all unchanged.
                Check(rejected && journal.Load().Last == last && VillageRequestRuntime.Count(actor.PersonalInventory, "Wood") == 3 &&
                    VillageRequestRuntime.Count(chest.GetInventory(), "Wood") == 0 && worker.Worn("Tool").Personal,
                    $"Disabled {disabled} rejects transfer before property or journal changes");
            }
        }
        if (selectedCase == "Delivery")
        {
            // Works is set only around the Deliver call, and Deliver must report all 3 units
            // moved.
            worker.Works = true;
            Check(VillageRequestRuntime.Deliver(actor, contract, chest) == 3, "Actual native delivery entry point executes");
            worker.Works = false;
        }
        else if (selectedCase == "Property")
        {
            Check((bool)AccessTools.Method(typeof(CottageProcurement), "Contribute").Invoke(null, new object[] { actor, chest.GetInventory(), "Wood", 3 }),
                "Actual private construction-material contribution entry point executes");
        }
        else if (selectedCase == "Gold")
        {
            // One pickaxe hit from the worker's body stands in for a swing.
            var hit = new HitData { m_point = spot, m_damage = new HitData.DamageTypes { m_pickaxe = 1f } };
            hit.SetAttacker(actor.Body);
            ((GoldRock)workplace).Damage(hit);
        }
        else
        {
            // Every other case advances the job by one BoardJobs step.
            BoardJobs.Step(actor, contract);
        }
        Verify(scenario, actor, contract, chest);
        plugin.Persist();
        // Only one side is saved after the transfer, so the character and world saves now disagree
        // and the recovering run must reconcile them.
        if (selectedSide == "character-only")
            Game.instance.SavePlayerProfile(true);
        else
            ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        // The READY marker is written after the 10-second wait; the endless loop then keeps the
        // process alive for the forced termination.
        File.AppendAllText(Report, $"BOARD_TRANSFER_CRASH_READY {selectedSide}\n");
        while (true) yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Serialized to the scenario JSON so the recovering process can find the worker, chest, job
    /// and workplace again by Id or settlement key.
    /// </summary>
    private sealed class State
    {
        public int Wallet;
        public string Person = "";
        public string Chest = "";
        public string Job = "";
        public string Side = "";
        public string Mark = "";
        public string Case = "Delivery";
        public string Target = "";
    }
}

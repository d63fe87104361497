/*
 * Runs a soul idol validation that spans several game restarts, using a stage string saved in the
 * local player's custom data to choose what each launch does. Run continues only in isolated test
 * mode and steps the Steps enumerator by hand, logging any exception as FAILED and quitting. Each
 * stage builds fixtures, binds or releases idols, writes PASS lines through Check, sets the next
 * stage, then saves and quits through SaveQuit so the next launch resumes there: new, storage,
 * outbound, return, complete. A separate path chosen by a command-line flag kills the process at
 * save checkpoints and checks recovery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ZalvaTor
{
    internal static class SoulIdolExtraValidation
    {
        /// <summary>
        /// Report file in the game root; every PASS, FAILED, DIAGNOSTIC and result line is appended
        /// here, and nothing is cleared between runs.
        /// </summary>
        private static string Report => Path.Combine(Paths.GameRootPath, "soul-extra-validation.txt");
        /// <summary>
        /// Throws on a false condition, so the message is written as PASS only after the condition
        /// holds; the exception reaches Run's catch and ends the run.
        /// </summary>
        private static void Check(bool value, string message)
        { if (!value) throw new InvalidOperationException(message); File.AppendAllText(Report, "PASS " + message + "\n"); }

        /// <summary>
        /// Wraps Steps so that any exception is logged and the game quits. C# does not allow yield
        /// return inside a try block that has a catch clause, so the enumerator is advanced
        /// manually here.
        /// </summary>
        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            IEnumerator steps = null;
            // Calling Steps only creates the enumerator; its body starts running at the first
            // MoveNext below.
            try { steps = Steps(); }
            catch (Exception e) { File.AppendAllText(Report, "FAILED " + e + "\n"); Application.Quit(); yield break; }
            while (true)
            {
                bool n; object c = null;
                // Only MoveNext and Current sit inside the try, so exceptions from the step code
                // are caught while the yield stays outside it.
                try { n = steps.MoveNext(); if (n) c = steps.Current; }
                catch (Exception e) { File.AppendAllText(Report, "FAILED " + e + "\n"); Application.Quit(); yield break; }
                if (!n) break;
                yield return c;
            }
        }

        /// <summary>
        /// Tries a 7 by 7 grid of offsets around the player, from -15 to 15 in steps of 5 on x and
        /// z, 49 candidates in all, and keeps the first spot that TryLanding accepts. Example:
        /// (-15, 0, -15) is tried first, then (-15, 0, -10). It then spawns the altar there, gives
        /// it the player as creator and ownership, and moves the player one unit to its side.
        /// </summary>
        private static SummonAltar Altar()
        {
            var player = Player.m_localPlayer; var home = player.transform.position; var spot = home; bool found = false;
            for (int x = -15; x <= 15 && !found; x += 5)
                for (int z = -15; z <= 15 && !found; z += 5)
                {
                    var test = home + new Vector3(x, 0, z);
                    if (SummonAltar.TryLanding(test, out _)) { spot = test; found = true; }
                }
            // If no candidate passes, spot is still the player's position, but Check throws before
            // the altar is placed.
            Check(found, "Native safe landing found.");
            var prefab = ZNetScene.instance.GetPrefab("Dynasties_SummonAltar");
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            go.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
            go.GetComponent<ZNetView>().ClaimOwnership();
            player.transform.position = spot + Vector3.right;
            // The rigidbody is moved as well as the transform, so physics does not pull the player
            // back to the old position.
            player.GetComponent<Rigidbody>().position = player.transform.position;
            return go.GetComponent<SummonAltar>();
        }

        /// <summary>
        /// Requests the plugin, profile and world saves, waits ten seconds before writing the
        /// result line, then quits. The next launch reads the stage value written to custom data
        /// before this call.
        /// </summary>
        private static IEnumerator SaveQuit(string result)
        {
            DynastyPlugin.Instance.Persist(null);
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(10f);
            File.AppendAllText(Report, result + "\n");
            Application.Quit();
        }

        private static IEnumerator Steps()
        {
                File.AppendAllText(Report, "START world " + ZNet.instance.GetWorldUID() + "\n");
                var plugin = DynastyPlugin.Instance; var player = Player.m_localPlayer; var inv = player.GetInventory();
                // Waits at most 120 unscaled seconds for the intro to end, then continues either
                // way; CanPlay is checked next.
                float until = Time.realtimeSinceStartup + 120f;
                while (player.InIntro() && Time.realtimeSinceStartup < until) yield return null;
                Check(plugin.CanPlay, "Copied character ready for idol operations.");
                if (plugin.Family == null) plugin.StartFamily();
                var family = plugin.Family!;
                bool isDestinationWorld = Environment.GetCommandLineArgs().Contains("-dynasties-soul-destination");
                // A missing stage key means a first run, so it defaults to "new".
                string stage = player.m_customData.TryGetValue("soul.extra.stage", out var saved) ? saved : "new";

                if (stage == "new")
                {
                    Check(!isDestinationWorld, "Storage scenario starts in source world.");
                    var person = new Person { Name = "Soul storage traveller", Age = 32f, X = player.transform.position.x + 2, Y = player.transform.position.y, Z = player.transform.position.z };
                    family.People.Add(person); plugin.RefreshActors();
                    // The actor and its brain are disabled so the NPC stays where it is placed for
                    // the binds below.
                    var actor = plugin.Actors[person.Id]; actor.enabled = false; actor.Brain.enabled = false;
                    actor.transform.position = player.transform.position + Vector3.right * 2f; actor.GetComponent<Rigidbody>().position = actor.transform.position;
                    NativeFixture.Require(actor.Pack, "soul traveller pack").GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 11 }));
                    // State is captured after both items are added; the outbound stage later
                    // expects 11 Wood in the pack and 4 Coins in the personal items.
                    actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 4 })); actor.CaptureState();
                    var idol = NativeFixture.Require(FamilyGear.Build(new PackItem { Prefab = "Dynasties_SoulIdol" }), "storage Soul Idol item");
                    Check(inv.AddItem(idol), "Storage idol added.");
                    // Snapshot of the family JSON taken before any bind; the interrupted second
                    // bind must leave the family equal to it.
                    var before = FamilyJson.Write(family, false);
                    // The checkpoint throws at "applied", so the second Bind below fails part way
                    // and must roll back.
                    SoulIdol.TestCheckpoint = point =>
                    { if (point == "applied") throw new InvalidOperationException("Injected binding interruption"); };
                    SoulIdol.Bind(idol, person);
                    bool rolled = false; try { SoulIdol.Bind(idol, person); }
                    catch (InvalidOperationException) { rolled = true; }
                    finally { SoulIdol.TestCheckpoint = null; }
                    // Needs all of these: the throw was seen, the person is still present, the
                    // family JSON is unchanged, and an idol with no soul payload is still in the
                    // inventory.
                    Check(rolled && person.Present && before == FamilyJson.Write(family, false) && inv.GetAllItems().Any(i => SoulIdol.IsIdol(i) && !i.m_customData.ContainsKey("dynasties.soul.v1")), "Interrupted binding restores NPC, family and empty native idol.");
                    // Looks the empty idol up again in the inventory so the two following binds
                    // act on the item the rollback left there.
                    idol = inv.GetAllItems().First(i => SoulIdol.IsIdol(i) && !i.m_customData.ContainsKey("dynasties.soul.v1"));
                    SoulIdol.Bind(idol, person); SoulIdol.Bind(idol, person);

                    var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                    var chest = UnityEngine.Object.Instantiate(prefab, player.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Container>();
                    chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                    // Marks the chest in its ZDO so the storage stage can find exactly this chest
                    // after the world reloads.
                    chest.GetComponent<ZNetView>().GetZDO().Set("soul.extra.chest", true);
                    Check(inv.RemoveItem(idol) && chest.GetInventory().AddItem(idol), "Occupied living idol moves into a native chest.");

                    var dead = new Person { Name = "Soul dropped elder", Age = 79f, X = player.transform.position.x, Y = player.transform.position.y, Z = player.transform.position.z };
                    // A second person is added and recorded as dead so the dropped idol carries a
                    // deceased payload.
                    family.People.Add(dead); family.RecordDeath(dead, true, true); dead.Remains = "Ashes";
                    var dropped = NativeFixture.Require(FamilyGear.Build(new PackItem { Prefab = "Dynasties_SoulIdol" }), "ground-drop memorial Soul Idol");
                    Check(inv.AddItem(dropped), "Ground-drop idol added.");
                    SoulIdol.Bind(dropped, dead); SoulIdol.Bind(dropped, dead);
                    Check(inv.RemoveItem(dropped), "Occupied deceased idol removed from player before native drop.");
                    // Drops the idol eight units in front of the player and one unit up.
                    var drop = ItemDrop.DropItem(dropped, 1, player.transform.position + Vector3.forward * 8f + Vector3.up, Quaternion.identity);
                    Check(drop && drop.m_itemData.m_customData.ContainsKey("dynasties.soul.v1"), "Native world drop retains deceased payload.");

                    // Person ids and the source world are kept on the character, because the
                    // family and actors are rebuilt on every launch.
                    player.m_customData["soul.extra.person"] = person.Id; player.m_customData["soul.extra.dead"] = dead.Id;
                    player.m_customData["soul.extra.source"] = family.World.ToString(); player.m_customData["soul.extra.stage"] = "storage";
                    yield return SaveQuit("SOUL_STORAGE_SAVED"); yield break;
                }
                if (stage == "storage")
                {
                    Check(!isDestinationWorld, "Reloading native source-world chest and drop.");
                    // Single throws unless exactly one loaded container carries the chest flag.
                    var chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().GetZDO()?.GetBool("soul.extra.chest") == true);
                    // Takes the idol from the chest, or, if the chest has none, the one
                    // living-soul idol already in the player's inventory.
                    var live = chest.GetInventory().GetAllItems().FirstOrDefault(SoulIdol.IsIdol) ?? inv.GetAllItems().Single(i => SoulIdol.IsIdol(i) && i.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && !SoulIdolRules.Decode(raw).Deceased);
                    var payload = SoulIdolRules.Decode(live.m_customData["dynasties.soul.v1"]);
                    Check(payload.Person.Id == player.m_customData["soul.extra.person"], "Occupied chest idol survives world restart with correct NPC identity.");
                    // Passes at once if the idol is already in the inventory; otherwise it must
                    // fit, leave the chest and be added.
                    Check(inv.GetAllItems().Contains(live) || ((inv.CanAddItem(live) && chest.GetInventory().RemoveItem(live) && inv.AddItem(live))), "Native chest retrieval preserves occupied idol.");
                    var drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(d => SoulIdol.IsIdol(d.m_itemData) && d.m_itemData.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && SoulIdolRules.Decode(raw).Person.Id == player.m_customData["soul.extra.dead"]);
                    // No ground drop with the deceased id was found; the idol is expected in the
                    // inventory instead, for example after being picked up automatically.
                    if (!drop)
                    {
                        var test = inv.GetAllItems().FirstOrDefault(i => { if (!SoulIdol.IsIdol(i) || !i.m_customData.TryGetValue("dynasties.soul.v1", out var raw)) return false; var p = SoulIdolRules.Decode(raw); return p.Person.Id == player.m_customData["soul.extra.dead"]; });
                        File.AppendAllText(Report, "DIAGNOSTIC world drops=" + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length + " inventory souls=" + string.Join(";", inv.GetAllItems().Where(SoulIdol.IsIdol).Select(SoulIdol.Label)) + "\n");
                        Check(test != null, "Auto-picked test soul remains recoverable.");
                        var drop2 = player.transform.position + Vector3.forward * 8f;
                        // Casts down from ten units above the target, up to 30 units, so surfaces
                        // from 10 above to 20 below are found; with no hit the point eight units
                        // ahead is used.
                        if (Physics.Raycast(drop2 + Vector3.up * 10f, Vector3.down, out var hit, 30f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid"))) drop2 = hit.point;
                        inv.RemoveItem(test); ItemDrop.DropItem(test, 1, drop2 + Vector3.up, Quaternion.identity);
                        // The stage is not changed, so the next launch repeats the storage stage
                        // with the re-dropped idol.
                        yield return SaveQuit("SOUL_GROUND_RETEST_SAVED"); yield break;
                    }
                    Check(inv.AddItem(drop.m_itemData.Clone()), "Dropped soul survives restart and returns to inventory.");
                    // The world object is destroyed after its item is cloned into the inventory,
                    // so only one copy of the soul remains.
                    FamilyCorpse.DestroyNetworked(drop.gameObject);
                    // Single requires exactly one deceased idol in the inventory.
                    var released = inv.GetAllItems().Single(i => SoulIdol.IsIdol(i) && i.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && SoulIdolRules.Decode(raw).Deceased);
                    Check(inv.AddItem(FamilyGear.Build(new PackItem { Prefab = "Resin", Stack = 10 })) && inv.AddItem(FamilyGear.Build(new PackItem { Prefab = "GreydwarfEye", Stack = 5 })), "Interruption test has resurrection offering.");
                    // Both the family JSON and the serialized inventory bytes are captured before
                    // the releases; the offering added above is part of the inventory snapshot.
                    var altar = Altar(); var beforeFamily = FamilyJson.Write(family, false); var inventoryBefore = new ZPackage(); inv.Save(inventoryBefore);
                    // The first Release runs normally; the checkpoint set after it makes the
                    // second one throw at "applied".
                    SoulIdol.Release(released, altar); SoulIdol.TestCheckpoint = point => { if (point == "applied") throw new InvalidOperationException("Injected resurrection interruption"); };
                    bool returned = false; try { SoulIdol.Release(released, altar); }
                    catch (InvalidOperationException) { returned = true; }
                    finally { SoulIdol.TestCheckpoint = null; }
                    var inventoryAfter = new ZPackage(); inv.Save(inventoryAfter);
                    // Comparing the Base64 strings of the two packages is the same as comparing
                    // the inventory bytes.
                    Check(returned && beforeFamily == FamilyJson.Write(family, false) && Convert.ToBase64String(inventoryBefore.GetArray()) == Convert.ToBase64String(inventoryAfter.GetArray()), "Interrupted resurrection restores soul, exact inventory and offering.");
                    player.m_customData["soul.extra.stage"] = "outbound"; yield return SaveQuit("SOUL_STORAGE_AND_INTERRUPTION_PASSED"); yield break;
                }
                if (stage == "outbound")
                {
                    // The destination world comes from the command-line flag, and the family's
                    // world must differ from the source world id saved earlier.
                    Check(isDestinationWorld && family.World.ToString() != player.m_customData["soul.extra.source"], "Same native character enters a distinct solo world.");
                    // The source family must still be stored on the character under the key built
                    // from the source world id.
                    Check(player.m_customData.ContainsKey(SoloWorldFamilies.Key("dimensional.valheim.dynasties.family.v1", long.Parse(player.m_customData["soul.extra.source"]))), "Source dynasty remains archived on character.");
                    // Binding an already bound entry returns that entry, so this turns on
                    // solo-world imports for this run.
                    plugin.Config.Bind("Soul Idols", "AllowSoloWorldImports", false, "").Value = true;
                    // Single requires exactly one living-soul idol in the inventory.
                    var source = inv.GetAllItems().Single(i => SoulIdol.IsIdol(i) && i.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && !SoulIdolRules.Decode(raw).Deceased);
                    // As with binding, release is called twice on the same idol and altar.
                    var destAltar = Altar(); SoulIdol.Release(source, destAltar); SoulIdol.Release(source, destAltar);
                    var imported = family.People.Single(p => p.Id == player.m_customData["soul.extra.person"]);
                    Check(imported.Present && imported.Pack.Any(i => i.Prefab == "Wood" && i.Stack == 11) && imported.Personal.Any(i => i.Prefab == "Coins" && i.Stack == 4), "Native destination import preserves person, cargo and private coins.");
                    // The imported actor is frozen next to the player before it is bound back into
                    // the idol, as in the new stage.
                    var actor = plugin.Actors[imported.Id]; actor.enabled = false; actor.Brain.enabled = false; actor.transform.position = player.transform.position + Vector3.right * 2f; actor.GetComponent<Rigidbody>().position = actor.transform.position;
                    SoulIdol.Bind(source, imported); SoulIdol.Bind(source, imported);
                    player.m_customData["soul.extra.stage"] = "return"; yield return SaveQuit("SOUL_DESTINATION_RETURN_SAVED"); yield break;
                }
                if (stage == "return")
                {
                    // Back in the source world, the family world must match the saved source id
                    // again.
                    Check(!isDestinationWorld && family.World.ToString() == player.m_customData["soul.extra.source"], "Returning restores original world's dynasty.");
                    plugin.Config.Bind("Soul Idols", "AllowSoloWorldImports", false, "").Value = true;
                    var source = inv.GetAllItems().Single(i => SoulIdol.IsIdol(i) && i.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && !SoulIdolRules.Decode(raw).Deceased);
                    var altar = Altar(); SoulIdol.Release(source, altar); SoulIdol.Release(source, altar);
                    var imported = family.People.Single(p => p.Id == player.m_customData["soul.extra.person"]);
                    // Count is 1 only if the return reused the existing person entry instead of
                    // adding a second one.
                    Check(imported.Present && family.People.Count(x => x.Id == imported.Id) == 1 && imported.Pack.Any(i => i.Prefab == "Wood" && i.Stack == 11), "Native return reuses source identity without duplicate or cargo loss.");
                    player.m_customData["soul.extra.stage"] = "complete"; yield return SaveQuit("SOUL_NATIVE_ROUND_TRIP_PASSED"); yield break;
                }

                // Reached only when the stage is none of the four named above, which after a full
                // round trip means "complete".
                if (Environment.GetCommandLineArgs().Contains("-dynasties-soul-crash"))
                {
                    var source = family.People.Single(p => p.Id == player.m_customData["soul.extra.person"]);
                    // The crash sub-stage is stored under its own key, separate from the main
                    // stage.
                    string crashStage = player.m_customData.TryGetValue("soul.extra.crash", out var stageValue) ? stageValue : "new";
                    if (crashStage == "new")
                    {
                        var destinationActor = plugin.Actors[source.Id]; destinationActor.transform.position = player.transform.position + Vector3.right * 2f; destinationActor.GetComponent<Rigidbody>().position = destinationActor.transform.position;
                        var sourceIdol = inv.GetAllItems().First(i => SoulIdol.IsIdol(i) && !i.m_customData.ContainsKey("dynasties.soul.v1"));
                        // The crash stage is set to "binding" before the binds, so the restart
                        // after the kill resumes there.
                        player.m_customData["soul.extra.crash"] = "binding"; SoulIdol.Bind(sourceIdol, source);
                        // Kills the process as soon as the bind reports "saved", with no orderly
                        // shutdown.
                        SoulIdol.TestCheckpoint = point => { if (point == "saved") { File.AppendAllText(Report, "HARD_EXIT_AFTER_BIND_SAVE\n"); System.Diagnostics.Process.GetCurrentProcess().Kill(); } };
                        SoulIdol.Bind(sourceIdol, source);
                        // Reached only if the kill did not happen; Run logs it as FAILED.
                        throw new InvalidOperationException("Expected isolated hard exit did not occur.");
                    }
                    if (crashStage == "binding")
                    {
                        // After the kill, the person must be alive but not present and have no
                        // actor, so it exists only in the idol.
                        Check(source.Alive && !source.Present && !plugin.Actors.ContainsKey(source.Id), "Hard exit after binding save leaves no active duplicate on restart.");
                        var released = inv.GetAllItems().Single(i => SoulIdol.IsIdol(i) && i.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && SoulIdolRules.Decode(raw).Person.Id == source.Id);
                        var altar = Altar(); SoulIdol.Release(released, altar);
                        // The payload token is saved so the next launch can check it was recorded
                        // as consumed.
                        player.m_customData["soul.extra.crash"] = "release"; player.m_customData["soul.extra.crash.token"] = SoulIdolRules.Decode(released.m_customData["dynasties.soul.v1"]).Token;
                        SoulIdol.TestCheckpoint = point => { if (point == "saved") { File.AppendAllText(Report, "HARD_EXIT_AFTER_RELEASE_SAVE\n"); System.Diagnostics.Process.GetCurrentProcess().Kill(); } };
                        SoulIdol.Release(released, altar);
                        throw new InvalidOperationException("Expected isolated hard exit did not occur.");
                    }
                    if (crashStage == "release")
                    {
                        // Exactly one entry with the id, the person present, and the token listed
                        // among consumed souls.
                        Check(source.Present && family.People.Count(x => x.Id == source.Id) == 1 && family.ConsumedSouls.Contains(player.m_customData["soul.extra.crash.token"]), "Hard exit after release save retains one resident and consumed receipt.");
                        Check(!inv.GetAllItems().Where(SoulIdol.IsIdol).Any(i => i.m_customData.TryGetValue("dynasties.soul.v1", out var raw) && SoulIdolRules.Decode(raw).Person.Id == source.Id), "Hard exit after release does not restore an occupied copy.");
                        // The crash sub-stage is set to "complete", and control then reaches the
                        // final check below.
                        player.m_customData["soul.extra.crash"] = "complete"; File.AppendAllText(Report, "SOUL_HARD_CRASH_RECOVERY_PASSED\n");
                    }
                }
                // Reached only when none of the stage blocks returned; the round-tripped person
                // must still be present.
                Check(stage == "complete" && family.People.Single(p => p.Id == player.m_customData["soul.extra.person"]).Present, "Round-trip result survives final restart.");
                File.AppendAllText(Report, "SOUL_EXTRA_FINAL_PASSED\n");
            // Further validations run in this order when their command-line flags are present, and
            // the game quits after them.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-economy-test"))
                yield return EconomyValidation.Run();
            if (Environment.GetCommandLineArgs().Contains("-dynasties-board-services"))
                yield return BoardServicesValidation.Run();
            if (Environment.GetCommandLineArgs().Contains("-dynasties-autonomous-work"))
                yield return AutonomousWorkValidation.Run();
            if (Environment.GetCommandLineArgs().Contains("-dynasties-extended-work"))
                yield return ExtendedWorkValidation.Run();
            Application.Quit();
        }
    }
}

/*
 * Runs in-game validation coroutines against the live world and records results in a text report.
 * Each Check appends a PASS or FAIL line and throws on failure, which ends the coroutine before
 * its final marker line. The treasury runs test wage payment when the designated chest streams
 * out, and when the treasury is replaced by a new chest. The UI run walks the F6 panel pages and
 * captures screenshots. The unloaded-life run follows a lone settler who forages while unloaded,
 * and a second launch checks what was saved. The runs share a pattern: freeze other actors,
 * teleport the player far away, poll with a real-time timeout until the zone unloads, then clear
 * SceneIndex before reading the world again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    internal static class TreasuryStreamingValidation
    {
        /// <summary>
        /// The path is worked out again on every use, so while the replacement flag is present,
        /// both Run and Replacement write to the replacement report file.
        /// </summary>
        static string Report => Path.Combine(BepInEx.Paths.GameRootPath, Environment.GetCommandLineArgs().Contains("-dynasties-treasury-replacement") ? "treasury-replacement-validation.txt" : "treasury-streaming-validation.txt");
        static void Check(bool ok, string message)
        {
            // The line is appended before the throw, so a failing report still ends with the FAIL
            // message that stopped the run.
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new InvalidOperationException(message);
        }
        internal static IEnumerator Run()
        {
            // Both treasury variants do nothing unless the isolated test mode is on.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            // The replacement scenario runs as a nested coroutine, and the method then stops so
            // the streaming scenario does not also run in the same session.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-treasury-replacement")) { yield return Replacement(); yield break; }
            // WriteAllText truncates any report left by an earlier run; every later line is
            // appended.
            File.WriteAllText(Report, "Real native zone unload/reload. Wage expiry is injected after unload to isolate the renewal boundary.\n");
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            var player = Player.m_localPlayer;
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
            var person = family.People.Single(p => p.Name == "Autonomous wage fixture");
            var center = Settlement.Position(family.HomeOf(person));
            player.transform.position = center + Vector3.back * 6f; player.GetComponent<Rigidbody>().position = player.transform.position;
            plugin.RefreshActors(); yield return new WaitForSeconds(3f);
            SceneIndex.Clear();
            // Every other actor is sent Home, and its component, Brain and Body are disabled with
            // a kinematic rigidbody, so only the fixture can move coins between the chest and a
            // wallet.
            foreach (var other in plugin.Actors.Values.Where(a => a.Person.Id != person.Id))
            {
                other.Person.Order = "Home"; other.enabled = false; other.Brain.enabled = false; other.Body.enabled = false; other.GetComponent<Rigidbody>().isKinematic = true;
            }
            var actor = plugin.Actors[person.Id]; actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true; actor.GetComponent<Rigidbody>().isKinematic = false; person.Order = "Home"; person.LastMealDay = plugin.WorldDays;
            // Works is switched off for the test and restored just before the final save.
            var originalWorks = person.Works; person.Works = false;
            var chest = WageTreasury.Chest; Check(chest, "Designated native treasury is initially loaded");
            // Baselines are taken here: chest coins, the fixture's wallet, and the chest's ZDO.
            // The ZDO handle still lets later steps check whether the chest is instanced after the
            // Container object is gone.
            var source = VillageRequestRuntime.Count(chest.GetInventory(), "Coins");
            var wallet = actor.PersonalCoins;
            var data = chest.GetComponent<ZNetView>().GetZDO();
            player.transform.position = actor.transform.position + Vector3.back; player.GetComponent<Rigidbody>().position = player.transform.position;
            plugin.Select(person);
            Check(plugin.SetOrder("Follow", null), "Nearby unrelated settler accepts a real paid follow request");
            // The hire must move exactly one daily wage. For example, with 100 Coins in the chest
            // and a wallet of 0, it expects the wallet to hold Daily and the chest to hold 100
            // minus Daily.
            Check(actor.PersonalCoins == wallet + WageTreasury.Daily && VillageRequestRuntime.Count(chest.GetInventory(), "Coins") == source - WageTreasury.Daily, "Initial hire moves exact native Coins");
            // 1500 units sideways and 100 up, far enough for the test to expect the treasury zone
            // to unload.
            var away = center + new Vector3(1500f, 100f, 0f);
            player.transform.position = away; player.GetComponent<Rigidbody>().position = away;
            // Polls every 2 seconds for at most 120 real seconds. If the chest is still instanced
            // at the deadline, the next Check fails.
            var until = Time.realtimeSinceStartup + 120f;
            while (ZNetScene.instance.FindInstance(data) && Time.realtimeSinceStartup < until) yield return new WaitForSeconds(2f);
            SceneIndex.Clear();
            Check(!ZNetScene.instance.FindInstance(data) && !WageTreasury.Chest, "Native treasury ZDO has genuinely streamed out; no chest was disabled or destroyed");
            until = Time.realtimeSinceStartup + 60f;
            while ((!plugin.Actors.TryGetValue(person.Id, out actor) || !actor || Vector3.Distance(actor.transform.position, player.transform.position) > 80f) && Time.realtimeSinceStartup < until) yield return new WaitForSeconds(2f);
            Check(actor && person.Order == "Follow" && Vector3.Distance(actor.transform.position, player.transform.position) < 80f, "Already accepted follower catches up across native streaming");
            // Setting HireUntil just before the current WorldDays marks the hire as expired while
            // the treasury is unloaded, so the renewal must be attempted with no chest present.
            person.HireUntil = plugin.WorldDays - .001;
            yield return new WaitForSeconds(3f);
            // The wallet is summed from the saved Personal stacks, not from the actor. It must
            // still equal the first wage only, meaning no second payment was created for the
            // failed renewal.
            Check(person.Order == "Home" && person.Personal.Where(p => p.Prefab == "Coins").Sum(p => p.Stack) == wallet + WageTreasury.Daily, "Expired hire with unloaded treasury stops following without inventing Coins");
            player.transform.position = center + Vector3.back * 6f; player.GetComponent<Rigidbody>().position = player.transform.position;
            until = Time.realtimeSinceStartup + 120f; Container returned = null;
            // SceneIndex is cleared on each pass before WageTreasury.Chest is read again. The loop
            // stops as soon as a chest resolves.
            while (Time.realtimeSinceStartup < until) { SceneIndex.Clear(); returned = WageTreasury.Chest; if (returned) break; yield return new WaitForSeconds(2f); }
            // The balance must still be the starting balance minus one wage, so nothing was
            // refunded or taken for the renewal that could not be paid.
            Check(returned && VillageRequestRuntime.Count(returned.GetInventory(), "Coins") == source - WageTreasury.Daily, "Returning to the native zone preserves exact unpaid treasury balance");
            // The plugin state, the player profile and the world are all saved, and the run then
            // waits 10 seconds before writing the pass marker.
            person.Works = originalWorks; plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(10f); File.AppendAllText(Report, "TREASURY_STREAMING_NATIVE_PASSED\n");
        }
        static IEnumerator Replacement()
        {
            File.WriteAllText(Report, "Replace treasury after genuine native streaming; committed history must not need old loaded chests.\n");
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            var player = Player.m_localPlayer;
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
            // The home is found through the person whose Id the player's custom data stores under
            // "board.services.worker", not through a named fixture.
            var center = Settlement.Position(family.HomeOf(family.People.Single(p => p.Id == player.m_customData["board.services.worker"])));
            // The original treasury is kept here and restored after the new chest has paid wages.
            var original = family.Treasury;
            player.transform.position = center + Vector3.back * 6f; player.GetComponent<Rigidbody>().position = player.transform.position;
            plugin.RefreshActors(); yield return new WaitForSeconds(3f);
            SceneIndex.Clear();
            var first = WageTreasury.Chest; Check(first, "Original treasury initially loads");
            var data = first.GetComponent<ZNetView>().GetZDO();
            // Unlike the streaming run, every resident is frozen here, including the one used to
            // locate the home.
            foreach (var resident in plugin.Actors.Values)
            {
                resident.Person.Order = "Home";
                resident.enabled = false; resident.Brain.enabled = false; resident.Body.enabled = false; resident.GetComponent<Rigidbody>().isKinematic = true;
            }
            // Recovery must succeed while the original chest is still loaded, before the player
            // leaves.
            Check(WageRecovery.Recover(), "Committed wage history is reconciled before leaving");
            player.transform.position = center + new Vector3(1500f, 100f, 0f); player.GetComponent<Rigidbody>().position = player.transform.position;
            var until = Time.realtimeSinceStartup + 120f;
            while (ZNetScene.instance.FindInstance(data) && Time.realtimeSinceStartup < until) yield return new WaitForSeconds(2f);
            SceneIndex.Clear();
            Check(!ZNetScene.instance.FindInstance(data), "Original treasury genuinely unloads before replacement");
            yield return new WaitForSeconds(5f);
            var origin = player.transform.position + Vector3.forward * 2f;
            // Ground must find terrain near the far position. The chest is placed 0.05 above the
            // reported height.
            Check(CottagePlot.Ground(origin, out var height), "Distant native terrain is available for replacement fixture");
            origin.y = height + .05f;
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), origin, Quaternion.identity).GetComponent<Container>();
            chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
            player.transform.position = origin + Vector3.back; player.GetComponent<Rigidbody>().position = player.transform.position;
            // The new chest is designated before it holds any Coins, and it is funded with 20
            // Coins on the next line.
            WageTreasury.Designate(chest);
            Check(chest.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 20 })), "Replacement chest receives twenty real native Coins");
            // A HireUntil of -1 and an empty wallet give a fresh, unhired resident placed one unit
            // from the player.
            var person = new Person { Name = "Treasury replacement fixture", Age = 24, Affection = 75, Works = false, Order = "Home", X = player.transform.position.x + 1, Y = origin.y, Z = player.transform.position.z, LastMealDay = plugin.WorldDays, HireUntil = -1 };
            family.People.Add(person); plugin.RefreshActors();
            var actor = plugin.Actors[person.Id];
            actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true;
            // The fixture is saved before the hire, so the hire is the only wage transaction being
            // tested.
            plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(5f);
            plugin.Select(person);
            Check(plugin.SetOrder("Follow", null), "Nearby friendly resident accepts wages from a newly designated distant treasury");
            // Because the wallet starts empty, it must hold exactly Daily and the chest 20 minus
            // Daily. The original ZDO must still have no instance, which shows that paying did not
            // load the old chest.
            Check(actor.PersonalCoins == WageTreasury.Daily && VillageRequestRuntime.Count(chest.GetInventory(), "Coins") == 20 - WageTreasury.Daily && !ZNetScene.instance.FindInstance(data), "Exact new wages transfer while all old treasury instances remain unloaded");
            // The original treasury is restored and the player returns home. The later Recover
            // must still succeed even though the replacement chest is now far away and unloaded.
            person.Order = "Home"; family.Treasury = original; plugin.Persist();
            player.transform.position = center + Vector3.back * 6f; player.GetComponent<Rigidbody>().position = player.transform.position;
            yield return new WaitForSeconds(5f);
            Check(WageRecovery.Recover(), "Committed replacement wages no longer need the distant source loaded");
            plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(10f); File.AppendAllText(Report, "TREASURY_REPLACEMENT_NATIVE_PASSED\n");
        }
    }
    internal static class UiSmoke
    {
        internal static IEnumerator Run()
        {
            // This report goes in the application base directory rather than the game root. This
            // run has no isolated-test guard.
            var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-ui-test.txt"); File.WriteAllText(report, "F6 navigation and layout regression\n");
            // The local Check throws a plain Exception, so a failure stops the page loop and skips
            // the completion line.
            void Check(bool ok, string label) { File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + label + "\n"); if (!ok) throw new Exception(label); }
            var plugin = DynastyPlugin.Instance; var panel = plugin.GetComponent<FamilyPanel>(); plugin.Select(plugin.Family.Residents.First()); plugin.Panel = true;
            string[] pages = { "Companions", "Work", "Equipment", "Meals", "Appearance", "Social", "Homes", "Storage", "Work areas", "Construction", "Arrivals", "Settings", "Relationships", "Legacy", "Memorials", "Family record" };
            foreach (var requested in pages)
            {
                panel.SwitchPage(requested); yield return new WaitForSecondsRealtime(.3f);
                // The private _root field is read through reflection on every page, and labels are
                // gathered fresh after each switch.
                var root = (GameObject)AccessTools.Field(typeof(FamilyPanel), "_root").GetValue(panel);
                var labels = root.GetComponentsInChildren<TMPro.TMP_Text>();
                bool Has(string section) => labels.Any(t => t.text == section);
                // Each page must be active and show text labels exactly equal to People,
                // Settlement and Family.
                Check(root.activeSelf && new[] { "People", "Settlement", "Family" }.All(Has), requested + " renders with all three primary sections");
                Check(!labels.Any(t => t.text.Contains("[F7]")), requested + " has no inactive shortcut labels");
                if (requested == "Work")
                {
                    // First throws if no button's child text is exactly "Collect stone", which
                    // ends the run without a FAIL line.
                    var stone = root.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.GetComponentInChildren<TMPro.TMP_Text>().text == "Collect stone");
                    stone.onClick.Invoke(); Check(plugin.Selected.WorkPriority == "Stone", "Direct stone assignment changes resident job");
                    yield return new WaitForSecondsRealtime(.2f);
                }
                if (requested == "Homes") Check(!labels.Any(t => t.text == "Summoning altar" || t.text == "Communal stockpiles" || t.text == "Cottage requests"), "Homes excludes unrelated systems");
                SettlementSmoke.CapturePanel(plugin, "dynasties-ui-" + requested.Replace(" ", "-") + ".png", "People", 1280, 800);
            }
            // The panel is closed on Storage, a frame passes, and the quick shortcut reopens it.
            // The page read back through reflection must still be Storage.
            panel.SwitchPage("Storage"); plugin.Panel = false;
            yield return null; panel.OpenQuick(); plugin.Panel = true;
            yield return new WaitForSecondsRealtime(.2f);
            Check((string)AccessTools.Field(typeof(FamilyPanel), "_page").GetValue(panel) == "Storage", "F6 reopening preserves page");
            panel.SwitchPage("Work"); yield return new WaitForSecondsRealtime(.2f);
            // The Work page is captured at three sizes: 1280x720, 1920x1080 and 2560x1080.
            foreach (var size in new[] { new Vector2Int(1280, 720), new Vector2Int(1920, 1080), new Vector2Int(2560, 1080) })
                SettlementSmoke.CapturePanel(plugin, "dynasties-ui-" + size.x + "x" + size.y + ".png", "People", size.x, size.y);
            Check(true, "Captured 720p, 1080p and ultrawide layouts");
            plugin.Panel = false; File.AppendAllText(report, "PASS UI smoke complete\n");
            // The game quits only when the smoke-exit flag is present; otherwise it keeps running.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-smoke-exit")) Application.Quit();
        }
    }
    internal static class UnloadedLifeValidation
    {
        static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "unloaded-life-validation.txt");
        static void Check(bool ok, string text) { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n"); if (!ok) throw new InvalidOperationException(text); }
        static void Move(Vector3 at)
        {
            var player = Player.m_localPlayer;
            player.transform.position = at; player.GetComponent<Rigidbody>().position = at;
            // SyncTransforms pushes the new position into the physics scene at once, so physics
            // queries made before the next simulation step see the moved player.
            Physics.SyncTransforms();
        }
        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance; var family = plugin.Family; var player = Player.m_localPlayer;
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
            foreach (var worker in family.Residents) worker.Order = "Stay";
            foreach (var everyone in plugin.Actors.Values) { everyone.enabled = false; everyone.Brain.enabled = false; everyone.Body.enabled = false; everyone.GetComponent<Rigidbody>().isKinematic = true; }
            // The time of day is pinned at 0.5 through the debug switch, and the private static
            // night flag is cleared through reflection.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // The restart branch runs on a second launch and reads the person and drop identifiers
            // that the first launch stored in the player's custom data.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-unloaded-life-restart"))
            {
                var saved = family.People.Single(p => p.Id == player.m_customData["unloaded.life.person"]);
                // Two Raspberries must survive: three gathered minus one eaten.
                Check(saved.Personal.Where(i => i.Prefab == "Raspberry").Sum(i => i.Stack) == 2, "Saved finite forage reserve survives restart");
                Check(BackgroundTimber.Resolve(player.m_customData["unloaded.life.drop"]) == null, "Consumed finite forage source stays removed");
                var home = RemoteCottages.Read(saved);
                Check(home != null && (home.SurvivalOnly || saved.HomeSite?.Id == home.Site.Id), "Survival survey or its chosen house project persists");
                // Recovery is run twice, and both calls must return true.
                Check(BoardTransferRecovery.Recover() && BoardTransferRecovery.Recover(), "Repeated recovery is idempotent");
                File.AppendAllText(Report, "UNLOADED_LIFE_RESTART_PASSED\n"); Application.Quit(); yield break;
            }
            var start = player.transform.position;
            File.AppendAllText(Report, "FIXTURE originalHomeLoaded=" + (Heightmap.FindHeightmap(plugin.Home) != null) + " playerGroundLoaded=" + (Heightmap.FindHeightmap(start) != null) + "\n");
            Check(NativeWorkFixtureSite.Find(start, start, out var at), "Native open standing and forage route found in the currently loaded area");
            // LastMealDay of -1 means the person has not eaten, which the wait loop below relies
            // on. The next home survey is set 1200 played seconds ahead.
            var person = new Person { Name = "Lone survival validation", Age = 25, Order = "Home", Works = true, HealthFraction = 1, LastMealDay = -1, HasHomeOrigin = true, HomeOriginX = at.x, HomeOriginY = at.y, HomeOriginZ = at.z, X = at.x, Y = at.y, Z = at.z, NextHomeSurvey = family.PlayedSeconds + 1200 };
            family.People.Add(person); plugin.RefreshActors(); var actor = plugin.Actors[person.Id];
            actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true; actor.transform.position = at; actor.GetComponent<Rigidbody>().position = at;
            // Three Raspberries are dropped three units to the side, 0.2 above the ground there. A
            // fresh Guid in the custom data marks this drop.
            var drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Raspberry"), AutonomousHousing.Ground(at + Vector3.right * 3) + Vector3.up * .2f, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = 3; drop.m_itemData.m_customData["unloaded.life.fixture"] = Guid.NewGuid().ToString("N");
            // The stack and custom data are written into the drop's ZDO before BackgroundTimber
            // derives the key that the later checks resolve.
            ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>().GetZDO(), -1);
            var key = BackgroundTimber.Identify(drop.GetComponent<ZNetView>().GetZDO());
            yield return new WaitForSeconds(3f); SceneIndex.Clear();
            Check(family.HomeOf(person) == null && !person.HasBed && person.HomeSite == null && person.Personal.Count == 0, "Lone adult starts with no home, bed or personal supplies");
            Check(RemoteCottages.Capture(actor, true, null), "Survival survey captures without a housing reservation");
            var home1 = RemoteCottages.Read(person);
            Check(home1.SurvivalOnly && home1.Sources.Any(s => s.Key == key), "Reachable real finite food is remembered without a board contract");
            // The player moves 1800 units away and actors are refreshed. After 20 seconds the
            // person must have no actor.
            Move(at + new Vector3(1800, 100, 0)); plugin.RefreshActors(); yield return new WaitForSeconds(20f);
            Check(!plugin.Actors.ContainsKey(person.Id), "The worker is actually unloaded");
            var timeout = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < timeout && (person.LastMealDay < 0 || person.Personal.Where(i => i.Prefab == "Raspberry").Sum(i => i.Stack) != 2)) yield return new WaitForSeconds(3f);
            Check(person.LastMealDay >= 0 && person.Personal.Where(i => i.Prefab == "Raspberry").Sum(i => i.Stack) == 2, "Unloaded adult gathers three real berries, eats one and keeps two");
            Check(BackgroundTimber.Resolve(key) == null, "Real finite forage is consumed exactly once");
            // The supplies are snapshot as JSON. Four manual ticks on the emptied source must
            // leave the snapshot unchanged.
            var stock = RemoteTransactions.Json(person.Personal);
            for (int i = 0; i < 4; i++) { RemoteCottages.Tick(); yield return new WaitForSeconds(2f); }
            Check(stock == RemoteTransactions.Json(person.Personal), "Empty source does not create additional supplies");
            // The person is set to Stay before the player returns, and the actor rebuilt after 25
            // seconds must carry the same two Raspberries.
            person.Order = "Stay"; Move(at); yield return new WaitForSeconds(25f); plugin.RefreshActors();
            Check(plugin.Actors.TryGetValue(person.Id, out var restored) && restored && VillageRequestRuntime.Count(restored.PersonalInventory, "Raspberry") == 2, "Returning creates the real actor with its earned reserve");
            // These identifiers are what the restart branch reads on the next launch.
            player.m_customData["unloaded.life.person"] = person.Id; player.m_customData["unloaded.life.drop"] = key;
            // The plugin state and the transaction acknowledgement baseline are saved, and the run
            // waits 5 seconds before writing its marker and quitting.
            plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline(); yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "UNLOADED_LIFE_NATIVE_PASSED\n"); Application.Quit();
        }
    }
}

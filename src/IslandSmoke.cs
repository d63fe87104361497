/*
 * Runs a scripted in-game test of island settlements as a coroutine. It writes PASS and FAIL lines
 * to a report file in the application's base directory and quits the application at the end of
 * each stage that completes. Saved state and command-line arguments pick the stage. With no saved
 * island, it builds a distant fixture, simulates it until three residents live there, and saves.
 * With an island and the earthwork argument, it hands off to one companion test. Otherwise it
 * checks the island after reload, then revisits it to exercise starvation, gathering and the pause
 * control. CreateZdo supplies world records that have no scene objects.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    internal static class IslandSmoke
    {
        /// <summary>
        /// The body runs in one of three branches, and each one ends with yield break. The local
        /// Assert throws on failure, so a failed check stops the coroutine before Application.Quit
        /// and leaves the process running.
        /// </summary>
        internal static IEnumerator Run()
        {
            DynastyPlugin plug = DynastyPlugin.Instance;
            FamilyState family = plug.Family;
            Player player = Player.m_localPlayer;
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-island-test.txt");
            // God and ghost mode, plus a time of day frozen at 0.5 with the night flag forced off
            // through reflection, keep the player and the timing independent of the world for the
            // whole run.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5F;
            HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Each spawned actor records its state before it despawns. ToArray copies the values
            // first, so the dictionary is only cleared after the loop.
            foreach (FamilyActor actor in plug.Actors.Values.ToArray()) { actor.CaptureState(); actor.Despawn(); }
            plug.Actors.Clear();
            if (family.Islands.Count > 0)
            {
                // The earthwork argument acts as a gate: the more specific test arguments are only
                // honoured when it is also present.
                if (Environment.GetCommandLineArgs().Contains("-dynasties-earthwork-test"))
                {
                    // The cooking, expansion and connection tests use short waits of 2 and 1
                    // seconds instead of 15 and 20, and they skip the teleport toward the
                    // settlement.
                    bool quick = Environment.GetCommandLineArgs().Contains("-dynasties-cooking-test") ||
                        Environment.GetCommandLineArgs().Contains("-dynasties-expansion-test") ||
                        Environment.GetCommandLineArgs().Contains("-dynasties-connection-test");
                    yield return new WaitForSeconds(quick ? 2F : 15F);
                    // Five one-second ticks give the scheduler a chance to load or advance the
                    // saved settlements before the first one is resolved from its link.
                    for (int i = 0; i < 5; i++) IslandSettlements.Tick(plug, 1F);
                    IslandSettlement first = IslandSettlements.FromLink(family.Islands[0]);
                    // The player is moved only when more than 128 units from the island center.
                    // The player lands 8 units behind it and 1 up, then waits 15 seconds for the
                    // area to load.
                    if (!quick && Vector3.Distance(player.transform.position, IslandSettlements.Center(first)) > 128F)
                    {
                        player.TeleportTo(IslandSettlements.Center(first) + Vector3.back * 8F + Vector3.up, Quaternion.identity, true);
                        yield return new WaitForSeconds(15F);
                    }
                    yield return new WaitForSeconds(quick ? 1F : 20F);
                    // Exactly one companion test runs. The checks go in this order, and the plain
                    // earthwork test is the fallback. Its result is flushed and saved before the
                    // application quits.
                    if (Environment.GetCommandLineArgs().Contains("-dynasties-cooking-test")) {
                        yield return CookingSmoke.Run(first, report);
                    } else if (Environment.GetCommandLineArgs().Contains("-dynasties-connection-test")) {
                        yield return ConnectionSmoke.Run(first, report);
                    } else if (Environment.GetCommandLineArgs().Contains("-dynasties-expansion-test")) {
                        yield return ExpansionSmoke.Run(first, report);
                    } else if (Environment.GetCommandLineArgs().Contains("-dynasties-deep-earthwork-test")) {
                        yield return DeepEarthworkSmoke.Run(first, report);
                    } else if (Environment.GetCommandLineArgs().Contains("-dynasties-boulder-test")) {
                        yield return BoulderSmoke.Run(first, report);
                    } else if (Environment.GetCommandLineArgs().Contains("-dynasties-stump-test")) {
                        yield return StumpSmoke.Run(first, report);
                    } else {
                        yield return EarthworkSmoke.Run(first, report);
                    }
                    IslandSettlements.Flush();
                    Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
                    yield return new WaitForSeconds(3F);
                    UnityEngine.Application.Quit();
                    yield break;
                }

                // This is the reload-verification branch. It first makes sure the island is
                // distant by placing the player 5000 units along x from the first island link, but
                // only if the player is within 300 units of it.
                IslandLink link = family.Islands[0];
                Vector3 away = new Vector3(link.X + 5000F, link.Y, link.Z);
                if (Vector3.Distance(player.transform.position, new Vector3(link.X, link.Y, link.Z)) < 300F)
                {
                    Assert(player.TeleportTo(away, Quaternion.identity, true), "Native teleport leaves the settlement for unloaded verification.");
                    float teleportDeadline = Time.realtimeSinceStartup + 90F;
                    while (player.IsTeleporting() && Time.realtimeSinceStartup < teleportDeadline) yield return new WaitForSeconds(1F);
                    yield return new WaitForSeconds(5F);
                }
                IslandSettlements.Tick(plug, 1F); IslandSettlements.Tick(plug, 1F); IslandSettlements.Tick(plug, 1F); IslandSettlements.Tick(plug, 1F); IslandSettlements.Tick(plug, 1F);
                // First throws if there are no residents. A null settlement instead produces the
                // explicit "Saved island missing" exception.
                IslandSettlement settlement = IslandSettlements.For(family.Residents.First());
                if (settlement == null) throw new Exception("Saved island missing");
                File.AppendAllText(report, "Reload inspection: " + settlement.Status + " sheltered=" + settlement.Sheltered + " validated=" + settlement.Validated +
                    " existing=" + settlement.Built.Count(k => BackgroundTimber.Resolve(k) != null) + "/" + settlement.Built.Count + "\n");
                // Built holds one key per Cottage part, so equal counts mean no construction
                // record was lost across the save.
                Assert(settlement.Built.Count == Cottage.Parts.Length, "Native house construction records survive a fresh process.");
                // Each unresolved key is reported as index:prefab, using the matching entry of
                // Cottage.Parts. For example, "4:woodwall" would mean key 4 did not resolve.
                File.AppendAllText(report, "Missing pieces: " + string.Join(",", Enumerable.Range(0, settlement.Built.Count)
                    .Where(i => BackgroundTimber.Resolve(settlement.Built[i]) == null).Select(i => i + ":" + Cottage.Parts[i].Prefab)) + "\n");
                if (IslandSettlements.BuildIndex(settlement) >= 0)
                {
                    // While BuildIndex reports outstanding work, the settlement is stepped in
                    // 5-second increments at the current world day. The loop is capped at 5000
                    // iterations so a stuck build cannot hang the test.
                    for (int i = 0; i < 5000 && IslandSettlements.BuildIndex(settlement) >= 0; i++) IslandSettlements.Step(plug, settlement, 5F, plug.WorldDays);
                    File.AppendAllText(report, "Repair inspection: " + settlement.Status + " existing=" + settlement.Built.Count(k => BackgroundTimber.Resolve(k) != null) + "\n");
                }
                Assert(settlement.People.Count == 3 && settlement.People.All(p => family.People.Any(x => x.Id == p.Id)),
                    "Independent recruited residents survive reload without duplication.");
                Assert(settlement.Built.All(k => BackgroundTimber.Resolve(k) != null), "Every distant native house piece resolves after world ZDO IDs change.");
                // The distant house must exist only as world records, with no GameObject found for
                // any resolved uid.
                Assert(settlement.Built.All(k => !ZNetScene.instance.FindInstance(BackgroundTimber.Resolve(k).m_uid)), "Distant house has no loaded GameObjects after reload.");

                // The renderer count is taken before the inventory round trip. Decoding must not
                // instantiate item visuals, and the check on the count afterwards confirms that.
                int rendererCount = UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None).Length;
                // A 5-by-2 inventory with no owner holds one stone axe of quality 2. The axe
                // carries a custom data key and a durability of 12.34. All three values must
                // survive Save and NativeInventoryData.Load.
                Inventory pad = new Inventory("Data-only native probe", null, 5, 2);
                ItemDrop.ItemData probe = FamilyGear.Build(new PackItem { Prefab = "AxeStone", Stack = 1, Quality = 2 });
                probe.m_customData["island.probe"] = "kept";
                probe.m_durability = 12.34F;
                NativePropertyTransfer.Insert(pad, probe);
                ZPackage package = new ZPackage();
                pad.Save(package);
                package.SetPos(0);
                Inventory decoded = new Inventory("Decoded probe", null, 5, 2);
                NativeInventoryData.Load(decoded, package);
                // Single throws unless the decoded inventory holds exactly one item.
                ItemDrop.ItemData loaded = decoded.GetAllItems().Single();
                // Durability gets a tolerance of 0.02 rather than an exact match.
                Assert(loaded.m_quality == 2 && loaded.m_customData["island.probe"] == "kept" && Math.Abs(loaded.m_durability - 12.34F) < 0.02F,
                    "Data-only native inventory loading preserves quality, instance metadata and durability.");
                Assert(UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None).Length == rendererCount, "Data-only inventory decoding creates no temporary renderers.");

                // The 500 ticks of one second each are counted as 100 five-second steps. For
                // example, 250 ms in total reports as 2.500 ms per step.
                Stopwatch timer = Stopwatch.StartNew();
                for (int i = 0; i < 500; i++) IslandSettlements.Tick(plug, 1F);
                timer.Stop();
                File.AppendAllText(report, "Scheduled simulation including world-state serialization: " + (timer.Elapsed.TotalMilliseconds / 100.0).ToString("F3") + " ms per five-second step (100 steps).\n");
                // The resident ids are snapshotted so that 20 further steps can prove no second
                // recruitment was added or reordered.
                string[] ids = settlement.People.Select(p => p.Id).ToArray();
                for (int i = 0; i < 20; i++) IslandSettlements.Step(plug, settlement, 5F, plug.WorldDays);
                Assert(settlement.People.Select(p => p.Id).SequenceEqual(ids), "Repeated simulation cannot repeat a completed recruitment.");
                File.AppendAllText(report, "ISLAND_RELOAD_PASSED\n");

                // The return visit lands 8 units behind the settlement center and 1 up. After 12
                // seconds, the loop waits up to 90 real seconds until every resolvable piece has a
                // loaded GameObject, then gives a further 20 seconds.
                Assert(player.TeleportTo(IslandSettlements.Center(settlement) + Vector3.back * 8F + Vector3.up * 1F, Quaternion.identity, true),
                    "Native teleport starts the return visit without destroying the local player.");
                yield return new WaitForSeconds(12F);
                float loadDeadline = Time.realtimeSinceStartup + 90F;
                while (settlement.Built.Any(k => BackgroundTimber.Resolve(k) != null && !ZNetScene.instance.FindInstance(BackgroundTimber.Resolve(k).m_uid)) &&
                    Time.realtimeSinceStartup < loadDeadline)
                    yield return new WaitForSeconds(2F);
                yield return new WaitForSeconds(20F);
                SceneIndex.Clear();
                Settlement.Forget();
                // Validation of the loaded home runs after SceneIndex.Clear and Settlement.Forget.
                // The report line after it records status, validity and the count of resolved
                // parts.
                IslandSettlements.ValidateLoadedHome(settlement);
                File.AppendAllText(report, "Loaded inspection: " + settlement.Status + " valid=" + settlement.Validated + " parts=" + settlement.Built.Count(k => BackgroundTimber.Resolve(k) != null) + "\n");
                Assert(settlement.Sheltered && settlement.Validated && settlement.Built.All(k => BackgroundTimber.Resolve(k) != null),
                    "Returning to the island materializes a supported sheltered native home.");
                // Keys whose instance is missing yield null from the null-conditional, and the
                // bool cast counts them as false. So only loaded pieces with a Bed component add
                // to the count of three.
                Assert(settlement.Built.Count(k => (bool)ZNetScene.instance.FindInstance(BackgroundTimber.Resolve(k).m_uid)?.GetComponent<Bed>()) == 3,
                    "All three native beds materialize and remain under a roof.");
                yield return EarthworkSmoke.Run(settlement, report);

                // The actor of the first living resident is looked up by id. The indexer throws if
                // that person has no spawned actor.
                FamilyActor resident = plug.Actors[settlement.People.First(p => p.Alive).Id];
                // Every actor is switched off, including the chosen resident, and targets are
                // cleared. During the starvation step that follows, no actor component runs.
                foreach (FamilyActor other in plug.Actors.Values)
                {
                    other.enabled = false;
                    other.Brain.enabled = false;
                    other.Brain.ClearTarget();
                }
                // The first container among the loaded house pieces is emptied, and after it every
                // actor's personal inventory. First throws if the house has no loaded container.
                settlement.Built.Select(BackgroundTimber.Resolve).Where(d => d != null).Select(d => ZNetScene.instance.FindInstance(d.m_uid))
                    .Where(go => (bool)go).Select(go => go.GetComponent<Container>()).First(c => (bool)c).GetInventory().RemoveAll();
                foreach (FamilyActor other in plug.Actors.Values)
                {
                    other.PersonalInventory.RemoveAll();
                    other.SavePersonal();
                }
                // With NextMeal set to now and the settlement unpaused, the one-second Step is due
                // a meal it cannot supply.
                settlement.NextMeal = plug.WorldDays;
                settlement.Paused = false;
                float health = resident.Body.GetHealthPercentage();
                IslandSettlements.Step(plug, settlement, 1F, plug.WorldDays);
                // The expected result is a drop of 0.1 in health fraction. For example, 0.80
                // becomes 0.70 within 0.01. Person.HealthFraction must also match the body.
                Assert(Math.Abs(resident.Body.GetHealthPercentage() - (health - 0.1F)) < 0.01F && Math.Abs(resident.Person.HealthFraction - resident.Body.GetHealthPercentage()) < 0.01F,
                    "Loaded starvation updates native health consistently with distant survival.");
                // A bush prefab whose Pickable yields Raspberry is placed 2 units left and 9 units
                // back of the center. It is lifted 0.05 above the ground when a ground height is
                // found, and otherwise keeps the center's height.
                GameObject bush = ZNetScene.instance.m_prefabs.First(p => p && p.GetComponent<Pickable>()?.m_itemPrefab?.name == "Raspberry");
                Vector3 spot = IslandSettlements.Center(settlement) + new Vector3(-2F, 0F, -9F);
                if (CottagePlot.Ground(spot, out float height)) spot.y = height + 0.05F;
                GameObject planted = UnityEngine.Object.Instantiate(bush, spot, Quaternion.identity);
                ZDO plantedZdo = planted.GetComponent<ZNetView>().GetZDO();
                // Calling SetPicked(false) through reflection makes the fresh bush ready to
                // harvest. It is then recorded as a settlement source keyed by its ZDO identity.
                HarmonyLib.AccessTools.Method(typeof(Pickable), "SetPicked").Invoke(planted.GetComponent<Pickable>(), new object[] { false });
                settlement.Sources.Add(new IslandSource { Key = BackgroundTimber.Identify(plantedZdo), Prefab = plantedZdo.GetPrefab(), Kind = "Pickable", Item = "Raspberry",
                    Amount = planted.GetComponent<Pickable>().m_amount, X = spot.x, Y = spot.y, Z = spot.z });
                resident.BeginIslandLife();
                resident.enabled = true;
                resident.Brain.enabled = true;
                // Job and Source are both set to "", and Progress returns to 0, so the resident
                // must choose a new chore from the recorded sources.
                settlement.Job = settlement.Source = "";
                settlement.Progress = 0F;
                int food = settlement.Food;
                float gatherDeadline = Time.realtimeSinceStartup + 90F;
                // Every 3 seconds until food rises above the snapshot, or 90 real seconds pass, a
                // line is logged with the chore state, the safety flag, the position and the state
                // of each door piece.
                while (settlement.Food <= food && Time.realtimeSinceStartup < gatherDeadline)
                {
                    File.AppendAllText(report, "Gather tick: job=" + settlement.Job + " source=" + settlement.Source + " progress=" + settlement.Progress +
                        " works=" + resident.Person.Works + " order=" + resident.Person.Order + " safe=" + resident.Brain.CanSocialize +
                        " at=" + resident.transform.position + " point=" + resident.ChorePoint +
                        " door=" + string.Join(",", settlement.Built.Select(BackgroundTimber.Resolve)
                            .Where(d => d != null && (bool)ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Door>())
                            .Select(d => d.GetInt(ZDOVars.s_state))) +
                        " status=" + settlement.Status + "\n");
                    yield return new WaitForSeconds(3F);
                }
                File.AppendAllText(report, "Loaded gathering: food=" + settlement.Food + " chore=" + resident.Chore + " at=" + resident.transform.position + " status=" + settlement.Status + "\n");
                Assert(settlement.Food > food, "Loaded native AI walks to a recorded source and replenishes real household food.");
                resident.enabled = false;
                resident.Brain.enabled = false;
                // The resident is stopped and the player is put 1 unit in front of it before the
                // conversation opens.
                player.transform.position = resident.transform.position + Vector3.forward;
                CompanionConversation conversation = plug.GetComponent<CompanionConversation>();
                conversation.Open(resident);
                // Each yield of null waits one frame so the conversation UI can create its
                // buttons. The buttons are then found by their object names.
                yield return null;
                // First throws if the "Commands & work" button was not created.
                UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(b => b.name == "Commands & work").onClick.Invoke();
                yield return null;
                Button pause = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == "Pause independent settlement");
                Assert(pause, "Native conversation offers settlement controls.");
                pause.onClick.Invoke();
                yield return null;
                // The pause must show up at once in the anchor record's state string as
                // "Paused":true. The check runs after a single frame.
                Assert(settlement.Paused && IslandSettlements.Anchor(settlement).GetString("dynasties.island.state", "").Contains("\"Paused\":true"),
                    "Settlement pause is immediately saved in world-owned state.");
                conversation.Close();
                File.AppendAllText(report, "ISLAND_SURFACE_PASSED\n");
                UnityEngine.Application.Quit();
                yield break;
            }
            // This is the first-run branch, taken when no island exists yet. WriteAllText starts a
            // fresh report, and the later branches append to it.
            File.WriteAllText(report, "Native unloaded island survival and village integration\n");
            // The first resident aged 18 or more becomes the founder. The founder is stripped of
            // household, gear, pack and personal items, and all family homes are cleared, so the
            // founder starts with nothing.
            Person founder = family.Residents.First(p => p.Age >= 18);
            founder.Order = "Home"; founder.Works = true; founder.HouseholdId = ""; founder.Gear.Clear(); founder.Pack.Clear(); founder.Personal.Clear(); family.Homes.Clear();
            Vector3? site = default;
            Vector3 origin = player.transform.position;
            // The survey spirals outward from the player at radii from 8 to 60 in steps of 4,
            // trying 24 headings 15 degrees apart. It takes the first grounded candidate, 0.1
            // above the terrain, for which SiteIssue returns an empty string.
            for (int r = 8; r <= 60 && site == null; r += 4)
                for (int degree = 0; degree < 360 && site == null; degree += 15) {
                    Vector3 candidate = origin + Quaternion.Euler(0, degree, 0) * Vector3.forward * r;
                    if (CottagePlot.Ground(candidate, out float ground)) {
                        candidate.y = ground + 0.1F;
                        if (IslandSettlements.SiteIssue(candidate, false) == "") site = candidate;
                    }
                }
            Assert(site.HasValue, "Native terrain survey finds a dry flat clear Meadows home site.");
            Vector3 center = site.Value;
            // The player moves 5000 units along x, so the site stays distant and unloaded while it
            // is simulated.
            player.transform.position = origin + UnityEngine.Vector3.right * 5000F; founder.X = center.x; founder.Y = center.y; founder.Z = center.z;
            // The first meal is due a quarter day ahead, fuel is due now, and the next arrival is
            // due two days ahead.
            IslandSettlement island = new IslandSettlement { Name = "Native island fixture", X = center.x, Y = center.y, Z = center.z, NextMeal = plug.WorldDays + .25, NextFuel = plug.WorldDays, NextArrival = plug.WorldDays + 2 };
            founder.IslandId = island.Id; island.People.Add(founder);
            // The settlement is anchored to a sign record 6 units behind the center.
            IslandSettlements.Register(IslandSmoke.CreateZdo(ZNetScene.instance.GetPrefab("sign"), center + Vector3.back * 6F), island);
            // Sources are laid out as 1 wood pile of 12, 1 stone pile of 50, 80 berry bushes at
            // indices 2 to 81, and 40 trees at indices 83 to 122. That makes 122 records in total,
            // the bound used in the depletion check.
            Source(ZNetScene.instance.GetPrefab("Wood"), "Drop", "Wood", 12, 0);
            Source(ZNetScene.instance.GetPrefab("Stone"), "Drop", "Stone", 50, 1);
            GameObject berry = ZNetScene.instance.m_prefabs.First(p => p && p.GetComponent<Pickable>()?.m_itemPrefab?.name == "Raspberry");
            for (int i = 0; i < 80; i++) Source(berry, "Pickable", "Raspberry", berry.GetComponent<Pickable>().m_amount, i + 2);
            // Only a tier-0 Beech tree whose distinct products are exactly Wood is accepted. First
            // throws if no prefab matches.
            GameObject tree = ZNetScene.instance.m_prefabs.First(p => p && p.GetComponent<TreeBase>() && p.GetComponent<TreeBase>().m_minToolTier == 0 &&
                p.name.StartsWith("Beech") && FamilyWoodcutting.Products(p, 0).Distinct().SequenceEqual(new[] { "Wood" }));
            for (int day = 0; day < 40; day++) Source(tree, "Tree", "Wood", 0, day + 83);
            Assert(island.Stock.Count == 0 && founder.Gear.Count == 0, "Disposable founder starts without food, building stock or tools.");

            // Renderer instance ids, the heightmap count and the SceneCreations counter are
            // snapshotted. Together they show whether the simulation created any visible scene
            // objects.
            HashSet<int> rendererIds = UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None).Select(r => r.GetInstanceID()).ToHashSet();
            int terrain = UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length;
            int creations = IslandSettlements.SceneCreations;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Each step advances 5 seconds, and the world day moves by 1/360 per step. The loop
            // stops at three residents, or at 30000 steps, which is about 83 world days.
            int steps = 0; for (; steps < 30000 && island.People.Count < 3; steps++) IslandSettlements.Step(plug, island, 5F, plug.WorldDays + steps / 360.0);
            stopwatch.Stop();
            File.AppendAllText(report, "Simulation: " + steps + " bounded steps in " + stopwatch.Elapsed.TotalMilliseconds.ToString("F2") + " ms; status=" + island.Status + " pieces=" + island.Built.Count + " food=" + island.Food + " wood=" + island.Count("Wood") + " residents=" + island.People.Count + "\n");
            Assert(founder.Worn("Tool")?.Prefab == "AxeStone" && island.Count("Hammer") > 0,
                "Founder gathers loose supplies and crafts real basic tools.");
            Assert(island.Sheltered && island.Built.Count == Cottage.Parts.Length,
                "Founder gathers native timber and constructs every house piece from real materials.");
            Assert(island.People.Count == 3 && island.People.Select(p => p.Id).Distinct().Count() == 3,
                "Stable food, fuel and spare beds lead to two independent recruited settlers.");
            Assert(IslandSettlements.SceneCreations == creations && island.Built.All(k => !ZNetScene.instance.FindInstance(BackgroundTimber.Resolve(k).m_uid)),
                "Distant construction creates only native world records, no scene objects.");
            UnityEngine.Renderer[] created = UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None).Where(r => !rendererIds.Contains(r.GetInstanceID())).ToArray();
            File.AppendAllText(report, "Renderer additions: " + created.Length + " (first: " + string.Join(",", created.Take(10).Select(r => r.name)) + "); terrain before=" + terrain + " after=" + UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length + "\n");
            Assert(created.Length == 0 && UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length == terrain, "Simulation creates zero renderers and zero terrain meshes.");
            // Each Pickable source is resolved to read its picked flag. A count below 122 sources
            // means some trees were removed from the list.
            int depleted = island.Sources.Where(r => r.Kind == "Pickable").Count(r => BackgroundTimber.Resolve(r.Key).GetBool(ZDOVars.s_picked, false));
            Assert(depleted > 0 && island.Sources.Count < 122, "Native berry bushes are depleted and finite timber is removed instead of duplicated.");
            Dictionary<string, int> recipe = Cottage.Cost(0);
            // Every resource in the first part's cost must be positive.
            Assert(recipe.All(c => c.Value > 0), "Construction uses the installed native blueprint resource requirements.");
            // The settlement is written to its anchor, and the plugin, profile and world are
            // saved, so the next launch takes the reload branch.
            IslandSettlements.Save(IslandSettlements.Anchor(island), island);
            plug.Persist(null); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(3F);
            File.AppendAllText(report, "ISLAND_FIRST_PASSED\n");
            UnityEngine.Application.Quit();
            yield break;

            // Every check appends a PASS or FAIL line. A failure throws, which ends the coroutine
            // with the report showing the failing text last.
            void Assert(bool ok, string text)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + text + "\n");
                if (!ok) throw new Exception(text);
            }
            void Source(GameObject prefab, string kind, string item, int amount, int index)
            {
                // Sources fill a grid six columns wide with 2-unit spacing, starting 10 units
                // along x from the center. For example, index 83 gives 83 % 6 = 5, so x is +20,
                // and 83 / 6 = 13, so z is +26.
                Vector3 c = center + new Vector3(index % 6 * 2 + 10, 0, index / 6 * 2);
                // The stack value is set to the given amount on the record. Trees pass 0.
                ZDO d = IslandSmoke.CreateZdo(prefab, c); d.Set(ZDOVars.s_stack, amount);
                island.Sources.Add(new IslandSource { Key = BackgroundTimber.Identify(d), Prefab = d.GetPrefab(), Kind = kind, Item = item, Amount = amount, X = c.x, Y = c.y, Z = c.z, RespawnMinutes = 0 });
            }
        }
        internal static ZDO CreateZdo(GameObject prefab, Vector3 at)
        {
            // The record is created directly in the ZDO manager. It uses the stable hash of the
            // prefab name, is persistent, and takes the prefab's ZNetView type. No GameObject is
            // instantiated.
            ZDO d = ZDOMan.instance.CreateNewZDO(at,prefab.name.GetStableHashCode()); d.SetPrefab(prefab.name.GetStableHashCode()); d.Persistent=true; d.Type=prefab.GetComponent<ZNetView>().m_type; return d;
        }
    }
}

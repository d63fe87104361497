/*
 * Runs an in-game integration test, and only when the isolated-test flag is set. It finds a
 * buildable plot that has a dirt-path route to the village, has a frozen loaded worker paint one
 * path cell with its own hoe, then moves the player far away so the unloaded worker finishes the
 * route. Every check appends PASS or FAIL to a report file in the game root and throws on failure,
 * which ends the coroutine. A first run stores the worker id and a terrain-height fingerprint in
 * the player's custom data, then quits. A later run finds that data, unless the fresh command-line
 * flag is given, verifies that progress, heights and roads persisted, and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalvaTor
{
    // Native-only integration harness.  It drives the production task and
    // loader rather than duplicating them.
    internal static class VillageAccessValidation
    {
        /// <summary>
        /// Holds the state shared by the coroutine's steps across its yields.
        /// </summary>
        class Fixture
        {
            public Player player;
            /// <summary>
            /// Worker id read back from player custom data in the restart phase.
            /// </summary>
            public string saved;
            public FamilyState f;
            public Vector3 origin;
            public Person worker;
            public AutonomousHomeSite selected;
            public DynastyPlugin plugin;

            /// <summary>
            /// Moves both the transform and the Rigidbody, then syncs, so physics queries made
            /// right after the move already see the new position.
            /// </summary>
            internal void Park(Vector3 point)
            {
                player.transform.position = point;
                player.GetComponent<Rigidbody>().position = point;
                Physics.SyncTransforms();
            }
        }
        /// <summary>
        /// Report file that Check and the progress lines append to; earlier lines are kept between
        /// runs.
        /// </summary>
        static string Report => Path.Combine(Paths.GameRootPath, "village-access-validation.txt");
        /// <summary>
        /// The line is written before throwing, so a failed run still leaves its failing step in
        /// the report.
        /// </summary>
        static void Check(bool ok, string text)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
            if (!ok) throw new InvalidOperationException(text);
        }
        /// <summary>
        /// Fingerprints the terrain under a plan. Native entries from all cells are deduplicated by
        /// key, with the first kept, and sorted by key so cell order cannot change the JSON. Each
        /// entry's stored terrain data is read for Height, Level and Smooth, and the SHA-256 of the
        /// JSON is returned as base64. Two equal fingerprints mean none of those values changed.
        /// </summary>
        internal static string Heights(VillageAccessPlan plan)
        {
            string canonical = JsonConvert.SerializeObject(plan.Cells.SelectMany(c => c.Native).GroupBy(n => n.Key)
                .Select(g => g.First()).OrderBy(n => n.Key)
                .Select(n =>
                {
                    RemoteTerrainData e = RemoteTerrainData.Read(BackgroundTimber.Resolve(n.Key).GetByteArray(ZDOVars.s_TCData, null), n.Pitch);
                    return new { n.Key, e.Height, e.Level, e.Smooth };
                }));
            using SHA256 hash = SHA256.Create();
            return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        }
        /// <summary>
        /// Prefers the person's Gear hoe, then Personal, then Pack, skipping entries Build turns
        /// into null; First throws if no hoe can be built.
        /// </summary>
        internal static ItemDrop.ItemData Hoe(Person p) => p.Gear.Where(g => g.Prefab == "Hoe").Select(FamilyGear.Build)
            .Concat(p.Personal.Concat(p.Pack).Where(i => i.Prefab == "Hoe").Select(FamilyGear.Build)).First(i => i != null);
        /// <summary>
        /// Stops the actor's own behaviour and movement so the test alone decides where it stands
        /// and when it works.
        /// </summary>
        static void Freeze(FamilyActor a)
        {
            a.enabled = false; a.Brain.enabled = false; a.Body.enabled = false;
            a.GetComponent<Rigidbody>().isKinematic = true;
        }
        internal static IEnumerator Run()
        {
            // Outside the isolated test the coroutine ends at once and changes nothing.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            Fixture x = new Fixture { plugin = DynastyPlugin.Instance };
            x.f = x.plugin.Family; x.player = Player.m_localPlayer;
            // The parked player cannot be harmed and picks nothing up.
            x.player.SetGodMode(true); x.player.SetGhostMode(true); x.player.m_autoPickupRange = 0;
            // Residents stay put and every existing actor is frozen, so only the fixture worker's
            // steps change path state.
            foreach (Person p in x.f.Residents) p.Order = "Stay";
            foreach (FamilyActor a in x.plugin.Actors.Values) Freeze(a);
            // Pins the clock at midday and clears the private static night flag through
            // reflection.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Restart phase: runs only when a previous run saved a worker id and the fresh flag is
            // absent.
            if (!Environment.GetCommandLineArgs().Contains("-dynasties-village-access-fresh")
                && x.player.m_customData.TryGetValue("village.access.worker", out x.saved))
            {
                Person w = x.f.People.Single(p => p.Id == x.saved);
                ZDO home = BackgroundTimber.Resolve(w.HomeProject);
                VillageAccessPlan ready = VillageAccess.Parse(home.GetString("cottage.access"), w.HomeProject);
                Check(ready.Cells.All(c => c.Applied), "Native access progress survives fresh-process restart");
                Check(Heights(ready) == x.player.m_customData["village.access.heights"],
                    "Native route painting preserves all original saved terrain heights after restart");
                // Parks above the first route point and waits for the area to load before querying
                // scene objects.
                x.Park(VillageAccess.Point(ready.Points[0]) + Vector3.up * 2f);
                yield return new WaitForSeconds(25f);
                SceneIndex.Clear();
                Check(ready.Cells.All(c => VillageRoads.At(VillageAccess.Point(c) + Vector3.up * .1f)),
                    "Every returned native dirt-path cell is recognised as a road after reload");
                Check(BoardTransferRecovery.Recover(), "Loaded and unloaded road journals recover idempotently");
                File.AppendAllText(Report, "VILLAGE_ACCESS_RESTART_PASSED\n");
                Application.Quit();
                yield break;
            }
            // The origin sits 14 m on the negative x side of the anchor's home.
            Person anchor = x.f.People.Single(p => p.Name == "Remote native home builder" && x.f.HomeOf(p) != null);
            x.origin = Settlement.Position(x.f.HomeOf(anchor)) + new Vector3(-14f, 0, 0);
            // Parks 20 m up while terrain loads, then snaps the origin to the ground and stands
            // just above it.
            x.Park(x.origin + Vector3.up * 20f);
            yield return new WaitForSeconds(25f);
            SceneIndex.Clear();
            x.origin = AutonomousHousing.Ground(x.origin);
            x.Park(x.origin + Vector3.up * 0.2f);
            // Nearest valid workbench of the hoe recipe's station type within 35 m whose position
            // passes the private-area access check.
            CraftingStation station = SceneIndex.Get<CraftingStation>()
                .Where(s => s && s.GetComponent<ZNetView>() is { } view && view.IsValid()
                    && s.m_name == AutonomousHousing.Recipe("Hoe").m_craftingStation.m_name
                    && Vector3.Distance(s.transform.position, x.origin) < 35f
                    && PrivateArea.CheckAccess(s.transform.position, 0, false, false))
                .OrderBy(s => Vector3.Distance(s.transform.position, x.origin)).FirstOrDefault();
            Check(station, "An actual nearby native workbench exists for the fixture");
            string workbench = Settlement.Fixture(station).Key;
            AutonomousHomeSite selected = null;
            CottagePreparationPlan selectedPlan = null;
            Dictionary<string, int> failures = new Dictionary<string, int>();
            int sampled = 0;
            // 21 by 21 grid of offsets 4 m apart spanning -40 to 40 on x and z, nearest first; for
            // example i=0 gives (-40,0,-40) and i=220 gives (0,0,0).
            foreach (Vector3 offset in Enumerable.Range(0, 21 * 21)
                .Select(i => new Vector3((i % 21 - 10) * 4, 0f, (i / 21 - 10) * 4)).OrderBy(o => o.sqrMagnitude))
            {
                // Offsets closer than 8 m to the origin are skipped.
                if (offset.magnitude < 8f) continue;
                Vector3 p = AutonomousHousing.Ground(x.origin + offset);
                if (WorldGenerator.instance.GetBiome(p.x, p.z) != Heightmap.Biome.Meadows) continue;
                foreach (int yaw in new[] { 0, 90, 180, 270 })
                {
                    AutonomousHomeSite c = new AutonomousHomeSite { X = p.x, Y = p.y, Z = p.z, Yaw = yaw,
                        OriginX = x.origin.x, OriginY = x.origin.y, OriginZ = x.origin.z, Workbench = workbench };
                    string reason = AutonomousHousing.Survey(c, out var platform);
                    // A plot needs an empty housing reason and no clearance. Its route needs an
                    // empty reason, at least 3 unpainted cells and at most 80 cells. With 3 or
                    // more cells, one can be painted while loaded and at least two are left for
                    // the unloaded phase.
                    if (reason == "" && platform.Clearance.Count == 0)
                    {
                        reason = VillageAccess.Survey(c, x.origin, out VillageAccessPlan route);
                        if (reason == "" && route.Cells.Count(cell => !cell.Applied) >= 3 && route.Cells.Count <= 80)
                        {
                            c.Access = route;
                            selected = c; selectedPlan = platform; break;
                        }
                    }
                    // Tallies rejection reasons for the SURVEY line; a route rejected only for its
                    // cell counts is tallied under the empty reason.
                    failures.TryGetValue(reason, out int old); failures[reason] = old + 1;
                    // Yields a frame every 8 surveys so the search does not stall one frame.
                    if (++sampled % 8 == 0) yield return null;
                }
                if (selected != null) break;
            }
            File.AppendAllText(Report, "SURVEY " + string.Join("; ", failures.Select(r => r.Key + "=" + r.Value)) + "\n");
            Check(selected != null && selectedPlan != null, "Find a buildable plot with a genuine dry native route to the village");
            x.selected = selected;
            VillageAccessPlan access = x.selected.Access;
            Check(access.Valid && access.Cells.Count <= 80, "Access corridor is narrow, bounded and saved with its selected plot");
            x.worker = new Person { Name = "Village access builder", Age = 24, Works = true, Order = "Home", HomeSite = x.selected,
                HomeProject = x.selected.Id, LastMealDay = x.plugin.WorldDays + 100, X = x.origin.x, Y = x.origin.y, Z = x.origin.z };
            // RefreshActors creates the worker's actor, which is then frozen like the rest.
            x.f.People.Add(x.worker); x.plugin.RefreshActors();
            FamilyActor actor = x.plugin.Actors[x.worker.Id]; Freeze(actor);
            // Spawns the plot chest at the site's anchor, writes the plot, worker and plan into
            // its ZDO, then waits for it to settle.
            GameObject box = AutonomousHousing.Spawn(x.selected, 0, "piece_chest_wood", AutonomousHousing.AnchorPoint(x.selected), x.selected.Yaw);
            AutonomousHousing.Configure(box.GetComponent<ZNetView>().GetZDO(), x.selected, x.worker.Id, selectedPlan); AutonomousHousing.Attach(box);
            yield return new WaitForSeconds(3f);
            SceneIndex.Clear();
            CottagePlot plot = box.GetComponent<CottagePlot>();
            // Insert returns how many items were placed, so each tool must go in whole.
            x.worker.Wear("Tool", "Hoe", 1); actor.ApplyGear();
            foreach (string tool in new[] { "Hammer", "AxeStone" })
                Check(NativePropertyTransfer.Insert(actor.PersonalInventory, FamilyGear.Build(new PackItem { Prefab = tool, Stack = 1 })) == 1, "Owned actual fixture tool " + tool);
            // Coins and Stone are tagged with the worker id so the final check can prove these
            // same stacks survived the road work.
            ItemDrop.ItemData privateCoins = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 7 });
            privateCoins.m_customData["access.private"] = x.worker.Id;
            Check(NativePropertyTransfer.Insert(actor.PersonalInventory, privateCoins) == 7, "Original private Coins remain separate from path work");
            actor.SavePersonal();
            ItemDrop.ItemData cargo = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 3 });
            cargo.m_customData["access.owner"] = x.worker.Id;
            NativePropertyTransfer.Insert(actor.Pack.GetInventory(), cargo); actor.SavePack();
            // Baselines taken before any painting: height fingerprint, hoe durability and count of
            // unpainted cells.
            string heightsBefore = Heights(access);
            float hoeBefore = Hoe(x.worker).m_durability;
            int pendingWork = access.Cells.Count(c => !c.Applied);
            AccessCell nextWork = access.Cells.First(c => !c.Applied);
            // Puts the actor on the first unpainted cell before one loaded step.
            actor.transform.position = VillageAccess.Point(nextWork) + Vector3.up * .1f;
            actor.GetComponent<Rigidbody>().position = actor.transform.position; Physics.SyncTransforms();
            Check(VillageAccess.Step(actor, plot), "Loaded NPC applies an actual native path cell with its own hoe");
            Check(VillageAccess.Read(plot).Cells.Count(c => !c.Applied) == pendingWork - 1, "Loaded road work records exactly one completed cell");
            Check(Hoe(x.worker).m_durability == hoeBefore - 1, "Loaded path work wears the actual owned Hoe exactly once");
            Check(Heights(access) == heightsBefore, "Loaded path painting preserves all native terrain heights");
            AccessPoint blocker = access.Points[access.Points.Count / 2];
            Check(VillageAccess.BlocksSite(new AutonomousHomeSite { X = blocker.X, Y = blocker.Y, Z = blocker.Z,
                Workbench = x.selected.Workbench }, true), "Future building plots cannot occupy the saved village access corridor");
            // When a commit for this worker leaves the stored plan fully painted, the worker stops
            // working and the family state is persisted.
            RemoteCottages.AccessCellCommitted = p => {
                if (p.Id == x.worker.Id && BackgroundTimber.Resolve(x.selected.Id).GetString("cottage.access", "")
                    is var plan && VillageAccess.Parse(plan, x.selected.Id).Cells.All(c => c.Applied))
                { x.worker.Works = false; x.plugin.Persist(null); }
            };
            Check(RemoteCottages.Capture(actor, true), "Survey actual path terrain and tools before unloaded handover");
            // At 1800 m away the actor should be unloaded, which the next check confirms.
            x.Park(x.origin + new Vector3(1800f, 100f, 0));
            x.plugin.RefreshActors(); yield return new WaitForSeconds(20f);
            Check(!x.plugin.Actors.ContainsKey(x.worker.Id), "Road builder is genuinely unloaded with the player 1800 metres away");
            // Runs game time at 4x. The deadline and polling use real time, so 420 real seconds
            // cap the wait and progress is logged every 3 real seconds.
            Game.FadeTimeScale(4f, 0f);
            float deadline = Time.realtimeSinceStartup + 420f;
            VillageAccessPlan completed;
            do
            {
                completed = VillageAccess.Parse(BackgroundTimber.Resolve(x.selected.Id).GetString("cottage.access"), x.selected.Id);
                File.AppendAllText(Report, "ACCESS " + completed.Cells.Count(c => c.Applied) + "/" + completed.Cells.Count
                    + " " + RemoteCottages.Read(x.worker)?.Status + "\n");
                if (completed.Cells.All(c => c.Applied)) break;
                yield return new WaitForSecondsRealtime(3f);
            } while (Time.realtimeSinceStartup < deadline);
            // Restores time, drops the callback and stops the worker, even when the deadline ran
            // out.
            Game.FadeTimeScale(1f, 0f);
            RemoteCottages.AccessCellCommitted = null;
            x.worker.Works = false; x.plugin.Persist(null);
            Check(completed.Cells.All(c => c.Applied), "Unloaded builder completes the same native path without duplicate loaded work");
            // pendingWork was counted before the loaded step, so total wear equals it; with
            // durability 100 and 5 pending cells, one loaded and four unloaded strokes leave 95.
            Check(Hoe(x.worker).m_durability == hoeBefore - pendingWork,
                "Every newly painted path cell charges owned tool wear exactly once: actual=" + Hoe(x.worker).m_durability
                + " initial=" + hoeBefore + " work=" + pendingWork);
            Check(Heights(completed) == heightsBefore, "Unloaded dirt paths change saved paint without changing any native height");
            // Requires exactly 7 Coins and 3 Stone, each still carrying its worker tag.
            Check(x.worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 7
                && x.worker.Pack.Single(i => i.Prefab == "Stone").Stack == 3
                && FamilyGear.Build(x.worker.Personal.Single(i => i.Prefab == "Coins")).m_customData["access.private"] == x.worker.Id
                && FamilyGear.Build(x.worker.Pack.Single(i => i.Prefab == "Stone")).m_customData["access.owner"] == x.worker.Id,
                "Road work preserves original private Coins and work cargo");
            // Returns to the route, reloads actors and freezes the worker again before checking
            // road recognition and connectivity.
            x.Park(VillageAccess.Point(completed.Points[0]) + Vector3.up * 2f);
            yield return new WaitForSeconds(25f);
            x.plugin.RefreshActors();
            if (x.plugin.Actors.TryGetValue(x.worker.Id, out FamilyActor finalActor)) Freeze(finalActor);
            SceneIndex.Clear();
            Check(completed.Cells.All(c => VillageRoads.At(VillageAccess.Point(c) + Vector3.up * .1f)),
                "Returned native terrain renders and recognises every completed road cell");
            Check(VillageAccess.Inspect(SceneIndex.Get<CottagePlot>().Single(p => p && p.Id == x.selected.Id)),
                "Native complete walking routes still connect the home approach to its village destination");
            // Saves the worker id and baseline fingerprint for the restart phase, persists, waits
            // for saving, then reports and quits.
            x.player.m_customData["village.access.worker"] = x.worker.Id;
            x.player.m_customData["village.access.heights"] = heightsBefore;
            x.plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline(); yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "VILLAGE_ACCESS_NATIVE_PASSED\n"); Application.Quit();
        }
    }
}

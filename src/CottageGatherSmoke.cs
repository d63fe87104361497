/*
 * Drives an in-game smoke run as a coroutine. It checks that a reserved builder gathers Wood from
 * the ground, delivers it and builds, and writes PASS or FAIL lines to a report file beside the
 * game, throwing on the first failure. Run picks a branch from the project record's
 * "dynasties.home.gather.complete" flag. The first pass empties the construction chest, withholds
 * coins, drops finite Wood sources and lets the builder's own brain gather, deliver and build one
 * piece. It then restores the stock, stores the expected counts on the record, saves and quits.
 * The reload pass compares the saved world against those counts, exercises the conversation report
 * and the meal and recovery blockers, then saves and quits. The -dynasties-cottage-gather-repeat
 * argument clears the flag so the first pass runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    // Hosted native proof: a fed, reserved approved builder reports its exact native material/progress
    // blocker, waits when hungry, gathers finite Wood on foot, delivers it, builds, and repeats to
    // completion after relaunch around a finite partial source.
    internal static class CottageGatherSmoke
    {
        /// <summary>
        /// The coroutine spans many frames. An exception thrown by Check stops it at that step, so
        /// later restore and save steps are skipped.
        /// </summary>
        internal static IEnumerator Run()
        {
            var plugin = DynastyPlugin.Instance;
            var fam = plugin.Family;
            var local = Player.m_localPlayer;
            var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-gather-test.txt");
            // The PASS or FAIL line is appended before the throw, so the report always ends with
            // the failing message.
            void Check(bool ok, string message)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
                if (!ok) throw new Exception(message);
            }
            // A zero pickup range keeps the player, who is moved near the site, from collecting
            // the dropped Wood sources.
            local.m_autoPickupRange = 0f;
            local.SetGodMode(true);
            local.SetGhostMode(true);
            // Every actor is frozen: component and brain disabled, target cleared, rigidbody
            // kinematic. The builder alone is re-enabled later for the autonomous walk, so no
            // other actor can touch fixture items.
            foreach (var actor in plugin.Actors.Values)
            {
                actor.enabled = false;
                actor.Brain.enabled = false;
                actor.Brain.ClearTarget();
                actor.GetComponent<Rigidbody>().isKinematic = true;
            }
            // Single throws unless exactly one resident carries this name.
            var per = fam.Residents.Single(p => p.Name == "Material purchase builder");
            var ac = plugin.Actors[per.Id];
            // z is the home project's world record. Its dynasties.home.gather.* keys carry the
            // expected values from the first pass to the reload pass.
            var z = BackgroundTimber.Resolve(per.HomeProject);
            var site = z.GetPosition();
            local.transform.position = site + Vector3.back * 3f;
            local.GetComponent<Rigidbody>().position = local.transform.position;
            float deadline = Time.time + 60f;
            CottagePlot plot = null;
            // Retries once per second for up to 60 seconds, forgetting the indexed CottagePlot set
            // before each wait. If no plot appears, plot stays null and the next Check fails.
            while (!(plot = CottageProcurement.For(ac)) && Time.time < deadline)
            { SceneIndex.Forget<CottagePlot>(); yield return new WaitForSeconds(1f); }
            var procurementPlot = plot;
            Check(procurementPlot, "Load the reserved native material-project fixture.");
            var chest = procurementPlot.GetComponent<Container>().GetInventory();
            // The reload branch runs only when a completed first pass is saved and the repeat
            // argument is absent.
            if (z.GetBool("dynasties.home.gather.complete", false) && !Environment.GetCommandLineArgs().Contains("-dynasties-cottage-gather-repeat"))
            {
                // The progress, chest and pack values are the ones the first pass stored just
                // before saving.
                Check(procurementPlot.Paused && procurementPlot.Progress == z.GetInt("dynasties.home.gather.progress", 0) && VillageRequestRuntime.Count(chest, "Wood") == z.GetInt("dynasties.home.gather.chest", 0), "Restart preserves the gathered-material native piece and exact remaining construction stock.");
                // 2 personal Wood is the whole 2-stack source collected in the first pass. 90
                // coins is the 4 left after withholding 86, plus the 86 given back.
                Check(VillageRequestRuntime.Count(ac.Pack.GetInventory(), "Wood") == z.GetInt("dynasties.home.gather.pack", 0) && VillageRequestRuntime.Count(ac.PersonalInventory, "Wood") == 2 && ac.PersonalCoins == 90 && per.TradeRevision == 1, "Restart preserves protected work cargo, personally gathered goods and unchanged procurement receipts/coins.");
                // The removed id is the whole-source drop's identity; its record must stay gone.
                Check(BackgroundTimber.Resolve(z.GetString("dynasties.home.gather.removed", "")) == null, "Completely collected native source does not reappear after restart.");
                string sourceId = z.GetString("dynasties.home.gather.source", "");
                // Sums the stacks of every valid world drop whose identity matches the partial
                // source: 12 dropped minus 10 gathered leaves 2.
                Check(SceneIndex.Get<ItemDrop>().Where(d =>
                {
                    if (!d) return false;
                    var view = d.GetComponent<ZNetView>();
                    return view != null && view.IsValid() && BackgroundTimber.Identify(view.GetZDO()) == sourceId;
                }).Sum(d => d.m_itemData.m_stack) == 2, "Finite partial source retains exactly its two uncollected world Wood after reload.");
                // Snapshot of ownership, materials, progress and pause state. It is compared after
                // both conversation buttons to prove that reading the report changes nothing.
                string dossierBefore = JsonConvert.SerializeObject(new { per.HomeProject, per.Personal, per.Pack, progress = procurementPlot.Progress, paused = procurementPlot.Paused });
                string report2 = ConstructionReport.Describe(ac);
                Check(report2.Contains("Paused:") && report2.Contains("Private coins: 90") && report2.Contains("pieces standing"), "Builder report explains actual native progress, private funding and pause.");
                local.transform.position = ac.transform.position + Vector3.back;
                local.GetComponent<Rigidbody>().position = local.transform.position;
                var panel = plugin.GetComponent<CompanionConversation>();
                panel.Open(ac);
                // One frame lets the conversation UI build before Button looks up its labels.
                yield return null;
                Button("How is your house coming along?").onClick.Invoke();
                yield return null;
                // The report text must appear verbatim in one text element that is not
                // overflowing.
                Check(GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>().Any(t => t.text == report2 && !t.isTextOverflowing), "Native builder conversation displays the full construction report without clipping.");
                Button("Check construction progress again").onClick.Invoke();
                yield return null;
                Check(JsonConvert.SerializeObject(new { per.HomeProject, per.Personal, per.Pack, progress = procurementPlot.Progress, paused = procurementPlot.Paused }) == dossierBefore, "Reading and refreshing progress leaves ownership, materials, native progress and command reservation unchanged.");
                ConversationSmoke.Capture(GameObject.Find("DynastiesConversation"), "dynasties-construction-report.png");
                panel.Close();
                // The saved values are restored after the blocker checks, so the persisted
                // resident matches what was loaded.
                double savedMeal = per.LastMealDay, savedRelief = per.LastReliefDay, savedRecovery = per.RecoverySeconds;
                // Chest Wood and progress before the blocker checks; neither may change while
                // building is refused.
                int blocked = VillageRequestRuntime.Count(chest, "Wood"), blockedProgress = procurementPlot.Progress;
                ac.transform.position = procurementPlot.transform.position;
                ac.GetComponent<Rigidbody>().position = ac.transform.position;
                // Pause acts as a toggle. The plot loaded paused, so this call resumes it, and the
                // matching call after the checks pauses it again.
                procurementPlot.Pause();
                // Pins the clock to midday and clears the private night flag through reflection,
                // so only the meal and recovery fields vary between the following checks.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
                // A meal day of -100 makes the builder long unfed.
                per.LastMealDay = -100.0;
                Check(!procurementPlot.CanBuild(ac) && !procurementPlot.Build(ac) && VillageRequestRuntime.Count(chest, "Wood") == blocked && procurementPlot.Progress == blockedProgress, "Hungry approved builder defers even fully stocked construction without spending materials.");
                Check(ConstructionReport.Describe(ac).Contains("I need a meal"), "Construction report explains the meal blocker.");
                // Meal and relief set to today make the builder fed; a positive RecoverySeconds
                // alone must still block building.
                per.LastReliefDay = per.LastMealDay = plugin.WorldDays;
                per.RecoverySeconds = 1f;
                Check(!procurementPlot.CanBuild(ac) && !procurementPlot.Build(ac) && VillageRequestRuntime.Count(chest, "Wood") == blocked && procurementPlot.Progress == blockedProgress, "Recovering builder defers stocked construction without spending materials.");
                per.RecoverySeconds = 0f;
                Check(procurementPlot.CanBuild(ac), "Fed recovered builder remains eligible to resume the same saved project.");
                // Re-pauses and restores the meal, relief and recovery fields before saving,
                // keeping the paused state that the reload check expects.
                procurementPlot.Pause(); per.LastMealDay = savedMeal; per.LastReliefDay = savedRelief; per.RecoverySeconds = (float)savedRecovery;
                ac.SavePack(); plugin.Persist();
                Game.instance.SavePlayerProfile(true);
                ZNet.instance.Save(true, false, false);
                File.AppendAllText(report, "CONSTRUCTION_REPORT_PASSED\n");
                File.AppendAllText(report, "COTTAGE_GATHER_RELOAD_PASSED\n");
                // yield break keeps the first-pass code from running in the frames before the quit
                // takes effect.
                Application.Quit();
                yield break;
            }
            // A repeat relaunch starts from a completed world. Fixture-tagged items are stripped
            // from the builder and player, and the flag is cleared so the first pass runs again.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-cottage-gather-repeat"))
            {
                // Relaunch of the gathered partial state: previously gathered fixture items are removed.
                Check(ac.PersonalCoins == 90, "Repeat starts with the completed fixture's restored private funding.");
                foreach (var i in ac.PersonalInventory.GetAllItems().Where(i => i.m_customData.ContainsKey("dynasties.home.gather.fixture")).ToArray()) ac.PersonalInventory.RemoveItem(i);
                foreach (var i in local.GetInventory().GetAllItems().Where(i => i.m_customData.ContainsKey("dynasties.home.gather.fixture")).ToArray()) local.GetInventory().RemoveItem(i);
                z.Set("dynasties.home.gather.complete", false);
            }
            // 4 coins is the balance the first pass leaves between withholding the 86 coins and
            // giving them back.
            int protectedCoins = 4;
            if (ac.PersonalCoins == protectedCoins)
            {
                // Matches the two states a run can stop in with 4 coins: 10 gathered Wood at
                // progress 3, or 2 collected Wood at progress 4. Either way the coins come back
                // and the chest is refilled (18 Wood at progress 4, otherwise 9).
                if ((VillageRequestRuntime.Count(ac.PersonalInventory, "Wood") == 10 && procurementPlot.Progress == 3) || (VillageRequestRuntime.Count(ac.PersonalInventory, "Wood") == 2 && procurementPlot.Progress == 4))
                {
                    foreach (var i in ac.PersonalInventory.GetAllItems().Where(i => i.m_customData.ContainsKey("dynasties.home.gather.fixture")).ToArray()) ac.PersonalInventory.RemoveItem(i);
                    NativePropertyTransfer.Insert(ac.PersonalInventory, FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 86 }));
                    NativePropertyTransfer.Insert(chest, FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = procurementPlot.Progress == 4 ? 18 : 9 }));
                    // Home is reset to the longhouse, undoing the first pass's move of home to the
                    // site.
                    fam.HomeX = fam.Longhouse.X; fam.HomeY = fam.Longhouse.Y; fam.HomeZ = fam.Longhouse.Z;
                }
            }
            // With coins intact at progress 3 and an empty chest, only the 9-Wood chest stock is
            // refilled.
            if (ac.PersonalCoins == 90 && procurementPlot.Progress == 3 && chest.NrOfItems() == 0)
            {
                NativePropertyTransfer.Insert(chest, FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 9 }));
                fam.HomeX = fam.Longhouse.X; fam.HomeY = fam.Longhouse.Y; fam.HomeZ = fam.Longhouse.Z;
            }
            // Removes fixture-tagged cargo from the pack and every tagged world drop. Colliders
            // are disabled first so that physics queries ignore a drop while its destruction is
            // still pending.
            foreach (var i in ac.Pack.GetInventory().GetAllItems().Where(i => i.m_customData.ContainsKey("dynasties.home.gather.fixture")).ToArray()) ac.Pack.GetInventory().RemoveItem(i);
            foreach (var d in SceneIndex.Get<ItemDrop>().Where(d => d && d.m_itemData.m_customData.ContainsKey("dynasties.home.gather.fixture")).ToArray())
            { foreach (var col in d.GetComponentsInChildren<Collider>()) col.enabled = false; ZNetScene.instance.Destroy(d.gameObject); }
            // Clears the panel, social and chore state so the planner later chooses from scratch.
            plugin.Panel = false; ac.SocialUntil = 0f; ac.Chore = ""; ac.ChorePoint = null;
            // Moves the player 12 m to the side of the site, away from the route behind it.
            local.transform.position = site + Vector3.right * 12f;
            local.GetComponent<Rigidbody>().position = local.transform.position;
            // WriteAllText truncates the report, so in the first pass only lines from here on
            // survive.
            File.WriteAllText(report, "Native reserved-builder ground-material gathering.\n");
            // The old home is kept and restored at the end; for the run the site itself is home.
            var home = new Vector3(fam.HomeX, fam.HomeY, fam.HomeZ);
            fam.HomeX = site.x; fam.HomeY = site.y; fam.HomeZ = site.z;
            // Resumes the plot if it is paused, using the toggling Pause.
            if (procurementPlot.Paused) procurementPlot.Pause();
            per.LastReliefDay = per.LastMealDay = plugin.WorldDays;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Records each valid fireplace's fuel, then fills it to maximum and refreshes it
            // through the private UpdateFireplace. The recorded values are written back after the
            // run.
            var fires = SceneIndex.Get<Fireplace>().Where(f => f && f.GetComponent<ZNetView>()?.IsValid() == true)
                .Select(f => (f, f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f))).ToArray();
            foreach (var (f, _) in fires)
            {
                f.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, f.m_maxFuel);
                AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(f, null);
            }
            // Test-only obstruction relocation: drained leftovers from a prior
            // proof must not occupy the deterministic route. Stored pieces and
            // every currently approved project remain untouched.
            for (int obstacle = -4; obstacle >= -7; obstacle--)
                foreach (var hit in Physics.OverlapBox(procurementPlot.Center + procurementPlot.Rotation * new Vector3(-2f, 0f, obstacle) + Vector3.up,
                                                        new Vector3(.6f, .7f, .45f), procurementPlot.Rotation,
                                                        LayerMask.GetMask("piece", "Default", "static_solid"),
                                                        QueryTriggerInteraction.Ignore))
                {
                    // Hits come from four boxes (0.6 × 0.7 × 0.45 half extents) centred 2 m to the
                    // plot's local left, 4 to 7 m toward its back and 1 m up, all rotated with the
                    // plot.
                    var other = hit.GetComponentInParent<CottagePlot>();
                    File.AppendAllText(report, $"OBSTACLE {hit.name} position={hit.transform.position} plot={(bool)other} approved={other?.Approved} same={other==procurementPlot}\n");
                    // Only another unapproved plot with an empty container is moved; approved
                    // projects and stocked pieces stay in place.
                    if (other && other != procurementPlot && !other.Approved && other.GetComponent<Container>().GetInventory().NrOfItems() == 0)
                    {
                        var own = other.GetComponent<ZNetView>().GetZDO();
                        // The original position is stored on the moved plot's own record before it
                        // is shifted 25 m beside the site.
                        own.Set("dynasties.gather.fixture.relocated", other.transform.position);
                        other.transform.position = site + Vector3.right * 25f;
                        own.SetPosition(other.transform.position);
                        // SyncTransforms makes the moved colliders visible to later physics
                        // queries in this frame.
                        Physics.SyncTransforms();
                    }
                }
            // An empty SiteIssue string means the site is clear.
            Check(procurementPlot.SiteIssue() == "", "Loaded project site is physically clear before autonomous collection.");
            // Withhold the fixture's purchased money so only four food coins remain,
            // and empty the construction chest so the builder must gather.
            var originalChest = chest.GetAllItems().Select(i => i.Clone()).ToArray();
            // The clones taken first are added back at the end; the empty chest forces gathering.
            chest.RemoveAll();
            ItemDrop.ItemData withheldMoney = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 86 });
            // Removes 86 coins by shared name. From the expected 90 this leaves the 4 food coins.
            ac.PersonalInventory.RemoveItem(withheldMoney.m_shared.m_name, 86, -1, true);
            // 7 Wood tagged "old-work" is placed in the shared pack. sharedBefore includes it and
            // must be unchanged after gathering.
            ItemDrop.ItemData sharedCargo = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 7 });
            sharedCargo.m_customData["dynasties.home.gather.fixture"] = "old-work";
            ac.Pack.GetInventory().AddItem(sharedCargo);
            int sharedBefore = VillageRequestRuntime.Count(ac.Pack.GetInventory(), "Wood");
            var far = site + Vector3.back * 5f;
            // Ground gives the terrain height 5 m behind the site; the source sits 0.2 m above it.
            CottagePlot.Ground(far, out float ground); far.y = ground + .2f;
            // A 12-Wood partial source. Its identity is stored so the reload pass can count the 2
            // left behind.
            var partial = DropNativeObject(12, "partial", far);
            z.Set("dynasties.home.gather.source", BackgroundTimber.Identify(partial.GetComponent<ZNetView>().GetZDO()));
            // The same stack 15 m overhead stays in the air because its rigidbody is kinematic, so
            // no walking route should reach it.
            var elevated = DropNativeObject(12, "sky", far + Vector3.up * 15f);
            ac.transform.position = site + Vector3.back;
            ac.GetComponent<Rigidbody>().position = ac.transform.position;
            Physics.SyncTransforms();
            // Let every just-added fixture item be indexed as a world source before the native planner samples it.
            yield return new WaitForSeconds(4f);
            Check(CottageProcurement.CanSeek(ac, procurementPlot) && partial.CanPickup(false), "Reserved fed builder has usable native ground supplies despite only four food coins.");
            Check(!Cottage.WalkRoute(ac.transform.position, elevated.transform.position), "Sky source has no complete native walking route.");
            Check(CottageProcurement.GatherTarget(ac, procurementPlot) == partial, "Gather planning selects the reachable real required source and a complete return route.");
            ac.transform.position = partial.transform.position + Vector3.back;
            Physics.SyncTransforms();
            // Fills every empty personal slot with hammers; a full inventory must make Gather
            // refuse and leave all 12 Wood.
            while (ac.PersonalInventory.HaveEmptySlot())
                ac.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Hammer", Stack = 1 }));
            Check(!CottageProcurement.Gather(ac, procurementPlot, partial) && partial.m_itemData.m_stack == 12, "Full private inventory leaves the finite world source intact.");
            foreach (var i in ac.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Hammer").ToArray()) ac.PersonalInventory.RemoveItem(i);
            per.LastMealDay = -100.0;
            Check(!CottageProcurement.Gather(ac, procurementPlot, partial) && partial.m_itemData.m_stack == 12, "Hungry builder defers material collection.");
            per.LastMealDay = plugin.WorldDays;
            // Two Pause calls bracket the paused-project check, leaving the plot unpaused again.
            procurementPlot.Pause();
            Check(!CottageProcurement.Gather(ac, procurementPlot, partial) && partial.m_itemData.m_stack == 12, "Paused project cannot appropriate world supplies.");
            procurementPlot.Pause();
            ac.transform.position = site + Vector3.back;
            ac.GetComponent<Rigidbody>().position = ac.transform.position;
            Physics.SyncTransforms();
            // Zeroes the private _nextChore field through reflection before ChooseChore is called
            // directly.
            AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(ac, 0f);
            ac.ChooseChore();
            Check(ac.Chore == "HomeGather", "Native needs planner selects project-specific gathering when construction has no supplies and food money must be kept.");
            int before = procurementPlot.Progress;
            // Wood cost of the first remaining part's piece; Single requires exactly one Wood
            // entry. With a cost of 4, the chest should end at 10 - 4 = 6.
            int woodCost = ZNetScene.instance.GetPrefab(procurementPlot.Parts[procurementPlot.Remaining()[0]].Prefab).GetComponent<Piece>().m_resources
                .Single(r => r.m_resItem.name == "Wood").m_amount;
            // Only the builder is unfrozen, then the loop waits up to 100 s for progress to rise.
            ac.GetComponent<Rigidbody>().isKinematic = false;
            ac.enabled = true;
            ac.Brain.enabled = true;
            float limit = Time.time + 100f;
            while (procurementPlot.Progress == before && Time.time < limit)
            { yield return new WaitForSeconds(1f); }
            ac.enabled = false;
            ac.Brain.enabled = false;
            ac.Brain.ClearTarget();
            ac.GetComponent<Rigidbody>().isKinematic = true;
            // The DIAG line is written before the check, so a failure still leaves the final state
            // in the report.
            File.AppendAllText(report, $"DIAG progress={procurementPlot.Progress} built={procurementPlot.Built().Length} paused={procurementPlot.Paused} problem={procurementPlot.Problem} site={procurementPlot.SiteIssue()} distance={Vector3.Distance(ac.transform.position, procurementPlot.transform.position)} chore={ac.Chore} source={partial.m_itemData.m_stack} private={VillageRequestRuntime.Count(ac.PersonalInventory, "Wood")} chest={VillageRequestRuntime.Count(chest, "Wood")}\n");
            // Gathering exactly 10 of 12 leaves 2 in the source. All 10 go to the chest, one piece
            // consumes woodCost, and no personal Wood remains.
            Check(procurementPlot.Progress == before + 1 && partial.m_itemData.m_stack == 2 && VillageRequestRuntime.Count(chest, "Wood") == 10 - woodCost && VillageRequestRuntime.Count(ac.PersonalInventory, "Wood") == 0, "Real autonomous walk gathers exactly ten finite Wood, returns and contributes them, then builds one native piece.");
            Check(VillageRequestRuntime.Count(ac.Pack.GetInventory(), "Wood") == sharedBefore && ac.PersonalCoins == 4 && per.TradeRevision == 1, "Construction gathering leaves pre-existing shared work Wood and food coins untouched.");
            // Exercise whole-source collection on a small floor source; its native
            // world record must disappear once the destruction queue is processed.
            var postGatherChest = chest.GetAllItems().Select(i => i.Clone()).ToArray();
            // The chest is cloned and emptied again before the whole-source test; the clones come
            // back with the originals.
            chest.RemoveAll();
            // A 2-Wood source 2 m behind the site, whose identity is kept to confirm removal.
            var fullSource = DropNativeObject(2, "full", site + Vector3.back * 2f);
            string fullId = BackgroundTimber.Identify(fullSource.GetComponent<ZNetView>().GetZDO());
            yield return new WaitForSeconds(4f);
            ac.transform.position = fullSource.transform.position + Vector3.back;
            Physics.SyncTransforms();
            // Gather must succeed and move both Wood items into personal inventory.
            Check(CottageProcurement.Gather(ac, procurementPlot, fullSource) && VillageRequestRuntime.Count(ac.PersonalInventory, "Wood") == 2, "Whole-source collection moves real metadata into personal ownership.");
            float removalDeadline = Time.time + 10f;
            while (BackgroundTimber.Resolve(fullId) != null && Time.time < removalDeadline) yield return new WaitForSeconds(.2f);
            Check(BackgroundTimber.Resolve(fullId) == null, "Whole-source collection removes its native world record after the native destruction queue is processed.");
            // Adds back the original and post-build stock; every AddItem must succeed.
            foreach (var i in originalChest.Concat(postGatherChest)) Check(chest.AddItem(i), "Restore exact original and remaining newly gathered construction stock.");
            // Insert must report all 86 withheld coins placed.
            Check(NativePropertyTransfer.Insert(ac.PersonalInventory, withheldMoney) == 86, "Restore the withheld fixture money without changing purchase receipts.");
            foreach (var (f, v) in fires)
            {
                f.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, v);
                AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(f, null);
            }
            // Only the sky source is removed; the partial source keeps its 2 Wood for the reload
            // check.
            foreach (var col in elevated.GetComponentsInChildren<Collider>()) col.enabled = false;
            ZNetScene.instance.Destroy(elevated.gameObject);
            // This Pause pauses the plot again, and the home saved earlier is restored.
            procurementPlot.Pause(); fam.HomeX = home.x; fam.HomeY = home.y; fam.HomeZ = home.z;
            // These keys are what the reload branch reads to confirm the saved state.
            z.Set("dynasties.home.gather.complete", true);
            z.Set("dynasties.home.gather.progress", procurementPlot.Progress);
            z.Set("dynasties.home.gather.chest", VillageRequestRuntime.Count(chest, "Wood"));
            z.Set("dynasties.home.gather.pack", sharedBefore);
            z.Set("dynasties.home.gather.removed", fullId);
            ac.SavePack();
            fam.Validate();
            plugin.Persist();
            Game.instance.SavePlayerProfile(true);
            ZNet.instance.Save(true, false, false);
            File.AppendAllText(report, "COTTAGE_GATHER_PASSED\n");
            Application.Quit();
        }
        /// <summary>
        /// Single throws unless exactly one button's child text equals the label; each button needs
        /// a TMP_Text child.
        /// </summary>
        internal static Button Button(string name)
            => GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>()
                .Single(b => b.GetComponentInChildren<TMP_Text>().text == name);

        // Native drop path: drops a tagged Wood stack as a native world item
        // and makes its rigidbody kinematic.
        internal static ItemDrop DropNativeObject(int amount, string tag, Vector3 at)
        {
            var item = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = amount });
            // The fixture key lets cleanup find these stacks in inventories and the world, and the
            // tag value tells sources apart.
            item.m_customData["dynasties.home.gather.fixture"] = tag;
            var drop = ItemDrop.DropItem(item, amount, at, Quaternion.identity);
            // A kinematic rigidbody keeps the drop exactly where placed, including the airborne
            // source.
            drop.GetComponent<Rigidbody>().isKinematic = true;
            return drop;
        }

    }
}

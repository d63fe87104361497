/*
 * Runs an in-game fixture coroutine that walks an approved settler home plot through ground
 * levelling, clearing of natural sources and full construction, writing PASS/FAIL lines to a
 * report file beside the executable. Run freezes the existing actors, spawns a fixture adult and
 * scans rings of positions around the gathering point for a plot that passes the approved site
 * check, then drives the actor's normal AI through preparation, clearing and building while
 * checking coins, cargo, tool wear and beds. Terrain bytes that CaptureTerrain records, hidden
 * source objects, created objects and snapshots of every person are written back by EndSmoke in a
 * finally block. LevelTerrain, RestoreTerrain and ReplaceInventory are static helpers that work on
 * the game's terrain compiler and inventories.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

// Native game-loaded controlled-ground fixture for claimed approved-home terrain levelling before construction.
internal static class CottageGroundSmoke
{
    /// <summary>
    /// Yields Unity wait instructions, so it has to be driven as a coroutine. A failed Check inside
    /// the try block throws out of the iterator after EndSmoke has run, so the final passed marker
    /// and Application.Quit are reached only when every check passes.
    /// </summary>
    internal static IEnumerator Run()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState state = plugin.Family;
        // A loaded world with a local player is required, because the player's position seeds the
        // fixture person and is moved around during the search.
        Player player = Player.m_localPlayer;
        // WriteAllText starts a fresh report on each run; every later line, including the Check
        // results, is appended to it.
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-ground-test.txt");
        File.WriteAllText(report, "Native approved-home ground preparation.\n");
        // Logs the outcome with its reason and throws on false, using the reason as the exception
        // message. Unity objects passed in convert to false when they are null or destroyed, which
        // is how the plot search result is tested.
        void Check(bool value, string why) { File.AppendAllText(report, (value ? "PASS " : "FAIL ") + why + "\n"); if (!value) throw new Exception(why); }
        // Every actor that already exists is frozen: its component and brain are disabled, its
        // target and partner are cleared, SocialUntil is pushed to float.MaxValue and its
        // rigidbody becomes kinematic, so physics no longer moves it.
        foreach (FamilyActor existingActor in plugin.Actors.Values)
        {
            existingActor.enabled = false;
            existingActor.Brain.enabled = false;
            existingActor.Brain.ClearTarget();
            existingActor.Chore = "FixtureHold";
            existingActor.SocialPartner = null;
            existingActor.SocialUntil = float.MaxValue;
            existingActor.GetComponent<Rigidbody>().isKinematic = true;
        }
        // The fixture person is placed at the player's position and added to the family state
        // before its actor is created. Its Id keys the actor in plugin.Actors, and the fixtures
        // list lets EndSmoke remove both again.
        Person person = new() { Name = "Ground preparation fixture", Age = 26, X = player.transform.position.x, Y = player.transform.position.y, Z = player.transform.position.z, Works = true, LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays };
        // The 90 private coins pay for the hoe later, and the purchase check requires at least 4
        // to remain. The 7 pack wood serve as prior work cargo whose count must be unchanged after
        // preparation and clearing.
        person.Personal.Add(new PackItem { Prefab = "Coins", Stack = 90 });
        person.Pack.Add(new PackItem { Prefab = "Wood", Stack = 7 });
        state.People.Add(person);
        FamilyActor actor = FamilyActor.Create(person, plugin);
        plugin.Actors[person.Id] = actor;
        actor.enabled = false; actor.Brain.enabled = false; actor.Chore = "FixtureHold"; actor.SocialUntil = float.MaxValue; actor.GetComponent<Rigidbody>().isKinematic = true;
        List<Person> fixtures = new() { person };
        Person prior = actor.Person;
        // The snapshots taken from here on are what EndSmoke writes back: the person's JSON, the
        // history list, cloned inventory items, position, health, the gathering point and the
        // player's position.
        string priorJson = JsonConvert.SerializeObject(prior);
        string[] priorHistory = state.History.ToArray();
        // This check runs before the try block, so a failure here skips EndSmoke.
        Check(state.CanRequestOwnHome(prior), "The manufactured adult fixture is genuinely eligible to request its own home.");
        ItemDrop.ItemData[] priorPrivate = actor.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
        ItemDrop.ItemData[] priorPack = actor.Pack.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
        Vector3 priorPosition = actor.transform.position;
        float priorHealth = actor.Body.GetHealth();
        Vector3 priorHome = plugin.Home;
        Vector3 playerPosition = player.transform.position;
        // Every actor, the new fixture actor included, is keyed by person Id with its serialized
        // person, position and health. ToDictionary throws if two actors share an Id.
        Dictionary<string, (FamilyActor actor, string state, Vector3 position, float health)> priorActors = plugin.Actors.Values.ToDictionary(a => a.Person.Id, a => (a, JsonConvert.SerializeObject(a.Person), a.transform.position, a.Body.GetHealth()));
        // Maps each hidden scene object to its activeSelf flag from before hiding, so EndSmoke can
        // set the flag back.
        Dictionary<GameObject, bool> temporaryWood = new();
        List<GameObject> created = new();
        // Holds the first captured data for each terrain compiler. CaptureTerrain never overwrites
        // an entry, so bytes from before any levelling are the ones restored.
        Dictionary<TerrainComp, byte[]> terrain = new();
        // Stays null until a candidate passes. The search loops test it with Unity's
        // object-to-bool conversion.
        CottagePlot smokePlot = null;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        // Pins the environment clock through its debug fields, and sets the private static night
        // flag to false through reflection.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        try
        {
            // Gives the builder a clean starting point: it works, has no recovery time and has no
            // home project, so Approve can reserve it later.
            prior.Order = "Home"; prior.Works = true; prior.LastMealDay = prior.LastReliefDay = plugin.WorldDays; prior.RecoverySeconds = 0; prior.HomeProject = "";
            actor.Body.SetHealth(actor.Body.GetMaxHealth());
            yield return new WaitForSeconds(5);
            Vector3 ownerHome = Settlement.HomeFor(prior);
            int attempt = 0;
            Dictionary<string, int> reasons = new();
            // At most 9 rings are tried. Ring 0 is the gathering point itself, and rings 1 to 8
            // sit 65 m out in 45° steps; for example ring 3 turns forward by 90° to an offset of
            // (65, 0, 0). The loop stops as soon as a plot is found.
            for (int ring = 0; ring < 9 && !smokePlot; ring++)
            {
                Vector3 offset = ring == 0 ? Vector3.zero : Quaternion.Euler(0, (ring - 1) * 45, 0) * Vector3.forward * 65;
                ownerHome = priorHome + offset;
                // The centre snaps to the ground height when one is found; otherwise it keeps the
                // gathering point's height.
                if (CottagePlot.Ground(ownerHome, out float ownerGround))
                {
                    ownerHome.y = ownerGround;
                }
                // The family's stored home coordinates move to the candidate centre before
                // FamilyHome.Forget is called. EndSmoke puts them back from priorHome.
                state.HomeX = ownerHome.x;
                state.HomeY = ownerHome.y;
                state.HomeZ = ownerHome.z;
                FamilyHome.Forget();
                // Every actor is parked above the candidate centre, each one 0.1 m higher than the
                // last: the first at +3.0 m, the second at +3.1 m, and so on. Each is frozen
                // again, and its saved person position is updated to match.
                int observerPosition = 0;
                foreach (FamilyActor occupiedActor in plugin.Actors.Values)
                {
                    Vector3 observerSpot = ownerHome + new Vector3(0, 3f + observerPosition++ * 0.1f, 0);
                    occupiedActor.transform.position = observerSpot;
                    occupiedActor.GetComponent<Rigidbody>().position = observerSpot;
                    occupiedActor.Person.X = observerSpot.x;
                    occupiedActor.Person.Y = observerSpot.y;
                    occupiedActor.Person.Z = observerSpot.z;
                    occupiedActor.enabled = false;
                    occupiedActor.Brain.enabled = false;
                    occupiedActor.Chore = "FixtureHold";
                    occupiedActor.SocialPartner = null;
                    occupiedActor.SocialUntil = float.MaxValue;
                }
                // The player moves 2 m above the centre, and the coroutine waits 8 seconds before
                // sampling candidates around it.
                player.transform.position = ownerHome + Vector3.up * 2;
                player.GetComponent<Rigidbody>().position = player.transform.position;
                yield return new WaitForSeconds(8);
                // Each ring tries distances of 14 to 38 m in 2 m steps and angles in 10° steps,
                // giving 13 × 36 = 468 candidates. Both loops stop once smokePlot is set.
                for (int distance = 14; distance <= 38 && !smokePlot; distance += 2)
                    for (int angle = 0; angle < 360 && !smokePlot; angle += 10)
                    {
                        CottagePreparationPlan pad;
                        Vector3 location = ownerHome + Quaternion.Euler(0, angle, 0) * Vector3.forward * distance;
                        if (!CottagePlot.Ground(location, out float samplingFloor))
                            continue;
                        // The plot is spawned 0.1 m above the sampled ground. It gets the player
                        // as creator and a fresh plot id, and is turned to face the centre before
                        // the approved site check runs.
                        location.y = samplingFloor + 0.1f;
                        GameObject candidateObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SettlerHomePlot"), location, Quaternion.identity);
                        candidateObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
                        CottagePlot candidate = candidateObject.GetComponent<CottagePlot>();
                        candidate.Data.Set("dynasties.cottage.plot", Guid.NewGuid().ToString("N"));
                        candidate.FaceCenter();
                        string issue = candidate.SiteIssue(true);
                        // Only this exact refusal text triggers artificial levelling. Any other
                        // refusal either skips straight to the tally or, if empty, goes to the
                        // clearance path below.
                        if (issue == "Choose dry ground requiring no more than 1.5 metres of lowering.")
                        {
                            // The string that Survey returns is ignored here; only the plan is
                            // used.
                            CottageGroundPreparation.Survey(candidate, out pad);
                            // The plan is accepted for artificial levelling only if all of these
                            // hold: it has cells, its floor is at least 0.5 m above water level,
                            // its highest original vertex is no more than 3 m above the floor, the
                            // clearance survey is empty, and every cell reports no issue or only
                            // the chest-undermining one.
                            if (pad.Cells.Count > 0 && pad.Floor >= ZoneSystem.instance.m_waterLevel + .5f &&
                                pad.Cells.Max(c => c.Original) - pad.Floor <= 3f &&
                                CottageClearance.Survey(candidate, pad) == "" &&
                                pad.Cells.All(c => {
                                    string gap = CottageGroundPreparation.Issue(candidate, pad, c, false);
                                    return gap == "" || gap == "Lowering here would undermine the construction chest; choose another plot.";
                                }))
                            {
                                // Each clearable source that still resolves to a live scene object
                                // is hidden, and its previous active state is recorded in
                                // temporaryWood.
                                foreach (string source in pad.Clearance)
                                {
                                    ZDO sourceData = BackgroundTimber.Resolve(source);
                                    GameObject sourceObject = sourceData == null ? null : ZNetScene.instance.FindInstance(sourceData.m_uid);
                                    if (sourceObject)
                                    {
                                        temporaryWood[sourceObject] = sourceObject.activeSelf;
                                        sourceObject.SetActive(false);
                                    }
                                }
                                // Record the pre-test surface only after the clearable sources have been hidden.
                                IEnumerator candidateCapture = CaptureTerrain(pad);
                                // The nested capture enumerator is stepped by hand, and each wait
                                // it produces is yielded, so its pauses happen inside this
                                // coroutine.
                                while (candidateCapture.MoveNext())
                                    yield return candidateCapture.Current;
                                // The cells are levelled to pad.Floor, and the plot is moved to
                                // 0.1 m above that floor. Its ZDO position, the physics transforms
                                // and SceneIndex are all refreshed before the site is checked
                                // again.
                                LevelTerrain(pad);
                                candidateObject.transform.position = new Vector3(location.x, pad.Floor + .1f, location.z);
                                candidateObject.GetComponent<ZNetView>().GetZDO().SetPosition(candidateObject.transform.position);
                                Physics.SyncTransforms(); SceneIndex.Clear();
                                // If this re-check still fails, the levelled terrain and hidden
                                // sources stay as they are until EndSmoke restores them from
                                // terrain and temporaryWood.
                                issue = candidate.SiteIssue(true);
                                File.AppendAllText(report, "Controlled native flat fixture prepared with original terrain and natural sources retained for restoration.\n");
                            }
                        }
                        // A site that passes may still need clearance. Its sources are hidden and
                        // the site and survey are checked again. If either check now fails, those
                        // sources are shown again and dropped from temporaryWood.
                        if (issue == "")
                        {
                            issue = CottageGroundPreparation.Survey(candidate, out CottagePreparationPlan surveyFloor);
                            if (issue == "" && surveyFloor.Clearance.Count > 0)
                            {
                                List<GameObject> fixtureWood = new();
                                foreach (string source in surveyFloor.Clearance)
                                {
                                    ZDO sourceData = BackgroundTimber.Resolve(source);
                                    GameObject woodObject = sourceData == null ? null : ZNetScene.instance.FindInstance(sourceData.m_uid);
                                    if (woodObject) { temporaryWood[woodObject] = woodObject.activeSelf; fixtureWood.Add(woodObject); woodObject.SetActive(false); }
                                }
                                SceneIndex.Clear(); Physics.SyncTransforms();
                                issue = candidate.SiteIssue(true);
                                if (issue == "") issue = CottageGroundPreparation.Survey(candidate, out CottagePreparationPlan ignored);
                                if (issue != "") foreach (GameObject woodObject in fixtureWood) { woodObject.SetActive(temporaryWood[woodObject]); temporaryWood.Remove(woodObject); }
                            }
                        }
                        // A passing plot is kept and recorded in created. Each refusal text is
                        // counted in reasons instead.
                        if (issue == "") { smokePlot = candidate; created.Add(candidateObject); }
                        else { reasons[issue] = reasons.TryGetValue(issue, out int count) ? count + 1 : 1; }
                        if (issue != "")
                        {
                            // Colliders are disabled before Destroy, so the rejected plot stops
                            // taking part in collider-based checks of later candidates.
                            foreach (Collider part in candidateObject.GetComponentsInChildren<Collider>()) part.enabled = false;
                            ZNetScene.instance.Destroy(candidateObject);
                        }
                        // After every 12th candidate (12, 24, 36 and so on), SceneIndex is cleared
                        // and one frame is yielded.
                        if (++attempt % 12 == 0)
                        {
                            SceneIndex.Clear();
                            yield return null;
                        }
                    }
            }
            // Writes the refusal tally as text=count pairs joined by "; ".
            File.AppendAllText(report, "Survey refusals: " + string.Join("; ", reasons.Select(k => k.Key + "=" + k.Value)) + "\n");
            Check(smokePlot, "Find a genuinely clear native site with a safe preparation buffer.");
            File.AppendAllText(report, $"Fixture chest={smokePlot.transform.position} gathering={plugin.Home}\n");
            // The chosen plot's surface is surveyed and captured. Compilers already captured
            // during artificial levelling keep their earlier, unlevelled bytes.
            Check(CottageGroundPreparation.Survey(smokePlot, out CottagePreparationPlan originalSurface) == "", "Survey the native terrain vertices before any fixture changes.");
            IEnumerator surfaceCapture = CaptureTerrain(originalSurface);
            while (surfaceCapture.MoveNext())
                yield return surfaceCapture.Current;
            // Mathf.FloorToInt rounds toward negative infinity, so a centre at (10.6, -3.2) gives
            // chest cell (10, -4).
            int chestX = Mathf.FloorToInt(smokePlot.Center.x), chestZ = Mathf.FloorToInt(smokePlot.Center.z);
            // Builds a 2×2 patch of vertices at the chest cell, with its floor 1.1 m above the
            // surveyed floor. LevelTerrain uses that floor as the target height, so this raises a
            // small mound.
            CottagePreparationPlan supported = new()
            {
                Floor = originalSurface.Floor + 1.1f,
                Cells = { new CottageGroundCell { X = chestX, Z = chestZ }, new CottageGroundCell { X = chestX + 1, Z = chestZ },
                    new CottageGroundCell { X = chestX, Z = chestZ + 1 }, new CottageGroundCell { X = chestX + 1, Z = chestZ + 1 } }
            };
            LevelTerrain(supported);
            yield return new WaitForSeconds(2);
            File.AppendAllText(report, "Mound classic=" + smokePlot.SiteIssue(false) + " approved-survey=" + smokePlot.SiteIssue(true) + "\n");
            // The mound has to fail the unapproved site check while passing the approved one.
            Check(smokePlot.SiteIssue(false) != "" && smokePlot.SiteIssue(true) == "", "A real native mound needs preparation but can receive bounded explicit approval.");
            File.AppendAllText(report, "Builder before approval: alive=" + prior.Alive + " age=" + prior.Age + " candidate=" + prior.Candidate + " arrival=" + prior.ArrivalPending + " island=" + prior.IslandId + " project=" + prior.HomeProject + " married=" + state.Married(prior) + " household=" + prior.HouseholdId + " player-member=" + state.PlayerHouseholdMember(prior) + "\n");
            // Approve reserves the builder and saves a preparation plan. After it, nothing has
            // been built yet.
            smokePlot.Approve(prior);
            Check(CottageGroundPreparation.Pending(smokePlot) && prior.BuildingHome && smokePlot.Progress == 0, "Approval saves preparation and reserves the builder before construction.");
            // The plan is read back from saved plot data. First throws if every cell is already
            // applied.
            CottagePreparationPlan approved = CottageGroundPreparation.Read(smokePlot);
            CottageGroundCell firstCell = approved.Cells.First(c => !c.Applied);
            Vector3 workPoint = CottageGroundPreparation.Point(smokePlot);
            actor.transform.position = workPoint;
            actor.GetComponent<Rigidbody>().position = workPoint;
            // Every tool-slot gear entry is removed and the gear is reapplied, so the builder has
            // no hoe. The failed Step must leave the first cell's Worked count at 0 and report a
            // problem that mentions a hoe.
            prior.Gear.RemoveAll(g => g.Slot == "Tool");
            actor.ApplyGear();
            Check(!CottageGroundPreparation.Step(actor, smokePlot) && firstCell.Worked == 0 && smokePlot.Problem.Contains("hoe"), "Missing owned hoe does not alter terrain or advance paid labour.");
            // The supplier holds two hoes tagged through custom data, so it keeps one after
            // selling. The tag is also used to confirm that the bought item is one of these.
            Person supplier = new() { Name = "Preparation hoe supplier fixture", Age = 26, LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays };
            fixtures.Add(supplier);
            state.People.Add(supplier);
            FamilyActor supplierActor = FamilyActor.Create(supplier, plugin);
            plugin.Actors[supplier.Id] = supplierActor;
            supplierActor.enabled = false; supplierActor.Brain.enabled = false; supplierActor.Chore = "FixtureHold"; supplierActor.SocialUntil = float.MaxValue; supplierActor.GetComponent<Rigidbody>().isKinematic = true;
            for (int hoeIndex = 0; hoeIndex < 2; hoeIndex++)
            {
                ItemDrop.ItemData hoe = FamilyGear.Build(new PackItem { Prefab = "Hoe", Stack = 1 });
                hoe.m_customData["dynasties.fixture.hoe"] = "supplier";
                supplierActor.PersonalInventory.AddItem(hoe);
            }
            supplierActor.SavePersonal();
            // The buyer stands 0.7 m to the plot's left and the seller 0.7 m to its right, both
            // 0.8 m forward in the plot's rotated frame. Each is snapped to the ground when ground
            // is found.
            Vector3 buyerSpot = smokePlot.transform.position + smokePlot.Rotation * new Vector3(-0.7f, 0, 0.8f);
            Vector3 sellerSpot = smokePlot.transform.position + smokePlot.Rotation * new Vector3(0.7f, 0, 0.8f);
            if (CottagePlot.Ground(buyerSpot, out float buyerGround)) buyerSpot.y = buyerGround;
            if (CottagePlot.Ground(sellerSpot, out float sellerGround)) sellerSpot.y = sellerGround;
            actor.transform.position = buyerSpot;
            actor.GetComponent<Rigidbody>().position = buyerSpot;
            supplierActor.transform.position = sellerSpot;
            supplierActor.GetComponent<Rigidbody>().position = sellerSpot;
            Physics.SyncTransforms();
            int coinsBeforeTrade = actor.PersonalCoins;
            // The price is read from the supplier's first item before the trade, since both hoes
            // were built the same way.
            int hoePrice = VillageBarter.Price(supplierActor.PersonalInventory.GetAllItems().First());
            File.AppendAllText(report, "Hoe trade allowed=" + CottageProcurement.Allowed(actor, smokePlot) + " distance=" + Vector3.Distance(actor.transform.position, smokePlot.transform.position) + " kind=" + CottageProcurement.RequiredTool(smokePlot) + " buyer-tool=" + VillageBarter.HasTool(actor, "Hoe", 0) + " seller-tools=" + supplierActor.PersonalInventory.GetAllItems().Count + " seller-surplus=" + VillageBarter.Sellable(supplierActor, supplierActor.PersonalInventory.GetAllItems().First()) + "\n");
            Check(CottageProcurement.BuyTool(actor, smokePlot), "The approved builder buys and equips a real missing hoe through private trade.");
            ItemDrop.ItemData boughtHoe = FamilyEquipment.EnsureTool(actor, i => FamilyGear.PrefabName(i) == "Hoe");
            float hoeDurability = boughtHoe.m_durability;
            // Checks that coins are conserved. For example, with a price of 20 the buyer goes from
            // 90 to 70, the seller then holds exactly 20, the buyer still has at least 4, and the
            // seller still has a hoe.
            Check(actor.PersonalCoins == coinsBeforeTrade - hoePrice && supplierActor.PersonalCoins == hoePrice && actor.PersonalCoins >= 4 && VillageBarter.HasTool(supplierActor, "Hoe", 0) && boughtHoe.m_customData["dynasties.fixture.hoe"] == "supplier", "Hoe purchase conserves actual coins, retains food money and the supplier's last tool, and preserves native metadata.");
            actor.transform.position = workPoint;
            actor.GetComponent<Rigidbody>().position = workPoint;
            // The work terrain's data is copied on its own, outside the terrain dictionary, so the
            // cultivation paint below can be undone straight away.
            TerrainComp workTerrain = Heightmap.FindHeightmap(workPoint).GetAndCreateTerrainCompiler();
            byte[] workTerrainData = (byte[])workTerrain.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_TCData, null).Clone();
            TerrainOp.Settings cultivate = new()
            {
                m_paintCleared = true,
                m_paintType = TerrainModifier.PaintType.Cultivate,
                m_paintRadius = 1.5f,
                m_paintHeightCheck = false
            };
            // The private DoOperation applies a cultivate paint with a 1.5 m radius at the work
            // point, and the heightmap is regenerated so the preparation checks see it.
            AccessTools.Method(typeof(TerrainComp), "DoOperation").Invoke(workTerrain, new object[] { workPoint, Vector3.zero, cultivate });
            Heightmap.FindHeightmap(workPoint).Regenerate();
            yield return new WaitForSeconds(.5f);
            string farmIssue = CottageGroundPreparation.Issue(smokePlot, approved, firstCell, true);
            bool farmBlocked = !CottageGroundPreparation.Step(actor, smokePlot);
            // The terrain is restored and regenerated before the results are checked, so a failed
            // check still leaves this area unpainted.
            RestoreTerrain(workTerrain, workTerrainData);
            Heightmap.FindHeightmap(workPoint).Regenerate();
            // A fresh read confirms that the first unapplied cell did no labour, and the hoe's
            // durability must equal the value recorded after the purchase.
            Check(farmIssue.Contains("farms") && farmBlocked && boughtHoe.m_durability == hoeDurability && CottageGroundPreparation.Read(smokePlot).Cells.First(c => !c.Applied).Worked == 0, "Real cultivated ground blocks preparation without spending hoe durability or labour.");
            // A wood floor piece placed 0.5 m above the work point must be reported as an
            // obstacle. Its colliders are disabled and it is destroyed before the check runs.
            GameObject obstacle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), workPoint + Vector3.up * .5f, Quaternion.identity);
            created.Add(obstacle);
            obstacle.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            Physics.SyncTransforms();
            string obstacleIssue = CottageGroundPreparation.Issue(smokePlot, approved, firstCell, true);
            bool obstacleBlocked = !CottageGroundPreparation.Step(actor, smokePlot);
            foreach (Collider part in obstacle.GetComponentsInChildren<Collider>()) part.enabled = false;
            ZNetScene.instance.Destroy(obstacle);
            Check(obstacleIssue.Contains("obstacle") && obstacleBlocked && boughtHoe.m_durability == hoeDurability, "A new native structure blocks preparation without spending the owned tool.");
            // Twelve raspberries are added to the private inventory and saved. The coin and pack
            // wood counts read next are the values that must still hold after preparation and
            // clearing.
            actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 12 }));
            actor.SavePersonal();
            int expectedActorCoins = actor.PersonalCoins;
            int expectedPackWood = VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood");
            // The actor is put 2 m behind the plot in world space, its physics are unfrozen and
            // its chore, travel and social state are reset, so its own AI picks up the saved
            // preparation.
            actor.transform.position = smokePlot.transform.position + Vector3.back * 2;
            actor.GetComponent<Rigidbody>().position = actor.transform.position;
            actor.GetComponent<Rigidbody>().isKinematic = false;
            actor.Chore = ""; actor.ChorePoint = null; actor.ResetTravel(); actor.SocialUntil = 0; actor.SocialPartner = null;
            actor.enabled = true; actor.Brain.enabled = true;
            // Gives the work 600 seconds of real time. reportDue starts at 0, so the first loop
            // pass writes a TICK line at once, and later ones follow every 10 seconds.
            float preparationDeadline = Time.realtimeSinceStartup + 600, reportDue = 0;
            while (CottageGroundPreparation.Pending(smokePlot) && Time.realtimeSinceStartup < preparationDeadline)
            {
                if (Time.realtimeSinceStartup >= reportDue)
                {
                    reportDue = Time.realtimeSinceStartup + 10;
                    CottagePreparationPlan progress = CottageGroundPreparation.Read(smokePlot);
                    File.AppendAllText(report, "TICK cells=" + progress.Cells.Count(c => c.Applied) + "/" + progress.Cells.Count + " chore=" + actor.Chore + " position=" + actor.transform.position + " status=" + actor.WorkStatus + " problem=" + smokePlot.Problem + "\n");
                }
                yield return new WaitForSeconds(.2f);
            }
            // The actor is frozen again before any assertion, so its AI stops changing the plot
            // while the checks run.
            actor.enabled = false; actor.Brain.enabled = false; actor.Brain.ClearTarget(); actor.GetComponent<Rigidbody>().isKinematic = true;
            CottagePreparationPlan prepared = CottageGroundPreparation.Read(smokePlot);
            Check(!CottageGroundPreparation.Pending(smokePlot) && prepared.Cells.All(c => c.Applied), "Normal native NPC movement and work complete the saved approved ground preparation.");
            Check(smokePlot.SiteIssue(false) == "" && smokePlot.Progress == 0 && actor.PersonalCoins == expectedActorCoins && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood") == expectedPackWood, "Prepared terrain passes the actual building check without spending construction recipes, private money or prior work cargo.");
            Check(FamilyEquipment.EnsureTool(actor, i => FamilyGear.PrefabName(i) == "Hoe").m_durability < hoeDurability, "Actual preparation consumes owned native hoe durability.");
            // The raw saved data under cottage.preparation is deserialized directly, apart from
            // Read, to check the stored plan itself.
            CottagePreparationPlan restored = JsonConvert.DeserializeObject<CottagePreparationPlan>(smokePlot.Data.GetString("cottage.preparation", ""));
            Check(restored.Valid && restored.Cells.All(c => c.Applied), "Saved completed preparation is valid and cannot repeat work after reload.");

            // Clear the exact plot, retain its saved orientation, and exercise finite real native clearing.
            Vector3 plotPosition = smokePlot.transform.position; Quaternion plotRotation = smokePlot.Rotation; float plotYaw = plotRotation.eulerAngles.y; Vector3 plotCenter = smokePlot.Center;
            foreach (Collider part in smokePlot.GetComponentsInChildren<Collider>()) part.enabled = false;
            ZNetScene.instance.Destroy(smokePlot.gameObject); SceneIndex.Clear();
            // The builder's home project is cleared before the second Approve call below.
            prior.HomeProject = "";
            GameObject replacement = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SettlerHomePlot"), plotPosition, Quaternion.identity);
            created.Add(replacement);
            replacement.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            smokePlot = replacement.GetComponent<CottagePlot>();
            smokePlot.Data.Set("dynasties.cottage.plot", Guid.NewGuid().ToString("N"));
            // The old yaw is written under cottage.yaw before the replacement's Rotation is used
            // to place the tree, stump and boulder.
            smokePlot.Data.Set("cottage.yaw", plotYaw);
            GameObject tree = ZNetScene.instance.GetPrefab("Beech1");
            Check(tree && tree.GetComponent<TreeBase>(), "Use the actual native natural beech prefab for the clearance fixture.");
            // In the plot's frame, the tree sits 1 m left of centre, the stump at (1, 0, -1.5) and
            // the boulder at (1.7, 0, 1.7). Each is dropped to the sampled ground height.
            Vector3 treePoint = plotCenter + smokePlot.Rotation * new Vector3(-1, 0, 0);
            CottagePlot.Ground(treePoint, out float treeG);
            treePoint.y = treeG;
            GameObject naturalTree = UnityEngine.Object.Instantiate(tree, treePoint, Quaternion.identity); created.Add(naturalTree);
            Vector3 stumpPoint = plotCenter + smokePlot.Rotation * new Vector3(1, 0, -1.5f);
            CottagePlot.Ground(stumpPoint, out float stumpG);
            stumpPoint.y = stumpG;
            // The stump comes from the beech prefab's own stub prefab.
            GameObject stump = UnityEngine.Object.Instantiate(tree.GetComponent<TreeBase>().m_stubPrefab, stumpPoint, Quaternion.identity); created.Add(stump);
            // Prefers rock4 if it passes the small-boulder test. Otherwise it takes the first
            // prefab with a MineRock5 that passes that test.
            GameObject smallBoulder = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && p.GetComponent<MineRock5>() && IslandSettlements.SmallBoulder(p.GetComponent<MineRock5>()) && p.name == "rock4");
            if (!smallBoulder) smallBoulder = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && p.GetComponent<MineRock5>() && IslandSettlements.SmallBoulder(p.GetComponent<MineRock5>()));
            Check(smallBoulder, "Use an actual native small stone-only boulder.");
            Vector3 rockPoint = plotCenter + smokePlot.Rotation * new Vector3(1.7f, 0, 1.7f);
            CottagePlot.Ground(rockPoint, out float rockG);
            rockPoint.y = rockG;
            GameObject boulder = UnityEngine.Object.Instantiate(smallBoulder, rockPoint, Quaternion.identity); created.Add(boulder);
            yield return new WaitForSeconds(2);
            Physics.SyncTransforms(); SceneIndex.Clear();
            // The same tree is first flagged as planted, which must make the approved check
            // refuse, and is then unflagged, which must let it pass.
            naturalTree.GetComponent<ZNetView>().GetZDO().Set("dynasties.tree.planted", true);
            Check(smokePlot.SiteIssue(true) != "", "Approval protects a planted native tree even inside the proposed home.");
            naturalTree.GetComponent<ZNetView>().GetZDO().Set("dynasties.tree.planted", false);
            string clearingIssue = smokePlot.SiteIssue(true);
            File.AppendAllText(report, "Clearing survey: " + clearingIssue + "\n");
            Check(clearingIssue == "", "Explicit approval can include the exact natural tree and bounded stone boulder.");
            smokePlot.Approve(prior);
            CottagePreparationPlan clearing = CottageGroundPreparation.Read(smokePlot);
            // The clearance list must hold exactly the tree, the stump and the boulder.
            Check(clearing.Clearance.Count == 3 && CottageClearance.Pending(smokePlot), "Approval saves exactly the three manufactured native sources before work.");
            Vector3 clearingPoint = CottageClearance.Point(smokePlot, actor.transform.position);
            actor.transform.position = clearingPoint;
            actor.GetComponent<Rigidbody>().position = clearingPoint;
            // At this point the actor owns only the hoe, so clearing has to fail with a problem
            // that mentions an owned tool.
            Check(!CottageClearance.Step(actor, smokePlot) && smokePlot.Problem.Contains("owned"), "Clearing requires an actual owned work tool and preserves the native sources when missing.");
            actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "AxeStone", Stack = 1 }));
            actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "PickaxeAntler", Stack = 1 }));
            actor.SavePersonal();
            Inventory chest = smokePlot.GetComponent<Container>().GetInventory();
            // Every chest slot is filled with a 999-coin stack at an explicit grid position. The
            // items are added straight to the item list, not through AddItem. The full chest must
            // then block clearing without wearing the axe or removing the tree.
            for (int row = 0; row < chest.GetHeight(); row++)
                for (int column = 0; column < chest.GetWidth(); column++)
                {
                    ItemDrop.ItemData filler = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 999 });
                    filler.m_gridPos = new Vector2i(column, row);
                    chest.GetAllItems().Add(filler);
                }
            ItemDrop.ItemData axe = FamilyEquipment.EnsureTool(actor, i => VillageBarter.ToolKind(i) == "Axe");
            float axeDurability = axe.m_durability;
            Check(!CottageClearance.Step(actor, smokePlot) && axe.m_durability == axeDurability && naturalTree, "A full construction chest blocks finite clearing without tool wear or deleting the source.");
            chest.RemoveAll();
            // This time the actor starts 2 m behind the plot in the plot's own rotated frame.
            actor.transform.position = smokePlot.transform.position + smokePlot.Rotation * Vector3.back * 2;
            actor.GetComponent<Rigidbody>().position = actor.transform.position;
            actor.GetComponent<Rigidbody>().isKinematic = false;
            actor.Chore = ""; actor.ChorePoint = null; actor.ResetTravel();
            actor.enabled = true; actor.Brain.enabled = true;
            preparationDeadline = Time.realtimeSinceStartup + 600; reportDue = 0;
            // Waits until neither clearing nor ground preparation is pending, or until 600 seconds
            // of real time pass.
            while ((CottageClearance.Pending(smokePlot) || CottageGroundPreparation.Pending(smokePlot)) && Time.realtimeSinceStartup < preparationDeadline)
            {
                if (Time.realtimeSinceStartup >= reportDue)
                {
                    reportDue = Time.realtimeSinceStartup + 10;
                    File.AppendAllText(report, "CLEAR chore=" + actor.Chore + " position=" + actor.transform.position + " problem=" + smokePlot.Problem + "\n");
                }
                yield return new WaitForSeconds(.2f);
            }
            actor.enabled = false; actor.Brain.enabled = false; actor.Brain.ClearTarget(); actor.GetComponent<Rigidbody>().isKinematic = true;
            // Destroyed Unity objects compare as false, so this confirms that the tree, stump and
            // boulder were all removed.
            Check(!CottageClearance.Pending(smokePlot) && !naturalTree && !boulder && !stump, "Normal native NPC movement and owned tools clear the exact finite tree, stump and boulder.");
            Check(VillageRequestRuntime.Count(chest, "Wood") > 0 && VillageRequestRuntime.Count(chest, "Stone") > 0 && smokePlot.Progress == 0 && actor.PersonalCoins == expectedActorCoins && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood") == expectedPackWood, "Native clearing loot reaches the construction chest while preserving private money, prior work cargo and unspent building recipes.");
            Check(FamilyEquipment.EnsureTool(actor, i => VillageBarter.ToolKind(i) == "Axe").m_durability < axeDurability, "Clearing consumes the actual owned axe's durability.");
            Check(smokePlot.SiteIssue(false) == "", "The cleared and prepared home now passes the actual construction-site check.");
            // Fills each recipe shortfall for the unbuilt parts. For example, if 40 wood are
            // needed and clearing left 12 in the chest, 28 are inserted, and Insert must report
            // exactly 28.
            foreach (KeyValuePair<string, int> missing in Cottage.Cost(smokePlot.Remaining().Select(i => smokePlot.Parts[i]), true))
            {
                int need = Math.Max(0, missing.Value - VillageRequestRuntime.Count(chest, missing.Key));
                if (need > 0)
                {
                    ItemDrop.ItemData stock = FamilyGear.Build(new PackItem { Prefab = missing.Key, Stack = need });
                    Check(NativePropertyTransfer.Insert(chest, stock) == need, "Stock the exact native " + missing.Key + " recipe shortfall for the manufactured home.");
                }
            }
            actor.Chore = ""; actor.ChorePoint = null; actor.ResetTravel(); actor.enabled = true; actor.Brain.enabled = true;
            actor.GetComponent<Rigidbody>().isKinematic = false;
            // Construction gets 480 seconds of real time and writes a BUILD line every 15 seconds.
            // The loop also stops early if the plot pauses.
            preparationDeadline = Time.realtimeSinceStartup + 480; reportDue = 0;
            while (!smokePlot.Completed && !smokePlot.Paused && Time.realtimeSinceStartup < preparationDeadline)
            {
                if (Time.realtimeSinceStartup >= reportDue)
                {
                    reportDue = Time.realtimeSinceStartup + 15;
                    File.AppendAllText(report, "BUILD " + smokePlot.Progress + "/" + smokePlot.Parts.Length + " status=" + actor.WorkStatus + " problem=" + smokePlot.Problem + "\n");
                }
                yield return new WaitForSeconds(.2f);
            }
            actor.enabled = false; actor.Brain.enabled = false; actor.Brain.ClearTarget(); actor.GetComponent<Rigidbody>().isKinematic = true;
            // Requires every part to be built, the builder's home to be this plot and the
            // builder's reservation to be released.
            Check(smokePlot.Completed && smokePlot.Built().Length == smokePlot.Parts.Length && state.HomeOf(prior)?.Id == smokePlot.Id && !prior.BuildingHome, "Normal native construction finishes all 88 pieces, passes warm-bed and walking inspection and releases commands on the prepared and cleared ground.");
            HouseholdSite finishedHome = state.HomeOf(prior);
            // The finished home must list four beds, and each one must resolve to a bed that
            // FamilyHome.CanSleep accepts.
            Check(finishedHome.Beds.Count == 4 && finishedHome.Beds.All(b => FamilyHome.CanSleep(Settlement.ResolveBed(b))), "The prepared home has four actual warm sheltered usable native beds.");
        }
        finally { EndSmoke(); }
        // Reached only when every check passed, because any exception has already left the
        // coroutine after the finally block.
        File.AppendAllText(report, "COTTAGE_GROUND_PREPARATION_PASSED\n");
        Application.Quit();

        // Runs from the finally block and undoes the run in a fixed order. It freezes the actor,
        // resets the home coordinates and the player, then restores terrain. Next it removes built
        // pieces, created objects and hidden sources, and writes back every person, inventory and
        // position. Last it removes the fixtures, resets history and persists.
        void EndSmoke()
        {
            actor.enabled = false;
            actor.Brain.enabled = false;
            actor.Brain.ClearTarget();
            actor.GetComponent<Rigidbody>().isKinematic = true;
            state.HomeX = priorHome.x;
            state.HomeY = priorHome.y;
            state.HomeZ = priorHome.z;
            player.transform.position = playerPosition;
            player.GetComponent<Rigidbody>().position = playerPosition;
            // Every captured compiler that still exists gets its saved bytes back and its
            // heightmap regenerated.
            foreach (KeyValuePair<TerrainComp, byte[]> entry in terrain)
                if (entry.Key)
                {
                    RestoreTerrain(entry.Key, entry.Value);
                    Heightmap.FindHeightmap(entry.Key.transform.position)?.Regenerate();
                }
            // Built pieces of the current plot are destroyed and its household record is dropped
            // by Id. The plot object itself is removed through created.
            if (smokePlot)
            {
                foreach (Piece part in smokePlot.Built())
                    if (part)
                        ZNetScene.instance.Destroy(part.gameObject);
                state.Homes.RemoveAll(site => site.Id == smokePlot.Id);
            }
            foreach (GameObject generated in created)
                if (generated)
                    ZNetScene.instance.Destroy(generated);
            // Each hidden source gets back the active flag recorded before it was hidden.
            foreach (KeyValuePair<GameObject, bool> source in temporaryWood)
                if (source.Key) source.Key.SetActive(source.Value);
            // Each snapshot person is deserialized and its public fields are copied into the
            // matching object in state.People, so that object stays the same instance. Properties
            // are not copied.
            foreach ((FamilyActor restoredActor, string restoredState, Vector3 restoredPosition, float restoredHealth) in priorActors.Values)
            {
                Person restored = JsonConvert.DeserializeObject<Person>(restoredState);
                Person target = state.People.FirstOrDefault(p => p.Id == restored.Id);
                if (target != null)
                    foreach (System.Reflection.FieldInfo field in typeof(Person).GetFields())
                        field.SetValue(target, field.GetValue(restored));
                if (restoredActor)
                {
                    restoredActor.transform.position = restoredPosition;
                    restoredActor.GetComponent<Rigidbody>().position = restoredPosition;
                    restoredActor.Body.SetHealth(restoredHealth);
                    restoredActor.ApplyGear();
                }
            }
            // The fixture actor's inventories are replaced with the cloned snapshots before
            // SavePersonal and SavePack store them.
            ReplaceInventory(actor.PersonalInventory, priorPrivate);
            ReplaceInventory(actor.Pack.GetInventory(), priorPack);
            // The builder's public fields are overwritten from its own first snapshot, and then
            // its gear, saved inventories, health and position are reapplied.
            Person originalState = JsonConvert.DeserializeObject<Person>(priorJson);
            foreach (FieldInfo field in typeof(Person).GetFields())
                field.SetValue(prior, field.GetValue(originalState));
            actor.ApplyGear(); actor.SavePersonal(); actor.SavePack();
            actor.Body.SetHealth(priorHealth);
            actor.transform.position = priorPosition;
            actor.GetComponent<Rigidbody>().position = priorPosition;
            // Each fixture person is removed from the state along with every bond whose A or B is
            // its Id. Its actor is despawned if it still exists, and its key is dropped from
            // plugin.Actors.
            foreach (Person fixture in fixtures)
            {
                state.People.Remove(fixture);
                state.Bonds.RemoveAll(b => b.A == fixture.Id || b.B == fixture.Id);
                if (plugin.Actors.TryGetValue(fixture.Id, out FamilyActor fixtureActor) && fixtureActor)
                    fixtureActor.Despawn();
                plugin.Actors.Remove(fixture.Id);
            }
            state.History.Clear();
            state.History.AddRange(priorHistory);
            FamilyHome.Forget();
            SceneIndex.Clear();
            // Persist runs last, so the saved state is the restored one.
            plugin.Persist();
        }

        // Gathers the heightmaps near each cell by probing a 3×3 grid 0.02 m apart around the
        // vertex, so a vertex on a map border registers the maps on each side. A compiler that was
        // already captured is skipped. For each new one, the coroutine waits 0.2 seconds, calls
        // the private Save(false) and stores a copy of the ZDO terrain bytes in terrain.
        IEnumerator CaptureTerrain(CottagePreparationPlan plan)
        {
            HashSet<Heightmap> maps = new();
            foreach (CottageGroundCell cell in plan.Cells)
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                        maps.Add(Heightmap.FindHeightmap(new Vector3(cell.X + x * .02f, plan.Floor, cell.Z + z * .02f)));
            foreach (Heightmap map in maps)
            {
                TerrainComp compiler = map.GetAndCreateTerrainCompiler();
                if (terrain.ContainsKey(compiler)) continue;
                yield return new WaitForSeconds(.2f);
                AccessTools.Method(typeof(TerrainComp), "Save").Invoke(compiler, new object[] { false });
                terrain[compiler] = (byte[])compiler.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_TCData, null).Clone();
            }
        }
    }

    /// <summary>
    /// Writes the given bytes back into the compiler's ZDO terrain data, then calls the private
    /// Load so the compiler reads them in again. Callers regenerate the heightmap afterwards.
    /// </summary>
    internal static void RestoreTerrain(TerrainComp compiler, byte[] bytes)
    {
        compiler.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_TCData, bytes);
        AccessTools.Method(typeof(TerrainComp), "Load").Invoke(compiler, Array.Empty<object>());
    }

    /// <summary>
    /// Moves each cell vertex to plan.Floor with a level operation of radius 0.01. The operation
    /// runs on every heightmap the 3×3 probe finds, so a border vertex is levelled on each map that
    /// shares it. Each touched map is regenerated once after all cells are done.
    /// </summary>
    internal static void LevelTerrain(CottagePreparationPlan plan)
    {
        HashSet<Heightmap> maps = new();
        TerrainOp.Settings settings = new()
        {
            m_level = true,
            m_square = false,
            m_levelRadius = .01f,
            m_levelOffset = 0,
            m_paintCleared = false
        };
        foreach (CottageGroundCell cell in plan.Cells)
        {
            HashSet<Heightmap> cellMaps = new();
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    cellMaps.Add(Heightmap.FindHeightmap(new Vector3(cell.X + x * .02f, plan.Floor, cell.Z + z * .02f)));
            foreach (Heightmap map in cellMaps)
            {
                maps.Add(map);
                AccessTools.Method(typeof(TerrainComp), "DoOperation").Invoke(map.GetAndCreateTerrainCompiler(), new object[] { new Vector3(cell.X, plan.Floor, cell.Z), Vector3.zero, settings });
            }
        }
        foreach (Heightmap map in maps)
            map.Regenerate();
    }

    /// <summary>
    /// Empties the inventory and then adds each given item with AddItem; an empty array leaves the
    /// inventory empty.
    /// </summary>
    internal static void ReplaceInventory(Inventory inventory, ItemDrop.ItemData[] goods)
    {
        inventory.RemoveAll();
        foreach (ItemDrop.ItemData item in goods)
            inventory.AddItem(item);
    }
}

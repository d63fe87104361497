/*
 * When an isolated-test flag is set, runs a validation coroutine that freezes the player and
 * family actors, pins the time of day, and drives one two-person household through funded jobs and
 * child planning. Each result is appended as a PASS or FAIL line to a report file in the game
 * root. Run takes one of three paths: a warmth fixture that only logs fireplace and bed
 * diagnostics; a restart pass that checks a child whose id an earlier launch stored in the
 * player's custom data; or a first pass that posts and settles household jobs, then plans and
 * births a child and persists it. The local helpers share the captured `posted` variable:
 * ValidationPostRequest sets it, and the steps after it read it.
 */
using BepInEx;
using HarmonyLib;
using Splatform;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor {
    static class HouseholdEconomyValidation {
        /// <summary>
        /// The path is rebuilt on every access. Nothing here clears the file, so lines from
        /// successive launches pile up in the same report.
        /// </summary>
        static string Report => Path.Combine(Paths.GameRootPath, "household-economy-validation.txt");

        /// <summary>
        /// The PASS or FAIL line is written before the throw, so the failing reason is in the
        /// report even though the exception stops the coroutine. No later step runs after a failed
        /// check.
        /// </summary>
        static void Check(bool ok, string why) {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n");
            if (!ok) throw new InvalidOperationException(why);
        }

        /// <summary>
        /// A Unity coroutine. WaitForSeconds yields give the game time to simulate, and yielded
        /// IEnumerators run as nested coroutines that finish before Run continues.
        /// </summary>
        internal static IEnumerator Run() {
            // Without the isolated-test flag the coroutine ends at once, and nothing below touches
            // the world.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var dg = DynastyPlugin.Instance;
            var f = dg.Family;
            var player = Player.m_localPlayer;
            // God and ghost mode keep the observing player out of the fixture. A zero pickup range
            // stops the player from picking up the berries and wood spawned later, which the
            // worker must gather.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0f;
            // Everyone except the active person is told to stay, so other family members do not
            // walk into the fixture.
            foreach (var p in f.People.Where(p => p.Id != f.ActiveId)) p.Order = "Stay";
            // Each actor's own updates, brain and body are switched off and its rigidbody made
            // kinematic. From here on, actors move only when MoveActor sets their position.
            foreach (var actor in dg.Actors.Values) {
                actor.enabled = false;
                actor.Brain.enabled = false;
                actor.Body.enabled = false;
                actor.GetComponent<Rigidbody>().isKinematic = true;
            }
            // The debug time of day is pinned, and the private static night flag is forced false
            // by reflection. Logic that checks for night then sees day for the whole run.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Single throws unless exactly one person has each name, so the fixture needs both
            // named family members to exist exactly once.
            var first = f.People.Single(p => p.Name == "Autonomous starter builder");
            var second = f.People.Single(p => p.Name == "Autonomous family partner");
            var home = f.HomeOf(first);
            var center = Settlement.Position(home);
            // The rigidbody position is set along with the transform so physics does not put the
            // player back at the old spot.
            player.transform.position = center + Vector3.back * 8f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            // The 20-second wait lets the area around the new player position load before any
            // lookups.
            yield return new WaitForSeconds(20f);
            // The actors are refreshed and the scene index cleared after the long wait, so later
            // SceneIndex.Get calls can see the objects that loaded near the home.
            dg.RefreshActors();
            SceneIndex.Clear();
            // This command-line switch selects the warmth-only fixture. It skips every job and
            // growth step and goes straight to the remote housing validation.
            var housingFixture = Environment.GetCommandLineArgs().Contains("-dynasties-household-warmth");
            if (housingFixture) {
                // Each fireplace the household may use is logged, with its fuel, state, burning
                // flag and private blocked flag read by reflection, and then filled to its maximum
                // fuel.
                foreach (var fireplace in SceneIndex.Get<Fireplace>().Where(h => h && HouseholdRequests.TargetAllowed(home, h))) {
                    var zdo = fireplace.GetComponent<ZNetView>().GetZDO();
                    File.AppendAllText(Report, "FIRE before pos=" + fireplace.transform.position + " fuel=" + zdo.GetFloat(ZDOVars.s_fuel, 0f) + " state=" + zdo.GetInt(ZDOVars.s_state, 1) + " burning=" + fireplace.IsBurning() + " blocked=" + AccessTools.Field(typeof(Fireplace), "m_blocked").GetValue(fireplace) + "\n");
                    zdo.Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
                }
                // After a 10-second wait the same fireplaces are logged again, so the report shows
                // whether filling the fuel lit them.
                yield return new WaitForSeconds(10f);
                foreach (var fireplace in SceneIndex.Get<Fireplace>().Where(h => h && HouseholdRequests.TargetAllowed(home, h))) {
                    var zdo = fireplace.GetComponent<ZNetView>().GetZDO();
                    File.AppendAllText(Report, "FIRE after pos=" + fireplace.transform.position + " fuel=" + zdo.GetFloat(ZDOVars.s_fuel, 0f) + " state=" + zdo.GetInt(ZDOVars.s_state, 1) + " burning=" + fireplace.IsBurning() + " blocked=" + AccessTools.Field(typeof(Fireplace), "m_blocked").GetValue(fireplace) + "\n");
                }
                // For each bed that resolves, the report records the cover and roof at its spawn
                // point and whether the bed sits inside a heat effect area.
                foreach (var fixture in home.Beds) {
                    var bed = Settlement.ResolveBed(fixture);
                    if (!bed) continue;
                    Cover.GetCoverForPoint(bed.GetSpawnPoint(), out float cover, out bool roof, 0.5f);
                    File.AppendAllText(Report, "BED diagnostic " + bed.transform.position + " cover=" + cover + " roof=" + roof + " heat=" + EffectArea.IsPointInsideArea(bed.transform.position, EffectArea.Type.Heat, 0f) + "\n");
                }
                // Hands off to the remote housing validation and ends. None of the household
                // economy checks run on this path.
                yield return RemoteHousingValidation.Run();
                yield break;
            }

            // A second launch verifies the child planned by the previous run.
            string childId;
            // This key is written near the end of the first pass, just before the game state is
            // persisted, so finding it means this is the later launch.
            if (player.m_customData.TryGetValue("household.economy.child", out childId)) {
                var child = f.People.Single(p => p.Id == childId);
                // Either parent order is accepted, as long as the two parents are the named
                // couple.
                Check(child.ParentA == second.Id && child.ParentB == first.Id || child.ParentA == first.Id && child.ParentB == second.Id, "Autonomously planned child's stable identity and parents survive restart");
                // A count of three occupants means the two parents plus the child.
                Check(child.HouseholdId == home.Id && f.Occupants(home).Count() == 3, "Child remains in the parents' verified home after restart");
                // HouseholdGrowth.Check can itself plan a pregnancy, so a false result here
                // confirms that calling it again created nothing new.
                Check(!f.HouseholdPregnancies.Any(p => p.Home == home.Id) && !HouseholdGrowth.Check(home), "Completed birth cannot replay or immediately create another pregnancy");
                // A full first pass completes Cook, Delivery (twice), Refuel and Repair jobs,
                // which is four distinct tasks. This check needs at least three of them completed
                // and owned by the first parent.
                Check(f.Requests.Where(q => q.Employer == first.Id && q.Purpose == "Household" && q.State == "Completed").Select(q => q.Task).Distinct().Count() >= 3, "Household service ownership and settled contracts survive restart");
                File.AppendAllText(Report, "HOUSEHOLD_ECONOMY_RESTART_PASSED\n");
                // With the core-growth switch the remote housing validation runs next; otherwise
                // the game quits after the restart checks.
                if (Environment.GetCommandLineArgs().Contains("-dynasties-core-growth")) yield return RemoteHousingValidation.Run();
                else Application.Quit();
                yield break;
            }

            // The limit is set to the current resident count plus six, so the cap cannot block the
            // planned child. For example, 4 residents give a limit of 10. The value is written to
            // both the plugin setting and the family.
            dg.PopulationLimit.Value = f.Residents.Count() + 6;
            f.PopulationLimit = dg.PopulationLimit.Value;
            var a = dg.Actors[first.Id];
            var b = dg.Actors[second.Id];
            // Both parents stay frozen and get a known state: awake, no target or prey, not
            // fleeing, ordered home and working. Meals and relief are dated 50 days ahead so those
            // needs stay quiet, with 80 happiness, full health and no recovery time.
            foreach (var actor in new[] { a, b }) {
                actor.enabled = false;
                actor.Brain.enabled = false;
                actor.Body.enabled = false;
                actor.GetComponent<Rigidbody>().isKinematic = true;
                actor.WakeFromBed();
                actor.Brain.ClearTarget();
                actor.Brain.Prey = null;
                AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(actor.Brain, false);
                actor.Person.Order = "Home";
                actor.Person.Works = true;
                actor.Person.LastMealDay = dg.WorldDays + 50d;
                actor.Person.LastReliefDay = dg.WorldDays + 50d;
                actor.Person.Happiness = 80;
                actor.Person.HealthFraction = 1f;
                actor.Person.RecoverySeconds = 0f;
            }
            // The second parent stands two units to the right of the first, so both are close to
            // the home center.
            MoveActor(a, AutonomousHousing.Ground(center + new Vector3(-2f, 0f, -6f)) + Vector3.up * 0.1f);
            MoveActor(b, a.transform.position + Vector3.right * 2f);

            // Move existing pantry goods and surplus tools aside so the fixture starts empty.
            var chest = FamilyHome.AccessibleChests(center).First();
            // Pantry goods are moved into this separate vault 15 units away, so the pantry starts
            // empty without losing anything.
            var vault = Place("piece_chest_blackmetal", center + Vector3.right * 15f).GetComponent<Container>();
            // ToArray takes a snapshot, so items can be removed while the loop runs. The Check
            // runs before RemoveItem, so an item leaves the chest only after its full stack has
            // gone into the vault.
            foreach (var item in chest.GetInventory().GetAllItems().ToArray()) {
                Check(NativePropertyTransfer.Insert(vault.GetInventory(), item.Clone()) == item.m_stack, "Existing pantry goods retained in fixture vault");
                chest.GetInventory().RemoveItem(item);
            }
            // Skip(1) keeps the first Hammer in the second parent's inventory and moves any extra
            // ones to the vault.
            foreach (var item in b.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Hammer").Skip(1).ToArray()) {
                Check(NativePropertyTransfer.Insert(vault.GetInventory(), item.Clone()) == item.m_stack, "Extra fixture Hammers retained in native vault");
                b.PersonalInventory.RemoveItem(item);
            }
            // A notice board is placed only if none stands within 12 units of the pantry chest.
            if (SceneIndex.Get<SettlementBoard>().FirstOrDefault(s => s && Vector3.Distance(s.transform.position, chest.transform.position) < 12f) is null)
                Place("Dynasties_NoticeBoard", center + new Vector3(-7f, 0f, -5f)).GetComponent<SettlementBoard>();

            // Settle whatever a previous run left open before posting new jobs.
            foreach (var q in f.Requests.Where(q => q.Employer == first.Id && !q.Settled).ToArray()) {
                var board = VillageRequestRuntime.Board(q.Board);
                if (board) {
                    player.transform.position = board.transform.position + Vector3.back;
                    player.GetComponent<Rigidbody>().position = player.transform.position;
                }
                // When the request's board resolves, the player has just been placed one unit from
                // it on the minus-z side.
                if (q.State == "Open" || q.State == "Accepted") VillageRequestRuntime.Cancel(q);
                else {
                    if (q.Earned > q.Paid && q.Worker == second.Id) VillageRequestRuntime.Claim(q, b.PersonalInventory, false);
                    CottageRequests.Refund(q);
                }
                Check(q.Settled, "Previous controlled household fixture settles exact payment and refunds before another run");
            }

            // Rebuild a hearth lost to destructive tests, paying its native cost.
            if (!SceneIndex.Get<Fireplace>().Any(h => h && Vector3.Distance(h.transform.position, center) < 4f)) {
                // The hearth is the first settler part whose prefab has a Fireplace component.
                var part = Cottage.SettlerParts.First(p => ZNetScene.instance.GetPrefab(p.Prefab).GetComponent<Fireplace>());
                // Each cost is added to the chest and then removed in the same amount. The chest
                // ends as it was, but Supply's check proves each material could be stored.
                foreach (var cost in Cottage.Cost(new[] { part }, true)) {
                    Supply(chest.GetInventory(), cost.Key, cost.Value);
                    chest.GetInventory().RemoveItem(ZNetScene.instance.GetPrefab(cost.Key).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, cost.Value, -1, true);
                }
                var plot = SceneIndex.Get<CottagePlot>().Single(p => p && p.Id == home.Id);
                var at = plot.Center + plot.Rotation * part.At;
                // When ground is found, the hearth sits 0.05 units above it; otherwise it keeps
                // the height computed from the plot.
                if (CottagePlot.Ground(at, out var groundY)) at.y = groundY + 0.05f;
                var hearth = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(part.Prefab), at, plot.Rotation * Quaternion.Euler(0f, part.Yaw, 0f));
                hearth.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default(PlatformUserID));
                var zdo = hearth.GetComponent<ZNetView>().GetZDO();
                // The plot id and the part's index in the settler part list tie the new hearth to
                // this home's cottage.
                zdo.Set("dynasties.cottage.plot", home.Id);
                zdo.Set("cottage.part", Array.IndexOf(Cottage.SettlerParts, part));
                // Five units of fuel and a five-second wait let the flame start before the
                // IsBurning check.
                zdo.Set(ZDOVars.s_fuel, 5f);
                SceneIndex.Clear();
                yield return new WaitForSeconds(5f);
                Check(hearth.GetComponent<Fireplace>().IsBurning(), "Restore missing destructive-test hearth using native materials and actual flame");
            }
            // The chosen fire is the allowed fireplace nearest the home center. First throws if
            // there is none.
            var fire = SceneIndex.Get<Fireplace>().Where(h => h && HouseholdRequests.TargetAllowed(home, h)).OrderBy(h => Vector3.Distance(h.transform.position, center)).First();
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            // A cooking station is placed on the fire only if none allowed for this home lies
            // within 1.5 units of it.
            if (SceneIndex.Get<CookingStation>().FirstOrDefault(k => k && HouseholdRequests.TargetAllowed(home, k) && Vector3.Distance(k.transform.position, fire.transform.position) < 1.5f) is null)
                Place("piece_cookingstation", fire.transform.position + Vector3.up * 0.05f).GetComponent<CookingStation>();
            // The coins fund the household's jobs, the Hammer is for the repair job, and the
            // single raw meat is the ingredient for the cooking job. Both inventories are saved
            // before the scene is re-indexed.
            Supply(a.PersonalInventory, "Coins", 40);
            if (!VillageBarter.HasTool(b, "Hammer", 0)) Supply(b.PersonalInventory, "Hammer", 1);
            FamilyEquipment.EnsureTool(b, i => FamilyGear.PrefabName(i) == "Hammer");
            Supply(chest.GetInventory(), "RawMeat", 1);
            a.SavePersonal();
            b.SavePersonal();
            SceneIndex.Clear();
            FamilyHome.Forget();
            yield return new WaitForSeconds(3f);

            // The home must need at least six meals while counting zero ready ones, so the raw
            // meat is not treated as food that is already prepared.
            Check(HouseholdRequests.FoodNeed(home) >= 6 && HouseholdRequests.ReadyMeals(home) == 0, "Raw meat does not mask the ready-meal reserve for a couple and future child: need=" + HouseholdRequests.FoodNeed(home) + " ready=" + HouseholdRequests.ReadyMeals(home) + " child=" + f.ChildReadiness(home));
            // Set by ValidationPostRequest and read after each call to it.
            VillageRequest posted = null;
            // With the growth-only switch, all paid-service steps are skipped and the reserves are
            // seeded directly instead.
            if (!Environment.GetCommandLineArgs().Contains("-dynasties-household-growth-only")) {
            // Food may be funded only by cooking a real raw ingredient at the family fire.
            yield return ValidationPostRequest("Cook");
            // The job is settled once the cooking chore runs at the fire.
            yield return WaitSettlement(posted);
            // Exactly one raw meat must be gone from the chest and one cooked meat added to it.
            Check(VillageRequestRuntime.Count(chest.GetInventory(), "RawMeat") == 0 && VillageRequestRuntime.Count(chest.GetInventory(), "CookedMeat") == 1, "Privately funded cooking turns a real raw ingredient into a delivered meal");

            // The village has ample natural food but no food item on the ground. Models
            // and pickable harvests do not satisfy node completion, so nobody can collect
            // or feed the household without the separately funded delivery job.
            foreach (var food in SceneIndex.Get<ItemDrop>().Where(d => d && HouseholdEconomyRules.Food(FamilyGear.PrefabName(d.m_itemData)))) food.m_autoPickup = false;
            // Every pickable whose item counts as food is marked picked through the private
            // SetPicked method, so the only free food is the berry stack spawned next.
            foreach (var p in SceneIndex.Get<Pickable>().Where(p => p && p.m_itemPrefab && HouseholdEconomyRules.Food(p.m_itemPrefab.name)))
                AccessTools.Method(typeof(Pickable), "SetPicked").Invoke(p, new object[] { true });
            // Five blueberries are dropped one unit behind the first parent. The stack is saved to
            // the ZDO so the networked item carries the five.
            var food0 = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Blueberries"), a.transform.position + Vector3.back, Quaternion.identity).GetComponent<ItemDrop>();
            food0.m_itemData.m_stack = 5;
            ItemDrop.SaveToZDO(food0.m_itemData, food0.GetComponent<ZNetView>().GetZDO());
            SceneIndex.Clear();
            yield return ValidationPostRequest("Delivery");
            var req = posted;
            Check(req.Item == "Blueberries", "Food planner chooses real blueberries when raspberries are unavailable");
            // The out parameter holds the reason, which is added to the check message when
            // acceptance fails.
            Check(RequestEmployment.Accept(b, req, out var acceptWhy), "Second parent voluntarily accepts the funded supply job: " + acceptWhy);
            MoveActor(b, food0.transform.position);
            // The second parent is teleported to the berries, gathers them, is moved to the
            // chest's container point, and delivers them to the pantry chest.
            Check(FamilyWork.Gather(b, food0), "Worker gathers finite native blueberries");
            MoveActor(b, FamilyHome.ContainerPoint(chest, b.transform.position));
            VillageRequestRuntime.Deliver(b, req, chest);
            // The delivered berries, together with the cooked meal, must bring the home's food
            // need to zero.
            Check(req.Settled && HouseholdRequests.FoodNeed(home) == 0, "Actual berry delivery completes the six-meal family reserve");

            // The same native management authority funds wood separately from delivery.
            var wood = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), a.transform.position + Vector3.back, Quaternion.identity).GetComponent<ItemDrop>();
            wood.m_itemData.m_stack = 4;
            ItemDrop.SaveToZDO(wood.m_itemData, wood.GetComponent<ZNetView>().GetZDO());
            SceneIndex.Clear();
            yield return ValidationPostRequest("Delivery");
            var fuel = posted;
            // Because of the short-circuit, acceptance is only tried when the planner picked Wood.
            Check(fuel.Item == "Wood" && RequestEmployment.Accept(b, fuel, out var fuelAcceptWhy), "Household funds its own four-piece firewood reserve");
            MoveActor(b, wood.transform.position);
            Check(FamilyWork.Gather(b, wood), "Native firewood is gathered without creating supplies");
            MoveActor(b, FamilyHome.ContainerPoint(chest, b.transform.position));
            VillageRequestRuntime.Deliver(b, fuel, chest);
            Check(fuel.Settled, "Firewood supplier receives actual household money");
            // Consume a native fuel unit through the game's ZDO, then let the NPC whose
            // life need matches its real duty restore the fire.
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 1f);
            // The fuel of 1 just written to the fire's ZDO is what makes a refuel job worth
            // posting. Success means the fuel rises above 1.
            yield return ValidationPostRequest("Refuel");
            yield return WaitSettlement(posted);
            Check(fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 1f, "NPC-funded refuelling increases native fireplace fuel");
            // The fire is filled again so that later steps start from full fuel.
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);

            // Request repair and let the same hired builder load, walk to and repair it.
            Supply(chest.GetInventory(), "Wood", 4);
            // A wood wall 9 units to the right of the center takes blunt damage equal to half its
            // health. Four wood are added to the chest beforehand for the repair.
            var damaged = Place("woodwall", center + Vector3.right * 9f).GetComponent<WearNTear>();
            damaged.Damage(new HitData { m_point = damaged.transform.position, m_damage = new HitData.DamageTypes { m_blunt = damaged.m_health * .5f } });
            SceneIndex.Clear();
            yield return ValidationPostRequest("Repair");
            // The cast throws if the job's target is not a WearNTear piece.
            var repair = (WearNTear)BoardJobs.Target(posted);
            // Below 75% health confirms that the job targets the damaged wall, which was hit down
            // to about half.
            Check(repair.GetHealthPercentage() < .75f, "Household chooses an actually damaged owned structure");
            yield return WaitSettlement(posted);
            // Above 99% health after settlement shows the repair actually restored the wall.
            Check(repair.GetHealthPercentage() > .99f, "Household funds native repair of its own damaged structure");
            } else {
                // Growth-only runs seed six cooked meat and four wood, mirroring what the paid
                // jobs would deliver, and note it in the report.
                Supply(chest.GetInventory(), "CookedMeat", 6);
                Supply(chest.GetInventory(), "Wood", 4);
                File.AppendAllText(Report, "CONTROLLED_GROWTH_ONLY: paid-service paths verified separately; seed actual native family reserves.\n");
            }

            // All allowed fireplaces are filled and given six seconds, so the warmth check in
            // growth planning sees burning fires.
            foreach (var fireplace in SceneIndex.Get<Fireplace>().Where(h => h && HouseholdRequests.TargetAllowed(home, h)))
                fireplace.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
            yield return new WaitForSeconds(6f);

            // Make the family beds real and inspect the native spawn target, shelter
            // and hearth status under the player-like controlled day/night loop.
            foreach (var fixture in home.Beds) {
                // Each bed's position, cover, roof and heat status are logged. A bed that does not
                // resolve is logged by its fixture key and skipped.
                var bed = Settlement.ResolveBed(fixture);
                if (!bed) { File.AppendAllText(Report, "BED missing " + fixture.Key + "\n"); continue; }
                Cover.GetCoverForPoint(bed.GetSpawnPoint(), out float cover, out bool roof, 0.5f);
                File.AppendAllText(Report, "BED " + bed.transform.position + " cover=" + cover + " roof=" + roof + " heat=" + EffectArea.IsPointInsideArea(bed.transform.position, EffectArea.Type.Heat, 0f) + "\n");
            }

            // The parents go back to the same spot near home as before, this time without the 0.1
            // lift.
            MoveActor(a, AutonomousHousing.Ground(center + new Vector3(-2f, 0f, -6f)));
            MoveActor(b, a.transform.position + Vector3.right * 2f);
            // Resetting the readiness time to -1 and the next growth day to 0 means the home is
            // not yet counted as ready, but is not held back by a waiting period either.
            first.Happiness = second.Happiness = 80;
            home.GrowthReadySince = -1d;
            home.NextGrowthDay = 0d;
            // With readiness only just starting, growth must refuse, and no pregnancy may exist
            // for this home.
            Check(!HouseholdGrowth.Check(home) && !f.HouseholdPregnancies.Any(p => p.Home == home.Id), "Freshly supplied household waits for sustained readiness before planning a child");
            // The exact status text shows that the food, warmth, health and housing checks passed
            // and only the stability timing is left.
            Check(home.GrowthStatus == "Maintaining food, warmth and safety before planning a child", "Native food, warmth, health and housing checks pass before stability timing: " + home.GrowthStatus);
            // Readiness is backdated one day. For example, a last day of 12 gives 11, so the next
            // check treats the readiness as sustained.
            home.GrowthReadySince = Math.Max(0d, f.LastDay) - 1d;
            // One successful check must create exactly one pregnancy for this home.
            Check(HouseholdGrowth.Check(home) && f.HouseholdPregnancies.Count(p => p.Home == home.Id) == 1, "Stable NPC couple plans one child without player approval");
            // A second call right away must return false, so the decision cannot add a second
            // pregnancy.
            Check(!HouseholdGrowth.Check(home), "Repeated family decision cannot duplicate a pregnancy");
            // Setting the due day to the last day makes the next household tick produce the birth.
            f.HouseholdPregnancies.Single(p => p.Home == home.Id).Due = f.LastDay;
            var born = f.TickHouseholds();
            Check(born.Count == 1 && born[0].HouseholdId == home.Id, "Planned pregnancy produces one child with reserved family housing");
            // Storing the child's id in the player's custom data before persisting is what lets
            // the next launch take the restart path.
            player.m_customData["household.economy.child"] = born[0].Id;
            // The player is moved 20 units right and 20 units toward minus z before the state is
            // persisted.
            player.transform.position = AutonomousHousing.Ground(center + new Vector3(20f, 0f, -20f));
            player.GetComponent<Rigidbody>().position = player.transform.position;
            // The state is persisted and a transaction baseline saved, then five seconds pass
            // before the pass marker is written.
            dg.Persist(null);
            NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "HOUSEHOLD_ECONOMY_NATIVE_PASSED\n");
            // With the core-growth switch the remote housing validation follows; otherwise the
            // game quits.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-core-growth")) {
                yield return RemoteHousingValidation.Run();
                yield break;
            }
            Application.Quit();
            yield break;

            // Places a prefab 0.05 units above the ground under the given point with no rotation,
            // and records the player as its creator.
            GameObject Place(string prefab, Vector3 at) {
                var d = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), AutonomousHousing.Ground(at) + Vector3.up * 0.05f, Quaternion.identity);
                d.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default(PlatformUserID));
                return d;
            }

            // Reuse an open household job for the task, otherwise wait for the family to post one.
            IEnumerator ValidationPostRequest(string task) {
                // The last open or accepted household job for the same task and employer is
                // reused, so a rerun does not wait for a duplicate.
                var open = f.Requests.LastOrDefault(q => q.Employer == first.Id && q.Purpose == "Household" && q.Task == task && (q.State == "Open" || q.State == "Accepted"));
                if (open != null) {
                    posted = open;
                    yield break;
                }
                // The loop stops as soon as the request count changes or 90 real-time seconds
                // pass. Each pass clears the first parent's request cooldown and tries to post
                // again, two seconds apart.
                int before = f.Requests.Count;
                float deadline = Time.realtimeSinceStartup + 90f;
                while (f.Requests.Count == before && Time.realtimeSinceStartup < deadline) {
                    first.NextHouseholdRequest = 0d;
                    HouseholdRequests.TryPost(a);
                    yield return new WaitForSeconds(2f);
                }
                // Exactly one new request must appear. Because any new request ends the loop, the
                // ownership check below confirms that it is this household's job for this task.
                Check(f.Requests.Count == before + 1, "Household autonomously posts " + task + " with suitable loaded worker and real funding");
                posted = f.Requests.Last();
                Check(posted.Task == task && posted.Employer == first.Id && posted.Purpose == "Household", "Household retains ownership of its " + task + " job");
            }

            // Let the second parent accept and carry out the job until it completes.
            IEnumerator WaitSettlement(VillageRequest q) {
                // Every 2.2 seconds for up to 120 real-time seconds, an open job is accepted by
                // the second parent. When that parent plans a chore with a point, it is teleported
                // there and the chore is finished at once. Each pass is logged.
                float deadline = Time.realtimeSinceStartup + 120f;
                while (q.State != "Completed" && Time.realtimeSinceStartup < deadline) {
                    if (q.State == "Open") {
                        var accepted = RequestEmployment.Accept(b, q, out var why);
                        File.AppendAllText(Report, "ACTION accept=" + accepted + " why=" + why + " state=" + q.State + " target=" + q.Target.Key + "\n");
                    }
                    if (b.PlanRequest() && b.ChorePoint is Vector3 point) {
                        MoveActor(b, point);
                        b.RefreshChorePoint();
                        b.FinishChore();
                    }
                    File.AppendAllText(Report, "ACTION chore=" + b.Chore + " state=" + q.State + " done=" + q.Delivered + " status=" + b.WorkStatus + " blocker=" + q.Blocker + "\n");
                    yield return new WaitForSeconds(2.2f);
                }
                // The job must be both completed and settled. The blocker text shows why, if it
                // ran out of time.
                Check(q.State == "Completed" && q.Settled, "Actual native " + q.Task + " completes and pays its exact escrow once: " + q.Blocker);
            }
        }

        /// <summary>
        /// Both the transform and the rigidbody are moved, and SyncTransforms makes physics queries
        /// see the new position right away instead of after the next simulation step.
        /// </summary>
        internal static void MoveActor(FamilyActor actor, Vector3 at) {
            actor.transform.position = at;
            actor.GetComponent<Rigidbody>().position = at;
            Physics.SyncTransforms();
        }

        // Supply the receiver's own real inventory.
        internal static void Supply(Inventory inv, string prefab, int count) {
            // AddItem returns false when the item cannot be added, for example when the inventory
            // has no room, and the check then fails with the prefab name and count.
            Check(inv.AddItem(FamilyGear.Build(new PackItem { Prefab = prefab, Stack = count })), "Real fixture supply " + prefab + " x" + count);
        }
    }
}

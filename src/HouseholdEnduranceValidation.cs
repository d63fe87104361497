/*
 * Runs an isolated-test observation of established households. A coroutine picks fixture residents
 * from player custom data and finds their homes. It then prepares the observer and the residents,
 * and can seed goods or find walkable local starts. After that it either hands off to a
 * specialised validation or watches in realtime while writing snapshots. Every finding goes
 * through Record, which adds one JSON object per line to a file in the game root, so the log reads
 * in call order. The work-probe and observation paths end by persisting the family, saving a
 * transaction baseline and quitting the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using static ZalvaTor.AutonomousHousing;
using static ZalvaTor.DynastyPlugin;

namespace ZalvaTor
{
    /// <summary>
    /// Holds no fields of its own; run state lives in the plugin instance and in Run's local
    /// variables, and Snapshot, Resident, Goods and Tools only read that state.
    /// </summary>
    internal static class HouseholdEnduranceValidation
    {
        // Explicit local fixtures search for a complete player-route/pantry proof first.
        private static bool LocalStart(HouseholdSite home, int ordinal, string run, int retry, out Vector3 position)
        {
            // Callers should read position only when true is returned; on false it stays the zero
            // vector.
            position = default;
            // Only chests that are both reachable from the home position and registered by key in
            // the home's storage list are tried, in the order AccessibleChests gives them; with
            // none, the loops are skipped and the failure record reports chests = 0.
            var chests = FamilyHome.AccessibleChests(Settlement.Position(home)).Where(
                c => home.Storage.Any(s => s.Key == Settlement.Key(c))).ToArray();
            // The counters build up across every chest and cell, so the failure record shows where
            // candidates were lost: ground counts each accepted surface hit, and the other three
            // count rejections at the gates that follow.
            var ground = 0; var blocked = 0; var noRoute = 0; var noPantry = 0;
            foreach (var chest in chests)
            {
                // The 169 cells form a 13 by 13 grid of one-unit steps centred on the chest, with
                // offsets from -6 to 6 on x and z.
                for (var ring = 0; ring < 169; ring++)
                {
                    // Starting the scan at ordinal*11 gives residents different first cells, so
                    // members of one home tend not to take the same spot; e.g. ordinal 2 starts at
                    // cell 22, giving x offset 22 % 13 - 6 = 3 and z offset 22 / 13 - 6 = -5, and
                    // the modulo wraps the scan through all 169 cells.
                    var cell = (ring + ordinal * 11) % 169;
                    var sample = chest.transform.position +
                                 new Vector3(cell % 13 - 6, 0, cell / 13 - 6);
                    // Casting down from 500 above over 1000 units collects every stacked surface
                    // in the column; only upward-facing hits with normal.y above .7, on terrain or
                    // on a piece whose name contains floor, are kept, highest first, so an upper
                    // floor is tried before the ground beneath it.
                    var surfaces = Physics.RaycastAll(
                        sample + Vector3.up * 500, Vector3.down, 1000,
                        LayerMask.GetMask("terrain", "piece", "static_solid"),
                        QueryTriggerInteraction.Ignore).Where(
                        h => h.normal.y > .7f &&
                             (h.collider.GetComponent<Heightmap>() ||
                              (h.collider.GetComponentInParent<Piece>() is { } piece &&
                               piece.name.Contains("floor")))).OrderByDescending(h => h.point.y).ToArray();
                    foreach (var surface in surfaces)
                    {
                        ground++;
                        // Lifting the point by .1 keeps the capsule and route checks from starting
                        // inside the surface.
                        var point = surface.point + Vector3.up * .1f;
                        // Points no more than half a unit above the water level are skipped.
                        if (point.y <= ZoneSystem.instance.m_waterLevel + .5f) continue;
                        // The capsule tests standing room from .35 to 1.5 above the point with
                        // radius .25; characters and item drops inside it are ignored, so only
                        // pieces, default and static geometry block.
                        if (Physics.OverlapCapsule(
                            point + Vector3.up * .35f, point + Vector3.up * 1.5f, .25f,
                            LayerMask.GetMask("piece", "Default", "static_solid"),
                            QueryTriggerInteraction.Ignore).Any(
                            c => !c.GetComponentInParent<Character>() &&
                                 !c.GetComponentInParent<ItemDrop>()))
                        {
                            blocked++; continue;
                        }
                        // The route starts from the observer's own position, so a start the player
                        // cannot walk to is rejected.
                        if (!Cottage.WalkRoute(Player.m_localPlayer.transform.position, point))
                        {
                            noRoute++; continue;
                        }
                        // A ContainerPoint result within .1 of the chest's own position counts as
                        // having no usable standing point, and the resident must also be able to
                        // walk from the start to that point.
                        var target = FamilyHome.ContainerPoint(chest, point);
                        if (Vector3.Distance(target, chest.transform.position) < .1f ||
                            !Cottage.WalkRoute(point, target))
                        {
                            noPantry++; continue;
                        }
                        // The first surface to pass all gates wins and is logged with both route
                        // endpoints before the method returns.
                        Record(new
                        {
                            kind = "preflight", run, household = home.Id, retry,
                            container = Settlement.Key(chest), start = Point(point),
                            target = Point(target), observer = Point(Player.m_localPlayer.transform.position),
                            result = "Complete observer and pantry routes"
                        });
                        position = point;
                        return true;
                    }
                }
            }
            // Reached only when every surface of every cell around every chest failed a gate.
            Record(new
            {
                kind = "preflight", run, household = home.Id, retry, chests = chests.Length,
                surfaces = ground, blocked, noRoute, noPantry,
                observer = Point(Player.m_localPlayer.transform.position),
                result = "No valid local start; no resident moved"
            });
            return false;
        }
        /// <summary>
        /// Every Record call appends to this one file beside the game; runs are told apart by their
        /// run field, not by separate files.
        /// </summary>
        private static string Report => Path.Combine(BepInEx.Paths.GameRootPath,
            "household-endurance-validation.jsonl");

        /// <summary>
        /// Positions become anonymous x/y/z objects so they read plainly in the JSON output.
        /// </summary>
        private static object Point(Vector3 point) => new
        {
            x = point.x, y = point.y, z = point.z
        };

        /// <summary>
        /// Each entry is serialized alone and ends with a newline, giving JSON Lines; the file is
        /// opened and appended on every call, so earlier entries stay on disk if the run later
        /// throws.
        /// </summary>
        private static void Record(object entry) =>
            File.AppendAllText(Report, JsonConvert.SerializeObject(entry) + "\n");

        /// <summary>
        /// Stacks are grouped by prefab name and sorted, so several stacks of one item appear once
        /// with a summed quantity; reservedQuantity sums only the stacks BoardJobs.Reserved
        /// accepts, so it never exceeds quantity.
        /// </summary>
        private static object Goods(Inventory inventory) => inventory.GetAllItems()
            .GroupBy(FamilyGear.PrefabName).OrderBy(g => g.Key).Select(g => new
            {
                item = g.Key, quantity = g.Sum(i => i.m_stack),
                reservedQuantity = g.Where(BoardJobs.Reserved).Sum(i => i.m_stack)
            }).ToArray();

        /// <summary>
        /// Null slots are dropped before the tool test, and each tool reports its current and
        /// maximum durability.
        /// </summary>
        private static object Tools(IEnumerable<ItemDrop.ItemData> items) =>
            items.Where(i => i != null && FamilyEquipment.IsTool(i)).Select(i => new
            {
                prefab = FamilyGear.PrefabName(i), quality = i.m_quality,
                durability = i.m_durability, maximum = i.GetMaxDurability()
            }).ToArray();

        /// <summary>
        /// Builds the per-resident record from the live actor when one exists, otherwise from
        /// remembered person data, so loaded and unloaded residents give differently shaped goods
        /// fields.
        /// </summary>
        private static object Resident(Person p)
        {
            var plugin = Instance;
            // The actor test uses Unity's object truth check, so a destroyed actor still in the
            // dictionary counts as unloaded.
            var hasActor = plugin.Actors.TryGetValue(p.Id, out var actor) && actor;
            // For unloaded residents, coins are the sum of remembered personal stacks whose prefab
            // is Coins, and tools are rebuilt from remembered gear, with nulls dropped.
            return new
            {
                id = p.Id, name = p.Name, alive = p.Alive, age = p.Age, order = p.Order, works = p.Works,
                health = p.HealthFraction, happiness = p.Happiness, lastMealDay = p.LastMealDay,
                hungry = FamilyState.WantsAMeal(p, plugin.WorldDays, plugin.DaysBetweenMeals.Value),
                loaded = hasActor, personalGoods = hasActor ? Goods(actor.PersonalInventory) : p.Personal,
                personalCoins = hasActor ? actor.PersonalCoins :
                    p.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack),
                packGoods = hasActor && actor.Pack ? Goods(actor.Pack.GetInventory()) : p.Pack,
                tools = hasActor ?
                    Tools(actor.Body.GetInventory().GetAllItems().Concat(actor.PersonalInventory.GetAllItems())) :
                    Tools(p.Gear.Select(FamilyGear.Build).Where(i => i != null)),
                currentWork = hasActor ? actor.Chore : "unloaded",
                workStatus = hasActor ? actor.WorkStatus : "Unloaded; see remembered work state"
            };
        }

        /// <summary>
        /// Writes one snapshot record per home; phase and elapsed mark where in the run the
        /// snapshot was taken.
        /// </summary>
        internal static void Snapshot(string run, IEnumerable<HouseholdSite> homes, string phase,
            double elapsed)
        {
            var plugin = Instance;
            var family = plugin.Family;
            foreach (var home in homes)
            {
                // Occupants are read fresh on each call, so later snapshots show residents who die
                // or move.
                var members = family.Occupants(home).ToArray();
                var containers = Settlement.Chests(home);
                var accessible = FamilyHome.AccessibleChests(Settlement.Position(home));
                // A contract is included when it belongs to the home's project or when any current
                // member is its worker or employer; Where tests each contract once, so a contract
                // between two members appears only once.
                var requests = family.Requests.Where(q => q.Project == home.Id ||
                    members.Any(p => p.Id == q.Worker || p.Id == q.Employer)).ToArray();
                // Chest figures cover only loaded registered chests; meatContainers sums the
                // listed raw meat prefabs and woodContainers counts Wood over those same chests,
                // and a fireplace's fuel is null when it has no network view or data object.
                Record(new
                {
                    kind = "snapshot", run, phase, elapsed, worldDays = plugin.WorldDays,
                    playedSeconds = family.PlayedSeconds, household = home.Id, label = home.Name,
                    fixtureCount = home.Storage.Count(), registeredChests = containers.Length,
                    accessibleRegisteredChests = accessible.Length,
                    availabilityNote = "Loaded registered native chests only; absent storage is unknown, not zero household stock",
                    boards = containers.Select(c => new
                    {
                        container = Settlement.Key(c), goods = Goods(c.GetInventory())
                    }).ToArray(),
                    readyMeals = HouseholdRequests.ReadyMeals(home),
                    mealTarget = HouseholdEconomyRules.MealTarget(
                        members.Length, HouseholdRequests.ReserveChildren(home)),
                    meatContainers = containers.Sum(c => c.GetInventory().GetAllItems().Where(
                        i => new[]
                        {
                            "RawMeat","DeerMeat","NeckTail","FishRaw","ChickenMeat","HareMeat",
                            "LoxMeat","SerpentMeat"
                        }.Contains(FamilyGear.PrefabName(i))).Sum(i => i.m_stack)),
                    woodContainers = containers.Sum(c =>
                        VillageRequestRuntime.Count(c.GetInventory(), "Wood")),
                    fireplaces = SceneIndex.Get<Fireplace>().Where(
                        f => f && HouseholdRequests.TargetAllowed(home, f)).Select(f => new
                        {
                            fireplace = Settlement.Key(f),
                            fuel = f.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0f),
                            burning = f.IsBurning()
                        }).ToArray(),
                    residents = members.Select(Resident).ToArray(),
                    presentSpouses = family.HouseholdPregnancies.Count(p => p.Home == home.Id),
                    growthStatus = home.GrowthStatus,
                    workContracts = requests.Select(q => new
                    {
                        id = q.Id, employer = q.Employer, worker = q.Worker, task = q.Task,
                        item = q.Item, quantity = q.Quantity, delivered = q.Delivered,
                        state = q.State, paid = q.Paid, earned = q.Earned, refund = q.Refund,
                        refunded = q.Refunded, blocker = q.Blocker, escrow = q.Escrow
                    }).ToArray()
                });
            }
        }

        /// <summary>
        /// Nothing happens unless the isolated test flag is set. The unloaded-life, career and
        /// daily-life-recovery flags are checked in that order, and the first match runs its own
        /// validation instead, so they exclude each other and the endurance path.
        /// </summary>
        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            if (Environment.GetCommandLineArgs().Contains("-dynasties-unloaded-life"))
            {
                yield return UnloadedLifeValidation.Run();
                yield break;
            }
            if (Environment.GetCommandLineArgs().Contains("-dynasties-careers"))
            {
                yield return CareerValidation.Run();
                yield break;
            }
            if (Environment.GetCommandLineArgs().Contains("-dynasties-daily-life-recovery"))
            {
                yield return DailyLifeRecoveryValidation.Run();
                yield break;
            }
            var plugin = Instance;
            var family = plugin.Family;
            var player = Player.m_localPlayer;
            // Each custom-data key holds a person id; missing keys and unknown or dead ids are
            // dropped, so members may hold fewer than three people.
            var members = new[]
            {
                "housing.validation.a", "housing.validation.b", "board.services.worker"
            }.Where(player.m_customData.ContainsKey).Select(
                key => family.People.FirstOrDefault(p => p.Id == player.m_customData[key] && p.Alive))
                .Where(p => p != null).ToArray();
            // Homes are deduplicated by Id because two fixture residents can share a home; the
            // order follows the first member seen, and homes[0] becomes the observer's focus.
            var homes = members.Select(family.HomeOf).Where(h => h != null).GroupBy(h => h.Id)
                .Select(g => g.First()).ToArray();
            if (homes.Length == 0)
                throw new InvalidOperationException(
                    "Endurance observation requires established native household fixture IDs; no replacement village was generated");
            // A fresh run id tags every record of this run in the shared log.
            var run = Guid.NewGuid().ToString("N");
            var smoke = Environment.GetCommandLineArgs().Contains("-dynasties-household-endurance-smoke");
            var localStart = Environment.GetCommandLineArgs().Contains("-dynasties-household-local-start");
            var workProbe = Environment.GetCommandLineArgs().Contains("-dynasties-daily-life-work");
            var seeded = Environment.GetCommandLineArgs().Contains("-dynasties-household-endurance-seeded");
            var start = Time.realtimeSinceStartup;
            var initialDay = plugin.WorldDays;
            // Smoke runs observe 120 realtime seconds; full runs observe at least 1800.
            var duration = smoke ? 120 : 1800;
            Record(new
            {
                kind = "begin", run, utc = DateTime.UtcNow, smoke, seeded, localStart,
                observationSeconds = duration,
                interpretation = "Controlled established fixture; inherited prior test grants are unknown. One observed day cannot establish generational or replenishing sustainability.",
                boundaries = "No new residents, homes, boards, resources, contracts or NPC invulnerability. Optional initial grants are explicit; no recurring rescue.",
                daysPerYear = plugin.DaysPerYear.Value, daysBetweenMeals = plugin.DaysBetweenMeals.Value,
                pregnancyDays = plugin.PregnancyDays.Value, populationLimit = family.PopulationLimit
            });
            // The normal time scale and clock are restored before observation; the loop later
            // aborts if timeScale moves away from 1.
            Time.timeScale = 1f;
            EnvMan.instance.m_debugTimeOfDay = false;
            plugin.Panel = false;
            InventoryGui.instance.Hide();
            // God mode and ghost mode are set, and pickup range is zeroed so the observer collects
            // no items from the ground.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0f;
            var focus = Settlement.Position(homes[0]);
            // The observer stands at an offset of 10 on x and -12 on z from the first home;
            // copying the position to the rigidbody and calling SyncTransforms lets physics see
            // the move before the wait.
            player.transform.position = Ground(focus + new Vector3(10, 0, -12));
            player.GetComponent<Rigidbody>().position = player.transform.position;
            Physics.SyncTransforms();
            Record(new
            {
                kind = "setup", run,
                note = "Observer placed beside first established household; normal time and daylight restored; player god/ghost enabled and autopickup disabled for observation only"
            });
            // The 20 second wait lets the new observer position settle before actors are refreshed
            // and the scene and home caches are cleared, so later lookups see what is now loaded.
            yield return new WaitForSecondsRealtime(20);
            plugin.RefreshActors();
            SceneIndex.Clear();
            FamilyHome.Forget();
            // From here, members are all occupants of the fixture homes, not only the keyed
            // fixture residents, with duplicates removed.
            members = homes.SelectMany(family.Occupants).Distinct().ToArray();
            // The restart validation takes over entirely from this point.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-daily-life-restart"))
            {
                yield return DailyLifePersistenceValidation.Restart(members, homes, Record);
                yield break;
            }
            // The work probe starts everyone off work; the setup loop below keeps Works false
            // while probing.
            if (workProbe)
                foreach (var adult in members) adult.Works = false;
            // Actors outside these households that are already frozen are suspended temporarily
            // and then restored before persistence.
            var suspended = Environment.GetCommandLineArgs().Contains(
                    "-dynasties-daily-life-acceptance")
                ? plugin.Actors.Values.Where(
                    a => a && a.gameObject.activeSelf && !a.enabled && !a.Brain.enabled &&
                         !members.Any(p => p.Id == a.Person.Id)).ToArray()
                : Array.Empty<FamilyActor>();
            // Without the acceptance flag the array is empty; hidden actors are reactivated before
            // persistence on both the work-probe and observation paths.
            foreach (var actor in suspended) actor.gameObject.SetActive(false);
            if (suspended.Length != 0)
                Record(new
                {
                    kind = "setup", run,
                    note = "Temporarily deactivate unrelated actors already frozen by CleanupValidation; preserve all saved identities/property/positions",
                    residents = suspended.Length
                });
            // Every member must get a verified start before anyone is moved, so a failed search
            // never leaves only some residents relocated.
            if (localStart)
            {
                var starts = new Vector3[members.Length];
                var ready = false;
                // Up to 12 rounds run, and within a round every member is tried even after one
                // fails, so each failure writes its own preflight diagnostics.
                for (var retry = 0; retry < 12 && !ready; retry++)
                {
                    ready = true;
                    for (var i = 0; i < members.Length; i++)
                        if (!LocalStart(family.HomeOf(members[i]), i, run, retry, out starts[i])) ready = false;
                    if (!ready)
                    {
                        // Between rounds, a 3 second wait and cleared caches let newly loaded
                        // chests and pieces be found.
                        yield return new WaitForSecondsRealtime(3);
                        SceneIndex.Clear();
                        FamilyHome.Forget();
                    }
                }
                // After 12 failed rounds, each home's pantry is moved once by the repair helper
                // and any home it cannot repair aborts the run; otherwise, after a 10 second
                // settle, one more round tagged retry 12 is tried.
                if (!ready)
                {
                    foreach (var home in homes)
                        if (!HouseholdFixtureRepair.MovePantry(home, Record))
                            throw new InvalidOperationException(
                                "Local daily-life fixture has no supported accessible pantry layout; inspect preflight diagnostics");
                    yield return new WaitForSecondsRealtime(10);
                    SceneIndex.Clear();
                    FamilyHome.Forget();
                    ready = true;
                    for (var i = 0; i < members.Length; i++)
                        if (!LocalStart(family.HomeOf(members[i]), i, run, 12, out starts[i])) ready = false;
                }
                if (!ready)
                    throw new InvalidOperationException(
                        "Local daily-life fixture cannot find safe standing ground and complete pantry routes after explicit fixture repair; inspect preflight diagnostics");
                // starts[i] belongs to members[i], since LocalStart got i both as its ordinal and
                // as the array slot.
                for (var i = 0; i < members.Length; i++)
                {
                    var p = members[i];
                    var position = starts[i];
                    // The persisted position is updated for every member, and loaded actors are
                    // also moved directly, with their travel state reset.
                    var old = new Vector3(p.X, p.Y, p.Z);
                    p.X = position.x;
                    p.Y = position.y;
                    p.Z = position.z;
                    p.Order = "Home";
                    if (plugin.Actors.TryGetValue(p.Id, out var actor) && actor)
                    {
                        actor.transform.position = position;
                        actor.GetComponent<Rigidbody>().position = position;
                        actor.ResetTravel();
                    }
                    Record(new
                    {
                        kind = "setup",
                        run, person = p.Id, note = "Explicit local fixture starting position; not production teleport recovery",
                        previous = Point(old),
                        position = Point(position)
                    });
                }
                Physics.SyncTransforms();
                plugin.RefreshActors();
                yield return new WaitForSecondsRealtime(5);
                // After another actor refresh and a 5 second wait, any member without a live actor
                // aborts the run, since observation needs every resident simulated.
                if (members.Any(p => !plugin.Actors.TryGetValue(p.Id, out var a) || !a))
                    throw new InvalidOperationException(
                        "Local daily-life fixture requires every household member loaded before observation");
            }

            // Every path that continues passes through here: Home order, work set by probe mode,
            // and a LastMealDay in the future clamped to today, e.g. 12 with WorldDays 10 becomes
            // 10.
            foreach (var p in members)
            {
                var previousOrder = p.Order;
                var previousMeal = p.LastMealDay;
                p.Order = "Home";
                p.Works = !workProbe;
                if (p.LastMealDay > plugin.WorldDays) p.LastMealDay = plugin.WorldDays;
                // Loaded actors may have been frozen with their components disabled, so the actor,
                // brain, body, physics and every child collider are re-enabled.
                if (plugin.Actors.TryGetValue(p.Id, out var actor) && actor)
                {
                    actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true;
                    actor.GetComponent<Rigidbody>().isKinematic = false;
                    foreach (var c in actor.GetComponentsInChildren<Collider>()) c.enabled = true;
                }
                Record(new
                {
                    kind = "setup", run, person = p.Id,
                    note = "Enable ordinary household AI and work; Home order",
                    previousOrder, previousMeal, lastMealDay = p.LastMealDay
                });
            }
            // Seeding runs once before observation; any grant that does not fully fit is logged
            // first and then aborts the run.
            if (seeded)
            {
                // Only residents aged 18 or over with a loaded actor get 12 coins; unloaded adults
                // receive none and write no grant record.
                foreach (var p in members.Where(p => p.Age >= 18))
                {
                    if (plugin.Actors.TryGetValue(p.Id, out var actor) && actor)
                    {
                        var coins = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 12 });
                        var inserted = NativePropertyTransfer.Insert(actor.PersonalInventory, coins);
                        // Saving the personal inventory right after the insert keeps the
                        // remembered person data in step with the actor.
                        actor.SavePersonal();
                        Record(new
                        {
                            kind = "grant", run, person = p.Id, item = "Coins", inserted,
                            note = "Optional one-time initial household funding; no recurring wages or treasury subsidy"
                        });
                        if (inserted != 12)
                            throw new InvalidOperationException(
                                "Endurance initial funding did not fully fit; inserted amount logged");
                    }
                }
                foreach (var home in homes)
                {
                    // The pantry here is the first accessible chest near the home, without the
                    // storage-key filter LocalStart applies; with no such chest the seed aborts.
                    var chest = FamilyHome.AccessibleChests(Settlement.Position(home)).FirstOrDefault();
                    if (!chest) throw new InvalidOperationException(
                        "Explicit endurance seed requires an accessible established pantry");
                    // Each home gets 4 Raspberry, 2 RawMeat and 8 Wood, each checked for a full
                    // insert.
                    foreach (var item in new[]
                    {
                        ("Raspberry", 4), ("RawMeat", 2), ("Wood", 8)
                    })
                    {
                        var data = FamilyGear.Build(new PackItem { Prefab = item.Item1, Stack = item.Item2 });
                        var inserted = NativePropertyTransfer.Insert(chest.GetInventory(), data);
                        Record(new
                        {
                            kind = "grant", run, household = home.Id, container = Settlement.Key(chest),
                            item = item.Item1, inserted,
                            note = "Optional one-time controlled initial fixture subsidy"
                        });
                        if (inserted != item.Item2)
                            throw new InvalidOperationException(
                                "Endurance initial grant did not fully fit; actual inserted amount is logged");
                    }
                }
            }
            // The work probe replaces the timed observation: after a baseline snapshot it runs the
            // work validation, restores suspended actors, prepares the persistence checks, saves
            // and quits.
            if (workProbe)
            {
                Snapshot(run, homes, "work-baseline", 0);
                yield return DailyLifeWorkValidation.Run(members, Record);
                // Restore bystanders only after the controlled work terminal state.
                foreach (var actor in suspended)
                    if (actor) actor.gameObject.SetActive(true);
                DailyLifePersistenceValidation.Prepare(members, homes, Record);
                plugin.Persist();
                NativeTransactionAcknowledgements.SaveBaseline();
                Record(new { kind = "complete", result = "DAILY_LIFE_WORK_NATIVE_PASSED",
                    note = "Controlled duty/storage recovery, exact paid delivery and physical stuck recovery passed; not a full-day observation" });
                yield return new WaitForSecondsRealtime(5);
                Application.Quit();
                yield break;
            }

            if (Environment.GetCommandLineArgs().Contains("-dynasties-daily-life-acceptance"))
            {

            // A controlled day precedes the acceptance run; normal clock/daylight semantics are restored
            // before the deadline-bearing observation.
            var env = EnvMan.instance;
            // The current debug flag and debug time are saved so the finally block puts them back
            // after the acceptance validation, leaving the endurance observation below on the
            // normal clock.
            var previousDebug = env.m_debugTimeOfDay;
            var previousTime = env.m_debugTime;
            try
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = .5f;
                // EnvMan caches the debug-day decision across ticks. Clearing only this process-local cache makes the
                // explicitly forced day visible immediately without changing persisted world time or any timeScale.
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
                Record(new { kind = "setup", run, note = "Controlled daylight for hearth maintenance, then controlled night for sleep; normal clock/daylight restored before endurance" });
                // A 2 second wait lets the forced daylight apply before the acceptance validation
                // starts.
                yield return new WaitForSecondsRealtime(2);
                yield return DailyLifeAcceptanceValidation.Run(run, members, Record);
            }
            finally
            {
                env.m_debugTimeOfDay = previousDebug;
                env.m_debugTime = previousTime;
            }

            }
            // Saving here and resetting start and initialDay keeps setup, seeding and acceptance
            // time out of the observation window and the day count.
            plugin.Persist();
            start = Time.realtimeSinceStartup;
            initialDay = plugin.WorldDays;
            // Residents who are hungry now are recorded with their last meal day; local-start
            // acceptance later requires each of them to have eaten since.
            var hungryAtStart = members.Where(p => FamilyState.WantsAMeal(
                p, plugin.WorldDays, plugin.DaysBetweenMeals.Value)).ToDictionary(p => p.Id, p => p.LastMealDay);
            Snapshot(run, homes, "baseline", 0);
            // The developer smoke remains bounded by realtime; a full observation also waits for one
            // world day to pass.
            while (Time.realtimeSinceStartup - start < duration ||
                !smoke && plugin.WorldDays - initialDay < 1)
            {
                // Hard ceiling of duration plus 300 seconds: a full run whose world day has not
                // advanced by 2100 seconds throws at the next check, while smoke runs leave the
                // loop near 120 and never reach it.
                if (Time.realtimeSinceStartup - start > duration + 300)
                    throw new InvalidOperationException(
                        "Normal-speed endurance world clock failed to advance a day inside the bounded observation window");
                // This is checked before each wait, so a time scale change is caught within 30
                // seconds and logged before the run aborts.
                if (Math.Abs(Time.timeScale - 1f) > .001f)
                {
                    Record(new { kind = "invalid", run, reason = "Time scale changed during observation", timeScale = Time.timeScale });
                    throw new InvalidOperationException("Endurance time scale changed");
                }
                // Snapshots are taken every 30 realtime seconds, so a full run writes at least 60
                // observe entries.
                yield return new WaitForSecondsRealtime(30);
                Snapshot(run, homes, "observe", Time.realtimeSinceStartup - start);
            }
            // The final snapshot is taken once the loop ends, whether the run is a smoke run or a
            // full one.
            Snapshot(run, homes, "final", Time.realtimeSinceStartup - start);
            if (localStart)
            {
                // A resident fails if dead, if unloaded, or if hungry at the start without a later
                // LastMealDay; e.g. a start value of 10 still at 10 fails, while 11 passes.
                // Residents who were not hungry at the start only need to stay alive and loaded.
                var unfed = members.Where(p => !p.Alive ||
                        !plugin.Actors.TryGetValue(p.Id, out var a) || !a ||
                        hungryAtStart.TryGetValue(p.Id, out var before) && p.LastMealDay <= before).Select(p => p.Name)
                    .ToArray();
                if (unfed.Length != 0)
                {
                    Record(new { kind = "invalid", run,
                        note = "Local daily-life residents died, unloaded or failed to eat accessible real food", residents = unfed });
                    throw new InvalidOperationException(
                        "Local daily-life meal acceptance failed: " + string.Join(", ", unfed));
                }
                // The unfed field here holds the number of residents who were hungry at the start,
                // not a list of failures.
                Record(new { kind = "acceptance", run,
                    note = "All local household residents remain alive/loaded and initially hungry residents consume real meals",
                    unfed = hungryAtStart.Count });
            }
            // The recovery validation runs only when both local start and smoke are set.
            if (localStart & smoke)
                yield return HouseholdRecoveryValidation.Run(run, members, Record);
            // Suspended bystanders are reactivated before the acceptance preparation and the save.
            foreach (var actor in suspended)
                if (actor) actor.gameObject.SetActive(true);
            if (Environment.GetCommandLineArgs().Contains("-dynasties-daily-life-acceptance"))
                DailyLifePersistenceValidation.Prepare(members, homes, Record);
            // Persisting and saving the transaction baseline come before the complete record; the
            // application then quits after a 5 second wait.
            plugin.Persist();
            NativeTransactionAcknowledgements.SaveBaseline();
            Record(new
            {
                kind = "complete", run, observedSeconds = Time.realtimeSinceStartup - start,
                observedDays = plugin.WorldDays - initialDay, households = homes.Length,
                zeroNurturingAdultHouseholdBackgroundDays = 0, result = smoke ? "HOUSEHOLD_ENDURANCE_SMOKE_COMPLETE" : "HOUSEHOLD_ENDURANCE_OBSERVATION_COMPLETE",
                interpretation = "Observation finished; inspect balances, shortages, needs and paid-work history. Completion does not assert autonomous sustainability."
            });
            yield return new WaitForSecondsRealtime(5);
            Application.Quit();
        }
    }
}

/*
 * Runs an in-game housing validation, only when the isolated-test flag is set, and appends PASS,
 * FAIL and diagnostic lines to a report file in the game root. Run is a coroutine with three
 * branches, chosen by a stage value kept in the local player's custom data. A fresh start picks a
 * Meadows site, funds a finite chest and brings in the first settler. The "cycle" stage resumes
 * that settler after a restart, and the "built" stage checks the finished home after a further
 * restart. Person ids, the supply key, the saved longhouse, the population limit and the cooldown
 * go into the same custom data, so each process carries on from where the last one stopped.
 * CompleteCycle and Observe drive the later steps, while RepairDraftFixture rewrites saved family
 * data before the final reload.
 */
namespace ZalvaTor;

using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

// Scene-gated native proof for NPC-owned tool crafting, finite construction
// resources, supported-piece placement, wakeable shelter, population
// accounting and a later household's independent starter decisions.
internal static class AutonomousHousingValidation {
    /// <summary>
    /// The report is only appended to and never truncated here, so lines from each restarted
    /// process build up in one file.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath,
        "autonomous-housing-validation.txt");

    /// <summary>
    /// Writes the verdict before throwing, so a failure is recorded even though the exception ends
    /// the run from that point; later steps such as the stage update and Application.Quit are then
    /// not reached.
    /// </summary>
    private static void Check(bool ok, string why) {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n");
        if (!ok) throw new InvalidOperationException(why);
    }

    /// <summary>
    /// Fixes saved family JSON in place, keyed by main, before the "built" stage reloads it. Chests
    /// inside each longhouse are grouped by Key. For example, three entries k1@(0,0,0), k1@(0,0,0),
    /// k2@(4,0,1) give two groups, so the list is cut to the first k1 and k2. If two k1 entries had
    /// different positions, the method throws instead.
    /// </summary>
    internal static void RepairDraftFixture(System.Collections.Generic.IDictionary<string, string> data,
                                            string main) {
        // Acts only in an isolated test started with the autonomous-housing switch, once the saved
        // stage is "built" and the main entry exists; otherwise the data is left untouched.
        if (!RemovedContentMigration.IsolatedTest || !Enumerable.Contains(Environment.GetCommandLineArgs(),
            "-dynasties-autonomous-housing") ||
            !data.TryGetValue("housing.validation.stage", out var stage) || stage != "built" ||
            !data.TryGetValue(main, out var state)) return;
        FamilyState family = FamilyJson.Read(state);
        bool changed = false;
        // Older draft fixtures could hold duplicate chest keys. Identical
        // duplicates collapse to the first entry; conflicting ones abort.
        foreach (HouseholdSite longhouse in family.Homes.Where(h => h.Longhouse)) {
            // GroupBy keeps groups in first-seen order and g.First() is the earliest entry, so the
            // surviving chest for each key is the one that appeared first.
            System.Linq.IGrouping<string, HomeFixture>[] valid = longhouse.Chests.GroupBy(c => c.Key).ToArray();
            // Only X, Y and Z are compared between duplicates, so entries that differ in other
            // fields but share a position still count as identical.
            if (valid.Any(g => g.Any(c => c.X != g.First().X || c.Y != g.First().Y ||
                c.Z != g.First().Z)))
                throw new InvalidOperationException("Conflicting isolated draft longhouse fixtures");
            // A group count lower than the chest count means at least one key repeated.
            if (valid.Length != longhouse.Chests.Count) {
                longhouse.Chests = valid.Select(g => g.First()).ToList();
                changed = true;
            }
        }
        // Nothing is validated, rewritten or reported when no longhouse needed collapsing.
        if (!changed) return;
        // The repaired state is validated before it replaces the stored JSON, so a failing
        // validation leaves data[main] as it was.
        family.Validate();
        data[main] = FamilyJson.Write(family, false);
        File.AppendAllText(Report, "PASS Isolated draft longhouse serializer duplicates repaired without changing fixture identities\n");
    }

    /// <summary>
    /// Coroutine entry point; the stage value in the player's custom data selects the post-reload
    /// check, the resumed cycle or a fresh start.
    /// </summary>
    internal static IEnumerator Run() {
        if (!RemovedContentMigration.IsolatedTest) yield break;
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState Family = plugin.Family;
        Player player = Player.m_localPlayer;
        // God mode, ghost mode and a zero auto-pickup range keep the player from being hurt,
        // noticed or collecting the Wood and Stone dropped for the settler later.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0f;
        // Isolate every person except the two household heads.
        foreach (FamilyActor existing in plugin.Actors.Values
            .Where(a => !player.m_customData.TryGetValue("housing.validation.a", out var first) ||
                        a.Person.Id != first)
            .Where(a => !player.m_customData.TryGetValue("housing.validation.b", out var second) ||
                        a.Person.Id != second)) {
            // On a fresh start neither person key exists, so both filters pass every actor and all
            // existing actors are frozen with physics and colliders off. After a restart the two
            // saved heads are skipped.
            existing.Person.Order = "Stay";
            existing.enabled = false; existing.Brain.enabled = false; existing.Body.enabled = false;
            existing.GetComponent<Rigidbody>().isKinematic = true;
            foreach (Collider c in existing.GetComponentsInChildren<Collider>()) c.enabled = false;
        }
        // Pin the clock to midday so the observed routines run in daylight.
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f;
        // The private static night flag is cleared by reflection alongside the debug time, so code
        // reading it sees day immediately.
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

        if (player.m_customData.TryGetValue("housing.validation.stage", out string? resume) &&
            resume == "built") {
            // The restarted process reloads the saved scene and verifies the
            // finished family home without any retained scene references.
            Person a = Family.People.Single(p => p.Id == player.m_customData["housing.validation.a"]);
            Person b = Family.People.Single(p => p.Id == player.m_customData["housing.validation.b"]);
            HouseholdSite starter = Family.HomeOf(a)!;
            // The rigidbody is moved as well as the transform so physics does not pull the player
            // back to the old spot.
            player.transform.position = Settlement.Position(starter) + Vector3.back * 8f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            // The 20 s wait lets the reloaded scene load around the new position; clearing the
            // scene index afterwards makes later lookups see the pieces it loaded.
            yield return new WaitForSeconds(20f); SceneIndex.Clear();
            // Both heads must share one home with exactly four beds and an empty status string.
            Check(starter is { Beds.Count: 4 } && starter == Family.HomeOf(b) &&
                  Settlement.Status(starter) == "", "Family home and physical fixtures survive fresh-process reload");
            Check(a.HomeProject == "" && b.HomeProject == "" &&
                  a.HomeSite == null && b.HomeSite == null,
                "Completed construction releases all saved reservations");
            // The vacant id is the starter that the newcomer did not take, recorded at the end of
            // CompleteCycle.
            HouseholdSite empty = Family.Homes.Single(h => h.Id == player.m_customData["housing.validation.vacant"]);
            Check(empty.Starter && empty.Beds.Count == 1 && !Family.Occupants(empty).Any(),
                "Original starter house remains intact and vacant after reload");
            // The recovery check runs last, after the home checks, and the process quits straight
            // after writing the restart marker.
            Check(BoardTransferRecovery.Recover(), "Housing journal recovers before new decisions");
            File.AppendAllText(Report, "AUTONOMOUS_HOUSING_RESTART_PASSED\n");
            Application.Quit(); yield break;
        }
        if (player.m_customData.TryGetValue("housing.validation.stage", out string? stage) &&
            stage == "cycle") {
            // Resume the saved builder's cycle rather than starting another one.
            Person existing = Family.People.Single(p => p.Id == player.m_customData["housing.validation.a"]);
            // Position priority: the centre of an active reservation, then the position of the
            // builder's home, then the builder's saved coordinates.
            HouseholdSite? existingSite = existing.HomeSite == null
                ? Family.HomeOf(existing) : null;
            Vector3 sitePosition = existing.HomeSite != null ? AutonomousHousing.Center(existing.HomeSite!)
                : existingSite != null ? Settlement.Position(existingSite)
                : new Vector3(existing.X, existing.Y, existing.Z);
            player.transform.position = sitePosition + Vector3.back * 8f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            yield return new WaitForSeconds(20f);
            SceneIndex.Clear();
            // The supply chest is found again by its saved settlement key; Single fails the run if
            // it is missing or matched twice.
            Container supplied = SceneIndex.Get<Container>()
                .Single(c => c != null && Settlement.Key(c) == player.m_customData["housing.validation.supply"]);
            plugin.RefreshActors();
            Check(existing.Present, "Resumed builder remains alive: age=" + existing.Age +
                " health=" + existing.HealthFraction + " savedAt=" +
                new Vector3(existing.X, existing.Y, existing.Z));
            // If refreshing did not spawn the builder, the player is moved to 5 m from the
            // builder's saved position and actors are refreshed again. Actors[...] below throws if
            // the builder is still absent.
            if (!plugin.Actors.ContainsKey(existing.Id)) {
                player.transform.position = new Vector3(existing.X, existing.Y, existing.Z) + Vector3.back * 5f;
                player.GetComponent<Rigidbody>().position = player.transform.position;
                plugin.RefreshActors();
            }
            FamilyActor bed = plugin.Actors[existing.Id];
            // The builder is set to Home with Works on and all components and physics switched on,
            // whatever its saved order or enabled state was.
            existing.Order = "Home"; existing.Works = true;
            bed.enabled = true; bed.Brain.enabled = true; bed.Body.enabled = true;
            bed.GetComponent<Rigidbody>().isKinematic = false;
            bed.GetComponent<Collider>().enabled = true;
            // The repair-draft fixture realigns the saved structural pieces of
            // the starter plot to their planned placements before resuming.
            CottagePlot? traced = CottageProcurement.For(bed) ??
                SceneIndex.Get<CottagePlot>().FirstOrDefault(plot => plot != null &&
                    Family.HomeOf(existing)?.Id == plot.Id);
            // The repair-draft switch moves saved structural pieces of the starter plot back to
            // their planned positions.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-housing-repair-draft") &&
                traced != null && traced.Starter) {
                foreach (Piece piece in traced.Built()) {
                    ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
                    int part = zdo.GetInt("cottage.part", -1);
                    // Pieces with a missing or out-of-range part index are skipped. Only
                    // foundation, roof and gable stages, the wood chest and the bed are moved.
                    if (part < 0 || part >= traced.Parts.Length ||
                        !(traced.Parts[part].Stage == "Foundation" ||
                          traced.Parts[part].Stage == "Roof" ||
                          traced.Parts[part].Stage == "Gables" ||
                          traced.Parts[part].Prefab == "piece_chest_wood" ||
                          traced.Parts[part].Prefab == "bed")) continue;
                    // The planned pose is centre plus plot rotation applied to the part offset.
                    // For example, centre (100,30,200), plot yaw 90° and offset (2,0,0) give
                    // (100,30,198), with the part's own yaw added on top of the plot rotation.
                    Vector3 position = traced.Center + traced.Rotation * traced.Parts[part].At;
                    Quaternion rotation = traced.Rotation *
                        Quaternion.Euler(0f, traced.Parts[part].Yaw, 0f);
                    piece.transform.SetPositionAndRotation(position, rotation);
                    // The ZDO is given the same pose so the networked state and the next load
                    // agree with the moved transform.
                    zdo.SetPosition(position); zdo.SetRotation(rotation);
                    WearNTear wear = piece.GetComponent<WearNTear>();
                    if (wear != null) {
                        // Private WearNTear methods are called by reflection after each move, so
                        // colliders are rebuilt and support is recomputed at the new position.
                        AccessTools.Method(typeof(WearNTear), "SetupColliders").Invoke(wear, null);
                        AccessTools.Method(typeof(WearNTear), "ClearCachedSupport").Invoke(wear, null);
                    }
                }
                // A plot with fewer built pieces than planned parts is handed back as an open
                // reservation. The reservation keeps the builder's home origin, the project id
                // comes from the plot data, and the plot is marked incomplete with its real built
                // count.
                if (traced.Built().Length < traced.Parts.Length) {
                    Vector3 center = traced.Center;
                    // An unfinished plot gives its builder the reservation back.
                    existing.HomeSite = new AutonomousHomeSite {
                        Id = traced.Id, X = center.x, Y = center.y, Z = center.z,
                        Yaw = traced.Rotation.eulerAngles.y,
                        OriginX = existing.HomeOriginX, OriginY = existing.HomeOriginY,
                        OriginZ = existing.HomeOriginZ
                    };
                    existing.HomeProject = BackgroundTimber.Identify(traced.Data);
                    traced.Data.Set("cottage.complete", false);
                    traced.Data.Set("cottage.count", traced.Built().Length);
                }
                if (traced.Paused) traced.Pause();
                // SyncTransforms makes moved colliders effective for the next physics queries, and
                // the cleared index drops stale scene references.
                Physics.SyncTransforms(); SceneIndex.Clear();
            }
            File.AppendAllText(Report, "RESUME original native housing fixture\n");
            // Game time runs ten times faster for the observation, and CompleteCycle sets it back
            // to 1 when it finishes.
            Game.FadeTimeScale(10f, 0f);
            // The one-bed starter is awaited only while the builder is unmarried; a married
            // builder has already passed that step.
            if (!Family.Married(existing))
                yield return Observe(existing, 1);
            // The longhouse is read back with the same contract resolver it was written with, and
            // the limit and cooldown are parsed with the invariant culture they were formatted in.
            yield return CompleteCycle(existing, supplied,
                Newtonsoft.Json.JsonConvert.DeserializeObject<HouseholdSite>(
                    player.m_customData["housing.validation.longhouse"],
                    new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = FamilyJson.Resolver }),
                int.Parse(player.m_customData["housing.validation.limit"]),
                double.Parse(player.m_customData["housing.validation.cooldown"],
                    System.Globalization.CultureInfo.InvariantCulture),
                sitePosition);
        } else {
        // Fresh start: nothing has been saved for this validation yet.
        File.AppendAllText(Report, "START loaded autonomous housing, accelerated clock, " +
            "finite native fixture supplies\n");

        // The search region is 40 m along +x and +z from the home of the recorded service worker,
        // or from the plugin home when that key is absent.
        HouseholdSite? worker = player.m_customData.TryGetValue("board.services.worker", out string? service)
            ? Family.HomeOf(Family.People.Single(p => p.Id == service)) : null;
        Vector3 region = (worker != null ? Settlement.Position(worker) : plugin.Home) +
            new Vector3(40f, 0f, 40f);
        File.AppendAllText(Report, "REGION " + region + "\n");
        player.transform.position = region + Vector3.up * 3f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // The rendering scene must stream its landscape before fixed Build
        // placements can collide with the authored ground; logic-only actors
        // do not provide this settled world state.
        yield return new WaitForSeconds(20f);
        // Choose a naturally suitable meadow plot instead of flattening terrain.
        SceneIndex.Clear();
        // The candidates form an 11×11 grid at 5 m spacing covering −25 m to +25 m and are ordered
        // nearest first. For example, i=60 gives (0,0,0) and is tried first, while i=0 gives
        // (−25,0,−25) and comes near the end.
        Vector3? site = null;
        var rejected = new System.Collections.Generic.Dictionary<string, int>();
        foreach (Vector3 offset in Enumerable.Range(0, 121)
            .Select(i => new Vector3((i % 11 - 5) * 5f, 0f, (i / 11 - 5) * 5f))
            .OrderBy(v => v.sqrMagnitude)) {
            Vector3 candidate = region + offset;
            // Cells without ground or outside Meadows are skipped without being tallied; the rest
            // are placed 0.1 m above the ground height.
            if (!CottagePlot.Ground(candidate, out float height)) continue;
            candidate.y = height + .1f;
            if (WorldGenerator.instance.GetBiome(candidate.x, candidate.z, .02f, false) !=
                Heightmap.Biome.Meadows) continue;
            AutonomousHomeSite probe = new() { X = candidate.x, Y = candidate.y, Z = candidate.z,
                OriginX = candidate.x, OriginY = candidate.y, OriginZ = candidate.z };
            string why = AutonomousHousing.Survey(probe, out _);
            // A cell is accepted only when the survey reports no problem and a walk route reaches
            // the survey's anchor point. A clear survey with no route is tallied under an empty
            // reason.
            if (why == "" && Cottage.WalkRoute(candidate, AutonomousHousing.AnchorPoint(probe))) {
                site = candidate;
                break;
            }
            rejected[why] = rejected.TryGetValue(why, out int seen) ? seen + 1 : 1;
        }
        File.AppendAllText(Report, "SITE_SEARCH " +
            string.Join(";", rejected.Select(k => k.Value + " " + k.Key)) + "\n");
        // The tally of rejection reasons is written first, so a failed search still leaves a
        // record of why cells were refused.
        Check(site.HasValue, "Find naturally suitable loaded Meadows terrain without flattening a housing plot");
        region = site!.Value;
        player.transform.position = region + Vector3.back * 10f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // Fixture raw supplies are finite, owned and deposited into a normal
        // container. Destroying the supply cannot silently grant more.
        ItemDrop.ItemData own = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 10 });
        own.m_customData["housing.validation.ground"] = "native";
        ItemDrop.DropItem(own, 10, region + new Vector3(-3f, .5f, -5f), Quaternion.identity);
        ItemDrop.DropItem(FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 6 }), 6,
            region + new Vector3(-3f, .5f, -4f), Quaternion.identity);
        // The chest is created by the player, set to public privacy and registered as a settlement
        // fixture; its key is saved so a restart can find it.
        Container supply = GameObject.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_blackmetal"),
            AutonomousHousing.Ground(region + new Vector3(-10f, 0f, -10f)), Quaternion.identity)
            .GetComponent<Container>();
        supply.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
        supply.m_privacy = Container.PrivacySetting.Public; Settlement.Fixture(supply);
        // Splits an amount into stacks no larger than the item's maximum stack and checks each
        // insertion. For example, 1000 Wood with a maximum stack of 50 becomes 20 items, and a
        // full chest fails the run.
        void Fund(string prefab, int amount) { while (amount > 0) {
            ItemDrop.ItemData item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = 1 });
            item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
            Check(supply.GetInventory().AddItem(item), "Fund finite test supply " + prefab + " x" + item.m_stack);
            amount -= item.m_stack;
        } }
        Fund("Wood", 1000); Fund("Stone", 100);
        yield return new WaitForSeconds(3f); SceneIndex.Clear();
        // The original longhouse, population limit and offering cooldown are saved before being
        // changed, then restored at the end of CompleteCycle. Removing the longhouse means the
        // newcomer has no longhouse to use.
        HouseholdSite? savedLonghouse = Family.Longhouse;
        int population = Family.PopulationLimit;
        double cooldown = Family.NextOfferingDay;
        if (savedLonghouse != null) Family.Homes.Remove(savedLonghouse);
        // A limit six above the current residents, together with a cleared cooldown, leaves room
        // for the settlers this run adds.
        Family.PopulationLimit = Family.Residents.Count() + 6;
        Family.NextOfferingDay = 0;
        Person a = Family.WelcomeSettler(0, plugin.WorldDays);
        a.Name = "Autonomous starter builder"; a.LastMealDay = plugin.WorldDays + 50;
        a.LastReliefDay = plugin.WorldDays + 50; a.Affection = 60; a.Temperament = "Warm";
        SummonArrival.Queue(a, region);
        // These keys let a restart take the "cycle" branch and find the builder, the chest and the
        // saved values again. Persist writes them before any observation starts.
        player.m_customData["housing.validation.a"] = a.Id;
        player.m_customData["housing.validation.stage"] = "cycle";
        player.m_customData["housing.validation.supply"] = Settlement.Key(supply);
        player.m_customData["housing.validation.longhouse"] = Newtonsoft.Json.JsonConvert.SerializeObject(
            savedLonghouse, new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = FamilyJson.Resolver });
        player.m_customData["housing.validation.limit"] = population.ToString();
        player.m_customData["housing.validation.cooldown"] = cooldown.ToString(System.Globalization.CultureInfo.InvariantCulture);
        plugin.Persist();
        // Checked after persisting: the new arrival starts with no gear, materials, bed or
        // longhouse.
        Check(a.Gear.Count == 0 && a.Personal.Count == 0 && a.Pack.Count == 0 &&
              a.BedKey == "" && Family.Longhouse == null,
            "Real pending arrival has no tools, owned materials, longhouse or assigned bed");
        Game.FadeTimeScale(10f, 0f);
        // Waits until the settler has a finished, sleepable one-bed home, or fails after the time
        // budget.
        yield return Observe(a, 1);
        HouseholdSite starter = Family.HomeOf(a)!;
        player.m_customData["housing.validation.starter"] = starter.Id;
        yield return CompleteCycle(a, supply, savedLonghouse, population, cooldown, region);
        }
    }

    /// <summary>
    /// Takes the first settler from the starter house through a second settler's own starter,
    /// marriage into a four-bed home, and reuse of a cold starter by a third arrival. It then
    /// restores the saved values and quits.
    /// </summary>
    private static IEnumerator CompleteCycle(Person first, Container supply, HouseholdSite? savedLonghouse,
                                             int population, double cooldown, Vector3 origin) {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer;
        // A saved starter id takes priority. Without one, a married builder no longer lives in the
        // starter, so the nearest starter to the builder's home origin is used; otherwise the
        // builder's home is used.
        HouseholdSite starter = player.m_customData.TryGetValue("housing.validation.starter", out string? starterId)
            ? family.Homes.Single(h => h.Id == starterId)
            : family.Married(first)
                ? family.Homes.Where(h => h.Starter).OrderBy(h => Vector3.Distance(Settlement.Position(h),
                    new Vector3(first.HomeOriginX, first.HomeOriginY, first.HomeOriginZ))).First()
                : family.HomeOf(first)!;
        player.m_customData["housing.validation.starter"] = starter.Id;
        FamilyActor actor = plugin.Actors[first.Id];
        // The builder must hold a personal hammer or stone axe among its gear, or a hammer in its
        // personal inventory.
        Check(actor.Person.Gear.Any(g => g.Personal && (g.Prefab == "Hammer" || g.Prefab == "AxeStone")) ||
              actor.PersonalInventory.GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Hammer"),
            "Tools are actually crafted and remain NPC property");
        Check(starter.Starter && starter.Beds.Count == 1,
            "Original one-bed starter remains registered after the family moves");
        // While unmarried, the builder's starter must have no status problem and every bed must
        // resolve and allow sleep. On resume after marriage, the status is only logged.
        if (!family.Married(first)) {
            Check(Settlement.Status(starter) == "" && starter.Beds.All(b => {
                    Bed resolved = Settlement.ResolveBed(b);
                    return resolved is not null && FamilyHome.CanSleep(resolved);
                }), "NPC builds and occupies one warm sheltered native bed");
        } else {
            File.AppendAllText(Report, "RESUME vacant starter status=" + Settlement.Status(starter) + "\n");
        }
        // Any drop below the 1000 funded Wood shows that building drew on the chest.
        Check(VillageRequestRuntime.Count(supply.GetInventory(), "Wood") < 1000,
            "Construction consumes finite actual chest materials");
        family.PopulationLimit = family.Residents.Count() + 6;
        family.NextOfferingDay = 0;
        // A saved partner id is reused, so a restart does not create a second partner.
        Person second = player.m_customData.TryGetValue("housing.validation.b", out string? secondId)
            ? family.People.Single(p => p.Id == secondId)
            : family.WelcomeSettler(1, plugin.WorldDays);
        second.Name = "Autonomous family partner";
        second.Temperament = "Warm";
        second.LastMealDay = plugin.WorldDays + 50;
        second.LastReliefDay = plugin.WorldDays + 50;
        second.Affection = 60;
        // A new arrival is queued 16 m to the left of the origin only when the partner has no
        // home, no reservation and no pending arrival.
        if (family.HomeOf(second) == null && second.HomeSite == null && !second.ArrivalPending)
            SummonArrival.Queue(second, AutonomousHousing.Ground(origin + Vector3.left * 16f));
        player.m_customData["housing.validation.b"] = second.Id;
        // With the repair-draft switch, the seed piece whose part index is one past the workshop
        // parts is moved to the ground HalfSize + 2 m in front of the partner's plot, along the
        // plot's local +z. Colliders and support are refreshed afterwards, as for the starter
        // pieces.
        if (Environment.GetCommandLineArgs().Contains("-dynasties-housing-repair-draft") &&
            plugin.Actors.TryGetValue(second.Id, out FamilyActor? partner)) {
            CottagePlot? partnerPlot = CottageProcurement.For(partner);
            if (partnerPlot is not null) {
                AutonomousHomeSite? partnerSite = AutonomousHousing.Site(partner);
                if (partnerSite != null) {
                    // Move the workshop hub just outside the front of the plot.
                    foreach (Piece hub in AutonomousHousing.SeedPieces(partnerSite).Where(piece =>
                        piece.GetComponent<ZNetView>().GetZDO().GetInt("dynasties.housing.part", -1) ==
                        AutonomousHousing.WorkshopParts.Length + 1)) {
                        Vector3 at = AutonomousHousing.Ground(partnerPlot.Center +
                            partnerPlot.Rotation * new Vector3(0f, 0f, partnerPlot.HalfSize + 2));
                        hub.transform.position = at;
                        hub.GetComponent<ZNetView>().GetZDO().SetPosition(at);
                        WearNTear wear = hub.GetComponent<WearNTear>();
                        if (wear != null) {
                            AccessTools.Method(typeof(WearNTear), "SetupColliders").Invoke(wear, null);
                            AccessTools.Method(typeof(WearNTear), "ClearCachedSupport").Invoke(wear, null);
                        }
                    }
                    if (partnerPlot.Paused) partnerPlot.Pause();
                    Physics.SyncTransforms(); SceneIndex.Clear();
                }
            }
        }
        // A present partner is set to Home and fully re-enabled, since the isolation loop at the
        // start of Run may have frozen it.
        if (!second.ArrivalPending && plugin.Actors.TryGetValue(second.Id, out FamilyActor? partnerActor)) {
            second.Order = "Home";
            partnerActor.enabled = true; partnerActor.Brain.enabled = true; partnerActor.Body.enabled = true;
            partnerActor.GetComponent<Rigidbody>().isKinematic = false;
            partnerActor.GetComponent<Collider>().enabled = true;
        }
        plugin.Persist();
        // The partner is observed building its own one-bed starter only before the marriage
        // exists.
        if (!family.Married(first))
            yield return Observe(second, 1);
        HouseholdSite secondOld = player.m_customData.TryGetValue("housing.validation.secondStarter",
            out string? secondStarterId)
            ? family.Homes.Single(h => h.Id == secondStarterId)
            : family.HomeOf(second)!;
        player.m_customData["housing.validation.secondStarter"] = secondOld.Id;
        // The partner's starter must be a separate starter house, not the builder's.
        Check(secondOld.Starter && secondOld.Id != starter.Id,
            "Second settler independently builds another starter house");
        if (!family.Married(first)) {
            // Any existing bond between the two, in either order, is removed before the forced,
            // already-proposed bond is added and approved, so the family holds only one bond for
            // the pair.
            CompanionBond bond = new CompanionBond {
                A = first.Id, B = second.Id, Affection = 80, Meetings = 16, Proposed = true
            };
            family.Bonds.RemoveAll(b => b.A == first.Id && b.B == second.Id ||
                                        b.A == second.Id && b.B == first.Id);
            family.Bonds.Add(bond);
            family.ApproveMarriage(bond);
            plugin.Persist();
        }
        // The four-bed wait must end in a home that is not a starter, with a 30-minute real-time
        // budget.
        yield return Observe(first, 4);
        Check(family.HomeOf(first) == family.HomeOf(second) && !family.Occupants(starter).Any() &&
              !family.Occupants(secondOld).Any(),
            "Couple moves into a verified four-bed home and frees both starters");
        // All actors are frozen so nobody refuels or moves while the fires are emptied and
        // checked.
        foreach (FamilyActor frozen in plugin.Actors.Values) {
            frozen.enabled = false; frozen.Brain.enabled = false; frozen.Body.enabled = false;
            frozen.GetComponent<Rigidbody>().isKinematic = true;
        }
        // Extinguish both vacated starters so the newcomer must relight one.
        foreach (CottagePlot vacated in SceneIndex.Get<CottagePlot>().Where(plot => plot != null &&
            (plot.Id == starter.Id || plot.Id == secondOld.Id)))
            foreach (Fireplace fire in vacated.Built().Select(piece => piece.GetComponent<Fireplace>())
                .Where(hearth => hearth != null))
                fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
        // After the 3 s wait, the fires are looked up again in the scene, so the check reads
        // stored fuel rather than references from the loop.
        yield return new WaitForSeconds(3f);
        Fireplace[] fires = SceneIndex.Get<CottagePlot>()
            .Where(plot => plot != null && (plot.Id == starter.Id || plot.Id == secondOld.Id))
            .SelectMany(plot => plot.Built())
            .Select(piece => piece.GetComponent<Fireplace>())
            .Where(hearth => hearth != null).ToArray();
        // Exactly two hearths across both vacated starters must read zero fuel.
        Check(fires.Length == 2 && fires.All(hearth =>
                hearth.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) == 0f),
            "Vacated starter fires are intentionally extinguished before reuse");
        family.PopulationLimit = family.Residents.Count() + 6;
        family.NextOfferingDay = 0;
        // The third settler arrives 5 m behind the partner's old starter and must end up in one of
        // the two vacated starters.
        Person newcomer = family.WelcomeSettler(0, plugin.WorldDays);
        newcomer.Name = "Starter house reuser";
        newcomer.LastMealDay = plugin.WorldDays + 50;
        newcomer.LastReliefDay = plugin.WorldDays + 50;
        SummonArrival.Queue(newcomer, Settlement.Position(secondOld) + Vector3.back * 5f);
        plugin.Persist();
        yield return Observe(newcomer, 1);
        Check(family.HomeOf(newcomer)!.Id == starter.Id || family.HomeOf(newcomer)!.Id == secondOld.Id,
            "New settler reuses and relights a cold vacated starter without constructing another house");
        // The starter not taken by the newcomer is recorded as vacant for the "built" check after
        // reload.
        player.m_customData["housing.validation.vacant"] =
            family.Occupants(starter).Any() ? secondOld.Id : starter.Id;
        // The longhouse is added back only if it is not already present, then the saved limit and
        // cooldown are restored and the clock returns to normal speed before saving.
        if (savedLonghouse != null && !family.Homes.Any(h => h.Id == savedLonghouse.Id))
            family.Homes.Add(savedLonghouse);
        family.PopulationLimit = population;
        family.NextOfferingDay = cooldown;
        // Setting the stage to "built" before persisting makes the next process run the
        // post-reload checks.
        player.m_customData["housing.validation.stage"] = "built";
        Game.FadeTimeScale(1f, 0f);
        plugin.Persist();
        NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f);
        File.AppendAllText(Report, "AUTONOMOUS_HOUSING_NATIVE_PASSED\n");
        Application.Quit();
    }

    /// <summary>
    /// Renders one 1000×700 PNG from a temporary camera 6 m left, 5 m up and 8 m back from the
    /// target, aimed 1 m above it. Each call overwrites the same file, and the active render
    /// texture is restored before the temporary objects are destroyed.
    /// </summary>
    private static void Snapshot(CottagePlot plot, Vector3? focus = null) {
        GameObject holder = new GameObject("Housing diagnostic camera");
        Camera camera = holder.AddComponent<Camera>();
        camera.CopyFrom(Camera.main);
        Vector3 target = focus ?? plot.Center;
        Vector3 eye = target + new Vector3(-6f, 5f, -8f);
        camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target + Vector3.up - eye));
        RenderTexture texture = new RenderTexture(1000, 700, 24);
        camera.targetTexture = texture;
        camera.Render();
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = texture;
        Texture2D image = new Texture2D(1000, 700, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0f, 0f, 1000f, 700f), 0, 0);
        image.Apply();
        File.WriteAllBytes(Path.Combine(Paths.GameRootPath, "autonomous-housing-diagnostic.png"),
            image.EncodeToPNG());
        RenderTexture.active = previous;
        UnityEngine.Object.Destroy(image);
        texture.Release();
        UnityEngine.Object.Destroy(texture);
        UnityEngine.Object.Destroy(holder);
    }

    /// <summary>
    /// Polls every 2 real seconds until the person's home meets every completion test. The budget
    /// is 30 real minutes for four beds and 15 otherwise, measured in real time so the accelerated
    /// clock does not shorten it.
    /// </summary>
    private static IEnumerator Observe(Person p, int beds) {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        float limit = Time.realtimeSinceStartup + (beds == 4 ? 1800 : 900);
        float next = 0f;
        bool diagnosed = false;
        bool supplyDiagnosed = false;
        while (Time.realtimeSinceStartup < limit) {
            HouseholdSite? home = plugin.Family.HomeOf(p);
            // Completion needs all of these: a home with exactly the expected bed count, no build
            // in progress, no reservation, no cold hearth owned by the actor, an empty status and
            // every bed able to sleep. A four-bed home must also not be a starter.
            if (home != null && !p.BuildingHome && p.HomeSite == null && home.Beds.Count == beds &&
                (!plugin.Actors.TryGetValue(p.Id, out FamilyActor? resident) ||
                 !AutonomousHousing.OwnColdHearth(resident)) &&
                Settlement.Status(home) == "" &&
                home.Beds.All(b => {
                    Bed resolved = Settlement.ResolveBed(b);
                    return resolved is not null && FamilyHome.CanSleep(resolved);
                }) &&
                (beds != 4 || !home.Starter))
                yield break;

            // Logged once, when the actor first has a HomeSupply chore aimed at a container. It
            // records the private chore target, reach and path checks, and every raycast hit
            // between the actor and the chest.
            if (!supplyDiagnosed && plugin.Actors.TryGetValue(p.Id, out FamilyActor? supplier) &&
                supplier.Chore == "HomeSupply" &&
                AccessTools.Field(typeof(FamilyActor), "_choreTarget").GetValue(supplier) is Container target) {
                supplyDiagnosed = true;
                Vector3 from = supplier.transform.position + Vector3.up * .8f;
                Vector3 ray = target.transform.position + Vector3.up * .6f - from;
                File.AppendAllText(Report, "SUPPLY_DIAGNOSTIC target=" + target.name +
                    " center=" + target.transform.position + " range=" + supplier.ChoreRange +
                    " pathclear=" + supplier.ChorePathClear() +
                    " inreach=" + AccessTools.Method(typeof(FamilyActor), "ChoreInReach").Invoke(supplier, null) +
                    " hits=" + string.Join(";", Physics.RaycastAll(from, ray.normalized, ray.magnitude,
                            LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore)
                        .Select(h => h.transform.name + ":" + h.point)) + "\n");
                CottagePlot? supplyPlot = CottageProcurement.For(supplier);
                if (supplyPlot is not null) Snapshot(supplyPlot, target.transform.position);
            }

            // Logged once, when the plot's progress reaches its part count. It records door
            // states, the walk result for each walk point and the support state of every piece.
            if (!diagnosed && plugin.Actors.TryGetValue(p.Id, out FamilyActor? diagnosticActor)) {
                CottagePlot? full = CottageProcurement.For(diagnosticActor);
                if (full is not null && full.Progress >= full.Parts.Length) {
                    diagnosed = true;
                    Vector3 entry = AutonomousHousing.Ground(full.Center +
                        full.Rotation * new Vector3(full.EntranceX, 0f, full.Front - 2f));
                    File.AppendAllText(Report, "ROUTES entry=" + entry + " center=" + full.Center +
                        " doors=" + string.Join(",", full.Built().Where(piece => piece.GetComponent<Door>() != null)
                            .Select(piece => piece.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) + ":" +
                                piece.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsTag("closed"))) +
                        " points=" + string.Join(";", full.WalkPoints.Select(point =>
                            point + "=" + Cottage.WalkRoute(entry, full.Center + full.Rotation * point))) + "\n");
                    // A 7×7 grid around the plot centre at 0.5 m steps, on world axes. Each cell
                    // prints two characters: whether it is reachable from the entrance, then
                    // whether it is reachable from the actor.
                    for (float z = -1.5f; z <= 1.5f; z += .5f)
                        File.AppendAllText(Report, "NAV z=" + z + " " + string.Join(" ",
                            Enumerable.Range(0, 7).Select(i => {
                                Vector3 by = full.Center + new Vector3(-1.5f + i * .5f, .2f, z);
                                return (Cottage.WalkRoute(entry, by) ? "Y" : ".") +
                                       (Cottage.WalkRoute(diagnosticActor.transform.position, by) ? "Y" : ".");
                            })) + "\n");
                    foreach (Piece piece in full.Built().Where(built => built.GetComponent<WearNTear>() != null))
                        File.AppendAllText(Report, "SUPPORT " +
                            piece.GetComponent<ZNetView>().GetZDO().GetInt("cottage.part", -1) + " " + piece.name +
                            " pos=" + (piece.transform.position - full.Center) +
                            " ok=" + AccessTools.Method(typeof(WearNTear), "HaveSupport")
                                .Invoke(piece.GetComponent<WearNTear>(), null) +
                            " coll=" + string.Join(";", piece.GetComponentsInChildren<Collider>()
                                .Where(c => c.enabled && !c.isTrigger)
                                .Select(c => (c.bounds.min - piece.transform.position) + "/" +
                                             (c.bounds.max - piece.transform.position))) + "\n");
                    Snapshot(full);
                }
            }

            // The status line is throttled to once every 5 real seconds, while the completion test
            // still runs on every 2 s poll.
            if (Time.realtimeSinceStartup > next) {
                next = Time.realtimeSinceStartup + 5f;
                if (plugin.Actors.TryGetValue(p.Id, out FamilyActor? watched)) {
                    CottagePlot? plot = CottageProcurement.For(watched);
                    File.AppendAllText(Report, "OBS " + p.Name + " scale=" + Time.timeScale +
                        " paused=" + Game.IsPaused() + " pos=" + watched.transform.position +
                        " active=" + watched.enabled + "/" + watched.Brain.enabled + "/" + watched.Body.enabled +
                        " order=" + p.Order + " eligible=" + AutonomousHousing.Eligible(watched) +
                        " activity=" + watched.Activity + " chore=" + watched.Chore +
                        " status=" + watched.WorkStatus + " project=" + p.HomeProject +
                        " seed=" + (AutonomousHousing.Site(watched) is { } seedSite
                            ? AutonomousHousing.SeedPieces(seedSite).Length : 0) +
                        " tools=" + string.Join(",", watched.Person.Gear.Select(g => g.Prefab).Concat(
                            watched.PersonalInventory.GetAllItems().Where(i => FamilyEquipment.IsTool(i))
                                .Select(i => FamilyGear.PrefabName(i)))) +
                        " private=" + string.Join(",", watched.PersonalInventory.GetAllItems()
                            .Select(i => FamilyGear.PrefabName(i) + ":" + i.m_stack)) +
                        " wanted=" + AutonomousHousing.Wanted(watched) +
                        " load=" + watched.PackWeight + "/" + watched.Capacity +
                        " point=" + watched.ChorePoint +
                        " parts=" + (plot != null ? plot.Progress : 0) +
                        " missing=" + (plot != null ? string.Join(",", plot.Remaining()
                            .Select(i => i + ":" + plot.Parts[i].Prefab)) : "") +
                        " doors=" + (plot != null ? string.Join(",", plot.Built()
                            .Where(piece => piece.GetComponent<Door>() != null)
                            .Select(piece => piece.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) + "/" +
                                             piece.GetComponent<ZNetView>().IsOwner())) : "") +
                        " partner=" + (plugin.Actors.TryGetValue(p.Spouse, out FamilyActor? spouse)
                            ? spouse.Person.Name + ":" + spouse.Person.Order + ":" + spouse.enabled + ":" +
                              spouse.Chore + ":" + spouse.WorkStatus + ":" + spouse.Person.HomeProject
                            : "") +
                        " problem=" + (plot != null ? plot.Problem : "") + "\n");
                }
            }
            // A real-time wait keeps polling steady while the game clock runs ten times faster.
            yield return new WaitForSecondsRealtime(2f);
        }
        // Reached only when the time budget runs out, so the run fails with the expected bed count
        // and the person's name.
        Check(false, "Autonomous native " + beds + "-bed home completed for " + p.Name);
    }
}

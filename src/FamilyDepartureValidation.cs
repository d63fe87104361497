/*
 * Runs an in-game check that a family leaves its village after the player mistreats it, and can
 * optionally build a separate home, appending PASS/FAIL lines to a report file and stopping at the
 * first failure. Run is a coroutine that works in stages across process restarts. A first run
 * picks an existing household, seeds tagged goods, hits the founder three times and waits for the
 * departure scheduler. It then saves a Scenario snapshot to JSON and sets a marker in the player's
 * custom data. A later run sees that marker, reloads the snapshot, and Preserve, Affiliation and
 * Home compare the live family state against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalvaTor;

/// <summary>Forced isolated native proof for mistreatment-driven village departure and a real independent family home.</summary>
internal static class FamilyDepartureValidation
{
    /// <summary>
    /// Setup snapshot of one departing person: Personal and Cargo hold JSON of the private
    /// inventory and work pack for later comparison, and Start is the actor position used for the
    /// no-teleport and started-walking checks.
    /// </summary>
    private sealed class Member
    {
        public string Id = "";
        public string Personal = "";
        public string Cargo = "";
        public string Home = "";
        public Vector3 Start;
    }

    /// <summary>
    /// One original household container: Key is resolved back to its ZDO, Prefab must still match,
    /// and Items is the base64 of the raw item bytes so contents compare byte for byte.
    /// </summary>
    private sealed class Store
    {
        public string Key = "";
        public int Prefab;
        public string Items = "";
    }

    /// <summary>
    /// Everything carried between runs as JSON. Stage records progress ("blocked", "walking",
    /// "building", "built"), and a non-empty Sources list tells a restarted build run that the
    /// materials were already dropped.
    /// </summary>
    private sealed class Scenario
    {
        public string Founder = "";
        public string Builder = "";
        public string Spouse = "";
        public string OldHome = "";
        public string Village = "";
        public string Stage = "";
        public string Mode = "";
        public List<Member> Members = [];
        public List<Store> Stores = [];
        public List<string> Sources = [];
    }

    /// <summary>
    /// Note appends to this file and never truncates it, so lines from successive runs and restarts
    /// accumulate in one report.
    /// </summary>
    private static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "family-departure-validation.txt");
    /// <summary>
    /// The infant and walking variants keep separate snapshot files, so neither overwrites the
    /// other's saved scenario.
    /// </summary>
    private static string Saved(bool infant) => Path.Combine(BepInEx.Paths.GameRootPath, infant ? "family-infant-departure-scenario.json" : "family-departure-scenario.json");

    private static void Note(string text) => File.AppendAllText(Report, text + "\n");
    /// <summary>
    /// Logs the outcome and throws on failure; the exception ends the calling coroutine at that
    /// step, so later stages and the final Application.Quit do not run.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        Note((ok ? "PASS " : "FAIL ") + text); if (!ok) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Puts the observer on the ground 8 units behind the point so the area around it loads;
    /// copying to the rigidbody and syncing transforms makes physics see the move immediately.
    /// </summary>
    private static void MoveObserver(Vector3 at)
    {
        var player = Player.m_localPlayer;
        player.transform.position = AutonomousHousing.Ground(at + Vector3.back * 8f);
        player.GetComponent<Rigidbody>().position = player.transform.position;
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Maps each snapshot member to its live Person; Single throws if an id is gone or appears
    /// twice.
    /// </summary>
    private static Person[] People(Scenario s) => [.. s.Members.Select(m => DynastyPlugin.Instance.Family.People.Single(p => p.Id == m.Id))];
    /// <summary>
    /// Uses a loaded actor's live position, falling back to the stored X/Y/Z when no actor exists
    /// or it has been destroyed.
    /// </summary>
    private static Vector3 Current(Person p) => DynastyPlugin.Instance.Actors.TryGetValue(p.Id, out var a) && a ? a.transform.position : new(p.X, p.Y, p.Z);

    private static void FollowObserver(Scenario s)
    {
        var people = People(s);
        // Centres the observer on the family's average position, for example members at x=0, 3 and
        // 6 give x=3.
        MoveObserver(people.Aggregate(Vector3.zero, (point, p) => point + Current(p)) / people.Length);
    }

    /// <summary>
    /// Flushes loaded actors' inventories into their Person records first, so the JSON compared
    /// below reflects current in-world state. Work cargo must always match exactly. Private goods
    /// must match exactly when exactPrivate is set; otherwise only this person's tagged coin total
    /// must match, e.g. 7 stored and 7 now.
    /// </summary>
    private static void Preserve(Scenario s, bool exactPrivate = false)
    {
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        foreach (var member in s.Members)
        {
            var person = family.People.Single(p => p.Id == member.Id);
            if (plugin.Actors.TryGetValue(person.Id, out var resident) && resident)
            {
                resident.SavePersonal(); resident.SavePack();
            }

            Check(RemoteTransactions.Json(person.Pack) == member.Cargo,
                person.Name + " preserves exact original work cargo and its native metadata");
            if (exactPrivate)
                Check(RemoteTransactions.Json(person.Personal) == member.Personal,
                    person.Name + " preserves all private goods while departure is blocked or affiliation changes");
            else
            {
                // Rebuilds items from the snapshot JSON so their custom data can be read, then
                // sums only coin stacks tagged with this person's id, so untagged coins do not
                // affect the result.
                var stored = JsonConvert.DeserializeObject<List<PackItem>>(member.Personal)!
                    .Where(i => i.Prefab == "Coins")
                    .Select(FamilyGear.Build)
                    .Where(i => i is not null && i!.m_customData.TryGetValue("family.departure.owner", out var owner) && owner == person.Id)
                    .Sum(i => i!.m_stack);
                var current = person.Personal.Where(i => i.Prefab == "Coins").Select(FamilyGear.Build)
                    .Where(i => i is not null && i!.m_customData.TryGetValue("family.departure.owner", out var owner) && owner == person.Id)
                    .Sum(i => i!.m_stack);
                Check(current == stored, person.Name + " keeps the exact tagged private currency through travel and construction");
            }
        }

        // A missing home gives null, and null is not equal to "", so a vanished original home
        // fails this check too.
        var old = family.Homes.SingleOrDefault(h => h.Id == s.OldHome); Check((old?.IndependentVillage == ""), "Original home retains its original village and native ownership record");
        foreach (var store in s.Stores)
        {
            // The null test short-circuits before GetPrefab, which is why the next line can use
            // zdo! safely once the check has passed.
            var zdo = BackgroundTimber.Resolve(store.Key); Check(zdo is not null && zdo.GetPrefab() == store.Prefab, "Original household storage still exists with the same native identity");
            // A null byte array becomes an empty array before encoding, which is how the snapshot
            // encoded it too.
            Check(Convert.ToBase64String(zdo!.GetByteArray(ZDOVars.s_items) ?? []) == store.Items, "All original-home contents and metadata are preserved byte for byte");
        }
    }

    /// <summary>
    /// Verifies the family's new social state: a shared independent village outside the player
    /// household, reciprocal marriage, unchanged parentage of minors, and release from the old
    /// home.
    /// </summary>
    private static void Affiliation(Scenario s)
    {
        var family = DynastyPlugin.Instance.Family; var members = People(s);
        var founder = members.Single(p => p.Id == s.Founder);
        // The non-empty village guard stops members who have no village at all from matching an
        // empty Village.
        Check((s.Village != "" && members.All(p => p.Alive && p.IndependentVillage == s.Village && !family.PlayerHouseholdMember(p))),
            "Spouses and all dependent children share their independent village and retain their identities");
        Check((founder.Spouse == s.Spouse && members.Single(p => p.Id == s.Spouse).Spouse == founder.Id),
            "Marriage remains reciprocal across departure");
        // A minor passes when either parent slot names the founder or the spouse.
        Check((members.Where(p => p.Age < 18f).All(p => p.ParentA == s.Founder || p.ParentB == s.Founder || p.ParentA == s.Spouse || p.ParentB == s.Spouse)),
            "Dependent parentage is retained without reassignment or adoption");
        // Checks both the stored household id and the old home's actual occupant list.
        Check((members.All(p => p.HouseholdId != s.OldHome) && !family.Occupants(family.Homes.Single(h => h.Id == s.OldHome)).Any(p => members.Contains(p))),
            "Only departing family bed reservations are released from their original home");
    }

    /// <summary>
    /// Takes the first member's home as the reference; every member must resolve to that same home,
    /// which must have exactly four beds, must not be a starter home and must belong to the new
    /// village.
    /// </summary>
    private static void Home(Scenario s)
    {
        var family = DynastyPlugin.Instance.Family; var members = People(s); var home = family.HomeOf(members[0]);
        Check((home is not null && home.IndependentVillage == s.Village && !home.Starter && home.Beds.Count == 4 && members.All(p => family.HomeOf(p)?.Id == home.Id)),
            "Entire departed family occupies one independently owned four-bed home");
        // An empty Settlement.Status is taken as the house meeting its requirements; each bed must
        // also resolve and pass CanSleep.
        Check((Settlement.Status(home!) == "" && home!.Beds.All(b => { var bed = Settlement.ResolveBed(b); return bed is not null && FamilyHome.CanSleep(bed); })),
            "Independent family house has genuine usable native beds, roof, heat and storage");
        Check((members.All(p => p.HomeProject == "" && p.HomeSite is null)), "Completed family move releases all construction reservations");
    }

    /// <summary>
    /// Command-line flags choose the infant-refusal variant and whether to continue into
    /// construction; the player's custom-data key decides between fresh setup and a restart check.
    /// </summary>
    internal static IEnumerator Run()
    {
        // Does nothing outside the isolated test mode.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        bool infant = Environment.GetCommandLineArgs().Contains("-dynasties-family-departure-infant");
        bool build = Environment.GetCommandLineArgs().Contains("-dynasties-family-independent-home");
        var plugin = DynastyPlugin.Instance; var family = plugin.Family; var player = Player.m_localPlayer;
        // Economic recovery must succeed before any gameplay is advanced.
        Check(BoardTransferRecovery.Recover(), "Copied family fixture has matching economic journals and can advance gameplay");
        // Shields the observer; a zero pickup range also stops it from collecting the material
        // stacks dropped later.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
        // Freezes all residents and loaded actors, so nobody moves before the test chooses.
        foreach (var bed in family.Residents) bed.Order = "Stay";
        foreach (var actor in plugin.Actors.Values)
        { actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true; }
        // Fixes the time at midday, and sets the private static night flag through reflection so
        // night logic does not run.
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        // The presence of this key in the player's custom data means setup already ran in an
        // earlier process.
        string key = infant ? "family.departure.infant" : "family.departure.scenario";
        Scenario scenario;
        if (player.m_customData.ContainsKey(key))
        {
            // Restart path: reload the snapshot, move the observer near the family and wait 20
            // seconds for the area to load before re-reading actors.
            scenario = JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved(infant)))!;
            FollowObserver(scenario); yield return new WaitForSeconds(20f); plugin.RefreshActors(); SceneIndex.Clear();
            if (infant)
            {
                var founder = family.People.Single(p => p.Id == scenario.Founder);
                // After the restart, the founder must still intend to leave, the blocker must cite
                // the youngest child, and everyone must still be unaffiliated in the old home.
                Check(DepartureRules.Leaving(founder) && DepartureRules.Blocker(family, founder).Contains("youngest child can walk") && People(scenario).All(p => p.IndependentVillage == "" && p.HouseholdId == scenario.OldHome), "Fresh process preserves refused infant-family departure, original homes and intent");
                Preserve(scenario, exactPrivate: true); Check(BoardTransferRecovery.Recover(), "Infant-family refusal does not disturb existing economic recovery"); Note("FAMILY_INFANT_DEPARTURE_BLOCKED_RESTART_PASSED"); Application.Quit(); yield break;
            }
            // Everything other than infant refusal needs the departure affiliation; goods are
            // compared by tagged coin totals only.
            Affiliation(scenario); Preserve(scenario); Check(BoardTransferRecovery.Recover(), "Independent family ownership and property recovery remain idempotent after restart");
            // A finished build only needs the home re-checked before quitting.
            if (scenario.Stage == "built")
            {
                Home(scenario); Note("FAMILY_INDEPENDENT_HOME_RESTART_PASSED"); Application.Quit(); yield break;
            }

            // A walking-stage restart without the build flag ends here; with the flag it falls
            // through to construction below.
            if (!build) { Note("FAMILY_DEPARTURE_RESTART_PASSED"); Application.Quit(); yield break; }
        }
        else
        {
            Note($"NEW CONTROLLED FAMILY RUN {DateTime.UtcNow:o} mode={(infant ? "actual-infant-refusal" : "actual-walking-family")}; no age grants, NPC warps, forced sites or construction progress");
            // Choose an existing native household rather than importing a second, purpose-built
            // fixture: married parents without a pending heir, pregnancy or open request.
            // The resulting departing family may therefore have three or four members.
            Person? founder = null; Person[] moving = [];
            // Candidate founders are married adults below elder age who are not yet independent,
            // not mistreated and not in the player household.
            foreach (var parent in family.Residents.Where(p => p.Age >= 18f && p.Age < plugin.ElderAge.Value && p.IndependentVillage == "" && p.Mistreatment == 0 && family.Married(p) && !family.PlayerHouseholdMember(p)))
            {
                var members = DepartureRules.Household(family, parent); var old = family.HomeOf(parent);
                // Keeps only households of three or four people that are all housed in the
                // parent's home and free of site claims, islands, arrivals, heirs, pregnancies and
                // unsettled requests.
                if (old is not null && members.Length is >= 3 and <= 4 && !members.Any(p => p.HomeSite is not null || p.BuildingHome || p.IslandId != "" || p.HouseholdId != old.Id || p.ArrivalPending || p.Id == family.PendingHeir || p.Id == family.PregnancyMother || p.Id == family.PregnancyFather || family.HouseholdPregnancies.Any(g => members.Any(p => p.Id == g.Mother || p.Id == g.Father)) || family.Requests.Any(q => !q.Settled && members.Any(p => p.Id == q.Employer || p.Id == q.Worker))))
                {
                    var dependents = members.Where(p => p.Age < 18f).ToArray();
                    // The infant variant needs any child under 3. The walking variant needs at
                    // least one dependent, all aged 3 up to 13, e.g. ages 5 and 12.9 qualify but
                    // 2.5 does not.
                    if (infant ? members.Any(p => p.Age < 3f) : dependents.Length > 0 && dependents.All(p => p.Age >= 3f && p.Age < 13f)) { founder = parent; moving = members; break; }
                }
            }
            Check(founder is not null, infant ? "Existing native household has a genuine infant and mutually married parents" : "Existing native household has mutually married parents and genuine walking-age dependent children(3-12)");
            var oldHome = family.HomeOf(founder!)!; MoveObserver(Settlement.Position(oldHome));
            yield return new WaitForSeconds(20f); plugin.RefreshActors(); SceneIndex.Clear(); FamilyHome.Forget();
            Check(moving.All(p => plugin.Actors.TryGetValue(p.Id, out var child) && child), "Existing parents and dependents load at their saved native positions");
            // The builder is the adult with the lowest ordinal id, a culture-independent choice
            // that a restart computes again from the snapshot.
            scenario = new Scenario { Founder = founder!.Id, Spouse = founder.Spouse, OldHome = oldHome.Id, Mode = infant ? "infant" : "walking",
                Builder = moving.Where(p => p.Age >= 18f).OrderBy(p => p.Id, StringComparer.Ordinal).First().Id };
            foreach (var p in moving)
            {
                // Freezes each member and grants full health and a meal deadline 100 world days
                // ahead, so hunger or injury cannot interfere.
                var actor = plugin.Actors[p.Id]; actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true;
                p.Order = "Stay"; p.LastMealDay = plugin.WorldDays + 100d; p.RecoverySeconds = 0f; p.HealthFraction = 1f; actor.Body.SetHealth(actor.Body.GetMaxHealth());
                if (!infant)
                {
                    // Walking variant only: 7 coins tagged with their owner and 2 Flint tagged as
                    // cargo; each insert must accept the full count.
                    var coins = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 7 })!; coins.m_customData["family.departure.owner"] = p.Id;
                    Check(NativePropertyTransfer.Insert(actor.PersonalInventory, coins) == 7, "SETUP seven tagged private Coins for " + p.Name);
                    var cargo = FamilyGear.Build(new PackItem { Prefab = "Flint", Stack = 2 })!; cargo.m_customData["family.departure.cargo"] = p.Id;
                    Check(NativePropertyTransfer.Insert(actor.Pack.GetInventory(), cargo) == 2, "SETUP two tagged private work-cargo Flint for " + p.Name);
                }
                // Saving before the snapshot makes the stored JSON include the just-inserted
                // items.
                actor.SavePersonal(); actor.SavePack();
                scenario.Members.Add(new Member { Id = p.Id, Home = p.HouseholdId, Personal = RemoteTransactions.Json(p.Personal), Cargo = RemoteTransactions.Json(p.Pack), Start = actor.transform.position });
                Note("SETUP existing member " + p.Id + " age=" + p.Age + " parentA=" + p.ParentA + " parentB=" + p.ParentB + " position=" + actor.transform.position + "; health restored and meal grace explicitly granted");
            }
            // The chest count must equal the home's storage count and be non-zero, so every
            // container is covered by the byte snapshot.
            var chests = Settlement.Chests(oldHome); Check(chests.Length == oldHome.Storage.Count() && chests.Length > 0, "Every original native household container is present for exact preservation checks");
            foreach (var chest in chests)
            {
                if (!infant)
                {
                    var resin = FamilyGear.Build(new PackItem { Prefab = "Resin", Stack = 3 })!; resin.m_customData["family.departure.original-home"] = oldHome.Id;
                    Check(NativePropertyTransfer.Insert(chest.GetInventory(), resin) == 3, "SETUP three tagged original-home Resin to preserve");
                }
                // Container.Save is called through reflection so the inserted Resin reaches the
                // ZDO before its bytes are read.
                AccessTools.Method(typeof(Container), "Save").Invoke(chest, []);
                var zdo = chest.GetComponent<ZNetView>().GetZDO(); scenario.Stores.Add(new Store { Key = BackgroundTimber.Identify(zdo), Prefab = zdo.GetPrefab(), Items = Convert.ToBase64String(zdo.GetByteArray(ZDOVars.s_items) ?? []) });
            }
            // Three real player hits, each after the harm cooldown has passed on the gameplay
            // clock, raise the founder's warning stage one at a time.
            var resident = plugin.Actors[founder.Id];
            // Each hit must raise the warning count by exactly one; hits after the first wait
            // until 5 gameplay seconds have passed since the last harm.
            for (int hit = 1; hit <= 3; hit++)
            {
                if (hit > 1)
                {
                    // The 30-second real-time limit bounds the wait if the gameplay clock stalls;
                    // the check that follows then reports the values it saw.
                    float cooldownDeadline = Time.realtimeSinceStartup + 30f;
                    while (family.PlayedSeconds - founder.LastMistreatment < 5d && Time.realtimeSinceStartup < cooldownDeadline) yield return null;
                    Check(family.PlayedSeconds - founder.LastMistreatment >= 5d,
                        $"Gameplay clock advances through the native harm cooldown; played={family.PlayedSeconds} lastHarm={founder.LastMistreatment}");
                }
                float before = resident.Body.GetHealth();
                // A 1-damage hit with the player as attacker must both lower health and record the
                // next warning stage.
                var hitData = new HitData { m_point = resident.transform.position };
                hitData.m_damage.m_damage = 1f; hitData.SetAttacker(player);
                resident.Body.ApplyDamage(hitData, false, false);
                Check(resident.Body.GetHealth() < before,
                    $"Actual native player damage reduces health at stage {hit}; before={before} after={resident.Body.GetHealth()} authority={resident.LocalAuthority}");
                Check(founder.Mistreatment == hit,
                    $"Actual native player damage records family warning stage {hit}; warnings={founder.Mistreatment} played={family.PlayedSeconds} lastHarm={founder.LastMistreatment}");
            }

            if (infant)
            {
                // The scheduler gets 8 seconds to act and must refuse because of the infant,
                // keeping the intent to leave.
                yield return new WaitForSeconds(8f);
                Check(founder.IndependentVillage == "" && DepartureRules.Leaving(founder) && founder.DepartureStatus.Contains("youngest child can walk"),
                    "Native departure scheduler refuses to strand an existing infant and preserves decided intent");
                Check(moving.All(p => p.HouseholdId == oldHome.Id && p.IndependentVillage == ""), "All parents and dependents remain affiliated with their original safe home");
                Preserve(scenario, exactPrivate: true);
                // Stores the snapshot and marker, then persists so a restarted process finds the
                // same blocked state.
                scenario.Stage = "blocked"; File.WriteAllText(Saved(true), JsonConvert.SerializeObject(scenario));
                player.m_customData[key] = scenario.Founder; plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline();
                yield return new WaitForSeconds(5f); Note("FAMILY_INFANT_DEPARTURE_BLOCKED_NATIVE_PASSED"); Application.Quit(); yield break;
            }

            // Waits up to 20 minutes for the scheduler to assign a village, logging its status
            // every 4 seconds.
            float deadline = Time.realtimeSinceStartup + 1200f;
            while (founder.IndependentVillage == "" && Time.realtimeSinceStartup < deadline)
            { Note("DEPARTURE " + founder.DepartureStatus); yield return new WaitForSeconds(4f); }
            Check(founder.IndependentVillage != "", "Mistreated parent obtains a fully surveyed independent family site through the actual scheduler");
            scenario.Village = founder.IndependentVillage; Affiliation(scenario); Preserve(scenario, exactPrivate: true);
            // The members are still frozen, so staying within 2 units of their start shows that
            // the affiliation change did not move anyone.
            Check(scenario.Members.All(m => Vector3.Distance(plugin.Actors[m.Id].transform.position, m.Start) < 2f), "Family affiliation changes without teleporting any parent or dependent");
            // Re-enable the family and let the parents and dependents walk from the old home
            // towards their independent home while the observer follows them.
            foreach (var p in moving)
            { var actor = plugin.Actors[p.Id]; actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true; actor.GetComponent<Rigidbody>().isKinematic = false; p.Works = true; p.Order = "Home"; }
            // Waits up to 240 seconds until no member is still within 5 units of where they
            // started.
            deadline = Time.realtimeSinceStartup + 240f;
            while (scenario.Members.Any(m => Vector3.Distance(Current(family.People.Single(p => p.Id == m.Id)), m.Start) < 5f) && Time.realtimeSinceStartup < deadline)
            { FollowObserver(scenario); Note("WALK " + string.Join("; ", moving.Select(p => p.Name + "=" + Current(p)))); yield return new WaitForSeconds(3f); }
            Check(scenario.Members.All(m => Vector3.Distance(Current(family.People.Single(p => p.Id == m.Id)), m.Start) > 5f), "Both parents and every genuine walking-age dependent physically start the independent journey");
            // Records the walking stage and marker so a restart can resume from here.
            scenario.Stage = "walking"; File.WriteAllText(Saved(false), JsonConvert.SerializeObject(scenario));
            player.m_customData[key] = scenario.Founder;
            foreach (var p in moving) if (plugin.Actors.TryGetValue(p.Id, out var actor) && actor) { actor.SavePersonal(); actor.SavePack(); }
            // Private goods may now differ, so only tagged coin totals are compared.
            Preserve(scenario); plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline(); yield return new WaitForSeconds(5f); Note("FAMILY_DEPARTURE_NATIVE_PASSED");
            if (!build) { Application.Quit(); yield break; }
        }

        // The construction phase is shared by fresh runs and restarted runs; the builder comes
        // from the snapshot.
        var household = People(scenario); var builder = household.Single(p => p.Id == scenario.Builder); FollowObserver(scenario);
        plugin.RefreshActors();
        foreach (var p in household)
        {
            if (plugin.Actors.TryGetValue(p.Id, out var actor) && actor) { actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true; actor.GetComponent<Rigidbody>().isKinematic = false; }
            p.Order = "Home"; p.Works = true; p.LastMealDay = plugin.WorldDays + 100d;
        }
        // An empty Sources list means materials have not yet been dropped for this scenario.
        if (scenario.Sources.Count == 0)
        {
            var village = family.IndependentVillages.Single(v => v.Id == scenario.Village); var center = new Vector3(village.X, village.Y, village.Z);
            MoveObserver(center); yield return new WaitForSeconds(20f); SceneIndex.Clear();
            // One-time, explicit material setup; recorded sources prevent a second setup after restart.
            foreach (var (prefab, quantity) in new[] { ("Wood", 450), ("Stone", 120) })
            {
                // Splits each quantity into drops no larger than the item's maximum stack, e.g.
                // with a maximum of 50, 450 Wood becomes nine drops.
                int remaining = quantity;
                while (remaining > 0)
                {
                    var item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = 1 })!; int stack = Math.Min(remaining, item.m_shared.m_maxStackSize); item.m_stack = stack;
                    // Each drop is placed 0.6 units further along negative x per recorded source
                    // and 0.4 units above the ground, so the drops do not overlap.
                    item.m_customData["family.departure.finite-source"] = scenario.Village; var place = AutonomousHousing.Ground(center + new Vector3(-9f - scenario.Sources.Count * .6f, 0f, -7f)) + Vector3.up * .4f;
                    scenario.Sources.Add(BackgroundTimber.Identify(ItemDrop.DropItem(item, stack, place, Quaternion.identity).GetComponent<ZNetView>().GetZDO()));
                    Note("SETUP one-time finite loose source " + prefab + " x" + stack + "; no subsequent replenishment"); remaining -= stack;
                }
            }
            // Saving the building stage together with Sources stops a restart from dropping the
            // materials a second time.
            scenario.Stage = "building"; File.WriteAllText(Saved(false), JsonConvert.SerializeObject(scenario)); plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline();
        }
        Note("CONTROLLED FAMILY CONSTRUCTION: explicit450Wood/120Stone loose setup supplies, 4x clock, meal grace; no seeded structures/progress, NPC warps or sustainability claim");
        // Runs the game at four times speed for up to 25 real-time minutes while waiting for the
        // builder to gain a home.
        float end = Time.realtimeSinceStartup + 1500f; Game.FadeTimeScale(4f, 0f);
        while (family.HomeOf(builder) is null && Time.realtimeSinceStartup < end)
        { FollowObserver(scenario); var actor = plugin.Actors.TryGetValue(builder.Id, out var loaded) && loaded ? loaded : null; var procurement = actor ? CottageProcurement.For(actor) : null;
            Note("BUILD loaded=" + (actor != null) + " position=" + Current(builder) + " site=" + (builder.HomeSite?.Id ?? "none") + " parts=" + (procurement == null ? "none" : procurement.Built().Length + "/" + procurement.Parts.Length) + " status=" + (actor ? actor.WorkStatus : builder.Intention)); yield return new WaitForSeconds(10f); }
        // Restores normal speed and lets the area settle before the final checks.
        Game.FadeTimeScale(1f, 0f); FollowObserver(scenario); yield return new WaitForSeconds(5f); SceneIndex.Clear();
        Home(scenario); Affiliation(scenario); Preserve(scenario); scenario.Stage = "built"; File.WriteAllText(Saved(false), JsonConvert.SerializeObject(scenario));
        foreach (var p in household) if (plugin.Actors.TryGetValue(p.Id, out var actor) && actor) { actor.SavePersonal(); actor.SavePack(); FamilyGear.Capture(actor); }
        // Validates and persists the final family state so the restart check can confirm the built
        // stage.
        family.Validate(); plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(5f); Note("FAMILY_INDEPENDENT_HOME_NATIVE_PASSED"); Application.Quit();
    }
}

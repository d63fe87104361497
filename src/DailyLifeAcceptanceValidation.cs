/*
 * Drives acceptance checks for household residents in isolated test saves and reports every step
 * through a caller-supplied record callback. Run is a coroutine that moves through fixed stages in
 * order: it waits for fed residents with warm beds, damages the nearest home hearth and waits for
 * a repair, forces night and waits for sleep, then makes the sleepers hungry and waits for them to
 * eat. Each stage throws InvalidOperationException when its real-time deadline passes without
 * success, which ends the coroutine. DailyLifePersistenceValidation works across two processes.
 * Prepare freezes the actors and stores a JSON snapshot in the local player's custom data, and
 * Restart compares that snapshot with fresh captures taken after the recovery routines run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor {
    // Human-in-control acceptance driver, active only for throwaway saves.
    internal static class DailyLifeAcceptanceValidation {
        /// <summary>
        /// Turns a vector into an anonymous object with x, y and z fields, so record payloads carry
        /// plain coordinates instead of a Vector3.
        /// </summary>
        private static object Point(Vector3 p) { return new { x = p.x, y = p.y, z = p.z }; }
        /// <summary>
        /// Calls ClaimBed for each actor and returns true only if every actor gets a bed that
        /// exists and passes CanSleep. An empty actor array returns true.
        /// </summary>
        private static bool BedsReady(FamilyActor[] actors) {
            return actors.All(a => {
                var bed = FamilyHome.ClaimBed(a.Person, Settlement.HomeFor(a.Person), a.Plugin.Family);
                return bed && FamilyHome.CanSleep(bed);
            });
        }
        /// <summary>
        /// Writes one "heating" record per actor. It holds the actor's chore and hunger state, the
        /// contents of each home chest, and the matching cottage plot. It also lists fireplaces
        /// within 12 units of the actor's home point, with their fuel and burning state, and the
        /// actor's personal and pack items. A null home or pack gives null for that field.
        /// </summary>
        private static void HeatingState(string run, FamilyActor[] actors, Action<object> record) {
            var p = DynastyPlugin.Instance;
            foreach (var actor in actors) {
                var home = p.Family.HomeOf(actor.Person);
                // Finds the cottage plot whose Id equals the household's Id; the Unity check skips
                // destroyed plots.
                var cottage = SceneIndex.Get<CottagePlot>().FirstOrDefault(c => c && c.Id == home?.Id);
                record(new { @event = "heating", run, id = actor.Person.Id, point = Point(actor.transform.position),
                    chore = actor.Chore, status = actor.WorkStatus, problem = actor.TravelProblem,
                    hungry = FamilyState.WantsAMeal(actor.Person, p.WorldDays, p.DaysBetweenMeals.Value),
                    lastMeal = actor.Person.LastMealDay,
                    inventory = home == null ? null : Settlement.Chests(home).Select(c => new { key = Settlement.Key(c),
                        items = c.GetInventory().GetAllItems().Select(i => new { name = FamilyGear.PrefabName(i), stack = i.m_stack }).ToArray() }).ToArray(),
                    activity = actor.Activity, workPoint = actor.ChorePoint == null ? null : Point(actor.ChorePoint.Value),
                    cottage = cottage == null ? null : new { id = cottage.Id, built = cottage.Completed, approved = cottage.Approved,
                        independent = cottage.Autonomous, missingHearth = cottage.MissingHearth, problem = cottage.Problem },
                    fires = SceneIndex.Get<Fireplace>().Where(f => f && Vector3.Distance(f.transform.position, Settlement.HomeFor(actor.Person)) < 12f).Select(f => new {
                        point = Point(f.transform.position), key = Settlement.Key(f),
                        home = f.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.cottage.plot", ""),
                        fuel = f.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0f), active = f.IsBurning()
                    }).ToArray(),
                    personal = actor.PersonalInventory.GetAllItems().Select(i => new { name = FamilyGear.PrefabName(i), stack = i.m_stack }).ToArray(),
                    pack = actor.Pack == null ? null : actor.Pack.GetInventory().GetAllItems().Select(i => new { name = FamilyGear.PrefabName(i), stack = i.m_stack }).ToArray() });
            }
        }
        /// <summary>
        /// Each stage depends on the one before it, so a throw in an early stage skips every later
        /// check.
        /// </summary>
        internal static System.Collections.IEnumerator Run(string run, Person[] members, Action<object> record) {
            // Refuses to run unless the save is flagged as an isolated test, because the stages
            // below damage structures and change meal times.
            if (!RemovedContentMigration.IsolatedTest) throw new InvalidOperationException("Daily-life acceptance requires isolated saves");
            var plugin = DynastyPlugin.Instance; var family = plugin.Family;
            // Assumes every member already has an actor in plugin.Actors; the index is by person
            // Id.
            var actors = members.Select(p => plugin.Actors[p.Id]).ToArray();
            record(new { @event = "setup", run, message =
                "Allow up to 180 normal-speed seconds for ordinary hunger, fuel and hearth restoration before warm-bed acceptance; no grants or actor movement" });
            // The deadline uses realtimeSinceStartup, so a change in time scale does not stretch
            // it. One snapshot is taken before the first wait.
            float heatingDeadline = Time.realtimeSinceStartup + 180f; HeatingState(run, actors, record);
            // The loop keeps polling while any bed is not ready or any resident wants a meal. At
            // one poll every 10 seconds, the 180-second limit allows about 18 polls.
            while ((!BedsReady(actors) || actors.Any(a => FamilyState.WantsAMeal(a.Person, plugin.WorldDays, plugin.DaysBetweenMeals.Value)))
                && Time.realtimeSinceStartup < heatingDeadline) {
                // The Unity null check on an actor also catches one that was destroyed.
                if (actors.Any(a => !a || !a.Person.Alive)) throw new InvalidOperationException("Lost living resident during household heating");
                yield return new WaitForSecondsRealtime(10f);
                // Resets SceneIndex and FamilyHome before the next snapshot, so both the snapshot
                // and the loop's bed test start from fresh indexes.
                SceneIndex.Clear(); FamilyHome.Forget(); HeatingState(run, actors, record);
            }
            // Hunger is tested on its own after the loop. Bed failures are reported per actor in
            // the preflight pass that follows.
            if (actors.Any(a => FamilyState.WantsAMeal(a.Person, plugin.WorldDays, plugin.DaysBetweenMeals.Value))) throw new InvalidOperationException("Residents could not obtain real meals during bounded ordinary household preparation; inspect heating stock/route diagnostics");
            // The flag lets every actor's preflight record be written before the stage fails.
            bool preparationFailed = false;
            foreach (var actor in actors) {
                var b = FamilyHome.ClaimBed(actor.Person, Settlement.HomeFor(actor.Person), family);
                // When there is no bed, cover stays 0 and roof stays false in the record.
                float cover = 0; bool roof = false; if (b) Cover.GetCoverForPoint(b.GetSpawnPoint(), out cover, out roof);
                record(new { @event = "daily-life-preflight", run, id = actor.Person.Id, point = Point(actor.transform.position),
                    bed = b ? Point(b.transform.position) : null, cover, roof,
                    sheltered = b && (bool)EffectArea.IsPointInsideArea(b.transform.position, EffectArea.Type.Heat),
                    sleeping = b && FamilyHome.CanSleep(b), chore = actor.Chore, status = actor.WorkStatus,
                    hammerDurability = actor.Body.GetInventory().GetAllItems().Concat(actor.PersonalInventory.GetAllItems())
                        .Where(i => FamilyGear.PrefabName(i) == "Hammer").Select(i => i.m_durability).ToArray() });
                if (!b || !FamilyHome.CanSleep(b)) preparationFailed = true;
            }
            if (preparationFailed) throw new InvalidOperationException("Daily-life assigned beds remain missing/cold/unsheltered after bounded ordinary heating; inspect heating and daily-life-preflight diagnostics");
            // Household hearth: damage the native home hearth and wait for the
            // residents to repair it through ordinary AI.
            var home = family.HomeOf(members[0]);
            // Picks, from the fireplaces HouseholdRequests allows for this home, the one nearest
            // the home position. Squared distance gives the same order without a square root.
            var fire = SceneIndex.Get<Fireplace>().Where(f => f && HouseholdRequests.TargetAllowed(home, f))
                .OrderBy(f => (f.transform.position - Settlement.Position(home)).sqrMagnitude).FirstOrDefault();
            if (!fire) throw new InvalidOperationException("Household has no native hearth for maintenance acceptance");
            var wear = fire.GetComponent<WearNTear>();
            if (!wear) throw new InvalidOperationException("Native household hearth has no repairable structure");
            // Deals blunt damage equal to 40% of the structure's m_health. For example, with 1000
            // health it deals 400 damage, which leaves about 60% if nothing reduces it.
            wear.Damage(new HitData { m_point = fire.transform.position, m_damage = new HitData.DamageTypes { m_blunt = wear.m_health * .4f } });
            // Resistances or other damage handling could shrink the hit, so the stage requires
            // health below 90% before it counts as a real repair need.
            if (wear.GetHealthPercentage() > .9f) throw new InvalidOperationException("Controlled hearth damage did not create a real repair need");
            record(new { @event = "setup", run, message = "Damage the existing native home hearth; both residents continue ordinary AI; no repair invocation or teleport", health = wear.GetHealthPercentage() });
            float repairDeadline = Time.realtimeSinceStartup + 120f;
            // Waits until health reaches 99.9% or 120 real seconds pass. The wear check stops the
            // loop if the structure is destroyed.
            while (wear && wear.GetHealthPercentage() < .999f && Time.realtimeSinceStartup < repairDeadline) {
                yield return new WaitForSecondsRealtime(5f); HeatingState(run, actors, record);
            }
            if (!wear || wear.GetHealthPercentage() < .999f) throw new InvalidOperationException("Residents did not physically repair their damaged household hearth");
            record(new { @event = "acceptance", run, message = "Ordinary resident AI physically reaches and repairs an actually damaged household hearth" });
            // Controlled night. Nobody moves actors or grants an item;
            // residents must reach their beds before the deadline.
            var env = EnvMan.instance;
            // Saves the debug time settings so the finally block can restore them, even when a
            // later stage throws.
            bool previousDebug = env.m_debugTimeOfDay; float previousTime = env.m_debugTime;
            try {
                // Debug time of day is switched on and fixed at 0.9 of a day, and the static
                // s_isNight field is set through reflection so that EnvMan.IsNight reports night.
                env.m_debugTimeOfDay = true; env.m_debugTime = .9f;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, true);
                record(new { @event = "setup", run, message = "Controlled night: residents must walk to assigned warm beds using ordinary AI; no actor movement or item grants" });
                float deadline = Time.realtimeSinceStartup + 120f;
                // Polls every 10 seconds until every actor is sleeping or 120 real seconds pass,
                // writing a bed-route record per actor each time.
                while (actors.Any(a => !a.Sleeping) && Time.realtimeSinceStartup < deadline) {
                    if (actors.Any(a => !a || !a.Person.Alive)) throw new InvalidOperationException("Lost living resident during bed-route acceptance");
                    foreach (var actor in actors) {
                        var bed = FamilyHome.ClaimBed(actor.Person, Settlement.HomeFor(actor.Person), family);
                        // The (bool)bed casts use Unity's existence check first, so CanSleep,
                        // DestinationAllowed and BedPoint are called only on a bed that exists.
                        record(new { @event = "bed-route", run, id = actor.Person.Id, sleeping = actor.Sleeping,
                            chore = actor.Chore, activity = actor.Activity, status = actor.WorkStatus,
                            problem = actor.TravelProblem, night = EnvMan.IsNight(), bed = (bool)bed && FamilyHome.CanSleep(bed),
                            allowed = (bool)bed && actor.DestinationAllowed("Bed", bed),
                            point = Point(actor.transform.position),
                            destination = bed ? Point(bed.transform.position) : null,
                            resting = (bool)bed && FamilyHome.BedPoint(bed, actor.transform.position) is Vector3 rest ? Point(rest) : null,
                            workPoint = actor.ChorePoint == null ? null : Point(actor.ChorePoint.Value),
                            fireDetourPoint = actor.Brain.FireDetourPoint == null ? null : Point(actor.Brain.FireDetourPoint.Value),
                            travelDiagnostic = actor.BedTravelDiagnostic(),
                            blocker = actor.CrowdBlockerId, radius = actor.Body.GetRadius(), fireRoute = actor.Brain.FireRouteStatus,
                            fireHazards = actor.Brain.FireRouteHazards.Select(b => new { min = Point(b.min), max = Point(b.max) }).ToArray() }); }
                    yield return new WaitForSecondsRealtime(10f);
                }
                // Final positions and chores are recorded before the pass or fail test, so a
                // failure still leaves evidence.
                foreach (var actor in actors)
                    record(new { @event = "sleep-result", run, id = actor.Person.Id, sleeping = actor.Sleeping,
                        chore = actor.Chore, status = actor.WorkStatus, point = Point(actor.transform.position),
                        destination = actor.ChorePoint == null ? null : Point(actor.ChorePoint.Value) });
                if (actors.Any(a => !a.Sleeping)) throw new InvalidOperationException("Residents did not physically reach and sleep in their assigned warm beds");
                record(new { @event = "acceptance", run, message = "All residents physically walk to and sleep in their assigned warm sheltered beds" });
                // Make the sleeping residents hungry, then wait for them to wake
                // and eat real food.
                var meals = members.ToDictionary(p => p.Id, p => plugin.WorldDays - plugin.DaysBetweenMeals.Value - .01);
                foreach (var p in members) p.LastMealDay = meals[p.Id];
                deadline = Time.realtimeSinceStartup + 120f;
                // A meal counts only if LastMealDay rises above the stored value. The loop waits
                // until every actor is awake and has eaten, or until 120 seconds pass.
                while (actors.Any(a => a.Sleeping || a.Person.LastMealDay <= meals[a.Person.Id]) && Time.realtimeSinceStartup < deadline) {
                    foreach (var actor in actors) { var h = family.HomeOf(actor.Person);
                        record(new { @event = "wake-route", run, id = actor.Person.Id, sleeping = actor.Sleeping,
                            chore = actor.Chore, activity = actor.Activity, status = actor.WorkStatus, problem = actor.TravelProblem,
                            lastMeal = actor.Person.LastMealDay, point = Point(actor.transform.position), workPoint = actor.ChorePoint == null ? null : Point(actor.ChorePoint.Value),
                            blocker = actor.CrowdBlockerId,
                            pantry = FamilyHome.Pantry(Settlement.HomeFor(actor.Person), actor) != null, fireRoute = actor.Brain.FireRouteStatus,
                            inventory = Settlement.Chests(h).Select(c => new { key = Settlement.Key(c),
                                items = c.GetInventory().GetAllItems().Select(i => new { name = FamilyGear.PrefabName(i), stack = i.m_stack }).ToArray() }).ToArray() }); }
                    yield return new WaitForSecondsRealtime(10f);
                }
                foreach (var actor in actors)
                    record(new { @event = "wake-result", run, id = actor.Person.Id, sleeping = actor.Sleeping,
                        meal = actor.Person.LastMealDay, chore = actor.Chore, status = actor.WorkStatus,
                        point = Point(actor.transform.position) });
                // Uses the same test as the loop, so reaching the deadline with anyone asleep or
                // unfed fails the stage.
                if (actors.Any(a => a.Sleeping || a.Person.LastMealDay <= meals[a.Person.Id])) throw new InvalidOperationException("Sleeping hungry residents did not wake and walk to real food");
                record(new { @event = "acceptance", run, message = "Already sleeping residents wake hungry and physically reach real food at night" }); }
            finally { env.m_debugTimeOfDay = previousDebug; env.m_debugTime = previousTime; }
        }
    }

    // Restart evidence. Captures household assignments and native goods before the
    // restart, then verifies them in a second process of the same build using the
    // same member/chest keys.
    internal static class DailyLifePersistenceValidation {
        /// <summary>
        /// The custom-data key on the local player that holds the baseline JSON between the two
        /// processes.
        /// </summary>
        private const string Key = "daily.life.acceptance.restart";
        /// <summary>
        /// Fields start as empty strings and dictionaries, so a captured instance and a
        /// deserialized one serialize with the same shape for the string comparison in Restart.
        /// </summary>
        private sealed class Saved { public string Hash = "", World = ""; public Dictionary<string, string> Residents = new Dictionary<string, string>(), Chests = new Dictionary<string, string>(); public string Requests = ""; }
        /// <summary>
        /// Hashes the bytes of the executing assembly file with SHA-256 and returns the hex digits
        /// without dashes. This ties a baseline to one exact build.
        /// </summary>
        private static string Hash() {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location))).Replace("-", "");
        }
        /// <summary>
        /// Groups items by a JSON identity made of prefab name, quality, variant, crafter and
        /// custom data sorted by key, sums the stacks, and sorts by identity. The result does not
        /// depend on slot order. For example, two matching stacks of 20 and 5 become one entry with
        /// stack 25.
        /// </summary>
        private static string Goods(IEnumerable<ItemDrop.ItemData> items) {
            return JsonConvert.SerializeObject(items.GroupBy(i => JsonConvert.SerializeObject(new { name = FamilyGear.PrefabName(i), i.m_quality, i.m_variant, i.m_crafterID,
                data = i.m_customData.OrderBy(k => k.Key).Select(k => new { k.Key, k.Value }).ToArray() })).OrderBy(g => g.Key)
                .Select(g => new { g.Key, stack = g.Sum(i => i.m_stack) }).ToArray());
        }
        /// <summary>
        /// Builds a snapshot holding the build hash, the world UID, each resident's home and goods,
        /// each chest's goods and the related requests. It throws if any required object is not
        /// loaded.
        /// </summary>
        private static Saved Capture(Person[] members, HouseholdSite[] homes) {
            var p = DynastyPlugin.Instance; var s = new Saved { Hash = Hash(), World = ZNet.instance.GetWorldUID().ToString() };
            foreach (var person in members) {
                // A resident that is dead, missing, destroyed or without a pack aborts the capture
                // instead of producing a partial baseline.
                if (!person.Alive || !p.Actors.TryGetValue(person.Id, out var actor) || !actor || !actor.Pack)
                    throw new InvalidOperationException("Restart capture requires every original resident alive and loaded");
                // Personal, pack and body items are merged into one goods string, so moving items
                // between these inventories leaves the snapshot unchanged.
                s.Residents[person.Id] = JsonConvert.SerializeObject(new { home = p.Family.HomeOf(person)?.Id, goods = Goods(
                    actor.PersonalInventory.GetAllItems().Concat(actor.Pack.GetInventory().GetAllItems()).Concat(actor.Body.GetInventory().GetAllItems())) });
            }
            foreach (var h in homes) { var chests = Settlement.Chests(h);
                // Compares loaded chests with the household's registered storage count, so an
                // unloaded chest cannot pass as an empty one.
                if (chests.Length != h.Storage.Count()) throw new InvalidOperationException("Restart capture requires all registered household chests loaded");
                foreach (var c in chests) s.Chests[Settlement.Key(c)] = Goods(c.GetInventory().GetAllItems()); }
            // The delivery chest is included only when its key was stored on the local player.
            if (Player.m_localPlayer.m_customData.TryGetValue("daily.life.delivery.chest", out var deliveryKey)) {
                var chest = SceneIndex.Get<Container>().FirstOrDefault(c => c && Settlement.Key(c) == deliveryKey);
                if (!chest) throw new InvalidOperationException("Restart capture requires the original native delivery chest loaded");
                s.Chests[deliveryKey] = Goods(chest.GetInventory().GetAllItems()); }
            // Keeps only requests where a member is the worker or employer, or whose project is
            // one of the homes. They are ordered by Id for a stable string.
            s.Requests = JsonConvert.SerializeObject(p.Family.Requests.Where(q => members.Any(m => q.Worker == m.Id || q.Employer == m.Id) || homes.Any(h => q.Project == h.Id))
                .OrderBy(q => q.Id).Select(q => new { q.Id, q.State, worker = q.Worker, q.Delivered, q.Paid, q.Earned, q.Refunded, q.Escrow }).ToArray());
            return s;
        }
        /// <summary>
        /// Disables each actor and its brain before saving its state, packs and gear. This way the
        /// later Capture sees the same values that were just persisted.
        /// </summary>
        internal static void Prepare(Person[] members, HouseholdSite[] homes, Action<object> record) {
            var p = DynastyPlugin.Instance;
            foreach (var person in members) { var actor = p.Actors[person.Id]; actor.enabled = false; actor.Brain.enabled = false; actor.CaptureState(); actor.SavePack(); actor.SavePersonal(); FamilyGear.Capture(actor); }
            Player.m_localPlayer.m_customData[Key] = JsonConvert.SerializeObject(Capture(members, homes));
            record(new { @event = "restart-prepared", message = "Saved original household IDs, private/cargo/equipped quantities and metadata, pantry stock and request payments; exact DLL hash retained" });
        }
        internal static IEnumerator Restart(Person[] members, HouseholdSite[] homes, Action<object> record) {
            // Fails when the save is not an isolated test or no baseline was stored by Prepare.
            if (!RemovedContentMigration.IsolatedTest || !Player.m_localPlayer.m_customData.TryGetValue(Key, out var json)) throw new InvalidOperationException("Daily-life restart has no completed same-candidate baseline");
            var saved = JsonConvert.DeserializeObject<Saved>(json);
            // A different build hash or world UID records both snapshots for diagnosis and then
            // fails. Such a run never counts as acceptance.
            if (saved.Hash != Hash() || saved.World != ZNet.instance.GetWorldUID().ToString()) { record(new { @event = "restart-diagnostic-only", before = saved, after = Capture(members, homes) }); throw new InvalidOperationException("Daily-life restart candidate/world differs from baseline; diagnostic only, never acceptance"); }
            // Runs three passes. Each pass runs both recovery routines and then recaptures, so
            // recovery must leave the snapshot unchanged each time it is repeated.
            for (int i = 0; i < 3; i++) {
                if (!BoardTransferRecovery.Recover() || !WageRecovery.Recover()) throw new InvalidOperationException("Daily-life restart recovery is not ready");
                var observed = Capture(members, homes);
                // Compares the two serialized strings. Any differing field, value or order fails
                // on that pass and records both snapshots.
                if (JsonConvert.SerializeObject(observed) != JsonConvert.SerializeObject(saved)) { record(new { @event = "restart-mismatch", before = saved, after = observed }); throw new InvalidOperationException("Daily-life restart changed original residents/property/pantry/request payments on recovery pass " + i); }
            }
            record(new { @event = "acceptance", message = "Fresh process restored exact-candidate household identities, native quantities/metadata and request payments; repeated recovery preserved them", marker = "DAILY_LIFE_RESTART_PASSED" });
            // Pauses two real seconds after the acceptance record, then quits the application with
            // exit code 0.
            yield return new WaitForSecondsRealtime(2f);
            Application.Quit(0);
        }
    }
}

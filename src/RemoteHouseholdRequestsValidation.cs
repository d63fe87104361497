/*
 * Runs a two-phase in-game test of remote household delivery requests, appending PASS and FAIL
 * lines to a report file and quitting the application at the end of each phase. The first phase
 * picks an eligible household and a nearby worker. It grants tagged Coins, tagged berries, a
 * finite berry drop and, if none is found nearby, a notice board. It then moves the player far
 * enough away to unload both people and calls RemoteHouseholdRequests.Tick directly, waiting for
 * the worker to finish the request. The request id and both Coin totals are stored in the player's
 * custom data, and the next launch sees them and only re-checks persistence and recovery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor {
    // One-shot physical proof.  It is inactive outside an isolated test run; the
    // restart pass re-checks the newly settled remote contract.
    internal static class RemoteHouseholdRequestsValidation {
        /// <summary>
        /// The path is rebuilt on every access and every writer appends, so one file collects the
        /// lines of both phases and of any earlier runs.
        /// </summary>
        private static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "remote-household-requests-validation.txt");

        /// <summary>
        /// The line is written before the throw, so a failure is always recorded. The exception
        /// ends the Run coroutine at that step, so later checks and Application.Quit are never
        /// reached.
        /// </summary>
        private static void Check(bool ok, string why) {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n");
            if (!ok) throw new InvalidOperationException(why);
        }

        /// <summary>
        /// Sums every personal "Coins" entry, tagged or not. For example, 20 granted tagged Coins
        /// plus 7 older ones gives 27. Pack contents are not counted.
        /// </summary>
        private static int Coins(Person person) =>
            person.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack);

        /// <summary>
        /// True only for 1 to 32 storage fixtures whose keys all parse as 32-digit hyphen-free
        /// GUIDs ("N" format). An empty storage list fails on Any, and a 33rd fixture fails on the
        /// count.
        /// </summary>
        private static bool NativeFixtureShape(HouseholdSite home) =>
            home.Storage.Any() && home.Storage.Count() <= 32 &&
            home.Storage.All(f => Guid.TryParseExact(f.Key, "N", out _));

        /// <summary>
        /// Report-only helper that writes one PANTRY summary line and then one line per registered
        /// fixture, matching each key against loaded Containers and against stored records in the
        /// home's zone.
        /// </summary>
        private static void Diagnose(HouseholdSite home) {
            Container[] accessible = FamilyHome.AccessibleChests(Settlement.Position(home));
            Container[] loaded = SceneIndex.Get<Container>().Where(c => c).ToArray();
            List<ZDO> sectorRecords = new List<ZDO>();
            // Only the records collected here, from the zone containing the home position, are
            // searched for fixture keys below.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Settlement.Position(home)), new SimulationDistance(1, 0, true), sectorRecords);
            File.AppendAllText(Report, "PANTRY home=" + home.Id + " name=" + home.Name + " at=" + Settlement.Position(home) + " requested=" + home.Storage.Count() +
                " accessible=" + string.Join(",", accessible.Select(Settlement.Key)) + " native-records=" + sectorRecords.Count + "\n");
            foreach (HomeFixture fixture in home.Storage.Take(32)) {
                Container loadedChest = loaded.FirstOrDefault(c => Settlement.Key(c) == fixture.Key);
                // Only the first 4096 sector records are scanned, so a matching record further
                // along is reported as "missing".
                ZDO record = sectorRecords.Take(4096)
                    .FirstOrDefault(d => d.GetString("dimensional.valheim.dynasties.home-fixture", "") == fixture.Key);
                File.AppendAllText(Report, "PANTRY requested-key=" + fixture.Key + " requested-at=" + new Vector3(fixture.X, fixture.Y, fixture.Z) +
                    " native=" + (record != null ? record.m_uid + " prefab=" + ZNetScene.instance.GetPrefab(record.GetPrefab())?.name + " at=" + record.GetPosition() : "missing") +
                    " loaded=" + (loadedChest != null) + " accessible=" + (loadedChest != null && accessible.Contains(loadedChest)) +
                    " public=" + (loadedChest ? loadedChest.m_privacy.ToString() : "unknown") +
                    " busy=" + (loadedChest != null && loadedChest.IsInUse()) +
                    " roof=" + (loadedChest != null && FamilyHome.UnderRoof(loadedChest)) +
                    " owner=" + (loadedChest != null && loadedChest.GetComponent<ZNetView>().IsOwner()) + "\n");
            }
        }

        /// <summary>
        /// Coroutine that does nothing unless the isolated test flag is set. It branches on whether
        /// a saved request id from an earlier phase exists.
        /// </summary>
        internal static IEnumerator Run() {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            string saved;
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState family = plugin.Family;
            Player player = Player.m_localPlayer;
            // God and ghost mode keep the player out of the test, and a zero pickup range stops
            // the player from collecting the spawned berries.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0f;
            foreach (Person p in family.Residents) p.Order = "Stay";
            // Every loaded actor is frozen by disabling its behaviour components and making its
            // body kinematic, so nothing moves until the test chooses.
            foreach (FamilyActor actor in plugin.Actors.Values) {
                actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false;
                actor.GetComponent<Rigidbody>().isKinematic = true;
            }
            // Time of day is pinned to the middle of the cycle, and the private static night flag
            // is cleared through reflection so that it matches.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = .5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

            // The key is written only at the end of a successful first phase, so its presence
            // selects the restart checks.
            if (player.m_customData.TryGetValue("remote.household.request", out saved)) {
                // Single throws if the saved request, its employer or its worker is missing or
                // duplicated. That also ends the run, but without a FAIL line.
                VillageRequest savedRequest = family.Requests.Single(q => q.Id == saved);
                Person savedOwner = family.People.Single(p => p.Id == savedRequest.Employer);
                Person savedWorker = family.People.Single(p => p.Id == savedRequest.Worker);
                Check(savedRequest.State == "Completed" && savedRequest.Settled && savedRequest.Quantity == 1 && savedRequest.Delivered == 1,
                    "Fresh process preserves exactly one completed, privately funded household request");
                // Both totals must equal exactly the strings stored before the first phase quit.
                // int.Parse throws if either key is absent.
                Check(Coins(savedOwner) == int.Parse(player.m_customData["remote.household.owner.after"]) &&
                    Coins(savedWorker) == int.Parse(player.m_customData["remote.household.worker.after"]),
                    "Fresh process preserves exact household spending and worker earnings");
                // Recover runs first, and the duplicate count is checked only when it returns
                // true.
                Check(BoardTransferRecovery.Recover() && family.Requests.Count(q => q.Id == saved) == 1,
                    "New-contract journal and native board receipt recover without duplicate registration");
                // Each pack Raspberry entry is rebuilt into item data, and only entries carrying
                // the cargo tag count. The expected 2 are the berries granted in the first phase.
                Check(savedWorker.Pack.Where(i => i.Prefab == "Raspberry").Select(FamilyGear.Build).Where(i => i != null && i.m_customData.ContainsKey("household.private.cargo")).Sum(i => i.m_stack) == 2,
                    "Original tagged private worker food survives restart");
                File.AppendAllText(Report, "REMOTE_HOUSEHOLD_REQUESTS_RESTART_PASSED\n");
                Application.Quit();
                yield break;
            }

            File.AppendAllText(Report, "CONTROLLED FIXTURE: existing registered homes and residents; explicit one-time native board/food/Coins grants and pantry withdrawals, no sustainability claim.\n");
            // Candidates are present adults under elder age who live in a registered home. They
            // are not the player's household members, not leaving and not moving, and have no
            // accepted or unpaid work.
            Person[] householded = family.Residents.Where(p => p.Present && p.Age >= 18 && p.Age < plugin.ElderAge.Value &&
                !p.Candidate && !p.ArrivalPending && !p.BuildingHome && p.HomeSite == null &&
                !DepartureRules.Leaving(p) && !family.PlayerHouseholdMember(p) && family.HomeOf(p) != null &&
                !family.NeedsAutonomousHome(p) && !family.Requests.Any(q => q.Worker == p.Id && (q.State == "Accepted" || q.Earned > q.Paid))).ToArray();
            // Each distinct home is taken once, by the first entry per Id. Up to 32 with a
            // non-GUID fixture layout are logged and otherwise left alone.
            foreach (HouseholdSite skipped in householded.Select(family.HomeOf)
                    .GroupBy(h => h.Id).Select(g => g.First()).Where(h => !NativeFixtureShape(h)).Take(32)) {
                File.AppendAllText(Report, "CANDIDATE skipped non-native fixture-key shape home=" + skipped.Id + " name=" + skipped.Name +
                    " keys=" + string.Join(",", skipped.Storage.Select(f => f.Key)) + "; registrations and goods left unchanged\n");
            }
            Person[] observable = householded.Where(p => NativeFixtureShape(family.HomeOf(p))).ToArray();
            Person owner = null, worker = null;
            Vector3 route = Vector3.zero;
            Container chest = null;
            Container[] chests = Array.Empty<Container>();
            FamilyActor ownerActor = null;
            RememberedOffers book = null;
            RemoteHouseholdTemplate careFunding = null;
            VillageRequest request = null;
            float deadline;

            // Inspect a bounded number of candidate households before granting any
            // board, food or Coins.
            foreach (IGrouping<string, Person> group in observable.GroupBy(p => family.HomeOf(p).Id).Take(8)) {
                // The first member of the household without an open commitment there becomes the
                // employer candidate; a household with none is skipped.
                Person candidate = group.FirstOrDefault(p => !RemoteHouseholdRules.OpenCommitment(family, p.Id, group.Key));
                if (candidate == null) continue;
                HouseholdSite candidateHome = family.HomeOf(candidate);
                // The player is placed on the ground 8 m behind the home. The rigidbody position
                // is set and transforms are synced so physics uses the new spot before the wait.
                player.transform.position = AutonomousHousing.Ground(Settlement.Position(candidateHome) + Vector3.back * 8f);
                player.GetComponent<Rigidbody>().position = player.transform.position;
                Physics.SyncTransforms();
                yield return new WaitForSeconds(20f);
                // After the area has loaded, actors are refreshed and the three lookup caches are
                // cleared, so the searches below see the newly loaded objects.
                plugin.RefreshActors();
                SceneIndex.Clear(); Settlement.Forget(); FamilyHome.Forget();
                Diagnose(candidateHome);
                Container[] observed = FamilyHome.AccessibleChests(Settlement.Position(candidateHome));
                // Every registered fixture must appear among the accessible chests, and the
                // candidate's actor must be loaded.
                if (candidateHome.Storage.All(f => observed.Any(c => Settlement.Key(c) == f.Key)) &&
                        plugin.Actors.TryGetValue(candidate.Id, out FamilyActor candidateActor) && candidateActor) {
                    // The worker must come from the same independent village, with a home closer
                    // than 0.8 × WorkRange to the employer's home (e.g. under 80 m when WorkRange
                    // is 100) and a loaded actor. The nearest by recorded position wins.
                    Person ally = observable.Where(p => p.Id != candidate.Id && p.IndependentVillage == candidate.IndependentVillage &&
                            Vector3.Distance(Settlement.Position(family.HomeOf(p)), Settlement.Position(candidateHome)) < plugin.WorkRange * .8f)
                        .Where(p => plugin.Actors.TryGetValue(p.Id, out FamilyActor near) && near)
                        .OrderBy(p => Vector3.Distance(new Vector3(p.X, p.Y, p.Z), Settlement.Position(candidateHome)))
                        .FirstOrDefault();
                    // Moving on leaves owner null, so if no home qualifies the Check after the
                    // loop fails.
                    if (ally == null) {
                        File.AppendAllText(Report, "CANDIDATE no physically loaded eligible worker home=" + candidateHome.Id + "\n");
                        continue;
                    }
                    owner = candidate; worker = ally;
                    // Only chests whose keys are registered for this home are kept as pantries.
                    chests = observed.Where(c => candidateHome.Storage.Any(f => f.Key == Settlement.Key(c))).ToArray();
                    break;
                }
            }
            Check(owner != null && worker != null, "Bounded inspection finds an existing complete native household and physically loaded separate worker");
            route = Settlement.Position(family.HomeOf(owner));
            ownerActor = plugin.Actors[owner.Id];
            FamilyActor workerActor = plugin.Actors[worker.Id];
            // Both chosen actors are frozen again, put on Home orders and marked as working. Their
            // meal day is set fifty days ahead, and they get full health with no recovery time.
            foreach (FamilyActor actor in new[] { ownerActor, workerActor }) {
                actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false;
                actor.GetComponent<Rigidbody>().isKinematic = true;
                actor.Person.Order = "Home"; actor.Person.Works = true;
                actor.Person.LastMealDay = plugin.WorldDays + 50; actor.Person.HealthFraction = 1; actor.Person.RecoverySeconds = 0;
            }

            HouseholdSite home = family.HomeOf(owner);
            Check(chests.Length > 0 && home.Storage.All(f => chests.Any(c => Settlement.Key(c) == f.Key)), "Every registered household pantry is physically loaded and accessible");
            // Indexing is safe only because the Check above fails the run when no chest was found.
            chest = chests[0];
            // Every food item is removed from every pantry, so that later the single delivered
            // berry is the only food present. ToArray snapshots the items before any removal.
            foreach (Container pantry in chests)
                foreach (ItemDrop.ItemData food in pantry.GetInventory().GetAllItems().Where(i => i.m_shared.m_food > 0f).ToArray()) {
                    File.AppendAllText(Report, "SETUP pantry withdrawal " + FamilyGear.PrefabName(food) + " x" + food.m_stack + " from " + Settlement.Key(pantry) + "\n");
                    pantry.GetInventory().RemoveItem(food);
                }
            // A stack of 20 Coins tagged with the employer's id. Insert must report all 20 placed,
            // or the run fails.
            ItemDrop.ItemData ownerCoins = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 20 });
            ownerCoins.m_customData["household.private.coin"] = owner.Id;
            Check(NativePropertyTransfer.Insert(ownerActor.PersonalInventory, ownerCoins) == 20,
                "SETUP explicit one-time employer grant: twenty real tagged private Coins");
            // Move the tagged grant to the front of the employer's coin order; all
            // other private property stays where it is.
            List<ItemDrop.ItemData> ownerOrder = ownerActor.PersonalInventory.GetAllItems();
            ItemDrop.ItemData taggedOwnerCoin = ownerOrder.First(i => i.m_customData.TryGetValue("household.private.coin", out string tag) && tag == owner.Id);
            ownerOrder.Remove(taggedOwnerCoin);
            ownerOrder.Insert(0, taggedOwnerCoin);
            // SavePersonal is called after the reordering so the stored personal inventory
            // reflects it.
            ownerActor.SavePersonal();
            File.AppendAllText(Report, "SETUP tagged grant is first in the employer's serialized coin order; earlier private funds are preserved\n");

            // Two worker-owned berries carry the cargo tag, so the test can later prove they were
            // not used for the delivery.
            ItemDrop.ItemData workerBerry = FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 2 });
            workerBerry.m_customData["household.private.cargo"] = worker.Id;
            Check(NativePropertyTransfer.Insert(workerActor.Pack.GetInventory(), workerBerry) == 2, "SETUP two real private worker berries with identity metadata");
            workerActor.SavePack();
            workerActor.SavePersonal();

            // An existing board counts only within 12 m of the first pantry and reachable on foot
            // from the employer. Otherwise one is placed 3 m behind the chest, with the player as
            // creator.
            SettlementBoard board = SceneIndex.Get<SettlementBoard>().FirstOrDefault(b => b && Vector3.Distance(b.transform.position, chest.transform.position) <= 12f &&
                Cottage.WalkRoute(ownerActor.transform.position, b.transform.position));
            if (!board) {
                Vector3 boardPoint = AutonomousHousing.Ground(chest.transform.position + Vector3.back * 3f);
                GameObject boardObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"), boardPoint, Quaternion.identity);
                SettlementBoard placed = boardObject.GetComponent<SettlementBoard>();
                placed.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                File.AppendAllText(Report, "SETUP explicit one-time native assignment board grant\n");
            }
            // The source is a real berry drop placed 1.5 m behind the worker and 0.2 m above the
            // ground.
            ItemDrop sourceDrop = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("Raspberry"),
                    AutonomousHousing.Ground(workerActor.transform.position + Vector3.back * 1.5f) + Vector3.up * .2f,
                    Quaternion.identity).GetComponent<ItemDrop>();
            // The stack of 3 is written into the drop's record, so later readback from that record
            // shows what remains. sourceKey is kept for that readback.
            sourceDrop.m_itemData.m_stack = 3;
            sourceDrop.m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab("Raspberry");
            ItemDrop.SaveToZDO(sourceDrop.m_itemData, sourceDrop.GetComponent<ZNetView>().GetZDO());
            string sourceKey = BackgroundTimber.Identify(sourceDrop.GetComponent<ZNetView>().GetZDO());
            File.AppendAllText(Report, "SETUP explicit finite native source grant Raspberry x3 key=" + sourceKey + "\n");
            // The cache is cleared so the new board and drop are indexed, then there is a short
            // wait for them to settle.
            SceneIndex.Clear();
            yield return new WaitForSeconds(4f);

            // Care is captured from the live employer actor. The template must name this worker,
            // the Delivery task, Raspberry and the spawned source.
            book = RemoteOffers.Read(owner);
            book.Care = RemoteCare.Capture(ownerActor);
            careFunding = book.Care.Funding.FirstOrDefault(t => t.Worker == worker.Id && t.Task == "Delivery" && t.Item == "Raspberry" &&
                t.Plan.Sources.Any(s => s.Key == sourceKey));
            Check(careFunding != null, "Employer and specific worker physically survey the real board, registered chest and finite berry source");
            // Other sources and templates are discarded and the retry time is reset to 0, so the
            // next Tick considers only this route, with no delay.
            careFunding.Plan.Sources.RemoveAll(s => s.Key != sourceKey);
            book.Care.Funding.Clear(); book.Care.Funding.Add(careFunding);
            book.Care.NextFundingTry = 0;
            RemoteOffers.Save(owner, book);
            // The worker's own saved offers must already list this employer's route before any
            // request exists.
            Check(RemoteOffers.Read(worker).Known.Any(k => k.Employer == owner.Id && k.Project == home.Id &&
                    k.Task == "Delivery" && k.Item == "Raspberry"),
                "Specific worker learns the surveyed household route without a pre-created request");

            int ownerBeforeFunding = Coins(owner), workerBeforeFunding = Coins(worker);
            string[] openBefore = family.Requests.Select(q => q.Id).ToArray();
            // The chest's identity and inventory size are kept so it can be rebuilt from its
            // record for counting after it unloads.
            string chestBeforeIdentity = BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO());
            int beforeWidth = chest.GetInventory().GetWidth(), beforeHeight = chest.GetInventory().GetHeight();
            // Orders are held at Stay while the player moves away and restored to Home after the
            // unload check.
            owner.Order = worker.Order = "Stay";
            // The player is moved 1800 m along one axis and 100 m up. After 25 seconds, the
            // employer and worker actors must both be gone.
            Vector3 far = route + new Vector3(1800f, 100f, 0f);
            player.transform.position = far;
            player.GetComponent<Rigidbody>().position = far;
            Physics.SyncTransforms();
            plugin.RefreshActors();
            yield return new WaitForSeconds(25f);
            Check(!plugin.Actors.ContainsKey(owner.Id) && !plugin.Actors.ContainsKey(worker.Id), "Employer, worker and actual household are unloaded eighteen hundred metres away");
            owner.Order = worker.Order = "Home";

            // Negative case: with no surveyed source, Tick must return false, leave the employer's
            // Coins unchanged and add no request id.
            RemoteJobSource[] savedSources = careFunding.Plan.Sources.ToArray();
            careFunding.Plan.Sources.Clear(); book.Care.NextFundingTry = 0;
            Check(!RemoteHouseholdRequests.Tick(owner, book) && Coins(owner) == ownerBeforeFunding && family.Requests.All(q => openBefore.Contains(q.Id)),
                "No current surveyed finite source means no escrow debit or new contract");

            // The saved sources are restored, the retry time is reset to 0 and the book is saved
            // before the real funding tick.
            careFunding.Plan.Sources.AddRange(savedSources); book.Care.NextFundingTry = 0; RemoteOffers.Save(owner, book);
            Check(RemoteHouseholdRequests.Tick(owner, book),
                "Unloaded household autonomously creates a privately funded request from current native need");
            // Single also fails the run if the tick created more than one new request.
            request = family.Requests.Single(q => !openBefore.Contains(q.Id));
            Check(request.Employer == owner.Id && request.Project == home.Id &&
                    request.Purpose == "Household" && request.Item == "Raspberry" && request.Quantity == 1 &&
                    request.State == "Open" && request.Worker == "",
                "Exactly one new household delivery request is posted without manually assigning the worker");
            // The employer loses exactly the reward and keeps at least 4 Coins, and every escrowed
            // item still carries the employer's tag. For example, with 20 Coins before and a
            // reward of 6, the employer must hold 14.
            Check(Coins(owner) == ownerBeforeFunding - request.RewardQuantity && Coins(owner) >= 4 &&
                    request.Escrow.Select(FamilyGear.Build).All(i => i != null && i.m_customData["household.private.coin"] == owner.Id),
                "Exact native private Coins and their metadata move into escrow while essential reserve remains");
            // The book is re-read from storage and its retry time reset, so the second Tick is not
            // blocked by timing and a refusal must come from duplicate detection.
            book = RemoteOffers.Read(owner);
            book.Care.NextFundingTry = 0;
            Check(!RemoteHouseholdRequests.Tick(owner, book) && family.Requests.Count(q => !openBefore.Contains(q.Id)) == 1,
                "Repeated household tick cannot fund a duplicate open need");
            owner.Works = false;
            File.AppendAllText(Report, "CONTROLLED observation cap: employer off duty after its first request; worker remains autonomous\n");
            plugin.Persist();
            // Progress is polled every 5 seconds for up to 420 seconds of real time. Leaving the
            // loop unsettled makes the next Check fail.
            deadline = Time.realtimeSinceStartup + 420f;
            while (!request.Settled && Time.realtimeSinceStartup < deadline) {
                File.AppendAllText(Report, "PROGRESS " + request.State + " delivered=" + request.Delivered + " paid=" + request.Paid + " blocker=" + request.Blocker + "\n");
                yield return new WaitForSeconds(5f);
            }
            Check(request.State == "Completed" && request.Settled && request.Worker == worker.Id && request.Paid == request.RewardQuantity,
                "The specific surveyed worker discovers, accepts, gathers, delivers and earns the new distant household request");
            // The chest is rebuilt from its saved identity and dimensions and must hold exactly
            // one Raspberry, since all pantry food was withdrawn earlier. The worker gains exactly
            // the reward.
            Check(VillageRequestRuntime.Count(RemoteCottages.Container(BackgroundTimber.Resolve(chestBeforeIdentity), beforeWidth, beforeHeight), "Raspberry") == 1 &&
                Coins(worker) == workerBeforeFunding + request.RewardQuantity,
                "Exactly one real native berry arrives and the worker receives its actual escrow reward once");
            Check(worker.Pack.Where(i => i.Prefab == "Raspberry").Select(FamilyGear.Build).Where(i => i != null &&
                    i.m_customData.ContainsKey("household.private.cargo")).Sum(i => i.m_stack) == 2,
                "The worker's original tagged berries never satisfy the employer's new delivery");
            // Reads the drop's stack back from its record. The 3 granted minus the 1 delivered
            // should leave 2.
            ItemDrop.ItemData sourceReadback = FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 1 });
            ItemDrop.LoadFromZDO(sourceReadback, BackgroundTimber.Resolve(sourceKey));
            Check(sourceReadback.m_stack == 2, "Finite native source loses exactly the one newly delivered portion");
            // Stores the request id and both final Coin totals for the restart phase, persists
            // them, then waits briefly before quitting.
            player.m_customData["remote.household.request"] = request.Id;
            int ownerAfter = Coins(owner), workerAfter = Coins(worker);
            player.m_customData["remote.household.owner.after"] = ownerAfter.ToString();
            player.m_customData["remote.household.worker.after"] = workerAfter.ToString();
            plugin.Persist();
            NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "REMOTE_HOUSEHOLD_REQUESTS_NATIVE_PASSED\n");
            Application.Quit();
        }
    }
}

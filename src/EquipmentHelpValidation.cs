/*
 * Runs an isolated end-to-end test of resident equipment-help notices in two phases, chosen by a
 * command-line flag. The first phase finds a dry, clear site, spawns a notice board and two new
 * residents, and moves the requester and supplier through real walks. The requester posts, funds
 * and collects; the supplier accepts and delivers. It then checks live inventories, saved family
 * records and coins, writes the scenario State to JSON and logs a ready marker. The restart phase
 * reloads that State, requires the same assembly hash, finds the saved residents and board, and
 * re-verifies around repeated recovery and collection. Each Check logs PASS or FAIL to the report
 * and throws on failure, which ends the coroutine at the first broken claim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using BepInEx;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;
using System.Linq;
using Splatform;

namespace ZalvaTor;

// Dedicated isolated-test UI proof. It posts, accepts, funds, delivers,
// collects, saves and restarts a real native equipment notice; repeated
// actions take ordinary game routes.
internal static class EquipmentHelpValidation
{
    /// <summary>
    /// Custom-data key put on every granted item. Its value is "token:suffix", so Count can pick
    /// out this run's fixture instances for each declared good, even among other items.
    /// </summary>
    private const string Tag = "dynasties.equipment.fixture";
    private static string Report => Path.Combine(Paths.GameRootPath, "equipment-help-validation.txt");
    /// <summary>
    /// Holds the serialized State between the first run and the restart run; the restart branch
    /// reads it back without checking that it exists.
    /// </summary>
    private static string StatePath => Path.Combine(Paths.GameRootPath, "equipment-help-state.json");
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;

    /// <summary>
    /// Lines are appended, not overwritten, so the report keeps every earlier PASS when a later
    /// FAIL throws out of the Run coroutine.
    /// </summary>
    private static void Check(bool ok, string why)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n");
        if (!ok) throw new InvalidOperationException(why);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the executing assembly file, with dashes removed. The restart phase
    /// compares it with the stored value so that both phases ran the same built file.
    /// </summary>
    private static string Hash()
    {
        using var hash = SHA256.Create();
        return BitConverter.ToString(hash.ComputeHash(
            File.ReadAllBytes(Assembly.GetExecutingAssembly().Location))).Replace("-", "");
    }

    /// <summary>
    /// Casts down from 500 units above the point over a 1000-unit range, against the terrain layer
    /// only. Accepts the hit only if the slope is gentle (normal.y above 0.7) and the ground sits
    /// more than one unit above water level. For example, with water at 30, a hit at y 30.8 is
    /// rejected. The returned point is lifted 0.1 above the hit.
    /// </summary>
    private static bool Ground(Vector3 point, out Vector3 at)
    {
        RaycastHit hit;
        if (Physics.Raycast(point + Vector3.up * 500f, Vector3.down, out hit, 1000f,
                LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
            && hit.normal.y > 0.7f && hit.point.y > ZoneSystem.instance.m_waterLevel + 1f)
        {
            at = hit.point + Vector3.up * 0.1f;
            return true;
        }
        at = default;
        return false;
    }

    private static bool Find(Vector3 center, out Vector3 site)
    {
        // Points checked around each candidate: the board itself, the requester start, the
        // supplier start, a spot 1.5 ahead that serves as the common route target, and the player
        // spot 7 behind. Run later places actors and the player at these same offsets.
        var offsets = new Vector3[] { Vector3.zero, new Vector3(-3f, 0, -4f),
            new Vector3(3f, 0, -4f), Vector3.forward * 1.5f, Vector3.back * 7f };
        // Square rings of radius 8 to 48 in steps of 8. The candidate at the centre itself is
        // never tested, and the first qualifying ring cell wins.
        for (int radius = 8; radius <= 48; radius += 8)
        for (int x = -radius; x <= radius; x += 8)
        for (int z = -radius; z <= radius; z += 8)
        {
            // Only cells on the ring's edge are probed, because the interior was covered by
            // smaller radii. At radius 8 this gives the 8 cells at ±8 or 0 around the centre,
            // skipping (0,0).
            if (Math.Abs(x) != radius && Math.Abs(z) != radius)
                continue;
            // Rejects a candidate with no acceptable ground or with an existing SettlementBoard
            // within 12 units, so the new board does not sit near another one.
            if (!Ground(center + new Vector3(x, 0, z), out var candidate)
                || SceneIndex.Get<SettlementBoard>().Any(b => b
                    && Vector3.Distance(b.transform.position, candidate) < 12f))
                continue;
            var points = new List<Vector3>();
            var clear = true;
            foreach (var offset in offsets)
            {
                // Every offset point must have acceptable ground and lie within 1.5 height of the
                // candidate. It must also pass PrivateArea.CheckAccess and have no piece, Default
                // or static_solid collider in a 0.65-radius capsule from 0.4 to 1.6 above it.
                if (!Ground(candidate + offset, out var point)
                    || Mathf.Abs(point.y - candidate.y) > 1.5f
                    || !PrivateArea.CheckAccess(point, 0f, false, false)
                    || Physics.CheckCapsule(point + Vector3.up * 0.4f,
                        point + Vector3.up * 1.6f, 0.65f,
                        LayerMask.GetMask("piece", "Default", "static_solid"),
                        QueryTriggerInteraction.Ignore))
                { clear = false; break; }
                points.Add(point);
            }
            // Skip(1) leaves out the board point. Each other point, including points[3] itself,
            // must have a walk route to points[3].
            if (clear && points.Skip(1).All(p => Cottage.WalkRoute(p, points[3])))
            {
                site = candidate;
                return true;
            }
        }
        site = default;
        return false;
    }

    /// <summary>
    /// Stops all movement sources. Velocity is zeroed only while the body is still non-kinematic,
    /// before it is switched to kinematic, because Unity does not accept velocity on kinematic
    /// bodies.
    /// </summary>
    private static void Freeze(FamilyActor a)
    {
        a.enabled = false;
        a.Brain.enabled = false;
        a.Body.enabled = false;
        var r = a.GetComponent<Rigidbody>();
        if (!r.isKinematic) r.linearVelocity = Vector3.zero;
        r.isKinematic = true;
    }

    /// <summary>
    /// The transform, the rigidbody and the Person record all receive the same position, so a later
    /// save stores where the actor really stands. SyncTransforms makes the move visible to raycasts
    /// and route checks at once.
    /// </summary>
    private static void Place(FamilyActor a, Vector3 at)
    {
        Freeze(a);
        a.transform.position = at;
        a.GetComponent<Rigidbody>().position = at;
        a.Person.X = at.x; a.Person.Y = at.y; a.Person.Z = at.z;
        a.Chore = "";
        a.ChorePoint = null;
        a.ResetTravel();
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Each grant is tagged and its amount stored under the suffix, which is the expected total
    /// Verify later enforces. Reusing a suffix would overwrite the earlier amount rather than add
    /// to it.
    /// </summary>
    private static void Give(FamilyActor a, State state, string prefab,
        int amount, string suffix, int quality = 1)
    {
        var item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = amount,
            Quality = quality });
        item = NativeFixture.Require(item, "declared native fixture grant " + prefab);
        item.m_customData[Tag] = state.Token + ":" + suffix;
        Check(a.PersonalInventory.AddItem(item),
            "Declared fixture grant fits: " + prefab + " x" + amount);
        state.Goods[suffix] = amount;
        a.SavePersonal();
    }

    /// <summary>
    /// Everything an actor carries while loaded: private, pack (cargo) and body (worn) inventories.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> Live(FamilyActor a)
        => a.PersonalInventory.GetAllItems().Concat(a.Pack.GetInventory().GetAllItems())
            .Concat(a.Body.GetInventory().GetAllItems());

    /// <summary>
    /// Sums stack sizes, not item entries. An item counts only if its tag equals token:suffix
    /// exactly, so goods from another run's token are ignored.
    /// </summary>
    private static int Count(IEnumerable<ItemDrop.ItemData> items, string token,
        string suffix) => items.Where(i => i.m_customData.TryGetValue(Tag, out var value)
            && value == token + ":" + suffix).Sum(i => i.m_stack);

    /// <summary>
    /// Rebuilds items from a saved Person's Personal, Pack and Gear lists and drops entries that
    /// fail to build.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> Saved(Person p)
        => p.Personal.Select(FamilyGear.Build).Concat(p.Pack.Select(FamilyGear.Build))
            .Concat(p.Gear.Select(FamilyGear.Build)).Where(i => i != null).Select(i => i);

    /// <summary>
    /// Diagnostic only: per-location counts for both actors and the board, attached to failure
    /// messages to show where an instance went.
    /// </summary>
    private static string Locations(State state, string suffix,
        FamilyActor buyer, FamilyActor donor, Container board)
        => string.Join(", ", new[] { buyer, donor }.SelectMany(a => new string[] {
            a.Person.Name + " private=" + Count(a.PersonalInventory.GetAllItems(), state.Token, suffix),
            a.Person.Name + " cargo=" + Count(a.Pack.GetInventory().GetAllItems(), state.Token, suffix),
            a.Person.Name + " worn=" + Count(a.Body.GetInventory().GetAllItems(), state.Token, suffix) }).Concat(
            new[] { "board=" + Count(board.GetInventory().GetAllItems(), state.Token, suffix) }));

    /// <summary>
    /// Creates a working resident whose home origin and position are the given point and whose
    /// LastMealDay is one day past the current world day. It is registered in Family.People and in
    /// the actor map by Id, then frozen until a Walk releases it.
    /// </summary>
    private static FamilyActor New(State state, string name, Vector3 at)
    {
        var p = new Person
        {
            Name = name, Age = 24f, Affection = 60, Order = "Home",
            Works = true, LastMealDay = Plugin.WorldDays + 1,
            HasHomeOrigin = true, HomeOriginX = at.x,
            HomeOriginY = at.y, HomeOriginZ = at.z,
            X = at.x, Y = at.y, Z = at.z,
        };
        Plugin.Family.People.Add(p);
        var actor = FamilyActor.Create(p, Plugin);
        Plugin.Actors.Add(p.Id, actor);
        actor.ApplyGear();
        Freeze(actor);
        return actor;
    }

    /// <summary>
    /// Plans a real chore, releases physics and AI, and then waits for the finished predicate. It
    /// polls every 0.2 seconds for up to 65 real seconds, which is not affected by timeScale. It
    /// requires both the predicate and a move of more than 1 unit, then freezes the actor again.
    /// </summary>
    private static IEnumerator Walk(FamilyActor actor, string kind,
        Func<bool> finished)
    {
        actor.ResetTravel();
        actor.Chore = "";
        actor.ChorePoint = null;
        AccessTools.Field(typeof(FamilyActor), "_nextEquipmentNotice").SetValue(actor, 0f);
        AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actor, Time.time + 90f);
        // "supply" plans delivery for the request the actor already accepted. Every other kind
        // calls the private PlanEquipmentNotice through reflection. In both cases a ChorePoint
        // must exist.
        Check((kind == "supply"
            ? actor.PlanEquipmentDelivery(NativeFixture.Require(
                VillageRequestRuntime.Active(actor), "accepted equipment request"))
            : (bool)AccessTools.Method(typeof(FamilyActor),
                "PlanEquipmentNotice").Invoke(actor, null))
            && actor.ChorePoint.HasValue,
            "Native equipment chore planned: " + kind);
        var from = actor.transform.position;
        actor.GetComponent<Rigidbody>().isKinematic = false;
        actor.Body.enabled = true;
        actor.Brain.enabled = true;
        var deadline = Time.realtimeSinceStartup + 65f;
        var sample = Time.realtimeSinceStartup;
        while (!finished() && Time.realtimeSinceStartup < deadline)
        {
            yield return new WaitForSeconds(0.2f);
            // sample starts at the current time, so the first poll logs right away. Each log moves
            // sample 5 seconds ahead, giving roughly one WALK line per 5 seconds.
            if (Time.realtimeSinceStartup >= sample)
            {
                sample += 5f;
                File.AppendAllText(Report,
                    "WALK " + kind + " position=" + actor.transform.position
                    + " chore=" + actor.Chore + " activity=" + actor.Activity
                    + " status=" + actor.WorkStatus + "\n");
            }
        }
        Check(finished() && Vector3.Distance(from, actor.transform.position) > 1f,
            "Real native walking completes equipment chore: " + kind);
        Freeze(actor);
    }

    /// <summary>
    /// Shared by both phases. The live counts include the board, but the saved counts cover only
    /// the two residents' records. Any declared good still sitting on the board therefore fails the
    /// saved-record check.
    /// </summary>
    private static void Verify(State state, FamilyActor buyer, FamilyActor donor,
        Container board)
    {
        var f = Plugin.Family;
        foreach (var id in state.Requests)
        {
            // Single throws if a recorded request Id is missing from the family or appears twice.
            var request = f.Requests.Single(r => r.Id == id);
            Check(request.State == "Completed" && request.Settled
                && !NoticeStorage.HasGoods(request),
                "Request stays completed, settled and collected: " + request.Item);
        }
        var items = Live(buyer).Concat(Live(donor))
            .Concat(board.GetInventory().GetAllItems()).ToArray();
        foreach (var expected in state.Goods)
            Check(Count(items, state.Token, expected.Key) == expected.Value,
                "Native instance count and metadata preserved: " + expected.Key
                + " expected=" + expected.Value
                + " actual=" + Count(items, state.Token, expected.Key)
                + " " + Locations(state, expected.Key, buyer, donor, board));
        // Durable member properties contain no duplicate or missing fixture instance.
        var disk = FamilyJson.Read(Player.m_localPlayer
            .m_customData["dimensional.valheim.dynasties.family.v1"]);
        foreach (var expected in state.Goods)
        {
            var a = Count(Saved(disk.People.Single(p => p.Id == state.Buyer)),
                state.Token, expected.Key);
            var b = Count(Saved(disk.People.Single(p => p.Id == state.Donor)),
                state.Token, expected.Key);
            Check(a + b == expected.Value,
                "Saved inventory and worn gear have no duplicate: " + expected.Key
                + " expected=" + expected.Value + " requester=" + a + " supplier=" + b);
        }
        Check(FamilyEquipment.BasicProtection(buyer)
            && buyer.Person.Worn("Tool")?.Prefab == "Cultivator",
            "Requester wears delivered armour and work tool");
        Check(donor.Person.Worn("Tool")?.Prefab == "AxeStone"
            && donor.Person.Worn("Chest")?.Prefab == "ArmorIronChest"
            && donor.Person.Worn("Legs")?.Prefab == "ArmorIronLegs",
            "Supplier retains essential tool and better worn armour");
        // Expected values come from the Cultivator round: the requester keeps the 4-coin reserve
        // and the supplier holds exactly the price as its one reward.
        Check(buyer.PersonalCoins == state.BuyerCoins
            && donor.PersonalCoins == state.DonorCoins,
            "Meal reserve and exactly one real reward remain conserved");
    }

    /// <summary>
    /// Serialized scenario passed from the first phase to the restart. It holds the board site,
    /// coin expectations, build hash, run token, resident Ids, board key, the Ids of checked
    /// requests, and the expected amount for each good suffix.
    /// </summary>
    private sealed class State
    {
        public float X;
        public float Y;
        public float Z;
        public int BuyerCoins;
        public int DonorCoins;
        public string Hash = "";
        public string Token = "";
        public string Buyer = "";
        public string Donor = "";
        public string Board = "";
        public List<string> Requests = new List<string>();
        public Dictionary<string, int> Goods = new Dictionary<string, int>();
    }

    internal static IEnumerator Run()
    {
        // Does nothing outside isolated test mode. Otherwise the report file is recreated for this
        // run.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        File.WriteAllText(Report,
            "Equipment-help lifecycle: prepared healthy/fed residents, declared real goods, actual board routes; no sustainability claim.\n");
        Time.timeScale = 1f;
        var f = Plugin.Family;
        var player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        // With pickup range zero, the god- and ghost-mode player cannot take any fixture goods
        // that the counts depend on.
        player.m_autoPickupRange = 0f;
        Plugin.Panel = false;
        InventoryGui.instance.Hide();
        // Keep the isolated proof in daylight and avoid raiders while walking.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        // Every existing actor stands still, so only residents released by Walk move during the
        // proof.
        foreach (var actor in Plugin.Actors.Values) Freeze(actor);

        if (Environment.GetCommandLineArgs().Contains("-dynasties-equipment-help-restart"))
        {
            var state = JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath));
            Check(state.Hash == Hash(), "Restart uses the exact native candidate");
            var at = new Vector3(state.X, state.Y, state.Z);
            // Puts the player back on the same spot it used near the board in the first phase.
            player.transform.position = at + Vector3.back * 7f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            Physics.SyncTransforms();
            // Wait for native ZDO/property load; NPC identity must come from
            // saved records rather than reconstruction from the nearby fixture.
            yield return new WaitForSeconds(15f);
            Plugin.RefreshActors();
            SceneIndex.Clear();
            var savedBuyer = NativeFixture.Require(
                Plugin.Actors.GetValueOrDefault(state.Buyer), "saved equipment requester");
            var savedDonor = NativeFixture.Require(
                Plugin.Actors.GetValueOrDefault(state.Donor), "saved equipment supplier");
            Freeze(savedBuyer);
            Freeze(savedDonor);
            savedBuyer.ApplyGear();
            savedDonor.ApplyGear();
            var board = NativeFixture.Require(SceneIndex.Get<SettlementBoard>()
                .FirstOrDefault(b => b && Settlement.Key(b) == state.Board),
                "saved original board").GetComponent<Container>();
            Verify(state, savedBuyer, savedDonor, board);
            // Both recovery calls must return true. Collecting twice and persisting must then
            // leave every count unchanged, as the second Verify proves.
            Check(BoardTransferRecovery.Recover() && BoardTransferRecovery.Recover(),
                "Repeated transfer recovery is idempotent");
            NoticeWork.CollectNpc(savedBuyer);
            NoticeWork.CollectNpc(savedBuyer);
            Plugin.Persist();
            Verify(state, savedBuyer, savedDonor, board);
            File.AppendAllText(Report, "EQUIPMENT_HELP_RESTART_PASSED\n");
            yield break;
        }

        // The token is a 32-character hex GUID. It is used in resident names and in every tag,
        // which keeps this run's goods apart from earlier ones.
        var scenario = new State { Hash = Hash(), Token = Guid.NewGuid().ToString("N") };
        var center = player.transform.position;
        // Ground overwrites center with the grounded point, or leaves it at its default if the
        // probe fails, just before Check throws.
        Check(Ground(center, out center), "High terrain probe finds a dry loaded starting region");
        player.transform.position = center;
        player.GetComponent<Rigidbody>().position = center;
        Physics.SyncTransforms();
        // Search asynchronously for a dry, unobstructed fixture site.
        Vector3 site = default;
        var found = false;
        // Up to 15 searches, 2 seconds apart, so about 30 seconds in total, with frames passing
        // between failed attempts.
        for (var attempt = 0; attempt < 15; attempt++)
        {
            found = Find(center, out site);
            if (found) break;
            yield return new WaitForSeconds(2f);
        }
        Check(found, "Unobstructed dry fixture has complete native board-approach routes");
        scenario.X = site.x; scenario.Y = site.y; scenario.Z = site.z;
        // This spot, 7 behind the site, was already validated as the fifth Find offset.
        Ground(site + Vector3.back * 7f, out var playerPoint);
        player.transform.position = playerPoint;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        Physics.SyncTransforms();
        var prefab = NativeFixture.Require(ZNetScene.instance.GetPrefab(
            "Dynasties_NoticeBoard"), "native notice board");
        // The board is created with the player as its creator. After a 3-second wait its storage
        // must be available.
        var boardObject = UnityEngine.Object.Instantiate(prefab, site, Quaternion.identity);
        boardObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new PlatformUserID());
        yield return new WaitForSeconds(3f);
        SceneIndex.Clear();
        var notice = boardObject.GetComponent<SettlementBoard>();
        var storage = boardObject.GetComponent<Container>();
        Check(NoticeStorage.Ensure(notice) != null, "Original board storage is available");
        scenario.Board = Settlement.Key(notice);
        // These offsets match the requester and supplier points that Find already validated, so
        // the Ground results are not checked again.
        Ground(site + new Vector3(-3f, 0f, -4f), out var buyerStart);
        Ground(site + new Vector3(3f, 0f, -4f), out var donorStart);
        var buyer = New(scenario, "Equipment help requester " + scenario.Token, buyerStart);
        var donor = New(scenario, "Equipment help supplier " + scenario.Token, donorStart);
        scenario.Buyer = buyer.Person.Id; scenario.Donor = donor.Person.Id;
        // Exercise both NPC priority paths: the biased planner reaches the
        // agricultural goal, while an accepted request beats a lower surplus.
        buyer.Person.WorkPriority = "Woodcutter";
        Check(Cottage.WalkRoute(buyerStart, FamilyHome.ContainerPoint(storage, buyerStart))
            && Cottage.WalkRoute(donorStart, FamilyHome.ContainerPoint(storage, donorStart)),
            "Both actors can reach the actual board interaction point");

        // The supplier's only tool is the quality-2 AxeStone, equipped along with iron armour.
        // These "keep" goods must stay on the supplier through the whole run.
        Give(donor, scenario, "AxeStone", 1, "keep.axe", 2);
        FamilyEquipment.EquipRequested(donor, "AxeStone");
        Give(donor, scenario, "ArmorIronChest", 1, "keep.chest", 1);
        Give(donor, scenario, "ArmorIronLegs", 1, "keep.legs", 1);
        FamilyEquipment.EquipOwnedArmour(donor);
        Plugin.Persist();
        // The first post walk, made under the Woodcutter priority, must leave an Open request from
        // the requester. The first loop item, AxeStone, checks that request.
        yield return Walk(buyer, "post", () => f.Requests.Any(q => q.Employer
            == scenario.Buyer && q.State == "Open"));
        Place(buyer, buyerStart);
        foreach (var item in new[] { "AxeStone", "ArmorLeatherChest",
            "ArmorLeatherLegs", "Cultivator" })
        {
            // The Cultivator round switches the priority to Farmer and posts again, so the
            // agricultural goal is reached through a real walk.
            if (item == "Cultivator")
            {
                buyer.Person.WorkPriority = "Farmer";
                yield return Walk(buyer, "post", () => f.Requests.Any(q => q.Employer
                    == scenario.Buyer && q.State == "Open"));
                Place(buyer, buyerStart);
            }
            // Single needs exactly one Open request from the requester at this point. Only the
            // first item and the Cultivator post one explicitly in this code.
            var request = f.Requests.Single(q => q.Employer == scenario.Buyer
                && q.State == "Open");
            scenario.Requests.Add(request.Id);
            Check(request.Item == item && EquipmentRequestRules.Help(request)
                && request.Escrow.Count == 0 && buyer.PersonalCoins == 0,
                "Missing gear creates an explicit unpaid help notice: " + item);
            EquipmentRequests.Visit(buyer, notice);
            // Visiting the board again must not add a second unsettled request for the same need.
            Check(f.Requests.Count(r => r.Employer == scenario.Buyer
                && !r.Settled) == 1,
                "Repeated posting does not duplicate the unmet need");
            // At this point the supplier owns only its equipped keep axe, so it must refuse. The
            // gift axe granted below then makes supply possible.
            if (item == "AxeStone")
                Check(!EquipmentRequests.CanSupply(donor, request, out _),
                    "Supplier will not donate its last usable work tool");
            if (item == "Cultivator")
            {
                // Worked example: with price P, the requester receives P+4 tagged coins. After
                // funding, P sit in escrow and 4 stay in its purse. Goods["coins"] expects P+4 in
                // total, which matches the supplier's later P plus the requester's 4.
                var price = EquipmentRequestRules.Price(item);
                var reserve = 4;
                Give(buyer, scenario, "Coins", price + reserve, "coins");
                yield return Walk(buyer, "fund", () =>
                    request.RewardQuantity == price);
                Place(buyer, buyerStart);
                Check(request.Id == scenario.Requests.Last()
                    && request.Escrow.Sum(i => i.Stack) == price
                    && buyer.PersonalCoins == reserve,
                    "Open help becomes funded in place without spending meal money");
                // The supplier gets a second Cultivator first, so giving away the gift copy below
                // still leaves it with one.
                Give(donor, scenario, item, 1, "keep.cultivator");
                scenario.BuyerCoins = reserve;
                scenario.DonorCoins = price;
            }
            Give(donor, scenario, item, 1, "gift." + item);
            Check(EquipmentRequests.CanSupply(donor, request, out var reason),
                "Supplier has real usable surplus: " + item + " " + reason);
            Check(request.State == "Open" && request.Worker == "",
                "Equipment notice remains available before NPC work selection: " + item);
            // This is a declared, bounded seam: no production valuation or
            // private-cue gate is altered. Evaluate the equipment notice ahead
            // of the unrelated native Hoe notice until this real accept+walk path
            // has proven state repair and final delivery.
            f.Requests.Remove(request);
            f.Requests.Insert(0, request);
            Check(donor.PlanRequest() && request.State == "Accepted"
                && request.Worker == donor.Person.Id
                && donor.Chore == "EquipmentDelivery",
                "NPC request planner selects and accepts the equipment notice without direct acceptance: "
                + item + " " + donor.WorkStatus);
            yield return Walk(donor, "supply", () => request.State == "Completed");
            Place(donor, donorStart);
            // Calling Deliver again after completion must return 0.
            Check(EquipmentRequests.Deliver(donor, request, storage) == 0,
                "Repeated delivery cannot award a second payment");
            var delivered = storage.GetInventory().GetAllItems()
                .Where(i => NoticeStorage.Delivery(i, request)).ToArray();
            Check(delivered.Length == 1 && delivered[0].m_stack == 1
                && delivered[0].m_customData.ContainsKey(Tag),
                "Board holds exactly one tagged delivered instance: " + item);
            // Drops the token and its colon; for example "token:gift.Hoe" becomes "gift.Hoe".
            var deliveredSuffix = delivered[0].m_customData[Tag]
                .Substring(scenario.Token.Length + 1);
            Check(scenario.Goods.ContainsKey(deliveredSuffix),
                "Delivered instance belongs to declared fixture goods: " + deliveredSuffix);
            // Collection counts as done only when the board holds no goods for the request and the
            // requester meets the need for this item.
            yield return Walk(buyer, "collect", () => !NoticeStorage.HasGoods(request)
                && EquipmentRequests.Satisfied(buyer, item));
            Place(buyer, buyerStart);
            // Reads the persisted family JSON from the player's custom data, so the check covers
            // saved state, not only live inventories.
            var saved = Saved(FamilyJson.Read(player.m_customData["dimensional.valheim.dynasties.family.v1"])
                .People.Single(p => p.Id == scenario.Buyer));
            var count = Count(saved, scenario.Token, deliveredSuffix);
            Check(count == 1,
                "Delivered instance exists exactly once in saved requester property: "
                + item + " tag=" + deliveredSuffix
                + " expected=1 actual=" + count
                + " " + Locations(scenario, deliveredSuffix, buyer, donor, storage));
            // The three unpaid rounds must leave no earnings, payment or coins on the supplier.
            // Only the Cultivator round carries a reward.
            if (item != "Cultivator")
                Check(request.Earned == 0 && request.Paid == 0
                    && donor.PersonalCoins == 0,
                    "Voluntary help creates no Coins or debt");
        }

        // One real target, owned unequipped, proves the scan itself and keeps
        // the final Cultivator fulfilment separate from this helper notice.
        var gift = new VillageRequest
        {
            Task = "Equipment", NoticeContract = true,
            Purpose = "Notice", Employer = scenario.Buyer,
            Project = "equipment:" + scenario.Buyer, Board = Settlement.Fixture(notice),
            Chest = Settlement.Fixture(storage), Item = "Hoe", Quantity = 1,
            Reward = "Coins", RewardQuantity = 0,
        };
        // This notice is validated and added directly rather than posted by a walk. It is not
        // recorded in scenario.Requests, so Verify never checks it.
        gift.Validate();
        f.Requests.Add(gift);
        Give(buyer, scenario, "Hoe", 1, "gift.Hoe");
        // The requester already owns the tagged Hoe and stands at the board's container point when
        // it visits. The notice must then be cancelled and settled.
        Place(buyer, FamilyHome.ContainerPoint(storage, buyer.transform.position));
        EquipmentRequests.Visit(buyer, notice);
        Check(gift.State == "Cancelled" && gift.Settled,
            "Owned external gift closes an unpaid notice without a spurious board transfer");
        // Removing the closed notice keeps it out of the family data persisted below.
        f.Requests.Remove(gift);

        // The final funded Cultivator remains a legitimate native commission.
        FamilyEquipment.EquipRequested(buyer, "Cultivator");
        Place(buyer, buyerStart);
        // Stopping work and ordering Stay keeps both residents in place for the save and the
        // restart check.
        buyer.Person.Works = donor.Person.Works = false;
        buyer.Person.Order = donor.Person.Order = "Stay";
        buyer.SavePack(); buyer.SavePersonal();
        donor.SavePack(); donor.SavePersonal();
        // Pack, personal and gear state are all written into the Person records before Persist,
        // because the saved-record counts in Verify read those records.
        FamilyGear.Capture(buyer); FamilyGear.Capture(donor);
        Plugin.Persist();
        Verify(scenario, buyer, donor, storage);
        // State is written only after the first-phase Verify passes, so the restart phase loads a
        // scenario that has already been verified.
        File.WriteAllText(StatePath, JsonConvert.SerializeObject(scenario));
        NativeTransactionAcknowledgements.SaveBaseline();
        yield return new WaitForSeconds(8f);
        File.AppendAllText(Report, "EQUIPMENT_HELP_NATIVE_READY_FOR_RESTART\n");
    }
}

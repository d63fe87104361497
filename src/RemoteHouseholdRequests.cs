/*
 * Plans and publishes household help requests for family members who are not loaded in the scene.
 * Capture runs against a live owner actor. It records the home's hearths, then surveys nearby
 * helpers for each board and chest pair, stores funded templates with their job plans in the
 * RemoteCarePlan, and remembers each offer in the helper's saved memory. Validate rejects a plan
 * whose counts, keys, positions or task and item pairs fall outside fixed limits. Tick later works
 * only from saved world data: it rechecks pantries, hearths, workers and fixtures, then prices one
 * template and escrows the owner's coins. It commits at most one request per call through a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class RemoteHouseholdRequests
{
    static DynastyPlugin Plugin => DynastyPlugin.Instance;

    /// <summary>
    /// Accepts only a GUID written as 32 hex digits with no hyphens or braces (the "N" format);
    /// null and any other layout fail.
    /// </summary>
    static bool Key(string key) => key is not null && Guid.TryParseExact(key, "N", out _);
    static bool Point(Vector3 point) => !float.IsNaN(point.x) && !float.IsInfinity(point.x) &&
        !float.IsNaN(point.y) && !float.IsInfinity(point.y) &&
        !float.IsNaN(point.z) && !float.IsInfinity(point.z);
    /// <summary>
    /// A fixture passes when its key is an N-format GUID and its coordinates are finite; with
    /// optional set, an empty Key is also accepted without any coordinate check.
    /// </summary>
    static bool Fixture(HomeFixture f, bool optional = false) =>
        f is not null && ((optional && f.Key == "") || (Key(f.Key) && Point(new Vector3(f.X, f.Y, f.Z))));

    /// <summary>
    /// Throws InvalidOperationException at the first violation instead of trimming the plan; limits
    /// are 4 funding templates, 8 hearths and a finite, non-negative NextFundingTry.
    /// </summary>
    internal static void Validate(RemoteCarePlan care)
    {
        if (care.Funding == null || care.Funding.Count > 4 ||
            care.Hearths == null || care.Hearths.Count > 8 ||
            double.IsNaN(care.NextFundingTry) || double.IsInfinity(care.NextFundingTry) || care.NextFundingTry < 0)
            throw new InvalidOperationException("Invalid remembered household funding bounds");
        foreach (var t in care.Funding)
        {
            // A template's worker must differ from care.Worker, and only three task and item pairs
            // pass: Delivery of Wood or a food item, Refuel of Wood, and Repair of Repair; the
            // target fixture is optional only for Delivery.
            if (t == null || !Key(t.Home) || !Key(t.Worker) || t.Worker == care.Worker ||
                !Fixture(t.Board) || !Fixture(t.Chest) || !Fixture(t.Target, t.Task == "Delivery") ||
                ((t.Task != "Delivery" || !(t.Item == "Wood" || HouseholdEconomyRules.Food(t.Item))) &&
                 (t.Task != "Refuel" || t.Item != "Wood") && (t.Task != "Repair" || t.Item != "Repair")))
                throw new InvalidOperationException("Invalid surveyed household request");
            // The job plan is checked against the template's own worker.
            RemoteJobs.Validate(t.Plan, t.Worker);
        }
        foreach (var h in care.Hearths)
            if (h == null || !Key(h.Key) || !Key(h.Fixture) || !Point(h.Position))
                throw new InvalidOperationException("Invalid surveyed household hearth");
    }

    /// <summary>
    /// Every household request asks for one unit and offers one coin; Tick later overwrites
    /// RewardQuantity with the priced unit and fills the escrow.
    /// </summary>
    static VillageRequest Request(Person owner, RemoteHouseholdTemplate t) => new()
    {
        Purpose = "Household", Employer = owner.Id, Project = t.Home,
        Task = t.Task, Item = t.Item, Quantity = 1, Reward = "Coins", RewardQuantity = 1,
        Board = t.Board, Chest = t.Chest, Target = t.Target
    };

    internal static void Capture(FamilyActor owner, RemoteCarePlan care)
    {
        var p = owner.Person;
        var family = Plugin.Family;
        var home = family.HomeOf(p);
        // Only working adults below the configured elder age who are settled (not leaving,
        // arriving, a candidate or building a home) capture anything.
        if (home == null || p.Age < 18f || p.Age >= Plugin.ElderAge.Value ||
            !p.Works || DepartureRules.Leaving(p) || p.Candidate || p.ArrivalPending || p.BuildingHome || p.HomeSite != null)
            return;

        // Records up to eight home hearths that burn Wood with finite fuel, skipping any no more
        // than 3 units above the water level. Each keeps its ZDO key, fixture key, prefab, creator
        // and position so that HearthCurrent can match it later without a loaded object.
        foreach (var f in SceneIndex.Get<Fireplace>()
            .Where(f => f && HouseholdRequests.TargetAllowed(home, f)).Take(8))
        {
            var data = f.GetComponent<ZNetView>()?.GetZDO();
            if (data == null || !f.m_fuelItem || f.m_fuelItem.name != "Wood" || f.m_infiniteFuel ||
                f.transform.position.y <= ZoneSystem.instance.m_waterLevel + 3.0f) continue;
            care.Hearths.Add(new RemoteHouseholdFire
            {
                Key = BackgroundTimber.Identify(data), Fixture = Settlement.Key(f), Prefab = data.GetPrefab(),
                Creator = data.GetLong("creator", 0), Position = data.GetPosition()
            });
        }

        // Helpers are the four nearest live actors other than the owner who are present, not
        // elders, candidates or arriving, and allowed to work for this owner.
        var helpers = Plugin.Actors.Values.Where(a => a && a != owner && a.Person.Present &&
            !a.IsElder && !a.Person.Candidate && !a.Person.ArrivalPending &&
            DepartureRules.CanWorkFor(family, a.Person, new VillageRequest { Employer = p.Id }))
            .OrderBy(a => Vector3.Distance(a.transform.position, owner.transform.position)).Take(4).ToArray();
        // Picks up to eight non-crop foods, cheapest first by reference price; items that
        // BasicFood marks are included only if some occupant has AllowRichMeals.
        var foods = HouseholdEconomyRules.Foods.Where(item =>
            !FarmMarker.Crops.Contains(item) && (!HouseholdEconomyRules.BasicFood(item) ||
            family.Occupants(home).Any(member => member.AllowRichMeals)))
            .OrderBy(BarterRules.ReferencePrice).Take(8);
        // List order sets priority in the loop below. A Refuel for the first hearth needing fuel
        // goes to the front, followed by wood delivery and the foods. One repair of a piece under
        // 75% health goes at the end.
        var candidates = new List<(string Task, string Item, Component Target)>
        {
            ("Delivery", "Wood", null)
        };
        candidates.AddRange(foods.Select(item => ("Delivery", item, (Component)null)));
        foreach (var hearth in SceneIndex.Get<Fireplace>()
            .Where(f => f && HouseholdRequests.TargetAllowed(home, f) && FamilyHome.FuelNeeded(f) > 0).Take(1))
            candidates.Insert(0, ("Refuel", "Wood", hearth));
        foreach (var repair in SceneIndex.Get<WearNTear>()
            .Where(w => w && HouseholdRequests.TargetAllowed(home, w) && w.GetHealthPercentage() < 0.75f).Take(1))
            candidates.Add(("Repair", "Repair", repair));

        // Counts helper attempts rather than stored templates; the 17th attempt ends the capture.
        int published = 0;
        // Pairs each of the two nearest usable, player-placed boards with at most one home chest
        // within 12 units of it. A pair is skipped unless the owner can walk to both the board and
        // the chest.
        foreach (var board in SceneIndex.Get<SettlementBoard>()
            .Where(b => b && VillagePieceAccess.Allows(b) &&
                b.GetComponent<Piece>().IsPlacedByPlayer() &&
                PrivateArea.CheckAccess(b.transform.position, 0, false, false))
            .OrderBy(b => Vector3.Distance(b.transform.position, owner.transform.position)).Take(2))
        foreach (var chest in FamilyHome.AccessibleChests(Settlement.Position(home))
            .Where(c => Vector3.Distance(c.transform.position, board.transform.position) <= 12f).Take(1))
        {
            if (!Cottage.WalkRoute(owner.transform.position, board.transform.position) ||
                !Cottage.WalkRoute(owner.transform.position, FamilyHome.ContainerPoint(chest, owner.transform.position))) continue;
            foreach (var candidate in candidates)
            {
                // Stops once four templates are stored, matching the Funding bound in Validate.
                if (care.Funding.Count >= 4 || published >= 16) return;
                var template = new RemoteHouseholdTemplate
                {
                    Home = home.Id, Task = candidate.Task, Item = candidate.Item,
                    Board = Settlement.Fixture(board), Chest = Settlement.Fixture(chest),
                    Target = candidate.Target ? Settlement.Fixture(candidate.Target) : new HomeFixture()
                };
                var request = Request(p, template);
                // Helpers are tried nearest first. The first one that can accept and whose survey
                // yields a plan (with at least one source for deliveries) takes the template. The
                // break then moves on to the next candidate.
                foreach (var helper in helpers)
                {
                    if (++published > 16) return;
                    if (!RequestEmployment.CanAccept(helper, request, out _, null)) continue;
                    var plan = RemoteJobs.Survey(helper, request, false);
                    if (plan == null || (candidate.Task == "Delivery" && plan.Sources.Count == 0)) continue;
                    template.Worker = helper.Person.Id;
                    template.Plan = plan;
                    care.Funding.Add(template);
                    // Keeps the serialized care plan within 393216 characters: the template that
                    // crosses the limit is removed again and capture ends.
                    if (RemoteTransactions.Json(care).Length > 393216)
                    {
                        care.Funding.Remove(template);
                        return;
                    }
                    // The offer is also stored in the helper's memory; Tick later requires a
                    // matching known offer there.
                    var remembered = RemoteOffers.Read(helper.Person);
                    RemoteOffers.Remember(remembered, request, plan);
                    RemoteOffers.Save(helper.Person, remembered);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// True only when the remembered hearth's ZDO still resolves with no loaded scene instance and
    /// keeps the same prefab, creator and home-fixture key. Its position must be within 0.01 units,
    /// creator must pass RemoteJobs.Access, and the prefab's Fireplace must burn Wood with finite
    /// fuel and positive seconds per fuel. The returned fire is the prefab component, not a live
    /// object.
    /// </summary>
    static bool HearthCurrent(RemoteHouseholdFire remembered, long creator, out ZDO data, out Fireplace fire)
    {
        data = BackgroundTimber.Resolve(remembered.Key);
        fire = null;
        if (data == null || ZNetScene.instance.FindInstance(data.m_uid) ||
            data.GetPrefab() != remembered.Prefab || data.GetLong("creator", 0) != remembered.Creator ||
            Vector3.Distance(data.GetPosition(), remembered.Position) > 0.01f ||
            data.GetString("dimensional.valheim.dynasties.home-fixture", "") != remembered.Fixture ||
            !RemoteJobs.Access(data, creator)) return false;
        fire = ZNetScene.instance.GetPrefab(data.GetPrefab())?.GetComponent<Fireplace>();
        return fire && fire.m_fuelItem && fire.m_fuelItem.name == "Wood" && !fire.m_infiniteFuel &&
            fire.m_secPerFuel > 0;
    }

    /// <summary>
    /// A point is at this home only if it lies within radius and this home is the closest of all
    /// family homes, so overlapping radii resolve to a single home.
    /// </summary>
    static bool AtHome(HouseholdSite home, Vector3 point, float radius)
    {
        if (Vector3.Distance(Settlement.Position(home), point) > radius) return false;
        return Plugin.Family.Homes.OrderBy(h => Vector3.Distance(Settlement.Position(h), point))
            .FirstOrDefault()?.Id == home.Id;
    }

    /// <summary>
    /// Tries to turn one stored template into a live request and returns true only when one was
    /// created.
    /// </summary>
    internal static bool Tick(Person owner, RememberedOffers memory)
    {
        var family = Plugin.Family;
        var care = memory.Care;
        var home = family.HomeOf(owner);
        double now = family.PlayedSeconds;
        // Besides the owner's own fitness, waits for daytime, the retry time, fewer than 256
        // family requests and no open commitment for this owner and home.
        if (care == null || care.Funding.Count == 0 || home == null || !owner.Present ||
            owner.Age < 18f || owner.Age >= Plugin.ElderAge.Value || !owner.Works ||
            DepartureRules.Leaving(owner) || owner.Candidate || owner.ArrivalPending || owner.BuildingHome ||
            owner.HomeSite != null || owner.Order != "Home" || owner.RecoverySeconds > 0 ||
            owner.HealthFraction < 0.5f || EnvMan.IsNight() ||
            now < care.NextFundingTry || family.Requests.Count >= 256 ||
            RemoteHouseholdRules.OpenCommitment(family, owner.Id, home.Id)) return false;
        // The next try is pushed 60 played seconds ahead before any further check, so a failed
        // attempt still waits a minute; both false exits below save memory to keep that time.
        care.NextFundingTry = now + 60;
        var pantries = new List<(RemotePantry Pantry, ZDO Data, Inventory Storage)>();
        // A pantry counts only if its ZDO resolves, carries the home-fixture key of one of this
        // home's storage fixtures and sits within 0.05 units of that fixture.
        foreach (var pantry in care.Pantries)
        {
            var data = RemoteCare.Pantry(owner, pantry, care.Creator);
            if (data == null) continue;
            var fixture = home.Storage.FirstOrDefault(f => f.Key == data.GetString("dimensional.valheim.dynasties.home-fixture", ""));
            if (fixture != null && Vector3.Distance(data.GetPosition(), new Vector3(fixture.X, fixture.Y, fixture.Z)) <= 0.05f)
                pantries.Add((pantry, data, RemoteCottages.Container(data, pantry.Width, pantry.Height)));
        }
        // Every storage fixture must be matched by a pantry; if there is no storage or any fixture
        // is unmatched, nothing is funded.
        if (home.Storage.Count() == 0 || home.Storage.Any(f => !pantries.Any(p => p.Data.GetString("dimensional.valheim.dynasties.home-fixture", "") == f.Key)))
        { RemoteOffers.Save(owner, memory); return false; }
        var adults = family.Occupants(home).ToArray();
        int reserved = HouseholdRequests.ReserveChildren(home);
        // Ready meals count unreserved, non-crop food stacks in the pantries, split by BasicFood.
        // The target is the shortfall against MealTarget, floored at 0; for example, a meal target
        // of 6 with 4 ready gives 2.
        int ready = HouseholdEconomyRules.ReadyMeals(adults.Count(p => !p.AllowRichMeals), adults.Count(p => p.AllowRichMeals), reserved,
            pantries.SelectMany(p => p.Storage.GetAllItems()).Where(i =>
                i.m_shared.m_food > 0 && !BoardJobs.Reserved(i) && !FarmMarker.Crops.Contains(FamilyGear.PrefabName(i)))
            .Select(i => (i.m_stack, HouseholdEconomyRules.BasicFood(FamilyGear.PrefabName(i)))));
        int target = Math.Max(0, HouseholdEconomyRules.MealTarget(adults.Length, reserved) - ready);
        int wood = pantries.Sum(p => p.Storage.GetAllItems().Where(i =>
            FamilyGear.PrefabName(i) == "Wood" && !BoardJobs.Reserved(i)).Sum(i => i.m_stack));
        // Only remembered hearths that belong to this home and still pass HearthCurrent count
        // toward wood and refuel needs.
        var hearths = care.Hearths.Where(h => AtHome(home, h.Position, Plugin.HomeRadius.Value) &&
            HearthCurrent(h, care.Creator, out _, out _)).ToArray();
        // Coins are counted, escrowed and removed in this inventory built from the owner's
        // Personal data, which is then saved into the transaction.
        var coins = RemoteCottages.Inventory(owner.Personal, 4, 2);
        // Food deliveries are tried first, then Refuel, then wood deliveries and repairs, with at
        // most four of this home's templates per tick.
        foreach (var candidate in care.Funding
            .Where(t => t.Home == home.Id)
            .OrderBy(t => t.Task == "Delivery" && HouseholdEconomyRules.Food(t.Item) ? 0 :
                t.Task == "Refuel" ? 1 : 2).Take(4))
        {
            var worker = family.People.FirstOrDefault(p => p.Id == candidate.Worker && p.Present);
            // The worker must be present but not loaded as an actor, fit and at home, not hungry
            // or needing a home, and without an accepted request or unpaid earnings.
            if (worker == null || Plugin.Actors.ContainsKey(worker.Id) || worker.Age < 18f ||
                worker.Age >= Plugin.ElderAge.Value || !worker.Works || worker.Order != "Home" ||
                worker.BuildingHome || worker.HomeSite != null || worker.ArrivalPending || worker.Candidate ||
                worker.RecoverySeconds > 0 || worker.HealthFraction < 0.5f ||
                FamilyState.WantsAMeal(worker, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value) ||
                family.NeedsAutonomousHome(worker) || family.Requests.Any(q => q.Worker == worker.Id &&
                    (q.State == "Accepted" || q.Earned > q.Paid))) continue;
            var request = Request(owner, candidate);
            if (!DepartureRules.CanWorkFor(family, worker, request)) continue;
            // Service requests are held back while the family Version is below 3.
            if (BoardJobRules.Service(request) && family.Version < 3) continue;
            if (candidate.Task != "Delivery" && !AtHome(home, candidate.Plan.TargetPosition,
                candidate.Task == "Repair" ? 12f : Plugin.HomeRadius.Value)) continue;
            // Wood delivery asks for 4 minus pantry wood when a current hearth exists and 0
            // otherwise; for example, 1 wood gives 3. Food delivery asks for the meal shortfall,
            // while Refuel and Repair need 1. Refuel also needs its target among the current
            // hearths and at least one wood.
            int deficit = candidate.Task == "Delivery"
                ? (candidate.Item == "Wood" ? (hearths.Length == 0 ? 0 : Math.Max(0, 4 - wood)) : target)
                : 1;
            if (deficit <= 0 || (candidate.Task == "Refuel" && (!hearths.Any(h => h.Key == candidate.Plan.Target) || wood < 1))) continue;
            if (candidate.Task == "Repair")
            {
                var data = BackgroundTimber.Resolve(candidate.Plan.Target);
                var wear = data == null ? null : ZNetScene.instance.GetPrefab(data.GetPrefab())?.GetComponent<WearNTear>();
                // Repair stays needed only while the stored health is below 75% of the prefab's
                // maximum; a ZDO without stored health reads as full.
                if (data == null || !wear || data.GetFloat(ZDOVars.s_health, wear.m_health) >= wear.m_health * 0.75f) continue;
            }
            // The plan's chest must be a matched pantry; a miss gives a default tuple whose
            // Storage is null.
            var pantry = pantries.FirstOrDefault(p => p.Pantry.Key == candidate.Plan.Chest);
            var storage = pantry.Storage;
            if (storage == null) continue;
            // The board and chest must still be within 0.05 units of the template's fixtures.
            var boardData = BackgroundTimber.Resolve(candidate.Plan.Board);
            if (boardData == null || Vector3.Distance(boardData.GetPosition(), new Vector3(candidate.Board.X, candidate.Board.Y, candidate.Board.Z)) > 0.05f ||
                Vector3.Distance(pantry.Data.GetPosition(), new Vector3(candidate.Chest.X, candidate.Chest.Y, candidate.Chest.Z)) > 0.05f) continue;
            var first = FamilyGear.Build(new PackItem { Prefab = candidate.Item, Stack = 1 });
            // Deliveries price one unit at the barter price and cap it by the room for that item
            // in the chest; other tasks use 1 for both. If Quantity returns 0 the template is
            // skipped.
            int unit = candidate.Task == "Delivery"
                ? (first == null ? 0 : VillageBarter.Price(first)) : 1;
            int maximumCoins = candidate.Task == "Delivery"
                ? (first == null ? 0 : NativePropertyTransfer.Room(storage, first)) : 1;
            int bounty = RemoteHouseholdRules.Quantity(deficit, VillageRequestRuntime.Count(coins, "Coins"), unit, maximumCoins);
            if (bounty == 0) continue;
            request.RewardQuantity = unit;
            int remaining = unit;
            // Escrow takes coins stack by stack until unit is covered; for example, unit 5 over
            // stacks of 3 and 4 escrows 3, then 2.
            foreach (var stack in coins.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins").ToArray())
            {
                int split = Math.Min(remaining, stack.m_stack);
                var escrow = stack.Clone();
                escrow.m_stack = split;
                request.Escrow.Add(FamilyGear.SaveCargo(escrow));
                remaining -= split;
                if (remaining == 0) break;
            }
            request.Validate();
            // The JSON round trip produces a separate RemoteJob, so setting Request leaves the
            // stored plan untouched.
            var job = Newtonsoft.Json.JsonConvert.DeserializeObject<RemoteJob>(RemoteTransactions.Json(candidate.Plan));
            job.Request = request.Id;
            var offers = RemoteOffers.Read(worker);
            if (!offers.Known.Any(k => k.Matches(request)) || !RemoteJobs.OfferReady(worker, job, request, offers.Care)) continue;
            // Coins are removed with the same walk only after the worker's offer check passes, so
            // a rejected offer spends nothing.
            remaining = unit;
            foreach (var stack in coins.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Coins").ToArray())
            {
                int split = Math.Min(remaining, stack.m_stack);
                coins.RemoveItem(stack, split);
                remaining -= split;
                if (remaining == 0) break;
            }
            // The transaction carries the reduced coin inventory and the memory, including the new
            // retry time, in place of a separate save.
            var current = RemoteTransactions.Capture(owner, null);
            current.Personal = RemoteTransactions.Json(RemoteCottages.Save(coins));
            current.Offers = RemoteTransactions.Json(memory);
            RemoteTransactions.CreateHouseholdRequest(owner, request, current);
            return true;
        }
        RemoteOffers.Save(owner, memory);
        return false;
    }
}

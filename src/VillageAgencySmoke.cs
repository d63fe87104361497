/*
 * Runs an in-game smoke test as a coroutine that checks a free settler's autonomous paid work,
 * social breaks, bonding, courtship and marriage, writing PASS and FAIL lines to a report file in
 * the application's base directory. It freezes every family actor and snapshots the chosen
 * resident's person record, inventories, positions and the player's pickup range. It then builds a
 * fixture near the resident's home from a notice board, a chest, a posted Wood request, a Wood
 * drop and a logging marker, and hides other wood sources. The resident's AI is enabled until the
 * request settles, and the later checks call Settlement.SocializeResidents and
 * CompanionConversation directly. Nested finally blocks undo each stage, and the outer one
 * restores inventories, person fields, positions and hidden objects, removes added requests and
 * placed pieces, persists and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json;

namespace ZalvaTor
{
    /// <summary>
    /// Holds the scenario and the inventory restore helper it uses during cleanup.
    /// </summary>
    internal static class VillageAgencySmoke
    {
        /// <summary>
        /// Yields WaitForSeconds between stages, so it must be stepped by Unity's coroutine
        /// scheduler for the world to simulate between checks.
        /// </summary>
        internal static IEnumerator Run()
        {
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState family = plugin.Family;
            Player player = Player.m_localPlayer;
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-village-agency-test.txt");
            // Overwrites any report left by an earlier run before the first check line is
            // appended.
            File.WriteAllText(report, "Native default free-settler agency.\n");
            // Logs the outcome and throws on failure, so the first failed check skips every later
            // check and the pass marker and unwinds through the finally blocks.
            void Pass(bool ok, string why) { File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n"); if (!ok) throw new Exception(why); }
            // Freezes every actor: behaviour and brain off, target cleared, body kinematic, so no
            // resident moves during setup; only the tested actor is re-enabled for the work phase.
            foreach (FamilyActor hub in plugin.Actors.Values) { hub.enabled = false; hub.Brain.enabled = false; hub.Brain.ClearTarget(); hub.GetComponent<Rigidbody>().isKinematic = true; }

            // Single throws unless exactly one actor carries this name, so the fixture cannot
            // silently pick the wrong resident.
            FamilyActor actor = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
            Person person = actor.Person;
            // JSON snapshot of the whole person, copied back field by field through reflection in
            // the outer finally block.
            string personState = JsonConvert.SerializeObject(person);
            // Items are cloned so the snapshots are separate objects from the ones the run later
            // adds, removes or changes.
            ItemDrop.ItemData[] personal = actor.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
            ItemDrop.ItemData[] cargo = actor.Pack.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
            ItemDrop.ItemData[] playerItems = player.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
            var originalActor = actor.transform.position;
            var originalPlayer = player.transform.position;
            float originalRange = player.m_autoPickupRange;
            // Ids of the requests that already exist; cleanup removes every request whose id is
            // not in this set, including the one posted here.
            HashSet<string> ids = family.Requests.Select(q => q.Id).ToHashSet();
            var made = new List<GameObject>();
            // Declared outside the try so cleanup can destroy whichever of these were created; any
            // still null are skipped.
            GameObject board = null, chest = null, drop = null, marker = null;
            player.SetGodMode(true);
            player.SetGhostMode(true);
            // A zero pickup range keeps the player from collecting the Wood drop that the worker
            // is meant to gather.
            player.m_autoPickupRange = 0f;
            plugin.Panel = false;
            // Pins the clock to a debug time of 0.5 and clears the private night flag through
            // reflection, so the run proceeds as daytime.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

            // Snaps the position to the ground height plus 0.1, instantiates the named prefab
            // there and, when it is a building piece, records the local player as its creator.
            GameObject Place(string prefab, Vector3 at)
            {
                CottagePlot.Ground(at, out float y);
                at.y = y + 0.1f;
                GameObject piece = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
                if (piece.TryGetComponent(out Piece built)) built.SetCreator(player.GetPlayerID(), default);
                return piece;
            }

            try
            {
                // Fixture freedom: no prior Follow/Work command, opt-in, duty or cooldown exists.
                person.WorkChoiceSet = false;
                person.IndependentWork = false;
                person.WorkPriority = "General";
                person.NextWorkDecision = 0;
                person.Works = true;
                person.Order = "Home";
                // Both needs are marked as met today so hunger or relief do not pre-empt work; the
                // hunger checks later flip this by setting LastMealDay to -100.
                person.LastReliefDay = person.LastMealDay = plugin.WorldDays;
                person.RecoverySeconds = 0;
                // site starts at home and only moves when an open candidate is found; otherwise
                // the following check fails.
                Vector3 home = Settlement.HomeFor(person), site = home;
                // Choose a real open patch inside the resident's authored settlement range.
                bool openSite = false;
                yield return new WaitForSeconds(5f);
                // Searches rings of radius 12 to 28 in steps of 2 (nine rings), each at 36
                // headings ten degrees apart, so at most 324 candidates; both loops stop at the
                // first acceptable one.
                for (int distance = 12; distance <= 28 && !openSite; distance += 2)
                    for (int degrees = 0; degrees < 360 && !openSite; degrees += 10)
                    {
                        // Rotating forward (0,0,1) about Y gives the heading; for example degrees
                        // 90 and distance 12 give home plus (12,0,0).
                        Vector3 candidate = home + Quaternion.Euler(0f, degrees, 0f) * Vector3.forward * distance;
                        // Candidates where no ground height is found are skipped.
                        if (!CottagePlot.Ground(candidate, out float y)) continue;
                        candidate.y = y + 0.1f;
                        // A candidate is rejected when any piece collider lies within 3 m or any
                        // other actor stands within 8 m of it.
                        if (Physics.OverlapSphere(candidate, 3f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore).Any(c => c.GetComponentInParent<Piece>()) ||
                            plugin.Actors.Values.Any(a => a && a != actor && Vector3.Distance(a.transform.position, candidate) < 8f)) continue;
                        site = candidate;
                        openSite = true;
                    }
                Pass(openSite, "Find a real open native work area within the resident's home range.");
                // Points from the site toward home, so the chest sits 2.5 m on the home side of
                // the work area.
                Vector3 forward = (home - site).normalized;
                board = Place("Dynasties_NoticeBoard", site + Vector3.right * 4f);
                chest = Place("piece_chest_wood", site + forward * 2.5f);
                // Transform and rigidbody positions are both set here and below so the physics
                // body and the transform agree after a teleport.
                player.transform.position = board.transform.position + Vector3.back * 2f;
                player.GetComponent<Rigidbody>().position = player.transform.position;
                ((Humanoid)player).GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 2 }));
                // The index is cleared and transforms synced after the scene changes, before the
                // next queries and the two second wait.
                SceneIndex.Clear();
                Physics.SyncTransforms();
                yield return new WaitForSeconds(2f);

                // Escrow the goods with the native board/chest, as village requests already do.
                VillageRequest posted = VillageRequestRuntime.Post(board.GetComponent<SettlementBoard>(), chest.GetComponent<Container>(), "Wood", 5, "Raspberry", 2, "Delivery", null, 0f, false, 1, "Meadows");
                // The drop lies 3 m north of the site and gets a stack of 10, twice the 5 Wood the
                // request asks for, so 5 should remain afterwards.
                drop = Place("Wood", site + Vector3.forward * 3f);
                ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
                itemDrop.m_itemData.m_stack = 10;
                itemDrop.m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab("Wood");
                // Writes the changed stack and drop prefab into the network object so the saved
                // state matches the local item.
                ItemDrop.SaveToZDO(itemDrop.m_itemData, itemDrop.GetComponent<ZNetView>().GetZDO());
                // Kinematic so the drop stays where it was placed.
                itemDrop.GetComponent<Rigidbody>().isKinematic = true;
                // Fixture isolation only: ordinary probes stay blocked rather than
                // being deleted. A healthy runtime leaves this source untouched.
                foreach (GameObject candidate in SceneIndex.Get<ItemDrop>().Where(d =>
                         d && d != itemDrop && d.gameObject.activeInHierarchy &&
                         FamilyGear.PrefabName(d.m_itemData) == "Wood").Select(d => d.gameObject)
                    .Concat(SceneIndex.Get<Pickable>().Where(p => p && p.gameObject.activeInHierarchy &&
                         p.m_itemPrefab && p.m_itemPrefab.name == "Wood").Select(p => p.gameObject)).Distinct())
                { made.Add(candidate); candidate.SetActive(false); }
                // The logging marker is placed 4 m south of the site.
                marker = Place("Dynasties_LoggingMarker", site + Vector3.back * 4f);
                // Equip the worker before the first safety probe.
                actor.Person.Wear("Tool", "AxeStone", 1);
                // Applies the tool just worn so the axe check below finds it.
                actor.ApplyGear();
                // Also remove local trees. A healthy runtime cannot invent timber
                // at this proposal's work area; the saved source must stay intact.
                foreach (GameObject source in SceneIndex.Get<TreeBase>().Cast<Component>()
                         .Concat(SceneIndex.Get<TreeLog>())
                         .Concat(SceneIndex.Get<Destructible>().Where(FamilyWoodcutting.IsStump))
                         .Select(c => c.gameObject).Distinct())
                { made.Add(source); source.SetActive(false); }
                // Cleared again because sources were deactivated after the last rebuild.
                SceneIndex.Clear();
                actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 2 }));
                actor.SavePersonal();
                // Wood already in the pack before work; the final delivery check requires the same
                // count, proving delivery uses gathered Wood and not prior cargo.
                int preservedCargo = VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood");
                actor.transform.position = site;
                actor.GetComponent<Rigidbody>().position = site;
                // Only this actor's body becomes dynamic so it can walk; every other actor stays
                // frozen.
                actor.GetComponent<Rigidbody>().isKinematic = false;
                // Clears social, chore and travel state so the brain starts without a leftover
                // plan.
                actor.SocialUntil = 0; actor.SocialPartner = null;
                actor.Chore = ""; actor.ChorePoint = null; actor.ResetTravel();
                SceneIndex.Clear();
                yield return new WaitForSeconds(2f);

                // With trees, logs, stumps and other Wood hidden, an active marker and a real axe
                // must still yield no target.
                Pass(marker.GetComponent<LoggingMarker>().Active &&
                    FamilyWoodcutting.Axe(actor) != null && !FamilyWoodcutting.Target(actor), "An active marker and usable owned fixture axe do not invent timber at an empty work site.");
                // Moves the player 15 m to the side of the site before the readiness checks.
                Vector3 foreign = site + Vector3.right * 15f;
                CottagePlot.Ground(foreign, out float foreignY);
                foreign.y = foreignY + 0.1f;
                player.transform.position = foreign;
                player.GetComponent<Rigidbody>().position = foreign;
                Physics.SyncTransforms();
                Inventory stored = chest.GetComponent<Container>().GetInventory();
                // Fills every free slot with single axes; each AddItem must succeed, so a rejected
                // add fails the run instead of looping.
                while (stored.GetEmptySlots() > 0)
                    Pass(stored.AddItem(FamilyGear.Build(new PackItem { Prefab = "AxeStone", Stack = 1 })), "Fill only the manufactured fixture chest with native nonstacking items.");
                // Serialized family state before the probe, compared afterwards to prove a
                // rejected acceptance changes nothing; the reason text must mention space.
                string requestsBefore = FamilyJson.Write(family, false);
                Pass(!RequestReadiness.CanAccept(actor, posted, out string full, "Wood") &&
                    full.Contains("space") && person.WorkPriority == "General" &&
                    requestsBefore == FamilyJson.Write(family, false),
                    "A full native delivery chest rejects proposed work without changing occupation, escrow or request state.");
                // Empties the fixture chest so the real delivery has room.
                stored.RemoveAll();

                // This readiness probe changes neither saved nor equipped state.
                string fed = FamilyJson.Write(family, false);
                // Coin count before the successful readiness probe, which must leave it unchanged.
                int coins = actor.PersonalCoins;
                Pass(RequestReadiness.CanAccept(actor, posted, out string ready, "Wood") &&
                    person.WorkPriority == "General" && fed == FamilyJson.Write(family, false) &&
                    actor.PersonalCoins == coins,
                    "Proposed paid work checks native readiness without changing the saved General occupation or goods. reason=" + ready);
                Pass(!person.IndependentWork && !person.WorkChoiceSet, "Fixture begins with no opt-in or player occupation command.");
                // Only the tested actor is switched back on; the rest remain frozen.
                actor.enabled = true; actor.Brain.enabled = true;
                // Real-time budget of 90 seconds; the loop polls every 0.2 seconds and ends early
                // once the request settles.
                float waitUntil = Time.realtimeSinceStartup + 90f;
                // Starting at zero makes the first iteration log a TICK line at once; later lines
                // come at most every 5 seconds.
                float nextTick = 0f;
                while (!posted.Settled && Time.realtimeSinceStartup < waitUntil)
                {
                    if (Time.realtimeSinceStartup >= nextTick)
                    {
                        nextTick = Time.realtimeSinceStartup + 5f;
                        File.AppendAllText(report, "TICK " + posted.State + " delivered=" + posted.Delivered +
                            " role=" + person.WorkPriority + " chore=" + actor.Chore + " position=" +
                            actor.transform.position + " chest=" + chest.transform.position + " distance=" +
                            Vector3.Distance(actor.transform.position, chest.transform.position) + " path=" + actor.ChorePathClear() +
                            " status=" + actor.WorkStatus + "\n");
                    }
                    yield return new WaitForSeconds(0.2f);
                }
                // Refreezes the actor whether the request settled or the wait ran out, before any
                // assertion.
                actor.enabled = false; actor.Brain.enabled = false; actor.Brain.ClearTarget();
                actor.GetComponent<Rigidbody>().isKinematic = true;
                // Choosing Wood as the work priority shows the resident picked the request's item
                // on its own.
                Pass(person.IndependentWork && person.WorkChoiceSet && person.WorkPriority == "Wood",
                    "Unassigned free settler independently chooses available paid work without an opt-in.");
                // All five delivered, two paid, five Wood in the chest, and the pack back at its
                // earlier Wood count.
                Pass(posted.Settled && posted.Delivered == 5 && posted.Paid == 2 &&
                    VillageRequestRuntime.Count(chest.GetComponent<Container>().GetInventory(), "Wood") == 5 &&
                    VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood") == preservedCargo,
                    "Normal native AI gathers finite Wood, walks, delivers, earns real payment and preserves prior cargo. blocker=" +
                    posted.Blocker + " activity=" + actor.Activity);
                // 10 placed minus 5 delivered leaves 5 on the still-existing drop.
                Pass(drop && itemDrop.m_itemData.m_stack == 5, "Worker leaves the five surplus native Wood in the world instead of gathering beyond the contract.");

                // A paid worker may leave the job for a finite neighbourly break
                // only after useful on-duty work and hauling are already settled.
                // The occupation is unchanged.
                person.NextSocialBreak = Math.Max(1, family.PlayedSeconds - 1);
                person.SocialBreakUntil = 0;
                actor.Chore = ""; actor.ChorePoint = null;
                // A social break must not orphan staged village cargo.
                actor.Pack.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 1 }));
                // The single Wood is saved into the pack so the break check sees staged cargo.
                actor.SavePack();
                Pass(!actor.TrySocialBreak(), "A resident finishes hauling supplies before taking a social break.");
                // Emptying the pack also drops any earlier cargo; the outer finally restores the
                // pack from its snapshot.
                actor.Pack.GetInventory().RemoveAll();
                actor.SavePack();
                string occupation = person.WorkPriority;
                Pass(actor.TrySocialBreak() && actor.Chore == "" && person.WorkPriority == occupation &&
                    actor.WorkStatus.Contains("neighbours"), "An on-duty free worker takes a short social break between jobs without changing their occupation.");
                // Round-trips the family through its JSON writer and reader to compare the saved
                // break timers.
                Person saved = FamilyJson.Read(FamilyJson.Write(family, false)).People.Single(p => p.Id == person.Id);
                Pass(saved.SocialBreakUntil == person.SocialBreakUntil && saved.NextSocialBreak == person.NextSocialBreak,
                    "Native social break timers survive save serialization.");

                // Complete real meetings use the in-game's one friendship path.
                FamilyActor neighbour = plugin.Actors.Values.FirstOrDefault(a => a && a != actor && a.Person.Age >= 18f &&
                    a.Person.Id != family.ActiveId && !a.Person.BuildingHome && family.CanCourt(person, a.Person));
                Pass(neighbour != null, "Find an actual eligible unrelated native neighbour for a peaceful meeting.");
                // Snapshots of the neighbour and of every actor's social state, restored by the
                // finally block that follows.
                Vector3 oldNeighbour = neighbour.transform.position;
                string oldNeighbourChore = neighbour.Chore;
                string oldNeighbourOrder = neighbour.Person.Order;
                double oldNeighbourMeal = neighbour.Person.LastMealDay;
                double oldNeighbourRelief = neighbour.Person.LastReliefDay;
                Dictionary<FamilyActor, (float time, FamilyActor partner)> oldSocial = plugin.Actors.Values
                    .ToDictionary(a => a, a => (a.SocialUntil, a.SocialPartner));
                string oldBonds = JsonConvert.SerializeObject(family.Bonds);
                try
                {
                    // Gives every actor a social timer ten minutes ahead with no partner, so no
                    // other pair can meet; the resident and neighbour are reset to zero below.
                    foreach (FamilyActor hub in plugin.Actors.Values) { hub.SocialPartner = null; hub.SocialUntil = Time.time + 600f; }
                    // Removes any existing bond between the pair in either order so the first
                    // meeting starts from nothing.
                    family.Bonds.RemoveAll(b => b.A == person.Id && b.B == neighbour.Person.Id || b.B == person.Id && b.A == neighbour.Person.Id);
                    neighbour.Person.Order = "Home"; neighbour.Chore = "";
                    // Places the neighbour 2 m to the resident's right, and marks the neighbour's
                    // needs as met so only the resident's hunger varies.
                    neighbour.transform.position = actor.transform.position + Vector3.right * 2f;
                    neighbour.GetComponent<Rigidbody>().position = neighbour.transform.position;
                    neighbour.Person.LastReliefDay = neighbour.Person.LastMealDay = plugin.WorldDays; actor.SocialUntil = neighbour.SocialUntil = 0f;
                    Physics.SyncTransforms();
                    double oldPersonMeal = person.LastMealDay;
                    // A meal day of -100 makes the resident hungry for this one social tick.
                    person.LastMealDay = -100;
                    Settlement.SocializeResidents();
                    // Hunger must block both the bond and the pairing.
                    Pass(family.Bond(person, neighbour.Person) == null && !actor.SocialPartner, "A hungry native resident seeks a meal instead of forming a social bond.");
                    person.LastMealDay = oldPersonMeal;
                    Settlement.SocializeResidents();
                    CompanionBond bond = family.Bond(person, neighbour.Person);
                    Pass(bond != null && bond.Meetings == 1 && actor.SocialPartner == neighbour && neighbour.SocialPartner == actor,
                        "A real peaceful native meeting uses the social break to form a bond and exchange dialogue.");
                    // A third tick straight after the first meeting must leave meetings and
                    // affection as they were.
                    int afterFirst = bond.Affection;
                    Settlement.SocializeResidents();
                    Pass(bond.Meetings == 1 && bond.Affection == afterFirst, "Repeated native social ticks respect the saved relationship cooldown.");

                    // Complete real meetings are the one supported way for ordinary
                    // residents to become a courting couple. Do not set affection,
                    // spouse or household fields directly and call this native.
                    var courtPlace = actor.transform.position;
                    var courtNeighbour = neighbour.transform.position;
                    // Snapshots of played time, history and both people, restored by the finally
                    // block of this stage.
                    double oldDays = family.PlayedSeconds; var oldHistory = family.History.ToArray();
                    string oldPersonJson = JsonConvert.SerializeObject(person);
                    string oldNeighbourJson = JsonConvert.SerializeObject(neighbour.Person);
                    try
                    {
                        // Needs a finished non-longhouse home whose beds minus occupants minus
                        // expected children is at least 2; for example 4 beds, 1 occupant and 1
                        // expected child gives 2.
                        HouseholdSite site2 = family.Homes.FirstOrDefault(h => !h.Longhouse && Settlement.Status(h) == "" &&
                            h.Beds.Count - family.Occupants(h).Count() - family.ExpectedChildren(h) >= 2);
                        Pass(site2 != null, "Find an actual completed native home with two spare beds for the controlled courtship fixture.");
                        // Moves both into that home without beds.
                        person.HouseholdId = neighbour.Person.HouseholdId = site2.Id; person.BedKey = neighbour.Person.BedKey = "";
                        person.HasBed = neighbour.Person.HasBed = false;
                        Bed bed = Settlement.ResolveBed(site2.Beds[0]);
                        // Stands the resident one unit in front of the first bed and the neighbour
                        // 1.2 units to the bed's right.
                        actor.transform.position = bed.transform.position + bed.transform.forward;
                        actor.GetComponent<Rigidbody>().position = actor.transform.position;
                        neighbour.transform.position = actor.transform.position + bed.transform.right * 1.2f;
                        neighbour.GetComponent<Rigidbody>().position = neighbour.transform.position;
                        Physics.SyncTransforms(); FamilyHome.Forget();
                        // Up to 30 ticks, each advancing played time by 60 seconds, stopping as
                        // soon as the bond is proposed.
                        for (int day = 0; day < 30 && !bond.Proposed; day++) { family.PlayedSeconds += 60; Settlement.SocializeResidents(); }
                        // A proposal at affection 70 or more must not set either spouse field by
                        // itself.
                        Pass(bond.Proposed && bond.Affection >= 70 && person.Spouse == "" && neighbour.Person.Spouse == "",
                            "Repeated real native meetings reach a saved courtship proposal without assigning affection or forcing marriage.");
                        // Hunger makes the household attempt fail while the proposal stays in
                        // place.
                        person.LastMealDay = -100;
                        Pass(!CompanionConversation.TryFormHousehold(actor, neighbour, bond) && bond.Proposed && person.Spouse == "",
                            "Current hunger postpones a native marriage proposal without losing the relationship.");
                        // Needs met again, the same call must marry both people to each other.
                        person.LastMealDay = plugin.WorldDays;
                        Pass(CompanionConversation.TryFormHousehold(actor, neighbour, bond) && person.Spouse == neighbour.Person.Id &&
                            neighbour.Person.Spouse == person.Id,
                            "The normal autonomous marriage decision forms a mutual household after native comfort and needs are satisfied.");
                        // A second attempt on the same fulfilled proposal must fail.
                        Pass(!CompanionConversation.TryFormHousehold(actor, neighbour, bond), "A fulfilled native marriage proposal cannot marry twice.");
                        // Clears the pair's home and beds so their wishes turn to a shared
                        // household.
                        person.HouseholdId = neighbour.Person.HouseholdId = ""; person.BedKey = neighbour.Person.BedKey = "";
                        person.HasBed = neighbour.Person.HasBed = false;
                        FamilyHome.Forget();
                        CompanionWishes.Refresh(family, person, false, "");
                        CompanionWishes.Refresh(family, neighbour.Person, false, "");
                        Pass(person.Wish == "Household" && person.WishValue == neighbour.Person.Id &&
                            CompanionWishes.Words(family, person).Contains("home"), "The married couple asks for a shared home through the normal household request.");
                        // Exactly one construction request may cover the pair, with neither
                        // building yet and both still on Home orders.
                        Pass(Cottage.Requests(family).Count(p => p.Id == person.Id || p.Id == neighbour.Person.Id) == 1 &&
                            !person.BuildingHome && !neighbour.Person.BuildingHome && person.Order == "Home" &&
                            neighbour.Person.Order == "Home", "The couple exposes one construction request and retains commands until explicit approval.");
                        // Validates the reloaded copy before reading the spouse back.
                        FamilyState saved2 = FamilyJson.Read(FamilyJson.Write(family, false)); saved2.Validate();
                        Pass(saved2.People.Single(p => p.Id == person.Id).Spouse == neighbour.Person.Id,
                            "The actual mutual marriage survives native-state serialization.");
                    }
                    finally
                    {
                        // Restores positions, played time, history and both people's public fields
                        // from this stage's snapshots.
                        actor.transform.position = courtPlace; actor.GetComponent<Rigidbody>().position = courtPlace;
                        neighbour.transform.position = courtNeighbour; neighbour.GetComponent<Rigidbody>().position = courtNeighbour;
                        family.PlayedSeconds = oldDays; family.History.Clear(); family.History.AddRange(oldHistory);
                        Person p1 = JsonConvert.DeserializeObject<Person>(oldPersonJson), p2 = JsonConvert.DeserializeObject<Person>(oldNeighbourJson);
                        foreach (FieldInfo f in typeof(Person).GetFields()) { f.SetValue(person, f.GetValue(p1)); f.SetValue(neighbour.Person, f.GetValue(p2)); }
                        FamilyHome.Forget();
                    }
                }
                finally
                {
                    // Replaces the bond list with a copy made before the meeting tests.
                    family.Bonds = JsonConvert.DeserializeObject<List<CompanionBond>>(oldBonds);
                    neighbour.Person.LastMealDay = oldNeighbourMeal; neighbour.Person.LastReliefDay = oldNeighbourRelief;
                    neighbour.Person.Order = oldNeighbourOrder; neighbour.Chore = oldNeighbourChore; neighbour.transform.position = oldNeighbour;
                    neighbour.GetComponent<Rigidbody>().position = oldNeighbour;
                    // Puts back every actor's social timer and partner from the snapshot.
                    foreach (KeyValuePair<FamilyActor, (float time, FamilyActor partner)> old in oldSocial) { old.Key.SocialUntil = old.Value.time; old.Key.SocialPartner = old.Value.partner; }
                }

                // A direct player command wins; the worker must not resume out of turn.
                person.Order = "Follow";
                // A Follow order must refuse the break; the order is set back to Home afterwards.
                Pass(!actor.TrySocialBreak(), "A direct Follow command overrides the social break.");
                person.Order = "Home";
                // Reloads and validates a saved copy to confirm the auto-chosen work flags
                // persist.
                FamilyState afterSave = FamilyJson.Read(FamilyJson.Write(family, false));
                afterSave.Validate();
                Pass(afterSave.People.Single(p => p.Id == person.Id).WorkChoiceSet &&
                    afterSave.People.Single(p => p.Id == person.Id).IndependentWork, "The automatically chosen work policy survives save serialization.");
            }
            finally
            {
                ((Behaviour)actor).enabled = false; ((Behaviour)actor.Brain).enabled = false;
                // Cleanup runs after success or failure; the actor is frozen first so nothing
                // changes while state is restored.
                actor.Brain.ClearTarget(); actor.GetComponent<Rigidbody>().isKinematic = true;
                // Inventories are rebuilt from the cloned snapshots taken before setup.
                Restore(actor.PersonalInventory, personal);
                Restore(actor.Pack.GetInventory(), cargo);
                Restore(player.GetInventory(), playerItems);
                Person saved = JsonConvert.DeserializeObject<Person>(personState);
                // Copies every public field of the snapshot back onto the live person, so
                // references to this object stay valid.
                foreach (FieldInfo f in typeof(Person).GetFields()) f.SetValue(person, f.GetValue(saved));
                actor.ApplyGear(); actor.SavePersonal(); actor.SavePack();
                actor.transform.position = originalActor;
                actor.GetComponent<Rigidbody>().position = originalActor;
                player.transform.position = originalPlayer;
                player.GetComponent<Rigidbody>().position = originalPlayer;
                player.m_autoPickupRange = originalRange;
                // Drops every request that did not exist before the run, including the posted one.
                family.Requests.RemoveAll(q => !ids.Contains(q.Id));
                // Reactivates the hidden wood sources, skipping any destroyed in the meantime.
                foreach (GameObject candidate in made) if (candidate) candidate.SetActive(true);
                // Destroys each placed fixture piece through the network scene; unset ones are
                // skipped.
                foreach (GameObject piece in new[] { board, chest, drop, marker }) if (piece) ZNetScene.instance.Destroy(piece);
                // Persists the restored state.
                FamilyHome.Forget(); plugin.Persist();
            }
            // Reached only when no check threw, so the marker appears only after a full pass; the
            // application then quits.
            File.AppendAllText(report, "VILLAGE_DEFAULT_AGENCY_PASSED\n");
            Application.Quit();
        }

        /// <summary>
        /// Empties the inventory and adds back each snapshot item in order; an empty snapshot
        /// leaves it empty.
        /// </summary>
        internal static void Restore(Inventory inventory, ItemDrop.ItemData[] goods)
        {
            inventory.RemoveAll();
            foreach (ItemDrop.ItemData item in goods) inventory.AddItem(item);
        }
    }
}

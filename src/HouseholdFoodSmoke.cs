/*
 * Runs an in-game smoke test of household food behaviour as a coroutine. It builds and claims a
 * roofed home with two beds and a chest near `at`, then checks the household report text and the
 * conversation dialogue. Next it turns on one actor's brain at a time and polls every 5 seconds
 * while a worker hauls food, a child forages berries and a specialist cooks meat, logging progress
 * lines to the report file. Every check goes through Record, which throws on failure and ends the
 * coroutine, so later stages only run after earlier ones pass. The final stage restores the
 * resident's job, work flag, meal days and the player position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    /// <summary>Real-client smoke test for autonomous household food needs.</summary>
    internal static class HouseholdFoodSmoke
    {
        /// <summary>
        /// `build` takes a prefab name and an offset from `at`, not a world position, which is why
        /// every world point is converted with `- at` before it is passed in; the caller has to
        /// drive this IEnumerator as a coroutine.
        /// </summary>
        internal static IEnumerator Run(FamilyActor actor, FamilyActor partner,
            HouseholdSite communal, Vector3 at, Func<string, Vector3, GameObject> build,
            string report)
        {
            // The FAIL line is written before the exception, so the report keeps the reason for
            // the first failing check even though nothing after it runs.
            void Record(bool ok, string why)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n");
                if (!ok) throw new Exception(why);
            }

            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState f = plugin.Family;
            Person resident = actor.Person;
            Person spouse = partner.Person;
            // The resident's job, work flag and the player position are captured here so the
            // cleanup stage can put them back.
            string priorWork = resident.WorkPriority;
            bool priorWorks = resident.Works;
            Player player = Player.m_localPlayer;
            Vector3 priorPosition = player.transform.position;

            Vector3 home = Vector3.zero;
            bool found = false;
            // Tries 16 directions at PI/8 steps on a 38 m ring around `at`, stopping at the first
            // that passes; for example, degree 4 gives angle PI/2, a candidate 38 m along +z.
            for (int degree = 0; degree < 16 && !found; ++degree)
            {
                float angle = degree * Mathf.PI / 8;
                Vector3 candidate = Ground(at + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 38);
                // These offsets are the home centre, the chest spot (0,0,4) and the two bed spots
                // (-2,0,-2) and (0,0,-2), which are exactly where the pieces are placed later.
                Vector3[] footprint = new[] {
                    Vector3.zero, new Vector3(0, 0, 4), new Vector3(-2, 0, -2), new Vector3(0, 0, -2)
                }.Select(offset => Ground(candidate + offset)).ToArray();
                // Rejects a site if any sampled point is less than 1 m above water level, or if
                // the highest and lowest points differ by more than 1.5 m.
                if (footprint.Any(point => point.y < ZoneSystem.instance.m_waterLevel + 1) ||
                    footprint.Max(point => point.y) - footprint.Min(point => point.y) > 1.5f) continue;
                List<Vector3> path = new List<Vector3>();
                // The site also needs a humanoid path from `at`; if none of the 16 candidates
                // passes, `found` stays false and Record aborts.
                if (!Pathfinding.instance.GetPath(at, candidate, path,
                    Pathfinding.AgentType.Humanoid, true, true, false)) continue;
                home = candidate;
                found = true;
            }
            Record(found, "Household food fixture chooses dry, reachable, reasonably level ground.");
            Vector3 offsetHome = home - at;
            // Falls back to the plain roof piece when the prefab table has no "wood_roof_45".
            string roofName = ZNetScene.instance.GetPrefab("wood_roof_45") ? "wood_roof_45" : "wood_roof";
            // Builds a 3x3 grid of roof pieces at x and z in {-2, 0, 2}, 5 m above the home
            // ground.
            for (int x = -2; x <= 2; x += 2)
                for (int z = -2; z <= 2; z += 2)
                    build(roofName, offsetHome + new Vector3(x, 5, z));
            Bed bed = build("bed", Ground(home + new Vector3(-2, 0, -2)) - at).GetComponent<Bed>();
            Bed partnerBed = build("bed", Ground(home + new Vector3(0, 0, -2)) - at).GetComponent<Bed>();
            Container chest = build("piece_chest_wood", Ground(home + new Vector3(0, 0, 4)) - at)
                .GetComponent<Container>();
            HouseholdSite dwelling = new HouseholdSite { Name = "Food test home",
                X = home.x, Y = home.y, Z = home.z };
            dwelling.Beds.Add(Settlement.Fixture(bed));
            dwelling.Beds.Add(Settlement.Fixture(partnerBed));
            dwelling.Chests.Add(Settlement.Fixture(chest));
            f.Designate(dwelling);
            Record(f.ClaimHome(dwelling, resident, spouse),
                "Food fixture claims a separate native family home.");
            // These Forget calls come after the fixture is built and claimed, and before any
            // report or chore reads household data.
            Settlement.Forget();
            FamilyHome.Forget();
            FamilyWork.Forget();
            // The serialized family state is snapshotted so that, once both reports have been
            // read, an identical string shows that reading them changed nothing.
            string loaded = FamilyJson.Write(f, false);
            string supplyReport = HouseholdReport.Describe(actor);
            // Either shortage phrase is accepted because the new chest may read as an empty pantry
            // or as a reserve below target.
            Record((supplyReport.Contains("We need edible food now") ||
                supplyReport.Contains("We need to restock our food reserve")) &&
                supplyReport.Contains("Priorities: safety") &&
                supplyReport.Contains("Food test home"), "Household conversation explains empty pantry and essential supply priorities.");
            string beds = HouseholdReport.Beds(actor, int.MaxValue);
            Record(beds.Contains("Bed 1:") && beds.Contains(resident.Name) &&
                beds.Contains(spouse.Name), "Household interaction identifies actual residents and their assigned beds.");
            Record(FamilyJson.Write(f, false) == loaded, "Reading household needs does not change possessions or saved state.");

            CompanionConversation chat = plugin.GetComponent<CompanionConversation>();
            Vector3 priorSocialPosition = player.transform.position;
            // The player is moved to 1 m behind the actor before the dialogue opens, and the
            // plugin panel is closed first.
            player.transform.position = actor.transform.position + Vector3.back;
            plugin.Panel = false;
            chat.Open(actor);
            // Yields one frame so the conversation UI exists before its buttons are searched.
            yield return null;
            Button householdReport = ConversationButton("How is your household doing?");
            householdReport.onClick.Invoke();
            yield return null;
            // Single throws unless exactly one text element contains the food line.
            TMP_Text reportText = GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>()
                .Single(t => t.text.Contains("Food I can use:"));
            Record(reportText.text.Contains("Priorities: safety") && !reportText.isTextOverflowing,
                "Native household supply dialogue displays shortages without clipping.");
            ConversationSmoke.Capture(GameObject.Find("DynastiesConversation"),
                "dynasties-household-report.png");
            yield return new WaitForSeconds(0.5f);
            ConversationButton("Who sleeps here?").onClick.Invoke();
            yield return null;
            Record(GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>()
                .Any(t => t.text.Contains("Bed 1:") && t.text.Contains(spouse.Name)),
                "Native conversation opens named bed assignments.");
            chat.Close();
            player.transform.position = priorSocialPosition;

            var homeChests = Settlement.Chests(communal);
            Container communalChest = homeChests.First();
            ItemDrop.ItemData berry = Clone("Raspberry", 12);
            communalChest.GetInventory().AddItem(berry);
            SettlementBoard board = build("Dynasties_NoticeBoard", offsetHome + new Vector3(4, 0, 4))
                .GetComponent<SettlementBoard>();
            // One raspberry is taken out of the communal chest into escrow, so the contract reward
            // is held by the request rather than sitting in storage.
            ItemDrop.ItemData reward = communalChest.GetInventory().GetAllItems()
                .First(item => FamilyGear.PrefabName(item) == "Raspberry");
            ItemDrop.ItemData escrow = reward.Clone();
            escrow.m_stack = 1;
            communalChest.GetInventory().RemoveItem(reward, 1);
            // The contract asks for 20 Stone, pays 1 raspberry and delivers to the household
            // chest; it is accepted by the resident before the worker is released.
            VillageRequest request = new VillageRequest { Board = Settlement.Fixture(board),
                Chest = Settlement.Fixture(chest), Item = "Stone", Quantity = 20,
                Reward = "Raspberry", RewardQuantity = 1 };
            request.Escrow.Add(FamilyGear.SaveCargo(escrow));
            request.Accept(resident.Id, 0);
            request.Validate();
            f.Requests.Add(request);
            Inventory pack = actor.Pack.GetInventory();
            // The baseline counts communal and pack raspberries only, so the conservation check
            // after hauling holds only if the newly built household chest starts with none; the
            // escrowed berry sits outside every count.
            int packetCount = communalChest.GetInventory().CountItems(berry.m_shared.m_name) +
                pack.CountItems(berry.m_shared.m_name);
            // The meal and relief days are set to today so that hunger does not override the haul.
            // The partner's brain is switched off so that only the resident acts.
            resident.Works = true;
            resident.Order = "Home";
            resident.WorkPriority = "Stonecutter";
            resident.LastMealDay = resident.LastReliefDay = plugin.WorldDays;
            partner.Person.Works = false;
            partner.Person.Order = "Home";
            partner.Person.LastMealDay = partner.Person.LastReliefDay = plugin.WorldDays;
            partner.Brain.enabled = false;
            ResetFoodActor(actor);
            Relocate(actor, home + Vector3.back * 4);
            actor.Brain.enabled = true;
            // Polls for at most 100 s in 5 s steps (20 waits) and stops early once the household
            // chest holds at least 4 raspberries.
            for (int elapsed = 0;
                elapsed < 100 && chest.GetInventory().CountItems(berry.m_shared.m_name) < 4;
                elapsed += 5)
            {
                yield return new WaitForSeconds(5);
                File.AppendAllText(report, "FOOD_HAUL t=" + (elapsed + 5) +
                    " role=" + resident.WorkPriority + " chore=" + actor.Chore +
                    " at=" + actor.transform.position + " target=" + actor.ChorePoint +
                    " clear=" + actor.ChorePathClear() +
                    " local=" + chest.GetInventory().CountItems(berry.m_shared.m_name) +
                    " shared=" + communalChest.GetInventory().CountItems(berry.m_shared.m_name) +
                    " status=" + actor.WorkDetails + "\n");
            }
            actor.Brain.enabled = false;
            // Of the 11 raspberries left after escrow, some must remain in communal storage, which
            // shows the haul is a small refill rather than emptying the longhouse.
            Record(chest.GetInventory().CountItems(berry.m_shared.m_name) >= 4 &&
                communalChest.GetInventory().CountItems(berry.m_shared.m_name) > 0 &&
                resident.WorkPriority == "Stonecutter",
                "A stonecutter autonomously hauls a small household refill from longhouse storage while keeping their job.");
            Record(request.State == "Accepted" && request.Delivered == 0 &&
                request.Escrow.Sum(i => i.Stack) == 1,
                "An accepted paid contract stays reserved while the worker supplies household food first.");
            Record(communalChest.GetInventory().CountItems(berry.m_shared.m_name) +
                chest.GetInventory().CountItems(berry.m_shared.m_name) +
                pack.CountItems(berry.m_shared.m_name) == packetCount,
                "Autonomous food hauling neither creates nor loses food.");
            // Cancelling and claiming returns the escrowed raspberry to the communal chest before
            // the request is dropped.
            request.Cancel();
            VillageRequestRuntime.Claim(request, communalChest.GetInventory(), true);
            f.Requests.Remove(request);
            string readyReport = HouseholdReport.Describe(actor);
            Record(!readyReport.Contains("We need edible food now") &&
                readyReport.Contains("ready portions"), "Household report updates after actual native food stocking.");
            actor.CancelFoodTransfer();
            ResetFoodActor(actor);

            // A 10-year-old with the "General" job is added and spawned 6 m ahead of `at`;
            // RefreshActors must run before the actor can be looked up by Id.
            Person berryChild = new Person { Name = "Berry test child", Age = 10, Works = true,
                WorkPriority = "General", Order = "Home", LastMealDay = plugin.WorldDays,
                LastReliefDay = plugin.WorldDays };
            Vector3 childSpawn = Ground(at + Vector3.forward * 6);
            berryChild.X = childSpawn.x; berryChild.Y = childSpawn.y; berryChild.Z = childSpawn.z;
            f.People.Add(berryChild);
            plugin.RefreshActors();
            FamilyActor child = plugin.Actors[berryChild.Id];
            // Picks the first registered prefab whose Pickable yields "Raspberry"; the bush is
            // placed 9 m ahead of `at`, 3 m past the child.
            GameObject bushPrefab = ZNetScene.instance.m_prefabs.First(go => go &&
                go.GetComponent<Pickable>() is Pickable pickable && pickable.m_itemPrefab &&
                pickable.m_itemPrefab.name == "Raspberry");
            Pickable raspberries = build(bushPrefab.name, Ground(at + Vector3.forward * 9) - at)
                .GetComponent<Pickable>();
            // The Pickable scene index is reset after the bush is built.
            SceneIndex.Forget<Pickable>();
            FamilyWork.Forget();
            ResetFoodActor(child);
            int sharedFoodBeforeForage = communalChest.GetInventory().CountItems(berry.m_shared.m_name);
            child.Brain.enabled = true;
            // Polls for at most 80 s and stops as soon as the communal raspberry count rises above
            // its pre-forage value.
            for (int elapsed = 0;
                elapsed < 80 && communalChest.GetInventory().CountItems(berry.m_shared.m_name) <= sharedFoodBeforeForage;
                elapsed += 5)
            {
                yield return new WaitForSeconds(5);
                File.AppendAllText(report, "CHILD_FORAGE t=" + (elapsed + 5) +
                    " chore=" + child.Chore + " pack=" + child.Pack.GetInventory().NrOfItems() +
                    " activity=" + child.WorkDetails + "\n");
            }
            child.Brain.enabled = false;
            Record(raspberries.GetPicked() &&
                communalChest.GetInventory().CountItems(berry.m_shared.m_name) > sharedFoodBeforeForage &&
                berryChild.WorkPriority == "General",
                "A ten-year-old with the default job picks native berries and delivers them into longhouse storage.");

            // The child's actor, person record and any bonds are removed so the test child does
            // not remain in the family.
            child.Despawn();
            plugin.Actors.Remove(berryChild.Id);
            f.People.Remove(berryChild);
            f.Bonds.RemoveAll(b => b.A == berryChild.Id || b.B == berryChild.Id);
            // The resident's pack is emptied and 4 raw meat go into communal storage; SavePack is
            // called after the pack changes.
            pack.RemoveAll();
            communalChest.GetInventory().AddItem(Clone("RawMeat", 4));
            actor.SavePack();

            Vector3 cookPoint = Ground(home + Vector3.forward * 6);
            Fireplace firepit = build("fire_pit", cookPoint - at).GetComponent<Fireplace>();
            ZDO cookFuel = firepit.GetComponent<ZNetView>().GetZDO();
            // The fire is filled to its maximum fuel in its ZDO, and UpdateFireplace is invoked
            // through reflection right after that.
            cookFuel.Set(ZDOVars.s_fuel, firepit.m_maxFuel);
            AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(firepit, null);
            // Chooses a buildable cooking station that turns RawMeat into CookedMeat; the OrderBy
            // sorts names containing "iron" last, so a non-iron station is used when one exists.
            GameObject cookerPrefab = ZNetScene.instance.m_prefabs.Where(go => go &&
                    go.GetComponent<Piece>() && go.GetComponent<CookingStation>() is CookingStation c &&
                    c.m_conversion.Any(conversion => conversion.m_from && conversion.m_from.name == "RawMeat" &&
                        conversion.m_to && conversion.m_to.name == "CookedMeat"))
                .OrderBy(go => go.name.Contains("iron") ? 1 : 0).First();
            CookingStation cooker = build(cookerPrefab.name, cookPoint - at)
                .GetComponent<CookingStation>();
            // Cook time for every conversion on this station is set to 20 s so cooking can finish
            // inside the 90 s poll.
            foreach (CookingStation.ItemConversion rule in cooker.m_conversion) rule.m_cookTime = 20;
            FamilyHome.Forget();
            FamilyWork.Forget();
            resident.LastMealDay = resident.LastReliefDay = plugin.WorldDays;
            ResetFoodActor(actor);
            Relocate(actor, home + Vector3.forward * 3);
            actor.Brain.enabled = true;
            ItemDrop.ItemData cooked = Clone("CookedMeat", 1);
            // Stops once any cooked meat appears in the household chest or the pack, or after 90
            // s.
            for (int elapsed = 0;
                elapsed < 90 && chest.GetInventory().CountItems(cooked.m_shared.m_name) +
                    pack.CountItems(cooked.m_shared.m_name) == 0;
                elapsed += 5)
            {
                yield return new WaitForSeconds(5);
                // Each cooking slot's contents are read from the ZDO keys "slot0", "slot1" and so
                // on, and joined into the log line.
                File.AppendAllText(report, "SPECIALIST_COOK t=" + (elapsed + 5) +
                    " chore=" + actor.Chore + " slots=" + string.Join(",",
                        Enumerable.Range(0, cooker.m_slots.Length).Select(i =>
                            cooker.GetComponent<ZNetView>().GetZDO().GetString("slot" + i, ""))) +
                    " status=" + actor.WorkDetails + "\n");
            }
            actor.Brain.enabled = false;
            Record(chest.GetInventory().CountItems(cooked.m_shared.m_name) +
                pack.CountItems(cooked.m_shared.m_name) > 0 && resident.WorkPriority == "Stonecutter",
                "A fed specialist fetches raw meat from shared storage, cooks it over a lit fire despite stocked berries, and recovers basic cooked food.");

            actor.CancelSupply();
            ResetFoodActor(actor);
            // As a Farmer holding cooked food, a single ChooseChore must pick "Store".
            resident.WorkPriority = "Farmer";
            actor.ChooseChore();
            Record(actor.Chore == "Store", "A farmer delivers cooked meals before returning to farm tasks.");
            resident.WorkPriority = "Stonecutter";
            resident.LastReliefDay = plugin.WorldDays;
            // A LastMealDay of -1 makes the resident hungry. The check passes if the chosen chore
            // is "Meal", if the actor is gathering, or if a meal was already taken (LastMealDay no
            // longer negative).
            resident.LastMealDay = -1;
            ResetFoodActor(actor);
            actor.ChooseChore();
            Record(actor.Chore == "Meal" || actor.IsGathering || resident.LastMealDay >= 0,
                "Hunger preempts the specialist job using household or longhouse food.");

            actor.EndGathering();
            actor.CancelSupply();
            actor.CancelFoodTransfer();
            ResetFoodActor(actor);
            // Cleanup clears both household ids, removes the home record, and restores the values
            // saved at the start.
            resident.HouseholdId = spouse.HouseholdId = "";
            f.Homes.Remove(dwelling);
            resident.WorkPriority = priorWork;
            resident.Works = priorWorks;
            resident.LastMealDay = resident.LastReliefDay = plugin.WorldDays;
            player.transform.position = priorPosition;
            Settlement.Forget(); FamilyHome.Forget(); FamilyWork.Forget();
            File.AppendAllText(report, "HOUSEHOLD_FOOD_NATIVE_PASSED\n");
        }

        internal static Vector3 Ground(Vector3 point)
        {
            // Casts from 80 m above down to 80 m below the point against the terrain layer only,
            // and throws if there is no ground there.
            if (!Physics.Raycast(point + Vector3.up * 80, Vector3.down, out RaycastHit hit, 160,
                LayerMask.GetMask("terrain")))
                throw new Exception("Food fixture terrain missing");
            // The result is lifted 5 cm so that pieces and actors start just above the surface.
            return hit.point + Vector3.up * 0.05f;
        }

        internal static void Relocate(FamilyActor actor, Vector3 point)
        {
            // Both the transform and the rigidbody are moved and velocity is zeroed, so physics
            // neither pulls the actor back nor carries old momentum.
            actor.transform.position = point;
            Rigidbody body = actor.GetComponent<Rigidbody>();
            body.position = point;
            body.linearVelocity = Vector3.zero;
        }

        internal static ItemDrop.ItemData Clone(string name, int count)
        {
            // Copies the prefab's item data, then sets the drop prefab and stack size on the copy.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = count;
            return item;
        }

        internal static void ResetFoodActor(FamilyActor actor)
        {
            // Clears chore, social and brain targets, and zeroes the _nextChore and _actionUntil
            // fields through reflection, so the next chore choice starts from a blank state.
            actor.Chore = "";
            actor.ChorePoint = null;
            actor.SocialUntil = 0;
            actor.SocialPartner = null;
            actor.Brain.ClearTarget();
            actor.Brain.Prey = null;
            AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actor, 0f);
            AccessTools.Field(typeof(FamilyActor), "_actionUntil").SetValue(actor, 0f);
        }

        internal static Button ConversationButton(string caption)
        {
            // Single throws if no button, or more than one, carries exactly this caption.
            return GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>()
                .Single(b => b.GetComponentInChildren<TMP_Text>().text == caption);
        }
    }
}

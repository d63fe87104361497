using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace ZalvaTor
{
    /// <summary>
    /// Finite urgent-food behaviour for ordinary Dynasties workers.
    /// </summary>
    internal static class UrgentMealSmoke
    {
        internal static IEnumerator Run()
        {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-urgent-meal-test.txt");
            // Appends one PASS or FAIL line per check and throws on failure. The throw ends the
            // routine, so the finally block restores state, but the final marker and
            // Application.Quit are only reached when every check passes.
            void Check(bool ok, string why) { File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n"); if (!ok) throw new Exception(why); }
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState family = plugin.Family;
            Player player = Player.m_localPlayer;
            File.WriteAllText(report, "Finite urgent meal before assigned ordinary work.\n");
            // The family dispatcher and actor brain are suspended for snapshot
            // and pose isolation. Both must remain suspended until this routine
            // owns terrain, bodies and hands.
            foreach (FamilyActor idle in plugin.Actors.Values)
            {
                idle.enabled = false;
                idle.Brain.enabled = false;
                idle.Brain.ClearTarget();
                idle.GetComponent<Rigidbody>().isKinematic = true;
            }
            // Single throws unless exactly one actor has this name.
            FamilyActor worker = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
            Person person = worker.Person;
            bool Edible(Pickable plant)
            {
                // The prefab data is cloned so that setting m_dropPrefab does not write into the
                // prefab's own item data.
                ItemDrop.ItemData data = plant && plant.m_itemPrefab ? plant.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
                if (data == null) return false;
                data.m_dropPrefab = plant.m_itemPrefab;
                return FamilyMeals.Allowed(person, data);
            }
            // Clones are taken so later removals and additions do not alter the snapshot that the
            // finally block restores.
            var items = worker.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
            var cargo = worker.Pack.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
            // Gear is stored as JSON and deserialized on restore, which gives an independent copy
            // rather than a reference to the list being changed.
            string original = JsonConvert.SerializeObject(person.Gear);
            string issue = person.WorkPriority; string originalHome = person.HouseholdId; bool originalWorks = person.Works;
            string originalOrder = person.Order; double originalMeal = person.LastMealDay; double originalRelief = person.LastReliefDay;
            double originalPurchase = person.NextFoodPurchase; string originalIntention = person.Intention;
            Vector3 workerStart = worker.transform.position;
            var pausedItems = new List<GameObject>(); var containers = new List<(Inventory inventory, ItemDrop.ItemData[] items)>();
            GameObject fixture = null; GameObject bush = null; GameObject station = null;
            Fireplace fire = null; float originalPower = 0f;
            // A pickup range of 0 stops the nearby player from collecting the fixture food meant
            // for the worker.
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
            // Night is a static field, so it is set through reflection with a null instance.
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            try
            {
                person.WorkPriority = "Woodcutter"; person.Works = true; person.Order = "Home";
                // Ordinary eating never makes targeted relief optional. Give
                // this assigned worker the exact production state that denied
                // service in the owner's logs: hungry, unfed and outside a
                // cooldown. They then have a legitimate active emergency.
                person.LastMealDay = -100; person.LastReliefDay = plugin.WorldDays; person.NextFoodPurchase = 0;
                foreach (var i in worker.PersonalInventory.GetAllItems().Where(i => FamilyMeals.Supply(person, i)).ToArray()) worker.PersonalInventory.RemoveItem(i);
                // A care-packed cottage buys and stores ordinary food for
                // both members. Leaving that pack-side fixture beside the
                // hungry personal one would prove the fixture rather than
                // Dynasties' eat-one priority.
                foreach (var i in worker.Pack.GetInventory().GetAllItems().Where(i => FamilyMeals.Supply(person, i)).ToArray()) worker.Pack.GetInventory().RemoveItem(i);
                // Adds 7 wood only when the pack holds none, so there is always prior-work cargo
                // to compare later.
                if (VillageRequestRuntime.Count(worker.Pack.GetInventory(), "Wood") == 0) Check(worker.Pack.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 7 })), "Manufactured prior-work fixture cargo enters the native pack.");
                person.Wear("Weapon", "AxeStone", 1, ""); worker.ApplyGear();

                // Ordinary seeking needs space to spread settlers. The two
                // manufactured pieces are for the later branch and must not
                // occupy this first observation.
                Vector3 start = Vector3.zero; bool found = false;
                // Rings around home from 12 to 36 in steps of 4, with 12 bearings each 30 degrees
                // apart. That gives at most 7 × 12 = 84 candidates, and the first one passing
                // every test wins.
                for (int r = 12; r <= 36 && !found; r += 4) for (int a = 0; a < 360 && !found; a += 30)
                {
                    Vector3 candidate = plugin.Home + Quaternion.Euler(0, a, 0) * Vector3.forward * r;
                    if (!CottagePlot.Ground(candidate, out float g)) continue;
                    candidate.y = g + 0.1f;
                    // Skips candidates within 8 units of any other actor so other settlers do not
                    // crowd the observation.
                    if (plugin.Actors.Values.Any(m => m && m != worker && Vector3.Distance(m.transform.position, candidate) < 8f)) continue;
                    // Food-seeking permits distant idle work. It does not ask
                    // Dynasties to carry a settler across a world/building gap.
                    // A real clear direct route away from ordinary settlers and
                    // creatures is required; Dynasties' generated cottages are
                    // complete native buildings and must not be pushed aside
                    // because the pure path query is world-space rather than
                    // NavMesh-offset terrain.
                    if (Physics.OverlapSphere(candidate, 3.0f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore).Any(c => c.GetComponentInParent<Piece>())) continue;
                    if (!Cottage.WalkRoute(plugin.Home, candidate)) continue;
                    start = candidate; found = true;
                }
                Check(found, "Find a real clear reachable food-seeking point away from merchants.");
                worker.transform.position = start; worker.GetComponent<Rigidbody>().position = start;
                player.transform.position = start + Vector3.right * 5f;

                // Also remove containers or ground food around the allocated
                // cottage, and neutralise ordinary resource discovery for this
                // isolated proof. The later branches deliberately create their
                // own isolated mature bush and selected hearth.
                foreach (Container c in SceneIndex.Get<Container>().Where(c => c && FamilyHome.IsHouseholdChest(c, false)))
                {
                    Inventory inv = c.GetInventory();
                    containers.Add((inv, inv.GetAllItems().Select(i => i.Clone()).ToArray()));
                    foreach (var i in inv.GetAllItems().Where(i => FamilyMeals.Supply(person, i)).ToArray()) inv.RemoveItem(i);
                }
                // Hides loose food within the work radius of home so the only reachable food is
                // the fixture created below. Each hidden object is recorded for reactivation.
                foreach (ItemDrop d in SceneIndex.Get<ItemDrop>().Where(d => d && FamilyMeals.Supply(person, d.m_itemData) && Vector3.Distance(d.transform.position, Settlement.HomeFor(person)) <= plugin.WorkRadius.Value)) { pausedItems.Add(d.gameObject); d.gameObject.SetActive(false); }
                // Active depleted nodes are reserved by real DynamicObjects for
                // several minutes after another proof. They cannot become wild
                // again within this bounded observation, yet they must not
                // preclude selecting the single isolated mature fallback bush.
                foreach (Pickable c in SceneIndex.Get<Pickable>().Where(c => Edible(c) && Vector3.Distance(c.transform.position, Settlement.HomeFor(person)) <= plugin.WorkRadius.Value)) { pausedItems.Add(c.gameObject); c.gameObject.SetActive(false); }
                // Drops cached lookups so planners rebuild from the scene with the hidden objects
                // gone.
                FamilyHome.Forget(); FamilyWork.Forget(); SceneIndex.Forget<Pickable>(); SceneIndex.Forget<ItemDrop>();

                // This single roadside fixture is isolated from shared manufactured
                // scenes and proves only the actual food-seeking decision.
                Vector3 roadside = start + Vector3.forward * 4f;
                if (CottagePlot.Ground(roadside, out float roadG)) roadside.y = roadG + 0.15f;
                fixture = Object.Instantiate(ZNetScene.instance.GetPrefab("Raspberry"), roadside, Quaternion.identity);
                ItemDrop item = fixture.GetComponent<ItemDrop>(); item.m_itemData.m_stack = 2;
                item.m_itemData.m_customData["dynasties.urgent.meal.fixture"] = "finite";
                // Marks the drop as already auto-stacked so it is not merged with nearby drops.
                // That keeps the stack at exactly 2, which the later check expects to fall to 1
                // after one portion is eaten.
                AccessTools.Field(typeof(ItemDrop), "m_haveAutoStacked").SetValue(item, true);
                // Writes the stack size and custom data into the network object so the state the
                // worker reads matches the values set here.
                ItemDrop.SaveToZDO(item.m_itemData, fixture.GetComponent<ZNetView>().GetZDO());
                // Pushes the moved transforms into physics so the following queries see the
                // worker, player and fixture at their new places.
                Physics.SyncTransforms();
                yield return new WaitForSeconds(3f);
                // Clears the drop cache so the new fixture is indexed.
                SceneIndex.Forget<ItemDrop>();

                Check(UrgentMeal.Allowed(worker, item), "Hungry assigned woodcutter may seek a real ready meal without changing occupation.");
                person.LastMealDay = plugin.WorldDays;
                Check(!UrgentMeal.Allowed(worker, item), "Fed workers cannot repeatedly take private meal portions.");
                person.LastMealDay = -100;
                // Temporarily swaps in raw meat data on the same drop, so only the item kind
                // differs from the allowed case. The raspberry data is put back right after the
                // check.
                ItemDrop.ItemData raw = item.m_itemData; item.m_itemData = FamilyGear.Build(new PackItem { Prefab = "RawMeat", Stack = 2 });
                Check(!UrgentMeal.Allowed(worker, item), "Uncooked meat cannot substitute for an edible meal.");
                item.m_itemData = raw;
                // Moves the fixture 20 units past the work radius from home to test the range
                // rule. It is returned to its place before walking starts.
                Vector3 away = fixture.transform.position; fixture.transform.position = Settlement.HomeFor(person) + Vector3.right * (plugin.WorkRadius.Value + 20f);
                Check(!UrgentMeal.Allowed(worker, item), "Food outside home work range is refused.");
                fixture.transform.position = away;
                int woodBefore = VillageRequestRuntime.Count(worker.Pack.GetInventory(), "Wood"); int coinsBefore = worker.PersonalCoins;
                // Clears the private chore cooldown so ChooseChore decides now instead of waiting
                // out a leftover delay.
                AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(worker, 0f);
                worker.ChooseChore();
                Check(worker.Chore == "SeekMeal", "Actual needs planner seeks finite food before assigned ordinary work. chore=" + worker.Chore + " status=" + worker.WorkStatus);
                // From here the worker acts on its own under native locomotion. Its brain,
                // movement and physics are suspended again once the loop ends.
                worker.enabled = true; worker.Brain.enabled = true; worker.GetComponent<Rigidbody>().isKinematic = false;
                // The loose fixture is beyond arrival range, so this smoke
                // exercises the actual walking, timed collection and private
                // eating path rather than a direct single-frame teleport.
                float timeout = Time.time + 90f;
                // The proof harness is also a testimonial witness: while the
                // real requirement remains, allow time for walking around
                // solid buildings and terrain instead of failing after only a
                // few seconds of native locomotion. The bounded timeout above
                // still catches a genuinely undispatched requirement.
                while (FamilyState.WantsAMeal(person, plugin.WorldDays, plugin.DaysBetweenMeals.Value) && Time.time < timeout) { person.LastReliefDay = plugin.WorldDays; yield return new WaitForSeconds(1); }
                worker.enabled = false; worker.Brain.enabled = false; worker.GetComponent<Rigidbody>().isKinematic = true;
                // The fixture must drop from 2 to 1 and no raspberry may stay in the personal
                // inventory, meaning one portion was eaten rather than stored.
                Check(!FamilyState.WantsAMeal(person, plugin.WorldDays, plugin.DaysBetweenMeals.Value) && item.m_itemData.m_stack == 1 && VillageRequestRuntime.Count(worker.PersonalInventory, "Raspberry") == 0, "Native movement gathers and eats exactly one real portion, leaving the other world portion untouched.");
                // Coins, wood cargo and occupation are compared with the values taken before
                // walking, so eating must not spend, drop or reassign anything.
                Check(person.WorkPriority == "Woodcutter" && worker.PersonalCoins == coinsBefore && VillageRequestRuntime.Count(worker.Pack.GetInventory(), "Wood") == woodBefore, "Urgent nutrition preserves occupation, private coins and prior work cargo.");
                // Hides the used fixture and makes the worker hungry again so the next branch
                // starts with no reachable food.
                fixture.SetActive(false); person.LastMealDay = -100;
                FamilyWork.Forget(); SceneIndex.Forget<ItemDrop>();
                // A longer water/building detour can leave the ordinary
                // assigned worker without next-chore cooldowns. Age the actual
                // planner before judging the no-available-food branch, exactly
                // as production reevaluates after its eating cooldown.
                AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(worker, 0f);
                worker.ChooseChore();
                // An empty chore with a status mentioning hunger is the expected result. The extra
                // fields are written only to explain a failure.
                Check(worker.Chore == "" && worker.WorkStatus.Contains("Hungry"), "With no accessible food, worker explains the need and does not resume ordinary work. chore=" + worker.Chore + " status=" + worker.WorkStatus + " target=" + UrgentMeal.Target(worker)?.name + " hungry=" + FamilyState.WantsAMeal(person, plugin.WorldDays, plugin.DaysBetweenMeals.Value) + " personal=" + string.Join(",", worker.PersonalInventory.GetAllItems().Select(i => FamilyGear.PrefabName(i))));

                bush = Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), roadside, Quaternion.identity);
                yield return new WaitForSeconds(2f);
                SceneIndex.Forget<Pickable>(); Pickable crop = bush.GetComponent<Pickable>();
                Check(UrgentMeal.Allowed(worker, crop) && (Object)UrgentMeal.Target(worker) == crop, "A native ripe wild bush offers the next finite meal source.");
                // Points the bush at carrots to test the produce permission rule. The original
                // prefab is restored before harvesting.
                GameObject producePrefab = crop.m_itemPrefab; crop.m_itemPrefab = ZNetScene.instance.GetPrefab("Carrot");
                Check(!UrgentMeal.Allowed(worker, crop), "Emergency seeking cannot bypass farm-produce permissions.");
                crop.m_itemPrefab = producePrefab;
                // Put the settler at native interaction range; the proof is
                // of the actual gather/consume state machine, not of walking.
                worker.transform.position = roadside + Vector3.back; worker.GetComponent<Rigidbody>().position = worker.transform.position;
                Check(UrgentMeal.Harvest(worker, crop), "Hungry worker uses native bush interaction without changing its job or manufacturing food.");
                yield return new WaitForSeconds(2f);
                Check(crop.GetPicked(), "Native wild-bush state records the actual harvest.");
                bush.SetActive(false); SceneIndex.Forget<ItemDrop>(); SceneIndex.Forget<Pickable>();
                foreach (ItemDrop d in SceneIndex.Get<ItemDrop>().Where(d => d && FamilyMeals.Allowed(person, d.m_itemData) && Vector3.Distance(d.transform.position, Settlement.HomeFor(person)) <= plugin.WorkRadius.Value)) { pausedItems.Add(d.gameObject); d.gameObject.SetActive(false); }
                // First throws unless some home has at least 4 beds, a free bed and a hearth
                // tagged with its id. The worker is moved into that household for the cooking
                // branch.
                HouseholdSite cookingHome = family.Homes.First(h => h.Beds.Count >= 4 && family.Occupants(h).Count() < h.Beds.Count && SceneIndex.Get<Fireplace>().Any(f => f && f.GetComponent<ZNetView>().IsValid() && f.GetComponent<ZNetView>().GetZDO().GetString("dynasties.cottage.plot", "") == h.Id));
                person.HouseholdId = cookingHome.Id;
                // Unlike the earlier pauses these have no range limit, because the household and
                // therefore the home position have just changed.
                foreach (Pickable c in SceneIndex.Get<Pickable>().Where(c => Edible(c))) { pausedItems.Add(c.gameObject); c.gameObject.SetActive(false); }
                foreach (ItemDrop d in SceneIndex.Get<ItemDrop>().Where(d => d && FamilyMeals.Allowed(person, d.m_itemData))) { pausedItems.Add(d.gameObject); d.gameObject.SetActive(false); }
                fire = SceneIndex.Get<Fireplace>().First(f => f && f.GetComponent<ZNetView>().IsValid() && f.GetComponent<ZNetView>().GetZDO().GetString("dynasties.cottage.plot", "") == cookingHome.Id);
                Check(fire, "The controlled raw-food fallback uses an existing native household hearth.");
                ZDO fireZdo = fire.GetComponent<ZNetView>().GetZDO(); originalPower = fireZdo.GetFloat(ZDOVars.s_fuel);
                // Fills the hearth with fuel and runs its update at once so its burning state
                // reflects the new fuel before planning.
                fireZdo.Set(ZDOVars.s_fuel, fire.m_maxFuel); AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
                GameObject stationPrefab = ZNetScene.instance.GetPrefab("piece_cookingstation");
                station = Object.Instantiate(stationPrefab, fire.transform.position, Quaternion.identity);
                // Records the player as the station's creator.
                station.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                Check(worker.Pack.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "RawMeat", Stack = 1 })), "Manufactured finite raw-meat fixture enters the actual work pack.");
                FamilyWork.Forget(); SceneIndex.Forget<CookingStation>(); SceneIndex.Forget<Pickable>();
                yield return new WaitForSeconds(3f);
                // Hunger and the chore cooldown are reset again so the planner judges this branch
                // from the same starting point as the first.
                person.LastMealDay = -100; AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(worker, 0f);
                worker.ChooseChore();
                // The raw meat count must still be 1, meaning cooking was only planned and
                // reserved, not yet carried out.
                Check(worker.Chore == "Cook" && worker.CookingReserved && VillageRequestRuntime.Count(worker.Pack.GetInventory(), "RawMeat") == 1, "A hungry worker still plans actual native cooking when only raw meat and a usable heated station are available. chore=" + worker.Chore + " status=" + worker.WorkStatus + " fire=" + fire.IsBurning() + " kitchen=" + FamilyMeals.KitchenAt(station.GetComponent<CookingStation>(), Settlement.HomeFor(person)) + " usable=" + FamilyWork.CanCook(station.GetComponent<CookingStation>()) + " raw=" + (FamilyWork.RawInPack(worker, station.GetComponent<CookingStation>()) != null) + " demand=" + FamilyMeals.NeedsCooking(worker));
                worker.CancelSupply();
            }
            finally
            {
                // Keep the proof worker suspended and release any supply it
                // still holds before its original state is restored.
                worker.enabled = false; worker.Brain.enabled = false; worker.GetComponent<Rigidbody>().isKinematic = true;
                // Releases any held supply before the inventories are replaced.
                worker.CancelSupply();
                // A stopped coroutine may otherwise leave the selected native
                // hearth with synthetic nonzero fuel. Test cleanup returns the
                // isolated fixture to non-heating readiness; ordinary cooking
                // still requires actual native burn, not proof-owned priming.
                if (fire && fire.GetComponent<ZNetView>().IsValid()) { fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, originalPower); AccessTools.Method(typeof(Fireplace),"UpdateFireplace").Invoke(fire,null); }
                if (station) ZNetScene.instance.Destroy(station);
                person.Gear = JsonConvert.DeserializeObject<List<GearSlot>>(original); worker.ApplyGear();
                // Inventories are restored from the clones taken before any change, not from their
                // current contents.
                Replace(worker.PersonalInventory, items);
                Replace(worker.Pack.GetInventory(), cargo);
                foreach (var group in containers) Replace(group.inventory, group.items);
                // Only objects that still exist are reactivated.
                foreach (var g in pausedItems) if (g) g.SetActive(true);
                person.WorkPriority = issue; person.HouseholdId = originalHome; person.Works = originalWorks;
                person.Order = originalOrder; person.LastMealDay = originalMeal; person.LastReliefDay = originalRelief; person.NextFoodPurchase = originalPurchase; person.Intention = originalIntention;
                // Moves the worker back to its start and saves the restored inventories.
                worker.transform.position = workerStart; worker.SavePersonal(); worker.SavePack();
                FamilyHome.Forget(); FamilyWork.Forget(); SceneIndex.Forget<Pickable>();
                if (fixture) ZNetScene.instance.Destroy(fixture); if (bush) ZNetScene.instance.Destroy(bush);
                plugin.Persist();
            }
            // Reached only when no Check threw, so the presence of this marker in the report is
            // what separates a full pass from a run that stopped early.
            File.AppendAllText(report, "URGENT_MEAL_PRIORITY_PASSED\n");
            Application.Quit();
        }

        /// <summary>
        /// Empties the inventory, then adds each snapshot item. Nothing currently in the inventory
        /// survives the call.
        /// </summary>
        internal static void Replace(Inventory inventory, ItemDrop.ItemData[] items)
        {
            inventory.RemoveAll();
            foreach (var i in items) inventory.AddItem(i);
        }
    }
}

/*
 * Runs a two-phase in-game integration check of companion care. Each passed Check writes a PASS
 * line to a report file beside the executable, and the first failure throws. With reload false, it
 * places an adult at home and exercises appearance, meals, cooking, hives and flint priority. It
 * then sets the values the second phase expects, saves the profile and world, and quits. With
 * reload true, run after loading that save, it confirms those values survived and checks how mixed
 * food permissions decide whether cooking is needed, then quits. Both phases disable actors and
 * their brains so autonomous behaviour does not alter the state being checked.
 */
using System.Collections;
using System.Linq;
using System.IO;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.Object;

namespace ZalvaTor;

internal static class CompanionCareSmoke
{
    private static string Report => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dynasties-care-test.txt");
    /// <summary>
    /// Throwing ends the coroutine at the first failed condition, so the report lists only the
    /// passes before it.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok) throw new System.Exception("Care: " + message);
        File.AppendAllText(Report, "PASS " + message + "\n");
    }

    internal static IEnumerator Run(bool reload)
    {
        var home = Vector3.zero;
        var recipe = default(CookingStation.ItemConversion);
        var person = default(Person);
        // Spawn captures home as a variable, so it uses the value assigned later from
        // Settlement.HomeFor. Pieces are credited to the local player as creator.
        GameObject Spawn(string prefab, Vector3 offset)
        {
            var obj = Instantiate(ZNetScene.instance.GetPrefab(prefab), home + offset, Quaternion.identity);
            var piece = obj.GetComponent<Piece>();
            piece?.SetCreator(Player.m_localPlayer.GetPlayerID(), default);
            return obj;
        }
        var plugin = DynastyPlugin.Instance;
        var state = plugin.Family;
        // First throws if no actor is at least 18.
        var worker = plugin.Actors.Values.First(a => a.Person.Age >= 18);
        person = worker.Person;
        if (reload)
        {
            // These are the values the first phase set before saving: hair Hair2, skin tone 5,
            // flint priority, and rich meals allowed just before persisting.
            Check(person.WorkPriority == "Flint" && person.AllowRichMeals &&
                  person.Appearance?.SkinTone == 5 && person.Appearance.Hair == "Hair2",
                "Appearance, priority and food permission persisted.");
            // Waiting a second lets the reloaded appearance apply before the rendered material and
            // hair object are read.
            yield return new WaitForSeconds(1f);
            Check(worker.Body.GetVisEquipment().m_bodyModel.materials[0].GetColor("_SkinColor").r < .4f,
                "Saved skin color renders after reload.");
            var reloadedHair = AccessTools.Field(typeof(VisEquipment), "m_hairItemInstance")
                .GetValue(worker.Body.GetVisEquipment()) as GameObject;
            Check(reloadedHair != null && reloadedHair, "Saved hair renders after reload.");
            // The first accessible chest is kept for the meal checks. All chests and packs are
            // then emptied and actors disabled, so only the food added here counts.
            var reloadedStorage = FamilyHome.AccessibleChests(Settlement.HomeFor(person)).First().GetInventory();
            foreach (var homeChest in FamilyHome.AccessibleChests(Settlement.HomeFor(person))) homeChest.GetInventory().RemoveAll();
            foreach (var actor in plugin.Actors.Values) { actor.enabled = false; actor.Brain.enabled = false; actor.Pack.GetInventory().RemoveAll(); }
            // A second resident who may eat rich food makes the household's permissions mixed,
            // while the worker is limited to basic food. Both are marked hungry.
            var alternate = new Person { Name = "Diet test", Age = 25, AllowRichMeals = true, LastMealDay = -1 };
            state.People.Add(alternate);
            person.AllowRichMeals = false; person.LastMealDay = -1;
            var loxPulp = FamilyGear.Build(new GearSlot { Prefab = "LoxPie" }); loxPulp.m_stack = 10;
            reloadedStorage.AddItem(loxPulp);
            // Ten lox pies only feed the alternate, so the basic-only worker still needs cooking.
            // One raspberry then gives each hungry resident a permitted portion.
            Check(FamilyMeals.NeedsCooking(worker), "Rich meals do not hide a basic-only resident's hunger.");
            reloadedStorage.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Raspberry" }));
            Check(!FamilyMeals.NeedsCooking(worker), "One permitted portion per hungry resident stops cooking with mixed food permissions.");
            state.People.Remove(alternate);
            Application.Quit();
            yield break;
        }
        // WriteAllText starts a fresh report in the first phase, and the reload phase appends to
        // it.
        File.WriteAllText(Report, "Companion care integration.\n");
        plugin.Panel = false;
        Player.m_localPlayer.SetGodMode(true);
        // Every actor is stopped and marked fed and relieved today, so only the worker's state,
        // reset below, drives the checks.
        foreach (var actor in plugin.Actors.Values)
        {
            actor.enabled = false; actor.Brain.enabled = false;
            actor.Person.LastMealDay = plugin.WorldDays;
            actor.Person.LastReliefDay = plugin.WorldDays;
        }
        home = Settlement.HomeFor(person);
        worker.transform.position = home;
        Player.m_localPlayer.transform.position = home;
        person.Order = "Home"; person.Works = true;
        var pack = worker.Pack.GetInventory(); pack.RemoveAll();
        FamilyAppearance.Change(person, a => { a.Hair = "Hair2"; a.SkinTone = 5; a.HairColor = 4; });
        yield return new WaitForSeconds(1f);
        var visuals = worker.Body.GetVisEquipment();
        var hair = AccessTools.Field(typeof(VisEquipment), "m_hairItemInstance").GetValue(visuals) as GameObject;
        Check(hair != null && hair, "Changed hairstyle produces an actual rendered hair object.");
        // Skin tone 5 is expected to render with red within 0.01 of 0.30 and green within 0.01 of
        // 0.19.
        var skin = visuals.m_bodyModel.materials[0].GetColor("_SkinColor");
        Check(Mathf.Abs(skin.r - .30f) < .01f && Mathf.Abs(skin.g - .19f) < .01f,
            "Changed skin tone reaches the rendered body material.");
        var chest = Spawn("piece_chest_wood", Vector3.right).GetComponent<Container>();
        yield return new WaitForSeconds(.5f);
        // Cached lookups are dropped so that the chest spawned half a second earlier is found.
        SceneIndex.Forget<Container>(); PlayerHomeStorage.Invalidate();
        var storage = chest.GetInventory(); storage.RemoveAll();
        // With one lox pie and one raspberry stored, the first meal takes the raspberry. The
        // second is refused for the basic-only worker, and allowing rich meals then lets the pie
        // be eaten.
        ItemDrop.ItemData pulp = Test("LoxPie", 1), berries = Test("Raspberry", 1);
        storage.AddItem(pulp); storage.AddItem(berries);
        person.AllowRichMeals = false; person.LastMealDay = -1;
        Check(FamilyHome.Eat(worker, chest) && storage.CountItems(pulp.m_shared.m_name) == 1 && storage.CountItems(berries.m_shared.m_name) == 0, "Meals prefer basic food and preserve an advanced meal.");
        Check(!FamilyHome.Eat(worker, chest), "Basic-only permission refuses advanced food even when nothing else is available.");
        person.AllowRichMeals = true;
        Check(FamilyHome.Eat(worker, chest), "Explicit all-food permission allows an advanced meal.");
        person.AllowRichMeals = false;
        Check(!FamilyMeals.NeedsCooking(worker), "Fed household does not request cooking.");
        var station = Spawn("piece_cookingstation", Vector3.forward).GetComponent<CookingStation>();
        // Turning off the fire requirement lets the station cook without any fuel setup.
        station.m_requireFire = false;
        recipe = station.m_conversion.First(c => c.m_to.name == "CookedDeerMeat");
        // Two raw pieces for the deer-meat conversion go in the pack. Starting a batch must use
        // one, and the running batch must block a second.
        pack.AddItem(Test(recipe.m_from.name, 2));
        person.LastMealDay = -1; FamilyWork.Forget();
        worker.transform.position = station.transform.position;
        Check(FamilyMeals.NeedsCooking(worker), "Hungry resident with no meal requests cooking. Pack=" + string.Join(",", pack.GetAllItems().Select(i => i.m_dropPrefab.name + ":" + i.m_shared.m_food)));
        Check(FamilyWork.StartCooking(worker, station), "Hungry resident starts one carried ingredient cooking. CanCook=" + FamilyWork.CanCook(station) + " raw=" + (FamilyWork.RawInPack(worker, station) != null));
        Check(!FamilyMeals.NeedsCooking(worker) && !FamilyWork.StartCooking(worker, station), "In-progress meal prevents a second unnecessary batch.");
        var stationZdo = station.GetComponent<ZNetView>().GetZDO();
        // The slot is set to the cooked item with status 1, which is the state TakeCooked is then
        // expected to collect from.
        stationZdo.Set("slot0", recipe.m_to.name); stationZdo.Set("slotstatus0", 1);
        // Ground drops of the cooked item are counted beforehand, so the later check can show that
        // collection added none.
        var groundDrops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith(recipe.m_to.name));
        Check(FamilyWork.TakeCooked(worker, station) && stationZdo.GetString("slot0", "") == "" && pack.CountItems(recipe.m_to.m_itemData.m_shared.m_name) == 1, "Finished meal transfers directly into the pack and clears its slot.");
        Check(groundDrops == Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith(recipe.m_to.name)), "Collecting cooked food leaves no ground drop.");
        Check(FamilyHome.EatCarried(worker) && !FamilyMeals.NeedsCooking(worker), "Resident eats their carried meal and stops cooking.");
        pack.RemoveAll(); worker.transform.position = home;
        var beehive = Spawn("piece_beehive", Vector3.left).GetComponent<Beehive>();
        // A hive at level 2 should drop to exactly 1 after one collection.
        beehive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 2);
        SceneIndex.Forget<Beehive>();
        Check(FamilyHives.Ready(worker) == beehive && FamilyHives.Collect(worker, beehive)
            && beehive.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level) == 1
            && pack.CountItems(beehive.m_honeyItem.m_itemData.m_shared.m_name) > 0,
            "Player-built hive honey transfers to pack and decrements the hive exactly once.");
        // 2000 stone overloads the pack, so collection must fail and the hive level must stay at
        // 1.
        pack.AddItem(Test("Stone", 2000));
        Check(!FamilyHives.Collect(worker, beehive) && beehive.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level) == 1,
            "No honey extracted when the companion cannot carry it.");
        pack.RemoveAll();
        // From ten units away, harvesting is expected to be refused.
        worker.transform.position = home + Vector3.right * 10;
        Check(!FamilyHives.Collect(worker, beehive), "Remote honey harvesting refused.");
        worker.transform.position = home;
        beehive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 0);
        pack.RemoveAll();
        // A flint stockpile is designated, a stone is dropped one unit away and flint three units
        // away. Choosing the flint shows that priority outranks distance.
        var pile = Spawn(MeadowsPieces.Pile("Flint"), Vector3.back).GetComponent<Piece>();
        FamilyStockpile.Designate(pile); FamilyStockpile.Forget();
        ItemDrop.DropItem(Test("Stone", 1), 1, home + Vector3.right, Quaternion.identity);
        var flint = ItemDrop.DropItem(Test("Flint", 1), 1, home + Vector3.left * 3, Quaternion.identity);
        person.WorkPriority = "Flint"; FamilyWork.Forget();
        // TryPriorityWork and _choreTarget are private, so they are reached through reflection.
        Check((bool)AccessTools.Method(typeof(FamilyActor), "TryPriorityWork").Invoke(worker, new object[] { home }) && worker.Chore == "Gather" && AccessTools.Field(typeof(FamilyActor), "_choreTarget").GetValue(worker) as Object == flint,
            "Flint priority chooses flint ahead of closer unrelated resources.");
        storage.AddItem(Test("Raspberry", 1));
        // The worker is made hungry while relief stays current, night is cleared and the chore
        // timer zeroed. ChooseChore then runs at once and must pick the meal over flint.
        person.LastMealDay = -1; person.LastReliefDay = plugin.WorldDays;
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(worker, 0f);
        worker.ChooseChore();
        Check(worker.Chore == "Meal", "Personal hunger interrupts flint priority.");
        // A write-then-read round trip of the family state checks that the priority field is
        // serialized.
        var copy = FamilyJson.Read(FamilyJson.Write(state, false));
        Check(copy.People.First(p => p.Id == person.Id).WorkPriority == "Flint", "Priority survives family serialization.");
        // Rich meals are allowed before saving because the reload phase expects that value.
        person.AllowRichMeals = true;
        worker.SavePack();
        plugin.Persist(null);
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        // After saving the pack, family, profile and world, it waits three seconds before writing
        // the completion marker and quitting.
        yield return new WaitForSeconds(3f);
        File.AppendAllText(Report, "CARE_FIRST_PASSED\n");
        Application.Quit();
    }

    internal static ItemDrop.ItemData Test(string prefab, int count = 1)
    {
        // Builds one item of the prefab through FamilyGear.Build and sets its stack size to count.
        var item = FamilyGear.Build(new GearSlot { Prefab = prefab });
        item.m_stack = count;
        return item;
    }
}

/*
 * Runs an in-game coroutine that checks how one family actor picks and carries out chores, using
 * temporary pieces spawned around its home. It empties the actor's pack and saves its work flags,
 * the night flag and its deferred-chore table. It then drives chore choice through reflection on
 * private members. A failed Require throws and ends the run, so the report holds one PASS line for
 * each stage finished before the failure. The finally block restores the saved state and destroys
 * the spawned objects whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Focused in-game proof for routine reliability and explanations. The routes use
/// detached temporary pieces rather than production resources.
/// </summary>
internal static class RoutineSmoke
{
    private static string Report => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-routines-test.txt");

    private static void Require(bool ok, string why)
    {
        if (!ok) throw new Exception("Routines: " + why);
    }
    private static void Pass(string text) => System.IO.File.AppendAllText(Report, "PASS " + text + "\n");

    internal static IEnumerator Run(FamilyActor actor)
    {
        System.IO.File.WriteAllText(Report, "Routine polish integration started.\n");
        var plugin = DynastyPlugin.Instance;
        var home = Settlement.HomeFor(actor.Person);
        var pack = actor.Pack.GetInventory();
        // The pack is copied out and emptied so that the item counts checked below start from
        // zero; the finally block puts these items back.
        var savedItems = pack.GetAllItems().ToArray();
        pack.RemoveAll();
        var fixtures = new List<GameObject>();
        var person = actor.Person;
        var oldWorks = person.Works;
        var oldOrder = person.Order;
        var oldNight = (bool)AccessTools.Field(typeof(EnvMan), "s_isNight").GetValue(null);
        var deferred = (Dictionary<string, float>)AccessTools.Field(typeof(FamilyActor), "_deferredChores").GetValue(actor);
        // Spawns a prefab at an offset from home and records it for cleanup; when the object has a
        // Piece, it marks the local player as its creator.
        GameObject Piece(string prefab, Vector3 offset)
        {
            var o = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), home + offset, Quaternion.identity);
            fixtures.Add(o);
            var p = o.GetComponent<Piece>();
            if (p) p.SetCreator(Player.m_localPlayer.GetPlayerID(), default);
            return o;
        }
        // Forces daytime, marks meal and relief as done today and zeroes the chore timer, so the
        // ChooseChore call makes a fresh choice.
        void Retarget()
        {
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            person.LastMealDay = person.LastReliefDay = plugin.WorldDays;
            AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actor, 0f);
            actor.ChooseChore();
        }
        void SetRoute(string chore, Component target)
        {
            AccessTools.Method(typeof(FamilyActor), "SetChore").Invoke(actor, new object[] { chore, target });
            actor.ResetTravel();
            // The loop body is empty: each pass advances travel by one second, for at most 21
            // passes or until tracking returns false. The checks after each SetRoute call expect
            // the routed target to be skipped afterwards.
            for (var i = 0; i < 21 && actor.TrackChoreTravel(1f); i++)
            {
            }
        }

        try
        {
            actor.transform.position = home;
            person.Works = true;
            person.Order = "Home";
            var bundle = FamilyGear.Build(new GearSlot { Prefab = "Wood" });

            var pile1 = Piece("wood_stack", Vector3.right).GetComponent<Piece>();
            var pile2 = Piece("wood_stack", Vector3.right * 4f).GetComponent<Piece>();
            FamilyStockpile.Designate(pile1);
            FamilyStockpile.Designate(pile2);
            FamilyStockpile.Forget();
            pack.AddItem(bundle.Clone());
            SetRoute("Stockpile", pile1);
            // pile1 sits one unit from home and pile2 four units away, so getting pile2 shows that
            // the nearer, blocked pile was passed over.
            Require(FamilyStockpile.Destination(actor) == pile2, "Blocked nearest pile hides the alternate destination.");
            // Both piles get 20 pieces; the later five-piece fetch from pile1 must leave 15.
            FamilyStockpile.Data(pile1).Set("dynasties.stockpile.count", 20);
            FamilyStockpile.Data(pile2).Set("dynasties.stockpile.count", 20);
            SetRoute("FetchFuel", pile1);
            Require(FamilyStockpile.FuelSource(actor) == pile2, "Blocked fuel source hides alternate source.");

            var drop1 = ItemDrop.DropItem(bundle, 1, home + Vector3.forward, Quaternion.identity);
            fixtures.Add(drop1.gameObject);
            var drop2 = ItemDrop.DropItem(bundle, 1, home + Vector3.forward * 3f, Quaternion.identity);
            fixtures.Add(drop2.gameObject);
            FamilyWork.Forget();
            SetRoute("Gather", drop1);
            Require(FamilyWork.LooseSupplies(home, home, actor, true) == drop2, "Blocked pickup hides another nearby pickup.");
            Pass("Deferred piles, fuel sources and loose pickups are filtered before selecting alternatives.");

            // Clearing the deferred targets and travel lifts the blocks set up above before chore
            // choice is tested.
            deferred.Clear();
            actor.ResetTravel();
            Retarget();
            // The pack holds only the single wood added earlier, which counts as a small load.
            Require(actor.Chore == "Gather", "Small load did not gather a nearby batch.");
            var full = bundle.Clone();
            full.m_stack = 49;
            // Adding 49 more makes 50 wood, which must count as a full load.
            pack.AddItem(full);
            Retarget();
            Require(actor.Chore == "Stockpile", "Full resource batch did not leave for delivery.");
            // Dropping back to one piece must not undo the delivery already chosen; the finally
            // block also resets the hauling field.
            pack.RemoveItem(bundle.m_shared.m_name, 49);
            Retarget();
            Require(actor.Chore == "Stockpile", "Committed delivery was interrupted by nearby gathering.");
            Pass("Small loads collect nearby resources; full resource loads start a committed delivery.");

            var cooker = Piece("piece_cookingstation", Vector3.back * 3f).GetComponent<CookingStation>();
            var cookZdo = cooker.GetComponent<ZNetView>().GetZDO();
            // Takes the first conversion that has an output; writing its name to slot0 with status
            // 1 marks the station as holding finished food, and slot0 is cleared again after the
            // check.
            var cookResult = cooker.m_conversion.First(c => c.m_to);
            cookZdo.Set("slot0", cookResult.m_to.name);
            cookZdo.Set("slotstatus0", 1);
            FamilyWork.Forget();
            Retarget();
            Require(actor.Chore == "TakeCooked", "Ready food lost priority to hauling or gathering.");
            cookZdo.Set("slot0", "");
            Pass("Finished food preempts a committed delivery and loose-resource gathering.");

            // With an empty pack, fetching 5 from pile1's 20 must leave 5 in the pack and 15 in
            // the pile.
            pack.RemoveAll();
            Require(FamilyStockpile.FetchFuel(actor, pile1, 5) &&
                    pack.CountItems(bundle.m_shared.m_name) == 5 &&
                    FamilyStockpile.Count(pile1) == 15,
                    "Five-piece fuel pickup not conserved.");
            var fire = Piece("fire_pit", Vector3.back).GetComponent<Fireplace>();
            var fireZdo = fire.GetComponent<ZNetView>().GetZDO();
            // From empty, refuelling must add exactly the 5 carried pieces and leave the pack
            // empty.
            fireZdo.Set(ZDOVars.s_fuel, 0f);
            Require(FamilyHome.Refuel(actor, fire) && pack.CountItems(bundle.m_shared.m_name) == 0 &&
                    Mathf.Abs(fireZdo.GetFloat(ZDOVars.s_fuel, 0f) - 5f) < .01f,
                "Fuel batch not consumed exactly once.");
            Require(FamilyStockpile.FetchFuel(actor, pile1, 5), "Second fuel pickup failed.");
            // With the fire one below its maximum, only one of the five pieces fits, so 4 must
            // remain in the pack.
            fireZdo.Set(ZDOVars.s_fuel, fire.m_maxFuel - 1f);
            Require(FamilyHome.Refuel(actor, fire) && pack.CountItems(bundle.m_shared.m_name) == 4,
                    "Nearly full fire wasted extra fuel.");
            Pass("Five-piece firewood trips refuel in a batch and retain unused wood when a fire is nearly full.");

            // Setting both counts to 1000 must make the idle reason report full storage.
            FamilyStockpile.Data(pile1).Set("dynasties.stockpile.count", 1000);
            FamilyStockpile.Data(pile2).Set("dynasties.stockpile.count", 1000);
            Require(FamilyWork.IdleReason(actor).Contains("storage full"), "Full-storage explanation missing.");
            FamilyStockpile.Data(pile1).Set("dynasties.stockpile", false);
            FamilyStockpile.Data(pile2).Set("dynasties.stockpile", false);
            Require(FamilyWork.IdleReason(actor).Contains("pile within work range"), "Missing-stockpile explanation missing.");

            person.Works = false;
            Retarget();
            Require(actor.WorkStatus.Contains("Off duty"), "Off-duty explanation missing.");

            // Copies the status into Activity and opens the panel on the Companions page; the two
            // yields wait two frames before the capture.
            actor.Activity = actor.WorkStatus;
            plugin.Select(person);
            plugin.Panel = true;
            var panel = plugin.GetComponent<FamilyPanel>();
            panel.SwitchPage("Companions");
            yield return null;
            yield return null;
            SettlementSmoke.CapturePanel(plugin, "dynasties-routines.png", person.Name);
            plugin.Panel = false;
            Pass("Idle explanations distinguish full storage, missing stockpiles and off-duty companions. F6 captured. DYNASTIES_ROUTINES_PASSED");
        }
        finally
        {
            person.Works = oldWorks;
            person.Order = oldOrder;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, oldNight);
            deferred.Clear();
            actor.ResetTravel();
            actor.Chore = "";
            actor.ChorePoint = null;
            // Resets the hauling field left set by the committed-delivery check.
            AccessTools.Field(typeof(FamilyActor), "_hauling").SetValue(actor, false);
            pack.RemoveAll();
            foreach (var item in savedItems) pack.AddItem(item);
            actor.SavePack();
            foreach (var fixture in fixtures) if (fixture) ZNetScene.instance.Destroy(fixture);
            FamilyStockpile.Forget();
            FamilyWork.Forget();
            FamilyHome.Forget();
        }
    }
}

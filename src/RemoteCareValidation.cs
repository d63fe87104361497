/*
 * Runs a remote-care validation scenario across two launches and writes PASS/FAIL lines to a
 * report in the game root. On the first launch it freezes the player and every actor and gives one
 * worker a broken owned hammer. It then has the worker survey its household, moves the player far
 * enough away that the worker unloads, and polls until a background meal and a tool repair happen.
 * It then sets a player flag, persists and quits. On the next launch that flag selects the branch
 * that checks the same results survived the reload.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace ZalvaTor
{
    // Run only in a disposable copy. It quits after the scenario.
    internal static class RemoteCareValidation
    {
        static string Report => Path.Combine(Paths.GameRootPath, "remote-care-validation.txt");
        /// <summary>
        /// A failure is written to the report and then thrown, so the exception escapes the
        /// iterator and no later step runs, including the Application.Quit calls.
        /// </summary>
        static void Check(bool ok, string text) { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n"); if (!ok) throw new InvalidOperationException(text); }
        internal static IEnumerator Run()
        {
            // Outside an isolated test the coroutine ends at once without touching any state.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance; var s = plugin.Family; var player = Player.m_localPlayer;
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
            foreach (var p in s.Residents) p.Order = "Stay";
            // Every loaded actor has its components disabled and its body made kinematic, so no
            // resident moves during the scenario.
            foreach (var a in plugin.Actors.Values) { a.enabled = false; a.Brain.enabled = false; a.Body.enabled = false; a.GetComponent<Rigidbody>().isKinematic = true; }
            // Analytical daylight: no vanilla death/rest/sleep dependency.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            // Single throws unless exactly one person has the id stored under this player key.
            var worker = s.People.Single(p => p.Id == player.m_customData["remote.offers.worker"]);
            // The flag is set at the end of the first launch, so its presence means this is the
            // reload run.
            if (player.m_customData.ContainsKey("remote.care.saved"))
            {
                var saved = FamilyGear.Build(worker.Worn("Tool"));
                Check(saved.m_durability == saved.GetMaxDurability() && saved.m_customData["idle.care.owner"] == worker.Id, "Idle owned-tool repair survives fresh-process reload");
                Check(worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 5 && worker.Pack.Where(i => i.Prefab == "Stone").Sum(i => i.Stack) == 4 && worker.Pack.Where(i => i.Prefab == "Flint").Sum(i => i.Stack) == 2, "Independent care preserves earnings and private cargo after reload");
                Check(!s.Requests.Any(q => q.Worker == worker.Id && q.State == "Accepted") && BoardTransferRecovery.Recover(), "Care does not create a contract or disturb transaction recovery");
                File.AppendAllText(Report, "REMOTE_CARE_RESTART_PASSED\n"); Application.Quit(); yield break;
            }
            var home = s.HomeOf(worker); var homePosition = Settlement.Position(home);
            // Both the transform and the rigidbody are moved, and SyncTransforms makes physics see
            // the teleport immediately.
            Action<Vector3> move = at => { player.transform.position = at; player.GetComponent<Rigidbody>().position = at; Physics.SyncTransforms(); };
            move(homePosition + Vector3.back * 8f);
            yield return new WaitForSeconds(25);
            plugin.RefreshActors(); SceneIndex.Clear();
            // Pushing LastMealDay 100 days ahead keeps a meal from falling due before the meal
            // phase sets it.
            worker.Order = "Home"; worker.Works = true; worker.LastMealDay = plugin.WorldDays + 100;
            var actor = plugin.Actors[worker.Id]; actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true;
            // A quality-2 hammer at zero durability, tagged with the worker as owner, is what the
            // repair checks later compare against.
            var damaged = FamilyGear.Build(new PackItem { Prefab = "Hammer", Quality = 2, Stack = 1 }); damaged.m_durability = 0; damaged.m_customData["idle.care.owner"] = worker.Id;
            worker.Wear("Tool", "Hammer", 2, FamilyGear.SaveItem(damaged)); worker.Worn("Tool").Personal = true; actor.ApplyGear();
            Check(RemoteOffers.Capture(actor, true), "Idle NPC surveys its own household facilities without an active job");
            // Jobs and the chosen job are cleared, so the saved memory keeps only the care
            // facilities from the survey.
            var memory = RemoteOffers.Read(worker); memory.Jobs.Clear(); memory.Chosen = ""; memory.Arrive = 0; RemoteOffers.Save(worker, memory);
            File.AppendAllText(Report, "FACILITIES pantries=" + memory.Care?.Pantries.Count + " workshops=" + memory.Care?.Workshops.Count + " actor=" + actor.transform.position + " saved=" + new Vector3(worker.X, worker.Y, worker.Z) + "\n");
            Check(memory.Care != null && memory.Care.Pantries.Count > 0 && memory.Care.Workshops.Count > 0, "Actual household pantry and sheltered compatible repair station are remembered");
            Check(NativePropertyTransfer.Insert(Settlement.Chests(home).First().GetInventory(), FamilyGear.Build(new PackItem { Prefab = "Honey", Stack = 2 })) == 2, "Actual household ready meals are present");
            yield return new WaitForSeconds(2);
            // Counts edible stock in the remembered pantries: items that are not crops, not
            // reserved, and allowed for this worker. The same filter is repeated in the meal
            // check, so if stock is 7 here, that check expects 6.
            int stock = memory.Care.Pantries.Sum(c => RemoteCottages.Container(BackgroundTimber.Resolve(c.Key), c.Width, c.Height).GetAllItems().Where(i => !FarmMarker.Crops.Contains(FamilyGear.PrefabName(i)) && !BoardJobs.Reserved(i) && FamilyMeals.Allowed(worker, i)).Sum(i => i.m_stack));
            // The JSON round trip copies the pantry. Only the copy gets a random home id, and that
            // must make access fail.
            var otherPantry = JsonConvert.DeserializeObject<RemotePantry>(RemoteTransactions.Json(memory.Care.Pantries[0])); otherPantry.Home = Guid.NewGuid().ToString("N");
            Check(RemoteCare.Pantry(worker, otherPantry, memory.Care.Creator) == null, "Household ownership mismatch refuses pantry access");
            // The player is placed 1800 m away and 100 m up, which is past the 1000 m limit
            // checked below.
            worker.Works = false; move(homePosition + new Vector3(1800, 100, 0)); plugin.RefreshActors();
            // The last meal is set just past due. For example, with WorldDays 10 and an interval
            // of 0.5 it becomes 9.499, and the loop waits until it reaches 9.999.
            worker.LastMealDay = plugin.WorldDays - plugin.DaysBetweenMeals.Value - .001; double before = worker.LastMealDay; plugin.Persist();
            yield return new WaitForSeconds(20);
            Check(!plugin.Actors.ContainsKey(worker.Id), "Idle household member is actually unloaded beyond 1000 metres");
            // Polls every 5 seconds for up to 240 real seconds and logs the current care task. A
            // timeout does not fail on its own; the next Check does.
            for (float end = Time.realtimeSinceStartup + 240f; worker.LastMealDay < before + plugin.DaysBetweenMeals.Value && Time.realtimeSinceStartup < end; ) { File.AppendAllText(Report, "CARE " + RemoteOffers.Read(worker).CareTask + "\n"); yield return new WaitForSeconds(5); }
            Check(worker.LastMealDay >= before + plugin.DaysBetweenMeals.Value && (memory.Care.Pantries.Sum(c => RemoteCottages.Container(BackgroundTimber.Resolve(c.Key), c.Width, c.Height).GetAllItems().Where(i => !FarmMarker.Crops.Contains(FamilyGear.PrefabName(i)) && !BoardJobs.Reserved(i) && FamilyMeals.Allowed(worker, i)).Sum(i => i.m_stack)) == stock - 1), "Off-duty NPC consumes exactly one actual household meal without any employment contract");
            // Works was false during the meal phase, so the hammer must still be at zero
            // durability.
            Check(FamilyGear.Build(worker.Worn("Tool")).m_durability == 0f, "Off-duty care does not force tool work");
            worker.Works = true; plugin.Persist();
            // With Works true again, this polls until the hammer's durability is no longer zero,
            // or until 240 seconds pass.
            for (float end = Time.realtimeSinceStartup + 240f; FamilyGear.Build(worker.Worn("Tool")).m_durability == 0 && Time.realtimeSinceStartup < end; ) { File.AppendAllText(Report, "CARE " + RemoteOffers.Read(worker).CareTask + "\n"); yield return new WaitForSeconds(5); }
            var repaired = FamilyGear.Build(worker.Worn("Tool"));
            Check(repaired.m_durability == repaired.GetMaxDurability() && repaired.m_quality == 2 && repaired.m_customData["idle.care.owner"] == worker.Id && worker.Worn("Tool").Personal, "Idle NPC maintains its owned native tool with no active job or replacement");
            Check(worker.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 5 && !s.Requests.Any(q => q.Worker == worker.Id && q.State == "Accepted"), "Food and vanilla free tool repair neither debit earnings nor create work contracts");
            // Setting the flag sends the next launch to the reload branch, and the state is
            // persisted before quitting.
            player.m_customData["remote.care.saved"] = "yes"; plugin.Persist(); NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5); File.AppendAllText(Report, "REMOTE_CARE_NATIVE_PASSED\n"); Application.Quit();
        }
    }
}

/*
 * Runs an in-game coroutine that checks a finished house can lose and regain its walking routes.
 * It waits until every part of the house is built and the routes and beds are healthy. Then it
 * places a real wall in the doorway and drives the house's completion inspection while the routes
 * are blocked. It checks the grace period, the pause after three failed inspections and the saved
 * blocker text. After removing the wall it expects the inspection to pass again with four
 * occupants, then restores the fire fuel, saves and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    // Physical obstruction and recovery through genuine finished-home routes.
    internal static class CottageRouteRecoverySmoke
    {
        internal static IEnumerator Run(CottagePlot plot)
        {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-route-recovery-test.txt");
            void ok(bool pass, string message) { File.AppendAllText(report, (pass ? "PASS " : "FAIL ") + message + "\n"); if (!pass) throw new Exception(message); }
            File.WriteAllText(report, "Native completed-home physical route recovery.\n");

            var plugin = DynastyPlugin.Instance;
            var state = plugin.Family;
            var player = Player.m_localPlayer;
            var home = state.Homes.Single(h => h.Id == plot.Id);
            player.transform.position = plot.Center + plot.Rotation * new Vector3(-2f, 0f, -5f);
            player.GetComponent<Rigidbody>().position = player.transform.position;
            float deadline = Time.time + 60f;
            while ((plot.Built().Length != plot.Parts.Length) && Time.time < deadline) { SceneIndex.Forget<Piece>(); yield return new WaitForSeconds(1f); }
            ok(plot.Built().Length == plot.Parts.Length && plot.Progress == plot.Parts.Length, "Physical obstruction test uses every real native piece of the finished four-bed house.");
            // Removes walls tagged as route fixtures that are still in the scene, so only the wall
            // placed below can block the routes.
            foreach (var piece in SceneIndex.Get<Piece>().Where(p => p && p.GetComponent<ZNetView>() is ZNetView view && view.IsValid() && view.GetZDO().GetBool("dynasties.route.fixture")).ToArray())
            {
                // Disabling colliders first takes the piece out of physics queries right away,
                // since object destruction in Unity happens later.
                foreach (var collider in piece.GetComponentsInChildren<Collider>()) collider.enabled = false;
                ZNetScene.instance.Destroy(piece.gameObject);
            }

            var fire = plot.Built().Select(p => p.GetComponent<Fireplace>()).Single(f => f);
            var fireDataForRepair = fire.GetComponent<ZNetView>().GetZDO();
            float oldFuel = fireDataForRepair.GetFloat(ZDOVars.s_fuel, 0f);
            // Fills the fireplace to maximum fuel and runs its non-public update through
            // reflection so it takes effect now. The old fuel value is put back at the end.
            fireDataForRepair.Set(ZDOVars.s_fuel, fire.m_maxFuel);
            AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
            var originalDoor = plot.Built().Select(p => p.GetComponent<Door>()).Single(d => d);
            // A door state of 0 is treated as closed, so the player opens it to leave the doorway
            // passable.
            if (originalDoor.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state) == 0) originalDoor.Interact(player, false, false);
            Vector3 entrance = plot.Center + plot.Rotation * new Vector3(-2f, 0.2f, -5f);
            if (CottagePlot.Ground(entrance, out float entranceGround)) entrance.y = entranceGround + 0.1f;
            // True only when a walking route exists from the given point to every walk point of
            // the plot, with each walk point turned by the plot rotation and offset from its
            // centre.
            bool routesReady(Vector3 p) => plot.WalkPoints.All(w => Cottage.WalkRoute(p, plot.Center + plot.Rotation * w));

            deadline = Time.time + 90f;
            // Waits up to 90 seconds for all routes and for every bed to resolve and be sleepable,
            // clearing the settlement cache between checks.
            while ((!routesReady(entrance) || !home.Beds.All(f => { var b = Settlement.ResolveBed(f); return b != null && FamilyHome.CanSleep(b); })) && Time.time < deadline) { Settlement.Forget(); yield return new WaitForSeconds(1f); }
            ok(routesReady(entrance) && home.Beds.All(f => FamilyHome.CanSleep(Settlement.ResolveBed(f))), "Original native routes, warm beds and fire are healthy before obstruction.");
            if (plot.Paused) plot.Pause();

            // The wall stands 2 units in front of the entrance point on the path into the house,
            // turned 180 degrees from the plot.
            var wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), plot.Center + plot.Rotation * new Vector3(-2f, 1f, -3f), plot.Rotation * Quaternion.Euler(0f, 180f, 0f));
            wall.GetComponent<Piece>().SetCreator(player.GetPlayerID()); wall.GetComponent<ZNetView>().GetZDO().Set("dynasties.route.fixture", true);
            Physics.SyncTransforms();
            deadline = Time.time + 90f;
            while (routesReady(entrance) && Time.time < deadline) yield return new WaitForSeconds(1f);
            ok(!routesReady(entrance), "Real native doorway wall makes at least one bed or pantry route incomplete.");
            // Clearing the complete flag and the reflected walkable timestamp makes Finish run a
            // fresh inspection instead of keeping the earlier result.
            plot.Data.Set("cottage.complete", false);
            AccessTools.Field(typeof(CottagePlot), "_walkableSince").SetValue(plot, 0f);
            plot.Finish();
            ok(!plot.Completed && !plot.Paused && plot.Problem.Contains("walking routes"), "Actual Finish uses blocked native routes and waits through navigation grace without assigning completion.");
            double playedBeforeOverrun = state.PlayedSeconds;
            // Moving played time 61 seconds forward puts the next inspections past the navigation
            // grace period. Only the third blocked inspection may pause the plot, and played time
            // is reset afterwards.
            state.PlayedSeconds = playedBeforeOverrun + 61;
            for (int i = 0; i < 3; i++) { plot.Finish(); ok(plot.Paused == (i == 2), "Actual blocked-house inspection pauses only after three failures following grace."); }
            state.PlayedSeconds = playedBeforeOverrun;
            ok(!plot.Completed && plot.Data.GetString("cottage.blocked").Contains("Walking routes"), "Physical route failure saves its explicit inspection blocker.");

            foreach (var collider in wall.GetComponentsInChildren<Collider>()) collider.enabled = false;
            ZNetScene.instance.Destroy(wall); Physics.SyncTransforms();
            // The plot is paused here from the third failed inspection, and this call is made
            // while it is in that state.
            plot.Pause();
            deadline = Time.time + 90f;
            while (!routesReady(entrance) && Time.time < deadline) yield return new WaitForSeconds(1f);
            ok(routesReady(entrance), "Removing the native wall restores complete bed and pantry routes.");
            if (plot.Paused) plot.Pause();
            plot.Finish(); float repair = Time.time + 35f;
            // Calls Finish once a second for up to 35 seconds, because completion needs the
            // repaired routes to hold across repeated inspections.
            while (!plot.Completed && Time.time < repair) { plot.Finish(); yield return new WaitForSeconds(1f); }
            ok(plot.Completed && !plot.Paused && plot.Problem == "" && state.Occupants(home).Count() == 4, "Repaired native access passes sustained inspection and retains the complete four-person household.");
            fireDataForRepair.Set(ZDOVars.s_fuel, oldFuel);
            AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
            // Validates the family state, then persists the plugin data, the player profile and
            // the world.
            state.Validate(); plugin.Persist(); Game.instance.SavePlayerProfile(true); ZNet.instance.Save(true, false);
            File.AppendAllText(report, "COTTAGE_ROUTE_RECOVERY_PASSED\n"); Application.Quit();
        }
    }
}

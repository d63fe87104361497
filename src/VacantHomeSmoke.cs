/*
 * Smoke test coroutine for vacant-home offers that runs in two phases across separate processes.
 * If no "Vacant home parent" resident exists yet, it empties the single completed cottage into a
 * disposable household. It then adds a parent with 13 coins and three children, and checks that
 * the offer is refused for too few beds, a player-claimed bed, an unreachable approach and a stale
 * occupancy. Finally it accepts the home, saves and quits. On the next launch the saved resident
 * is found, and its ownership, coins and beds are rechecked before saving again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor {
internal static class VacantHomeSmoke {
    /// <summary>
    /// Resolved on every access against the application base directory, so both phases write to the
    /// same report file.
    /// </summary>
    private static string Report => Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "dynasties-vacant-home-test.txt");

    /// <summary>
    /// The exception ends the coroutine at the first failure, so the report's last line is that
    /// FAIL and no later check runs.
    /// </summary>
    private static void Check(bool ok, string message) {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
        if (!ok) throw new Exception(message);
    }

    internal static IEnumerator Run() {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        // Single throws unless exactly one completed plot exists, before the report is touched.
        CottagePlot plot = SceneIndex.Get<CottagePlot>()
            .Single(p => p && p.Completed);
        HouseholdSite home = family.Homes.Single(h => h.Id == plot.Id);
        Person resident = family.Residents.FirstOrDefault(
            p => p.Name == "Vacant home parent");
        // A resident with this name only exists if the first phase saved it, so its presence marks
        // the reload run.
        if (resident != null) {
            // Four occupants means the parent plus the three children created in the first phase.
            Check(family.HomeOf(resident) == home &&
                    family.Occupants(home).Count() == 4,
                "Parent and three children retain vacant-home ownership " +
                    "after a fresh process.");
            // 13 is the coin stack given to the parent in the first phase, so any change means
            // payment was taken.
            Check(!resident.BuildingHome && resident.Personal
                        .Single(i => i.Prefab == "Coins").Stack == 13,
                "No construction reservation or lost private payment on " +
                    "reload.");
            Check(home.Beds.All(f => FamilyHome.CanSleep(
                        Settlement.ResolveBed(f))),
                "Accepted home retains four warm roofed beds.");
            // Saving happens before the pass marker, so the marker only appears once every save
            // call has returned.
            family.Validate();
            plugin.Persist();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            File.AppendAllText(Report, "VACANT_HOME_RELOAD_PASSED\n");
            Application.Quit();
            yield break;
        }
        // WriteAllText truncates any report left by an earlier run; the reload phase only appends.
        File.WriteAllText(Report,
            "Native vacant-home offers.\n");
        HouseholdSite previousHome = new HouseholdSite {
            Name = "Disposable previous owners",
            Beds = { new HomeFixture { Key = "fixture-only" } },
            Chest = new HomeFixture { Key = "fixture-holding-chest" }
        };
        family.Homes.Add(previousHome);
        // ToArray snapshots the occupants, because changing HouseholdId changes what Occupants
        // yields during iteration.
        foreach (Person occupant in family.Occupants(home).ToArray())
            occupant.HouseholdId = previousHome.Id;

        resident = new Person {
            Name = "Vacant home parent",
            Age = 25f,
            Order = "Stay",
            Works = true
        };
        // The meeting point is 2 units left and 5 back in the plot's rotated frame, lifted 0.1
        // above the ground height.
        Vector3 meeting = plot.Center +
            plot.Rotation * new Vector3(-2f, 0f, -5f);
        CottagePlot.Ground(meeting, out float ground);
        meeting.y = ground + .1f;
        resident.X = meeting.x; resident.Y = meeting.y; resident.Z = meeting.z;
        resident.Personal.Add(new PackItem {
            Prefab = "Coins", Stack = 13
        });
        family.People.Add(resident);
        // Ages 5, 6 and 7 with ParentA set make each child a dependent of the new parent.
        for (int child = 0; child < 3; child++) {
            family.People.Add(new Person {
                Name = "Vacant home child " + child,
                Age = 5 + child,
                ParentA = resident.Id,
                X = meeting.x,
                Y = meeting.y,
                Z = meeting.z
            });
        }
        plugin.RefreshActors();
        // Every actor and its brain are disabled so nobody moves away from the positions the
        // reachability checks rely on.
        foreach (FamilyActor dependent in plugin.Actors.Values) {
            dependent.enabled = false;
            dependent.Brain.enabled = false;
            dependent.Person.Order = "Stay";
        }
        FamilyActor actor = plugin.Actors[resident.Id];
        // Move the real physics body, not only its remembered position.
        actor.transform.position = meeting;
        // Without syncing, physics queries would still see the body at its old transform.
        Physics.SyncTransforms();

        // Temporarily offer only three beds to a household of four.
        List<HomeFixture> allBeds = home.Beds.ToList();
        // Three beds for a household of four; the full list is restored right after.
        home.Beds = allBeds.Take(3).ToList();
        Check(!Settlement.VacantHomes(actor).Contains(home),
            "Three-bed home is not offered to a parent with three dependent " +
                "children.");
        home.Beds = allBeds;

        // Give the home up to 45 seconds to become eligible.
        float cottageUntil = Time.time + 45f;
        // Polls every half second until the home is offered or 45 seconds pass.
        while (!Settlement.VacantHomes(actor).Contains(home) &&
                Time.time < cottageUntil)
            yield return new WaitForSeconds(.5f);
        Check(Settlement.VacantHomes(actor).Contains(home),
            "Warm native four-bed home with a complete approach is offered.");

        // A bed claimed by the player must block the offer.
        ZDO bedZdo = Settlement.ResolveBed(home.Beds[0])
            .GetComponent<ZNetView>().GetZDO();
        // The original owner, or 0 if none, is kept so the bed can be restored after the player
        // claim.
        long nativeOwner = bedZdo.GetLong(ZDOVars.s_owner, 0L);
        bedZdo.Set(ZDOVars.s_owner, Player.m_localPlayer.GetPlayerID());
        Check(!Settlement.VacantHomes(actor).Contains(home),
            "Player-claimed bed prevents an NPC vacancy offer.");
        bedZdo.Set(ZDOVars.s_owner, nativeOwner);

        // Moving the physics body far away must block the offer.
        actor.transform.position = meeting + Vector3.up * 100f;
        Physics.SyncTransforms();
        Check(!Settlement.VacantHomes(actor).Contains(home),
            "Unreachable approach prevents a vacancy offer.");
        actor.transform.position = meeting;
        Physics.SyncTransforms();

        // A stale offer must fail after revalidation if another household
        // member moved in before acceptance, without leaving a partial move.
        Person competingOccupant = new Person {
            Name = "Competing vacancy occupant",
            Age = 25f,
            HouseholdId = home.Id
        };
        family.People.Add(competingOccupant);
        bool staleRejected = false;
        try { Settlement.AcceptVacantHome(actor, home); }
        catch (InvalidOperationException) { staleRejected = true; }
        // An empty HouseholdId shows that the parent was not reassigned before the rejection.
        Check(staleRejected && resident.HouseholdId == "" &&
            !resident.BuildingHome,
            "Stale offer rejects a newly occupied house without partial " +
                "moves.");
        family.People.Remove(competingOccupant);

        // Accepting again after the competitor is removed must now succeed.
        Settlement.AcceptVacantHome(actor, home);
        Check(family.HomeOf(resident) == home &&
            family.Occupants(home).Count() == 4,
            "Acceptance moves the parent and every dependent child together.");
        Check(!resident.BuildingHome && resident.HomeProject == "" &&
            resident.Personal.Single().Stack == 13,
            "Moving into an existing house consumes no materials or personal " +
                "goods.");

        // Ordinary orders still work, and the accepted home is no longer
        // offered.
        plugin.Select(resident);
        plugin.SetOrder("Follow");
        Check(resident.Order == "Follow",
            "Resident remains commandable after accepting vacant housing.");
        // After the home order, the accepted and occupied home must not be offered again.
        plugin.SetOrder("Home");
        Check(!Settlement.VacantHomes(actor).Contains(home),
            "Occupied home cannot be offered a second time.");
        family.Validate();
        plugin.Persist();
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        // The first-phase marker; the reload phase writes its own marker.
        File.AppendAllText(Report, "VACANT_HOME_PASSED\n");
        Application.Quit();
    }
}
}

/*
 * Runs a coroutine smoke test that builds a small roofed home from real game pieces near the
 * player. In order, it checks home designation, comfort and happiness, courtship with a spawned
 * partner, and marriage with a home wish. It then checks shared meals, a wait order cancelling
 * leisure, and a pantry meal, and hands the same fixture to the household food test. Each check
 * appends PASS or FAIL to the report, and a failure throws, which ends the coroutine. Whatever
 * step fails, the finally block removes the partner, puts back the actor's spouse, household, work
 * flag and positions, destroys every placed piece and restores the debug time setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

internal static class VillageLifeSmoke
{
    internal static IEnumerator Run(FamilyActor actor, string report)
    {
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        var p = actor.Person;
        var player = Player.m_localPlayer;
        // These values are captured before the try so that the finally block can restore them even
        // when a check throws.
        Vector3 before = player.transform.position;
        Vector3 actorBefore = actor.transform.position;
        var originalSpouse = p.Spouse;
        var originalHouse = p.HouseholdId;
        var wasWorking = p.Works;
        // The ray starts 25 units ahead of the player and 20 up, then casts 50 units down against
        // terrain only. A miss aborts before anything is placed, so there is nothing to clean up.
        if (!Physics.Raycast(before + Vector3.forward * 25f + Vector3.up * 20f, Vector3.down,
            out RaycastHit terrain, 50f, LayerMask.GetMask("terrain")))
            throw new Exception("Home fixture terrain missing");
        var at = terrain.point;
        var fixture = new List<GameObject>();
        Person partner = null;
        HouseholdSite home = null;
        bool debugTimeBefore = EnvMan.instance.m_debugTimeOfDay;
        try
        {
        // Each piece is spawned at an offset from the terrain point and credited to the local
        // player, so creator checks pass. Its WearNTear is disabled, and it is recorded in the
        // fixture list that the finally block destroys.
        GameObject Place(string prefab, Vector3 offset)
        {
            var o = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab(prefab) ?? throw new Exception("Missing home fixture prefab: " + prefab),
                at + offset, Quaternion.identity);
            o.GetComponent<Piece>()?.SetCreator(player.GetPlayerID());
            var wear = o.GetComponent<WearNTear>(); if (wear) wear.enabled = false;
            fixture.Add(o);
            return o;
        }
        // The result is written before the throw, so a failing reason still reaches the report.
        void Pass(bool ok, string reason)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + reason + "\n");
            if (!ok) throw new Exception(reason);
        }
        string roof = ZNetScene.instance.GetPrefab("wood_roof_45") ? "wood_roof_45" : "wood_roof";
        // x and z each run over -4, -2, 0, 2 and 4, giving a 5 by 5 grid of 25 roof pieces at
        // height 3 over the beds, chest and bench. The plain wood_roof is used when the 45 degree
        // prefab is absent.
        for (int x = -4; x <= 4; x += 2) for (int z = -4; z <= 4; z += 2) Place(roof, new Vector3(x, 3f, z));
        Place("bed", new Vector3(-2, 0, -2));
        Place("bed", new Vector3(0, 0, -2));
        Place("piece_chest_wood", new Vector3(2, 0, 2));
        // From the hammer's build list, this picks the bench-named piece with the lowest positive
        // comfort. First throws if no such piece exists.
        GameObject bench = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
            .m_itemData.m_shared.m_buildPieces.m_pieces
            .Where(go => go && go.name.Contains("bench") && go.GetComponent<Piece>()
                && go.GetComponent<Piece>().GetComfort() > 0)
            .OrderBy(go => go.GetComponent<Piece>().GetComfort()).First();
        Place(bench.name, new Vector3(2, 0, -2));
        Place("piece_table", new Vector3(0, 0, 3));
        // The rigidbody position is set as well and transforms are synced, so physics sees the
        // move before the one-second wait.
        player.transform.position = at;
        actor.transform.position = at + Vector3.back;
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        Physics.SyncTransforms();
        yield return new WaitForSeconds(1f);
        home = VillageLife.DesignateHere(true);
        Pass(home.Beds.Count == 2 && home.Storage.Count() == 1,
             "Direct world home designation reserves nearby native roofed beds and storage.");
        p.LastMealDay = plugin.WorldDays;
        p.HealthFraction = 1f;
        p.RecoverySeconds = 0f;
        VillageLife.Refresh(actor);
        Pass(p.HomeComfort >= 4 && p.Happiness == 100,
             "A simple roofed bed and bench give comfort four and full happiness without luxury.");
        // Model = 1 - p.Model gives the partner the other model, so 0 becomes 1 and 1 becomes 0.
        partner = new Person
        {
            Name = "Village test partner", Age = 26f, Model = 1 - p.Model, Happiness = 100
        };
        family.People.Add(partner);
        // Clearing spouse and household makes the actor unattached. Both are restored in the
        // finally block.
        p.Spouse = "";
        p.HouseholdId = "";
        partner.Works = false;
        partner.Order = "Home";
        partner.Temperament = p.Temperament;
        partner.LastReliefDay = partner.LastMealDay = plugin.WorldDays;
        // The partner stands 18 units ahead of the home and the actor 7 ahead, so they start 11
        // apart and must walk to meet.
        var spot = at + Vector3.forward * 18f;
        partner.X = spot.x;
        partner.Y = spot.y;
        partner.Z = spot.z;
        plugin.RefreshActors();
        FamilyActor other = plugin.Actors[partner.Id];
        actor.transform.position = at + Vector3.forward * 7f;
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        p.Works = false;
        p.Order = "Home";
        p.LastReliefDay = plugin.WorldDays;
        actor.Chore = "";
        actor.ChorePoint = null;
        actor.SocialUntil = 0f;
        actor.Brain.ClearTarget();
        actor.Brain.enabled = true;
        actor.enabled = true;
        // This pins the day fraction at 0.5 so courting runs at a fixed time of day.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        Settlement.Forget();
        // The loop polls every 5 seconds for at most 12 waits, or 60 seconds, until the bond
        // records a meeting. A missing bond counts as zero meetings.
        for (int tick = 0; tick < 60 && (family.Bond(p, partner)?.Meetings ?? 0) == 0; tick += 5)
        {
            yield return new WaitForSeconds(5f);
            File.AppendAllText(report, "COURT t=" + (tick + 5) + " distance="
                               + Vector3.Distance(actor.transform.position, other.transform.position)
                               + " activity=" + actor.Activity + "\n");
        }
        Pass((family.Bond(p, partner)?.Meetings ?? 0) > 0,
             "Available NPCs seek one another and meet through normal peaceful AI.");

        // With both actors and their AI stopped, each of the 20 iterations adds 60 seconds of
        // played time and calls Socialize. This advances the bond by 20 simulated minutes without
        // real waiting.
        actor.enabled = false;
        actor.Brain.enabled = false;
        other.enabled = false;
        other.Brain.enabled = false;
        for (int minute = 0; minute < 20; minute++)
        {
            family.PlayedSeconds += 60d;
            family.Socialize(p, partner);
        }
        var bond = family.Bond(p, partner);
        // The && order means FormHousehold runs only after a proposal exists.
        Pass(bond.Proposed && CompanionWishes.FormHousehold(family, bond)
             && p.Spouse == partner.Id && p.Wish == "Household",
             "Happy available adults form their own marriage and ask for a home.");
        Pass(CompanionWishes.Words(family, p).Contains("home together"),
             "Marriage request explains the need for a home in conversation.");

        actor.SocialUntil = other.SocialUntil = 0f;
        actor.SocialPartner = other.SocialPartner = null;
        p.LastReliefDay = partner.LastReliefDay = plugin.WorldDays;
        // The actor is left hungry while the partner has just eaten, so only one of them should
        // take a meal.
        p.LastMealDay = -1d;
        partner.LastMealDay = plugin.WorldDays;
        Inventory pack = actor.Pack.GetInventory();
        GameObject food = ObjectDB.instance.GetItemPrefab("Raspberry");
        // The prefab's item data is cloned, pointed back at its drop prefab and set to a stack of
        // 2.
        ItemDrop.ItemData fixtureMeal = food.GetComponent<ItemDrop>().m_itemData.Clone();
        fixtureMeal.m_dropPrefab = food;
        fixtureMeal.m_stack = 2;
        Pass(pack.AddItem(fixtureMeal), "Routine fixture adds two real edible portions.");
        actor.SavePack();
        double otherMeal = partner.LastMealDay;
        // These are the edible portions before the meal. The later check expects exactly one
        // fewer.
        int portions = pack.GetAllItems().Where(i => FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack);
        Pass(actor.BeginGathering(true, true) && actor.IsGathering && other.IsGathering,
             "A meal invites a fed housemate to a separate reachable gathering position.");
        // The private gather point is read by reflection, and the actor is moved 4 units from it.
        // After 3 seconds it must have moved more than 0.5 units to prove it walked.
        Vector3 meal = (Vector3)AccessTools.Field(typeof(FamilyActor), "_gatherPoint").GetValue(actor);
        actor.transform.position = meal + Vector3.forward * 4f;
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        Vector3 gathering = actor.transform.position;
        actor.Brain.enabled = other.Brain.enabled = true;
        yield return new WaitForSeconds(3f);
        Pass(Vector3.Distance(gathering, actor.transform.position) > 0.5f,
             "Native AI walks toward the shared meal.");
        // The loop waits up to 25 times 2 seconds, or 50 seconds, for the gathering to end.
        for (int tick = 0; tick < 50 && actor.IsGathering; tick += 2)
            yield return new WaitForSeconds(2f);
        Pass(!actor.IsGathering && p.LastMealDay >= 0d
             && pack.GetAllItems().Where(i => FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack) == portions - 1,
             "Meal consumes exactly one carried portion and the break ends. Gathering=" + actor.IsGathering
             + " lastMeal=" + p.LastMealDay + " portions="
             + pack.GetAllItems().Where(i => FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack)
             + " expected=" + (portions - 1) + " distance=" + Vector3.Distance(actor.transform.position, meal)
             + " target=" + (Vector3?)meal + " position=" + actor.transform.position + " activity=" + actor.Activity);
        Pass(partner.LastMealDay == otherMeal, "Fed company does not consume a second meal.");
        actor.Brain.enabled = other.Brain.enabled = false;
        actor.EndGathering();
        other.EndGathering();

        Pass(actor.BeginGathering(false, true), "Evening leisure uses reachable gathering places.");
        p.Order = "Stay";
        // With the order set to Stay, a single 0.1 second Gathering step must return false and
        // leave the actor not gathering.
        Pass(!actor.Gathering(0.1f) && !actor.IsGathering,
             "A player wait order cancels leisure immediately.");
        p.Order = "Home";
        other.EndGathering();
        // The private last-gather-meal value and the meal day are reset so the pantry test starts
        // from a hungry state.
        AccessTools.Field(typeof(FamilyActor), "_lastGatherMeal").SetValue(actor, -1d);
        p.LastMealDay = -1d;

        // This takes the first placed piece carrying a Container as the household pantry.
        Container nativeStore = fixture.Select(go => go.GetComponent<Container>()).First(c => c);
        ItemDrop.ItemData carried = fixtureMeal.Clone();
        carried.m_stack = 1;
        Pass(nativeStore.GetInventory().AddItem(carried), "Native household pantry accepts a food portion.");
        int cargoBefore = pack.GetAllItems().Where(i => FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack);
        // Eating from the pantry must leave LastMealDay at -1 and empty the chest of that item. It
        // must also raise carried portions by one, so the portion is moved, not eaten.
        Pass(FamilyHome.Eat(actor, nativeStore) && p.LastMealDay == -1d && actor.IsGathering
             && nativeStore.GetInventory().CountItems(carried.m_shared.m_name) == 0
             && pack.GetAllItems().Where(i => FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack) == cargoBefore + 1,
             "Pantry meal transfers one portion to cargo without eating or duplicating it.");
        actor.EndGathering();
        other.EndGathering();
        // Eating the carried portion must bring the count back to its level before the pantry
        // step, meaning exactly one portion was consumed.
        Pass(FamilyHome.EatCarried(actor)
             && pack.GetAllItems().Where(i => FamilyMeals.Allowed(p, i)).Sum(i => i.m_stack) == cargoBefore,
             "Interrupted meal remains edible cargo and consumes exactly once.");
        File.AppendAllText(report, "ROUTINES_NATIVE_PASSED\n");
        // The nested coroutine is stepped by hand and each yielded value is forwarded. It runs
        // inside the try, so it reuses the fixture, partner and home, and cleanup still follows
        // it.
        IEnumerator householdFood = HouseholdFoodSmoke.Run(actor, other, home, at, Place, report);
        while (householdFood.MoveNext())
            yield return householdFood.Current;
        }
        finally
        {
        // The partner is null when a check failed before it was created. Otherwise, its actor is
        // despawned and it is removed from the actors, the people and every bond naming it.
        if (partner != null)
        {
            if (plugin.Actors.TryGetValue(partner.Id, out FamilyActor fixturePartner) && fixturePartner) fixturePartner.Despawn();
            plugin.Actors.Remove(partner.Id);
            family.People.Remove(partner);
            family.Bonds.RemoveAll(b => b.A == partner.Id || b.B == partner.Id);
        }
        p.Spouse = originalSpouse;
        p.HouseholdId = originalHouse;
        p.Works = wasWorking;
        p.Order = "Home";
        actor.SocialUntil = 0f;
        actor.SocialPartner = null;
        p.Wish = p.WishValue = "";
        family.Homes.Remove(home);
        foreach (GameObject o in fixture)
            if (o) ZNetScene.instance.Destroy(o);
        player.transform.position = before;
        actor.transform.position = actorBefore;
        actor.GetComponent<Rigidbody>().position = actorBefore;
        Settlement.Forget();
        EnvMan.instance.m_debugTimeOfDay = debugTimeBefore;
        }
        // This is reached only when no check threw.
        File.AppendAllText(report, "VILLAGE_LIFE_NATIVE_PASSED\n");
    }
}

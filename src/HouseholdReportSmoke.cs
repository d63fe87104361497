/*
 * Runs an in-game smoke test as a Unity coroutine. It teleports the local player beside a four-bed
 * household, waits until every bed resolves as sleepable, and freezes the family actors. It then
 * checks the household supply and bed reports, the conversation buttons, the pause and retry rules
 * of a construction plot, and the fuel status of the fireplace. Each check appends PASS or FAIL to
 * a report file and throws on failure. A flagged plot in the world's data links two runs: one run
 * leaves a paused plot behind, and the next run verifies it and destroys it.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;
namespace ZalvaTor;
/// <summary>Actual native conversations for supplies and named beds.</summary>
internal static class HouseholdReportSmoke
{
    /// <summary>
    /// The steps depend on the yields: "yield return null" and WaitForSeconds let the scene,
    /// physics and UI update before the next check reads them.
    /// </summary>
    internal static System.Collections.IEnumerator Run()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer;
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-household-report-test.txt");
        // Overwrites any earlier report, so the file only holds this run's results; every later
        // write appends.
        File.WriteAllText(report, "Native household reports.\n");
        // A failed check throws, which ends the coroutine at once, so the restore and save steps
        // near the end do not run after a failure.
        void Check(bool ok, string message)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new Exception(message);
        }
        // Serializes the marriage, household, home, bed and personal fields of each person, plus
        // homes and pregnancies, so two snapshots can be compared as strings to prove that nothing
        // changed.
        string Roster() => JsonConvert.SerializeObject(new
        {
            People = family.People.Select(p => new { p.Id, p.Spouse, p.HouseholdId, p.HomeProject, p.BedKey, p.Personal }),
            family.Homes,
            family.HouseholdPregnancies
        });
        // Picks the first home with exactly four beds and at least one occupant; First throws if
        // the world has no such home.
        HouseholdSite home = family.Homes.First(h => h.Beds.Count == 4 && family.Occupants(h).Any());
        // The spot is five units behind the home's position. Both the transform and the Rigidbody
        // are set, so physics does not pull the player back to the old position.
        Vector3 stand = Settlement.Position(home) + Vector3.back * 5f;
        player.transform.position = stand;
        player.GetComponent<Rigidbody>().position = stand;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        plugin.Panel = false;
        // Polls once a second for up to 60 seconds until every bed resolves and passes CanSleep.
        // On each pass it calls Forget on both classes and disables each actor and its brain.
        float deadline = Time.time + 60f;
        while (!home.Beds.All(f => { var bed = Settlement.ResolveBed(f); return bed is not null && FamilyHome.CanSleep(bed); }) && Time.time < deadline)
        {
            Settlement.Forget(); FamilyHome.Forget();
            foreach (FamilyActor obstructing in plugin.Actors.Values)
            { obstructing.enabled = false; obstructing.Brain.enabled = false; }
            yield return new WaitForSeconds(1f);
        }
        // The loop can also end by timeout, so the bed condition is checked again here and a
        // timeout is reported as FAIL.
        Check(home.Beds.All(f => { var bed = Settlement.ResolveBed(f); return bed is not null && FamilyHome.CanSleep(bed); }), "Four-bed fixture loads native warm household beds.");
        // RefreshActors runs after the wait, so each actor it yields is disabled again. Setting
        // the relief and meal days to today keeps the actors from acting on those needs during the
        // test.
        plugin.RefreshActors();
        foreach (FamilyActor sleepingFixtureActor in plugin.Actors.Values)
        {
            sleepingFixtureActor.enabled = false; sleepingFixtureActor.Brain.enabled = false;
            sleepingFixtureActor.Brain.ClearTarget();
            sleepingFixtureActor.Person.LastReliefDay = sleepingFixtureActor.Person.LastMealDay = plugin.WorldDays;
        }

        // Finds a plot that a previous run flagged with "dynasties.retry.fixture" (set near the
        // end of this method). If one exists, this run verifies it and destroys its own disposable
        // plot instead of saving it.
        CottagePlot fixturePlot = SceneIndex.Get<CottagePlot>().FirstOrDefault(p =>
            p && p.GetComponent<ZNetView>().IsValid() && p.GetComponent<ZNetView>().GetZDO().GetBool("dynasties.retry.fixture", false));
        bool cleanupFixture = fixturePlot;
        if (fixturePlot)
        {
            // The fixture was left paused with 10 wood, which matches the Wood stack of 10 added
            // to the disposable plot below.
            Check(fixturePlot.Paused && fixturePlot.Progress == 0 && fixturePlot.Problem.Contains("Repair the site"),
                "Fresh process preserves automatic construction pause and its recovery reason.");
            Check(fixturePlot.GetComponent<Container>().GetInventory().CountItems(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 1 }).m_shared.m_name) == 10,
                "Fresh process preserves all rejected construction materials.");
            // On a paused plot, Pause resumes it and clears Problem; the same call resumes the
            // disposable plot later.
            fixturePlot.Pause();
            Check(!fixturePlot.Paused && fixturePlot.Problem == "", "Reloaded project can be explicitly resumed.");
            // Colliders are switched off before the network destroy.
            foreach (var collider in fixturePlot.GetComponentsInChildren<Collider>()) collider.enabled = false;
            ZNetScene.instance.Destroy(fixturePlot.gameObject);
            File.AppendAllText(report, "CONSTRUCTION_PAUSE_RELOAD_PASSED\n");
        }

        // Uses the first actor aged 18 or over who lives in the chosen home. Making its Rigidbody
        // kinematic keeps physics from moving it.
        FamilyActor actor = plugin.Actors.Values.First(a => a.Person.HouseholdId == home.Id && a.Person.Age >= 18f);
        actor.transform.position = stand; actor.GetComponent<Rigidbody>().position = stand;
        actor.GetComponent<Rigidbody>().isKinematic = true;

        Container chest = Settlement.Chests(home).First();
        Inventory sharedInventory = chest.GetInventory();
        // Clones the chest contents before clearing them; the clones are added back at the end.
        ItemDrop.ItemData[] preservedShared = sharedInventory.GetAllItems().Select(i => i.Clone()).ToArray();
        sharedInventory.RemoveAll();
        ItemDrop.ItemData heldFood = FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 7 });
        ItemDrop.ItemData[] preservedPersonal = actor.PersonalInventory.GetAllItems().Select(i => i.Clone()).ToArray();
        Check(actor.PersonalInventory.AddItem(heldFood), "Fixture receives real private food for ownership checks.");
        // The serialized family and the raspberry count are the baseline for showing that reading
        // reports changes nothing.
        actor.SavePack(); string roster = FamilyJson.Write(family); int heldBefore = VillageRequestRuntime.Count(actor.PersonalInventory, "Raspberry");
        string before = HouseholdReport.Describe(actor);
        string beds = HouseholdReport.Beds(actor, int.MaxValue);
        // The pantry is empty while the actor privately holds 7 raspberries. The report must still
        // ask for food, so private items must not count as household supply.
        Check(before.Contains("We need edible food now") && before.Contains("Priorities: safety"), "Empty shared pantry reports urgent food despite private possessions.");
        Check(beds.Contains("Bed 1:") && family.Occupants(home).All(p => beds.Contains(p.Name)), "Report names all residents and their reserved native beds.");
        Check(roster == FamilyJson.Write(family) && VillageRequestRuntime.Count(actor.PersonalInventory, "Raspberry") == heldBefore, "Reading reports changes no saved property or private inventory.");
        Check(sharedInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 4 })), "Native shared pantry accepts four portions.");
        string after = HouseholdReport.Describe(actor);
        // After 4 raspberries go into the chest, the report must say 4 portions, not 11, which
        // would mean the 7 private berries were counted.
        Check(after.Contains("4 ready portions") && !after.Contains("We need edible food now"), "Shared food is reflected immediately without counting seven private berries.");

        CompanionConversation panel = plugin.GetComponent<CompanionConversation>();
        player.transform.position = actor.transform.position + Vector3.back;
        // Opening the panel and each button press is followed by a one-frame yield, so the UI is
        // built before it is searched.
        panel.Open(actor); yield return null;
        ConversationButton("How is your household doing?").onClick.Invoke(); yield return null;
        // Single throws unless exactly one text element contains the supply heading.
        TMP_Text supplies = GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>()
            .Single(t => t.text.Contains("Food I can use:"));
        Check(supplies.text.Contains("4 ready portions") && !supplies.isTextOverflowing,
            "Native conversation renders supply report without clipping.");
        ConversationSmoke.Capture(GameObject.Find("DynastiesConversation"), "dynasties-household-report.png");
        yield return new WaitForSeconds(.5f);
        string rosterBeforePlans = Roster();
        ConversationButton("What are your marriage and moving plans?").onClick.Invoke();
        yield return null;
        // The expected plans text is computed directly and must equal a rendered text element
        // exactly.
        string plans = CompanionWishes.HouseholdPlans(family, actor.Person);
        Check(GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>().Any(t =>
            t.text == plans && !t.isTextOverflowing), "Marriage and moving explanations render through native conversation without clipping.");
        Check(Roster() == rosterBeforePlans, "Discussing household plans changes no marriage, housing or property.");
        ConversationButton("Back to household supplies").onClick.Invoke();
        yield return null;
        ConversationButton("Who sleeps here?").onClick.Invoke();
        yield return null;
        Check(GameObject.Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>().Any(t =>
            t.text.Contains("Bed 1:") && t.text.Contains(actor.Person.Name)), "Named bed assignments open through native conversation buttons.");

        // Place a disposable approved plot over the occupied house and check that
        // repeated site and route failures pause it without consuming materials.
        panel.Close();
        // Only when the family has no longhouse, a temporary longhouse site is added at the home's
        // coordinates with one bed and one chest; it is removed after the plot tests.
        HouseholdSite fixtureSite = family.Longhouse == null ? new HouseholdSite {
            Name = "Retry fixture gathering place", Longhouse = true, X = home.X, Y = home.Y, Z = home.Z,
            Beds = { new HomeFixture { Key = "retry-fixture-bed" } }, Chest = new() { Key = "retry-fixture-chest" }
        } : null;
        if (fixtureSite != null) family.Homes.Add(fixtureSite);
        // The family home coordinates are pointed at the chosen home for the plot tests and
        // restored afterwards.
        float savedHomeX = family.HomeX, savedHomeY = family.HomeY, savedHomeZ = family.HomeZ;
        family.HomeX = home.X; family.HomeY = home.Y; family.HomeZ = home.Z;
        // Spawns a plot 12 units to the side, owned by the player and assigned to the actor. Its
        // target is set to the occupied home's position, so its footprint overlaps that house.
        var synthetic = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SettlerHomePlot"), stand + Vector3.right * 12f, Quaternion.identity);
        synthetic.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
        var syntheticPlot = synthetic.GetComponent<CottagePlot>(); var zdo = synthetic.GetComponent<ZNetView>().GetZDO();
        zdo.Set("dynasties.cottage.plot", Guid.NewGuid().ToString("N")); zdo.Set("cottage.approved", true);
        zdo.Set("cottage.a", actor.Person.Id); zdo.Set("cottage.x", Settlement.Position(home).x);
        zdo.Set("cottage.y", Settlement.Position(home).y); zdo.Set("cottage.z", Settlement.Position(home).z);
        // The actor's order, work flag and position are saved here and restored after the plot
        // tests.
        string previousOrder = actor.Person.Order; bool previousWorks = actor.Person.Works; Vector3 returnPosition = actor.transform.position;
        actor.Person.Order = "Home"; actor.Person.Works = true;
        actor.transform.position = synthetic.transform.position; Physics.SyncTransforms();
        // Forces midday (0.5) and clears the private night flag through reflection, so daytime
        // building rules apply.
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        typeof(EnvMan).GetField("s_isNight", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
        ItemDrop.ItemData heldWood = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 10 });
        synthetic.GetComponent<Container>().GetInventory().AddItem(heldWood);
        Check(syntheticPlot.CanBuild(actor) && syntheticPlot.SiteIssue(false).Contains("footprint overlaps"),
            "Disposable approved project reaches the real native occupied-house obstruction.");
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Resets the private _nextBuild timer to 0 before each attempt, so every Build call
            // really tries to build.
            typeof(CottagePlot).GetField("_nextBuild", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(syntheticPlot, 0f);
            Check(!syntheticPlot.Build(actor) && syntheticPlot.Progress == 0 &&
                synthetic.GetComponent<Container>().GetInventory().CountItems(heldWood.m_shared.m_name) == 10,
                "Unsafe site attempt consumes no construction materials or progress.");
            // Attempts 0 and 1 must leave the plot running; attempt 2 must pause it.
            Check(syntheticPlot.Paused == (attempt == 2), "Only the third repeated site failure pauses the project.");
        }
        Check(syntheticPlot.Problem.Contains("Repair the site") && zdo.GetString("cottage.blocked", "") == syntheticPlot.Problem,
            "Automatic pause records a persistent reason and recovery instructions.");
        // Blanking the private _problem field stands for a freshly created component, so Problem
        // must be read back from the saved "cottage.blocked" value.
        typeof(CottagePlot).GetField("_problem", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(syntheticPlot, "");
        Check(syntheticPlot.Problem.Contains("Repair the site"), "Recreated runtime status reads the saved construction blocker.");
        syntheticPlot.Pause();
        Check(!syntheticPlot.Paused && zdo.GetInt("cottage.failures", 0) == 0 && syntheticPlot.Problem == "",
            "Explicit resume clears the saved failure budget and reason.");
        double timeInside = family.PlayedSeconds;
        // The first two failed route checks fall inside the navigation grace period and must not
        // pause the plot or count as failures.
        Check(!syntheticPlot.InspectionRoute(false) && !syntheticPlot.Paused,
            "Invalid inspection-route outcome gets a sixty-second navigation grace period.");
        Check(!syntheticPlot.InspectionRoute(false) && !syntheticPlot.Paused && zdo.GetInt("cottage.failures", 0) == 0,
            "Waiting for navigation does not spend the repeated-failure budget.");
        // Moves played time 61 seconds ahead, past the 60-second grace, so route failures start to
        // count.
        family.PlayedSeconds = timeInside + 61;
        for (int attempt = 0; attempt < 3; attempt++) { syntheticPlot.InspectionRoute(false); Check(syntheticPlot.Paused == (attempt == 2), "After navigation grace, only the third repeated route failure pauses inspection."); }
        Check(zdo.GetString("cottage.blocked", "").Contains("Walking routes"), "Persistent inspection pause names the blocked walking routes.");
        // After the resume, a clear route must reset "cottage.routeSince" to a negative value.
        syntheticPlot.Pause(); Check(syntheticPlot.InspectionRoute(true) && !syntheticPlot.Paused && zdo.GetFloat("cottage.routeSince", -1) < 0,
            "Explicit resume and a clear route reset the inspection grace and failure budget.");
        family.PlayedSeconds = timeInside;
        actor.Person.Order = previousOrder; actor.Person.Works = previousWorks; actor.transform.position = returnPosition;
        // If no fixture existed, three recorded failures leave the plot paused, and the flag makes
        // the next process find it and check it at the start.
        if (!cleanupFixture)
        {
            syntheticPlot.RecordSiteFailure("Saved native obstruction fixture"); syntheticPlot.RecordSiteFailure("Saved native obstruction fixture"); syntheticPlot.RecordSiteFailure("Saved native obstruction fixture");
            zdo.Set("dynasties.retry.fixture", true);
        }
        else
        {
            foreach (var collider in synthetic.GetComponentsInChildren<Collider>()) collider.enabled = false;
            ZNetScene.instance.Destroy(synthetic);
        }
        if (fixtureSite != null) family.Homes.Remove(fixtureSite);
        family.HomeX = savedHomeX; family.HomeY = savedHomeY; family.HomeZ = savedHomeZ;

        // Uses the first fireplace within 10 units of the home; First throws if there is none.
        Fireplace fire = SceneIndex.Get<Fireplace>().First(f => f && Vector3.Distance(f.transform.position, Settlement.Position(home)) < 10f);
        ZDO fireZdo = fire.GetComponent<ZNetView>().GetZDO();
        // Saves the fuel, empties the fire and invokes the private UpdateFireplace through
        // Harmony's AccessTools, so the fireplace state refreshes before the report reads it. The
        // saved fuel is put back the same way.
        float fuel = fireZdo.GetFloat(ZDOVars.s_fuel, 0f); fireZdo.Set(ZDOVars.s_fuel, 0f);
        AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
        Check(HouseholdReport.Describe(actor).Contains("fires need fuel"), "Native empty fireplace appears in household fuel status.");
        fireZdo.Set(ZDOVars.s_fuel, fuel);
        AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
        // Replaces the chest and private inventories with the clones taken earlier; each add is
        // checked, so a full inventory fails the run.
        sharedInventory.RemoveAll();
        foreach (var original in preservedShared) Check(sharedInventory.AddItem(original), "Restore original shared item.");
        actor.PersonalInventory.RemoveAll();
        foreach (var original in preservedPersonal) Check(actor.PersonalInventory.AddItem(original), "Restore original private item.");
        // Saves the pack, validates and persists the family, then saves the player profile and the
        // world before the pass marker is written and the game quits.
        actor.SavePack(); family.Validate(); plugin.Persist(); Game.instance.SavePlayerProfile(true); ZNet.instance.Save(true, false, false);
        File.AppendAllText(report, "HOUSEHOLD_REPORT_PASSED\n");
        Application.Quit();
    }

    /// <summary>
    /// Returns the one button whose child text matches the label exactly. Single throws if there is
    /// none or more than one, and the lookup fails if the conversation object cannot be found.
    /// </summary>
    internal static Button ConversationButton(string name) =>
        GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>().Single(b =>
            b.GetComponentInChildren<TMP_Text>().text == name);
}

/*
 * Runs an in-game end-to-end test of the summoning altar and Valkyrie arrivals as a coroutine that
 * appends PASS lines to a report file beside the executable and throws on the first failed check.
 * Run has two phases that share state only through the saved world and family data and the report
 * file. The first pass builds fixtures, exercises the refusal and payment paths, both recruitment
 * routes, queued flights and player-household childbirth, then saves while a random arrival is
 * mid-flight and quits. A later reload pass finds that saved passenger, waits for its recovery,
 * checks that nothing replays, saves and quits. Capture renders a chosen object to a PNG with a
 * temporary camera.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace ZalvaTor;

internal static class ArrivalSmoke
{
    /// <summary>
    /// The first-run path truncates this file with WriteAllText and every Pass appends to it, so a
    /// reload run adds its lines after the first run's output.
    /// </summary>
    static string Report =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-arrival-test.txt");

    /// <summary>
    /// The thrown exception ends the coroutine at the failing check, so the later checks, the saves
    /// and the Application.Quit calls are skipped.
    /// </summary>
    static void Require(bool ok, string why)
    {
        if (!ok) throw new Exception("Arrival: " + why);
    }

    /// <summary>
    /// AppendAllText creates the report if it does not exist yet, so a PASS line is never lost even
    /// when the header was not written.
    /// </summary>
    static void Pass(string text)
    {
        File.AppendAllText(Report, "PASS " + text + "\n");
    }

    /// <summary>
    /// The reload branch is taken only when reload is true and the loaded family already holds a
    /// resident named "Interrupted Arrival"; in every other case the full first-run sequence runs.
    /// </summary>
    internal static IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance;
        var f = plugin.Family;
        var player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        plugin.Panel = false;
        var arrival = plugin.GetComponent<SummonArrival>();

        // End-to-end reload contract: re-read the family world, recover the
        // interrupted passenger once, complete it, and do not replay
        // completed arrivals.
        if (reload &&
            f.Residents.Any(p => p.Name == "Interrupted Arrival"))
        {
            // Polls once per frame for up to 15 seconds of game time until no resident is still
            // pending; on timeout the loop simply exits and the Require below reports the failure.
            var until = Time.time + 15f;
            while (f.Residents.Any(p => p.ArrivalPending) &&
                   Time.time < until)
                yield return null;
            // Single throws if the name is absent or appears more than once, which also stops the
            // run.
            var recovered =
                f.Residents.Single(p => p.Name == "Interrupted Arrival");
            Require(!recovered.ArrivalPending && !recovered.ArrivalStarted &&
                    plugin.Actors.ContainsKey(recovered.Id),
                "Interrupted passenger was not recovered.");
            // The cooldown was started by the random offering just before the save, so it must
            // still lie ahead of WorldDays after the restart.
            Require(f.NextOfferingDay > plugin.WorldDays,
                "Recruitment cooldown expired during process restart.");
            Require(
                !arrival.Flying &&
                SummonAltar.Selected() != null,
                "Recovery replayed a flight or lost saved altar.");
            // A height above the saved altar height plus 5 units means the actor was rebuilt at
            // flight altitude rather than on the ground.
            Require(
                plugin.Actors[recovered.Id].transform.position.y <
                f.SummonAltarY + 5f,
                "Passenger restored in midair.");
            Require(
                f.Residents.Count(p => p.Name == "Arrival One") == 1 &&
                f.Residents.Count(p => p.Name == "Arrival Two") == 1,
                "Completed arrivals duplicated.");
            Pass("Fresh process restores custom altar and one grounded " +
                "interrupted passenger; completed arrivals do not " +
                "replay. DYNASTIES_ARRIVAL_RELOAD_PASSED");
            // Plugin data is persisted before the profile and world saves so that the world save
            // includes the current family state, and a two-second wait passes before quitting.
            plugin.Persist();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(2f);
            Application.Quit();
            yield break;
        }

        // Truncates any earlier report, including one left by a previous reload run.
        File.WriteAllText(Report,
            "Altar and Valkyrie integration started.\n");
        // Pins the environment clock to a fixed time of day for the rest of the session.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.35f;

        Require(ZNetScene.instance.GetPrefab(
            "Dynasties_SummonAltar") != null, "Altar prefab not registered.");
        // Exactly one matching entry on the hammer's build list proves the altar piece was added
        // once and not on every registration pass.
        Require(ObjectDB.instance.GetItemPrefab("Hammer")
            .GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
            .m_pieces.Count(p => p && p.name == "Dynasties_SummonAltar") == 1,
            "Hammer altar missing or duplicated.");
        Vector3 site;
        // TryLanding looks for a clear site near the player; the player and the plugin home are
        // moved there so every later fixture is placed relative to it.
        Require(SummonAltar.TryLanding(
            player.transform.position, out site), "No initial test clearing.");
        player.transform.position = site;
        plugin.SetHome();

        // The altar is spawned 2 units in front of the site and given the local player as creator,
        // using a default platform id.
        var go = UnityEngine.Object.Instantiate(
            ZNetScene.instance.GetPrefab("Dynasties_SummonAltar"),
            site + Vector3.forward * 2f, Quaternion.identity);
        go.GetComponent<Piece>().SetCreator(player.GetPlayerID(),
            default(Splatform.PlatformUserID));
        var altar = go.GetComponent<SummonAltar>();
        // One frame lets the new object initialize, and SyncTransforms makes its colliders visible
        // to physics queries before Designate runs.
        yield return null;
        Physics.SyncTransforms();
        altar.Designate();
        plugin.Persist();
        // A PrivateArea component would mean the altar still behaves as a ward; Selected must
        // return this altar after designation.
        Require(go.GetComponent<PrivateArea>() == null &&
                SummonAltar.Selected() == altar,
            "Altar retained ward behavior or failed designation.");
        // The recipe must have three requirements whose amounts add up to 20.
        var resources = go.GetComponent<Piece>().m_resources;
        Require(resources.Length == 3 &&
                resources.Sum(c => c.m_amount) == 20,
            "Altar recipe incorrect.");
        Pass("Custom hammer piece registered once, early-material recipe " +
             "and persistent designation; no ward controller.");

        // With nothing overhead this call must succeed; it throws InvalidOperationException when
        // the arrival point is unusable.
        SummonAltar.RequireArrivalPoint();
        // A 25 by 25 slab placed 3 units above the altar roofs the landing area, and
        // SyncTransforms lets the next query see it without waiting for a physics step.
        var obstruction = new GameObject("Arrival obstruction test");
        obstruction.transform.position = altar.transform.position +
            Vector3.up * 3f;
        obstruction.AddComponent<BoxCollider>().size =
            new Vector3(25f, 1f, 25f);
        Physics.SyncTransforms();
        bool refused = false;
        try
        {
            SummonAltar.RequireArrivalPoint();
        }
        catch (InvalidOperationException)
        {
            refused = true;
        }
        Require(refused, "Covered landing area accepted a summon.");
        UnityEngine.Object.DestroyImmediate(obstruction);
        Physics.SyncTransforms();
        Pass("A covered landing clearing refuses new summons.");

        // BuildHome is a non-public method on SettlementSmoke, so it is reached by reflection; the
        // house is built 15 units to the right of the site.
        var home = (HouseholdSite)AccessTools.Method(
                typeof(SettlementSmoke), "BuildHome")
            .Invoke(null, new object[]
                { "Arrival Longhouse", site + Vector3.right * 15f, 4, true });
        yield return null;
        // Forget is called after every change to homes or beds and before Status or an offer is
        // checked; the home storage survey is renewed too, so the new chests are classified.
        Settlement.Forget();
        FamilyHome.Forget(); PlayerHomeStorage.Invalidate();
        Require(Settlement.Status(home) == "",
            "Test longhouse invalid: " + Settlement.Status(home));
        f.Designate(home);
        f.Active.Age = 24;
        // Each recipe item is stocked at four times its amount, enough for several paid offerings
        // during the test.
        foreach (var item in Offering.Recipe)
        {
            var material = FamilyGear.Build(
                new GearSlot { Prefab = item.Item1 });
            material.m_stack = item.Item2 * 4;
            Require(player.GetInventory().AddItem(material),
                "Cannot add offering fixture " + item.Item1);
        }
        // CountItems matches on the shared item name, so the trophy's name token is read from its
        // prefab; later checks expect each paid offering to remove exactly one.
        var trophyName = ObjectDB.instance.GetItemPrefab("TrophyDeer")
            .GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        var countBefore = player.GetInventory().CountItems(
            trophyName);
        var peopleBefore = f.People.Count;
        // Pointing the altar key at a nonexistent altar must make Offer throw before anything is
        // charged; NextOfferingDay staying 0 shows no cooldown began. The real key is restored
        // right after.
        var altarValue = f.SummonAltarKey;
        f.SummonAltarKey = "missing";
        bool missingAltarRefused = false;
        try { plugin.Offer(); }
        catch (InvalidOperationException) { missingAltarRefused = true; }
        Require(missingAltarRefused &&
                f.People.Count == peopleBefore &&
                player.GetInventory().CountItems(trophyName) == countBefore &&
                f.NextOfferingDay == 0,
            "Missing altar consumed an offering or started cooldown.");
        f.SummonAltarKey = altarValue;
        // Disabling one bed and clearing the settlement cache makes the home invalid, so Offer
        // must refuse before taking payment.
        var bedForRefusal = Settlement.ResolveBed(home.Beds[0]);
        bedForRefusal.gameObject.SetActive(false);
        Settlement.Forget();
        bool refusedBeforePayment = false;
        try { plugin.Offer(); }
        catch (InvalidOperationException) { refusedBeforePayment = true; }
        Require(refusedBeforePayment && f.People.Count == peopleBefore &&
                player.GetInventory().CountItems(trophyName) == countBefore &&
                f.NextOfferingDay == 0,
            "Invalid housing consumed an offering.");
        bedForRefusal.gameObject.SetActive(true);
        Settlement.Forget();
        // Offer(1) asks for model 1; the single Candidate resident is the queued arrival, which
        // must hold a reserved bed and still be pending.
        plugin.Offer(1);
        var planned = f.Residents.Single(p => p.Candidate);
        planned.Name = "Arrival One";
        planned.Works = false;
        Require(player.GetInventory().CountItems(trophyName) ==
                countBefore - 1 && planned.ArrivalPending &&
                planned.Model == 1 && planned.BedKey != "",
            "Paid offering did not reserve a bed and queue the requested " +
            "woman.");
        // Welcome is the second recruitment path; because Offer just started the shared cooldown,
        // it must throw without adding anyone or charging.
        bool revisitRefused = false;
        try { Settlement.Welcome(); }
        catch (InvalidOperationException) { revisitRefused = true; }
        Require(revisitRefused && f.People.Count == peopleBefore + 1 &&
                player.GetInventory().CountItems(trophyName) ==
                countBefore - 1,
            "Settler bypassed the shared cooldown.");
        // A write-then-read round trip through FamilyJson must keep the cooldown day.
        Require(FamilyJson.Read(FamilyJson.Write(f, false))
                    .NextOfferingDay == f.NextOfferingDay,
            "Offering cooldown lost on save.");
        // Clearing the cooldown lets Welcome run; the newest resident is its settler, which must
        // be a different person on a different bed and cost a second trophy.
        f.NextOfferingDay = 0;
        Settlement.Welcome();
        var settler = f.Residents.Last();
        settler.Name = "Arrival Two";
        settler.Works = false;
        Require(!ReferenceEquals(settler, planned) &&
                settler.ArrivalPending && settler.Model == 0 &&
                settler.BedKey != planned.BedKey &&
                player.GetInventory().CountItems(trophyName) ==
                countBefore - 2,
            "Settler did not pay the same offering and reserve a separate " +
            "bed.");
        // With a bed disabled again, the non-public Begin is invoked directly; the passenger must
        // stay pending and unstarted, with no flight and no actor.
        bedForRefusal.gameObject.SetActive(false);
        Settlement.Forget();
        AccessTools.Method(typeof(SummonArrival), "Begin")
            .Invoke(arrival, new object[] { planned });
        Require(planned.ArrivalPending && !planned.ArrivalStarted &&
                !arrival.Flying &&
                !plugin.Actors.ContainsKey(planned.Id),
            "Damaged housing released a pending companion.");
        bedForRefusal.gameObject.SetActive(true);
        Settlement.Forget();
        Pass("Both recruitment paths pay once, reserve distinct beds, " +
             "respect shared saved cooldown and wait for repaired housing. " +
             "Failed requests cost nothing.");

        // RefreshActors must not build actors for residents that are still waiting for their
        // arrival.
        plugin.Persist();
        plugin.RefreshActors();
        Require(!plugin.Actors.ContainsKey(planned.Id) &&
                !plugin.Actors.ContainsKey(settler.Id),
            "Queued passengers spawned prematurely.");
        // A 200 by 200 slab 40 units above the passenger's saved ground point blocks the approach
        // path, while ClearLanding at ground level must still pass.
        var approachBlocker = new GameObject(
            "Arrival approach obstruction test");
        approachBlocker.transform.position = new Vector3(
            planned.X, planned.Y + 40f, planned.Z);
        approachBlocker.AddComponent<BoxCollider>().size =
            new Vector3(200f, 1f, 200f);
        Physics.SyncTransforms();
        Require(SummonAltar.ClearLanding(
                new Vector3(planned.X, planned.Y, planned.Z)),
            "Approach fixture also blocked landing.");
        AccessTools.Method(typeof(SummonArrival), "Begin")
            .Invoke(arrival, new object[] { planned });
        Require(planned.ArrivalPending && !planned.ArrivalStarted &&
                !arrival.Flying &&
                !plugin.Actors.ContainsKey(planned.Id),
            "Blocked approach skipped the flight or left a passenger " +
            "behind.");
        // A save round trip must show pending but not started, so a reload would requeue this
        // passenger instead of treating it as an interrupted flight.
        var savedBeforeLateDespawn = FamilyJson.Read(
            FamilyJson.Write(f, false)).People.Single(
            p => p.Id == planned.Id);
        Require(savedBeforeLateDespawn.ArrivalPending &&
                !savedBeforeLateDespawn.ArrivalStarted,
            "Blocked approach would be treated as an interrupted flight " +
            "after reload.");
        UnityEngine.Object.DestroyImmediate(approachBlocker);
        Physics.SyncTransforms();
        Pass("Blocked approaches retain the queued invitation and " +
             "unstarted save state without spawning a grounded companion.");

        // Records the player's position and the Valkyrie instance, then gives the arrival
        // component six seconds to start a flight on its own.
        var playerStart = player.transform.position;
        var originalValkyrie = Valkyrie.m_instance;
        yield return new WaitForSeconds(6f);
        // Only the first queued passenger may be in the air while the settler has no actor, which
        // shows flights run one at a time.
        Require(arrival.Flying && arrival.Passenger?.Person == planned &&
                !plugin.Actors.ContainsKey(settler.Id),
            "Flights not serialized.");
        Require(!player.InIntro() &&
                Valkyrie.m_instance == originalValkyrie &&
                Vector3.Distance(playerStart, player.transform.position) <
                    2f,
            "NPC flight touched player intro or position.");
        Require(arrival.Bird.GetComponent<Valkyrie>() == null &&
                !arrival.Passenger.Body.enabled,
            "Native intro controller or passenger movement active.");
        // The saved Y must stay within 5 units of the site while the carried body is more than 10
        // units above it, so persistence keeps the ground point instead of following the visual.
        Require(planned.Y < site.y + 5f &&
                arrival.Passenger.transform.position.y > planned.Y + 10f,
            "Saved position followed airborne visual.");
        yield return new WaitForSeconds(4f);
        Capture(arrival.Bird, "dynasties-arrival-flight.png");
        Pass("First passenger visibly carried; second waits; player " +
             "controls/position and durable ground position untouched.");

        // Waits up to 45 seconds for both passengers to land and the flight to end.
        float deadline = Time.time + 45f;
        while ((planned.ArrivalPending || settler.ArrivalPending ||
                arrival.Flying) && Time.time < deadline) yield return null;
        Require(!planned.ArrivalPending && !settler.ArrivalPending &&
                !arrival.Flying, "Flight queue did not finish.");
        Require(plugin.Actors[planned.Id].Body.enabled &&
                !plugin.Actors[planned.Id].GetComponent<Rigidbody>()
                    .isKinematic, "Passenger physics not restored.");
        // The `a &&` test skips destroyed actors; exactly two actors must point at the two
        // passengers.
        Require(plugin.Actors.Values.Count(a => a &&
                (ReferenceEquals(a.Person, planned) ||
                 ReferenceEquals(a.Person, settler))) == 2,
            "Missing or duplicate landed companions.");
        Capture(go, "dynasties-arrival-altar.png");
        Pass("Two queued Valkyries release exactly two companions and fly " +
             "away; physics and home routines resume.");
        // Capturing state, despawning, removing and refreshing rebuilds the actor the normal way,
        // and the rebuilt resident must not fly in again.
        plugin.Actors[planned.Id].CaptureState();
        plugin.Actors[planned.Id].Despawn();
        plugin.Actors.Remove(planned.Id);
        plugin.RefreshActors();
        yield return null;
        Require(plugin.Actors.ContainsKey(planned.Id) &&
                !arrival.Flying,
            "Recreated resident replayed arrival.");
        Pass("Normal actor reconstruction does not replay the " +
             "introduction.");

        planned.Affection = 60;
        f.Marry(planned);
        // A second house, 15 units to the left of the site, becomes the player household shared by
        // the active member and the married passenger.
        var familyHome = (HouseholdSite)AccessTools.Method(
                typeof(SettlementSmoke), "BuildHome")
            .Invoke(null, new object[]
                { "Arrival Family Home", site - Vector3.right * 15f, 3,
                  false });
        yield return null;
        Settlement.Forget(); PlayerHomeStorage.Invalidate();
        Require(Settlement.Status(familyHome) == "",
            "Family-home fixture invalid.");
        f.Designate(familyHome);
        Require(f.ClaimHome(familyHome, f.Active, planned),
            "Player household could not claim its home.");
        // Giving one bed a player owner through its ZDO must neither invalidate the home nor let
        // BedFor hand that bed to the passenger.
        var playerBed = Settlement.ResolveBed(familyHome.Beds[1]);
        playerBed.GetComponent<ZNetView>().GetZDO()
            .Set(ZDOVars.s_owner, player.GetPlayerID());
        Require(Settlement.Status(familyHome) == "" &&
                Settlement.BedFor(planned) != playerBed,
            "Player-claimed family bed invalidated housing or was assigned " +
            "to a companion.");
        // A second player-owned bed must not count as a nursery; after the owner is cleared and
        // the bed removed, readiness must name the missing spare bed, and once the bed is back it
        // must name food.
        var nursery = familyHome.Beds[2];
        var nurseryView = Settlement.ResolveBed(nursery)
            .GetComponent<ZNetView>();
        nurseryView.GetZDO().Set(ZDOVars.s_owner, player.GetPlayerID());
        Require(Settlement.PlayerChildReadiness() != "",
            "A second player-claimed bed counted as a nursery.");
        nurseryView.GetZDO().Set(ZDOVars.s_owner, 0L);
        familyHome.Beds.RemoveAt(2);
        Require(Settlement.PlayerChildReadiness().Contains("spare bed"),
            "Player bypassed nursery requirement.");
        familyHome.Beds.Add(nursery);
        Require(Settlement.PlayerChildReadiness().Contains("food"),
            "Player bypassed stocked household food.");
        // Ten raspberries in the home chest supply the stocked food that readiness asks for.
        var foodItem = FamilyGear.Build(
            new GearSlot { Prefab = "Raspberry" });
        foodItem.m_stack = 10;
        Require(Settlement.Chest(familyHome).GetInventory()
                    .AddItem(foodItem),
            "Could not stock family fixture.");
        // The player and the spouse's actor are placed at the home, one unit apart, before the
        // pregnancy is planned.
        player.transform.position = Settlement.Position(familyHome);
        plugin.Actors[planned.Id].transform.position =
            player.transform.position + Vector3.right;
        Settlement.PlanPlayerChild();
        Require(f.ExpectedChildren(familyHome) == 1 &&
                f.PregnancyHome == familyHome.Id,
            "Player nursery not reserved.");
        bool duplicateRefused = false;
        // The household UI path PlanChild must refuse once PlanPlayerChild has reserved the
        // nursery.
        try { Settlement.PlanChild(familyHome); }
        catch (InvalidOperationException) { duplicateRefused = true; }
        Require(duplicateRefused,
            "Household UI duplicated the player's pregnancy.");
        // Ticking to the birth day must yield a child tied to this household and set the
        // next-child day past the last day, so readiness is refused immediately afterwards.
        var born = f.Tick(1, f.BirthDay, plugin.DaysPerYear.Value);
        Require(born != null && born.HouseholdId == familyHome.Id &&
                f.Active.NextChildDay > f.LastDay,
            "Player birth lost household or recovery.");
        Require(Settlement.PlayerChildReadiness() != "",
            "Immediate repeat pregnancy accepted.");
        player.transform.position = site;
        Pass("Player household requires its own nursery and stocked food; " +
             "both pregnancy entry points share reservations, and childbirth " +
             "starts recovery.");

        // Two frames let the opened altar panel lay out before it is captured at 1280 by 800.
        plugin.GetComponent<FamilyPanel>().OpenAltar(altar);
        yield return null;
        yield return null;
        SettlementSmoke.CapturePanel(plugin,
            "dynasties-arrival-panel.png",
            "Summoning altar", 1280, 800);
        plugin.Panel = false;
        f.NextOfferingDay = 0;
        // Offer(-1, false) picks the model at random, so the check allows either 0 or 1; the
        // cooldown is cleared first so the offer is accepted.
        plugin.Offer(-1, false);
        var interrupted = f.Residents.Last();
        interrupted.Name = "Interrupted Arrival";
        interrupted.Works = false;
        Require(interrupted.Model == 0 || interrupted.Model == 1,
            "Random arrival has an invalid model.");
        // After two seconds the passenger must be started, still pending and in the air; the saves
        // and the backup are written in that state for the reload pass to recover.
        yield return new WaitForSeconds(2f);
        Require(interrupted.ArrivalStarted && interrupted.ArrivalPending &&
                arrival.Flying, "Interrupted-flight setup failed.");
        plugin.Persist();
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        plugin.SaveBackup();
        Pass("Saved a mid-flight passenger with a ground recovery position. " +
             "DYNASTIES_ARRIVAL_FIRST_PASSED");
        yield return new WaitForSeconds(2f);
        Application.Quit();
    }

    /// <summary>
    /// The frame covers the combined bounds of every enabled mesh and skinned mesh renderer under
    /// the target; with no such renderer, indexing the first element throws.
    /// </summary>
    static void Capture(GameObject target, string name)
    {
        var renderers = target.GetComponentsInChildren<Renderer>()
            .Where(r => r.enabled && (r is MeshRenderer ||
                                      r is SkinnedMeshRenderer)).ToArray();
        var bounds = renderers[0].bounds;
        foreach (var r in renderers.Skip(1)) bounds.Encapsulate(r.bounds);
        var camera = new GameObject(
            "Dynasties Arrival Test Camera").AddComponent<Camera>();
        // The camera copies the main camera's settings but is disabled, so it renders only when
        // Render is called below.
        camera.CopyFrom(Camera.main);
        camera.enabled = false;
        // Distance is 0.8 times the bounds diagonal, with at least 5 units: a diagonal of 5 gives
        // 4, raised to 5, while a diagonal of 10 gives 8.
        float distance = Mathf.Max(5f, bounds.size.magnitude * 0.8f);
        // The camera sits along the normalized (1, 0.3, -1) direction from the center and looks at
        // a point one unit below it.
        camera.transform.position = bounds.center +
            new Vector3(1f, 0.3f, -1f).normalized * distance;
        camera.transform.LookAt(bounds.center - Vector3.up);
        var target2 = new RenderTexture(1280, 800, 24);
        camera.targetTexture = target2;
        camera.Render();
        // ReadPixels copies from the active render texture, so the off-screen target is made
        // active for the read and the previous one is restored afterwards.
        var previous = RenderTexture.active;
        RenderTexture.active = target2;
        var texture = new Texture2D(1280, 800,
            TextureFormat.RGB24, false);
        texture.ReadPixels(new Rect(0, 0, 1280, 800), 0, 0);
        texture.Apply();
        File.WriteAllBytes(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, name),
            texture.EncodeToPNG());
        RenderTexture.active = previous;
        camera.targetTexture = null;
        target2.Release();
        UnityEngine.Object.Destroy(texture);
        UnityEngine.Object.Destroy(target2);
        UnityEngine.Object.Destroy(camera.gameObject);
    }
}

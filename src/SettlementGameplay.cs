/*
 * Holds the saved household records (placed fixtures, home sites, companion bonds, pregnancies),
 * the rules settlers use to choose their own daily work, and a two-phase settlement integration
 * test. SettlerAgency gates every choice through Eligible. Decide then picks a WorkPriority and
 * Intention from SettlerWorkOptions at most once per 60 played seconds. SettlementSmoke.Run is a
 * coroutine. Its first run builds roofed test homes, drives courtship, marriage, move-in and an
 * approved pregnancy, captures the panel, saves and quits. A later run with reload set checks the
 * restored state and delivers the child exactly once. The nested Harmony prefix stops wear on
 * test-tagged pieces only while a test command-line flag is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.UI;
using Object=UnityEngine.Object;
using TMPro;

namespace ZalvaTor;

/// <summary>
/// A saved reference to one placed piece: Key is compared against Settlement.Key of live objects,
/// and an empty Key means no piece is referenced.
/// </summary>
[Serializable]
public sealed class HomeFixture
{
    public string Key = "";
    public float X, Y, Z;
}

[Serializable]
public sealed class HouseholdSite
{
    /// <summary>
    /// A new site gets a 32-character hex id without dashes ("N" format); residents point at it
    /// through Person.HouseholdId, as the smoke test checks after move-in and birth.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public string Name = "";
    public bool Longhouse, Starter;
    public VillageAccessPlan Access;
    /// <summary>Blank means this is the founding village.</summary>
    public string IndependentVillage = "";
    /// <summary>Natural growth becomes eligible after sustained room, food and beds.</summary>
    public double NextGrowthDay;
    public double GrowthReadySince = -1d;
    /// <summary>Blockers reported on the most recent natural growth evaluation.</summary>
    public string GrowthStatus = "";
    public List<HomeFixture> Beds = new();
    public HomeFixture Chest = new();
    /// <summary>All marked household storage. Chest remains a fall-back for old saves.</summary>
    public List<HomeFixture> Chests = new();

    /// <summary>
    /// Chests wins whenever it has entries; the property pattern also treats a null list as empty.
    /// For example, empty Chests and Chest.Key "k" yield a one-element array, while a null Chest or
    /// an empty Key yields an empty sequence.
    /// </summary>
    public IEnumerable<HomeFixture> Storage =>
        Chests is { Count: > 0 } ? Chests :
        Chest != null && Chest.Key != "" ? new[] { Chest } :
        Enumerable.Empty<HomeFixture>();

    public float X;
    public float Y;
    public float Z;
}

/// <summary>
/// In the smoke test one nearby encounter leaves Meetings at 1, and repeated Socialize calls
/// eventually set Proposed, which ApproveMarriage consumes.
/// </summary>
[Serializable]
public sealed class CompanionBond
{
    public string A = "";
    public string B = "";
    public int Affection;
    public int Meetings;
    public double NextMeeting;
    public double ProposalAfter;
    public bool Proposed;
}

/// <summary>
/// The smoke test sets Due to the family's LastDay to make the next TickHouseholds deliver this
/// pregnancy.
/// </summary>
[Serializable]
public sealed class HouseholdPregnancy
{
    public string Mother = "";
    public string Father = "";
    public string Home = "";
    public double Due;
    public double RecoveryDays = 2d;
}

/// <summary>Global resident-agency choices saved on each settler. Per-settler toggles retain ownership.</summary>
internal sealed class SettlerWorkOptions
{
    /// <summary>
    /// FoodShort outranks every other flag in Decide; Contract holds a priority name, and an empty
    /// Contract means no paid work is offered.
    /// </summary>
    internal bool FoodShort, Forage, Wood, Stone, Flint, Logging, Mining, Hunting,
        Farming;
    internal string Contract = "";
}

/// <summary>Small, explicit work choices for settlers who were told to decide their own daily labor.</summary>
internal static class SettlerAgency
{
    /// <summary>Grant the agency upgrade forward without overwriting settings the player already applied.</summary>
    internal static bool EnableDefault(FamilyState f, Person p, float elderAge)
    {
        // WorkChoiceSet makes this a one-time upgrade. Only a settler still on the "General"
        // priority is switched to independent work, so a specific priority chosen by the player
        // stays in control.
        if (p.WorkChoiceSet || !Eligible(f, p, elderAge) || !p.Works || p.Order != "Home") return false;
        p.WorkChoiceSet = true;
        if (p.WorkPriority == "General") p.IndependentWork = true;
        return true;
    }

    /// <summary>
    /// Admits adults from 18 inclusive up to elderAge exclusive who live on the home island (empty
    /// IslandId), are alive, settled, not recovering and not in the player's own household.
    /// </summary>
    internal static bool Eligible(FamilyState f, Person p, float elderAge) =>
        f.Residents.Contains(p) && p.IslandId == "" && !p.BuildingHome && p.Alive &&
        !p.ArrivalPending && !p.Candidate && p.Age >= 18f && p.Age < elderAge &&
        p.RecoverySeconds <= 0f && !f.PlayerHouseholdMember(p);

    /// <summary>Take a short deliberate pause from visible labor, roughly once per five played minutes.</summary>
    internal static bool SocialBreak(FamilyState f, Person p, float elderAge, bool available)
    {
        if (!available || !Eligible(f, p, elderAge) || p.Order != "Home" || !p.Works) return false;
        // Zero means no break has been scheduled yet, so the first qualifying call only schedules
        // one. Example: at 1000 played seconds the next break is set for 1300. A call at 1300
        // starts a break until 1330 and moves the next one to 1600.
        if (p.NextSocialBreak == 0d)
        {
            p.NextSocialBreak = f.PlayedSeconds + 300d;
            return false;
        }
        // The running-break check comes before the schedule check, so every call inside the
        // 30-second window keeps reporting true.
        if (f.PlayedSeconds < p.SocialBreakUntil) return true;
        if (f.PlayedSeconds < p.NextSocialBreak) return false;
        p.SocialBreakUntil = f.PlayedSeconds + 30d;
        p.NextSocialBreak = f.PlayedSeconds + 300d;
        return true;
    }

    internal static bool Decide(FamilyState f, Person p, SettlerWorkOptions options,
        float elderAge)
    {
        // Work is not re-decided for a settler holding an accepted board request. The
        // player-facing guards are repeated here so Decide is safe to call on anyone.
        if (!p.IndependentWork || !p.Works || p.Order != "Home" ||
            !Eligible(f, p, elderAge) ||
            f.PlayedSeconds < p.NextWorkDecision ||
            f.Requests.Any(q => q.State == "Accepted" && q.Worker == p.Id)) return false;
        // Sets the throttle before deciding, so a decision that changes nothing still waits 60
        // played seconds.
        p.NextWorkDecision = f.PlayedSeconds + 60d;
        ResidentCareers.Credit(f, p);
        string preferred = ResidentCareers.PreferredRole(p.Career, options);
        string priority = "General", intention = "Looking for suitable work";
        // The if/else chain fixes precedence: food shortage, posted contract, preferred trade,
        // hunting for bold settlers, then logging, mining, foraging and loose wood, stone and
        // flint. With no flag set, "General" is kept.
        if (options.FoodShort && options.Forage) { priority = "Forage"; intention = "Gathering food before looking for paid work"; }
        else if (options.FoodShort) { priority = "General"; intention = "Looking after food and shelter first"; }
        else if (options.Contract != "") { priority = options.Contract; intention = "Looking for paid work on the village board"; }
        else if (preferred != "") { priority = preferred; intention = "Choosing suitable " + ResidentCareers.Label(p.Career.PreferredTrade) + " work that I prefer"; }
        else if (p.Temperament == "Bold" && options.Hunting) { priority = "Hunt"; intention = "Hunting food for my household"; }
        else if (options.Logging) { priority = "Woodcutter"; intention = "Supplying timber from marked work sites"; }
        else if (options.Mining) { priority = "Stonecutter"; intention = "Supplying stone from marked work sites"; }
        else if (options.Forage) { priority = "Forage"; intention = "Gathering household food"; }
        else if (options.Wood) { priority = "Wood"; intention = "Collecting loose wood"; }
        else if (options.Stone) { priority = "Stone"; intention = "Collecting loose stone"; }
        else if (options.Flint) { priority = "Flint"; intention = "Collecting loose flint"; }
        // While a contract is posted, an existing Reason is kept. Otherwise the intention is
        // written with a note about the preferred trade when none applied and food is not short.
        if (options.Contract == "" || p.Career.Reason == "")
            p.Career.Reason = intention + (preferred == "" && !options.FoodShort ? "; no suitable reachable work in my preferred trade is available." : ".");
        // The result tells the caller whether priority or intention actually changed, not merely
        // whether a decision ran.
        bool changed = p.WorkPriority != priority || p.Intention != intention;
        p.WorkPriority = priority;
        p.Intention = intention;
        return changed;
    }
}

internal static class SettlementSmoke
{
    /// <summary>
    /// Every PASS line and reload diagnostic is appended to this one report in the game root. The
    /// first phase recreates it with WriteAllText.
    /// </summary>
    private static string Report =>
        Path.Combine(BepInEx.Paths.GameRootPath, "dynasties-settlement-test.txt");

    /// <summary>
    /// DoesNotReturnIf(false) lets nullable flow analysis treat the tested condition as true after
    /// the call.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool test, string message)
    {
        if (!test) throw new Exception(message);
    }

    private static void Pass(string message) => File.AppendAllText(Report, "PASS " + message + "\n");

    private static GameObject Build(string prefab, Vector3 at)
    {
        GameObject gameObject = Object.Instantiate(
            ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        // The piece is credited to the local player as creator, matching a player-built piece.
        gameObject.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer.GetPlayerID(),
            default);
        // A disposable smoke-test fixture is role-tagged; normal builds remain
        // vanilla and are matched to FamilyState by native tag and position.
        gameObject.GetComponent<ZNetView>().GetZDO()
            .Set("DynastiesSettlementFixture", true);
        // The WearNTear component is disabled as well, alongside the FixtureWear prefix that
        // checks the same ZDO tag.
        var wear = gameObject.GetComponent<WearNTear>();
        if (wear) wear.enabled = false;
        return gameObject;
    }

    /// <summary>
    /// Lays a 5 by 5 roof grid at height 3 from -4 to 4 in steps of 2. Beds go in rows of three:
    /// bed 0 at (-2,0,-2), bed 3 at (-2,0,0), bed 5 at (2,0,0). The chest sits at (2,0,2), clear of
    /// up to six beds.
    /// </summary>
    private static HouseholdSite BuildHome(string name, Vector3 at, int beds, bool longhouse)
    {
        // Falls back to "wood_roof" when the scene has no "wood_roof_45" prefab.
        string roof = ZNetScene.instance.GetPrefab("wood_roof_45") ? "wood_roof_45" : "wood_roof";
        for (int x = -4; x <= 4; x += 2)
        for (int z = -4; z <= 4; z += 2) Build(roof, at + new Vector3(x, 3f, z));
        var site = new HouseholdSite { Name = name, Longhouse = longhouse,
            X = at.x, Y = at.y, Z = at.z };
        for (int i = 0; i < beds; i++)
        {
            var bed = Build("bed", at + new Vector3(-2f + (i % 3) * 2f, 0f, -2f + (i / 3) * 2f))
                .GetComponent<Bed>();
            site.Beds.Add(Settlement.Fixture(bed));
        }
        var chest = Build("piece_chest_wood", at + new Vector3(2f, 0f, 2f))
            .GetComponent<Container>();
        site.Chest = Settlement.Fixture(chest);
        return site;
    }

    /// <summary>
    /// Reads FamilyPanel's private _root by reflection and renders it off-screen to a PNG. It fails
    /// when the panel is closed or the heading text is not shown.
    /// </summary>
    internal static void CapturePanel(DynastyPlugin plugin,
        string fileName = "dynasties-settlement.png", string heading = "Homes",
        int width = 1280, int height = 800)
    {
        var root = NativeFixture.Require(
            typeof(FamilyPanel).GetField("_root",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic).GetValue(
                    plugin.GetComponent<FamilyPanel>()) as GameObject,
            "settlement panel root");
        Require(root != null && root && root.activeSelf, "F6 panel did not open.");
        Require(root.GetComponentsInChildren<TMP_Text>().Any(t => t.text == heading),
            "Settlement controls did not render.");
        var canvas = root.GetComponent<Canvas>();
        var cameraObject = new GameObject("Settlement test capture camera");
        var camera = cameraObject.AddComponent<Camera>();
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.black;
        // int.MinValue sets only bit 31, so the camera sees just the panel objects moved to layer
        // 31 below.
        camera.cullingMask = int.MinValue;
        camera.nearClipPlane = 0.1f;
        camera.farClipPlane = 10f;
        // Original layers are captured in the same order as transforms so the finally block can
        // restore each one by index.
        var transforms = root.GetComponentsInChildren<Transform>(true);
        var layers = transforms.Select(t => t.gameObject.layer).ToArray();
        var target = new RenderTexture(width, height, 24);
        var image = new Texture2D(width, height, TextureFormat.RGB24, false);
        var oldTarget = RenderTexture.active;
        try
        {
            // Preserve component references. Only change the visual presentation
            // context instead of rebuilding the panel schema for documentation.
            foreach (var transform in transforms) transform.gameObject.layer = 31;
            camera.targetTexture = target;
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            canvas.planeDistance = 1f;
            // Forces a canvas layout pass under the new camera-space mode before the single manual
            // Render.
            Canvas.ForceUpdateCanvases();
            camera.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(BepInEx.Paths.GameRootPath, fileName),
                image.EncodeToPNG());
        }
        finally
        {
            // Always restores overlay mode, layers and the previous active render texture, and
            // frees the temporary camera, texture and render target, even if capture throws.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.worldCamera = null;
            for (int i = 0; i < transforms.Length; i++)
                transforms[i].gameObject.layer = layers[i];
            RenderTexture.active = oldTarget;
            camera.targetTexture = null;
            Object.Destroy(cameraObject);
            Object.Destroy(image);
            target.Release();
            Object.Destroy(target);
        }
    }

    /// <summary>
    /// With reload false this runs the first phase; with reload true it validates the state saved
    /// by that phase. Either way it ends by quitting the application.
    /// </summary>
    internal static System.Collections.IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        Player player = Player.m_localPlayer;
        plugin.Panel = false;
        player.SetGodMode(true);
        player.SetGhostMode(true);

        if (reload)
        {
            // Zero or one pregnancy is accepted, so the check passes whether or not the child was
            // already born before the restart.
            Require(family.Homes.Count == 2 && family.HouseholdPregnancies.Count <= 1,
                "Homes or pregnancy state lost on restart.");
            HouseholdSite home = family.Homes.Single(h => !h.Longhouse);
            Person[] couple = family.Occupants(home).Where(p => p.Age >= 18).ToArray();
            Require(couple.Length == 2 && family.Married(couple[0]), "Marriage/occupancy lost on restart.");
            foreach (HomeFixture fixture in home.Beds)
            {
                Bed bed = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)
                    .FirstOrDefault(w => Settlement.Key(w) == fixture.Key);
                File.AppendAllText(Report, "Reload bed " + fixture.Key + ": " +
                    (bed ? "present, roof=" + FamilyHome.UnderRoof(bed) + ", owner=" +
                     bed.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner, 0L) : "missing") + "\n");
            }
            Require(Settlement.Status(home) == "", "Reloaded native home fixtures did not resolve: " +
                Settlement.Status(home));
            // Each saved fixture key, including the single Chest, must parse as an "N"-format
            // GUID.
            Require(home.Beds.Concat(new[] { home.Chest })
                .All(f => Guid.TryParseExact(f.Key, "N", out _)),
                "Persistent fixture tags were not saved.");
            if (family.HouseholdPregnancies.Count == 1)
            {
                family.HouseholdPregnancies[0].Due = family.LastDay;
                List<Person> delivered = family.TickHouseholds();
                Require(delivered.Count == 1 && delivered[0].HouseholdId == home.Id,
                    "Household birth failed after restart.");
            }
            // A second TickHouseholds must deliver nothing; together with the single infant this
            // proves the birth happened exactly once.
            Require(family.Occupants(home).Count(p => p.Age < 3) == 1 &&
                family.TickHouseholds().Count == 0,
                "Birth duplicated or child lost after reload.");
            Pass("Fresh-process homes, persistent fixture tags and marriage survived; household child delivery remains exactly once.");
            // Persists family state, then the player profile, then the world before quitting, so
            // the next process sees the result.
            plugin.Persist(null);
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            Pass("DYNASTIES_SETTLEMENT_RELOAD_PASSED");
            Application.Quit();
            yield break;
        }

        File.WriteAllText(Report, "Settlement integration started.\n");
        // Existing residents are frozen so they cannot interfere with the test homes or the new
        // couple.
        foreach (Person p in family.Residents) { p.Order = "Stay"; p.Works = false; }
        Vector3 start = player.transform.position;
        HouseholdSite communal = BuildHome("Test Longhouse", start, 6, true);
        HouseholdSite house = BuildHome("Test Oak House", start + Vector3.right * 18f, 3, false);
        // The wait and transform sync let the new pieces register before roof and fixture
        // validation runs.
        yield return new WaitForSeconds(1f);
        Physics.SyncTransforms();
        // Cached settlement lookups and the home storage survey are renewed after building, so
        // validation sees the new pieces.
        Settlement.Forget(); PlayerHomeStorage.Invalidate();
        Require(Settlement.Status(communal) == "", "Longhouse not valid: " + Settlement.Status(communal));
        Settlement.Designate(communal);
        // The player stands at the family house when it is designated, as with the longhouse at
        // the start position.
        player.transform.position = Settlement.Position(house);
        Physics.SyncTransforms();
        Settlement.Designate(house);
        Pass("Native roofed beds and chest validate; longhouse and family home designate successfully.");

        // The duplicate reuses the house's beds and chest; Designate must refuse it with
        // InvalidOperationException.
        var duplicate = new HouseholdSite { Name = "Duplicate", Beds = house.Beds.ToList(),
            Chest = house.Chest };
        bool guarded = false;
        try { family.Designate(duplicate); } catch (InvalidOperationException) { guarded = true; }
        Require(guarded, "Shared fixtures were accepted.");
        Container selectedChest = Settlement.Chest(house);
        // A chest marked in use must make Status non-empty; it is released right away so the later
        // food and pregnancy steps can use it.
        selectedChest.SetInUse(true);
        Require(Settlement.Status(house) != "", "Open chest considered available.");
        selectedChest.SetInUse(false);
        Pass("Shared fixture reservations and an unavailable chest block house acceptance.");

        player.transform.position = start;
        Person erik = family.WelcomeSettler(0);
        family.NextOfferingDay = 0d;
        Person astrid = family.WelcomeSettler(1);
        erik.Name = "Settlement Erik"; astrid.Name = "Settlement Astrid";
        erik.Works = astrid.Works = false;
        // Meal and relief days are set to the current world day so needs do not pull the couple
        // away during the encounter.
        erik.LastMealDay = astrid.LastMealDay = plugin.WorldDays;
        erik.LastReliefDay = astrid.LastReliefDay = plugin.WorldDays;
        erik.Temperament = astrid.Temperament = "Warm";
        plugin.RefreshActors();
        yield return new WaitForSeconds(0.5f);
        FamilyActor erikActor = plugin.Actors[erik.Id], astridActor = plugin.Actors[astrid.Id];
        FamilyAI brain = erikActor.Brain;
        // Both AI brains are disabled so the actors stay exactly where they are placed for the
        // encounter check.
        astridActor.Brain.enabled = false;
        brain.enabled = false;
        erikActor.transform.position = start + Vector3.forward * 8;
        astridActor.transform.position = erikActor.transform.position + Vector3.right * 2;
        erikActor.Chore = astridActor.Chore = "";
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        yield return new WaitForSeconds(1f);
        Settlement.Forget();
        // Forget clears cached lookups so this Tick evaluates the couple's new positions.
        Settlement.Tick();
        Require(family.Bond(erik, astrid)?.Meetings == 1 &&
            erikActor.SocialPartner == astridActor,
            "Real nearby encounter did not create a social interaction.");
        Require(!family.ClaimHome(house, erik, astrid), "Unmarried residents claimed a home.");

        // Nine Socialize calls, each 60 played seconds apart, are expected to raise the bond far
        // enough to set Proposed.
        for (int i = 0; i < 9; i++)
        {
            family.PlayedSeconds += 60;
            family.Socialize(erik, astrid);
        }
        CompanionBond bond = family.Bond(erik, astrid);
        Require(bond.Proposed, "Courtship did not produce a proposal.");
        family.ApproveMarriage(bond);
        Settlement.Forget();
        Settlement.Tick();
        Require(erik.HouseholdId == house.Id && astrid.HouseholdId == house.Id,
            "Married couple failed to claim automatically.");
        Require(Settlement.HomeFor(erik) == Settlement.Position(house),
            "Resident destination did not change after move.");
        Bed erikBed = Settlement.BedFor(erik), astridBed = Settlement.BedFor(astrid);
        Require(erikBed && astridBed && erikBed != astridBed &&
            house.Beds.Any(f => f.Key == Settlement.Key(erikBed)),
            "Couple did not claim distinct reserved household beds.");
        Pass("Observed social interaction, approved marriage, automatic move-in and separate household beds passed.");

        // The empty pantry must block readiness; eight raspberries in the selected chest must then
        // clear it.
        Require(Settlement.ChildReadiness(house) != "", "Empty pantry allowed pregnancy.");
        ItemDrop.ItemData food = FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 8 });
        selectedChest.GetInventory().AddItem(food);
        Require(Settlement.ChildReadiness(house) == "",
            "Stocked third-bed household cannot plan a child: " + Settlement.ChildReadiness(house));
        Settlement.PlanChild(house);
        Require(family.HouseholdPregnancies.Count == 1, "Approved pregnancy not recorded.");
        Pass("A spare third bed, food, and explicit player approval are required for household pregnancy.");

        // Optional daytime/deep-dark proof keeps the ordinary reload scenario
        // fast and focused.
        if (Environment.GetCommandLineArgs().Contains("-dynasties-polish-test"))
        {
            var polish = PolishSmoke.Run(erikActor, astridActor, house);
            while (polish.MoveNext()) yield return polish.Current;
        }
        plugin.Panel = true;
        plugin.GetComponent<FamilyPanel>().SwitchPage("Homes");
        yield return new WaitForSeconds(2f);
        CapturePanel(plugin);
        yield return new WaitForSeconds(1f);
        plugin.Panel = false;
        plugin.Persist(null);
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        Pass("F6 settlement page rendered; saved households and pending pregnancy. DYNASTIES_SETTLEMENT_FIRST_PASSED");
        Application.Quit();
    }

    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    private static class FixtureWear
    {
        /// <summary>
        /// Returning true runs the original UpdateWear. Wear is skipped only when smoke mode is on,
        /// one of the three test flags is on the command line, and the piece has a valid ZDO tagged
        /// DynastiesSettlementFixture.
        /// </summary>
        private static bool Prefix(WearNTear __instance)
        {
            if (!DynastyPlugin.Instance.Smoke || !Environment.GetCommandLineArgs().Contains(
                "-dynasties-settlement-test") && !Environment.GetCommandLineArgs().Contains(
                "-dynasties-arrival-test") && !Environment.GetCommandLineArgs().Contains(
                "-dynasties-feedback-test")) return true;
            var view = __instance.GetComponent<ZNetView>();
            return !view || !view.IsValid() || !view.GetZDO().GetBool(
                "DynastiesSettlementFixture");
        }
    }
}

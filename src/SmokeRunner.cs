/*
 * Runs an in-game integration test of the dynasty mod inside a live Valheim process and records
 * the outcome in a text report in the game root. Start drives Run and every coroutine it yields
 * through a hand-made stack, so an exception anywhere is logged as FAILED and can end the game.
 * Run first checks the command line for an isolated save directory and either creates a fresh
 * character and world or reloads the ones an earlier run saved. It then loads the world as a local
 * server and waits for the player. A fresh run scripts courtship, birth, coming of age and a real
 * death, while a reload run checks that the successor survived the restart. A scenario flag can
 * then hand control to one scenario runner; otherwise the save is written, a screenshot taken and
 * the game may quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ZalvaTor;

/// Real Valheim process driver. It enters an isolated world through the normal menu,
/// persists the character/world, refreshes the save, writes evidence beside the game
/// executable and optionally exits Valheim.
public sealed class SmokeRunner : MonoBehaviour
{
    /// <summary>
    /// Only a fresh run truncates this file at the start of Run, so a reload run appends its lines
    /// after those of the run that produced the save.
    /// </summary>
    private string Report => Path.Combine(Paths.GameRootPath, "dynasties-smoke.txt");

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine. C# does not allow yield inside a try block
    /// that has a catch, so MoveNext is called by hand inside the try and the yielding happens
    /// outside it.
    /// </summary>
    private IEnumerator Start()
    {
        // Despite its name this is a stack: the top is always the innermost running coroutine, and
        // its parent resumes when it finishes.
        var queue = new Stack<IEnumerator>();
        queue.Push(Run());
        while (queue.Count > 0)
        {
            object current = null;
            bool advanced;
            try
            {
                // A failing step surfaces as an exception thrown by MoveNext, and reading Current
                // sits in the same try so both are caught together.
                advanced = queue.Peek().MoveNext();
                if (advanced)
                    current = queue.Peek().Current;
            }
            catch (Exception failure)
            {
                // Exception.ToString includes the stack trace, so the report shows where inside a
                // nested scenario the failure happened.
                File.AppendAllText(Report, "FAILED: " + failure + "\n");
                Debug.LogError("DYNASTIES_SMOKE_FAILED: " + failure);
                // Disposing each suspended iterator runs any pending finally blocks in the
                // scenarios before the driver stops.
                while (queue.Count > 0)
                    (queue.Pop() as IDisposable)?.Dispose();

                // Without the exit flag the game keeps running after a failure.
                if (Environment.GetCommandLineArgs().Contains("-dynasties-smoke-exit"))
                    Application.Quit();
                yield break;
            }

            // When a coroutine finishes, its parent is resumed on the next loop pass in the same
            // frame, without waiting a frame.
            if (!advanced)
            {
                (queue.Pop() as IDisposable)?.Dispose();
            }
            else if (current is IEnumerator child)
            {
                // A nested IEnumerator is driven here instead of being handed to Unity, so its
                // exceptions are caught too. For example, yielding VillageSoakSmoke.Run(reload)
                // pushes that runner, and only its own waits reach Unity.
                queue.Push(child);
            }
            else
            {
                // Anything else (null, WaitForSeconds) is passed up to Unity, which suspends this
                // coroutine for a frame or for the given time.
                yield return current;
            }
        }
    }

    private IEnumerator Run()
    {
        // Both -dynasties-isolated and a -savedir value containing dynasties-test are required.
        // For example, "-savedir D:\dynasties-test-a" passes, while a trailing "-savedir" with no
        // value fails the saveIndex + 1 >= args.Length check.
        var args = Environment.GetCommandLineArgs();
        int saveIndex = Array.IndexOf(args, "-savedir");
        if (!args.Contains("-dynasties-isolated") || saveIndex < 0 || saveIndex + 1 >= args.Length
            || !args[saveIndex + 1].Contains("dynasties-test"))
            throw new InvalidOperationException("An isolated -savedir containing dynasties-test is required.");
        int nameIndex = Array.IndexOf(args, "-dynasties-test-name");
        // The name is used for both the profile file and the world. "DynastiesSmoke2" passes the
        // pattern, but "DynastiesSmoke_2" or any other prefix throws.
        string testName = nameIndex >= 0 && nameIndex + 1 < args.Length ? args[nameIndex + 1] : "DynastiesSmoke";
        if (!Regex.IsMatch(testName, "^DynastiesSmoke[A-Za-z0-9]*$"))
            throw new Exception("Invalid smoke test save name.");
        bool reload = args.Contains("-dynasties-reload");
        if (!reload) File.WriteAllText(Report, "Integration test started.\n");
        // After a fixed 12 s wait, the menu object is looked for again every frame for up to 60
        // more seconds.
        yield return new WaitForSeconds(12f);
        FejdStartup startup = Object.FindFirstObjectByType<FejdStartup>();
        float startupDeadline = Time.realtimeSinceStartup + 60f;
        while (!startup && Time.realtimeSinceStartup < startupDeadline)
        {
            yield return null;
            startup = Object.FindFirstObjectByType<FejdStartup>();
        }

        if (!startup)
            throw new Exception("Startup unavailable.");

        // The profile is keyed by the test name. The visible character name is set to "Founder"
        // separately on the fresh path.
        var profile = new PlayerProfile(testName, FileHelpers.FileSource.Local);
        World world;
        if (reload)
        {
            // A reload expects the profile and world files written under the same name by an
            // earlier fresh run.
            if (!profile.Load()) throw new Exception("Saved test character could not be loaded.");
            if (!SaveSystem.TryGetSaveByName(testName, SaveDataType.World, out SaveWithBackups saveWithBackups))
                throw new Exception("Saved test world missing.");
            world = World.LoadWorld(saveWithBackups);
            if (world.m_dataError != World.SaveDataError.None)
                throw new Exception("Saved test world has an error: " + world.m_dataError);
        }
        else
        {
            profile.SetName("Founder");
            profile.m_firstSpawn = false;
            if (!profile.Save()) throw new Exception("Test character could not be saved.");
            // Only the world metadata is written here. The world database is produced by the final
            // save at the end of the run.
            world = new World(testName, "dynasties") { m_fileSource = FileHelpers.FileSource.Local, m_needsDB = false };
            world.SaveWorldFWLData(DateTime.Now);
        }
        // The active profile, a local server with no online backend and the host reset are set
        // before the non-public LoadMainScene is called through reflection on the found
        // FejdStartup.
        Game.SetProfile(testName, FileHelpers.FileSource.Local);
        ZNet.m_onlineBackend = OnlineBackendType.None;
        ZNet.SetServer(true, false, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(startup, null);

        Debug.Log($"DYNASTIES_SMOKE: loading isolated world, reload={reload}");
        // The loop ends after a player exists and has left the intro, or after 180 s. Only a
        // missing player is rejected below; a player still in the intro goes on.
        float deadline = Time.realtimeSinceStartup + 180f;
        while ((!Player.m_localPlayer || ((Character)Player.m_localPlayer).InIntro()) && Time.realtimeSinceStartup < deadline)
            yield return null;

        if (!Player.m_localPlayer) throw new Exception("No player spawned.");
        // During the 8 s settle, the request-test flag disables every actor and its brain on each
        // frame, so actors created during the window are caught as well.
        float settleUntil = Time.realtimeSinceStartup + 8f;
        while (Time.realtimeSinceStartup < settleUntil)
        {
            if (args.Contains("-dynasties-request-test"))
                foreach (var actor in DynastyPlugin.Instance.Actors.Values)
                    if (actor)
                    {
                        actor.enabled = false;
                        actor.Brain.enabled = false;
                    }

            yield return null;
        }
        var plugin = DynastyPlugin.Instance;
        var player = Player.m_localPlayer;
        // God mode stays on through the scenarios. It is lifted only before the deliberate lethal
        // hit and before the final save.
        player.SetGodMode(true);

        // The village-soak and island scenarios take over before the family checks below run.
        if (args.Contains("-dynasties-village-soak-test"))
        {
            if (plugin.Family == null) plugin.StartFamily();
            yield return VillageSoakSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-island-test"))
        {
            yield return IslandSmoke.Run();
            yield break;
        }

        if (reload)
        {
            // A reload checks the state a fresh run leaves behind: generation 2, the player named
            // as the active heir, and at least three people with at least one dead. The actor
            // count must match the resident count unless the background test is running.
            FamilyState family = plugin.Family ?? throw new Exception("Family missing after restarting Valheim.");
            family.Validate();
            if (args.Contains("-dynasties-cottage-test")) CottageSmoke.LoadFixtures(plugin);
            if (family.Generation != 2 || player.GetPlayerName() != family.Active.Name)
                throw new Exception("Successor identity changed on reload.");
            if (family.Active.ParentA == "" && family.Active.ParentB == "")
                throw new Exception("The successor is not a child of the founder.");
            if (family.People.Count < 3 || family.People.Count(p => !p.Alive) < 1
                || (!args.Contains("-dynasties-background-test") && plugin.Actors.Count != family.Residents.Count()))
                throw new Exception("Family members lost or duplicated on reload.");

            // Exactly one resident must be classed as "Parent", the surviving partner of the dead
            // founder.
            if (family.Residents.Count(p => family.Relationship(p) == "Parent") != 1)
                throw new Exception("Surviving parent relationship lost.");

            File.AppendAllText(Report,
                "Fresh process reload passed: heir identity, generation, deceased founder, parent relationship and one resident.\n");
            Debug.Log("DYNASTIES_RELOAD_PASSED");
        }
        else
        {
            plugin.StartFamily();
            FamilyState family = plugin.Family ?? throw new Exception("Family could not be started.");

            // A candidate is added and courted by talking and gifting twice, with a Tick between
            // the two rounds, and then married.
            var candidate = new Person { Name = "Freya", Model = 1, Candidate = true };
            family.People.Add(candidate);
            family.Talk(candidate);
            family.Gift(candidate);
            family.Tick(31.0, family.LastDay, 1.0);
            family.Talk(candidate);
            family.Gift(candidate);
            family.Marry(candidate);
            // The pregnancy is set directly and then ticked past its due day. If LastDay is 5.0,
            // BirthDay becomes 5.1 and the tick reaches 5.2; a negative LastDay is clamped to 0
            // first.
            family.PregnancyMother = candidate.Id;
            family.PregnancyFather = family.ActiveId;
            family.BirthDay = Math.Max(0.0, family.LastDay) + 0.1;
            family.Tick(11.0, Math.Max(0.0, family.LastDay) + 0.2, 1.0);
            // The child is identified as the first resident with a ParentA.
            Person child = family.Residents.FirstOrDefault(p => p.ParentA != "")
                           ?? throw new Exception("No child was born after the pregnancy elapsed.");
            // Gear and cargo are given before coming of age so the checks after the death can
            // confirm the heir keeps them.
            child.Wear("Weapon", "SwordIron", 2);
            child.Pack.Add(new PackItem { Prefab = "Iron", Quality = 1, Stack = 5 });
            child.Age = 13f;
            family.ComeOfAge(child);
            plugin.Persist();
            plugin.RefreshActors();
            plugin.Panel = true;
            yield return new WaitForSeconds(8f);

            // This count is taken after RefreshActors and an 8 s wait, so the actors have had time
            // to spawn.
            if (plugin.Actors.Count != 2)
                throw new Exception("Expected two visible family actors.");

            // The in-memory JSON write-and-read round trip must still validate and still name the
            // child as heir.
            FamilyState roundTrip = FamilyJson.Read(FamilyJson.Write(family));
            roundTrip.Validate();
            if (roundTrip.Heir?.Name != child.Name)
                throw new Exception("Serialization lost heir.");

            Debug.Log("DYNASTIES_SMOKE: family, visuals and serialization passed");
            File.AppendAllText(Report, "Family actors, courtship, birth, coming-of-age and serialization passed.\n");

            // Hide the tabbed panel before the death/respawn path.
            plugin.Panel = false;

            // An actual player-owned death. Valheim runs its normal DeathDone respawn path.
            player.SetGodMode(false);
            // A self hit of 99999 damage with god mode already off kills the player through the
            // game's own damage path.
            var lethal = new HitData { m_hitType = HitData.HitType.Self };
            lethal.m_damage.m_damage = 99999f;
            player.Damage(lethal);

            // This waits up to 90 s until m_localPlayer is a different, non-null object, meaning
            // the respawned character, then waits 5 s more for succession to settle.
            deadline = Time.realtimeSinceStartup + 90f;
            while ((Player.m_localPlayer == player || !Player.m_localPlayer) && Time.realtimeSinceStartup < deadline)
                yield return null;

            yield return new WaitForSeconds(5f);
            if (!Player.m_localPlayer || plugin.Family?.Generation != 2 || Player.m_localPlayer.GetPlayerName() != child.Name)
                throw new Exception("Succession failed after actual player death.");

            var playerInventory = Player.m_localPlayer.GetInventory();
            if (!playerInventory.GetAllItems().Any(i => i != null && i.m_dropPrefab && i.m_dropPrefab.name == "SwordIron"))
                throw new Exception("The heir lost their own weapon when they took over.");
            if (!playerInventory.GetAllItems().Any(i => i != null && i.m_dropPrefab && i.m_dropPrefab.name == "Iron"))
                throw new Exception("The heir lost their own cargo when they took over.");
            // After the takeover, the heir's gear and pack must be empty in the family save, so
            // the items exist only in the inventory.
            if (plugin.Family.Active.HasGear || plugin.Family.Active.Pack.Count > 0)
                throw new Exception("The heir's belongings were handed over but not cleared from the family save.");

            File.AppendAllText(Report, "Heir kept their own equipment and cargo through succession." + Environment.NewLine);

            File.AppendAllText(Report, "Actual lethal damage -> death -> respawn -> heir identity passed.\n");
            Debug.Log("DYNASTIES_SMOKE_PASSED: actual death and succession");
        }

        // After the base checks, the first matching scenario flag in this order wins. Run then
        // ends without the final save, screenshot or exit.
        if (args.Contains("-dynasties-archery-test"))
        {
            yield return ArcherySmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-feedback-test"))
        {
            yield return FeedbackSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-household-report-test"))
        {
            yield return HouseholdReportSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-cottage-test"))
        {
            yield return CottageSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-mining-test"))
        {
            yield return MiningSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-economy-test"))
        {
            yield return EconomySmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-request-test"))
        {
            yield return RequestSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-ore-test"))
        {
            yield return OreSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-hosted-test"))
        {
            yield return HostedVillageSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-background-test"))
        {
            yield return BackgroundTimberSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-farming-test"))
        {
            yield return FarmingSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-conversation-test"))
        {
            yield return ConversationSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-work-feedback-test"))
        {
            yield return WorkFeedbackSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-equipment-test"))
        {
            yield return EquipmentSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-hunting-test"))
        {
            yield return HuntingSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-deposit-test"))
        {
            yield return DepositSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-ui-test"))
        {
            yield return UiSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-work-cycle-test"))
        {
            yield return WorkCycleSmoke.Run();
            yield break;
        }

        if (args.Contains("-dynasties-logging-test"))
        {
            yield return LoggingSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-care-test"))
        {
            yield return CompanionCareSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-meadows-test"))
        {
            yield return MeadowsSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-arrival-test"))
        {
            yield return ArrivalSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-settlement-test"))
        {
            yield return SettlementSmoke.Run(reload);
            yield break;
        }

        if (args.Contains("-dynasties-audit-test"))
        {
            yield return AuditSmoke.Run(reload);
            yield break;
        }

        // The companion and funeral scenarios do not end the run: both can run, one after the
        // other, and then fall through to the final save.
        if (args.Contains("-dynasties-companion-test"))
            yield return CompanionSmoke.Run();

        if (args.Contains("-dynasties-funeral-test"))
            yield return FuneralSmoke.Run();

        // God mode is turned off before saving the profile, the world and the plugin backup.
        plugin.Panel = true;
        Player.m_localPlayer.SetGodMode(false);
        Game.instance.SavePlayerProfile(true);
        ZNet.instance.Save(true, false);
        plugin.SaveBackup();
        File.AppendAllText(Report, "Character and world saved.\n");
        // The 3 s wait after the capture call lets Unity write the screenshot, which it does later
        // in the frame, before any quit.
        yield return new WaitForSeconds(2f);
        ScreenCapture.CaptureScreenshot(Path.Combine(Paths.GameRootPath, "dynasties-preview.png"));
        yield return new WaitForSeconds(3f);

        if (args.Contains("-dynasties-smoke-exit"))
            Application.Quit();
    }
}

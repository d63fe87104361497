/*
 * Replays a woodcutting route in a copied world and writes what it sees to a text report. Start
 * steps through Run and catches any exception Run throws, appending it as FAILED and quitting. Run
 * checks the save directory argument, loads the profile and world, starts a local server, and
 * waits for the local player and family to exist. It logs the home, logging markers and nearest
 * timber, then samples the actor named Dagny every two seconds for 90 seconds, counting health
 * drops on its chop target, before writing REPLAY_DONE and quitting.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// Runs against a copied Dagny world.
internal sealed class WoodRouteSmoke : MonoBehaviour
{
    /// <summary>
    /// Sits in the game root folder; Run overwrites it at the start and every later line appends to
    /// it.
    /// </summary>
    private string Report => Path.Combine(Paths.GameRootPath, "wood-route.txt");

    /// <summary>
    /// C# does not allow yield return inside a try that has a catch, so only MoveNext and Current
    /// run in the try and the yield happens outside it.
    /// </summary>
    private IEnumerator Start()
    {
        var run = Run();
        while (true)
        {
            object current;
            try
            {
                if (!run.MoveNext()) yield break;
                current = run.Current;
            }
            catch (Exception error) { File.AppendAllText(Report, $"FAILED {error}\n"); Application.Quit(); yield break; }
            yield return current;
        }
    }

    private IEnumerator Run()
    {
        string[] args = Environment.GetCommandLineArgs();
        int save = Array.IndexOf(args, "-savedir");
        // The save + 1 bound check stops a trailing -savedir with no value from indexing past the
        // array.
        if (save < 0 || save + 1 >= args.Length || !args[save + 1].Contains("dynasties-test-dagny"))
            throw new Exception("A separate dynasties-test-dagny copied-save directory is required.");
        File.WriteAllText(Report, "Copied Dagny world route replay\n");
        yield return new WaitForSecondsRealtime(12);
        var startup = UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
        var profile = new PlayerProfile("smoketester", FileHelpers.FileSource.Local);
        // Either failure throws before any world or network state is touched.
        if (!profile.Load() || !SaveSystem.TryGetSaveByName("dynasties", SaveDataType.World, out var data))
            throw new Exception("Copied saves unavailable");
        var world = World.LoadWorld(data);
        if (world.m_dataError != World.SaveDataError.None) throw new Exception("Copied world invalid");
        Game.SetProfile("smoketester", FileHelpers.FileSource.Local);
        ZNet.m_onlineBackend = OnlineBackendType.CustomSocket;
        ZNet.SetServer(true, false, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        // LoadMainScene is looked up by name through reflection and invoked on the startup object
        // found above.
        AccessTools.Method(typeof(FejdStartup), "LoadMainScene")
            .Invoke(startup, null);
        // Waits at most 180 real seconds for both the local player and the family; a timeout is
        // not an error here, but Require below fails if the player is still missing.
        float deadline = Time.realtimeSinceStartup + 180;
        while ((!Player.m_localPlayer || DynastyPlugin.Instance.Family == null) &&
               Time.realtimeSinceStartup < deadline)
            yield return null;
        yield return new WaitForSecondsRealtime(8);
        var plugin = DynastyPlugin.Instance;
        // First throws if no actor named Dagny exists, and Start turns that into FAILED.
        var actor = plugin.Actors.Values.First(a => a.Person.Name == "Dagny");
        var player = NativeFixture.Require(Player.m_localPlayer,
            "wood-route player after spawn timeout");
        player.SetGodMode(true);
        player.SetGhostMode(true);
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        actor.Person.LastMealDay = actor.Person.LastReliefDay = plugin.WorldDays;
        var choreTarget = AccessTools.Field(typeof(FamilyActor), "_choreTarget");
        File.AppendAllText(Report, "HOME " + Settlement.HomeFor(actor.Person) +
            " actor=" + actor.transform.position +
            " axe=" + FamilyWoodcutting.Axe(actor)?.m_shared.m_name + "\n");
        foreach (var marker in SceneIndex.Get<LoggingMarker>().Where(m => m))
            File.AppendAllText(Report, "MARKER " + marker.transform.position +
                " active=" + marker.Active + "\n");
        // Merges logs, stumps and standing trees inside the actor's area, then keeps the 20
        // nearest to the actor.
        var targets = SceneIndex.Get<TreeLog>().Cast<Component>()
            .Concat(SceneIndex.Get<Destructible>().Where(FamilyWoodcutting.IsStump))
            .Concat(SceneIndex.Get<TreeBase>()).Where(t => t && FamilyWoodcutting.InArea(actor, t))
            .OrderBy(t => Vector3.Distance(actor.transform.position, t.transform.position))
            .Take(20);
        foreach (var target in targets)
            File.AppendAllText(Report, "TIMBER " + target.name + " at=" + target.transform.position +
                " point=" + FamilyWoodcutting.WorkPoint(target, actor.transform.position) +
                " cut=" + FamilyWoodcutting.Cuttable(actor, target, null) +
                " storage=" + FamilyWoodcutting.StorageRoom(actor, target) + "\n");
        var healths = new System.Collections.Generic.Dictionary<int, float>();
        int chops = 0;
        deadline = Time.realtimeSinceStartup + 90;
        while (Time.realtimeSinceStartup < deadline)
        {
            // The private chore target is read each pass, so a change of target between samples is
            // picked up.
            var target = choreTarget.GetValue(actor) as Component;
            var path = new System.Collections.Generic.List<Vector3>();
            // With no chore point the path runs to the actor's own position.
            var destination = actor.ChorePoint ?? actor.transform.position;
            bool full = Pathfinding.instance.GetPath(actor.transform.position,
                destination, path, Pathfinding.AgentType.Humanoid, true, true, false);
            File.AppendAllText(Report, "STATE " + actor.Activity + " chore=" + actor.Chore +
                " at=" + actor.transform.position + " point=" + actor.ChorePoint +
                " target=" + (target ? target.name : "none") +
                " clear=" + actor.ChorePathClear() + " fullpath=" + full +
                " corners=" + string.Join(";", path) +
                " status=" + actor.WorkStatus + " problem=" + actor.TravelProblem + "\n");
            if (target && actor.Chore == "Chop")
            {
                var zdo = target.GetComponent<ZNetView>()?.GetZDO();
                float health = zdo?.GetFloat(ZDOVars.s_health, -1f) ?? -1f;
                int id = target.GetInstanceID();
                // A chop counts only when this target already has a reading, the new health is not
                // -1 and it dropped; for example 60 then 45 adds one, while a first sighting or a
                // missing ZDO only stores the value.
                if (healths.TryGetValue(id, out float old) && health >= 0 && old > health)
                {
                    chops++;
                    File.AppendAllText(Report, "CHOP_PROGRESS " + old + " -> " + health + "\n");
                }
                healths[id] = health;
                // Casts from 0.8 above the actor to 0.6 above the destination and logs any hit
                // outside the actor's and target's transform trees as a blocker.
                var origin = actor.transform.position + Vector3.up * 0.8f;
                var toTrunk = destination + Vector3.up * 0.6f - origin;
                foreach (var hit in Physics.RaycastAll(origin, toTrunk.normalized, toTrunk.magnitude,
                    LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
                    if (!hit.transform.IsChildOf(actor.transform) && !hit.transform.IsChildOf(target.transform))
                        File.AppendAllText(Report, "BLOCKER " + hit.transform.name + " at=" + hit.point + "\n");
            }
            yield return new WaitForSecondsRealtime(2);
        }
        // Reports how many health drops were seen over the 90 second window.
        File.AppendAllText(Report, "REPLAY_DONE observed_damage=" + chops + "\n");
        Application.Quit();
    }
}

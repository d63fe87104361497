using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class LoggingSmoke
{
    private static string Report { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-logging-test.txt"); } }

    private static void Check(bool ok, string why)
    {
        // A failed check throws before anything is written, so the report lists only passed
        // checks.
        if (!ok) throw new Exception("Logging: " + why);
        File.AppendAllText(Report, "PASS " + why + "\n");
    }

    /// <summary>
    /// A first run sets up a Woodcutter beside a marked native tree, checks the logging rules and
    /// saves with the marker paused; a second run with reload set checks what survived and quits.
    /// </summary>
    internal static IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance;
        var actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
        var owner = actor.Person;
        if (reload)
        {
            Check(owner.WorkPriority == "Woodcutter" && FamilyWoodcutting.Axe(actor) != null, "Woodcutter duty and axe survive reload.");
            Check(SceneIndex.Get<LoggingMarker>().Any(m => m && m.Data?.GetBool("dynasties.logging.enabled", true) == false), "Paused logging marker survives reload.");
            File.AppendAllText(Report, "LOGGING_RELOAD_PASSED\n");
            Application.Quit();
            yield break;
        }
        File.WriteAllText(Report, "Woodcutter integration.\n");
        var home = Settlement.HomeFor(owner);
        Player.m_localPlayer.transform.position = home;
        // Every actor is frozen so only the checks below touch the marked tree.
        foreach (var other in plugin.Actors.Values) { other.enabled = false; other.Brain.enabled = false; }
        owner.WorkPriority = "Woodcutter"; owner.Works = true; owner.Order = "Home";
        owner.Wear("Weapon", "AxeStone", 1); actor.ApplyGear();
        Check(FamilyWoodcutting.Axe(actor) != null, "Native axe can be equipped through the existing equipment slot.");
        var scene = ZNetScene.instance;
        var marker = UnityEngine.Object.Instantiate(scene.GetPrefab(SettlementBoard.MarkerPrefab), home, Quaternion.identity).GetComponent<LoggingMarker>();
        marker.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default);
        SceneIndex.Forget<LoggingMarker>();
        // A tier-zero Beech can be chopped with the stone axe.
        var prefab = scene.m_prefabs.First(p => p && p.GetComponent<TreeBase>() is TreeBase t && t.m_minToolTier == 0 && p.name.StartsWith("Beech"));
        var tree = UnityEngine.Object.Instantiate(prefab, home + Vector3.forward * 6f, Quaternion.identity).GetComponent<TreeBase>();
        // Waits one frame so the spawned tree and marker finish setting up.
        yield return null;
        Check(marker.Active && FamilyWoodcutting.Cuttable(actor, tree), "Tree inside an active logging marker is cuttable.");
        Check(marker.Interact(Player.m_localPlayer, false, false) && !marker.Active, "Using the logging marker pauses its area.");
        Check(!FamilyWoodcutting.Cuttable(actor, tree), "Trees in a paused logging area cannot be cut.");
        plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(3f);
        File.AppendAllText(Report, "LOGGING_FIRST_PASSED\n");
        Application.Quit();
    }
}

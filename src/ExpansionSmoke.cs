using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace ZalvaTor;

internal static class ExpansionSmoke
{
	/// <summary>
	/// Flags are exact, case-sensitive matches against the process arguments, re-read on every
	/// access.
	/// </summary>
	private static bool FourBeds => Environment.GetCommandLineArgs().Contains("-dynasties-four-bed-island-test");
	private static bool CompleteRoutes => Environment.GetCommandLineArgs().Contains("-dynasties-complete-route-test");
	/// <summary>
	/// Complete-route test wins when both flags are passed; with neither flag, the plain expansion
	/// probe name is used.
	/// </summary>
	private static string Probe => CompleteRoutes
		? "dynasties.expansion.routes.probe"
		: FourBeds ? "dynasties.expansion.four.probe" : "dynasties.expansion.probe";

	/// <summary>
	/// The first run surveys a site beside the owner household and lets it found a second
	/// household there, then saves both keys in the probe; the run after a reload checks that the
	/// new household is still registered in the same village.
	/// </summary>
	internal static IEnumerator Run(IslandSettlement owner, string report)
	{
		DynastyPlugin plugin = DynastyPlugin.Instance;
		FamilyState family = plugin.Family;
		ZDO anchor = IslandSettlements.Anchor(owner);
		// Every result is appended to the report; a failure also throws, which ends the coroutine.
		void Check(bool ok, string text)
		{
			File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + text + "\n");
			if (!ok) throw new Exception(text);
		}
		string parent = family.Islands.First(l => IslandSettlements.FromLink(l) == owner).Key;
		string[] keys = anchor.GetString(Probe, "").Split('|');
		// The probe is written only once a household was founded, so a saved one means this run
		// follows a reload.
		if (keys.Length == 2)
		{
			Check(keys[0] == parent && family.Islands.Any(l => l.Key == keys[1] && l.VillageId == IslandRules.Village(owner)),
				"The expanded village household survives reload.");
			yield break;
		}
		// Each survey checks four of the 81 candidate sites, so 21 calls cover them all.
		for (int i = 0; i < 21 && owner.Plots.Count == 0; i++) { IslandSettlements.SurveyExpansion(owner); yield return null; }
		Check(owner.Plots.Count > 0, "A reachable site for another village household is surveyed. " + owner.ExpansionIssue);
		int homes = family.Islands.Count;
		// The household keeps stepping, one simulated day at a time, until it is stable and
		// stocked enough to expand.
		for (int day = 0; day < 30 && !IslandSettlements.TryExpand(owner, plugin.WorldDays + day); day++)
		{
			IslandSettlements.Step(plugin, owner, 5f, plugin.WorldDays + day);
			yield return null;
		}
		Check(family.Islands.Count == homes + 1 && family.Islands.Last().VillageId == IslandRules.Village(owner),
			"A new household is founded in the same village. " + owner.ExpansionIssue);
		anchor.Set(Probe, parent + "|" + family.Islands.Last().Key);
	}
}

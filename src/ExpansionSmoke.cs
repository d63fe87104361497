using System;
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
}

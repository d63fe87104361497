using System;
using System.IO;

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
}

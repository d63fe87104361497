// The start: the game's process on the stand-in. It sets the game folder, registers the game's content, loads
// the plug-in as BepInEx does, shows the start menu, enters a character and a world as a player would (the
// plug-in's -dynasties-smoke runner does that itself), runs frames, saves as on logout and quits.
// Arguments: --root <dir> (default ./game), --character <name>, --world <name>, --server (host the world open),
// --seconds <n>; every argument stays on the command line, where the plug-in reads its own -dynasties-* flags.
using System;
using System.Globalization;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = Option(args, "--root", Path.Combine(Directory.GetCurrentDirectory(), "game"));
        string character = Option(args, "--character", "Founder");
        string world = Option(args, "--world", "Meadows");
        float seconds = float.Parse(Option(args, "--seconds", "30"), CultureInfo.InvariantCulture);

        Host.Start(root);
        Host.Run(1f); // a second on the start menu
        if (Array.IndexOf(args, "-dynasties-smoke") < 0) Host.EnterWorld(character, world, Array.IndexOf(args, "--server") >= 0);
        Host.Run(seconds);
        Host.Save();
        Host.Quit();
        return 0;
    }

    static string Option(string[] args, string name, string fallback)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
    }
}

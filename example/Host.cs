// The host's part, in the order the game's process does it: the game folder, the game's content, the loader,
// the start menu, a character and a world picked there, frames, the save on logout and the quit. Program.cs
// runs these steps in turn; a test can run the same ones.
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

public static class Host
{
    // Fixed frame step of the run, in game seconds.
    public const float Step = 0.02f;

    // The game folder (saves, BepInEx/config), the content, the plug-in's assembly through the loader, then
    // the start menu shown.
    public static void Start(string root)
    {
        Paths.SetRoot(root);
        GameObject startScene = GameContent.Register();
        PluginLoader.Load(typeof(ZalvaTor.DynastyPlugin).Assembly);
        startScene.SetActive(true);
    }

    // As a player picking them in the start menu: the character and the world are loaded if they are on
    // disk, else created; the world is hosted as a local server, closed unless open (the menu's "Start
    // server"), and the main scene loads.
    public static void EnterWorld(string character, string worldName, bool open = false)
    {
        var profile = new PlayerProfile(character, FileHelpers.FileSource.Local);
        bool known = profile.Load();
        if (!known)
        {
            profile.SetName(character);
            if (!profile.Save()) throw new InvalidOperationException("The character " + character + " could not be saved.");
        }
        System.Console.WriteLine("Host: character " + character + (known ? " loaded from " : " created in ") + profile.GetPath());
        World world;
        if (SaveSystem.TryGetSaveByName(worldName, SaveDataType.World, out SaveWithBackups save))
        {
            world = World.LoadWorld(save);
            if (world.m_dataError != World.SaveDataError.None) throw new InvalidOperationException("The world " + worldName + " has an error: " + world.m_dataError);
            System.Console.WriteLine("Host: world " + worldName + " loaded from " + world.GetMetaPath());
        }
        else
        {
            world = new World(worldName, worldName) { m_fileSource = FileHelpers.FileSource.Local };
            world.SaveWorldFWLData(DateTime.Now);
            System.Console.WriteLine("Host: world " + worldName + " created in " + world.GetMetaPath());
        }
        Game.SetProfile(character, FileHelpers.FileSource.Local);
        ZNet.m_onlineBackend = OnlineBackendType.None;
        ZNet.SetServer(true, open, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(FejdStartup.instance, null);
    }

    // Frames of the fixed step for the given game seconds (fewer if the game quits).
    public static void Run(float seconds) => FrameDriver.Run(seconds, Step);

    // What the game saves on logout: the player's profile (Player.Save with it) and the world.
    public static void Save()
    {
        if (Game.instance) Game.instance.SavePlayerProfile(true);
        if (ZNet.instance) ZNet.instance.Save(true);
        if (Player.m_localPlayer && ZNet.instance)
            System.Console.WriteLine("Host: saved " + Player.m_localPlayer.GetPlayerName() + " (" + Player.m_localPlayer.m_customData.Count
                + " custom data entries) and the world " + ZNet.instance.GetWorld().m_name + " at " + ZNet.instance.GetTimeSeconds().ToString("0") + " s");
    }

    // The quit, and the frame that carries it out.
    public static void Quit()
    {
        Application.Quit();
        FrameDriver.Step(Step);
    }
}

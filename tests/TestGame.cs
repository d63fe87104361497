using System;
using System.IO;
using UnityEngine;
using Xunit;
using ZalvaTor;

// The plug-in keeps static state (its instance, the Harmony patches), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game session in a fresh game folder, started as the start does it (example/Host.cs): the loader
/// loads the plug-in, the start menu shows, and a character and a world are entered. Dispose ends the
/// session and removes the folder.
/// </summary>
public sealed class TestGame : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "zalvator-tests", Guid.NewGuid().ToString("N"));
    readonly string _character, _world;

    public TestGame(bool enterWorld = true, string character = "Founder", string world = "Meadows")
    {
        _character = character; _world = world;
        Begin(enterWorld);
    }

    void Begin(bool enterWorld)
    {
        FrameDriver.Reset();
        Host.Start(Root);
        Host.Run(1f);
        if (!enterWorld) return;
        Host.EnterWorld(_character, _world);
        Host.Run(2f);
    }

    public static DynastyPlugin Plugin => DynastyPlugin.Instance;
    public static Player Player => Player.m_localPlayer;
    public static FamilyState Family => DynastyPlugin.Instance.Family;

    public void Run(float seconds) => Host.Run(seconds);

    /// <summary>Saves and quits as on logout, then starts the game again on the same folder.</summary>
    public void Restart(bool enterWorld = true)
    {
        Host.Save();
        Host.Quit();
        Begin(enterWorld);
    }

    public void Dispose()
    {
        FrameDriver.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

using System;
using System.IO;
using System.Linq;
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
    readonly bool _server;

    public TestGame(bool enterWorld = true, string character = "Founder", string world = "Meadows", bool server = false)
    {
        _character = character; _world = world; _server = server;
        Begin(enterWorld);
    }

    void Begin(bool enterWorld)
    {
        FrameDriver.Reset();
        Host.Start(Root);
        Host.Run(1f);
        if (!enterWorld) return;
        Host.EnterWorld(_character, _world, _server);
        do Host.Run(Host.Step); while (Player.InIntro()); // a new character first rides the Valkyrie down
        Host.Run(2f);
    }

    public static DynastyPlugin Plugin => DynastyPlugin.Instance;
    public static Player Player => Player.m_localPlayer;
    public static FamilyState Family => DynastyPlugin.Instance.Family;

    public void Run(float seconds) => Host.Run(seconds);

    /// <summary>Holds the world at midday, so residents work rather than go to bed.</summary>
    public static void Daylight()
    {
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
    }

    /// <summary>Places a registered piece near the player, as building it with the hammer does.</summary>
    public static GameObject Build(string prefab, Vector3 offset)
    {
        var piece = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Player.transform.position + offset, Quaternion.identity);
        piece.GetComponent<Piece>()?.SetCreator(Player.GetPlayerID());
        return piece;
    }

    /// <summary>The player uses the object (E, or Shift+E with alt), as the game's interaction does.</summary>
    public static bool Use(Component target, bool alt = false) =>
        (bool)target.GetType().GetMethod("Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) })
            .Invoke(target, new object[] { Player, false, alt });

    /// <summary>Clicks the active button of that caption (the plug-in names a button after its caption).</summary>
    public static void Click(string caption)
    {
        var button = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.name == caption && b.gameObject.activeInHierarchy);
        Assert.True(button != null, "No button \"" + caption + "\" is shown.");
        button.onClick.Invoke();
    }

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

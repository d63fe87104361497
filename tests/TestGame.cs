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

    // The hammer's pieces that homes and cottages are built from, registered as the game's data: each is a
    // networked piece on the piece layer with a box model and a small wood cost; the bed has its spawn point.
    public static void RegisterHousePieces()
    {
        var holder = new GameObject("_HousingPrefabs");
        holder.SetActive(false);
        var wood = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>();
        foreach (var (name, size) in new[] { ("wood_pole", new Vector3(.2f, 1f, .2f)), ("wood_pole2", new Vector3(.2f, 2f, .2f)),
            ("wood_floor_1x1", new Vector3(1f, .2f, 1f)), ("wood_floor", new Vector3(2f, .2f, 2f)), ("woodwall", new Vector3(2f, 2f, .2f)),
            ("wood_wall_half", new Vector3(2f, 1f, .2f)), ("wood_wall_roof_a", new Vector3(2f, 1f, .2f)), ("wood_wall_roof_top", new Vector3(2f, 1f, .2f)),
            ("wood_roof", new Vector3(2f, .2f, 2f)), ("wood_roof_top", new Vector3(2f, .2f, 2f)), ("wood_door", new Vector3(2f, 2f, .2f)), ("bed", new Vector3(1f, .5f, 2f)) })
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<ZNetView>().m_persistent = true;
            var model = new GameObject("model") { layer = LayerMask.NameToLayer("piece") };
            model.transform.SetParent(go.transform, false);
            var box = model.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y / 2f, 0f); box.size = size;
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(box.center, size) };
            model.AddComponent<MeshRenderer>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name; piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
            go.AddComponent<WearNTear>().m_new = model;
            if (name == "wood_door") go.AddComponent<Door>();
            if (name == "bed")
            {
                var spawn = new GameObject("spawnpoint").transform;
                spawn.SetParent(go.transform, false); spawn.localPosition = new Vector3(0f, .5f, 0f);
                go.AddComponent<Bed>().m_spawnPoint = spawn;
                piece.m_comfort = 1;
            }
            ZNetScene.AddPrefab(go);
        }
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

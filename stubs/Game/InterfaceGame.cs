// Stand-in for the game's session and start menu (Game, FejdStartup) and its text helpers (Localization,
// StringExtensionMethods): the session spawns the local player from the chosen profile and respawns it after
// death; the start menu loads the main scene, which the host gives as an inactive root object.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    public float m_worldLevelMineHPMultiplier = 1f;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_resourceRate = 1f;
    public static bool m_hasStartedOnce;
    private static string s_profileFilename;
    private static FileHelpers.FileSource s_profileFileSource = FileHelpers.FileSource.Local;
    private static float s_fadeFrom, s_fadeTo, s_fadeStart, s_fadeTime;
    private PlayerProfile m_playerProfile;
    private bool m_requestRespawn = true, m_respawnAfterDeath;
    private float m_respawnAt;

    void Awake()
    {
        instance = this;
        m_hasStartedOnce = true;
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileFileSource);
        m_playerProfile.Load();
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        if (s_fadeTime > 0f)
        {
            float t = (Time.unscaledTime - s_fadeStart) / s_fadeTime;
            Time.timeScale = Mathf.Lerp(s_fadeFrom, s_fadeTo, t);
            if (t >= 1f) s_fadeTime = 0f;
        }
        if (m_requestRespawn && (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) && Time.time >= m_respawnAt && m_playerPrefab && ZNet.instance && ZNetScene.instance)
        {
            m_requestRespawn = false;
            // A dead local player's state goes into the profile before its body is removed.
            if (Player.m_localPlayer)
            {
                m_playerProfile.SavePlayerData(Player.m_localPlayer);
                ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
            }
            SpawnPlayer(FindSpawnPoint());
        }
    }

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileFileSource = fileSource;
    }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // forceCloudSave: there is no cloud storage here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool forceCloudSave = false)
    {
        if (Player.m_localPlayer)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
            if (setLogoutPoint) m_playerProfile.SaveLogoutPoint();
        }
        m_playerProfile.Save();
    }

    // A new player (after death too) spawns after `delay` seconds, once the local one is gone or dead.
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnAfterDeath = afterDeath;
        m_respawnAt = Time.time + delay;
    }
    // Where the profile logged out, unless the player died; else on the ground at the world's centre.
    Vector3 FindSpawnPoint()
    {
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint()) return m_playerProfile.GetLogoutPoint();
        var point = new Vector3(0f, 1000f, 0f);
        point.y = ZoneSystem.instance && ZoneSystem.instance.FindFloor(point, out float floor) ? floor : 0f;
        return point;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        m_playerProfile.LoadPlayerData(player);
        bool firstSpawn = m_playerProfile.m_firstSpawn;
        m_playerProfile.m_firstSpawn = false;
        player.OnSpawned(firstSpawn);
        return player;
    }

    // Sets the time scale at once, or moves it there over fadeTime unscaled seconds.
    public static void FadeTimeScale(float timeScale = 0f, float fadeTime = 0f)
    {
        s_fadeTime = fadeTime;
        if (fadeTime <= 0f) { Time.timeScale = timeScale; return; }
        s_fadeFrom = Time.timeScale; s_fadeTo = timeScale; s_fadeStart = Time.unscaledTime;
    }
    public static bool IsPaused() => Time.timeScale == 0f;

    // Drops scale with the world's resource rate; a drop is never scaled away.
    public int ScaleDrops(ItemDrop.ItemData data, int amount) =>
        amount <= 0 ? amount : Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;
    public TMP_Text m_versionLabel;
    // The host's main scene: an inactive root holding the world's objects (Game, ZNet, ZNetScene, ...).
    public GameObject m_mainScene;

    void Awake()
    {
        instance = this;
        if (!m_mainMenu)
        {
            m_mainMenu = new GameObject("Menu", typeof(RectTransform));
            m_mainMenu.transform.SetParent(transform, false);
        }
        if (!m_versionLabel)
        {
            m_versionLabel = new GameObject("Version", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            m_versionLabel.transform.SetParent(m_mainMenu.transform, false);
        }
    }
    void OnDestroy() { if (instance == this) instance = null; }

    // Leaves the start menu: the main scene's objects wake, the start scene's root goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMainScene()
    {
        if (!m_mainScene) { Debug.LogError("FejdStartup: no main scene is set"); return; }
        GameObject main = Instantiate(m_mainScene);
        main.name = m_mainScene.name;
        main.SetActive(true);
        Destroy(transform.root.gameObject);
    }
}

// No translation table: text comes back as written, $tokens included.
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public string Localize(string text) => text;
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

// Stand-in for the game's saving (PlayerProfile, World, SaveSystem, FileHelpers, FileWriter, Utils, Version):
// profiles and worlds are files under Utils.GetSaveDataPath, which is the folder "saves" under the root the
// host gives BepInEx.Paths.SetRoot: characters/<name>.fch and worlds/<name>.fwl (+ .db, written by ZNet)
// for legacy saves, characters_local/ and worlds_local/ for the others. Each file is written to "<file>.new"
// and then replaces the old one, which is kept as "<file>.old".
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every write goes through FileWriter.Replace, which buffers the bytes in memory and writes them
/// to a ".new" file. FileHelpers.ReplaceOldFile then copies the current file to ".old" and moves
/// the new one into place, so a failed write leaves the previous save where it was. SaveSystem
/// finds saves by scanning the Local and then the Legacy folder of a data type. It caches that list
/// until InvalidateCache or EndSave clears it. World and PlayerProfile serialise their fields into
/// a ZPackage that starts with a version number, and a wrong version or a file that ends early
/// makes loading fail. PlayerProfile.Save refuses to write while any of its blocking session flags
/// is set.
/// </summary>
public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }

    // This machine has no cloud storage.
    public static bool CloudStorageSupported { [MethodImpl(MethodImplOptions.NoInlining)] get { return false; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ReplaceOldFile(string saveFile, string newFile, string oldFile, FileSource fileSource)
    {
        try
        {
            if (File.Exists(saveFile)) File.Copy(saveFile, oldFile, true);
            File.Move(newFile, saveFile, true);
            return true;
        }
        catch (IOException) { return false; }
    }
}

public class FileWriter
{
    public enum WriterStatus { Open, Success, Failure }
    private readonly string m_path;
    private readonly MemoryStream m_data = new();
    public FileHelpers.FileSource m_fileSource;
    public WriterStatus Status { get; private set; } = WriterStatus.Open;

    public FileWriter(string path, FileHelpers.FileSource fileSource)
    {
        m_path = path;
        m_fileSource = fileSource;
    }

    internal void Write(byte[] data) => m_data.Write(data, 0, data.Length);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        try
        {
            File.WriteAllBytes(m_path, m_data.ToArray());
            Status = WriterStatus.Success;
        }
        catch (IOException) { Status = WriterStatus.Failure; }
        catch (UnauthorizedAccessException) { Status = WriterStatus.Failure; }
    }

    // Writes data to path + ".new", then puts it in place of path; true when both succeed.
    internal static bool Replace(string path, byte[] data, FileHelpers.FileSource fileSource)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        FileWriter writer = new(path + ".new", fileSource);
        writer.Write(data);
        writer.Finish();
        return writer.Status == WriterStatus.Success && FileHelpers.ReplaceOldFile(path, path + ".new", path + ".old", fileSource);
    }
}

public static class Utils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => Path.Combine(BepInEx.Paths.GameRootPath, "saves");

    // A clone's name is its prefab's name followed by " (n)" or "(Clone)".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut < 0 ? name : name.Substring(0, cut)).TrimEnd();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => Camera.main;
}

public static class Version
{
    public enum Item { }
}

public enum SaveDataType { World, Character }

[Flags]
public enum SaveSystemSessionFlags { None = 0, DisableCharacterSaving = 1, DisableWorldSave = 2, IsLoadingLocalplayer = 4, PlaybackMode = 8, SessionSaveDisabled = 16 }

// One save found on disk: its name, kind, source and the path of its main file.
public class SaveWithBackups
{
    internal readonly string m_name;
    internal readonly SaveDataType m_dataType;
    internal readonly FileHelpers.FileSource m_fileSource;
    internal readonly string m_path;

    internal SaveWithBackups(string name, SaveDataType dataType, FileHelpers.FileSource fileSource, string path)
    {
        m_name = name;
        m_dataType = dataType;
        m_fileSource = fileSource;
        m_path = path;
    }
}

public static class SaveSystem
{
    private static readonly FileHelpers.FileSource[] Sources = { FileHelpers.FileSource.Local, FileHelpers.FileSource.Legacy };
    private static SaveSystemSessionFlags s_sessionFlags;
    private static readonly Dictionary<SaveDataType, List<SaveWithBackups>> s_saves = new();

    public static void SetSessionFlags(SaveSystemSessionFlags flags) => s_sessionFlags = flags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;

    internal static string GetFolder(SaveDataType dataType, FileHelpers.FileSource fileSource) =>
        Path.Combine(Utils.GetSaveDataPath(fileSource), (dataType == SaveDataType.World ? "worlds" : "characters")
            + (fileSource == FileHelpers.FileSource.Legacy ? "" : "_local"));

    internal static string Extension(SaveDataType dataType) => dataType == SaveDataType.World ? ".fwl" : ".fch";

    // The saves on disk are listed once and then kept until the cache is invalidated.
    private static List<SaveWithBackups> GetSaves(SaveDataType dataType)
    {
        if (s_saves.TryGetValue(dataType, out var saves)) return saves;
        s_saves[dataType] = saves = new List<SaveWithBackups>();
        foreach (var source in Sources)
        {
            string folder = GetFolder(dataType, source);
            if (!Directory.Exists(folder)) continue;
            foreach (string path in Directory.GetFiles(folder, "*" + Extension(dataType)))
                saves.Add(new SaveWithBackups(Path.GetFileNameWithoutExtension(path), dataType, source, path));
        }
        return saves;
    }

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        save = GetSaves(dataType).Find(s => s.m_name == name);
        return save != null;
    }

    public static void InvalidateCache(SaveDataType dataType) => s_saves.Remove(dataType);

    // A finished save may have added a file, so the listings are read again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(bool writeOK, FileHelpers.FileSource fileSource) => s_saves.Clear();
}

public class World
{
    public enum SaveDataError { None, BadVersion, LoadError, Corrupt, MissingMeta, MissingDB }
    private const int MetaVersion = 1;
    public string m_name = "";
    public string m_fileName = "";
    public string m_seedName = "";
    public long m_uid;
    public bool m_needsDB;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public SaveDataError m_dataError;

    private World() { }

    public World(string name, string seed)
    {
        m_name = m_fileName = name;
        m_seedName = seed;
        m_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
    }

    public string GetMetaPath() => Path.Combine(SaveSystem.GetFolder(SaveDataType.World, m_fileSource), m_fileName + ".fwl");
    public string GetDBPath() => Path.ChangeExtension(GetMetaPath(), ".db");

    public static World LoadWorld(SaveWithBackups saveFile)
    {
        World world = new() { m_name = saveFile.m_name, m_fileName = saveFile.m_name, m_fileSource = saveFile.m_fileSource };
        if (!File.Exists(world.GetMetaPath())) { world.m_dataError = SaveDataError.MissingMeta; return world; }
        try
        {
            ZPackage pkg = new(File.ReadAllBytes(world.GetMetaPath()));
            if (pkg.ReadInt() != MetaVersion) { world.m_dataError = SaveDataError.BadVersion; return world; }
            world.m_name = pkg.ReadString();
            world.m_seedName = pkg.ReadString();
            world.m_uid = pkg.ReadLong();
            world.m_needsDB = pkg.ReadBool();
        }
        catch (EndOfStreamException) { world.m_dataError = SaveDataError.Corrupt; return world; }
        if (world.m_needsDB && !File.Exists(world.GetDBPath())) world.m_dataError = SaveDataError.MissingDB;
        return world;
    }

    // The meta file; now is when it was saved.
    public bool SaveWorldFWLData(DateTime now)
    {
        ZPackage pkg = new();
        pkg.Write(MetaVersion);
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_uid);
        pkg.Write(m_needsDB);
        pkg.Write(now.Ticks);
        return FileWriter.Replace(GetMetaPath(), pkg.GetArray(), m_fileSource);
    }
}

public class PlayerProfile
{
    private const int ProfileVersion = 1;
    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    private readonly string m_filename;
    private string m_playerName = "";
    private long m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
    private byte[] m_playerData = Array.Empty<byte>();
    private readonly Dictionary<long, Vector3> m_logoutPoints = new();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource != FileHelpers.FileSource.Auto ? fileSource
            : FileHelpers.CloudStorageSupported ? FileHelpers.FileSource.Cloud : FileHelpers.FileSource.Local;
    }

    public string GetPath() => Path.Combine(SaveSystem.GetFolder(SaveDataType.Character, m_fileSource), m_filename + ".fch");
    public void SetName(string name) => m_playerName = name;

    // Where the local player left the current world (by world uid).
    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer && ZNet.instance) m_logoutPoints[ZNet.instance.GetWorldUID()] = Player.m_localPlayer.transform.position;
    }
    public bool HaveLogoutPoint() => ZNet.instance && m_logoutPoints.ContainsKey(ZNet.instance.GetWorldUID());
    public Vector3 GetLogoutPoint() => ZNet.instance ? m_logoutPoints.GetValueOrDefault(ZNet.instance.GetWorldUID()) : Vector3.zero;

    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        try
        {
            ZPackage pkg = new(File.ReadAllBytes(GetPath()));
            if (pkg.ReadInt() != ProfileVersion) return false;
            m_playerID = pkg.ReadLong();
            m_playerName = pkg.ReadString();
            m_firstSpawn = pkg.ReadBool();
            m_playerData = pkg.ReadByteArray();
            m_logoutPoints.Clear();
            for (int count = pkg.ReadInt(); count > 0; count--) m_logoutPoints[pkg.ReadLong()] = pkg.ReadVector3();
            return true;
        }
        catch (EndOfStreamException) { return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableCharacterSaving | SaveSystemSessionFlags.IsLoadingLocalplayer
            | SaveSystemSessionFlags.SessionSaveDisabled | SaveSystemSessionFlags.PlaybackMode)) return false;
        ZPackage pkg = new();
        pkg.Write(ProfileVersion);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_playerData);
        pkg.Write(m_logoutPoints.Count);
        foreach (var point in m_logoutPoints) { pkg.Write(point.Key); pkg.Write(point.Value); }
        bool ok = FileWriter.Replace(GetPath(), pkg.GetArray(), m_fileSource);
        SaveSystem.EndSave(ok, m_fileSource);
        return ok;
    }

    // The player's own state, custom data with it, travels in the package the player writes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }
}

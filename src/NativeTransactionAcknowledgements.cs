/*
 * Records which wage and board counters the game's own saves have actually committed to local
 * disk, keyed by world and character ID. Harmony patches capture a Snapshot when the world or
 * character save is prepared and carry it in thread-static fields through the file writer, the
 * file replacement and the save end. A snapshot is acknowledged only when every local write step
 * succeeded. Floor reports the lower committed value across the two saves. SaveBaseline forces
 * both saves and throws unless both baselines gained a newer serial. Gate guards the
 * acknowledgement and baseline dictionaries, and every snapshot gets a unique, increasing Serial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;

namespace ZalvaTor;

internal static class NativeTransactionAcknowledgements
{
    private static readonly object Gate = new();
    /// <summary>
    /// Maps Key(world, character, kind) to the wages or board value last committed by a world save.
    /// CharacterSaved does the same for character saves.
    /// </summary>
    private static readonly Dictionary<string, long> WorldSaved = [];
    private static readonly Dictionary<string, long> CharacterSaved = [];
    /// <summary>
    /// Holds snapshots taken at SavePlayerData until the matching Save either acknowledges or
    /// discards them.
    /// </summary>
    private static readonly Dictionary<PlayerProfile, Snapshot> Profiles = [];
    private static readonly Dictionary<string, Snapshot> WorldBaselines = [];
    private static readonly Dictionary<string, Snapshot> CharacterBaselines = [];
    /// <summary>
    /// Interlocked increments give each snapshot a unique, rising serial. SaveBaseline compares
    /// serials to prove a fresh commit.
    /// </summary>
    private static long nextSerial;
    /// <summary>
    /// This field is not thread-static. It is set when the world save is prepared and copied into
    /// writingWorld when SaveWorldThread starts.
    /// </summary>
    private static Snapshot worldPrepared;
    // Several farmed holdings may save concurrently on different Unity
    // threads, so writer state belongs to the thread that opened each writer.
    [ThreadStatic] private static Snapshot writingWorld;
    [ThreadStatic] private static Snapshot writingCharacter;
    [ThreadStatic] private static string characterPath;
    /// <summary>
    /// characterWritten needs the ".new" file to finish successfully, and characterReplaced needs
    /// the replaced file to exist. The character save is acknowledged only when both hold.
    /// </summary>
    [ThreadStatic] private static bool characterWritten;
    [ThreadStatic] private static bool characterReplaced;
    /// <summary>
    /// Set true at the start of each world save. Any writer that finishes without success clears
    /// it.
    /// </summary>
    [ThreadStatic] private static bool worldWritesSucceeded;

    // Optional safeguard. Turning it off removes the
    // per-transfer full-save stutter at the cost of losing an in-flight wage
    // or fruit transfer if the game crashes before its next autosave.
    private static ConfigEntry<bool> _forcedSaves;

    private sealed class Snapshot
    {
        internal long World;
        internal long Character;
        internal long Wages;
        internal long Board;
        internal long Serial;
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    private static class CompletePreviousWorldWriter
    {
        /// <summary>
        /// Invokes the private UpdateSaveState through reflection before each PrepareSave runs.
        /// </summary>
        private static void Prefix(ZDOMan __instance) =>
            AccessTools.Method(typeof(ZDOMan), "UpdateSaveState").Invoke(__instance, null);
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
    private static class ResetOnNativeLoad
    {
        /// <summary>
        /// Loading a profile drops every acknowledgement, so Floor returns 0 and CharacterStamp
        /// returns 0 until new saves commit.
        /// </summary>
        private static void Prefix()
        {
            lock (Gate)
            {
                WorldSaved.Clear();
                CharacterSaved.Clear();
                WorldBaselines.Clear();
                CharacterBaselines.Clear();
            }
            Profiles.Clear();
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
    private static class CharacterPrepared
    {
        private static void Postfix(PlayerProfile __instance, Player player)
        {
            // Profiles saved for any other player are ignored.
            if (player != Player.m_localPlayer)
            {
                return;
            }

            // Capture returns null in networked or unready sessions. Nothing is stored then, so
            // the later Save acknowledges nothing.
            Snapshot snapshot = Capture(false);
            if (snapshot != null)
            {
                Profiles[__instance] = snapshot;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    private static class CharacterCommitted
    {
        private static void Prefix(PlayerProfile __instance)
        {
            // Per-thread flags are reset before Save starts writing files, so results from an
            // earlier save cannot carry over.
            writingCharacter = Profiles.TryGetValue(__instance, out Snapshot snapshot) ? snapshot : null;
            characterPath = __instance.GetPath();
            characterWritten = false;
            characterReplaced = false;
        }

        private static void Postfix(PlayerProfile __instance, bool __result)
        {
            // Save must return true, the .new file must have written locally, the replacement must
            // have happened, and a snapshot must exist.
            if (__result && characterWritten && characterReplaced
                && __instance.m_fileSource == FileHelpers.FileSource.Local && writingCharacter != null)
            {
                Acknowledge(CharacterSaved, writingCharacter);
            }

            // The snapshot is discarded even when it was not acknowledged, so every save needs a
            // fresh prepare.
            Profiles.Remove(__instance);
        }

        private static Exception Finalizer(Exception __exception)
        {
            // A finalizer runs even when Save throws, so the thread's writer state is always
            // cleared. Returning the exception lets it propagate unchanged.
            writingCharacter = null;
            characterPath = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PrepareSave))]
    private static class WorldPrepared
    {
        /// <summary>
        /// Stores null when the capture conditions fail, and the world save that follows then
        /// acknowledges nothing.
        /// </summary>
        private static void Postfix() => worldPrepared = Capture(true);
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
    private static class WorldWriting
    {
        private static void Prefix()
        {
            writingWorld = worldPrepared;
            worldWritesSucceeded = true;
        }

        private static Exception Finalizer(Exception __exception)
        {
            writingWorld = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(FileWriter), nameof(FileWriter.Finish))]
    private static class WriterFinished
    {
        /// <summary>
        /// ___m_path is the writer's private path field, injected by Harmony. The character path is
        /// matched without regard to case.
        /// </summary>
        private static void Postfix(FileWriter __instance, string ___m_path)
        {
            if (writingWorld != null && __instance.Status != FileWriter.WriterStatus.Success)
            {
                worldWritesSucceeded = false;
            }

            if (writingCharacter != null && string.Equals(
                    ___m_path,
                    characterPath + ".new",
                    StringComparison.OrdinalIgnoreCase))
            {
                characterWritten =
                    __instance.Status == FileWriter.WriterStatus.Success &&
                    __instance.m_fileSource == FileHelpers.FileSource.Local;
            }
        }
    }

    [HarmonyPatch(typeof(FileHelpers), nameof(FileHelpers.ReplaceOldFile))]
    private static class CharacterFileReplaced
    {
        private static void Postfix(string saveFile, FileHelpers.FileSource fileSource)
        {
            // The replacement counts only for a local save of the tracked character file that
            // exists afterwards.
            if (writingCharacter != null &&
                fileSource == FileHelpers.FileSource.Local &&
                string.Equals(saveFile, characterPath, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(saveFile))
            {
                characterReplaced = true;
            }
        }
    }

    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.EndSave))]
    private static class WorldCommitted
    {
        private static void Postfix(bool writeOK, FileHelpers.FileSource fileSource)
        {
            // The world snapshot is acknowledged only when EndSave reports success and no writer
            // in this save failed.
            if (writeOK && worldWritesSucceeded
                && fileSource == FileHelpers.FileSource.Local
                && writingWorld != null)
            {
                Acknowledge(WorldSaved, writingWorld);
            }
        }
    }

    /// <summary>
    /// Example: world 7, character 42 and kind "wages" give "7:42:wages".
    /// </summary>
    private static string Key(long world, long character, string kind) =>
        world + ":" + character + ":" + kind;

    private static long Parse(string value)
    {
        // A missing key (null), a negative number or text that is not a number all become 0.
        return long.TryParse(value, out long result) && result >= 0 ? result : 0;
    }

    private static Snapshot Capture(bool world)
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        Player player = Player.m_localPlayer;
        // Networked sessions never produce snapshots, so their acknowledgements stay empty.
        if (plugin == null || !plugin.CanPlay || plugin.Family == null || plugin.Network.Networked ||
            !player || !ZNet.instance)
        {
            return null;
        }
        Snapshot snapshot = new()
        {
            World = plugin.Family.World,
            Character = player.GetPlayerID(),
            Serial = Interlocked.Increment(ref nextSerial)
        };

        // The world stores the counters in global keys named per character, and the character
        // stores them in custom data named per world. Both snapshots therefore describe the same
        // pair of counters.
        if (world)
        {
            ZoneSystem.instance.GetGlobalKey("dynasties_wages_" + snapshot.Character, out string wages);
            ZoneSystem.instance.GetGlobalKey("dynasties_board_" + snapshot.Character, out string board);
            snapshot.Wages = Parse(wages);
            snapshot.Board = Parse(board);
        }
        else
        {
            player.m_customData.TryGetValue("dynasties.wages.receipt." + snapshot.World, out string wages);
            player.m_customData.TryGetValue("dynasties.board.receipt." + snapshot.World, out string board);
            snapshot.Wages = Parse(wages);
            snapshot.Board = Parse(board);
        }

        return snapshot;
    }

    private static void Acknowledge(Dictionary<string, long> target, Snapshot s)
    {
        lock (Gate)
        {
            (ReferenceEquals(target, WorldSaved) ? WorldBaselines : CharacterBaselines)[
                Key(s.World, s.Character, "baseline")] = s;
            target[Key(s.World, s.Character, "wages")] = s.Wages;
            target[Key(s.World, s.Character, "board")] = s.Board;
        }
    }

    // A persistent acknowledgement can record a commit only after the write
    // that established it. The minimum is therefore always behind live state.
    internal static long Floor(long world, long character, string kind)
    {
        // Example: world committed wages 12 and character committed 10, so Floor returns 10. If
        // either side has no entry, it returns 0.
        lock (Gate)
        {
            string k = Key(world, character, kind);
            return WorldSaved.TryGetValue(k, out long w) && CharacterSaved.TryGetValue(k, out long c)
                ? Math.Min(w, c)
                : 0;
        }
    }

    internal static void RequireLocalCharacter()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        if (profile.m_fileSource != FileHelpers.FileSource.Local)
        {
            throw new InvalidOperationException(
                "Economic save recovery requires a local character save. Use Valheim Manage Saves before using this candidate.");
        }
    }

    /// <summary>
    /// Returns the serial of the last committed character baseline for the current world and
    /// player, or 0 when there is none.
    /// </summary>
    internal static long CharacterStamp()
    {
        string key = Key(DynastyPlugin.Instance.Family.World, Player.m_localPlayer.GetPlayerID(), "baseline");
        lock (Gate)
        {
            return CharacterBaselines.TryGetValue(key, out Snapshot snapshot) ? snapshot.Serial : 0;
        }
    }

    // The customs-loading loop removes the shipment after a public return and
    // then lets native eviction queue destroyed-record journal appends. Drain
    // those queued IDs before the save transaction rechecks the shipment.
    internal static void DrainDestroyed() =>
        AccessTools.Method(typeof(ZDOMan), "SendDestroyed").Invoke(ZDOMan.instance, null);

    internal static void RequireSaveable()
    {
        // These checks run before any property changes, so a transfer stops while nothing has been
        // touched.
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.SessionSaveDisabled) ||
            SaveSystem.HasSessionFlag(SaveSystemSessionFlags.PlaybackMode))
        {
            throw new InvalidOperationException(
                "Native saving is disabled; transaction paused before changing property.");
        }

        RequireLocalCharacter();
        if (ZNet.instance.GetWorld().m_fileSource != FileHelpers.FileSource.Local)
        {
            throw new InvalidOperationException(
                "Economic save recovery requires a local world save. Use Valheim Manage Saves before using this candidate.");
        }
    }

    internal static void SaveBaseline()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        long world = plugin.Family.World;
        long character = Player.m_localPlayer.GetPlayerID();
        string k = Key(world, character, "baseline");
        // This runs before the config check, so a non-local or save-disabled session throws even
        // when forced saves are off.
        RequireSaveable();

        // The setting is bound lazily on the first call and reused after that.
        if (!(_forcedSaves ??= plugin.Config.Bind(
                "Economy", "ForcedTransactionSaves", true,
                "Force a full game save before every villager item, wage or fuel transfer. " +
                "Protects against duplicated or lost transfers if the game crashes, but " +
                "causes a stutter on each transfer. Turn off to remove the stutter.")).Value)
        {
            return;
        }

        long previousWorld;
        long previousCharacter;
        lock (Gate)
        {
            // Serials are read before saving so the check below can prove that both saves
            // committed a newer snapshot.
            previousWorld = WorldBaselines.TryGetValue(k, out Snapshot world0) ? world0.Serial : 0;
            previousCharacter = CharacterBaselines.TryGetValue(k, out Snapshot character0) ? character0.Serial : 0;
        }

        // Queued destroyed records are flushed and plugin state is persisted before the profile
        // save and then the world save write them.
        DrainDestroyed();
        plugin.Persist();
        Game.instance.SavePlayerProfile(true);
        ZNet.instance.Save(true, false);
        lock (Gate)
        {
            // Example: previous serials 5 and 6, new ones 9 and 10, so the check passes. A failed
            // world write leaves 5 in place, and the method throws.
            if (!WorldBaselines.TryGetValue(k, out Snapshot world0) ||
                !CharacterBaselines.TryGetValue(k, out Snapshot character0) ||
                world0.Serial <= previousWorld || character0.Serial <= previousCharacter)
            {
                throw new InvalidOperationException(
                    "Native baseline writer failed; transaction paused before changing property.");
            }
        }
    }
}

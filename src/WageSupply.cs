/*
 * Keeps a per-world, per-character journal of wage and agreement changes. Each entry records the
 * before and after state of a treasury and a wallet. Entries carry contiguous sequence numbers
 * above a Floor. A side whose durable receipt lies below an entry uses ApplySide to tell whether
 * it still shows the before state. Append writes a validated copy before changing the in-memory
 * ledger. Compact drops entries that both receipts already cover. Writes go through a temporary
 * file and keep the old journal as ".previous".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ZalvaTor;

/// <summary>
/// Each entry is one of two kinds. With an empty Agreement, it extends the until value. With a
/// 32-hex-digit Guid Agreement, it raises the danger rank and leaves the until value unchanged.
/// </summary>
internal sealed class WageEntry
{
    public long Sequence;
    public double UntilBefore, UntilAfter;
    public string Treasury = "", Person = "", SourceBefore = "", SourceAfter = "", WalletBefore = "", WalletAfter = "";
    public string Agreement = "", DangerBefore = "", DangerAfter = "", Contract = "", HireDanger = "";
}

internal sealed class WageLedger
{
    public int Version = 1;
    /// <summary>
    /// Floor is the highest sequence removed by compaction and is 0 until the first compaction.
    /// </summary>
    public long World, Character, Floor;
    public List<WageEntry> Entries = new();
    /// <summary>
    /// Floor 5 with no entries gives 5; entries 6 and 7 give 7.
    /// </summary>
    internal long Last => Entries.Count == 0 ? Floor : Entries.Last().Sequence;

    internal void Validate(long world, long character)
    {
        void Need(bool ok) { if (!ok) throw new InvalidOperationException("Invalid wage journal; original files preserved."); }
        if (Entries == null) throw new InvalidOperationException("Invalid wage journal entries.");
        // Version 1 requires Floor 0. Any ledger with more than 2048 entries is rejected.
        Need((Version == 1 || Version == 2) && (Version != 1 || Floor == 0)
            && Floor is >= 0 and < long.MaxValue && World == world && Character == character && Entries.Count <= 2048);
        // Sequences must run Floor+1, Floor+2 and so on without gaps; with Floor 5 they must be 6,
        // 7, 8.
        long expected = Floor + 1;
        foreach (WageEntry entry in Entries)
        {
            if (entry == null) throw new InvalidOperationException("Invalid wage journal entry.");
            Need(entry.Sequence > Floor && entry.Sequence < long.MaxValue && entry.Sequence == expected++
                && !string.IsNullOrWhiteSpace(entry.Treasury) && !string.IsNullOrWhiteSpace(entry.Person));
            // Before and after must differ on both sides, otherwise ApplySide could not tell an
            // applied entry from one still pending.
            Need(entry.SourceBefore != null && entry.SourceAfter != null && entry.WalletBefore != null && entry.WalletAfter != null
                && entry.SourceBefore != entry.SourceAfter && entry.WalletBefore != entry.WalletAfter);
            Need(!double.IsNaN(entry.UntilBefore) && !double.IsInfinity(entry.UntilBefore) && !double.IsNaN(entry.UntilAfter)
                && !double.IsInfinity(entry.UntilAfter));
            Need(entry.Agreement != null && entry.DangerBefore != null && entry.DangerAfter != null && entry.Contract != null && entry.Contract.Length <= 128);
            Need(entry.HireDanger != null && (entry.HireDanger == "" || ExpeditionRules.Rank(entry.HireDanger) >= 0));
            if (entry.Agreement == "")
                Need(entry.UntilAfter > entry.UntilBefore && entry.DangerBefore == "" && entry.DangerAfter == "" && entry.Contract == "");
            else Need(Guid.TryParseExact(entry.Agreement, "N", out _) && ExpeditionRules.Rank(entry.DangerBefore) >= 0
                && ExpeditionRules.Rank(entry.DangerAfter) > ExpeditionRules.Rank(entry.DangerBefore)
                && entry.UntilAfter == entry.UntilBefore && entry.HireDanger == "");
        }
    }

    internal static void ValidateReceipt(long value, long latest, long floor = 0)
    {
        // A receipt must lie between floor and latest inclusive, so it cannot point past the
        // journal or into compacted entries.
        if (value < floor || value > latest) throw new InvalidOperationException("Wage receipt is outside its matching journal.");
    }

    internal static bool ApplySide(long receipt, WageEntry entry, string current, string before, string after)
    {
        // Returns false when the receipt already covers the entry or the side already shows the
        // after state. Returns true when it still shows the before state. Any other value throws
        // instead of overwriting.
        if (receipt >= entry.Sequence) return false;
        if (current == after) return false;
        if (current == before) return true;
        throw new InvalidOperationException("Wage recovery conflicts with newer native property. Payment paused; no inventory was overwritten.");
    }
}

internal sealed class WageJournal
{
    internal const int MaximumBytes = 16 * 1024 * 1024;
    static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.None, MaxDepth = 16 };
    private readonly string path;
    private readonly long world, character;

    internal WageJournal(string directory, long world, long character, string kind = "wages")
    {
        // For world 7 and character 9 the files are "7-9.wages.json" or "7-9.board.json".
        if (kind != "wages" && kind != "board") throw new ArgumentException("Invalid transaction journal kind.");
        this.world = world; this.character = character;
        path = Path.Combine(directory, world.ToString(CultureInfo.InvariantCulture) + "-" + character.ToString(CultureInfo.InvariantCulture) + "." + kind + ".json");
    }

    internal WageLedger Load()
    {
        if (!File.Exists(path))
        {
            // Starting empty while a backup exists would drop pending entries, so loading stops
            // instead.
            if (File.Exists(path + ".previous")) throw new InvalidOperationException("Primary wage journal is missing. Payment paused; recovery files preserved.");
            return new() { World = world, Character = character };
        }
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidOperationException("Wage journal exceeds its safe size.");
        try
        {
            WageLedger ledger = JsonConvert.DeserializeObject<WageLedger>(File.ReadAllText(path, Encoding.UTF8), Settings);
            if (ledger == null) throw new InvalidOperationException("Empty wage journal.");
            ledger.Validate(world, character);
            return ledger;
        }
        catch (JsonException exception) { throw new InvalidOperationException("Damaged wage journal. Payment paused; original files preserved.", exception); }
    }

    internal WageLedger PrepareAppend(WageLedger ledger, WageEntry entry)
    {
        ledger.Validate(world, character);
        if (ledger.Entries.Count >= 2048) throw new InvalidOperationException("Wage journal is full; payments paused until receipts can be safely compacted.");
        // The passed entry is changed here: it receives the next sequence even if writing later
        // fails.
        entry.Sequence = ledger.Last + 1;
        WageLedger copy = new()
        {
            Version = ledger.Version, Floor = ledger.Floor, World = world, Character = character,
            Entries = ledger.Entries.Concat(new[] { entry }).ToList()
        };
        copy.Validate(world, character);
        return copy;
    }

    internal void Append(WageLedger ledger, WageEntry entry)
    {
        WageLedger copy = PrepareAppend(ledger, entry);
        Write(copy);
        // The in-memory ledger grows only after Write succeeds, so a failed write leaves it
        // unchanged.
        ledger.Entries.Add(entry);
    }

    internal void Compact(WageLedger ledger, long durableWorld, long durableCharacter)
    {
        ledger.Validate(world, character);
        WageLedger.ValidateReceipt(durableWorld, ledger.Last, ledger.Floor);
        WageLedger.ValidateReceipt(durableCharacter, ledger.Last, ledger.Floor);
        // Entries at or below the smaller receipt are durable on both sides. Receipts 12 and 9
        // give floor 9 and keep entries 10 to 12.
        long floor = Math.Min(durableWorld, durableCharacter);
        if (floor == ledger.Floor) return;
        WageLedger copy = new()
        {
            Version = 2, Floor = floor, World = world, Character = character,
            Entries = ledger.Entries.Where(e => e.Sequence > floor).ToList()
        };
        copy.Validate(world, character);
        Write(copy);
        ledger.Version = 2; ledger.Floor = floor; ledger.Entries = copy.Entries;
    }

    private void Write(WageLedger copy)
    {
        byte[] bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(copy, Settings));
        if (bytes.Length > MaximumBytes) throw new InvalidOperationException("Wage journal exceeds its safe size.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        if (File.Exists(path)) File.Replace(temporary, path, path + ".previous");
        else File.Move(temporary, path);
    }
}

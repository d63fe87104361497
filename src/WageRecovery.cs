/*
 * Moves coins from a designated treasury chest into a resident's private inventory as a journaled
 * transaction that can be replayed, and runs daily paid following. Pay works out the chest and
 * wallet after payment on copies, records before and after projections in a WageEntry, appends it
 * to the journal and then calls Recover, which applies the entry to the real inventories. Recover
 * replays journal entries using three receipts: a chest ZDO value and a world global key for the
 * treasury side, and a player custom-data value for the resident side. A half-applied entry
 * therefore finishes without paying twice. A failure latches a fault that pauses recovery and
 * payment for that world and player, and WageTreasury polls once per second to recover and to pay
 * or dismiss unpaid followers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

/// <summary>Transactional continuation of an owned vanilla treasury payment.</summary>
internal static class WageRecovery
{
    /// <summary>
    /// World and player identity that the cached ledger, store and fault belong to; Open resets all
    /// three when it changes.
    /// </summary>
    private static string scope = "";
    /// <summary>
    /// Latched failure message. While it is non-empty, Open throws it, so every later Recover and
    /// Pay for this scope fails with the same text.
    /// </summary>
    private static string fault = "";
    private static WageJournal? store;
    /// <summary>
    /// Loaded lazily by Open and stays null until the first Open for a scope.
    /// </summary>
    private static WageLedger ledger = null!;
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    /// <summary>
    /// Key in the character's custom data, suffixed with the world, so the same character keeps a
    /// separate applied sequence in each world.
    /// </summary>
    private static string Receipt => "dynasties.wages.receipt." + Plugin.Family!.World.ToString();
    private static long CharacterReceipt
    {
        get
        {
            // A missing key means no journal entry has been applied to this character in this
            // world.
            if (!Player.m_localPlayer.m_customData.TryGetValue(Receipt, out
                    var text))
            {
                return 0;
            }
            // An unparseable or negative value throws instead of reading as zero, so a damaged
            // receipt cannot cause an entry to be paid again.
            if (!long.TryParse(text, out var sequence) || sequence < 0)
            {
                throw new InvalidOperationException(
                    "Invalid character wage receipt.");
            }
            return sequence;
        }
        set => Player.m_localPlayer.m_customData[Receipt] = value.ToString(
            CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Key on the treasury chest's ZDO, per player, holding the last entry sequence whose coins
    /// were written into that chest.
    /// </summary>
    private static string WorldReceipt => "dynasties.wages.receipt." +
        Player.m_localPlayer.GetPlayerID().ToString();
    /// <summary>
    /// Global key name. Its value is stored after a space, as PublishWorld shows.
    /// </summary>
    private static string WorldLedgerKey => "dynasties_wages_" +
        Player.m_localPlayer.GetPlayerID().ToString(
            CultureInfo.InvariantCulture);
    private static long WorldLedgerReceipt
    {
        get
        {
            if (!ZoneSystem.instance.GetGlobalKey(WorldLedgerKey, out var text))
            {
                return 0;
            }
            if (!long.TryParse(text, out var sequence) || sequence < 0)
            {
                throw new InvalidOperationException(
                    "Invalid native world wage receipt.");
            }
            return sequence;
        }
    }
    /// <summary>
    /// Only ever raises the published value. For example, with the key at 3, publishing 5 sets
    /// "dynasties_wages_&lt;id&gt; 5", and the read-back must then give at least 5 or this throws.
    /// </summary>
    private static void PublishWorld(long sequence)
    {
        if (WorldLedgerReceipt >= sequence)
        {
            return;
        }
        ZoneSystem.instance.SetGlobalKey(WorldLedgerKey + " " +
            sequence.ToString(CultureInfo.InvariantCulture));
        if (WorldLedgerReceipt < sequence)
        {
            throw new InvalidOperationException(
                "Native world wage receipt has not been published yet.");
        }
    }
    private static void Open()
    {
        var owner = Plugin.Family!.World.ToString() + ":" +
            Player.m_localPlayer.GetPlayerID().ToString();
        // Switching world or player drops the cached journal and clears any latched fault, so the
        // next load reads that owner's own journal.
        if (scope != owner)
        {
            scope = owner;
            ledger = null!;
            store = null;
            fault = "";
        }
        if (fault != "")
        {
            throw new InvalidOperationException(fault);
        }
        if (ledger == null)
        {
            // The journal is kept under the BepInEx config path in ZalvaTor/transactions and is
            // keyed by world, player id and "wages".
            store = new WageJournal(Path.Combine(Paths.ConfigPath,
                "ZalvaTor", "transactions"), Plugin.Family!.World,
                Player.m_localPlayer.GetPlayerID(), "wages");
            ledger = store.Load();
        }
        // Both receipts are checked against the journal's last sequence and floor before any entry
        // is replayed.
        WageLedger.ValidateReceipt(CharacterReceipt, ledger.Last,
            ledger.Floor);
        WageLedger.ValidateReceipt(WorldLedgerReceipt, ledger.Last,
            ledger.Floor);
    }
    /// <summary>
    /// Builds a canonical JSON description of an inventory. With coinsOnly set, only Coins are
    /// included.
    /// </summary>
    internal static string Projection(Inventory inventory, bool coinsOnly = false) =>
        JsonConvert.SerializeObject(inventory.GetAllItems()
            .Where(item => !coinsOnly || FamilyGear.PrefabName(item) == "Coins")
            .Select(item =>
            {
                // Each item is cloned with grid position zero and stack 1, so the saved data does
                // not carry the slot or count. The real count is put back on the block afterwards.
                var template = item.Clone();
                template.m_gridPos = new Vector2i(0, 0);
                template.m_stack = 1;
                var block = FamilyGear.SaveCargo(template);
                // Identical blocks are then grouped and their stacks summed. Two coin stacks of 30
                // and 20 become one entry with Stack 50, sorted by prefab and data with ordinal
                // comparison.
                block.Stack = item.m_stack;
                return block;
            })
            .GroupBy(item => item.Prefab + "|" + item.Quality + "|" + item.Data)
            .Select(group => new PackItem
            {
                Prefab = group.First().Prefab,
                Quality = group.First().Quality,
                Data = group.First().Data,
                Stack = group.Sum(item => item.Stack)
            })
            .OrderBy(item => item.Prefab, StringComparer.Ordinal)
            .ThenBy(item => item.Data, StringComparer.Ordinal)
            .ToList());
    /// <summary>
    /// Projects the whole personal inventory, not only coins, so a change to any private item
    /// counts as a change to the wallet.
    /// </summary>
    private static string Wallet(FamilyActor actor) =>
        Projection(actor.PersonalInventory, false);
    /// <summary>
    /// Rewrites an inventory to match a projection. All work happens on a scratch copy, and the
    /// real inventory is loaded from it only after every item fits, so a throw leaves the inventory
    /// untouched.
    /// </summary>
    internal static void RestoreProjection(Inventory inventory, string json,
        bool coinsOnly = false)
    {
        var saved = JsonConvert.DeserializeObject<List<PackItem>>(json) ??
            throw new InvalidOperationException("Invalid wage property snapshot.");
        var checked_ = new Inventory("Wage recovery capacity", null,
            inventory.GetWidth(), inventory.GetHeight());
        var before = new ZPackage();
        inventory.Save(before);
        checked_.Load(new ZPackage(before.GetArray()));
        // With coinsOnly, only the coins are cleared and other items stay. Otherwise the whole
        // inventory is replaced by the saved items.
        foreach (var item in checked_.GetAllItems()
            .Where(item => !coinsOnly || FamilyGear.PrefabName(item) == "Coins")
            .ToArray())
        {
            checked_.RemoveItem(item);
        }
        foreach (var block in saved)
        {
            var item = FamilyGear.Build(block) ?? throw new InvalidOperationException(
                "Wage property prefab is unavailable.");
            var remaining = block.Stack;
            // Stacks are split by max stack size. With a max of 100, a saved Stack of 250 is
            // inserted as 100, 100 and 50.
            while (remaining > 0)
            {
                var part = item.Clone();
                part.m_stack = Math.Min(remaining, part.m_shared.m_maxStackSize);
                // Room is checked before inserting, and the insert must also report the full
                // count, or the restore aborts.
                if (NativePropertyTransfer.Room(checked_, part) < part.m_stack ||
                    NativePropertyTransfer.Insert(checked_, part) != part.m_stack)
                {
                    throw new InvalidOperationException(
                        "Wage recovery needs more inventory space.");
                }
                remaining -= part.m_stack;
            }
        }
        var after = new ZPackage();
        checked_.Save(after);
        inventory.Load(new ZPackage(after.GetArray()));
    }
    /// <summary>
    /// Returns true when every journal entry is fully applied or when wages do not run (not
    /// playable, no family, or networked). Returns false when a needed chest, resident or ownership
    /// is not available yet. Throws on conflicts and latches the fault.
    /// </summary>
    internal static bool Recover()
    {
        if (!Plugin.CanPlay || Plugin.Family == null || Plugin.Network.Networked)
        {
            return true;
        }
        try
        {
            Open();
            foreach (var entry in ledger.Entries)
            {
                // Both receipts are read again for each entry, because applying an earlier entry
                // raises them.
                var worldApplied = WorldLedgerReceipt;
                var characterApplied = CharacterReceipt;
                Container? chest = null;
                ZNetView? net = null;
                ZDO? sourceZdo = null;
                // When the global key lags, the chest's ZDO receipt is used instead. That receipt
                // is written before publishing, so it can be ahead if publishing did not happen.
                if (worldApplied < entry.Sequence)
                {
                    chest = SceneIndex.Get<Container>().FirstOrDefault(c =>
                        c != null && Settlement.Key(c) == entry.Treasury);
                    if (chest == null)
                    {
                        // An unloaded treasury is not an error; the entry waits for a later call.
                        return false;
                    }
                    net = chest.GetComponent<ZNetView>();
                    if (net == null || !net.IsValid())
                    {
                        return false;
                    }
                    sourceZdo = net.GetZDO();
                    worldApplied = sourceZdo.GetLong(WorldReceipt, 0);
                    WageLedger.ValidateReceipt(worldApplied, ledger.Last, 0);
                }
                // Both sides are applied, so only the global key is republished, which brings it
                // up to date after a ZDO-only write.
                if (worldApplied >= entry.Sequence && characterApplied >= entry.Sequence)
                {
                    PublishWorld(entry.Sequence);
                    continue;
                }
                var person = Plugin.Family.People.FirstOrDefault(p => p.Id ==
                    entry.Person);
                // Property is left as it stands if the resident is gone, dead or has a soul token.
                if (person == null || !person.Alive || person.SoulToken != "")
                {
                    throw new InvalidOperationException(
                        "Wage recovery requires its original living resident; property preserved.");
                }
                if (!Plugin.Actors.TryGetValue(person.Id, out var actor) ||
                    actor == null || !actor.LocalAuthority)
                {
                    return false;
                }
                // A wallet projection without every private prefab loaded would not match the
                // journal, so recovery refuses to go on.
                if (actor.UnloadedPersonalCount != 0)
                {
                    throw new InvalidOperationException(
                        "Wage recovery requires every private item prefab.");
                }
                var walletNow = Wallet(actor);
                // WageLedger.ApplySide gets the side's receipt, the entry, the current projection
                // and the before and after projections, and its result decides whether that side
                // is rewritten. The treasury side is only considered while its receipt is behind.
                var sourceApplied = worldApplied < entry.Sequence &&
                    WageLedger.ApplySide(worldApplied, entry, Projection(
                    chest!.GetInventory(), true), entry.SourceBefore,
                    entry.SourceAfter);
                var walletApplied = WageLedger.ApplySide(characterApplied, entry,
                    walletNow, entry.WalletBefore, entry.WalletAfter);
                // If the hire period is neither the recorded before value nor the after value,
                // something else has changed it since, so the entry stops.
                if (characterApplied < entry.Sequence &&
                    person.HireUntil != entry.UntilBefore &&
                    person.HireUntil != entry.UntilAfter)
                {
                    throw new InvalidOperationException(
                        "Wage recovery conflicts with a newer hire period; payment paused.");
                }
                if (characterApplied < entry.Sequence)
                {
                    ValidateTerms(person, entry);
                }
                if (worldApplied < entry.Sequence)
                {
                    // Ownership of the chest's ZDO is needed before writing its inventory and
                    // receipt. If the claim does not take effect now, the entry is retried later.
                    net!.ClaimOwnership();
                    if (!net.IsOwner())
                    {
                        return false;
                    }
                    if (sourceApplied && !FamilyHome.IsHouseholdChest(chest!, true))
                    {
                        return false;
                    }
                }
                // Order matters: chest contents, then wallet, then the chest receipt and global
                // key, then the character side. A restart at any point then finds receipts that
                // are no further ahead than the property.
                if (sourceApplied)
                {
                    RestoreProjection(chest!.GetInventory(), entry.SourceAfter,
                        true);
                }
                if (walletApplied)
                {
                    RestoreProjection(actor.PersonalInventory, entry.WalletAfter,
                        false);
                }
                if (worldApplied < entry.Sequence)
                {
                    sourceZdo!.Set(WorldReceipt, entry.Sequence);
                }
                PublishWorld(entry.Sequence);
                // The character side comes last: terms, hire period and danger, the saved personal
                // inventory, then the receipt, all persisted together.
                if (characterApplied < entry.Sequence)
                {
                    ApplyTerms(person, entry);
                    person.HireUntil = entry.UntilAfter;
                    if (entry.HireDanger != "")
                    {
                        person.HireDanger = entry.HireDanger;
                    }
                    actor.SavePersonal();
                    CharacterReceipt = entry.Sequence;
                    Plugin.Persist();
                }
            }
            // Journal entries at or below the acknowledged floor are compacted away once that
            // floor passes the ledger's own floor.
            var acknowledged = NativeTransactionAcknowledgements.Floor(
                Plugin.Family!.World, Player.m_localPlayer.GetPlayerID(),
                "wages");
            if (acknowledged > ledger.Floor)
            {
                store!.Compact(ledger, acknowledged, acknowledged);
            }
            return true;
        }
        catch (Exception exception)
        {
            // If the fault was already latched (for example, thrown by Open), the same message is
            // rethrown without wrapping it again.
            if (fault != "") { throw new InvalidOperationException(fault); }
            fault = "Wage recovery paused: " + exception.Message;
            throw new InvalidOperationException(fault, exception);
        }
    }
    /// <summary>
    /// Checks that an expedition renegotiation recorded in the entry can still be applied. Entries
    /// without an agreement skip this.
    /// </summary>
    private static void ValidateTerms(Person person, WageEntry entry)
    {
        if (entry.Agreement == "") { return; }
        var agreement = person.Expedition;
        // Danger must be either the before or the after value. If it is still the before value,
        // the state must be "Warned"; if it is the after value, the state must be "Travelling".
        if (agreement == null || agreement.Id != entry.Agreement ||
            agreement.Contract != entry.Contract ||
            ((agreement.Danger != entry.DangerBefore &&
              agreement.Danger != entry.DangerAfter) ||
             (agreement.Danger == entry.DangerBefore
                 ? agreement.State != "Warned"
                 : agreement.State != "Travelling")))
        {
            throw new InvalidOperationException(
                "Renegotiation recovery conflicts with a changed agreement; property preserved");
        }
        // A linked contract must still be accepted by this worker, at either danger value.
        if (entry.Contract != "" && !Plugin.Family!.Requests.Any(q =>
            q.Id == entry.Contract && q.Worker == person.Id &&
            q.State == "Accepted" && (q.Danger == entry.DangerBefore ||
                q.Danger == entry.DangerAfter)))
        {
            throw new InvalidOperationException(
                "Renegotiation recovery needs its original active notice contract");
        }
    }
    private static void ApplyTerms(Person person, WageEntry entry)
    {
        if (entry.Agreement == "") { return; }
        var agreement = person.Expedition!;
        // Trust is raised only while the agreement is still at the old danger, so replaying an
        // entry does not raise it twice.
        if (agreement.Danger == entry.DangerBefore)
        {
            ExpeditionTrust.Raise(agreement, entry.DangerAfter);
        }
        if (agreement.Source == "Hire")
        {
            person.HireDanger = entry.DangerAfter;
        }
        if (entry.Contract != "")
        {
            Plugin.Family!.Requests.First(q => q.Id == entry.Contract)
                .Danger = entry.DangerAfter;
        }
    }
    /// <summary>
    /// Prepares and commits one wage payment. The real chest and wallet are changed only by the
    /// Recover call after the entry is appended.
    /// </summary>
    internal static void Pay(FamilyActor actor, Container chest, int amount,
        double until, string? danger = null, string hireDanger = "")
    {
        // Deep copy made through a save and load round trip, so the planned transfer cannot touch
        // the live inventories.
        Inventory Copy(Inventory inv)
        {
            var buffer = new ZPackage();
            inv.Save(buffer);
            var copy = new Inventory("Prepared native wage", null, inv.GetWidth(),
                inv.GetHeight());
            copy.Load(new ZPackage(buffer.GetArray()));
            return copy;
        }
        if (!Recover())
        {
            throw new InvalidOperationException(
                "A previous wage awaits its loaded treasury and resident before another payment.");
        }
        if (actor.UnloadedPersonalCount != 0)
        {
            throw new InvalidOperationException(
                "Load all private item prefabs before receiving wages.");
        }
        // The player's save must be possible before a payment is prepared.
        NativeTransactionAcknowledgements.RequireSaveable();
        if (amount < 1)
        {
            throw new InvalidOperationException(
                "A paid agreement needs a positive payment");
        }
        var source = chest.GetInventory();
        var wallet = actor.PersonalInventory;
        var sourceAfter = Copy(source);
        var walletAfter = Copy(wallet);
        var remaining = amount;
        // Coins are taken stack by stack. For amount 7 with stacks of 5 and 10, 5 come from the
        // first and 2 from the second, and the loop ends once nothing remains.
        foreach (var coins in sourceAfter.GetAllItems().Where(i =>
            FamilyGear.PrefabName(i) == "Coins").ToArray())
        {
            var move = Math.Min(remaining, coins.m_stack);
            if (move == 0)
            {
                break;
            }
            var part = coins.Clone();
            part.m_stack = move;
            if (NativePropertyTransfer.Room(walletAfter, part) < move ||
                NativePropertyTransfer.Insert(walletAfter, part) != move)
            {
                throw new InvalidOperationException(
                    "The follower's private inventory has no room for their wages.");
            }
            sourceAfter.RemoveItem(coins, move);
            remaining -= move;
        }
        // Any amount left after all coin stacks means the treasury holds too little, and nothing
        // has been changed.
        if (remaining != 0)
        {
            throw new InvalidOperationException(
                "Treasury funds are insufficient.");
        }
        // The entry records projections before and after for both sides, plus the hire period
        // before and after, which Recover later compares against.
        var entry = new WageEntry
        {
            Treasury = Settlement.Key(chest),
            Person = actor.Person.Id,
            SourceBefore = Projection(source, true),
            SourceAfter = Projection(sourceAfter, true),
            WalletBefore = Wallet(actor),
            WalletAfter = Projection(walletAfter, false),
            UntilBefore = actor.Person.HireUntil,
            UntilAfter = until,
            HireDanger = hireDanger
        };
        // Only callers that pass a danger record renegotiation terms. EnsureHire passes null.
        if (danger != null)
        {
            var agreement = actor.Person.Expedition ??
                throw new InvalidOperationException("Missing expedition agreement");
            entry.Agreement = agreement.Id;
            entry.DangerBefore = agreement.Danger;
            entry.DangerAfter = danger;
            entry.Contract = agreement.Contract;
            ValidateTerms(actor.Person, entry);
        }
        // Saving the baseline may take time, so the live chest, wallet and hire period are
        // compared again with the snapshot taken before it.
        NativeTransactionAcknowledgements.SaveBaseline();
        if (Projection(source, true) != entry.SourceBefore ||
            Wallet(actor) != entry.WalletBefore ||
            actor.Person.HireUntil != entry.UntilBefore)
        {
            throw new InvalidOperationException(
                "Wage property changed during native baseline saving; payment paused.");
        }
        ValidateTerms(actor.Person, entry);
        // An entry that is still pending would leave this new entry's before values out of date,
        // so it must be settled before appending.
        if (!Recover()) { throw new InvalidOperationException("An earlier wage awaits recovery."); }
        store!.Append(ledger, entry);
        // The append is already durable, so a false result here only delays applying the entry; it
        // is not rolled back.
        if (!Recover())
        {
            throw new InvalidOperationException(
                "Committed wage awaits its loaded treasury and resident.");
        }
    }
}

/// <summary>Treasury chest designation and daily paid-following wages.</summary>
internal sealed class WageTreasury : MonoBehaviour
{
    /// <summary>
    /// Bound in Awake. Static, so the static Daily value can read it.
    /// </summary>
    private static ConfigEntry<int>? _daily;
    private float _next;
    private float _nextWarning;
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    /// <summary>
    /// Falls back to 5 before binding and never goes below 1.
    /// </summary>
    internal static int Daily => Math.Max(1, _daily?.Value ?? 5);
    private void Awake() =>
        _daily = Plugin.Config.Bind("Economy", "DailyFollowerWage", 5,
            "Actual Coins paid from your designated vanilla treasury for one in-game day of unrelated-settler following. Family follows freely; ordinary work remains contract-based.");
    /// <summary>
    /// Finds the loaded chest whose settlement key matches the stored treasury fixture. Returns
    /// null when no fixture is set, its key is blank, or the chest is not loaded.
    /// </summary>
    internal static Container? Chest
    {
        get
        {
            var fixture = Plugin.Family?.Treasury;
            return fixture == null ? null : SceneIndex.Get<Container>().FirstOrDefault(c =>
                c != null && Settlement.Key(c) == fixture.Key &&
                fixture.Key != "");
        }
    }
    /// <summary>
    /// Requires a household chest within 6 units of the player and solo play, then stores the
    /// chest's fixture and persists it.
    /// </summary>
    internal static void Designate(Container chest)
    {
        if (!Plugin.CanPlay || Plugin.Family == null || !FamilyHome.IsHouseholdChest(chest, true) ||
            Vector3.Distance(Player.m_localPlayer.transform.position,
                chest.transform.position) > 6f)
        {
            throw new InvalidOperationException(
                "Stand beside an accessible vanilla chest or barrel to designate your treasury.");
        }
        if (Plugin.Network.Networked)
        {
            throw new InvalidOperationException(
                "Treasury wages currently require solo play.");
        }
        Plugin.Family.Treasury = Settlement.Fixture(chest);
        Plugin.Persist();
        Plugin.Say("Treasury designated. Deposit vanilla Coins here for follower wages.");
    }
    /// <summary>
    /// Makes sure a resident may follow. Family members need no pay, and other adults are paid one
    /// day from the treasury unless they are already paid.
    /// </summary>
    internal static void EnsureHire(Person person, string? danger = null)
    {
        var family = Plugin.Family!;
        // In networked play only family members may follow; paid following throws.
        if (Plugin.Network.Networked)
        {
            if (HireRules.FamilyMember(family, person))
            {
                return;
            }
            throw new InvalidOperationException(
                "Paid following awaits host-authoritative treasury support. Family commands remain available.");
        }
        BoardTransferRecovery.RequireReady();
        if (!WageRecovery.Recover())
        {
            throw new InvalidOperationException(
                "A previous wage awaits its loaded treasury and resident.");
        }
        if (HireRules.FamilyMember(family, person)) { return; }
        if (person.Age < 18f)
        {
            throw new InvalidOperationException("Only adult settlers can be hired as mercenaries.");
        }
        // A resident who is already paid for the current world day needs nothing more.
        if (HireRules.Paid(family, person, Plugin.WorldDays)) { return; }
        var chest = Chest;
        if (chest == null || !FamilyHome.IsHouseholdChest(chest, true))
        {
            throw new InvalidOperationException(
                "Designate an accessible vanilla treasury near the altar before hiring.");
        }
        if (!Plugin.Actors.TryGetValue(person.Id, out var actor) ||
            actor == null || !actor.LocalAuthority)
        {
            throw new InvalidOperationException(
                "Your prospective follower must be loaded nearby.");
        }
        var inventory = chest.GetInventory();
        var wallet = actor.PersonalInventory;
        // The salary danger comes from the argument, then the current expedition, then the runtime
        // default.
        var salaryDanger = danger ?? person.Expedition?.Danger ??
            ExpeditionRuntime.DefaultDanger;
        var due = ExpeditionTrust.Daily(person, family.ActiveId, salaryDanger,
            Daily);
        // This early coin count gives a clearer message. Pay checks the funds again on its own
        // copies.
        var available = inventory.GetAllItems().Where(i =>
            FamilyGear.PrefabName(i) == "Coins").Sum(i => i.m_stack);
        if (available < due)
        {
            throw new InvalidOperationException(
                $"{person.Name} needs {due} Coins for a day up to {salaryDanger}. Treasury funds are insufficient.");
        }
        // The day is paid until the next paid-day boundary, with the salary danger recorded as the
        // hire danger and no renegotiation terms.
        WageRecovery.Pay(actor, chest, due,
            HireRules.NextPaidDay(Plugin.WorldDays), null, salaryDanger);
        Plugin.Say($"{person.Name} received {due} Coins for one day up to {salaryDanger}.");
    }
    private void Update()
    {
        if (!Plugin.CanPlay || Plugin.Family == null || Time.time < _next ||
            Plugin.Network.Networked)
        {
            return;
        }
        // Runs at most once per second of game time.
        _next = Time.time + 1;
        try
        {
            BoardTransferRecovery.Recover();
            WageRecovery.Recover();
        }
        catch (Exception exception)
        {
            // Recovery errors are shown at most every 30 unscaled seconds. The follower loop below
            // still runs.
            if (Time.unscaledTime >= _nextWarning)
            {
                _nextWarning = Time.unscaledTime + 30;
                Plugin.Say(exception.Message);
            }
        }
        // Every following resident who is not paid is hired again. While the wage fault is
        // latched, EnsureHire throws for each of them.
        foreach (var person in Plugin.Family.Residents.Where(p =>
            p.Order == "Follow" && !HireRules.Paid(Plugin.Family, p,
            Plugin.WorldDays)).ToArray())
        {
            try { EnsureHire(person); }
            catch (Exception exception)
            {
                // On failure the resident is sent home, any expedition and travel target is
                // cleared, and the change is persisted.
                person.Order = "Home";
                if (Plugin.Actors.TryGetValue(person.Id, out var actor) && actor)
                {
                    actor.CancelExpedition();
                    actor.Brain.ClearTarget();
                    actor.ResetTravel();
                }
                Plugin.Persist();
                Plugin.Say($"{person.Name} ended their paid following: {exception.Message}");
            }
        }
    }
}

/*
 * Makes worker-to-world item transfers survive crashes in solo play by journalling, for each
 * transfer, before and after snapshots of both sides: the world object (container, hearth, cottage
 * plot, gold rock, ground drop, service target or housing anchor) and the worker's inventories,
 * gear and request. Execute runs the caller's prepare delegate as a dry run and records the
 * resulting states, then rolls both sides back. It saves a native baseline, appends the intent and
 * calls Recover, which applies the entry. Recover compares each ledger entry's sequence with two
 * receipts, one kept in the character's custom data and one kept as a world global key. Each side
 * is replayed until its receipt reaches the entry. Any failure leaves a sticky fault that blocks
 * further work for the same world and player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

// Journals both participants before a board's inventories change, recovering after every native save boundary.
internal static class BoardTransferRecovery
{
    /// <summary>
    /// True only while Execute runs the prepare delegate, so RequireReady called from inside
    /// prepare does not re-enter Recover mid-transfer.
    /// </summary>
    internal static bool Preparing { get; private set; }
    /// <summary>
    /// Recover returning false means an entry is waiting for an unloaded worker or object. Invalid
    /// state makes Recover throw instead.
    /// </summary>
    internal static void RequireReady() { if (!Preparing && !Recover()) throw new InvalidOperationException("A board transaction awaits its original loaded worker or target; property preserved."); }
    static DynastyPlugin Plugin => DynastyPlugin.Instance;
    /// <summary>
    /// scope is the "world:playerId" pair the cached journal belongs to. Once fault is non-empty,
    /// Open throws it until the scope changes.
    /// </summary>
    static string scope = "", fault = "";
    static WageJournal store;
    static WageLedger ledger;
    static string CharacterKey => "dynasties.board.receipt." + Plugin.Family.World;
    /// <summary>
    /// The world receipt is written as SetGlobalKey(WorldKey + " " + sequence) and read back as the
    /// value of that key.
    /// </summary>
    static string WorldKey => "dynasties_board_" + Player.m_localPlayer.GetPlayerID();
    /// <summary>
    /// A missing receipt counts as 0, but a present value that is non-numeric or negative throws
    /// rather than being treated as 0.
    /// </summary>
    static long Read(string value) { if (!long.TryParse(value, out var result) || result < 0) throw new InvalidOperationException("Invalid board transfer receipt."); return result; }
    static long CharacterReceipt => Player.m_localPlayer.m_customData.TryGetValue(CharacterKey, out var value) ? Read(value) : 0;
    static long WorldReceipt => ZoneSystem.instance.GetGlobalKey(WorldKey, out var value) ? Read(value) : 0;
    static void Open()
    {
        var currentScope = Plugin.Family.World + ":" + Player.m_localPlayer.GetPlayerID();
        // Switching world or character drops the cached journal and any fault, so a fault raised
        // in one scope never blocks another.
        if (scope != currentScope) { scope = currentScope; store = null; ledger = null; fault = ""; }
        if (fault != "") throw new InvalidOperationException(fault);
        if (ledger == null)
        {
            store = new WageJournal(Path.Combine(Paths.ConfigPath, "ZalvaTor", "transactions"),
                Plugin.Family.World, Player.m_localPlayer.GetPlayerID(), "board");
            ledger = store.Load();
        }
        // Both receipts are checked against the ledger's Last and Floor on every open, before any
        // entry is replayed.
        WageLedger.ValidateReceipt(CharacterReceipt, ledger.Last, ledger.Floor);
        WageLedger.ValidateReceipt(WorldReceipt, ledger.Last, ledger.Floor);
    }
    /// <summary>
    /// Worker-side snapshot. Before and after states are compared as serialized JSON strings, so
    /// any change to these fields alters change detection. HomeProject is left out of the JSON when
    /// null, which keeps it out of non-housing snapshots.
    /// </summary>
    sealed class CharacterSide
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string HomeProject;
        public string Request = "", Pack = "", Personal = "", Gear = "";
    }
    /// <summary>
    /// Deep-copies the request through a JSON round trip and blanks Blocker, so blocker text alone
    /// never makes before and after snapshots differ.
    /// </summary>
    static string Request(VillageRequest q)
    {
        var copy = JsonConvert.DeserializeObject<VillageRequest>(JsonConvert.SerializeObject(q));
        copy.Blocker = "";
        return JsonConvert.SerializeObject(copy);
    }
    /// <summary>
    /// FamilyGear.Capture runs first so Person.Gear reflects what the actor currently wears. Each
    /// worn item is then rebuilt and serialized with its grid position reset to 0,0, so the saved
    /// item data carries no grid position. An unbuildable prefab throws.
    /// </summary>
    static string Capture(FamilyActor actor, VillageRequest q, bool housing = false)
    {
        FamilyGear.Capture(actor);
        var gear = actor.Person.Gear.Select(worn =>
        {
            var item = FamilyGear.Build(worn) ?? throw new InvalidOperationException("Equipment prefab is unavailable for transaction recovery.");
            item.m_gridPos = new Vector2i(0, 0);
            return new GearSlot { Slot = worn.Slot, Prefab = worn.Prefab, Quality = worn.Quality, Personal = worn.Personal, Data = FamilyGear.SaveItem(item) };
        }).ToList();
        return JsonConvert.SerializeObject(new CharacterSide
        {
            HomeProject = housing ? actor.Person.HomeProject : null,
            Request = q == null ? "" : Request(q), Pack = WageRecovery.Projection(actor.Pack.GetInventory(), false),
            Personal = WageRecovery.Projection(actor.PersonalInventory, false), Gear = JsonConvert.SerializeObject(gear)
        });
    }
    /// <summary>
    /// Validates everything before mutating anything: both inventories through trial copies, the
    /// request snapshot and the gear list. Only then does it write inventories, the request, home
    /// project and gear, and save the pack.
    /// </summary>
    static void Restore(FamilyActor actor, VillageRequest q, string json)
    {
        var side = JsonConvert.DeserializeObject<CharacterSide>(json) ?? throw new InvalidOperationException("Invalid board character snapshot.");
        ValidateInventory(actor.Pack.GetInventory(), side.Pack);
        ValidateInventory(actor.PersonalInventory, side.Personal);
        if (side.Request != "")
        {
            var previous = JsonConvert.DeserializeObject<VillageRequest>(side.Request) ?? throw new InvalidOperationException("Invalid board request snapshot.");
            previous.Validate();
            // The snapshot holds a request but no live request was supplied, so nothing can be
            // restored into; this throws before any write.
            if (q == null) throw new InvalidOperationException("Missing original request.");
        }
        var gear = ValidateGear(side.Gear);
        WageRecovery.RestoreProjection(actor.Pack.GetInventory(), side.Pack, false);
        WageRecovery.RestoreProjection(actor.PersonalInventory, side.Personal, false);
        if (q != null)
            JsonConvert.PopulateObject(side.Request, q, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        if (side.HomeProject != null) actor.Person.HomeProject = side.HomeProject;
        actor.Person.Gear = gear; actor.ApplyGear(); actor.SavePack();
    }
    /// <summary>
    /// Rejects a list longer than the slot table, null entries, unknown slots, duplicate slots and
    /// unbuildable prefabs. For example, two entries both in one slot give a distinct count of 1
    /// against 2 entries and throw.
    /// </summary>
    static List<GearSlot> ValidateGear(string json)
    {
        var gear = JsonConvert.DeserializeObject<List<GearSlot>>(json) ?? throw new InvalidOperationException("Invalid equipment snapshot.");
        if (gear.Count > FamilyState.GearSlots.Length || gear.Any(worn => worn == null || !FamilyState.GearSlots.Contains(worn.Slot))
            || gear.Select(worn => worn.Slot).Distinct().Count() != gear.Count)
            throw new InvalidOperationException("Invalid equipment slots in transaction.");
        foreach (var worn in gear) if (FamilyGear.Build(worn) == null) throw new InvalidOperationException("Equipment prefab is unavailable.");
        return gear;
    }
    /// <summary>
    /// Applies the projection to a throwaway inventory of the same size, seeded with a copy of the
    /// original. Any error RestoreProjection raises surfaces here while the real inventory is
    /// untouched.
    /// </summary>
    static void ValidateInventory(Inventory original, string projection)
    {
        var trial = new Inventory("Board recovery preparation", null, original.GetWidth(), original.GetHeight());
        NoticeStorageCapacity.Copy(original, trial);
        WageRecovery.RestoreProjection(trial, projection, false);
    }
    /// <summary>
    /// Returns true when there is nothing to do or every entry is settled, and false when an entry
    /// must wait for unloaded objects. On failure it throws and records a fault.
    /// </summary>
    internal static bool Recover()
    {
        if (!Plugin.CanPlay || Plugin.Family == null || Plugin.Network.Networked) return true;
        try
        {
            Open();
            foreach (var entry in ledger.Entries)
            {
                // Receipts are re-read per entry because earlier iterations advance them.
                var characterDone = CharacterReceipt; var worldDone = WorldReceipt;
                var asset = Plugin.Family.NoticeBoards.Any(b => b.Key == entry.Treasury);
                // For a family notice board with the character side done, only the world receipt
                // may lag, so it is published without replaying anything.
                if (asset && characterDone >= entry.Sequence)
                {
                    if (WorldReceipt < entry.Sequence) ZoneSystem.instance.SetGlobalKey(WorldKey + " " + entry.Sequence);
                    continue;
                }
                // For notice boards the world side cannot count as done ahead of the character.
                // For example, character receipt 4, world receipt 7 and entry 5 give worldDone 4,
                // so the entry is replayed.
                if (asset) worldDone = Math.Min(worldDone, characterDone);
                if (characterDone >= entry.Sequence && worldDone >= entry.Sequence) continue;
                if (entry.Treasury.StartsWith("remote:", StringComparison.Ordinal))
                {
                    // A remote entry waits only while its world side is pending and
                    // RemoteTransactions reports the world is not loaded. After replay both
                    // receipts are published and saved.
                    if (worldDone < entry.Sequence && RemoteTransactions.AwaitingLoadedWorld(entry)) return false;
                    RemoteTransactions.Replay(entry, characterDone >= entry.Sequence, worldDone >= entry.Sequence);
                    if (WorldReceipt < entry.Sequence) ZoneSystem.instance.SetGlobalKey(WorldKey + " " + entry.Sequence);
                    if (characterDone < entry.Sequence) Player.m_localPlayer.m_customData[CharacterKey] = entry.Sequence.ToString(CultureInfo.InvariantCulture);
                    Plugin.Persist(); continue;
                }
                VillageRequest q = null;
                FamilyActor actor = null;
                // The worker and request are needed only while the character side is pending. An
                // unloaded, non-authoritative or pack-less actor makes recovery wait rather than
                // fail.
                if (characterDone < entry.Sequence)
                {
                    var requestJson = JsonConvert.DeserializeObject<CharacterSide>(entry.WalletAfter).Request;
                    // The live request is matched by the Id stored in the after snapshot. A
                    // request that no longer exists is a hard fault, not a wait.
                    if (requestJson != "" && (q = Plugin.Family.Requests.FirstOrDefault(r => r.Id == JsonConvert.DeserializeObject<VillageRequest>(requestJson).Id)) == null)
                        throw new InvalidOperationException("The original board request is missing; transfer paused.");
                    if (!Plugin.Actors.TryGetValue(entry.Person, out actor) || !actor || !actor.LocalAuthority || !actor.Pack)
                        return false;
                    if (actor.UnloadedCargoCount != 0 || actor.UnloadedPersonalCount != 0)
                        throw new InvalidOperationException("Load every worker property prefab before recovering a board transfer.");
                }
                var newRequest = JsonConvert.DeserializeObject<CharacterSide>(entry.WalletAfter).Request;
                var afterRequest = newRequest == "" ? null : JsonConvert.DeserializeObject<VillageRequest>(newRequest);
                var service = entry.Treasury.StartsWith("service:", StringComparison.Ordinal);
                var housing = entry.Treasury.StartsWith("housing:", StringComparison.Ordinal);
                var housingPerson = housing ? Plugin.Family.People.FirstOrDefault(p => p.Id == entry.Person) : null;
                var housingSite = housingPerson == null ? null : Plugin.Family.HomeReservation(housingPerson);
                // Housing replays its world side against the person's home reservation, so
                // recovery waits until that site exists.
                if (housing && worldDone < entry.Sequence && housingSite == null) return false;
                Component component = null;
                if (worldDone < entry.Sequence)
                {
                    // The treasury prefix picks the lookup: access → cottage plot, homefire →
                    // fireplace, ground → item drop, service → the request's job target, gold →
                    // gold rock. Anything else is a container matched by its bare settlement key.
                    // Housing uses the actor itself.
                    component = !housing
                        ? (entry.Treasury.StartsWith("access:", StringComparison.Ordinal)
                            ? (Component)SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && "access:" + Settlement.Key(p) == entry.Treasury)
                            : entry.Treasury.StartsWith("homefire:", StringComparison.Ordinal)
                                ? SceneIndex.Get<Fireplace>().FirstOrDefault(f => f && "homefire:" + Settlement.Key(f) == entry.Treasury)
                                : entry.Treasury.StartsWith("ground:", StringComparison.Ordinal)
                                    ? SceneIndex.Get<ItemDrop>().FirstOrDefault(d => d && "ground:" + Settlement.Key(d) == entry.Treasury)
                                    : service ? BoardJobs.Target(afterRequest)
                                        : (Component)(entry.Treasury.StartsWith("gold:", StringComparison.Ordinal)
                                            ? (Component)SceneIndex.Get<GoldRock>().FirstOrDefault(c => c && "gold:" + Settlement.Key(c) == entry.Treasury)
                                            : SceneIndex.Get<Container>().FirstOrDefault(c => c && Settlement.Key(c) == entry.Treasury)))
                        : actor;
                    // The item-drop index may be stale, so it is cleared and searched once more
                    // before giving up.
                    if (worldDone < entry.Sequence && !component && entry.Treasury.StartsWith("ground:", StringComparison.Ordinal))
                    {
                        SceneIndex.Forget<ItemDrop>();
                        component = SceneIndex.Get<ItemDrop>().FirstOrDefault(d => d && "ground:" + Settlement.Key(d) == entry.Treasury);
                    }
                    // Apart from housing, a world side that is still pending waits until its
                    // object is loaded.
                    if (worldDone < entry.Sequence && !component && !housing) return false;
                }
                var worldAfter = entry.SourceAfter; var worldChanged = false;
                if (worldDone < entry.Sequence)
                {
                    // Service targets compute their after state by replaying BoardWorldEffects.
                    // Other sides let ApplySide compare the current state with the entry's before
                    // and after states.
                    var worldNow = housing ? HousingAnchorEffects.Capture(housingSite) : WorldState(component, afterRequest, service);
                    if (service) { worldAfter = BoardWorldEffects.Replay(component, afterRequest, entry.SourceBefore, entry.SourceAfter); worldChanged = worldNow != worldAfter; }
                    else if (component is GoldRock)
                    {
                        // For gold, SourceBefore is the upper bound on the current work value. For
                        // example, before 3.5 and current 5 means newer progress exists, which
                        // throws.
                        var after = float.Parse(worldNow, CultureInfo.InvariantCulture);
                        var limit = float.Parse(entry.SourceBefore, CultureInfo.InvariantCulture);
                        if (after < 0 || after > limit) throw new InvalidOperationException("Gold labor conflicts with newer progress.");
                        worldChanged = worldNow != entry.SourceAfter;
                    }
                    else worldChanged = WageLedger.ApplySide(worldDone, entry, worldNow, entry.SourceBefore, entry.SourceAfter);
                }
                // The worker is captured only while its side is pending. For housing, the
                // snapshot's home link is normalized against the reservation first.
                var walletNow = characterDone >= entry.Sequence ? "" : Capture(actor, q, housing);
                if (housing && characterDone < entry.Sequence)
                    walletNow = HousingRecoveryState.NormalizeDerivedLink(walletNow, entry.WalletBefore, entry.WalletAfter,
                        housingSite != null ? housingSite.Id : null, worldDone >= entry.Sequence);
                var walletChanged = characterDone < entry.Sequence && WageLedger.ApplySide(characterDone, entry, walletNow,
                    entry.WalletBefore, entry.WalletAfter);
                // Target states are validated on trial copies before any live object is changed,
                // so a bad snapshot stops here with both sides intact.
                if (worldChanged && !service && component is Container destination) ValidateInventory(destination.GetInventory(), worldAfter);
                if (walletChanged)
                {
                    var side = JsonConvert.DeserializeObject<CharacterSide>(entry.WalletAfter);
                    ValidateInventory(actor.Pack.GetInventory(), side.Pack);
                    ValidateInventory(actor.PersonalInventory, side.Personal);
                    ValidateGear(side.Gear);
                    if (side.Request != "") JsonConvert.DeserializeObject<VillageRequest>(side.Request).Validate();
                }
                if (worldDone < entry.Sequence && !housing)
                {
                    // Writes need native ownership of the object, so an invalid view or a failed
                    // claim makes recovery wait.
                    var nativeView = component.GetComponent<ZNetView>(); if (!nativeView || !nativeView.IsValid()) return false;
                    nativeView.ClaimOwnership(); if (!nativeView.IsOwner()) return false;
                }
                if (worldChanged)
                {
                    if (housing) HousingAnchorEffects.Restore(housingSite, worldAfter);
                    else RestoreWorld(component, worldAfter, afterRequest, service);
                }
                // A ground drop left with an empty stack is tagged on its ZDO with the entry's
                // sequence.
                if (worldDone < entry.Sequence && component is ItemDrop restored && restored.m_itemData.m_stack == 0)
                    restored.GetComponent<ZNetView>().GetZDO().Set("dynasties.housing.empty", entry.Sequence);
                if (walletChanged) Restore(actor, q, entry.WalletAfter);
                if (worldDone < entry.Sequence)
                {
                    // The world receipt is published before the character receipt and read back,
                    // and a receipt that did not take throws.
                    if (WorldReceipt < entry.Sequence) ZoneSystem.instance.SetGlobalKey(WorldKey + " " + entry.Sequence);
                    if (WorldReceipt < entry.Sequence) throw new InvalidOperationException("Board world receipt was not published.");
                }
                if (characterDone < entry.Sequence)
                {
                    Player.m_localPlayer.m_customData[CharacterKey] = entry.Sequence.ToString(CultureInfo.InvariantCulture);
                }
                Plugin.Persist();
            }
            // Journal entries below the floor acknowledged by native saves are compacted away, and
            // ground-transfer records below the new floor are cleaned up.
            var acknowledged = NativeTransactionAcknowledgements.Floor(Plugin.Family.World, Player.m_localPlayer.GetPlayerID(), "board");
            if (acknowledged > ledger.Floor) store.Compact(ledger, acknowledged, acknowledged);
            HousingGroundTransfers.Cleanup(ledger.Floor);
            return true;
        }
        catch (Exception failure)
        {
            // Only the first failure becomes the fault. Later failures rethrow that original
            // message unchanged.
            if (fault != "") throw new InvalidOperationException(fault);
            fault = "Board recovery paused: " + failure.Message;
            throw new InvalidOperationException(fault, failure);
        }
    }
    /// <summary>
    /// Serializes the world side as a comparable string. A hearth used as a service target is
    /// handled by BoardWorldEffects, not by its fuel. Any unmatched component falls through to the
    /// "gold.work" float. Floats use round-trip format so equal values compare equal as strings.
    /// </summary>
    static string WorldState(Component component, VillageRequest q, bool service)
    {
        if (component is CottagePlot plot) return VillageAccessEffects.Capture(plot);
        if (component is Fireplace hearth && !service)
            return hearth.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0).ToString("R", CultureInfo.InvariantCulture);
        if (component is FamilyActor anchor) return HousingAnchorEffects.Capture(anchor);
        if (component is ItemDrop drop) return HousingGroundTransfers.Capture(drop);
        if (service) return BoardWorldEffects.Capture(component, q);
        if (component is Container container) return WageRecovery.Projection(container.GetInventory(), false);
        return component.GetComponent<ZNetView>().GetZDO().GetFloat("gold.work", 0).ToString("R", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Mirrors WorldState's type order. Hearth fuel must be finite and within 0 to m_maxFuel, and
    /// gold work must be finite and non-negative, or it throws.
    /// </summary>
    static void RestoreWorld(Component component, string state, VillageRequest q, bool service)
    {
        if (component is CottagePlot plot) VillageAccessEffects.Restore(plot, state);
        else if (component is Fireplace hearth && !service)
        {
            if (!float.TryParse(state, NumberStyles.Float, CultureInfo.InvariantCulture, out var fuel) || float.IsNaN(fuel) || float.IsInfinity(fuel) || fuel < 0 || fuel > hearth.m_maxFuel) throw new InvalidOperationException("Invalid hearth fuel snapshot");
            hearth.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fuel);
        }
        else if (component is FamilyActor anchor) HousingAnchorEffects.Restore(anchor, state);
        else if (component is ItemDrop drop) HousingGroundTransfers.Restore(drop, state);
        else if (service) BoardWorldEffects.Restore(component, q, state);
        else if (component is Container container) WageRecovery.RestoreProjection(container.GetInventory(), state, false);
        else
        {
            if (!float.TryParse(state, NumberStyles.Float, CultureInfo.InvariantCulture, out var spent) || float.IsNaN(spent) || float.IsInfinity(spent) || spent < 0) throw new InvalidOperationException("Invalid gold labor snapshot.");
            component.GetComponent<ZNetView>().GetZDO().Set("gold.work", spent);
        }
    }
    /// <summary>
    /// Recovers, saves a native baseline, then recovers again. It returns true only when the
    /// journal is empty afterwards.
    /// </summary>
    internal static bool CheckpointForHistory()
    {
        if (Plugin.Network.Networked || !Recover()) return false;
        NativeTransactionAcknowledgements.SaveBaseline();
        return Recover() && ledger.Entries.Count == 0;
    }
    internal static void ExecuteRemote(WageEntry entry, Action validate)
    {
        if (Plugin.Network.Networked || !Recover()) throw new InvalidOperationException("Remote work waits for solo transaction recovery");
        // validate runs again after the baseline save because saving may change state before the
        // intent is appended.
        validate(); Preflight(entry); NativeTransactionAcknowledgements.SaveBaseline(); validate(); AppendIntent(entry);
        if (!Recover()) throw new InvalidOperationException("Remote intent awaits recovery");
    }
    static void Preflight(WageEntry entry)
    {
        // Failing here sets the fault before any native save has happened.
        try { store.PrepareAppend(ledger, entry); }
        catch (Exception failure) { fault = "Board transfers paused before native saving: " + failure.Message; throw new InvalidOperationException(fault, failure); }
    }
    static void AppendIntent(WageEntry entry)
    {
        // Failing here sets the fault after the native baseline was saved.
        try { store.Append(ledger, entry); }
        catch (Exception failure) { fault = "Board transfers paused after journal write failure: " + failure.Message; throw new InvalidOperationException(fault, failure); }
    }
    internal static int ExecuteProperty(FamilyActor actor, Container chest, Func<int> prepare) => Execute(actor, null, chest, prepare);
    /// <summary>
    /// prepare is only a dry run: its effects are captured and then rolled back, and the real
    /// change is applied by Recover from the journal. It returns prepare's count.
    /// </summary>
    internal static int Execute(FamilyActor actor, VillageRequest q, Component chest, Func<int> prepare, bool service = false)
    {
        if (Plugin.Network.Networked) throw new InvalidOperationException("Economic inventory transfers currently require solo play.");
        if (!Recover()) throw new InvalidOperationException("An earlier board transfer awaits its loaded worker or chest.");
        if (actor.UnloadedCargoCount != 0 || actor.UnloadedPersonalCount != 0) throw new InvalidOperationException("Board transfer needs all worker item prefabs.");
        NativeTransactionAcknowledgements.RequireSaveable();
        // For housing the actor is itself the world side, so no fixture key is looked up.
        var treasury = chest is FamilyActor ? "" : Settlement.Fixture(chest).Key;
        var housing = chest is FamilyActor;
        var worldBefore = WorldState(chest, q, service); var walletBefore = Capture(actor, q, housing);
        var worldAfter = worldBefore; var walletAfter = walletBefore; int count; var succeeded = false; var blocker = q?.Blocker ?? "";
        try { Preparing = true; count = prepare(); blocker = q?.Blocker ?? ""; worldAfter = WorldState(chest, q, service); walletAfter = Capture(actor, q, housing); succeeded = true; }
        finally
        {
            Preparing = false;
            // Rolls back whenever prepare threw or changed anything. The worker is restored in a
            // nested finally so it runs even if the world restore throws. The blocker prepare
            // produced, or the original one if it threw, is reapplied to the live request.
            if (!succeeded || worldBefore != worldAfter || walletBefore != walletAfter)
            { try { RestoreWorld(chest, worldBefore, q, service); } finally { Restore(actor, q, walletBefore); if (q != null) q.Blocker = blocker; Plugin.Persist(); } }
            NativeTransactionAcknowledgements.DrainDestroyed();
        }
        // A prepare that changed nothing needs no journal entry.
        if (worldBefore == worldAfter && walletBefore == walletAfter) return count;
        // A transfer must change both sides. A one-sided change throws, and the rollback above has
        // already undone it.
        if (worldBefore == worldAfter || walletBefore == walletAfter) throw new InvalidOperationException("Board transfer must change both native save sides.");
        var entry = new WageEntry { Treasury = housing ? "housing:" + actor.Person.Id : (service ? "service:" : chest is Fireplace ? "homefire:" : chest is ItemDrop ? "ground:" : chest is GoldRock ? "gold:" : chest is CottagePlot ? "access:" : "") + treasury,
            Person = actor.Person.Id, SourceBefore = worldBefore, SourceAfter = worldAfter, WalletBefore = walletBefore, WalletAfter = walletAfter, UntilBefore = 0, UntilAfter = 1 };
        Preflight(entry);
        NativeTransactionAcknowledgements.SaveBaseline();
        // The baseline save must leave both sides exactly as captured before the intent is
        // appended, otherwise nothing is committed.
        if (Capture(actor, q, housing) != walletBefore || WorldState(chest, q, service) != worldBefore)
            throw new InvalidOperationException("Property changed while preparing its native baseline; no intent was committed.");
        // Earlier entries must be settled before this intent is appended.
        if (!Recover()) throw new InvalidOperationException("An earlier board transfer awaits recovery.");
        AppendIntent(entry);
        // This Recover call applies the new entry. If it must wait, the intent stays in the
        // journal and is replayed later.
        if (!Recover()) throw new InvalidOperationException("Committed board transfer awaits its worker or chest.");
        return count;
    }
}

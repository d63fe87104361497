/*
 * Runs logging for unloaded trees in the background and delivers the harvest into remembered
 * household chests and stockpile counters, working on world objects found through a random
 * identity key written onto each ZDO. Remember, run by Tick at most every five seconds, rebuilds
 * the list of trees near active logging markers and the list of usable stores. Tick then, on the
 * host only, replays any pending receipt through Commit, which writes to each target and then
 * destroys the source. A Harmony prefix blocks damage to any tree that still carries a receipt.
 * Drops and Health walk a tree's log, stump and sub-log prefab chain to a depth of five.
 */
namespace ZalvaTor;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

internal static class BackgroundTimber
{
    /// <summary>
    /// Per-resident status text keyed by person id, filled by Tick and cleared by Reset.
    /// </summary>
    internal static readonly Dictionary<string, string> Status = new();
    /// <summary>
    /// ZDO string holding a JSON list of Delivery records; a non-empty value marks a harvest that
    /// is still waiting to be committed.
    /// </summary>
    private const string Receipt = "dynasties.background.receipt";
    /// <summary>
    /// Time.time at or after which Tick next calls Remember; starting at zero makes the first Tick
    /// scan at once.
    /// </summary>
    private static float _scan = 0f;
    /// <summary>
    /// Identity key to ZDO cache; entries can go stale, so Resolve re-checks each hit before
    /// returning it.
    /// </summary>
    private static readonly Dictionary<string, ZDO> Index = new();
    private const string Identity = "dynasties.background.identity";
    private static bool _indexed;

    /// <summary>
    /// One target of a harvest: Items and Width/Height fill a household chest, while Resource and
    /// Count add to a stockpile counter.
    /// </summary>
    [Serializable]
    private sealed class Delivery
    {
        public long User;
        public uint Id;
        public string Key = "";
        public int Count;
        public string Resource = "";
        public int Width;
        public int Height;
        public List<PackItem>? Items;
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    private static class PendingHarvest
    {
        /// <summary>
        /// Returning false skips the game's damage while a receipt is pending; a missing view or
        /// ZDO yields "" and damage proceeds normally.
        /// </summary>
        private static bool Prefix(TreeBase __instance) =>
            (__instance.GetComponent<ZNetView>()?.GetZDO()?.GetString(Receipt, "") ?? "") == "";
    }

    /// <summary>
    /// Clears every cache, so the next Resolve miss rescans all ZDOs and the next Tick scans
    /// immediately.
    /// </summary>
    internal static void Reset()
    {
        Index.Clear();
        _indexed = false;
        _scan = 0f;
        Status.Clear();
    }

    /// <summary>
    /// Reads the identity without creating one, unlike Identify.
    /// </summary>
    internal static string KnownKey(ZDO data) => data.GetString(Identity, "");

    /// <summary>
    /// Assigns a 32-character hex GUID when the ZDO has none, taking ownership before writing it,
    /// and always refreshes the Index entry.
    /// </summary>
    internal static string Identify(ZDO data)
    {
        var key = data.GetString(Identity, "");
        if (key == "")
        {
            key = Guid.NewGuid().ToString("N");
            Own(data);
            data.Set(Identity, key);
        }
        Index[key] = data;
        return key;
    }

    internal static void BindIdentity(ZDO data, string key)
    {
        // Accepts only the 32 hex digits that the "N" GUID format produces; binding the same key
        // again is allowed.
        if (key.Length != 32 || !key.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Invalid stable world identity");
        }
        var existing = data.GetString(Identity, "");
        if (existing != "" && existing != key)
        {
            throw new InvalidOperationException("World identity conflict");
        }
        Own(data);
        data.Set(Identity, key);
        Index[key] = data;
    }

    /// <summary>
    /// A cached hit counts only if the ZDO still carries this key and ZDOMan still maps its uid to
    /// that same instance. On a miss the full object table is scanned once; after that, misses rely
    /// on Identify and BindIdentity having added the key.
    /// </summary>
    internal static ZDO? Resolve(string key)
    {
        if (key == "") return null;
        if (Index.TryGetValue(key, out var cached)
            && cached.GetString(Identity, "") == key
            && ZDOMan.instance.GetZDO(cached.m_uid) == cached) return cached;
        if (!_indexed)
        {
            // Reads ZDOMan's private object table by reflection.
            var objects = (Dictionary<ZDOID, ZDO>)AccessTools.Field(
                typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
            foreach (var data in objects.Values)
            {
                var id = data.GetString(Identity, "");
                // If two ZDOs share an identity, the one enumerated last wins.
                if (id != "") Index[id] = data;
            }
            _indexed = true;
        }
        return Index.TryGetValue(key, out var found)
            && found.GetString(Identity, "") == key
            && ZDOMan.instance.GetZDO(found.m_uid) == found ? found : null;
    }

    /// <summary>
    /// Looks up by identity key alone; user and id are not consulted.
    /// </summary>
    private static ZDO? Data(long user, uint id, string key) => Resolve(key);

    /// <summary>
    /// A ZDO counts as loaded if this scene has an instance of it, or if a networked host has a
    /// ready peer within 256 units of it. Background reads and writes skip loaded objects.
    /// </summary>
    private static bool Loaded(ZDO data)
    {
        if (ZNetScene.instance.FindInstance(data.m_uid)) return true;
        var plugin = DynastyPlugin.Instance;
        return plugin.Network.Networked && ZNet.instance.IsServer()
            && ZNet.instance.GetPeers().Any(peer => peer.IsReady()
                && Vector3.Distance(peer.GetRefPos(), data.GetPosition()) < 256f);
    }

    /// <summary>
    /// Every ZDO write in this class is preceded by this call.
    /// </summary>
    private static void Own(ZDO data) => data.SetOwner(ZDOMan.GetSessionID());

    /// <summary>
    /// False when the log is gone, has a pending receipt, is loaded, changed prefab, or its marker
    /// is gone or disabled. Planted trees also need the marker's planted option. Otherwise the
    /// axe's tier must reach the tree's minimum; for example, minimum 2 with axe tier 1 gives
    /// false.
    /// </summary>
    private static bool Available(RememberedTimber entry, ItemDrop.ItemData axe)
    {
        var log = Data(entry.User, entry.Id, entry.Key);
        var marker = Data(entry.MarkerUser, entry.MarkerId, entry.MarkerKey);
        if (log == null || log.GetString(Receipt, "") != "" || Loaded(log)
            || marker == null || !marker.GetBool("dynasties.logging.enabled", true)
            || log.GetPrefab() != entry.Prefab) return false;
        if (log.GetBool("dynasties.tree.planted", false)
            && !marker.GetBool("dynasties.logging.planted", false)) return false;
        var prefab = ZNetScene.instance.GetPrefab(entry.Prefab);
        var tree = prefab ? prefab.GetComponent<TreeBase>() : null;
        return tree && tree.m_minToolTier <= axe.m_shared.m_toolTier;
    }

    internal static void Tick(DynastyPlugin plugin, float seconds)
    {
        var family = plugin.Family;
        if (family == null || ZDOMan.instance == null
            || !ZNetScene.instance) return;
        family.BackgroundTimber ??= new();
        family.BackgroundStores ??= new();
        // Guests only report whether each eligible resident has a loaded actor.
        if (plugin.Network.Networked && !ZNet.instance.IsServer())
        {
            // Jobs, loads, and simulation are authoritative on the host.
            foreach (var person in family.Residents.Where(BackgroundTimberRules.Eligible))
            {
                // A resident with no live actor gets the paused message; a loaded one has its
                // status cleared.
                if (!plugin.Actors.TryGetValue(person.Id, out var actor) || !actor)
                    Status[person.Id] = "Unloaded logging for guest villages is paused in this alpha. Return near the work area.";
                else Status.Remove(person.Id);
            }
            return;
        }
        if (Time.time >= _scan)
        {
            // For example, a scan at Time.time 12.3 schedules the next one for 17.3.
            _scan = Time.time + 5f;
            Remember(plugin);
        }
        // Iterates a copy because plans are removed inside the loop.
        foreach (var plan in family.BackgroundTimber.ToArray())
        {
            var log = Data(plan.User, plan.Id, plan.Key);
            // Drops a plan whose ZDO is gone or now holds a different prefab.
            if (log == null || log.GetPrefab() != plan.Prefab)
            {
                family.BackgroundTimber.Remove(plan);
                continue;
            }
            var receipt = log.GetString(Receipt, "");
            if (receipt != "")
            {
                // Commit destroys the source only after all targets succeed, so a null lookup here
                // means done; otherwise the receipt stays and is retried on the next Tick.
                Commit(log, JsonConvert.DeserializeObject<List<Delivery>>(receipt)!);
                if (Data(plan.User, plan.Id, plan.Key) == null)
                    family.BackgroundTimber.Remove(plan);
            }
        }
        // Overwrites the status of every eligible resident on each host Tick.
        foreach (var person in family.Residents.Where(BackgroundTimberRules.Eligible))
            Status[person.Id] = "Board assignments require a loaded worker and reachable delivery chest";
        // Clears worker assignment and progress on every remembered tree.
        foreach (var entry in family.BackgroundTimber)
        {
            entry.Worker = "";
            entry.Seconds = 0f;
        }
    }

    internal static void Remember(DynastyPlugin plugin)
    {
        var family = plugin.Family;
        var markers = SceneIndex.Get<LoggingMarker>()
            .Where(marker => marker && marker.Active).ToArray();
        // Maps identity to remembered tree; if two entries share a key, the first is kept.
        var existing = new Dictionary<string, RememberedTimber>();
        foreach (var entry in family.BackgroundTimber)
            if (!existing.ContainsKey(entry.Key)) existing.Add(entry.Key, entry);
        // Collects entries whose loaded tree no longer qualifies; they are dropped after the scan
        // unless a later visit to the same entry qualifies.
        var seen = new HashSet<RememberedTimber>();
        var identities = new Dictionary<LoggingMarker, string>();
        foreach (var tree in SceneIndex.Get<TreeBase>().Where(tree => tree))
        {
            var data = tree.GetComponent<ZNetView>()?.GetZDO();
            if (data == null) continue;
            var key = data.GetString(Identity, "");
            existing.TryGetValue(key, out var entry);
            // Picks the first active marker within 20 units whose tree position passes the ward
            // access check, so the choice follows SceneIndex order.
            var marker = markers.FirstOrDefault(marker =>
                Vector3.Distance(marker.transform.position, tree.transform.position) <= 20f
                && PrivateArea.CheckAccess(tree.transform.position, 0f, false, false));
            // A tree also needs a remembered route from the marker.
            if (!marker || !RouteMemory.Have(marker.transform.position,
                tree.transform.position))
            {
                if (entry != null) seen.Add(entry);
                continue;
            }
            // New trees stop being added at 4096 entries, but existing ones keep refreshing.
            if (entry == null && family.BackgroundTimber.Count >= 4096) continue;
            // Only qualifying trees receive an identity; others are never written to.
            key = Identify(data);
            if (entry == null)
            {
                entry = new RememberedTimber
                {
                    Key = key, User = data.m_uid.UserID, Id = data.m_uid.ID,
                    Prefab = data.GetPrefab(),
                    X = tree.transform.position.x, Y = tree.transform.position.y,
                    Z = tree.transform.position.z,
                };
                family.BackgroundTimber.Add(entry);
                existing[key] = entry;
            }
            seen.Remove(entry);
            // The key stays fixed while the uid is refreshed on each scan.
            entry.User = data.m_uid.UserID;
            entry.Id = data.m_uid.ID;
            // Caches each marker's identity so it is assigned once per scan.
            if (!identities.TryGetValue(marker, out var markerKey))
                identities[marker] = markerKey = Identify(marker.Data);
            entry.MarkerKey = markerKey;
            entry.MarkerUser = marker.Data.m_uid.UserID;
            entry.MarkerId = marker.Data.m_uid.ID;
        }
        if (seen.Count > 0)
            family.BackgroundTimber.RemoveAll(seen.Contains);
        // Iterates a copy because stores are removed inside the loop.
        foreach (var entry in family.BackgroundStores.ToArray())
        {
            var data = Data(entry.User, entry.Id, entry.Key);
            if (data == null || data.GetPrefab() != entry.Prefab)
                family.BackgroundStores.Remove(entry);
            else if (Loaded(data))
            {
                // An unreachable, private, or unconfigured loaded chest
                // must drop its catalog visibility.
                var loaded = ZNetScene.instance.FindInstance(data.m_uid);
                var loadedContainer = loaded.GetComponent<Container>();
                var loadedPiece = loaded.GetComponent<Piece>();
                var reachable = PrivateArea.CheckAccess(data.GetPosition(), 0f,
                    false, false);
                // A household chest (empty Resource) must be reachable, a household chest and
                // allowed for its recorded home; a stockpile must be a reachable, designated
                // piece.
                var eligible = entry.Resource == "" ? reachable
                    && FamilyHome.IsHouseholdChest(loadedContainer, false)
                    && Settlement.ChestAllowed(loadedContainer,
                        new Vector3(entry.HomeX, entry.HomeY, entry.HomeZ))
                    : loadedPiece && reachable
                    && FamilyStockpile.Designated(loadedPiece);
                if (!eligible) family.BackgroundStores.Remove(entry);
            }
        }
        // Covers each resident's home plus the plugin's home, without duplicates, adding every
        // accessible chest with its current size.
        var places = family.Residents.Select(Settlement.HomeFor).Append(plugin.Home).Distinct();
        foreach (var home in places)
            foreach (var chest in FamilyHome.AccessibleChests(home))
                Store(family, chest.GetComponent<ZNetView>().GetZDO(), home, "",
                    chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight());
    }

    /// <summary>
    /// Skips a chest already recorded with the same identity and a home within 1 unit, so one chest
    /// can appear once per home. Calling Identify gives the chest an identity.
    /// </summary>
    private static void Store(FamilyState f, ZDO data, Vector3 home, string resource, int width, int height)
    {
        if (f.BackgroundStores.Any(entry => entry.Key == Identify(data)
            && Vector3.Distance(new Vector3(entry.HomeX, entry.HomeY, entry.HomeZ), home) < 1f)) return;
        f.BackgroundStores.Add(new RememberedStore
        {
            Key = Identify(data), User = data.m_uid.UserID, Id = data.m_uid.ID,
            Prefab = data.GetPrefab(), HomeX = home.x, HomeY = home.y, HomeZ = home.z,
            Resource = resource, Width = width, Height = height,
        });
    }

    /// <summary>
    /// Sizes the inventory from the remembered width and height and loads the stored bytes, leaving
    /// it empty if the ZDO has none.
    /// </summary>
    private static Inventory InventoryOf(RememberedStore store, ZDO data)
    {
        // Preserve native storage empty-slot semantics.  Never turn a
        // sparse slot index into an enumeration index.
        var inventory = new Inventory("Background household storage", null,
            store.Width, store.Height);
        var bytes = data.GetByteArray(ZDOVars.s_items, null);
        if (bytes != null) NativeInventoryData.Load(inventory, new ZPackage(bytes));
        return inventory;
    }

    /// <summary>
    /// These root crops are never eaten.
    /// </summary>
    private static bool PlantingRoot(ItemDrop.ItemData item) =>
        item.m_dropPrefab && new[] { "Carrot", "Turnip", "Onion" }.Contains(item.m_dropPrefab.name);

    /// <summary>
    /// Raises health by half the food value over the resident's cap, which is at least 1. For
    /// example, food 30 and cap 60 add 0.25, clamped at 1.
    /// </summary>
    private static void Nourish(DynastyPlugin plugin, Person person, ItemDrop.ItemData food)
    {
        var cap = plugin.ResidentHealth.Value
            * FamilyState.Frailty(person.Age, plugin.ElderAge.Value, plugin.MaxAge.Value);
        person.HealthFraction = Mathf.Min(1, person.HealthFraction
            + food.m_shared.m_food * .5f / Mathf.Max(1f, cap));
        person.LastMealDay = plugin.WorldDays;
    }

    /// <summary>
    /// Eats from the resident's pack first, else from an unloaded, non-private household store of
    /// their home, and returns false if neither has allowed food.
    /// </summary>
    private static bool Eat(DynastyPlugin plugin, Person person)
    {
        for (var slot = 0; slot < person.Pack.Count; slot++)
        {
            var item = person.Pack[slot];
            var data = FamilyGear.Build(item);
            if (item.Stack <= 0 || data == null || !FamilyMeals.Allowed(person, data)
                || PlantingRoot(data)) continue;
            // Removes the pack entry once its stack reaches zero.
            if (--item.Stack == 0) person.Pack.Remove(item);
            Nourish(plugin, person, data);
            return true;
        }
        var home = Settlement.HomeFor(person);
        foreach (var store in plugin.Family.BackgroundStores
            .Where(s => s.Resource == "" && Vector3.Distance(home, new Vector3(s.HomeX, s.HomeY, s.HomeZ)) < 1f))
        {
            var data = Data(store.User, store.Id, store.Key);
            if (data == null || Loaded(data) || PlayerHomeStorage.Private(data)) continue;
            var inventory = InventoryOf(store, data);
            var food = inventory.GetAllItems().Where(i => FamilyMeals.Allowed(person, i)
                    && !PlantingRoot(i))
                .OrderBy(i => i.m_shared.m_food + i.m_shared.m_foodStamina + i.m_shared.m_foodEitr)
                .FirstOrDefault();
            if (food == null) continue;
            inventory.RemoveItem(food, 1);
            // The changed inventory is written back into the chest's ZDO after taking ownership.
            var save = new ZPackage();
            inventory.Save(save);
            Own(data);
            data.Set(ZDOVars.s_items, save.GetArray());
            Nourish(plugin, person, food);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Totals the health across the tree and its log and stump chain; each sub-log counts once per
    /// sub-log point. For example, tree 100 with a log of 50 carrying two sub-logs of 20 gives 100
    /// + 50 + 40 = 190.
    /// </summary>
    private static float Health(GameObject prefab, int depth = 0)
    {
        // The depth cap ends recursion through self-referencing prefabs.
        if (depth > 5) return 0;
        var tree = prefab.GetComponent<TreeBase>();
        var log = prefab.GetComponent<TreeLog>();
        if (tree) return tree.m_health
            + (tree.m_logPrefab ? Health(tree.m_logPrefab, depth + 1) : 0)
            + (tree.m_stubPrefab ? Health(tree.m_stubPrefab, depth + 1) : 0);
        if (log) return log.m_health
            + (log.m_subLogPrefab ? log.m_subLogPoints.Length * Health(log.m_subLogPrefab, depth + 1) : 0);
        return prefab.GetComponent<Destructible>()?.m_health ?? 0;
    }

    /// <summary>
    /// Adds item name to stack count from one call to GetDropList on the tree, log or
    /// DropOnDestroyed table, then follows log, stump, spawned and sub-log prefabs up to depth
    /// five.
    /// </summary>
    internal static void Drops(GameObject prefab, Dictionary<string, int> result, int depth = 0)
    {
        if (depth > 5) return;
        var tree = prefab.GetComponent<TreeBase>();
        var log = prefab.GetComponent<TreeLog>();
        var table = tree ? tree.m_dropWhenDestroyed
            : log ? log.m_dropWhenDestroyed
            : prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
        if (table != null)
            foreach (var drop in table.GetDropList())
                if (drop.GetComponent<ItemDrop>())
                    result[drop.name] = (result.TryGetValue(drop.name, out var value) ? value : 0)
                        + drop.GetComponent<ItemDrop>().m_itemData.m_stack;
        if (tree)
        {
            if (tree.m_logPrefab) Drops(tree.m_logPrefab, result, depth + 1);
            if (tree.m_stubPrefab) Drops(tree.m_stubPrefab, result, depth + 1);
        }
        var destructible = prefab.GetComponent<Destructible>();
        if (destructible && destructible.m_spawnWhenDestroyed)
        {
            var child = destructible.m_spawnWhenDestroyed;
            var drop = child.GetComponent<ItemDrop>();
            // A spawned item counts directly; any other spawned prefab is walked for its own
            // drops.
            if (drop)
                result[child.name] = (result.TryGetValue(child.name, out var value) ? value : 0)
                    + drop.m_itemData.m_stack;
            else Drops(child, result, depth + 1);
        }
        if (log && log.m_subLogPrefab)
            for (var i = 0; i < log.m_subLogPoints.Length; ++i)
                Drops(log.m_subLogPrefab, result, depth + 1);
    }

    /// <summary>
    /// Fills household stores of the resident's home in list order, simulating on cached
    /// inventories so later drops see space used by earlier ones. Returns null if any drop cannot
    /// be built or placed in full.
    /// </summary>
    private static List<Delivery>? Plan(DynastyPlugin plugin, Person person,
        Dictionary<string, int> drops)
    {
        var home = Settlement.HomeFor(person);
        var plan = new List<Delivery>();
        var inventories = new Dictionary<ZDOID, Inventory>();
        foreach (var drop in drops)
        {
            var count = drop.Value;
            foreach (var store in plugin.Family.BackgroundStores.Where(s =>
                Vector3.Distance(home, new Vector3(s.HomeX, s.HomeY, s.HomeZ)) < 1f && s.Resource == ""))
            {
                var data = Data(store.User, store.Id, store.Key);
                if (data == null || Loaded(data) || data.GetPrefab() != store.Prefab
                    || PlayerHomeStorage.Private(data)) continue;
                var delivery = plan.FirstOrDefault(p => p.Key == store.Key);
                if (store.Resource != "")
                {
                    if (!data.GetBool("dynasties.stockpile", true)) continue;
                    var take = Math.Min(count, Math.Max(0, 1000 - data.GetInt("dynasties.stockpile.count", 0) - (delivery?.Count ?? 0)));
                    if (take <= 0) continue;
                    delivery ??= new Delivery { Key = store.Key, User = data.m_uid.UserID, Id = data.m_uid.ID, Resource = drop.Key };
                    if (!plan.Contains(delivery)) plan.Add(delivery);
                    delivery.Count += take;
                    count -= take;
                }
                else
                {
                    if (!inventories.TryGetValue(data.m_uid, out var inventory))
                        inventories[data.m_uid] = inventory = InventoryOf(store, data);
                    // Each drop goes into one store as a whole stack and is never split across
                    // stores.
                    var probe = FamilyGear.Build(new PackItem { Prefab = drop.Key, Stack = count });
                    if (probe == null) return null;
                    if (!inventory.CanAddItem(probe) || !inventory.AddItem(probe)) continue;
                    delivery ??= new Delivery { Key = store.Key, User = data.m_uid.UserID,
                        Id = data.m_uid.ID, Width = store.Width, Height = store.Height, Items = new() };
                    if (!plan.Contains(delivery)) plan.Add(delivery);
                    // Items bound for the same store gather on one Delivery.
                    delivery.Items!.Add(new PackItem { Prefab = drop.Key, Stack = count });
                    count = 0;
                }
                if (count == 0) break;
            }
            if (count > 0) return null;
        }
        return plan;
    }

    private static void Commit(ZDO source, List<Delivery> deliveries)
    {
        // Each target is flagged with the source's identity, so a replayed receipt skips targets
        // it already filled.
        var receipt = "dynasties.background." + Identify(source);
        foreach (var delivery in deliveries)
        {
            var data = Data(delivery.User, delivery.Id, delivery.Key);
            // Stopping here leaves the source and its receipt in place for the next Tick; earlier
            // targets stay flagged.
            if (data == null || Loaded(data)) return;
            if (delivery.Items != null && PlayerHomeStorage.Private(data)) return;
            if (data.GetBool(receipt, false)) continue;
            Own(data);
            if (delivery.Items != null)
            {
                var inventory = new Inventory("Background delivery", null, delivery.Width, delivery.Height);
                var bytes = data.GetByteArray(ZDOVars.s_items, null);
                if (bytes != null) NativeInventoryData.Load(inventory, new ZPackage(bytes));
                foreach (var item in delivery.Items)
                {
                    var built = FamilyGear.Build(item);
                    // Returning before the write leaves this target unchanged and unflagged.
                    if (built == null || !inventory.CanAddItem(built) || !inventory.AddItem(built)) return;
                }
                var save = new ZPackage();
                inventory.Save(save);
                data.Set(ZDOVars.s_items, save.GetArray());
            }
            else data.Set("dynasties.stockpile.count", data.GetInt("dynasties.stockpile.count", 0) + delivery.Count);
            data.Set(receipt, true);
        }
        // The source is destroyed only after every target has been written and flagged.
        Own(source);
        ZDOMan.instance.DestroyZDO(source);
    }
}

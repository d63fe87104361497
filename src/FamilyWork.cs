/*
 * Finds and carries out home-side chores for a family actor around a home point. The lookup
 * methods rebuild static caches of ripe pickables, kitchen stations and prey within WorkRange,
 * then filter them by what the actor accepts and by CanTryChore, and return the nearest or first
 * match. The action methods check their conditions again at the target, change the pack, the world
 * object or the station's ZDO, and call SavePack after changing the pack. How much an actor may
 * take flows through CollectAmount, which layers stack size, inventory and weight room, village
 * requests, haul batches and delivery-plan space. Forget clears all cached state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    // =======================================================================
    // Home-side chores for family members: harvesting ripe pickables,
    // gathering loose drops, cooking carried or stored raw food, and stocking
    // household storage from the pack.
    // =======================================================================
    internal static class FamilyWork
    {
        /// <summary>
        /// Pickables within Radius of home that are unpicked and yield food or a loose resource;
        /// replaced on every Scan.
        /// </summary>
        private static Pickable[] _ripe = Array.Empty<Pickable>();
        /// <summary>
        /// Characters within Radius of home that FamilyHunting.IsPrey accepts; replaced on every
        /// Scan.
        /// </summary>
        private static Character[] _prey = Array.Empty<Character>();
        /// <summary>
        /// Stations that FamilyMeals.KitchenAt accepts for the scanned home, in SceneIndex order.
        /// </summary>
        private static CookingStation[] _stations = Array.Empty<CookingStation>();
        /// <summary>
        /// Cached drops near _dropsAt; unlike the other caches, only LooseSupplies refreshes this
        /// one, at most every two seconds unless the home point moves.
        /// </summary>
        private static ItemDrop[] _drops = Array.Empty<ItemDrop>();
        /// <summary>
        /// Time.time at which the drop cache expires; zero forces a rescan on the next
        /// LooseSupplies call.
        /// </summary>
        private static float _nextDropScan;
        /// <summary>
        /// Home point the drop cache was built for; a move of more than 0.1 units triggers a
        /// rescan.
        /// </summary>
        private static Vector3 _dropsAt;
        /// <summary>
        /// Stations that rejected UseItem, mapped to the Time.time until which FreeStation and
        /// CanCook skip them.
        /// </summary>
        private static readonly Dictionary<CookingStation, float> Rebuffed = new Dictionary<CookingStation, float>();

        /// <summary>
        /// Cap on loose-resource units a non-stonecutter carries at once, counted across all
        /// loose-resource stacks in the pack.
        /// </summary>
        internal const int HaulBatch = 50;

        /// <summary>
        /// Resets every cache, including the SceneIndex caches for the three scanned component
        /// types; _dropsAt is left alone because the zeroed timer already forces a rescan.
        /// </summary>
        internal static void Forget()
        {
            _nextDropScan = 0f;
            _drops = Array.Empty<ItemDrop>();
            Rebuffed.Clear();
            SceneIndex.Forget<Pickable>(); SceneIndex.Forget<CookingStation>(); SceneIndex.Forget<ItemDrop>();
            _ripe = Array.Empty<Pickable>(); _prey = Array.Empty<Character>(); _stations = Array.Empty<CookingStation>();
        }

        /// <summary>
        /// Read on every use, so a changed WorkRange takes effect at the next scan.
        /// </summary>
        private static float Radius => DynastyPlugin.Instance.WorkRange;
        /// <summary>
        /// Distances are measured from home, not from the actor; drops are not scanned here.
        /// </summary>
        private static void Scan(Vector3 home)
        {
            _ripe = SceneIndex.Get<Pickable>().Where(c => c && Vector3.Distance(c.transform.position, home) <= Radius
                && !c.GetPicked() && (IsFood(c.m_itemPrefab) || IsLooseResource(c.m_itemPrefab))).ToArray();
            _stations = SceneIndex.Get<CookingStation>().Where(s => FamilyMeals.KitchenAt(s, home)).ToArray();
            _prey = Character.GetAllCharacters().Where(c => c && Vector3.Distance(c.transform.position, home) <= Radius
                && FamilyHunting.IsPrey(c)).ToArray();
        }

        /// <summary>
        /// A missing prefab or a prefab without an ItemDrop gives false; otherwise the item must
        /// have a positive food value.
        /// </summary>
        private static bool IsFood(GameObject prefab)
        {
            ItemDrop d = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return d && d.m_itemData.m_shared.m_food > 0f;
        }

        /// <summary>
        /// Exact, case-sensitive match on the prefab name, so only prefabs with exactly these names
        /// count.
        /// </summary>
        internal static bool IsLooseResource(GameObject prefab)
        {
            return prefab && (prefab.name == "Wood" || prefab.name == "Stone" ||
                prefab.name == "Flint" || prefab.name == "Coal" ||
                prefab.name == "Resin" || prefab.name == "Feathers" ||
                prefab.name == "RoundLog" || prefab.name == "FineWood");
        }

        /// <summary>
        /// Rescans, then filters the cache again because crops may have been picked since. With an
        /// actor, the crop must pass acceptance, the chore gate and CanHarvest. With
        /// nearbyResources set, only loose resources within 8 units of from qualify. The nearest to
        /// from wins, and null means none qualified.
        /// </summary>
        internal static Pickable RipeCrop(Vector3 home, Vector3 from,
            FamilyActor actor = null, bool nearbyResources = false)
        {
            Scan(home);
            return _ripe.Where(p => p && !p.GetPicked()
                && (actor == null || (actor.AcceptsWorkPrefab(p.m_itemPrefab) &&
                    actor.CanTryChore("Harvest", p) && CanHarvest(actor, p)))
                && (!nearbyResources || (IsLooseResource(p.m_itemPrefab) &&
                    Vector3.Distance(from, p.transform.position) <= 8f)))
                .OrderBy(p => Vector3.Distance(p.transform.position, from)).FirstOrDefault();
        }

        internal static Character Quarry(Vector3 home, Vector3 from,
            FamilyActor actor = null)
        {
            Scan(home);
            // A searcher at or beyond Radius from home gets no quarry, so hunts start only inside
            // the work area; the prey filter then uses a strict < Radius, while Scan used <=.
            if (Vector3.Distance(from, home) >= Radius) return null;
            return _prey.Where(c => c && !c.IsDead() && !c.IsTamed() &&
                Vector3.Distance(c.transform.position, home) < Radius &&
                (actor == null || actor.CanTryChore("Hunt", c)))
                .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
        }

        internal static ItemDrop LooseSupplies(Vector3 home, Vector3 from,
            FamilyActor actor = null, bool nearbyResources = false)
        {
            // Scan still runs here so the other caches stay fresh, even though drops use their own
            // timer.
            Scan(home);
            // Example: a call at Time.time 10 rebuilds the cache and sets expiry to 12, so calls
            // at 10.5 or 11.9 with the same home reuse it.
            if (Time.time >= _nextDropScan || Vector3.Distance(home, _dropsAt) > 0.1f)
            {
                _nextDropScan = Time.time + 2f;
                _dropsAt = home;
                _drops = Drops(home);
            }
            // Cached drops may have been picked up or destroyed since the scan, so liveness,
            // pickup and range are checked again; with an actor, CanCarryMore also rejects drops
            // the pack cannot take any of.
            return _drops.Where(d => d && d.m_autoPickup && d.CanPickup(true) &&
                    Vector3.Distance(d.transform.position, home) <= Radius &&
                    (actor == null || (actor.AcceptsWorkItem(d.m_itemData) &&
                    actor.CanTryChore("Gather", d) && CanCarryMore(actor, d))) &&
                    (!nearbyResources || (IsLooseResource(d.m_itemData.m_dropPrefab) &&
                    Vector3.Distance(from, d.transform.position) <= 8f)))
                .OrderBy(d => Vector3.Distance(d.transform.position, from)).FirstOrDefault();
        }

        /// <summary>
        /// Only drops with a valid ZNetView, auto-pickup set and a Collectible item enter the
        /// cache.
        /// </summary>
        private static ItemDrop[] Drops(Vector3 home) =>
            SceneIndex.Get<ItemDrop>().Where(d => d &&
                d.GetComponent<ZNetView>() is ZNetView v && v.IsValid() &&
                    Vector3.Distance(d.transform.position, home) <= Radius
                    && d.m_autoPickup && Collectible(d.m_itemData)).ToArray();

        /// <summary>
        /// Returns the smaller of the inventory room and the weight room for this item.
        /// </summary>
        internal static int CarryRoom(FamilyActor actor, ItemDrop.ItemData item)
        {
            Inventory inventory = actor.Pack?.GetInventory(); if (inventory == null) return 0;
            // Weighing a one-unit clone gives the per-unit weight without touching the real stack.
            ItemDrop.ItemData one = item.Clone(); one.m_stack = 1;
            float weight = one.GetWeight();
            // Example: capacity 300, pack weight 290 and unit weight 2 give floor(10.001 / 2) = 5;
            // the 0.001 keeps an exact fit such as 294 + 3×2 from rounding down to 2. Weightless
            // items are unlimited by weight, and an overloaded pack gives 0.
            int weightRoom = weight <= 0f ? int.MaxValue :
                Math.Max(0, Mathf.FloorToInt((actor.Capacity - actor.PackWeight + 0.001f) / weight));
            return Math.Min(RoomFor(inventory, item), weightRoom);
        }

        /// <summary>
        /// Food of any type, or any material or trophy; null is never collectible.
        /// </summary>
        internal static bool Collectible(ItemDrop.ItemData item) => item != null &&
            (item.m_shared.m_food > 0f || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy);

        /// <summary>
        /// Caps are applied in a fixed order. The stack size and CarryRoom come first. A
        /// non-negative village request room then decides alone, while a negative value falls
        /// through. Loot skips the remaining caps. Loose resources are then held to the haul batch,
        /// and home-bound or follower actors to the delivery plan's space.
        /// </summary>
        internal static int CollectAmount(FamilyActor actor, ItemDrop.ItemData item,
            bool wholeHarvest = true)
        {
            if (actor.Pack?.GetInventory() == null) return 0;
            int allowed = Math.Min(item.m_stack, CarryRoom(actor, item));
            int wanted = VillageRequestRuntime.CollectionRoom(actor, item, wholeHarvest);
            if (wanted >= 0) return Math.Min(allowed, wanted);
            if (FamilyHunting.IsLoot(FamilyGear.PrefabName(item))) return allowed;
            // Loose resources are hauled in batches, except by stonecutters.
            if (IsLooseResource(item.m_dropPrefab) && actor.EffectivePriority != "Stonecutter")
                allowed = Math.Min(allowed, Math.Max(0, HaulBatch - ResourceCargo(actor)));
            // When heading home or working as a follower, take no more than the
            // delivery plan can store.
            if (actor.Person.Order == "Home" || actor.WorkingFollower)
                if (Storable(item) || IsLooseResource(item.m_dropPrefab))
                    allowed = Math.Min(allowed,
                        DeliveryPlan.Build(actor).Space(actor, item));
            return allowed;
        }

        internal static bool CanCarryMore(FamilyActor actor, ItemDrop drop)
        {
            // Passes wholeHarvest false, unlike CanHarvest, which uses the default true.
            return drop && CollectAmount(actor, drop.m_itemData, false) > 0;
        }

        internal static bool CanHarvest(FamilyActor actor, Pickable crop)
        {
            // Builds a prospective yield from the crop's prefab and allows the harvest only when
            // the whole amount fits. Setting m_dropPrefab lets CollectAmount recognise loose
            // resources, and m_amount is raised to at least 1.
            if (!FamilyFarming.MayHarvest(actor, crop)) return false;
            ItemDrop.ItemData yield = crop.m_itemPrefab
                ? crop.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
            if (yield == null) return false;
            yield.m_dropPrefab = crop.m_itemPrefab;
            yield.m_stack = Math.Max(1, crop.m_amount);
            return CollectAmount(actor, yield) >= yield.m_stack;
        }

        // ---- Cooking -------------------------------------------------------
        internal static CookingStation FreeStation(Vector3 home,
            FamilyActor actor = null, bool carriedOnly = false)
        {
            // Returns the first usable station in scan order, not the nearest. An actor who needs
            // no cooking gets null at once.
            if (actor != null && !FamilyMeals.NeedsCooking(actor)) return null;
            Scan(home);
            foreach (CookingStation s in _stations)
            {
                if (!s) continue;
                ZNetView v = s.GetComponent<ZNetView>();
                // An invalid view, a board reservation, no free slot, no fire or an active backoff
                // rules a station out.
                if (v == null || !v.IsValid() || BoardJobs.HasReservedCooking(s) ||
                    IsFull(s) || !Burning(s) || Refused(s)) continue;
                if (actor == null || actor.CanTryChore("Cook", s))
                {
                    // Raw food in the pack is enough. Otherwise a chest must supply some, unless
                    // carriedOnly restricts the search to the pack. With no actor, chest supply is
                    // always required.
                    if (actor == null || RawInPack(actor, s) == null)
                    {
                        if (carriedOnly) continue;
                        if (RawFor(s, home, actor) == null) continue;
                    }
                    return s;
                }
            }
            return null;
        }

        internal static CookingStation DoneStation(Vector3 home, FamilyActor actor = null)
        {
            Scan(home);
            // Picks the first unreserved station with finished food. With an actor, at least one
            // slot's item must also build and fit in the pack; a slot that builds to null fails
            // the type pattern.
            return _stations.FirstOrDefault(s => s && !BoardJobs.HasReservedCooking(s) &&
                HasDoneFood(s) &&
                (actor == null || (actor.CanTryChore("TakeCooked", s) &&
                // Only a station with a finished slot the pack can carry counts.
                Enumerable.Range(0, s.m_slots.Length).Any(i =>
                    FamilyGear.Build(new GearSlot { Prefab = s.GetComponent<ZNetView>()
                        .GetZDO().GetString("slot" + i) })
            is ItemDrop.ItemData cooked && CarryRoom(actor, cooked) > 0))));
        }

        // Every fire check point must lie inside a burning area.
        private static bool Burning(CookingStation station)
        {
            // Stations that need no fire, or have no check points, count as burning; null points
            // are skipped.
            if (!station.m_requireFire) return true;
            if (station.m_fireCheckPoints == null || station.m_fireCheckPoints.Length == 0)
                return true;
            foreach (Transform point in station.m_fireCheckPoints)
            {
                if (point && !EffectArea.IsPointInsideArea(point.position,
                        EffectArea.Type.Burning, station.m_fireCheckRadius))
                    return false;
            }
            return true;
        }

        private static bool Refused(CookingStation station)
        {
            // Entries are never removed here; an expired entry simply reads as not refused.
            return Rebuffed.TryGetValue(station, out float until) && Time.time < until;
        }

        private static bool IsFull(CookingStation station)
        {
            var v = station.GetComponent<ZNetView>();
            // An invalid view counts as full, so the station is skipped.
            if (v == null || !v.IsValid()) return true;
            for (int i = 0; i < station.m_slots.Length; i++)
                if (v.GetZDO().GetString("slot" + i, "") == "") return false;
            return true;
        }

        internal static bool HasDoneFood(CookingStation station)
        {
            var v = station.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            // A slot counts as done when it holds the overcooked item or any conversion output;
            // raw inputs match m_from and do not count.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string cooking = v.GetZDO().GetString("slot" + i, "");
                if (cooking == "") continue;
                if (station.m_overCookedItem && cooking == station.m_overCookedItem.name) return true;
                if (station.m_conversion.Any(c => c.m_to && c.m_to.name == cooking)) return true;
            }
            return false;
        }

        internal static bool CanCook(CookingStation station)
        {
            // Checks the same station-side gates as FreeStation, but not the board reservation.
            return station && !IsFull(station) && Burning(station) && !Refused(station);
        }

        internal static ItemDrop.ItemData RawInPack(FamilyActor actor, CookingStation station)
        {
            Container pack = actor.Pack;
            if (pack == null) return null;
            // Picks the first pack item that is not board-reserved, matches a conversion input by
            // prefab name, has a positive EdibleSurplus and passes CanPrepare.
            return pack.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab && !BoardJobs.Reserved(i) &&
                station.m_conversion.Any(c => c.m_from && c.m_from.name == i.m_dropPrefab.name) &&
                FamilyFarming.EdibleSurplus(actor.Person, actor.Pack.GetInventory(), i) > 0 &&
                FamilyMeals.CanPrepare(actor, station, i));
        }

        internal static (Container chest, ItemDrop.ItemData item)? RawFor(
            CookingStation station, Vector3 home, FamilyActor actor = null)
        {
            Container[] choreChests = FamilyHome.AccessibleChests(home);
            // Searches the chore home's chests first, then the settlement's; Distinct drops chests
            // that appear in both lists.
            foreach (Container chest in choreChests.Concat(
                         FamilyHome.AccessibleChests(DynastyPlugin.Instance.Home)).Distinct())
            {
                // The actor's own household chests always qualify; the
                // settlement's chests only while its supply exceeds its residents.
                if (actor != null && !(actor.CanTryChore("FetchSupplies", chest) &&
                    (choreChests.Contains(chest) || FamilyMeals.SupplyCount(
                        DynastyPlugin.Instance.Home, false, actor.Person) >
                            FamilyMeals.ResidentCount(DynastyPlugin.Instance.Home)))) continue;
                // With an actor, the item must also fit in the pack, so the fetch can be carried;
                // the first matching chest and item are returned.
                ItemDrop.ItemData item = chest.GetInventory().GetAllItems().FirstOrDefault(i =>
                    i.m_dropPrefab && station.m_conversion.Any(c => c.m_from &&
                        c.m_from.name == i.m_dropPrefab.name) &&
                    (actor == null || (FamilyFarming.EdibleSurplus(actor.Person,
                        chest.GetInventory(), i) > 0 && CarryRoom(actor, i) > 0 &&
                        FamilyMeals.CanPrepare(actor, station, i))));
                if (item != null) return (chest, item);
            }
            return null;
        }

        internal static bool StartCooking(FamilyActor actor, CookingStation station)
        {
            // Access, fire and free-slot checks come first; the actor must also still need cooking
            // and stand within 2.1 units.
            if (!CanCook(station) || !PrivateArea.CheckAccess(station.transform.position))
                return false;
            if (!FamilyMeals.NeedsCooking(actor) ||
                Vector3.Distance(actor.transform.position,
                    station.transform.position) > 2.1f) return false;
            ItemDrop.ItemData raw = RawInPack(actor, station);
            if (raw == null) return false;
            // Only a one-unit clone is handed to the station. The pack loses exactly one unit
            // through RemoveOneItem, and only after UseItem succeeds.
            ItemDrop.ItemData one = raw.Clone(); one.m_stack = 1;
            if (!station.UseItem(actor.Body, one))
            {
                // Backing off locally keeps a pawn from spinning continuous RPCs.
                Rebuffed[station] = Time.time + 30f;
                return false;
            }
            // The pack is saved and the station watched only once the raw item has actually gone
            // on.
            actor.Pack.GetInventory().RemoveOneItem(raw); actor.SavePack();
            actor.WatchCooking(station);
            DynastyPlugin.Instance.Say($"{actor.Person.Name} puts " +
                $"{Localization.instance.Localize(raw.m_shared.m_name)} on to cook.");
            return true;
        }

        internal static bool TakeCooked(FamilyActor actor, CookingStation station)
        {
            if (!station || !PrivateArea.CheckAccess(station.transform.position) || !HasDoneFood(station) ||
                Vector3.Distance(actor.transform.position,
                    station.transform.position) > 2.1f)
                return false;
            // Ownership is claimed and then verified, so ZDO writes only happen on the owning
            // peer.
            station.GetComponent<ZNetView>().ClaimOwnership();
            if (!station.GetComponent<ZNetView>().IsOwner()) return false;
            ZDO z = station.GetComponent<ZNetView>().GetZDO();
            // Takes at most one finished item per call, from the first takeable slot; slots
            // reserved under "board.cook." + i are left to their job.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                if (z.GetString("board.cook." + i, "") != "") continue;
                string name = z.GetString("slot" + i);
                if (station.m_conversion.Any(c => c.m_to && c.m_to.name == name) ||
                    (station.m_overCookedItem && station.m_overCookedItem.name == name))
                {
                    ItemDrop.ItemData cooked = FamilyGear.Build(new GearSlot { Prefab = name });
                    // Items that fail to build or do not fit leave their slot untouched and the
                    // loop moves on.
                    if (cooked == null || CarryRoom(actor, cooked) < 1) continue;
                    // The cooked item inherits the slot's queued cheated flag before it enters the
                    // pack.
                    cooked.m_cheated = z.GetBool(ZDOVars.s_cheatedQueued + i, false);
                    if (actor.Pack.GetInventory().AddItem(cooked))
                    {
                        // Resets the slot's name, value and status and clears the cheated flag,
                        // then broadcasts an empty visual to every peer.
                        z.Set("slot" + i, ""); z.Set("slot" + i, 0f);
                        z.Set("slotstatus" + i, 0);
                        z.Set(ZDOVars.s_cheatedQueued + i, false);
                        station.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody,
                            "RPC_SetSlotVisual", i, "");
                        actor.SavePack(); return true;
                    }
                }
            }
            return false;
        }

        internal static bool Harvest(FamilyActor actor, Pickable crop)
        {
            // Rechecks acceptance, picked state and full-yield room, because the crop may have
            // changed since RipeCrop chose it.
            if (!crop || !actor.AcceptsWorkPrefab(crop.m_itemPrefab) ||
                crop.GetPicked() || !CanHarvest(actor, crop)) return false;
            // Returns true as soon as Interact is issued with the actor's body.
            crop.Interact(actor.Body, false, false);
            return true;
        }

        internal static bool Gather(FamilyActor actor, ItemDrop drop)
        {
            Container pack = actor.Pack;
            // Refuses while the pack container is in use, or when the drop is in tar or cannot be
            // picked up.
            if (!drop || !actor.AcceptsWorkItem(drop.m_itemData) || !drop.CanPickup(false) ||
                drop.InTar() || pack?.GetInventory() == null ||
                pack.IsInUse()) return false;
            ItemDrop.ItemData item = drop.m_itemData;
            int amount = CollectAmount(actor, item, false);
            if (amount <= 0) return false;
            // A clone holding only the collectable amount goes into the pack; the world drop is
            // changed only after AddItem succeeds.
            item = item.Clone(); item.m_stack = amount;
            if (!pack.GetInventory().AddItem(item)) return false;
            ZNetView view = drop.GetComponent<ZNetView>();
            // A partial gather leaves the remainder in the world.
            if (amount == drop.m_itemData.m_stack)
            {
                // Networked drops are destroyed through ZNetScene; others are destroyed locally.
                if (view && view.IsValid()) ZNetScene.instance.Destroy(drop.gameObject);
                else UnityEngine.Object.Destroy(drop.gameObject);
            }
            else
            {
                // Example: a 30-stack drop with 12 collected keeps 18, and that count is written
                // back to its ZDO after ownership is claimed.
                drop.m_itemData.m_stack -= amount;
                if (view && view.IsValid())
                {
                    view.ClaimOwnership(); ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
                }
            }
            actor.SavePack(); return true;
        }

        /// <summary>
        /// Same test as Collectible, with an explicit null guard.
        /// </summary>
        internal static bool Storable(ItemDrop.ItemData item) { return item != null && Collectible(item); }

        // Free cells times the stack size, plus the room left in matching
        // partial stacks.
        internal static int RoomFor(Inventory inventory, ItemDrop.ItemData item)
        {
            // Runs on every room query, before any cells are counted.
            NoticeStorageCapacity.Reserve(inventory, item);
            int stackSize = item.m_shared.m_maxStackSize;
            // Example: an 8×4 inventory holding 20 stacks of an item with stack size 50 gives 12 ×
            // 50 = 600, plus the free space in stacks of the same name, quality and world level.
            // With a stack size of 1, partial stacks cannot grow and are skipped.
            int room = (inventory.GetWidth() * inventory.GetHeight() - inventory.NrOfItems()) * stackSize;
            if (stackSize > 1) room += inventory.GetAllItems()
                .Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality &&
                    i.m_worldLevel == item.m_worldLevel)
                .Sum(i => Math.Max(0, stackSize - i.m_stack));
            return Math.Max(0, room);
        }

        internal static bool CanStock(FamilyActor actor, Container chest)
        {
            // True only when the actor's delivery plan contains a load from this actor to this
            // exact chest.
            return DeliveryPlan.Build(actor).Loads.Any(l =>
                l.Actor == actor && l.Target == chest);
        }

        // A partial add removes only the amount actually accepted.
        internal static int Stock(FamilyActor actor, Container chest)
        {
            Inventory source = actor.Pack?.GetInventory();
            // A household chest is a valid destination only when it is one of the actor's ore
            // chests, allowed for the actor's settlement home, or reachable from the main home.
            Inventory destination = (FamilyHome.IsHouseholdChest(chest) && (FamilyMining.OreChests(actor).Contains(chest) ||
                Settlement.ChestAllowed(chest, Settlement.HomeFor(actor.Person)) ||
                FamilyHome.AccessibleChests(DynastyPlugin.Instance.Home).Contains(chest)))
                ? chest.GetInventory() : null;
            if (source == null || destination == null) return 0;
            int moved = 0;
            DeliveryPlan plan = DeliveryPlan.Build(actor);
            // Iterates over a snapshot because items are removed from the source during the loop.
            foreach (ItemDrop.ItemData item in source.GetAllItems().ToArray())
            {
                if (!Storable(item))
                {
                    var marker = chest.GetComponent<MiningMarker>();
                    // Non-storable items are stored only in ore-only mining-marker chests, and
                    // only when OreChestCargo accepts them.
                    if (marker == null || !marker.OreOnly ||
                        !FamilyMining.OreChestCargo(actor, item)) continue;
                }
                int wanted = Math.Min(plan.Amount(actor, chest, item),
                    Math.Min(item.m_stack, RoomFor(destination, item)));
                if (wanted <= 0) continue;
                ItemDrop.ItemData stored = item.Clone(); stored.m_stack = wanted;
                // Example: with wanted at 20 and 5 left on stored after a failed AddItem, 15 units
                // are accepted and removed from the pack.
                int accepted = destination.AddItem(stored)
                    ? wanted : wanted - stored.m_stack;
                if (accepted > 0) { source.RemoveItem(item, accepted); moved += accepted; }
            }
            if (moved > 0) { actor.SavePack();
                DynastyPlugin.Instance.Say($"{actor.Person.Name} stores household supplies."); }
            return moved;
        }

        internal static int ResourceCargo(FamilyActor actor)
        {
            Container pack = actor.Pack; if (pack == null) return 0;
            // Sums units across every loose-resource stack, so several partial stacks count
            // together toward HaulBatch.
            return pack.GetInventory().GetAllItems().Where(
                i => IsLooseResource(i.m_dropPrefab)).Sum(i => i.m_stack);
        }

        internal static string IdleReason(FamilyActor actor)
        {
            // Returns the first matching reason, so the checks run in priority order: a wanted
            // meal with empty pantries, then storage for any loose resource carried or nearby,
            // then overload, then a full pack.
            Vector3 home = Settlement.HomeFor(actor.Person);
            if (FamilyState.WantsAMeal(actor.Person, DynastyPlugin.Instance.WorldDays,
                    DynastyPlugin.Instance.DaysBetweenMeals.Value) &&
                !FamilyHome.Pantry(home) && !FamilyHome.Pantry(DynastyPlugin.Instance.Home))
                return "No food in household storage";
            // Both caches are refreshed first so that _ripe and _drops reflect the current home.
            Scan(home); LooseSupplies(home, actor.transform.position);
            ItemDrop.ItemData[] carried = actor.Pack?.GetInventory().GetAllItems().ToArray() ?? Array.Empty<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in carried.Concat(_ripe.Where(p => p && !p.GetPicked())
                         .Select(p =>
                         {
                             // Ripe yields are built without the actor filters RipeCrop applies,
                             // so any visible crop can report a storage problem.
                             ItemDrop.ItemData yield = p.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                             yield.m_dropPrefab = p.m_itemPrefab;
                             return yield;
                         }))
                         .Concat(_drops.Where(d => d && Vector3.Distance(home, d.transform.position) <= Radius)
                         .Select(d => d.m_itemData)).ToArray().
                     Where(i => IsLooseResource(i.m_dropPrefab)))
            {
                string itemName = Localization.instance.Localize(item.m_shared.m_name);
                // Items routed to stockpiles report missing piles first, then full piles, then
                // room already reserved by incoming deliveries.
                if (FamilyStockpile.UsesPile(home, item.m_dropPrefab.name))
                {
                    Piece[] piles = FamilyStockpile.Near(home, item.m_dropPrefab.name);
                    if (piles.Length == 0)
                        return FamilyStockpile.MissingReason(home, item.m_dropPrefab.name);
                    if (piles.Sum(FamilyStockpile.Room) == 0) return itemName + " storage full";
                    if (FamilyStockpile.Available(actor, item) == 0)
                        return itemName + " storage reserved by incoming deliveries";
                    continue;
                }
                if (FamilyHome.StorageRoom(home, item) == 0)
                    return "Household storage full or unavailable";
            }
            if (actor.Overloaded) return "Overloaded - clear space for a delivery";
            // The pack counts as full when its item count reaches its width × height.
            if (carried.Any() && actor.Pack.GetInventory().NrOfItems() >=
                actor.Pack.GetInventory().GetWidth() * actor.Pack.GetInventory().GetHeight())
                return "Pack full - no suitable delivery available";
            return "No nearby work available";
        }

        internal static bool CarryingSupplies(FamilyActor actor)
        {
            // A null pack makes the chained result null, and == true turns that into false.
            return actor.Pack?.GetInventory().GetAllItems().Any(i => i != null && Collectible(i)) == true;
        }
    }
}

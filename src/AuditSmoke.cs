/*
 * Runs in-game integration checks that drive live family residents through cargo, gear, chore,
 * storage and hunting scenarios, writing a "PASS" line to a report file in the game root for each
 * passed check. Run is a coroutine used in two launches. The first launch overwrites the report,
 * spawns residents and runs its own checks. It then pumps SevenFixes and the Delivery, Routine and
 * Stockpile enumerators in turn, saves an interrupted inheritance and quits. A second launch with
 * reload true verifies that the handover completed once, saves and quits. A failed Require throws,
 * which stops the coroutine, so the last PASS line shows how far a run got.
 */
using System.Collections;
using System.Linq;
using Splatform;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;
internal static class AuditSmoke
{
    /// <summary>
    /// Custom-data key that every scenario item carries with its scenario tag; Drops and CheckItem
    /// find and verify items by this key and tag.
    /// </summary>
    private const string Marker = "DynastiesAudit";
    /// <summary>
    /// Recomputed on each access; the first phase truncates this file and Pass appends to it.
    /// </summary>
    private static string Report => System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "dynasties-audit-test.txt");
    private static void Require(bool condition, string message)
    {
        // Throwing rather than returning ends the enclosing coroutine, so no later Pass line is
        // written after a failure.
        if (!condition) throw new System.Exception(message);
    }
    private static void Pass(string message) => System.IO.File.AppendAllText(Report, "PASS " + message + "\n");
    /// <summary>
    /// Stamps non-default durability, crafter, pickup and cheat fields plus the tag on a quality-2
    /// item, so a transfer that rebuilds the item from prefab defaults fails CheckItem.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab, string marker)
    {
        var data = FamilyGear.Build(new GearSlot { Prefab = prefab, Quality = 2 });
        data.m_durability = 12.25f;
        data.m_crafterID = 123456L;
        data.m_crafterName = "Audit crafter";
        data.m_pickedUp = true;
        data.m_cheated = true;
        data.m_customData[Marker] = marker;
        return data;
    }
    /// <summary>
    /// Counterpart of Item: requires the tag and each value Item set; durability is a float, so it
    /// is compared within 0.02 instead of exactly.
    /// </summary>
    private static void CheckItem(ItemDrop.ItemData item, string marker)
    {
        Require(item.m_customData.TryGetValue(Marker, out var saved) && saved == marker, "Custom item data lost.");
        Require(Mathf.Abs(item.m_durability - 12.25f) < 0.02f && item.m_quality == 2, "Durability or quality changed.");
        Require(item.m_crafterID == 123456L && item.m_crafterName == "Audit crafter" && item.m_pickedUp && item.m_cheated, "Native item flags or crafter metadata lost.");
    }
    /// <summary>
    /// Scans every loaded ItemDrop and keeps those tagged with the marker; the `drop &amp;&amp;`
    /// test uses Unity's overloaded bool to skip destroyed objects. Counting the result proves a
    /// drop happened exactly once.
    /// </summary>
    private static ItemDrop[] Drops(string marker)
        => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(drop => drop && drop.m_itemData.m_customData.TryGetValue(Marker, out var saved) && saved == marker).ToArray();
    /// <summary>
    /// Runs the storage, resource, cooking, gear, chore and hunting checks around the home point,
    /// with the actor's pack emptied first and restored in the finally block.
    /// </summary>
    private static IEnumerator SevenFixes(FamilyActor actor)
    {
        var plugin = DynastyPlugin.Instance;
        var player = Player.m_localPlayer;
        plugin.SetHome();
        var here = plugin.Home;
        actor.transform.position = here;
        // Snapshot taken before RemoveAll so the finally block can put these same item objects
        // back.
        var original = actor.Pack.GetInventory().GetAllItems().ToArray();
        actor.Pack.GetInventory().RemoveAll();
        // Every spawned object is recorded here so the finally block can destroy it even when an
        // assertion throws midway.
        var fixtures = new System.Collections.Generic.List<GameObject>();
        try
        {
            // Storage fixtures are fresh wooden chests; only their storage role varies.
            Container Chest(Vector3 position, bool built = true)
            {
                var fixture = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), position, Quaternion.identity);
                fixtures.Add(fixture);
                // Only chests given a creator count as player-built; built false leaves the
                // creator unset to model world storage.
                if (built) fixture.GetComponent<Piece>().SetCreator(player.GetPlayerID(), new PlatformUserID());
                return fixture.GetComponent<Container>();
            }
            // stock sits one unit from home and backup four, so stock is the nearer chest in the
            // fallback check below.
            Container stock = Chest(here + Vector3.right), backup = Chest(here + Vector3.right * 4f);
            Require(!FamilyHome.IsHouseholdChest(Chest(here + Vector3.left, false), false), "Unbuilt world storage was accepted.");
            // Each exclusion changes one property of the same chest and restores it, leaving stock
            // public and not in use for the stocking checks.
            stock.m_privacy = Container.PrivacySetting.Group;
            Require(!FamilyHome.IsHouseholdChest(stock, false), "Restricted storage was accepted.");
            stock.m_privacy = Container.PrivacySetting.Public;
            stock.SetInUse(true);
            Require(!FamilyHome.IsHouseholdChest(stock, false), "Open storage was accepted.");
            stock.SetInUse(false);
            // A tombstone carries a Container, so it must be rejected on its own account, not by
            // privacy or use state.
            var grave = Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), here, Quaternion.identity);
            fixtures.Add(grave);
            Require(!FamilyHome.IsHouseholdChest(grave.GetComponent<Container>(), false), "Player grave was accepted as storage.");
            Pass("Seven/5: Unbuilt, restricted, open and grave storage are excluded.");
            var pack = actor.Pack.GetInventory();
            var raspberry = FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 5 });
            pack.AddItem(raspberry);
            var inventory = stock.GetInventory();
            // Fills every cell (width times height) with a single club, so the nearer chest has no
            // free slot and the lookup must pick backup.
            for (var i = 0; i < inventory.GetWidth() * inventory.GetHeight(); i++)
                Require(inventory.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Club" })), "Could not fill test chest.");
            // The cached chest choice and the home storage survey are renewed first so the lookup
            // sees the chests that were just built and filled.
            FamilyHome.Forget(); PlayerHomeStorage.Invalidate();
            Require(FamilyHome.NearestChest(here, here, actor) == backup, "Full nearest chest blocked available storage.");
            // Frees one slot and fills it with raspberries two short of a full stack, so stock can
            // take exactly 2 of the 5 carried.
            inventory.RemoveItem(inventory.GetAllItems()[0]);
            var fit = raspberry.Clone();
            fit.m_stack = fit.m_shared.m_maxStackSize - 2;
            inventory.AddItem(fit);
            // Worked numbers: 5 carried, 2 fit, so Stock returns 2 and 3 stay in the pack item;
            // backup then takes the remaining 3 and the pack is empty.
            Require(FamilyWork.Stock(actor, stock) == 2 && raspberry.m_stack == 3, "Partial stocking lost or duplicated cargo.");
            Require(FamilyWork.Stock(actor, backup) == 3 && pack.NrOfItems() == 0, "Remaining cargo failed to reach second chest.");
            // A 1x1 inventory holding one raspberry of another quality: the only slot is taken and
            // the stacks cannot merge, so RoomFor must be 0.
            var unqualified = new Inventory("quality check", null, 1, 1);
            var otherQuality = raspberry.Clone();
            otherQuality.m_stack = 1;
            otherQuality.m_quality++;
            unqualified.AddItem(otherQuality);
            Require(FamilyWork.RoomFor(unqualified, raspberry) == 0, "Other-quality stacks were counted as space.");
            Pass("Seven/4: Full chest fallback and partial transfers conserve cargo; stack quality is respected.");
            // Every loose resource type is picked up once and stored once, in a
            // native pile where one is supported and in the chest otherwise.
            foreach (var name in new[] { "Wood", "Stone", "Flint", "Resin", "Feathers", "RoundLog", "FineWood" })
            {
                var data = FamilyGear.Build(new GearSlot { Prefab = name });
                Require(FamilyWork.IsLooseResource(data.m_dropPrefab), name + " not eligible.");
                // Pack and backup are cleared each pass so counts start at zero per resource.
                pack.RemoveAll();
                backup.GetInventory().RemoveAll();
                Piece pile = null;
                if (FamilyStockpile.Supported(name))
                {
                    // Any supported name other than Wood, Stone or RoundLog falls through to the
                    // fine-wood stack.
                    var child = name == "Wood" ? "wood_stack" : name == "Stone" ? "stone_pile" : name == "RoundLog" ? "wood_core_stack" : "wood_fine_stack";
                    var trunk = Object.Instantiate(ZNetScene.instance.GetPrefab(child), here + Vector3.forward, Quaternion.identity);
                    fixtures.Add(trunk);
                    pile = trunk.GetComponent<Piece>();
                    pile.SetCreator(player.GetPlayerID(), new PlatformUserID());
                    // The pile is designated, then the stockpile cache is cleared so Deposit can
                    // find the new pile.
                    FamilyStockpile.Designate(pile);
                    FamilyStockpile.Forget();
                }
                // Dropped out of the player's pickup reach, as a fresh drop can be picked up only
                // after the game's half-second pickup delay.
                var ground = ItemDrop.DropItem(data, 1, here + Vector3.back * 4f, Quaternion.identity);
                fixtures.Add(ground.gameObject);
                // The wait matches the pickup delay before the resident tries to gather the drop.
                yield return new WaitForSeconds(.5f);
                // Clears cached work targets so LooseSupplies scans again and sees the drop just
                // made.
                FamilyWork.Forget();
                Require(FamilyWork.LooseSupplies(here, here, null, false) != null, "Loose supplies not detected.");
                Require(FamilyWork.Gather(actor, ground) && FamilyWork.CarryingSupplies(actor), name + " not gathered.");
                if (pile)
                {
                    // Pile path: one deposited, pack empty, and the pile counts exactly one.
                    Require(FamilyStockpile.Deposit(actor, pile) == 1 && pack.NrOfItems() == 0 && FamilyStockpile.Count(pile) == 1,
                        name + " pile transfer failed.");
                }
                else
                {
                    // Chest path: the item is counted in backup by its shared name, so exactly one
                    // arrived and no copy stayed in the pack.
                    Require(FamilyWork.Stock(actor, backup) == 1 && pack.NrOfItems() == 0
                        && backup.GetInventory().CountItems(data.m_shared.m_name, -1, true) == 1, name + " not stored exactly once.");
                }
            }
            // Checked on the Club prefab itself, the same kind of argument passed for each
            // resource above.
            Require(!FamilyWork.IsLooseResource(ZNetScene.instance.GetPrefab("Club")), "Equipment eligible for gathering.");
            pack.RemoveAll();
            Pass("Resources: Seven loose resource types gather and store exactly once; equipment excluded.");
            // 1 — cooked slot found by the resident and emptied.
            var fireObject = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cookingstation"), here, Quaternion.identity);
            fixtures.Add(fireObject);
            var fire = fireObject.GetComponent<CookingStation>();
            var zdo = fireObject.GetComponent<ZNetView>().GetZDO();
            // Uses the first conversion that has both a raw and a cooked prefab; First throws if
            // none exists, which stops the run.
            var conversion = fire.m_conversion.First(c => c.m_from && c.m_to);
            // Simulate the native raw -> cooked mutation directly. Raw must remain;
            // cooked and burnt outputs must be collected.
            zdo.Set("slot0", conversion.m_from.name);
            zdo.Set("slot0", conversion.m_cookTime + 1f);
            // With the raw item in the slot, both the detection and the collection call must
            // refuse.
            Require(!FamilyWork.HasDoneFood(fire) && !FamilyWork.TakeCooked(actor, fire), "Raw slot was treated as finished.");
            zdo.Set("slot0", conversion.m_to.name);
            // Status 1 marks cooked output here and 2 marks burnt output below; collecting must
            // clear the slot name in both cases.
            zdo.Set("slotstatus0", 1);
            Require(FamilyWork.HasDoneFood(fire), "Native cooked output was missed.");
            Require(FamilyWork.TakeCooked(actor, fire), "Cooked output was not collected.");
            yield return new WaitForSeconds(0.2f);
            Require(zdo.GetString("slot0", "") == "", "Collecting did not empty cooked slot.");
            zdo.Set("slot0", fire.m_overCookedItem.name);
            zdo.Set("slotstatus0", 2);
            Require(FamilyWork.HasDoneFood(fire) && FamilyWork.TakeCooked(actor, fire), "Burnt slot was not cleared.");
            yield return new WaitForSeconds(0.2f);
            Require(zdo.GetString("slot0", "") == "", "Burnt output remained in slot.");
            Pass("Seven/1: Raw slots are left alone; cooked and burnt native output slots are collected.");
            // 2,7 — a legacy bow is not offerable but stays worn; the resident falls
            // back to melee and the bow can only be reclaimed nearby.
            var legacyBow = FamilyGear.Build(new GearSlot { Prefab = "Bow" });
            var playerInventory = ((Humanoid)player).GetInventory();
            // A null slot means the bow cannot be offered to a resident.
            Require(FamilyGear.SlotFor(legacyBow) == null, "Unsupported bow remained offerable.");
            // The bow is written straight onto the person record, bypassing the offer path that
            // rejected it.
            actor.Person.Wear("Weapon", "Bow", 1, FamilyGear.SaveItem(legacyBow));
            actor.ApplyGear();
            // The record must still name Bow while the body wields Club, which is the melee
            // fallback.
            Require(actor.Person.Worn("Weapon").Prefab == "Bow"
                && actor.Body.GetCurrentWeapon()?.m_dropPrefab.name == "Club", "Legacy bow lost or equipped without ammo support.");
            // Baseline for both retrieval attempts below.
            var before = playerInventory.CountItems(legacyBow.m_shared.m_name, -1, true);
            // Twenty units from home, TakeBack must throw InvalidOperationException and leave both
            // the worn record and the player's inventory unchanged.
            actor.transform.position = here + Vector3.right * 20f;
            var remote = false;
            try { FamilyGear.TakeBack(actor.Person, "Weapon", false); }
            catch (System.InvalidOperationException) { remote = true; }
            Require(remote && actor.Person.Worn("Weapon") != null
                && playerInventory.CountItems(legacyBow.m_shared.m_name, -1, true) == before, "Remote retrieval mutated inventory.");
            actor.transform.position = here;
            // Back at home the same call must clear the slot and add exactly one bow to the
            // player.
            FamilyGear.TakeBack(actor.Person, "Weapon", false);
            Require(actor.Person.Worn("Weapon") == null
                && playerInventory.CountItems(legacyBow.m_shared.m_name, -1, true) == before + 1, "Nearby legacy bow reclamation failed.");
            Pass("Seven/2,7: Legacy bows are preserved with melee fallback and can only be reclaimed nearby.");
            // 6 — moved targets are cancelled rather than collected out of radius.
            actor.Person.Works = true;
            var moved = ItemDrop.DropItem(raspberry.Clone(), 1, here, Quaternion.identity);
            fixtures.Add(moved.gameObject);
            // SetChore is non-public and reached by reflection; the drop is assigned at home and
            // then moved 12 units away before FinishChore.
            AccessTools.Method(typeof(FamilyActor), "SetChore").Invoke(actor, new object[] { "Gather", moved });
            moved.transform.position = here + Vector3.right * 12f;
            actor.FinishChore();
            // The drop must still exist, the pack must stay empty and the chore must be cleared.
            Require(moved && pack.NrOfItems() == 0 && actor.Chore == "", "Moved chore target was gathered remotely.");
            AccessTools.Method(typeof(FamilyActor), "SetChore").Invoke(actor, new object[] { "Store", stock });
            // DestroyImmediate removes the chest at once, so FinishChore sees a destroyed target;
            // stock is not used after this.
            Object.DestroyImmediate(stock.gameObject);
            actor.FinishChore();
            Require(actor.Chore == "", "Destroyed chore target was not cancelled.");
            Pass("Seven/6: Moved and destroyed assigned targets cancel instead of performing remote work.");
            // 3 — hunting is bounded by home distance for inactive cache and cache misses.
            var deer = Object.Instantiate(ZNetScene.instance.GetPrefab("Deer"), here + Vector3.forward * 3f, Quaternion.identity);
            fixtures.Add(deer);
            // AI is disabled so the deer stays exactly where it is placed.
            deer.GetComponent<BaseAI>().enabled = false;
            var prey = deer.GetComponent<Character>();
            FamilyWork.Forget();
            // Result ignored: the call only caches the in-range deer.
            FamilyWork.Quarry(here, here, null); // Cache an in-range target.
            // One unit beyond WorkRadius from home, so a cached choice must be checked against
            // home distance again.
            deer.transform.position = here + Vector3.forward * (plugin.WorkRadius.Value + 1f);
            Require(FamilyWork.Quarry(here, here, null) != prey, "Cached quarry outside home radius was selected.");
            deer.transform.position = here;
            // The deer is back at home, but the hunter stands one unit beyond the radius, so no
            // prey may be returned.
            Require(FamilyWork.Quarry(here, here + Vector3.forward * (plugin.WorkRadius.Value + 1f), null) == null,
                "Hunter outside home radius acquired prey.");
            Pass("Seven/3: Cached quarry and hunters are bounded by distance from home.");
        }
        finally
        {
            // Cleanup is unconditional so a failed assertion leaves no fixtures behind.
            actor.Person.Works = false;
            // The actor is parked two units from home, and the pack is refilled from the snapshot.
            actor.transform.position = here + Vector3.right * 2f;
            actor.Pack.GetInventory().RemoveAll();
            foreach (var item in original) actor.Pack.GetInventory().AddItem(item);
            foreach (var fixture in fixtures)
                if (fixture) ZNetScene.instance.Destroy(fixture);
            FamilyHome.Forget();
            FamilyWork.Forget();
        }
    }
    /// <summary>
    /// Entry coroutine; reload selects the second-launch verification phase.
    /// </summary>
    internal static IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance;
        var player = Player.m_localPlayer;
        var family = plugin.Family;
        plugin.Panel = false;
        // God and ghost mode keep the player from interfering with or being harmed during the
        // scripted checks.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        if (reload)
        {
            // 4, fresh process: the interrupted inheritance resumes once.
            var delivered = ((Humanoid)player).GetInventory().GetAllItems()
                .Where(i => i.m_customData.TryGetValue(Marker, out var v) && v == "handover").ToArray();
            Require(delivered.Length == 1, "Reload did not deliver exactly one pending item.");
            var preserved = delivered[0];
            CheckItem(preserved, "handover");
            // An empty pending marker and an ungeared active person confirm the handover finished
            // rather than still waiting.
            Require(family.PendingBelongings == "" && !family.Active.HasGear, "Reload did not complete handover.");
            Pass("Fresh-process inheritance resumes once, preserves item data and clears the pending handover.");
            StockpileSmoke.Reload();
            // Persist the verified family and delivered item before ending the run.
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            Pass("DYNASTIES_AUDIT_RELOAD_PASSED");
            // Success ends the process here; an earlier failure throws before the reload pass
            // marker is written.
            Application.Quit();
            yield break;
        }
        // WriteAllText truncates any earlier report, so only this run's lines follow.
        System.IO.File.WriteAllText(Report, "Audit regression integration started.\n");
        var here = player.transform.position;
        // Placed two units east of the player, not working and ordered to stay, so nothing moves
        // it unasked.
        var person = new Person { Name = "Audit resident", Age = 30, Order = "Stay", Works = false, X = here.x + 2, Y = here.y, Z = here.z };
        family.People.Add(person);
        plugin.RefreshActors();
        // The wait lets RefreshActors spawn the actor before it is looked up by Id.
        yield return new WaitForSeconds(1f);
        var actor = plugin.Actors[person.Id];
        // Brain disabled so the resident takes no actions of its own during the checks.
        actor.Brain.enabled = false;
        // 1 — loaded residents dying of old age drop their pack once.
        var loadedCargo = Item("SwordIron", "old-age");
        actor.Pack.GetInventory().AddItem(loadedCargo);
        // With Age at MaxAge, the next AgeTheFamily call kills the resident of old age.
        person.Age = plugin.MaxAge.Value;
        plugin.AgeTheFamily();
        // The record's pack must be empty because the cargo was released into the world; Drops
        // then demands one drop.
        Require(!person.Alive && person.DiedOfAge && person.Pack.Count == 0, "Loaded old-age cargo not released.");
        var loadedDrops = Drops("old-age");
        Require(loadedDrops.Length == 1, "Old-age cargo not dropped exactly once.");
        CheckItem(loadedDrops[0].m_itemData, "old-age");
        // Calling DropCargo again after death must find nothing left and spawn no second drop.
        FamilyGear.DropCargo(person);
        Require(Drops("old-age").Length == 1, "Old-age cargo duplicated.");
        Pass("1: Loaded old-age deaths drop cargo exactly once with metadata intact.");
        // 1 — unloaded deaths retain serialized cargo and recover when loaded.
        var distant = new Person { Name = "Unloaded elder", Age = plugin.MaxAge.Value, X = here.x + 500, Y = here.y, Z = here.z };
        distant.Pack.Add(FamilyGear.SaveCargo(Item("SwordIron", "unloaded")));
        family.People.Add(distant);
        plugin.AgeTheFamily();
        // Still one stored entry and no drop: the cargo waits until its area is available.
        Require(!distant.Alive && distant.Pack.Count == 1 && Drops("unloaded").Length == 0, "Unloaded cargo was lost or spawned too early.");
        // Round-trips the family through JSON and moves the copy 3 units from the player, standing
        // in for the area loading.
        var reloaded = FamilyJson.Read(FamilyJson.Write(family, false)).People.Single(p => p.Id == distant.Id);
        reloaded.X = here.x + 3;
        FamilyGear.DropCargo(reloaded);
        FamilyGear.DropCargo(reloaded); // Duplicate completion request must be inert.
        Require(reloaded.Pack.Count == 0 && Drops("unloaded").Length == 1, "Unloaded death recovery lost or duplicated cargo.");
        family.People.Remove(distant);
        Pass("1: Unloaded old-age cargo survives serialization and is released once when its area is available.");
        // Equipping/unequipping in a loaded resident inventory and persistent pack state.
        var worker = new Person { Name = "Audit worker", Age = 30, Order = "Stay", Works = false, X = here.x + 2, Y = here.y, Z = here.z };
        family.People.Add(worker);
        plugin.RefreshActors();
        yield return new WaitForSeconds(1f);
        var live = plugin.Actors[worker.Id];
        live.Brain.enabled = false;
        var shield = Item("ShieldWood", "gear");
        // Non-default variant, checked separately because CheckItem does not cover it.
        shield.m_variant = 1;
        ((Humanoid)player).GetInventory().AddItem(shield);
        // The shield goes to the player inventory first and is then given; the worn record is
        // rebuilt into an item for comparison.
        FamilyGear.Give(worker, shield);
        var worn = FamilyGear.Build(worker.Worn("Shield"));
        CheckItem(worn, "gear");
        Require(worn.m_variant == 1, "Equipment variant lost.");
        live.Pack.GetInventory().AddItem(Item("SwordIron", "pack"));
        // SavePack writes the live inventory to the record, the record's pack is replaced by its
        // JSON round-trip, and LoadPack rebuilds from it; Single requires exactly one item.
        live.SavePack();
        worker.Pack = FamilyJson.Read(FamilyJson.Write(family, false)).People.Single(p => p.Id == worker.Id).Pack;
        live.LoadPack();
        CheckItem(live.Pack.GetInventory().GetAllItems().Single(), "pack");
        Pass("2: Equipment transfer and serialized pack reload preserve native item metadata.");
        // 3 — the last essential gear slot really removes its native worn item.
        FamilyGear.TakeBack(worker, "Shield", false);
        Require(!worker.HasGear && !live.HasShield, "Last shield is still equipped after return.");
        Require(!live.Body.GetInventory().GetAllItems().Any(i => ((Object)i.m_dropPrefab).name == "ShieldWood"), "Returned shield remains in resident inventory.");
        Require(live.Body.GetCurrentWeapon()?.m_dropPrefab.name == "Club", "Starter weapon was not restored.");
        // Single requires exactly one gear-tagged item back with the player.
        CheckItem(((Humanoid)player).GetInventory().GetAllItems().Single(i => i.m_customData.TryGetValue(Marker, out var v) && v == "gear"), "gear");
        Pass("3: Returning the final gear slot removes its live equipment and restores starter gear.");
        // The remaining checks run in one loaded-area pass; original cargo is
        // restored in SevenFixes' finally block.
        var sevenChecks = SevenFixes(live);
        while (sevenChecks.MoveNext()) yield return sevenChecks.Current;
        // Each suite's enumerator is pumped by hand and its yields forwarded, so the suites run in
        // order inside Run and their exceptions stop Run too.
        yield return null;
        var deliveryChecks = DeliverySmoke.Run(live);
        while (deliveryChecks.MoveNext()) yield return deliveryChecks.Current;
        yield return null;
        var routineChecks = RoutineSmoke.Run(live);
        while (routineChecks.MoveNext()) yield return routineChecks.Current;
        yield return null;
        var stockpileChecks = StockpileSmoke.Run(live);
        while (stockpileChecks.MoveNext()) yield return stockpileChecks.Current;
        // 5: ineligible/off-duty residents cannot gather.
        var queued = ItemDrop.DropItem(FamilyGear.Build(new GearSlot { Prefab = "Raspberry" }), 1, here, Quaternion.identity);
        FamilyWork.Forget(); // Drop cached targets so the new drop is seen.
        // At 30 the adult is off duty (Works false); at 7 Works is true but the child is underage,
        // so both cases must refuse work.
        foreach (var age in new[] { 30f, 7f })
        {
            worker.Age = age;
            worker.Works = age < 8f;
            worker.LastMealDay = plugin.WorldDays;
            live.Chore = "Gather";
            live.ChorePoint = here;
            live.FinishChore();
            // The chore must be cleared while the pack still holds its single item, showing that
            // the queued gather was not completed.
            Require(queued && live.Chore == "" && live.Pack.GetInventory().NrOfItems() == 1, "Ineligible resident finished a queued gathering job.");
            // Resets the private _nextChore timer by reflection so ChooseChore decides
            // immediately.
            AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(live, 0f);
            live.ChooseChore();
            // Only need-driven chores (bed, meal, privy) or none are allowed.
            Require(live.Chore == "" || live.Chore == "Bed" || live.Chore == "Meal" || live.Chore == "Privy", "Ineligible resident chose work.");
        }
        ZNetScene.instance.Destroy(queued.gameObject);
        live.Despawn();
        plugin.Actors.Remove(worker.Id);
        family.People.Remove(worker);
        Pass("5: Off-duty adults and underage children neither choose work nor complete queued gathering.");
        // 4 — an interruption is durable before crossing into a fresh process.
        var handoverItem = Item("SwordIron", "handover");
        // The active person wears a tagged sword and is marked as having pending belongings,
        // making an inheritance in progress.
        family.Active.Wear("Weapon", "SwordIron", 2, FamilyGear.SaveItem(handoverItem));
        family.PendingBelongings = family.ActiveId;
        // Handover is scheduled 60 seconds ahead, so it is still pending when the save below runs.
        AccessTools.Field(typeof(DynastyPlugin), "_handOverAt").SetValue(plugin, Time.unscaledTime + 60f);
        plugin.Persist(null);
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        Pass("4: Saved an interrupted inheritance for fresh-process verification. DYNASTIES_AUDIT_FIRST_PASSED");
        // Quits with the pending state saved; the next launch runs Run with reload true.
        Application.Quit();
    }
}

/*
 * Runs a two-phase, in-game smoke test of companion equipment, the backpack and the combined
 * inventory panel as a Unity coroutine. The first phase (reload false) equips and removes gear
 * through FamilyEquipment, checks capacity, grid size and rejection cases, captures screenshots
 * and layout dumps, saves the world and quits. The second phase (reload true) runs in a new
 * process and asserts exactly the state the first phase saved. It then kills the actor and checks
 * the resulting drops. Each check appends a PASS or FAIL line to a text report, and a failure
 * throws, ending the coroutine before Application.Quit.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalvaTor;

internal static class EquipmentSmoke
{
    /// <summary>
    /// The reload branch depends on the first phase having run and saved: a backpack, 13 cargo
    /// hammers, sword, stone axe at durability 44 and deer-hide cape.
    /// </summary>
    internal static IEnumerator Run(bool reload)
    {
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "dynasties-equipment-test.txt");
        // Only the first phase truncates the report; the reload phase appends, so one file holds
        // both runs.
        if (!reload) File.WriteAllText(report,
            "Companion equipment, backpack and visual inventory.\n");

        // The thrown exception escapes the iterator at the current MoveNext, so no later step
        // runs, including the quit.
        void Require(bool ok, string why)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n");
            if (!ok) throw new Exception(why);
        }
        // Passes only on InvalidOperationException; any other exception type propagates, and a
        // normal return records FAIL and throws.
        void ExpectRejected(Action action, string why)
        {
            try { action(); }
            catch (InvalidOperationException) { Require(true, why); return; }
            Require(false, why);
        }

        var dynasty = DynastyPlugin.Instance;
        Player player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        // With zero pickup range, fixture items and death drops near the player stay where they
        // are.
        player.m_autoPickupRange = 0f;
        dynasty.Panel = false;
        EnvMan.instance.m_debugTimeOfDay = true;
        // Pinning the time of day keeps lighting the same between runs and screenshots.
        EnvMan.instance.m_debugTime = 0.5f;
        // Every companion is frozen and ordered to stay, so none move or act while the test
        // manipulates one of them.
        foreach (var candidate in dynasty.Actors.Values)
        {
            candidate.enabled = false;
            candidate.Brain.enabled = false;
            candidate.Person.Order = "Stay";
        }
        // First throws if no actor is aged 18 or over.
        var actor = dynasty.Actors.Values.First(a => a.Person.Age >= 18f);
        Person person = actor.Person;
        actor.transform.position = player.transform.position + player.transform.forward * 2f;
        // The rigidbody position is set as well, so physics does not pull the actor back to its
        // old place.
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        actor.Body.SetMoveDir(Vector3.zero);
        actor.Brain.ClearTarget();
        Inventory inventory = player.GetInventory();
        var pack = actor.Pack.GetInventory();

        // Wraps backpack removal as an Action, so ExpectRejected can call it.
        void ClearPack() => FamilyEquipment.Remove(actor, "Backpack");
        // The Unity bool conversion skips destroyed drops; the rest must lie within 30 units of
        // the player.
        bool PackDrop(ItemDrop d) => d &&
            Vector3.Distance(d.transform.position, player.transform.position) < 30f;
        // Builds the item and places it in the player inventory, because FamilyEquipment.Equip
        // takes items from an inventory.
        ItemDrop.ItemData Gear(string prefab, int quality = 1)
        {
            var item = FamilyGear.Build(new GearSlot { Prefab = prefab, Quality = quality });
            if (!inventory.AddItem(item)) throw new Exception("Fixture inventory full");
            return item;
        }

        // The baseline capacity comes from a new Person with only the age copied, so it excludes
        // the backpack; backpack checks compare against twice this value.
        float expectedCapacity = FamilyState.Capacity(new Person { Age = person.Age },
            dynasty.CarryCapacity.Value, dynasty.ElderAge.Value, dynasty.MaxAge.Value);
        yield return new WaitForSeconds(2f);
        var panel = dynasty.GetComponent<CompanionInventoryPanel>();
        if (reload)
        {
            Require(person.Worn("Backpack")?.Prefab == "Dynasties_Backpack" &&
                (actor.Capacity == expectedCapacity * 2f), "Equipped backpack and doubled capacity survive a fresh process.");
            // The 13 items are one more than the 12 cells of the unexpanded 4x3 grid, which is why
            // removal must still be rejected below.
            Require(pack.GetWidth() == 8 && pack.GetHeight() == 3 && pack.NrOfItems() == 13,
                "All expanded-pack cargo survives a fresh process.");
            Require(person.Worn("Weapon")?.Prefab == "SwordIron" && person.Worn("Tool")?.Prefab == "AxeStone" &&
                person.Worn("Cape")?.Prefab == "CapeDeerHide",
                "Weapon, tool and cape reload independently.");
            // 44 is the durability given to the axe in the first phase; the comparison allows a
            // small float tolerance.
            Require(Mathf.Abs(FamilyGear.Build(person.Worn("Tool")).m_durability - 44f) < .01f,
                "Dedicated tool durability survives reload.");
            InventoryGui.instance.Show(actor.Pack);
            yield return new WaitForSeconds(1f);
            Require(panel.Root && panel.Root.activeInHierarchy && panel.Actor == actor,
                "Combined inventory opens after reload.");
            ExpectRejected(ClearPack, "Overfull backpack still cannot be removed after reload.");
            CaptureInventory();
            CaptureBackpack(actor);
            InventoryGui.instance.Hide();
            // Waiting one frame lets the death drops appear before the scene index is queried.
            actor.Die(false);
            yield return null;
            SceneIndex.Forget<ItemDrop>();
            var drops = SceneIndex.Get<ItemDrop>().Where(PackDrop).ToArray();
            bool Dropped(string name) => drops.Any(d => d.m_itemData.m_dropPrefab &&
                d.m_itemData.m_dropPrefab.name == name);
            // Drops are logged before the assertion, so the report shows what was found even when
            // the check fails.
            File.AppendAllText(report, "DROPS " + string.Join(", ",
                drops.Select(d => d.m_itemData.m_dropPrefab.name)) + "\n");
            Require(new[] { "Dynasties_Backpack", "AxeStone", "SwordIron", "CapeDeerHide" }
                .All(Dropped), "Death returns backpack, separate tool, weapon and cape as real drops.");
            // First cannot throw here, because the previous Require proved a backpack drop exists.
            ItemDrop droppedPack = drops.First(d => d.m_itemData.m_dropPrefab.name == "Dynasties_Backpack");
            yield return new WaitForSeconds(2f);
            Require(droppedPack && droppedPack.gameObject.activeInHierarchy,
                "Dropped backpack remains in the world after physics settles.");
            File.AppendAllText(report, "EQUIPMENT_RELOAD_PASSED\n");
            Application.Quit();
            yield break;
        }
        // The first phase starts from empty gear, pack and player inventory, so leftovers from
        // earlier runs cannot change counts.
        person.Gear.Clear();
        pack.RemoveAll();
        actor.ApplyGear();
        inventory.RemoveAll();
        Require(ObjectDB.instance.m_recipes.Any(r => r.m_item &&
            r.m_item.name == "Dynasties_Backpack" && r.m_craftingStation && r.m_resources.Length == 3),
            "Companion backpack has a native workbench recipe.");
        Require(ObjectDB.instance.GetItemPrefab("BeltStrength")
            .GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect != null,
            "Backpack registration does not change the original belt.");
        var sword = Gear("SwordIron", 2);
        // Durability 53 identifies this sword later, after it has been swapped back into the
        // inventory.
        sword.m_durability = 53f;
        FamilyEquipment.Equip(actor, "Weapon", inventory, sword);
        var axe = Gear("AxeStone", 1);
        axe.m_durability = 44f;
        InventoryGui.instance.Show(actor.Pack);
        yield return new WaitForSeconds(1f);
        // While the companion panel is shown, the native crafting panel must be hidden.
        Require(panel.Root && panel.Root.activeInHierarchy &&
            !InventoryGui.instance.m_crafting.gameObject.activeSelf,
            "Nearby NPC inventory shows equipment alongside native cargo grids.");
        // SetupDragItem puts the axe on the native cursor as if picked up; UseSlot then drops it
        // into the Tool slot.
        Traverse.Create(InventoryGui.instance).Method("SetupDragItem", axe, inventory, 1).GetValue();
        panel.UseSlot("Tool");
        yield return null;
        Require(person.Worn("Tool")?.Prefab == "AxeStone" && person.Worn("Weapon")?.Prefab == "SwordIron" &&
            !inventory.ContainsItem(axe), "Native carried item equips through the visible Tool slot without replacing the weapon.");
        Require(Traverse.Create(InventoryGui.instance).Field("m_dragItem").GetValue() == null,
            "Successful slot transfer clears the native carried-item cursor.");
        FamilyEquipment.Equip(actor, "Cape", inventory, Gear("CapeDeerHide"));
        ItemDrop.ItemData workAxe = FamilyWoodcutting.Axe(actor);
        // The work axe goes into the body's hands first, so EquipCombatWeapon must switch to the
        // sword while Axe(actor) still returns the same instance.
        actor.Body.EquipItem(workAxe, false);
        FamilyEquipment.EquipCombatWeapon(actor, actor.Body);
        Require(actor.Body.GetCurrentWeapon().m_dropPrefab.name == "SwordIron" &&
            ReferenceEquals(FamilyWoodcutting.Axe(actor), workAxe),
            "Combat weapon and work tool remain available independently.");
        // Capture copies the live item state back into the person's gear before durabilities are
        // compared.
        FamilyGear.Capture(actor);
        Require(FamilyGear.Build(person.Worn("Weapon")).m_durability == 53f &&
            FamilyGear.Build(person.Worn("Tool")).m_durability == 44f,
            "Equipment swaps preserve native durability.");
        var wrong = Gear("Wood");
        // Wood does not fit the Helmet slot, so Equip must throw and leave the wood in the
        // inventory.
        ExpectRejected(() => FamilyEquipment.Equip(actor, "Helmet", inventory, wrong),
            "Wrong-slot items are rejected without consuming them.");
        Require(inventory.ContainsItem(wrong), "Rejected item remains in inventory.");

        inventory.RemoveAll();
        var exchanged = Gear("SwordIron");
        // The new sword has durability 31, and hammers fill every free slot. Equipping it must put
        // the old sword (53) into the slot it frees, leaving zero empty slots.
        exchanged.m_durability = 31f;
        while (inventory.GetEmptySlots() > 0) Gear("Hammer");
        FamilyEquipment.Equip(actor, "Weapon", inventory, exchanged);
        Require(inventory.GetEmptySlots() == 0 &&
            inventory.GetAllItems().Any(i => i.m_dropPrefab.name == "SwordIron" &&
            i.m_durability == 53f), "A full inventory safely swaps the old weapon into the freed slot.");
        // With no free slot, the tool has nowhere to go, so removal must throw.
        ExpectRejected(() => FamilyEquipment.Remove(actor, "Tool"),
            "Full player inventory prevents taking gear back.");
        // Re-equipping the 53 sword sends the 31 copy to the inventory, which RemoveAll then
        // discards.
        ItemDrop.ItemData currentWeapon = inventory.GetAllItems()
            .Single(i => i.m_dropPrefab.name == "SwordIron");
        FamilyEquipment.Equip(actor, "Weapon", inventory, currentWeapon);
        inventory.RemoveAll();

        ItemDrop.ItemData packItem = Gear("Dynasties_Backpack");
        FamilyEquipment.Equip(actor, "Backpack", inventory, packItem);
        Require(actor.Capacity == expectedCapacity * 2f && pack.GetWidth() == 8 &&
            pack.GetHeight() == 3, "Equipping backpack doubles carry weight and expands storage from 12 to 24.");
        // Thirteen hammers need the expanded 8x3 grid; each AddItem must succeed.
        for (int i = 0; i < 13; i++)
            Require(pack.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Hammer" })),
                "Expanded pack accepts cargo " + (i + 1));
        ExpectRejected(ClearPack, "Backpack removal rejects more than 12 occupied slots without losing items.");
        Require(FamilyState.HasBackpack(person) && pack.NrOfItems() == 13,
            "Rejected removal preserves backpack and all cargo.");
        pack.RemoveAll();
        // A 20-stack of iron is meant to exceed the unboosted weight limit even though it takes
        // one cell.
        var heavy = FamilyGear.Build(new PackItem { Prefab = "Iron", Stack = 20 });
        pack.AddItem(heavy);
        ExpectRejected(ClearPack, "Backpack removal rejects cargo above unboosted weight capacity.");
        pack.RemoveAll();

        for (int i = 0; i < 12; i++)
            pack.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Hammer" }));
        var gridItems = pack.GetAllItems();
        // Items are placed in columns 0 to 3 and rows 3 to 5, such as i=5 at (1,4) and i=11 at
        // (3,5). Those rows lie outside the 3-row grid, so the check proves removal moves every
        // item into rows 0 to 2.
        for (int i = 0; i < 12; i++)
            gridItems[i].m_gridPos = new Vector2i(i % 4, 3 + i / 4);
        FamilyEquipment.Remove(actor, "Backpack");
        Require(pack.GetHeight() == 3 && pack.NrOfItems() == 12 &&
            pack.GetAllItems().All(i => i.m_gridPos.y < 3) &&
            actor.Capacity == expectedCapacity, "Safe removal repacks cargo into the original four columns without item loss.");
        // Single requires the removed backpack to be in the player inventory exactly once.
        ItemDrop.ItemData backpackItem = inventory.GetAllItems()
            .Single(i => i.m_dropPrefab.name == "Dynasties_Backpack");
        // Re-equipping and loading 13 hammers leaves the overfull state that the reload phase
        // asserts.
        FamilyEquipment.Equip(actor, "Backpack", inventory, backpackItem);
        pack.RemoveAll();
        for (int i = 0; i < 13; i++) pack.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Hammer" }));
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item &&
            r.m_item.name == "Dynasties_Backpack");
        File.AppendAllText(report, "RECIPE " + string.Join(", ", recipe.m_resources.Select(req =>
            req.m_amount + " " + req.m_resItem.name)) + "\n");
        yield return new WaitForSeconds(1f);
        CaptureInventory();
        CaptureBackpack(actor);
        yield return new WaitForSeconds(2f);
        InventoryGui.instance.Hide();
        // One frame after Hide lets the panels switch back before their state is checked.
        yield return null;
        Require(InventoryGui.instance.m_crafting.gameObject.activeSelf && !panel.Root.activeSelf,
            "Closing NPC inventory restores the normal crafting panel.");
        // Pack, dynasty data, player profile and world are all saved, and the process gets three
        // seconds before quitting.
        actor.SavePack();
        dynasty.Persist();
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(3f);
        File.AppendAllText(report, "EQUIPMENT_FIRST_PASSED\n");
        Application.Quit();
    }

    /// <summary>
    /// Runs the panel's LateUpdate so the layout is current. It logs three panel rectangles, then
    /// renders the root canvas through a disabled off-screen camera into a 1280x800 PNG. The
    /// finally block restores the canvas mode, camera, plane distance, layers and active render
    /// target.
    /// </summary>
    static void CaptureInventory()
    {
        Canvas root = InventoryGui.instance.GetComponentInParent<Canvas>().rootCanvas;
        GameObject canvas = root.gameObject;
        var panel = DynastyPlugin.Instance.GetComponent<CompanionInventoryPanel>();
        Traverse.Create(panel).Method("LateUpdate").GetValue();
        RectTransform[] panels = { panel.Root.GetComponent<RectTransform>(),
            InventoryGui.instance.m_crafting, InventoryGui.instance.m_container };
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "dynasties-equipment-layout.txt"), panels.Select(n => n.name + " active=" +
            n.gameObject.activeInHierarchy + " rect=" + n.rect + " pos=" + n.position +
            " anchors=" + n.anchorMin + "/" + n.anchorMax + " scale=" + n.lossyScale +
            " parent=" + n.parent.name + " canvas=" + n.GetComponentInParent<Canvas>().name));
        var shotGo = new GameObject("Settlement test capture camera");
        var shot = shotGo.AddComponent<Camera>();
        shot.enabled = false;
        shot.clearFlags = CameraClearFlags.SolidColor;
        shot.backgroundColor = Color.black;
        // int.MinValue sets only bit 31, so the camera draws only layer 31, where every canvas
        // transform is moved below.
        shot.cullingMask = int.MinValue;
        shot.nearClipPlane = .1f;
        shot.farClipPlane = 10f;
        Transform[] views = canvas.GetComponentsInChildren<Transform>(true);
        // Original layers are saved by index, so the finally loop can restore each transform's own
        // layer.
        int[] layers = views.Select(t => t.gameObject.layer).ToArray();
        var target = new RenderTexture(1280, 800, 24);
        var image = new Texture2D(1280, 800, TextureFormat.RGB24, false);
        RenderTexture previousTarget = RenderTexture.active;
        RenderMode previousMode = root.renderMode;
        Camera previousCamera = root.worldCamera;
        float previousDistance = root.planeDistance;
        try
        {
            foreach (Transform t in views) t.gameObject.layer = 31;
            shot.targetTexture = target;
            root.renderMode = RenderMode.ScreenSpaceCamera;
            root.worldCamera = shot;
            // A plane distance of 1 lies between the 0.1 near and 10 far clip planes, so the
            // canvas is inside the camera's view range.
            root.planeDistance = 1f;
            // The canvas must rebuild for the new render mode before the camera renders it.
            Canvas.ForceUpdateCanvases();
            shot.Render();
            // ReadPixels reads from RenderTexture.active, so the target is made active right
            // before it.
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "dynasties-equipment.png"), image.EncodeToPNG());
        }
        finally
        {
            root.renderMode = previousMode;
            root.worldCamera = previousCamera;
            root.planeDistance = previousDistance;
            for (int i = 0; i < views.Length; i++) views[i].gameObject.layer = layers[i];
            RenderTexture.active = previousTarget;
            shot.targetTexture = null;
            Object.Destroy(shotGo);
            Object.Destroy(image);
            target.Release();
            Object.Destroy(target);
        }
    }

    /// <summary>
    /// Logs every child transform whose name contains Backpack or equals Leather sack. It then
    /// renders the actor with a copy of the main camera into an 800x800 PNG.
    /// </summary>
    static void CaptureBackpack(FamilyActor actor)
    {
        Transform[] parts = actor.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.Contains("Backpack") || t.name == "Leather sack").ToArray();
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "dynasties-backpack-layout.txt"), parts.Select(t => t.name + " active=" +
            t.gameObject.activeInHierarchy + " pos=" + t.position + " local=" +
            t.localPosition + " scale=" + t.lossyScale + " parent=" + t.parent.name));
        var shotGo = new GameObject("Backpack test camera");
        var shot = shotGo.AddComponent<Camera>();
        shot.CopyFrom(Camera.main);
        shot.enabled = false;
        Vector3 center = actor.transform.position + Vector3.up * 1.1f;
        // The camera sits 2.5 units behind the actor, 0.8 to its right and 0.2 above a point 1.1
        // units up, and looks at that point.
        shot.transform.position = center - actor.transform.forward * 2.5f +
            actor.transform.right * .8f + Vector3.up * .2f;
        shot.transform.LookAt(center);
        var target = new RenderTexture(800, 800, 24);
        shot.targetTexture = target;
        var image = new Texture2D(800, 800, TextureFormat.RGB24, false);
        RenderTexture previous = RenderTexture.active;
        try
        {
            shot.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, 800, 800), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "dynasties-backpack.png"), image.EncodeToPNG());
        }
        finally
        {
            // The previous render target is restored before the temporary camera, texture and
            // render texture are destroyed.
            RenderTexture.active = previous;
            shot.targetTexture = null;
            target.Release();
            Object.Destroy(target);
            Object.Destroy(image);
            Object.Destroy(shotGo);
        }
    }
}

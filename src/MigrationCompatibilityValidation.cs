/*
 * Drives a multi-launch save-migration test as one coroutine, where each launch reads a stage
 * marker from the local player's custom data, does one step, saves and quits. With no marker it
 * builds legacy fixtures: native chests re-hashed to retired stockpile, stool and plot prefabs,
 * and a chest of items stored under retired names, plus a serialized family using retired gear.
 * Later launches check those fixtures after conversion. Stage "seeded" also withdraws stock,
 * "converted" destroys the piles, and "destroyed" checks what dropped. Every result goes to a
 * report file in the game root, and a failed check throws and stops the run.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>Isolated save-boundary proof for retired stockpiles, plots and equipment.</summary>
internal static class MigrationCompatibilityValidation
{
    /// <summary>
    /// Shared prefix of every custom-data key this test writes, so the reseed switch can wipe them
    /// all at once.
    /// </summary>
    const string Prefix = "migration.matrix.";
    static string Report => Path.Combine(Paths.GameRootPath, "migration-compatibility-validation.txt");
    /// <summary>
    /// Logs a PASS or FAIL line, then throws on failure so the coroutine stops at the first broken
    /// expectation.
    /// </summary>
    static void Check(bool ok, string message) { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n"); if (!ok) throw new InvalidOperationException(message); }

    /// <summary>
    /// Moves the player to ground level 22 units east and 18 south of the centre, plus one unit up,
    /// before saving. The rigidbody position is synced too, so physics does not pull the player
    /// back.
    /// </summary>
    static void Park(Player player, Vector3 center)
    {
        player.transform.position = AutonomousHousing.Ground(center + new Vector3(22f, 0f, -18f)) + Vector3.up;
        player.GetComponent<Rigidbody>().position = player.transform.position;
    }

    static ZDO Data(string key) => BackgroundTimber.Resolve(key) ?? throw new InvalidOperationException("Missing staged migration fixture " + key);

    /// <summary>
    /// Each launch runs one branch and ends with Application.Quit, so the stages advance only when
    /// the game is launched again on the same save.
    /// </summary>
    internal static IEnumerator Run()
    {
        // Outside isolated test mode the coroutine ends at once and touches nothing.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        var plugin = DynastyPlugin.Instance; var family = plugin.Family; Player player = Player.m_localPlayer;
        // God and ghost mode plus zero pickup range keep the player alive and stop them absorbing
        // dropped items, which would skew the drop counts.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
        foreach (var actor in plugin.Actors.Values)
        {
            // Family actors are frozen and made kinematic so they cannot move or take cargo while
            // quantities are being counted.
            actor.Person.Order = "Stay"; actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false;
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        // The reseed switch deletes every prefixed key, including the stage marker, so the next
        // branch starts a fresh seed run.
        if (Environment.GetCommandLineArgs().Contains("-dynasties-migration-reseed"))
            foreach (var key in player.m_customData.Keys.Where(k => k.StartsWith(Prefix, StringComparison.Ordinal)).ToArray()) player.m_customData.Remove(key);
        Inventory vault = null; string stage; ZDO stool = null; Vector3 stoolAt = Vector3.zero;
        // A missing stage marker means nothing has been staged on this save yet.
        if (!player.m_customData.TryGetValue("migration.matrix.stage", out stage))
        {
            var starter = family.People.Single(p => p.Name == "Autonomous starter builder");
            Vector3 origin = AutonomousHousing.Ground(new Vector3(starter.HomeOriginX, starter.HomeOriginY, starter.HomeOriginZ) + new Vector3(90f, 0f, -90f));
            player.transform.position = origin + Vector3.up; player.GetComponent<Rigidbody>().position = player.transform.position;
            // The 20-second wait lets the area around the new origin load before anything is
            // spawned or recorded.
            yield return new WaitForSeconds(20f);
            // Ids are sorted and joined with "|" so later launches can compare a single string
            // regardless of list order.
            player.m_customData["migration.matrix.ids"] = string.Join("|", family.People.Select(p => p.Id).OrderBy(id => id));
            player.m_customData["migration.matrix.active"] = family.ActiveId;
            player.m_customData["migration.matrix.generation"] = family.Generation.ToString();
            player.m_customData["migration.matrix.homes"] = string.Join("|", family.Homes.Select(h => h.Id).OrderBy(id => id));
            // Records the player's starting count of each resource, so the destruction stage can
            // show the player inventory never took part.
            foreach (var resource in MeadowsPieces.Resources) player.m_customData["migration.matrix.player." + resource] = VillageRequestRuntime.Count(player.GetInventory(), resource).ToString();
            int index = 0;
            // Spawns a real vanilla piece, records its ZDO identity under the legacy name, then
            // rewrites the prefab hash to that legacy name so the save holds a retired piece with
            // native data.
            GameObject NativeChest(string legacy, string prefab)
            {
                // Lays pieces out four per row, 4 units apart in x and 5 apart in z. Both terms
                // read the same index before it increments, so index 5 lands at x=4, z=5.
                Vector3 p = AutonomousHousing.Ground(origin + new Vector3(index % 4 * 4, 0f, index++ / 4 * 5));
                GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p + Vector3.up * .05f, Quaternion.Euler(0, 25, 0));
                chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                var data = chest.GetComponent<ZNetView>().GetZDO();
                player.m_customData[Prefix + legacy] = BackgroundTimber.Identify(data);
                data.SetPrefab(StringExtensionMethods.GetStableHashCode(legacy));
                return chest;
            }
            foreach (var resource in MeadowsPieces.Resources)
            {
                GameObject chestObject = NativeChest(MeadowsPieces.Pile(resource), "piece_chest_wood");
                var chest = chestObject.GetComponent<Container>();
                Inventory inventory = chest.GetInventory();
                var stack = FamilyGear.Build(new PackItem { Prefab = resource, Stack = 2 });
                stack.m_customData["migration.matrix.tag"] = "pre-existing-native";
                Check(inventory.AddItem(stack), "Staged real native cargo for " + resource);
                // Container.Save is private, so it is called by reflection to write the staged
                // stack into the ZDO before the hash is rewritten on save.
                AccessTools.Method(typeof(Container), "Save").Invoke(chest, null);
                // The 1373 counted units plus the two real units staged above make the 1375 total
                // that every later check expects for each resource.
                chestObject.GetComponent<ZNetView>().GetZDO().Set("dynasties.stockpile.count", 1373);
            }
            NativeChest("Dynasties_RoughStool", "piece_chair");
            foreach (var legacy in new[] { "Dynasties_CottagePlot", "Dynasties_SettlerHomePlot" })
            {
                var data = NativeChest(legacy, "piece_chest_wood").GetComponent<ZNetView>().GetZDO(); data.Set("cottage.progress", 7); data.Set("cottage.paused", true);
            }
            // The item chest gets a legacy-name key for lookup, but its hash is set straight back
            // to blackmetal, so the chest stays native and only its contents are legacy.
            var native = NativeChest("migration-native-item-chest", "piece_chest_blackmetal");
            native.GetComponent<ZNetView>().GetZDO().SetPrefab(StringExtensionMethods.GetStableHashCode("piece_chest_blackmetal"));
            foreach (var legacy in new[] { "Dynasties_WoodenRake", "DynastiesManure", "DynastiesFertiliser" })
            {
                string current = RemovedContentRules.ItemPrefab(legacy);
                var item = FamilyGear.Build(new PackItem { Prefab = current, Stack = legacy == "Dynasties_WoodenRake" ? 1 : 7, Quality = 1 });
                item.m_customData["migration.matrix.tag"] = legacy; item.m_crafterID = 998877; item.m_crafterName = "Migration fixture";
                if (item.m_shared.m_useDurability) item.m_durability = item.GetMaxDurability() * .37f;
                // A bare GameObject named after the retired item becomes the drop prefab, so the
                // saved inventory records the item under the retired name.
                item.m_dropPrefab = new GameObject(legacy);
                Check(native.GetComponent<Container>().GetInventory().AddItem(item), "Staged native inventory with retired hash " + legacy);
            }
            AccessTools.Method(typeof(Container), "Save").Invoke(native.GetComponent<Container>(), null);
            // Writing and reading the family through JSON gives a separate copy to edit. The live
            // family is not changed by the edits below.
            var saved = FamilyJson.Read(FamilyJson.Write(family, false));
            Person active = saved.Active;
            var privateTool = FamilyGear.Build(new GearSlot { Prefab = "Cultivator", Quality = 2 });
            privateTool.m_durability = privateTool.GetMaxDurability() * .37f; privateTool.m_customData["migration.matrix.tag"] = "saved-private-tool"; privateTool.m_crafterID = 998877; privateTool.m_crafterName = "Migration fixture";
            // The active person gets a personal tool slot that names the retired rake, while its
            // data holds a real Cultivator with 37% wear, quality 2 and crafter fields.
            active.Gear.Clear(); active.Gear.Add(new GearSlot { Slot = "Tool", Prefab = "Dynasties_WoodenRake", Quality = 2, Personal = true, Data = FamilyGear.SaveItem(privateTool) });
            active.Pack.Clear(); active.Personal.Clear();
            var privateStack = FamilyGear.Build(new PackItem { Prefab = "Guck", Stack = 73 }); privateStack.m_customData["migration.matrix.tag"] = "saved-private-stack";
            PackItem privateCargo = FamilyGear.SaveCargo(privateStack); privateCargo.Prefab = "DynastiesManure";
            active.Personal.Add(privateCargo);
            active.Pack.Add(new PackItem { Prefab = "DynastiesFertiliser", Stack = 9, Data = FamilyGear.SaveItem(privateStack) });
            player.m_customData["migration.matrix.family"] = FamilyJson.Write(saved, false);
            player.m_customData["migration.matrix.stage"] = "seeded";
            // Parks, persists the plugin state and saves the transaction baseline. The 5-second
            // wait below gives the save time to finish before quitting.
            Park(player, origin); plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "MIGRATION_LEGACY_SEED_SAVED\n"); Application.Quit(); yield break;
        }
        else
        {
            // Later stages locate everything from the stool, whose ZDO identity was recorded when
            // it was seeded.
            stool = Data(player.m_customData["migration.matrix.Dynasties_RoughStool"]);
            stoolAt = stool.GetPosition();
            player.transform.position = stoolAt + Vector3.back * 5f; player.GetComponent<Rigidbody>().position = player.transform.position;
            yield return new WaitForSeconds(20f);
            // The scene index is cleared so that later lookups see only objects loaded during this
            // launch.
            SceneIndex.Clear();
            // Compares sorted ids, active id and generation with the strings recorded in the seed
            // run.
            Check(player.m_customData["migration.matrix.ids"] == string.Join("|", family.People.Select(p => p.Id).OrderBy(id => id)) && family.ActiveId == player.m_customData["migration.matrix.active"] && family.Generation.ToString() == player.m_customData["migration.matrix.generation"], "Existing family identities, active heir and generation survive migration restart");
            Check(player.m_customData["migration.matrix.homes"] == string.Join("|", family.Homes.Select(h => h.Id).OrderBy(id => id)), "Existing autonomous and legacy household identities survive migration");
            ZDO native = Data(player.m_customData["migration.matrix.migration-native-item-chest"]);
            Container nativeChest = ZNetScene.instance.FindInstance(native.m_uid).GetComponent<Container>();
            // The blackmetal item chest also serves as the vault that receives withdrawn stock in
            // the seeded stage.
            vault = nativeChest.GetInventory();
            if (stage == "destroyed")
            {
                foreach (var resource in MeadowsPieces.Resources)
                {
                    // In the destroyed stage, a pile ZDO that no longer resolves passes the check,
                    // as does one whose object is absent from the scene.
                    ZDO data = BackgroundTimber.Resolve(player.m_customData[Prefix + MeadowsPieces.Pile(resource)]);
                    Check(data == null || !ZNetScene.instance.FindInstance(data.m_uid), "Destroyed converted chest stays absent after restart: " + resource);
                    // Uses the x and z saved before destruction with the stool's height. Drops are
                    // then matched by planar distance within 30 units.
                    Vector3 at = new Vector3(float.Parse(player.m_customData[Prefix + resource + ".x"], CultureInfo.InvariantCulture), stoolAt.y, float.Parse(player.m_customData[Prefix + resource + ".z"], CultureInfo.InvariantCulture));
                    ItemDrop[] drops = SceneIndex.Get<ItemDrop>().Where(d => d && FamilyGear.PrefabName(d.m_itemData) == resource && Vector3.Distance(d.transform.position, at) < 30f).ToArray();
                    File.AppendAllText(Report, "DROP_COUNTS " + resource + " live30=" + drops.Sum(d => d.m_itemData.m_stack) + " player=" + VillageRequestRuntime.Count(player.GetInventory(), resource) + " vault=" + VillageRequestRuntime.Count(vault, resource) + "\n");
                    Check(VillageRequestRuntime.Count(player.GetInventory(), resource) == int.Parse(player.m_customData["migration.matrix.player." + resource]), "Player inventory remains outside the migration-drop fixture: " + resource);
                    // Loose drops plus the vault must equal exactly 1375. Missing units or
                    // duplicates fail this check.
                    Check(drops.Sum(d => d.m_itemData.m_stack) + VillageRequestRuntime.Count(vault, resource) == 1375, "Dropped overflow and withdrawn " + resource + " persist without loss or duplication");
                    Check(vault.GetAllItems().Any(i => FamilyGear.PrefabName(i) == resource && i.m_customData.TryGetValue("migration.matrix.tag", out var tag) && tag == "pre-existing-native"), "Withdrawn native metadata persists after destruction: " + resource);
                }
                File.AppendAllText(Report, "MIGRATION_DESTRUCTION_RESTART_PASSED\n"); Application.Quit(); yield break;
            }

            foreach (var resource in MeadowsPieces.Resources)
            {
                // From here on, the stage is seeded or converted, and each legacy pile must
                // resolve again.
                ZDO data = Data(player.m_customData[Prefix + MeadowsPieces.Pile(resource)]);
                GameObject chestObject = ZNetScene.instance.FindInstance(data.m_uid);
                Check(chestObject && data.GetPrefab() == StringExtensionMethods.GetStableHashCode("piece_chest_wood"), "Saved legacy " + resource + " stockpile becomes a native chest with the same ZDO identity");
                Container chest = chestObject.GetComponent<Container>();
                // The total sums the chest slots, the leftover counter on the ZDO and the vault.
                // Recovery may move units between these, but the sum must stay at 1375.
                int Total() => VillageRequestRuntime.Count(chest.GetInventory(), resource) + data.GetInt("dynasties.stockpile.count", 0) + VillageRequestRuntime.Count(vault, resource);
                var audit = chestObject.GetComponent<LegacyContainerCargo>() ?? throw new InvalidOperationException("Missing native overflow recovery");
                Check(audit, "Native overflow recovery remains attached for " + resource); audit.Recover();
                // Besides the total, the converted chest must have the native 5 by 2 grid.
                Check(Total() == 1375 && chest.GetInventory().GetWidth() == 5 && chest.GetInventory().GetHeight() == 2, "Native capacity plus overflow preserves all 1375 " + resource);
                Check(chest.GetInventory().GetAllItems().Concat(vault.GetAllItems()).Any(i => i.m_customData.TryGetValue("migration.matrix.tag", out var tag) && tag == "pre-existing-native"), "Pre-existing native " + resource + " stack metadata remains intact");
                // A second Recover must leave the total unchanged.
                audit.Recover();
                Check(Total() == 1375, "Repeated " + resource + " recovery is idempotent");
                if (stage == "seeded")
                {
                    // Moves the first stack of the resource into the vault. This frees a slot so
                    // the next recovery has room to pull more overflow in.
                    ItemDrop.ItemData taken = chest.GetInventory().GetAllItems().First(i => FamilyGear.PrefabName(i) == resource);
                    int withdrawn = taken.m_stack; ItemDrop.ItemData moved = taken.Clone();
                    chest.GetInventory().RemoveItem(taken);
                    Check(NativePropertyTransfer.Insert(vault, moved) == withdrawn, "Withdrawn " + resource + " physically enters a separate native chest");
                    // The vault is saved before recovery so that the withdrawn stack is persisted.
                    AccessTools.Method(typeof(Container), "Save").Invoke(nativeChest, null); audit.Recover();
                    Check(Total() == 1375, "Free-slot " + resource + " recovery conserves withdrawn and remaining quantity");
                    data.Set("migration.matrix.withdrawn", withdrawn); data.Set("migration.matrix.tagSaved", FamilyGear.SaveItem(moved));
                }
                else Check(data.GetInt("migration.matrix.withdrawn", 0) > 0, "Saved overflow-drain receipt survives restart for " + resource);
            }
            Check(stool.GetPrefab() == StringExtensionMethods.GetStableHashCode("piece_chair") && ZNetScene.instance.FindInstance(stool.m_uid), "Retired stool persists as vanilla furniture");
            foreach (var legacy in new[] { "Dynasties_CottagePlot", "Dynasties_SettlerHomePlot" })
            {
                ZDO data = Data(player.m_customData[Prefix + legacy]);
                GameObject plotObject = ZNetScene.instance.FindInstance(data.m_uid);
                CottagePlot plot = plotObject ? plotObject.GetComponent<CottagePlot>() : null;
                // Both plots must come back as CottagePlot with progress 7 and paused. FourBeds
                // must be true only for the settler home plot.
                Check(plot && plot.Progress == 7 && plot.Paused && plot.FourBeds == (legacy == "Dynasties_SettlerHomePlot") && data.GetPrefab() == StringExtensionMethods.GetStableHashCode("piece_chest_wood"), "Legacy construction flags, seven steps and native identity persist: " + legacy);
            }
            ZDO nativeData = Data(player.m_customData["migration.matrix.migration-native-item-chest"]);
            Container nativeStore = ZNetScene.instance.FindInstance(nativeData.m_uid).GetComponent<Container>();
            foreach (var legacy in new[] { "Dynasties_WoodenRake", "DynastiesManure", "DynastiesFertiliser" })
            {
                var stored = nativeStore.GetInventory().GetAllItems().Single(i => i.m_customData.TryGetValue("migration.matrix.tag", out var tag) && tag == legacy);
                // The stored item must now carry the current replacement prefab while keeping its
                // stack, crafter id and crafter name.
                Check(FamilyGear.PrefabName(stored) == RemovedContentRules.ItemPrefab(legacy) && stored.m_stack == (legacy == "Dynasties_WoodenRake" ? 1 : 7) && stored.m_crafterID == 998877 && stored.m_crafterName == "Migration fixture", "Retired native inventory item preserves quantity, metadata and crafter: " + legacy);
                if (stored.m_shared.m_useDurability) Check(Mathf.Abs(stored.m_durability / stored.GetMaxDurability() - .37f) < .001f, "Native retired tool wear survives conversion");
            }
            // Migration is applied to the family JSON that was saved before conversion, not to the
            // live family.
            FamilyState restarted = FamilyJson.Read(player.m_customData["migration.matrix.family"]); RemovedContentRules.Migrate(restarted);
            Person npc = restarted.Active;
            var restoredTool = FamilyGear.Build(npc.Worn("Tool"));
            Check(npc.Worn("Tool").Personal && npc.Worn("Tool").Quality == 2 && restoredTool != null && restoredTool.m_customData["migration.matrix.tag"] == "saved-private-tool" && restoredTool.m_crafterID == 998877 && Mathf.Abs(restoredTool.m_durability / restoredTool.GetMaxDurability() - .37f) < .001f, "NPC private equipped rake conversion preserves quality, wear, crafter and metadata");
            Check(npc.Personal.Single().Stack == 73 && FamilyGear.Build(npc.Personal.Single())?.m_customData["migration.matrix.tag"] == "saved-private-stack" && npc.Pack.Single().Prefab == "Coal" && npc.Pack.Single().Stack == 9, "NPC private and work-pack replacements preserve oversized quantities and instance data");
            // The migrated family is written out, migrated again and written again, and both
            // outputs must match exactly.
            string settled = FamilyJson.Write(restarted, false); RemovedContentRules.Migrate(restarted);
            Check(settled == FamilyJson.Write(restarted, false), "Repeated family conversion is byte-for-byte idempotent");
            restarted.Validate();
            if (stage == "converted")
            {
                foreach (string resource in MeadowsPieces.Resources)
                {
                    ZDO data = Data(player.m_customData[Prefix + MeadowsPieces.Pile(resource)]);
                    GameObject chest = ZNetScene.instance.FindInstance(data.m_uid);
                    Vector3 at = data.GetPosition();
                    // The round-trip "R" format with invariant culture stores the exact floats.
                    // The destroyed stage parses them back with the same culture.
                    player.m_customData[Prefix + resource + ".x"] = at.x.ToString("R", CultureInfo.InvariantCulture);
                    player.m_customData[Prefix + resource + ".z"] = at.z.ToString("R", CultureInfo.InvariantCulture);
                    // The piece's resource list is emptied so destruction drops no refunded build
                    // materials, leaving only cargo and overflow to count.
                    chest.GetComponent<Piece>().m_resources = Array.Empty<Piece.Requirement>();
                    // One million blunt damage at the chest's position is meant to destroy it in a
                    // single hit.
                    chest.GetComponent<WearNTear>().Damage(new HitData { m_point = at, m_damage = new HitData.DamageTypes { m_blunt = 1000000f } });
                    // The one-second wait lets the destroyed chest and its drops settle in the
                    // scene before counting.
                    yield return new WaitForSeconds(1f);
                    SceneIndex.Clear();
                    // Unity's overloaded bool is false once the chest object has been destroyed.
                    Check(!chest, "Native damage destroys the converted " + resource + " chest");
                    int dropped = SceneIndex.Get<ItemDrop>().Where(d => d && FamilyGear.PrefabName(d.m_itemData) == resource && Vector3.Distance(d.transform.position, at) < 30f).ToArray().Sum(d => d.m_itemData.m_stack);
                    Check(dropped + VillageRequestRuntime.Count(vault, resource) == 1375, "Native destruction drops remaining " + resource + " inventory and overflow exactly once");
                }
                // Moves the marker to destroyed and saves, so the next launch only checks drops
                // and the vault.
                player.m_customData["migration.matrix.stage"] = "destroyed"; Park(player, stoolAt); plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
                yield return new WaitForSeconds(5f);
                File.AppendAllText(Report, "MIGRATION_COMPATIBILITY_RESTART_PASSED\nMIGRATION_DESTRUCTION_SAVED\n");
                Application.Quit();
                yield break;
            }
            // A seeded run that passed moves the marker to converted, so the next launch will
            // withdraw nothing and destroy the piles.
            player.m_customData["migration.matrix.stage"] = "converted"; Park(player, stoolAt); plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
        }
        // The seeded branch falls through to here after saving. Converted and destroyed runs have
        // already quit above.
        File.AppendAllText(Report, stage == "seeded" ? "MIGRATION_COMPATIBILITY_CONVERTED\n" : "MIGRATION_COMPATIBILITY_RESTART_PASSED\n");
        Application.Quit();
    }
}

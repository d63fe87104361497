/*
 * Runs an in-game integration check of the ore marker, its restricted chest, automatic tool
 * swapping, carry and storage limits, follower expeditions, teleport arrival and the sideways
 * backpack layout, all against real game objects. Each check appends a PASS or FAIL line to a text
 * report beside the executable, and the first failure throws, which skips every later step. Steps
 * are order-dependent: later checks reuse the marker, deposit collider, pack inventory and
 * expedition list set up by earlier ones. The family is snapshotted first and restored in the
 * finally block, together with paused marker flags and placed fixtures. The application quits only
 * when no exception escapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Math = System.Math;

namespace ZalvaTor
{
    /// <summary>
    /// Holds no state of its own; everything the check needs lives in the locals of its single
    /// coroutine.
    /// </summary>
    internal static class OreSmoke
    {
        /// <summary>
        /// Must be stepped as a Unity coroutine, because the yields wait frames and seconds for
        /// native physics, the inventory interface and teleports to settle between checks.
        /// </summary>
        internal static IEnumerator Run()
        {
            // The report is overwritten at the start of every run, so it only ever describes the
            // latest attempt.
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-ore-test.txt");
            File.WriteAllText(report, "Native ore marker and horizontal backpack integration\n");
            // Throwing on failure ends the coroutine at the first broken expectation; the finally
            // block still restores the world, but Application.Quit below is then never reached.
            void Check(bool value, string reason) { File.AppendAllText(report, (value ? "PASS " : "FAIL ") + reason + "\n"); if (!value) throw new Exception(reason); }
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            // This serialized snapshot is what the finally block reloads, so every change to
            // people, gear and homes made below is undone.
            string saved = FamilyJson.Write(family, false);
            // First picks the first adult actor (age 18 or more) and throws if there is none; that
            // happens before the try block, when nothing has yet been changed.
            var actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
            var person = actor.Person;
            var player = Player.m_localPlayer;
            var fixtures = new List<GameObject>();
            Vector3 home = plugin.Home;
            // Maps each paused ore-only marker's ZDO to its previous enabled flag so the finally
            // block can put every one back.
            Dictionary<ZDO, bool> originalSetting = new Dictionary<ZDO, bool>();

            try
            {
                // Freeze the rest of the family. This is an integration test of the native tasks,
                // not of unrelated survival, sleep or threat behaviours.
                foreach (var other in plugin.Actors.Values) { other.enabled = false; other.Brain.enabled = false; other.Brain.ClearTarget(); }
                // The tested actor is stopped and made kinematic so its position can be set
                // directly in later steps without physics moving it away.
                actor.CancelExpedition();
                actor.Body.SetMoveDir(Vector3.zero);
                actor.GetComponent<Rigidbody>().isKinematic = true;
                // God and ghost mode keep the player unharmed and ignored while standing near
                // fixtures for the interaction and teleport steps.
                player.transform.position = home;
                player.SetGodMode(true);
                player.SetGhostMode(true);
                // Removing homes and the bed, feeding and relieving the person today, and clearing
                // recovery, wish and chore removes competing needs, so chore choice is left to the
                // Stonecutter job.
                family.Homes.Clear();
                person.HasBed = false;
                person.WorkPriority = "Stonecutter";
                person.Works = true;
                person.Order = "Home";
                person.LastMealDay = person.LastReliefDay = plugin.WorldDays;
                person.RecoverySeconds = 0;
                person.Wish = "";
                actor.SocialUntil = 0f;
                actor.Chore = "";
                actor.CancelSupply();
                // The pack is emptied and an iron pickaxe worn, so tool-swap checks start from
                // known gear.
                actor.Pack.GetInventory().RemoveAll();
                person.Wear("Tool", "PickaxeIron");
                actor.ApplyGear();

                // Build inspection targets through native prefab/piece construction events.
                GameObject Place(string prefab, Vector3 point)
                {
                    var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), point, Quaternion.identity);
                    go.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), default);
                    fixtures.Add(go);
                    return go;
                }
                var chest = Place("piece_chest_wood", home + Vector3.left * 3).GetComponent<Container>();
                var marker = Place("Dynasties_OreMarker", home).GetComponent<MiningMarker>();
                // Requires the marker to be ore-only and active, to carry a Container, and to list
                // 10 as the amount of its first build resource.
                Check(marker.OreOnly && marker.Active && marker.GetComponent<Container>() && marker.GetComponent<Piece>().m_resources[0].m_amount == 10,
                    "Ore marker is buildable for ten wood with native storage and targets ore separately from stone.");
                var oreChest = marker.GetComponent<Container>();
                // One frame passes so the new objects finish initialising before the marker's
                // chest is registered.
                yield return null;
                OreChestStorage.Register(marker);
                // The item held as axe is built from the Hammer prefab; any non-ore tool serves to
                // exercise rejection.
                var axe = FamilyGear.Build(new GearSlot { Prefab = "Hammer" });
                // All three insertion paths must refuse the tool: the capacity test, plain AddItem
                // and AddItem at a grid position.
                Check(!oreChest.GetInventory().CanAddItem(axe) && !oreChest.GetInventory().AddItem(axe)
                    && !oreChest.GetInventory().AddItem(axe, new Vector2i(0, 0)), "Ore chest rejects tools through ordinary and positioned insertion.");
                // A small 2 by 2 inventory acts as the transfer source; a refused move must leave
                // the item there.
                var axeSource = new Inventory("Transfer source", null, 2, 2);
                axeSource.AddItem(axe);
                oreChest.GetInventory().MoveItemToThis(axeSource, axe);
                Check(axeSource.NrOfItems() == 1 && oreChest.GetInventory().NrOfItems() == 0,
                    "Rejected transfer preserves the source item.");
                Check(!oreChest.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 1 }))
                    && !oreChest.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 1 })),
                    "Ore chest rejects wood and food.");
                // Saving the source (still holding the hammer) and loading it into the ore chest
                // mimics a chest saved with a non-ore item; Load must keep it although ordinary
                // insertion refuses it.
                var oreSave = new ZPackage();
                axeSource.Save(oreSave);
                oreSave.SetPos(0);
                oreChest.GetInventory().Load(oreSave);
                Check(oreChest.GetInventory().NrOfItems() == 1, "Loading preserves previously stored non-ore items.");
                // Withdrawal goes the other way through MoveItemToThis, after which the same item
                // must still be refused if offered back.
                var legacy = oreChest.GetInventory().GetAllItems()[0];
                axeSource.RemoveAll();
                axeSource.MoveItemToThis(oreChest.GetInventory(), legacy);
                Check(axeSource.NrOfItems() == 1 && oreChest.GetInventory().NrOfItems() == 0
                    && !oreChest.GetInventory().CanAddItem(legacy), "Legacy items can be withdrawn but cannot be inserted again.");

                // The flint axe sits in cargo; WorkTool for axes must swap it into the Tool slot
                // and move the pickaxe into cargo, so the item count stays the same.
                actor.Pack.GetInventory().AddItem(FamilyGear.Build(new GearSlot { Prefab = "AxeFlint" }));
                int cargoBeforeWorkSwap = actor.Pack.GetInventory().NrOfItems();
                var chopSwap = FamilyEquipment.WorkTool(actor, Skills.SkillType.Axes);
                Check(chopSwap != null && person.Worn("Tool")?.Prefab == "AxeFlint" && actor.Pack.GetInventory().NrOfItems() == cargoBeforeWorkSwap
                    && actor.Pack.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "PickaxeIron"),
                    "Carried axe swaps into Tool and preserves the equipped pickaxe in cargo.");
                var mineSwap = FamilyEquipment.WorkTool(actor, Skills.SkillType.Pickaxes);
                Check(mineSwap != null && person.Worn("Tool")?.Prefab == "PickaxeIron"
                    && actor.Pack.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "AxeFlint"),
                    "Mining swaps back to the carried pickaxe without losing the axe.");
                // A cultivator is added so the farming predicate can pick it, and the next check
                // proves mining swaps the pickaxe back afterwards.
                actor.Pack.GetInventory().AddItem(FamilyGear.Build(new GearSlot { Prefab = "Cultivator" }));
                Check(FamilyEquipment.EnsureTool(actor, FamilyFarming.IsCultivator) != null && person.Worn("Tool")?.Prefab == "Cultivator",
                    "Farming equips a carried cultivator automatically.");
                Check(FamilyEquipment.WorkTool(actor, Skills.SkillType.Pickaxes) != null && person.Worn("Tool")?.Prefab == "PickaxeIron",
                    "Mining restores the carried pickaxe after farming.");
                actor.Pack.GetInventory().RemoveAll();
                // Capacity is compared with the unmodified wooden chest prefab: if that prefab
                // were 5 by 2, the ore chest would need 20 slots.
                var standardChest = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>();
                Check(oreChest.GetInventory().GetWidth() * oreChest.GetInventory().GetHeight()
                    == standardChest.m_width * standardChest.m_height * 2,
                    "Ore chest has twice the ordinary wooden chest storage.");

                // Native interaction hooks make the object itself answer ordinary and Alt use.
                Check(oreChest.Interact(player, false, false), "Ordinary interaction opens the marker's native chest.");
                yield return new WaitForSeconds(.3f);
                Check(InventoryGui.IsVisible(), "Marker chest storage is visible in the normal inventory interface.");
                InventoryGui.instance.Hide();
                yield return new WaitForSeconds(.5f);
                player.transform.position = home;
                // The Alt use toggles the marker off; the second Alt use on the next line turns it
                // back on for the mining steps.
                Check(oreChest.Interact(player, false, true) && !marker.Active, "Alternate chest interaction pauses mining without opening storage.");
                oreChest.Interact(player, false, true);

                // Tin is found through its configured drop; copper is checked by name and ore recognition.
                var prefabs = ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance)).Values;
                // First throws when no ore prefab drops TinOre, which fails the run before
                // anything tin-related is placed.
                var tinPrefab = prefabs.First(p => p && FamilyMining.Ore(p.transform)
                    && FamilyMining.Drops(p.transform).m_drops.Any(d => d.m_item && d.m_item.name == "TinOre"));
                // Copper is matched by a case-insensitive name containing copper, plus a
                // Destructible component and ore recognition.
                Check(prefabs.Any(p => p && p.GetComponent<Destructible>() && p.name.IndexOf("copper", StringComparison.OrdinalIgnoreCase) >= 0 && FamilyMining.Ore(p.transform)),
                    "Unfractured native copper is recognized through its ore-bearing replacement chunks.");
                // FamilyMining.Rock turns the placed deposit into the component whose colliders
                // and health are worked on below.
                Component deposit = FamilyMining.Rock(Place(tinPrefab.name, home + Vector3.forward * 4).transform);
                // The integration fixture is detached from rock support rules.
                if (deposit is MineRock5 fixtureRock) fixtureRock.m_supportCheck = false;
                yield return null;
                // Scene caches and the home storage survey are renewed so the new marker, rock and
                // household lookups are rebuilt with the fixtures included.
                SceneIndex.Forget<MiningMarker>();
                SceneIndex.Forget<MineRock>();
                SceneIndex.Forget<MineRock5>();
                FamilyHome.Forget(); FamilyStockpile.Forget(); FamilyWork.Forget(); PlayerHomeStorage.Invalidate();
                // Picks the first enabled, solid collider whose section still has health, so the
                // tests work on an intact piece.
                var whole = deposit.GetComponentsInChildren<Collider>().First(c => c.enabled && !c.isTrigger && FamilyMining.Health(c) > 0);
                // The actor stands half a unit beyond the collider's x extent: with a centre at x
                // 10 and extent 2 it ends at x 12.5. The Rigidbody position is set too so the
                // kinematic body matches.
                actor.transform.position = whole.bounds.center + Vector3.right * (whole.bounds.extents.x + .5f);
                actor.GetComponent<Rigidbody>().position = actor.transform.position;
                Check(FamilyMining.Ore(whole) && !FamilyMining.Boulder(whole) && FamilyMining.Mineable(actor, whole), "Native tin deposit is mineable only with an active ore marker and appropriate tool.");

                // Every ore-only marker in the scene is paused and its flag remembered; only the
                // test marker is re-enabled below, so it is the sole active ore marker.
                foreach (var m in SceneIndex.Get<MiningMarker>().Where(m => m && m.OreOnly && m.Data != null))
                {
                    originalSetting[m.Data] = m.Data.GetBool("dynasties.mining.enabled", true);
                    m.Data.Set("dynasties.mining.enabled", false);
                }
                marker.Data.Set("dynasties.mining.enabled", false);
                Check(!FamilyMining.Mineable(actor, whole), "Pausing the ore marker stops ore mining.");
                marker.Data.Set("dynasties.mining.enabled", true);
                // Copper is placed with MiningChest cleared, so StorageRoom must locate a marker
                // chest itself rather than reuse one from an assigned job.
                var copper = Place("rock4_copper", home + Vector3.right * 8);
                yield return null;
                var copperCollider = copper.GetComponentsInChildren<Collider>().First(c => c.enabled && !c.isTrigger);
                actor.MiningChest = null;
                Check(FamilyMining.StorageRoom(actor, copperCollider), "Copper reserves space for ore and stone in its marker chest before a job is assigned.");
                // The copper fixture is destroyed early and the Destructible cache dropped; the
                // finally block skips it because destroyed objects test false.
                ZNetScene.instance.Destroy(copper);
                yield return null;
                SceneIndex.Forget<Destructible>();

                var ore = FamilyGear.Build(new PackItem { Prefab = "TinOre", Stack = 1 });
                Check(actor.AcceptsWorkItem(ore) && FamilyMining.StorageRoom(actor,
                    NativeFixture.Require(whole, "marked ore section for storage-capacity check")), "Stonecutter accepts native ore and checks delivery chest capacity.");
                // For a Destructible deposit the stored health is raised to 1000 and used as the
                // baseline, so one hit cannot break it and the comparison uses the written value.
                float before = FamilyMining.Health(whole);
                if (deposit is Destructible fixtureDeposit)
                {
                    fixtureDeposit.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 1000f);
                    before = 1000f;
                }
                // A destroyed collider also counts as damage, because the hit may break the
                // section outright.
                Check(FamilyMining.Mine(actor, whole) && (!whole || FamilyMining.Health(whole) < before), "Native pickaxe hit damages the marked ore section.");

                // Clear ore dropped near the miner by the damaging hit.
                foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d && d.m_itemData.m_dropPrefab && FamilyMining.OreLoot(d.m_itemData.m_dropPrefab.name)
                    && Vector3.Distance(d.transform.position, actor.transform.position) < 8)) ZNetScene.instance.Destroy(drop.gameObject);
                yield return null;
                FamilyWork.Forget();
                // One ore goes into the pack; daytime is forced through the private night flag and
                // the private chore timer is zeroed so ChooseChore decides immediately.
                actor.Pack.GetInventory().AddItem(ore.Clone()); actor.SavePack();
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
                typeof(FamilyActor).GetField("_nextChore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(actor, 0f);
                actor.ChooseChore();
                Check(actor.Chore == "Mine", "A partially loaded miner keeps mining instead of delivering each piece of ore. chore=" + actor.Chore + " status=" + actor.WorkStatus);
                var packInventory = actor.Pack.GetInventory();
                // Clones are added until carry room is gone or AddItem refuses, leaving the pack
                // at its weight limit.
                while (FamilyWork.CarryRoom(actor, ore) > 0 && packInventory.AddItem(ore.Clone())) { }
                actor.SavePack();
                Check(!FamilyMining.StorageRoom(actor, NativeFixture.Require(whole, "marked ore section after capacity fixture")),
                    "Ore mining stops at carrying weight capacity even with empty slots.");
                actor.Chore = "";
                typeof(FamilyActor).GetField("_nextChore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(actor, 0f);
                actor.ChooseChore();
                // With a full pack the Store chore must target the marker's own Container, read
                // from the private chore target.
                Check(actor.Chore == "Store" && typeof(FamilyActor).GetField("_choreTarget", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(actor) == marker.GetComponent<Container>(),
                    "A full ore pack targets the marker chest instead of household storage.");
                var targetChest = (Container)typeof(FamilyActor).GetField("_choreTarget", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(actor);
                // Ore totals are summed over stacks before delivery, so the check proves Stock
                // moved exactly the pack's ore and created none.
                int packOreBefore = packInventory.GetAllItems().Where(i => i.m_dropPrefab.name == "TinOre").Sum(i => i.m_stack);
                int chestOreBefore = targetChest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "TinOre").Sum(i => i.m_stack);
                Check(FamilyWork.Stock(actor, targetChest) == packOreBefore && targetChest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "TinOre").Sum(i => i.m_stack) == chestOreBefore + packOreBefore,
                    "Full-pack delivery transfers ore into native household storage without duplication.");
                var stone = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 40 });
                packInventory.AddItem(stone);
                actor.SavePack();
                int householdStoneBefore = targetChest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Stone").Sum(i => i.m_stack);
                Check(FamilyWork.Stock(actor, targetChest) == 40 && !packInventory.GetAllItems().Any(i => i.m_dropPrefab.name == "Stone")
                    && targetChest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Stone").Sum(i => i.m_stack) == householdStoneBefore + 40,
                    "Mining stone is deposited in the assigned ore chest and frees carrying weight.");
                // Clones of the chest's contents are kept, the chest is filled with stacks of 50
                // stone until one more is refused, and the originals are put back after the check.
                var preservedHousehold = targetChest.GetInventory().GetAllItems().Select(i => i.Clone()).ToArray();
                targetChest.GetInventory().RemoveAll();
                while (targetChest.GetInventory().CanAddItem(FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 50 })))
                    targetChest.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 50 }));
                Check(!FamilyMining.StorageRoom(actor, NativeFixture.Require(whole, "marked ore section for storage-capacity check")),
                    "Mining pauses when its marker chest is full even if household storage has room.");
                targetChest.GetInventory().RemoveAll();
                foreach (var item in preservedHousehold) targetChest.GetInventory().AddItem(item);
                packInventory.RemoveAll();
                // Twelve hammers fill every slot of the four-by-three pack while staying below the
                // weight limit.
                for (int i = 0; i < 12; i++) packInventory.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Hammer" }));
                Check(!FamilyMining.StorageRoom(actor, NativeFixture.Require(whole, "marked ore section for storage-capacity check")),
                    "Ore mining stops when all cargo slots are occupied below the weight limit.");
                packInventory.RemoveAll();
                // Drops present now are remembered so the tin found after the finishing hit is
                // known to be new.
                var existingDrops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToArray();
                (deposit as Destructible)?.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, .01f);
                // The near-zero health and waits give the native hit and the drop spawn time to
                // happen.
                yield return new WaitForSeconds(3f);
                var depleted = NativeFixture.Require(whole, "ore section before the native finishing hit");
                Check(FamilyMining.Mine(actor, depleted), "Native finishing hit breaks the ore deposit. mineable=" + FamilyMining.Mineable(actor, depleted)
                    + " storage=" + FamilyMining.StorageRoom(actor, depleted) + " attack=" + actor.Body.InAttack() + " distance=" + Vector3.Distance(actor.transform.position, FamilyMining.WorkPoint(depleted, actor.transform.position)) + " order=" + person.Order);
                yield return new WaitForSeconds(2f);
                var newTinDrop = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(d => d && d.m_itemData.m_dropPrefab
                    && d.m_itemData.m_dropPrefab.name == "TinOre" && !existingDrops.Contains(d));
                Check(newTinDrop && FamilyWork.Gather(actor, newTinDrop) && packInventory.GetAllItems().Any(i => i.m_dropPrefab.name == "TinOre"), "Native ore drops are picked up into the miner's pack.");
                packInventory.RemoveAll();
                // After equipping the backpack, ApplyGear must widen the pack to eight columns and
                // three rows.
                person.Wear("Backpack", "Dynasties_Backpack"); actor.ApplyGear();
                Check(packInventory.GetWidth() == 8 && packInventory.GetHeight() == 3, "Equipped backpack expands sideways to eight columns and three rows.");

                // Existing vertical cargo must survive an in-session equip/remove cycle without loss
                // or positional overlap in the four-column pack.
                for (int i = 0; i < 13; i++) packInventory.AddItem(FamilyGear.Build(new GearSlot { Prefab = "Hammer" }));
                // The width field is private, so it is set by reflection.
                AccessTools.Field(typeof(Inventory), "m_width").SetValue(packInventory, 4);
                packInventory.SetHeight(6);
                for (int slot = 0; slot < packInventory.NrOfItems(); slot++) packInventory.GetAllItems()[slot].m_gridPos = new Vector2i(slot % 4, slot / 4);
                FamilyEquipment.ResizePack(actor);
                Check(packInventory.NrOfItems() == 13 && packInventory.GetWidth() == 8 && packInventory.GetHeight() == 3 && packInventory.GetAllItems().All(i => i.m_gridPos.x < 8 && i.m_gridPos.y < 3)
                    && packInventory.GetAllItems().Select(i => i.m_gridPos).Distinct().Count() == 13, "Existing vertical backpack cargo migrates sideways without loss or overlapping slots.");
                // One item is removed so exactly twelve remain, which fill the four-by-three pack
                // once the backpack is taken off.
                packInventory.RemoveItem(packInventory.GetAllItems().Last());
                person.TakeOff("Backpack"); actor.ApplyGear();
                Check(packInventory.NrOfItems() == 12 && packInventory.GetWidth() == 4 && packInventory.GetHeight() == 3 && packInventory.GetAllItems().All(i => i.m_gridPos.x < 4 && i.m_gridPos.y < 3),
                    "Backpack removal repacks twelve items safely into the original four columns.");
                packInventory.RemoveAll();

                // The miner and two extra followers form the expedition.
                person.WorkPriority = "General"; person.Works = false; person.Order = "Follow";
                var expedition = new List<FamilyActor> { actor };
                for (int follower = 0; follower < 2; follower++)
                {
                    // Each extra follower starts at the miner's position with its own pickaxe,
                    // joins the family and actor table, and is frozen like the others.
                    var extra = new Person { Name = "Expedition follower " + follower, Age = 22, Order = "Follow", Works = false, WorkPriority = "Forage", X = actor.transform.position.x, Y = actor.transform.position.y, Z = actor.transform.position.z, LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays };
                    extra.Wear("Tool", "PickaxeIron");
                    family.People.Add(extra);
                    var extraActor = FamilyActor.Create(extra, plugin); plugin.Actors[extra.Id] = extraActor;
                    extraActor.enabled = false; extraActor.Brain.enabled = false; extraActor.GetComponent<Rigidbody>().isKinematic = true;
                    extraActor.ApplyGear(); expedition.Add(extraActor);
                }
                person.Wear("Tool", "PickaxeIron"); actor.ApplyGear();
                var distantRock = FamilyMining.Rock(Place(tinPrefab.name, home + Vector3.forward * 6).transform);
                yield return null;
                SceneIndex.Forget<MineRock>(); SceneIndex.Forget<MineRock5>(); SceneIndex.Forget<Destructible>();
                distantRock.GetComponentsInChildren<Collider>().First(c => c.enabled && !c.isTrigger && FamilyMining.Health(c) > 0);
                // AssignFollowers is called with the player at the marker and must return three,
                // the miner plus both extras.
                player.transform.position = marker.transform.position;
                Check(FamilyActor.AssignFollowers(marker) == 3 && expedition.All(a => a.Person.Order == "Follow" && a.WorkingFollower),
                    "Three followers take the ore task while retaining Follow membership.");
                Check(person.WorkPriority == "General" && !person.Works && expedition.Skip(1).All(a => a.Person.WorkPriority == "Forage"),
                    "Expedition work preserves each follower's normal job and off-duty setting.");
                // A write-and-read round trip must keep each follower's ExpeditionOre equal to the
                // marker ZDO's id as text.
                var loaded = FamilyJson.Read(FamilyJson.Write(family, false));
                Check(expedition.All(a => loaded.People.First(p => p.Id == a.Person.Id).ExpeditionOre == marker.Data.m_uid.ToString()),
                    "Follower task and chest identity survive family serialization.");
                // Ore loot within 25 units of the marker is removed before the night chore choice.
                foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d && d.m_itemData.m_dropPrefab && FamilyMining.OreLoot(d.m_itemData.m_dropPrefab.name)
                    && Vector3.Distance(d.transform.position, marker.transform.position) < 25)) ZNetScene.instance.Destroy(drop.gameObject);
                yield return null;

                // Move the village away so the expedition works outside home range at night.
                FamilyWork.Forget();
                // Shifting the home 2000 units along x puts the marked ore outside village range;
                // it is shifted back after the follower commands, and the snapshot reload covers a
                // failure in between.
                family.HomeX -= 2000f;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, true);
                foreach (var member in expedition)
                {
                    AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(member, 0f);
                    member.ChooseChore();
                    Check(member.Chore == "Mine" && !member.Sleeping && member.Person.Order == "Follow",
                        "Follower chooses marked ore at night, outside village range. chore=" + member.Chore + " status=" + member.WorkStatus);
                }
                // The miner is placed just outside the collider it chose; the others stand eight
                // units behind so they keep clear of it.
                var oreTarget = (Collider)AccessTools.Field(typeof(FamilyActor), "_choreTarget").GetValue(actor);
                actor.transform.position = oreTarget.bounds.center + Vector3.right * (oreTarget.bounds.extents.x + .5f);
                actor.GetComponent<Rigidbody>().position = actor.transform.position;
                foreach (var member in expedition.Skip(1))
                {
                    member.transform.position = actor.transform.position + Vector3.back * 8;
                    member.GetComponent<Rigidbody>().position = member.transform.position;
                }
                (FamilyMining.Rock(oreTarget) as Destructible)?.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 1000f);
                yield return new WaitForSeconds(3f);
                float targetBefore = FamilyMining.Health(oreTarget);
                actor.FinishChore();
                Check(!oreTarget || FamilyMining.Health(oreTarget) < targetBefore,
                    "A Follow-order NPC performs real ore damage through the chore executor outside home range.");
                packInventory.RemoveAll();
                packInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 40 }));
                actor.SavePack();
                Check(FamilyWork.Stock(actor, marker.GetComponent<Container>()) == 40 && packInventory.NrOfItems() == 0,
                    "A follower on an expedition deposits stone into its ore chest, including outside village range.");
                // The defence command must keep the recorded ore task; the follow command must
                // then clear the working state of all three and return three.
                string expeditionOre = actor.Person.ExpeditionOre;
                plugin.CommandFollowers("Defend");
                Check(person.ExpeditionOre == expeditionOre && person.Order == "Follow", "F7 defense retains the expedition task and follower membership.");
                Check(plugin.CommandFollowers("Follow") == 3 && expedition.All(a => !a.WorkingFollower && a.Person.Order == "Follow" && a.Chore == ""),
                    "F9 regroups all three followers and clears their mining tasks.");
                family.HomeX += 2000f;

                // A pair of native teleports stands in for a dungeon entrance and exit.
                var entranceObject = new GameObject("Test dungeon entrance");
                fixtures.Add(entranceObject);
                var exitObject = new GameObject("Test dungeon exit");
                fixtures.Add(exitObject);
                var entrance = entranceObject.AddComponent<Teleport>();
                var exit = exitObject.AddComponent<Teleport>();
                Vector3 entryPoint = home + Vector3.left * 8;
                Vector3 exitPoint = home + Vector3.left * 14;
                // Both arrival points need a floor; the exit floor is read again because the check
                // discarded it.
                Check(ZoneSystem.instance.FindFloor(entryPoint, out float entryFloor) && ZoneSystem.instance.FindFloor(exitPoint, out _),
                    "Entrance test has native arrival floors.");
                ZoneSystem.instance.FindFloor(exitPoint, out float exitFloor);
                entryPoint.y = entryFloor + .1f;
                exitPoint.y = exitFloor + .1f;
                // Each teleport sits one unit back and one up from its arrival point, and the
                // player stands on the entry point.
                entrance.transform.position = entryPoint - Vector3.forward + Vector3.up;
                exit.transform.position = exitPoint - Vector3.forward + Vector3.up;
                player.transform.position = entryPoint;
                player.GetComponent<Rigidbody>().position = entryPoint;
                entrance.m_targetPoint = exit;
                exit.m_targetPoint = entrance;
                foreach (var member in expedition) member.transform.position = entryPoint + Vector3.right;
                yield return new WaitForSeconds(3f);

                // A follower counts as in front when within four units of the player and not
                // behind its facing: one two units straight behind gives a dot of -2 and fails.
                bool InFront(FamilyActor a) => Vector3.Distance(a.transform.position, player.transform.position) < 4
                    && Vector3.Dot(a.transform.position - player.transform.position, player.transform.forward) >= -.1f;
                string Positions() => "Player=" + player.transform.position + " Followers=" + string.Join(";", expedition.Select(a => a.transform.position.ToString()));

                Check(entrance.Interact(player, false, false), "Native dungeon entry transition starts.");
                while (player.IsTeleporting()) yield return null;
                yield return new WaitForSeconds(.2f);
                Check(expedition.All(InFront), "Three followers arrive on the accessible forward side of the entrance. " + Positions());
                yield return new WaitForSeconds(3f);
                Check(exit.Interact(player, false, false), "Native dungeon exit transition starts.");
                while (player.IsTeleporting()) yield return null;
                yield return new WaitForSeconds(.2f);
                Check(expedition.All(InFront), "Three followers return on the accessible forward side of the exit. " + Positions());
                // This final line is written only when every check has passed.
                File.AppendAllText(report, "ORE_AND_BACKPACK_NATIVE_PASSED\n");
            }
            finally
            {
                // Cleanup restores every paused marker flag, destroys fixtures that still exist,
                // reloads the family snapshot, and persists it.
                foreach (var pair in originalSetting) pair.Key.Set("dynasties.mining.enabled", pair.Value);
                fixtures.Where(go => go).Do(go => ZNetScene.instance.Destroy(go));
                plugin.LoadFamily(player, saved);
                plugin.Persist();
            }
            // Reached only when no exception escaped, so a failed run leaves the game open.
            Application.Quit();
        }
    }
}

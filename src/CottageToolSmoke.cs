/*
 * Runs an in-game test in which a builder buys a construction axe from a seller for the builder's
 * reserved home project, writing PASS/FAIL lines to a report in the application base directory.
 * Run is a coroutine that freezes every actor and waits up to 60 seconds for the project to load.
 * It then snapshots the inventories, gear, pause flag, meal day, purchase timer, trade revisions,
 * intention and progress. Next it stages and checks the purchase, and a finally block restores
 * that snapshot and saves it. The completion marker and Application.Quit are reached only when no
 * check has thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    internal static class CottageToolSmoke
    {
        internal static IEnumerator Run()
        {
            var plugin = DynastyPlugin.Instance;
            var player = Player.m_localPlayer;
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-tool-test.txt");
            File.WriteAllText(report, "Native privately owned construction tool purchase.\n");
            // Appends one report line and throws when the check fails. Inside the try, that throw
            // still runs the finally restore, but the coroutine ends before the success marker.
            void Check(bool ok, string why)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n");
                if (!ok) throw new Exception(why);
            }

            // Turns off each actor's behaviour and brain, clears its target and makes its body
            // kinematic, so no resident moves or acts on its own while the test stages positions.
            foreach (var actor in plugin.Actors.Values)
            {
                actor.enabled = actor.Brain.enabled = false; actor.Brain.ClearTarget();
                actor.GetComponent<Rigidbody>().isKinematic = true;
            }
            var builder = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase builder");
            var seller = plugin.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
            // The builder's home project resolves to a ZDO, and the test toggles its
            // "cottage.paused" key. The player is placed 10 units to the right of the ZDO position
            // in god and ghost mode.
            ZDO wood = BackgroundTimber.Resolve(builder.Person.HomeProject);
            player.transform.position = wood.GetPosition() + Vector3.right * 10f;
            player.SetGodMode(true); player.SetGhostMode(true);
            CottagePlot project = null;
            float deadline = Time.time + 60f;
            // Polls once per second until the deadline. The `!project` test also treats a
            // destroyed Unity object as missing, and SceneIndex.Forget<CottagePlot>() is called
            // before every retry.
            while (((project = CottageProcurement.For(builder)) == null || !project) && Time.time < deadline)
            { SceneIndex.Forget<CottagePlot>(); yield return new WaitForSeconds(1f); }
            Check(project, "Load the actual reserved home project.");
            Inventory material = project.GetComponent<Container>().GetInventory();
            Inventory[] inventories = { builder.PersonalInventory, seller.PersonalInventory, builder.Pack.GetInventory(), material };
            // Holds one clone array per inventory in the same order as `inventories`, so the
            // finally block can refill inventory i from clones[i]. Gear is kept as JSON and
            // deserialized later as a separate copy.
            ItemDrop.ItemData[][] clones = inventories.Select(i => i.GetAllItems().Select(item => item.Clone()).ToArray()).ToArray();
            string gear = JsonConvert.SerializeObject(builder.Person.Gear);
            bool pausedAtStart = project.Paused;
            double intakeAtStart = builder.Person.LastMealDay;
            double purchaseAtStart = builder.Person.NextToolPurchase;
            long[] revisions = { builder.Person.TradeRevision, seller.Person.TradeRevision };
            string commandAtStart = builder.Person.Intention;
            int progress = project.Progress;
            try
            {
                // Empties the project container and the builder's personal Wood. It unpauses the
                // project, marks the builder as fed today and zeroes the purchase timer, so only
                // the conditions under test can block the purchase.
                material.RemoveAll();
                foreach (var item in builder.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").ToArray())
                    builder.PersonalInventory.RemoveItem(item);
                wood.Set("cottage.paused", false);
                builder.Person.LastMealDay = plugin.WorldDays;
                builder.Person.NextToolPurchase = 0;
                // Forces midday through the debug time and clears EnvMan's private s_isNight field
                // by reflection, so the purchase runs under daytime conditions.
                EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
                AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
                builder.transform.position = project.transform.position;
                seller.transform.position = project.transform.position + Vector3.back;
                // Pushes the moved transforms into physics before the one-second settle wait.
                Physics.SyncTransforms();
                yield return new WaitForSeconds(1f);

                // Quality 2, durability at 75% of maximum and the custom tag let the later check
                // confirm that these survive the transfer. Two copies go to the seller, because a
                // later check requires the seller to still own an axe.
                var axe = FamilyGear.Build(new PackItem { Prefab = "AxeStone", Stack = 1 });
                axe.m_quality = 2; axe.m_durability = axe.GetMaxDurability() * .75f;
                axe.m_customData["dynasties.construction.tool.fixture"] = "seller";
                Check(seller.PersonalInventory.AddItem(axe) && seller.PersonalInventory.AddItem(axe.Clone()),
                    "Manufactured fixture provides two usable seller-owned axes.");
                int builderCoins = builder.PersonalCoins, sellerCoins = seller.PersonalCoins;
                int woodBefore = VillageRequestRuntime.Count(builder.Pack.GetInventory(), "Wood");
                int playerCoins = VillageRequestRuntime.Count(player.GetInventory(), "Coins");
                int price = VillageBarter.Price(axe);
                // Both calls must fail: an "Axe" purchase with no project, and a "Pickaxe"
                // purchase for the project.
                Check(!VillageBarter.BuyTool(builder, seller, "Axe", null) && !VillageBarter.BuyTool(builder, seller, "Pickaxe", project),
                    "Command reservation rejects ordinary work shopping and unrelated construction tool kinds.");
                wood.Set("cottage.paused", true);
                // The project is paused only around this one call and is unpaused before the real
                // purchase.
                Check(!CottageProcurement.BuyTool(builder, project), "Paused home cannot spend private tool money.");
                wood.Set("cottage.paused", false);
                Check(CottageProcurement.BuyTool(builder, project),
                    "Approved builder buys and automatically equips a real needed construction axe.");
                var equipped = FamilyGear.Build(builder.Person.Worn("Tool"));
                Check(builder.Person.Worn("Tool").Personal && equipped.m_quality == 2 && equipped.m_customData["dynasties.construction.tool.fixture"] == "seller" && equipped.m_durability < equipped.GetMaxDurability(),
                    "Equipped axe retains personal ownership, native quality, wear and custom metadata.");
                // Example: with a price of 10, a builder holding 30 must end with 20 and a seller
                // holding 5 must end with 15. The builder must also keep at least 4 coins, and the
                // seller must still hold an axe.
                Check(builder.PersonalCoins == builderCoins - price && seller.PersonalCoins == sellerCoins + price &&
                      builder.PersonalCoins >= 4 && VillageBarter.HasTool(seller, "Axe", 0),
                    "Native payment conserves coins, reserves food money and retains the seller's last usable axe.");
                // An immediate second purchase must fail. The cooldown must now be set, progress
                // and the home-building state must be unchanged, and the pack Wood and player
                // coins must match the counts taken before buying.
                Check(!CottageProcurement.BuyTool(builder, project) && builder.Person.NextToolPurchase > 0 &&
                      project.Progress == progress && builder.Person.BuildingHome &&
                      VillageRequestRuntime.Count(builder.Pack.GetInventory(), "Wood") == woodBefore &&
                      VillageRequestRuntime.Count(player.GetInventory(), "Coins") == playerCoins,
                    "Purchase cooldown, project command reservation and prior work/player property remain protected.");
            }
            finally
            {
                // Restores gear before inventories, then reapplies it to the actor.
                builder.Person.Gear = JsonConvert.DeserializeObject<System.Collections.Generic.List<GearSlot>>(gear);
                builder.ApplyGear();
                // Clears each inventory and refills it from its clones, which also drops the axes
                // given to the seller.
                for (int i = 0; i < inventories.Length; i++)
                {
                    inventories[i].RemoveAll();
                    foreach (var item in clones[i]) inventories[i].AddItem(item);
                }
                wood.Set("cottage.paused", pausedAtStart);
                builder.Person.LastMealDay = intakeAtStart;
                builder.Person.NextToolPurchase = purchaseAtStart;
                builder.Person.Intention = commandAtStart;
                builder.Person.TradeRevision = revisions[0]; seller.Person.TradeRevision = revisions[1];
                // Saves the restored personal inventories, the pack and the plugin state.
                builder.SavePersonal(); builder.SavePack(); seller.SavePersonal(); plugin.Persist();
            }
            // Reached only when every check passed and the restore completed.
            File.AppendAllText(report, "COTTAGE_TOOL_PURCHASE_PASSED\n");
            Application.Quit();
        }
    }
}

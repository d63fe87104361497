using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

/// A native approved builder fells marked standing softwood, gathers its real drops into the native
/// construction chest and constructs one real piece with exactly accounted native materials.
internal static class CottageForestSmoke
{
    /// <summary>Runs the forest construction exercise, or verifies its saved result after a restart.</summary>
    internal static IEnumerator Run()
    {
        SceneIndex.Forget<CottagePlot>();
        DynastyPlugin plugin = DynastyPlugin.Instance!;
        FamilyState family = plugin.Family;
        Player player = Player.m_localPlayer!;
        player.m_autoPickupRange = 0f;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        plugin.Panel = false;
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-forest-test.txt");
        void Check(bool ok, string message)
        {
            File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok)
                throw new Exception(message);
        }
        foreach (FamilyActor actor in plugin.Actors.Values)
        {
            actor.enabled = false;
            actor.Brain.enabled = false;
            actor.Brain.ClearTarget();
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        Person person = family.Residents.Single(p => p.Name == "Material purchase builder");
        FamilyActor actorRuntime = plugin.Actors[person.Id];
        ZDO home = BackgroundTimber.Resolve(person.HomeProject)!;
        Vector3 anchor = home.GetPosition();
        player.transform.position = anchor + Vector3.right * 10f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        float deadline = Time.time + 60f;
        CottagePlot? plot;
        while ((plot = CottageProcurement.For(actorRuntime)) == null && Time.time < deadline)
        {
            SceneIndex.Forget<CottagePlot>();
            yield return new WaitForSeconds(1f);
        }
        Check(plot != null, "Load the reserved native construction fixture.");
        Vector3 at;
        string legacyId = home.GetString("dynasties.forest.loose", "");
        Inventory chest = plot.GetComponent<Container>().GetInventory();
        if (home.GetBool("dynasties.forest.complete", false))
        {
            // On reload the project must still be paused, with as many built pieces as the
            // progress value saved in the first run.
            Check(plot.Paused && plot.Progress == home.GetInt("dynasties.forest.progress", 0) && plot.Built().Length == plot.Progress,
                "Restart preserves the actual timber-funded native piece and reserved project.");
            // These amounts reflect the state restored at the end of the first run: 90 coins, 2
            // personal Wood, 7 cargo Wood and one trade revision.
            Check(VillageRequestRuntime.Count(chest, "Wood") == home.GetInt("dynasties.forest.chest", 0) && actorRuntime.PersonalCoins == 90 &&
                  VillageRequestRuntime.Count(actorRuntime.PersonalInventory, "Wood") == 2 && VillageRequestRuntime.Count(actorRuntime.Pack.GetInventory(), "Wood") == 7 &&
                  person.TradeRevision == 1,
                "Restart preserves paid stock, restored personal goods and protected work cargo.");
            Check(BackgroundTimber.Resolve(home.GetString("dynasties.forest.log", "")) == null,
                "Consumed native log stays destroyed after restart.");
            if (BackgroundTimber.Resolve(home.GetString("dynasties.home.gather.source", "")) is null)
            {
                // Repair only the short-lived Valheim item source created by an older test revision.
                // The preserved fixture payload still identifies exactly one conserved borrowed Wood.
                Check(Environment.GetCommandLineArgs().Contains("-dynasties-cottage-forest-repair"),
                    "A lost fixture source requires an explicit stacking-repair test flag; ordinary reload checks do not replace it.");
                List<HomeFixture> borrowed = JsonConvert.DeserializeObject<List<HomeFixture>>(home.GetString("dynasties.forest.loose.list", ""))!;
                ItemDrop? owner = SceneIndex.Get<ItemDrop>().FirstOrDefault(d =>
                    d && FamilyGear.PrefabName(d.m_itemData) == "Wood" && d.m_itemData.m_stack >= 2 &&
                    borrowed.Any(f => f.Key == BackgroundTimber.Identify(d.GetComponent<ZNetView>().GetZDO())));
                Check(owner != null, "Find conserved borrowed Wood after native auto-stacking changed a fixture source identity.");
                int worldWood = SceneIndex.Get<ItemDrop>().Where(d => d && FamilyGear.PrefabName(d.m_itemData) == "Wood").Sum(d => d.m_itemData.m_stack);
                ItemDrop.ItemData job = owner!.m_itemData.Clone();
                job.m_stack = 2;
                // Install the real identity before the item enters the world.
                job.m_customData["dynasties.home.gather.fixture"] = "partial";
                at = home.GetVec3("dynasties.forest.loose.position", anchor + Vector3.back * 5f);
                ItemDrop fixture = ItemDrop.DropItem(job, 2, at, Quaternion.identity);
                // Marking the split stack as already auto-stacked keeps the native merge from
                // folding it back into the owner and losing its new identity.
                AccessTools.Field(typeof(ItemDrop), "m_haveAutoStacked").SetValue(fixture, true);
                // The two Wood given to the new fixture come out of the owner, so total world Wood
                // stays unchanged; the owner's ZDO is rewritten so the reduced stack persists.
                owner!.m_itemData.m_stack -= 2;
                ItemDrop.SaveToZDO(owner.m_itemData, owner.GetComponent<ZNetView>().GetZDO(), -1);
                // An owner emptied by the split is deactivated before destruction so it drops out
                // of the active-stack count below.
                if (owner.m_itemData.m_stack <= 0)
                {
                    owner.gameObject.SetActive(false);
                    ZNetScene.instance.Destroy(owner.gameObject);
                }
                home.Set("dynasties.home.gather.source",
                    BackgroundTimber.Identify(fixture.GetComponent<ZNetView>().GetZDO()));
                // The scene index is flushed and one frame passes so the new drop and the
                // destroyed owner are visible to the conservation check.
                SceneIndex.Forget<ItemDrop>();
                yield return null;
                // Counting only active drops leaves out an owner that was just destroyed but still
                // exists this frame.
                Check(SceneIndex.Get<ItemDrop>().Where(d => d && d.gameObject.activeInHierarchy && FamilyGear.PrefabName(d.m_itemData) == "Wood").Sum(d => d.m_itemData.m_stack) == worldWood,
                    "Splitting the previously merged fixture source conserves total real world Wood.");
                plugin.Persist();
                Game.instance.SavePlayerProfile(true, false);
                ZNet.instance.Save(true, false, false);
            }
            Check(JsonConvert.SerializeObject(person.Gear) == home.GetString("dynasties.forest.gear", ""),
                "Restart retains original equipment without the fixture-owned axe.");
            File.AppendAllText(report, "COTTAGE_FOREST_RELOAD_PASSED\n");
            Application.Quit();
            yield break;
        }
        File.WriteAllText(report, "Native approved-builder marked standing timber.\n");
        actorRuntime.SavePersonal();
        actorRuntime.SavePack();
        FamilyGear.Capture(actorRuntime);
        // The backup is written only on the first attempt, so a rerun after a failed run restores
        // the real original goods instead of leftovers from that run.
        if (home.GetString("dynasties.forest.backup", "") == "")
        {
            home.Set("dynasties.forest.backup", JsonConvert.SerializeObject(new[]
            {
                person.Personal,
                chest.GetAllItems().Select(FamilyGear.SaveCargo).ToList()
            }));
            home.Set("dynasties.forest.gear", JsonConvert.SerializeObject(person.Gear));
        }
        List<PackItem>[] backup = JsonConvert.DeserializeObject<List<PackItem>[]>(home.GetString("dynasties.forest.backup", ""))!;
        List<GearSlot> originalGear = JsonConvert.DeserializeObject<List<GearSlot>>(home.GetString("dynasties.forest.gear", ""))!;
        // Fixture objects left by an earlier interrupted run are removed first; colliders are
        // disabled so they stop blocking placement and overlap checks before the destroy takes
        // effect.
        foreach (ZNetView view in SceneIndex.Get<ZNetView>().Where(v => v && v.IsValid() && v.GetZDO().GetBool("dynasties.forest.fixture", false)).ToArray())
        {
            foreach (Collider collider in view.GetComponentsInChildren<Collider>())
                collider.enabled = false;
            ZNetScene.instance.Destroy(view.gameObject);
        }
        SceneIndex.Forget<ItemDrop>();
        List<HomeFixture> loose = home.GetString("dynasties.forest.loose.list", "") == ""
            ? new List<HomeFixture>()
            : JsonConvert.DeserializeObject<List<HomeFixture>>(home.GetString("dynasties.forest.loose.list", ""))!;
        // Loose Wood near the home is recorded and moved far away so the planner sees no loose
        // supplies and has to choose timber.
        foreach (ItemDrop drop in SceneIndex.Get<ItemDrop>().Where(d => d && FamilyGear.PrefabName(d.m_itemData) == "Wood" &&
                     Vector3.Distance(d.transform.position, Settlement.HomeFor(person)) <= plugin.WorkRadius.Value))
        {
            ZNetView view = drop.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
                continue;
            string id = BackgroundTimber.Identify(view.GetZDO());
            Vector3 at2 = drop.transform.position;
            // A key already in the list keeps its first recorded position, which is where it gets
            // put back later.
            if (!loose.Any(f => f.Key == id))
                loose.Add(new HomeFixture { Key = id, X = at2.x, Y = at2.y, Z = at2.z });
        }
        if (legacyId != "" && !loose.Any(f => f.Key == legacyId))
        {
            Vector3 old = home.GetVec3("dynasties.forest.loose.position", anchor);
            loose.Add(new HomeFixture { Key = legacyId, X = old.x, Y = old.y, Z = old.z });
        }
        home.Set("dynasties.forest.loose.list", JsonConvert.SerializeObject(loose));
        for (int i = 0; i < loose.Count; i++)
            PlaceFixture(loose[i], anchor + Vector3.right * (plugin.WorkRadius.Value + 40f + i * 20));
        actorRuntime.PersonalInventory.RemoveAll();
        chest.RemoveAll();
        person.Gear = originalGear;
        actorRuntime.ApplyGear();
        // Pause toggles the state, so it is called only when paused, to resume the project.
        if (plot.Paused)
            plot.Pause();
        person.LastReliefDay = person.LastMealDay = plugin.WorldDays;
        actorRuntime.SocialUntil = 0f;
        actorRuntime.Chore = "";
        actorRuntime.ChorePoint = null;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = .5f;
        // Forcing midday keeps night behavior from sending the builder off its work.
        AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        // A real worker can depart with a close axe but no work clothes. This exercise owns another.
        ItemDrop.ItemData extraAxe = FamilyGear.Build(new PackItem { Prefab = "AxeStone", Stack = 1 })!;
        extraAxe.m_customData["dynasties.forest.fixture"] = "axe";
        actorRuntime.PersonalInventory.AddItem(extraAxe);
        Check(FamilyWoodcutting.Axe(actorRuntime) != null, "Construction equips an actually owned axe without changing the builder's occupation.");

        // Beech is existing native content; its log must yield Wood.
        GameObject prefab = ZNetScene.instance.m_prefabs.First(p => p &&
            p.GetComponent<TreeBase>() is { m_minToolTier: 0 } t && p.name.StartsWith("Beech") &&
            t.m_logPrefab && FamilyWoodcutting.Products(t.m_logPrefab, 0).Contains("Wood"));
        GameObject source = prefab;
        at = Vector3.zero;
        bool placed = false;
        // Candidates are searched outward in rings from 30 to 70 units at 30-degree steps,
        // stopping at the first one that fits.
        for (int ring = 30; ring <= 70 && !placed; ring += 10)
            for (int angle = 0; angle < 360 && !placed; angle += 30)
            {
                Vector3 candidate = anchor + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * ring;
                if (!CottagePlot.Ground(candidate, out float candidateHeight))
                    continue;
                candidate.y = candidateHeight;
                // Logging markers are ignored because a marker is placed next to the tree; any
                // other piece within 26 units rejects the site.
                if (Physics.OverlapSphere(candidate, 26f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore).Any(c =>
                    c.GetComponentInParent<Piece>() && !c.GetComponentInParent<LoggingMarker>()))
                    continue;
                // Every border sample must have ground within a gentle slope of the candidate.
                bool clear = true;
                // Eight samples on an 8-unit circle must lie within 1.5 of the center height.
                for (int r = 0; r < 360; r += 45)
                    clear &= CottagePlot.Ground(candidate + Quaternion.Euler(0f, r, 0f) * Vector3.forward * 8f, out float border) &&
                        Mathf.Abs(border - candidateHeight) <= 1.5f;
                // The site must also be walkable from the builder, because the AI walks to the
                // tree.
                if (clear && Cottage.WalkRoute(actorRuntime.transform.position, candidate))
                {
                    at = candidate;
                    placed = true;
                }
            }
        Check(placed, "Find reachable gently sloping native forest terrain with a clear fall area.");
        GameObject tree = UnityEngine.Object.Instantiate(source, at, Quaternion.identity);
        TreeBase nativeTree = tree.GetComponent<TreeBase>();
        ZDO treeZdo = nativeTree.GetComponent<ZNetView>().GetZDO();
        // The fixture flag lets a later run find and remove this tree if the run stops partway.
        treeZdo.Set("dynasties.forest.fixture", true);
        string log = BackgroundTimber.Identify(treeZdo);
        Vector3 markerAt = at + Vector3.forward * 3f;
        CottagePlot.Ground(markerAt, out float markerHeight);
        markerAt.y = markerHeight;
        GameObject markerObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_LoggingMarker"), markerAt, Quaternion.identity);
        markerObject.GetComponent<Piece>().SetCreator(player.GetPlayerID());
        LoggingMarker marker = markerObject.GetComponent<LoggingMarker>();
        marker.Data.Set("dynasties.forest.fixture", true);
        SceneIndex.Forget<LoggingMarker>();
        SceneIndex.Forget<TreeLog>();
        SceneIndex.Forget<TreeBase>();
        Physics.SyncTransforms();
        // The wait lets the spawned tree and marker register before the permission gates query
        // them.
        yield return new WaitForSeconds(5f);

        // General marked-timber jurisdiction is deliberately separate; this bounded check verifies
        // that both real gates subtract existing structures before native work yields timber permission.
        Check(CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Marked standing softwood uses private/project capacity instead of demanding a public stockpile.");
        // Each gate below is broken on its own and then restored, so a negative result can only
        // come from that one condition.
        marker.Data.Set("dynasties.logging.enabled", false);
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Paused logging permission protects its timber.");
        marker.Data.Set("dynasties.logging.enabled", true);
        ItemDrop.ItemData owned = FamilyWoodcutting.Axe(actorRuntime)!;
        float originalDurability = owned.m_durability;
        owned.m_durability = 0f;
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Broken axe cannot split construction timber.");
        owned.m_durability = originalDurability;
        person.LastMealDay = -100d;
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Hungry builder defers chopping.");
        person.LastMealDay = plugin.WorldDays;
        // The second Pause call resumes the project after the paused-project check.
        plot.Pause();
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Paused home project cannot use marked timber.");
        plot.Pause();
        while (actorRuntime.PersonalInventory.HaveEmptySlot())
            actorRuntime.PersonalInventory.AddItem(FamilyGear.Build(new PackItem { Prefab = "Hammer", Stack = 1 })!);
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Full private inventory protects the uncut native log.");
        foreach (ItemDrop.ItemData item in actorRuntime.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Hammer").ToArray())
            actorRuntime.PersonalInventory.RemoveItem(item);
        while (chest.HaveEmptySlot())
            chest.AddItem(FamilyGear.Build(new PackItem { Prefab = "Hammer", Stack = 1 })!);
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Full construction chest prevents splitting new timber.");
        chest.RemoveAll();
        // The prefab asset has no live network identity, so it has to be refused even though it is
        // the same tree type.
        Check(!CottageTimber.Allowed(actorRuntime, plot, source.GetComponent<TreeBase>()), "An unspawned prefab cannot grant live tree-cutting permission.");
        GameObject obstacle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), at + Vector3.right * 4f, Quaternion.identity);
        obstacle.GetComponent<Piece>().SetCreator(player.GetPlayerID());
        obstacle.GetComponent<ZNetView>().GetZDO().Set("dynasties.forest.fixture", true);
        Physics.SyncTransforms();
        Check(!CottageTimber.Allowed(actorRuntime, plot, nativeTree), "A nearby native structure protects its surroundings from construction log splitting.");
        // Colliders are disabled before the destroy so the physics sync that follows no longer
        // sees the wall.
        foreach (Collider c in obstacle.GetComponentsInChildren<Collider>())
            c.enabled = false;
        ZNetScene.instance.Destroy(obstacle);
        Physics.SyncTransforms();
        Check(CottageTimber.Allowed(actorRuntime, plot, nativeTree), "Removing only the tagged test obstacle restores valid timber permission.");

        int before = plot.Progress;
        CottagePart nextPart = plot.Parts[plot.Remaining()[0]];
        int nextWood = ZNetScene.instance.GetPrefab(nextPart.Prefab).GetComponent<Piece>().m_resources
            .Single(r => r.m_resItem.name == "Wood").m_amount;
        // The starting Wood in the pack is kept so the end check can confirm the work cargo was
        // left untouched.
        int produced = 0, startingChest = VillageRequestRuntime.Count(actorRuntime.Pack.GetInventory(), "Wood");

        int publicWood(float range)
        {
            SceneIndex.Forget<ItemDrop>();
            // The index is flushed on every call because drops appear and disappear while the tree
            // is felled.
            return SceneIndex.Get<ItemDrop>()
                .Where(d => d && FamilyGear.PrefabName(d.m_itemData) == "Wood" &&
                            Vector3.Distance(d.transform.position, at) < range)
                .Sum(d => d.m_itemData.m_stack);
        }

        int remaining() {
            int Need;
            // This is the Wood consumed by parts built since the test started, taken from their
            // cost; it is zero when nothing has been built.
            return Cottage.Cost(plot.Parts.Skip(before).Take(plot.Progress - before), true).TryGetValue("Wood", out Need) ? Need : 0;
        }

        actorRuntime.transform.position = anchor + Vector3.right;
        actorRuntime.GetComponent<Rigidbody>().position = actorRuntime.transform.position;
        Physics.SyncTransforms();
        // Let the builder choose its next chore immediately.
        AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(actorRuntime, 0f);
        actorRuntime.ChooseChore();
        File.AppendAllText(report, $"PLAN chore={actorRuntime.Chore} loose={CottageProcurement.GatherTarget(actorRuntime, plot)?.transform.position} timber={CottageTimber.Target(actorRuntime, plot)?.name} workPoint={FamilyWoodcutting.WorkPoint(nativeTree, actorRuntime.transform.position)} path={Cottage.WalkRoute(actorRuntime.transform.position, FamilyWoodcutting.WorkPoint(nativeTree, actorRuntime.transform.position))} return={Cottage.WalkRoute(FamilyWoodcutting.WorkPoint(nativeTree, actorRuntime.transform.position), plot.transform.position)}\n");
        Check(actorRuntime.Chore == "HomeChop", "Native reserved-builder planner selects marked standing timber when loose supplies and money are absent.");
        actorRuntime.GetComponent<Rigidbody>().isKinematic = false;
        actorRuntime.enabled = true;
        actorRuntime.Brain.enabled = true;
        deadline = Time.time + 600f;
        // The loop ends only once a part is built, the log is gone and no Wood is left in the
        // builder's hands, or when the 600-second limit runs out.
        while ((plot.Progress == before || BackgroundTimber.Resolve(log) != null || VillageRequestRuntime.Count(actorRuntime.PersonalInventory, "Wood") > 0) && Time.time < deadline)
        {
            // Keep the builder fed and rested so only the labor itself is exercised.
            person.LastReliefDay = person.LastMealDay = plugin.WorldDays;
            // Track the largest observed total of Wood on the ground, in inventories and in built parts.
            produced = Math.Max(produced, publicWood(25f) + VillageRequestRuntime.Count(actorRuntime.PersonalInventory, "Wood") +
                VillageRequestRuntime.Count(chest, "Wood") + remaining());
            yield return new WaitForSeconds(1f);
        }
        actorRuntime.enabled = false;
        actorRuntime.Brain.enabled = false;
        actorRuntime.Brain.ClearTarget();
        actorRuntime.GetComponent<Rigidbody>().isKinematic = true;
        File.AppendAllText(report, $"DIAG progress={plot.Progress} chore={actorRuntime.Chore} log={(bool)nativeTree} private={VillageRequestRuntime.Count(actorRuntime.PersonalInventory, "Wood")} chest={VillageRequestRuntime.Count(chest, "Wood")} produced={produced} ground={publicWood(25f)} recipe={nextWood} problem={plot.Problem}\n");
        // Conservation requires that ground, chest and built Wood add up to exactly the peak total
        // seen, so no Wood was made or lost after felling.
        Check(plot.Progress > before && BackgroundTimber.Resolve(log) == null && VillageRequestRuntime.Count(actorRuntime.PersonalInventory, "Wood") == 0 &&
              produced > 0 && publicWood(25f) + VillageRequestRuntime.Count(chest, "Wood") + remaining() == produced,
            "Native AI walks, splits the real tree with native axe damage, gathers its real drops, deposits them and builds with exact native material conservation.");
        Check(VillageRequestRuntime.Count(actorRuntime.Pack.GetInventory(), "Wood") == startingChest && actorRuntime.PersonalCoins == 0 && person.TradeRevision == 1,
            "Timber-funded construction preserves existing work cargo and does not invent payment.");

        // Leftover gathered Wood is cloned before the chest is cleared, so it can go back in
        // together with the original stock.
        ItemDrop.ItemData[] purchased = chest.GetAllItems().Select(i => i.Clone()).ToArray();
        chest.RemoveAll();
        foreach (ItemDrop.ItemData axe in backup[1].Select(FamilyGear.Build).Where(i => i != null).Cast<ItemDrop.ItemData>().Concat(purchased))
            Check(chest.AddItem(axe), "Restore original purchased stock alongside remaining actually gathered timber.");
        person.Gear = JsonConvert.DeserializeObject<List<GearSlot>>(home.GetString("dynasties.forest.gear", ""))!;
        actorRuntime.ApplyGear();
        actorRuntime.PersonalInventory.RemoveAll();
        foreach (PackItem item in backup[0])
            Check(actorRuntime.PersonalInventory.AddItem(FamilyGear.Build(item)!), "Restore original private possessions after fixture-owned axe use.");
        Check(JsonConvert.SerializeObject(person.Gear) == home.GetString("dynasties.forest.gear", ""),
            "Original equipment is restored without retaining the fixture-owned axe.");
        if (markerObject)
        {
            foreach (Collider c in markerObject.GetComponentsInChildren<Collider>())
                c.enabled = false;
            ZNetScene.instance.Destroy(markerObject);
        }
        // Return the borrowed loose Wood to its recorded positions.
        foreach (HomeFixture old in loose)
            PlaceFixture(old, new Vector3(old.X, old.Y, old.Z));
        home.Set("dynasties.timber.progress", plot.Progress);
        home.Set("dynasties.timber.chest", VillageRequestRuntime.Count(chest, "Wood"));
        home.Set("dynasties.home.gather.progress", plot.Progress);
        home.Set("dynasties.home.gather.chest", VillageRequestRuntime.Count(chest, "Wood"));
        // Pausing keeps the builder from using more material before the restart check reads
        // progress and chest totals.
        plot.Pause();
        home.Set("dynasties.forest.complete", true);
        home.Set("dynasties.forest.progress", plot.Progress);
        home.Set("dynasties.forest.chest", VillageRequestRuntime.Count(chest, "Wood"));
        home.Set("dynasties.forest.log", log);
        actorRuntime.SavePersonal();
        actorRuntime.SavePack();
        plugin.Persist();
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        File.AppendAllText(report, "COTTAGE_FOREST_PASSED\n");
        Application.Quit();
    }

    /// <summary>Moves a recorded loose fixture and its live drops to the given position.</summary>
    internal static void PlaceFixture(HomeFixture fixture, Vector3 at)
    {
        BackgroundTimber.Resolve(fixture.Key)?.SetPosition(at);
        foreach (ItemDrop drop in SceneIndex.Get<ItemDrop>().Where(d =>
        {
            if (!d)
                return false;
            ZNetView view = d.GetComponent<ZNetView>();
            return view is not null && view.IsValid() && BackgroundTimber.Identify(view.GetZDO()) == fixture.Key;
        }))
        {
            // Flagging a moved drop as already stacked keeps it from merging with nearby Wood and
            // losing its fixture identity.
            AccessTools.Field(typeof(ItemDrop), "m_haveAutoStacked").SetValue(drop, true);
            drop.transform.position = at;
            drop.GetComponent<Rigidbody>().position = at;
        }
        Physics.SyncTransforms();
    }
}

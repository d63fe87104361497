/*
 * Runs an isolated acceptance scenario in which one resident, unaided, completes four posted
 * settlement jobs (cook, plant, build, deliver) while the game clock runs fast, and writes PASS,
 * FAIL and SAMPLE lines to a report file in the game root. Run is a coroutine that does nothing
 * unless the isolated test flag is set. It pins the player and a chosen worker near the worker's
 * home, freezes every other actor and cancels the worker's accepted jobs. Local helpers place
 * native pieces, equip a tool, post a two-coin request from one board and poll a request to
 * completion. Check ends the scenario at the first failed expectation.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ZalvaTor
{
    // Disposable acceptance scenario for the remaining autonomous settlement services. It uses native
    // fireplaces, cooking stations, containers, a real instantiated custom farm and Cultivator, and small
    // naturally clear fixtures. The accelerated game clock cannot shortcut resident walking.
    internal static class ExtendedServicesValidation
    {
        /// <summary>
        /// The path is rebuilt on every access; Run truncates the file with a header line, and
        /// every later write appends to it.
        /// </summary>
        static string Report { get { return Path.Combine(Paths.GameRootPath, "extended-services-validation.txt"); } }
        static void Check(bool ok, string message)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
            // The FAIL line is written first, then the exception stops the enclosing coroutine, so
            // no later step runs.
            if (!ok) throw new InvalidOperationException(message);
        }
        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            File.WriteAllText(Report, "Isolated autonomous services; accelerated game clock, real walking, no manual NPC work.\n");
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState family = plugin.Family;
            Player player = Player.m_localPlayer;
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0;
            // Single throws unless exactly one person carries the id stored under this custom data
            // key.
            Person person = family.People.Single(p => p.Id == (string)player.m_customData["board.services.worker"]);
            Vector3 base0 = Settlement.Position(family.HomeOf(person));
            // The Rigidbody position is set along with the transform so the physics body starts
            // where the player was moved.
            player.transform.position = base0 + Vector3.back * 6f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            person.X = base0.x - 2f; person.Y = base0.y; person.Z = base0.z - 6f;
            plugin.RefreshActors();
            FamilyActor actor = plugin.Actors[person.Id];
            actor.transform.position = new Vector3(person.X, person.Y, person.Z);
            actor.GetComponent<Rigidbody>().position = actor.transform.position;
            // Every other actor is switched off, made kinematic and loses its colliders, so it
            // neither acts nor blocks the worker's path.
            foreach (FamilyActor other in plugin.Actors.Values.Where(a => a != actor))
            { other.Person.Order = "Home"; other.enabled = false; other.Brain.enabled = false; other.Body.enabled = false; other.GetComponent<Rigidbody>().isKinematic = true; foreach (Collider c in other.GetComponentsInChildren<Collider>()) c.enabled = false; }
            actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true; actor.GetComponent<Rigidbody>().isKinematic = false;
            person.Order = "Home"; person.Works = true; person.LastMealDay = plugin.WorldDays;
            yield return new WaitForSeconds(3f);
            SceneIndex.Clear();
            // The probe request is the last id in the pipe-separated list; its board and supplies
            // chest are reused for every job posted below.
            VillageRequest probe = family.Requests.Single(q => q.Id == ((string)player.m_customData["autonomous.work.jobs"]).Split('|').Last());
            SettlementBoard board = VillageRequestRuntime.Board(probe.Board);
            Container chest = VillageRequestRuntime.Chest(probe);

            GameObject Place(string prefab, Vector3 at)
            {
                // The piece is lifted 0.05 above the sampled ground; if no ground is found, the
                // given height is kept.
                if (CottagePlot.Ground(at, out float ground)) at.y = ground + .05f;
                GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
                placed.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
                return placed;
            }
            void Dress(string prefab)
            {
                // Every existing Tool entry is removed first, so the worker holds only the newly
                // worn tool.
                person.Gear.RemoveAll(g => g.Slot == "Tool");
                person.Wear("Tool", prefab, 1, "");
                actor.ApplyGear();
            }
            VillageRequest Post(string task, string item, int count, Component target, HomeFixture fixture = null)
            {
                // Post moves the player next to the board and stocks exactly the two coins that
                // the request takes as escrow.
                player.transform.position = board.transform.position + Vector3.back;
                player.GetComponent<Rigidbody>().position = player.transform.position;
                Stock(player.GetInventory(), "Coins", 2);
                SceneIndex.Clear();
                // When no fixture is given, the fixture derived from the target component is used.
                // The wage of 2 Coins is what Wait checks as Paid.
                return VillageRequestRuntime.Post(board, chest, item, count, "Coins", 2, task, fixture ?? Settlement.Fixture(target), 0f, false, 1, "Meadows", false);
            }
            IEnumerator Wait(VillageRequest q)
            {
                // The deadline uses real time, while WaitForSeconds counts scaled time, so a
                // faster clock gives more samples within the 360-second real limit.
                float until = Time.realtimeSinceStartup + 360f;
                while (q.State != "Completed" && Time.realtimeSinceStartup < until)
                {
                    yield return new WaitForSeconds(20f);
                    // If the actor object was destroyed, it is fetched again by person id, and the
                    // captured variable is reassigned for every later step.
                    if (!actor) Check(plugin.Actors.TryGetValue(person.Id, out actor) && actor, "Observed worker is available after native reload");
                    File.AppendAllText(Report, "SAMPLE task=" + q.Task + " state=" + q.State + " units=" + q.Delivered + " position=" + actor.transform.position + " activity=" + actor.Activity + " chore=" + actor.Chore + " blocker=" + q.Blocker + "\n");
                    Check(person.Alive, "Worker survives autonomous " + q.Task);
                }
                // Fails if the request timed out or if the amount paid is anything other than the
                // two posted coins.
                Check(q.State == "Completed" && q.Paid == 2, "Autonomous " + q.Task + " completes with exact escrow wages");
            }

            // Remove the worker's inherited paid work during this disposable isolated scenario only.
            foreach (VillageRequest old in family.Requests.Where(q => q.Worker == person.Id && q.State == "Accepted").ToArray())
            { player.transform.position = new Vector3(old.Board.X, old.Board.Y, old.Board.Z) + Vector3.back; player.GetComponent<Rigidbody>().position = player.transform.position; VillageRequestRuntime.Cancel(old); }
            // This is the baseline for the final coin check: four jobs at 2 coins each should add
            // 8.
            int startCoins = actor.PersonalCoins;
            var jobs = new System.Collections.Generic.List<VillageRequest>();
            // Accelerate the game clock for this isolated scenario.
            Game.FadeTimeScale(10f, 0f);
            Vector3 site = base0 + new Vector3(18f, 0f, -7f);
            Fireplace fire = Place("fire_pit", site).GetComponent<Fireplace>();
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 15f);
            // The cooking station is placed 0.05 above the fire pit directly rather than through
            // Place, so it is not snapped to the ground, and its creator is set separately.
            CookingStation station = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cookingstation"), fire.transform.position + Vector3.up * 0.05f, Quaternion.identity).GetComponent<CookingStation>();
            station.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
            Stock(chest.GetInventory(), "RawMeat", 1);
            yield return new WaitForSeconds(40f);
            // The count taken before posting lets the check require exactly one more CookedMeat,
            // not just some.
            int before = VillageRequestRuntime.Count(chest.GetInventory(), "CookedMeat");
            VillageRequest cook = Post("Cook", "CookedMeat", 1, station, null); jobs.Add(cook);
            yield return Wait(cook);
            Check(VillageRequestRuntime.Count(chest.GetInventory(), "CookedMeat") == before + 1, "Cooked native output reaches supplies chest before settlement");

            // A native carrot growing on a custom farm: resident uses the real vanilla implementation.
            FarmMarker farm = Place("Dynasties_FoodFarm", base0 + new Vector3(-15f, 0f, -9f)).GetComponent<FarmMarker>();
            farm.Data.Set("farm.crop", 0);
            // This selects the Cultivator build piece whose TerrainOp paints Cultivate; First
            // throws if there is none.
            GameObject paintPrefab = ZNetScene.instance.GetPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .First(p => p && p.GetComponent<TerrainOp>() && p.GetComponent<TerrainOp>().m_settings.m_paintType == TerrainModifier.PaintType.Cultivate);
            TerrainOp.Settings paintSettings = paintPrefab.GetComponent<TerrainOp>().m_settings;
            float paintRadius = paintSettings.m_paintRadius;
            // The paint radius is widened to 7 only around the Instantiate call and is restored in
            // finally, even if that call throws.
            paintSettings.m_paintRadius = 7f;
            try
            {
                UnityEngine.Object.Instantiate(paintPrefab, farm.transform.position, Quaternion.identity);
            }
            finally { paintSettings.m_paintRadius = paintRadius; }
            yield return new WaitForSeconds(30f);
            Dress("Cultivator");
            Stock(chest.GetInventory(), "CarrotSeeds", 1);
            VillageRequest plantJob = Post("Plant", "CarrotSeeds", 1, farm, null); jobs.Add(plantJob);
            yield return Wait(plantJob);
            SceneIndex.Clear();
            // The index is cleared so the new plant is found; it must carry this job's id under
            // the board-built key and report Healthy.
            Check(SceneIndex.Get<Plant>().Any(p => p && p.GetComponent<ZNetView>().GetZDO().GetString("dynasties.board.built", "") == plantJob.Id && p.GetStatus() == Plant.Status.Healthy), "Autonomous planter leaves a healthy actual native carrot");
            Dress("Hammer");
            HomeFixture floorSite = null;
            // The search scans a 2-unit grid from -22 to 22 on both axes around home and stops at
            // the first usable cell. Cells closer than 8 units, or where no floor height is found,
            // are skipped.
            for (int x = -22; x <= 22 && floorSite == null; x += 2) for (int z = -22; z <= 22 && floorSite == null; z += 2)
            {
                Vector3 c = base0 + new Vector3(x, 0f, z);
                if (Vector3.Distance(c, base0) < 8f || !BoardJobs.FloorHeight(c, 0f, "wood_floor", out float y)) continue;
                HomeFixture candidate = new HomeFixture { Key = Guid.NewGuid().ToString("N"), X = c.x, Y = y + .05f, Z = c.z };
                // A candidate is accepted only when SiteIssue returns an empty string for a Build
                // of wood_floor there.
                if (BoardJobs.SiteIssue(new VillageRequest { Task = "Build", Item = "wood_floor", Target = candidate }) == "") floorSite = candidate;
            }
            Check(floorSite != null, "Small public construction site is naturally flat and clear");
            Stock(chest.GetInventory(), "Wood", 2);
            // The chest is passed as the target, but the explicit floorSite fixture overrides it
            // in Post.
            VillageRequest buildJob = Post("Build", "wood_floor", 1, chest, floorSite); jobs.Add(buildJob);
            yield return Wait(buildJob);
            SceneIndex.Clear();
            // Requires exactly one piece tagged with this job's id, so a duplicate build fails as
            // well as a missing one.
            Check(SceneIndex.Get<Piece>().Count(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == buildJob.Id) == 1, "Autonomous construction creates exactly one native floor");

            // Native deposit/pickup delivery. A full native supplies chest retains and resumes exactly once.
            VillageRequest delivery = Post("Delivery", "Flint", 1, chest, null); jobs.Add(delivery);
            // The request is polled every 2 scaled seconds for up to 90 real seconds while it
            // stays Open.
            float toolTimeout = Time.realtimeSinceStartup + 90f;
            while (delivery.State == "Open" && Time.realtimeSinceStartup < toolTimeout) yield return new WaitForSeconds(2f);
            Check(delivery.State == "Accepted", "Resident voluntarily accepts goods contract before capacity interruption");
            // The Flint is put straight into the worker's pack and saved, so the worker is
            // carrying the goods when the chest fills.
            Stock(actor.Pack.GetInventory(), "Flint", 1);
            actor.SavePack();
            // The chest's contents are serialized, then the chest is emptied and given one
            // 50-Stone Stock call per grid slot (width × height calls).
            ZPackage fullSupply = new ZPackage(); chest.GetInventory().Save(fullSupply);
            chest.GetInventory().RemoveAll();
            for (int i = 0; i < chest.GetInventory().GetWidth() * chest.GetInventory().GetHeight(); i++) Stock(chest.GetInventory(), "Stone", 50);
            yield return new WaitForSeconds(80f);
            // After 80 seconds with a full chest, nothing may be delivered or paid, and the Flint
            // must still be in the pack.
            Check(delivery.Delivered == 0 && delivery.Paid == 0 && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Flint") >= 1, "Full native storage retains hauled goods and escrow without paying");
            // The original contents are restored from a copy of the saved package bytes, which
            // frees room for the Flint.
            chest.GetInventory().Load(new ZPackage(fullSupply.GetArray()));
            int beforeResume = VillageRequestRuntime.Count(chest.GetInventory(), "Flint"); SceneIndex.Clear();
            yield return Wait(delivery);
            Check(VillageRequestRuntime.Count(chest.GetInventory(), "Flint") == beforeResume + 1, "Making storage room resumes autonomous delivery exactly once");

            Game.FadeTimeScale(1f, 0f);
            // Fails unless the worker's coins rose by exactly 8, that is, 2 for each of the four
            // jobs.
            Check(actor.PersonalCoins == startCoins + 8, "Four autonomous jobs settle exactly eight actual Coins");
            // The job ids are stored pipe-joined under a player custom data key, matching how the
            // probe id was read.
            player.m_customData["extended.services.jobs"] = string.Join("|", jobs.Select(q => q.Id));
            actor.SavePack(); actor.SavePersonal(); FamilyGear.Capture(actor); plugin.Persist(null);
            Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(10f);
            File.AppendAllText(Report, "EXTENDED_SERVICES_NATIVE_PASSED\n");
        }
        /// <summary>
        /// Items are added one stack at a time, each capped at the prefab's max stack size. For
        /// example, 120 with a max of 50 adds 50, 50, then 20. Every AddItem is checked, so a full
        /// inventory fails the scenario.
        /// </summary>
        internal static void Stock(Inventory inv, string prefab, int count)
        { while (count > 0) { ItemDrop.ItemData s = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = 1 }); s.m_stack = Math.Min(count, s.m_shared.m_maxStackSize); Check(inv.AddItem(s), "Native fixture supplies " + prefab + " x" + s.m_stack); count -= s.m_stack; } }
    }
}

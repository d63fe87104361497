/*
 * Runs an in-game smoke test of how a home builder gets materials for an approved cottage plot,
 * split across two launches of the game. On the first launch it creates a disposable builder and
 * seller, finds a flat plot, and checks each procurement rule in order: contributing owned
 * materials, refusing purchases, one real purchase, and stopping after a pause. It then saves the
 * world and quits. On the next launch an existing builder with TradeRevision 1 sends it down the
 * reload branch instead, which checks that coins, stock, chest contents, item tags and the pause
 * survived the save. Every check writes a PASS or FAIL line to a report file, and a failure throws
 * and ends the run.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor
{
    internal static class CottageProcurementSmoke
    {
        internal static IEnumerator Run()
        {
            // The first phase recreates this report file, and every later line, including those
            // from the reload phase, is appended to it.
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "dynasties-cottage-procurement-test.txt");
            // A failed check throws after it is logged, so later steps never run against state
            // that is already broken.
            void Check(bool ok, string message)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + message + "\n");
                if (!ok) throw new Exception(message);
            }
            // Sets the private _nextBuild field to zero through reflection before each call, so
            // the test can call Build back to back whatever value that field held.
            bool Build(FamilyActor worker, CottagePlot project)
            {
                AccessTools.Field(typeof(CottagePlot), "_nextBuild").SetValue(project, 0f);
                return project.Build(worker);
            }
            FamilyState family = DynastyPlugin.Instance.Family;
            Player player = Player.m_localPlayer;
            // Stops every existing actor and its brain so no resident moves or acts while the
            // checks inspect inventories and coins.
            foreach (FamilyActor existing in DynastyPlugin.Instance.Actors.Values)
            {
                existing.enabled = false;
                existing.Brain.enabled = false;
                existing.Brain.ClearTarget();
            }
            // A builder whose TradeRevision is 1 exists only after the first phase finished its
            // single trade and saved, so finding one selects the reload checks.
            Person buyer = family.Residents.FirstOrDefault(
                (Person p) => p.Name == "Material purchase builder");
            if (buyer != null && buyer.TradeRevision == 1)
            {
                FamilyActor a = DynastyPlugin.Instance.Actors[buyer.Id];
                FamilyActor b = DynastyPlugin.Instance.Actors[family.Residents.Single(
                    (Person p) => p.Name == "Material purchase seller").Id];
                // Finds the plot again by the fixture flag that the first phase stored in its ZDO.
                CottagePlot restored = SceneIndex.Get<CottagePlot>().FirstOrDefault((CottagePlot p) => p && p.GetComponent<ZNetView>().GetZDO().GetBool("dynasties.material.fixture", false));
                Check(restored && restored.Paused && restored.Progress == 3,
                    "Fresh process restores three genuinely built native pieces and the deliberately paused material fixture.");
                // Expected chest Wood is the 10 bought minus the cost of one piece, because the
                // third piece used bought wood. The coins 90 plus 10 show the original 100 is
                // conserved.
                int restoredCost = ZNetScene.instance.GetPrefab(restored.Parts[0].Prefab).GetComponent<Piece>().m_resources.Single(
                    (Piece.Requirement r) => r.m_resItem.name == "Wood").m_amount;
                Check(VillageRequestRuntime.Count(restored.GetComponent<Container>().GetInventory(), "Wood") == 10 - restoredCost
                    && a.PersonalCoins == 90 && b.PersonalCoins == 10
                    && VillageRequestRuntime.Count(b.PersonalInventory, "Wood") == 10,
                    "Restart preserves paid materials, consumed native costs, seller stock and conserved coins.");
                Check(buyer.NextConstructionPurchase > 0 && buyer.BuildingHome
                    && b.Person.TradeRevision == 1,
                    "Saved procurement interval, seller receipt and approved-builder command reservation persist.");
                Check(!CottageProcurement.Allowed(a, restored) && a.PersonalCoins == 90,
                    "Paused project cannot charge the builder again on reload.");
                // Every Wood stack left in the chest must carry the "seller" tag, because the
                // buyer's own tagged wood was used up entirely by the first two pieces.
                Check(restored.GetComponent<Container>().GetInventory().GetAllItems().Where(
                    (ItemDrop.ItemData i) => FamilyGear.PrefabName(i) == "Wood").All(
                    (ItemDrop.ItemData i) => i.m_customData.TryGetValue("dynasties.material.fixture", out string id)
                        && id == "seller"),
                    "Native construction chest preserves purchased material metadata across reload.");
                File.AppendAllText(report, "COTTAGE_PROCUREMENT_RELOAD_PASSED\n");
                Application.Quit();
                yield break;
            }
            File.WriteAllText(report, "Native approved-home material procurement.\n");
            // Removes residents left by an earlier run, including their actors and bonds. ToArray
            // takes a copy first so the loop can remove from People while it runs.
            foreach (Person old in family.People.Where((Person p) => p.Name ==
                     "Material purchase builder" || p.Name == "Material purchase seller").ToArray())
            {
                if (DynastyPlugin.Instance.Actors.TryGetValue(old.Id, out FamilyActor oldActor))
                {
                    oldActor.Despawn();
                    DynastyPlugin.Instance.Actors.Remove(old.Id);
                }
                family.Bonds.RemoveAll((CompanionBond b) => b.A == old.Id || b.B == old.Id);
                family.People.Remove(old);
            }
            // Saves the family home position so it can be restored before saving.
            Vector3 originalHome = new Vector3(family.HomeX, family.HomeY, family.HomeZ);
            // Uses the first home with exactly four beds and at least one occupant. First throws
            // if no home matches.
            HouseholdSite home = family.Homes.First((HouseholdSite h) => h.Beds.Count ==
                                                   4 && family.Occupants(h).Any());
            Vector3 site = Settlement.Position(home);
            // The rigidbody position is set as well, so physics does not move the player back to
            // where it was.
            player.transform.position = site + Vector3.back * 5f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            player.SetGodMode(true);
            player.SetGhostMode(true);
            // Polls once a second for up to 60 seconds until every bed resolves. Forget clears the
            // settlement lookup so each poll resolves the beds again.
            float deadline = Time.time + 60f;
            while (!home.Beds.All((HomeFixture f) => Settlement.ResolveBed(f))
                   && Time.time < deadline)
            {
                Settlement.Forget();
                yield return new WaitForSeconds(1f);
            }
            Check(home.Beds.All((HomeFixture f) => Settlement.ResolveBed(f)),
                "Existing four-bed fixture loads the native terrain and buildings.");
            // Adds a temporary longhouse with one bed and a chest only when the family has none.
            // It is removed again before saving.
            HouseholdSite temporaryMeeting = family.Longhouse == null ? new HouseholdSite
            {
                Name = "Material fixture gathering place", Longhouse = true,
                X = site.x, Y = site.y, Z = site.z,
                Beds =
                {
                    new HomeFixture { Key = "material-fixture-bed" }
                },
                Chest = new HomeFixture { Key = "material-fixture-chest" }
            } : null;
            if (temporaryMeeting != null) family.Homes.Add(temporaryMeeting);
            family.HomeX = site.x;
            family.HomeY = site.y;
            family.HomeZ = site.z;
            // Meal and relief days are set to today so neither resident starts out hungry. The
            // hunger check later depends on this by moving LastMealDay back.
            Person builder = new Person
            {
                Name = "Material purchase builder", Age = 25f, Order = "Home",
                Works = true, LastMealDay = DynastyPlugin.Instance.WorldDays,
                LastReliefDay = DynastyPlugin.Instance.WorldDays,
                X = site.x, Y = site.y, Z = site.z
            };
            Person seller = new Person
            {
                Name = "Material purchase seller", Age = 25f, Order = "Stay",
                Works = false, LastMealDay = DynastyPlugin.Instance.WorldDays,
                LastReliefDay = DynastyPlugin.Instance.WorldDays,
                X = site.x, Y = site.y, Z = site.z
            };
            family.People.Add(builder);
            family.People.Add(seller);
            // RefreshActors creates actors for the new people, which are then looked up by Id.
            DynastyPlugin.Instance.RefreshActors();
            FamilyActor actor = DynastyPlugin.Instance.Actors[builder.Id];
            FamilyActor merchant = DynastyPlugin.Instance.Actors[seller.Id];
            // Freezes all actors, the new ones included, and makes their bodies kinematic so the
            // positions set below stay where they are put.
            foreach (FamilyActor a in DynastyPlugin.Instance.Actors.Values)
            {
                a.enabled = false;
                a.Brain.enabled = false;
                a.Brain.ClearTarget();
                a.GetComponent<Rigidbody>().isKinematic = true;
            }
            // Forces midday by fixing the debug time at 0.5 and clearing the private night flag.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            CottagePlot plot = null;
            // Searches rings 14, 18 … 34 m out, every 20°, for up to 108 candidates, and stops at
            // the first whose SiteIssue is empty. Each candidate gets the player as creator and a
            // new plot id.
            for (int ring = 14; ring <= 34 && plot == null; ring += 4)
                for (int angle = 0; angle < 360 && plot == null; angle += 20)
                {
                    Vector3 point = site + Quaternion.Euler(0, angle, 0) *
                                    Vector3.forward * ring;
                    if (!CottagePlot.Ground(point, out float y)) continue;
                    point.y = y;
                    GameObject made = UnityEngine.Object.Instantiate(ZNetScene.instance
                        .GetPrefab("Dynasties_SettlerHomePlot"), point,
                        Quaternion.identity);
                    made.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                    CottagePlot candidate = made.GetComponent<CottagePlot>();
                    candidate.GetComponent<ZNetView>().GetZDO()
                        .Set("dynasties.cottage.plot", Guid.NewGuid().ToString("N"));
                    candidate.FaceCenter();
                    // Syncs transforms so the physics queries in SiteIssue see the new plot's
                    // position.
                    Physics.SyncTransforms();
                    if (candidate.SiteIssue() == "") plot = candidate;
                    else
                    {
                        // Colliders are switched off before the destroy call so a rejected
                        // candidate cannot block the checks on the next spot.
                        foreach (Collider c in made.GetComponentsInChildren<Collider>())
                            c.enabled = false;
                        ZNetScene.instance.Destroy(made);
                    }
                }
            Check(plot != null, "Find naturally flat dry unoccupied approved-home terrain without modifying it.");
            CottagePlot test = plot;
            // Clears the cached plot index after the candidates were created and destroyed.
            SceneIndex.Forget<CottagePlot>();
            test.Approve(builder);
            // This flag is how the reload phase finds the plot again.
            test.GetComponent<ZNetView>().GetZDO().Set("dynasties.material.fixture", true);
            actor.transform.position = test.transform.position;
            merchant.transform.position = test.transform.position + Vector3.back * 2f;
            Physics.SyncTransforms();
            Inventory inventory = test.GetComponent<Container>().GetInventory();
            // Takes the first part's recipe entries that have an item and a positive amount.
            // firstCost is how much Wood one piece needs.
            var costs = ZNetScene.instance.GetPrefab(test.Parts[0].Prefab)
                .GetComponent<Piece>().m_resources.Where((Piece.Requirement r) =>
                    r.m_resItem && r.m_amount > 0).ToArray();
            int firstCost = costs.Single((Piece.Requirement r) => r.m_resItem.name == "Wood").m_amount;
            // The buyer gets 100 coins and twice firstCost in Wood tagged "buyer". The seller gets
            // 20 Wood tagged "seller".
            Check(actor.PersonalInventory.AddItem(Buyer("Coins", 100, "buyer"))
                && actor.PersonalInventory.AddItem(Buyer("Wood", firstCost * 2, "buyer"))
                && merchant.PersonalInventory.AddItem(Buyer("Wood", 20, "seller")),
                "Disposable residents own actual coins, private contributions and merchant stock.");
            Check(CottageProcurement.Allowed(actor, test)
                && !Physics.Linecast(actor.transform.position + Vector3.up,
                   merchant.transform.position + Vector3.up,
                   LayerMask.GetMask("piece", "Default", "static_solid")),
                "Material tests start at an approved accessible project with safe nearby adults and an unobstructed exchange.");
            // Fills the chest with hammers so that Supply has nowhere to put anything.
            while (inventory.HaveEmptySlot()) inventory.AddItem(Buyer("Hammer",
                1, "fixture"));
            Check(!CottageProcurement.Supply(actor, test, costs) && actor.PersonalCoins == 100
                && VillageRequestRuntime.Count(actor.PersonalInventory, "Wood") == firstCost * 2,
                "Full construction chest leaves private materials and coins untouched.");
            inventory.RemoveAll();
            // Resets the purchase interval so the timer does not mask the rule being tested.
            builder.NextConstructionPurchase = 0;
            // The first Build returns false and only moves all of the buyer's Wood (2 × firstCost)
            // into the chest. No coins are spent.
            Check(!Build(actor, test) && test.Progress == 0
                && VillageRequestRuntime.Count(inventory, "Wood") == firstCost * 2
                && VillageRequestRuntime.Count(actor.PersonalInventory, "Wood") == 0
                && actor.PersonalCoins == 100,
                "Normal build call contributes privately owned materials before spending coins.");
            Check(Build(actor, test) && Build(actor, test) && test.Progress == 2
                && VillageRequestRuntime.Count(inventory, "Wood") == 0,
                "Two real native foundation pieces consume their exact donated recipe costs.");
            // After contributing, the coin stack is the buyer's only item. Removing 96 leaves 4
            // coins.
            ItemDrop.ItemData wallet = actor.PersonalInventory.GetAllItems().Single();
            actor.PersonalInventory.RemoveItem(wallet, 96);
            Check(!CottageProcurement.Supply(actor, test, costs) && actor.PersonalCoins == 4,
                "Construction purchases protect the builder's food money.");
            // Restores the buyer to 100 coins, then sets LastMealDay 100 days back to make the
            // builder hungry.
            actor.PersonalInventory.AddItem(Buyer("Coins", 96, "buyer"));
            builder.LastMealDay = -100;
            Check(!CottageProcurement.Supply(actor, test, costs) && actor.PersonalCoins == 100,
                "Hungry builder defers material purchases.");
            builder.LastMealDay = DynastyPlugin.Instance.WorldDays;
            while (actor.PersonalInventory.HaveEmptySlot()) actor.PersonalInventory.AddItem(Buyer("Hammer",
                1, "fixture"));
            builder.NextConstructionPurchase = 0;
            Check(!CottageProcurement.Supply(actor, test, costs) && actor.PersonalCoins == 100,
                "Full buyer inventory rejects procurement without payment.");
            // Removes the buyer's filler hammers, then fills the seller's inventory instead.
            foreach (ItemDrop.ItemData item in actor.PersonalInventory.GetAllItems().Where(
                (ItemDrop.ItemData i) => FamilyGear.PrefabName(i) == "Hammer").ToArray())
                actor.PersonalInventory.RemoveItem(item);
            while (merchant.PersonalInventory.HaveEmptySlot()) merchant.PersonalInventory.AddItem(Buyer("Hammer", 1, "fixture"));
            builder.NextConstructionPurchase = 0;
            Check(!CottageProcurement.Supply(actor, test, costs)
                && actor.PersonalCoins == 100 && VillageRequestRuntime.Count(merchant.PersonalInventory, "Wood") == 20,
                "Full seller inventory rejects payment without removing stock.");
            foreach (ItemDrop.ItemData item in merchant.PersonalInventory.GetAllItems().Where(
                (ItemDrop.ItemData i) => FamilyGear.PrefabName(i) == "Hammer").ToArray())
                merchant.PersonalInventory.RemoveItem(item);
            builder.NextConstructionPurchase = 0;
            // The one real purchase: 10 Wood for 10 coins, so the buyer has 90, the seller 10 and
            // the chest 10.
            Check(!Build(actor, test) && test.Progress == 2 && VillageRequestRuntime.Count(inventory, "Wood") == 10
                && actor.PersonalCoins == 90 && merchant.PersonalCoins == 10,
                "Normal build call buys ten real Wood with private coins and deposits them into the approved construction chest.");
            Check(Build(actor, test) && test.Progress == 3
                && VillageRequestRuntime.Count(inventory, "Wood") == 10 - firstCost
                && actor.PersonalCoins == 90,
                "Bought materials build a real native foundation piece without charging twice.");
            // A TradeRevision of 1 on both residents shows exactly one trade took place.
            Check(builder.TradeRevision == 1 && seller.TradeRevision == 1
                && test.Built().Length == 3,
                "One actual transaction pays for three total native pieces from contributed and purchased supplies.");
            test.Pause();
            Check(!CottageProcurement.Supply(actor, test, costs) && actor.PersonalCoins == 90,
                "Paused project does not continue buying materials.");
            // Restores the home state, writes the actor packs, validates and persists family data,
            // and saves the profile and world. Quitting makes the next launch take the reload
            // branch.
            if (temporaryMeeting != null) family.Homes.Remove(temporaryMeeting);
            family.HomeX = originalHome.x;
            family.HomeY = originalHome.y;
            family.HomeZ = originalHome.z;
            actor.SavePack();
            merchant.SavePack();
            family.Validate();
            DynastyPlugin.Instance.Persist();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            File.AppendAllText(report, "COTTAGE_PROCUREMENT_PASSED\n");
            Application.Quit();
        }

        /// <summary>
        /// Builds a stack and tags it with the fixture key, which the chest-metadata check reads
        /// after reload.
        /// </summary>
        internal static ItemDrop.ItemData Buyer(string prefab, int quantity,
            string tag)
        {
            ItemDrop.ItemData item = FamilyGear.Build(
                new PackItem { Prefab = prefab, Stack = quantity });
            item.m_customData["dynasties.material.fixture"] = tag;
            return item;
        }
    }
}

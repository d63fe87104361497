/*
 * A smoke test that runs as a coroutine across three launches of the game and checks that a
 * builder's coin-funded construction contract survives a save and reload. The board's ZDO keys
 * decide which stage runs. The first launch posts a contract and saves. The second checks the
 * escrow, then cancels, refunds, removes the listing and marks the test complete. The third only
 * checks that the refund persisted. Each stage quits the application, and any failed Check throws,
 * which ends the coroutine before the save and quit.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    internal static class CottageRequestRestartSmoke
    {
        internal static IEnumerator Run()
        {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-request-restart-test.txt");
            // Appends a PASS or FAIL line to the report. On failure it throws, so a stage that
            // fails never saves or quits.
            void Check(bool ok, string why)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n");
                if (!ok) throw new Exception(why);
            }
            DynastyPlugin p = DynastyPlugin.Instance;
            FamilyState f = p.Family;
            Player player = Player.m_localPlayer;
            // Freezes every family actor by disabling it, its brain and its physics, so no AI
            // behaviour changes inventories or positions while the checks run.
            foreach (FamilyActor a in p.Actors.Values) { a.enabled = false; a.Brain.enabled = false; a.Brain.ClearTarget(); a.GetComponent<Rigidbody>().isKinematic = true; }
            FamilyActor owner = p.Actors.Values.Single(a => a.Person.Name == "Material purchase builder");
            ZDO board = BackgroundTimber.Resolve(owner.Person.HomeProject);
            player.transform.position = board.GetPosition() + Vector3.right * 10f;
            player.SetGodMode(true); player.SetGhostMode(true);
            CottagePlot plot = null; float deadline = Time.time + 60f;
            // Polls for up to 60 s for the builder's plot. The SceneIndex cache for plots is
            // cleared before each one-second wait so that plots loaded later can be found.
            while ((plot = CottageProcurement.For(owner)) == null && Time.time < deadline) { SceneIndex.Forget<CottagePlot>(); yield return new WaitForSeconds(1f); }
            Check(plot != null, "Reserved native project loads for funding restart.");
            // Third launch: the recorded coin total must match the restored purse and the plot
            // must still be paused. The early yield break skips the save at the end.
            if (board.GetBool("dynasties.request.restart.complete"))
            {
                Check(owner.PersonalCoins == board.GetInt("dynasties.request.restart.coins") && plot.Paused && VillageRequestRuntime.Count(owner.Pack.GetInventory(), "Wood") == 7, "Second restart preserves refunded private coins, reservation and public work cargo.");
                File.AppendAllText(report, "COTTAGE_REQUEST_CLEAN_RELOAD_PASSED\n"); Application.Quit(); yield break;
            }
            string id = board.GetString("dynasties.request.restart.id");
            if (id != "")
            {
                VillageRequest request = f.Requests.Single(q => q.Id == id); request.Validate();
                int coins = board.GetInt("dynasties.request.restart.coins");
                // The coins were recorded before posting, so the purse plus the escrowed reward
                // must equal them. For example, 50 recorded with a reward of 21 leaves 29 in the
                // purse.
                Check(request.Employer == owner.Person.Id && request.Project == owner.Person.HomeProject && request.State == "Open" && request.Escrow.Sum(i => i.Stack) == request.RewardQuantity && owner.PersonalCoins + request.RewardQuantity == coins, "Fresh process retains employer ownership, project, full real escrow and exactly debited private purse.");
                // A paused plot must make Chest reject the contract's chest, even though the
                // builder still holds the home project.
                Check(plot.Paused && !CottageRequests.Chest(request, plot.GetComponent<Container>()) && owner.Person.BuildingHome, "Restart retains paused construction permissions and command reservation while holding the owned reward.");
                ItemDrop.ItemData coin = FamilyGear.Build(request.Escrow.Single());
                Check(owner.PersonalInventory.GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Coins" && i.m_quality == coin.m_quality && JsonConvert.SerializeObject(i.m_customData) == JsonConvert.SerializeObject(coin.m_customData)), "Native saved reward packages retain metadata matching the actually owned source coin stack.");
                request.Cancel(); Check(CottageRequests.Refund(request) == request.RewardQuantity && owner.PersonalCoins == coins && request.Settled, "Restarted cancellation returns all unearned native coins to the same builder.");
                // The id is cleared and the complete flag set before the world save, so the next
                // launch takes the third stage.
                f.Requests.Remove(request); board.Set("dynasties.request.restart.id", ""); board.Set("dynasties.request.restart.complete", true);
                ZDO boardData = BackgroundTimber.Resolve(board.GetString("dynasties.request.restart.board"));
                if (boardData != null) { ZNetView view = SceneIndex.Get<ZNetView>().FirstOrDefault(v => v && v.IsValid() && v.GetZDO() == boardData); if ((bool)view) ZNetScene.instance.Destroy(view.gameObject); }
                File.AppendAllText(report, "COTTAGE_REQUEST_RESTART_REFUND_PASSED\n");
            }
            else
            {
                // The first stage truncates the report; later stages only append to it.
                File.WriteAllText(report, "Native persisted employer-owned construction escrow.\n");
                Inventory chest = plot.GetComponent<Container>().GetInventory();
                // The chest contents and the builder's wood are cloned so they can be put back
                // after posting. They are then removed so that Post's shortfall calculation is not
                // reduced by existing stock.
                ItemDrop.ItemData[] chestItems = chest.GetAllItems().Select(i => i.Clone()).ToArray();
                ItemDrop.ItemData[] purse = owner.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").Select(i => i.Clone()).ToArray();
                // The coin total is recorded before the purse is debited, for the second stage to
                // compare against. The meal day is saved here and restored after posting.
                board.Set("dynasties.request.restart.coins", owner.PersonalCoins); double meal = owner.Person.LastMealDay;
                chest.RemoveAll();
                foreach (ItemDrop.ItemData i in owner.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").ToArray()) owner.PersonalInventory.RemoveItem(i);
                Vector3 center = plot.transform.position + Vector3.back * 6f;
                // The listing board goes 6 units behind the plot, snapped to ground height. That
                // is within the 12 unit radius Post searches, and SetCreator makes it count as
                // placed by a player.
                CottagePlot.Ground(center, out float g); center.y = g;
                GameObject listing = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"), center, Quaternion.identity);
                listing.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                board.Set("dynasties.request.restart.board", BackgroundTimber.Identify(listing.GetComponent<ZNetView>().GetZDO())); SceneIndex.Forget<SettlementBoard>();
                board.Set("cottage.paused", false); owner.Person.LastMealDay = p.WorldDays;
                // Puts the builder on the plot and forces daytime through the debug time and the
                // private static night flag. SyncTransforms pushes the moved transforms to physics
                // before the two-second wait.
                owner.transform.position = plot.transform.position; EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; typeof(EnvMan).GetField("s_isNight", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false); Physics.SyncTransforms();
                yield return new WaitForSeconds(2f);
                Check(CottageRequests.Post(owner, plot, "Wood", 10), "Reserve actual privately owned coins in a new construction contract.");
                VillageRequest request = f.Requests.Single(q => q.Employer == owner.Person.Id && q.State == "Open");
                board.Set("dynasties.request.restart.id", request.Id);
                chest.RemoveAll();
                // Restores the original chest and wood, then pauses the plot. The saved state
                // therefore holds a posted contract on a paused project.
                foreach (ItemDrop.ItemData i in chestItems) chest.AddItem(i);
                foreach (ItemDrop.ItemData i in purse) owner.PersonalInventory.AddItem(i);
                owner.Person.LastMealDay = meal; board.Set("cottage.paused", true); owner.SavePersonal(); File.AppendAllText(report, "COTTAGE_REQUEST_RESTART_SAVED\n");
            }
            // Persists the family, the player profile and the world, then waits 3 s before
            // quitting.
            p.Persist(null); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false); yield return new WaitForSeconds(3f); Application.Quit();
        }
    }
}

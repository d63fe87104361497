/*
 * Runs a two-launch acceptance test in an isolated profile and writes PASS or FAIL lines to a
 * report file in the game root. The first launch builds a notice board, chest and damaged wall on
 * clear ground. It creates a buyer with coins and a seller with a worn hammer. It then checks
 * refused purchases, one real purchase, the repair and its payment, saves, and quits. The buyer,
 * seller and job ids stored on the local player make the next launch take the restart branch. That
 * branch checks that state, money and tool metadata persisted, then quits again.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    // Explicit-native, isolated-profile acceptance of daylight hypothetical
    // readiness, one true execution-time purchase, restart and exact settlement.
    internal static class BoardToolValidation
    {
        private static string Report { get { return Path.Combine(Paths.GameRootPath, "board-tool-validation.txt"); } }
        /// <summary>
        /// Logs the outcome, and on failure throws so the coroutine stops at the first broken
        /// expectation instead of testing on a bad state.
        /// </summary>
        private static void Check(bool ok, string message)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Builds an item and stamps it with a custom tag, so the restart branch can tell the
        /// original purchased hammer apart from a freshly built one.
        /// </summary>
        internal static ItemDrop.ItemData Tagged(string prefab, int count = 1)
        {
            var it = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = count });
            it.m_customData["board.tool.tag"] = "original-worn-hammer";
            return it;
        }
        internal static IEnumerator Run()
        {
            // Outside the isolated test profile the coroutine ends at once and touches nothing.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin=DynastyPlugin.Instance; var f=plugin.Family;
            var player=Player.m_localPlayer; player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange=0f;
            // Forces midday with the debug clock and also clears the private static night flag by
            // reflection, so day-only logic sees daylight straight away.
            EnvMan.instance.m_debugTimeOfDay=true; EnvMan.instance.m_debugTime=0.5f;
            AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
            // Freezes every resident so their own AI and physics cannot move goods or coins while
            // the test drives them by hand.
            foreach(var a in plugin.Actors.Values){ a.enabled=false; a.Brain.enabled=false; a.Body.enabled=false; a.GetComponent<Rigidbody>().isKinematic=true; }
            string saved="";
            // The buyer id is written only at the end of a passing first launch, so its presence
            // marks the second launch.
            if(player.m_customData.TryGetValue("board.tool.buyer",out saved)) {
                var storedBuyer=f.People.Single(p=>p.Id==saved); var storedSeller=f.People.Single(p=>p.Id==player.m_customData["board.tool.seller"]);
                var posted=f.Requests.Single(q=>q.Id==player.m_customData["board.tool.job"]);
                // Moves the player near the stored buyer, presumably so the resident is loaded
                // before the 20 second wait and the actor refresh.
                player.transform.position=new Vector3(storedBuyer.X,storedBuyer.Y,storedBuyer.Z)+Vector3.back*3f; player.GetComponent<Rigidbody>().position=player.transform.position;
                yield return new WaitForSeconds(20f);
                plugin.RefreshActors(); var after=plugin.Actors[storedBuyer.Id]; after.ApplyGear(); var otherAfter=plugin.Actors[storedSeller.Id]; otherAfter.ApplyGear();
                Check(posted.State=="Completed" && posted.Paid==2 && storedBuyer.TradeRevision==1 && storedSeller.TradeRevision==1, "Completed repair and one tool purchase survive a fresh process");
                // The buyer kept 100 minus the price, the seller got the price, and the repair
                // paid 2, so the two purses must total 100 + 2 = 102 whatever the price is.
                Check(after.PersonalCoins+otherAfter.PersonalCoins==102 && VillageBarter.HasTool(after,"Hammer") && VillageBarter.HasTool(otherAfter,"Hammer"), "Both real tool identities, money and seller reserve persist");
                Check((storedBuyer.Worn("Tool")?.Personal ?? false) && FamilyGear.Build(storedBuyer.Worn("Tool")).m_customData["board.tool.tag"]=="original-worn-hammer", "Purchased tool metadata and private equipped ownership survive reload");
                Check(!after.TryBuyWorkTool(posted) && storedBuyer.TradeRevision==1, "Completed offer cannot trigger another purchase");
                File.AppendAllText(Report,"BOARD_TOOL_RESTART_PASSED\n"); Application.Quit(); yield break;
            }

            File.AppendAllText(Report,"START controlled board-tool selection, real native inventories and repair\n");
            var starter=f.People.Single(p=>p.Name=="Autonomous starter builder");
            // Starts 14 units behind the starter builder's home origin, then waits 20 seconds for
            // that area to load.
            var boardCenter=new Vector3(starter.HomeOriginX,starter.HomeOriginY,starter.HomeOriginZ)+Vector3.back*14f;
            player.transform.position=boardCenter; player.GetComponent<Rigidbody>().position=boardCenter;
            yield return new WaitForSeconds(20f);

            Vector3? clear=null;
            // Scans a 9 by 9 grid at 3 unit steps from -12 to +12 and takes the first point at
            // least 1 unit above water. The 8 by 1.6 by 8 box above it must touch no piece,
            // default or static geometry.
            for(float dx=-12f;dx<=12f && clear==null;dx+=3f) for(float dz=-12f;dz<=12f && clear==null;dz+=3f) {
                Vector3 p=AutonomousHousing.Ground(boardCenter+new Vector3(dx,0f,dz)); if(p.y<ZoneSystem.instance.m_waterLevel+1f) continue;
                if(!Physics.CheckBox(p+Vector3.up,new Vector3(4f,0.8f,4f),Quaternion.identity,LayerMask.GetMask("piece","Default","static_solid"),QueryTriggerInteraction.Ignore)) clear=p;
            }
            Check(clear.HasValue,"Native fixture has clear natural ground without terrain alteration");
            Vector3 center=clear.Value;
            // The board, chest and wall sit 3 units to either side of the chosen centre, and the
            // chest is 3 units forward of the board.
            var board=Piece("Dynasties_NoticeBoard",Vector3.left*3f).GetComponent<SettlementBoard>();
            var container=Piece("piece_chest_blackmetal",Vector3.left*3f+Vector3.forward*3f).GetComponent<Container>();
            var fixture=Piece("woodwall",Vector3.right*3f).GetComponent<WearNTear>();
            // The buyer is marked fed and relieved on the current world day, so hunger does not
            // block the later positive purchase.
            var buyer=new Person{ Name="Board tool buyer",Age=24,Order="Home",Works=true,WorkPriority="General",LastMealDay=plugin.WorldDays,LastReliefDay=plugin.WorldDays,HasHomeOrigin=true,HomeOriginX=center.x,HomeOriginY=center.y,HomeOriginZ=center.z,X=center.x,Y=center.y,Z=center.z };
            var seller=new Person{ Name="Board tool seller",Age=24,Order="Stay",Works=false,LastMealDay=plugin.WorldDays,LastReliefDay=plugin.WorldDays,X=center.x,Y=center.y,Z=center.z+2f};
            f.People.Add(buyer); f.People.Add(seller); plugin.RefreshActors(); var ba=plugin.Actors[buyer.Id]; var sa=plugin.Actors[seller.Id];
            foreach(var a in new[]{ba,sa}){ a.enabled=false;a.Brain.enabled=false;a.Body.enabled=false;a.GetComponent<Rigidbody>().isKinematic=true;a.ApplyGear(); }
            ba.transform.position=center+Vector3.up*.1f; sa.transform.position=center+Vector3.forward*2f+Vector3.up*.1f; Physics.SyncTransforms();
            // The buyer starts with exactly 100 coins and the seller with one hammer at 60 percent
            // durability, which is the seller's only tool at first.
            ba.PersonalInventory.AddItem(Tagged("Coins",100)); var hammer=Tagged("Hammer",1); hammer.m_durability=hammer.GetMaxDurability()*.6f; sa.PersonalInventory.AddItem(hammer);
            // Halves the wall's health with blunt damage, so the repair has something to restore
            // and its completion can be checked near full health.
            fixture.Damage(new HitData{ m_point=fixture.transform.position,m_damage=new HitData.DamageTypes{ m_blunt=fixture.m_health*.5f}});
            yield return new WaitForSeconds(3f);
            SceneIndex.Clear();
            player.transform.position=board.transform.position+Vector3.back; player.GetComponent<Rigidbody>().position=player.transform.position;
            // The player funds the posted job. The repair pays 2 coins, and the second delivery
            // job posted later also pays 2.
            player.GetInventory().AddItem(Tagged("Coins",4));
            var job=VillageRequestRuntime.Post(board,container,"Repair",1,"Coins",2,"Repair",Settlement.Fixture(fixture),0f,false,1,"Meadows",false);
            float deadline=Time.realtimeSinceStartup+60f;
            while(true)
            {
                // Passing the seller's hammer as a hypothetical tool asks whether the buyer could
                // take the job if owning it. Route loading can make this fail at first, so it is
                // retried every 2 seconds for up to 60 seconds.
                string why; if(RequestEmployment.CanAccept(ba,job,out why,hammer)) break;
                Check(Time.realtimeSinceStartup<deadline,"Hypothetical tool readiness retries native route loading: "+why);
                yield return new WaitForSeconds(2f);
            }
            string deferred;
            // Without the hypothetical hammer the buyer must be refused and the job must stay
            // open.
            Check(!RequestEmployment.CanAccept(ba,job,out deferred) && job.State=="Open","Missing real Hammer prevents contract acceptance");
            Check(!ba.TryBuyWorkTool(job) && ba.PersonalCoins==100,"Seller's last working Hammer stays protected");
            // Adds a spare hammer so the seller has one to sell, then starves the buyer to check
            // that hunger blocks spending. The meal day is restored right after.
            var spare=Tagged("Hammer",1); sa.PersonalInventory.AddItem(spare); buyer.LastMealDay=-100;
            Check(!ba.TryBuyWorkTool(job) && job.State=="Open","Hungry resident does not spend on board tools"); buyer.LastMealDay=plugin.WorldDays;
            buyer.HomeProject="fixture-reservation"; Check(!ba.TryBuyWorkTool(job),"Home construction commitment blocks unrelated tool shopping"); buyer.HomeProject="";
            container.SetInUse(true);Check(!ba.TryBuyWorkTool(job)&&ba.PersonalCoins==100,"Inaccessible delivery storage prevents speculative purchase");container.SetInUse(false);
            while(ba.PersonalInventory.HaveEmptySlot()) ba.PersonalInventory.AddItem(Tagged("Stone"));
            Check(!ba.TryBuyWorkTool(job) && ba.PersonalCoins==100 && job.State=="Open","Full private inventory leaves goods, money and open contract unchanged");
            foreach(var i in ba.PersonalInventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Stone").ToArray()) ba.PersonalInventory.RemoveItem(i);
            var money=ba.PersonalInventory.GetAllItems().Single(); int price=VillageBarter.Price(hammer); ba.PersonalInventory.RemoveItem(money,100-price);
            Check(!ba.TryBuyWorkTool(job)&&ba.PersonalCoins==price,"Two-meal coin reserve precedes tool spending"); ba.PersonalInventory.AddItem(Tagged("Coins",100-ba.PersonalCoins));
            var secondaryJob=VillageRequestRuntime.Post(board,container,"CopperOre",1,"Coins",2,"Delivery",null,0f,false,1,"Meadows",false);
            // Moving the delivery job to the front makes the planner meet it first, and the
            // planner must still choose the repair that the purchase unlocked.
            f.Requests.Remove(secondaryJob); f.Requests.Insert(0,secondaryJob);
            Check(ba.PlanRequest()&&job.Worker==buyer.Id&&job.State=="Accepted"&&secondaryJob.State=="Open","Board planner buys the missing tool then accepts only the revalidated repair");
            Check(buyer.WorkPriority=="General"&&buyer.TradeRevision==1&&seller.TradeRevision==1&&ba.PersonalCoins==100-price&&sa.PersonalCoins==price&&!(ba.PersonalCoins<4),"Exactly one actual trade conserves money and food reserve without assigning a profession");
            Check(VillageBarter.HasTool(sa,"Hammer")&&VillageBarter.ToolKind(FamilyGear.Build(buyer.Worn("Tool")))=="Hammer"&&!VillageBarter.HasTool(ba,"Pickaxe"),"Hammer is a distinct tool and seller keeps a usable spare");
            // Places the buyer on its work point and syncs physics before refreshing the point and
            // finishing the chore, so the repair runs at that spot.
            Check(ba.ChorePoint.HasValue,"Accepted paid repair has a physical work point"); ba.transform.position=ba.ChorePoint.Value; ba.GetComponent<Rigidbody>().position=ba.transform.position; Physics.SyncTransforms(); ba.RefreshChorePoint(); ba.FinishChore();
            Check(job.State=="Completed"&&job.Paid==2&&fixture.GetHealthPercentage()>.99f,"Purchased private Hammer performs real native repair before exact payment");
            Check(!ba.TryBuyWorkTool(job)&&buyer.TradeRevision==1,"Completed work cannot spend again");
            // Cancels the unused delivery and claims it back into the player's inventory before
            // saving.
            VillageRequestRuntime.Cancel(secondaryJob); VillageRequestRuntime.Claim(secondaryJob,player.GetInventory(),true);
            // These three ids steer the next launch into the restart checks.
            player.m_customData["board.tool.buyer"]=buyer.Id; player.m_customData["board.tool.seller"]=seller.Id; player.m_customData["board.tool.job"]=job.Id;
            // Saves both residents' personal and pack inventories, validates the family and
            // persists the plugin. The 5 second wait comes before quitting.
            ba.SavePersonal(); ba.SavePack(); sa.SavePersonal(); sa.SavePack(); f.Validate(); plugin.Persist();
            NativeTransactionAcknowledgements.SaveBaseline(); yield return new WaitForSeconds(5f);
            File.AppendAllText(Report,"BOARD_TOOL_NATIVE_PASSED\n"); Application.Quit();

            // Spawns a prefab on the ground at the given offset from the chosen centre, lifted by
            // 0.05, and records the local player as its creator.
            GameObject Piece(string prefab,Vector3 delta)
            {
                Vector3 at=AutonomousHousing.Ground(center+delta)+Vector3.up*.05f;
                var o=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),at,Quaternion.identity);
                o.GetComponent<Piece>().SetCreator(player.GetPlayerID(),default(Splatform.PlatformUserID));return o;
            }
        }
    }
}

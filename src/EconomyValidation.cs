/*
 * Drives an isolated in-game scenario for the Dynasties economy and records each passed step in a
 * report file in the game root. Run is a coroutine that spawns a treasury chest, a hired
 * mercenary, a family miner, a gold boulder, notice boards and an altar, then walks them through
 * wages, board contracts, gold mining, delivery, menu range and follower respawn. Each step goes
 * through Check, which appends a PASS line or throws and so ends the coroutine at the first
 * failure. RepairPriorFixtures gives fixture homes saved by an earlier run a chest key when their
 * storage is empty, before the save is reused.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ZalvaTor
{
    internal static class EconomyValidation
    {
        /// <summary>
        /// Run truncates this file at its start; Check and the final marker append to it, so after
        /// a run it lists only the steps that passed.
        /// </summary>
        private static string Report
            => Path.Combine(Paths.GameRootPath, "economy-validation.txt");

        /// <summary>
        /// The DoesNotReturnIf(false) attribute tells flow analysis that a false value never
        /// returns. The exception is thrown before anything is written, so a failing message never
        /// appears as PASS.
        /// </summary>
        private static void Check(
            [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]
            bool value,
            string message)
        {
            if (!value) throw new InvalidOperationException(message);
            File.AppendAllText(Report, "PASS " + message + "\n");
        }

        /// <summary>
        /// Total stack of the "Coins" prefab in an inventory. Every treasury, wallet and cargo
        /// assertion below compares these totals before and after a step.
        /// </summary>
        private static int Coins(Inventory inv)
            => VillageRequestRuntime.Count(inv, "Coins");

        /// <summary>
        /// Does nothing unless the isolated test mode is on and the game was started with
        /// "-dynasties-economy-test". It then looks through the player's saved family records, the
        /// base key and every per-world key under it, for the fixture homes that Run creates.
        /// </summary>
        internal static void RepairPriorFixtures(Player player)
        {
            if (!RemovedContentMigration.IsolatedTest
                || !Environment.GetCommandLineArgs().Contains(
                    "-dynasties-economy-test"))
                return;

            // ToArray takes a copy of the matching keys first, because the loop writes back into
            // m_customData, and changing the dictionary while enumerating its live Keys would
            // break the enumeration.
            string[] keys = player.m_customData.Keys
                .Where(k => k == "dimensional.valheim.dynasties.family.v1"
                    || k.StartsWith("dimensional.valheim.dynasties.family.v1.world.",
                        StringComparison.Ordinal))
                .ToArray();
            foreach (string key in keys)
            {
                FamilyState family = FamilyJson.Read(player.m_customData[key]);
                bool changed = false;
                // These two names are the households that Run adds as "Board family fixture" and
                // "Economy fixture home".
                foreach (HouseholdSite home in family.Homes.Where(h =>
                    h.Name == "Economy fixture home"
                        || h.Name == "Board family fixture"))
                {
                    // Only homes with no storage entries get a fresh chest fixture keyed by the
                    // home's Id; homes that already have storage are left alone.
                    if (!home.Storage.Any())
                    {
                        home.Chest = new HomeFixture
                        {
                            Key = "economy.fixture." + home.Id
                        };
                        changed = true;
                    }
                }
                // The record is rewritten only when some home was changed, and the family is
                // validated before it is serialized back into the same key.
                if (changed)
                {
                    family.Validate();
                    player.m_customData[key] = FamilyJson.Write(family, false);
                }
            }
        }

        /// <summary>
        /// Every phase reuses the objects and coin totals set up by earlier phases, so the steps
        /// must run in this order. The three waits let the game's own updates act between steps.
        /// </summary>
        internal static IEnumerator Run()
        {
            // Outside isolated test mode the coroutine ends at once and leaves the report
            // untouched.
            if (!RemovedContentMigration.IsolatedTest) yield break;

            File.WriteAllText(Report,
                "ISOLATED TREASURY/GOLD VALIDATION\n");
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyState family = plugin.Family;
            Player player = Player.m_localPlayer;
            // The wooden chest is spawned two units in front of the player and designated as the
            // wage treasury holding 20 Coins.
            GameObject chestObj = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("piece_chest_wood"),
                player.transform.position + Vector3.forward * 2f,
                Quaternion.identity);
            chestObj.GetComponent<Piece>()
                .SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            Container chest = chestObj.GetComponent<Container>();
            WageTreasury.Designate(chest);
            ItemDrop.ItemData coins = NativeFixture.Require<ItemDrop.ItemData>(
                FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 20 }),
                "treasury Coins");
            // This marker lets the check after hiring prove that the wallet holds the same coin
            // data taken from the treasury, not freshly built coins.
            coins.m_customData["economy.fixture"] = "treasury-coins";
            Check(chest.GetInventory().AddItem(coins),
                "Vanilla treasury holds real Coins.");

            // The mercenary has no ParentA, unlike the kin below, so it counts as an unrelated
            // hire that must be paid. LastMealDay is set to today.
            Person mercenary = new Person
            {
                Name = "Treasury test mercenary",
                X = player.transform.position.x + 1f,
                Y = player.transform.position.y,
                Z = player.transform.position.z,
                LastMealDay = plugin.WorldDays
            };
            family.People.Add(mercenary);
            plugin.RefreshActors();
            FamilyActor hired = plugin.Actors[mercenary.Id];
            // Disabling the actor and its Brain stops their Unity updates, so only this script
            // moves the NPC and changes its orders.
            hired.enabled = false;
            hired.Brain.enabled = false;
            // With zero affection, Follow is expected to throw InvalidOperationException. The
            // order and the treasury total must both stay as they were.
            mercenary.Affection = 0;
            string oldOrder = mercenary.Order;
            int before = Coins(chest.GetInventory());
            bool refused = false;
            try { plugin.Select(mercenary); plugin.SetOrder("Follow", null); }
            catch (InvalidOperationException) { refused = true; }
            Check(refused && mercenary.Order == oldOrder
                && Coins(chest.GetInventory()) == before,
                "Disliked follower refuses without losing work or charging coins.");

            mercenary.Affection = 40;
            // Expected trace: the chest goes from 20 to 20 − WageTreasury.Daily and the private
            // wallet holds exactly Daily.
            WageTreasury.EnsureHire(mercenary, null);
            Check(Coins(chest.GetInventory()) == 20 - WageTreasury.Daily
                && hired.PersonalCoins == WageTreasury.Daily,
                "Hiring transfers exact native Coins from treasury to private wallet.");
            Check(hired.PersonalInventory.GetAllItems()
                .Single(i => FamilyGear.PrefabName(i) == "Coins")
                .m_customData["economy.fixture"] == "treasury-coins",
                "Wages retain native coin metadata.");
            // A second hire on the same day must leave the chest at 20 − Daily.
            WageTreasury.EnsureHire(mercenary, null);
            Check(Coins(chest.GetInventory()) == 20 - WageTreasury.Daily,
                "Repeated follow request does not charge twice for a paid day.");

            // ParentA ties this person to the active family member, and hiring family is expected
            // to charge nothing.
            Person kin = new Person
            {
                Name = "Gold test family miner",
                ParentA = family.ActiveId,
                WorkPriority = "GoldMiner",
                WorkChoiceSet = true,
                X = player.transform.position.x + 2f,
                Y = player.transform.position.y,
                Z = player.transform.position.z,
                LastMealDay = plugin.WorldDays
            };
            family.People.Add(kin);
            plugin.RefreshActors();
            FamilyActor miner = plugin.Actors[kin.Id];
            miner.enabled = false;
            miner.Brain.enabled = false;

            kin.Affection = 40; mercenary.Affection = 40;
            WageTreasury.EnsureHire(kin, null);
            Check(Coins(chest.GetInventory()) == 20 - WageTreasury.Daily,
                "Family follows without a coin charge.");
            // Emptying the wallet and then filling it with eight 50-Stone stacks leaves no room
            // for coins. It also makes PersonalCoins 0 for the next check.
            hired.PersonalInventory.RemoveAll();
            for (int i = 0; i < 8; i++)
                Check(hired.PersonalInventory.AddItem(FamilyGear.Build(
                    new PackItem { Prefab = "Stone", Stack = 50 })),
                    "Fill private inventory slot " + i);
            // HireUntil equal to today makes the hire due again, so EnsureHire tries to renew it.
            // The wage cannot be stored, so it is expected to throw and leave the treasury
            // untouched.
            mercenary.HireUntil = plugin.WorldDays;
            int treasuryBefore = Coins(chest.GetInventory());
            bool unpaid = false;
            try { WageTreasury.EnsureHire(mercenary, null); }
            catch (InvalidOperationException) { unpaid = true; }
            Check(unpaid && Coins(chest.GetInventory()) == treasuryBefore
                && hired.PersonalCoins == 0,
                "Full private inventory refuses wages without spending treasury Coins.");
            mercenary.Order = "Follow";
            // After two seconds the failed renewal is expected to have turned the forced "Follow"
            // order back into "Home".
            yield return new WaitForSeconds(2f);
            Check(mercenary.Order == "Home",
                "Unpaid follower stops following when renewal fails.");

            GameObject rockPrefab = NativeFixture.Require<GameObject>(
                ZNetScene.instance.GetPrefab("Dynasties_GoldRock"),
                "Golden Boulder prefab");
            Check(rockPrefab != null,
                "Golden boulder prefab registered.");
            // The boulder must have exactly one resource requirement, 1000 Stone. Single throws if
            // there are zero or several.
            Check(System.Linq.Enumerable.Single(
                rockPrefab.GetComponent<Piece>().m_resources)
                    .m_resItem.name == "Stone"
                && System.Linq.Enumerable.Single(
                    rockPrefab.GetComponent<Piece>().m_resources)
                    .m_amount == 1000,
                "Golden boulder has configured massive native Stone cost.");
            GameObject rockObj = UnityEngine.Object.Instantiate(rockPrefab,
                player.transform.position + new Vector3(8f, 0f, 8f),
                Quaternion.identity);
            rockObj.GetComponent<Piece>()
                .SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            GoldRock rock = rockObj.GetComponent<GoldRock>();
            // The gold rock must not carry a MineRock or MineRock5 component, so mining it cannot
            // destroy it.
            Check(rockObj.GetComponent<MineRock>() == null
                && rockObj.GetComponent<MineRock5>() == null,
                "Ordinary destructible rock controller removed from infinite vein.");

            // This household gives the kin a home with a chest fixture. RepairPriorFixtures later
            // finds it by this name.
            HouseholdSite work = new HouseholdSite
            {
                Name = "Board family fixture",
                X = player.transform.position.x,
                Y = player.transform.position.y,
                Z = player.transform.position.z
            };
            work.Chest = new HomeFixture
            {
                Key = "economy.fixture." + work.Id
            };
            family.Homes.Add(work);
            kin.HouseholdId = work.Id;
            GameObject boardObj = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"),
                player.transform.position + Vector3.left * 2f,
                Quaternion.identity);
            boardObj.GetComponent<Piece>()
                .SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            SettlementBoard board = boardObj.GetComponent<SettlementBoard>();
            // Native visual fixtures are proximity scans. Reset the cache
            // before exercising the board and gold rock below.
            SceneIndex.Forget<SettlementBoard>();
            SceneIndex.Forget<GoldRock>();

            // This Coin funds the one-Coin reward of the contract posted next: one Coin delivered
            // into the treasury chest.
            player.GetInventory().AddItem(FamilyGear.Build(
                new PackItem { Prefab = "Coins", Stack = 1 }));
            VillageRequest treasuryContract = VillageRequestRuntime.Post(
                board, chest, "Coins", 1, "Coins", 1,
                "Delivery", null, 0f, false, 1, "Meadows", false);
            kin.Wear("Tool",
                "PickaxeAntler",
                1, "");
            miner.ApplyGear();
            Container onlyPack = NativeFixture.Require<Container>(
                miner.Pack,
                "gold miner cargo pack");
            // The pack is emptied so the coin check after mining sees exactly the Coin that mining
            // produced.
            onlyPack.GetInventory().RemoveAll();
            Vector3 strike = rock.WorkPoint(player.transform.position);
            // Place the worker between the boulder and the player.
            miner.transform.position = strike + (player.transform.position
                - strike).normalized;
            // The Rigidbody position is set too, so the physics body matches the moved transform.
            miner.GetComponent<Rigidbody>().position = miner.transform.position;
            ZDO ledger = rockObj.GetComponent<ZNetView>().GetZDO();
            // The stored work time is set one second below GoldRock.Seconds, so a single Mine call
            // is expected to cross the threshold, pay one Coin and leave the counter below Seconds
            // again.
            ledger.Set("gold.work", GoldRock.Seconds - 1f);
            // Before any board assignment, Mine must refuse even though the kin is a GoldMiner
            // holding a pickaxe.
            Check(!GoldRock.Mine(miner, rock),
                "Family also requires a board assignment for gold mining.");
            // The role is reset to General so the next check can show PlanRequest choosing
            // GoldMiner again by itself while it takes the posted contract.
            kin.WorkPriority = "General";
            Check(miner.PlanRequest() && treasuryContract.Worker == kin.Id
                && kin.WorkPriority == "GoldMiner",
                "Family autonomously picks board work and its role without a player job command.");
            Check(GoldRock.Mine(miner, rock),
                "NPC performs native pickaxe mining action.");
            Container minedPack = NativeFixture.Require<Container>(
                miner.Pack,
                "gold miner cargo pack");
            Check(Coins(minedPack.GetInventory()) == 1
                && ledger.GetFloat("gold.work", 0f)
                    < GoldRock.Seconds,
                "Sustained-labor threshold produces exactly one real Coin in work cargo.");
            // A second pickaxe hit in the same frame is sent straight to Damage. Both the coin
            // count and the stored work time must stay at their values after the first strike.
            float afterFirstStrike = ledger.GetFloat("gold.work", 0f);
            var duplicate = new HitData();
            duplicate.m_point = strike;
            duplicate.m_damage.m_pickaxe = 1f;
            duplicate.SetAttacker(miner.Body);
            rock.Damage(duplicate);
            Check(Coins(minedPack.GetInventory()) == 1
                && ledger.GetFloat("gold.work", 0f) == afterFirstStrike,
                "Same-frame repeated hits cannot create extra Coins.");
            // The miner is placed one unit from the chest for delivery. The treasury should end at
            // treasuryBefore + 1, because the kin's hire earlier charged nothing.
            miner.transform.position = chest.transform.position
                + Vector3.right;
            miner.GetComponent<Rigidbody>().position = miner.transform.position;
            Check(VillageRequestRuntime.Deliver(
                miner,
                treasuryContract,
                chest) == 1,
                "Family board delivery uses existing escrow ledger.");
            Check(Coins(minedPack.GetInventory()) == 0
                && Coins(chest.GetInventory()) == treasuryBefore + 1,
                "Gold miner physically delivers native coin cargo into treasury.");
            // The boulder object still exists and its counter is not negative, so the vein stays
            // usable.
            Check(ledger.GetFloat("gold.work", 0f) >= 0f
                && rockObj != null,
                "Golden boulder remains available after payout.");

            // Wallet and pack are emptied and saved, so the later checks can expect exactly 1 Coin
            // of cargo and exactly the 3-Coin reward in the wallet.
            hired.PersonalInventory.RemoveAll();
            NativeFixture.Require<Container>(hired.Pack,
                "hired worker cargo pack").GetInventory().RemoveAll();
            hired.SavePersonal();
            hired.SavePack();

            HouseholdSite hiredHome = new HouseholdSite
            {
                Name = "Economy fixture home",
                X = player.transform.position.x,
                Y = player.transform.position.y,
                Z = player.transform.position.z
            };
            hiredHome.Chest = new HomeFixture
            {
                Key = "economy.fixture." + hiredHome.Id
            };
            family.Homes.Add(hiredHome);
            mercenary.HouseholdId = hiredHome.Id;
            mercenary.WorkPriority = "GoldMiner";
            mercenary.WorkChoiceSet = true;
            mercenary.LastMealDay = plugin.WorldDays;
            // The mercenary gets a home, the GoldMiner role and a pickaxe, then stands at the same
            // strike spot the kin used.
            mercenary.Wear("Tool", "PickaxeAntler", 1, "");
            hired.ApplyGear();
            hired.transform.position = strike + (player.transform.position
                - strike).normalized;
            hired.GetComponent<Rigidbody>().position = hired.transform.position;
            yield return new WaitForSeconds(2f);
            // Without a funded contract for this worker, Mine must refuse.
            Check(!GoldRock.Mine(hired, rock),
                "Unrelated gold miner cannot work without a funded contract.");
            Check(!hired.AcceptsWorkPrefab(
                ZNetScene.instance.GetPrefab("Wood")),
                "Gold miner does not accept unrelated resource assignments.");
            GameObject hiredBoardObj = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"),
                player.transform.position + Vector3.right * 2f,
                Quaternion.identity);
            hiredBoardObj.GetComponent<Piece>()
                .SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            SettlementBoard board2 = hiredBoardObj.GetComponent<SettlementBoard>();
            // Native visual fixtures are proximity scans. Reset the cache
            // before exercising the board and gold rock below.
            SceneIndex.Forget<SettlementBoard>();
            SceneIndex.Forget<GoldRock>();
            // The player receives 3 Coins. Posting the next contract must move exactly those 3 out
            // of the player's inventory and into escrow.
            Check(player.GetInventory().AddItem(FamilyGear.Build(
                new PackItem { Prefab = "Coins", Stack = 3 })),
                "Player holds actual funded contract reward.");
            int playerCoinsBeforeContract = Coins(player.GetInventory());
            VillageRequest request = VillageRequestRuntime.Post(
                board2, chest, "Coins", 1, "Coins", 3,
                "Delivery", null, 0f, false, 1, "Meadows", false);
            Check(Coins(player.GetInventory())
                == playerCoinsBeforeContract - 3
                && request.Escrow.Sum(i => i.Stack) == 3,
                "Gold contract reserves real reward coins in existing escrow.");
            // The role is reset to General, as for the kin, so PlanRequest must both claim the
            // contract and set the role to GoldMiner.
            mercenary.WorkPriority = "General";
            Check(hired.PlanRequest() && request.Worker == mercenary.Id
                && mercenary.WorkPriority == "GoldMiner",
                "Unrelated settler autonomously accepts suitable funded board work.");
            string busyOrder = mercenary.Order;
            int treasuryDuringWork = Coins(chest.GetInventory());
            bool busyRefused = false;
            // While the contract is accepted, Follow must throw. The order, the request state
            // "Accepted" and the treasury total must all stay unchanged.
            try { plugin.Select(mercenary); plugin.SetOrder("Follow", null); }
            catch (InvalidOperationException) { busyRefused = true; }
            Check(busyRefused && mercenary.Order == busyOrder
                && request.State == "Accepted"
                && Coins(chest.GetInventory()) == treasuryDuringWork,
                "Busy contractor refuses following and keeps assignment and treasury intact.");
            // The counter is reset to just under the threshold so this worker's single Mine call
            // pays one Coin.
            ledger.Set("gold.work", GoldRock.Seconds - 1f);
            Check(GoldRock.Mine(hired, rock)
                && Coins(NativeFixture.Require<Container>(hired.Pack,
                    "hired worker cargo pack").GetInventory()) == 1,
                "Funded unrelated worker mines native coin cargo.");
            hired.transform.position = chest.transform.position
                + Vector3.right;
            hired.GetComponent<Rigidbody>().position = hired.transform.position;
            int treasuryBeforeContractPayment = Coins(chest.GetInventory());
            Check(VillageRequestRuntime.Deliver(
                hired,
                request,
                chest) == 1
                && Coins(chest.GetInventory())
                    == treasuryBeforeContractPayment + 1,
                "Contract gold is physically delivered through existing request ledger.");
            // The wallet was emptied earlier, so PersonalCoins == 3 means the whole escrowed
            // reward was paid out and escrow is left empty.
            Check(request.Paid == 3 && hired.PersonalCoins == 3
                && request.Escrow.Count == 0,
                "Completed gold contract pays reserved reward to worker without a following charge.");
            // With the contract finished, Follow must now succeed and charge one day's wage: the
            // treasury drops by exactly WageTreasury.Daily.
            int treasuryBeforeFollow = Coins(chest.GetInventory());
            plugin.Select(mercenary);
            Check(plugin.SetOrder("Follow", null)
                && mercenary.Order == "Follow"
                && Coins(chest.GetInventory())
                    == treasuryBeforeFollow - WageTreasury.Daily,
                "Friendly available NPC accepts following after finishing work and then receives wages.");

            var panel = plugin.GetComponent<FamilyPanel>();
            panel.OpenRequests(board2);
            Check(panel.LocalSession && plugin.Panel,
                "Board menu opens only at its native nearby object.");
            panel.SwitchPage("Companions");
            Check(panel.LocalSession,
                "World menu does not enter remote NPC controls.");
            Vector3 origin = player.transform.position;
            // Moving the player 100 units away must end the local session at once. An order sent
            // afterwards must throw and leave the order at "Follow".
            player.transform.position = origin + Vector3.right * 100f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            Check(!panel.LocalSession,
                "Walking away immediately invalidates world menu access.");
            bool remoteRefused = false;
            try { plugin.SetOrder("Home", null); }
            catch (InvalidOperationException) { remoteRefused = true; }
            Check(remoteRefused && mercenary.Order == "Follow",
                "Distant NPC commands are rejected without changing orders.");
            // The panel itself is expected to close within 0.2 seconds of leaving range.
            yield return new WaitForSeconds(0.2f);
            Check(!plugin.Panel,
                "World menu closes after leaving interaction range.");

            // State is captured before despawning. With the actor entry removed, RefreshActors
            // must spawn the follower again, within 8 units of the player's new position.
            hired.CaptureState();
            hired.Despawn();
            plugin.Actors.Remove(mercenary.Id);
            plugin.RefreshActors();
            FamilyActor respawnedFollower;
            Check(plugin.Actors.TryGetValue(mercenary.Id, out respawnedFollower)
                && respawnedFollower != null
                && Vector3.Distance(respawnedFollower.transform.position,
                    player.transform.position) < 8f,
                "An already-following NPC respawns beside the player after streaming out.");
            // The kin's stored position is still near the origin, about 100 units from the player,
            // so it must not have been pulled along.
            Check(Vector3.Distance(
                    new Vector3(kin.X, kin.Y, kin.Z),
                    player.transform.position) > 70f,
                "Non-followers are not recalled beside the player.");

            // The player returns to the origin and the follower is left, disabled, 100 units away.
            // TryFollowerCatchUp must report success and place it within 8 units of the origin.
            player.transform.position = origin;
            player.GetComponent<Rigidbody>().position = origin;
            respawnedFollower.enabled = false;
            respawnedFollower.Brain.enabled = false;
            respawnedFollower.transform.position = origin + Vector3.right * 100f;
            respawnedFollower.GetComponent<Rigidbody>().position =
                respawnedFollower.transform.position;
            Check(respawnedFollower.TryFollowerCatchUp()
                && Vector3.Distance(
                    respawnedFollower.transform.position,
                    origin) < 8f,
                "Loaded consenting follower teleports to catch up when far behind.");
            plugin.RefreshActors();

            GameObject altarObj = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Dynasties_SummonAltar"),
                origin + Vector3.back * 2f,
                Quaternion.identity);
            altarObj.GetComponent<Piece>()
                .SetCreator(player.GetPlayerID(), new Splatform.PlatformUserID());
            // Opening the altar must start a local session and show the panel without the hotkey.
            panel.OpenAltar(altarObj.GetComponent<SummonAltar>());
            Check(panel.LocalSession && plugin.Panel,
                "Altar opens local dynasty management without F6.");
            plugin.Panel = false;
            family.Validate();

            // Reaching this line means family.Validate() returned, so Check(true) only records the
            // PASS line before the final marker.
            Check(true, "Economy fixture family validates before character save.");
            File.AppendAllText(Report, "ECONOMY_NATIVE_PASSED\n");
        }
    }
}

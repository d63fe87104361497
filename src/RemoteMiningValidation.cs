/*
 * Runs an in-game coroutine that checks, in two process runs, that a family worker can mine a
 * finite native rock section while unloaded, deliver one item to a posted board request and be
 * paid exact escrow. In the first run it picks a qualifying MineRock prefab and builds a fixture
 * of rock, public chest, board and marker. It then compares one loaded pickaxe hit against remote
 * work, surveys and pins a single mining source, and checks effect-patch validation. Next it moves
 * the player 1800 metres away and polls until the request settles. It saves worker, request and
 * output ids in player custom data and quits, so the next run takes the restart branch, rechecks
 * the persisted results and quits again. Every step reports through Check, which appends PASS/FAIL
 * lines to a report file and throws on failure, ending the coroutine at the first failed step.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;

namespace ZalvaTor;

internal static class RemoteMiningValidation
{
    /// <summary>
    /// The report file sits in the game root and is only ever appended to, so lines from earlier
    /// runs stay ahead of the current run's lines.
    /// </summary>
    private static string Report
    {
        get
        {
            return Path.Combine(BepInEx.Paths.GameRootPath, "remote-mining-validation.txt");
        }
    }

    /// <summary>
    /// Records the outcome before throwing, so a failing step still leaves its FAIL line in the
    /// report even though the exception stops the coroutine.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok)
        {
            throw new InvalidOperationException(text);
        }
    }

    internal static IEnumerator Run()
    {
        // Without the isolated-test flag the coroutine ends at once, before any world or player
        // state is touched.
        if (!RemovedContentMigration.IsolatedTest)
        {
            yield break;
        }
        var plugin = DynastyPlugin.Instance;
        var family = plugin.Family;
        var player = Player.m_localPlayer;

        // Spawns a prefab on the ground below the given point and sets the local player as
        // creator, so the chest, board and marker count as that player's pieces.
        GameObject Place(string name, Vector3 at)
        {
            var placed = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab(name),
                AutonomousHousing.Ground(at),
                Quaternion.identity);
            placed.GetComponent<Piece>().SetCreator(
                player.GetPlayerID(),
                default(PlatformUserID));
            return placed;
        }

        // God and ghost mode, zero auto-pickup range, Stay orders and frozen actors keep the
        // player and existing residents from disturbing the fixture, picking up drops or moving
        // during the run.
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange = 0f;
        foreach (var resident in family.Residents)
        {
            resident.Order = "Stay";
        }
        foreach (var actor in plugin.Actors.Values)
        {
            actor.enabled = false;
            actor.Brain.enabled = false;
            actor.Body.enabled = false;
            actor.GetComponent<Rigidbody>().isKinematic = true;
        }
        // Time is pinned to midday and the night flag is forced off by reflection, so both runs
        // play out in daylight.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = .5f;
        AccessTools.Field(typeof(EnvMan), "s_isNight")
            .SetValue(null, false);

        // The worker id saved at the end of the first run selects the restart branch, which only
        // re-reads persisted state and checks it.
        if (player.m_customData.TryGetValue(
            "remote.mine.worker", out var saved))
        {
            var restored = family.People.Single(p => p.Id == saved);
            var restoredJob = family.Requests.Single(q =>
                q.Id == player.m_customData["remote.mine.request"]);
            var minedOutput = int.Parse(
                player.m_customData["remote.mine.output"]);
            Check(
                restoredJob.State == "Completed"
                && restoredJob.Delivered == 1
                && restoredJob.Paid == 2
                && restoredJob.Settled,
                "Finite native section extraction and exact payment survive restart");
            // Expected cargo is the four private items plus the rolled output minus the one
            // delivered item. For example, with 2 rolled the pack holds 4 + 2 - 1 = 5, and the two
            // Coins must sit in Personal.
            Check(
                restored.Pack.Where(i => i.Prefab == restoredJob.Item)
                    .Sum(i => i.Stack)
                == 4 + minedOutput - 1
                && restored.Personal
                    .Where(i => i.Prefab == "Coins")
                    .Sum(i => i.Stack) == 2,
                "Actual native surplus loot, protected earlier goods and two earned Coins survive restart");
            // Recover is run again in the fresh process and must report success, which shows the
            // earlier journal does not break a second recovery pass.
            Check(
                BoardTransferRecovery.Recover(),
                "Native mining journal recovery is idempotent after fresh-process restart");
            File.AppendAllText(
                Report,
                "REMOTE_MINING_RESTART_PASSED\n");
            Application.Quit();
            yield break;
        }

        var home = Settlement.Position(
            family.Homes.First(h => h.Starter));
        player.transform.position = home + Vector3.back * 8f;
        player.GetComponent<Rigidbody>().position =
            player.transform.position;
        Physics.SyncTransforms();
        // The 25 second wait after moving next to the starter home lets the area load before
        // actors are refreshed and the scene index is cleared.
        yield return new WaitForSeconds(25f);
        plugin.RefreshActors();
        SceneIndex.Clear();
        // Candidates must be standalone rocks that a tier 2 tool can mine. Their drop roll must be
        // guaranteed and bounded, all drops must be one item that is Stone or ore in stacks of 1
        // to 2, and they must have 1 to 128 areas, so a single section yields a small known
        // output.
        var comfortable = ZNetScene.instance.m_prefabs
            .Where(p =>
            {
                if(!p)
                {
                    return false;
                }
                var candidateRock = p.GetComponent<MineRock>();
                if(candidateRock is null
                    || p.GetComponent<Piece>()
                    || candidateRock.m_minToolTier > 2
                    || candidateRock.m_dropItems == null
                    || candidateRock.m_dropItems.m_dropChance < 1f
                    || candidateRock.m_dropItems.m_dropMin < 1
                    || candidateRock.m_dropItems.m_dropMax > 4
                    || candidateRock.m_dropItems.m_drops.Count == 0
                    || !candidateRock.m_dropItems.m_drops.All(d =>
                        d.m_item
                        && d.m_stackMin >= 1
                        && d.m_stackMax <= 2
                        && (d.m_item.name == "Stone"
                            || FamilyMining.OreLoot(d.m_item.name)))
                    || candidateRock.m_dropItems.m_drops
                        .Select(d => d.m_item.name)
                        .Distinct()
                        .Count() != 1
                    || RemoteMining.Areas(candidateRock).Length < 1
                    || RemoteMining.Areas(candidateRock).Length > 128)
                {
                    return false;
                }
                return true;
            })
            .OrderBy(p =>
                p.GetComponent<MineRock>().m_dropItems.m_drops[0].m_item.name
                    != "Stone" ? 1 : 0)
            .ThenBy(p => p.GetComponent<MineRock>().m_health)
            .FirstOrDefault();
        Check(
            comfortable,
            "Actual game supplies a supported finite legacy MineRock with native guaranteed resource drops");
        var rock = comfortable.GetComponent<MineRock>();
        var itemName = rock.m_dropItems.m_drops[0].m_item.name;
        // The site search retries every 2 seconds and fails the check once 45 real seconds have
        // passed.
        var fixtureDeadline = Time.realtimeSinceStartup + 45f;
        Vector3 sitePosition;
        while (!NativeWorkFixtureSite.Find(
            home,
            player.transform.position,
            out sitePosition))
        {
            Check(
                Time.realtimeSinceStartup < fixtureDeadline,
                "Find a clear connected native mining fixture layout");
            yield return new WaitForSeconds(2f);
        }
        // This instance is the real remote source. Its ZDO key is what the survey, the patch and
        // the final exhaustion check refer to.
        var source = UnityEngine.Object.Instantiate(
            comfortable,
            sitePosition,
            Quaternion.identity);
        yield return new WaitForSeconds(3f);

        var sourceZdo = source.GetComponent<ZNetView>().GetZDO();
        var sourceKey = BackgroundTimber.Identify(sourceZdo);
        var container = Place(
            "piece_chest_blackmetal",
            sitePosition + Vector3.left * 7f).GetComponent<Container>();
        container.m_privacy = Container.PrivacySetting.Public;
        var board = Place(
            "Dynasties_NoticeBoard",
            container.transform.position + Vector3.back * 3f)
            .GetComponent<SettlementBoard>();
        // The marker type follows the loot: rocks with ore drops get the ore marker, all others
        // the general mining marker.
        var orePlacement = rock.m_dropItems.m_drops.Any(d =>
            FamilyMining.OreLoot(d.m_item.name));
        Place(
            orePlacement
                ? "Dynasties_OreMarker"
                : "Dynasties_MiningMarker",
            sitePosition + Vector3.forward * 4f);
        var standing = AutonomousHousing.Ground(
            board.transform.position + Vector3.back * 2f);
        // The worker starts two metres behind the board with mealtime set far in the future, so
        // hunger should not interrupt the job. Stonecutter priority and the iron pickaxe make it
        // eligible for mining.
        var worker = new Person
        {
            Name = "Remote finite native miner",
            Age = 24f,
            Works = true,
            Order = "Home",
            WorkPriority = "Stonecutter",
            WorkChoiceSet = true,
            X = standing.x,
            Y = standing.y,
            Z = standing.z,
            LastMealDay = plugin.WorldDays + 100
        };
        worker.Wear("Tool", "PickaxeIron", 4);
        family.People.Add(worker);
        plugin.RefreshActors();
        var miner = plugin.Actors[worker.Id];
        miner.ApplyGear();
        // The actor is frozen right after gear is applied, and the pickaxe check that follows
        // confirms the Tool slot is already bound before updates stop.
        miner.enabled = false;
        miner.Brain.enabled = false;
        miner.Body.enabled = false;
        miner.GetComponent<Rigidbody>().isKinematic = true;
        var declaredPickaxe = FamilyMining.Pickaxe(miner);
        Check(
            declaredPickaxe != null
                && declaredPickaxe.m_durability > 0f,
            "Declared native Pickaxe is actually bound to the live Tool slot before actor updates are paused");
        // Four private items of the same resource carry a custom marker. The final metadata check
        // and the cargo arithmetic both count on these four staying apart from the mined output.
        var privateDrop = FamilyGear.Build(new PackItem
        {
            Prefab = itemName,
            Stack = 4
        });
        privateDrop.m_customData["remote.mine.private"] = "keep";
        Check(
            NativePropertyTransfer
                    .Insert(miner.Pack.GetInventory(), privateDrop)
                == 4,
            "Four real private resource items predate the funded extraction and retain metadata");
        miner.SavePack();
        // The two Coins must be in the player's inventory before posting, because the request
        // escrows its payment from them.
        Check(
            player.GetInventory().AddItem(FamilyGear.Build(new PackItem
            {
                Prefab = "Coins",
                Stack = 2
            })),
            "Two actual native Coins exist before extraction escrow");
        player.transform.position =
            board.transform.position + Vector3.back;
        player.GetComponent<Rigidbody>().position =
            player.transform.position;
        Physics.SyncTransforms();
        SceneIndex.Clear();
        // The request asks for one unit of the rock's item at the chosen chest and pays 2 Coins.
        // The same three numbers come back as Delivered, Paid and the minus one in the cargo
        // checks.
        var job = VillageRequestRuntime.Post(
            board,
            container,
            itemName,
            1,
            "Coins",
            2,
            "Delivery",
            null,
            0f,
            false,
            1,
            "Meadows",
            false);
        var mineBy = Time.realtimeSinceStartup + 45f;
        // Readiness is polled every 2 seconds for up to 45 seconds, and the last blocker text is
        // attached to the failure message.
        while (!RequestEmployment.CanAccept(miner, job, out var blocker))
        {
            Check(
                Time.realtimeSinceStartup < mineBy,
                "Native marked mining readiness can retry routes: " + blocker);
            yield return new WaitForSeconds(2f);
        }
        Check(
            RequestEmployment.Accept(miner, job, out var mineAcceptance),
            "Worker accepts the genuine marked native mining assignment: " + mineAcceptance);
        // A second clone eight metres away is the target for the loaded parity hit, so that hit
        // never damages the source section that remote work is meant to break.
        var targetClone = UnityEngine.Object.Instantiate(
            comfortable,
            AutonomousHousing.Ground(
                sitePosition + Vector3.right * 8f),
            Quaternion.identity);
        yield return new WaitForSeconds(3f);

        SceneIndex.Clear();
        var target = targetClone.GetComponentsInChildren<Collider>()
            .First(c => FamilyMining.Mineable(miner, c));
        var targetPoint = FamilyMining.WorkPoint(
            target,
            miner.transform.position);
        // The miner is placed 0.75 m from the work point on the horizontal side facing its current
        // position. If it already stands within about 0.03 m horizontally, it falls back to the
        // world back direction.
        var awayNormal = miner.transform.position - targetPoint;
        awayNormal.y = 0f;
        var parityPoint = targetPoint
            + (awayNormal.sqrMagnitude > .001f
                ? awayNormal.normalized
                : Vector3.back)
            * .75f;
        miner.transform.position = parityPoint;
        miner.GetComponent<Rigidbody>().position =
            parityPoint;
        Physics.SyncTransforms();
        var nativePick = FamilyMining.Pickaxe(miner);
        var durabilityBefore = nativePick.m_durability;
        // Expected cost of one hit is the item's use drain times the global durability rate. For
        // example, a drain of 1 at rate 1 takes durability from 100 to 99, checked within 0.001.
        var drain = nativePick.m_shared.m_useDurabilityDrain
            * Game.m_durabilityRate;
        Check(
            FamilyMining.Mine(miner, target),
            "Loaded native mining accepts the marked reachable parity collider");
        Check(
            Math.Abs(
                durabilityBefore - nativePick.m_durability - drain) < .001f,
            "One genuine loaded native hit charges exactly the same native Pickaxe use cost as remote work");
        Check(
            Cottage.WalkRoute(miner.transform.position, standing),
            "Parity worker can return to the surveyed fixture standing point");
        miner.transform.position = standing;
        miner.GetComponent<Rigidbody>().position = standing;
        Physics.SyncTransforms();
        SceneIndex.Clear();
        // Diagnostic only: for each collider of the source, it logs mineability, route, storage
        // room, chore eligibility and the capture result so survey failures can be read from the
        // report.
        foreach (var collider in source.GetComponentsInChildren<Collider>())
        {
            var probe = new RemoteJobSource
            {
                Key = sourceKey,
                Prefab = sourceZdo.GetPrefab(),
                Position = sourceZdo.GetPosition()
            };
            var point = FamilyMining.WorkPoint(
                collider,
                miner.transform.position);
            File.AppendAllText(
                Report,
                "SURVEY_TARGET collider=" + collider.name
                    + " mineable=" + FamilyMining.Mineable(miner, collider)
                    + " route=" + Cottage.WalkRoute(miner.transform.position, point)
                    + " storage=" + FamilyMining.StorageRoom(miner, collider)
                    + " chore=" + miner.CanTryChore("Mine", collider)
                    + " proof=" + RemoteMining.Capture(miner, collider, probe)
                    + " point=" + point
                    + " actor=" + miner.transform.position
                    + " prefab=" + comfortable.name
                    + "\n");
        }
        Check(
            RemoteJobs.Capture(miner, true),
            "Loaded worker surveys real native mining colliders and routes");
        var plan = RemoteJobs.Read(worker);
        File.AppendAllText(
            Report,
            "SURVEY_SOURCES target=" + sourceKey
                + " sources=" + string.Join(",", plan.Sources.Select(s => s.Kind + ":" + s.Key))
                + "\n");
        var mineSource = plan.Sources.FirstOrDefault(s =>
            s.Kind == "Mine" && s.Key == sourceKey);
        Check(
            mineSource != null,
            "Exact native finite section, collider order, marker, tier and pose are remembered");
        // The plan is cut down to the one matching source and written back to the worker before
        // persisting, so the remote job can only work this section.
        plan.Sources = plan.Sources
            .Where(s => ReferenceEquals(s, mineSource))
            .ToList();
        worker.RemoteJobState = RemoteTransactions.Json(plan);
        plugin.Persist();
        Check(
            mineSource.Mine != null
                && RemoteMining.Valid(
                    mineSource,
                    sourceZdo,
                    itemName,
                    player.GetPlayerID()),
            "Fixture restricts work to one genuinely surveyed native section without inventing another source");
        var effect = RemoteMining.ReadEffect(sourceZdo, rock);
        var sourceHealth = effect.Health[mineSource.Mine.Part];
        // The JSON round trip makes an independent copy of the effect, so editing the copy leaves
        // the preimage untouched.
        var damaged = JsonConvert.DeserializeObject<RemoteMineState>(
            RemoteTransactions.Json(effect));
        // Damage is capped at half the section's health, so the patch stays nonfatal. For example,
        // health 50 gives damage 1 and health 1 gives damage 0.5.
        var damage = Math.Min(1f, sourceHealth / 2f);
        damaged.Health[mineSource.Mine.Part] -= damage;
        var patch = new RemotePatch
        {
            Key = sourceKey,
            Prefab = mineSource.Prefab,
            Part = mineSource.Mine.Part,
            Field = "mine",
            Before = RemoteTransactions.Json(effect),
            After = RemoteTransactions.Json(damaged)
        };
        patch.Floats["mine.damage"] = damage;
        RemoteMining.ValidateEffect(patch);
        Check(
            RemoteTransactions.Read(patch) == patch.Before,
            "Native mining effect validation preserves the complete actual preimage without changing world or property");
        var rejected = false;
        // Moving the copy by one metre stands for changed geometry, and ValidateEffect must throw
        // InvalidOperationException for it to count as rejected.
        damaged.Position += Vector3.right;
        patch.After = RemoteTransactions.Json(damaged);
        try
        {
            RemoteMining.ValidateEffect(patch);
        }
        catch (InvalidOperationException)
        {
            rejected = true;
        }
        Check(
            rejected,
            "Mining effect rejects changed geometry instead of reconstructing native hit areas");
        rejected = false;
        // An "absent" after-state with a nonfatal damage value must also be refused.
        patch.After = "absent";
        try
        {
            RemoteMining.ValidateEffect(patch);
        }
        catch (InvalidOperationException)
        {
            rejected = true;
        }
        Check(
            rejected,
            "A nonfatal native hit cannot delete its finite resource root");
        var ownedPickaxe = FamilyGear.Build(worker.Gear.Single(
            g => g.Prefab == "PickaxeIron"));
        var sourcePickaxe = ownedPickaxe.m_durability;
        var sourceDamage = new HitData
        {
            m_damage = new HitData.DamageTypes
            {
                m_pickaxe = ownedPickaxe.GetDamage().m_pickaxe
            }
        };
        sourceDamage.ApplyResistance(
            rock.m_damageModifiers,
            out _);
        // Hits needed is the section health divided by pickaxe damage after the rock's
        // resistances, rounded up. For example, health 60 at 25 per hit takes 3 hits, and the
        // expected total drain is three times the per-hit drain.
        var hitsToSource = (int)Math.Ceiling(
            sourceHealth / sourceDamage.GetTotalDamage());
        var sourceDrain = ownedPickaxe.m_shared.m_useDurabilityDrain
            * Game.m_durabilityRate * hitsToSource;
        var committed = 0;
        var rolled = 0;
        // The hook counts commits only for this worker, feeds each loot list to the recovery
        // recorder and adds up the rolled amount of the target item. It is cleared once polling
        // ends.
        RemoteJobs.MineSectionCommitted = (person, committedSource, loot) =>
        {
            if (person.Id != worker.Id)
            {
                return;
            }
            committed++;
            RemoteMiningRecoveryValidation.Record(
                worker,
                job,
                mineSource,
                loot);
            rolled += loot.Where(i => i.Prefab == itemName)
                .Sum(i => i.Stack);
            File.AppendAllText(
                Report,
                "NATIVE_ROLLED_LOOT " + RemoteTransactions.Json(loot) + "\n");
        };
        // Moving the player 1800 m away and 100 m up takes the worker outside the loaded area.
        // After 20 seconds its actor must no longer exist, so all further progress is remote.
        player.transform.position =
            standing + new Vector3(1800f, 100f, 0f);
        player.GetComponent<Rigidbody>().position =
            player.transform.position;
        Physics.SyncTransforms();
        plugin.RefreshActors();
        yield return new WaitForSeconds(20f);
        Check(
            !plugin.Actors.ContainsKey(worker.Id),
            "Native mining worker is genuinely unloaded at 1800 metres");
        // Status is polled every 3 seconds for up to 480 seconds. A timeout is not checked here
        // but surfaces as a failed settlement check below.
        var claimBy = Time.realtimeSinceStartup + 480f;
        while (!job.Settled
            && Time.realtimeSinceStartup < claimBy)
        {
            File.AppendAllText(
                Report,
                "MINE " + job.State + " " + job.Blocker
                + " plan=" + RemoteJobs.Read(worker)?.Status + "\n");
            yield return new WaitForSeconds(3f);
        }

        RemoteJobs.MineSectionCommitted = null;
        Check(
            job.State == "Completed"
                && job.Delivered == 1
                && job.Paid == 2
                && job.Settled,
            "Actual finite native section breaks, delivers one genuine output and pays exact escrow");
        Check(
            committed == 1
                && rolled >= 1
                && worker.Pack.Where(i => i.Prefab == itemName)
                    .Sum(i => i.Stack) == 4 + rolled - 1,
            "Only the one real native drop roll reaches worker cargo and surplus after delivery");
        var deletedRemote = BackgroundTimber.Resolve(sourceKey);
        // If the source ZDO no longer resolves, the rock must remove itself when destroyed and
        // every other section must already have been at zero in the snapshot. Otherwise this
        // section's stored health, defaulting to the rock's full health, must be at or below zero.
        Check(
            deletedRemote == null
                ? rock.m_removeWhenDestroyed
                    && effect.Health
                        .Where((_, index) =>
                            index != mineSource.Mine.Part)
                        .All(value => value <= 0f)
                : deletedRemote.GetFloat(
                    "Health" + mineSource.Mine.Part,
                    rock.GetHealth()) <= 0f,
            "Finite native section is exhausted and root removal occurs only for the actual final section");
        var remotePickaxe = FamilyGear.Build(worker.Gear.Single(
            g => g.Prefab == "PickaxeIron"));
        Check(
            Math.Abs(
                sourcePickaxe - remotePickaxe.m_durability
                    - sourceDrain) < .01f,
            "Owned Pickaxe loses exact native per-hit durability drain");
        // The pack is rebuilt into a 4 by 3 inventory so that the custom metadata on the original
        // private items can be read back.
        var privateInventory = RemoteCottages.Inventory(
                worker.Pack,
                4,
                3);
        Check(
            privateInventory.GetAllItems()
                .Where(i =>
                    FamilyGear.PrefabName(i) == itemName
                        && i.m_customData.TryGetValue(
                            "remote.mine.private",
                            out var keep)
                        && keep == "keep")
                .Sum(i => i.m_stack) == 4,
            "All earlier private resources retain original native metadata");
        // These keys are what the restart branch reads: the worker, the request and the rolled
        // output that feeds its cargo arithmetic.
        player.m_customData["remote.mine.worker"] = worker.Id;
        player.m_customData["remote.mine.request"] = job.Id;
        player.m_customData["remote.mine.output"] =
            rolled.ToString();
        plugin.Persist();
        NativeTransactionAcknowledgements.SaveBaseline();
        // After persisting and saving the acknowledgement baseline, a 5 second wait comes before
        // quitting, ahead of the restart run.
        yield return new WaitForSeconds(5f);
        File.AppendAllText(
            Report,
            "REMOTE_MINING_NATIVE_PASSED\n");
        Application.Quit();
    }
}

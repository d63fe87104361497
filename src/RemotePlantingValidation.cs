/*
 * Runs an in-game check of remote planting in two launches, writing PASS or FAIL lines to a report
 * file in the game root and stopping at the first failure. The first launch builds a chest, notice
 * board and farm, tills soil with the Cultivator's own terrain piece and posts a one-seed planting
 * job. It then moves the player 1800 m away so the worker unloads, waits for the background
 * planting, and returns so the loaded inspection can pay. The worker and request ids saved in the
 * player's custom data make the next launch take the restart branch, which re-checks the saved
 * state and quits.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor {
  /// <summary>
  /// Proof that remote planting is native inspection rather than premature terrain paint:
  /// real cultivated soil and seed, a 1800 m actual planting, an unloaded health gap, and a
  /// later loaded pass that inspects exactly one healthy native plant before paying.
  /// </summary>
  internal static class RemotePlantingValidation {
    static string Report => Path.Combine(Paths.GameRootPath, "remote-planting-validation.txt");

    /// <summary>
    /// Every result is appended before a failure throws, so the report keeps the failing step as
    /// its last line and the coroutine ends there.
    /// </summary>
    static void Check(bool ok, string text) {
      File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
      if (!ok) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Does nothing outside the isolated test, so normal sessions never reach the god-mode and time
    /// overrides below.
    /// </summary>
    internal static IEnumerator Run() {
      if (!RemovedContentMigration.IsolatedTest) yield break;
      DynastyPlugin p = DynastyPlugin.Instance;
      FamilyState f = p.Family;
      Player player = Player.m_localPlayer;
      player.SetGodMode(true);
      player.SetGhostMode(true);
      // Existing residents and actors are frozen, and the player cannot pick up items, so only the
      // new worker can touch the seeds and coins being counted.
      player.m_autoPickupRange = 0f;
      foreach (Person x in f.Residents) x.Order = "Stay";
      foreach (FamilyActor fixt in p.Actors.Values) {
        fixt.enabled = false;
        fixt.Brain.enabled = false;
        fixt.Body.enabled = false;
        fixt.GetComponent<Rigidbody>().isKinematic = true;
      }
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = 0.5f;
      AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);

      // Only a launch after a saved first run has this key; the expected numbers match what that
      // run set up: four private seeds, two coins paid, one unit delivered.
      if (player.m_customData.TryGetValue("remote.plant.worker", out var saved)) {
        Person q = f.People.Single(x => x.Id == saved);
        VillageRequest done = f.Requests.Single(r => r.Id == player.m_customData["remote.plant.request"]);
        Check(done.State == "Completed" && done.Delivered == 1 && done.Paid == 2 && done.Settled,
          "Native inspected planting and exact earned payment survive fresh-process restart");
        Check(q.Pack.Where(i => i.Prefab == done.Item).Sum(i => i.Stack) == 4
          && q.Personal.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 2,
          "Private earlier seeds and actual planting income survive restart");
        // Recover must report success a second time after restart, so replaying the journal cannot
        // change a settled job.
        Check(BoardTransferRecovery.Recover(), "Planting journal recovery is idempotent after restart");
        File.AppendAllText(Report, "REMOTE_PLANTING_RESTART_PASSED\n");
        Application.Quit();
        yield break;
      }

      Vector3 origin = Settlement.Position(f.Homes.First(h => h.Starter));
      player.transform.position = origin + Vector3.back * 10f;
      player.GetComponent<Rigidbody>().position = player.transform.position;
      Physics.SyncTransforms();
      yield return new WaitForSeconds(25f);
      p.RefreshActors();
      SceneIndex.Clear();

      void Move(Vector3 at) {
        player.transform.position = at;
        player.GetComponent<Rigidbody>().position = at;
        Physics.SyncTransforms();
      }

      GameObject Build(string prefab, Vector3 at) {
        GameObject made = UnityEngine.Object.Instantiate(
          ZNetScene.instance.GetPrefab(prefab), AutonomousHousing.Ground(at), Quaternion.identity);
        // Records the local player as creator of each built piece.
        made.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
        return made;
      }

      Container chest = Build("piece_chest_blackmetal", origin + new Vector3(-10f, 0f, -12f))
        .GetComponent<Container>();
      chest.m_privacy = Container.PrivacySetting.Public;
      SettlementBoard board = Build("Dynasties_NoticeBoard", chest.transform.position + Vector3.left * 3f)
        .GetComponent<SettlementBoard>();
      FarmMarker farm = Build("Dynasties_FoodFarm", origin + new Vector3(15f, 0f, -12f))
        .GetComponent<FarmMarker>();
      farm.Data.Set("farm.crop", 0);
      GameObject native = ZNetScene.instance.GetPrefab("Cultivator").GetComponent<ItemDrop>()
        .m_itemData.m_shared.m_buildPieces.m_pieces.First(piece => piece
          && piece.GetComponent<TerrainOp>()
          && piece.GetComponent<TerrainOp>().m_settings.m_paintType == TerrainModifier.PaintType.Cultivate);
      TerrainOp.Settings settings = native.GetComponent<TerrainOp>().m_settings;
      float original = settings.m_paintRadius;
      // Widens the paint radius for this one instantiation only; finally puts the original value
      // back even if Instantiate throws.
      settings.m_paintRadius = 7f;
      try { UnityEngine.Object.Instantiate(native, farm.transform.position, Quaternion.identity); }
      finally { settings.m_paintRadius = original; }
      yield return new WaitForSeconds(3f);
      SceneIndex.Clear();
      // At least one farm slot must pass the farming ground test on the soil just tilled.
      Check(farm.Slots().Any(s => FamilyFarming.Ground(farm, s, out _, out _)),
        "Actual native cultivated slot has valid dry soil, crop biome and spacing");

      Vector3 site = AutonomousHousing.Ground(board.transform.position + Vector3.back * 2f);
      Person worker = new Person {
        Name = "Remote surveyed native planter",
        Age = 24f,
        Works = true,
        Order = "Home",
        X = site.x,
        Y = site.y,
        Z = site.z,
        LastMealDay = p.WorldDays + 100d
      };
      worker.Wear("Tool", "Cultivator", 1);
      f.People.Add(worker);
      p.RefreshActors();
      FamilyActor actor = p.Actors[worker.Id];
      actor.ApplyGear();
      // The actor is paused only after ApplyGear, and the tool check below runs on the live Tool
      // slot.
      actor.enabled = false;
      actor.Brain.enabled = false;
      actor.Body.enabled = false;
      actor.GetComponent<Rigidbody>().isKinematic = true;
      ItemDrop.ItemData tool = FamilyEquipment.EnsureTool(actor, FamilyFarming.IsCultivator);
      Check(tool != null && FamilyFarming.IsCultivator(tool) && tool.m_durability > 0f,
        "Declared native Cultivator is actually present and usable in the live Tool slot before actor updates are paused");
      ItemDrop.ItemData privateSeeds = FamilyGear.Build(new PackItem { Prefab = "CarrotSeeds", Stack = 4 });
      // A custom data tag marks these seeds so they are told apart from the one supply seed in the
      // chest.
      privateSeeds.m_customData["remote.plant.private"] = "keep";
      Check(NativePropertyTransfer.Insert(actor.Pack.GetInventory(), privateSeeds) == 4,
        "Four native private seeds exist before work and retain their metadata");
      actor.SavePack();
      Check(NativePropertyTransfer.Insert(chest.GetInventory(), FamilyGear.Build(
        new PackItem { Prefab = "CarrotSeeds", Stack = 1 })) == 1,
        "One actual extra seed is present in the funded supply chest");
      Check(((Humanoid)player).GetInventory().AddItem(FamilyGear.Build(
        new PackItem { Prefab = "Coins", Stack = 2 })), "Two actual native reward Coins exist before escrow");
      Move(board.transform.position + Vector3.back);
      SceneIndex.Clear();
      // Posts a job asking for one CarrotSeeds and offering two Coins, which the later checks
      // expect to see held in escrow and then paid.
      VillageRequest job = VillageRequestRuntime.Post(board, chest, "CarrotSeeds", 1, "Coins", 2,
        "Plant", Settlement.Fixture(farm), 0f, false, 1, "Meadows");

      float deadline = Time.realtimeSinceStartup + 45f;
      // Polls every 2 s; once 45 s have passed, Check throws with the last readiness reason.
      while (!RequestEmployment.CanAccept(actor, job, out string readiness)) {
        Check(Time.realtimeSinceStartup < deadline, "Native planting readiness can retry actual loaded routes: " + readiness);
        yield return new WaitForSeconds(2f);
      }
      Check(RequestEmployment.Accept(actor, job, out string reason), "Resident accepts the physically valid funded planting job: " + reason);
      Check(RemoteJobs.Capture(actor, true) && RemoteJobs.Read(worker).Plant != null,
        "Loaded survey records exact native soil, crop, marker, biome, spacing and routes");
      RemotePlantPlan plan = RemoteJobs.Read(worker).Plant;
      // Durability, the chest's identity and the chest's size are taken now, while loaded, because
      // the chest and actor are gone after the move.
      float tillBefore = FamilyGear.Build(worker.Gear.Single(g => g.Prefab == "Cultivator")).m_durability;
      string supply = BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO());
      int supplyW = chest.GetInventory().GetWidth(), supplyH = chest.GetInventory().GetHeight();

      // 1800 m across and 100 m up puts the player far enough that the next check can require the
      // worker's actor to be gone.
      Move(site + new Vector3(1800f, 100f, 0f));
      p.RefreshActors();
      yield return new WaitForSeconds(20f);
      Check(!p.Actors.ContainsKey(worker.Id), "Native planting worker is actually unloaded at 1800 metres");
      deadline = Time.realtimeSinceStartup + 180f;
      // Logs the job's blocker every 3 s; this loop does not fail by itself, so a timeout shows up
      // as the failed Planted check below.
      while (string.IsNullOrEmpty(RemoteJobs.Read(worker)?.Plant?.Planted)
          && Time.realtimeSinceStartup < deadline) {
        File.AppendAllText(Report, "PLANT " + job.Blocker + "\n");
        yield return new WaitForSeconds(3f);
      }
      plan = RemoteJobs.Read(worker).Plant;
      Check(plan.Planted != "" && BackgroundTimber.Resolve(plan.Planted) != null,
        "Remote finite labor creates one actual native planted ZDO");
      List<ZDO> nearby = new List<ZDO>();
      // Collects the ZDOs in sectors around the planted point's zone; exactly one of them may
      // carry this job's id in its built tag.
      ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(plan.Point),
        new SimulationDistance(1, 0, true), nearby, null);
      Check(nearby.Count(z => z.GetString("dynasties.board.built", "") == job.Id) == 1,
        "Exactly one native planted effect exists for the funded unit");
      // The chest is rebuilt from its saved identity and size: the one supplied seed must be gone
      // while the worker's four private seeds remain.
      Check(VillageRequestRuntime.Count(RemoteCottages.Container(
        BackgroundTimber.Resolve(supply), supplyW, supplyH), "CarrotSeeds") == 0
        && worker.Pack.Where(i => i.Prefab == "CarrotSeeds").Sum(i => i.Stack) == 4,
        "Remote planting consumes exactly the supplied seed and preserves all private seeds");
      // While unloaded, planting is not enough: the job stays Accepted, nothing is delivered or
      // paid, and both coins remain in escrow.
      Check(job.State == "Accepted" && job.Delivered == 0 && job.Paid == 0
        && job.Escrow.Sum(i => i.Stack) == 2,
        "Unloaded health is not assumed: actual payment stays escrowed pending native inspection");
      // Exactly 0.2 durability, within 0.001, must have been taken from the Cultivator.
      Check(Mathf.Abs(tillBefore - FamilyGear.Build(worker.Gear
        .Single(g => g.Prefab == "Cultivator")).m_durability - .2f) < .001f,
        "Exactly one native Cultivator wear cost is charged");

      // Returning 5 m from the crop reloads the worker; the actor is frozen and placed on the
      // crop's point before the health update.
      Move(plan.Point + Vector3.back * 5f);
      yield return new WaitForSeconds(25f);
      p.RefreshActors();
      SceneIndex.Clear();
      actor = p.Actors[worker.Id];
      actor.enabled = false;
      actor.Brain.enabled = false;
      actor.Body.enabled = false;
      actor.GetComponent<Rigidbody>().isKinematic = true;
      actor.transform.position = plan.Point;
      actor.GetComponent<Rigidbody>().position = plan.Point;
      Physics.SyncTransforms();
      ZDO planted = BackgroundTimber.Resolve(plan.Planted);
      Plant crop = ZNetScene.instance.FindInstance(planted.m_uid).GetComponent<Plant>();
      crop.UpdateHealth(20);
      File.AppendAllText(Report, "HANDOVER state=" + job.State + " paid=" + job.Paid
        + " remembered=" + worker.RemoteJobState
        + " native=" + plan.Planted + " health=" + crop.GetStatus() + "\n");
      // The handover may already have completed or still be pending; both routes are accepted
      // here, and the payment checks below demand completion.
      Check(job.State == "Completed" || RemotePlanting.Pending(actor, job),
        "Loaded handover either already completed ordinary native inspection or routes through pending inspection");
      // Completion is confirmed three ways: a healthy crop, a completed-job counter of 1 on the
      // target's ZDO, and the four private seeds still in the pack.
      Check(crop.GetStatus() == Plant.Status.Healthy
        && BoardJobs.Target(job).GetComponent<ZNetView>().GetZDO()
          .GetInt("board.completed." + job.Id, 0) == 1
        && actor.Pack.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == "CarrotSeeds")
          .Sum(i => i.m_stack) == 4,
        "Loaded inspection has a healthy actual crop, durable completion receipt and unchanged private seed reserve");
      Check(job.State == "Completed" && job.Delivered == 1 && job.Paid == 2 && job.Settled
        && actor.PersonalCoins == 2,
        "Actual single healthy native crop earns the reserved two Coins only after loaded inspection");
      // Pending is called again after settlement, and the coin count and number of tagged plants
      // must stay at 2 and 1.
      Check(!RemotePlanting.Pending(actor, job) && actor.PersonalCoins == 2
        && SceneIndex.Get<Plant>().Count(plant => plant && plant.GetComponent<ZNetView>()?.GetZDO()?
          .GetString("dynasties.board.built", "") == job.Id) == 1,
        "Repeated inspection cannot duplicate native crops or payment");
      actor.SavePack();
      actor.SavePersonal();
      worker.Order = "Stay";
      // These two keys make the next launch run the restart branch instead of the setup.
      player.m_customData["remote.plant.worker"] = worker.Id;
      player.m_customData["remote.plant.request"] = job.Id;
      p.Persist();
      NativeTransactionAcknowledgements.SaveBaseline();
      yield return new WaitForSeconds(5f);
      File.AppendAllText(Report, "REMOTE_PLANTING_NATIVE_PASSED\n");
      Application.Quit();
    }
  }

  /// <summary>Deliberately small deterministic policy surface for the native validation.</summary>
  internal static class RemotePlantRules {
    /// <summary>
    /// True only when the current biome equals the expected one and shares a bit with the allowed
    /// mask, both heights are finite, the ground stands at least 0.15 above water, and all three
    /// soil flags hold. For example, height 30.1 over water 30.0 fails because 30.1 &lt; 30.15.
    /// </summary>
    internal static bool Site(int expectedBiome, int currentBiome, int allowedBiome,
      float height, float water, bool cultivated, bool soilUnchanged, bool surroundingsUnchanged) {
      return expectedBiome == currentBiome && (currentBiome & allowedBiome) != 0
        && !float.IsNaN(height) && !float.IsInfinity(height)
        && !float.IsNaN(water) && !float.IsInfinity(water)
        && height >= water + .15f
        && cultivated && soilUnchanged && surroundingsUnchanged;
    }
    /// <summary>
    /// Settlement needs a loaded health check of one healthy plant with the right identity and
    /// exactly one native count; delivered must still be 0, so an already settled unit cannot be
    /// paid twice.
    /// </summary>
    internal static bool CanSettle(bool nativeExists, bool correctIdentity,
      bool loadedHealthChecked, bool healthy, int nativeCount, int delivered) {
      return nativeExists && correctIdentity && loadedHealthChecked && healthy
        && nativeCount == 1 && delivered == 0;
    }
  }
}

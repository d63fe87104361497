/*
 * Runs an isolated two-launch crash test for housing transfers, appending PASS or FAIL lines to a
 * report file in the game root. A first launch builds one scenario kind (a ground drop, a paid
 * anchor chest, or hearth fuel), writes it to a scenario file, runs the transfer through
 * BoardTransferRecovery, saves only the character or only the world, then idles. Launched again
 * with the recover flag, it reads the scenario back, runs recovery three times and checks after
 * each that the goods moved exactly once.
 */
namespace ZalvaTor;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
internal static class HousingTransferCrashValidation
{
  private sealed class State
  {
    /// <summary>
    /// Scenario shared between launches: the person and site ids, the target fixture key, the test
    /// kind, which save side was written, a random Mark tagging the tested items, and the center
    /// position.
    /// </summary>
    public string Person = "", Target = "", Site = "", Kind = "", Side = "", Mark = "";
    public float X, Y, Z;
  }
  private static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "housing-transfer-crash-validation.txt");
  private static string Scenario => Path.Combine(BepInEx.Paths.GameRootPath, "housing-transfer-crash-scenario.json");
  /// <summary>
  /// Each check is appended to the report before throwing, so a failure both stops the coroutine
  /// and leaves a FAIL line.
  /// </summary>
  private static void Check(bool ok, string why)
  { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n"); if (!ok) throw new InvalidOperationException(why); }
  private static void Verify(State s, FamilyActor a)
  {
    // Five Stone items marked "unrelated" are a control stack that must stay exactly one stack of
    // five through every step.
    Check(VillageRequestRuntime.Count(a.PersonalInventory, "Stone") == 5 && a.PersonalInventory.GetAllItems().Single(i => FamilyGear.PrefabName(i) == "Stone").m_customData["housing.crash"] == "unrelated", "Unrelated private property remains intact");
    int wood = VillageRequestRuntime.Count(a.PersonalInventory, "Wood");
    if (s.Kind == "ground")
    {
      // Ground case: all three Wood must sit in the worker's inventory carrying the scenario mark,
      // and no drop with the target key may still hold goods.
      Check(wood == 3 && a.PersonalInventory.GetAllItems().Where(i => FamilyGear.PrefabName(i) == "Wood").All(i => i.m_customData.TryGetValue("housing.crash", out string? m) && m == s.Mark), "Finite ground goods recover once with instance metadata");
      Check(!SceneIndex.Get<ItemDrop>().Any(d => d && Settlement.Key(d) == s.Target && d.m_itemData.m_stack > 0), "Ground source does not retain consumed goods");
    }
    else if (s.Kind == "anchor")
    {
      Piece[] seed = AutonomousHousing.SeedPieces(a.Person.HomeSite);
      // Anchor case: the marked Wood is all spent, exactly one seeded piece remains and it is part
      // 0, and the person's project is the scenario site.
      Check(wood == 0 && seed.Length == 1 && seed[0].GetComponent<ZNetView>().GetZDO().GetInt("dynasties.housing.part", -1) == 0 && a.Person.HomeProject == s.Site, "Paid bootstrap anchor and character project recover exactly once");
      Check(Settlement.Key(seed[0]) == s.Target && seed[0].GetComponent<Container>().GetInventory().NrOfItems() == 0, "Anchor identity and native inventory survive recovery");
    }
    else
    {
      // Fire case: fuel must be above zero and at most 5, since more than 5 would mean the five
      // Wood were credited twice.
      float fuel = SceneIndex.Get<Fireplace>().Single(f => f && Settlement.Key(f) == s.Target).GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
      Check(wood == 0 && fuel > 0 && fuel <= 5, "Personal firewood and native hearth funding recover once");
    }
  }
  internal static IEnumerator Run()
  {
    // Outside the isolated test mode the coroutine ends at once.
    if (!RemovedContentMigration.IsolatedTest) yield break;
    DynastyPlugin plugin = DynastyPlugin.Instance;
    FamilyState family = plugin.Family;
    Player player = Player.m_localPlayer;
    player.SetGodMode(true);
    player.SetGhostMode(true);
    // With auto-pickup range 0 the player cannot collect the test drop.
    player.m_autoPickupRange = 0;
    State? recovered = Environment.GetCommandLineArgs().Contains("-dynasties-housing-transfer-recover") ? JsonConvert.DeserializeObject<State>(File.ReadAllText(Scenario)) : null;
    // A fresh run places the scenario (12, 0, -12) from the home of the person whose id the player
    // stores as board worker; a recovery run reuses the saved center.
    Vector3 center = recovered != null ? new Vector3(recovered.X, recovered.Y, recovered.Z) : Settlement.Position(family.HomeOf(family.People.Single(p => p.Id == player.m_customData["board.services.worker"]))) + new Vector3(12, 0, -12);
    center = AutonomousHousing.Ground(center);
    player.transform.position = center + Vector3.back * 4f;
    player.GetComponent<Rigidbody>().position = player.transform.position;
    yield return new WaitForSeconds(20f);
    plugin.RefreshActors(); SceneIndex.Clear();
    foreach (FamilyActor actor in plugin.Actors.Values)
    {
      // Every actor is frozen and made kinematic so its own behavior cannot move goods during the
      // checks.
      actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false;
      actor.GetComponent<Rigidbody>().isKinematic = true;
    }
    if (recovered != null)
    {
      Check(plugin.Actors.TryGetValue(recovered.Person, out FamilyActor loaded), "Original native character loads");
      // Recovery runs twice in a row and once more after a persist and a new acknowledgement
      // baseline, each time expecting the same result, so an already applied transfer must never
      // be applied again.
      Check(BoardTransferRecovery.Recover(), "Split-save housing participant recovers");
      Verify(recovered, loaded);
      Check(BoardTransferRecovery.Recover(), "Repeated recovery succeeds");
      Verify(recovered, loaded);
      plugin.Persist();
      NativeTransactionAcknowledgements.SaveBaseline();
      yield return new WaitForSeconds(5f);
      Check(BoardTransferRecovery.Recover(), "Acknowledged housing receipts recover");
      Verify(recovered, loaded);
      WageLedger ledger = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), family.World, player.GetPlayerID(), "board").Load();
      // After that the board journal must be empty with its floor equal to its last sequence.
      Check(ledger.Entries.Count == 0 && ledger.Floor == ledger.Last, "Both native saves acknowledge housing compaction");
      File.AppendAllText(Report, "CASE_PASSED " + recovered.Kind + " " + recovered.Side + "\n");
      Application.Quit();
      yield break;
    }
    string[] kinds = ["ground", "anchor", "fire"];
    // First throws when no kind flag was passed on the command line.
    string kind = kinds.First(k => Environment.GetCommandLineArgs().Contains("-dynasties-housing-transfer-" + k));
    // Without the world-only flag the run saves only the character profile.
    string side = Environment.GetCommandLineArgs().Contains("-dynasties-housing-transfer-world-only") ? "world-only" : "character-only";
    Person person = new()
    {
      Name = "Housing crash " + kind, Age = 24, Works = false, Order = "Stay",
      X = center.x, Y = center.y, Z = center.z,
      LastMealDay = plugin.WorldDays + 50,
      HomeSite = new AutonomousHomeSite { X = center.x, Y = center.y, Z = center.z,
        OriginX = center.x, OriginY = center.y, OriginZ = center.z }
    };
    family.People.Add(person);
    plugin.RefreshActors(); FamilyActor worker = plugin.Actors[person.Id];
    worker.enabled = false; worker.Brain.enabled = false; worker.Body.enabled = false;
    worker.GetComponent<Rigidbody>().isKinematic = true;
    // Mark is a new random id per run, so only items from this scenario match it.
    State state = new() { Person = person.Id, Site = person.HomeSite.Id, Kind = kind, Side = side, Mark = Guid.NewGuid().ToString("N"), X = center.x, Y = center.y, Z = center.z };
    void Personal(string prefab, int count, string mark)
    {
      ItemDrop.ItemData item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = count })!;
      item.m_customData["housing.crash"] = mark;
      Check(NativePropertyTransfer.Insert(worker.PersonalInventory, item) == count, "Native private fixture inserted");
    }
    Personal("Stone", 5, "unrelated");
    Component target;
    if (kind == "ground")
    {
      // Ground case: a three-Wood drop one unit right of center, tagged with the mark and saved to
      // its ZDO.
      ItemDrop drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), center + Vector3.right, Quaternion.identity).GetComponent<ItemDrop>();
      drop.m_itemData.m_stack = 3; drop.m_itemData.m_customData["housing.crash"] = state.Mark; ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>().GetZDO());
      target = drop; state.Target = Settlement.Fixture(drop).Key;
    }
    else if (kind == "fire")
    {
      Personal("Wood", 5, state.Mark);
      GameObject hearth = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), AutonomousHousing.Ground(center + Vector3.right) + Vector3.up * .05f, Quaternion.identity);
      hearth.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default); Fireplace fire = hearth.GetComponent<Fireplace>();
      // The hearth starts at zero fuel so any fuel seen later comes from the transfer.
      fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f); target = fire; state.Target = Settlement.Fixture(fire).Key;
    }
    else
    {
      // Anchor case: ten marked Wood pay for the chest, and the target is a new id later written
      // as the chest's fixture key.
      Personal("Wood", 10, state.Mark); target = worker; state.Target = Guid.NewGuid().ToString("N");
    }
    // The worker and plugin are saved and the baseline is taken before the transaction, so only
    // the transaction itself differs between the two saves.
    SceneIndex.Clear(); worker.SavePersonal(); plugin.Persist();
    NativeTransactionAcknowledgements.SaveBaseline();
    // The scenario is on disk before the transfer runs, so the recovery launch can read it.
    File.WriteAllText(Scenario, JsonConvert.SerializeObject(state));
    Check(BoardTransferRecovery.Execute(worker, null, target, () =>
    {
      if (target is ItemDrop drop)
      {
        ItemDrop.ItemData added = drop.m_itemData.Clone();
        Check(NativePropertyTransfer.Insert(worker.PersonalInventory, added) == 3, "Actual native ground credit");
        drop.m_itemData.m_stack = 0; ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>().GetZDO()); HousingGroundTransfers.Visible(drop, false);
      }
      else if (target is Fireplace fire)
      {
        worker.PersonalInventory.RemoveItem(fire.m_fuelItem.m_itemData.m_shared.m_name, 5);
        fire.AddFuel(5);
      }
      else
      {
        AutonomousHousing.Spend(worker, AutonomousHousing.Costs("piece_chest_wood"));
        GameObject chest = AutonomousHousing.Spawn(person.HomeSite, 0, "piece_chest_wood", center, 0f);
        chest.GetComponent<ZNetView>().GetZDO().Set("dimensional.valheim.dynasties.home-fixture", state.Target);
        // The survey plan's floor sits 0.1 below center with half size 2; Configure writes it and
        // the owner onto the chest's ZDO.
        CottagePreparationPlan plan = new() { Version = 3, Project = state.Site, Floor = center.y - .1f, HalfSize = 2, EntranceX = -1, Front = -2 };
        AutonomousHousing.Configure(chest.GetComponent<ZNetView>().GetZDO(), person.HomeSite, person.Id, plan);
        person.HomeProject = state.Site;
      }
      worker.SavePersonal(); plugin.Persist(); return 1;
    }, false) == 1, "Native housing participant transaction executes");
    Verify(state, worker);
    plugin.Persist();
    // Only one of the two saves is written, leaving character and world disagreeing about the
    // transfer.
    if (side == "character-only") Game.instance.SavePlayerProfile(true, false);
    else ZNet.instance.Save(true, false, false);
    yield return new WaitForSeconds(10f);
    // After CRASH_READY the coroutine never finishes, so the process has to be stopped from
    // outside.
    File.AppendAllText(Report, "CRASH_READY " + kind + " " + side + "\n");
    while (true) yield return new WaitForSeconds(1f);
  }
}

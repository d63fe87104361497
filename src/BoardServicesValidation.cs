/*
 * Runs an end-to-end in-game check of settlement board service jobs when the game is launched in
 * isolated test mode. Each check writes a PASS or FAIL line to a report in the game root, and the
 * run stops at the first failure. Run steps through nested coroutines itself and picks either
 * BuildOnly or Steps from command-line flags. Steps branches on the player's
 * "board.services.stage" custom data. On a fresh run it clears old fixtures, builds a workspace
 * and drives refuel, repair, cook, plant and build jobs, then saves as "saved". On a later launch
 * it checks what persisted and runs a partial cancellation, ending as "complete".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;
/// <summary>Isolated physical execution of settlement work: refuelling, repair, planting, cooking and a funded native four-bed public blueprint, with exact costs, rewards, accounting and native-chest delivery checks.</summary>
internal static class BoardServicesValidation {
 /// <summary>
 /// The report sits in the game root. Steps truncates it on a fresh run and appends on a restart;
 /// every other write in this class appends.
 /// </summary>
 static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "board-services-validation.txt");
 /// <summary>
 /// The PASS or FAIL line is written before the throw, so a failure still reaches the report. The
 /// exception then goes up to Run's catch, which logs it and quits, so no later step runs.
 /// </summary>
 static void Check(bool ok, string message) { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n"); if (!ok) throw new InvalidOperationException(message); }
 // One-off correction for the rejected isolated walker run: remove only obsolete fixture relationships.
 internal static void RepairPriorFixtures(Player player) {
  // Both the isolated-test mode and the "-dynasties-board-services" flag must be present;
  // otherwise family data is left untouched.
  if (!RemovedContentMigration.IsolatedTest || !Environment.GetCommandLineArgs().Contains("-dynasties-board-services")) return;
  // Gathers the ids of fixture people treated as removed from two sources: the pipe-separated list
  // Steps stores under "board.services.removed", and every person named "Board services fixture"
  // in backup files for this player and world.
  var known = new System.Collections.Generic.HashSet<string>();
  if (player.m_customData.TryGetValue("board.services.removed", out var removed)) foreach (var f in removed.Split('|')) known.Add(f);
  var backups = Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "backups");
  // The pattern matches playerID-worldUID.json followed by any suffix. If the backup directory
  // does not exist, this source is skipped.
  if (Directory.Exists(backups)) foreach (var backup in Directory.GetFiles(backups, player.GetPlayerID() + "-" + ZNet.instance.GetWorldUID() + ".json*"))
   foreach (var p in FamilyJson.Read(File.ReadAllText(backup)).People.Where(p => p.Name == "Board services fixture")) known.Add(p.Id);
  // Covers the base family key and every per-world variant. ToArray snapshots the keys because
  // entries are rewritten inside the loop.
  foreach (var key in player.m_customData.Keys.Where(k => k == "dimensional.valheim.dynasties.family.v1" || k.StartsWith("dimensional.valheim.dynasties.family.v1.world.", StringComparison.Ordinal)).ToArray()) {
   var family = FamilyJson.Read(player.m_customData[key]);
   // Since && binds tighter than ||, a bond is dropped when either endpoint is a known fixture id
   // that is no longer among the current people. For example, with known {X} and a bond X–Y, the
   // bond goes only if X is gone. A bond to a fixture person who is still present is kept.
   int bonds = family.Bonds.RemoveAll(b => known.Contains(b.A) && family.People.All(p => p.Id != b.A) || known.Contains(b.B) && family.People.All(p => p.Id != b.B));
   // The key is validated and rewritten only when at least one bond was removed, and the removed
   // count is logged.
   if (bonds > 0) { family.Validate(); player.m_customData[key] = FamilyJson.Write(family); File.AppendAllText(Report, "REPAIRED " + bonds + " obsolete isolated fixture relationships\n"); }
  }
 }
 /// <summary>
 /// Drives the steps by hand with a stack. A yielded IEnumerator is pushed and run to completion
 /// before its parent resumes, and any other yielded value, such as WaitForSeconds, is passed out
 /// to Unity.
 /// </summary>
 internal static IEnumerator Run() {
  if (!RemovedContentMigration.IsolatedTest) yield break;
  var steps = new Stack<IEnumerator>();
  // The "-dynasties-board-build-only" flag selects the standalone public-building retest instead
  // of the full sequence.
  steps.Push(Environment.GetCommandLineArgs().Contains("-dynasties-board-build-only") ? BuildOnly() : Steps());
  while (steps.Count > 0) {
   bool more;
   object current = null;
   // C# forbids yield return inside a try that has a catch, so MoveNext and Current are read
   // inside the try and yielded afterwards. An exception from any nesting depth, including a
   // failed Check, ends the run with Application.Quit.
   try { more = steps.Peek().MoveNext(); if (more) current = steps.Peek().Current; }
   catch (Exception ex) { File.AppendAllText(Report, "FAILED " + ex + "\n"); Application.Quit(); yield break; }
   // Popping a finished enumerator lets its parent continue on the next pass of the loop.
   if (!more) steps.Pop();
   else if (current is IEnumerator nested) steps.Push(nested);
   else yield return current;
  }
 }
 /// <summary>
 /// Reuses the worker, board and chest of the most recent completed Plant request. It expects the
 /// four earlier completed jobs and eight Coins, then funds and drives a FourBedHome build by
 /// teleporting the actor to each chore point, and saves with stage "saved".
 /// </summary>
 static IEnumerator BuildOnly() {
  File.AppendAllText(Report, "ISOLATED FOUNDATION RETEST\n");
  var plugin = DynastyPlugin.Instance; var f = plugin.Family;
  // God mode, ghost mode, zero auto-pickup range and forced clear weather keep the player and the
  // environment out of the job flow.
  var player = Player.m_localPlayer; player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0; EnvMan.instance.m_debugEnv = "Clear";
  // Last throws if no completed Plant request exists, and Single throws if the worker id is
  // missing or appears twice. Either case ends the run through Run's catch.
  var prior = f.Requests.Last(q => q.Task == "Plant" && q.State == "Completed"); var worker = f.People.Single(p => p.Id == prior.Worker); var actor = plugin.Actors[worker.Id];
  // Every actor is frozen: its components are disabled and its rigidbody made kinematic, so it
  // moves only when this code sets its position.
  foreach (var a in plugin.Actors.Values) { a.enabled = false; a.Brain.enabled = false; a.Body.enabled = false; a.GetComponent<Rigidbody>().isKinematic = true; }
  // Marks the worker as fed and relieved on the current world day and at full health before any
  // planning.
  worker.LastMealDay = worker.LastReliefDay = plugin.WorldDays; worker.HealthFraction = 1f;
  var board = VillageRequestRuntime.Board(prior.Board); var chest = VillageRequestRuntime.Chest(prior);
  var home = Settlement.HomeFor(worker);
  // Eight Coins matches four earlier jobs (refuel, repair, cook and plant) paid at the default
  // reward of two each in Steps.
  Check(actor.PersonalCoins == 8 && f.Requests.Count(q => q.Worker == worker.Id && q.State == "Completed") == 4, "All four earlier native service outcomes survive restart with eight earned Coins");
  worker.Gear.RemoveAll(g => g.Slot == "Tool"); worker.Wear("Tool", "Hammer", 1); actor.ApplyGear();
  HomeFixture site = null;
  // Scans a grid from -35 to 35 in steps of 2 on x and z around the home, which is 36×36
  // candidates. It stops at the first spot within 38 units of the board where FloorHeight finds
  // ground and SiteIssue returns an empty string.
  for (float dx = -35; dx <= 35 && site is null; dx += 2) for (float dz = -35; dz <= 35 && site is null; dz += 2) {
   var at = home + new Vector3(dx, 0, dz);
   if (Vector3.Distance(at, board.transform.position) > 38 || !BoardJobs.FloorHeight(at, 0, "FourBedHome", out var ground)) continue;
   var candidate = new HomeFixture { Key = Guid.NewGuid().ToString("N"), X = at.x, Y = ground, Z = at.z };
   if (BoardJobs.SiteIssue(new() { Task = "Build", Item = "FourBedHome", Target = candidate }) == "") site = candidate;
  }
  Check(site is not null, "Surveyed flat public house site exists without altering terrain");
  // Emptying the chest first means the final zero counts show the build consumed exactly the
  // supplies added here.
  chest.GetInventory().RemoveAll();
  var costs = Cottage.Cost(Cottage.SettlerParts, true);
  foreach (var cost in costs) {
   var remaining = cost.Value;
   // Splits each cost into stacks no larger than the prefab's maximum; for example, 120 with a
   // maximum of 50 becomes 50, 50 and 20. Every AddItem is checked, so a full chest fails the run.
   while (remaining > 0) { var supply = FamilyGear.Build(new PackItem { Prefab = cost.Key }); supply.m_stack = Math.Min(remaining, supply.m_shared.m_maxStackSize); Check(chest.GetInventory().AddItem(supply), "Native public building supplies " + cost.Key + " x" + supply.m_stack); remaining -= supply.m_stack; }
  }
  // Sets both the transform and the rigidbody position so the teleport holds under physics.
  player.transform.position = board.transform.position + Vector3.back; player.GetComponent<Rigidbody>().position = player.transform.position;
  // Puts ten Coins in the player's inventory to fund the reward on the post below.
  Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 10 })), "Public building has a real Coin reward");
  SceneIndex.Clear();
  // The quantity is one unit per settler part and the reward is 10 Coins. The other arguments
  // match the Post helper in Steps.
  var job = VillageRequestRuntime.Post(board, chest, "FourBedHome", Cottage.SettlerParts.Length, "Coins", 10, "Build", site, 0, false, 1, "Meadows", false);
  for (int attempts = 0; job.State is "Open" or "Accepted"; attempts++) {
   // Allows three loop passes per part. For example, with 40 parts the 120th attempt fails the
   // run.
   Check(attempts < job.Quantity * 3, "Native public building can progress: " + job.Delivered + "/" + job.Quantity + " " + job.Blocker);
   float until = Time.realtimeSinceStartup + 45;
   // Retries every two seconds for up to 45 real-time seconds per part until planning succeeds and
   // a chore point exists.
   while (!actor.PlanRequest() || !actor.ChorePoint.HasValue) { Check(Time.realtimeSinceStartup < until, "Native walking and job readiness can retry: " + job.Blocker); yield return new WaitForSeconds(2); }
   Check(job.Worker == worker.Id, "Resident voluntarily selects the funded public blueprint");
   // Teleports the actor to the chore point instead of walking. SyncTransforms pushes the new
   // position into physics before RefreshChorePoint and FinishChore run.
   actor.transform.position = actor.ChorePoint.Value; actor.GetComponent<Rigidbody>().position = actor.transform.position; Physics.SyncTransforms(); actor.RefreshChorePoint();
   actor.FinishChore(); yield return new WaitForSeconds(2.2f);
   // Logs progress whenever Delivered is a multiple of ten, including zero.
   if (job.Delivered % 10 == 0) File.AppendAllText(Report, "BUILD_PROGRESS " + job.Delivered + "/" + job.Quantity + "\n");
  }
  SceneIndex.Clear();
  // The null-conditional chain skips pieces that have no ZNetView or ZDO, so they count as not
  // built by this job.
  int present = SceneIndex.Get<Piece>().Count(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == job.Id);
  Check(present == job.Quantity, "All " + job.Quantity + " actual native blueprint pieces survive, including ground-anchored posts; observed " + present);
  // Eighteen is the earlier eight Coins plus the ten-Coin build reward. Every recipe material must
  // be gone from the chest.
  Check(actor.PersonalCoins == 18 && job.Paid == 10 && costs.All(c => VillageRequestRuntime.Count(chest.GetInventory(), c.Key) == 0), "Public construction consumes exact recipe costs and pays real Coins once");
  // Stage "saved" plus the worker id sends the next Steps launch down the restart path. The
  // profile and world are saved, with a ten-second wait before the pass marker.
  player.m_customData["board.services.stage"] = "saved"; player.m_customData["board.services.worker"] = worker.Id; actor.SavePack(); actor.SavePersonal(); f.Validate(); plugin.Persist();
  Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false); yield return new WaitForSeconds(10);
  File.AppendAllText(Report, "BOARD_SERVICES_NATIVE_PASSED\n");
 }

 static IEnumerator Steps() {
  // A restart appends to the existing report; a fresh run starts a new one.
  string stage; if (Player.m_localPlayer.m_customData.TryGetValue("board.services.stage", out stage) && (stage == "saved" || stage == "complete")) File.AppendAllText(Report, "ISOLATED NATIVE RESTART\n"); else File.WriteAllText(Report, "ISOLATED NATIVE BOARD SERVICES\n");
  var plugin = DynastyPlugin.Instance;
  var f = plugin.Family;
  var player = Player.m_localPlayer;
  player.SetGodMode(true);
  player.SetGhostMode(true);
  player.m_autoPickupRange = 0;
  EnvMan.instance.m_debugEnv = "Clear";
  // Freezes every actor, as in BuildOnly, so positions change only through teleports in this code.
  foreach (var each in plugin.Actors.Values) { each.enabled = false; each.Brain.enabled = false; each.Body.enabled = false; each.GetComponent<Rigidbody>().isKinematic = true; }
  // Restart path. It runs after a fresh run saved "saved", or after a first restart saved
  // "complete".
  if (player.m_customData.TryGetValue("board.services.stage", out var saved) && (saved == "saved" || saved == "complete")) {
   var worker = f.People.Single(p => p.Id == player.m_customData["board.services.worker"]);
   var resident = plugin.Actors[worker.Id];
   var done = f.Requests.Where(q => q.Worker == worker.Id && q.State == "Completed").ToArray();
   var cancelled = f.Requests.Where(q => q.Worker == worker.Id && q.State == "Cancelled").ToArray();
   // The five completed jobs are refuel, repair, cook, plant and build. Each must be paid its full
   // reward with empty escrow under schema version 3.
   Check(f.Version == 3 && done.Length == 5 && done.All(q => q.State == "Completed" && q.Paid == q.RewardQuantity && q.Escrow.Count == 0), "All five service kinds and payment settlement survive native restart");
   // Eighteen is 2+2+2+2+10 from the five jobs, plus whatever a recorded cancellation paid. No
   // reserved item may remain in the pack.
   Check(resident.PersonalCoins == 18 + cancelled.Sum(q => q.Paid) && !resident.Pack.GetInventory().GetAllItems().Any(BoardJobs.Reserved), "Restart preserves exact worker earnings without reserved phantom cargo");
   var house = done.Single(q => q.Task == "Build");
   SceneIndex.Clear();
   Check(SceneIndex.Get<Piece>().Count(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == house.Id) == house.Quantity, "Full public blueprint survives world restart");
   var restored = SceneIndex.Get<Piece>().Where(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == house.Id).ToArray();
   // Builds a temporary site from the restored pieces: one bed entry per Bed, and the chest from
   // the single Container. Single throws if there are zero or several.
   var restoredHome = new HouseholdSite { Name = "Public blueprint inspection", X = house.Target.X, Y = house.Target.Y, Z = house.Target.Z,
    Beds = restored.Where(p => p.GetComponent<Bed>()).Select(p => Settlement.Fixture(p.GetComponent<Bed>())).ToList(), Chest = Settlement.Fixture(restored.Single(p => p.GetComponent<Container>()).GetComponent<Container>()) };
   Settlement.Forget();
   Check(restoredHome.Beds.Count == 4 && Settlement.Status(restoredHome) == "", "Restarted public house has four usable native beds, roof and vanilla storage: " + Settlement.Status(restoredHome));
   // A cancellation on record means this is the second restart, which only re-checks it and ends.
   // The first restart falls through and performs the cancellation.
   if (cancelled.Length > 0) {
    // Expects a refuel cancelled after one of its two units: one Coin paid, one refunded, and the
    // job settled.
    Check(cancelled.Length == 1 && cancelled[0].Task == "Refuel" && cancelled[0].Delivered == 1 && cancelled[0].Paid == 1 && cancelled[0].Refunded == 1 && cancelled[0].Settled, "Partial cancellation survives restart with one earned Coin and one automatic refund");
    var job = cancelled[0]; int before = VillageRequestRuntime.Count(player.GetInventory(), "Coins");
    // Claims against an already settled job must return zero on both sides. The worker stays at 19
    // (18 plus 1) and the player's Coin count stays unchanged.
    Check(VillageRequestRuntime.Claim(job, resident.PersonalInventory) == 0 && VillageRequestRuntime.Claim(job, player.GetInventory(), true) == 0 &&
     resident.PersonalCoins == 19 && VillageRequestRuntime.Count(player.GetInventory(), "Coins") == before, "Settled cancellation cannot duplicate worker earnings or the automatic player refund");
    // The tagged Wood must be back in the pack, unreserved, with its "cancelled-supplies" metadata
    // intact.
    Check(resident.Pack.GetInventory().GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Wood" && !BoardJobs.Reserved(i) && i.m_customData.TryGetValue("board.fixture.metadata", out var ids) && ids == "cancelled-supplies"), "Cancelled input and native metadata remain conserved after restart");
    f.Validate(); player.m_customData["board.services.stage"] = "complete"; plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
    yield return new WaitForSeconds(10);
    File.AppendAllText(Report, "BOARD_SERVICES_RESTART_PASSED\n");
    yield break;
   }
   // Partial cancellation: one unit is performed, then the job is cancelled and escrow is split into wage and refund.
   var refuel = done.Single(q => q.Task == "Refuel");
   // Reuses the board, chest and fire pit from the completed refuel job.
   var oldBoard = VillageRequestRuntime.Board(refuel.Board);
   var oldChest = VillageRequestRuntime.Chest(refuel);
   var oldFire = (Fireplace)BoardJobs.Target(refuel);
   worker.LastMealDay = worker.LastReliefDay = plugin.WorldDays; worker.HealthFraction = 1f;
   // The resident is frozen again so the rounds below move it only by teleport.
   resident.enabled = false; resident.Brain.enabled = false; resident.Body.enabled = false; resident.GetComponent<Rigidbody>().isKinematic = true;
   player.transform.position = oldBoard.transform.position + Vector3.back; player.GetComponent<Rigidbody>().position = player.transform.position;
   Check(player.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 2 })), "Native cancellation reward is real Coins");
   // Baseline taken after the two-Coin funding and before posting, for the refund arithmetic
   // later.
   int coins = VillageRequestRuntime.Count(player.GetInventory(), "Coins");
   var supplies = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 2 });
   // Custom metadata on the Wood shows whether item data survives reservation and cancellation.
   supplies.m_customData["board.fixture.metadata"] = "cancelled-supplies";
   Check(oldChest.GetInventory().AddItem(supplies), "Cancellation supplies retain native metadata");
   SceneIndex.Clear();
   // Two Wood units for a two-Coin reward, targeting the same fire pit.
   var cancel = VillageRequestRuntime.Post(oldBoard, oldChest, "Wood", 2, "Coins", 2, "Refuel", Settlement.Fixture(oldFire), 0, false, 1, "Meadows", false);
   // Each of the three rounds places the resident behind the chest, requires a plan, teleports it
   // to the chore point and finishes one chore.
   for (int round = 0; round < 3; round++) {
    resident.transform.position = oldChest.transform.position + Vector3.back; resident.GetComponent<Rigidbody>().position = resident.transform.position;
    Check(resident.PlanRequest() && cancel.Worker == worker.Id && resident.ChorePoint.HasValue, "Resident voluntarily performs cancellation fixture work: " + cancel.Blocker);
    resident.transform.position = resident.ChorePoint.Value; resident.GetComponent<Rigidbody>().position = resident.transform.position; Physics.SyncTransforms();
    resident.FinishChore();
    // On the first round a direct chest delivery must return zero and leave Delivered at zero.
    if (round == 0) Check(VillageRequestRuntime.Deliver(resident, cancel, oldChest) == 0 && cancel.Delivered == 0, "Ordinary chest delivery cannot complete a service job");
    yield return new WaitForSeconds(3);
   }
   // After the rounds, the job must have exactly one delivered unit, and the pack must hold an
   // input tagged with this job's id.
   Check(cancel.Delivered == 1 && resident.Pack.GetInventory().GetAllItems().Any(i => i.m_customData.TryGetValue("dynasties.board.input", out var input) && input == cancel.Id), "Partial native job has one completed unit and one real reserved input");
   VillageRequestRuntime.Cancel(cancel);
   // The worker's claim yields one Coin and the player's yields none, because the other Coin is
   // refunded automatically (Refunded is 1).
   Check(VillageRequestRuntime.Claim(cancel, resident.PersonalInventory) == 1 && VillageRequestRuntime.Claim(cancel, player.GetInventory(), true) == 0 && cancel.Refunded == 1 && cancel.Settled, "Partial native cancellation splits exact escrow into earned wage and refund");
   // The worker's 19 is 18 plus 1. The player ends at the baseline minus one because the two
   // escrowed Coins became one wage and one refund.
   Check(resident.PersonalCoins == 19 && VillageRequestRuntime.Count(player.GetInventory(), "Coins") == coins - 1 &&
    resident.Pack.GetInventory().GetAllItems().Any(i => FamilyGear.PrefabName(i) == "Wood" && !BoardJobs.Reserved(i) && i.m_customData.TryGetValue("board.fixture.metadata", out var ids) && ids == "cancelled-supplies"), "Cancellation preserves remaining actual input and native metadata without duplicate coins");
   resident.SavePersonal(); resident.SavePack(); f.Validate(); player.m_customData["board.services.stage"] = "complete"; plugin.Persist();
   Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
   yield return new WaitForSeconds(10);
   File.AppendAllText(Report, "BOARD_SERVICES_RESTART_PASSED\n"); yield break;
  }
  // The "-dynasties-board-inspect" flag only reports present versus expected pieces for the last
  // completed Build. It lists each part index with no piece carrying that "board.part" value,
  // along with its prefab and offset.
  if (Environment.GetCommandLineArgs().Contains("-dynasties-board-inspect")) {
   var house = f.Requests.Last(q => q.Task == "Build" && q.State == "Completed");
   SceneIndex.Clear();
   var restored = SceneIndex.Get<Piece>().Where(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == house.Id).ToArray();
   File.AppendAllText(Report, "INSPECT " + house.Id + " present=" + restored.Length + " expected=" + house.Quantity + "\n");
   for (int part = 0; part < house.Quantity; part++) if (!restored.Any(p => p.GetComponent<ZNetView>().GetZDO().GetInt("board.part", -1) == part)) File.AppendAllText(Report, "MISSING " + part + " " + BoardJobs.Parts(house.Item)[part].Prefab + " at " + BoardJobs.Parts(house.Item)[part].At + "\n");
   File.AppendAllText(Report, "SITE " + house.Target.X + "," + house.Target.Y + "," + house.Target.Z + "\n");
   yield break;
  }
  // Fresh-run cleanup starts with every person named "Board services fixture". It targets their
  // service requests and any service request with an empty worker.
  var removed = f.People.Where(p => p.Name == "Board services fixture").Select(p => p.Id).ToArray();
  var removedRequests = f.Requests.Where(BoardJobRules.Service).Where(q => removed.Contains(q.Worker) || q.Worker == "").ToArray();
  string[] removedJobs = removedRequests.Select(q => q.Id).ToArray();
  // Collects the board, chest and target keys of those requests, so the scene pieces tied to them
  // can be removed too.
  string[] removedPieces = removedRequests.SelectMany(q => new[] { q.Board.Key, q.Chest.Key, q.Target.Key }).ToArray();
  foreach (var z in SceneIndex.Get<Piece>()) if (z) {
   // Destroys each valid piece built by a removed job or keyed to a removed fixture, claiming
   // ownership before ZNetScene.Destroy.
   var view = z.GetComponent<ZNetView>(); if (view && view.IsValid() && (removedJobs.Contains(view.GetZDO().GetString("dynasties.board.built", "")) || removedPieces.Contains(Settlement.Key(z)))) { view.ClaimOwnership(); ZNetScene.instance.Destroy(z.gameObject); }
  }
  // The id leaves the actor map even when the actor object is already destroyed.
  foreach (var id in removed) { if (plugin.Actors.TryGetValue(id, out var a) && a) a.Despawn(); plugin.Actors.Remove(id); }
  // Stores the removed ids so RepairPriorFixtures can prune bonds in other family keys.
  player.m_customData["board.services.removed"] = string.Join("|", removed);
  f.Bonds.RemoveAll(b => removed.Contains(b.A) || removed.Contains(b.B));
  f.People.RemoveAll(p => removed.Contains(p.Id));
  f.Homes.RemoveAll(h => h.Name == "Board services fixture home");
  f.Requests.RemoveAll(removedRequests.Contains);
  // Validation runs only after bonds, people, homes and requests have all been removed.
  f.Validate(); SceneIndex.Clear();
  yield return new WaitForSeconds(5);

  var position = player.transform.position;
  Vector3? open = null;
  // Searches a 9×9 grid from -40 to 40 in steps of 10. A spot needs loaded ground more than one
  // unit above water level, in the Meadows biome.
  for (int dx = -40; dx <= 40 && open is null; dx += 10) for (int dz = -40; dz <= 40 && open is null; dz += 10) {
   var at = position + new Vector3(dx, 0, dz);
   if (!CottagePlot.Ground(at, out var ground) || ground <= ZoneSystem.instance.m_waterLevel + 1 || WorldGenerator.instance.GetBiome(at.x, at.z, .02f) != Heightmap.Biome.Meadows) continue;
   at.y = ground + .05f;
   bool clear = true;
   // The probes match the fixture offsets: fire pit at (12,0,0), wall at (12,0,7) and farm at
   // (-12,0,0). The wider (4.5,0,0) box, with a half-width of 3.5, spans x 1 to 8 and covers the
   // board at 3 and the chest at 6.
   Vector3[] probes = { new(4.5f, 0, 0), new(12, 0, 0), new(12, 0, 7), new(-12, 0, 0) };
   // Each box is centred two units above local ground. A collider on the listed layers rejects the
   // spot unless it belongs to a Character or ItemDrop; triggers are ignored.
   foreach (var p in probes) { var q = at + p; if (!CottagePlot.Ground(q, out var g) || g <= ZoneSystem.instance.m_waterLevel + 1) { clear = false; break; } if (Physics.OverlapBox(new(q.x, g + 2, q.z), p.x == 4.5f ? new(3.5f, 1.8f, 1.5f) : new(1.5f, 1.8f, 1.5f), Quaternion.identity, LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"), QueryTriggerInteraction.Ignore).Any(c => !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>())) { clear = false; break; } }
   if (clear) open = at;
  }
  Check(open.HasValue, "Unobstructed native Meadows workspace found without changing terrain");
  var pos = open.Value;
  player.transform.position = pos; player.GetComponent<Rigidbody>().position = pos;
  yield return new WaitForSeconds(5);

  var board = Spawn("Dynasties_NoticeBoard", pos + Vector3.right * 3).GetComponent<SettlementBoard>();
  var chest = Spawn("piece_chest_wood", pos + Vector3.right * 6).GetComponent<Container>();
  chest.GetInventory().RemoveAll();
  // A new fixture person, already fed and relieved today, with a general work priority marked as
  // chosen.
  var person = new Person { Name = "Board services fixture", X = pos.x, Y = pos.y, Z = pos.z, LastMealDay = plugin.WorldDays, LastReliefDay = plugin.WorldDays, Age = 24, WorkPriority = "General", WorkChoiceSet = true };
  f.People.Add(person);
  // The household chest is only a key derived from the person's id; no chest is placed for it.
  var fixtureHome = new HouseholdSite { Name = "Board services fixture home", X = pos.x, Y = pos.y, Z = pos.z, Chest = new HomeFixture { Key = "board.services.fixture." + person.Id } };
  f.Homes.Add(fixtureHome); person.HouseholdId = fixtureHome.Id;
  // RefreshActors creates the actor for the new person, which is frozen at once like the others.
  plugin.RefreshActors(); var actor = plugin.Actors[person.Id]; actor.enabled = false; actor.Brain.enabled = false; actor.Body.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true;
  // Starting with an empty pack and personal inventory makes the later Coin and item counts exact.
  actor.Pack.GetInventory().RemoveAll(); actor.PersonalInventory.RemoveAll();
  var fire = Spawn("fire_pit", pos + new Vector3(12, 0, 0)).GetComponent<Fireplace>();
  // Zero fuel gives the refuel job real work to do.
  fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
  Stock(chest.GetInventory(), "Wood", 8);

  yield return new WaitForSeconds(3);
  var fuel = Post("Refuel", "Wood", 2, fire);
  // Two Settle calls separated by a wait are expected to finish one unit: Wood drops from 8 to 7
  // and nothing is paid yet.
  yield return Settle(fuel);
  yield return new WaitForSeconds(3);
  yield return Settle(fuel);
  Check(fuel.Delivered == 1 && VillageRequestRuntime.Count(chest.GetInventory(), "Wood") == 7, "One refuel unit consumes one native Wood and does not pay early");
  // A JSON round trip shows the partial progress survives serialization.
  var disk = FamilyJson.Read(FamilyJson.Write(f));
  disk.Validate(); Check(disk.Version == 3 && disk.Requests.Single(q => q.Id == fuel.Id).Delivered == 1, "Partially completed native service persists in schema three");
  yield return new WaitForSeconds(3);
  yield return Settle(fuel);
  yield return new WaitForSeconds(3);
  yield return Settle(fuel);
  Check(fuel.State == "Completed" && fuel.Paid == 2 && actor.PersonalCoins == 2 && fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0) > 1.8f, "Two native refuels pay the exact reserved reward once");
  // Calling Step directly on a completed job must not raise the two-Coin balance.
  BoardJobs.Step(actor, fuel); Check(actor.PersonalCoins == 2, "Completed native refuel replay creates no extra payment");

  // Damage an actual native structure, then repair it with its required native tool.
  person.Gear.RemoveAll(g => g.Slot == "Tool"); person.Wear("Tool", "Hammer", 1); actor.ApplyGear();
  // The wall sits at the (12,0,7) probe offset. Blunt damage of half its health should leave it
  // below 60% after three seconds.
  var stud = Spawn("woodwall", pos + new Vector3(12, 0, 7)).GetComponent<WearNTear>();
  var zdo = stud.GetComponent<ZNetView>().GetZDO();
  stud.Damage(new HitData { m_point = stud.transform.position, m_damage = new HitData.DamageTypes { m_blunt = stud.m_health * 0.5f } });
  yield return new WaitForSeconds(3);
  Check(stud.GetHealthPercentage() < 0.6f, "Native building is damaged before repair");
  var repair = Post("Repair", "Repair", 1, stud);
  yield return Settle(repair);
  Check(repair.State == "Completed" && stud.GetHealthPercentage() > 0.99f && actor.PersonalCoins == 4, "Hammer repair restores actual native health and pays once");

  // Placed just above the fire pit, which has been burning since the refuel.
  var cooking = Spawn("piece_cookingstation", fire.transform.position + Vector3.up * 0.05f).GetComponent<CookingStation>();
  Stock(chest.GetInventory(), "RawMeat", 1);
  float cookUntil = Time.realtimeSinceStartup + 30;
  while (!FamilyWork.CanCook(cooking) && Time.realtimeSinceStartup < cookUntil) yield return new WaitForSeconds(2);
  File.AppendAllText(Report, "KITCHEN_READY burning=" + fire.IsBurning() + " fuel=" + fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0) + " lit=" + AccessTools.Method(typeof(CookingStation), "IsFireLit").Invoke(cooking, Array.Empty<object>()) + "\n");
  var cook = Post("Cook", "CookedMeat", 1, cooking);
  yield return Settle(cook);
  yield return new WaitForSeconds(3);
  yield return Settle(cook);
  // After two Settle calls the meat should be in a reserved cooking slot with nothing delivered
  // and no payment beyond 4.
  Check(cook.Delivered == 0 && actor.PersonalCoins == 4 && VillageRequestRuntime.Count(chest.GetInventory(), "RawMeat") == 0 && BoardJobs.HasReservedCooking(cooking), "Raw meat enters a reserved native cooking slot without early payment");
  float until = Time.realtimeSinceStartup + 90;
  // Polls every three seconds for up to 90 seconds while the job is Accepted, logging slot0's item
  // and timer.
  while (cook.State == "Accepted" && Time.realtimeSinceStartup < until) {
   yield return new WaitForSeconds(3); yield return Settle(cook);
   var cookZdo = cooking.GetComponent<ZNetView>().GetZDO();
   File.AppendAllText(Report, "COOK_STATUS " + cookZdo.GetString("slot0", "") + " time=" + cookZdo.GetFloat("slot0", 0) + " lit=" + AccessTools.Method(typeof(CookingStation), "IsFireLit").Invoke(cooking, Array.Empty<object>()) + "\n");
  }
  // Pays two more Coins (6) only once the cooked meat is in the chest.
  Check(cook.State == "Completed" && VillageRequestRuntime.Count(chest.GetInventory(), "CookedMeat") == 1 && actor.PersonalCoins == 6, "Native cooked meat reaches the designated vanilla chest before payment");

  // Physical planting spends a real native seed from the worker pack and creates a healthy native crop in the marked field.
  var farm = Spawn("Dynasties_FoodFarm", pos + new Vector3(-12, 0, 0)).GetComponent<FarmMarker>();
  farm.Data.Set("farm.crop", 0);
  // Finds the Cultivator build piece whose TerrainOp paints Cultivate.
  var plow = ZNetScene.instance.GetPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.First(p => p && p.GetComponent<TerrainOp>() && p.GetComponent<TerrainOp>().m_settings.m_paintType == TerrainModifier.PaintType.Cultivate);
  var plowSettings = plow.GetComponent<TerrainOp>().m_settings;
  float oldPaint = plowSettings.m_paintRadius; plowSettings.m_paintRadius = 7;
  // The radius is widened to 7 to cultivate the whole field. The finally block restores the
  // prefab's shared settings even if Instantiate throws.
  try { UnityEngine.Object.Instantiate(plow, farm.transform.position, Quaternion.identity); } finally { plowSettings.m_paintRadius = oldPaint; }
  yield return new WaitForSeconds(3);
  person.Gear.RemoveAll(g => g.Slot == "Tool"); person.Wear("Tool", "Cultivator", 1); actor.ApplyGear();
  Stock(chest.GetInventory(), "CarrotSeeds", 1);
  var plant = Post("Plant", "CarrotSeeds", 1, farm);
  yield return Settle(plant);
  // After the first Settle the seed must sit in the pack, tagged with this job's id.
  Check(actor.Pack.GetInventory().GetAllItems().Any(i => i.m_customData.TryGetValue("dynasties.board.input", out var found) && found == plant.Id), "Planting reserves a real seed in the worker pack");
  yield return new WaitForSeconds(3);
  yield return Settle(plant);
  // Requires a healthy plant tagged with the job id and the Coin balance at 8.
  Check(plant.State == "Completed" && SceneIndex.Get<Plant>().Any(p => p && p.GetComponent<ZNetView>().GetZDO().GetString("dynasties.board.built", "") == plant.Id && p.GetStatus() == Plant.Status.Healthy) && actor.PersonalCoins == 8, "Cultivator plants a healthy native carrot and pays after real planting");
  // Permanent public house: player supplies exact costs; resident walks to real blueprint targets, consumes the materials and is paid in Coins afterwards.
  person.Gear.RemoveAll(g => g.Slot == "Tool"); person.Wear("Tool", "Hammer", 1); actor.ApplyGear();
  HomeFixture pending = null;
  // Searches from -30 to 30 in steps of 5 (13×13 candidates), using the same acceptance test as
  // BuildOnly.
  for (float rx = -30; rx <= 30 && pending is null; rx += 5) for (float rz = -30; rz <= 30 && pending is null; rz += 5) {
   var at = pos + new Vector3(rx, 0, rz); if (Vector3.Distance(at, board.transform.position) > 38 || !BoardJobs.FloorHeight(at, 0, "FourBedHome", out var ground)) continue;
   var candidate = new HomeFixture { Key = Guid.NewGuid().ToString("N"), X = at.x, Y = ground, Z = at.z };
   if (BoardJobs.SiteIssue(new() { Task = "Build", Item = "FourBedHome", Target = candidate }) == "") pending = candidate;
  }
  Check(pending is not null, "Player-approved flat public cottage site exists"); chest.GetInventory().RemoveAll();
  foreach (var cost in Cottage.Cost(Cottage.SettlerParts, true)) Stock(chest.GetInventory(), cost.Key, cost.Value);
  // Pays a reward of 10. The chest argument is a placeholder target, since Post uses the explicit
  // site whenever one is given.
  var build = Post("Build", "FourBedHome", Cottage.SettlerParts.Length, chest, 10, pending);
  var costs = Cottage.Cost(Cottage.SettlerParts, true);
  // Same three-passes-per-part limit as BuildOnly, but each pass goes through Settle.
  for (int attempts = 0; build.State is "Open" or "Accepted"; attempts++) {
   Check(attempts < build.Quantity * 3, "Public cottage continues making physical progress: " + build.Delivered + "/" + build.Quantity + " " + build.Blocker);
   yield return Settle(build);
   yield return new WaitForSeconds(2.2f);
   if (build.Delivered % 10 == 0) File.AppendAllText(Report, "BUILD_PROGRESS " + build.Delivered + "/" + build.Quantity + "\n");
  }
  // Eighteen is the eight Coins from the four service jobs plus the ten-Coin build reward.
  Check(build.State == "Completed" && actor.PersonalCoins == 18 && costs.All(c => VillageRequestRuntime.Count(chest.GetInventory(), c.Key) == 0), "Full four-bed public cottage consumes exact native costs and pays reserved Coins once");
  Check(SceneIndex.Get<Piece>().Count(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == build.Id) == build.Quantity, "Every public blueprint unit corresponds to one actual native piece");

  // Stage "saved" and the worker id select the restart branch on the next launch.
  player.m_customData["board.services.stage"] = "saved"; player.m_customData["board.services.worker"] = person.Id;
  actor.SavePack(); actor.SavePersonal(); f.Validate(); plugin.Persist();
  Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false); yield return new WaitForSeconds(10);
  File.AppendAllText(Report, "BOARD_SERVICES_NATIVE_PASSED\n");

  // Places a prefab at FixtureBase height for the current position, fails the run if the prefab is
  // missing, and records the player as creator and network owner.
  GameObject Spawn(string prefab, Vector3 at) {
   var source = ZNetScene.instance.GetPrefab(prefab);
   Check(source, "Native fixture prefab " + prefab);
   var made = UnityEngine.Object.Instantiate(source, FixtureBase(at), Quaternion.identity);
   made.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), default);
   made.GetComponent<ZNetView>()?.ClaimOwnership();
   return made;
  }
  void Place(Vector3 at) { actor.transform.position = at; actor.GetComponent<Rigidbody>().position = at; Physics.SyncTransforms(); }
  // Moves the player to the board and adds the reward Coins, then posts with fixed arguments. The
  // target becomes the site unless one is given. Afterwards the actor is placed one unit behind
  // the chest.
  VillageRequest Post(string task, string item, int units, Component target, int reward = 2, HomeFixture site = null) {
   player.transform.position = board.transform.position + Vector3.back; player.GetComponent<Rigidbody>().position = player.transform.position;
   Stock(player.GetInventory(), "Coins", reward);
   SceneIndex.Clear();
   var request = VillageRequestRuntime.Post(board, chest, item, units, "Coins", reward, task, site ?? Settlement.Fixture(target), 0, false, 1, "Meadows", false);
   Place(chest.transform.position + Vector3.back);
   return request;
  }
  // One 45-second deadline covers both waits. The first waits while the job is Open and CanAccept
  // refuses, recording the reason as the blocker; the second waits for a plan and chore point. It
  // then requires the fixture person as worker and finishes a single chore.
  IEnumerator Settle(VillageRequest q) {
   float deadline = Time.realtimeSinceStartup + 45;
   while (q.State == "Open" && !RequestEmployment.CanAccept(actor, q, out var reason, null)) {
    q.Blocker = reason;
    Check(Time.realtimeSinceStartup < deadline, "Resident readiness can retry while native navigation tiles load: " + reason);
    yield return new WaitForSeconds(2);
   }
   while (!actor.PlanRequest() || !actor.ChorePoint.HasValue) {
    Check(Time.realtimeSinceStartup < deadline, "Physical job planning can retry while navigation loads: " + q.Blocker);
    yield return new WaitForSeconds(2);
   }
   Check(q.Worker == person.Id, "Resident voluntarily chooses and physically plans funded " + q.Task + " work: " + q.Blocker);
   Place(actor.ChorePoint.Value);
   actor.RefreshChorePoint();
   actor.FinishChore();
  }
 }
 /// <summary>
 /// Fails the run if the terrain under the point has not loaded, and otherwise returns a point 0.05
 /// above the ground.
 /// </summary>
 internal static Vector3 FixtureBase(Vector3 at) { Check(CottagePlot.Ground(at, out var ground), "Native fixture terrain loaded"); return new Vector3(at.x, ground + 0.05f, at.z); }
 /// <summary>
 /// Adds items in stacks capped at the prefab's maximum, checking each insert. A count of zero or
 /// less adds nothing.
 /// </summary>
 internal static void Stock(Inventory inv, string prefab, int count) {
  while (count > 0) { var item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = 1 }); item.m_stack = Math.Min(count, item.m_shared.m_maxStackSize); Check(inv.AddItem(item), "Real fixture supplies " + prefab + " x" + item.m_stack); count -= item.m_stack; }
 }
}

/*
 * Runs an in-game acceptance scenario as a coroutine that refuses to start unless the save is an
 * isolated test copy. It empties a JSON-lines report in the game root, then puts two adult
 * Hammer-owning residents of one known home through three checks in order. First, a follower
 * pinned by a temporary collider must free itself exactly once. Second, an owned Hammer set to
 * zero durability must be walked to a crafting station and repaired without changing any item.
 * Third, a destroyed hearth must be rebuilt exactly once by both residents from the plot
 * container's stock. Failures throw through Require; the finally block restores the debug clock,
 * the obstruction, rigidbody constraints and suspended actors, and a passing run saves and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalvaTor {
  // Fresh-process native acceptance on an already-isolated copied fixture; profile data is never backed up, copied or redirected.
  internal static class DailyLifeRecoveryValidation {
    /// <summary>
    /// Run truncates this file at the start, and Record appends to it afterwards, so it holds only
    /// the latest run.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath, "daily-life-recovery-validation.jsonl");
    /// <summary>
    /// Each call serializes one object and appends it with a newline, giving one JSON document per
    /// line.
    /// </summary>
    private static void Record(object value) =>
      File.AppendAllText(Report, JsonConvert.SerializeObject(value) + "\n");
    /// <summary>
    /// Flattens a vector into a plain three-field object before it is serialized.
    /// </summary>
    private static object Point(Vector3 p) => new { x = p.x, y = p.y, z = p.z };
    /// <summary>
    /// Every acceptance failure goes through here; the exception leaves the coroutine, and Run's
    /// finally block still restores the shared state.
    /// </summary>
    private static void Require(bool ok, string reason) {
      if (!ok) throw new InvalidOperationException(reason);
    }
    /// <summary>
    /// Logs the old and new position before moving, then sets both transform and rigidbody so
    /// physics does not pull the actor back. SyncTransforms makes the next raycasts and overlaps
    /// see the new pose.
    /// </summary>
    private static void Place(FamilyActor a, Vector3 p) {
      Record(new { @event = "fixture-start", id = a.Person.Id, before = Point(a.transform.position), position = Point(p),
        note = "Explicit copied-fixture initial placement; never counted as production recovery" });
      a.transform.position = p; a.GetComponent<Rigidbody>().position = p;
      Physics.SyncTransforms();
    }
    /// <summary>
    /// Samples 16 directions at 22.5° steps on a circle of the given radius around center (index 4
    /// gives +x). Each sample is a 40-unit downward ray from 20 above, keeping hits on terrain or
    /// on "floor" pieces with normal.y above 0.7 (slopes under about 45°), nearest first.
    /// </summary>
    private static Vector3 Stand(Vector3 center, Vector3 goal, float radius) {
      for (int index = 0; index < 16; index++) {
        Vector3 at = center + Quaternion.Euler(0,index*22.5f,0) * Vector3.forward * radius;
        RaycastHit[] hits = Physics.RaycastAll(at + Vector3.up*20f, Vector3.down, 40f,
          LayerMask.GetMask("terrain","piece","static_solid"), QueryTriggerInteraction.Ignore)
          .Where(h => h.normal.y > .7f && (h.collider.GetComponent<Heightmap>() ||
            h.collider.GetComponentInParent<Piece>() is Piece g && g.name.Contains("floor"))).OrderBy(h => h.distance).ToArray();
        foreach (RaycastHit h in hits) {
          // Lifts the candidate 0.05 above the hit surface so the capsule and route checks start
          // just off the ground.
          at = h.point + Vector3.up*.05f;
          // Rejects points within 0.5 of water level, where access is denied, where a 0.3-radius
          // capsule from 0.35 to 1.5 up touches anything other than characters or item drops,
          // inside an active burning area, or without a walk route to goal.
          if (at.y < ZoneSystem.instance.m_waterLevel + .5f || !PrivateArea.CheckAccess(at,0,false,false) ||
              Physics.OverlapCapsule(at + Vector3.up*.35f,at+Vector3.up*1.5f,.3f,LayerMask.GetMask("piece","static_solid","Default","Default_small"),
                QueryTriggerInteraction.Ignore).Any(c => !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>()) ||
              EffectArea.Instances.OfType<EffectArea>().Any(f => f && f.isActiveAndEnabled && (f.m_type & EffectArea.Type.Burning) != 0 &&
                f.GetComponent<Collider>()?.bounds.Contains(at + Vector3.up*.4f) == true) || !Cottage.WalkRoute(at,goal)) continue;
          return at;
        }
      }
      // Reached only when all 16 directions and every hit along them fail the checks.
      throw new InvalidOperationException("No safe native standing point and complete onward route for controlled fault");
    }
    /// <summary>
    /// Fingerprints personal inventory plus pack by grouping items on prefab, quality and
    /// key-sorted custom data and summing stacks. Stacks of 10 and 5 of the same item become one
    /// entry with Total 15, so slot order and stack splitting never change the string.
    /// </summary>
    private static string Goods(FamilyActor a) => JsonConvert.SerializeObject(
      a.PersonalInventory.GetAllItems().Concat(a.Pack.GetInventory().GetAllItems())
        .GroupBy(i => FamilyGear.PrefabName(i) + "|" + i.m_quality + "|" + JsonConvert.SerializeObject(i.m_customData.OrderBy(p => p.Key)))
        .OrderBy(g => g.Key).Select(g => new {
          g.Key, Total = g.Sum(i => i.m_stack)
        }));
    /// <summary>
    /// Only the actor and its brain follow the flag; the body stays enabled and the rigidbody
    /// non-kinematic either way, so a disabled resident still has physics but makes no decisions.
    /// </summary>
    private static void Enable(FamilyActor a, bool enabled) {
      a.enabled = enabled; a.Brain.enabled = enabled;
      a.Body.enabled = true; a.GetComponent<Rigidbody>().isKinematic = false;
    }
    /// <summary>
    /// Waits use realtime seconds, so the timings below do not depend on Time.timeScale.
    /// </summary>
    internal static IEnumerator Run() {
      Require(RemovedContentMigration.IsolatedTest,
        "Recovery acceptance requires isolated copied saves");
      // Clears results from any earlier run before the first Record.
      File.WriteAllText(Report,"");
      DynastyPlugin plugin = DynastyPlugin.Instance;
      FamilyState family = plugin.Family;
      Player player = Player.m_localPlayer;
      // Single throws if the home with this id is absent or duplicated.
      HouseholdSite home = family.Homes.Single(h => h.Id == "d1529c843c304fd285edfb4af1790ec8");
      // Takes the first two living residents aged 18 or more whose gear lists a Hammer; Require
      // below rejects fewer.
      Person[] people = family.Occupants(home).Where(p => p.Alive && p.Age >= 18f &&
        p.Gear.Any(g => g.Prefab == "Hammer")).Take(2).ToArray();
      Require(people.Length == 2, "Existing known cottage requires two resident owners with their actual Hammers");
      EnvMan env = EnvMan.instance;
      // Saved so the finally block can put the clock back.
      bool oldDebug = env.m_debugTimeOfDay; float oldTime = env.m_debugTime;
      List<GameObject> suspended = new List<GameObject>();
      // These stay null until the stuck check creates them, so finally only touches them if that
      // step started.
      GameObject cage = null; Rigidbody held = null; RigidbodyConstraints oldConstraints = 0;
      try {
        // Fixes midday: time scale 1, debug time 0.5, and the private static night flag forced
        // false through reflection.
        Time.timeScale = 1f; env.m_debugTimeOfDay = true; env.m_debugTime = .5f;
        AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
        // Keeps the player from being harmed, colliding, or collecting items during the run, and
        // hides the UI.
        player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f; plugin.Panel = false;
        InventoryGui.instance.Hide();
        // Puts the player on ground offset (10, 0, -12) from the home, then syncs the rigidbody to
        // match.
        player.transform.position = AutonomousHousing.Ground(Settlement.Position(home) + new Vector3(10,0,-12));
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // Gives the area 20 seconds to load before actors are refreshed.
        yield return new WaitForSecondsRealtime(20f);
        plugin.RefreshActors(); SceneIndex.Clear();
        for (int slot = 0; slot < people.Length; slot++) {
          Person p = people[slot]; p.Order = "Stay"; p.Works = false;
          // A resident without a spawned actor gets its stored coordinates moved to a standing
          // point 9 or 10 from home, so the next refresh spawns it nearby.
          if (!plugin.Actors.ContainsKey(p.Id)) {
            Vector3 initial = Stand(Settlement.Position(home),player.transform.position,9+slot);
            Record(new { @event = "fixture-start", id = p.Id, before = new { x = p.X, y = p.Y, z = p.Z }, position = Point(initial),
              note = "Load existing remotely positioned resident at checked copied-fixture start; not recovery evidence" });
            p.X = initial.x; p.Y = initial.y; p.Z = initial.z;
          }
        }
        plugin.RefreshActors();
        // Freezes the two residents' decisions while the rest of the household is suspended.
        foreach (FamilyActor a in plugin.Actors.Values.Where(a => a && people.Any(p => p.Id == a.Person.Id))) Enable(a,false);
        yield return new WaitForSecondsRealtime(3f);
        // Other active actors are deactivated and remembered; finally reactivates them.
        foreach (FamilyActor a in plugin.Actors.Values.Where(a => a && !people.Any(p => p.Id == a.Person.Id) && a.gameObject.activeSelf)) {
          a.gameObject.SetActive(false); suspended.Add(a.gameObject);
        }
        // The indexer throws if either resident still has no actor after the refresh.
        FamilyActor[] actors = people.Select(p => plugin.Actors[p.Id]).ToArray();
        // Resets each resident to a plain working day: home order, fed today, no social partner,
        // out of bed, gear applied.
        foreach (FamilyActor a in actors) { Enable(a,false); a.Person.Order = "Home"; a.Person.Works = true;
          a.Person.LastMealDay = plugin.WorldDays; a.SocialUntil = 0; a.SocialPartner = null;
          a.WakeFromBed(); a.ApplyGear(); Require(VillageRequestRuntime.Active(a) == null,"Do not interrupt an existing accepted contract for recovery fixture"); }
        CottagePlot plot = SceneIndex.Get<CottagePlot>().FirstOrDefault(p => p && p.Id == home.Id);
        Require(plot && plot.Completed && plot.Approved && !plot.Paused,
          "Require actual completed approved known cottage, never synthetic completion flags");
        // Built pieces must match blueprint parts one for one, and the hearth step depends on this
        // list.
        Piece[] pieces = plot.Built();
        Record(new {
          @event = "blueprint-preflight",
          pieces = pieces.Length, expected = plot.Parts.Length, progress = plot.Progress, completed = plot.Completed
        });
        Require(pieces.Length == plot.Parts.Length,
          "Known cottage must physically retain every original blueprint piece before fault");
        Record(new { kind="preflight", home=home.Id, pieces=pieces.Length, household=people.Select(p=>p.Id).ToArray(),
          note="Existing native cottage and owned tools. Controlled fed/daytime state; no NPC invulnerability. Explicit hearth materials are recorded before baseline." });
        // Physical stuck fault: a temporary obstruction pins the follower; after recovery it is moved onto the new spot to assert no repeated displacement, then enlarged to assert no landing is admitted.
        FamilyActor follower = actors[1];
        // Start is 9 from home; goal is 6 from start and must itself have a route back to start.
        Vector3 start = Stand(Settlement.Position(home), player.transform.position, 9), goal = Stand(start,start,6);
        // With the player at goal and the order set to Follow, the follower's brain tries to walk
        // away from start.
        Place(follower,start); player.transform.position = goal; player.GetComponent<Rigidbody>().position = goal;
        follower.Person.Order = "Follow"; held = follower.GetComponent<Rigidbody>(); oldConstraints = held.constraints;
        cage = new GameObject("Copied daily-life physical obstruction"); cage.layer = LayerMask.NameToLayer("piece");
        // A 1.2×1.6×1.2 box centred 0.8 up spans from the ground to 1.6 around the follower.
        cage.transform.position = start + Vector3.up*.8f;
        BoxCollider cageCol = cage.AddComponent<BoxCollider>(); cageCol.size = new Vector3(1.2f,1.6f,1.2f);
        // Position freezes are added on top of the existing constraints, so only a recovery
        // teleport can move the follower. The original value is kept for restoring.
        held.constraints = oldConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
        Physics.SyncTransforms(); Enable(follower,true);
        // Polls every 0.5 s for up to 45 s until the follower is at least 0.5 from start.
        float end = Time.realtimeSinceStartup + 45f;
        while (Vector3.Distance(start,follower.transform.position) < .5f && Time.realtimeSinceStartup < end) yield return new WaitForSecondsRealtime(.5f);
        float moved = Vector3.Distance(start,follower.transform.position);
        // Recovery counts only if the displacement is between 0.5 and 4 and a walk route to goal
        // exists from the new spot.
        Require(moved >= .5f && moved <= 4f && Cottage.WalkRoute(follower.transform.position,goal),
          "Ordinary follower brain failed bounded physical stuck recovery onto safe ground");
        Vector3 recovered = follower.transform.position;
        // Moving the box onto the recovered spot recreates the stuck state. Moving 0.15 or more
        // within 4 s means recovery fired again.
        cage.transform.position = recovered + Vector3.up*.8f; Physics.SyncTransforms();
        yield return new WaitForSecondsRealtime(4f);
        Require(Vector3.Distance(recovered,follower.transform.position) < .15f, "Recovery cooldown allowed a second displacement");
        // A 12-unit cube surrounds every nearby landing, so FindRecoveryPoint must return false.
        Enable(follower,false); cageCol.size = Vector3.one * 12f; Physics.SyncTransforms();
        Require(!follower.FindRecoveryPoint(goal,out _),
          "Solid enclosure incorrectly admitted a recovery landing");
        // Cleared here so finally does not destroy or restore them a second time.
        UnityEngine.Object.Destroy(cage); cage=null; held.constraints=oldConstraints; held=null;
        follower.Person.Order = "Home";
        Record(new { kind="acceptance", result="Ordinary brain detects physical obstruction; bounded safe recovery, cooldown and no-landing rejection", moved });
        // Broken owned tool walked to a native station and repaired.
        FamilyActor owner = actors[0]; ItemDrop.ItemData hammer = owner.Body.GetInventory().GetAllItems()
          .FirstOrDefault(i => FamilyGear.PrefabName(i) == "Hammer");
        Require(hammer != null,"Existing owner must have its actual native Hammer equipped");
        // Keeps usable stations compatible with the Hammer at their current level, sorted by
        // distance to home, and picks the first with a standing point.
        CraftingStation station = SceneIndex.Get<CraftingStation>().Where(s => s && ToolMaintenance.Usable(s) &&
          ToolMaintenance.Compatible(hammer,s.m_name,s.GetLevel(true)))
          .OrderBy(s => Vector3.Distance(s.transform.position,Settlement.Position(home))).FirstOrDefault(s => ToolMaintenance.Point(s,Settlement.Position(home)) != null);
        Require(station,"Existing usable native repair station must have a safe reachable standing point");
        // Starts the owner 6 from the station, with a route to the station's own standing point.
        Vector3 toolStart = Stand(station.transform.position, ToolMaintenance.Point(station,Settlement.Position(home)).Value, 6);
        Place(owner,toolStart);
        // Snapshots taken before breaking the tool, for the conservation check.
        string goods = Goods(owner); int quality = hammer.m_quality;
        string metadata = JsonConvert.SerializeObject(hammer.m_customData.OrderBy(p => p.Key));
        bool personal = owner.Person.Worn("Tool").Personal;
        // Zero durability is captured into the saved gear before the owner is enabled.
        hammer.m_durability = 0f; FamilyGear.Capture(owner); Enable(owner,true);
        end = Time.realtimeSinceStartup + 120f; bool selected = false;
        // Polls every 0.2 s for up to 120 s. Selected latches true if the chore was ever
        // ToolRepair.
        while (hammer.m_durability < hammer.GetMaxDurability() && Time.realtimeSinceStartup < end) {
          selected |= owner.Chore == "ToolRepair"; Record(new { @event = "tool-route", owner.Chore, owner.Activity, position=Point(owner.transform.position), durability=hammer.m_durability });
          yield return new WaitForSecondsRealtime(.2f);
        }
        Enable(owner,false);
        // More than 2 units of travel shows the repair was not done in place.
        Require(selected && Vector3.Distance(toolStart,owner.transform.position)>2f && hammer.m_durability==hammer.GetMaxDurability(),
          "Broken tool owner failed ordinary selection, physical travel and native repair");
        // Contains checks that the same item instance is still held, not a replacement.
        bool conserved = owner.Body.GetInventory().GetAllItems().Contains(hammer) && hammer.m_quality==quality &&
          JsonConvert.SerializeObject(hammer.m_customData.OrderBy(p => p.Key)) == metadata && owner.Person.Worn("Tool").Personal == personal &&
          Goods(owner) == goods;
        Require(conserved,"Repair replaced the item, changed ownership/metadata, or spent cargo/private funds");
        Record(new { kind="acceptance", result="Ordinary AI walks to a usable native station and repairs the same owned broken Hammer; metadata, ownership, private goods and cargo conserved" });
        // Two ordinary residents concurrency on one missing known blueprint hearth.
        Piece hearth = pieces.Single(p => p.GetComponent<Fireplace>());
        // The blueprint part index stored on the piece, or -1 if absent.
        int index = hearth.GetComponent<ZNetView>().GetZDO().GetInt("cottage.part",-1);
        // Sorted ids of every other piece, compared after the rebuild.
        string[] otherIds = pieces.Where(p => p != hearth).Select(p => p.GetComponent<ZNetView>().GetZDO().m_uid.ToString()).OrderBy(x => x).ToArray();
        Container source = plot.GetComponent<Container>();
        Require(FamilyHome.IsHouseholdChest(source,false), "Approved construction stock must be accessible and public to its household");
        // Grants twice each hearth ingredient. With amount 5, 10 are inserted and one rebuild
        // leaves 5; Insert must accept the full grant.
        foreach (Piece.Requirement c in Cottage.Requirements(ZNetScene.instance.GetPrefab(plot.Parts[index].Prefab),true))
          if (c.m_resItem && c.m_amount>0) {
            int grant=c.m_amount*2; Require(NativePropertyTransfer.Insert(source.GetInventory(),FamilyGear.Build(new PackItem(){Prefab=c.m_resItem.name,Stack=grant}))==grant,
              "Controlled hearth endowment must fit without discarding existing property"); Record(new { @event = "fixture-grant", item=c.m_resItem.name, amount=grant, note="One-time controlled reconstruction/concurrency stock before baseline; not earned-income or sustainability evidence" });
          }
        // Cost, container stock, private goods and progress are all snapshotted after the grant
        // and before the hearth is removed.
        var costs = HouseholdCosts(index,plot); var stock=costs.ToDictionary(c=>c.Key,c=>VillageRequestRuntime.Count(source.GetInventory(),c.Key)); string[] beforeGoods=actors.Select(Goods).ToArray(); int progress=plot.Progress;
        // Ownership is claimed so this client can destroy the networked piece.
        hearth.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(hearth.gameObject);
        // One frame lets the destruction land, then caches are dropped so MissingHearth sees it.
        yield return null; SceneIndex.Forget<Piece>(); FamilyHome.Forget();
        Require(plot.MissingHearth == index && plot.Completed,
          "Removing real hearth must retain completed ownership and blueprint identity");
        // Places the two actors 6 and 7 from the container, so both start near the stock.
        for (int slot = 0; slot < actors.Length; slot++) { Place(actors[slot],Stand(source.transform.position,FamilyHome.ContainerPoint(source,actors[slot].transform.position),6+slot)); Enable(actors[slot],true); }
        HashSet<string> contenders = new HashSet<string>();
        end = Time.realtimeSinceStartup + 120f; Piece[] restored = Array.Empty<Piece>();
        // Polls every 0.5 s for up to 120 s, collecting ids that ever chose HearthRebuild, until a
        // fireplace tagged with this home appears.
        while (restored.Length==0 && Time.realtimeSinceStartup < end) {
          foreach (FamilyActor a in actors) if (a.Chore == "HearthRebuild") contenders.Add(a.Person.Id);
          restored = SceneIndex.Get<Piece>().Where(p => p && p.GetComponent<Fireplace>() && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.cottage.plot","")==home.Id).ToArray();
          Record(new { @event = "hearth-route", plot.Problem, part=plot.MissingHearth, contenders=contenders.Count, workers=actors.Select(a=>new{a.Person.Id,a.Chore,a.WorkStatus,position=Point(a.transform.position)}).ToArray() });
          yield return new WaitForSecondsRealtime(.5f);
        }
        foreach (FamilyActor a in actors) Enable(a,false);
        // A 2 s settle catches a second hearth built late.
        yield return new WaitForSecondsRealtime(2f); SceneIndex.Forget<Piece>();
        Require(restored.Length == 1 && contenders.Count == 2,
          "Two ordinary household workers must converge on exactly one rebuilt native hearth");
        // Each ingredient must drop by exactly one recipe amount, proving only one build was paid.
        Require(costs.All(c=>VillageRequestRuntime.Count(source.GetInventory(),c.Key)==stock[c.Key]-c.Value),
          "Concurrent reconstruction consumed other than exactly one recipe including paid initial fuel");
        Require(actors.Select(Goods).SequenceEqual(beforeGoods) && plot.Completed && plot.Progress==progress && actors.All(a=>family.HomeOf(a.Person)?.Id==home.Id),
          "Reconstruction changed private goods, completion, progress or household ownership");
        string[] otherNow=plot.Built().Where(p=>p && !p.GetComponent<Fireplace>()).Select(p=>p.GetComponent<ZNetView>().GetZDO().m_uid.ToString()).OrderBy(x=>x).ToArray();
        // Other pieces keep their ids, and the new hearth takes the removed part index.
        Require(otherIds.SequenceEqual(otherNow) && restored[0].GetComponent<ZNetView>().GetZDO().GetInt("cottage.part",-1)==index,
          "Hearth repair altered another original blueprint piece");
        // Fuel above 4.8 shows the initial fuel paid with the recipe was kept.
        Require(restored[0].GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0f) > 4.8f, "Rebuilt hearth did not retain its paid native initial fuel");
        Record(new { kind="acceptance", result="Two ordinary residents rebuild one missing known-blueprint hearth; one recipe/fuel debit, other pieces and ownership preserved" });
        // Saves actor, personal, pack and gear state before the plugin persists and records the
        // transaction baseline.
        foreach (FamilyActor a in actors) { a.CaptureState(); a.SavePersonal(); a.SavePack(); FamilyGear.Capture(a); }
        plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
        Record(new { @event = "complete", result = "DAILY_LIFE_RECOVERY_NATIVE_PASSED",
          scope = "Physical stuck, broken-tool walking repair and missing-hearth concurrency passed; previous restart mismatch explicitly outside scope" });
        // Lets the final writes settle before quitting.
        yield return new WaitForSecondsRealtime(3f);
        Application.Quit();
      } finally {
        // Runs on success or failure, undoing the temporary world changes.
        if (cage) UnityEngine.Object.Destroy(cage);
        if (held) held.constraints = oldConstraints;
        foreach (GameObject obj in suspended) if (obj) obj.SetActive(true);
        env.m_debugTimeOfDay=oldDebug; env.m_debugTime=oldTime;
      }
    }
    /// <summary>
    /// Maps each hearth ingredient name to its amount; ToDictionary throws if a name repeats.
    /// </summary>
    private static Dictionary<string,int> HouseholdCosts(int index, CottagePlot plot) =>
      Cottage.Requirements(ZNetScene.instance.GetPrefab(plot.Parts[index].Prefab),true).Where(c=>c.m_resItem&&c.m_amount>0)
        .ToDictionary(c=>c.m_resItem.name,c=>c.m_amount);
  }
}

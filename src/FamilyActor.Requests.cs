/*
 * Plans what an adult family worker does for village notice-board requests, and patches several
 * base-game character and bed methods for family residents. PlanRequest is the main entry point.
 * It first claims pay from this worker's finished requests, then picks or accepts a request. It
 * hands special, equipment, auto-built house and service jobs to their own planners, and otherwise
 * checks the delivery chest and chooses between hauling and gathering. PrepareNoticeHouse,
 * PlanNoticeVisit, PlanServiceOffer and TryToolMaintenance each either set a chore or return false
 * so the caller can try something else. Every planner communicates through the shared Chore,
 * ChorePoint, _choreTarget, WorkStatus and request Blocker values. The Harmony patches change
 * sleep, bed labels, death, damage, encumbrance, armor and enemy checks for characters that carry
 * a FamilyActor.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ZalvaTor;
public sealed partial class FamilyActor : MonoBehaviour
{
  private ItemDrop[] _nearLoot = Array.Empty<ItemDrop>();
  private Collider[] _bedColliders = Array.Empty<Collider>();
  public string Activity = "At home";
  private readonly List<PackItem> _unloadedCargo = new List<PackItem>();
  private bool _greeted = true;
  internal string SocialLine = "";
  internal string WorkStatus = "";
  private int _fuelWanted = 1;
  internal string TravelProblem = "";
  private readonly TravelProgress _travel = new TravelProgress();
  private readonly Dictionary<string, float> _deferredChores = new Dictionary<string, float>();
  private string _gatherPriority = "";
  internal string Chore = "";
  private string _foodPrefab = "";
  private string _islandRouteSource = "";
  private readonly TravelProgress _homeTravel = new TravelProgress();
  internal string CrowdBlockerId = "";
  private readonly List<PackItem> _unloadedPersonal = new List<PackItem>();
  private double _lastGatherMeal = -1;
  private readonly StuckRecoveryProgress _stuckRecovery = new StuckRecoveryProgress();
  /// <summary>
  /// Resolved once through AccessTools when the type initializes, so later reads of Humanoid's
  /// private blocking flag skip the name lookup.
  /// </summary>
  private static readonly FieldInfo BlockingField = AccessTools.Field(typeof(Humanoid), "m_blocking");
  private static readonly Vector3[] IslandExitPoints = new[]
  {
    new Vector3(-0.95F, 0.2F, -0.3F), new Vector3(-1.4F, 0.2F, -1.2F), new Vector3(-1.6F, 0.2F, -2F),
    new Vector3(-2F, 0.2F, -2F), new Vector3(-2F, 0.2F, -4.8F)
  };
  /// <summary>
  /// Static, so this cell map and the bucket list below are shared by every FamilyActor instance
  /// rather than kept per worker.
  /// </summary>
  private static readonly Dictionary<Vector2i, List<Character>> CrowdCells = new Dictionary<Vector2i, List<Character>>();
  private static readonly List<List<Character>> CrowdBuckets = new List<List<Character>>();
  /// <summary>
  /// Fixed list of ten work-priority names.
  /// </summary>
  internal static readonly string[] Priorities = new[] { "General", "Farmer", "Woodcutter", "Stonecutter", "Wood", "Stone", "Flint", "Forage", "Hunt", "GoldMiner" };
  string _supplyPrefab = "";
  string _farmInput = "";
  /// <summary>
  /// Returns true when this house request now has a chore or a blocker, which ends planning for
  /// this tick. Returns false when quantity is already delivered or every material cost is covered,
  /// so PlanRequest moves on to its board-job planning.
  /// </summary>
  internal bool PrepareNoticeHouse(VillageRequest q)
  {
    // Site selection runs before anything else. Without a site the worker idles with a blocker,
    // and the method still returns true.
    if (!NoticeWork.ChooseSite(q, transform.position)) { q.Blocker = WorkStatus = "Looking for flat, dry, clear land with a walking route near this board"; Chore = ""; ChorePoint = null; return true; }
    if (q.Delivered >= q.Quantity) return false;
    var chest = VillageRequestRuntime.Chest(q);
    if (!chest) { q.Blocker = WorkStatus = "House work pauses until its notice board is available"; return true; }
    foreach (var cost in NoticeWork.Costs(q))
    {
      int owned = Pack.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == cost.Key && NoticeWork.RecipeTag(i, BoardJobs.InputTag, q)).Sum(i => i.m_stack);
      int gathered = chest.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == cost.Key && NoticeStorage.Supply(i, q)).Sum(i => i.m_stack);
      // Units the worker carries as this request's board input and units already supplied to it in the
      // board chest both count against the cost.
      // Zero or below means this material is covered and the next one is checked.
      int need = cost.Value - owned - gathered;
      if (need <= 0) continue;
      q.BuildMaterial = cost.Key;
      // Baseline is the amount of this material recorded for the request. Fresh counts pack units
      // above that baseline and above the tagged units already counted as owned. Example: pack
      // holds 10, baseline 3, owned 2, so fresh is 5.
      int baseline = q.MaterialBaseline.Where(i => i.Prefab == cost.Key).Sum(i => i.Stack);
      int fresh = Math.Max(0, VillageRequestRuntime.Count(Pack.GetInventory(), cost.Key) - baseline - owned);
      if (fresh > 0)
      {
        // New material is handed over only within 2.1 units of the board chest; otherwise the
        // worker first walks there.
        if (Vector3.Distance(transform.position, chest.transform.position) > 2.1F) { TrySetChore("NoticeMaterial", chest); WorkStatus = "Bringing house materials to the board"; return true; }
        BoardTransferRecovery.Execute(this, q, chest, () => NoticeWork.Progress(q, chest.GetInventory(), Pack.GetInventory()), false);
        return true;
      }
      // A temporary request used only to find a source for the shortfall, capped at 1000 units. A
      // need of 1500 searches for 1000.
      var help = new VillageRequest { Board = q.Board, Chest = q.Chest, Item = cost.Key, Quantity = Math.Min(1000, need), State = "Open" };
      // Overwrites the person's stored work priority with the role for this material, and the
      // value persists after this call.
      Person.WorkPriority = RequestEmployment.Role(cost.Key);
      if (RequestReadiness.Source(this, help, out var source, out var kind, Person.WorkPriority) && source)
      {
        // Hunting targets the prey directly instead of going through TrySetChore.
        if (kind == "Hunt") { Brain.Prey = (Character)source; Chore = "Hunt"; ChorePoint = null; }
        else TrySetChore(kind, source);
        WorkStatus = "Gathering " + cost.Key + " for the paid house";
        return true;
      }
      q.Blocker = WorkStatus = "House needs reachable " + cost.Key + " and suitable tools. You can also supply it through the board."; Chore = ""; ChorePoint = null; return true;
    }
    // Reached only when every cost loop iteration hit continue, so the material and blocker are
    // cleared.
    q.BuildMaterial = ""; q.Blocker = ""; return false;
  }
  internal bool PlanNoticeVisit()
  {
    // Only a local, idle, working adult at home, with no house project and able to socialize, may
    // plan a board visit.
    var a = Plugin.Family; if (a == null || Plugin.Network.Networked || !LocalAuthority || !Pack || Pack.IsInUse() || Person.Age < 18 || Person.Candidate || Person.BuildingHome || Person.HomeSite != null || Person.Order != "Home" || !Person.Works || DepartureRules.Leaving(Person) || Recovering || !Brain.CanSocialize) return false;
    // An accepted request takes priority over visiting a board.
    if (a.Requests.Any(q => q.Worker == Person.Id && q.State == "Accepted")) return false;
    // First choice is a cancelled or completed contract whose cargo this worker still carries.
    // Second choice is a contract this person employs that has goods in storage.
    var q = a.Requests.FirstOrDefault(q => q.NoticeContract && q.Worker == Person.Id && q.State is "Cancelled" or "Completed" && Pack.GetInventory().GetAllItems().Any(i => NoticeWork.Cargo(i, q)))
     ?? a.Requests.FirstOrDefault(q => q.NoticeContract && q.Employer == Person.Id && NoticeStorage.HasGoods(q));
    var b = q == null ? null : VillageRequestRuntime.Board(q.Board);
    // A new funded post is considered only after the household-request timer has passed and while
    // this person has no unsettled non-equipment request.
    if (!b && a.PlayedSeconds >= Person.NextHouseholdRequest && !a.Requests.Any(q => q.Task != "Equipment" && q.Employer == Person.Id && !q.Settled))
    {
      // Posting needs means: more than 4 coins, or more than 4 raspberries or blueberries.
      bool provisions = PersonalCoins > 4 || VillageRequestRuntime.Count(PersonalInventory, "Raspberry") > 4 || VillageRequestRuntime.Count(PersonalInventory, "Blueberries") > 4;
      var pantry = provisions ? a.HomeOf(Person) : null;
      // Picks the nearest accessible board within work range of the home, and only when that home
      // lacks food or fuel.
      if (pantry != null && (HouseholdRequests.FoodNeed(pantry) > 0 || HouseholdRequests.FuelNeed(pantry) > 0))
      b = SceneIndex.Get<SettlementBoard>().Where(b => b && VillagePieceAccess.Allows(b) && PrivateArea.CheckAccess(b.transform.position)
       && Vector3.Distance(Settlement.Position(pantry), b.transform.position) <= Plugin.WorkRange)
       .OrderBy(b => Vector3.Distance(transform.position, b.transform.position)).FirstOrDefault();
    }
    // Skips the visit when the worker is already within 2.1 units of the board or no walking route
    // reaches it.
    if (!b || Vector3.Distance(transform.position, b.transform.position) <= 2.1F || !Cottage.WalkRoute(transform.position, b.transform.position)) return false;
    if (!TrySetChore("NoticePost", b.GetComponent<Container>())) return false;
    WorkStatus = q == null ? "Visiting the notice board to post a funded request" : "Collecting my notice-board deliveries";
    return true;
  }
  bool TryVillageDevelopment()
  {
    // Development needs both a target and a point. The status text is replaced only for
    // VillageBuild, and other tasks keep the previous status.
    var p = RemoteCottages.VillagePlan(this);
    if (!p.target) return false;
    if (p.at is not Vector3 point) return false;
    if (!TrySetChore(p.task, p.target)) return false;
    ChorePoint = point;
    WorkStatus = p.task == "VillageBuild" ? "Developing our village altar, board and future households" : WorkStatus;
    return true;
  }
  internal bool PlanServiceOffer()
  {
    // An offer chore already under way is kept while its target still exists, bypassing the timer.
    if (Chore == "OfferService" && _choreTarget) return true;
    if (Time.time < _nextServiceOfferCheck) return false;
    // The timer advances before the Wanted check, so a negative answer also waits 60 seconds
    // before the next try.
    _nextServiceOfferCheck = Time.time + 60F;
    if (!ServiceOfferRuntime.Wanted(this)) return false;
    var home = Settlement.HomeFor(Person);
    // Nearest accessible board within work range of home that has a walking route to its container
    // point.
    var board = SceneIndex.Get<SettlementBoard>().Where(b => b && VillagePieceAccess.Allows(b) && PrivateArea.CheckAccess(b.transform.position) && Vector3.Distance(home, b.transform.position) <= Plugin.WorkRange)
      .OrderBy(b => Vector3.Distance(transform.position, b.transform.position))
      .FirstOrDefault(b => Cottage.WalkRoute(transform.position,
        FamilyHome.ContainerPoint(b.GetComponent<Container>(), transform.position)));
    if (!board || !TrySetChore("OfferService", board.GetComponent<Container>())) return false;
    WorkStatus = "Going to the notice board to offer " + ServiceOfferRuntime.Role(this).ToLowerInvariant() + " work";
    return true;
  }
  void PostServiceOffer()
  {
    // Nothing is posted unless the chore target carries a SettlementBoard.
    var board = _choreTarget ? _choreTarget.GetComponent<SettlementBoard>() : null;
    if (board) ServiceOfferRuntime.Post(this, board);
  }
  /// <summary>
  /// True only while the repair chore targets a crafting station, the worker stands within that
  /// station's use distance, and the chore is in reach with a clear path.
  /// </summary>
  internal bool CanMaintainToolHere => Chore == "ToolRepair" && _choreTarget is CraftingStation repairBench
    && Vector3.Distance(transform.position, repairBench.transform.position) <= repairBench.m_useDistance
    && ChoreInReach() && ChorePathClear();
  internal bool TryToolMaintenance(bool brokenOnly = false)
  {
    // Planning continues only when BoardTransferRecovery.Recover reports true.
    if (!BoardTransferRecovery.Recover()) return false;
    if (Plugin.Network.Networked || !LocalAuthority || Person.Age < 18 || IsElder || !Person.Works || Person.Order != "Home" || Recovering || !Brain.CanSocialize
      || EnvMan.IsNight() || FamilyState.WantsAMeal(Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) return false;
    // With brokenOnly, only tools at zero durability or below are considered.
    var tools = ToolMaintenance.Items(this).Where(i => !brokenOnly || i.m_durability <= 0).ToArray();
    if (tools.Length == 0) return false;
    // Stations are tried nearest first. They must be within work range of home, usable, and
    // compatible with at least one listed tool. The first one with a point and an accepted chore
    // wins.
    foreach (var s in SceneIndex.Get<CraftingStation>().Where(s => s && Vector3.Distance(Settlement.HomeFor(Person), s.transform.position) <= Plugin.WorkRange
      && ToolMaintenance.Usable(s) && tools.Any(i => ToolMaintenance.Compatible(i, s.m_name, s.GetLevel())))
      .OrderBy(s => Vector3.Distance(transform.position, s.transform.position)))
    {
      var point = ToolMaintenance.Point(s, transform.position);
      if (point == null || !TrySetChore("ToolRepair", s)) continue;
      ChorePoint = point; WorkStatus = "Walking to repair my own worn tool"; return true;
    }
    return false;
  }
  internal bool PlanRequest()
  {
    if (!BoardTransferRecovery.Recover()) return false;
    if (Plugin.Network.Networked || Plugin.Family == null || Person.BuildingHome || !Brain.CanSocialize || !LocalAuthority || Pack == null || Pack.IsInUse() || Person.Age < 18 || IsElder || Recovering || Person.Order != "Home" || !Person.Works) return false;
    var inv = Pack.GetInventory();
    // Claims pay from this worker's non-accepted requests into personal possessions and saves both
    // inventories. Earned still above Paid afterwards means the pay did not fit, so planning
    // stops.
    foreach (var old in Plugin.Family.Requests.Where(q => q.Worker == Person.Id && q.State != "Accepted"))
    {
      VillageRequestRuntime.Claim(old, PersonalInventory, false); SavePersonal(); SavePack();
      if (old.Earned > old.Paid) { WorkStatus = old.Blocker = "Make space in the worker's personal possessions for payment"; return true; }
    }
    var request = Plugin.Family.Requests.FirstOrDefault(q => q.Worker == Person.Id && q.State == "Accepted");
    if (request == null)
    {
      request = RequestEmployment.Choose(this);
      if (request == null)
      {
        // Tool purchases are attempted at most once per 60 played seconds. The first offer that
        // buys a tool becomes the request.
        if (Plugin.Family.PlayedSeconds >= Person.NextToolPurchase)
        {
          foreach (var offer in RequestEmployment.Offers(this))
            if (TryBuyWorkTool(offer)) { request = offer; break; }
          Person.NextToolPurchase = Plugin.Family.PlayedSeconds + 60;
        }
        if (request == null) return false;
      }
      if (!RequestEmployment.Accept(this, request, out var problem)) return false;
    }
    // Dispatch order matters: special notices, equipment, auto-built houses, then board services.
    // Only plain item requests reach the chest checks below.
    if (NoticeWork.Special(request)) return PlanNoticeSpecial(request);
    if (request.Task == "Equipment") return PlanEquipmentDelivery(request);
    if (request.AutoBuild && PrepareNoticeHouse(request)) return true;
    if (BoardJobRules.Service(request)) return PlanBoardJob(request);
    var chest = VillageRequestRuntime.Chest(request);
    if (!chest) { Reject("Request delivery chest is missing or unloaded"); return true; }
    if (!CottageRequests.Chest(request, chest)) { Reject("Request delivery chest is busy or inaccessible"); return true; }
    var prefab = ZNetScene.instance.GetPrefab(request.Item);
    // A one-unit copy of the item tests chest space, so a chest with room for a single unit
    // passes.
    var unit = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
    if (unit == null) { Reject("Requested item is unavailable"); return true; }
    unit.m_dropPrefab = prefab;
    unit.m_stack = 1;
    if (!chest.GetInventory().CanAddItem(unit)) { Reject("Request delivery chest is full"); return true; }
    request.Blocker = "";
    // Protected cargo is not counted. Example: carrying 12 with 2 protected gives 10. With
    // quantity 20 and 8 delivered, 12 remain, so done is false.
    int carrying = Math.Max(0, VillageRequestRuntime.Count(inv, request.Item) - request.ProtectedCargo);
    bool done = carrying >= request.Quantity - request.Delivered;
    Component source = null;
    string kind = "";
    // Sources are searched while units are still owed, or always for hunt-loot requests.
    bool gather = (!done || request.HuntLoot) && RequestReadiness.Source(this, request, out source, out kind, null, null, null, false, done);
    // True when any carried prefab group exceeds the hunt surplus allowance.
    bool processHuntLoot = request.HuntLoot && inv.GetAllItems().GroupBy(FamilyGear.PrefabName)
      .Any(g => request.HuntSurplus(g.Key, g.Sum(i => i.m_stack)) > 0);
    // Head for the chest when the request says the load should go back and this is not a hunt that
    // can still gather, or when hides or trophies beyond the baseline are carried and there is
    // nothing left to gather.
    if (request.ReturnHaul(carrying, gather) && !(request.HuntLoot & gather) || processHuntLoot && !gather)
    {
      // An unreachable chest becomes a blocker instead of a silent retry.
      if (TrySetChore("RequestDelivery", chest)) WorkStatus = "Delivering " + request.Item + " (" + request.Delivered + "/" + request.Quantity + ")";
      else Reject("Cannot reach the request delivery chest; retrying later");
    }
    else if (gather && source)
    {
      if (kind == "Hunt") { Brain.Prey = (Character)source; Chore = "Hunt"; ChorePoint = null; }
      else if (!TrySetChore(kind, source)) Reject(WorkStatus == "" ? "No reachable loose " + request.Item + " or harvest available; waiting for supplies" : WorkStatus);
      else WorkStatus = "Gathering " + request.Item + " for the board";
    }
    else Reject(WorkStatus == "" ? "No reachable loose " + request.Item + " or harvest available; waiting for supplies" : WorkStatus);
    // Returns true on every path past the accept step, including rejections, so the caller treats
    // the request as handled this tick.
    return true;
    // The reason becomes both the request blocker and the work status, and the chore and its
    // target are cleared so the job is not retried as it stands.
    void Reject(string reason) { request.Blocker = WorkStatus = reason; Chore = ""; ChorePoint = null; _choreTarget = null; }
  }
  [HarmonyPatch(typeof(Character), nameof(Character.IsAttached))]
  static class SleepingAttachment
  {
    /// <summary>
    /// Sleeping family actors report themselves attached.
    /// </summary>
    static void Postfix(Character __instance, ref bool __result)
    {
      if (__instance.GetComponent<FamilyActor>() is var actor && actor != null && actor.Sleeping) __result = true;
    }
  }
  [HarmonyPatch(typeof(Character), nameof(Character.InBed))]
  static class SleepingInBed
  {
    /// <summary>
    /// Sleeping family actors also report themselves in bed.
    /// </summary>
    static void Postfix(Character __instance, ref bool __result)
    {
      if (__instance.GetComponent<FamilyActor>() is var actor && actor != null && actor.Sleeping) __result = true;
    }
  }
  [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
  static class ReservedBedLabel
  {
    /// <summary>
    /// Appends the home name, then either the reserved resident's name or a spare-bed label when no
    /// person matches the reservation key.
    /// </summary>
    static void Postfix(Bed __instance, ref string __result)
    {
      var a = DynastyPlugin.Instance?.Family; if (a == null) return;
      var key = Settlement.Key(__instance);
      var home = a.Homes.FirstOrDefault(h => h.Beds.Any(b => b.Key == key)); if (home == null) return;
      var reservation = a.BedReservations(home, Settlement.PlayerBedKey(home)).FirstOrDefault(pair => pair.Value.Key == key);
      var resident = a.People.FirstOrDefault(p => p.Id == reservation.Key);
      __result += "\n" + home.Name + (resident == null ? " - spare bed" : "\nReserved for " + resident.Name);
    }
  }
  [HarmonyPatch(typeof(Character), "CheckDeath")]
  static class ResidentDeathPatch
  {
    /// <summary>
    /// For residents this client controls, the base death check is always skipped; Die(false) runs
    /// only at zero health or below. All other characters keep the original check.
    /// </summary>
    static bool Prefix(Character __instance)
    {
      if (__instance.GetComponent<FamilyActor>() is not { Person: not null } actor || !actor.LocalAuthority) return true;
      if (__instance.GetHealth() <= 0F) actor.Die(false);
      return false;
    }
  }
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  static class ProtectedResidentPatch
  {
    static bool Prefix(Character __instance, HitData hit)
    {
      // Dead or arrival-pending residents take no damage at all. Other residents have incoming
      // damage scaled by the ResidentDamage setting.
      if (__instance.GetComponent<FamilyActor>() is not { Person: not null } actor) return true;
      if (!actor.Person.Alive || actor.Person.ArrivalPending) return false;
      hit.m_damage.Modify(actor.Plugin.ResidentDamage.Value);
      return true;
    }
  }
  [HarmonyPatch(typeof(Character), nameof(Character.IsEncumbered))]
  static class EncumbrancePatch
  {
    /// <summary>
    /// For living residents, encumbrance comes entirely from Overloaded.
    /// </summary>
    static void Postfix(Character __instance, ref bool __result)
    { if (__instance.GetComponent<FamilyActor>() is { Person: not null } actor && actor.Person.Alive) __result = actor.Overloaded; }
  }
  [HarmonyPatch(typeof(Character), nameof(Character.GetBodyArmor))]
  static class ResidentArmorPatch
  {
    /// <summary>
    /// Worn armor is added on top of the base body armor.
    /// </summary>
    static void Postfix(Character __instance, ref float __result)
    { if (__instance.GetComponent<FamilyActor>() is { Person: not null } actor) __result += actor.WornArmor; }
  }
  [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  static class ResidentDamageDealtPatch
  {
    /// <summary>
    /// Damage dealt by a resident is scaled by the ResidentDamageDealt setting.
    /// </summary>
    static void Prefix(HitData hit)
    {
      if (hit?.GetAttacker() is not { } attacker || attacker.GetComponent<FamilyActor>() is not { Person: not null } actor) return;
      hit.ApplyModifier(actor.Plugin.ResidentDamageDealt.Value);
    }
  }
  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
  static class RecoveryTargetPatch
  {
    // When either character is a family actor that is recovering or waiting to arrive, they are
    // never enemies and the original method is skipped. Otherwise the original check runs.
    static bool Prefix(Character a, Character b, ref bool __result)
    {
      var familyA = a ? a.GetComponent<FamilyActor>() : null;
      var familyB = b ? b.GetComponent<FamilyActor>() : null;
      if (!familyA || (!familyA.Recovering && !(familyA.Person?.ArrivalPending ?? false))) if (!familyB || (!familyB.Recovering && !(familyB.Person?.ArrivalPending ?? false))) return true;
      __result = false;
      return false;
    }
  }
}

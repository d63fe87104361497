/*
 * Runs a two-phase in-game acceptance check of resident careers as a Unity coroutine, and a
 * command-line flag picks the phase. The first run builds a notice board, a chest and one loose
 * Wood and one loose Stone. It funds two delivery requests with four player Coins and checks that
 * two fixed residents pick, complete and get credit for work that matches their preferred trades.
 * It then saves a Saved snapshot into the player's custom data. A later process started with the
 * restart flag reloads that snapshot and checks it three times against the live state. Every Check
 * appends a JSONL line and throws on failure, which ends the coroutine; both phases quit the
 * application when they finish.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

internal static class CareerValidation {
  private const string Key = "career.validation.state";
  /// <summary>
  /// People, Jobs, Preferences and Wallets are parallel arrays that share one index order: index 0
  /// is the wood worker and index 1 is the stone worker.
  /// </summary>
  private sealed class Saved { public string Hash=""; public string Chest=""; public string[] People=Array.Empty<string>(), Jobs=Array.Empty<string>(), Preferences=Array.Empty<string>(); public int[] Wallets=Array.Empty<int>(); }
  private static string Report=>Path.Combine(BepInEx.Paths.GameRootPath,"career-validation.jsonl");
  private static void Record(object value){ File.AppendAllText(Report,JsonConvert.SerializeObject(value)+"\n"); }
  /// <summary>
  /// A failed check is written to the report before the exception, so the last report line shows
  /// which check stopped the run.
  /// </summary>
  private static void Check(bool ok,string message){ Record(new{result=ok?"pass":"fail",message}); if(!ok) throw new InvalidOperationException(message); }
  /// <summary>
  /// Returns the SHA-256 of the plugin assembly file as uppercase hex with the dashes removed. The
  /// restart phase compares it with the saved value to confirm that the same build is running.
  /// </summary>
  private static string Hash(){ using var sha=System.Security.Cryptography.SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(typeof(DynastyPlugin).Assembly.Location))).Replace("-",""); }
  /// <summary>
  /// The body stays enabled and the rigidbody non-kinematic whatever the value, so only the actor
  /// and its brain are switched off. Physics still moves the teleported actors.
  /// </summary>
  private static void Enable(FamilyActor a,bool value){ a.enabled=value; a.Brain.enabled=value; a.Body.enabled=true; a.GetComponent<Rigidbody>().isKinematic=false; }
  internal static IEnumerator Run() {
    // Refuses to run unless RemovedContentMigration.IsolatedTest is set.
    if(!RemovedContentMigration.IsolatedTest) throw new InvalidOperationException("Career acceptance requires copied saves");
    // Truncates the report so each run starts with an empty log.
    File.WriteAllText(Report,"");
    var plugin=DynastyPlugin.Instance; var f=plugin.Family; var player=Player.m_localPlayer;
    bool restart=Environment.GetCommandLineArgs().Contains("-dynasties-careers-restart");
    // A restart reads the snapshot written at the end of the first run. A fresh run records the
    // current hash and the two person ids.
    var state=restart?JsonConvert.DeserializeObject<Saved>(player.m_customData[Key]):new Saved{Hash=Hash(),People=new[]{"cb94a9e2e3224e6996a69618cc70f4db","09efd30c212d45fb83a9f8fd3ff3f1a8"}};
    var home=f.Homes.Single(h=>h.Id=="d1529c843c304fd285edfb4af1790ec8");
    // With an auto-pickup range of 0, the player does not collect the loose Wood, Stone or coins
    // near the fixture.
    player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange=0; plugin.Panel=false; InventoryGui.instance.Hide(); player.transform.position=AutonomousHousing.Ground(Settlement.Position(home)+Vector3.back*12); player.GetComponent<Rigidbody>().position=player.transform.position;
    // Waits 20 real seconds before refreshing actors, because the player has just been teleported
    // near the home.
    yield return new WaitForSecondsRealtime(20); plugin.RefreshActors(); SceneIndex.Clear();
    // Single throws if an id is missing or appears twice.
    Person Person(string id)=>f.People.Single(p=>p.Id==id); bool Loaded(Person p)=>p.Alive&&plugin.Actors.ContainsKey(p.Id);
    // True only when the actor can accept every offer in the array, not just one of them.
    bool CanOfferBoth(FamilyActor a,VillageRequest[] offers)=>offers.All(q=>RequestEmployment.CanAccept(a,q,out _,null));
    var people=state.People.Select(Person).ToArray(); Check(people.All(Loaded),"Original adult career workers are alive and physically loaded");
    // The actors' own behaviour is switched off, so they only act when the test calls PlanRequest.
    var actors=people.Select(p=>plugin.Actors[p.Id]).ToArray(); foreach(var a in actors) Enable(a,false);
    if(restart){
      Check(state.Hash==Hash(),"Fresh-process career restart uses the identical frozen candidate");
      Check(!string.IsNullOrWhiteSpace(state.Chest),"Saved fixture chest key was assigned by the posted native contract");
      // The c&& test drops destroyed containers, and Distinct drops repeated entries before the
      // count must equal one.
      var chests=SceneIndex.Get<Container>().Where(c=>c&&Settlement.Key(c)==state.Chest).Distinct().ToArray();
      Check(chests.Length==1,"Exactly one original native delivery chest is loaded");
      var chest=chests[0];
      // Three identical passes show that recovery and crediting are idempotent. Counts and wallets
      // must stay unchanged on every pass.
      for(int pass=0;pass<3;pass++){
        Check(BoardTransferRecovery.Recover()&&WageRecovery.Recover(),"Economic recovery is ready");
        Check(state.Jobs.All(id=>f.Requests.Any(q=>q.Id==id&&q.State=="Completed"&&q.Delivered==1&&q.Paid==2&&q.Settled&&q.Escrow.Count==0)),"Both original funded contracts remain completed and settled once");
        // Credit is called again on every pass, yet CompletedWork must stay at 1 and each wallet
        // must equal its saved value.
        for(int i=0;i<actors.Length;i++){ ResidentCareers.Credit(f,people[i]); Check(people[i].Career.PreferredTrade==state.Preferences[i]&&people[i].Career.CompletedWork[state.Preferences[i]]==1&&people[i].Career.CreditedRequests.Contains(state.Jobs[i])&&actors[i].PersonalCoins==state.Wallets[i],"Saved career identity, completed experience and real earnings survive restart/replay"); }
        // Exactly one Wood and one Stone must be in the chest, so a delivery replayed after
        // restart would fail this check.
        Check(VillageRequestRuntime.Count(chest.GetInventory(),"Wood")==1&&VillageRequestRuntime.Count(chest.GetInventory(),"Stone")==1,"Both actual native deliveries survive restart without duplication");
      }
      Record(new{result="complete",message="CAREER_RESTART_PASSED"}); yield return new WaitForSecondsRealtime(2); Application.Quit(); yield break;
    }
    // The debug time settings are saved here so the finally block can restore them.
    var env=EnvMan.instance; bool savedDebug=env.m_debugTimeOfDay; float savedTime=env.m_debugTime; ItemDrop.ItemData parked=null; Container fixtureStock=null;
    // Does nothing when no stack is parked. It finds the matching stack in the chest, gives the
    // clone back in full, removes the original from the chest and clears parked, so a second call
    // from finally is a no-op.
    void ReturnParked(){ if(parked==null) return; var lodged=fixtureStock.GetInventory().GetAllItems().Single(i=>NativePropertyTransfer.Same(i,parked)); Check(NativePropertyTransfer.Insert(player.GetInventory(),parked)==parked.m_stack,"Temporarily parked native player stack returns with exact metadata/quantity"); fixtureStock.GetInventory().RemoveItem(lodged,parked.m_stack); parked=null; }
    // Other active actors are switched off for the run. They are switched back on after the
    // snapshot and again in finally.
    var hidden=plugin.Actors.Values.Where(a=>a&&!state.People.Contains(a.Person.Id)&&a.gameObject.activeSelf).Select(a=>a.gameObject).ToArray();
    try {
      foreach(var obj in hidden) obj.SetActive(false);
      // Sets midday (0.5) and also clears the static s_isNight field through reflection.
      env.m_debugTimeOfDay=true; env.m_debugTime=.5f; AccessTools.Field(typeof(EnvMan),"s_isNight").SetValue(null,false);
      Check(NativeWorkFixtureSite.Find(Settlement.Position(home),player.transform.position,out var site),"Entire finite board/chest/source fixture has genuine clear native routes");
      // Ground height at site plus offset, raised 0.1 so objects do not start inside the terrain.
      Vector3 place(Vector3 offset)=>AutonomousHousing.Ground(site+offset)+Vector3.up*.1f;
      GameObject Build(string prefab,Vector3 offset){ var o=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),place(offset),Quaternion.identity); if(o.GetComponent<Piece>() is{} piece) piece.SetCreator(player.GetPlayerID(),default); return o; }
      var board=Build("Dynasties_NoticeBoard",NativeWorkFixtureSite.Board).GetComponent<SettlementBoard>();
      // The chest key is stored early but is replaced after posting by the key the request
      // assigns.
      var chest=Build("piece_chest_blackmetal",NativeWorkFixtureSite.Chest).GetComponent<Container>(); state.Chest=Settlement.Key(chest); fixtureStock=chest;
      // Each actor must have no active request and is marked fed today. Actor 0 prefers Woodcutter
      // and stands at Standing; actor 1 prefers Stonecutter and stands 4 units forward.
      // CreditedRequests starts with the ids of requests this person already completed.
      foreach(var a in actors){ Check(VillageRequestRuntime.Active(a)==null,"Do not abandon an existing agreement for a career fixture"); a.Person.Works=true; a.Person.Order="Home"; a.Person.IndependentWork=true; a.Person.LastMealDay=plugin.WorldDays; a.ApplyGear(); a.Person.Career=new ResidentCareer{PreferredTrade=a==actors[0]?"Woodcutter":"Stonecutter",CreditedRequests=f.Requests.Where(q=>q.Worker==a.Person.Id&&q.State=="Completed").Select(q=>q.Id).ToList()}; a.transform.position=place(a==actors[0]?NativeWorkFixtureSite.Standing:Vector3.forward*4); a.GetComponent<Rigidbody>().position=a.transform.position; }
      // The inputs are finite: one Wood at the site and one Stone 8 units to the right, each a
      // stack of 1.
      foreach(var pair in new[]{("Wood",Vector3.zero),("Stone",Vector3.right*8)})UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(pair.Item1),place(pair.Item2),Quaternion.identity).GetComponent<ItemDrop>().m_itemData=FamilyGear.Build(new PackItem{Prefab=pair.Item1,Stack=1});
      var coin=FamilyGear.Build(new PackItem{Prefab="Coins",Stack=4});
      // If fewer than 4 coins fit, the first unequipped, unreserved, non-coin stack is cloned into
      // the chest and removed from the player.
      if(NativePropertyTransfer.Room(player.GetInventory(),coin)<4){ var spare=player.GetInventory().GetAllItems().First(i=>!i.m_equipped&&!BoardJobs.Reserved(i)&&FamilyGear.PrefabName(i)!="Coins"); parked=spare.Clone(); Check(NativePropertyTransfer.Insert(chest.GetInventory(),parked)==parked.m_stack,"Park one real unequipped player stack to make fixture funding space"); player.GetInventory().RemoveItem(spare); }
      Check(NativePropertyTransfer.Insert(player.GetInventory(),coin)==4,"Explicit finite fixture funding: four real player Coins before posting, no recurring rescue");
      player.transform.position=board.transform.position+Vector3.back; player.GetComponent<Rigidbody>().position=player.transform.position;
      yield return new WaitForSecondsRealtime(5);
      SceneIndex.Clear();
      // Each request asks for 1 item with a reward of 2 Coins, so the two requests use the four
      // Coins funded above. The same 2 is later checked as Paid and as the wallet gain.
      VillageRequest Post(string item,string reward)=>VillageRequestRuntime.Post(board,chest,item,1,reward,2,"Delivery",null,0,false,1,"Meadows",false);
      var wood=Post("Wood","Coins"); var stone=Post("Stone","Coins"); state.Chest=wood.Chest.Key; Check(!string.IsNullOrWhiteSpace(state.Chest)&&state.Chest==stone.Chest.Key,"Persist authoritative chest identity after real request posting assigns its key"); ReturnParked(); Record(new{result="fixture-setup",message="Controlled daytime/fed starting state, two existing adults with contrasting saved preferences, two finite native loose inputs and four player Coins placed in real escrow; no rescue grants during observation"});
      var jobs=new[]{wood,stone}; state.Jobs=jobs.Select(q=>q.Id).ToArray(); float deadline=Time.realtimeSinceStartup+30; bool ready=false;
      // Polls once per second for up to 30 real seconds.
      while(!ready&&Time.realtimeSinceStartup<deadline){ ready=actors.All(a=>CanOfferBoth(a,jobs)); if(!ready) yield return new WaitForSecondsRealtime(1); }
      Check(ready,"Both adults can actually accept BOTH funded offers with their tools, capacity and walking routes");
      Check(RequestEmployment.Choose(actors[0])==wood&&RequestEmployment.Choose(actors[1])==stone,"Contrasting saved preferences choose different suitable work from identical opportunities");
      for(int i=0;i<actors.Length;i++){ Check(actors[i].PlanRequest()&&jobs[i].Worker==people[i].Id,"Actual request planner accepts the resident's preferred funded job"); Check(ResidentCareers.Describe(f,people[i]).Contains(ResidentCareers.Label(people[i].Career.PreferredTrade)),"Conversation explains preferred trade independently from current assignment"); }
      // Changing the preference to Stonecutter and replanning must leave the wood agreement
      // active.
      people[0].Career.PreferredTrade="Stonecutter"; actors[0].PlanRequest(); Check(VillageRequestRuntime.Active(actors[0])==wood,"Changing preference preserves the accepted agreement");
      // LastMealDay of -100 makes essential needs block new acceptance. The saved value is put
      // back right after the check.
      people[0].Career.PreferredTrade="Woodcutter"; var meal=people[0].LastMealDay; people[0].LastMealDay=-100; Check(!RequestReadiness.CanAccept(actors[0],stone,out var blocked,"Stonecutter",null)&&blocked.Contains("essential needs")&&VillageRequestRuntime.Active(actors[0])==wood,"Essential needs prevent new acceptance without cancelling current work"); people[0].LastMealDay=meal;
      var start=actors.Select(a=>a.PersonalCoins).ToArray(); player.transform.position=place(NativeWorkFixtureSite.Standing+Vector3.back*5); player.GetComponent<Rigidbody>().position=player.transform.position;
      // For up to 30 seconds per job, every 0.5 s, the actor is teleported to its chore point.
      // Transforms are synced before the chore is refreshed and finished, and each teleport is
      // logged.
      for(int i=0;i<actors.Length;i++){ var actor=actors[i]; deadline=Time.realtimeSinceStartup+30; while(jobs[i].State!="Completed"&&Time.realtimeSinceStartup<deadline){ if(actor.PlanRequest()&&actor.ChorePoint is Vector3 p){ Record(new{result="controlled-interaction",resident=actor.Person.Id,phase=actor.Chore,message="Explicit checked interaction-point placement for native transaction integration; not ordinary travel or workday evidence"}); actor.transform.position=p; actor.GetComponent<Rigidbody>().position=p; Physics.SyncTransforms(); actor.RefreshChorePoint(); actor.FinishChoreSafely(); } yield return new WaitForSecondsRealtime(.5f); } }
      // Each wallet must rise by exactly the 2-coin reward. The residents are then set to Stay
      // with work off, and their state is saved.
      for(int i=0;i<actors.Length;i++){ Check(jobs[i].State=="Completed"&&jobs[i].Paid==2&&actors[i].PersonalCoins==start[i]+2,"Controlled native pickup/delivery settles real finite goods and its reserved reward"); ResidentCareers.Credit(f,people[i]); Check(people[i].Career.CompletedWork[people[i].Career.PreferredTrade]==1,"One settled completed task gives exactly one career experience credit"); people[i].Works=false; people[i].Order="Stay"; actors[i].CaptureState(); actors[i].SavePack(); actors[i].SavePersonal(); }
      // Three recovery and credit replays must leave each experience count at 1.
      for(int pass=0;pass<3;pass++){ Check(BoardTransferRecovery.Recover(),"Repeated completion recovery ready"); foreach(var p in people){ ResidentCareers.Credit(f,p); Check(p.Career.CompletedWork[p.Career.PreferredTrade]==1,"Recovery replay does not duplicate experience"); } }
      // Preferences and wallets are captured after the credits, then the snapshot is written under
      // Key for the restart phase.
      state.Preferences=people.Select(p=>p.Career.PreferredTrade).ToArray(); state.Wallets=actors.Select(a=>a.PersonalCoins).ToArray(); player.m_customData[Key]=JsonConvert.SerializeObject(state); foreach(var obj in hidden) if(obj)obj.SetActive(true); plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
      Record(new{result="complete",message="CAREER_NATIVE_PASSED",witness="Controlled live choice, controlled native transaction completion, explanation, needs/contract preservation and replay-safe experience; ordinary workday scheduling remains task 3; no full-day or production-chain claim"});
      yield return new WaitForSecondsRealtime(3); Application.Quit();
    } finally { ReturnParked(); foreach(var obj in hidden) if(obj)obj.SetActive(true); env.m_debugTimeOfDay=savedDebug; env.m_debugTime=savedTime; }
  }
}

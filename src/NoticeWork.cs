/*
 * Runs notice-board contracts between a board chest, the local player and NPC family workers:
 * posting household requests with escrowed payment, accepting, delivering goods, cooking recipe
 * quotas at a kitchen, timed escort work, and building a contract house from a blueprint. Goods
 * belonging to a request are marked in item custom data with its id under input, output, supply or
 * delivery tags, so they stay separate from other items in shared inventories. The player path is
 * AcceptPlayer, then DeliverPlayer or SubmitPlayerHouse, then ClaimPlayer; NPC recipe work repeats
 * StepRecipe, which uses RecipeStage to fetch, cook or deliver. Tick, when run outside networked
 * sessions, cancels stale requests, accrues escort time, returns leftover cargo, registers
 * finished houses and captures storage last.
 */
namespace ZalvaTor;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Native counter workflow between a board, durable local storage and one player or worker.
internal static class NoticeWork {
  private static DynastyPlugin Plugin => DynastyPlugin.Instance;
  /// <summary>
  /// Built from the local player's id, so it needs a spawned local player; Worker fields compare
  /// against this exact string to tell player-held jobs from NPC ones.
  /// </summary>
  internal static string PlayerWorker => "notice-player:"+Player.m_localPlayer.GetPlayerID();
  internal static bool Special(VillageRequest q) => q.NoticeContract && (q.Task=="Recipe" || q.Task=="Escort");
  internal static bool OwnedByPlayer(VillageRequest q) => q.Worker==PlayerWorker;
  /// <summary>
  /// Picks the first enabled food recipe for q.Item that yields a positive amount at a crafting
  /// station and has at least two ingredient lines with positive amounts, whose tier from that line
  /// count equals q.CookingTier. For example, three such lines give Tier(3), which must match.
  /// Returns null when nothing qualifies.
  /// </summary>
  internal static Recipe Recipe(VillageRequest q)=>ObjectDB.instance.m_recipes.FirstOrDefault(r=>r && r.m_enabled && r.m_item && r.m_item.name==q.Item && r.m_item.m_itemData.m_shared.m_food>0f && r.m_amount>0 && r.m_craftingStation && r.m_resources.Count(c=>c.m_resItem && c.m_amount>0)>=2 && NoticeContractRules.Tier(r.m_resources.Count(c=>c.m_resItem && c.m_amount>0))==q.CookingTier);
  /// <summary>
  /// The kitchen is the first scene crafting station whose settlement key equals the request
  /// target's key.
  /// </summary>
  internal static CraftingStation Kitchen(VillageRequest q)=>SceneIndex.Get<CraftingStation>().FirstOrDefault(k=>k && Settlement.Key(k)==q.Target.Key);
  internal static bool RecipeUsable(VillageRequest q) {
    Recipe recipe = Recipe(q); CraftingStation station = Kitchen(q);
    // Every condition must hold: the station is placed by a player, is allowed and not blocked by
    // a ward, has the recipe's station name, is upgraded to at least the recipe's minimum level,
    // and reports itself usable by the local player.
    return recipe && station && VillagePieceAccess.Allows(station) && PrivateArea.CheckAccess(station.transform.position) && station.GetComponent<Piece>()?.IsPlacedByPlayer()==true && station.m_name==recipe.m_craftingStation.m_name && station.GetLevel()>=recipe.m_minStationLevel && station.CheckUsable(Player.m_localPlayer);
  }
  /// <summary>
  /// Returns the prefab-to-amount cost of the request's next unit of work; an empty map means
  /// nothing is needed. A Recipe request whose recipe cannot be found drops through to the last
  /// line and also gets an empty map.
  /// </summary>
  internal static Dictionary<string,int> Costs(VillageRequest q) {
    // Build costs only the part at index Delivered, so with Delivered at 2 this is the cost of
    // blueprint part 2; once every part is delivered the cost is empty.
    if(q.Task=="Build") return q.Delivered>=q.Quantity ? new() : Cottage.Cost(new[]{BoardJobs.Parts(q.Item)[q.Delivered]},true);
    // Ingredient lines naming the same item are grouped and summed, so two lines of 2 and 3 of one
    // item become a cost of 5.
    if(q.Task=="Recipe") { Recipe recipe=Recipe(q); if(recipe!=null) return recipe.m_resources.Where(c=>c.m_resItem && c.m_amount>0).GroupBy(c=>c.m_resItem.name).ToDictionary(g=>g.Key,g=>g.Sum(c=>c.m_amount)); }
    // Cooking costs one unit of the input of the target station's conversion whose output is
    // q.Item.
    if(q.Task=="Cook" && BoardJobs.Target(q) is CookingStation station) { var conversion=station.m_conversion.FirstOrDefault(c=>c.m_to && c.m_to.name==q.Item); if(conversion!=null) return new(){{conversion.m_from.name,1}}; }
    return (q.Task=="Plant"||q.Task=="Refuel") ? new(){{q.Item,1}} : new();
  }
  /// <summary>
  /// Hands fresh house material from the worker's pack to the board chest as supply for this
  /// request and returns the units moved. The first baseline units in the pack are passed over,
  /// so only material gathered since the job started moves, and never more than the next part
  /// still needs after the worker's input and the chest's supply for it.
  /// </summary>
  internal static int Progress(VillageRequest q,Inventory chest,Inventory pack) {
    // skip counts the baseline units of the material that the pack held before the job, which the
    // loop below passes over.
    string material=q.BuildMaterial; int skip=q.MaterialBaseline.Where(i=>i.Prefab==material).Sum(i=>i.Stack);
    // Example: the next part costs 10 of the material, the pack holds 3 tagged as this request's
    // input and the chest holds 4 marked as its supply, so need is 3. If need is zero or negative,
    // the loop breaks at once.
    int need=(Costs(q).TryGetValue(material,out int cost)?cost:0)-pack.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==material && RecipeTag(i,BoardJobs.InputTag,q)).Sum(i=>i.m_stack)
      -chest.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==material && NoticeStorage.Supply(i,q)).Sum(i=>i.m_stack),moved=0;
    // The pack list is copied to an array because RemoveItem changes the inventory during the
    // loop; equipped and reserved items never move.
    foreach(var source in pack.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==material && !i.m_equipped && !BoardJobs.Reserved(i)).ToArray()) {
      // Baseline units are taken from stacks in list order: with skip 5 and stacks of 3 and 4, the
      // first stack is passed over entirely and only 2 units of the second can move.
      if(moved>=need) break; int skipped=Math.Min(skip,source.m_stack); skip-=skipped;
      var item=source.Clone(); item.m_customData[NoticeStorage.SupplyTag]=q.Id;
      // The moved stack is capped by the unskipped units, the need still left, and the chest's
      // room for this item.
      item.m_stack=Math.Min(source.m_stack-skipped,Math.Min(need-moved,NativePropertyTransfer.Room(chest,item)));
      // Only the count the chest accepted is removed from the pack, so a partial insert leaves the
      // rest behind.
      if(item.m_stack<1) continue; int added=NativePropertyTransfer.Insert(chest,item); pack.RemoveItem(source,added); moved+=added;
    }
    return moved;
  }
  /// <summary>
  /// Throws with a message when a request cannot be posted, and returns quietly for tasks it does
  /// not check.
  /// </summary>
  internal static void RequirePost(VillageRequest q) {
    // Escort needs Quantity between 60 and 900 inclusive and Item set to Protection.
    if(q.Task=="Escort") { if(q.Quantity<60||q.Quantity>900||q.Item!="Protection") throw new InvalidOperationException("Choose a protection duration between one and fifteen minutes"); return; }
    // The quota must be whole batches: with a batch of 2, a quota of 6 passes and 5 fails. The
    // kitchen must also be usable and within 40 metres of the board.
    if(q.Task=="Recipe") { Recipe recipe=Recipe(q); if(recipe==null||q.Quantity%recipe.m_amount!=0) throw new InvalidOperationException("Quota must be a whole number of recipe batches"); if(!RecipeUsable(q)) throw new InvalidOperationException("Choose an accessible, usable kitchen with the recipe's required upgrades"); if(Vector3.Distance(Kitchen(q).transform.position,new Vector3(q.Board.X,q.Board.Y,q.Board.Z))>40f) throw new InvalidOperationException("Keep the kitchen within 40 metres of this board"); return; }
    // Every auto-build request is checked against the FourBedHome blueprint's part count, whatever
    // q.Item names.
    if(q.AutoBuild && q.Quantity!=BoardJobs.Parts("FourBedHome").Length) throw new InvalidOperationException("House contract must include the complete blueprint");
  }
  /// <summary>
  /// Reports whether the actor can work the request now; on false, reason holds the message. The
  /// chest and board check comes first for every task, and tasks other than Escort, Recipe and
  /// auto-build always give false.
  /// </summary>
  internal static bool Ready(FamilyActor actor,VillageRequest q,out string reason) {
    reason=""; Container chest=VillageRequestRuntime.Chest(q); if(!chest || !NoticeStorage.Available(q,chest) || !VillageRequestRuntime.Board(q.Board)) { reason="The local notice board is missing or unavailable"; return false; }
    // Escort needs basic protection gear, the ability to fight, and at least 75 percent health.
    if(q.Task=="Escort") { if(!FamilyEquipment.BasicProtection(actor)) { reason="Protection work needs usable leather body and leg protection or better"; return false; } if(!actor.CanFight || actor.Person.HealthFraction<.75f) { reason="Protection work needs a healthy, armed adult"; return false; } return true; }
    // A worker already holding this request's cooked output is ready at once, so delivery can
    // finish even if the kitchen is lost. Otherwise, for each ingredient, chest supply plus input
    // already held must reach the cost, and the walk route is tested to a point 1.5 metres in
    // front of the kitchen.
    if(q.Task=="Recipe") { if(actor.Pack.GetInventory().GetAllItems().Any(i=>i.m_customData.TryGetValue("dynasties.board.output",out string id)&&id==q.Id)) return true; if(BoardJobRules.QueuedBehind(q,Plugin.Family.Requests)) { reason="Queued for this kitchen. An earlier request must finish or be cancelled first."; return false; } if(!RecipeUsable(q)) { reason="Kitchen needs fire, shelter, access or recipe upgrades"; return false; } if(!Cottage.WalkRoute(actor.transform.position,Kitchen(q).transform.position+Kitchen(q).transform.forward*1.5f)) { reason="Kitchen has no walking route"; return false; } if(Costs(q).Any(p=>chest.GetInventory().GetAllItems().Where(i=>FamilyGear.PrefabName(i)==p.Key && NoticeStorage.Supply(i,q)).Sum(i=>i.m_stack)+RecipeHeld(actor,q,p.Key)<p.Value)) { reason="Add this recipe's ingredients through the board"; return false; } return true; }
    // EnsureTool is called to get a hammer; one with durability in use and none left does not
    // count.
    if(q.AutoBuild) { ItemDrop.ItemData hammer=FamilyEquipment.EnsureTool(actor,i=>FamilyGear.PrefabName(i)=="Hammer"); if(hammer==null || (hammer.m_shared.m_useDurability && hammer.m_durability<=0)) { reason="House construction needs a working hammer"; return false; } return true; }
    return false;
  }
  internal static void AcceptPlayer(VillageRequest q) {
    // The storage requirement is checked before any state is read or changed.
    NoticeStorage.Require(q);
    // An empty Employer marks the player's own request, which cannot be accepted. The player may
    // hold only one job that is accepted or earned but not yet paid.
    if(q.Employer=="" || q.State!="Open" || Plugin.Family.Requests.Any(r=>r.Worker==PlayerWorker && (r.State=="Accepted"||r.Earned>r.Paid))) throw new InvalidOperationException("Choose another person's open request and finish your existing work first");
    if(!q.NoticeContract) throw new InvalidOperationException("This legacy service request needs an NPC worker");
    if(q.AutoBuild && !ChooseSite(q,Player.m_localPlayer.transform.position)) throw new InvalidOperationException("No suitable loaded building site near this board");
    // For hunt-loot work the player's whole inventory is saved as a baseline when the job is
    // accepted.
    if(q.HuntLoot) q.MaterialBaseline = Player.m_localPlayer.GetInventory().GetAllItems().Select(FamilyGear.SaveCargo).ToList();
    // Persisting last stores the acceptance together with the site choice made above.
    q.Accept(PlayerWorker,0); q.ProtectionRecorded=true; Plugin.Persist();
  }
  internal static void DeliverPlayer(VillageRequest q) {
    // Only the accepted Delivery, Cook, Recipe and Equipment tasks the player owns can take player
    // deliveries.
    if(!OwnedByPlayer(q) || q.State!="Accepted" || q.Task!="Delivery" && q.Task!="Cook" && q.Task!="Recipe" && q.Task!="Equipment") throw new InvalidOperationException("Accept a goods request before delivering");
    if(!q.NoticeContract) throw new InvalidOperationException("Use a new notice-board request for player delivery");
    // The changes run inside PlayerChange with the board chest passed in; needed is the quota
    // still outstanding.
    NoticeStorage.PlayerChange(q,chest=>{ Inventory inv=Player.m_localPlayer.GetInventory(); int needed=q.Quantity-q.Delivered;
      if(q.HuntLoot && !VillageRequestRuntime.DeliverHuntLoot(q,inv,chest.GetInventory())) { q.Blocker="Collect hunting deliveries at the board to make room for hides and trophies"; return; }
      int before=q.Delivered;
      // Each matching stack is marked as a delivery and capped by what is needed and by chest
      // room. With 5 needed and stacks of 3 and 4, 3 then 2 are delivered and the loop stops.
      // Equipment must also pass the usability check.
      foreach(var source in inv.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==q.Item && !i.m_equipped && !BoardJobs.Reserved(i) && (q.Task!="Equipment"||EquipmentRequests.Usable(i))).ToArray()) { ItemDrop.ItemData item=NoticeStorage.MarkDelivery(source,q); item.m_stack=Math.Min(source.m_stack,Math.Min(needed,NativePropertyTransfer.Room(chest.GetInventory(),item))); if(item.m_stack<1) continue; int accepted=NativePropertyTransfer.Insert(chest.GetInventory(),item); inv.RemoveItem(source,accepted); q.RecordDelivery(PlayerWorker,accepted); needed-=accepted; if(needed==0) break; }
      // This throws only when an equipment delivery moved nothing in this call.
      if(q.Task=="Equipment" && q.Delivered==before) throw new InvalidOperationException("Bring usable, unequipped "+MeadowsPieces.Label(q.Item)+" in your inventory. Broken or reserved equipment cannot be delivered.");
      // Claim runs after every delivery, so any payment already earned is paid to the player in
      // the same step.
      VillageRequestRuntime.Claim(q,inv,false); });
  }
  internal static void ClaimPlayer(VillageRequest q) {
    if(!OwnedByPlayer(q)) throw new InvalidOperationException("This payment belongs to another worker");
    NoticeStorage.PlayerChange(q,_=>VillageRequestRuntime.Claim(q,Player.m_localPlayer.GetInventory()));
  }
  /// <summary>
  /// An empty Employer means the local player; a missing, destroyed or dead NPC employer gives
  /// null.
  /// </summary>
  private static Humanoid Employer(VillageRequest q){ if(q.Employer=="") return Player.m_localPlayer; if(!Plugin.Actors.TryGetValue(q.Employer,out FamilyActor actor)||!actor||!actor.Person.Alive) return null; return actor.Body; }
  /// <summary>
  /// Returns the body of the employer to guard only for a working, non-recovering actor on Home
  /// orders whose active request is a notice escort with a live board, and only while the employer
  /// stands in an allowed biome.
  /// </summary>
  internal static Humanoid EscortTarget(FamilyActor actor){ VillageRequest q=VillageRequestRuntime.Active(actor); if(actor.Person.Order!="Home" || !actor.Person.Works || actor.Recovering || q?.Task!="Escort" || !q.NoticeContract || !VillageRequestRuntime.Board(q.Board)) return null; Humanoid body=Employer(q); return body is not null && DangerAllowed(q,body.transform.position) ? body : null; }
  /// <summary>
  /// Biomes is read as an ordered danger scale: the biome at the point must not come after
  /// q.Danger. With Biomes [A, B, C], Danger B and the point in C, 2 &gt; 1 gives false. An
  /// unlisted biome gives travel -1 and false, and an unlisted Danger gives limit -1, so every
  /// point fails.
  /// </summary>
  private static bool DangerAllowed(VillageRequest q,Vector3 point){ string biome=WorldGenerator.instance.GetBiome(point.x,point.z).ToString(); int travel=Array.FindIndex(NoticeContractRules.Biomes,b=>b.Equals(biome,StringComparison.OrdinalIgnoreCase)),limit=Array.IndexOf(NoticeContractRules.Biomes,q.Danger); return travel>=0 && travel<=limit; }
  internal static void Tick() {
    // Nothing runs without family state or when the session is networked.
    if(Plugin.Family==null || Plugin.Network.Networked) return;
    foreach(SettlementBoard board in SceneIndex.Get<SettlementBoard>().Where(b=>b!=null)) NoticeStorage.Ensure(board);
    // Requests posted by NPC employers are copied to an array because cancelling changes their
    // state during the loop.
    VillageRequest[] notices=Plugin.Family.Requests.Where(q=>q.NoticeContract && q.Employer!="" && (q.State=="Open"||q.State=="Accepted")).ToArray();
    // A Delivery request counts as resolved once its employer's home is gone or is no longer the
    // request's Project, or once the wanted good is no longer needed: fuel for Wood, food for
    // anything else. It counts as lost when a dead NPC worker holds it accepted.
    for(int i=0;i<notices.Length;i++){ VillageRequest q=notices[i]; Person employer=Plugin.Family.People.FirstOrDefault(p=>p.Id==q.Employer); HouseholdSite home=employer==null?null:Plugin.Family.HomeOf(employer); bool resolved=q.Task=="Delivery" && (home==null || home.Id!=q.Project || q.Item=="Wood" && HouseholdRequests.FuelNeed(home)==0 || q.Item!="Wood" && HouseholdRequests.FoodNeed(home)==0); bool lost=q.State=="Accepted" && !OwnedByPlayer(q) && Plugin.Family.People.Any(p=>p.Id==q.Worker && !p.Alive);
      // Cancelling comes first, then release of service jobs, then the refund.
      if(resolved || employer==null || !employer.Alive || lost) { q.Cancel(); if(BoardJobRules.Service(q)) BoardJobs.Release(q); CottageRequests.Refund(q); }
    }
    foreach(VillageRequest q in Plugin.Family.Requests.Where(q=>q.NoticeContract && q.Task=="Escort" && q.State=="Accepted").ToArray()) {
      // The worker's body is the local player for player-held jobs, or the NPC actor's body.
      Humanoid employer=Employer(q),worker=OwnedByPlayer(q) ? Player.m_localPlayer : (Plugin.Actors.TryGetValue(q.Worker,out FamilyActor actor) && actor ? actor.Body : null);
      // An NPC guard must be on Home orders, working and not recovering, and neither party may be
      // dead.
      bool eligible=(OwnedByPlayer(q) || Plugin.Actors.TryGetValue(q.Worker,out FamilyActor staff) && staff && staff.Person.Order=="Home" && staff.Person.Works && !staff.Recovering) && employer && worker && !employer.IsDead() && !worker.IsDead();
      // Time is not counted when separated, outside the biome limit on either side, when the board
      // is gone, or when the expedition rules block service; the rules object gets infinite
      // distance when the pair is not eligible.
      if(!ExpeditionRuntime.AllowsService(q) || !NoticeContractRules.ServeEscort(eligible,VillageRequestRuntime.Board(q.Board)!=null,eligible && DangerAllowed(q,employer.transform.position) && DangerAllowed(q,worker.transform.position),eligible ? Vector3.Distance(employer.transform.position,worker.transform.position) : float.PositiveInfinity)) q.Blocker="Protection time pauses while separated, outside the agreed biome limit, or the board is unavailable";
      else { q.RecordDelivery(q.Worker,1); if(q.State=="Completed" && !OwnedByPlayer(q) && Plugin.Actors.TryGetValue(q.Worker,out FamilyActor payee) && payee) { VillageRequestRuntime.Claim(q,payee.PersonalInventory); payee.SavePersonal(); } }
    }
    // ReturnCargo checks distance itself, so cargo moves only once the worker stands at the chest.
    foreach(VillageRequest q in Plugin.Family.Requests.Where(q=>q.NoticeContract && (q.State=="Completed" || q.State=="Cancelled")).ToArray()) if(Plugin.Actors.TryGetValue(q.Worker,out FamilyActor actor) && actor) ReturnCargo(actor,q);
    // RegisterHouse skips houses that are already registered, so calling it every tick is
    // harmless.
    foreach(VillageRequest q in Plugin.Family.Requests.Where(q=>q.AutoBuild && q.State=="Completed")) RegisterHouse(q);
    NoticeStorage.Capture();
  }
  internal static bool RecipeTag(ItemDrop.ItemData item,string tag,VillageRequest q)=>item.m_customData.TryGetValue(tag,out string id) && id==q.Id;
  /// <summary>
  /// Counts the units of one item in the worker's pack tagged as this request's input.
  /// </summary>
  private static int RecipeHeld(FamilyActor actor,VillageRequest q,string item)=>actor.Pack.GetInventory().GetAllItems().Where(i=>FamilyGear.PrefabName(i)==item && RecipeTag(i,"dynasties.board.input",q)).Sum(i=>i.m_stack);
  /// <summary>
  /// The stages go in this order: cooked output in hand goes to delivery, any ingredient short goes
  /// to fetching, otherwise cooking. An empty cost map leads straight to cooking.
  /// </summary>
  internal static string RecipeStage(FamilyActor actor,VillageRequest q) {
    Inventory inv=actor.Pack.GetInventory();
    if(inv.GetAllItems().Any(i=>RecipeTag(i,"dynasties.board.output",q))) return "NoticeRecipeDelivery";
    return Costs(q).Any(p=>RecipeHeld(actor,q,p.Key)<p.Value) ? "NoticeRecipeFetch" : "NoticeRecipe";
  }
  internal static void StepRecipe(FamilyActor actor,VillageRequest q) {
    // Only the actor's active, accepted, ready request moves a step.
    if(q.State!="Accepted" || VillageRequestRuntime.Active(actor)!=q || !Ready(actor,q,out _)) return;
    Container chest=VillageRequestRuntime.Chest(q); Inventory inv=actor.Pack.GetInventory(); string stage=RecipeStage(actor,q);
    // Fetching and delivery need the worker within 2.1 metres of the board chest; cooking needs it
    // within 4 metres of the kitchen.
    if(stage!="NoticeRecipe" && Vector3.Distance(actor.transform.position,chest.transform.position)>2.1f) return;
    if(stage=="NoticeRecipe" && Vector3.Distance(actor.transform.position,Kitchen(q).transform.position)>4f) return;
    // The step runs as a lambda that returns the units handled, with 0 when blocked.
    BoardTransferRecovery.Execute(actor,q,chest,()=>{
      // Delivery handles the first output stack only and caps it at the remaining quota. It goes
      // into the chest whole or not at all, and any earned balance is paid to the worker at once.
      if(stage=="NoticeRecipeDelivery") { ItemDrop.ItemData output=inv.GetAllItems().First(i=>RecipeTag(i,"dynasties.board.output",q)), item=NoticeStorage.MarkDelivery(output,q); item.m_customData.Remove("dynasties.board.output"); item.m_stack=Math.Min(item.m_stack,q.Quantity-q.Delivered); if(NativePropertyTransfer.Room(chest.GetInventory(),item)<item.m_stack) { q.Blocker="Board delivery storage is full"; return 0; } int accepted=NativePropertyTransfer.Insert(chest.GetInventory(),item); inv.RemoveItem(output,accepted); q.RecordDelivery(actor.Person.Id,accepted); if(q.Earned>q.Paid) VillageRequestRuntime.Claim(q,actor.PersonalInventory); actor.SavePack(); actor.SavePersonal(); Plugin.Persist(); return accepted; }
      // Fetching turns chest supply into pack input by swapping tags, up to each cost's shortfall.
      // It throws when weight or pack room falls short, or when supply runs out before the cost is
      // covered.
      if(stage=="NoticeRecipeFetch") { foreach(var cost in Costs(q)){ int remaining=cost.Value-RecipeHeld(actor,q,cost.Key); if(remaining<1) continue; foreach(var source in chest.GetInventory().GetAllItems().Where(i=>NoticeStorage.Supply(i,q) && FamilyGear.PrefabName(i)==cost.Key).ToArray()) { var moved=source.Clone(); moved.m_customData.Remove("dynasties.notice.supply"); moved.m_customData["dynasties.board.input"]=q.Id; moved.m_stack=Math.Min(remaining,source.m_stack); if(actor.Load+moved.GetWeight()>actor.Capacity || NativePropertyTransfer.Room(inv,moved)<moved.m_stack) throw new InvalidOperationException("Worker pack needs space for recipe ingredients"); int accepted=NativePropertyTransfer.Insert(inv,moved); chest.GetInventory().RemoveItem(source,accepted); remaining-=accepted; if(remaining==0) break; } if(remaining!=0) throw new InvalidOperationException("Reserved recipe ingredients are missing"); } actor.SavePack(); Plugin.Persist(); return 1; }
      // One batch has the recipe's output amount and is tagged as this request's output.
      Recipe recipe=Recipe(q); var batch=new PackItem{Prefab=q.Item,Stack=recipe.m_amount}; ItemDrop.ItemData food=FamilyGear.Build(batch) ?? throw new InvalidOperationException("Recipe output unavailable"); food.m_customData["dynasties.board.output"]=q.Id;
      // Room is checked before ingredients are used, so a full pack blocks the step without losing
      // anything.
      if(NativePropertyTransfer.Room(inv,food)<food.m_stack) { q.Blocker="Worker pack needs space for cooked food"; return 0; }
      // Ingredients tagged as this request's input are used up stack by stack until each cost is
      // covered.
      foreach(var cost in Costs(q)){ int remaining=cost.Value; foreach(var source in inv.GetAllItems().Where(i=>RecipeTag(i,"dynasties.board.input",q) && FamilyGear.PrefabName(i)==cost.Key).ToArray()) { int used=Math.Min(remaining,source.m_stack); inv.RemoveItem(source,used); remaining-=used; if(remaining==0) break; } if(remaining!=0) throw new InvalidOperationException("Reserved recipe ingredients are missing"); }
      if(NativePropertyTransfer.Insert(inv,food)!=food.m_stack) throw new InvalidOperationException("Cooked food does not fit"); actor.GetComponent<ZSyncAnimation>()?.SetTrigger("interact"); actor.SavePack(); Plugin.Persist(); return food.m_stack; },false);
  }
  /// <summary>
  /// Picks a house site once and remembers it in SiteChosen. It tries 24 candidates: radii 14, 22
  /// and 30 metres, each at 45-degree steps. Radius 22 at 90 degrees lies 22 metres along world +x
  /// from the board.
  /// </summary>
  internal static bool ChooseSite(VillageRequest q,Vector3 traveller) {
    if(q.SiteChosen) return true; SettlementBoard board=VillageRequestRuntime.Board(q.Board); if(!board) return false; HomeFixture original=q.Target;
    foreach(int radius in new[]{14,22,30}) for(int angle=0;angle<360;angle+=45){ Vector3 candidate=board.transform.position+Quaternion.Euler(0,angle,0)*Vector3.forward*radius;
      // Target and Yaw are set before the checks because SiteIssue reads them from q.
      if(CottagePlot.Ground(candidate,out float height)) { candidate.y=height+.05f; q.Yaw=angle; q.Target=new HomeFixture{Key=q.Id+"-site",X=candidate.x,Y=candidate.y,Z=candidate.z};
        // A site is refused within 12 metres of another open or accepted Build target, and it
        // needs a walking route to a point 5 metres behind it along the chosen facing.
        if(!Plugin.Family.Requests.Any(r=>r!=q && r.Task=="Build" && (r.State=="Open"||r.State=="Accepted") && Vector3.Distance(new Vector3(r.Target.X,r.Target.Y,r.Target.Z),candidate)<12f) && BoardJobs.SiteIssue(q)=="" && Cottage.WalkRoute(traveller,candidate+Quaternion.Euler(0,angle,0)*Vector3.back*5f)) { q.SiteChosen=true; Plugin.Persist(); return true; }
      }
    }
    // Target is restored after a failed search, but Yaw keeps the last angle tried.
    q.Target=original; return false;
  }
  internal static bool HouseUsable(VillageRequest q) {
    // Requests that do not auto-build always pass. House pieces are found through the build tag
    // holding this request id in their network data.
    if(!q.AutoBuild) return true; Piece[] pieces=SceneIndex.Get<Piece>().Where(p=>p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built","")==q.Id).ToArray();
    Bed[] beds=pieces.Select(p=>p.GetComponent<Bed>()).Where(b=>b).ToArray(); Container storage=pieces.Select(p=>p.GetComponent<Container>()).FirstOrDefault(c=>c);
    // Needs exactly one tagged piece per blueprint part, exactly four beds and at least one
    // container.
    if(pieces.Length!=BoardJobs.Parts(q.Item).Length || beds.Length!=4 || !storage) return false;
    // A temporary site is built only so Settlement.Status can judge it; an empty status means
    // usable.
    HouseholdSite site=new HouseholdSite{Name="Contract house",X=q.Target.X,Y=q.Target.Y,Z=q.Target.Z,Beds=beds.Select(Settlement.Fixture).ToList(),Chest=Settlement.Fixture(storage)}; site.Chests.Add(site.Chest); Settlement.Forget();
    return Settlement.Status(site)=="";
  }
  internal static void RegisterHouse(VillageRequest q) {
    // Home ids come from the request id, so a house is never designated twice.
    if(Plugin.Family.Homes.Any(h=>h.Id=="notice-home-"+q.Id) || !HouseUsable(q)) return; Piece[] pieces=SceneIndex.Get<Piece>().Where(p=>p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built","")==q.Id).ToArray();
    HouseholdSite home=new HouseholdSite{Id="notice-home-"+q.Id,Name="Notice-board house",X=q.Target.X,Y=q.Target.Y,Z=q.Target.Z};
    home.Beds=pieces.Select(p=>p.GetComponent<Bed>()).Where(b=>b).Select(Settlement.Fixture).ToList();
    home.Chests=pieces.Select(p=>p.GetComponent<Container>()).Where(c=>c).Select(Settlement.Fixture).ToList();
    // HouseUsable makes sure a container exists, so the first chest can serve as the home's main
    // chest.
    home.Chest=home.Chests[0]; Plugin.Family.Designate(home);
  }
  internal static void SubmitPlayerHouse(VillageRequest q) {
    NoticeStorage.Require(q);
    if(!OwnedByPlayer(q) || !q.AutoBuild || q.State!="Accepted" || !q.SiteChosen) throw new InvalidOperationException("Accept a house request first");
    // Each blueprint part is placed at the site, turned by the chosen yaw.
    Quaternion rotation=Quaternion.Euler(0,q.Yaw,0); Vector3 site=new Vector3(q.Target.X,q.Target.Y,q.Target.Z); CottagePart[] parts=BoardJobs.Parts(q.Item); List<Piece> selected=new();
    for(int part=0;part<parts.Length;part++) {
      CottagePart blueprint=parts[part]; Vector3 expected=site+rotation*blueprint.At;
      // A match must be a player-placed piece with the part's prefab hash, not already chosen,
      // untagged or tagged for this request, within 0.6 metres and 5 degrees of the expected pose.
      Piece match=SceneIndex.Get<Piece>().FirstOrDefault(p=>p && p.IsPlacedByPlayer() && !selected.Contains(p) && p.GetComponent<ZNetView>() is {} view && view.IsValid() && view.GetZDO().GetPrefab()==blueprint.Prefab.GetStableHashCode() && (view.GetZDO().GetString("dynasties.board.built","")=="" || view.GetZDO().GetString("dynasties.board.built","")==q.Id) && Vector3.Distance(p.transform.position,expected)<.6f && Quaternion.Angle(p.transform.rotation,rotation*Quaternion.Euler(0,blueprint.Yaw,0))<5);
      // The error gives the rounded x and z of the first missing part.
      if(!match) throw new InvalidOperationException("House blueprint is incomplete near "+Mathf.RoundToInt(expected.x)+", "+Mathf.RoundToInt(expected.z));
      selected.Add(match);
    }
    // Tagging comes before the usability check because HouseUsable finds pieces only by this tag;
    // each piece also records its part index.
    for(int part=0;part<selected.Count;part++) { ZNetView view=selected[part].GetComponent<ZNetView>(); view.ClaimOwnership(); view.GetZDO().Set("dynasties.board.built",q.Id); view.GetZDO().Set("board.part",part); }
    if(!HouseUsable(q)) throw new InvalidOperationException("House needs four sheltered usable beds, warmth and accessible storage");
    // All remaining parts count as delivered at once, and the player is paid through ClaimPlayer.
    NativeTransactionAcknowledgements.SaveBaseline(); q.RecordDelivery(PlayerWorker,q.Quantity-q.Delivered); ClaimPlayer(q); Plugin.Persist();
  }
  internal static bool TryPost(FamilyActor actor) {
    // Only a local, working, adult, settled NPC whose cooldown has passed may post. The total is
    // capped at 192 requests, and each employer may have one unsettled request apart from
    // Equipment ones.
    FamilyState family=Plugin.Family; Person person=actor.Person; if(family==null || Plugin.Network.Networked || !actor.LocalAuthority || !person.Alive || person.Age<18 || person.Candidate || person.ArrivalPending || person.BuildingHome || person.HomeSite!=null || person.IslandId!="" || DepartureRules.Leaving(person) || person.Order!="Home" || !person.Works || !actor.Brain.CanSocialize || actor.Recovering || family.PlayedSeconds<person.NextHouseholdRequest || family.Requests.Count>=192 || family.Requests.Any(q=>q.Task!="Equipment" && q.Employer==person.Id && !q.Settled)) return false;
    HouseholdSite home=family.HomeOf(person); if(home==null) return false;
    bool wantsFood=HouseholdRequests.FoodNeed(home)>0; int wood=HouseholdRequests.FuelNeed(home); if(!wantsFood && wood<1) return false;
    // Picks the nearest allowed, player-placed board within work range of the home that the actor
    // can walk to.
    SettlementBoard board=SceneIndex.Get<SettlementBoard>().Where(b=>b && VillagePieceAccess.Allows(b) && b.GetComponent<Piece>().IsPlacedByPlayer() && PrivateArea.CheckAccess(b.transform.position) && Vector3.Distance(Settlement.Position(home),b.transform.position)<=Plugin.WorkRange)
      .OrderBy(b=>Vector3.Distance(actor.transform.position,b.transform.position)).FirstOrDefault(b=>Cottage.WalkRoute(actor.transform.position,b.transform.position)); if(!board) return false;
    // Storage is set up for the chosen board even while the actor is still more than 3 metres away
    // and cannot post yet.
    NoticeStorage.Ensure(board); if(Vector3.Distance(actor.transform.position,board.transform.position)>3) return false;
    // The 120-second cooldown starts here, even if no payment is found below. The purse keeps 4 of
    // the reward, so 9 coins give a budget of 5.
    person.NextHouseholdRequest=family.PlayedSeconds+120; Inventory purse=actor.PersonalInventory; string reward="Coins"; int cost=Math.Max(0,VillageRequestRuntime.Count(purse,"Coins")-4);
    if(cost<1) { reward=new[]{"Raspberry","Blueberries"}.FirstOrDefault(item=>VillageRequestRuntime.Count(purse,item)>4); if(reward==null) return false; cost=VillageRequestRuntime.Count(purse,reward)-4; }
    // A food request asks for the berry not used as payment, at most 3; wood requests take at most
    // 10.
    string item=wantsFood?(reward=="Raspberry"?"Blueberries":"Raspberry"):"Wood"; int quantity=wantsFood?Math.Min(3,HouseholdRequests.FoodNeed(home)):Math.Min(10,wood);
    // Payment is the smaller of budget and quantity times reference price: 10 wood at price 2 with
    // a budget of 5 pays 5.
    int worth=Math.Max(1,BarterRules.ReferencePrice(item)),payment=Math.Min(cost,quantity*worth); if(payment<1) return false;
    var q=new VillageRequest{NoticeContract=true,Purpose="Notice",Employer=person.Id,Project=home.Id,Board=Settlement.Fixture(board),Chest=Settlement.Fixture(board.GetComponent<Container>()),Item=item,Quantity=quantity,Reward=reward,RewardQuantity=payment};
    // Escrow copies are recorded and validated before the purse is touched, so a throw from
    // Validate leaves the purse as it was.
    var escrow=payment; foreach(var coin in purse.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==reward).ToArray()) { var moved=coin.Clone();moved.m_stack=Math.Min(escrow,coin.m_stack);q.Escrow.Add(FamilyGear.SaveCargo(moved));escrow-=moved.m_stack;if(escrow==0)break; } q.Validate(); escrow=payment; foreach(var coin in purse.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==reward).ToArray()){ int used=Math.Min(escrow,coin.m_stack);purse.RemoveItem(coin,used);escrow-=used;if(escrow==0)break; }
    family.Requests.Add(q); actor.SavePersonal(); Plugin.Persist(); actor.WorkStatus="Posted a local request for "+item; return true;
  }
  /// <summary>
  /// An item is cargo when its input or output tag holds this request's id.
  /// </summary>
  internal static bool Cargo(ItemDrop.ItemData item,VillageRequest q) => new[]{"dynasties.board.input","dynasties.board.output"}.Any(tag=>item.m_customData.TryGetValue(tag,out string id) && id==q.Id);
  internal static void ReturnCargo(FamilyActor actor,VillageRequest q) {
    if((q.State!="Cancelled" && q.State!="Completed") || !actor.Pack || actor.Pack.IsInUse() || !actor.LocalAuthority) return; Container chest=VillageRequestRuntime.Chest(q);
    if(!chest || !NoticeStorage.Available(q,chest) || Vector3.Distance(actor.transform.position,chest.transform.position)>2.1f || !actor.Pack.GetInventory().GetAllItems().Any(i=>Cargo(i,q))) return;
    // Output returns to the chest as a delivery and input returns as supply. Stacks are capped by
    // chest room, so a full chest leaves the rest in the pack for a later pass.
    BoardTransferRecovery.Execute(actor,q,chest,()=>{ int moved=0; var inv=actor.Pack.GetInventory(); foreach(var source in inv.GetAllItems().Where(i=>Cargo(i,q)).ToArray()) { var item=source.Clone(); bool output=item.m_customData.ContainsKey("dynasties.board.output"); item.m_customData.Remove("dynasties.board.input"); item.m_customData.Remove("dynasties.board.output"); item.m_customData[output?"dynasties.notice.delivery":"dynasties.notice.supply"]=q.Id; item.m_stack=Math.Min(item.m_stack,NativePropertyTransfer.Room(chest.GetInventory(),item)); if(item.m_stack<1) continue; int accepted=NativePropertyTransfer.Insert(chest.GetInventory(),item); inv.RemoveItem(source,accepted); moved+=accepted; } actor.SavePack(); Plugin.Persist(); return moved; },false);
  }
  internal static void CollectNpc(FamilyActor actor) {
    FamilyState family=Plugin.Family; if(family==null || Plugin.Network.Networked || !actor.LocalAuthority || !actor.Pack || actor.Pack.IsInUse()) return;
    // Refunds are claimed into the employer's personal inventory before the chest checks.
    foreach(VillageRequest q in family.Requests.Where(q=>q.NoticeContract && q.Employer==actor.Person.Id).ToArray()) { if(q.Refund>q.Refunded) { VillageRequestRuntime.Claim(q,actor.PersonalInventory,true); actor.SavePersonal(); }
      // Collection needs the employer within 3 metres of the chest. It takes delivered goods, and
      // leftover supply once the request is finished.
      Container chest=VillageRequestRuntime.Chest(q); if(!chest || !NoticeStorage.Available(q,chest) || Vector3.Distance(actor.transform.position,chest.transform.position)>3 || !chest.GetInventory().GetAllItems().Any(i=>NoticeStorage.Delivery(i,q)||((q.State=="Completed" || q.State=="Cancelled") && NoticeStorage.Supply(i,q)))) continue;
      if(q.Task=="Equipment") EquipmentRequests.Collect(actor,q,chest);
      else BoardTransferRecovery.Execute(actor,q,chest,()=>{ int moved=NoticeStorage.Move(chest.GetInventory(),actor.Pack.GetInventory(),i=>NoticeStorage.Delivery(i,q)||((q.State=="Completed" || q.State=="Cancelled") && NoticeStorage.Supply(i,q)),strip:true); actor.SavePack(); Plugin.Persist(); return moved; },false); }
  }
}

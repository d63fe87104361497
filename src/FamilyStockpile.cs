/*
 * Keeps resource counts for player-built pile pieces as an integer in each piece's ZDO, not as
 * items. Villagers deposit carried resources and draw wood for fuel, while the local player
 * designates, undesignates, deposits and withdraws. Each write first claims ownership of the
 * pile's view and then updates the count under CountKey or the flag under EnabledKey. DeliveryPlan
 * limits how much an actor may deposit. A Harmony prefix spills the stored count as item drops
 * when a designated pile is destroyed.
 */
using System;using System.Collections.Generic;using System.Linq;using HarmonyLib;using UnityEngine;
namespace ZalvaTor
{
 internal static class FamilyStockpile
 {
  /// <summary>
  /// Room is Capacity minus Count, floored at 0; a count of 990 leaves 10.
  /// </summary>
  internal const int Capacity=1000;
  internal static bool Supported(string resource)=>resource=="Flint"||resource=="Wood"||resource=="Stone"||resource=="RoundLog"||resource=="FineWood";
  internal static bool UsesPile(Vector3 home,string resource)=>Supported(resource);
  /// <summary>
  /// An EmptyStockpile component's ResourceId takes precedence over the prefab-name mapping. Any
  /// unmapped piece yields "", which the other methods treat as not a pile.
  /// </summary>
  internal static string Resource(Piece piece)
  {
   if(!piece)return "";
   var empty=piece.GetComponent<EmptyStockpile>();if(empty)return empty.ResourceId;
   switch(Utils.GetPrefabName(piece.gameObject))
   {
    case "wood_stack":return "Wood";case "stone_pile":return "Stone";case "flint_pile":return "Flint";case "wood_fine_stack":return "FineWood";case "wood_core_stack":return "RoundLog";default:return "";
   }
  }
  internal static string Label(Piece piece)=>Localization.instance.Localize(piece.m_name);
  /// <summary>
  /// Null when the piece, its view or a valid ZDO is missing; callers reading through ?. then see 0
  /// or false.
  /// </summary>
  internal static ZDO Data(Piece piece){var view=piece?piece.GetComponent<ZNetView>():null;return view&&view.IsValid()?view.GetZDO():null;}
  /// <summary>
  /// The stored flag wins once written. Before that the default is true only for a player-placed
  /// EmptyStockpile, so mapped vanilla stacks stay off until Designate is called.
  /// </summary>
  internal static bool Designated(Piece piece)=>Data(piece)?.GetBool(EnabledKey,piece.GetComponent<EmptyStockpile>()&&piece.IsPlacedByPlayer())??false;
  /// <summary>
  /// Builds the reason in order: no pile built, none within WorkRange (the nearest distance is
  /// rounded up, so 31.2 m reads "32 m"), none accessible, and otherwise a designation problem.
  /// </summary>
  internal static string MissingReason(Vector3 home,string resource)
  {
   var prefabs=All().Where(p=>Resource(p)==resource&&p.IsPlacedByPlayer()).ToArray();
   string name=resource.ToLowerInvariant();
   if(prefabs.Length==0)return "No "+name+" stockpile found in loaded areas";
   var inRange=prefabs.Where(p=>Vector3.Distance(home,p.transform.position)<=DynastyPlugin.Instance.WorkRange).ToArray();
   if(inRange.Length==0)return "Nearest "+name+" stockpile is "+Mathf.CeilToInt(prefabs.Min(p=>Vector3.Distance(home,p.transform.position)))+" m from this worker's home - outside work range";
   if(!inRange.Any(Accessible))return "Nearby "+name+" stockpile is inaccessible (ward or unavailable world data)";
   return "Nearby "+name+" stockpile is disabled or needs designation - use the pile or settlement board";
  }
  /// <summary>
  /// Negative stored counts read as 0.
  /// </summary>
  internal static int Count(Piece piece)=>Math.Max(0,Data(piece)?.GetInt(CountKey,0)??0);
  internal static int Room(Piece piece)=>Math.Max(0,Capacity-Count(piece));
  /// <summary>
  /// Requires a village permission, a recognised resource, live ZDO data, a player-placed piece and
  /// ward access at the pile's position.
  /// </summary>
  internal static bool Accessible(Piece piece)=>VillagePieceAccess.Allows(piece)&&Resource(piece)!=""&&Data(piece)!=null&&piece.IsPlacedByPlayer()&&PrivateArea.CheckAccess(piece.transform.position);
  internal static void Forget(){SceneIndex.Forget<Piece>();_nextScan=0;_pieces=Array.Empty<Piece>();}
  internal static Piece[] All(){return Array.Empty<Piece>();}
  static Piece[] HistoricalAll()
  {
   if(_scene!=ZNetScene.instance||Time.time>=_nextScan){_scene=ZNetScene.instance;_nextScan=Time.time+2f;_pieces=SceneIndex.Get<Piece>().Where(p=>Resource(p)!="").ToArray();}
   return _pieces.Where(p=>p).ToArray();
  }
  internal static Piece[] Near(Vector3 home,string resource)=>All().Where(p=>Designated(p)&&Accessible(p)&&Resource(p)==resource&&Vector3.Distance(home,p.transform.position)<=DynastyPlugin.Instance.WorkRange).ToArray();
  internal static void Designate(Piece piece)
  {
   if(!Accessible(piece)||Vector3.Distance(Player.m_localPlayer.transform.position,piece.transform.position)>6f)throw new InvalidOperationException("Stand within 6 metres of an accessible pile you built.");
   piece.GetComponent<ZNetView>().ClaimOwnership();Data(piece).Set(EnabledKey,true);
  }
  /// <summary>
  /// Only an empty pile may be undesignated. Clearing the flag on a pile that holds a count would
  /// make Deposit, FetchFuel and Withdraw refuse it and leave it out of the drop-on-destroy prefix.
  /// </summary>
  internal static void Remove(Piece piece)
  {
   if(!Accessible(piece)||Count(piece)!=0||Vector3.Distance(Player.m_localPlayer.transform.position,piece.transform.position)>6f)throw new InvalidOperationException("Stand beside the empty stockpile to remove its designation.");
   piece.GetComponent<ZNetView>().ClaimOwnership();Data(piece).Set(EnabledKey,false);
  }
  internal static int Available(FamilyActor actor,ItemDrop.ItemData item)=>DeliveryPlan.Build(actor).Space(actor,item);
  internal static Piece Destination(FamilyActor actor)=>DeliveryPlan.Build(actor).Loads.Where(l=>l.Actor==actor&&l.Target is Piece).Select(l=>(Piece)l.Target).FirstOrDefault();
  /// <summary>
  /// Returns the number moved, or 0 unless the pile is designated and accessible, the actor is
  /// within 2.1 m, and the pile lies within WorkRange of the actor's home.
  /// </summary>
  internal static int Deposit(FamilyActor actor,Piece piece)
  {
   if(!Designated(piece)||!Accessible(piece)||Vector3.Distance(actor.transform.position,piece.transform.position)>2.1f||Vector3.Distance(Settlement.HomeFor(actor.Person),piece.transform.position)>DynastyPlugin.Instance.WorkRange)return 0;
   var inv=actor.Pack?.GetInventory();if(inv==null)return 0;
   piece.GetComponent<ZNetView>().ClaimOwnership();
   // The plan is built once before the loop, while Room is re-read for every item because each
   // deposit raises the count.
   var plan=DeliveryPlan.Build(actor);
   int total=0;
   // Iterates a snapshot because RemoveItem changes the inventory during the loop.
   foreach(var item in inv.GetAllItems().ToArray())
   {
    if(!item.m_dropPrefab||item.m_dropPrefab.name!=Resource(piece))continue;
    // Takes the smallest of stack, remaining room and planned amount; a stack of 30 with room 20
    // and a plan of 50 moves 20.
    int add=Math.Min(item.m_stack,Math.Min(Room(piece),plan.Amount(actor,piece,item)));
    if(add<=0)continue;
    inv.RemoveItem(item,add);Data(piece).Set(CountKey,Count(piece)+add);total+=add;
   }
   if(total>0)actor.SavePack();
   return total;
  }
  /// <summary>
  /// Picks the nearest designated wood pile with stock that the actor may attempt the FetchFuel
  /// chore on, or null.
  /// </summary>
  internal static Piece FuelSource(FamilyActor actor)=>Near(Settlement.HomeFor(actor.Person),"Wood").Where(p=>Count(p)>0&&actor.CanTryChore("FetchFuel",p)).OrderBy(p=>Vector3.Distance(actor.transform.position,p.transform.position)).FirstOrDefault();

  internal static bool FetchFuel(FamilyActor actor,Piece piece,int wanted=1)
  {
   if(!Designated(piece)||!Accessible(piece)||Resource(piece)!="Wood"||Count(piece)<=0||Vector3.Distance(actor.transform.position,piece.transform.position)>2.1f||Vector3.Distance(Settlement.HomeFor(actor.Person),piece.transform.position)>DynastyPlugin.Instance.WorkRange)return false;
   var item=FamilyGear.Build(new GearSlot{Prefab="Wood"});var inv=actor.Pack?.GetInventory();
   if(item==null||inv==null||!inv.CanAddItem(item))return false;
   // Takes wanted clamped to 1..5, then limited by the pile count and the carry room. With wanted
   // 8, count 3 and room 10 that gives 3. requested is captured before AddItem, and the count
   // drops only after the add succeeds.
   item.m_stack=Math.Min(Math.Min(5,Math.Max(1,wanted)),Math.Min(Count(piece),FamilyWork.CarryRoom(actor,item)));if(item.m_stack<=0)return false;int requested=item.m_stack;if(!inv.AddItem(item))return false;
   piece.GetComponent<ZNetView>().ClaimOwnership();Data(piece).Set(CountKey,Count(piece)-requested);actor.SavePack();return true;
  }
  internal static int DepositPlayer(Piece piece,ItemDrop.ItemData selected=null)
  {
   var player=Player.m_localPlayer;
   if(!player||!Designated(piece)||!Accessible(piece)||Vector3.Distance(player.transform.position,piece.transform.position)>6f)throw new InvalidOperationException("Stand within 6 metres of an accessible designated stockpile.");
   var inv=player.GetInventory();string resource=Resource(piece);
   // With selected given, only that exact item object is moved.
   var matching=inv.GetAllItems().Where(item=>item.m_dropPrefab&&item.m_dropPrefab.name==resource&&(selected==null||item==selected)).ToArray();
   if(matching.Length==0)throw new InvalidOperationException("You are not carrying matching resources for this stockpile.");
   // If claiming did not make this peer the owner, the deposit is refused rather than written.
   var zdo=piece.GetComponent<ZNetView>();zdo.ClaimOwnership();if(!zdo.IsOwner())throw new InvalidOperationException("Stockpile is busy. Try again.");
   if(Room(piece)==0)throw new InvalidOperationException("This stockpile is full.");
   int moved=0;
   foreach(ItemDrop.ItemData item in matching)
   {
    // Room is re-read for each stack and the loop stops once the pile is full. With room 15 and
    // two stacks of 10, it moves 10 and then 5.
    int add=Math.Min(item.m_stack,Room(piece));
    if(add<=0)break;
    inv.RemoveItem(item,add);Data(piece).Set(CountKey,Count(piece)+add);moved+=add;
   }
   DynastyPlugin.Instance.Say("Deposited "+moved+" into "+Label(piece)+".");
   return moved;
  }
  internal static void Withdraw(Piece piece)
  {
   if(!Designated(piece)||!Accessible(piece)||Vector3.Distance(Player.m_localPlayer.transform.position,piece.transform.position)>6f)throw new InvalidOperationException("Stand within 6 metres of the stockpile.");
   var item=FamilyGear.Build(new GearSlot{Prefab=Resource(piece)});if(item==null)return;
   var inv=Player.m_localPlayer.GetInventory();
   // At most one full item stack per withdrawal, also limited by the pile count and by free
   // inventory room.
   int requested=Math.Min(Count(piece),Math.Min(item.m_shared.m_maxStackSize,FamilyWork.RoomFor(inv,item)));
   if(requested<=0)throw new InvalidOperationException("The pile is empty or your inventory is full.");
   item.m_stack=requested;
   // A failed add returns silently and leaves the count unchanged.
   if(!inv.AddItem(item))return;
   piece.GetComponent<ZNetView>().ClaimOwnership();Data(piece).Set(CountKey,Count(piece)-requested);
   DynastyPlugin.Instance.Say("Took "+requested+" from "+Label(piece)+".");
  }
  const string EnabledKey="dynasties.stockpile",CountKey="dynasties.stockpile.count";
  static float _nextScan;static ZNetScene _scene;static Piece[] _pieces=Array.Empty<Piece>();
  [HarmonyPatch(typeof(WearNTear),"Destroy")]static class DropStoredCargo{
   /// <summary>
   /// Only the ZDO owner spills the cargo, so each peer does not drop its own copy. It drops clones
   /// in chunks of the maximum stack size and writes the remaining count after each one; 120 with a
   /// maximum of 50 drops 50, 50 and 20.
   /// </summary>
   static void Prefix(WearNTear __instance){var piece=__instance.GetComponent<Piece>();if(!piece||!Designated(piece)||Count(piece)<=0)return;var zdo=piece.GetComponent<ZNetView>();if(!zdo||!zdo.IsOwner())return;var item=FamilyGear.Build(new GearSlot{Prefab=Resource(piece)});if(item==null)return;int remaining=Count(piece);while(remaining>0){int n=Math.Min(remaining,item.m_shared.m_maxStackSize),take=n;ItemDrop.ItemData one=item.Clone();one.m_stack=n;ItemDrop.DropItem(one,take,piece.transform.position+Vector3.up,Quaternion.identity);remaining-=n;Data(piece).Set(CountKey,remaining);}}}
 }
}

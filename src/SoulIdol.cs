/*
 * Adds a craftable Soul Idol item and moves one adult family member into or out of it. The item is
 * built once by cloning the GoblinTotem prefab, then added to ObjectDB and ZNetScene through
 * Harmony postfixes. Using an idol on a follower stores that person as JSON in the item's custom
 * data, and using it at an altar brings them back. Both actions need a repeated use within 15
 * seconds to confirm. Each one then runs inside Transaction, which snapshots the family, inventory
 * and player data, applies the change, saves, and restores the snapshot if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor
{
 // Portable Soul Idols hold one adult person, stored in the item's custom data.
 internal static class SoulIdol
 {
  /// <summary>
  /// An idol counts as occupied exactly when its custom data holds PayloadKey.
  /// </summary>
  internal const string PrefabName="Dynasties_SoulIdol"; internal const string PayloadKey="dynasties.soul.v1";
  /// <summary>
  /// _prefab and _recipe are built once by Ensure and shared by every later registration.
  /// </summary>
  static GameObject _holder,_prefab; static Recipe _recipe; static ConfigEntry<bool> _imports;
  /// <summary>
  /// Pending confirmation: the idol, a target string and a deadline in unscaled time.
  /// </summary>
  static ItemDrop.ItemData _confirmItem; static string _confirmTarget=""; static float _confirmUntil;
  // Test-only fault injection; null and ineffective in normal play.
  internal static Action<string> TestCheckpoint;
  static DynastyPlugin Plugin=>DynastyPlugin.Instance;
  internal static bool IsIdol(ItemDrop.ItemData item){return item?.m_dropPrefab && item.m_dropPrefab.name==PrefabName;}
  /// <summary>
  /// Ensure does nothing once _prefab exists. If the source totem cannot be found, it builds
  /// nothing and the callers return early.
  /// </summary>
  static void Ensure(Func<string,GameObject> find)
  {
   if(_prefab)return;
   var src=find("GoblinTotem"); if(!src)return;
   // Parenting the clone under an inactive holder keeps it from running in the scene, and
   // DontDestroyOnLoad keeps it across scene loads.
   _holder=new GameObject("DynastiesSoulIdolTemplate"); _holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_holder);
   _prefab=UnityEngine.Object.Instantiate(src,_holder.transform,false); _prefab.name=PrefabName;
   // The item data and its shared data are both copied so that renaming and resizing do not change
   // the totem. MemberwiseClone is shallow, so reference-typed fields still point at the totem's
   // objects.
   var drop=_prefab.GetComponent<ItemDrop>(); drop.m_itemData=drop.m_itemData.Clone();
   drop.m_itemData.m_shared=(ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(drop.m_itemData.m_shared,null);
   // Drops made from this item point back to the clone, which is what IsIdol checks.
   drop.m_itemData.m_dropPrefab=_prefab;
   var s=drop.m_itemData.m_shared;
   s.m_name="Soul Idol"; s.m_description="Use an empty idol on your adult companion or their memorial ashes. Use an occupied idol at a Dynasty Altar. Repeat the action to confirm.";
   // A stack size of 1 is required, because RequireUsable rejects any stack other than 1. The
   // custom data is cleared so a newly crafted idol starts empty.
   s.m_maxStackSize=1; s.m_maxQuality=1; s.m_weight=1f; s.m_useDurability=false; s.m_questItem=false; drop.m_itemData.m_customData.Clear();
   _recipe=ScriptableObject.CreateInstance<Recipe>(); _recipe.name="Dynasties_SoulIdolRecipe"; _recipe.m_item=drop; _recipe.m_amount=1; _recipe.m_enabled=true; _recipe.m_minStationLevel=1;
   _recipe.m_resources=new[]{Cost(find,"Stone",5),Cost(find,"Resin",5),Cost(find,"GreydwarfEye",1)};
   // This binding runs only on the first successful Ensure. Until then _imports is null, and
   // Release treats null as false.
   _imports=Plugin.Config.Bind("Soul Idols","AllowSoloWorldImports",false,"Allow your character's Soul Idols from other solo worlds. Multiplayer transfers remain disabled pending host transaction support.");
  }
  static Piece.Requirement Cost(Func<string,GameObject> find,string name,int amount)=>new Piece.Requirement{m_resItem=find(name).GetComponent<ItemDrop>(),m_amount=amount};
  static void Register(ObjectDB db)
  {
   Ensure(db.GetItemPrefab); if(!_prefab||!_recipe)return;
   // UpdateRegisters rebuilds ObjectDB's lookups so the newly added prefab can be found. The
   // Contains checks make repeated calls harmless.
   if(!db.m_items.Contains(_prefab)){db.m_items.Add(_prefab); AccessTools.Method(typeof(ObjectDB),"UpdateRegisters").Invoke(db,null);}
   if(!db.m_recipes.Contains(_recipe))db.m_recipes.Add(_recipe);
  }
  internal static string Label(ItemDrop.ItemData item)
  {
   // When the stored JSON fails to decode, the payload is left in place and only the label reports
   // it as unreadable.
   if(!item.m_customData.TryGetValue(PayloadKey,out var json))return "Soul Idol (empty)";
   try{var soul=SoulIdolRules.Decode(json);return "Soul Idol: "+soul.Person.Name+(soul.Deceased?" — deceased soul":" — living follower");}
   catch{return "Soul Idol (unreadable record; contents preserved)";}
  }
  static void RequireUsable(ItemDrop.ItemData item)
  {
   // These checks run in order: carried and single, solo world, character acknowledgement, board
   // recovery, then wage recovery. Each one throws a message meant for the player.
   if(!Plugin.CanPlay||Plugin.Family==null||!IsIdol(item)||item.m_stack!=1||!Player.m_localPlayer.GetInventory().GetAllItems().Contains(item))throw new InvalidOperationException("Carry this Soul Idol in your inventory and begin your dynasty first.");
   if(Plugin.Network.Networked)throw new InvalidOperationException("Soul Idols currently work in solo worlds. Multiplayer transfers await host transaction support.");
   NativeTransactionAcknowledgements.RequireLocalCharacter(); BoardTransferRecovery.RequireReady();
   if(!WageRecovery.Recover())throw new InvalidOperationException("A wage transaction awaits its original resident and treasury before Soul Idol transfer.");
  }
  static bool Confirm(ItemDrop.ItemData item,string target,string message)
  {
   // The first use arms the confirmation and returns false. A second use with the same item and
   // target before the deadline returns true and disarms it. For example, a first use at t=100
   // sets the deadline to 115. A second use at 110 confirms, while one at 116 just re-arms.
   if(ReferenceEquals(_confirmItem,item)&&_confirmTarget==target&&Time.unscaledTime<_confirmUntil){_confirmItem=null;_confirmTarget="";return true;}
   _confirmItem=item;_confirmTarget=target;_confirmUntil=Time.unscaledTime+15f;
   Plugin.Say(message+" Use the same idol on this target again within 15 seconds to confirm.");
   return false;
  }
  internal static void Bind(ItemDrop.ItemData item,Person p)
  {
   RequireUsable(item);
   if(item.m_customData.ContainsKey(PayloadKey))throw new InvalidOperationException("This idol already holds a person.");
   var family=Plugin.Family; SoulIdolRules.CheckBinding(family,p);
   if(p.Alive){if(!Plugin.Near(p))throw new InvalidOperationException("Stand beside your companion.");}
   else if(!FamilyRemains.Near(p))throw new InvalidOperationException("Stand beside their memorial.");
   if(!Confirm(item,"bind:"+p.Id,(p.Alive?"Enter Soul Idol: ":"Collect soul: ")+p.Name+(p.Alive?". Their equipment and belongings travel with them.":". Their equipment stays behind.")))return;
   // Capturing the live actor's state first means the snapshot records its current condition. The
   // actor check skips destroyed Unity objects.
   if(Plugin.Actors.TryGetValue(p.Id,out var actor)&&actor)actor.CaptureState();
   var soul=SoulIdolRules.Snapshot(family,p,Player.m_localPlayer.GetPlayerID());
   var json=SoulIdolRules.Encode(soul);
   // The payload is written only inside the transaction, so a rollback leaves the idol empty. The
   // actor is despawned only in the finish step, after the save succeeds.
   Transaction(()=>{
    item.m_customData[PayloadKey]=json; SoulIdolRules.MarkBound(family,p,soul);
    family.Remember(p.Name+(soul.Deceased?"'s soul entered an idol.":" entered a Soul Idol."));
   },()=>{ if(actor){Plugin.Actors.Remove(p.Id);actor.Despawn();}});
   Plugin.Say(Label(item)+". Bring it to a Dynasty Altar.");
  }
  internal static void Release(ItemDrop.ItemData item,SummonAltar altar)
  {
   RequireUsable(item);
   if(!altar.Accessible||Vector3.Distance(Player.m_localPlayer.transform.position,altar.transform.position)>6f)throw new InvalidOperationException("Stand beside an accessible Dynasty Altar.");
   // An empty idol is rejected before any decoding or landing check.
   if(!item.m_customData.TryGetValue(PayloadKey,out var json))throw new InvalidOperationException("This idol is empty. Use it on a follower or memorial ashes first.");
   var soul=SoulIdolRules.Decode(json);
   if(!SummonAltar.TryLanding(altar.transform.position,out var land))throw new InvalidOperationException("Clear a safe, dry arrival space beside the altar.");
   // Validate the release on a copy of the family before touching the live state.
   SoulIdolRules.Release(FamilyJson.Read(FamilyJson.Write(Plugin.Family,false)),soul,Player.m_localPlayer.GetPlayerID(),_imports?.Value==true);
   // Every carried and equipped item must be buildable in this world before the idol may be
   // emptied.
   foreach(var x in soul.Person.Pack.Concat(soul.Person.Personal))if(FamilyGear.Build(x)==null)throw new InvalidOperationException("An item carried by this follower is unavailable here. The idol is unchanged.");
   foreach(var g in soul.Person.Gear)if(FamilyGear.Build(g)==null)throw new InvalidOperationException("Equipment carried by this follower is unavailable here. The idol is unchanged.");
   if(soul.Deceased&&(!Plugin.Has("Resin",10)||!Plugin.Has("GreydwarfEye",5)))throw new InvalidOperationException("Resurrection requires 10 resin and 5 greydwarf eyes.");
   // The target includes the soul token and the altar instance, so switching to another altar
   // re-arms the confirmation instead of completing it.
   if(!Confirm(item,"release:"+soul.Token+":"+altar.GetInstanceID(),(soul.Deceased?"Resurrect ":"Release ")+soul.Person.Name+(soul.Deceased?" as a fertile young adult. Offering: 10 resin, 5 greydwarf eyes.":" with their stored age, health and belongings.")))return;
   Transaction(()=>{
    // The release is run again, now on the live family, and the returned person is placed at the
    // landing spot found earlier.
    var p=SoulIdolRules.Release(Plugin.Family,soul,Player.m_localPlayer.GetPlayerID(),_imports?.Value==true); p.X=land.x;p.Y=land.y;p.Z=land.z; if(soul.Deceased){Plugin.Spend("Resin",10);Plugin.Spend("GreydwarfEye",5);}
    item.m_customData.Remove(PayloadKey);
   },()=>Plugin.RefreshActors());
   Plugin.Say(soul.Person.Name+(soul.Deceased?" has returned to life.":" has left the Soul Idol."));
  }
  // Snapshot family and inventory, apply the change, then persist; the snapshot is restored on failure.
  static void Transaction(Action apply,Action finish)
  {
   // The family is serialized before apply runs. This serialized copy is what the rollback reads.
   var family=Plugin.Family; var familyJson=FamilyJson.Write(family,false);
   var player=Player.m_localPlayer; var inv=player.GetInventory();
   // The inventory is saved into a package and the player's custom data is copied, so both can be
   // put back if the transaction fails.
   var saved=new ZPackage(); inv.Save(saved);
   var custom=new Dictionary<string,string>(player.m_customData);
   SoulTransferTransaction.Run(
    apply,()=>{
     var a=FamilyJson.Read(familyJson);
     // Restore saved field values into the live Person objects so existing references stay valid.
     foreach(var original in family.People){
      // People added during apply have no entry in the snapshot and are skipped here. They also
      // drop out of the list rebuilt below.
      var restored=a.People.FirstOrDefault(p=>p.Id==original.Id); if(restored==null)continue;
      foreach(var f in typeof(Person).GetFields())f.SetValue(original,f.GetValue(restored));
     }
     // Live objects are reused where the ids match. A person removed during apply comes back as
     // the freshly read object.
     a.People=a.People.Select(p=>family.People.FirstOrDefault(old=>old.Id==p.Id)??p).ToList();
     // Every public instance field of FamilyState is copied onto the live family object, including
     // the rebuilt People list.
     foreach(var f in typeof(FamilyState).GetFields(BindingFlags.Instance|BindingFlags.Public))f.SetValue(family,f.GetValue(a));
     inv.Load(new ZPackage(saved.GetArray())); player.m_customData.Clear();foreach(var v in custom)player.m_customData[v.Key]=v.Value;
     // After a rollback, the player must confirm again from the start.
     _confirmItem=null;_confirmTarget="";
    },()=>{
     // This is the persist step. Any exception here leads to the snapshot being restored.
     if(SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableCharacterSaving))throw new InvalidOperationException("Character saving is disabled; Soul Idol transfer cancelled.");
     AccessTools.Method(typeof(Inventory),"Changed").Invoke(inv,new object[]{true,false});Plugin.Persist(null);
     // The character stamp is read before saving. A save only counts if Save returns true and the
     // stamp has increased since then.
     var stamp=NativeTransactionAcknowledgements.CharacterStamp();var profile=Game.instance.GetPlayerProfile();profile.SavePlayerData(player);profile.SaveLogoutPoint();
     if(!profile.Save()||NativeTransactionAcknowledgements.CharacterStamp()<=stamp)throw new InvalidOperationException("Character save failed; Soul Idol transfer cancelled.");
    },
    ()=>{finish();Plugin.SaveBackup();},RemovedContentMigration.IsolatedTest?TestCheckpoint:null);
  }
  /// <summary>
  /// Registration runs on both Awake and CopyOtherDB, so every ObjectDB instance gets the idol and
  /// its recipe.
  /// </summary>
  [HarmonyPatch(typeof(ObjectDB),"Awake")] static class DatabaseAwake{static void Postfix(ObjectDB __instance){Register(__instance);}}
  [HarmonyPatch(typeof(ObjectDB),"CopyOtherDB")] static class DatabaseCopy{static void Postfix(ObjectDB __instance){Register(__instance);}}
  [HarmonyPatch(typeof(ZNetScene),"Awake")] static class SceneAwake{static void Postfix(ZNetScene __instance){
   Ensure(__instance.GetPrefab);if(!_prefab)return;
   ((Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(__instance))[PrefabName.GetStableHashCode()]=_prefab;
   // ObjectDB may already exist when the scene wakes, so it is registered here as well.
   if(!__instance.m_prefabs.Contains(_prefab))__instance.m_prefabs.Add(_prefab);if(ObjectDB.instance)Register(ObjectDB.instance);}}
  [HarmonyPatch(typeof(Container),"UseItem")] static class FollowerUse{static bool Prefix(Container __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result){
   // This applies only to containers that carry a FamilyActor, when the local player uses an idol.
   // Every other case runs the original UseItem.
   var actor=__instance.GetComponent<FamilyActor>(); if(!actor||user!=Player.m_localPlayer||!IsIdol(item))return true;
   // Setting __result and returning false skips the original container use. The check that the
   // follower belongs to this player happens inside the action.
   __result=true;Plugin.Act(()=>{if(!actor.LocalAuthority)throw new InvalidOperationException("That follower belongs to another player.");Bind(item,actor.Person);});return false;}}
  /// <summary>
  /// The idol's label is added to the end of the standard tooltip.
  /// </summary>
  [HarmonyPatch(typeof(ItemDrop.ItemData),"GetTooltip",new Type[]{typeof(ItemDrop.ItemData),typeof(int),typeof(bool),typeof(float),typeof(int),typeof(bool)})]
  static class Tooltip{static void Postfix(ItemDrop.ItemData item,ref string __result){if(IsIdol(item))__result+="\n\n"+Label(item);}}
 }
}

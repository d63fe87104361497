/*
 * Moves gear between a companion's worn slots and three inventories: the player's, the companion's
 * pack container and their personal inventory. It also picks tools, bows and armour for the
 * companion automatically. Worn gear is saved on the person as slot records, and Live finds the
 * matching object in the body inventory by prefab name and a slot tag in its custom data. Manual
 * changes go through Validate, which throws InvalidOperationException with a message meant for the
 * player. Automatic paths skip Validate and either return quietly or catch the exception and set
 * WorkStatus. Each completed change reapplies gear and then saves the pack, the personal inventory
 * and plugin state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ZalvaTor;
static class FamilyEquipment {
  internal const string SlotTag="dynasties.gear.slot";
  /// <summary>
  /// An axe or pickaxe counts as a tool only when its chop or pickaxe damage is above zero; without
  /// that damage it is treated as a weapon.
  /// </summary>
  internal static bool IsTool(ItemDrop.ItemData item)=>item!=null&&(FamilyGear.PrefabName(item)=="Hammer"||FamilyGear.PrefabName(item)=="Hoe"||FamilyFarming.IsCultivator(item)||(item.m_shared.m_skillType==Skills.SkillType.Axes&&item.GetDamage().m_chop>0)||(item.m_shared.m_skillType==Skills.SkillType.Pickaxes&&item.GetDamage().m_pickaxe>0));
  internal static bool Fits(string slot,ItemDrop.ItemData item) {
    if(item==null||!item.m_dropPrefab)return false;
    if(slot=="Backpack")return item.m_dropPrefab.name=="Dynasties_Backpack";
    if(slot=="Tool")return IsTool(item);
    // Axes and pickaxes that count as tools may also go in the weapon slot, but hammers, hoes and
    // cultivators may not. Every other item uses the slot FamilyGear assigns to it.
    if(slot=="Weapon"&&IsTool(item))return !FamilyFarming.IsCultivator(item)&&FamilyGear.PrefabName(item)!="Hoe"&&FamilyGear.PrefabName(item)!="Hammer";
    return FamilyGear.SlotFor(item)==slot;
  }
  static void Validate(FamilyActor actor) {
    // Independent or departing companions get the trade message before the general checks run.
    // Each failure throws, so the caller can show the text.
    if(actor&&(actor.Person.IndependentVillage!=""||DepartureRules.Leaving(actor.Person)))throw new InvalidOperationException("Their equipment and belongings are their own. Offer a fair trade instead.");
    if(!actor||!actor.LocalAuthority||!actor.Plugin.CanPlay||!FamilyState.CanBeEquipped(actor.Person)||actor.Person.ArrivalPending)throw new InvalidOperationException("Only living grown companions can change equipment.");
    if(actor.Body.InAttack())throw new InvalidOperationException("Wait for the companion to finish their attack before changing equipment.");
    if(!actor.Plugin.Near(actor.Person))throw new InvalidOperationException("Stand beside "+actor.Person.Name+" to change equipment.");
  }
  internal static void Equip(FamilyActor actor,string slot,Inventory source,ItemDrop.ItemData item) => Equip(actor,slot,source,item,false);
  static void Equip(FamilyActor actor,string slot,Inventory source,ItemDrop.ItemData item,bool automatic) {
    // Automatic equips repeat most of Validate's conditions but return silently, and they skip the
    // proximity, arrival and ownership checks.
    if(!automatic)Validate(actor);else if(!actor||!actor.LocalAuthority||!actor.Plugin.CanPlay||!FamilyState.CanBeEquipped(actor.Person)||actor.Body.InAttack())return;
    Player local=Player.m_localPlayer;
    // The source must be one of the three inventories this method writes back to, and it must
    // still hold the item.
    if((source!=((Humanoid)local).GetInventory()&&source!=actor.Pack?.GetInventory()&&source!=actor.PersonalInventory)||!source.ContainsItem(item)||item.m_stack<1)throw new InvalidOperationException("That item is no longer available in these inventories.");
    if(!Fits(slot,item))throw new InvalidOperationException("That item does not fit the "+slot.ToLowerInvariant()+" slot.");
    FamilyGear.Capture(actor);
    GearSlot equipped=actor.Person.Worn(slot);
    ItemDrop.ItemData old=equipped==null?null:FamilyGear.Build(equipped);
    // A worn record that cannot be rebuilt stops the swap, so the saved record is not overwritten.
    if(equipped!=null&&old==null)throw new InvalidOperationException("The equipped item cannot be loaded; it has been preserved.");
    bool fromPersonal=source==actor.PersonalInventory;
    // Carried belongings return to the pack they came from. Personal items remain personal.
    Inventory oldDestination=equipped!=null&&equipped.Personal?actor.PersonalInventory:fromPersonal?actor.Pack.GetInventory():source;
    // The swap is first simulated on clones in a scratch inventory of the source's size: the
    // source minus one unit of the new item, plus the replaced item when it returns to the source.
    // If anything fails here, nothing real has moved yet. For example, in a full source a
    // single-unit item frees its cell, so the old item fits.
    Inventory transaction=new("Equipment swap",null,source.GetWidth(),source.GetHeight());
    foreach(ItemDrop.ItemData entry in source.GetAllItems()) {
      ItemDrop.ItemData clone=entry.Clone();
      if(entry==item)clone.m_stack--;
      if(clone.m_stack>0&&!transaction.AddItem(clone))throw new InvalidOperationException("Inventory cannot complete this swap.");
    }
    // When the replaced item goes to a different inventory, RoomFor must report space for its
    // whole stack.
    if(old!=null&&(oldDestination==source?!transaction.AddItem(old.Clone()):FamilyWork.RoomFor(oldDestination,old)<old.m_stack))throw new InvalidOperationException("Make room for the item being replaced.");
    // Only one unit is worn, and it is stored unequipped. A source stack of 3 keeps 2.
    ItemDrop.ItemData stored=item.Clone();
    stored.m_stack=1;
    stored.m_equipped=false;
    // The player stops using the item before one unit leaves their inventory.
    if(source==((Humanoid)local).GetInventory()&&((Humanoid)local).IsItemEquiped(item))((Humanoid)local).UnequipItem(item,false);
    source.RemoveItem(item,1);
    // Return replaced gear first, then transfer the new item from a stable save.
    if(old!=null)oldDestination.AddItem(old);
    actor.Person.Wear(slot,FamilyGear.PrefabName(stored),stored.m_quality,FamilyGear.SaveItem(stored));
    // This flag decides where Remove returns the item and where a later swap sends it.
    actor.Person.Worn(slot).Personal=fromPersonal;
    actor.ApplyGear();
    actor.SavePack();
    actor.SavePersonal();
    actor.Plugin.Persist(); }
  /// <summary>
  /// A worn item goes back to the personal inventory if it came from there, and otherwise to the
  /// player's inventory.
  /// </summary>
  internal static void Remove(FamilyActor actor,string slot) {
    Validate(actor);
    FamilyGear.Capture(actor);
    GearSlot equipped=actor.Person.Worn(slot);
    if(equipped==null)return;
    // Without a backpack, the pack is resized to 4 by 3 (12 cells). Weight must also be at most
    // half of Capacity: with Capacity 300, anything over 150 blocks removal.
    if(slot=="Backpack"&&(actor.Pack.GetInventory().NrOfItems()>12||actor.UnloadedCargoCount>0))throw new InvalidOperationException("Unload to 12 occupied slots before removing the backpack.");
    if(slot=="Backpack"&&actor.PackWeight>actor.Capacity/2f)throw new InvalidOperationException("Unload to "+Mathf.FloorToInt(actor.Capacity/2f)+" weight before removing the backpack.");
    ItemDrop.ItemData item=FamilyGear.Build(equipped)??throw new InvalidOperationException("This item is unavailable; it has been kept in the family save.");
    Inventory target=equipped.Personal?actor.PersonalInventory:Player.m_localPlayer.GetInventory();
    // TakeOff runs only after the item has been added, so a failed add leaves it worn.
    if(!target.CanAddItem(item))throw new InvalidOperationException("Your inventory is full.");
    if(!target.AddItem(item))throw new InvalidOperationException("Your inventory could not accept the item.");
    actor.Person.TakeOff(slot);
    actor.ApplyGear();
    actor.SavePack();
    actor.Plugin.Persist(); }
  /// <summary>
  /// The pack grid is 8 by 3 with a backpack and 4 by 3 without. Resizing is skipped when the size
  /// is already right or when the items would not fit in width times 3 cells. Items are renumbered
  /// in reading order, so with width 4 the fifth item moves to (0,1).
  /// </summary>
  internal static void ResizePack(FamilyActor actor) {
    Container container=actor.Pack;if(!container||container.GetInventory()==null)return;
    Inventory save=container.GetInventory();
    int width=FamilyState.HasBackpack(actor.Person)?8:4;
    if(save.GetHeight()==3&&save.GetWidth()==width)return;
    if(save.NrOfItems()>width*3)return;
    ItemDrop.ItemData[] items=save.GetAllItems().OrderBy(i=>i.m_gridPos.y).ThenBy(i=>i.m_gridPos.x).ToArray();
    for(int i=0;i<items.Length;i++)items[i].m_gridPos=new(i%width,i/width);
    container.m_width=width;container.m_height=3;
    // The container fields and the inventory both take the new size. The inventory's m_width is
    // set by reflection, while its height uses SetHeight.
    AccessTools.Field(typeof(Inventory),"m_width").SetValue(save,width);
    save.SetHeight(3); }
  // Derived state, not a second source of truth: the worn prefab and custom key select one live object.
  static ItemDrop.ItemData Live(FamilyActor actor,string slot) {
    GearSlot saved=actor.Person.Worn(slot);
    return saved==null?null:actor.Body.GetInventory().GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==saved.Prefab&&i.m_customData.TryGetValue(SlotTag,out string value)&&value==slot);
  }
  /// <summary>
  /// Items without durability always count as usable; all others need durability above zero.
  /// </summary>
  static bool Usable(ItemDrop.ItemData item)=>item!=null&&(!item.m_shared.m_useDurability||item.m_durability>0);
  /// <summary>
  /// Lookup order is the worn tool, then the worn or held weapon, then the best carried tool by
  /// tool tier and then quality, personal items before pack items. A carried match is equipped into
  /// the Tool slot automatically, and a failed swap sets WorkStatus. As a last resort a matching
  /// but broken worn item is returned, so a caller may receive zero durability.
  /// </summary>
  internal static ItemDrop.ItemData EnsureTool(FamilyActor actor,Func<ItemDrop.ItemData,bool> matches) {
    ItemDrop.ItemData equipped=Live(actor,"Tool");if(Usable(equipped)&&matches(equipped))return equipped;
    ItemDrop.ItemData weapon=Live(actor,"Weapon")??actor.Body.GetCurrentWeapon();if(Usable(weapon)&&matches(weapon))return weapon;
    Inventory pack=actor.Pack?.GetInventory();
    List<ItemDrop.ItemData> personal=actor.PersonalInventory.GetAllItems();
    ItemDrop.ItemData carried=(personal.Concat(pack?.GetAllItems()??Enumerable.Empty<ItemDrop.ItemData>())).Where(i=>IsTool(i)&&Usable(i)&&matches(i)).OrderByDescending(i=>i.m_shared.m_toolTier).ThenByDescending(i=>i.m_quality).FirstOrDefault();
    // The source is chosen by which inventory still holds the item, checking the personal
    // inventory first.
    if(carried!=null&&!actor.Body.InAttack())try{Equip(actor,"Tool",actor.PersonalInventory.ContainsItem(carried)?actor.PersonalInventory:pack,carried,true);return Live(actor,"Tool");}
      catch(InvalidOperationException){actor.WorkStatus="Make room to swap the carried work tool";}
    if(equipped!=null&&matches(equipped))return equipped;
    if(weapon!=null&&matches(weapon))return weapon;
    return null; }
  internal static ItemDrop.ItemData WorkTool(FamilyActor actor,Skills.SkillType skill) => EnsureTool(actor,i=>i.m_shared.m_skillType==skill);
  internal static void EquipRequested(FamilyActor actor,string prefab) {
    // Arrows are ignored. The two leather pieces trigger a general armour upgrade rather than
    // equipping that exact prefab, and other prefabs are looked up in the personal inventory
    // first, then the pack.
    if(prefab=="ArrowWood")return;
    if(prefab=="ArmorLeatherChest"||prefab=="ArmorLeatherLegs") {EquipOwnedArmour(actor);return;}
    Inventory source=actor.PersonalInventory;ItemDrop.ItemData item=source.GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==prefab&&Usable(i));
    if(item==null&&actor.Pack) {source=actor.Pack.GetInventory();item=source.GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)==prefab&&Usable(i));}
    if(item==null)return;
    // For tools the requested item only sets a minimum: any tool of the same kind with at least
    // its tier may be chosen. A bow is equipped only when the current bow is missing or unusable.
    if(IsTool(item))EnsureTool(actor,i=>VillageBarter.ToolKind(i)==VillageBarter.ToolKind(item)&&i.m_shared.m_toolTier>=item.m_shared.m_toolTier);
    else if(FamilyArchery.IsBow(item)&&!Usable(FamilyArchery.Bow(actor))) Equip(actor,"Weapon",source,item,true); }
  internal static float Protection(FamilyActor actor,string slot) {ItemDrop.ItemData item=Live(actor,slot);return Usable(item)?item.GetArmor():0;}
  /// <summary>
  /// Returns the larger of the worn armour and the best usable, unreserved fitting piece in the
  /// personal inventory or pack, or 0 when there is none. For example, worn 10 and carried 14 gives
  /// 14.
  /// </summary>
  internal static float OwnedProtection(FamilyActor actor,string slot) {
    float carried=Protection(actor,slot);
    IEnumerable<ItemDrop.ItemData> carriedItems=actor.PersonalInventory.GetAllItems();
    IEnumerable<ItemDrop.ItemData> stored=actor.Pack?.GetInventory().GetAllItems();
    return Math.Max(carried,(carriedItems.Concat(stored??Enumerable.Empty<ItemDrop.ItemData>())).Where(i=>Fits(slot,i)&&Usable(i)&&!BoardJobs.Reserved(i)).Select(i=>i.GetArmor()).DefaultIfEmpty(0).Max()); }
  internal static bool BasicProtection(FamilyActor actor) => EquipmentRequestRules.Protection(Protection(actor,"Chest"),Protection(actor,"Legs"));
  internal static void EquipOwnedArmour(FamilyActor actor) {
    if(actor.Body.InAttack())return;
    foreach(string slot in new[]{"Chest","Legs"}) {
      (Inventory inventory,ItemDrop.ItemData item)=new[]{actor.PersonalInventory,actor.Pack?.GetInventory()}.Where(i=>i!=null).SelectMany(stock=>stock.GetAllItems().Where(i=>Fits(slot,i)&&Usable(i)&&!BoardJobs.Reserved(i)).Select(item=>(stock,item))).OrderByDescending(pair=>pair.item.GetArmor()).FirstOrDefault();
      if(item!=null&&EquipmentRequestRules.BetterArmour(Protection(actor,slot),item.GetArmor()))
        try{Equip(actor,slot,inventory,item,true);actor.SavePersonal();}catch(InvalidOperationException){actor.WorkStatus="Make room to equip my protective clothing";}
    }
  }
  internal static ItemDrop.ItemData CombatWeapon(FamilyActor actor) => Live(actor,"Weapon")??actor.Body.GetCurrentWeapon();
  /// <summary>
  /// A filled weapon slot is held directly; otherwise the body chooses its best weapon against the
  /// target.
  /// </summary>
  internal static void EquipCombatWeapon(FamilyActor actor,Character target) { ItemDrop.ItemData weapon=Live(actor,"Weapon");if(weapon!=null){if(actor.Body.GetCurrentWeapon()!=weapon)actor.Body.EquipItem(weapon,false);}else actor.Body.EquipBestWeapon(target,null,null,null); }
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

static class ToolMaintenance
{
   /// <summary>
   /// Only repairable, durability-using tools at or below the worn threshold qualify.
   /// </summary>
   internal static bool Needs(ItemDrop.ItemData i)
      => FamilyEquipment.IsTool(i) && i.m_shared.m_useDurability && i.m_shared.m_canBeReparied &&
         ToolMaintenanceRules.Worn(i.m_durability, i.GetMaxDurability());

   // Check the item's recipe stations and minimum station level against the
   // station without consuming any material. The caller supplies the station's
   // level; an unloaded workshop, whose level is not known, counts at the base level.
   internal static bool Compatible(ItemDrop.ItemData item, string station, int level = 1)
   {
      Recipe recipe = ObjectDB.instance.GetRecipe(item);
      // Items without a recipe are never repaired here.
      return recipe != null && ToolMaintenanceRules.Compatible(
         item.m_shared.m_canBeReparied, station,
         recipe.m_craftingStation ? recipe.m_craftingStation.m_name : "", recipe.m_repairStation ? recipe.m_repairStation.m_name : "",
         level, recipe.m_minStationLevel, item.m_worldLevel, Game.m_worldLevel);
   }

   // The station must be able to repair, be allowed for villagers, be placed by a
   // player and lie where the player has ward access.
   internal static bool Usable(CraftingStation station)
   {
      // Any single failed condition rejects the station before the housing test runs.
      if (!station || !station.m_canRepair || !VillagePieceAccess.Allows(station)
         || !station.GetComponent<Piece>() || !station.GetComponent<Piece>().IsPlacedByPlayer()
         || !PrivateArea.CheckAccess(station.transform.position, 0f, false, false))
         return false;
      return AutonomousHousing.Usable(station);
   }

   // Choose a standing point within the station's use distance that is free of
   // pieces and reachable on foot.
   internal static Vector3? Point(CraftingStation station, Vector3 from)
      => Point(station, station.m_useDistance, from);

   // Generalised to any component with an interaction range. The endpoint must
   // be on terrain or on a floor piece.
   internal static Vector3? Point(Component station, float range, Vector3 from)
   {
      for (int i = 0; i < 8; i++)
      {
         // Candidates sit on a ring of radius min(1.25, range * 0.65) around the station; with
         // range 2 the ring is 1.25, with range 1 it is 0.65.
         Vector3 around = station.transform.position
            + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.back * Math.Min(1.25f, range * .65f);
         // Casts from 0.8 units above down 4 units, keeping only near-level hits (normal y over
         // 0.7) on terrain or floor pieces, nearest first.
         var hits = Physics.RaycastAll(around + Vector3.up * .8f, Vector3.down, 4f,
            LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)
            .Where(h => h.normal.y > .7f && (h.collider.GetComponent<Heightmap>()
               || h.collider.GetComponentInParent<Piece>() is { } p && p.name.Contains("floor")))
            .OrderBy(h => h.distance).ToArray();
         if (hits.Length == 0) continue;
         // Lifted 0.05 units so the point sits just above the surface it hit.
         Vector3 point = hits[0].point + Vector3.up * .05f;
         if (Vector3.Distance(point, station.transform.position) > range
            || Physics.OverlapCapsule(point + Vector3.up * .35f, point + Vector3.up * 1.5f, .25f,
               LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore)
            .Any(c => !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>()))
            continue;
         if (!Cottage.WalkRoute(from, point)) continue;
         return point;
      }
      return null;
   }

   // Worn tools in the body's inventory and in the personal inventory.
   internal static IEnumerable<ItemDrop.ItemData> Items(FamilyActor actor)
      => actor.Body.GetInventory().GetAllItems().Concat(actor.PersonalInventory.GetAllItems()).Where(Needs);

   // Repair one compatible worn tool at the station, save the inventories and
   // play the station's repair effect.
   internal static bool Repair(FamilyActor actor, CraftingStation station)
   {
      // Finish any interrupted board transfer first.
      if (!BoardTransferRecovery.Recover()) return false;
      // Repairs happen only for a home-ordered, working, local-authority actor who is not
      // networked, can socialise, is not due a meal and stands within use distance of a usable
      // station.
      if (actor.Plugin.Network.Networked || !actor.LocalAuthority || actor.Person.Order != "Home"
         || !actor.Person.Works || !actor.Brain.CanSocialize
         || FamilyState.WantsAMeal(actor.Person, actor.Plugin.WorldDays, actor.Plugin.DaysBetweenMeals.Value)
         || !Usable(station) || Vector3.Distance(actor.transform.position, station.transform.position) > station.m_useDistance)
         return false;
      // At most one tool is repaired per call.
      ItemDrop.ItemData item = Items(actor).FirstOrDefault(i => Compatible(i, station.m_name, station.GetLevel()));
      if (item is null) return false;
      item.m_durability = item.GetMaxDurability();
      // Gear and both inventories are saved before the effect so the restored durability persists.
      FamilyGear.Capture(actor);
      actor.SavePersonal();
      actor.SavePack();
      actor.Plugin.Persist();
      station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
      actor.WorkStatus = "Repaired my own tool at a usable native station";
      return true;
   }
}

// Pure part of the eligibility test, free of game types.
static class ToolMaintenanceRules
{
   // The station must match the recipe's crafting or repair station (or the item
   // comes from a lower world level), and the station level, counted at most 4,
   // must reach the recipe's minimum.
   internal static bool Compatible(bool repairable, string station, string craft, string repair,
      int level, int minimum, int itemWorld, int world)
      => repairable && station != "" && (craft != "" || repair != "")
         && (station == craft || station == repair || itemWorld < world)
         && Math.Min(level, 4) >= minimum;

   // An item counts as worn at or below 20% durability.
   internal static bool Worn(float durability, float maximum)
      => !float.IsNaN(durability) && !float.IsInfinity(durability) && !float.IsNaN(maximum)
         && !float.IsInfinity(maximum) && maximum > 0f && durability >= 0f
         && durability <= maximum * .2f;
}

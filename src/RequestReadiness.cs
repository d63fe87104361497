namespace ZalvaTor;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// A side-effect-free probe of every condition a resident needs before taking
// a request.
internal static class RequestReadiness {
  internal static bool CanAccept(
      FamilyActor actor,
      VillageRequest request,
      out string reason,
      string proposedPriority = null,
      ItemDrop.ItemData proposedTool = null) {
    // On success the reason stays empty.
    reason = "";
    var plugin = actor.Plugin;
    var p = actor.Person;
    // Checks run in a fixed order and stop at the first failure, so the reason always names the
    // earliest unmet condition.
    if (request.Employer == p.Id) {
      reason = "A resident cannot accept their own funded request";
      return false;
    }
    if (p.Candidate || p.ArrivalPending || p.IslandId != "") {
      reason = "Paid village work needs an arrived settlement resident";
      return false;
    }
    if (p.BuildingHome || !actor.Brain.CanSocialize || p.HealthFraction < 0.5f
        || FamilyState.WantsAMeal(p, plugin.WorldDays, plugin.DaysBetweenMeals.Value)) {
      reason = "Worker must finish essential needs or approved home construction first";
      return false;
    }
    if (request.HuntLoot
        && !FamilyHunting.Ready(actor, request.Item)) {
      // The status text set by the hunting readiness check is passed on as the reason.
      reason = actor.WorkStatus;
      return false;
    }
    var board = VillageRequestRuntime.Board(request.Board);
    var chest = VillageRequestRuntime.Chest(request);
    if (!board || !VillagePieceAccess.Allows(board) || !chest
        || !CottageRequests.Chest(request, chest)) {
      reason = "Request board or delivery chest is missing, busy or inaccessible";
      return false;
    }
    // A single unit of the requested item is built to probe for room. A failed build means the
    // request cannot be accepted.
    var pack = FamilyGear.Build(new PackItem { Prefab = request.Item, Stack = 1 });
    if (pack == null || FamilyWork.CarryRoom(actor, pack) < 1
        || FamilyWork.RoomFor(chest.GetInventory(), pack) < 1) {
      reason = "Worker pack or request delivery chest needs space";
      return false;
    }
    // The finished items are taken back to this chest.
    if (!Cottage.WalkRoute(actor.transform.position,
          FamilyHome.ContainerPoint(chest, actor.transform.position))) {
      reason = "Request delivery chest has no complete walking route";
      return false;
    }
    // CanAccept passes the same proposed priority and tool into Source and throws the found target
    // away. Acceptance is then judged by the same source search the worker will later use.
    if (Source(actor, request, out _, out _, proposedPriority, proposedTool)) {
      return true;
    }
    reason = $"No reachable {request.Item} source with suitable tools and carrying space";
    return false;
  }

  // The nearest reachable source of the requested item, tried in order:
  // ground loot, harvestable plants, gold rocks, trees, mine rocks and prey.
  internal static bool Source(
      FamilyActor actor,
      VillageRequest request,
      out Component target,
      out string chore,
      string proposedPriority = null,
      ItemDrop.ItemData proposedTool = null,
      ISet<string> excluded = null,
      bool miningOnly = false,
      bool lootOnly = false) {
    target = null;
    chore = "";
    // Hunt-loot requests always search with the "Hunt" priority and ignore any proposed priority.
    // Otherwise the proposal wins, and the worker's own priority is the fallback.
    var priority = request.HuntLoot
        ? "Hunt"
        : proposedPriority ?? actor.Person.WorkPriority;
    var home = Settlement.HomeFor(actor.Person);
    var chest = VillageRequestRuntime.Chest(request);
    if (!chest) return false;

    // One eligibility check shared by every sweep: inside the settlement
    // area, ward-accessible, reachable under the worker's own route rules,
    // and untouched by a background forest sweep.
    bool Present(Component c) => c && Vector3.Distance(home, c.transform.position)
        <= actor.Plugin.WorkRange && PrivateArea.CheckAccess(c.transform.position, 0, false, false);

    bool Usable(Component c, string action, Vector3 point) {
      if (!Present(c)) return false;
      // Exclusion applies only when a set is given. In that case, objects without a valid ZNetView
      // are always skipped, because they have no identity to compare.
      if (excluded != null) {
        var zv = c.GetComponentInParent<ZNetView>();
        if (zv == null || !zv.IsValid()
            || excluded.Contains(BackgroundTimber.Identify(zv.GetZDO()))) {
          return false;
        }
      }
      return actor.CanTryChore(action, c) && Cottage.WalkRoute(actor.transform.position, point);
    }

    // Room for the amount in both the worker's pack and the delivery chest.
    bool Carriable(ItemDrop.ItemData item, int amount) =>
        FamilyWork.CarryRoom(actor, item) >= amount && !(FamilyWork.RoomFor(chest.GetInventory(), item) < amount);

    // Loose ground drops that auto-pickup, nearest first. A worker who already
    // holds the request and needs no more of an item leaves it lying.
    foreach (var drop in SceneIndex.Get<ItemDrop>().Where(
        d => !miningOnly && d && d.gameObject.activeInHierarchy && d.m_autoPickup
            && d.CanPickup() && !d.InTar()
            && request.Collects(FamilyGear.PrefabName(d.m_itemData)))
        .OrderBy(d => Vector3.Distance(actor.transform.position, d.transform.position))) {
      // A worker already assigned to this accepted request skips drops once CollectAmount reports
      // nothing more is needed. Other residents may still claim those drops.
      if ((request.State == "Accepted" && request.Worker == actor.Person.Id
              && FamilyWork.CollectAmount(actor, drop.m_itemData, false) <= 0)
          || !Carriable(drop.m_itemData, 1)
          || !Usable(drop, "Gather", drop.transform.position)) continue;
      target = drop;
      chore = "Gather";
      return true;
    }

    // A loot-only search stops after the ground drops and never considers plants, rocks, trees or
    // prey.
    if (lootOnly) return false;

    // Harvestable plants.
    foreach (var pickable in SceneIndex.Get<Pickable>().Where(
        p => !miningOnly && p && p.gameObject.activeInHierarchy && p.m_itemPrefab
          && p.m_itemPrefab.name == request.Item
          && !p.GetPicked())
        .OrderBy(p => Vector3.Distance(actor.transform.position, p.transform.position))) {
      var produced = FamilyGear.Build(new PackItem {
        Prefab = request.Item, Stack = 1,
      });
      if (produced == null || !FamilyFarming.MayHarvest(actor, pickable, priority)
          || !Carriable(produced, Math.Max(1, pickable.m_amount))
          || !Usable(pickable, "Harvest", pickable.transform.position)) continue;
      target = pickable;
      chore = "Harvest";
      return true;
    }

    // Gold rocks built by the local player, given a working pickaxe.
    if (request.Item == "Coins" && priority == "GoldMiner") {
      // A proposed tool replaces the worker's own pickaxe. It must use the Pickaxes skill, have
      // pickaxe damage above zero, and keep durability above zero when durability applies.
      if ((proposedTool != null
              ? proposedTool.m_shared.m_skillType == Skills.SkillType.Pickaxes
                && proposedTool.GetDamage().m_pickaxe > 0
                && (!proposedTool.m_shared.m_useDurability
                    || proposedTool.m_durability > 0)
              : FamilyMining.Pickaxe(actor) != null)) {
        foreach (var gold in SceneIndex.Get<GoldRock>()
            .Where(g => g && g.GetComponent<Piece>().GetCreator()
                == Player.m_localPlayer.GetPlayerID())) {
          if (!Usable(gold, "GoldMine", gold.WorkPoint(actor.transform.position))) continue;
          target = gold;
          chore = "GoldMine";
          return true;
        }
      }
    }

    // Trees, logs and stumps, nearest first.
    if (request.Item == "Wood" && priority == "Woodcutter") {
      var trees = SceneIndex.Get<TreeLog>().Cast<Component>()
          .Concat(SceneIndex.Get<Destructible>().Where(FamilyWoodcutting.IsStump))
          .Concat(SceneIndex.Get<TreeBase>())
          .Where(t => t && FamilyWoodcutting.Cuttable(actor, t, proposedTool));
      foreach (var tree in trees.OrderBy(t => Vector3.Distance(
          actor.transform.position, t.transform.position))) {
        var products = FamilyWoodcutting.Products(tree.gameObject)
            .Distinct().DefaultIfEmpty("Wood");
        // Every distinct product of the tree needs pack room for 10 units. When the product list
        // is empty, Wood is assumed.
        if (!products.All(name => {
          var item = FamilyGear.Build(new PackItem { Prefab = name, Stack = 1 });
          return item != null && FamilyWork.CarryRoom(actor, item) >= 10;
        })) continue;
        // The chest check covers only Wood, at 10 units, whatever else the tree yields.
        var item2 = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 1 });
        if (item2 == null || FamilyWork.RoomFor(
            chest.GetInventory(), item2) < 10) continue;
        if (!Usable(tree, "Chop",
            FamilyWoodcutting.WorkPoint(tree, actor.transform.position))) continue;
        // An open request only needs a source. Once the request has moved past "Open", the worker
        // must also have storage room for what this tree yields.
        if (request.State != "Open" && !FamilyWoodcutting.StorageRoom(actor, tree)) continue;
        target = tree;
        chore = "Chop";
        return true;
      }
    }

    // Minable ore or stone. MineRock, MineRock5 and Destructibles all work as
    // long as their drop table holds the requested item.
    if (request.Item == "Stone" || FamilyMining.OreLoot(request.Item)) {
      if (priority == "Stonecutter") {
        var rocks = SceneIndex.Get<MineRock5>().Cast<Component>()
            .Concat(SceneIndex.Get<MineRock>()).Concat(SceneIndex.Get<Destructible>())
            .Where(r => {
              if (!r) return false;
              var drops = FamilyMining.Drops(r);
              return drops != null && drops.m_drops.Any(d =>
                  d.m_item && d.m_item.name == request.Item);
            });
        // Rocks are not sorted by distance. The first rock with a usable collider is chosen, and
        // within it the first usable collider in child order.
        foreach (var rock in rocks) {
          foreach (var collider in rock.GetComponentsInChildren<Collider>()) {
            // The collider, not the rock object, is the pickaxe's hit target.
            if (!FamilyMining.Mineable(actor, collider, proposedTool)
                || !Usable(collider, "Mine",
                    FamilyMining.WorkPoint(collider, actor.transform.position))) continue;
            // As with trees, storage room for what this rock yields is required only after the
            // request has left the "Open" state.
            if (request.State != "Open"
                && !FamilyMining.StorageRoom(actor, collider)) continue;
            target = collider;
            chore = "Mine";
            return true;
          }
        }
      }
    }

    // Meat comes from hunted animals.
    if (request.Item == "RawMeat" || request.Item == "DeerMeat") {
      if (priority == "Hunt" && FamilyHunting.Ready(actor)) {
        // Prey qualifies only if its drop table can yield the requested meat with a chance above
        // zero, nearest first. Dead and tamed creatures are always skipped.
        foreach (var creature in Character.GetAllCharacters().Where(c =>
            c && FamilyHunting.IsPrey(c) && !c.IsDead() && !c.IsTamed()
            && c.GetComponent<CharacterDrop>()?.m_drops.Any(d =>
                d.m_prefab && d.m_prefab.name == request.Item && d.m_chance > 0) == true)
            .OrderBy(c => Vector3.Distance(actor.transform.position, c.transform.position))) {
          if (!Usable(creature, "Hunt", creature.transform.position)) continue;
          target = creature;
          chore = "Hunt";
          return true;
        }
      }
    }
    return false;
  }
}

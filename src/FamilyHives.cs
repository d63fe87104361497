using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class FamilyHives
{
    // Only a player-built hive with honey in it, within work range of home and under a
    // ward that allows access, gives up its honey.
    internal static bool Accessible(FamilyActor actor, Beehive hive)
    {
        if (hive && hive.GetComponent<Piece>() is { } piece && piece.IsPlacedByPlayer())
        {
            ZNetView view = hive.GetComponent<ZNetView>();
            // The hive level is the stored honey count; zero means there is nothing to take.
            if (view is not null && view.IsValid() &&
                view.GetZDO().GetInt(ZDOVars.s_level, 0) > 0 &&
                Vector3.Distance(Settlement.HomeFor(actor.Person), hive.transform.position) <= DynastyPlugin.Instance.WorkRange)
            {
                // The final check is the ward at the hive's position, without flashing the ward or
                // showing a message.
                return PrivateArea.CheckAccess(hive.transform.position, 0f, false, false);
            }
        }
        return false;
    }

    /// <summary>
    /// Picks the nearest hive that is accessible, allowed as a chore and has room for the honey.
    /// </summary>
    internal static Beehive? Ready(FamilyActor actor) => SceneIndex.Get<Beehive>()
        .Where(h => Accessible(actor, h) && actor.CanTryChore("Honey", h) && Room(actor, h))
        .OrderBy(h => Vector3.Distance(h.transform.position, actor.transform.position))
        .FirstOrDefault();

    static ItemDrop.ItemData Honey(Beehive hive)
    {
        ItemDrop.ItemData data = hive.m_honeyItem.m_itemData.Clone();
        data.m_dropPrefab = hive.m_honeyItem.gameObject;
        // The stack follows the world's drop-rate setting, so one comb may count as more than one.
        data.m_stack = Game.instance.ScaleDrops(data, 1);
        return data;
    }

    // Would all of it fit, counted with what they are already carrying? A beehive has
    // only the one way to give honey up, so a full bag means it waits rather than
    // spilling the combs onto the forest floor.
    static bool Room(FamilyActor actor, Beehive hive)
    {
        ItemDrop.ItemData honey = Honey(hive);
        return FamilyWork.CollectAmount(actor, honey, wholeHarvest: false) >= honey.m_stack;
    }

    internal static bool Collect(FamilyActor actor, Beehive hive)
    {
        // The companion must stand within 2.1 of the hive to collect.
        if (!Accessible(actor, hive) || Vector3.Distance(actor.transform.position, hive.transform.position) > 2.1f || !Room(actor, hive))
            return false;

        ZNetView view = hive.GetComponent<ZNetView>();
        // Only the ZDO owner may change the level; if ownership is not gained, nothing is taken.
        view.ClaimOwnership();
        if (!view.IsOwner())
            return false;

        // The level is read again after ownership, since it may have changed since Accessible
        // checked it.
        int level = view.GetZDO().GetInt(ZDOVars.s_level, 0);
        if (level <= 0)
            return false;

        ItemDrop.ItemData honey = Honey(hive);
        if (FamilyWork.CollectAmount(actor, honey, wholeHarvest: false) < honey.m_stack ||
            !actor.Pack.GetInventory().AddItem(honey))
            return false;

        // One comb is taken per visit, and only after it fit into the pack.
        view.GetZDO().Set(ZDOVars.s_level, level - 1);
        actor.SavePack();
        return true;
    }
}

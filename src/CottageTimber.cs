/*
 * Chooses a fallen log or standing tree for a family actor to chop when their cottage plot needs
 * wood and they carry none. Target walks the candidates in order and returns the first that passes
 * the chore check, Allowed, and a walkable round trip. Allowed checks the plot's need, the
 * timber's wood yield, clear surroundings, level ground for standing trees, and room for ten wood
 * in the actor's carry capacity, the actor's inventory and the plot's container.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class CottageTimber
{
    // Only attainable timber may justify standing away from materials already in reach.
    internal static bool Allowed(FamilyActor actor, CottagePlot plot, Component timber)
    {
        if (timber is not (TreeLog or TreeBase) || !CottageProcurement.CanSeek(actor, plot) ||
            CottageProcurement.Needed(plot) != "Wood" || VillageRequestRuntime.Count(actor.PersonalInventory, "Wood") > 0 ||
            !(plot.Autonomous ? AutonomousHousing.TimberAllowed(actor, timber) : FamilyWoodcutting.Cuttable(actor, timber, null)) ||
            !FamilyWoodcutting.Products(timber.gameObject, 0).Contains("Wood"))
            return false;
        // Standing trees are checked across radius 25 and logs across 6. Any placed piece without
        // a LoggingMarker in its parents rejects the timber.
        foreach (Collider hit in Physics.OverlapSphere(timber.transform.position, timber is TreeBase ? 25 : 6, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
            if (hit.GetComponentInParent<Piece>() && !hit.GetComponentInParent<LoggingMarker>()) return false;
        if (timber is TreeBase)
        {
            if (!CottagePlot.Ground(timber.transform.position, out var ground)) return false;
            // Samples eight points 8 units out at 45-degree steps. Missing ground, or a height
            // more than 1.5 off the trunk's ground, rejects the tree.
            for (int i = 0; i < 360; i += 45)
                if (!CottagePlot.Ground(timber.transform.position + Quaternion.Euler(0, i, 0) * Vector3.forward * 8f, out var nearby) || Mathf.Abs(nearby - ground) > 1.5f) return false;
        }
        ItemDrop.ItemData wood = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 10 });
        return wood != null && FamilyWork.CarryRoom(actor, wood) >= 10 &&
               NativePropertyTransfer.Room(actor.PersonalInventory, wood) >= 10 &&
               NativePropertyTransfer.Room(plot.GetComponent<Container>().GetInventory(), wood) >= 10;
    }

    internal static Component Target(FamilyActor actor, CottagePlot plot)
    {
        if (!CottageProcurement.CanSeek(actor, plot) || CottageProcurement.Needed(plot) != "Wood" ||
            VillageRequestRuntime.Count(actor.PersonalInventory, "Wood") > 0) return null;
        // Logs get key 0 and trees key 1, so every log is tried before any standing tree, nearest
        // first within each group. Where(t => t) drops destroyed objects.
        Component[] sources = SceneIndex.Get<TreeLog>().Cast<Component>()
            .Concat(SceneIndex.Get<TreeBase>())
            .Where(t => t).OrderBy(t => t is TreeBase ? 1 : 0)
            .ThenBy(t => Vector3.Distance(actor.transform.position, t.transform.position)).ToArray();
        foreach (Component timber in sources)
            if (actor.CanTryChore("HomeChop", timber) && Allowed(actor, plot, timber))
            {
                Vector3 point = FamilyWoodcutting.WorkPoint(timber, actor.transform.position);
                // Both legs must be walkable, from the actor to the work point and from there to
                // the plot.
                if (Cottage.WalkRoute(actor.transform.position, point) && Cottage.WalkRoute(point, plot.transform.position)) return timber;
            }
        return null;
    }
}

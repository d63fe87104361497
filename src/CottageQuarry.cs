/*
 * Decides whether a family actor should mine a boulder for Stone for its cottage plot, and picks
 * which boulder. Target collects the rock colliders, sorts them nearest first, and returns the
 * first one that passes the chore check, Allowed, and walk routes to and from it.
 */
using System.Linq;
using UnityEngine;
namespace ZalvaTor
{
    internal static class CottageQuarry
    {
        internal static bool Allowed(FamilyActor actor, CottagePlot plot,
            Collider target)
        {
            // Only applies while the plot's next need is Stone and the actor carries none, so the
            // actor never mines again while already holding stone.
            if (!target || !CottageProcurement.CanSeek(actor, plot)
                || CottageProcurement.Needed(plot) != "Stone"
                || VillageRequestRuntime.Count(actor.PersonalInventory, "Stone") > 0
                || !FamilyMining.Boulder(target) || !FamilyMining.Mineable(actor, target))
                return false;
            Vector3 stand = FamilyMining.WorkPoint(target, actor.transform.position);
            // Rejects the boulder if any built piece lies within 6 m of the stand point. Pieces
            // that have a MiningMarker do not count.
            if (Physics.OverlapSphere(stand, 6f, LayerMask.GetMask("piece"),
                    QueryTriggerInteraction.Ignore).Any(
                    (Collider candidate) => candidate.GetComponentInParent<Piece>()
                        && !candidate.GetComponentInParent<MiningMarker>())) return false;
            // Uses a sample stack of 10 Stone to require room for ten in carry capacity, in the
            // personal inventory and in the plot's chest.
            ItemDrop.ItemData sample = FamilyGear.Build(new PackItem
            {
                Prefab = "Stone", Stack = 10
            });
            return sample != null && FamilyWork.CarryRoom(actor, sample) >= 10
                && NativePropertyTransfer.Room(actor.PersonalInventory, sample) >= 10
                && NativePropertyTransfer.Room(
                       plot.GetComponent<Container>().GetInventory(), sample) >= 10;
        }

        internal static Collider Target(FamilyActor actor, CottagePlot plot)
        {
            if (!CottageProcurement.CanSeek(actor, plot)
                || CottageProcurement.Needed(plot) != "Stone"
                || VillageRequestRuntime.Count(actor.PersonalInventory, "Stone") > 0) return null;
            var rocks = SceneIndex.Get<MineRock5>().Cast<Component>()
                .Concat(SceneIndex.Get<MineRock>())
                .Concat(SceneIndex.Get<Destructible>())
                .Where((Component r) => r && FamilyMining.Boulder(r)).ToArray();
            // Colliders are ranked by distance from the actor to their bounds centre, so the
            // nearest one that qualifies wins.
            foreach (Collider collider in rocks.SelectMany(
                (Component r) => r.GetComponentsInChildren<Collider>())
                .OrderBy((Collider c) => Vector3.Distance(
                    actor.transform.position, c.bounds.center)))
                if (actor.CanTryChore("HomeMine", collider) &&
                    Allowed(actor, plot, collider))
                {
                    Vector3 stand = FamilyMining.WorkPoint(collider,
                        actor.transform.position);
                    // The actor must be able to walk to the stand point and from there to the
                    // plot.
                    if (Cottage.WalkRoute(actor.transform.position, stand)
                        && Cottage.WalkRoute(stand, plot.transform.position))
                        return collider;
                }
            return null;
        }
    }
}

/*
 * Nested helper classes of FamilyActor hold the small tests, distance keys and one transfer
 * routine used to pick work for a family member. Each class keeps the context its tests read, such
 * as the actor, a home position, a range, a request or a cost entry. Some classes link to another
 * one (fv to fu, gc to gb to ga, gm to gl, gn to gm), so one test can reach the actor or home that
 * an outer one holds. Several classes keep a delegate field that is built on first use and then
 * reused. gc.del is the only part that changes state: it moves supply items from the actor's pack
 * into a request chest and then saves.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor
{
    public sealed partial class FamilyActor : MonoBehaviour
    {
        private sealed partial class fh
        {

            internal int dak(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }
            internal int dal(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }
            /// <summary>
            /// True only when the drop entry has an item prefab and that prefab's name is exactly
            /// "Stone". The match is case-sensitive.
            /// </summary>
            internal bool dam(DropTable.DropData d)
            {
                return (bool)(Object)d.m_item && ((Object)d.m_item).name == "Stone";
            }
            internal bool dan(ItemDrop d)
            {
                return FamilyGear.PrefabName(d.m_itemData) == "Wood";
            }
            internal bool dao(Pickable p)
            {
                return ((Object)p.m_itemPrefab).name == "Wood";
            }
            internal bool dap(ItemDrop d)
            {
                return FamilyGear.PrefabName(d.m_itemData) == "Stone";
            }
            internal bool daq(ItemDrop d)
            {
                return FamilyGear.PrefabName(d.m_itemData) == "Flint";
            }
            /// <summary>
            /// Accepts a hit only on a surface whose normal has y at least 0.8, which is no steeper
            /// than about 37 degrees. The hit collider must also be terrain (it has a Heightmap) or
            /// belong to a Piece whose name contains "floor".
            /// </summary>
            internal bool dbh(RaycastHit h)
            {
                return h.normal.y >= 0.8f && ((bool)(Object)((Component)h.collider).GetComponent<Heightmap>() || ((bool)(Object)((Component)h.collider).GetComponentInParent<Piece>() && ((Object)((Component)h.collider).GetComponentInParent<Piece>()).name.Contains("floor")));
            }
            internal float dbi(RaycastHit h)
            {
                return h.distance;
            }
        }

        /// <summary>
        /// Tests for gathering, harvesting and food that are measured against the actor dbq and its
        /// home position.
        /// </summary>
        private sealed class fi
        {
            public Vector3 home;

            public FamilyActor dbq;

            /// <summary>
            /// Filled on the first call to dbx with dby, then reused on later calls.
            /// </summary>
            public System.Func<ItemDrop.ItemData, bool> dbr;

            /// <summary>
            /// This is the base test the pickup checks build on. The component must still exist,
            /// lie within Plugin.WorkRange of home, and pass PrivateArea.CheckAccess at its
            /// position with a zero radius.
            /// </summary>
            internal bool dbs(Component c)
            {
                return (bool)(Object)c && Vector3.Distance(((Component)c).transform.position, (Vector3)home) <= dbq.Plugin.WorkRange && PrivateArea.CheckAccess(((Component)c).transform.position, 0f, false, false);
            }
            /// <summary>
            /// The cheap property checks come first. The route check through Cottage.WalkRoute is
            /// last, so it runs only when everything before it has passed.
            /// </summary>
            internal bool dbt(ItemDrop d)
            {
                return dbs(d) && ((Component)d).gameObject.activeInHierarchy && d.m_autoPickup && d.CanPickup(false) && !d.InTar() && FamilyWork.CarryRoom(dbq, d.m_itemData) > 0 && dbq.CanTryChore("Gather", d) && Cottage.WalkRoute(((Component)dbq).transform.position, ((Component)d).transform.position);
            }
            internal bool dbu(Pickable p)
            {
                if (dbs(p) && ((Component)p).gameObject.activeInHierarchy && (bool)(Object)p.m_itemPrefab && !p.GetPicked() && !FamilyFarming.IsProduce(((Object)p.m_itemPrefab).name))
                {
                    ItemDrop drop = p.m_itemPrefab.GetComponent<ItemDrop>();
                    // The pack must have room for the whole yield, with a minimum of one. With
                    // m_amount 0 it needs room for 1, and with m_amount 3 it needs room for 3.
                    if ((object)drop != null && FamilyWork.CarryRoom(dbq, drop.m_itemData) >= System.Math.Max(1, p.m_amount) && dbq.CanTryChore("Harvest", p))
                    {
                        return Cottage.WalkRoute(((Component)dbq).transform.position, ((Component)p).transform.position);
                    }
                }
                return false;
            }
            internal bool dbv(ItemDrop.ItemData i)
            {
                return FamilyMeals.Allowed(dbq.Person, i);
            }
            internal bool dbw(ItemDrop.ItemData i)
            {
                return FamilyMeals.Allowed(dbq.Person, i);
            }
            /// <summary>
            /// Adds up the stacks of every item in the container that FamilyMeals.Allowed accepts
            /// for this person. It returns 0 for an empty container.
            /// </summary>
            internal int dbx(Container c)
            {
                return System.Linq.Enumerable.Sum<ItemDrop.ItemData>(System.Linq.Enumerable.Where<ItemDrop.ItemData>((System.Collections.Generic.IEnumerable<ItemDrop.ItemData>)c.GetInventory().GetAllItems(), dbr ?? (dbr = dby)), fh.cze ?? (fh.cze = fh.cza.dal));
            }
            internal bool dby(ItemDrop.ItemData i)
            {
                return FamilyMeals.Allowed(dbq.Person, i);
            }
            /// <summary>
            /// Accepts a crop only if its prefab has an ItemDrop, it is not farm produce, and its
            /// item is an allowed meal for this person.
            /// </summary>
            internal bool dbz(Pickable crop)
            {
                ItemDrop.ItemData item = (crop.m_itemPrefab.GetComponent<ItemDrop>())?.m_itemData.Clone();
                if ((object)item == null)
                {
                    return false;
                }
                // The drop prefab is set on the object returned by Clone(), not on the prefab's
                // own item data, so the item passed to the meal check carries the crop's prefab.
                item.m_dropPrefab = crop.m_itemPrefab;
                return !FamilyFarming.IsProduce(((Object)crop.m_itemPrefab).name) && FamilyMeals.Allowed(dbq.Person, item);
            }
            internal bool dca(ItemDrop d)
            {
                return FamilyMeals.Allowed(dbq.Person, d.m_itemData);
            }
        }

        /// <summary>
        /// Forage tests for one actor around a home point. They use a priority string and a range
        /// that are set by the caller.
        /// </summary>
        private sealed class fr
        {
            public FamilyActor dct;

            /// <summary>
            /// Either "Forage", which accepts any item with a positive food value, or an exact
            /// prefab name to match.
            /// </summary>
            public string priority;

            public Vector3 home;

            public float range;

            /// <summary>
            /// A null prefab is always rejected. A child forager is tested only against
            /// HouseholdFoodRules.WildFood, whatever the priority. Anyone else is tested against
            /// the priority: "Forage" accepts any prefab whose ItemDrop has m_food above 0, and any
            /// other value needs an exact name match.
            /// </summary>
            internal bool dcu(GameObject prefab)
            {
                if ((bool)(Object)prefab)
                {
                    if (!HouseholdFoodRules.ChildForager(dct.Person))
                    {
                        if (!(priority == "Forage"))
                        {
                            return ((Object)prefab).name == priority;
                        }
                        ItemDrop drop = prefab.GetComponent<ItemDrop>();
                        if ((object)drop == null)
                        {
                            return false;
                        }
                        return drop.m_itemData.m_shared.m_food > 0f;
                    }
                    return HouseholdFoodRules.WildFood(((Object)prefab).name);
                }
                return false;
            }
            /// <summary>
            /// The drop must be within range of home, not of the actor. It must also have a valid
            /// ZNetView, be allowed as a "Gather" chore, and fit in what the actor can still carry.
            /// </summary>
            internal bool dcv(ItemDrop d)
            {
                if ((bool)(Object)d && d.m_autoPickup && d.CanPickup(true) && dcu(d.m_itemData.m_dropPrefab) && Vector3.Distance(home, ((Component)d).transform.position) <= range)
                {
                    ZNetView view = ((Component)d).GetComponent<ZNetView>();
                    if ((object)view != null && view.IsValid() && dct.CanTryChore("Gather", d))
                    {
                        return FamilyWork.CanCarryMore(dct, d);
                    }
                }
                return false;
            }
            /// <summary>
            /// Distance from the actor's current position, so nearer drops get a lower key.
            /// </summary>
            internal float dcw(ItemDrop d)
            {
                return Vector3.Distance(((Component)dct).transform.position, ((Component)d).transform.position);
            }
            /// <summary>
            /// Same rule as dcv, applied to unpicked pickables with the "Harvest" chore and
            /// FamilyWork.CanHarvest.
            /// </summary>
            internal bool dcx(Pickable p)
            {
                return (bool)(Object)p && !p.GetPicked() && dcu(p.m_itemPrefab) && Vector3.Distance(home, ((Component)p).transform.position) <= range && dct.CanTryChore("Harvest", p) && FamilyWork.CanHarvest(dct, p);
            }
            internal float dcy(Pickable p)
            {
                return Vector3.Distance(((Component)dct).transform.position, ((Component)p).transform.position);
            }
        }

        /// <summary>
        /// Context for matching village requests, helpers and tools to the actor dda.
        /// </summary>
        private sealed class ft
        {
            public FamilyActor dda;

            public VillageRequest request;

            public string kind;

            public System.Func<FamilyActor, bool> ddb;

            public System.Func<FamilyActor, float> ddc;

            public System.Func<ItemDrop.ItemData, bool> ddd;

            public System.Func<ItemDrop.ItemData, bool> dde;

            /// <summary>
            /// Counts a request as this worker's if it is still "Accepted", or if it has earnings
            /// that are not yet paid, even after it has left that state.
            /// </summary>
            internal bool ddf(VillageRequest q)
            {
                return q.Worker == dda.Person.Id && (q.State == "Accepted" || q.Earned > q.Paid);
            }
            /// <summary>
            /// Other actors within 4 units of dda. dda itself and destroyed actors are left out.
            /// </summary>
            internal bool ddg(FamilyActor a)
            {
                return (bool)(Object)a && a != dda && Vector3.Distance(((Component)a).transform.position, ((Component)dda).transform.position) <= 4f;
            }
            internal float ddh(FamilyActor a)
            {
                return Vector3.Distance(((Component)a).transform.position, ((Component)dda).transform.position);
            }
            /// <summary>
            /// The reason text from CanAccept is thrown away; only the yes-or-no answer is used.
            /// </summary>
            internal bool ddi(ItemDrop.ItemData tool)
            {
                string reason;
                return RequestEmployment.CanAccept(dda, request, out reason, tool);
            }
            internal bool ddj(ItemDrop.ItemData i)
            {
                return VillageBarter.ToolKind(i) == kind;
            }
        }

        /// <summary>
        /// Tests around a home position for crafting stations and fireplaces, and for housemates
        /// staying home.
        /// </summary>
        private sealed class fu
        {
            public Vector3 home;
            public FamilyActor ddk;

            public System.Func<FamilyActor, bool> ddl;

            /// <summary>
            /// Only player-placed pieces that pass the access check. Their name must start with
            /// "piece_table" (ordinal compare) or they must have a Fireplace, and they must be
            /// closer than 15 units to home.
            /// </summary>
            internal bool ddm(Piece p)
            {
                if ((bool)(Object)p && p.IsPlacedByPlayer() && PrivateArea.CheckAccess(((Component)p).transform.position, 0f, false, false))
                {
                    if (((Object)p).name.StartsWith("piece_table", System.StringComparison.Ordinal) || (bool)(Object)((Component)p).GetComponent<Fireplace>())
                    {
                        return Vector3.Distance(((Component)p).transform.position, (Vector3)home) < 15f;
                    }
                }
                return false;
            }
            internal float ddn(Piece p)
            {
                return Vector3.Distance(((Component)p).transform.position, (Vector3)home);
            }
            /// <summary>
            /// A housemate counts only if its order is "Home", its own home is within 5 units of
            /// this home, it is within 30 units now, and it does not want a meal under Plugin's
            /// days-between-meals setting.
            /// </summary>
            internal bool ddo(FamilyActor a)
            {
                return (bool)(Object)a && a != (FamilyActor)ddk && a.Person.Order == "Home" && Vector3.Distance(Settlement.HomeFor(a.Person), (Vector3)home) < 5f && Vector3.Distance(((Component)a).transform.position, (Vector3)home) < 30f && !FamilyState.WantsAMeal(a.Person, ddk.Plugin.WorldDays, ddk.Plugin.DaysBetweenMeals.Value);
            }
        }

        /// <summary>
        /// Finds other actors whose gather point is already close to a given point.
        /// </summary>
        private sealed class fv
        {
            public Vector3 point;
            public FamilyActor.fu ddp;

            /// <summary>
            /// Any other actor with a gather point within 1.5 units of point counts as taking it.
            /// The actor in ddp.ddk is never counted.
            /// </summary>
            internal bool ddq(FamilyActor a)
            {
                return (bool)(Object)a && a != ddp.ddk && a._gatherPoint.HasValue && Vector3.Distance(a._gatherPoint.Value, (Vector3)point) < 1.5f;
            }
        }

        /// <summary>
        /// Shared context for filling the request q: the actor ded and the chest that receives the
        /// goods.
        /// </summary>
        private sealed class ga
        {
            public VillageRequest q;
            public FamilyActor ded;

            public Container chest;
        }

        /// <summary>
        /// Item tests for one cost entry of the request held in dee.
        /// </summary>
        private sealed class gb
        {
            public KeyValuePair<string, int> cost;

            public FamilyActor.ga dee;

            public System.Func<ItemDrop.ItemData, bool> def;

            /// <summary>
            /// Matches items of the cost prefab whose "dynasties.board.input" custom data equals
            /// the request id.
            /// </summary>
            internal bool deg(ItemDrop.ItemData i)
            {
                string owner;
                return FamilyGear.PrefabName(i) == cost.Key && i.m_customData.TryGetValue("dynasties.board.input", out owner) && owner == dee.q.Id;
            }
            internal bool deh(ItemDrop.ItemData i)
            {
                return FamilyGear.PrefabName(i) == cost.Key && NoticeStorage.Supply(i, dee.q);
            }
            internal bool dei(PackItem i)
            {
                return i.Prefab == cost.Key;
            }
            /// <summary>
            /// Items of the cost prefab that are neither equipped nor reserved by BoardJobs. These
            /// are the only items the pack may give up.
            /// </summary>
            internal bool dej(ItemDrop.ItemData i)
            {
                return FamilyGear.PrefabName(i) == cost.Key && !i.m_equipped && !BoardJobs.Reserved(i);
            }
        }

        /// <summary>
        /// State for one transfer of a cost item from the actor's pack into the request chest.
        /// </summary>
        private sealed class gc
        {
            /// <summary>
            /// need is how much is still owed and fresh is how much the pack can give. At most the
            /// smaller of the two is moved.
            /// </summary>
            public int need;

            public int fresh;
            public gb dek;

            /// <summary>
            /// This many matching units at the front of the pack are skipped and left in place.
            /// </summary>
            public int baseline;

            /// <summary>
            /// Returns the number of units moved. The pack and the plugin state are saved whether
            /// or not anything moved.
            /// </summary>
            internal int del()
            {
                int leftToMove = System.Math.Min(need, fresh);
                Inventory pack = dek.dee.ded.Pack.GetInventory();
                int skip = baseline;
                List<ItemDrop.ItemData> items = pack.GetAllItems();
                // The test is the same rule as gb.dej. It is stored in dek.def so later calls
                // reuse it.
                System.Func<ItemDrop.ItemData, bool> func = dek.def;
                if (func == null)
                {
                    func = delegate (ItemDrop.ItemData i)
                    {
                        return FamilyGear.PrefabName(i) == dek.cost.Key && !i.m_equipped && !BoardJobs.Reserved(i);
                    };
                    dek.def = func;
                }
                // The matches are copied to an array first, because pack.RemoveItem inside the
                // loop changes the list that GetAllItems returns.
                ItemDrop.ItemData[] candidates = System.Linq.Enumerable.ToArray<ItemDrop.ItemData>(System.Linq.Enumerable.Where<ItemDrop.ItemData>((System.Collections.Generic.IEnumerable<ItemDrop.ItemData>)items, func));
                foreach (ItemDrop.ItemData item in candidates)
                {
                    // The skip is used up in pack order. With a baseline of 2 and stacks [4, 6],
                    // the first stack skips 2 and offers 2, and the second stack offers all 6.
                    int skipped = System.Math.Min(skip, item.m_stack);
                    skip -= skipped;
                    ItemDrop.ItemData supply = item.Clone();
                    supply.m_customData["dynasties.notice.supply"] = dek.dee.q.Id;
                    // Each copy is tagged with the request id and capped by what is left in the
                    // stack, what is still to move, and the chest's room. With need 5, fresh 3 and
                    // the stacks above, 2 are moved and then 1, and the loop ends.
                    supply.m_stack = System.Math.Min(item.m_stack - skipped, System.Math.Min(leftToMove, NativePropertyTransfer.Room(dek.dee.chest.GetInventory(), supply)));
                    if (supply.m_stack >= 1)
                    {
                        // Only the count Insert returns is removed from the pack, so a partial
                        // insert leaves the rest in the pack.
                        int moved = NativePropertyTransfer.Insert(dek.dee.chest.GetInventory(), supply);
                        pack.RemoveItem(item, moved);
                        leftToMove -= moved;
                        if (leftToMove == 0)
                        {
                            break;
                        }
                    }
                }
                dek.dee.ded.SavePack();
                dek.dee.ded.Plugin.Persist(null);
                // In that example this gives min(5, 3) minus 0, which is 3.
                return System.Math.Min(need, fresh) - leftToMove;
            }
        }

        /// <summary>
        /// Helpers for the actor dff's work on a request: finding its requests, blocking them and
        /// checking for hunt surplus.
        /// </summary>
        private sealed class gi
        {
            public FamilyActor dff;

            public VillageRequest request;

            public System.Func<VillageRequest, bool> dfg;
            internal bool dfh(VillageRequest q)
            {
                return q.Worker == dff.Person.Id && q.Earned > q.Paid;
            }
            internal bool dfi(VillageRequest q)
            {
                return q.State == "Accepted" && q.Worker == dff.Person.Id;
            }
            /// <summary>
            /// The request's Blocker and the actor's WorkStatus get the same text. The chore, the
            /// chore point and the target are cleared, and the reason is returned so a caller can
            /// pass it straight on.
            /// </summary>
            internal string dfj(string reason)
            {
                request.Blocker = dff.WorkStatus = reason;
                dff.Chore = "";
                dff.ChorePoint = default(Vector3?);
                dff._choreTarget = null;
                return reason;
            }
            /// <summary>
            /// A group of items passes when its total stack, given to request.HuntSurplus with the
            /// group key, returns a value above 0.
            /// </summary>
            internal bool dfk(IGrouping<string, ItemDrop.ItemData> g)
            {
                return request.HuntSurplus(g.Key, System.Linq.Enumerable.Sum<ItemDrop.ItemData>((System.Collections.Generic.IEnumerable<ItemDrop.ItemData>)g, i => i.m_stack)) > 0;
            }
        }

        /// <summary>
        /// Matches items to a fuel item.
        /// </summary>
        private sealed class gk
        {
            public ItemDrop.ItemData fuel;

            /// <summary>
            /// Items are compared by their shared display name, not by prefab, so any item with
            /// that name counts as the same fuel.
            /// </summary>
            internal bool dfn(ItemDrop.ItemData i)
            {
                return i.m_shared.m_name == fuel.m_shared.m_name;
            }
        }

        /// <summary>
        /// Farm tests for the actor dfo within Plugin.WorkRange of home.
        /// </summary>
        private sealed class gl
        {
            public FamilyActor dfo;

            public Vector3 home;

            public System.Func<FarmMarker, bool> dfp;

            /// <summary>
            /// Only unpicked produce that FamilyFarming allows the "Farmer" role to harvest. It
            /// must be in range, allowed as a "Harvest" chore, and reachable by a walk route.
            /// </summary>
            internal bool dfq(Pickable p)
            {
                return (bool)(Object)p && (bool)(Object)p.m_itemPrefab && FamilyFarming.IsProduce(((Object)p.m_itemPrefab).name) && !p.GetPicked() && FamilyFarming.MayHarvest(dfo, p, "Farmer") && Vector3.Distance(home, ((Component)p).transform.position) <= dfo.Plugin.WorkRange && dfo.CanTryChore("Harvest", p) && Cottage.WalkRoute(((Component)dfo).transform.position, ((Component)p).transform.position);
            }
            /// <summary>
            /// Active farm markers in range that DestinationAllowed accepts for "FarmPlant".
            /// </summary>
            internal bool dfr(FarmMarker m)
            {
                return (bool)(Object)m && m.Active && Vector3.Distance(home, ((Component)m).transform.position) <= dfo.Plugin.WorkRange && dfo.DestinationAllowed("FarmPlant", m);
            }
        }

        /// <summary>
        /// Planting context for one marker, linked to the outer farm context dfs.
        /// </summary>
        private sealed class gm
        {

            public FarmMarker marker;

            public FamilyActor.gl dfs;

            /// <summary>
            /// A spot counts only if FamilyFarming.Ground finds ground for it and that ground can
            /// be reached from the actor's position.
            /// </summary>
            internal bool dft(Vector3 spot)
            {
                Vector3 ground;
                string reason;
                return FamilyFarming.Ground(marker, spot, out ground, out reason) && Cottage.WalkRoute(((Component)dfs.dfo).transform.position, ground);
            }
        }

        /// <summary>
        /// Finds a seed input by prefab name and a container that holds it.
        /// </summary>
        private sealed class gn
        {
            public string input;
            public FamilyActor.gm dfu;

            public System.Func<ItemDrop.ItemData, bool> dfv;

            internal bool dfw(ItemDrop.ItemData i)
            {
                return (bool)(Object)i.m_dropPrefab && ((Object)i.m_dropPrefab).name == input;
            }
            /// <summary>
            /// The chore check runs first, and the item scan only after it. The walk route goes to
            /// the container point nearest the actor.
            /// </summary>
            internal bool dfx(Container c)
            {
                if (dfu.dfs.dfo.CanTryChore("FarmFetch", c) && System.Linq.Enumerable.Any<ItemDrop.ItemData>((System.Collections.Generic.IEnumerable<ItemDrop.ItemData>)c.GetInventory().GetAllItems(), dfv ?? (dfv = dfy)))
                {
                    return Cottage.WalkRoute(((Component)dfu.dfs.dfo).transform.position, FamilyHome.ContainerPoint(c, (Vector3?)((Component)dfu.dfs.dfo).transform.position));
                }
                return false;
            }
            /// <summary>
            /// Matches on the drop prefab's name. Items with no drop prefab never match.
            /// </summary>
            internal bool dfy(ItemDrop.ItemData i)
            {
                return (bool)(Object)i.m_dropPrefab && ((Object)i.m_dropPrefab).name == input;
            }
        }
    }
}

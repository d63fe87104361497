/*
 * Runs single-player village requests that a household posts on a settlement board. Posting
 * reserves the reward from the local player's inventory as escrow on the request. Workers then
 * fill the request's chest, and earned or refunded escrow is paid out into inventories. Active,
 * Chest and Board resolve the accepted request for a worker and the scene objects whose keys match
 * a request's stored fixtures. RequireLocal and RequireBoard guard the public entry points by
 * throwing InvalidOperationException with a player-facing message. Delivery runs through
 * BoardTransferRecovery.Execute, which wraps DeliverPrepared, and the changing paths finish with
 * Plugin.Persist.
 */
namespace ZalvaTor;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

    internal static class VillageRequestRuntime
    {
        internal static DynastyPlugin Plugin => DynastyPlugin.Instance;

        /// <summary>
        /// Returns the first ledger request that is Accepted and assigned to this actor's person.
        /// It returns null in networked sessions or when no family exists.
        /// </summary>
        internal static VillageRequest Active(FamilyActor actor)
        {
            if (Plugin.Network.Networked) return null;
            var family = Plugin.Family;
            if (family == null) return null;
            return family.Requests.FirstOrDefault(q => q.State=="Accepted" && q.Worker==actor.Person.Id);
        }

        /// <summary>
        /// Returns -1 when the actor has no active request or the request does not collect this
        /// item, and 0 when the request chest is missing or rejected by CottageRequests.Chest.
        /// Otherwise it returns the chest room. For auto-build requests whose build material
        /// matches, the built chest's room is returned before the collection check. When
        /// wholeHarvest is false and the item is the request's own item, the room is further capped
        /// by q.CollectionNeeded, given the count already in the pack (0 without a pack).
        /// </summary>
        internal static int CollectionRoom(FamilyActor actor, ItemDrop.ItemData item, bool wholeHarvest=false)
        {
            var q=Active(actor); if(q!=null && q.AutoBuild && q.BuildMaterial==FamilyGear.PrefabName(item)) { var built=Chest(q); return built==null?0:NativePropertyTransfer.Room(built.GetInventory(),item); }
            if(q==null || !q.Collects(FamilyGear.PrefabName(item))) return -1;
            var chest=Chest(q); if(chest==null || !CottageRequests.Chest(q,chest)) return 0;
            int room=FamilyWork.RoomFor(chest.GetInventory(),item);
            return !wholeHarvest && q.Item==FamilyGear.PrefabName(item)
                ? Math.Min(room,q.CollectionNeeded(actor.Pack==null?0:Count(actor.Pack.GetInventory(),q.Item)))
                : room;
        }

        /// <summary>
        /// Sums stack sizes of every item with the given prefab name, and is 0 when none match.
        /// </summary>
        internal static int Count(Inventory inventory,string prefab) => inventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==prefab).Sum(i=>i.m_stack);

        /// <summary>
        /// The `c &amp;&amp;` test skips destroyed Unity objects; the result is null when no
        /// container's key matches the stored chest key.
        /// </summary>
        internal static Container Chest(VillageRequest q) => SceneIndex.Get<Container>().FirstOrDefault(c=>c && Settlement.Key(c)==q.Chest.Key);
        internal static SettlementBoard Board(HomeFixture fixture) => SceneIndex.Get<SettlementBoard>().FirstOrDefault(b=>b && Settlement.Key(b)==fixture.Key);

        internal static void RequireLocal()
        {
            // Order matters: the dynasty and single-player checks run before
            // BoardTransferRecovery.RequireReady is consulted.
            if (!Plugin.CanPlay || Plugin.Family==null) throw new InvalidOperationException("Begin a dynasty first.");
            if (Plugin.Network.Networked) throw new InvalidOperationException("Village requests are currently available in single-player worlds only.");
            BoardTransferRecovery.RequireReady();
        }

        /// <summary>
        /// The board must be within 6 metres of the local player and pass ward access. With
        /// recoverMissing, a stored board that no longer resolves is replaced by any player-placed,
        /// accessible board within 6 metres.
        /// </summary>
        internal static void RequireBoard(HomeFixture fixture, bool recoverMissing=false)
        {
            RequireLocal();
            var b=Board(fixture);
            if(!b && recoverMissing) b=SceneIndex.Get<SettlementBoard>().FirstOrDefault(x=>x && VillagePieceAccess.Allows(x) && x.GetComponent<Piece>().IsPlacedByPlayer() && Vector3.Distance(Player.m_localPlayer.transform.position,x.transform.position)<=6f && PrivateArea.CheckAccess(x.transform.position,0f,flash:false,wardProtectedOnly:false));
            if (!b || Vector3.Distance(Player.m_localPlayer.transform.position,b.transform.position)>6f || !PrivateArea.CheckAccess(b.transform.position,0f,flash:false,wardProtectedOnly:false)) throw new InvalidOperationException("Stand beside the request board.");
        }

        /// <summary>
        /// All checks run before anything is taken: an allowed chest within 12 metres, fewer than
        /// 256 ledger entries, and the full reward in hand. Escrow is filled from clones first, so
        /// if Validate or RequirePost throws, the player's inventory is untouched. For example, a
        /// reward of 30 over stacks of 20 and 20 puts 20 and 10 into escrow, and the removal loop
        /// later takes 20 and then 10.
        /// </summary>
        internal static VillageRequest Post(SettlementBoard board, Container chest, string item, int quantity, string reward, int rewardQuantity, string task="Delivery", HomeFixture target=null, float yaw=0f, bool automatic=false, int tier=1, string danger="Meadows", bool hunt=false)
        {
            RequireLocal();
            var fixture=Settlement.Fixture(board);
            RequireBoard(fixture);
            if (!chest || (!NoticeStorage.IsBoard(chest)&&!FamilyHome.IsHouseholdChest(chest,true)) || Vector3.Distance(board.transform.position,chest.transform.position)>12f || !VillagePieceAccess.Allows(chest)) throw new InvalidOperationException("Choose an accessible chest within 12 metres of the board.");
            var family=Plugin.Family; if(family.Requests.Count>=256) throw new InvalidOperationException("The request ledger is full.");
            var inventory=Player.m_localPlayer.GetInventory(); if(Count(inventory,reward)<rewardQuantity) throw new InvalidOperationException("You do not possess the full reward.");
            // NoticeContract and Purpose both follow whether the chest is a notice board, and
            // SiteChosen is the inverse of automatic.
            var request=new VillageRequest{HuntLoot=hunt,AutoBuild=automatic,SiteChosen=!automatic,CookingTier=tier,Danger=danger,NoticeContract=NoticeStorage.IsBoard(chest),Purpose=NoticeStorage.IsBoard(chest)?"Notice":"Construction",Task=task,Target=target??new HomeFixture(),Yaw=yaw,Board=fixture,Chest=Settlement.Fixture(chest),Item=item,Quantity=quantity,Reward=reward,RewardQuantity=rewardQuantity};
            int remaining=rewardQuantity;
            foreach(var stack in inventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==reward).ToArray())
            { var copy=stack.Clone(); copy.m_stack=Math.Min(stack.m_stack,remaining); if(copy.m_stack>0) request.Escrow.Add(FamilyGear.SaveCargo(copy)); remaining-=copy.m_stack; if(remaining==0) break; }
            request.Validate();
                // Special or auto-build notice contracts are checked by the notice rules; other
                // service requests are checked by the board job rules.
                if(request.NoticeContract && (NoticeWork.Special(request) || request.AutoBuild))
                NoticeWork.RequirePost(request);
            else if(BoardJobRules.Service(request)) BoardJobs.RequirePost(request);
            remaining=rewardQuantity;
            foreach(var stack in inventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==reward).ToArray()) { int moved=Math.Min(stack.m_stack,remaining); inventory.RemoveItem(stack,moved); remaining-=moved; if(remaining==0) break; }
            if(BoardJobRules.Service(request)) family.Version=3;
            family.Requests.Add(request); SceneIndex.Forget<Container>(); SceneIndex.Forget<SettlementBoard>(); Plugin.Persist(); Plugin.Say("Request posted; the full reward is reserved at this board."); return request;
        }

        /// <summary>
        /// Moves escrow into target up to the outstanding amount: Earned minus Paid, or Refund
        /// minus Refunded when refund is true. Each entry is limited by its stack, the amount left
        /// and the room in target. The loop stops at the first entry that cannot be built or fit,
        /// so the remainder stays in escrow for a later call. Example: earned 15, paid 5, entries
        /// of 6 and 10 with ample room moves 6 and then 4, leaving 6 in the second entry and Paid
        /// at 15.
        /// </summary>
        internal static int Claim(VillageRequest q, Inventory target, bool refund = false)
        {
            RequireLocal();
            q.Validate();
            // A completed auto-build request withholds payment and records a blocker until
            // NoticeWork reports the house usable.
            if(!refund && q.AutoBuild && q.State=="Completed" && !NoticeWork.HouseUsable(q)) { q.Blocker="Payment waits for a usable completed house"; return 0; }
            FamilyActor destinationActor;
            // A refund owed to an employer may only go to that employer actor's personal
            // inventory; any other target receives nothing.
            if(refund && q.Employer!="" && (!Plugin.Actors.TryGetValue(q.Employer,out destinationActor) || target!=destinationActor.PersonalInventory)) return 0;
            int amount=refund ? q.Refund-q.Refunded : q.Earned-q.Paid; int moved=0;
            foreach(var item in q.Escrow.ToArray())
            {
                if(amount<=0) break; var prototype=FamilyGear.Build(item); if(prototype==null) break;
                prototype.m_stack=Math.Min(item.Stack,amount); prototype.m_stack=Math.Min(prototype.m_stack,NativePropertyTransfer.Room(target,prototype)); if(prototype.m_stack<=0) break;
                int inserted=NativePropertyTransfer.Insert(target,prototype); if(inserted<=0) break;
                // A partly used entry is rebuilt and re-saved so its stored item data carries the
                // reduced stack.
                item.Stack-=inserted; if(item.Stack==0) q.Escrow.Remove(item); else { var updated=FamilyGear.Build(item); if(updated!=null) item.Data=FamilyGear.SaveItem(updated); }
                if(refund) q.Refunded+=inserted; else q.Paid+=inserted; moved+=inserted; amount-=inserted;
            }
            // Every actor whose personal inventory was the target saves it, so the payout is kept
            // with the actor.
            foreach(var actor in Plugin.Actors.Values.Where(a=>a && a.PersonalInventory==target)) actor.SavePersonal();
            Plugin.Persist(); return moved;
        }

        internal static void Cancel(VillageRequest q)
        {
            // Earned but unpaid escrow goes to the worker before CottageRequests.Refund runs, but
            // only when that worker is locally controlled.
            RequireBoard(q.Board,true); q.Cancel(); if(BoardJobRules.Service(q)) BoardJobs.Release(q);
            if(q.Earned>q.Paid && Plugin.Actors.TryGetValue(q.Worker,out var actor) && actor && actor.LocalAuthority) { Claim(q,actor.PersonalInventory,false); actor.SavePersonal(); }
            CottageRequests.Refund(q); Plugin.Persist();
        }

        internal static void EndForDeparture(VillageRequest q,Person departing)
        {
            RequireLocal();
            // Only requests in the ledger whose worker or employer belongs to the leaving
            // household can be ended; requests no longer Open or Accepted are left unchanged.
            if(!DepartureRules.Leaving(departing) || !Plugin.Family.Requests.Contains(q) || !DepartureRules.Household(Plugin.Family,departing).Any(p=>p.Id==q.Worker || p.Id==q.Employer)) throw new InvalidOperationException("Only a leaving household can end its own commitments.");
            if(q.State!="Open" && q.State!="Accepted") return;
            q.Cancel(); if(BoardJobRules.Service(q)) BoardJobs.Release(q);
            if(q.Earned>q.Paid && Plugin.Actors.TryGetValue(q.Worker,out var actor) && actor && actor.LocalAuthority) { Claim(q,actor.PersonalInventory,false); actor.SavePersonal(); }
            CottageRequests.Refund(q); Plugin.Persist();
        }

        internal static int Deliver(FamilyActor actor,VillageRequest q,Container chest)
        {
            // The pack's cargo is recorded through RememberCargo and persisted when that reports a
            // change, before the transfer is executed.
            if(!BoardTransferRecovery.Recover()) throw new InvalidOperationException("Delivery waits for economic recovery");
            q.Validate();
            if(actor.LocalAuthority && actor.Pack && q.RememberCargo(actor.Person.Id,actor.Pack.GetInventory().GetAllItems().Select(FamilyGear.SaveCargo))) Plugin.Persist();
            return BoardTransferRecovery.Execute(actor,q,chest,()=>DeliverPrepared(actor,q,chest),service:false);
        }

        private static int DeliverPrepared(FamilyActor actor,VillageRequest q,Container chest)
        {
            RequireLocal(); q.Validate();
            // Returns 0 without changes unless every condition holds: a non-service request that
            // is accepted and assigned to this living, working person ordered Home; the request's
            // own chest passing CottageRequests.Chest; local authority; and a free pack within 2.1
            // metres of the chest.
            if(BoardJobRules.Service(q) || !actor.Person.Alive || !actor.Person.Works || actor.Person.Order!="Home" || q.State!="Accepted" || q.Worker!=actor.Person.Id || Chest(q)!=chest || !CottageRequests.Chest(q,chest) || !actor.LocalAuthority || actor.Pack==null || actor.Pack.IsInUse() || Vector3.Distance(actor.transform.position,chest.transform.position)>2.1f) return 0;
            var pack=actor.Pack.GetInventory(); var target=chest.GetInventory();
            // Hunting byproducts move first; if any cannot fit, the main delivery does not run and
            // a blocker is recorded.
            if(q.HuntLoot && !DeliverHuntLoot(q,pack,target))
            { q.Blocker="Collect hunting deliveries at the board to make room for hides and trophies"; actor.SavePack(); Plugin.Persist(); return 0; }
            // Worked example: a pack holding 20 with 5 protected, against quantity 30 with 22
            // delivered, gives min(15, 8) = 8.
            int available=Math.Min(Math.Max(0,Count(pack,q.Item)-q.ProtectedCargo),q.Quantity-q.Delivered);
            int delivered=0;
            // Protected items are rebuilt as reserves. Each matching stack first skips the units
            // these reserves still cover, so protected cargo stays in the pack even when it shares
            // the request's prefab.
            var consumed=q.ProtectedItems.Select(i=>FamilyGear.Build(i)??throw new InvalidOperationException("Protected cargo prefab is unavailable")).ToList();
            chest.GetComponent<ZNetView>().ClaimOwnership();
            foreach(var stack in pack.GetAllItems().Where(i=>FamilyGear.PrefabName(i)==q.Item && !i.m_equipped).ToArray())
            {
                int skip=0;
                foreach(var reserve in consumed.Where(i=>i.m_stack>0 && NativePropertyTransfer.Same(i,stack)))
                { int take=Math.Min(stack.m_stack-skip,reserve.m_stack); skip+=take; reserve.m_stack-=take; if(skip==stack.m_stack) break; }
                int move=Math.Min(stack.m_stack-skip,available); if(move<=0) continue;
                // The marked copy is trimmed to the chest's room, and the loop ends once the chest
                // has no room or insertion fails.
                var copy=NoticeStorage.MarkDelivery(stack,q); copy.m_stack=move; copy.m_stack=Math.Min(copy.m_stack,FamilyWork.RoomFor(target,copy)); move=copy.m_stack; if(move<=0) break;
                move=NativePropertyTransfer.Insert(target,copy); if(move<=0) break;
                pack.RemoveItem(stack,move); q.RecordDelivery(actor.Person.Id,move); available-=move; delivered+=move;
            }
            // Earned escrow is paid to the worker's personal inventory straight after delivery.
            actor.SavePack(); if(q.Earned>q.Paid) { Claim(q,actor.PersonalInventory,false); actor.SavePersonal(); actor.SavePack(); } Plugin.Persist();
            return delivered;
        }

        /// <summary>
        /// Moves every collected item other than the request's main item, skipping equipped and
        /// board-job-reserved stacks and any units covered by the material baseline. Unlike the
        /// main delivery loop, it continues past a stack that does not fully fit. It returns false
        /// if any stack was left partly or wholly undelivered.
        /// </summary>
        internal static bool DeliverHuntLoot(VillageRequest q,Inventory source,Inventory target)
        {
            var consumed=q.MaterialBaseline.Where(i=>q.Collects(i.Prefab) && i.Prefab!=q.Item).Select(i=>FamilyGear.Build(i)??throw new InvalidOperationException("Protected hunting cargo is unavailable")).ToList();
            bool complete=true;
            foreach(var stack in source.GetAllItems().Where(i=>FamilyGear.PrefabName(i)!=q.Item && q.Collects(FamilyGear.PrefabName(i)) && !i.m_equipped && !BoardJobs.Reserved(i)).ToArray())
            {
                int protectedAmount=0;
                foreach(var reserve in consumed.Where(i=>i.m_stack>0 && NativePropertyTransfer.Same(i,stack)))
                { int take=Math.Min(stack.m_stack-protectedAmount,reserve.m_stack); protectedAmount+=take; reserve.m_stack-=take; if(protectedAmount==stack.m_stack) break; }
                int move=stack.m_stack-protectedAmount; if(move<=0) continue;
                var copy=NoticeStorage.MarkDelivery(stack,q);
                copy.m_stack=Math.Min(move,NativePropertyTransfer.Room(target,copy));
                int inserted=copy.m_stack>0 ? NativePropertyTransfer.Insert(target,copy) : 0;
                if(inserted>0) source.RemoveItem(stack,inserted);
                if(inserted<move) complete=false;
            }
            return complete;
        }
    }

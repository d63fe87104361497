/*
 * Keeps the notice-board contract system: rules for filtering and paging notices, pricing and
 * checking service offers and equipment requests, and checking saved state before it is used.
 * NoticeStorage mirrors each board chest's contents into a NoticeBoardRecord in the family save.
 * Ensure binds a record to a live board and reloads its saved inventory, and Capture writes live
 * contents back. Player deposits and collections run through PlayerChange, which snapshots both
 * inventories and the request and restores all three if any step throws. Harmony patches stop
 * boards from taking damage, spilling contents when destroyed, or being dismantled while they
 * still hold goods or unsettled requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

internal static class NoticeBoardRules
{
    internal const int PageSize = 6;
    /// <summary>
    /// Clamps batch to 1..1000, then rounds value down to a multiple of batch, capped at the
    /// largest multiple not above 1000 and never below one batch. For example, value 37 with batch
    /// 10 gives 30, value 0 gives 10, and batch 300 caps at 900.
    /// </summary>
    internal static int Amount(int value, int batch = 1)
    { batch = Math.Max(1,Math.Min(1000,batch)); return Math.Max(batch,Math.Min(1000/batch*batch,Math.Max(0,value)/batch*batch)); }
    /// <summary>
    /// Any task name not listed here falls into "Services".
    /// </summary>
    internal static string Category(string task) => task switch
    { "Delivery"=>"Gather","Hunt"=>"Hunt","Equipment"=>"Equipment",
      "Cook"=>"Produce","Recipe"=>"Produce","Build"=>"Build",
      "Escort"=>"Mercenary",_=>"Services" };
    /// <summary>
    /// An empty Employer marks a request the local player posted; Collect and Deposit use the same
    /// test to allow only the poster.
    /// </summary>
    internal static bool Manage(VillageRequest q) => q.Employer=="";
    /// <summary>
    /// The category test runs first, and hunt-loot requests count as "Hunt" whatever their task.
    /// "Recovery" ignores the board key. Every other filter needs a matching board, and an unknown
    /// filter shows nothing. "Collect" matches the poster when goods or an unpaid refund remain, or
    /// the player's worker when earnings exceed payments.
    /// </summary>
    internal static bool Visible(VillageRequest q,string board,string filter,string category,bool missing,
        string playerWorker="",bool goods=false)
    {
        if(category!="All" &&(q.HuntLoot ? "Hunt" : Category(q.Task))!=category)return false;
        if(filter=="Recovery")return missing && Manage(q);
        if(string.IsNullOrEmpty(board) || q.Board.Key!=board)return false;
        return filter switch
        {
            "Available"=>q.State=="Open",
            "My requests"=>Manage(q),
            "My work"=>playerWorker!="" && q.Worker==playerWorker,
            "Collect"=>Manage(q) && (goods || q.Refund>q.Refunded) || playerWorker!="" && q.Worker==playerWorker && q.Earned>q.Paid,
            "History"=>q.State=="Completed" || q.State=="Cancelled",
            "Current"=>!q.Settled,
            _=>false
        };
    }
    /// <summary>
    /// Ceiling division with a floor of one page: 13 notices gives (13+5)/6 = 3 pages, and 0
    /// notices still gives 1. ClampPage then turns page 5 of 13 notices into page 2, and a negative
    /// page into 0.
    /// </summary>
    internal static int Pages(int count) => Math.Max(1,(Math.Max(0,count)+PageSize-1)/PageSize);
    internal static int ClampPage(int page,int count) => Math.Max(0,Math.Min(page,Pages(count)-1));
}

/// <summary>
/// Save-side snapshot of one board chest: the fixture key, the world position used for recovery,
/// the serialized inventory, and the grid height.
/// </summary>
[Serializable]
public sealed class NoticeBoardRecord
{
    public float X,Y,Z;
    public string Key="";
    /// <summary>
    /// Base64 of the chest inventory package; an empty string makes Ensure clear the chest instead
    /// of loading.
    /// </summary>
    public string Inventory="";
    /// <summary>
    /// Validate accepts only 8..1000000 rows.
    /// </summary>
    public int StorageRows=8;
    /// <summary>
    /// Request ids taken from delivery and supply tags on the chest's items, rebuilt by Capture and
    /// read by HasGoods when the chest is not loaded.
    /// </summary>
    public List<string> PendingJobs=[];
}
[Serializable] public sealed class ServiceOffer
{
    /// <summary>
    /// New offers get a GUID written as 32 hex digits without dashes.
    /// </summary>
    public string Id=Guid.NewGuid().ToString("N");
    public string Person="";
    public string Board="";
    public string Role="";
    public string Item="";
    public int Quantity;
    public int Price;
    /// <summary>
    /// Posted and Expires are clock values; an offer is live from Posted up to, but not including,
    /// Expires.
    /// </summary>
    public double Posted;
    public double Expires;
}
internal static class ServiceOfferRules
{
    /// <summary>
    /// An empty result marks an unknown role, and ServiceOfferRules.Validate rejects any offer with
    /// one.
    /// </summary>
    internal static string Item(string role)=>role switch
    { "Woodcutter" or "Wood"=>"Wood","Stonecutter" or "Stone"=>"Stone","Flint"=>"Flint",
      "Hunt"=>"RawMeat","Forage"=>"Raspberry","Farmer"=>"Carrot",_=>"" };
    /// <summary>
    /// An adult below elder age who is at home, working, not building, travelling or leaving, and
    /// not already the worker on an accepted request or one with unpaid earnings.
    /// </summary>
    internal static bool Available(FamilyState family,Person person,float elderAge)=>
        person.Alive && person.Present && person.Age>=18 && person.Age<elderAge && !person.Candidate &&
        !person.ArrivalPending && !person.BuildingHome && person.HomeSite==null && person.IslandId=="" && person.Order=="Home" && person.Works &&
        !DepartureRules.Leaving(person) &&
        !family.Requests.Any(q=>q.Worker==person.Id && (q.State=="Accepted" || q.Earned>q.Paid));
    internal static bool Local(ServiceOffer offer,string board,double clock) =>
        offer.Board==board && offer.Posted<=clock && offer.Expires>clock;
    /// <summary>
    /// Throws instead of repairing. It allows at most 256 offers, unique ids, one offer per person,
    /// quantity and price in 1..1000, and a finite, non-negative post time with expiry after it.
    /// </summary>
    internal static void Validate(FamilyState family)
    {
        if(family.ServiceOffers==null || family.ServiceOffers.Count>256 ||
            family.ServiceOffers.Any(o=>o==null || string.IsNullOrWhiteSpace(o.Id) ||
                string.IsNullOrWhiteSpace(o.Person) || string.IsNullOrWhiteSpace(o.Board) ||
                Item(o.Role)=="" || Item(o.Role)!=o.Item ||
                o.Quantity<1 || o.Quantity>1000 || o.Price<1 || o.Price>1000 ||
                double.IsNaN(o.Posted) || double.IsInfinity(o.Posted) || o.Posted<0 ||
                double.IsNaN(o.Expires) || double.IsInfinity(o.Expires) || o.Expires<=o.Posted) ||
            family.ServiceOffers.Select(o=>o.Id).Distinct().Count()!=family.ServiceOffers.Count ||
            family.ServiceOffers.Select(o=>o.Person).Distinct().Count()!=family.ServiceOffers.Count)
            throw new InvalidOperationException("Invalid NPC service offers; original save preserved");
    }
}

internal static class EquipmentRequestRules
{
    internal static readonly string[] Items = ["Hammer","Hoe","Cultivator","AxeStone","AxeFlint",
        "PickaxeAntler","PickaxeIron","Bow","ArrowWood","ArmorLeatherChest","ArmorLeatherLegs"];
    internal static bool Item(string prefab)=>Items.Contains(prefab);
    /// <summary>
    /// A help-wanted equipment notice is a Coins reward of zero; funding it sets the amount, so the
    /// notice stops counting as help.
    /// </summary>
    internal static bool Help(VillageRequest q)=>q.Task=="Equipment" && q.Reward=="Coins" && q.RewardQuantity==0;
    internal static string Payment(VillageRequest q)=>
        Help(q) ? "Help wanted - no payment" : $"Reward: {q.RewardQuantity} {q.Reward}";
    /// <summary>
    /// Payment must be coin stacks with positive stack and quality, summing exactly to the item's
    /// price; a Bow can be paid as 15+5. The summed stacks are read as long.
    /// </summary>
    internal static void FundHelp(VillageRequest q,List<PackItem> payment)
    {
        q.Validate();
        if(!Help(q) || q.State!="Open" || payment==null || payment.Any(i=>i==null || i.Prefab!="Coins" || i.Stack<1 || i.Quality<1) || payment.Sum(i=>(long)i.Stack)!=Price(q.Item))
            throw new InvalidOperationException("Only an open help notice can receive its exact reserved reward");
        q.RewardQuantity=Price(q.Item); q.Escrow=payment;
    }
    internal static bool Protection(float chest,float legs)=>chest>=2 && legs>=2;
    internal static bool BetterArmour(float current,float candidate)=>candidate>current;
    /// <summary>
    /// Arrows are requested in twenties; Valid demands exactly this quantity.
    /// </summary>
    internal static int Quantity(string prefab)=>prefab=="ArrowWood" ? 20 : 1;
    /// <summary>
    /// Items not named here cost 10; an iron pickaxe costs 60.
    /// </summary>
    internal static int Price(string prefab)=>prefab switch
    { "ArrowWood"=>5,"PickaxeIron"=>60,"Bow" or "Cultivator" or "PickaxeAntler"=>20,_=>10 };
    /// <summary>
    /// Coins must cover the price and leave at least 4, so a price of 10 needs 14 coins.
    /// </summary>
    internal static bool Funded(int coins,int price)=>price>0 && coins-price>=4;
    /// <summary>
    /// A negative reserve counts as zero, and the result never goes below zero.
    /// </summary>
    internal static int Surplus(int owned,int reserve)=>Math.Max(0,owned-Math.Max(0,reserve));
    /// <summary>
    /// Requests other than equipment always pass. An equipment request must be a notice contract
    /// with an employer, a listed item and the exact quantity.
    /// </summary>
    internal static bool Valid(VillageRequest q)=>q.Task!="Equipment" || (q.NoticeContract && q.Purpose=="Notice" && q.Employer!="" && Item(q.Item) && q.Quantity==Quantity(q.Item));
}

internal static class NoticeContractRules
{
    /// <summary>
    /// A replacement board must stand within this distance of the lost board's saved position.
    /// </summary>
    internal const float RecoveryRadius=20f;
    internal static readonly string[] Biomes=ExpeditionRules.Biomes;
    /// <summary>
    /// Needed rows are ceil(slots/width), rounded up to a multiple of 8 and never fewer than
    /// current. Width 8 with 50 occupied and 30 incoming slots needs 10 rows, which becomes 16. The
    /// checked cast throws if the result exceeds int.
    /// </summary>
    internal static int StorageRows(int width,int current,long occupied,long incomingSlots)
    {
        if(width<1 || current<1 || occupied<0 || incomingSlots<0) throw new InvalidOperationException("Invalid board storage dimensions");
        return checked((int)Math.Max(current,((occupied+incomingSlots+width-1)/width+7)/8*8));
    }
    /// <summary>
    /// Restoring needs the original board unloaded, the replacement empty and unused, and a real
    /// distance of 0..20; NaN fails.
    /// </summary>
    internal static bool CanRestore(NoticeBoardRecord record,float distance,bool originalLoaded,bool replacementBusy)
        => !originalLoaded && !replacementBusy && !float.IsNaN(distance) && distance>=0 && distance<=RecoveryRadius;
    internal static int Tier(int ingredients)=>ingredients>=3 ? 3 : ingredients>=2 ? 2 : 1;
    /// <summary>
    /// Quantity times unit price, multiplied by danger+1 for escorts, computed in long and clamped
    /// to 1..1000. An escort of 2 at 30 in danger 2 gives 180, and 50 at 30 caps at 1000. Danger
    /// must index Biomes.
    /// </summary>
    internal static int Quote(string task,int quantity,int unitPrice,int danger=0)
    {
        if(quantity<1 || unitPrice<1 || danger<0 || danger>=Biomes.Length) throw new InvalidOperationException("Invalid contract quote");
        return (int)Math.Min(1000,Math.Max(1L,quantity*(long)unitPrice*(task=="Escort" ? danger+1 : 1)));
    }
    /// <summary>
    /// The escort is served only within 15 units of the board.
    /// </summary>
    internal static bool ServeEscort(bool alive,bool boardAvailable,bool dangerAllowed,float distance)
        => alive && boardAvailable && dangerAllowed && !float.IsNaN(distance) && distance>=0 && distance<=15;
    /// <summary>
    /// Checks service offers first, then per-board row limits. After that it checks the registry:
    /// at most 256 boards, each non-null and keyed, with at most 256 distinct non-blank pending
    /// ids, inventory text of at most 4,000,000 characters, a finite position, and no duplicate
    /// keys.
    /// </summary>
    internal static void Validate(FamilyState f)
    {
        ServiceOfferRules.Validate(f);
        if(f.NoticeBoards!=null && f.NoticeBoards.Any(b=>b!=null && (b.StorageRows<8 || b.StorageRows>1000000)))
            throw new InvalidOperationException("Invalid board storage dimensions; original save preserved");
        if(f.NoticeBoards==null || f.NoticeBoards.Count>256 ||
            f.NoticeBoards.All(b=>b!=null && !string.IsNullOrWhiteSpace(b.Key) && b.Inventory!=null &&
                b.PendingJobs!=null && b.PendingJobs.Count<=256 && !b.PendingJobs.Any(string.IsNullOrWhiteSpace) &&
                b.PendingJobs.Distinct().Count()==b.PendingJobs.Count && b.Inventory.Length<=4000000 &&
                Finite(b.X) && Finite(b.Y) && Finite(b.Z))==false ||
            f.NoticeBoards.Select(b=>b.Key).Distinct().Count()!=f.NoticeBoards.Count)
            throw new InvalidOperationException("Invalid notice-board storage; original save preserved");
    }
    static bool Finite(float n)=>!float.IsNaN(n) && !float.IsInfinity(n);
}

internal static class NoticeStorage
{
    /// <summary>
    /// Item custom-data keys whose value is a request id. Delivery marks goods brought in for the
    /// poster, and supply marks goods the poster deposited.
    /// </summary>
    internal const string DeliveryTag="dynasties.notice.delivery";
    internal const string SupplyTag="dynasties.notice.supply";
    static DynastyPlugin Plugin=>DynastyPlugin.Instance;

    internal static bool Reserved(ItemDrop.ItemData item)=>
        item.m_customData.ContainsKey(DeliveryTag) || item.m_customData.ContainsKey(SupplyTag);
    internal static bool Supply(ItemDrop.ItemData item,VillageRequest q)=>
        item.m_customData.TryGetValue(SupplyTag,out var id) && id==q.Id;
    internal static bool Delivery(ItemDrop.ItemData item,VillageRequest q)=>
        item.m_customData.TryGetValue(DeliveryTag,out var id) && id==q.Id;
    internal static bool IsBoard(Container chest)=>chest && chest.GetComponent<SettlementBoard>()!=null;
    /// <summary>
    /// Tags a clone and leaves the passed item unchanged; only notice contracts get the tag.
    /// </summary>
    internal static ItemDrop.ItemData MarkDelivery(ItemDrop.ItemData item,VillageRequest q)
    {var clone=item.Clone(); if(q.NoticeContract) clone.m_customData[DeliveryTag]=q.Id; return clone;}
    internal static bool Available(VillageRequest q,Container chest) =>
        IsBoard(chest) && Ensure(chest.GetComponent<SettlementBoard>())!=null && Settlement.Key(chest)==q.Board.Key && VillagePieceAccess.Allows(chest) && !chest.IsInUse() &&
        PrivateArea.CheckAccess(chest.transform.position,0,false,false);

    /// <summary>
    /// Returns null when there is no family, the session is networked, access is denied, the net
    /// view or inventory is missing, or another player's id owns the record. A missing record is
    /// created from the chest's current contents, with the local player stamped as owner. The first
    /// time this board object is bound to a record, the chest is grown to the saved rows and
    /// refilled from the saved inventory.
    /// </summary>
    internal static NoticeBoardRecord Ensure(SettlementBoard board)
    {
        var family=Plugin.Family;
        var zdo=board.GetComponent<ZNetView>(); var chest=board.GetComponent<Container>();
        if(family==null || Plugin.Network.Networked || !VillagePieceAccess.Allows(board) || !zdo || !zdo.IsValid() || !chest || chest.GetInventory()==null) return null;
        var owner=zdo.GetZDO().GetLong("notice.record.owner",0);
        if(owner!=0 && owner!=Player.m_localPlayer.GetPlayerID()) return null;
        NoticeStorageCapacity.Prepare(chest);
        var key=Settlement.Fixture(board).Key;
        var @record=family.NoticeBoards.FirstOrDefault(b=>b.Key==key);
        if(@record==null)
        {
            // Same 256-board cap that Validate enforces on load.
            if(family.NoticeBoards.Count>=256) throw new InvalidOperationException("Notice-board registry is full");
            var zpack=new ZPackage();
            chest.GetInventory().Save(zpack);
            @record=new NoticeBoardRecord
            { Key=key,X=board.transform.position.x,Y=board.transform.position.y,Z=board.transform.position.z,
              Inventory=Convert.ToBase64String(zpack.GetArray()) };
            family.NoticeBoards.Add(@record);
            zdo.ClaimOwnership();
            zdo.GetZDO().Set("notice.record.owner",Player.m_localPlayer.GetPlayerID());
        }
        var storage=board.GetComponent<NoticeStorageBinding>() ?? board.gameObject.AddComponent<NoticeStorageBinding>();
        if(!ReferenceEquals(storage.Record,@record))
        {
            // Height is raised before loading, so items saved in rows past the chest's current
            // height have room.
            chest.GetInventory().SetHeight(Math.Max(chest.GetInventory().GetHeight(),@record.StorageRows));
            if(@record.Inventory!="")
                NativeInventoryData.Load(chest.GetInventory(),new ZPackage(Convert.FromBase64String(@record.Inventory)));
            else chest.GetInventory().RemoveAll();
            storage.Record=@record; SaveNative(chest);
        }
        return @record;
    }
    /// <summary>
    /// Claims the net view and calls Container's non-public Save through reflection, so the chest's
    /// own stored data matches what Ensure loaded.
    /// </summary>
    static void SaveNative(Container chest)
    {chest.GetComponent<ZNetView>().ClaimOwnership();HarmonyLib.AccessTools.Method(typeof(Container),"Save").Invoke(chest,[]);}
    /// <summary>
    /// Refreshes every loaded board's record with its current inventory, height, and the distinct
    /// request ids found in item tags.
    /// </summary>
    internal static void Capture()
    {
        if(Plugin.Family==null || Plugin.Network.Networked || !ZNetScene.instance) return;
        foreach(var board in SceneIndex.Get<SettlementBoard>().Where(b=>b))
        {
            var @record=Ensure(board); if(@record==null) continue;
            var chest=board.GetComponent<Container>();
            var inventory=chest.GetInventory();
            var zpack=new ZPackage();
            inventory.Save(zpack);
            @record.StorageRows=inventory.GetHeight();
            @record.Inventory=Convert.ToBase64String(zpack.GetArray());
            @record.PendingJobs=inventory.GetAllItems().SelectMany(item=>
                new[]{DeliveryTag,SupplyTag}.Where(item.m_customData.ContainsKey).Select(tag=>item.m_customData[tag])).Distinct().ToList();
        }
    }
    /// <summary>
    /// The replacement counts as busy when it holds items or any request already uses its key.
    /// Candidate records are the other boards that have no loaded board in the scene and lie within
    /// the recovery radius.
    /// </summary>
    internal static NoticeBoardRecord[] Recoverable(SettlementBoard replacement)
    {
        var current=Ensure(replacement);
        if(current==null) return [];
        var replacementBusy=replacement.GetComponent<Container>().GetInventory().NrOfItems()>0 ||
            Plugin.Family.Requests.Any(q=>q.Board.Key==current.Key);
        return Plugin.Family.NoticeBoards.Where(@record=>!ReferenceEquals(@record,current) &&
            NoticeContractRules.CanRestore(@record,Vector3.Distance(replacement.transform.position,
                new Vector3(@record.X,@record.Y,@record.Z)),
                SceneIndex.Get<SettlementBoard>().Any(board=>board && Settlement.Key(board)==@record.Key),replacementBusy)).ToArray();
    }
    /// <summary>
    /// Drops the replacement's own record and rewrites its fixture key to the missing one, before
    /// the second Ensure, which looks records up by the board's fixture key. Because the bound
    /// record then changes, that Ensure loads the missing board's saved items. Requests are then
    /// pointed at the new board and chest.
    /// </summary>
    internal static void Restore(SettlementBoard replacement,string key)
    {
        var missing=Recoverable(replacement).FirstOrDefault(b=>b.Key==key) ??
            throw new InvalidOperationException("This board cannot be restored here");
        var current=Ensure(replacement);
        Plugin.Family.NoticeBoards.Remove(current);
        replacement.GetComponent<ZNetView>().GetZDO().Set("dimensional.valheim.dynasties.home-fixture",missing.Key);
        missing.X=replacement.transform.position.x;missing.Y=replacement.transform.position.y;
        missing.Z=replacement.transform.position.z;
        Ensure(replacement);
        foreach(var q in Plugin.Family.Requests.Where(q=>q.Board.Key==missing.Key))
        {
            q.Board=Settlement.Fixture(replacement);
            if(q.NoticeContract) q.Chest=Settlement.Fixture(replacement.GetComponent<Container>());
        }
        Capture(); Plugin.Persist();
    }

    internal static void Require(VillageRequest q)
    {VillageRequestRuntime.RequireBoard(q.Board); Ensure(VillageRequestRuntime.Board(q.Board));}
    /// <summary>
    /// Checks the live chest's tagged items, then the saved pending ids, then the worker's live
    /// pack, and finally the worker's saved pack.
    /// </summary>
    internal static bool HasGoods(VillageRequest q)
    {
        if(!q.NoticeContract) return false;
        var board=VillageRequestRuntime.Chest(q);
        if(board && board.GetInventory().GetAllItems().Any(i=>Delivery(i,q)||Supply(i,q)))return true;
        if(Plugin.Family.NoticeBoards.FirstOrDefault(b=>b.Key==q.Board.Key)?.PendingJobs.Contains(q.Id)==true)return true;
        if(Plugin.Actors.TryGetValue(q.Worker,out var actor) && actor && actor.Pack)
            return actor.Pack.GetInventory().GetAllItems().Any(i=>NoticeWork.Cargo(i,q));
        var person=Plugin.Family.People.FirstOrDefault(p=>p.Id==q.Worker);
        return person!=null && person.Pack.Any(saved=>FamilyGear.Build(saved) is {} item && NoticeWork.Cargo(item,q));
    }
    /// <summary>
    /// Items are snapshotted first because the source changes during the loop. Each clone is
    /// trimmed to the remaining limit and target room, and only what the target accepted is
    /// removed. With limit 10 and stacks of 6 and 8, it moves 6 then 4.
    /// </summary>
    internal static int Move(Inventory source,Inventory target,Func<ItemDrop.ItemData,bool> choose,int limit=int.MaxValue,bool strip=false)
    {
        var moved=0;
        foreach(var original in source.GetAllItems().Where(choose).ToArray())
        {
            var item=original.Clone(); if(strip){item.m_customData.Remove(DeliveryTag);item.m_customData.Remove(SupplyTag);}
            item.m_stack=Math.Min(item.m_stack,Math.Min(limit-moved,NativePropertyTransfer.Room(target,item)));
            if(item.m_stack<1)continue; var added=NativePropertyTransfer.Insert(target,item);
            if(added>0){source.RemoveItem(original,added);moved+=added;}
            if(moved>=limit)break;
        }
        return moved;
    }
    /// <summary>
    /// Snapshots the player inventory, the chest inventory and the request as JSON, then runs the
    /// change, validation, capture and persist. On any exception it restores all three, with
    /// Replace so lists are swapped rather than appended to, persists again, and rethrows.
    /// </summary>
    internal static void PlayerChange(VillageRequest q,Action<Container> change)
    {
        Require(q); var chest=VillageRequestRuntime.Chest(q)??throw new InvalidOperationException("Board storage is unavailable");
        var player=Player.m_localPlayer.GetInventory(); var playerBefore=WageRecovery.Projection(player); var chestBefore=WageRecovery.Projection(chest.GetInventory()); var before=JsonConvert.SerializeObject(q);
        try
        {
            change(chest); q.Validate(); Capture(); Plugin.Persist();
        }
        catch {WageRecovery.RestoreProjection(player,playerBefore);WageRecovery.RestoreProjection(chest.GetInventory(),chestBefore);JsonConvert.PopulateObject(before,q,new JsonSerializerSettings{ObjectCreationHandling=ObjectCreationHandling.Replace});Capture();Plugin.Persist();throw;}
    }
    /// <summary>
    /// Delivered goods can be taken at any time, but the poster's own supplies come back only after
    /// completion or cancellation. Tags are stripped so the collected items become ordinary.
    /// </summary>
    internal static void Collect(VillageRequest q)
    {
        if(q.Employer!="") throw new InvalidOperationException("Only the poster can collect these goods");
        PlayerChange(q,chest=>
        {
            var moved=Move(chest.GetInventory(),Player.m_localPlayer.GetInventory(),
                i=>Delivery(i,q)||((q.State=="Completed"||q.State=="Cancelled")&&Supply(i,q)),strip:true);
            Plugin.Say(moved>0?$"Collected {moved} items.":"No goods fit in your inventory.");
        });
    }
    /// <summary>
    /// Moves unequipped player stacks of the prefab into the chest as supply-tagged clones, up to
    /// quantity; a partial deposit is kept. Asking for 30 against stacks of 20 and 20 moves 20 then
    /// 10. Moving nothing throws, which rolls back through PlayerChange.
    /// </summary>
    internal static void Deposit(VillageRequest q,string prefab,int quantity)
    {
        if(q.Employer!="" || (q.State!="Open" && q.State!="Accepted"))throw new InvalidOperationException("This request cannot take supplies");
        PlayerChange(q,chest=>
        {
            var playerInventory=Player.m_localPlayer.GetInventory();
            var remaining=quantity; 
            foreach(var original in playerInventory.GetAllItems().Where(i=>!i.m_equipped && FamilyGear.PrefabName(i)==prefab && !BoardJobs.Reserved(i)).ToArray())
            {
                var item=original.Clone();item.m_customData[SupplyTag]=q.Id;
                item.m_stack=Math.Min(remaining,Math.Min(original.m_stack,NativePropertyTransfer.Room(chest.GetInventory(),item)));
                if(item.m_stack<1)continue; var adding=NativePropertyTransfer.Insert(chest.GetInventory(),item);
                playerInventory.RemoveItem(original,adding);remaining-=adding;
                if(remaining==0)break;
            }
            if(remaining==quantity)throw new InvalidOperationException("No supplies available or board storage is full");
        });
    }
}
/// <summary>
/// Remembers which record was last loaded into this board object, so Ensure reloads the chest only
/// when the record changes.
/// </summary>
internal sealed class NoticeStorageBinding:MonoBehaviour{internal NoticeBoardRecord Record;}

/// <summary>
/// Returning false skips the original Damage, so settlement boards take no damage.
/// </summary>
[HarmonyPatch(typeof(WearNTear),nameof(WearNTear.Damage))]
internal static class NoticeBoardDamageProtection
{
    static bool Prefix(WearNTear __instance)=>!__instance.GetComponent<SettlementBoard>();
}
/// <summary>
/// Skipping OnDestroyed keeps a board's contents from dropping; they stay in the saved record.
/// </summary>
[HarmonyPatch(typeof(Container),"OnDestroyed")]
internal static class NoticeBoardNoSpill
{
    static bool Prefix(Container __instance)=>!NoticeStorage.IsBoard(__instance);
}

/// <summary>
/// Refuses dismantling while the chest holds items or any request on this board is unsettled or
/// still holds escrow.
/// </summary>
[HarmonyPatch(typeof(WearNTear),nameof(WearNTear.CanBeRemoved))]
internal static class NoticeBoardRemovalProtection
{
    static void Postfix(WearNTear __instance,ref bool __result)
    {if(!__instance.GetComponent<SettlementBoard>())return;
        var family=DynastyPlugin.Instance.Family;var key=Settlement.Key(__instance);
        if(__instance.GetComponent<Container>()?.GetInventory()?.NrOfItems()>0 ||
            family!=null && family.Requests.Any(q=>q.Board.Key==key && (!q.Settled || q.Escrow.Count>0)))
        {__result=false;DynastyPlugin.Instance.Say("Collect board goods and settle active requests before dismantling. A missing board can be restored nearby.");}
    }
}

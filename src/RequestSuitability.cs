/*
 * Explains and chooses paid village work for residents, and runs an in-game check that reserved
 * Wood is never burned as household fuel. RequestSuitability builds a paged, first-person text of
 * nearby open requests, asking RequestEmployment.CanAccept about each one and adding a hint when
 * the refusal starts with "No reachable ". ResidentCareers keeps a ResidentCareer per person,
 * created on first use by Ensure. Credit runs before any scoring or description, so completed and
 * settled requests raise the experience counts first. Choose then keeps an accepted contract,
 * holds a recent offer for 60 seconds, or ranks open requests by Score. ReservedFuelValidation is
 * a coroutine that snapshots the worker pack, household chests and fireplace data, runs its
 * checks, restores everything in finally and quits the application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor;
internal static class RequestSuitability{internal const int PageSize=4;
    /// <summary>
    /// A request counts as nearby only while its State is "Open" and its chest lies within
    /// WorkRange metres of the actor's home, not of the actor's current position.
    /// </summary>
    internal static VillageRequest[] Nearby(FamilyActor actor)=>actor.Plugin.Family.Requests.Where(q=>q.State=="Open"&&Vector3.Distance(Settlement.HomeFor(actor.Person),new Vector3(q.Chest.X,q.Chest.Y,q.Chest.Z))<=actor.Plugin.WorkRange).ToArray();
    internal static string Describe(FamilyActor actor,int page){
        string s="My current role is "+actor.Person.WorkPriority+". Paid requests can change my role; I am not limited to that job.\nI can consider gathering, cooking, planting, repairs, building and protection. I need to be on duty at home, with my needs met, suitable tools, carrying space and walking routes.\n";
        VillageRequest active=actor.Plugin.Family.Requests.FirstOrDefault(q=>q.Worker==actor.Person.Id&&q.State=="Accepted");
        // An accepted contract is checked before age, so an elder who still holds a contract gets
        // this message rather than the elder refusal below.
        if(active!=null)return s+"I already have a contract: "+Label(active)+". I must finish or end it before taking another.";
        // Unlike the other returns, this one drops the role preamble held in s.
        if(actor.IsElder)return "I no longer take new paid contracts at my age. My household and daily needs still come first.";
        VillageRequest[] near=Nearby(actor);
        if(near.Length==0)return s+"There are no open requests within my "+Mathf.RoundToInt(actor.Plugin.WorkRange)+" m work range. Post a request at a nearby board; new board requests do not need a separate chest.";
        // The page count is rounded up, and the requested page is clamped into range. For example,
        // 9 requests give (9+3)/4 = 3 pages, and a requested page 5 becomes 2, shown as "3 / 3",
        // which skips 8 requests and lists the last one.
        int pages=(near.Length+PageSize-1)/PageSize;page=Math.Max(0,Math.Min(pages-1,page));s+="Nearby requests ("+(page+1)+" / "+pages+"):\n";
        // The CanAccept call fills why, and that text is shown together with any remedy when the
        // request is refused.
        foreach(VillageRequest q in near.Skip(page*PageSize).Take(PageSize))s+=Label(q)+" — "+(RequestEmployment.CanAccept(actor,q,out string why)?"I can take this work now.":why+Remedy(q,why))+"\n";
        return s;}
    /// <summary>
    /// Escort quantities are treated as seconds and turned into whole minutes by integer division,
    /// so 150 is shown as 2 minutes.
    /// </summary>
    static string Label(VillageRequest q)=>q.Task=="Escort"?"Protection for "+q.Quantity/60+" minutes":q.AutoBuild?"Build one house":q.Task+": "+q.Quantity+" "+MeadowsPieces.Label(q.Item);
    /// <summary>
    /// A hint is added only when the refusal starts with "No reachable " under an ordinal
    /// comparison. The item then picks the hint: Wood, RawMeat, Stone or anything OreLoot accepts,
    /// and otherwise a general one.
    /// </summary>
    static string Remedy(VillageRequest q,string reason)=>!reason.StartsWith("No reachable ",StringComparison.Ordinal)?"":
        q.Item=="Wood"?" Equip a working axe and provide reachable eligible timber within work range.":
        q.Item=="RawMeat"?" Equip a working weapon (and arrows for a bow), leave pack space, and find reachable wild boar within work range.":
        q.Item=="Stone"||FamilyMining.OreLoot(q.Item)?" Equip a working pickaxe for deposits and provide a reachable source of the requested material within work range.":
        " Provide a reachable source of the requested goods within work range and leave room in my pack.";
}
internal static class ReservedFuelValidation
{
    static string Report=>Path.Combine(Paths.GameRootPath,"reserved-fuel-validation.txt");
    /// <summary>
    /// Each result is appended to the report file in the game root. A failure then throws, which
    /// ends the coroutine after its finally block has restored the fixture.
    /// </summary>
    static void Check(bool ok,string why){System.IO.File.AppendAllText(Report,(ok?"PASS ":"FAIL ")+why+"\n");if(!ok)throw new InvalidOperationException(why);}
    /// <summary>
    /// Serialises the whole inventory through ZPackage, so the before and after states can be
    /// compared byte for byte.
    /// </summary>
    static byte[] Bytes(Inventory inventory){var p=new ZPackage();inventory.Save(p);return p.GetArray();}
    /// <summary>
    /// JSON of only the reserved items' cargo records, used to prove that refuelling left their
    /// metadata unchanged.
    /// </summary>
    static string Reserved(Inventory inventory)=>RemoteTransactions.Json(inventory.GetAllItems().Where(BoardJobs.Reserved).Select(FamilyGear.SaveCargo).ToArray());
    internal static System.Collections.IEnumerator Run()
    {
        // Does nothing unless the isolated test mode is set.
        if(!RemovedContentMigration.IsolatedTest)yield break;
        var plugin=DynastyPlugin.Instance;var family=plugin.Family;var player=Player.m_localPlayer;player.SetGodMode(true);player.SetGhostMode(true);player.m_autoPickupRange=0;
        foreach(var resident in family.Residents)resident.Order="Stay";
        // Residents are told to stay and every actor's scripts and physics are stopped, so nobody
        // moves or uses the fixture items while it runs.
        foreach(var actor in plugin.Actors.Values){actor.enabled=actor.Brain.enabled=actor.Body.enabled=false;actor.GetComponent<Rigidbody>().isKinematic=true;}
        var home=family.Homes.First(h=>family.Occupants(h).Any(p=>p.Age>=18));
        // The player is grounded 8 m behind a home that has at least one adult occupant, so that
        // home's fireplace and chests get loaded.
        var homeAt=Settlement.Position(home);player.transform.position=AutonomousHousing.Ground(homeAt+Vector3.back*8);player.GetComponent<Rigidbody>().position=player.transform.position;
        // The 20-second wait lets the area load, and the actor list and scene caches are then
        // rebuilt from it.
        yield return new WaitForSeconds(20);plugin.RefreshActors();SceneIndex.Clear();FamilyHome.Forget();
        var person=family.Occupants(home).First(p=>p.Age>=18&&plugin.Actors.ContainsKey(p.Id));
        var worker=plugin.Actors[person.Id];
        worker.enabled=worker.Brain.enabled=worker.Body.enabled=false;
        // The hearth must be allowed for this home, burn Wood and have a valid network view,
        // because its fuel is read from and written to the ZDO.
        var fire=SceneIndex.Get<Fireplace>().FirstOrDefault(f=>f!=null&&HouseholdRequests.TargetAllowed(home,f)&&f.m_fuelItem!=null&&f.m_fuelItem.name=="Wood"&&f.GetComponent<ZNetView>()?.IsValid()==true);
        Check(fire!=null,"Existing native household fireplace is loaded for reserved-goods protection");
        var view=fire.GetComponent<ZNetView>();var data=view.GetZDO();view.ClaimOwnership();
        Inventory pack=worker.Pack.GetInventory();var originalPack=Bytes(pack);
        var chests=FamilyHome.AccessibleChests(homeAt);Check(chests.Length>0,"Existing accessible registered household storage is loaded");
        var originals=chests.Select(chest=>(chest,Bytes(chest.GetInventory()))).ToArray();
        // Fuel, last time and state are saved so that the finally block can put the fireplace back
        // exactly as it was.
        float originalFuel=data.GetFloat(ZDOVars.s_fuel,0);long originalLast=data.GetLong(ZDOVars.s_lastTime,0);int originalState=data.GetInt(ZDOVars.s_state,1);
        System.IO.File.AppendAllText(Report,"CONTROLLED temporary fixture: replaces work-pack contents and household Wood only; exact native inventories restored in finally. Reserved tags never assigned to a live contract. No sustainability claim.\n");
        try
        {
            // The pack holds 6 Wood in all, of which only 1 is free, so exactly one unit can
            // legally be used as fuel.
            pack.RemoveAll();Check(NativePropertyTransfer.Insert(pack,WoodStack(2,"dynasties.board.input"))==2&&NativePropertyTransfer.Insert(pack,WoodStack(3,"dynasties.board.output"))==3&&NativePropertyTransfer.Insert(pack,WoodStack(1))==1,"SETUP two reserved-input Wood, three reserved-output Wood and one actual free Wood");
            worker.SavePack();string protectedBefore=Reserved(pack);
            data.Set(ZDOVars.s_fuel,0f);
            Check(FamilyHome.UnreservedCount(pack,"Wood")==1,"Only genuinely unreserved native work-pack Wood is available as household fuel");
            // The one-second wait lets the refuel settle. The pack must then still hold 5 Wood,
            // all reserved, with the same reserved JSON as before.
            Check(FamilyHome.Refuel(worker,fire),"Household refuelling consumes the one available native Wood portion");yield return new WaitForSeconds(1);Check(VillageRequestRuntime.Count(pack,"Wood")==5&&FamilyHome.UnreservedCount(pack,"Wood")==0&&Reserved(pack)==protectedBefore,"All five reserved Wood and their native metadata remain byte exact after refuelling");
            // The fuel was zeroed beforehand, so a reading just above 0.9 and no more than 1.01
            // means exactly one portion was added.
            Check(data.GetFloat(ZDOVars.s_fuel,0)>.9f&&data.GetFloat(ZDOVars.s_fuel,0)<=1.01f,"Native fireplace receives exactly one actual available fuel portion");
            // With only reserved Wood left, a second refuel must fail and leave the pack's
            // serialised bytes unchanged.
            string afterUse=Convert.ToBase64String(Bytes(pack));Check(!FamilyHome.Refuel(worker,fire)&&Convert.ToBase64String(Bytes(pack))==afterUse,"Reserved-only cargo cannot fuel the hearth or change any work-pack property");
            // All Wood is cleared from every chest first, so the counts that follow depend only on
            // the stacks inserted here.
            foreach(var chest in chests)foreach(var item in chest.GetInventory().GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Wood").ToArray())chest.GetInventory().RemoveItem(item);
            Check(NativePropertyTransfer.Insert(chests[0].GetInventory(),WoodStack(4,"dynasties.board.input"))==4,"SETUP four reserved household-chest Wood for reserve accounting");
            // Four reserved chest Wood must give 0 firewood and a need of 4. One free Wood added
            // next must give 1 and 3.
            Check(HouseholdRequests.Firewood(home)==0&&HouseholdRequests.FuelNeed(home)==4,"Reserved goods cannot conceal the household's real four-piece firewood shortage");
            Check(NativePropertyTransfer.Insert(chests[0].GetInventory(),WoodStack(1))==1&&HouseholdRequests.Firewood(home)==1&&HouseholdRequests.FuelNeed(home)==3,"Only one actual available chest Wood reduces the household shortage");
            Check(HouseholdReport.Describe(worker).Contains("Available firewood:"),"Household explanation names available fuel rather than suggesting reserved goods are usable");
        }
        finally
        {
            // Runs even after a failed Check, restoring the pack, every chest and the fireplace
            // values, then persisting the plugin state.
            NativeInventoryData.Load(pack,new ZPackage(originalPack));worker.SavePack();
            foreach(var original in originals)NativeInventoryData.Load(original.chest.GetInventory(),new ZPackage(original.Item2));
            data.Set(ZDOVars.s_fuel,originalFuel);data.Set(ZDOVars.s_lastTime,originalLast);data.Set(ZDOVars.s_state,originalState,false);plugin.Persist();
        }
        // Compares the Base64 text of the current and saved serialisations for the pack and for
        // each chest.
        Check(Convert.ToBase64String(Bytes(pack))==Convert.ToBase64String(originalPack)&&originals.All(original=>Convert.ToBase64String(Bytes(original.chest.GetInventory()))==Convert.ToBase64String(original.Item2)),"Fixture restores every original native cargo and household inventory exactly");
        // A baseline is saved and the run waits 5 seconds before writing the pass marker and
        // quitting.
        NativeTransactionAcknowledgements.SaveBaseline();yield return new WaitForSeconds(5);System.IO.File.AppendAllText(Report,"RESERVED_FUEL_NATIVE_PASSED\n");Application.Quit();
    }
    internal static ItemDrop.ItemData WoodStack(int count,string tag="")
    {
        // Every stack gets a fresh identity GUID, and a reserved stack gets a second GUID under
        // its tag key. An empty tag means free Wood.
        var item=FamilyGear.Build(new PackItem{Prefab="Wood",Stack=count});item.m_customData["fuel.fixture.identity"]=Guid.NewGuid().ToString("N");
        if(tag!="")item.m_customData[tag]=Guid.NewGuid().ToString("N");
        return item;
    }
}
[Serializable]
public sealed class ResidentCareer
{
    /// <summary>
    /// PreferredTrade is expected to be one of ResidentCareers.Trades, and Ensure resets any other
    /// value to "General".
    /// </summary>
    public string PreferredTrade="General",LastOffer="",Reason="";
    /// <summary>
    /// Measured against FamilyState.PlayedSeconds: until then, Choose keeps repeating LastOffer
    /// while that request is still available.
    /// </summary>
    public double ReconsiderAt;
    public Dictionary<string,int> CompletedWork=new();
    public List<string> CreditedRequests=new();
}
internal static class ResidentCareers
{
    internal static readonly string[] Trades={"Woodcutter","Hunt","Stonecutter","Farmer","General"};
    /// <summary>
    /// Turns a work role into a trade name. "Wood" becomes "Woodcutter", "Stone" and "GoldMiner"
    /// become "Stonecutter", a role already in Trades is kept, and anything else, such as "Forage",
    /// becomes "General".
    /// </summary>
    internal static string Trade(string role)=>role switch{"Wood"=>"Woodcutter","Stone"or"GoldMiner"=>"Stonecutter","Forage"or"Flint"=>"General",_=>Trades.Contains(role)?role:"General"};
    internal static string Label(string trade)=>trade switch{"Woodcutter"=>"woodcutting","Stonecutter"=>"mining","Hunt"=>"hunting","Farmer"=>"farming",_=>"household work"};
    /// <summary>
    /// Only the Delivery task looks at the item. Plant maps to Farmer, hunt loot maps to Hunt, and
    /// any other task maps to General.
    /// </summary>
    internal static string RequestTrade(VillageRequest q)=>q.HuntLoot?"Hunt":q.Task=="Plant"?"Farmer":q.Task!="Delivery"?"General":q.Item=="Wood"?"Woodcutter":
        q.Item is "Stone"or"IronScrap"or"FlametalNew"or"Obsidian" or "Copper"or"Tin"or"Coins"||q.Item.EndsWith("Ore",StringComparison.Ordinal)?"Stonecutter":q.Item=="RawMeat"?"Hunt":"General";
    internal static ResidentCareer Ensure(FamilyState f,Person p)
    {
        if(p.Career==null)
        {
            // FNV-1a is a stable, platform-independent migration seed.
            uint hash=2166136261;
            // A 32-bit FNV-1a over the UTF-16 chars of the Id, wrapping in unchecked arithmetic.
            foreach(char ch in p.Id)unchecked{hash=(hash^ch)*16777619;}
            // Bold residents always prefer Hunt, and others get Trades[hash % 5]. Requests the
            // person had already completed are pre-marked as credited, so Credit does not count
            // them as new experience.
            p.Career=new ResidentCareer{PreferredTrade=p.Temperament=="Bold"?"Hunt":Trades[hash%(uint)Trades.Length],
                CreditedRequests=f.Requests.Where(q=>q.Worker==p.Id&&q.State=="Completed").Select(q=>q.Id).ToList()};
        }var c=p.Career;if(!Trades.Contains(c.PreferredTrade))c.PreferredTrade="General";c.CompletedWork??=new();c.CreditedRequests??=new();return c;
    }
    internal static void Credit(FamilyState f,Person p)
    {
        var c=Ensure(f,p);
        // A request is credited once, and only when completed, fully delivered (Delivered equals
        // Quantity) and settled.
        foreach(var q in f.Requests.Where(q=>q.Worker==p.Id&&q.State=="Completed"&&q.Delivered==q.Quantity&&q.Settled&&!c.CreditedRequests.Contains(q.Id)))
        {
            c.CreditedRequests.Add(q.Id);
            // A negative count is treated as 0 before adding 1, and the count stops at
            // int.MaxValue. For example, -3 becomes 1.
            string trade=RequestTrade(q);c.CompletedWork.TryGetValue(trade,out int n);c.CompletedWork[trade]=(long)Math.Max(0,n)<int.MaxValue?Math.Max(0,n)+1:int.MaxValue;
        }
    }
    internal static double Score(ResidentCareer c,string trade,int reward,float distance)
    {
        c.CompletedWork.TryGetValue(trade,out int n);
        // The preferred trade adds 30, experience adds up to 5, the reward adds 0 to 20, and
        // distance/4 takes away up to 20. For example, the preferred trade with 7 jobs done, 12
        // coins and 40 m gives 30+5+12-10 = 37.
        return (c.PreferredTrade==trade?30:0)+Math.Min(5,Math.Max(0,n))+Math.Min(20,Math.Max(0,reward))-Math.Min(20,Math.Max(0,distance)/4);
    }
    internal static VillageRequest Choose(FamilyState f,Person p,IEnumerable<(VillageRequest q,float distance)> feasible)
    {
        Credit(f,p);var c=p.Career;
        // An accepted contract is returned whatever the feasible list holds.
        var active=f.Requests.FirstOrDefault(q=>q.Worker==p.Id&&q.State=="Accepted");if(active!=null)return active;
        var all=feasible.Where(o=>o.q.State=="Open").ToArray();
        // When LastOffer is not in the list, the default tuple's q is null, so prior is null.
        VillageRequest prior=all.FirstOrDefault(o=>o.q.Id==c.LastOffer).q;
        // Only a coins reward adds to the score. Equal scores are ordered by Id with ordinal
        // comparison, so the choice is repeatable.
        VillageRequest best=f.PlayedSeconds<c.ReconsiderAt&&prior!=null?prior:
            all.OrderByDescending(o=>Score(c,RequestTrade(o.q),o.q.Reward=="Coins"?o.q.RewardQuantity:0,o.distance)).ThenBy(o=>o.q.Id,StringComparer.Ordinal).Select(o=>o.q).FirstOrDefault();
        if(best==null){c.Reason="My preferred trade needs suitable tools, reachable work and an available funded request.";c.LastOffer="";return null;}
        // The 60-second hold starts only when the offer changes, so choosing the same request
        // again does not extend it.
        if(best.Id!=c.LastOffer){c.LastOffer=best.Id;c.ReconsiderAt=f.PlayedSeconds+60;}
        c.Reason=RequestTrade(best)==c.PreferredTrade?"This suitable funded work matches my preferred "+Label(c.PreferredTrade)+".":
            all.Any(o=>RequestTrade(o.q)==c.PreferredTrade)?"This suitable funded work scores better for reward, travel and experience.":"No suitable preferred offer is available; this reachable funded work is useful.";
        return best;
    }
    /// <summary>
    /// A specialised role is preferred over the basic one where the options allow it. An empty
    /// string means the preferred trade has no permitted role.
    /// </summary>
    internal static string PreferredRole(ResidentCareer c,SettlerWorkOptions o)=>c.PreferredTrade switch{
        "Woodcutter"=>o.Logging?"Woodcutter":o.Wood?"Wood":"",
        "Stonecutter"=>o.Mining?"Stonecutter":o.Stone?"Stone":"",
        "Hunt"=>o.Hunting?"Hunt":"",
        "Farmer"=>o.Farming?"Farmer":"",
        _=>o.Forage?"Forage":""};
    /// <summary>
    /// Runs Credit first, so the count shown in the preferred trade includes newly settled
    /// requests, and the stored Reason from Choose is shown unless a contract is already accepted.
    /// </summary>
    internal static string Describe(FamilyState f,Person p)
    {
        Credit(f,p);var c=p.Career;c.CompletedWork.TryGetValue(c.PreferredTrade,out int n);
        return "I prefer "+Label(c.PreferredTrade)+"; my current assignment is "+p.WorkPriority.ToLowerInvariant()+". Completed work in that trade: "+Math.Max(0,n)+"."+
            "\n"+(f.Requests.Any(q=>q.Worker==p.Id&&q.State=="Accepted")?"My accepted contract comes before choosing another trade.":c.Reason)+
            "\nFood, safety, rest and needed tool repairs come first.";
    }
}

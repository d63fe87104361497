/*
 * Runs a per-frame island settlement simulation and defines the saved state and rules it uses.
 * `IslandSimulation.Update` checks each frame that play is possible, a family exists, the session
 * is not networked and the game is not paused. It then calls `IslandSettlements` to materialize
 * earthworks before ticking with the frame's delta time. The serializable classes hold the saved
 * state: settlements, their plots, earthwork cells, resource sources, people and stock.
 * `IslandRules` reads and changes that state: counting and spending stock, the stability, recruit
 * and expansion thresholds, terrain labor, travel time, and a validator that throws on saved data
 * out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal sealed class IslandSimulation : MonoBehaviour
{
    private void Update()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        if (plugin.CanPlay && plugin.Family != null && !plugin.Network.Networked && !global::Game.IsPaused())
        {
            // Earthworks are materialized before `Tick`, so a tick in the same frame runs after
            // that call.
            IslandSettlements.MaterializeEarthworks();
            IslandSettlements.Tick(plugin, Time.deltaTime);
        }
    }
}

[Serializable]
public sealed class IslandLink
{
    public string Key = "", Name = "", VillageId = ""; public float X, Y, Z;
}
[Serializable]
public sealed class IslandSource
{
    public string Key = "", Kind = "", Item = ""; public int Amount; public int Prefab; public int Trips, Parts; public float X, Y, Z, RespawnMinutes; public bool Ready;
}
[Serializable]
public sealed class IslandEarthwork
{
    /// <summary>
    /// `Labor` is the number of work units a cell needs (1 to 5 per `Validate`) and `Worked` counts
    /// the units done. `Applied` may be true only once `Done` is. `Kind` is "Level" or "Road", and
    /// a road's `Source` matches an `IslandSource.Key`.
    /// </summary>
    public float X, Y, Z; public bool Done, Applied; public string Kind = "Level", Source = ""; public int Labor = 1, Worked;
}
[Serializable]
public sealed class IslandPlot
{
    /// <summary>
    /// New plots get a fresh 32-hex-digit GUID ("N" format). `Validate` rejects duplicate plot ids
    /// within one settlement.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public float X, Y, Z;
    public float AnchorX, AnchorY, AnchorZ;
    public bool HasAnchor;
    public List<IslandEarthwork> Earthworks = [], Connection = [];
    public List<IslandSource> Sources = [];
    public List<string> Clearance = [];
}

[Serializable]
public sealed class IslandSettlement
{
    public string Id = Guid.NewGuid().ToString("N"), Name = "Island settlement", Status = "Establishing a camp";
    public float X, Y, Z, Yaw;
    public string Job = "", Source = "", HomeBlueprint = "Cottage3", Kitchen = "";
    public string VillageId = "";
    public List<IslandPlot> Plots = [];
    public string ExpansionIssue = "";
    public string ConnectionIssue = "";
    /// <summary>
    /// -1 means the settlement has not become stable. `CanExpand` and `CanRecruit` need a
    /// non-negative value at least two days in the past.
    /// </summary>
    public double StableSince = -1;
    public List<IslandEarthwork> Earthworks = [];
    public List<string> ClearTrees = [];
    /// <summary>
    /// -1 means no cell is selected; otherwise it indexes `Earthworks`, which `Validate`
    /// bounds-checks.
    /// </summary>
    public int WorkCell = -1;
    public List<Person> People = [];
    public List<PackItem> Stock = [];
    public List<IslandSource> Sources = [];
    public List<string> Built = [], Consumed = [];
    public Dictionary<string, int> Pending = [];
    public float Progress;
    /// <summary>
    /// Sums every stack of the prefab, whatever its quality or data.
    /// </summary>
    public int Count(string item) { return Stock.Where(i => i.Prefab == item).Sum(i => i.Stack); }
    public int Food { get { return Stock.Where(i => IslandRules.Food(i.Prefab)).Sum(i => i.Stack); } }
    /// <summary>
    /// Counts only living, working adults (18 or older) whose order is "Home" and who are not
    /// recovering.
    /// </summary>
    public int Workers { get { return People.Count(p => p.Alive && p.Works && p.Order == "Home" && p.RecoverySeconds <= 0 && p.Age >= 18); } }
    public int SurveyCursor;
    public double NextExpansion, NextSurvey, NextConnectionSurvey, NextMeal, NextFuel, NextArrival;
    public bool Paused, Sheltered, Validated;
    public string PendingSource = "";
}

internal static class IslandRules
{
    internal const int Beds = 3;
    internal const int MaxEarthworks = 240;
    internal static int Capacity(IslandSettlement s) { return s.HomeBlueprint == "Settler4" ? 4 : Beds; }
    internal static string Village(IslandSettlement s) { return s.VillageId == "" ? s.Id : s.VillageId; }
    /// <summary>
    /// A settlement saves for expansion once it has a plot and its living household fills every
    /// bed.
    /// </summary>
    internal static bool SavingForExpansion(IslandSettlement s)
    { return s.Plots.Count > 0 && s.People.Count(p => p.Alive) == Capacity(s); }
    /// <summary>
    /// Example: three living people while saving gives 3*6+6 = 24 portions; without saving, 18.
    /// </summary>
    internal static int FoodTarget(IslandSettlement s)
    { return s.People.Count(p => p.Alive) * 6 + (SavingForExpansion(s) ? 6 : 0); }
    internal static int WoodTarget(IslandSettlement s)
    { return SavingForExpansion(s) ? 44 : 20; }
    internal static bool CanExpand(IslandSettlement s,int homes,int allHomes,double day)
    {
        // Besides stability and a full household, this needs fewer than 3 homes locally, fewer
        // than 16 overall, two stable days, the expansion cooldown passed, the food target, 44
        // wood and 8 stone.
        return Stable(s) && s.People.Count(p=>p.Alive)==Capacity(s) && s.Plots.Count>0 && homes<3 && allHomes<16 && s.StableSince>=0 && day>=s.StableSince+2 && day>=s.NextExpansion && s.Food>=FoodTarget(s) && s.Count("Wood")>=44 && s.Count("Stone")>=8;
    }
    /// <summary>
    /// Plans a pack of exactly 24 wood, 8 stone and 6 food, drawn from stacks in stock order,
    /// without changing the stock. It returns null if any quota is short. Example: wood stacks of
    /// 20 and 10 yield packs of 20 and 4.
    /// </summary>
    internal static List<PackItem> ExpansionSupplies(IslandSettlement s)
    {
        int wood=24,stone=8,food=6;
        var packed=new List<PackItem>();
        foreach(PackItem item in s.Stock)
        {
            // Food of all kinds shares the single six-portion quota.
            int take=item.Prefab=="Wood"?Math.Min(wood,item.Stack):item.Prefab=="Stone"?Math.Min(stone,item.Stack):Food(item.Prefab)?Math.Min(food,item.Stack):0;
            if(take==0)continue;
            if(item.Prefab=="Wood")wood-=take;else if(item.Prefab=="Stone")stone-=take;else food-=take;
            packed.Add(new(){Prefab=item.Prefab,Quality=item.Quality,Data=item.Data,Stack=take});
        }
        return wood==0&&stone==0&&food==0?packed:null;
    }
    internal static bool TransferExpansionSupplies(IslandSettlement from,IslandSettlement to)
    {
        var packed=ExpansionSupplies(from);if(packed==null)return false;
        foreach(var item in packed)
        {
            // Each packed amount comes back out of a stack with the same prefab, quality and data
            // holding at least that many. Emptied stacks are removed, and the item is appended to
            // the destination as its own stack.
            PackItem source=from.Stock.First(i=>i.Prefab==item.Prefab&&i.Quality==item.Quality&&i.Data==item.Data&&i.Stack>=item.Stack);
            source.Stack-=item.Stack;if(source.Stack==0)from.Stock.Remove(source);to.Stock.Add(item);
        }
        return true;
    }
    internal static int CutLabor(float depth)
    {
        // Labor is one unit per 0.75 depth, rounded up, at least 1. Example: 1.6 gives ceil(2.13)
        // = 3, and 3.05 gives 5, the largest labor `Validate` accepts. Negative, non-finite or
        // deeper cuts return -1.
        return Finite(depth) && depth>=0 && depth<=3.05f ? Math.Max(1,(int)Math.Ceiling(depth/0.75f)) : -1;
    }
    internal static bool WorkTerrain(IslandEarthwork cell)
    {
        // Adds one unit of work. It returns false, changing nothing, for finished cells or cells
        // whose counters are out of range.
        if(cell.Done || cell.Labor<1 || cell.Labor>5 || cell.Worked<0 || cell.Worked>=cell.Labor)return false;
        cell.Worked++;cell.Done=cell.Worked>=cell.Labor;
        return true;
    }
    internal static int RemainingRockParts(float[] health,int expected)
    {
        // Returns -1 unless the health array has exactly `expected` finite entries and `expected`
        // is between 1 and 8. Otherwise it counts the parts still above zero health.
        if(expected<1 || expected>8 || health.Length!=expected || health.Any(h=>!Finite(h)))return -1;
        return health.Count(h=>h>0);
    }
    internal static float TravelSeconds(IslandSettlement s,string source,float distance)
    {
        IslandEarthwork[] road=s.Earthworks.Where(e=>e.Kind=="Road" && e.Source==source).ToArray();
        // Travel is 1.3 times faster only when the source has road cells and every one is done.
        // Example: distance 13 takes 10 seconds; a negative distance takes 0.
        float speed=road.Length>0 && road.All(e=>e.Done)?1.3f:1f;return Math.Max(0,distance)/speed;
    }
    internal static bool Finite(float n){ return !float.IsNaN(n) && !float.IsInfinity(n); }
    internal static bool ImprovementsReady(IslandSettlement s)
    { return Stable(s) && s.Food>=s.People.Count(p=>p.Alive)*6 && s.Count("Wood")>=20; }
    internal static int NextEarthwork(IslandSettlement s)
    {
        // Returns the first unfinished cell, or -1. Level cells always qualify. Other cells
        // qualify only once improvements are ready and their source is a ready "Home" or has had
        // at least 3 trips.
        return s.Earthworks.FindIndex(e =>!e.Done && (e.Kind=="Level" || (ImprovementsReady(s) && s.Sources.Any(r =>r.Key==e.Source && (r.Kind=="Home"?r.Ready:r.Trips>=3)))));
    }
    internal static bool Food(string item) { return item=="Raspberry"||item=="Blueberries"||item=="Mushroom"||item=="CookedMeat"||item=="CookedDeerMeat"||item=="CookedNeckTail"||item=="NeckTailGrilled"||item=="FishCooked"||item=="CookedFish"; }
    internal static void Add(IslandSettlement s,string item,int count)
    {
        // Merges into the first stack of the item with empty data; otherwise it starts a new
        // stack.
        if(count<=0)return;PackItem stack=s.Stock.FirstOrDefault(i=>i.Prefab==item&&i.Data=="");
        if(stack==null)s.Stock.Add(new PackItem{Prefab=item,Stack=count});else stack.Stack+=count;
    }
    internal static bool Take(IslandSettlement s,string item,int count)
    {
        // All or nothing: the total is checked first, then stacks are drained in stock order and
        // emptied ones removed.
        if(count<0 || s.Count(item)<count)return false;
        foreach(PackItem stack in s.Stock.Where(i=>i.Prefab==item).ToArray())
        {
            int moved=Math.Min(count,stack.Stack);stack.Stack-=moved;count-=moved;
            if(stack.Stack==0)s.Stock.Remove(stack);if(count==0)break;
        }
        return true;
    }
    internal static bool Pay(IslandSettlement s,Dictionary<string,int> cost)
    {
        // Every cost is checked before anything is taken, so a failed payment leaves stock
        // untouched.
        if(cost.Any(c=>c.Value<0 || s.Count(c.Key)<c.Value))return false;
        foreach(var c in cost)Take(s,c.Key,c.Value);return true;
    }
    internal static bool Eat(IslandSettlement s,int portions)
    {
        if(s.Food<portions)return false;
        // Portions are drawn across all food kinds in stock order.
        foreach(PackItem stack in s.Stock.Where(i=>Food(i.Prefab)).ToArray())
        {
            int moved=Math.Min(portions,stack.Stack);stack.Stack-=moved;portions-=moved;if(stack.Stack==0)s.Stock.Remove(stack);if(portions==0)break;
        }
        return true;
    }
    /// <summary>
    /// Stable means: not paused, sheltered, validated, at least one worker, every living person at
    /// half health or more, 4 food per living person and at least 4 wood.
    /// </summary>
    internal static bool Stable(IslandSettlement s){ return !s.Paused && s.Workers>0 && s.Sheltered && s.Validated && s.People.Any(p=>p.Alive) && s.People.Where(p=>p.Alive).All(p=>p.HealthFraction>=0.5f) && s.Food>=s.People.Count(p=>p.Alive)*4 && s.Count("Wood")>=4; }
    internal static bool CanRecruit(IslandSettlement s,int population,int limit,double day)
    { return Stable(s) && s.StableSince>=0 && day>=s.StableSince+2 && day>=s.NextArrival && s.People.Count(p=>p.Alive)<Capacity(s) && population<limit; }
    internal static float Advance(float progress,float seconds,int workers)
    { return progress+Math.Max(0,Math.Min(5,seconds))*Math.Max(0,Math.Min(4,workers)); }
    internal static void Validate(IslandSettlement s)
    {
        // Throws rather than repairing, so a caller can refuse to load a bad save. A settlement
        // has at most two plots, and `SurveyCursor` ranges from 0 to 81.
        if(s.Plots==null || s.Plots.Count>2 || s.SurveyCursor<0 || s.SurveyCursor>81 || !Finite((float)s.NextExpansion) || !Finite((float)s.NextSurvey) || !Finite((float)s.NextConnectionSurvey) || s.Plots.Any(p=>p==null) || s.Plots.Select(p=>p.Id).Distinct().Count()!=s.Plots.Count)
            throw new InvalidOperationException("Invalid saved village site plans.");
        foreach(IslandPlot p in s.Plots)
        {
            // Plots must lie within 70 units horizontally of the settlement, with anchors within
            // 12 on each horizontal axis.
            if(p==null || Math.Sqrt((p.X-s.X)*(p.X-s.X)+(p.Z-s.Z)*(p.Z-s.Z))>70)throw new InvalidOperationException("Invalid saved village site bounds.");
            if(p.HasAnchor && (!Finite(p.AnchorX)||!Finite(p.AnchorY)||!Finite(p.AnchorZ)||Math.Abs(p.AnchorX-p.X)>12||Math.Abs(p.AnchorZ-p.Z)>12))throw new InvalidOperationException("Invalid saved project sign footing.");
            if(p.Connection==null || p.Connection.Count>40 || p.Connection.Any(e=>e.Kind!="Road"))throw new InvalidOperationException("Invalid saved home connection.");
            // Each plot's connection and its own works are checked by running this method on a
            // temporary settlement built from them. Its other fields keep their defaults, so only
            // those lists, position and id are tested.
            Validate(new IslandSettlement{Id=p.Id+"-path",Earthworks=p.Connection});
            Validate(new IslandSettlement{Id=p.Id,X=p.X,Y=p.Y,Z=p.Z,Earthworks=p.Earthworks,Sources=p.Sources,ClearTrees=p.Clearance});
        }
        if(s.HomeBlueprint!="Cottage3" && s.HomeBlueprint!="Settler4")throw new InvalidOperationException("Unknown saved home blueprint; original world data preserved.");
        if(s.Kitchen==null || s.Kitchen.Length>128)throw new InvalidOperationException("Invalid saved household kitchen.");
        // Caps list sizes, checks earthwork counters as `WorkTerrain` does, requires unique person
        // ids and 1 to 100000 items per stack, and rejects non-finite timers and coordinates.
        if(string.IsNullOrEmpty(s.Id) || s.People==null || s.Stock==null || s.Sources==null || s.Built==null || s.Consumed==null || s.Pending==null || s.Earthworks==null || s.ClearTrees==null || s.Earthworks.Count>MaxEarthworks || s.ClearTrees.Count>128 || s.WorkCell<-1 || s.WorkCell>=s.Earthworks.Count || s.Earthworks.Any(e=>e==null || e.Kind!="Level" && e.Kind!="Road" || e.Applied && !e.Done || e.Labor<1 || e.Labor>5 || e.Worked<0 || e.Worked>e.Labor || !e.Done && e.Worked>=e.Labor || !Finite(e.X) || !Finite(e.Y) || !Finite(e.Z)) || s.People.Count>60 || s.Stock.Count>128 || s.Sources.Count>1024 || s.Sources.Any(r=>r.Kind=="Rock" && (r.Parts<1 || r.Parts>8)) || s.Built.Count>256 || s.Consumed.Count>2048 || s.People.Select(p=>p.Id).Distinct().Count()!=s.People.Count || s.Stock.Any(i=>i==null || i.Stack<1 || i.Stack>100000 || string.IsNullOrWhiteSpace(i.Prefab)) || float.IsNaN(s.Progress) || float.IsInfinity(s.Progress) || s.Progress<0 || double.IsNaN(s.NextMeal) || double.IsInfinity(s.NextMeal) || double.IsNaN(s.NextFuel) || double.IsInfinity(s.NextFuel) || double.IsNaN(s.StableSince) || double.IsInfinity(s.StableSince) || double.IsNaN(s.NextArrival) || double.IsInfinity(s.NextArrival) || float.IsNaN(s.X) || float.IsInfinity(s.X) || float.IsNaN(s.Y) || float.IsInfinity(s.Y) || float.IsNaN(s.Z) || float.IsInfinity(s.Z))
            throw new InvalidOperationException("Invalid saved island settlement. Original world data preserved.");
    }
}

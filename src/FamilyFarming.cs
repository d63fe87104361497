/*
 * Farming helpers for companions. They identify crops and their seeds and find the nearest farm
 * marker covering a point. They decide which crops a companion may harvest and check whether a
 * spot can be planted using the cultivator recipe for the marker's input. They also compute how
 * much of a crop stack is surplus to nearby seed farms.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

static class FamilyFarming {
  internal static bool IsProduce(string name) => FarmMarker.Crops.Any(c=>name==c||name==c+"Seeds");
  internal static bool IsCultivator(ItemDrop.ItemData item) => item?.m_dropPrefab&&item.m_dropPrefab.name=="Cultivator";
  /// <summary>
  /// A seed farm plants the crop itself; other farms plant its seeds. For example, a non-seed
  /// marker with Crop "Carrot" gives "CarrotSeeds".
  /// </summary>
  internal static string Input(FarmMarker marker) => marker.Crop+(marker.SeedFarm?"":"Seeds");
  /// <summary>
  /// Ties in distance are broken by Settlement.Key so the same marker is chosen every time.
  /// </summary>
  internal static FarmMarker At(Vector3 point) => SceneIndex.Get<FarmMarker>().Where(m=>m&&m.Placed&&m.Contains(point)).OrderBy(m=>(m.transform.position-point).sqrMagnitude).ThenBy(m=>Settlement.Key(m.GetComponent<Piece>())).FirstOrDefault();
  /// <summary>
  /// Farmers harvest only produce inside an active marker whose crop it matches. Other roles
  /// harvest non-produce and anything outside markers, but never produce inside one.
  /// proposedPriority lets a caller test a role before assigning it.
  /// </summary>
  internal static bool MayHarvest(FamilyActor actor,Pickable crop,string proposedPriority=null) {
    string role=proposedPriority??actor.Person.WorkPriority;
    if(!crop||!crop.m_itemPrefab||!IsProduce(crop.m_itemPrefab.name)) return role!="Farmer";
    FarmMarker marker=At(crop.transform.position);
    if(!marker) return role!="Farmer";
    return role=="Farmer"&&marker.Active&&(crop.m_itemPrefab.name==marker.Crop||crop.m_itemPrefab.name==marker.Crop+"Seeds");
  }
  /// <summary>
  /// The recipe is the cultivator plant piece that costs exactly one unit of the marker's input.
  /// </summary>
  internal static Piece Recipe(FarmMarker marker) {
    ItemDrop cultivator=ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>();
    if(cultivator==null) return null;
    return cultivator.m_itemData.m_shared.m_buildPieces.m_pieces.Where(p=>p&&p.GetComponent<Plant>())
      .Select(p=>p.GetComponent<Piece>()).FirstOrDefault(p=>p&&p.m_resources.Length==1&&p.m_resources[0].m_amount==1
        &&p.m_resources[0].m_resItem&&p.m_resources[0].m_resItem.name==Input(marker));
  }
  internal static bool Ground(FarmMarker marker,Vector3 spot,out Vector3 point,out string issue) {
    // Any failure returns false with issue set, and issue is empty only on success. The ray starts
    // 8 units above the spot and reaches 16 down through terrain.
    point=spot;issue="Cultivate dry, open ground around the farm marker";
    if(!marker||!marker.Active||!Physics.Raycast(spot+Vector3.up*8,Vector3.down,out RaycastHit hit,16,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore)) return false;
    point=hit.point;Heightmap map=Heightmap.FindHeightmap(point);
    // Cultivator owns land; the marker must not relax the authoritative wetness, water, slope, or privacy rules.
    if(!map||!map.IsCultivated(point)||point.y<ZoneSystem.instance.m_waterLevel+.15f||hit.normal.y<.75f||At(point)!=marker||!PrivateArea.CheckAccess(point,0,false,false)) return false;
    Piece recipe=Recipe(marker);if(!recipe) {issue="Native planting recipe unavailable";return false;}
    Plant plant=recipe.GetComponent<Plant>();
    // Biomes are bit flags, so the spot passes when it shares any bit with the plant's biomes.
    if((map.GetBiome(point,.02f,false)&plant.m_biome)==0) {issue=marker.Crop+" cannot grow in this biome";return false;}
    Vector3 p=point;
    // Any plant, or unpicked produce, within 1.6 units blocks planting.
    if(SceneIndex.Get<Plant>().Any(other=>other&&Vector3.Distance(other.transform.position,p)<1.6f)
      ||SceneIndex.Get<Pickable>().Any(other=>other&&!other.GetPicked()&&other.m_itemPrefab&&IsProduce(other.m_itemPrefab.name)&&Vector3.Distance(other.transform.position,p)<1.6f)) {issue="Crops are growing or need more space";return false;}
    // Clearance radius is the plant's grow radius, but at least .55, and nothing may be overhead.
    if(Physics.CheckSphere(point+Vector3.up*.05f,Math.Max(.55f,plant.m_growRadius),LayerMask.GetMask("piece","piece_nonsolid","Default","static_solid","Default_small"),QueryTriggerInteraction.Ignore)
       ||Physics.Raycast(point+Vector3.up*.1f,Vector3.up,100,LayerMask.GetMask("piece","static_solid"),QueryTriggerInteraction.Ignore)) {issue="Planting spot obstructed or roofed";return false;}
    issue="";return true;
  }
  internal static int EdibleSurplus(Person person,Inventory inventory,ItemDrop.ItemData item) {
    // Non-crop items are entirely surplus.
    if(!item.m_dropPrefab||!FarmMarker.Crops.Contains(item.m_dropPrefab.name)) return item.m_stack;
    DynastyPlugin plugin=DynastyPlugin.Instance;
    if(plugin.Family==null) return item.m_stack;
    Vector3 home=Settlement.HomeFor(person);
    // Wanted is the total Capacity of placed seed farms for this crop within WorkRange of home.
    int wanted=SceneIndex.Get<FarmMarker>().Where(m=>m&&m.Placed&&m.SeedFarm&&m.Crop==item.m_dropPrefab.name&&Vector3.Distance(home,m.transform.position)<=plugin.WorkRange).Sum(m=>m.Capacity);
    // Cooperators share this home within 1 unit and have a pack. Sorting by Id, and chests by Key,
    // keeps the entry order stable for FarmingRules.Surplus.
    FamilyActor[] cooperators=plugin.Actors.Values.Where(a=>a&&a.Pack&&Vector3.Distance(Settlement.HomeFor(a.Person),home)<1).OrderBy(a=>a.Person.Id).ToArray();
    (Inventory source,ItemDrop.ItemData stack)[] entries=FamilyHome.AccessibleChests(home).OrderBy(c=>Settlement.Key(c)).Select(c=>c.GetInventory())
      .Concat(cooperators.Select(a=>a.Pack.GetInventory())).Distinct().ToArray().SelectMany(source=>source.GetAllItems().Where(stack=>stack.m_dropPrefab&&stack.m_dropPrefab.name==item.m_dropPrefab.name)
        .Select(stack=>(source,stack))).ToArray();
    int[] held=FarmingRules.Surplus(wanted,entries.Select(e=>e.stack.m_stack).ToArray());
    // For a listed stack, the result is the lesser of its Surplus value and the stack minus what
    // its owner FarmHeld. An unlisted stack gives stack minus wanted, floored at 0: 20 against 15
    // wanted gives 5.
    for(int i=0;i<entries.Length;i++) if(entries[i].source==inventory&&entries[i].stack==item) {
      FamilyActor owner=cooperators.FirstOrDefault(a=>a.Pack.GetInventory()==inventory);
      return Math.Min(held[i],Math.Max(0,item.m_stack-(owner?owner.FarmHeld(item):0)));
    }
    return Math.Max(0,item.m_stack-wanted);
  }
}

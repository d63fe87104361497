/*
 * Records enough about a rock section and a nearby mining marker for a remote mining job to be
 * re-checked later from prefab and ZDO data alone, and applies a hit to a rock through JSON
 * before/after snapshots that must describe exactly that one hit. Capture fills
 * RemoteJobSource.Mine from live objects. Valid and Guaranteed later test that proof against the
 * world. ValidateEffect gates WriteEffect, which writes one section's health or destroys the rock.
 * RemotePlanting does the same for crops: Survey snapshots soil bytes and nearby objects,
 * SiteValid compares a fresh snapshot against it, and Pending inspects and settles a crop that is
 * already planted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// One resource a remote job draws from; for rocks, Marker holds the id BackgroundTimber.Identify
/// gave the marker ZDO, and Point the work point on the hit collider.
/// </summary>
internal sealed class RemoteJobSource
{
    public string Key = "", Kind = "", Marker = "";
    public int Prefab, Tier, Amount;
    public float Respawn;
    public Vector3 Position, Point;
    /// <summary>
    /// Stays null until Capture succeeds; Valid rejects a null proof, so Guaranteed then returns 0.
    /// </summary>
    public RemoteMineProof? Mine;
}

internal sealed class RemotePantry
{
    public string Key = "", Home = "";
    public int Width, Height;
    public long Creator;
    public Vector3 Point;
}

/// <summary>
/// Persisted per-worker job state; SiteValid compares TargetPrefab, TargetCreator, TargetPosition
/// and TargetRotation against the farm marker's ZDO, with a 0.01 tolerance on position and angle.
/// </summary>
internal sealed class RemoteJob
{
    public int Version = 1, Width, Height;
    public string Worker = "", Request = "", Board = "", Chest = "", Status = "", Target = "";
    public long Creator;
    public float Capacity;
    public Vector3 Delivery, BoardPoint, TargetPosition;
    public Quaternion TargetRotation = Quaternion.identity;
    public int TargetPrefab;
    public long TargetCreator;
    public Vector3 TargetPoint;
    public List<RemoteJobSource> Sources = new List<RemoteJobSource>();
    public List<PackItem> Protected = new List<PackItem>();
    public List<RemotePantry> Pantries = new List<RemotePantry>();
    public List<RemoteWorkshop> Workshops = new List<RemoteWorkshop>();
    public bool FireDry;
    public bool OvenSurveyed;
    /// <summary>
    /// Null unless a planting survey ran; Pending treats an empty Planted as not yet planted.
    /// </summary>
    public RemotePlantPlan? Plant;
    public double LastTick, Labor;
}

/// <summary>
/// Snapshot of one rock section and its marker. Part is the hit collider's index among Areas
/// colliders, and Path is the sibling-index path from the rock root to that collider, such as
/// "1/2".
/// </summary>
internal sealed class RemoteMineProof
{
    public string Path = "";
    public int Part, Areas, MarkerPrefab;
    public float DefaultHealth;
    public Quaternion Rotation, MarkerRotation;
    public Vector3 MarkerPosition;
    public long MarkerCreator;
}

internal static class RemoteMining
{
    /// <summary>
    /// Walks upward from target, collecting sibling indices until it reaches root or runs out of
    /// parents, then reverses them so the path reads from the root down. A collider that is child 2
    /// of child 1 of root gives "1/2".
    /// </summary>
    static string Path(Transform target, Transform root)
    {
        List<int> path = new List<int>();
        for (Transform current = target; current && current != root; current = current.parent) path.Add(current.GetSiblingIndex());
        path.Reverse();
        return string.Join("/", path);
    }

    /// <summary>
    /// Includes inactive colliders, so the count and order do not depend on which sections are
    /// currently shown.
    /// </summary>
    internal static Collider[] Areas(MineRock rock) => (rock.m_areaRoot ? rock.m_areaRoot : rock.gameObject).GetComponentsInChildren<Collider>(true);

    static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);

    /// <summary>
    /// Requires finite components and a squared length within 1e-3 of 1: the identity (0,0,0,1)
    /// passes, while an all-zero quaternion fails.
    /// </summary>
    static bool Rotation(Quaternion rotation) => Finite(rotation.x) && Finite(rotation.y) && Finite(rotation.z) && Finite(rotation.w) && Math.Abs(Quaternion.Dot(rotation, rotation) - 1f) < 1e-3f;

    /// <summary>
    /// Checks structure only, with no world lookup: Part must index into 1..128 areas, Path can be
    /// at most 256 characters, default health must be positive and finite, and the marker pose must
    /// be finite with unit rotations.
    /// </summary>
    internal static bool Shape(RemoteMineProof? proof) =>
        proof != null && proof.Areas >= 1 && proof.Areas <= 128 && proof.Part >= 0 && proof.Part < proof.Areas &&
        proof.Path != null && proof.Path.Length <= 256 &&
        !float.IsNaN(proof.DefaultHealth) && !float.IsInfinity(proof.DefaultHealth) && proof.DefaultHealth > 0f &&
        Finite(proof.MarkerPosition.x) && Finite(proof.MarkerPosition.y) && Finite(proof.MarkerPosition.z) &&
        Rotation(proof.Rotation) && Rotation(proof.MarkerRotation);

    /// <summary>
    /// Returns false, leaving source untouched, when the rock carries a Piece or when its private
    /// m_hitAreas (read by reflection) differ in count from the prefab's colliders or in the path
    /// of this section. That match lets Part mean the same collider on the prefab later. On success
    /// it writes Marker, Tier, Point and Mine.
    /// </summary>
    internal static bool Capture(FamilyActor actor, Collider collider, RemoteJobSource source)
    {
        if (FamilyMining.Rock(collider) is not MineRock live || !live || live.GetComponent<Piece>()) return false;
        MineRock? prototype = ZNetScene.instance.GetPrefab(source.Prefab)?.GetComponent<MineRock>();
        if (!prototype) return false;
        Collider[]? live_areas = (Collider[]?)AccessTools.Field(typeof(MineRock), "m_hitAreas").GetValue(live);
        Collider[] prototype_areas = Areas(prototype);
        // part is -1 when the collider is not a hit area; the part < 0 and equal-length tests come
        // before prototype_areas[part] is read, which keeps the index in range.
        int part = Array.IndexOf(live_areas ?? Array.Empty<Collider>(), collider);
        if (live_areas == null || part < 0 || live_areas.Length != prototype_areas.Length || live_areas.Length < 1 || live_areas.Length > 128 ||
            Path(collider.transform, live.transform) != Path(prototype_areas[part].transform, prototype.transform))
            return false;
        Vector3 point = FamilyMining.WorkPoint(collider, actor.transform.position);
        // Takes the first matching marker in SceneIndex order, not the nearest one, within 20
        // units of the work point and of the same ore-only kind as the collider.
        MiningMarker? marker = SceneIndex.Get<MiningMarker>().FirstOrDefault(item =>
            item && item.Active && item.OreOnly == FamilyMining.Ore(collider) && Vector3.Distance(item.transform.position, point) <= 20f);
        if (!marker) return false;
        ZDO md = marker.GetComponent<ZNetView>().GetZDO();
        source.Marker = BackgroundTimber.Identify(md);
        source.Tier = live.m_minToolTier;
        source.Point = point;
        // Pins the rock's ZDO rotation and the marker's prefab, creator, position and rotation, so
        // Valid can detect a turned rock or a moved or replaced marker.
        source.Mine = new RemoteMineProof
        {
            Part = part, Areas = live_areas.Length, DefaultHealth = live.GetHealth(),
            Path = Path(collider.transform, live.transform), Rotation = live.GetComponent<ZNetView>().GetZDO().GetRotation(),
            MarkerPrefab = md.GetPrefab(), MarkerCreator = md.GetLong("creator", 0L),
            MarkerPosition = md.GetPosition(), MarkerRotation = md.GetRotation()
        };
        return true;
    }

    /// <summary>
    /// Re-checks a source without live objects. It fails if the prefab's tool tier or default
    /// health changed, the rock turned by more than 0.01 degrees, the section path changed, the
    /// marker's prefab, creator or pose differ, mining is disabled on the marker, the marker is
    /// more than 20 units from Point, or creator lacks access.
    /// </summary>
    internal static bool Valid(RemoteJobSource source, ZDO data, string item, long creator)
    {
        RemoteMineProof? proof = source.Mine;
        MineRock? rock = ZNetScene.instance.GetPrefab(source.Prefab)?.GetComponent<MineRock>();
        ZDO? marker_data = BackgroundTimber.Resolve(source.Marker);
        if (proof == null || !Shape(proof) || !rock || marker_data == null || rock.m_minToolTier != source.Tier ||
            Math.Abs(rock.GetHealth() - proof.DefaultHealth) > .001f ||
            Quaternion.Angle(data.GetRotation(), proof.Rotation) > .01f) return false;
        Collider[] areas = Areas(rock);
        MiningMarker? marker = ZNetScene.instance.GetPrefab(marker_data.GetPrefab())?.GetComponent<MiningMarker>();
        if (areas.Length != proof.Areas || Path(areas[proof.Part].transform, rock.transform) != proof.Path ||
            !marker || marker_data.GetPrefab() != proof.MarkerPrefab || marker_data.GetLong("creator") != proof.MarkerCreator ||
            Vector3.Distance(marker_data.GetPosition(), proof.MarkerPosition) > .01f ||
            Quaternion.Angle(marker_data.GetRotation(), proof.MarkerRotation) > .01f || !marker_data.GetBool("dynasties.mining.enabled", true) ||
            Vector3.Distance(marker_data.GetPosition(), source.Point) > 20f ||
            !RemoteJobs.Access(marker_data, creator)) return false;
        // Only non-Piece rocks with drops pass. Every drop must be Stone or ore loot, and one must
        // be item. The marker's OreOnly must then equal whether any drop is ore: a Stone-only rock
        // passes under a non-ore marker and fails under an ore-only one.
        if (!rock.GetComponent<Piece>() && rock.m_dropItems != null && rock.m_dropItems.m_drops.Count > 0)
        {
            bool plausible = rock.m_dropItems.m_drops.All(d => d.m_item && (d.m_item.name == "Stone" || FamilyMining.OreLoot(d.m_item.name)));
            if (plausible && rock.m_dropItems.m_drops.Any(d => d.m_item.name == item)) return marker.OreOnly == rock.m_dropItems.m_drops.Any(d => FamilyMining.OreLoot(d.m_item.name));
        }
        return false;
    }

    /// <summary>
    /// Missing "Health{i}" keys read as the default health, so an untouched rock with 5 areas
    /// counts 5.
    /// </summary>
    internal static int Living(ZDO data, RemoteMineProof proof) => Enumerable.Range(0, proof.Areas).Count(i => data.GetFloat("Health" + i, proof.DefaultHealth) > 0f);

    /// <summary>
    /// Returns a count only when the drop is certain. It gives 0 unless the source is valid, its
    /// own section is alive, the resource rate and drop chance are at least 1, and every drop entry
    /// is item. Example: dropMin 2 with one entry of stackMin 3 gives 2×3 = 6; with oneOfEach the
    /// minimum becomes min(2, 1) = 1, giving 3.
    /// </summary>
    internal static int Guaranteed(RemoteJobSource source, ZDO data, string item, long creator)
    {
        if (!Valid(source, data, item, creator) || Living(data, source.Mine!) < 1 ||
            data.GetFloat("Health" + source.Mine!.Part, source.Mine.DefaultHealth) <= 0f) return 0;
        DropTable drops = ZNetScene.instance.GetPrefab(source.Prefab).GetComponent<MineRock>().m_dropItems;
        if (Game.m_resourceRate < 1f || drops.m_dropChance < 1f || drops.m_drops.Any(d => d.m_item.name != item)) return 0;
        return Math.Min(drops.m_dropMin, drops.m_oneOfEach ? drops.m_drops.Count : int.MaxValue) *
            Math.Max(0, drops.m_drops.Min(d => d.m_stackMin));
    }

    /// <summary>
    /// An empty result means the point may be mined. A survey problem is returned as it is, areas
    /// named "mining work site" are ignored, and the first other area overlapping the point yields
    /// its message.
    /// </summary>
    internal static string Protected(Vector3 point)
    {
        ProtectedLandSurvey protection = NativeLandProtection.Capture(point);
        if (protection.Problem != "") return protection.Problem;
        foreach (var area in protection.Areas.Where(a => a.Name != "mining work site"))
        {
            if (ProtectedLandRules.OverlapsBox(area.X, area.Z, area.Radius, point.x, point.z, 0f, 1f, 1f, .25f))
                return "Mining preserves the full " + area.Name + " area";
        }
        return "";
    }

    /// <summary>
    /// Builds the snapshot that ParseEffect expects in a patch: the ZDO's prefab and pose, the
    /// prefab's default health, and one health per area collider, with missing keys read as the
    /// default.
    /// </summary>
    internal static RemoteMineState ReadEffect(ZDO data, MineRock rock)
    {
        if (!rock || rock.GetComponent<Piece>()) throw new InvalidOperationException("Native mining effect requires an unmodified legacy MineRock");
        RemoteMineState state = new()
        {
            Prefab = data.GetPrefab(),
            Position = data.GetPosition(),
            Rotation = data.GetRotation(),
            Default = rock.GetHealth()
        };
        for (int i = 0; i < Areas(rock).Length; i++) state.Health.Add(data.GetFloat("Health" + i, state.Default));
        return state;
    }

    /// <summary>
    /// Throws instead of returning false. It rejects a null result, a prefab hash that differs from
    /// the rock's name hash, a non-finite position, a non-unit rotation, a default health more than
    /// 0.001 from the prefab's, a health count outside 1..128 or unequal to the collider count, and
    /// any health that is non-finite, below -1,000,000 or above the default.
    /// </summary>
    static RemoteMineState ParseEffect(string json, MineRock rock)
    {
        RemoteMineState state = JsonConvert.DeserializeObject<RemoteMineState>(json) ?? throw new InvalidOperationException("Missing finite native mining effect");
        if (!rock || rock.GetComponent<Piece>() ||
            state.Prefab != rock.gameObject.name.GetStableHashCode() ||
            !Finite(state.Position.x) || !Finite(state.Position.y) || !Finite(state.Position.z) ||
            !Rotation(state.Rotation) || !Finite(state.Default) || state.Default <= 0f ||
            Math.Abs(state.Default - rock.GetHealth()) > .001f || state.Health == null ||
            state.Health.Count < 1 || state.Health.Count > 128 || state.Health.Count != Areas(rock).Length ||
            state.Health.Any(value => !Finite(value) || value < -1000000f || value > state.Default))
            throw new InvalidOperationException("Invalid finite native mining state");
        return state;
    }

    /// <summary>
    /// Accepts only a patch that is one hit of mine.damage, in (0, 1,000,000], on a living section.
    /// The expected new health is recomputed with ReminingRules.Hit from the before value and the
    /// living count.
    /// </summary>
    internal static void ValidateEffect(RemotePatch patch)
    {
        MineRock? rock = ZNetScene.instance.GetPrefab(patch.Prefab)?.GetComponent<MineRock>();
        if (!rock) throw new InvalidOperationException("Native mining prefab unavailable");
        RemoteMineState before = ParseEffect(patch.Before, rock);
        if (patch.Part < 0 || patch.Part >= before.Health.Count || patch.Floats == null ||
            !patch.Floats.TryGetValue("mine.damage", out float damage) || !Finite(damage) || damage <= 0f ||
            damage > 1000000f || before.Health[patch.Part] <= 0f) throw new InvalidOperationException("Invalid finite native mining hit intent");
        // The count includes the hit section, which the check above proved alive.
        int living = before.Health.Count(value => value > 0f);
        float next = RemoteMiningRules.Hit(before.Health[patch.Part], damage, living, true);
        // "absent" is allowed only when the rock is removed on destruction, this hit takes the
        // section to zero or below, and no other section is alive.
        if (patch.After == "absent")
        {
            if (!rock.m_removeWhenDestroyed || next > 0f ||
                before.Health.Where((_, index) => index != patch.Part).Any(value => value > 0f))
                throw new InvalidOperationException("Only the verified final native MineRock section can remove its root");
            return;
        }
        RemoteMineState after = ParseEffect(patch.After, rock);
        // Health is compared with exact equality, so After must carry the very value Hit returned;
        // pose and default health must also be unchanged.
        if (after.Prefab != before.Prefab || after.Position != before.Position ||
            Quaternion.Angle(after.Rotation, before.Rotation) > .001f || after.Default != before.Default ||
            after.Health[patch.Part] != next)
            throw new InvalidOperationException("Native mining effect changed unrelated geometry");
        for (int i = 0; i < before.Health.Count; i++)
            if (i != patch.Part && before.Health[i] != after.Health[i])
                throw new InvalidOperationException("Native mining effect changed another finite section");
        // For rocks removed on destruction, an After with every section at or below zero is
        // refused, so that outcome can only arrive as "absent".
        if (rock.m_removeWhenDestroyed)
        {
            if (after.Health.All(value => value <= 0f)) throw new InvalidOperationException("Final native removal must use its single absent postimage");
        }
    }

    /// <summary>
    /// Validates first, so a rejected patch writes nothing. "absent" destroys the ZDO, or does
    /// nothing if it is already gone. Otherwise only the hit section's health is written; the rest
    /// of After was only checked for equality.
    /// </summary>
    internal static void WriteEffect(RemotePatch patch, ZDO? data)
    {
        ValidateEffect(patch);
        if (patch.After == "absent")
        {
            if (data != null)
            {
                data.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(data);
            }
            return;
        }
        if (data == null) throw new InvalidOperationException("Native mining participant disappeared");
        MineRock rock = ZNetScene.instance.GetPrefab(patch.Prefab).GetComponent<MineRock>();
        RemoteMineState after = ParseEffect(patch.After, rock);
        data.SetOwner(ZDOMan.GetSessionID());
        data.Set("Health" + patch.Part, after.Health[patch.Part]);
    }
}

/// <summary>
/// JSON form of a rock ZDO used in patch Before and After; Health[i] corresponds to the "Health{i}"
/// key.
/// </summary>
internal sealed class RemoteMineState
{
    public int Prefab;
    public Vector3 Position;
    public Quaternion Rotation;
    public float Default;
    public List<float> Health = new();
}

/// <summary>
/// Id joins the ZDO uid's user id and id as "user:id", and Neighbors sorts witnesses by it.
/// </summary>
internal sealed class RemotePlantWitness { public string Id = ""; public int Prefab; public Vector3 Position; public Quaternion Rotation; }
/// <summary>
/// Terrain is the id of the terrain ZDO, and Soil is the base64 of its terrain data at survey time.
/// Planted and PlantedAt stay "" and 0 until planting, which Validate enforces together.
/// </summary>
internal sealed class RemotePlantPlan
{
    public int Version = 1, Prefab, Biome, Crop;
    public bool SeedFarm;
    public Vector3 Point;
    public string Terrain = "", Soil = "", Planted = "";
    public long PlantedAt;
    public List<RemotePlantWitness> Nearby = new List<RemotePlantWitness>();
}

internal static class RemotePlanting
{
    static DynastyPlugin Plugin => DynastyPlugin.Instance;
    static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    static bool Point(Vector3 p) => Finite(p.x) && Finite(p.y) && Finite(p.z);
    /// <summary>
    /// Accepts exactly 32 hex characters, the form Terrain and a non-empty Planted must take.
    /// </summary>
    static bool Key(string key) => key != null && key.Length == 32 && key.All(Uri.IsHexDigit);

    /// <summary>
    /// Throws instead of returning. Besides version, crop index and a finite point, it caps Soil at
    /// 262144 characters and witnesses at 256. It requires non-empty Ids of up to 128 characters,
    /// finite positions, unit rotations and distinct Ids.
    /// </summary>
    internal static void Validate(RemotePlantPlan? plan)
    {
        if (plan == null || plan.Version != 1 || plan.Crop < 0 || plan.Crop >= FarmMarker.Crops.Length || !Point(plan.Point) ||
            !Key(plan.Terrain) || plan.Soil == null || plan.Soil.Length > 262144 || plan.Planted == null || (plan.Planted != "" && !Key(plan.Planted)) ||
            plan.PlantedAt < 0 || plan.PlantedAt > DateTime.MaxValue.Ticks || (plan.Planted == "") != (plan.PlantedAt == 0) ||
            plan.Nearby == null || plan.Nearby.Count > 256 || plan.Nearby.Any(w => w == null || w.Id == null || w.Id.Length == 0 || w.Id.Length > 128 ||
            !Point(w.Position) || !Finite(w.Rotation.x) || !Finite(w.Rotation.y) || !Finite(w.Rotation.z) || !Finite(w.Rotation.w) ||
            Math.Abs(Quaternion.Dot(w.Rotation, w.Rotation) - 1f) > 1e-3f) || plan.Nearby.Select(w => w.Id).Distinct().Count() != plan.Nearby.Count)
            throw new InvalidOperationException("Invalid surveyed planting plan; property preserved");
    }

    /// <summary>
    /// Keeps ZDOs in the point's sector area that lie within 12 units horizontally and under 100
    /// vertically, and whose prefab is a placed or natural object rather than a Character or
    /// ItemDrop. Ordinal sorting by Id gives two surveys of the same site identical JSON for
    /// SiteValid.
    /// </summary>
    static List<RemotePlantWitness> Neighbors(Vector3 point)
    {
        List<ZDO> objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, true), objects);
        return objects
            .Where(d => Mathf.Abs(d.GetPosition().y - point.y) < 100f && new Vector2(d.GetPosition().x - point.x, d.GetPosition().z - point.z).magnitude <= 12f)
            .Where(d => { var p = ZNetScene.instance.GetPrefab(d.GetPrefab()); return p && (p.GetComponent<Piece>() || p.GetComponent<Plant>() || p.GetComponent<Pickable>() || p.GetComponent<TreeBase>() || p.GetComponent<TreeLog>() || p.GetComponent<MineRock>() || p.GetComponent<MineRock5>() || p.GetComponent<Destructible>()) && !p.GetComponent<Character>() && !p.GetComponent<ItemDrop>(); })
            .Select(d => new RemotePlantWitness { Id = d.m_uid.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + d.m_uid.ID, Prefab = d.GetPrefab(), Position = d.GetPosition(), Rotation = d.GetRotation() })
            .OrderBy(w => w.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Only a single, accepted, undelivered request whose item is the marker's input qualifies, and
    /// the recipe must be a Plant piece. Slots are tried in order; the first with reachable ground,
    /// an initialized terrain compiler and data within the size caps becomes the plan. Otherwise it
    /// returns null.
    /// </summary>
    internal static RemotePlantPlan? Survey(FamilyActor actor, VillageRequest q, FarmMarker marker)
    {
        if (q.State != "Accepted" || q.Quantity != 1 || q.Delivered != 0 || !marker.Active || FamilyFarming.Input(marker) != q.Item || !BoardJobs.Ready(actor, q, out _)) return null;
        Piece seed = FamilyFarming.Recipe(marker);
        if (!seed || !seed.GetComponent<Plant>()) return null;
        foreach (Vector3 slot in marker.Slots()) if (FamilyFarming.Ground(marker, slot, out Vector3 ground, out _) && Cottage.WalkRoute(actor.transform.position, ground))
        {
            Heightmap heightmap = Heightmap.FindHeightmap(ground);
            TerrainComp terrain = heightmap ? heightmap.GetAndCreateTerrainCompiler() : null;
            if (!terrain || (bool)AccessTools.Field(typeof(TerrainComp), "m_initialized").GetValue(terrain) != true) continue;
            // The private Save is called before the ZDO bytes are read, so Soil captures what the
            // compiler holds now.
            AccessTools.Method(typeof(TerrainComp), "Save").Invoke(terrain, new object[] { false });
            ZDO data = terrain.GetComponent<ZNetView>().GetZDO();
            byte[] soil = data.GetByteArray(ZDOVars.s_TCData) ?? Array.Empty<byte>();
            RemotePlantPlan plan = new RemotePlantPlan { Prefab = seed.gameObject.name.GetStableHashCode(), Biome = (int)WorldGenerator.instance.GetBiome(ground), Crop = marker.Data.GetInt("farm.crop"), SeedFarm = marker.SeedFarm, Point = ground, Terrain = BackgroundTimber.Identify(data), Soil = Convert.ToBase64String(soil), Nearby = Neighbors(ground) };
            // A slot whose soil or neighbor data exceeds the caps is skipped in favour of the next
            // slot.
            if (plan.Soil.Length <= 262144 && plan.Nearby.Count <= 256) { Validate(plan); return plan; }
        }
        return null;
    }

    /// <summary>
    /// Rechecks the marker ZDO against the job target by prefab, creator, home-fixture key and
    /// pose. It also requires the same seed-farm kind and crop, farming enabled, a terrain ZDO that
    /// is still a TerrainComp, and access to both. It then hands biome, height against water level,
    /// byte-equal soil and equal neighbor JSON to RemotePlantRules.Site.
    /// </summary>
    internal static bool SiteValid(RemotePlantPlan plan, RemoteJob job, VillageRequest q, ZDO marker)
    {
        Plant? plant = ZNetScene.instance.GetPrefab(plan.Prefab)?.GetComponent<Plant>();
        FarmMarker? marker_prefab = ZNetScene.instance.GetPrefab(marker.GetPrefab())?.GetComponent<FarmMarker>();
        ZDO? soil = BackgroundTimber.Resolve(plan.Terrain);
        if (!plant || !marker_prefab || marker.GetPrefab() != job.TargetPrefab || marker.GetLong("creator") != job.TargetCreator ||
            marker.GetString("dimensional.valheim.dynasties.home-fixture") != q.Target.Key || Vector3.Distance(marker.GetPosition(), job.TargetPosition) > .01f ||
            Quaternion.Angle(marker.GetRotation(), job.TargetRotation) > .01f || marker_prefab.SeedFarm != plan.SeedFarm ||
            marker.GetInt("farm.crop") != plan.Crop || !marker.GetBool("farm.enabled", true) ||
            soil == null || !ZNetScene.instance.GetPrefab(soil.GetPrefab()).GetComponent<TerrainComp>() ||
            !RemoteJobs.Access(marker, job.Creator) || !RemoteJobs.Access(soil, job.Creator)) return false;
        // Crop "X" gives "X" on a seed farm and "XSeeds" otherwise; the plant piece must cost
        // exactly one of that item.
        string wanted = FarmMarker.Crops[plan.Crop] + (plan.SeedFarm ? "" : "Seeds");
        Piece piece = plant.GetComponent<Piece>();
        if (wanted != q.Item || !piece || piece.m_resources.Length != 1 || !piece.m_resources[0].m_resItem ||
            piece.m_resources[0].m_resItem.name != q.Item || piece.m_resources[0].m_amount != 1) return false;
        var soilBytes = soil.GetByteArray(ZDOVars.s_TCData) ?? Array.Empty<byte>();
        var witnesses = Neighbors(plan.Point);
        return witnesses.Count <= 256 && RemotePlantRules.Site(plan.Biome, (int)WorldGenerator.instance.GetBiome(plan.Point), (int)plant.m_biome,
            plan.Point.y, ZoneSystem.instance.m_waterLevel, true, Convert.ToBase64String(soilBytes) == plan.Soil,
            RemoteTransactions.Json(witnesses) == RemoteTransactions.Json(plan.Nearby));
    }

    /// <summary>
    /// Returns false when this worker has no planted crop for the request. Otherwise it returns
    /// true and sets a blocker, so the request waits rather than planting again. It settles only
    /// when the crop is loaded, the actor has local authority and target access, and the actor is
    /// within 2.1 units of the plan point.
    /// </summary>
    internal static bool Pending(FamilyActor actor, VillageRequest q)
    {
        if (q.Task != "Plant" || q.State != "Accepted" || q.Worker != actor.Person.Id || actor.Person.RemoteJobState == "") return false;
        RemoteJob? job = RemoteJobs.Read(actor.Person);
        RemotePlantPlan? plan = job?.Plant;
        if (job?.Request != q.Id || plan == null || plan.Planted == "") return false;
        q.Blocker = "My planted crop awaits native health inspection; no seed or payment will be repeated";
        ZDO? data = BackgroundTimber.Resolve(plan.Planted);
        GameObject? go = data == null ? null : ZNetScene.instance.FindInstance(data.m_uid);
        Plant? live = go ? go.GetComponent<Plant>() : null;
        if (!live || !actor.LocalAuthority || !BoardJobs.Access(BoardJobs.Target(q)) ||
            Vector3.Distance(actor.transform.position, plan.Point) > 2.1f) return true;
        live.UpdateHealth(20d);
        SceneIndex.Forget<Plant>();
        int count = SceneIndex.Get<Plant>().Count(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built") == q.Id);
        // Ties the live plant to this plan by prefab, request tag, part 0, plant time equal to
        // PlantedAt, and position within 0.01.
        bool owned = data!.GetPrefab() == plan.Prefab && data.GetString("dynasties.board.built") == q.Id &&
            data.GetInt("board.part", -1) == 0 && data.GetLong(ZDOVars.s_plantTime) == plan.PlantedAt &&
            Vector3.Distance(data.GetPosition(), plan.Point) <
                .01f;
        // Besides ownership and health, CanSettle receives the count of Plants tagged with this
        // request and the delivered count.
        if (!RemotePlantRules.CanSettle(true, owned, true, live.GetStatus() == Plant.Status.Healthy, count, q.Delivered))
        {
            q.Blocker = "My planted crop failed native inspection: " + live.GetStatus() + "; inspect or cancel the existing job";
            return true;
        }
        Component target = BoardJobs.Target(q);
        // The completion marks the target ZDO for this request, records one delivery, claims the
        // reward, persists personal, pack and plugin state, and reports 1.
        BoardTransferRecovery.Execute(actor, q, target, () =>
        {
            target.GetComponent<ZNetView>().GetZDO().Set("board.completed." + q.Id, 1);
            q.RecordDelivery(actor.Person.Id, 1);
            VillageRequestRuntime.Claim(q, actor.PersonalInventory, false);
            actor.SavePersonal(); actor.SavePack(); Plugin.Persist(); return 1;
        }, true);
        return true;
    }
}

internal sealed class RemoteWorkshopPiece { public string Key = ""; public int Prefab, State; public bool Door; public Vector3 Position; public Quaternion Rotation; }
internal sealed class RemoteWorkshop
{
    public string Key = "", Name = ""; public int Prefab; public long Creator;
    public bool Roof; public Vector3 Point; public List<RemoteWorkshopPiece> Proof = new();
}

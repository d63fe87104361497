/*
 * Runs delegated village board jobs (planting, cooking, refuelling, repairing and building) for
 * family workers, using the game's own items, stations and pieces. RequirePost validates a request
 * when it is posted. Ready rechecks it before each trip, and Plan picks the worker's next
 * destination and chore. Step is throttled per request and performs the fetch, cook or work unit
 * once the worker stands close enough. Supplies move from the request's chest into the worker's
 * pack tagged with the request id and are removed only when a unit succeeds; Release hands back or
 * untags that cargo. Each finished unit also raises a receipt on the target's ZDO, which Reconcile
 * reads to bring the request state in line and pay earnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Uses native item, station, tool and construction recipes for delegated work.
/// Supplies remain physically missing until the worker carries them.
/// </summary>
internal static class BoardJobs
{
    /// <summary>
    /// Custom-data key set to the request id on items pulled from the chest as job inputs. Held,
    /// InputsHeld and Consume count only items carrying it for the same request, and Reserved
    /// treats any item with it as already taken.
    /// </summary>
    internal const string InputTag = "dynasties.board.input";
    /// <summary>
    /// Custom-data key set to the request id on a cooked meal taken off the station. Plan and Step
    /// use it to send the worker back to the chest to deliver the meal before any new input is
    /// fetched.
    /// </summary>
    internal const string OutputTag = "dynasties.board.output";
    /// <summary>
    /// ZDO key set to the request id on every crop and piece this class spawns. Ready counts these
    /// pieces to detect removed work, and SiteIssue ignores overlaps with them so a half-built site
    /// does not block itself.
    /// </summary>
    internal const string BuiltTag = "dynasties.board.built";
    private static DynastyPlugin Plugin
    {
        get
        {
            return DynastyPlugin.Instance;
        }
    }

    /// <summary>
    /// True when an item is already claimed as board input or output for any request, or by notice
    /// storage. Fetching skips such stacks unless NoticeStorage.Supply accepts them for the current
    /// request.
    /// </summary>
    internal static bool Reserved(ItemDrop.ItemData item)
    {
        return item.m_customData.ContainsKey(InputTag) || item.m_customData.ContainsKey(OutputTag)
            || NoticeStorage.Reserved(item);
    }
    /// <summary>
    /// Matches only when the tag exists and its value equals this request's id, so items tagged for
    /// a different request never count.
    /// </summary>
    private static bool Tagged(ItemDrop.ItemData item, string tag, VillageRequest q)
    {
        string value;
        return item.m_customData.TryGetValue(tag, out value) && value == q.Id;
    }
    /// <summary>
    /// Reports whether any slot of the station carries a board claim, using the board.cook.N keys
    /// written by Cook. A station without a ZDO reports false.
    /// </summary>
    internal static bool HasReservedCooking(CookingStation station)
    {
        ZDO zdo = station.GetComponent<ZNetView>()?.GetZDO();

        return zdo != null && Enumerable.Range(0, station.m_slots.Length)
            .Any(delegate(int i)
            {
                return zdo.GetString("board.cook." + i.ToString(), "") != "";
            });
    }

    /// <summary>
    /// Resolves the request's live target by scanning the scene index for the component whose
    /// settlement key equals the stored one; the task decides which component type is searched.
    /// Build jobs use the supply chest as their target, and an unknown task yields null, which
    /// Access then rejects.
    /// </summary>
    internal static Component Target(VillageRequest q)
    {
        switch (q.Task)
        {
            case "Plant":
                return Enumerable.FirstOrDefault(SceneIndex.Get<FarmMarker>(), delegate(FarmMarker m)
                {
                    return m && Settlement.Key(m) == q.Target.Key;
                });
            case "Cook":
                return Enumerable.FirstOrDefault(SceneIndex.Get<CookingStation>(), delegate(CookingStation m)
                {
                    return m && Settlement.Key(m) == q.Target.Key;
                });
            case "Refuel":
                return Enumerable.FirstOrDefault(SceneIndex.Get<Fireplace>(), delegate(Fireplace m)
                {
                    return m && Settlement.Key(m) == q.Target.Key;
                });
            case "Repair":
                return Enumerable.FirstOrDefault(SceneIndex.Get<WearNTear>(), delegate(WearNTear m)
                {
                    return m && Settlement.Key(m) == q.Target.Key;
                });
            case "Build":
                return VillageRequestRuntime.Chest(q);
            default:
                return null;
        }
    }
    private static Vector3 Position(VillageRequest q)
    {
        return new Vector3(q.Target.X, q.Target.Y, q.Target.Z);
    }
    private static Quaternion Rotation(VillageRequest q)
    {
        return Quaternion.Euler(0f, q.Yaw, 0f);
    }
    /// <summary>
    /// FourBedHome expands to the cottage's settler part list, and any other blueprint becomes a
    /// single part built from the blueprint name itself. A Build request's Quantity must equal this
    /// length, and Delivered indexes into it.
    /// </summary>
    internal static CottagePart[] Parts(string blueprint)
    {
        return blueprint == "FourBedHome" ? Cottage.SettlerParts : new CottagePart[]
        {
            new CottagePart(blueprint, "Public building", 0f, 0f, 0f, 0f)
        };
    }
    /// <summary>
    /// Fallback standing spot. Build uses a point behind the site along its own yaw: 5 m for
    /// FourBedHome and 1.5 m otherwise. With yaw 90 and FourBedHome, Euler(0,90,0) turns back
    /// (0,0,-1) into (-1,0,0), so the spot lies 5 m along negative x. Plant uses the target
    /// position itself, and the other tasks step 1.5 m along world back without rotation.
    /// </summary>
    private static Vector3 DefaultWorkPoint(VillageRequest q)
    {
        return Position(q) + (q.Task == "Build" ? Rotation(q) * Vector3.back * (q.Item == "FourBedHome" ? 5f : 1.5f) : q.Task == "Plant" ? Vector3.zero : Vector3.back * 1.5f);
    }

    /// <summary>
    /// Searches for a reachable standing spot 1.5 m from the target, trying eight directions 45
    /// degrees apart. Plant and Build, and targets that no longer resolve, skip the search and use
    /// the default point. If no sector passes every check, the default is returned as well.
    /// </summary>
    internal static Vector3 WorkPoint(VillageRequest q, Vector3? traveller = null)
    {
        Vector3 fallback = DefaultWorkPoint(q);
        if (q.Task == "Plant" || q.Task == "Build" || !Target(q)) return fallback;
        int sector;
        for (sector = 0; sector < 8; sector++)
        {
            Vector3 guess = Position(q) + Quaternion.Euler(0f, sector * 45f, 0f) * Vector3.back * 1.5f;
            // Casts down 4 m from half a metre above the guess. It keeps only surfaces flatter
            // than about 45 degrees (normal.y above 0.7) that are terrain or a piece whose name
            // contains floor, and the nearest such hit becomes the candidate.
            RaycastHit[] hits = Physics.RaycastAll(guess + Vector3.up * 0.5f, Vector3.down, 4f,
                LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)
                .Where(delegate(RaycastHit h)
                {
                    return h.normal.y > 0.7f && (h.collider.GetComponent<Heightmap>() || (h.collider.GetComponentInParent<Piece>() is Piece pc && pc.name.Contains("floor")));
                }).OrderBy(delegate(RaycastHit h)
                {
                    return h.distance;
                }).ToArray();
            if (hits.Length == 0) continue;
            guess = hits[0].point + Vector3.up * 0.05f;
            // The snapped point may land on a surface well away from the target, and anything over
            // 2.5 m from it is too far to work from.
            if (Vector3.Distance(guess, Position(q)) > 2.5f) continue;
            // Capsule casts also find the visible feet of traversable benches and
            // beds. Reject any pieces overlapping the actual standing volume.
            if (Physics.OverlapCapsule(guess + Vector3.up * 0.35f, guess + Vector3.up * 1.5f, 0.25f,
                LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore)
                .Any(delegate(Collider c)
                {
                    // Characters and loose item drops are ignored, so a worker or a dropped stack
                    // does not disqualify the spot.
                    return !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>();
                })) continue;
            // A closer yard point on the far side of a fireplace or decorative
            // barrier is unreachable; do not teleport or stall forever for it.
            if (!traveller.HasValue || Cottage.WalkRoute(traveller.Value, guess)) return guess;
        }
        return fallback;
    }
    private static ZDO Data(VillageRequest q)
    {
        return Target(q)?.GetComponent<ZNetView>()?.GetZDO();
    }
    /// <summary>
    /// Per-request ZDO key on the target that stores how many units have been completed. Progress
    /// therefore sits on the target itself, where Reconcile can read it back.
    /// </summary>
    private static string Receipt(VillageRequest q)
    {
        return "board.completed." + q.Id;
    }

    /// <summary>
    /// A job target must be a player-placed piece allowed by the village piece rules and have a
    /// valid network view. It must also pass the protected-area access check at its position. A
    /// destroyed or null component fails the first test.
    /// </summary>
    internal static bool Access(Component target)
    {
        if (!target)
        {
            return false;
        }
        Piece p = target.GetComponent<Piece>();
        if (p == null || !p.IsPlacedByPlayer() || !VillagePieceAccess.Allows(target))
        {
            return false;
        }
        ZNetView view = target.GetComponent<ZNetView>();
        return view != null && view.IsValid() && PrivateArea.CheckAccess(target.transform.position, 0f, false, false);
    }

    /// <summary>
    /// Finds the floor height for a blueprint. Non-home blueprints use the centre ground height.
    /// FourBedHome samples a 7 by 7 grid at 1 m spacing, rotated by yaw, takes the highest sample,
    /// and fails if any sample is not loaded. For example, samples from 10.2 to 10.9 give 10.9,
    /// which becomes 10.95 after the clearance.
    /// </summary>
    internal static bool FloorHeight(Vector3 at, float yaw, string blueprint, out float height)
    {
        height = 0f;
        if (!CottagePlot.Ground(at, out height))
        {
            return false;
        }
        if (blueprint != "FourBedHome")
        {
            return true;
        }

        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        for (int x = -3; x <= 3; x++)
        {
            for (int z = -3; z <= 3; z++)
            {
                if (!CottagePlot.Ground(at + rotation * new Vector3(x, 0f, z), out float sample))
                {
                    return false;
                }
                height = Mathf.Max(height, sample);
            }
        }
        // Foundations can otherwise read the terrain sample that fell through a
        // one-metre gap. Clear their lowest corners over the centre floor.
        height += 0.05f;
        return true;
    }

    internal static string SiteIssue(VillageRequest q)
    {
        Vector3 center = Position(q);
        Quaternion yaw = Rotation(q);
        // Half-width of the footprint: 3.2 m for FourBedHome and 1.1 m for anything else. It also
        // widens the project, farm and memorial clearances below.
        float radius = q.Item == "FourBedHome" ? 3.2f : 1.1f;
        float low = float.MaxValue;
        float high = float.MinValue;
        // Samples the centre plus four corners. Each must be loaded, lie more than 0.25 m above
        // water level and be outside denied protected areas, and its height feeds the flatness
        // test.
        foreach (Vector3 offset in new[]
        {
            Vector3.zero,
            new Vector3(-radius, 0f, -radius),
            new Vector3(radius, 0f, -radius),
            new Vector3(-radius, 0f, radius),
            new Vector3(radius, 0f, radius)
        })
        {
            Vector3 point = center + yaw * offset;
            if (!CottagePlot.Ground(point, out float h))
            {
                return "Construction terrain is not loaded";
            }
            if (h <= ZoneSystem.instance.m_waterLevel + 0.25f || !PrivateArea.CheckAccess(point, 0f, false, false))
            {
                return "Construction site is wet or protected";
            }
            low = Mathf.Min(low, h);
            high = Mathf.Max(high, h);
        }
        if (q.Item == "FourBedHome")
        {
            // FourBedHome additionally checks every point of the same 7 by 7 grid FloorHeight
            // uses, so a dip between the corners cannot pass.
            for (int x = -3; x <= 3; x++)
            {
                for (int z = -3; z <= 3; z++)
                {
                    Vector3 point = center + yaw * new Vector3(x, 0f, z);
                    if (!CottagePlot.Ground(point, out float h))
                    {
                        return "Construction terrain is not loaded";
                    }
                    if (h <= ZoneSystem.instance.m_waterLevel + 0.25f || !PrivateArea.CheckAccess(point, 0f, false, false))
                    {
                        return "Construction site is wet or protected";
                    }
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            }
        }
        // Rejects ground whose samples spread more than 0.65 m or whose lowest sample is over 0.7
        // m from the requested height. For FourBedHome it also rejects any sample more than 0.1 m
        // above that height. Example: samples 10.0 to 10.5 with centre y 10.3 pass the first two
        // tests, but the home fails because 10.5 exceeds 10.4.
        if (high - low > 0.65f || Mathf.Abs(center.y - low) > 0.7f
            || q.Item == "FourBedHome" && high > center.y + 0.1f)
        {
            return "Public building needs flat ground; this job does not alter terrain";
        }
        // Keeps 5 m plus the footprint radius away from the centre of any approved, unfinished
        // home plot.
        if (SceneIndex.Get<CottagePlot>().Any(delegate(CottagePlot p)
        {
            return p && p.Approved && !p.Completed && Vector3.Distance(p.Center, center) < radius + 5f;
        })) return "Construction overlaps an approved home project";
        // Placed farm markers need 6 m plus the radius, and remains of dead family members need 3
        // m plus the radius.
        if (SceneIndex.Get<FarmMarker>().Any(delegate(FarmMarker m)
        {
            return m && m.Placed && Vector3.Distance(m.transform.position, center) < 6f + radius;
        }) || Plugin.Family.People.Any(delegate(Person p)
        {
            return !p.Alive && p.Remains != "" && Vector3.Distance(new Vector3(p.X, p.Y, p.Z), center) < radius + 3f;
        })) return "Construction overlaps a farm or memorial";

        // The box spans 0.1 m to 4.9 m above the centre height over the whole footprint. Any
        // collider that is not part of a character or item drop blocks the site unless its
        // networked parent carries this request's built tag, which lets a resumed build pass over
        // its own pieces.
        foreach (Collider c in Physics.OverlapBox(center + Vector3.up * 2.5f, new Vector3(radius, 2.4f, radius),
            yaw, LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"),
            QueryTriggerInteraction.Ignore))
        {
            if (c.GetComponentInParent<Character>() || c.GetComponentInParent<ItemDrop>())
            {
                continue;
            }
            ZNetView view = c.GetComponentInParent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO().GetString(BuiltTag, "") != q.Id)
            {
                return "Construction footprint overlaps an existing building, tree or rock";
            }
        }
        if (q.Item == "FourBedHome")
        {
            // For FourBedHome, four points at local x -2 and local z -4 through -7 form the door
            // approach. Each must be loaded, within 0.65 m of the centre height and accessible,
            // and a small box about a metre above each must be free of foreign colliders.
            for (int side = -4; side >= -7; side--)
            {
                Vector3 porch = center + yaw * new Vector3(-2f, 0f, side);
                if (!CottagePlot.Ground(porch, out float h) || Mathf.Abs(h - center.y) > 0.65f || !PrivateArea.CheckAccess(porch, 0f, false, false))
                {
                    return "Public house needs a level accessible approach to its door";
                }
                foreach (Collider c in Physics.OverlapBox(new Vector3(porch.x, h + 1f, porch.z), new Vector3(0.6f, 0.7f, 0.45f),
                    yaw, LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"),
                    QueryTriggerInteraction.Ignore))
                {
                    if (c.GetComponentInParent<Character>() || c.GetComponentInParent<ItemDrop>())
                    {
                        continue;
                    }
                    ZNetView view = c.GetComponentInParent<ZNetView>();
                    if (!view || !view.IsValid() || view.GetZDO().GetString(BuiltTag, "") != q.Id)
                    {
                        return "Clear the public house entrance before posting";
                    }
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Validates a request at posting time and throws InvalidOperationException with a
    /// player-facing message for the first rule broken. The checks run in this order: network
    /// state, target access, the 40 m board distance, construction-area exclusivity, then the
    /// task-specific check.
    /// </summary>
    internal static void RequirePost(VillageRequest q)
    {
        if (Plugin.Network.Networked)
        {
            throw new InvalidOperationException("Board service jobs currently require solo play.");
        }
        Component target = Target(q);
        if (!Access(target))
        {
            throw new InvalidOperationException("Choose an accessible player-built job target.");
        }
        if (Vector3.Distance(Position(q), new Vector3(q.Board.X, q.Board.Y, q.Board.Z)) > 40f)
        {
            throw new InvalidOperationException("Keep service jobs within 40 metres of the board.");
        }
        // Refuses a new construction within 10 m of any open or accepted Build request, measured
        // between target positions.
        if (q.Task == "Build" && Plugin.Family.Requests.Any(delegate(VillageRequest r)
        {
            return r.Task == "Build" && (r.State == "Open" || r.State == "Accepted")
                && Vector3.Distance(Position(q), Position(r)) < 10f;
        })) throw new InvalidOperationException("Another construction request reserves this building area. Choose another site.");
        if (q.Task == "Plant")
        {
            FarmMarker farm = target as FarmMarker;
            if (farm == null || !farm.Active || q.Item != FamilyFarming.Input(farm))
            {
                throw new InvalidOperationException("Choose an active farm and its actual planting input.");
            }
        }
        // The selected item must be the output of one of the station's conversions, matched by
        // prefab name.
        if (q.Task == "Cook" && (!(target is CookingStation station) || !station.m_conversion.Any(c => c.m_to && c.m_to.name == q.Item)))
        {
            throw new InvalidOperationException("Choose a cooked item supported by this native station.");
        }
        if (q.Task == "Refuel" && (!(target is Fireplace fire) || !fire.m_fuelItem || q.Item != fire.m_fuelItem.name))
        {
            throw new InvalidOperationException("Select this fireplace's native fuel.");
        }
        // Health at or above 99.9 percent counts as undamaged.
        if (q.Task == "Repair" && (!(target is WearNTear wear) || wear.GetHealthPercentage() >= 0.999f))
        {
            throw new InvalidOperationException("Select a damaged native building piece.");
        }
        if (q.Task == "Build")
        {
            // The posted work units must equal the blueprint's part count, because each unit
            // places exactly one part.
            if (q.Quantity != Parts(q.Item).Length)
            {
                throw new InvalidOperationException("Blueprint work units must match its native pieces.");
            }
            string reason = SiteIssue(q);
            if (reason != "")
            {
                throw new InvalidOperationException(reason);
            }
        }
    }

    /// <summary>
    /// Ensures the worker carries the tool the task needs: a cultivator for planting and a hammer
    /// for repair and building. Cooking and refuelling return null.
    /// </summary>
    private static ItemDrop.ItemData Tool(FamilyActor actor, VillageRequest q)
    {
        if (q.Task == "Plant")
        {
            return FamilyEquipment.EnsureTool(actor, FamilyFarming.IsCultivator);
        }
        return q.Task == "Repair" || q.Task == "Build"
            ? FamilyEquipment.EnsureTool(actor, delegate(ItemDrop.ItemData i)
            {
                return FamilyGear.PrefabName(i) == "Hammer";
            })
            : null;
    }
    /// <summary>
    /// Items needed for one work unit. Plant and Refuel take one of the requested item, Cook takes
    /// one of the conversion's source item, and Build takes the native cost of the next part only;
    /// for example, Delivered 3 of 10 prices Parts[3]. A finished build or an unmatched recipe
    /// yields an empty map, which InputsHeld treats as satisfied.
    /// </summary>
    private static Dictionary<string, int> Ingredients(VillageRequest q)
    {
        if (q.Task == "Plant" || q.Task == "Refuel")
        {
            return new Dictionary<string, int> { { q.Item, 1 } };
        }
        if (q.Task == "Cook" && Target(q) is CookingStation station)
        {
            CookingStation.ItemConversion c = station.m_conversion
                .FirstOrDefault(delegate(CookingStation.ItemConversion x)
                {
                    return x.m_to && x.m_to.name == q.Item;
                });
            if (c != null) return new Dictionary<string, int> { { c.m_from.name, 1 } };
        }
        return q.Task == "Build" && q.Delivered < q.Quantity
            ? Cottage.Cost(new[] { Parts(q.Item)[q.Delivered] }, true)
            : new Dictionary<string, int>();
    }
    private static int Held(FamilyActor actor, VillageRequest q, string prefab)
    {
        return actor.Pack.GetInventory().GetAllItems()
            .Where(delegate(ItemDrop.ItemData i)
            {
                return FamilyGear.PrefabName(i) == prefab && Tagged(i, InputTag, q);
            })
            .Sum(delegate(ItemDrop.ItemData i)
            {
                return i.m_stack;
            });
    }
    private static bool InputsHeld(FamilyActor actor, VillageRequest q)
    {
        return Ingredients(q).All(delegate(KeyValuePair<string, int> p)
        {
            return Held(actor, q, p.Key) >= p.Value;
        });
    }
    /// <summary>
    /// Finds the lowest slot index claimed by this request through its board.cook key. When no slot
    /// is claimed, slot is -1 and the result is false.
    /// </summary>
    private static bool OwnSlot(VillageRequest q, CookingStation station, out int slot)
    {
        ZDO data = station.GetComponent<ZNetView>().GetZDO();
        slot = Enumerable.Range(0, station.m_slots.Length)
            .Where(delegate(int i)
            {
                return data.GetString("board.cook." + i.ToString(), "") == q.Id;
            }).DefaultIfEmpty(-1).First();
        return slot >= 0;
    }

    /// <summary>
    /// Checks every condition needed before the worker starts or continues a unit and returns the
    /// first failure as a reason. A caller may pass proposedTool to test a candidate instead of the
    /// tool ensured from the pack. The supply preflight at the end runs only after every other gate
    /// has passed.
    /// </summary>
    internal static bool Ready(FamilyActor actor, VillageRequest q, out string reason, ItemDrop.ItemData proposedTool = null)
    {
        reason = "";
        Container chest = VillageRequestRuntime.Chest(q);
        Component target = Target(q);
        // Requests aimed at the same target run in order, so a later one waits here until the
        // earlier one finishes or is cancelled.
        if (BoardJobRules.QueuedBehind(q, Plugin.Family.Requests))
        {
            reason = "Queued for this target. An earlier request must finish or be cancelled first.";
            return false;
        }
        HouseholdSite household;
        if (q.Purpose == "Household")
        {
            household = HouseholdRequests.Home(q);
            if (household == null || !HouseholdRequests.TargetAllowed(household, target))
            {
                reason = "Household target is missing or belongs to another home";
                return false;
            }
        }
        // Board work runs only in single-player, on the locally authoritative worker. It also
        // needs an accessible target, a chest the request accepts and a board that still exists.
        if (Plugin.Network.Networked || !actor.LocalAuthority || !Access(target) || !chest
            || !CottageRequests.Chest(q, chest) || !VillageRequestRuntime.Board(q.Board))
        {
            reason = "Job board, supplies or target is missing, busy or inaccessible";
            return false;
        }
        if (!actor.Brain.CanSocialize || FamilyState.WantsAMeal(actor.Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value) || actor.Person.HealthFraction < 0.5f)
        {
            reason = "Personal needs come before board work";
            return false;
        }
        if (q.Task == "Plant" || q.Task == "Repair" || q.Task == "Build")
        {
            ItemDrop.ItemData tool = proposedTool ?? Tool(actor, q);
            // A tool of the wrong kind fails this check, and so does a tool with durability that
            // has dropped to zero.
            if (tool == null || (q.Task == "Plant" ? !FamilyFarming.IsCultivator(tool) : FamilyGear.PrefabName(tool) != "Hammer")
                || (tool.m_shared.m_useDurability && tool.m_durability <= 0f))
            {
                reason = "Planting needs a working Cultivator; construction and repairs need a working Hammer";
                return false;
            }
        }
        // The work point is computed from the worker's current position so the route check in
        // WorkPoint applies. The resident's home must also lie within work range of that point.
        Vector3 workPoint = WorkPoint(q, actor.transform.position);
        if (Vector3.Distance(Settlement.HomeFor(actor.Person), workPoint) > Plugin.WorkRange
            || !Cottage.WalkRoute(actor.transform.position, FamilyHome.ContainerPoint(chest, actor.transform.position))
            || !Cottage.WalkRoute(actor.transform.position, workPoint))
        {
            reason = "Job needs complete walking routes within the resident's work range";
            return false;
        }
        // A player may intentionally remove a native partial cottage because the
        // blueprint is being changed. That is ambiguous: approving the new plan
        // would immediately adopt old pieces. Cancel and inspect the site.
        if (q.Task == "Build" && q.Delivered > 0 && SceneIndex.Get<Piece>()
            .Count(delegate(Piece p)
            {
                // Counts pieces tagged with this request whose part index is below Delivered. For
                // example, Delivered 4 with only three such pieces left means one was removed, so
                // the job stops.
                return p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString(BuiltTag, "") == q.Id
                       && p.GetComponent<ZNetView>().GetZDO().GetInt("board.part", -1) < q.Delivered;
            }) != q.Delivered)
        {
            reason = "A placed blueprint piece is missing; inspect the site and cancel before rebuilding";
            return false;
        }
        if (q.Task == "Build" && q.Quantity != Parts(q.Item).Length)
        {
            reason = "Blueprint changed; cancel this job and approve the updated blueprint";
            return false;
        }
        if (q.Task == "Build")
        {
            reason = SiteIssue(q);
            if (reason != "") return false;
        }
        if (q.Task == "Plant" && target is FarmMarker farm
            && (!farm.Active || FamilyFarming.Input(farm) != q.Item
                || !farm.Slots().Any(p => FamilyFarming.Ground(farm, p, out _, out _))))
        {
            reason = "Farm is paused, changed, full or needs cultivated ground";
            return false;
        }
        if (q.Task == "Refuel" && target is Fireplace fire && FamilyHome.FuelNeeded(fire) < 1)
        {
            reason = "Fireplace is already full";
            return false;
        }
        if (q.Task == "Repair" && target is WearNTear wear && wear.GetHealthPercentage() >= 0.999f)
        {
            reason = "Building no longer needs repair";
            return false;
        }
        if (q.Task == "Cook" && target is CookingStation kitchen)
        {
            if (!kitchen.m_conversion.Any(c => c.m_to && c.m_to.name == q.Item))
            {
                reason = "Kitchen no longer supports this recipe";
                return false;
            }
            // If this request already holds a cooking slot, its input is already on the station,
            // so fuel, free slots and supplies are not rechecked.
            if (OwnSlot(q, kitchen, out _))
            {
                return true;
            }
            // A fuel-using station with zero stored fuel cannot start cooking.
            if (kitchen.m_useFuel && kitchen.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f)
            {
                reason = "Kitchen needs actual native fuel";
                return false;
            }
            if (!FamilyWork.CanCook(kitchen))
            {
                reason = "Kitchen needs fire and a free native cooking slot";
                return false;
            }
        }
        /* Preflight all unowned delivery items against the worker's empty native
           slots using the serialized item's actual stackability and weight before
           any source stack is fetched through native Inventory.AddItem. */
        float deliveryWeight = 0f;
        foreach (KeyValuePair<string, int> cost in Ingredients(q))
        {
            // The need counts only units not already tagged in the pack. The prototype is built
            // even when need is zero, so an unknown prefab still fails.
            int need = Math.Max(0, cost.Value - Held(actor, q, cost.Key));
            ItemDrop.ItemData proto = FamilyGear.Build(new PackItem { Prefab = cost.Key, Stack = Math.Max(1, need) });
            if (proto == null)
            {
                reason = "Supplies or work-pack capacity missing: " + cost.Key;
                return false;
            }
            if (need <= 0)
            {
                continue;
            }
            // The chest must hold enough unreserved units, the pack must have room for the tagged
            // prototype, and the running delivery weight must fit the worker's capacity. The
            // weight is added inside the condition, so the prototype weights of all ingredients
            // accumulate across the loop.
            if (chest.GetInventory().GetAllItems().Where(delegate(ItemDrop.ItemData i)
            {
                return FamilyGear.PrefabName(i) == cost.Key && (!Reserved(i) || NoticeStorage.Supply(i, q));
            }).Sum(delegate(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }) < need || NativePropertyTransfer.Room(actor.Pack.GetInventory(), Tag(proto, q, InputTag)) < need || actor.Load + (deliveryWeight += proto.GetWeight()) > actor.Capacity)
            {
                reason = "Supplies or work-pack capacity missing: " + cost.Key;
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Every tagged item handed to the pack in this class goes through this clone, which carries
    /// the request id under the given key.
    /// </summary>
    private static ItemDrop.ItemData Tag(ItemDrop.ItemData item, VillageRequest q, string tag)
    {
        ItemDrop.ItemData result = item.Clone();
        result.m_customData[tag] = q.Id;
        return result;
    }

    /// <summary>
    /// Chooses the worker's next destination and chore for an accepted request. A null target with
    /// a zero point means nothing to do this time; BoardFetch sends the worker to the chest and
    /// BoardWork sends them to the target. Reconcile runs first, so a request completed through its
    /// receipt is paid and stops here.
    /// </summary>
    internal static (Component target, Vector3 workPoint, string chore) Plan(FamilyActor actor, VillageRequest q)
    {
        Reconcile(actor, q);
        if (q.State != "Accepted")
        {
            return (null, Vector3.zero, "");
        }
        // A pending remote planting plan takes priority and supplies its own point.
        if (RemotePlanting.Pending(actor, q))
        {
            if (q.State != "Accepted") return (null, Vector3.zero, "");
            RemotePlantPlan plan = RemoteJobs.Read(actor.Person)?.Plant;
            return plan == null ? (null, Vector3.zero, "") : (Target(q), plan.Point, "BoardWork");
        }
        // A cooked meal waiting in the pack is delivered before anything else, so the chest is the
        // destination even while the station has more work.
        if (q.Task == "Cook" && actor.Pack.GetInventory().GetAllItems().Any(i => Tagged(i, OutputTag, q)))
        {
            Container pickup = VillageRequestRuntime.Chest(q);
            if (!pickup || !CottageRequests.Chest(q, pickup))
            {
                q.Blocker = "Cooked delivery chest is missing or inaccessible"; return (null, Vector3.zero, "");
            }
            return (pickup, FamilyHome.ContainerPoint(pickup, actor.transform.position), "BoardFetch");
        }
        // A failed readiness check is shown both as the worker's status and as the request's
        // blocker.
        if (!Ready(actor, q, out string reason)) { actor.WorkStatus = q.Blocker = reason; return (null, Vector3.zero, ""); }
        Component target = Target(q);
        if (q.Task == "Cook" && target is CookingStation own && OwnSlot(q, own, out _))
        {
            return (target, WorkPoint(q, actor.transform.position), "BoardWork");
        }
        // Missing inputs send the worker to the chest before the target.
        if (!InputsHeld(actor, q))
        {
            Container chest = VillageRequestRuntime.Chest(q);
            return (chest, FamilyHome.ContainerPoint(chest, actor.transform.position), "BoardFetch");
        }
        if (q.Task == "Plant" && target is FarmMarker farm)
        {
            // Ready has already confirmed that at least one farm slot has usable ground, so First
            // finds one here. The exact snapped position from that slot becomes the work point.
            Vector3 soil = farm.Slots().First(p => FamilyFarming.Ground(farm, p, out _, out _));
            _ = FamilyFarming.Ground(farm, soil, out Vector3 exact, out _);
            return (target, exact, "BoardWork");
        }
        return (target, WorkPoint(q, actor.transform.position), "BoardWork");
    }
    private static void Fetch(FamilyActor actor, VillageRequest q, Container chest)
    {
        BoardTransferRecovery.Execute(actor, q, chest, delegate
        {
            FetchPrepared(actor, q, chest);
            return 1;
        }, service: false);
    }

    /// <summary>
    /// Moves exactly the missing input units from the chest into the pack. Both inventories are
    /// saved first, and any exception restores them and rethrows, so a partial move is not kept.
    /// Example: need 5 with chest stacks of 3 and 4 transfers 3, then 2, leaving 2 in the second
    /// stack.
    /// </summary>
    private static void FetchPrepared(FamilyActor actor, VillageRequest q, Container chest)
    {
        Inventory source = chest.GetInventory();
        Inventory workPack = actor.Pack.GetInventory();
        ZPackage before = new ZPackage();
        source.Save(before);
        ZPackage originalPack = new ZPackage();
        workPack.Save(originalPack);
        try
        {
            foreach (KeyValuePair<string, int> cost in Ingredients(q))
            {
                int need = Math.Max(0, cost.Value - Held(actor, q, cost.Key));
                foreach (ItemDrop.ItemData source_item in source.GetAllItems().Where(delegate(ItemDrop.ItemData i)
                {
                    return FamilyGear.PrefabName(i) == cost.Key && (!Reserved(i) || NoticeStorage.Supply(i, q));
                }).ToArray())
                {
                    int transfer = Math.Min(need, source_item.m_stack);
                    if (transfer < 1)
                    {
                        break;
                    }
                    ItemDrop.ItemData delivered = Tag(source_item, q, InputTag);
                    delivered.m_stack = transfer;
                    // Prove every property, subtype and official destination stack
                    // constraint before withdrawing a provider item.
                    if (actor.Load + delivered.GetWeight() > actor.Capacity
                        || NativePropertyTransfer.Room(workPack, delivered) < transfer
                        || NativePropertyTransfer.Insert(workPack, delivered) != transfer)
                    {
                        throw new InvalidOperationException("Worker pack is full");
                    }
                    // The chest loses units only after the pack has accepted exactly that many.
                    source.RemoveItem(source_item, transfer);
                    need -= transfer;
                }
                // If the usable stacks were too few, the whole fetch rolls back.
                if (need > 0)
                {
                    throw new InvalidOperationException("Job supplies ran out");
                }
            }
            actor.SavePack();
            Plugin.Persist();
        }
        catch
        {
            source.Load(new ZPackage(before.GetArray()));
            workPack.Load(new ZPackage(originalPack.GetArray()));
            actor.SavePack();
            throw;
        }
    }
    /// <summary>
    /// Removes one unit's worth of tagged inputs from the pack, taking from as many stacks as
    /// needed. The remaining count must reach zero for every ingredient, or an exception is thrown.
    /// </summary>
    private static void Consume(FamilyActor actor, VillageRequest q)
    {
        foreach (KeyValuePair<string, int> cost in Ingredients(q))
        {
            int remaining = cost.Value;
            foreach (ItemDrop.ItemData item in actor.Pack.GetInventory().GetAllItems().Where(delegate(ItemDrop.ItemData i)
            {
                return Tagged(i, InputTag, q) && FamilyGear.PrefabName(i) == cost.Key;
            }).ToArray())
            {
                int used = Math.Min(remaining, item.m_stack);
                actor.Pack.GetInventory().RemoveItem(item, used);
                remaining -= used;
                if (remaining == 0)
                {
                    break;
                }
            }
            if (remaining != 0)
            {
                throw new InvalidOperationException("Reserved work input is missing");
            }
        }
        actor.SavePack();
    }
    /// <summary>
    /// Records progress on the target first. The receipt is raised to Delivered plus one and never
    /// lowered, so a receipt of 3 stays 3 if a stale Delivered of 1 comes through. The request then
    /// counts the delivery and earnings are paid.
    /// </summary>
    private static void CompleteUnit(FamilyActor actor, VillageRequest q)
    {
        ZDO data = Data(q);
        data.Set(Receipt(q), Math.Max(data.GetInt(Receipt(q), 0), q.Delivered + 1));
        q.RecordDelivery(actor.Person.Id);
        Pay(actor, q);
    }
    /// <summary>
    /// Claims any unpaid earnings into the worker's personal inventory. The pack is saved and
    /// plugin state persisted whether or not anything was paid.
    /// </summary>
    private static void Pay(FamilyActor actor, VillageRequest q)
    {
        if (q.Earned > q.Paid)
        {
            VillageRequestRuntime.Claim(q, actor.PersonalInventory);
            actor.SavePersonal();
        }
        actor.SavePack();
        Plugin.Persist();
    }
    /// <summary>
    /// Brings the request in line with the receipt stored on the target, and a request that ends up
    /// Completed is paid at once. Without target data nothing changes.
    /// </summary>
    private static void Reconcile(FamilyActor actor, VillageRequest q)
    {
        ZDO data = Data(q);
        if (data != null)
        {
            BoardJobRules.Reconcile(q, data.GetInt(Receipt(q), 0));
            if (q.State == "Completed")
            {
                Pay(actor, q);
            }
        }
    }
    /// <summary>
    /// Per-tick driver for the worker's active request. It acts only when the worker is close
    /// enough: within 2.1 m of the chest while fetching, or within 2.1 m of the chore point (or
    /// computed work point) otherwise.
    /// </summary>
    internal static void Step(FamilyActor actor, VillageRequest q)
    {
        // Nothing happens in networked play, on a worker without local authority, for a request
        // that is not the worker's active one, or while the work pack is open.
        if (Plugin.Network.Networked || !actor.LocalAuthority || VillageRequestRuntime.Active(actor) != q
            || !actor.Pack || actor.Pack.IsInUse())
        {
            return;
        }
        Reconcile(actor, q);
        if (q.State != "Accepted")
        {
            return;
        }
        if (RemotePlanting.Pending(actor, q))
        {
            // The same focused remote venue may continue across occupancy
            // changes. Never let the later crowd/meal gates orphan it.
            return;
        }
        if (!actor.Brain.CanSocialize || FamilyState.WantsAMeal(actor.Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value) || actor.Person.HealthFraction < 0.5f)
        {
            return;  // Attempting again next tick would churn the work pack and board.
        }
        // Throttle each independent board job. A busy target or missing input
        // must not starve or spin over every other accepted request.
        if (NextAction.TryGetValue(q.Id, out float ready) && Time.time < ready) return;
        // The next attempt for this request is allowed two seconds later, whatever the outcome
        // below.
        NextAction[q.Id] = Time.time + 2f;
        Container chest = VillageRequestRuntime.Chest(q);
        Component target = Target(q);
        if (!chest || !CottageRequests.Chest(q, chest) || !Access(target))
        {
            return;
        }
        if (actor.Chore == "BoardFetch")
        {
            // A correct journey followed by a temporary native-inventory
            // constraint is not an arrival failure and must not resurface later.
            if (Vector3.Distance(actor.transform.position, chest.transform.position) > 2.1f) return;
            // When delivering a held meal handles this visit, fetching is skipped for the tick.
            if (q.Task == "Cook" && DeliverCooked(actor, q, chest)) return;
            Fetch(actor, q, chest);
        }
        else if (Vector3.Distance(actor.transform.position, actor.ChorePoint ?? WorkPoint(q, actor.transform.position)) <= 2.1f)
        {
            if (q.Task == "Cook")
            {
                var station = (CookingStation)target;
                // While the claimed slot does not yet hold the finished item, Cook is called
                // directly to report burning, emptiness or waiting. Collecting a finished item or
                // starting a new one goes through the recovery wrapper.
                if (OwnSlot(q, station, out int slot) && station.GetComponent<ZNetView>().GetZDO().GetString("slot" + slot, "")
                    != q.Item)
                {
                    Cook(actor, q, station);
                    return;
                }
                BoardTransferRecovery.Execute(actor, q, target, delegate { Cook(actor, q, station); return 1; }, service: true);
                return;
            }
            // When Ready passes but inputs are not held, the reason stays empty and the blocker is
            // cleared.
            if (!Ready(actor, q, out string reason) || !InputsHeld(actor, q))
            {
                q.Blocker = reason;
                return;
            }
            BoardTransferRecovery.Execute(actor, q, target, delegate
            {
                WorkUnit(actor, q, target);
                return 1;
            }, service: true);
        }
    }

    /// <summary>
    /// Performs one unit on the target. Only if it succeeds does it consume inputs, wear the tool
    /// and record the unit, and every early return leaves the inputs in the pack for a later
    /// attempt.
    /// </summary>
    private static void WorkUnit(FamilyActor actor, VillageRequest q, Component target)
    {
        bool done = false;
        if (q.Task == "Plant" && target is FarmMarker farm && FamilyFarming.Ground(farm, actor.ChorePoint.Value, out Vector3 exact, out _))
        {
            Piece recipe = FamilyFarming.Recipe(farm);
            if (!recipe) return;
            GameObject crop = UnityEngine.Object.Instantiate(recipe.gameObject, exact, Quaternion.identity);
            Plant stats = crop.GetComponent<Plant>();
            stats.UpdateHealth(20d);
            // A crop whose status is not Healthy after UpdateHealth is destroyed before anything
            // is consumed, so unsuitable ground costs no input.
            if (stats.GetStatus() != Plant.Status.Healthy)
            {
                ZNetScene.instance.Destroy(crop);
                return;
            }
            // Credits the crop to the local player and tags it with the request and part index,
            // the same way building pieces are tagged.
            crop.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default(PlatformUserID));
            crop.GetComponent<ZNetView>().GetZDO().Set(BuiltTag, q.Id);
            crop.GetComponent<ZNetView>().GetZDO().Set("board.part", q.Delivered);
            SceneIndex.Forget<Plant>();
            done = true;
        }
        else if (q.Task == "Refuel" && target is Fireplace fire)
        {
            fire.AddFuel(1f);
            done = true;
        }
        else if (q.Task == "Repair" && target is WearNTear wear)
        {
            // Repair counts only when the piece reports that it was repaired.
            done = wear.Repair();
        }
        else if (q.Task == "Build")
        {
            // Each Build unit places the part at index Delivered. The part is positioned relative
            // to the site and rotated by the site yaw plus its own yaw.
            CottagePart part = Parts(q.Item)[q.Delivered];
            GameObject piece = ZNetScene.instance.GetPrefab(part.Prefab);
            Vector3 spot = Position(q) + Rotation(q) * part.At;
            if (part.Stage == "Foundation" && CottagePlot.Ground(spot, out float terrain))
            {
                // Exterior foundation bricks can otherwise lie above a local dip,
                // leaving a visible one-metre gap. Sink every brick below the
                // floor's lowest sampled support; the centre pyramid supplies
                // the main floor anchor.
                spot.y = Mathf.Min(spot.y, terrain - 0.05f);
            }
            if (piece.GetComponent<Fireplace>() && CottagePlot.Ground(spot, out float support))
            {
                /* A native hearth must rest on terrain; its broad base cannot
                   bridge several metres across a deliberately sloped plot
                   through tight interior spacing. */
                spot.y = support + 0.05f;
            }
            GameObject built = UnityEngine.Object.Instantiate(piece, spot, Rotation(q) * Quaternion.Euler(0f, part.Yaw, 0f));
            built.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default(PlatformUserID));
            ZDO zdo = built.GetComponent<ZNetView>().GetZDO();
            zdo.Set(BuiltTag, q.Id);
            zdo.Set("board.part", q.Delivered);
            // A spawned hearth starts with 5 units of fuel.
            if (built.GetComponent<Fireplace>()) zdo.Set(ZDOVars.s_fuel, 5f);
            SceneIndex.Forget<Piece>();
            done = true;
        }
        if (!done)
        {
            return;
        }
        Consume(actor, q);
        ItemDrop.ItemData tool = Tool(actor, q);
        if (tool != null)
        {
            actor.Body.EquipItem(tool, triggerEquipEffects: false);
            // Each unit costs 0.2 durability, clamped so it never goes below zero.
            if (tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0f, tool.m_durability - 0.2f);
            FamilyGear.Capture(actor);
        }
        actor.GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
        CompleteUnit(actor, q);
    }
    /// <summary>
    /// Handles both phases of a cooking unit. With a claimed slot it collects the finished item
    /// into the pack as tagged output; otherwise it puts one input on the station and claims that
    /// slot. The station's view must be owned locally before its slot data is touched, and if it is
    /// not, the call returns for a later retry.
    /// </summary>
    private static void Cook(FamilyActor actor, VillageRequest q, CookingStation station)
    {
        ZNetView view = station.GetComponent<ZNetView>();
        view.ClaimOwnership();
        if (!view.IsOwner()) return;
        ZDO data = view.GetZDO();
        if (OwnSlot(q, station, out int own))
        {
            string slot = data.GetString("slot" + own, "");
            // An emptied slot means the input or output was removed, so the claim is dropped and
            // the job waits for new supplies.
            if (slot == "")
            {
                data.Set("board.cook." + own, "");
                q.Blocker = "Cooking input or output was removed; waiting for supplies";
                return;
            }
            if (slot != q.Item)
            {
                q.Blocker = station.m_overCookedItem && slot == station.m_overCookedItem.name
                    ? "Food burned; remove it before restarting this job"
                    : "Waiting for native cooking time and fire";
                return;
            }
            ItemDrop.ItemData meal = FamilyGear.Build(new PackItem { Prefab = q.Item });
            if (meal == null)
            {
                q.Blocker = "Native cooked item is unavailable";
                return;
            }
            ItemDrop.ItemData food = Tag(meal, q, OutputTag);
            // Carries the slot's cheated flag over to the collected meal.
            food.m_cheated = data.GetBool(ZDOVars.s_cheatedQueued + own, false);
            // Validate native stack merging and the actual serialized item's
            // destination weight before emptying the cooking slot.
            if (NativePropertyTransfer.Room(actor.Pack.GetInventory(), food) < 1
                || actor.Load + food.GetWeight() > actor.Capacity)
            {
                q.Blocker = "Worker needs room to collect the cooked meal";
                return;
            }
            if (NativePropertyTransfer.Insert(actor.Pack.GetInventory(), food) != 1) return;
            // The same slot key holds the item name as a string and the cook time as a float, so
            // both are reset. The status, cheated flag and board claim are reset with them.
            data.Set("slot" + own, "");
            data.Set("slot" + own, 0f);
            data.Set("slotstatus" + own, 0);
            data.Set(ZDOVars.s_cheatedQueued + own, false);
            data.Set("board.cook." + own, "");
            // Clears the slot's visual for every peer.
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", own, "");
            actor.SavePack();
            Plugin.Persist();
            return;
        }
        if (!FamilyWork.CanCook(station) || !InputsHeld(actor, q))
        {
            return;
        }
        // Cooking uses exactly one ingredient. The clone has a stack of one and no input tag, so
        // the station receives a plain item.
        KeyValuePair<string, int> cost = Ingredients(q).Single();
        ItemDrop.ItemData original = actor.Pack.GetInventory().GetAllItems()
            .First(delegate(ItemDrop.ItemData i) { return Tagged(i, InputTag, q) && FamilyGear.PrefabName(i) == cost.Key; }).Clone();
        original.m_stack = 1;
        original.m_customData.Remove(InputTag);
        // The first empty slot, found before the station takes the item, is the one recorded as
        // this request's claim.
        int free = Enumerable.Range(0, station.m_slots.Length)
            .Where(delegate(int i) { return data.GetString("slot" + i, "") == ""; }).DefaultIfEmpty(-1).First();
        if (free < 0)
        {
            return;
        }
        if (!(station.m_addFoodSwitch ? station.m_addFoodSwitch.UseItem(actor.Body, original) : station.UseItem(actor.Body, original)))
        {
            return;
        }
        // The claim and the consumption happen only after the station has accepted the item.
        data.Set("board.cook." + free, q.Id);
        Consume(actor, q);
        Plugin.Persist();
    }

    /// <summary>
    /// Returns true when the recovery wrapper reports a handled delivery, which tells Step not to
    /// fetch in the same tick.
    /// </summary>
    private static bool DeliverCooked(FamilyActor actor, VillageRequest q, Container chest)
    {
        return BoardTransferRecovery.Execute(actor, q, chest, delegate
        {
            return DeliverCookedPrepared(actor, q, chest) ? 1 : 0;
        }, service: false) != 0;
    }

    /// <summary>
    /// Moves one tagged meal from the pack into the chest, marked as a delivery and without the
    /// output tag. It returns false when no meal is held. A full chest sets the blocker but still
    /// returns true, so no fetch follows, and the pack loses the meal only after the chest has
    /// accepted it.
    /// </summary>
    private static bool DeliverCookedPrepared(FamilyActor actor, VillageRequest q, Container chest)
    {
        ItemDrop.ItemData food = actor.Pack.GetInventory().GetAllItems()
            .FirstOrDefault(delegate(ItemDrop.ItemData i) { return Tagged(i, OutputTag, q); });
        if (food == null) return false;
        ItemDrop.ItemData delivered = NoticeStorage.MarkDelivery(food, q);
        delivered.m_stack = 1;
        delivered.m_customData.Remove(OutputTag);
        if (NativePropertyTransfer.Room(chest.GetInventory(), delivered) < 1
            || NativePropertyTransfer.Insert(chest.GetInventory(), delivered) != 1)
        {
            q.Blocker = "Cooked delivery chest is full"; return true;
        }
        actor.Pack.GetInventory().RemoveItem(food, 1);
        q.RecordDelivery(actor.Person.Id);
        Pay(actor, q);
        return true;
    }
    /// <summary>
    /// Clears everything a request holds when it ends. For notice contracts, each locally
    /// authoritative worker returns its cargo. Other requests untag cargo on live workers and
    /// rewrite the stored packs of people without a live actor. Then the throttle entry and any
    /// cooking-slot claims for the request are removed.
    /// </summary>
    internal static void Release(VillageRequest q)
    {
        if (q.NoticeContract)
        {
            foreach (FamilyActor cleanupActor in Plugin.Actors.Values.Where(delegate(FamilyActor a)
                { return a && a.LocalAuthority; }))
                NoticeWork.ReturnCargo(cleanupActor, q);
        }
        else
        {
            foreach (FamilyActor instance in Plugin.Actors.Values.Where(delegate(FamilyActor a)
                { return a; })) instance.ReleaseBoardCargo(q);
            foreach (Person p in Plugin.Family.People.Where(delegate(Person n)
                { return !Plugin.Actors.ContainsKey(n.Id); }))
                foreach (PackItem stored in p.Pack)
                {
                    // Stored pack entries are rebuilt as items so their tags can be read and
                    // removed, then saved back into the same entry.
                    ItemDrop.ItemData item = FamilyGear.Build(stored);
                    if (item == null || !Tagged(item, InputTag, q) && !Tagged(item, OutputTag, q)) continue;
                    item.m_customData.Remove(InputTag);
                    item.m_customData.Remove(OutputTag);
                    stored.Data = FamilyGear.SaveCargo(item).Data;
                }
        }
        NextAction.Remove(q.Id);
        if (Target(q) is CookingStation station)
        {
            ZDO zdo = station.GetComponent<ZNetView>().GetZDO();
            foreach (int i in Enumerable.Range(0, station.m_slots.Length))
            {
                if (zdo.GetString("board.cook." + i, "") == q.Id) zdo.Set("board.cook." + i, "");
            }
        }
    }

    /// <summary>
    /// Earliest Time.time at which Step may act again for each request id. Step sets each entry,
    /// and Release removes it.
    /// </summary>
    private static readonly Dictionary<string, float> NextAction = new Dictionary<string, float>();
}

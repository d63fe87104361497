/*
 * Records, reconciles and reapplies the world effects of village board requests, and smoke-tests
 * automatic clearance of small stone boulders. Capture turns a target's network data into a JSON
 * snapshot. Replay compares the live snapshot with the stored before and after snapshots of a
 * pending intent and returns the snapshot to apply. Restore validates that snapshot and writes it
 * back into the world. The per-request completion receipt travels with every snapshot and is
 * written last. The boulder coroutine builds a fixture rock, checks clearance rules step by step,
 * and appends PASS or FAIL lines to a report file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor
{
    /// <summary>
    /// Snapshots are compared as serialized JSON strings, so Capture must produce the same text for
    /// the same world state; Replay and Restore rely on that.
    /// </summary>
    internal static class BoardWorldEffects
    {
        /// <summary>
        /// Per-request integer counter in the target's network data holding how many units this
        /// request has completed; Capture reads it and Restore writes it.
        /// </summary>
        static string Receipt(VillageRequest q) { return "board.completed." + q.Id; }
        static Piece[] Pieces(VillageRequest q)
        {
            // The cached piece index is dropped first so pieces spawned or destroyed since the
            // last query are seen.
            SceneIndex.Forget<Piece>();
            // Keeps only pieces whose network data is tagged with this request id; pieces without
            // a ZNetView or ZDO drop out through the null-conditional chain.
            return SceneIndex.Get<Piece>()
                .Where(p => p && p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built", "") == q.Id)
                .ToArray();
        }
        /// <summary>
        /// Captures the target's network data; the key reads below must stay in step with the
        /// writes in Restore.
        /// </summary>
        internal static string Capture(Component target, VillageRequest q)
        {
            var d = target.GetComponent<ZNetView>().GetZDO();
            var s = new Snapshot { Completed = d.GetInt(Receipt(q), 0) };
            // A component can't be both a Fireplace and a WearNTear, so Value holds either fuel or
            // health; health falls back to the component's configured maximum when no value is
            // stored.
            if (target is Fireplace) s.Value = d.GetFloat(ZDOVars.s_fuel, 0);
            if (target is WearNTear w) s.Value = d.GetFloat(ZDOVars.s_health, w.m_health);
            if (target is CookingStation c)
            {
                // One entry per station slot, in slot order; Replay matches slots by index and
                // Restore rejects a snapshot whose slot count differs from the station.
                for (int i = 0; i < c.m_slots.Length; i++)
                    s.Slots.Add(new Slot
                    {
                        Item = d.GetString("slot" + i, ""), Time = d.GetFloat("slot" + i, 0),
                        Status = d.GetInt("slotstatus" + i, 0), Cheated = d.GetBool(ZDOVars.s_cheatedQueued + i, false),
                        Reservation = d.GetString("board.cook." + i, "")
                    });
            }
            // Ordering by part index and then prefab name with ordinal comparison gives the same
            // list text for the same set of pieces, which the serialized equality test in Replay
            // needs.
            if (q.Task == "Plant" || q.Task == "Build")
                s.Pieces = Pieces(q).Select(p =>
                {
                    var t = p.transform; var rot = t.rotation;
                    return new Spawn { Prefab = ZNetScene.instance.GetPrefab(p.GetComponent<ZNetView>().GetZDO().GetPrefab()).name,
                        Part = p.GetComponent<ZNetView>().GetZDO().GetInt("board.part", -1),
                        X = t.position.x, Y = t.position.y, Z = t.position.z, Qx = rot.x, Qy = rot.y, Qz = rot.z, Qw = rot.w };
                }).OrderBy(p => p.Part).ThenBy(p => p.Prefab, StringComparer.Ordinal).ToList();
            return JsonConvert.SerializeObject(s);
        }
        /// <summary>
        /// Decides what state the target should end in once the intent recorded as before and after
        /// is resumed. Returns after, the live snapshot, or a merged snapshot, and throws when the
        /// world has moved on in a way the intent can't absorb.
        /// </summary>
        internal static string Replay(Component target, VillageRequest q, string before, string after)
        {
            // Legacy refuel intents stored bare fuel numbers rather than JSON snapshots; both
            // strings must parse as invariant-culture floats to take this path.
            if (q.Task == "Refuel" && target is Fireplace removed && float.TryParse(before,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float oldFuel)
                && float.TryParse(after, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float receiptFuel))
            {
                // Fresh snapshot of the current world that the receipt delta is added to.
                var immutable = JsonConvert.DeserializeObject<Snapshot>(Capture(target, q));
                // Accepts only a fuel increase of at most about one unit that stays within
                // capacity, and only while the stored completion count still equals the request's
                // delivered count.
                if (float.IsNaN(oldFuel) || float.IsNaN(receiptFuel) || float.IsInfinity(oldFuel) || float.IsInfinity(receiptFuel)
                    || oldFuel < 0 || receiptFuel > removed.m_maxFuel || receiptFuel <= oldFuel || receiptFuel - oldFuel > 1.001f || immutable.Completed != q.Delivered)
                    throw new InvalidOperationException("Legacy refuel intent conflicts with its native preparation receipt");
                // Adds the receipt's fuel delta to the current fuel, capped at capacity; for
                // example old 3, receipt 4 and current 2.5 with capacity 10 give 3.5.
                immutable.Value = Mathf.Min(removed.m_maxFuel, immutable.Value + receiptFuel - oldFuel);
                return JsonConvert.SerializeObject(immutable);
            }
            string now = Capture(target, q);
            // If nothing changed yet, or the intent already landed, the after snapshot is the
            // answer.
            if (now == before || now == after) return after;
            var cur = JsonConvert.DeserializeObject<Snapshot>(now);
            var old = JsonConvert.DeserializeObject<Snapshot>(before);
            var next = JsonConvert.DeserializeObject<Snapshot>(after);
            // The intent advances the counter and the world already shows at least that count, so
            // the native outcome stands.
            if (next.Completed > old.Completed && cur.Completed >= next.Completed) return now;
            // A missed receipt is safe only while every visible effect still
            // belongs to its native pre-image. If the native mod won, preserve
            // that outcome and stop this holder instead of double-applying it.
            if (cur.Completed != old.Completed)
                throw new InvalidOperationException("Native board completion conflicts with its pending intent.");
            // Build and Plant can only be resumed when the tagged pieces already match the
            // intended pieces exactly, and then only the counter is advanced.
            if ((q.Task == "Build" || q.Task == "Plant") && JsonConvert.SerializeObject(cur.Pieces) == JsonConvert.SerializeObject(next.Pieces))
            { cur.Completed = next.Completed; return JsonConvert.SerializeObject(cur); }
            // Reapplies the fuel delta of the intent on top of whatever fuel is there now, capped;
            // for example old 2, next 3 and current 5 give 6.
            if (q.Task == "Refuel") { cur.Value = Mathf.Min(((Fireplace)target).m_maxFuel, cur.Value + next.Value - old.Value); cur.Completed = next.Completed; return JsonConvert.SerializeObject(cur); }
            // Repair sets health to the intended value outright rather than adding a delta.
            if (q.Task == "Repair") { cur.Value = next.Value; cur.Completed = next.Completed; return JsonConvert.SerializeObject(cur); }
            // Cooking merges slot by slot and is only tried when all three snapshots have the same
            // slot count; otherwise control reaches the throw at the end.
            if (q.Task == "Cook" && cur.Slots.Count == old.Slots.Count && next.Slots.Count == old.Slots.Count)
            {
                var kitchen = (CookingStation)target;
                // Vanilla cooking changes either bottom->top or top->bottom.
                bool Related(string item, string expected) => item == expected ||
                    kitchen.m_conversion.Any(v => v.m_from.name == item && v.m_to.name == expected ||
                                                  v.m_from.name == expected && v.m_to.name == item);
                // Every slot must pass; one unexplained slot aborts the whole merge.
                for (int i = 0; i < cur.Slots.Count; i++)
                {
                    var current = cur.Slots[i]; var begin = old.Slots[i]; var effect = next.Slots[i];
                    // Slots the intent did not touch keep their live state.
                    if (JsonConvert.SerializeObject(effect) == JsonConvert.SerializeObject(begin)) continue;
                    // The slot is still reserved by this request and holds the starting item, the
                    // intended item or a conversion of either.
                    if (current.Reservation == q.Id && (Related(current.Item, begin.Item) || Related(current.Item, effect.Item)))
                    {
                        // The intended state is reserved by this request and the live item relates
                        // to it, so the live slot is kept; this covers cooking that moved on after
                        // the intent was written.
                        if (effect.Reservation == q.Id && Related(current.Item, effect.Item)) continue;
                        cur.Slots[i] = effect; continue;
                    }
                    // Otherwise the live slot must match the start or the intended state exactly
                    // before the intended state is written over it.
                    if (JsonConvert.SerializeObject(current) == JsonConvert.SerializeObject(begin) || JsonConvert.SerializeObject(current) == JsonConvert.SerializeObject(effect)) cur.Slots[i] = effect;
                    else throw new InvalidOperationException("Cooking slot belongs to newer or unrelated property; recovery paused.");
                }
                cur.Completed = next.Completed; return JsonConvert.SerializeObject(cur);
            }
            // In isolated test runs the three conflicting snapshots are appended to a log in the
            // game root before pausing.
            if (RemovedContentMigration.IsolatedTest)
                System.IO.File.AppendAllText(System.IO.Path.Combine(Paths.GameRootPath, "board-effect-conflicts.txt"),
                    "TASK " + q.Task + " current=" + now + " before=" + before + " after=" + after + "\n");
            throw new InvalidOperationException("Native board effects conflict with newer property; recovery paused.");
        }
        /// <summary>
        /// Writes a snapshot produced by Capture or Replay back into the world after validating it.
        /// </summary>
        internal static void Restore(Component target, VillageRequest q, string json)
        {
            var s = JsonConvert.DeserializeObject<Snapshot>(json) ?? throw new InvalidOperationException("Invalid native board effect.");
            // The completion count must lie between zero and the request quantity, and Value must
            // be finite.
            if (s.Completed < 0 || s.Completed > q.Quantity || float.IsNaN(s.Value) || float.IsInfinity(s.Value)) throw new InvalidOperationException("Invalid native board effect values.");
            var d = target.GetComponent<ZNetView>().GetZDO();
            if (target is CookingStation cooking && s.Slots.Count != cooking.m_slots.Length) throw new InvalidOperationException("Cooking station changed; recovery paused.");
            // Up to one record per part index, each index within the request quantity, and all
            // coordinates finite; all checks run before anything in the world changes.
            if (s.Pieces.Count > q.Quantity || s.Pieces.Select(p => p.Part).Distinct().Count() != s.Pieces.Count ||
                s.Pieces.Any(p => p.Part < 0 || p.Part >= q.Quantity || !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z) || !Finite(p.Qx) || !Finite(p.Qy) || !Finite(p.Qz) || !Finite(p.Qw))) throw new InvalidOperationException("Invalid construction records; world preserved.");
            foreach (var p in s.Pieces)
            {
                // Every prefab must resolve before any piece is destroyed or spawned, so a missing
                // prefab leaves the world untouched.
                if (!ZNetScene.instance.GetPrefab(p.Prefab))
                    throw new InvalidOperationException("Construction prefab is unavailable; recovery paused.");
            }
            if (q.Task == "Plant" || q.Task == "Build")
            {
                var current = Pieces(q);
                // Tagged pieces are matched to records by a part-index and prefab-name key; any
                // piece without a matching record is destroyed.
                foreach (var c in current)
                {
                    var cd = c.GetComponent<ZNetView>().GetZDO();
                    var prefab = ZNetScene.instance.GetPrefab(cd.GetPrefab()).name;
                    var key = cd.GetInt("board.part", -1) + ":" + prefab;
                    if (!s.Pieces.Any(p => p.Key == key)) ZNetScene.instance.Destroy(c.gameObject);
                }
                foreach (var p in s.Pieces)
                {
                    // The Unity truthiness check skips pieces that no longer exist, so a piece
                    // destroyed just above is treated as missing.
                    if (!current.Any(c => c && c.GetComponent<ZNetView>()?.GetZDO() is ZDO cd &&
                        cd.GetInt("board.part", -1) == p.Part &&
                        ZNetScene.instance.GetPrefab(cd.GetPrefab()).name == p.Prefab))
                    {
                        // Missing pieces are spawned at the recorded position and rotation,
                        // credited to the local player, and tagged with the request id and part
                        // index so later Capture calls find them.
                        var made = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(p.Prefab), new Vector3(p.X, p.Y, p.Z),
                            new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw));
                        made.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default(Splatform.PlatformUserID));
                        var made_data = made.GetComponent<ZNetView>().GetZDO();
                        made_data.Set("dynasties.board.built", q.Id); made_data.Set("board.part", p.Part);
                        // Newly spawned fireplaces start with five fuel.
                        if (made.GetComponent<Fireplace>()) made_data.Set(ZDOVars.s_fuel, 5f);
                    }
                }
                // Spawns and removals invalidate the cached piece and plant indexes.
                SceneIndex.Forget<Piece>(); SceneIndex.Forget<Plant>();
            }
            if (target is Fireplace) d.Set(ZDOVars.s_fuel, s.Value);
            if (target is WearNTear) d.Set(ZDOVars.s_health, s.Value);
            if (target is CookingStation c2)
                for (int i = 0; i < s.Slots.Count; i++)
                {
                    var v = s.Slots[i];
                    // Item and time share one key, matching Capture, which reads it as a string
                    // for the item and as a float for the time.
                    d.Set("slot" + i, v.Item); d.Set("slot" + i, v.Time); d.Set("slotstatus" + i, v.Status);
                    d.Set(ZDOVars.s_cheatedQueued + i, v.Cheated); d.Set("board.cook." + i, v.Reservation);
                    // Sends the slot visual RPC to every peer with the slot index and item so the
                    // station's displayed contents follow the restored data.
                    c2.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, v.Item);
                }
            // The receipt is written last, after every other effect has been applied.
            d.Set(Receipt(q), s.Completed);
        }
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// A spawned piece record; Key is the part-index and prefab-name pair Restore matches
        /// pieces by.
        /// </summary>
        sealed class Spawn { public string Prefab = ""; public int Part; public float X, Y, Z, Qx, Qy, Qz, Qw; internal string Key => Part + ":" + Prefab; }
        /// <summary>
        /// One cooking slot as stored in the station's network data, plus this mod's reservation
        /// id.
        /// </summary>
        sealed class Slot
        {
            public string Item = ""; public float Time; public int Status; public bool Cheated; public string Reservation = "";
        }
        sealed class Snapshot
        {
            /// <summary>
            /// Units completed for the request, taken from the receipt key.
            /// </summary>
            public int Completed;
            /// <summary>
            /// Fuel for fireplaces or health for WearNTear targets; otherwise zero.
            /// </summary>
            public float Value;
            public List<Slot> Slots = new List<Slot>();
            public List<Spawn> Pieces = new List<Spawn>();
        }
    }
    /// <summary>
    /// Smoke test for boulder clearance; each Expect appends a line to the report and throws on
    /// failure, which ends the coroutine.
    /// </summary>
    internal static class BoulderSmoke
    {
        internal static System.Collections.IEnumerator Run(IslandSettlement owner, string report)
        {
            // Candidate prefabs are small boulders, tried with the most sections first.
            var rocks = ZNetScene.instance.m_prefabs.Where(p => IslandSettlements.SmallBoulder(FamilyMining.Rock(p.transform)))
                .OrderByDescending(p => IslandSettlements.RockParts(FamilyMining.Rock(p.transform)).Length).ToArray();
            Expect(rocks.Length > 0, "Native stone-only small boulder prefabs are available.", report);
            // The fixture is placed twelve metres east of the settlement center, dropped to the
            // ground height when one is found.
            var center = IslandSettlements.Center(owner) + Vector3.right * 12f;
            if (CottagePlot.Ground(center, out float ground)) center.y = ground;
            GameObject test = null;
            // Each candidate is spawned and kept only if it counts as clearable; rejected
            // instances are destroyed straight away.
            foreach (var model in rocks)
            {
                var made = UnityEngine.Object.Instantiate(model, center, Quaternion.identity);
                Physics.SyncTransforms();
                var component = FamilyMining.Rock(made.transform);
                // Mining support checks are switched off on MineRock5 fixtures.
                if (component is MineRock5 mine1) mine1.m_supportCheck = false;
                if (IslandSettlements.ClearableBoulder(component)) { test = made; break; }
                ZNetScene.instance.Destroy(made);
            }
            Expect(test, "A native boulder fits the bounded six-metre clearance limit.", report);
            // Waits one frame after spawning before reading the fixture.
            yield return null;
            Physics.SyncTransforms();
            Component rock = FamilyMining.Rock(test.transform);
            var data = test.GetComponent<ZNetView>().GetZDO();
            var prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
            int parts = IslandSettlements.RockParts(rock).Length;
            System.IO.File.AppendAllText(report, "Boulder fixture: " + prefab.name + " sections=" + parts + "\n");
            try
            {
                // Oversized same-type rocks are a distinct strategic object.
                var oldScale = rock.transform.localScale; rock.transform.localScale = oldScale * 100;
                // The scale is restored right after the check so the later steps use the real
                // boulder.
                Physics.SyncTransforms(); Expect(!IslandSettlements.ClearableBoulder(rock), "Oversized stone boulders are excluded from automatic site clearance.", report);
                rock.transform.localScale = oldScale; Physics.SyncTransforms();
                Expect(!IslandSettlements.SmallBoulder(FamilyMining.Rock(ZNetScene.instance.m_prefabs.First(p => FamilyMining.Ore(p.transform)).transform)), "Ore deposits are excluded from automatic site clearance.", report);
                Expect(IslandSettlements.RemainingBoulder(data, prefab, parts) == parts, "Unmined native boulder reports exactly its surveyed section count.", report);
                // The unreadable health value is replaced by MineSections on the next line, before
                // any check that counts sections.
                if (rock is MineRock5) { data.Set(ZDOVars.s_health, "invalid"); Expect(IslandSettlements.RemainingBoulder(data, prefab, parts) == -1, "Unknown native rock health data pauses clearance instead of granting a full haul.", report); }
                // Each call rewrites every section's health, so the checks below see exactly one,
                // then all, sections mined.
                MineSections(1, rock, data, parts);
                Expect(IslandSettlements.RemainingBoulder(data, prefab, parts) == parts - 1, "Previously mined native sections cannot grant additional stone.", report);
                MineSections(parts, rock, data, parts);
                Expect(IslandSettlements.RemainingBoulder(data, prefab, parts) == 0, "An entirely mined native boulder grants no further haul.", report);
                // Leaves one section mined when there are several, so the haul also covers a
                // partly mined boulder.
                MineSections(parts > 1 ? 1 : 0, rock, data, parts);
                // Sections still standing that the pickaxe must break; for example 4 sections with
                // one mined gives 3 hits, and a single-section boulder left whole gives 1.
                int hits = parts > 1 ? parts - 1 : parts;
                var resident = new Person { Name = "Boulder fixture", Works = true, Order = "Home", Age = 24 };
                resident.Gear.Add(new GearSlot { Slot = "Tool", Prefab = "AxeStone" });
                var settlement = new IslandSettlement { X = center.x, Y = center.y, Z = center.z };
                settlement.People.Add(resident);
                var source = new IslandSource { Key = BackgroundTimber.Identify(data), Prefab = data.GetPrefab(), Kind = "Rock", Item = "Stone", Parts = parts, X = center.x, Y = center.y, Z = center.z };
                settlement.Sources.Add(source); settlement.ClearTrees.Add(source.Key);
                // A JSON round trip makes the settlement look like one loaded from saved data
                // before it is validated.
                settlement = JsonConvert.DeserializeObject<IslandSettlement>(JsonConvert.SerializeObject(settlement));
                IslandRules.Validate(settlement); source = settlement.Sources.Single(); resident = settlement.People[0];
                IslandSettlements.Harvest(settlement, source, resident);
                // With only an axe in the gear, Harvest must leave nothing pending and keep the
                // boulder in world data.
                Expect(settlement.PendingSource == "" && BackgroundTimber.Resolve(source.Key) != null, "An axe cannot substitute for a missing shared pickaxe.", report);
                settlement.NextMeal = settlement.NextFuel = DynastyPlugin.Instance.WorldDays + 1;
                settlement.Stock.Add(new PackItem { Prefab = "Raspberry", Stack = 30 });
                settlement.Stock.Add(new PackItem { Prefab = "Wood", Stack = 30 });
                settlement.Stock.Add(new PackItem { Prefab = "Hammer", Stack = 1 });
                // Food, fuel and a hammer are stocked so the pickaxe is the only thing the
                // construction step can be waiting for.
                IslandSettlements.Step(DynastyPlugin.Instance, settlement, 5, DynastyPlugin.Instance.WorldDays);
                Expect(settlement.Job == "" && settlement.Status.Contains("shared pickaxe"), "Autonomous home construction waits for a suitable pickaxe before working around its boulder.", report);
                settlement.Stock.Clear();
                var pick = FamilyGear.Build(new PackItem { Prefab = "PickaxeAntler", Stack = 1 });
                pick.m_customData["clearance.probe"] = "shared"; float poolDurability = pick.m_durability;
                var savedPick = FamilyGear.SaveCargo(pick);
                settlement.Stock.Add(savedPick);
                // The shared pickaxe plus nine axes fill the stock before Harvest runs.
                for (int i = 0; i < 9; i++) settlement.Stock.Add(new PackItem { Prefab = "AxeStone", Stack = 1 });
                IslandSettlements.Harvest(settlement, source, resident);
                Expect(settlement.PendingSource == "" && FamilyGear.Build(savedPick).m_durability == poolDurability && BackgroundTimber.Resolve(source.Key) != null, "Full hauling storage preserves the boulder and shared pickaxe durability.", report);
                settlement.Stock.RemoveAll(i => !ReferenceEquals(i, savedPick));
                var player = Player.m_localPlayer; var old = player.transform.position;
                int renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length;
                int heightmaps = UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length;
                try
                {
                    // Moves the player 5000 metres away so the boulder is harvested as a distant
                    // source; the finally block puts the player back.
                    player.transform.position = old + Vector3.right * 5000;
                    IslandSettlements.Harvest(settlement, source, resident);
                    Expect(settlement.PendingSource == source.Key && settlement.Pending.Keys.All(k => k == "Stone"), "Distant boulder clearance journals only actual native stone loot.", report);
                    IslandSettlements.FinishHarvest(settlement);
                    // FinishHarvest runs a second time to show that repeated completion adds no
                    // stone.
                    int stone = settlement.Count("Stone"); IslandSettlements.FinishHarvest(settlement);
                    Expect(settlement.Sources.Count == 0 && settlement.ClearTrees.Count == 0 && settlement.Count("Stone") == stone, "Boulder source removal and repeated completion cannot duplicate stone.", report);
                    // Wear is five durability per remaining section.
                    Expect(FamilyGear.Build(savedPick).m_durability == poolDurability - hits * 5 && FamilyGear.Build(savedPick).m_customData["clearance.probe"] == "shared", "Only remaining rock sections wear the shared pickaxe; its metadata survives.", report);
                    Expect(UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length <= renderers && UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Length == heightmaps, "Distant boulder clearance creates no rendering or terrain meshes.", report);
                }
                finally { player.transform.position = old; }
                // Waits one second before checking that the boulder is gone from world data.
                yield return new WaitForSeconds(1);
                Expect(BackgroundTimber.Resolve(source.Key) == null, "Cleared stone boulder is removed from native world data.", report);
                System.IO.File.AppendAllText(report, "BOULDER_CLEARANCE_PASSED\n");
            }
            finally { if (test) ZNetScene.instance.Destroy(test); }
        }
        /// <summary>
        /// Appends a PASS or FAIL line for the reason and throws on FAIL, so later steps never run
        /// after a failure.
        /// </summary>
        static void Expect(bool ok, string reason, string report) { System.IO.File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + reason + "\n"); if (!ok) throw new Exception(reason); }
        /// <summary>
        /// Sets the first dead sections to zero health and the rest to 100; MineRock5 keeps a
        /// base64 package of the section count followed by each section's health, and other rocks
        /// keep one float key per section.
        /// </summary>
        static void MineSections(int dead, Component rock, ZDO data, int parts)
        {
            if (rock is MineRock5)
            {
                var package = new ZPackage(); package.Write(parts);
                for (int i = 0; i < parts; i++) package.Write(i < dead ? 0f : 100f);
                data.Set(ZDOVars.s_health, Convert.ToBase64String(package.GetArray()));
            }
            else for (int i = 0; i < parts; i++) data.Set("Health" + i, i < dead ? 0f : 100f);
        }
    }
}

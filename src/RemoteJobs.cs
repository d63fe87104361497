/*
 * Simulates board-request work for household members whose bodies are not loaded, acting on saved
 * world object data. The tasks are gathering, harvesting, chopping, gold work, mining, repair,
 * refuelling, cooking and planting. Tick picks one employed and one other resident per second,
 * round-robin. Process either re-surveys a loaded actor into a serialized RemoteJob, or reads the
 * saved job, banks daytime labor seconds and calls Step. Step settles owed pay, meals and tool
 * upkeep before dispatching the task. Every action ends in Store, which records a blocker, or
 * Commit, which hands a wallet snapshot and world patches to RemoteTransactions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ZalvaTor
{
    internal static class RemoteJobs
    {
        /// <summary>
        /// Time.time threshold that limits Tick to one pass per real second.
        /// </summary>
        private static float next;
        /// <summary>
        /// Round-robin index into the non-employed list built each Tick; it wraps to zero when the
        /// list has shrunk below it.
        /// </summary>
        private static int cursor;
        /// <summary>
        /// Round-robin index into the employed list, kept apart from cursor so people with work and
        /// without work advance independently.
        /// </summary>
        private static int activeCursor;
        /// <summary>
        /// Raised after a mine section's health reaches zero and its commit has been issued, with
        /// the person, the finished source and the loot rolled for it.
        /// </summary>
        internal static Action<Person, RemoteJobSource, List<PackItem>> MineSectionCommitted;
        private static DynastyPlugin Plugin => DynastyPlugin.Instance;

        /// <summary>
        /// Has two phases. If the pack already holds the meal tagged for this request, it is
        /// carried to the delivery chest and paid. Otherwise the oven slot is advanced by elapsed
        /// world time, and a finished meal is moved into the pack when it fits.
        /// </summary>
        private static void Cook(Person p, RemoteJob r, VillageRequest q, Inventory cargo, Inventory personal, List<GearSlot> gear)
        {
            // The target is re-resolved every step so that any change since the survey is caught
            // before the oven is touched.
            ZDO z = BackgroundTimber.Resolve(r.Target);
            CookingStation oven = z == null ? null : ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<CookingStation>();
            // Requires an unchanged oven: same prefab, position within 0.01, rotation within 0.01
            // degrees, creator, and home-fixture tag matching the request target. No foreign ward
            // may cover it, and the request must be for exactly one meal.
            if (!r.OvenSurveyed || z == null || !oven || !RemoteOvens.Supported(oven) || q.Quantity != 1 || z.GetPrefab() != r.TargetPrefab || Vector3.Distance(z.GetPosition(), r.TargetPosition) > .01f || Quaternion.Angle(z.GetRotation(), r.TargetRotation) > .01f || z.GetLong("creator", 0) != r.TargetCreator || z.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Target.Key || !Access(z, r.Creator))
            { Store(p, r, q, "My surveyed native oven changed or needs inspection"); return; }
            // Only a meal carrying this request's id under "dynasties.board.output" counts, so an
            // identical meal the person owns is never delivered as the job's output.
            ItemDrop.ItemData cooked = cargo.GetAllItems().FirstOrDefault(i => FamilyGear.PrefabName(i) == q.Item && i.m_customData.TryGetValue("dynasties.board.output", out string owner) && owner == q.Id);
            if (cooked != null)
            {
                // Carrying costs the distance to the delivery point, but never less than 2 labor
                // seconds.
                double walk = Math.Max(2, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), r.Delivery));
                // working is true, so banked labor is kept and keeps growing until the trip is
                // affordable.
                if (r.Labor < walk) { Store(p, r, q, "Bringing the actual oven meal to its funded delivery chest", true); return; }
                Inventory chest = RemoteCottages.Container(BackgroundTimber.Resolve(r.Chest), r.Width, r.Height);
                // A single copy is delivered, with the job tag removed so it arrives as an
                // ordinary meal.
                ItemDrop.ItemData delivered = cooked.Clone(); delivered.m_stack = 1; delivered.m_customData.Remove("dynasties.board.output");
                if (NativePropertyTransfer.Room(chest, delivered) < 1) { Store(p, r, q, "The oven meal's delivery chest needs room"); return; }
                // Room has already reported space for one, so any other insert result is treated
                // as an inconsistency and aborts the step before Commit.
                if (NativePropertyTransfer.Insert(chest, delivered) != 1) throw new InvalidOperationException("Native cooked delivery capacity changed");
                cargo.RemoveItem(cooked, 1);
                // Delivery and payment are applied to a copy; the live request is only replaced
                // through Commit.
                VillageRequest advanced = Copy(q); advanced.RecordDelivery(p.Id, 1); Pay(advanced, personal);
                r.Labor = RemoteLaborRules.Spend(r.Labor, walk); r.Status = "Delivered the real native oven meal and earned its reserved payment";
                Commit(p, r, q, advanced, cargo, personal, gear, new List<RemotePatch> { Patch(r.Chest, "items", RemoteCottages.Items(chest)) }, r.Delivery); return;
            }
            // The parsed oven state is both edited and serialized as the patch's before value.
            RemoteOvenState state = RemoteOvens.Parse(RemoteTransactions.Json(RemoteOvens.Read(z, oven)), oven);
            // Single must find exactly one slot reserved for this request and report its index;
            // anything else blocks the job.
            if (!RemoteOvens.Single(state, q, out int index)) { Store(p, r, q, "Remote oven care needs one reserved input and no other users; inspect the kitchen"); return; }
            RemoteOvenSlot slot = state.Slots[index];
            // The recipe must turn some input into the requested item, and the slot must hold
            // either that raw input or the finished output.
            CookingStation.ItemConversion recipe = oven.m_conversion.FirstOrDefault(c => c.m_from && c.m_to && c.m_to.name == q.Item && (slot.Item == c.m_from.name || slot.Item == c.m_to.name));
            // Status 2 is the burned state, since slot.Item becomes the overcooked prefab for it
            // below.
            if (recipe == null || slot.Status == 2) { Store(p, r, q, "The native oven meal burned or its reserved input changed; inspect the kitchen"); return; }
            // Standing within one metre of the work point is free, and a fixed 2 seconds is added
            // for the work itself; 11 m costs 12 labor seconds.
            double close = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), r.TargetPoint) - 1) + 2;
            if (r.Labor < close) { Store(p, r, q, "Walking to tend my reserved native oven meal", true); return; }
            // World time in 100-nanosecond ticks, the same unit as state.Clock.
            long now = ZNet.instance.GetTime().Ticks;
            // An oven clock later than world time would make elapsed time negative, so the job
            // stops instead of advancing.
            if (state.Clock > now) { Store(p, r, q, "The native oven clock is ahead of the world; inspect the kitchen"); return; }
            string before = RemoteTransactions.Json(state);
            // Tick difference divided by 1e7 gives seconds; 300,000,000 ticks is 30 seconds.
            float elapsed = (float)((now - state.Clock) / 1e7);
            // Advance returns the new fuel, cook time and status as a tuple, which the next line
            // unpacks back into the state.
            var advance = RemoteOvenRules.Advance(state.Fuel, slot.Time, slot.Status, elapsed, oven.m_secPerFuel, recipe.m_cookTime, oven.m_canOvercookItems);
            state.Fuel = advance.Item1; state.Clock = now; slot.Time = advance.Item2; slot.Status = advance.Item3;
            // Status maps to the slot's prefab: 2 to the overcooked item, 1 to the recipe output,
            // and anything else to the raw input.
            slot.Item = slot.Status == 2 ? oven.m_overCookedItem.name : slot.Status == 1 ? recipe.m_to.name : recipe.m_from.name;
            bool collected = false;
            if (slot.Status == 1)
            {
                // A finished meal is built fresh and tagged with the request id, so that Cook's
                // delivery phase can find it next step.
                ItemDrop.ItemData output = FamilyGear.Build(new PackItem { Prefab = q.Item, Stack = 1 });
                if (output == null) { Store(p, r, q, "The native cooked recipe output is unavailable"); return; }
                output.m_cheated = slot.Cheated; output.m_customData["dynasties.board.output"] = q.Id;
                // When the meal does not fit by slot room or by total weight, the slot stays
                // cooked in the oven state. The advanced clock and fuel are still committed.
                if (NativePropertyTransfer.Room(cargo, output) >= 1 && cargo.GetTotalWeight() + personal.GetTotalWeight() + output.GetWeight(-1) <= r.Capacity)
                {
                    if (NativePropertyTransfer.Insert(cargo, output) != 1) throw new InvalidOperationException("Native oven output capacity changed");
                    // Emptying the slot releases its reservation once the meal is in the pack.
                    slot.Item = ""; slot.Reservation = ""; slot.Time = 0f; slot.Status = 0; slot.Cheated = false;
                    collected = true;
                }
            }
            r.Labor = RemoteLaborRules.Spend(r.Labor, close);
            // The status is chosen in this order: collected, then burned, then out of fuel, then
            // still cooking.
            r.Status = collected ? "Collected the actual reserved native oven meal" : slot.Status == 2 ? "The reserved oven meal burned; inspect the kitchen" : state.Fuel <= 0f ? "The native oven needs real fuel before cooking can continue" : "Tending one reserved meal using actual native oven time and fuel";
            // The patch carries the oven state before and after, both as JSON; Commit only runs a
            // world transaction when these differ.
            Commit(p, r, q, Copy(q), cargo, personal, gear, new List<RemotePatch> { new RemotePatch { Key = r.Target, Prefab = r.TargetPrefab, Field = "oven", Before = before, After = RemoteTransactions.Json(state) } }, r.TargetPoint);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        private static bool Point(Vector3 p) => Finite(p.x) && Finite(p.y) && Finite(p.z);
        /// <summary>
        /// Accepts exactly 32 hexadecimal characters. An empty string fails, so optional keys such
        /// as Target are tested for emptiness separately before calling this.
        /// </summary>
        private static bool Key(string s) => s != null && s.Length == 32 && s.All(Uri.IsHexDigit);
        /// <summary>
        /// Shape check for a saved or surveyed job. Any violation throws, which leaves the stored
        /// JSON untouched for the caller to report.
        /// </summary>
        internal static void Validate(RemoteJob r, string person)
        {
            // Bounds: version 1, own worker, 1–32 wide and high, positive capacity, at most 8
            // workshops, 32 pantries, 128 protected and 64 sources. Source keys are unique and
            // kinds come from the fixed five. Rotations are unit quaternions for oven and plant
            // jobs. Null sources are rejected before keys are read.
            if (r == null || r.Version != 1 || r.Worker != person || !Key(r.Request) || !Key(r.Board) || !Key(r.Chest) || r.Width < 1 || r.Width > 32 || r.Height < 1 || r.Height > 32 || !Finite(r.Capacity) || r.Capacity <= 0 || !Point(r.Delivery) || !Point(r.BoardPoint) || r.Workshops == null || r.Workshops.Count > 8 || r.Workshops.Any(w => !WorkshopShape(w)) || (r.OvenSurveyed || r.Plant != null) && (!Finite(r.TargetRotation.x) || !Finite(r.TargetRotation.y) || !Finite(r.TargetRotation.z) || !Finite(r.TargetRotation.w) || Math.Abs(Quaternion.Dot(r.TargetRotation, r.TargetRotation) - 1f) > 0.001f) || r.Target == null || r.Target != "" && (!Key(r.Target) || !Point(r.TargetPoint) || !Point(r.TargetPosition)) || r.Pantries == null || r.Pantries.Count > 32 || r.Pantries.Any(c => c == null || !Key(c.Key) || !Key(c.Home) || c.Width < 1 || c.Width > 32 || c.Height < 1 || c.Height > 32 || !Point(c.Point)) || r.Protected == null || r.Protected.Count > 128 || r.Protected.Any(i => i == null || i.Stack < 1) || r.Status == null || r.Status.Length > 1024 || double.IsNaN(r.LastTick) || double.IsInfinity(r.LastTick) || r.LastTick < 0 || double.IsNaN(r.Labor) || double.IsInfinity(r.Labor) || r.Labor < -.000001 || r.Sources == null || r.Sources.Count > 64 || r.Sources.Any(s => s == null) || r.Sources.Select(s => s.Key).Distinct().Count() != r.Sources.Count || r.Sources.Any(s => s == null || !Key(s.Key) || !Point(s.Position) || !Point(s.Point) || !Finite(s.Respawn) || s.Respawn < 0 || !new[] { "Gather", "Harvest", "Chop", "GoldMine", "Mine" }.Contains(s.Kind) || ((s.Kind == "Chop" || s.Kind == "Mine") && !Key(s.Marker)) || (s.Kind == "Mine" && !RemoteMining.Shape(s.Mine))))
                throw new InvalidOperationException("Invalid saved remote contract; property preserved");
            // Plant plans carry their own rules and are checked only when present.
            if (r.Plant != null) RemotePlanting.Validate(r.Plant);
        }

        /// <summary>
        /// Returns null when no job is stored. Otherwise it deserializes with a depth limit of 16
        /// and no embedded type names, validates, and normalizes labor.
        /// </summary>
        internal static RemoteJob Read(Person p)
        {
            if (p.RemoteJobState == "") return null;
            // A stored "null" deserializes to null and is then rejected by Validate, because
            // Validate throws on a null job.
            RemoteJob r = JsonConvert.DeserializeObject<RemoteJob>(p.RemoteJobState, new JsonSerializerSettings { MaxDepth = 16, TypeNameHandling = TypeNameHandling.None });
            Validate(r, p.Id);
            r.Labor = RemoteLaborRules.Normalize(r.Labor);
            return r;
        }
        /// <summary>
        /// True when the key resolves and the scene holds a live instance. Remote work skips such
        /// objects and leaves them to the live game.
        /// </summary>
        private static bool Loaded(string key) => BackgroundTimber.Resolve(key) is { } z && ZNetScene.instance.FindInstance(z.m_uid);
        /// <summary>
        /// Keeps a loaded actor's saved job in step with its active request. Returns true only when
        /// RemoteJobState was changed and needs persisting.
        /// </summary>
        internal static bool Capture(FamilyActor actor, bool refresh = false)
        {
            Person p = actor.Person;
            VillageRequest q = VillageRequestRuntime.Active(actor);
            if (q == null)
            {
                // With no active request, a leftover job is cleared; the true return makes Process
                // persist the change.
                if (p.RemoteJobState != "") { p.RemoteJobState = ""; return true; }
                return false;
            }
            RemoteJob old = Read(p);
            // A plant job that already recorded a planting is never re-surveyed, so its Planted
            // marker survives.
            if (old?.Request == q.Id && old.Plant?.Planted != "" && old.Plant?.Planted != null) return false;
            // Re-surveys the same request at most once per 15 played seconds unless refresh is
            // set.
            if (!refresh && old?.Request == q.Id && Plugin.Family.PlayedSeconds - old.LastTick < 15) return false;
            // A failed survey keeps whatever job was stored before.
            RemoteJob job = Survey(actor, q);
            if (job == null) return false;
            p.RemoteJobState = RemoteTransactions.Json(job);
            return true;
        }
        /// <summary>
        /// Builds a fresh job from the live scene: chest and board identities, delivery and board
        /// points, target identity, protected cargo, pantries and workshops, and up to 64 supply
        /// sources for delivery. Returns null when any requirement fails. With facilities false,
        /// Pantries and Workshops keep the values a new RemoteJob starts with.
        /// </summary>
        internal static RemoteJob Survey(FamilyActor actor, VillageRequest q, bool facilities = true)
        {
            // Only delivery, repair, refuel, cook and plant tasks qualify, and hunting-loot
            // requests are excluded. The actor must be an adult with a pack and local authority,
            // on Home order, working, able to socialize, and not building or recovering.
            if (q.HuntLoot || q.Task != "Delivery" && q.Task != "Repair" && q.Task != "Refuel" && q.Task != "Cook" && q.Task != "Plant" || !actor.Pack || !actor.LocalAuthority || actor.Person.Age < 18f || actor.Person.Order != "Home" || !actor.Person.Works || actor.Person.BuildingHome || actor.Person.HomeSite != null || actor.Recovering || !actor.Brain.CanSocialize) return null;
            // The previous job is read only for accepted requests, where its protected list may
            // need carrying forward.
            Person p = actor.Person; RemoteJob old = q.State == "Accepted" ? Read(p) : null; Container chest = VillageRequestRuntime.Chest(q); SettlementBoard board = VillageRequestRuntime.Board(q.Board);
            // A walkable route from the actor to the chest's container point is required, because
            // remote delivery assumes that trip.
            if (!chest || !board || !CottageRequests.Chest(q, chest) || !Cottage.WalkRoute(actor.transform.position, FamilyHome.ContainerPoint(chest, actor.transform.position))) return null;
            // Pack, personal items and gear are written back to the Person before p.Pack is read
            // below.
            actor.SavePack(); actor.SavePersonal(); FamilyGear.Capture(actor); if (q.State == "Accepted") q.RememberCargo(p.Id, p.Pack);
            RemoteJob r = new RemoteJob
            {
                Worker = p.Id,
                Request = q.Id,
                Board = BackgroundTimber.Identify(board.GetComponent<ZNetView>().GetZDO()),
                Chest = BackgroundTimber.Identify(chest.GetComponent<ZNetView>().GetZDO()),
                Width = chest.GetInventory().GetWidth(),
                Height = chest.GetInventory().GetHeight(),
                Delivery = FamilyHome.ContainerPoint(chest, actor.transform.position),
                Creator = Player.m_localPlayer.GetPlayerID(),
                Capacity = actor.Capacity,
                LastTick = Plugin.Family.PlayedSeconds
            };
            // The board standing point is searched within 2.5 of the board.
            Vector3? boardPoint = ToolMaintenance.Point(board, 2.5f, actor.transform.position);
            // Open requests need a real board point. Accepted ones fall back to the delivery
            // point.
            if (q.State == "Open" && boardPoint == null) return null; r.BoardPoint = boardPoint ?? r.Delivery;
            // Protected cargo is taken, in order, from the recorded list, the previous job's list
            // for this request, or the request's own non-empty list. If none applies, it is
            // rebuilt from the pack.
            if (q.ProtectionRecorded) r.Protected = q.ProtectedItems;
            else if (old?.Request == q.Id) r.Protected = old.Protected;
            else if (q.ProtectedItems.Count > 0) r.Protected = q.ProtectedItems;
            else
            {
                // Claims up to ProtectedCargo units of the requested prefab, pile by pile. With 5
                // to protect and piles of 3 and 4, it saves 3 and then 2.
                int left = q.ProtectedCargo;
                foreach (ItemDrop.ItemData item in actor.Pack.GetInventory().GetAllItems().Where(i => FamilyGear.PrefabName(i) == q.Item))
                {
                    ItemDrop.ItemData x = item.Clone(); x.m_stack = Math.Min(left, item.m_stack);
                    // Zero-size clones are not saved. When ProtectedCargo is 0, the first pile
                    // adds nothing and the loop stops.
                    if (x.m_stack > 0) r.Protected.Add(FamilyGear.SaveCargo(x)); left -= x.m_stack;
                    if (left == 0) break;
                }
            }
            if (q.Task == "Repair" || q.Task == "Refuel" || q.Task == "Cook" || q.Task == "Plant")
            {
                UnityEngine.Component target = BoardJobs.Target(q);
                // The target must be the component type its task works on: a building piece,
                // cooking station, farm marker or fireplace. It must be player-placed, allowed by
                // village piece access and outside any ward that denies access.
                if ((q.Task == "Repair" ? !(target is WearNTear) : q.Task == "Cook" ? !(target is CookingStation) : q.Task == "Plant" ? !(target is FarmMarker) : !(target is Fireplace)) || !target.GetComponent<Piece>().IsPlacedByPlayer() || !VillagePieceAccess.Allows(target) || !PrivateArea.CheckAccess(target.transform.position, 0f, false, false)) return null;
                r.TargetPoint = BoardJobs.WorkPoint(q, actor.transform.position);
                if (!Cottage.WalkRoute(actor.transform.position, r.TargetPoint)) return null;
                // Identity, prefab, creator and position are recorded so each later step can
                // detect a moved or replaced target.
                ZDO data = target.GetComponent<ZNetView>().GetZDO(); r.Target = BackgroundTimber.Identify(data); r.TargetPrefab = data.GetPrefab();
                r.TargetCreator = data.GetLong("creator", 0); r.TargetPosition = data.GetPosition();
                if (q.Task == "Plant")
                {
                    r.Plant = RemotePlanting.Survey(actor, q, (FarmMarker)target);
                    if (r.Plant == null) return null;
                    // Planting works at the planned spot rather than the generic work point.
                    r.TargetPoint = r.Plant.Point;
                    // Only plant and oven jobs record a rotation, matching Validate's rotation
                    // check for those two cases.
                    r.TargetRotation = data.GetRotation();
                }
                if (q.Task == "Cook")
                {
                    CookingStation s = (CookingStation)target;
                    // Cooking is surveyed only for accepted single-meal requests at a supported
                    // oven.
                    if (q.State != "Accepted" || q.Quantity != 1 || !RemoteOvens.Supported(s)) return null;
                    RemoteOvenState state = RemoteOvens.Read(data, s);
                    int index;
                    // Either a tagged finished meal already in the pack or exactly one reserved
                    // oven slot lets the job proceed.
                    if (!p.Pack.Any(i => { ItemDrop.ItemData d = FamilyGear.Build(i); return d != null && d.m_customData.TryGetValue("dynasties.board.output", out string owner) && owner == q.Id && FamilyGear.PrefabName(d) == q.Item; }) && !RemoteOvens.Single(state, q, out index)) return null;
                    r.OvenSurveyed = true; r.TargetRotation = data.GetRotation();
                }
                if (target is Fireplace fireplace)
                {
                    // A fire is usable remotely only when it stands more than 3 above water level.
                    r.FireDry = target.transform.position.y > ZoneSystem.instance.m_waterLevel + 3f;
                    // Fires with infinite fuel, no burn rate, or a fuel item other than the
                    // requested one are refused.
                    if (!r.FireDry || fireplace.m_infiniteFuel || fireplace.m_secPerFuel <= 0 || !fireplace.m_fuelItem || fireplace.m_fuelItem.name != q.Item) return null;
                }
            }
            if (facilities) { RemoteCarePlan care = RemoteCare.Capture(actor); r.Pantries = care.Pantries; r.Workshops = care.Workshops; }
            // Keys already visited; the readiness search skips them, so each call can return a new
            // source.
            HashSet<string> excluded = new();
            // The Stonecutter role first queries with its first boolean set and falls back to the
            // general query when that finds nothing.
            bool NextSource(out UnityEngine.Component found, out string foundKind)
            {
                string role = RequestEmployment.Role(q.Item);
                if (role == "Stonecutter" && RequestReadiness.Source(actor, q, out found, out foundKind, role, null, excluded, true, false)) return true;
                return RequestReadiness.Source(actor, q, out found, out foundKind, role, null, excluded, false, false);
            }
            // Collects sources only for delivery tasks, stopping at 64, when the search fails, or
            // when it returns a destroyed object.
            while (q.Task == "Delivery" && r.Sources.Count < 64 && NextSource(out UnityEngine.Component target, out string kind) && target)
            {
                // A repeated key ends the loop rather than skipping, because the search returning
                // a seen object means it has nothing new.
                ZNetView view = target.GetComponentInParent<ZNetView>(); if (!view || !view.IsValid()) break; string key = BackgroundTimber.Identify(view.GetZDO()); if (!excluded.Add(key)) break;
                // Unsupported kinds are dropped, but their key stays excluded so the search moves
                // past them.
                if (kind != "Gather" && kind != "Harvest" && kind != "Chop" && kind != "GoldMine" && kind != "Mine") continue;
                // Chop and GoldMine sources get a computed standing point. Other kinds use the
                // object's own position.
                RemoteJobSource s = new RemoteJobSource { Key = key, Kind = kind, Prefab = view.GetZDO().GetPrefab(), Position = view.transform.position, Point = kind == "Chop" ? FamilyWoodcutting.WorkPoint(target, actor.transform.position) : kind == "GoldMine" ? ((GoldRock)target).WorkPoint(actor.transform.position) : target.transform.position };
                if (kind == "Mine")
                {
                    Collider collider = target as Collider; if (collider == null) continue;
                    // Mining sources need a collider and a section proof from
                    // RemoteMining.Capture; otherwise they are skipped.
                    if (!RemoteMining.Capture(actor, collider, s)) continue;
                }
                // Pickable yield and respawn minutes are recorded so SourceKnown can reject a
                // changed plant later.
                if (target is Pickable pickable) { s.Amount = pickable.m_amount; s.Respawn = pickable.m_respawnTimeMinutes; }
                if (kind == "Chop")
                {
                    // A tree needs an active logging marker within 20. Trees flagged as planted
                    // also need a marker that allows planted trees.
                    LoggingMarker marker = SceneIndex.Get<LoggingMarker>().Where(m => m && m.Active && Vector3.Distance(m.transform.position, target.transform.position) <= 20f && (m.AllowPlanted || !view.GetZDO().GetBool("dynasties.tree.planted", false))).FirstOrDefault();
                    if (!marker) continue; s.Marker = BackgroundTimber.Identify(marker.GetComponent<ZNetView>().GetZDO());
                    // The required tool tier is compared with the axe's tier when chopping and
                    // counting supply.
                    s.Tier = CottageClearance.Tier(target);
                }
                r.Sources.Add(s);
            }
            return r;
        }
        /// <summary>
        /// Records a blocked step. Banked labor is discarded unless working is set, which marks a
        /// wait for enough labor. The status doubles as the request's Blocker, and the job is
        /// saved.
        /// </summary>
        private static void Store(Person p, RemoteJob r, VillageRequest q, string status, bool working = false)
        { if (!working) r.Labor = 0; r.Status = status; q.Blocker = status; p.RemoteJobState = RemoteTransactions.Json(r); Plugin.RequestPersist(); }
        /// <summary>
        /// Scans ZDOs in the target's zone and its neighbours. Access is denied when any enabled
        /// ward from another creator covers the point. Wards without an enabled flag count as
        /// enabled, and the creator's own wards never block.
        /// </summary>
        internal static bool Access(ZDO data, long creator)
        {
            List<ZDO> nearby = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(data.GetPosition()), new SimulationDistance(1, 0, true), nearby, null);
            return !nearby.Any(d => ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<PrivateArea>() is { } area && d.GetBool("enabled", true) && d.GetLong("creator", 0) != creator && Vector3.Distance(d.GetPosition(), data.GetPosition()) < area.m_radius);
        }
        /// <summary>
        /// Builds a world patch whose Before is read from the current world value. Prefab is 0 when
        /// the key no longer resolves.
        /// </summary>
        private static RemotePatch Patch(string key, string field, string after) { RemotePatch p = new RemotePatch { Key = key, Field = field, After = after }; p.Prefab = BackgroundTimber.Resolve(key)?.GetPrefab() ?? 0; p.Before = RemoteTransactions.Read(p); return p; }
        /// <summary>
        /// Runs at most once per second, only in single-player play and while unpaused. Each pass
        /// handles one employed resident and one other resident; with 3 employed, each gets a step
        /// every 3 seconds.
        /// </summary>
        internal static void Tick()
        {
            if (!Plugin.CanPlay || Plugin.Network.Networked || Plugin.Family == null || Game.IsPaused() || Time.time < next) return; next = Time.time + 1;
            // While a board transfer still needs recovery, all remote work waits.
            if (!BoardTransferRecovery.Recover()) return;
            // Only residents on the home island (empty IslandId) aged 3 or more are considered.
            Person[] all = Plugin.Family.Residents.Where(p => p.IslandId == "" && p.Age >= 3).ToArray();
            Person[] active = all.Where(Employed).ToArray();
            // Non-employed residents are included when they hold saved job or offer state, or when
            // they are loaded actors on Home order.
            Person[] others = all.Where(p => !Employed(p) && (p.RemoteJobState != "" || p.RemoteOffersState != "" || p.Order == "Home" && Plugin.Actors.ContainsKey(p.Id))).ToArray();
            if (active.Length != 0) { if (activeCursor >= active.Length) activeCursor = 0; Process(active[activeCursor++]); }
            if (others.Length != 0) { if (cursor >= others.Length) cursor = 0; Process(others[cursor++]); }
        }
        private static void Process(Person p)
        {
            try
            {
                // A loaded actor is never simulated; its state is only re-captured from the live
                // scene.
                if (Plugin.Actors.TryGetValue(p.Id, out FamilyActor loaded) && loaded)
                {
                    RemoteOffers.OnLoaded(p);
                    if (Capture(loaded)) Plugin.Persist();
                    RemoteOffers.Capture(loaded);
                    return;
                }
                // A successful payment collection uses up this person's turn.
                if (CollectDue(p)) return;
                RemoteJob r = Read(p);
                if (r == null) { RemoteOffers.Tick(p); return; }
                // The request must still exist and still name this person as worker.
                VillageRequest q = Plugin.Family.Requests.FirstOrDefault(q => q.Id == r.Request && q.Worker == p.Id);
                double played = Plugin.Family.PlayedSeconds;
                // The job is discarded once the request is neither accepted nor owes pay.
                if (q == null || q.State != "Accepted" && q.Earned <= q.Paid) { p.RemoteJobState = ""; Plugin.Persist(); return; }
                // Owed pay is settled even for people who could not work now. No labor is granted
                // for it.
                if (q.Earned > q.Paid) { r.Labor = 0; r.LastTick = played; Step(p, r, q); return; }
                // Work pauses when the person cannot work: wrong age or order, building, arriving,
                // recovering, or under half health. It also pauses while the chest, board or
                // target is loaded, leaving it to the live game. Labor resets so the paused time
                // is not banked.
                if (!p.Works || p.Age < 18f || p.Age >= Plugin.ElderAge.Value || p.Order != "Home" || p.BuildingHome || p.HomeSite != null || p.ArrivalPending || p.RecoverySeconds > 0f || p.HealthFraction < .5f || Loaded(r.Chest) || Loaded(r.Board) || r.Target != "" && Loaded(r.Target))
                { r.Labor = 0; r.LastTick = played; p.RemoteJobState = RemoteTransactions.Json(r); Plugin.Persist(); return; }
                // Labor grows by played seconds only in daytime and is capped at 600. With labor
                // 590 and 60 seconds elapsed, it becomes 600.
                if (!EnvMan.IsNight()) r.Labor = Math.Min(600, r.Labor + Math.Max(0, played - r.LastTick));
                // LastTick advances even at night, so night time is never banked later.
                r.LastTick = played; r.Capacity = FamilyState.Capacity(p, Plugin.CarryCapacity.Value, Plugin.ElderAge.Value, Plugin.MaxAge.Value);
                Step(p, r, q);
            }
            catch (Exception ex) { Plugin.LoggerForIslands($"Remote paid work {p.Name}: {ex.Message}"); }
        }
        /// <summary>
        /// One pickaxe strike on one remembered rock section. When the strike would break the
        /// section, every possible drop must fit first, and the rolled loot goes into a copy of the
        /// pack.
        /// </summary>
        private static void Mine(Person p, RemoteJob r, VillageRequest q, RemoteJobSource source, ZDO data, Inventory cargo, Inventory personal, List<GearSlot> gear)
        {
            // The section proof, marker and creator must still match before any strike.
            if (!RemoteMining.Valid(source, data, q.Item, r.Creator)) { Store(p, r, q, "The surveyed native mining section or marker needs inspection"); return; }
            RemoteMineProof proof = source.Mine; MineRock prefab = ZNetScene.instance.GetPrefab(source.Prefab).GetComponent<MineRock>();
            // The pickaxe must be owned, working, and at least the tier recorded for the source.
            var toolItem = Tool(personal, gear, Skills.SkillType.Pickaxes); if (toolItem.Item1 == null || toolItem.Item1.m_shared.m_toolTier < source.Tier) { Store(p, r, q, "I need my own working Pickaxe of the native rock's required tier"); return; }
            // An empty reason means mining at this point is allowed.
            string reason = RemoteMining.Protected(source.Point); if (reason != "") { Store(p, r, q, reason); return; }
            // Section health is stored per part under "Health" plus the part number, falling back
            // to the proof's default.
            float health = data.GetFloat("Health" + proof.Part, proof.DefaultHealth); if (!Finite(health) || health <= 0) { Store(p, r, q, "This surveyed native rock section is already exhausted"); return; }
            // The strike carries only pickaxe damage and the tool tier, reduced by the rock
            // prefab's damage modifiers.
            HitData hit = new HitData { m_toolTier = (short)toolItem.Item1.m_shared.m_toolTier }; hit.m_damage.m_pickaxe = toolItem.Item1.GetDamage().m_pickaxe; hit.ApplyResistance(prefab.m_damageModifiers, out _);
            float damage = hit.GetTotalDamage(); float after;
            // Hit's invalid-operation errors become the blocker text instead of aborting the tick.
            try { after = RemoteMiningRules.Hit(health, damage, RemoteMining.Living(data, proof), true); } catch (InvalidOperationException ex) { Store(p, r, q, ex.Message); return; }
            double walk = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), source.Point) - 1f) + 2;
            if (r.Labor < walk) { Store(p, r, q, "Walking to and striking the surveyed finite native rock section", true); return; }
            var extracted = new List<PackItem>();
            // A separate copy of the pack receives loot, so the real cargo is untouched if a later
            // check throws.
            Inventory nextPack = RemoteCottages.Inventory(RemoteCottages.Save(cargo), cargo.GetWidth(), cargo.GetHeight());
            if (after <= 0f)
            {
                // The trial pack holds the worst case: the bound for every drop entry is inserted
                // together, and all of it must fit by room and weight.
                var trial = RemoteCottages.Inventory(RemoteCottages.Save(cargo), cargo.GetWidth(), cargo.GetHeight());
                foreach (DropTable.DropData drop in prefab.m_dropItems.m_drops)
                {
                    // Bad drop-table numbers make LootBound throw; the message becomes the
                    // blocker.
                    int amount; try { amount = RemoteMiningRules.LootBound(prefab.m_dropItems.m_dropMax, drop.m_stackMax, Game.m_resourceRate); } catch (InvalidOperationException ex) { Store(p, r, q, ex.Message); return; }
                    ItemDrop.ItemData item = FamilyGear.Build(new PackItem { Prefab = drop.m_item.name, Stack = amount });
                    if (item != null) { item.m_worldLevel = (byte)Game.m_worldLevel; item.m_cheated = false; }
                    if (item == null || NativePropertyTransfer.Insert(trial, item) != amount || trial.GetTotalWeight() + personal.GetTotalWeight() > r.Capacity) { Store(p, r, q, "I need enough native pack space and weight for all finite mining loot before breaking the section"); return; }
                }
                // The real roll is limited to 256 items, each inserted singly below.
                var drops = prefab.m_dropItems.GetDropList(); if (drops.Count > 256) throw new InvalidOperationException("Native mining loot exceeds bounded section output");
                foreach (var drop in drops)
                {
                    ItemDrop.ItemData item = FamilyGear.Build(new PackItem { Prefab = drop.name, Stack = 1 }) ?? throw new InvalidOperationException("Native mining output prefab is unavailable");
                    item.m_worldLevel = (byte)Game.m_worldLevel; item.m_cheated = false; extracted.Add(FamilyGear.SaveCargo(item));
                    // Rolled loot exceeding the bound that was just checked throws, which aborts
                    // the step before Commit.
                    if (NativePropertyTransfer.Insert(nextPack, item) != 1 || nextPack.GetTotalWeight() + personal.GetTotalWeight() > r.Capacity) throw new InvalidOperationException("Native mining loot exceeded its checked capacity bound");
                }
            }
            // Pickaxe wear is its durability drain scaled by the world durability rate. A negative
            // or non-finite value throws.
            float durabilityUse = toolItem.Item1.m_shared.m_useDurabilityDrain * Game.m_durabilityRate; if (!Finite(durabilityUse) || durabilityUse < 0) throw new InvalidOperationException("Invalid native Pickaxe wear");
            Wear(toolItem, durabilityUse); r.Labor = RemoteLaborRules.Spend(r.Labor, walk);
            r.Status = after <= 0 ? "Extracted one finite native rock section using its actual native drop table" : "Struck the surveyed native rock section with my owned Pickaxe";
            // The whole rock is removed only when its prefab is removed on destruction and every
            // section's health is at or below zero.
            RemoteMineState result = RemoteMining.ReadEffect(data, prefab); result.Health[proof.Part] = after; bool removal = prefab.m_removeWhenDestroyed && result.Health.All(value => value <= 0);
            // The patch records the new section health, or "absent" for removal, along with the
            // part and damage dealt.
            RemotePatch health_patch = Patch(source.Key, "mine", removal ? "absent" : RemoteTransactions.Json(result)); health_patch.Part = proof.Part;
            health_patch.Floats["mine.damage"] = damage;
            // A broken section will not be struck again.
            if (after <= 0) r.Sources.Remove(source);
            Commit(p, r, q, Copy(q), nextPack, personal, gear, new List<RemotePatch> { health_patch }, source.Point);
            // Raised only after Commit has been called, with the loot list built during the roll.
            if (after <= 0) MineSectionCommitted?.Invoke(p, source, extracted);
        }
        /// <summary>
        /// Checks that a remembered source still matches its world object: same prefab and position
        /// (0.5 tolerance for Gather, 0.01 otherwise), plus kind-specific checks.
        /// </summary>
        internal static bool SourceKnown(RemoteJobSource source, ZDO data, string item)
        {
            if (data.GetPrefab() != source.Prefab || Vector3.Distance(data.GetPosition(), source.Position) > (source.Kind == "Gather" ? .5f : .01f)) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(source.Prefab);
            if (!prefab) return false;
            // A dropped item counts only if its prefab is the requested item itself.
            if (source.Kind == "Gather") return prefab.GetComponent<ItemDrop>() && prefab.name == item;
            // Plant yield and respawn must equal what the survey recorded.
            if (source.Kind == "Harvest") { Pickable p = prefab.GetComponent<Pickable>(); return p != null && p.m_itemPrefab && p.m_itemPrefab.name == item && p.m_amount == source.Amount && Math.Abs(p.m_respawnTimeMinutes - source.Respawn) < .001; }
            // Gold work yields only Coins.
            if (source.Kind == "GoldMine") return item == "Coins" && prefab.GetComponent<GoldRock>();
            // A mining section must have a valid proof and finite, positive health.
            if (source.Kind == "Mine") return source.Mine != null && RemoteMining.Shape(source.Mine) && prefab.GetComponent<MineRock>() && Finite(data.GetFloat("Health" + source.Mine.Part, source.Mine.DefaultHealth)) && data.GetFloat("Health" + source.Mine.Part, source.Mine.DefaultHealth) > 0;
            // A tree counts when its drop table includes at least one of the requested item.
            if (source.Kind == "Chop") { var d = new Dictionary<string, int>(); BackgroundTimber.Drops(prefab, d); return d.TryGetValue(item, out int n) && n > 0; }
            return false;
        }
        /// <summary>
        /// Decides whether an unloaded person could take a Repair or Refuel offer, checking the
        /// unchanged target, the need, the tool, the supplies and carrying capacity.
        /// </summary>
        private static bool ServiceOfferReady(Person p, RemoteJob r, VillageRequest q, ZDO chest)
        {
            if (r.Target == "" || Loaded(r.Target)) return false;
            ZDO z = BackgroundTimber.Resolve(r.Target);
            if (z == null || z.GetPrefab() != r.TargetPrefab || Vector3.Distance(z.GetPosition(), r.TargetPosition) > .01f || z.GetLong("creator", 0) != r.TargetCreator || z.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Target.Key || !Access(z, r.Creator)) return false;
            if (q.Task == "Repair")
            {
                WearNTear prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<WearNTear>();
                float health = z.GetFloat(ZDOVars.s_health, prefab ? prefab.m_health : 0);
                ItemDrop.ItemData tool = RepairHammer(p.Gear, RemoteCottages.Inventory(p.Personal, 4, 2)).Item1;
                // Repair needs exactly one unit, a living building below 99.9% of prefab health,
                // and a working hammer.
                return q.Quantity == 1 && prefab && Finite(health) && health > 0 && health < prefab.m_health * .999f && tool != null;
            }
            Fireplace fire = ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Fireplace>();
            if (!fire || !r.FireDry || fire.m_infiniteFuel || fire.m_secPerFuel <= 0 || !fire.m_fuelItem || fire.m_fuelItem.name != q.Item) return false;
            float reported = z.GetFloat(ZDOVars.s_fuel, 0); if (!Finite(reported) || reported < 0 || reported > fire.m_maxFuel) return false;
            // The remaining fuel is projected from the stored fuel, burn rate and last-update
            // time. The last flag is true when the stored state is 1 or missing.
            long now = ZNet.instance.GetTime().Ticks; float remaining = NativeFuelRules.Remaining(reported, fire.m_secPerFuel, z.GetLong(ZDOVars.s_lastTime, now), now, z.GetInt(ZDOVars.s_state, 1) == 1);
            // Free space in whole fuel items must cover the quantity. With max 10 and 6.4
            // remaining, floor(3.6) is 3, so up to 3 can be offered.
            if (Math.Floor(fire.m_maxFuel - remaining) < q.Quantity) return false;
            // Only unreserved chest items of the fuel prefab count as supplies.
            int supplies = RemoteCottages.Container(chest, r.Width, r.Height).GetAllItems().Where(i => FamilyGear.PrefabName(i) == q.Item && !BoardJobs.Reserved(i)).Sum(i => i.m_stack);
            if (supplies < q.Quantity) return false;
            ItemDrop.ItemData carried = FamilyGear.Build(new PackItem { Prefab = q.Item, Stack = 1 }); if (carried == null) return false;
            // The probe item is tagged as the job would carry it, so room is judged for the tagged
            // form.
            carried.m_customData["dynasties.board.input"] = q.Id;
            Inventory cargo = Pack(p);
            return NativePropertyTransfer.Room(cargo, carried) >= 1 && cargo.GetTotalWeight() + RemoteCottages.Inventory(p.Personal, 4, 2).GetTotalWeight() + carried.GetWeight(-1) <= FamilyState.Capacity(p, Plugin.CarryCapacity.Value, Plugin.ElderAge.Value, Plugin.MaxAge.Value);
        }
        /// <summary>
        /// Decides whether an unloaded person could take an open Delivery, Repair or Refuel offer.
        /// The employer cannot take their own, and the board and chest must be unloaded and
        /// unchanged. Delivery sums the yield of sources whose first load fits.
        /// </summary>
        internal static bool OfferReady(Person p, RemoteJob r, VillageRequest q, RemoteCarePlan care = null)
        {
            if (q.State != "Open" || (q.Task != "Delivery" && q.Task != "Repair" && q.Task != "Refuel") || q.Employer == p.Id || Loaded(r.Board) || Loaded(r.Chest)) return false;
            ZDO boardData = BackgroundTimber.Resolve(r.Board), chestData = BackgroundTimber.Resolve(r.Chest);
            // The board is checked by the stable hash of "Dynasties_NoticeBoard" and by its
            // home-fixture tag.
            if (boardData == null || chestData == null || boardData.GetPrefab() != StringExtensionMethods.GetStableHashCode("Dynasties_NoticeBoard") || boardData.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Board.Key || !Access(boardData, r.Creator) || !Destination(p, r, q, chestData)) return false;
            if (q.Task != "Delivery") return ServiceOfferReady(p, r, q, chestData);
            ItemDrop.ItemData item = FamilyGear.Build(new PackItem { Prefab = q.Item, Stack = 1 });
            // The chest must have room for at least one unit of the requested item.
            if (item == null || NativePropertyTransfer.Room(RemoteCottages.Container(chestData, r.Width, r.Height), item) < 1) return false;
            Inventory cargo = Pack(p), personal = RemoteCottages.Inventory(p.Personal, 4, 2); float capacity = FamilyState.Capacity(p, Plugin.CarryCapacity.Value, Plugin.ElderAge.Value, Plugin.MaxAge.Value);
            long quantity = 0;
            foreach (RemoteJobSource s in r.Sources)
            {
                ZDO data = BackgroundTimber.Resolve(s.Key); if (data == null || !SourceKnown(s, data, q.Item) || Loaded(s.Key) || !Access(data, r.Creator)) continue;
                ItemDrop.ItemData carried = item.Clone(); int supply = 1, native = 0;
                // Ground piles count their whole stack toward the quantity, but the first trip
                // carries at most 10. A stack of 25 for a request of 30 gives supply 10 and native
                // 25.
                if (s.Kind == "Gather") { ItemDrop.LoadFromZDO(carried, data); if (carried.m_stack < 1) continue; native = carried.m_stack; supply = Math.Min(carried.m_stack, Math.Min(10, q.Quantity)); }
                else if (s.Kind == "Harvest") { if (data.GetBool(ZDOVars.s_picked, false)) { if (s.Respawn <= 0) continue; if ((ZNet.instance.GetTime().Ticks - data.GetLong(ZDOVars.s_pickedTime)) / 600000000d < s.Respawn) continue; } supply = s.Amount; native = supply; }
                else if (s.Kind == "GoldMine")
                {
                    // Gold work needs a pickaxe with damage, a boulder from the same creator, and
                    // a work record between 0 and GoldRock.Seconds.
                    var tool = Tool(personal, p.Gear, Skills.SkillType.Pickaxes); float age = data.GetFloat("gold.work", 0); if (tool.Item1 == null || tool.Item1.GetDamage().m_pickaxe <= 0 || data.GetLong("creator", 0) != r.Creator || !Finite(age) || age < 0 || age >= GoldRock.Seconds) continue;
                    // Remaining native seconds of work for the whole request, after the progress
                    // already on the boulder.
                    double left = q.Quantity * (double)GoldRock.Seconds - age;
                    // Work wears 0.2 durability per second. If that exceeds current durability and
                    // no valid compatible workshop is known, this source is skipped.
                    if (tool.Item1.m_shared.m_useDurability && left * .2 > tool.Item1.m_durability && !(care?.Workshops ?? r.Workshops).Any(w => ToolMaintenance.Compatible(tool.Item1, w.Name) && WorkshopValid(w, r.Creator))) continue;
                    native = q.Quantity;
                }
                else if (s.Kind == "Mine") { var tool = Tool(personal, p.Gear, Skills.SkillType.Pickaxes); if (tool.Item1 == null || tool.Item1.GetDamage().m_pickaxe <= 0 || tool.Item1.m_shared.m_toolTier < s.Tier) continue; native = RemoteMining.Guaranteed(s, data, q.Item, r.Creator); }
                else if (s.Kind == "Chop")
                {
                    var tool = Tool(personal, p.Gear, Skills.SkillType.Axes); ZDO marker = BackgroundTimber.Resolve(s.Marker);
                    // Uses the same axe, marker, planted-tree and 20-unit distance rules as the
                    // chopping step in Step.
                    if (tool.Item1 == null || tool.Item1.GetDamage().m_chop <= 0 || tool.Item1.m_shared.m_toolTier < s.Tier || marker == null || !Access(marker, r.Creator) || data.GetBool("dynasties.tree.planted", false) && !marker.GetBool("dynasties.logging.planted", false) || !marker.GetBool("dynasties.logging.enabled", true) || Vector3.Distance(marker.GetPosition(), data.GetPosition()) > 20) continue;
                    var drops = new Dictionary<string, int>(); BackgroundTimber.Drops(ZNetScene.instance.GetPrefab(s.Prefab), drops); native = drops.TryGetValue(q.Item, out int bd) ? bd : 0;
                }
                else continue;
                carried.m_stack = supply;
                // Only sources whose first load fits by slots and weight contribute. One source
                // may push the total past the quantity.
                if (supply >= 1 && NativePropertyTransfer.Room(cargo, carried) >= supply && cargo.GetTotalWeight() + personal.GetTotalWeight() + carried.GetWeight(-1) <= capacity)
                {
                    quantity += native;
                    if (quantity >= q.Quantity) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Prefers a working Cultivator gear slot. Otherwise it takes one from personal items, with
        /// a null slot so Wear does not write gear data.
        /// </summary>
        private static (ItemDrop.ItemData, GearSlot) PlantTool(List<GearSlot> gear, Inventory personal)
        {
            foreach (GearSlot slot in gear.Where(g => g.Prefab == "Cultivator"))
            {
                ItemDrop.ItemData item = FamilyGear.Build(slot);
                if (item != null && (!item.m_shared.m_useDurability || item.m_durability > 0)) return (item, slot);
            }
            return (personal.GetAllItems().FirstOrDefault(i => FamilyFarming.IsCultivator(i) && (!i.m_shared.m_useDurability || i.m_durability > 0)), null);
        }
        /// <summary>
        /// Two phases: first fetch one seed from the chest, tagged for this request, then plant it
        /// at the surveyed spot. Payment waits for a later loaded health inspection.
        /// </summary>
        private static void Plant(Person p, RemoteJob r, VillageRequest q, Inventory cargo, Inventory personal, List<GearSlot> gear)
        {
            RemotePlantPlan plan = r.Plant;
            ZDO z = BackgroundTimber.Resolve(r.Target);
            if (plan == null || z == null || q.Quantity != 1 || z.GetPrefab() != r.TargetPrefab || z.GetLong("creator", 0) != r.TargetCreator || z.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Target.Key || Vector3.Distance(z.GetPosition(), r.TargetPosition) > .01f || Quaternion.Angle(z.GetRotation(), r.TargetRotation) > .01f || !Access(z, r.Creator)) { Store(p, r, q, "My surveyed planting marker changed or needs inspection"); return; }
            // Once a crop is recorded, the job stays blocked here until that inspection.
            if (plan.Planted != "") { Store(p, r, q, "The one planted native crop awaits loaded health inspection before payment"); return; }
            if (!RemotePlanting.SiteValid(plan, r, q, z)) { Store(p, r, q, "My surveyed soil, biome, crop spacing or surroundings changed; inspect before planting"); return; }
            var tool = PlantTool(gear, personal); if (tool.Item1 == null) { Store(p, r, q, "I need my own working native Cultivator before planting"); return; }
            ItemDrop.ItemData input = cargo.GetAllItems().FirstOrDefault(i => FamilyGear.PrefabName(i) == q.Item && i.m_customData.TryGetValue("dynasties.board.input", out string owner) && owner == q.Id);
            if (input == null)
            {
                // The trip costs the distance to the chest, but never less than 2.
                double walk = Math.Max(2, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), r.Delivery)); if (r.Labor < walk) { Store(p, r, q, "Walking to fetch the actual funded planting input", true); return; }
                Inventory chest = RemoteCottages.Container(BackgroundTimber.Resolve(r.Chest), r.Width, r.Height);
                ItemDrop.ItemData stored = chest.GetAllItems().FirstOrDefault(i => FamilyGear.PrefabName(i) == q.Item && !BoardJobs.Reserved(i));
                if (stored == null) { Store(p, r, q, "The native supply chest needs one real planting input"); return; }
                // A single tagged seed is moved, so the plant phase can find the input by request
                // id.
                var moved = stored.Clone(); moved.m_stack = 1; moved.m_customData["dynasties.board.input"] = q.Id;
                if (NativePropertyTransfer.Room(cargo, moved) < 1 || cargo.GetTotalWeight() + personal.GetTotalWeight() + moved.GetWeight(-1) > r.Capacity) { Store(p, r, q, "My pack needs room for the real reserved planting input"); return; }
                // The seed is inserted into the pack before it is removed from the chest.
                if (NativePropertyTransfer.Insert(cargo, moved) != 1) throw new InvalidOperationException("Planting input capacity changed");
                chest.RemoveItem(stored, 1);
                r.Labor = RemoteLaborRules.Spend(r.Labor, walk); r.Status = "Reserved exactly one actual seed for my surveyed planting job";
                Commit(p, r, q, Copy(q), cargo, personal, gear, new List<RemotePatch> { Patch(r.Chest, "items", RemoteCottages.Items(chest)) }, r.Delivery); return;
            }
            double work = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), plan.Point) - 1) + 2;
            if (r.Labor < work) { Store(p, r, q, "Walking to plant on the exact surveyed cultivated spot", true); return; }
            // The planted key is a GUID in "N" format, 32 hexadecimal digits, which is the shape
            // Key accepts. The time is in world ticks.
            plan.Planted = Guid.NewGuid().ToString("N"); plan.PlantedAt = ZNet.instance.GetTime().Ticks;
            // Each planting wears the cultivator by 0.2.
            cargo.RemoveItem(input, 1); Wear(tool, .2f); r.Labor = RemoteLaborRules.Spend(r.Labor, work);
            r.Status = "Planted one native crop; awaiting loaded native health inspection before earned payment";
            // The patch adds the crop at the plan point with identity rotation, the job's creator
            // and request id. The planting time is stored in FireTime.
            Commit(p, r, q, Copy(q), cargo, personal, gear, new List<RemotePatch> { new RemotePatch { Field = "plant", Key = plan.Planted, Before = "absent", After = "present", Prefab = plan.Prefab, Project = q.Id, Part = 0, Position = plan.Point, Rotation = Quaternion.identity, Creator = r.Creator, FireTime = plan.PlantedAt } }, plan.Point);
        }
        /// <summary>
        /// Keeps a fireplace fuelled one item per step: fetch one tagged fuel item, then add it
        /// when a whole item of space exists. Completions already counted on the fire are
        /// reconciled first.
        /// </summary>
        private static void Refuel(Person p, RemoteJob r, VillageRequest q, ZDO chest, Inventory cargo, Inventory personal, List<GearSlot> gear)
        {
            ZDO z = BackgroundTimber.Resolve(r.Target);
            Fireplace fire = z == null ? null : ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Fireplace>();
            if (z == null || !fire || !r.FireDry || fire.m_infiniteFuel || fire.m_secPerFuel <= 0 || !fire.m_fuelItem || fire.m_fuelItem.name != q.Item || z.GetPrefab() != r.TargetPrefab || Vector3.Distance(z.GetPosition(), r.TargetPosition) > .01f || z.GetLong("creator", 0) != r.TargetCreator || z.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Target.Key || !Access(z, r.Creator))
            { Store(p, r, q, "My fireplace changed or needs another physical inspection"); return; }
            // The per-request completion counter stored on the fire's ZDO, also written by this
            // method's own patch.
            string counter = "board.completed." + q.Id; VillageRequest snapshot = Copy(q);
            int reported = z.GetInt(counter, 0);
            // A counter ahead of Delivered means completions were recorded in the world; they are
            // reconciled and paid with no world patch.
            if (reported > q.Delivered)
            {
                BoardJobRules.Reconcile(snapshot, reported); Pay(snapshot, personal);
                Commit(p, r, q, snapshot, cargo, personal, gear, new List<RemotePatch>()); return;
            }
            ItemDrop.ItemData item = cargo.GetAllItems().FirstOrDefault(i => FamilyGear.PrefabName(i) == q.Item && i.m_customData.TryGetValue("dynasties.board.input", out string owner) && owner == q.Id);
            if (item == null)
            {
                Inventory storage = RemoteCottages.Container(chest, r.Width, r.Height); var supply = storage.GetAllItems().FirstOrDefault(i => FamilyGear.PrefabName(i) == q.Item && !BoardJobs.Reserved(i));
                // Only unreserved items of the fuel prefab in the chest are taken.
                if (supply == null) { Store(p, r, q, "The refuelling contract needs actual supplies in its vanilla chest"); return; }
                // The walk costs the distance beyond 1, plus 2.
                double walk = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), r.Delivery) - 1) + 2; if (r.Labor < walk) { Store(p, r, q, "Walking to collect reserved fireplace supplies", true); return; }
                var moved = supply.Clone(); moved.m_stack = 1; moved.m_customData["dynasties.board.input"] = q.Id;
                if (NativePropertyTransfer.Room(cargo, moved) < 1 || cargo.GetTotalWeight() + personal.GetTotalWeight() + moved.GetWeight(-1) > r.Capacity) { Store(p, r, q, "My work pack needs room for fireplace supplies"); return; }
                NativePropertyTransfer.Insert(cargo, moved); storage.RemoveItem(supply, 1); r.Labor = RemoteLaborRules.Spend(r.Labor, walk); r.Status = "Collected one actual fuel item for my accepted contract";
                Commit(p, r, q, snapshot, cargo, personal, gear, new List<RemotePatch> { Patch(r.Chest, "items", RemoteCottages.Items(storage)) }, r.Delivery); return;
            }
            double close = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), r.TargetPoint) - 1) + 2; if (r.Labor < close) { Store(p, r, q, "Walking to refuel the inspected fireplace", true); return; }
            // A negative, non-finite or over-maximum stored fuel value blocks the job.
            long now = ZNet.instance.GetTime().Ticks; float dataFuel = z.GetFloat(ZDOVars.s_fuel, 0); if (!Finite(dataFuel) || dataFuel < 0 || dataFuel > fire.m_maxFuel) { Store(p, r, q, "The native fuel record needs inspection"); return; }
            float remaining = NativeFuelRules.Remaining(dataFuel, fire.m_secPerFuel, z.GetLong(ZDOVars.s_lastTime, now), now, z.GetInt(ZDOVars.s_state, 1) == 1);
            // Waits until at least one whole item fits. With max 10 and 9.3 remaining, floor(0.7)
            // is 0, so it waits.
            if (Math.Floor(fire.m_maxFuel - remaining) < 1) { Store(p, r, q, "The fireplace does not need a whole fuel item yet"); return; }
            cargo.RemoveItem(item, 1); snapshot.RecordDelivery(p.Id, 1); Pay(snapshot, personal);
            r.Labor = RemoteLaborRules.Spend(r.Labor, close); r.Status = "Added real fuel and collected my earned refuelling payment";
            // The patches write fuel as remaining plus 1 capped at max (6.4 becomes 7.4), reset
            // lastTime to now, and store the new Delivered count.
            Commit(p, r, q, snapshot, cargo, personal, gear, new List<RemotePatch> { Patch(r.Target, "float:fuel", Math.Min(fire.m_maxFuel, remaining + 1).ToString("R", CultureInfo.InvariantCulture)), Patch(r.Target, "long:lastTime", now.ToString(CultureInfo.InvariantCulture)), Patch(r.Target, "int:" + counter, snapshot.Delivered.ToString(CultureInfo.InvariantCulture)) }, r.TargetPoint);
        }
        /// <summary>
        /// Finds a working Hammer, preferring gear slots and then personal items. A personal hammer
        /// returns a null slot.
        /// </summary>
        private static (ItemDrop.ItemData, GearSlot) RepairHammer(List<GearSlot> gear, Inventory personal)
        {
            foreach (GearSlot slot in gear.Where(g => g.Prefab == "Hammer"))
            {
                ItemDrop.ItemData item = FamilyGear.Build(slot);
                if (item != null && (!item.m_shared.m_useDurability || item.m_durability > 0)) return (item, slot);
            }
            return (personal.GetAllItems().FirstOrDefault(i => FamilyGear.PrefabName(i) == "Hammer" && (!i.m_shared.m_useDurability || i.m_durability > 0)), null);
        }
        /// <summary>
        /// Each step fully repairs the building to prefab health, counts one delivery and pays,
        /// using the same counter reconciliation as Refuel.
        /// </summary>
        private static void Repair(Person p, RemoteJob r, VillageRequest q, Inventory cargo, Inventory personal, List<GearSlot> gear)
        {
            ZDO z = BackgroundTimber.Resolve(r.Target);
            WearNTear prefab = z == null ? null : ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<WearNTear>();
            if (z == null || !prefab || z.GetPrefab() != r.TargetPrefab || Vector3.Distance(z.GetPosition(), r.TargetPosition) > .01f || z.GetLong("creator", 0) != r.TargetCreator || z.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Target.Key || !Access(z, r.Creator)) { Store(p, r, q, "My repair target changed or needs a new inspection"); return; }
            // Completion counter on the building's ZDO; the patch below writes Delivered to it.
            string counter="board.completed."+q.Id;VillageRequest snapshot=Copy(q);int reported=z.GetInt(counter,0);
            if(reported>q.Delivered){BoardJobRules.Reconcile(snapshot,reported);Pay(snapshot,personal);Commit(p,r,q,snapshot,cargo,personal,gear,new List<RemotePatch>());return;}
            var tool = RepairHammer(gear, personal);
            if (tool.Item1 == null) { Store(p,r,q,"I need my own working Hammer before repairs"); return; }
            float health = z.GetFloat(ZDOVars.s_health, prefab.m_health);
            // Needs living health below 99.9% of prefab health; otherwise the contract is blocked
            // for inspection.
            if (!Finite(health) || health <= 0 || health >= prefab.m_health * .999f) { Store(p,r,q,"The building no longer needs this repair; inspect the board contract"); return; }
            double walk = Math.Max(0, Vector3.Distance(new Vector3(p.X,p.Y,p.Z), r.TargetPoint)-1) + 2;
            if (r.Labor < walk) { Store(p,r,q,"Walking to and repairing the inspected building", true); return; }
            // The hammer wears 0.2 per repair.
            Wear(tool, .2f); snapshot.RecordDelivery(p.Id,1); Pay(snapshot,personal);
            r.Labor = RemoteLaborRules.Spend(r.Labor, walk);r.Status="Repaired the real native building and collected my earned payment";
            // Health is set to the prefab maximum, formatted round-trip and culture-invariant.
            Commit(p,r,q,snapshot,cargo,personal,gear,new List<RemotePatch>{Patch(r.Target,"float:health", prefab.m_health.ToString("R", CultureInfo.InvariantCulture)), Patch(r.Target,"int:"+counter,snapshot.Delivered.ToString(CultureInfo.InvariantCulture))},r.TargetPoint);
        }
        /// <summary>
        /// Shape rules for a workshop: a key, a name of at most 256 characters, and a finite point.
        /// It holds 1–64 uniquely keyed proof pieces with unit rotations. Door pieces need a state
        /// from -1 to 1.
        /// </summary>
        private static bool WorkshopShape(RemoteWorkshop w)=>w!=null&&Key(w.Key)&&w.Name!=null&&w.Name.Length<=256&&Point(w.Point)&&w.Proof!=null&&w.Proof.Count>=1&&w.Proof.Count<=64&&w.Proof.All(p=>p!=null&&(!p.Door||p.State>=-1&&p.State<=1)&&Key(p.Key)&&Point(p.Position)&&Finite(p.Rotation.x)&&Finite(p.Rotation.y)&&Finite(p.Rotation.z)&&Finite(p.Rotation.w)&&Math.Abs(Quaternion.Dot(p.Rotation,p.Rotation)-1)<.001f)&&w.Proof.Select(p=>p.Key).Distinct().Count()==w.Proof.Count;
        internal static void ValidateWorkshop(RemoteWorkshop w)
        {
            if (!WorkshopShape(w)) throw new InvalidOperationException("Invalid remembered native workshop");
        }
        /// <summary>
        /// Records up to 8 repair stations near a loaded actor, nearest first. They must be within
        /// work range, need no fire, and fit a repairable tool the actor carries. Roofed stations
        /// also record the pieces that shelter them.
        /// </summary>
        internal static List<RemoteWorkshop> CaptureWorkshops(FamilyActor actor)
        {
            var result = new List<RemoteWorkshop>();
            ItemDrop.ItemData[] availableTools = actor.Body.GetInventory().GetAllItems().Concat(actor.PersonalInventory.GetAllItems()).Where(i => FamilyEquipment.IsTool(i) && i.m_shared.m_canBeReparied).ToArray();
            if (availableTools.Length == 0) return result;
            // Order by distance makes the 8-workshop cap keep the nearest stations.
            foreach (CraftingStation station in SceneIndex.Get<CraftingStation>().Where(s => s && !s.m_craftRequireFire && availableTools.Any(i => ToolMaintenance.Compatible(i, s.m_name)) && ToolMaintenance.Usable(s) && Vector3.Distance(actor.transform.position, s.transform.position) <= Plugin.WorkRange).OrderBy(s => Vector3.Distance(actor.transform.position, s.transform.position)))
            {
                Vector3? point = ToolMaintenance.Point(station, actor.transform.position); if (point == null) continue;
                ZNetView view = station.GetComponent<ZNetView>(); if (!view || !view.IsValid()) continue; ZDO data = view.GetZDO(); string key = BackgroundTimber.Identify(data);
                // The proof starts with the station itself, so WorkshopValid always checks its
                // position.
                var proof = new Dictionary<string, RemoteWorkshopPiece> { [key] = new RemoteWorkshopPiece { Key = key, Prefab = data.GetPrefab(), Position = data.GetPosition(), Rotation = data.GetRotation() } };
                var workshop = new RemoteWorkshop { Key = key, Name = station.m_name, Prefab = data.GetPrefab(), Creator = data.GetLong("creator", 0), Roof = station.m_craftRequireRoof, Point = point.Value };
                if (workshop.Roof)
                {
                    // The cover ray mask and ray directions come from Cover's static fields via
                    // reflection.
                    Vector3 sky = station.m_roofCheckPoint.position; int mask = (int)AccessTools.Field(typeof(Cover), "m_coverRayMask").GetValue(null);
                    Vector3[] rays = (Vector3[])AccessTools.Field(typeof(Cover), "m_coverRays").GetValue(null); int owner = 0;
                    // Each ray starts 0.5 along its direction from the roof check point and
                    // reaches 29.5.
                    foreach (Vector3 direction in rays) if (Physics.Raycast(sky + direction * .5f, direction, out RaycastHit hit, 29.5f, mask) && ownerPiece(hit.collider)) owner++;
                    bool overhead = Physics.SphereCastAll(sky, .1f, Vector3.up, 100, mask).Any(h => !h.collider.gameObject.CompareTag("leaky") && ownerPiece(h.collider));
                    // At least 70% of rays must hit qualifying pieces, and one non-leaky piece
                    // must be overhead. 13 hits of 20 rays gives 0.65, so the station is skipped.
                    if ((float)owner / rays.Length < .7f || !overhead) continue;
                    // Qualifying pieces are networked and are not doors, ships or carts. Each one
                    // hit is added to the proof as a side effect.
                    bool ownerPiece(Collider collider)
                    {
                        Piece piece = collider.GetComponentInParent<Piece>();
                        ZNetView pieceView = piece ? piece.GetComponent<ZNetView>() : null;
                        if (!piece || !pieceView || !pieceView.IsValid() || piece.GetComponent<Door>() || piece.GetComponentInParent<Ship>() || piece.GetComponentInParent<Vagon>()) return false;
                        ZDO pieceData = pieceView.GetZDO(); string pieceKey = BackgroundTimber.Identify(pieceData);
                        proof[pieceKey] = new RemoteWorkshopPiece { Key = pieceKey, Prefab = pieceData.GetPrefab(), Door = piece.GetComponent<Door>(), State = piece.GetComponent<Door>() ? pieceData.GetInt(ZDOVars.s_state, 0) : 0, Position = pieceData.GetPosition(), Rotation = pieceData.GetRotation() };
                        return true;
                    }
                }
                workshop.Proof = proof.Values.ToList();
                // A failed shape check drops the station; collection stops at 8.
                if (!WorkshopShape(workshop)) continue; result.Add(workshop); if (result.Count == 8) break;
            }
            return result;
        }
        /// <summary>
        /// True when a remembered workshop is unloaded and unchanged. It must still be a repairing
        /// station with the same roof rule, name, prefab and creator, under no foreign ward. Every
        /// proof piece must keep its prefab, position, rotation and door state, and stay alive.
        /// </summary>
        internal static bool WorkshopValid(RemoteWorkshop w, long creator)
        {
            if (!WorkshopShape(w) || Loaded(w.Key)) return false;
            ZDO z = BackgroundTimber.Resolve(w.Key); GameObject prefab = z == null ? null : ZNetScene.instance.GetPrefab(z.GetPrefab()); CraftingStation station = prefab ? prefab.GetComponent<CraftingStation>() : null;
            if (z == null || !station || !station.m_canRepair || station.m_craftRequireFire || station.m_craftRequireRoof != w.Roof || station.m_name != w.Name || z.GetPrefab() != w.Prefab || z.GetLong("creator", 0) != w.Creator || !Access(z, creator) || w.Roof && w.Proof.Count == 0) return false;
            foreach (RemoteWorkshopPiece p in w.Proof)
            {
                ZDO d = BackgroundTimber.Resolve(p.Key); if (d == null || d.GetPrefab() != p.Prefab || p.Door && d.GetInt(ZDOVars.s_state, 0) != p.State || Vector3.Distance(d.GetPosition(), p.Position) > .01f || Quaternion.Angle(d.GetRotation(), p.Rotation) > .01f) return false;
                // Pieces with building health fail when that health is zero or less.
                WearNTear piece = ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<WearNTear>(); if (piece != null && d.GetFloat(ZDOVars.s_health, piece.m_health) <= 0) return false;
            }
            return true;
        }
        /// <summary>
        /// Spends the step restoring one owned tool at the nearest valid compatible workshop.
        /// Returns true when the step was used, including while walking there.
        /// </summary>
        private static bool Maintain(Person p, RemoteJob r, VillageRequest q, Inventory cargo, Inventory personal, List<GearSlot> gear)
        {
            // Gear tools keep their slot so the repaired data can be written back. Personal tools
            // have a null slot and are saved with the personal inventory.
            var tools = gear.Select(g => (FamilyGear.Build(g), g)).Concat(personal.GetAllItems().Select(i => (i, (GearSlot)null))).Where(t => t.Item1 != null && ToolMaintenance.Needs(t.Item1)).ToArray();
            if (tools.Length == 0) return false;
            // Workshops are tried nearest first; the first with a compatible tool and a valid
            // check is used.
            foreach (RemoteWorkshop workshop in r.Workshops.OrderBy(w=>Vector3.Distance(new Vector3(p.X,p.Y,p.Z),w.Point)))
            {
                var owned = tools.FirstOrDefault(t => ToolMaintenance.Compatible(t.Item1, workshop.Name));
                if (owned.Item1 == null || !WorkshopValid(workshop,r.Creator)) continue;
                double walk=Math.Max(0,Vector3.Distance(new Vector3(p.X,p.Y,p.Z),workshop.Point)-1)+2;
                if(r.Labor<walk){Store(p,r,q,"Walking to maintain my owned tool at a surveyed native station",true);return true;}
                // Durability returns to maximum. The commit has no world patch because only the
                // person's own items change.
                owned.Item1.m_durability=owned.Item1.GetMaxDurability();if(owned.Item2!=null)owned.Item2.Data=FamilyGear.SaveItem(owned.Item1);r.Labor=RemoteLaborRules.Spend(r.Labor,walk);
                r.Status="Repaired my own tool at a still-sheltered native station";Commit(p,r,q,Copy(q),cargo,personal,gear,new List<RemotePatch>(),workshop.Point);return true;
            }return false;
        }
        /// <summary>
        /// Picks the least nourishing allowed item by food, stamina and eitr. Crops and reserved
        /// items are excluded.
        /// </summary>
        internal static ItemDrop.ItemData Meal(Person p,Inventory inventory)=>inventory.GetAllItems().Where(i=>!FarmMarker.Crops.Contains(FamilyGear.PrefabName(i))&&!BoardJobs.Reserved(i)&&FamilyMeals.Allowed(p,i)).OrderBy(i=>i.m_shared.m_food+i.m_shared.m_foodStamina+i.m_shared.m_foodEitr).FirstOrDefault();
        /// <summary>
        /// The pack grid is 8 by 3 with a backpack and 4 by 3 without.
        /// </summary>
        private static Inventory Pack(Person p)=>RemoteCottages.Inventory(p.Pack,FamilyState.HasBackpack(p)?8:4,3);

        /// <summary>
        /// Finds a working tool of a skill, preferring gear slots and then personal items. A
        /// personal tool returns a null slot.
        /// </summary>
        private static (ItemDrop.ItemData,GearSlot) Tool(Inventory personal,List<GearSlot> gear,Skills.SkillType skill){foreach(GearSlot g in gear){ItemDrop.ItemData i=FamilyGear.Build(g);if(i!=null&&i.m_shared.m_skillType==skill&&(!i.m_shared.m_useDurability||i.m_durability>0))return (i,g);}return (personal.GetAllItems().FirstOrDefault(i=>i.m_shared.m_skillType==skill&&(!i.m_shared.m_useDurability||i.m_durability>0)),null);}
        /// <summary>
        /// Durability is clamped at zero. Gear slots get their saved data refreshed; tools without
        /// durability are only resaved.
        /// </summary>
        private static void Wear((ItemDrop.ItemData,GearSlot) tool,float wear){if(tool.Item1==null)return;if(tool.Item1.m_shared.m_useDurability)tool.Item1.m_durability=Math.Max(0,tool.Item1.m_durability-wear);if(tool.Item2!=null)tool.Item2.Data=FamilyGear.SaveItem(tool.Item1);}
        /// <summary>
        /// A deep copy through JSON, so changes prepared for Commit never touch the live request.
        /// </summary>
        private static VillageRequest Copy(VillageRequest q)=>JsonConvert.DeserializeObject<VillageRequest>(RemoteTransactions.Json(q));
        /// <summary>
        /// Moves escrowed rewards into personal items up to Earned minus Paid, limited by room.
        /// Example: earned 5, paid 2, escrow 10, room 2 moves 2, leaving escrow 8 and paid 4.
        /// Returns the count moved.
        /// </summary>
        private static int Pay(VillageRequest q, Inventory personal)
        {
            int gained = 0;
            int left = q.Earned - q.Paid;
            foreach (PackItem saved in q.Escrow.ToArray())
            {
                if (left <= 0) break;
                ItemDrop.ItemData item = FamilyGear.Build(saved) ?? throw new InvalidOperationException("Reserved reward prefab is unavailable");
                item.m_stack = Math.Min(item.m_stack, left);
                item.m_stack = Math.Min(item.m_stack, NativePropertyTransfer.Room(personal, item));
                if (item.m_stack <= 0) continue;
                int transferred = NativePropertyTransfer.Insert(personal, item);
                saved.Stack -= transferred;
                // An emptied escrow entry is removed; a partial one has its saved data rebuilt for
                // the smaller stack.
                if (saved.Stack == 0) q.Escrow.Remove(saved); else saved.Data = FamilyGear.SaveItem(FamilyGear.Build(saved));
                q.Paid += transferred; gained += transferred; left -= transferred;
            }
            return gained;
        }

        /// <summary>
        /// Pays the first owing request among at most 256 for this worker that can pay anything.
        /// The payment goes through a character-only transaction; returns true when one was made.
        /// </summary>
        internal static bool CollectDue(Person p)
        {
            FamilyState family = Plugin.Family;
            if (family == null) return false;
            foreach (VillageRequest q in family.Requests.Where(q => q.Worker == p.Id && q.Earned > q.Paid).Take(256))
            {
                Inventory personal = RemoteCottages.Inventory(p.Personal, 4, 2);
                // Payment is tried on a copy; the live request changes only through the
                // transaction.
                VillageRequest next = Copy(q);
                if (Pay(next, personal) != 0)
                {
                    RemoteWallet wallet = RemoteTransactions.Capture(p, q);
                    wallet.Personal = RemoteTransactions.Json(RemoteCottages.Save(personal));
                    wallet.Request = RemoteTransactions.Json(next);
                    RemoteTransactions.CharacterOnly(p, wallet, q);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Final write for every action. It validates the changed request and snapshots pack,
        /// personal, gear, request and job into a wallet based on the original request. Optional
        /// position and meal day are included.
        /// </summary>
        private static void Commit(Person p, RemoteJob r, VillageRequest original, VillageRequest changed, Inventory cargo, Inventory personal, List<GearSlot> gear, List<RemotePatch> patches, Vector3? at = null, double? meal = null)
        {
            changed.Validate(); r.Labor = RemoteLaborRules.Normalize(r.Labor);
            RemoteWallet w = RemoteTransactions.Capture(p, original);
            w.Pack = RemoteTransactions.Json(RemoteCottages.Save(cargo)); w.Personal = RemoteTransactions.Json(RemoteCottages.Save(personal)); w.Gear = RemoteTransactions.Json(gear); w.Request = RemoteTransactions.Json(changed);
            // A settled request clears the saved job.
            w.Job = changed.Settled ? "" : RemoteTransactions.Json(r);
            if (at != null) { w.X = at.Value.x; w.Y = at.Value.y; w.Z = at.Value.z; }
            if (meal != null) w.Meal = meal.Value;
            // A world transaction runs only when some patch changes a value. Otherwise only the
            // character's data is written.
            if (patches.Any(patch => patch.Before != patch.After)) RemoteTransactions.Execute(p, patches, w, original);
            else RemoteTransactions.CharacterOnly(p, w, original);
        }
        /// <summary>
        /// Checks the delivery chest's home-fixture tag, creator and ward access. Employer requests
        /// also need a living employer whose home, or whose home under construction, matches the
        /// request project.
        /// </summary>
        private static bool Destination(Person p, RemoteJob r, VillageRequest q, ZDO chest)
        {
            if (chest.GetString("dimensional.valheim.dynasties.home-fixture", "") != q.Chest.Key || chest.GetLong("creator", 0) != r.Creator || !Access(chest, r.Creator)) return false;
            if (q.Employer == "") return true;
            Person employer = Plugin.Family.People.FirstOrDefault(o => o.Id == q.Employer && o.Alive); if (employer == null) return false;
            // Household requests compare the employer's home id; other purposes need the employer
            // building that exact project.
            return q.Purpose == "Household" ? Plugin.Family.HomeOf(employer)?.Id == q.Project : employer.BuildingHome && employer.HomeProject == q.Project;
        }
        /// <summary>
        /// One step of an unloaded worker. Owed pay comes first, then night rest and meals, then
        /// the board and chest check, then tool upkeep, then the task. Delivery delivers carried
        /// surplus, otherwise gathers from the nearest usable source.
        /// </summary>
        private static void Step(Person p, RemoteJob r, VillageRequest q)
        {
            // Newly remembered cargo replaces the protected list and is saved immediately.
            if (q.RememberCargo(p.Id,p.Pack)){r.Protected=q.ProtectedItems;p.RemoteJobState=RemoteTransactions.Json(r);Plugin.Persist();}
            Inventory personal = RemoteCottages.Inventory(p.Personal, 4, 2), cargo = Pack(p);
            // Gear is deep-copied so edits only reach the person through Commit.
            List<GearSlot> gear = JsonConvert.DeserializeObject<List<GearSlot>>(RemoteTransactions.Json(p.Gear));
            if (q.Earned > q.Paid)
            {
                // Before collecting pay, a due meal is eaten from carried items. That meal
                // consumes the step and resets labor.
                ItemDrop.ItemData carriedMeal = FamilyState.WantsAMeal(p,Plugin.WorldDays,Plugin.DaysBetweenMeals.Value)?Meal(p,personal):null;
                if (carriedMeal != null)
                {
                    personal.RemoveItem(carriedMeal,1);r.Labor=0;
                    Commit(p,r,q,Copy(q),cargo,personal,gear,new List<RemotePatch>(),meal: HouseholdEconomyRules.AfterMealDay(Plugin.WorldDays));return;
                }
                VillageRequest due = Copy(q);
                if (Pay(due, personal) > 0) { r.Status = "Collecting my earned board payment"; Commit(p, r, q, due, cargo, personal, gear, new List<RemotePatch>()); }
                else Store(p, r, q, "My private inventory needs space for earned payment");
                return;
            }
            // Only accepted requests get work beyond settling pay.
            if (q.State != "Accepted") return;
            // Night blocks work, and Store discards labor since working is false.
            if (EnvMan.IsNight()) { Store(p, r, q, "Resting before returning to my board assignment"); return; }
            if (FamilyState.WantsAMeal(p, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value))
            {
                ItemDrop.ItemData worn = Meal(p, personal);
                if (worn != null) { personal.RemoveItem(worn, 1); r.Labor=0; Commit(p, r, q, Copy(q), cargo, personal, gear, new List<RemotePatch>(), meal: HouseholdEconomyRules.AfterMealDay(Plugin.WorldDays)); return; }
                HouseholdSite home = Plugin.Family.HomeOf(p);
                // Only pantries belonging to the person's current home are tried, nearest first.
                foreach (RemotePantry c in r.Pantries.Where(c => c.Home == home?.Id).OrderBy(c => Vector3.Distance(new Vector3(p.X, p.Y, p.Z), c.Point)))
                {
                    ZDO z = RemoteCare.Pantry(p, c, r.Creator); if (z == null) continue;
                    Inventory inv = RemoteCottages.Container(z, c.Width, c.Height);
                    ItemDrop.ItemData meal = Meal(p, inv); if (meal == null) continue;
                    // The pantry trip costs at least 2 labor seconds; eating then resets labor to
                    // zero.
                    double walk = Math.Max(2, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), c.Point));
                    if (r.Labor < walk) { Store(p, r, q, "Walking home for an actual household meal", true); return; }
                    inv.RemoveItem(meal, 1); r.Labor = 0; r.Status = "Ate one real meal from my remembered household pantry";
                    Commit(p, r, q, Copy(q), cargo, personal, gear, new List<RemotePatch> { Patch(c.Key, "items", RemoteCottages.Items(inv)) }, c.Point, HouseholdEconomyRules.AfterMealDay(Plugin.WorldDays));
                    return;
                }
                Store(p, r, q, "I need an accessible meal before paid work"); return;
            }
            ZDO chest = BackgroundTimber.Resolve(r.Chest), board = BackgroundTimber.Resolve(r.Board);
            // The board and chest must resolve, keep their prefab and tags, and sit under no
            // foreign ward.
            if (chest == null || board == null || board.GetPrefab() != StringExtensionMethods.GetStableHashCode("Dynasties_NoticeBoard") || !Access(board, r.Creator) || !Destination(p, r, q, chest)) { Store(p, r, q, "My assignment board or delivery storage needs inspection"); return; }
            if (Maintain(p, r, q, cargo, personal, gear)) return;
            if (q.Task == "Repair") { Repair(p, r, q, cargo, personal, gear); return; }
            if (q.Task == "Refuel") { Refuel(p, r, q, chest, cargo, personal, gear); return; }
            if (q.Task == "Cook") { Cook(p, r, q, cargo, personal, gear); return; }
            if (q.Task == "Plant") { Plant(p, r, q, cargo, personal, gear); return; }
            // Only cargo above the protected count can be delivered.
            int carried = Math.Max(0, VillageRequestRuntime.Count(cargo, q.Item) - q.ProtectedCargo);
            if (carried > 0)
            {
                double walk = Math.Max(2, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), r.Delivery));
                if (r.Labor < walk) { Store(p, r, q, "Bringing collected goods to the assignment chest", true); return; }
                Inventory storage = RemoteCottages.Container(chest, r.Width, r.Height); VillageRequest advanced = Copy(q);
                // Delivery is capped by both the surplus and what the request still needs.
                int left = Math.Min(carried, q.Quantity - q.Delivered), moved = 0;
                // Protected stacks are rebuilt each step and consumed while matching piles below.
                List<ItemDrop.ItemData> protectedCargo = r.Protected.Select(i => FamilyGear.Build(i) ?? throw new InvalidOperationException("Protected cargo prefab is unavailable")).ToList();
                foreach (ItemDrop.ItemData itemType in cargo.GetAllItems().Where(i => FamilyGear.PrefabName(i) == q.Item && !i.m_equipped).ToArray())
                {
                    // Exempt the whole matching pile first; only its surplus is delivered.
                    int hidden = 0;
                    // With a pile of 7 and 5 protected, hidden is 5 and the surplus is 2.
                    foreach (ItemDrop.ItemData reserved in protectedCargo.Where(i => i.m_stack > 0 && NativePropertyTransfer.Same(i, itemType)))
                    {
                        int share = Math.Min(itemType.m_stack - hidden, reserved.m_stack);
                        hidden += share; reserved.m_stack -= share;
                        if (hidden == itemType.m_stack) break;
                    }
                    ItemDrop.ItemData transfer = itemType.Clone();
                    // The transfer is limited by what is left to deliver, the unprotected surplus,
                    // and chest room.
                    transfer.m_stack = Math.Min(left, Math.Min(itemType.m_stack - hidden, NativePropertyTransfer.Room(storage, transfer)));
                    if (transfer.m_stack < 1) continue;
                    int transferred = NativePropertyTransfer.Insert(storage, transfer);
                    cargo.RemoveItem(itemType, transferred); advanced.RecordDelivery(p.Id, transferred); left -= transferred; moved += transferred;
                    if (left == 0) break;
                }
                // No transfer at all blocks the step for chest room.
                if (moved == 0) { Store(p,r,q,"The assignment chest needs room for delivery"); return; }
                // Successful delivery clears the request's blocker.
                Pay(advanced, personal); advanced.Blocker=""; r.Labor = RemoteLaborRules.Spend(r.Labor, walk);
                r.Status = "Delivered real supplies and collected my earned reward";
                Commit(p, r, q, advanced, cargo, personal, gear, new List<RemotePatch> { Patch(r.Chest, "items", RemoteCottages.Items(storage)) }, r.Delivery);
                return;
            }
            // Sources are ordered by distance plus their fixed work cost: 30 for chopping, 2
            // otherwise.
            foreach (RemoteJobSource source in r.Sources.OrderBy(s => Vector3.Distance(new Vector3(p.X, p.Y, p.Z), s.Point) + (s.Kind == "Chop" ? 30 : 2)).ToArray())
            {
                ZDO data = BackgroundTimber.Resolve(source.Key); if (data == null || !SourceKnown(source, data, q.Item) || Loaded(source.Key) || !Access(data, r.Creator)) continue;
                // Standing within one metre of the source point is free.
                double walk = Math.Max(0, Vector3.Distance(new Vector3(p.X, p.Y, p.Z), source.Point) - 1); var adds = new List<RemotePatch>();
                if (source.Kind == "Mine")
                {
                    // The first valid mining section takes the step; invalid ones are passed over.
                    if (RemoteMining.Valid(source, data, q.Item, r.Creator)) { Mine(p, r, q, source, data, cargo, personal, gear); return; }
                    continue;
                }
                if (source.Kind == "GoldMine")
                {
                    // Sources without a usable pickaxe or from another creator are skipped.
                    var tool = Tool(personal, gear, Skills.SkillType.Pickaxes); float age = data.GetFloat("gold.work", 0); if (tool.Item1 == null || tool.Item1.GetDamage().m_pickaxe <= 0 || data.GetLong("creator", 0) != r.Creator) continue;
                    if (!Finite(age) || age < 0 || age >= GoldRock.Seconds) { Store(p, r, q, "The golden boulder's work record needs inspection"); return; }
                    // A session needs labor for the walk plus up to 10 seconds of work, or less
                    // when less remains.
                    if (r.Labor < walk + Math.Min(10, GoldRock.Seconds - age)) { Store(p, r, q, "Walking to or working at my funded gold assignment", true); return; }
                    float usefulSeconds = RemoteLaborRules.NativeSeconds(Math.Max(0, r.Labor - walk), Math.Max(0, (double)GoldRock.Seconds - age));
                    // Work is limited by durability at 0.2 per second.
                    if (tool.Item1.m_shared.m_useDurability) usefulSeconds = Math.Min(usefulSeconds, RemoteLaborRules.NativeSeconds(Math.Max(0, r.Labor - walk), tool.Item1.m_durability / .2));
                    if (usefulSeconds <= 0) { Store(p, r, q, "Working slowly at the golden boulder", true); return; }
                    var reward = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 1 });
                    // The coin must fit before any work is done, even when this session will not
                    // finish.
                    if (NativePropertyTransfer.Room(cargo, reward) < 1 || cargo.GetTotalWeight() + personal.GetTotalWeight() + reward.GetWeight(-1) > r.Capacity) continue;
                    // Completion allows 0.001 of slack. Any surplus seconds carry into the
                    // boulder's next work record.
                    float next = age + usefulSeconds; bool completed = next >= GoldRock.Seconds - .001f;
                    if (completed) { NativePropertyTransfer.Insert(cargo, reward); next = Math.Max(0, next - GoldRock.Seconds); }
                    Wear(tool, usefulSeconds * .2f); r.Labor = RemoteLaborRules.Spend(r.Labor, walk + usefulSeconds);
                    r.Status = completed ? "Collected one coin after sustained gold work" : "Working slowly at the golden boulder";
                    adds.Add(Patch(source.Key, "float:gold.work", next.ToString("R", CultureInfo.InvariantCulture)));
                    Commit(p, r, q, Copy(q), cargo, personal, gear, adds, source.Point); return;
                }
                if (source.Kind == "Chop")
                {
                    var tool = Tool(personal, gear, Skills.SkillType.Axes); ZDO marker = BackgroundTimber.Resolve(source.Marker);
                    // Skips trees without a working axe of the tier. It also skips trees whose
                    // marker is missing, disabled, warded, over 20 away, or refusing planted
                    // trees.
                    if (tool.Item1 == null || tool.Item1.GetDamage().m_chop <= 0 || tool.Item1.m_shared.m_toolTier < source.Tier || marker == null || !Access(marker, r.Creator) || data.GetBool("dynasties.tree.planted",false)&&!marker.GetBool("dynasties.logging.planted",false) || !marker.GetBool("dynasties.logging.enabled", true) || Vector3.Distance(marker.GetPosition(), data.GetPosition()) > 20) continue;
                    // Chopping costs the walk plus a fixed 30 labor seconds.
                    if (r.Labor < walk + 30) { Store(p,r,q,"Walking to and cutting permitted marked timber",true); return; }
                    List<ZDO> overlap = new List<ZDO>();
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(data.GetPosition()), new SimulationDistance(1, 0, true), overlap, null);
                    // Any building piece within 25 of the tree, in its zone or the neighbours,
                    // skips the source.
                    if (overlap.Any(d => Vector3.Distance(d.GetPosition(), data.GetPosition()) < 25 && ZNetScene.instance.GetPrefab(d.GetPrefab())?.GetComponent<Piece>())) continue;
                    // All drops go into a copy of the pack and must fit by slots and weight;
                    // otherwise the tree is skipped.
                    Inventory extra = RemoteCottages.Inventory(RemoteCottages.Save(cargo), cargo.GetWidth(), cargo.GetHeight());
                    var drops = new Dictionary<string, int>(); BackgroundTimber.Drops(ZNetScene.instance.GetPrefab(source.Prefab), drops);
                    if (drops.Count == 0) continue;
                    bool fits = true;
                    foreach (var drop in drops)
                    {
                        ItemDrop.ItemData item=FamilyGear.Build(new PackItem { Prefab=drop.Key, Stack=drop.Value });
                        if(item==null||NativePropertyTransfer.Insert(extra,item)!=item.m_stack){fits=false;break;}
                    }
                    if (!fits||extra.GetTotalWeight()+personal.GetTotalWeight()>r.Capacity) continue;
                    // The tree is deleted and the source removed; the axe wears by 10.
                    Wear(tool, 10); r.Labor = RemoteLaborRules.Spend(r.Labor, walk + 30); r.Sources.Remove(source); r.Status = "Gathered finite timber for my board contract";
                    Commit(p, r, q, Copy(q), extra, personal, gear, new List<RemotePatch> { Patch(source.Key, "delete", "absent") }, source.Point); return;
                }
                // A ground pile reads its stack size from the ZDO; an empty pile is skipped.
                ItemDrop.ItemData item2 = null; if (source.Kind == "Gather") { item2 = FamilyGear.Build(new PackItem { Prefab = q.Item, Stack = 1 }); if (item2 == null) continue; ItemDrop.LoadFromZDO(item2, data); if (item2.m_stack < 1) continue; }
                // Harvest takes the recorded amount once the plant is unpicked or has respawned.
                if (source.Kind == "Harvest") { if (data.GetBool(ZDOVars.s_picked, false)) { if (source.Respawn <= 0) continue; if ((ZNet.instance.GetTime().Ticks - data.GetLong(ZDOVars.s_pickedTime)) / 600000000d < source.Respawn) continue; } item2 = FamilyGear.Build(new PackItem { Prefab = q.Item, Stack = source.Amount }); }
                if (item2 == null) continue;
                // Harvest takes the whole yield. Gathering takes at most 10 and no more than the
                // request still needs, given current cargo.
                int taken = source.Kind == "Harvest" ? item2.m_stack : Math.Min(item2.m_stack, Math.Min(10, q.CollectionNeeded(VillageRequestRuntime.Count(cargo, q.Item)))); ItemDrop.ItemData moved = item2.Clone(); moved.m_stack = taken;
                if (taken < 1 || NativePropertyTransfer.Room(cargo, moved) < taken || cargo.GetTotalWeight() + personal.GetTotalWeight() + moved.GetWeight(-1) > r.Capacity) continue;
                if (r.Labor < walk + 2) { Store(p,r,q,"Walking to known supplies for my board assignment",true); return; }
                if (source.Kind == "Gather")
                {
                    // Taking the whole pile deletes it; otherwise the remainder is written back as
                    // the ground item.
                    if (taken == item2.m_stack) adds.Add(Patch(source.Key, "delete", "absent"));
                    else { item2.m_stack -= taken; adds.Add(Patch(source.Key, "ground", FamilyGear.SaveItem(item2))); }
                }
                else { adds.Add(Patch(source.Key, "bool:picked", "true")); adds.Add(Patch(source.Key, "long:picked_time", ZNet.instance.GetTime().Ticks.ToString(CultureInfo.InvariantCulture))); }
                NativePropertyTransfer.Insert(cargo, moved); r.Labor = RemoteLaborRules.Spend(r.Labor, walk + 2); r.Status = "Collected finite goods for my funded assignment";
                Commit(p, r, q, Copy(q), cargo, personal, gear, adds, source.Point); return;
            }
            // Reached only when no source could be used this step; labor is discarded.
            Store(p, r, q, "Known supplies are exhausted, inaccessible or need another inspection");
        }
        /// <summary>
        /// True when the person is worker on an accepted request or one that still owes pay.
        /// </summary>
        internal static bool Employed(Person person) => Plugin.Family.Requests.Any(q => q.Worker == person.Id && (q.State == "Accepted" || q.Earned > q.Paid));
    }
}

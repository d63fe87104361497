/*
 * Records and replays work done by family members who are not loaded in the scene, as a paired
 * character change and world change. Capture turns a person's inventories and state into a
 * RemoteWallet snapshot. Each world change is a RemotePatch: a 32-hex record key, a field kind and
 * Before/After strings that Read can reproduce from the live record. Execute journals the before
 * wallet, the after wallet and the patches through BoardTransferRecovery. Replay later validates
 * every part, writes only the world patches not yet at After, then copies the after wallet into
 * the Person; the characterDone and worldDone flags skip halves already applied. CharacterOnly and
 * CreateHouseholdRequest are narrower entry points that share the same validators and the plugin's
 * Family and Actors state.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace ZalvaTor
{
    /// <summary>
    /// All comparisons here are string equality on Json output, so the serializer settings and the
    /// field-only contract decide what counts as a change.
    /// </summary>
    internal static class RemoteTransactions
    {
        /// <summary>
        /// One shared resolver instance is used by every Json call.
        /// </summary>
        static readonly IContractResolver Resolver = new FieldsResolver();
        /// <summary>
        /// Serializes public instance fields only; a member survives only when a public field of
        /// the same name exists on the type, so properties drop out of the output.
        /// </summary>
        sealed class FieldsResolver : DefaultContractResolver
        {
            /// <summary>
            /// Starts from the default property list and filters it by a reflection lookup for a
            /// matching public instance field.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization serialization) =>
                base.CreateProperties(type, serialization).Where(p => type.GetField(p.UnderlyingName, BindingFlags.Public | BindingFlags.Instance) != null).ToList();
        }
        /// <summary>
        /// Canonical serializer for wallets, patches and requests; with TypeNameHandling.None no
        /// type names are written into the JSON.
        /// </summary>
        internal static string Json(object value) => JsonConvert.SerializeObject(value, new JsonSerializerSettings
        { ContractResolver = Resolver, TypeNameHandling = TypeNameHandling.None, MaxDepth = 32 });
        /// <summary>
        /// When the person has a live actor (the Unity bool test also excludes destroyed ones), its
        /// personal pack, work pack and gear are first saved back into the Person, so the snapshot
        /// reflects current in-world contents. Request is "" when no contract is given and
        /// NewRequest keeps its default.
        /// </summary>
        internal static RemoteWallet Capture(Person p, VillageRequest q = null)
        {
            if (DynastyPlugin.Instance.Actors.TryGetValue(p.Id, out FamilyActor a) && a)
            { a.SavePersonal(); a.SavePack(); FamilyGear.Capture(a); }
            return new RemoteWallet { Person = p.Id, Personal = Json(p.Personal), Pack = Json(p.Pack), Gear = Json(p.Gear),
                Order = p.Order, HomeProject = p.HomeProject, Node = p.RemoteWorkState, Job = p.RemoteJobState,
                Offers = p.RemoteOffersState, HomeSite = Json(p.HomeSite), Alive = p.Alive, Soul = p.SoulToken,
                Request = q == null ? "" : Json(q), Meal = p.LastMealDay, X = p.X, Y = p.Y, Z = p.Z };
        }
        /// <summary>
        /// Builds a comparison key for a wallet that ignores position, any pending new request, a
        /// contract's Blocker text and, when offers is false, the offer state. Two wallets that
        /// differ only in those parts produce the same string.
        /// </summary>
        static string Property(RemoteWallet w, bool offers = true)
        {
            // The round trip through Json makes a separate copy, so blanking fields below leaves
            // the caller's wallet unchanged.
            var v = JsonConvert.DeserializeObject<RemoteWallet>(Json(w));
            // Position is zeroed so that movement alone never registers as a property conflict.
            v.X = v.Y = v.Z = 0;
            v.NewRequest = "";
            // Replay passes false when the journalled before wallet had no Offers member at all,
            // so offer state is then left out of the comparison.
            if (!offers) v.Offers = "";
            if (v.Request != "")
            {
                // The contract is rebuilt with an empty Blocker and re-serialized so the key stays
                // in canonical Json form.
                var q = JsonConvert.DeserializeObject<VillageRequest>(v.Request); q.Blocker = ""; v.Request = Json(q);
            }
            return Json(v);
        }
        /// <summary>
        /// Identity lookup by the patch's 32-hex key; a null result means no record currently
        /// carries that identity.
        /// </summary>
        static ZDO Resolve(RemotePatch patch) => BackgroundTimber.Resolve(patch.Key);

        /// <summary>
        /// Renders the current world value of a patch target as a string comparable to Before and
        /// After. For plant, spawn, delete and mine a missing record reads as "absent"; for every
        /// other field a missing record throws.
        /// </summary>
        internal static string Read(RemotePatch p)
        {
            ZDO z = Resolve(p);
            if (p.Field == "plant")
            {
                // A planted record counts as "present" only when prefab, position (within 0.01),
                // rotation (within 0.01 degrees), creator, project, board part 0 and plant time
                // all match the patch; any mismatch gives "conflict", which equals neither Before
                // "absent" nor After "present", so Replay rejects it.
                if (z != null) return z.GetPrefab() == p.Prefab && Vector3.Distance(z.GetPosition(), p.Position) < 0.01f && Quaternion.Angle(z.GetRotation(), p.Rotation) < 0.01f && z.GetLong("creator") == p.Creator && z.GetString("dynasties.board.built", "") == p.Project && z.GetInt("board.part", -1) == 0 && z.GetLong(ZDOVars.s_plantTime) == p.FireTime ? "present" : "conflict";
                return "absent";
            }
            if (p.Field == "spawn")
            {
                // Spawned pieces match on prefab, position, project and part only; rotation and
                // the extra value maps are not compared.
                if (z != null) return z.GetPrefab() == p.Prefab && Vector3.Distance(z.GetPosition(), p.Position) < 0.01f && z.GetString("remote.project", "") == p.Project && z.GetInt("remote.part", -1) == p.Part ? "present" : "conflict";
                return "absent";
            }
            if (p.Field == "delete")
            {
                // Deletion Before values are a fingerprint "prefab:position:health:base64 item
                // data"; health uses round-trip "R" formatting in the invariant culture so the
                // same float always yields the same text, and -1 stands for no stored health.
                if (z != null) return z.GetPrefab() + ":" + z.GetPosition() + ":" + z.GetFloat(ZDOVars.s_health, -1).ToString("R", CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(z.GetByteArray(ZDOVars.s_itemData) ?? Array.Empty<byte>());
                return "absent";
            }
            if (p.Field == "mine")
            {
                // The effect is read through the MineRock component of the record's prefab.
                if (z != null) return Json(RemoteMining.ReadEffect(z, ZNetScene.instance.GetPrefab(z.GetPrefab()).GetComponent<MineRock>()));
                return "absent";
            }
            // Every field below edits an existing record, so its absence is an error rather than a
            // state.
            if (z == null) throw new InvalidOperationException("A remote work participant is missing");
            if (p.Field == "oven")
            {
                // The null-conditional guards a prefab hash that no longer resolves; the Unity
                // bool test then rejects a missing station.
                var station = ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<CookingStation>();
                if (!station) throw new InvalidOperationException("Missing native oven");
                return Json(RemoteOvens.Read(z, station));
            }
            // Raw byte fields are compared as base64; a missing array reads as the empty string,
            // the base64 form of zero bytes.
            if (p.Field == "items" || p.Field == "terrain" || p.Field == "ground") return Convert.ToBase64String(z.GetByteArray(p.Field == "items" ? ZDOVars.s_items : p.Field == "terrain" ? ZDOVars.s_TCData : ZDOVars.s_itemData) ?? Array.Empty<byte>());
            // Typed fields are "kind:key"; the prefix length is cut off to get the record key, for
            // example "int:cottage.progress" reads key "cottage.progress", with 0 when unset.
            if (p.Field.StartsWith("string:", StringComparison.Ordinal)) return z.GetString(p.Field.Substring(7), "");
            if (p.Field.StartsWith("int:", StringComparison.Ordinal)) return z.GetInt(p.Field.Substring(4), 0).ToString(CultureInfo.InvariantCulture);
            if (p.Field.StartsWith("bool:", StringComparison.Ordinal)) return z.GetBool(p.Field.Substring(5)) ? "true" : "false";
            // "R" formatting keeps the float text exact so equality with the journalled After
            // still holds after a write.
            if (p.Field.StartsWith("float:", StringComparison.Ordinal)) return z.GetFloat(p.Field.Substring(6)).ToString("R", CultureInfo.InvariantCulture);
            if (p.Field.StartsWith("long:", StringComparison.Ordinal)) return z.GetLong(p.Field.Substring(5)).ToString(CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Unknown remote world participant");
        }

        /// <summary>
        /// Rejects NaN and both infinities; every float that ends up in a record or position goes
        /// through this.
        /// </summary>
        static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        /// <summary>
        /// Checks the shape and range of one patch and throws on anything outside its field's
        /// rules; it writes nothing. With worldDone true, a missing record is tolerated for oven,
        /// float and posting fields, and the patch's own Prefab stands in for type checks.
        /// </summary>
        static void ValidatePatch(RemotePatch p, bool worldDone = false)
        {
            // Every patch needs a 32-character hex key and non-null Before/After strings of at
            // most 6291456 characters each.
            if (p.Key == null || p.Key.Length != 32 || !p.Key.All(Uri.IsHexDigit) || p.Before == null || p.After == null ||
                p.Before.Length > 6291456 || p.After.Length > 6291456) throw new InvalidOperationException("Invalid remote patch bounds");
            if (p.Field == "plant")
            {
                GameObject plant = ZNetScene.instance.GetPrefab(p.Prefab);
                // Planting only creates: absent to present, a prefab with Plant, Piece and
                // ZNetView, part 0, a 32-hex project, finite position, a rotation whose squared
                // length is within .001 of 1, and a plant time in positive DateTime tick range.
                if (p.Before != "absent" || p.After != "present" || !plant || !plant.GetComponent<Plant>() || !plant.GetComponent<Piece>() ||
                    !plant.GetComponent<ZNetView>() || p.Part != 0 || p.Project.Length != 32 || !p.Project.All(Uri.IsHexDigit) ||
                    !Finite(p.Position.x) || !Finite(p.Position.y) || !Finite(p.Position.z) || !Finite(p.Rotation.x) ||
                    !Finite(p.Rotation.y) || !Finite(p.Rotation.z) || !Finite(p.Rotation.w) ||
                    Mathf.Abs(Quaternion.Dot(p.Rotation, p.Rotation) - 1f) > .001f || p.FireTime <= 0 || p.FireTime > DateTime.MaxValue.Ticks)
                    throw new InvalidOperationException("Invalid surveyed native planting intent");
                // Returns early so plant patches never reach the generic field checks below.
                return;
            }
            if (p.Field == "spawn")
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                // Construction is also absent to present and additionally bounds the fixture key
                // length, a finite non-negative fuel, and the four extra value maps: all non-null,
                // at most 64 entries together, with finite floats.
                if (p.Before != "absent" || p.After != "present" || !prefab || !prefab.GetComponent<Piece>() ||
                    !prefab.GetComponent<ZNetView>() || p.Project.Length != 32 || !p.Project.All(Uri.IsHexDigit) ||
                    p.Fixture.Length != 32 || !Finite(p.Position.x) || !Finite(p.Position.y) || !Finite(p.Position.z) ||
                    !Finite(p.Rotation.x) || !Finite(p.Rotation.y) || !Finite(p.Rotation.z) || !Finite(p.Rotation.w) ||
                    Mathf.Abs(Quaternion.Dot(p.Rotation, p.Rotation) - 1f) > .001f || !Finite(p.Fuel) || p.Fuel < 0 ||
                    p.Strings == null || p.Ints == null || p.Floats == null || p.Bools == null ||
                    p.Strings.Count + p.Ints.Count + p.Floats.Count + p.Bools.Count > 64 || p.Floats.Values.Any(n => !Finite(n)))
                    throw new InvalidOperationException("Invalid native remote construction intent");
                return;
            }
            if (p.Field == "delete")
            {
                // Only the After side is fixed here; Before is a fingerprint that Read and Replay
                // check against the live record.
                if (p.After != "absent") throw new InvalidOperationException("Invalid remote deletion intent");
                ZDO target = Resolve(p); GameObject source = target == null ? null : ZNetScene.instance.GetPrefab(target.GetPrefab());
                // When the target still exists, its prefab must be a tree, log, loose item or a
                // stump recognised by FamilyWoodcutting; an already deleted target passes this
                // check.
                if (source && !source.GetComponent<TreeBase>() && !source.GetComponent<TreeLog>() && !source.GetComponent<ItemDrop>() &&
                    !(source.GetComponent<Destructible>() is { } stump && FamilyWoodcutting.IsStump(stump))) throw new InvalidOperationException("Remote deletion is limited to finite recorded timber and loose goods");
                return;
            }
            if (p.Field == "oven")
            {
                ZDO z = Resolve(p);
                if (z == null && !worldDone) throw new InvalidOperationException("Missing native oven");
                if (z != null && z.GetPrefab() != p.Prefab) throw new InvalidOperationException("Native oven prefab changed");
                // Uses the live prefab when the record exists and the journalled prefab otherwise,
                // and both Before and After must parse as oven state for that station.
                var station = ZNetScene.instance.GetPrefab(z?.GetPrefab() ?? p.Prefab)?.GetComponent<CookingStation>();
                if (!station) throw new InvalidOperationException("Native work target is not an oven");
                RemoteOvens.Parse(p.Before, station); RemoteOvens.Parse(p.After, station);
                return;
            }
            if (p.Field == "items")
            {
                ZDO z = Resolve(p) ?? throw new InvalidOperationException("Missing remote native chest");
                var c = ZNetScene.instance.GetPrefab(z.GetPrefab()).GetComponent<Container>();
                if (!c) throw new InvalidOperationException("Remote inventory target is not a native container");
                // Parses After into a throwaway inventory sized like the container; the record
                // itself is not touched.
                NativeInventoryData.Load(new Inventory("Remote chest validation", null, c.m_width, c.m_height), new ZPackage(Convert.FromBase64String(p.After))); return;
            }
            // Terrain After bytes must pass RemoteTerrainData.Read.
            if (p.Field == "terrain") { RemoteTerrainData.Read(Convert.FromBase64String(p.After), 65); return; }
            if (p.Field == "ground")
            {
                ZDO z = Resolve(p) ?? throw new InvalidOperationException("Missing remote loose item");
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                // A loose item's After data must build into an item of the record's own prefab,
                // tested as a one-item stack.
                if (!prefab || !prefab.GetComponent<ItemDrop>() || FamilyGear.Build(new PackItem { Prefab = prefab.name, Stack = 1, Data = p.After }) == null) throw new InvalidOperationException("Invalid remote native loose item packet"); return;
            }
            // Access text is parsed against the plot id stored on the record, or "" when the
            // record or key is missing.
            if (p.Field == "string:cottage.access") { VillageAccess.Parse(p.After, Resolve(p)?.GetString("dynasties.cottage.plot", "") ?? ""); return; }
            if (p.Field == "string:cottage.preparation")
            {
                var plan = JsonConvert.DeserializeObject<CottagePreparationPlan>(p.After);
                if (plan == null || !plan.Valid) throw new InvalidOperationException("Invalid saved remote ground plan");
                return;
            }
            // Cottage counters only need to parse as invariant-culture integers.
            if (p.Field == "int:cottage.progress" || p.Field == "int:cottage.count") { int.Parse(p.After, CultureInfo.InvariantCulture); return; }
            if (p.Field == "mine") { RemoteMining.ValidateEffect(p); return; }
            if (p.Field == "float:gold.work" || p.Field == "float:fuel" || p.Field == "float:health")
            {
                float n = float.Parse(p.After, CultureInfo.InvariantCulture); ZDO z = Resolve(p);
                if (z == null && !worldDone) throw new InvalidOperationException("Missing native work participant");
                if (z != null && p.Prefab != 0 && z.GetPrefab() != p.Prefab) throw new InvalidOperationException("Native work participant prefab changed");
                var source = ZNetScene.instance.GetPrefab(z?.GetPrefab() ?? p.Prefab);
                // Each float field gets its own ceiling: gold work by GoldRock.Seconds, fuel by
                // the fireplace's m_maxFuel, health by the prefab's WearNTear m_health. A prefab
                // without the matching component gives -1, so every value fails; fuel "5" on a
                // fireplace with maximum 10 passes, "12" does not.
                float maximum = p.Field == "float:gold.work" && source?.GetComponent<GoldRock>() ? GoldRock.Seconds :
                    p.Field == "float:fuel" && source?.GetComponent<Fireplace>() is Fireplace fire ? fire.m_maxFuel :
                    p.Field == "float:health" && source?.GetComponent<WearNTear>() is WearNTear wear ? wear.m_health : -1;
                if (!Finite(n) || n < 0 || n > maximum) throw new InvalidOperationException("Invalid native work value");
                return;
            }
            // "int:board.posted." is 17 characters, so 49 in total leaves exactly 32 hex
            // characters for the request id.
            if (p.Field.StartsWith("int:board.posted.", StringComparison.Ordinal) && p.Field.Length == 49 &&
                p.Field.Substring(17).All(Uri.IsHexDigit))
            {
                ZDO z = Resolve(p);
                if (z == null && !worldDone) throw new InvalidOperationException("Missing request board");
                GameObject prefab = ZNetScene.instance.GetPrefab(z?.GetPrefab() ?? p.Prefab);
                // A posting receipt is only ever the 0 to 1 transition on a notice board.
                if (!prefab || !prefab.GetComponent<SettlementBoard>() || p.After != "1" || p.Before != "0")
                    throw new InvalidOperationException("Invalid native request posting receipt");
                return;
            }
            // "int:board.completed." is 20 characters plus a 32-hex id, 52 in total; the value is
            // a count from 0 to 1000.
            if (p.Field.StartsWith("int:board.completed.", StringComparison.Ordinal) && p.Field.Length == 52 &&
                p.Field.Substring(20).All(Uri.IsHexDigit))
            {
                int c = int.Parse(p.After, CultureInfo.InvariantCulture);
                if (c < 0 || c > 1000) throw new InvalidOperationException("Invalid native completion receipt");
                return;
            }
            if (p.Field == "long:picked_time" || p.Field == "long:lastTime")
            {
                long n = long.Parse(p.After, CultureInfo.InvariantCulture);
                // Work clocks are tick counts limited to 0 through DateTime.MaxValue.Ticks.
                if (n < 0 || n > DateTime.MaxValue.Ticks) throw new InvalidOperationException("Invalid native work clock");
                return;
            }
            if (p.Field == "bool:picked") { bool.Parse(p.After); return; }
            // Any other field kind is refused, so Write only ever sees the forms accepted above.
            throw new InvalidOperationException("Unknown remote patch field");
        }
        /// <summary>
        /// Applies a patch's After value to the world. Plant and spawn create a record only when
        /// none resolves, and other writes take record ownership for this session first, so
        /// applying a patch twice gives the same result.
        /// </summary>
        static void Write(RemotePatch p)
        {
            ZDO z = Resolve(p);
            if (p.Field == "plant")
            {
                // A record that already resolves was created by an earlier run; Replay's Read
                // check has already confirmed it matches.
                if (z != null) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                if (!prefab || !prefab.GetComponent<Plant>()) throw new InvalidOperationException("Missing native planting prefab");
                // The new record is made persistent with its rotation and the network type from
                // the prefab's ZNetView, then bound to the patch key so later Resolve calls find
                // it.
                z = ZDOMan.instance.CreateNewZDO(p.Position, p.Prefab); z.SetPrefab(p.Prefab);
                z.Persistent = true; z.Type = prefab.GetComponent<ZNetView>().m_type; z.SetRotation(p.Rotation);
                BackgroundTimber.BindIdentity(z, p.Key); z.Set("creator", p.Creator);
                // These are the same values Read compares for "present", so a planted record reads
                // back as its own After.
                z.Set("dynasties.board.built", p.Project); z.Set("board.part", 0); z.Set(ZDOVars.s_plantTime, p.FireTime); return;
            }
            if (p.Field == "spawn")
            {
                if (z != null) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                if (!prefab || !prefab.GetComponent<Piece>()) throw new InvalidOperationException("Missing native construction prefab");
                z = ZDOMan.instance.CreateNewZDO(p.Position, p.Prefab); z.SetPrefab(p.Prefab); z.Persistent = true;
                z.Type = prefab.GetComponent<ZNetView>().m_type; z.SetRotation(p.Rotation);
                BackgroundTimber.BindIdentity(z, p.Key); z.Set("creator", p.Creator); z.Set("remote.project", p.Project);
                z.Set("remote.part", p.Part); z.Set("cottage.part", p.Part);
                // SeedPiece decides whether the project id is stored as a cottage plot or as a
                // housing seed.
                if (!p.SeedPiece) z.Set("dynasties.cottage.plot", p.Project); else z.Set("dynasties.housing.seed", p.Project);
                z.Set("dimensional.valheim.dynasties.home-fixture", p.Fixture);
                // Fireplaces get fuel and a last-fuel time; a FireTime of 0 falls back to the
                // current network time in ticks.
                if (prefab.GetComponent<Fireplace>()) { z.Set(ZDOVars.s_fuel, p.Fuel); z.Set(ZDOVars.s_lastTime, p.FireTime > 0 ? p.FireTime : ZNet.instance.GetTime().Ticks); }
                // Extra values are written in map order after the fixed keys, so a map entry with
                // the same key overwrites a fixed value.
                foreach (var n in p.Strings) z.Set(n.Key, n.Value);
                foreach (var n in p.Ints) z.Set(n.Key, n.Value);
                foreach (var n in p.Floats) z.Set(n.Key, n.Value);
                foreach (var n in p.Bools) z.Set(n.Key, n.Value);
                return;
            }
            // Mining receives the record even when it is null; WriteEffect handles that case.
            if (p.Field == "mine") { RemoteMining.WriteEffect(p, z); return; }
            if (p.Field == "delete")
            {
                if (z != null)
                {
                    // A record that has become a loaded scene object is never destroyed from here;
                    // the whole replay stops instead.
                    if (ZNetScene.instance.FindInstance(z.m_uid)) throw new InvalidOperationException("Source became loaded during remote work");
                    z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z);
                }
                return;
            }
            // Ownership is taken before any set so the changes come from this session.
            if (z == null) throw new InvalidOperationException("Missing remote participant");
            z.SetOwner(ZDOMan.GetSessionID());
            if (p.Field == "oven") { CookingStation station = ZNetScene.instance.GetPrefab(z.GetPrefab()).GetComponent<CookingStation>(); RemoteOvens.Write(z, RemoteOvens.Parse(p.After, station)); return; }
            // The base64 After text is decoded back into the same byte field that Read encoded.
            if (p.Field == "items" || p.Field == "terrain" || p.Field == "ground") { z.Set(p.Field == "items" ? ZDOVars.s_items : p.Field == "terrain" ? ZDOVars.s_TCData : ZDOVars.s_itemData, Convert.FromBase64String(p.After)); return; }
            if (p.Field.StartsWith("string:", StringComparison.Ordinal)) { z.Set(p.Field.Substring(7), p.After); return; }
            if (p.Field.StartsWith("int:", StringComparison.Ordinal)) { z.Set(p.Field.Substring(4), int.Parse(p.After, CultureInfo.InvariantCulture)); return; }
            if (p.Field.StartsWith("bool:", StringComparison.Ordinal)) { z.Set(p.Field.Substring(5), bool.Parse(p.After)); return; }
            if (p.Field.StartsWith("float:", StringComparison.Ordinal)) { z.Set(p.Field.Substring(6), float.Parse(p.After, CultureInfo.InvariantCulture)); return; }
            if (p.Field.StartsWith("long:", StringComparison.Ordinal)) { z.Set(p.Field.Substring(5), long.Parse(p.After, CultureInfo.InvariantCulture)); return; }
        }
        /// <summary>
        /// Reports whether a journalled entry must wait because one of its world records is loaded
        /// in the scene, which is the condition that makes Replay throw; community intents never
        /// wait.
        /// </summary>
        internal static bool AwaitingLoadedWorld(WageEntry entry)
        {
            // A missing patch list throws instead of being treated as empty.
            var patches = JsonConvert.DeserializeObject<List<RemotePatch>>(entry.SourceAfter) ?? throw new InvalidOperationException("Missing remote intent");
            if (CommunityIntent(entry, patches)) return false;
            return patches.Any(p => Resolve(p) is { } z && ZNetScene.instance.FindInstance(z.m_uid));
        }
        /// <summary>
        /// Recognises the one kind of single-patch intent that Replay allows while its record is
        /// loaded: placing or arriving at a community piece of the worker's own household site,
        /// checked against the after wallet's RemoteHome.
        /// </summary>
        static bool CommunityIntent(WageEntry entry, List<RemotePatch> patches)
        {
            if (patches.Count != 1) return false;
            var after = JsonConvert.DeserializeObject<RemoteWallet>(entry.WalletAfter);
            // Requires a wallet for the same person with home state present and no contract
            // attached.
            if (after == null || after.Person != entry.Person || after.Node == "" || after.Request != "") return false;
            var home = JsonConvert.DeserializeObject<RemoteHome>(after.Node);
            if (home == null || home.Worker != entry.Person || home.SurvivalOnly || home.Community == null) return false;
            var patch = patches[0];
            // The patch key must name exactly one community piece; SingleOrDefault throws if
            // several share it.
            var piece = home.Community.SingleOrDefault(c => c.Key == patch.Key);
            if (piece == null) return false;
            // Placement qualifies only for a seed piece of this site that is the summon altar or
            // the notice board, at the planned position within 0.01, with housing part 20 or 21.
            if (patch.Field == "spawn")
                return patch.Project == home.Site.Id && patch.SeedPiece && patch.Prefab == piece.Prefab.GetStableHashCode() &&
                    (piece.Prefab == "Dynasties_SummonAltar" || piece.Prefab == "Dynasties_NoticeBoard") &&
                    Vector3.Distance(patch.Position, piece.Position) < 0.01f &&
                    patch.Ints.TryGetValue("dynasties.housing.part", out int part) &&
                    part >= 20 && part <= 21;
            ZDO z = BackgroundTimber.Resolve(piece.Key);
            // The only other accepted form is an arrival string on the altar whose After equals
            // the pending arrival id, where the altar record exists and is seeded for this site.
            return patch.Field == "string:dynasties.village.arrival" && piece.Prefab == "Dynasties_SummonAltar" && home.PendingArrival?.Id == patch.After &&
                z != null && z.GetPrefab() == piece.Prefab.GetStableHashCode() && z.GetString("dynasties.housing.seed", "") == home.Site.Id;
        }

        /// <summary>
        /// Validates a journalled entry completely before changing anything, then writes the world
        /// half and the character half. Every check throws before the first Write, so a rejected
        /// entry leaves world and character untouched. worldDone and characterDone skip halves that
        /// were already applied.
        /// </summary>
        internal static void Replay(WageEntry entry, bool characterDone, bool worldDone)
        {
            // Tells whether the before wallet had an Offers member at all; when it did not, offers
            // are left out of comparisons and are not written back.
            bool hasOffers = JObject.Parse(entry.WalletBefore).Property("Offers") != null;
            var before = JsonConvert.DeserializeObject<RemoteWallet>(entry.WalletBefore) ?? throw new InvalidOperationException("Invalid remote character preimage");
            var after = JsonConvert.DeserializeObject<RemoteWallet>(entry.WalletAfter) ?? throw new InvalidOperationException("Invalid remote character postimage");
            var patches = JsonConvert.DeserializeObject<List<RemotePatch>>(entry.SourceAfter) ?? throw new InvalidOperationException("Invalid remote world intent");
            // An entry holds 1 to 256 patches, each with a 32-hex key.
            if (patches.Count == 0 || patches.Count > 256 || patches.Any(p => p.Key.Length != 32 || !p.Key.All(Uri.IsHexDigit)))
                throw new InvalidOperationException("Invalid remote work bounds");
            foreach (var p in patches) ValidatePatch(p, worldDone);
            // Key plus field must be unique, so no record field receives two competing values.
            if (patches.GroupBy(p => p.Key + ":" + p.Field).Any(g => g.Count() > 1))
                throw new InvalidOperationException("Duplicate remote world participant");
            // Unloaded records only, unless the intent is a community placement or arrival.
            if (!worldDone && !CommunityIntent(entry, patches) && patches.Any(p => Resolve(p) is { } z && ZNetScene.instance.FindInstance(z.m_uid)))
                throw new InvalidOperationException("Remote recovery awaits unloaded world participants; move away from the work site");
            var owner = DynastyPlugin.Instance.Family.People.SingleOrDefault(p => p.Id == entry.Person) ?? throw new InvalidOperationException("Missing remote worker");
            // Finds the registered contract whose Id matches the one in the after wallet, so the
            // later copy goes into the live registry object.
            VillageRequest current = after.Request == "" ? null : DynastyPlugin.Instance.Family.Requests.SingleOrDefault(q => q.Id == JsonConvert.DeserializeObject<VillageRequest>(after.Request).Id);
            // Identity, life state, soul and home site may not change across the entry; the state
            // strings are capped at 1048576 characters, and meal day and position must be finite.
            if (before.Person != entry.Person || after.Person != entry.Person || before.Alive != after.Alive || before.Soul != after.Soul || before.HomeSite != after.HomeSite || after.Node.Length > 1048576 || after.Offers == null || after.Offers.Length > 1048576 || after.Job == null || after.Job.Length > 1048576 ||
                double.IsNaN(after.Meal) || double.IsInfinity(after.Meal) || !Finite(after.X) || !Finite(after.Y) || !Finite(after.Z)) throw new InvalidOperationException("Invalid remote character transition");
            VillageRequest created = null;
            if (after.NewRequest != "")
            {
                created = JsonConvert.DeserializeObject<VillageRequest>(after.NewRequest) ?? throw new InvalidOperationException("Missing new household request");
                ValidateCreation(owner, before, after, created);
                VillageRequest match = DynastyPlugin.Instance.Family.Requests.FirstOrDefault(request => request.Id == created.Id);
                // If the character half is already done, the request must be registered; if not,
                // any registered request with that id must be byte-identical, as happens when an
                // earlier attempt stopped after registering.
                if ((characterDone && match == null) || (!characterDone && match != null && Json(match) != Json(created)))
                    throw new InvalidOperationException("New household request conflicts with the registry; property preserved");
                // The 256-request cap applies only when the request would actually be added.
                if (match == null && DynastyPlugin.Instance.Family.Requests.Count >= 256)
                    throw new InvalidOperationException("Request registry is full");
            }
            if (after.Request != "" && current == null) throw new InvalidOperationException("Missing original remote contract");
            // Live property must equal the before wallet (not applied yet) or the after wallet
            // (already applied); a third value means something else changed the worker's goods
            // since the entry was journalled.
            if (!characterDone && Property(Capture(owner, current), hasOffers) is { } currentProperty && currentProperty != Property(before, hasOffers) && currentProperty != Property(after, hasOffers))
                throw new InvalidOperationException("Remote work conflicts with newer private goods or commitments");
            // Each plant patch whose target is still absent is checked again against the plan
            // stored in the after job: same key, prefab, time, project, creator and point within
            // .001, and RemotePlanting.SiteValid must still accept the site.
            if (!worldDone)
                foreach (var planted in patches.Where(p => p.Field == "plant" && Read(p) == "absent"))
                {
                    var check = JsonConvert.DeserializeObject<RemoteJob>(after.Job);
                    var request = JsonConvert.DeserializeObject<VillageRequest>(after.Request);
                    RemotePlantPlan plan = check?.Plant; var target = check == null ? null : BackgroundTimber.Resolve(check.Target);
                    if (check == null || request == null || plan == null || target == null || plan.Planted != planted.Key ||
                        plan.Prefab != planted.Prefab || plan.PlantedAt != planted.FireTime || planted.Project != request.Id ||
                        planted.Creator != check.Creator || Vector3.Distance(plan.Point, planted.Position) > .001f || !RemotePlanting.SiteValid(plan, check, request, target))
                        throw new InvalidOperationException("Surveyed planting site changed before recovery; property preserved");
                }
            // Each record must still read as Before or After; a patch already at After is allowed,
            // which lets an interrupted replay resume.
            if (!worldDone)
                foreach (var p in patches)
                {
                    string value = Read(p);
                    if (value != p.Before && value != p.After) throw new InvalidOperationException("Remote work conflicts with newer world property: " + p.Field);
                }
            var personal = JsonConvert.DeserializeObject<List<PackItem>>(after.Personal);
            var pack = JsonConvert.DeserializeObject<List<PackItem>>(after.Pack);
            var gear = JsonConvert.DeserializeObject<List<GearSlot>>(after.Gear);
            // Every item and gear entry must build from an available prefab before the capacity
            // checks run.
            if (personal.Count > 128 || pack.Count > 128 || personal.Concat(pack).Any(i => FamilyGear.Build(i) == null) || gear.Any(i => FamilyGear.Build(i) == null)) throw new InvalidOperationException("A remote property prefab is unavailable");
            ValidateProperty(owner, personal, pack, gear);
            // Offers, job, home and contract states are parsed or validated; a malformed one
            // throws before any write.
            if (after.Offers != "") RemoteOffers.Parse(after.Offers, after.Person);
            if (after.Job != "") RemoteJobs.Validate(JsonConvert.DeserializeObject<RemoteJob>(after.Job), owner.Id);
            if (after.Node != "") RemoteCottages.Validate(JsonConvert.DeserializeObject<RemoteHome>(after.Node), owner.Id);
            if (after.Request != "") JsonConvert.DeserializeObject<VillageRequest>(after.Request).Validate();
            // Posting receipts are only valid for the request created by this entry, set to "1",
            // on the board whose fixture key matches the request's board.
            foreach (var p in patches.Where(p => p.Field.StartsWith("int:board.posted.", StringComparison.Ordinal)))
            {
                if (created == null || p.Field != "int:board.posted." + created.Id || p.After != "1")
                    throw new InvalidOperationException("Posting receipt has no matching privately funded request");
                ZDO target = Resolve(p);
                if (target != null && target.GetString("dimensional.valheim.dynasties.home-fixture", "") != created.Board.Key)
                    throw new InvalidOperationException("New request board identity changed");
            }
            // A new request must come with exactly one posting receipt.
            if (created != null && patches.Count(p => p.Field == "int:board.posted." + created.Id) != 1)
                throw new InvalidOperationException("New request needs its exact native posting receipt");
            // Completion receipts must name the entry's contract and carry its Delivered count as
            // text; Delivered 3 means After "3".
            foreach (var completed in patches.Where(p => p.Field.StartsWith("int:board.completed.", StringComparison.Ordinal)))
            {
                VillageRequest request = JsonConvert.DeserializeObject<VillageRequest>(after.Request) ?? throw new InvalidOperationException("Completion receipt has no contract");
                if (completed.Field != "int:board.completed." + request.Id ||
                    completed.After != request.Delivered.ToString(CultureInfo.InvariantCulture))
                    throw new InvalidOperationException("Completion receipt belongs to another contract");
            }
            // Only patches not yet at After are written, so records finished by an earlier attempt
            // are left alone.
            if (!worldDone) foreach (var p in patches) if (Read(p) != p.After) Write(p);
            if (!characterDone)
            {
                // Offer state is restored only when the before wallet carried it.
                if (hasOffers) owner.RemoteOffersState = after.Offers;
                owner.RemoteWorkState = after.Node; owner.RemoteJobState = after.Job;
                owner.Personal = personal; owner.Pack = pack; owner.Gear = gear; owner.LastMealDay = after.Meal;
                owner.Order = after.Order; owner.HomeProject = after.HomeProject;
                owner.X = after.X; owner.Y = after.Y; owner.Z = after.Z;
                // Adding only when absent keeps a rerun from registering the request twice.
                if (created != null && !DynastyPlugin.Instance.Family.Requests.Any(request => request.Id == created.Id)) DynastyPlugin.Instance.Family.Requests.Add(created);
                if (current != null)
                {
                    // The saved contract is validated again right before it overwrites the
                    // registered object.
                    JsonConvert.DeserializeObject<VillageRequest>(after.Request).Validate();
                    // Populate updates the registered request object in place, so other holders of
                    // that reference see the change; Replace gives its lists the saved contents.
                    JsonConvert.PopulateObject(after.Request, current, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                }
                // A loaded actor reloads its inventories and gear from the updated Person so the
                // scene matches the replayed state.
                if (DynastyPlugin.Instance.Actors.TryGetValue(owner.Id, out FamilyActor actor) && actor)
                    { actor.ReloadRemoteProperty(); actor.ApplyGear(); }
            }
        }
        /// <summary>
        /// Applies a character-only change with no world patches and no journal entry, then
        /// persists. It refuses new requests, networked sessions, unfinished recovery and workers
        /// with a loaded actor.
        /// </summary>
        internal static void CharacterOnly(Person p, RemoteWallet after, VillageRequest request = null)
        {
            if (after.NewRequest != "")
                throw new InvalidOperationException("New remote requests require their journalled registry transaction");
            // Networked play is refused, and BoardTransferRecovery.Recover must report success
            // before anything is applied.
            if (DynastyPlugin.Instance.Network.Networked || !BoardTransferRecovery.Recover())
                throw new InvalidOperationException("Remote character work waits for recovery");
            var personal = JsonConvert.DeserializeObject<List<PackItem>>(after.Personal);
            var pack = JsonConvert.DeserializeObject<List<PackItem>>(after.Pack);
            var gear = JsonConvert.DeserializeObject<List<GearSlot>>(after.Gear);
            // Capacity is checked before the actor test, so an oversized wallet throws its own
            // message first.
            ValidateProperty(p, personal, pack, gear);
            if (DynastyPlugin.Instance.Actors.TryGetValue(p.Id, out FamilyActor actor) && actor)
                throw new InvalidOperationException("Loaded worker owns its own work decisions");
            // Same size and finiteness rules as Replay, without the before wallet comparisons.
            if (after.Person != p.Id || after.Offers == null || after.Offers.Length > 1048576 || after.Job == null || after.Job.Length > 1048576 ||
                double.IsNaN(after.Meal) || double.IsInfinity(after.Meal) || !Finite(after.X) || !Finite(after.Y) || !Finite(after.Z))
                throw new InvalidOperationException("Invalid remote character transition");
            if (after.Offers != "") RemoteOffers.Parse(after.Offers, after.Person);
            if (after.Job != "") RemoteJobs.Validate(JsonConvert.DeserializeObject<RemoteJob>(after.Job), p.Id);
            if (after.Node != "") RemoteCottages.Validate(JsonConvert.DeserializeObject<RemoteHome>(after.Node), p.Id);
            if (request != null)
            {
                var changed = JsonConvert.DeserializeObject<VillageRequest>(after.Request) ?? throw new InvalidOperationException("Missing remote contract");
                // An attached contract must keep its id and stay assigned to this person.
                changed.Validate(); if (changed.Id != request.Id || changed.Worker != p.Id) throw new InvalidOperationException("Remote contract owner changed");
            }
            p.Personal = personal; p.Pack = pack; p.Gear = gear; p.LastMealDay = after.Meal;
            p.RemoteWorkState = after.Node; p.RemoteJobState = after.Job; p.RemoteOffersState = after.Offers;
            p.HomeProject = after.HomeProject;
            p.X = after.X; p.Y = after.Y; p.Z = after.Z;
            // The caller's request object is updated in place; Replace makes its lists take the
            // saved contents.
            if (request != null) JsonConvert.PopulateObject(after.Request, request, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            // Changes are persisted at once, since no journal entry covers this path.
            DynastyPlugin.Instance.Persist(null);
        }
        /// <summary>
        /// Treats both lists as multisets of built items: the total stack counts must match, and
        /// for each item on the left, the summed stack of all items NativePropertyTransfer.Same
        /// treats as equal must match on both sides. Before [wood 10] against after [wood 6] plus
        /// escrow [wood 4] gives 10 = 10 overall and for wood, so true.
        /// </summary>
        static bool SameGoods(IEnumerable<PackItem> before, IEnumerable<PackItem> after)
        {
            var left = before.Select(i => FamilyGear.Build(i) ?? throw new InvalidOperationException("Missing request funding prefab")).ToArray();
            var right = after.Select(i => FamilyGear.Build(i) ?? throw new InvalidOperationException("Missing request funding prefab")).ToArray();
            // Sums are taken as long so large stacks cannot overflow int.
            return left.Sum(i => (long)i.m_stack) == right.Sum(i => (long)i.m_stack) && left.All(item => left.Where(i => NativePropertyTransfer.Same(i, item)).Sum(i => (long)i.m_stack) == right.Where(i => NativePropertyTransfer.Same(i, item)).Sum(i => (long)i.m_stack));
        }
        /// <summary>
        /// A new household request is valid only as an open coin-reward Household job of the
        /// owner's own site, with no worker, while the before wallet carries no pending request and
        /// the after wallet no contract. Every wallet field except Personal must be unchanged, and
        /// the goods that leave Personal must equal the escrow exactly.
        /// </summary>
        static void ValidateCreation(Person owner, RemoteWallet before, RemoteWallet after, VillageRequest request)
        {
            request.Validate();
            HouseholdSite site = DynastyPlugin.Instance.Family.HomeOf(owner);
            if (before.NewRequest != "" || after.Request != "" || site == null || request.Employer != owner.Id || request.Project != site.Id ||
                request.Purpose != "Household" || request.Reward != "Coins" || request.State != "Open" || request.Worker != "" ||
                before.Order != after.Order || before.Alive != after.Alive || before.Soul != after.Soul || before.HomeSite != after.HomeSite ||
                before.Pack != after.Pack || before.Gear != after.Gear || before.Node != after.Node || before.Job != after.Job ||
                before.HomeProject != after.HomeProject || before.Meal != after.Meal ||
                before.X != after.X || before.Y != after.Y || before.Z != after.Z ||
                !SameGoods(JsonConvert.DeserializeObject<List<PackItem>>(before.Personal),
                    JsonConvert.DeserializeObject<List<PackItem>>(after.Personal).Concat(request.Escrow)))
                throw new InvalidOperationException("New household request must conserve exact private funding and existing property");
        }
        /// <summary>
        /// Creates a household request without the worker being loaded: checks that the worker is
        /// home, idle and not networked, finds the unloaded notice board record, and journals a
        /// single posting receipt through Execute together with the wallet that moves the escrow.
        /// </summary>
        internal static void CreateHouseholdRequest(Person owner, VillageRequest request, RemoteWallet after)
        {
            DynastyPlugin plugin = DynastyPlugin.Instance; FamilyState state = plugin.Family;
            // Service requests need family state version 3 or later; a request is also refused
            // when its id already exists or an Open or Accepted one has the same employer,
            // project, task, item and target.
            if ((BoardJobRules.Service(request) && state.Version < 3) ||
                !owner.Present || DepartureRules.Leaving(owner) ||
                owner.Order != "Home" || owner.BuildingHome || owner.HomeSite != null || plugin.Network.Networked ||
                (plugin.Actors.TryGetValue(owner.Id, out FamilyActor actor) && actor) || !BoardTransferRecovery.Recover() || state.Requests.Count >= 256 ||
                state.Requests.Any(q => q.Id == request.Id || (q.Employer == owner.Id && q.Project == request.Project && (q.State == "Open" || q.State == "Accepted") && q.Task == request.Task && q.Item == request.Item && q.Target.Key == request.Target.Key)))
                throw new InvalidOperationException("New remote household request is already active or waits for authority/recovery");
            RemoteWallet before = Capture(owner);
            // NewRequest is set on the after wallet before validation, and the same wallet is what
            // gets journalled.
            after.NewRequest = Json(request); ValidateCreation(owner, before, after, request);
            // Gathers the records of the sectors around the board's zone; more than 4096 aborts
            // the search.
            var nearby = new List<ZDO>(); ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(request.Board.X, request.Board.Y, request.Board.Z)), new SimulationDistance(1, 0, true), nearby);
            if (nearby.Count > 4096) throw new InvalidOperationException("Too many nearby native records for a bounded board posting inspection");
            // The board is the notice board record within .05 of the stored board point with the
            // same fixture key, and RemoteJobs.Access must allow the local player.
            ZDO board = nearby.FirstOrDefault(data => Vector3.Distance(data.GetPosition(), new Vector3(request.Board.X, request.Board.Y, request.Board.Z)) < .05f &&
                data.GetPrefab() == "Dynasties_NoticeBoard".GetStableHashCode() && data.GetString("dimensional.valheim.dynasties.home-fixture", "") == request.Board.Key && RemoteJobs.Access(data, Player.m_localPlayer.GetPlayerID()));
            // A loaded board is refused; the posting goes through the unloaded record only.
            if (board == null || ZNetScene.instance.FindInstance(board.m_uid)) throw new InvalidOperationException("New remote request needs its actual known unloaded board");
            var patch = new RemotePatch { Key = BackgroundTimber.Identify(board), Prefab = board.GetPrefab(), Field = "int:board.posted." + request.Id, After = "1" };
            // Before is read from the record; an unset int reads "0", so any other value means
            // this id was already posted.
            patch.Before = Read(patch);
            if (patch.Before != "0") throw new InvalidOperationException("This posting identity already has a native receipt");
            Execute(owner, new List<RemotePatch> { patch }, after);
        }
        /// <summary>
        /// Checks counts and distinct gear slots, then places every item into scratch inventories
        /// to prove it fits: personal in 4 by 2, work in 4 by 3 or 8 by 3 with a backpack. Insert
        /// must take the whole stack, so nine separate non-stacking personal items fail on the
        /// ninth.
        /// </summary>
        static void ValidateProperty(Person p, List<PackItem> personal, List<PackItem> pack, List<GearSlot> gear)
        {
            if (personal.Count > 128 || pack.Count > 128 || gear.Count > FamilyState.GearSlots.Length || gear.Select(g => g.Slot).Distinct().Count() != gear.Count)
                throw new InvalidOperationException("Invalid remote property bounds");
            var privateTransaction = new Inventory("Remote private capacity", null, 4, 2);
            var work = new Inventory("Remote work capacity", null, FamilyState.HasBackpack(p) ? 8 : 4, 3);
            foreach (var item in personal)
            {
                ItemDrop.ItemData build = FamilyGear.Build(item) ?? throw new InvalidOperationException("Missing private prefab");
                if (NativePropertyTransfer.Insert(privateTransaction, build) != build.m_stack) throw new InvalidOperationException("Remote private inventory is full");
            }
            foreach (var item in pack)
            {
                ItemDrop.ItemData build = FamilyGear.Build(item) ?? throw new InvalidOperationException("Missing work prefab");
                if (NativePropertyTransfer.Insert(work, build) != build.m_stack) throw new InvalidOperationException("Remote work pack is full");
            }
            // Gear slots must be among FamilyState.GearSlots and each entry must build.
            foreach (var g in gear) if (!FamilyState.GearSlots.Contains(g.Slot) || FamilyGear.Build(g) == null) throw new InvalidOperationException("Invalid remote equipment");
        }
        /// <summary>
        /// Journals one remote transaction: a fresh before wallet, the Before strings, the full
        /// patches and the after wallet, marked "remote:" plus the person id.
        /// </summary>
        internal static void Execute(Person p, List<RemotePatch> patches, RemoteWallet after, VillageRequest q = null)
        {
            RemoteWallet before = Capture(p, q);
            // The closure is handed to ExecuteRemote as a check; it throws if the worker's
            // property or any patch target differs from what was captured here.
            BoardTransferRecovery.ExecuteRemote(new WageEntry { Treasury = "remote:" + p.Id, Person = p.Id,
            SourceBefore = Json(patches.Select(a => a.Before)), SourceAfter = Json(patches), WalletBefore = Json(before), WalletAfter = Json(after), UntilBefore = 0, UntilAfter = 1 },
            () => { if (Property(Capture(p, q)) != Property(before) || patches.Any(b => Read(b) != b.Before)) throw new InvalidOperationException("Remote participants changed before intent commit"); });
        }
    }

}

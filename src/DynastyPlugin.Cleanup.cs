/*
 * Runs a self-checking recovery test for split saves and migrates objects and items from removed
 * content onto native prefabs. RemoteTransferValidation stages a fixture person, charges Wood to
 * spawn a floor piece through a remote transaction, saves the scenario to JSON and triggers one
 * native save before idling. A later launch with the recover flag reads that JSON, runs recovery,
 * verifies the result and quits. RemovedContentMigration aliases the prefab and item hash tables,
 * rewrites loaded ZDOs to native prefabs and attaches plot and cargo components.
 * LegacyContainerCargo then moves or drops leftover pile stock, and RemovedContentRules renames
 * items in saved family data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    static class RemoteTransferValidation
    {
        /// <summary>
        /// Each Check appends one PASS or FAIL line here, so the file records every step in order,
        /// across separate launches.
        /// </summary>
        static string Report => Path.Combine(Paths.GameRootPath, "remote-transfer-validation.txt");
        /// <summary>
        /// Written by the staging run and read back by the recover or repair launch, so these
        /// identifiers must survive a process restart.
        /// </summary>
        static string Saved => Path.Combine(Paths.GameRootPath, "remote-transfer-scenario.json");

        /// <summary>
        /// Holds the fixture person's Id, the three GUID strings created at staging, and Side,
        /// which is either "world-only" or "character-only".
        /// </summary>
        sealed class Scenario
        {
            public string Person = "", Piece = "", Project = "", Mark = "", Side = "";
        }

        /// <summary>
        /// Writes the result before throwing, so a failure is recorded and the caller stops at that
        /// step.
        /// </summary>
        static void Check(bool ok, string text)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
            if (!ok) throw new InvalidOperationException(text);
        }

        /// <summary>
        /// Single throws unless exactly one person has the saved Id. The expected counts come from
        /// staging: 2 Wood and 3 Stone were given, and the recorded before-state left out the Wood.
        /// </summary>
        static void Verify(Scenario state)
        {
            var restored = DynastyPlugin.Instance.Family.People.Single(p => p.Id == state.Person);
            // After a correct charge, no Wood remains and the Stone still totals 3. A second
            // charge, or a lost or duplicated Stone, fails this check.
            Check(!restored.Personal.Any(i => i.Prefab == "Wood") && restored.Personal.Where(i => i.Prefab == "Stone").Sum(i => i.Stack) == 3, "Native material cost is charged exactly once while unrelated private Stone remains");
            Check(FamilyGear.Build(restored.Personal.Single(i => i.Prefab == "Stone")).m_customData["remote.crash"] == state.Mark, "Unrelated native instance metadata survives remote recovery");
            // Resolve can return null, so that is tested before the prefab hash and the project
            // tag are read.
            var zdo = BackgroundTimber.Resolve(state.Piece);
            Check(zdo != null && zdo.GetPrefab() == "wood_floor".GetStableHashCode() && zdo.GetString("remote.project", "") == state.Project,
                "Exactly one stable paid native building piece survives remote recovery");
        }

        // Remote acknowledgements live in their own bootstrap files. Valheim's
        // identical file containers share a run directory, while this bootstrap
        // must outlive its native character-only or world-only save.
        internal static IEnumerator Run()
        {
            // Outside the isolated test setup, the coroutine ends without touching the game.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            var player = Player.m_localPlayer;
            // God mode, ghost mode and a zero pickup range keep the player from being harmed or
            // picking up items while the inventories are measured.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0;
            if (Environment.GetCommandLineArgs().Contains("-dynasties-remote-transfer-recover"))
            {
                var resumed = JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved));
                // Recovery runs before Verify. Running it again and verifying again checks that a
                // second pass changes nothing.
                Check(BoardTransferRecovery.Recover(), "Remote split-save journal recovers before new work");
                Verify(resumed);
                Check(BoardTransferRecovery.Recover(), "Repeated remote recovery is idempotent");
                Verify(resumed);
                // Persists the mod state and the acknowledgement baseline before the wait, so the
                // receipts exist when recovery runs a third time.
                plugin.Persist();
                NativeTransactionAcknowledgements.SaveBaseline();
                // Remote acknowledgement lands on the network thread. Allow the
                // writer to finish before the host declares a graceful shutdown.
                yield return new WaitForSeconds(5);
                Check(BoardTransferRecovery.Recover(), "Durable remote receipts remain consistent");
                Verify(resumed);
                // Opens the "board" journal for this world and player. The check expects no
                // pending entries and Floor equal to Last.
                var remoteLedger = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), family.World, player.GetPlayerID(), "board").Load();
                Check(remoteLedger.Entries.Count == 0 && remoteLedger.Floor == remoteLedger.Last, "Remote journal compacts only after both native writers acknowledge receipts");
                File.AppendAllText(Report, "REMOTE_TRANSFER_RECOVERED " + resumed.Side + "\n");
                // The recover branch quits here and never stages a new scenario.
                Application.Quit();
                yield break;
            }
            // Unlike the recover branch, this branch does not end the coroutine, so a new scenario
            // is staged after the repair.
            if (Environment.GetCommandLineArgs().Contains("-dynasties-remote-transfer-repair-fixture"))
            {
                var old = JsonConvert.DeserializeObject<Scenario>(File.ReadAllText(Saved));
                // Refuses to repair unless the stored person is the world-only fixture by name.
                Check(family.People.Single(p => p.Id == old.Person).Name == "Remote interruption world-only", "Repair is confined to the known isolated world-only fixture");
                // Single throws unless the journal holds exactly one entry for that person.
                var entry = new WageJournal(Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "transactions"), family.World, player.GetPlayerID(), "board").Load()
                    .Entries.Single(e => e.Person == old.Person);
                // The entry's SourceAfter is the serialized patch list. It must be the single
                // spawn patch recorded at staging before it is replayed.
                var intent = JsonConvert.DeserializeObject<List<RemotePatch>>(entry.SourceAfter);
                Check(intent.Count == 1 && intent[0].Field == "spawn" && intent[0].Key == old.Piece && intent[0].Prefab == "wood_floor".GetStableHashCode() && intent[0].Project == old.Project,
                    "Original durable intent proves the exact missing paid fixture");
                RemoteTransactions.Replay(entry, true, false);
                Verify(old);
                NativeTransactionAcknowledgements.SaveBaseline();
                File.AppendAllText(Report, "ISOLATED_PRIOR_DIRTY_CHUNK_FIXTURE_RESTORED_FROM_ORIGINAL_INTENT\n");
            }
            // Residents are ordered to stay, and their actor components are disabled and made
            // kinematic so they cannot move or act during the test.
            foreach (var actor in family.Residents) actor.Order = "Stay";
            foreach (var body in plugin.Actors.Values)
            {
                body.enabled = body.Brain.enabled = body.Body.enabled = false;
                body.GetComponent<Rigidbody>().isKinematic = true;
            }
            foreach (var plot in SceneIndex.Get<CottagePlot>().Where(p => p && p.Approved && !p.Completed))
            {
                // Ownership is claimed first so the pause flag is written by the owning peer.
                plot.GetComponent<ZNetView>().ClaimOwnership();
                plot.Data.Set("cottage.paused", true);
            }
            // Any launch without the world-only flag stages the character-only side.
            var side = Environment.GetCommandLineArgs().Contains("-dynasties-remote-transfer-world-only") ? "world-only" : "character-only";
            var state = new Scenario { Piece = Guid.NewGuid().ToString("N"), Project = Guid.NewGuid().ToString("N"), Mark = Guid.NewGuid().ToString("N"), Side = side };
            // The piece is placed 2200 units along x and 50 units above the player.
            var origin = player.transform.position + new Vector3(2200, 50, 0);
            // LastMealDay is set 100 days ahead of the current world day.
            var person = new Person { Name = "Remote interruption " + side, Age = 24, Works = false, Order = "Stay", X = origin.x, Y = origin.y, Z = origin.z, LastMealDay = plugin.WorldDays + 100 };
            family.People.Add(person);
            state.Person = person.Id;
            var older = FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 2 });
            var stone = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 3 });
            // A fresh GUID in the Stone's custom data lets Verify confirm that this exact
            // instance's metadata survives.
            stone.m_customData["remote.crash"] = state.Mark;
            person.Personal.Add(FamilyGear.SaveCargo(older));
            person.Personal.Add(FamilyGear.SaveCargo(stone));
            // The captured state is edited so its Personal list lacks Wood. Executing against this
            // before-state charges the 2 Wood and leaves the Stone alone.
            var before = RemoteTransactions.Capture(person, null);
            before.Personal = RemoteTransactions.Json(person.Personal.Where(i => i.Prefab != "Wood").ToList());
            var patch = new RemotePatch { Key = state.Piece, Field = "spawn", Before = "absent", After = "present",
                Prefab = "wood_floor".GetStableHashCode(), Part = 0, Project = state.Project, Fixture = Guid.NewGuid().ToString("N"),
                Position = origin, Rotation = Quaternion.identity, Creator = player.GetPlayerID() };
            // Applies the spawn patch, and Verify confirms the charge and the piece before the
            // scenario is written to disk.
            RemoteTransactions.Execute(person, new List<RemotePatch> { patch }, before, null);
            Verify(state);
            File.WriteAllText(Saved, JsonConvert.SerializeObject(state));
            plugin.Persist();
            // Both native writers must have a chance to acknowledge the exact
            // character profile or host sidecar while the mod journal remains.
            if (side == "world-only") ZNet.instance.Save(true, false, false);
            else Game.instance.SavePlayerProfile(true);
            // Waits, reports readiness, then idles forever so the process stays alive until it is
            // stopped from outside.
            yield return new WaitForSeconds(5);
            File.AppendAllText(Report, "REMOTE_CRASH_READY " + side + "\n");
            while (true) yield return new WaitForSeconds(1);
        }
    }

    static class RemovedContentMigration
    {
        /// <summary>
        /// ZDO key holding the resource name of a converted pile. A non-empty value is what marks a
        /// container as carrying legacy cargo.
        /// </summary>
        internal const string ResourceKey = "dynasties.legacy.resource";

        /// <summary>
        /// Maps each removed prefab name to the native prefab it becomes. The static constructor
        /// adds every resource pile on top of these entries.
        /// </summary>
        internal static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            ["Dynasties_RoughStool"] = "piece_chair",
            ["Dynasties_CottagePlot"] = "piece_chest_wood",
            ["Dynasties_SettlerHomePlot"] = "piece_chest_wood",
            ["Dynasties_WoodenRake"] = "Cultivator",
            ["DynastiesManure"] = "Guck",
            ["DynastiesFertiliser"] = "Coal"
        };

        /// <summary>
        /// Each resource pile name maps to the wooden chest, so its stock can later be moved into
        /// that chest's inventory.
        /// </summary>
        static RemovedContentMigration()
        {
            foreach (var resource in MeadowsPieces.Resources)
                Aliases[MeadowsPieces.Pile(resource)] = "piece_chest_wood";
        }

        /// <summary>
        /// True only when both test flags are present, -savedir has a following argument, and that
        /// path equals a fixed directory, ignoring case and a trailing separator. If -savedir is
        /// the last argument, dir + 1 equals Length and the result is false.
        /// </summary>
        internal static bool IsolatedTest
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                var dir = Array.IndexOf(args, "-savedir");
                return args.Contains("-dynasties-cleanup-test") && args.Contains("-dynasties-isolated") && dir >= 0 && dir + 1 < args.Length
                    && string.Equals(Path.GetFullPath(args[dir + 1]).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath("F:/GitHub/ZalvaTor/.local/dynasties-test-cleanup"), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads the scene's private name-hash table. Each removed name's hash is pointed at the
        /// GameObject of its target, so saved ZDOs still carrying the old hash can be instantiated.
        /// Aliases whose target is not registered are skipped.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            if (!IsolatedTest) return;
            var byHash = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            foreach (var alias in Aliases)
                if (byHash.TryGetValue(alias.Value.GetStableHashCode(), out var real)) byHash[alias.Key.GetStableHashCode()] = real;
            // Item aliases are also applied here when the ObjectDB already exists.
            if (ObjectDB.instance) RegisterItems(ObjectDB.instance);
        }

        /// <summary>
        /// Does the same for the three removed items, pointing each old hash at the ObjectDB entry
        /// of its native replacement.
        /// </summary>
        internal static void RegisterItems(ObjectDB db)
        {
            if (!IsolatedTest) return;
            var byHash = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByHash").GetValue(db);
            foreach (var old in new[] { "Dynasties_WoodenRake", "DynastiesManure", "DynastiesFertiliser" })
                if (byHash.TryGetValue(RemovedContentRules.ItemPrefab(old).GetStableHashCode(), out var real)) byHash[old.GetStableHashCode()] = real;
        }

        /// <summary>
        /// Each component is added only if it is missing, so calling this on several hooks for the
        /// same object is harmless.
        /// </summary>
        internal static void Attach(GameObject go)
        {
            if (!IsolatedTest) return;
            var view = go.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            var zdo = view.GetZDO();
            if (zdo.GetBool("cottage.designated")) { if (!go.GetComponent<CottagePlot>()) go.AddComponent<CottagePlot>(); if (!go.GetComponent<CottagePlotBoundary>()) go.AddComponent<CottagePlotBoundary>(); }
            if (zdo.GetString(ResourceKey, "") != "" && !go.GetComponent<LegacyContainerCargo>()) go.AddComponent<LegacyContainerCargo>();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class SceneAliases { static bool Prepare() => IsolatedTest; [HarmonyPriority(Priority.Last)] static void Postfix(ZNetScene __instance) { Register(__instance); } }

        [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
        static class ItemAliases { static bool Prepare() => IsolatedTest; static void Postfix(ObjectDB __instance) { RegisterItems(__instance); } }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        static class MigrateLoadedObject
        {
            static bool Prepare() => IsolatedTest;
            /// <summary>
            /// Only the owner rewrites the ZDO. It flags plots, sets fourBeds only for the settler
            /// home plot, records a pile's resource name, then replaces the stored prefab hash so
            /// later loads use the native prefab.
            /// </summary>
            static void Postfix(ZDO zdo, GameObject __result)
            {
                if (!__result) return;
                var view = __result.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                // Scans the aliases for each created object. When nothing matches, FirstOrDefault
                // returns a pair whose Key is null.
                var old = Aliases.FirstOrDefault(p => p.Key.GetStableHashCode() == zdo.GetPrefab());
                if (old.Key == null) return;
                if (old.Key == "Dynasties_CottagePlot" || old.Key == "Dynasties_SettlerHomePlot") { zdo.Set("cottage.designated", true); zdo.Set("cottage.fourBeds", old.Key == "Dynasties_SettlerHomePlot"); }
                foreach (var resource in MeadowsPieces.Resources) if (old.Key == MeadowsPieces.Pile(resource)) zdo.Set(ResourceKey, resource);
                zdo.SetPrefab(old.Value.GetStableHashCode());
                Attach(__result);
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        static class RestoreNativeProject
        {
            static bool Prepare() => IsolatedTest;
            /// <summary>
            /// Containers that load directly as native chests still get their components from the
            /// ZDO flags.
            /// </summary>
            static void Postfix(Container __instance) => Attach(__instance.gameObject);
        }
    }

    public sealed class LegacyContainerCargo : MonoBehaviour
    {
        /// <summary>
        /// Next Time.time at which Update may call Recover.
        /// </summary>
        float _next;

        /// <summary>
        /// Moves the ZDO's stockpile count into the chest, one stack at a time, while this peer
        /// owns it and nobody has it open.
        /// </summary>
        internal void Recover()
        {
            if (!RemovedContentMigration.IsolatedTest) return;
            var view = GetComponent<ZNetView>(); var c = GetComponent<Container>();
            if (!view || !view.IsValid() || !view.IsOwner() || !c || c.IsInUse()) return;
            var zdo = view.GetZDO(); var resource = zdo.GetString(RemovedContentMigration.ResourceKey, "");
            if (resource == "") return;
            // A ghost pile opened while silently dropping its cargo must not be
            // overwritten by that listing. Reload the canonical native chest first.
            AccessTools.Method(typeof(Container), "Load").Invoke(c, null);
            var inv = c.GetInventory();
            if (inv == null) return;
            while (true)
            {
                var proto = FamilyGear.Build(new GearSlot { Prefab = resource });
                if (proto == null) return;
                // Moves the smallest of the remaining count, the maximum stack size and the room
                // left. With a count of 120, a max stack of 50 and room for 30, 30 items move.
                var moving = Math.Min(zdo.GetInt("dynasties.stockpile.count"), Math.Min(proto.m_shared.m_maxStackSize, FamilyWork.RoomFor(inv, proto)));
                if (moving <= 0) return;
                proto.m_stack = moving;
                // When AddItem fails, the count is left unchanged so nothing is lost.
                if (!inv.AddItem(proto)) return;
                // The count is reduced and the chest is saved after every stack, so an
                // interruption loses or duplicates at most one step.
                zdo.Set("dynasties.stockpile.count", zdo.GetInt("dynasties.stockpile.count") - moving);
                AccessTools.Method(typeof(Container), "Save").Invoke(c, null);
                if (zdo.GetInt("dynasties.stockpile.count") <= 0) return;
            }
        }
        /// <summary>
        /// Throttles recovery to once every two seconds.
        /// </summary>
        void Update() { if (Time.time < _next) return; _next = Time.time + 2; Recover(); }

        // A removed pile's remaining stock must still resolve to real saved
        // items instead of disappearing with its ghost prefab.
        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        static class DropPendingCargo
        {
            static bool Prepare() => RemovedContentMigration.IsolatedTest;

            /// <summary>
            /// Runs before the container is destroyed and drops the remaining count in full stacks.
            /// With 120 left and a max stack of 50, it drops 50, 50, then 20.
            /// </summary>
            static void Prefix(Container __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                var zdo = view.GetZDO();
                var resource = zdo.GetString(RemovedContentMigration.ResourceKey, "");
                if (resource == "") return;
                while (zdo.GetInt("dynasties.stockpile.count") > 0)
                {
                    var proto = FamilyGear.Build(new GearSlot { Prefab = resource });
                    if (proto == null) return;
                    var stack = Math.Min(zdo.GetInt("dynasties.stockpile.count"), proto.m_shared.m_maxStackSize);
                    proto.m_stack = stack;
                    // If a drop fails, the loop stops and the rest of the count stays on the ZDO.
                    if (!ItemDrop.DropItem(proto, stack, __instance.transform.position + Vector3.up, Quaternion.identity)) return;
                    zdo.Set("dynasties.stockpile.count", zdo.GetInt("dynasties.stockpile.count") - stack);
                }
            }
        }
    }

    public static class RemovedContentRules
    {
        /// <summary>
        /// Maps the three removed items to native ones. Any other name is returned unchanged.
        /// </summary>
        public static string ItemPrefab(string prefab) => prefab switch { "Dynasties_WoodenRake" => "Cultivator",
            "DynastiesManure" => "Guck", "DynastiesFertiliser" => "Coal", _ => prefab };

        /// <summary>
        /// Unlike the other entry points, this one is not limited to the isolated test. It clears
        /// privy and mess state, resets each relief day, and renames items in Gear, Pack and
        /// Personal, treating a null list as empty.
        /// </summary>
        public static void Migrate(FamilyState family)
        {
            family.HasPrivy = false;
            family.Messes?.Clear();
            foreach (var person in family.People)
            {
                person.LastReliefDay = -1;
                foreach (var slot in person.Gear ?? new List<GearSlot>())
                {
                    var item = ItemPrefab(slot.Prefab);
                    if (item != slot.Prefab) slot.Prefab = item;
                }
                foreach (var item in (person.Pack ?? new List<PackItem>()).Concat(person.Personal ?? new List<PackItem>()))
                {
                    var canonical = ItemPrefab(item.Prefab);
                    if (canonical != item.Prefab) item.Prefab = canonical;
                }
            }
        }
    }
}

/*
 * Runs two in-game coroutine checks and holds a time-limited cache of humanoid pathfinding
 * answers. Each check writes PASS/FAIL lines to a text report, throws on the first failure,
 * restores what it touched in finally blocks, and quits the application. The resident-plans check
 * freezes every family actor and waits for the builder's home project to load. It then compares
 * family JSON snapshots around plan reads and conversation clicks. The route cache keys answers by
 * rounded endpoints and query kind, and Harmony postfixes wipe it whenever pieces or terrain
 * change.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ZalvaTor
{
    // Opens the real native conversation and verifies visible resident intentions.
    internal static class ResidentPlansSmoke
    {
        internal static IEnumerator Run()
        {
            var p = DynastyPlugin.Instance;
            var player = Player.m_localPlayer;
            FamilyState family = p.Family;
            string report = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dynasties-resident-plans-test.txt");
            File.WriteAllText(report, "Read-only native resident plans conversation.\n");
            // Each result is appended before throwing, so the report shows which step stopped the
            // run. The throw then leaves through the finally blocks that restore state.
            void Check(bool ok, string why) { File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n"); if (!ok) throw new Exception(why); }
            // Disabled actors and brains, cleared targets and kinematic rigidbodies keep residents
            // from moving or acting during the test. Later position and snapshot comparisons then
            // reflect only the test's own edits.
            foreach (var a in p.Actors.Values) { a.enabled = false; a.Brain.enabled = false; a.Brain.ClearTarget(); a.GetComponent<Rigidbody>().isKinematic = true; }
            // Single throws unless exactly one actor carries this name.
            FamilyActor actor = p.Actors.Values.Single(a => a.Person.Name == "Material purchase builder");
            Person person = actor.Person;
            double originalLastMeal = person.LastMealDay;
            ZDO home = BackgroundTimber.Resolve(person.HomeProject);
            // The player is placed eight units from the home project, close enough for that area
            // to load.
            player.transform.position = home.GetPosition() + Vector3.right * 8;
            player.SetGodMode(true); player.SetGhostMode(true); p.Panel = false;
            float until = Time.time + 60;
            // Polls once per second for up to 60 seconds. Forgetting cached CottagePlot entries on
            // each pass makes the scene index look again, so a plot that loaded since the last
            // pass can be found.
            while (!CottageProcurement.For(actor) && Time.time < until) { SceneIndex.Forget<CottagePlot>(); yield return new WaitForSeconds(1); }
            Check(CottageProcurement.For(actor), "Load the actual paused reserved home project.");
            var cue = p.GetComponent<CompanionConversation>();
            // Reflection reaches the private wishes timer. Setting it an hour ahead keeps it from
            // coming due while the test runs, and the outer finally puts the old value back.
            var timerField = AccessTools.Field(typeof(CompanionConversation), "_nextWishes");
            float originalTimer = (float)timerField.GetValue(cue);
            timerField.SetValue(cue, Time.time + 3600);
            Vector3 actorPosition = actor.transform.position;
            // Marking the builder as fed today keeps hunger out of the plan text until the hunger
            // case sets it on purpose.
            person.LastMealDay = p.WorldDays;
            try {
            // These captured values are the baseline for every later no-change check.
            string family0 = FamilyJson.Write(family, false);
            int coins0 = actor.PersonalCoins, wood0 = VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood"), progress0 = CottageProcurement.For(actor).Progress;
            // Projected wood includes loaded homes' five starting firewood; base and independent-island offers stay unchanged.
            Dictionary<string, int> normal = Cottage.Cost(Cottage.SettlerParts, false), loaded = Cottage.Cost(Cottage.SettlerParts, true);
            // Example: if the normal settler cost lists N wood, the loaded cost must list N+5 with
            // equal stone, and the fire pit recipe must still ask for 2 wood.
            Check(loaded["Wood"] - normal["Wood"] == 5 && loaded["Stone"] == normal["Stone"] &&
                Cottage.Requirements(ZNetScene.instance.GetPrefab("fire_pit"), false).First(r => r.m_resItem.name == "Wood").m_amount == 2,
                "Loaded homes pay five extra starting firewood while independent-island native recipes keep their separate existing fuel budget.");
            string text = ResidentPlans.Describe(actor);
            Check(text.Contains("commands stay reserved") && text.Contains("paused") && text.Contains("Private savings: " + coins0) && text.Contains("private supplies and savings"),
                "A builder explains command reservation, actual paused progress and personal construction savings.");
            Check(family0 == FamilyJson.Write(family, false), "Reading intentions mutates no family, orders, wishes, trade records or saved project reservation.");
            var seller = p.Actors.Values.Single(a => a.Person.Name == "Material purchase seller");
            // The seller's fields are captured so the inner finally can restore them even when a
            // check throws.
            string originalPriority = seller.Person.WorkPriority, originalStatus = seller.WorkStatus, originalChore = seller.Chore, originalOrder = seller.Person.Order;
            bool originalWorks = seller.Person.Works; double originalSellerMeal = seller.Person.LastMealDay;
            try {
                // Giving a woodcutter priority to a worker with no axe sets up the missing-tool
                // case. The chore is emptied before the check runs.
                seller.Person.WorkPriority = "Woodcutter"; seller.Person.Order = "Home"; seller.Person.Works = true; seller.Person.LastMealDay = p.WorldDays; seller.Chore = "";
                // The check expects that asking for a woodcutting target returns null and leaves a
                // work status that mentions an axe.
                Check(!VillageBarter.HasTool(seller, "Axe", 0) && FamilyWoodcutting.Target(seller) == null && seller.WorkStatus.ToLowerInvariant().Contains("axe"),
                    "Actual native tool readiness produces an equipped-axe blocker for the untooled worker.");
                string before = FamilyJson.Write(family, false);
                Check(ResidentPlans.Describe(seller).Contains(seller.WorkStatus) && before == FamilyJson.Write(family, false),
                    "Read-only plans explain the actual missing-tool blocker without changing assignment or ownership.");
            } finally { seller.Person.WorkPriority = originalPriority; seller.Person.Order = originalOrder; seller.Person.Works = originalWorks; seller.Person.LastMealDay = originalSellerMeal; seller.WorkStatus = originalStatus; seller.Chore = originalChore; }
            // A meal day of -100 makes the builder long overdue for food, so the plan text must
            // put cooking first. The value is reset right after the check.
            person.LastMealDay = -100; Check(ResidentPlans.Describe(actor).Contains("First: find or cook"), "Urgent hunger appears before construction in the resident's plans."); person.LastMealDay = p.WorldDays;
            // The builder is moved two units in front of the player, and both rigidbodies are
            // synced to their transforms. The failure message below reports nearness and
            // sociability, which the conversation depends on.
            actor.transform.position = player.transform.position + Vector3.forward * 2;
            actor.GetComponent<Rigidbody>().position = actor.transform.position; player.GetComponent<Rigidbody>().position = player.transform.position;
            // The inventory is hidden before opening, and one frame is yielded so the conversation
            // view exists before it is looked up by name.
            InventoryGui.instance.Hide(); cue.Open(actor); yield return null;
            Check(GameObject.Find("DynastiesConversation"), "Native conversation remains open after initialization. visible=" +
                p.ConversationOpen + " panel=" + p.Panel + " inventory=" + InventoryGui.IsVisible() + " near=" + p.Near(person) + " social=" + actor.Brain.CanSocialize);
            ConversationTopic("What are you planning?").onClick.Invoke(); yield return null;
            var view = GameObject.Find("DynastiesConversation");
            // First throws if no text starts with "My role:". ForceMeshUpdate refreshes the layout
            // so isTextOverflowing reflects the reply now shown.
            var reply = view.GetComponentsInChildren<TMP_Text>().First(t => t.text.StartsWith("My role:"));
            reply.ForceMeshUpdate();
            Check(reply.text.Contains("paused") && !reply.isTextOverflowing, "Actual native conversation displays the resident plan without clipped text.");
            // No button may be labelled with a "Work:" prefix or "Come with me", because the
            // builder's commands are reserved.
            Check(!view.GetComponentsInChildren<Button>().Any(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("Work:") || b.GetComponentInChildren<TMP_Text>().text == "Come with me"),
                "Read-only planning does not expose reserved builder command actions.");
            ConversationTopic("Check your plans again").onClick.Invoke(); yield return null;
            // After a refresh, coins, wood count and progress must equal the values captured
            // before the conversation opened, and the project must still be paused.
            Check(person.BuildingHome && actor.PersonalCoins == coins0 && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Wood") == wood0 && CottageProcurement.For(actor).Progress == progress0 && CottageProcurement.For(actor).Paused,
                "Refreshing plans preserves actual private goods, prior work cargo, paused construction and command reservation.");
            ConversationSmoke.Capture(GameObject.Find("DynastiesConversation"), "dynasties-resident-plans.png");
            yield return new WaitForSeconds(2);
            } finally { cue.Close(); person.LastMealDay = originalLastMeal; actor.transform.position = actorPosition; timerField.SetValue(cue, originalTimer); p.Persist(); }
            // This is reached only when every check passed, since a failed check throws past this
            // line.
            File.AppendAllText(report, "RESIDENT_PLANS_PASSED\n"); Application.Quit();
        }
        /// <summary>
        /// Single throws unless exactly one button has this exact label.
        /// </summary>
        internal static Button ConversationTopic(string label) => GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == label);
    }

    // Private readiness cache for exact native route requests across all consumers.
    internal static class RouteMemory
    {
        /// <summary>
        /// Found routes are reused for 120 seconds and missing ones for 30, so a blocked route is
        /// asked again sooner.
        /// </summary>
        private const float OpenSeconds = 120, BlockedSeconds = 30;
        private const int MaxEntries = 4096;
        /// <summary>
        /// Keys round both endpoints to whole units and record whether a full walking path was
        /// asked for. For example, (10.4, 0, 3.6) and (9.6, 0.2, 4.4) share the endpoint (10, 0,
        /// 4).
        /// </summary>
        private static readonly Dictionary<(Vector3Int, Vector3Int, bool), (bool Found, float Until)> Known = new();
        /// <summary>
        /// Shared buffer that only receives GetPath output. It is cleared before each query, and
        /// the points are never returned.
        /// </summary>
        private static readonly List<Vector3> Scratch = new();
        internal static bool Walk(Vector3 from, Vector3 to) => Recall(from, to, true);
        internal static bool Have(Vector3 from, Vector3 to) => Recall(from, to, false);
        private static bool Recall(Vector3 from, Vector3 to, bool walk)
        {
            var key = (Vector3Int.RoundToInt(from), Vector3Int.RoundToInt(to), walk); float now = Time.time;
            // A saved answer is used only before its expiry. Expired entries stay in the map until
            // they are overwritten or the cache is cleared.
            if (Known.TryGetValue(key, out var saved) && now < saved.Until) return saved.Found;
            Scratch.Clear(); bool found = walk
                ? Pathfinding.instance.GetPath(from, to, Scratch, Pathfinding.AgentType.Humanoid, true)
                : Pathfinding.instance.HavePath(from, to, Pathfinding.AgentType.Humanoid);
            // At 4096 entries the whole map is emptied rather than evicting single entries. The
            // fresh answer is then stored with its lifetime.
            if (Known.Count >= MaxEntries) Known.Clear(); Known[key] = (found, now + (found ? OpenSeconds : BlockedSeconds)); return found;
        }
        internal static void Forget() { Known.Clear(); }
        /// <summary>
        /// Returns null when the name matches several overloads, so the Prepare methods below skip
        /// that patch instead of failing.
        /// </summary>
        private static System.Reflection.MethodBase Target(Type type, string name)
        { try { return AccessTools.Method(type, name); } catch (System.Reflection.AmbiguousMatchException) { return null; } }
        /// <summary>
        /// Each nested patch clears the whole cache after its target runs, because a piece
        /// appearing or breaking, or a terrain edit, can open or close routes.
        /// </summary>
        [HarmonyPatch] private static class PieceAppeared
        {
            static System.Reflection.MethodBase TargetMethod() => RouteMemory.Target(typeof(Piece), "Awake");
            static bool Prepare() => TargetMethod() != null; static void Postfix() => Forget();
        }
        [HarmonyPatch] private static class PieceDestroyed
        {
            static System.Reflection.MethodBase TargetMethod() => RouteMemory.Target(typeof(WearNTear), "Destroy");
            static bool Prepare() => TargetMethod() != null; static void Postfix() => Forget();
        }
        [HarmonyPatch] private static class PieceGone
        {
            static System.Reflection.MethodBase TargetMethod() => RouteMemory.Target(typeof(WearNTear), "OnDestroy");
            static bool Prepare() => TargetMethod() != null; static void Postfix() => Forget();
        }
        [HarmonyPatch] private static class TerrainChanged
        {
            static System.Reflection.MethodBase TargetMethod() => RouteMemory.Target(typeof(TerrainComp), "DoOperation");
            static bool Prepare() => TargetMethod() != null; static void Postfix() => Forget();
        }
        [HarmonyPatch] private static class TerrainLoaded
        {
            static System.Reflection.MethodBase TargetMethod() => RouteMemory.Target(typeof(TerrainComp), "Load");
            static bool Prepare() => TargetMethod() != null; static void Postfix() => Forget();
        }
    }

    // Controlled native save transaction. Exercises routine batching and final snapshots only.
    internal static class RoutinePersistenceValidation
    {
        private const string FamilyKey = "dimensional.valheim.dynasties.family.v1";
        private static string Report => Path.Combine(BepInEx.Paths.GameRootPath, "routine-persistence-validation.txt");
        private static void Check(bool ok, string message)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new InvalidOperationException(message);
        }

        internal static System.Collections.IEnumerator Run()
        {
            // Ends at once unless the isolated test flag is set.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance; var player = Player.m_localPlayer;
            FamilyState family = plugin.Family; Person person = family.Active; string original = person.Intention;
            // The inventory is saved to a package and kept as Base64, so the final check can
            // compare it exactly.
            ZPackage originalInventoryPackage = new(); player.GetInventory().Save(originalInventoryPackage);
            string originalInventory = Convert.ToBase64String(originalInventoryPackage.GetArray());
            // Persist writes now, giving a stored baseline that shows whether later routine
            // requests write immediately.
            plugin.Persist(); string baseline = player.m_customData[FamilyKey];
            // The random token makes each intention unique to this run, so a match can't come from
            // stored data left by an earlier run.
            string token = Guid.NewGuid().ToString("N");
            File.AppendAllText(Report, "Controlled status-only persistence observation; no item/currency or world mutations.\n");
            try
            {
                person.Intention = "routine-first-" + token; plugin.RequestPersist();
                person.Intention = "routine-final-" + token; plugin.RequestPersist();
                // Two routine requests must leave a write pending and the stored string unchanged.
                Check(plugin.RoutinePersistPending && player.m_customData[FamilyKey] == baseline,
                    "Repeated routine requests retain live state without redundant immediate serialization");
                // A profile save must flush the pending change, so the stored intention equals the
                // final one.
                Game.instance.SavePlayerProfile(true);
                Check(!plugin.RoutinePersistPending && FamilyJson.Read(player.m_customData[FamilyKey]).Active.Intention == person.Intention,
                    "Actual native player save flushes the latest routine state before writing");
                person.Intention = "routine-frame-" + token; plugin.RequestPersist();
                // Six real-time seconds, unaffected by time scale, give the batching interval time
                // to flush without a save.
                yield return new WaitForSecondsRealtime(6);
                Check(!plugin.RoutinePersistPending && FamilyJson.Read(player.m_customData[FamilyKey]).Active.Intention == person.Intention,
                    "Routine state flushes within the batching interval without a native save request");
                ZPackage current = new(); player.GetInventory().Save(current);
                Check(Convert.ToBase64String(current.GetArray()) == originalInventory, "Status batching does not change native player property");
                File.AppendAllText(Report, "ROUTINE_PERSISTENCE_NATIVE_PASSED\n");
            }
            finally { person.Intention = original; plugin.Persist(); Game.instance.SavePlayerProfile(true); }
            Application.Quit();
        }
    }
}

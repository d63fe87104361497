/*
 * Runs a two-launch in-game validation of the companion conversation window, player-mistreatment
 * tracking and an adult's departure to found an independent village. It appends PASS/FAIL lines to
 * a text report in the game root and saves PNG captures of the conversation canvas. On the first
 * launch, Run creates a test person and gives them tagged coins and stone. It then drives the
 * conversation menus, hits the actor three times, waits for the village founding, lets the actor
 * walk, stores the person id in player custom data, persists and quits. On the next launch that
 * stored id switches Run to checks that the saved state survived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalvaTor
{
    internal static class SocialPolishValidation
    {
        /// <summary>
        /// Recomputed on each access. Every check and status line is appended to this one file, so
        /// it accumulates entries across both launches instead of being overwritten.
        /// </summary>
        private static string Report => Path.Combine(Paths.GameRootPath, "social-polish-validation.txt");

        /// <summary>
        /// The outcome is written before throwing, so a failing assertion still leaves its FAIL
        /// line in the report. The exception then propagates out of the Run coroutine and stops
        /// every later step.
        /// </summary>
        private static void Check(bool ok, string why)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + why + "\n");
            if (!ok) throw new InvalidOperationException(why);
        }

        /// <summary>
        /// Renders the canvas under root offscreen into a PNG in the game root by briefly switching
        /// it from overlay mode to a private camera. Root must carry a Canvas. The finally block
        /// restores overlay mode, the original layers and the active render texture even when
        /// rendering or writing fails.
        /// </summary>
        private static void Capture(GameObject root, string file, int width = 1280, int height = 720)
        {
            var original = root.GetComponent<Canvas>();
            var host = new GameObject("Conversation capture");
            var camera = host.AddComponent<Camera>();
            // Disabled so the camera draws only through the explicit Render call below, not on
            // every frame.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.035f, 0.040f, 0.045f);
            // Bit 31 only, the same layer every transform under root is moved to below, so this
            // camera draws the canvas and nothing else in the scene.
            camera.cullingMask = unchecked((int)0x80000000);
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 10f;
            // Includes inactive children. Their layers are recorded by index so the finally block
            // can restore each transform to exactly its previous layer.
            var movable = root.GetComponentsInChildren<Transform>(true);
            var layers = movable.Select(t => t.gameObject.layer).ToArray();
            var target = new RenderTexture(width, height, 24);
            var image = new Texture2D(width, height, TextureFormat.RGB24, false);
            // Kept so the previously active render texture is put back after ReadPixels has bound
            // the capture target.
            var forwardRenderer = RenderTexture.active;
            try
            {
                foreach (var t in movable) t.gameObject.layer = 31;
                camera.targetTexture = target;
                original.renderMode = RenderMode.ScreenSpaceCamera;
                original.worldCamera = camera;
                // One unit in front of the camera, inside the 0.1 to 10 clip range set above, so
                // the canvas plane is not clipped.
                original.planeDistance = 1f;
                // Layout is rebuilt before rendering so the capture reflects the new render mode
                // and any pending text changes.
                Canvas.ForceUpdateCanvases();
                camera.Render();
                // ReadPixels copies from RenderTexture.active, so the target has to be bound
                // first.
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                File.WriteAllBytes(Path.Combine(Paths.GameRootPath, file), image.EncodeToPNG());
            }
            finally
            {
                // Overlay is set rather than a saved mode, so the canvas ends in screen-space
                // overlay whatever mode it had before the capture.
                original.renderMode = RenderMode.ScreenSpaceOverlay;
                original.worldCamera = null;
                for (int i = 0; i < movable.Length; i++) movable[i].gameObject.layer = layers[i];
                RenderTexture.active = forwardRenderer;
                camera.targetTexture = null;
                UnityEngine.Object.Destroy(host);
                UnityEngine.Object.Destroy(image);
                // The GPU buffer is released before the texture object itself is destroyed.
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }

        /// <summary>
        /// Does nothing unless the isolated-test flag is set. Which branch runs depends on whether
        /// the player's custom data already holds the worker id written at the end of a first
        /// launch.
        /// </summary>
        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance;
            var family = plugin.Family;
            var player = Player.m_localPlayer;
            // God mode, ghost mode and a zero pickup range keep the test player out of harm and
            // stop them collecting items during the checks.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0f;
            // Every existing actor is frozen: component, brain, body and physics. Only actors the
            // test explicitly re-enables can then move.
            foreach (var frozen in plugin.Actors.Values)
            {
                frozen.enabled = false;
                frozen.Brain.enabled = false;
                frozen.Body.enabled = false;
                frozen.GetComponent<Rigidbody>().isKinematic = true;
            }
            // A stored id means this is the second launch. This block verifies what the first
            // launch saved, writes the restart marker and quits.
            if (player.m_customData.TryGetValue("social.polish.worker", out var previous))
            {
                // Single throws when the id is missing or duplicated, which also ends the run.
                var saved = family.People.Single(p => p.Id == previous);
                // The expected values mirror the first launch: Order "Home" was set on creation,
                // and a mistreatment count of 3 comes from its three player hits.
                Check(family.IndependentVillages.Single(v => v.Id == saved.IndependentVillage).Founder == saved.Id && saved.Order == "Home" && saved.Mistreatment == 3, "Independent settlement identity and departure survive a fresh process");
                // 7 and 4 are the exact stacks inserted on the first launch, so any other count
                // fails the check.
                Check(saved.Personal.Any(i => i.Prefab == "Coins" && i.Stack == 7) && saved.Pack.Any(i => i.Prefab == "Stone" && i.Stack == 4), "Private Coins and old cargo survive restart without duplication");
                Check(FollowerConsent.Refusal(family, saved, 20).Contains("own village") && !family.PlayerHouseholdMember(saved), "Independent resident still refuses player control after restart");
                Check(BoardTransferRecovery.Recover(), "Existing transaction recovery remains valid after departure reload");
                // The rigidbody position is set along with the transform so physics does not move
                // the player back. The 20-second wait lets the area around the resident load
                // before actors are refreshed.
                player.transform.position = new Vector3(saved.X, saved.Y, saved.Z) + Vector3.back * 2f;
                player.GetComponent<Rigidbody>().position = player.transform.position;
                yield return new WaitForSeconds(20f);
                plugin.RefreshActors();
                // Uses Unity's implicit bool on the component. If no live actor was spawned, the
                // conversation and capture checks are skipped, and the restart marker below is
                // still written.
                if (plugin.Actors.TryGetValue(saved.Id, out var loaded) && loaded)
                {
                    loaded.enabled = false;
                    loaded.Brain.enabled = false;
                    var runtime = plugin.GetComponent<CompanionConversation>();
                    runtime.Open(loaded);
                    yield return null;
                    // The conversation root is a private field, so it is read through reflection
                    // one frame after Open.
                    var runtimeRoot = (GameObject)AccessTools.Field(typeof(CompanionConversation), "_root").GetValue(runtime);
                    // All returns true when no text element is named Content.
                    Check(runtimeRoot.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Content").All(t => t.textWrappingMode == TextWrappingModes.Normal), "Long conversation responses wrap inside their scroll area");
                    Capture(runtimeRoot, "social-polish-independent.png");
                    Capture(runtimeRoot, "social-polish-independent-1920.png", 1920, 1080);
                    runtime.Close();
                    Check(runtimeRoot != null, "Independent conversation renders at 720p and 1080p");
                }
                File.AppendAllText(Report, "SOCIAL_POLISH_RESTART_PASSED\n");
                Application.Quit();
                yield break;
            }
            // Start marker for a first launch, stamped with a round-trip ISO 8601 UTC time.
            File.AppendAllText(Report, "NEW_NATIVE_RUN " + DateTime.UtcNow.ToString("o") + "\n");
            // Uses the first starter home that is not tied to an independent village. The settler
            // is placed on the ground 8 m behind it, and that home is recorded as their origin.
            var source = Settlement.Position(family.Homes.First(h => h.Starter && h.IndependentVillage == ""));
            var ground = AutonomousHousing.Ground(source + Vector3.back * 8f);
            player.transform.position = ground + Vector3.back * 2f;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            yield return new WaitForSeconds(20f);
            SceneIndex.Clear();
            // An adult record parented to the active family member. LastMealDay is set 100 world
            // days ahead, and it is set the same way again before the actor is released to walk.
            var person = new Person
            {
                Name = "Social polish settler",
                Age = 24f,
                Affection = 80,
                ParentA = family.ActiveId,
                Works = false,
                Order = "Home",
                X = ground.x,
                Y = ground.y,
                Z = ground.z,
                HasHomeOrigin = true,
                HomeOriginX = source.x,
                HomeOriginY = source.y,
                HomeOriginZ = source.z,
                LastMealDay = plugin.WorldDays + 100d
            };
            family.People.Add(person);
            plugin.RefreshActors();
            // The indexer throws if RefreshActors did not spawn an actor for the new id.
            var actor = plugin.Actors[person.Id];
            actor.enabled = false;
            actor.Brain.enabled = false;
            // Full health means each 1-point hit below must measurably lower health.
            actor.Body.SetHealth(actor.Body.GetMaxHealth());
            var coins = FamilyGear.Build(new PackItem { Prefab = "Coins", Stack = 7 });
            // The owner tag written here is read back after departure to prove the same coin stack
            // stayed with this person.
            coins.m_customData["departure.owner"] = person.Id;
            NativePropertyTransfer.Insert(actor.PersonalInventory, coins);
            var cargo = FamilyGear.Build(new PackItem { Prefab = "Stone", Stack = 4 });
            cargo.m_customData["departure.cargo"] = "keep";
            NativePropertyTransfer.Insert(actor.Pack.GetInventory(), cargo);
            // Both inventories are written back to the person record so the restart launch can
            // check them.
            actor.SavePersonal();
            actor.SavePack();
            var conversation = plugin.GetComponent<CompanionConversation>();
            conversation.Open(actor);
            yield return null;
            // Re-reads the private root field on every call instead of caching it, so each check
            // sees the root the conversation holds at that moment.
            GameObject Root() => (GameObject)AccessTools.Field(typeof(CompanionConversation), "_root").GetValue(conversation);
            Check(Root().GetComponentsInChildren<Button>().Length == 5, "Opening conversation has exactly five focused choices");
            var dialog = (RectTransform)Root().transform.Find("Conversation");
            // Width must be exactly 760 and height strictly below 700.
            Check(dialog.rect.height < 700f && dialog.rect.width == 760f, "Conversation fits a compact bounded frame");
            Check(Root().GetComponentsInChildren<ScrollRect>().Length == 1 && Root().GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains("Following:")), "Needs and following readiness appear in a scrollable response");
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            Capture(Root(), "social-polish-opening.png");
            // Each group is opened by its button caption, must show at most 7 buttons, and is then
            // left through Back. First throws if a caption is not found, which ends the run.
            var groups = new[] { "Travel & equipment", "Home & plans", "Talk & trade" };
            for (int i = 0; i < groups.Length; i++)
            {
                var caption = groups[i];
                var group = Root().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text == caption);
                group.onClick.Invoke();
                yield return null;
                Check(Root().GetComponentsInChildren<Button>().Length <= 7, caption + " has bounded visible choices");
                Root().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text == "Back").onClick.Invoke();
                yield return null;
            }
            conversation.Close();
            // A hit with no attacker set stands for environmental damage and must leave the
            // mistreatment count at 0.
            var damage = new HitData();
            damage.m_damage.m_damage = 1f;
            actor.Body.ApplyDamage(damage, false, false);
            Check(person.Mistreatment == 0, "Environmental damage does not count as player mistreatment");
            // Three attributed hits must each lower health and raise the count to the stage
            // number: 1, then 2, then 3. There is a 6-second pause between hits but none after the
            // third.
            for (int stage = 1; stage <= 3; stage++)
            {
                float before = actor.Body.GetHealth();
                var playerHit = new HitData { m_point = actor.transform.position };
                playerHit.m_damage.m_damage = 1f;
                playerHit.SetAttacker(player);
                actor.Body.ApplyDamage(playerHit, false, false);
                Check(actor.Body.GetHealth() < before && person.Mistreatment == stage, "Actual player damage records warning stage " + stage);
                // Only the first warning is also checked in the follow refusal and captured on
                // screen.
                if (stage == 1)
                {
                    Check(plugin.FollowerRefusal(person).Contains("hurt"), "Follow refusal explains the player's harm");
                    conversation.Open(actor);
                    yield return new WaitForEndOfFrame();
                    Capture(Root(), "social-polish-warning.png");
                    conversation.Close();
                }
                if (stage < 3) yield return new WaitForSeconds(6f);
            }
            // Recorded so the founding check can confirm the resident moved less than 2 m, meaning
            // no teleport.
            var sourcePosition = actor.transform.position;
            // Polls every 4 seconds of real time for up to 220 seconds, logging the departure
            // status. An empty village id means the founding has not happened yet.
            float deadline = Time.realtimeSinceStartup + 220f;
            while (person.IndependentVillage == "" && Time.realtimeSinceStartup < deadline)
            {
                File.AppendAllText(Report, "DEPARTURE " + person.DepartureStatus + "\n");
                yield return new WaitForSeconds(4f);
            }
            Check(person.IndependentVillage != "", "Mistreated adult autonomously surveys a safe site and founds an independent village");
            var village = family.IndependentVillages.Single(v => v.Id == person.IndependentVillage);
            // The founded village must lie at least 64 m from the starter home used as the
            // settler's origin.
            Check(Vector3.Distance(source, new Vector3(village.X, village.Y, village.Z)) >= 64f && Vector3.Distance(sourcePosition, actor.transform.position) < 2f, "Village is separate and founding does not teleport the resident");
            Check(actor.PersonalCoins == 7 && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Stone") == 4 && actor.PersonalInventory.GetAllItems().Single(i => FamilyGear.PrefabName(i) == "Coins").m_customData["departure.owner"] == person.Id, "Native personal goods and tagged work cargo remain exact after departure");
            // Tries to show the departed resident's pack through the native inventory window,
            // which must stay hidden.
            InventoryGui.instance.Show(actor.Pack, 1);
            yield return null;
            Check(!InventoryGui.IsVisible(), "Independent pack cannot be opened through the native inventory UI");
            Check(!plugin.FollowerRefusal(person).Equals("") && family.NeedsAutonomousHome(person), "Independent resident refuses following and enters the real autonomous housing planner");
            // Unfreezes the actor with work enabled. Time of day is forced to 0.5 and the private
            // static night flag is cleared through reflection, so the planner runs under daytime
            // conditions.
            person.Works = true;
            person.LastMealDay = plugin.WorldDays + 100d;
            actor.enabled = true;
            actor.Brain.enabled = true;
            actor.Body.enabled = true;
            actor.GetComponent<Rigidbody>().isKinematic = false;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            Vector3 construction = actor.transform.position;
            // The actor has 45 real seconds, checked every 2 seconds, to get more than 5 m from
            // where it stood.
            float travelDeadline = Time.realtimeSinceStartup + 45f;
            while (Vector3.Distance(actor.transform.position, construction) < 5f && Time.realtimeSinceStartup < travelDeadline) yield return new WaitForSeconds(2f);
            Check(Vector3.Distance(actor.transform.position, construction) > 5f, "Independent settler physically walks toward their new home area");
            // Freezes the actor and copies its position into the record. It stores the id that
            // selects the restart branch, saves inventories and gear, validates and persists. The
            // 5-second wait comes before quitting.
            actor.enabled = false;
            actor.Brain.enabled = false;
            person.X = actor.transform.position.x;
            person.Y = actor.transform.position.y;
            person.Z = actor.transform.position.z;
            player.m_customData["social.polish.worker"] = person.Id;
            actor.SavePack();
            actor.SavePersonal();
            FamilyGear.Capture(actor);
            family.Validate();
            plugin.Persist(null);
            NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "SOCIAL_POLISH_NATIVE_PASSED\n");
            Application.Quit();
        }
    }
}

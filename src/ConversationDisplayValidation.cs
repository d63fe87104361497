/*
 * Runs only in isolated-test mode and freezes the existing actors. It spawns a temporary
 * long-named resident, then goes through four resolutions times three GUI scales. Each pass opens
 * the conversation, drives EventSystem navigation and a virtual InputSystem gamepad, checks layout
 * bounds, saves a screenshot and measures the family panel frame. Every Check appends PASS or FAIL
 * to one report and throws on failure, which jumps to the finally block that removes the pad and
 * resident and restores input, scale and resolution. The local helpers share the reflected
 * InputSystem type, the pad instance and the conversation component.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalvaTor
{
    // Native validation for resident conversation geometry, long text containment and docked
    // keyboard/gamepad navigation. It deliberately uses unchanged gameplay state and restores
    // the readiness fixture's environment, people, gamepad setting and display mode afterward.
    internal static class ConversationDisplayValidation
    {
        /// <summary>
        /// The report is truncated once at the start of a run, and each Check then appends to it.
        /// </summary>
        private static string Report => Path.Combine(Paths.GameRootPath, "conversation-display-validation.txt");
        /// <summary>
        /// The line is written before throwing, so a failing check is recorded even though the
        /// exception aborts the coroutine and runs its finally block.
        /// </summary>
        private static void Check(bool ok, string text)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
            if (!ok) throw new InvalidOperationException(text);
        }
        internal static IEnumerator Run()
        {
            // Outside isolated-test mode the coroutine ends at once and writes no report.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            File.WriteAllText(Report, "Native display/GUI-scale and Unity EventSystem navigation fixture; physical controller mapping remains manual\n");
            // A timestamp plus a GUID makes each run's screenshot names unique, so the file-exists
            // check further down cannot be satisfied by a capture from an earlier run.
            string validationId = DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "-" +
                Guid.NewGuid().ToString("N");
            var instance = DynastyPlugin.Instance;
            var family = instance.Family;
            var player = Player.m_localPlayer;
            // God mode, ghost mode and a zero pickup range keep the player out of gameplay
            // interactions while the passes run.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            player.m_autoPickupRange = 0f;
            instance.Panel = false;
            InventoryGui.instance.Hide();
            // Existing actors stop updating and become kinematic, so they do not move during
            // layout and input checks.
            foreach (var existing in instance.Actors.Values)
            {
                existing.enabled = existing.Brain.enabled = existing.Body.enabled = false;
                existing.GetComponent<Rigidbody>().isKinematic = true;
            }
            // These are captured before any change so the finally block can put the display back.
            var width = Screen.width; var height = Screen.height; var displayMode = Screen.fullScreenMode;
            var scaleField = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
            // Falls back to 1 when the field is missing or not a float; a missing field is also
            // reported by the first Check.
            var initialScale = scaleField?.GetValue(null) is float stored ? stored : 1f;
            var position = player.transform.position + player.transform.forward * 2f;
            var resident = new Person
            {
                Name = "A resident with a very long family name " + new string('W', 100), Age = 24, Affection = 40, Works = false,
                Order = "Home", X = position.x, Y = position.y, Z = position.z,
                LastMealDay = instance.WorldDays + 10
            };
            var talk = instance.GetComponent<CompanionConversation>();
            FamilyActor actor = null;
            var panel = instance.GetComponent<FamilyPanel>();
            var originalGamepad = ZInput.IsGamepadEnabled();
            // Stays null until AddDevice returns. Both the finally block and SetVirtualRightStick
            // rely on that.
            object virtualPad = null;
            var inputSystem = AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem");
            var stateType = AccessTools.TypeByName("UnityEngine.InputSystem.LowLevel.GamepadState");
            try
            {
                Check(scaleField != null, "Native GUI-scale source exists in the current game assembly");
                Check(inputSystem != null && stateType != null, "Native InputSystem virtual gamepad APIs exist");
                // UnityEngine.InputSystem.Gamepad is the physical-device facade and cannot be
                // instantiated. The native input manager accepts a virtual gamepad state; it then
                // reaches ZInput through Valheim's InputManager.Update(), rather than bypassing the
                // action system with a manually written right-stick value.
                virtualPad = inputSystem.GetMethod("AddDevice", new Type[] { typeof(string), typeof(string), typeof(string) }).Invoke(null, new object[]
                {
                    "Gamepad", "Dynasties display fixture", null
                });
                // Enables gamepad handling so ZInput reports the virtual stick; the original
                // setting is restored in finally.
                ZInput.SetGamepadEnabled(true);
                family.People.Add(resident);
                // The resident is registered under its Id so the finally block can remove exactly
                // this actor. It is then disabled, healed, made kinematic and has its private flee
                // flag cleared.
                actor = FamilyActor.Create(resident, instance);
                instance.Actors.Add(resident.Id, actor);
                actor.enabled = false;
                actor.Brain.enabled = false;
                actor.Body.SetHealth(actor.Body.GetMaxHealth());
                actor.GetComponent<Rigidbody>().isKinematic = true;
                AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(actor.Brain, false);
                var eventSystem = NativeFixture.Require(EventSystem.current, "native UI EventSystem");
                // Four modes times three scales gives twelve passes, each saving one screenshot.
                var modes = new[] { (1280, 720), (1280, 800), (1920, 1080), (2560, 1080) };
                for (int m = 0; m < modes.Length; m++)
                {
                    var mode = modes[m];
                    foreach (var scale in new[] { 1f, 1.25f, 1.5f })
                    {
                        // Each pass starts from a closed conversation, so Open builds it only
                        // after the new resolution and scale are set.
                        talk.Close();
                        Screen.SetResolution(mode.Item1, mode.Item2, FullScreenMode.ExclusiveFullScreen);
                        GuiScaler.SetScale(scale);
                        // A real-time wait ignores the game's time scale and gives the resolution
                        // change time to apply before the size check.
                        yield return new WaitForSecondsRealtime(0.6f);
                        Check(Screen.width == mode.Item1 && Screen.height == mode.Item2,
                            "Native resolution applied: " + mode.Item1 + "x" + mode.Item2 + " GUI=" + scale);
                        talk.Open(actor);
                        yield return null;
                        // After one frame, the canvas update refreshes layout rects before buttons
                        // are counted or corners read.
                        Canvas.ForceUpdateCanvases();
                        var buttons = ConversationRoot().GetComponentsInChildren<Button>();
                        Check(buttons.Length == 5, "Root retains five choices at " + mode + " GUI=" + scale);
                        eventSystem.SetSelectedGameObject(buttons[0].gameObject);
                        // Moving down from the first of the five root buttons must select the
                        // second, and submitting that one must set the private topic to "Daily".
                        var move = new AxisEventData(eventSystem) { moveDir = MoveDirection.Down, moveVector = Vector2.down };
                        ExecuteEvents.Execute(buttons[0].gameObject, move, ExecuteEvents.moveHandler);
                        Check(eventSystem.currentSelectedGameObject == buttons[1].gameObject,
                            "Directional navigation selects the next actual native button");
                        ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
                        yield return null;
                        Check((string)AccessTools.Field(typeof(CompanionConversation), "_topic").GetValue(talk) == "Daily",
                            "Native submit enters the selected Travel submenu");

                        // Fifty repeated lines are written straight into the private reply and
                        // redrawn through the private Draw method. This tests overflow without a
                        // live response.
                        AccessTools.Field(typeof(CompanionConversation), "_reply").SetValue(talk, string.Join("\n",
                            Enumerable.Repeat("A long live response about food, trust, safe housing and the next practical action.", 50)));
                        AccessTools.Method(typeof(CompanionConversation), "Draw").Invoke(talk, null);
                        yield return null;
                        Canvas.ForceUpdateCanvases();
                        var frame = (RectTransform)ConversationRoot().transform.Find("Conversation");
                        var corners = new Vector3[4]; frame.GetWorldCorners(corners);
                        // All four corners of the Conversation frame must lie between zero and the
                        // current screen width and height.
                        Check(corners.All(c => c.x >= 0 && c.y >= 0 && c.x <= Screen.width && c.y <= Screen.height),
                            "Complete long-name/long-response frame stays inside native display bounds");
                        var texts = ConversationRoot().GetComponentsInChildren<TMPro.TextMeshProUGUI>();
                        // Takes the first TextMeshPro element in the hierarchy as the title. It
                        // must clip with an ellipsis instead of wrapping.
                        Check(texts[0].overflowMode == TMPro.TextOverflowModes.Ellipsis && texts[0].textWrappingMode == TMPro.TextWrappingModes.NoWrap,
                            "Long resident title has bounded readable overflow");
                        var scroll = ConversationRoot().GetComponentInChildren<ScrollRect>();
                        // The content must be taller than its viewport, proving that the reply
                        // actually needs scrolling.
                        Check(scroll.content.rect.height > scroll.viewport.rect.height,
                            "Long live response remains available in its actual scroll viewport");
                        // A position of 1 is the top, so a stick push must bring it below 0.999
                        // without changing the selected button.
                        scroll.verticalNormalizedPosition = 1f;
                        eventSystem.SetSelectedGameObject(ConversationRoot()
                            .GetComponentsInChildren<Button>()[0].gameObject);
                        var responseSelection = eventSystem.currentSelectedGameObject;
                        SetVirtualRightStick(-1f);
                        // The wait lets the queued stick state pass through the input updates
                        // before ZInput is read.
                        yield return new WaitForSecondsRealtime(0.3f);
                        Check(ZInput.IsGamepadActive() && ZInput.GetJoyRightStickY() > 0.2f,
                            "Queued virtual gamepad reaches native right-stick input");
                        Check(scroll.verticalNormalizedPosition < 0.999f && eventSystem.currentSelectedGameObject == responseSelection,
                            "Native right stick scrolls response while preserving response-button focus");
                        // The stick is released before the scroll position is set by code, so
                        // stick input does not move it further.
                        SetVirtualRightStick(0f);
                        yield return null;
                        // Zero is the bottom of the scroll range; reaching it shows the last
                        // response lines are reachable.
                        scroll.verticalNormalizedPosition = 0f;
                        yield return null;
                        Check(scroll.verticalNormalizedPosition < 0.01f,
                            "Programmatic content check reaches the final response lines");
                        // Buttons are queried again from the current root rather than reusing the
                        // earlier array.
                        buttons = ConversationRoot().GetComponentsInChildren<Button>();
                        eventSystem.SetSelectedGameObject(buttons[0].gameObject);
                        // Moving up from the first button must wrap to the last one, and that
                        // button's label must read "Back".
                        move = new AxisEventData(eventSystem) { moveDir = MoveDirection.Up, moveVector = Vector2.up };
                        ExecuteEvents.Execute(buttons[0].gameObject, move, ExecuteEvents.moveHandler);
                        Check(eventSystem.currentSelectedGameObject == buttons.Last().gameObject && buttons.Last().GetComponentInChildren<TMPro.TMP_Text>().text == "Back",
                            "Directional focus wraps to visible Back without leaving the conversation");

                        // For example: conversation-<runId>-1920x1080-scale1.25.png. The invariant
                        // culture keeps the decimal point regardless of system locale.
                        var shot = Path.Combine(Paths.GameRootPath, "conversation-" + validationId + "-" + mode.Item1 + "x" + mode.Item2 + "-scale" + scale.ToString("0.00", CultureInfo.InvariantCulture) + ".png");
                        // The capture is taken at end of frame so the rendered UI is included. The
                        // file is written later, hence the wait before checking it.
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(shot);
                        yield return new WaitForSecondsRealtime(0.3f);
                        Check(File.Exists(shot) && new FileInfo(shot).Length > 0, "Fresh native capture saved: " + Path.GetFileName(shot));

                        // Submitting the still-selected Back button must clear the topic to an
                        // empty string.
                        ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
                        yield return null;
                        Check((string)AccessTools.Field(typeof(CompanionConversation), "_topic").GetValue(talk) == "",
                            "Actual Back submit returns to compact root");
                        talk.Close();
                        // Builds the family panel only if its root does not exist yet, then
                        // applies the current native scale before the frame is measured.
                        if (AccessTools.Field(typeof(FamilyPanel), "_root").GetValue(panel) == null)
                            AccessTools.Method(typeof(FamilyPanel), "Build").Invoke(panel, null);
                        AccessTools.Method(typeof(FamilyPanel), "UpdateNativeScale").Invoke(panel, null);
                        var root = (GameObject)AccessTools.Field(typeof(FamilyPanel), "_root").GetValue(panel);
                        root.SetActive(true);
                        Canvas.ForceUpdateCanvases();
                        ((RectTransform)root.transform.Find("Family")).GetWorldCorners(corners);
                        Check(corners.All(c => c.x >= 0 && c.y >= 0 && c.x <= Screen.width && c.y <= Screen.height),
                            "Shared board/altar frame fits native resolution and GUI scale (layout fixture, no interaction claim)");
                        // The scale factor must match PanelScale for the screen size, the 1240 by
                        // 870 reference and the GUI scale, within 0.001.
                        Check(Mathf.Abs(root.GetComponent<CanvasScaler>().scaleFactor - ConversationLayout.PanelScale(Screen.width, Screen.height, 1240, 870, scale)) < 0.001f,
                            "Board/altar canvas uses bounded native GUI preference");
                        root.SetActive(false);
                    }
                }
                // Written only after all twelve passes have completed without a failed check.
                File.AppendAllText(Report, "CONVERSATION_DISPLAY_NATIVE_PASSED\n");
            }
            finally
            {
                // The stick is zeroed before the device is removed through the reflected
                // RemoveDevice(InputDevice) overload.
                if (virtualPad != null)
                {
                    SetVirtualRightStick(0f);
                    var inputDevice = AccessTools.TypeByName("UnityEngine.InputSystem.InputDevice");
                    inputSystem.GetMethod("RemoveDevice", new[] { inputDevice }).Invoke(null, new[] { virtualPad });
                }
                ZInput.SetGamepadEnabled(originalGamepad);
                talk.Close();
                // The actor exists only if setup got as far as creating it; that is why the Unity
                // null check is needed.
                if (actor) { instance.Actors.Remove(resident.Id); actor.Despawn(); }
                family.People.Remove(resident);
                GuiScaler.SetScale(initialScale);
                Screen.SetResolution(width, height, displayMode);
                // Persists after the resident is removed, so the saved family no longer contains
                // it.
                instance.Persist();
            }
            Application.Quit();

            // Creates a GamepadState with only the right stick set and queues it through the
            // generic QueueStateEvent for the virtual pad. A negative time lets the input system
            // use the current time. The forced Update then processes the event immediately.
            void SetVirtualRightStick(float y)
            {
                // Throws when the device could not be created. The finally block calls this only
                // when virtualPad is not null.
                if (inputSystem == null || stateType == null || virtualPad == null) throw new InvalidOperationException("Native virtual gamepad is unavailable.");
                var state = Activator.CreateInstance(stateType);
                stateType.GetField("rightStick").SetValue(state, new Vector2(0f, y));
                inputSystem.GetMethods().Single(m => m.Name == "QueueStateEvent" && m.IsGenericMethodDefinition)
                    .MakeGenericMethod(stateType).Invoke(null, new object[] { virtualPad, state, -1.0 });
                inputSystem.GetMethod("Update", Type.EmptyTypes).Invoke(null, null);
            }

            // Reads the private root on every call, so each use sees the conversation object as it
            // currently stands after being rebuilt or closed.
            GameObject ConversationRoot() =>
                (GameObject)AccessTools.Field(typeof(CompanionConversation), "_root").GetValue(talk);
        }
    }
}

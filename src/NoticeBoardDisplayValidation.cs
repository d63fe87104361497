/*
 * Runs only when the isolated-test flag is set, as a coroutine that checks the notice board panel
 * at several screen resolutions and GUI scales. Each assertion adds a PASS or FAIL line to a
 * report in the game root, and a failure throws. Player, input, actor, background and display
 * settings are saved first. A temporary board with twelve fixture notices is then spawned, and a
 * virtual gamepad is fed by a pump component that calls the local QueueState closure. The panel is
 * driven through reflection on its private fields and through simulated submit events, with
 * screenshots captured along the way. The finally block restores every saved setting, and after a
 * second the restored state is itself checked before the application quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ZalvaTor
{
 internal static class NoticeBoardDisplayValidation
 {
  /// <summary>
  /// Run truncates this report when it starts, and Check appends to it.
  /// </summary>
  static string Report => System.IO.Path.Combine(Paths.GameRootPath, "notice-board-display-validation.txt");
  /// <summary>
  /// The line is written before the throw, so the report's last line names the failing assertion.
  /// Throwing out of Run still runs its finally block, but the checks after that block and the quit
  /// are skipped.
  /// </summary>
  static void Check(bool ok, string text)
  {
   System.IO.File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
   if (!ok) throw new System.InvalidOperationException(text);
  }
  /// <summary>
  /// Get and Set read and write private fields by name on the runtime type, so each name must match
  /// the panel's field exactly.
  /// </summary>
  static T Get<T>(object owner, string field) => (T)AccessTools.Field(owner.GetType(), field).GetValue(owner);
  static void Set(object owner, string field, object value) => AccessTools.Field(owner.GetType(), field).SetValue(owner, value);
  static string Label(Button button) => button.GetComponentInChildren<TMP_Text>().text;
  /// <summary>
  /// Prefers the notice identity key, then the first child text. It returns "" for a null or
  /// destroyed selection, so "" means nothing identifiable is selected.
  /// </summary>
  static string FocusKey(GameObject selected) => selected ? selected.GetComponent<NoticeFocusIdentity>()?.Key ?? selected.GetComponentInChildren<TMP_Text>()?.text ?? "" : "";
  /// <summary>
  /// Waits one frame, then 0.2 s of unscaled time, then forces a canvas layout, so a rebuild
  /// triggered by _dirty is measured after it finishes.
  /// </summary>
  static System.Collections.IEnumerator Settle() { yield return null; yield return new WaitForSecondsRealtime(0.2f); Canvas.ForceUpdateCanvases(); }
  /// <summary>
  /// Picks the first interactable button whose label starts with the prefix under ordinal
  /// comparison. If none matches, First throws, which aborts the run without writing a FAIL line.
  /// </summary>
  static Button Button(GameObject root, string prefix) => System.Linq.Enumerable.First(root.GetComponentsInChildren<Button>(), b => Label(b).StartsWith(prefix, System.StringComparison.Ordinal) && b.IsInteractable());
  /// <summary>
  /// The button is selected before submit runs, as with controller confirm, so logic that depends
  /// on the current selection sees it.
  /// </summary>
  static void Submit(Button button) { EventSystem.current.SetSelectedGameObject(button.gameObject); ExecuteEvents.Execute(button.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler); }
  internal static System.Collections.IEnumerator Run()
  {
   if (!RemovedContentMigration.IsolatedTest) yield break;
   // Overwriting here clears any report left by an earlier run.
   System.IO.File.WriteAllText(Report, "Populated native notice-board display, focus, draft and virtual-input checks. Not contract economics or physical controller mapping.\n");
   // The token is a 32-hex-digit GUID that prefixes every fixture notice Id and capture name.
   // Checks and cleanup select fixture data with StartsWith, so real requests are never touched.
   var plugin=DynastyPlugin.Instance; var state=plugin.Family; var player=Player.m_localPlayer; string token=System.Guid.NewGuid().ToString("N"); var created=new System.Collections.Generic.List<string>();
   bool oldGod=player.InGodMode(), oldGhost=player.InGhostMode(); float oldPickup=player.m_autoPickupRange; bool oldPad=ZInput.IsGamepadEnabled();
   // The large GUI scale is a static field read by reflection so the finally block can restore it.
   int originalWidth=Screen.width, originalHeight=Screen.height; FullScreenMode originalMode=Screen.fullScreenMode; var largeField=AccessTools.Field(typeof(GuiScaler),"m_largeGuiScale"); float originalGui=(float)largeField.GetValue(null);
   var originalSource=(ZInput.InputSource)AccessTools.Field(typeof(ZInput),"s_inputSwitchingMode").GetValue(null);
   // The Input System types are resolved by name at runtime, so there is no compile-time reference
   // to them.
   Type inputSystem=AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem"), state6=AccessTools.TypeByName("UnityEngine.InputSystem.LowLevel.GamepadState"), button6=AccessTools.TypeByName("UnityEngine.InputSystem.LowLevel.GamepadButton");
   var settingsObject=inputSystem.GetProperty("settings").GetValue(null); var background=settingsObject.GetType().GetProperty("backgroundBehavior"); object originalBackground=background.GetValue(settingsObject); bool originalRunInBackground=Application.runInBackground;
   // These locals are captured by QueueState, so a test changes heldStick or heldBack and then
   // calls QueueState.
   NoticeVirtualInputPump pump=null; float heldStick=0f; bool heldBack=false; object pad=null;
   // Builds a fresh default GamepadState on every call, so any control not set here reads as
   // released. Queuing the state for pad and then calling Update applies it immediately instead of
   // waiting for the next input update.
   void QueueState()
   {
    object native=Activator.CreateInstance(state6); state6.GetField("rightStick").SetValue(native,new Vector2(0f,heldStick));
    // WithButton returns a modified copy of the struct, so the result replaces native. East is
    // pressed only while heldBack is true.
    if(heldBack) native=state6.GetMethods().First(m=>m.Name=="WithButton"&&m.GetParameters().Length==2).Invoke(native,new object[]{Enum.Parse(button6,"East"),true});
    // The time argument -1 is the library's default and stands for the current time.
    inputSystem.GetMethods().Single(m=>m.Name=="QueueStateEvent"&&m.IsGenericMethodDefinition).MakeGenericMethod(state6).Invoke(null,new object[]{pad,native,-1d});
    inputSystem.GetMethod("Update",Type.EmptyTypes).Invoke(null,null);
   }
   // The resident's name mixes non-ASCII letters with 100 'W's to stress truncation. oldBoards
   // records the existing keys so cleanup removes only boards added during the run.
   SettlementBoard temp=null; Person resident=new Person{Name="Notice board UI resident with a long international family name Ångström Guðmundsdóttir "+new string('W',100),Age=24,Works=false,Order="Stay"}; FamilyPanel panel=plugin.GetComponent<FamilyPanel>(); var oldBoards=state.NoticeBoards.Select(b=>b.Key).ToArray();
   var body=player.GetComponent<Rigidbody>(); bool bodyWasKinematic=body.isKinematic;
   // Each tuple holds (actor, enabled, brain enabled, body enabled, kinematic), and restoration
   // reads Item2 to Item5 in that order. Destroyed actors are filtered out by Unity's bool
   // conversion.
   var actorSavedState=plugin.Actors.Values.Where(a=>a).Select(a=>(a,a.enabled,a.Brain.enabled,a.Body.enabled,a.GetComponent<Rigidbody>().isKinematic)).ToArray();
   try
   {
    Check(inputSystem!=null&&state6!=null&&button6!=null,"Native virtual gamepad APIs exist");
    var scene=ZNetScene.instance;
    var vanillaBuildIcon=scene.GetPrefab("wood_stack").GetComponent<Piece>().m_icon;
    // Every dynasty piece on the hammer must have an icon that is not the wood stack icon.
    foreach(var piece in scene.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Where(DynastiesBuildTab.Own))
     Check(piece.GetComponent<Piece>().m_icon && piece.GetComponent<Piece>().m_icon != vanillaBuildIcon, "Dynasty build piece has a non-wood-pile icon: "+piece.name);
    Check(scene.GetPrefab("Dynasties_NoticeBoard").GetComponent<Piece>().m_icon==scene.GetPrefab("sign").GetComponent<Piece>().m_icon,"Notice board uses the native sign icon");
    // Each pair names a marker prefab and the item prefab whose icon it must reuse.
    foreach(var marker in new[]{("Dynasties_LoggingMarker","AxeStone"),("Dynasties_MiningMarker","PickaxeAntler"),("Dynasties_FoodFarm","Carrot"),("Dynasties_SeedFarm","CarrotSeeds")})
     Check(scene.GetPrefab(marker.Item1).GetComponent<Piece>().m_icon==scene.GetPrefab(marker.Item2).GetComponent<ItemDrop>().m_itemData.GetIcon(),"Work marker uses its matching native item icon: "+marker.Item1);
    Application.runInBackground=true;
    // A nonfocused native gamepad remains available to Back while the window/process is in the background.
    background.SetValue(settingsObject,Enum.Parse(background.PropertyType,"IgnoreFocus"));
    // AddDevice takes a layout, a name and variants. It creates a virtual Gamepad, kept in pad for
    // state events and later removal.
    pad=inputSystem.GetMethod("AddDevice",new[]{typeof(string),typeof(string),typeof(string)}).Invoke(null,new object[]{"Gamepad","Dynasties board UI fixture",null});
    var inputDeviceType=AccessTools.TypeByName("UnityEngine.InputSystem.InputDevice");
    inputSystem.GetMethod("EnableDevice",new[]{inputDeviceType}).Invoke(null,new[]{pad});
    // The pump is given QueueState so it can resend the held state. The finally block clears this
    // delegate before destroying the pump.
    pump=plugin.gameObject.AddComponent<NoticeVirtualInputPump>();pump.Pump=QueueState;
    // These settings keep the player still and unaffected during the long waits, and every one of
    // them is restored in finally.
    ZInput.SetGamepadEnabled(true);player.SetGodMode(true);player.SetGhostMode(true);player.m_autoPickupRange=0f;body.isKinematic=true;
    // Freezing all actors stops the simulation from changing residents or requests while checks
    // run.
    foreach(var actor in actorSavedState)
    {
     actor.a.enabled=false;
     actor.a.Brain.enabled=false;
     actor.a.Body.enabled=false;
     actor.a.GetComponent<Rigidbody>().isKinematic=true;
    }
    plugin.Panel=false; InventoryGui.instance.Hide();
    // The board is spawned two metres in front of the player, tied to the player as creator, and
    // given two seconds to initialise.
    temp=UnityEngine.Object.Instantiate(NativeFixture.Require(ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"),"native board prefab"),player.transform.position+Vector3.forward*2f,Quaternion.identity).GetComponent<SettlementBoard>();
    temp.GetComponent<Piece>().SetCreator(player.GetPlayerID(),new Splatform.PlatformUserID());
    yield return new WaitForSecondsRealtime(2f);
    state.People.Add(resident);
    var board=Settlement.Fixture(temp);
    // Indexes 0 to 11 give twelve notices, which fill two pages of six.
    for(int index=0;index<12;index++) state.Requests.Add(NoticeBoardDisplayCases.Notice(token,index,resident.Id,state.ActiveId,board));
    // The hand-declared visual fixture has twelve open records and synthetic reserved
    // coins; it is deliberately not advertised as an economically transacted work.
    Check(state.Requests.Count(q=>q.Id.StartsWith(token,System.StringComparison.Ordinal))==12,"Declared visual fixture has twelve validated notices with synthetic reserved rewards; not an economic transaction");
    // Four resolutions times two scales make eight passes, and each pass adds two screenshots.
    var resolutions=new(int Width,int Height)[]{(1024,600),(1280,720),(1920,1080),(2560,1080)};
    foreach(var resolution in resolutions)
     foreach(float scale in new[]{1f,1.5f})
    {
     // The panel is closed before the resize so it reopens fresh. The 0.6 s wait lets the new
     // resolution apply before Screen.width is compared.
     plugin.Panel=false; Screen.SetResolution(resolution.Width,resolution.Height,FullScreenMode.Windowed); GuiScaler.SetScale(scale);
     yield return new WaitForSecondsRealtime(.6f);
     Check(Screen.width==resolution.Width&&Screen.height==resolution.Height,"Native resolution applied: "+resolution+" scale="+scale);
     // The paging, search, filter, category and draft fields are reset directly, and the _dirty
     // flag below forces a rebuild.
     panel.OpenRequests(temp); Set(panel,"_noticePage",0); Set(panel,"_noticeSearch",""); Set(panel,"_noticeFilter","Current"); Set(panel,"_noticeCategory","All"); Set(panel,"_noticeDraft",false);
     Set(panel,"_dirty",true); yield return Settle();
     var root=Get<GameObject>(panel,"_root"); var scroll=Get<ScrollRect>(panel,"_rightScroll");
     var corners=new Vector3[4]; ((RectTransform)root.transform.Find("Family")).GetWorldCorners(corners);
     // Every corner must lie on screen with a one-unit tolerance. At 1024x600 that allows x from
     // -1 to 1025.
     Check(corners.All(c=>c.x>=-1&&c.y>=-1&&c.x<=Screen.width+1&&c.y<=Screen.height+1),"Populated board frame fits native display and GUI scale");
     var rows=root.GetComponentsInChildren<NoticeFocusIdentity>(); Check(rows.Length==6,"Populated board renders six notices per page");
     foreach(string category in new[]{"All","Gather","Produce","Build","Mercenary","Services","Equipment","Hunt"})
     {
      // Labels may carry a leading '>' marker and spaces, so "> Gather" still matches "Gather".
      // Single throws if a category is missing or appears twice.
      var label=root.GetComponentsInChildren<Button>().Select(b=>b.GetComponentInChildren<TMP_Text>()).Single(t=>t&&t.text.TrimStart('>',' ')==category);
      label.ForceMeshUpdate();
      // ForceMeshUpdate refreshes the overflow and preferred sizes before they are compared.
      Check(!label.isTextOverflowing&&label.preferredWidth<=label.rectTransform.rect.width+1&&label.preferredHeight<=label.rectTransform.rect.height+1,"Category label fits without clipping: "+category);
     }
     foreach(var row in rows)
     {
      var text=row.GetComponentInChildren<TMP_Text>(); var b=RectTransformUtility.CalculateRelativeRectTransformBounds(row.transform,text.rectTransform);
      // The text's bounds, measured in row space, must stay within the row vertically, and the
      // text must use ellipsis overflow.
      Check(b.min.y>=((RectTransform)row.transform).rect.yMin-1&&b.max.y<=((RectTransform)row.transform).rect.yMax+1&&text.overflowMode==TextOverflowModes.Ellipsis,"Long notice text stays bounded inside its readable row");
     }
     // Moving from page 0 to page 1 shows notices 6 to 11.
     Submit(Button(root,"Next")); yield return Settle();
     Check(Get<int>(panel,"_noticePage")==1,"Native button submit advances notice page");
     // The last row's key is kept so that returning with Back can be checked against that exact
     // notice.
     rows=root.GetComponentsInChildren<NoticeFocusIdentity>(); string rowKey=rows.Last().Key; EventSystem.current.SetSelectedGameObject(rows.Last().gameObject); yield return Settle();
     // browseScroll records the browse position that Back must restore.
     var hub=EventSystem.current.currentSelectedGameObject; float browseScroll=scroll.verticalNormalizedPosition; Submit(hub.GetComponent<Button>()); yield return Settle();
     Check(Get<string>(panel,"_noticeView")=="Details","Native submit opens the selected notice");
     Check(scroll.content.rect.height>scroll.viewport.rect.height,"Long poster/blocker details remain in a scrollable native viewport");
     string focused=FocusKey(EventSystem.current.currentSelectedGameObject); Check(focused!="","Details have a selected action before scrolling");
     // A value of 1 is the top of the ScrollRect, so any stick movement has to lower it. The
     // switching mode is changed again later, and the original is restored in finally.
     scroll.verticalNormalizedPosition=1f;
     ZInput.SetInputSwitchingMode((ZInput.InputSource)213);
     yield return null;
     // The stick is held fully at -1, yet the check below expects a positive reading above 0.2. So
     // ZInput reports this axis with the opposite sign.
     heldStick=-1f; heldBack=false; QueueState(); yield return new WaitForSecondsRealtime(.35f);
     // The diagnostic is written before the checks, so the values appear in the report even when a
     // check fails.
     System.IO.File.AppendAllText(Report,"INPUT active="+ZInput.IsGamepadActive()+" y="+ZInput.GetJoyRightStickY()+" scroll="+scroll.verticalNormalizedPosition+" before="+focused+" after="+FocusKey(EventSystem.current.currentSelectedGameObject)+" content="+scroll.content.rect.height+" viewport="+scroll.viewport.rect.height+"\n");
     // The scale is formatted with the invariant culture, so the file name contains "1.5" whatever
     // the locale.
     string visual=System.IO.Path.Combine(Paths.GameRootPath,"notice-board-"+token+"-details-"+resolution.Width+"x"+resolution.Height+"-"+scale.ToString("0.0",CultureInfo.InvariantCulture)+".png");
     // The capture is taken at the end of the frame, and the short wait gives the screenshot time
     // to be written.
     yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(visual); yield return new WaitForSecondsRealtime(.2f);
     created.Add(visual);
     Check(ZInput.IsGamepadActive()&&ZInput.GetJoyRightStickY()>.2f,"Queued native virtual controller is active and supplies right-stick input");
     // A value below 0.999 means the view moved down from the top while the focused action key
     // stayed the same.
     Check(scroll.verticalNormalizedPosition<0.999f&&FocusKey(EventSystem.current.currentSelectedGameObject)==focused,"Native virtual right stick scrolls board details without moving action focus");
     heldStick=0f;heldBack=false;QueueState();yield return new WaitForSecondsRealtime(.35f);
     // Clearing the velocity stops leftover stick momentum from moving the view away from 0.2.
     // Each of the three redraws must keep it within 0.03.
     scroll.velocity=Vector2.zero;scroll.verticalNormalizedPosition=.2f;
     for(int burst=0;burst<3;burst++)
     {
      Set(panel,"_dirty",true);yield return Settle();
      Check(Math.Abs(scroll.verticalNormalizedPosition-.2f)<.03f&&FocusKey(EventSystem.current.currentSelectedGameObject)==focused,"Repeated live redraw preserves scroll away from the focused action");
     }
     // Disabling the gamepad and clearing the selection imitate mouse use, and a redraw must then
     // select nothing.
     ZInput.SetGamepadEnabled(false);EventSystem.current.SetSelectedGameObject(null);scroll.verticalNormalizedPosition=.3f;
     Set(panel,"_dirty",true);yield return Settle();
     Check(EventSystem.current.currentSelectedGameObject==null&&Math.Abs(scroll.verticalNormalizedPosition-.3f)<.03f,"Mouse-style scrolling without selection does not reselect or jump to the first action");
     // The same action is selected again by its key before Back is tested.
     ZInput.SetGamepadEnabled(true);EventSystem.current.SetSelectedGameObject(root.GetComponentsInChildren<Button>().First(b=>FocusKey(b.gameObject)==focused).gameObject);
     yield return Settle();
     // Back must trigger a real GamepadState, not merely poll already-active controller rows.
     heldStick=0;heldBack=false;QueueState();yield return null;
     // East acts as Back here. A neutral state is queued first so that this press arrives as a
     // real transition, and the release follows.
     heldStick=0;heldBack=true;QueueState();yield return Settle();
     heldStick=0;heldBack=false;QueueState();yield return Settle();
     Check(plugin.Panel&&Get<string>(panel,"_noticeView")=="Browse","Native virtual Back returns to browse without closing board");
     // Back must restore page 1, a scroll position within 0.08 of the browse value, and the exact
     // remembered row.
     Check(Get<int>(panel,"_noticePage")==1&&Math.Abs(scroll.verticalNormalizedPosition-browseScroll)<.08f&&EventSystem.current.currentSelectedGameObject?.GetComponent<NoticeFocusIdentity>()?.Key==rowKey,"Back restores notice page, scroll and exact row focus");
     ZInput.SetInputSwitchingMode((ZInput.InputSource)222);
     Check(state.Requests.Where(q=>q.Id.StartsWith(token,System.StringComparison.Ordinal)).All(q=>q.State=="Accepted"),"Visual notices remain active throughout native maintenance ticks");
     // The key format is "notice:" followed by the Id, and Single picks the focused notice to
     // change its blocker.
     state.Requests.Single(q=>"notice:"+q.Id==rowKey).Blocker+=" Live update."; yield return Settle();
     Check(EventSystem.current.currentSelectedGameObject?.GetComponent<NoticeFocusIdentity>()?.Key==rowKey,"Live blocker redraw preserves exact notice identity focus");
     // Live identities deliberately exclude ordinary NPC mood/affection.
     var focusedBeforeMood=EventSystem.current.currentSelectedGameObject; var moodResident=state.Residents.First(); int affection=moodResident.Affection; moodResident.Affection++; yield return Settle();
     Check(EventSystem.current.currentSelectedGameObject==focusedBeforeMood,"Unrelated NPC affection changes do not recreate notice buttons");
     // Affection is put back so the resident is left unchanged.
     moodResident.Affection=affection;
     // Setting the text starts the debounced search. The field is read again after the wait
     // because a rebuild may replace it.
     var searchBefore=Get<TMP_InputField>(panel,"_noticeSearchInput");searchBefore.Select();searchBefore.ActivateInputField();searchBefore.text="Wood";
     yield return new WaitForSecondsRealtime(.6f); var search=Get<TMP_InputField>(panel,"_noticeSearchInput");
     // The filtered result must still show six rows and reset to page 0.
     Check(search.text=="Wood"&&search.isFocused&&root.GetComponentsInChildren<NoticeFocusIdentity>().Length==6&&Get<int>(panel,"_noticePage")==0,"Debounced search retains native text focus and resets filtered pagination");
     search.DeactivateInputField(); Submit(Button(root,"Create request")); yield return Settle();
     Submit(Button(root,"Gather |")); yield return Settle();
     Check(Get<string>(panel,"_noticeView")=="Requirements","Native composer opens gathering requirements");
     // Setting the text does not raise onEndEdit, so the event is invoked by hand to commit 120.
     var amount=Get<List<TMP_InputField>>(panel,"_noticeInputs").Last(); amount.text="120"; amount.onEndEdit.Invoke("120"); yield return Settle();
     Submit(Button(root,"Next: payment")); yield return Settle(); var payment=Get<List<TMP_InputField>>(panel,"_noticeInputs").Last(); payment.text="37"; payment.onEndEdit.Invoke("37"); yield return Settle();
     Check(Get<int>(panel,"_requestQuantity")==120&&Get<int>(panel,"_requestPrice")==37,"Native numeric quota and custom payment fields retain edits");
     // Going back to requirements and forward again must keep the edited price of 37.
     panel.Back(); yield return Settle(); Submit(Button(root,"Next: payment")); yield return Settle();
     Check(Get<int>(panel,"_requestPrice")==37,"Returning through requirements does not overwrite edited payment");
     // Three Backs return to browse, and the unposted draft flag must survive.
     panel.Back(); panel.Back(); panel.Back(); yield return Settle();
     Check(Get<bool>(panel,"_noticeDraft")&&Get<string>(panel,"_noticeView")=="Browse","Backing out preserves an unposted draft");
     Submit(Button(root,"Resume draft")); yield return Settle();
     Check(Get<int>(panel,"_requestQuantity")==120&&Get<int>(panel,"_requestPrice")==37,"Resuming a native draft preserves quota and payment");
     // The search is cleared so the final capture shows the unfiltered first page.
     panel.Back(); panel.Back(); panel.Back(); Set(panel,"_noticeSearch",""); Set(panel,"_dirty",true); yield return Settle();
     string final=System.IO.Path.Combine(Paths.GameRootPath,"notice-board-"+token+"-"+resolution.Width+"x"+resolution.Height+"-"+scale.ToString("0.0",CultureInfo.InvariantCulture)+".png");
     yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(final); yield return new WaitForSecondsRealtime(.3f);
     // An empty or missing file fails the check.
     Check(System.IO.File.Exists(final)&&new System.IO.FileInfo(final).Length>0,"Fresh populated-board capture saved: "+System.IO.Path.GetFileName(final)); created.Add(final);
    }
    // Writes a JSON array with every capture path, two for each pass.
    System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.GameRootPath,"notice-board-display-captures.json"),JsonConvert.SerializeObject(created));
   }
   finally
   {
    plugin.Panel=false;
    // The pump is stopped before the pad is removed so it cannot queue state to a removed device.
    if(pump)
    {
     pump.Pump=null;
     UnityEngine.Object.Destroy(pump);
    }
    if(pad!=null)
    {
     // A neutral state is queued first so no stick or Back stays held when the device goes.
     heldStick=0;heldBack=false;QueueState();
     inputSystem.GetMethod("RemoveDevice",new[]{AccessTools.TypeByName("UnityEngine.InputSystem.InputDevice")}).Invoke(null,new[]{pad});
    }
    // Only notices carrying the token and the fixture resident are removed, which leaves real data
    // in place.
    ZInput.SetInputSwitchingMode(originalSource);state.Requests.RemoveAll(q=>q.Id.StartsWith(token,System.StringComparison.Ordinal));state.People.Remove(resident);
    background.SetValue(settingsObject,originalBackground);Application.runInBackground=originalRunInBackground;
    // Removes every board whose key was not present at the start.
    state.NoticeBoards.RemoveAll(b=>!oldBoards.Contains(b.Key));
    if(temp)
    {
     ZNetScene.instance.Destroy(temp.gameObject);
    }
    // Actors destroyed during the run are skipped.
    foreach(var saved in actorSavedState.Where(saved=>saved.a))
    {
     saved.a.enabled=saved.Item2;
     saved.a.Brain.enabled=saved.Item3;
     saved.a.Body.enabled=saved.Item4;
     saved.a.GetComponent<Rigidbody>().isKinematic=saved.Item5;
    }
    player.SetGodMode(oldGod);player.SetGhostMode(oldGhost);player.m_autoPickupRange=oldPickup;ZInput.SetGamepadEnabled(oldPad);
    body.isKinematic=bodyWasKinematic;
    GuiScaler.SetScale(originalGui);Screen.SetResolution(originalWidth,originalHeight,originalMode);
    plugin.Persist(null);
   }
   // The one-second wait lets the restored resolution and settings take effect before they are
   // checked.
   yield return new WaitForSecondsRealtime(1f);
   Check(player.InGodMode()==oldGod&&player.InGhostMode()==oldGhost&&player.m_autoPickupRange==oldPickup&&body.isKinematic==bodyWasKinematic,"Player settings restored after display fixture");
   Check(ZInput.IsGamepadEnabled()==oldPad&&(ZInput.InputSource)AccessTools.Field(typeof(ZInput),"s_inputSwitchingMode").GetValue(null)==originalSource&&Equals(background.GetValue(settingsObject),originalBackground)&&Application.runInBackground==originalRunInBackground,"Input and background settings restored after display fixture");
   Check(state.Requests.All(q=>!q.Id.StartsWith(token,System.StringComparison.Ordinal))&&!state.People.Contains(resident)&&state.NoticeBoards.All(b=>oldBoards.Contains(b.Key)),"Temporary board, resident and notices removed after display fixture");
   Check(actorSavedState.All(saved=>!saved.a||(saved.a.enabled==saved.Item2&&saved.a.Brain.enabled==saved.Item3&&saved.a.Body.enabled==saved.Item4&&saved.a.GetComponent<Rigidbody>().isKinematic==saved.Item5)),"Resident simulation settings restored after display fixture");
   // This marker is reached only when every check has passed. The three-second wait comes before
   // the application quits.
   System.IO.File.AppendAllText(Report,"NOTICE_BOARD_DISPLAY_NATIVE_PASSED\n");yield return new WaitForSecondsRealtime(3f);Application.Quit();
  }
 }
}

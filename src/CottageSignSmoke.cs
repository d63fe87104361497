/*
 * Runs an in-game smoke test, as a Unity coroutine, of how an unfinished construction plot is
 * presented. It freezes every actor, parks the local player near the builder's home project and
 * waits for its plot to load. It then checks that no world-space text exists and that the plot
 * boundary shows, hides and reappears with the player's distance. Each check appends PASS or FAIL
 * to a report file beside the executable, and a failure throws and ends the run. Two helpers save
 * PNG images of the plot and of its boundary.
 */
using System; using System.Collections; using System.IO; using System.Linq; using Newtonsoft.Json; using TMPro; using UnityEngine;
namespace ZalvaTor; static class CottageSignSmoke {
  internal static IEnumerator Run() { var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-cottage-sign-test.txt"); File.WriteAllText(report, "Native loaded construction sign.\n");
    // Actors, their brains and their physics are frozen so nothing changes the builder's state
    // during the checks. Single throws unless exactly one actor has that name. The player lands 10
    // m right of the project position, in god and ghost mode.
    foreach(var f in DynastyPlugin.Instance.Actors.Values){ f.enabled=false; f.Brain.enabled=false; f.GetComponent<Rigidbody>().isKinematic=true; } var builder = DynastyPlugin.Instance.Actors.Values.Single(a=>a.Person.Name=="Material purchase builder"); var timber = BackgroundTimber.Resolve(builder.Person.HomeProject); var player=Player.m_localPlayer; player.transform.position=timber.GetPosition()+Vector3.right*10;player.SetGodMode(true);player.SetGhostMode(true);
    // Polls once a second for up to 60 s. Forget clears the cached CottagePlot lookup so each
    // retry can see a newly loaded plot. If the deadline passes, chest stays null and the assert
    // fails.
    CottagePlot chest=null;var deadline=Time.time+60;while(!(chest=CottageProcurement.For(builder)) && Time.time<deadline){SceneIndex.Forget<CottagePlot>();yield return new WaitForSeconds(1);} Assert(chest,"Saved construction chest loads.",report,player);
    // The JSON snapshot of inventories, project and progress is compared at the end. The pause
    // flag is saved so the later finally can restore it.
    yield return new WaitForSeconds(4); var sign=chest.GetComponentInChildren<TextMeshPro>(); string before=JsonConvert.SerializeObject(new{a=builder.Person.Personal,b=builder.Person.Pack,p=builder.Person.HomeProject,i=chest.Progress});var previousPause=chest.Paused;
    Assert(!sign && !chest.transform.Find("Construction project sign"), "Construction has no world-space text or generated status board.",report,player);
    var boundary=chest.GetComponent<CottagePlotBoundary>();Assert(boundary && boundary.Visible,"Nearby unfinished plot displays its footprint and entrance boundary.",report,player);
    var parent=chest.transform.Find("Home plot boundary");var lines=parent.GetComponentsInChildren<LineRenderer>();Assert(lines.Length==2 && lines.All(l=>l.loop && l.positionCount==4) && parent.GetComponentsInChildren<Collider>().Length==0 && parent.GetComponentsInChildren<ZNetView>().Length==0,"Boundary outlines the exact house and approach without colliders or extra world records.",report,player);
    // The footprint's first corner sits 3.15 m left and back of center in plot space, rotated into
    // world space. For example, with an identity rotation and center (0,0,0) it is
    // (-3.15,0,-3.15). Only X and Z are compared, to within 1 cm, so height is ignored.
    var actual=lines.Single(l=>l.name=="House footprint").GetPosition(0);var expected=chest.Center+chest.Rotation*new Vector3(-3.15f,0,-3.15f);Assert(Vector2.Distance(new Vector2(actual.x,actual.z),new Vector2(expected.x,expected.z))<.01f,"World outline follows the saved plot center and rotation.",report,player);
    // The finally block returns the player to the start point even if the assert throws.
    var origin=player.transform.position;try{Transform(chest.Center+Vector3.right*30);yield return new WaitForSeconds(1);Assert(!boundary.Visible,"Boundary rendering stops when the observer moves away. distance="+Vector3.Distance(player.transform.position,chest.Center),report,player);}
    finally{Transform(origin);}yield return new WaitForSeconds(1);Assert(boundary.Visible,"Nearby observer restores the boundary without changing the project.",report,player);
    // The first assert also requires that a completed four-bed plot exists. Plots without a
    // boundary count as not visible in the second check.
    var completed=SceneIndex.Get<CottagePlot>().FirstOrDefault(p=>p&&p.Completed&&p.FourBeds);Assert(completed&&completed.GetComponent<CottagePlotBoundary>()&&!completed.GetComponent<CottagePlotBoundary>().Visible,"Completed native homes do not display construction boundaries.",report,player);Assert(SceneIndex.Get<CottagePlot>().Count(p=>p&&!p.Approved&&p.GetComponent<CottagePlotBoundary>()?.Visible==true)<=1,"Unapproved plot guides are limited to the nearest chest instead of cluttering the scene.",report,player);Capture(chest);CaptureBoundary(chest);
    // Unpausing lets construction run for 4 s before checking that no text was created.
    try{timber.Set("cottage.paused", false);yield return new WaitForSeconds(4);Assert(!chest.GetComponentInChildren<TextMeshPro>(),"Resuming construction does not recreate world-space text.",report,player);
    // The anonymous type fixes the field order, so the strings match only if every value is
    // unchanged.
    Assert(JsonConvert.SerializeObject(new{a=builder.Person.Personal,b=builder.Person.Pack,p=builder.Person.HomeProject,i=chest.Progress})==before,"World status presentation preserves materials, work cargo, progress and command reservation.",report,player);}
    finally{timber.Set("cottage.paused", previousPause);}File.AppendAllText(report,"COTTAGE_SIGN_PASSED\n");Application.Quit(); }
  /// <summary>
  /// The camera stays disabled and renders once by hand. int.MinValue sets only mask bit 31, the
  /// layer the plot hierarchy is moved to, so only the plot is drawn. The camera stands 4 m behind
  /// and 1.6 m up in plot space and looks at a point 0.95 m high.
  /// </summary>
  static void Capture(CottagePlot plot){var cameraObject=new GameObject("Construction sign capture");var camera=cameraObject.AddComponent<Camera>();camera.enabled=false;camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.15f,.18f,.20f);camera.cullingMask=int.MinValue;camera.nearClipPlane=.1f;camera.farClipPlane=20;camera.fieldOfView=40;camera.transform.position=plot.transform.TransformPoint(new Vector3(0,1.6f,-4));camera.transform.LookAt(plot.transform.TransformPoint(Vector3.up*.95f));
    // Layers are stored in the same order as transforms, including inactive children, so they can
    // be restored by index.
    var transforms=plot.GetComponentsInChildren<Transform>(true);var layers=transforms.Select(t=>t.gameObject.layer).ToArray();var texture=new RenderTexture(1024,768,24);var picture=new Texture2D(1024,768,TextureFormat.RGB24,false);var previous=RenderTexture.active;
    // ReadPixels reads from RenderTexture.active, which is why the texture is made active first.
    try{foreach(var t in transforms)t.gameObject.layer=31;camera.targetTexture=texture;camera.Render();RenderTexture.active=texture;
      picture.ReadPixels(new Rect(0,0,1024,768),0,0);picture.Apply();File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dynasties-construction-sign.png"),picture.EncodeToPNG());}
    finally{for(int j=0;j<transforms.Length;j++)transforms[j].gameObject.layer=layers[j];RenderTexture.active=previous;camera.targetTexture=null;texture.Release();UnityEngine.Object.Destroy(cameraObject);UnityEngine.Object.Destroy(texture);UnityEngine.Object.Destroy(picture);} }
  /// <summary>
  /// The orthographic camera is 20 m above a point 1.8 m behind center, with the plot's forward as
  /// its up vector, so the image lines up with the plot. A size of 7 covers 14 m. There is no
  /// culling mask, so the surrounding scene is drawn as well.
  /// </summary>
  static void CaptureBoundary(CottagePlot plot){var cameraObject=new GameObject("Plot boundary capture");var camera=cameraObject.AddComponent<Camera>();camera.enabled=false;camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.15f,.18f,.20f);camera.orthographic=true;camera.orthographicSize=7;camera.nearClipPlane=.1f;camera.farClipPlane=40;var center=plot.Center+plot.Rotation*new Vector3(0,0,-1.8f);camera.transform.position=center+Vector3.up*20;camera.transform.LookAt(center,plot.Rotation*Vector3.forward);
    var texture=new RenderTexture(1024,1024,24);var picture=new Texture2D(1024,1024,TextureFormat.RGB24,false);var previous=RenderTexture.active;
    try{camera.targetTexture=texture;camera.Render();RenderTexture.active=texture;picture.ReadPixels(new Rect(0,0,1024,1024),0,0);picture.Apply();File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dynasties-plot-boundary.png"),picture.EncodeToPNG());}
    finally{RenderTexture.active=previous;camera.targetTexture=null;texture.Release();UnityEngine.Object.Destroy(cameraObject);UnityEngine.Object.Destroy(texture);UnityEngine.Object.Destroy(picture);} }
  /// <summary>
  /// Logging happens before the throw, so the report names the failing check.
  /// </summary>
  static void Assert(bool ok,string why,string report,Player player){ File.AppendAllText(report,(ok?"PASS ":"FAIL ")+why+"\n"); if(!ok) throw new Exception(why); }
  /// <summary>
  /// The Rigidbody position is also set so physics does not move the player back. SyncTransforms
  /// pushes the move to physics at once.
  /// </summary>
  static void Transform(Vector3 point){ Player.m_localPlayer.transform.position=point; Player.m_localPlayer.GetComponent<Rigidbody>().position=point; Player.m_localPlayer.GetComponent<Rigidbody>().linearVelocity=Vector3.zero; Physics.SyncTransforms(); }
}

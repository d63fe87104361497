/*
 * Draws ground-hugging outlines around a cottage plot for the local player: a house footprint, an
 * entrance approach, and, when needed, a reserved access path and ground-preparation boundaries.
 * Start creates one root object and the two always-present outlines. Update calls Refresh every
 * half second. Refresh decides visibility, picks a colour from the paused state, and projects each
 * local rectangle through the plot's centre and rotation onto the terrain.
 */
using System.Linq;
using UnityEngine;
namespace ZalvaTor;
public sealed class CottagePlotBoundary:MonoBehaviour
{
CottagePlot _plot;
GameObject _root;
LineRenderer _footprint,_approach,_ground,_groundApproach,_access;
Material _material;
float _next;
/// <summary>
/// Also false when Start returned before creating the root.
/// </summary>
internal bool Visible=>_root&&_root.activeSelf;
/// <summary>
/// Thin (0.05) looped four-point line parented under the root; callers may change loop and
/// positionCount afterwards.
/// </summary>
LineRenderer Line(string name){var g=new GameObject(name);g.transform.SetParent(_root.transform,false);var l=g.AddComponent<LineRenderer>();l.sharedMaterial=_material;l.useWorldSpace=true;l.loop=true;l.positionCount=4;l.widthMultiplier=0.05f;l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;return l;}
/// <summary>
/// Same as Line but wider (0.07) with rounded corners and caps, used for the two permanent
/// outlines.
/// </summary>
LineRenderer Outline(string name){var g=new GameObject(name);g.transform.SetParent(_root.transform,false);var l=g.AddComponent<LineRenderer>();l.sharedMaterial=_material;l.useWorldSpace=true;l.loop=true;l.positionCount=4;l.widthMultiplier=0.07f;l.numCornerVertices=2;l.numCapVertices=2;l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;return l;}
void Start()
{
// Without a plot or the shader, no root is created, so Refresh's first guard keeps everything
// hidden for good.
_plot=GetComponent<CottagePlot>();var shader=Shader.Find("Sprites/Default");if(!_plot||!shader)return;_material=new Material(shader);
_root=new GameObject("Home plot boundary");_root.transform.SetParent(transform,false);
_footprint=Outline("House footprint");_approach=Outline("Entrance approach");Refresh();
}
/// <summary>
/// _next starts at zero, so the first Update refreshes at once.
/// </summary>
void Update(){if(Time.time<_next)return;_next=Time.time+.5f;Refresh();}
void Refresh()
{
if(!_plot||!_root||!_footprint||!_approach)return;
// The plot must be incomplete and the player within 20 m of Center.
var player=Player.m_localPlayer;bool visible=player&&!_plot.Completed&&Vector3.Distance(player.transform.position,_plot.Center)<=20;
// An unapproved plot shows only within 4 m of its transform and only if it is the nearest
// incomplete plot in that radius, so overlapping unapproved plots never show together.
if(visible&&!_plot.Approved)visible=Vector3.Distance(player.transform.position,_plot.transform.position)<=4&&SceneIndex.Get<CottagePlot>().Where(p=>p&&!p.Completed&&Vector3.Distance(player.transform.position,p.transform.position)<=4).OrderBy(p=>Vector3.Distance(player.transform.position,p.transform.position)).FirstOrDefault()==_plot;
// Deactivating the root also hides the access and preparation lines beneath it.
_root.SetActive(visible);if(!visible)return;
var color=_plot.Paused?new Color(1,.7f,.2f,.9f):new Color(.3f,.8f,1,.9f);
// Set rotates a local rectangle (x across, z forward) by Rotation about Center and sets each
// corner 0.12 above the ground height Ground reports, or 0.12 above the rotated point's own height
// when Ground fails.
void Set(LineRenderer line,float minX,float maxX,float minZ,float maxZ){var corners=new[]{new Vector3(minX,0,minZ),new Vector3(maxX,0,minZ),new Vector3(maxX,0,maxZ),new Vector3(minX,0,maxZ)};for(int i=0;i<corners.Length;i++){var p=_plot.Center+_plot.Rotation*corners[i];if(CottagePlot.Ground(p,out var gy))p.y=gy+.12f;else p.y+=.12f;corners[i]=p;}line.startColor=line.endColor=color;line.SetPositions(corners);}
// Example: HalfSize 3 gives corners at ±3.15 on both axes.
Set(_footprint,-_plot.HalfSize-.15f,_plot.HalfSize+.15f,-_plot.HalfSize-.15f,_plot.HalfSize+.15f);
// A strip 1.2 m wide centred on EntranceX, running from 4 m to 1 m before Front.
Set(_approach,_plot.EntranceX-.6f,_plot.EntranceX+.6f,_plot.Front-4f,_plot.Front-1f);
var reservation=VillageAccess.Read(_plot);
if(reservation!=null)
{
// Created on the first reservation and kept open-ended, unlike the looped rectangles.
if(!_access){_access=Line("Reserved village access path");_access.loop=false;}
var points=reservation.Points.Select(p=>AutonomousHousing.Ground(VillageAccess.Point(p))+Vector3.up*.12f).ToArray();
_access.positionCount=points.Length;_access.startColor=_access.endColor=color;_access.SetPositions(points);
}
// For approved plots, this follows pending ground preparation. Otherwise it needs SiteIssue(false)
// to report an issue while SiteIssue(true) reports none.
bool prep=_plot.Approved?CottageGroundPreparation.Pending(_plot):_plot.SiteIssue(false)!=""&&_plot.SiteIssue(true)=="";
// Both lines are created together, so checking _ground alone covers _groundApproach below.
if(prep&&!_ground){_ground=Line("Approved ground preparation boundary");_groundApproach=Line("Approved entrance preparation boundary");}
if(!_ground)return;
_ground.gameObject.SetActive(prep);_groundApproach.gameObject.SetActive(prep);
if(!prep)return;
// v3 plans use their own recorded bounds; v1 plans keep their
// original 10 m rectangle.
var prepPlan=CottageGroundPreparation.Read(_plot);
// These bounds match CottagePreparationPlan.Contains: version 3 pads the recorded HalfSize by 3
// and spans the approach from Front-7 to Front+3.
if(prepPlan!=null&&prepPlan.Version==3)
{
Set(_ground,-prepPlan.HalfSize-3,prepPlan.HalfSize+3,-prepPlan.HalfSize-3,prepPlan.HalfSize+3);
Set(_groundApproach,prepPlan.EntranceX-3,prepPlan.EntranceX+3,prepPlan.Front-7,prepPlan.Front+3);
}
else if(prepPlan!=null&&prepPlan.Version==1)
{
// Same fixed rectangles that Contains uses for version 1.
Set(_ground,-5,5,-5,5);Set(_groundApproach,-4.25f,.25f,-9,-1.5f);
}
else
{
// Any other version, or no plan, uses Contains' non-version-1 fallback rectangles.
Set(_ground,-6,6,-6,6);Set(_groundApproach,-5,1,-10,0);
}
}
/// <summary>
/// The material was created with new in Start and is shared by every line, so it is destroyed once
/// here.
/// </summary>
void OnDestroy(){if(_material)Destroy(_material);}
}

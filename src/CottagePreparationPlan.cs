/*
 * Serializable records for a cottage ground-preparation plan and a clearing transfer. A plan
 * stores per-cell original heights, remote ground references and labour counters. Valid checks
 * every bound, Contains tests a point against the rotated region for the plan's version, and Work
 * advances one cell's labour. CottageClearingTransfer compares a current snapshot with recorded
 * before and after strings to pick an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZalvaTor;
[Serializable]
public sealed class RemoteGroundRef
{
/// <summary>
/// Valid requires a 32-character hex Key, Pitch in 2..257 and Vertex below Pitch*Pitch.
/// </summary>
public int Vertex;public float Level,Smooth;
public string Key="";public int Pitch=65;
}
[Serializable]
public sealed class CottageGroundCell
{
public float X,Z,Original;
public List<RemoteGroundRef> Remote=new();
public int Worked;public bool Applied;
}
[Serializable]
public sealed class CottagePreparationPlan
{
/// <summary>
/// Valid accepts only versions 1, 2 and 3.
/// </summary>
public int Version=2;public string Project="";
/// <summary>
/// HalfSize, EntranceX and Front are range-checked and used by Contains only for version 3.
/// </summary>
public int HalfSize=3;public float EntranceX=-2,Front=-3,X,Z,Yaw,Floor;
public List<CottageGroundCell> Cells=new();
public List<string> Clearance=new();
public bool Valid
{
get
{
if(Version!=1&&Version!=2&&Version!=3)return false;
if(string.IsNullOrWhiteSpace(Project)||!Finite(X)||!Finite(Z)||!Finite(Yaw)||!Finite(Floor))return false;
// Version 3 limits: HalfSize 2..3, |EntranceX| ≤ 2, Front in [-3, -2].
if(Version==3&&(HalfSize<2||HalfSize>3||!Finite(EntranceX)||!Finite(Front)||Math.Abs(EntranceX)>2||Front<-3||Front>-2))return false;
// Each cell must lie 1.45 inside the region and sit between Floor-0.05 and Floor+1.5. Example:
// Floor 10, Original 11.2 gives Labor ceil(2.4)=3, so Worked must be 0..3 and Applied needs
// Worked=3.
if(Cells==null||Cells.Count>12*12||Clearance==null||Clearance.Count>16||!Clearance.All(k=>!string.IsNullOrWhiteSpace(k))||Clearance.Distinct().Count()!=Clearance.Count||!Cells.All(c=>c!=null&&Finite(c.X)&&Finite(c.Z)&&Finite(c.Original)&&c.Remote!=null&&c.Remote.Count<=4&&c.Remote.All(r=>r!=null&&r.Key!=null&&r.Key.Length==32&&r.Key.All(Uri.IsHexDigit)&&r.Pitch>=2&&r.Pitch<=257&&r.Vertex>=0&&r.Vertex<r.Pitch*r.Pitch&&Finite(r.Level)&&Finite(r.Smooth))&&c.Remote.Select(r=>r.Key).Distinct().Count()==c.Remote.Count&&c.Original>=Floor-.05f&&c.Original-Floor<=1.5f&&Contains(c.X,c.Z,1.45f)&&c.Worked>=0&&c.Worked<=Labor(c)&&(!c.Applied||c.Worked==Labor(c))))return false;
// Two cells with the same X,Z make the plan invalid.
return Cells.Select(c=>(c.X,c.Z)).Distinct().Count()==Cells.Count;
}
}
static bool Finite(float n){return !float.IsNaN(n)&&!float.IsInfinity(n);}
public bool Contains(float x,float z,float margin=0)
{
// Rotates the offset from X,Z by Yaw degrees into plan-local lx, lz.
var r=Yaw*Math.PI/180;var dx=x-X;var dz=z-Z;
double lx=dx*Math.Cos(r)-dz*Math.Sin(r);
double lz=dx*Math.Sin(r)+dz*Math.Cos(r);
// The margin shrinks the region; a point passes if it fits in either the square or the approach
// rectangle.
return Version==3
?(HalfSize>=2&&HalfSize<=3&&Math.Abs(lx)+margin<=HalfSize+3&&Math.Abs(lz)+margin<=HalfSize+3)
||(HalfSize>=2&&HalfSize<=3&&lx-margin>=EntranceX-3&&lx+margin<=EntranceX+3&&lz-margin>=Front-7&&lz+margin<=Front+3)
:Version==1
?(Math.Abs(lx)+margin<=5&&Math.Abs(lz)+margin<=5)||(lx-margin>=-4.25&&lx+margin<=0.25&&lz-margin>=-9&&lz+margin<=-1.5)
:(Math.Abs(lx)+margin<=6&&Math.Abs(lz)+margin<=6)||(lx-margin>=-5&&lx+margin<=1&&lz-margin>=-10&&lz+margin<=0);
}
// One half-metre of recorded excess is one ordinary labour unit.
public int Labor(CottageGroundCell c)=>Math.Max(1,(int)Math.Ceiling(Math.Max(0,c.Original-Floor)/.5f));
public bool Work(CottageGroundCell c)
{
// Re-validates the whole plan on every call. It refuses cells not in Cells, cells already applied,
// and cells whose labour is complete.
if(!Valid||!Cells.Contains(c)||c.Applied||c.Worked>=Labor(c))return false;
c.Worked++;return true;
}
}
[Serializable]
public sealed class CottageClearingTransfer
{
/// <summary>
/// Returns "" when identities mismatch or a snapshot is empty or over 65536 characters. After is
/// checked first, so identical Before and After yield "Delete".
/// </summary>
public string Disposition(string project,string source,int prefab,string current)
{
if(string.IsNullOrWhiteSpace(Project)||string.IsNullOrWhiteSpace(Source)||Project!=project||Source!=source||Prefab!=prefab||Before==null||After==null||Before.Length==0||After.Length==0||Before.Length>65536||After.Length>65536)return"";
if(current==After)return"Delete";
return current==Before?"Apply":"";
}
public string Project="",Source="",Before="",After="";public int Prefab;
}

/*
 * Defines the serializable records kept for remembered trees and stores, and pure rules for worker
 * eligibility, progress steps and job length.
 */
namespace ZalvaTor;
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// `Seconds` holds chop progress and `Worker` the claiming resident's id; the raw user/id pairs sit
/// beside a `Key` string.
/// </summary>
[Serializable]public sealed class RememberedTimber{public string Key=""; public long User; public uint Id; public int Prefab;
    public float X,Y,Z; public float Seconds; public string Worker=""; public string MarkerKey=""; public long MarkerUser; public uint MarkerId;}
[Serializable]public sealed class RememberedStore{public string Key=""; public long User; public uint Id; public int Prefab; public int Width; public int Height;
 public float HomeX,HomeY,HomeZ; public string Resource="";}

internal static class BackgroundTimberRules
{
    internal static bool Eligible(Person p)=>FamilyState.CanWork(p)&&p.Age>=13&&p.Order=="Home"&&p.WorkPriority=="Woodcutter"&&p.RecoverySeconds<=0;
    /// <summary>
    /// Negative progress is treated as 0, and each step is clamped to 0..2 s, so `Advance(-1,5)`
    /// gives 2.
    /// </summary>
    internal static float Advance(float progress,float seconds)=>Math.Max(0f,progress)+Math.Max(0f,Math.Min(2f,seconds));
    /// <summary>
    /// Distance 950, chop health 100, damage 10 and 2 trips give 30+30+1900 = 1960.
    /// </summary>
    internal static float Duration(float distance,float chopHealth,float damage,int trips)=>30f+Math.Max(0f,chopHealth)/Math.Max(1f,damage)*3f+Math.Max(1,trips)*Math.Max(0f,distance);
}

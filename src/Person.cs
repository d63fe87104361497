/*
 * Serializable records for a resident's saved state. Person holds identity, family links, schedule
 * times, gear and pack lists, home and bed positions. A few helpers derive hair and beard styles
 * and the life stage, and they add, replace or remove worn gear by slot.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace ZalvaTor
{
 [Serializable]public sealed class GearSlot{public bool Personal;public string Slot="",Prefab="";public int Quality=1;public string Data="";}
 [Serializable]public sealed class PackItem{public string Prefab="";public int Quality=1,Stack=1;public string Data="";}
 /// <summary>
 /// Each new instance gets a fresh GUID in "N" format, 32 hex digits with no hyphens.
 /// </summary>
 [Serializable]public sealed class Mess{public float X,Y,Z;public double Day;public string Id=Guid.NewGuid().ToString("N");}
 [Serializable]public sealed class PersonAppearance{public int HairColor,SkinTone;public string Hair="",Beard="BeardNone";}
 [Serializable]
 public sealed class Person
 {
  /// <summary>
  /// A fresh GUID each time a Person is constructed; FamilyReplica's remote copies overwrite it
  /// with the owner's Id.
  /// </summary>
  public string Id=Guid.NewGuid().ToString("N"),Name="",Patronymic="",Temperament="";
  public int Courage=-1;public string Ambition="";
  public int DeathCount;public double GriefUntil,NextIndependenceDecision;public bool IndependenceReady;
  public ExpeditionAgreement Expedition;public int BrokenExpeditionPromises;
  public ExpeditionMemoryBook ExpeditionMemories=new ExpeditionMemoryBook();
  public double IndependenceNoticeAt=-1d;
  public List<ExpeditionRelationship> ExpeditionRelationships=new List<ExpeditionRelationship>();
  public int Model;public PersonAppearance Appearance;
  public float Age=24f;public bool Alive=true;
  public string SoulToken="";public List<string> SoulTrail=new List<string>();public bool SoulCollected;
  public bool CameOfAge,Candidate,ArrivalPending,ArrivalStarted;
  public string ParentA="",ParentB="",Spouse="",HouseholdId="",IslandId="",IndependentVillage="";
  public int Mistreatment;public double LastMistreatment=-1d;public string DepartureStatus="";
  public string BedKey="";public double MarriedDay=-1d,HireUntil=-1d;public string HireDanger="Meadows";
  public double NextChildDay;public int Affection,HomeComfort;public int Happiness=60;
  public AutonomousHomeSite HomeSite;public double NextHomeSurvey;public int HomeSurveyCursor;
  public bool HasHomeOrigin;public float HomeOriginX,HomeOriginY,HomeOriginZ;
  public string Wish="",WishValue="",HomeProject="";public double NextWishDay,NextTalk,NextGift;
  public string RemoteWorkState="",RemoteJobState="",RemoteOffersState="";
  public string Order="Home",ExpeditionOre="",CombatMode="Defend";
  public float HealthFraction=1f,RecoverySeconds;public bool DiedOfAge;public int AgeWarning;public float BurnSeconds;
  public string Remains="";
  public List<GearSlot> Gear=new List<GearSlot>();
  public List<PackItem> Pack=new List<PackItem>(),Personal=new List<PackItem>();
  public long TradeRevision;public string Intention="";
  public bool Works=true,HouseholdByChoice,IndependentWork,WorkChoiceSet;public string WorkPriority="General";
  public ResidentCareer Career;
  public double NextFoodPurchase,NextToolPurchase,NextConstructionPurchase,NextHouseholdRequest,NextWorkDecision,NextSocialBreak,SocialBreakUntil;
  public bool AllowRichMeals;
  public double LastMealDay=-1d,LastEveningDay=-1d,LastReliefDay=-1d;
  public bool HasBed;public float BedX,BedY,BedZ;
  public float X,Y,Z;
  /// <summary>
  /// An explicit Appearance.Hair wins; otherwise Model 1 gets Hair2 and every other model Hair1.
  /// </summary>
  public string HairStyle=>!string.IsNullOrEmpty(Appearance?.Hair)?Appearance.Hair:Model==1?"Hair2":"Hair1";
  /// <summary>
  /// Model 1 never gets a beard; other models use Appearance.Beard when set, and BeardNone
  /// otherwise.
  /// </summary>
  public string BeardStyle=>Model!=1&&!string.IsNullOrEmpty(Appearance?.Beard)?Appearance.Beard:"BeardNone";
  /// <summary>
  /// Alive but with a non-empty SoulToken still counts as not present.
  /// </summary>
  public bool Present=>Alive&&SoulToken=="";
  public bool BuildingHome=>Alive&&HomeProject!="";
  /// <summary>
  /// Returns the first entry for the slot that has a prefab, or null, including when Gear is null.
  /// </summary>
  public GearSlot Worn(string slot)=>Gear?.FirstOrDefault(g=>g.Slot==slot&&g.Prefab!="");
  public bool HasGear=>Gear!=null&&Gear.Any(g=>g.Prefab!="");
  /// <summary>
  /// Replaces every entry for the slot; an empty prefab just clears it. Quality is floored at 1, so
  /// 0 is stored as 1.
  /// </summary>
  public void Wear(string slot,string prefab,int quality=1,string data="")
  {
   if(Gear==null)Gear=new List<GearSlot>();
   Gear.RemoveAll(g=>g.Slot==slot);
   if(!string.IsNullOrEmpty(prefab))Gear.Add(new GearSlot{Slot=slot,Prefab=prefab,Quality=Math.Max(1,quality),Data=data});
  }
  /// <summary>
  /// Removes and returns the worn entry, or returns null when nothing is worn there.
  /// </summary>
  public GearSlot TakeOff(string slot){var worn=Worn(slot);if(worn!=null)Gear.Remove(worn);return worn;}
  /// <summary>
  /// The upper bounds are exclusive: 12.9 is Child, 13 is Teenager and 18 is Adult.
  /// </summary>
  public string Stage=>Age<3f?"Baby":Age<13f?"Child":Age<18f?"Teenager":"Adult";
  /// <summary>
  /// Elder requires adulthood as well; with elderAge 10, an age of 15 still reads Teenager.
  /// </summary>
  public string StageName(float elderAge)=>Age>=elderAge&&Age>=18f?"Elder":Stage;
 }
}

/*
 * Packs a person into a bounded JSON payload for a Soul Idol item, checks whether a person may be
 * bound, and restores a payload into a family. A person is bound through CheckBinding, then
 * Snapshot, then Encode and MarkBound. A payload is restored through Decode and then Release.
 * Decode holds every payload rule, and Encode and Release both call it again, so a payload
 * breaking those rules is neither written nor restored. Shared state lives on FamilyState: People,
 * ConsumedSouls, Version, LastDay and PlayedSeconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
namespace ZalvaTor {
/// <summary>Small payload codec and release policy for native Soul Idol items.</summary>
public static class SoulIdolRules {
    /// <summary>
    /// Limit is in UTF-8 bytes of the JSON text, not characters: 131072 bytes is 128 KiB.
    /// </summary>
    public const int MaximumBytes = 131072;
    /// <summary>
    /// Type names are never read from the JSON and nesting is capped at 16 levels. The same
    /// settings serve payloads and the Person deep copies, so copies go through the same contract
    /// resolver.
    /// </summary>
    static readonly JsonSerializerSettings Json = new JsonSerializerSettings(){TypeNameHandling=TypeNameHandling.None,MaxDepth=16,ContractResolver=FamilyJson.Resolver};
    /// <summary>
    /// The serialized text is decoded once before it is returned, so an invalid payload throws here
    /// instead of being stored.
    /// </summary>
    public static string Encode(SoulIdolPayload soul){string text=JsonConvert.SerializeObject(soul,Json); Decode(text); return text;}
    public static SoulIdolPayload Decode(string json)
    {
        // Size is checked before parsing. For example, 70,000 two-byte characters make 140,000
        // bytes and are refused.
        if(string.IsNullOrEmpty(json)||System.Text.Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw new InvalidOperationException("The Soul Idol record is empty or too large.");
        var soul=JsonConvert.DeserializeObject<SoulIdolPayload>(json,Json); Guid g;
        // Version must be 1, and the token, person id and every trail entry must be 32-digit "N"
        // GUIDs. The name must be 1–64 non-blank characters, Keeper must be non-zero and Model 0
        // or 1. Age must be within 0–10000 and HealthFraction within 0–1, and Deceased must be the
        // opposite of Alive. The trail may hold at most 128 distinct entries. There may be up to 8
        // gear slots and up to 48 pack and 48 personal items. Gear prefabs may be empty but pack
        // items may not, stacks must be 1–100000 and quality 1–100.
        if(soul==null||soul.Version!=1||!Guid.TryParseExact(soul.Token,"N",out g)||soul.Person==null||!Guid.TryParseExact(soul.Person.Id,"N",out g)||string.IsNullOrWhiteSpace(soul.Person.Name)||soul.Person.Name.Length>64||soul.Keeper==0||double.IsNaN(soul.SourceDay)||double.IsInfinity(soul.SourceDay)||double.IsNaN(soul.SourceClock)||double.IsInfinity(soul.SourceClock)||soul.Person.Model<0||soul.Person.Model>1||float.IsNaN(soul.Person.Age)||float.IsInfinity(soul.Person.Age)||soul.Person.Age<0||soul.Person.Age>10000||float.IsNaN(soul.Person.HealthFraction)||float.IsInfinity(soul.Person.HealthFraction)||soul.Person.HealthFraction<0||soul.Person.HealthFraction>1||soul.Deceased==soul.Person.Alive||soul.Person.SoulTrail==null||soul.Person.SoulTrail.Count>128||soul.Person.SoulTrail.Distinct().Count()!=soul.Person.SoulTrail.Count||soul.Person.SoulTrail.Any(t=>!Guid.TryParseExact(t,"N",out g))||soul.Person.Gear==null||soul.Person.Pack==null||soul.Person.Personal==null||soul.Person.Gear.Count>8||soul.Person.Pack.Count>48||soul.Person.Personal.Count>48||soul.Person.Gear.Any(slot=>slot==null||slot.Prefab==null||slot.Prefab.Length>128||slot.Quality<1||slot.Quality>100)||soul.Person.Pack.Concat(soul.Person.Personal).Any(i=>i==null||string.IsNullOrEmpty(i.Prefab)||i.Prefab.Length>128||i.Stack<1||i.Stack>100000||i.Quality<1||i.Quality>100))throw new InvalidOperationException("Unsupported or invalid Soul Idol record.");
        // Snapshot empties a dead person's items, so a dead payload carrying any item is refused.
        if(soul.Deceased&&(soul.Person.Gear.Count!=0||soul.Person.Pack.Count!=0||soul.Person.Personal.Count!=0))throw new InvalidOperationException("A deceased soul cannot bring equipment.");
        ExpeditionTrust.Validate(soul.Person); ExpeditionPersonality.Ensure(soul.Person); if(soul.Person.ExpeditionMemories==null)throw new InvalidOperationException("Missing soul memories"); soul.Person.ExpeditionMemories.Validate(); soul.Person.Expedition?.Validate();
        if(soul.Person.DeathCount<0||soul.Person.DeathCount>1000000||double.IsNaN(soul.Person.GriefUntil)||double.IsInfinity(soul.Person.GriefUntil)||soul.Person.GriefUntil<0)throw new InvalidOperationException("Invalid soul legacy");
        return soul;
    }
    public static void CheckBinding(FamilyState f,Person p){
        if(!f.People.Contains(p)||p.Id==f.ActiveId||p.Id==f.PendingHeir||p.SoulToken!="")throw new InvalidOperationException("This person cannot enter another Soul Idol.");
        if(p.IndependentVillage!=""||DepartureRules.Leaving(p)||p.IndependenceNoticeAt>=0)throw new InvalidOperationException("This person has chosen independence and does not consent to Soul Idol binding.");
        if(p.SoulTrail.Count>=128)throw new InvalidOperationException("This person has reached their travel-history limit.");
        // Dead people only need cremated remains and an uncollected soul; the early return skips
        // every living-person rule below.
        if(!p.Alive){if(p.Remains!="Ashes")throw new InvalidOperationException("Lay them to rest on their funeral pyre before collecting their soul.");if(p.SoulCollected)throw new InvalidOperationException("This memorial's soul has already been collected.");return;}
        // HireUntil is compared against LastDay clamped to zero, so an unexpired paid hire blocks
        // travel. A living child under 18 with this person as either parent also blocks it.
        if(p.Age<18||f.Married(p)||p.ArrivalPending||p.RecoverySeconds>0||p.HomeProject!=""||p.HomeSite!=null||p.IslandId!=""||p.HireUntil>Math.Max(0,f.LastDay)||(p.Expedition!=null&&p.Expedition.State!="Ended")||f.PregnancyMother==p.Id||f.PregnancyFather==p.Id||f.HouseholdPregnancies.Any(x=>x.Mother==p.Id||x.Father==p.Id)||f.Requests.Any(q=>!q.Settled&&(q.Worker==p.Id||q.Employer==p.Id))||f.People.Any(x=>x.Alive&&x.Age<18&&(x.ParentA==p.Id||x.ParentB==p.Id)))throw new InvalidOperationException("Only unmarried settled adults without dependent children, recovery, pregnancy, projects or outstanding contracts can travel.");
    }
    public static SoulIdolPayload Snapshot(FamilyState f,Person p,long keeper){CheckBinding(f,p);
        // A JSON round trip gives the payload its own Person copy, so later edits to the live
        // person do not reach it.
        var imported=JsonConvert.DeserializeObject<Person>(JsonConvert.SerializeObject(p,Json),Json);
        if(p.IndependentVillage!=""||DepartureRules.Leaving(p))throw new InvalidOperationException("This person has chosen independence and does not consent to Soul Idol binding.");
        if(p.SoulTrail.Count>=128)throw new InvalidOperationException("This person has reached their travel-history limit.");
        // Remote state is blanked only on the copy; the live person keeps theirs.
        imported.RemoteWorkState=imported.RemoteJobState=imported.RemoteOffersState="";
        if(!p.Alive){imported.Gear.Clear();imported.Pack.Clear();imported.Personal.Clear();}
        // SourceDay and SourceClock record the source timeline; Release uses them to shift timers
        // onto the destination's timeline.
        return new SoulIdolPayload{Person=imported,Deceased=!p.Alive,SourceWorld=f.World,Keeper=keeper,SourceDay=Math.Max(0,f.LastDay),SourceClock=f.PlayedSeconds};
    }
    /// <summary>
    /// A non-empty SoulToken makes CheckBinding refuse this person until release. Version is raised
    /// to at least 2.
    /// </summary>
    public static void MarkBound(FamilyState f,Person p,SoulIdolPayload soul){f.Version=Math.Max(2,f.Version);p.SoulToken=soul.Token;if(soul.Deceased)p.SoulCollected=true;}
    /// <summary>
    /// Every refusal happens before the family is first changed, so a refused release leaves it as
    /// it was.
    /// </summary>
    public static Person Release(FamilyState f,SoulIdolPayload s,long keeper,bool allowImports)
    {
        // Checks the payload again by round trip, in case it was changed after it was decoded.
        Decode(Encode(s));
        if(s.Keeper!=keeper)throw new InvalidOperationException("This soul belongs to another keeper.");
        if(s.SourceWorld!=f.World&&!allowImports)throw new InvalidOperationException("Soul imports are disabled in this world.");
        if(!s.Deceased&&s.SourceWorld!=f.World&&s.Person.HireUntil>s.SourceDay)throw new InvalidOperationException("Return this legacy soul to its original world to settle the paid follower day before importing it.");
        if(f.ConsumedSouls.Count>=10000)throw new InvalidOperationException("This dynasty has reached its Soul Idol record limit.");
        if(f.ConsumedSouls.Contains(s.Token))throw new InvalidOperationException("This Soul Idol has already been released here.");
        if(!f.HasPopulationRoom)throw new InvalidOperationException("The settlement population limit has been reached.");
        Person existing=f.People.FirstOrDefault(x=>x.Id==s.Person.Id);
        // A same-id person may only be overwritten if they are not the active heir and they hold
        // this token or a token in the payload's trail.
        if(existing!=null&&(existing.Id==f.ActiveId||(existing.SoulToken!=s.Token&&(existing.SoulToken==""||!s.Person.SoulTrail.Contains(existing.SoulToken)))))throw new InvalidOperationException("That person's identity already exists here.");
        // Counts two records when the existing person's old token must also be retired. For
        // example, 9999 consumed plus 2 is 10001, which is refused.
        if(f.ConsumedSouls.Count+(existing!=null&&existing.SoulToken!=s.Token&&!f.ConsumedSouls.Contains(existing.SoulToken)?2:1)>10000)throw new InvalidOperationException("This dynasty has reached its Soul Idol record limit.");
        var p=JsonConvert.DeserializeObject<Person>(JsonConvert.SerializeObject(s.Person,Json),Json); if(existing!=null&&existing.SoulToken!=s.Token&&!f.ConsumedSouls.Contains(existing.SoulToken))f.ConsumedSouls.Add(existing.SoulToken);
        // Appending the token keeps a lineage, so a later binding of this person can overwrite
        // their copy (see the identity rule above).
        if(!p.SoulTrail.Contains(s.Token))p.SoulTrail.Add(s.Token);
        p.RemoteWorkState=p.RemoteJobState=p.RemoteOffersState=""; p.SoulToken="";p.SoulCollected=false;p.Remains="";p.BurnSeconds=0;p.Alive=true;p.ArrivalPending=p.ArrivalStarted=false;p.RecoverySeconds=0;p.Order="Home";if(s.Deceased||s.SourceWorld!=f.World)p.HireUntil=-1;
        // Keeps the number of days since the last meal. For example, SourceDay 40, LastMealDay 38
        // and LastDay 10 give 10−2=8; a negative day stays −1.
        p.LastMealDay=s.Deceased?Math.Max(0,f.LastDay):(p.LastMealDay<0?-1:Math.Max(0,Math.Max(0,f.LastDay)-(s.SourceDay-p.LastMealDay)));p.LastEveningDay=-1;
        // Clock timers keep their remaining time: NextTalk 500, SourceClock 450 and PlayedSeconds
        // 1000 give 1050. Timers already past clamp to now, and LastHonoured keeps its elapsed
        // time, never going below 0.
        p.NextTalk=f.PlayedSeconds+Math.Max(0,p.NextTalk-s.SourceClock);p.NextGift=f.PlayedSeconds+Math.Max(0,p.NextGift-s.SourceClock);p.GriefUntil=f.PlayedSeconds+Math.Max(0,p.GriefUntil-s.SourceClock);p.NextIndependenceDecision=f.PlayedSeconds+Math.Max(0,p.NextIndependenceDecision-s.SourceClock);foreach(var x in p.ExpeditionRelationships)if(x.LastHonoured>=0)x.LastHonoured=Math.Max(0,f.PlayedSeconds-Math.Max(0,s.SourceClock-x.LastHonoured));if(p.Expedition!=null)p.Expedition.State="Ended";p.ExpeditionMemories.Record(s.Token,"SoulReturn",p.Id,"","",f.PlayedSeconds);p.NextFoodPurchase=p.NextToolPurchase=p.NextConstructionPurchase=p.NextHouseholdRequest=p.NextWorkDecision=f.PlayedSeconds;
        p.NextSocialBreak=p.SocialBreakUntil=f.PlayedSeconds;p.NextWishDay=f.PlayedSeconds;p.Wish=p.WishValue=p.Intention="";
        // Days remaining until NextChildDay carry over; a resurrected person restarts at today.
        p.NextChildDay=s.Deceased?Math.Max(0,f.LastDay):Math.Max(0,f.LastDay)+Math.Max(0,p.NextChildDay-s.SourceDay);
        // Bed, home and island data point into the source settlement, so they are reset.
        p.HasBed=false;p.BedKey="";p.HomeProject="";p.HomeSite=null;p.HasHomeOrigin=false;p.HomeOriginX=p.HomeOriginY=p.HomeOriginZ=0;p.NextHomeSurvey=0;p.HomeSurveyCursor=0;p.IslandId="";
        if(s.Deceased){p.Age=24;p.AgeWarning=0;p.DiedOfAge=false;p.HealthFraction=1;p.Gear.Clear();p.Pack.Clear();p.Personal.Clear();}
        if(s.SourceWorld!=f.World){p.HouseholdId="";p.MarriedDay=-1;}
        // An existing person is overwritten field by field via reflection, so references to that
        // object stay valid. Only public fields are copied, not properties.
        if(existing==null)f.People.Add(p);else{foreach(var fld in typeof(Person).GetFields())fld.SetValue(existing,fld.GetValue(p));p=existing;}
        // Recording the token makes any replay of this payload fail the consumed-soul check.
        f.Version=Math.Max(2,f.Version);f.ConsumedSouls.Add(s.Token);
        f.Remember(p.Name+(s.Deceased?" returned to life through a Soul Idol.":" returned from a Soul Idol."));
        return p;
    }
}
}

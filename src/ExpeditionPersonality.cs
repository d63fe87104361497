/*
 * Derives a companion's courage and ambition deterministically from their Id, and rejects values
 * out of range. Age, family, grief, honoured outings, memories and trust then turn these into a
 * danger limit of 1 to 7, used for refusal text and a short self-description.
 */
using System;using System.Linq;
namespace ZalvaTor{
internal static class ExpeditionPersonality{internal static readonly string[] Ambitions={"Security","Family","Wealth","Adventure","Independence","Respect"};
/// <summary>
/// This is a 32-bit FNV-1a hash of the Id. Courage -1 becomes h%71+15 (15–85), adjusted by +15 for
/// Bold or −10 for Quiet and clamped to 0–100. For example, a remainder of 40 with Bold gives 70.
/// An empty Ambition is taken from (h/71)%6.
/// </summary>
internal static void Ensure(Person p){uint h=2166136261u;foreach(char c in p.Id){h^=c;h*=16777619;}if(p.Courage==-1)p.Courage=Math.Max(0,Math.Min(100,(int)(h%71+15)+(p.Temperament=="Bold"?15:p.Temperament=="Quiet"?-10:0)));if(p.Ambition=="")p.Ambition=Ambitions[(h/71)%6];
 if(p.Courage<0||p.Courage>100||!Ambitions.Contains(p.Ambition))throw new InvalidOperationException("Invalid companion personality; original save preserved");}
internal static int Limit(FamilyState f,Person p,string leader){Ensure(p);
 // The honoured total is summed as long, and every 6 honoured outings add 1 to the bond, up to 2.
 // For example, Courage 100 with Adventure and nothing else gives 1+5+1=7.
 int bond=(int)Math.Min(2L,p.ExpeditionRelationships.Sum(r=>(long)r.Honoured)/6);int limit=1+p.Courage/20+bond+(p.Ambition=="Adventure"?1:0)+p.ExpeditionMemories.Confidence;
 // The age penalty is 1 for ages 55–64 and 2 from 65 on.
 if(p.Ambition=="Security")limit--;if(p.Age>=55)limit-=Math.Min(2,(int)((p.Age-55)/10)+1);if(p.Ambition=="Family"&&f.Married(p))limit--;if(p.GriefUntil>f.PlayedSeconds)limit--;
 // Only the youngest present child under 13 counts: −2 if under 3, otherwise −1.
 var child=f.People.Where(c=>c.Present&&c.Age<13&&(c.ParentA==p.Id||c.ParentB==p.Id)).OrderBy(c=>c.Age).FirstOrDefault();if(child!=null)limit-=child.Age<3?2:1;
 // A missing trust record makes the comparison false, so no bonus applies.
 if(ExpeditionTrust.Find(p,leader)?.Trust>=40)limit++;return Math.Max(1,Math.Min(7,limit));}
internal static string Refusal(FamilyState f,Person p,string leader,string danger){int limit=Limit(f,p,leader);if(ExpeditionRules.Rank(danger)<=limit)return"";
 // The reasons are checked in order: grief, then children, then age, then Security, then a general
 // fallback.
 string why=p.GriefUntil>f.PlayedSeconds?"I need time to grieve before facing greater danger":f.People.Any(c=>c.Present&&c.Age<13&&(c.ParentA==p.Id||c.ParentB==p.Id))?"My children need me home safely":p.Age>=55?"I am more careful about danger as I grow older":p.Ambition=="Security"?"I value security over a dangerous expedition":"That danger is beyond my courage and experience";
 return why+". Agree to "+ExpeditionRules.Biomes[limit]+" or safer; experience and honoured outings can change my willingness.";}
/// <summary>
/// A courage of 70 or more reads as eager, below 35 as cautious, and anything else as weighing the
/// risk.
/// </summary>
internal static string Summary(Person p){Ensure(p);return "I value "+p.Ambition.ToLowerInvariant()+". "+(p.Courage>=70?"I welcome a challenge.":p.Courage<35?"I prefer to stay cautious.":"I weigh the risk before agreeing.");}}}

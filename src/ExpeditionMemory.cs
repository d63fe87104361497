/*
 * Keeps one person's memories of expedition events. Record drops repeats of the same kind and id,
 * counts each kind in Totals, and keeps a short Recent list where close repeats merge into one
 * entry. Count and Confidence read the totals, and Summary turns the newest entries into text.
 * Validate checks a loaded book against the same limits that Record enforces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor
{
    [Serializable]
    public sealed class ExpeditionMemory
    {
        public string Id = "";
        public string Kind = "";
        public string Other = "";
        public string Biome = "";
        public string Enemy = "";
        public double At;
        public int Count = 1;
    }
    [Serializable]
    public sealed class ExpeditionMemoryTotal
    {
        public string Kind = "";
        public int Count;
    }
    [Serializable]
    public sealed class ExpeditionMemoryBook
    {
        public List<ExpeditionMemory> Recent = new List<ExpeditionMemory>();
        /// <summary>
        /// Holds "kind:id" keys of events already recorded. Only the newest 128 are kept, so an
        /// event older than that can be recorded and counted again.
        /// </summary>
        public List<string> Seen = new List<string>();
        public List<ExpeditionMemoryTotal> Totals = new List<ExpeditionMemoryTotal>();
        static readonly string[] Kinds = { "Outing", "Battle", "NearDeath", "Rescue", "Breach", "WitnessedLoss", "HeardLoss", "Funeral", "SoulReturn" };
        internal bool Record(string id, string kind, string other, string biome, string enemy, double at)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 200 || !Kinds.Contains(kind) || other == null || other.Length > 128 || biome == null || biome.Length > 32 || enemy == null || enemy.Length > 128 || double.IsNaN(at) || double.IsInfinity(at) || at < 0) throw new InvalidOperationException("Invalid witnessed expedition event");
            string key = kind + ":" + id;
            if (Seen.Contains(key)) return false;
            Seen.Add(key);
            if (Seen.Count > 128) Seen.RemoveAt(0);
            ExpeditionMemoryTotal t = Totals.FirstOrDefault(x => x.Kind == kind);
            if (t == null) Totals.Add(t = new ExpeditionMemoryTotal { Kind = kind });
            // Totals stop at one million, and Validate rejects anything above that.
            t.Count = Math.Min(1000000, t.Count + 1);
            ExpeditionMemory last = Recent.LastOrDefault();
            // Consecutive events of the same kind, other, enemy and biome at most 60 seconds apart
            // fold into the last entry. For example, a Battle at 100 then one at 150 leaves one
            // entry with At 150 and Count 2, while one at 170 after 100 starts a new entry, as
            // does any event with an earlier time.
            if (last != null && last.Kind == kind && last.Other == other && last.Enemy == enemy && last.Biome == biome && at >= last.At && at - last.At < 60) { last.At = at; last.Count = Math.Min(1000000, last.Count + 1); }
            else { Recent.Add(new ExpeditionMemory { Id = id, Kind = kind, Other = other, Biome = biome, Enemy = enemy, At = at }); if (Recent.Count > 24) Recent.RemoveAt(0); }
            return true;
        }
        internal int Count(string kind) => Totals.FirstOrDefault(t => t.Kind == kind)?.Count ?? 0;
        /// <summary>
        /// Gives +1 after any battle with no near-death, -1 after a near-death with no battle, and
        /// 0 when both or neither have happened.
        /// </summary>
        internal int Confidence => Math.Max(-1, Math.Min(1, (Count("Battle") > 0 ? 1 : 0) - (Count("NearDeath") > 0 ? 1 : 0)));
        internal void Validate()
        {
            if (Recent == null || Seen == null || Totals == null || Recent.Count > 24 || Seen.Count > 128 || Seen.Distinct().Count() != Seen.Count || Seen.Any(s => s == null || s.Length > 220) || Totals.Count > Kinds.Length || Totals.Any(t => t == null || !Kinds.Contains(t.Kind) || t.Count < 1 || t.Count > 1000000) || Totals.Select(t => t.Kind).Distinct().Count() != Totals.Count || Recent.Any(m => m == null || string.IsNullOrWhiteSpace(m.Id) || m.Id.Length > 200 || !Kinds.Contains(m.Kind) || m.Other == null || m.Other.Length > 128 || m.Biome == null || m.Biome.Length > 32 || m.Enemy == null || m.Enemy.Length > 128 || double.IsNaN(m.At) || double.IsInfinity(m.At) || m.At < 0 || m.Count < 1 || m.Count > 1000000)) throw new InvalidOperationException("Invalid expedition memories; original save preserved");
        }
        internal string Summary()
        {
            if (Recent.Count == 0) return "We have no shared expedition memories yet.";
            // Lists newest first and at most three lines; a kind missing from the switch prints
            // its own name.
            return string.Join("\n", Recent.AsEnumerable().Reverse().Take(3).Select(m => m.Kind switch { "Outing" => "An honoured outing in " + m.Biome + ".", "Breach" => "An expedition promise was broken in " + m.Biome + ".", "Battle" => "Facing " + m.Enemy + " in " + m.Biome + ".", "NearDeath" => "A close brush with death in " + m.Biome + ".", "Rescue" => "Someone stopped a threat when I was badly hurt.", "WitnessedLoss" => "I witnessed a companion's death.", "HeardLoss" => "I heard about a death in the family.", "Funeral" => "I attended a funeral.", "SoulReturn" => "A return from the soul idol.", _ => m.Kind }));
        }
    }
}

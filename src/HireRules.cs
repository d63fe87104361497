/*
 * Guards economy and Soul Idol state against client-supplied family data, and supplies hiring and
 * mining-credit rules. HostedEconomyGuard throws InvalidOperationException through Need whenever
 * an imported family carries economic or soul state, or a snapshot changes treasury, requests,
 * villages, mistreatment, personal items, Coins, hire terms or soul fields. HireRules decides who
 * counts as family or paid and bounds mining credit.
 */
using System;
using System.Linq;

namespace ZalvaTor;

internal static class HostedEconomyGuard {
    /// <summary>
    /// Sorts by prefab, data, quality and stack before serializing, so equal items in any order
    /// compare equal.
    /// </summary>
    private static string Items(System.Collections.Generic.IEnumerable<PackItem> items) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(items.OrderBy(i => i.Prefab, System.StringComparer.Ordinal).ThenBy(i => i.Data, System.StringComparer.Ordinal).ThenBy(i => i.Quality).ThenBy(i => i.Stack));
    private static string Soul(Person p) => Newtonsoft.Json.JsonConvert.SerializeObject(new { p.SoulToken, p.SoulCollected, p.SoulTrail });
    private static void Need(bool ok) { if (!ok) throw new InvalidOperationException("Economic or Soul Idol state requires a host-authorized transaction. Client snapshot rejected; host property preserved."); }
    internal static void RequireImport(FamilyState family) {
        // An imported family must start with an empty treasury key, no requests or independent
        // villages, and every person free of economic and soul state.
        Need(family.Treasury.Key == "" && family.Requests.Count == 0 && family.IndependentVillages.Count == 0 && family.People.All(p => p.IndependentVillage == "" && p.Mistreatment == 0));
        foreach (Person p in family.People) Need(p.Personal.Count == 0 && !p.Pack.Any(i => i.Prefab == "Coins") && !p.Gear.Any(i => i.Prefab == "Coins") && p.HireUntil <= 0 && p.SoulToken == "" && !p.SoulCollected && p.SoulTrail.Count == 0);
    }
    internal static void RequireSnapshot(FamilyState before, FamilyState after) {
        Need(Newtonsoft.Json.JsonConvert.SerializeObject(before.IndependentVillages) == Newtonsoft.Json.JsonConvert.SerializeObject(after.IndependentVillages));
        // Each earlier person must keep the same village and mistreatment fields, or may be
        // dropped only if those were empty and zero.
        Need(before.People.All(p => after.People.Any(n => n.Id == p.Id && n.IndependentVillage == p.IndependentVillage && n.Mistreatment == p.Mistreatment && n.LastMistreatment == p.LastMistreatment) || (!after.People.Any(n => n.Id == p.Id) && p.IndependentVillage == "" && p.Mistreatment == 0)));
        Need(after.People.Where(p => !before.People.Any(o => o.Id == p.Id)).All(p => p.IndependentVillage == "" && p.Mistreatment == 0));
        Need(Newtonsoft.Json.JsonConvert.SerializeObject(before.Treasury) == Newtonsoft.Json.JsonConvert.SerializeObject(after.Treasury));
        Need(Newtonsoft.Json.JsonConvert.SerializeObject(before.Requests) == Newtonsoft.Json.JsonConvert.SerializeObject(after.Requests));
        foreach (Person old in before.People) {
            // Duplicate Ids in the new state make SingleOrDefault throw.
            Person n = after.People.SingleOrDefault(p => p.Id == old.Id);
            if (n == null) Need(old.Personal.Count == 0 && !old.Pack.Any(i => i.Prefab == "Coins") && !old.Gear.Any(i => i.Prefab == "Coins") && old.HireUntil <= 0 && old.SoulToken == "" && !old.SoulCollected && old.SoulTrail.Count == 0);
            else Need(Items(old.Personal) == Items(n.Personal) && Items(old.Pack.Where(i => i.Prefab == "Coins")) == Items(n.Pack.Where(i => i.Prefab == "Coins")) && Newtonsoft.Json.JsonConvert.SerializeObject(old.Gear.Where(i=>i.Prefab=="Coins")) == Newtonsoft.Json.JsonConvert.SerializeObject(n.Gear.Where(i=>i.Prefab=="Coins")) && old.HireUntil == n.HireUntil && Soul(old) == Soul(n));
        }
        foreach (Person p in after.People.Where(p => !before.People.Any(old => old.Id == p.Id))) Need(p.Personal.Count == 0 && !p.Pack.Any(i => i.Prefab == "Coins") && !p.Gear.Any(i => i.Prefab == "Coins") && p.HireUntil <= 0 && p.SoulToken == "" && !p.SoulCollected && p.SoulTrail.Count == 0);
    }
}

public static class HireRules {
    public static bool FamilyMember(FamilyState f, Person p) => p.Id == f.ActiveId || p.Id == f.Active.Spouse || p.Spouse == f.ActiveId || f.Related(f.Active, p);
    public static bool Paid(FamilyState f, Person p, double day) => FamilyMember(f, p) || p.HireUntil > day;
    /// <summary>
    /// Negative days clamp to 0 first: -2 gives 1, 3.5 gives 4.5.
    /// </summary>
    public static double NextPaidDay(double day) => Math.Max(0d, day) + 1;
    /// <summary>
    /// NaN and infinities yield 0; other values clamp to 0..3, so 10 gives 3 and -1 gives 0.
    /// </summary>
    public static double MiningCredit(double elapsed) => double.IsNaN(elapsed) || double.IsInfinity(elapsed) ? 0d : Math.Max(0d, Math.Min(3d, elapsed));
}

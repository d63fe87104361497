/*
 * Supplies Norse given names, patronymics and temperaments for new family members. Selection is
 * deterministic from a seed, and names that are already taken are skipped case-insensitively.
 */
using System.Collections.Generic;

namespace ZalvaTor;

internal static class FamilyNames
{
    internal static readonly string[] Men = { "Leif", "Erik", "Bjorn", "Sten", "Halvard", "Ivar", "Rune", "Sigurd", "Torsten", "Gunnar", "Hakon", "Alvar", "Frode", "Ragnar", "Ulf", "Vidar" };
    internal static readonly string[] Women = { "Astrid", "Freya", "Sigrid", "Ingrid", "Hilda", "Solveig", "Runa", "Thyra", "Gudrun", "Alva", "Liv", "Ragnhild", "Signy", "Tove", "Yrsa", "Dagny" };
    internal static readonly string[] Temperaments = { "Warm", "Gruff", "Bright", "Quiet", "Bold" };
    internal const int Male = 0, Female = 1;

    internal static string[] Pool(int model) => model == 1 ? Women : Men;

    /// <summary>
    /// Scans the pool with wraparound from index |seed| mod length and returns the first free name.
    /// When all are taken, it suffixes the start name with the taken count plus one; for example,
    /// seed 19 with all 16 men's names taken gives "Sten 17".
    /// </summary>
    internal static string Pick(string[] pool, IEnumerable<string> taken, int seed)
    {
        HashSet<string> used = new(taken, System.StringComparer.OrdinalIgnoreCase);
        int start = System.Math.Abs(seed) % pool.Length;
        for (int i = 0; i < pool.Length; i++)
        {
            string candidate = pool[(start + i) % pool.Length];
            if (!used.Contains(candidate)) return candidate;
        }
        return pool[start] + " " + (used.Count + 1);
    }

    internal static string Name(int model, IEnumerable<string> taken, int seed) => Pick(Pool(model), taken, seed);

    internal static string Temperament(int seed) => Temperaments[System.Math.Abs(seed) % Temperaments.Length];

    /// <summary>
    /// Adds "s" unless the stem already ends in s, then son or dottir: "Erik" gives "Eriksson", and
    /// "Ragnar" for a daughter gives "Ragnarsdottir". A blank father's name yields an empty
    /// patronymic.
    /// </summary>
    internal static string Patronymic(string fatherGivenName, int model)
    {
        string stem = (fatherGivenName ?? "").Trim();
        if (stem.Length == 0) return "";
        return (stem.EndsWith("s", System.StringComparison.OrdinalIgnoreCase) ? stem : stem + "s") + (model == 1 ? "dottir" : "son");
    }

    internal static string FullName(Person p) => string.IsNullOrEmpty(p.Patronymic) ? p.Name : p.Name + " " + p.Patronymic;
}

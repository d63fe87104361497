/*
 * Picks one two-line exchange for a conversation between two people. The pair's relationship picks
 * a list of lines, checked in order: spouses, parent and child, anyone under 13, a courting pair
 * with enough affection, differing temperaments on every seventh meeting, and general chat
 * otherwise. The meeting number then picks one pair from that list.
 */
using System;

namespace ZalvaTor;

internal static class CompanionDialogue {
    internal static string[] Exchange(FamilyState family, Person a, Person b, int meeting) {
        string[][] lines;
        // Both spouse links must point at each other, so a one-sided link falls through to the
        // later cases.
        if (a.Spouse == b.Id && b.Spouse == a.Id) lines =
            [["Save me a place by the fire?", "Always. Come home safely."],
             ["Our home is warmer with you in it.", "Then stay a little longer."],
             ["Shall we eat together tonight?", "I'll meet you at the longhouse."]];
        else if (a.ParentA == b.Id || a.ParentB == b.Id || b.ParentA == a.Id || b.ParentB == a.Id)
            lines = [["Will you sit with me a while?", "Of course. Tell me about your day."],
                ["Do you think we'll always live here?", "Wherever we go, we'll look after each other."]];
        else if (a.Age < 13 || b.Age < 13)
            lines = [["I found a stone shaped like a troll!", "Show me! Does it have a nose?"],
                ["Let's see who gets home first.", "Only if we stay on the path!"]];
        else if (family.CanCourt(a, b) && (family.Bond(a, b)?.Affection ?? 0) >= 40)
            lines = [["I hoped I'd see you here.", "I was looking for you, too."],
                ["Walk back with me?", "I'd like that."]];
        else if (a.Temperament != b.Temperament && meeting % 7 == 0)
            lines = [["You could have left a little more firewood.", "Next time, ask before taking the last bundle."],
                ["We don't have to do everything your way.", "Fair enough. Let's try yours tomorrow."]];
        else lines = [["Good to have company by the hearth.", "Better than another night in the rain."],
            ["Anything interesting out there today?", "Enough to be glad I'm back home."],
            ["The place is starting to feel like a village.", "It is. We should share a meal later."]];
        // Math.Abs keeps the index in range for a negative meeting count: with three pairs, -4 % 3
        // is -1, which becomes index 1. Meeting 14 with differing temperaments takes the quarrel
        // list, and 14 % 2 gives its first pair.
        return lines[Math.Abs(meeting % lines.Length)];
    }
}

/*
 * Parses a combat log line for a hit the player dealt, returning the victim name and the damage,
 * and reads the owner's name out of a corpse name. TryParseOutgoingHit moves one index through the
 * text. SkipPrefixes drops leading exclamations, and StartsWithWord checks each keyword at a word
 * boundary. The number is read backwards from " points", so the " for " before it marks where the
 * victim name ends.
 */
using System;

namespace EvriTro.Plugin.Shared;

internal static class CombatText
{
    // "You hit Egg for 42 points of fire damage."
    public static bool TryParseOutgoingHit(string? text, out string victim, out int amount)
    {
        victim = ""; amount = 0;
        if (string.IsNullOrEmpty(text)) return false;

        int p = SkipPrefixes(text);
        if (!StartsWithWord(text, p, "You")) return false;

        // Moving 3 past "You" is safe because StartsWithWord has already rejected "Your" or
        // "Yours", where a letter follows the word.
        p += 3;
        while (p < text.Length && text[p] == ' ') p++;
        int verbStart = p;
        while (p < text.Length && char.IsLetter(text[p])) p++;
        // A verb of letters only must follow "You", then a space; "You were hit" is a hit on you.
        if (p == verbStart || p >= text.Length || text[p] != ' ' || StartsWithWord(text, verbStart, "were")) return false;

        int ptsIdx = text.IndexOf(" points", p, StringComparison.OrdinalIgnoreCase);
        if (ptsIdx < 0) return false;
        int after = ptsIdx + " points".Length;
        while (after < text.Length && text[after] == ' ') after++;
        bool hasType = WordAt(text, after, "with");
        bool hasDmg = WordAt(text, after, "of") && text.IndexOf("damage", after, StringComparison.OrdinalIgnoreCase) >= 0;
        if (!hasType && !hasDmg) return false;

        // Digits are read right to left with a growing place value, and commas are skipped:
        // "1,234" gives 4 + 30 + 200 + 1000 = 1234.
        int j = ptsIdx - 1;
        long amt = 0, scale = 1;
        bool any = false;
        while (j >= 0 && (char.IsDigit(text[j]) || text[j] == ','))
        {
            if (text[j] != ',') { amt += (text[j] - '0') * scale; scale *= 10; any = true; }
            j--;
        }
        if (!any || amt <= 0 || amt > 1_000_000) return false;

        // In the sample line, " points" is at 18 and the digits end at j = 15, so forStart = 11,
        // where " for " must sit; it must also lie after the verb.
        int forStart = j - " for ".Length + 1;
        if (forStart <= p || string.CompareOrdinal(text, forStart, " for ", 0, " for ".Length) != 0) return false;

        // p is the space after the verb, so the name starts one later: "Egg" spans 8 to 11 in the
        // sample, and a leading "the" word is dropped.
        int victimStart = p + 1;
        if (StartsWithWord(text, victimStart, "the")) victimStart += "the ".Length;
        if (forStart <= victimStart) return false;

        string name = text.Substring(victimStart, forStart - victimStart).Trim();
        // Hits on yourself and names starting with "your " are not reported as outgoing hits.
        if (name.Length == 0 || name.Equals("yourself", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("your ", StringComparison.OrdinalIgnoreCase)) return false;

        victim = name;
        amount = (int)amt;
        return true;
    }

    public static string? CorpseOwnerName(string? corpseName)
    {
        if (string.IsNullOrEmpty(corpseName) || !corpseName.StartsWith("Corpse of ", StringComparison.OrdinalIgnoreCase))
            return null;
        string who = corpseName["Corpse of ".Length..].Trim();
        return who.Length == 0 ? null : who;
    }

    // Skips up to four short all-letter prefixes that end in '!'.
    private static int SkipPrefixes(string text)
    {
        int p = 0;
        // Each pass drops one run of letters and spaces of at most 24 characters ending in '!', so
        // "Critical hit! You hit ..." starts at "You". A run starting with "You" is kept, because
        // it is the message itself.
        for (int prefixes = 0; prefixes < 4; prefixes++)
        {
            while (p < text.Length && text[p] == ' ') p++;
            int bang = text.IndexOf('!', p);
            if (bang >= 0 && bang - p <= 24)
            {
                bool plain = true;
                for (int k = p; k < bang; k++)
                    if (!char.IsLetter(text[k]) && text[k] != ' ') { plain = false; break; }
                if (plain && bang > p && !StartsWithWord(text, p, "You")) { p = bang + 1; continue; }
            }
            break;
        }
        while (p < text.Length && text[p] == ' ') p++;
        return p;
    }

    private static bool StartsWithWord(string text, int pos, string word)
    {
        // A position out of range gives false instead of throwing. The match ignores case and
        // needs the end or a non-letter right after the word, so "You" does not match "Your".
        if (pos < 0 || pos + word.Length > text.Length) return false;
        if (string.Compare(text, pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
        int end = pos + word.Length;
        return end >= text.Length || !char.IsLetter(text[end]);
    }

    // Word-bounded at a specific spot — "with" cannot match inside "without".
    private static bool WordAt(string text, int pos, string word) => StartsWithWord(text, pos, word);
}

/*
 * Recognises the two server chat lines about corpses: one that gives the corpse's location in map
 * coordinates, and one saying there is nothing to recover. TryLocated turns the location into
 * signed numbers, with north and east positive, for the caller.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvriTro.Plugin.LordeMex.Corpses;

// What the server says about corpses.
internal static class CorpseLines
{
    private static readonly Regex Located = new(
        @"Your corpse is located at \(\s*(\d+(?:\.\d+)?)\s*([NS])\s*,\s*(\d+(?:\.\d+)?)\s*([EW])\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsCorpseLine(string text)
        => Located.IsMatch(text) || IsNothingDropped(text);

    public static bool IsNothingDropped(string text)
        => text.IndexOf("You do not need to recover your corpse", StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool TryLocated(string text, out double ns, out double ew)
    {
        ns = ew = 0;
        var m = Located.Match(text);
        if (!m.Success) return false;
        // South and west become negative, so "12.5S, 40.1W" gives ns -12.5 and ew -40.1; invariant
        // culture keeps the dot a decimal point under any locale.
        ns = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * (m.Groups[2].Value.Equals("S", StringComparison.OrdinalIgnoreCase) ? -1 : 1);
        ew = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * (m.Groups[4].Value.Equals("W", StringComparison.OrdinalIgnoreCase) ? -1 : 1);
        return true;
    }
}

using System.Globalization;
using System.Text.RegularExpressions;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Map coordinates (42.1N, 33.6E) and world units: a map unit is 240 units, a landblock 192, and
/// EW = (x / 24 − 1019.5) / 10, NS = (y / 24 − 1019.5) / 10 for the global x, y.
/// </summary>
internal static class NavCoords
{
    private static readonly Regex Lead = new(
        @"^\s*(\d+(?:\.\d+)?)\s*([NS])\s*,?\s*(\d+(?:\.\d+)?)\s*([EW])(?![A-Za-z])\s*(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    public static double WorldX(double ew) => (ew * 10 + 1019.5) * 24;
    public static double WorldY(double ns) => (ns * 10 + 1019.5) * 24;
    public static double EwFromWorld(double x) => (x / 24 - 1019.5) / 10;
    public static double NsFromWorld(double y) => (y / 24 - 1019.5) / 10;

    /// <summary>Coordinates at the start of the text, and what follows them.</summary>
    public static bool TrySplitCoordsAndName(string text, out double ns, out double ew, out string rest)
    {
        ns = ew = 0;
        rest = "";
        var m = Lead.Match(text ?? "");
        if (!m.Success) return false;
        ns = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * (char.ToUpperInvariant(m.Groups[2].Value[0]) == 'S' ? -1 : 1);
        ew = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * (char.ToUpperInvariant(m.Groups[4].Value[0]) == 'W' ? -1 : 1);
        rest = m.Groups[5].Value.Trim();
        return true;
    }

    /// <summary>The whole text as coordinates.</summary>
    public static bool TryParseLoc(string text, out double ns, out double ew)
        => TrySplitCoordsAndName(text, out ns, out ew, out string rest) && rest.Length == 0;

    /// <summary>Yards (world units) between two map points.</summary>
    public static double Distance(double ns1, double ew1, double ns2, double ew2)
        => Math.Sqrt((ns1 - ns2) * (ns1 - ns2) + (ew1 - ew2) * (ew1 - ew2)) * 240;

    public static string FmtDistance(double yards) => yards.ToString("N0", CultureInfo.InvariantCulture) + " yd";

    public static string FmtOne(double v, char pos, char neg)
        => Math.Abs(v).ToString("0.0", CultureInfo.InvariantCulture) + (v < 0 ? neg : pos);

    public static string Fmt(double ns, double ew) => FmtOne(ns, 'N', 'S') + ", " + FmtOne(ew, 'E', 'W');
}

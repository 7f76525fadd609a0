using System.Globalization;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>Chat replies for the /rnav arrow.</summary>
internal static class NavReplies
{
    /// <summary>The smallest arrival radius the arrow accepts, in yards.</summary>
    public const double ArriveMin = 2;
    /// <summary>
    /// The largest arrival radius the arrow accepts, in yards. Both bounds are inclusive, so 2 and
    /// 200 pass. A parsed NaN fails both comparisons in TryArrive, and "Infinity" fails this one,
    /// so neither gets through.
    /// </summary>
    public const double ArriveMax = 200;

    /// <summary>Accepts the distance the arrow waits to count someone as arrived: 2 to 200 yards.</summary>
    public static bool TryArrive(string rest, out double yards)
        => double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out yards)
           && yards >= ArriveMin && yards <= ArriveMax;

    /// <summary>The confirmation, said whether the setting was just made or only asked.</summary>
    public static string Arrived(double yards)
        => $"the arrow counts you as arrived within {yards.ToString("0.#", CultureInfo.InvariantCulture)} yd";

    /// <summary>What to say when the number is wrong — and what it is set to, so it never has to be asked again.</summary>
    public static string ArriveUsage(string rest, double now)
        => (rest.Trim().Length == 0 ? "" : $"'{rest.Trim()}' isn't {ArriveMin.ToString("F0", CultureInfo.InvariantCulture)}"
                                           + $"-{ArriveMax.ToString("F0", CultureInfo.InvariantCulture)} yd. ")
           + $"{Arrived(now)} — /rnav arrive <yards {ArriveMin.ToString("F0", CultureInfo.InvariantCulture)}"
           + $"-{ArriveMax.ToString("F0", CultureInfo.InvariantCulture)}>";

    /// <summary>
    /// What the recent places say: their names, or a hint of how places get into the list when
    /// it is empty.
    /// </summary>
    public static string Recent(IReadOnlyList<SavedPlace> recent)
        => recent.Count == 0
            ? "no recent places (arrow, route and go targets land here)"
            : $"recent places ({recent.Count}): {string.Join(", ", recent.Select(p => p.Name))}"
              + " — /rnav recent clear forgets them";

    /// <summary>Said when a line could not be read as a command — and how to find the rest of them.</summary>
    public static string Unknown(string word) => "unknown '" + word + "' — /rnav help";
}

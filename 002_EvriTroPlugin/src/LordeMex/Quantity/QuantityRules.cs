using System.Globalization;
using EvriTro.Plugin.LordeMex.Model;

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>How a typed amount becomes a count for each verb.</summary>
internal static class QuantityRules
{
    public const int MaxValue = 8_388_607;

    /// <summary>The box: max is the whole of what is selected, half is half of it.</summary>
    public static int ForBox(QtyAmount a, int boxMax) => a.Word switch
    {
        QtyAmount.Keyword.Max => Math.Max(1, boxMax),
        QtyAmount.Keyword.Half => Math.Max(1, boxMax / 2),
        _ => Math.Clamp(a.Number, 1, MaxValue),
    };

    /// <summary>A split leaves at least one behind: 1 &lt;= n &lt; stack.</summary>
    public static int ForSplit(QtyAmount a, int stack) => Math.Clamp(a.Word switch
    {
        QtyAmount.Keyword.Max => stack - 1,
        QtyAmount.Keyword.Half => stack / 2,
        _ => a.Number,
    }, 1, Math.Max(1, stack - 1));

    /// <summary>A give may take the whole stack.</summary>
    public static int ForGive(QtyAmount a, int stack) => Math.Clamp(a.Word switch
    {
        QtyAmount.Keyword.Max => stack,
        QtyAmount.Keyword.Half => stack / 2,
        _ => a.Number,
    }, 1, Math.Max(1, stack));

    /// <summary>A buy: max and half of what can be bought; a number as typed, for the quote to judge.</summary>
    public static int ForBuy(QtyAmount a, int maxBuy) => a.Word switch
    {
        QtyAmount.Keyword.Max => maxBuy,
        QtyAmount.Keyword.Half => maxBuy / 2,
        _ => a.Number,
    };

    public static string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

    public static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);
}

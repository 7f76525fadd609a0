/*
 * Builds the reply sentences for the quantity verbs. Counts and costs are written through
 * QuantityRules.N, and bank hints are added only when the caller passes bankMayPay.
 */
namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>The quantity verbs' replies.</summary>
internal static class QtyReplies
{
    private static string N(int n) => QuantityRules.N(n);

    public static string VendorsItem(string name) => $"The {name} is the vendor's: buy it with /rdef buy.";
    public static string NotAStack(string name) => $"The {name} is not a stack: there is nothing to split or count.";
    public static string Wielded(string name) => $"The {name} is wielded: put it in a pack first.";
    public static string NotReachable(string name) => $"The {name} is not in your packs or an open container.";
    public static string NotCarried(string name) => $"The {name} is not in your packs: only what you carry can be given.";
    public static string PackFull(string where) => $"There is no room in {where}.";
    public static string NotSent(string verb) => $"The {verb} couldn't be sent: try again.";
    public static string NoSuchPack(string typed, string labels) => $"No pack is called '{typed}'. Your packs: {labels}.";
    public static string Splitting(int n, string name, string where) => $"Split {N(n)} {name} into {where}.";
    public static string Gave(int n, string name, string to) => $"Gave {N(n)} {name} to {to}.";
    /// <summary>
    /// The error code is written in hex, so 1234 shows as 0x4D2.
    /// </summary>
    public static string Refused(string verb, uint error) => $"The server refused the {verb} (error 0x{error:X}).";
    public static string NoAnswer(string verb) => $"No answer to the {verb}: check your pack before trying again.";

    /// <summary>
    /// A null or empty vendor message falls back to a generic refusal. The bank hint is appended
    /// only when bankMayPay is true.
    /// </summary>
    public static string BuyRefusal(string? message, bool bankMayPay)
        => (string.IsNullOrEmpty(message) ? "The vendor refused the sale." : message)
           + (bankMayPay ? " Your coin is short; the bank may pay the rest if it is enabled for you." : "");

    public static string Bought(int n, string name, long cost, string currency)
        => $"Bought {N(n)} {name} for {QuantityRules.N(cost)} {currency}.";

    /// <summary>
    /// The bank sentence is added only when bankMayPay is true, and it says the bank didn't cover
    /// the short coin.
    /// </summary>
    public static string NotSold(int n, string name, bool bankMayPay, long cost, string currency)
        => $"The vendor didn't sell {N(n)} {name} ({QuantityRules.N(cost)} {currency})."
           + (bankMayPay ? " Your coin was short and the bank didn't cover it." : "");
}

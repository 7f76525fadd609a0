using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>Whether the server lets vendors take the bank's pyreals, and how many it holds.</summary>
internal sealed record VendorBank(bool Enabled, long Pyreals)
{
    public static readonly VendorBank None = new(false, 0);
}

/// <summary>A vendor's terms for one item: the price, and the most the funds, the packs and the
/// burden allow, so a buy is refused before it is sent.</summary>
internal sealed class VendorQuote
{
    private long _byFunds, _bySpace, _byBurden;
    private long _price;

    public string Currency { get; private init; } = "";
    /// <summary>The coin in hand, in the vendor's currency; -1 unknown.</summary>
    public long Funds { get; private init; }
    /// <summary>Whether the bank may pay what the coin in hand doesn't.</summary>
    public bool BankPays { get; private init; }
    /// <summary>What limits the most that can be bought, in words; empty when nothing does.</summary>
    public string MaxNote { get; private set; } = "";

    public static VendorQuote From(VendorInfo info, VendorItem item, int freeInPacks, int freeContainerSlots,
        long freeBurden, VendorBank bank)
    {
        bool bankPays = bank.Enabled && info.Currency == "Pyreals";
        long spend = info.Funds + (bankPays ? bank.Pyreals : 0);
        var q = new VendorQuote
        {
            Currency = info.Currency,
            Funds = info.Funds,
            BankPays = bankPays,
            _price = item.Price,
            _byFunds = item.Price > 0 ? spend / item.Price : long.MaxValue,
            // A stackable item fills a pack slot per stack; free room -1 is unknown.
            _bySpace = freeInPacks < 0 ? long.MaxValue : (long)freeInPacks * Math.Max(1, item.StackSize),
            _byBurden = item.Burden > 0 ? freeBurden / item.Burden : long.MaxValue,
        };
        long least = Math.Min(q._byFunds, Math.Min(q._bySpace, q._byBurden));
        q.MaxNote = least == long.MaxValue ? "" : least == q._byFunds ? $"your {info.Currency} allow that many"
            : least == q._bySpace ? "your packs hold that many" : "you can carry that many";
        return q;
    }

    public int MaxBuy() => (int)Math.Clamp(Math.Min(_byFunds, Math.Min(_bySpace, _byBurden)), 0, QuantityRules.MaxValue);

    public long Cost(int n) => _price * n;

    public string PriceLine(int n) => $"{QuantityRules.N(n)} for {QuantityRules.N(Cost(n))} {Currency}";

    /// <summary>Why n can't be bought, or null when it can.</summary>
    public string? Refusal(int n)
    {
        if (n > _byFunds) return $"{PriceLine(n)} is more than you have{(BankPays ? " with the bank" : "")}: you can pay for {QuantityRules.N(_byFunds)}.";
        if (n > _bySpace) return $"Your packs have room for only {QuantityRules.N(_bySpace)}.";
        if (n > _byBurden) return $"You can carry only {QuantityRules.N(_byBurden)} more.";
        return null;
    }
}

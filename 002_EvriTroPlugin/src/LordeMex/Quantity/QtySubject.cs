namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>What the quantity window is sizing up &#8212; its id and name, its current stack, where it is, and, for a quote,
/// the vendor's price sheet, the vendor's id and the most that can be bought.</summary>
internal sealed record QtySubject(QtyMode Mode, uint Id, string Name, int Stack, QtyWhere Where)
{
    /// <summary>A blank subject &#8212; the dialog's default before anything has opened it.</summary>
    public static readonly QtySubject Nothing = new QtySubject(QtyMode.None, 0, string.Empty, 0, QtyWhere.Unknown);

    /// <summary>The vendor's price sheet for this item &#8212; set only for <see cref="QtyMode.Vendor"/>.</summary>
    public VendorQuote? Quote { get; init; }

    /// <summary>The vendor's object id. Zero everywhere else.</summary>
    public uint VendorId { get; init; }

    /// <summary>The most that can be bought of this item &#8212; for <see cref="QtyMode.Vendor"/> only.</summary>
    public int MaxBuy { get; init; }

    /// <summary>The most one operation can take &#8212; the stack you're peeling from, or <see cref="MaxBuy"/> when you're buying.
    /// The slider's top end.</summary>
    public int BoxMax => Mode switch
    {
        QtyMode.Stack => Stack,
        QtyMode.Vendor => MaxBuy,
        _ => 0,
    };
}

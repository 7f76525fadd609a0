namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>How much a quantity verb asks for: a number, or a keyword.</summary>
internal sealed record QtyAmount(QtyAmount.Keyword Word, int Number)
{
    public enum Keyword { None, Max, Half }

    public static QtyAmount Of(int n) => new(Keyword.None, n);
}

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>The quantity window's status line.</summary>
internal sealed record QtyStatus(string Text, bool Ok, long AtMs);

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>A pack a split can go into: its id, kind, names, where it is in words, and its free
/// room (-1 unknown, 0 full).</summary>
internal readonly record struct QtyPack(uint Id, QtyPackKind Kind, string Name, string Label, string Where, int Free);

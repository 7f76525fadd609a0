namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>Which kind of quantity question is pending.</summary>
internal enum QtyMode { None, Single, Stack, Vendor }

/// <summary>What kind of pack a <see cref="QtyPack"/> is.</summary>
internal enum QtyPackKind { Main, Side, Open }

/// <summary>Where an item is relative to you.</summary>
internal enum QtyWhere { Unknown, Carried, Wielded, Open, Elsewhere }

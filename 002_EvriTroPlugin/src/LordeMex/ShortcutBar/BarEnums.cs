namespace EvriTro.Plugin.LordeMex.ShortcutBar;

/// <summary>How a slot's count is tinted.</summary>
internal enum CountTone { Plain, InHand, Missing }

/// <summary>Which quantity action a click starts.</summary>
internal enum QtyClick { Split, Give, Buy }

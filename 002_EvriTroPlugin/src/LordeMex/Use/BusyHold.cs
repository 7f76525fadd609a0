namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>What is holding the bar back right now.</summary>
internal enum BusyHold
{
    /// <summary>
    /// Not flags: one reason at a time.
    /// </summary>
    None,
    Busy,
    Animation,
    Bot,
}

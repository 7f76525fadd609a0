using System;

namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>What is holding the bar back right now.</summary>
internal enum BusyHold { None, Busy, Animation, Bot }

[Flags]
internal enum BusyStale
{
    None = 0,
    Count = 1 << 0,
    Animation = 1 << 1,
    Bot = 1 << 2,
}

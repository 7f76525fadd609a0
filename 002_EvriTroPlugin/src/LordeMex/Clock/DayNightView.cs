using EvriTro.Plugin.Shared;

namespace EvriTro.Plugin.LordeMex.Clock;

/// <summary>one read of the game clock, and when it was taken.</summary>
internal sealed record DayNightView(bool Ready, DerethNow Now, long ReadAtMs)
{
    /// <summary>
    /// Ready is false and Now is default, so check Ready before reading Now or SecondsLeft.
    /// </summary>
    public static readonly DayNightView NotReady = new(false, default, 0L);

    /// <summary>seconds until the change, counted on from the read; never below zero.</summary>
    public double SecondsLeft(long nowMs) => Math.Max(0d, Now.SecondsToChange - (nowMs - ReadAtMs) / 1000d);
}

/*
 * Holds one set of readings, and any of them may be null.
 */
namespace EvriTro.Plugin.Shared;

internal readonly record struct SessionSample(
    long? TotalXp, long? AvailableLum, long? BankLum, long? AelBanked, long? AelDrawn, long? Radiance);

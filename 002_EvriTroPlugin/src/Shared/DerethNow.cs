namespace EvriTro.Plugin.Shared;

// The world clock's reading: day or night, the hour, and the time to the next change.
internal readonly record struct DerethNow(bool IsDay, int Hour, string HourName, double SecondsToChange)
{
    public string Next => IsDay ? "Night" : "Day";

    /// <summary>
    /// The hour at which the next change starts: DuskHour by day, DawnHour by night.
    /// </summary>
    public string NextHourName => DerethClock.HourNames[IsDay ? DerethClock.DuskHour : DerethClock.DawnHour];
}

using System;
using System.Globalization;

namespace EvriTro.Plugin.Shared;

/* The game world's clock: a raw double, offset into game ticks, with days of
   sixteen hours of 476.25 ticks each. Hours 4 to 11 are day, the rest night. */
internal static class DerethClock
{
    public const uint ClockAddress = 0x8379A8;

    public const double TicksInHour = 476.25;
    public const int HoursInDay = 16;
    public const double TicksInDay = TicksInHour * HoursInDay;   // 7620
    /// <summary>
    /// One tick per second, so tick counts double as seconds.
    /// </summary>
    public const double SecondsPerTick = 1.0;

    // Day runs from the start of DawnHour to the start of DuskHour.
    public const int DawnHour = 4;
    public const int DuskHour = 12;

    // Added to the raw clock to give game ticks.
    private const double CalendarOffset = 27_435_600.0;

    // Rejects zero, negative and non-finite readings.
    public static bool IsUsable(double raw) => double.IsFinite(raw) && raw > 0d;

    public static double GameTicks(double raw) => raw + CalendarOffset;

    // Ticks since the start of the current day, never negative.
    public static double TicksIntoDay(double raw)
    {
        var into = GameTicks(raw) % TicksInDay;
        // C# % keeps the dividend's sign, so a negative remainder is moved up one day: -100
        // becomes 7520.
        return into < 0 ? into + TicksInDay : into;
    }

    public static DerethNow At(double raw)
    {
        // Truncation, not rounding: the hour is the one the day is in.
        var into = TicksIntoDay(raw);
        // into stays below 7620, so the clamp only keeps the index inside HourNames.
        var hour = Math.Clamp((int)(into / TicksInHour), 0, HoursInDay - 1);
        var day = hour is >= DawnHour and < DuskHour;
        const double dawn = DawnHour * TicksInHour;   // 1905.0: day start
        const double dusk = DuskHour * TicksInHour;   // 5715.0: day end
        // Night before dawn counts to 1905. Night after dusk wraps to the next day: into 6000
        // gives 7620 - 6000 + 1905 = 3525 s.
        var seconds = (day ? dusk - into : into < dawn ? dawn - into : TicksInDay - into + dawn) * SecondsPerTick;
        return new DerethNow(IsDay: day, Hour: hour, HourName: HourNames[hour], SecondsToChange: seconds);
    }

    // The sixteen hour names, from the start of the day.
    public static readonly string[] HourNames =
    {
        "Darktide",
        "Darktide-and-Half",
        "Foredawn",
        "Foredawn-and-Half",
        "Dawnsong",
        "Dawnsong-and-Half",
        "Morntide",
        "Morntide-and-Half",
        "Midsong",
        "Midsong-and-Half",
        "Warmtide",
        "Warmtide-and-Half",
        "Evensong",
        "Evensong-and-Half",
        "Gloaming",
        "Gloaming-and-Half",
    };

    // Negative input counts as zero.
    public static string Countdown(double seconds)
    {
        var whole = (long)Math.Ceiling(Math.Max(0d, seconds));
        static string Digits(long v) => v.ToString(CultureInfo.InvariantCulture);
        if (whole < 60) return Digits(whole) + "s";
        if (whole < 600) return Digits(whole / 60) + "m " + Digits(whole % 60) + "s";
        // From ten minutes up, seconds round up to whole minutes: 601 gives 11m, and 3600 gives 1h
        // 0m.
        var minutes = (whole + 59) / 60;
        if (minutes < 60) return Digits(minutes) + "m";
        return Digits(minutes / 60) + "h " + Digits(minutes % 60) + "m";
    }

    // One line: the next change and the countdown to it.
    public static string Label(DerethNow now, double seconds) => now.Next + " in " + Countdown(seconds);
}

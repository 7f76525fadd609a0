using System.Globalization;
using EvriTro.Plugin.Shared;

namespace EvriTro.Plugin.EvriRia;

/// <summary>Builds the compact JSON snapshot of a session and converts hub stats into a view.</summary>
internal static class TrackerSnapshot
{
    /// <summary>
    /// Same keys in the same order as Build, all zero. ss and kh keep a decimal point to match
    /// Build's F1 format.
    /// </summary>
    public const string Empty = "{\"ss\":0.0,\"xt\":0,\"xh\":0,\"lt\":0,\"lh\":0,\"l5\":0,\"pt\":0,\"ph\":0,\"pk\":0,\"kt\":0,\"kh\":0.0,\"xk\":0,\"dt\":0,\"rt\":0,\"rh\":0,\"ml\":0}";

    /// <summary>
    /// Builds a view from the hub's session stats. Fields only the newer struct carries
    /// fall back to <paramref name="own"/> (or zero) when it is missing.
    /// </summary>
    public static SessionStatsView FromDalvizoAi(SessionStatsV1 s, SessionStatsMoreV1? more, SessionStatsView? own)
    {
        // Clamped so a negative or oversized tick count from the hub can't make the DateTime
        // constructor throw; a hub that gives no start is taken to have started SessionSeconds ago.
        var start = s.StartUtcTicks > 0
            ? new DateTime(Math.Min(s.StartUtcTicks, DateTime.MaxValue.Ticks), DateTimeKind.Utc)
            : DateTime.UtcNow.AddSeconds(-(double.IsFinite(s.SessionSeconds) ? Math.Clamp(s.SessionSeconds, 0, 1e9) : 0));
        // Without the newer struct each field falls back to own, and to zero or false when own is
        // null as well.
        long xpPerKill = more.HasValue ? more.Value.XpPerKill : own?.XpPerKill ?? 0L;
        int deaths = more.HasValue ? more.Value.Deaths : own?.Deaths ?? 0;
        long rad = more.HasValue ? more.Value.Rad : own?.Rad ?? 0L;
        double radPerHour = more.HasValue ? more.Value.RadPerHour : own?.RadPerHour ?? 0.0;
        bool maxLevel = more.HasValue ? more.Value.MaxLevel != 0 : own?.MaxLevel ?? false;

        return new SessionStatsView(
            start,
            s.SessionSeconds,
            s.Xp,
            s.XpPerHour,
            s.Lum,
            s.LumPerHour,
            s.LumLast5Min,
            s.LumPassUp,
            s.PassUpPerHour,
            s.PassUpTracked != 0,
            (int)Math.Clamp(s.Kills, 0L, int.MaxValue),
            s.KillsPerHour,
            xpPerKill,
            deaths,
            rad,
            radPerHour,
            maxLevel);
    }

    /// <summary>A per-hour rate rounded to a whole number; 0 for non-finite or non-positive input.</summary>
    public static long PerHour(double v)
    {
        // NaN, infinities, zero and negative rates all print as 0.
        if (!double.IsFinite(v) || !(v > 0.0))
            return 0L;
        // Halves round away from zero, so 2.5 becomes 3 rather than the banker's-rounding 2.
        return (long)Math.Round(v, MidpointRounding.AwayFromZero);
    }

    public static string Build(SessionStatsView v, DateTime now)
    {
        // A session start later than now gives 0 seconds, never a negative ss.
        var seconds = Math.Max(0.0, (now - v.SessionStartUtc).TotalSeconds);
        // Invariant culture keeps '.' as the decimal separator, so the JSON stays valid under any
        // locale.
        var inv = CultureInfo.InvariantCulture;
        return "{\"ss\":" + seconds.ToString("F1", inv)
            + ",\"xt\":" + v.Xp.ToString(inv)
            + ",\"xh\":" + PerHour(v.XpPerHour).ToString(inv)
            + ",\"lt\":" + v.Lum.ToString(inv)
            + ",\"lh\":" + PerHour(v.LumPerHour).ToString(inv)
            + ",\"l5\":" + v.LumLast5Min.ToString(inv)
            + ",\"pt\":" + v.LumPassUp.ToString(inv)
            + ",\"ph\":" + PerHour(v.PassUpPerHour).ToString(inv)
            + ",\"pk\":" + (v.PassUpTracked ? 1 : 0).ToString(inv)
            + ",\"kt\":" + v.Kills.ToString(inv)
            + ",\"kh\":" + (double.IsFinite(v.KillsPerHour) ? v.KillsPerHour : 0.0).ToString("F1", inv)
            + ",\"xk\":" + v.XpPerKill.ToString(inv)
            + ",\"dt\":" + v.Deaths.ToString(inv)
            + ",\"rt\":" + v.Rad.ToString(inv)
            + ",\"rh\":" + PerHour(v.RadPerHour).ToString(inv)
            + ",\"ml\":" + (v.MaxLevel ? 1 : 0).ToString(inv)
            + "}";
    }
}

using System.Runtime.InteropServices;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.Shared;

// Cross-plugin capability table, C#-side mirror of the native hub header: the
// function table, the out-value PODs, and the caller-side client.

/// <summary>
/// The DalvizoAi.Hub interface. Struct offsets are part of the ABI: never insert or reorder
/// fields, only append, and gate every read past the base table with <see cref="Has"/>.
///
/// BaseStructSize is computed, not a literal: 2x uint32 + 10 function pointers.
/// Fields appended after that take their own offset property.
/// </summary>
public unsafe struct DalvizoAiHubApiV1
{
    /// <summary>The interface name handed to the host's plugin-interface query.</summary>
    public const string InterfaceName = "DalvizoAi.Hub";

    /// <summary>The version this mirror describes.</summary>
    public const uint InterfaceVersion = 1;

    /// <summary>
    /// These two uint32 fields are the prefix counted in BaseStructSize. StructSize is what Has and
    /// the client check before reading any pointer.
    /// </summary>
    public uint Version;
    public uint StructSize;

    /// <summary>
    /// The ten pointers from here through SessionReset form the base table. Their count must stay
    /// equal to the 10 in BaseStructSize.
    /// </summary>
    public delegate* unmanaged[Cdecl]<byte*, byte*, byte*, int, int> MiniRemoteTab;
    public delegate* unmanaged[Cdecl]<int> MiniRemoteVisible;
    public delegate* unmanaged[Cdecl]<byte*, QuestFlagV1*, int> QuestFlag;
    public delegate* unmanaged[Cdecl]<QuestStatusV1*, int> QuestStatus;
    public delegate* unmanaged[Cdecl]<byte*, int, int> QuestRefresh;
    public delegate* unmanaged[Cdecl]<uint, byte*, int, int> SpellName;

    // Imported loot definitions.
    public delegate* unmanaged[Cdecl]<byte*, uint*, int, byte*, byte*, int, int> LootKeeps;

    /// <summary>Renders one hub section.</summary>
    public delegate* unmanaged[Cdecl]<byte*, int> RenderSection;

    /// <summary>Session rollup: fills a <see cref="SessionStatsV1"/>.</summary>
    public delegate* unmanaged[Cdecl]<SessionStatsV1*, int> SessionStats;

    /// <summary>Start a fresh session. No out-param.</summary>
    public delegate* unmanaged[Cdecl]<void> SessionReset;

    /// <summary>The newer session metrics (see <see cref="SessionStatsMoreV1"/>), appended
    /// after SessionReset; gate on <see cref="SessionStatsMoreOffset"/>.</summary>
    public delegate* unmanaged[Cdecl]<SessionStatsMoreV1*, int> SessionStatsMore;

    /// <summary>Whether vault-routed dungeons are enabled; appended after SessionStatsMore.</summary>
    public delegate* unmanaged[Cdecl]<int> VaultedDungeonsEnabled;

    /// <summary>Back away from an object; appended after VaultedDungeonsEnabled.
    /// Results are the BackAway* codes in <see cref="DalvizoAiHub"/>.</summary>
    public delegate* unmanaged[Cdecl]<uint, float, int, int> BackAwayFrom;

    /// <summary>Sets a named player counter; appended after BackAwayFrom.</summary>
    public delegate* unmanaged[Cdecl]<uint, long, int> SetPlayerCounter;

    /// <summary>The size of the base table: the 2x uint32 prefix plus the first 10
    /// function pointers. Guard reads of later fields with <see cref="Has"/>.</summary>
    public static uint BaseStructSize => (uint)(2 * sizeof(uint) + 10 * sizeof(nint));

    /// <summary>True when <paramref name="t"/> is non-null and its StructSize covers the
    /// function pointer at the given byte offset.</summary>
    public static bool Has(DalvizoAiHubApiV1* t, int offset)
        => t != null && t->StructSize >= offset + sizeof(nint);

    /// <summary>Byte offset of <see cref="SessionStatsMore"/>, the first field past the base table.</summary>
    public static int SessionStatsMoreOffset => (int)BaseStructSize;

    /// <summary>Byte offset of <see cref="VaultedDungeonsEnabled"/>.</summary>
    public static int VaultedDungeonsEnabledOffset => (int)BaseStructSize + sizeof(nint);

    /// <summary>Byte offset of <see cref="BackAwayFrom"/>.</summary>
    public static int BackAwayFromOffset => (int)BaseStructSize + 2 * sizeof(nint);

    /// <summary>Byte offset of <see cref="SetPlayerCounter"/>.</summary>
    public static int SetPlayerCounterOffset => (int)BaseStructSize + 3 * sizeof(nint);
}

/// <summary>
/// Caller-side client: queries the hub table from the host, caches it while it stays valid,
/// and re-queries at most every <see cref="RecheckMs"/> milliseconds while it is missing.
/// </summary>
public sealed unsafe class DalvizoAiSessionClient
{
    /// <summary>
    /// While the table is missing the host is queried at most once every 3000 ms. A cached valid
    /// table skips the query entirely.
    /// </summary>
    private const long RecheckMs = 3000;

    private DalvizoAiHubApiV1* _table;
    private long _nextQueryAt;

    /// <summary>
    /// Reads only the cached pointer and never queries the host, so it stays false until Table has
    /// succeeded.
    /// </summary>
    public bool Connected => _table != null && _table->Version >= 1;

    /// <summary>
    /// Unlike Connected, this can trigger a host query, subject to the recheck window.
    /// </summary>
    public bool IsLoaded(EvriTroHost host, long now) => Table(host, now) != null;

    /// <summary>The hub's session stats, and the newer ones where its table has them.</summary>
    public bool TryReadStats(EvriTroHost host, long now, out SessionStatsV1 s, out SessionStatsMoreV1? more)
    {
        s = default;
        more = null;
        var table = Table(host, now);
        if (table == null || table->SessionStats == null)
            return false;
        SessionStatsV1 stats;
        if (table->SessionStats(&stats) == 0)
            return false;
        s = stats;
        SessionStatsMoreV1 m;
        if (DalvizoAiHubApiV1.Has(table, DalvizoAiHubApiV1.SessionStatsMoreOffset)
            && table->SessionStatsMore != null && table->SessionStatsMore(&m) != 0)
            more = m;
        return true;
    }

    /// <summary>Starts a fresh hub session; false when the hub isn't loaded.</summary>
    public bool TryResetSession(EvriTroHost host, long now)
    {
        var table = Table(host, now);
        if (table == null || table->SessionReset == null)
            return false;
        table->SessionReset();
        return true;
    }

    public void Reset()
    {
        // Clearing the deadline lets the next Table call query the host at once.
        _table = null;
        _nextQueryAt = 0;
    }

    private DalvizoAiHubApiV1* Table(EvriTroHost host, long now)
    {
        if (_table != null && _table->Version >= 1)
            return _table;

        // A cached table whose Version has dropped below 1 is discarded so it gets queried again.
        _table = null;
        // Inside the recheck window, or on a host without the query function, this returns null
        // without calling out.
        if (now < _nextQueryAt || !host.HasGetPluginInterface)
            return null;

        // The deadline is set before the call, so a failed or rejected query also waits RecheckMs
        // before the next try.
        _nextQueryAt = now + RecheckMs;
        var table = (DalvizoAiHubApiV1*)host.GetPluginInterface(
            DalvizoAiHub.PluginName, DalvizoAiHubApiV1.InterfaceName, DalvizoAiHubApiV1.InterfaceVersion);
        // A table is kept only if it covers the base table. On 64-bit that is 2*4 + 10*8 = 88
        // bytes. Appended fields still need Has; SessionStatsMore at offset 88 needs StructSize >=
        // 96.
        if (table != null && table->Version >= 1 && table->StructSize >= DalvizoAiHubApiV1.BaseStructSize)
            _table = table;
        return _table;
    }
}

/// <summary>Out value of DalvizoAiHubApiV1.QuestFlag.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct QuestFlagV1
{
    public int Solves;        // times completed
    public int MaxSolves;     // max completed times (0 = unlimited)
    public long CompletedOnUtcTicks; // UTC ticks; 0 = never completed
    public long RepeatSeconds;
}

/// <summary>Out value of DalvizoAiHubApiV1.QuestStatus.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct QuestStatusV1
{
    public int Disabled;
    public int Count;       // quest entries received so far
    public int Generation;  // bumps per refresh pass
    public int Refreshing;  // 1 while a refresh is in flight
}

public static class DalvizoAiHub
{
    public const string PluginName = "DalvizoAi";
    public const string SectionVTankImport = "vtank-import";
    public const int BackAwayStarted = 1;
    public const int BackAwayNotNow = 0;
    public const int BackAwayOutside = 2;
    public const int BackAwayUnknownObject = 3;
    public const int BackAwayJumpRefused = -1;
}

/// <summary>
/// Out value of DalvizoAiHubApiV1.SessionStatsMore. Append fields, never reorder.
/// </summary>
public struct SessionStatsMoreV1
{
    public long XpPerKill;      // session XP / kills; 0 when kills == 0
    public int Deaths;          // own deaths this session
    public int MaxLevel;        // nonzero = at level cap
    public long Rad;            // session radiance earned
    public double RadPerHour;   // Rad / session hours
}

/// <summary>
/// Out value of DalvizoAiHubApiV1.SessionStats. Append fields, never reorder (same ABI rule
/// as the parent struct).
/// </summary>
public struct SessionStatsV1
{
    public long StartUtcTicks;   // UTC ticks at session start
    public double SessionSeconds;
    public long Xp;              // session experience
    public double XpPerHour;
    public long Lum;             // session luminance
    public double LumPerHour;
    public long LumLast5Min;     // luminance over the last 5 minutes
    public int PassUpTracked;    // nonzero when pass-up is tracked
    public long LumPassUp;
    public double PassUpPerHour;
    public long Kills;
    public double KillsPerHour;
}

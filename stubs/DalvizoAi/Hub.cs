// Stand-in for the DalvizoAi bot plug-in, as far as the plug-ins reach it: its "DalvizoAi.Hub"
// v1 table, answering the session stats from the world file's "bot" section. Not the bot: the
// other hub functions are not served (null pointers).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using EvriTro.PluginSdk;

namespace DalvizoAi;

/// <summary>The hub table's layout: two uint32, ten base pointers, then the appended ones.</summary>
internal unsafe struct HubTable
{
    public uint Version;
    public uint StructSize;
    public fixed long Base[8];   // MiniRemoteTab .. RenderSection: not served
    public delegate* unmanaged[Cdecl]<SessionStats*, int> SessionStats;
    public delegate* unmanaged[Cdecl]<void> SessionReset;
    public delegate* unmanaged[Cdecl]<SessionStatsMore*, int> SessionStatsMore;
}

internal struct SessionStats
{
    public long StartUtcTicks;
    public double SessionSeconds;
    public long Xp;
    public double XpPerHour;
    public long Lum;
    public double LumPerHour;
    public long LumLast5Min;
    public int PassUpTracked;
    public long LumPassUp;
    public double PassUpPerHour;
    public long Kills;
    public double KillsPerHour;
}

internal struct SessionStatsMore
{
    public long XpPerKill;
    public int Deaths;
    public int MaxLevel;
    public long Rad;
    public double RadPerHour;
}

/// <summary>
/// bot.session: {"seconds": how long the session has run at load, "xp", "lum", "lumLast5Min",
/// "passUp", "passUpTracked", "kills", "deaths", "rad", "maxLevel"}.
/// </summary>
public static unsafe class Hub
{
    public const string PluginName = "DalvizoAi";
    private static HubTable* _table;
    private static JsonObject? _session;
    private static DateTime _start;

    public static void Start(EvriTroHost host)
    {
        if (host.World.Bot is not { } bot) return;   // no bot in this world: nothing exported
        _session = bot["session"] as JsonObject ?? new JsonObject();
        _start = DateTime.UtcNow.AddSeconds(-((double?)_session["seconds"] ?? 0));
        _table = (HubTable*)NativeMemory.AllocZeroed((nuint)sizeof(HubTable));
        _table->Version = 1;
        _table->StructSize = (uint)sizeof(HubTable);
        _table->SessionStats = &Stats;
        _table->SessionReset = &Reset;
        _table->SessionStatsMore = &More;
        host.SetPluginInterface(PluginName, "DalvizoAi.Hub", 1, _table);
    }

    public static void Stop(EvriTroHost host)
    {
        host.SetPluginInterface(PluginName, "DalvizoAi.Hub", 1, null);
        if (_table != null) NativeMemory.Free(_table);
        _table = null;
    }

    private static long N(string key) => (long?)_session?[key] ?? 0;

    private static double Hours => Math.Max((DateTime.UtcNow - _start).TotalSeconds, 1) / 3600.0;

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Stats(SessionStats* s)
    {
        if (_session == null) return 0;
        s->StartUtcTicks = _start.Ticks;
        s->SessionSeconds = (DateTime.UtcNow - _start).TotalSeconds;
        s->Xp = N("xp");
        s->XpPerHour = s->Xp / Hours;
        s->Lum = N("lum");
        s->LumPerHour = s->Lum / Hours;
        s->LumLast5Min = N("lumLast5Min");
        s->PassUpTracked = (bool?)_session["passUpTracked"] == true ? 1 : 0;
        s->LumPassUp = N("passUp");
        s->PassUpPerHour = s->LumPassUp / Hours;
        s->Kills = N("kills");
        s->KillsPerHour = s->Kills / Hours;
        return 1;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int More(SessionStatsMore* m)
    {
        if (_session == null) return 0;
        long kills = N("kills");
        m->XpPerKill = kills > 0 ? N("xp") / kills : 0;
        m->Deaths = (int)N("deaths");
        m->MaxLevel = (bool?)_session["maxLevel"] == true ? 1 : 0;
        m->Rad = N("rad");
        m->RadPerHour = m->Rad / Hours;
        return 1;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Reset()
    {
        if (_session == null) return;
        foreach (var key in _session.Select(kv => kv.Key).ToList())
            if (_session[key] is JsonValue v && v.TryGetValue(out long _))
                _session[key] = 0L;
        _start = DateTime.UtcNow;
    }
}

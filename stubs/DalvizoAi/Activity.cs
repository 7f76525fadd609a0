// Stand-in for the DalvizoAi bot plug-in's "DalvizoAi.Activity" and "DalvizoAi.Yield" v1 tables:
// the bot's activity flags from the world's bot.activity (a number), and its hold for the player,
// which the stand-in reports in the log. With no bot section nothing is exported.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using EvriTro.PluginSdk;

namespace DalvizoAi;

public static unsafe class Activity
{
    private struct ActivityTable
    {
        public uint Version;
        public uint StructSize;
        public delegate* unmanaged[Cdecl]<uint*, int> GetActivityFlags;
    }

    private struct YieldTable
    {
        public uint Version;
        public uint StructSize;
        public delegate* unmanaged[Cdecl]<uint, int> HoldForPlayer;
        public delegate* unmanaged[Cdecl]<int> ReleaseHold;
    }

    private static ActivityTable* _activity;
    private static YieldTable* _yield;
    private static JsonObject? _bot;
    private static EvriTroHost? _host;

    public static void Start(EvriTroHost host)
    {
        if (host.World.Bot is not { } bot) return;
        _bot = bot;
        _host = host;
        _activity = (ActivityTable*)NativeMemory.AllocZeroed((nuint)sizeof(ActivityTable));
        *_activity = new ActivityTable { Version = 1, StructSize = (uint)sizeof(ActivityTable), GetActivityFlags = &Flags };
        _yield = (YieldTable*)NativeMemory.AllocZeroed((nuint)sizeof(YieldTable));
        *_yield = new YieldTable { Version = 1, StructSize = (uint)sizeof(YieldTable), HoldForPlayer = &Hold, ReleaseHold = &Release };
        host.SetPluginInterface(Hub.PluginName, "DalvizoAi.Activity", 1, _activity);
        host.SetPluginInterface(Hub.PluginName, "DalvizoAi.Yield", 1, _yield);
    }

    public static void Stop(EvriTroHost host)
    {
        host.SetPluginInterface(Hub.PluginName, "DalvizoAi.Activity", 1, null);
        host.SetPluginInterface(Hub.PluginName, "DalvizoAi.Yield", 1, null);
        if (_activity != null) NativeMemory.Free(_activity);
        if (_yield != null) NativeMemory.Free(_yield);
        _activity = null;
        _yield = null;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Flags(uint* flags)
    {
        if (_bot == null || flags == null) return 0;
        *flags = (uint)((long?)_bot["activity"] ?? 0);
        return 1;
    }

    /// <summary>Holds for up to 3000 ms.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Hold(uint ms)
    {
        if (_bot == null || ms > 3000) return 0;
        _host?.Log($"[DalvizoAi] holding for the player for {ms} ms");
        return 1;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Release() => 1;
}

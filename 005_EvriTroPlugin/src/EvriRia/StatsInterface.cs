/*
 * Exposes the session stats to other plug-ins as a native function table. Register allocates a
 * zeroed table, fills in its version, size and two unmanaged function pointers, and publishes it
 * through the host. Release withdraws the table and frees both it and the last reply. GetStatsJson
 * copies the running plug-in's JSON into a CoTaskMem UTF-8 string and keeps it in _out, so it
 * stays valid until the next call. Both thunks catch every exception, returning 0 or doing
 * nothing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.EvriRia;

/// <summary>"EvriRia.Stats" v1: the session snapshot and the reset, for other plug-ins.</summary>
public unsafe struct EvriRiaStatsApiV1
{
    public const string InterfaceName = "EvriRia.Stats";
    public const uint InterfaceVersion = 1;

    public uint Version;
    public uint StructSize;
    /// <summary>The snapshot JSON, valid until the next call; 1 done, 0 not running.</summary>
    public delegate* unmanaged[Cdecl]<byte**, int> GetStatsJson;
    public delegate* unmanaged[Cdecl]<void> Reset;
}

/// <summary>Owns the exported table and its thunks; nothing thrown crosses the boundary.</summary>
internal static unsafe class StatsInterface
{
    private static EvriRiaStatsApiV1* _table;
    private static nint _out;   // the last reply handed to the caller
    private static readonly object Gate = new();

    public static void Register(EvriTroHost host)
    {
        // Releasing first means a second Register withdraws and frees the earlier table and reply
        // instead of leaking them.
        Release(host);
        var table = (EvriRiaStatsApiV1*)NativeMemory.AllocZeroed((nuint)sizeof(EvriRiaStatsApiV1));
        table->Version = EvriRiaStatsApiV1.InterfaceVersion;
        table->StructSize = (uint)sizeof(EvriRiaStatsApiV1);
        table->GetStatsJson = &GetStatsJson;
        table->Reset = &Reset;
        _table = table;
        host.SetPluginInterface(DalvizoPluginInfo.Name, EvriRiaStatsApiV1.InterfaceName, EvriRiaStatsApiV1.InterfaceVersion, table);
    }

    public static void Release(EvriTroHost host)
    {
        // The table is withdrawn before its memory is freed, so the host stops handing out the
        // pointer first.
        host.SetPluginInterface(DalvizoPluginInfo.Name, EvriRiaStatsApiV1.InterfaceName, EvriRiaStatsApiV1.InterfaceVersion, null);
        lock (Gate)
        {
            if (_table != null) NativeMemory.Free(_table);
            _table = null;
            if (_out != 0) Marshal.FreeCoTaskMem(_out);
            _out = 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int GetStatsJson(byte** json)
    {
        try
        {
            // A null out-pointer gives 0. Otherwise *json is cleared first, so any failure after
            // it leaves the caller with null.
            if (json == null) return 0;
            *json = null;
            var plugin = PluginExports.Runtime.Plugin;
            if (plugin is null) return 0;
            var p = Marshal.StringToCoTaskMemUTF8(plugin.StatsJson());
            lock (Gate)
            {
                // Freeing the previous reply here is why a returned pointer lasts only until the
                // next call. The lock keeps this swap from racing Release's free.
                if (_out != 0) Marshal.FreeCoTaskMem(_out);
                _out = p;
            }
            *json = (byte*)p;
            return 1;
        }
        catch { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Reset()
    {
        // This does nothing while the plug-in is stopped.
        try { PluginExports.Runtime.Plugin?.ResetSession(); }
        catch { }
    }
}

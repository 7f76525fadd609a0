/*
 * Exposes a native function table with two cdecl entry points, so callers on the host side can
 * submit route requests as UTF-8 JSON and poll their progress. Register allocates and fills the
 * table in native memory and hands it to the host. Release withdraws it and frees both the table
 * and the last reply string. Each reply is copied into one CoTaskMem buffer held in _out, and
 * every new reply frees the previous one. A reply pointer therefore stays valid only until the
 * next Request or Poll call.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
///   The exported half of EvriTro's versioned ElvaToRoutes interface.
/// </summary>
internal static unsafe class RoutesInterface
{
    private static ElvaToRoutesApiV1* _table;
    private static nint _out;   // the last reply handed to the caller

    /// <summary>Fills the table and serves it to the host as "ElvaTo.Routes" v1.</summary>
    public static void Register(EvriTroHost host)
    {
        // The table is zeroed on allocation, so any field not set below reads as zero.
        var table = (ElvaToRoutesApiV1*)NativeMemory.AllocZeroed((nuint)sizeof(ElvaToRoutesApiV1));
        table->Version = ElvaToRoutesApiV1.InterfaceVersion;
        table->StructSize = (uint)sizeof(ElvaToRoutesApiV1);
        table->Request = &Request;
        table->Poll = &Poll;
        _table = table;
        host.SetPluginInterface(DalvizoPluginInfo.Name, ElvaToRoutesApiV1.InterfaceName, ElvaToRoutesApiV1.InterfaceVersion, table);
    }

    /// <summary>Takes the table back from the host, then frees it.</summary>
    public static void Release(EvriTroHost host)
    {
        // The host is handed null before the memory is freed, so it stops serving the table before
        // the table goes away.
        host.SetPluginInterface(DalvizoPluginInfo.Name, ElvaToRoutesApiV1.InterfaceName, ElvaToRoutesApiV1.InterfaceVersion, null);
        Release();
    }

    public static void Release()
    {
        var table = _table;
        _table = null;
        if ((nint)table != 0)
            NativeMemory.Free(table);
        var replyBuffer = _out;
        _out = nint.Zero;
        if (replyBuffer != nint.Zero)
            Marshal.FreeCoTaskMem(replyBuffer);
    }

    private static void Out(byte** dst, string value)
    {
        if ((nint)dst == 0) return;
        var p = Marshal.StringToCoTaskMemUTF8(value);
        var old = _out; _out = p;
        if (old != nint.Zero) Marshal.FreeCoTaskMem(old);
        *dst = (byte*)p;
    }

    // ------------------------------------------------------------- Request

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Request(byte* json, byte** reply)
    {
        try
        {
            // The reply is cleared first, so an exception caught below leaves the caller with null
            // rather than a stale pointer.
            if ((nint)reply != 0) *reply = null;
            var plugin = PluginExports.Runtime.Plugin;
            if (plugin is null) { Out(reply, "{\"error\":\"ElvaTo isn't running\"}"); return 0; }

            string body = (nint)json != 0 ? Marshal.PtrToStringUTF8((nint)json) ?? "" : "";
            var response = plugin.RoutesRequest(body, out int id);
            Out(reply, response);
            // The id comes from RoutesRequest. The not-running and exception paths both return 0
            // instead.
            return id;
        }
        catch { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Poll(int id, byte** json)
    {
        try
        {
            if ((nint)json != 0) *json = null;
            var plugin = PluginExports.Runtime.Plugin;
            if (plugin is null)
            {
                Out(json, "{\"id\":" + id + ",\"state\":\"unknown\",\"error\":\"ElvaTo isn't running\"}");
                return 0;
            }
            var job = plugin.RoutesPoll(id, out bool terminal);
            Out(json, job);
            // Returns 1 only when RoutesPoll reports the job terminal. Not running and exceptions
            // also read as 0.
            return terminal ? 1 : 0;
        }
        catch { return 0; }
    }
}

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Native entry points for live walkable-mesh pathfinding: `FindPath`, `FindPathEx` and `Raycast`
/// thunks that forward to the running plugin. Everything below runs on a host thread and never
/// throws across the boundary.
/// </summary>
internal static class PathInterface
{
    /// <summary>
    /// Owned here and freed with NativeMemory.Free in Release.
    /// </summary>
    private static unsafe ElvaToPathApiV1* _table;
    private static long _lastErrorLogMs;

    /// <summary>Fills the table and serves it to the host as "ElvaTo.Path" v1 to v3.</summary>
    public static unsafe void Register(EvriTroHost host)
    {
        var table = (ElvaToPathApiV1*)NativeMemory.AllocZeroed((nuint)sizeof(ElvaToPathApiV1));
        table->Version = 3;
        table->StructSize = (uint)sizeof(ElvaToPathApiV1);
        table->FindPath = &FindPath;
        table->FindPathEx = &FindPathEx;
        table->Raycast = &Raycast;
        _table = table;
        for (uint v = 1; v <= 3; v++) host.SetPluginInterface(DalvizoPluginInfo.Name, ElvaToPathApiV1.InterfaceName, v, table);
    }

    /// <summary>Takes the table back from the host, then frees it.</summary>
    public static unsafe void Release(EvriTroHost host)
    {
        for (uint v = 1; v <= 3; v++) host.SetPluginInterface(DalvizoPluginInfo.Name, ElvaToPathApiV1.InterfaceName, v, null);
        Release();
    }

    public static unsafe void Release()
    {
        // The field is cleared before freeing, so a second Release sees null and frees nothing.
        var table = _table;
        _table = null;
        if ((nuint)(nint)table != 0) NativeMemory.Free(table);
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe int FindPath(double sx, double sy, double sz, double gx, double gy, double gz,
        double* points, int maxPoints, int* count)
    {
        try
        {
            // The count is zeroed first, so the -1 returned when no plugin is running still
            // reports zero points.
            if ((nuint)(nint)count != 0) *count = 0;
            var p = PluginExports.Runtime.Plugin;
            return p == null ? -1 : p.InterfaceFindPath(sx, sy, sz, gx, gy, gz, points, maxPoints, count);
        }
        catch
        {
            // A failure leaves no partial count behind.
            Clear(count, null);
            return -1;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe int FindPathEx(double sx, double sy, double sz, double gx, double gy, double gz, int flags,
        int maxTiles, double* points, int maxPoints, int* count, double* info)
    {
        try
        {
            // Cleared before the call and again on failure, so a partial write from the plugin is
            // not left behind.
            Clear(count, info);
            var p = PluginExports.Runtime.Plugin;
            return p == null
                ? -1
                : p.InterfaceFindPathEx(sx, sy, sz, gx, gy, gz, flags, maxTiles, points, maxPoints,
                    count, info);
        }
        catch (Exception ex)
        {
            Clear(count, info);
            LogError(nameof(FindPathEx), ex);
            return -1;
        }
    }

    /// <summary>Zeroes the out-parameters, so a failed call never leaves stale values behind.</summary>
    private static unsafe void Clear(int* count, double* info)
    {
        if ((nuint)(nint)count != 0) *count = 0;
        if ((nuint)(nint)info != 0)
            for (int i = 0; i < 6; i++) info[i] = 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Raycast(double sx, double sy, double sz, double gx, double gy, double gz)
    {
        try
        {
            var p = PluginExports.Runtime.Plugin;
            return p == null ? -1 : p.InterfaceRaycast(sx, sy, sz, gx, gy, gz);
        }
        catch (Exception ex) { LogError(nameof(Raycast), ex); return -1; }
    }

    private static void LogError(string what, Exception ex)
    {
        try
        {
            long now = Environment.TickCount64;
            // At most one line per 10 seconds; failures in between are dropped, not queued.
            if (now - _lastErrorLogMs < 10000) return;
            _lastErrorLogMs = now;
            // Logging failures are swallowed too, so nothing escapes to the native caller.
            PluginExports.Runtime.Plugin?.LogFromExport($"[ElvaTo] path interface: {what} failed: {ex.GetType().Name}: {ex.Message}");
        }
        catch { }
    }
}

// Stand-in for the DalvizoAi bot plug-in's "DalvizoServer.Profile" v1 table: the server profile,
// as JSON, from the world's "server" section as it is at each call. With no such section nothing is exported.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using EvriTro.PluginSdk;

namespace DalvizoAi;

public static unsafe class Profile
{
    private struct Table
    {
        public uint Version;
        public uint StructSize;
        public delegate* unmanaged[Cdecl]<byte*, int, int> GetProfileJson;
    }

    private static Table* _table;
    private static JsonObject? _server;

    public static void Start(EvriTroHost host)
    {
        if (host.World.Server is not { } server) return;
        _server = server;
        _table = (Table*)NativeMemory.AllocZeroed((nuint)sizeof(Table));
        _table->Version = 1;
        _table->StructSize = (uint)sizeof(Table);
        _table->GetProfileJson = &GetProfileJson;
        host.SetPluginInterface(Hub.PluginName, "DalvizoServer.Profile", 1, _table);
    }

    public static void Stop(EvriTroHost host)
    {
        host.SetPluginInterface(Hub.PluginName, "DalvizoServer.Profile", 1, null);
        if (_table != null) NativeMemory.Free(_table);
        _table = null;
    }

    /// <summary>Writes the JSON into the buffer; returns its length, or the length needed when the buffer is short.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int GetProfileJson(byte* buffer, int capacity)
    {
        var json = Encoding.UTF8.GetBytes(_server!.ToJsonString());
        if (buffer != null && json.Length <= capacity)
            json.CopyTo(new Span<byte>(buffer, capacity));
        return json.Length;
    }
}

/*
 * Gives the quantity verbs their view of the game by forwarding each call to the host, with
 * nothing cached, so packs and free room are worked out again on every call. Packs lists the main
 * pack, then each named side pack the player carries, then any open named container. Give and
 * trade are offered only when the host's engine API is new enough. Bank reads the vendor bank
 * settings as JSON through another plug-in's function table.
 */
using System.Text.Json;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>The quantity verbs' view of the game, read from the host each call.</summary>
internal sealed unsafe class HostQtyWorld : IQtyWorld
{
    /// <summary>
    /// Used only when the player object reports no item capacity of its own.
    /// </summary>
    private const int MainPackCapacity = 102;
    private readonly EvriTroHost _host;

    public HostQtyWorld(EvriTroHost host) => _host = host;

    public long NowMs => Environment.TickCount64;
    public uint PlayerId => _host.GetPlayerId();
    public uint SelectedId => _host.GetSelectedId();
    public uint PreviousSelectedId => _host.GetPreviousSelectedId();
    public uint OpenContainerId => _host.OpenContainerId;

    public bool TryGetName(uint id, out string name) => _host.TryGetObjectName(id, out name);
    public bool Exists(uint id) => _host.Exists(id);

    /// <summary>Someone who can be handed things: in the world, not carried, not yourself.</summary>
    public bool CanReceive(uint id)
        => id != PlayerId && _host.TryGetObjectOwnershipInfo(id, out uint container, out uint wielder, out _)
           && container == 0 && wielder == 0;

    public bool TryGetOwner(uint id, out uint container, out uint wielder)
        => _host.TryGetObjectOwnershipInfo(id, out container, out wielder, out _);

    /// <summary>
    /// Gives 0 when the object has no stack size.
    /// </summary>
    public int StackOf(uint id) => _host.TryGetObjectIntProperty(id, EvriTroHost.StackSize, out int n) ? n : 0;

    private uint[] Contents(uint container)
    {
        // At most 256 ids are kept; a larger count from the host is cut to the buffer's length.
        var buffer = new uint[256];
        int n = _host.GetContainerContents(container, buffer);
        return buffer[..Math.Min(n, buffer.Length)];
    }

    private static int Capacity(EvriTroHost host, uint id, int fallback)
        => host.TryGetObjectIntProperty(id, EvriTroHost.ItemsCapacity, out int cap) ? cap : fallback;

    private QtyPack Pack(uint id, QtyPackKind kind, string name, string label, string where, int capacity)
    {
        // Counts only contents with no capacity of their own that are not wielded, so side packs
        // don't use up room. For example, capacity 24 holding 20 items and one side pack gives 20
        // used and Free 4.
        int used = Contents(id).Count(c => Capacity(_host, c, 0) == 0
            && !(_host.TryGetObjectOwnershipInfo(c, out _, out uint wielder, out _) && wielder != 0));
        return new QtyPack(id, kind, name, label, where, Math.Max(0, capacity - used));
    }

    public IReadOnlyList<QtyPack> Packs()
    {
        uint player = PlayerId;
        var packs = new List<QtyPack>();
        if (player == 0) return packs;
        packs.Add(Pack(player, QtyPackKind.Main, "Main pack", "main", "your main pack", Capacity(_host, player, MainPackCapacity)));
        int side = 0;
        // Side packs are the player's contents that have a positive capacity and a name. They are
        // labelled "pack 1", "pack 2" and so on in content order.
        foreach (uint id in Contents(player))
            if (Capacity(_host, id, 0) is > 0 and var cap && _host.TryGetObjectName(id, out var name))
                packs.Add(Pack(id, QtyPackKind.Side, name, $"pack {++side}", "your " + name, cap));
        // The open container's capacity falls back to 0, which gives Free 0 when it reports none.
        if (OpenContainerId is not 0 and var open && _host.TryGetObjectName(open, out var chest))
            packs.Add(Pack(open, QtyPackKind.Open, chest, "open", "the " + chest, Capacity(_host, open, 0)));
        return packs;
    }

    public bool CanSplit => true;
    public bool Split(uint id, uint into, int n) => _host.SplitStack(id, into, n);
    /// <summary>
    /// Giving needs engine API 62 or later, and vendor trading (CanTrade) needs 67 or later.
    /// </summary>
    public bool CanGive => _host.EngineApi >= 62;
    public bool Give(uint id, uint to, int n) => _host.GiveObject(id, to, n);
    public int RefusalSeq => _host.RefusalSeq;
    public bool LastRefusal(out uint error, out uint eventType, out uint objectId)
        => _host.TryGetLastRefusal(out error, out eventType, out objectId);

    public bool CanTrade => _host.EngineApi >= 67;
    public bool TryGetVendor(out VendorInfo info) => _host.TryGetVendor(out info);
    public IReadOnlyList<VendorItem> VendorItems() => _host.GetVendorItems();
    public uint Buy(uint vendorId, uint itemId, int n) => _host.BuyFromVendor(vendorId, itemId, n);
    public bool TryGetTradeStatus(out VendorTradeStatus status) => _host.TryGetTradeStatus(out status);

    /// <summary>
    /// Adds the free room of the main pack and side packs only; the open container is left out.
    /// </summary>
    public int FreeContainerSlots() => Packs().Where(p => p.Kind != QtyPackKind.Open).Sum(p => Math.Max(0, p.Free));

    public long FreeBurden() => _host.FreeBurden();

    /// <summary>The server profile's vendorBank values, through the "DalvizoServer.Profile" table.</summary>
    public VendorBank Bank()
    {
        var table = (DalvizoServerProfileApiV1*)_host.GetPluginInterface("DalvizoAi",
            DalvizoServerProfileApiV1.InterfaceName, DalvizoServerProfileApiV1.InterfaceVersion);
        // Without the table, or without its GetProfileJson function, there is no bank.
        if (table == null || table->GetProfileJson == null) return VendorBank.None;
        var buffer = new byte[4096];
        int n;
        // The buffer is pinned while the function writes up to its length and returns the byte
        // count.
        fixed (byte* p = buffer) n = table->GetProfileJson(p, buffer.Length);
        // A count of 0 or less, or one past the buffer, is taken as no profile.
        if (n <= 0 || n > buffer.Length) return VendorBank.None;
        using var doc = JsonDocument.Parse(buffer.AsMemory(0, n));
        var root = doc.RootElement;
        // The bank is enabled only for a JSON true. The pyreals value falls back to 0 when it is
        // missing or not a 64-bit integer.
        bool enabled = root.TryGetProperty(DalvizoServerProfile.ValueVendorBank, out var v) && v.ValueKind == JsonValueKind.True;
        long pyreals = root.TryGetProperty(DalvizoServerProfile.ValueVendorBankPyreals, out var p2) && p2.TryGetInt64(out long x) ? x : 0;
        return new VendorBank(enabled, pyreals);
    }
}

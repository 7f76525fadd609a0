using EvriTro.Plugin.LordeMex.Model;
using EvriTro.Plugin.LordeMex.ShortcutBar;
using EvriTro.Plugin.LordeMex.Use;
using EvriTro.PluginSdk;
using System.Collections.Generic;

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>Operations that need the live client: split a stack apart, give, buy from a vendor, and
/// the reads those need. The actions are one-way: they report only whether the send went out.</summary>
internal interface IQtyWorld
{
    /// <summary>Monotonic milliseconds.</summary>
    long NowMs { get; }

    /// <summary>Your own character's id, or 0 when unknown.</summary>
    uint PlayerId { get; }

    /// <summary>The object the client currently has selected.</summary>
    uint SelectedId { get; }

    /// <summary>The previously selected object — 0 when nothing has been replaced.</summary>
    uint PreviousSelectedId { get; }

    /// <summary>The container an open side pack passes things to by default. 0 when no pack is
    /// showing.</summary>
    uint OpenContainerId { get; }

    /// <summary>The client's name of a world object. False for nothing in view.</summary>
    bool TryGetName(uint id, out string name);

    /// <summary>True while the client still tracks the object at all.</summary>
    bool Exists(uint id);

    /// <summary>Whether this object can receive a use or cast.</summary>
    bool CanReceive(uint id);

    /// <summary>The object's own container id and its wielder, which is nonzero when it's
    /// wielded.</summary>
    bool TryGetOwner(uint id, out uint container, out uint wielder);

    /// <summary>The stack count the client names for an object, or 0 when it carries none.</summary>
    int StackOf(uint id);

    /// <summary>Every pack the client's own inventory model holds right now.</summary>
    IReadOnlyList<QtyPack> Packs();

    /// <summary>Whether splitting is available in the current session.</summary>
    bool CanSplit { get; }

    /// <summary>Split off <paramref name="n"/> (1 &lt;= n &lt; stack) from <paramref name="id"/> into
    /// <paramref name="into"/>. False only when the send itself couldn't go out.</summary>
    bool Split(uint id, uint into, int n);

    /// <summary>Whether giving is available in the current session.</summary>
    bool CanGive { get; }

    /// <summary>Give <paramref name="n"/> (1 &lt;= n &lt; stack) of <paramref name="id"/> to
    /// <paramref name="to"/>. False only when the send itself couldn't go out.</summary>
    bool Give(uint id, uint to, int n);

    /// <summary>The client's monotonic count of refusals: the watermark a caller sits on across a
    /// verb, so a refusal that arrives afterward is unambiguously this verb's.
    /// <see cref="LastRefusal"/> reports the most recent one.</summary>
    int RefusalSeq { get; }

    /// <summary>The client's most recent refusal — its error code, event type and object.</summary>
    bool LastRefusal(out uint error, out uint eventType, out uint objectId);

    /// <summary>Whether vendor trade is available in the current session.</summary>
    bool CanTrade { get; }

    /// <summary>The open vendor's identity, when its description has arrived.</summary>
    bool TryGetVendor(out VendorInfo info);

    /// <summary>The open vendor's own stock, live from the client.</summary>
    IReadOnlyList<VendorItem> VendorItems();

    /// <summary>Buy <paramref name="n"/> of a vendor row.</summary>
    uint Buy(uint vendorId, uint itemId, int n);

    /// <summary>The open vendor's trade status, when known.</summary>
    bool TryGetTradeStatus(out VendorTradeStatus status);

    /// <summary>Free container capacity, in items.</summary>
    int FreeContainerSlots();

    /// <summary>Free burden units.</summary>
    long FreeBurden();

    VendorBank Bank();
}

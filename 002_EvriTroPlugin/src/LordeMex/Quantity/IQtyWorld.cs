using EvriTro.Plugin.LordeMex.Model;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>
/// The game, as splitting, giving and buying see it.
/// </summary>
internal interface IQtyWorld
{
    long NowMs { get; }
    uint PlayerId { get; }
    uint SelectedId { get; }
    uint PreviousSelectedId { get; }
    uint OpenContainerId { get; }

    /// <summary>
    /// Try pattern: name is meaningful only when the call returns true.
    /// </summary>
    bool TryGetName(uint id, out string name);
    bool Exists(uint id);
    bool CanReceive(uint id);
    /// <summary>
    /// Read container and wielder only when the call returns true.
    /// </summary>
    bool TryGetOwner(uint id, out uint container, out uint wielder);
    int StackOf(uint id);
    IReadOnlyList<QtyPack> Packs();

    bool CanSplit { get; }
    bool Split(uint id, uint into, int n);

    bool CanGive { get; }
    bool Give(uint id, uint to, int n);

    int RefusalSeq { get; }
    /// <summary>
    /// The three out values are meaningful only when this returns true.
    /// </summary>
    bool LastRefusal(out uint error, out uint eventType, out uint objectId);

    bool CanTrade { get; }
    bool TryGetVendor(out VendorInfo info);
    IReadOnlyList<VendorItem> VendorItems();
    uint Buy(uint vendorId, uint itemId, int n);
    bool TryGetTradeStatus(out VendorTradeStatus status);

    int FreeContainerSlots();
    long FreeBurden();
    VendorBank Bank();
}

/// <summary>What the quantity prompt is for.</summary>
internal enum QtyMode
{
    /// <summary>
    /// None is the zero value, so an unset mode means no prompt.
    /// </summary>
    None,
    Single,
    Stack,
    Vendor,
}

/// <summary>Which pack a stack can go to.</summary>
internal enum QtyPackKind
{
    Main,
    Side,
    Open,
}

/// <summary>Where an item is.</summary>
internal enum QtyWhere
{
    /// <summary>
    /// Unknown is the zero value, so an unset QtyWhere reads as Unknown.
    /// </summary>
    Unknown,
    Carried,
    Wielded,
    Open,
    Elsewhere,
}

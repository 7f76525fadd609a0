namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>What the quantity window renders this frame &#8212; one snapshot, rendered straight off it.</summary>
internal sealed record QuantityView(
    QtySubject Subject,
    QtyPack[] Targets,
    int TargetIndex,
    uint GiveTo,
    string GiveName,
    bool Busy,
    bool CanSplit,
    bool CanGive)
{
    /// <summary>The currently chosen pack, or <c>null</c> when the index is out of range.</summary>
    public QtyPack? Target => TargetIndex >= 0 && TargetIndex < Targets.Length ? Targets[TargetIndex] : null;
}

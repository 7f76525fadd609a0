namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>
/// What the host offers for sorting.
/// </summary>
internal struct SortAbilities
{
    /// <summary>Whether the container order can be read.</summary>
    public bool ReadOrder;

    /// <summary>Whether items can be placed in a container.</summary>
    public bool PlaceMoves;

    /// <summary>Whether stacks can be merged.</summary>
    public bool Merge;

    /// <summary>Every ability.</summary>
    public static SortAbilities All => new() { ReadOrder = true, PlaceMoves = true, Merge = true };
}

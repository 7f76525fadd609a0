namespace EvriTro.Plugin.BrivoVo.Sorting;

// What the loaded build can do.
internal struct SortAbilities
{
    // Slot orders can be read.
    public bool ReadOrder;

    public bool PlaceMoves;   // reorder or relocate

    public bool Merge;   // stacking

    /// <summary>
    /// A default value has every ability off. All turns them all on.
    /// </summary>
    public static SortAbilities All => new()
    {
        PlaceMoves = true,
        Merge = true,
        ReadOrder = true,
    };
}

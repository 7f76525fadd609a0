namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// What the map panel draws, computed once per trip rather than redone from the network and the
/// path every frame.
/// </summary>
internal sealed class MarkerSnapshot
{
    /// <summary>The trip these belong to.</summary>
    public readonly int TripId;

    /// <summary>The trip has a worked-out walking path.</summary>
    public readonly bool HasPath;

    /// <summary>
    /// The drawn marks in route order. <see cref="MarkerSnapshot.Empty"/> when no trip is ready.
    /// </summary>
    public readonly Mark[] Marks;

    /// <summary>
    /// The array is stored as given, so the caller must not change it afterwards.
    /// </summary>
    public MarkerSnapshot(int tripId, bool hasPath, Mark[] marks)
    {
        TripId = tripId;
        HasPath = hasPath;
        Marks = marks;
    }

    /// <summary>
    /// Index of the first mark of a step, or -1 when the step has none.
    /// </summary>
    public int FirstOfStep(int step)
    {
        for (int i = 0; i < Marks.Length; i++)
            if (Marks[i].Step == step) return i;
        return -1;
    }

    /// <summary>
    /// Scans from the end; -1 when the step has no marks.
    /// </summary>
    public int LastOfStep(int step)
    {
        for (int i = Marks.Length - 1; i >= 0; i--)
            if (Marks[i].Step == step) return i;
        return -1;
    }

    /// <summary>
    /// Uses trip id 0 and no path.
    /// </summary>
    public static readonly MarkerSnapshot Empty = new(0, false, Array.Empty<Mark>());
}

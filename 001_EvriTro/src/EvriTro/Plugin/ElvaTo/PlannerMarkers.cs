namespace EvriTro.Plugin.ElvaTo;

/// <summary>What one marker is.</summary>
internal enum MarkKind
{
    /// <summary>The traveller.</summary>
    Start,
    /// <summary>One move’s arrival along the route.</summary>
    Route,
    /// <summary>A recall step.</summary>
    RecallStep,
    /// <summary>A destination reached through a portal.</summary>
    PortalTarget,
    /// <summary>A move’s own destination.</summary>
    Destination,
}

/// <summary>One drawn place.</summary>
/// <param name="P">Where the drawn place is.</param>
/// <param name="Kind">What the place is.</param>
/// <param name="Label">The text shown with it.</param>
/// <param name="Step">The move the place belongs to.</param>
/// <param name="LineToNext">A line should be drawn to the next mark.</param>
internal readonly record struct Mark(
    WorldPt P,
    MarkKind Kind,
    string Label,
    int Step,
    bool LineToNext);

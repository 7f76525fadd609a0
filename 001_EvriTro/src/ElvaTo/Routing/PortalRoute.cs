using System.Collections.Generic;

namespace ElvaTo.Routing;

/// <summary>
/// A portal link between two world points, recorded in the saved route.
/// </summary>
public readonly struct PortalLink {
    public readonly double SrcNs;
    public readonly double SrcEw;
    public readonly double DstNs;
    public readonly double DstEw;
    public readonly string Name;
    public PortalLink(double srcNs, double srcEw, double dstNs, double dstEw, string name) {
        SrcNs = srcNs; SrcEw = srcEw; DstNs = dstNs; DstEw = dstEw; Name = name;
    }
}

/// <summary>
/// A recall to a known destination.
/// </summary>
public readonly struct RecallLink {
    public readonly double DstNs;
    public readonly double DstEw;
    public readonly string Name;

    /// <summary>The search's cost for taking this edge; 1200 unless given.</summary>
    public readonly double CostUnits;

    /// <summary>
    /// A default(RecallLink) has CostUnits 0, not 1200; only the constructors set the default cost.
    /// </summary>
    public RecallLink(double dstNs, double dstEw, string name) : this(dstNs, dstEw, name, 1200.0) { }
    public RecallLink(double dstNs, double dstEw, string name, double costUnits) {
        DstNs = dstNs; DstEw = dstEw; Name = name; CostUnits = costUnits;
    }
}

/// <summary>
/// A hub: the ways into it and the ways out of it.
/// </summary>
public sealed class HubLinks {
    public int Arrivals;
    public string Name = "";
    public readonly List<HubEntry> Entries = new();
    public readonly List<HubExit> Exits = new();

    public HubLinks() { }
}

/// <summary>One way into a hub.</summary>
public readonly struct HubEntry {
    public readonly double SrcNs, SrcEw;
    public readonly int Arrival;
    public readonly string Name;
    public HubEntry(double srcNs, double srcEw, int arrival, string name) {
        SrcNs = srcNs; SrcEw = srcEw; Arrival = arrival; Name = name;
    }
}

/// <summary>One way out of a hub.</summary>
public readonly struct HubExit {
    public readonly double DstNs, DstEw;
    public readonly string Name;
    public readonly int Id;
    public readonly double[] WalkUnits;
    public HubExit(double dstNs, double dstEw, string name, int id, double[] walkUnits) {
        DstNs = dstNs; DstEw = dstEw; Name = name; Id = id; WalkUnits = walkUnits;
    }
}

/// <summary>
/// One step along a route: a world point, optionally labelled, reached by walking,
/// through a portal or by a recall.
/// </summary>
public readonly struct RouteStep {
    public readonly double Ns, Ew;
    public readonly bool UsePortal;
    public readonly bool UseRecall;
    public readonly string Label;
    public readonly int RecallIndex;
    public readonly double LandNs, LandEw;
    readonly int _hubExit1;   // HubExit + 1, so a default step is no hub
    public int HubExit => _hubExit1 - 1;
    public bool IsHub => _hubExit1 > 0;
    /// <summary>
    /// An ordinary step has no recall (index -1), NaN landing coordinates and no hub.
    /// </summary>
    public RouteStep(double ns, double ew, bool usePortal, bool useRecall, string label)
        : this(ns, ew, usePortal, useRecall, label, -1, double.NaN, double.NaN) { }
    public RouteStep(double ns, double ew, bool usePortal, bool useRecall, string label,
        int recallIndex, double landNs, double landEw)
        : this(ns, ew, usePortal, useRecall, label, recallIndex, landNs, landEw, -1) { }

    /// <summary>A hub step with the chosen exit.</summary>
    public static RouteStep Hub(double landNs, double landEw, string label, int hubExit) =>
        new(landNs, landEw, false, false, label, -1, landNs, landEw, hubExit);
    public RouteStep(double ns, double ew, bool usePortal, bool useRecall, string label,
        int recallIndex, double landNs, double landEw, int hubExit) {
        Ns = ns; Ew = ew; UsePortal = usePortal; UseRecall = useRecall; Label = label;
        // Stored plus one, so both a default struct and the hubExit of -1 from the other
        // constructors read back as no hub.
        RecallIndex = recallIndex; LandNs = landNs; LandEw = landEw; _hubExit1 = hubExit + 1;
    }
}

using System.Collections.Generic;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>Builds a trip's walking path: the portal segments in order, each as one navmesh path, thinned into plain points.</summary>
internal static class TripPathBuilder
{
    /// <summary>A walk point survives thinning if it strays this far (units) from the straight line through its neighbours.</summary>
    public const double ThinTolerance = 0.75;

    /// <summary>Longest straight run between kept points; longer runs are split.</summary>
    public const double MaxSpacing = 60d;

    /// <summary>Points closer together than this carry no information.</summary>
    public const double DuplicateUnits = 0.5;

    /// <summary>Supplies the walk between two map points: null, with a reason, if none can be found.</summary>
    public delegate List<WorldPt>? WalkFinder(WorldPt from, WorldPt to, bool intoPortal, out string note);

    /// <summary>
    /// Returns one entry per step in each array. A step with no walk leaves its entry null, and
    /// every failure becomes a note instead of an exception.
    /// </summary>
    public static TripPath Build(PlannedTrip trip, WalkFinder? walk, TownNet? net)
    {
        int n = trip.Count;
        var joined = new WorldPt[n][];
        var hub = new WorldPt[n][];
        var notes = new List<string>();

        for (int i = 0; i < n; i++)
        {
            if (trip.Steps[i].IsHub)
            {
                var h = trip.HubWalk(i, net, out var why);
                if (h is null) notes.Add($"step {i + 1}: {why}");
                else hub[i] = Thin(h).ToArray();
                continue;
            }
            var from = trip.WalkFrom[i];
            var to   = trip.Point[i];
            if (from is null || to is null) continue;   // no known start or end: no walk for this step

            string note = "";
            List<WorldPt>? pts = null;
            // A path finder that throws, or no finder at all, falls through to the straight line
            // below, so one bad step never stops the remaining steps.
            try { pts = walk?.Invoke(from.Value, to.Value, trip.Steps[i].UsePortal, out note); }
            catch (Exception e) { note = "path finder failed: " + e.Message; pts = null; }

            if (pts is null || pts.Count < 2)
            {
                // No navmesh path: a straight line.
                pts = new List<WorldPt> { from.Value, to.Value };
                notes.Add($"step {i + 1}: {(note.Length > 0 ? note : "no navmesh path")}; a straight line there");
            }
            else
            {
                if (note.Length > 0) notes.Add($"step {i + 1}: {note}");
                // Stitch the navmesh path to the exact start and end points.
                if (pts[0].FlatDistance(from.Value) > 2) pts.Insert(0, from.Value);
                // The goal from FromMap carries no height, so the appended end takes the last
                // navmesh point's height instead of NaN.
                if (pts[^1].FlatDistance(to.Value) > 2) pts.Add(new WorldPt(to.Value.X, to.Value.Y, pts[^1].H));
            }
            joined[i] = Thin(pts).ToArray();
        }
        return new TripPath(trip.Id, joined, hub, notes);
    }

    /// <summary>
    /// Keeps the points that say something and drops the rest. Points without a position and duplicates go, points
    /// with no known height borrow one from a neighbour, then only the points that stray more than
    /// <paramref name="tolerance"/> from the line through their neighbours are kept, and runs longer than
    /// <see cref="MaxSpacing"/> are split.
    /// </summary>
    public static List<WorldPt> Thin(IReadOnlyList<WorldPt> pts, double tolerance = ThinTolerance, double maxSpacing = MaxSpacing)
    {
        var clean = new List<WorldPt>(pts.Count);
        foreach (var p in pts)
        {
            if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
            if (clean.Count > 0 && clean[^1].FlatDistance(p) < DuplicateUnits)
            {
                // Same ground; keep whichever of the two knows the ground's height. Never the other way round.
                if (!double.IsNaN(clean[^1].H) || double.IsNaN(p.H)) continue;
                clean[^1] = clean[^1] with { H = p.H };
                continue;
            }
            clean.Add(p);
        }
        FillHeights(clean);
        // Two points or fewer have nothing between them to test. An empty input comes back empty.
        if (clean.Count <= 2) return Split(clean, maxSpacing);

        var keep = new bool[clean.Count];
        // The ends are always kept; the loop below only ever marks interior points.
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int Lo, int Hi)>();
        stack.Push((0, clean.Count - 1));
        while (stack.Count > 0)
        {
            // Each span is split at its furthest point, and both halves are checked again until no
            // point strays past the tolerance.
            var (lo, hi) = stack.Pop();
            int worst = -1;
            // Starting at the tolerance means a point must stray strictly further than it to be
            // kept.
            double worstDist = tolerance;
            for (int i = lo + 1; i < hi; i++)
            {
                double d = PlannedTrip.SegmentDistance(clean[i], clean[lo], clean[hi]);
                if (d > worstDist) { worstDist = d; worst = i; }
            }
            if (worst < 0) continue;
            keep[worst] = true;
            stack.Push((lo, worst));
            stack.Push((worst, hi));
        }
        var kept = new List<WorldPt>();
        for (int i = 0; i < clean.Count; i++) if (keep[i]) kept.Add(clean[i]);
        return Split(kept, maxSpacing);
    }

    /// <summary>Inserts points so no two neighbours are further apart than <paramref name="maxSpacing"/>.</summary>
    private static List<WorldPt> Split(List<WorldPt> pts, double maxSpacing)
    {
        if (pts.Count < 2 || maxSpacing <= 0) return pts;
        var result = new List<WorldPt>(pts.Count) { pts[0] };
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1]; var b = pts[i];
            // Example: a run of 150 units at a spacing of 60 gives 3 pieces, adding points at 50
            // and 100. A zero-length run adds none.
            int pieces = (int)Math.Ceiling(a.FlatDistance(b) / maxSpacing);
            for (int k = 1; k < pieces; k++)
            {
                double f = (double)k / pieces;
                result.Add(new WorldPt(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.H + (b.H - a.H) * f));
            }
            result.Add(b);
        }
        return result;
    }

    /// <summary>Gives a point with no known height the height of the last point before it that has one; leading points
    /// take the first known height.</summary>
    private static void FillHeights(List<WorldPt> pts)
    {
        double last = double.NaN;
        for (int i = 0; i < pts.Count; i++)
        {
            // Forward pass: a gap takes the height before it. The backward pass below then fills
            // only the leading points, which had none before them. If no point has a height,
            // nothing changes.
            if (!double.IsNaN(pts[i].H)) last = pts[i].H;
            else if (!double.IsNaN(last)) pts[i] = pts[i] with { H = last };
        }
        double next = double.NaN;
        for (int i = pts.Count - 1; i >= 0; i--)
        {
            if (!double.IsNaN(pts[i].H)) next = pts[i].H;
            else if (!double.IsNaN(next)) pts[i] = pts[i] with { H = next };
        }
    }

    /// <summary>The walk with its last <paramref name="units"/> cut off, for a portal that is entered by walking up to it.</summary>
    public static List<WorldPt> StopShort(IReadOnlyList<WorldPt> pts, double units)
    {
        var result = new List<WorldPt>(pts);
        double left = units;
        // A whole segment no longer than what is left is dropped. A walk shorter than the cut ends
        // as its first point alone.
        while (result.Count >= 2 && left > 0)
        {
            var a = result[^2]; var b = result[^1];
            double d = a.FlatDistance(b);
            if (d > left)
            {
                // Example: a last segment of 10 with 4 left gives f = 0.6, so the end moves to 6
                // units from a. d is never zero here, since d > left > 0.
                double f = (d - left) / d;
                result[^1] = new WorldPt(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.H + (b.H - a.H) * f);
                return result;
            }
            left -= d;
            result.RemoveAt(result.Count - 1);
        }
        return result;
    }
}

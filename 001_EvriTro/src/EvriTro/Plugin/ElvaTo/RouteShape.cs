using EvriTro.Plugin.DalvizoAi.LegacyUi;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
///   Shapes a generated farm route: orders its points into a loop, counts crossings,
///   and assembles path legs into the route the navigation engine already understands.
/// </summary>
internal static class RouteShape
{
    /// <summary>
    ///   How far apart floor samples sit when the boundary is swept for open ground.
    /// </summary>
    public const double LoopSpacing = 30.0;

    /// <summary>The point count a route gets when the solver is not told one.</summary>
    public static int DefaultPoints(double radius)
        => Math.Clamp((int)Math.Round(2 * Math.PI * radius / 45.0), 4, 12);

    /// <summary>
    ///   Compass bearing of <paramref name="p"/> from <paramref name="c"/>, clockwise
    ///   from North and normalised to <c>[0, 360)</c>. North is +Y, East is +X.
    /// </summary>
    public static double Bearing(WorldPt c, WorldPt p)
    {
        // Atan2 takes the East offset first, so 0° lands on North and angles grow clockwise; a
        // point due East gives 90°.
        var b = Math.Atan2(p.X - c.X, p.Y - c.Y) * 180.0 / Math.PI;
        // Atan2 returns (-180, 180], so a point due West comes back as -90 and becomes 270.
        return b < 0 ? b + 360.0 : b;
    }

    /// <summary>
    ///   The <paramref name="pts"/> indices, ordered around <paramref name="centre"/>.
    /// </summary>
    /// <remarks>
    ///   Bearing ties — two points on one ray — break by distance rather than by chance,
    ///   so the result never depends on the input order.
    ///   <para>
    ///     A sort is not enough on its own, so the order is then <i>uncrossed</i> — any two
    ///     edges that cross have the stretch between them reversed until none do, which
    ///     removes the crossing without moving a point.
    ///   </para>
    /// </remarks>
    public static int[] OrderLoop(IReadOnlyList<WorldPt> pts, WorldPt centre)
    {
        int c = pts.Count;
        var order = new List<int>(c);
        for (int i = 0; i < c; i++) order.Add(i);
        order.Sort((a, b) =>
        {
            var cmp = Bearing(centre, pts[a]).CompareTo(Bearing(centre, pts[b]));
            return cmp != 0 ? cmp : pts[a].FlatDistance(centre).CompareTo(pts[b].FlatDistance(centre));
        });
        // With three or fewer points every pair of loop edges shares a vertex, so nothing can
        // cross.
        if (c < 4)
            return order.ToArray();
        int anchor = order[0];  // the result must keep leading with this index

        // Each pass uncrosses at most one pair and then rescans from the start; c*c passes caps
        // the work.
        for (int pass = 0; pass < c * c; pass++)
        {
            bool swapped = false;
            for (int i = 0; i < c && !swapped; i++)
                // Edge (i, i+1) against edge (j, j+1), with j wrapping round to 0.
                for (int j = i + 2; j < c && !swapped; j++)
                {
                    if (i == 0 && j == c - 1) continue;  // the two edges that share a vertex
                    var a = pts[order[i]];
                    var b = pts[order[i + 1]];
                    var d = pts[order[j]];
                    var e = pts[order[(j + 1) % c]];
                    if (!SegmentsCross(a, b, d, e)) continue;

                    // Reversing the stretch between them uncrosses them.
                    order.Reverse(i + 1, j - i);
                    // Leave both loops, so no edge is tested against positions the reversal just
                    // moved.
                    swapped = true;
                }
            if (!swapped) break;
        }

        // Re-anchor so the result starts at the anchor index.
        return RotateToStart(order, anchor);
    }

    private static int[] RotateToStart(List<int> order, int anchor)
    {
        // Cyclic order is kept and only the start moves: [2, 0, 1] with anchor 0 gives [0, 1, 2].
        int at = order.IndexOf(anchor);
        var rotated = new int[order.Count];
        for (int i = 0; i < order.Count; i++)
            rotated[i] = order[(at + i) % order.Count];
        return rotated;
    }

    /// <summary>
    ///   How many pairs of edges cross — excluding adjacent edges, which always share a
    ///   vertex and so always read as a touch rather than a cross.
    /// </summary>
    public static int Crossings(IReadOnlyList<WorldPt> pts, bool closed)
    {
        int n = pts.Count;
        // An open path has n-1 edges; a closed one adds the edge from the last point back to the
        // first through the modulo. Fewer than two points leave no pair to test, so the count is
        // 0.
        int edges = closed ? n : n - 1;
        int count = 0;
        for (int i = 0; i < edges; i++)
            for (int j = i + 1; j < edges; j++)
            {
                if (j == i + 1) continue;
                // In a loop the first and last edges meet at point 0.
                if (closed && i == 0 && j == n - 1) continue;
                if (SegmentsCross(pts[i], pts[(i + 1) % n], pts[j], pts[(j + 1) % n])) count++;
            }
        return count;
    }

    /// <summary>
    ///   True when segments <c>a-b</c> and <c>c-d</c> properly cross — each pair of
    ///   endpoints strictly on opposite sides of the other segment. Collinear overlap and
    ///   shared endpoints both read as <see langword="false"/>.
    /// </summary>
    public static bool SegmentsCross(WorldPt a, WorldPt b, WorldPt c, WorldPt d)
    {
        double d1 = Cross(c, d, a), d2 = Cross(c, d, b);
        double d3 = Cross(a, b, c), d4 = Cross(a, b, d);
        // Cross products within 1e-9 of zero count as on the line, so touching or collinear
        // endpoints never count as a cross.
        const double Eps = 1e-9;
        return ((d1 > Eps && d2 < -Eps) || (d1 < -Eps && d2 > Eps))
            && ((d3 > Eps && d4 < -Eps) || (d3 < -Eps && d4 > Eps));
    }

    /// <summary>
    /// Twice the signed area of o, a, b: positive when b lies counter-clockwise of o→a, zero when
    /// collinear.
    /// </summary>
    private static double Cross(WorldPt o, WorldPt a, WorldPt b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    ///   Joins <paramref name="legs"/> — the path legs in drawn order — into one route.
    ///   <paramref name="type"/> is Linear for a trip between two points, Circular for a
    ///   farm loop; <paramref name="spacing"/> is passed on when each leg is thinned.
    /// </summary>
    public static NavRouteParser Assemble(
        IReadOnlyList<IReadOnlyList<WorldPt>> legs,
        NavRouteType type,
        double spacing,
        out double yards)
    {
        var route = new NavRouteParser { RouteType = type };
        yards = 0;

        // One continuous path: a leg's first point is the previous leg's last.
        var joined = new List<WorldPt>();
        foreach (var raw in legs)
        {
            // Empty legs are skipped before thinning, so they never count as the first leg of the
            // join.
            if (raw.Count == 0) continue;
            var thinned = TripPathBuilder.Thin(raw, 0.75, spacing);
            // Length is measured on the thinned leg, not the raw one.
            for (int i = 1; i < thinned.Count; i++)
                yards += thinned[i - 1].FlatDistance(thinned[i]);
            // After the first non-empty leg, each leg's first point is dropped as the copy of the
            // previous leg's last.
            for (int i = joined.Count > 0 ? 1 : 0; i < thinned.Count; i++)
                joined.Add(thinned[i]);
        }

        // A circular route's last point coincides with its first; a duplicate point
        // is a zero-length segment.
        if (type == NavRouteType.Circular && joined.Count > 2
            && joined[^1].FlatDistance(joined[0]) < 2.0)
        {
            // Ends closer than 2.0 count as one point; the Count > 2 test keeps at least two
            // points.
            joined.RemoveAt(joined.Count - 1);
        }

        // Points before the first known height get 0.
        double z = 0;
        foreach (var p in joined)
        {
            if (!double.IsNaN(p.H)) z = p.H;   // the last known height carries forward
            route.Points.Add(new NavPoint
            {
                Type = NavPointType.Point,
                NS   = p.Ns,
                EW   = p.Ew,
                Z    = z / 240.0,
            });
        }
        return route;
    }
}

using System;
using System.Collections.Generic;
using EvriTro.Plugin.DalvizoAi.LegacyUi;
using ElvaTo.Routing;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Builds routes out of mesh paths: <see cref="Loop"/> places sample points
/// round a centre, snaps each to walkable ground, rejects the ones a building,
/// a portal or a wall claims, and walks all of them in order, closed.
/// <see cref="Path"/> takes given points (snapped to ground, checked against
/// portals) and walks the legs between consecutive ones.
/// </summary>
internal static class LoopMaker
{
    /// <summary>
    /// How far an explicit point may be snapped to reach walkable ground in
    /// <see cref="Path"/>; with nothing inside this radius the build fails.
    /// </summary>
    public const double SnapUnits = 12.0;

    static string At(WorldPt p) => NavCoords.Fmt(p.Ns, p.Ew);

    /// <summary>
    /// Returns -1 with dist = MaxValue for an empty list. On a tie the first portal wins.
    /// </summary>
    static int NearestPortal(IReadOnlyList<PortalAvoid.Spot> portals, double x, double y, out double dist)
    {
        int at = -1;
        dist = double.MaxValue;
        for (int i = 0; i < portals.Count; i++)
        {
            double d = Math.Sqrt((portals[i].X - x) * (portals[i].X - x) + (portals[i].Y - y) * (portals[i].Y - y));
            if (d < dist) { dist = d; at = i; }
        }
        return at;
    }

    /// <summary>
    /// 0 for fewer than two points.
    /// </summary>
    static double Length(IReadOnlyList<WorldPt> pts)
    {
        double d = 0;
        for (int i = 1; i < pts.Count; i++) d += pts[i - 1].FlatDistance(pts[i]);
        return d;
    }

    /// <summary>
    /// Example: straight 20, radius 100 allows max(90, 120) = 120 yd; straight 100, radius 50
    /// allows 290.
    /// </summary>
    static bool TooLong(double walked, double straight, double radius)
        => walked > Math.Max(2.5 * straight + 40, straight + radius);

    // ---- Loop ------------------------------------------------------------------

    internal sealed class LoopOptions
    {
        public double Radius;                  // yards
        public int    Points;                  // 0 = RouteShape.DefaultPoints(Radius)
        public double WallClearance;           // passed to the mesh for its walks
        public double PortalKeep = 20;         // yards a point keeps off a portal
        public double BuildingMargin = 3;      // yards off a footprint's wall
        public double MinWall   = 2;           // yards a point keeps off a wall/drop
        public bool   LegsRoundBuildings = true;
        public double Spacing  = 30;           // route point spacing, yards
    }

    internal sealed class Result
    {
        public bool Ok;
        public string Error = "";
        public WorldPt Centre;                                  // ground-snap applied
        public readonly List<WorldPt> Points = new();           // the accepted, ordered points
        public readonly List<Dropped> DroppedPoints = new();
        public readonly List<List<WorldPt>> Legs = new();
        public NavRouteParser? Route; // the assembled route
        public double Yards;                                    // whole-route walked distance
        public int Asked;                                        // the point count actually used
        public readonly List<string> Notes = new();
        /// <summary>
        /// A failed result never carries a route.
        /// </summary>
        public Result Fail(string why) { Ok = false; Error = why; Route = null; return this; }
    }

    internal sealed class Dropped
    {
        public double Ns, Ew;
        public string Why = "";
    }

    /// <summary>
    /// A ring of points round <paramref name="centre"/>, one per base angle. For
    /// each angle the candidates are tried from the full radius inwards, each with
    /// a small tangential jitter; a candidate is kept when it snaps to walkable
    /// ground, stays clear of buildings (<see cref="LoopOptions.BuildingMargin"/>),
    /// portals (<see cref="LoopOptions.PortalKeep"/>), walls
    /// (<see cref="LoopOptions.MinWall"/>) and the other points, and can be walked
    /// to from the centre without a long detour. The kept points are ordered by
    /// <see cref="RouteShape.OrderLoop"/> and joined leg by leg, closed; a point
    /// whose leg can't be walked, or only the long way round, is dropped.
    /// </summary>
    public static Result Loop(TilePathFinder mesh, WorldPt centre, LoopOptions o,
        BuildingOutlines? buildings, IReadOnlyList<PortalAvoid.Spot> portals)
    {
        var r = new Result { Centre = centre };
        double rad = o.Radius;
        int n = o.Points > 0 ? o.Points : RouteShape.DefaultPoints(rad);
        r.Asked = n;

        mesh.StrictPortals = true;
        mesh.NoGaps = true;
        mesh.WallClearance = o.WallClearance;
        // Legs only avoid the bare footprint, while points keep BuildingMargin off it.
        mesh.AvoidArea = buildings == null || !o.LegsRoundBuildings ? null
            : (x, y) => buildings.Inside(x, y) >= 0;
        if (buildings == null)
            r.Notes.Add("no building outlines (NavData\\worldmap.vec): points were only kept off walls");

        // The ring plus a 30-yd border: radius 100 round x = 500 loads x 370..630.
        if (!mesh.LoadArea(centre.X - rad - 30, centre.Y - rad - 30, centre.X + rad + 30, centre.Y + rad + 30))
            return r.Fail("no navmesh round " + At(centre) + " (its tiles aren't in NavData)");
        // The centre may move up to 16 yd, and every candidate is placed round the snapped c.
        if (!mesh.Snap(centre, 16, out var c, out _))
            return r.Fail("no walkable ground within 16 yd of " + At(centre));
        r.Centre = c;

        var kept = new List<WorldPt>();
        // The least spacing between kept points: radius 100 gives 25 yd, and radius 20 gives the
        // floor of 10.
        double spread = Math.Max(10, rad * 0.25);
        double step = Math.PI * 2 / n;
        // Candidates per base angle: the full radius first, then shrinking
        // inwards, each with the base angle and ±0.3 step of tangential jitter.
        var factors = new[] { 1.0, 0.85, 0.7, 0.55, 0.4 };
        var angleJit = new[] { 0.0, 0.3, -0.3 };
        for (int i = 0; i < n; i++)
        {
            // The dropped point reports the highest-ranked reason over all 15 candidates. Ranks
            // are: 0 no ground, 1 building/wall/crowding, 2 portal, 3 unreachable. On equal ranks
            // the first reason stays.
            string why = ""; int whyRank = -1; // the WORST of the candidates' reasons
            void Reason(int rank, string text) { if (rank > whyRank) { whyRank = rank; why = text; } }
            bool placed = false;
            foreach (double factor in factors)
            {
                foreach (double jit in angleJit)
                {
                    // With n = 12 the step is 30°, so the jitter is ±9°.
                    double a = i * step + jit * step;
                    // Sin on X and Cos on Y, so angle 0 points along +Y.
                    var cand = new WorldPt(c.X + Math.Sin(a) * rad * factor,
                        c.Y + Math.Cos(a) * rad * factor, c.H);
                    if (!mesh.Snap(cand, 6, out var g, out var poly))
                    {
                        Reason(0, "no walkable ground there (water, a cliff, a building's wall)");
                        continue;
                    }
                    if (buildings != null && buildings.Inside(g.X, g.Y, o.BuildingMargin) >= 0)
                    {
                        Reason(1, "in a building"); continue;
                    }
                    int pi = NearestPortal(portals, g.X, g.Y, out var pDist);
                    if (pi >= 0 && pDist < o.PortalKeep)
                    {
                        Reason(2, $"{pDist:F0} yd from the portal {(portals[pi].Name.Length > 0 ? portals[pi].Name : "there")}");
                        continue;
                    }
                    // Reject any candidate within MinWall of a wall or a drop.
                    double wd = mesh.WallDistance(g, poly, o.MinWall);
                    if (wd < o.MinWall)
                    {
                        Reason(1, "against a wall or a drop");
                        continue;
                    }
                    bool tooClose = false;
                    // Only points kept for earlier angles are compared.
                    foreach (var kp in kept) tooClose |= kp.FlatDistance(g) < spread;
                    if (tooClose)
                    {
                        Reason(1, "too near another point");
                        continue;
                    }
                    // Only reachability from the centre is checked here. Legs between neighbours
                    // are checked after ordering.
                    var leg = mesh.Leg(c, g, out var legWhy);
                    if (leg == null)
                    {
                        Reason(3, "not reachable from the centre" + (legWhy.Length > 0 ? " (" + legWhy + ")" : ""));
                        continue;
                    }
                    double walked = Length(leg);
                    // Radius 50 allows up to 260 yd.
                    if (walked > 4 * rad + 60)
                    {
                        Reason(3, $"only reachable the long way round ({walked:F0} yd from the centre)");
                        continue;
                    }
                    // The first acceptable candidate wins, so the outermost radius is preferred.
                    kept.Add(g); placed = true;
                    break;
                }
                if (placed) break;
            }
            if (!placed)
            {
                double a = i * step;
                // Reported at the unjittered full-radius spot, with no height.
                var ideal = new WorldPt(c.X + Math.Sin(a) * rad, c.Y + Math.Cos(a) * rad, double.NaN);
                r.DroppedPoints.Add(new Dropped { Ns = ideal.Ns, Ew = ideal.Ew, Why = why.Length > 0 ? why : "no ground there" });
            }
        }
        // Fewer than three points can't make a loop.
        if (kept.Count < 3)
            return r.Fail($"only {kept.Count} of {n} points could be placed round {At(c)} within {rad:F0} yd" +
                (r.DroppedPoints.Count > 0 ? " (" + r.DroppedPoints[0].Why + ")" : "") + "; try another centre or radius");

        // Order the kept points into a loop and join them leg by leg.
        int[] order = RouteShape.OrderLoop(kept, c);
        var seq = new List<WorldPt>(order.Length);
        foreach (int idx in order) seq.Add(kept[idx]);
        var legs = new List<List<WorldPt>>();
        int k = 0;
        // seq shrinks as points are dropped. Each pass either advances k or removes a point, so
        // the loop ends. legs[j] always runs from seq[j] to seq[j+1].
        while (k < seq.Count)
        {
            // Checked on every pass, because drops can take the count below three.
            if (seq.Count < 3)
                return r.Fail($"only {seq.Count} points could be joined into a loop round {At(c)}" +
                    (r.DroppedPoints.Count > 0 ? " (" + r.DroppedPoints[^1].Why + ")" : ""));
            // Wraps to 0 on the last point, which gives the closing leg.
            int next = (k + 1) % seq.Count;
            var leg = mesh.Leg(seq[k], seq[next], out var legWhy);
            double straight = seq[k].FlatDistance(seq[next]);
            var reason = leg == null ? (legWhy.Length > 0 ? legWhy : "no walk to it")
                : TooLong(Length(leg), straight, rad) ? $"the walk to it is {Length(leg):F0} yd, the long way round" : "";
            if (reason.Length == 0)
            {
                legs.Add(leg!);
                k++;
                continue;
            }
            // Drop the later point, except on the closing leg, where the last
            // point goes (and the leg into it is walked again).
            int at = next == 0 ? k : next;
            r.DroppedPoints.Add(new Dropped { Ns = seq[at].Ns, Ew = seq[at].Ew, Why = reason });
            seq.RemoveAt(at);
            // When seq[k] itself went, the leg into it is discarded and k steps back, so the new
            // last point is joined to the first.
            if (at == k && legs.Count > 0) { legs.RemoveAt(legs.Count - 1); k--; }
        }
        r.Points.AddRange(seq);
        r.Legs.AddRange(legs);

        // The closing leg is already in legs.
        r.Route = RouteShape.Assemble(legs, NavRouteType.Circular, o.Spacing, out double yards);
        r.Yards = yards;
        // Fewer than two route points is a failure.
        r.Ok = r.Route.Points.Count >= 2;
        if (!r.Ok) r.Error = "the joined legs came to nothing";
        return r;
    }

    // ---- Create this path --------------------------------------------------------

    /// <summary>
    /// The given points, snapped to walkable ground and checked against the
    /// portal circles, with a walk between consecutive ones (closed when
    /// <paramref name="type"/> says circular). A point with no walkable ground
    /// within <see cref="SnapUnits"/>, or inside a portal's circle, fails the build.
    /// </summary>
    public static Result Path(TilePathFinder mesh, IReadOnlyList<WorldPt> given,
        NavRouteType type, double spacing, IReadOnlyList<PortalAvoid.Spot> portals)
    {
        // Centre is the unsnapped first point, or default when none are given.
        var r = new Result { Centre = given.Count > 0 ? given[0] : default, Asked = given.Count };

        // The other mesh settings are left as they were.
        mesh.NoGaps = true;

        var snapped = new List<WorldPt>(given.Count);
        for (int i = 0; i < given.Count; i++)
        {
            // Load only the tiles round the point the snap can reach.
            var gi = given[i];
            // Point x = 1000 loads 986..1014.
            if (!mesh.LoadArea(gi.X - SnapUnits - 2, gi.Y - SnapUnits - 2,
                               gi.X + SnapUnits + 2, gi.Y + SnapUnits + 2)
                || !mesh.Snap(gi, SnapUnits, out var g, out _))
                return r.Fail($"point {i + 1} ({At(given[i])}) has no walkable ground within {SnapUnits:F0} yd " +
                    "(no navmesh there, water, or inside a wall)");
            // Here each portal's own radius R applies, not PortalKeep; a point inside a farther
            // portal's wider circle fails as well as one inside the nearest's.
            foreach (var p in portals)
            {
                double pDist = g.FlatDistance(new WorldPt(p.X, p.Y, double.NaN));
                if (pDist < p.R)
                    return r.Fail($"point {i + 1} ({At(given[i])}) is {pDist:F1} yd from the portal " +
                        $"{(p.Name.Length > 0 ? p.Name : "there")}: walking there would take it");
            }
            snapped.Add(g);
        }

        // Legs. A circular route closes: after the last point there's a leg back
        // to the first.
        int legCount = type == NavRouteType.Circular ? snapped.Count : snapped.Count - 1;
        for (int i = 0; i < legCount; i++)
        {
            int to = (i + 1) % snapped.Count;
            var leg = mesh.Walk(snapped[i], snapped[to], false, out string why);
            // A leg needs at least two points.
            if (leg == null || leg.Count < 2)
                return r.Fail($"leg {i + 1} (point {i + 1} {At(snapped[i])} to point {to + 1} {At(snapped[to])}) can't be " +
                    $"walked: {(why.Length > 0 ? why : "no path on the navmesh")}");
            // Make the leg start and end on the points themselves.
            var d = leg[0];
            // An end within 2 yd is left as it is. Otherwise the point itself is added, so
            // consecutive legs meet exactly.
            if (d.FlatDistance(snapped[i]) > 2) leg.Insert(0, snapped[i]);
            d = leg[^1];
            if (d.FlatDistance(snapped[to]) > 2) leg.Add(snapped[to]);
            r.Legs.Add(leg);
        }
        r.Points.AddRange(snapped);

        r.Route = RouteShape.Assemble(r.Legs, type, spacing, out double yards);
        r.Yards = yards;
        r.Ok = r.Route.Points.Count >= 2;
        if (!r.Ok) r.Error = "the joined legs came to nothing";
        return r;
    }

}

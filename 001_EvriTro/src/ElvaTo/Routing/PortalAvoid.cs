using DotRecast.Core.Numerics;
using DotRecast.Detour;

namespace ElvaTo.Routing;

/// <summary>
/// Portals a walk keeps out of: circles on the ground. Live portals (passable) and saved ones
/// (held) are both walked round; the walker's own destination portal is never avoided.
/// </summary>
internal sealed class PortalAvoid
{
    /// <summary>A portal's place, the radius kept clear round it, and its name.</summary>
    internal sealed class Spot
    {
        public double X, Y, R;
        public string Name = "";
    }

    private readonly List<Spot> _spots = new();

    public int Count => _spots.Count;
    public IReadOnlyList<Spot> Spots => _spots;

    /// <summary>The circles to avoid now; a spot within ownR of (ownX, ownY) is the walker's own and left out (NaN: none).</summary>
    public void Set(IReadOnlyList<Spot> passable, IReadOnlyList<Spot> held, double ownX, double ownY, double ownR)
    {
        _spots.Clear();
        foreach (var s in held.Concat(passable))
            if (double.IsNaN(ownX) || Math.Sqrt((s.X - ownX) * (s.X - ownX) + (s.Y - ownY) * (s.Y - ownY)) > ownR)
                _spots.Add(s);
    }

    /// <summary>The distance from a point to a segment, on the ground.</summary>
    public static double SegmentDistance(double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay, len = dx * dx + dy * dy;
        double t = len > 0 ? Math.Clamp(((px - ax) * dx + (py - ay) * dy) / len, 0, 1) : 0;
        double cx = ax + dx * t - px, cy = ay + dy * t - py;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    /// <summary>
    /// Reroutes each stretch that passes through a circle round it: k points on an arc just outside
    /// the circle, on whichever side is all ground with clear stretches between. A stretch that
    /// starts or ends inside a circle, or has no clear side, stays as it was.
    /// </summary>
    public List<(double X, double Y)> Bend(List<(double X, double Y)> wps, Func<double, double, bool> onGround, int k,
        Func<double, double, double, double, bool> segmentClear)
    {
        if (wps.Count < 2) return wps;
        var result = new List<(double X, double Y)> { wps[0] };
        for (int i = 1; i < wps.Count; i++)
        {
            var a = result[^1];
            var b = wps[i];
            foreach (var s in _spots)
            {
                bool endInside = Math.Sqrt((a.X - s.X) * (a.X - s.X) + (a.Y - s.Y) * (a.Y - s.Y)) < s.R
                                 || Math.Sqrt((b.X - s.X) * (b.X - s.X) + (b.Y - s.Y) * (b.Y - s.Y)) < s.R;
                if (endInside || SegmentDistance(s.X, s.Y, a.X, a.Y, b.X, b.Y) >= s.R) continue;
                if (Arc(s, a, b, k, onGround, segmentClear) is { } arc)
                {
                    result.AddRange(arc);
                    a = result[^1];
                }
            }
            result.Add(b);
        }
        return result;
    }

    private static List<(double X, double Y)>? Arc(Spot s, (double X, double Y) a, (double X, double Y) b, int k,
        Func<double, double, bool> onGround, Func<double, double, double, double, bool> segmentClear)
    {
        double r = s.R * 1.15 + 0.5;
        double from = Math.Atan2(a.Y - s.Y, a.X - s.X), to = Math.Atan2(b.Y - s.Y, b.X - s.X);
        double sweep = to - from;
        while (sweep <= -Math.PI) sweep += 2 * Math.PI;
        while (sweep > Math.PI) sweep -= 2 * Math.PI;
        // The shorter way round first, then the longer.
        foreach (double turn in new[] { sweep, sweep - Math.Sign(sweep) * 2 * Math.PI })
        {
            var pts = new List<(double X, double Y)>(k);
            for (int j = 1; j <= k; j++)
            {
                double t = from + turn * j / (k + 1);
                pts.Add((s.X + r * Math.Cos(t), s.Y + r * Math.Sin(t)));
            }
            bool ok = pts.All(p => onGround(p.X, p.Y));
            var prev = a;
            foreach (var p in pts.Append(b))
            {
                if (!ok) break;
                ok = segmentClear(prev.X, prev.Y, p.X, p.Y);
                prev = p;
            }
            if (ok) return pts;
        }
        return null;
    }
}

/// <summary>Keeps the search out of polygons inside or touching an avoided portal, except the two ends' own.</summary>
internal sealed class AvoidFilter : IDtQueryFilter
{
    private readonly DtQueryDefaultFilter _plain = new();

    public AvoidFilter(PortalAvoid portals) => Portals = portals;

    public PortalAvoid Portals { get; }
    public long AllowA, AllowB;

    public bool PassFilter(long refs, DtMeshTile tile, DtPoly poly)
    {
        if (refs == AllowA || refs == AllowB || Portals.Count == 0) return true;
        var v = tile.data.verts;
        foreach (var s in Portals.Spots)
        {
            int left = 0, right = 0;
            for (int i = 0; i < poly.vertCount; i++)
            {
                int a = poly.verts[i] * 3, b = poly.verts[(i + 1) % poly.vertCount] * 3;
                if (PortalAvoid.SegmentDistance(s.X, s.Y, v[a], v[a + 2], v[b], v[b + 2]) <= s.R) return false;
                if ((v[b] - v[a]) * (s.Y - v[a + 2]) - (v[b + 2] - v[a + 2]) * (s.X - v[a]) > 0) left++;
                else right++;
            }
            // The centre on the same side of every edge: inside the polygon.
            if (left == 0 || right == 0) return false;
        }
        return true;
    }

    public float GetCost(RcVec3f pa, RcVec3f pb, long prevRef, DtMeshTile? prevTile, DtPoly? prevPoly,
        long curRef, DtMeshTile? curTile, DtPoly? curPoly, long nextRef, DtMeshTile? nextTile, DtPoly? nextPoly)
        => _plain.GetCost(pa, pb, prevRef, prevTile, prevPoly, curRef, curTile, curPoly, nextRef, nextTile, nextPoly);
}

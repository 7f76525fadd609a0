using System;
using System.Collections.Generic;

using DotRecast.Core.Numerics;
using DotRecast.Detour;

namespace ElvaTo.Routing;

/// <summary>
/// Path queries over a baked navmesh: snapping points onto it, the polygon
/// corridor between two points, the straight path along it, and the bend
/// and wall-push passes over the resulting corners. Points go in as
/// (x, y, z) with z up and are handed to DotRecast with y as height.
/// </summary>
internal static class NavPathQuery
{
    /// <summary>
    /// The first extent tried for the start: wide enough in XY to reach past
    /// a boundary edge, tight in height so the start keeps to its own floor
    /// where levels stack close.
    /// </summary>
    public static readonly RcVec3f TightStartExtents = new RcVec3f(2.5f, 4, 2.5f);

    /// <summary>
    /// Used when the tight search above finds nothing, and for the goal.
    /// </summary>
    public static readonly RcVec3f WideExtents = new RcVec3f(8, 64, 8);

    private static readonly RcVec3f OnMeshExtents = new RcVec3f(0.5f, 24f, 0.5f);   // Y is height: a point ON the mesh reads dist=0 on its own floor
    /// <summary>
    /// Narrower horizontally than OnMeshExtents; it checks where a pushed corner lands.
    /// </summary>
    private static readonly RcVec3f PushExtents = new RcVec3f(0.3f, 24f, 0.3f);

    // The most polygons a corridor holds.
    public const int MaxPolys = 512;

    /// <summary>
    /// Corner limit on the straight path.
    /// </summary>
    public const int MaxStraightCorners = 256;

    /// <summary>
    /// How far the straight path may end from the goal, in metres, before
    /// the route counts as partial.
    /// </summary>
    public const double GoalSlackUnits = 6;

    // Reach budget for the corridor: what 'maxTiles' defaults to and the
    // ceiling it clamps to.
    public const int DefaultMaxTiles = 25;
    /// <summary>
    /// Limits count the landblocks in the window: 49 admits a 7 by 7 window, and the default 25 a 5
    /// by 5.
    /// </summary>
    public const int MaxTilesCap = 49;

    /// <summary>
    /// Interface this serves: "ElvaTo.Path", versions 1 to 3.
    /// </summary>
    public static bool ServesInterface(string iface, uint version) =>
        iface == "ElvaTo.Path" && version >= 1 && version <= 3;

    /// <summary>
    /// maxTiles clamped to <see cref="MaxTilesCap"/>; the default when none is given.
    /// </summary>
    public static int ClampMaxTiles(int maxTiles) => maxTiles > 0 ? Math.Min(maxTiles, MaxTilesCap) : DefaultMaxTiles;

    /// <summary>
    /// The landblock window around the straight start->goal bounding box:
    /// a margin of one landblock, or none when <paramref name="shrinkMargin"/>
    /// allows it and the margin would pass <paramref name="maxTiles"/>.
    /// False when even that is too many.
    /// </summary>
    public static bool TileBox(double sx, double sy, double gx, double gy,
        int maxTiles, bool shrinkMargin,
        out int minX, out int minY, out int maxX, out int maxY)
    {
        // Landblock indices are clamped to 0..255, so positions off the map count as the edge
        // landblock.
        int sxx = Lb(sx), syy = Lb(sy), gxx = Lb(gx), gyy = Lb(gy);
        // Margin 1 is tried first, margin 0 only with shrinkMargin. With the start in (10,10) and
        // the goal in (14,12), margin 1 spans 7 by 5 = 35 tiles, over 25; margin 0 spans 5 by 3 =
        // 15.
        for (int margin = 1; margin >= (shrinkMargin ? 0 : 1); margin--)
        {
            // Clamped at the map edge, so a window there is smaller than the margin suggests and
            // more often fits.
            minX = Math.Max(0, Math.Min(sxx, gxx) - margin);
            maxX = Math.Min(255, Math.Max(sxx, gxx) + margin);
            minY = Math.Max(0, Math.Min(syy, gyy) - margin);
            maxY = Math.Min(255, Math.Max(syy, gyy) + margin);
            if ((maxX - minX + 1) * (maxY - minY + 1) <= maxTiles) return true;
        }
        minX = minY = maxX = maxY = 0;
        return false;
    }

    /// <summary>
    /// 192 is NavMeshView.TileSize.
    /// </summary>
    private static int Lb(double world) => (int)Math.Clamp(Math.Floor(world / 192), 0, 255);

    /// <summary>
    /// The nearest polygon to the start: the tight extent first, then the wide one.
    /// </summary>
    public static long SnapStart(DtNavMeshQuery q, RcVec3f p, IDtQueryFilter filter, out RcVec3f pt)
    {
        long r;
        // p comes in DotRecast order, height second.
        q.FindNearestPoly(p, TightStartExtents, filter, out r, out pt, out _);
        if (r == 0)
        {
            q.FindNearestPoly(p, WideExtents, filter, out r, out pt, out _);
        }
        return r;
    }

    // The corridor under the first filter; when that doesn't reach the goal
    // and fallback is set, again under the plain one.
    public static int Corridor(DtNavMeshQuery q, long sRef, long gRef,
        RcVec3f sPt, RcVec3f gPt, IDtQueryFilter first, IDtQueryFilter plain,
        bool fallback, Span<long> polys, out bool fellBack,
        out DtStatus status)
    {
        fellBack = false;
        int n;
        status = q.FindPath(sRef, gRef, sPt, gPt, first, polys, out n, polys.Length);
        // The corridor reaches the goal only when its last polygon is the goal's; an empty one
        // never does.
        if ((n == 0 || polys[n - 1] != gRef) && fallback)
        {
            status = q.FindPath(sRef, gRef, sPt, gPt, plain, polys, out n, polys.Length);
            // Set once the retry runs, whether or not it reaches the goal.
            fellBack = true;
        }
        return n;
    }

    /// <summary>
    /// True when (x, y) at height z is ON the navigation mesh: a tight
    /// nearest-polygon query - Y is height, so this accepts any floor at
    /// that spot and nothing wider.
    /// </summary>
    public static bool OnMesh(DtNavMeshQuery q, IDtQueryFilter filter, double x, double y, float z)
    {
        // Height goes second for DotRecast. Off the mesh, the nearest point is clamped onto a
        // polygon and its horizontal position moves. Staying within 0.05 of the query means the
        // point lies over a polygon.
        q.FindNearestPoly(new RcVec3f((float)x, z, (float)y), OnMeshExtents, filter, out var r, out var pt, out _);
        return r != 0 && Math.Abs(pt.X - x) < 0.05 && Math.Abs(pt.Z - y) < 0.05;
    }

    /// <summary>
    /// Bends the corners round the portals to avoid while keeping to the
    /// ground: a point counts when it is on the mesh, a segment when every
    /// metre along it is.
    /// </summary>
    public static List<(double X, double Y)> BendRoundPortals(DtNavMeshQuery q, PortalAvoid portals,
        List<(double X, double Y)> wps, IDtQueryFilter filter, Func<double, double, float> zAt)
    {
        bool OnGround(double x, double y) => OnMesh(q, filter, x, y, zAt(x, y));

        bool SegmentOnGround(double ax, double ay, double bx, double by)
        {
            double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Roughly one sample per metre, ends excluded: a 3.2 m segment gives 4 steps and
            // samples at a quarter, a half and three quarters.
            int steps = Math.Max(1, (int)Math.Ceiling(len));
            for (int i = 1; i < steps; i++)
                if (!OnGround(ax + (bx - ax) * i / steps, ay + (by - ay) * i / steps)) return false;
            return true;
        }

        return portals.Bend(wps, OnGround, 12, SegmentOnGround);
    }

    /// <summary>
    /// Moves each inner corner out by <paramref name="clearance"/> along the
    /// outward bisector of its two legs, where the moved point is still on
    /// the mesh. Returns how many corners moved.
    /// </summary>
    public static int PushFromWalls(DtNavMeshQuery q, List<(double X, double Y)> wps,
        double clearance, IDtQueryFilter filter, Func<double, double, float> zAt)
    {
        // Needs at least one inner corner; the two ends never move.
        if (clearance <= 0 || wps.Count <= 2)
        {
            return 0;
        }
        int moved = 0;
        for (int v = 1; v < wps.Count - 1; v++)
        {
            (double px, double py) = wps[v];
            (double ax, double ay) = wps[v - 1];
            (double bx, double by) = wps[v + 1];

            double ux = ax - px, uy = ay - py;
            double ul = Math.Sqrt(ux * ux + uy * uy);
            double wx = bx - px, wy = by - py;
            double wl = Math.Sqrt(wx * wx + wy * wy);
            if (ul < .5 || wl < .5) continue;               // legs too short to take a direction from

            // The unit vectors towards both neighbours add up to point into the turn; negated,
            // they point out of it. Legs along +x and +y give (-1, -1) before dividing by jl.
            double jx = -(ux / ul + wx / wl), jy = -(uy / ul + wy / wl);
            double jl = Math.Sqrt(jx * jx + jy * jy);
            if (jl < .05) continue;                          // straight through, nothing to push out of
            (double cx, double cy) = (px + jx / jl * clearance, py + jy / jl * clearance);
            q.FindNearestPoly(new RcVec3f((float)cx, zAt(cx, cy), (float)cy), PushExtents, filter,
                out long pr, out var pt, out _);
            if (pr == 0) continue;                           // off the ground there
            if (Math.Abs(pt.X - cx) >= .05 || Math.Abs(pt.Z - cy) >= .05) continue; // or past it
            // Moved in place, so the next corner's leg back is measured from this moved point.
            wps[v] = (cx, cy);
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// The whole pipeline: snap both ends, corridor (round the portals when
    /// asked), straight path, bend, push, then the corners with their heights.
    /// Flags: 1 bend round the portals, 2 push from walls, 4 accept a partial
    /// or truncated route. Returns 1 ok, 2 partial, 0 no way, -1 no navmesh
    /// under an end.
    /// </summary>
    public static int FindPathEx(DtNavMeshQuery q,
        double sx, double sy, double sz, double gx, double gy, double gz,
        int flags, int maxCorners, AvoidFilter? portals, double wallClearance,
        PathExResult r)
    {
        r.Reset();
        var plain = new DtQueryDefaultFilter();
        // DotRecast order, with height in the middle.
        long sr = SnapStart(q, new RcVec3f((float)sx, (float)sz, (float)sy), plain, out var sp);
        if (sr == 0) return r.Fail(-1, "no navmesh at the start");
        // The goal is snapped with the wide extent straight away.
        q.FindNearestPoly(new RcVec3f((float)gx, (float)gz, (float)gy),
            NavPathQuery.WideExtents, plain, out long gr, out var gp, out _);
        if (gr == 0) return r.Fail(-1, "no navmesh at the goal");

        bool bend = (flags & 1) != 0 && portals != null && portals.Portals.Count > 0;
        if (bend) { portals!.AllowA = sr; portals.AllowB = gr; }
        r.Portals = bend ? portals!.Portals.Count : 0;

        var polys = new long[NavPathQuery.MaxPolys];
        var filter = !bend ? plain : (IDtQueryFilter)portals!;
        // The plain retry happens only when bending, since only then does the first filter differ
        // from the plain one.
        int n = NavPathQuery.Corridor(q, sr, gr, sp, gp, filter, plain, bend,
            polys, out bool fellBack, out var s);
        r.Polys = n; r.FellBack = fellBack;
        if (s.Failed() || n == 0) return r.Fail(0, "no way on the navmesh");

        // Partial when the search reports it or when the corridor stops short of the goal polygon.
        bool partial = s.IsPartial() || polys[n - 1] != gr;
        var straight = new DtStraightPath[NavPathQuery.MaxStraightCorners];
        var ss = q.FindStraightPath(sp, gp, polys.AsSpan(0, n), n, straight, out int sc,
            NavPathQuery.MaxStraightCorners, 0);
        if (ss.Failed() || sc < 1) return r.Fail(0, "no straight path");
        // Set when the straight path had more corners than MaxStraightCorners.
        r.Truncated = ss.Has(DtStatus.DT_BUFFER_TOO_SMALL);
        // The straight path's last corner may stop short of the goal; too far
        // and the route is partial.
        var endPos = straight[sc - 1].pos;
        // Ground distance only: X and Z are the ground plane.
        double ed = Math.Sqrt((endPos.X - gp.X) * (endPos.X - gp.X) + (endPos.Z - gp.Z) * (endPos.Z - gp.Z));
        if (ed > NavPathQuery.GoalSlackUnits) partial = true;
        if (partial && (flags & 4) == 0)
            return r.Fail(0, r.Truncated ? "more corners than it plans" : "the goal can't be reached");

        var wps = new List<(double X, double Y)>(sc + 4);
        // At least two entries, so a single-corner path still has a start and an end.
        var spXs = new double[Math.Max(sc, 2)]; var spYs = new double[spXs.Length]; var spZs = new double[spXs.Length];
        for (int i = 0; i < sc; i++) { wps.Add((straight[i].pos.X, straight[i].pos.Z)); spXs[i] = straight[i].pos.X; spYs[i] = straight[i].pos.Z; spZs[i] = straight[i].pos.Y; }
        if (sc == 1) { wps.Add(wps[0]); spXs[1] = spXs[0]; spYs[1] = spYs[0]; spZs[1] = spZs[0]; }

        // Height guess for a ground point: that of the horizontally nearest straight-path corner.
        Func<double,double,float> zAt = (x, y) => {
            int j = 0; double best = double.MaxValue;   // the nearest straight-path corner's height
            for (int i = 0; i < spXs.Length; i++) { double d = (spXs[i]-x)*(spXs[i]-x) + (spYs[i]-y)*(spYs[i]-y); if (d < best) { best = d; j = i; } }
            return (float)spZs[j];
        };
        // Bend and push query the mesh under the plain filter.
        if (bend)
        {
            int before = wps.Count;
            wps = NavPathQuery.BendRoundPortals(q, portals!.Portals, wps, plain, zAt);
            r.Bent = wps.Count - before;
        }
        if ((flags & 2) != 0)
        {
            r.Pushed = NavPathQuery.PushFromWalls(q, wps, wallClearance, plain, zAt);
        }
        // maxCorners below 2 counts as 2, which keeps a start and an end.
        int reach = Math.Max(2, maxCorners);
        if (wps.Count > reach)
        {
            if ((flags & 4) == 0)
                return r.Fail(0, $"{wps.Count} corners, room for {reach}");
            // The tail is cut, so the last corner kept falls short of the goal, and EndDistance
            // shows by how much.
            wps.RemoveRange(reach, wps.Count - reach);
            partial = true;
            r.Truncated = true;
        }

        foreach (var (x, y) in wps)
        {
            double z = double.NaN;
            // Only corners left untouched by bend and push match exactly and keep their
            // straight-path height; the rest ask the mesh.
            for (int i = 0; i < spXs.Length && double.IsNaN(z); i++)
                if (spXs[i] == x && spYs[i] == y) z = spZs[i];
            if (double.IsNaN(z)) z = NavPathQuery.HeightAt(q, plain, x, y, zAt(x, y));
            r.Corners.Add((x, y, z));
            if (r.Corners.Count > 1)
            {
                var a = r.Corners[^2];
                // Length is measured in 3D, height included.
                r.Length += Math.Sqrt((x - a.X) * (x - a.X) + (y - a.Y) * (y - a.Y) + (z - a.Z) * (z - a.Z));
            }
        }
        // Never empty here: wps holds at least two corners.
        var last = r.Corners[^1];
        // Measured against the goal as asked, not its snapped point.
        r.EndDistance = Math.Sqrt((gx - last.X) * (gx - last.X) + (gy - last.Y) * (gy - last.Y) + (gz - last.Z) * (gz - last.Z));
        r.Partial = partial;
        r.Code = partial ? 2 : 1;
        return r.Code;
    }

    /// <summary>
    /// The nearest on-mesh height at (<paramref name="x"/>, <paramref name="y"/>), or
    /// <paramref name="zGuess"/> when the mesh isn't there.
    /// </summary>
    private static double HeightAt(DtNavMeshQuery q, IDtQueryFilter filter, double x, double y, float zGuess)
    {
        q.FindNearestPoly(new RcVec3f((float)x, zGuess, (float)y), OnMeshExtents, filter,
            out var r, out var pt, out _);
        return r != 0 ? pt.Y : zGuess;
    }
}

/// <summary>What FindPathEx produced, for a caller surface to answer with. Reused across calls.</summary>
internal sealed class PathExResult
{
    /// <summary>
    /// 1 ok, 2 partial or truncated, 0 no way, -1 no navmesh under an end.
    /// </summary>
    public int Code;

    /// <summary>X and Y across the ground, Z the height.</summary>
    public readonly List<(double X, double Y, double Z)> Corners = new();

    public double Length, EndDistance;
    public bool Partial, Truncated, FellBack;
    public int Polys, Portals, Bent, Pushed;
    public string Note = "";

    public void Reset()
    { Code = 0; Corners.Clear(); Length = EndDistance = 0; Partial = Truncated = FellBack = false;
      Polys = Portals = Bent = Pushed = 0; Note = ""; }

    /// <summary>
    /// Only the route is cleared; the counts and flags gathered so far are kept.
    /// </summary>
    public int Fail(int code, string note)
    { Corners.Clear(); Length = EndDistance = 0; Partial = false; Code = code; Note = note; return code; }
}

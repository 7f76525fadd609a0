using System;
using System.Collections.Generic;
using System.IO;
using DotRecast.Core.Numerics;
using DotRecast.Detour;
using DotRecast.Detour.Io;
using EvriTro.Plugin.ElvaTo;

namespace ElvaTo.Routing;

/// <summary>
/// Walks between two points on the navmesh tiles (nav_XXXX.tile in the navdata folder),
/// loading the tiles a stretch needs as it goes and keeping the path off portals and walls.
/// </summary>
internal sealed class TilePathFinder {
    /// <summary>
    /// Loaded tiles are kept one under this cap: LoadBox drops tiles it doesn't need once the
    /// loaded plus wanted count would pass 63.
    /// </summary>
    const int MaxTiles = 64;
    /// <summary>
    /// Without a route graph, Walk refuses when the tile rectangle between the ends is bigger than
    /// this; 5 by 4 tiles is 20.
    /// </summary>
    const int MaxDirectTiles = 16;
    /// <summary>
    /// Horizontal reach of the first ground probe; the retries on rings use 4.
    /// </summary>
    const float ProbeReach = 40f;

    readonly string _dir;
    readonly NavGraph _graph;
    readonly IReadOnlyList<PortalAvoid.Spot> _portals;
    readonly IReadOnlyList<PortalAvoid.Spot> _live;
    /// <summary>
    /// Given with the destination to the avoidance, on the last leg only and only when Walk is
    /// asked for its own portal.
    /// </summary>
    const double OwnPortalUnits = 15;
    const double AvoidNearUnits = 300;                       // portals further than this can't be in the way
    readonly DtNavMesh _nav;
    DtNavMeshQuery _query;
    readonly HashSet<uint> _loaded = new();
    readonly HashSet<uint> _bad = new();
    readonly PortalAvoid _avoid = new();
    readonly AvoidFilter _filter;
    readonly AreaFilter _area;
    readonly DtQueryDefaultFilter _plain = new();
    string _pieceNote = "";                                  // what a failed Piece() says went wrong

    public int TilesRead { get; private set; }

    /// <summary>
    /// Refuse a path that crosses an avoided portal rather than walk through it.
    /// </summary>
    public bool StrictPortals { get; set; }

    /// <summary>
    /// Fail the walk rather than fill a stretch the navmesh doesn't join with a straight line.
    /// </summary>
    public bool NoGaps { get; set; }

    /// <summary>
    /// Keep interior waypoints this far from walls, where there is room for it.
    /// </summary>
    public double WallClearance { get; set; }

    /// <summary>
    /// An area to keep the path out of, wherever there is a way round it.
    /// </summary>
    public Func<double, double, bool>? AvoidArea { get; set; }

    public TilePathFinder(string navDataDir, NavGraph graph,
                          IReadOnlyList<PortalAvoid.Spot> portals,
                          IReadOnlyList<PortalAvoid.Spot>? livePortals = null) {
        _dir = navDataDir;
        _graph = graph;
        _portals = portals ?? Array.Empty<PortalAvoid.Spot>();
        _live = livePortals ?? Array.Empty<PortalAvoid.Spot>();
        _nav = new DtNavMesh();
        // The 192 tile size is also written out in TileSpan and LoadBox, and they must agree.
        var p = new DtNavMeshParams {
            orig = new RcVec3f(0, 0, 0),
            tileWidth = 192f,
            tileHeight = 192f,
            maxTiles = MaxTiles,
            maxPolys = 1 << 16,
        };
        // The 6 must match the one passed to DtMeshDataReader.Read in LoadBox.
        _nav.Init(ref p, 6);
        // LoadBox replaces this whenever a tile is added or removed, so _query is read after
        // LoadBox, not before.
        _query = new DtNavMeshQuery(_nav);
        _filter = new AvoidFilter(_avoid);
        _area = new AreaFilter(_filter);
    }

    /// <summary>
    /// Points that walk from → to, ground included. Null when there is no way: put that down and fall back.
    /// With a route graph both ends are probed onto the navmesh and the way runs through the graph's
    /// portals between them; without one only a short distance is planned directly.
    /// </summary>
    public List<WorldPt>? Walk(WorldPt from, WorldPt to, bool ownPortal, out string note) {
        note = "";
        var stops = new List<WorldPt> { from };
        if (_graph != null) {
            var startProbe = GroundProbe(from);
            var endProbe = GroundProbe(to);
            if (startProbe == null || endProbe == null) {
                note = "no navmesh at its " + (startProbe == null ? "start" : "end");
                return null;
            }
            // Probe points are navmesh vectors, with Pt.Y the height and Pt.Z the second ground
            // coordinate, hence the swaps into WorldPt below.
            var crossings = _graph.FindRoute(startProbe.Region, startProbe.Pt.X, startProbe.Pt.Z,
                endProbe.Region, endProbe.Pt.X, endProbe.Pt.Z, out _, out _, 2000000, null, null);
            if (crossings == null) {
                note = "no way over land on the navmesh";
                return null;
            }
            // Both ends move onto their probed ground points, so every leg starts and ends on the
            // mesh.
            stops[0] = new WorldPt(startProbe.Pt.X, startProbe.Pt.Z, startProbe.Pt.Y);
            from = stops[0];
            to = new WorldPt(endProbe.Pt.X, endProbe.Pt.Z, endProbe.Pt.Y);
            foreach (var c in crossings) {
                // Same swap: the graph's portal gives the height in the middle.
                var (px, py, pz) = _graph.Portal(c);
                stops.Add(new WorldPt(px, pz, py));
            }
        } else if (TileSpan(from, to) > MaxDirectTiles) {
            note = "too far to plan without the route graph (navgraph.bin)";
            return null;
        }
        stops.Add(to);

        // Each leg begins with the point the previous one ended on, so its first point is skipped
        // below.
        var path = new List<WorldPt> { from };
        int gaps = 0;
        for (int i = 0; i + 1 < stops.Count; i++) {
            bool lastLeg = i + 2 == stops.Count;
            // Only the final leg, whose end is the destination, is told about the walker's own
            // portal.
            var leg = Piece(stops[i], stops[i + 1], lastLeg && ownPortal ? stops[i + 1] : null);
            if (leg == null && NoGaps) {
                note = "no navmesh path from " + NavCoords.Fmt(stops[i].Ns, stops[i].Ew)
                     + " to " + NavCoords.Fmt(stops[i + 1].Ns, stops[i + 1].Ew)
                     + (_pieceNote.Length > 0 ? ": " + _pieceNote : "");
                return null;
            }
            // Without NoGaps, an unjoined stretch becomes a straight two-point segment and is
            // counted for the note.
            if (leg == null) {
                gaps++;
                leg = new List<WorldPt> { stops[i], stops[i + 1] };
            }
            for (int k = 1; k < leg.Count; k++) path.Add(leg[k]);
        }
        if (gaps > 0) note = $"{gaps} gap(s) in the navmesh, straight lines there";
        return path;
    }

    /// <summary>The navmesh one end's probe reaches, or one found on rings around it.</summary>
    NavCoarse.Probe? GroundProbe(WorldPt p) {
        var g = _graph;
        var probe = NavCoarse.ProbeFile(g, _dir, p.X, p.H, p.Y, ProbeReach);
        // A probe that lands on nothing, or on a fragment too small to walk, is retried on rings
        // around the point before giving up.
        if (probe != null && !Tiny(probe.Region)) return probe;
        // Rings at 6, 12 and so on up to 36 units, each with 8 headings 45° apart: up to 48 probes
        // of reach 4, nearest ring first.
        for (var r = 6.0; r <= 36.0; r += 6.0)
            for (var k = 0; k < 8; k++) {
                var a = k * Math.PI / 4;
                var alt = NavCoarse.ProbeFile(g, _dir,
                    p.X + Math.Cos(a) * r, p.H, p.Y + Math.Sin(a) * r, 4f);
                if (alt != null && !Tiny(alt.Region)) return alt;
            }
        // If nothing better is found, the first probe is returned, even when it is null or a tiny
        // fragment.
        return probe;
    }

    /// <summary>
    /// A mesh fragment too small to be a walkable spot.
    /// </summary>
    bool Tiny(int region) {
        // A negative component never counts as tiny; any other component counts as tiny below a
        // size of 8.
        var c = _graph.Component(region);
        return c >= 0 && _graph.ComponentSize(c) < 8;
    }

    /// <summary>How many tiles a rectangle between two points covers.</summary>
    static int TileSpan(WorldPt a, WorldPt b) {
        // Floor, not truncation, so negative coordinates fall in tile -1. Points (100,100) and
        // (500,300) span tiles 0..2 by 0..1, which gives 6.
        var ax = (int)Math.Floor(a.X / 192.0); var ay = (int)Math.Floor(a.Y / 192.0);
        var bx = (int)Math.Floor(b.X / 192.0); var by = (int)Math.Floor(b.Y / 192.0);
        return (Math.Abs(ax - bx) + 1) * (Math.Abs(ay - by) + 1);
    }

    /// <summary>One stretch of path along the navmesh, ground included, no portal involvement of its own.</summary>
    List<WorldPt>? Piece(WorldPt a, WorldPt b, WorldPt? own) {
        // Reset here so a reason left by an earlier stretch is never reported.
        _pieceNote = "";
        if (!LoadBox(a, b)) { _pieceNote = "no navmesh tiles there"; return null; }
        // Narrow across (8) but tall (600), so an end with unknown height, taken as 0, still finds
        // ground well above or below.
        var half = new RcVec3f(8, 600, 8);
        var start = new RcVec3f((float)a.X, double.IsNaN(a.H) ? 0f : (float)a.H, (float)a.Y);
        var end = new RcVec3f((float)b.X, double.IsNaN(b.H) ? 0f : (float)b.H, (float)b.Y);
        // The ends are found with the plain filter, so the avoidance never takes away a stretch's
        // start or end polygon.
        _query.FindNearestPoly(start, half, _plain, out var s, out var sp, out _);
        _query.FindNearestPoly(end, half, _plain, out var e, out var ep, out _);
        if (s == 0 || e == 0) { _pieceNote = "no walkable ground at its " + (s == 0 ? "start" : "end"); return null; }

        // Portals near the stretch: the saved ones and the ones seen this session.
        var held = new List<PortalAvoid.Spot>();
        var passable = new List<PortalAvoid.Spot>();
        // Only portals within 300 units of the stretch's bounding box are given to the avoidance.
        var minX = Math.Min(a.X, b.X) - AvoidNearUnits; var maxX = Math.Max(a.X, b.X) + AvoidNearUnits;
        var minY = Math.Min(a.Y, b.Y) - AvoidNearUnits; var maxY = Math.Max(a.Y, b.Y) + AvoidNearUnits;
        // Saved portals go in as held, and this session's portals as passable.
        foreach (var spot in _portals) if (spot.X >= minX && spot.X <= maxX && spot.Y >= minY && spot.Y <= maxY) held.Add(spot);
        foreach (var spot in _live) if (spot.X >= minX && spot.X <= maxX && spot.Y >= minY && spot.Y <= maxY) passable.Add(spot);
        if (own is { } o) _avoid.Set(passable, held, o.X, o.Y, OwnPortalUnits);
        else _avoid.Set(passable, held, double.NaN, double.NaN, 0);
        _filter.AllowA = s; _filter.AllowB = e;
        const int MaxPolys = 1024;
        // Room for 1024 polygons. A corridor that doesn't finish on e counts as no path.
        var route = new Span<long>(new long[MaxPolys]);

        int n = 0;
        if (AvoidArea != null) {
            // Keep the path out of the area first; without a way round it, fall back below.
            _area.Inside = AvoidArea; _area.AllowA = s; _area.AllowB = e;
            _query.FindPath(s, e, sp, ep, _area, route, out n, MaxPolys);
            // A partial path, one that stops short of the end polygon, counts as none here.
            if (n == 0 || route[n - 1] != e) n = 0;
        }
        // This is also the only search when no area is set, or when the area search found no full
        // way.
        if (n == 0) _query.FindPath(s, e, sp, ep, _filter, route, out n, MaxPolys);
        if (!(n > 0 && route[n - 1] == e))
            // No way round the portals: ask the navmesh without them. With StrictPortals a way
            // that only exists through them is refused.
            if (_avoid.Count > 0) {
                // Only tried when portals were in play; with none, the failed search above stands.
                _query.FindPath(s, e, sp, ep, _plain, route, out n, MaxPolys);
                // Without StrictPortals, this plain path through the portals is used as it is.
                if (StrictPortals && n > 0 && route[n - 1] == e) {
                    _pieceNote = "no way round " + PortalsNamed(_avoid.Spots);
                    return null;
                }
            }
        if (!(n > 0 && route[n - 1] == e)) { _pieceNote = "the navmesh doesn't join them (water, a cliff or a wall between)"; return null; }

        // At most 256 corner points per stretch.
        var straight = new Span<DtStraightPath>(new DtStraightPath[256]);
        _query.FindStraightPath(sp, ep, route[..n], n, straight, out var sc, 256, 0);
        if (sc < 2) { _pieceNote = "no straight path along the navmesh"; return null; }
        var wps = new List<(double x, double y)>(sc);
        var heights = new List<double>(sc);
        for (int i = 0; i < sc; i++) { wps.Add((straight[i].pos.X, straight[i].pos.Z)); heights.Add(straight[i].pos.Y); }

        // True only where the mesh point found lies within 0.05 of the point asked, so the point
        // itself is on a polygon and not merely near one.
        bool OnMesh(double x, double y) {
            _query.FindNearestPoly(new RcVec3f((float)x, start.Y, (float)y), new RcVec3f(.5f, 600f, .5f), _plain, out var poly, out var pt, out _);
            return poly != 0 && Math.Abs(pt.X - x) < .05 && Math.Abs(pt.Z - y) < .05;
        }
        bool Clear(double ax, double ay, double bx, double by) {
            double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Samples about once per unit, with the ends left out: a length of 3.4 gives 4 steps
            // and checks at 1/4, 2/4 and 3/4.
            int steps = Math.Max(1, (int)Math.Ceiling(len));
            for (int k = 1; k < steps; k++)
                if (!OnMesh(ax + (bx - ax) * k / steps, ay + (by - ay) * k / steps)) return false;
            return true;
        }

        // Skipped when no portals are near, which keeps the recorded heights.
        if (_avoid.Count > 0)
            // Bent round the portals: a candidate counts only where it is on the navmesh itself.
            wps = _avoid.Bend(wps, OnMesh, 12, Clear);
        // A bend's points are not the recorded polygon heights.
        if (wps.Count != sc) heights = null;

        // Detour's straight-path runs along polygon edges, so keep the walk off the walls by
        // WallClearance where there is room.
        if (WallClearance > 0 && wps.Count > 2) {
            // Pushed on a copy so the unpushed points remain when the push would run through a
            // portal.
            var pushed = new List<(double x, double y)>(wps);
            PushFromWalls(pushed, heights, start.Y);
            if (!StrictPortals || Crosses(pushed) < 0) wps = pushed;
        }
        // After the push, since it can move a waypoint.
        int x2 = StrictPortals ? Crosses(wps) : -1;
        if (x2 >= 0) {
            var nm = _avoid.Spots[x2].Name;
            _pieceNote = "it would cross " + (nm.Length > 0 ? "the portal " + nm : "a portal");
            return null;
        }
        var list = new List<WorldPt>(wps.Count);
        // The head keeps the stretch's own start point. Its height comes from the straight path,
        // else from a, else from the start polygon.
        var head = a; head.H = heights != null ? heights[0] : double.IsNaN(a.H) ? sp.Y : a.H; list.Add(head);
        for (int i = 1; i < wps.Count; i++) list.Add(new WorldPt(wps[i].x, wps[i].y, heights != null ? heights[i] : double.NaN));
        // After a bend, interior heights stay NaN and only the end takes the end polygon's height.
        if (heights == null) { var last = list[list.Count - 1]; last.H = ep.Y; list[list.Count - 1] = last; }
        return list;
    }

    /// <summary>The portals the avoidance saw, by name: one name, two, or a count of them.</summary>
    static string PortalsNamed(IReadOnlyList<PortalAvoid.Spot> spots) {
        var names = new List<string>();
        foreach (var s in spots) if (s.Name.Length > 0 && !names.Contains(s.Name)) names.Add(s.Name);
        // Names are deduplicated but the count is of spots: spots named A, A, B give "the portals
        // A and B", and 4 unnamed spots give "4 portals".
        return names.Count == 0 ? spots.Count == 1 ? "a portal" : $"{spots.Count} portals"
            : names.Count > 2 ? $"{spots.Count} portals ({names[0]}, {names[1]}, ...)"
            : names.Count == 1 ? "the portal " + names[0] : "the portals " + names[0] + " and " + names[1];
    }

    /// <summary>The first avoided portal the waypoint path passes through, or -1.</summary>
    int Crosses(IReadOnlyList<(double x, double y)> pts) {
        var spots = _avoid.Spots;
        if (pts.Count == 0) return -1;
        // Portals are checked in list order, so the index is the first crossed portal in that
        // order, not the first along the path.
        for (int k = 0; k < spots.Count; k++) {
            var sp = spots[k];
            double d0 = Math.Sqrt((pts[0].x - sp.X) * (pts[0].x - sp.X) + (pts[0].y - sp.Y) * (pts[0].y - sp.Y));
            if (d0 < sp.R) continue;   // a path starting inside the portal's radius is not a crossing
            for (int i = 1; i < pts.Count; i++)
                // 0.05 of slack: a corner just touching the radius is not a crossing
                if (PortalAvoid.SegmentDistance(sp.X, sp.Y, pts[i - 1].x, pts[i - 1].y, pts[i].x, pts[i].y) < sp.R - 0.05) return k;
        }
        return -1;
    }

    /// <summary>Move interior waypoints off walls, but only where there is space for it.</summary>
    void PushFromWalls(List<(double x, double y)> wps, List<double>? heights, float startH) {
        // Endpoints never move. Points are moved in place, so each waypoint is measured from its
        // already-pushed predecessor.
        for (int i = 1; i < wps.Count - 1; i++) {
            double x = wps[i].x, y = wps[i].y;
            double ax = wps[i - 1].x - x, ay = wps[i - 1].y - y;
            double la = Math.Sqrt(ax * ax + ay * ay);
            double bx = wps[i + 1].x - x, by = wps[i + 1].y - y;
            double lb = Math.Sqrt(bx * bx + by * by);
            // Neighbours closer than 0.5 give no reliable direction.
            if (la < .5 || lb < .5) continue;
            // The negated sum of the unit vectors toward both neighbours points out of the corner:
            // neighbours at (-1,0) and (0,1) give (1,-1), which is then normalised and scaled by
            // WallClearance.
            double nx = -(ax / la + bx / lb), ny = -(ay / la + by / lb);
            double nl = Math.Sqrt(nx * nx + ny * ny);
            // A near-straight run, with neighbours almost opposite, has no corner to push out of.
            if (nl < .05) continue;
            double qx = x + nx / nl * WallClearance, qy = y + ny / nl * WallClearance;
            // Only where the pushed point is still on the navmesh, probed at the waypoint's own height.
            float wy = heights != null && i < heights.Count ? (float)heights[i] : startH;
            // A vertical reach of 24, far tighter than elsewhere, so the pushed point must be on
            // ground near this waypoint's level.
            _query.FindNearestPoly(new RcVec3f((float)qx, wy, (float)qy), new RcVec3f(.3f, 24f, .3f), _plain,
                out var pp, out var pt, out _);
            if (pp != 0 && Math.Abs(pt.X - qx) < .05 && Math.Abs(pt.Z - qy) < .05) wps[i] = (qx, qy);
        }
    }

    /// <summary>
    /// LoadBox refuses boxes over 32 tiles, so a larger area returns false.
    /// </summary>
    public bool LoadArea(double minX, double minY, double maxX, double maxY) =>
        LoadBox(new WorldPt(minX, minY, double.NaN), new WorldPt(maxX, maxY, double.NaN));

    /// <summary>The navmesh point under a point, and the polygon it is on.</summary>
    public bool Snap(WorldPt p, double reach, out WorldPt ground, out long poly) {
        ground = p;
        var c = new RcVec3f((float)p.X, double.IsNaN(p.H) ? 0f : (float)p.H, (float)p.Y);
        // The search box is square. The flat-distance check below trims it to a circle, so reach 5
        // rejects a point 5 across and 5 along (about 7.07 away).
        _query.FindNearestPoly(c, new RcVec3f((float)reach, 600f, (float)reach), _plain,
            out poly, out var n, out _);
        if (poly == 0) return false;
        ground = new WorldPt(n.X, n.Z, n.Y);
        // poly is cleared so a failed snap never hands back a polygon.
        if (ground.FlatDistance(p) > reach) { poly = 0; return false; }
        return true;
    }

    /// <summary>How far a point is from the navmesh's own walls, up to max.</summary>
    public double WallDistance(WorldPt ground, long poly, double max) {
        var s = _query.FindDistanceToWall(poly, new RcVec3f((float)ground.X, (float)ground.H, (float)ground.Y),
            (float)max, _plain, out var d, out _, out _);
        // A failed query reads as 0, the same as touching a wall.
        return s.Failed() ? 0 : Math.Min(d, max);
    }

    /// <summary>Points that walk from → to along the navmesh, ground included. Null when there is no walkable way.</summary>
    public List<WorldPt>? Leg(WorldPt from, WorldPt to, out string note) {
        // No own portal, and the stretch's failure reason goes out as the note.
        var p = Piece(from, to, null);
        note = p == null ? _pieceNote : "";
        return p;
    }

    /// <summary>
    /// Load the tiles overlapping the box, dropping tiles the box doesn't need while over the cap.
    /// </summary>
    bool LoadBox(WorldPt a, WorldPt b) {
        int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / 192.0), x1 = (int)Math.Floor(Math.Max(a.X, b.X) / 192.0);
        int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / 192.0), y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / 192.0);
        // A point within a unit of a tile's edge takes the tile across it too.
        if (a.X - x0 * 192.0 < 1.0 || b.X - x0 * 192.0 < 1.0) x0--;
        if ((x1 + 1) * 192.0 - Math.Max(a.X, b.X) < 1.0) x1++;
        if (a.Y - y0 * 192.0 < 1.0 || b.Y - y0 * 192.0 < 1.0) y0--;
        if ((y1 + 1) * 192.0 - Math.Max(a.Y, b.Y) < 1.0) y1++;
        // Indices are kept to 0..255 because the key packs each one into 8 bits.
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
        x1 = Math.Min(255, x1); y1 = Math.Min(255, y1);
        int span = (x1 - x0 + 1) * (y1 - y0 + 1);
        // Over 32 tiles is refused without loading or dropping anything.
        if (span > 32) return false;
        var wanted = new HashSet<uint>();
        for (int tx = x0; tx <= x1; tx++)
            for (int ty = y0; ty <= y1; ty++)
                wanted.Add((uint)(tx << 8 | ty));
        bool dirty = false;
        // Once the cap would be passed, every loaded tile this box doesn't need is dropped, not
        // just enough to make room.
        if (_loaded.Count + span > MaxTiles - 1)
            foreach (var t in new List<uint>(_loaded))
                if (!wanted.Contains(t)) {
                    long r = _nav.GetTileRefAt((int)t >> 8, (int)t & 255, 0);
                    if (r != 0) _nav.RemoveTile(r);
                    _loaded.Remove(t);
                    dirty = true;
                }
        bool any = false;
        foreach (var t in wanted) {
            if (_loaded.Contains(t)) { any = true; continue; }
            // A tile once missing, unreadable or rejected is never tried again for the life of
            // this finder.
            if (_bad.Contains(t)) continue;
            var f = System.IO.Path.Combine(_dir, $"nav_{t:X4}.tile");
            if (!System.IO.File.Exists(f)) { _bad.Add(t); continue; }
            try {
                DtMeshData data;
                using (var fs = File.OpenRead(f))
                using (var br = new BinaryReader(fs)) data = new DtMeshDataReader().Read(br, 6);
                // Counts file reads, including tiles that AddTile then rejects.
                ++TilesRead;
                if (_nav.AddTile(data, 0, 0, out _).Failed()) { _bad.Add(t); continue; }
                _loaded.Add(t); any = true; dirty = true;
            } catch { _bad.Add(t); }
        }
        if (dirty) _query = new DtNavMeshQuery(_nav);  // tiles added or removed
        // True when at least one wanted tile is on the mesh, whether already there or newly
        // loaded.
        return any;
    }
}

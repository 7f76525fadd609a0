using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// The buildings' footprints in world coordinates, read from the <c>worldmap.vec</c>
/// asset in this plugin's NavData folder.
///
/// On-disk format (little endian):
///   "RSVC" | u32 version(=1) | u32 buildings | u32 reserved
///   then, per building:  byte nPoints | (f32 u, f32 v) × nPoints
/// (u,v) are 24-unit cell indices. Outlines with fewer than 3 points, or with a
/// non-finite point, are skipped.
///
/// A missing or unreadable file is not an error: every caller treats "no outlines"
/// as "nothing to protect".
/// </summary>
internal sealed class BuildingOutlines
{
    /// <summary>The file name of the outlines asset.</summary>
    public const string FileName = "worldmap.vec";
    /// <summary>
    /// A (u, v) cell index times 24 gives world units: u = 2.5 is x = 60.
    /// </summary>
    const double CellUnits = 24;

    /// <summary>The most a caller may widen a building's walls by; larger
    /// margins are clamped to this.</summary>
    public const double MaxMargin = 12;

    /// <summary>
    /// Per-building point arrays with the building index as the first index. Inside returns that
    /// index.
    /// </summary>
    readonly double[][] _xs, _ys;          // per building, world coordinate per point
    readonly double[] _minX, _minY, _maxX, _maxY;

    /// <summary>The number of buildings loaded.</summary>
    public int Count => _xs.Length;

    /// <summary>
    /// Building indices per landblock key (<c>lx &lt;&lt; 8 | ly</c>), covering each
    /// footprint's bounding box padded by <see cref="MaxMargin"/>, so a point
    /// check only looks at the buildings of its own landblock.
    /// </summary>
    readonly Dictionary<uint, List<int>> _byLandblock = new();

    /// <summary>
    /// Takes outlines already filtered, so every index here is a kept building.
    /// </summary>
    BuildingOutlines(List<(double X, double Y)[]> polys)
    {
        int n = polys.Count;
        _xs = new double[n][]; _ys = new double[n][];
        _minX = new double[n]; _minY = new double[n];
        _maxX = new double[n]; _maxY = new double[n];
        for (int i = 0; i < n; i++)
        {
            var p = polys[i];
            _xs[i] = new double[p.Length]; _ys[i] = new double[p.Length];
            // Start inverted so the first point sets the box. Boxes are stored unpadded, and the
            // margin is added per query.
            double miX = double.MaxValue, miY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
            for (int k = 0; k < p.Length; k++)
            {
                _xs[i][k] = p[k].X; _ys[i][k] = p[k].Y;
                miX = Math.Min(miX, p[k].X); miY = Math.Min(miY, p[k].Y);
                mxX = Math.Max(mxX, p[k].X); mxY = Math.Max(mxY, p[k].Y);
            }
            _minX[i] = miX; _minY[i] = miY; _maxX[i] = mxX; _maxY[i] = mxY;
            // the landblocks the footprint's box covers, padded by the widest
            // margin any caller may ask for, so a margin check near a landblock
            // edge still finds the building.
            int lx0 = Lb(miX - MaxMargin), lx1 = Lb(mxX + MaxMargin);
            int ly0 = Lb(miY - MaxMargin), ly1 = Lb(mxY + MaxMargin);
            for (int lx = lx0; lx <= lx1; lx++)
                for (int ly = ly0; ly <= ly1; ly++)
                {
                    // lx takes the high byte and ly the low one. Both are clamped to 0..255, so
                    // keys never collide. For example, lx = 3, ly = 5 gives 0x0305.
                    var key = (uint)(lx << 8 | ly);
                    // A building spanning several landblocks is listed under each of them.
                    if (!_byLandblock.TryGetValue(key, out var list)) _byLandblock[key] = list = new List<int>();
                    list.Add(i);
                }
        }
    }

    // world coordinate -> the landblock byte: a cell is 24 units, 8 cells a
    // landblock axis, and the index is clamped into 0..255 so a point on the
    // world's edge still finds the last landblock.
    static int Lb(double world) => (int)Math.Clamp(Math.Floor(world / (8 * CellUnits)), 0, 255);

    /// <summary>From outlines already in world coordinates (each a ring of (x, y)).
    /// Outlines with fewer than 3 points are skipped.</summary>
    public static BuildingOutlines FromPolygons(IEnumerable<(double X, double Y)[]> polys)
    {
        var kept = new List<(double X, double Y)[]>();
        foreach (var p in polys) if (p.Length >= 3) kept.Add(p);
        return new BuildingOutlines(kept);
    }

    /// <summary>Null when there's no file or it can't be read — never throws.</summary>
    public static BuildingOutlines? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Read shared: the file may be rewritten while it is being read.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return Read(f);
        }
        catch
        {
            // Any read failure, including a truncated file, ends as null.
            return null;
        }
    }

    public static BuildingOutlines Read(Stream s)
    {
        // Stays open so that disposing the stream stays with whoever opened it.
        using var r = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
        if (r.ReadUInt32() != Magic) throw new InvalidDataException("not a vector file");
        if (r.ReadUInt32() != 1) throw new InvalidDataException("a newer vector file version");
        uint buildings = r.ReadUInt32();
        _ = r.ReadUInt32(); // reserved
        // Bounds the list capacity taken from the header, so a corrupt count can't ask for a huge
        // allocation.
        if (buildings > 200000) throw new InvalidDataException("too many buildings");
        var polys = new List<(double, double)[]>((int)buildings);
        for (uint i = 0; i < buildings; i++)
        {
            // One byte, so an outline holds at most 255 points.
            int n = r.ReadByte();
            // Every point is read even for an outline that gets dropped, which keeps the stream
            // aligned on the next building.
            var pts = new (double, double)[n];
            bool finite = true;
            for (int k = 0; k < n; k++)
            {
                var uv = (r.ReadSingle(), r.ReadSingle());
                pts[k] = (uv.Item1 * CellUnits, uv.Item2 * CellUnits); // cell index -> world coordinates
                // A NaN footprint would poison every margin compare, so an
                // outline with any non-finite point is dropped.
                finite &= double.IsFinite(uv.Item1) && double.IsFinite(uv.Item2);
            }
            if (n >= 3 && finite) polys.Add(pts);
        }
        return new BuildingOutlines(polys);
    }

    const uint Magic = 0x43565352; // "RSVC" little endian

    /// <summary>The index of the building whose footprint, widened by
    /// <paramref name="margin"/> (clamped to 0..<see cref="MaxMargin"/>), holds
    /// (x, y), or -1.</summary>
    public int Inside(double x, double y, double margin = 0)
    {
        // The landblock index is only padded by MaxMargin, so a wider margin
        // could not be honoured.
        margin = Math.Clamp(margin, 0, MaxMargin);
        // A negative coordinate is never inside, rather than being clamped into landblock 0.
        if (x < 0 || y < 0) return -1;
        var key = (uint)(Lb(x) << 8 | Lb(y));
        if (!_byLandblock.TryGetValue(key, out var cand)) return -1;
        foreach (int i in cand)
        {
            // Bounding-box reject before the per-segment pass: outside the box
            // widened by the margin is outside every wall of the outline.
            if (x < _minX[i] - margin || x > _maxX[i] + margin ||
                y < _minY[i] - margin || y > _maxY[i] + margin) continue;
            // Inside the footprint itself counts whatever the margin.
            if (PointInPolygon(x, y, _xs[i], _ys[i])) return i;
            if (margin <= 0) continue;
            // j trails k, so each pass covers one wall, and the closing wall from the last point
            // to the first comes first.
            for (int k = 0, j = _xs[i].Length - 1; k < _xs[i].Length; j = k++)
                if (SegmentDistance(x, y, _xs[i][j], _ys[i][j], _xs[i][k], _ys[i][k]) < margin) return i;
        }
        return -1;
    }

    /// <summary>
    /// Even-odd ray cast towards +x: every wall the ray crosses flips the answer.
    /// </summary>
    static bool PointInPolygon(double x, double y, double[] xs, double[] ys)
    {
        bool inside = false;
        for (int i = 0, j = xs.Length - 1; i < xs.Length; j = i++)
        {
            // The straddle test leaves out horizontal walls, so the division below never divides
            // by zero.
            if ((ys[i] > y) != (ys[j] > y) &&
                x < (xs[j] - xs[i]) * (y - ys[i]) / (ys[j] - ys[i]) + xs[i]) inside = !inside;
        }
        return inside;
    }

    /// <summary>Distance from (x,y) to the segment (ax,ay)-(bx,by) — the
    /// projection is clamped, so a point off a wall's end is measured to the
    /// endpoint, and a degenerate segment measures to its single point.</summary>
    static double SegmentDistance(double x, double y, double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay, len = vx * vx + vy * vy;
        // Example: wall (0,0)-(10,0) and point (15,3) give t = 1.5, clamped to 1, so the distance
        // to (10,0) is 5.83.
        double t = len < 1e-12 ? 0 : Math.Clamp(((x - ax) * vx + (y - ay) * vy) / len, 0, 1);
        double dx = ax + vx * t - x, dy = ay + vy * t - y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

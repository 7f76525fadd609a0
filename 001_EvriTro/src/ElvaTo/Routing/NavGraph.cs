using DotRecast.Core.Numerics;
using DotRecast.Detour;
using DotRecast.Detour.Io;

namespace ElvaTo.Routing;

/// <summary>
/// The coarse route graph over the whole map (navgraph.bin): regions (a tile's connected polygons,
/// id = tile key &lt;&lt; 16 | region in the tile), their components, and the crossings between
/// regions with the point to walk through. A route is a shortest chain of crossings.
/// </summary>
internal sealed class NavGraph
{
    /// <summary>One crossing: from one region into another, through a point (x, height, y).</summary>
    internal readonly record struct Crossing(int From, int To, float X, float H, float Y);

    private const uint Magic = 0x52474E52;   // "RNGR"
    private readonly Dictionary<int, int> _component = new();
    private readonly Dictionary<int, int> _size = new();
    private readonly Dictionary<int, List<Crossing>> _out = new();

    /// <summary>
    /// The graph in navgraph.bin, or null when there is none. Little-endian: u32 "RNGR", i32 version 1,
    /// i32 regions, per region i32 id and i32 component; i32 crossings, per crossing i32 from, i32 to,
    /// f32 x, f32 height, f32 y.
    /// </summary>
    public static NavGraph? Load(string path)
    {
        if (!File.Exists(path)) return null;
        using var r = new BinaryReader(File.OpenRead(path));
        if (r.ReadUInt32() != Magic || r.ReadInt32() != 1) throw new InvalidDataException("not a navgraph.bin");
        var g = new NavGraph();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int id = r.ReadInt32(), c = r.ReadInt32();
            g._component[id] = c;
            g._size[c] = g._size.GetValueOrDefault(c) + 1;
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var x = new Crossing(r.ReadInt32(), r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!g._out.TryGetValue(x.From, out var list)) g._out[x.From] = list = new();
            list.Add(x);
        }
        return g;
    }

    public int Component(int region) => _component.TryGetValue(region, out int c) ? c : -1;

    public int ComponentSize(int component) => _size.GetValueOrDefault(component);

    public (double x, double h, double y) Portal(Crossing c) => (c.X, c.H, c.Y);

    /// <summary>The crossings from the start's region to the goal's, fewest yards first; null when none within the budget of expanded crossings.</summary>
    public IEnumerable<Crossing>? FindRoute(int startRegion, float sx, float sz, int goalRegion, float gx, float gz,
        out float yards, out int expanded, int budget, object? avoid, object? cache)
    {
        yards = 0;
        expanded = 0;
        var best = new Dictionary<int, (float Cost, Crossing? Via, float X, float Y)> { [startRegion] = (0, null, sx, sz) };
        var open = new PriorityQueue<int, float>();
        open.Enqueue(startRegion, 0);
        while (open.TryDequeue(out int at, out float cost) && expanded++ < budget)
        {
            if (cost > best[at].Cost) continue;
            if (at == goalRegion)
            {
                yards = cost + MathF.Sqrt((gx - best[at].X) * (gx - best[at].X) + (gz - best[at].Y) * (gz - best[at].Y));
                var chain = new List<Crossing>();
                for (int r = at; best[r].Via is { } via; r = via.From) chain.Add(via);
                chain.Reverse();
                return chain;
            }
            foreach (var x in _out.GetValueOrDefault(at) ?? new())
            {
                var here = best[at];
                float c = cost + MathF.Sqrt((x.X - here.X) * (x.X - here.X) + (x.Y - here.Y) * (x.Y - here.Y));
                if (best.TryGetValue(x.To, out var old) && old.Cost <= c) continue;
                best[x.To] = (c, x, x.X, x.Y);
                open.Enqueue(x.To, c);
            }
        }
        return null;
    }
}

/// <summary>Finds a point's ground in the tile file under it, and its global region.</summary>
internal static class NavCoarse
{
    internal sealed class Probe
    {
        public int Region;
        public RcVec3f Pt;
    }

    /// <summary>The ground nearest (x, y) within reach on the tile under it (h NaN: any height); null when none.</summary>
    public static Probe? ProbeFile(NavGraph g, string navDir, double x, double h, double y, float reach)
    {
        int tx = (int)Math.Floor(x / 192.0), ty = (int)Math.Floor(y / 192.0);
        if (tx < 0 || tx > 255 || ty < 0 || ty > 255) return null;
        uint key = (uint)(tx << 8 | ty);
        var file = Path.Combine(navDir, $"nav_{key:X4}.tile");
        if (!File.Exists(file)) return null;
        DtMeshData md;
        using (var br = new BinaryReader(File.OpenRead(file))) md = new DtMeshDataReader().Read(br, 6);
        var mesh = new DtNavMesh();
        var p = new DtNavMeshParams { tileWidth = 192f, tileHeight = 192f, maxTiles = 1, maxPolys = 1 << 16 };
        mesh.Init(ref p, 6);
        if (mesh.AddTile(md, 0, 0, out long tileRef).Failed()) return null;
        new DtNavMeshQuery(mesh).FindNearestPoly(new RcVec3f((float)x, double.IsNaN(h) ? 0f : (float)h, (float)y),
            new RcVec3f(reach, double.IsNaN(h) ? 100000f : 600f, reach), new DtQueryDefaultFilter(), out long poly, out var pt, out _);
        if (poly == 0) return null;
        var regions = NavRegions.Build(md, out _);
        return new Probe { Region = (int)(key << 16) | regions[(int)(poly - tileRef)], Pt = pt };
    }
}

// Stand-in for the DotRecast navmesh library (DotRecast.Core, .Core.Numerics, .Detour, .Detour.Io):
// not the library. Only the members ElvaTo's routing calls, doing the real work in the plainest way:
// tiles of convex polygons joined edge to edge, A* over polygon neighbours, a funnel straight path,
// nearest polygon by search, wall distance by edges, and a binary tile format of its own.
using System.Buffers.Binary;
using DotRecast.Core;
using DotRecast.Core.Numerics;

namespace DotRecast.Core.Numerics
{
    public struct RcVec3f
    {
        public float X, Y, Z;

        public RcVec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

namespace DotRecast.Core
{
    public enum RcByteOrder { LITTLE_ENDIAN, BIG_ENDIAN }
}

namespace DotRecast.Detour
{
    public readonly struct DtStatus
    {
        public static readonly DtStatus DT_SUCCESS = new(1), DT_FAILURE = new(2), DT_PARTIAL_RESULT = new(4),
            DT_BUFFER_TOO_SMALL = new(8);

        private readonly int _bits;
        private DtStatus(int bits) => _bits = bits;
        public bool Failed() => (_bits & 2) != 0;
        public bool IsPartial() => (_bits & 4) != 0;
        public bool Has(DtStatus s) => (_bits & s._bits) != 0;
        public static DtStatus operator |(DtStatus a, DtStatus b) => new(a._bits | b._bits);
    }

    public sealed class DtMeshHeader
    {
        public int x, y, layer;
        public int polyCount, vertCount, detailTriCount;
    }

    public sealed class DtPoly
    {
        public const int DT_POLYTYPE_GROUND = 0;

        /// <summary>Vertex indices; edge neighbours: 0 wall, index+1 in the tile, DT_EXT_LINK|side to another tile.</summary>
        public int[] verts, neis;
        public int vertCount;
        public int type;

        public DtPoly(int maxVertsPerPoly)
        {
            verts = new int[maxVertsPerPoly];
            neis = new int[maxVertsPerPoly];
        }

        public int GetPolyType() => type;
    }

    public struct DtPolyDetail
    {
        public int vertBase, triBase, vertCount, triCount;
    }

    public sealed class DtMeshData
    {
        public DtMeshHeader header = new();
        public DtPoly[] polys = Array.Empty<DtPoly>();
        /// <summary>x, height, z per vertex, in world units.</summary>
        public float[] verts = Array.Empty<float>();
        public DtPolyDetail[] detailMeshes = Array.Empty<DtPolyDetail>();
        public float[] detailVerts = Array.Empty<float>();
        /// <summary>Four ints a triangle: three vertex indices and flags.</summary>
        public int[] detailTris = Array.Empty<int>();
    }

    public sealed class DtMeshTile
    {
        public DtMeshData data = new();
        public int index;
    }

    public struct DtNavMeshParams
    {
        public RcVec3f orig;
        public float tileWidth, tileHeight;
        public int maxTiles, maxPolys;
    }

    public struct DtStraightPath
    {
        public RcVec3f pos;
    }

    public interface IDtQueryFilter
    {
        bool PassFilter(long refs, DtMeshTile tile, DtPoly poly);

        float GetCost(RcVec3f pa, RcVec3f pb, long prevRef, DtMeshTile? prevTile, DtPoly? prevPoly,
            long curRef, DtMeshTile? curTile, DtPoly? curPoly, long nextRef, DtMeshTile? nextTile, DtPoly? nextPoly);
    }

    public sealed class DtQueryDefaultFilter : IDtQueryFilter
    {
        /// <summary>
        /// Every polygon passes here. Detour's default filter tests the polygon's flags against its
        /// include and exclude masks, so a polygon with no flags set would fail there.
        /// </summary>
        public bool PassFilter(long refs, DtMeshTile tile, DtPoly poly) => true;

        public float GetCost(RcVec3f pa, RcVec3f pb, long prevRef, DtMeshTile? prevTile, DtPoly? prevPoly,
            long curRef, DtMeshTile? curTile, DtPoly? curPoly, long nextRef, DtMeshTile? nextTile, DtPoly? nextPoly)
            => DtNavMesh.Dist(pa, pb);
    }

    /// <summary>Tiles by slot; a polygon's ref is (slot+1) &lt;&lt; 20 | its index.</summary>
    public sealed class DtNavMesh
    {
        public const int DT_EXT_LINK = 0x8000;
        private const int Shift = 20;

        private DtNavMeshParams _params;
        private DtMeshTile?[] _tiles = Array.Empty<DtMeshTile?>();
        // Polygon edges by their rounded end points, to join tiles edge to edge.
        private readonly Dictionary<(long, long, long, long), long> _edges = new();

        /// <summary>
        /// Only maxTiles is used, and maxVertsPerPoly and maxPolys are ignored. Refs here always
        /// keep the polygon index in the low 20 bits and carry no salt, whereas Detour sizes its
        /// tile and polygon bits from maxTiles and maxPolys and adds a salt.
        /// </summary>
        public void Init(ref DtNavMeshParams p, int maxVertsPerPoly)
        {
            // These bit values are the stub's own. Detour keeps failure and success in its top two
            // bits and puts detail codes such as buffer too small and partial result in low bits,
            // so raw statuses here do not match the library's.
            _params = p;
            _tiles = new DtMeshTile?[Math.Max(1, p.maxTiles)];
        }

        /// <summary>
        /// The flags and lastRef arguments are ignored. In Detour, lastRef puts a tile back under
        /// its former ref and the flags decide who frees the data, and an occupied spot also
        /// reports an already-occupied detail bit, where here it is plain failure.
        /// </summary>
        public DtStatus AddTile(DtMeshData data, int flags, long lastRef, out long tileRef)
        {
            tileRef = 0;
            if (GetTileRefAt(data.header.x, data.header.y, data.header.layer) != 0) return DtStatus.DT_FAILURE;
            int slot = Array.IndexOf(_tiles, null);
            if (slot < 0) return DtStatus.DT_FAILURE;
            _tiles[slot] = new DtMeshTile { data = data, index = slot };
            tileRef = (long)(slot + 1) << Shift;
            Index(slot, true);
            return DtStatus.DT_SUCCESS;
        }

        public long GetTileRefAt(int x, int y, int layer)
        {
            for (int i = 0; i < _tiles.Length; i++)
                if (_tiles[i] is { } t && t.data.header.x == x && t.data.header.y == y && t.data.header.layer == layer)
                    return (long)(i + 1) << Shift;
            return 0;
        }

        public void RemoveTile(long tileRef)
        {
            int slot = (int)(tileRef >> Shift) - 1;
            if (slot < 0 || slot >= _tiles.Length || _tiles[slot] == null) return;
            Index(slot, false);
            _tiles[slot] = null;
        }

        private static long R(float v) => (long)MathF.Round(v * 10f);

        /// <summary>
        /// Tiles are joined only where an edge's end points match the other tile's edge, reversed,
        /// after rounding to a tenth of a unit. Detour connects border polygons by overlapping
        /// portals on facing tile sides, so edges that only partly overlap link there but stay
        /// walls here.
        /// </summary>
        private void Index(int slot, bool add)
        {
            var d = _tiles[slot]!.data;
            for (int i = 0; i < d.polys.Length; i++)
            {
                var p = d.polys[i];
                for (int k = 0; k < p.vertCount; k++)
                {
                    if ((p.neis[k] & DT_EXT_LINK) == 0) continue;
                    int a = p.verts[k] * 3, b = p.verts[(k + 1) % p.vertCount] * 3;
                    var key = (R(d.verts[a]), R(d.verts[a + 2]), R(d.verts[b]), R(d.verts[b + 2]));
                    if (add) _edges[key] = (long)(slot + 1) << Shift | (long)i;
                    else _edges.Remove(key);
                }
            }
        }

        internal IEnumerable<DtMeshTile> Tiles => _tiles.OfType<DtMeshTile>();

        internal bool TryGet(long polyRef, out DtMeshTile tile, out DtPoly poly)
        {
            int slot = (int)(polyRef >> Shift) - 1, index = (int)(polyRef & ((1 << Shift) - 1));
            tile = null!;
            poly = null!;
            if (polyRef == 0 || slot < 0 || slot >= _tiles.Length || _tiles[slot] is not { } t || index >= t.data.polys.Length) return false;
            tile = t;
            poly = t.data.polys[index];
            return true;
        }

        internal static long Ref(DtMeshTile tile, int index) => (long)(tile.index + 1) << Shift | (long)index;

        /// <summary>The polygon across edge k, and the edge's ends; 0 for a wall.</summary>
        internal long Neighbour(DtMeshTile tile, DtPoly poly, int k, out RcVec3f a, out RcVec3f b)
        {
            var v = tile.data.verts;
            int ia = poly.verts[k] * 3, ib = poly.verts[(k + 1) % poly.vertCount] * 3;
            a = new RcVec3f(v[ia], v[ia + 1], v[ia + 2]);
            b = new RcVec3f(v[ib], v[ib + 1], v[ib + 2]);
            int n = poly.neis[k];
            if (n == 0) return 0;
            if ((n & DT_EXT_LINK) == 0) return Ref(tile, n - 1);
            return _edges.TryGetValue((R(b.X), R(b.Z), R(a.X), R(a.Z)), out long other) ? other : 0;
        }

        internal static float Dist(RcVec3f a, RcVec3f b)
            => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        internal static RcVec3f Centre(DtMeshTile tile, DtPoly p)
        {
            float x = 0, y = 0, z = 0;
            for (int i = 0; i < p.vertCount; i++)
            {
                int o = p.verts[i] * 3;
                x += tile.data.verts[o]; y += tile.data.verts[o + 1]; z += tile.data.verts[o + 2];
            }
            return new RcVec3f(x / p.vertCount, y / p.vertCount, z / p.vertCount);
        }
    }

    public sealed class DtNavMeshQuery
    {
        private readonly DtNavMesh _mesh;

        public DtNavMeshQuery(DtNavMesh mesh) => _mesh = mesh;

        private static RcVec3f V(DtMeshTile t, int vi) => new(t.data.verts[vi * 3], t.data.verts[vi * 3 + 1], t.data.verts[vi * 3 + 2]);

        /// <summary>The point of the polygon nearest p: p itself (at the surface's height) when over it.</summary>
        private static RcVec3f Closest(DtMeshTile t, DtPoly poly, RcVec3f p, out bool over)
        {
            var a = V(t, poly.verts[0]);
            for (int i = 1; i + 1 < poly.vertCount; i++)
            {
                var b = V(t, poly.verts[i]);
                var c = V(t, poly.verts[i + 1]);
                float d = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
                if (MathF.Abs(d) < 1e-9f) continue;
                float u = ((b.Z - c.Z) * (p.X - c.X) + (c.X - b.X) * (p.Z - c.Z)) / d;
                float w = ((c.Z - a.Z) * (p.X - c.X) + (a.X - c.X) * (p.Z - c.Z)) / d;
                if (u >= -1e-5f && w >= -1e-5f && u + w <= 1 + 1e-5f)
                {
                    over = true;
                    return new RcVec3f(p.X, u * a.Y + w * b.Y + (1 - u - w) * c.Y, p.Z);
                }
            }
            over = false;
            RcVec3f best = a;
            float bestD = float.MaxValue;
            for (int k = 0; k < poly.vertCount; k++)
            {
                var e0 = V(t, poly.verts[k]);
                var e1 = V(t, poly.verts[(k + 1) % poly.vertCount]);
                float dx = e1.X - e0.X, dz = e1.Z - e0.Z, len = dx * dx + dz * dz;
                float s = len > 0 ? Math.Clamp(((p.X - e0.X) * dx + (p.Z - e0.Z) * dz) / len, 0, 1) : 0;
                var q = new RcVec3f(e0.X + dx * s, e0.Y + (e1.Y - e0.Y) * s, e0.Z + dz * s);
                float dd = (q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z);
                if (dd < bestD) { bestD = dd; best = q; }
            }
            return best;
        }

        public DtStatus FindNearestPoly(RcVec3f center, RcVec3f halfExtents, IDtQueryFilter filter,
            out long nearestRef, out RcVec3f nearestPt, out bool isOverPoly)
        {
            nearestRef = 0;
            nearestPt = center;
            isOverPoly = false;
            float best = float.MaxValue;
            foreach (var t in _mesh.Tiles)
                for (int i = 0; i < t.data.polys.Length; i++)
                {
                    var poly = t.data.polys[i];
                    if (poly.GetPolyType() != DtPoly.DT_POLYTYPE_GROUND) continue;
                    var q = Closest(t, poly, center, out bool over);
                    if (MathF.Abs(q.X - center.X) > halfExtents.X || MathF.Abs(q.Z - center.Z) > halfExtents.Z
                        || MathF.Abs(q.Y - center.Y) > halfExtents.Y) continue;
                    long r = DtNavMesh.Ref(t, i);
                    if (!filter.PassFilter(r, t, poly)) continue;
                    float d = DtNavMesh.Dist(q, center);
                    if (d < best)
                    {
                        best = d;
                        nearestRef = r;
                        nearestPt = q;
                        isOverPoly = over;
                    }
                }
            return DtStatus.DT_SUCCESS;
        }

        /// <summary>A* over polygon neighbours, between edge midpoints; partial ends nearest the goal.</summary>
        public DtStatus FindPath(long startRef, long endRef, RcVec3f startPos, RcVec3f endPos, IDtQueryFilter filter,
            Span<long> path, out int pathCount, int maxPath)
        {
            pathCount = 0;
            if (!_mesh.TryGet(startRef, out var st, out var sp) || !_mesh.TryGet(endRef, out _, out _)) return DtStatus.DT_FAILURE;
            var cost = new Dictionary<long, float> { [startRef] = 0 };
            var at = new Dictionary<long, RcVec3f> { [startRef] = startPos };
            var parent = new Dictionary<long, long> { [startRef] = 0 };
            var open = new PriorityQueue<long, float>();
            open.Enqueue(startRef, DtNavMesh.Dist(startPos, endPos));
            var closed = new HashSet<long>();
            long bestRef = startRef;
            float bestH = DtNavMesh.Dist(startPos, endPos);
            while (open.TryDequeue(out long cur, out _))
            {
                if (!closed.Add(cur)) continue;
                if (cur == endRef) { bestRef = cur; break; }
                _mesh.TryGet(cur, out var ct, out var cp);
                for (int k = 0; k < cp.vertCount; k++)
                {
                    long nb = _mesh.Neighbour(ct, cp, k, out var a, out var b);
                    if (nb == 0 || closed.Contains(nb) || !_mesh.TryGet(nb, out var nt, out var np) || !filter.PassFilter(nb, nt, np)) continue;
                    var mid = nb == endRef ? endPos : new RcVec3f((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
                    float g = cost[cur] + filter.GetCost(at[cur], mid, parent[cur], null, null, cur, ct, cp, nb, nt, np);
                    if (cost.TryGetValue(nb, out float old) && old <= g) continue;
                    cost[nb] = g;
                    at[nb] = mid;
                    parent[nb] = cur;
                    float h = DtNavMesh.Dist(mid, endPos);
                    if (h < bestH) { bestH = h; bestRef = nb; }
                    open.Enqueue(nb, g + h);
                }
            }
            var list = new List<long>();
            for (long r = bestRef; r != 0; r = parent[r]) list.Add(r);
            list.Reverse();
            var status = bestRef == endRef ? DtStatus.DT_SUCCESS : DtStatus.DT_SUCCESS | DtStatus.DT_PARTIAL_RESULT;
            if (list.Count > maxPath || list.Count > path.Length)
            {
                list.RemoveRange(Math.Min(maxPath, path.Length), list.Count - Math.Min(maxPath, path.Length));
                status = status | DtStatus.DT_BUFFER_TOO_SMALL;
            }
            for (int i = 0; i < list.Count; i++) path[i] = list[i];
            pathCount = list.Count;
            return status;
        }

        /// <summary>The corners of the corridor (the funnel), start and end clamped onto it.</summary>
        public DtStatus FindStraightPath(RcVec3f startPos, RcVec3f endPos, Span<long> path, int pathSize,
            Span<DtStraightPath> straightPath, out int straightPathCount, int maxStraightPath, int options)
        {
            // The options argument is ignored, so no area or polygon crossing points are added.
            // Each result holds only a position, without the per-point flags and polygon refs that
            // Detour's straight path returns.
            straightPathCount = 0;
            if (pathSize == 0 || !_mesh.TryGet(path[0], out var t0, out var p0)) return DtStatus.DT_FAILURE;
            startPos = Closest(t0, p0, startPos, out _);
            _mesh.TryGet(path[pathSize - 1], out var tn, out var pn);
            endPos = Closest(tn, pn, endPos, out _);
            // Portals between the polygons, left and right as seen walking the corridor.
            var lefts = new List<RcVec3f> { startPos };
            var rights = new List<RcVec3f> { startPos };
            for (int i = 0; i + 1 < pathSize; i++)
            {
                _mesh.TryGet(path[i], out var t, out var p);
                for (int k = 0; k < p.vertCount; k++)
                    if (_mesh.Neighbour(t, p, k, out var a, out var b) == path[i + 1])
                    {
                        // Which end is left of the walk, seen from the polygon's centre.
                        bool aLeft = Cross(DtNavMesh.Centre(t, p), a, b) > 0;
                        lefts.Add(aLeft ? a : b);
                        rights.Add(aLeft ? b : a);
                        break;
                    }
            }
            lefts.Add(endPos);
            rights.Add(endPos);
            var pts = new List<RcVec3f> { startPos };
            int apex = 0, li = 0, ri = 0;
            RcVec3f apexPt = startPos, left = lefts[0], right = rights[0];
            for (int i = 1; i < lefts.Count; i++)
            {
                var l = lefts[i];
                var r = rights[i];
                if (Cross(apexPt, right, r) <= 0)
                {
                    if (Same(apexPt, right) || Cross(apexPt, left, r) > 0) { right = r; ri = i; }
                    else
                    {
                        pts.Add(left); apexPt = left; apex = li;
                        left = right = apexPt; li = ri = apex; i = apex; continue;
                    }
                }
                if (Cross(apexPt, left, l) >= 0)
                {
                    if (Same(apexPt, left) || Cross(apexPt, right, l) < 0) { left = l; li = i; }
                    else
                    {
                        pts.Add(right); apexPt = right; apex = ri;
                        left = right = apexPt; li = ri = apex; i = apex; continue;
                    }
                }
            }
            if (!Same(pts[^1], endPos)) pts.Add(endPos);
            var status = DtStatus.DT_SUCCESS;
            int max = Math.Min(maxStraightPath, straightPath.Length);
            if (pts.Count > max) { pts.RemoveRange(max, pts.Count - max); status = status | DtStatus.DT_BUFFER_TOO_SMALL; }
            for (int i = 0; i < pts.Count; i++) straightPath[i] = new DtStraightPath { pos = pts[i] };
            straightPathCount = pts.Count;
            return status;
        }

        // Twice the signed ground area of o, a, b: positive when b turns left of o→a, as walked here.
        private static float Cross(RcVec3f o, RcVec3f a, RcVec3f b) => (b.X - o.X) * (a.Z - o.Z) - (a.X - o.X) * (b.Z - o.Z);

        private static bool Same(RcVec3f a, RcVec3f b) => MathF.Abs(a.X - b.X) < 1e-3f && MathF.Abs(a.Z - b.Z) < 1e-3f;

        /// <summary>The ground distance to the nearest wall edge within maxRadius, over the polygons reached from startRef.</summary>
        public DtStatus FindDistanceToWall(long startRef, RcVec3f centerPos, float maxRadius, IDtQueryFilter filter,
            out float hitDist, out RcVec3f hitPos, out RcVec3f hitNormal)
        {
            // hitNormal is never set here and stays zero. Detour sets it to the unit vector from
            // the hit point back to the centre.
            hitDist = maxRadius;
            hitPos = centerPos;
            hitNormal = default;
            if (!_mesh.TryGet(startRef, out _, out _)) return DtStatus.DT_FAILURE;
            var seen = new HashSet<long> { startRef };
            var todo = new Queue<long>();
            todo.Enqueue(startRef);
            while (todo.TryDequeue(out long cur))
            {
                _mesh.TryGet(cur, out var t, out var p);
                for (int k = 0; k < p.vertCount; k++)
                {
                    long nb = _mesh.Neighbour(t, p, k, out var a, out var b);
                    float dx = b.X - a.X, dz = b.Z - a.Z, len = dx * dx + dz * dz;
                    float s = len > 0 ? Math.Clamp(((centerPos.X - a.X) * dx + (centerPos.Z - a.Z) * dz) / len, 0, 1) : 0;
                    var q = new RcVec3f(a.X + dx * s, a.Y + (b.Y - a.Y) * s, a.Z + dz * s);
                    float d = MathF.Sqrt((q.X - centerPos.X) * (q.X - centerPos.X) + (q.Z - centerPos.Z) * (q.Z - centerPos.Z));
                    if (d > maxRadius) continue;
                    bool wall = nb == 0 || !_mesh.TryGet(nb, out var nt, out var np) || !filter.PassFilter(nb, nt, np);
                    if (wall)
                    {
                        if (d < hitDist) { hitDist = d; hitPos = q; }
                    }
                    else if (seen.Add(nb)) todo.Enqueue(nb);
                }
            }
            return DtStatus.DT_SUCCESS;
        }
    }
}

namespace DotRecast.Detour.Io
{
    /// <summary>The stand-in's tile format: "DTSI", version 1, the header, then the arrays.</summary>
    public sealed class DtMeshDataWriter
    {
        public const int Magic = 0x44545349;

        /// <summary>
        /// cCompatibility is ignored. The layout is the stub's own rather than Detour's tile
        /// format, so tiles written by DotRecast's own writer fail the magic check in the reader
        /// below, and files written here cannot be loaded by the library.
        /// </summary>
        public void Write(BinaryWriter w, DtMeshData d, RcByteOrder order, bool cCompatibility)
        {
            bool big = order == RcByteOrder.BIG_ENDIAN;
            void I(int v) => w.Write(big ? BinaryPrimitives.ReverseEndianness(v) : v);
            void F(float v) => I(BitConverter.SingleToInt32Bits(v));
            I(Magic); I(1);
            var h = d.header;
            foreach (int v in new[] { h.x, h.y, h.layer, d.polys.Length, d.verts.Length / 3, d.detailMeshes.Length, d.detailVerts.Length / 3, d.detailTris.Length / 4 })
                I(v);
            foreach (float v in d.verts) F(v);
            foreach (var p in d.polys)
            {
                I(p.vertCount); I(p.type);
                for (int k = 0; k < p.vertCount; k++) { I(p.verts[k]); I(p.neis[k]); }
            }
            foreach (var m in d.detailMeshes) { I(m.vertBase); I(m.triBase); I(m.vertCount); I(m.triCount); }
            foreach (float v in d.detailVerts) F(v);
            foreach (int v in d.detailTris) I(v);
        }
    }

    public sealed class DtMeshDataReader
    {
        /// <summary>Reads a tile in either byte order; InvalidDataException on anything else.</summary>
        public DtMeshData Read(BinaryReader r, int maxVertPerPoly)
        {
            int magic = r.ReadInt32();
            bool big = magic == BinaryPrimitives.ReverseEndianness(DtMeshDataWriter.Magic);
            if (!big && magic != DtMeshDataWriter.Magic) throw new InvalidDataException("not a navmesh tile");
            int I() => big ? BinaryPrimitives.ReverseEndianness(r.ReadInt32()) : r.ReadInt32();
            float F() => BitConverter.Int32BitsToSingle(I());
            int Count(int max) => I() is var n && n >= 0 && n <= max ? n : throw new InvalidDataException("bad count");
            if (I() != 1) throw new InvalidDataException("unknown tile version");
            var d = new DtMeshData();
            d.header.x = I(); d.header.y = I(); d.header.layer = I();
            int polys = Count(1 << 20), verts = Count(1 << 20), dms = Count(1 << 20), dvs = Count(1 << 20), dts = Count(1 << 20);
            d.header.polyCount = polys; d.header.vertCount = verts; d.header.detailTriCount = dts;
            d.verts = new float[verts * 3];
            for (int i = 0; i < d.verts.Length; i++) d.verts[i] = F();
            d.polys = new DtPoly[polys];
            for (int i = 0; i < polys; i++)
            {
                var p = new DtPoly(maxVertPerPoly) { vertCount = Count(maxVertPerPoly), type = I() };
                for (int k = 0; k < p.vertCount; k++)
                {
                    p.verts[k] = I() is var v && v >= 0 && v < verts ? v : throw new InvalidDataException("bad vertex");
                    p.neis[k] = I();
                }
                d.polys[i] = p;
            }
            d.detailMeshes = new DtPolyDetail[dms];
            for (int i = 0; i < dms; i++) d.detailMeshes[i] = new DtPolyDetail { vertBase = I(), triBase = I(), vertCount = I(), triCount = I() };
            d.detailVerts = new float[dvs * 3];
            for (int i = 0; i < d.detailVerts.Length; i++) d.detailVerts[i] = F();
            d.detailTris = new int[dts * 4];
            for (int i = 0; i < d.detailTris.Length; i++) d.detailTris[i] = I();
            return d;
        }
    }
}

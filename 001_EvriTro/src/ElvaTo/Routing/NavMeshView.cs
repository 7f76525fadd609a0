using System;
using System.Collections.Generic;

using DotRecast.Detour;

using EvriTro.Plugin.Shared;

namespace ElvaTo.Routing;

/// <summary>
/// The navmesh, drawn. Registered tiles are cut into the triangles they
/// were generated from: floor triangles, plus wall edges where a polygon
/// has nothing on the other side. The ones near an anchor go to a 3D sink,
/// floor as triangles and walls as upright quads. A tile is cut on first
/// use and kept until its mesh changes.
/// </summary>
internal sealed class NavMeshView
{
    /// <summary>
    /// Metres along one side of a landblock. The `* 192` in Register, RegisterDungeon and BuildTile
    /// use the same figure, so they have to change together.
    /// </summary>
    public const float TileSize = 192f;
    public const uint DefaultFloorColor = 0x3A30E060u;
    public const uint DefaultWallColor = 0x78FF3A2Au;

    /// <summary>
    /// One landblock, its triangles already taken apart: a floor part, a
    /// flat run of nine floats for every triangle, and a walls part, six
    /// floats for every wall edge. Kept as tiles rather than one array for
    /// the whole map because the picker looks at whole tiles.
    /// </summary>
    internal sealed class Tile
    {
        public float[] Floor = Array.Empty<float>();
        public float[] Walls = Array.Empty<float>();
        public int OriginX, OriginY;        // where the tile sits, in world metres

        /// <summary>
        /// Nine floats per triangle: three vertices, each horizontal, height, horizontal. A Floor
        /// of 27 floats holds 3 triangles.
        /// </summary>
        public int FloorCount => Floor.Length / 9;
        /// <summary>
        /// Six floats per wall edge: its two end vertices, in the same order as Floor.
        /// </summary>
        public int WallCount => Walls.Length / 6;
    }

    /// <summary>
    /// What there is of one registered tile: the mesh it was built
    /// from, where that mesh begins and where the tile sits in the world.
    /// </summary>
    private sealed class Reg
    {
        public DtMeshData Md = null!;
        public int MeshOx, MeshOy;      // metres the mesh begins at
        public int WorldOx, WorldOy;    // metres the tile is placed at
        public int Layer;               // 0 ground, 1 a dungeon
    }

    /// <summary>
    /// Ground tiles are keyed by their landblock id. Dungeon tiles are keyed by DungeonKeyBase plus
    /// their index in the file.
    /// </summary>
    private readonly Dictionary<uint, Reg> _data = new();
    /// <summary>
    /// Cut tiles, filled lazily by TileFor. Every path that replaces or removes a _data entry drops
    /// the matching entry here too.
    /// </summary>
    private readonly Dictionary<uint, Tile> _built = new();
    private readonly List<uint> _dungeonKeys = new();   // the _data keys a dungeon owns, so they go together

    /// <summary>Keys for dungeon tiles sit above every landblock id.</summary>
    private const uint DungeonKeyBase = 0x0010_0000u;

    /// <summary>
    /// Bumped on every change to the registered tiles. Emit compares it with _pickVersion, so any
    /// change makes the next Emit pick again.
    /// </summary>
    private int _version;

    /// <summary>
    /// The layer the current picks were taken for: 0 the ground, 1 a
    /// dungeon. -1 when nothing has been picked yet, which makes the
    /// next Emit do it.
    /// </summary>
    private int _pickLayer = -1;

    /// <summary>The landblock the registered dungeon sits under; 0 when none is registered.</summary>
    public uint DungeonLandblock { get; private set; }

    /// <summary>
    /// Registers a dungeon's tiles against the landblock they sit under,
    /// replacing whatever dungeon was registered before.
    /// </summary>
    public void RegisterDungeon(uint lb, DungeonTileFile f)
    {
        UnregisterDungeon();
        // The dungeon mesh is moved from its own frame to the corner of the landblock it sits
        // under: mesh origin, less the file's shift, plus that corner.
        double wshiftX = (lb >> 8 & 255) * 192.0, wshiftY = (lb & 255) * 192.0;
        for (int t = 0; t < f.Tiles.Count; t++)
        {
            var md = f.Tiles[t];
            // Header tile coordinates times 192 give the metres the mesh begins at in its own
            // frame.
            int meshOx = md.header.x * 192, meshOy = md.header.y * 192;
            uint key = DungeonKeyBase + (uint)t;
            _data[key] = new Reg
            {
                Md = md, MeshOx = meshOx, MeshOy = meshOy,
                WorldOx = (int)(wshiftX + meshOx - f.ShiftX), WorldOy = (int)(wshiftY + meshOy - f.ShiftY),
                Layer = 1,
            };
            _built.Remove(key);
            _dungeonKeys.Add(key);
        }
        DungeonLandblock = lb;
        _version++;
    }

    /// <summary>Takes the current dungeon's tiles off the map.</summary>
    /// <remarks>Harmless when there is none.</remarks>
    public void UnregisterDungeon()
    {
        foreach (var key in _dungeonKeys)
        {
            _data.Remove(key);
            _built.Remove(key);
        }
        // Bumps only when something was registered, so RegisterDungeon's opening call on an empty
        // view doesn't count as a second change.
        if (_dungeonKeys.Count > 0 || DungeonLandblock != 0) _version++;
        _dungeonKeys.Clear();
        DungeonLandblock = 0;
    }

    /// <summary>Drops every registered tile and every pick.</summary>
    public void Clear()
    {
        _data.Clear();
        _built.Clear();
        _dungeonKeys.Clear();
        DungeonLandblock = 0;
        // The picks refer to Tile objects that were just dropped, so they go too. The version bump
        // makes the next Emit pick afresh.
        _picks.Clear();
        _cands.Clear();
        _version++;
        LastTriangles = 0;
    }

    public void Register(uint lb, DtMeshData md)
    {
        // The landblock id holds its X index in bits 8 to 15 and its Y index in bits 0 to 7. For
        // 0x1234, X 18 gives 3456 m and Y 52 gives 9984 m.
        int meshOx = (int)(lb >> 8 & 255) * 192, meshOy = (int)(lb & 255) * 192;
        // A ground tile's world origin is its mesh origin.
        _data[lb] = new Reg { Md = md, MeshOx = meshOx, MeshOy = meshOy, WorldOx = meshOx, WorldOy = meshOy, Layer = 0 };
        _built.Remove(lb);      // rebuilt from the new mesh on demand
        _version++;
    }

    public void Unregister(uint lb)
    {
        // Only a key that was really registered bumps the version.
        if (_data.Remove(lb)) { _built.Remove(lb); _version++; }
    }

    public int TileCount => _data.Count;

    /// <summary>Triangles handed to the sink on the last Emit.</summary>
    public int LastTriangles { get; private set; }

    /// <summary>Cut one landblock's navigation mesh into floor triangles and wall edges.</summary>
    internal static Tile BuildTile(uint lb, DtMeshData md)
    {
        int meshOx = (int)(lb >> 8 & 255) * 192, meshOy = (int)(lb & 255) * 192;
        return BuildTile(md, meshOx, meshOy, meshOx, meshOy);
    }

    /// <summary>
    /// Cut a mesh into floor triangles and wall edges. The floor comes off a
    /// polygon's detail triangles where it has any, else off a fan from its
    /// first vertex; a wall is a polygon edge with no neighbour.
    /// </summary>
    internal static Tile BuildTile(DtMeshData md, int meshOx, int meshOy, int worldOx, int worldOy)
    {
        var tile = new Tile { OriginX = worldOx, OriginY = worldOy };

        // Vertices are kept relative to the mesh's own corner.
        float ox = meshOx, oy = meshOy;
        // Takes a vertex in the mesh's order (horizontal, height, horizontal) and makes the two
        // horizontal axes relative to the mesh corner. Height is kept as is.
        void Vtx(List<float> to, float y, float up, float ns)
        {
            to.Add(y - ox);
            to.Add(up);
            to.Add(ns - oy);
        }

        // Only a capacity hint: fan-filled polygons add triangles beyond the detail count, and the
        // list grows.
        var floor = new List<float>(md.header.detailTriCount * 9);  // nine floats per detail triangle
        var walls = new List<float>();
        for (int i = 0; i < md.header.polyCount; i++)
        {
            var p = md.polys[i];
            if (p.GetPolyType() != DtPoly.DT_POLYTYPE_GROUND) continue;  // an off-mesh connection isn't ground
            int n = p.vertCount;

            // A wall is a polygon edge with nothing on the other side of it.
            for (int k = 0; k < n; k++)
            {
                // An edge linked to another tile is non-zero as well, so a border shared with a
                // neighbouring tile draws no wall.
                if (p.neis[k] != 0) continue;           // something's there: walkable over
                // The last edge wraps to the first vertex: with four vertices, edge 3 runs from
                // vertex 3 to vertex 0.
                int a = p.verts[k] * 3, b = p.verts[(k + 1) % n] * 3;
                Vtx(walls, md.verts[a], md.verts[a + 1], md.verts[a + 2]);
                Vtx(walls, md.verts[b], md.verts[b + 1], md.verts[b + 2]);
            }

            var dms = md.detailMeshes;
            // Detail meshes are used only when present and covering this polygon; otherwise the
            // fan below fills it.
            if (dms != null && i < dms.Length && dms[i].triCount > 0)
            {
                var d = dms[i];
                for (int t = 0; t < d.triCount; t++)
                    for (int c = 0; c < 3; c++)
                    {
                        // Detail triangles take four entries each, three vertex indices and a
                        // flags entry, which is why c stops at 3.
                        int w = md.detailTris[(d.triBase + t) * 4 + c];
                        if (w < n)          // one of the polygon's own vertices
                        {
                            int vi = p.verts[w] * 3;
                            Vtx(floor, md.verts[vi], md.verts[vi + 1], md.verts[vi + 2]);
                        }
                        else                // a vertex the detail pass added
                        {
                            // Indices from n on count into the detail vertices from vertBase: with
                            // n = 5, index 7 is the polygon's third detail vertex.
                            int vi = (d.vertBase + w - n) * 3;
                            Vtx(floor, md.detailVerts[vi], md.detailVerts[vi + 1], md.detailVerts[vi + 2]);
                        }
                    }
            }
            else
            {
                // A polygon without detail triangles: a fan over its own vertices.
                for (int v = 1; v + 1 < n; v++)
                    foreach (int c in new[] { 0, v, v + 1 })
                    {
                        // v runs from 1 to n - 2, so n vertices give n - 2 triangles. A hexagon
                        // gives (0,1,2), (0,2,3), (0,3,4), (0,4,5).
                        int vi = p.verts[c] * 3;
                        Vtx(floor, md.verts[vi], md.verts[vi + 1], md.verts[vi + 2]);
                    }
            }
        }
        tile.Floor = floor.ToArray();
        tile.Walls = walls.ToArray();
        return tile;
    }

    // The tile a key points at, cut on first use and kept; null for a key
    // with no registered mesh.
    private Tile TileFor(uint key)
    {
        switch (_built.TryGetValue(key, out var tile))
        {
            // A cached null comes back as null too.
            case true: return tile;
        }
        // A key without a mesh caches null. Register drops that entry when a mesh arrives.
        tile = _data.TryGetValue(key, out var r)
            ? BuildTile(r.Md, r.MeshOx, r.MeshOy, r.WorldOx, r.WorldOy)
            : null!;
        _built[key] = tile;
        return tile;
    }

    /// <summary>
    /// What to draw: the radius and the triangle budget, which parts, how far
    /// above the mesh and how tall the walls, the height band that counts as
    /// this level, the colours, the layer, and the origin to emit against.
    /// </summary>
    internal readonly struct Options
    {
        public Options(float radius, int maxTriangles, bool floor, bool walls,
            float lift = 0.15f, float wallHeight = 1.5f, float maxUpDown = 20f,
            uint floorColor = NavMeshView.DefaultFloorColor, uint wallColor = NavMeshView.DefaultWallColor, int layer = 0,
            double frameX = double.NaN, double frameY = double.NaN)
        { Radius = radius; MaxTriangles = maxTriangles; Floor = floor; Walls = walls;
          Lift = lift; WallHeight = wallHeight; MaxUpDown = maxUpDown;
          FloorColor = floorColor; WallColor = wallColor; Layer = layer;
          FrameX = frameX; FrameY = frameY; }
        public readonly float Radius;           // metres around the anchor
        public readonly int MaxTriangles;       // budget across both passes
        public readonly bool Floor;
        public readonly bool Walls;
        public readonly float Lift;             // metres above the navmesh, so it doesn't sit in the ground
        public readonly float WallHeight;       // metres a wall is drawn up from its base edge
        public readonly float MaxUpDown;        // metres above/below the anchor that still count as this level
        public readonly uint FloorColor;
        public readonly uint WallColor;
        public readonly int Layer;              // 0 the ground, 1 a dungeon
        /// <summary>
        /// The origin every triangle is emitted against. NaN means the
        /// corner of the landblock the anchor stands in.
        /// </summary>
        public readonly double FrameX, FrameY;
    }

    // Wall distances are scaled by this, so walls win the budget over floor at the same range.
    private const float WallPriority = 0.25f;

    // How far the anchor may move before the picks are taken again.
    private const float RepickMetres       = 1.5f;

    // What the picker chose last time, so a frame that is still standing
    // on the same spot redraws it instead of looking over the map again.
    private readonly List<Pick> _picks = new();
    private readonly List<Pick> _cands = new();             // one sweep's candidates, kept across picks
    /// <summary>
    /// _version starts at 0, so -1 never matches before the first pick.
    /// </summary>
    private int _pickVersion = -1;
    private double _pickX = double.NaN;             // the spot the picks above were taken at
    /// <summary>
    /// Only _pickX is tested for NaN, so this one needs no marker.
    /// </summary>
    private double _pickY = 0;
    private float  _pickZ = float.NaN;             // the height they were taken around
    private float _pickRadius;
    private float _pickUpDown;
    private int _pickBudget;
    private bool _pickFloor;
    private bool _pickWalls;

    private readonly struct Pick
    {
        public Pick(Tile t, int index, bool wall, float key)
        { T = t; Index = index; Wall = wall; Key = key; }
        public readonly Tile T;
        public readonly int Index;      // Floor or Walls triangle within the tile
        public readonly bool Wall;
        public readonly float Key;      // squared distance from the pick origin; Repick sorts the field by it
    }

    /// <summary>
    /// Writes the navmesh near (<paramref name="px"/>, <paramref name="py"/>, <paramref name="pz"/>) to the sink,
    /// placed relative to the frame origin. Returns the number of triangles written.
    /// </summary>
    public int Emit(INav3DSink sink, double px, double py, double pz, in Options o)
    {
        LastTriangles = 0;
        // An early return leaves the previous picks in place for the next call.
        if (_data.Count == 0 || o.MaxTriangles <= 0 || !(o.Floor || o.Walls)) return 0;

        // The picks are reused until the mesh, the spot or the request changes.
        double dx = px - _pickX, dy = py - _pickY;
        if (_version != _pickVersion // the build changed underneath us
            || double.IsNaN(_pickX)     // first pick
            || dx * dx + dy * dy > RepickMetres * RepickMetres             // walked off
            || Math.Abs(pz - _pickZ) > 2                                  // or crossed a level
            || o.Radius != _pickRadius || o.MaxTriangles != _pickBudget || o.Floor != _pickFloor || o.Walls != _pickWalls
            || o.Layer != _pickLayer || o.MaxUpDown != _pickUpDown)
            Repick(px, py, (float)pz, o);

        // Triangles are placed relative to a landblock corner: the frame
        // given, else the corner of the landblock the anchor stands in.
        double fx = double.IsNaN(o.FrameX) ? Math.Floor(px / TileSize) * TileSize : o.FrameX;
        double fy = double.IsNaN(o.FrameY) ? Math.Floor(py / TileSize) * TileSize : o.FrameY;

        int n = 0;
        foreach (var pick in _picks)
        {
            var t = pick.T;
            // The subtraction runs in double before the cast, so the floats stay small near the
            // frame.
            float x = (float)(t.OriginX - fx), y = (float)(t.OriginY - fy);
            if (!pick.Wall)
            {
                var f = t.Floor;
                int c = pick.Index * 9;
                // The lift goes on the height component only.
                sink.Triangle(x + f[c], f[c + 1] + o.Lift, y + f[c + 2],
                              x + f[c + 3], f[c + 4] + o.Lift, y + f[c + 5],
                              x + f[c + 6], f[c + 7] + o.Lift, y + f[c + 8],
                              o.FloorColor);
                n++;
            }
            else
            {
                var w = t.Walls;
                int c = pick.Index * 6;
                float ux = x + w[c], uz = w[c + 1] + o.Lift, uy = y + w[c + 2];
                float vx = x + w[c + 3], vz = w[c + 4] + o.Lift, vy = y + w[c + 5];
                // A vertical quad is two triangles: its base edge up by WallHeight.
                sink.Triangle(ux, uz, uy, vx, vz, vy, vx, vz + o.WallHeight, vy, o.WallColor);
                sink.Triangle(ux, uz, uy, vx, vz + o.WallHeight, vy, ux, uz + o.WallHeight, uy, o.WallColor);
                n += 2;
            }
        }
        LastTriangles = n;
        return n;
    }

    /// <summary>
    /// Picks <paramref name="o"/>'s triangles around (<paramref name="px"/>, <paramref name="py"/>, <paramref name="pz"/>) and remembers them,
    /// without drawing anything. Candidates within the radius and the height
    /// band are scored by squared distance, walls scaled down; when they don't
    /// all fit the budget the closest are kept.
    /// </summary>
    private void Repick(double px, double py, float pz, in Options o)
    {
        _picks.Clear();
        _cands.Clear();
        float rr = o.Radius, r2 = rr * rr;
        int asked = 0;
        foreach (var kv in _data)
        {
            var lb = kv.Key;
            // Only the requested layer is scanned, so ground and dungeon tiles never mix in one
            // pick.
            if (kv.Value.Layer != o.Layer) continue;
            float oxw = kv.Value.WorldOx, oyw = kv.Value.WorldOy;
            // Distance from the anchor to the tile's square, 0 inside it. A tile spanning 0 to 192
            // with px = 200 gives 8. Tiles beyond the radius are neither cut nor scanned.
            double cdx = Math.Max(Math.Max(oxw - px, px - (oxw + TileSize)), 0);
            double cdy = Math.Max(Math.Max(oyw - py, py - (oyw + TileSize)), 0);
            if (cdx * cdx + cdy * cdy > r2) continue;
            var tile = TileFor(lb);
            if (tile == null) continue;
            // Triangle coordinates are relative to the tile's origin, so
            // distances are measured from there.
            float originX = tile.OriginX - (float)px, originY = tile.OriginY - (float)py;

            if (o.Floor)
            {
                var f = tile.Floor;
                int count = tile.FloorCount;
                for (int i = 0, c = 0; i < count; i++, c += 9)
                {
                    // A triangle is judged by its centroid, so a large one near the edge of the
                    // radius can reach past it.
                    float tdx = originX + (f[c] + f[c + 3] + f[c + 6]) / 3f;
                    float tdy = originY + (f[c + 2] + f[c + 5] + f[c + 8]) / 3f;
                    float t2 = tdx * tdx + tdy * tdy;
                    if (t2 > r2) continue;
                    // The height band is tested on the mean height of the three vertices.
                    if (Math.Abs((f[c + 1] + f[c + 4] + f[c + 7]) / 3f - pz) > o.MaxUpDown) continue;
                    _cands.Add(new Pick(tile, i, false, t2));
                    // asked counts triangles, with a wall costing 2, so it compares directly with
                    // MaxTriangles.
                    asked++;
                }
            }
            if (o.Walls)
            {
                var w = tile.Walls;
                int count = tile.WallCount;
                for (int i = 0, c = 0; i < count; i++, c += 6)
                {
                    float tdx = originX + (w[c] + w[c + 3]) * 0.5f;
                    float tdy = originY + (w[c + 2] + w[c + 5]) * 0.5f;
                    float t2 = tdx * tdx + tdy * tdy;
                    if (t2 > r2) continue;
                    if (Math.Abs((w[c + 1] + w[c + 4]) * 0.5f - pz) > o.MaxUpDown) continue;
                    // Scaling a squared distance by 0.25 halves the distance: a wall 20 m off
                    // ranks with floor 10 m off.
                    _cands.Add(new Pick(tile, i, true, t2 * WallPriority));
                    asked += 2;
                }
            }
        }
        if (asked > o.MaxTriangles)                 // skip the sort when everything asked for fits
            _cands.Sort((a, b) => a.Key.CompareTo(b.Key));
        int spent = 0;
        foreach (var c in _cands)
        {
            int cost = c.Wall ? 2 : 1;
            // After the sort, the first candidate that doesn't fit ends the loop, and a cheaper
            // floor triangle behind an overflowing wall isn't tried. With budget 5, 4 spent and a
            // wall next, one slot stays empty.
            if (spent + cost > o.MaxTriangles)
            {
                if (asked <= o.MaxTriangles) continue;
                break;                              // sorted: nothing further on fits
            }
            _picks.Add(c);
            spent += cost;
        }
        _cands.Clear();
        _pickVersion = _version;
        // The whole request is remembered so Emit can tell when any part of it changes.
        _pickX = px; _pickY = py; _pickZ = pz;
        _pickRadius = o.Radius;
        _pickUpDown = o.MaxUpDown;
        _pickBudget = o.MaxTriangles;
        _pickFloor = o.Floor;
        _pickWalls = o.Walls;
        _pickLayer = o.Layer;
    }
}

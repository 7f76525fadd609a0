using System.Text;
using DotRecast.Core;
using DotRecast.Detour;
using DotRecast.Detour.Io;

namespace ElvaTo.Routing;

/// <summary>
/// On-disk format for dungeon tiles: one file per land block, holding its tiles plus a tile-coordinate
/// shift. Plain binary, no .NET serializer.
/// </summary>
internal sealed class DungeonTileFile
{
    public const string Prefix = "dun_";
    public const string Extension = ".tile";
    private const uint Magic = 0x47444E52; // "RNDG" on disk
    private const int Version = 1;
    public const float TileSize = 192f;

    public int ShiftX { get; }
    public int ShiftY { get; }
    public IReadOnlyList<DtMeshData> Tiles { get; }
    public DungeonTileFile(int shiftX, int shiftY, IReadOnlyList<DtMeshData> tiles)
    { ShiftX = shiftX; ShiftY = shiftY; Tiles = tiles; }

    /// <summary>
    /// For example, lb 0x1A gives "dun_001A.tile".
    /// </summary>
    public static string FileName(uint lb) => $"{Prefix}{lb:X4}{Extension}";

    // Header is [magic u32][version i32][shiftX i32][shiftY i32][count i32], then per tile a
    // length-prefixed blob.
    public static void Write(string path, int shiftX, int shiftY, IReadOnlyList<DtMeshData> tiles)
    {
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var bw = new BinaryWriter(fs))
        {
            bw.Write(Magic); bw.Write(Version); bw.Write(shiftX); bw.Write(shiftY); bw.Write(tiles.Count);
            foreach (var t in tiles)
            {
                // Serialize each tile to a blob first so it can be written length-prefixed.
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps ms usable after this writer is disposed, since its length
                    // and buffer are read below.
                    using (var blob = new BinaryWriter(ms, Encoding.UTF8, true))
                    {
                        new DtMeshDataWriter().Write(blob, t, RcByteOrder.BIG_ENDIAN, false);
                    }
                    bw.Write((int)ms.Length);
                    // GetBuffer can be longer than the data written, so only Length bytes are
                    // copied.
                    bw.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }
        // Writing to a temp file and then overwriting keeps a reader from ever seeing a
        // half-written file.
        File.Move(tmp, path, true);
    }

    /// <summary>Read a dungeon file; null on any failure. <paramref name="vertsPerPoly"/> is the build's
    /// max verts per poly — DotRecast's reader needs it.</summary>
    public static DungeonTileFile? Read(string path, int vertsPerPoly = 6)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            if (br.ReadUInt32() != Magic) return null;
            if (br.ReadInt32() != Version) return null;
            var shiftX = br.ReadInt32(); var shiftY = br.ReadInt32();
            int count = br.ReadInt32();
            // Caps the list allocation when the header is corrupt.
            if (count < 0 || count > 4096) return null;
            var tiles = new List<DtMeshData>(count);
            for (int i = 0; i < count; i++)
            {
                int blobLen = br.ReadInt32();
                // A length beyond the remaining bytes marks a truncated or corrupt file and is
                // rejected before reading.
                if (blobLen <= 0 || blobLen > fs.Length - fs.Position) return null;
                using var blob = new MemoryStream(br.ReadBytes(blobLen));
                using var blobReader = new BinaryReader(blob);
                tiles.Add(new DtMeshDataReader().Read(blobReader, vertsPerPoly));
            }
            return new DungeonTileFile(shiftX, shiftY, tiles);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        { return null; }
    }

    /// <summary>Build a nav mesh over just this dungeon's tiles (at their tile coords).</summary>
    public DtNavMesh BuildNavMesh()
    {
        var mesh = new DtNavMesh();
        var p = new DtNavMeshParams { orig = new DotRecast.Core.Numerics.RcVec3f(0, 0, 0), tileWidth = TileSize, tileHeight = TileSize,
                                      maxTiles = Math.Max(1, Tiles.Count), maxPolys = 65536 };
        mesh.Init(ref p, 6);
        // Tiles go in at the coordinates stored in their own headers; the shift is not applied
        // here.
        foreach (var d in Tiles) mesh.AddTile(d, 0, 0, out _);
        return mesh;
    }
}

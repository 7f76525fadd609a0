using DotRecast.Core;
using DotRecast.Detour;
using DotRecast.Detour.Io;

namespace EvriTro.Tests;

/// <summary>
/// A navmesh tile for landblock A9B4 (round 42.3N, 33.7E), written with the stand-in's writer: open
/// ground of 12-unit squares at height 0, with a building (cells 12-13 by 10-11) and a wall (cells
/// 5, 8-14) left out.
/// </summary>
internal static class NavFixture
{
    public const int Lx = 0xA9, Ly = 0xB4, Cells = 16;
    public const float Cell = 12f;

    public static bool Solid(int cx, int cy) => (cx is 12 or 13 && cy is 10 or 11) || (cx == 5 && cy is >= 8 and <= 14);

    public static void Write(string navDir)
    {
        Directory.CreateDirectory(navDir);
        var verts = new List<float>();
        for (int y = 0; y <= Cells; y++)
            for (int x = 0; x <= Cells; x++)
                verts.AddRange(new[] { Lx * 192f + x * Cell, 0f, Ly * 192f + y * Cell });
        int V(int x, int y) => y * (Cells + 1) + x;
        var index = new Dictionary<(int, int), int>();
        for (int y = 0; y < Cells; y++)
            for (int x = 0; x < Cells; x++)
                if (!Solid(x, y)) index[(x, y)] = index.Count;
        var polys = new DtPoly[index.Count];
        foreach (var ((x, y), i) in index)
        {
            var p = new DtPoly(6) { vertCount = 4 };
            int[] corners = { V(x, y), V(x + 1, y), V(x + 1, y + 1), V(x, y + 1) };
            (int dx, int dy)[] across = { (0, -1), (1, 0), (0, 1), (-1, 0) };
            for (int k = 0; k < 4; k++)
            {
                p.verts[k] = corners[k];
                var (nx, ny) = (x + across[k].dx, y + across[k].dy);
                p.neis[k] = index.TryGetValue((nx, ny), out int n) ? n + 1
                    : nx < 0 || ny < 0 || nx >= Cells || ny >= Cells ? DtNavMesh.DT_EXT_LINK | k * 2 : 0;
            }
            polys[i] = p;
        }
        var data = new DtMeshData { verts = verts.ToArray(), polys = polys };
        data.header.x = Lx;
        data.header.y = Ly;
        data.header.polyCount = polys.Length;
        data.header.vertCount = verts.Count / 3;
        using var w = new BinaryWriter(File.Create(Path.Combine(navDir, $"nav_{Lx << 8 | Ly:X4}.tile")));
        new DtMeshDataWriter().Write(w, data, RcByteOrder.LITTLE_ENDIAN, false);
    }
}

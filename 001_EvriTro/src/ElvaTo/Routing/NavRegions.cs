using DotRecast.Detour;

namespace ElvaTo.Routing;

/// <summary>
/// The navmesh's own picture of which polygons belong together: the
/// ground polygons of a mesh tile joined through their own neighbour refs
/// into connected regions. Links to other tiles and off-mesh connections
/// join nothing here.
/// </summary>
internal static class NavRegions
{
    /// <summary>
    /// A region id per POLYGON for one mesh, in the mesh's own polygon order.
    /// Regions are numbered in the order of their first polygon.
    /// </summary>
    public static int[] Build(DtMeshData md, out int count)
    {
        int pc = md.header.polyCount;
        var parent = new int[pc];
        // Path halving: each step points a node at its grandparent, keeping the trees shallow.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < pc; i++) parent[i] = i;
        for (int i = 0; i < pc; i++)
        {
            var p = md.polys[i];
            if (p.GetPolyType() != DtPoly.DT_POLYTYPE_GROUND) continue;      // an offmesh entry joins nothing through its own edge slots
            for (int e = 0; e < p.vertCount; e++)
            {
                int nr = p.neis[e];
                if (nr == 0) continue;                               // an unlinked edge: no adjacency there
                if ((nr & DtNavMesh.DT_EXT_LINK) != 0) continue;     // a link to another tile: not a polygon on this mesh
                // Stored plus one because 0 marks no neighbour.
                int j = nr - 1;                                      // the neighbour's index, stored plus one
                if (j < 0 || j >= pc) continue;
                int a = Find(i), b = Find(j);
                // The smaller index becomes the root, so every set's root is its lowest polygon.
                // Numbering by root below then follows first-polygon order.
                if (a != b) { if (a < b) parent[b] = a; else parent[a] = b; }
            }
        }
        // Every polygon gets a region, the skipped non-ground ones included.
        var region = new int[pc];
        var label = new int[pc];                 // root -> region id, -1 until assigned
        for (int i = 0; i < pc; i++) label[i] = -1;
        count = 0;
        for (int i = 0; i < pc; i++)
        {
            int r = Find(i);
            if (label[r] < 0) label[r] = count++;
            region[i] = label[r];
        }
        return region;
    }

    /// <summary>An equality key for "is this the same mesh build" across a swap.</summary>
    public static (int Polys, int Verts, int DetailTris) Fingerprint(DtMeshData md)
        => (md.header.polyCount, md.header.vertCount, md.header.detailTriCount);
}

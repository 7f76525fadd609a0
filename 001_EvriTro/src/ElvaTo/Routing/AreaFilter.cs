using DotRecast.Core.Numerics;
using DotRecast.Detour;

namespace ElvaTo.Routing;

/// <summary>
/// Query filter that delegates to an inner filter but additionally blocks any polygon whose centroid
/// lies in a forbidden map region, except the two "allowed" polys.
/// </summary>
internal sealed class AreaFilter : IDtQueryFilter
{
    private readonly IDtQueryFilter _inner;
    /// <summary>Map (x,y) -> inside-forbidden predicate. Null = no extra exclusion.</summary>
    public Func<double, double, bool>? Inside;
    public long AllowA, AllowB;

    public AreaFilter(IDtQueryFilter inner) => _inner = inner;

    public bool PassFilter(long refs, DtMeshTile tile, DtPoly poly)
    {
        if (!_inner.PassFilter(refs, tile, poly)) return false;
        // The allowed refs skip the region test so start and goal polys inside a forbidden region
        // stay usable; zero-vertex polys pass to avoid dividing by zero.
        if (Inside == null || refs == AllowA || refs == AllowB || poly.vertCount == 0) return true;
        var v = tile.data.verts;
        double cx = 0, cz = 0;
        // Averages x and z over the poly's verts, 3 floats each; x values 0, 3, 6 give a centre x
        // of 3.
        for (int i = 0; i < poly.vertCount; i++) { int o = poly.verts[i] * 3; cx += v[o]; cz += v[o + 2]; }
        return !Inside(cx / poly.vertCount, cz / poly.vertCount);
    }

    public float GetCost(RcVec3f pa, RcVec3f pb, long prevRef, DtMeshTile? prevTile, DtPoly? prevPoly,
                         long curRef, DtMeshTile? curTile, DtPoly? curPoly, long nextRef, DtMeshTile? nextTile, DtPoly? nextPoly)
        => _inner.GetCost(pa, pb, prevRef, prevTile, prevPoly, curRef, curTile, curPoly, nextRef, nextTile, nextPoly);
}

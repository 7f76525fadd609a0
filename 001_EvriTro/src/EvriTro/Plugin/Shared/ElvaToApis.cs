namespace EvriTro.Plugin.Shared;

/// <summary>"ElvaTo.Routes" v1: JSON requests for route jobs, and their state.</summary>
public unsafe struct ElvaToRoutesApiV1
{
    public const string InterfaceName = "ElvaTo.Routes";
    public const uint InterfaceVersion = 1;

    public uint Version;
    public uint StructSize;
    /// <summary>A request's JSON in, the accepted job (or an error) out; returns the job id, 0 for none.</summary>
    public delegate* unmanaged[Cdecl]<byte*, byte**, int> Request;
    /// <summary>A job's JSON; returns 1 once the job is over.</summary>
    public delegate* unmanaged[Cdecl]<int, byte**, int> Poll;
}

/// <summary>"ElvaTo.Path" v1-3: walkable paths over the live navmesh.</summary>
public unsafe struct ElvaToPathApiV1
{
    public const string InterfaceName = "ElvaTo.Path";

    public uint Version;
    public uint StructSize;
    /// <summary>Start, goal (x, y, z up); corners out as x, y, z; returns 1 ok, 2 partial, 0 no way, -1 no navmesh.</summary>
    public delegate* unmanaged[Cdecl]<double, double, double, double, double, double, double*, int, int*, int> FindPath;
    /// <summary>As FindPath, with flags (1 bend round portals, 2 push from walls, 4 accept partial), the most
    /// tiles loaded, and info: length, end distance, polygons, portals, bent, pushed.</summary>
    public delegate* unmanaged[Cdecl]<double, double, double, double, double, double, int, int, double*, int, int*, double*, int> FindPathEx;
    /// <summary>1 when the straight line stays on walkable ground, 0 when it leaves it, -1 no navmesh at the start.</summary>
    public delegate* unmanaged[Cdecl]<double, double, double, double, double, double, int> Raycast;
}

namespace EvriTro.Plugin.ElvaTo;

/// <summary>What a /rnav word or a routes-table request asks for.</summary>
internal enum RouteOp { Plan, MakeRoute, MakeLoop, MakePath, Info, Atlas, Go, Stop, Where }

/// <summary>A place a make or go went to, kept in the recent list.</summary>
internal sealed record SavedPlace(string Name, double Ns, double Ew);

using ElvaTo.Routing;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Makes a <see cref="PlannedTrip"/>: the cheapest of walking straight there and, where a Town
/// Network is loaded, walking to one of its entry portals, through the network to an exit, and on.
/// Each teleport (into the network and out of it) costs 360 yards of walking, as TripSummary counts
/// them. No portal or recall links have a source yet, so those kinds are empty.
/// </summary>
internal static class TripPlanner
{
    private const double TeleportYards = 360;
    private static int _nextId;

    public static PlannedTrip Plan(WorldPt start, uint startCell, SavedPlace goal, TownNet? net)
    {
        var from = (start.Ns, start.Ew);
        double Yards(double ns, double ew, double ns2, double ew2) => NavCoords.Distance(ns, ew, ns2, ew2);
        double best = Yards(from.Ns, from.Ew, goal.Ns, goal.Ew);
        var steps = new List<RouteStep>();
        if (net != null)
            foreach (var entry in net.Entries.Where(e => e.OnMap && e.Arrival >= 0))
                for (int x = 0; x < net.Exits.Count; x++)
                {
                    if (net.Walk(entry.Arrival, x) is not { } inside) continue;
                    var exit = PlannedTrip.HubExitPoint(net, RouteStep.Hub(0, 0, "", x))!.Value;
                    double walked = 0;
                    for (int i = 1; i < inside.Points.Count; i++)
                        walked += Math.Sqrt(Math.Pow(inside.Points[i].X - inside.Points[i - 1].X, 2) + Math.Pow(inside.Points[i].Y - inside.Points[i - 1].Y, 2));
                    double cost = Yards(from.Ns, from.Ew, entry.Ns, entry.Ew) + 2 * TeleportYards + walked + Yards(exit.Ns, exit.Ew, goal.Ns, goal.Ew);
                    if (cost >= best) continue;
                    best = cost;
                    steps = new List<RouteStep>
                    {
                        new(entry.Ns, entry.Ew, true, false, entry.Name),
                        RouteStep.Hub(exit.Ns, exit.Ew, net.Exits[x].Name, x),
                        new(goal.Ns, goal.Ew, false, false, "walk"),
                    };
                }
        return new PlannedTrip(Interlocked.Increment(ref _nextId), steps, goal.Name, goal.Ns, goal.Ew, true, start, startCell,
            Array.Empty<TripRecall>());
    }
}

using ElvaTo.Routing;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Walks the player along a trip's walk: each frame PathFollow says which corner is next and
/// WalkSteer turns the player toward it and runs; arriving within the arrival radius ends it.
/// </summary>
internal sealed class GoDriver
{
    private const double CornerReach = 3, Lookahead = 20;
    private const long StuckMs = 5000;

    private readonly WalkSteer _steer = new();
    private List<(double x, double y)> _path = new();
    private int _next;
    private string _goal = "";
    private string _end = "";
    private double _best;
    private long _bestAtMs;

    /// <summary>The routes job the drive answers, when a table started it.</summary>
    public RouteJob? Job { get; private set; }
    public bool Active { get; private set; }

    /// <summary>Starts a drive to the goal; end says what reaching the last point is ("arrived at ..." or why it stops there).</summary>
    public void Start(IEnumerable<WorldPt> path, string goal, string end, RouteJob? job, long nowMs)
    {
        _path = path.Select(p => (p.X, p.Y)).ToList();
        _next = 1;
        _goal = goal;
        _end = end;
        _best = double.MaxValue;
        _bestAtMs = nowMs;
        Job = job;
        Active = true;
        _steer.Reset();
    }

    private double Left(double x, double y)
    {
        if (_next >= _path.Count) return 0;
        double d = Math.Sqrt(Math.Pow(_path[_next].x - x, 2) + Math.Pow(_path[_next].y - y, 2));
        for (int i = _next + 1; i < _path.Count; i++)
            d += Math.Sqrt(Math.Pow(_path[i].x - _path[i - 1].x, 2) + Math.Pow(_path[i].y - _path[i - 1].y, 2));
        return d;
    }

    /// <summary>One frame: the heading to send (NaN none), whether to run, and the drive's end status once over.</summary>
    public (double Heading, bool Run, string? Done) Tick(WorldPt me, double heading, double arrive, long nowMs)
    {
        _next = PathFollow.Advance(_path, _next, me.X, me.Y, CornerReach, arrive, Lookahead, null);
        if (_next >= _path.Count) return Finish(_end);
        double left = Left(me.X, me.Y);
        if (left < _best - 1) { _best = left; _bestAtMs = nowMs; }
        else if (nowMs - _bestAtMs > StuckMs) return Finish($"stuck {NavCoords.FmtDistance(left)} short of {_goal}");
        double desired = Math.Atan2(_path[_next].x - me.X, _path[_next].y - me.Y) * 180 / Math.PI;
        double turn = _steer.Step(desired, heading, nowMs, out bool run);
        return (turn, run, null);
    }

    private (double, bool, string) Finish(string status)
    {
        Active = false;
        return (double.NaN, false, status);
    }

    public string Stop()
    {
        Active = false;
        return "stopped";
    }

    public string Where(WorldPt me) => Active
        ? $"going to {_goal}: {NavCoords.FmtDistance(Left(me.X, me.Y))} left, corner {_next} of {_path.Count - 1}"
        : "not going anywhere — /rnav go <place|coords>";
}

using ElvaTo.Routing;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Walks the player along a trip's legs: each frame PathFollow says which corner is next and
/// WalkSteer turns the player toward it and runs. A leg that ends at a portal uses it once in reach
/// and goes on from where it lands; arriving within the arrival radius at the end of the last leg ends it.
/// </summary>
internal sealed class GoDriver
{
    private const double CornerReach = 3, Lookahead = 20;
    private const long StuckMs = 5000, LandingMs = 10000;

    /// <summary>How near (yards) a leg's portal must be to be used.</summary>
    public const double PortalReach = 5;

    /// <summary>A piece of the drive: the points to walk, and the portal used at their end (null: none).</summary>
    public sealed record Leg(IReadOnlyList<WorldPt> Points, string? Portal);

    private readonly WalkSteer _steer = new();
    private IReadOnlyList<Leg> _legs = Array.Empty<Leg>();
    private int _leg;
    private List<(double x, double y)> _path = new();
    private int _next;
    private string _goal = "";
    private string _end = "";
    private double _best;
    private long _bestAtMs;
    private WorldPt? _usedAt;
    private long _usedAtMs;

    /// <summary>The routes job the drive answers, when a table started it.</summary>
    public RouteJob? Job { get; private set; }
    public bool Active { get; private set; }

    /// <summary>Starts a drive to the goal; end says what reaching the last point is ("arrived at ..." or why it stops there).</summary>
    public void Start(IReadOnlyList<Leg> legs, string goal, string end, RouteJob? job, long nowMs)
    {
        _legs = legs;
        _leg = 0;
        _goal = goal;
        _end = end;
        Job = job;
        Active = true;
        BeginLeg(nowMs);
    }

    private void BeginLeg(long nowMs)
    {
        _path = _legs[_leg].Points.Select(p => (p.X, p.Y)).ToList();
        _next = 1;
        _best = double.MaxValue;
        _bestAtMs = nowMs;
        _usedAt = null;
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

    /// <summary>One frame: the heading to send (NaN none), whether to run, and the drive's end status once over.
    /// usePortal uses the named portal when it is within reach (true when used); portaling is whether the player is in portal space.</summary>
    public (double Heading, bool Run, string? Done) Tick(WorldPt me, double heading, double arrive, long nowMs,
        Func<string, bool> usePortal, bool portaling)
    {
        string? portal = _legs[_leg].Portal;
        if (_usedAt is { } usedAt)
        {
            // Waiting for the landing: out of portal space, and away from where the portal was used.
            if (portaling || me.FlatDistance(usedAt) <= PortalReach)
                return nowMs - _usedAtMs > LandingMs ? Finish($"the {portal} took you nowhere") : (double.NaN, false, null);
            if (++_leg >= _legs.Count) return Finish("went through " + portal);
            BeginLeg(nowMs);
            portal = _legs[_leg].Portal;
        }
        if (portal != null && usePortal(portal))
        {
            _usedAt = me;
            _usedAtMs = nowMs;
            return (double.NaN, false, null);
        }
        bool last = _leg == _legs.Count - 1 && portal == null;
        _next = PathFollow.Advance(_path, _next, me.X, me.Y, CornerReach, last ? arrive : CornerReach, Lookahead, null);
        if (_next >= _path.Count) return Finish(portal == null ? _end : $"no {portal} within {NavCoords.FmtDistance(PortalReach)}");
        double left = Left(me.X, me.Y);
        if (left < _best - 1) { _best = left; _bestAtMs = nowMs; }
        else if (nowMs - _bestAtMs > StuckMs) return Finish($"stuck {NavCoords.FmtDistance(left)} short of {portal ?? _goal}");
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
        ? $"going to {_goal}: {NavCoords.FmtDistance(Left(me.X, me.Y))} left{(_legs[_leg].Portal is { } p ? " to the " + p : "")}, corner {_next} of {_path.Count - 1}"
        : "not going anywhere — /rnav go <place|coords>";
}

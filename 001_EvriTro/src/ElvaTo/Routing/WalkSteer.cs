using System;

namespace ElvaTo.Routing;

/// <summary>
/// Turns the wanted heading into the client's facing, and says when running has to stop to get it.
/// </summary>
internal sealed class WalkSteer {
    public double TurnRateDegPerSec = 270.0;
    public double DeadZoneDeg = 4.0;           // turning in place: no turn within this
    public double RunDeadZoneDeg = 6.0;        // running: no turn within this
    /// <summary>
    /// Stop and resume form a hysteresis: between 20 and 50 degrees off, the current running or
    /// turning-in-place state holds.
    /// </summary>
    public double StopTurnAngleDeg = 50.0;     // stop running to make a turn bigger than this
    public double ResumeTurnAngleDeg = 20.0;   // start running again once facing this closely

    // Turns closer together than this are held back and folded into the next.
    public long MinTurnIntervalMs = 50;

    long _lastTurnMs;
    long _lastCallMs;
    bool _held;
    public bool TurnInPlace { get; private set; }

    /// <summary>
    /// The older steering settings: tighter stop and resume angles, no turn spacing.
    /// </summary>
    public static WalkSteer Legacy() => new() {
        RunDeadZoneDeg = 4.0,
        StopTurnAngleDeg = 20.0,
        ResumeTurnAngleDeg = 10.0,
        MinTurnIntervalMs = 0
    };

    /// <summary>Angular difference wanted - current, folded to [-180, 180].</summary>
    public static double Diff(double a, double b) {
        // C#'s % keeps the sign of the dividend, so d lies in (-360, 360) before folding; Diff(10,
        // 350) is -340, folded to 20.
        double d = (a - b) % 360;
        if (d > 180) d -= 360;
        else if (d < -180) d += 360;
        return d;
    }

    /// <summary>Heading folded to [0, 360).</summary>
    public static double Norm(double deg) => ((deg % 360) + 360) % 360;

    public void Reset() { TurnInPlace = false; _lastTurnMs = 0; _lastCallMs = 0; _held = false; }

    /// <summary>
    /// One decision per call. run: whether to keep running (false while turning in place).
    /// Returns the heading to turn to; NaN when nothing should be sent.
    /// </summary>
    public double Step(double desiredDeg, double currentDeg, long nowMs, out bool run) {
        double d = Diff(Norm(desiredDeg), Norm(currentDeg));
        double ad = Math.Abs(d);
        if (TurnInPlace) { if (ad <= ResumeTurnAngleDeg) TurnInPlace = false; }
        else if (ad > StopTurnAngleDeg) TurnInPlace = true;
        run = !TurnInPlace;

        // Time the client turns between writes: from the last sent turn when one was held back.
        long dt = _held ? nowMs - _lastTurnMs : nowMs - _lastCallMs;
        // A 0 in _lastCallMs or _lastTurnMs means none yet, and Reset puts both back there.
        bool first = _lastCallMs == 0;
        _lastCallMs = nowMs;
        _held = false;

        double dz = TurnInPlace ? DeadZoneDeg : RunDeadZoneDeg;
        if (ad <= dz) return double.NaN;
        // A held turn sets _held, so the next call measures from the last sent turn and folds the
        // held time into its step.
        if (_lastTurnMs != 0 && nowMs - _lastTurnMs < MinTurnIntervalMs) { _held = true; return double.NaN; }

        double horizon = first ? 33 : Math.Clamp(dt, 10, 200);   // no interval to build on yet: assume the tick
        _lastTurnMs = nowMs;
        // The cap per write at 270°/s is 8.91° on the first call and at most 54° after a 200 ms
        // gap.
        double step = TurnRateDegPerSec * horizon / 1000.0;
        return Norm(currentDeg + Math.Clamp(d, -step, step));
    }

    /// <summary>
    /// Where to turn to when stuck, with side as the preferred rotation sign (+1 or -1): the first
    /// open heading of 100, 130, 70 and 160 degrees off, either way round, or straight back when none is.
    /// </summary>
    public static double UnstickHeading(double headingDeg, int side, Func<double, bool>? open) {
        // A side of 0 counts as +1. The order is 100 on the preferred side, then 100 on the other,
        // then 130, 70 and 160; with no test, the first is taken.
        side = side >= 0 ? 1 : -1;
        foreach (var off in new[] { 100.0, 130.0, 70.0, 160.0 })
            foreach (var s in new[] { side, -side }) {
                var h = Norm(headingDeg + s * off);
                if (open == null || open(h)) return h;
            }
        return Norm(headingDeg + 180);
    }
}

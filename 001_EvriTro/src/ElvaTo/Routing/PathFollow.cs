using System;
using System.Collections.Generic;

namespace ElvaTo.Routing;

/// <summary>
/// The lookahead walker's waypoint advance, as a pure function (no client, no clock).
/// </summary>
static class PathFollow {
    /// <summary>The index to steer toward. A reached waypoint advances the index; a waypoint within
    /// lookahead is also passed when the way from the current position to the one after it is clear.
    /// The index never moves back.</summary>
    public static int Advance(IReadOnlyList<(double x, double y)> path, int idx,
        double x, double y, double cornerReach, double arrival, double lookahead,
        Func<double, double, double, double, bool>? clear) {
        // An index already at or past the end is returned unchanged.
        while (idx < path.Count) {
            bool last = idx >= path.Count - 1;
            double d = Dist(path[idx].x, path[idx].y, x, y);
            // The last waypoint uses the arrival radius, and reaching it returns path.Count.
            if (d < (last ? arrival : cornerReach)) { ++idx; continue; }
            // A skip needs the way from the current position to the next waypoint to be clear, and
            // the last waypoint is never skipped.
            if (last || clear == null || d >= lookahead || !clear(x, y, path[idx + 1].x, path[idx + 1].y)) break;
            ++idx;
        }
        return idx;
    }

    static double Dist(double ax, double ay, double bx, double by) =>
        Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
}

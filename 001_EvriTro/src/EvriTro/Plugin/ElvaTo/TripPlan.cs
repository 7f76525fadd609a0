using System;
using System.Collections.Generic;
using System.Text.Json;
using ElvaTo.Routing;

namespace EvriTro.Plugin.ElvaTo;

// ═════════════════════════════════════════════════════════════════════════════════════════════════
//  THE PLANNED TRIP
//
//  A trip is an ordered list of steps, and each step is one of three things:
//
//      walk    — walk to a map position over the navmesh; a portal step then goes through the
//                portal there and continues from where it lands.
//      recall  — cast the spell; the next step begins where the spell lands.
//      hub     — walk through a town's own network to one of its exits.
// ═════════════════════════════════════════════════════════════════════════════════════════════════

/// <summary>A recall spell a trip casts.</summary>
internal readonly record struct TripRecall(string Name, int SpellId, string Command, double CastSeconds);

/// <summary>One trip, as the panel, the command and UseRoute all see it.</summary>
internal sealed class PlannedTrip
{
    /// <summary>How close (units) a trip's points or walks must come to a landblock's centre to cover it.</summary>
    public const double CoverUnits = 288d;

    public readonly int Id;
    public readonly IReadOnlyList<RouteStep> Steps;          // ordered; never empty
    public readonly string Goal;                             // what the minimap calls the destination

    public readonly double GoalNs, GoalEw;                   // the marked map position
    public readonly bool StartOnMap;
    public readonly WorldPt Start;
    public readonly uint StartCell;
    public readonly IReadOnlyList<TripRecall> Recalls;

    /// <summary>Portal where the trip ends.</summary>
    public readonly string EnterPortal, EnterName;

    /// <summary>Whether the trip is live.</summary>
    public readonly bool Live;

    /// <summary>Per step: where its walk starts, or null when that isn't known (after a recall or portal with no fixed
    /// landing). Null on a recall step and on a hub step, which have no walk.</summary>
    public readonly WorldPt?[] WalkFrom;

    /// <summary>Per step: where its walk goes; for a recall, where the spell is cast from; null for a hub step.</summary>
    public readonly WorldPt?[] Point;

    public PlannedTrip(int id, IReadOnlyList<RouteStep> steps, string goal, double goalNs, double goalEw,
                       bool startOnMap, WorldPt start, uint startCell, IReadOnlyList<TripRecall> recalls,
                       string enterPortal = "", string enterName = "", bool live = false)
    {
        Id = id;
        // A plan with no steps becomes a single walk to the goal.
        Steps = steps.Count == 0 ? new[] { new RouteStep(goalNs, goalEw, false, false, "walk") } : new List<RouteStep>(steps).ToArray();
        Goal = goal; GoalNs = goalNs; GoalEw = goalEw;
        StartOnMap = startOnMap; Start = start; StartCell = startCell;
        Recalls = recalls ?? Array.Empty<TripRecall>();
        EnterPortal = enterPortal ?? ""; EnterName = enterName ?? "";
        Live          = live;

        int n = Steps.Count;
        WalkFrom = new WorldPt?[n];
        Point    = new WorldPt?[n];
        WorldPt? at = startOnMap ? start : null;          // where the character IS right now
        for (int i = 0; i < n; i++)
        {
            var s = Steps[i];
            if (s.UseRecall)
            {
                // Cast from where the character stands. On the first step the start is used even
                // when it is off the map.
                Point[i] = at ?? (i == 0 ? start : null);
                // NaN when the spell has no fixed landing: the next step's start is then unknown.
                at = double.IsNaN(s.LandNs) ? null : WorldPt.FromMap(s.LandNs, s.LandEw);
                continue;
            }

            // A hub step is walked through the town's own network, not to a map point; the character
            // ends up at its landing.
            if (s.IsHub)
            {
                at = double.IsNaN(s.LandNs) ? null : WorldPt.FromMap(s.LandNs, s.LandEw);
                continue;
            }

            var dest = WorldPt.FromMap(s.Ns, s.Ew);
            // Null when the trip starts off the map or the previous recall, hub or portal has no
            // fixed landing. Build then gives this step no walk.
            WalkFrom[i] = at;
            Point[i]    = dest;
            // The character's next position: a portal is where it TELEPORTS to;
            // anything else it walks up to and stops, over there.
            at = s.UsePortal
               ? (double.IsNaN(s.LandNs) ? null : WorldPt.FromMap(s.LandNs, s.LandEw))
               : dest;
        }
    }

    public int Count => Steps.Count;

    public bool HasHub
    {
        get { foreach (var s in Steps) if (s.IsHub) return true; return false; }
    }

    /// <summary>True when this trip ends in an entrance: a named entrance is set and the last step goes through a portal.</summary>
    public bool EndsInEntrance => EnterName.Length > 0 && Steps.Count > 0 && Steps[Steps.Count - 1].UsePortal;

    public string PortalName(int i)
        => i == Steps.Count - 1 && EndsInEntrance && EnterPortal.Length > 0
            ? EnterPortal
            : (Steps[i].Label ?? "");

    /// <summary>The recall behind step <paramref name="i"/>, or null if that step isn't one.</summary>
    public TripRecall? RecallOf(int i)
    {
        int k = Steps[i].RecallIndex;
        return k >= 0 && k < Recalls.Count ? Recalls[k] : null;
    }

    public bool Covers(uint landblock, TripPath? path, Func<uint, bool>? inHub)
    {
        // Landblock 0 and the start's own landblock, the upper 16 bits of StartCell, always count
        // as covered.
        if (landblock == 0 || landblock == ((StartCell >> 16) & 0xFFFFu)) return true;
        if (HasHub && inHub is not null && inHub(landblock)) return true;

        // Centre of the landblock: index times 192 plus half of 192. CoverUnits of 288 reaches one
        // and a half landblocks from it.
        double cx = (((landblock >> 8) & 0xFF) * 192d) + 96d;
        double cy = ((landblock        & 0xFF) * 192d) + 96d;
        var pt = new WorldPt(cx, cy, 0d);

        // A landblock counts when any step's end, straight line, landing or built walk comes
        // within CoverUnits of its centre. A path built for another trip is ignored.
        for (int i = 0; i < Steps.Count; i++)
        {
            if (Point[i] is { } dest && dest.FlatDistance(pt) <= CoverUnits) return true;
            if (WalkFrom[i] is { } from && Point[i] is { } to && SegmentDistance(pt, from, to) <= CoverUnits) return true;
            var s = Steps[i];
            // A step whose landing is near this landblock.
            if (!double.IsNaN(s.LandNs))
            {
                var arr = WorldPt.FromMap(s.LandNs, s.LandEw);
                if (arr.FlatDistance(pt) <= CoverUnits) return true;
            }
            // The walk built for this trip's step, where the path belongs to this trip.
            if (path is not null && path.TripId == Id && i < path.Walks.Length && path.Walks[i] is { } ww)
                for (int k = 1; k < ww.Length; k++) if (SegmentDistance(pt, ww[k - 1], ww[k]) <= CoverUnits) return true;
        }
        return false;
    }

    /// <summary>Shortest distance from <paramref name="p"/> to the segment a–b, flat.</summary>
    public static double SegmentDistance(WorldPt p, WorldPt a, WorldPt b)
        => SegmentDistance(p, a, b, out _);

    /// <inheritdoc cref="SegmentDistance(WorldPt,WorldPt,WorldPt)"/>
    /// <param name="t">Where along the segment the closest point is: 0 at <paramref name="a"/>, 1 at <paramref name="b"/>.</param>
    public static double SegmentDistance(WorldPt p, WorldPt a, WorldPt b, out double t)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A segment of near-zero length measures to a. Example: p (5,5), a (0,0), b (10,0) gives t
        // 0.5 and distance 5.
        t = len2 < 1e-9 ? 0 : Math.Clamp((((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / len2, 0, 1);
        double cx = a.X + dx * t, cy = a.Y + dy * t;
        return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    /// <summary>
    /// The walk through the Town Network for hub step <paramref name="i"/>, in world coordinates: from the arrival of the
    /// entry portal taken in the step before, or from where the trip started inside the network, to the step's exit.
    /// </summary>
    public List<WorldPt>? HubWalk(int i, TownNet? net, out string why)
    {
        why = "";
        if (net is null) { why = "the Town Network data (townnet.json) isn't loaded"; return null; }
        var step = Steps[i];
        int exit = step.HubExit;
        if (exit < 0 || exit >= net.Exits.Count) { why = "the Town Network exit isn't in townnet.json"; return null; }

        IReadOnlyList<TownNetPoint>? walk = null;
        if (i > 0 && Steps[i - 1].UsePortal)
        {
            // Entered through a town portal earlier in this trip: the enter point is where that exit lands the player.
            var entry = Steps[i - 1];
            TownNetEntry? nearest = null;
            // Only an on-map entry closer than 2 to the previous portal step's position is taken
            // as where that portal led.
            double best = 2;
            foreach (var e in net.Entries)
            {
                if (!e.OnMap) continue;
                double d = NavCoords.Distance(e.Ns, e.Ew, entry.Ns, entry.Ew);
                if (d < best) { best = d; nearest = e; }
            }
            if (nearest is null || nearest.Arrival < 0) { why = $"the entry portal {entry.Label} isn't in townnet.json"; return null; }
            walk = net.Walk(nearest.Arrival, exit)?.Points;
            if (walk is null) { why = $"townnet.json has no walk from {nearest.Name}'s arrival to the {net.Exits[exit].Name}"; return null; }
        }
        else if (i == 0 && !StartOnMap && net.Contains((StartCell >> 16) & 0xFFFFu))
        {
            // Started inside the network: the first point is exact.
            double lx = Start.X - (((StartCell >> 24) & 0xFF) * 192d);
            double ly = Start.Y - (((StartCell >> 16) & 0xFF) * 192d);
            walk = net.WayTo(exit, lx, ly, 6d, out _);
            if (walk is null) { why = "no Town Network walk to that exit passes where the trip started"; return null; }
        }
        else { why = "the plan doesn't say how it gets into the Town Network"; return null; }

        var pts = new List<WorldPt>(walk.Count);
        foreach (var p in walk)
            pts.Add(new WorldPt(((p.Cell >> 24) & 0xFF) * 192d + p.X, ((p.Cell >> 16) & 0xFF) * 192d + p.Y, p.Z));
        return pts;
    }

    /// <summary>The land-coordinate point of a hub step's exit, for the trip's own walk map.</summary>
    public static WorldPt? HubExitPoint(TownNet? net, RouteStep s)
    {
        // Null without network data, or for an exit index outside the list.
        if (net is null || s.HubExit < 0 || s.HubExit >= net.Exits.Count) return null;
        var ex = net.Exits[s.HubExit];
        return new WorldPt(((ex.Cell >> 24) & 0xFF) * 192d + ex.X, ((ex.Cell >> 16) & 0xFF) * 192d + ex.Y, ex.Z);
    }
}

/// <summary>A trip's distance and time: walking at ten yards a second, each teleport costed as 360 yards of walking, plus
/// the recall cast times — summed over the steps actually walked: a recall step walks nothing, and a portal step ends
/// where the portal is, not where the trip goes next.</summary>
internal sealed class TripSummary
{
    public readonly List<Step> Steps = new();
    public double Yards;
    public int Teleports;
    public double CastSeconds;

    public sealed class Step
    {
        public string Kind = "", Name = "";
        public double Ns = double.NaN, Ew = double.NaN;   // where the step ends, where it has a position
        public double Yards;                              // yards walked to get here
        public double LandNs = double.NaN, LandEw = double.NaN;   // a step's landing, where it has one
    }

    /// <summary>
    /// Seconds walking at 10 yards a second, plus 36 seconds per teleport, plus casts, over 60.
    /// Example: 1200 yards, 2 teleports and 10 s of casts give 202 s, about 3.4 minutes.
    /// </summary>
    public double Minutes => ((Yards / 10d) + (Teleports * 360d / 10d) + CastSeconds) / 60d;

    private static double Length(WorldPt[]? pts)
    {
        double d = 0;
        if (pts is not null)
            for (int i = 1; i < pts.Length; i++) d += pts[i - 1].FlatDistance(pts[i]);
        return d;
    }

    public static TripSummary Of(PlannedTrip trip, TripPath? path)
    {
        var s = new TripSummary();
        // A built path is used only when it was built for this trip. Otherwise walks fall back to
        // straight lines.
        bool walked = path is not null && path.TripId == trip.Id;
        for (int i = 0; i < trip.Count; i++)
        {
            var step = trip.Steps[i];
            var st = new Step();
            if (!double.IsNaN(step.LandNs)) { st.LandNs = step.LandNs; st.LandEw = step.LandEw; }
            if (step.UseRecall)
            {
                var r = trip.RecallOf(i);
                st.Kind = "recall"; st.Name = r?.Name ?? step.Label ?? "";
                // A cast spot is shown only when it is known on the map. An off-map start on the
                // first step leaves NaN.
                if (trip.Point[i] is { } spot && (i > 0 || trip.StartOnMap)) { st.Ns = spot.Ns; st.Ew = spot.Ew; }
                s.CastSeconds += r?.CastSeconds ?? 0;
                // Every recall, hub and portal step counts as one teleport; plain walks add none.
                s.Teleports++;
            }
            else if (step.IsHub)
            {
                // A town hub step: the length of its walk through the Town Network, where one was built.
                st.Kind = "town"; st.Name = step.Label ?? "";
                st.Ns = step.LandNs; st.Ew = step.LandEw;
                // A missing hub walk counts as zero yards, since a hub step has no straight line
                // to fall back on.
                st.Yards = walked && i < path!.Hub.Length ? Length(path.Hub[i]) : 0;
                s.Teleports++;
            }
            else
            {
                st.Kind = step.UsePortal ? "portal" : "walk";
                st.Name = step.UsePortal ? trip.PortalName(i) : (i == trip.Count - 1 ? trip.Goal : (step.Label ?? "walk"));
                // A portal step is the WALK only: it ends where the step aims.
                st.Ns = step.Ns; st.Ew = step.Ew;
                var pts = walked && i < path!.Walks.Length ? path.Walks[i] : null;
                // Built walk length first, then the straight line from start to aim, else zero
                // when either end is unknown.
                st.Yards = pts is not null ? Length(pts)
                         : (trip.WalkFrom[i] is { } from && trip.Point[i] is { } to ? from.FlatDistance(to) : 0);
                if (step.UsePortal) s.Teleports++;        // a portal is one teleport
            }
            s.Yards += st.Yards;
            s.Steps.Add(st);
        }
        return s;
    }

    public void WriteFields(Utf8JsonWriter w)
    {
        w.WriteStartArray("steps");
        foreach (var st in Steps)
        {
            w.WriteStartObject();
            w.WriteString("kind", st.Kind);
            w.WriteString("name", st.Name);
            RouteJson.Num(w, "ns", st.Ns, 4);
            RouteJson.Num(w, "ew", st.Ew, 4);
            RouteJson.Num(w, "yards", st.Yards, 0);
            // The landing is written only when the step has one; NaN means none.
            if (double.IsFinite(st.LandNs)) RouteJson.Place(w, "land", st.LandNs, st.LandEw);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        RouteJson.Num(w, "yards", Yards, 0);
        w.WriteNumber("teleports", Teleports);
        RouteJson.Num(w, "minutes", Minutes, 1);
    }
}

/*
 * Summarises a parsed navigation route for display. Describe makes one pass over the points to
 * build most of the summary: counts of each point kind, names of portals, recalls and chat
 * commands, a bounding box, the start point, the plain waypoint nearest the player, and the
 * landblocks the points fall in. It then adds up walked distance over the pairs from
 * WalkingStretches, samples the landblocks crossed between points, and decides from the plain
 * waypoints whether the route is a dungeon one. WriteJson and ChatLines only read the filled
 * instance. Length uses the same pair walk to give the walked distance alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LegacyUi = EvriTro.Plugin.DalvizoAi.LegacyUi;
using RouteType = EvriTro.Plugin.DalvizoAi.LegacyUi.NavRouteType;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Filled in one pass by Describe. WriteJson and ChatLines only read it.
/// </summary>
internal sealed class RouteInfo
{
    /// A hop longer than this is a teleport, not a walked leg.
    public const double TeleportGapUnits = 600;
    /// <summary>
    /// Spacing of the landblock samples along a walked leg. A leg of 60 gives ceil(60 / 24) = 3
    /// steps, so the points a third and two thirds of the way along are sampled.
    /// </summary>
    private const double SampleUnits = 24;

    // --- What it is ----------------------------------------------------------

    public string Name = "", File = "";
    public string Type = "";
    public string Warning = "";            // the parser's LoadWarning, verbatim
    public string FollowTarget = "";

    // --- Size ----------------------------------------------------------------

    public int Points, Waypoints, Portals, Recalls, Chats, Pauses, Others;
    public double Yards;                   // in walking; teleport hops don't count

    // --- Where -----------------------------------------------------------------

    public bool HasBox;
    public double MinNs, MaxNs, MinEw, MaxEw;
    public double CentreNs => (MinNs + MaxNs) / 2;
    public double CentreEw => (MinEw + MaxEw) / 2;

    public bool HasStart;
    public double StartNs, StartEw;
    /// <summary>
    /// Stays NaN when there is no player position, no finite point, or the route is a dungeon one.
    /// NaN is written as JSON null and drops the "from you" text in chat.
    /// </summary>
    public double StartYards = double.NaN;

    /// <summary>
    /// -1 means no nearest waypoint. Otherwise it indexes the route's full point list, not only its
    /// plain waypoints.
    /// </summary>
    public int NearestIndex = -1;
    public double NearestNs, NearestEw;
    public double NearestYards = double.NaN;

    /// <summary>
    /// Copied from a sorted set at the end of Describe, so it is ascending and has no repeats.
    /// </summary>
    public readonly List<uint> Landblocks = new();
    public readonly List<uint> DungeonLandblocks = new();
    /// A route is a dungeon route when over half of its plain waypoints lie
    /// on dungeon landblocks.
    public bool Dungeon;
    public readonly List<string> PortalNames = new(), RecallNames = new(), ChatCommands = new();

    /// <summary>A presentation string for a route type.</summary>
    public static string TypeName(RouteType t) => t switch
    {
        RouteType.Circular => "circular",
        RouteType.Linear   => "linear",
        RouteType.Follow   => "follow",
        RouteType.Once     => "once",
        _ => "unknown",
    };

    /// <summary>A point is a teleport when it recalls or uses a portal NPC.</summary>
    private static bool Teleports(LegacyUi.NavPointType t)
        => t == LegacyUi.NavPointType.Recall || t == LegacyUi.NavPointType.PortalNPC;

    /// <summary>
    /// Converts to world coordinates, floors each one divided by 192 to a grid index, and packs the
    /// pair as (x &lt;&lt; 8) | y, so indices 0x12 and 0x34 give 0x1234. An index outside 0..255
    /// gives uint.MaxValue, which callers treat as no landblock.
    /// </summary>
    private static uint LandblockOf(double ns, double ew)
    {
        double worldX = NavCoords.WorldX(ew), worldY = NavCoords.WorldY(ns);
        int lx = (int)Math.Floor(worldX / 192.0), ly = (int)Math.Floor(worldY / 192.0);
        return (lx < 0 || lx > 255 || ly < 0 || ly > 255) ? uint.MaxValue : (uint)((lx << 8) | ly);
    }

    /// <summary>
    /// isDungeon and spellName may be null. With no dungeon test, no route is a dungeon; with no
    /// spell lookup, recalls are named by spell id. The player position is read only when hasPlayer
    /// is true.
    /// </summary>
    public static RouteInfo Describe(LegacyUi.NavRouteParser route, string name, string file,
        Func<uint, bool>? isDungeon, bool hasPlayer, double playerNs, double playerEw, Func<int, string>? spellName)
    {
        var d = new RouteInfo
        {
            Name = name,
            File = file,
            Type = TypeName(route.RouteType),
            Warning = route.LoadWarning ?? "",
        };

        // A follow route that has points is described like any other; its target is reported only
        // when it has none.
        if (route.RouteType == RouteType.Follow && route.Points.Count == 0)
            d.FollowTarget = route.FollowTargetName;

        var pts = route.Points;
        d.Points = pts.Count;
        var lbs = new SortedSet<uint>();      // landblocks, sorted
        // Plain waypoints only decide whether the route is a dungeon one.
        int ordinary = 0, ordinaryInDungeon = 0;

        // Memoised: many waypoints share a handful of landblocks.
        var dungeonCache = new Dictionary<uint, bool>();
        // A sentinel landblock or a missing test gives false without calling isDungeon. Otherwise
        // each landblock is tested at most once per Describe call.
        bool IsDun(uint lb) => isDungeon != null && lb != uint.MaxValue
            && (dungeonCache.TryGetValue(lb, out var cached) ? cached : dungeonCache[lb] = isDungeon(lb));

        void AddLb(double ns, double ew)
        {
            uint l = LandblockOf(ns, ew);
            if (l != uint.MaxValue) lbs.Add(l);
        }

        // Every point is tallied by kind, even one with non-finite coordinates. Only the position
        // work after the finiteness check is skipped for it.
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            switch (p.Type)
            {
                case LegacyUi.NavPointType.Point: case LegacyUi.NavPointType.Checkpoint: case LegacyUi.NavPointType.Jump:
                    d.Waypoints++; break;
                case LegacyUi.NavPointType.PortalNPC:
                    d.Portals++;
                    if (p.TargetName.Length > 0 && !d.PortalNames.Contains(p.TargetName)) d.PortalNames.Add(p.TargetName);
                    break;
                case LegacyUi.NavPointType.Recall:
                {
                    d.Recalls++;
                    string? sp = spellName?.Invoke(p.SpellId);
                    // Falls back to "spell " plus the invariant-culture id, for example "spell
                    // 1234", when there is no lookup or it returns null or empty. Names keep their
                    // first-seen order and do not repeat.
                    string recallName = string.IsNullOrEmpty(sp) ? "spell " + p.SpellId.ToString(CultureInfo.InvariantCulture) : sp;
                    if (!d.RecallNames.Contains(recallName)) d.RecallNames.Add(recallName);
                    break;
                }
                case LegacyUi.NavPointType.Chat:
                    d.Chats++;
                    if (p.ChatCommand.Length > 0 && !d.ChatCommands.Contains(p.ChatCommand)) d.ChatCommands.Add(p.ChatCommand);
                    break;
                case LegacyUi.NavPointType.Pause:
                    d.Pauses++; break;
                default:
                    d.Others++; break;
            }

            // NaN or infinite coordinates would poison the bounds and distances, so such points
            // add nothing to the box, start, landblocks or nearest waypoint.
            if (!double.IsFinite(p.NS) || !double.IsFinite(p.EW)) continue;

            if (!d.HasBox) { d.HasBox = true; d.MinNs = d.MaxNs = p.NS; d.MinEw = d.MaxEw = p.EW; }
            d.MinNs = Math.Min(d.MinNs, p.NS); d.MaxNs = Math.Max(d.MaxNs, p.NS);
            d.MinEw = Math.Min(d.MinEw, p.EW); d.MaxEw = Math.Max(d.MaxEw, p.EW);

            // The start is the first point with finite coordinates, whatever its kind, so it can
            // be a portal or recall point.
            if (!d.HasStart) { d.HasStart = true; d.StartNs = p.NS; d.StartEw = p.EW; }
            AddLb(p.NS, p.EW);

            // Only plain waypoints vote on dungeon status and can become the nearest waypoint.
            if (LegacyUi.NavRouteParser.IsPlainWaypoint(p.Type))
            {
                ordinary++;
                uint lb = LandblockOf(p.NS, p.EW);
                if (IsDun(lb))
                {
                    ordinaryInDungeon++;
                    if (!d.DungeonLandblocks.Contains(lb)) d.DungeonLandblocks.Add(lb);
                }

                if (hasPlayer)
                {
                    double yds = NavCoords.Distance(playerNs, playerEw, p.NS, p.EW);
                    // The first candidate is always taken, because NearestYards starts as NaN and
                    // any comparison with NaN is false. The strict less-than then keeps the
                    // earliest of equally near waypoints.
                    if (d.NearestIndex < 0 || yds < d.NearestYards)
                    { d.NearestIndex = i; d.NearestNs = p.NS; d.NearestEw = p.EW; d.NearestYards = yds; }
                }
            }
        }

        // Each walked leg is sampled, so the landblocks it crosses are counted,
        // not just those of its two end marks.
        foreach (var (a, b) in WalkingStretches(route))
        {
            double leg = NavCoords.Distance(a.NS, a.EW, b.NS, b.EW);
            d.Yards += leg;
            // Any positive leg gets at least one step. Only interior points at n/steps are
            // sampled, since both ends were added above. A leg of 24 or less adds nothing.
            int steps = (int)Math.Ceiling(leg / SampleUnits);
            for (int n = 1; n < steps; n++)
                AddLb(a.NS + (b.NS - a.NS) * n / steps, a.EW + (b.EW - a.EW) * n / steps);
        }

        d.Landblocks.AddRange(lbs);
        d.DungeonLandblocks.Sort();
        // A route is a dungeon when over half of its waypoints are in one.
        d.Dungeon = ordinary > 0 && ordinaryInDungeon * 2 > ordinary;

        // For dungeon routes the nearest waypoint and a straight-line start
        // distance are not meaningful.
        if (hasPlayer && d.HasStart && !d.Dungeon) d.StartYards = NavCoords.Distance(playerNs, playerEw, d.StartNs, d.StartEw);
        // The vote is strict: 3 of 5 plain waypoints in dungeons makes a dungeon route, 2 of 4
        // does not. Clearing the nearest fields here makes WriteJson write null and ChatLines omit
        // the nearest-waypoint text.
        if (d.Dungeon)
        {
            d.NearestIndex = -1;
            d.NearestYards = double.NaN;
        }
        return d;
    }

    /// <summary>Walked length, skipping the teleport hops.</summary>
    public static double Length(LegacyUi.NavRouteParser route)
    {
        // Sums the same legs that Describe adds into Yards, so the two agree for a route.
        double total = 0;
        foreach (var (a, b) in WalkingStretches(route))
            total += NavCoords.Distance(a.NS, a.EW, b.NS, b.EW);
        return total;
    }

    /// <summary>Every (from, to) pair of adjacent waypoints the character walks:
    /// a leg that starts at a teleport point is skipped, since its far end is
    /// somewhere else, and so is any hop longer than <see cref="TeleportGapUnits"/>.</summary>
    private static IEnumerable<(LegacyUi.NavPoint a, LegacyUi.NavPoint b)> WalkingStretches(LegacyUi.NavRouteParser route)
    {
        var pts = route.Points;
        int n = pts.Count;
        // A circular route of two or more points gets an extra pair, closing the lap from the last
        // point back to the first through the modulo below. Other routes of n points get n - 1
        // pairs. An empty route gives -1, so the loop never runs.
        int pairs = route.RouteType == RouteType.Circular && n > 1 ? n : n - 1;
        for (int i = 0; i < pairs; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % n];
            // Only the leg's starting point is tested: the leg into a recall or portal point is
            // walked, the leg out of it is not.
            if (Teleports(a.Type)) continue;
            if (!double.IsFinite(a.NS) || !double.IsFinite(a.EW) || !double.IsFinite(b.NS) || !double.IsFinite(b.EW)) continue;
            // Any longer jump between points is treated as a teleport and left out of both walked
            // distance and landblock sampling.
            if (NavCoords.Distance(a.NS, a.EW, b.NS, b.EW) > TeleportGapUnits) continue;
            yield return (a, b);
        }
    }

    // --- Output ----------------------------------------------------------------

    public void WriteJson(System.Text.Json.Utf8JsonWriter w)
    {
        // Box, centre, start and nearest are written as null when absent, while follows and
        // warning are left out when empty.
        w.WriteStartObject();
        w.WriteString("name", Name);
        w.WriteString("file", File);
        w.WriteString("type", Type);
        if (FollowTarget.Length > 0) w.WriteString("follows", FollowTarget);
        w.WriteNumber("points", Points);
        w.WriteStartObject("counts");
        w.WriteNumber("waypoints", Waypoints); w.WriteNumber("portals", Portals);
        w.WriteNumber("recalls", Recalls); w.WriteNumber("chats", Chats);
        w.WriteNumber("pauses", Pauses); w.WriteNumber("other", Others);
        w.WriteEndObject();
        RouteJson.Num(w, "yards", Yards, 0);

        if (HasBox)
        {
            w.WriteStartObject("box");
            RouteJson.Num(w, "minNs", MinNs, 4);
            RouteJson.Num(w, "maxNs", MaxNs, 4);
            RouteJson.Num(w, "minEw", MinEw, 4);
            RouteJson.Num(w, "maxEw", MaxEw, 4);
            w.WriteEndObject();
            RouteJson.Place(w, "centre", CentreNs, CentreEw);
        }
        else { w.WriteNull("box"); w.WriteNull("centre"); }

        if (HasStart)
        {
            w.WriteStartObject("start");
            RouteJson.Num(w, "ns", StartNs, 4);
            RouteJson.Num(w, "ew", StartEw, 4);
            // Null when the player position was unknown or the route is a dungeon one, since
            // StartYards is then NaN.
            RouteJson.Num(w, "yards", StartYards, 0);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("start");
        }

        // Tests the index rather than the distance, so the object appears only when Describe found
        // a nearest plain waypoint and did not clear it.
        if (NearestIndex >= 0)
        {
            w.WriteStartObject("nearest");
            w.WriteNumber("index", NearestIndex);
            RouteJson.Num(w, "ns", NearestNs, 4);
            RouteJson.Num(w, "ew", NearestEw, 4);
            RouteJson.Num(w, "yards", NearestYards, 0);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("nearest");
        }

        w.WriteStartArray("landblocks");
        // Each packed landblock is written as upper-case hex padded to four digits, so 0x0A03
        // becomes "0A03".
        foreach (var lb in Landblocks) w.WriteStringValue(lb.ToString("X4", CultureInfo.InvariantCulture));
        w.WriteEndArray();
        w.WriteBoolean("dungeon", Dungeon);
        w.WriteStartArray("dungeonLandblocks");
        foreach (var lb in DungeonLandblocks) w.WriteStringValue(lb.ToString("X4", CultureInfo.InvariantCulture));
        w.WriteEndArray();
        RouteJson.Strings(w, "portals", PortalNames);
        RouteJson.Strings(w, "recalls", RecallNames);
        RouteJson.Strings(w, "chats", ChatCommands);
        if (Warning.Length > 0) w.WriteString("warning", Warning);
        w.WriteEndObject();
    }

    /// <summary>The human-facing lines for chat output.</summary>
    public List<string> ChatLines()
    {
        var lines = new List<string>();
        // The waypoint count always shows, even at zero. Each other kind appears only when its
        // count is positive, e.g. "4 waypoint(s), 1 recall(s)".
        string counts = $"{Waypoints} waypoint(s)"
            + (Portals > 0 ? $", {Portals} portal(s)" : "")
            + (Recalls > 0 ? $", {Recalls} recall(s)" : "")
            + (Chats > 0 ? $", {Chats} command(s)" : "")
            + (Pauses > 0 ? $", {Pauses} pause(s)" : "")
            + (Others > 0 ? $", {Others} other" : "");

        // A follow route with no points gets a short line naming its target. Any other route shows
        // its type, point total, kind counts and walked distance, with " a lap" added for circular
        // routes.
        lines.Add(FollowTarget.Length > 0
            ? $"routeinfo {Name}: follow, follows {FollowTarget}"
            : $"routeinfo {Name}: {Type}, {Points} point(s) ({counts}), {NavCoords.FmtDistance(Yards)} of walking{(Type == "circular" ? " a lap" : "")}");

        // The centre is the midpoint of the box, not an average of the points.
        if (HasBox) lines.Add($"  covers {NavCoords.FmtOne(MinNs, 'N', 'S')} to {NavCoords.FmtOne(MaxNs, 'N', 'S')}, {NavCoords.FmtOne(MinEw, 'E', 'W')} to {NavCoords.FmtOne(MaxEw, 'E', 'W')}; centre {NavCoords.Fmt(CentreNs, CentreEw)}");

        if (HasStart)
        {
            string toYou = double.IsNaN(StartYards) ? "" : ", " + NavCoords.FmtDistance(StartYards) + " from you";
            // The nearest waypoint is mentioned only for circular and linear routes, and only when
            // it is known and not at index 0. It is shown 1-based.
            bool farther = NearestIndex > 0 && !double.IsNaN(NearestYards) && (Type == "circular" || Type == "linear");
            lines.Add("  starts at " + NavCoords.Fmt(StartNs, StartEw) + toYou
                + (farther ? $"; nearest waypoint #{NearestIndex + 1}, {NavCoords.FmtDistance(NearestYards)} away" : ""));
        }

        if (Landblocks.Count > 0)
        {
            const int ShowLb = 12;
            var show = new List<string>();
            // Shows at most the first twelve landblocks, in ascending order. With 15, twelve are
            // listed, followed by "(+3 more)".
            for (int i = 0; i < Landblocks.Count && i < ShowLb; i++) show.Add(Landblocks[i].ToString("X4", CultureInfo.InvariantCulture));
            lines.Add($"  {Landblocks.Count} landblock(s): {string.Join(" ", show)}" + (Landblocks.Count > ShowLb ? $" (+{Landblocks.Count - ShowLb} more)" : ""));
        }

        // Dungeon landblocks are listed either way. They are listed as a dungeon route when over
        // half of the plain waypoints lie in them, and as partly in a dungeon otherwise.
        if (Dungeon)
            lines.Add("  a dungeon route (" + string.Join(" ", DungeonLandblocks.ConvertAll(l => l.ToString("X4", CultureInfo.InvariantCulture))) + ")");
        else if (DungeonLandblocks.Count > 0)
            lines.Add("  partly in a dungeon (" + string.Join(" ", DungeonLandblocks.ConvertAll(l => l.ToString("X4", CultureInfo.InvariantCulture))) + ")");
        if (PortalNames.Count > 0) lines.Add("  portals: " + string.Join(", ", PortalNames));
        if (RecallNames.Count > 0) lines.Add("  recalls: " + string.Join(", ", RecallNames));
        if (ChatCommands.Count > 0) lines.Add("  commands: " + string.Join(", ", ChatCommands));
        if (Warning.Length > 0) lines.Add("  " + Warning);
        return lines;
    }
}

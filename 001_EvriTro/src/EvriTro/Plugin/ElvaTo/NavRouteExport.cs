using EvriTro.Plugin.DalvizoAi.LegacyUi;
using ElvaTo.Routing;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Turns the trip the plugin has worked out into `.nav` route rows an automated walker can follow:
/// plain walking points, portal ties, recall casts (by spell or by chat command followed by a pause)
/// and the walk through a town hub to its exit door.
/// </summary>
internal static class NavRouteExport
{
    /// <summary>How far short of a portal the walk before it stops, in yards.</summary>
    public const double PortalStopShort = 5.0;

    /// <summary>How far short of the end the walk through a hub stops, in yards.</summary>
    public const double HubStopShort = 2.0;

    /// <summary>Milliseconds the pause after a chat-command recall gives the cast to resolve.</summary>
    public const int CommandRecallPauseMs = 20_000;

    /// <summary>Object class written on portal ties.</summary>
    public const int PortalObjectClass = 14;

    /// <summary>
    /// StoppedAt stays -1 only when every step converted. Otherwise it is the failing step's index,
    /// and the rows written before that step stay in Route.
    /// </summary>
    public sealed class Result
    {
        public int Waypoints;
        public int Portals;
        public int Recalls;
        public int Chats;
        public NavRouteParser Route = new() { RouteType = NavRouteType.Once };
        public int StoppedAt = -1;
        public string StopReason = "";
    }

    /// <summary>Converts a trip and its path into walkable `.nav` rows.</summary>
    public static Result Convert(PlannedTrip trip, TripPath path, TownNet net)
    {
        var r = new Result();
        // A path from another trip would pair the wrong walks with these steps, so nothing is
        // written and step 0 is reported.
        if (path.TripId != trip.Id)
        {
            r.StoppedAt = 0;
            r.StopReason = "the path was worked out for another trip";
            return r;
        }

        var here = trip.Start;
        // The height carried forward for points without one; a start with no height begins at 0.
        double lastH = double.IsNaN(trip.Start.H) ? 0 : trip.Start.H;

        void Stop(int i, string why)
        {
            r.StoppedAt = i;
            r.StopReason = $"step {i + 1}: {why}";
        }

        void AddPoint(WorldPt p)
        {
            // A point without a height reuses the last known one, so no row gets a NaN Z.
            if (!double.IsNaN(p.H)) lastH = p.H;
            r.Route.Points.Add(new NavPoint
            {
                Type = NavPointType.Point,
                NS = p.Ns, EW = p.Ew, Z = lastH / 240.0
            });
            r.Waypoints++;
            // A recall with no position of its own is cast from here, the last point written.
            here = p;
        }

        void AddPortal(string name, WorldPt at)
        {
            if (!double.IsNaN(at.H)) lastH = at.H;

            // The portal's own position doubles as its exit point.
            double ns = at.Ns, ew = at.Ew, z = lastH / 240.0;
            r.Route.Points.Add(new NavPoint
            {
                Type = NavPointType.PortalNPC,
                NS = ns, EW = ew, Z = z,
                TargetName = name,
                ObjectClass = PortalObjectClass,
                IsTie = true,
                PortalExitNS = ns, PortalExitEW = ew, PortalExitZ = z
            });
            r.Portals++;
        }

        void Land(RouteStep s)
        {
            // With no landing position, here keeps the point before the move. The landing has no
            // height, so lastH keeps its last value.
            if (!double.IsNaN(s.LandNs)) here = WorldPt.FromMap(s.LandNs, s.LandEw, double.NaN);
        }

        for (int i = 0; i < trip.Count; i++)
        {
            var step = trip.Steps[i];

            if (step.UseRecall)
            {
                if (trip.RecallOf(i) is not { } recall)
                {
                    Stop(i, $"the recall {step.Label} isn't one the plan knows how to cast");
                    return r;
                }

                // A recall is written as a cast by spell id, or as a chat command followed by a
                // pause that gives the cast time to resolve.
                var at = trip.Point[i] ?? here;
                // The recall's height is used for its own rows only and does not update lastH.
                double z1 = (double.IsNaN(at.H) ? lastH : at.H) / 240.0;
                // When a recall has both, the spell id wins and the command is ignored.
                if (recall.SpellId != 0)
                {
                    r.Route.Points.Add(new NavPoint
                    {
                        Type = NavPointType.Recall,
                        NS = at.Ns, EW = at.Ew, Z = z1,
                        SpellId = recall.SpellId
                    });
                    r.Recalls++;
                }
                else if (recall.Command.Length > 0)
                {
                    r.Route.Points.Add(new NavPoint
                    {
                        Type = NavPointType.Chat,
                        NS = at.Ns, EW = at.Ew, Z = z1,
                        ChatCommand = recall.Command
                    });
                    r.Route.Points.Add(new NavPoint
                    {
                        Type = NavPointType.Pause,
                        NS = at.Ns, EW = at.Ew, Z = z1,
                        PauseTimeMs = CommandRecallPauseMs
                    });
                    // Counted once per recall, though two rows (chat and pause) are written.
                    r.Chats++;
                }
                else
                {
                    Stop(i, $"{recall.Name} has neither a spell nor a command");
                    return r;
                }

                Land(step); // where the cast puts the walker down, which the next walk starts from
                continue;
            }

            if (step.IsHub)
            {
                var inside = path.Hub[i];
                var door = PlannedTrip.HubExitPoint(net, step);
                if (inside == null || door == null || net == null)
                {
                    // Called only for its reason text; the route is not changed here.
                    trip.HubWalk(i, net, out string why);
                    Stop(i, $"the walk inside the Town Network isn't known ({(why.Length > 0 ? why : "no townnet.json")})");
                    return r;
                }

                // The walk through the hub, stopped short of its end by `HubStopShort`, then the
                // tie to the exit door.
                var nav = TripPathBuilder.StopShort(inside, HubStopShort);
                // Index 0 is where the walker already stands, so it is skipped.
                for (int w = 1; w < nav.Count; w++) AddPoint(nav[w]);

                // AddPortal does not move here; Land sets the position after the portal.
                AddPortal(net.Exits[step.HubExit].Name, door.Value);
                Land(step);
                continue;
            }

            var walk = path.Walks[i];
            if (walk == null || walk.Length == 0)
            {
                // A null start means the plan has no map position; an empty walk with a start
                // means no path was found.
                if (trip.WalkFrom[i] == null)
                    Stop(i, "it starts where the plan has no map position (inside a dungeon)");
                else
                    Stop(i, "its walk wasn't worked out");
                return r;
            }

            if (step.UsePortal)
            {
                // The walk stops `PortalStopShort` yards short of the portal.
                var stop = TripPathBuilder.StopShort(walk, PortalStopShort);
                for (int w = 1; w < stop.Count; w++) AddPoint(stop[w]); // [0] is where the walker is now

                // The portal sits at the step's own position when the plan has one, at the walk's
                // height; otherwise at the end of the walk.
                var portalAt = trip.Point[i] is { } sp
                    ? sp with { H = walk[^1].H }
                    : walk[^1];
                // This check comes after the walk rows were added, so a stop here leaves them in
                // the route.
                string portal = trip.PortalName(i);
                if (portal.Length == 0)
                {
                    Stop(i, "the portal has no name to look for");
                    return r;
                }

                AddPortal(portal, portalAt);
                Land(step); // where the portal puts the walker down
                continue;
            }

            for (int w = 1; w < walk.Length; w++) AddPoint(walk[w]);
        }

        return r;
    }

    /// <summary>
    /// The file name a route is saved under. Accepts a typed name with or without the extension and
    /// always writes `.nav`: `Ardo` and `Ardo.nav` land on the same file instead of `Ardo.nav.nav`.
    /// </summary>
    public static string FileName(string typed, out string error)
    {
        error = "";
        string t = (typed ?? "").Trim();
        // The match ignores case, so "Ardo.NAV" also becomes "Ardo", and "Ardo .nav" loses the
        // space too.
        if (t.EndsWith(".nav", StringComparison.OrdinalIgnoreCase))
            t = t[..^".nav".Length].TrimEnd();
        if (t.Length == 0)
        {
            error = "give the route a name";
            return "";
        }
        // The error quotes the name as typed, extension included.
        if (t.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || t.Contains("..") || t.Length > 100)
        {
            error = $"'{typed}' can't be used as a file name";
            return "";
        }
        return t;
    }

    /// <summary>
    /// Cleans a destination’s place name into a safe file-name stem: the characters a file name
    /// cannot carry become spaces, runs of spaces collapse, and the result is cut to 60 characters.
    /// </summary>
    public static string SafeName(string text)
    {
        var chars = (text ?? "").ToCharArray();
        var bad = Path.GetInvalidFileNameChars();
        for (int i = 0; i < chars.Length; i++)
            if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = ' ';
        // Splitting on spaces and rejoining collapses runs: "Ardo  Keep " becomes "Ardo Keep".
        // Which characters count as invalid depends on the platform.
        string clean = string.Join(" ", new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The cut can end on a space, which is trimmed, so the result may be shorter than 60.
        return clean.Length > 60 ? clean[..60].TrimEnd() : clean;
    }

    /// <summary>
    /// Writes a converted route, never onto an existing `<name>.nav` unless told to overwrite it.
    /// </summary>
    public static bool Save(string folder, string name, NavRouteParser route, bool overwrite,
        out string path, out bool exists, out string error)
    {
        error = "";
        path = Path.Combine(folder, name + ".nav");
        exists = File.Exists(path);
        // Returns false with an empty error; the caller tells this apart by exists.
        if (exists && !overwrite) return false;

        // The rows are written beside the target first, so a failed write never leaves a
        // half-written .nav at path.
        string tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(tmp, route.ToLines());
            // The overwrite flag is handed to the move as well, so it still refuses an existing
            // file when it is false.
            File.Move(tmp, path, overwrite);
            return true;
        }
        catch (IOException) when (!overwrite && File.Exists(path))
        {
            // The file was created between the check and the move.
            exists = true;
            try { File.Delete(tmp); } catch { }
            return false;
        }
        catch (Exception ex)
        {
            // The target file is left as it was; only the temporary file is removed.
            error = ex.Message;
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }
}

/*
 * Runs the route plug-in: chat commands and queued table jobs both become a RouteRequest that Run
 * carries out, while OnFrame starts at most one queued job per frame and steps the GoDriver toward
 * its goal. Route making, planning and going read data from the NavData folder next to the
 * assembly, and finished routes go to the plug-in's routes folder. Trip hands the job that is
 * running to the driver, so a go job stays open until EndDrive finishes it. The path table's calls
 * build a navmesh from only the tiles round start and goal, each time they are called.
 */
using System.Text.Json;
using DotRecast.Core.Numerics;
using DotRecast.Detour;
using DotRecast.Detour.Io;
using ElvaTo.Routing;
using EvriTro.Plugin.DalvizoAi.LegacyUi;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// The running plug-in: /rnav, the route jobs of the "ElvaTo.Routes" table (one a frame), and the
/// "ElvaTo.Path" table over the navmesh tiles in the NavData folder that ships beside the plug-in. Routes
/// are written to its routes folder; the arrival radius and the recent places are kept in settings.json.
/// </summary>
internal sealed unsafe class ElvaToPlugin
{
    /// <summary>
    /// The recent list is capped at this many; Remember drops anything beyond it.
    /// </summary>
    private const int MaxRecent = 10;
    /// <summary>
    /// IncludeFields is needed because Settings keeps its data in public fields, which
    /// System.Text.Json skips by default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private readonly EvriTroHost _host;
    private readonly CommandReply _reply;
    /// <summary>
    /// The value passed is seconds since the DateTime epoch, mod 100000, times 100, plus 1, so it
    /// lies between 1 and 9,999,901 and differs between loads made in different seconds.
    /// </summary>
    private readonly RouteJobTable _jobs = new((int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000) * 100 + 1);
    private readonly string _folder, _navDir, _routesDir;
    private readonly Settings _settings;
    private readonly GoDriver _driver = new();
    /// <summary>
    /// Set only while OnFrame runs a queued job, so that Trip can give a go job to the driver; chat
    /// requests see null.
    /// </summary>
    private RouteJob? _runningJob;

    private sealed class Settings
    {
        /// <summary>
        /// Arrival radius in yards, 10 when there is no settings.json or it can't be read.
        /// </summary>
        public double Arrive = 10;
        public List<SavedPlace> Recent = new();
    }

    public ElvaToPlugin(EvriTroHost host)
    {
        _host = host;
        _folder = host.PluginFolder(DalvizoPluginInfo.Name);
        // NavData is looked for beside the plug-in assembly, not in the per-plug-in folder that
        // holds settings and routes.
        _navDir = Path.Combine(Path.GetDirectoryName(typeof(ElvaToPlugin).Assembly.Location)!, "NavData");
        _routesDir = Path.Combine(_folder, "routes");
        _reply = new CommandReply("[ElvaTo]", host.WriteChat, host.Log);
        // A missing file gives defaults, and an unreadable one is logged and also gives defaults,
        // so the plug-in always starts with settings.
        try
        {
            var file = Path.Combine(_folder, "settings.json");
            _settings = File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (Exception ex)
        {
            host.Log($"[ElvaTo] settings.json not read: {ex.Message}");
            _settings = new();
        }
        // The command, frame handler and both tables registered here are undone one by one in
        // Stop.
        host.RegisterCommand("rnav", OnCommand);
        host.Frame += OnFrame;
        RoutesInterface.Register(host);
        PathInterface.Register(host);
    }

    public void Stop()
    {
        _host.UnregisterCommand("rnav");
        _host.Frame -= OnFrame;
        RoutesInterface.Release(_host);
        PathInterface.Release(_host);
    }

    /// <summary>
    /// Called after every change to the arrival radius or the recent list; a failed write is only
    /// logged, so the change lasts for this session alone.
    /// </summary>
    private void SaveSettings()
    {
        try { File.WriteAllText(Path.Combine(_folder, "settings.json"), JsonSerializer.Serialize(_settings, Json)); }
        catch (Exception ex) { _host.Log($"[ElvaTo] settings.json not saved: {ex.Message}"); }
    }

    public void LogFromExport(string line)
    {
        // Locking the host serializes these log lines with any other code that locks the same host
        // object.
        lock (_host) _host.Log(line);
    }

    // ------------------------------------------------------------- /rnav

    private void OnCommand(string rest)
    {
        // Splits off the first word only, so for "go Town Square" the word is "go" and args keep
        // their inner space as "Town Square"; an empty command falls through to help.
        var words = rest.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string word = words.Length > 0 ? words[0].ToLowerInvariant() : "help";
        string args = words.Length > 1 ? words[1].Trim() : "";
        switch (word)
        {
            case "help":
                _reply.Ok(string.Join("\n", new[] { RouteOp.MakeRoute, RouteOp.MakeLoop, RouteOp.MakePath, RouteOp.Info }.Select(op => RouteRequest.Usage(op, true))
                    .Concat(new[] { "/rnav plan <place|coords>", "/rnav go <place|coords>", "/rnav stop", "/rnav where", "/rnav atlas <text>" })
                    .Append($"/rnav arrive <yards {NavReplies.ArriveMin:F0}-{NavReplies.ArriveMax:F0}>").Append("/rnav recent [clear]")));
                break;
            case "arrive":
                // With no argument, arrive just reports the current radius; a value that TryArrive
                // rejects leaves the setting unchanged.
                if (args.Length == 0) _reply.Ok(NavReplies.Arrived(_settings.Arrive));
                else if (NavReplies.TryArrive(args, out double yards))
                {
                    _settings.Arrive = yards;
                    SaveSettings();
                    _reply.Ok(NavReplies.Arrived(yards));
                }
                else _reply.Fail(NavReplies.ArriveUsage(args, _settings.Arrive));
                break;
            case "recent":
                // The list is shown after a clear too, so the reply then confirms it is empty.
                if (args.Equals("clear", StringComparison.OrdinalIgnoreCase))
                {
                    _settings.Recent.Clear();
                    SaveSettings();
                }
                _reply.Ok(NavReplies.Recent(_settings.Recent));
                break;
            case "makeroute" or "makeloop" or "makepath" or "routeinfo" or "plan" or "go" or "stop" or "where" or "atlas":
                // The five chat-only words are parsed by ChatRequest and the rest by
                // RouteRequest.FromCommand; either way a null request comes with the error to
                // show.
                var request = word is "plan" or "go" or "stop" or "where" or "atlas"
                    ? ChatRequest(word, args, out string error)
                    : RouteRequest.FromCommand(word, args, out error);
                if (request is null)
                {
                    _reply.Fail(error);
                    break;
                }
                // Chat runs the request at once rather than queueing it, and the result JSON is
                // thrown away.
                var (ok, lines, _) = Run(request);
                _reply.Say(ok, string.Join("\n", lines));
                break;
            default:
                _reply.Fail(NavReplies.Unknown(word));
                break;
        }
        // Replies gathered by Ok, Fail and Say are sent here in one flush.
        _reply.Flush();
    }

    /// <summary>The chat forms the route makers' parser leaves out: plan and go take a place, atlas a text, stop and where nothing.</summary>
    private static RouteRequest? ChatRequest(string word, string args, out string error)
    {
        // Every check below sets error and leaves r half filled; that r is then dropped, because a
        // non-empty error returns null.
        error = "";
        var r = new RouteRequest { FromChat = true, Show = true };
        switch (word)
        {
            case "plan" or "go":
                r.Op = word == "plan" ? RouteOp.Plan : RouteOp.Go;
                if (args.Length == 0) error = $"say where: /rnav {word} <place|coords>";
                else if (args.Length > 200) error = "the place is too long";
                else if (NavCoords.TryParseLoc(args, out double ns, out double ew) && (Math.Abs(ns) > 102 || Math.Abs(ew) > 102)) error = args + " is off the map";
                r.To = args;
                break;
            case "atlas":
                r.Op = RouteOp.Atlas;
                if (args.Length == 0) error = "say what to look for: /rnav atlas <text>";
                r.Search = args;
                break;
            default:
                r.Op = word == "stop" ? RouteOp.Stop : RouteOp.Where;
                if (args.Length > 0) error = $"'{word}' takes nothing more";
                break;
        }
        return error.Length > 0 ? null : r;
    }

    // ------------------------------------------------------------- the routes table

    public string RoutesRequest(string body, out int id)
    {
        // id stays 0 whenever the body can't be parsed or the job can't be added, and the returned
        // string is then an error JSON with usage text.
        id = 0;
        if (RouteRequest.FromJson(body, out string error) is not { } request)
            return RouteJson.Error(error, RouteRequest.UsageFor(body));
        if (_jobs.Add(request, Environment.TickCount64, out error) is not { } job)
            return RouteJson.Error(error, RouteRequest.UsageFor(body));
        id = job.Id;
        return _jobs.Accepted(job);
    }

    public string RoutesPoll(int id, out bool terminal)
    {
        var json = _jobs.PollJson(id, out bool known);
        // An unknown id is reported as terminal too, so a caller polling a lost job stops instead
        // of polling forever.
        terminal = !known || _jobs.Get(id)?.Finished == true;
        return json;
    }

    /// <summary>One queued job a frame (a go job stays working until its drive ends), and the drive.</summary>
    private void OnFrame()
    {
        long now = Environment.TickCount64;
        // At most one job is started per frame, which spreads the work of several queued requests
        // over successive frames.
        if (_jobs.Queued().FirstOrDefault() is { } job)
        {
            _jobs.Start(job, "working", now);
            _runningJob = job;
            var (ok, lines, result) = Run(job.Request);
            _runningJob = null;
            // A go that started is left open with its status text; EndDrive finishes it when the
            // drive ends.
            if (ok && job.Request.Op == RouteOp.Go) _jobs.Update(job, string.Join(" ", lines));
            else _jobs.Finish(job, ok, string.Join(" ", lines), result, now);
        }
        // The driver is only ticked while the player's position is known; otherwise the frame
        // leaves heading and running as they were.
        if (_driver.Active && PlayerPoint() is { } me)
        {
            _host.TryGetHeading(out float heading);
            var (turn, run, done) = _driver.Tick(me, heading, _settings.Arrive, now, UsePortal, _host.Portaling);
            if (done != null) EndDrive(done);
            else
            {
                // A NaN turn means keep the current heading; running is always set, so the driver
                // can start or halt the run each tick.
                if (!double.IsNaN(turn)) _host.SetHeading(turn);
                _host.SetRunning(run);
            }
        }
        _reply.Flush();
    }

    /// <summary>A drive is over: the player stops, chat hears how, and a go job ends as GoOutcome reads it.</summary>
    private void EndDrive(string status)
    {
        // The run is halted before the outcome is reported, so a finished or stopped drive never
        // leaves the player running.
        _host.SetRunning(false);
        bool ok = RouteJobTable.GoOutcome(status, out string outcome);
        _reply.Say(ok, status);
        // Drives started from chat carry no job, so there is nothing to finish for them.
        if (_driver.Job is { } job)
            _jobs.Finish(job, ok, status, RouteJson.Write(w =>
            {
                w.WriteStartObject();
                w.WriteString("outcome", outcome);
                w.WriteEndObject();
            }), Environment.TickCount64);
    }

    // ------------------------------------------------------------- the ops

    private WorldPt? PlayerPoint()
    {
        // A cell whose upper 16 bits are zero has no landblock and is treated as unknown.
        if (!_host.TryGetPosition(_host.GetPlayerId(), out uint cell, out float x, out float y, out float z) || cell >> 16 == 0) return null;
        // The top byte is the landblock column and the next byte its row, each block 192 yards
        // wide: for cell 0xA9B40001 and local x 10, the first coordinate is 169 * 192 + 10 =
        // 32458.
        return new WorldPt((cell >> 24 & 0xFF) * 192d + x, (cell >> 16 & 0xFF) * 192d + y, z);
    }

    /// <summary>Uses the portal of that name that stands within reach of the player; false when none does.</summary>
    private bool UsePortal(string name)
    {
        if (PlayerPoint() is not { } me) return false;
        // A fixed buffer of 256 ids; the count is clamped to it, so objects past the 256th are
        // never checked.
        var ids = new uint[256];
        int n = Math.Min(_host.GetLandscapeObjects(ids), ids.Length);
        // The first object with a matching name, ignoring case, that lies within PortalReach on
        // the ground plane is used; height is ignored by giving it 0.
        for (int i = 0; i < n; i++)
            if (_host.TryGetObjectName(ids[i], out string seen) && seen.Equals(name, StringComparison.OrdinalIgnoreCase)
                && _host.TryGetPosition(ids[i], out uint cell, out float x, out float y, out _)
                && new WorldPt((cell >> 24 & 0xFF) * 192d + x, (cell >> 16 & 0xFF) * 192d + y, 0).FlatDistance(me) <= GoDriver.PortalReach)
                return _host.UseObject(ids[i]);
        return false;
    }

    private void Remember(string name, WorldPt at)
    {
        // The name is removed first, so a place already present moves to the front rather than
        // appearing twice.
        _settings.Recent.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _settings.Recent.Insert(0, new SavedPlace(name, at.Ns, at.Ew));
        // One insert makes the list at most one longer, so removing index MaxRecent drops just the
        // oldest entry.
        if (_settings.Recent.Count > MaxRecent) _settings.Recent.RemoveAt(MaxRecent);
        SaveSettings();
    }

    /// <summary>A job's own finder, so no setting of one make leaks into the next.</summary>
    private TilePathFinder Finder() => new(_navDir, NavGraph.Load(Path.Combine(_navDir, "navgraph.bin"))!, Array.Empty<PortalAvoid.Spot>());

    /// <summary>Carries out a request: its reply lines and the result JSON.</summary>
    private (bool Ok, List<string> Lines, string Result) Run(RouteRequest r)
    {
        // Every branch returns the ok flag, the chat lines and the result JSON, with "null" as the
        // JSON when there is none to give.
        switch (r.Op)
        {
            case RouteOp.MakeLoop:
            {
                // With Here the loop centres on the player, else on the given map coordinates;
                // only the player case can be unknown.
                var centre = r.Here ? PlayerPoint() : WorldPt.FromMap(r.AtNs, r.AtEw);
                if (centre is null) return Failed("the player's place isn't known: give at <coords>");
                var result = LoopMaker.Loop(Finder(), centre.Value, new LoopMaker.LoopOptions { Radius = r.Radius, Points = r.Points },
                    BuildingOutlines.Load(Path.Combine(_navDir, "worldmap.vec")), Array.Empty<PortalAvoid.Spot>());
                return Saved(r, result);
            }
            case RouteOp.MakePath:
            {
                var given = r.Path.Select(p => WorldPt.FromMap(p.Ns, p.Ew)).ToList();
                // A made path uses the default spacing of LoopOptions, not a spacing from the
                // request.
                var result = LoopMaker.Path(Finder(), given, r.PathType, new LoopMaker.LoopOptions().Spacing, Array.Empty<PortalAvoid.Spot>());
                return Saved(r, result);
            }
            case RouteOp.Info:
            {
                string name = NavRouteExport.FileName(r.Name, out string error);
                if (error.Length > 0) return Failed(error);
                string file = Path.Combine(_routesDir, name + ".nav");
                // The name passes through FileName before the routes folder is searched for it
                // with the .nav extension.
                if (!File.Exists(file)) return Failed($"no route called {name} in {_routesDir}");
                var me = PlayerPoint();
                var info = RouteInfo.Describe(NavRouteParser.Load(file), name, file,
                    lb => File.Exists(Path.Combine(_navDir, DungeonTileFile.FileName(lb))), me != null, me?.Ns ?? 0, me?.Ew ?? 0,
                    id => _host.KnownSpells().FirstOrDefault(s => s.Id == id)?.Name ?? "");
                return (true, info.ChatLines(), RouteJson.Write(info.WriteJson));
            }
            case RouteOp.Plan or RouteOp.MakeRoute or RouteOp.Go:
                return Trip(r);
            case RouteOp.Atlas:
            {
                // The atlas file is read afresh on each search, so edits to locations.json take
                // effect without a reload.
                var found = Atlas.Load(Path.Combine(_navDir, "locations.json")).Search(r.Search, r.Max);
                var lines = new List<string> { $"atlas: {found.Count} place(s) for '{r.Search}'" };
                lines.AddRange(found.Select(p => $"{p.Name} ({NavCoords.Fmt(p.Ns, p.Ew)})"));
                return (true, lines, RouteJson.Write(w =>
                {
                    w.WriteStartObject();
                    w.WriteStartArray("matches");
                    foreach (var p in found)
                    {
                        w.WriteStartObject();
                        w.WriteString("name", p.Name);
                        RouteJson.Num(w, "ns", p.Ns, 4);
                        RouteJson.Num(w, "ew", p.Ew, 4);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }));
            }
            case RouteOp.Stop:
                if (!_driver.Active) return Failed("not going anywhere");
                // Stopping goes through EndDrive like any other end, so a go job in progress is
                // finished with the stop status.
                EndDrive(_driver.Stop());
                return (true, new List<string>(), "null");
            default:
            {
                // Any other op is where, the last case left in the switch.
                var me = PlayerPoint();
                string where = me is { } at ? _driver.Where(at) : "the player's place isn't known";
                return (true, new List<string> { where }, RouteJson.Write(w =>
                {
                    w.WriteStartObject();
                    w.WriteBoolean("going", _driver.Active);
                    w.WriteString("where", where);
                    w.WriteEndObject();
                }));
            }
        }
    }

    /// <summary>plan, makeroute and go: the trip from here to the place, its walks, then what each op does with them.</summary>
    private (bool, List<string>, string) Trip(RouteRequest r)
    {
        // The player's raw cell is fetched again because the planner takes it besides the world
        // point.
        if (PlayerPoint() is not { } me || !_host.TryGetPosition(_host.GetPlayerId(), out uint cell, out _, out _, out _))
            return Failed("the player's place isn't known");
        if (Atlas.Load(Path.Combine(_navDir, "locations.json")).Resolve(r.To, out string why) is not { } place) return Failed(why);
        // portals false in the request drops the town network, so the planner gets null and plans
        // without it.
        var net = r.Portals == false ? null : TownNet.Load(Path.Combine(_navDir, "townnet.json"));
        var trip = TripPlanner.Plan(me, cell, place, net);
        var path = TripPathBuilder.Build(trip, Finder().Walk, net);
        // The place is remembered on every plan, route or go, even before the route is saved or
        // the drive starts.
        Remember(place.Name, WorldPt.FromMap(place.Ns, place.Ew));
        var summary = TripSummary.Of(trip, path);
        if (r.Op == RouteOp.Plan)
        {
            var lines = new List<string> { $"plan to {place.Name}: {summary.Steps.Count} step(s), {NavCoords.FmtDistance(summary.Yards)}, {summary.Teleports} teleport(s), about {summary.Minutes:F1} min" };
            lines.AddRange(summary.Steps.Select((st, i) => $"{i + 1}. {st.Kind} {st.Name}{(double.IsNaN(st.Ns) ? "" : " to " + NavCoords.Fmt(st.Ns, st.Ew))}, {NavCoords.FmtDistance(st.Yards)}"));
            lines.AddRange(path.Notes);
            return (true, lines, RouteJson.Write(w =>
            {
                w.WriteStartObject();
                w.WriteString("goal", place.Name);
                summary.WriteFields(w);
                w.WriteEndObject();
            }));
        }
        if (r.Op == RouteOp.MakeRoute)
        {
            // A route can stop short of the goal; StoppedAt then holds the zero-based step and
            // StopReason why, and both go to chat and JSON.
            var made = NavRouteExport.Convert(trip, path, net!);
            string name = NavRouteExport.FileName(r.Name, out string error);
            if (error.Length > 0) return Failed(error);
            // An existing file is kept unless the request says overwrite.
            if (!NavRouteExport.Save(_routesDir, name, made.Route, r.Overwrite, out string file, out bool exists, out error))
                return Failed(exists ? $"{name}.nav is there already: add overwrite to replace it" : error);
            var lines = new List<string> { $"{name}.nav: {made.Route.Points.Count} points to {place.Name}, {NavCoords.FmtDistance(summary.Yards)}" };
            if (made.StoppedAt >= 0) lines.Add($"it stops at step {made.StoppedAt + 1}: {made.StopReason}");
            return (true, lines, RouteJson.Write(w =>
            {
                w.WriteStartObject();
                w.WriteString("name", name);
                w.WriteString("file", file);
                w.WriteNumber("points", made.Route.Points.Count);
                if (made.StoppedAt >= 0) w.WriteString("stopped", made.StopReason);
                summary.WriteFields(w);
                w.WriteEndObject();
            }));
        }
        // go: a leg a portal; a hub step walks the town's walk and leaves by its exit's portal. The drive ends at a recall.
        var legs = new List<GoDriver.Leg>();
        // The walk points start at the player, and each step's walk adds its points after the
        // first, which repeats the point already at the end of the list.
        var points = new List<WorldPt> { me };
        string end = "arrived at " + place.Name;
        bool stopped = false;
        for (int i = 0; i < trip.Count; i++)
        {
            var step = trip.Steps[i];
            var walk = step.IsHub ? path.Hub[i] : path.Walks[i];
            // The first step needing a recall or lacking a walk ends the list of legs there, and
            // the end text says which step, counting from 1.
            if (step.UseRecall || walk is null)
            {
                stopped = true;
                end = $"stopped at step {i + 1}, {trip.PortalName(i)}: " + (step.UseRecall ? "the drive doesn't cast recalls" : "its walk isn't known");
                break;
            }
            // After a leg is closed, points is empty, so the next walk is taken whole, its first
            // point being where the portal lands.
            points.AddRange(points.Count == 0 ? walk : walk.Skip(1));
            // Plain walking steps keep adding to the same leg; only a portal or hub step closes
            // it.
            if (!step.UsePortal && !step.IsHub) continue;
            // The leg ends by using a portal: for a hub the exit's portal from the town network,
            // otherwise the step's own portal.
            legs.Add(new GoDriver.Leg(points, step.IsHub ? net!.Exits[step.HubExit].Name : trip.PortalName(i)));
            points = new List<WorldPt>();
        }
        // The last leg walks on from the last landing; after a stop it is the place the drive ends.
        if (points.Count > 0 || stopped) legs.Add(new GoDriver.Leg(points.Count > 0 ? points : new List<WorldPt> { me }, null));
        // A drive already going is ended first, so its job is finished before the new one replaces
        // it.
        if (_driver.Active) EndDrive(_driver.Stop());
        _driver.Start(legs, place.Name, end, _runningJob, Environment.TickCount64);
        return (true, new List<string> { $"going to {place.Name}: {NavCoords.FmtDistance(summary.Yards)}" }, "null");
    }

    private static (bool, List<string>, string) Failed(string why) => (false, new List<string> { why }, "null");

    /// <summary>A made route written to the routes folder, and what to say of it.</summary>
    private (bool, List<string>, string) Saved(RouteRequest r, LoopMaker.Result made)
    {
        // A failed make reports the maker's own error, before any name is checked or file written.
        if (!made.Ok || made.Route is null) return Failed(made.Error);
        string name = NavRouteExport.FileName(r.Name, out string error);
        if (error.Length > 0) return Failed(error);
        if (!NavRouteExport.Save(_routesDir, name, made.Route, r.Overwrite, out string path, out bool exists, out error))
            return Failed(exists ? $"{name}.nav is there already: add overwrite to replace it" : error);
        // The recent entry uses the route's name and centre, not a place name.
        Remember(name, made.Centre);
        var lines = new List<string> { $"{name}.nav: {made.Route.Points.Count} points, {NavCoords.FmtDistance(made.Yards)} round {NavCoords.Fmt(made.Centre.Ns, made.Centre.Ew)}" };
        lines.AddRange(made.Notes);
        lines.AddRange(made.DroppedPoints.Select(d => $"dropped {NavCoords.Fmt(d.Ns, d.Ew)}: {d.Why}"));
        return (true, lines, RouteJson.Write(w =>
        {
            w.WriteStartObject();
            w.WriteString("name", name);
            w.WriteString("file", path);
            w.WriteNumber("points", made.Route.Points.Count);
            RouteJson.Num(w, "yards", made.Yards, 0);
            RouteJson.Strings(w, "notes", made.Notes);
            w.WriteEndObject();
        }));
    }

    // ------------------------------------------------------------- the path table

    /// <summary>The navmesh tiles of the landblock window round start and goal.</summary>
    private DtNavMeshQuery? Window(double sx, double sy, double gx, double gy, int maxTiles)
    {
        // TileBox gives the inclusive range of tile columns and rows round start and goal, limited
        // by the clamped maxTiles, and false leaves no window.
        if (!NavPathQuery.TileBox(sx, sy, gx, gy, NavPathQuery.ClampMaxTiles(maxTiles), true, out int x0, out int y0, out int x1, out int y1))
            return null;
        var mesh = new DtNavMesh();
        // The mesh is sized for the cap and not for the box, and every tile is 192 yards square
        // like a landblock.
        var p = new DtNavMeshParams { tileWidth = 192f, tileHeight = 192f, maxTiles = NavPathQuery.MaxTilesCap, maxPolys = 1 << 16 };
        mesh.Init(ref p, 6);
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
            {
                // Tile files are named by column and row as four hex digits: column 0xA9 and row
                // 0xB4 give nav_A9B4.tile.
                var file = Path.Combine(_navDir, $"nav_{x << 8 | y:X4}.tile");
                // Tiles with no file are left out, so the window can have holes where there is no
                // navmesh.
                if (!File.Exists(file)) continue;
                using var br = new BinaryReader(File.OpenRead(file));
                mesh.AddTile(new DtMeshDataReader().Read(br, 6), 0, 0, out _);
            }
        return new DtNavMeshQuery(mesh);
    }

    public int InterfaceFindPath(double sx, double sy, double sz, double gx, double gy, double gz, double* points, int maxPoints, int* count)
        => InterfaceFindPathEx(sx, sy, sz, gx, gy, gz, 0, 0, points, maxPoints, count, null);

    public int InterfaceFindPathEx(double sx, double sy, double sz, double gx, double gy, double gz, int flags, int maxTiles,
        double* points, int maxPoints, int* count, double* info)
    {
        if (Window(sx, sy, gx, gy, maxTiles) is not { } q) return 0;
        var r = new PathExResult();
        // At least 2 points are asked of the query even when the caller gives fewer room; flag bit
        // 2 turns on the 1.0 argument, else 0.
        int code = NavPathQuery.FindPathEx(q, sx, sy, sz, gx, gy, gz, flags, Math.Max(2, maxPoints), null, (flags & 2) != 0 ? 1.0 : 0, r);
        // Only as many corners as fit are copied, as x, y, z triples, into points.
        int n = Math.Min(r.Corners.Count, maxPoints);
        for (int i = 0; i < n && points != null; i++)
        {
            points[i * 3] = r.Corners[i].X;
            points[i * 3 + 1] = r.Corners[i].Y;
            points[i * 3 + 2] = r.Corners[i].Z;
        }
        // With no points buffer the count is 0, even when a path was found.
        if (count != null) *count = points == null ? 0 : n;
        if (info != null)
        {
            // Six slots of info: length, distance left at the end, polygon count, portals, bent
            // and pushed counts.
            info[0] = r.Length; info[1] = r.EndDistance; info[2] = r.Polys;
            info[3] = r.Portals; info[4] = r.Bent; info[5] = r.Pushed;
        }
        return code;
    }

    /// <summary>1 when the straight line from start to goal stays on walkable ground, 0 when it leaves it, -1 no navmesh at the start.</summary>
    public int InterfaceRaycast(double sx, double sy, double sz, double gx, double gy, double gz)
    {
        if (Window(sx, sy, gx, gy, 0) is not { } q) return -1;
        var plain = new DtQueryDefaultFilter();
        // The mesh takes height as its middle coordinate, so the start is given as x, height, y.
        if (NavPathQuery.SnapStart(q, new RcVec3f((float)sx, (float)sz, (float)sy), plain, out var start) == 0) return -1;
        double len = Math.Sqrt((gx - sx) * (gx - sx) + (gy - sy) * (gy - sy));
        // One probe per yard or part of one: a 10.3 yard line gives 11 probes at each eleventh of
        // the way, all at the snapped start's height.
        int steps = Math.Max(1, (int)Math.Ceiling(len));
        for (int k = 1; k <= steps; k++)
            if (!NavPathQuery.OnMesh(q, plain, sx + (gx - sx) * k / steps, sy + (gy - sy) * k / steps, start.Y)) return 0;
        return 1;
    }
}

namespace EvriTro.Plugin.ElvaTo;

using System.Globalization;
using System.Text.Json;
using LegacyUi = EvriTro.Plugin.DalvizoAi.LegacyUi;

/// <summary>
/// One /rnav request, chat or JSON alike: where's the route going, how do I
/// get there, make me a route or look up an atlas entry. Only parsing and
/// checking happen here; the result is handed on to be carried out.
///
/// Keep the chat parser, the JSON parser and <see cref="Usage"/> in step
/// with each other.
/// </summary>
internal sealed class RouteRequest
{
    /// <summary>
    /// Shown in unknown-op errors and by UsageFor; keep it matching TryOp.
    /// </summary>
    private const string OpList = "plan, makeroute, makeloop, makepath, info, atlas, go, stop, where";

    public RouteOp Op;
    /// <summary>"makeroute": the route to write / overwrite it.</summary>
    public string Name = "";
    /// <summary>"plan" / "makeroute" / "go": to what typed place or coords.</summary>
    public string To = "";
    /// <summary>"makeloop": centred on <see cref="AtNs"/>/<see cref="AtEw"/> or on the player.</summary>
    public bool Here = true;
    /// <summary>"makeloop": yards point 1 sits from the centre.</summary>
    public double Radius;
    /// <summary>"makeloop": how many points the circle is cut into.</summary>
    public int Points;
    /// <summary>"makepath": what finishing the round does.</summary>
    public LegacyUi.NavRouteType PathType = LegacyUi.NavRouteType.Once;
    /// <summary>"makepath": the waypoints, each a {ns, ew} pair.</summary>
    public readonly List<(double Ns, double Ew)> Path = new List<(double, double)>();
    /// <summary>"plan" / "makeroute": route through indoor portals.</summary>
    public bool? Portals;
    /// <summary>"makeroute" / "makeloop" / "makepath": replace a route that's already there.</summary>
    public bool Overwrite;
    /// <summary>"plan" / "makeroute": draw and start it.</summary>
    public bool Show;
    /// <summary>"makeloop": the centre when <see cref="Here"/> is false.</summary>
    public double AtNs, AtEw;
    /// <summary>"atlas": the place name to look up.</summary>
    public string Search = "";
    /// <summary>"atlas": the most matches sent back, 1..50.</summary>
    public int Max = 10;
    /// <summary>True when /rnav typed it, so results print as lines; computer requests edit the panel.</summary>
    public bool FromChat;

    /// <summary>The op's name on the wire and on /rnav: the leading word of <see cref="Usage"/>.</summary>
    public static string OpName(RouteOp op) => op switch
    {
        RouteOp.Plan => "plan",
        RouteOp.MakeRoute => "makeroute",
        RouteOp.MakeLoop => "makeloop",
        RouteOp.MakePath => "makepath",
        RouteOp.Info => "info",
        RouteOp.Atlas => "atlas",
        RouteOp.Go => "go",
        RouteOp.Stop => "stop",
        _ => "where",
    };

    /// <summary>The /rnav command word: info's op is "info" on the wire but /rnav keeps its old name, routeinfo.</summary>
    public static string CommandName(RouteOp op) => op == RouteOp.Info ? "routeinfo" : OpName(op);

    /// <summary>This request's /rnav command word.</summary>
    public string Command => CommandName(Op);

    /// <summary>The syntax, in the words /rnav help shows: chat lines and JSON fields for one op, or the op table.</summary>
    public static string Usage(RouteOp op, bool chat) => chat ? op switch
    {
        RouteOp.MakeRoute => "/rnav makeroute <name> to <place|coords> [overwrite]",
        RouteOp.MakeLoop => "/rnav makeloop <name> [at <coords>|here] radius <yards 20-250> [points <3-16>] [overwrite]",
        RouteOp.MakePath => "/rnav makepath <name> [loop|line|once] <coords>; <coords>; ... [overwrite]",
        RouteOp.Info => "/rnav routeinfo <name>",
        _ => "/rnav help",
    } : op switch
    {
        RouteOp.Plan => "{\"op\":\"plan\",\"to\":\"<place>\"|{\"ns\":n,\"ew\":e},\"portals\":true|false,\"show\":false}",
        RouteOp.MakeRoute => "{\"op\":\"makeroute\",\"name\":\"<name>\",\"to\":\"<place>\"|{\"ns\":n,\"ew\":e},\"overwrite\":false,\"portals\":true|false,\"show\":false}",
        RouteOp.MakeLoop => "{\"op\":\"makeloop\",\"name\":\"<name>\",\"at\":\"here\"|{\"ns\":n,\"ew\":e},\"radius\":20-250,\"points\":3-16,\"overwrite\":false}",
        RouteOp.MakePath => "{\"op\":\"makepath\",\"name\":\"<name>\",\"type\":\"loop|line|once\",\"points\":[{\"ns\":n,\"ew\":e},...],\"overwrite\":false}",
        RouteOp.Info => "{\"op\":\"info\",\"name\":\"<name>\"}",
        RouteOp.Atlas => "{\"op\":\"atlas\",\"search\":\"<text>\",\"max\":1-50}",
        RouteOp.Go => "{\"op\":\"go\",\"to\":\"<place>\"|{\"ns\":n,\"ew\":e}}",
        RouteOp.Stop => "{\"op\":\"stop\"}",
        _ => "{\"op\":\"where\"}",
    };

    /// <summary>Coordinates in the panel's shape: <c>42.1N, 33.6E</c>, negative for south and west.</summary>
    public static string CoordText(double ns, double ew)
    {
        // Invariant culture keeps a '.' decimal point in any locale. "0.#####" prints up to five
        // decimals and drops trailing zeros: (-42.1, 33.6) gives "42.1S, 33.6E", and 0 prints as N
        // or E.
        var inv = CultureInfo.InvariantCulture;
        return Math.Abs(ns).ToString("0.#####", inv) + (ns >= 0 ? "N" : "S") + ", "
             + Math.Abs(ew).ToString("0.#####", inv) + (ew >= 0 ? "E" : "W");
    }

    /// <summary>The map runs to 102 either way; anything further out is a mangled reading.</summary>
    private static bool OnMap(double ns, double ew) =>
        double.IsFinite(ns) && double.IsFinite(ew)
        && Math.Abs(ns) <= 102 && Math.Abs(ew) <= 102;

    // ---------------------------------------------------------------- chat

    /// <summary>
    /// The route maker chat commands: /rnav makeroute|makeloop|makepath|routeinfo <name> ...
    /// Returns null with <paramref name="error"/> set when the line is
    /// malformed.
    /// </summary>
    public static RouteRequest? FromCommand(string command, string rest, out string error)
    {
        error = "";
        string t = (rest ?? "").Trim();
        // Chat requests always draw and start what they make; JSON ones do only when "show" is
        // true.
        var r = new RouteRequest { FromChat = true, Show = true };
        switch (command)
        {
            case "makeroute": r.Op = RouteOp.MakeRoute; break;
            case "makeloop": r.Op = RouteOp.MakeLoop; break;
            case "makepath": r.Op = RouteOp.MakePath; break;
            case "routeinfo": r.Op = RouteOp.Info; break;
            default: error = "'" + command + "' isn't a route maker command"; return null;
        }
        if (t.Length == 0) { error = "give the route a name"; return null; }
        // The same 16384 cap as FromJson.
        if (t.Length > 16384) { error = "that's too long"; return null; }

        string? quotedName = null;
        if (t[0] == '"')
        {
            int close = t.IndexOf('"', 1);
            if (close < 0) { error = "the name's closing quote is missing"; return null; }
            // Everything up to the next quote is the name. There is no escape, so a quoted name
            // can't hold a quote.
            quotedName = t.Substring(1, close - 1);
            t = t.Substring(close + 1).Trim();
        }
        // A trailing overwrite is taken off before the op's own parsing, so it never ends up in a
        // name or a place. Routeinfo keeps it, so "/rnav routeinfo overwrite" looks up a route of
        // that name.
        if (r.Op != RouteOp.Info && EndsWithWord(t, "overwrite")) { r.Overwrite = true; t = t.Substring(0, t.Length - "overwrite".Length).TrimEnd(); }

        switch (r.Op)
        {
            case RouteOp.Info: // /rnav routeinfo <name>
                if (!SetName(r, quotedName ?? t, out error)) return null;
                // Unquoted, the whole rest is the name, so only a quoted name can have text after
                // it.
                if (quotedName != null && t.Length > 0) { error = "'" + t + "' after the name: routeinfo takes only a name"; return null; }
                return r;
            case RouteOp.MakeRoute: // /rnav makeroute <name> to <place|coords>
            {
                string where;
                if (quotedName != null)
                {
                    // "to" must stand as its own word. "to" alone leaves an empty place, which the
                    // length check below catches.
                    if (!StartsWithWord(t, "to")) { error = "say where: <name> to <place|coords>"; return null; }
                    where = t.Substring(2).Trim();
                    if (!SetName(r, quotedName, out error)) return null;
                }
                else
                {
                    // The first " to " splits the name from the place, so an unquoted name can't
                    // hold " to ". "road to ruin to 42N, 33E" names the route "road" and sends it
                    // to "ruin to 42N, 33E".
                    int to = t.IndexOf(" to ", StringComparison.OrdinalIgnoreCase);
                    if (to <= 0) { error = "say where: <name> to <place|coords>"; return null; }
                    if (!SetName(r, t.Substring(0, to), out error)) return null;
                    where = t.Substring(to + 4).Trim();
                }
                if (where.Length == 0) { error = "say where: <name> to <place|coords>"; return null; }
                // 200 matches the JSON string cap in Str.
                if (where.Length > 200) { error = "the place is too long"; return null; }
                // Typed coordinates that are off the map are a mistake, not a location the
                // atlas could ever hold: refuse them here rather than writing an entry.
                if (NavCoords.TryParseLoc(where, out double cns, out double cew) && !OnMap(cns, cew))
                { error = where + " is off the map"; return null; }
                r.To = where;
                return r;
            }
            case RouteOp.MakeLoop: // /rnav makeloop <name> [at <coords>|here] radius <yards> [points <n>] [overwrite]
            {
                string[] words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int option = -1;
                string firstError = "";
                // No quoted name: the first option is where the name's words stop. Try past
                // wrong ones: a place called "here" in the name must not read as a centre.
                for (int k = quotedName == null ? 1 : 0; k < words.Length; k++)
                    if (IsLoopWord(words[k]))
                    {
                        // Each keyword is tried on a throwaway request, so a failed attempt leaves
                        // no radius, centre or overwrite behind on r. Example: "go here now radius
                        // 50" fails at "here" (it stops at "now") and succeeds at "radius", so the
                        // name is "go here now".
                        var probe = new RouteRequest();
                        if (TryLoopOptions(words, k, probe, out var e)) { option = k; break; }
                        // Only the first failure is kept, so the message is about the earliest
                        // keyword typed.
                        if (firstError.Length == 0) firstError = e;
                    }
                if (quotedName == null && option < 0)
                { error = firstError.Length > 0 ? firstError : "give a name and the radius"; return null; }
                // With a quoted name the options must begin at the very first word; anything else
                // is a stray word or a failed option.
                if (quotedName != null && option != 0)
                { error = words.Length == 0 ? "give the radius" : (firstError.Length > 0 ? firstError : "'" + words[0] + "' isn't one of at, here, radius, points, overwrite"); return null; }
                if (!SetName(r, quotedName ?? string.Join(' ', words, 0, option), out error)) return null;
                // The options already parsed once on the probe, so this second pass into r
                // succeeds and its result isn't needed.
                TryLoopOptions(words, option, r, out _);
                if (!CheckLoop(r, out error)) return null;
                return r;
            }
            default: // RouteOp.MakePath: /rnav makepath <name> [loop|line|once] <coords>; <coords>; ...
            {
                string[] legs = t.Split(';');
                string[] head = legs[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The first word opening a complete coordinate pair begins the point list; with a
                // quoted name there is no name to scan past, so the type may be the first word.
                int firstPoint = -1;
                // Without a quoted name the scan starts at word 1, so at least one word is always
                // left for the name.
                for (int k = quotedName == null ? 1 : 0; k < head.Length && firstPoint < 0; k++)
                    if (NavCoords.TrySplitCoordsAndName(string.Join(' ', head, k, head.Length - k), out _, out _, out string skipped) && skipped.Length == 0) firstPoint = k;
                if (firstPoint < 0) { error = "give a name, then the points: <coords>; <coords>; ..."; return null; }
                int points = firstPoint;
                // The word just before the first point is the route type only if the name was
                // quoted or a name word still comes before it. So "/rnav makepath loop 42N, 33E;
                // ..." names the route "loop" and keeps the type once.
                if (points >= 1 && TryPathType(head[points - 1], out var type) && (quotedName != null || points >= 2)) { r.PathType = type; points--; }
                if (quotedName != null && points != 0) { error = "'" + head[0] + "' after the name isn't loop, line, once or coordinates"; return null; }
                if (!SetName(r, quotedName ?? string.Join(' ', head, 0, points), out error)) return null;
                for (int k = 0; k < legs.Length; k++)
                {
                    // The first leg is rebuilt from the head words after the name and type, joined
                    // with single spaces; later legs are only trimmed.
                    string leg = k == 0 ? string.Join(' ', head, firstPoint, head.Length - firstPoint) : legs[k].Trim();
                    if (leg.Length == 0) continue; // trailing ';', or two in a row
                    // Numbering from Path.Count rather than k keeps point numbers right when empty
                    // legs were skipped.
                    if (!NavCoords.TrySplitCoordsAndName(leg, out double ns, out double ew, out string extra) || extra.Length > 0)
                    { error = $"point {r.Path.Count + 1}: can't read '{leg}' as coordinates (e.g. 42.1N, 33.6E)"; return null; }
                    r.Path.Add((ns, ew));
                }
                if (!CheckPath(r, out error)) return null;
                return r;
            }
        }
    }

    /// <summary><paramref name="text"/> is <paramref name="word"/> on its own, or ends with it after a space.</summary>
    private static bool EndsWithWord(string text, string word) =>
        text.Equals(word, StringComparison.OrdinalIgnoreCase)
        || (text.Length > word.Length && text.EndsWith(word, StringComparison.OrdinalIgnoreCase) && text[text.Length - word.Length - 1] == ' ');

    /// <summary>
    /// As with EndsWithWord, the word must stand alone or be followed by a space, so "tower"
    /// doesn't start with "to".
    /// </summary>
    private static bool StartsWithWord(string text, string word) =>
        text.Equals(word, StringComparison.OrdinalIgnoreCase)
        || (text.Length > word.Length && text.StartsWith(word, StringComparison.OrdinalIgnoreCase) && text[word.Length] == ' ');

    /// <summary>A word the makeloop parser might stop at (or choke on): a centre keyword, radius, points or overwrite.</summary>
    private static bool IsLoopWord(string w) =>
        w.Equals("at", StringComparison.OrdinalIgnoreCase) || w.Equals("here", StringComparison.OrdinalIgnoreCase)
        || w.Equals("radius", StringComparison.OrdinalIgnoreCase)
        || w.Equals("points", StringComparison.OrdinalIgnoreCase)
        || w.Equals("overwrite", StringComparison.OrdinalIgnoreCase);

    /// <summary>at &lt;coords&gt; | here | radius &lt;n&gt; | points &lt;n&gt; | overwrite, from word <paramref name="from"/>.</summary>
    private static bool TryLoopOptions(string[] t, int from, RouteRequest r, out string error)
    {
        error = "";
        bool gotRadius = false, gotCenter = false;
        for (int j = from; j < t.Length; j++)
        {
            switch (t[j].ToLowerInvariant())
            {
                case "here":
                    // A second centre is refused whichever keyword came first. Radius and points
                    // may repeat, and the last value wins.
                    if (gotCenter) { error = "say the centre once: at <coords> or here"; return false; }
                    r.Here = true; gotCenter = true; break;
                case "overwrite": r.Overwrite = true; break;
                case "radius":
                    if (j + 1 >= t.Length || !double.TryParse(t[j + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Radius))
                    { error = "radius needs a number of yards"; return false; }
                    gotRadius = true; j++; break;
                case "points":
                    if (j + 1 >= t.Length || !int.TryParse(t[j + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Points))
                    { error = "points needs a whole number"; return false; }
                    j++; break;
                case "at":
                    if (gotCenter) { error = "say the centre once: at <coords> or here"; return false; }
                    // The at coordinates run up to the next loop keyword, so a pair typed with a
                    // space, like "at 42.1N, 33.6E", is joined back into one string.
                    int end = j + 1;
                    while (end < t.Length && !IsLoopWord(t[end])) end++;
                    string at = string.Join(' ', t, j + 1, end - (j + 1));
                    if (!NavCoords.TrySplitCoordsAndName(at, out r.AtNs, out r.AtEw, out string extra) || extra.Length > 0)
                    { error = "at needs coordinates (e.g. at 42.1N, 33.6E), not '" + at + "'"; return false; }
                    // end - 1, so the loop's j++ lands on the keyword that stopped the scan.
                    r.Here = false; gotCenter = true; j = end - 1; break;
                default: error = "'" + t[j] + "' isn't one of at, here, radius, points, overwrite"; return false;
            }
        }
        // Only the radius is required: no centre means here, and no points leaves 0.
        if (!gotRadius) { error = "give the radius: radius <yards>"; return false; }
        return true;
    }

    /// <summary>The route shapes drawn as loop/line/once; anything else isn't a route type.</summary>
    private static bool TryPathType(string w, out LegacyUi.NavRouteType type)
    {
        switch (w.ToLowerInvariant())
        {
            case "loop" or "circular": type = LegacyUi.NavRouteType.Circular; return true;
            case "line" or "linear": type = LegacyUi.NavRouteType.Linear; return true;
            case "once": type = LegacyUi.NavRouteType.Once; return true;
            default: type = LegacyUi.NavRouteType.Once; return false;
        }
    }

    /// <summary>Normalise a typed route name through the route file-name rules; empty means refused.</summary>
    private static bool SetName(RouteRequest r, string typed, out string error)
    {
        // FileName's own message comes back in error; an empty result is the refusal.
        r.Name = NavRouteExport.FileName(typed, out error);
        return r.Name.Length > 0;
    }

    /// <summary>The makeloop shape limits, whether the request came as chat or JSON.</summary>
    private static bool CheckLoop(RouteRequest r, out string error)
    {
        error = "";
        // The finite test catches the "NaN" and "Infinity" text that double.TryParse accepts from
        // chat; JSON's Num already refuses them.
        if (!double.IsFinite(r.Radius) || r.Radius < 20 || r.Radius > 250)
        { error = $"radius {r.Radius.ToString("0.#", CultureInfo.InvariantCulture)} is out of range (20-250 yards)"; return false; }
        // Points 0 is the default when none was given and passes; any count that is given must be
        // 3 to 16.
        if (r.Points != 0 && (r.Points < 3 || r.Points > 16))
        { error = $"points {r.Points} is out of range (3-16)"; return false; }
        // Coordinates are checked only when a centre was given; here has none to check.
        if (!r.Here && !OnMap(r.AtNs, r.AtEw))
        { error = CoordText(r.AtNs, r.AtEw) + " is off the map"; return false; }
        return true;
    }

    /// <summary>The makepath waypoint limits, whether the request came as chat or JSON.</summary>
    private static bool CheckPath(RouteRequest r, out string error)
    {
        error = "";
        if (r.Path.Count < 2) { error = "give at least 2 points, separated by ;"; return false; }
        // JSON input is already cut at 32 while it is read; chat input is only counted here.
        if (r.Path.Count > 32) { error = $"{r.Path.Count} points is too many (at most 32)"; return false; }
        // Every point is checked against the map before any leg is measured, so Distance only sees
        // in-range coordinates.
        for (int k = 0; k < r.Path.Count; k++)
            if (!OnMap(r.Path[k].Ns, r.Path[k].Ew))
            { error = $"point {k + 1} ({CoordText(r.Path[k].Ns, r.Path[k].Ew)}) is off the map"; return false; }
        for (int k = 1; k < r.Path.Count; k++)
        {
            double legYards = NavCoords.Distance(r.Path[k - 1].Ns, r.Path[k - 1].Ew, r.Path[k].Ns, r.Path[k].Ew);
            // Legs join consecutive points: leg 1 runs from point 1 to point 2, so 32 points give
            // at most 31 legs.
            if (legYards > 12000d)
            { error = $"leg {k} is {NavCoords.FmtDistance(legYards)} long (at most {NavCoords.FmtDistance(12000d)} a leg)"; return false; }
        }
        return true;
    }

    // ---------------------------------------------------------- computers

    /// <summary>
    /// One /rnav request from the caller:
    /// <c>{"op":"plan"|"makeroute"|"makeloop"|"makepath"|"info"|"atlas"|"go"|"stop"|"where", ...}</c>.
    /// Returns null with <paramref name="error"/> set when the JSON doesn't
    /// parse or a field is off. The op decides what's read: fields it doesn't
    /// use are ignored.
    /// </summary>
    public static RouteRequest? FromJson(string json, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(json)) { error = "the request is empty"; return null; }
        if (json.Length > 16384) { error = $"the request is {json.Length} characters (at most 16384)"; return null; }
        JsonDocument doc;
        // MaxDepth 8 makes deeper nesting throw JsonException, which is caught below like any
        // other parse failure.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 }); }
        catch (JsonException je) { error = "not JSON: " + je.Message; return null; }
        // The document rents pooled buffers, so it is disposed on every return path.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { error = "the request must be a JSON object"; return null; }
            if (!Str(root, "op", required: true, out string op, out error)) return null;
            // A JSON request starts with Show false and Here true, and absent fields keep these.
            var r = new RouteRequest();
            if (!TryOp(op, out r.Op)) { error = $"unknown op '{op}' ({OpList})"; return null; }
            // Each op's readers chain with &&, so the first failure's message stays in error and
            // later readers don't run. The make ops end with their shape check, so chat and JSON
            // share the same limits. Stop and Where read no fields.
            bool ok = r.Op switch
            {
                RouteOp.Plan => ToField(root, r, out error) && OptBool(root, "portals", ref r.Portals, out error) && Bool(root, "show", ref r.Show, out error),
                RouteOp.Go => ToField(root, r, out error),
                RouteOp.MakeRoute => NameField(root, r, out error) && ToField(root, r, out error) && OptBool(root, "portals", ref r.Portals, out error)
                                  && Bool(root, "overwrite", ref r.Overwrite, out error) && Bool(root, "show", ref r.Show, out error),
                RouteOp.MakeLoop => NameField(root, r, out error) && At(root, r, out error) && Num(root, "radius", true, ref r.Radius, out error)
                                  && Int(root, "points", ref r.Points, out error) && Bool(root, "overwrite", ref r.Overwrite, out error) && CheckLoop(r, out error),
                RouteOp.MakePath => NameField(root, r, out error) && PathTypeOf(root, r, out error) && PathPoints(root, r, out error)
                                  && Bool(root, "overwrite", ref r.Overwrite, out error) && CheckPath(r, out error),
                RouteOp.Info => NameField(root, r, out error),
                RouteOp.Atlas => SearchField(root, r, out error),
                _ => true,
            };
            return ok ? r : null;
        }
    }

    /// <summary>Case-insensitive op name, "routeinfo" accepted as /rnav spells it.</summary>
    private static bool TryOp(string text, out RouteOp op)
    {
        // Trimmed and lowercased, so " Plan " is accepted.
        switch (text.Trim().ToLowerInvariant())
        {
            case "plan": op = RouteOp.Plan; return true;
            case "makeroute": op = RouteOp.MakeRoute; return true;
            case "makeloop": op = RouteOp.MakeLoop; return true;
            case "makepath": op = RouteOp.MakePath; return true;
            case "info" or "routeinfo": op = RouteOp.Info; return true;
            case "atlas": op = RouteOp.Atlas; return true;
            case "go": op = RouteOp.Go; return true;
            case "stop": op = RouteOp.Stop; return true;
            case "where": op = RouteOp.Where; return true;
            default: op = RouteOp.Where; return false;
        }
    }

    /// <summary>What a malformed request should come back with: the fields of the op it named, or the op names.</summary>
    public static string UsageFor(string? json)
    {
        try
        {
            // A null json is parsed as empty text, which throws JsonException and falls through to
            // the op list.
            using var doc = JsonDocument.Parse(json ?? "", new JsonDocumentOptions { MaxDepth = 8 });
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("op", out var op) && op.ValueKind == JsonValueKind.String
                && TryOp(op.GetString() ?? "", out var o))
                return Usage(o, false);
        }
        catch (JsonException) { }
        return "{\"op\": one of " + OpList + ", ...} (Plugins/Shared/ElvaToRoutesApi.cs has each op's fields)";
    }

    // ---- field readers: missing fields stay at their defaults, wrong
    // ---- types are errors.

    private static bool Str(JsonElement o, string name, bool required, out string value, out string error)
    {
        value = "";
        error = "";
        // An explicit null counts as absent, here and in every reader below.
        if (!o.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
        { if (required) { error = "\"" + name + "\" is missing"; return false; } return true; }
        if (v.ValueKind != JsonValueKind.String) { error = "\"" + name + "\" must be a string"; return false; }
        value = v.GetString() ?? "";
        // The 200 cap covers every string field read through here: name, to, type and search.
        if (value.Length > 200) { error = $"\"{name}\" is too long (at most 200 characters)"; return false; }
        return true;
    }

    private static bool Bool(JsonElement o, string name, ref bool value, out string error)
    {
        // An absent or null field leaves the default untouched.
        bool? v = value;
        if (!OptBool(o, name, ref v, out error)) return false;
        value = v ?? value;
        return true;
    }

    private static bool OptBool(JsonElement o, string name, ref bool? value, out string error)
    {
        error = "";
        if (!o.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return true;
        if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        { error = "\"" + name + "\" must be true or false"; return false; }
        value = v.ValueKind == JsonValueKind.True;
        return true;
    }

    /// <summary>A finite JSON number; NaN and the infinities are refused.</summary>
    private static bool Num(JsonElement o, string name, bool required, ref double value, out string error)
    {
        error = "";
        if (!o.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
        { if (required) { error = "\"" + name + "\" is missing"; return false; } return true; }
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double d) || !double.IsFinite(d))
        { error = "\"" + name + "\" must be a number"; return false; }
        value = d;
        return true;
    }

    /// <summary>A whole JSON number in Int32 range: a fractional count is a mistake, not something to round.</summary>
    private static bool Int(JsonElement o, string name, ref int value, out string error)
    {
        error = "";
        if (!o.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return true;
        // TryGetInt32 fails on a fraction such as 3.5 and on values beyond Int32, so both count as
        // not whole.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int i))
        { error = "\"" + name + "\" must be a whole number"; return false; }
        value = i;
        return true;
    }

    /// <summary>A <c>{"ns": n, "ew": e}</c> object on the map: where the caller would paste a place name.</summary>
    private static bool Coords(JsonElement v, string what, out double ns, out double ew, out string error)
    {
        ns = ew = 0; error = "";
        // Both ns and ew must be present as numbers; other fields in the object are ignored.
        if (v.ValueKind != JsonValueKind.Object ||
            !v.TryGetProperty("ns", out var nsv) || nsv.ValueKind != JsonValueKind.Number || !nsv.TryGetDouble(out ns) ||
            !v.TryGetProperty("ew", out var ewv) || ewv.ValueKind != JsonValueKind.Number || !ewv.TryGetDouble(out ew))
        { error = what + " must be {\"ns\": number, \"ew\": number} (north and east positive)"; return false; }
        if (!OnMap(ns, ew)) { error = what + " (" + CoordText(ns, ew) + ") is off the map"; return false; }
        return true;
    }

    private static bool NameField(JsonElement o, RouteRequest r, out string error)
    {
        return Str(o, "name", true, out var name, out error) && SetName(r, name, out error);
    }

    /// <summary>"to": a place name for the atlas's own path finding, or a coordinate object (which must be on the map).</summary>
    private static bool ToField(JsonElement o, RouteRequest r, out string error)
    {
        error = "";
        if (!o.TryGetProperty("to", out var v) || v.ValueKind == JsonValueKind.Null)
        { error = "\"to\" is missing (a place name or {\"ns\", \"ew\"})"; return false; }
        if (v.ValueKind == JsonValueKind.Object)
        {
            if (!Coords(v, "\"to\"", out double ns, out double ew, out error)) return false;
            // The object form becomes the same text a chat user would type, so To has one shape:
            // {"ns":-42.1,"ew":33.6} becomes "42.1S, 33.6E".
            r.To = CoordText(ns, ew);
            return true;
        }
        // Reached for any value that isn't an object. A number or bool makes Str fail, and its
        // message is replaced by one naming both accepted forms.
        if (!Str(o, "to", true, out var to, out error))
        { error = "\"to\" must be a place name or {\"ns\", \"ew\"}"; return false; }
        to = to.Trim();
        if (to.Length == 0) { error = "\"to\" is empty"; return false; }
        // A string the parser reads as coordinates still has to be on the map,
        // same as the coordinate-object form: nothing off-world reaches Plan.
        if (NavCoords.TryParseLoc(to, out double tns, out double tew) && !OnMap(tns, tew))
        { error = "\"to\" (" + to + ") is off the map"; return false; }
        r.To = to;
        return true;
    }

    /// <summary>"at": "here" (the player's centre), coordinates or {"ns","ew"}; off the map is refused.</summary>
    private static bool At(JsonElement o, RouteRequest r, out string error)
    {
        error = "";
        // Reset first, so an absent or null "at" means the player's position.
        r.Here = true;
        if (!o.TryGetProperty("at", out var v) || v.ValueKind == JsonValueKind.Null) return true;
        if (v.ValueKind == JsonValueKind.String)
        {
            string at = (v.GetString() ?? "").Trim();
            if (at.Equals("here", StringComparison.OrdinalIgnoreCase)) return true;
            // The map check for a string centre is left to CheckLoop, which FromJson runs after
            // all the fields.
            if (!NavCoords.TrySplitCoordsAndName(at, out r.AtNs, out r.AtEw, out string extra) || extra.Length > 0)
            { error = "\"at\" must be \"here\", coordinates or {\"ns\", \"ew\"}"; return false; }
            r.Here = false;
            return true;
        }
        if (!Coords(v, "\"at\"", out r.AtNs, out r.AtEw, out error)) return false;
        r.Here = false;
        return true;
    }

    /// <summary>The route type word makepath takes: loop (the makeloop shape), line or once; absent means once.</summary>
    private static bool PathTypeOf(JsonElement o, RouteRequest r, out string error)
    {
        if (!Str(o, "type", false, out var name, out error)) return false;
        // Absent, null and "" all give once.
        if (name.Length == 0) { r.PathType = LegacyUi.NavRouteType.Once; return true; }
        if (TryPathType(name.Trim(), out r.PathType)) return true;
        error = "\"type\" '" + name + "' isn't loop, line or once";
        return false;
    }

    /// <summary>"points": each a {"ns", "ew"} object or a coordinate string.</summary>
    private static bool PathPoints(JsonElement o, RouteRequest r, out string error)
    {
        error = "";
        if (!o.TryGetProperty("points", out var v) || v.ValueKind != JsonValueKind.Array)
        { error = "\"points\" must be an array of {\"ns\", \"ew\"} (or coordinate strings)"; return false; }
        int n = 0;
        foreach (var p in v.EnumerateArray())
        {
            n++;
            // Counting while reading stops a huge array at the 33rd element instead of reading it
            // all.
            if (n > 32) { error = "too many points (at most 32)"; return false; }
            double ns, ew;
            // String points are checked against the map later by CheckPath, not here.
            if (p.ValueKind == JsonValueKind.String)
            {
                string leg = p.GetString() ?? "";
                if (!NavCoords.TrySplitCoordsAndName(leg, out ns, out ew, out string extra) || extra.Length > 0)
                { error = $"point {n}: can't read '{leg}' as coordinates"; return false; }
            }
            else if (!Coords(p, $"point {n}", out ns, out ew, out error)) return false;
            r.Path.Add((ns, ew));
        }
        return true;
    }

    /// <summary>"search" with an optional "max": one place name, answers capped above too.</summary>
    private static bool SearchField(JsonElement o, RouteRequest r, out string error)
    {
        if (!Str(o, "search", true, out r.Search, out error)) return false;
        r.Search = r.Search.Trim();
        if (r.Search.Length == 0) { error = "\"search\" is empty"; return false; }
        // An absent max keeps the default 10.
        if (!Int(o, "max", ref r.Max, out error)) return false;
        if (r.Max < 1 || r.Max > 50) { error = "\"max\" must be 1 to 50"; return false; }
        return true;
    }
}

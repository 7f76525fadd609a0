using System.Globalization;
using System.Text.Json;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>A point of a Town Network walk: a cell and landblock-local coordinates.</summary>
internal readonly record struct TownNetPoint(uint Cell, double X, double Y, double Z);

/// <summary>One of the network's exits: its portal's name and where it puts the player down.</summary>
internal sealed record TownNetExit(string Name, uint Cell, double X, double Y, double Z);

/// <summary>A portal on the map that leads into the network, and the arrival it lands at (&lt;0 none).</summary>
internal sealed class TownNetEntry
{
    public bool OnMap;
    public double Ns, Ew;
    public int Arrival = -1;
    public string Name = "";
}

/// <summary>A walk inside the network from an arrival to an exit.</summary>
internal sealed record TownNetWalk(int Arrival, int Exit, IReadOnlyList<TownNetPoint> Points);

/// <summary>
/// The Town Network (townnet.json): its exits, the map portals that enter it, the landblocks it
/// covers and the walks from each arrival to each exit.
/// {"exits":[{"name","cell":"XXXXYYYY","x","y","z"}], "entries":[{"name","ns","ew","arrival"}],
///  "landblocks":["XXXX"], "walks":[{"arrival","exit","points":[{"cell","x","y","z"}]}]}
/// </summary>
internal sealed class TownNet
{
    private readonly HashSet<uint> _landblocks = new();
    private readonly List<TownNetWalk> _walks = new();

    public List<TownNetExit> Exits { get; } = new();
    public List<TownNetEntry> Entries { get; } = new();

    private static uint Hex(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) ? uint.Parse(v.GetString() ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture) : 0;

    private static double Num(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetDouble() : 0;

    private static IEnumerable<JsonElement> List(JsonElement root, string key)
        => root.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>The network in that file, or null when there is none or it can't be read — never throws.</summary>
    public static TownNet? Load(string path)
    {
        try { return Read(path); }
        catch { return null; }
    }

    private static TownNet? Read(string path)
    {
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var net = new TownNet();
        foreach (var e in List(root, "exits"))
            net.Exits.Add(new TownNetExit(e.GetProperty("name").GetString() ?? "", Hex(e, "cell"), Num(e, "x"), Num(e, "y"), Num(e, "z")));
        foreach (var e in List(root, "entries"))
            net.Entries.Add(new TownNetEntry { Name = e.GetProperty("name").GetString() ?? "", OnMap = e.TryGetProperty("ns", out _),
                Ns = Num(e, "ns"), Ew = Num(e, "ew"), Arrival = e.TryGetProperty("arrival", out var a) ? a.GetInt32() : -1 });
        foreach (var e in List(root, "landblocks"))
            net._landblocks.Add(uint.Parse(e.GetString() ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        foreach (var e in List(root, "walks"))
            net._walks.Add(new TownNetWalk(e.GetProperty("arrival").GetInt32(), e.GetProperty("exit").GetInt32(),
                List(e, "points").Select(p => new TownNetPoint(Hex(p, "cell"), Num(p, "x"), Num(p, "y"), Num(p, "z"))).ToList()));
        return net;
    }

    public bool Contains(uint landblock) => _landblocks.Contains(landblock & 0xFFFF);

    public TownNetWalk? Walk(int arrival, int exit) => _walks.FirstOrDefault(w => w.Arrival == arrival && w.Exit == exit);

    /// <summary>The rest of a walk to the exit from its point nearest (lx, ly), when one passes within reach.</summary>
    public IReadOnlyList<TownNetPoint>? WayTo(int exit, double lx, double ly, double reach, out double missedBy)
    {
        missedBy = double.PositiveInfinity;
        IReadOnlyList<TownNetPoint>? best = null;
        foreach (var w in _walks.Where(w => w.Exit == exit))
            for (int i = 0; i < w.Points.Count; i++)
            {
                double d = Math.Sqrt((w.Points[i].X - lx) * (w.Points[i].X - lx) + (w.Points[i].Y - ly) * (w.Points[i].Y - ly));
                if (d < missedBy) { missedBy = d; best = w.Points.Skip(i).ToList(); }
            }
        return missedBy <= reach ? best : null;
    }
}

/// <summary>A planned trip's walks, one per step (null where a step walks nothing), and the notes.</summary>
internal sealed class TripPath
{
    public TripPath(int tripId, WorldPt[]?[] walks, WorldPt[]?[] hub, List<string> notes)
    {
        TripId = tripId;
        Walks = walks;
        Hub = hub;
        Notes = notes;
    }

    public int TripId { get; }
    public WorldPt[]?[] Walks { get; }
    public WorldPt[]?[] Hub { get; }
    public List<string> Notes { get; }
}

/*
 * Turns host events (chat lines, the player's death, corpse objects appearing, opening or leaving
 * view) into calls on the CorpseBook, and builds the Corpses window rows from the book and the
 * player's current position. The book is read from corpses.json when the watch is constructed.
 * Tick first expires records and drops ones judged not there. It then rewrites the file, but only
 * when Book.Revision differs from the revision last loaded or saved.
 */
using System.Globalization;
using System.Text.Json;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Corpses;

/// <summary>
/// Feeds the <see cref="CorpseBook"/> from the host's events, keeps it in corpses.json in the
/// plug-in's folder, and builds the rows the Corpses window shows.
/// </summary>
internal sealed class CorpseWatch
{
    private const uint IntLevel = 25;
    /// <summary>
    /// IncludeFields makes System.Text.Json read and write public fields, not only properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private readonly EvriTroHost _host;
    private readonly string _file;
    /// <summary>
    /// Book revision last loaded or written; Tick compares against it to skip needless writes.
    /// </summary>
    private int _savedRevision;

    public CorpseBook Book { get; } = new();

    public CorpseWatch(EvriTroHost host, string folder)
    {
        _host = host;
        _file = Path.Combine(folder, "corpses.json");
        PlaceNames.EnsureLoading();
        // A failed read or load is only logged, so the watch still starts with whatever the book
        // holds.
        try
        {
            if (File.Exists(_file))
                Book.Load(JsonSerializer.Deserialize<List<CorpseRecord>>(File.ReadAllText(_file), Json) ?? new());
        }
        catch (Exception ex)
        {
            host.Log($"[LordeMex] corpses.json not read: {ex.Message}");
        }
        // Taken after loading, so the loaded corpses are not written straight back on the first
        // Tick.
        _savedRevision = Book.Revision;
    }

    /// <summary>
    /// Reads int property 25 of the player, or 0 when the host can't give it.
    /// </summary>
    private int Level => _host.TryGetObjectIntProperty(_host.GetPlayerId(), IntLevel, out int level) ? level : 0;

    public void OnChat(string text)
    {
        // A line that is a location line is never also tested as a nothing-dropped line.
        if (CorpseLines.TryLocated(text, out double ns, out double ew))
            Book.ServerLine(DateTime.UtcNow, ns, ew, Level);
        else if (CorpseLines.IsNothingDropped(text))
            Book.NothingDropped(DateTime.UtcNow);
    }

    public void OnDied()
    {
        // No death is recorded when the player's position can't be read.
        if (_host.TryGetPosition(_host.GetPlayerId(), out uint cell, out float x, out float y, out float z))
            Book.Died(DateTime.UtcNow, cell, x, y, z, Level);
    }

    /// <summary>A corpse of this character came into view.</summary>
    public void OnCreated(uint id)
    {
        // Only a corpse named "Corpse of " plus the player's own name counts, and only when its
        // position is known.
        if (_host.TryGetObjectName(id, out var name) && _host.TryGetObjectName(_host.GetPlayerId(), out var me)
            && name == "Corpse of " + me && _host.TryGetPosition(id, out uint cell, out float x, out float y, out float z))
            Book.Seen(DateTime.UtcNow, id, cell, x, y, z);
    }

    public void OnOpened(uint id) => Book.Opened(id, DateTime.UtcNow);

    /// <summary>A known corpse left view: gone when it was looted, rotting, or beside us.</summary>
    public void OnDeleted(uint id)
    {
        var c = Book.Corpses.FirstOrDefault(r => r.ObjectId == id);
        // c is null for ids the book never saw, and then nothing changes.
        if (c != null && CorpseBook.VanishMeansGone(c, DistanceTo(c), DateTime.UtcNow))
            Book.Gone(id);
    }

    public void Tick()
    {
        var now = DateTime.UtcNow;
        Book.Expire(now);
        // Standing where a corpse was while it is out of view: after a while it isn't there any more.
        foreach (var c in Book.Corpses.ToList())
            if (CorpseBook.NotThere(c, DistanceTo(c), c.ObjectId != 0 && _host.Exists(c.ObjectId), now))
                Book.Forget(c);
        if (Book.Revision == _savedRevision) return;
        // Set before writing, so a failed write is not retried until the book changes again.
        _savedRevision = Book.Revision;
        try
        {
            File.WriteAllText(_file, JsonSerializer.Serialize(Book.Corpses, Json));
        }
        catch (Exception ex)
        {
            _host.Log($"[LordeMex] corpses.json not saved: {ex.Message}");
        }
    }

    /// <summary>
    /// Infinity when the player's position is unknown; View then shows no distance and no bearing.
    /// </summary>
    private double DistanceTo(CorpseRecord c)
        => _host.TryGetPosition(_host.GetPlayerId(), out uint cell, out float x, out float y, out float z)
            ? CorpseBook.Distance(c, cell, x, y, z)
            : double.PositiveInfinity;

    public CorpsesView View()
    {
        if (_host.GetPlayerId() == 0) return CorpsesView.NotReady;
        var now = DateTime.UtcNow;
        var rows = new List<CorpseRow>();
        foreach (var c in Book.Corpses)
        {
            string place = c.Indoors && !PlaceNames.IsMapLandblock(c.Landblock)
                ? PlaceNames.DungeonAt(c.Landblock)?.Name ?? $"a dungeon (LB {c.Landblock:X4})"
                : c.TryCoords(out double ns, out double ew) ? Coords(ns, ew) : "somewhere unknown";
            double d = DistanceTo(c);
            // DateTime.MinValue marks an unknown time, here a corpse only found, never seen dying.
            string died = c.DiedUtc == DateTime.MinValue ? "found" : $"died {Ago(now - c.DiedUtc)} ago";
            string detail = double.IsFinite(d) ? $"{d:0} m away, {died}" : died;
            string rots = c.RotsUtc == DateTime.MinValue ? "Its decay time is unknown." : $"It decays in {Ago(c.RotsUtc - now)}.";
            rows.Add(new CorpseRow(place, detail, $"Your corpse, {place}. {rots}", double.IsFinite(d) ? Bearing(c) : float.NaN, c, c.ObjectId));
        }
        return new CorpsesView(true, rows, Array.Empty<CorpseRow>());
    }

    /// <summary>Degrees clockwise from the player's heading to the corpse; NaN without both places.</summary>
    private float Bearing(CorpseRecord c)
    {
        if (c.Cell == 0 || !_host.TryGetPosition(_host.GetPlayerId(), out uint cell, out float x, out float y, out _)
            || !_host.TryGetHeading(out float heading))
            return float.NaN;
        double east = CorpseBook.Global(c.Cell, c.X, true) - CorpseBook.Global(cell, x, true);
        double north = CorpseBook.Global(c.Cell, c.Y, false) - CorpseBook.Global(cell, y, false);
        if (east == 0 && north == 0) return float.NaN;
        // Example: corpse 10 east, 0 north gives 90; with heading 300, (90 - 300 + 720) % 360 =
        // 150. The +720 keeps the dividend positive.
        return (float)((Math.Atan2(east, north) * 180 / Math.PI - heading + 720) % 360);
    }

    private static string Coords(double ns, double ew)
        => string.Create(CultureInfo.InvariantCulture, $"{Math.Abs(ns):0.0}{(ns < 0 ? 'S' : 'N')}, {Math.Abs(ew):0.0}{(ew < 0 ? 'W' : 'E')}");

    /// <summary>
    /// 90 minutes gives "1 h 30 min"; a negative span under an hour shows "0 min".
    /// </summary>
    private static string Ago(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{Math.Max(0, (int)t.TotalMinutes)} min";
}

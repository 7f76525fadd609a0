using System.Globalization;
using System.Text.Json;

namespace EvriTro.Plugin.LordeMex.Corpses;

/// <summary>
/// NavData/locations.json for landblock lookups: which landblocks the file's located rows cover, and the
/// named dungeon of a landblock. Loaded once, off the calling thread.
/// </summary>
internal static class PlaceNames
{
    // 1 once loading has started (hit or miss); Interlocked so only one caller starts the load task.
    private static int _started;

    public static void EnsureLoading()
    {
        // Exchange returns the old value, so only the first caller sees 0 and starts the task.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        string path = Path.Combine(EvriTro.Install.DalvizoInstallPaths.CoreDir, "NavData", "locations.json");
        // Until the task finishes, lookups see the empty _data. A missing or unparsable file
        // leaves it empty.
        _ = Task.Run(() =>
        {
            try
            {
                // _data is replaced whole, so a reader never sees a half-built set.
                if (File.Exists(path))
                    _data = Parse(File.ReadAllText(path));
            }
            catch { } // the file is optional
        });
    }

    /// <summary>Whether any located row of the file lies in this landblock.</summary>
    public static bool IsMapLandblock(uint landblock) => _data.MapLandblocks.Contains(landblock & 0xFFFFu);

    /// <summary>The named dungeon of a landblock, or null.</summary>
    public static Dungeon? DungeonAt(uint landblock) =>
        _data.Dungeons.TryGetValue(landblock & 0xFFFFu, out var dungeon) ? dungeon : null;

    /// <summary>Test seam: load a fixture instead of the installed file.</summary>
    internal static void LoadForTests(string json)
    {
        _data = Parse(json);
        _started = 1; // else EnsureLoading would read the install's file over the fixture
    }

    static Data Parse(string json)
    {
        HashSet<uint> map = new();
        Dictionary<uint, Dungeon> dungeons = new();
        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("locations", out JsonElement rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (JsonElement row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                // Str gives "" for a missing or non-string property, so later checks test Length
                // rather than null.
                string cell = Str(row, "cell"), type = Str(row, "type"), name = Str(row, "name"), lb = Str(row, "lb");
                // A single & runs both calls, so ew is always assigned. hasC is true only when
                // both numbers are present.
                bool hasC = TryNum(row, "ns", out double ns) & TryNum(row, "ew", out double ew);
                // Only the first four hex digits of an 8-digit cell count, so "12340005" gives
                // 0x1234. Lookups mask to 16 bits to match.
                if (hasC && cell.Length == 8 && uint.TryParse(cell.AsSpan(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint landblock))
                    map.Add(landblock);
                // only named Dungeon rows name a landblock; the first one wins.
                if (type == "Dungeon" && name.Length > 0
                    && uint.TryParse(lb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint dungeonBlock))
                    dungeons.TryAdd(dungeonBlock, new Dungeon(name, ns, ew, hasC));
            }
        return new Data(map, dungeons);
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static bool TryNum(JsonElement e, string name, out double value)
    {
        bool ok = e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number;
        value = ok ? v.GetDouble() : 0;
        return ok;
    }

    /// <summary>
    /// volatile, so readers see the task's assignment. It starts empty, so early lookups give false
    /// or null.
    /// </summary>
    static volatile Data _data = new(new HashSet<uint>(), new Dictionary<uint, Dungeon>());
    private sealed record Data(HashSet<uint> MapLandblocks, Dictionary<uint, Dungeon> Dungeons);

    /// <summary>A dungeon's name and, when the row had them, its coordinates.</summary>
    internal sealed record Dungeon(string Name, double Ns, double Ew, bool HasEntrance);
}

/*
 * Loads a JSON location list once on a background task and answers landblock lookups from the
 * resulting snapshot. EnsureLoading starts the parse at most once; until it finishes, or if the
 * file is missing or fails to parse, every lookup sees the empty starting data. Each lookup masks
 * its argument to the low 16 bits before checking the map set or the dungeon dictionary.
 */
using System.Globalization;
using System.Text.Json;

namespace EvriTro.Plugin.BelleRen.Characters;

/// <summary>
/// Landblocks that have a map and the dungeon names per landblock, loaded once from a
/// JSON location list in the background.
/// </summary>
internal static class AtlasNames
{
    private sealed record Data(HashSet<uint> MapLandblocks, Dictionary<uint, string> Dungeons);
    /// <summary>
    /// The whole record is replaced in one write, so readers see either the empty start data or a
    /// finished parse, never a half-filled one.
    /// </summary>
    private static volatile Data _data = new([], []);
    private static int _started;

    /// <summary>
    /// Kick the one-time background parse. Safe to call repeatedly.
    /// </summary>
    public static void EnsureLoading(string path)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and starts the
        // task.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            try
            {
                if (File.Exists(path))
                {
                    _data = Parse(File.ReadAllText(path));
                }
            }
            catch
            {
            }
        });
    }

    public static bool IsMapLandblock(uint lb) => _data.MapLandblocks.Contains(lb & 0xFFFF);
    public static string DungeonName(uint lb) => _data.Dungeons.TryGetValue(lb & 0xFFFF, out string? n) ? n : "";

    /// <summary>
    /// The dungeon name for the landblock, else the LB hex fallback.
    /// </summary>
    public static string DungeonLabel(uint lb)
    {
        string d = DungeonName(lb);
        // For example, 0x01D90123 with no dungeon entry gives "LB 0123".
        return d.Length > 0 ? d : "LB " + (lb & 0xFFFF).ToString("X4", CultureInfo.InvariantCulture);
    }

    private static Data Parse(string json)
    {
        HashSet<uint> map = [];
        Dictionary<uint, string> dungeons = [];
        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("locations", out JsonElement locs) && locs.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in locs.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string cell = Str(e, "cell");
                string type = Str(e, "type");
                string name = Str(e, "name");
                string lb = Str(e, "lb");
                // A cell entry is counted only with numeric ns and ew and an eight-character cell;
                // for "01D90123" the first four hex digits give 0x01D9.
                if (e.TryGetProperty("ns", out JsonElement ns) && ns.ValueKind == JsonValueKind.Number &&
                    e.TryGetProperty("ew", out JsonElement ew) && ew.ValueKind == JsonValueKind.Number &&
                    cell.Length == 8 && uint.TryParse(cell.AsSpan(0, 4), NumberStyles.HexNumber, null, out uint cellId))
                {
                    map.Add(cellId);
                }
                if (type == "Dungeon" && name.Length > 0 && uint.TryParse(lb, NumberStyles.HexNumber, null, out uint l))
                {
                    // TryAdd keeps the first name when a landblock is listed twice.
                    dungeons.TryAdd(l, name);
                }
            }
        }
        return new Data(map, dungeons);
    }

    internal static void LoadForTests(string json)
    {
        _data = Parse(json);
        // Marks loading as started so a later EnsureLoading call cannot overwrite the test data.
        _started = 1;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}

using EvriTro.Install;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvriTro.Plugin.LordeMex.Corpses;

/// <summary>Where a landblock is, in words. Read from <c>NavData/locations.json</c> in the core
/// directory: the blocks the chart maps, and the blocks it lists as dungeons.</summary>
internal static class PlaceNames
{
    /// <summary>One parsed sight of the file: which blocks the chart maps, and the dungeons by block.</summary>
    private sealed record Data(HashSet<uint> MapLandblocks, Dictionary<uint, Dungeon> Dungeons);

    /// <param name="HasEntrance">whether the chart records coordinates for it.</param>
    internal sealed record Dungeon(string Name, double Ns, double Ew, bool HasEntrance);

    // Swapped whole rather than edited in place: readers on the game's thread see either the old
    // or the new data, never a half-built one.
    private static volatile Data _data = new(new HashSet<uint>(), new Dictionary<uint, Dungeon>());

    // Once per process.
    private static int _started;

    /// <summary>Kicks the one parse off, off the game's thread. Until the file lands,
    /// <see cref="DungeonAt"/> is null and <see cref="IsMapLandblock"/> is false.</summary>
    public static void EnsureLoading()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        string path = Path.Combine(DalvizoInstallPaths.CoreDir, "NavData", "locations.json");
        Task.Run(() =>
        {
            try { if (File.Exists(path)) _data = Parse(File.ReadAllText(path)); }
            catch { /* no file, or an unreadable one — the name just never shows */ }
        });
    }

    /// <summary>Whether the chart covers <paramref name="landblock"/>'s block.</summary>
    public static bool IsMapLandblock(uint landblock) => _data.MapLandblocks.Contains(landblock & 0xFFFFu);

    /// <summary>The dungeon at <paramref name="landblock"/>, or null when the chart lists none there —
    /// and null again until the background read has finished.</summary>
    public static Dungeon? DungeonAt(uint landblock) =>
        _data.Dungeons.TryGetValue(landblock & 0xFFFFu, out Dungeon? d) ? d : null;

    /// <summary>For tests: install a parsed file synchronously, before anything could race the
    /// background read.</summary>
    internal static void LoadForTests(string json)
    {
        _data = Parse(json);
        _started = 1;
    }

    private static Data Parse(string json)
    {
        var map = new HashSet<uint>();
        var dungeons = new Dictionary<uint, Dungeon>();
        using JsonDocument doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("locations", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
            return new Data(map, dungeons);

        foreach (JsonElement e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            string cell = Str(e, "cell");
            string type = Str(e, "type");
            string name = Str(e, "name");
            string lb = Str(e, "lb");

            bool hasEntrance = TryNum(e, "ns", out double ns) & TryNum(e, "ew", out double ew);
            if (hasEntrance && cell.Length == 8 && uint.TryParse(cell.AsSpan(0, 4), NumberStyles.HexNumber, null, out uint block))
                map.Add(block);

            if (type == "Dungeon" && name.Length > 0 && uint.TryParse(lb, NumberStyles.HexNumber, null, out uint db))
                dungeons.TryAdd(db, new Dungeon(name, ns, ew, hasEntrance));
        }
        return new Data(map, dungeons);
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static bool TryNum(JsonElement e, string name, out double value)
    {
        bool has = e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number;
        value = has ? v.GetDouble() : 0;
        return has;
    }
}

using System.Text.Json;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Place names with their map coordinates, from NavData/locations.json (the format PlaceNames and
/// AtlasNames read: {"locations":[{"name","ns","ew",...}]}; rows without a name or numbers are left out).
/// </summary>
internal sealed class Atlas
{
    public readonly List<SavedPlace> Places = new();

    /// <summary>The places in that file; none when there is no file or it can't be read — never throws.</summary>
    public static Atlas Load(string path)
    {
        try { return Read(path); }
        catch { return new Atlas(); }
    }

    private static Atlas Read(string path)
    {
        var atlas = new Atlas();
        if (!File.Exists(path)) return atlas;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty("locations", out var rows) || rows.ValueKind != JsonValueKind.Array) return atlas;
        foreach (var e in rows.EnumerateArray())
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name
                && e.TryGetProperty("ns", out var ns) && ns.ValueKind == JsonValueKind.Number
                && e.TryGetProperty("ew", out var ew) && ew.ValueKind == JsonValueKind.Number)
                atlas.Places.Add(new SavedPlace(name, ns.GetDouble(), ew.GetDouble()));
        return atlas;
    }

    /// <summary>Places whose name holds the text: the whole name first, then those it starts, then the rest.</summary>
    public List<SavedPlace> Search(string text, int max)
        => Places.Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Name.Equals(text, StringComparison.OrdinalIgnoreCase) ? 0 : p.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Take(max).ToList();

    /// <summary>A typed "to": coordinates, or the place the atlas matches best; null with why when neither.</summary>
    public SavedPlace? Resolve(string to, out string why)
    {
        why = "";
        if (NavCoords.TryParseLoc(to, out double ns, out double ew)) return new SavedPlace(NavCoords.Fmt(ns, ew), ns, ew);
        if (Search(to, 1).FirstOrDefault() is { } place) return place;
        why = Places.Count == 0
            ? $"'{to}' isn't coordinates, and there is no atlas (NavData/locations.json)"
            : $"the atlas has no place called '{to}' — /rnav atlas <text> lists places";
        return null;
    }
}

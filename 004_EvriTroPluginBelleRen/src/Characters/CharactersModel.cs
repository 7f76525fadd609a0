using System.Text.Json;

namespace EvriTro.Plugin.BelleRen.Characters;

// BelleRen's clients block, read back. Every field has a neutral default so a snapshot missing a
// key still parses.
internal sealed class NetCharSnapshot
{
    public bool Online;
    public string Offline = "";
    public string Version = "";
    public string MyName = "";
    public string MyWorld = "";
    public List<NetCharEntry> Clients = [];

    public static readonly NetCharSnapshot Empty = new() { Clients = [] };
}

internal sealed class NetCharEntry
{
    public string Node = "";
    public int Pid;
    public string Name = "";
    public string World = "";
    public bool LoggedIn;
    public string[] Tags = [];

    public bool HasStatus;
    public long AgeMs = -1;     // -1: no age
    public bool HasVitals;      // hp and hpMax present
    public uint Hp, HpMax, St, StMax, Mp, MpMax;
    public bool HasPose;        // the cell's landblock is not 0
    public uint Cell;
    public float X, Y, Z;
    public bool HasCoords;      // ns/ew present
    public double Ns, Ew;
    public bool Portal;
    public uint Id;             // selected target guid, 0 none
    public int CombatMode;      // 0 unknown
    public bool HasBot;         // the bot object present
    public bool Macro;
    public string Action = "";
}

// The Characters view model: the snapshot's decode, the place text, the state, the sort and the
// vitals text, apart from the draw code so they are tests with no device and no game.
//
// This file reads the block's wire shape (key names, value layout).
internal static class CharactersModel
{
    // One landblock edge in world units.
    public const float LandblockSize = 192.0f;

    // A status older than this and the row goes stale.
    public const long StaleMs = 5000;

    private static readonly string[] Compass8 = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"]; // bearing / 45, rounded

    // The block, or null when it is not there to read. A malformed field falls to its neutral
    // default rather than dropping the snapshot; an element that is not an object is skipped.
    public static NetCharSnapshot? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var snap = new NetCharSnapshot
            {
                Online = Bool(root, "online"),
                Offline = Str(root, "offline"),
                Version = Str(root, "version"),
                MyName = Str(root, "char"),
                MyWorld = Str(root, "world"),
                Clients = [],
            };
            if (root.TryGetProperty("clients", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var c in arr.EnumerateArray())
                    if (c.ValueKind == JsonValueKind.Object) snap.Clients.Add(ParseClient(c));
            return snap;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static NetCharEntry ParseClient(JsonElement c)
    {
        var e = new NetCharEntry
        {
            Node = Str(c, "node"),
            Pid = (int)Num(c, "pid"),
            Name = Str(c, "char").Trim(),
            World = Str(c, "world"),
            LoggedIn = Bool(c, "login"),
        };
        if (c.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var tag in tags.EnumerateArray())
                if (tag.ValueKind == JsonValueKind.String && tag.GetString() is { Length: > 0 } s)
                    list.Add(s);
            e.Tags = list.ToArray();
        }

        if (c.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Object)
        {
            e.HasStatus = true;
            e.AgeMs = c.TryGetProperty("age", out var age) && age.ValueKind == JsonValueKind.Number
                ? (long)age.GetDouble() : -1;

            if (Has(st, "hp") && Has(st, "hpMax"))
            {
                e.HasVitals = true;
                e.Hp = U(st, "hp"); e.HpMax = U(st, "hpMax");
                e.St = U(st, "st"); e.StMax = U(st, "stMax");
                e.Mp = U(st, "mp"); e.MpMax = U(st, "mpMax");
            }

            if (Has(st, "cell"))
            {
                e.Cell = U(st, "cell");
                e.X = (float)Num(st, "x"); e.Y = (float)Num(st, "y"); e.Z = (float)Num(st, "z");
                e.HasPose = e.Cell >> 16 != 0;
            }

            if (Has(st, "ns") && Has(st, "ew"))
            {
                e.HasCoords = true;
                e.Ns = Num(st, "ns"); e.Ew = Num(st, "ew");
            }

            e.Portal = Bool(st, "portal");
            e.Id = U(st, "id");
            e.CombatMode = (int)Num(st, "cmode");

            if (st.TryGetProperty("bot", out var bot) && bot.ValueKind == JsonValueKind.Object)
            {
                e.HasBot = true;
                e.Macro = Bool(bot, "macro");
                e.Action = Str(bot, "action");
            }
        }
        return e;
    }

    private static bool Has(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number;

    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    // Vitals are integral; a negative value reads as 0 and one past the range as uint.MaxValue.
    private static uint U(JsonElement e, string name) =>
        Num(e, name) is var d and > 0 ? d < uint.MaxValue ? (uint)d : uint.MaxValue : 0u;

    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // A cell index below 0x100 is an outdoor cell.
    public static bool IsOutdoorCell(uint cell) => (cell & 0xFFFFu) < 0x100;

    // The eight compass points of a bearing in degrees (0 north, clockwise, any real input).
    public static string Compass(float bearing)
    {
        float a = bearing % 360f;
        if (a < 0f) a += 360f;
        return Compass8[(int)MathF.Round(a / 45f) & 7];
    }

    // A landblock position as map coordinates.
    public static string Coords(uint cell, float x, float y)
    {
        var lx = cell >> 24 & 0xFF;
        var ly = (int)cell >>> 16 & 0xFF;
        return CoordsText((ly * 8.0 + y / 24.0 - 1019.5) / 10.0,
                          (lx * 8.0 + x / 24.0 - 1019.5) / 10.0);
    }

    // "12.3N 45.6E": north/south first, then east/west.
    public static string CoordsText(double ns, double ew)
        => Math.Abs(ns).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + (ns >= 0 ? "N " : "S ")
            + Math.Abs(ew).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + (ew >= 0 ? "E" : "W");

    // One character's place against the player's. isOverworldBlock tells whether a landblock is
    // outdoors, dungeonName names a dungeon landblock; either may be null.
    public static CharPlace Locate(uint myCell, float mx, float my, float mz,
                                   uint cell, float x, float y, float z, Func<uint, bool> isOverworldBlock, Func<uint, string> dungeonName)
    {
        var lb = cell >> 16;
        var myLb = myCell >> 16;
        var outdoors = IsOutdoorCell(cell) || isOverworldBlock?.Invoke(lb) == true;
        var myOutdoors = myLb != 0 && (IsOutdoorCell(myCell) || isOverworldBlock?.Invoke(myLb) == true);
        // Only an indoor place asks for a dungeon name.
        var fallback = outdoors ? null : dungeonName?.Invoke(lb);
        var dungeon = fallback ?? "";
        var label = outdoors ? Coords(cell, x, y) : dungeon.Length > 0 ? dungeon : "dungeon LB " + lb.ToString("X4");
        if (myLb == 0 || !(lb == myLb || (outdoors && myOutdoors)))
            return new CharPlace(false, float.PositiveInfinity, float.NaN, "", label);
        float dLb = (int)(cell >> 24 & 0xFF) - (int)(myCell >> 24 & 0xFF), dLa = (int)(cell >> 16 & 0xFF) - (int)(myCell >> 16 & 0xFF);
        float dx = x + dLb * LandblockSize - mx;
        float dy = y + dLa * LandblockSize - my;
        float dz = z - mz;
        float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        float across = MathF.Sqrt(dx * dx + dy * dy);
        if (across < 0.5f) return new CharPlace(true, dist, float.NaN, "here", label);
        float bearing = MathF.Atan2(dx, dy) * (180f / MathF.PI);
        if (bearing < 0f) bearing += 360f;
        return new CharPlace(true, dist, bearing, Compass(bearing), label);
    }

    // A character's state, in the words of the window and for the grade it wears: logged out, no
    // status yet, dead, in portal space, botting (and what the macro is doing), or idle with its
    // combat stance. Pure (test seam).
    public static (string text, CharStateKind kind) State(NetCharEntry e)
    {
        if (!e.LoggedIn || e.Name.Length == 0) return ("logged out", CharStateKind.LoggedOut);
        if (!e.HasStatus) return ("no status yet", CharStateKind.NoStatus);
        if (e.HasVitals && e.HpMax > 0 && e.Hp == 0) return ("dead", CharStateKind.Dead);
        if (e.Portal) return ("portal space", CharStateKind.Portal);
        if (e.HasBot && e.Macro)
        {
            // The macro's current action names what it is doing; "Combat" reads as fighting.
            var action = e.Action;
            if (action.Equals("Combat", StringComparison.OrdinalIgnoreCase))
                return ("botting: fighting", CharStateKind.Fighting);
            return action.Length == 0 || action.Equals("Default", StringComparison.OrdinalIgnoreCase)
                ? ("botting", CharStateKind.Botting)
                : ("botting: " + action.ToLowerInvariant(), CharStateKind.Botting);
        }
        var mode = CombatModeName(e.CombatMode);
        return mode.Length > 0 ? ("idle, " + mode, CharStateKind.CombatMode) : ("idle" + (e.HasBot ? " (macro off)" : ""), CharStateKind.Idle);
    }

    // A combat stance as a word. Pure (test seam).
    public static string CombatModeName(int mode) => mode switch
    {
        2 => "melee",
        4 => "missile",
        8 => "magic",
        _ => "",
    };

    // A logged-in client whose status is older than StaleMs.
    public static bool IsStale(NetCharEntry e) => e.LoggedIn && e.HasStatus && e.AgeMs > StaleMs;

    // Logged-in rows first, then by name, then by world, then by process id.
    // Pure (test seam).
    public static int CompareRows(NetCharEntry a, NetCharEntry b)
    {
        var aLive = a.LoggedIn && a.Name.Length > 0;
        var bLive = b.LoggedIn && b.Name.Length > 0;
        if (aLive != bLive) return aLive ? -1 : 1;
        var byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        if (byName != 0) return byName;
        var byWorld = string.Compare(a.World, b.World, StringComparison.OrdinalIgnoreCase);
        return byWorld != 0 ? byWorld : a.Pid.CompareTo(b.Pid);
    }

    // "cur/max". Pure (test seam).
    public static string VitalText(uint cur, uint max)
        => cur.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + max.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static float Fraction(uint cur, uint max) => max == 0 ? 0f : Math.Clamp((float)cur / max, 0f, 1f);
}

// One character's place against the player. Distance is infinite and Bearing NaN when there is
// nothing to measure against; Bearing is NaN too when the character stands right here.
// Pure (test seam).
internal readonly record struct CharPlace(bool Measured, float Distance, float Bearing, string Compass, string Location)
{
    public string DistanceText => !Measured ? "" : Distance.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " yd";
}

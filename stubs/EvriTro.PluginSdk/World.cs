// Stand-in for the game world behind the client SDK: plain in-memory state read from a world
// JSON file. It holds what the host stand-in answers from; no game logic.
using System.Text.Json.Nodes;

namespace EvriTro.PluginSdk;

public sealed class WorldObject
{
    public uint Id;
    public string Name = "";
    /// <summary>Int and 64-bit properties by key.</summary>
    public Dictionary<uint, long> Props = new();
    /// <summary>Where it stands: a full cell (landblock in the top 16 bits) and local coordinates.</summary>
    public uint Cell;
    public float X, Y, Z;
    /// <summary>Compass degrees, 0 = north.</summary>
    public float Heading;
    /// <summary>The container that holds it (0 none) and who wields it (0 none).</summary>
    public uint Container, Wielder;
    public uint Bitfield;
    /// <summary>Its place among its container's contents (the container's slot order).</summary>
    public int Place;
    /// <summary>A creature that refuses what it is given.</summary>
    public bool Refuses;
    /// <summary>A portal's destination: the cell and place it puts the player down at (cell 0: no portal).</summary>
    public uint DestCell;
    public float DestX, DestY, DestZ;
}

/// <summary>A spell the character knows: its name and whether it is cast on oneself.</summary>
public sealed record WorldSpell(uint Id, string Name, bool Self);

public sealed class World
{
    public uint EngineApi = 100;
    public uint PlayerId;
    public bool LoggedIn;
    public readonly Dictionary<uint, WorldObject> Objects = new();
    /// <summary>Health, max health, stamina, max stamina, mana, max mana.</summary>
    public uint[] Vitals = new uint[6];
    public uint SelectedId, PreviousSelectedId;
    /// <summary>The container (a chest) the player has open, 0 none.</summary>
    public uint OpenContainer;
    /// <summary>The open vendor (0 none), its currency and stock.</summary>
    public uint VendorId;
    public string Currency = "Pyreals";
    public readonly List<VendorItem> VendorStock = new();
    public readonly List<WorldSpell> Spells = new();
    /// <summary>The client's queued heavy work, and whether the character is mid-animation.</summary>
    public int BusyCount;
    public bool Animating;
    public int CombatMode = 1;
    public long FreeBurden = 100_000;
    /// <summary>Whether the client has slot orders, and the player's pack column.</summary>
    public bool ContainerOrder = true, PackColumn = true;
    /// <summary>The server's world name, whether the player is in portal space, and whether the
    /// client draws plug-in windows without frames.</summary>
    public string Name = "";
    public bool Portaling, FramelessWindows;
    /// <summary>The world file's "bot" section (the DalvizoAi bot's state), or null.</summary>
    public JsonObject? Bot;
    /// <summary>The world file's "server" section (the server profile), or null.</summary>
    public JsonObject? Server;
    /// <summary>The game clock's raw value when the world was loaded, or null (not readable).</summary>
    public double? Clock;
    public readonly DateTime LoadedUtc = DateTime.UtcNow;

    public WorldObject? Player => Objects.GetValueOrDefault(PlayerId);

    public static World Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// {"engineApi":100, "loggedIn":true,
    ///  "player":{"id":1, "name":"...", "props":{"1":1000}, "vitals":[hp,hpMax,st,stMax,mp,mpMax]},
    ///  "objects":[{"id":2,"name":"...","props":{}}], "bot":{...}, "server":{...}}
    /// </summary>
    public static World Parse(string json)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        var w = new World
        {
            EngineApi = (uint?)root["engineApi"] ?? 100,
            LoggedIn = (bool?)root["loggedIn"] ?? true,
            Bot = root["bot"]?.AsObject(),
            Server = root["server"]?.AsObject(),
            Clock = (double?)root["clock"],
            SelectedId = (uint?)root["selected"] ?? 0,
            OpenContainer = (uint?)root["open"] ?? 0,
            FreeBurden = (long?)root["freeBurden"] ?? 100_000,
            ContainerOrder = (bool?)root["containerOrder"] ?? true,
            PackColumn = (bool?)root["packColumn"] ?? true,
            Name = (string?)root["world"] ?? "",
            FramelessWindows = (bool?)root["framelessWindows"] ?? false,
        };
        if (root["vendor"] is JsonObject vendor)
        {
            w.VendorId = (uint)vendor["id"]!;
            w.Currency = (string?)vendor["currency"] ?? w.Currency;
            foreach (var i in (vendor["items"] as JsonArray ?? new()).OfType<JsonObject>())
                w.VendorStock.Add(new VendorItem { ObjectId = (uint)i["id"]!, Name = (string?)i["name"] ?? "",
                    StackSize = (int?)i["stack"] ?? 1, Price = (long?)i["price"] ?? 0, Burden = (int?)i["burden"] ?? 0 });
        }
        foreach (var sp in (root["spells"] as JsonArray ?? new()).OfType<JsonObject>())
            w.Spells.Add(new WorldSpell((uint)sp["id"]!, (string?)sp["name"] ?? "", (string?)sp["target"] == "self"));
        if (root["player"] is JsonObject p)
        {
            var player = Read(p);
            w.PlayerId = player.Id;
            w.Objects[player.Id] = player;
            if (p["vitals"] is JsonArray v)
                for (int i = 0; i < 6 && i < v.Count; i++) w.Vitals[i] = (uint)v[i]!;
        }
        if (root["objects"] is JsonArray objects)
            foreach (var o in objects.OfType<JsonObject>())
            {
                var obj = Read(o);
                obj.Place = w.Objects.Count;
                w.Objects[obj.Id] = obj;
            }
        return w;
    }

    private static WorldObject Read(JsonObject o)
    {
        var obj = new WorldObject
        {
            Id = (uint)o["id"]!, Name = (string?)o["name"] ?? "",
            Cell = Convert.ToUInt32((string?)o["cell"] ?? "0", 16),
            X = (float?)o["x"] ?? 0, Y = (float?)o["y"] ?? 0, Z = (float?)o["z"] ?? 0,
            Heading = (float?)o["heading"] ?? 0,
            Container = (uint?)o["container"] ?? 0, Wielder = (uint?)o["wielder"] ?? 0,
            Bitfield = (uint?)o["bitfield"] ?? 0, Refuses = (bool?)o["refuses"] ?? false,
        };
        if (o["dest"] is JsonObject dest)
            (obj.DestCell, obj.DestX, obj.DestY, obj.DestZ) = (Convert.ToUInt32((string?)dest["cell"] ?? "0", 16),
                (float?)dest["x"] ?? 0, (float?)dest["y"] ?? 0, (float?)dest["z"] ?? 0);
        if (o["props"] is JsonObject props)
            foreach (var (key, value) in props)
                obj.Props[uint.Parse(key)] = (long)value!;
        return obj;
    }
}

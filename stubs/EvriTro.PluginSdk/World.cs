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
}

public sealed class World
{
    public uint EngineApi = 100;
    public uint PlayerId;
    public bool LoggedIn;
    public readonly Dictionary<uint, WorldObject> Objects = new();
    /// <summary>Health, max health, stamina, max stamina, mana, max mana.</summary>
    public uint[] Vitals = new uint[6];
    /// <summary>The world file's "bot" section (the DalvizoAi bot's state), or null.</summary>
    public uint SelectedId;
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
        };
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
        };
        if (o["props"] is JsonObject props)
            foreach (var (key, value) in props)
                obj.Props[uint.Parse(key)] = (long)value!;
        return obj;
    }
}

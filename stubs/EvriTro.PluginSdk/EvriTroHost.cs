// Stand-in for the game client's plug-in SDK (EvriTro.PluginSdk): not the real client. It holds
// only the members the plug-ins call, over the plain in-memory World: it stores, answers and
// applies what a call asks, and raises the events the client's typed lines ask for.
namespace EvriTro.PluginSdk;

public sealed unsafe partial class EvriTroHost
{
    private readonly Dictionary<string, Action<string>> _commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Plugin, string Name, uint Version), nint> _interfaces = new();

    public EvriTroHost(World world, string dataFolder)
    {
        World = world;
        DataFolder = dataFolder;
    }

    public World World { get; }

    /// <summary>Where each plug-in keeps its files, one folder each.</summary>
    public string DataFolder { get; }

    /// <summary>The engine API this client offers; plug-ins refuse to start below their minimum.</summary>
    public uint EngineApi => World.EngineApi;

    public string PluginFolder(string plugin) => Directory.CreateDirectory(Path.Combine(DataFolder, plugin)).FullName;

    // ------------------------------------------------------------- output

    /// <summary>Every log and chat line the plug-ins write, as the client prints it.</summary>
    public event Action<string>? Output;

    public void Log(string line) => Output?.Invoke("[log] " + line);

    /// <summary>Writes a line to the chat window (type 1 ok, 2 failure); true when shown.</summary>
    public bool WriteChat(string text, int type)
    {
        Output?.Invoke("[chat] " + text);
        return true;
    }

    // ------------------------------------------------------------- commands

    public void RegisterCommand(string word, Action<string> handler) => _commands[word] = handler;

    public void UnregisterCommand(string word) => _commands.Remove(word);

    /// <summary>Runs a typed "/word rest" line as the chat box would; false when no plug-in owns the word.</summary>
    public bool RunCommand(string line)
    {
        line = line.Trim();
        if (!line.StartsWith('/')) return false;
        int space = line.IndexOf(' ');
        string word = space < 0 ? line[1..] : line[1..space];
        string rest = space < 0 ? "" : line[(space + 1)..].Trim();
        if (!_commands.TryGetValue(word, out var handler)) return false;
        handler(rest);
        return true;
    }

    // ------------------------------------------------------------- events

    /// <summary>Once per frame, before the windows are drawn.</summary>
    public event Action? Frame;

    /// <summary>A line shown in the chat window.</summary>
    public event Action<string>? ChatText;

    /// <summary>The game's kill notification (the server's death message of a creature the player killed).</summary>
    public event Action<string>? KillNotice;

    /// <summary>The player died (health reached 0 by a killing blow).</summary>
    public event Action? PlayerDied;

    /// <summary>The player opened a container (a corpse, a chest).</summary>
    public event Action<uint>? ContainerOpened;

    public event Action<uint>? ObjectCreated;
    public event Action<uint>? ObjectDeleted;

    /// <summary>How far the player runs in a frame, in world units.</summary>
    public const float RunPerFrame = 1f;

    /// <summary>How many frames a trip through a portal takes.</summary>
    public const int PortalFrames = 30;

    private bool _running;
    private int _portalFrames;
    private WorldObject? _portal;

    /// <summary>One frame: the plug-ins tick, then a running player moves along its heading, or lands from portal space.</summary>
    public void RunFrame()
    {
        Frame?.Invoke();
        if (_portalFrames > 0 && --_portalFrames == 0 && World.Player is { } landing && _portal is { } portal)
        {
            (landing.Cell, landing.X, landing.Y, landing.Z) = (portal.DestCell, portal.DestX, portal.DestY, portal.DestZ);
            World.Portaling = false;
        }
        if (_running && World.Player is { } p && p.Cell >> 16 != 0)
        {
            double gx = (p.Cell >> 24 & 0xFF) * 192d + p.X + RunPerFrame * Math.Sin(p.Heading * Math.PI / 180);
            double gy = (p.Cell >> 16 & 0xFF) * 192d + p.Y + RunPerFrame * Math.Cos(p.Heading * Math.PI / 180);
            uint lx = (uint)Math.Floor(gx / 192), ly = (uint)Math.Floor(gy / 192);
            p.Cell = lx << 24 | ly << 16 | (p.Cell & 0xFFFF);
            p.X = (float)(gx - lx * 192d);
            p.Y = (float)(gy - ly * 192d);
        }
    }

    /// <summary>Turns the player to a compass heading (0 = north, clockwise).</summary>
    public void SetHeading(double degrees)
    {
        if (World.Player is { } p) p.Heading = (float)(((degrees % 360) + 360) % 360);
    }

    /// <summary>Runs forward, or stops.</summary>
    public void SetRunning(bool run) => _running = run;

    private readonly Dictionary<string, Action> _windows = new();

    /// <summary>A window's draw callback, called inside the client's ImGui frame after the tick.</summary>
    public void AddWindow(string name, Action draw) => _windows[name] = draw;

    public void RemoveWindow(string name) => _windows.Remove(name);

    public bool HasWindow(string name) => _windows.ContainsKey(name);

    /// <summary>A plug-in's window manifest (JSON); this client lays windows out as ImGui does and keeps none.</summary>
    public void RegisterWindowManifest(string plugin, string json)
    {
    }

    /// <summary>Whether the client hands plug-ins icon textures; this one draws headless and has none.</summary>
    public bool HasIconTextures => false;

    /// <summary>The ImGui texture of an icon (kind 0 an object's, 1 a spell's, 2 by its icon id); 0 when there is none.</summary>
    public nint IconTexture(int kind, uint id) => 0;

    public bool FramelessWindows => World.FramelessWindows;

    public string WorldName => World.Name;

    public bool Portaling => World.Portaling;

    public void DrawWindows()
    {
        foreach (var draw in _windows.Values.ToList()) draw();
    }

    public void RaiseChat(string text) => ChatText?.Invoke(text);

    public void RaiseKillNotice(string text) => KillNotice?.Invoke(text);

    public void RaisePlayerDied() => PlayerDied?.Invoke();

    public void RaiseContainerOpened(uint id) => ContainerOpened?.Invoke(id);

    /// <summary>An object appears where the player stands, or in a container (its last place).</summary>
    public void CreateObject(uint id, string name, uint container = 0)
    {
        var p = World.Player;
        World.Objects[id] = new WorldObject { Id = id, Name = name, Cell = p?.Cell ?? 0, X = p?.X ?? 0, Y = p?.Y ?? 0, Z = p?.Z ?? 0,
            Container = container, Place = World.Objects.Count };
        ObjectCreated?.Invoke(id);
    }

    public void DeleteObject(uint id)
    {
        World.Objects.Remove(id);
        ObjectDeleted?.Invoke(id);
    }

    // ------------------------------------------------------------- plug-in interfaces

    public bool HasGetPluginInterface => true;

    /// <summary>The table a plug-in exported under that name and version, or null.</summary>
    public void* GetPluginInterface(string pluginName, string interfaceName, uint version)
        => _interfaces.TryGetValue((pluginName, interfaceName, version), out var p) ? (void*)p : null;

    /// <summary>Exports a table (null withdraws it).</summary>
    public void SetPluginInterface(string pluginName, string interfaceName, uint version, void* table)
    {
        if (table == null) _interfaces.Remove((pluginName, interfaceName, version));
        else _interfaces[(pluginName, interfaceName, version)] = (nint)table;
    }

    // ------------------------------------------------------------- world reads

    /// <summary>The game clock's address in the client's memory.</summary>
    public const uint ClockAddress = 0x8379A8;

    /// <summary>Reads a double from the client's memory: here only the game clock, which runs one
    /// tick a second from the world file's "clock" value.</summary>
    public bool TryReadDouble(uint address, out double value)
    {
        value = address == ClockAddress && World.Clock is { } clock
            ? clock + (DateTime.UtcNow - World.LoadedUtc).TotalSeconds
            : 0;
        return value != 0;
    }

    public bool HasGetPlayerId => true;

    /// <summary>The player's object id; 0 while no character is in the world.</summary>
    public uint GetPlayerId() => World.LoggedIn ? World.PlayerId : 0;

    public bool TryGetObjectName(uint id, out string name)
    {
        name = World.Objects.TryGetValue(id, out var o) ? o.Name : "";
        return name.Length > 0;
    }

    public bool TryGetObjectIntProperty(uint id, uint key, out int value)
    {
        value = 0;
        if (!World.Objects.TryGetValue(id, out var o) || !o.Props.TryGetValue(key, out long v)) return false;
        value = (int)v;
        return true;
    }

    public bool TryGetObjectInt64Property(uint id, uint key, out long value)
    {
        value = 0;
        return World.Objects.TryGetValue(id, out var o) && o.Props.TryGetValue(key, out value);
    }

    public bool TryGetPosition(uint id, out uint cell, out float x, out float y, out float z)
    {
        var found = World.Objects.TryGetValue(id, out var o);
        (cell, x, y, z) = found ? (o!.Cell, o.X, o.Y, o.Z) : (0u, 0f, 0f, 0f);
        return found;
    }

    /// <summary>The player's heading, compass degrees (0 = north).</summary>
    public bool TryGetHeading(out float degrees)
    {
        degrees = World.Player?.Heading ?? 0;
        return GetPlayerId() != 0;
    }

    /// <summary>Selects an object in the game, as a click on it would.</summary>
    public void SelectObject(uint id)
    {
        World.SelectedId = id;
        Output?.Invoke($"[selected] 0x{id:X8} {World.Objects.GetValueOrDefault(id)?.Name}");
    }

    /// <summary>The player's health, stamina and mana, current and maximum.</summary>
    public bool TryGetPlayerVitals(out uint hp, out uint hpMax, out uint st, out uint stMax, out uint mp, out uint mpMax)
    {
        var v = World.Vitals;
        (hp, hpMax, st, stMax, mp, mpMax) = (v[0], v[1], v[2], v[3], v[4], v[5]);
        return GetPlayerId() != 0;
    }
}

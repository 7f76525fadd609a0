/*
 * Each frame the plug-in reads loopback messages from the machine's other clients, records their
 * statuses in the peer list and runs commands addressed to this node or to all nodes, then
 * broadcasts its own status at most once a second. A per-character settings file is reloaded
 * whenever the logged-in name changes, and the view mode and the remote switch are written back to
 * it. The /rn and /rc commands and the Characters window share the same send and settings paths.
 * Stop removes what the constructor registered and disposes the network.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImGuiNET;
using EvriTro.Install;
using EvriTro.Plugin.BelleRen.Characters;
using EvriTro.Plugin.BelleRen.Transport;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BelleRen;

/// <summary>
/// The running plug-in: shares this character's status with the other BelleRen clients of the
/// machine, lists theirs in the Characters window, and carries commands between them.
/// </summary>
internal sealed unsafe class BelleRenPlugin : ICharacterGame
{
    /// <summary>
    /// Interval between own status broadcasts, and also how long after start before the first
    /// snapshot of the peers is built.
    /// </summary>
    private const long StatusEveryMs = 1000;
    /// <summary>
    /// Settings holds public fields, not properties, so without IncludeFields the serializer would
    /// read and write none of them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private readonly EvriTroHost _host;
    private readonly CommandReply _reply;
    private readonly LoopbackNet _net = new();
    private readonly Peers _peers = new();
    private readonly CharactersWindow _window;
    /// <summary>
    /// Twelve hex digits of a new Guid, fresh for each plug-in instance; messages carrying it are
    /// skipped on receipt, and commands aimed at this client name it.
    /// </summary>
    private readonly string _node = Guid.NewGuid().ToString("N")[..12];
    private readonly string _folder;
    private readonly long _startedMs = Environment.TickCount64;
    /// <summary>
    /// Null during the first second, so Draw shows the empty view until peers could have reported.
    /// </summary>
    private NetCharSnapshot? _snapshot;
    private long _nextStatusMs;
    /// <summary>
    /// Last height the window's Draw reported; 0 means none yet, and the non-frameless size is
    /// used.
    /// </summary>
    private float _height;
    /// <summary>
    /// Empty when out of the world; each frame compares it with the current name to decide whether
    /// to reload settings.
    /// </summary>
    private string _character = "";
    private Settings _settings = new();

    /// <summary>What is kept per character.</summary>
    private sealed class Settings
    {
        public string View = "minimal";
        public bool Remote = true;
    }

    public BelleRenPlugin(EvriTroHost host)
    {
        _host = host;
        _folder = host.PluginFolder("BelleRen");
        _reply = new CommandReply("[BelleRen]", host.WriteChat, host.Log);
        AtlasNames.EnsureLoading(Path.Combine(DalvizoInstallPaths.CoreDir, "NavData", "locations.json"));
        host.RegisterWindowManifest("BelleRen", CharactersManifest.For(host.FramelessWindows));
        // The heading callback returns (false, 0) when the host has no heading, so the window can
        // tell "unknown" from a real zero.
        _window = new CharactersWindow(host, id => host.SelectObject(id), Tell, FollowMeAll,
            () => host.TryGetHeading(out float heading) ? (true, heading) : (false, 0f), SetView);
        host.Frame += OnFrame;
        host.RegisterCommand("rn", OnRn);
        host.RegisterCommand("rc", OnRc);
    }

    /// <summary>
    /// Undoes the constructor's registrations; the Frame handler is removed before the network is
    /// disposed, so OnFrame cannot touch a disposed connection.
    /// </summary>
    public void Stop()
    {
        _host.Frame -= OnFrame;
        _host.UnregisterCommand("rn");
        _host.UnregisterCommand("rc");
        _host.RemoveWindow(CharactersManifest.Title);
        _net.Dispose();
    }

    // ------------------------------------------------------------- the game, as the rows read it

    public bool InWorld => _host.GetPlayerId() != 0;
    /// <summary>
    /// A player id of 0 is read as "not in the world", as InWorld shows.
    /// </summary>
    public uint PlayerId => _host.GetPlayerId();
    public bool Portaling => _host.Portaling;
    public uint SelectedId => _host.GetSelectedId();
    public bool TryGetPose(out uint cell, out float x, out float y, out float z) => _host.TryGetPosition(PlayerId, out cell, out x, out y, out z);
    public bool TryGetName(uint id, [NotNullWhen(true)] out string? name)
    {
        // The name is forced to null on failure to keep the NotNullWhen(true) promise.
        bool ok = _host.TryGetObjectName(id, out var n);
        name = ok ? n : null;
        return ok;
    }
    public bool TryGetVitals(out uint hp, out uint hpMax, out uint st, out uint stMax, out uint mp, out uint mpMax)
        => _host.TryGetPlayerVitals(out hp, out hpMax, out st, out stMax, out mp, out mpMax);
    public bool TryGetPosition(uint id, out uint cell, out float x, out float y, out float z) => _host.TryGetPosition(id, out cell, out x, out y, out z);

    // ------------------------------------------------------------- each frame

    private void OnFrame()
    {
        long now = Environment.TickCount64;
        // Logging in, out or switching characters changes this name, which triggers LoadSettings;
        // an empty name resets to defaults.
        string name = InWorld && _host.TryGetObjectName(PlayerId, out var n) ? n : "";
        if (name != _character) LoadSettings(name);
        foreach (var m in _net.Receive())
        {
            // The loopback carries this client's own broadcasts too; they are dropped by node id.
            if (m.NodeId == _node) continue;
            // Statuses carry the receipt time so the peer list can judge freshness; commands for
            // All or for this node go to RunRemote, which applies the remote setting.
            if (m.Type == "status") _peers.Note(m, now);
            else if (m.Type == "command" && (m.Target == NetTarget.All || m.Id == _node)) RunRemote(m);
        }
        // On the first frame _nextStatusMs is 0, so a status goes out at once; afterwards at most
        // one per StatusEveryMs, at the first frame past each deadline.
        if (now >= _nextStatusMs)
        {
            _nextStatusMs = now + StatusEveryMs;
            // Out of the world the status JSON is empty, so peers still receive the node's
            // identity and world without vitals or position.
            _net.Send(new WireMessage { Proto = 1, Pid = Environment.ProcessId, Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Type = "status", NodeId = _node, Identity = new NodeIdentity { Node = _node, Char = name, World = _host.WorldName },
                StatusJson = name.Length > 0 ? Status() : "" });
        }
        // "Waiting for BelleRen..." until the first round of the others' statuses could have arrived.
        if (now - _startedMs >= StatusEveryMs) _snapshot = CharactersModel.Parse(_peers.Block(name, _host.WorldName, now, _net.Offline));
        // Sends any replies queued during this frame's handling.
        _reply.Flush();
    }

    /// <summary>This character's status object: vitals, place, portal, id, combat mode and the bot.</summary>
    private string Status()
    {
        var s = new JsonObject();
        // Keys are added only when the host supplies the values, so a reader must treat any of
        // them as possibly absent.
        if (TryGetVitals(out uint hp, out uint hpMax, out uint st, out uint stMax, out uint mp, out uint mpMax))
        {
            s["hp"] = hp; s["hpMax"] = hpMax; s["st"] = st; s["stMax"] = stMax; s["mp"] = mp; s["mpMax"] = mpMax;
        }
        if (TryGetPose(out uint cell, out float x, out float y, out float z))
        {
            s["cell"] = cell; s["x"] = x; s["y"] = y; s["z"] = z;
            // Bits 16 to 23 of the cell times 8, plus y over 24, minus 1019.5, over 10; for
            // example a byte of 127 and y = 96 gives (1016 + 4 - 1019.5) / 10 = 0.05.
            s["ns"] = ((cell >> 16 & 0xFF) * 8.0 + y / 24.0 - 1019.5) / 10.0;
            s["ew"] = ((cell >> 24 & 0xFF) * 8.0 + x / 24.0 - 1019.5) / 10.0;
        }
        s["portal"] = Portaling;
        s["id"] = PlayerId;
        s["cmode"] = _host.CombatMode;
        // The bot object appears only when the reader returns flags; Combat is reported in
        // preference to Navigating when both are set.
        if (DalvizoAiActivityReader.Read(_host) is { } bot)
        {
            s["bot"] = new JsonObject
            {
                ["macro"] = (bot & DalvizoAiActivity.MacroRunning) != 0,
                ["action"] = (bot & DalvizoAiActivity.Combat) != 0 ? "Combat" : (bot & DalvizoAiActivity.Navigating) != 0 ? "Navigating" : "",
            };
        }
        return s.ToJsonString();
    }

    // ------------------------------------------------------------- commands between clients

    private void Send(NetTarget target, string node, string text)
        => _net.Send(new WireMessage { Proto = 1, Pid = Environment.ProcessId, Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Type = "command", NodeId = _node, Identity = new NodeIdentity { Node = _node, Char = _character, World = _host.WorldName },
            Target = target, Id = node, Text = text });

    private void Tell(string character, string command)
    {
        // Commands go only to a character the peer list has a node for; otherwise the user is told
        // and nothing is sent.
        if (_peers.NodeOf(character) is { } node) Send(NetTarget.Node, node, command);
        else _reply.Fail($"{character} isn't running BelleRen now.");
    }

    private void FollowMeAll()
    {
        if (_character.Length == 0) { _reply.Fail("log in first."); return; }
        // A non-empty Offline string means the loopback is down; its text is shown as the reason.
        if (_net.Offline.Length > 0) { _reply.Fail("BelleRen is offline: " + _net.Offline); return; }
        // Every other client receives this, but each runs it only if its own remote setting is on
        // and a character is logged in.
        Send(NetTarget.All, "", "/ra follow " + _character);
        _reply.Ok("Everyone: follow " + _character + ".");
    }

    /// <summary>A command from another client: run only when this character's remote setting allows.</summary>
    private void RunRemote(WireMessage m)
    {
        if (!_settings.Remote || _character.Length == 0) return;
        _host.Log($"[BelleRen] {m.Identity?.Char} asks: {m.Text}");
        // The text is run verbatim as a chat command of this client.
        _host.RunCommand(m.Text);
    }

    // ------------------------------------------------------------- settings, view and window

    private string SettingsFile(string character) => Path.Combine(_folder, string.Concat(character.Split(Path.GetInvalidFileNameChars())) + ".json");

    private void LoadSettings(string character)
    {
        // The name is stored before reading, so a missing or broken file is not retried every
        // frame.
        _character = character;
        _settings = new Settings();
        try
        {
            // A file holding JSON null deserializes to null, replaced here by defaults.
            if (character.Length > 0 && File.Exists(SettingsFile(character)))
                _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile(character)), Json) ?? new();
        }
        catch (Exception ex)
        {
            _host.Log($"[BelleRen] settings not read: {ex.Message}");
        }
    }

    private void SaveSettings()
    {
        // Settings are per character, so nothing is written while logged out.
        if (_character.Length == 0) return;
        try
        {
            File.WriteAllText(SettingsFile(_character), JsonSerializer.Serialize(_settings, Json));
        }
        catch (Exception ex)
        {
            _host.Log($"[BelleRen] settings not saved: {ex.Message}");
        }
    }

    private CharactersViewMode Mode => CharactersLook.FromSetting(_settings.View);

    private void SetView(CharactersViewMode mode)
    {
        _settings.View = CharactersLook.Name(mode);
        SaveSettings();
    }

    private void OnRn(string rest)
    {
        // Splits into at most two parts: "remote  on" gives word "remote" and args "on"; further
        // spaces stay inside args.
        var words = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string word = words.Length > 0 ? words[0].ToLowerInvariant() : "";
        string args = words.Length > 1 ? words[1] : "";
        switch (word)
        {
            case "view":
                var answer = CharactersLook.Command(args, Mode, _character.Length > 0);
                if (answer.Changed) SetView(answer.Next);
                _reply.Say(answer.Ok, answer.Reply);
                break;
            case "followme":
                FollowMeAll();
                break;
            case "remote":
                // On/off is accepted only while logged in; logged out, "on" falls to the usage
                // error below, while a bare "remote" just reports the current state.
                if (args is "on" or "off" && _character.Length > 0)
                {
                    _settings.Remote = args == "on";
                    SaveSettings();
                }
                else if (args.Length > 0)
                {
                    _reply.Fail("usage: /rn remote [on|off] (log in first: kept per character)");
                    break;
                }
                _reply.Ok("Remote commands from your other characters are " + (_settings.Remote ? "on." : "off."));
                break;
            default:
                _reply.Fail("usage: /rn view [minimal|full|toggle], /rn followme, /rn remote [on|off]; /rc characters opens the window");
                break;
        }
        _reply.Flush();
    }

    private void OnRc(string rest)
    {
        // Any text other than "characters" gets usage; otherwise the window toggles between shown
        // and hidden.
        if (!rest.Trim().Equals("characters", StringComparison.OrdinalIgnoreCase))
        {
            _reply.Fail("usage: /rc characters");
        }
        else if (_host.HasWindow(CharactersManifest.Title))
        {
            _host.RemoveWindow(CharactersManifest.Title);
            _reply.Ok("Characters hidden.");
        }
        else
        {
            _host.AddWindow(CharactersManifest.Title, Draw);
            _reply.Ok("Characters shown.");
        }
        _reply.Flush();
    }

    /// <summary>The window; a frameless one is fitted to the height the view asks for.</summary>
    private void Draw()
    {
        var view = _snapshot is null ? CharactersView.Empty : CharactersRows.Build(_snapshot, this);
        // Minimal view is drawn frameless even when the host does not force frameless windows.
        bool frameless = _host.FramelessWindows || Mode == CharactersViewMode.Minimal;
        ImGui.SetNextWindowPos(new Vector2(20f, 320f), ImGuiCond.FirstUseEver);
        // The size is set every frame; a frameless window takes the height measured on the
        // previous frame, so it follows its content one frame late.
        ImGui.SetNextWindowSize(new Vector2(420f, frameless && _height > 0 ? _height : 260f));
        ImGui.Begin(CharactersManifest.Title, frameless ? ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoScrollbar : ImGuiWindowFlags.None);
        float h = _window.Draw(view, Mode, frameless);
        ImGui.End();
        // A returned height of 0 keeps the previous height.
        if (h > 0) _height = h;
    }
}

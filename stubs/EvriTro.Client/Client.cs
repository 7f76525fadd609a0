// Part of the example client (a stand-in for the game client): it starts the plug-ins on one host
// and carries out the typed lines, raising what the game would and calling the tables as other plug-ins would.
using System.Globalization;
using System.Runtime.InteropServices;
using EvriTro.Plugin.EvriRia;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Client;

/// <summary>Starts the plug-ins on one host and carries out typed lines, as the game client would.</summary>
public sealed unsafe class Client
{
    private readonly EvriTroHost _host;
    private readonly Action<string> _print;
    private readonly Screen _screen = new();
    private System.Numerics.Vector2 _mouse = new(-1, -1);

    public Client(EvriTroHost host, Action<string> print)
    {
        _host = host;
        _print = print;
        host.Output += print;
    }

    public EvriTroHost Host => _host;

    public void Start()
    {
        DalvizoAi.Hub.Start(_host);
        DalvizoAi.Profile.Start(_host);
        DalvizoAi.Activity.Start(_host);
        EvriTro.Plugin.ElvaTo.PluginExports.Start(_host);
        EvriTro.Plugin.LordeMex.PluginExports.Start(_host);
        EvriTro.Plugin.BrivoVo.PluginExports.Start(_host);
        EvriTro.Plugin.BelleRen.PluginExports.Start(_host);
        EvriTro.Plugin.EvriRia.PluginExports.Start(_host);
    }

    public void Stop()
    {
        EvriTro.Plugin.EvriRia.PluginExports.Stop();
        EvriTro.Plugin.BelleRen.PluginExports.Stop();
        EvriTro.Plugin.BrivoVo.PluginExports.Stop();
        EvriTro.Plugin.LordeMex.PluginExports.Stop();
        EvriTro.Plugin.ElvaTo.PluginExports.Stop();
        DalvizoAi.Hub.Stop(_host);
        DalvizoAi.Profile.Stop(_host);
        DalvizoAi.Activity.Stop(_host);
    }

    /// <summary>Carries out one typed line; false on :quit.</summary>
    public bool Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return true;
        if (line.StartsWith('/'))
        {
            if (!_host.RunCommand(line)) _print("[client] no plug-in answers " + line.Split(' ')[0]);
            return true;
        }
        int space = line.IndexOf(' ');
        string word = space < 0 ? line : line[..space];
        string rest = space < 0 ? "" : line[(space + 1)..].Trim();
        var world = _host.World;
        switch (word)
        {
            case ":quit":
                return false;
            case ":tick":
                // Paced as a client at 60 frames a second would run them.
                for (int n = rest.Length > 0 ? int.Parse(rest) : 1; n > 0; n--)
                {
                    Frame();
                    Thread.Sleep(16);
                }
                break;
            case ":draw":
                Frame();
                foreach (var (window, rows) in _screen.Drawn)
                {
                    _print("[" + window + "]");
                    foreach (var row in rows) _print("  " + row.Text);
                }
                break;
            case ":click":
            case ":rclick":
                if (_screen.Drawn.Count == 0) Frame();
                if (_screen.Find(rest) is not { } spot)
                {
                    _print("[client] nothing drawn reads " + rest);
                    break;
                }
                _mouse = spot;
                Frame(word == ":click" ? 0 : 1);
                Frame();
                break;
            case ":type":
            {
                // ":type <label>: <text>" clicks the input field that label names, types, and presses Enter.
                int colon = rest.IndexOf(": ", StringComparison.Ordinal);
                if (colon < 0 || (_screen.Drawn.Count == 0 ? null : _screen.Find(rest[..colon])) is not { } label)
                {
                    _print("[client] usage: :type <drawn label>: <text>");
                    break;
                }
                _mouse = label - new System.Numerics.Vector2(40, 0);   // inside the field, left of its label
                Frame(0);
                Frame();
                Frame(typed: rest[(colon + 2)..]);
                Frame(enter: true);
                Frame();
                break;
            }
            case ":chat":
                _host.RaiseChat(rest);
                break;
            case ":kill":
                _host.RaiseKillNotice(rest);
                break;
            case ":prop":
            {
                var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                world.Player!.Props[uint.Parse(p[0])] = long.Parse(p[1]);
                break;
            }
            case ":health":
            {
                var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                world.Vitals[0] = uint.Parse(p[0]);
                if (p.Length > 1) world.Vitals[1] = uint.Parse(p[1]);
                break;
            }
            case ":object":
            {
                // ":object <id>[@<container>] <name>": at the player's feet, or into a container.
                int at = rest.IndexOf(' ');
                var ids = (at < 0 ? rest : rest[..at]).Split('@');
                _host.CreateObject(Id(ids[0]), at < 0 ? "" : rest[(at + 1)..].Trim(), ids.Length > 1 ? Id(ids[1]) : 0);
                break;
            }
            case ":die":
                world.Vitals[0] = 0;
                _host.RaisePlayerDied();
                break;
            case ":open":
                _host.RaiseContainerOpened(Id(rest));
                break;
            case ":delete":
                _host.DeleteObject(Id(rest));
                break;
            case ":select":
                world.PreviousSelectedId = world.SelectedId;
                world.SelectedId = rest.Length == 0 ? 0 : Id(rest);
                break;
            case ":key":
                if (!_host.PressKey(rest)) _print("[client] nothing is bound to " + rest);
                break;
            case ":activity":
                if (world.Bot is { } bot) bot["activity"] = (long)Id(rest);
                else _print("[client] the world has no bot section");
                break;
            case ":logout":
                world.LoggedIn = false;
                break;
            case ":login":
                world.LoggedIn = true;
                break;
            case ":stats":
                Stats(rest);
                break;
            case ":routes":
                Routes(rest);
                break;
            case ":path":
                Path(Numbers(rest));
                break;
            case ":ray":
                Ray(Numbers(rest));
                break;
            default:
                _print("[client] unknown line " + word);
                break;
        }
        return true;
    }

    /// <summary>One frame: the plug-ins tick, then their windows draw.</summary>
    private void Frame(int downButton = -1, string typed = "", bool enter = false)
    {
        _host.RunFrame();
        _screen.Frame(_host.DrawWindows, _mouse, downButton, typed, enter);
    }

    private static double[] Numbers(string text)
        => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();

    private static uint Id(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? uint.Parse(text[2..], NumberStyles.HexNumber)
        : uint.Parse(text);

    /// <summary>A request to the "ElvaTo.Routes" table, then a poll each frame until the job is over, as another plug-in would.</summary>
    private void Routes(string json)
    {
        var table = (ElvaToRoutesApiV1*)_host.GetPluginInterface("ElvaTo", ElvaToRoutesApiV1.InterfaceName, ElvaToRoutesApiV1.InterfaceVersion);
        if (table == null)
        {
            _print("[client] ElvaTo.Routes is not exported");
            return;
        }
        byte* reply;
        var body = Marshal.StringToCoTaskMemUTF8(json);
        int id = table->Request((byte*)body, &reply);
        Marshal.FreeCoTaskMem(body);
        _print(Marshal.PtrToStringUTF8((nint)reply) ?? "");
        for (int frame = 0; id != 0 && frame < 600; frame++)
        {
            Frame();
            Thread.Sleep(16);
            if (table->Poll(id, &reply) == 1) break;
        }
        if (id != 0) _print(Marshal.PtrToStringUTF8((nint)reply) ?? "");
    }

    /// <summary>":path sx sy sz gx gy gz [flags maxTiles]": FindPath, or FindPathEx, of "ElvaTo.Path" v3.</summary>
    private void Path(double[] a)
    {
        var table = (ElvaToPathApiV1*)_host.GetPluginInterface("ElvaTo", ElvaToPathApiV1.InterfaceName, 3);
        if (table == null || a.Length < 6)
        {
            _print("[client] usage: :path sx sy sz gx gy gz [flags maxTiles] (ElvaTo.Path exported)");
            return;
        }
        var points = new double[64 * 3];
        var info = new double[6];
        int count, code;
        fixed (double* p = points)
        fixed (double* i = info)
            code = a.Length >= 8
                ? table->FindPathEx(a[0], a[1], a[2], a[3], a[4], a[5], (int)a[6], (int)a[7], p, 64, &count, i)
                : table->FindPath(a[0], a[1], a[2], a[3], a[4], a[5], p, 64, &count);
        var inv = CultureInfo.InvariantCulture;
        _print($"[path] {code}: " + string.Join(" ", Enumerable.Range(0, count).Select(k =>
            string.Format(inv, "({0:0.#},{1:0.#},{2:0.#})", points[k * 3], points[k * 3 + 1], points[k * 3 + 2]))));
        if (a.Length >= 8) _print("[path] info: " + string.Join(" ", info.Select(v => v.ToString("0.#", inv))));
    }

    /// <summary>":ray sx sy sz gx gy gz": Raycast of "ElvaTo.Path" v3.</summary>
    private void Ray(double[] a)
    {
        var table = (ElvaToPathApiV1*)_host.GetPluginInterface("ElvaTo", ElvaToPathApiV1.InterfaceName, 3);
        _print(table == null || a.Length < 6
            ? "[client] usage: :ray sx sy sz gx gy gz (ElvaTo.Path exported)"
            : "[ray] " + table->Raycast(a[0], a[1], a[2], a[3], a[4], a[5]));
    }

    /// <summary>Calls the "EvriRia.Stats" table as another plug-in would.</summary>
    private void Stats(string rest)
    {
        var table = (EvriRiaStatsApiV1*)_host.GetPluginInterface("EvriRia", EvriRiaStatsApiV1.InterfaceName, EvriRiaStatsApiV1.InterfaceVersion);
        if (table == null)
        {
            _print("[client] EvriRia.Stats is not exported");
            return;
        }
        if (rest == "reset")
        {
            table->Reset();
            return;
        }
        byte* json;
        _print(table->GetStatsJson(&json) == 1 ? Marshal.PtrToStringUTF8((nint)json)! : "[client] no stats");
    }
}

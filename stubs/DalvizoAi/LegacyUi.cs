// Stand-in for the DalvizoAi bot's route classes that ElvaTo compiles against
// (EvriTro.Plugin.DalvizoAi.LegacyUi): a small working replacement with the members ElvaTo calls,
// and a plain text route format of its own, one line a point:
//   route circular|linear|follow|once
//   follow <name>
//   point|checkpoint|jump <ns> <ew> <z>
//   portal <ns> <ew> <z> <objectClass> <tie 0|1> <exitNs> <exitEw> <exitZ> <name>
//   recall <ns> <ew> <z> <spellId> <command>
//   chat <ns> <ew> <z> <command>
//   pause <ns> <ew> <z> <ms>
using System.Globalization;

namespace EvriTro.Plugin.DalvizoAi.LegacyUi;

public enum NavRouteType { Circular, Linear, Follow, Once }

public enum NavPointType { Point, Checkpoint, Jump, PortalNPC, Recall, Chat, Pause }

public sealed class NavPoint
{
    public NavPointType Type { get; set; }
    public double NS { get; set; }
    public double EW { get; set; }
    public double Z { get; set; }
    public string TargetName { get; set; } = "";
    public int ObjectClass { get; set; }
    public bool IsTie { get; set; }
    public double PortalExitNS { get; set; }
    public double PortalExitEW { get; set; }
    public double PortalExitZ { get; set; }
    public int SpellId { get; set; }
    public string ChatCommand { get; set; } = "";
    public int PauseTimeMs { get; set; }
}

public sealed class NavRouteParser
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public NavRouteType RouteType { get; set; } = NavRouteType.Circular;
    public List<NavPoint> Points { get; } = new();
    /// <summary>What the loader skipped, in words; null when it read everything.</summary>
    public string? LoadWarning { get; private set; }
    public string FollowTargetName { get; set; } = "";

    /// <summary>A point the walker only walks to (no portal, recall, chat or pause).</summary>
    public static bool IsPlainWaypoint(NavPointType t) => t is NavPointType.Point or NavPointType.Checkpoint or NavPointType.Jump;

    private static string N(double v) => v.ToString("R", Inv);

    public IEnumerable<string> ToLines()
    {
        yield return "route " + RouteType.ToString().ToLowerInvariant();
        if (FollowTargetName.Length > 0) yield return "follow " + FollowTargetName;
        foreach (var p in Points)
        {
            string at = $"{N(p.NS)} {N(p.EW)} {N(p.Z)}";
            yield return p.Type switch
            {
                NavPointType.PortalNPC => $"portal {at} {p.ObjectClass} {(p.IsTie ? 1 : 0)} {N(p.PortalExitNS)} {N(p.PortalExitEW)} {N(p.PortalExitZ)} {p.TargetName}",
                NavPointType.Recall => $"recall {at} {p.SpellId} {p.ChatCommand}",
                NavPointType.Chat => $"chat {at} {p.ChatCommand}",
                NavPointType.Pause => $"pause {at} {p.PauseTimeMs}",
                _ => $"{p.Type.ToString().ToLowerInvariant()} {at}",
            };
        }
    }

    /// <summary>Reads a route file; lines it can't read are skipped and named in LoadWarning.</summary>
    public static NavRouteParser Load(string path)
    {
        var route = new NavRouteParser();
        var bad = new List<int>();
        var lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            var w = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try
            {
                string Rest(int from) => string.Join(' ', w.Skip(from));
                double D(int k) => double.Parse(w[k], Inv);
                NavPoint At(NavPointType t) => new() { Type = t, NS = D(1), EW = D(2), Z = D(3) };
                switch (w[0])
                {
                    case "route": route.RouteType = Enum.Parse<NavRouteType>(w[1], true); break;
                    case "follow": route.FollowTargetName = Rest(1); break;
                    case "point": route.Points.Add(At(NavPointType.Point)); break;
                    case "checkpoint": route.Points.Add(At(NavPointType.Checkpoint)); break;
                    case "jump": route.Points.Add(At(NavPointType.Jump)); break;
                    case "portal":
                        var portal = At(NavPointType.PortalNPC);
                        portal.ObjectClass = int.Parse(w[4], Inv);
                        portal.IsTie = w[5] == "1";
                        portal.PortalExitNS = D(6);
                        portal.PortalExitEW = D(7);
                        portal.PortalExitZ = D(8);
                        portal.TargetName = Rest(9);
                        route.Points.Add(portal);
                        break;
                    case "recall":
                        var recall = At(NavPointType.Recall);
                        recall.SpellId = int.Parse(w[4], Inv);
                        recall.ChatCommand = Rest(5);
                        route.Points.Add(recall);
                        break;
                    case "chat":
                        var chat = At(NavPointType.Chat);
                        chat.ChatCommand = Rest(4);
                        route.Points.Add(chat);
                        break;
                    case "pause":
                        var pause = At(NavPointType.Pause);
                        pause.PauseTimeMs = int.Parse(w[4], Inv);
                        route.Points.Add(pause);
                        break;
                    default: bad.Add(i + 1); break;
                }
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                bad.Add(i + 1);
            }
        }
        if (bad.Count > 0) route.LoadWarning = $"skipped line{(bad.Count == 1 ? "" : "s")} {string.Join(", ", bad)}";
        return route;
    }
}

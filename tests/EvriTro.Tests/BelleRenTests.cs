/*
 * Runs the BelleRen plug-in in scripted sessions to check how clients of different characters find
 * each other over loopback UDP and carry commands. One test starts a second client as a child
 * process typed into through its standard input, one fills the whole port range with sockets, and
 * one sends status datagrams from a test socket and reads back what the plug-in sends. Each test
 * sets BELLEREN_PORT to its own base before its Session starts; the offline message names a range
 * of 16 ports, so bases 20 apart never overlap.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EvriTro.Plugin.BelleRen.Characters;
using EvriTro.Plugin.BelleRen.Transport;
using Xunit;

namespace EvriTro.Tests;

public class BelleRenTests
{
    /// <summary>
    /// Aldric stands at local y 80 and Brienne at y 110 in the same cell, which is the "30 yd N"
    /// her row shows.
    /// </summary>
    private const string Aldric = """
        {"world":"Frostfell","player":{"id":1000,"name":"Aldric","cell":"A9B40031","x":100,"y":80,"z":20,"vitals":[120,120,200,200,150,150]},
         "objects":[{"id":2000,"name":"Brienne","cell":"A9B40031","x":100,"y":110,"z":20}]}
        """;

    /// <summary>
    /// Brienne's own world, read by the child process: her vitals are the 60/100 80/100 90/100 that
    /// Aldric's full view prints.
    /// </summary>
    private const string Brienne = """
        {"world":"Frostfell","player":{"id":2000,"name":"Brienne","cell":"A9B40031","x":100,"y":110,"z":20,"vitals":[60,100,80,100,90,100]},
         "objects":[{"id":1000,"name":"Aldric","cell":"A9B40031","x":100,"y":80,"z":20}],"bot":{"activity":1}}
        """;

    /// <summary>Brienne's client in a process of its own, typing the given lines.</summary>
    private static Process Other(string folder, params string[] lines)
    {
        var world = Path.Combine(folder, "brienne.json");
        File.WriteAllText(world, Brienne);
        // Runs the client assembly under dotnet with the world file as its argument; both streams
        // are redirected so lines can be typed in and her printed log read back.
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Client.Client).Assembly.Location}\" \"{world}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["BELLEREN_PORT"] = Environment.GetEnvironmentVariable("BELLEREN_PORT");
        var p = Process.Start(start)!;
        // The lines are written at once and standard input stays open; the caller must type
        // ":quit" before reading her output to the end, since ReadToEnd returns only once the
        // child closes it.
        foreach (var line in lines) p.StandardInput.WriteLine(line);
        return p;
    }

    [Fact]
    public void TwoClientsSeeEachOtherAndCarryCommands()
    {
        Environment.SetEnvironmentVariable("BELLEREN_PORT", "47420");
        using var s = new Session(Aldric);
        // She ticks 240 frames on her own while Aldric opens the Characters window, switches it to
        // the full view and waits for her statuses.
        using var other = Other(s.Folder, ":tick 240");
        s.Type(":tick", "/rc characters", "/rn view full", ":tick 90");
        var drawn = s.Type(":draw");
        Assert.Contains("  Brienne botting 30 yd N", drawn);
        Assert.Contains("  60/100 80/100 90/100 42.5N 33.7E", drawn);
        // Right-click opens her menu and Follow me sends one follow; clicking her name selects her
        // (0x7D0 is her id 2000), and /rn followme sends a second.
        s.Type(":rclick Brienne", ":draw", ":click Follow me", ":click Brienne", "/rn followme");
        Assert.Contains("[selected] 0x000007D0 Brienne", s.Printed);
        // Brienne turns remote commands off once her first frames are done; the next follow is not run.
        other.StandardInput.WriteLine("/rn remote off");
        other.StandardInput.WriteLine(":tick 300");
        s.Type(":tick 360", ":rclick Brienne", ":draw", ":click Follow me", ":tick 30");
        other.StandardInput.WriteLine(":quit");
        // Quitting closes her output, so ReadToEnd gets everything she printed before WaitForExit
        // waits for the process.
        var output = other.StandardOutput.ReadToEnd();
        other.WaitForExit();
        // The menu's follow and /rn followme ran; the follow after /rn remote off did not.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("[log] [BelleRen] Aldric asks: /ra follow Aldric")));
        // With her process gone, 360 more ticks bring no status, and her row reads "no update".
        s.Type(":tick 360");
        Assert.Contains(s.Type(":draw"), l => l.Contains("Brienne") && l.Contains("no update"));
    }

    [Fact]
    public void WaitsForTheFirstStatusesThenSaysOfflineWhenNoPortIsFree()
    {
        Environment.SetEnvironmentVariable("BELLEREN_PORT", "47460");
        // Binds one socket to each of the LoopbackNet.Ports ports from 47460, so the plug-in finds
        // none free.
        var taken = Enumerable.Range(47460, LoopbackNet.Ports).Select(p => new UdpClient(new IPEndPoint(IPAddress.Loopback, p))).ToList();
        try
        {
            using var s = new Session(Aldric);
            Assert.Contains(s.Type(":tick", "/rc characters", ":draw"), l => l.StartsWith("  Waiting for BelleRen..."));
            const string offline = "BelleRen is offline: every port of 47460-47475 is taken (BELLEREN_PORT moves the range)";
            Assert.Contains(s.Type("/rn view full", ":tick 70", ":draw"), l => l.StartsWith("  BelleRen is offline: every port of 47460"));
            Assert.Contains("[chat] [BelleRen] " + offline, s.Type("/rn followme"));
        }
        finally
        {
            taken.ForEach(u => u.Dispose());
        }
    }

    [Fact]
    public void CommandsGoToTheClientHeardFromLastAndALoggedOutTooltipHasNoEmptyLine()
    {
        Environment.SetEnvironmentVariable("BELLEREN_PORT", "47480");
        // The base port is taken first, so Aldric's client binds 47481, where the statuses are
        // sent.
        using var brienne = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47480));   // her client before and after a restart
        using var s = new Session(Aldric);   // on the next port
        // IncludeFields makes System.Text.Json read and write public fields, which the default
        // options skip.
        var json = new JsonSerializerOptions { IncludeFields = true };
        void Status(string node)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new WireMessage { Proto = 1, Type = "status", NodeId = node, StatusJson = "{\"id\":2000}",
                Identity = new NodeIdentity { Node = node, Char = "Brienne", World = "Frostfell" } }, json);
            brienne.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 47481));
        }
        // Two statuses for one character from different node ids, 70 ticks apart, as one client
        // before and after a restart; the command must go to the later node.
        Status("before");
        s.Type(":tick 70");
        Status("after");
        s.Type(":tick 5", "/rc characters", ":rclick Brienne", ":draw", ":click Follow me");
        var sent = new List<WireMessage>();
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (brienne.Available > 0) sent.Add(JsonSerializer.Deserialize<WireMessage>(brienne.Receive(ref from), json)!);
        Assert.Equal(("after", "/ra follow Aldric"), sent.Where(m => m.Type == "command").Select(m => (m.Id, m.Text)).Single());

        const string block = """{"online":true,"version":"0.2.0","char":"Aldric","clients":[{"node":"n","char":"Brienne","login":false,"age":10}]}""";
        var row = CharactersRows.Build(CharactersModel.Parse(block), EvriTro.Plugin.BelleRen.PluginExports.Runtime.Plugin!).Rows.Single(r => r.LoggedOut);
        Assert.DoesNotContain("\n\n", row.Tooltip);
    }

    [Fact]
    public void ViewCommandKeepsTheModePerCharacter()
    {
        Environment.SetEnvironmentVariable("BELLEREN_PORT", "47440");
        using var s = new Session(Aldric);
        Assert.Contains("[chat] [BelleRen] the Characters window is in the minimal view (one line per character, no frame). /rn view full for every column, to move or resize it.", s.Type(":tick", "/rn view"));
        s.Type("/rn view toggle");
        Assert.Contains("\"View\":\"full\"", File.ReadAllText(Path.Combine(s.Folder, "BelleRen", "Aldric.json")));
        Assert.Contains("[chat] [BelleRen] usage: /rn view [minimal|full] (alone: the view now)", s.Type("/rn view sideways"));
        // Without a login the view command refuses, since the mode is kept per character.
        Assert.Equal((false, "log in first: the view is kept per character."),
            (CharactersLook.Command("full", CharactersViewMode.Minimal, false).Ok, CharactersLook.Command("full", CharactersViewMode.Minimal, false).Reply));
    }
}

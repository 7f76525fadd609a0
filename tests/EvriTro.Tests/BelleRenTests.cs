using System.Diagnostics;
using EvriTro.Plugin.BelleRen.Characters;
using Xunit;

namespace EvriTro.Tests;

public class BelleRenTests
{
    private const string Aldric = """
        {"world":"Frostfell","player":{"id":1000,"name":"Aldric","cell":"A9B40031","x":100,"y":80,"z":20,"vitals":[120,120,200,200,150,150]},
         "objects":[{"id":2000,"name":"Brienne","cell":"A9B40031","x":100,"y":110,"z":20}]}
        """;

    private const string Brienne = """
        {"world":"Frostfell","player":{"id":2000,"name":"Brienne","cell":"A9B40031","x":100,"y":110,"z":20,"vitals":[60,100,80,100,90,100]},
         "objects":[{"id":1000,"name":"Aldric","cell":"A9B40031","x":100,"y":80,"z":20}],"bot":{"activity":1}}
        """;

    /// <summary>Brienne's client in a process of its own, typing the given lines.</summary>
    private static Process Other(string folder, params string[] lines)
    {
        var world = Path.Combine(folder, "brienne.json");
        File.WriteAllText(world, Brienne);
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Client.Client).Assembly.Location}\" \"{world}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["BELLEREN_PORT"] = Environment.GetEnvironmentVariable("BELLEREN_PORT");
        var p = Process.Start(start)!;
        foreach (var line in lines) p.StandardInput.WriteLine(line);
        return p;
    }

    [Fact]
    public void TwoClientsSeeEachOtherAndCarryCommands()
    {
        Environment.SetEnvironmentVariable("BELLEREN_PORT", "47420");
        using var s = new Session(Aldric);
        using var other = Other(s.Folder, ":tick 240");
        s.Type(":tick", "/rc characters", "/rn view full", ":tick 90");
        var drawn = s.Type(":draw");
        Assert.Contains("  Brienne botting 30 yd N", drawn);
        Assert.Contains("  60/100 80/100 90/100 42.5N 33.7E", drawn);
        s.Type(":rclick Brienne", ":draw", ":click Follow me", ":click Brienne", "/rn followme");
        Assert.Contains("[selected] 0x000007D0 Brienne", s.Printed);
        // Brienne turns remote commands off once her first frames are done; the next follow is not run.
        other.StandardInput.WriteLine("/rn remote off");
        other.StandardInput.WriteLine(":tick 300");
        s.Type(":tick 360", ":rclick Brienne", ":draw", ":click Follow me", ":tick 30");
        other.StandardInput.WriteLine(":quit");
        var output = other.StandardOutput.ReadToEnd();
        other.WaitForExit();
        // The menu's follow and /rn followme ran; the follow after /rn remote off did not.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("[log] [BelleRen] Aldric asks: /ra follow Aldric")));
        s.Type(":tick 360");
        Assert.Contains(s.Type(":draw"), l => l.Contains("Brienne") && l.Contains("no update"));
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
        Assert.Equal((false, "log in first: the view is kept per character."),
            (CharactersLook.Command("full", CharactersViewMode.Minimal, false).Ok, CharactersLook.Command("full", CharactersViewMode.Minimal, false).Reply));
    }
}

/*
 * Checks LordeMex's Day/Night chip, its command parser and help text, and the corpse list. Most
 * tests type commands into a Session and read what ':draw' prints. One corpse test drives
 * CorpseWatch directly to set cells and times no command can reach.
 */
using EvriTro.Plugin.LordeMex.Corpses;
using EvriTro.Plugin.LordeMex.Model;
using Xunit;

namespace EvriTro.Tests;

public class LordeMexTests
{
    // Raw clock 100000: day, with 1175 s (20 min) until night.
    private const string World = """{"clock":100000.0,"player":{"id":1342177281,"name":"Aldric"}}""";

    [Fact]
    public void DayNightChipShowsTheCountdownAndHidesOnRightClick()
    {
        using var s = new Session(World);
        Assert.Contains("[chat] [LordeMex] Day/Night shown.", s.Type("/rdef daynight"));
        // 1175 s is about 19.6 min: the chip shows 20m while the detail opened by a click shows 19
        // whole minutes.
        Assert.Equal(new[] { "[Day/Night]", "  Night in 20m" }, s.Type(":draw"));
        Assert.Contains(s.Type(":click Night", ":draw"), l => l.Contains("Night comes at Evensong, in 19 min"));
        s.Type(":rclick Night");
        Assert.Empty(s.Type(":draw"));
    }

    [Fact]
    public void HelpListsTheWordsThatWork()
    {
        using var s = new Session(World);
        var lines = s.Type("/rdef help");
        Assert.Contains("[chat] [LordeMex] /rdef daynight — show or hide the Day/Night chip", lines);
        Assert.Contains("[chat] [LordeMex] unknown word 'nonsense' — /rdef help", s.Type("/rdef nonsense"));
    }

    [Fact]
    public void CorpseRowShowsPlaceAndDistanceSelectsAndIsKept()
    {
        const string world = """{"player":{"id":1342177281,"name":"Aldric","props":{"25":50},"cell":"A9B40031","x":100,"y":80}}""";
        using var s = new Session(world);
        // The death, the chat line with coordinates and the corpse object make the record; X
        // moving from 100 to 130 gives the 30 m.
        s.Type("/rdef corpses", ":die", ":chat Your corpse is located at (12.5S, 40.1E).",
            ":object 0x80001111 Corpse of Aldric", ":tick");
        s.Host.World.Player!.X = 130;   // 30 m east of the corpse
        var drawn = s.Type(":draw");
        Assert.Contains("  12.5S, 40.1E", drawn.Select(l => l.Replace("? ", "")));
        Assert.Contains("  30 m away, died 0 min ago", drawn);
        Assert.Contains("[selected] 0x80001111 Corpse of Aldric", s.Type(":click 12.5S"));

        // The record is kept in the plug-in's folder and read at the next start.
        s.Client.Stop();
        // A second client on the same folder, with X back at 100, shows 0 m away, so the record
        // was read back; the first client is restarted for Dispose.
        var lines = new List<string>();
        var again = new Client.Client(new PluginSdk.EvriTroHost(PluginSdk.World.Parse(world), s.Folder), lines.Add);
        again.Start();
        again.Run("/rdef corpses");
        again.Run(":draw");
        again.Stop();
        s.Client.Start();
        Assert.Contains("  0 m away, died 0 min ago", lines);
    }

    [Fact]
    public void CorpseRowsPlaceMappedIndoorsByCoordsDrawNoArrowWithoutADistanceAndForgetWhatIsGone()
    {
        PlaceNames.LoadForTests(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "NavData", "locations.json")));
        const string world = """{"player":{"id":1000,"name":"Aldric","props":{"25":50},"cell":"A9B40105","x":100,"y":80}}""";
        using var s = new Session(world);
        var watch = new CorpseWatch(s.Host, s.Folder);
        watch.OnDied();   // indoors, in a landblock the chart maps
        watch.OnChat("Your corpse is located at (42.4N, 33.7E).");
        var me = s.Host.World.Player!;
        me.Cell = 0x50500025;   // outdoors in another landblock: no distance means anything
        var row = watch.View().Mine[0];
        // The place comes from the chat coordinates; Relative is NaN because the player stands in
        // another landblock.
        Assert.Equal(("42.4N, 33.7E", true), (row.Place, float.IsNaN(row.Relative)));
        // Back where it lay an hour after the death, and out of view long enough: it isn't there.
        me.Cell = 0xA9B40105;
        (row.Record!.DiedUtc, row.Record.AbsentSinceUtc) = (DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(-1));
        // Back in the corpse's cell, an hour after the death and a minute absent, one tick drops
        // the record.
        watch.Tick();
        Assert.Empty(watch.Book.Corpses);
    }

    [Theory]
    [InlineData("daynight now", "'daynight' takes nothing more; usage: /rdef daynight — show or hide the Day/Night chip")]
    public void ParserRefuses(string typed, string error)
    {
        // An extra word after 'daynight' gives the Error verb and the usage text.
        var c = DefCommandParser.Parse(typed);
        Assert.Equal((DefVerb.Error, error), (c.Verb, c.Error));
    }
}

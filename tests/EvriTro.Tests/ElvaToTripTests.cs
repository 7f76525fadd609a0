using System.Text.Json;
using EvriTro.Plugin.ElvaTo;
using Xunit;

namespace EvriTro.Tests;

public class ElvaToTripTests
{
    private const string World = """{"player":{"id":1000,"name":"Elva","cell":"A9B40031","x":100,"y":80,"z":0}}""";

    // Old Well is 52 yd from the player, inside the fixture's tile; Far Fort is far off, near the
    // Town Network exit "Fort gate" (landing in landblock 5050).
    private const string Places = """
        {"locations":[{"name":"Miner's Camp","ns":42.5,"ew":33.75},{"name":"Old Well","ns":42.2,"ew":33.55},
                      {"name":"Far Fort","ns":-60.0,"ew":-60.0}]}
        """;

    private const string TownNetJson = """
        {"exits":[{"name":"Fort gate","cell":"50500001","x":100,"y":100,"z":0}],
         "entries":[{"name":"Town portal","ns":42.4,"ew":33.6,"arrival":0}],
         "landblocks":["0101"],
         "walks":[{"arrival":0,"exit":0,"points":[{"cell":"01010001","x":10,"y":10,"z":0},{"cell":"01010001","x":50,"y":10,"z":0}]}]}
        """;

    private static Session Start(bool townNet = false)
    {
        var s = new Session(World);
        var nav = Path.Combine(s.Folder, "ElvaTo", "NavData");
        NavFixture.Write(nav);
        File.WriteAllText(Path.Combine(nav, "locations.json"), Places);
        if (townNet) File.WriteAllText(Path.Combine(nav, "townnet.json"), TownNetJson);
        return s;
    }

    [Fact]
    public void PlanWalksOrTakesTheTownNetwork()
    {
        using var s = Start(townNet: true);
        Assert.Contains("[chat] [ElvaTo] plan to Old Well: 1 step(s), 52 yd, 0 teleport(s), about 0.1 min", s.Type("/rnav plan Old Well"));
        var far = s.Type("/rnav plan Far Fort");
        Assert.Contains(far, l => l.StartsWith("[chat] [ElvaTo] plan to Far Fort: 3 step(s)") && l.Contains("2 teleport(s)"));
        Assert.Contains(far, l => l.StartsWith("[chat] [ElvaTo] 2. town Fort gate"));
        var json = JsonDocument.Parse(s.Type(":routes {\"op\":\"plan\",\"to\":\"Old Well\"}")[^1]).RootElement.GetProperty("result");
        Assert.Equal(52, json.GetProperty("yards").GetInt32());
        Assert.Contains("[chat] [ElvaTo] the atlas has no place called 'Atlantis' — /rnav atlas <text> lists places", s.Type("/rnav plan Atlantis"));
    }

    [Fact]
    public void MakerouteWritesTheTripForRouteinfo()
    {
        using var s = Start();
        Assert.Contains("[chat] [ElvaTo] trip.nav: 1 points to Miner's Camp, 34 yd", s.Type("/rnav makeroute trip to Miner's Camp"));
        Assert.Contains("[chat] [ElvaTo] routeinfo trip: once, 1 point(s) (1 waypoint(s)), 0 yd of walking", s.Type("/rnav routeinfo trip"));
    }

    [Fact]
    public void GoWalksThePlayerThereWhereAndStop()
    {
        using var s = Start();
        s.Type("/rnav go Old Well", ":tick 20");
        Assert.Contains(s.Type("/rnav where"), l => l.StartsWith("[chat] [ElvaTo] going to Old Well: ") && l.Contains(" left"));
        Assert.Contains("[chat] [ElvaTo] arrived at Old Well", s.Type(":tick 120"));
        var me = s.Host.World.Player!;
        Assert.True(NavCoords.Distance(42.2, 33.55, NavCoords.NsFromWorld(0xB4 * 192 + me.Y), NavCoords.EwFromWorld(0xA9 * 192 + me.X)) <= 10);
        s.Type("/rnav go Miner's Camp", ":tick 5");
        Assert.Contains("[chat] [ElvaTo] stopped", s.Type("/rnav stop"));
        Assert.False(s.Host.IsRunning);
        var job = JsonDocument.Parse(s.Type(":routes {\"op\":\"go\",\"to\":\"Old Well\"}")[^1]).RootElement;
        Assert.Equal(("done", "arrived"), (job.GetProperty("state").GetString(), job.GetProperty("result").GetProperty("outcome").GetString()));
    }

    [Fact]
    public void AtlasListsMatches()
    {
        using var s = Start();
        Assert.Equal(new[] { "[chat] [ElvaTo] atlas: 1 place(s) for 'camp'", "[chat] [ElvaTo] Miner's Camp (42.5N, 33.8E)" }, s.Type("/rnav atlas camp"));
        var json = JsonDocument.Parse(s.Type(":routes {\"op\":\"atlas\",\"search\":\"l\",\"max\":1}")[^1]).RootElement;
        Assert.Equal(1, json.GetProperty("result").GetProperty("matches").GetArrayLength());
    }

    [Theory]
    [InlineData("arrived at Old Well", true, "arrived")]
    [InlineData("went through the Town portal", true, "arrived")]
    [InlineData("stopped", true, "stopped")]
    [InlineData("stopped at Town portal: the drive walks", false, "failed")]
    public void GoOutcomeReadsTheEnd(string status, bool ok, string outcome)
    {
        Assert.Equal((ok, outcome), (RouteJobTable.GoOutcome(status, out var o), o));
    }
}

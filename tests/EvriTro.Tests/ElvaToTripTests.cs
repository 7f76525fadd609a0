/*
 * Checks trip planning and walking in the ElvaTo plug-in against the shipped NavData: plans that
 * walk or go through the town network's portals, a route written from a trip, the go command
 * moving the host's player until arrival, the atlas search, loading of broken network and atlas
 * files, and how a go job's last status reads as an outcome. Chat commands and the routes table's
 * JSON jobs are checked side by side; the table's answer is the last line printed.
 */
using System.Text.Json;
using EvriTro.Plugin.ElvaTo;
using Xunit;

namespace EvriTro.Tests;

public class ElvaToTripTests
{
    // The shipped NavData: Old Well is 52 yd from the sample world's player, inside the tile; Far Fort
    // is far off, 33 yd from where the Town Network's exit "Fort gate" puts the player down; the
    // "Town portal" into the network stands 54 yd from the player.
    private static Session Start() => new(Session.SampleWorld);

    [Fact]
    public void PlanWalksOrTakesTheTownNetwork()
    {
        using var s = Start();
        // A place inside the tile gives a single walking step of 52 yd.
        Assert.Contains("[chat] [ElvaTo] plan to Old Well: 1 step(s), 52 yd, 0 teleport(s), about 0.1 min", s.Type("/rnav plan Old Well"));
        var far = s.Type("/rnav plan Far Fort");
        // Far Fort takes a walk to the Town portal, the network's Fort gate exit, then 33 yd on
        // foot: three steps and two teleports.
        Assert.Contains(far, l => l.StartsWith("[chat] [ElvaTo] plan to Far Fort: 3 step(s)") && l.Contains("2 teleport(s)"));
        Assert.Contains(far, l => l.StartsWith("[chat] [ElvaTo] 2. town Fort gate"));
        // With portals off, the routes table plans the whole way on foot.
        var walked = JsonDocument.Parse(s.Type(":routes {\"op\":\"plan\",\"to\":\"Far Fort\",\"portals\":false}")[^1]).RootElement.GetProperty("result");
        Assert.Equal(0, walked.GetProperty("teleports").GetInt32());
        // 13,166 yd on foot beats 12,996 yd of walks and two teleports of 360 yd.
        Assert.Contains(s.Type("/rnav plan 1.4N, 2.8W"), l => l.StartsWith("[chat] [ElvaTo] plan to 1.4N, 2.8W: 1 step(s)"));
        var json = JsonDocument.Parse(s.Type(":routes {\"op\":\"plan\",\"to\":\"Old Well\"}")[^1]).RootElement.GetProperty("result");
        Assert.Equal(52, json.GetProperty("yards").GetInt32());
        Assert.Contains("[chat] [ElvaTo] the atlas has no place called 'Atlantis' — /rnav atlas <text> lists places", s.Type("/rnav plan Atlantis"));
    }

    [Fact]
    public void MakerouteWritesTheTripForRouteinfo()
    {
        using var s = Start();
        // The one-point trip to Miner's Camp is written as trip.nav, and routeinfo reads it back
        // as a once route.
        Assert.Contains("[chat] [ElvaTo] trip.nav: 1 points to Miner's Camp, 34 yd", s.Type("/rnav makeroute trip to Miner's Camp"));
        Assert.Contains("[chat] [ElvaTo] routeinfo trip: once, 1 point(s) (1 waypoint(s)), 0 yd of walking", s.Type("/rnav routeinfo trip"));
    }

    [Fact]
    public void GoWalksThePlayerThereWhereAndStop()
    {
        using var s = Start();
        // Twenty ticks leave the player mid-way, so where reports what is left; 120 more bring
        // arrival.
        s.Type("/rnav go Old Well", ":tick 20");
        Assert.Contains(s.Type("/rnav where"), l => l.StartsWith("[chat] [ElvaTo] going to Old Well: ") && l.Contains(" left"));
        Assert.Contains("[chat] [ElvaTo] arrived at Old Well", s.Type(":tick 120"));
        var me = s.Host.World.Player!;
        // Local X and Y become world units by adding landblock A9 and B4 times 192, then
        // coordinates, which must lie within 10 yd of 42.2N, 33.55E.
        Assert.True(NavCoords.Distance(42.2, 33.55, NavCoords.NsFromWorld(0xB4 * 192 + me.Y), NavCoords.EwFromWorld(0xA9 * 192 + me.X)) <= 10);
        s.Type("/rnav go Miner's Camp", ":tick 5");
        Assert.Contains("[chat] [ElvaTo] stopped", s.Type("/rnav stop"));
        Assert.Contains("[chat] [ElvaTo] not going anywhere — /rnav go <place|coords>", s.Type("/rnav where"));
    }

    [Fact]
    public void GoTakesThePortalsOfTheTownNetwork()
    {
        using var s = Start();
        // Log lines are dropped; the rest hold the game's portal messages between the first line
        // and the job's JSON at the end.
        var lines = s.Type(":routes {\"op\":\"go\",\"to\":\"Far Fort\"}").Where(l => !l.StartsWith("[log]")).ToList();
        Assert.Equal(new[] { "[game] you go through the Town portal", "[game] you go through the Fort gate", "[chat] [ElvaTo] arrived at Far Fort" },
            lines.Skip(1).SkipLast(1));
        var job = JsonDocument.Parse(lines[^1]).RootElement;
        Assert.Equal(("done", "arrived"), (job.GetProperty("state").GetString(), job.GetProperty("result").GetProperty("outcome").GetString()));
        var me = s.Host.World.Player!;
        // After both portals the player stands in landblock 0x50 0x50, within 10 yd of -37.5,
        // -37.4.
        Assert.True(NavCoords.Distance(-37.5, -37.4, NavCoords.NsFromWorld(0x50 * 192 + me.Y), NavCoords.EwFromWorld(0x50 * 192 + me.X)) <= 10);
    }

    [Fact]
    public void AtlasListsMatches()
    {
        using var s = Start();
        Assert.Equal(new[] { "[chat] [ElvaTo] atlas: 1 place(s) for 'camp'", "[chat] [ElvaTo] Miner's Camp (42.5N, 33.8E)" }, s.Type("/rnav atlas camp"));
        var json = JsonDocument.Parse(s.Type(":routes {\"op\":\"atlas\",\"search\":\"l\",\"max\":1}")[^1]).RootElement;
        Assert.Equal(1, json.GetProperty("result").GetProperty("matches").GetArrayLength());
    }

    [Fact]
    public void BadTownNetOrAtlasFilesReadAsNone()
    {
        var dir = Directory.CreateTempSubdirectory("nav").FullName;
        // An exit without a name makes the town network file unreadable, as does JSON cut short;
        // both load as null.
        File.WriteAllText(Path.Combine(dir, "nameless.json"), "{\"exits\":[{\"cell\":\"50500025\"}]}");
        File.WriteAllText(Path.Combine(dir, "torn.json"), "{\"locations\":[");
        Assert.Null(TownNet.Load(Path.Combine(dir, "nameless.json")));
        Assert.Null(TownNet.Load(Path.Combine(dir, "torn.json")));
        Assert.Empty(Atlas.Load(Path.Combine(dir, "torn.json")).Places);
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("arrived at Old Well", true, "arrived")]
    [InlineData("went through the Town portal", true, "arrived")]
    [InlineData("stopped", true, "stopped")]
    [InlineData("no Town portal within 5 yd", false, "failed")]
    public void GoOutcomeReadsTheEnd(string status, bool ok, string outcome)
    {
        // GoOutcome turns a go job's last status into success and an outcome: arrival or going
        // through the portal reads as arrived, stop as stopped, anything else here as failed.
        Assert.Equal((ok, outcome), (RouteJobTable.GoOutcome(status, out var o), o));
    }
}

/*
 * Exercises the ElvaTo navigation plug-in: chat commands that write and describe routes, the
 * routes table that takes JSON jobs and prints each job's final state, the path and ray tables,
 * and the tile path finder read straight from the NavData folder beside the test binaries.
 * Sessions start from the sample world.
 */
using System.Text.Json;
using ElvaTo.Routing;
using EvriTro.Plugin.ElvaTo;
using Xunit;

namespace EvriTro.Tests;

public class ElvaToTests
{
    // The sample world's player stands in the shipped tile (landblock A9B4, open ground of 12-unit
    // squares with a building at local 144-168 x 120-144 and a wall at 60-72 x 96-180), at local (100, 80): 42.38N, 33.66E.
    private static Session Start() => new(Session.SampleWorld);

    [Fact]
    public void MakeloopWritesARouteThatRouteinfoDescribes()
    {
        using var s = Start();
        // The loop of radius 40 is centred on the player; 42.38N, 33.66E round to the 42.4N, 33.7E
        // printed.
        Assert.Contains("[chat] [ElvaTo] home.nav: 12 points, 240 yd round 42.4N, 33.7E", s.Type("/rnav makeloop home radius 40"));
        Assert.Contains("[chat] [ElvaTo] routeinfo home: circular, 12 point(s) (12 waypoint(s)), 240 yd of walking a lap", s.Type("/rnav routeinfo home"));
        Assert.Contains("[chat] [ElvaTo] recent places (1): home — /rnav recent clear forgets them", s.Type("/rnav recent"));
        Assert.Contains("[chat] [ElvaTo] home.nav is there already: add overwrite to replace it", s.Type("/rnav makeloop home radius 40"));
    }

    [Fact]
    public void MakepathArriveAndTheRefusals()
    {
        using var s = Start();
        Assert.Contains(s.Type("/rnav makepath walk line 42.1N, 33.6E; 42.2N, 33.7E"), l => l.StartsWith("[chat] [ElvaTo] walk.nav: 3 points"));
        Assert.Contains("[chat] [ElvaTo] radius 5 is out of range (20-250 yards)", s.Type("/rnav makeloop x radius 5"));
        // Coordinates far outside the shipped tile have no walkable ground.
        Assert.Contains(s.Type("/rnav makepath far line 10.0N, 10.0E; 10.1N, 10.1E"), l => l.Contains("has no walkable ground"));
        Assert.Contains("[chat] [ElvaTo] the arrow counts you as arrived within 2.4 yd", s.Type("/rnav arrive 2.4"));
        Assert.Contains("[chat] [ElvaTo] unknown 'nonsense' — /rnav help", s.Type("/rnav nonsense"));
    }

    [Fact]
    public void RoutesTableRunsJobsToTheEnd()
    {
        using var s = Start();
        // Each :routes job prints its JSON answer last, so [^1] reads the job's final state.
        var made = JsonDocument.Parse(s.Type(":routes {\"op\":\"makeloop\",\"name\":\"ring\",\"radius\":30}")[^1]).RootElement;
        Assert.Equal(("done", "ring"), (made.GetProperty("state").GetString(), made.GetProperty("result").GetProperty("name").GetString()));
        var info = JsonDocument.Parse(s.Type(":routes {\"op\":\"info\",\"name\":\"ring\"}")[^1]).RootElement;
        Assert.Equal("circular", info.GetProperty("result").GetProperty("type").GetString());
        Assert.Contains(s.Type(":routes {\"op\":\"fly\"}"), l => l.Contains("\"error\""));
    }

    [Fact]
    public void RouteinfoNamesTheRecallSpell()
    {
        using var s = Start();
        // The route file is written by hand into the routes folder, and routeinfo answers with a
        // spell's name, not the number on the recall line.
        var routes = Directory.CreateDirectory(Path.Combine(s.Folder, "ElvaTo", "routes")).FullName;
        File.WriteAllLines(Path.Combine(routes, "back.nav"), new[] { "route once", "recall 42.2 33.6 0 7", "point 42.3 33.7 0" });
        Assert.Contains("[chat] [ElvaTo] recalls: Flame Bolt I", s.Type("/rnav routeinfo back"));
    }

    [Fact]
    public void PathTableFindsWaysRoundTheWall()
    {
        using var s = Start();
        // 32548 and 34640 are landblock A9B4's origin, 169·192 and 180·192, plus the player's
        // local (100, 80); the goal is local (152, 140), inside the building.
        var lines = s.Type(":path 32548 34640 0 32600 34700 0 3 9");
        Assert.StartsWith("[path] 1: (32548,34640,0)", lines[0]);
        // Local y 140 is 4 short of the building's wall at 144, nearer than its other walls at 8,
        // 16 and 20.
        Assert.StartsWith("[path] info: 87.4 4 ", lines[1]);   // length, and the goal inside the building is 4 from its wall
        // Points near the world's origin are off the shipped tile, so the path is -1 with no
        // points.
        Assert.Equal("[path] -1: ", s.Type(":path 10 10 0 20 20 0")[0]);
        // Straight north from the player to local y 180 meets nothing, so the ray is clear.
        Assert.Equal("[ray] 1", s.Type(":ray 32548 34640 0 32548 34740 0")[0]);
        Assert.Equal("[ray] 0", s.Type(":ray 32498 34680 0 32540 34680 0")[0]);   // through the wall (local x 60-72)
    }

    [Fact]
    public void TilePathFinderWalksRoundAndRefusesGaps()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "NavData");
        var finder = new TilePathFinder(dir, null!, Array.Empty<PortalAvoid.Spot>());
        // Local (50, 130) to (90, 130) is 40 yd straight, across the wall at x 60-72 that spans y
        // 96-180.
        var from = new WorldPt(32448 + 50, 34560 + 130, double.NaN);
        var to = new WorldPt(32448 + 90, 34560 + 130, double.NaN);
        var walk = finder.Walk(from, to, false, out string note);
        Assert.Equal("", note);
        double length = walk!.Zip(walk.Skip(1)).Sum(p => p.First.FlatDistance(p.Second));
        Assert.True(length > 60, $"round the wall, not through it ({length:F0})");   // 40 straight
        // With NoGaps set, a leg to a point with no tiles fails and says why.
        finder.NoGaps = true;
        Assert.Null(finder.Leg(from, new WorldPt(1000, 1000, double.NaN), out note));
        Assert.Equal("no navmesh tiles there", note);
    }
}

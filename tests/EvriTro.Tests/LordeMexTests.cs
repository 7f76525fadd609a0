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

    [Theory]
    [InlineData("bars", "unknown word 'bars' — /rdef help")]
    [InlineData("daynight now", "'daynight' takes nothing more; usage: /rdef daynight — show or hide the Day/Night chip")]
    public void ParserRefuses(string typed, string error)
    {
        var c = DefCommandParser.Parse(typed);
        Assert.Equal((DefVerb.Error, error), (c.Verb, c.Error));
    }
}

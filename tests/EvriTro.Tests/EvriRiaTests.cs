/*
 * Checks the EvriRia session tracker end to end and in its parts. Most tests build a Session from
 * World, feed it events, polls and property changes, and read the figures from the JSON that
 * ':stats' prints. The last tests call TrackerSessionStore, TrackerSnapshot and CombatText
 * directly.
 */
using System.Text.Json;
using EvriTro.Plugin.EvriRia;
using EvriTro.Plugin.Shared;
using Xunit;

namespace EvriTro.Tests;

public class EvriRiaTests
{
    private const string World = """
        {"player":{"id":1342177281,"name":"Aldric","props":{"1":1000000,"6":0,"9005":20000,"9102":0,"43":2},
         "vitals":[120,120,200,200,150,150]}}
        """;

    // Frames enough for the 500 ms poll to come round.
    private const string Poll = ":tick 35";

    /// <summary>
    /// Parses only the last line ':stats' prints, so the JSON object must come last; Type returns
    /// just this call's lines, so earlier output never gets in.
    /// </summary>
    private static JsonElement Stats(Session s) => JsonDocument.Parse(s.Type(":stats")[^1]).RootElement;

    [Fact]
    public void TypedSessionGivesItsFigures()
    {
        using var s = new Session(World);
        s.Type(":tick",
            ":chat You hit the Drudge Skulker for 40 points of damage!",
            ":kill You killed the Drudge Skulker!",
            ":object 0x80001234 Corpse of Drudge Skulker",
            ":prop 1 1125000",
            ":chat You've banked 3,000 Luminance.",
            ":prop 9005 23500", ":prop 9102 3000",
            Poll, ":health 0", ":prop 43 3", Poll);
        // 125000 is prop 1 going from 1000000 to 1125000; 3500 is prop 9005 going from 20000 to
        // 23500, and 500 is that 3500 less the 3000 the chat line reports banked.
        var j = Stats(s);
        Assert.Equal(125000, j.GetProperty("xt").GetInt64());
        Assert.Equal(3500, j.GetProperty("lt").GetInt64());  // the banked counter's rise is in the bank's
        Assert.Equal(500, j.GetProperty("pt").GetInt64());   // the bank rose 500 more than was banked
        Assert.Equal(1, j.GetProperty("kt").GetInt32());     // notice and corpse are one kill
        Assert.Equal(1, j.GetProperty("dt").GetInt32());     // health edge and death count are one death
        Assert.Contains("[log] [EvriRia] Corpse of Drudge Skulker: Notified", s.Printed);
    }

    [Fact]
    public void AHitAndItsNoticeAreOneKillAndBeingHitIsNoHit()
    {
        using var s = new Session(World);
        // One kill notice is followed by two same-named corpses, yet the count stays at 1, so the
        // second corpse is not a kill of its own.
        s.Type(":tick",
            ":chat You hit the Olthoi Noble for 50 points of damage!",
            ":kill You killed the Olthoi Noble!",
            ":object 0x80001001 Corpse of Olthoi Noble",
            ":object 0x80001002 Corpse of Olthoi Noble", ":tick 60");
        Assert.Equal(1, Stats(s).GetProperty("kt").GetInt32());
        // The Mosswart takes an outgoing hit and leaves a corpse but gets no kill notice, and 'You
        // were hit' is not taken as a hit of ours.
        s.Type(":chat You hit the Mosswart for 10 points of damage!",
            ":chat You were hit for 5 points of damage!",
            ":object 0x80001003 Corpse of Mosswart", Poll);
        Assert.Equal(1, Stats(s).GetProperty("kt").GetInt32());   // a lone hit counts nothing
    }

    [Fact]
    public void LogoutAndLoginResumesAndResetStartsFresh()
    {
        using var s = new Session(World);
        // Prop 1 rises by 500; logout clears the figures and leaves one session file, login reads
        // it back to 500, and reset zeroes the figures and deletes the file.
        s.Type(":tick", ":prop 1 1000500", Poll, ":logout", ":tick");
        Assert.Equal(0, Stats(s).GetProperty("xt").GetInt64());
        Assert.Single(Directory.GetFiles(Path.Combine(s.Folder, "EvriRia"), "session-*.json"));
        s.Type(":login", ":tick");
        Assert.Equal(500, Stats(s).GetProperty("xt").GetInt64());
        s.Type(":stats reset", ":tick");
        Assert.Equal(0, Stats(s).GetProperty("xt").GetInt64());
        Assert.Empty(Directory.GetFiles(Path.Combine(s.Folder, "EvriRia"), "session-*.json"));
    }

    [Fact]
    public void HubStatsWinWhenTheBotIsLoaded()
    {
        // [..^1] drops the world's closing brace so "bot" lands inside the outer object, which the
        // appended "}}}" closes again; the hub's 7200 and 1 death win over the tracker's own
        // figures.
        using var s = new Session(World.TrimEnd()[..^1] + """
            ,"bot":{"session":{"seconds":3600,"xp":7200,"kills":4,"deaths":1,"rad":50}}}
            """);
        s.Type(":tick");
        var j = Stats(s);
        Assert.Equal(7200, j.GetProperty("xt").GetInt64());
        Assert.Equal(1, j.GetProperty("dt").GetInt32());
        s.Type(":stats reset", ":tick");
        Assert.Equal(0, Stats(s).GetProperty("xt").GetInt64());
    }

    [Fact]
    public void StoreRestoresOnlyTheSameProcessAndCharacter()
    {
        var now = DateTime.UtcNow;
        // Arguments after the state are process id, process start ticks, character id and time; a
        // start of 0 passes as unknown.
        var state = new TrackerSessionState { ProcessId = 10, ProcessStartUtcTicks = 500, CharacterId = 7, SavedUtcTicks = now.Ticks };
        Assert.True(TrackerSessionStore.ShouldRestore(state, 10, 500, 7, now));
        Assert.True(TrackerSessionStore.ShouldRestore(state, 10, 0, 7, now));     // start unknown
        Assert.False(TrackerSessionStore.ShouldRestore(state, 11, 500, 7, now));  // another process
        Assert.False(TrackerSessionStore.ShouldRestore(state, 10, 501, 7, now));  // pid reused
        Assert.False(TrackerSessionStore.ShouldRestore(state, 10, 500, 8, now));  // another character
        Assert.False(TrackerSessionStore.ShouldRestore(state, 10, 500, 7, now + TrackerSessionStore.MaxAge + TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void SnapshotStaysValidJsonOnHubNaN()
    {
        // NaN comes out as 0 so the snapshot still parses; 59 to 61 allows for the clock moving
        // between Build and the check.
        var view = TrackerSnapshot.FromDalvizoAi(new SessionStatsV1 { SessionSeconds = 60, KillsPerHour = double.NaN }, null, null);
        var j = JsonDocument.Parse(TrackerSnapshot.Build(view, DateTime.UtcNow)).RootElement;
        Assert.Equal(0, j.GetProperty("kh").GetDouble());
        Assert.InRange(j.GetProperty("ss").GetDouble(), 59, 61);   // no start from the hub: SessionSeconds ago
    }

    [Theory]
    [InlineData("Critical hit! You slash the Mite Swarm for 1,204 points of slashing damage!", true, "Mite Swarm", 1204)]
    [InlineData("You hit yourself for 5 points of damage!", false, "", 0)]
    public void OutgoingHitsAreParsed(string line, bool ok, string victim, int amount)
    {
        // The prefix and the thousands separator must come out as 1204; refused lines leave the
        // out values unchecked.
        Assert.Equal(ok, CombatText.TryParseOutgoingHit(line, out var v, out var n));
        if (ok) Assert.Equal((victim, amount), (v, n));
    }
}

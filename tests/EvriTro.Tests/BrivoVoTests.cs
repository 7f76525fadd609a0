/*
 * Checks the BrivoVo pack sorter end to end in scripted sessions, then its planner and move
 * tracker on their own. Sessions start on a world with a main pack, two side packs and loose
 * items, and may begin with saved settings and rules. Tests add objects, tick time, click the
 * panel and read where each object ended up from the host's world.
 */
using EvriTro.Plugin.BrivoVo.Sorting;
using Xunit;

namespace EvriTro.Tests;

public class BrivoVoTests
{
    // A main pack with loose items, two side packs and a focus.
    private const string World = """
        {"player":{"id":1000,"name":"Brivo","props":{"6":102}},
         "objects":[
          {"id":2000,"name":"Backpack","container":1000,"props":{"1":512,"6":24}},
          {"id":2001,"name":"Sack","container":1000,"props":{"1":512,"6":24}},
          {"id":2100,"name":"Opal","container":1000,"props":{"1":2048}},
          {"id":2101,"name":"Ruby","container":1000,"props":{"1":2048},"refuses":true},
          {"id":2102,"name":"Prismatic Taper","container":1000,"props":{"1":4096,"12":20,"11":100}},
          {"id":2103,"name":"Prismatic Taper","container":2001,"props":{"1":4096,"12":30,"11":100}},
          {"id":2104,"name":"Iron Sword","container":2001,"props":{"1":1}},
          {"id":2105,"name":"Foci of Strife","container":1000,"props":{"1":512}}],
         "bot":{"activity":0}}
        """;

    /// <summary>
    /// With saved text, the client is stopped, the character's BrivoVo file written and the client
    /// started again, so the plug-in starts with those settings and rules in place.
    /// </summary>
    private static Session Start(string? saved = null)
    {
        var s = new Session(World);
        if (saved != null)
        {
            s.Client.Stop();
            File.WriteAllText(Path.Combine(s.Folder, "BrivoVo", "Brivo.json"), saved);
            s.Client.Start();
        }
        return s;
    }

    /// <summary>
    /// The id of the object holding the item in the host's world; 1000 is the player, so 1000 means
    /// the main pack.
    /// </summary>
    private static uint Where(Session s, uint id) => s.Host.World.Objects[id].Container;

    [Fact]
    public void PanelAddsARuleAndSortNowMovesTheItems()
    {
        using var s = Start();
        var first = s.Type("/rsort", ":tick", ":draw");
        Assert.Single(first, l => l.StartsWith("[log] [BrivoVo] pack numbers follow the pack column, top first (2 packs, 3 entries in the column with foci)"));
        Assert.Contains("  Pack 1: Backpack", first);
        // Builds one rule through the panel, for the Gem class and for names holding "Taper".
        s.Type(":click + Add rule", ":draw", ":click Add a class...", ":draw", ":click Gem", ":draw", ":type Name has: Taper", ":draw");
        var lines = s.Type(":click Sort now", ":tick 200");
        Assert.Equal(2000u, Where(s, 2100));
        Assert.Contains("[log] [BrivoVo] Opal: moved to the Backpack", lines);
        // The marked Ruby is refused once and moved after the backoff.
        Assert.Contains("[log] [BrivoVo] Ruby: refused by the server; tried again in 2 s", lines);
        Assert.Equal(2000u, Where(s, 2101));
        // The two tapers, 20 from the main pack and 30 from the Sack by prop 12, add up to 50 in
        // the Backpack.
        Assert.Equal(50, s.Host.World.Objects.Values.Where(o => o.Name == "Prismatic Taper" && o.Container == 2000).Sum(o => o.Props[12]));
        Assert.DoesNotContain(s.Type(":tick 3"), l => l.Contains("pack numbers"));   // the verdict is logged once
    }

    [Fact]
    public void AutoSortMovesANewItemAfterTheSettleTime()
    {
        // Auto sorting with a settle time of 1 s and 100 ms between moves; Scarab names go to pack
        // 2, the Sack.
        using var s = Start("""{"Settings":{"Auto":true,"SettleSec":1,"GapMs":100,"OrderInPacks":false},"Rules":[{"Names":["Scarab"],"Pack":2}]}""");
        s.Type(":tick", ":object 2200@1000 Mana Scarab", ":tick 20");
        Assert.Equal(1000u, Where(s, 2200));   // still settling
        s.Type(":tick 60");
        Assert.Equal(2001u, Where(s, 2200));
        s.Host.World.Bot!["activity"] = 4L;   // DalvizoAi fights: nothing moves
        s.Type(":object 2201@1000 Mana Scarab", ":tick 100");
        Assert.Equal(1000u, Where(s, 2201));
    }

    [Fact]
    public void CleanAndEmptyingPutItemsBackInTheMainPack()
    {
        using var s = Start("""{"Settings":{"OrderInPacks":false},"Rules":[{"Names":["Taper"],"Pack":2}]}""");
        // Clean packs takes what no rule wants out of the side packs and fills the rules' packs
        // from the main one.
        s.Type("/rsort", ":tick", ":draw", ":click Clean packs", ":tick 20");
        Assert.Equal(1000u, Where(s, 2104));   // no rule wants the sword
        Assert.Equal(50, s.Host.World.Objects[2103].Props[12]);   // the main pack's tapers joined the Sack's
        s.Type("/rsort unpack 2", ":tick 20");
        Assert.Equal(1000u, Where(s, 2103));
        Assert.Contains("[chat] [BrivoVo] usage: /rsort unpack <n> — empty side pack n into the main pack", s.Type("/rsort unpack 3"));
        Assert.Contains("[chat] [BrivoVo] unknown word 'tidy' — /rsort alone shows the window, /rsort unpack <n> empties a pack", s.Type("/rsort tidy"));
    }

    [Fact]
    public void SortNowMovesANewItemAtOnceIntoItsPlace()
    {
        // A 30 s settle time, yet Sort now moves the new scarab at once; Amber and Zircon are
        // already in the Backpack before it.
        using var s = Start("""{"Settings":{"SettleSec":30,"OrderKindFirst":false},"Rules":[{"Names":["Scarab"],"Pack":1}]}""");
        s.Type(":object 2300@2000 Amber", ":object 2301@2000 Zircon", "/rsort", ":tick", ":object 2200@1000 Mana Scarab", ":draw");
        Assert.Single(s.Type(":click Sort now", ":tick 40"), "[log] [BrivoVo] Mana Scarab: moved to the Backpack");
        Assert.Equal(new[] { "Amber", "Mana Scarab", "Zircon" },
            s.Host.World.Objects.Values.Where(o => o.Container == 2000).OrderBy(o => o.Place).Select(o => o.Name));
    }

    [Fact]
    public void RulesForPacksYouDontHaveShowTheirWarnings()
    {
        // Two rules for the same class, for pack 1 and for pack 5, which this character lacks; the
        // panel shows the overlap.
        using var s = Start("""{"Rules":[{"Classes":[11],"Pack":1},{"Classes":[11],"Pack":5}]}""");
        Assert.Contains("  Gem: also in a rule for pack 1, which wins", s.Type("/rsort", ":tick", ":draw"));
    }

    [Fact]
    public void PlannerRules()
    {
        var inv = new SortInventory();
        var a = new SortPack { Id = 10, Capacity = 1, Name = "A" };
        var b = new SortPack { Id = 11, Capacity = 5, Name = "B" };
        inv.Packs.AddRange(new[] { a, b });
        var opal = new SortItem { Id = 1, Name = "Opal", ObjectClass = ObjectClasses.Gem };
        var sword = new SortItem { Id = 2, Name = "Sword", ObjectClass = ObjectClasses.Weapon };
        inv.Main.Items.AddRange(new[] { opal, sword });
        var data = new SortData();
        data.Rules.Add(new SortRule { Classes = { ObjectClasses.Gem }, Pack = 1 });
        data.Rules.Add(new SortRule { Names = { "opal" }, Pack = 2 });
        var planner = new SortPlanner();
        // The first predicate says which items are settled; with all settled, the name rule for
        // pack 2 wins over the class rule for pack 1.
        var move = planner.Plan(inv, data, SortScope.All, null, false, _ => true, _ => false);
        Assert.Equal((opal, b), (move!.Item, move.Dest));   // a name rule beats a class rule
        Assert.Null(planner.Plan(inv, data, SortScope.All, null, false, _ => false, _ => false));   // not settled
        // A Ruby fills pack A's single place and the name rule is dropped, so the opal's only rule
        // points at a full pack.
        a.Items.Add(new SortItem { Id = 3, Name = "Ruby", ObjectClass = ObjectClasses.Gem });
        data.Rules.RemoveAt(1);
        Assert.Null(planner.Plan(inv, data, SortScope.All, null, false, _ => true, _ => false));
        Assert.Contains(1, planner.View.Full);   // the pack for it is full: it waits
        // Cleaning with no rules sends the ruby (id 3) from pack A to the main pack, whose id is 0
        // here.
        var clean = planner.Plan(inv, new SortData(), SortScope.Clean, null, false, _ => true, _ => false);
        Assert.Equal((3u, 0u), (clean!.Item.Id, clean.Dest.Id));   // cleaning: no rule, back to the main pack
    }

    [Fact]
    public void MoveTrackerOutcomes()
    {
        var dest = new SortPack { Id = 10 };
        // Sent at 0 ms with the error sequence at 3; each Observe below judges one observation at
        // a given time.
        var m = new MoveInFlight { Move = new SortMove { Kind = MoveKind.Relocate, Item = new SortItem { Id = 5 }, Dest = dest }, SentMs = 0, ErrorSeqAtSend = 3 };
        Assert.Equal(MoveOutcome.Done, MoveTracker.Observe(m, new MoveObservation { Exists = true, Container = 10 }, 100));
        Assert.Equal(MoveOutcome.Pending, MoveTracker.Observe(m, new MoveObservation { Exists = true, Container = 9, ErrorSeq = 3 }, 100));
        Assert.Equal(MoveOutcome.TooBusy, MoveTracker.Observe(m, new MoveObservation { Exists = true, Container = 9, ErrorSeq = 4, Error = 29 }, 100));
        // A new error naming object 5, the moved item, counts as a refusal.
        Assert.Equal(MoveOutcome.Refused, MoveTracker.Observe(m, new MoveObservation { Exists = true, Container = 9, ErrorSeq = 4, ErrorObject = 5 }, 100));
        // At 6000 ms, with the item still elsewhere and no new error, the move has timed out,
        // while at 100 ms it was pending.
        Assert.Equal(MoveOutcome.TimedOut, MoveTracker.Observe(m, new MoveObservation { Exists = true, Container = 9 }, 6000));
        // The backoff doubles from 2 s per attempt up to 30 s: the fifth doubling would give
        // 32000, and 30000 comes back.
        Assert.Equal(new long[] { 2000, 4000, 8000, 16000, 30000 }, Enumerable.Range(1, 5).Select(n => MoveTracker.BackoffMs(n)));
    }
}

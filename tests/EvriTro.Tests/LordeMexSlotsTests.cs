/*
 * Checks LordeMex's item, slot, spell and vendor features. Most tests type '/rdef' commands,
 * selections and panel clicks into a Session over World. They then assert on printed lines and on
 * the host's world objects, which the commands change. The last three tests call QuantityRules,
 * VendorQuote and BusyRule directly with fixed figures. A give's recipient is selected before the
 * item given.
 */
using EvriTro.Plugin.LordeMex.Model;
using EvriTro.Plugin.LordeMex.Quantity;
using EvriTro.Plugin.LordeMex.Use;
using EvriTro.PluginSdk;
using Xunit;

namespace EvriTro.Tests;

public class LordeMexSlotsTests
{
    private const string World = """
        {"player":{"id":1000,"name":"Aldric","props":{"20":1000}},
         "objects":[
          {"id":2000,"name":"Backpack","container":1000,"props":{"6":24}},
          {"id":2001,"name":"Mana Scarab","container":1000,"props":{"12":100,"11":100}},
          {"id":2002,"name":"Healing Kit","container":2000,"bitfield":65536},
          {"id":2003,"name":"Silver Sword","container":1000,"props":{"9":1,"1":1}},
          {"id":2004,"name":"Mana Stone","container":1000},
          {"id":3001,"name":"Grumpy Guard","refuses":true},
          {"id":3002,"name":"Friendly Miner"},
          {"id":3000,"name":"Tinker"}],
         "vendor":{"id":3000,"items":[{"id":4001,"name":"Mana Scarab","stack":100,"price":100}]},
         "spells":[{"id":7,"name":"Flame Bolt I","target":"other"}],
         "bot":{"activity":0}}
        """;

    private static long Stack(Session s, uint id) => s.Host.World.Objects[id].Props[EvriTroHost.StackSize];

    [Fact]
    public void SplitGiveAndBuyChangeTheWorld()
    {
        using var s = new Session(World);
        // Splitting 25 from the stack of 100 leaves 75 on object 2001 and makes a new 25-stack in
        // container 1000, the player's main pack.
        Assert.Contains("[chat] [LordeMex] Split 25 Mana Scarab into your main pack.", s.Type(":select 2001", "/rdef split 25 main", ":tick"));
        Assert.Equal(75, Stack(s, 2001));
        Assert.Contains(s.Host.World.Objects.Values, o => o.Name == "Mana Scarab" && o.Container == 1000 && o.Props[EvriTroHost.StackSize] == 25);

        // The miner is selected first and the stack second; the give goes to the miner and takes
        // the stack from 75 to 65.
        Assert.Contains("[chat] [LordeMex] Gave 10 Mana Scarab to Friendly Miner.", s.Type(":select 3002", ":select 2001", "/rdef give 10", ":tick"));
        Assert.Equal(65, Stack(s, 2001));

        // Three at 100 each cost 300, so the player's starting 1000 drops to 700.
        Assert.Contains("[chat] [LordeMex] Bought 3 Mana Scarab for 300 Pyreals.", s.Type("/rdef buy 3 Mana Scarab", ":tick"));
        Assert.Equal(700, s.Host.World.Player!.Props[EvriTroHost.CoinValue]);
    }

    [Fact]
    public void QuantityRefusals()
    {
        using var s = new Session(World);
        // The sword has no stack size, so the split is refused at once with no tick.
        Assert.Contains("[chat] [LordeMex] The Silver Sword is not a stack: there is nothing to split or count.", s.Type(":select 2003", "/rdef split 5"));
        // The guard refuses what it is given: the server's refusal comes back after its grace.
        Assert.Contains("[chat] [LordeMex] The server refused the give (error 0x2B).",
            s.Type(":select 3001", ":select 2001", "/rdef give 5", ":tick 100"));
        // The Mana Stone is in the pack but not in the vendor's list, so the buy is refused.
        Assert.Contains("[chat] [LordeMex] The vendor doesn't sell 'Mana Stone'.", s.Type("/rdef buy Mana Stone"));
    }

    [Fact]
    public void SlotEditorSetsTheSlotAndAKeyUsesIt()
    {
        using var s = new Session(World);
        // The Healing Kit lies in the Backpack, not the main pack; 'Set from selected' puts it
        // into the slot that F1 then uses on the player.
        s.Type("/rdef settings", ":select 2002", ":draw", ":click Set from selected", "/rdef bind 1 F1");
        Assert.Contains("[game] you use the Healing Kit on yourself", s.Type(":key F1"));
        // The slots and the key are kept, and bound again at the next start.
        s.Client.Stop();
        s.Client.Start();
        Assert.Contains("[game] you use the Healing Kit on yourself", s.Type(":key F1"));
        // After binding slot 1 to f1 and unbinding it, F1 is free at once and f1 is still free
        // after a restart, so the unbind is kept too.
        s.Type("/rdef bind 1 f1", "/rdef unbind 1");
        Assert.Contains("[client] nothing is bound to F1", s.Type(":key F1"));
        s.Client.Stop();
        s.Client.Start();
        Assert.Contains("[client] nothing is bound to f1", s.Type(":key f1"));
    }

    [Fact]
    public void UseFollowsKindAndModeAndWaitsWhileBusy()
    {
        using var s = new Session(World);
        s.Type(":select 2003", "/rdef set 2");
        Assert.Contains("[game] you wield the Silver Sword", s.Type("/rdef use 2"));
        Assert.Contains("[chat] [LordeMex] The Mana Stone: used.", s.Type(":select 2004", "/rdef set 3", "/rdef use 3"));
        // This count of 1 follows the use of slot 3 just sent and holds the use; with nothing
        // sent, the same count is only logged, as the next test shows.
        s.Host.World.BusyCount = 1;
        Assert.Contains("[chat] [LordeMex] Wait: the game is still busy with the last action.", s.Type("/rdef use Silver Sword"));
        s.Host.World.BusyCount = 0;
        var lines = s.Type(":activity 512", ":tick", "/rdef use 2");   // the bot is pacing an action of its own
        Assert.Contains("[log] [DalvizoAi] holding for the player for 3000 ms", lines);
        Assert.Contains("[game] you wield the Silver Sword", s.Type(":activity 0", ":tick", "/rdef use 2"));
    }

    [Fact]
    public void AnIgnoredBusyCountIsLoggedOnceACharacter()
    {
        using var s = new Session(World);
        s.Host.World.BusyCount = 1;   // a leftover: nothing of ours or the bot's in flight
        // The first use on a character logs the ignored count, a second use logs nothing, and a
        // logout and login make the log appear again.
        Assert.Contains(s.Type(":tick", "/rdef use Silver Sword"), l => l.StartsWith("[log] [LordeMex] the client's busy count reads 1 with nothing"));
        Assert.DoesNotContain(s.Type(":tick", "/rdef use Silver Sword"), l => l.Contains("busy count"));
        Assert.Contains(s.Type(":logout", ":tick", ":login", ":tick", "/rdef use Silver Sword"), l => l.Contains("busy count reads 1"));
    }

    [Fact]
    public void QuantityPanelPicksThePackASplitGoesInto()
    {
        using var s = new Session(World);
        // Clicking 'your Backpack' moves the split's target; the panel reads 'Split into pack 1',
        // and the next typed split lands there.
        s.Type(":select 2001", ":draw", ":click your main pack", ":draw");
        Assert.Contains("  Split into pack 1", s.Type(":click your Backpack", ":draw"));
        Assert.Contains("[chat] [LordeMex] Split 10 Mana Scarab into your Backpack.", s.Type("/rdef split 10", ":tick"));
    }

    [Fact]
    public void BuyTakesTheRestFromTheBankAndUsesTheBurden()
    {
        const string world = """
            {"player":{"id":1000,"name":"Aldric","props":{"20":100}},
             "objects":[{"id":3000,"name":"Tinker"}],
             "vendor":{"id":3000,"items":[{"id":4001,"name":"Ingot","stack":1,"price":100,"burden":5}]},
             "freeBurden":20, "server":{"vendorBank":true,"vendorBankPyreals":500}}
            """;
        using var s = new Session(world);
        // The player has 100 and the vendor bank 500; 3 Ingots for 300 take the 100 and 200 from
        // the bank, leaving 0 and 300. Their 15 burden leaves 5 of 20, room for 1 more.
        Assert.Contains("[chat] [LordeMex] Bought 3 Ingot for 300 Pyreals.", s.Type("/rdef buy 3 Ingot", ":tick"));
        Assert.Contains("[chat] [LordeMex] You can carry only 1 more.", s.Type("/rdef buy 2 Ingot"));
        Assert.Equal((0L, 300L), (s.Host.World.Player!.Props[EvriTroHost.CoinValue], (long)s.Host.World.Server!["vendorBankPyreals"]!));
    }

    [Fact]
    public void SpellSlotCastsWhereTheSpellGoes()
    {
        using var s = new Session(World);
        // 'Flame Bolt' finds 'Flame Bolt I'; its target is 'other', so a use with nothing selected
        // is refused, and after the cast the combat mode reads 8.
        s.Type("/rdef spell 3 Flame Bolt");
        Assert.Contains("[chat] [LordeMex] Select who to cast Flame Bolt I on first.", s.Type("/rdef use 3"));
        Assert.Contains("[game] you cast Flame Bolt I on Friendly Miner", s.Type(":select 3002", "/rdef use 3"));
        Assert.Equal(8, s.Host.World.CombatMode);
        Assert.Contains("[chat] [LordeMex] You don't know a spell called 'Heal Self'.", s.Type("/rdef spell 4 Heal Self"));
    }

    [Fact]
    public void QuantityRulesKeepEachVerbInRange()
    {
        // Keywords ignore the number. A split leaves one: Max and 500 both give 99 of 100. A give
        // may take all 100, half of 1 gives 1, half of 5 gives 2, and half of 0 in ForBox gives 1.
        var max = new QtyAmount(QtyAmount.Keyword.Max, 0);
        var half = new QtyAmount(QtyAmount.Keyword.Half, 0);
        Assert.Equal(99, QuantityRules.ForSplit(max, 100));          // a split leaves one behind
        Assert.Equal(99, QuantityRules.ForSplit(QtyAmount.Of(500), 100));
        Assert.Equal(100, QuantityRules.ForGive(max, 100));          // a give may take all
        Assert.Equal(1, QuantityRules.ForGive(half, 1));
        Assert.Equal(12, QuantityRules.ForBuy(QtyAmount.Of(12), 5)); // the quote judges a typed number
        Assert.Equal(2, QuantityRules.ForBuy(half, 5));
        Assert.Equal(1, QuantityRules.ForBox(half, 0));
    }

    [Fact]
    public void VendorQuoteRefusesWhatCantBePaidCarriedOrHeld()
    {
        var info = new VendorInfo { VendorId = 1, Currency = "Pyreals", Funds = 500 };
        var item = new VendorItem { ObjectId = 2, Name = "Ingot", Price = 100, Burden = 50 };
        // Funds 500 at price 100 pay for 5, pack room caps it at 3, and 1000 free burden at 50
        // allows 20, so MaxBuy is 3. With 100 free burden only 2 fit, and the bank's extra 500
        // covers 8 for 800.
        var q = VendorQuote.From(info, item, 3, 3, 1000, VendorBank.None);
        Assert.Equal(3, q.MaxBuy());
        Assert.Null(q.Refusal(3));
        Assert.Equal("Your packs have room for only 3.", q.Refusal(4));
        Assert.Equal("6 for 600 Pyreals is more than you have: you can pay for 5.", q.Refusal(6));
        Assert.Equal("You can carry only 2 more.", VendorQuote.From(info, item, 10, 10, 100, VendorBank.None).Refusal(3));
        Assert.Null(VendorQuote.From(info, item, 10, 10, 1000, new VendorBank(true, 500)).Refusal(8));   // the bank pays the rest
    }

    [Fact]
    public void BusyRuleTrustsOnlyFreshFacts()
    {
        // An animation of 100 holds but one of 5000 is stuck; a count of 1 holds at 100 but is
        // stale at 9000, unless the fourth figure falls to 100.
        static BusyHold Decide(BusyFacts f) => BusyRule.Decide(in f, out _);
        Assert.Equal(BusyHold.Animation, Decide(new BusyFacts(0, 0, 0, 99999, true, 100, null, 0)));
        Assert.Equal(BusyHold.None, Decide(new BusyFacts(0, 0, 0, 99999, true, 5000, null, 0)));        // stuck animation
        Assert.Equal(BusyHold.Busy, Decide(new BusyFacts(1, 100, 0, 99999, false, 0, null, 0)));
        Assert.Equal(BusyHold.None, Decide(new BusyFacts(1, 9000, 0, 99999, false, 0, null, 0)));       // a stale count
        Assert.Equal(BusyHold.Busy, Decide(new BusyFacts(1, 9000, 0, 100, false, 0, null, 0)));         // our own send
        Assert.Equal(BusyHold.Bot, Decide(new BusyFacts(0, 0, 0, 99999, false, 0, true, 100)));
        Assert.Equal(BusyHold.None, Decide(new BusyFacts(1, 100, 0, 99999, false, 0, null, 0, false)));  // pacing known: count only after our send
        Assert.Equal(BusyHold.Bot, Decide(new BusyFacts(0, 0, 0, 99999, false, 0, null, 0, true, 100)));
    }
}

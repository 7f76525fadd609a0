/*
 * QuantityController keeps one typed quantity and uses it to split a selected stack into a chosen
 * pack, give a carried stack to a recently selected recipient, or buy a vendor item, checking each
 * request locally before sending it through IQtyWorld. A sent request becomes a single Pending
 * record, and while it exists further split, give or buy commands are refused. Tick, called once a
 * frame, first notes the selection for Give, then watches stack counts, trade status and server
 * refusals to finish the pending request with success, refusal or timeout. Analyze classifies the
 * selection into a subject that View, SetBox and the commands share, and every outcome goes
 * through Say, which stores a timestamped status for StatusAt and raises Report.
 */
namespace EvriTro.Plugin.LordeMex.Quantity;

using EvriTro.PluginSdk;
using EvriTro.Plugin.LordeMex.Model;

/// <summary>The quantity panel and the /rdef qty etc. commands: one typed number serves split, give and vendor buy, and Max/Half fill the box.</summary>
internal sealed class QuantityController
{
    /// <summary>
    /// Time from Pending.AtMs after which Tick reports that a split got no answer; the give and buy
    /// windows below work the same way for their kinds.
    /// </summary>
    public const long SplitAnswerMs = 6000;
    public const long GiveAnswerMs = 20000;
    public const long BuyAnswerMs = 15000;
    /// <summary>
    /// How long Tick waits after a refusal that does not name our item before treating it as ours.
    /// </summary>
    public const long RefusalGraceMs = 1_500;
    /// <summary>
    /// How long a selection noted by NoteSelection stays usable as the Give recipient: 600_000 ms
    /// is ten minutes.
    /// </summary>
    public const long GiveTargetMs = 600_000;
    public const long StatusShownMs = 8_000;

    /// <summary>
    /// Refusal reason that RefusedNow treats as naming the refused object, so it can be matched to
    /// the pending item at once.
    /// </summary>
    private const uint InventorySaveFailed = 160;

    /// <summary>
    /// Called by Say with each outcome; the no-op default lets Say invoke it without a null check.
    /// </summary>
    public System.Action<bool, string> Report = (_, _) => { };
    private int _value = 1;
    private uint _into;
    /// <summary>
    /// Replaced whole by Say and read without a lock by StatusAt, so readers see either the old or
    /// the new status object.
    /// </summary>
    private volatile QtyStatus? _status;
    /// <summary>
    /// The last SelectedId NoteSelection saw, so each change of selection is handled once.
    /// </summary>
    private uint _lastSelection;
    private uint _giveId;
    private string _giveName = string.Empty;
    private long _giveAtMs;
    /// <summary>
    /// Non-null from a successful send until Finish; Busy and the command gates read it.
    /// </summary>
    private Pending? _pending;

    /// <summary>One typed number serves split, give and vendor buy; Max/Half set it (stacks and vendor items).</summary>
    public int Value { get => Volatile.Read(ref _value); set => Volatile.Write(ref _value, Math.Clamp(value, 1, 8_388_607)); }

    /// <summary>The destination pack's id; 0 means the main pack.</summary>
    public uint Into { get => Volatile.Read(ref _into); set => Volatile.Write(ref _into, value); }

    /// <summary>True while a split, give or buy is waiting for the server to answer.</summary>
    public bool Busy => _pending != null;

    /// <summary>The reply to draw while it is young; a plain volatile read.</summary>
    public QtyStatus? StatusAt(long nowMs)
    {
        // Copied to a local so the age check and the return use the same object even if Say
        // replaces it meanwhile; a status at 1000 is returned up to now 8999 and hidden from 9000.
        var status = _status;
        return status is not null && nowMs - status.AtMs < StatusShownMs ? status : null;
    }

    /// <summary>A new character: everything back to empty (the value stays).</summary>
    public void Reset()
    {
        // Any outstanding request is dropped without a message, so the next command is not blocked
        // by it.
        _pending = null;
        _status = null;
        // _giveAtMs is left as is; a zero _giveId already keeps TryGiveTarget from using it.
        _giveId = _lastSelection = 0;
        _giveName = string.Empty;
        Into = 0;
    }

    private void Say(IQtyWorld w, bool ok, string text)
    {
        _status = new QtyStatus(text, ok, w.NowMs);
        Report(ok, text);
    }

    /// <summary>What the display reads: the selection and its mode this frame.</summary>
    public QtySubject Analyze(IQtyWorld w)
    {
        uint id = w.SelectedId;
        if (id == 0) return QtySubject.Nothing;
        // Unnamed objects show their id in hex, e.g. 0x1A2B becomes "0x00001A2B".
        string selName = w.TryGetName(id, out var n) ? n : $"0x{id:X8}";
        // The vendor check comes first, so a selection found in an open vendor's list is a Vendor
        // subject whatever its stack count.
        if (w.CanTrade && w.TryGetVendor(out var info))
        {
            foreach (var item in w.VendorItems())
            {
                if (item.ObjectId != id) continue;
                var quote = Quote(w, info, item);
                // Stack size is raised to at least 1, and the vendor's item name wins over the
                // selection's name when it is not empty.
                return new QtySubject(QtyMode.Vendor, id, item.Name.Length > 0 ? item.Name : selName,
                    Math.Max(1, item.StackSize), QtyWhere.Elsewhere) { Quote = quote, VendorId = info.VendorId, MaxBuy = quote.MaxBuy() };
            }
        }
        int stack = w.StackOf(id);
        // A count of 2 or more is a Stack; 0 or 1 is Single, with Stack still reported as at least
        // 1.
        return new QtySubject(stack >= 2 ? QtyMode.Stack : QtyMode.Single, id, selName, Math.Max(1, stack), WhereIs(w, id));
    }

    private static QtyWhere WhereIs(IQtyWorld w, uint id)
    {
        uint player = w.PlayerId;
        // Without a known player or readable owner the place is Unknown, which every command gate
        // rejects.
        if (player == 0 || !w.TryGetOwner(id, out uint holder, out uint wielder)) return QtyWhere.Unknown;
        if (wielder != 0 && wielder == player) return QtyWhere.Wielded;
        if (holder == player) return QtyWhere.Carried;
        // One level of nesting: an item in a container that the player holds directly (not wields)
        // counts as carried; deeper items fall through.
        if (holder != 0 && w.TryGetOwner(holder, out uint upper, out uint upperWielder) && upper == player && upperWielder == 0) return QtyWhere.Carried;
        if (holder != 0 && holder == w.OpenContainerId) return QtyWhere.Open;
        return QtyWhere.Elsewhere;
    }

    /// <summary>
    /// Used by Tick to decide that a given stack has left the player.
    /// </summary>
    private static bool Owned(IQtyWorld w, uint id) => WhereIs(w, id) is QtyWhere.Carried or QtyWhere.Wielded;

    /// <summary>The vendor's terms for this item, so Buy can refuse before sending.</summary>
    private static VendorQuote Quote(IQtyWorld w, VendorInfo info, VendorItem item)
    {
        // Sums free slots of the player's own packs: packs with 3 and 5 free plus an open chest
        // with 10 give 8; any pack reporting a negative value makes the total -1 and stops the
        // sum.
        int free = 0;
        foreach (var pack in w.Packs())
        {
            if (pack.Kind == QtyPackKind.Open) continue; // buys never land in the open container
            if (pack.Free < 0) { free = -1; break; } // a container whose free space can't be read
            free += pack.Free;
        }
        return VendorQuote.From(info, item, free, w.FreeContainerSlots(), w.FreeBurden(), w.Bank());
    }

    public QuantityView? View(IQtyWorld w)
    {
        var subject = Analyze(w);
        // Only vendor items, and stacks that are carried, wielded or in the open container, get a
        // panel; anything else returns null.
        if (subject.Mode is not (QtyMode.Vendor or QtyMode.Stack) ||
            (subject.Mode == QtyMode.Stack && subject.Where is not (QtyWhere.Carried or QtyWhere.Wielded or QtyWhere.Open)))
            return null;
        // A vendor item has no pack list, so the pack index becomes -1.
        var packs = subject.Mode == QtyMode.Stack ? w.Packs().ToArray() : Array.Empty<QtyPack>();
        int packIndex = 0;
        uint into = Into;
        // Finds the pack Into names; if it is gone, index 0, the first pack, is shown.
        for (int i = 0; i < packs.Length; i++) if (packs[i].Id == into) { packIndex = i; break; }
        // The result is not checked: on failure giveTo is 0 and the name empty, which the view
        // receives as is.
        TryGiveTarget(w, subject.Id, out uint giveTo, out string giveToName);
        return new QuantityView(subject, packs, packs.Length == 0 ? -1 : packIndex, giveTo, giveToName, Busy, w.CanSplit, w.CanGive);
    }

    /// <summary>Record the last real selection of another object, for Give's recipient (call once a frame).</summary>
    public void NoteSelection(IQtyWorld w)
    {
        uint sel = w.SelectedId;
        // Returning on an unchanged selection means holding the same selection does not refresh
        // _giveAtMs.
        if (sel == _lastSelection) return;
        _lastSelection = sel;
        // Only remember things that could be a recipient: not me, and someone who can receive.
        if (sel == 0 || sel == w.PlayerId || !w.CanReceive(sel)) return;
        _giveId = sel; _giveAtMs = w.NowMs;
        _giveName = w.TryGetName(sel, out var n) ? n : $"0x{sel:X8}";
    }

    /// <summary>The give recipient: the last real selection (while it is fresh and still there), else the previous selection if it can receive; false when neither qualifies. The recipient must not be the item being given.</summary>
    public bool TryGiveTarget(IQtyWorld w, uint item, out uint to, out string name)
    {
        uint player = w.PlayerId;
        // The noted recipient is used if it is not the item, younger than GiveTargetMs and still
        // exists; CanReceive is not re-checked here.
        if (_giveId != 0 && _giveId != item && w.NowMs - _giveAtMs < GiveTargetMs && w.Exists(_giveId)) { to = _giveId; name = _giveName; return true; }
        uint at = w.PreviousSelectedId;
        // Fallback: the previous selection, if it is not the item or the player and can receive.
        if (at != 0 && at != item && at != player && w.CanReceive(at))
        {
            to = at;
            name = w.TryGetName(at, out var n) ? n : $"0x{at:X8}";
            return true;
        }
        to = 0; name = string.Empty; return false;
    }

    public void SetBox(IQtyWorld w, QtyAmount? amount)
    {
        var subject = Analyze(w);
        // With no amount the box keeps its value and SetBox only reports it.
        if (amount is { } given)
        {
            // Max and half need something to measure; for a vendor item the quote's refusal for
            // one unit explains why none can be bought, else the usage text is shown.
            if (given.Word != QtyAmount.Keyword.None && subject.BoxMax < 1)
            {
                const string usage = "max and half are of what is selected: select a stack or a vendor's item first. Usage: /rdef qty <number|max|half>";
                Say(w, false, subject.Mode == QtyMode.Vendor ? subject.Quote?.Refusal(1) ?? usage : usage);
                return;
            }
            // QuantityRules.ForBox turns the number or keyword into a value against BoxMax; the
            // Value setter then clamps it.
            Value = QuantityRules.ForBox(given, subject.BoxMax);
        }
        Say(w, true, $"Quantity {QuantityRules.N(Value)}{About(subject)}.");
    }

    /// <summary>
    /// Adds context to the SetBox reply: for a stack, the split limit is one less than the stack,
    /// e.g. a stack of 20 allows up to 19.
    /// </summary>
    private string About(QtySubject s) => s.Mode switch
    {
        _ when s.Mode == QtyMode.Stack => $" (the selected {s.Name}: a stack of {QuantityRules.N(s.Stack)}; a split takes up to {QuantityRules.N(s.Stack - 1)})",
        _ when s.Mode == QtyMode.Vendor && s.Quote != null => $" (the vendor's {s.Name}: {s.Quote.PriceLine(Value)}; you can buy {QuantityRules.N(s.MaxBuy)}{(s.Quote.MaxNote.Length > 0 ? "; " + s.Quote.MaxNote : string.Empty)})",
        _ => string.Empty
    };

    // ---- split: part of a stack into a chosen pack ----

    public void Split(IQtyWorld w, QtyAmount? amount, string into)
    {
        // The order matters: nothing selected, vendor items and single items are refused before
        // the location checks.
        static string? Gate(QtySubject s) => s.Mode switch
        {
            QtyMode.None => "Nothing is selected. Select a stack in your pack (or an item in a vendor's list) first.",
            QtyMode.Vendor => QtyReplies.VendorsItem(s.Name),
            QtyMode.Single => QtyReplies.NotAStack(s.Name),
            _ when s.Where == QtyWhere.Wielded => QtyReplies.Wielded(s.Name),
            _ when s.Where is not (QtyWhere.Carried or QtyWhere.Open) => QtyReplies.NotReachable(s.Name),
            _ => null
        };
        if (_pending != null) { Say(w, false, "Wait a moment: the last split, give or buy is still waiting for the server."); return; }
        if (!w.CanSplit) { Say(w, false, "This EvriTro can't split stacks for a plugin."); return; }
        var subject = Analyze(w);
        if (Gate(subject) is { } why) { Say(w, false, why); return; }
        var packs = w.Packs();
        if (!TryPickTarget(packs, into, out var target, out why)) { Say(w, false, why); return; }
        // Only a free count of exactly 0 refuses; a negative, unreadable count is let through to
        // the server.
        if (target.Free == 0) { Say(w, false, QtyReplies.PackFull(target.Where)); return; }
        // An explicit amount wins over the box value; ForSplit fits it to the stack size.
        int n = QuantityRules.ForSplit(amount ?? QtyAmount.Of(Value), subject.Stack);
        // RefusalSeq is snapshotted so RefusedNow only considers refusals that arrive after this
        // send.
        var pending = new Pending { Kind = PendingKind.Split, Id = subject.Id, Name = subject.Name, N = n, Where = target.Where,
            StackBefore = subject.Stack, RefusalSeq = w.RefusalSeq, AtMs = w.NowMs };
        // The pending record is stored only after the world accepts the send; a false return
        // leaves nothing pending.
        if (!w.Split(subject.Id, target.Id, n)) { Say(w, false, QtyReplies.NotSent("split")); return; }
        _pending = pending;
    }

    /// <summary>
    /// Resolves the typed pack in order: blank, keywords, exact name or label, name prefix, then
    /// name substring, with the first match in pack order winning.
    /// </summary>
    internal bool TryPickTarget(IReadOnlyList<QtyPack> packs, string? typed, out QtyPack target, out string why)
    {
        target = default;
        if (packs.Count == 0) { why = "Your packs can't be read yet: try again in a moment."; return false; }
        string s = (typed ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            // Blank input reuses the last pick in Into if that pack is still listed, else the
            // first pack.
            uint keep = Into;
            target = packs[0];
            foreach (var p in packs) if (p.Id == keep) { target = p; break; } // the last pick if it is still there
            why = string.Empty; return true;
        }
        string k = s.ToLowerInvariant();
        // These words pick the first listed pack, treated as the main pack.
        if (k is "main" or "main pack" or "mainpack" or "pack" or "me" or "inventory") { target = packs[0]; why = string.Empty; return true; }
        if (k is "open" or "chest" or "container" or "the chest" or "the open container")
        {
            foreach (var p in packs) if (p.Kind == QtyPackKind.Open) { target = p; why = string.Empty; return true; }
            why = "No chest or other container is open: open it first, or split into one of your packs."; return false;
        }
        foreach (var p in packs) if (p.Name.Equals(s, StringComparison.OrdinalIgnoreCase) || p.Label.Equals(s, StringComparison.OrdinalIgnoreCase)) { target = p; why = string.Empty; return true; }
        foreach (var p in packs) if (p.Name.StartsWith(s, StringComparison.OrdinalIgnoreCase)) { target = p; why = string.Empty; return true; }
        foreach (var p in packs) if (p.Name.Contains(s, StringComparison.OrdinalIgnoreCase)) { target = p; why = string.Empty; return true; }
        var labels = new List<string>(packs.Count); foreach (var p in packs) labels.Add(p.Label);
        // The reply lists every pack label so the user can retype one.
        why = QtyReplies.NoSuchPack(s, string.Join(", ", labels));
        return false;
    }

    // ---- give: carried stacks only, to the last selected one that can receive ----

    public void Give(IQtyWorld w, QtyAmount? amount)
    {
        // Only Carried passes; wielded stacks get their own reply, and Open, Elsewhere or Unknown
        // ones are not carried.
        static string? Gate(QtySubject s) => s.Mode switch
        {
            QtyMode.None => "Nothing is selected. Select a stack in your pack (or an item in a vendor's list) first.",
            QtyMode.Vendor => QtyReplies.VendorsItem(s.Name),
            _ when s.Where == QtyWhere.Carried => null,
            _ when s.Where == QtyWhere.Wielded => QtyReplies.Wielded(s.Name),
            _ => QtyReplies.NotCarried(s.Name),
        };
        if (_pending != null) { Say(w, false, "Wait a moment: the last split, give or buy is still waiting for the server."); return; }
        if (!w.CanGive) { Say(w, false, "This EvriTro can't give items for a plugin (it needs plugin API v62)."); return; }
        var subject = Analyze(w);
        if (Gate(subject) is { } why) { Say(w, false, why); return; }
        // Without a recipient nothing is sent and no pending record is made.
        if (!TryGiveTarget(w, subject.Id, out uint to, out var toName)) { Say(w, false, "Who to? Select the player or NPC first, then the stack: Give goes to the last one you selected."); return; }
        // ForGive fits the explicit amount or the box value to the stack.
        int n = QuantityRules.ForGive(amount ?? QtyAmount.Of(Value), subject.Stack);
        var pending = new Pending { Kind = PendingKind.Give, Id = subject.Id, Name = subject.Name, N = n, Where = toName,
            StackBefore = subject.Stack, RefusalSeq = w.RefusalSeq, AtMs = w.NowMs };
        // A full send goes as 0 (the whole stack); a part send goes by count.
        if (!w.Give(subject.Id, to, n >= subject.Stack ? 0 : n)) { Say(w, false, QtyReplies.NotSent("give")); return; }
        // Stored only after the send was accepted, as in Split.
        _pending = pending;
    }

    // ---- buy: a count of one vendor item, its refusals answered before send ----

    public void Buy(IQtyWorld w, QtyAmount? amount, string? itemName)
    {
        // Checks run in order: busy, capability, open vendor, readable list, then no trade already
        // in flight.
        if (_pending != null) { Say(w, false, "Wait a moment: the last split, give or buy is still waiting for the server."); return; }
        if (!w.CanTrade) { Say(w, false, "This EvriTro can't trade with vendors for a plugin (it needs plugin API v67)."); return; }
        if (!w.TryGetVendor(out var info)) { Say(w, false, "No vendor is open: talk to a vendor first."); return; }
        if (!info.TradingAvailable) { Say(w, false, "EvriTro can't trade with this vendor (its list couldn't be read): use the game's own Buy."); return; }
        if (info.TradeInFlight) { Say(w, false, "A trade with the vendor is still going: wait a moment."); return; }
        var items = w.VendorItems();
        VendorItem? item;
        string typed = (itemName ?? string.Empty).Trim();
        if (typed.Length > 0)
        {
            // A typed name is resolved by FindVendorItem, whose reason is shown when no single
            // item matches.
            if ((item = FindVendorItem(items, typed, out var why)) is null) { Say(w, false, why!); return; }
        }
        else
        {
            // With no name typed, the selection is the item.
            item = null; uint selected = w.SelectedId;
            // A zero selection never matches, even against an item whose id is zero.
            foreach (var candidate in items) if (candidate.ObjectId == selected && selected != 0) { item = candidate; break; }
            if (item is null) { Say(w, false, "Select the item in the vendor's list first (or type its name: /rdef buy 25 Mana Scarab)."); return; }
        }
        var quote = Quote(w, info, item!);
        // An explicit amount is fitted by ForBuy to what the quote allows; with none the box value
        // is used unchanged and checked by Refusal below.
        int n = amount is { } given ? QuantityRules.ForBuy(given, quote.MaxBuy()) : Value;
        // A fitted count below 1 means nothing can be bought; the quote's refusal for one unit
        // says why, or a general reply is used.
        if (n < 1) { Say(w, false, quote.Refusal(1) ?? $"You can't buy any {item!.Name} now."); return; }
        if (quote.Refusal(n) is { } refusal) { Say(w, false, refusal); return; }
        // Coin short of the cost that the bank may cover.
        bool bankMayPay = quote.BankPays && quote.Funds >= 0 && quote.Cost(n) > quote.Funds;
        // A request id of 0 means the buy was not taken; the trade status message, when readable,
        // explains it.
        uint request = w.Buy(info.VendorId, item.ObjectId, n);
        if (request == 0) { Say(w, false, QtyReplies.BuyRefusal(w.TryGetTradeStatus(out var st) ? st.Message : null, bankMayPay)); return; }
        // A buy is tracked by RequestId in WatchBuy instead of by stack counts and refusal
        // sequence.
        _pending = new Pending { Kind = PendingKind.Buy, Id = item.ObjectId, Name = item.Name, N = n, RequestId = request,
            Cost = quote.Cost(n), Currency = quote.Currency, AtMs = w.NowMs, BankMayPay = bankMayPay };
    }

    internal static VendorItem? FindVendorItem(IReadOnlyList<VendorItem> items, string name, out string? why)
    {
        why = null;
        // An exact, case-insensitive match is returned before any partial one.
        foreach (var item in items) if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return item;
        // Then by the start of the name, then anywhere in it; several different names are ambiguous.
        foreach (bool startsWith in new[] { true, false })
        {
            VendorItem? sole = null;
            var distinct = new List<string>();
            // E.g. items "Mana Scarab", "Mana Scarab" and "Lead Scarab": "mana" has one distinct
            // prefix match and returns the first; "scarab" has no prefix match, two distinct
            // substring matches, and is ambiguous.
            foreach (var item in items)
                if (startsWith ? item.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase) : item.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                {
                    // Duplicate names count once, so repeated listings of one item are not
                    // ambiguous.
                    if (!distinct.Exists(x => x.Equals(item.Name, StringComparison.OrdinalIgnoreCase))) distinct.Add(item.Name);
                    // Keeps the first matching item, which is returned when only one distinct name
                    // matched.
                    sole ??= item;
                }
            if (distinct.Count == 1) return sole;
            // Up to five candidate names are listed, with "..." when there are more.
            if (distinct.Count > 1) { why = $"'{name}' could be {string.Join(", ", distinct.GetRange(0, Math.Min(5, distinct.Count)))}{(distinct.Count > 5 ? ", ..." : "")}: type more of the name."; return null; }
        }
        why = $"The vendor doesn't sell '{name}'.";
        return null;
    }

    // ---- the per-frame watch: the acknowledgement, a refusal the server gave, or a timeout ----

    public void Tick(IQtyWorld w)
    {
        // Runs every frame, even with nothing pending, so the Give recipient is tracked while
        // idle.
        NoteSelection(w); // before any gate
        var pending = _pending;
        if (pending == null) return;
        long now = w.NowMs;
        switch (pending.Kind)
        {
            case PendingKind.Split:
                int former = w.StackOf(pending.Id);
                // Success needs the stack still present and smaller than before: 20 before and 15
                // now succeeds, while a stack that reads 0 does not.
                if (former > 0 && former < pending.StackBefore) { Finish(w, true, QtyReplies.Splitting(pending.N, pending.Name, pending.Where)); break; }
                // A server refusal is checked before the timeout, so it is reported even near the
                // deadline.
                if (RefusedNow(w, pending, now)) Finish(w, false, QtyReplies.Refused("split", pending.Error));
                else if (now - pending.AtMs >= SplitAnswerMs) Finish(w, false, QtyReplies.NoAnswer("split"));
                break;
            case PendingKind.Give:
                int left = w.StackOf(pending.Id);
                // Success when the stack is gone, no longer carried or wielded, or smaller than
                // before.
                if (!w.Exists(pending.Id) || !Owned(w, pending.Id) || (left > 0 && left < pending.StackBefore))
                    Finish(w, true, QtyReplies.Gave(pending.N, pending.Name, pending.Where)); // gone, no longer ours, or smaller
                else if (RefusedNow(w, pending, now)) Finish(w, false, QtyReplies.Refused("give", pending.Error));
                else if (now - pending.AtMs >= GiveAnswerMs) Finish(w, false, QtyReplies.NoAnswer("give"));
                break;
            case PendingKind.Buy:
                WatchBuy(w, pending, now);
                break;
        }
    }

    private void WatchBuy(IQtyWorld w, Pending p, long now)
    {
        if (w.TryGetTradeStatus(out var st))
        {
            // Only a status for our request id can reject or complete the buy.
            if (st.RequestId == p.RequestId)
            {
                if (st.State == VendorTradeState.RejectedLocally) { Finish(w, false, QtyReplies.BuyRefusal(st.Message, p.BankMayPay)); return; }
                if (st.State == VendorTradeState.Completed)
                {
                    // The status's estimate is shown when positive, else the cost worked out
                    // before sending.
                    if (st.Result == VendorTradeResult.Success) Finish(w, true, QtyReplies.Bought(p.N, p.Name, st.Estimate > 0 ? st.Estimate : p.Cost, p.Currency));
                    else if (st.Result == VendorTradeResult.Timeout) Finish(w, false, $"No answer from the vendor about {QuantityRules.N(p.N)} {p.Name}: check your pack and {p.Currency} before trying again.");
                    else Finish(w, false, QtyReplies.NotSold(p.N, p.Name, p.BankMayPay, p.Cost, p.Currency));
                    return;
                }
            }
            else if (st.RequestId > p.RequestId) { Finish(w, true, $"Asked the vendor for {QuantityRules.N(p.N)} {p.Name}; another trade followed it, so check your pack."); return; }
        }
        // Reached when the status is unreadable, belongs to an older request, or is still in
        // progress.
        if (now - p.AtMs >= BuyAnswerMs) Finish(w, false, $"No answer about {QuantityRules.N(p.N)} {p.Name}: check your pack and {p.Currency} before trying again.");
    }

    /// <summary>A refusal the server gave for what is pending: one that names the item counts at once, any other after a short grace.</summary>
    private static bool RefusedNow(IQtyWorld w, Pending p, long now)
    {
        int seq = w.RefusalSeq;
        // A new refusal is taken once: only while none is recorded and its sequence number differs
        // from the snapshot.
        if (p.RefusedAtMs == 0 && seq != 0 && seq != p.RefusalSeq && w.LastRefusal(out uint error, out uint reason, out uint entity))
        {
            // The snapshot advances even for a refusal that is ignored, so the same refusal is not
            // examined again.
            p.RefusalSeq = seq;
            // This refusal names the object it refused: it must be ours.
            bool forIt = reason == InventorySaveFailed && entity != 0;
            // A refusal naming another object is dropped; one naming ours, or naming nothing, is
            // recorded.
            if (!forIt || entity == p.Id) { p.RefusedAtMs = now; p.Error = error; p.RefusalNamesItem = forIt; }
        }
        // A refusal naming the item counts at once; one recorded at 10_000 that names nothing
        // counts from 11_500.
        return p.RefusedAtMs != 0 && (p.RefusalNamesItem || now - p.RefusedAtMs >= RefusalGraceMs);
    }

    private void Finish(IQtyWorld w, bool ok, string text)
    {
        _pending = null; // only now may something else start
        Say(w, ok, text);
    }

    /// <summary>
    /// Mutable state of the one request in flight; RefusedNow writes the refusal fields as it
    /// watches.
    /// </summary>
    private sealed class Pending
    {
        public PendingKind Kind;
        public uint Id;
        public string Name = string.Empty;
        public int N;
        public string Where = string.Empty;
        public int StackBefore;
        public int RefusalSeq;
        public long AtMs;
        public long RefusedAtMs;
        public uint Error;
        public bool RefusalNamesItem;
        public uint RequestId;
        public long Cost;
        public string Currency = string.Empty;
        public bool BankMayPay;
    }

    private enum PendingKind
    {
        Split,
        Give,
        Buy,
    }
}

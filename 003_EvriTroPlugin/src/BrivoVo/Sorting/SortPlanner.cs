namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>The sort settings, saved with the rules.</summary>
internal sealed class SortSettings
{
    public bool Auto;
    public int SettleSec = 5;
    public int GapMs = 600;
    public bool SortInCombat;
    public bool OrderInPacks = true;
    public bool OrderKindFirst;
}

/// <summary>What is saved per character: the settings and the rules.</summary>
internal sealed class SortData
{
    public SortSettings Settings = new();
    public List<SortRule> Rules = new();
}

/// <summary>
/// Where each item belongs and the next move that gets it there: a name rule beats a class rule,
/// and an item no rule wants stays (or, when cleaning, goes back to the main pack); then stacks of
/// one kind are joined, then each pack is put in order with the fewest moves.
/// </summary>
internal sealed class SortPlanner
{
    public SortView View { get; private set; } = SortView.Empty;

    /// <summary>The pack a rule sends to: its own where carried, else its number (noted as an issue).</summary>
    private static SortPack? PackOf(SortRule r, SortInventory inv, List<PackIssue> issues)
    {
        int at = inv.IndexOf(r.PackId);
        if (at == 0 && r.Pack >= 1 && r.Pack <= inv.Packs.Count)
        {
            at = r.Pack;
            if (r.PackId != 0) issues.Add(new PackIssue(r, at));
        }
        return at == 0 ? null : inv.Packs[at - 1];
    }

    private static SortPack? Target(SortItem item, SortInventory inv, IReadOnlyList<SortRule> rules)
    {
        var none = new List<PackIssue>();
        foreach (bool byName in new[] { true, false })
            foreach (var r in rules)
                if (r.Matches(item, byName) && PackOf(r, inv, none) is { } pack)
                    return pack;
        return null;
    }

    /// <summary>
    /// The next move, or null when everything is where it belongs. <paramref name="unpack"/> empties
    /// side pack n (0 every side pack) instead of sorting.
    /// </summary>
    public SortMove? Plan(SortInventory inv, SortData data, SortScope scope, int? unpack, bool ordering,
        Func<SortItem, bool> settled, Func<SortItem, bool> blocked)
    {
        var s = data.Settings;
        var issues = new List<PackIssue>();
        foreach (var r in data.Rules) if (r.On) PackOf(r, inv, issues);
        var full = new HashSet<int>();
        bool Room(SortPack p) => p.Capacity <= 0 || p.Items.Count < p.Capacity;
        SortMove? move = null;
        int waiting = 0;

        SortMove Relocate(SortItem item, SortPack dest)
        {
            var into = dest.Items.FirstOrDefault(o => o.Name == item.Name && o.Wcid == item.Wcid && o.MaxStack > 1 && o.Stack < o.MaxStack);
            // In order where the pack's order is known, so the item needs no second, reordering move.
            int placement = ordering && dest.OrderKnown ? PackOrder.InsertAt(dest.Items, item, s.OrderKindFirst) : dest.Items.Count;
            return new SortMove { Kind = MoveKind.Relocate, Item = item, Dest = dest, Placement = placement, MergeInto = into?.Id ?? 0 };
        }

        void Consider(SortItem item, SortPack from, SortPack? dest)
        {
            if (dest == null || dest == from || blocked(item)) return;
            if (!Room(dest) && dest != inv.Main) { full.Add(inv.IndexOf(dest.Id)); return; }
            move ??= Relocate(item, dest);
        }

        if (unpack is { } n)
        {
            for (int i = 0; i < inv.Packs.Count; i++)
                if (n == 0 || n == i + 1)
                    foreach (var item in inv.Packs[i].Items) Consider(item, inv.Packs[i], inv.Main);
        }
        else
        {
            foreach (var item in inv.Main.Items)
            {
                var dest = Target(item, inv, data.Rules);
                if (dest == null) continue;
                if (!settled(item)) waiting++;
                else Consider(item, inv.Main, dest);
            }
            foreach (var pack in inv.Packs)
                foreach (var item in pack.Items)
                    Consider(item, pack, Target(item, inv, data.Rules) ?? (scope == SortScope.Clean ? inv.Main : null));

            // Stacks of one kind in one pack are joined.
            foreach (var pack in inv.Packs.Prepend(inv.Main))
                for (int i = 0; move == null && i < pack.Items.Count; i++)
                {
                    var a = pack.Items[i];
                    var b = pack.Items.Skip(i + 1).FirstOrDefault(o => o.Name == a.Name && o.Wcid == a.Wcid
                        && a.MaxStack > 1 && a.Stack < a.MaxStack && !blocked(o));
                    if (b != null)
                        move = new SortMove { Kind = MoveKind.Stack, Item = b, Dest = pack, MergeInto = a.Id };
                }

            if (ordering)
                foreach (var pack in inv.Packs.Prepend(inv.Main))
                    if (move == null && pack.OrderKnown && PackOrder.AllNamed(pack.Items)
                        && PackOrder.NextMove(pack.Items, s.OrderKindFirst, i => !blocked(i), out var item, out int placement))
                        move = new SortMove { Kind = MoveKind.Reorder, Item = item, Dest = pack, Placement = placement };
        }

        View = new SortView
        {
            PackOrderKnown = inv.OrderSource == PackOrderSource.Known,
            OrderSource = inv.OrderSource,
            Waiting = waiting,
            Main = Line(inv, inv.Main, ordering, s.OrderKindFirst),
            MainFull = inv.Main.Capacity > 0 && inv.Main.Items.Count >= inv.Main.Capacity,
            Packs = inv.Packs.Select(p => Line(inv, p, ordering, s.OrderKindFirst)).ToList(),
            Full = full,
            Ordering = ordering,
            Issues = issues,
        };
        return move;
    }

    private static PackLine Line(SortInventory inv, SortPack p, bool ordering, bool kindFirst) => new()
    {
        Id = p.Id,
        Label = p.Name,
        Name = p.Name,
        Note = PackFix.NoteOf(p),
        Used = p.Items.Count,
        Capacity = p.Capacity,
        OrderKnown = p.OrderKnown,
        OutOfPlace = ordering ? PackOrder.OutOfPlace(p.Items, kindFirst) : 0,
        ColumnSlot = inv.Slots.FindIndex(x => x.Id == p.Id) + 1,
        Summary = p.Summary(3),
    };
}

using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>
/// Where an item belongs in its pack order, and the moves that put a pack in that order.
/// </summary>
/// <remarks>
/// The comparison is class, then name, then weenie, then object id. Name is compared without
/// case first and then by its ordinal characters, so that two names differing only in case
/// still have an order.
/// <br/>
/// Keeping as many items in place as possible is a longest-increasing-subsequence problem. Every
/// item outside the kept ones is placed among them, so the order is reached in as few moves as
/// the current arrangement allows.
/// </remarks>
internal static class PackOrder
{
    /// <summary>The comparison order -- class by class, then name, then weenie.</summary>
    public static int Compare(SortItem a, SortItem b, bool kindFirst)
    {
        if (ReferenceEquals(a, b)) return 0;

        if (kindFirst && a.ObjectClass != b.ObjectClass)
        {
            int byClass = string.Compare(ObjectClasses.Label(a.ObjectClass), ObjectClasses.Label(b.ObjectClass), StringComparison.OrdinalIgnoreCase);
            if (byClass != 0) return byClass;
            byClass = a.ObjectClass.CompareTo(b.ObjectClass); // two classes with the same label
            if (byClass != 0) return byClass;
        }

        string na = a.Name ?? string.Empty, nb = b.Name ?? string.Empty;
        int byName = string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
        if (byName != 0) return byName;
        byName = string.CompareOrdinal(na, nb);
        if (byName != 0) return byName;

        int byWeenie = a.Wcid.CompareTo(b.Wcid);
        return byWeenie != 0 ? byWeenie : a.Id.CompareTo(b.Id);
    }

    /// <summary>True when every item in the list has a name, so that sorting is fully determined.</summary>
    public static bool AllNamed(IReadOnlyList<SortItem> items)
    {
        foreach (SortItem i in items) if (string.IsNullOrEmpty(i.Name)) return false;
        return true;
    }

    /// <summary>
    /// Each item's rank in the target order.
    /// </summary>
    public static int[] Ranks(IReadOnlyList<SortItem> items, bool kindFirst)
    {
        int n = items.Count;
        var order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        Array.Sort(order, (x, y) => Compare(items[x], items[y], kindFirst));

        var rank = new int[n];
        for (int r = 0; r < n; r++) rank[order[r]] = r;
        return rank;
    }

    /// <summary>
    /// The longest subsequence that is already in order, marked for the items in it.
    /// </summary>
    public static bool[] Kept(int[] rank)
    {
        int n = rank.Length;
        var len = new int[n];
        var prev = new int[n];
        int best = -1;

        for (int i = 0; i < n; i++)
        {
            len[i] = 1;
            prev[i] = -1;
            for (int j = 0; j < i; j++)
            {
                if (rank[j] < rank[i] && len[j] + 1 > len[i])
                {
                    len[i] = len[j] + 1;
                    prev[i] = j;
                }
            }

            if (best < 0 || len[i] > len[best]) best = i;
        }

        var kept = new bool[n];
        for (int i = best; i >= 0; i = prev[i]) kept[i] = true;
        return kept;
    }

    /// <summary>How many items are not where the order puts them.</summary>
    /// <remarks>A list of fewer than two items is 0: there is nothing in it to move.</remarks>
    public static int OutOfPlace(IReadOnlyList<SortItem> items, bool kindFirst)
    {
        if (items.Count < 2) return 0;
        bool[] kept = Kept(Ranks(items, kindFirst));
        int n = 0;
        foreach (bool k in kept) if (!k) n++;
        return n;
    }

    /// <summary>
    /// The next move towards the order: the item to pick up and the slot (0 -- placed first)
    /// to put it at, in that same list.
    /// </summary>
    /// <remarks>Returns false when no item that can be moved is out of place.</remarks>
    public static bool NextMove(IReadOnlyList<SortItem> items, bool kindFirst, Func<SortItem, bool> movable,
        out SortItem item, out int placement)
    {
        item = null;
        placement = -1;
        int n = items.Count;
        if (n < 2) return false;

        var rank = Ranks(items, kindFirst);
        bool[] kept = Kept(rank);

        // The item that should land highest, among those that are not kept and can be moved.
        int mover = -1;
        for (int i = 0; i < n; i++)
        {
            if (kept[i] || !movable(items[i])) continue;
            if (mover < 0 || rank[i] < rank[mover]) mover = i;
        }
        if (mover < 0) return false;

        // The kept item just below it, or -1 for: put it first.
        int anchor = -1;
        for (int i = 0; i < n; i++)
            if (kept[i] && rank[i] < rank[mover]) anchor = i;

        item = items[mover];
        // Pulling it out and putting it back would shift every index after it by one, which
        // is why the slot above the anchor is the number to pass.
        placement = anchor < 0 ? 0 : anchor > mover ? anchor : anchor + 1;
        return true;
    }

    /// <summary>
    /// Where an item that just arrived belongs: just after the last item already there that
    /// comes before it.
    /// </summary>
    public static int InsertAt(IReadOnlyList<SortItem> items, SortItem arriving, bool kindFirst)
    {
        int at = 0;
        for (int i = 0; i < items.Count; i++) if (Compare(items[i], arriving, kindFirst) < 0) at = i + 1;
        return at;
    }

    /// <summary>Moves an item to a slot in the list.</summary>
    public static void Apply(List<SortItem> items, SortItem item, int placement)
    {
        items.Remove(item);
        items.Insert(Math.Clamp(placement, 0, items.Count), item);
    }
}

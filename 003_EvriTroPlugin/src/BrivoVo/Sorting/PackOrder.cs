using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.BrivoVo.Sorting;

// Arranges a pack's items by kind and name with as few moves as possible. Pure and engine-free:
// each move is an item and the placement index it goes to.
internal static class PackOrder
{
    // Kind first when asked (by label, then class number), then name case-insensitively, then
    // ordinal, then wcid and id, so the order is total.
    public static int Compare(SortItem a, SortItem b, bool kindFirst)
    {
        if (ReferenceEquals(a, b))
            return 0;

        if (kindFirst && a.ObjectClass != b.ObjectClass)
        {
            int byClass = string.Compare(ObjectClasses.Label(a.ObjectClass), ObjectClasses.Label(b.ObjectClass), StringComparison.OrdinalIgnoreCase);
            if (byClass != 0)
                return byClass;
            // Two classes sharing a label are ordered by number so they do not interleave.
            byClass = a.ObjectClass.CompareTo(b.ObjectClass);
            if (byClass != 0)
                return byClass;
        }

        string na = a.Name ?? string.Empty;
        string nb = b.Name ?? string.Empty;
        int byName = string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
        if (byName != 0)
            return byName;
        // Breaks case-only ties, such as "Apple" against "apple".
        byName = string.CompareOrdinal(na, nb);
        if (byName != 0)
            return byName;

        int byWcid = a.Wcid.CompareTo(b.Wcid);
        // The id comes last so no two distinct items compare equal, which keeps the unstable
        // Array.Sort deterministic.
        return byWcid != 0 ? byWcid : a.Id.CompareTo(b.Id);
    }

    // Whether every item has a name.
    public static bool AllNamed(IReadOnlyList<SortItem> items)
    {
        foreach (SortItem it in items)
        {
            if (string.IsNullOrEmpty(it.Name))
                return false;
        }
        return true;
    }

    // The wanted order, rank per index (0 first).
    public static int[] Ranks(IReadOnlyList<SortItem> items, bool kindFirst)
    {
        int n = items.Count;
        var ids = new int[n];
        for (int i = 0; i < n; i++)
            ids[i] = i;
        Array.Sort(ids, (x, y) => Compare(items[x], items[y], kindFirst));
        var rank = new int[n];
        for (int i = 0; i < n; i++)
            rank[ids[i]] = i;
        return rank;
    }

    // The longest run of rising ranks: the items that can stay where they are.
    public static bool[] Kept(int[] rank)
    {
        // O(n²) longest strictly increasing run of ranks. Ranks are distinct, so strict < is
        // enough. For ranks [2,0,1,3] it keeps indices 1, 2 and 3, and only index 0 moves.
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
            // Strict > keeps the earliest-ending run on ties. For n = 0, best stays -1 and nothing
            // is kept.
            if (best < 0 || len[i] > len[best])
                best = i;
        }
        var kept = new bool[n];
        for (int i = best; i >= 0; i = prev[i])
            kept[i] = true;
        return kept;
    }

    public static int OutOfPlace(IReadOnlyList<SortItem> items, bool kindFirst)
    {
        if (items.Count < 2)
            return 0;
        bool[] kept = Kept(Ranks(items, kindFirst));
        int n = 0;
        foreach (bool k in kept)
        {
            if (!k)
                n++;
        }
        return n;
    }

    // One move: of the movable items outside the kept set, the one at the least rank, placed
    // right behind the last kept item that ranks below it (or first when there is none).
    public static bool NextMove(IReadOnlyList<SortItem> items, bool kindFirst, Func<SortItem, bool> movable, out SortItem item, out int placement)
    {
        item = null;
        placement = -1;
        int n = items.Count;
        if (n < 2)
            return false;

        int[] rank = Ranks(items, kindFirst);
        bool[] kept = Kept(rank);

        int insert = -1;
        for (int i = 0; i < n; ++i)
        {
            // Unmovable items are never chosen, even when out of place. With none movable there is
            // no move.
            if (!kept[i] && movable(items[i]) && (insert < 0 || rank[i] < rank[insert]))
                insert = i;
        }

        if (insert < 0)
            return false;

        int below = -1;
        for (int i = 0; i < n; ++i)
        {
            if (kept[i] && rank[i] < rank[insert])
                below = i;
        }

        item = items[insert];
        // The index is taken after the item is removed. If the anchor lies after it, the anchor
        // shifts down one, so placing at below lands right behind it. With [2,0,1,3], insert is 0
        // and below is 2, giving placement 2 and the result [0,1,2,3].
        placement = below < 0 ? 0 : below > insert ? below : below + 1;
        return true;
    }

    public static int InsertAt(IReadOnlyList<SortItem> items, SortItem arriving, bool kindFirst)
    {
        int at = 0;
        for (int i = 0; i < items.Count; ++i)
        {
            // The position after the last item that sorts before the arriving one, or 0 if none
            // does. The list need not be sorted.
            if (Compare(items[i], arriving, kindFirst) < 0)
                at = i + 1;
        }

        return at;
    }

    // Mirrors one move the client already made, so the next computation sees the pack as it is
    // on screen.
    public static void Apply(List<SortItem> items, SortItem item, int placement)
    {
        items.Remove(item);
        // The clamp keeps an out-of-range placement at either end.
        items.Insert(Math.Clamp(placement, 0, items.Count), item);
    }
}

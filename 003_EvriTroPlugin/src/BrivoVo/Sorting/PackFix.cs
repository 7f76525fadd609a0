using System;
using System.Collections.Generic;
using System.Text;

namespace EvriTro.Plugin.BrivoVo.Sorting;

// Keeps sort rules tied to the pack they were set for. A rule's Pack is a position, which a
// changed inventory silently reassigns; this binds each rule to the pack's object id and mends
// the position from the live inventory.
internal static class PackFix
{
    // Whether every container's capacity has been read.
    public static bool Ready(SortInventory inv)
    {
        foreach (SortSlot s in inv.Slots)
        {
            // A capacity of -1 means the read failed, so the layout is not final yet.
            if (s.Capacity < 0)
                return false;
        }
        return true;
    }

    // One id:capacity pair per container in the game's order.
    public static string Layout(SortInventory inv)
    {
        // 12 characters per slot: 8 hex digits, ':', a two-digit capacity and ';', as in
        // "0000ABCD:24;".
        var sb = new StringBuilder(inv.Slots.Count * 12);
        foreach (SortSlot s in inv.Slots)
            sb.Append(s.Id.ToString("X8")).Append(':').Append(s.Capacity).Append(';');
        return sb.ToString();
    }

    // What a pack is called in a rule's note, beside its id.
    public static string NoteOf(SortPack p) => (p.Name.Length > 0 ? p.Name : "Pack") + " - " + p.Summary(3);

    // Ties every unbound rule to a pack and describes each as "rule <n> (<rule>)".
    public static List<string> Apply(IReadOnlyList<SortRule> rules, SortInventory inv, bool imported, IReadOnlyList<SortRule> luaRules, out int changed)
    {
        var notes = new List<string>();
        changed = 0;
        for (int i = 0; i < rules.Count; i++)
        {
            SortRule r = rules[i];
            // Rules already bound to an object id are left alone and get no note.
            if (r.PackId != 0)
                continue;
            string line = $"rule {i + 1} ({SortRules.Describe(r)})";
            // Imported rules use script numbering when no script rule list is given, or when the
            // rule appears in it. All others are read as side-pack positions.
            if (imported && (luaRules == null || Contains(luaRules, r)))
            {
                // Script numbering counts every container, foci included; only a side pack is
                // bound, any other entry is left as it is.
                int want = r.Pack;
                // want is 1-based over every container slot, foci included.
                if (want < 1 || want > inv.Slots.Count)
                {
                    notes.Add($"{line}: the Lua script's pack {want} doesn't exist ({Count(inv)}); left as pack {want}");
                    continue;
                }
                SortSlot target = inv.Slots[want - 1];
                // IndexOf gives the 1-based side-pack number, 0 when the id is not a side pack.
                // For example, script slot 3 after one focus is side pack 2.
                int at = inv.IndexOf(target.Id);
                if (!target.IsPack || at == 0)
                {
                    notes.Add($"{line}: the Lua script's pack {want} is " + (target.IsPack ? "not a side pack" : "a focus") + $" (0x{target.Id:X8}); left as pack {want}");
                    continue;
                }
                SortPack p = inv.Packs[at - 1];
                r.PackId = p.Id;
                r.Pack = at;
                r.PackNote = NoteOf(p);
                changed++;
                notes.Add($"{line}: the Lua script's pack {want} -> pack {at}, {r.PackNote} (0x{p.Id:X8})");
                continue;
            }
            // Here Pack is 1-based over side packs only.
            if (r.Pack < 1 || r.Pack > inv.Packs.Count)
            {
                notes.Add($"{line}: pack {r.Pack}, which you don't have; left as it is");
                continue;
            }
            SortPack kept = inv.Packs[r.Pack - 1];
            r.PackId = kept.Id;
            r.PackNote = NoteOf(kept);
            changed++;
            notes.Add($"{line}: pack {r.Pack} kept, now tied to {r.PackNote} (0x{kept.Id:X8})");
        }

        return notes;
    }

    // Moves each bound rule's position to where its pack is now. Returns whether any position
    // had to move.
    public static bool Sync(IReadOnlyList<SortRule> rules, SortInventory inv)
    {
        bool moved = false;
        foreach (SortRule r in rules)
        {
            int at = inv.IndexOf(r.PackId);
            // A rule whose pack is not among today's side packs keeps its old position.
            if (at == 0)
                continue;
            // A missing note is filled in even when the position is unchanged.
            if (r.Pack != at || r.PackNote.Length == 0)
            {
                r.Pack = at;
                r.PackNote = NoteOf(inv.Packs[at - 1]);
                moved = true;
            }
        }

        return moved;
    }

    private static bool Contains(IReadOnlyList<SortRule> list, SortRule r)
    {
        foreach (SortRule o in list)
        {
            if (o.SameAs(r))
                return true;
        }

        return false;
    }

    private static string Count(SortInventory inv)
    {
        int focuses = 0;
        foreach (SortSlot s in inv.Slots)
        {
            if (!s.IsPack)
                focuses++;
        }
        return $"{inv.Packs.Count} pack{(inv.Packs.Count == 1 ? "" : "s")} and {focuses} foc{(focuses == 1 ? "us" : "i")}";
    }
}

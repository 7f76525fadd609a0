using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>
/// Ties pack rules to the side packs they name, and keeps their pack numbers in step with the
/// packs the player has.
/// </summary>
internal static class PackFix
{
    /// <summary>Whether every side pack has its capacity.</summary>
    public static bool Ready(SortInventory inv)
    {
        foreach (var slot in inv.Slots)
        {
            if (slot.Capacity < 0) return false;
        }
        return true;
    }

    /// <summary>The main pack's pack slots, in order, as text: each slot's id and capacity.</summary>
    public static string Layout(SortInventory inv)
    {
        var sb = new System.Text.StringBuilder(inv.Slots.Count * 12);
        foreach (var slot in inv.Slots) sb.Append(slot.Id.ToString("X8")).Append(':').Append(slot.Capacity).Append(';');
        return sb.ToString();
    }

    /// <summary>What makes one pack different from another, in case two are the same size.</summary>
    public static string NoteOf(SortPack p) => (p.Name.Length > 0 ? p.Name : "Pack") + " - " + p.Summary(3);

    /// <summary>
    /// Ties each rule that has no pack id yet to a side pack, and returns a note for each such rule.
    /// An imported rule that comes from the Lua rules names a slot in the main pack's pack order,
    /// which is resolved to the side pack there; any other rule is tied to the pack at its number.
    /// </summary>
    /// <param name="luaRules">
    /// The rules from the Lua script, or null when there are none, in which case every imported rule
    /// is resolved by its slot. A rule is matched against them by <see cref="SortRule.SameAs"/>.
    /// </param>
    public static List<string> Apply(IReadOnlyList<SortRule> rules, SortInventory inv, bool imported,
        IReadOnlyList<SortRule> luaRules, out int changed)
    {
        var notes = new List<string>();
        changed = 0;
        for (int i = 0; i < rules.Count; i++)
        {
            SortRule r = rules[i];
            if (r.PackId != 0) continue;

            string desc = $"rule {i + 1} ({SortRules.Describe(r)})";

            // An imported rule from the Lua script names a slot in the pack order, not a pack number.
            if (imported && (luaRules == null || Contains(luaRules, r)))
            {
                int givenSlot = r.Pack; // 1-based slot in the pack order
                if (givenSlot < 1 || givenSlot > inv.Slots.Count)
                {
                    notes.Add($"{desc}: the Lua script's pack {givenSlot} doesn't exist ({Count(inv)}); left as pack {givenSlot}");
                    continue;
                }

                SortSlot slot = inv.Slots[givenSlot - 1];
                int realIndex = inv.IndexOf(slot.Id);   // 1-based side pack number, 0 if none
                if (!slot.IsPack || realIndex == 0)
                {
                    notes.Add($"{desc}: the Lua script's pack {givenSlot} is {(slot.IsPack ? "not a side pack" : "a focus")} (0x{slot.Id:X8}); left as pack {givenSlot}");
                    continue;
                }

                SortPack p = inv.Packs[realIndex - 1];
                r.PackId = p.Id; r.Pack = realIndex; r.PackNote = NoteOf(p);
                changed++;
                notes.Add($"{desc}: the Lua script's pack {givenSlot} -> pack {realIndex}, {r.PackNote} (0x{p.Id:X8})");
            }
            else if (r.Pack >= 1 && r.Pack <= inv.Packs.Count)
            {
                SortPack p = inv.Packs[r.Pack - 1];
                r.PackId = p.Id; r.PackNote = NoteOf(p);
                changed++;
                notes.Add($"{desc}: pack {r.Pack} kept, now tied to {r.PackNote} (0x{p.Id:X8})");
            }
            else notes.Add($"{desc}: pack {r.Pack}, which you don't have; left as it is");
        }
        return notes;
    }

    /// <summary>Whether some Lua rule is the same rule as this one.</summary>
    static bool Contains(IReadOnlyList<SortRule> list, SortRule r)
    {
        foreach (SortRule luaRule in list) if (luaRule.SameAs(r)) return true;
        return false;
    }

    /// <summary>Re-numbers every rule tied to a pack against the packs as they stand. Returns whether anything changed.</summary>
    /// <remarks>
    /// A rule with a pack id follows the pack itself, so its number changes when the packs before
    /// it change.
    /// </remarks>
    public static bool Sync(IReadOnlyList<SortRule> rules, SortInventory inv)
    {
        bool changed = false;
        foreach (var r in rules)
        {
            int index = inv.IndexOf(r.PackId);
            if (index == 0) continue; // no pack id, or the pack is not there

            // A rule just tied to its pack may not have its note yet.
            if (r.Pack != index || r.PackNote.Length == 0)
            {
                r.Pack = index;
                r.PackNote = NoteOf(inv.Packs[index - 1]);
                changed = true;
            }
        }
        return changed;
    }

    static string Count(SortInventory inv)
    {
        int focus = 0;
        foreach (var s in inv.Slots) if (!s.IsPack) focus++;
        return $"{inv.Packs.Count} pack{(inv.Packs.Count == 1 ? "" : "s")} and {focus} foc{(focus == 1 ? "us" : "i")}";
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using EvriTro.Plugin.BrivoVo.Sorting;
using EvriTro.Plugin.BrivoVo.Ui;
using EvriTro.Plugin.Shared;

namespace EvriTro.Plugin.BrivoVo.Views;

/// <summary>
/// The Sort tab: where both modes live (off = sort on demand, on = keep packs tidy as items
/// appear), the action buttons, the run's status, the packs with their rules, and the settings.
/// </summary>
internal sealed class SortPanel
{
    private const float RowIndent = 6f;

    // Indent of a rule's editor: it starts just to the right of the on/off box above it, so the
    // editor reads as belonging to that rule. Move both together.
    private const float EditorIndent = 22f;

    // Class and name chips per line in that editor: enough for two characters' worth of names
    // without the window growing wider than the tab bar.
    private const int ChipsPerLine = 3;

    // The text colour slot of the style stack.
    private const int ColText = 0;

    // The inventory icon kind of an image.
    private const int InventoryImage = 1;

    // Input flag: the callback hears when Enter is pressed.
    private const uint EnterReturnsTrue = 32u;

    /// <summary>
    /// These caps bound what a rule or list can hold. Past them the add controls are hidden or do
    /// nothing.
    /// </summary>
    private const int MaxClasses = 32;
    private const int MaxNames = 16;
    private const int MaxPacks = 32;
    private const int MaxRules = 64;

    // Pack rows the pack combo always offers, even with fewer packs carried.
    private const int SeedPackRows = 7;

    // The group of rules whose pack isn't carried.
    private const int NoPack = 0;

    private readonly SortController _c;
    private readonly Action _save;

    /// <summary>The size of a pack's icon next to where it sits.</summary>
    private const float WhereIcon = 20f;

    /// <summary>
    /// How pack numbers relate to the inventory's pack column, worded for whether that column's
    /// order is known.
    /// </summary>
    internal static string PackTooltip(SortView view) =>
        view.PackOrderKnown ? PackTooltipTopDown : PackTooltipListOrder;

    /// <summary>What the Select in game button does.</summary>
    internal const string SelectTooltip =
        "Selects this pack in the game, as clicking it in your inventory would, so the game shows you "
        + "which one it is (its name in the selection bar). Nothing moves.";

    /// <summary>The pack-list wording, for when numbers are counted top down from your inventory (the usual case).</summary>
    internal const string PackTooltipTopDown =
        "Pack 1 is the top pack in your inventory's pack column, pack 2 the one below it, and so "
        + "on (foci don't count). A rule remembers the pack itself, so moving, adding or emptying "
        + "packs never sends items to the wrong one.";

    /// <summary>
    /// The pack-list wording, for when the column order couldn't be read: the numbers go oldest
    /// pack first, so say as much as the player needs to find the pack in the game despite it.
    /// </summary>
    internal const string PackTooltipListOrder =
        "Right now the pack numbers here may not match your inventory's pack column (they go "
        + "oldest pack first): go by the pack's name, its item count and what's in it, or open the "
        + "pack here and use Select in game. A rule remembers the pack itself, so items still go to "
        + "the right one.";
    /// <summary>
    /// A single draft serves every editor, which is sound only because one rule is open at a time.
    /// </summary>
    private string _nameDraft = string.Empty;

    /// <summary>Problems with the configuration, shown in amber.</summary>
    public Func<IReadOnlyList<string>> Warnings = () => Array.Empty<string>();

    /// <summary>The logged-in character; empty when nobody is logged in.</summary>
    public Func<string> Character = () => string.Empty;

    /// <summary>Whether pack icons are shown.</summary>
    public Func<bool> Icons = () => false;

    /// <summary>Whether the game's selection command is available.</summary>
    public Func<bool> CanSelect = () => false;

    /// <summary>Selects a pack in the game's own selection; false if the game would not.</summary>
    public Func<uint, bool> SelectInGame = _ => false;

    /// <summary>The Select button's last answer, shown under the pack it was pressed for.</summary>
    private string _selectNote = string.Empty;
    private SortRule? _selected;
    private uint _selectedPack;

    public SortPanel(SortController c, Action save)
    {
        _c = c;
        _save = save;
    }

    /// <summary>The rule being edited, for the Live tab to highlight.</summary>
    public SortRule? Selected => _selected;

    public void Draw(UiWindow w)
    {
        // With nobody logged in the rules and packs aren't drawn at all.
        if (Character().Length == 0)
        {
            w.TextDisabled("Log in to sort your packs.");
            return;
        }

        var s = _c.Data.Settings;
        var rules = _c.Data.Rules;
        // The selected rule may have left the list through Remove, Merge or a reload. Dropping it
        // stops the editor and the Live tab's highlight from pointing at a rule that is gone.
        if (_selected is not null && !rules.Contains(_selected))
            _selected = null;
        var view = _c.Planner.View;

        w.Checkbox("Auto-sort", "auto", s.Auto, v => _c.SetAuto(v));
        w.Tooltip("Keeps every pack tidy: new items go to their pack after the settle time, items in "
                  + "the wrong pack move to theirs, stacks of one kind are joined and items are put "
                  + "in order (A-Z) inside each pack");
        w.SameLine();
        w.TextColored(_c.Paused ? UiColors.Amber : UiColors.Grey, _c.Status);
        if (view.Waiting > 0)
        {
            w.SameLine();
            w.TextDisabled($"({view.Waiting} waiting)");
        }

        w.Button("Sort now", "job.all", () => _c.StartJob(SortScope.All));
        w.Tooltip("Sort every pack now, without waiting for new items to settle");
        w.SameLine();
        w.Button("Clean packs", "job.clean", () => _c.StartJob(SortScope.Clean));
        w.Tooltip("Sort now, and side-pack items no rule wants go back to the main pack");
        w.SameLine();
        w.Button("Empty side packs", "job.unpack", () => _c.StartUnpack(null));
        w.Tooltip(
            "Move everything from your side packs into the main pack. Turns auto-sort off first, so nothing moves back.");

        w.TextDisabled($"Main pack ({view.Main.Used}/{view.Main.Capacity}){OrderNote(view, view.Main, " - ")}");
        w.Tooltip("Items no rule names stay in the main pack");
        if (view.MainFull)
            w.TextColored(UiColors.Amber, "The main pack is full");
        // This warning shows only while auto-sort is on and DalvizoAi reports both AutoCram and a
        // running macro.
        if (s.Auto && _c.LastBot is { } bot && (bot & DalvizoAiActivity.AutoCram) != 0
            && (bot & DalvizoAiActivity.MacroRunning) != 0)
            w.TextColored(UiColors.Amber,
                "DalvizoAi's AutoCram also moves loot out of the main pack; turn one of them off");
        foreach (var warning in Warnings())
            w.TextColored(UiColors.Amber, warning);
        var numbering = NumberingNote(view);
        if (numbering.Length > 0)
        {
            w.PushStyleColor(ColText, UiColors.Grey);
            w.TextWrapped(numbering);
            w.PopStyleColor();
        }

        var grouped = Group(rules, view);
        var conflicted = Conflicts(rules, view);
        for (var number = 1; number <= view.Packs.Count; number++)
            DrawPack(w, view, rules, number,
                grouped.TryGetValue(number, out var list) ? list : new List<SortRule>(),
                conflicted.TryGetValue(number, out var rows) ? rows : null);
        // Rules that ShownPack puts under 0 are listed apart, so a rule whose pack is gone stays
        // visible and fixable.
        if (grouped.TryGetValue(NoPack, out var inMain))
            DrawMissing(w, view, rules, inMain, conflicted.TryGetValue(NoPack, out var warnings) ? warnings : null);
        if (view.Packs.Count == 0)
            w.TextDisabled("No side packs: items stay in the main pack.");

        if (w.CollapsingHeader("Settings", "settings", false))
        {
            // Every slider change is saved at once. Settle is 0 to 30 s and the gap 100 to 3000
            // ms.
            w.SliderInt("Settle (s)", "settle", s.SettleSec, 0, 30, v => { s.SettleSec = v; _save(); });
            w.Tooltip("How long a new item sits in the main pack before it is moved");
            w.SliderInt("Gap (ms)", "gap", s.GapMs, 100, 3000, v => { s.GapMs = v; _save(); });
            w.Tooltip(
                "Auto-sort's pause between two moves, to leave the bot room. Sort now, Clean and Empty don't wait.");
            w.Checkbox("Sort during fights", "combat", s.SortInCombat, v => { s.SortInCombat = v; _save(); });
            w.Tooltip(
                "Off: nothing moves while DalvizoAi fights. On: moves go between its attacks and casts (never while one is unanswered)");
            w.Checkbox("Put items in order inside packs", "order", s.OrderInPacks, v => { s.OrderInPacks = v; _save(); });
            w.Tooltip("Like items side by side, A-Z by name, in every pack. Off: items only go to their packs (and stacks are still joined).");
            w.Checkbox("Group by kind first", "orderkind", s.OrderKindFirst, v => { s.OrderKindFirst = v; _save(); });
            w.Tooltip("Order by kind (Armor, Gem, Spell Component ...) and then A-Z by name, instead of A-Z by name only");
            // Ordering needs both abilities, reading the order and placing moves, so either one
            // missing shows this note.
            if (!_c.Abilities.ReadOrder || !_c.Abilities.PlaceMoves)
                w.TextWrapped("This EvriTro can't read the order inside packs (it needs plugin API 80): " +
                              "items go to their packs but aren't put in order.");
        }

        if (_c.Log.Count > 0)
        {
            w.Separator();
            foreach (var line in _c.Log)
                w.TextDisabled(line);
        }
    }

    private void DrawPack(UiWindow w, SortView view, List<SortRule> rules, int number,
        List<SortRule> packRules, List<string>? conflicts)
    {
        var pack = view.Packs[number - 1];
        var full = view.Full.Contains(number);
        var fallbacks = FallbackWarnings(view, number);
        if (conflicts is not null)
            fallbacks.AddRange(conflicts);
        var warned = full || fallbacks.Count > 0;
        // Push and pop sit under the same condition, so the style stack stays balanced.
        if (warned)
            w.PushStyleColor(ColText, UiColors.Amber);
        // The id comes from the pack's Id, not its number, so a header's open state stays with the
        // pack when packs are renumbered.
        var open = w.CollapsingHeader($"Pack {number}: {pack.Label}", $"pack.{pack.Id:X8}", true);
        if (warned)
            w.PopStyleColor();
        w.Tooltip(PackHeaderTooltip(view, number));
        if (!open)
            return;

        w.Indent(RowIndent);
        DrawWhere(w, view, pack, number);
        if (full)
            w.TextColored(UiColors.Amber, "This pack is full: items for it wait where they are");
        foreach (var note in fallbacks)
            w.TextColored(UiColors.Amber, note);
        // This sorts in place. The list comes fresh from Group each frame, so the saved rule order
        // is untouched.
        packRules.Sort(SortRules.CompareForList);
        foreach (var r in packRules)
            DrawRule(w, view, rules, r);
        if (packRules.Count == 0)
            w.TextDisabled("No rules send items here.");

        var packId = pack.Id;
        w.SmallButton("+ Add rule", $"add.{packId:X8}", () => AddRule(rules, view, number));
        w.Tooltip("A rule sends items to this pack: items of any of its classes, or with any of its " +
                  "names in their name. A name beats a class.");
        w.SameLine();
        w.SmallButton("Empty this pack", $"unpack.{packId:X8}", () => _c.StartUnpack(number));
        w.Tooltip(
            $"Move everything in pack {number} into the main pack. Turns auto-sort off first, so nothing moves back. Also: /rsort unpack {number}");
        // This counts only rules that are on and not empty, the same ones MergeRules folds. With
        // fewer than two there is nothing to merge.
        var ruleCount = 0;
        foreach (var r in packRules)
            if (r.On && !r.IsEmpty)
                ruleCount++;
        if (ruleCount >= 2)
        {
            w.SameLine();
            w.SmallButton("Merge rules", $"merge.{packId:X8}", () => MergeRules(rules, packRules));
            w.Tooltip(
                "Make this pack's rules (the ones that are on) one rule with all their classes and names");
        }

        var packOrdered = OrderNote(view, pack, string.Empty);
        if (packOrdered.Length > 0)
            w.TextDisabled(packOrdered);
        w.Unindent(RowIndent);
    }

    /// <summary>The pack's icon, a button to select it in the game, and where it sits in your inventory.</summary>
    private void DrawWhere(UiWindow w, SortView view, PackLine pack, int number)
    {
        if (Icons())
        {
            w.Image(InventoryImage, pack.Id, WhereIcon, WhereIcon);
            w.SameLine();
        }

        if (CanSelect())
        {
            var packId = pack.Id;
            var name = pack.Name;
            w.SmallButton("Select in game", $"select.{packId:X8}", () => {
                _selectedPack = packId;
                _selectNote = SelectInGame(packId)
                    ? $"Selected: the game has your {name} selected now"
                    : "The game didn't take the selection";
            });
            w.Tooltip(SelectTooltip);
            w.SameLine();
        }

        w.TextDisabled(WhereText(view, pack, number));
        // The note is shown only under the pack whose button was pressed last.
        if (_selectedPack == pack.Id && _selectNote.Length > 0)
            w.TextDisabled(_selectNote);
    }

    /// <summary>An English ordinal in digits: 1st, 2nd, 3rd, 4th, 11th, 21st.</summary>
    internal static string Ordinal(int n)
    {
        var mod100 = n % 100;
        string suffix;
        // 11 to 13 take "th" whatever their last digit: 11th, 112th, but 21st and 102nd.
        if (mod100 is >= 11 and <= 13)
        {
            suffix = "th";
        }
        else
        {
            suffix = (n % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th"
            };
        }

        return n.ToString(CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>Where the pack sits in your inventory, or that this isn't known.</summary>
    internal static string WhereText(SortView view, PackLine p, int number)
    {
        if (view.PackOrderKnown)
            return $"{Ordinal(number)} pack from the top of the pack column - {p.Used}/{p.Capacity} items";

        return $"Place in the pack column not known - {p.Used}/{p.Capacity} items";
    }

    /// <summary>Why the pack numbers don't follow the pack column right now, and what to do; empty when they do.</summary>
    internal static string NumberingNote(SortView view)
    {
        // With no side packs, or the order known, there is nothing to explain.
        if (view.Packs.Count == 0 || view.PackOrderKnown)
            return string.Empty;

        var why = view.OrderSource switch
        {
            PackOrderSource.NotSeen =>
                "EvriTro hasn't seen your pack list since this character logged in (it was reloaded "
                + "after the login). Log out and back in once to fix it.",
            PackOrderSource.Mismatch =>
                "EvriTro's pack list is missing a pack you carry. Log out and back in once to fix it.",
            _ => "this EvriTro can't read the pack column's order (it needs plugin API 80)."
        };
        return "Pack numbers here go oldest pack first, not in your pack column's order: " + why +
               " Until then go by each pack's name and contents, or use Select in game.";
    }

    /// <summary>"in order", "N items to put in order" or that the order isn't known, after the lead; "" when ordering is off.</summary>
    internal static string OrderNote(SortView view, PackLine p, string lead)
    {
        // When ordering is off this returns an empty string. Callers test Length, and the main
        // pack line then ends after its capacity.
        if (!view.Ordering)
            return string.Empty;
        if (!p.OrderKnown)
            return lead + "order not known yet: not put in order";
        if (p.OutOfPlace == 0)
            return lead + "in order";
        return lead + (p.OutOfPlace == 1 ? "1 item to put in order" : $"{p.OutOfPlace} items to put in order");
    }

    private void DrawRule(UiWindow w, SortView view, List<SortRule> rules, SortRule r)
    {
        var id = "r" + r.Uid;
        w.Checkbox("", id + ".on", r.On, v => { r.On = v; _save(); });
        w.Tooltip(r.On ? "Rule on: click to turn it off" : "Rule off: click to turn it on");
        w.SameLine();
        var opened = ReferenceEquals(_selected, r);
        w.Selectable(Shown(SortRules.Describe(r)), id + ".row", opened, () => {
            // Clicking the open rule closes it. The draft is cleared so text typed for one rule
            // never lands in another.
            _selected = ReferenceEquals(_selected, r) ? null : r;
            _nameDraft = string.Empty;
        });
        w.Tooltip(opened ? "Click to close the editor" : "Click to change this rule");

        if (opened)
            DrawEditor(w, view, rules, r);
    }

    private void DrawEditor(UiWindow w, SortView view, List<SortRule> rules, SortRule r)
    {
        var id = "r" + r.Uid;
        w.Indent(EditorIndent);

        var shownClasses = SortRules.SortedClasses(r);
        if (shownClasses.Count > 0)
        {
            w.TextDisabled("Classes:");
            for (var i = 0; i < shownClasses.Count; i++)
            {
                // The first chip joins the "Classes:" label's line, and every ChipsPerLine-th chip
                // after it starts a new line. Seven chips go 3, 3, 1.
                if (i % ChipsPerLine != 0 || i == 0)
                    w.SameLine();
                var cls = shownClasses[i];
                var label = ObjectClasses.Label(cls);
                w.SmallButton(label + "  x", $"{id}.c{cls}", () => { r.RemoveClass(cls); _save(); });
                w.Tooltip("Take " + label + " out of this rule");
            }
        }

        var offered = new List<int>();
        // Row 0 is a prompt, so entries are offset by one against offered. The combo is always
        // drawn at 0, so it snaps back after each pick.
        var items = new List<string> { "Add a class..." };
        foreach (var c in ObjectClasses.Choices)
            if (!r.HasClass(c))
            {
                offered.Add(c);
                items.Add(ObjectClasses.Label(c));
            }

        if (offered.Count > 0 && r.Classes.Count < MaxClasses)
            w.Combo("Class", id + ".addclass", 0, items, v => {
                // The bounds check ignores the prompt row. Nothing is saved unless AddClass
                // accepted the class.
                if (v >= 1 && v <= offered.Count && r.AddClass(offered[v - 1]))
                    _save();
            });

        var shownNames = SortRules.SortedNames(r);
        if (shownNames.Count > 0)
        {
            w.TextDisabled("Names:");
            for (var i = 0; i < shownNames.Count; i++)
            {
                if (i % ChipsPerLine != 0 || i == 0)
                    w.SameLine();
                var name = shownNames[i];
                // The chip's label has "##" broken up so ImGui shows it. The tooltip can use the
                // raw name.
                w.SmallButton("\"" + Shown(name) + "\"  x", $"{id}.n{i}", () => { r.RemoveName(name); _save(); });
                w.Tooltip("Take \"" + name + "\" out of this rule");
            }
        }

        if (r.Names.Count < MaxNames)
        {
            // 64 is the input's buffer length. EnterReturnsTrue lets Enter add the draft as the
            // Add button does.
            w.InputText("Name has", id + ".draft", _nameDraft, 64, (text, enter) => {
                _nameDraft = text;
                if (enter)
                    AddDraft(r);
            }, EnterReturnsTrue);
            w.Tooltip(
                "Part of an item's name, any case: \"Opal\" takes every item with Opal in its name. Enter or Add puts it in the rule.");
            w.SameLine();
            w.SmallButton("Add", id + ".addname", () => AddDraft(r));
        }

        var shownPack = ShownPack(view, r);
        // The combo is zero-based and pack numbers start at 1, hence the -1 here and v + 1 back. A
        // rule on no carried pack falls back to its saved number, and PackChoices gets that number
        // as atLeast so the row exists.
        w.Combo("Pack", id + ".pack", Math.Max((shownPack > 0 ? shownPack : r.Pack) - 1, 0),
            PackChoices(view, r.Pack), v => { SetPack(r, view, v + 1); _save(); });
        w.Tooltip("Where this rule sends items. " + PackTooltip(view));

        w.SmallButton("Remove rule", id + ".remove", () => {
            rules.Remove(r);
            if (ReferenceEquals(_selected, r))
                _selected = null;
            _save();
        });
        w.Unindent(EditorIndent);
    }

    private void AddDraft(SortRule r)
    {
        if (r.AddName(_nameDraft))
            _save();

        // The draft is cleared whether or not AddName took the name.
        _nameDraft = string.Empty;
    }

    private void AddRule(List<SortRule> rules, SortView view, int number)
    {
        // At MaxRules the button does nothing.
        if (rules.Count >= MaxRules)
            return;

        var rule = new SortRule();
        // The pack is set before the rule is added, so it already remembers the pack's id and
        // note.
        SetPack(rule, view, number);
        rules.Add(rule);
        // The new rule opens in its editor straight away.
        _selected = rule;
        _nameDraft = string.Empty;
        _save();
    }

    /// <summary>
    /// Makes a pack's on rules one rule: the first keeps its settings, the rest give their classes
    /// and names to it and are removed. The first rule of the pack is the one that wins an item
    /// both name, so the order does not change what the rules do.
    /// </summary>
    private void MergeRules(List<SortRule> rules, List<SortRule> packRules)
    {
        SortRule? keep = null;
        foreach (var r in rules)
        {
            // This walks the saved rule list, not packRules, which DrawPack re-sorted for display.
            // The kept rule is the first in saved order, the one that wins shared entries in
            // Conflicts.
            if (!packRules.Contains(r) || !r.On || r.IsEmpty)
                continue;
            if (keep is null)
                keep = r;
            else
                keep.TakeEntriesOf(r);
        }

        if (keep is null)
            return;
        // Same test as the loop, so exactly the rules folded into keep are removed and keep is
        // spared by reference.
        rules.RemoveAll(r => !ReferenceEquals(r, keep) && packRules.Contains(r) && r.On && !r.IsEmpty);
        _selected = keep;
        _save();
    }

    /// <summary>A label's text with any "##" broken up, so all of it is shown.</summary>
    private static string Shown(string text)
    {
        return text.Replace("##", "# #"); // ## in a label is hidden by ImGui, so break it up
    }

    /// <summary>A pack's header: what it is and what sits in it, plus where it is and how to find it in the game.</summary>
    internal static string PackHeaderTooltip(SortView view, int number)
    {
        var pack = view.Packs[number - 1];
        var contents = $"Your {pack.Name}: {pack.Used} of {pack.Capacity} items ({pack.Summary}).";
        var place = view.PackOrderKnown
            ? $"It is the {Ordinal(number)} pack from the top of your inventory's pack column{SlotAside(pack, number)}."
            : "Its place in your inventory's pack column isn't known right now, so its number may not match the column.";
        return contents + " " + place +
               " Open it here and use Select in game to see it picked out in the game.\n\n" + PackTooltip(view);
    }

    /// <summary>When foci sit above the pack in the game's column, says which entry it is there; empty otherwise.</summary>
    private static string SlotAside(PackLine p, int number)
    {
        // A slot no further down than the pack's number means no foci sit above it. Pack 2 at
        // column slot 4 has 2 foci above and is the 4th entry there.
        if (p.ColumnSlot <= number)
            return string.Empty;
        var foci = p.ColumnSlot - number;
        return $" (the game's own inventory window also shows the {(foci == 1 ? "focus" : foci + " foci")} " +
               $"above it, so there it is the {Ordinal(p.ColumnSlot)} entry)";
    }

    /// <summary>
    /// Rules whose own pack isn't carried and that use this pack instead, one line each.
    /// </summary>
    internal static List<string> FallbackWarnings(SortView view, int number)
    {
        var notes = new List<string>();
        foreach (var p in view.Issues)
            if (p.UsedPack == number)
                notes.Add(SortRules.Describe(p.Rule) + ": " +
                          (p.Rule.PackNote.Length > 0 ? "its pack (" + p.Rule.PackNote + ")" : "its pack") +
                          " isn't carried, so this one is used");
        return notes;
    }

    /// <summary>
    /// Which of your carried packs each rule is shown under, and which ones have none: a rule's
    /// remembered pack may sit elsewhere than its saved slot or not be carried at all, and the
    /// panel must not drop it off every pack.
    /// </summary>
    internal static Dictionary<int, List<SortRule>> Group(IReadOnlyList<SortRule> rules, SortView view)
    {
        var map = new Dictionary<int, List<SortRule>>();
        foreach (var r in rules)
        {
            var pack = ShownPack(view, r);
            if (!map.TryGetValue(pack, out var list))
                map[pack] = list = new List<SortRule>();
            list.Add(r);
        }

        return map;
    }

    /// <summary>
    /// Each pack's warnings about classes and names its on rules share with an earlier rule for
    /// another pack, which wins them.
    /// </summary>
    internal static Dictionary<int, List<string>> Conflicts(IReadOnlyList<SortRule> rules, SortView view)
    {
        static string Where(int pack)
        {
            return pack > 0 ? "pack " + pack : "a pack you don't have";
        }

        var map = new Dictionary<int, List<string>>();
        var classOwner = new Dictionary<int, int>();
        // Names are matched in any case, so "opal" and "Opal" count as the same entry.
        var nameOwner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rules)
        {
            if (!r.On)
                continue;
            var shown = ShownPack(view, r);
            // The first rule that is on to list a class or name owns it. A later rule for a
            // different shown pack gets the warning under its own pack, and duplicates within one
            // pack are not warned.
            foreach (var c in r.Classes)
                if (!classOwner.TryGetValue(c, out var by))
                    classOwner[c] = shown;
                else if (by != shown)
                    Add(shown, ObjectClasses.Label(c) + ": also in a rule for " + Where(by) + ", which wins");

            foreach (var n in r.Names)
                if (!nameOwner.TryGetValue(n, out var by))
                    nameOwner[n] = shown;
                else if (by != shown)
                    Add(shown, "\"" + n + "\": also in a rule for " + Where(by) + ", which wins");
        }

        return map;

        void Add(int pack, string line)
        {
            if (!map.TryGetValue(pack, out var lines))
                map[pack] = lines = new List<string>();
            // Several rules can repeat the same clash, and this keeps one line for it.
            if (!lines.Contains(line))
                lines.Add(line);
        }
    }

    /// <summary>
    /// The pack number a rule is shown under: where its remembered pack is carried, else its saved
    /// number if that pack exists, else 0.
    /// </summary>
    internal static int ShownPack(SortView view, SortRule r)
    {
        // A PackId of 0 means no pack is remembered. Looking the id up first keeps the rule on its
        // own pack after the list is renumbered.
        if (r.PackId != 0)
            for (var i = 0; i < view.Packs.Count; i++)
                if (view.Packs[i].Id == r.PackId)
                    return i + 1;

        // The saved number is used only while that many packs are carried. Otherwise 0 puts the
        // rule in the NoPack group.
        return r.Pack >= 1 && r.Pack <= view.Packs.Count ? r.Pack : 0;
    }

    /// <summary>One line per answer of the rule's pack combo: carried packs first, then plain numbers.</summary>
    internal static List<string> PackChoices(SortView view, int atLeast)
    {
        // Rows are the larger of carried packs, SeedPackRows and the rule's saved number, capped
        // at MaxPacks. With 3 packs carried and a rule saved for pack 9 that is 9 rows, 4 to 9
        // marked "(none)"; with 40 packs carried it is 32.
        var shown = Math.Min(Math.Max(Math.Max(view.Packs.Count, SeedPackRows), atLeast), MaxPacks);
        var items = new List<string>(shown);
        for (var n = 1; n <= shown; n++)
            items.Add(n <= view.Packs.Count ? $"Pack {n}: {view.Packs[n - 1].Label}" : $"Pack {n} (none)");
        return items;
    }

    /// <summary>Parks the rule on the chosen pack, so renumbering the pack list later doesn't move it.</summary>
    internal static void SetPack(SortRule rule, SortView view, int number)
    {
        // Numbers past the carried packs keep only the number, with no id or note. ShownPack then
        // groups such a rule by number, and so does SamePackOf.
        rule.Pack = Math.Clamp(number, 1, MaxPacks);
        if (rule.Pack <= view.Packs.Count)
        {
            var p = view.Packs[rule.Pack - 1];
            rule.PackId = p.Id;
            rule.PackNote = p.Note;
        }
        else
        {
            rule.PackId = 0;
            rule.PackNote = string.Empty;
        }
    }

    /// <summary>Rules for packs you no longer have, with their remember-note, so they can be fixed.</summary>
    private void DrawMissing(UiWindow w, SortView view, List<SortRule> rules, List<SortRule> missing, List<string>? conflicts)
    {
        w.PushStyleColor(ColText, UiColors.Amber);
        var open = w.CollapsingHeader($"Rules for packs you don't have ({missing.Count})", "missing", true);
        w.PopStyleColor();
        if (!open)
            return;

        w.Indent(RowIndent);
        w.TextWrapped(
            "Their items stay where they are. Pick one of your packs in a rule's editor, or remove the rule.");
        foreach (var note in conflicts ?? new List<string>())
            w.TextColored(UiColors.Amber, note);
        var shown = new List<List<SortRule>>();
        foreach (var r in missing)
        {
            // Missing rules with the same remembered pack share one heading. Rules without an id
            // share one by saved number.
            var group = shown.Find(g => SamePackOf(g[0], r));
            if (group is null)
                shown.Add(group = new List<SortRule>());
            group.Add(r);
        }

        foreach (var group in shown)
        {
            var pack = group[0];
            w.TextColored(UiColors.Amber,
                pack.PackNote.Length > 0 ? "A pack you don't have (it was " + pack.PackNote + "):" : $"Pack {pack.Pack}, which you don't have:");
            group.Sort(SortRules.CompareForList);
            foreach (var r in group)
                DrawRule(w, view, rules, r);
        }

        w.Unindent(RowIndent);
    }

    private static bool SamePackOf(SortRule a, SortRule b)
    {
        // A rule with an id and one without never match, because their ids differ.
        if (a.PackId == 0 && b.PackId == 0)
            return a.Pack == b.Pack;
        return a.PackId == b.PackId;
    }
}

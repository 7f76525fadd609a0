using System.Text;
using EvriTro.Plugin.LordeMex.Items;
using EvriTro.Plugin.LordeMex.Model;
using EvriTro.Plugin.LordeMex.Ui;

namespace EvriTro.Plugin.LordeMex.Views;

/// <summary>The "Edit slots" section: pick a slot, give it an item from the pack or the game,
/// choose what pressing it does, and bind a key.</summary>
internal sealed class SlotEditor
{
    private const float RowIcon = 22f;
    private const int PackRows = 40;

    private readonly DefSession _s;
    private bool _picking;
    private int _selected = 1;
    private string _packSearch = string.Empty;
    private string _keyDraft = string.Empty;
    private string _note = string.Empty;

    public SlotEditor(DefSession session)
    {
        _s = session;
    }

    /// <summary>The slot the section has open. The overlay follows it, so the HUD governs a slot
    /// the moment you start setting it up rather than after saving.</summary>
    public int SelectedSlot => _selected;

    /// <summary>True while the Pick-from-pack switch is on. The overlay keeps the slot table visible
    /// while it is, or there is nothing to pick from.</summary>
    public bool Picking => _picking;

    /// <summary>The outcome of the last set, clear, bind or rename, for the line under the buttons.
    /// Empty when there is nothing to say.</summary>
    public string Note => _note;

    public void Select(int number)
    {
        _selected = Math.Clamp(number, 1, 42);
        _picking = false;
        _keyDraft = string.Empty;
        _note = string.Empty;
    }

    private void Say(string text)
    {
        _note = text;
        _s.SetStatus(text);
    }

    public void Draw(UiWindow w, IReadOnlyList<CarriedItem> items)
    {
        DefSettings settings = _s.Settings;
        if (_selected > settings.SlotCount)
        {
            _selected = settings.SlotCount;
        }

        bool icons = settings.ShowIcons && _s.IconsAvailable;
        w.TextDisabled("Pick a slot, then set it from the item selected in the game or from your pack.");

        w.BeginChild("slotlist", 0f, Math.Min(settings.SlotCount, 6) * 28f + 8f, border: true);
        for (int number = 1; number <= settings.SlotCount; number++)
        {
            DefSlot slot = _s.Data.Slots[number - 1];
            int n = number;
            string? key = _s.KeyOfSlot(number);

            // "{num}.  {name}" followed by "   [{key}]" when the slot has a key.
            string name = slot.Empty ? "(empty)" : slot.Label;
            string left = $"{number}.  {name}";

            // The actual item, not your memory of it, so the icon is the one pressing the slot uses.
            // An empty slot has none and keeps its place.
            if (icons)
            {
                if (slot.IsSpell)
                {
                    w.Image(UiImage.Spell, slot.SpellId, RowIcon, RowIcon);
                }
                else if (slot.Item != null && ItemMatcher.Find(slot.Item, items, out _) is { } here)
                {
                    w.Image(UiImage.Item, here.Id, RowIcon, RowIcon);
                }
                else if (slot.Item != null && slot.Item.Icon != 0)
                {
                    w.Image(UiImage.Texture, slot.Item.Icon, RowIcon, RowIcon, UiFormat.Rgb(255, 255, 255, 90));
                }
                else
                {
                    w.Dummy(RowIcon, RowIcon);
                }
                w.SameLine();
            }

            w.Selectable(
                left + (key != null ? "   [" + key + "]" : string.Empty),
                $"row{number}",
                _selected == number,
                () => Select(n),
                iconWidth: icons ? RowIcon : 0f);
        }

        w.EndChild();

        DrawSlot(w, items);
    }

    /// <summary>The settings of the slot under the cursor: its item, what pressing it does, its key.</summary>
    private void DrawSlot(UiWindow w, IReadOnlyList<CarriedItem> items)
    {
        int n = _selected;
        DefSlot slot = _s.Data.Slots[n - 1];

        w.TextColored(UiColors.Gold, $"Slot {n}: {(slot.Empty ? "(empty)" : slot.Label)}");
        w.Button("Set from selected", "ed.set", () => Say(_s.SetFromSelected(n)));
        w.Tooltip("Select an item in the game (click it in your pack), then press this: it goes in this slot.");
        w.SameLine();
        w.ToggleButton("Pick from pack", "ed.pick", _picking, () =>
        {
            _picking = !_picking;
            _packSearch = string.Empty;
        });
        w.Tooltip("Choose from a list of what you carry.");
        w.SameLine();
        w.Button("Clear", "ed.clear", () => Say(_s.ClearSlot(n)));
        w.SmallButton("Move up", "ed.up", () => { if (_s.SwapSlots(n, n - 1)) _selected = n - 1; });
        w.SameLine();
        w.SmallButton("Move down", "ed.down", () => { if (_s.SwapSlots(n, n + 1)) _selected = n + 1; });

        uint selected = _s.SelectedId();
        CarriedItem? selectedItem = selected == 0 ? null : _s.FindById(selected);
        w.TextDisabled("Selected in the game: " + (selected == 0 ? "nothing" : selectedItem != null ? selectedItem.FullName : "(not in your pack)"));

        if (_note.Length > 0)
        {
            w.TextWrapped(_note);
        }

        if (_picking)
        {
            DrawPackPicker(w, items, n);
        }

        if (slot.IsSpell)
        {
            SpellInfo? spell = SpellTable.TryGet(slot.SpellId, out SpellInfo info) ? info : null;
            w.TextDisabled($"A spell: pressing the slot has it {SpellTargeting.Describe(spell)} (Magic mode first). /rdef spell {n} <name> puts another in.");
            DrawKey(w, n, slot);
            return;
        }

        if (slot.Item == null)
        {
            return;
        }

        int mode = (int)slot.Mode;
        w.Combo("Pressing it", "ed.mode", mode, UseModes.Labels, i => _s.SetSlotMode(n, (UseMode)Math.Clamp(i, 0, 4)));

        // What this slot's mode does to this item, said out loud under the combo.
        SlotStatus status = ItemMatcher.Status(slot.Item, items);
        if (status.Item != null)
        {
            ItemKind kind = ItemKinds.Classify(status.Item);
            UseAction action = UseModes.ActionFor(slot.Mode, kind);
            w.TextDisabled($"It is {Describe(kind)}: pressing the slot has it {UseModes.Describe(action)}.");
        }
        else
        {
            w.TextColored(SlotText.Missing, "Not in your pack right now. The slot keeps the name and fills itself when you carry another.");
        }

        DrawKey(w, n, slot);
    }

    private void DrawKey(UiWindow w, int n, DefSlot slot)
    {
        string? key = _s.KeyOfSlot(n);
        w.Text("Key: " + (key ?? "none"));
        w.InputText("Key to bind", "ed.key", _keyDraft, 24, v => _keyDraft = v, 32u);
        w.Tooltip("A key with Ctrl, Alt or Shift if you like: F9, Ctrl+1, Alt+Shift+Num3.");
        w.Button("Bind to this slot", "ed.bind", () => Say(_s.BindKey(n, _keyDraft)));
        w.Tooltip($"Runs {DefCommandParser.UseCommand(n)}. If you move or re-set the slot, the key follows the slot.");
        w.SameLine();
        w.Button("Bind to this item", "ed.bindname", () => Say(_s.BindKey(n, _keyDraft, byName: true)));
        w.Tooltip("Runs /rdef use <the item's name>, whichever slot (or none) holds it. Works for every character on this PC.");
        w.SameLine();
        w.Button("Unbind", "ed.unbind", () => Say(_s.UnbindKey(n)));

        w.TextDisabled("Any item can be bound by name from Settings > Hotkeys too: /rdef use <name>.");
    }

    /// <summary>Your pack as a list, so a slot can be set without selecting the item in the world.
    /// Each row carries the item's icon, the same one the slot bar shows for it.</summary>
    private void DrawPackPicker(UiWindow w, IReadOnlyList<CarriedItem> items, int n)
    {
        bool icons = _s.Settings.ShowIcons && _s.IconsAvailable;
        w.InputText("Search your pack", "ed.packsearch", _packSearch, 48, v => _packSearch = v, 0u);
        List<PackChoice> picks = PackList.Build(items, _packSearch, PackRows, out int matching);

        w.BeginChild("packlist", 0f, 150f, border: true);
        foreach (PackChoice pick in picks)
        {
            CarriedItem item = pick.Item;

            if (icons)
            {
                w.Image(UiImage.Item, item.Id, RowIcon, RowIcon);
                w.SameLine();
            }

            string label = item.FullName + (pick.Count > 1 ? $"  x{pick.Count}" : string.Empty);
            w.Selectable(label, "pk" + item.Id, false, () =>
            {
                Say(_s.SetSlot(n, item));
                _picking = false;
            }, iconWidth: icons ? RowIcon : 0f);
        }

        if (picks.Count == 0)
        {
            w.TextDisabled("Nothing matches.");
        }

        if (matching > picks.Count)
        {
            w.TextDisabled($"{matching - picks.Count} more - type to narrow the list.");
        }

        w.EndChild();
    }

    private static string Describe(ItemKind k) => k switch
    {
        ItemKind.Kit => "a healing or stamina kit",
        ItemKind.Melee => "a melee weapon",
        ItemKind.Missile => "a missile weapon",
        ItemKind.WarWand => "a war magic wand",
        ItemKind.VoidWand => "a void magic wand",
        ItemKind.Shield => "a shield",
        ItemKind.Armor => "armor or clothing",
        ItemKind.Jewelry => "jewelry",
        ItemKind.Ammo => "ammunition",
        _ => "an item",
    };
}

/// <summary>What a slot shows: its icon (one the cell draws), the use count, and what pressing it does.</summary>
internal static class SlotText
{
    /// <summary>Red, for an item that is not in the pack, so a slot that cannot act reads as such
    /// rather than as merely empty.</summary>
    public static readonly uint Missing = UiFormat.Rgb(225, 95, 95);

    /// <summary>Green, for a weapon that is wielded: the strip is telling you the hand is full.</summary>
    public static readonly uint InHand = UiFormat.Rgb(110, 210, 110);

    public static readonly uint Plain = UiFormat.Rgb(220, 220, 220);

    public static readonly uint KeyColor = UiFormat.Rgb(150, 185, 235);

    public static readonly uint Waiting = UiFormat.Rgb(255, 191, 64);

    /// <summary>What the slot says about its count: the uses left on a kit or a wand, an x for
    /// carried copies, whether the item is in hand or worn. Empty when there is nothing to add.</summary>
    public static string Count(SlotStatus s, out uint color)
    {
        color = Plain;
        if (s.Item == null)
        {
            color = Missing;
            return "none";
        }

        CarriedItem item = s.Item;
        if (item.Wielded)
        {
            color = InHand;
            return ItemKinds.IsWeapon(ItemKinds.Classify(item)) ? "in hand" : "worn";
        }

        if (item.MaxUses > 0)
        {
            return s.Uses.ToString();
        }

        if (item.MaxStack > 1 || s.Count > 1)
        {
            return "x" + s.Count;
        }

        return string.Empty;
    }

    /// <summary>The key written small: <c>Ctrl+1</c> as <c>C+1</c>, with any " (off)" mark dropped.</summary>
    public static string ShortKey(string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // A released shortcut is kept as the slot remembers it, marked off; the mark is dropped here.
        string styled = key.EndsWith(" (off)", StringComparison.Ordinal) ? key[..^" (off)".Length] : key;
        return styled.Replace("Ctrl+", "C+").Replace("Alt+", "A+").Replace("Shift+", "S+");
    }

    /// <summary>Up to four capitals from the item's name, for a slot with no icon to stand for it.</summary>
    public static string Abbreviation(string name, int max = 4)
    {
        StringBuilder abbr = new();
        foreach (string word in (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (word.Length > 0 && char.IsLetterOrDigit(word[0]))
            {
                abbr.Append(char.ToUpperInvariant(word[0]));
                if (abbr.Length >= max)
                {
                    break;
                }
            }
        }

        return abbr.Length > 0 ? abbr.ToString() : "?";
    }

    public static string Tooltip(int number, ItemRef? item, SlotStatus s, UseMode mode, string? key)
    {
        if (item == null)
        {
            return $"Slot {number}: empty. Click to set it up.";
        }

        StringBuilder tip = new();
        tip.Append("Slot ").Append(number).Append(": ").Append(s.Item?.FullName ?? item.FullName);
        if (s.Item == null)
        {
            tip.Append("\nNot in your pack - nothing to use. It comes back by itself when you carry one of the same name.");
        }
        else
        {
            ItemKind kind = ItemKinds.Classify(s.Item);
            UseAction action = UseModes.ActionFor(mode, kind);
            tip.Append("\nClick or press the key: ").Append(UseModes.Describe(action).Replace("used", "use it", StringComparison.Ordinal).Replace("wielded", "wield it", StringComparison.Ordinal));
            if (s.Item.MaxUses > 0)
            {
                tip.Append("\n").Append(s.Uses).Append(" uses left");
            }

            if (s.Count > 1 || s.Item.MaxStack > 1)
            {
                tip.Append(s.Item.MaxUses > 0 ? ", " : "\n").Append(s.Count).Append(" carried");
            }

            if (s.Item.Wielded)
            {
                tip.Append("\nIn your hands now.");
            }
        }

        tip.Append(key != null ? "\nKey: " + key : "\nNo key yet (Edit slots).");
        return tip.ToString();
    }
}

/*
 * Turns the words typed after /rdef into a DefCommand. The first word is matched against the Words
 * table regardless of case, and each verb then checks its own arguments. A failure becomes a
 * DefVerb.Error command that carries the word's usage line. The same table feeds the help list, so
 * a word added there is both parsed and listed.
 */
using System.Globalization;

namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>The typed words after /rdef, made into a <see cref="DefCommand"/>.</summary>
internal static class DefCommandParser
{
    public const string Root = "rdef";

    /// <summary>The words that are answered, with their usage.</summary>
    public static readonly (string Word, DefVerb Verb, string Usage)[] Words =
    {
        ("use", DefVerb.Use, "/rdef use <n|name> — use slot n, or the item of that name"),
        ("set", DefVerb.Set, "/rdef set <n> — put the item selected in the game in slot n"),
        ("clear", DefVerb.Clear, "/rdef clear <n> — empty slot n"),
        ("slots", DefVerb.Slots, "/rdef slots <n> — how many slots the bar has (1-24)"),
        ("spell", DefVerb.Spell, "/rdef spell <n> <name> — put a spell in slot n"),
        ("bind", DefVerb.Bind, "/rdef bind <n> <key> — a key that uses slot n"),
        ("unbind", DefVerb.Unbind, "/rdef unbind <n> — take slot n's key away"),
        ("settings", DefVerb.Settings, "/rdef settings — show or hide the settings (the slot editor)"),
        ("qty", DefVerb.Quantity, "/rdef qty <number|max|half> — the quantity split, give and buy use"),
        ("split", DefVerb.Split, "/rdef split [amount] [pack] — split the selected stack into a pack"),
        ("give", DefVerb.Give, "/rdef give [amount] — give of the selected stack to the last one you selected"),
        ("buy", DefVerb.Buy, "/rdef buy [amount] [item name] — buy from the open vendor"),
        ("daynight", DefVerb.DayNight, "/rdef daynight — show or hide the Day/Night chip"),
        ("corpses", DefVerb.Corpses, "/rdef corpses — show or hide the Corpses window"),
        ("help", DefVerb.Help, "/rdef help — this list"),
    };

    public static DefCommand Parse(string? rest)
    {
        // Splits on spaces and drops empty pieces, so "  use   3 " gives ["use", "3"]. Null or
        // blank input turns into Help.
        var words = (rest ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return new DefCommand(DefVerb.Help);
        foreach (var (word, verb, usage) in Words)
        {
            if (!word.Equals(words[0], StringComparison.OrdinalIgnoreCase)) continue;
            var args = words[1..];
            // Built for each matched word so that every refusal quotes that word's own usage.
            var refused = new DefCommand(DefVerb.Error, Error: "usage: " + usage);
            switch (verb)
            {
                case DefVerb.Use:
                    if (args.Length == 0) return refused;
                    // A lone slot number gives the slot; anything else is joined back as a name.
                    // For example, "use 3 potion" gives Text "3 potion", and "use 0" gives Text
                    // "0" because TrySlot refuses 0.
                    return args.Length == 1 && TrySlot(args[0], out int use)
                        ? new DefCommand(verb, use)
                        : new DefCommand(verb, Text: string.Join(' ', args));
                case DefVerb.Set or DefVerb.Clear or DefVerb.Unbind or DefVerb.Slots:
                    // These verbs take exactly one slot number; the upper bound is checked later
                    // against the bar's slot count.
                    return args.Length == 1 && TrySlot(args[0], out int n) ? new DefCommand(verb, n) : refused;
                case DefVerb.Spell or DefVerb.Bind:
                    // "spell 4 Heal Self" gives Slot 4 and Text "Heal Self"; fewer than two words
                    // is refused.
                    return args.Length >= 2 && TrySlot(args[0], out int slot)
                        ? new DefCommand(verb, slot, string.Join(' ', args[1..]))
                        : refused;
                case DefVerb.Quantity:
                    // A bare "qty" gives a Quantity command with no Amount.
                    if (args.Length == 0) return new DefCommand(verb);
                    return args.Length == 1 && TryAmount(args[0], out var amount) ? new DefCommand(verb, Amount: amount) : refused;
                // "split half pack 2" gives Amount Half and Text "pack 2", while "split pack 2"
                // gives no Amount and Text "pack 2". Give accepts only an amount, so "give 10 bob"
                // is refused.
                case DefVerb.Split or DefVerb.Buy or DefVerb.Give:
                    // An amount first when the first word is one; the rest is the pack or the item.
                    QtyAmount? given = args.Length > 0 && TryAmount(args[0], out var a) ? a : null;
                    var text = string.Join(' ', given == null ? args : args[1..]);
                    return verb == DefVerb.Give && text.Length > 0 ? refused : new DefCommand(verb, Text: text, Amount: given);
                default:
                    // The remaining verbs (settings, daynight, corpses, help) take no arguments.
                    return args.Length == 0
                        ? new DefCommand(verb)
                        : new DefCommand(DefVerb.Error, Error: $"'{word}' takes nothing more; usage: {usage}");
            }
        }
        return new DefCommand(DefVerb.Error, Error: $"unknown word '{words[0]}' — /rdef help");
    }

    /// <summary>
    /// NumberStyles.None allows digits only, with no sign, spaces or separators, and 0 is refused.
    /// </summary>
    private static bool TrySlot(string word, out int n) => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 1;

    /// <summary>A number (commas allowed), max or half.</summary>
    public static bool TryAmount(string word, out QtyAmount amount)
    {
        amount = QtyAmount.Of(0);
        // AllowThousands turns "1,000" into 1000. "0" is refused, and "-5" does not parse because
        // leading signs are not allowed.
        if (word.Equals("max", StringComparison.OrdinalIgnoreCase)) amount = new QtyAmount(QtyAmount.Keyword.Max, 0);
        else if (word.Equals("half", StringComparison.OrdinalIgnoreCase)) amount = new QtyAmount(QtyAmount.Keyword.Half, 0);
        else if (int.TryParse(word, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out int n) && n >= 1) amount = QtyAmount.Of(n);
        else return false;
        return true;
    }

    /// <summary>The command that uses slot <paramref name="n"/>.</summary>
    public static string UseCommand(int n) => $"/{Root} use {n}";
}

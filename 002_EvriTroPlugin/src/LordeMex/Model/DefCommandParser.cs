namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>The typed words after /rdef, made into a <see cref="DefCommand"/>.</summary>
internal static class DefCommandParser
{
    public const string Root = "rdef";

    /// <summary>The words that are answered, with their usage.</summary>
    public static readonly (string Word, DefVerb Verb, string Usage)[] Words =
    {
        ("daynight", DefVerb.DayNight, "/rdef daynight — show or hide the Day/Night chip"),
        ("corpses", DefVerb.Corpses, "/rdef corpses — show or hide the Corpses window"),
        ("help", DefVerb.Help, "/rdef help — this list"),
    };

    public static DefCommand Parse(string? rest)
    {
        var words = (rest ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return new DefCommand(DefVerb.Help);
        foreach (var (word, verb, usage) in Words)
        {
            if (!word.Equals(words[0], StringComparison.OrdinalIgnoreCase)) continue;
            return words.Length == 1
                ? new DefCommand(verb)
                : new DefCommand(DefVerb.Error, Error: $"'{word}' takes nothing more; usage: {usage}");
        }
        return new DefCommand(DefVerb.Error, Error: $"unknown word '{words[0]}' — /rdef help");
    }

    /// <summary>The command that uses slot <paramref name="n"/>.</summary>
    public static string UseCommand(int n) => $"/{Root} use {n}";
}

using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>A spell: its id, name, and whether it is cast on oneself.</summary>
internal readonly record struct SpellInfo(uint Id, string Name, bool Self);

/// <summary>The spells the character knows, from the client's own spell table.</summary>
internal static class SpellTable
{
    /// <summary>The host the table is read from; set while the plug-in runs.</summary>
    public static EvriTroHost? Host;

    public static bool TryGet(uint id, out SpellInfo info)
    {
        var spell = Host?.KnownSpells().FirstOrDefault(s => s.Id == id);
        info = spell == null ? default : new SpellInfo(spell.Id, spell.Name, spell.Self);
        return spell != null;
    }

    /// <summary>By name: the whole name first, then the first that starts with it.</summary>
    public static bool TryFind(string name, out SpellInfo info)
    {
        var spells = Host?.KnownSpells() ?? Array.Empty<WorldSpell>();
        var spell = spells.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? spells.FirstOrDefault(s => s.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        info = spell == null ? default : new SpellInfo(spell.Id, spell.Name, spell.Self);
        return spell != null;
    }
}

/// <summary>Where a slot's spell goes.</summary>
internal static class SpellTargeting
{
    public static CastAt For(SpellInfo? spell) => spell is not { } s ? CastAt.Refused : s.Self ? CastAt.Yourself : CastAt.Selection;

    public static string Describe(SpellInfo? spell) => For(spell) switch
    {
        CastAt.Yourself => "cast on yourself",
        CastAt.Selection => "cast on what you have selected",
        _ => "refused (a spell you don't know)",
    };
}

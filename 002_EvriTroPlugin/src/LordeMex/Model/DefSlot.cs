using EvriTro.Plugin.LordeMex.Items;
using System.Text.Json.Serialization;

namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>One shortcut slot: an item (found by name) or a spell, and what pressing it does.</summary>
internal sealed class DefSlot
{
    public ItemRef? Item;
    public bool IsSpell;
    public uint SpellId;
    public UseMode Mode;

    public bool Empty => !IsSpell && Item == null;

    public string Label => IsSpell
        ? SpellTable.TryGet(SpellId, out var spell) ? spell.Name : $"spell {SpellId}"
        : Item?.FullName ?? "";
}

/// <summary>The bar's settings.</summary>
internal sealed class DefSettings
{
    public int SlotCount = ExtraBar.DefaultSlots;
    public bool ShowIcons = true;
}

/// <summary>The bar's slots, and the keys bound to commands.</summary>
internal sealed class DefData
{
    public List<DefSlot> Slots = ExtraBar.NewSlots();
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]   // a loaded file keeps the keys' comparer
    public Dictionary<string, string> Keys = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>What a slot's <see cref="UseMode"/> does to an item of a kind.</summary>
internal static class UseModes
{
    public static readonly IReadOnlyList<string> Labels =
        new[] { "As its kind says", "Use", "Use on yourself", "Use on the selection", "Equip" };

    public static UseAction ActionFor(UseMode mode, ItemKind kind) => mode switch
    {
        UseMode.Use => UseAction.Use,
        UseMode.OnSelf => UseAction.UseOnSelf,
        UseMode.OnSelected => UseAction.UseOnSelected,
        UseMode.Equip => UseAction.Equip,
        _ => ItemKinds.DefaultAction(kind),
    };

    public static string Describe(UseAction action) => action switch
    {
        UseAction.UseOnSelf => "used on yourself",
        UseAction.UseOnSelected => "used on what you have selected",
        UseAction.Equip => "wielded",
        _ => "used",
    };
}

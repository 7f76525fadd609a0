using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Items;

/// <summary>One item the character carries, as the host reports it.</summary>
internal sealed class CarriedItem
{
    public uint Id;
    public string Name = "";
    public string FullName = "";
    public uint ItemType;
    public int ValidLocations;
    public uint Bitfield;
    public int CombatUse;
    public int DamageType;
    public int UiEffects;
    public int MaxStack;
    public int MaxUses;
    public bool Wielded;
    /// <summary>How many are in this stack (1 for a single item), and the uses left.</summary>
    public int Stack = 1;
    public int Uses;

    // The game's int property keys.
    private const uint KeyItemType = 1, KeyValidLocations = 9, KeyUiEffects = 18, KeyDamageType = 45,
        KeyCombatUse = 51, KeyMaxUses = 91, KeyUses = 92;

    public static CarriedItem? Read(EvriTroHost host, uint id)
    {
        if (!host.TryGetObjectName(id, out var name)) return null;
        int P(uint key) => host.TryGetObjectIntProperty(id, key, out int v) ? v : 0;
        host.TryGetObjectOwnershipInfo(id, out _, out uint wielder, out _);
        host.TryGetObjectBitfield(id, out uint bitfield);
        return new CarriedItem
        {
            Id = id, Name = name, FullName = name, ItemType = (uint)P(KeyItemType), ValidLocations = P(KeyValidLocations),
            Bitfield = bitfield, CombatUse = P(KeyCombatUse), DamageType = P(KeyDamageType), UiEffects = P(KeyUiEffects),
            MaxStack = P(EvriTroHost.MaxStackSize), MaxUses = P(KeyMaxUses), Wielded = wielder != 0,
            Stack = Math.Max(1, P(EvriTroHost.StackSize)), Uses = P(KeyUses),
        };
    }

    /// <summary>Everything the player carries and wields, side packs' contents included (not the packs).</summary>
    public static List<CarriedItem> All(EvriTroHost host)
    {
        var items = new List<CarriedItem>();
        uint player = host.GetPlayerId();
        if (player == 0) return items;
        foreach (uint id in Contents(host, player))
        {
            if (host.TryGetObjectIntProperty(id, EvriTroHost.ItemsCapacity, out int cap) && cap > 0)
                items.AddRange(Contents(host, id).Select(i => Read(host, i)).OfType<CarriedItem>());
            else if (Read(host, id) is { } item)
                items.Add(item);
        }
        return items;
    }

    private static uint[] Contents(EvriTroHost host, uint container)
    {
        var buffer = new uint[256];
        return buffer[..Math.Min(host.GetContainerContents(container, buffer), buffer.Length)];
    }
}

/// <summary>A slot's memory of its item: the name it finds it by, and its icon.</summary>
internal sealed class ItemRef
{
    public string FullName = "";
    public uint Icon;
}

/// <summary>A slot's item as carried now: the first match, its uses left and how many are carried.</summary>
internal readonly record struct SlotStatus(CarriedItem? Item, int Uses, int Count);

/// <summary>One line of the pack picker: an item, and how many of its name are carried.</summary>
internal readonly record struct PackChoice(CarriedItem Item, int Count);

/// <summary>Finds a slot's item among the carried ones, by name.</summary>
internal static class ItemMatcher
{
    public static CarriedItem? Find(ItemRef item, IReadOnlyList<CarriedItem> items, out int count)
    {
        var matches = items.Where(i => i.FullName.Equals(item.FullName, StringComparison.OrdinalIgnoreCase)).ToList();
        count = matches.Sum(i => i.Stack);
        return matches.FirstOrDefault();
    }

    public static SlotStatus Status(ItemRef item, IReadOnlyList<CarriedItem> items)
    {
        var found = Find(item, items, out int count);
        return new SlotStatus(found, found?.Uses ?? 0, count);
    }
}

/// <summary>The pack as a list: one row a name, filtered by a search.</summary>
internal static class PackList
{
    public static List<PackChoice> Build(IReadOnlyList<CarriedItem> items, string search, int maxRows, out int matching)
    {
        var rows = items.Where(i => search.Length == 0 || i.FullName.Contains(search, StringComparison.OrdinalIgnoreCase))
            .GroupBy(i => i.FullName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PackChoice(g.First(), g.Sum(i => i.Stack)))
            .ToList();
        matching = rows.Count;
        return rows.Take(maxRows).ToList();
    }
}

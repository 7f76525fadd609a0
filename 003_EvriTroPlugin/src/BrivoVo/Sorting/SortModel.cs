namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>The object classes a rule can name, by number, with their labels.</summary>
internal static class ObjectClasses
{
    public const int Unknown = 0, Weapon = 1, Armor = 2, Clothing = 3, Jewelry = 4, Npc = 5, Food = 6, Gold = 7,
        Misc = 8, Ranged = 9, Container = 10, Gem = 11, SpellComponent = 12, Key = 13, Portal = 14,
        PromissoryNote = 15, ManaStone = 16, CookingMaterial = 18, DyeMaterial = 19, Material = 20,
        AlchemyDyes = 22, Gelcubes = 23, LifeStone = 28, Healing = 29, Lockpick = 30, Combat = 31, Book = 33,
        Foci = 38, TinkeringMaterial = 39, TinkeringTool = 40, Salvage = 41, Scroll = 42;

    private static readonly Dictionary<int, string> Labels = new()
    {
        [Unknown] = "Unknown", [Weapon] = "Melee Weapon", [Armor] = "Armor", [Clothing] = "Clothing",
        [Jewelry] = "Jewelry", [Npc] = "Creature", [Food] = "Food", [Gold] = "Money", [Misc] = "Misc",
        [Ranged] = "Missile Weapon", [Container] = "Container", [Gem] = "Gem", [SpellComponent] = "Spell Component",
        [Key] = "Key", [Portal] = "Portal", [PromissoryNote] = "Promissory Note", [ManaStone] = "Mana Stone",
        [CookingMaterial] = "Cooking Material", [DyeMaterial] = "Alchemy Material", [Material] = "Fletching Material",
        [AlchemyDyes] = "Alchemy Intermediate", [Gelcubes] = "Fletching Intermediate", [LifeStone] = "Life Stone",
        [Healing] = "Healing Kit", [Lockpick] = "Lockpick", [Combat] = "Caster", [Book] = "Book", [Foci] = "Foci",
        [TinkeringMaterial] = "Tinkering Material", [TinkeringTool] = "Tinkering Tool", [Salvage] = "Service",
        [Scroll] = "Scroll",
    };

    public static string Label(int cls) => Labels.TryGetValue(cls, out var label) ? label : $"Class {cls}";

    /// <summary>The classes a rule may take: all but Unknown and creatures.</summary>
    public static IEnumerable<int> Choices => Labels.Keys.Where(c => c is not (Unknown or Npc)).OrderBy(Label);
}

internal sealed class SortItem
{
    public uint Id;
    public string Name = "";
    public int ObjectClass;
    public uint Wcid;
    public int Stack = 1;
    public int MaxStack = 1;
}

/// <summary>A container slot of the pack column: a side pack, or a focus (capacity 0); -1 unreadable.</summary>
internal sealed class SortSlot
{
    public SortSlot(uint id, int capacity)
    {
        Id = id;
        Capacity = capacity;
    }

    public uint Id { get; }
    public int Capacity { get; }
    public bool IsPack => Capacity != 0;
}

internal sealed class SortPack
{
    public uint Id;
    public int Capacity;
    public string Name = "";
    public List<SortItem> Items = new();
    /// <summary>Whether the items are in the container's own slot order.</summary>
    public bool OrderKnown;

    /// <summary>Puts the items in the order given; any the order lacks go last.</summary>
    public void ApplyOrder(uint[] order, int count)
    {
        var at = new Dictionary<uint, int>();
        for (int i = 0; i < count && i < order.Length; i++) at.TryAdd(order[i], i);
        Items = Items.OrderBy(it => at.TryGetValue(it.Id, out int i) ? i : int.MaxValue).ToList();
        OrderKnown = true;
    }

    /// <summary>What it holds, most first: "12 Mana Scarab, Opal and 3 more".</summary>
    public string Summary(int maxNames)
    {
        if (Items.Count == 0) return "empty";
        var kinds = Items.GroupBy(i => i.Name).OrderByDescending(g => g.Sum(i => i.Stack)).ThenBy(g => g.Key).ToList();
        var shown = kinds.Take(maxNames).Select(g => g.Sum(i => i.Stack) is > 1 and var n ? $"{n} {g.Key}" : g.Key);
        return string.Join(", ", shown) + (kinds.Count > maxNames ? $" and {kinds.Count - maxNames} more" : "");
    }
}

internal sealed class SortInventory
{
    public SortPack Main { get; } = new();
    public List<SortSlot> Slots { get; } = new();
    public List<SortPack> Packs { get; } = new();
    public PackOrderSource OrderSource { get; set; } = PackOrderSource.NoEngine;
    /// <summary>Entries in the pack column, foci included, and how many packs it lacks.</summary>
    public int ColumnEntries { get; private set; }
    public int MissingFromColumn { get; private set; }

    /// <summary>Numbers the packs by the pack column when it holds every pack; else by object id.</summary>
    public void ApplyPackOrder(uint[] order, int count)
    {
        ColumnEntries = count;
        var at = new Dictionary<uint, int>();
        for (int i = 0; i < count && i < order.Length; i++) at.TryAdd(order[i], i);
        MissingFromColumn = Packs.Count(p => !at.ContainsKey(p.Id));
        OrderSource = MissingFromColumn == 0 ? PackOrderSource.Known : PackOrderSource.Mismatch;
        if (OrderSource == PackOrderSource.Known) Packs.Sort((a, b) => at[a.Id].CompareTo(at[b.Id]));
        else Packs.Sort((a, b) => a.Id.CompareTo(b.Id));
    }

    /// <summary>The 1-based side-pack number of a pack id; 0 for none (and for id 0).</summary>
    public int IndexOf(uint packId) => packId == 0 ? 0 : Packs.FindIndex(p => p.Id == packId) + 1;
}

/// <summary>Sends items of its classes, or with one of its names in their name, to its pack.</summary>
internal sealed class SortRule
{
    private static int _lastUid;

    public int Uid = Interlocked.Increment(ref _lastUid);
    public bool On = true;
    public List<int> Classes = new();
    public List<string> Names = new();
    /// <summary>The pack's 1-based number, the pack itself (0 unbound) and what it was, in words.</summary>
    public int Pack = 1;
    public uint PackId;
    public string PackNote = "";

    public bool IsEmpty => Classes.Count == 0 && Names.Count == 0;

    /// <summary>Keeps new uids above those loaded.</summary>
    public static void Loaded(IEnumerable<SortRule> rules)
    {
        foreach (var r in rules) if (r.Uid > _lastUid) _lastUid = r.Uid;
    }

    public bool HasClass(int cls) => Classes.Contains(cls);

    public bool AddClass(int cls)
    {
        if (HasClass(cls)) return false;
        Classes.Add(cls);
        return true;
    }

    public void RemoveClass(int cls) => Classes.Remove(cls);

    public bool AddName(string name)
    {
        name = name.Trim();
        if (name.Length == 0 || Names.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        Names.Add(name);
        return true;
    }

    public void RemoveName(string name) => Names.Remove(name);

    public void TakeEntriesOf(SortRule other)
    {
        foreach (int c in other.Classes) AddClass(c);
        foreach (var n in other.Names) AddName(n);
    }

    public bool SameAs(SortRule o) => Pack == o.Pack && Classes.OrderBy(c => c).SequenceEqual(o.Classes.OrderBy(c => c))
        && SortRules.SortedNames(this).SequenceEqual(SortRules.SortedNames(o), StringComparer.OrdinalIgnoreCase);

    public bool Matches(SortItem item, bool byName)
        => On && (byName ? Names.Any(n => item.Name.Contains(n, StringComparison.OrdinalIgnoreCase)) : HasClass(item.ObjectClass));
}

internal static class SortRules
{
    public static IReadOnlyList<int> SortedClasses(SortRule r) => r.Classes.OrderBy(ObjectClasses.Label).ToList();

    public static IReadOnlyList<string> SortedNames(SortRule r) => r.Names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    public static string Describe(SortRule r)
        => r.IsEmpty ? "(empty rule)"
            : string.Join(", ", SortedClasses(r).Select(ObjectClasses.Label).Concat(SortedNames(r).Select(n => $"\"{n}\"")));

    /// <summary>Rules that are on first, then by what they say.</summary>
    public static int CompareForList(SortRule a, SortRule b)
        => a.On != b.On ? (a.On ? -1 : 1) : string.Compare(Describe(a), Describe(b), StringComparison.OrdinalIgnoreCase);
}

internal enum SortScope { All, Clean }

internal enum MoveKind { Stack, Reorder, Relocate }

internal enum MoveOutcome { Done, Pending, TimedOut, TooBusy, Refused }

internal sealed class SortMove
{
    public MoveKind Kind;
    public SortItem Item = new();
    public SortPack Dest = new();
    public int Placement;
    public uint MergeInto;
}

internal readonly struct MoveObservation
{
    public bool Exists { get; init; }
    public int Stack { get; init; }
    public uint Container { get; init; }
    public int Slot { get; init; }
    public uint Wielder { get; init; }
    public int ErrorSeq { get; init; }
    public uint Error { get; init; }
    public uint ErrorObject { get; init; }
    public uint ErrorEventType { get; init; }
}

/// <summary>One pack as the panel shows it.</summary>
internal sealed class PackLine
{
    public uint Id;
    public string Label = "", Name = "", Note = "";
    public int Used, Capacity, OutOfPlace, ColumnSlot;
    public bool OrderKnown;
    public string Summary { get; init; } = "";
}

/// <summary>A rule whose own pack isn't carried, and the pack it uses instead.</summary>
internal readonly record struct PackIssue(SortRule Rule, int UsedPack);

/// <summary>What the panel draws: the packs, what waits, and what is full.</summary>
internal sealed class SortView
{
    public static readonly SortView Empty = new();

    public bool PackOrderKnown;
    public PackOrderSource OrderSource;
    public int Waiting;
    public PackLine Main = new();
    public bool MainFull;
    public IReadOnlyList<PackLine> Packs = Array.Empty<PackLine>();
    public HashSet<int> Full = new();
    public bool Ordering;
    public IReadOnlyList<PackIssue> Issues = Array.Empty<PackIssue>();
}

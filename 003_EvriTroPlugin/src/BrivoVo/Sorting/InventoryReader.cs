using System;
using System.Collections.Generic;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BrivoVo.Sorting;

// Enumerates the main pack AND its side packs and reads them into a SortInventory. Wielded items
// may appear as children of a container, so a container is only enumerated as a pack when it
// really is an unwielded one.
internal sealed class InventoryReader
{
    // Object IntProperty keys.
    private const uint IntItemsCapacity = 6;
    private const uint IntMaxStackSize = 11;
    private const uint IntStackSize = 12;

    // Mirror ITEM_TYPE: what an item is.
    private const uint ItemTypeMeleeWeapon = 0x1;
    private const uint ItemTypeArmor = 0x2;
    private const uint ItemTypeClothing = 0x4;
    private const uint ItemTypeJewelry = 0x8;
    private const uint ItemTypeCreature = 0x10;
    private const uint ItemTypeFood = 0x20;
    private const uint ItemTypeMoney = 0x40;
    private const uint ItemTypeMisc = 0x80;
    private const uint ItemTypeMissileWeapon = 0x100;
    private const uint ItemTypeContainer = 0x200;
    private const uint ItemTypeGem = 0x800;
    private const uint ItemTypeSpellComponents = 0x1000;
    private const uint ItemTypeWritable = 0x2000;
    private const uint ItemTypeKey = 0x4000;
    private const uint ItemTypeCaster = 0x8000;
    private const uint ItemTypePortal = 0x10000;
    private const uint ItemTypePromissoryNote = 0x40000;
    private const uint ItemTypeManaStone = 0x80000;
    private const uint ItemTypeService = 0x100000;
    private const uint ItemTypeCraftCookingBase = 0x400000;
    private const uint ItemTypeCraftAlchemyBase = 0x800000;
    private const uint ItemTypeCraftFletchingBase = 0x2000000;
    private const uint ItemTypeCraftAlchemyIntermediate = 0x4000000;
    private const uint ItemTypeCraftFletchingIntermediate = 0x8000000;
    private const uint ItemTypeLifeStone = 0x10000000;
    private const uint ItemTypeTinkeringTool = 0x20000000;
    private const uint ItemTypeTinkeringMaterial = 0x40000000;
    // Bitfield flags: a consumable, a healing kit, a lockpick.
    private const uint BfFood = 0x8000;
    private const uint BfHealer = 0x10000;
    private const uint BfLockpick = 0x20000;

    // Per item identity: names and stack ceilings never change, so they are read once and cached.
    private sealed class Known
    {
        public string Name = string.Empty;
        public uint Wcid;
        public int MaxStack = 1;
        public int Class;
    }
    private readonly Dictionary<uint, Known> _known = new();
    /// <summary>
    /// Shared contents buffer. It starts at 512 entries and stays at its grown size for later
    /// reads, so Contents hands out copies, never the buffer itself.
    /// </summary>
    private uint[] _buf = new uint[512];
    /// <summary>
    /// Passed by ref, so the host may hand back a different array. Read it through the field after
    /// each call, and use it before the next call overwrites it.
    /// </summary>
    private uint[] _order = new uint[128];

    // The pack column verdict and pack count last logged, so the verdict is logged on the first
    // read of a character and again on every change after.
    private PackOrderSource? _loggedSource;
    /// <summary>
    /// -1 never equals a pack count, so the first read of a character always logs.
    /// </summary>
    private int _loggedPacks = -1;

    /// <summary>
    /// Drops the cached names and classes, so the next read asks the host again, and the logged
    /// verdict, so the next character's first read logs its own.
    /// </summary>
    public void Reset()
    {
        _known.Clear();
        _loggedSource = null;
        _loggedPacks = -1;
    }

    // Null while the player object is not in the world or its main pack reads empty.
    public SortInventory? Read(EvriTroHost host)
    {
        if (!host.HasGetPlayerId || !host.HasGetContainerContents)
            return null;

        uint main = host.GetPlayerId();
        // An id of 0 means there is no player object to read.
        if (main == 0)
            return null;

        var inv = new SortInventory();
        inv.Main.Id = main;
        inv.Main.Name = "Main pack";
        // An unreadable or non-positive capacity is stored as 0.
        inv.Main.Capacity = host.TryGetObjectIntProperty(main, IntItemsCapacity, out int mainCap) && mainCap > 0
            ? mainCap : 0;

        uint[] items = Contents(host, main);
        if (items.Length == 0)
            return null;  // treat an empty main pack as "snapshot not ready" to avoid a false reset

        // One catalogue read per item, reused for the container check and the classification.
        foreach (uint id in items)
        {
            if (id == 0)
                continue;
            // An unreadable type becomes 0, which ClassifyFrom treats as "no type information".
            uint type = host.TryGetItemType(id, out uint t) ? t : 0;
            // A wielded item can show up in the main pack's enumeration as a child of a container,
            // so containers are only trusted once they turn out not to be held.
            bool container = (type & ItemTypeContainer) != 0;

            // Every container takes a slot; one whose capacity cannot be read is recorded as -1.
            bool capRead = host.TryGetObjectIntProperty(id, IntItemsCapacity, out int cap);
            if (container)
                inv.Slots.Add(new SortSlot(id, capRead ? Math.Max(cap, 0) : -1));

            if (Wielded(host, id))
                continue;
            if (container)
            {
                // Children are fetched here only when the capacity is unreadable, since their
                // count then decides. They are reused below to avoid a second enumeration.
                uint[] children = capRead ? null : Contents(host, id);
                // Wielded is false here because held items already left the loop above.
                if (IsSidePack(false, capRead, cap, children?.Length ?? 0))
                {
                    var pack = new SortPack
                    {
                        Id = id,
                        Capacity = capRead ? cap : 0,
                        Name = host.TryGetObjectName(id, out string n) ? n : string.Empty,
                    };
                    foreach (uint child in children ?? Contents(host, id))
                    {
                        if (child == 0)
                            continue;
                        uint childType = host.TryGetItemType(child, out uint ct) ? ct : 0;
                        if ((childType & ItemTypeContainer) != 0)
                            continue;  // containers nested inside packs are ignored
                        pack.Items.Add(Item(host, child, childType));
                    }
                    inv.Packs.Add(pack);
                }
            }
            else
                inv.Main.Items.Add(Item(host, id, type));
        }

        // Slot orders only where the engine has them: the main pack's, each side pack's, and the
        // pack column, which decides the pack numbering.
        if (host.HasContainerOrder)
        {
            if (host.TryGetContainerOrder(main, false, ref _order!, out int mainCount))
                inv.Main.ApplyOrder(_order!, mainCount);
            foreach (SortPack pack in inv.Packs)
            {
                if (host.TryGetContainerOrder(pack.Id, false, ref _order!, out int packCount))
                    pack.ApplyOrder(_order!, packCount);
            }

            // True asks for the pack column instead of the main pack's own slot order.
            if (host.TryGetContainerOrder(main, true, ref _order!, out int packColumnCount))
            {
                inv.ApplyPackOrder(_order!, packColumnCount);
            }
            else
            {
                // Without a column list the numbering falls back to object ids. Without
                // HasContainerOrder, OrderSource keeps its default, which OrderSourceLine reports
                // as "no slot orders".
                inv.OrderSource = PackOrderSource.NotSeen;
            }
        }

        NoteOrderSource(host, inv);
        return inv;
    }

    // Log the verdict on the pack column the first time a character is read, and again the
    // moment it or the pack count changes.
    private void NoteOrderSource(EvriTroHost host, SortInventory inv)
    {
        // Only a change in verdict or pack count is logged, so repeated reads stay quiet.
        if (_loggedSource == inv.OrderSource && _loggedPacks == inv.Packs.Count)
            return;
        _loggedSource = inv.OrderSource;
        _loggedPacks = inv.Packs.Count;
        try
        {
            host.Log("[BrivoVo] " + OrderSourceLine(inv));
        }
        catch { /* logging is best-effort */ }
    }

    internal static string OrderSourceLine(SortInventory inv) => inv.OrderSource switch
    {
        PackOrderSource.Known =>
            $"pack numbers follow the pack column, top first ({inv.Packs.Count} packs, {inv.ColumnEntries} entries in the column with foci)",
        PackOrderSource.Mismatch =>
            $"pack numbers by object id: the engine's pack column list ({inv.ColumnEntries} entries) lacks {inv.MissingFromColumn} of {inv.Packs.Count} packs",
        PackOrderSource.NotSeen =>
            $"pack numbers by object id: the engine has no pack column list for this character (it loaded after the login with nothing saved); {inv.Packs.Count} packs",
        _ =>
            $"pack numbers by object id: this engine has no slot orders (plugin API 80); {inv.Packs.Count} packs",
    };

    // A main-pack item that turns out to be a container is a side pack only when it is not worn
    // and its capacity is positive; an unreadable capacity falls back to having items inside.
    internal static bool IsSidePack(bool wielded, bool capRead, int capacity, int itemsInside)
    {
        // With a readable capacity of 0 it is never a pack, however many items are inside. With an
        // unreadable capacity and 3 items inside it is one.
        return !wielded && (capRead ? capacity > 0 : itemsInside > 0);
    }

    // Position of an item in its container's remote order, or -1 when we hold no order for that
    // container, so verification cannot be done.
    public int SlotOf(EvriTroHost host, uint container, uint itemId)
    {
        // -1 also when the order is held but the item is not in its first n entries.
        return host.HasContainerOrder
            && host.TryGetContainerOrder(container, false, ref _order!, out int n)
                ? Array.IndexOf(_order!, itemId, 0, n)
                : -1;
    }

    private uint[] Contents(EvriTroHost host, uint container)
    {
        int n = host.GetContainerContents(container, _buf);
        // A count that fills the buffer may be truncated, so the buffer doubles once and the read
        // is repeated. For example, 512 becomes 1024.
        if (n >= _buf.Length)
        {
            _buf = new uint[_buf.Length * 2];
            n = host.GetContainerContents(container, _buf);
        }
        // A zero or negative count, which includes a failed read, yields an empty array.
        if (n <= 0)
            return Array.Empty<uint>();
        // Copy out, because the nested Contents calls for side packs reuse _buf while the outer
        // list is still being walked.
        var copy = new uint[n];
        Array.Copy(_buf, copy, n);
        return copy;
    }

    // Ownership info first; the wielder info is the fallback when it cannot be read.
    private static bool Wielded(EvriTroHost host, uint id)
    {
        if (host.HasGetObjectOwnershipInfo
            && host.TryGetObjectOwnershipInfo(id, out _, out uint wielder, out _))
        {
            // When ownership info reads, its wielder alone decides, even when it is 0. The
            // wielder-info call is used only when ownership cannot be read.
            return wielder != 0;
        }
        return host.HasGetObjectWielderInfo
            && host.TryGetObjectWielderInfo(id, out uint fallbackWielder, out _) && fallbackWielder != 0;
    }

    private SortItem Item(EvriTroHost host, uint id, uint type)
    {
        // The cache is keyed by object id, so a recycled id keeps its old identity until Reset.
        if (!_known.TryGetValue(id, out Known kn))
        {
            kn = new Known
            {
                Name = host.TryGetObjectName(id, out string n) ? n : string.Empty,
                Wcid = host.HasGetObjectWcid && host.TryGetObjectWcid(id, out uint wc) ? wc : 0,
                MaxStack = host.TryGetObjectIntProperty(id, IntMaxStackSize, out int m) && m > 0 ? m : 1,
            };
            kn.Class = Classify(host, id, type, kn.Name, out bool certain);
            // Uncertain classes are not cached either, so a later read can still learn the real
            // type.
            if (certain && kn.Name.Length > 0)  // an empty name is a failed read, not a learned one
                _known[id] = kn;
        }
        // Stack size is read fresh every time because it changes as items merge.
        int stack = host.TryGetObjectIntProperty(id, IntStackSize, out int s) && s > 0 ? s : 1;
        return new SortItem
        {
            Id = id,
            Name = kn.Name,
            ObjectClass = kn.Class,
            Wcid = kn.Wcid,
            Stack = stack,
            MaxStack = kn.MaxStack,
        };
    }

    // Reads the bitfield (0 when it cannot be read) and classifies. `certain` is whether the
    // item type or bitfield named the item at all.
    internal static int Classify(EvriTroHost host, uint id, uint type, string name, out bool certain)
    {
        certain = false;
        uint bf = 0;
        // A bitfield that reads as 0 is handled exactly like an unreadable one.
        if (!(host.HasGetObjectBitfield && host.TryGetObjectBitfield(id, out bf) && bf != 0))
            bf = 0;

        return ClassifyFrom(type, bf, name, out certain);
    }

    // The decision with its inputs already in hand: creatures first, then the bitfield's healing
    // kits and lockpicks, then the item type.
    internal static int ClassifyFrom(uint type, uint bitfield, string name, out bool certain)
    {
        certain = false;
        name ??= string.Empty;

        // A creature bit wins over every other type bit and over the bitfield.
        if (type != 0 && (type & ItemTypeCreature) != 0)
        {
            certain = true;
            return ObjectClasses.Npc;
        }
        if (bitfield != 0)
        {
            // An item carrying both the healer and lockpick bits is Healing.
            if ((bitfield & BfHealer) != 0) { certain = true; return ObjectClasses.Healing; }
            if ((bitfield & BfLockpick) != 0) { certain = true; return ObjectClasses.Lockpick; }
        }
        if (type != 0)
        {
            certain = true;
            int cls = ClassifyByItemType(type);
            // A spell scroll is ItemType Writable (the same bit as notes and books); the name is
            // what tells them apart.
            if (cls == ObjectClasses.Book && name.Contains("Scroll", StringComparison.OrdinalIgnoreCase))
                return ObjectClasses.Scroll;
            // Any typed item named "Foci of ..." becomes Foci, whatever its class, unless it was
            // already taken as a scroll above.
            if (name.StartsWith("Foci of", StringComparison.OrdinalIgnoreCase))
                return ObjectClasses.Foci;
            // A misc item the bitfield marks as a consumable is food.
            if (cls == ObjectClasses.Misc && (bitfield & BfFood) != 0)
                return ObjectClasses.Food;
            return cls;
        }
        // With no item type, the food bit alone still counts as certain.
        if ((bitfield & BfFood) != 0)
        {
            certain = true;
            return ObjectClasses.Food;
        }
        // Nothing named the item: Unknown with certain false, so it is never cached.
        return ObjectClasses.Unknown;
    }

    // Order decides the ambiguities: the first matching bit wins.
    private static int ClassifyByItemType(uint t)
    {
        // For example, type 0x8200 (Container and Caster bits) is Container, because Container is
        // tested before Caster.
        if ((t & ItemTypePromissoryNote) != 0) return ObjectClasses.PromissoryNote;
        if ((t & ItemTypeManaStone) != 0) return ObjectClasses.ManaStone;
        if ((t & ItemTypeSpellComponents) != 0) return ObjectClasses.SpellComponent;
        if ((t & ItemTypeGem) != 0) return ObjectClasses.Gem;
        if ((t & ItemTypeKey) != 0) return ObjectClasses.Key;
        if ((t & ItemTypeLifeStone) != 0) return ObjectClasses.LifeStone;
        if ((t & ItemTypeTinkeringMaterial) != 0) return ObjectClasses.TinkeringMaterial;
        if ((t & ItemTypeTinkeringTool) != 0) return ObjectClasses.TinkeringTool;
        if ((t & ItemTypeCraftCookingBase) != 0) return ObjectClasses.CookingMaterial;
        if ((t & ItemTypeCraftAlchemyBase) != 0) return ObjectClasses.DyeMaterial;
        if ((t & ItemTypeCraftFletchingBase) != 0) return ObjectClasses.Material;
        if ((t & ItemTypeCraftAlchemyIntermediate) != 0) return ObjectClasses.AlchemyDyes;
        if ((t & ItemTypeCraftFletchingIntermediate) != 0) return ObjectClasses.Gelcubes;
        if ((t & ItemTypeService) != 0) return ObjectClasses.Salvage;
        if ((t & ItemTypePortal) != 0) return ObjectClasses.Portal;
        if ((t & ItemTypeWritable) != 0) return ObjectClasses.Book;
        if ((t & ItemTypeContainer) != 0) return ObjectClasses.Container;
        if ((t & ItemTypeCaster) != 0) return ObjectClasses.Combat;
        if ((t & ItemTypeMissileWeapon) != 0) return ObjectClasses.Ranged;
        if ((t & ItemTypeArmor) != 0) return ObjectClasses.Armor;
        if ((t & ItemTypeMeleeWeapon) != 0) return ObjectClasses.Weapon;
        if ((t & ItemTypeClothing) != 0) return ObjectClasses.Clothing;
        if ((t & ItemTypeJewelry) != 0) return ObjectClasses.Jewelry;
        if ((t & ItemTypeFood) != 0) return ObjectClasses.Food;
        if ((t & ItemTypeMoney) != 0) return ObjectClasses.Gold;
        if ((t & ItemTypeMisc) != 0) return ObjectClasses.Misc;
        return ObjectClasses.Unknown;
    }
}

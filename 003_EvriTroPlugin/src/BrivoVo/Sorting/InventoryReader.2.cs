using System;
using System.Collections.Generic;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>
/// Reads the player's inventory: the contents of the main pack and of each side pack through
/// GetContainerContents, each object's class and stack from its item type, behaviour bits and
/// int properties, and the client's order of each container.
/// </summary>
/// <remarks>
/// GetContainerContents includes wielded equipment. Equipment is left out here, because moving
/// it would take it off.
/// </remarks>
internal sealed class InventoryReader
{
    // ItemType bits.
    const uint ItemTypeMeleeWeapon = 0x00000001u;
    const uint ItemTypeArmor = 0x00000002u;
    const uint ItemTypeClothing = 0x00000004u;
    const uint ItemTypeJewelry = 0x00000008u;
    const uint ItemTypeCreature = 0x00000010u;
    const uint ItemTypeFood = 0x00000020u;
    const uint ItemTypeMoney = 0x00000040u;
    const uint ItemTypeMisc = 0x00000080u;
    const uint ItemTypeMissileWeapon = 0x00000100u;
    const uint ItemTypeContainer = 0x00000200u;
    const uint ItemTypeGem = 0x00000800u;
    const uint ItemTypeSpellComponents = 0x00001000u;
    const uint ItemTypeWritable = 0x00002000u;
    const uint ItemTypeKey = 0x00004000u;
    const uint ItemTypeCaster = 0x00008000u;
    const uint ItemTypePortal = 0x00010000u;
    const uint ItemTypePromissoryNote = 0x00040000u;
    const uint ItemTypeManaStone = 0x00080000u;
    const uint ItemTypeService = 0x00100000u;
    const uint ItemTypeCraftCookingBase = 0x00400000u;
    const uint ItemTypeCraftAlchemyBase = 0x00800000u;
    const uint ItemTypeCraftFletchingBase = 0x02000000u;
    const uint ItemTypeCraftAlchemyIntermediate = 0x04000000u;
    const uint ItemTypeCraftFletchingIntermediate = 0x08000000u;
    const uint ItemTypeLifeStone = 0x10000000u;
    const uint ItemTypeTinkeringTool = 0x20000000u;
    const uint ItemTypeTinkeringMaterial = 0x40000000u;

    // Object behaviour bits.
    const uint BfFood = 0x00008000u, BfHealer = 0x00010000u, BfLockpick = 0x00020000u;

    // Int property ids.
    const uint IntItemsCapacity = 6u;
    const uint IntMaxStackSize = 11u;
    const uint IntStackSize = 12u;

    // Object class numbers the classification returns.
    const int ClassUnknown = 0;
    const int ClassMeleeWeapon = 1;
    const int ClassArmor = 2;
    const int ClassClothing = 3;
    const int ClassJewelry = 4;
    const int ClassCreature = 5;
    const int ClassFood = 6;
    const int ClassMoney = 7;
    const int ClassMisc = 8;
    const int ClassMissileWeapon = 9;
    const int ClassContainer = 10;
    const int ClassGem = 11;
    const int ClassSpellComponent = 12;
    const int ClassKey = 13;
    const int ClassPortal = 14;
    const int ClassPromissoryNote = 15;
    const int ClassManaStone = 16;
    const int ClassCraftCookingBase = 18;
    const int ClassCraftAlchemyBase = 19;
    const int ClassCraftFletchingBase = 20;
    const int ClassCraftAlchemyIntermediate = 22;
    const int ClassCraftFletchingIntermediate = 23;
    const int ClassLifeStone = 28;
    const int ClassHealer = 29;
    const int ClassLockpick = 30;
    const int ClassCaster = 31;
    const int ClassWritable = 33;
    const int ClassFoci = 38;
    const int ClassTinkeringMaterial = 39;
    const int ClassTinkeringTool = 40;
    const int ClassService = 41;
    const int ClassScroll = 42;

    readonly Dictionary<uint, Known> _known = new();
    uint[] _buf = new uint[512];
    uint[] _order = new uint[128];

    /// <summary>
    /// What is cached about an object once the game has answered for it: its name, its object
    /// class, its weenie and its max stack size. The stack size itself is read each time.
    /// </summary>
    sealed class Known
    {
        public string Name = string.Empty;
        public int Class;
        public uint Wcid;
        public int MaxStack = 1;
    }

    /// <summary>Drops the per-object cache, so the next read asks the game again.</summary>
    public void Reset() => _known.Clear();

    /// <summary>
    /// The player's inventory, with each container's order, or null until the character is in
    /// the world and the main pack has contents.
    /// </summary>
    public SortInventory Read(EvriTroHost host)
    {
        if (!host.HasGetPlayerId || !host.HasGetContainerContents) return null;

        uint playerId = host.GetPlayerId();
        if (playerId == 0) return null;

        var inv = new SortInventory
        {
            Main =
            {
                Id = playerId,
                Name = "Main pack",
                Capacity = host.TryGetObjectIntProperty(playerId, IntItemsCapacity, out int main) && main > 0 ? main : 0,
            },
        };

        uint[] top = Contents(host, playerId);
        if (top.Length == 0) return null;

        foreach (uint id in top)
        {
            if (id == 0) continue;

            uint t = 0;
            uint type = host.TryGetItemType(id, ref t) ? t : 0;
            bool isPack = (type & ItemTypeContainer) != 0;
            int capacity = 0;
            bool hasCapacity = isPack && host.TryGetObjectIntProperty(id, IntItemsCapacity, out capacity);
            if (isPack)
            {
                // The slot is kept whether or not the pack answers with its capacity. A slot that
                // exists only when the query succeeds turns "the pack did not answer" into "the
                // pack is gone", and picking stops targeting it with no sign why.
                inv.Slots.Add(new SortSlot(id, hasCapacity ? Math.Max(capacity, 0) : -1));
            }

            // Wielded equipment is still listed by the container, and moving it would unwield it.
            if (Wielded(host, id)) continue;

            if (isPack)
            {
                // A side pack that has not answered with its capacity yet is skipped this pass
                // and taken up once it does.
                if (hasCapacity && capacity > 0)
                {
                    var pack = new SortPack
                    {
                        Id = id,
                        Capacity = capacity,
                        Name = host.TryGetObjectName(id, out string pn) ? pn : string.Empty,
                    };
                    foreach (uint item in Contents(host, id))
                    {
                        if (item == 0) continue;
                        uint tt2 = 0;
                        uint t2 = host.TryGetItemType(item, ref tt2) ? tt2 : 0;
                        if ((t2 & ItemTypeContainer) == 0) pack.Items.Add(Item(host, item, t2));
                    }
                    inv.Packs.Add(pack);
                }
            }
            else
            {
                inv.Main.Items.Add(Item(host, id, type));
            }
        }

        // The client's own arrangement: the main pack's items, each side pack's items, then the
        // order of the packs themselves.
        if (host.HasContainerOrder)
        {
            int n = 0, k = 0, m = 0;
            if (host.TryGetContainerOrder(playerId, false, ref _order, ref n)) inv.Main.ApplyOrder(_order, n);
            foreach (var pack in inv.Packs)
                if (host.TryGetContainerOrder(pack.Id, false, ref _order, ref k)) pack.ApplyOrder(_order, k);

            if (host.TryGetContainerOrder(playerId, true, ref _order, ref m)) inv.ApplyPackOrder(_order, m);
        }
        return inv;
    }

    /// <summary>
    /// Where the client knows an item to be in a given container's ordering, or -1.
    /// </summary>
    public int SlotOf(EvriTroHost host, uint container, uint itemId)
    {
        int n = 0;
        if (!host.HasContainerOrder || !host.TryGetContainerOrder(container, false, ref _order, ref n)) return -1;
        return Array.IndexOf(_order, itemId, 0, n);
    }

    /// <summary>
    /// GetContainerContents does not grow its buffer from the count it needs, so when the list
    /// fills the buffer it is asked once more with a buffer twice as large. Copying out of the
    /// shared buffer is what lets one call hand a list to the next.
    /// </summary>
    uint[] Contents(EvriTroHost host, uint container)
    {
        int n = host.GetContainerContents(container, _buf);
        if (n >= _buf.Length)
        {
            _buf = new uint[_buf.Length * 2];
            n = host.GetContainerContents(container, _buf);
        }
        if (n <= 0) return Array.Empty<uint>();

        var ids = new uint[n];
        Array.Copy(_buf, ids, n);
        return ids;
    }

    /// <summary>Whether the object is equipped by the player.</summary>
    /// <remarks>
    /// Goes by the ownership info's wielder, and by the wielder info when the ownership info is
    /// not available.
    /// </remarks>
    static bool Wielded(EvriTroHost host, uint id)
    {
        if (host.HasGetObjectOwnershipInfo &&
            host.TryGetObjectOwnershipInfo(id, out _, out uint wielder, out _))
            return wielder != 0;
        uint w = 0, slot = 0;
        return host.HasGetObjectWielderInfo &&
               host.TryGetObjectWielderInfo(id, ref w, ref slot) && w != 0;
    }

    SortItem Item(EvriTroHost host, uint id, uint type)
    {
        if (!_known.TryGetValue(id, out Known known))
        {
            known = new Known
            {
                Name = host.TryGetObjectName(id, out string name) ? name : string.Empty,
                Wcid = host.HasGetObjectWcid && host.TryGetObjectWcid(id, out uint w) ? w : 0,
                MaxStack = host.TryGetObjectIntProperty(id, IntMaxStackSize, out int mx) && mx > 0 ? mx : 1,
            };
            bool certain;
            known.Class = Classify(host, id, type, known.Name, out certain);
            if (certain && known.Name.Length > 0) _known[id] = known;
        }

        int stack = host.TryGetObjectIntProperty(id, IntStackSize, out int s) && s > 0 ? s : 1;
        return new SortItem
        {
            Id = id, Name = known.Name, ObjectClass = known.Class, Wcid = known.Wcid,
            Stack = stack, MaxStack = known.MaxStack,
        };
    }

    /// <summary>
    /// What an object is for, as an object class number, from its item type, its behaviour bits
    /// and its name.
    /// </summary>
    internal static int Classify(EvriTroHost host, uint id, uint type, string name, out bool certain)
    {
        certain = false;
        uint bits = 0;
        if (!host.HasGetObjectBitfield || !host.TryGetObjectBitfield(id, ref bits) || bits == 0) bits = 0;
        return ClassifyFrom(type, bits, name, out certain);
    }

    /// <summary>The classification given the inputs, separated out for testing.</summary>
    /// <remarks>
    /// A creature goes by its item type, healers and lockpicks by their behaviour bits, and
    /// everything else by its item type, with the name telling scrolls and foci apart.
    /// </remarks>
    internal static int ClassifyFrom(uint type, uint bitfield, string name, out bool certain)
    {
        certain = false;
        name ??= string.Empty;

        // A creature is certain from its item type alone.
        if (type != 0 && (type & ItemTypeCreature) != 0) { certain = true; return ClassCreature; }

        if (bitfield != 0)
        {
            if ((bitfield & BfHealer) != 0) { certain = true; return ClassHealer; }
            if ((bitfield & BfLockpick) != 0) { certain = true; return ClassLockpick; }
        }
        if (type != 0)
        {
            certain = true;
            int byType = ClassifyByItemType(type);
            // A scroll is Writable, like a book; only its name tells them apart.
            if (byType == ClassWritable && name.Contains("Scroll", StringComparison.OrdinalIgnoreCase))
                return ClassScroll;
            if (name.StartsWith("Foci of", StringComparison.OrdinalIgnoreCase)) return ClassFoci;
            // A Misc item with the food bit is food.
            if (byType == ClassMisc && (bitfield & BfFood) != 0) return ClassFood;
            return byType;
        }

        // No item type at all: only the food bit can still say what it is.
        if ((bitfield & BfFood) != 0) { certain = true; return ClassFood; }
        return ClassUnknown;
    }

    // The object class of the first item type bit that matches, in this order.
    static int ClassifyByItemType(uint t)
    {
        if ((t & ItemTypePromissoryNote) != 0) return ClassPromissoryNote;
        if ((t & ItemTypeManaStone) != 0) return ClassManaStone;
        if ((t & ItemTypeSpellComponents) != 0) return ClassSpellComponent;
        if ((t & ItemTypeGem) != 0) return ClassGem;
        if ((t & ItemTypeKey) != 0) return ClassKey;
        if ((t & ItemTypeLifeStone) != 0) return ClassLifeStone;
        if ((t & ItemTypeTinkeringMaterial) != 0) return ClassTinkeringMaterial;
        if ((t & ItemTypeTinkeringTool) != 0) return ClassTinkeringTool;
        if ((t & ItemTypeCraftCookingBase) != 0) return ClassCraftCookingBase;
        if ((t & ItemTypeCraftAlchemyBase) != 0) return ClassCraftAlchemyBase;
        if ((t & ItemTypeCraftFletchingBase) != 0) return ClassCraftFletchingBase;
        if ((t & ItemTypeCraftAlchemyIntermediate) != 0) return ClassCraftAlchemyIntermediate;
        if ((t & ItemTypeCraftFletchingIntermediate) != 0) return ClassCraftFletchingIntermediate;
        if ((t & ItemTypeService) != 0) return ClassService;
        if ((t & ItemTypePortal) != 0) return ClassPortal;
        if ((t & ItemTypeWritable) != 0) return ClassWritable;
        if ((t & ItemTypeContainer) != 0) return ClassContainer;
        if ((t & ItemTypeCaster) != 0) return ClassCaster;
        if ((t & ItemTypeMissileWeapon) != 0) return ClassMissileWeapon;
        if ((t & ItemTypeArmor) != 0) return ClassArmor;
        if ((t & ItemTypeMeleeWeapon) != 0) return ClassMeleeWeapon;
        if ((t & ItemTypeClothing) != 0) return ClassClothing;
        if ((t & ItemTypeJewelry) != 0) return ClassJewelry;
        if ((t & ItemTypeFood) != 0) return ClassFood;
        if ((t & ItemTypeMoney) != 0) return ClassMoney;
        if ((t & ItemTypeMisc) != 0) return ClassMisc;
        return ClassUnknown;
    }
}

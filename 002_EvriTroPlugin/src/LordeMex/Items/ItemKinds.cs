using System;

namespace EvriTro.Plugin.LordeMex.Items;

/// <summary>
/// Sorts a carried item into one kind. The order of the tests settles ties: an item that matches
/// several kinds gets the first one reached.
/// </summary>
internal static class ItemKinds
{
    public const uint TypeMelee = 1 << 0;
    public const uint TypeArmor = 1 << 1;
    public const uint TypeClothing = 1 << 2;
    public const uint TypeJewelry = 1 << 3;
    public const uint TypeMissile = 1 << 8;
    public const uint TypeCaster = 1 << 15;
    public const uint BitfieldHealer = 1u << 16;
    public const int ShieldSlot = 1 << 21;
    public const int AmmoSlot = 1 << 23;
    public const int CombatUseAmmo = 3;
    public const int CombatUseShield = 4;
    public const int DamageNether = 1 << 10;          // 1024, AC DamageType.Nether
    public const int EffectNether = 1 << 12;          // 4096, only via the shifted UiEffects path

    public static ItemKind Classify(CarriedItem it)
    {
        // An item with no equip slot can only be a kit or Other. A kit is known by the healer bit,
        // or by its name only when no bitfield bits are set.
        if (it.ValidLocations == 0)
        {
            if ((it.Bitfield & BitfieldHealer) != 0) return ItemKind.Kit;
            if (it.Bitfield == 0 && it.Name.EndsWith(" Kit", StringComparison.OrdinalIgnoreCase)) return ItemKind.Kit;
            return ItemKind.Other;
        }
        // 0x8101 is TypeCaster | TypeMissile | TypeMelee.
        bool wandByName = (it.ItemType & 0x8101) != 0 || IsWandName(it.Name);  // Caster|Missile|Melee, or a wand by name
        // Ammo is tested before everything else, so a stack that also fits the shield slot is
        // still ammo.
        if (it.CombatUse == CombatUseAmmo || (it.ValidLocations & AmmoSlot) != 0) return ItemKind.Ammo;
        // An item that counts as a wand is not taken for a shield just for fitting the shield
        // slot. A shield combat use still makes it one.
        if (it.CombatUse == CombatUseShield || (!wandByName && (it.ValidLocations & ShieldSlot) != 0)) return ItemKind.Shield;
        // A wand by name alone counts as a caster only when it has neither the melee nor the
        // missile bit (0x101 is TypeMissile | TypeMelee).
        if ((it.ItemType & TypeCaster) != 0 || (wandByName && (it.ItemType & 0x101) == 0))
            return IsNether(it) ? ItemKind.VoidWand : ItemKind.WarWand;
        if ((it.ItemType & TypeMissile) != 0) return ItemKind.Missile;
        if ((it.ItemType & TypeMelee) != 0) return ItemKind.Melee;
        if ((it.ItemType & TypeJewelry) != 0) return ItemKind.Jewelry;
        // Any equippable item left over lands here, clothing included.
        return ItemKind.Armor;
    }

    // The AC client's defaults, so an unwatched item keeps behaving as it always has.
    public static UseAction DefaultAction(ItemKind kind)
        => kind is ItemKind.Ammo or ItemKind.Other ? UseAction.Use : kind == ItemKind.Kit ? UseAction.UseOnSelf : UseAction.Equip;

    public static bool IsWeapon(ItemKind k) => k is ItemKind.Melee or ItemKind.Missile or ItemKind.WarWand or ItemKind.VoidWand;

    public static WeaponGroup? GroupOf(ItemKind k) => k switch
    {
        ItemKind.Melee => WeaponGroup.Melee,
        ItemKind.Missile => WeaponGroup.Missile,
        ItemKind.WarWand => WeaponGroup.WarMagic,
        ItemKind.VoidWand => WeaponGroup.VoidMagic,
        ItemKind.Shield => WeaponGroup.Shield,
        ItemKind.Ammo => WeaponGroup.Ammo,
        _ => null,
    };

    public static string Label(WeaponGroup g) => g switch
    {
        WeaponGroup.Melee => "Melee",
        WeaponGroup.Missile => "Missile",
        WeaponGroup.WarMagic => "War Magic",
        WeaponGroup.VoidMagic => "Void Magic",
        WeaponGroup.Shield => "Shields",
        _ => "Ammunition",
    };

    // Nether by damage type, else by a Nether effect when there is no damage type,
    // else by name when the item carries neither.
    public static bool IsNether(CarriedItem it)
        => (it.DamageType & DamageNether) != 0
        || (it.DamageType == 0 && (it.UiEffects & EffectNether) != 0)
        || it.DamageType == 0 && it.UiEffects == 0 && HasWord(it.Name, "Nether", "Void");

    // A magic item's element, from its damage type, else from its UI effects.
    public static string Element(CarriedItem it)
    {
        if ((it.DamageType & DamageNether) != 0) return "Nether";
        if ((it.DamageType & (1 << 4)) != 0) return "Fire";
        if ((it.DamageType & (1 << 3)) != 0) return "Cold";
        if ((it.DamageType & (1 << 6)) != 0) return "Lightning";
        if ((it.DamageType & (1 << 5)) != 0) return "Acid";
        // UI effects are read only when no damage type bit above matched. The bit positions differ
        // from the damage type's: fire is bit 4 there and bit 5 here.
        int u = it.UiEffects;
        if ((u & EffectNether) != 0) return "Nether";
        if ((u & (1 << 5)) != 0) return "Fire";
        if ((u & (1 << 7)) != 0) return "Cold";
        if ((u & (1 << 6)) != 0) return "Lightning";
        if ((u & (1 << 8)) != 0) return "Acid";
        if ((u & DamageNether) != 0) return "Slash";
        if ((u & (1 << 11)) != 0) return "Pierce";
        if ((u & (1 << 9)) != 0) return "Bludgeon";
        return string.Empty;
    }

    /// <summary>
    /// This matches substrings, ignoring case, so any name containing "Orb" counts.
    /// </summary>
    public static bool IsWandName(string name) => HasWord(name, "Orb", "Staff", "Wand", "Scepter", "Sceptre", "Baton", "Crozier");

    /// <summary>
    /// A null or empty name matches nothing.
    /// </summary>
    private static bool HasWord(string name, params string[] words)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var word in words)
            if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// True for 0 as well as 1, so an item with no stack size set counts.
    /// </summary>
    public static bool NeedsAmmo(CarriedItem it) => it.MaxStack <= 1;
}

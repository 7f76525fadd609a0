namespace EvriTro.Plugin.LordeMex.Items;

/// <summary>What kind of thing an item is.</summary>
internal enum ItemKind
{
    /// <summary>
    /// Other is the zero value, so a default ItemKind reads as Other.
    /// </summary>
    Other,
    Kit,
    Melee,
    Missile,
    WarWand,
    VoidWand,
    Shield,
    Armor,
    Jewelry,
    Ammo,
}

/// <summary>How an item is used.</summary>
internal enum UseAction
{
    /// <summary>
    /// Use is the zero value and so the default.
    /// </summary>
    Use,
    UseOnSelf,
    UseOnSelected,
    Equip,
}

/// <summary>Which weapon group an item belongs to.</summary>
internal enum WeaponGroup
{
    Melee,
    Missile,
    WarMagic,
    VoidMagic,
    Shield,
    Ammo,
}

namespace EvriTro.Plugin.LordeMex.Items;

/// <summary>A fixed kind a <see cref="BarSlot"/> may cover.</summary>
internal enum ItemKind { Other, Kit, Melee, Missile, WarWand, VoidWand, Shield, Armor, Jewelry, Ammo }

/// <summary>How the bar uses an item: plainly, on yourself, on the selection, or by equipping it.</summary>
internal enum UseAction { Use, UseOnSelf, UseOnSelected, Equip }

/// <summary>The weapon groups the bar keeps apart.</summary>
internal enum WeaponGroup { Melee, Missile, WarMagic, VoidMagic, Shield, Ammo }

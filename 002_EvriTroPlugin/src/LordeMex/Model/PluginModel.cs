namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>Where a counted slot's cast goes: at yourself, at the selection, or refused.</summary>
internal enum CastAt { Yourself, Selection, Refused }

/// <summary>The chat verbs the plugin answers to.</summary>
internal enum DefVerb
{
    Toggle,
    Help,
    Use,
    Set,
    Clear,
    Bind,
    Unbind,
    Weapons,
    Favourite,
    Slots,
    List,
    Status,
    Error,
    Panels,
    Selection,
    Settings,
    Spell,
    Corpses,
    Quantity,
    Split,
    Give,
    Buy,
}

/// <summary>The folded word <see cref="DefVerb.Quantity"/> resolved to.</summary>
internal enum QtyWord { Number, Max, Half }

/// <summary>The weapon group a single item belongs to, for <c>kind=</c>.</summary>
internal enum KindFilter { All, Melee, Missile, War, Void }

/// <summary>How a slot is used: <see cref="Auto"/> lets the item's kind decide.</summary>
internal enum UseMode { Auto, Use, OnSelf, OnSelected, Equip }

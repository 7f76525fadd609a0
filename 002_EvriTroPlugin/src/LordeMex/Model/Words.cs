namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>Where a spell is cast.</summary>
internal enum CastAt
{
    /// <summary>
    /// Yourself is the zero value, so default(CastAt) casts on yourself.
    /// </summary>
    Yourself,
    Selection,
    Refused,
}

/// <summary>The verbs of the plugin's command.</summary>
internal enum DefVerb
{
    /// <summary>
    /// The values are implicit, so inserting or reordering members changes their numbers.
    /// </summary>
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
    DayNight,
    Bars,
    Shortcuts,
}

/// <summary>Which weapons a list shows.</summary>
internal enum KindFilter
{
    All,
    Melee,
    Missile,
    War,
    Void,
}

/// <summary>How a quantity was given.</summary>
internal enum QtyWord
{
    /// <summary>
    /// Number is the zero value and so the default.
    /// </summary>
    Number,
    Max,
    Half,
}

/// <summary>How a slot uses its item.</summary>
internal enum UseMode
{
    Auto,
    Use,
    OnSelf,
    OnSelected,
    Equip,
}

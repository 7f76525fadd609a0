using System.Diagnostics.CodeAnalysis;

namespace EvriTro.Plugin.BelleRen.Characters;

/// <summary>What a character is doing, for its words and its grade. Idle is the zero value.</summary>
internal enum CharStateKind { Idle, LoggedOut, NoStatus, Dead, Portal, Fighting, Botting, CombatMode }

/// <summary>A health grade: ≤0 dead, ≤0.25 critical, ≤0.5 low.</summary>
internal enum HpWarn { Unknown, Ok, Low, Critical, Dead }

/// <summary>The dot at the start of a row.</summary>
internal enum CharDot { Off, Self, Dead, Stale, Portal, Fighting, Botting, Idle }

internal enum CharactersViewMode { Minimal = 0, Full }

/// <summary>What the rows need of the game this client runs.</summary>
internal interface ICharacterGame
{
    bool InWorld { get; }
    uint PlayerId { get; }
    bool Portaling { get; }
    uint SelectedId { get; }
    bool TryGetPose(out uint cell, out float x, out float y, out float z);
    bool TryGetName(uint id, [NotNullWhen(true)] out string? name);
    bool TryGetVitals(out uint hp, out uint hpMax, out uint st, out uint stMax, out uint mp, out uint mpMax);
    bool TryGetPosition(uint id, out uint cell, out float x, out float y, out float z);
}

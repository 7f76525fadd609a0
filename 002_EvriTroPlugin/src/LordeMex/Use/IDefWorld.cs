using EvriTro.Plugin.LordeMex.Items;
using System.Collections.Generic;

namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>What one frame needs from the world: a clock, the presence of heavy client work,
/// the selection, and every carried item's live state. The overlay fills it from the host and the
/// client object table; tests fill it with a plain fake.</summary>
internal interface IDefWorld
{
    long NowMs { get; }            // monotonic ms — the gates' clock
    bool InWorld { get; }          // login done, world entered
    uint PlayerId { get; }         // 0 = unknown
    uint SelectedId { get; }       // what the client has selected

    /// <summary>Queued plus mid-flight heavy client work.</summary>
    int BusyCount { get; }
    bool Animating { get; }
    /// <summary>
    /// These three are nullable, so callers must handle a third answer besides yes and no.
    /// </summary>
    bool? BotWaitingOnServer { get; }   // null = unknown
    bool? BotMacroRunning { get; }
    bool? BotPaced { get; }
    bool HoldBot(uint ms);
    void ReleaseBot();             // drop our hold now
    bool ClearBusyCount();

    /// <summary>The generation of the latest own action to settle, and (against a seq taken before
    /// the action) the code it settled to: 0 means it took effect.</summary>
    int UseDoneSeq { get; }
    uint UseDoneError(int seqAtSend);

    /// <summary>The player's combat mode, 0 when unknown.</summary>
    int CombatMode { get; }

    /// <summary>Counts every refusal — the watermark a send is judged against.</summary>
    int RefusalSeq { get; }

    /// <summary>True when the named object drew a refusal.</summary>
    bool RefusalNamed(uint objectId);

    /// <summary>Every live carried item.</summary>
    IReadOnlyList<CarriedItem> Items();
    CarriedItem? Live(uint id);

    /// <summary>One-way client actions.</summary>
    bool UseObject(uint id);
    bool UseObjectOn(uint id, uint target);
    bool SetCombatMode(int mode);

    // Casting: the client's own spell table, read fresh per query.
    bool CanCast { get; }
    bool? KnowsSpell(uint spellId);      // null = the client's read failed
    bool CastSpell(uint target, uint spellId);
}

using EvriTro.Plugin.LordeMex.Items;
using EvriTro.Plugin.LordeMex.Model;
using EvriTro.Plugin.LordeMex.ShortcutBar;

namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>
/// The game, as the use logic sees it.
/// </summary>
internal interface IDefWorld
{
    long NowMs { get; }
    bool InWorld { get; }
    uint PlayerId { get; }
    uint SelectedId { get; }

    int BusyCount { get; }
    bool Animating { get; }
    /// <summary>
    /// These three are nullable, so callers must handle a third answer besides yes and no.
    /// </summary>
    bool? BotWaitingOnServer { get; }
    bool? BotMacroRunning { get; }
    bool? BotPaced { get; }

    bool HoldBot(uint ms);
    void ReleaseBot();
    bool ClearBusyCount();

    int UseDoneSeq { get; }
    /// <summary>
    /// Takes the UseDoneSeq value that was read at send time.
    /// </summary>
    uint UseDoneError(int seqAtSend);

    int CombatMode { get; }
    int RefusalSeq { get; }
    bool RefusalNamed(uint objectId);

    IReadOnlyList<CarriedItem> Items();
    CarriedItem Live(uint id);

    bool UseObject(uint id);

    bool UseObjectOn(uint id, uint target);

    bool SetCombatMode(int mode);

    bool CanCast { get; }
    bool? KnowsSpell(uint spellId);
    bool CastSpell(uint target, uint spellId);
}

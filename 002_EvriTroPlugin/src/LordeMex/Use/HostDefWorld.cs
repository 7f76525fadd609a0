/*
 * Implements IDefWorld over EvriTroHost and caches nothing: each property or call reads the host
 * afresh. The bot readings come from DalvizoAi's activity flags and are null when those flags
 * can't be read, so callers can tell unknown from false. Holds on the bot go through its yield
 * table, which is looked up again on every call. Time is Environment.TickCount64 in milliseconds.
 */
using EvriTro.Plugin.LordeMex.Items;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>The use logic's view of the game, read from the host and the DalvizoAi bot's
/// "DalvizoAi.Activity" and "DalvizoAi.Yield" tables (absent tables read as unknown).</summary>
internal sealed unsafe class HostDefWorld : IDefWorld
{
    private readonly EvriTroHost _host;

    public HostDefWorld(EvriTroHost host) => _host = host;

    public long NowMs => Environment.TickCount64;
    public bool InWorld => _host.GetPlayerId() != 0;
    public uint PlayerId => _host.GetPlayerId();
    public uint SelectedId => _host.GetSelectedId();
    public int BusyCount => _host.BusyCount;
    public bool Animating => _host.Animating;

    /// <summary>
    /// For example, with the ServerAction flag set, BotWaitingOnServer is true. When the bot
    /// exports no table, all three Bot properties are null.
    /// </summary>
    private bool? Has(DalvizoAiActivity flag) => DalvizoAiActivityReader.Read(_host) is { } a ? (a & flag) != 0 : null;

    public bool? BotWaitingOnServer => Has(DalvizoAiActivity.ServerAction);
    public bool? BotMacroRunning => Has(DalvizoAiActivity.MacroRunning);
    public bool? BotPaced => Has(DalvizoAiActivity.PacedAction);

    private DalvizoAiYieldApiV1* Yield() => (DalvizoAiYieldApiV1*)_host.GetPluginInterface("DalvizoAi",
        DalvizoAiYieldApiV1.InterfaceName, DalvizoAiYieldApiV1.InterfaceVersion);

    public bool HoldBot(uint ms)
    {
        var table = Yield();
        // The requested time is capped at MaxHoldMs. The result is false when there is no yield
        // table or the hold call returns 0.
        return table != null && table->HoldForPlayer(Math.Min(ms, DalvizoAiYieldApiV1.MaxHoldMs)) != 0;
    }

    public void ReleaseBot()
    {
        var table = Yield();
        // With no table, releasing does nothing.
        if (table != null) table->ReleaseHold();
    }

    public bool ClearBusyCount() => _host.ClearBusyCount();

    public int UseDoneSeq => _host.UseDoneSeq;

    public uint UseDoneError(int seqAtSend) => 0;

    public int CombatMode => _host.CombatMode;
    public int RefusalSeq => _host.RefusalSeq;

    /// <summary>
    /// True only when a last refusal can be read and it names this object; its error and event type
    /// are ignored.
    /// </summary>
    public bool RefusalNamed(uint objectId) => _host.TryGetLastRefusal(out _, out _, out uint id) && id == objectId;

    public IReadOnlyList<CarriedItem> Items() => CarriedItem.All(_host);
    public CarriedItem? Live(uint id) => CarriedItem.Read(_host, id);
    public bool UseObject(uint id) => _host.UseObject(id);
    public bool UseObjectOn(uint id, uint target) => _host.UseObjectOn(id, target);
    public bool SetCombatMode(int mode) => _host.SetCombatMode(mode);
    public bool CanCast => true;
    /// <summary>
    /// The known spells are enumerated on every call. The answer is true or false, never null.
    /// </summary>
    public bool? KnowsSpell(uint spellId) => _host.KnownSpells().Any(s => s.Id == spellId);
    public bool CastSpell(uint target, uint spellId) => _host.CastSpell(target, spellId);
}

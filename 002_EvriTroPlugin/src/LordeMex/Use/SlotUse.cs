using EvriTro.Plugin.LordeMex.Items;
using EvriTro.Plugin.LordeMex.Model;

namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>
/// Pressing a slot: the item as its mode and kind say (use, use on yourself, on the selection, or
/// equip), or the slot's spell where <see cref="CastAt"/> says; held while the client or the bot is busy.
/// </summary>
internal sealed class SlotUse
{
    private const int MagicMode = 8;
    private const uint BotYieldMs = 3000;

    private readonly IDefWorld _w;
    private readonly DefSession _s;
    private readonly BusyGate _gate = new();

    /// <summary>Where a reading the gate stops trusting is logged.</summary>
    public Action<string> Log { get; set; } = _ => { };

    public SlotUse(IDefWorld world, DefSession session)
    {
        _w = world;
        _s = session;
    }

    /// <summary>Once a frame: what the busy gate judges from.</summary>
    public void Observe() => _gate.Observe(_w.BusyCount, _w.Animating, _w.BotWaitingOnServer, _w.BotPaced, _w.NowMs);

    /// <summary>A new character: the busy gate starts over.</summary>
    public void Reset() => _gate.Reset();

    /// <summary>By name: the slot that holds it, else the carried item as its kind says.</summary>
    public (bool Ok, string Text) Use(string name)
    {
        for (int n = 1; n <= _s.Settings.SlotCount; n++)
            if (_s.Data.Slots[n - 1].Label.Equals(name, StringComparison.OrdinalIgnoreCase))
                return Use(n);
        var item = ItemMatcher.Find(new ItemRef { FullName = name }, _w.Items(), out _);
        return item == null ? (false, $"You carry no {name}.") : Send(item, UseMode.Auto);
    }

    public (bool Ok, string Text) Use(int n)
    {
        if (n < 1 || n > _s.Settings.SlotCount) return (false, $"There is no slot {n}.");
        var slot = _s.Data.Slots[n - 1];
        if (slot.Empty) return (false, $"Slot {n} is empty.");
        if (slot.IsSpell) return Cast(slot.SpellId);
        var item = ItemMatcher.Find(slot.Item!, _w.Items(), out _);
        return item == null ? (false, $"No {slot.Item!.FullName} in your pack.") : Send(item, slot.Mode);
    }

    /// <summary>Why nothing may be sent now, or null. A busy bot is asked to yield for the next press.</summary>
    private string? Held()
    {
        long now = _w.NowMs;
        Observe();
        var hold = _gate.Judge(now, _w.BotPaced.HasValue, out var newlyIgnored);
        if (newlyIgnored != BusyStale.None) Log(_gate.Describe(newlyIgnored, now, _w.BotPaced.HasValue));
        switch (hold)
        {
            case BusyHold.Busy: return "Wait: the game is still busy with the last action.";
            case BusyHold.Animation: return "Wait: your character is still moving.";
            case BusyHold.Bot:
                _w.HoldBot(BotYieldMs);
                return "Wait: DalvizoAi is busy; it is asked to yield, press again.";
            default: return null;
        }
    }

    private (bool, string) Send(CarriedItem item, UseMode mode)
    {
        if (Held() is { } why) return (false, why);
        var action = UseModes.ActionFor(mode, ItemKinds.Classify(item));
        uint target = action switch
        {
            UseAction.UseOnSelf => _w.PlayerId,
            UseAction.UseOnSelected => _w.SelectedId,
            _ => 0,
        };
        if (action == UseAction.UseOnSelected && target == 0) return (false, $"Select what to use the {item.FullName} on first.");
        bool sent = target == 0 ? _w.UseObject(item.Id) : _w.UseObjectOn(item.Id, target);
        if (!sent) return (false, $"The {item.FullName} couldn't be used.");
        _gate.NoteOwnSend(_w.NowMs);
        return (true, $"The {item.FullName}: {UseModes.Describe(action)}.");
    }

    private (bool, string) Cast(uint spellId)
    {
        SpellInfo? spell = SpellTable.TryGet(spellId, out var info) ? info : null;
        if (_w.KnowsSpell(spellId) != true) return (false, "You don't know that spell.");
        uint target = SpellTargeting.For(spell) switch
        {
            CastAt.Yourself => _w.PlayerId,
            CastAt.Selection => _w.SelectedId,
            _ => 0,
        };
        if (target == 0) return (false, $"Select who to cast {spell?.Name} on first.");
        if (Held() is { } why) return (false, why);
        if (_w.CombatMode != MagicMode) _w.SetCombatMode(MagicMode);
        if (!_w.CastSpell(target, spellId)) return (false, $"{spell?.Name} couldn't be cast.");
        _gate.NoteOwnSend(_w.NowMs);
        return (true, $"{spell?.Name}: {SpellTargeting.Describe(spell)}.");
    }
}

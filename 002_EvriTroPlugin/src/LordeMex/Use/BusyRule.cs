namespace EvriTro.Plugin.LordeMex.Use;

/// <summary>
/// What the player site and DalvizoAi each say about whether the character is busy, as the widget
/// reads them: the client's count of its two internal gates, how long it has stood, how long since
/// one of our sends, and what DalvizoAi says about itself.
/// </summary>
/// <remarks>
/// With no send of our own in flight and no spell left to resolve, whatever still holds the gates
/// is something nobody will ever answer, so it is left alone; waiting it out is what used to stop
/// the slot from reacting at all. DalvizoAi's verdicts are cross-checks from another plugin's memory,
/// never part of it.
/// </remarks>
internal readonly record struct BusyFacts(
    int Count,
    long CountSteadyMs,
    int Leftover,
    long SinceOwnSendMs,
    bool Animating,
    long AnimatingMs,
    bool? BotWaiting,
    long BotSteadyMs,
    bool? BotPaced = null,
    long BotPacedMs = 0);

/// <summary>Which of the judged facts a verdict would not trust.</summary>
[Flags]
internal enum BusyStale
{
    /// <summary>
    /// Powers of two, so causes combine. For example, Count | Bot is 5.
    /// </summary>
    None = 0,
    Count = 1,
    Animation = 2,
    Bot = 4,
}

/// <summary>The classification of the busy state: what the prefilter decides on.</summary>
internal static class BusyRule
{
    /// <summary>How long a nonzero count, standing alone, is still read as a real action.</summary>
    public const long CountTrustMs = 4000;

    /// <summary>How long after one of our own network sends the count is still said to be ours.</summary>
    public const long OwnTrustMs = 4000;

    /// <summary>Longest a 'playing an animation' flag is acted on: real ones end, stuck ones do not.</summary>
    public const long AnimationMaxMs = 4000;

    /// <summary>Longest DalvizoAi's own reading is acted on when nothing on our side accounts for it.</summary>
    public const long BotTrustMs = 5500;

    public static BusyHold Decide(in BusyFacts f, out BusyStale stale)
    {
        stale = BusyStale.None;

        if (f.Animating)
        {
            if (f.AnimatingMs < AnimationMaxMs)
            {
                return BusyHold.Animation;
            }

            stale |= BusyStale.Animation;
        }

        // When DalvizoAi's pacing is known, it decides: its pacing is checked first, then the count
        // is believed only as an answer to one of our own recent sends.
        if (f.BotPaced.HasValue)
        {
            if (f.BotPaced == true)
            {
                if (f.BotPacedMs < BotTrustMs)
                {
                    return BusyHold.Bot;
                }

                stale |= BusyStale.Bot;
            }

            if (f.Count > 0)
            {
                if (f.Count > f.Leftover && f.SinceOwnSendMs < OwnTrustMs)
                {
                    return BusyHold.Busy;
                }

                stale |= BusyStale.Count;
            }

            return BusyHold.None;
        }

        // The client's own count: it is only believed when under four seconds old, or preceded by
        // one of our own network sends within that time, and when it grew above the count already
        // answered for.
        if (f.Count > 0)
        {
            bool timerLive = f.CountSteadyMs < CountTrustMs || f.SinceOwnSendMs < OwnTrustMs;
            if (f.Count > f.Leftover && timerLive)
            {
                return BusyHold.Busy;
            }

            stale |= BusyStale.Count;
        }

        // DalvizoAi's player site telling the client to wait on the server for a response. When the
        // count was just ignored, only a short view of it is trusted.
        if (f.BotWaiting == true)
        {
            long allowed = (stale & BusyStale.Count) != 0 ? CountTrustMs : BotTrustMs;
            if (f.BotSteadyMs < allowed)
            {
                return BusyHold.Bot;
            }

            stale |= BusyStale.Bot;
        }

        return BusyHold.None;
    }
}

/// <summary>
/// The per-stack state the classification needs across time: how long the count has stood, what
/// has already been answered for, when this plugin last sent on its own, and what DalvizoAi says.
/// </summary>
/// <remarks>
/// <see cref="Observe(int, bool, bool?, long)"/> feeds what was most recently read, and the
/// prefilter asks <see cref="Judge(long, out BusyStale)"/> at its own moment. The steadiness of
/// the count is anchored at each reading rather than at each success.
/// </remarks>
internal sealed class BusyGate
{
    private bool _started;
    private int _count;
    private int _leftover;
    private long _countSinceMs;
    private bool _animating;
    private long _animatingSinceMs;
    private bool? _bot;
    private long _botSinceMs;
    private bool _paced;
    private long _pacedSinceMs;
    private long _ownSendMs = long.MinValue / 4;
    private BusyStale _logged;

    /// <summary>The count the client stood at when it last looked genuine: the watermark a held
    /// count raises and a falling count lowers.</summary>
    public int Leftover => _leftover;

    /// <summary>Feeds one reading; cheap and safe to call from every surface that has read since the last.</summary>
    public void Observe(int count, bool animating, bool? botWaiting, long now)
    {
        Observe(count, animating, botWaiting, botPaced: null, now);
    }

    /// <summary>Feeds one reading, the third channel included. <paramref name="botPaced"/> is whether
    /// DalvizoAi's own player site is pacing an action for this character.</summary>
    public void Observe(int count, bool animating, bool? botWaiting, bool? botPaced, long now)
    {
        bool paced = botPaced == true;
        if (paced && !_paced)
        {
            _pacedSinceMs = now;
        }

        _paced = paced;

        if (count < 0)
        {
            count = 0;
        }

        if (!_started)
        {
            _started = true;
            _count = count;
            _countSinceMs = now;
            _animating = animating;
            _animatingSinceMs = now;
            _bot = botWaiting;
            _botSinceMs = now;
        }

        if (count != _count)
        {
            _count = count;
            _countSinceMs = now;
        }

        // Anything below the watermark becomes the new floor, so a later rise is judged on its own.
        if (_leftover > count)
        {
            _leftover = count;
        }

        // Back to nothing is a fresh start: the next nonzero count earns a fresh judgement.
        if (count == 0)
        {
            _logged &= ~BusyStale.Count;
        }

        if (animating != _animating)
        {
            _animating = animating;
            _animatingSinceMs = now;
            if (!animating)
            {
                _logged &= ~BusyStale.Animation;
            }
        }

        if (botWaiting != _bot)
        {
            _bot = botWaiting;
            _botSinceMs = now;
            if (botWaiting != true)
            {
                _logged &= ~BusyStale.Bot;
            }
        }
    }

    /// <summary>One of our sends: the count that follows it is ours until the timer could have run out.</summary>
    public void NoteOwnSend(long now)
    {
        _ownSendMs = now;
    }

    public BusyFacts Facts(long now)
    {
        return Facts(now, false);
    }

    public BusyFacts Facts(long now, bool pacedKnown)
    {
        return new BusyFacts(
            Count: _count,
            CountSteadyMs: now - _countSinceMs,
            Leftover: _leftover,
            SinceOwnSendMs: now - _ownSendMs,
            Animating: _animating,
            AnimatingMs: _animating ? now - _animatingSinceMs : 0,
            BotWaiting: _bot,
            BotSteadyMs: now - _botSinceMs,
            BotPaced: pacedKnown ? _paced : null,
            BotPacedMs: pacedKnown && _paced ? now - _pacedSinceMs : 0);
    }

    /// <summary>The prefilter's judgement, refreshing the watermark as a side effect.</summary>
    public BusyHold Judge(long now, out BusyStale newlyIgnored)
    {
        return Judge(now, pacedKnown: false, out newlyIgnored);
    }

    /// <summary>
    /// The prefilter's judgement with DalvizoAi's player site in the chain, where its pacing for this
    /// character is known.
    /// </summary>
    public BusyHold Judge(long now, bool pacedKnown, out BusyStale newlyIgnored)
    {
        BusyFacts f = Facts(now, pacedKnown);
        BusyHold verdict = BusyRule.Decide(in f, out BusyStale stale);

        // A fresh count the gate ignored anyway becomes the watermark, so one that STAYS above it
        // later is still held.
        if ((stale & BusyStale.Count) != 0 && _count > _leftover)
        {
            _leftover = _count;
            _logged &= ~BusyStale.Count;
        }

        // Each ignored fact is reported once, by the first verdict that ignores it.
        newlyIgnored = stale & ~_logged;
        _logged |= stale;
        return verdict;
    }

    /// <summary>What the ignored facts amount to, as a line of text.</summary>
    public string Describe(BusyStale what, long now)
    {
        return Describe(what, now, pacedKnown: false);
    }

    public string Describe(BusyStale what, long now, bool pacedKnown)
    {
        BusyFacts f = Facts(now, pacedKnown);
        List<string> parts = new(3);
        if ((what & BusyStale.Count) != 0)
        {
            parts.Add(f.BotPaced.HasValue
                ? $"the client's busy count reads {f.Count} with nothing of ours or DalvizoAi's in flight"
                : $"the client's busy count has read {f.Count} for {f.CountSteadyMs / 1000.0:0.0} s with nothing of ours in flight");
        }

        if ((what & BusyStale.Animation) != 0)
        {
            parts.Add($"the character has read 'animating' for {f.AnimatingMs / 1000.0:0.0} s");
        }

        if ((what & BusyStale.Bot) != 0)
        {
            parts.Add(f.BotPaced.HasValue
                ? $"DalvizoAi's own action has had no answer for {f.BotPacedMs / 1000.0:0.0} s"
                : $"DalvizoAi has read 'waiting on the server' for {f.BotSteadyMs / 1000.0:0.0} s"
                  + ((what & BusyStale.Count) != 0 || (_logged & BusyStale.Count) != 0
                      ? " (its copy of the same count)" : string.Empty));
        }

        return "[LordeMex] " + string.Join("; ", parts)
               + ": a leftover (a death, a login or an interrupted action), not waited on. The count itself is left alone.";
    }

    public void Reset()
    {
        _started = false;
        _leftover = 0;
        _paced = false;
        _logged = BusyStale.None;
        _ownSendMs = long.MinValue / 4;
    }
}

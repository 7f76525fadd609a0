using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.Shared;

/// <summary>
/// One immutable snapshot of the session stats — what the tracker's stats readout renders.
/// </summary>
internal sealed record SessionStatsView(DateTime SessionStartUtc, double SessionSeconds, long Xp,
    double XpPerHour, long Lum, double LumPerHour, long LumLast5Min, long LumPassUp,
    double PassUpPerHour, bool PassUpTracked, int Kills, double KillsPerHour, long XpPerKill,
    int Deaths, long Rad, double RadPerHour, bool MaxLevel)
{
    public static readonly SessionStatsView Empty = new(DateTime.UtcNow, 0, 0, 0, 0, 0, 0, 0, 0,
        false, 0, 0, 0, 0, 0, 0, false);
}

/// <summary>
/// Pure parsing of AC's own Luminance chat lines — the banked and moved-into-bank formats.
/// </summary>
internal static class SessionLumChat
{
    /// <summary>"You've banked 72,078 Luminance." — an award AC has already put in the bank
    /// (or that the bank is full of and dropped).</summary>
    public static bool TryOwn(string text, out long amount)
        => TryAmount(text, "You've banked ", " Luminance", out amount);

    /// <summary>"Deposited 31,824 luminance." or "Received 11,153 luminance from &lt;name&gt;".
    /// These lines move luminance into the bank, so the bank's rise by that amount is not
    /// luminance passed up from outside.</summary>
    public static bool TryMovedIntoBank(string text, out long amount)
        => TryAmount(text, "Deposited ", " luminance", out amount)
           || TryAmount(text, "Received ", " luminance from ", out amount);

    // Built allocation-free — a chat line arrives on every message the game shows.
    private static bool TryAmount(string text, string prefix, string suffix, out long amount)
    {
        amount = 0;
        if (string.IsNullOrEmpty(text)) return false;

        int k = 0;
        while (k < text.Length && char.IsWhiteSpace(text[k])) k++;

        if (string.Compare(text, k, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
        k += prefix.Length;

        int digits = 0;
        long value = 0;
        while (k < text.Length)
        {
            char c = text[k];
            if (c == ',') { k++; continue; }
            if (c < '0' || c > '9') break;

            if (value > (long.MaxValue - 9) / 10) return false;
            value = value * 10 + (c - '0');
            digits++;
            k++;
        }

        if (digits == 0) return false;

        if (string.Compare(text, k, suffix, 0, suffix.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;

        amount = value;
        return true;
    }
}

/// <summary>
/// The session's own counters — xp earned, luminance, radiance, monsters killed, deaths — and
/// the persisted image of them.
/// </summary>
internal sealed class SessionStats
{
    /// <summary>How long after a kill-setup message the kill's xp still counts as its own.</summary>
    public const double KillWindowSec = 2.5;

    /// <summary>How far back to look for xp that came in on earlier ticks.</summary>
    public const double CorpseXpLookbackSec = 8.0;

    /// <summary>Xp at the cap. Seen once by report: max luminance level with xp already
    /// earned, which is not a state the game can be in — xp schedules only decrease.</summary>
    public const long MaxLevelXp = 191_226_310_247L;

    private readonly KillCounter _killCounter = new();
    private readonly List<(DateTime At, long Xp)> _unattributedXp = new();
    private DateTime _sessionStart;
    private long _xpTotal, _lumTotal, _radTotal;
    private int _kills, _deaths;
    private bool _maxLevel;
    private long _killXp;
    private int _xpKills;
    private int _openKills;
    private DateTime _killWindowUntil;
    private TrackerRise _xpRise, _lumRise, _radRise, _bankedRise, _drawnRise, _bankRise;
    // Luminance the session earned itself, as reported by the banked chat line.
    private long _lumOwn;
    // The session's own counters of the two things that move the bank: luminance arriving in
    // the bank from any source, and the session's own banked awards. Their difference is
    // luminance that reached the bank from outside the session.
    private long _bankIncome, _ownSinceBank;
    // Luminance a chat line reported as moved into the bank, and how long it stays claimable.
    private DateTime _movedIntoBankUntil;
    private long _movedIntoBank;
    private static readonly TimeSpan MovedIntoBankLife = TimeSpan.FromSeconds(60);
    // Rolling window of recent luminance.
    private long _recentLumSum;
    private readonly List<(DateTime At, long Amount)> _recentLum = new();
    // Deaths come in as a falling health edge (not 0 -> 0): a first sample that is already
    // at 0 says nothing about when the death happened and must not count. Cross-checked by
    // the game's own death counter.
    private bool? _alive;
    private TrackerRise _deathCountRise;
    private bool _deathOpenByHealth;
    private int _deathsOpenByCount;

    public static readonly TimeSpan RecentLumWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RecentLumBucket = TimeSpan.FromSeconds(5);

    public SessionStats() => Reset(DateTime.UtcNow);

    public DateTime SessionStartUtc => _sessionStart;
    public long XpTotal => _xpTotal;
    public long LumTotal => _lumTotal;
    public long LumOwn => _lumOwn;
    public long RadTotal => _radTotal;
    public int Kills => _kills;
    public int Deaths => _deaths;
    public bool MaxLevel => _maxLevel;
    /// <summary>True once the bank has been read this session.</summary>
    public bool BankTracked => _bankRise.Baseline is not null;

    /// <summary>Luminance that reached the bank without the session banking it — linked-character
    /// pass-ups and other players' credits.</summary>
    public long LumPassUp => Math.Max(0L, _bankIncome - _ownSinceBank);

    public long XpPerKill => _xpKills > 0 ? _killXp / _xpKills : 0L;

    /// <summary>Clear the session back to empty, as at startup.</summary>
    public void Reset(DateTime now)
    {
        _sessionStart = now;
        _xpTotal = _lumTotal = _radTotal = 0;
        _kills = _deaths = 0;
        _maxLevel = false;
        _killXp = 0;
        _xpKills = _openKills = 0;
        _killWindowUntil = DateTime.MinValue;
        _unattributedXp.Clear();
        _killCounter.Reset();
        _xpRise.Clear();
        _lumRise.Clear();
        _radRise.Clear();
        _bankedRise.Clear();
        _drawnRise.Clear();
        _bankRise.Clear();
        _lumOwn = _bankIncome = _ownSinceBank = 0;
        _movedIntoBank = 0;
        _movedIntoBankUntil = DateTime.MinValue;
        _recentLum.Clear();
        _recentLumSum = 0;
        _alive = null;
        _deathCountRise.Clear();
        _deathOpenByHealth = false;
        _deathsOpenByCount = 0;
    }

    /// <summary>A kill notice: counts the kill and opens the kill window.
    /// Concurrent notices stack the window.</summary>
    public void OnKillNotice(string deathMessage, DateTime now)
    {
        _kills++;
        _openKills++;
        _killWindowUntil = now.AddSeconds(KillWindowSec);
        _killCounter.OnKillNotice(deathMessage, now);
    }

    /// <summary>The character's own chat — the outgoing combat math that the kill counter reads,
    /// and the Luminance lines: "You've banked N" is luminance the session earned itself;
    /// "Deposited" and "Received" lines mark luminance moved into the bank, so the bank read
    /// does not count it as passed up.</summary>
    public void OnChat(string text, DateTime now)
    {
        if (string.IsNullOrEmpty(text)) return;

        if (CombatText.TryParseOutgoingHit(text, out string target, out _))
        {
            _killCounter.OnHit(target, now);
            return;
        }

        if (SessionLumChat.TryOwn(text, out long own))
        {
            _lumOwn += own;
            if (BankTracked) _ownSinceBank += own;   // else the bank's own read shows it
            else if (_bankedRise.Baseline is null)
                AddLum(own, now);                    // no bank or banked read to count it
            return;
        }

        if (SessionLumChat.TryMovedIntoBank(text, out long dep))
        {
            _movedIntoBank += dep;
            _movedIntoBankUntil = now + MovedIntoBankLife;
        }
    }

    /// <summary>A corpse appeared. Returns what the counter decided — callers can log from
    /// it; it changes nothing the counter itself doesn't.</summary>
    public KillCounter.CorpseResult OnCorpse(string monsterName, DateTime now)
    {
        var result = _killCounter.OnCorpse(monsterName, now);
        if (result != KillCounter.CorpseResult.Counted) return result;

        CountCorpseKill(now);
        return result;
    }

    /// <summary>Player vitals. Health drops to 0 the instant of a death; a death the game's
    /// own counter already reported is not counted again.</summary>
    public void OnPlayerHealth(uint current, uint max)
    {
        if (max == 0) return;                    // nothing established yet

        bool alive = current != 0;
        if (alive)
        {
            _deathOpenByHealth = false;
            _deathsOpenByCount = 0;
        }
        else if (_alive == true)
        {
            if (_deathsOpenByCount > 0) _deathsOpenByCount--;
            else { _deaths++; _deathOpenByHealth = true; }
        }
        _alive = alive;
    }

    /// <summary>The game's own death count. A rise already counted by the health read is not
    /// counted again.</summary>
    public void OnDeathCount(int numDeaths)
    {
        long delta = _deathCountRise.Take(numDeaths);
        if (delta <= 0) return;

        if (_deathOpenByHealth) { _deathOpenByHealth = false; delta--; }
        _deaths += (int)delta;
        _deathsOpenByCount += (int)delta;
    }

    /// <summary>A confirmed kill from a corpse. Counts even when the kill notice already did.</summary>
    private void CountCorpseKill(DateTime now)
    {
        _kills++;
        if (_openKills > 0 && now <= _killWindowUntil) _openKills++; // joins the open kill window
        else _xpKills++;

        // Xp earned moments before this confirmation — attribute it.
        for (int i = _unattributedXp.Count - 1; i >= 0; i--)
        {
            if ((now - _unattributedXp[i].At).TotalSeconds <= CorpseXpLookbackSec)
            {
                _killXp += _unattributedXp[i].Xp;
                _unattributedXp.RemoveAt(i);
            }
        }
    }

    /// <summary>One read's property values as a sample.</summary>
    public void Sample(in SessionSample s, DateTime now)
    {
        bool inKillWindow = _openKills > 0 && now <= _killWindowUntil;

        if (s.TotalXp is { } xp && xp > 0)
        {
            long addedXp = _xpRise.Take(xp);
            _xpTotal += addedXp;

            if (inKillWindow)
            {
                _killXp += addedXp;
            }
            else if (addedXp > 0)
            {
                // Pruning discards entries too old to be matched to a corpse.
                _unattributedXp.RemoveAll(e => (now - e.At).TotalSeconds > CorpseXpLookbackSec);
                _unattributedXp.Add((now, addedXp));
            }

            _maxLevel = xp >= MaxLevelXp && _xpKills >= 3 && _xpTotal == 0;
        }

        // Close open kills once the window has passed.
        if (_openKills > 0 && !inKillWindow)
        {
            _xpKills += _openKills;
            _openKills = 0;
        }

        // A moved-into-bank amount no longer claimed expires.
        if (now > _movedIntoBankUntil) _movedIntoBank = 0;

        long lumIn = 0;
        // The bank's gain, less what chat reported as moved into the bank, is income the
        // session counts; an AEL net decrease never cancels it.
        if (s.BankLum is { } bank && bank >= 0)
        {
            long bankIncrease = _bankRise.Take(bank);
            long own = Math.Min(bankIncrease, _movedIntoBank);
            _movedIntoBank -= own;                   // used, whole or in part — not reusable
            bankIncrease -= own;
            _bankIncome += bankIncrease;
            lumIn += bankIncrease;
        }

        long aelIn = 0;
        if (s.AvailableLum is { } lum && lum >= 0)
        {
            long lumGain = _lumRise.Take(lum);
            aelIn += lumGain;
        }

        if (s.AelDrawn is { } drawn) aelIn -= _drawnRise.Take(drawn);
        if (s.AelBanked is { } banked) aelIn += _bankedRise.Take(banked);
        if (aelIn > 0 && !BankTracked) lumIn += aelIn;   // else the bank's own read shows it

        if (lumIn > 0)
        {
            AddLum(lumIn, now);
        }

        if (s.Radiance is { } rad)
        {
            _radTotal += _radRise.Take(rad);
        }
    }

    private void AddLum(long amount, DateTime now)
    {
        _lumTotal += amount;
        _recentLumSum += amount;
        if (_recentLum.Count > 0 && (now - _recentLum[^1].At) < RecentLumBucket)
            _recentLum[^1] = (_recentLum[^1].At, _recentLum[^1].Amount + amount);
        else
            _recentLum.Add((now, amount));
        PruneRecent(now);
    }

    public long LumLast5Min(DateTime now)
    {
        PruneRecent(now);
        return _recentLumSum;
    }

    private void PruneRecent(DateTime now)
    {
        int cut = 0;
        while (cut < _recentLum.Count && (now - _recentLum[cut].At) > RecentLumWindow)
        {
            _recentLumSum -= _recentLum[cut].Amount;
            cut++;
        }
        if (cut > 0) _recentLum.RemoveRange(0, cut);
    }

    public SessionStatsView View(DateTime now)
    {
        double seconds = Math.Max(0, (now - _sessionStart).TotalSeconds);
        double hours = Math.Max(seconds, 1) / 3600.0;
        long passUp = LumPassUp;
        return new SessionStatsView(_sessionStart, seconds, _xpTotal, _xpTotal / hours, _lumTotal,
            _lumTotal / hours, LumLast5Min(now), passUp, passUp / hours, BankTracked, _kills,
            _kills / hours, XpPerKill, _deaths, _radTotal, _radTotal / hours, _maxLevel);
    }

    /// <summary>Write the full session image into persisted state.</summary>
    public void CaptureInto(TrackerSessionState s, DateTime now)
    {
        PruneRecent(now);
        s.SessionStartUtcTicks = _sessionStart.Ticks;
        s.XpTotal = _xpTotal;
        s.LumTotal = _lumTotal;
        s.RadTotal = _radTotal;
        s.KillsTotal = _kills;
        s.DeathsTotal = _deaths;
        s.KillXp = _killXp;
        s.XpKills = _xpKills;
        s.OpenKills = _openKills;
        s.KillWindowUntilUtcTicks = _killWindowUntil.Ticks;
        s.MaxLevel = _maxLevel;
        s.XpBase = _xpRise.Baseline;
        s.LumBase = _lumRise.Baseline;
        s.RadBase = _radRise.Baseline;
        s.BankedBase = _bankedRise.Baseline;
        s.DrawnBase = _drawnRise.Baseline;
        s.BankLumBase = _bankRise.Baseline;
        s.LumOwn = _lumOwn;
        s.BankIncome = _bankIncome;
        s.OwnSinceBank = _ownSinceBank;
        s.DeathCountBase = _deathCountRise.Baseline;
        s.DeathOpen = _deathOpenByHealth;
        s.RecentLum.Clear();
        foreach (var e in _recentLum) s.RecentLum.Add((e.At.Ticks, e.Amount));
    }

    /// <summary>Restore the session image verbatim — numbers, baselines, open kills and all.</summary>
    public void ApplyFrom(TrackerSessionState s)
    {
        Reset(new DateTime(s.SessionStartUtcTicks, DateTimeKind.Utc));
        _xpTotal = s.XpTotal;
        _lumTotal = s.LumTotal;
        _radTotal = s.RadTotal;
        _kills = s.KillsTotal;
        _deaths = s.DeathsTotal;
        _killXp = s.KillXp;
        _xpKills = s.XpKills;
        _openKills = s.OpenKills;
        _killWindowUntil = new DateTime(s.KillWindowUntilUtcTicks, DateTimeKind.Utc);
        _maxLevel = s.MaxLevel;
        _xpRise.Restore(s.XpBase);
        _lumRise.Restore(s.LumBase);
        _radRise.Restore(s.RadBase);
        _bankedRise.Restore(s.BankedBase);
        _drawnRise.Restore(s.DrawnBase);
        _bankRise.Restore(s.BankLumBase);
        _lumOwn = s.LumOwn;
        _bankIncome = s.BankIncome;
        _ownSinceBank = s.OwnSinceBank;
        _deathCountRise.Restore(s.DeathCountBase);
        _deathOpenByHealth = s.DeathOpen;
        foreach (var (ticks, amount) in s.RecentLum)
        {
            _recentLum.Add((new DateTime(ticks, DateTimeKind.Utc), amount));
            _recentLumSum += amount;
        }
    }
}

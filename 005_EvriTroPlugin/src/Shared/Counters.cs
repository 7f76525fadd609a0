/*
 * Counts kills from two sources: kill notices, each counted as it arrives, and corpses that a
 * burst of recent hits earned tokens for. OnHit and OnKillNotice join a volley of events no more
 * than 800 ms apart. Once it has two members, GrantTokens gives each victim in it tokens lasting
 * 15 s. OnCorpse spends a matching notice first, so a kill its notice counted is not counted
 * again, and counts a corpse only when a token is left. TrackerRise turns rising totals into
 * deltas, and TrackerSessionState holds fields with no behaviour.
 */
namespace EvriTro.Plugin.Shared;

internal sealed class KillCounter
{
    public enum CorpseResult { Notified, Counted, HitNotCounted, NotOurs }

    public const double VolleyGapMs = 800d;
    public const double TokenLifeMs = 15000d;
    public const double NoticeLifeMs = 20000d;
    public const double HitMemoryMs = 15000d;

    /// <summary>
    /// Notices not yet matched to a corpse; each expires after NoticeLifeMs.
    /// </summary>
    private readonly List<(string Message, DateTime At)> _notices = new();
    /// <summary>
    /// Tokens left and their expiry, per victim name, with names compared without case.
    /// </summary>
    private readonly Dictionary<string, (int Left, DateTime Until)> _tokens =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _lastHit = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hit claims per victim in the current volley, cleared when a new volley starts.
    /// </summary>
    private readonly Dictionary<string, int> _volley = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _volleyLast = DateTime.MinValue;
    private readonly List<string> _pruneScratch = new();
    private int _volleyMembers;

    public int Kills { get; private set; }
    public int NoticeKills { get; private set; }
    public int CorpseKills { get; private set; }

    public void OnKillNotice(string? message, DateTime now)
    {
        Kills++;
        NoticeKills++;
        Prune(now);
        _notices.Add((message ?? "", now));
        JoinVolley(now);
        // Credits the volley to one victim, so "Egg Guard" wins over "Egg"; a victim the volley's hits
        // already claim gets no second claim, since the notice and the hit are the same kill.
        string? longest = LongestRecentHitIn(message ?? "", now);
        if (longest != null && !_volley.ContainsKey(longest))
            _volley[longest] = 1;
        GrantTokens(now);
    }

    // A notice can name more than one creature: the longest name we recently hit wins.
    private string? LongestRecentHitIn(string message, DateTime now)
    {
        string? best = null;
        foreach ((string victim, DateTime at) in _lastHit)
        {
            // Only hits within HitMemoryMs qualify, and the name is matched as a substring of the
            // message in any case.
            if ((now - at).TotalMilliseconds > HitMemoryMs) continue;
            if (message.IndexOf(victim, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (best == null || victim.Length > best.Length) best = victim;
        }
        return best;
    }

    public void OnHit(string victim, DateTime now)
    {
        if (string.IsNullOrEmpty(victim)) return;
        JoinVolley(now);
        // Example: two hits on "Egg" 300 ms apart give two volley members and Egg = 2, so Egg
        // holds 2 tokens until 15 s after the second hit.
        _volley[victim] = _volley.TryGetValue(victim, out int v) ? v + 1 : 1;
        _lastHit[victim] = now;
        GrantTokens(now);
    }

    public CorpseResult OnCorpse(string? monsterName, DateTime now)
    {
        if (string.IsNullOrEmpty(monsterName)) return CorpseResult.NotOurs;
        Prune(now);

        // A matching notice takes precedence over a token.
        int at = -1;
        for (int i = 0; i < _notices.Count; i++)
            if (_notices[i].Message.IndexOf(monsterName, StringComparison.OrdinalIgnoreCase) >= 0) { at = i; break; }
        if (at >= 0)
        {
            _notices.RemoveAt(at);
            // The notice already counted this kill, so one token for the same name is spent as
            // well, so the volley's grant for this kill can't count a later corpse.
            if (_tokens.TryGetValue(monsterName, out (int Left, DateTime Until) spare) && spare.Left > 0)
                _tokens[monsterName] = (spare.Left - 1, spare.Until);
            return CorpseResult.Notified;
        }
        // Expired tokens are refused here even if Prune has not yet removed them.
        if (_tokens.TryGetValue(monsterName, out (int Left, DateTime Until) t) && t.Left > 0 && t.Until >= now)
        {
            _tokens[monsterName] = (t.Left - 1, t.Until);
            Kills++;
            CorpseKills++;
            return CorpseResult.Counted;
        }
        // The corpse was hit recently but has no token left, so it is reported without being
        // counted.
        if (_lastHit.TryGetValue(monsterName, out DateTime hit) && (now - hit).TotalMilliseconds <= HitMemoryMs)
            return CorpseResult.HitNotCounted;
        return CorpseResult.NotOurs;
    }

    public void Reset()
    {
        Kills = NoticeKills = CorpseKills = 0;
        _notices.Clear(); _tokens.Clear(); _lastHit.Clear(); _volley.Clear();
        _volleyMembers = 0; _volleyLast = DateTime.MinValue;
    }

    private void JoinVolley(DateTime now)
    {
        // The first event, measured from MinValue, or any event after a gap over 800 ms starts a
        // fresh volley.
        if ((now - _volleyLast).TotalMilliseconds > VolleyGapMs)
        {
            _volley.Clear();
            _volleyMembers = 0;
        }
        _volleyMembers++;
        _volleyLast = now;
    }

    // Only a volley of two or more events grants corpse tokens.
    private void GrantTokens(DateTime now)
    {
        if (_volleyMembers < 2) return;
        DateTime exp = now.AddMilliseconds(TokenLifeMs);
        foreach ((string name, int claimed) in _volley)
        {
            // A larger unexpired count is kept, and expired counts start from 0. Every name in the
            // volley gets the new expiry.
            int remaining = _tokens.TryGetValue(name, out (int Left, DateTime Until) cur) && cur.Until >= now
                ? cur.Left : 0;
            _tokens[name] = (Math.Max(remaining, claimed), exp);
        }
    }

    private void Prune(DateTime now)
    {
        _notices.RemoveAll(n => (now - n.At).TotalMilliseconds > NoticeLifeMs);
        // Expired tokens and stale hits are swept only once the maps pass 32 and 64 entries, which
        // bounds their size. Readers check expiry themselves.
        if (_tokens.Count > 32)
        {
            _pruneScratch.Clear();
            foreach (var kvp in _tokens)
                if (kvp.Value.Until < now) _pruneScratch.Add(kvp.Key);
            foreach (string k in _pruneScratch) _tokens.Remove(k);
        }
        if (_lastHit.Count > 64)
        {
            _pruneScratch.Clear();
            foreach (var kvp in _lastHit)
                if ((now - kvp.Value).TotalMilliseconds > HitMemoryMs) _pruneScratch.Add(kvp.Key);
            foreach (string k in _pruneScratch) _lastHit.Remove(k);
        }
    }
}

internal struct TrackerRise
{
    private long _last;
    private bool _seen;

    // The growth since the last reading. A decrease or the first reading gives 0 and
    // becomes the new baseline.
    public long Take(long value)
    {
        // Example: a first Take(100) gives 0, Take(150) gives 50, then Take(120) gives 0 and 120
        // becomes the baseline.
        long delta = _seen && value > _last ? value - _last : 0;
        _last = value;
        _seen = true;
        return delta;
    }

    /// <summary>
    /// Only the flag is cleared, so the next Take returns 0 whatever _last holds.
    /// </summary>
    public void Clear() => _seen = false;

    // The last reading, or null before the first one.
    public readonly long? Baseline => _seen ? _last : null;

    public void Restore(long? baseline)
    {
        // Restoring null acts like Clear, while a value makes the next Take measure growth from
        // it.
        _seen = baseline.HasValue;
        _last = baseline ?? 0;
    }
}

internal sealed class TrackerSessionState
{
    public int ProcessId;
    public long ProcessStartUtcTicks;
    public uint CharacterId;
    public long SavedUtcTicks;

    public long SessionStartUtcTicks;
    public long XpTotal, LumTotal, RadTotal;
    public int KillsTotal, DeathsTotal;

    public long KillXp;
    public int XpKills;
    public int OpenKills;
    public long KillWindowUntilUtcTicks;

    public bool MaxLevel;

    /// <summary>
    /// These bases have the nullable shape that TrackerRise.Baseline gives and Restore takes.
    /// </summary>
    public long? XpBase, LumBase, RadBase, BankedBase, DrawnBase, BankLumBase;
    public long LumOwn, BankIncome, OwnSinceBank;

    public long? DeathCountBase;
    public bool DeathOpen;

    // Recent loot entries: (when, banked amount).
    public List<(long AtUtcTicks, long Banked)> RecentLum = new();
}

using System.Diagnostics;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.Shared;

/// <summary>
/// Owns this plugin's session statistics and their save/restore. Everything is observed from
/// the plugin's own event callbacks. Pure logic (clock, accumulators) lives in
/// <see cref="SessionStats"/>; this class handles persistence and the publication of an
/// immutable <see cref="SessionStatsView"/>.
/// </summary>
internal sealed class SessionStatsTracker
{
    // ACE server property "int" ids.
    private const uint Int64TotalExperience = 1;      // AceObject.AceObjectProperty.Int64TotalExperience
    private const uint Int64AvailableLuminance = 6;   // AceObject.AceObjectProperty.Int64AvailableLuminance
    private const uint Int64BankedLuminance = 9005;   // AceObject.AceObjectProperty.Int64BankedLuminance
    private const uint Int64RadianceEarned = 9101;    // AceObject.AceObjectProperty.Int64RadianceEarned
    private const uint Int64LuminanceBanked = 9102;   // AceObject.AceObjectProperty.Int64LuminanceBanked
    private const uint Int64LuminanceDrawn = 9103;    // AceObject.AceObjectProperty.Int64LuminanceDrawn
    private const uint IntNumDeaths = 43;             // AceObject.AceObjectProperty.IntNumDeaths

    private readonly EvriTroHost _host;
    private readonly string _tag;
    private readonly string _saveDirectory;

    private uint _playerId;
    private bool _loggedIn;
    private bool _active;
    private volatile bool _pendingReset;    // any thread may request; applied on the game thread
    private long _nextPollMs;
    private DateTime _nextSaveUtc;
    private bool _saveFailedLogged;

    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(30);
    private const long PollIntervalMs = 500;
    private const double CorpseNameWaitSec = 3.0;
    private const int MaxPendingCorpses = 256;
    private const int MaxCorpseLogLines = 40;   // per session
    private int _corpseLogCount;

    // Cached once per process: Process.StartTime isn't free and never changes after startup.
    private static long? _processStartTicks;

    private readonly SessionStats _stats = new();
    private readonly List<(uint ObjectId, DateTime EventUtc)> _pendingCorpses = new();

    private volatile SessionStatsView _view = SessionStatsView.Empty;

    public SessionStatsTracker(EvriTroHost host, string tag, string saveDirectory)
    {
        _host = host;
        _tag = tag;
        _saveDirectory = saveDirectory;
    }

    /// <summary>Latest immutable snapshot. Safe from any thread.</summary>
    public SessionStatsView View => _view;

    /// <summary>True once a live session exists. Game thread only.</summary>
    public bool Active => _active;

    /// <summary>Request that everything be cleared back to the defaults. Any thread (flag).</summary>
    public void RequestReset() => _pendingReset = true;

    /// <summary>Persist one last time (plugin shutdown). Game thread.</summary>
    public void Shutdown()
    {
        // Nothing is written without a live session, so a shutdown while inactive leaves any
        // earlier save file as it was.
        if (_active)
            SaveSession();
    }

    /// <summary>
    /// Once per frame (game thread): follows login and logout, applies a pending reset, polls the
    /// player's properties, resolves corpse names, publishes the view and saves now and then.
    /// </summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;
        uint id = _host.GetPlayerId();
        if (id == 0 || id != _playerId || !_loggedIn)
        {
            // Logout, or another character: the session that was live is saved first.
            if (_active)
                SaveSession();
            _active = _loggedIn = false;
            if (id == 0)
                return;
            _playerId = id;
            CleanupSavedSessions();
            if (!TryRestoreSession())
                _stats.Reset(now);
            _active = _loggedIn = true;
            _pendingCorpses.Clear();
            _corpseLogCount = 0;
            _nextPollMs = 0;
            _nextSaveUtc = now + SaveInterval;
        }

        if (_pendingReset)
        {
            _pendingReset = false;
            _stats.Reset(now);
            DeleteSavedSession();
            _corpseLogCount = 0;
        }

        long nowMs = Environment.TickCount64;
        if (nowMs >= _nextPollMs)
        {
            _nextPollMs = nowMs + PollIntervalMs;
            Poll(now);
        }

        ResolveCorpses(now);
        _view = _stats.View(now);

        if (now >= _nextSaveUtc)
        {
            _nextSaveUtc = now + SaveInterval;
            SaveSession();
        }
    }

    private void Poll(DateTime now)
    {
        _stats.Sample(new SessionSample(Read(Int64TotalExperience), Read(Int64AvailableLuminance),
            Read(Int64BankedLuminance), Read(Int64LuminanceBanked), Read(Int64LuminanceDrawn),
            Read(Int64RadianceEarned)), now);
        if (_host.TryGetObjectIntProperty(_playerId, IntNumDeaths, out int deaths))
            _stats.OnDeathCount(deaths);
        if (_host.TryGetPlayerVitals(out uint hp, out uint hpMax, out _, out _, out _, out _))
            _stats.OnPlayerHealth(hp, hpMax);
    }

    private long? Read(uint key) => _host.TryGetObjectInt64Property(_playerId, key, out long v) ? v : null;

    /// <summary>A named candidate is judged at once; a nameless one waits up to CorpseNameWaitSec.</summary>
    private void ResolveCorpses(DateTime now)
    {
        // In arrival order, so corpses are counted in the order they appeared.
        for (var k = 0; k < _pendingCorpses.Count;)
        {
            var (objectId, eventUtc) = _pendingCorpses[k];
            if (!_host.TryGetObjectName(objectId, out var name) || string.IsNullOrEmpty(name))
            {
                if ((now - eventUtc).TotalSeconds > CorpseNameWaitSec)
                    _pendingCorpses.RemoveAt(k);
                else
                    k++;
                continue;
            }
            _pendingCorpses.RemoveAt(k);
            if (CombatText.CorpseOwnerName(name) is not { } owner)
                continue;
            var result = _stats.OnCorpse(owner, eventUtc);
            if (_corpseLogCount < MaxCorpseLogLines)
            {
                _corpseLogCount++;
                _host.Log($"{_tag} {name}: {result}");
            }
        }
    }

    /// <summary>Feeds "kill:" classifications from the chat parser (game thread).</summary>
    public void OnKillNotification(string deathMessage)
    {
        if (_active)
            _stats.OnKillNotice(deathMessage, DateTime.UtcNow);
    }

    /// <summary>Feeds a chat-window line to the hit and luminance readers (game thread).</summary>
    public void OnChatWindowText(string text)
    {
        if (_active)
            _stats.OnChat(text, DateTime.UtcNow);
    }

    /// <summary>CREATE_OBJECT: remember the new object as a candidate corpse.</summary>
    public void OnCreateObject(uint objectId)
    {
        // Object id 0 is never tracked, and creations seen before a session is live are dropped.
        if (!_active || objectId == 0)
            return;
        // Keep the pending list bounded: the oldest entry goes first.
        if (_pendingCorpses.Count >= MaxPendingCorpses)
            _pendingCorpses.RemoveAt(0);
        // Appending keeps the list in arrival order, which is what lets RemoveAt(0) above evict
        // the oldest candidate.
        _pendingCorpses.Add((objectId, DateTime.UtcNow));
    }

    /// <summary>DELETE_OBJECT: an object id is being recycled.</summary>
    public void OnDeleteObject(uint objectId)
    {
        // Walks backwards so RemoveAt never shifts an entry not yet visited. Every entry with this
        // id is removed, and this runs even when no session is live.
        for (var k = _pendingCorpses.Count - 1; k >= 0; k--)
            if (_pendingCorpses[k].ObjectId == objectId)
                _pendingCorpses.RemoveAt(k);
    }

    /// <summary>
    /// Start of this process as UTC ticks, or 0 when unknown. Used to tell a resume within
    /// the same client process apart from a fresh start (see
    /// <see cref="TrackerSessionStore.ShouldRestore"/>).
    /// </summary>
    private static long ProcessStartTicks
    {
        get
        {
            // A cached 0 also counts, so a failed lookup is not retried for the rest of the
            // process.
            if (_processStartTicks is { } cached)
                return cached;
            long ticks;
            try
            {
                // The Process object is disposed right away; only its start time is kept.
                using var process = Process.GetCurrentProcess();
                // Stored as UTC so it compares with the other UTC ticks whatever the local time
                // zone.
                ticks = process.StartTime.ToUniversalTime().Ticks;
            }
            catch
            {
                // Any failure to read the start time becomes 0, meaning unknown, instead of
                // throwing into the save or restore path.
                ticks = 0;
            }
            _processStartTicks = ticks;
            return ticks;
        }
    }


    /// <summary>
    /// Persist the current session for this process + character. Everything is UTC;
    /// the saved time lets a later load judge how old the save is.
    /// </summary>
    private void SaveSession()
    {
        // Saves are per character, so nothing is written until a character id is known.
        if (_playerId == 0)
            return;

        try
        {
            // One timestamp is shared by the save time and the captured stats, so the two always
            // agree.
            var now = DateTime.UtcNow;
            var state = new TrackerSessionState
            {
                ProcessId = Environment.ProcessId,
                ProcessStartUtcTicks = ProcessStartTicks,
                CharacterId = _playerId,
                SavedUtcTicks = now.Ticks,
            };
            _stats.CaptureInto(state, now);
            TrackerSessionStore.Save(_saveDirectory, state);
            // A success re-arms the one-time failure log, so a later failure is reported again.
            _saveFailedLogged = false;
        }
        catch (Exception ex)
        {
            // Never break play because state can't be saved; surface it once.
            if (!_saveFailedLogged)
            {
                _saveFailedLogged = true;
                _host.Log($"{_tag} Couldn't save the session: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Restores the last session for this process + character, if there is one worth resuming.
    /// </summary>
    private bool TryRestoreSession()
    {
        if (_playerId == 0)
            return false;

        try
        {
            var processId = Environment.ProcessId;
            // Stats are applied only after both the load and ShouldRestore accept the save. If
            // either refuses, the current stats stay untouched.
            if (!TrackerSessionStore.TryLoad(_saveDirectory, processId, _playerId, out var state))
                return false;
            if (!TrackerSessionStore.ShouldRestore(
                    state, processId, ProcessStartTicks, _playerId, DateTime.UtcNow))
                return false;

            _stats.ApplyFrom(state);
            return true;
        }
        catch (Exception ex)
        {
            // A bad file never stops tracking; it just starts fresh, and says so.
            _host.Log($"{_tag} Couldn't read the saved session, starting fresh: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>A deliberate reset throws the save away, so it can't come back.</summary>
    private void DeleteSavedSession()
    {
        if (_playerId == 0)
            return;
        try
        {
            // Keyed by process id and character, the same pair that TryLoad uses.
            TrackerSessionStore.Delete(_saveDirectory, Environment.ProcessId, _playerId);
        }
        catch (Exception ex)
        {
            _host.Log($"{_tag} Couldn't delete the saved session: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Sweeps stale saved-session files.</summary>
    private void CleanupSavedSessions()
    {
        try
        {
            TrackerSessionStore.Cleanup(_saveDirectory, Environment.ProcessId, DateTime.UtcNow);
        }
        catch
        {
            // Housekeeping only: never worth surfacing.
        }
    }
}

/*
 * Drives sorting from the host's frame. Tick finds the character by name; on a change it drops all
 * per-character state and loads that character's rules from JSON. It then reads the inventory,
 * keeps rules bound to packs, and either judges the move already sent or asks the planner for one
 * and sends it. At most one move is in flight. Its outcome sets the next send time or adds to a
 * per-item failure count that delays retries and at last blocks the item.
 */
using System.Text.Json;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>
/// Runs the sort: each frame it reads the inventory, binds the rules to packs, asks the planner for
/// the next move and sends it (GapMs apart for auto-sort, at once for a job), judges the move in
/// flight, and pauses while DalvizoAi fights unless SortInCombat. Rules and settings are saved per
/// character.
/// </summary>
internal sealed class SortController
{
    /// <summary>
    /// The log keeps only the last eight notes; older ones drop from the front.
    /// </summary>
    private const int MaxLog = 8;
    /// <summary>
    /// From an item's fifth failure in a row, it waits MoveTracker.BlockMs instead of the growing
    /// backoff.
    /// </summary>
    private const int FailuresBeforeBlock = 5;
    /// <summary>
    /// IncludeFields makes the JSON carry public fields of SortData as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private readonly EvriTroHost _host;
    private readonly string _folder;
    private readonly InventoryReader _reader = new();
    private readonly List<string> _log = new();
    /// <summary>
    /// When each main-pack item was first read, in TickCount64 ms; this feeds the settle wait.
    /// </summary>
    private readonly Dictionary<uint, long> _firstSeen = new();
    /// <summary>
    /// Per item: failures so far and the time before which it isn't tried. A success removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<uint, (int Failures, long Until)> _blocked = new();
    private string _character = "";
    /// <summary>
    /// The layout the rules were last bound for; an empty string forces a rebind.
    /// </summary>
    private string _layout = "";
    private bool _readOnce;
    private MoveInFlight? _inFlight;
    private long _nextMoveMs;
    private SortScope? _job;
    /// <summary>
    /// A job and an unpack exclude each other, since starting one clears the other; an _unpack of 0
    /// means every side pack.
    /// </summary>
    private int? _unpack;

    public SortController(EvriTroHost host, string folder)
    {
        _host = host;
        _folder = folder;
        Abilities = new SortAbilities { ReadOrder = host.HasContainerOrder, PlaceMoves = true, Merge = true };
    }

    public SortData Data { get; private set; } = new();
    public SortPlanner Planner { get; } = new();
    public SortAbilities Abilities { get; }
    public DalvizoAiActivity? LastBot { get; private set; }
    public bool Paused { get; private set; }
    public string Status { get; private set; } = "";
    public IReadOnlyList<string> Log => _log;
    public string Character => _character;

    private void Note(string line)
    {
        _log.Add(line);
        if (_log.Count > MaxLog) _log.RemoveAt(0);
        _host.Log("[BrivoVo] " + line);
    }

    /// <summary>
    /// Characters not allowed in file names are dropped, not replaced: the name is split on them
    /// and joined back together.
    /// </summary>
    private string FileOf(string character) => Path.Combine(_folder, string.Concat(character.Split(Path.GetInvalidFileNameChars())) + ".json");

    public void Save()
    {
        // With no character there is nothing to save to.
        if (_character.Length == 0) return;
        try
        {
            File.WriteAllText(FileOf(_character), JsonSerializer.Serialize(Data, Json));
        }
        catch (Exception ex)
        {
            _host.Log($"[BrivoVo] rules not saved: {ex.Message}");
        }
    }

    private void Load(string character)
    {
        _character = character;
        _reader.Reset();
        _firstSeen.Clear();
        _blocked.Clear();
        _layout = "";
        _readOnce = false;
        _inFlight = null;
        _job = null;
        _unpack = null;
        // All the old character's state is dropped before the read, including a move in flight, so
        // that move is never judged against the new character. A missing file, a failed read or
        // null JSON gives default data.
        try
        {
            var file = FileOf(character);
            Data = File.Exists(file) ? JsonSerializer.Deserialize<SortData>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (Exception ex)
        {
            _host.Log($"[BrivoVo] rules not read: {ex.Message}");
            Data = new();
        }
        SortRule.Loaded(Data.Rules);
    }

    public void SetAuto(bool on)
    {
        Data.Settings.Auto = on;
        Save();
    }

    public void StartJob(SortScope scope)
    {
        _job = scope;
        _unpack = null;
        _nextMoveMs = 0;
    }

    /// <summary>Empties side pack n (null: every side pack) into the main pack; auto-sort goes off first.</summary>
    public void StartUnpack(int? pack)
    {
        // SetAuto also saves, so auto-sort stays off after a restart.
        SetAuto(false);
        _unpack = pack ?? 0;
        _job = null;
        _nextMoveMs = 0;
    }

    public void Tick()
    {
        long now = Environment.TickCount64;
        uint player = _host.GetPlayerId();
        string name = player != 0 && _host.TryGetObjectName(player, out var n) ? n : "";
        // An empty name, out of world or unreadable, still goes through Load and clears the state,
        // and then Tick stops.
        if (name != _character) Load(name);
        if (name.Length == 0) return;
        LastBot = DalvizoAiActivityReader.Read(_host);
        // A null read means the inventory isn't ready, and nothing is planned this frame.
        if (_reader.Read(_host) is not { } inv) return;
        // Without an order the client knows, packs are sorted by id, so their numbering stays
        // stable from frame to frame.
        if (inv.OrderSource != PackOrderSource.Known) inv.Packs.Sort((a, b) => a.Id.CompareTo(b.Id));
        BindRules(inv);
        // What the first read finds has settled; what arrives after waits the settle time.
        foreach (var item in inv.Main.Items) _firstSeen.TryAdd(item.Id, _readOnce ? now : long.MinValue / 2);
        _readOnce = true;

        // While a move is pending nothing else is planned; once it ends, planning goes on in the
        // same frame.
        if (_inFlight != null && !Judge(inv, now)) return;

        var s = Data.Settings;
        bool ordering = s.OrderInPacks && Abilities.ReadOrder && Abilities.PlaceMoves;
        var move = Planner.Plan(inv, Data, _job ?? SortScope.All, _unpack, ordering,
            item => _job != null || now - _firstSeen.GetValueOrDefault(item.Id, long.MinValue / 2) >= s.SettleSec * 1000L,   // a job doesn't wait
            item => _blocked.TryGetValue(item.Id, out var b) && now < b.Until);
        // Only the Combat flag pauses sorting. With no bot table, LastBot is null and nothing
        // pauses.
        Paused = LastBot is { } bot && (bot & DalvizoAiActivity.Combat) != 0 && !s.SortInCombat;
        bool running = _job != null || _unpack != null || s.Auto;
        // Status is set before the gap check, so it stays current between moves.
        Status = Paused ? "Paused: DalvizoAi is fighting" : running ? (move == null ? "Sorted" : "Sorting") : "Off";
        if (Paused || !running || now < _nextMoveMs) return;
        if (move == null)
        {
            // A job waits for the items it retries after their backoff.
            if (_blocked.Values.Any(b => now < b.Until && b.Failures < FailuresBeforeBlock)) return;
            // Only jobs and unpacks note that they have ended. Auto-sort just idles and stays on,
            // and items that have reached the block don't hold a job back.
            if (_job != null || _unpack != null) Note(_unpack != null ? "Emptied." : "Sorted.");
            _job = null;
            _unpack = null;
            return;
        }
        Send(move, now);
    }

    /// <summary>Ties rules to the packs they name whenever the pack layout changes.</summary>
    private void BindRules(SortInventory inv)
    {
        // Until PackFix judges the inventory ready, _layout is left as it is, so binding runs on
        // the first ready frame.
        if (!PackFix.Ready(inv)) return;
        var layout = PackFix.Layout(inv);
        bool changed = false;
        if (layout != _layout)
        {
            _layout = layout;
            var notes = PackFix.Apply(Data.Rules, inv, false, Array.Empty<SortRule>(), out int bound);
            notes.ForEach(Note);
            changed = bound > 0;
        }
        // Saves when Sync reports a change or the rebind bound any rule.
        if (PackFix.Sync(Data.Rules, inv) || changed) Save();
    }

    private void Send(SortMove move, long now)
    {
        int errorSeq = _host.RefusalSeq;   // before the send, so a refusal it draws counts as new
        // A nonzero MergeInto sends a merge into that stack; otherwise a move to Dest at
        // Placement.
        bool sent = move.MergeInto != 0
            ? _host.MergeStack(move.Item.Id, move.MergeInto)
            : _host.MoveObject(move.Item.Id, move.Dest.Id, move.Placement);
        if (!sent)
        {
            // A move that couldn't be sent counts as a failure, just like a refused one.
            Fail(move.Item, "couldn't be sent", now);
            return;
        }
        _inFlight = new MoveInFlight { Move = move, SentMs = now, ErrorSeqAtSend = errorSeq, StackAtSend = move.Item.Stack };
    }

    /// <summary>The move in flight: true once it is over (done or failed), false while pending.</summary>
    private bool Judge(SortInventory inv, long now)
    {
        var m = _inFlight!;
        uint id = m.Move.Item.Id;
        // The container is only trusted when the item can be found; otherwise the container is
        // UnknownContainer and the slot -1.
        bool exists = _host.TryGetObjectOwnershipInfo(id, out uint container, out uint wielder, out _);
        _host.TryGetLastRefusal(out uint error, out uint eventType, out uint errorObject);
        var o = new MoveObservation
        {
            Exists = exists,
            Stack = _host.TryGetObjectIntProperty(id, 12, out int stack) ? stack : 1,
            Container = exists ? container : MoveTracker.UnknownContainer,
            Slot = exists ? _reader.SlotOf(_host, container, id) : -1,
            Wielder = wielder,
            ErrorSeq = _host.RefusalSeq,
            Error = error,
            ErrorObject = errorObject,
            ErrorEventType = eventType,
        };
        var outcome = MoveTracker.Observe(m, in o, now);
        // Pending: Tick returns without planning.
        if (outcome == MoveOutcome.Pending) return false;
        _inFlight = null;
        if (outcome == MoveOutcome.Done)
        {
            _blocked.Remove(id);
            Note($"{m.Move.Item.Name}: {(m.Move.Kind == MoveKind.Stack ? "joined" : "moved to")} the {(m.Move.Dest == inv.Main || m.Move.Dest.Id == inv.Main.Id ? "main pack" : m.Move.Dest.Name)}");
            // After a success, auto-sort waits GapMs; a job or unpack sends its next move straight
            // away.
            _nextMoveMs = now + (_job == null && _unpack == null ? Data.Settings.GapMs : 0);
        }
        else
            Fail(m.Move.Item, outcome switch
            {
                MoveOutcome.Refused => "refused by the server",
                MoveOutcome.TooBusy => "the game is too busy",
                _ => "no answer",
            }, now);
        return true;
    }

    /// <summary>The item waits the backoff, and after repeated failures the block time.</summary>
    private void Fail(SortItem item, string why, long now)
    {
        int failures = _blocked.GetValueOrDefault(item.Id).Failures + 1;
        // The first failure waits BackoffMs(1). The fifth and every later one wait BlockMs, and a
        // success resets the count.
        long wait = failures >= FailuresBeforeBlock ? MoveTracker.BlockMs : MoveTracker.BackoffMs(failures);
        _blocked[item.Id] = (failures, now + wait);
        // Dividing by 1000 truncates, so a wait under a second shows as 0 s.
        Note($"{item.Name}: {why}; tried again in {wait / 1000} s");
    }
}

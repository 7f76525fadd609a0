using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EvriTro.Plugin.Shared;

/* A command's reply: one chat line per text line, written through the given
   write function. A line that cannot be written at once is queued and written
   later by Flush; failures and quiet lines also go to the log sink, and a
   queue at its bound drops further lines to the log. */
public sealed class CommandReply
{
    public const int OkChatType = 1;
    public const int FailChatType = 2;
    public const int MaxQueued = 128;
    public const int MaxTries = 90;

    /// <summary>
    /// Called with a formatted line and OkChatType or FailChatType, and returns whether the line
    /// went out. A throw counts as false.
    /// </summary>
    private readonly Func<string, int, bool> _write;
    private readonly Action<string>? _log;
    private readonly ConcurrentQueue<(string Text, int Type)> _queue = new();
    /// <summary>
    /// Counts failed passes for the current queue head and is reset whenever that head leaves.
    /// </summary>
    private int _tries;
    private int _count;

    public CommandReply(string tag, Func<string, int, bool> write, Action<string>? log = null)
    {
        Tag = tag ?? string.Empty;
        _write = write ?? throw new ArgumentNullException(nameof(write));
        _log = log;
    }

    public string Tag { get; }

    /// <summary>
    /// Counts only queued lines. Lines written directly or sent to the log are not counted.
    /// </summary>
    public int Pending => _queue.Count;

    // Replies that admitted at least one line, ever.
    public int Count => Volatile.Read(ref _count);

    public void Ok(string text, bool quiet = false) => Add(text, OkChatType, quiet);

    public void Fail(string text) => Add(text, FailChatType, quiet: false);

    // One verdict line; Ok takes the caller's quiet flag, Fail is routed.
    public void Say(bool ok, string text, bool quiet = false) => Add(text, ok ? OkChatType : FailChatType, quiet && ok);

    // A single line exactly as it would be written, tag included.
    public string Format(string text)
    {
        var body = (text ?? string.Empty).Trim();
        // A line that already starts with '[' is taken to carry its own tag and is left untagged.
        if (body.Length > 0 && body[0] == '[')
        {
            return body;
        }

        return Tag.Length == 0 ? body : Tag + " " + body;
    }

    // Writes at most one line (so a full client queue cannot starve its frame),
    // returning whether that line went out; a line that will not go out in
    // MaxTries passes is dropped to the log rather than head the queue forever.
    public bool Flush()
    {
        if (!_queue.TryPeek(out var line))
        {
            return false;
        }

        if (TryWrite(line.Text, line.Type))
        {
            _queue.TryDequeue(out _);
            _tries = 0;
            return true;
        }

        // The 90th failed pass drops the head to the log, and the next line starts with a fresh
        // count.
        if (++_tries >= MaxTries)
        {
            _queue.TryDequeue(out _);
            _tries = 0;
            _log?.Invoke("(not shown in chat) " + line.Text);
        }

        return false;
    }

    private bool TryWrite(string line, int type)
    {
        try
        {
            return _write(line, type);
        }
        catch
        {
            return false;
        }
    }

    public void Clear()
    {
        // Queued lines are discarded without being logged.
        while (_queue.TryDequeue(out _))
        {
        }

        _tries = 0;
    }

    private void Add(string text, int type, bool quiet)
    {
        // CR is dropped and tabs become spaces before the split on LF. Blank lines are skipped and
        // do not count as admitted.
        var lines = (text ?? string.Empty).Replace("\r", string.Empty).Replace('\t', ' ').Split('\n');
        var admitted = false;
        foreach (var raw in lines)
        {
            if (raw.Trim().Length == 0)
            {
                continue;
            }

            var line = Format(raw);
            admitted = true;

            // A failure is always logged, whatever the caller asked.
            if (quiet || type == FailChatType)
            {
                _log?.Invoke(line);
            }

            if (quiet)
            {
                continue;
            }

            // An empty queue means one direct write attempt; non-empty queues
            // keep order and are written by Flush.
            if (_queue.IsEmpty && TryWrite(line, type))
            {
                continue;
            }

            // This is reached when the direct write failed or lines are already waiting. At
            // MaxQueued the line goes only to the log.
            if (_queue.Count >= MaxQueued)
            {
                _log?.Invoke("(chat queue full) " + line);
            }
            else
            {
                _queue.Enqueue((line, type));
            }
        }

        if (admitted)
        {
            // Counted once per call, whether its lines were written, queued, quiet or dropped.
            Interlocked.Increment(ref _count);
        }
    }

    // The knob grammar, spoken once: "park shown." / "boss hidden."
    public static string Shown(string what, bool shown) => what + " " + (shown ? "shown" : "hidden") + ".";

    public static string OnOff(bool on) => on ? "on" : "off";
}

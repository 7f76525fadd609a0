using System;

namespace EvriTro.Plugin.BrivoVo.Sorting;

/// <summary>A move being waited on.</summary>
internal sealed class MoveInFlight
{
    public SortMove Move;
    /// <summary>When it was sent, in milliseconds.</summary>
    public long SentMs;
    /// <summary>The error counter at the time it went out, so a failure it raised later can be told from an old one.</summary>
    public int ErrorSeqAtSend;
    /// <summary>The stack size at the time it went out, for telling a stack has moved on.</summary>
    public int StackAtSend;
}

/// <summary>
/// The judgement of one move, separated out so it can be tested without the game.
/// </summary>
/// <remarks>
/// A move is judged by watching the object: it is done once the object is where the move sends
/// it, refused when the game reports an error for it, and timed out when neither happens within
/// TimeoutMs.
/// </remarks>
internal static class MoveTracker
{
    public const long TimeoutMs = 5_000;
    public const long BlockMs = 60_000;

    /// <summary>The longest the pause grows to, even across repeated failures.</summary>
    public const long MaxBackoffMs = 30_000;
    public const uint UnknownContainer = 0xFFFFFFFFu;
    public const uint EventInventoryServerSaveFailed = 0x0A0u;
    public const uint ErrorYoureTooBusy = 0x1Du;
    public const uint ErrorTooManyActions = 0x45u;

    public static MoveOutcome Observe(MoveInFlight m, in MoveObservation o, long nowMs)
    {
        SortMove move = m.Move;

        // An object that no longer exists has gone, which counts as done.
        if (!o.Exists) return MoveOutcome.Done;

        switch (move.Kind)
        {
            case MoveKind.Stack:
                if (o.Stack < m.StackAtSend) return MoveOutcome.Done;
                break;

            // A reorder is done once the item sits at its slot in the destination, or has left
            // for another known container.
            case MoveKind.Reorder:
                if (o.Container == move.Dest.Id && o.Slot == move.Placement) return MoveOutcome.Done;
                if (o.Container != move.Dest.Id && o.Container != UnknownContainer) return MoveOutcome.Done;
                break;

            default:
                if (o.Container == move.Dest.Id && o.Wielder == 0) return MoveOutcome.Done;
                if (move.MergeInto != 0 && o.Stack < m.StackAtSend) return MoveOutcome.Done;
                break;
        }

        // A failure only counts if it happened since the move went out.
        if (o.ErrorSeq != 0 && o.ErrorSeq != m.ErrorSeqAtSend)
        {
            if (o.Error is ErrorYoureTooBusy or ErrorTooManyActions) return MoveOutcome.TooBusy;

            // An error naming the item, or a failed inventory save, is this move's refusal.
            if (o.ErrorObject == move.Item.Id || o.ErrorEventType == EventInventoryServerSaveFailed)
                return MoveOutcome.Refused;

            // Any other error leaves the verdict to the timeout.
        }

        if (nowMs - m.SentMs < TimeoutMs) return MoveOutcome.Pending;
        return MoveOutcome.TimedOut;
    }

    /// <summary>The pause for this many failures in a row: starting at 2 seconds then doubling, up to MaxBackoffMs.</summary>
    public static long BackoffMs(int failuresInARow)
    {
        if (failuresInARow <= 0) return 0;
        int exp = Math.Min(failuresInARow - 1, 10);
        return Math.Min(2000L << exp, MaxBackoffMs);
    }
}

using System;

namespace EvriTro.Plugin.BrivoVo.Sorting;

// The in-flight move and the snapshot taken when it was sent.
internal sealed class MoveInFlight
{
    public SortMove Move;
    public long SentMs;

    // Snapshot at send time: the error seq and the item's stack size.
    public int ErrorSeqAtSend;
    public int StackAtSend;
}

// How long a move may take to show before it counts as failed, and the longer block that
// follows before the sorter tries that move again.
internal static class MoveTracker
{
    public const long TimeoutMs = 5000;
    public const long BlockMs = 60000;

    // While the server keeps answering "too busy" the session backs off in steps up to this cap.
    public const long MaxBackoffMs = 30000;

    /// <summary>
    /// Sentinel for an observation whose container could not be read.
    /// </summary>
    public const uint UnknownContainer = uint.MaxValue;

    // "Inventory save failed", carried in the error-event type.
    public const uint EventInventoryServerSaveFailed = 160;

    // Server messages, matched as numbers: "you're too busy" and "doing too many things at once".
    public const uint ErrorYoureTooBusy = 29;
    public const uint ErrorTooManyActions = 69;

    /// <summary>
    /// Success checks come before refusals, so a move already seen in place is Done even if an
    /// error arrives later. Timeout is decided last.
    /// </summary>
    public static MoveOutcome Observe(MoveInFlight m, in MoveObservation o, long nowMs)
    {
        SortMove mv = m.Move;
        if (!o.Exists)
            return MoveOutcome.Done;   // a merge consumed the moved item

        switch (mv.Kind)
        {
            case MoveKind.Stack:
                // The moved stack shrank: it went into the destination.
                if (o.Stack < m.StackAtSend) { return MoveOutcome.Done; }
                break;
            case MoveKind.Reorder:
                // Confirmed where the drag was dropped: the exact pack at the exact position.
                // Only a concrete different pack settles it otherwise; an unknown container is
                // not a denial.
                if (o.Container == mv.Dest.Id && o.Slot == mv.Placement) { return MoveOutcome.Done; }
                if (o.Container != mv.Dest.Id && o.Container != UnknownContainer) { return MoveOutcome.Done; }
                break;
            default:
                // Any other kind is done once the item sits in the destination and nothing wields
                // it.
                if (o.Container == mv.Dest.Id && o.Wielder == 0) { return MoveOutcome.Done; }
                // A merge also counts once the moved stack shrank.
                if (mv.MergeInto != 0 && o.Stack < m.StackAtSend) { return MoveOutcome.Done; }
                break;
        }

        // A refusal posted after the move was sent.
        if (o.ErrorSeq != 0 && o.ErrorSeq != m.ErrorSeqAtSend)
        {
            // Busy messages come before the item match: they carry no object id.
            if (o.Error == ErrorYoureTooBusy || o.Error == ErrorTooManyActions)
                return MoveOutcome.TooBusy;
            // A failed inventory save refuses the move even when the error names no object.
            if (o.ErrorObject == mv.Item.Id
                || o.ErrorEventType == EventInventoryServerSaveFailed)
                return MoveOutcome.Refused;
        }

        // Example: sent at 1000, still Pending at 5999, TimedOut from 6000.
        if (nowMs - m.SentMs < TimeoutMs) { return MoveOutcome.Pending; }
        return MoveOutcome.TimedOut;
    }

    /// <summary>
    /// 1 failure gives 2000 ms, 2 gives 4000, 3 gives 8000, 4 gives 16000, 5 or more gives 30000.
    /// C# masks a long shift to 6 bits, so without the cap of 10 a count of 65 would shift by 0 and
    /// wait only 2000 ms.
    /// </summary>
    public static long BackoffMs(int failuresInARow)
    {
        if (failuresInARow <= 0)
            return 0;
        int shift = Math.Min(failuresInARow - 1, 10);
        return Math.Min(2000L << shift, MaxBackoffMs);
    }
}

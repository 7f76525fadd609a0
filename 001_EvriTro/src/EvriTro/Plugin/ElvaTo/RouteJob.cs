using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>What a job is doing right now.</summary>
internal enum RouteJobState { Queued, Working, Done, Failed }

/// <summary>
/// One queued, running or finished job. Mutated under
/// <see cref="RouteJobTable"/>'s lock.
/// </summary>
internal sealed class RouteJob
{
    public int Id;
    public RouteRequest Request = new();
    public RouteJobState State;
    /// <summary>Human-readable status while queued or working.</summary>
    public string Detail = "";
    /// <summary>The outcome as JSON. "null" until something is known.</summary>
    public string ResultJson = "null";
    public long CreatedMs, StartedMs, EndedMs;
    public int Seq;

    public bool Finished => State is RouteJobState.Done or RouteJobState.Failed;
}

/// <summary>
/// The job queue: bounded, FIFO, guarded by a lock.
/// </summary>
internal sealed class RouteJobTable
{
    public const int Capacity = 32;
    private int _nextId;
    private readonly object _lock = new();
    private readonly List<RouteJob> _jobs = new();

    /// <summary>
    /// Ids start at 1 or higher even for a smaller firstId.
    /// </summary>
    public RouteJobTable(int firstId) => _nextId = Math.Max(1, firstId);

    public int Count { get { lock (_lock) return _jobs.Count; } }

    /// <summary>Claims a slot and returns the new job, queued; or null with a
    /// reason when the table is full. Finished jobs give up their slot to
    /// make room, oldest first.</summary>
    public RouteJob? Add(RouteRequest request, long nowMs, out string error)
    {
        lock (_lock)
        {
            if (_jobs.Count >= Capacity)
            {
                // Jobs are appended in order, so the first finished one is the oldest. Unfinished
                // jobs are never evicted, and one removal is enough because the count never passes
                // Capacity.
                int reclaim = _jobs.FindIndex(j => j.Finished);
                if (reclaim < 0)
                {
                    error = $"{Capacity} jobs are already waiting or working: poll them, then ask again";
                    return null;
                }
                _jobs.RemoveAt(reclaim);
            }

            var job = new RouteJob
            {
                Id = _nextId,
                Request = request,
                State = RouteJobState.Queued,
                Detail = "queued",
                CreatedMs = nowMs,
            };
            // Ids wrap from int.MaxValue back to 1, so they are never zero or negative.
            _nextId = _nextId == int.MaxValue ? 1 : _nextId + 1;
            _jobs.Add(job);
            error = "";
            return job;
        }
    }

    public RouteJob? Get(int id) { lock (_lock) return _jobs.Find(j => j.Id == id); }

    /// <summary>The jobs still waiting, in the order claimed (FIFO).</summary>
    public List<RouteJob> Queued() { lock (_lock) return _jobs.FindAll(j => j.State == RouteJobState.Queued); }

    /// <summary>The jobs being worked on right now.</summary>
    public List<RouteJob> Working() { lock (_lock) return _jobs.FindAll(j => j.State == RouteJobState.Working); }

    public void Start(RouteJob job, string detail, long nowMs)
    {
        lock (_lock)
        {
            if (job.Finished) return;
            job.State = RouteJobState.Working;
            job.Detail = detail;
            job.StartedMs = nowMs;
        }
    }

    public void Update(RouteJob job, string detail, string? resultJson = null)
    {
        lock (_lock)
        {
            if (job.Finished) return;
            job.Detail = detail;
            // A null result keeps whatever was stored before.
            if (resultJson is not null) job.ResultJson = resultJson;
        }
    }

    public void Finish(RouteJob job, bool ok, string detail, string? resultJson, long nowMs)
    {
        lock (_lock)
        {
            // Once finished, a job's state, detail and result no longer change. Later Start,
            // Update and Finish calls are ignored.
            if (job.Finished) return; // first word wins
            job.State = ok ? RouteJobState.Done : RouteJobState.Failed;
            job.Detail = detail;
            if (resultJson is not null) job.ResultJson = resultJson;
            job.EndedMs = nowMs;
        }
    }

    /// <summary>How a drive ended: a status starting with "arrived" or
    /// "went through" is an arrival, "stopped" is its own outcome, and
    /// anything else is a failure.</summary>
    public static bool GoOutcome(string status, out string outcome)
    {
        // The prefix tests are ordinal and case-sensitive, while "stopped" must match exactly. The
        // result is true for an arrival or a stop.
        if (status.StartsWith("arrived", StringComparison.Ordinal) ||
            status.StartsWith("went through", StringComparison.Ordinal))
        { outcome = "arrived"; return true; }
        if (status == "stopped") { outcome = "stopped"; return true; }
        outcome = "failed";
        return false;
    }

    /// <summary>
    /// The default arm covers Failed and any value outside the enum.
    /// </summary>
    public static string StateName(RouteJobState s) => s switch
    {
        RouteJobState.Queued => "queued",
        RouteJobState.Working => "working",
        RouteJobState.Done => "done",
        _ => "failed",
    };

    /// <summary>One job as JSON, or an error object for an id the table does
    /// not know.</summary>
    public string PollJson(int id, out bool known)
    {
        lock (_lock)
        {
            var job = _jobs.Find(j => j.Id == id);
            known = job is not null;
            if (job is null)
                return RouteJson.Write(w =>
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", id);
                    w.WriteString("state", "unknown");
                    w.WriteString("error", $"no job {id}: only the last {Capacity} are kept, and a ElvaTo reload forgets them");
                    w.WriteEndObject();
                });
            return JobJson(job);
        }
    }

    public string Accepted(RouteJob job)
    {
        // The lock keeps serialisation from seeing a job half-way through an update.
        lock (_lock) return JobJson(job);
    }

    private static string JobJson(RouteJob j) => RouteJson.Write(w =>
    {
        w.WriteStartObject();
        w.WriteNumber("id", j.Id);
        w.WriteString("op", RouteRequest.OpName(j.Request.Op));
        w.WriteString("state", StateName(j.State));
        w.WriteString("detail", j.Detail);
        // The stored result is validated as JSON, never copied unchecked.
        w.WritePropertyName("result");
        // ResultJson must be one complete JSON value, or the writer throws here.
        w.WriteRawValue(j.ResultJson, skipInputValidation: false);
        w.WriteEndObject();
    });
}

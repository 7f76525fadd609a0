using System.Diagnostics;
using System.Text.Json;

namespace EvriTro.Plugin.Shared;

/// <summary>
/// Saved sessions on disk: one JSON file per (process id, character id) in the save folder, so a
/// logout and login within one client process resumes the session and another process does not.
/// </summary>
internal static class TrackerSessionStore
{
    /// <summary>A save older than this is not resumed, and the sweep deletes it.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(8);

    private const string Prefix = "session-";

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private static string PathOf(string directory, int processId, uint characterId)
        => Path.Combine(directory, $"{Prefix}{processId}-{characterId:X8}.json");

    public static void Save(string directory, TrackerSessionState state)
    {
        Directory.CreateDirectory(directory);
        var path = PathOf(directory, state.ProcessId, state.CharacterId);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public static bool TryLoad(string directory, int processId, uint characterId, out TrackerSessionState state)
    {
        state = null!;
        var path = PathOf(directory, processId, characterId);
        if (!File.Exists(path)) return false;
        state = JsonSerializer.Deserialize<TrackerSessionState>(File.ReadAllText(path), Json)
                ?? throw new InvalidDataException("empty session file");
        return true;
    }

    /// <summary>Only the same process (pid, and start time where both are known) and the same
    /// character, saved no later than now and no longer than <see cref="MaxAge"/> ago.</summary>
    public static bool ShouldRestore(TrackerSessionState state, int processId, long processStartUtcTicks,
        uint characterId, DateTime nowUtc)
    {
        if (state.ProcessId != processId || state.CharacterId != characterId) return false;
        if (state.ProcessStartUtcTicks != 0 && processStartUtcTicks != 0
            && state.ProcessStartUtcTicks != processStartUtcTicks) return false;
        var age = nowUtc.Ticks - state.SavedUtcTicks;
        return age >= 0 && age <= MaxAge.Ticks;
    }

    public static void Delete(string directory, int processId, uint characterId)
        => File.Delete(PathOf(directory, processId, characterId));

    /// <summary>Deletes saves of processes no longer running, and saves past <see cref="MaxAge"/>.</summary>
    public static void Cleanup(string directory, int currentProcessId, DateTime nowUtc)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.GetFiles(directory, Prefix + "*.json"))
        {
            try
            {
                var parts = Path.GetFileNameWithoutExtension(file)[Prefix.Length..].Split('-');
                bool old = nowUtc - File.GetLastWriteTimeUtc(file) > MaxAge;
                if (old || (int.TryParse(parts[0], out int pid) && pid != currentProcessId && !Running(pid)))
                    File.Delete(file);
            }
            catch
            {
                // One unreadable file doesn't stop the sweep.
            }
        }
    }

    private static bool Running(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

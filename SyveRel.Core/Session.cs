using System.Text.Json;

namespace SyveRel.Core;

public sealed class SessionRecord
{
    public int Pid { get; set; }
    public DateTime Started { get; set; }
    public bool CleanExit { get; set; }
    public string Version { get; set; } = Paths.Version;
}

public static class SessionTracker
{
    /// <summary>Record this process as the active session. Returns true if a previous session crashed without a clean exit.</summary>
    public static bool BeginSession()
    {
        bool crashed = false;
        var prev = JsonStore.Read<SessionRecord>(Paths.SessionFile);
        // A record carrying our own pid is never treated as a crash.
        if (prev is not null && !prev.CleanExit && prev.Pid != Environment.ProcessId)
        {
            // Only a crash if that pid is gone (not merely a second running instance).
            bool alive = false;
            // A live pid with another process name counts as reused, so the old session is
            // reported as crashed.
            try { using var p = System.Diagnostics.Process.GetProcessById(prev.Pid); alive = p.ProcessName == "SyveRel"; } catch { }
            crashed = !alive;
        }
        // CleanExit stays false until EndSession overwrites the record.
        JsonStore.WriteAtomic(Paths.SessionFile, new SessionRecord { Pid = Environment.ProcessId, Started = DateTime.UtcNow });
        return crashed;
    }

    public static void EndSession()
    {
        // Failures are ignored so shutdown cannot throw from here.
        try { JsonStore.WriteAtomic(Paths.SessionFile, new SessionRecord { Pid = Environment.ProcessId, Started = DateTime.UtcNow, CleanExit = true }); }
        catch { }
    }
}

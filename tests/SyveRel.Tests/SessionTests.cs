using SyveRel.Core;

namespace SyveRel.Tests;

public class SessionTests
{
    [Fact]
    public void A_previous_session_without_clean_exit_whose_process_is_gone_is_a_crash()
    {
        // No process can have this id (Linux pids stay below 2^22, Windows ids are multiples of 4).
        JsonStore.WriteAtomic(Paths.SessionFile, new SessionRecord { Pid = int.MaxValue, Started = DateTime.UtcNow });
        // A record without clean exit whose process is gone means the last session crashed.
        Assert.True(SessionTracker.BeginSession());
    }

    [Fact]
    public void A_clean_exit_or_this_same_process_is_not_a_crash()
    {
        SessionTracker.BeginSession();
        // The first call wrote this process's record; meeting its own pid is not a crash.
        Assert.False(SessionTracker.BeginSession());   // the record is this process's own

        JsonStore.WriteAtomic(Paths.SessionFile, new SessionRecord { Pid = int.MaxValue, Started = DateTime.UtcNow, CleanExit = true });
        Assert.False(SessionTracker.BeginSession());
        // EndSession marks the clean exit for the next start.
        SessionTracker.EndSession();
    }
}

/*
 * Tests the recovery journal, which records a target's original values before a change and tracks
 * the entry through Pending, Applied, Failed and Restored. Counts returns active, session and
 * persistent totals. The journal is shared between tests, so they compare against a baseline
 * rather than fixed numbers. Every entry that reaches Applied is restored before its test ends, so
 * it drops out of the active count. The last test holds the journal's named mutex on a second
 * thread to stand in for another process.
 */
using SyveRel.Core;

namespace SyveRel.Tests;

public class RecoveryJournalTests
{
    /// <summary>
    /// Single throws if the id is missing or appears twice, so each lookup also checks there is
    /// exactly one entry.
    /// </summary>
    private static JournalEntry Find(string id) => RecoveryJournal.Snapshot().Single(e => e.Id == id);

    [Fact]
    public void A_change_is_journaled_before_it_happens_and_closed_when_restored()
    {
        var (active, session, persistent) = RecoveryJournal.Counts();
        // The entry counts as active and as session-scoped while still Pending, before anything is
        // applied.
        var e = RecoveryJournal.Begin("test.write-ahead", "t1", JournalScope.Session, new() { ["value"] = "before" });
        Assert.Equal(JournalState.Pending, Find(e.Id).State);
        Assert.Equal((active + 1, session + 1, persistent), RecoveryJournal.Counts());

        RecoveryJournal.MarkApplied(e.Id, new() { ["value"] = "after" });
        Assert.Equal(JournalState.Applied, Find(e.Id).State);
        // MarkApplied records the new values but keeps the original "before".
        Assert.Equal("before", Find(e.Id).Original["value"]);
        Assert.Contains(RecoveryJournal.Active("test.write-ahead"), x => x.Id == e.Id);

        RecoveryJournal.MarkRestored(e.Id, "put back");
        Assert.Equal(JournalState.Restored, Find(e.Id).State);
        // Once restored, the entry leaves the counts, which go back to the baseline.
        Assert.Equal((active, session, persistent), RecoveryJournal.Counts());
    }

    [Fact]
    public void A_failed_apply_stays_active_only_when_something_was_applied()
    {
        var nothing = RecoveryJournal.Begin("test.fail", "a", JournalScope.Persistent, new());
        // Nothing was applied, so there is nothing to undo and the entry becomes Failed.
        RecoveryJournal.MarkFailed(nothing.Id, "refused");
        Assert.Equal(JournalState.Failed, Find(nothing.Id).State);

        var partly = RecoveryJournal.Begin("test.fail", "b", JournalScope.Persistent, new());
        RecoveryJournal.MarkApplied(partly.Id, new() { ["x"] = "1" });
        RecoveryJournal.MarkFailed(partly.Id, "second step refused");
        // Something was already applied, so the entry stays Applied and can still be restored, and
        // the note records the failure.
        Assert.Equal(JournalState.Applied, Find(partly.Id).State);
        Assert.Equal("apply failed: second step refused", Find(partly.Id).Note);
        RecoveryJournal.MarkRestored(partly.Id, "cleanup");
    }

    [Fact]
    public void Reapplying_the_same_kind_and_target_updates_the_active_entry()
    {
        var first = RecoveryJournal.Begin("test.reapply", "hwnd", JournalScope.Session, new() { ["style"] = "original" });
        RecoveryJournal.MarkApplied(first.Id, new() { ["style"] = "one" });
        var count = RecoveryJournal.Counts().active;

        // Begin on an active kind and target returns the existing entry and keeps "original". The
        // later value "one" does not replace it, so restoring goes back to the state before the
        // first change.
        var again = RecoveryJournal.Begin("test.reapply", "hwnd", JournalScope.Session, new() { ["style"] = "one" });

        Assert.Equal(first.Id, again.Id);
        Assert.Equal("original", again.Original["style"]);
        Assert.Equal(count, RecoveryJournal.Counts().active);
        RecoveryJournal.MarkRestored(first.Id, "cleanup");
    }

    [Fact]
    public void A_change_is_refused_while_another_process_holds_the_journal_lock()
    {
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // Mutex ownership belongs to a thread and can be re-entered by that thread, so the lock
        // must be held on a separate thread for Begin to be blocked.
        var holder = new Thread(() =>
        {
            using var mx = new Mutex(false, "Local\\SyveRel.Journal");
            mx.WaitOne();
            held.Set();
            release.Wait();
            mx.ReleaseMutex();
        });
        holder.Start();
        // Waiting here ensures the holder owns the mutex before Begin runs.
        held.Wait();
        try
        {
            Assert.Throws<TimeoutException>(() => RecoveryJournal.Begin("test.locked", "t", JournalScope.Session, new()));
        }
        finally { release.Set(); holder.Join(); }
        // Begin timed out before writing anything, so no entry of this kind exists.
        Assert.DoesNotContain(RecoveryJournal.Snapshot(), e => e.Kind == "test.locked");
    }
}

namespace SyveRel.Core;

/// <summary>One reversible mutation SyveRel intends to make (or has made).</summary>
public sealed class JournalEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>livewallpaper | appbar | taskbar.hidden | window.style | wallpaper | wallpaper.position | theme.mode</summary>
    public string Kind { get; set; } = "";
    /// <summary>What was changed (hWnd, setting name, window title, wallpaper path...).</summary>
    public string Target { get; set; } = "";
    public JournalScope Scope { get; set; }
    public JournalState State { get; set; }
    /// <summary>Enough data to put things back: original values, prior style bits...</summary>
    public Dictionary<string, string> Original { get; set; } = new();
    /// <summary>What the apply produced.</summary>
    public Dictionary<string, string> Applied { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime Updated { get; set; } = DateTime.UtcNow;
    public int OwnerPid { get; set; } = Environment.ProcessId;
    public string? Note { get; set; }

    /// <summary>
    /// Pending counts as active, so a crash between Begin and MarkApplied still gets restored.
    /// </summary>
    public bool IsActive => State is JournalState.Pending or JournalState.Applied;
}

public sealed class JournalFile
{
    public int SchemaVersion { get; set; } = 1;
    public List<JournalEntry> Entries { get; set; } = new();
}

/// <summary>
/// Write-ahead change journal. Every intended mutation is journalled and flushed to disk BEFORE it
/// happens, then stamped Applied/Failed, so recovery works from the file even after a hard crash.
/// </summary>
public static class RecoveryJournal
{
    /// <summary>
    /// A Local\ mutex is per session, so processes in other sessions are not serialised by it.
    /// </summary>
    private const string MutexName = "Local\\SyveRel.Journal";

    /// <summary>Cross-process lock around the file.</summary>
    private static T WithLock<T>(Func<JournalFile, (T result, bool save)> action)
    {
        using var mx = new Mutex(false, MutexName);
        bool owned = false;
        try
        {
            // AbandonedMutexException means the previous owner exited while holding the mutex. The
            // wait still acquires it, so the work goes on.
            try { owned = mx.WaitOne(5000); } catch (AbandonedMutexException) { owned = true; }
            // After 5 s the caller gets a TimeoutException.
            if (!owned) throw new TimeoutException("The recovery journal is locked by another process.");
            // A null read starts an empty journal.
            var file = JsonStore.Read<JournalFile>(Paths.JournalFile) ?? new JournalFile();
            var (result, save) = action(file);
            // Read-only actions return save = false and never rewrite the file.
            if (save)
            {
                Compact(file);
                JsonStore.WriteAtomic(Paths.JournalFile, file);
            }
            return result;
        }
        finally { if (owned) mx.ReleaseMutex(); }
    }

    /// <summary>
    /// The returned entries are copies, so changing them never alters the journal; use the Mark*
    /// methods instead.
    /// </summary>
    public static List<JournalEntry> Snapshot() => WithLock(f => (f.Entries.Select(JsonStore.Clone).ToList(), false));

    public static List<JournalEntry> Active(string? kind = null)
        => WithLock(f => (f.Entries.Where(e => e.IsActive && (kind is null || e.Kind == kind)).Select(JsonStore.Clone).ToList(), false));

    /// <summary>Write-ahead: record intent BEFORE mutating. Returns the committed entry (flushed to disk).</summary>
    public static JournalEntry Begin(string kind, string target, JournalScope scope, Dictionary<string, string> original)
        => WithLock(f =>
        {
            // If an Active entry for this kind+target already exists (re-apply), update it instead of duplicating.
            var existing = f.Entries.LastOrDefault(e => e.Kind == kind && e.Target == target && e.IsActive);
            // A re-apply keeps the first Id, Original, Scope and State. Restore then goes back to
            // the value before the first apply, not an intermediate one.
            if (existing is not null)
            {
                existing.Updated = DateTime.UtcNow;
                existing.OwnerPid = Environment.ProcessId;
                return (JsonStore.Clone(existing), true);
            }
            // Original is copied, so later changes to the caller's dictionary do not reach the
            // journal.
            var entry = new JournalEntry { Kind = kind, Target = target, Scope = scope, Original = new(original), State = JournalState.Pending };
            f.Entries.Add(entry);
            return (JsonStore.Clone(entry), true);
        });

    public static void MarkApplied(string id, Dictionary<string, string> applied, string? note = null)
        => Update(id, e => { e.State = JournalState.Applied; e.Applied = new(applied); if (note != null) e.Note = note; });

    public static void MarkFailed(string id, string error)
        => Update(id, e => { e.State = e.Applied.Count > 0 ? JournalState.Applied : JournalState.Failed; e.Note = "apply failed: " + error; });

    public static void MarkRestored(string id, string note)
        => Update(id, e => { e.State = JournalState.Restored; e.Note = note; });

    public static void MarkSuperseded(string id, string note)
        => Update(id, e => { e.State = JournalState.Superseded; e.Note = note; });

    private static void Update(string id, Action<JournalEntry> mutate)
        => WithLock<bool>(f =>
        {
            var e = f.Entries.FirstOrDefault(x => x.Id == id);
            // An unknown id changes nothing, saves nothing, and raises no error.
            if (e is null) return (false, false);
            mutate(e);
            e.Updated = DateTime.UtcNow;
            return (true, true);
        });

    /// <summary>Keep the journal bounded: inactive entries beyond the newest 100 are dropped.</summary>
    private static void Compact(JournalFile f)
    {
        // Active entries are never dropped. For example, with 130 inactive entries, the 30 least
        // recently updated go.
        var inactive = f.Entries.Where(e => !e.IsActive).OrderByDescending(e => e.Updated);
        var drop = inactive.Skip(100).ToHashSet();
        if (drop.Count > 0) f.Entries.RemoveAll(drop.Contains);
    }

    public static (int active, int session, int persistent) Counts()
        => WithLock(f =>
        {
            var a = f.Entries.Where(e => e.IsActive).ToList();
            return ((a.Count, a.Count(e => e.Scope == JournalScope.Session), a.Count(e => e.Scope == JournalScope.Persistent)), false);
        });
}

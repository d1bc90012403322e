namespace SyveRel.Core;

/// <summary>How long a journalled change is meant to last, and so which restore puts it back.</summary>
public enum JournalScope
{
    /// <summary>Undone when the client session ends (taskbar hide, appbar, window styles).</summary>
    Session,
    /// <summary>Kept across sessions until a full restore (wallpaper, colour mode).</summary>
    Persistent,
    /// <summary>Bound to one helper process run (live wallpaper host).</summary>
    RunOnce
}

/// <summary>Write-ahead state of a journal entry.</summary>
public enum JournalState
{
    /// <summary>
    /// Because the journal is write-ahead, an entry still Pending after a crash was never confirmed
    /// as applied.
    /// </summary>
    Pending,
    Applied,
    Failed,
    Restored,
    Superseded
}

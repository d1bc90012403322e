/*
 * Sets a wallpaper on one monitor or span target and undoes it later through the recovery journal.
 * Apply records the current wallpaper (and, when a fill mode is given, the global position) as
 * Original before changing anything, then records the value Windows reports afterwards as Applied.
 * Restore compares that Applied value with what is live now and marks the entry superseded instead
 * of overwriting a change made later by someone else.
 */
using SyveRel.Core.Native;

namespace SyveRel.Core.Changes;

/// <summary>
/// Outcome returned by the Apply methods of the change classes: Ok tells success from failure and
/// Message carries the text shown for it.
/// </summary>
public sealed record ChangeResult(bool Ok, string Message)
{
    public static ChangeResult Success(string m = "Applied") => new(true, m);
    public static ChangeResult Fail(string m) => new(false, m);
}

/// <summary>
/// Wallpaper assignment with original capture + per-monitor + span.
/// </summary>
public static class WallpaperChange
{
    /// <summary>
    /// monitorId = device path or virtual span id. path must already be validated.
    /// position sets the global desktop wallpaper fill mode (fit/fill/span).
    /// </summary>
    public static ChangeResult Apply(string monitorId, string imagePath, WallpaperPosition? position)
    {
        // Checked before the journal entry is opened, so a missing file leaves no entry behind.
        if (!File.Exists(imagePath)) return ChangeResult.Fail("Image file not found");
        var before = DesktopWallpaper.GetWallpaper(monitorId);
        var entry = RecoveryJournal.Begin("wallpaper", monitorId, JournalScope.Persistent,
            new Dictionary<string, string> { ["path"] = before });
        try
        {
            // The fill mode is global, so it gets its own journal entry with target "global" and
            // is restored on its own, apart from the per-monitor path.
            if (position is { } wp)
            {
                var beforeP = DesktopWallpaper.GetPosition();
                var pe = RecoveryJournal.Begin("wallpaper.position", "global", JournalScope.Persistent,
                    new Dictionary<string, string> { ["position"] = ((int)beforeP).ToString() });
                DesktopWallpaper.SetPosition(wp);
                RecoveryJournal.MarkApplied(pe.Id, new Dictionary<string, string> { ["position"] = ((int)wp).ToString() });
            }
            DesktopWallpaper.SetWallpaper(monitorId, imagePath);
            // The stored Applied path is read back from Windows, not taken from imagePath, because
            // Restore later compares it with GetWallpaper.
            var after = DesktopWallpaper.GetWallpaper(monitorId);
            RecoveryJournal.MarkApplied(entry.Id, new Dictionary<string, string> { ["path"] = after });
            return ChangeResult.Success("Wallpaper applied");
        }
        catch (Exception ex)
        {
            RecoveryJournal.MarkFailed(entry.Id, ex.Message);
            return ChangeResult.Fail("Windows rejected the wallpaper: " + ex.Message);
        }
    }

    public static string Restore(JournalEntry e)
    {
        // Position entries carry a position number instead of a path and take a separate branch.
        if (e.Kind == "wallpaper.position")
        {
            var currentP = ((int)DesktopWallpaper.GetPosition()).ToString();
            // Example: Applied "3" but the live position is now "2" means the mode was changed
            // later, so it is left alone.
            if (e.Applied.TryGetValue("position", out var ap) && ap != currentP)
                return Superseded(e, "position changed by user later");
            if (int.TryParse(e.Original.GetValueOrDefault("position"), out var orig))
                DesktopWallpaper.SetPosition((WallpaperPosition)orig);
            RecoveryJournal.MarkRestored(e.Id, "position restored");
            return "Wallpaper position restored";
        }

        var current = DesktopWallpaper.GetWallpaper(e.Target);
        var applied = e.Applied.GetValueOrDefault("path") ?? "";
        // Only entries in the Applied state are compared; paths are compared ignoring case.
        if (e.State == JournalState.Applied && !string.Equals(current, applied, StringComparison.OrdinalIgnoreCase))
            return Superseded(e, "wallpaper was changed outside the client after it was applied - left untouched");
        var orgPath = e.Original.GetValueOrDefault("path") ?? "";
        // A missing or empty original still marks the entry restored, so it is not retried.
        if (string.IsNullOrEmpty(orgPath) || !File.Exists(orgPath))
        {
            RecoveryJournal.MarkRestored(e.Id, "original wallpaper file no longer exists; current wallpaper kept");
            return "Original wallpaper file missing - current wallpaper kept";
        }
        DesktopWallpaper.SetWallpaper(e.Target, orgPath);
        RecoveryJournal.MarkRestored(e.Id, "restored " + Path.GetFileName(orgPath));
        return "Wallpaper restored: " + Path.GetFileName(orgPath);
    }

    /// <summary>
    /// Marks the entry superseded and gives the reason back, prefixed with "Skipped: ", as the
    /// caller's message.
    /// </summary>
    private static string Superseded(JournalEntry e, string why)
    {
        RecoveryJournal.MarkSuperseded(e.Id, why);
        return "Skipped: " + why;
    }
}

/*
 * Rolls back the changes that the recovery journal lists as active, and stops the app's own
 * processes. Restore reads the active entries, sorts them by kind, filters them by scope and hands
 * each to the handler for its kind. A returned message counts the entry as restored or skipped,
 * and an exception counts it as failed. The handlers shown here mark their own entry restored or
 * superseded. After the loop, Restore also shows a hidden taskbar that has no entry. KillOwned
 * stops processes by image name and spares this process and ExcludePid.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SyveRel.Core.Changes;
using SyveRel.Core.Native;

namespace SyveRel.Core.Recovery;

public sealed class RestoreReport
{
    public List<string> Lines { get; } = new();
    public int Restored;
    public int Skipped;
    public int Failed;
    public override string ToString() => string.Join(Environment.NewLine, Lines);
}

/// <summary>
/// Restores journalled changes, each change kind through its own handler, and stops owned processes.
/// </summary>
public static class RecoveryEngine
{
    public static RestoreReport Restore(RestoreScope scope, Action<string>? progress = null)
    {
        var report = new RestoreReport();
        void Line(string s) { report.Lines.Add(s); progress?.Invoke(s); Log.Info("[restore] " + s); }

        // Order: live wallpaper and appbar first, then window, wallpaper and theme changes.
        List<JournalEntry> active;
        // A journal that cannot be read, for example when another process holds its lock too long,
        // becomes a report line and an empty list. The taskbar check below still runs.
        try { active = RecoveryJournal.Active(); }
        catch (Exception ex) { Line("Journal unreadable: " + ex.Message); active = new(); }

        bool liveWallpaperStopped = false;
        // OrderBy is stable, so entries of the same kind keep their journal order. Unknown kinds
        // rank 9 and run last.
        foreach (var e in active.OrderBy(Order))
        {
            // With SessionOnly, persistent entries are left active and untouched. Any other scope
            // restores every active entry.
            if (scope == RestoreScope.SessionOnly && e.Scope != JournalScope.Session) continue;
            try
            {
                string line = e.Kind switch
                {
                    "livewallpaper"   => StopLiveWallpaper(e, ref liveWallpaperStopped),
                    "appbar"          => RemoveAppBar(e),
                    "taskbar.hidden"  => TaskbarChange.Restore(e),
                    "window.style"    => WindowStyleChange.Restore(e),
                    "wallpaper" or "wallpaper.position" => WallpaperChange.Restore(e),
                    "theme.mode"      => ThemeModeChange.Restore(e),
                    _                 => Unknown(e)
                };
                // Whether an entry counts as skipped depends only on the handler's text starting
                // with "Skipped". A handler that reports a skip must keep that prefix.
                if (line.StartsWith("Skipped")) report.Skipped++; else report.Restored++;
                Line(line);
            }
            catch (Exception ex)
            {
                report.Failed++;
                Line($"FAILED {e.Kind} ({e.Target}): {ex.Message}");
                // journal entry stays Active so a later run can retry
            }
        }

        // A hidden taskbar without a journal record is shown as well.
        if (TaskbarChange.IsHidden())
        {
            // There is no entry, so the handler gets null. This adds a report line but raises no
            // counter, and it stops the "nothing to restore" message below from appearing.
            TaskbarChange.Restore(null);
            Line("Windows taskbar was hidden without a journal record - shown");
        }
        if (report.Lines.Count == 0) Line("Nothing to restore: no client-managed changes are active.");
        return report;
    }

    /// <summary>
    /// handled is shared by reference across the loop, so the kill and repaint happen once per
    /// Restore even with several livewallpaper entries. Each entry is still checked and marked on
    /// its own.
    /// </summary>
    private static string StopLiveWallpaper(JournalEntry e, ref bool handled)
    {
        if (!handled)
        {
            KillOwned("CyvenixWallpaper");
            Thread.Sleep(150);
            DesktopHost.Repaint();
            handled = true;
        }
        // The check spares the same pids that KillOwned spares. A survivor throws, which counts
        // the entry as failed and leaves it active.
        if (Process.GetProcessesByName("CyvenixWallpaper").Any(p => p.Id != Environment.ProcessId && p.Id != ExcludePid))
            throw new InvalidOperationException("the live wallpaper process could not be stopped");
        RecoveryJournal.MarkRestored(e.Id, "live wallpaper stopped");
        return "Live wallpaper stopped";
    }

    private static string RemoveAppBar(JournalEntry e)
    {
        // Target must hold the window handle as a decimal integer. Anything else makes long.Parse
        // throw, and the entry is counted as failed.
        var abd = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = new nint(long.Parse(e.Target)) };
        Shell32.SHAppBarMessage(User32.ABM_REMOVE, ref abd);
        RecoveryJournal.MarkRestored(e.Id, "dock appbar space released");
        return "Custom taskbar screen space released";
    }

    /// <summary>An entry of unknown kind (e.g. written by a newer build) is marked superseded and reported as skipped.</summary>
    private static string Unknown(JournalEntry e)
    {
        // Superseded is not an active state, so the entry stops coming back from Active and is not
        // retried.
        RecoveryJournal.MarkSuperseded(e.Id, "unknown kind");
        return "Skipped: unknown journal entry " + e.Kind;
    }

    /// <summary>
    /// wallpaper ranks before wallpaper.position even though both go to the same handler.
    /// </summary>
    private static int Order(JournalEntry e) => e.Kind switch
    {
        "livewallpaper" => 0,
        "appbar" => 1,
        "taskbar.hidden" => 2,
        "window.style" => 3,
        "wallpaper" => 4,
        "wallpaper.position" => 5,
        "theme.mode" => 6,
        _ => 9
    };

    /// <summary>A further process id that KillOwned never stops, besides this process.</summary>
    public static int ExcludePid { get; set; }

    /// <summary>Kill SyveRel-owned processes by exact image name.</summary>
    public static int KillOwned(params string[] names)
    {
        // With no names, the whole owned list is used, including this process's own image name.
        // The pid check below keeps it alive.
        if (names.Length == 0) names = Paths.OwnedProcessNames;
        int me = Environment.ProcessId, killed = 0;
        foreach (var name in names)
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    // continue inside try still runs finally, so skipped processes are disposed
                    // too.
                    if (p.Id == me || p.Id == ExcludePid) continue;
                    // The kill counts as soon as Kill returns, whether or not the two-second wait
                    // saw the process exit.
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(2000);
                    killed++;
                }
                catch (Exception ex) { Log.Warn($"Could not stop {name} ({p.Id}): {ex.Message}"); }
                finally { p.Dispose(); }
            }
        return killed;
    }
}

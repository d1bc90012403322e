/*
 * Runs the emergency sequence in this order: stop modules, close every window but MainWindow, kill
 * named helper processes, restore session changes, disable start with Windows, write a marker file
 * and save config. Each step has its own try, so a failure becomes a report line and the next step
 * still runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Monitoring;
using SyveRel.Core.Native;
using SyveRel.Core.Recovery;
using SyveRel.Modules;

namespace SyveRel.Services;

/// <summary>
/// Emergency Stop: the client's panic. Stops all modules and client-owned helpers first, then runs
/// the recovery engine, disables startup and leaves the client shutting down.
/// </summary>
public static class EmergencyStop
{
    /// <summary>
    /// Re-entry guard; a call made while a run is in progress gets an empty report.
    /// </summary>
    static bool _running;

    /// <summary>Returns the restore report. When <paramref name="exit"/> is true the process exits.</summary>
    public static RestoreReport Run(string trigger, bool exit = true)
    {
        if (_running) return new RestoreReport();
        _running = true;
        Log.Warn($"EMERGENCY STOP triggered by {trigger}");
        var report = new RestoreReport();
        // Adds a line to the returned report and mirrors it to the log.
        void Say(string s) { report.Lines.Add(s); Log.Warn("[emergency] " + s); }

        try { ModuleManager.Instance.StopAll(); Say("All modules and overlays stopped"); } catch (Exception ex) { Say("Module stop error: " + ex.Message); }
        try
        {
            foreach (var w in System.Windows.Application.Current.Windows.Cast<Window>().ToList())
                if (w is not MainWindow) w.Close();
        }
        catch { }
        try { Say($"Helper processes stopped: {RecoveryEngine.KillOwned("CyvenixWallpaper", "CyvenixFps")}"); }
        catch (Exception ex) { Say("Process stop error: " + ex.Message); }
        try
        {
            // Only session-scoped changes are restored; their counts and lines are merged into
            // this report.
            var r = RecoveryEngine.Restore(RestoreScope.SessionOnly);
            report.Restored += r.Restored; report.Skipped += r.Skipped; report.Failed += r.Failed;
            report.Lines.AddRange(r.Lines);
        }
        catch (Exception ex) { Say("Restore error: " + ex.Message); }
        try { Say(Core.Changes.StartupManager.Disable() ? "Start with Windows disabled" : "Start with Windows was already off"); }
        catch (Exception ex) { Say("Startup error: " + ex.Message); }
        // The marker holds an ISO 8601 timestamp, the trigger and the report's string form, one
        // per line; write errors are ignored.
        try { File.WriteAllText(Paths.EmergencyMarker, $"{DateTime.Now:O}\n{trigger}\n{report}"); } catch { }
        Core.Config.ConfigStore.Instance.SaveNow();
        Say("Profiles and imported wallpapers preserved");

        // With exit, the session ends, the recovery helper is killed and the tray icon is removed
        // before the process exits with code 0, so nothing is returned. Without it, the guard is
        // cleared for later runs.
        if (exit)
        {
            SessionTracker.EndSession();
            try { RecoveryEngine.KillOwned("CyvenixRecovery"); } catch { }
            App.I.Tray?.Dispose();
            Log.Warn("Emergency Stop complete - exiting (manual restart required)");
            System.Environment.Exit(0);
        }
        _running = false;
        return report;
    }
}

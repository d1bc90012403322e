/*
 * Stops the client's processes and restores changes through RecoveryEngine, either with
 * confirmation and summary dialogs or quietly. A hidden --watch mode waits for one client process
 * to exit and restores only session-scoped changes when no clean exit was recorded. Main parses
 * the arguments and hands off to Run or Watch. Exit code 1 means an exception or at least one
 * failed restore, and 0 otherwise.
 */
using SyveRel.Core;
using SyveRel.Core.Native;
using SyveRel.Core.Recovery;

namespace SyveRel.Recovery;

internal static class Program
{
    /// <summary>
    /// These values are OR-ed together to form the MessageBoxW type argument, and IDOK is the value
    /// MessageBoxW returns when OK is pressed.
    /// </summary>
    private const uint MB_OK = 0x00000000, MB_OKCANCEL = 0x00000001, MB_ICONWARNING = 0x30, MB_ICONINFO = 0x40;
    private const uint IDOK = 1;

    [STAThread]
    private static int Main(string[] args)
    {
        Log.Init("recovery");
        try
        {
            // hidden watchdog mode: recovery --watch <clientPid>
            if (args.Length >= 2 && args[0] == "--watch" && int.TryParse(args[1], out int watchPid))
                return Watch(watchPid);

            // If --keep-pid is last or not followed by an integer, it is ignored. ExcludePid is
            // set before Run, so it is already in place when KillOwned runs.
            int ki = Array.IndexOf(args, "--keep-pid");
            if (ki >= 0 && ki + 1 < args.Length && int.TryParse(args[ki + 1], out int keep)) RecoveryEngine.ExcludePid = keep;

            // --uninstall implies quiet, so neither the confirmation nor the summary dialog is
            // shown.
            bool quiet = args.Contains("--quiet") || args.Contains("--uninstall");
            bool sessionOnly = args.Contains("--session");
            return Run(quiet, sessionOnly, args.Contains("--uninstall"));
        }
        catch (Exception e)
        {
            Log.Error("Recovery failed", e);
            // The flags are re-read from args here because quiet is out of scope in the catch
            // block. Quiet and uninstall runs only log the error.
            if (!args.Contains("--quiet") && !args.Contains("--uninstall"))
                User32.MessageBoxW(IntPtr.Zero, "Recovery hit an error:\n" + e.Message + "\n\nLog: " + Paths.LogsDir,
                                   "SYVEREL Recovery", MB_ICONWARNING);
            return 1;
        }
    }

    private static int Run(bool quiet, bool sessionOnly, bool uninstall)
    {
        if (!quiet)
        {
            uint r = User32.MessageBoxW(IntPtr.Zero,
                "SYVEREL Recovery will:\n\n" +
                "  - close SYVEREL and its helper processes\n" +
                "  - stop live wallpapers and overlays\n" +
                "  - show the original Windows taskbar\n" +
                "  - restore window, wallpaper and colour-mode changes made by the client\n" +
                "  - disable start with Windows\n\n" +
                "Profiles and imported wallpapers are kept. Continue?",
                "SYVEREL Recovery", MB_OKCANCEL | MB_ICONWARNING);
            // Cancel, or closing the box, returns 0 before anything is killed or restored.
            if (r != IDOK) return 0;
        }

        Log.Info($"Recovery run (quiet={quiet}, session={sessionOnly}, uninstall={uninstall})");
        int killed = RecoveryEngine.KillOwned(new[] { "SyveRel", "CyvenixWallpaper", "CyvenixFps" });
        var scope = sessionOnly ? RestoreScope.SessionOnly : RestoreScope.All;
        var report = RecoveryEngine.Restore(scope, null);

        // The && short-circuits, so in session-only mode StartupManager.Disable is never called
        // and disabled stays false.
        bool disabled = !sessionOnly && SyveRel.Core.Changes.StartupManager.Disable();
        SessionTracker.EndSession();

        string summary =
            $"Stopped client processes: {killed}\n" +
            (sessionOnly ? "" : $"Start with Windows: {(disabled ? "disabled" : "was not enabled")}\n") +
            $"Restored: {report.Restored}   Skipped: {report.Skipped}   Failed: {report.Failed}\n\n" +
            report +
            "\n\nSome Windows changes (colour mode) may need you to sign out to refresh every app.";
        Log.Info(summary);

        if (!quiet)
            User32.MessageBoxW(IntPtr.Zero, summary, "SYVEREL Recovery - complete",
                MB_OK | (report.Failed > 0 ? MB_ICONWARNING : MB_ICONINFO));
        return report.Failed > 0 ? 1 : 0;
    }

    /// <summary>Hidden watchdog: restore session-scoped changes if the client dies without writing a clean exit.</summary>
    private static int Watch(int pid)
    {
        // The mutex name is keyed by pid. A second watchdog for the same client gets created ==
        // false and exits, leaving one watcher per client.
        using var mutex = new Mutex(true, $@"Local\SyveRel.Watch.{pid}", out bool created);
        if (!created) return 0;

        System.Diagnostics.Process? client;
        try { client = System.Diagnostics.Process.GetProcessById(pid); }
        catch { return 0; } // already gone

        Log.Info($"Watchdog attached to client {pid}");
        client.WaitForExit();
        Thread.Sleep(300);

        // If the client wrote a clean-exit record, it did its own restore.
        var session = JsonStore.Read<SessionRecord>(Paths.SessionFile);
        if (session is not null && session.CleanExit) { Log.Info("Client exited cleanly - watchdog done"); return 0; }
        // A restore still runs when the journal holds no session entries but the taskbar is
        // hidden.
        if (RecoveryJournal.Counts().session == 0 && !SyveRel.Core.Changes.TaskbarChange.IsHidden())
        { Log.Info("Client ended without clean exit, nothing session-scoped active"); return 0; }

        Log.Warn("Client ended unexpectedly - restoring session changes");
        // SyveRel itself is left out of this list because its process has already exited.
        RecoveryEngine.KillOwned(new[] { "CyvenixWallpaper", "CyvenixFps" });
        var r = RecoveryEngine.Restore(RestoreScope.SessionOnly, null);
        Log.Info("Watchdog restore: " + r);
        return 0;
    }
}

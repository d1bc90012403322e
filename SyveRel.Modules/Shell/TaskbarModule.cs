using System;
using System.IO;
using System.Linq;
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Shell;

/// <summary>Replacement taskbar. The real Windows taskbar is never modified on disk; it is hidden with
/// a reversible SW_HIDE and shown again from the recovery journal.</summary>
public sealed class TaskbarModule : ClientModule
{
    public override string Id => "taskbar";
    public override string Name => "Custom taskbar";
    public override string Description =>
        "A replacement dock with pinned apps, running windows, window switching, clock, date and system info. It is a separate client window: the Windows taskbar is never modified on disk and can be shown again instantly.";
    public override string Category => "TASKBAR";
    public override string PerfImpact => "~5-15 MB RAM inside the client. Event-driven window tracking (no polling); clock updates every 15 s.";
    public override bool SuspendInGaming => false;
    public override bool SuspendInUltraLite => true;

    public DockWindow? Dock { get; private set; }
    /// <summary>This instance intentionally hid the Windows taskbar.</summary>
    private bool _hidTaskbar;
    private SyveRel.Core.Native.User32.WinEventProc? _guardProc;
    private IntPtr _guardHook;

    protected override void ConfigureDefaults() { }

    /// <summary>Restore every taskbar setting to its default, keeping only the user's pinned apps and
    /// one-time Windows-pin import flag.</summary>
    public override void ResetSettings()
    {
        // Pins and the import flag survive the reset; clearing PinsImported would import the
        // Windows pins again on the next start.
        var keepPins = P.Taskbar.Pinned;
        var keepImported = P.Taskbar.PinsImported;
        P.Taskbar = new TaskbarConfig { Pinned = keepPins, PinsImported = keepImported };
        ConfigStore.Instance.Touch("taskbar");
        OnConfigChanged("taskbar");
    }

    protected override void OnStart()
    {
        ImportWindowsPinsOnce();
        // Reference-counted; OnStop releases it.
        WindowTracker.Instance.AddRef();
        CreateDock();
        if (P.Taskbar.HideWindowsTaskbar) HideWindowsTaskbar();
        // Apply the current performance mode explicitly (never assume Full): a client restarted in
        // a reduced mode must not flash the full taskbar animation layout first.
        OnModeChanged(Mode);
    }

    private void CreateDock()
    {
        Dock?.Close();
        Dock = new DockWindow(P.Taskbar.Blur);
        Dock.Show();
        Dock.ApplyAutoHide();
    }

    protected override void OnStop()
    {
        Dock?.Close();
        Dock = null;
        WindowTracker.Instance.Release();
        RestoreWindowsTaskbar();
    }

    // SW_HIDE on the tray window + secondary tray window hides the whole shell surface (pins, start
    // button, tray). It is reversed by RestoreWindowsTaskbar.
    public void HideWindowsTaskbar()
    {
        var hide = TaskbarChange.Hide();
        // Only record an owned hide when there was actually a visible taskbar to hide. A repeated
        // run (already hidden) or a missing shell window must not arm RestoreWindowsTaskbar into
        // later SW_SHOW-ing a taskbar that this instance never hid.
        _hidTaskbar = hide.Ok;
        if (!hide.Ok) { LastError = hide.Message; return; }
        // Guard: while this module owns the hide, an EVENT_OBJECT_SHOW on the shell's
        // Shell_TrayWnd/Shell_SecondaryTrayWnd immediately re-hides it.
        if (_guardHook == IntPtr.Zero)
        {
            // Held in a field so the delegate is not collected while the native hook can still
            // call it.
            _guardProc = (_, _, hwnd, idObject, _, _, _) =>
            {
                // Ignores child-object events, and any event once this instance no longer owns the
                // hide.
                if (idObject != User32.OBJID_WINDOW || !_hidTaskbar) return;
                var cls = User32.GetClassName(hwnd);
                if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")
                    User32.ShowWindowAsync(hwnd, User32.SW_HIDE);
            };
            // The hook is limited to the process owning Shell_TrayWnd, so shows by other processes
            // are not seen.
            uint pid = User32.GetPid(User32.FindWindowW("Shell_TrayWnd", null));
            _guardHook = User32.SetWinEventHook(User32.EVENT_OBJECT_SHOW, User32.EVENT_OBJECT_SHOW,
                IntPtr.Zero, _guardProc, pid, 0, User32.WINEVENT_OUTOFCONTEXT);
        }
        // Late stragglers (the shell re-shows immediately after frame changes and repaints); re-hide
        // only the shell's CURRENT tray windows by fresh identified snapshot, while still owned.
        foreach (int ms in new[] { 250, 900, 2000 })
        {
            // Each timer fires once and stops itself. Ownership is checked at tick time, so a
            // restore in between cancels the re-hide.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                if (!_hidTaskbar) return;
                foreach (var w in TaskbarChange.TrayWindows())
                    if (User32.IsWindowVisible(w)) User32.ShowWindowAsync(w, User32.SW_HIDE);
            };
            t.Start();
        }
    }

    private void RemoveGuard()
    {
        if (_guardHook != IntPtr.Zero) User32.UnhookWinEvent(_guardHook);
        _guardHook = IntPtr.Zero;
        _guardProc = null;
    }

    /// <summary>Restore the recorded hide, but never a non-hide: the active taskbar.hidden journal
    /// entry identifies the state recorded at hide time.</summary>
    public void RestoreWindowsTaskbar()
    {
        _hidTaskbar = false;
        RemoveGuard();
        // The latest active taskbar.hidden entry; without one, nothing is restored.
        var prev = RecoveryJournal.Active("taskbar.hidden").LastOrDefault();
        if (prev != null || _hidTaskbar)
            Log.Info(TaskbarChange.Restore(prev));
        _hidTaskbar = false;
    }

    public override void OnConfigChanged(string section)
    {
        if (section is not ("taskbar" or "theme") || Dock == null) return;
        // The dock is current when AllowsTransparency is the opposite of (Blur && Supported); any
        // other combination recreates it.
        if ((P.Taskbar.Blur && GlassHelper.Supported) != !Dock.AllowsTransparency)
            CreateDock(); // Blur toggled live: recreate (layered vs opaque window characteristics).
        else
        {
            // Turning ReserveSpace off releases the reserved appbar area before the rebuild.
            if (!P.Taskbar.ReserveSpace) Dock.UnregisterAppBar();
            Dock.Build();
            Dock.ApplyAutoHide();
        }
        // Both checks read the live hidden state, so repeated config events neither hide nor
        // restore twice.
        if (P.Taskbar.HideWindowsTaskbar && !TaskbarChange.IsHidden()) HideWindowsTaskbar();
        if (!P.Taskbar.HideWindowsTaskbar && TaskbarChange.IsHidden()) RestoreWindowsTaskbar();
    }

    public override void OnModeChanged(PerfMode mode)
    {
        if (Dock == null) return;
        // Animations run only in Full; system info runs in Full and Balanced. Every other mode
        // turns both off.
        Dock.Animations = mode == PerfMode.Full;
        Dock.SysInfoEnabled = mode is PerfMode.Full or PerfMode.Balanced;
        Dock.UpdateSysInfo();
    }

    /// <summary>One-time (lifetime of the config) import of the pins users already made with
    /// Windows' own taskbar pinning, so they still show up in the dock.</summary>
    private void ImportWindowsPinsOnce()
    {
        if (P.Taskbar.PinsImported) return;
        // Set before the attempt, so a failing import is not retried on every start.
        P.Taskbar.PinsImported = true;
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
            if (Directory.Exists(folder))
                foreach (string lnk in Directory.GetFiles(folder, "*.lnk").OrderBy(f => f))
                    P.Taskbar.Pinned.Add(new PinnedApp { Name = Path.GetFileNameWithoutExtension(lnk), Path = lnk });
        }
        catch (Exception ex) { Log.Warn("Pin import: " + ex.Message); }
        ConfigStore.Instance.Touch("taskbar"); // persist so the import is not attempted again
    }
}

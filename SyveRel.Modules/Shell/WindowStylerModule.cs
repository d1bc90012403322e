/*
 * Applies per-process appearance rules to other applications' windows and undoes them through the
 * recovery journal. OnStart hooks show and foreground events out of context, and each event queues
 * the window in _pending and restarts a 250 ms timer. The timer's tick styles every queued window
 * not yet in _styled, while ApplyAll styles the windows already open. TryStyle skips non-app,
 * nameless and protected windows, picks a rule through RuleFor and records the handle in _styled
 * so later events ignore it. RestoreAll replays journal entries and clears _styled, and
 * OnConfigChanged pairs it with ApplyAll so edited rules restyle from restored state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Shell;

/// <summary>Per-application window appearance for foreign windows: border/title-bar/text colours,
/// rounded corners, dark mode, Mica/Acrylic backdrop, transparency, Always On Top. Event-driven
/// (SHOW/FOREGROUND); nothing persists when the module stops (attributes are restored from the journal).</summary>
public sealed class WindowStylerModule : ClientModule
{
    public override string Id => "windows";
    public override string Name => "Window styling";
    public override string Description =>
        "Border, title bar and text colours, rounded corners, dark mode, Mica/Acrylic backdrop, transparency and Always On Top for other applications' windows, per application or with a global default. Changes are journaled and reverted when disabled.";
    public override string Category => "WINDOWS";
    public override string PerfImpact => "Negligible: reacts only when a window is shown or focused (no polling).";

    protected override void ConfigureDefaults() { }

    /// <summary>Restore every window-styling option to its default: styling discarded and journaled
    /// changes restored to the windows. Only the user's own saved layouts are kept.</summary>
    public override void ResetSettings()
    {
        var keepLayouts = P.Windows.Layouts;
        P.Windows = new WindowsConfig { Layouts = keepLayouts };
        ConfigStore.Instance.Touch("windows");
        OnConfigChanged("windows");
    }

    public override Compat Compatibility
    {
        get
        {
            // Build 22000 is the first Windows 11 build. Both branches report Partial; only the
            // explanation differs.
            if (Environment.OSVersion.Version.Build < 22000)
                return new(CompatLevel.Partial, "Windows 10: border/caption colours, corners and backdrops need Windows 11. Transparency and Always On Top work.");
            return new(CompatLevel.Partial,
                "Windows 11: colours/corners/backdrop work on standard windows. Apps that draw their own frame (some browsers, Electron, games) may ignore some attributes; elevated windows cannot be modified by a standard-user client.");
        }
    }

    /// <summary>
    /// Keeps each hook delegate referenced while its hook is installed, so the garbage collector
    /// cannot collect a callback that native code still calls.
    /// </summary>
    private readonly List<User32.WinEventProc> _procs = new();
    private readonly List<nint> _hooks = new();
    /// <summary>
    /// A handle stays here until RestoreAll clears it, so a window is styled at most once per apply
    /// cycle even when it is shown or focused again.
    /// </summary>
    private readonly HashSet<nint> _styled = new();   // hwnds already styled (skip instantly)
    private readonly HashSet<nint> _pending = new();  // batch for next debounce tick
    private System.Windows.Threading.DispatcherTimer? _debounce;

    protected override void OnStart()
    {
        // Because every event restarts the timer, the tick runs only after 250 ms without new
        // events. For example, a show at 0 ms and a focus at 100 ms give a single tick near 350 ms
        // that styles both windows.
        _debounce = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            // The queue is copied before clearing so styling works on a snapshot. _styled is
            // checked again because a handle may have been styled after it was queued.
            var batch = _pending.ToList();
            _pending.Clear();
            foreach (var h in batch)
                if (!_styled.Contains(h)) TryStyle(h);
        };
        foreach (var (min, max) in new[] { (User32.EVENT_OBJECT_SHOW, User32.EVENT_OBJECT_SHOW),
                                           (User32.EVENT_SYSTEM_FOREGROUND, User32.EVENT_SYSTEM_FOREGROUND) })
        {
            var proc = new User32.WinEventProc((_, _, hwnd, idObject, _, _, _) =>
            {
                // Only whole-window events for unstyled handles are queued. The set keeps a window
                // that is shown and then focused as a single entry.
                if (idObject != User32.OBJID_WINDOW || _styled.Contains(hwnd)) return;
                _pending.Add(hwnd);
                _debounce?.Stop();
                _debounce?.Start(); // one call after presentation animation settles
            });
            _procs.Add(proc);
            // Own-process windows are skipped by the flag. A failed hook returns zero and is
            // dropped without error, leaving that event type unwatched.
            var h = User32.SetWinEventHook(min, max, IntPtr.Zero, proc, 0, 0,
                User32.WINEVENT_OUTOFCONTEXT | User32.WINEVENT_SKIPOWNPROCESS);
            if (h != IntPtr.Zero) _hooks.Add(h);
        }
        // Styles windows that were already open, since the hooks only report later events.
        ApplyAll();
    }

    protected override void OnStop()
    {
        foreach (var h in _hooks) User32.UnhookWinEvent(h);
        _hooks.Clear();
        _procs.Clear();
        _debounce?.Stop();
        _pending.Clear();
        RestoreAll();
    }

    /// <summary>
    /// Unlike OnStop, nothing is restored here and _styled and _pending are kept, so styled windows
    /// keep their attributes.
    /// </summary>
    protected override void OnSuspend()
    {
        foreach (var h in _hooks) User32.UnhookWinEvent(h);
        _hooks.Clear();
        _procs.Clear();
        _debounce?.Stop(); // new windows simply keep their current appearance while suspended
    }

    public override void OnConfigChanged(string section)
    {
        if (section is not ("windows" or "theme")) return;
        RestoreAll();
        ApplyAll();
    }

    public void ApplyAll()
    {
        foreach (var h in WindowTracker.Enumerate()) TryStyle(h);
    }

    public void RestoreAll()
    {
        // An entry is restored when this process owns it or when its owner is gone. Entries of
        // another live process named SyveRel are left alone. A failing restore is logged and the
        // loop continues.
        foreach (var entry in RecoveryJournal.Active("window.style"))
            if (entry.OwnerPid == Environment.ProcessId || !IsOwnerAlive(entry.OwnerPid))
            {
                try { WindowStyleChange.Restore(entry); } catch (Exception ex) { Log.Warn("Window restore: " + ex.Message); }
            }
        _styled.Clear();
    }

    /// <summary>
    /// A pid counts as alive only if it exists and its process is named SyveRel, so a pid reused by
    /// another program counts as dead. Any lookup error also counts as dead.
    /// </summary>
    private static bool IsOwnerAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName == "SyveRel"; }
        catch { return false; }
    }

    /// <summary>
    /// The first enabled per-process rule wins, matched case-insensitively on the name without
    /// extension. Otherwise the global default applies only when enabled, and null means the window
    /// is left unchanged.
    /// </summary>
    public WindowStyleRule? RuleFor(string processName)
    {
        var r = P.Windows.Rules.FirstOrDefault(x => x.Enabled && string.Equals(x.Process, processName, StringComparison.OrdinalIgnoreCase));
        if (r == null)
        {
            if (!P.Windows.Default.Enabled) return null;
            r = P.Windows.Default;
        }
        return r;
    }

    /// <summary>
    /// The accent is read at call time, so a rule's border colour follows the theme when a theme
    /// change reapplies styling.
    /// </summary>
    public static WindowStyleSpec ToSpec(WindowStyleRule r) => new()
    {
        BorderColor = r.BorderUsesAccent ? ConfigStore.Instance.Profile.Theme.Accent : r.BorderColor,
        CaptionColor = r.CaptionColor, TextColor = r.TextColor, DarkMode = r.DarkMode,
        Corner = r.Corner, Backdrop = r.Backdrop, Opacity = r.Opacity, Topmost = r.Topmost
    };

    private void TryStyle(nint h)
    {
        if (!WindowTracker.IsAppWindow(h, (uint)Environment.ProcessId)) return;
        // An unreadable process path yields an empty name, which the next check rejects.
        string pn = Path.GetFileNameWithoutExtension(Kernel32.ProcessPath(User32.GetPid(h)) ?? "");
        if (string.IsNullOrEmpty(pn) || IsProtected(h, pn)) return;
        var rule = RuleFor(pn);
        if (rule == null) return;
        // The handle is marked styled even when some attributes fail, so failures are not retried
        // on each event. Any result value other than "OK" produces one log line with every key and
        // value.
        var r = WindowStyleChange.Apply(h, ToSpec(rule));
        _styled.Add(h);
        if (r.Values.Any(v => v != "OK"))
            Log.Info($"Window styling {pn}: " + string.Join(", ", r.Select(kv => kv.Key + "=" + kv.Value)));
    }

    /// <summary>Never on listed games, windows from a game library or fullscreen/overlay windows.</summary>
    public static bool IsProtected(nint h, string processName)
    {
        if (ConfigStore.Instance.Profile.Gaming.Games.Any(x =>
                string.Equals(x, processName, StringComparison.OrdinalIgnoreCase))) return true;
        if (Modules.Gaming.GameDetector.InGameLibrary(Kernel32.ProcessPath(User32.GetPid(h)) ?? "")) return true;
        // A frame covering its nearest monitor on all four edges counts as fullscreen. For
        // example, on a 1920x1080 monitor at (0,0), bounds (0,0,1920,1080) match, while
        // (0,0,1920,1040) does not.
        var b = Dwm.FrameBounds(h);
        var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        if (User32.GetMonitorInfoW(User32.MonitorFromWindow(h, User32.MONITOR_DEFAULTTONEAREST), ref mi))
        {
            var m = mi.rcMonitor;
            if (b.Left <= m.Left && b.Top <= m.Top && b.Right >= m.Right && b.Bottom >= m.Bottom) return true; // fullscreen/overlay
        }
        return false;
    }
}

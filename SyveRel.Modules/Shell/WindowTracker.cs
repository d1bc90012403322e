/*
 * Keeps a live list of user-facing top-level windows for UI consumers. AddRef and Release count
 * references: the first AddRef installs WinEvent hooks and a debounce timer, and the matching last
 * Release removes them. The hook callbacks filter events and restart a 120 ms timer, so a burst of
 * events collapses into one Refresh. Refresh rebuilds the AppWindow list, records the foreground
 * window and raises Changed. Enumerate and IsAppWindow supply the Alt+Tab-like filter that
 * WindowOps also uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Shell;

/// <summary>
/// A snapshot of one window taken at Refresh time. ProcessName is derived from ExePath, so it is
/// empty when the path is unknown.
/// </summary>
public sealed class AppWindow
{
    public nint Hwnd { get; init; }
    public uint Pid { get; init; }
    public string Title { get; set; } = "";
    public string ExePath { get; init; } = "";
    public string ProcessName => System.IO.Path.GetFileNameWithoutExtension(ExePath);
    public bool IsMinimized { get; set; }
    public bool IsActive { get; set; }
}

public sealed class WindowTracker
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_OBJECT_CREATE = 0x8000;

    public static WindowTracker Instance { get; } = new();
    /// <summary>
    /// The delegates stay referenced here so the garbage collector cannot free them while the
    /// native hooks still call them.
    /// </summary>
    private readonly List<User32.WinEventProc> _procs = new();
    private readonly List<nint> _hooks = new();
    private System.Windows.Threading.DispatcherTimer? _debounce;
    public List<AppWindow> Windows { get; private set; } = new();
    public nint Foreground { get; private set; }
    public event System.Action? Changed;
    private int _refs;

    public void AddRef()
    {
        // Only the first reference sets up the timer and hooks; later calls just count.
        if (_refs++ > 0) return;
        _debounce = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = System.TimeSpan.FromMilliseconds(120) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); Refresh(); };

        Hook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND);
        Hook(User32.EVENT_SYSTEM_MINIMIZESTART, User32.EVENT_SYSTEM_MINIMIZEEND);
        // This range spans create, destroy, show and hide.
        Hook(EVENT_OBJECT_CREATE, User32.EVENT_OBJECT_HIDE);
        Hook(User32.EVENT_OBJECT_NAMECHANGE, User32.EVENT_OBJECT_NAMECHANGE);
        Hook(User32.EVENT_OBJECT_CLOAKED, User32.EVENT_OBJECT_UNCLOAKED);
        Refresh();
    }
    public void Release()
    {
        // A Release at zero is ignored. The hooks are removed only when the count drops back to
        // zero.
        if (_refs == 0 || --_refs > 0) return;
        foreach (var h in _hooks) User32.UnhookWinEvent(h);
        _hooks.Clear(); _procs.Clear();
        _debounce?.Stop(); _debounce = null;
        // The list is emptied without raising Changed.
        Windows = new();
    }

    private void Hook(uint min, uint max)
    {
        User32.WinEventProc p = (_, evt, hwnd, idObject, _, _, _) =>
        {
            if (idObject != User32.OBJID_WINDOW) return;         // window itself only
            // A title change matters only for a window already in the list.
            if (evt == User32.EVENT_OBJECT_NAMECHANGE && Windows.All(w => w.Hwnd != hwnd)) return;
            // Create, show and hide events for child windows are ignored; only root windows count.
            if (evt is EVENT_OBJECT_CREATE or User32.EVENT_OBJECT_SHOW or User32.EVENT_OBJECT_HIDE
                     && User32.GetAncestor(hwnd, User32.GA_ROOT) != hwnd) return;
            // Restarting the timer pushes Refresh back until 120 ms pass without a relevant event.
            _debounce?.Stop(); _debounce?.Start();
        };
        _procs.Add(p);
        // Out-of-context callbacks arrive on this thread's message loop. The tool's own windows
        // are skipped.
        var h = User32.SetWinEventHook(min, max, nint.Zero, p, 0, 0, User32.WINEVENT_OUTOFCONTEXT | User32.WINEVENT_SKIPOWNPROCESS);
        // A hook that fails to install is dropped without an error.
        if (h != nint.Zero) _hooks.Add(h);
    }

    public void Refresh()
    {
        var fg = User32.GetForegroundWindow();
        var list = new List<AppWindow>();
        foreach (var h in Enumerate())
        {
            // A window already listed keeps its earlier ExePath. An empty cached path also sticks,
            // because ?? replaces only null. Title, minimized and active state are re-read every
            // time.
            var existing = Windows.FirstOrDefault(w => w.Hwnd == h);
            uint pid = RealPid(h);
            list.Add(new AppWindow { Hwnd = h, Pid = pid, ExePath = existing?.ExePath ?? Kernel32.ProcessPath(pid) ?? "", Title = User32.GetTitle(h), IsMinimized = User32.IsIconic(h), IsActive = h == fg });
        }
        // The list is replaced, not changed in place, so a consumer holding the old list keeps a
        // consistent snapshot.
        Windows = list; Foreground = fg;
        Changed?.Invoke();
    }

    /// <summary>UWP apps are hosted in ApplicationFrameWindow; the real exe owns the CoreWindow child.</summary>
    private static uint RealPid(nint h)
    {
        uint pid = User32.GetPid(h);
        // Only ApplicationFrameWindow hosts are remapped. If no CoreWindow child is found, the
        // host's own pid is returned.
        if (User32.GetClassName(h) != "ApplicationFrameWindow") return pid;
        nint cw = User32.FindWindowExW(h, nint.Zero, "Windows.UI.Core.CoreWindow", null);
        if (cw != nint.Zero) pid = User32.GetPid(cw);
        return pid;
    }

    /// <summary>Snapshot of real top-level app windows (Alt+Tab-ish filter).</summary>
    public static List<nint> Enumerate()
    {
        var list = new List<nint>();
        uint me = (uint)Environment.ProcessId;
        // Returning true continues the enumeration over every top-level window.
        User32.EnumWindows((h, _) => { if (IsAppWindow(h, me)) list.Add(h); return true; }, nint.Zero);
        return list;
    }

    public static bool IsAppWindow(nint h, uint selfPid)
    {
        if (!User32.IsWindowVisible(h)) return false;
        long ex = User32.GetExStyle(h);
        bool appWindow = (ex & User32.WS_EX_APPWINDOW) != 0;
        // Tool windows are excluded unless they also carry WS_EX_APPWINDOW, which overrides this
        // rule and the two that follow.
        if ((ex & User32.WS_EX_TOOLWINDOW) != 0 && !appWindow) return false;
        // has an owner (and isn't APPWINDOW) → dialog/secondary
        if (User32.GetWindow(h, User32.GW_OWNER) != nint.Zero && !appWindow) return false;
        if ((ex & User32.WS_EX_NOACTIVATE) != 0 && !appWindow) return false;
        // Cloaked windows are present but not shown, for example windows on another virtual
        // desktop.
        if (Dwm.IsCloaked(h)) return false;
        // Untitled windows are treated as not user-facing.
        if (User32.GetWindowTextLengthW(h) == 0) return false;
        if (User32.GetPid(h) == selfPid) return false;
        string cls = User32.GetClassName(h);
        // Excludes the desktop and taskbar shell windows, and any bare CoreWindow outside a frame
        // host.
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "Windows.UI.Core.CoreWindow") return false;
        return true;
    }
}

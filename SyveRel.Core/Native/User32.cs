/*
 * Collects the user32 declarations and constants used across the program, with a few helpers that
 * turn raw calls into strings, styles and process ids. The style helpers read and write through
 * the pointer-sized GetWindowLongPtrW/SetWindowLongPtrW and widen the value to long. The text
 * helpers size a char buffer and cut the string to the count the API returns. ActivateWindow and
 * SendWinKey each make several calls in a fixed order.
 */
using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>user32.dll: windows, styles, messages.</summary>
public static class User32
{
    private const int GWL_EXSTYLE = -20;
    private const int GWL_STYLE = -16;

    /// <summary>
    /// A delegate passed to SetWinEventHook must stay referenced by the caller for as long as the
    /// hook lives. Native code holds only a thunk, so callbacks fail once the delegate is
    /// collected.
    /// </summary>
    public delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);
    /// <summary>
    /// Returning false from this callback stops EnumWindows, as DesktopHost.Find does once it has
    /// found its WorkerW.
    /// </summary>
    public delegate bool EnumWindowsProc(nint h, nint lParam);
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    public const long WS_CAPTION = 0xC00000;
    public const long WS_EX_TOPMOST = 0x8;
    public const long WS_EX_TRANSPARENT = 0x20;
    public const long WS_EX_TOOLWINDOW = 0x80;
    public const long WS_EX_APPWINDOW = 0x40000;
    public const long WS_EX_LAYERED = 0x80000;
    public const long WS_EX_NOACTIVATE = 0x8000000;

    public const int SW_HIDE = 0;
    public const int SW_SHOWMINIMIZED = 2;
    public const int SW_MAXIMIZE = 3;
    public const int SW_SHOWNOACTIVATE = 4;
    public const int SW_MINIMIZE = 6;
    public const int SW_RESTORE = 9;

    /// <summary>
    /// MOD_NOREPEAT keeps a held combination from sending repeated WM_HOTKEY messages.
    /// </summary>
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    public const int WM_HOTKEY = 0x312;

    public const uint WM_CLOSE = 0x10;
    public const uint WM_SETTINGCHANGE = 0x1A;
    public const uint WM_DISPLAYCHANGE = 0x7E;
    public const uint WM_GETICON = 0x7F;
    /// <summary>
    /// SMTO_ABORTIFHUNG makes SendMessageTimeoutW return at once for a hung target instead of
    /// waiting out the timeout.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x2;
    public const int GCLP_HICON = -14;

    public const uint EVENT_SYSTEM_FOREGROUND = 0x3;
    public const uint EVENT_SYSTEM_MINIMIZESTART = 0x16;
    public const uint EVENT_SYSTEM_MINIMIZEEND = 0x17;
    public const uint EVENT_OBJECT_SHOW = 0x8002;
    public const uint EVENT_OBJECT_HIDE = 0x8003;
    public const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
    public const uint EVENT_OBJECT_CLOAKED = 0x8017;
    public const uint EVENT_OBJECT_UNCLOAKED = 0x8018;
    public const uint WINEVENT_OUTOFCONTEXT = 0x0;
    public const uint WINEVENT_SKIPOWNPROCESS = 0x2;
    public const int OBJID_WINDOW = 0;

    public const uint GA_ROOT = 2;
    public const uint GW_OWNER = 4;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint MONITORINFOF_PRIMARY = 1;

    public const uint ABM_NEW = 0;
    public const uint ABM_REMOVE = 1;
    public const uint ABM_QUERYPOS = 2;
    public const uint ABM_SETPOS = 3;
    public const uint ABE_BOTTOM = 3;
    public const int ABN_POSCHANGED = 1;

    /// <summary>
    /// These pseudo handles are passed as insertAfter to SetWindowPos to move a window into or out
    /// of the topmost band.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1;
    public static readonly nint HWND_NOTOPMOST = -2;

    public const uint SWP_NOSIZE = 0x1;
    public const uint SWP_NOMOVE = 0x2;
    public const uint SWP_NOZORDER = 0x4;
    public const uint SWP_NOACTIVATE = 0x10;

    public const uint LWA_ALPHA = 0x2;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindowW(string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindowExW(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool SetWindowPos(nint h, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// The out result receives the message's own return value; the function itself returns zero
    /// when the send failed or timed out.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint SendMessageTimeoutW(nint h, uint msg, nint w, nint l, uint flags, uint timeoutMs, out nint result);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint MessageBoxW(nint owner, string text, string caption, uint type);
    [DllImport("user32.dll")] public static extern bool GetLayeredWindowAttributes(nint h, ref uint key, ref byte alpha, ref uint flags);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] public static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint h, ref RECT r);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool PostMessageW(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")] public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmod, WinEventProc proc, uint idProcess, uint idThread, uint flags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEX mi);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] public static extern bool ShowWindowAsync(nint h, int cmd);
    [DllImport("user32.dll")] public static extern bool GetWindowPlacement(nint h, ref WINDOWPLACEMENT wp);
    [DllImport("user32.dll")] public static extern bool SetWindowPlacement(nint h, ref WINDOWPLACEMENT wp);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(ref POINT pt);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLengthW(nint h);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")] public static extern nint GetClassLongPtr(nint h, int index);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint hIcon);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint h, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint h, char[] text, int max);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint h, char[] name, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint h, int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowLongPtrW(nint h, int index, nint value);

    public static long GetStyle(nint h) => GetWindowLongPtrW(h, GWL_STYLE);
    public static long GetExStyle(nint h) => GetWindowLongPtrW(h, GWL_EXSTYLE);
    /// <summary>
    /// The return value, which is the previous extended style, is ignored, so a failed write goes
    /// unnoticed here.
    /// </summary>
    public static void SetExStyle(nint h, long exStyle) => SetWindowLongPtrW(h, GWL_EXSTYLE, (nint)exStyle);

    public static string GetTitle(nint h)
    {
        // One extra char leaves room for the terminator. GetWindowTextW returns the chars copied,
        // without the terminator, and that count, not the requested length, cuts the string, so a
        // window with no title gives an empty string.
        var buf = new char[GetWindowTextLengthW(h) + 1];
        return new string(buf, 0, GetWindowTextW(h, buf, buf.Length));
    }

    /// <summary>Restores and brings a window to the front; when the foreground lock refuses, the call is made with the foreground thread's input attached.</summary>
    public static void ActivateWindow(nint h)
    {
        // A minimized window is restored first so that it is actually shown when it comes to the
        // front.
        if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
        if (SetForegroundWindow(h)) return;
        // When SetForegroundWindow is refused, this thread's input is attached to the thread that
        // owns the foreground window, so the second call runs with that thread's input state. The
        // attach is undone right after so the two input queues do not stay joined.
        uint me = GetCurrentThreadId(), fg = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        AttachThreadInput(me, fg, true);
        SetForegroundWindow(h);
        AttachThreadInput(me, fg, false);
    }

    /// <summary>Presses and releases the Windows key (opens Start).</summary>
    public static void SendWinKey()
    {
        const byte VK_LWIN = 0x5B;
        const uint KEYEVENTF_KEYUP = 0x2;
        // A key-down followed by a key-up with nothing between them is a lone tap of the Windows
        // key. Leaving out the key-up would leave the key logically held.
        keybd_event(VK_LWIN, 0, 0, 0);
        keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, 0);
    }

    public static string GetClassName(nint h)
    {
        // The returned count, which is 0 on failure, cuts the string to the class name that was
        // copied into the 256-char buffer.
        var buf = new char[256];
        return new string(buf, 0, GetClassNameW(h, buf, buf.Length));
    }

    public static uint GetPid(nint h)
    {
        // Only the process id is kept; the thread id that the call returns is dropped.
        GetWindowThreadProcessId(h, out uint pid);
        return pid;
    }
}

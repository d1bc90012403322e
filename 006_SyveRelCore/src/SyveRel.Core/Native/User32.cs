using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>user32.dll: windows, styles, messages.</summary>
public static class User32
{
    private const int GWL_EXSTYLE = -20;

    private const int GWL_STYLE = -16;

    public delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);
    public delegate bool EnumWindowsProc(nint h, nint lParam);

    public const int SW_HIDE = 0;

    public const long WS_EX_TOPMOST = 0x8;
    public const long WS_EX_LAYERED = 0x80000;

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
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint h, char[] name, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint h, int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowLongPtrW(nint h, int index, nint value);

    public static long GetStyle(nint h) => GetWindowLongPtrW(h, GWL_STYLE);
    public static long GetExStyle(nint h) => GetWindowLongPtrW(h, GWL_EXSTYLE);
    public static void SetExStyle(nint h, long exStyle) => SetWindowLongPtrW(h, GWL_EXSTYLE, (nint)exStyle);

    public static string GetClassName(nint h)
    {
        var buf = new char[256];
        return new string(buf, 0, GetClassNameW(h, buf, buf.Length));
    }

    public static uint GetPid(nint h)
    {
        GetWindowThreadProcessId(h, out uint pid);
        return pid;
    }
}

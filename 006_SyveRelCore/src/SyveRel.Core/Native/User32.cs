using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>user32.dll: windows, styles, messages.</summary>
public static class User32
{
    private const int GWL_EXSTYLE = -20;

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
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint h, int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowLongPtrW(nint h, int index, nint value);

    public static long GetExStyle(nint h) => GetWindowLongPtrW(h, GWL_EXSTYLE);
    public static void SetExStyle(nint h, long exStyle) => SetWindowLongPtrW(h, GWL_EXSTYLE, (nint)exStyle);

    public static uint GetPid(nint h)
    {
        GetWindowThreadProcessId(h, out uint pid);
        return pid;
    }
}

namespace SyveRel.Core.Native;

/// <summary>SetWindowPos flags (SWP_*), short names.</summary>
public static class SWP
{
    /// <summary>
    /// NOZORDER and NOACTIVATE repeat User32.SWP_NOZORDER and SWP_NOACTIVATE, so keep both copies
    /// equal.
    /// </summary>
    public const uint NOZORDER = 0x4;
    public const uint NOACTIVATE = 0x10;
    public const uint SHOWWINDOW = 0x40;
}

/// <summary>Extended window styles (WS_EX_*), short names.</summary>
public static class Exw
{
    public const uint TOOLWINDOW = 0x80;
    public const uint NOACTIVATE = 0x8000000;
}

/// <summary>Window styles (WS_*), short names.</summary>
public static class WS
{
    /// <summary>
    /// 0x80000000 does not fit an int, which is why these constants are uint.
    /// </summary>
    public const uint POPUP = 0x80000000;
}

/// <summary>WM_WTSSESSION_CHANGE codes.</summary>
public static class WTS
{
    public const int SESSION_LOCK = 7;
    public const int SESSION_UNLOCK = 8;
}

/// <summary>Window messages, short names.</summary>
public static class WM
{
    public const int WM_LBUTTONUP = 0x202;
    public const int WM_RBUTTONUP = 0x205;
}

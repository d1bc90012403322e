using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>dwmapi.dll: window attributes drawn by the desktop window manager.</summary>
public static class Dwm
{
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const int DWMWA_BORDER_COLOR = 34;
    public const int DWMWA_CAPTION_COLOR = 35;
    public const int DWMWA_TEXT_COLOR = 36;
    public const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    /// <summary>DWMWA_SYSTEMBACKDROP_TYPE values: no system backdrop, and the acrylic backdrop of transient windows.</summary>
    public const int DWMSBT_NONE = 1, DWMSBT_TRANSIENTWINDOW = 3;
    /// <summary>Colour value that puts a border/caption/text colour back to the system default.</summary>
    public const int DWMWA_COLOR_DEFAULT = unchecked((int)0xFFFFFFFF);
    /// <summary>Border colour value that draws no border.</summary>
    public const int DWMWA_COLOR_NONE = unchecked((int)0xFFFFFFFE);

    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS { public int L, R, T, B; }

    [DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(nint h, ref MARGINS m);
    /// <summary>
    /// The size must equal the attribute's value size. SetInt always passes 4, so it only suits
    /// int-sized attributes.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint h, int attribute, ref int value, int size);
    /// <summary>
    /// EntryPoint binds a second overload to the same export, so one method can read an int and
    /// another a RECT.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int DwmGetWindowAttributeInt(nint h, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int attribute, out RECT value, int size);

    /// <summary>Sets an int-sized attribute; returns the HRESULT.</summary>
    public static int SetInt(nint h, int attribute, int value) => DwmSetWindowAttribute(h, attribute, ref value, sizeof(int));

    /// <summary>The visible frame of a window (without the invisible resize borders); the window rectangle when DWM cannot tell.</summary>
    public static RECT FrameBounds(nint h)
    {
        // DwmGetWindowAttribute returns an HRESULT, and 0 means success. Any other result falls
        // back to GetWindowRect, which includes the invisible resize borders.
        if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0) return r;
        // The rectangle is reset because the failed call gives no defined value. If GetWindowRect
        // also fails, its result is ignored and an all-zero rectangle is returned.
        r = default;
        User32.GetWindowRect(h, ref r);
        return r;
    }

    /// <summary>Hidden by DWM (a suspended UWP app, a window on another virtual desktop).</summary>
    public static bool IsCloaked(nint h) => DwmGetWindowAttributeInt(h, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
}

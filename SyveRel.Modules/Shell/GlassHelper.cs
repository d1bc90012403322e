using System;
using System.Windows;
using System.Windows.Interop;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Shell;

/// <summary>Applies the Mica Alt (mode 4) / acrylic (mode 3) system backdrop to a WPF window via DWM.</summary>
public static class GlassHelper
{
    public static bool Supported => Environment.OSVersion.Version.Build >= 22621;   // Windows 11 22H2+

    public static void Enable(Window w, int backdrop, bool dark)
    {
        nint h = new WindowInteropHelper(w).Handle;
        // A window without a native handle yet is left untouched, so this only takes effect once
        // the window's source exists.
        if (h == nint.Zero) return;
        Dwm.SetInt(h, Dwm.DWMWA_USE_IMMERSIVE_DARK_MODE, dark ? 1 : 0);
        // Dark mode is applied before this check, so the title bar follows the theme even on
        // builds without backdrop support.
        if (!Supported || backdrop <= Dwm.DWMSBT_NONE)
        {
            Dwm.SetInt(h, Dwm.DWMWA_SYSTEMBACKDROP_TYPE, Dwm.DWMSBT_NONE);     // clears glass
            return;
        }
        var src = System.Windows.Interop.HwndSource.FromHwnd(h);
        if (src != null) src.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
        // Margins of -1 extend the frame over the whole client area, letting the backdrop show
        // through the transparent composition background.
        var m = new Dwm.MARGINS { L = -1, R = -1, T = -1, B = -1 };
        Dwm.DwmExtendFrameIntoClientArea(h, ref m);
        Dwm.SetInt(h, Dwm.DWMWA_SYSTEMBACKDROP_TYPE, backdrop); // 3 acrylic / 4 Mica Alt
    }
}

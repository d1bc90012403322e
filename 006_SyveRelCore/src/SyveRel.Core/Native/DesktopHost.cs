using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>The desktop layer behind the icons that live wallpapers attach to.</summary>
public static class DesktopHost
{
    private const uint RDW_INVALIDATE = 0x1, RDW_ERASE = 0x4, RDW_ALLCHILDREN = 0x80, RDW_UPDATENOW = 0x100, RDW_FRAME = 0x400;

    [DllImport("user32.dll")] private static extern bool RedrawWindow(nint h, nint rect, nint region, uint flags);

    /// <summary>Repaints the shell's desktop windows so the static wallpaper shows again where a live one was.</summary>
    public static void Repaint()
    {
        const uint flags = RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME;
        RedrawWindow(User32.FindWindowW("Progman", null), 0, 0, flags);
        nint w = 0;
        while ((w = User32.FindWindowExW(0, w, "WorkerW", null)) != 0) RedrawWindow(w, 0, 0, flags);
    }
}

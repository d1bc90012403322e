using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>How the shell arranges the desktop layer behind the icons.</summary>
public enum DesktopLayout
{
    Unsupported,
    /// <summary>Classic: a top-level WorkerW behind the WorkerW that holds the icons.</summary>
    Worker,
    /// <summary>Windows 11 24H2+: icons (SHELLDLL_DefView) and the wallpaper layer are children of Progman.</summary>
    Windows11Child
}

/// <summary>The desktop layer behind the icons that live wallpapers attach to.</summary>
public static class DesktopHost
{
    /// <summary>Where a wallpaper window goes: the parent to attach to, and on Windows 11 24H2 the window to sit just below.</summary>
    public sealed class Target
    {
        public DesktopLayout Layout { get; init; }
        public string Detail { get; init; } = "";
        public nint Parent { get; init; }
        public nint InsertAfter { get; init; }
    }

    /// <summary>Undocumented Progman message that makes the shell create its wallpaper WorkerW.</summary>
    private const uint WM_SPAWN_WORKER = 0x052C;
    private const uint SMTO_NORMAL = 0x0;
    private const int GWL_STYLE = -16;
    private const long WS_CHILD = 0x40000000, WS_POPUP = 0x80000000;
    private const uint RDW_INVALIDATE = 0x1, RDW_ERASE = 0x4, RDW_ALLCHILDREN = 0x80, RDW_UPDATENOW = 0x100, RDW_FRAME = 0x400;

    [DllImport("user32.dll")] private static extern bool RedrawWindow(nint h, nint rect, nint region, uint flags);
    [DllImport("user32.dll")] private static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtrW(nint h, int index, nint value);
    [DllImport("user32.dll")] private static extern int MapWindowPoints(nint from, nint to, ref RECT points, uint count);

    private static Target? _last;

    /// <summary>Finds the desktop layer; the last answer is reused unless <paramref name="refresh"/> (the shell rebuilds it on display changes).</summary>
    public static Target Probe(bool refresh = false)
    {
        if (!refresh && _last is not null) return _last;
        return _last = Find();
    }

    private static Target Find()
    {
        nint progman = User32.FindWindowW("Progman", null);
        if (progman == 0)
            return new Target { Layout = DesktopLayout.Unsupported, Detail = "Desktop window (Progman) not found - is Explorer running?" };
        // This message is what makes the shell create the WorkerW, so it must come before the
        // search. The 1000 ms timeout keeps a hung shell from blocking, and the result is ignored
        // because the search below decides.
        User32.SendMessageTimeoutW(progman, WM_SPAWN_WORKER, 0xD, 0x1, SMTO_NORMAL, 1000, out _);

        nint icons = User32.FindWindowExW(progman, 0, "SHELLDLL_DefView", null);
        // The 24H2 layout is taken only when both the icons and a WorkerW are children of Progman.
        // Otherwise the classic top-level search runs.
        if (icons != 0 && User32.FindWindowExW(progman, 0, "WorkerW", null) != 0)
            return new Target { Layout = DesktopLayout.Windows11Child, Parent = progman, InsertAfter = icons, Detail = "Windows 11 24H2+ desktop layer (child of Progman, below the icons)" };

        nint worker = 0;
        User32.EnumWindows((h, _) =>
        {
            // The classic wallpaper layer is the next top-level WorkerW after the window that
            // holds the icons.
            if (User32.FindWindowExW(h, 0, "SHELLDLL_DefView", null) == 0) return true;
            worker = User32.FindWindowExW(0, h, "WorkerW", null);
            // Returning false stops the enumeration at the first window holding the icons.
            return false;
        }, 0);
        return worker != 0
            ? new Target { Layout = DesktopLayout.Worker, Parent = worker, Detail = "Classic WorkerW desktop layer (behind the icons)" }
            : new Target { Layout = DesktopLayout.Unsupported, Detail = "The shell created no desktop layer behind the icons (no WorkerW found)" };
    }

    /// <summary>Makes a popup window a child of the desktop layer.</summary>
    public static bool Attach(nint hwnd, Target target)
    {
        // The style is switched from popup to child before reparenting, so the window is a child
        // when it joins the desktop layer.
        SetWindowLongPtrW(hwnd, GWL_STYLE, (nint)((User32.GetStyle(hwnd) & ~WS_POPUP) | WS_CHILD));
        // SetParent returns the previous parent, and 0 is treated as failure.
        return SetParent(hwnd, target.Parent) != 0;
    }

    /// <summary>A screen rectangle in the client coordinates of <paramref name="parent"/>.</summary>
    public static RECT ToParent(RECT screenRect, nint parent)
    {
        // RECT is two points, so a count of 2 converts both corners.
        MapWindowPoints(0, parent, ref screenRect, 2);
        return screenRect;
    }

    /// <summary>Repaints the shell's desktop windows so the static wallpaper shows again where a live one was.</summary>
    public static void Repaint()
    {
        const uint flags = RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME;
        RedrawWindow(User32.FindWindowW("Progman", null), 0, 0, flags);
        nint w = 0;
        while ((w = User32.FindWindowExW(0, w, "WorkerW", null)) != 0) RedrawWindow(w, 0, 0, flags);
    }
}

/*
 * Wraps the shell's IDesktopWallpaper COM object to read and set the wallpaper of each monitor and
 * the one position mode that all monitors share. Each public call goes through With, which creates
 * a new COM instance, runs one lambda against it and releases it in a finally block. No instance
 * outlives a call, and nothing is cached between calls. GetMonitors walks the monitor device paths
 * by index and builds a DesktopMonitor for each path whose rectangle can be read.
 */
using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>DESKTOP_WALLPAPER_POSITION, in its numbering (the journal stores the number).</summary>
public enum WallpaperPosition { Centre, Tile, Stretch, Fit, Fill, Span }

/// <summary>One monitor as the desktop wallpaper sees it.</summary>
public sealed class DesktopMonitor
{
    public int Index { get; init; }
    public string DevicePath { get; init; } = "";
    public RECT Rect { get; init; }
    public string Wallpaper { get; init; } = "";
}

/// <summary>Per-monitor wallpaper through the shell's IDesktopWallpaper.</summary>
public static class DesktopWallpaper
{
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        /// <summary>
        /// The members must stay in the order of the COM interface's vtable, because calls go by
        /// slot position. Reordering or removing one sends every later call to the wrong method.
        /// </summary>
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetMonitorDevicePathAt(uint index);
        uint GetMonitorDevicePathCount();
        RECT GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(WallpaperPosition position);
        WallpaperPosition GetPosition();
    }

    [ComImport, Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
    private class DesktopWallpaperClass { }

    /// <summary>
    /// Calls that return nothing are fitted to this signature by returning 0 from the lambda, as
    /// SetWallpaper and SetPosition do.
    /// </summary>
    private static T With<T>(Func<IDesktopWallpaper, T> call)
    {
        var dw = (IDesktopWallpaper)new DesktopWallpaperClass();
        try { return call(dw); }
        finally { Marshal.ReleaseComObject(dw); }
    }

    /// <summary>Attached monitors in the shell's order; a monitor whose rectangle cannot be read (detached) is left out.</summary>
    public static List<DesktopMonitor> GetMonitors() => With(dw =>
    {
        var list = new List<DesktopMonitor>();
        uint n = dw.GetMonitorDevicePathCount();
        for (uint i = 0; i < n; i++)
        {
            string path = dw.GetMonitorDevicePathAt(i);
            RECT rc;
            // A COMException on the rectangle skips only that path. Index keeps the shell's own
            // index i, so the indexes in the list can have gaps: if monitor 1 fails, the list
            // holds indexes 0 and 2.
            try { rc = dw.GetMonitorRECT(path); } catch (COMException) { continue; }
            list.Add(new DesktopMonitor { Index = (int)i, DevicePath = path, Rect = rc, Wallpaper = dw.GetWallpaper(path) ?? "" });
        }
        return list;
    });

    public static string GetWallpaper(string monitorId) => With(dw => dw.GetWallpaper(monitorId) ?? "");

    public static void SetWallpaper(string monitorId, string path) => With(dw => { dw.SetWallpaper(monitorId, path); return 0; });

    public static WallpaperPosition GetPosition() => With(dw => dw.GetPosition());

    public static void SetPosition(WallpaperPosition position) => With(dw => { dw.SetPosition(position); return 0; });
}

/*
 * Resolves icons for executables and windows as frozen WPF images and remembers each path's result
 * in a static, case-insensitive dictionary. ForFile first takes the shell's large file icon, then
 * swaps in a 96px bitmap from the shell item image factory when that succeeds; it caches the
 * result even when it is null. ForWindow prefers the file icon and falls back to an icon handle
 * taken from the window itself, via WM_GETICON or its class.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Shell;

public static class IconCache
{
    /// <summary>
    /// BIGGERSIZEOK lets the shell return an image larger than requested, and ICONONLY asks for the
    /// icon rather than a content thumbnail.
    /// </summary>
    private const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_ICONONLY = 0x4;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bc, ref System.Guid riid, out IShellItemImageFactory factory);
    private struct SIZE { public int cx, cy; }
    [ComImport][Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out nint phbm);
    }

    /// <summary>
    /// Stored nulls stop ForFile from retrying a path that already failed. Once ForFile sees more
    /// than 300 entries it empties the whole dictionary before inserting, so it holds at most 301
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Icon of the exe file, falling back to the window's own icon (WM_GETICON → class icon).</summary>
    public static ImageSource? ForWindow(nint hwnd, string? exePath)
    {
        // Only a non-null cached icon returns early; with a cached null the window's own icon can
        // still stand in.
        if (!string.IsNullOrEmpty(exePath) && Cache.TryGetValue(exePath, out var cached) && cached != null) return cached;
        nint big = 0;
        // wParam 1 asks for the big icon and 2 for the small one. SMTO_ABORTIFHUNG with a 100 ms
        // timeout keeps a hung window from blocking the caller.
        User32.SendMessageTimeoutW(hwnd, User32.WM_GETICON, 1, 0, User32.SMTO_ABORTIFHUNG, 100, out big);
        if (big == 0) User32.SendMessageTimeoutW(hwnd, User32.WM_GETICON, 2, 0, User32.SMTO_ABORTIFHUNG, 100, out big);
        if (big == 0) big = User32.GetClassLongPtr(hwnd, User32.GCLP_HICON);
        ImageSource? src = null;
        if (!string.IsNullOrEmpty(exePath)) src = ForFile(exePath);            // exe's own (usually bigger) icon first
        // The window and class icon handles belong to the window, so they are not destroyed here.
        // This fallback result is not cached.
        if (src == null && big != 0) src = FromHIcon(big, destroy: false);
        return src;
    }

    public static ImageSource? ForFile(string path)
    {
        if (Cache.TryGetValue(path, out var cached)) return cached;
        ImageSource? src = null;
        try
        {
            var info = new Shell32.SHFILEINFO();
            Shell32.SHGetFileInfoW(path, 0, ref info, (uint)Marshal.SizeOf<Shell32.SHFILEINFO>(),
                Shell32.SHGFI_ICON | Shell32.SHGFI_LARGEICON);
            // SHGetFileInfoW hands ownership of the icon to the caller, so FromHIcon destroys it
            // after copying.
            if (info.hIcon != 0) src = FromHIcon(info.hIcon, destroy: true);

            // Larger icon from the shell image factory replaces the small one when available.
            var jumbo = Jumbo(path); if (jumbo != null) src = jumbo;
        }
        catch { }
        if (Cache.Count > 300) Cache.Clear();
        Cache[path] = src;
        return src;
    }

    /// <summary>
    /// Freezing makes the bitmap usable from other threads. The finally block destroys an owned
    /// handle even when conversion throws.
    /// </summary>
    private static ImageSource? FromHIcon(nint h, bool destroy)
    {
        try
        {
            var b = Imaging.CreateBitmapSourceFromHIcon(h, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            b.Freeze(); return b;
        }
        catch { return null; }
        finally { if (destroy) User32.DestroyIcon(h); }
    }

    /// <summary>
    /// Field order matches the GDI BITMAP structure that GetObject fills in. bmBits is non-zero
    /// only for a DIB section, which the later copy needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint h);
    [DllImport("gdi32.dll")] private static extern int GetObject(nint h, int size, out BITMAP bm);

    /// <summary>96px icon from the shell image factory. PBGRA + per-pixel alpha preserved.</summary>
    private static ImageSource? Jumbo(string path)
    {
        // The same IID as the IShellItemImageFactory interface declared above.
        var riid = new System.Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
        if (SHCreateItemFromParsingName(path, 0, ref riid, out var factory) != 0 || factory == null) return null;
        try
        {
            // On any failure this returns null, and ForFile keeps the smaller SHGetFileInfoW icon.
            if (factory.GetImage(new SIZE { cx = 96, cy = 96 }, SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY, out var hbm) != 0 || hbm == 0) return null;
            try
            {
                // The raw copy below is valid only for a 32-bit DIB whose pixel memory is directly
                // reachable.
                if (GetObject(hbm, Marshal.SizeOf<BITMAP>(), out var bm) == 0 || bm.bmBits == 0 || bm.bmBitsPixel != 32) return null;
                int w = bm.bmWidth, h = bm.bmHeight, stride = bm.bmWidthBytes;
                var buf = new byte[stride * h]; Marshal.Copy(bm.bmBits, buf, 0, buf.Length);
                // The bytes are read as premultiplied BGRA, so per-pixel alpha carries over. The
                // stride comes from GDI rather than from w * 4.
                var src = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, buf, stride);
                src.Freeze(); return src;
            }
            finally { DeleteObject(hbm); }
        }
        catch { return null; }
        finally { Marshal.ReleaseComObject(factory); }
    }
}

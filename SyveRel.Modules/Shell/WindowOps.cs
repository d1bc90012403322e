/*
 * Moves, resizes and pins top-level windows, and saves and restores arrangements of them.
 * SnapWindow works out a target rectangle inside the monitor's work area, pads it by the window's
 * invisible frame, and hands it to MoveSmooth. MoveSmooth either jumps or animates on a dispatcher
 * timer, depending on profile and theme settings. Capture records placement and identity for each
 * window from WindowTracker.Enumerate. Restore matches saved entries back to live windows by
 * process name and class, prefers equal titles, and reapplies placement.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Shell;

/// <summary>Window-level operations: snap/tile, topmost, layouts.</summary>
public static class WindowOps
{
    public enum Snap { Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight, Maximize, Center, LeftThird, CenterThird, RightThird }

    /// <summary>
    /// Uses the monitor nearest the window. rcWork excludes the taskbar and other reserved areas.
    /// </summary>
    public static RECT WorkArea(nint h)
    {
        // GetMonitorInfoW requires cbSize to be set to the structure size before the call.
        MONITORINFOEX mi = new() { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFOEX>() };
        User32.GetMonitorInfoW(User32.MonitorFromWindow(h, User32.MONITOR_DEFAULTTONEAREST), ref mi);
        return mi.rcWork;
    }

    public static string SnapWindow(nint h, Snap s)
    {
        if (!User32.IsWindow(h)) return "Window closed";
        // A non-elevated process cannot move an elevated window. Only a definite true from
        // IsElevated refuses; an unknown result goes ahead.
        if (Kernel32.IsElevated(User32.GetPid(h)) == true && !Kernel32.CurrentProcessElevated()) return "Unsupported: elevated window";
        if (s == Snap.Maximize) { User32.ShowWindow(h, User32.SW_MAXIMIZE); return "OK"; }
        // A maximized or minimized window is restored first so that the new rectangle applies to
        // its normal state.
        if (User32.IsZoomed(h) || User32.IsIconic(h)) User32.ShowWindow(h, User32.SW_RESTORE);
        var wa = WorkArea(h);
        int W = wa.Width, H = wa.Height;
        RECT orig = default;
        User32.GetWindowRect(h, ref orig);
        // Halves give the odd pixel to the right or bottom part. With W=1919, Left is 959 wide and
        // Right starts at 959 and is 960 wide. Thirds with W=1921 give widths 640, 640 and 641,
        // with the right third starting at 1280. The default arm handles Center and keeps the
        // current outer size.
        var (x, y, w, ht) = s switch
        {
            Snap.Left => (wa.Left, wa.Top, W / 2, H),
            Snap.Right => (wa.Left + W / 2, wa.Top, W - W / 2, H),
            Snap.Top => (wa.Left, wa.Top, W, H / 2),
            Snap.Bottom => (wa.Left, wa.Top + H / 2, W, H - H / 2),
            Snap.TopLeft => (wa.Left, wa.Top, W / 2, H / 2),
            Snap.TopRight => (wa.Left + W / 2, wa.Top, W - W / 2, H / 2),
            Snap.BottomLeft => (wa.Left, wa.Top + H / 2, W / 2, H - H / 2),
            Snap.BottomRight => (wa.Left + W / 2, wa.Top + H / 2, W - W / 2, H - H / 2),
            Snap.LeftThird => (wa.Left, wa.Top, W / 3, H),
            Snap.CenterThird => (wa.Left + W / 3, wa.Top, W / 3, H),
            Snap.RightThird => (wa.Left + 2 * W / 3, wa.Top, W - 2 * (W / 3), H),
            _ => (wa.Left + (W - orig.Width) / 2, wa.Top + (H - orig.Height) / 2, orig.Width, orig.Height),
        };
        // inflate by the invisible resize border so the visible frame fills the target area
        var frame = Dwm.FrameBounds(h);
        // The border is the gap between GetWindowRect and the DWM visible frame bounds. For
        // example, a frame 7px inside on the left, right and bottom gives borderL=7, borderT=0,
        // borderR=7 and borderB=7.
        int borderL = frame.Left - orig.Left, borderT = frame.Top - orig.Top, borderR = orig.Right - frame.Right, borderB = orig.Bottom - frame.Bottom;
        // Center is skipped because it already uses the original outer rectangle, borders
        // included.
        if (s != Snap.Center) { x -= borderL; y -= borderT; w += borderL + borderR; ht += borderT + borderB; }
        MoveSmooth(h, new RECT(x, y, x + w, y + ht));
        return "OK";
    }

    public static void MoveSmooth(nint h, RECT target)
    {
        RECT from = default;
        User32.GetWindowRect(h, ref from);
        var wc = ConfigStore.Instance.Profile.Windows;
        // Speed divides the duration and is floored at 0.25. A 200 ms duration at speed 2 gives
        // 100 ms, and at speed 0.1 it gives 800 ms.
        int ms = (int)(wc.AnimationMs / System.Math.Max(0.25, ConfigStore.Instance.Profile.Theme.AnimationSpeed));
        // The move is instant when animation is off, shorter than 30 ms, under reduced motion, or
        // at a negligible intensity.
        if (!wc.AnimateMoves || ms < 30 || ThemeEngine.ReducedMotion || ThemeEngine.Intensity <= 0.01)
        { User32.SetWindowPos(h, System.IntPtr.Zero, target.Left, target.Top, target.Width, target.Height, User32.SWP_NOZORDER | User32.SWP_NOACTIVATE); return; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each 15 ms tick reads the stopwatch, so late or dropped ticks shorten the motion instead
        // of stretching it.
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = System.TimeSpan.FromMilliseconds(15) };
        int Lerp(int a, int b, double e) => (int)System.Math.Round(a + (b - a) * e);
        timer.Tick += (_, _) =>
        {
            // Ease-out cubic. At p=0.5, e = 1 - 0.125 = 0.875, so most of the distance is covered
            // early. The tick where p reaches 1 places the window exactly on the target.
            double p = System.Math.Min(1, sw.ElapsedMilliseconds / (double)ms), e = 1 - System.Math.Pow(1 - p, 3);
            User32.SetWindowPos(h, System.IntPtr.Zero, Lerp(from.Left, target.Left, e), Lerp(from.Top, target.Top, e), Lerp(from.Width, target.Width, e), Lerp(from.Height, target.Height, e), User32.SWP_NOZORDER | User32.SWP_NOACTIVATE);
            if (p >= 1) timer.Stop();
        };
        timer.Start();
    }

    public static bool IsTopmost(nint h) => (User32.GetExStyle(h) & User32.WS_EX_TOPMOST) != 0;
    public static string SetTopmost(nint h, bool on)
    {
        var result = SyveRel.Core.Changes.WindowStyleChange.Apply(h, new SyveRel.Core.Changes.WindowStyleSpec { Topmost = on });
        // Prefers the "topmost" message, then the "window" message, and otherwise reports
        // "Unsupported".
        return result.GetValueOrDefault("topmost") ?? result.GetValueOrDefault("window") ?? "Unsupported";
    }

    // ---------------------------------------------------------------- layouts

    public static SavedLayout Capture(string name)
    {
        var layout = new SavedLayout { Name = name, Saved = System.DateTime.Now };
        foreach (var h in WindowTracker.Enumerate())
        {
            var wp = new WINDOWPLACEMENT { length = System.Runtime.InteropServices.Marshal.SizeOf<WINDOWPLACEMENT>() };
            // Windows whose placement cannot be read are left out of the layout.
            if (!User32.GetWindowPlacement(h, ref wp)) continue;
            uint pid = User32.GetPid(h);
            // The process name has no extension, and it is empty when the process path cannot be
            // read. Restore compares it the same way.
            string proc = System.IO.Path.GetFileNameWithoutExtension(Kernel32.ProcessPath(pid) ?? "");
            layout.Windows.Add(new SavedWindow { Process = proc, Class = User32.GetClassName(h), Title = User32.GetTitle(h), ShowCmd = wp.showCmd, Normal = wp.rcNormalPosition });
        }
        return layout;
    }

    public static (int Applied, int Skipped) Restore(SavedLayout layout)
    {
        // Builds the same identity fields as Capture, so that saved and live windows compare field
        // by field.
        var current = WindowTracker.Enumerate().Select(h => (h, proc: System.IO.Path.GetFileNameWithoutExtension(Kernel32.ProcessPath(User32.GetPid(h)) ?? ""), cls: User32.GetClassName(h), title: User32.GetTitle(h))).ToList();
        // Each live window receives at most one saved entry, so two saved windows of one app map
        // to two different live windows.
        var used = new HashSet<nint>();
        int applied = 0, skipped = 0;
        foreach (var sw in layout.Windows)
        {
            var match = current
                .Where(o => !used.Contains(o.h) && o.proc == sw.Process && o.cls == sw.Class)
                .OrderByDescending(o => o.title == sw.Title)        // exact title first
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence gives a default tuple with a zero handle, which
            // means no match.
            if (match.h == System.IntPtr.Zero) { skipped++; continue; }
            used.Add(match.h);
            var wp = new WINDOWPLACEMENT { length = System.Runtime.InteropServices.Marshal.SizeOf<WINDOWPLACEMENT>() };
            // Reads the current placement first so that fields not restored here keep their live
            // values.
            User32.GetWindowPlacement(match.h, ref wp);
            wp.rcNormalPosition = sw.Normal;
            // Minimized and maximized states are kept. Anything else becomes SW_SHOWNOACTIVATE, so
            // restoring a layout does not move focus.
            wp.showCmd = sw.ShowCmd == User32.SW_SHOWMINIMIZED ? User32.SW_SHOWMINIMIZED : sw.ShowCmd == User32.SW_MAXIMIZE ? User32.SW_MAXIMIZE : User32.SW_SHOWNOACTIVATE;
            if (User32.SetWindowPlacement(match.h, ref wp)) applied++; else skipped++;
        }
        return (applied, skipped);
    }
}

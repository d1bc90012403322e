/*
 * Base for click-through overlays. The constructor sets the WPF window properties and defers the
 * extended Win32 styles to SourceInitialized, when a handle first exists. It also subscribes to
 * game changes to re-raise the window to topmost and unsubscribes when the window closes.
 * SetDragMode temporarily lifts click-through so DragMove can work, and Place snaps to a work-area
 * corner or to given coordinates.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Overlay;

/// <summary>
/// Base for overlay windows.
/// Click-through, no-focus-steal (WS_EX_NOACTIVATE), hidden from Alt-Tab,
/// topmost — and it RE-ASSERTS topmost whenever a game comes to the foreground.
/// </summary>
public class OverlayWindow : Window
{
    /// <summary>
    /// Zero until SourceInitialized; methods that need the handle check it first.
    /// </summary>
    protected IntPtr Hwnd;
    private bool _dragMode;

    public event Action<double, double>? Moved;

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Focusable = false;

        SourceInitialized += (_, _) =>
        {
            Hwnd = new WindowInteropHelper(this).Handle;
            // Extended styles need a real handle, so they are OR-ed onto the existing ones here;
            // WS_EX_TRANSPARENT is what lets clicks pass through.
            User32.SetExStyle(Hwnd, User32.GetExStyle(Hwnd) | User32.WS_EX_LAYERED | User32.WS_EX_TOOLWINDOW
                                    | User32.WS_EX_NOACTIVATE | User32.WS_EX_TRANSPARENT);
        };
        // DragMove returns once the button is released, so Left and Top reported through Moved are
        // the final position.
        MouseLeftButtonDown += (_, e) => { if (_dragMode) { DragMove(); Moved?.Invoke(Left, Top); } };
        Action<string?> onGame = _ => Dispatcher.BeginInvoke(ReassertTopmost);
        Modules.Gaming.GameDetector.GameChanged += onGame;
        // Removing the handler on Closed stops the static event from keeping a closed window
        // referenced.
        Closed += (_, _) => Modules.Gaming.GameDetector.GameChanged -= onGame;
    }

    public void ReassertTopmost()
    {
        if (Hwnd != IntPtr.Zero)
            User32.SetWindowPos(Hwnd, User32.HWND_TOPMOST, 0, 0, 0, 0,
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE);
    }

    /// <summary>Drag-mode toggles click-through off so the window can be repositioned.</summary>
    public void SetDragMode(bool on)
    {
        _dragMode = on;
        // Before the handle exists, only the flag is stored.
        if (Hwnd == IntPtr.Zero) return;
        long ex = User32.GetExStyle(Hwnd);
        User32.SetExStyle(Hwnd, on ? ex & ~User32.WS_EX_TRANSPARENT : ex | User32.WS_EX_TRANSPARENT);
        Cursor = on ? Cursors.SizeAll : null;
    }

    public void Place(string position, double x, double y, double margin = 16)
    {
        // UpdateLayout refreshes ActualWidth and ActualHeight for the current content before the
        // corner maths.
        UpdateLayout();
        // Example: TopRight with a work area right edge of 1920, width 200 and margin 16 gives
        // Left 1704; unknown positions use x and y as given.
        var wa = SystemParameters.WorkArea;
        (double nx, double ny) = position switch
        {
            "TopLeft"     => (wa.Left + margin, wa.Top + margin),
            "TopRight"    => (wa.Right - ActualWidth - margin, wa.Top + margin),
            "BottomLeft"  => (wa.Left + margin, wa.Bottom - ActualHeight - margin),
            "BottomRight" => (wa.Right - ActualWidth - margin, wa.Bottom - ActualHeight - margin),
            _             => (x, y)
        };
        Left = nx; Top = ny;
    }
}

/*
 * Shows a topmost bar on one monitor with a Start button, one item per application and a clock
 * with optional CPU and RAM readouts. Build lays out the bar from the taskbar config and then
 * calls UpdateSysInfo, RebuildItems and Reposition; RebuildItems also runs on every WindowTracker
 * change. Items show pinned apps first and then other running apps, with windows grouped by
 * executable path. Reposition converts config sizes from DIPs to physical pixels for the chosen
 * monitor and can register a shell AppBar so other windows keep clear; the registration is
 * recorded in the recovery journal. Auto-hide is driven by mouse events and a 700 ms timer, and
 * OnClosed undoes the subscriptions and the AppBar.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;
using SyveRel.Core.Native;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace SyveRel.Modules.Shell;

/// <summary>The taskbar/dock: pinned apps + running windows group, focus-cycle, AppBar mode reserving desktop space.</summary>
public sealed class DockWindow : Window
{
    /// <summary>
    /// True only when the caller asked for glass and GlassHelper reports support; it chooses
    /// between the DWM backdrop and a layered transparent window, and it caps the background
    /// opacity.
    /// </summary>
    private readonly bool _glass;
    public bool Animations { get; set; } = true;
    public bool SysInfoEnabled { get; set; } = true;
    /// <summary>
    /// Read from the live profile on each access, so every method sees the current taskbar settings
    /// without caching them.
    /// </summary>
    private TaskbarConfig C => ConfigStore.Instance.Profile.Taskbar;

    private readonly Border _root = new();
    private readonly StackPanel _items = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _clock = new(), _date = new(), _sys = new();
    private readonly StackPanel _right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _start = new();
    /// <summary>
    /// _clockTimer is replaced on each Build, while _hideTimer is created once and reused.
    /// </summary>
    private DispatcherTimer? _clockTimer, _hideTimer;
    private IDisposable? _sysSub;
    private IntPtr _hwnd;
    /// <summary>
    /// _appBar is true only after ABM_NEW succeeded; _hidden marks the slid-out state that
    /// Reposition uses to park the window at the screen edge.
    /// </summary>
    private bool _appBar, _hidden;
    /// <summary>
    /// Id of the journal entry for the current AppBar registration; null when there is no
    /// registration or it has been restored.
    /// </summary>
    private string? _appBarJournal;

    public DockWindow(bool glass)
    {
        _glass = glass && GlassHelper.Supported;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        Title = "Dock";
        // A layered window is used only when glass is off, because the glass path renders through
        // WindowChrome and the DWM frame instead.
        AllowsTransparency = !_glass;
        Background = Brushes.Transparent;
        if (_glass)
        {
            // A frame thickness of -1 extends the glass frame over the whole client area, so the
            // system backdrop shows behind the bar.
            WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(-1), ResizeBorderThickness = new Thickness(0), UseAeroCaptionButtons = false });
        }
        Content = _root;
        // The native handle exists only from SourceInitialized on, so styles and the message hook
        // are applied here; until then Reposition returns early.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            // WS_EX_TOOLWINDOW keeps the bar out of Alt+Tab, and WS_EX_NOACTIVATE stops clicks on
            // it from taking focus from the user's window.
            User32.SetExStyle(_hwnd, User32.GetExStyle(_hwnd) | User32.WS_EX_TOOLWINDOW | User32.WS_EX_NOACTIVATE);
            HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
            if (_glass)
            {
                GlassHelper.Enable(this, Dwm.DWMSBT_TRANSIENTWINDOW, ThemeEngine.IsDark);
            }
        };
        // Entering the bar cancels any pending hide and brings a hidden bar back.
        _root.MouseEnter += (_, _) => { _hideTimer?.Stop(); if (_hidden) { SlideIn(); } };
        // Stop then Start restarts the full 700 ms countdown on each leave, so a brief exit and
        // return never hides the bar.
        _root.MouseLeave += (_, _) => { if (C.AutoHide) { _hideTimer?.Stop(); _hideTimer?.Start(); } };
        WindowTracker.Instance.Changed += RebuildItems;
        SizeChanged += (_, _) => Reposition();
        Build();
    }
    /// <summary>
    /// Can be called again after config changes: the long-lived elements are restyled and moved
    /// into a new grid rather than recreated.
    /// </summary>
    public void Build()
    {
        TaskbarConfig c = C;
        (Color moduleBg, Color accent, Color text, _) = ThemeEngine.ForModule("taskbar");
        Color bg = ThemeEngine.C(c.Background);
        // The configured background wins unless the taskbar theme override is enabled and sets its
        // own background, in which case the module colour is used.
        if (ConfigStore.Instance.Profile.Theme.Overrides.TryGetValue("taskbar", out ModuleThemeOverride? o) && o.Enabled && o.Background != null)
        {
            bg = moduleBg;
        }
        // With glass, opacity is capped so the backdrop stays visible; for example, a configured
        // 0.9 becomes 0.65.
        _root.Background = new SolidColorBrush(ThemeEngine.WithAlpha(bg, _glass ? Math.Min(c.Opacity, 0.65) : c.Opacity));
        _root.BorderBrush = new SolidColorBrush(ThemeEngine.WithAlpha(ThemeEngine.C(c.BorderColor), c.BorderOpacity));
        _root.BorderThickness = new Thickness(c.BorderThickness);
        _root.CornerRadius = new CornerRadius(_glass ? 0 : c.CornerRadius);
        _root.Padding = new Thickness(10, 0, 12, 0);
        Height = c.Height;
        // With no width percentage the window sizes to its content, and Reposition then takes the
        // width from ActualWidth.
        SizeToContent = c.WidthPercent <= 0 ? SizeToContent.Width : SizeToContent.Manual;
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _start.Visibility = c.ShowStartButton ? Visibility.Visible : Visibility.Collapsed;
        _start.Content = new TextBlock
        {
            Text = "\uE8FC",
            FontFamily = new FontFamily(ThemeEngine.IconFont),
            FontSize = c.IconSize * 0.55,
            Foreground = new SolidColorBrush(accent),
        };
        _start.ToolTip = "Start (opens the Windows Start menu)";
        _start.Style = (Style)Application.Current.FindResource("DockButton");
        _start.Width = _start.Height = c.IconSize + 8;
        _start.Margin = new Thickness(0, 0, c.IconSpacing, 0);
        // Removing before adding keeps exactly one handler however often Build runs; this works
        // because StartClick is a static method group.
        _start.Click -= StartClick;
        _start.Click += StartClick;
        Grid.SetColumn(_start, 0);

        // Any alignment value other than Left or Right falls back to Center.
        _items.HorizontalAlignment = c.Alignment switch { "Left" => System.Windows.HorizontalAlignment.Left, "Right" => System.Windows.HorizontalAlignment.Right, _ => System.Windows.HorizontalAlignment.Center };
        Grid.SetColumn(_items, 1);

        // right side: system info + clock
        _right.Children.Clear();
        _sys.Foreground = new SolidColorBrush(ThemeEngine.WithAlpha(text, 0.7));
        _sys.FontSize = c.ClockSize - 2;
        _sys.Margin = new Thickness(14, 0, 10, 0);
        _sys.VerticalAlignment = VerticalAlignment.Center;
        _sys.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        if (c.ShowSystemInfo)
        {
            _right.Children.Add(_sys);
        }
        StackPanel clockStack = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        _clock.Foreground = new SolidColorBrush(text);
        _clock.FontSize = c.ClockSize;
        _clock.FontWeight = FontWeights.SemiBold;
        _clock.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _date.Foreground = new SolidColorBrush(ThemeEngine.WithAlpha(text, 0.65));
        _date.FontSize = c.ClockSize - 2.5;
        _date.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        if (c.ShowClock)
        {
            clockStack.Children.Add(_clock);
        }
        // The date line is shown only when the bar is at least 44 DIPs tall, so it has room under
        // the clock.
        if (c.ShowDate && c.Height >= 44)
        {
            clockStack.Children.Add(_date);
        }
        if (c.ShowClock || c.ShowDate)
        {
            _right.Children.Add(clockStack);
        }
        Grid.SetColumn(_right, 2);

        // detach old parents
        foreach (UIElement child in new UIElement[] { _start, _items, _right })
        {
            // These elements survive from the previous Build but are still children of the old
            // grid, and WPF throws when an element that has a parent is added to another panel.
            if (child is FrameworkElement fe && fe.Parent is Panel p)
            {
                p.Children.Remove(fe);
            }
        }
        grid.Children.Add(_start);
        grid.Children.Add(_items);
        grid.Children.Add(_right);
        _root.Child = grid;
        TextElement.SetFontFamily(_root, (System.Windows.Media.FontFamily)Application.Current.Resources["MainFont"]);

        _clockTimer?.Stop();
        if (c.ShowClock || c.ShowDate)
        {
            // The timer ticks every second when the format contains an 's' (for example
            // "HH:mm:ss") and every 15 seconds otherwise.
            _clockTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(c.ClockFormat.Contains('s') ? 1 : 15) };
            _clockTimer.Tick += (_, _) => UpdateClock();
            _clockTimer.Start();
            UpdateClock();
        }

        // Created once; its Tick handler is then swapped in the same remove-then-add way as the
        // Start click.
        _hideTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _hideTimer.Tick -= HideTick;
        _hideTimer.Tick += HideTick;

        UpdateSysInfo();
        RebuildItems();
        Reposition();
    }

    /// <summary>
    /// Runs once per countdown, and rechecks the mouse because the pointer may have come back over
    /// the window while the timer ran.
    /// </summary>
    private void HideTick(object? s, EventArgs e)
    {
        _hideTimer!.Stop();
        if (C.AutoHide && !IsMouseOver)
        {
            SlideOut();
        }
    }

    /// <summary>
    /// Drops any previous subscription first, so a repeated call never stacks updates; while
    /// disabled the text is cleared.
    /// </summary>
    public void UpdateSysInfo()
    {
        _sysSub?.Dispose();
        _sysSub = null;
        if (!C.ShowSystemInfo || !SysInfoEnabled)
        {
            _sys.Text = "";
            return;
        }
        // Snapshots arrive every 2000 ms and are posted to the window's dispatcher; a missing CPU
        // or RAM value shows as "--".
        _sysSub = SystemMonitor.Shared.Subscribe(MetricSet.Summary, 2000, snap =>
            Dispatcher.BeginInvoke(() => _sys.Text = $"CPU {snap.CpuPercent?.ToString("0") ?? "--"}%  RAM {snap.RamPercent?.ToString("0") ?? "--"}%"));
    }
    private void UpdateClock()
    {
        DateTime now = DateTime.Now;
        // A custom format that DateTime rejects throws a FormatException, so the clock falls back
        // to "HH:mm" and the date falls back to the short date pattern.
        try { _clock.Text = now.ToString(C.ClockFormat); } catch { _clock.Text = now.ToString("HH:mm"); }
        try { _date.Text = now.ToString(C.DateFormat); } catch { _date.Text = now.ToShortDateString(); }
    }

    /// <summary>
    /// Static so that the -= and += in Build always match the same delegate.
    /// </summary>
    private static void StartClick(object s, RoutedEventArgs e) => User32.SendWinKey();

    /// <summary>Dock items: pinned apps (running ones grouped onto them by exe) followed by one entry per other
    /// running app, its windows grouped by exe.</summary>
    public void RebuildItems()
    {
        TaskbarConfig c = C;
        // With ShowRunning off, the list is empty, so only pins appear and none of them shows
        // windows.
        List<AppWindow> all = c.ShowRunning ? WindowTracker.Instance.Windows : new List<AppWindow>();

        List<Slot> slots = new();

        // 1) pinned apps, with any running windows grouped onto the slot
        foreach (PinnedApp pin in c.Pinned)
        {
            string target = pin.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShellLink.Target(pin.Path) ?? pin.Path : pin.Path;
            List<AppWindow> running = all.Where(w => string.Equals(w.ExePath, target, StringComparison.OrdinalIgnoreCase)).ToList();
            slots.Add(new Slot(target, pin, running, target));
        }

        // 2) running apps without a pinned slot
        foreach (IGrouping<string, AppWindow> grp in all.GroupBy(w => w.ExePath, StringComparer.OrdinalIgnoreCase))
        {
            // Skips groups whose executable already has a pinned slot, so an app never appears
            // twice.
            if (slots.Any(s => string.Equals(s.Key, grp.Key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            slots.Add(new Slot(grp.Key, null, grp.ToList(), grp.Key));
        }

        _items.Children.Clear();
        (Color _, Color accent, Color text, _) = ThemeEngine.ForModule("taskbar");
        foreach (Slot s in slots)
        {
            _items.Children.Add(MakeItem(s, accent, text));
        }
    }

    // ---------------- item UI ----------------
    private FrameworkElement MakeItem(Slot s, Color accent, Color text)
    {
        TaskbarConfig c = C;
        double sz = c.IconSize;
        // The icon comes from the pinned file, then from the first window, then from the
        // executable on disk; if all three give null, the image stays empty.
        ImageSource? icon = s.Pin != null ? IconCache.ForFile(s.Pin.Path) : null;
        if (icon == null && s.Windows.Count > 0)
        {
            icon = IconCache.ForWindow(s.Windows[0].Hwnd, s.ExePath);
        }
        if (icon == null && File.Exists(s.ExePath))
        {
            icon = IconCache.ForFile(s.ExePath);
        }

        Image img = new() { Source = icon, Width = sz, Height = sz, Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

        Border hoverBg = new()
        {
            CornerRadius = new CornerRadius(Math.Min(10, sz / 3)),
            Background = Brushes.Transparent,
            Padding = new Thickness(4)
        };
        hoverBg.Child = img;

        // Despite the name, this is true only when one of the slot's windows is the active one.
        bool running = s.Windows.Any(w => w.IsActive);
        // The indicator width is 0 with no windows, half the icon size when a window is active (16
        // for a 32 icon) and a 6-DIP dot otherwise.
        Border indicator = new()
        {
            Height = 3,
            Width = s.Windows.Count == 0 ? 0 : running ? sz * 0.5 : 6,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(running ? accent : ThemeEngine.WithAlpha(text, 0.55)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, Math.Max(1, (c.Height - sz - 8) / 2 - 6))
        };

        Grid item = new() { Margin = new Thickness(c.IconSpacing / 2.0, 0, c.IconSpacing / 2.0, 0) };
        // A transparent fill makes the whole cell clickable, not just the opaque pixels of the
        // icon.
        item.Background = Brushes.Transparent; // hit target
        item.Height = c.Height;
        item.Cursor = System.Windows.Input.Cursors.Hand;
        item.Children.Add(new Border { Child = hoverBg, VerticalAlignment = VerticalAlignment.Center });
        item.Children.Add(indicator);

        string name = s.Pin?.Name ?? (s.Windows.Count > 0 ? s.Windows[0].Title : Path.GetFileNameWithoutExtension(s.ExePath));
        item.ToolTip = s.Windows.Count > 1 ? $"{name}  ({s.Windows.Count} windows)" : name;

        ScaleTransform scale = new(1, 1);
        TranslateTransform move = new();
        // Scaling about the bottom centre makes the icon grow upward, away from the screen edge.
        hoverBg.RenderTransformOrigin = new System.Windows.Point(0.5, 1);
        hoverBg.RenderTransform = new TransformGroup { Children = new TransformCollection { scale, move } };

        item.MouseEnter += (_, _) =>
        {
            hoverBg.Background = new SolidColorBrush(ThemeEngine.WithAlpha(text, 0.08));
            // The hover tint always applies; motion is skipped when animations are off, reduced
            // motion is set or the Hover style is "None".
            if (!Animations || ThemeEngine.ReducedMotion || c.Hover == "None")
            {
                return;
            }
            Duration d = ThemeEngine.Anim(140);
            double k = ThemeEngine.Intensity;
            if (c.Hover == "Lift")
            {
                // Lift with intensity 1 moves the icon up 4 DIPs and scales it to 1.06; Grow
                // scales it to 1.22; Glow adds an accent shadow with blur 18.
                move.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-4 * k, d));
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1 + 0.06 * k, d));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1 + 0.06 * k, d));
            }
            if (c.Hover == "Grow")
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1 + 0.22 * k, d));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1 + 0.22 * k, d));
            }
            if (c.Hover == "Glow")
            {
                img.Effect = new DropShadowEffect { Color = accent, BlurRadius = 18 * k, ShadowDepth = 0, Opacity = 0.9 };
            }
        };
        // Leaving resets every transform and effect whatever the hover style was, so nothing stays
        // stuck if the style changes between enter and leave.
        item.MouseLeave += (_, _) =>
        {
            hoverBg.Background = Brushes.Transparent;
            Duration d = ThemeEngine.Anim(160);
            move.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, d));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, d));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, d));
            img.Effect = null;
        };

        // Marked handled so the click is consumed by this item and does not bubble further.
        item.MouseLeftButtonUp += (_, e) => { e.Handled = true; Activate(s); };
        item.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowMenu(item, s); };
        return item;
    }

    // ---------------- actions ----------------
    private void Activate(Slot s)
    {
        // A slot with no windows launches the pin with its arguments, or launches the executable.
        if (s.Windows.Count == 0)
        {
            Launch(s.Pin?.Path ?? s.ExePath, s.Pin?.Args);
            return;
        }
        IntPtr fg = User32.GetForegroundWindow();
        int idx = s.Windows.FindIndex(w => w.Hwnd == fg);
        // With one window that is already in the foreground, a click minimises it.
        if (idx >= 0 && s.Windows.Count == 1)
        {
            User32.ShowWindowAsync(fg, User32.SW_MINIMIZE);
            return;
        }
        // cycle the group
        User32.ActivateWindow(s.Windows[(idx + 1) % s.Windows.Count].Hwnd);
    }
    /// <summary>
    /// UseShellExecute lets shortcuts and documents open through their shell associations; any
    /// failure is logged and not rethrown.
    /// </summary>
    public static void Launch(string path, string? args)
    {
        try
        {
            ProcessStartInfo psi = new(path, args ?? "") { UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Log.Warn($"Launch failed: {ex.Message}");
        }
    }

    private void ShowMenu(FrameworkElement target, Slot s)
    {
        ContextMenu cm = new();
        foreach (AppWindow w in s.Windows)
        {
            // Long titles are cut to 57 characters plus "...", so a menu entry is at most 60
            // characters.
            string title = w.Title.Length > 60 ? w.Title.Substring(0, 57) + "..." : w.Title;
            MenuItem mi = new() { Header = title };
            mi.Click += (_, _) => User32.ActivateWindow(w.Hwnd);
            cm.Items.Add(mi);
        }
        if (s.Windows.Count > 0)
        {
            cm.Items.Add(new Separator());
        }
        // "Open new window" is offered only when the pin path, or the executable when there is no
        // pin, exists on disk.
        if (File.Exists(s.Pin?.Path ?? s.ExePath))
        {
            MenuItem open = new() { Header = "Open new window" };
            open.Click += (_, _) => Launch(s.Pin?.Path ?? s.ExePath, s.Pin?.Args);
            cm.Items.Add(open);
        }
        MenuItem pin = new() { Header = s.Pin != null ? "Unpin from dock" : "Pin to dock" };
        // Toggles the pin in the live config, marks the taskbar section as changed and rebuilds
        // the items; a new pin takes its name from the first window's process name, or from the
        // file name.
        pin.Click += (_, _) =>
        {
            if (s.Pin != null)
            {
                C.Pinned.Remove(s.Pin);
            }
            else
            {
                C.Pinned.Add(new PinnedApp { Name = s.Windows.FirstOrDefault()?.ProcessName ?? Path.GetFileNameWithoutExtension(s.ExePath), Path = s.ExePath });
            }
            ConfigStore.Instance.Touch("taskbar");
            RebuildItems();
        };
        cm.Items.Add(pin);
        if (s.Windows.Count > 0)
        {
            MenuItem close = new() { Header = s.Windows.Count > 1 ? "Close all windows" : "Close window" };
            // WM_CLOSE is posted rather than sent, so each app can still prompt or refuse, and the
            // menu does not wait for any of them.
            close.Click += (_, _) => { foreach (AppWindow w in s.Windows) { User32.PostMessageW(w.Hwnd, User32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } };
            cm.Items.Add(close);
        }
        cm.PlacementTarget = target;
        cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        cm.IsOpen = true;
    }

    // ---------------- placement / monitors ----------------
    public static List<(string Device, RECT Full, RECT Work, bool Primary)> Monitors()
    {
        // Lists every monitor the system enumerates, giving its device name, its full and work
        // rectangles in physical pixels and whether it is primary; monitors whose info call fails
        // are left out. The callback returns true so enumeration goes on.
        List<(string, RECT, RECT, bool)> list = new();
        User32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr _, ref RECT _, IntPtr _) =>
        {
            MONITORINFOEX mi = new() { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (User32.GetMonitorInfoW(h, ref mi))
            {
                list.Add((mi.szDevice, mi.rcMonitor, mi.rcWork, (mi.dwFlags & User32.MONITORINFOF_PRIMARY) != 0));
            }
            return true;
        }, IntPtr.Zero);
        return list;
    }

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmon, int type, out uint dx, out uint dy);

    private const uint MonitorDefaultToPrimary = 1;

    private (RECT Mon, double Scale) Target()
    {
        // Picks the monitor whose device name equals the configured MonitorId, or otherwise the
        // primary monitor.
        List<(string dev, RECT full, RECT work, bool prim)> mons = Monitors();
        (string? dev, RECT full, RECT work, bool prim) m = mons.FirstOrDefault(x => x.dev == C.MonitorId) is { dev: not null } chosen
            ? chosen
            : mons.FirstOrDefault(x => x.prim);
        // Takes the effective DPI (type 0) of the monitor containing a point one pixel inside the
        // chosen monitor's corner; S_OK gives dx/96, so 144 DPI becomes 1.5, and any failure gives
        // 1.
        double scale = GetDpiForMonitor(User32.MonitorFromPoint(new POINT { X = m.full.Left + 1, Y = m.full.Top + 1 }, MonitorDefaultToPrimary), 0, out uint dx, out _) == 0 ? dx / 96.0 : 1;
        return (m.full, scale); // RECT fields are PHYSICAL pixels; this window works in DIPs
    }

    public void Reposition()
    {
        // Does nothing until SourceInitialized has provided a handle.
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }
        TaskbarConfig c = C;
        (RECT mon, double scale) = Target();
        // Config values are in DIPs; for example, a height of 48 at scale 1.5 becomes 72 physical
        // pixels.
        int th = (int)Math.Round(c.Height * scale);
        int edge = (int)Math.Round(c.EdgeDistance * scale);
        // The percentage is clamped to 10..100, and the edge distance is taken off both sides
        // unless the width is 100%. For example, on a 2560 px monitor at 50% with edge 12, the
        // width is 1280-24 = 1256.
        int width = c.WidthPercent > 0 ? (int)(mon.Width * Math.Clamp(c.WidthPercent, 10, 100) / 100.0) - 2 * (c.WidthPercent >= 100 ? 0 : edge) : (int)Math.Round(ActualWidth * scale);
        // A content-sized window reports no width before its first layout; the SizeChanged handler
        // calls Reposition again later.
        if (width <= 0)
        {
            return;
        }
        // Unknown alignment values centre the bar.
        int x = c.Alignment switch { "Left" => mon.Left + edge, "Right" => mon.Right - edge - width, _ => mon.Left + (mon.Width - width) / 2 };
        int y = mon.Bottom - edge - th;
        if (c.ReserveSpace)
        {
            // The shell may move the reserved band, so y follows the bottom it grants; for
            // example, bottom 1440, th 72 and edge 12 give y 1356.
            y = RegisterAppBar(mon, th + edge) - th - edge;
        }
        if (_hidden)
        {
            // When hidden, only a strip of max(2, 3*scale) pixels stays on screen, for example 4
            // at scale 1.5, and the rest of the window sits below the monitor.
            y = mon.Bottom - Math.Max(2, (int)(3 * scale));
        }
        if (c.WidthPercent > 0)
        {
            // Width is set back in DIPs so WPF lays out content across the same span as the
            // physical width.
            Width = width / scale;
        }
        User32.SetWindowPos(_hwnd, User32.HWND_TOPMOST, x, y, width, th, User32.SWP_NOACTIVATE);
    }

    // ---------------- AppBar ----------------
    private const int AppBarMsg = 0x804D; // WM_APP + 0x4D
    private int RegisterAppBar(RECT mon, int thickness)
    {
        // uCallbackMessage makes the shell send AppBarMsg notifications to this window, which
        // WndProc handles.
        APPBARDATA abd = new() { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = _hwnd, uCallbackMessage = AppBarMsg };
        // ABM_NEW is sent only once per registration; later calls just renegotiate the position.
        if (!_appBar)
        {
            // Journal the registration only on the transition: it shrinks every other window's work area,
            // so a kill before UnregisterAppBar must be recoverable.
            JournalEntry je = RecoveryJournal.Begin("appbar", _hwnd.ToInt64().ToString(), JournalScope.Session, new Dictionary<string, string>());
            _appBar = Shell32.SHAppBarMessage(User32.ABM_NEW, ref abd) != IntPtr.Zero;
            if (_appBar)
            {
                _appBarJournal = je.Id;
                RecoveryJournal.MarkApplied(je.Id, new Dictionary<string, string> { ["registered"] = "1" });
            }
            else
            {
                RecoveryJournal.MarkFailed(je.Id, "ABM_NEW refused");
            }
        }
        if (!_appBar)
        {
            // When the shell refuses registration, the monitor bottom is returned so Reposition
            // falls back to normal placement.
            return mon.Bottom;
        }
        abd.uEdge = User32.ABE_BOTTOM;
        abd.rc = new RECT(mon.Left, mon.Bottom - thickness, mon.Right, mon.Bottom);
        Shell32.SHAppBarMessage(User32.ABM_QUERYPOS, ref abd);
        // ABM_QUERYPOS may move both edges of the rectangle, so Top is recomputed from the
        // returned Bottom to keep the requested thickness.
        abd.rc.Top = abd.rc.Bottom - thickness;
        Shell32.SHAppBarMessage(User32.ABM_SETPOS, ref abd);
        return abd.rc.Bottom;
    }
    public void UnregisterAppBar()
    {
        // Does nothing unless a registration is active, so repeated calls and the call from
        // OnClosed are harmless.
        if (!_appBar)
        {
            return;
        }
        APPBARDATA abd = new() { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = _hwnd };
        Shell32.SHAppBarMessage(User32.ABM_REMOVE, ref abd);
        _appBar = false;
        if (_appBarJournal != null)
        {
            RecoveryJournal.MarkRestored(_appBarJournal, "dock closed");
            _appBarJournal = null;
        }
    }

    /// <summary>
    /// Position changes from the shell and display or settings changes queue a Reposition on the
    /// dispatcher instead of running it inside the message. handled is never set, so every message
    /// still reaches WPF.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == AppBarMsg && w.ToInt32() == User32.ABN_POSCHANGED)
        {
            Dispatcher.BeginInvoke(Reposition);
        }
        else if (msg == User32.WM_DISPLAYCHANGE || msg == User32.WM_SETTINGCHANGE)
        {
            Dispatcher.BeginInvoke(Reposition);
        }
        return IntPtr.Zero;
    }

    // ---------------- auto-hide ----------------
    private void SlideOut()
    {
        // A bar that reserves space never slides out, and a bar that is already hidden is left
        // alone.
        if (_hidden || C.ReserveSpace)
        {
            return;
        }
        _hidden = true;
        _root.BeginAnimation(OpacityProperty, null); // the slide-in animation would hold the opacity at 1
        // The bar is left faintly visible, not at zero, while Reposition moves it down to the edge
        // strip.
        _root.Opacity = 0.02;
        Reposition();
    }
    private void SlideIn()
    {
        if (!_hidden)
        {
            return;
        }
        _hidden = false;
        // The fade runs from the hidden opacity up to 1 over 160 ms as the bar moves back into
        // place.
        _root.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.02, 1, ThemeEngine.Anim(160)));
        Reposition();
    }
    /// <summary>
    /// Called after the auto-hide setting changes: turning it on starts the countdown, and turning
    /// it off brings back a hidden bar.
    /// </summary>
    public void ApplyAutoHide()
    {
        if (C.AutoHide)
        {
            _hideTimer?.Stop();
            _hideTimer?.Start();
        }
        else if (_hidden)
        {
            SlideIn();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing from the WindowTracker event stops it from holding onto this window and
        // rebuilding a closed one.
        WindowTracker.Instance.Changed -= RebuildItems;
        _clockTimer?.Stop();
        _hideTimer?.Stop();
        _sysSub?.Dispose();
        // Removing the AppBar gives the reserved strip back to other windows and marks the journal
        // entry restored.
        UnregisterAppBar();
        base.OnClosed(e);
    }

    /// <summary>
    /// Key is used to match running groups against pins, and the order of Windows sets the order
    /// for focus cycling and for the context menu.
    /// </summary>
    private sealed record Slot(string Key, PinnedApp? Pin, List<AppWindow> Windows, string ExePath);
}

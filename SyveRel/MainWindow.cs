/*
 * Builds and runs the client's main window: a frameless, optionally glass-backed shell with a
 * sidebar of page buttons, a content area that shows one page at a time, warning banners and a
 * short-lived toast. The constructor builds the layout once, subscribes to theme and module-state
 * events, and then opens the page saved in settings. Pages are switched only through the sidebar
 * radio buttons, whose Checked handlers call Show; Show retires the previous page, saves the new
 * page id and builds its view. On close, settings are saved and the client exits unless it is set
 * to stay in the tray.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Native;
using SyveRel.Modules;
using SyveRel.Modules.Shell;
using SyveRel.Pages;
using SyveRel.Services;
using SyveRel.UI;

namespace SyveRel;

/// <summary>
/// The main window: branded custom chrome (frameless, acrylic-backed),
/// a navigation sidebar, a page host with fade/slide transitions, and a few
/// status banners. No external UI framework.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Built once per window and kept for its lifetime; the sidebar shows the pages in this order,
    /// and each page's Id keys the _nav lookup used by Navigate.
    /// </summary>
    private readonly List<PageBase> _pages = new()
    {
        new HomePage(), new AppearancePage(), new WallpapersPage(), new TaskbarPage(),
        new WindowsPage(), new PerformancePage(), new GamingPage(), new SystemPage(),
        new LoginPage(), new ProfilesPage(), new SettingsPage()
    };
    /// <summary>
    /// Page Id to its sidebar button, filled in BuildLayout and read by Navigate.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _nav = new();
    private readonly ContentControl _host = new();
    private readonly TextBlock _title = Ui.Text("", "TextBrush", "FontTitle", FontWeights.SemiBold);
    private readonly TextBlock _subtitle = Ui.Text("", "TextDimBrush", "FontBase", wrap: true);
    private readonly TextBlock _brandName = Ui.Text("", "TextBrush", "FontHeader", FontWeights.Bold);
    private readonly Image _brandLogo = new() { Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0) };
    private readonly StackPanel _banners = new();
    /// <summary>
    /// Overlays the page host in the same grid row, pinned bottom-right; hidden until Toast shows
    /// it.
    /// </summary>
    private readonly Border _toast = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 24), Padding = new Thickness(16, 10, 16, 10), CornerRadius = new CornerRadius(10), MaxWidth = 460 };
    private readonly TextBlock _modePill = Ui.Text("", "TextDimBrush", "FontSmall", wrap: true);
    /// <summary>
    /// The page whose view is in _host; Show calls Leave on it before switching, and Rebuild and
    /// the Closed handler rely on it.
    /// </summary>
    private PageBase? _current;

    /// <summary>When true, the window is rendered for a capture (no acrylic, Escape does not close it).</summary>
    public bool CaptureMode { get; set; }

    public MainWindow()
    {
        // Set again by UpdateBrand whenever the theme is applied, so branding changes update the
        // title too.
        Title = ConfigStore.Instance.Profile.Branding.HideBranding ? "Client" : ConfigStore.Instance.Profile.Branding.DisplayName;
        Width = 1240; Height = 800; MinWidth = 980; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SetResourceReference(FontFamilyProperty, "MainFont");
        SetResourceReference(FontSizeProperty, "FontBase");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        WindowStyle = WindowStyle.SingleBorderWindow;
        // CaptionHeight 44 matches the 44 px top row of the content area that holds the custom
        // caption buttons; system caption buttons are off so only those buttons show, and a glass
        // frame of -1 extends the frame over the whole client area.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 44,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(-1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/SyveRel;component/Assets/cyvenix-32.png"));

        Content = BuildLayout();

        // Re-glass after the HWND exists, and keep the glass mode synced with the current theme.
        SourceInitialized += (_, _) => ApplyGlass();
        // Both sources are reached through static or singleton members that outlive this window,
        // so the Closed handler unsubscribes them to release the window.
        ThemeEngine.Applied += OnTheme;
        ModuleManager.Instance.StateChanged += UpdateMode;
        // On close the current page gets its Leave call and the host drops its view.
        Closed += (_, _) => { ThemeEngine.Applied -= OnTheme; ModuleManager.Instance.StateChanged -= UpdateMode; _current?.Leave(); _host.Content = null; };
        // Escape closes the window, except in capture mode.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !CaptureMode) Close(); };

        UpdateBrand();
        UpdateMode();
        ShowBanners();
        // An unknown or stale saved id falls back to the home entry inside Navigate.
        Navigate(ConfigStore.Instance.Settings.LastPage);
    }

    private void OnTheme() { ApplyGlass(); UpdateBrand(); }

    private void ApplyGlass()
    {
        var t = ConfigStore.Instance.Profile.Theme;
        // Acrylic is used only if the theme asks for it and the window is not in capture mode;
        // otherwise the system backdrop is set to none.
        var mode = t.Acrylic && !CaptureMode ? Dwm.DWMSBT_TRANSIENTWINDOW : Dwm.DWMSBT_NONE;
        GlassHelper.Enable(this, mode, ThemeEngine.IsDark);
    }

    private void UpdateBrand()
    {
        var b = ConfigStore.Instance.Profile.Branding;
        _brandName.Text = b.DisplayName;
        _brandName.Visibility = b.HideBranding ? Visibility.Collapsed : Visibility.Visible;
        _brandLogo.Visibility = b.HideBranding ? Visibility.Collapsed : Visibility.Visible;
        Title = b.HideBranding ? "Client" : b.DisplayName;
    }

    private void UpdateMode()
    {
        var m = ModuleManager.Instance;
        // For example, UltraLite with 4 enabled modules gives "ULTRA LITE MODE  ·  4 modules on";
        // any other mode shows its enum name in upper case.
        _modePill.Text = $"{(m.Mode == PerfMode.UltraLite ? "ULTRA LITE" : m.Mode.ToString().ToUpperInvariant())} MODE  ·  {m.EnabledCount} modules on";
    }

    // ---------------------------------------------------------------- layout

    private UIElement BuildLayout()
    {
        var grid = new Grid();
        // Fixed 236 px sidebar column; the second column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // sidebar
        var side = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        side.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");
        side.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var panel = new DockPanel();

        var logo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 18, 12, 22), Height = 32 };
        _brandLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/SyveRel;component/Assets/cyvenix-180.png"));
        logo.Children.Add(_brandLogo);
        logo.Children.Add(_brandName);
        _brandName.VerticalAlignment = VerticalAlignment.Center;
        // The logo runs from 18 px to 50 px down, partly inside the 44 px caption strip; excluding
        // it from hit tests leaves that area usable for dragging the window.
        WindowChrome.SetIsHitTestVisibleInChrome(logo, false);
        DockPanel.SetDock(logo, Dock.Top);
        panel.Children.Add(logo);

        // bottom block
        var bottom = new StackPanel { Margin = new Thickness(14, 8, 14, 16) };
        // Docked at the bottom of the sidebar; its Click handler asks for confirmation before
        // running the stop.
        var panic = new Button { Height = 52, Margin = new Thickness(0, 0, 0, 8), ToolTip = "Stops everything, restores all client changes, disables startup and exits." };
        panic.SetResourceReference(StyleProperty, "BtnDanger");
        var panicRow = new StackPanel { Orientation = Orientation.Horizontal };
        var stopIcon = Ui.Icon("\uE7E8", 18, "TextBrush");
        stopIcon.Foreground = Brushes.White;
        stopIcon.Margin = new Thickness(0, 0, 10, 0);
        panicRow.Children.Add(stopIcon);
        var panicText = new StackPanel();
        panicText.Children.Add(new TextBlock { Text = "EMERGENCY STOP", FontWeight = FontWeights.Bold, Foreground = Brushes.White, FontSize = 13 });
        // Shows the emergency hotkey as it is in settings when the layout is built; it is not
        // updated if the hotkey changes later.
        panicText.Children.Add(new TextBlock { Text = ConfigStore.Instance.Settings.EmergencyHotkey.Display(), Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), FontSize = 10.5 });
        panicRow.Children.Add(panicText);
        panic.Content = panicRow;
        panic.Click += (_, _) =>
        {
            // EmergencyStop.Run is called only when the user picks OK; Cancel or closing the
            // dialog does nothing.
            if (MessageBox.Show(this,
                    "Emergency Stop will:\n\n" +
                    "- stop every module, overlay and the live wallpaper\n" +
                    "- restore the Windows taskbar, window appearance, wallpaper and colour mode\n" +
                    "- disable start with Windows\n" +
                    "- keep your profiles and imported wallpapers\n" +
                    "- exit the client (restart it manually)\n\nContinue?",
                    "Emergency Stop", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                EmergencyStop.Run("button");
        };
        WindowChrome.SetIsHitTestVisibleInChrome(panic, true);
        bottom.Children.Add(panic);

        _modePill.HorizontalAlignment = HorizontalAlignment.Center;
        bottom.Children.Add(_modePill);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The bottom block is added before the nav scroll viewer so that the scroll viewer, as the
        // DockPanel's last child, fills the space left between logo and bottom block.
        panel.Children.Add(bottom);

        // nav
        var nav = new StackPanel();
        foreach (var pg in _pages)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var gl = Ui.Icon(pg.Glyph, 15, "TextDimBrush");
            gl.Width = 26;
            // the icon follows the pill's unselected/selected foreground
            gl.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) });
            content.Children.Add(gl);
            content.Children.Add(new TextBlock { Text = pg.Title.ToUpperInvariant(), FontWeight = FontWeights.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            // Tag carries the page id so Navigate can find the page again from a button; the
            // shared group name makes checking one button uncheck the others.
            var rb = new RadioButton { Content = content, GroupName = "nav", Tag = pg.Id };
            rb.SetResourceReference(StyleProperty, "NavItem");
            // Checking a button is the path that shows a page; Navigate depends on this handler.
            rb.Checked += (_, _) => Show(pg);
            _nav[pg.Id] = rb;
            nav.Children.Add(rb);
        }
        panel.Children.Add(new ScrollViewer { Content = nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        side.Child = panel;
        grid.Children.Add(side);

        // content area
        var area = new Grid();
        // Row 0 is the 44 px caption strip, rows 1 and 2 size to the titles and banners, and row 3
        // (star) holds the page host and the toast.
        area.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
        area.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        area.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        area.RowDefinitions.Add(new RowDefinition());

        var caps = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        caps.Children.Add(Cap("\uE921", "min", () => WindowState = WindowState.Minimized));
        // Toggles between maximized and normal.
        caps.Children.Add(Cap("\uE922", "max", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        caps.Children.Add(Cap("\uE8BB", "close", Close));
        area.Children.Add(caps);

        var titles = new StackPanel { Margin = new Thickness(36, 0, 36, 18) };
        titles.Children.Add(_title);
        _subtitle.Margin = new Thickness(0, 4, 0, 0);
        titles.Children.Add(_subtitle);
        Grid.SetRow(titles, 1);
        area.Children.Add(titles);

        _banners.Margin = new Thickness(36, 0, 54, 6);
        Grid.SetRow(_banners, 2);
        area.Children.Add(_banners);

        _host.Margin = new Thickness(36, 0, 18, 0);
        Grid.SetRow(_host, 3);
        area.Children.Add(_host);

        _toast.SetResourceReference(Border.BackgroundProperty, "SurfaceSolidBrush");
        _toast.SetResourceReference(Border.BorderBrushProperty, "BorderStrongBrush");
        _toast.BorderThickness = new Thickness(1);
        // Same row as _host, so the toast floats over the page rather than taking space of its
        // own.
        Grid.SetRow(_toast, 3);
        area.Children.Add(_toast);

        Grid.SetColumn(area, 1);
        grid.Children.Add(area);
        return grid;
    }

    /// <summary>
    /// Creates one caption button: the glyph is the content, and the action runs on each click.
    /// </summary>
    private static Button Cap(string glyph, string tag, Action a)
    {
        var b = new Button { Content = glyph, Tag = tag };
        b.SetResourceReference(StyleProperty, "CaptionBtn");
        b.Click += (_, _) => a();
        return b;
    }

    private void ShowBanners()
    {
        // Rebuilt from scratch on each call, so calling it again after a state change cannot
        // duplicate banners.
        _banners.Children.Clear();
        var app = App.I;
        if (ModuleManager.Instance.SafeMode)
        {
            // Reason priority: an emergency stop last time wins over a crash, and either wins over
            // a plain request.
            string why = app.EmergencyLastTime ? "Emergency Stop was used last time." :
                         app.CrashedLastTime ? "The previous session ended unexpectedly; client-managed changes were restored." : "Safe mode was requested.";
            var wrap = new StackPanel();
            wrap.Children.Add(Ui.Note("SAFE MODE - " + why + " Advanced visual modules (live wallpaper, taskbar, window styling, HUD, FPS, intro) were not started. Your settings are unchanged.", Ui.Pill.Warn));
            // Clears safe mode, starts enabled modules, then calls ShowBanners again; SafeMode is
            // now false, so the warning and this button disappear, and a toast confirms.
            var b = Ui.Btn("Start them now", () => { ModuleManager.Instance.SafeMode = false; ModuleManager.Instance.StartEnabled(); ShowBanners(); Toast("Modules started"); }, "BtnAccent");
            b.Margin = new Thickness(0, 8, 0, 0); b.HorizontalAlignment = HorizontalAlignment.Left;
            wrap.Children.Add(b);
            _banners.Children.Add(wrap);
        }
        // Shown independently of safe mode, so both banners can appear together.
        if (app.HotkeyError != null)
            _banners.Children.Add(Ui.Note("Hotkey conflict: " + app.HotkeyError + "  (change it in SETTINGS)", Ui.Pill.Warn));
    }

    private void ShowBannersClear() { _banners.Children.Clear(); }

    // ---------------------------------------------------------------- nav

    public void Navigate(string id)
    {
        // Unknown ids fall back to the "home" entry.
        if (!_nav.TryGetValue(id, out var rb)) rb = _nav["home"];
        // If the target button is already checked, setting IsChecked again raises no Checked
        // event, so the page is shown directly; this lets Navigate re-show the current page.
        if (rb.IsChecked == true) Show(_pages.First(p => p.Id == (string)rb.Tag));
        // When the button was unchecked, this raises Checked, which calls Show.
        rb.IsChecked = true;
    }

    private void Show(PageBase p)
    {
        // The old page is told to leave before any state changes, including when p is the same
        // page being re-shown.
        _current?.Leave();
        _current = p;
        // Stored in settings so the next launch reopens this page; written to disk when settings
        // are saved, e.g. in OnClosing.
        ConfigStore.Instance.Settings.LastPage = p.Id;
        _title.Text = p.Title;
        _subtitle.Text = p.Subtitle;
        FrameworkElement view;
        try { view = p.Build(); }
        catch (Exception ex) { Log.Error("Page build " + p.Id, ex); view = Ui.Page(Ui.Note("This page failed to load: " + ex.Message, Ui.Pill.Bad)); }
        _host.Content = view;

        // subtle fade + slide on page change
        var dur = ThemeEngine.Anim(220);
        // Skipped when the theme's animation duration comes out as zero or reduced motion is on;
        // the view then appears at once.
        if (dur.TimeSpan > TimeSpan.Zero && !ThemeEngine.ReducedMotion)
        {
            // With Intensity 1 the view starts 14 px lower and fully transparent, and eases up to
            // 0 px and full opacity over the animation duration.
            var tr = new System.Windows.Media.TranslateTransform(0, 14 * ThemeEngine.Intensity);
            view.RenderTransform = tr;
            view.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur));
            tr.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(14 * ThemeEngine.Intensity, 0, dur) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }
    }

    /// <summary>
    /// Runs Show again on the current page, so its Leave and Build are called again and a new view
    /// replaces the old one.
    /// </summary>
    public void Rebuild() { if (_current != null) Show(_current); }

    public void Toast(string text, bool error = false)
    {
        var msg = Ui.Text(text, error ? "DangerBrush" : "TextBrush", wrap: true);
        _toast.Child = msg;
        _toast.Visibility = Visibility.Visible;
        _toast.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, ThemeEngine.Anim(150)));
        // Stopping the previous timer makes a new toast replace the old one and get its full
        // display time instead of being hidden early.
        _toastTimer?.Stop();
        // Errors stay 6 seconds, other messages 3.2 seconds.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(error ? 6 : 3.2) };
        // Hides the toast once and stops, so each timer fires a single time.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };
        _toastTimer.Start();
    }
    private DispatcherTimer? _toastTimer;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Saved before base.OnClosing, so settings such as LastPage reach disk on every close
        // attempt.
        ConfigStore.Instance.SaveNow();
        base.OnClosing(e);
        // When not closing to the tray and not capturing, exiting is queued on the dispatcher so
        // it runs after this closing handler has returned.
        if (!ConfigStore.Instance.Settings.CloseToTray && !CaptureMode)
            Dispatcher.BeginInvoke(new Action(App.I.ExitClient));
    }
}

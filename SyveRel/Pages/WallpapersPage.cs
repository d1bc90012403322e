/*
 * Builds a four-tab wallpaper page: a local library, a Wikimedia Commons explorer, and settings
 * screens for static and live wallpapers. Build draws a header with tab chips and a monitor
 * picker, then calls Render, which does cleanup and then fills _body from the renderer for the
 * current tab. Cleanup cancels pending explorer work through _cts and detaches the live-status
 * handler held in _unsub. Library and explorer tiles open detail views in the same _body, and each
 * view's Back button calls Render to rebuild the tab. Every apply action reads _monitor when it is
 * clicked, and Commons downloads are stored in the library before the static or live module
 * applies them. Leave repeats Render's cleanup so no search or status handler outlives the page.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Native;
using SyveRel.Modules.Wallpaper;
using SyveRel.UI;

namespace SyveRel.Pages;

public sealed class WallpapersPage : PageBase
{
    public override string Id => "wallpapers";
    public override string Title => "Wallpapers";
    public override string Subtitle => "Real Windows wallpapers per monitor, GPU live wallpapers behind your icons, and a licensed online explorer.";
    public override string Glyph => "\uE91B";

    /// <summary>
    /// Only stores the tab name and does not re-render; the page shows it at its next Build or
    /// Render. Because _tab is static, the choice also carries over to later page instances.
    /// </summary>
    public static void SetTab(string t) => _tab = t;

    /// <summary>
    /// Replaced on every Build; every renderer and detail view clears it and adds its own content.
    /// </summary>
    private StackPanel _body = new();
    private readonly WallpaperLibrary _lib = WallpaperLibrary.Instance;
    /// <summary>
    /// Static, so the tab, both section choices and the target monitor persist across page
    /// rebuilds. An empty _monitor means "All monitors", matching the first entry built in Build
    /// and the wording in ShowItem's status text.
    /// </summary>
    private static string _tab = "Library", _libSection = "Featured", _exSection = "Featured", _monitor = "";
    /// <summary>
    /// Instance field, so a rebuilt page starts with an empty search; changing the explorer section
    /// also clears it.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Owns the current explorer search and its thumbnail loads; Render and Leave cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Belongs to the most recent Commons download; Ensure replaces it and the "Cancel download"
    /// button cancels it.
    /// </summary>
    private CancellationTokenSource? _dl;
    /// <summary>
    /// Offset passed to the next explorer request; null after a page reports no further results.
    /// </summary>
    private int? _next;
    /// <summary>
    /// Detaches the status handler that RenderLive attaches, and is reset to null once invoked.
    /// </summary>
    private Action? _unsub;
    /// <summary>
    /// Expression-bodied, so the module is looked up again on every use; the key strings match
    /// those passed to IsEnabled and SetEnabled before each apply.
    /// </summary>
    private StaticWallpaperModule Static => MM.Get<StaticWallpaperModule>("wallpaper.static");
    private LiveWallpaperModule Live => MM.Get<LiveWallpaperModule>("wallpaper.live");

    // ---------------- frame ----------------

    public override FrameworkElement Build()
    {
        // Must run before any renderer reads Bundled, All, UserItems or Favourites.
        _lib.EnsureLoaded();
        // A fresh panel per Build, so the page returned below owns its own body.
        _body = new StackPanel();

        var tabs = Ui.Chips(new[] { "Library", "Explorer", "Static settings", "Live settings" }, () => _tab,
            v => { _tab = v; Render(); });
        // Monitors are read once per Build; a monitor plugged in later shows up only after the
        // page is rebuilt.
        var monitors = DesktopWallpaper.GetMonitors();
        var monitorSet = new List<(string, string)> { ("", "All monitors") }.Concat(monitors
            .Select(m => (m.DevicePath, $"Monitor {m.Index + 1}  ({m.Rect.Width}x{m.Rect.Height})"))).ToList();
        // If the saved device path is no longer present, for example after a monitor is unplugged,
        // the target falls back to all monitors rather than naming a missing screen.
        if (!monitorSet.Any(m => m.Item1 == _monitor)) _monitor = "";
        // The setter only stores the choice without re-rendering, because apply actions read
        // _monitor when they run.
        var monitorPick = Ui.Combo(monitorSet, () => _monitor, v => _monitor = v, width: 260.0);

        // The first column stretches to fit the tab chips, and the Auto column sizes itself to the
        // "Apply to" picker.
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(tabs);
        var applyTo = Ui.HStack(Ui.Text("Apply to  ", "TextDimBrush", wrap: false), monitorPick);
        ((TextBlock)applyTo.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(applyTo, 1);
        top.Children.Add(applyTo);

        // Fills _body before it is handed to the page layout.
        Render();
        return Ui.Page(top, _body);
    }

    private void Render()
    {
        // Cancel and unsubscribe before clearing, so an explorer search still in flight or a
        // live-status event cannot write into controls that are about to be discarded.
        _cts?.Cancel();
        _unsub?.Invoke();
        _unsub = null;
        _body.Children.Clear();
        // Any value that does not match the first three tabs falls through to the live settings,
        // including strings passed to SetTab.
        switch (_tab)
        {
            case "Library": RenderLibrary(); break;
            case "Explorer": RenderExplorer(); break;
            case "Static settings": RenderStatic(); break;
            default: RenderLive(); break;
        }
    }

    // ---------------- Library ----------------

    private void RenderLibrary()
    {
        // "My Library" and "Favourites" are lists rather than categories, and "Live" is a filter;
        // only the remaining names are compared with Category.
        string[] sections = { "Featured", "Live", "Minimal", "Nature", "Space", "Abstract", "Gaming-inspired", "My Library", "Favourites" };
        _body.Children.Add(Ui.Chips(sections, () => _libSection, v => { _libSection = v; Render(); }));

        // The note has text only for Featured; other sections pass an empty string.
        var sectionNote = Ui.Text(_libSection == "Featured"
            ? "Featured: the 23 original wallpapers bundled with the client (CC0, made for SYVEREL)." : "",
            "TextDimBrush", "FontSmall");
        sectionNote.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.HStack(Ui.Btn("Import files", ImportFiles, kind: "BtnAccent", glyph: "\uE8B5", tip: "JPG, PNG, GIF, MP4, WebM - validated, copied into your library, never executed"), sectionNote);
        row.Margin = new Thickness(0, 4, 0, 12);
        _body.Children.Add(row);

        // Named sections map to their own lists, and every other name is an exact Category match;
        // "Nature", for example, shows only items whose Category is exactly "Nature".
        var items = _libSection switch
        {
            "Featured" => _lib.Bundled.AsEnumerable(),
            "Live" => _lib.All.Where(i => i.IsLive),
            "My Library" => _lib.UserItems.AsEnumerable(),
            "Favourites" => _lib.Favourites.AsEnumerable(),
            _ => _lib.All.Where(i => i.Category == _libSection)
        };
        // Materialised once, so the emptiness check and the tile loop do not run the query twice.
        var list = items.ToList();
        if (list.Count == 0)
        {
            // Favourites gets its own hint; every other empty section points to importing or to
            // the Explorer tab.
            _body.Children.Add(Ui.Note(_libSection == "Favourites"
                ? "No favourites yet - open a wallpaper and press Favourite."
                : "Nothing here yet. Import your own files or download from the Explorer tab.", Ui.Pill.Info));
            return;
        }

        var wrap = new WrapPanel();
        foreach (var it in list)
            wrap.Children.Add(Tile(it.Title, it.Thumb, it.IsLive, _lib.IsFavourite(it.Id),
                () => ShowItem(it)));
        _body.Children.Add(wrap);
    }

    /// <summary>
    /// Builds a 228x128 card. The layout is Border, then StackPanel, then Grid with the Image at
    /// index 0, and LoadThumb relies on that path to fill in explorer thumbnails later.
    /// </summary>
    private static Border Tile(string title, string? thumb, bool live, bool fav, Action click)
    {
        var img = new System.Windows.Controls.Image { Stretch = Stretch.UniformToFill, Height = 128, Width = 228 };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        // Decoded at 456 px, twice the 228 px display width; a missing or unreadable file leaves
        // Source null.
        if (thumb != null && File.Exists(thumb)) img.Source = LoadBitmap(thumb, 456);
        var grid = new Grid { Height = 128, Width = 228 };
        grid.Children.Add(img);
        // The placeholder glyph is added only when no picture loaded, so it never covers a real
        // thumbnail.
        if (img.Source == null) grid.Children.Add(Ui.Icon(live ? "\uE714" : "\uE91B", 30, "TextFaintBrush"));
        // Badges sit top-left: "LIVE" first, then the star, and only the flags that are set.
        if (live || fav)
        {
            var badges = Ui.HStack();
            badges.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            badges.VerticalAlignment = VerticalAlignment.Top;
            badges.Margin = new Thickness(8);
            if (live) badges.Children.Add(Badge("LIVE"));
            if (fav) badges.Children.Add(Badge("★"));
            grid.Children.Add(badges);
        }
        // Rounds the picture's corners with an 8 px radius at the same 228x128 size as the grid.
        grid.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 228, 128), 8, 8);

        var t = Ui.Text(title, "TextBrush", wrap: false);
        t.Margin = new Thickness(2, 8, 0, 0);
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.MaxWidth = 228;
        var card = new StackPanel();
        card.Children.Add(grid);
        card.Children.Add(t);
        var border = new Border
        {
            Child = card, Padding = new Thickness(8), Margin = new Thickness(0, 0, 12, 12),
            CornerRadius = new CornerRadius(12), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(1)
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        // Swapping the resource reference rather than assigning a brush lets a theme change keep
        // applying to the border.
        border.MouseEnter += (_, _) => border.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        border.MouseLeave += (_, _) => border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        border.MouseLeftButtonUp += (_, _) => click();
        return border;
    }

    /// <summary>
    /// Semi-transparent dark backing (alpha 192 of 255) so white badge text stays readable over any
    /// thumbnail.
    /// </summary>
    private static Border Badge(string text) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(192, 16, 16, 24)),
        CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2),
        Margin = new Thickness(0, 0, 6, 0),
        Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White }
    };

    /// <summary>
    /// Decodes with the width capped at decodeWidth, and the height scales to keep the aspect
    /// ratio. OnLoad reads the whole image during EndInit, and Freeze makes the bitmap usable from
    /// any thread. Any failure, such as a missing file or a path that is not a valid absolute URI,
    /// returns null instead of throwing.
    /// </summary>
    public static BitmapImage? LoadBitmap(string path, int decodeWidth)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            bmp.DecodePixelWidth = decodeWidth;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Replaces the library grid with a detail view of one item; Back calls Render, which rebuilds
    /// the current section.
    /// </summary>
    private void ShowItem(WallItem it)
    {
        _body.Children.Clear();
        var back = Ui.Btn("Back", () => Render(), kind: "BtnGhost", glyph: "\uE72B");
        back.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        back.Margin = new Thickness(0, 0, 0, 10);
        _body.Children.Add(back);

        var img = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, MaxHeight = 380 };
        // Images and GIFs preview the full file at 1280 px; other kinds use their thumbnail at 960
        // px when one exists, or else show nothing.
        if (it.Kind is SyveRel.Core.Media.MediaKind.Image or SyveRel.Core.Media.MediaKind.Gif)
            img.Source = LoadBitmap(it.Path, 1280);
        else if (it.Thumb != null) img.Source = LoadBitmap(it.Thumb, 960);

        var actions = Ui.Wrap();
        var status = Ui.Text("", "TextDimBrush");
        // GIFs match both this test and the next one, so they offer static and live buttons.
        if (it.Kind is SyveRel.Core.Media.MediaKind.Image or SyveRel.Core.Media.MediaKind.Gif)
            actions.Children.Add(Ui.Btn("Set as wallpaper", async () =>
            {
                // Enables the static module if needed, then applies to the monitor chosen at click
                // time; the result decides both the status line and whether the toast is shown as
                // an error.
                if (!MM.IsEnabled("wallpaper.static")) MM.SetEnabled("wallpaper.static", true);
                status.Text = "Applying...";
                var r = await Static.ApplyAsync(it.Path, _monitor);
                status.Text = r.Ok ? "Applied to " + (_monitor == "" ? "all monitors" : "the selected monitor") + ". Original wallpaper saved for recovery." : "Failed: " + r.Message;
                Toast(r.Ok ? "Wallpaper applied" : r.Message, !r.Ok);
            }, kind: "BtnAccent", glyph: "\uE7F4"));
        if (it.Kind is SyveRel.Core.Media.MediaKind.Gif or SyveRel.Core.Media.MediaKind.Video)
            actions.Children.Add(Ui.Btn("Set as live wallpaper", () =>
            {
                // The video is assigned before the module is enabled, and LastError, when set,
                // replaces the success text in both the status and the toast.
                Live.SetVideo(it.Path, _monitor);
                if (!MM.IsEnabled("wallpaper.live")) MM.SetEnabled("wallpaper.live", true);
                status.Text = Live.LastError ?? "Live wallpaper starting - see Live settings for status.";
                Toast(Live.LastError ?? "Live wallpaper set", false);
            }, kind: "BtnAccent", glyph: "\uE714"));
        // Toggling and then calling ShowItem again redraws the view, so the button label flips
        // between Favourite and Unfavourite.
        actions.Children.Add(Ui.Btn(_lib.IsFavourite(it.Id) ? "Unfavourite" : "Favourite",
            () => { _lib.ToggleFavourite(it.Id); ShowItem(it); }, glyph: "\uE734"));
        // Images and GIFs pass their file as the picture. Videos pass the thumbnail as the picture
        // and the file as the video, and FullscreenPreview plays the video when one is given.
        actions.Children.Add(Ui.Btn("Fullscreen preview", () =>
            FullscreenPreview(it.Kind is SyveRel.Core.Media.MediaKind.Image or SyveRel.Core.Media.MediaKind.Gif ? it.Path : it.Thumb,
                it.Kind == SyveRel.Core.Media.MediaKind.Video ? it.Path : null), glyph: "\uE740"));
        // Bundled wallpapers get no remove button; after a removal Render returns to the section
        // list.
        if (it.Source != WallSource.Bundled)
            actions.Children.Add(Ui.Btn("Remove from library", () => { _lib.Remove(it); Render(); },
                kind: "BtnGhost", glyph: "\uE74D"));

        // The size appears only when Width is positive, for example "Dunes · Image · 1920x1080 ·
        // User".
        var info = Ui.Text($"{it.Title}  ·  {it.Kind}{(it.Width > 0 ? $"  ·  {it.Width}x{it.Height}" : "")}  ·  {it.Source}",
            "TextBrush", weight: FontWeights.SemiBold);
        var attrib = Ui.Text("Attribution: " + it.Attribution + (string.IsNullOrEmpty(it.SourceUrl) ? "" : "  ·  " + it.SourceUrl),
            "TextDimBrush", "FontSmall");
        var card = new Border { Child = img, CornerRadius = new CornerRadius(10), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        _body.Children.Add(Ui.Card(card, info, attrib, actions, status));
    }

    /// <summary>
    /// Opens a borderless, maximised, topmost black window; a left click or any key closes it.
    /// </summary>
    private static void FullscreenPreview(string? imagePath, string? videoPath)
    {
        var win = new Window { WindowStyle = WindowStyle.None, WindowState = WindowState.Maximized, Background = System.Windows.Media.Brushes.Black, Topmost = true, ShowInTaskbar = false, Cursor = System.Windows.Input.Cursors.Hand };
        if (videoPath != null)
            win.Content = new System.Windows.Controls.MediaElement { Source = new Uri(videoPath), Stretch = Stretch.UniformToFill, IsMuted = true };
        else if (imagePath != null)
            win.Content = new System.Windows.Controls.Image
            {
                Source = imagePath.StartsWith("http") ? new BitmapImage(new Uri(imagePath)) : LoadBitmap(imagePath, 3840),
                Stretch = Stretch.UniformToFill
            };
        win.MouseLeftButtonUp += (_, _) => win.Close();
        win.KeyDown += (_, _) => win.Close();
        // On close, a playing MediaElement is closed and the content cleared, so the video stops
        // along with the window.
        win.Closed += (_, _) => { if (win.Content is System.Windows.Controls.MediaElement me) me.Close(); win.Content = null; };
        win.Show();
    }

    /// <summary>
    /// Imports each picked file on its own, so one rejected file does not stop the rest. Afterwards
    /// it switches to My Library and toasts a summary; for example, 3 picked with 1 rejected gives
    /// "Imported 2, rejected 1: name: reason".
    /// </summary>
    private void ImportFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Wallpapers (*.jpg;*.jpeg;*.png;*.gif;*.mp4;*.webm)|*.jpg;*.jpeg;*.png;*.gif;*.mp4;*.webm"
        };
        // A cancelled dialog returns before anything changes, including the selected section.
        if (dlg.ShowDialog() != true) return;
        int ok = 0;
        var errors = new List<string>();
        foreach (var path in dlg.FileNames)
        {
            var (item, err) = _lib.Import(path);
            if (item != null) ok++; else errors.Add(Path.GetFileName(path) + ": " + err);
        }
        _libSection = "My Library";
        Render();
        Toast(errors.Count == 0 ? $"Imported {ok} file(s)" : $"Imported {ok}, rejected {errors.Count}: " + string.Join("; ", errors), errors.Count > 0);
    }

    // ---------------- Explorer ----------------

    private void RenderExplorer()
    {
        string[] sections = { "Featured", "Popular", "New", "Live", "Minimal", "Nature", "Space", "Abstract", "Gaming-inspired" };
        // Changing the section clears the query, so each section starts from its default search.
        _body.Children.Add(Ui.Chips(sections, () => _exSection, v => { _exSection = v; _query = ""; Render(); }));

        var search = new TextBox { Width = 360, Text = _query };
        // Enter and the Search button both store the text and call Render, which cancels the old
        // search and restarts from offset 0.
        search.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _query = search.Text; Render(); } };
        var go = Ui.Btn("Search", () => { _query = search.Text; Render(); }, kind: "BtnAccent", glyph: "\uE721");
        var bar = Ui.HStack(search, new Border { Width = 8 }, go);
        bar.Margin = new Thickness(0, 4, 0, 6);
        _body.Children.Add(bar);

        // The note joins fixed text with the per-section note from SectionQuery; Popular uses the
        // warning pill instead of the info pill.
        _body.Children.Add(Ui.Note("Source: Wikimedia Commons (freely licensed media, official API). " + CommonsClient.SectionQuery(_exSection, _query).Note +
            ". Licence and author are shown for every file and stored with downloads. Nothing is downloaded until you choose to.",
            _exSection == "Popular" ? Ui.Pill.Warn : Ui.Pill.Info));

        var wrap = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var status = Ui.Text("Searching Wikimedia Commons...", "TextDimBrush");
        // Created with an empty action and hidden; its real handler is attached below, once
        // LoadMore exists.
        var more = Ui.Btn("Load more", () => { }, kind: "Btn"); more.Visibility = Visibility.Collapsed;
        _body.Children.Add(status);
        _body.Children.Add(wrap);
        _body.Children.Add(more);
        // The offset is reset and a new source stored in _cts, so Render and Leave can cancel it.
        // The token is captured locally, so this render's loads keep seeing their own cancellation
        // even after _cts is replaced.
        _next = 0;
        var ct = (_cts = new CancellationTokenSource()).Token;

        async Task LoadMore()
        {
            // Hidden while a page is being fetched so it cannot start a second request at the same
            // offset.
            more.Visibility = Visibility.Collapsed;
            try
            {
                var page = await CommonsClient.SearchAsync(_exSection, _query, _next ?? 0, ct);
                _next = page.NextOffset;
                // "No results." appears only when the first page is empty; an empty later page
                // leaves existing tiles and clears the status.
                status.Text = page.Items.Count == 0 && !wrap.Children.Cast<object>().Any() ? "No results." : "";
                foreach (var it in page.Items)
                {
                    // Tiles start with the placeholder, and LoadThumb fills each one in without
                    // being awaited.
                    var tile = Tile(it.DisplayTitle, null, it.IsVideo, false, () => ShowCommons(it));
                    wrap.Children.Add(tile);
                    _ = LoadThumb(tile, it.ThumbUrl, ct);
                }
                // Shown again only when the response gave another offset.
                more.Visibility = _next != null ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status.Text = "Online browsing unavailable: " + ex.Message + "  (your local library still works)"; }
        }
        // Cancellation is swallowed silently because it comes from Render or Leave; any other
        // error goes to the status line, leaving the other tabs usable.
        more.Click += async (_, _) => await LoadMore();
        _ = LoadMore();
    }

    /// <summary>
    /// Fills a tile made by Tile once the thumbnail is cached locally. It stops if the cache gives
    /// no path or the search was cancelled, and swallows errors, so a failed thumbnail keeps its
    /// placeholder.
    /// </summary>
    private static async Task LoadThumb(Border tile, string url, CancellationToken ct)
    {
        try
        {
            var local = await CommonsClient.CacheThumbAsync(url, ct);
            if (local == null || ct.IsCancellationRequested) return;
            // Follows Tile's fixed layout: StackPanel child, then Grid at index 0, then Image at
            // index 0.
            var grid = (Grid)((StackPanel)tile.Child).Children[0];
            ((System.Windows.Controls.Image)grid.Children[0]).Source = LoadBitmap(local, 456);
            // Removes every TextBlock directly in the grid so no text-based placeholder stays over
            // the picture; ToList avoids changing the collection while iterating over it.
            foreach (var c in grid.Children.OfType<TextBlock>().ToList()) grid.Children.Remove(c);
        }
        catch { }
    }

    /// <summary>
    /// Detail view for one Commons result; its Back button calls Render, which runs the search
    /// again from the first page.
    /// </summary>
    private void ShowCommons(SyveRel.Modules.Wallpaper.CommonsItem it)
    {
        _body.Children.Clear();
        var back = Ui.Btn("Back to results", () => Render(), kind: "BtnGhost", glyph: "\uE72B");
        back.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        back.Margin = new Thickness(0, 0, 0, 10);
        _body.Children.Add(back);

        var img = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, MaxHeight = 380, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The thumbnail is fetched on the thread pool and Source is set through the Dispatcher,
        // because the Image belongs to the UI thread.
        _ = Task.Run(async () =>
        {
            var p = await CommonsClient.CacheThumbAsync(it.ThumbUrl, CancellationToken.None);
            if (p != null) img.Dispatcher.Invoke(() => img.Source = LoadBitmap(p, 960));
        });

        // The range is 0 to 1, so download progress is reported as a fraction.
        var progress = new ProgressBar { Height = 6, Width = 320, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        progress.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "AccentBrush");
        progress.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Surface2Brush");
        progress.BorderThickness = new Thickness(0);
        var status = Ui.Text("", "TextDimBrush");
        var cancel = Ui.Btn("Cancel download", () => { _dl?.Cancel(); }, kind: "BtnGhost", glyph: "\uE711");
        cancel.Visibility = Visibility.Collapsed;

        // Returns the library item for this Commons file and downloads it only when no user item
        // has the same SourceUrl, so pressing several buttons does not download twice. Returns
        // null after a cancel or failure, once the status line has been set.
        async Task<WallItem?> Ensure()
        {
            var existing = _lib.UserItems.FirstOrDefault(u => u.SourceUrl == it.PageUrl);
            if (existing != null) return existing;
            _dl = new CancellationTokenSource();
            progress.Visibility = cancel.Visibility = Visibility.Visible;
            progress.Value = 0;
            status.Text = "Downloading " + (it.Width > 3840 ? $"3840 px rendition" : "original") + "...";
            try
            {
                // Progress<double> posts to the context captured when it was created here on the
                // UI thread, so the bar can be updated directly.
                var path = await CommonsClient.DownloadAsync(it, new Progress<double>(v => progress.Value = v), _dl.Token);
                var meta = new WallItem
                {
                    Title = it.DisplayTitle, Kind = SyveRel.Core.Media.MediaValidator.KindFromExtension(path),
                    Author = it.Author, License = it.License, LicenseUrl = it.LicenseUrl,
                    SourceUrl = it.PageUrl, AttributionRequired = it.AttributionRequired,
                    Width = Math.Min(it.Width, 3840), Height = it.Width > 3840 ? it.Height * 3840 / it.Width : it.Height
                };
                var stored = _lib.AddDownloaded(path, meta);
                status.Text = "Saved to your library with attribution.";
                return stored;
            }
            catch (OperationCanceledException) { status.Text = "Download cancelled."; return null; }
            catch (Exception ex) { status.Text = "Download failed: " + ex.Message; return null; }
            finally { progress.Visibility = cancel.Visibility = Visibility.Collapsed; }
        }

        var row = Ui.Wrap(
            Ui.Btn(it.IsVideo ? "Download & set live" : "Download & apply", async () =>
            {
                var w = await Ensure();
                if (w == null) return;
                // Branches on the stored item's IsLive rather than the Commons IsVideo flag, so
                // the kind comes from the saved file.
                if (w.IsLive)
                {
                    Live.SetVideo(w.Path, _monitor);
                    if (!MM.IsEnabled("wallpaper.live")) MM.SetEnabled("wallpaper.live", true);
                    Toast("Live wallpaper set", false);
                }
                else
                {
                    if (!MM.IsEnabled("wallpaper.static")) MM.SetEnabled("wallpaper.static", true);
                    var r = await Static.ApplyAsync(w.Path, _monitor);
                    Toast(r.Ok ? "Wallpaper applied" : r.Message, !r.Ok);
                }
            }, kind: "BtnAccent", glyph: "\uE896"),
            Ui.Btn("Download", async () => await Ensure(), glyph: "\uE896"),
            Ui.Btn("Favourite", async () =>
            {
                var w = await Ensure();
                if (w == null) return;
                // Adds only when the item is not already a favourite, because toggling would
                // otherwise remove it.
                if (!_lib.IsFavourite(w.Id)) _lib.ToggleFavourite(w.Id);
                Toast("Added to favourites", false);
            }, glyph: "\uE734"),
            Ui.Btn("Fullscreen preview", () =>
            {
                // Requests a 1920 px rendition by rewriting the size segment; "/640px-Foo.jpg"
                // becomes "/1920px-Foo.jpg". A URL without that segment is passed on unchanged.
                var hi = Regex.Replace(it.ThumbUrl, @"/(\d+)px-", "/1920px-");
                FullscreenPreview(hi, null);
            }, glyph: "\uE740"),
            Ui.Btn("Source page", () =>
            {
                // Opens the page through the shell only if it parses as an absolute http or https
                // URI; anything else is ignored.
                if (Uri.TryCreate(it.PageUrl, UriKind.Absolute, out var page) && (page.Scheme == Uri.UriSchemeHttps || page.Scheme == Uri.UriSchemeHttp))
                    Process.Start(new ProcessStartInfo(it.PageUrl) { UseShellExecute = true });
            },
                kind: "BtnGhost", glyph: "\uE774", tip: "Opens the file's Wikimedia Commons page (licence and author details) in your browser"),
            cancel);

        // Shows the size in MiB to one decimal place, so 5,242,880 bytes reads "5.0 MB"; with Size
        // at 0 the part is left empty.
        var details = Ui.Text($"{it.Width} x {it.Height}  ·  {it.Mime}  ·  {(it.Size > 0 ? (it.Size / 1_048_576.0).ToString("0.0") + " MB" : "")}", "TextDimBrush");
        var author = Ui.Text($"Author: {(string.IsNullOrEmpty(it.Author) ? "see source page" : it.Author)}   ·   Licence: {it.License}{(it.AttributionRequired ? "  (attribution required)" : "")}", "TextBrush", "FontSmall");
        var bg = new Border { Child = img, CornerRadius = new CornerRadius(10), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        _body.Children.Add(Ui.Card(bg, Ui.Text(it.DisplayTitle, "TextBrush", "FontHeader", FontWeights.SemiBold),
            details, author, row, progress, status));
    }

    // ---------------- Static settings ----------------

    private void RenderStatic()
    {
        // c is the settings object the controls below edit; the preview works on a copy of it.
        var c = P.Wallpaper;
        var preview = new System.Windows.Controls.Image { Height = 200, Stretch = Stretch.UniformToFill, Width = 356 };
        var previewStatus = Ui.Text("", "TextFaintBrush", "FontSmall");
        // Prefers the first assigned wallpaper and otherwise the first bundled one; with neither,
        // src is null and the preview says nothing is selected.
        string? src = c.Assignments.FirstOrDefault()?.Path ?? _lib.Bundled.FirstOrDefault()?.Path;
        DispatcherTimer? debounce = null;

        // Debounces rendering. Each call stops the pending timer and starts a new 300 ms one, so
        // dragging a slider renders once the value has stopped changing for 300 ms.
        void Preview()
        {
            debounce?.Stop();
            debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            debounce.Tick += async (_, _) =>
            {
                // Stopping on the first tick makes the timer fire only once.
                debounce.Stop();
                if (src == null || !File.Exists(src)) { previewStatus.Text = "No wallpaper selected yet"; return; }
                // The source is shrunk to a 712 px JPEG in the cache, so the adjustment pass runs
                // on a small image instead of the full-size wallpaper.
                var small = Path.Combine(Paths.CacheDir, "preview-src.jpg");
                try
                {
                    var bmp = LoadBitmap(src, 712);
                    var enc = new JpegBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    // The using block closes the file before RenderAdjusted opens it.
                    using (var encodeFs = File.Create(small))
                        enc.Save(encodeFs);
                    // The clone gives the background render a fixed snapshot while the sliders
                    // keep changing c on the UI thread.
                    var copy = JsonStore.Clone(c);
                    var path = await Task.Run(() => StaticWallpaperModule.RenderAdjusted(small, copy));
                    preview.Source = LoadBitmap(path, 712);
                    previewStatus.Text = "Preview uses the same processing as the applied wallpaper.";
                }
                catch (Exception ex) { previewStatus.Text = "Preview failed: " + ex.Message; }
            };
            debounce.Start();
        }
        // Draws the first preview when the tab opens.
        Preview();

        (WallpaperPosition, string)[] positions =
        {
            (WallpaperPosition.Fill, "Fill"), (WallpaperPosition.Fit, "Fit"), (WallpaperPosition.Stretch, "Stretch"),
            (WallpaperPosition.Centre, "Centre"), (WallpaperPosition.Tile, "Tile"), (WallpaperPosition.Span, "Span across monitors")
        };
        var adjust = Ui.Section("Adjustments", "Applied to the image when you set it as wallpaper (the original file is never modified).",
            Ui.Row("Fit mode", null, Ui.Combo(positions, () => c.Position, v => c.Position = v, "wallpaper", 230)),
            Ui.Row("Brightness", null, Ui.Slider(0.3, 1.5, 0.05, () => c.Brightness, v => { c.Brightness = v; Preview(); }, v => (v * 100).ToString("0") + "%", "wallpaper", 230)),
            Ui.Row("Contrast", null, Ui.Slider(0.5, 1.5, 0.05, () => c.Contrast, v => { c.Contrast = v; Preview(); }, v => (v * 100).ToString("0") + "%", "wallpaper", 230)),
            Ui.Row("Saturation", null, Ui.Slider(0.0, 2.0, 0.05, () => c.Saturation, v => { c.Saturation = v; Preview(); }, v => (v * 100).ToString("0") + "%", "wallpaper", 230)),
            Ui.Row("Blur", null, Ui.Slider(0.0, 1.0, 0.05, () => c.Blur, v => { c.Blur = v; Preview(); }, v => (v * 100).ToString("0") + "%", "wallpaper", 230)),
            Ui.HStack(new Border { Child = preview, CornerRadius = new CornerRadius(10), ClipToBounds = true, Margin = new Thickness(0, 14, 14, 0) }, previewStatus),
            Ui.Wrap(Ui.Btn("Re-apply current wallpaper with these settings", async () =>
            {
                // Without a source there is nothing to apply, so the click does nothing.
                if (src == null) return;
                var r = await Static.ApplyAsync(src, _monitor);
                Toast(r.Ok ? "Applied" : r.Message, !r.Ok);
            }, kind: "BtnAccent", glyph: "\uE72C"))
        );

        var monitors = DesktopWallpaper.GetMonitors();
        var mon = new StackPanel();
        foreach (var m in monitors)
            mon.Children.Add(Ui.Row($"Monitor {m.Index + 1}  ({m.Rect.Width}x{m.Rect.Height})", m.Wallpaper == "" ? "(solid colour / none)" : m.Wallpaper,
                Ui.Text(c.Assignments.Any(a => a.MonitorId == m.DevicePath) ? "Set by client" : "Windows", "TextDimBrush", "FontSmall")));

        // The header receives Render so the tab can be redrawn after a change in the module's
        // state.
        _body.Children.Add(Ui.ModuleHeader("wallpaper.static", "\uE91B", Render));
        _body.Children.Add(adjust);
        _body.Children.Add(Ui.Section("Current desktop", "Read live from Windows (IDesktopWallpaper).", mon));
    }

    // ---------------- Live settings ----------------

    private void RenderLive()
    {
        var c = P.Live;
        var statusPanel = new StackPanel();

        // Rebuilds the status panel, checking in order: disabled, no assignments, no status report
        // yet, then the layer summary with one line per screen. Screens in the "Error" state use
        // the danger brush.
        void UpdateStatus()
        {
            statusPanel.Children.Clear();
            // h stays null unless the module reports being created, and later reads go through h?
            // so a null h falls back to the default texts.
            var h = MM.IsCreated("wallpaper.live") ? Live : null;
            if (!MM.IsEnabled("wallpaper.live")) { statusPanel.Children.Add(Ui.Text("Disabled - no helper process is running.", "TextDimBrush")); return; }
            if (c.Assignments.Count == 0) { statusPanel.Children.Add(Ui.Text("No live wallpaper chosen yet - pick a LIVE item in the Library.", "TextDimBrush")); return; }
            var st = h?.Status;
            if (st == null)
            {
                // Checked in order: a running helper shows "Starting helper...", a suspended one
                // names the current mode, then LastError, and otherwise "Not running".
                statusPanel.Children.Add(Ui.Text(h?.HostRunning == true ? "Starting helper..." : h?.Suspended == true ? $"Stopped by {MM.Mode} mode (helper process exited, decoder released)." : h?.LastError ?? "Not running", "TextDimBrush"));
                return;
            }
            statusPanel.Children.Add(Ui.Text($"Desktop layer: {st.Layout}   ·   " + (st.Paused ? "Paused - " + st.PauseReason : "Active"), "TextBrush"));
            foreach (var s in st.Screens)
                statusPanel.Children.Add(Ui.Text($"• {s.State} - {s.Detail}  ·  presented {s.PresentFps:0.#} FPS  ·  video {s.VideoWidth}x{s.VideoHeight}",
                    s.State == "Error" ? "DangerBrush" : "TextDimBrush", "FontSmall"));
        }

        UpdateStatus();
        // Subscribes only when the module exists; _unsub removes the handler on the next Render or
        // Leave, so events stop updating this panel once it is discarded.
        if (MM.IsCreated("wallpaper.live"))
        {
            Live.StatusChanged += UpdateStatus;
            _unsub = () => Live.StatusChanged -= UpdateStatus;
        }

        (int, string)[] fps = { (15, "15"), (24, "24"), (30, "30"), (60, "60"), (0, "Unlimited") };

        var assigned = new StackPanel();
        foreach (var a in c.Assignments)
        {
            // Monitors are re-read for each assignment; a device path that is no longer connected
            // is labelled as disconnected but can still be removed.
            var screen = DesktopWallpaper.GetMonitors().FirstOrDefault(m => m.DevicePath == a.MonitorId);
            assigned.Children.Add(Ui.Row(screen != null ? $"Monitor {screen.Index + 1}" : "Disconnected monitor", a.Path,
                Ui.Btn("Remove", () => { Live.ClearMonitor(a.MonitorId); Render(); }, kind: "BtnGhost", glyph: "\uE711")));
        }

        _body.Children.Add(Ui.ModuleHeader("wallpaper.live", "\uE714", Render));
        _body.Children.Add(Ui.Section("Status", "Reported by the live wallpaper helper (measured presentation rate).",
            statusPanel,
            Ui.Wrap(Ui.Btn("Refresh", () => UpdateStatus(), kind: "BtnGhost", glyph: "\uE72C"))
        ));
        _body.Children.Add(Ui.Section("Playback", null,
            Ui.Row("FPS limit", "Frames actually presented per second (Balanced mode caps at 24)", Ui.Combo(fps, () => c.FpsLimit, v => c.FpsLimit = v, "live", 160)),
            Ui.Row("Fit", null, Ui.Combo(new[] { "Fill", "Fit", "Stretch" }, () => c.Fit, v => c.Fit = v, "live", 160)),
            Ui.Row("Playback speed", null, Ui.Slider(0.25, 2.0, 0.05, () => c.Speed, v => c.Speed = v, v => $"{v:0.00}x", "live", 230)),
            Ui.Row("Loop", null, Ui.Toggle(() => c.Loop, v => c.Loop = v, "live")),
            Ui.Row("Mute", null, Ui.Toggle(() => c.Mute, v => c.Mute = v, "live")),
            Ui.Row("Volume", null, Ui.Slider(0, 1, 0.05, () => c.Volume, v => c.Volume = v, v => (v * 100).ToString("0") + "%", "live", 230)),
            Ui.Row("Pause when covered", "Maximised or fullscreen window on that monitor", Ui.Toggle(() => c.PauseWhenCovered, v => c.PauseWhenCovered = v, "live")),
            Ui.Row("Pause on battery", null, Ui.Toggle(() => c.PauseOnBattery, v => c.PauseOnBattery = v, "live"))));
        _body.Children.Add(Ui.Section("Image adjustments (GPU)", null,
            Ui.Row("Brightness", null, Ui.Slider(0.3, 1.5, 0.05, () => c.Brightness, v => c.Brightness = v, v => (v * 100).ToString("0") + "%", "live", 230)),
            Ui.Row("Contrast", null, Ui.Slider(0.5, 1.5, 0.05, () => c.Contrast, v => c.Contrast = v, v => (v * 100).ToString("0") + "%", "live", 230)),
            Ui.Row("Saturation", null, Ui.Slider(0.0, 2.0, 0.05, () => c.Saturation, v => c.Saturation = v, v => (v * 100).ToString("0") + "%", "live", 230)),
            Ui.Row("Blur", null, Ui.Slider(0.0, 1.0, 0.05, () => c.Blur, v => c.Blur = v, v => (v * 100).ToString("0") + "%", "live", 230))));
        // Falls back to the text "None" when no monitor has live media assigned.
        _body.Children.Add(Ui.Section("Assigned media", "Each monitor can play a different file.",
            assigned.Children.Count > 0 ? assigned : (UIElement)Ui.Text("None", "TextDimBrush")));
        _body.Children.Add(Ui.Note("Live wallpapers use an undocumented Windows desktop layer (the same one Windows uses for wallpaper transitions). It is checked before use, isolated in its own process, and fully undone by stopping that process. WebM needs the VP9 video extension in Windows; unsupported files show an error instead of playing.", Ui.Pill.Info));
    }

    /// <summary>
    /// Same cleanup as the start of Render, without clearing the body: cancels explorer loads and
    /// detaches the live-status handler.
    /// </summary>
    public override void Leave()
    {
        _cts?.Cancel();
        _unsub?.Invoke();
        _unsub = null;
    }
}

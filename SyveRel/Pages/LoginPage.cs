/*
 * Builds the Login page from three sections: intro settings bound to P.Intro, a simulated sign-in
 * preview bound to P.LoginPreview, and a read-only note on what Windows allows on its own sign-in
 * screen. Each control reads and writes the config through getter/setter lambdas and passes the
 * key "intro" or "login" with the change. Row descriptions and the preview are computed once per
 * Build, so handlers that change them call App.I.Main?.Rebuild() to redraw the page, which also
 * replays the preview animation. FilePick returns an empty string on cancel, and every caller
 * checks that before acting.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SyveRel.Core.Config;
using SyveRel.Core.Media;
using SyveRel.Modules;
using SyveRel.Modules.Experience;
using SyveRel.UI;
using Path = System.Windows.Shapes.Path;

namespace SyveRel.Pages;

/// <summary>Login appearance page: intro settings + the experimental SIGN-IN APPEARANCE section.</summary>
public sealed class LoginPage : PageBase
{
    public override string Id => "login";
    public override string Title => "Login";
    public override string Subtitle => "Post-login intro and sign-in appearance. Windows always stays in charge of authentication.";
    public override string Glyph => "\uE72E";

    public override FrameworkElement Build()
    {
        // c is the live intro config; every lambda below captures it, so edits land in it directly
        // rather than in a copy held by the page.
        var c = P.Intro;
        // Kept in a variable because the Choose and Clear handlers update its Text in place
        // instead of rebuilding the page.
        var media = Ui.Text(string.IsNullOrEmpty(c.MediaPath) ? "None (theme background)" : c.MediaPath, "TextDimBrush", "FontSmall", wrap: true);

        var section = Ui.Section("Intro content",
            "Shown only when the client starts with Windows after you have signed in. It never replaces or delays the Windows sign-in.",
            Ui.Row("Photo, GIF or video",
                control: Ui.HStack(
                    Ui.Btn("Choose...", () => {
                        var f = FilePick("Media (*.jpg;*.jpeg;*.png;*.gif;*.mp4;*.webm)|*.jpg;*.jpeg;*.png;*.gif;*.mp4;*.webm");
                        // An empty string from FilePick means the dialog was cancelled, so nothing
                        // changes.
                        if (f.Length == 0) return;
                        var (ok, _, error) = MediaValidator.Check(f);
                        // Invalid media is reported and the handler returns before copying, so
                        // MediaPath keeps its previous value.
                        if (!ok) { Toast(error, true); return; }
                        // The file is copied into the intro media folder under its own name; with
                        // overwrite true, a new pick with the same file name replaces the earlier
                        // copy.
                        var copy = System.IO.Path.Combine(SyveRel.Core.Paths.IntroMediaDir, System.IO.Path.GetFileName(f));
                        File.Copy(f, copy, true);
                        // The stored path is the copy, not the picked original.
                        c.MediaPath = copy; media.Text = copy; Ui.Changed("intro");
                    }, "Btn", "\uE8E5"),
                    Ui.Btn("Clear", () => { c.MediaPath = ""; media.Text = "None"; Ui.Changed("intro"); }, "BtnGhost"))),
            media,
            Ui.Row("Welcome text", control: Ui.Input(() => c.Text, v => c.Text = v, "intro")),
            Ui.Row("Second line", control: Ui.Input(() => c.SubText, v => c.SubText = v, "intro")),
            Ui.Row("Checkmark animation", control: Ui.Toggle(() => c.ShowCheckmark, v => c.ShowCheckmark = v, "intro")),
            Ui.Row("Transition", control: Ui.Combo(new[] { ("Fade", "Fade"), ("None", "No animation") }, () => c.Transition, v => c.Transition = v, "intro")),
            Ui.Row("Animation duration", "0 - 2000 ms", Ui.Slider(0, 2000, 50, () => c.AnimationMs, v => c.AnimationMs = (int)v, v => $"{v:0} ms", "intro", 230)),
            Ui.Row("Maximum duration", "The intro always closes itself after this", Ui.Slider(500, 10000, 250, () => c.MaxDurationMs, v => c.MaxDurationMs = (int)v, v => $"{v / 1000.0:0.0} s", "intro", 230)),
            Ui.Row("Play sound", control: Ui.Toggle(() => c.PlaySound, v => c.PlaySound = v, "intro")),
            Ui.Row("Sound file", c.SoundPath.Length > 0 ? c.SoundPath : "Video soundtrack, or choose an audio file",
                Ui.Btn("Choose...", () => {
                    var f = FilePick("Audio (*.mp3;*.wav;*.wma)|*.mp3;*.wav;*.wma");
                    // Unlike intro media, the sound file is stored as picked, without validation
                    // or copying; Rebuild is needed because the row's description text was fixed
                    // when the page was built.
                    if (f.Length > 0) { c.SoundPath = f; Ui.Changed("intro"); App.I.Main?.Rebuild(); }
                })),
            Ui.Row("Show client name", "Off = no branding at all", Ui.Toggle(() => c.ShowBranding, v => c.ShowBranding = v, "intro")),
            Ui.Row("Use theme colours", control: Ui.Toggle(() => c.UseThemeColors, v => c.UseThemeColors = v, "intro")),
            Ui.Row("Custom background / text / accent",
                control: Ui.HStack(
                    Ui.ColorField(() => c.Background, v => c.Background = v, "intro"),
                    new Border { Width = 10 },
                    Ui.ColorField(() => c.TextColor, v => c.TextColor = v, "intro"),
                    new Border { Width = 10 },
                    Ui.ColorField(() => c.Accent, v => c.Accent = v, "intro"))),
            Ui.Wrap(
                Ui.Btn("Preview intro", () => IntroModule.Show(true), "BtnAccent", "\uE768"))
        );

        // Read once per Build, so the note below changes only when the page is rebuilt.
        var startup = SyveRel.Core.Changes.StartupManager.IsEnabled();
        var starthint = Ui.Note(startup
            ? "Start with Windows is ON - the intro will play after your next sign-in if this module is enabled."
            : "Start with Windows is OFF (SETTINGS). The intro only plays when the client starts with Windows.",
            startup ? Ui.Pill.Accent : Ui.Pill.Warn);

        // ---- experimental login appearance preview
        var lp = P.LoginPreview;
        // Built from the current config; any later change to it needs a rebuild to show here.
        var preview = BuildLoginPreview(lp);
        var login = Ui.Section("Experimental sign-in appearance preview",
            "A visual design canvas only. It is NOT a sign-in screen: it has no input field, accepts no typing and never touches credentials. Use it to design a look.",
            preview,
            Ui.Row("Background image", lp.BackgroundPath.Length > 0 ? lp.BackgroundPath : "Theme gradient",
                Ui.Btn("Choose...", () => {
                    var f = FilePick("Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png");
                    // Same pattern as the sound picker: store the path, then rebuild so both the
                    // row text and the preview background update.
                    if (f.Length > 0) { lp.BackgroundPath = f; Ui.Changed("login"); App.I.Main?.Rebuild(); }
                })),
            Ui.Row("Welcome message", control: Ui.Input(() => lp.Welcome, v => { lp.Welcome = v; App.I.Main?.Rebuild(); }, "login", 240)),
            Ui.Row("Account label", "Dummy text", Ui.Input(() => lp.UserLabel, v => { lp.UserLabel = v; App.I.Main?.Rebuild(); }, "login", 240)),
            Ui.Row("Accent", control: Ui.ColorField(() => lp.Accent, v => { lp.Accent = v; App.I.Main?.Rebuild(); }, "login")),
            Ui.Row("Dim background", control: Ui.Slider(0, 0.8, 0.05, () => lp.Dim, v => lp.Dim = v, v => $"{v * 100:0}%", "login", 230)),
            Ui.Row("Checkmark + transition", control: Ui.Toggle(() => lp.ShowCheckmark, v => lp.ShowCheckmark = v, "login")),
            Ui.Row("Animation", "0 - 2000 ms", Ui.Slider(0, 2000, 50, () => lp.AnimationMs, v => lp.AnimationMs = (int)v, v => $"{v:0} ms", "login", 230)),
            Ui.Wrap(Ui.Btn("Replay preview animation", () => App.I.Main?.Rebuild(), "Btn", "\uE768"))
        );

        // Informational only; its single action opens the Windows sign-in options page through the
        // shell's ms-settings: handler.
        var realistic = Ui.Section("What is genuinely possible on the real Windows sign-in screen", null,
            Ui.Text("Achievable with supported Windows features (outside V0.1 automation):", "TextBrush", "FontBase", System.Windows.FontWeights.SemiBold),
            Ui.Text("• Lock-screen picture and sign-in background: Windows Settings > Personalisation > Lock screen. A documented API exists for apps (LockScreen.SetImageFileAsync) but it was not tested in an isolated VM for this release, so V0.1 does not change it.",
                "TextDimBrush", "FontSmall"),
            Ui.Text("• Account picture, Windows Hello PIN/face/fingerprint: managed by Windows itself.", "TextDimBrush", "FontSmall"),
            Ui.Text("Not possible or deliberately not done:", "TextBrush", "FontBase", System.Windows.FontWeights.SemiBold),
            Ui.Text("• No replacement sign-in screen, no credential provider, no Winlogon or system-file changes, no automatic sign-in, no storing or capturing of passwords or PINs. Custom fonts/layouts on the real sign-in screen are not supported by Windows.",
                "TextDimBrush", "FontSmall"),
            Ui.Wrap(
                Ui.Btn("Change password / PIN (Windows secure settings)", () =>
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:signinoptions") { UseShellExecute = true }),
                    "Btn", "\uE8D7", "Explicit exception to the no-redirect rule: password and PIN changes must go through Windows' own secure interface")),
            Ui.Text("Password and PIN changes are handled entirely by Windows' secure interface. The client never sees, stores or transmits them, and Emergency Stop never reverts them.",
                "TextFaintBrush", "FontSmall")
        );

        // Order on the page: module header, startup note, intro settings, preview section, then
        // the Windows note.
        return Ui.Page(Ui.ModuleHeader("intro", "\uE72E"), starthint, section, login, realistic);
    }

    /// <summary>Builds the simulated sign-in preview from WPF controls; it accepts no input and is not a
    /// sign-in screen.</summary>
    private static FrameworkElement BuildLoginPreview(LoginPreviewConfig lp)
    {
        var accent = ThemeEngine.C(lp.Accent);
        // Children of this grid stack in the order they are added: background, dim overlay,
        // centred content, then the PREVIEW tag on top. ClipToBounds crops the UniformToFill image
        // to the 300-pixel height.
        var bg = new Grid { Height = 300, ClipToBounds = true, Margin = new Thickness(0, 12, 0, 6) };
        // A path that is set but no longer exists falls back to the theme gradient instead of
        // failing.
        if (lp.BackgroundPath.Length > 0 && File.Exists(lp.BackgroundPath))
            bg.Children.Add(new Image { Source = WallpapersPage.LoadBitmap(lp.BackgroundPath, 1280), Stretch = Stretch.UniformToFill });
        else
            bg.Background = new LinearGradientBrush(ThemeEngine.Mix(ThemeEngine.C(P.Theme.Background), accent, 0.35), ThemeEngine.C(P.Theme.Background), 60);
        // Dim becomes the overlay's alpha: 0.35 gives (byte)89.25 = 89, and the slider's 0.8
        // maximum gives 204, so the background never goes fully black.
        bg.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb((byte)(lp.Dim * 255), 0, 0, 0)) });

        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var avatar = new Grid { Width = 84, Height = 84 };
        avatar.Children.Add(new Ellipse { Fill = new SolidColorBrush(ThemeEngine.WithAlpha(accent, 0.25)), Stroke = new SolidColorBrush(accent), StrokeThickness = 2 });
        // The tick is revealed through its dash pattern. WPF dash values are multiples of
        // StrokeThickness, so {20,20} means a 100-unit dash and a 100-unit gap, and offset 20
        // shifts the path into the gap. The path is about 54 units long, so it starts hidden.
        // Animating the offset to 0 then draws it from its first point.
        var check = new Path
        {
            Data = Geometry.Parse("M 24,43 L 37,56 L 61,30"),
            Stroke = Brushes.White, StrokeThickness = 5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeDashArray = new DoubleCollection { 20, 20 }, StrokeDashOffset = 20,
            Visibility = lp.ShowCheckmark ? Visibility.Visible : Visibility.Collapsed
        };
        // Shows the first letter of the account label, or "?" when the label is empty so Substring
        // is never called on an empty string.
        var initial = new TextBlock
        {
            Text = lp.UserLabel.Length > 0 ? lp.UserLabel.Substring(0, 1).ToUpperInvariant() : "?",
            FontSize = 34, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        avatar.Children.Add(initial);
        // Added after the initial so the tick draws over the letter when both are visible.
        avatar.Children.Add(check);
        sp.Children.Add(avatar);
        sp.Children.Add(new TextBlock
        {
            Text = lp.UserLabel, Foreground = new SolidColorBrush(ThemeEngine.C(lp.TextColor)), FontSize = 22,
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 4)
        });
        var welcome = new TextBlock
        {
            Text = lp.Welcome, Foreground = new SolidColorBrush(ThemeEngine.WithAlpha(ThemeEngine.C(lp.TextColor), 0.80)),
            FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center
        };
        sp.Children.Add(welcome);
        var dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        // The four dots start at opacity 0 and only appear through the Loaded animation.
        for (int i = 0; i < 4; i++)
            dots.Children.Add(new Ellipse { Width = 10, Height = 10, Margin = new Thickness(5), Fill = new SolidColorBrush(ThemeEngine.WithAlpha(Colors.White, 0.85)), Opacity = 0 });
        sp.Children.Add(dots);
        bg.Children.Add(sp);

        // Added last so it sits above every other layer of the preview.
        var tag = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(192, 0, 0, 0)), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = "PREVIEW - simulated, no input accepted", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold }
        };
        bg.Children.Add(tag);

        // The outer border rounds the corners, and its clipping keeps the grid's square corners
        // from showing.
        var outerBorder = new Border { CornerRadius = new CornerRadius(12), Child = bg, ClipToBounds = true };

        // play the staged animation
        bg.Loaded += (_, _) =>
        {
            // Clamped to at least 1 ms so every duration below is positive; AnimationMs 0 becomes
            // 1.
            var dur = Math.Max(1, lp.AnimationMs);
            for (int i = 0; i < 4; i++)
            {
                // Staggered fade-ins: dots start at 300, 480, 660 and 840 ms, each taking 120 ms.
                var ell = (Ellipse)dots.Children[i];
                ell.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(120)) { BeginTime = System.TimeSpan.FromMilliseconds(300 + i * 180) });
            }
            if (lp.ShowCheckmark)
            {
                // The initial fades out from 1200 ms so the tick, which starts at 1300 ms,
                // replaces it.
                initial.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, 0, System.TimeSpan.FromMilliseconds(200)) { BeginTime = System.TimeSpan.FromMilliseconds(1200) });
                // The tick draws over max(100, 0.6 × dur) ms; for example 500 gives 300 ms, and
                // 100 gives 100 ms instead of 60.
                check.BeginAnimation(Path.StrokeDashOffsetProperty,
                    new DoubleAnimation(20, 0, System.TimeSpan.FromMilliseconds(Math.Max(100, dur * 0.6))) { BeginTime = System.TimeSpan.FromMilliseconds(1300) });
            }
            // Fade runs only when AnimationMs is above 0. From 1900 ms the content dims to 0.25
            // over dur and AutoReverse brings it back to full opacity. Because this handler is
            // tied to Loaded, each rebuilt preview replays the whole sequence.
            if (lp.Transition == "Fade" && lp.AnimationMs > 0)
                sp.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, 0.25, System.TimeSpan.FromMilliseconds(dur)) { BeginTime = System.TimeSpan.FromMilliseconds(1900), AutoReverse = true });
        };
        return outerBorder;
    }

    /// <summary>
    /// Shared picker for every Choose button; the filter string sets the allowed file types.
    /// </summary>
    internal static string FilePick(string filter)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        // ShowDialog returns bool?, so comparing with true treats both cancel (false) and null as
        // no selection.
        return dlg.ShowDialog() == true ? dlg.FileName : "";
    }
}

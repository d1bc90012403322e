/*
 * Shows the intro in a borderless, topmost, transparent window sized to the primary screen, with
 * all content built in the constructor. An optional media layer (still image, GifAnimator-driven
 * GIF or looping video) sits under a dark dim, with a centred stack of checkmark, title, subtitle
 * and branding above it and a skip hint at the bottom. The cap timer and the entrance animations
 * only start on Loaded. Key presses, mouse clicks and the cap tick all call Finish, which may fade
 * the window out before Close, and OnClosed releases the media and then raises Finished.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Media;

namespace SyveRel.Modules.Experience;

/// <summary>
/// The startup intro: image / GIF / animated-GIF / video (muted when sound is off or a separate
/// sound file is set) with an optional sound file, plus animated text: an optional stroke-draw
/// checkmark, a slide-up title with optional subtitle and branding, and an optional fade.
/// Closes on any input or after MaxDurationMs. With <paramref name="preview"/> the skip hint
/// marks it as a preview.
/// </summary>
public sealed class IntroWindow : Window
{
    private readonly IntroConfig _c;
    private readonly DispatcherTimer _cap;
    private GifAnimator? _gif;
    private MediaElement? _video;
    private System.Windows.Media.MediaPlayer? _sound;
    /// <summary>
    /// Set by the first Finish call, so later input or a late cap tick cannot restart the fade or
    /// call Close a second time.
    /// </summary>
    private bool _closing;

    public event Action? Finished;

    public IntroWindow(IntroConfig c, bool preview)
    {
        _c = c;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        double w = SystemParameters.PrimaryScreenWidth, h = SystemParameters.PrimaryScreenHeight;
        Left = 0; Top = 0; Width = w; Height = h; Cursor = Cursors.None;

        // Theme colours come first; when UseThemeColors is false, the config's own background,
        // accent and text strings replace them, and the fourth theme value is ignored.
        var (bgC, accC, txtC, _) = ThemeEngine.ForModule("intro");
        if (!c.UseThemeColors) { bgC = ThemeEngine.C(c.Background); accC = ThemeEngine.C(c.Accent); txtC = ThemeEngine.C(c.TextColor); }

        // Opacity starts at 0 only when the Loaded handler will fade it in (Fade transition and
        // AnimationMs > 0); otherwise a zero duration would leave the window invisible.
        var root = new Grid { Background = new SolidColorBrush(bgC), Opacity = c.AnimationMs > 0 && c.Transition == "Fade" ? 0 : 1 };
        Content = root;

        // ---- media layer ----
        if (!string.IsNullOrEmpty(c.MediaPath) && File.Exists(c.MediaPath))
        {
            // A file that fails the check, or is of another kind, adds no media element, but the
            // dim border below is still added because the file exists.
            var (ok, kind, _) = MediaValidator.Check(c.MediaPath);
            if (ok && kind == MediaKind.Image)
                root.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri(c.MediaPath)), Stretch = System.Windows.Media.Stretch.UniformToFill });
            else if (ok && kind == MediaKind.Gif)
            {
                // Animated (composited frames, real delays) or single-frame (still image) GIFs.
                var gif = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
                // The Image is only added after the animator is built and playing, so a GIF that
                // throws leaves just the background and text.
                try { _gif = new GifAnimator(gif, c.MediaPath); _gif.Play(); root.Children.Add(gif); }
                catch (Exception ex) { Log.Warn("Intro GIF: " + ex.Message); }
            }
            else if (ok && kind == MediaKind.Video)
            {
                // Muted whenever a SoundPath is set, even if that file is missing; in that case
                // neither the video nor the sound player makes any sound.
                _video = new MediaElement
                {
                    Source = new Uri(c.MediaPath), Stretch = System.Windows.Media.Stretch.UniformToFill,
                    IsMuted = !c.PlaySound || !string.IsNullOrEmpty(c.SoundPath), LoadedBehavior = MediaState.Manual
                };
                // Rewinding on MediaEnded loops the video until the window closes. Manual
                // LoadedBehavior is what lets Play be called from code.
                _video.MediaEnded += (_, _) => { _video.Position = TimeSpan.Zero; _video.Play(); };
                root.Children.Add(_video);
                _video.Play();
            }
            // Dim the media so the text is always readable.
            root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)) });
        }

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

        // ---- animated checkmark (SVG path with a stroke-draw) ----
        System.Windows.Shapes.Path? check = null;
        if (c.ShowCheckmark)
        {
            var seal = new Grid { Width = 92, Height = 92, Margin = new Thickness(0, 0, 0, 28) };
            seal.Children.Add(new Ellipse { Width = 92, Height = 92, Fill = new SolidColorBrush(ThemeEngine.WithAlpha(accC, 0.12)) });
            seal.Children.Add(new Ellipse { Width = 92, Height = 92, Stroke = new SolidColorBrush(ThemeEngine.WithAlpha(accC, 0.45)), StrokeThickness = 3 });
            // StrokeDashArray is scaled by StrokeThickness, so 20,20 means 120-unit dashes and
            // gaps. The path is about 61 units long (about 20.5 + 40.4), so an offset of 20 (120
            // units) puts a gap over all of it, and animating to 0 draws it in.
            check = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 26,48 L 41,62 L 68,32"), Stroke = new SolidColorBrush(accC),
                StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, StrokeDashArray = new DoubleCollection { 20, 20 },
                StrokeDashOffset = c.AnimationMs > 0 ? 20 : 0
            };
            seal.Children.Add(check);
            stack.Children.Add(seal);
        }

        var title = new TextBlock
        {
            Text = c.Text, Foreground = new SolidColorBrush(txtC), FontSize = 44, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["MainFont"]
        };
        stack.Children.Add(title);

        if (!string.IsNullOrWhiteSpace(c.SubText))
            stack.Children.Add(new TextBlock
            {
                Text = c.SubText, Foreground = new SolidColorBrush(ThemeEngine.WithAlpha(txtC, 0.7)),
                FontSize = 18, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });

        if (c.ShowBranding)
        {
            // Branding comes from the profile rather than IntroConfig, and its HideBranding wins
            // over ShowBranding.
            var b = ConfigStore.Instance.Profile.Branding;
            if (!b.HideBranding)
                stack.Children.Add(new TextBlock
                {
                    Text = b.DisplayName, Foreground = new SolidColorBrush(ThemeEngine.WithAlpha(accC, 0.8)),
                    FontSize = 13, Margin = new Thickness(0, 26, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
        }
        root.Children.Add(stack);

        root.Children.Add(new TextBlock
        {
            Text = preview ? "PREVIEW  ·  press any key or click to skip" : "Press any key to skip",
            Foreground = new SolidColorBrush(ThemeEngine.WithAlpha(txtC, 0.35)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 28), FontSize = 12
        });

        // ---- sound ----
        if (c.PlaySound && !string.IsNullOrEmpty(c.SoundPath) && File.Exists(c.SoundPath))
        {
            _sound = new System.Windows.Media.MediaPlayer();
            _sound.Open(new Uri(c.SoundPath));
            _sound.Play();
        }

        KeyDown += (_, _) => Finish();
        MouseDown += (_, _) => Finish();
        // MaxDurationMs is the hard limit. Because the timer is started in Loaded, it counts from
        // when the window loads rather than from construction.
        _cap = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(c.MaxDurationMs) };
        _cap.Tick += (_, _) => Finish();

        Loaded += (_, _) =>
        {
            _cap.Start();
            // Activate and Focus give this window the keyboard focus, which KeyDown needs to
            // receive key presses.
            Activate();
            Focus();
            int ms = c.AnimationMs;
            if (ms > 0)
            {
                var dur = new Duration(TimeSpan.FromMilliseconds(ms));
                if (c.Transition == "Fade")
                    root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = new CubicEase() });
                // title rises into place
                title.RenderTransform = new TranslateTransform(0, 18);
                // The checkmark starts at 35% of AnimationMs and runs for 80% of it, so it
                // outlasts the title. For example, with 1000 ms it runs from 350 ms to 1150 ms.
                title.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(18, 0, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                // checkmark stroke draws itself in
                if (check is not null)
                    check.BeginAnimation(System.Windows.Shapes.Path.StrokeDashOffsetProperty,
                        new DoubleAnimation(20, 0, new Duration(TimeSpan.FromMilliseconds(ms * 0.8)))
                        { BeginTime = TimeSpan.FromMilliseconds(ms * 0.35), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        };
    }

    /// <summary>Ends the intro (user input or cap reached).</summary>
    public void Finish()
    {
        if (_closing) return;
        _closing = true;
        _cap.Stop();
        // The fade-out is capped at 400 ms. AnimationMs 1000 gives 400, AnimationMs 250 gives 250,
        // and 0 or a non-Fade transition closes at once. It animates the window's Opacity from its
        // current value.
        int ms = _c.Transition == "Fade" ? Math.Min(400, _c.AnimationMs) : 0;
        if (ms <= 0) { Close(); return; }
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(ms));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Media is stopped and released before Finished is raised, so handlers run after the GIF
        // frames, video and sound player have been let go.
        _gif?.Stop();
        _video?.Stop(); _video?.Close();
        _sound?.Stop(); _sound?.Close();
        Content = null;
        Finished?.Invoke();
        base.OnClosed(e);
    }
}

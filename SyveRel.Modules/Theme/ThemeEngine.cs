/*
 * Turns the profile's theme settings (hex colors, acrylic transparency, corner radius, font and
 * size) into frozen brushes, colors, radii, font families and sizes in the application resource
 * dictionary. After writing them it raises Applied. ApplyPreset copies a preset's four colors into
 * the config, marks the theme section changed, re-applies it and tells running modules. The small
 * color helpers (parse, alpha, mix, luma, hex) are shared by Apply and ForModule, and they are
 * public for other callers. Font helpers check names against the installed system fonts. Anim
 * scales durations by the configured animation speed.
 */
using System.Windows;
using System.Windows.Media;
using SyveRel.Core.Config;

namespace SyveRel.Modules;

/// <summary>
/// Applies the user's theme. Everything the modules paint with comes
/// from the resource dictionary this writes, so a color or radius
/// change is immediate and global.
/// </summary>
public static class ThemeEngine
{
    /// <summary>
    /// Read on every access, so each helper sees the current profile rather than a cached copy.
    /// </summary>
    static ThemeConfig T => ConfigStore.Instance.Profile.Theme;

    public static event Action? Applied;

    public static readonly ThemePreset[] Presets =
    {
        new("Midnight", "#0C0E18", "#252B40", "#8B7AFF", "#E3DFFF"),
        new("Crimson", "#160D10", "#3A2029", "#ED4159", "#FFE0E5"),
        new("Arctic", "#E5EDF5", "#C2D5E8", "#397CC4", "#203B58"),
        new("Emerald", "#081A15", "#173C30", "#36CE95", "#D5FFED"),
        new("Obsidian", "#101010", "#282828", "#B3B3B3", "#FFFFFF"),
    };

    public static readonly string[] Fonts =
        { "Segoe UI Variable Text", "Segoe UI", "Bahnschrift", "Cascadia Code", "Consolas", "Calibri", "Arial", "Verdana" };

    /// <summary>Fonts installed on the system (read once, lazily).</summary>
    public static readonly Lazy<HashSet<string>> InstalledFonts =
        new(() => System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>The chosen font, or the first suitable installed one when it is missing.</summary>
    public static string FontOrFallback(string name)
    {
        var installed = InstalledFonts.Value;
        if (installed.Contains(name)) return name;
        // Falls back to Segoe UI without checking that it is installed.
        return installed.Contains("Segoe UI Variable Text") ? "Segoe UI Variable Text" : "Segoe UI";
    }

    /// <summary>Only the installed ones (shown in the settings combo box).</summary>
    public static List<string> AvailableFonts() =>
        Fonts.Where(f => InstalledFonts.Value.Contains(f)).ToList();

    public static string IconFont =>
        InstalledFonts.Value.Contains("Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";

    public static Color C(string hex)
    {
        // Input without a leading '#' gets one added; any string that cannot be parsed gives
        // Magenta instead of throwing.
        try { return (Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex); }
        catch { return Colors.Magenta; }
    }

    /// <summary>
    /// a is a 0–1 opacity, clamped and truncated to a byte, e.g. 0.18 × 255 = 45.9 becomes alpha
    /// 45.
    /// </summary>
    public static Color WithAlpha(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

    /// <summary>
    /// Linear blend per channel with full opacity, e.g. R 0 to 200 at t = 0.25 gives 50.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromArgb(255,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Relative luminance using Rec. 709 weights, scaled to 0–1; values under 0.5 are treated as a
    /// dark theme.
    /// </summary>
    public static double Luma(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    public static bool IsDark => Luma(C(T.Background)) < 0.5;

    /// <summary>
    /// Drops the alpha channel, so the result is always #RRGGBB.
    /// </summary>
    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Per-module overrides of background, accent and text.</summary>
    public static (Color bg, Color accent, Color text, Color surface) ForModule(string moduleId)
    {
        var t = T;
        var bg = C(t.Background);
        var accent = C(t.Accent);
        var text = C(t.Text);
        var surface = C(t.Surface);
        // An override applies only when it is enabled, only its non-empty fields replace the base
        // colors, and the surface color can never be overridden.
        if (t.Overrides.TryGetValue(moduleId, out var o) && o.Enabled)
        {
            if (!string.IsNullOrEmpty(o.Background)) bg = C(o.Background);
            if (!string.IsNullOrEmpty(o.Accent)) accent = C(o.Accent);
            if (!string.IsNullOrEmpty(o.Text)) text = C(o.Text);
        }
        return (bg, accent, text, surface);
    }

    /// <summary>Duration honoring animation speed and intensity.</summary>
    public static Duration Anim(double baseMs)
    {
        var t = T;
        // An intensity at or near zero turns off animation by giving zero duration; speed is
        // floored at 0.25, so 200 ms at speed 2 is 100 ms, and at speed 0 it is 800 ms.
        if (t.AnimationIntensity <= 0.01) return new Duration(TimeSpan.Zero);
        return new Duration(TimeSpan.FromMilliseconds(baseMs / Math.Max(0.25, t.AnimationSpeed)));
    }

    public static double Intensity => T.AnimationIntensity;

    public static bool ReducedMotion { get; set; }

    public static void ApplyPreset(string name)
    {
        var p = Presets.FirstOrDefault(x => x.Name == name);
        // An unknown preset name leaves the theme unchanged and notifies no one.
        if (p == null) return;
        var t = T;
        t.Preset = p.Name;
        t.Background = p.Background;
        t.Surface = p.Surface;
        t.Accent = p.Accent;
        t.Text = p.Text;
        ConfigStore.Instance.Touch("theme");
        Apply();
        ModuleManager.Instance.NotifyConfig("theme");
    }

    /// <summary>Write the current theme into application resources.</summary>
    public static void Apply()
    {
        var app = System.Windows.Application.Current;
        // Without a running WPF Application there is no resource dictionary to write to, so
        // nothing is applied and Applied is not raised.
        if (app is null) return;

        var t = T;
        var bg = C(t.Background);
        var surface = C(t.Surface);
        var accent = C(t.Accent);
        var text = C(t.Text);
        bool dark = Luma(bg) < 0.5;

        var res = app.Resources;
        // Frozen so theme updates are cheap and cross-thread safe.
        void Brush(string key, Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            res[key] = b;
        }

        res["BgColor"] = bg;
        res["SurfaceColor"] = surface;
        res["AccentColor"] = accent;
        res["TextColor"] = text;

        // With acrylic on and transparency 0.5, the window brush alpha is 0.5, and the sidebar's
        // is 1 − 0.3 = 0.7, so it stays more opaque.
        double alpha = t.Acrylic ? t.Transparency : 0;
        Brush("WindowBrush", WithAlpha(bg, 1 - alpha));
        Brush("BgBrush", bg);
        Brush("SidebarBrush", WithAlpha(Mix(bg, surface, 0.25), 1 - alpha * 0.6));
        Brush("SurfaceBrush", WithAlpha(surface, dark ? 0.55 : 0.75));
        Brush("Surface2Brush", WithAlpha(surface, dark ? 0.85 : 0.95));
        Brush("SurfaceSolidBrush", surface);
        Brush("HoverBrush", WithAlpha(Mix(surface, text, 0.08), dark ? 0.9 : 1));
        Brush("AccentBrush", accent);
        Brush("AccentSoftBrush", WithAlpha(accent, 0.18));
        // Accents with luma above 0.6 get near-black text and darker ones get white, which keeps
        // text readable on accent-filled controls.
        Brush("AccentTextBrush", Luma(accent) > 0.6 ? Color.FromRgb(16, 16, 20) : Colors.White);
        Brush("TextBrush", text);
        Brush("TextDimBrush", WithAlpha(text, 0.62));
        Brush("TextFaintBrush", WithAlpha(text, 0.38));
        Brush("BorderBrush", WithAlpha(text, dark ? 0.10 : 0.16));
        Brush("BorderStrongBrush", WithAlpha(text, dark ? 0.22 : 0.30));
        Brush("DangerBrush", Color.FromRgb(0xE5, 0x30, 0x3C));
        Brush("DangerSoftBrush", Color.FromArgb(48, 0xE5, 0x30, 0x3C));
        Brush("OkBrush", Color.FromRgb(0x36, 0xCE, 0x95));
        Brush("WarnBrush", Color.FromRgb(0xF2, 0xB1, 0x3A));

        var glow = new System.Windows.Media.LinearGradientBrush(
            WithAlpha(accent, 0.30), WithAlpha(accent, 0), 90);
        glow.Freeze();
        res["AccentGlowBrush"] = glow;

        res["Radius"] = new CornerRadius(t.CornerRadius);
        // With radius 10, the small radius is 6 and the large radius is 14.
        res["RadiusSmall"] = new CornerRadius(Math.Max(0, t.CornerRadius * 0.6));
        res["RadiusLarge"] = new CornerRadius(t.CornerRadius * 1.4);
        res["MainFont"] = new System.Windows.Media.FontFamily(FontOrFallback(t.Font));
        res["FontBase"] = t.FontSize;
        // With base size 14, the sizes work out to 12.0, 16.5, 26.6 and 36.4, each rounded to one
        // decimal.
        res["FontSmall"] = Math.Round(t.FontSize * 0.86, 1);
        res["FontHeader"] = Math.Round(t.FontSize * 1.18, 1);
        res["FontTitle"] = Math.Round(t.FontSize * 1.9, 1);
        res["FontHero"] = Math.Round(t.FontSize * 2.6, 1);

        Applied?.Invoke();
    }
}

/*
 * Builds the Appearance settings page, which edits the global theme, three per-module colour
 * overrides, branding and the Windows colour mode. Build reads the shared config objects (P.Theme,
 * P.Branding, P.SystemAppearance) and passes getter and setter lambdas to Ui controls, so each
 * edit writes straight into those objects under a key such as "theme", "branding" or
 * "sysappearance". Clicking a preset card applies it through ThemeEngine and asks the main window
 * to rebuild, which recreates this page with the new values. The preview uses brushes computed
 * once during Build, so it shows the theme as it was when the page was built.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyveRel.Core.Config;
using SyveRel.Modules;
using SyveRel.UI;

namespace SyveRel.Pages;

/// <summary>
/// Settings page registered under the id "appearance"; all of its content is produced by Build.
/// </summary>
public sealed class AppearancePage : PageBase
{
    public override string Id => "appearance";
    public override string Title => "Appearance";
    public override string Subtitle => "Global theme engine for every client surface, branding, and the Windows colour mode.";
    public override string Glyph => "\uE790";

    /// <summary>
    /// Returns a new element tree on every call; nothing is cached between calls, so a rebuild
    /// always reflects the current config.
    /// </summary>
    public override FrameworkElement Build()
    {
        // Every theme setter lambda below writes into this instance, so edits land on whatever
        // object P.Theme returns.
        var theme = P.Theme;

        // ---------- presets
        var presets = new WrapPanel();
        foreach (var p in ThemeEngine.Presets)
        {
            // The 172 x 54 size must match the clip rectangle set a few lines down, or the rounded
            // corners will be misplaced.
            var swatch = new Grid { Height = 54, Width = 172 };
            // The array order sets the column order, left to right, and its four entries match the
            // loop bound of 4.
            string[] colors = { p.Background, p.Surface, p.Accent, p.Text };
            for (int i = 0; i < 4; i++)
            {
                swatch.ColumnDefinitions.Add(new ColumnDefinition());
                var seg = new Border { Background = new SolidColorBrush(ThemeEngine.C(colors[i])) };
                Grid.SetColumn(seg, i);
                swatch.Children.Add(seg);
            }
            // A Border's CornerRadius does not clip its child, and ClipToBounds clips only to a
            // square rectangle, so the grid also gets its own rounded clip.
            var swatchBorder = new Border { CornerRadius = new CornerRadius(8), Child = swatch, ClipToBounds = true };
            // The radius of 8 matches the Border's CornerRadius so both edges line up.
            swatch.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 172, 54), 8, 8);
            var label = Ui.Text(p.Name, "TextBrush", "FontBase", FontWeights.SemiBold);
            label.Margin = new Thickness(2, 8, 0, 0);
            var tile = new StackPanel();
            tile.Children.Add(swatchBorder);
            tile.Children.Add(label);
            var card = new Border
            {
                Padding = new Thickness(10),
                Margin = new Thickness(0, 10, 12, 0),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Child = tile,
                Cursor = Cursors.Hand
            };
            card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            // The card whose name equals the stored preset gets the accent border through a
            // resource reference, so the border follows later AccentBrush changes. The other cards
            // keep a transparent 2 px border, so every card has the same size.
            if (theme.Preset == p.Name) card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            else card.BorderBrush = Brushes.Transparent;
            // The foreach variable is fresh on each iteration, so each handler applies its own
            // preset.
            card.MouseLeftButtonUp += (_, _) =>
            {
                ThemeEngine.ApplyPreset(p.Name);
                // The rebuild moves the highlight to the clicked card. If Main is null, the preset
                // is still applied, but nothing is redrawn.
                App.I.Main?.Rebuild();
            };
            presets.Children.Add(card);
        }

        // ---------- theme colours
        var colorsSection = Ui.Section("Theme colours", "Four colours drive the whole client. Pick a preset above or edit each colour (hex or picker). Changes apply live everywhere.",
            Ui.Row("Background", "Window and overlay base", Ui.ColorField(() => theme.Background, v => { theme.Background = v; theme.Preset = "Custom"; }, "theme")),
            Ui.Row("Surface", "Cards, panels, controls", Ui.ColorField(() => theme.Surface, v => { theme.Surface = v; theme.Preset = "Custom"; }, "theme")),
            Ui.Row("Accent", "Highlights, switches, indicators", Ui.ColorField(() => theme.Accent, v => { theme.Accent = v; theme.Preset = "Custom"; }, "theme")),
            Ui.Row("Text", "Primary text colour", Ui.ColorField(() => theme.Text, v => { theme.Text = v; theme.Preset = "Custom"; }, "theme")));

        // ---------- typography and surfaces
        var type = Ui.Section("Typography, shape and motion", null,
            Ui.Row("Font", "Only fonts installed on this PC are listed", Ui.Combo(ThemeEngine.AvailableFonts(), () => theme.Font, v => theme.Font = v, "theme")),
            Ui.Row("Font size", null, Ui.Slider(10, 18, 0.5, () => theme.FontSize, v => theme.FontSize = v, v => $"{v:0.#} pt", "theme")),
            Ui.Row("Corner radius", null, Ui.Slider(0, 24, 1, () => theme.CornerRadius, v => theme.CornerRadius = v, v => $"{v:0} px", "theme")),
            Ui.Row("Glass (Acrylic backdrop)", "Windows 11 22H2+ system backdrop; off = solid", Ui.Toggle(() => theme.Acrylic, v => theme.Acrylic = v, "theme")),
            Ui.Row("Transparency", "How much of the backdrop shows through", Ui.Slider(0, 0.6, 0.02, () => theme.Transparency, v => theme.Transparency = v, v => $"{v * 100:0}%", "theme")),
            Ui.Row("Animation intensity", "0 = no animations", Ui.Slider(0, 1.5, 0.1, () => theme.AnimationIntensity, v => theme.AnimationIntensity = v, v => v < 0.01 ? "Off" : $"{v:0.0}x", "theme")),
            Ui.Row("Animation speed", null, Ui.Slider(0.25, 3, 0.25, () => theme.AnimationSpeed, v => theme.AnimationSpeed = v, v => $"{v:0.00}x", "theme")));

        // ---------- live preview
        var (bg, ac, tx, sf) = ThemeEngine.ForModule("preview");
        // Three columns: the mock window in column 0, a fixed 16 px gap, and the HUD in column 2.
        var preview = new Grid { Height = 150, Margin = new Thickness(0, 10, 0, 0) };
        preview.ColumnDefinitions.Add(new ColumnDefinition());
        preview.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        preview.ColumnDefinitions.Add(new ColumnDefinition());
        // The dock's radius is scaled up from the theme value; for example, a corner radius of 10
        // gives 16.
        var dock = new Border
        {
            Background = new SolidColorBrush(ThemeEngine.WithAlpha(bg, 0.9)),
            CornerRadius = new CornerRadius(theme.CornerRadius * 1.6),
            BorderBrush = new SolidColorBrush(ThemeEngine.WithAlpha(ac, 0.4)),
            BorderThickness = new Thickness(1),
            Height = 54,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(20, 0, 20, 12)
        };
        var icons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Six placeholder icons; only index 2 is filled with the full accent to suggest an active
        // item, and the rest use the surface colour at 0.95 alpha.
        for (int i = 0; i < 6; i++)
            icons.Children.Add(new Border
            {
                Width = 28, Height = 28, Margin = new Thickness(5, 0, 5, 0),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(i == 2 ? ac : ThemeEngine.WithAlpha(sf, 0.95))
            });
        dock.Child = icons;
        // The gradient runs at 45 degrees from the background mixed a quarter of the way toward
        // the accent, back to the plain background.
        var window = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new LinearGradientBrush(ThemeEngine.Mix(bg, ac, 0.25), bg, 45),
            Child = dock
        };
        // No column is set, so the window stays in column 0.
        preview.Children.Add(window);

        var hud = new Border
        {
            Background = new SolidColorBrush(ThemeEngine.WithAlpha(bg, 0.85)),
            CornerRadius = new CornerRadius(theme.CornerRadius),
            Padding = new Thickness(14),
            BorderBrush = new SolidColorBrush(ThemeEngine.WithAlpha(ac, 0.35)),
            BorderThickness = new Thickness(1)
        };
        var stack = new StackPanel();
        // Fixed sample pairs; the HUD shows no measured values.
        foreach (var (k, v) in new[] { ("CPU", "12%"), ("GPU", "34%"), ("RAM", "7.8/16 GB"), ("FPS", "144") })
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The fixed 54 px label width lines up the value column. The font string lists a
            // fallback if the first family is not installed.
            row.Children.Add(new TextBlock { Text = k, Width = 54, Foreground = new SolidColorBrush(ac), FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"), FontWeight = FontWeights.SemiBold });
            row.Children.Add(new TextBlock { Text = v + "  (sample)", Foreground = new SolidColorBrush(tx), FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas") });
            stack.Children.Add(row);
        }
        hud.Child = stack;
        // Column 2 skips the 16 px gap column.
        Grid.SetColumn(hud, 2);
        preview.Children.Add(hud);

        var previewSection = Ui.Section("Live preview", "Dock and HUD surfaces using the current theme (sample values).", preview);

        // ---------- overrides
        var overrides = new StackPanel();
        // Each tuple pairs an override dictionary key with the title shown in its row.
        foreach (var (id, title) in new[] { ("taskbar", "Custom taskbar"), ("hud", "Performance HUD"), ("intro", "Post-login intro") })
        {
            // When no override exists for an id, building the page creates one seeded with the
            // current global colours and stores it in theme.Overrides. Opening the page therefore
            // adds entries to the config, while an existing override is reused unchanged.
            var o = theme.Overrides.TryGetValue(id, out var existing) ? existing : theme.Overrides[id] = new Core.Config.ModuleThemeOverride
            {
                Background = theme.Background, Accent = theme.Accent, Text = theme.Text
            };
            // The toggle changes only Enabled; the override colours are kept whether it is on or
            // off.
            overrides.Children.Add(Ui.Row(title, "Override the global theme for this module", Ui.Toggle(() => o.Enabled, v => o.Enabled = v, "theme")));
            // A null override colour is displayed as the global colour, but the setters write only
            // to the override, so the global theme is never changed from here.
            var colors = Ui.HStack(
                Ui.Text("BG ", "TextDimBrush", "FontSmall"), Ui.ColorField(() => o.Background ?? theme.Background, v => o.Background = v, "theme"),
                Ui.Text("   ACCENT ", "TextDimBrush", "FontSmall"), Ui.ColorField(() => o.Accent ?? theme.Accent, v => o.Accent = v, "theme"),
                Ui.Text("   TEXT ", "TextDimBrush", "FontSmall"), Ui.ColorField(() => o.Text ?? theme.Text, v => o.Text = v, "theme"));
            // The top and bottom margins separate each colour strip from the next module's toggle
            // row.
            colors.Margin = new Thickness(0, 6, 0, 8);
            // align labels to the fields
            foreach (var child in colors.Children.OfType<TextBlock>()) child.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Each module adds two children in order: the toggle row, then its colour strip.
            overrides.Children.Add(colors);
        }
        var overridesSection = Ui.Section("Per-module theme overrides", null, overrides);

        // ---------- branding
        var branding = P.Branding;
        // The name setter replaces a blank or whitespace-only entry with "SYVEREL" and trims
        // anything else; for example, "  Nova " is stored as "Nova".
        var brandingSection = Ui.Section("Branding", "The product is SYVEREL, but the running interface is yours: rename it or hide the name completely (sidebar, window title, tray tooltip, intro).",
            Ui.Row("Visible client name", null, Ui.Input(() => branding.DisplayName, v => branding.DisplayName = string.IsNullOrWhiteSpace(v) ? "SYVEREL" : v.Trim(), "branding", 230, numeric: false)),
            Ui.Row("Hide branding completely", null, Ui.Toggle(() => branding.HideBranding, v => branding.HideBranding = v, "branding")));

        // ---------- system appearance
        var sysAppearance = P.SystemAppearance;
        // Integer codes stored in the config: 0 means dark and 1 means light, for both the app
        // mode and the Windows mode.
        var choices = new[] { (0, "Dark"), (1, "Light") };
        var winSection = Ui.Section("Windows colour mode", null,
            Ui.ModuleHeader("system.appearance", "\uE793"),
            Ui.Row("App mode", "Applies to Windows apps", Ui.Combo(choices, () => sysAppearance.AppsLight, v => sysAppearance.AppsLight = v, "sysappearance")),
            Ui.Row("Windows mode", "Taskbar, Start, notifications", Ui.Combo(choices, () => sysAppearance.SystemLight, v => sysAppearance.SystemLight = v, "sysappearance")),
            Ui.Row("Transparency effects", null, Ui.Combo(new[] { (1, "On"), (0, "Off") }, () => sysAppearance.Transparency, v => sysAppearance.Transparency = v, "sysappearance")),
            Ui.Note("Applied only while the module is enabled. The values you had before are journaled and come back when you disable it, use Emergency Stop or uninstall. Some apps refresh only after they restart.", Ui.Pill.Info));

        // The sections appear on the page in this order, with presets first and the Windows colour
        // mode last.
        return Ui.Page(
            Ui.Section("Theme presets", "Five professionally balanced four-colour themes.", presets),
            colorsSection, type, previewSection, overridesSection, brandingSection, winSection);
    }
}

/*
 * Builds WPF controls in code. Colours, font sizes and styles are set as resource references, so a
 * later ThemeEngine.Apply repaints controls already on screen. Each input reads its start value
 * once through a getter and, on a user change, calls the setter and then Report. Report passes a
 * non-null section to Changed, which touches the config store, re-applies the theme for "theme"
 * and "branding", and notifies the modules. Card, Section, Row, Page, HStack and Wrap nest these
 * pieces into pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyveRel.Core.Config;
using SyveRel.Modules;

namespace SyveRel.UI;

/// <summary>
/// The client's building blocks, painted with ThemeEngine's resource keys. Every input is bound to a
/// getter and a setter; an input given a config section reports each change through <see cref="Changed"/>.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Chooses the marker and background brushes in Note.
    /// </summary>
    public enum Pill { Info, Warn, Bad, Accent }

    /// <summary>Saves the section, re-applies the theme for "theme" and "branding", then tells the running modules.</summary>
    public static void Changed(string section)
    {
        ConfigStore.Instance.Touch(section);
        if (section is "theme" or "branding") ThemeEngine.Apply();
        ModuleManager.Instance.NotifyConfig(section);
    }

    /// <summary>
    /// Without a section the setter has still run, but nothing is saved or sent to the modules.
    /// </summary>
    private static void Report(string? section)
    {
        if (section != null) Changed(section);
    }

    public static TextBlock Text(string text, string brush = "TextBrush", string size = "FontBase", FontWeight? weight = null, bool wrap = true, bool italic = false)
    {
        var t = new TextBlock { Text = text, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        // A resource reference, not a copied brush, so the text follows later theme changes.
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        t.SetResourceReference(TextBlock.FontSizeProperty, size);
        if (weight is { } w) t.FontWeight = w;
        if (italic) t.FontStyle = FontStyles.Italic;
        return t;
    }

    public static TextBlock Icon(string glyph, double size, string brush)
    {
        var t = new TextBlock { Text = glyph, FontFamily = new FontFamily(ThemeEngine.IconFont), FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>A button in style <paramref name="kind"/> (Btn, BtnAccent, BtnGhost), with an optional icon glyph and tooltip.</summary>
    public static Button Btn(string text, Action onClick, string kind = "Btn", string? glyph = null, string? tip = null)
    {
        var b = new Button { ToolTip = tip };
        b.SetResourceReference(FrameworkElement.StyleProperty, kind);
        // Without a glyph the text is the whole content; with a glyph, empty text gives an
        // icon-only button.
        if (glyph == null) b.Content = text;
        else
        {
            var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily(ThemeEngine.IconFont), VerticalAlignment = VerticalAlignment.Center };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(icon);
            if (text.Length > 0) content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            b.Content = content;
        }
        b.Click += (_, _) => onClick();
        return b;
    }

    public static CheckBox Toggle(Func<bool> get, Action<bool> set, string? section = null)
    {
        // Later changes to the underlying value are not read back into IsChecked.
        var cb = new CheckBox { IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
        cb.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Click fires only on user action, so setting IsChecked in code never calls set.
        cb.Click += (_, _) => { set(cb.IsChecked == true); Report(section); };
        return cb;
    }

    /// <summary>A slider with its value shown beside it (through <paramref name="format"/>).</summary>
    public static FrameworkElement Slider(double min, double max, double step, Func<double> get, Action<double> set,
        Func<double, string>? format = null, string? section = null, double width = 200)
    {
        format ??= v => v.ToString("0.##");
        // Value is assigned before ValueChanged is subscribed, so building the slider never calls
        // set. Snapping to ticks of size step means that with min 0, max 10 and step 0.5 only 0,
        // 0.5 … 10 are reachable. A get() of 15 would be coerced to 10, shown as "10" by the
        // default format.
        var s = new Slider { Minimum = min, Maximum = max, SmallChange = step, LargeChange = step, TickFrequency = step,
                             IsSnapToTickEnabled = true, Value = get(), Width = width, VerticalAlignment = VerticalAlignment.Center };
        var label = Text(format(s.Value), "TextDimBrush", "FontSmall", wrap: false);
        label.Margin = new Thickness(10, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        // Each value change, including each step while dragging, calls set and reports the
        // section.
        s.ValueChanged += (_, e) => { set(e.NewValue); label.Text = format(e.NewValue); Report(section); };
        return HStack(s, label);
    }

    /// <summary>A drop-down of (value, label) pairs showing the current value.</summary>
    public static ComboBox Combo<T>(IEnumerable<(T, string)> items, Func<T> get, Action<T> set, string? section = null, double width = 200)
    {
        var combo = new ComboBox { Width = width, VerticalAlignment = VerticalAlignment.Center };
        var current = get();
        foreach (var (value, label) in items)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            combo.Items.Add(item);
            // Selection is made before the SelectionChanged handler is attached, so it does not
            // call set; if no value equals current, nothing is selected.
            if (EqualityComparer<T>.Default.Equals(value, current)) combo.SelectedItem = item;
        }
        combo.SelectionChanged += (_, _) =>
        {
            // A cleared selection is ignored.
            if (combo.SelectedItem is not ComboBoxItem { Tag: var tag }) return;
            set((T)tag!);
            Report(section);
        };
        return combo;
    }

    /// <summary>
    /// Each string serves as both value and label.
    /// </summary>
    public static ComboBox Combo(IEnumerable<string> items, Func<string> get, Action<string> set, string? section = null, double width = 200)
        => Combo(items.Select(s => (s, s)), get, set, section, width);

    /// <summary>A text box that commits on Enter or when it loses focus; numeric boxes take digits only.</summary>
    public static FrameworkElement Input(Func<string> get, Action<string> set, string? section = null, double width = 200, bool numeric = false)
    {
        var box = new TextBox { Text = get(), Width = width, VerticalAlignment = VerticalAlignment.Center };
        if (numeric) box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        void Commit()
        {
            // Unchanged text is not committed, so moving focus away without an edit saves nothing.
            if (box.Text == get()) return;
            set(box.Text);
            Report(section);
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        return box;
    }

    /// <summary>A "#RRGGBB" box with a swatch; only valid colours are committed.</summary>
    public static FrameworkElement ColorField(Func<string> get, Action<string> set, string? section = null)
    {
        var swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0) };
        swatch.SetResourceReference(Border.BorderBrushProperty, "BorderStrongBrush");
        void Paint(string hex) => swatch.Background = new SolidColorBrush(ThemeEngine.C(hex));
        Paint(get());
        var input = Input(get, v =>
        {
            // Example: "ff8800" becomes "#ff8800", passes the length-7 hex check and is stored as
            // "#FF8800"; "#fff" has length 4 and is ignored.
            var hex = v.Trim().StartsWith('#') ? v.Trim() : "#" + v.Trim();
            if (hex.Length != 7 || !int.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber, null, out _)) return;
            set(hex.ToUpperInvariant());
            // The swatch is repainted only for an accepted colour.
            Paint(hex);
        }, section, 96);
        return HStack(swatch, input);
    }

    /// <summary>One button per option; the current one is highlighted.</summary>
    public static StackPanel Chips(IEnumerable<string> options, Func<string> current, Action<string> pick)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        void Mark()
        {
            // Each button's Tag holds its option, and the one equal to current() gets the accent
            // style.
            foreach (Button b in panel.Children) b.SetResourceReference(FrameworkElement.StyleProperty, (string)b.Tag == current() ? "BtnAccent" : "BtnGhost");
        }
        foreach (var o in options)
        {
            // current is re-read after pick, so the highlight follows whatever pick stored; these
            // buttons report no config section.
            var b = Btn(o, () => { pick(o); Mark(); });
            b.Tag = o;
            panel.Children.Add(b);
        }
        Mark();
        return panel;
    }

    /// <summary>The module's name, description, performance cost and compatibility, with its enable switch.</summary>
    public static FrameworkElement ModuleHeader(string moduleId, string glyph, Action? changed = null)
    {
        var mm = ModuleManager.Instance;
        var m = mm.Get(moduleId);
        var compat = m.Compatibility;
        // The enable switch goes straight to ModuleManager.SetEnabled, not through a config
        // section.
        var toggle = Toggle(() => mm.IsEnabled(moduleId), v => { mm.SetEnabled(moduleId, v); changed?.Invoke(); });
        toggle.Content = Text("Enabled", wrap: false);
        var title = HStack(Icon(glyph, 20, "AccentBrush"), Text("  " + m.Name, "TextBrush", "FontHeader", FontWeights.SemiBold, false));
        var head = new DockPanel();
        // The docked toggle is added first so the title fills the space left of it.
        DockPanel.SetDock(toggle, Dock.Right);
        head.Children.Add(toggle);
        head.Children.Add(title);
        var card = Card(head,
            Text(m.Description, "TextDimBrush"),
            Text("Performance: " + m.PerfImpact, "TextFaintBrush", "FontSmall"),
            Note(compat.Level + ": " + compat.Detail, compat.Level switch
            {
                CompatLevel.Supported => Pill.Info,
                CompatLevel.Unsupported => Pill.Bad,
                _ => Pill.Warn
            }));
        // The cast depends on Card wrapping its content in a StackPanel.
        if (m.LastError is { } err) ((StackPanel)card.Child).Children.Add(Note("Last error: " + err, Pill.Bad));
        card.Margin = new Thickness(0, 0, 0, 16);
        return card;
    }

    /// <summary>A label (with an optional hint under it) on the left, the control on the right.</summary>
    public static FrameworkElement Row(string label, string? hint = null, UIElement? control = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        // The label column takes the remaining width, at least 220, and the control column sizes
        // to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 220 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(Text(label));
        if (hint != null) left.Children.Add(Text(hint, "TextDimBrush", "FontSmall"));
        grid.Children.Add(left);
        if (control != null)
        {
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    public static FrameworkElement Section(string title, string? subtitle, params UIElement[] content)
    {
        var head = Text(title, "TextBrush", "FontHeader", FontWeights.SemiBold);
        var items = new List<UIElement> { head };
        if (subtitle != null)
        {
            var sub = Text(subtitle, "TextDimBrush", "FontSmall");
            sub.Margin = new Thickness(0, 2, 0, 8);
            items.Add(sub);
        }
        items.AddRange(content);
        // The list is spread into an array to fill Card's params parameter.
        var card = Card([.. items]);
        card.Margin = new Thickness(0, 0, 0, 16);
        return card;
    }

    /// <summary>A message with a coloured marker: information, warning, problem or highlight.</summary>
    public static FrameworkElement Note(string text, Pill pill)
    {
        var b = new Border { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 6, 0, 6) };
        b.SetResourceReference(Border.BorderBrushProperty, pill switch
        {
            Pill.Warn => "WarnBrush",
            Pill.Bad => "DangerBrush",
            _ => "AccentBrush"
        });
        // Only Bad gets the danger background; Warn has a warning border over the accent
        // background.
        b.SetResourceReference(Border.BackgroundProperty, pill == Pill.Bad ? "DangerSoftBrush" : "AccentSoftBrush");
        b.Child = Text(text);
        return b;
    }

    public static Border Card(params UIElement[] content)
    {
        var panel = new StackPanel();
        foreach (var c in content) panel.Children.Add(c);
        var b = new Border { Child = panel, Padding = new Thickness(20, 16, 20, 16), BorderThickness = new Thickness(1) };
        b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        b.SetResourceReference(Border.CornerRadiusProperty, "RadiusLarge");
        return b;
    }

    public static ScrollViewer Page(params UIElement[] content)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 18, 24) };
        foreach (var c in content) panel.Children.Add(c);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public static StackPanel HStack(params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static WrapPanel Wrap(params UIElement[] children)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }
}

public static class UiExtensions
{
    /// <summary>Configures an element in place and returns it.</summary>
    public static T With<T>(this T obj, Action<T> configure)
    {
        // Lets a created element be configured inside an expression and returned unchanged.
        configure(obj);
        return obj;
    }
}

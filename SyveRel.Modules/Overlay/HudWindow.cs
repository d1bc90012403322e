/*
 * Renders a HudConfig and optional snapshot and FPS reading as label/value rows. Each Render call
 * restyles the frame from theme and config, clears the panel and rebuilds one row per enabled
 * metric, showing "N/A" where data is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;

namespace SyveRel.Modules.Overlay;

public sealed class HudWindow : OverlayWindow
{
    private readonly StackPanel _panel = new();
    private readonly Border _root = new() { Padding = new Thickness(12, 8, 12, 8) };

    public HudWindow()
    {
        _root.Child = _panel;
        Content = _root;
    }

    public void Render(SystemSnapshot? s, FpsReading? fps, HudConfig c)
    {
        var th = ThemeEngine.ForModule("hud");
        // The configured Opacity becomes the background colour's alpha; the accent is also used at
        // 35% for the border.
        var bg = ThemeEngine.WithAlpha(ThemeEngine.C(c.Background), c.Opacity);
        var accent = th.accent;
        var text = ThemeEngine.C(c.TextColor);

        _root.Background = new SolidColorBrush(bg);
        _root.CornerRadius = (CornerRadius)Application.Current.Resources["Radius"];
        _root.BorderBrush = new SolidColorBrush(ThemeEngine.WithAlpha(accent, 0.35));
        _root.BorderThickness = new Thickness(1);
        _panel.Orientation = c.Horizontal ? Orientation.Horizontal : Orientation.Vertical;
        // Rows are rebuilt from scratch on every call, so toggled metrics appear or vanish on the
        // next render.
        _panel.Children.Clear();

        var installed = ThemeEngine.InstalledFonts.Value;
        // Falls back to Consolas when the configured font is not installed.
        var font = new FontFamily(installed.Contains(c.Font) ? c.Font : "Consolas");

        // In vertical layout labels get a fixed 64 × Scale width so values line up; horizontal
        // layout uses NaN for automatic width and spaces rows on the right.
        void Row(string label, string value)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = c.Horizontal ? new Thickness(0, 0, 14, 0) : new Thickness(0, 1, 0, 1) };
            sp.Children.Add(new TextBlock
            {
                Text = label,
                Width = c.Horizontal ? double.NaN : 64 * c.Scale,
                Margin = new Thickness(0, 0, 6, 0),
                Foreground = new SolidColorBrush(accent), FontFamily = font,
                FontSize = 12 * c.Scale, FontWeight = FontWeights.SemiBold
            });
            sp.Children.Add(new TextBlock { Text = value, Foreground = new SolidColorBrush(text), FontFamily = font, FontSize = 12 * c.Scale });
            _panel.Children.Add(sp);
        }

        // Example: 42.6 becomes "43%", 71.2 becomes "71 °C", and null becomes "N/A".
        string P(double? v) => v is double d ? $"{d:0}%" : "N/A";
        string T(double? v) => v is double d ? $"{d:0} °C" : "N/A";

        if (c.Fps)     Row("FPS",   fps is { } f ? $"{f.Fps:0}" : "N/A");
        if (c.Cpu)     Row("CPU",   P(s?.CpuPercent));
        if (c.Gpu)     Row("GPU",   P(s?.GpuPercent));
        // Example: 7.84 used of 15.9 total gives "7.8/16 GB".
        if (c.Ram)     Row("RAM",   s?.RamUsedGB is { } rm ? $"{rm:0.0}/{s.RamTotalGB:0} GB" : "N/A");
        // VRAM total is optional; without it only the used amount is shown.
        if (c.Vram)    Row("VRAM",  s?.VramUsedGB is { } vm ? (s.VramTotalGB is { } vt ? $"{vm:0.0}/{vt:0} GB" : $"{vm:0.0} GB") : "N/A");
        if (c.CpuTemp) Row("CPU °", T(s?.CpuTempC));
        if (c.GpuTemp) Row("GPU °", T(s?.GpuTempC));
        // Three outcomes: a percentage (plus " AC" when on mains), "No battery" when none is
        // present, and "N/A" when presence or percentage is unknown.
        if (c.Battery) Row("BATT",  s is { BatteryPresent: true, BatteryPercent: { } bp }
                                        ? $"{bp}%{(s.OnAc == true ? " AC" : "")}" : s is { BatteryPresent: false } ? "No battery" : "N/A");
        if (c.NetDown) Row("DOWN",  SystemMonitor.FormatRate(s?.NetDownBps));
        if (c.NetUp)   Row("UP",    SystemMonitor.FormatRate(s?.NetUpBps));
        // Hours are truncated total hours, so days fold in: 27 h 5 min gives "27h 05m".
        if (c.Uptime)  Row("UPTIME", s is { } up ? $"{(int)up.Uptime.TotalHours}h {up.Uptime.Minutes:00}m" : "N/A");
    }
}

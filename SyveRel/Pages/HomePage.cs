/*
 * Builds the home dashboard: eight metric tiles, a performance-mode chip row, module toggles and a
 * recovery status line. Build subscribes to SystemMonitor at 1000 ms. Each sample triggers a
 * ProcessMetrics sample of the client's own processes, then posts every tile, sparkline and
 * recovery-text update to the page's Dispatcher. The subscription lives in _sub until Leave
 * disposes it, so tiles keep updating until Leave runs. Mode and module changes go straight to the
 * shared ModuleManager and profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;
using SyveRel.Core.Recovery;
using SyveRel.Modules;
using SyveRel.UI;

namespace SyveRel.Pages;

public sealed class HomePage : PageBase
{
    public override string Id => "home"; public override string Title => "Home";
    public override string Subtitle => "Live system overview, client footprint and quick controls.";
    public override string Glyph => "\uE80F";
    /// <summary>
    /// Subscription handle created in Build; Leave disposes and clears it.
    /// </summary>
    IDisposable _sub;
    readonly ProcessMetrics _pm = new();
    /// <summary>
    /// Rolling CPU and GPU samples behind the two sparklines, capped at 60 entries by PushHist.
    /// </summary>
    readonly List<double> _cpuHist = new(), _gpuHist = new();

    /// <summary>
    /// Parts of one tile that the update loop writes; Line stays null for tiles made without a
    /// sparkline, which PushHist checks.
    /// </summary>
    class Tile { public TextBlock Value, Sub; public Polyline Line; public Border Root; }
    /// <summary>
    /// A card with an icon header, a large value that shows "--" until the first sample, and a
    /// wrapping sub-line. With spark set, a Polyline shares the Grid cell with the text, anchored
    /// to the bottom.
    /// </summary>
    static Tile MakeTile(string label, string glyph, bool spark)
    {
        var t = new Tile();
        var header = Ui.HStack(Ui.Icon(glyph, 13, "AccentBrush"),
            Ui.Text("  " + label.ToUpperInvariant(), "TextDimBrush", "FontSmall", FontWeights.SemiBold));
        t.Value = Ui.Text("--", "TextBrush", "FontTitle", FontWeights.SemiBold);
        t.Value.Margin = new Thickness(0, 8, 0, 2);
        t.Sub = Ui.Text("", "TextFaintBrush", "FontSmall", null, true);
        var content = new StackPanel();
        content.Children.Add(header); content.Children.Add(t.Value); content.Children.Add(t.Sub);
        var grid = new Grid(); grid.Children.Add(content);
        if (spark)
        {
            // Stretch None keeps PushHist's point coordinates as plain pixels. The 36 px height
            // covers the y range of 2 to 34 that PushHist produces.
            t.Line = new Polyline { StrokeThickness = 2, Height = 36, VerticalAlignment = VerticalAlignment.Bottom,
                Stretch = System.Windows.Media.Stretch.None, Opacity = .9, Margin = new Thickness(0, 0, 0, -4) };
            t.Line.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            grid.Children.Add(t.Line);
        }
        t.Root = Ui.Card(grid);
        // Each tile keeps a 12 px right and bottom gap; the UniformGrid's -12 right margin offsets
        // the gap after the last column.
        t.Root.Margin = new Thickness(0, 0, 12, 12);
        t.Root.MinHeight = 128;
        return t;
    }

    public override FrameworkElement Build()
    {
        var mm = MM;
        var cpu = MakeTile("CPU usage", "\uE9D9", true); var gpu = MakeTile("GPU usage", "\uE7F4", true);
        var ram = MakeTile("RAM usage", "\uE964", false); var self = MakeTile("Client RAM", "\uE950", false);
        var selfCpu = MakeTile("Client CPU", "\uE9F5", false); var mods = MakeTile("Modules", "\uE71D", false);
        var mode = MakeTile("Performance mode", "\uE7FC", false); var theme = MakeTile("Theme", "\uE790", false);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -12, 0) };
        foreach (var t in new[] { cpu, gpu, ram, self, selfCpu, mods, mode, theme }) grid.Children.Add(t.Root);

        var rec = Ui.Text("", "TextBrush", "FontBase", null, true);
        // Rebuilds the recovery line from the journal counts, whether the recovery executable
        // exists, the configured hotkey and safe mode. It runs once at build and again on every
        // monitor tick.
        void Refresh()
        {
            var (active, session, persistent) = RecoveryJournal.Counts();
            rec.Text = $"Journal: {active} active change(s) ({session} session, {persistent} persistent)  ·  Recovery tool: "
                + (System.IO.File.Exists(Paths.RecoveryExe) ? "installed" : "not found")
                + $"  ·  Emergency Stop: {ConfigStore.Instance.Settings.EmergencyHotkey.Display()}"
                + (mm.SafeMode ? "  ·  SAFE MODE" : "");
        }
        Refresh();

        // Quick controls
        var chips = Ui.Chips(new[] { "Full", "Balanced", "Gaming", "Ultra Lite" },
            () => mm.Mode == PerfMode.UltraLite ? "Ultra Lite" : mm.Mode.ToString(),
            label =>
            {
                // Chip labels become enum names by removing spaces, e.g. "Ultra Lite" to
                // "UltraLite" for Enum.Parse. The getter above maps UltraLite back to the spaced
                // label so the selected chip matches.
                var name = label.Replace(" ", "");
                // Stores the choice as the normal mode, resets the override to Auto and marks the
                // gaming settings changed before switching, the same sequence the tray menu uses.
                P.Gaming.NormalMode = name; P.Gaming.Override = "Auto"; ConfigStore.Instance.Touch("gaming");
                mm.SetMode(Enum.Parse<PerfMode>(name), "Selected on Home");
            });
        var modeNote = Ui.Text("FULL: everything you enabled runs.  BALANCED: live wallpaper capped at 24 FPS, slower polling, no dock animations.  GAMING: visual and background modules stop (except those you keep).  ULTRA LITE: only essentials and recovery.", "TextDimBrush", "FontSmall", null, true);
        var modeCard = Ui.Section("Performance mode", null, chips, modeNote);

        // Quick module toggles
        var toggles = new WrapPanel();
        foreach (var (id, label) in new[] { ("wallpaper.live", "Live wallpaper"), ("taskbar", "Custom taskbar"),
            ("hud", "Performance HUD"), ("fps", "FPS counter"), ("windows", "Window styling"), ("gaming", "Smart Gaming Mode") })
        {
            var cb = Ui.Toggle(() => mm.IsEnabled(id), v => mm.SetEnabled(id, v));
            cb.Content = Ui.Text(label, "TextBrush", "FontBase");
            cb.Margin = new Thickness(0, 8, 28, 4);
            toggles.Children.Add(cb);
        }
        var quick = Ui.Section("Quick controls", null, toggles);

        var welcome = Ui.Card(
            Ui.Text($"Welcome{(P.Branding.HideBranding ? "" : " to " + P.Branding.DisplayName)}", "TextBrush", "FontHero", FontWeights.SemiBold, true),
            Ui.Text("Version V0.1 - Foundation & Customisation Update. Everything below is measured live on this PC; values that this hardware does not expose are shown as N/A.", "TextDimBrush", "FontBase", null, true));
        welcome.SetResourceReference(Border.BackgroundProperty, "AccentGlowBrush");

        ScrollViewer page = Ui.Page(welcome, grid, modeCard, quick, Ui.Section("Recovery status",
            "Every system change is recorded before it is applied and can be undone by Emergency Stop, the standalone Recovery tool or the uninstaller.", rec));

        // live metrics
        _sub = SystemMonitor.Shared.Subscribe(MetricSet.Cpu | MetricSet.Gpu | MetricSet.Ram, 1000, s =>
        {
            var procs = _pm.Sample();
            // Every control write is posted to the page's Dispatcher so it runs on the thread that
            // owns the controls.
            page.Dispatcher.BeginInvoke(() =>
            {
                // A null reading shows N/A; 37.6 renders as "38%".
                cpu.Value.Text = s.CpuPercent is { } c ? $"{c:0}%" : "N/A";
                cpu.Sub.Text = $"{Environment.ProcessorCount} logical processors";
                gpu.Value.Text = s.GpuPercent is { } g ? $"{g:0}%" : "N/A";
                gpu.Sub.Text = s.GpuName.Length > 0 ? s.GpuName : "GPU counters unavailable";
                ram.Value.Text = s.RamPercent is { } r ? $"{r:0}%" : "N/A";
                ram.Sub.Text = s.RamUsedGB is { } u ? $"{u:0.0} of {s.RamTotalGB:0.0} GB" : "";
                // NaN entries are dropped before summing because one NaN would make the whole sum
                // NaN.
                var wsSum = procs.Where(p => !double.IsNaN(p.WorkingSetMB)).Sum(p => p.WorkingSetMB);
                var privSum = procs.Where(p => !double.IsNaN(p.PrivateMB)).Sum(p => p.PrivateMB);
                self.Value.Text = $"{wsSum:0} MB";
                self.Sub.Text = $"{procs.Count} client process(es), private {privSum:0} MB";
                selfCpu.Value.Text = $"{procs.Where(p => !double.IsNaN(p.CpuPercent)).Sum(p => p.CpuPercent):0.0}%";
                selfCpu.Sub.Text = "all client-owned processes";
                mods.Value.Text = $"{mm.EnabledCount} / {mm.Ids.Count()}";
                mods.Sub.Text = $"{mm.RunningCount} running";
                mode.Value.Text = mm.Mode == PerfMode.UltraLite ? "Ultra Lite" : mm.Mode.ToString();
                mode.Sub.Text = mm.ModeReason;
                theme.Value.Text = P.Theme.Preset; theme.Sub.Text = P.Theme.Background + "  " + P.Theme.Accent;
                // A null CPU or GPU reading enters the history as 0, so gaps appear as drops to
                // the baseline.
                PushHist(_cpuHist, s.CpuPercent, cpu.Line); PushHist(_gpuHist, s.GpuPercent, gpu.Line);
                Refresh();
            });
        });
        return page;
    }

    /// <summary>
    /// Appends one sample, drops the oldest past 60, and redraws every point. x is i * w / 59, so a
    /// full buffer of 60 points spans exactly w. y maps 0 to 100 percent onto 34 to 2, e.g. 50%
    /// gives 34 - 16 = 18. w is the parent's ActualWidth but at least 60, or 200 with no
    /// FrameworkElement parent.
    /// </summary>
    static void PushHist(List<double> h, double? v, Polyline line)
    {
        if (line == null) return;
        h.Add(v ?? 0);
        if (h.Count > 60) h.RemoveAt(0);
        double w = Math.Max(60, (line.Parent as FrameworkElement)?.ActualWidth ?? 200);
        var pc = new PointCollection();
        for (int i = 0; i < h.Count; i++) pc.Add(new System.Windows.Point(i * w / 59.0, 34 - h[i] / 100.0 * 32));
        line.Points = pc;
    }

    /// <summary>
    /// Stops monitor updates for this page; repeat calls do nothing more because _sub is cleared.
    /// </summary>
    public override void Leave() { _sub?.Dispose(); _sub = null; }
}

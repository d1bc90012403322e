/*
 * Builds the Performance settings page, which has controls for the HUD overlay and the FPS counter
 * plus two live panels: client resource usage and sensor readings. Each control reads its current
 * value from the P.Hud or P.Fps config object once, when built. Its setter writes back and passes
 * a "hud" or "fps" key, or the code calls Ui.Changed with that key. A one-second DispatcherTimer
 * polls the FPS module's state, and a SystemMonitor subscription pushes snapshots that are
 * rendered on the UI thread. Build stores the subscription and the timer's stop action in fields,
 * and Leave releases them.
 */
using System.Windows;
using System.Windows.Controls;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;
using SyveRel.Modules.Overlay;
using SyveRel.UI;

namespace SyveRel.Pages;

public sealed class PerformancePage : PageBase
{
    /// <summary>
    /// Subscription returned by SystemMonitor.Shared.Subscribe in Build. Leave disposes it and sets
    /// it to null, so a second Leave does nothing more.
    /// </summary>
    private IDisposable? _sub;
    /// <summary>
    /// Set in Build to stop the FPS polling timer. Leave invokes it but does not clear it.
    /// </summary>
    private Action? _unsub;
    /// <summary>
    /// One ProcessMetrics instance per page object, sampled on every monitor callback. It is
    /// readonly and created once, so it persists across repeated Build calls.
    /// </summary>
    private readonly ProcessMetrics _pm = new();

    public override string Id => "performance";
    public override string Title => "Performance";
    public override string Subtitle => "Real-time HUD, real FPS measurement and the client's own resource diagnostics.";
    public override string Glyph => "\uE9D9";

    public override FrameworkElement Build()
    {
        // -------- HUD ----------
        var h = P.Hud;
        var metrics = new WrapPanel();
        Toggle("CPU", () => h.Cpu, v => h.Cpu = v);
        Toggle("GPU", () => h.Gpu, v => h.Gpu = v);
        Toggle("RAM", () => h.Ram, v => h.Ram = v);
        Toggle("VRAM", () => h.Vram, v => h.Vram = v);
        Toggle("CPU temperature", () => h.CpuTemp, v => h.CpuTemp = v);
        Toggle("GPU temperature", () => h.GpuTemp, v => h.GpuTemp = v);
        Toggle("Battery", () => h.Battery, v => h.Battery = v);
        Toggle("Download", () => h.NetDown, v => h.NetDown = v);
        Toggle("Upload", () => h.NetUp, v => h.NetUp = v);
        Toggle("Uptime", () => h.Uptime, v => h.Uptime = v);
        Toggle("FPS", () => h.Fps, v => h.Fps = v);
        // A local function can be called above its declaration. Each checkbox reads its getter
        // only at build time. A click writes IsChecked == true, so a null three-state value counts
        // as false, then signals the "hud" change.
        void Toggle(string label, Func<bool> g, Action<bool> s)
        {
            var cb = new CheckBox { Content = label, IsChecked = g(), Margin = new Thickness(0, 8, 22, 0) };
            cb.Click += (_, _) => { s(cb.IsChecked == true); Ui.Changed("hud"); };
            metrics.Children.Add(cb);
        }

        // Shared by the HUD and FPS position combos, so both offer the same five choices.
        var pos = new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight", "Custom" };
        // Drag mode lives only in this local and starts off on every Build. It is sent to
        // HudModule only if that module has already been created.
        bool hudDrag = false;

        var metricsLabel = Ui.Text("Metrics (each can be enabled independently)", "TextBrush", "FontBase", null, true);
        metricsLabel.Margin = new Thickness(0, 10, 0, 0);

        var hudSection = Ui.Section("HUD settings", null,
            metricsLabel,
            metrics,
            Ui.Row("Position", null, Ui.Combo(pos, () => h.Position, v => h.Position = v, "hud")),
            Ui.Row("Place by dragging", "Makes the HUD clickable until you turn this off",
                Ui.Toggle(() => hudDrag, v => { hudDrag = v; if (MM.IsCreated("hud")) MM.Get<HudModule>("hud").SetDragMode(v); })),
            Ui.Row("Size", null, Ui.Slider(0.7, 2.0, 0.05, () => h.Scale, v => h.Scale = v, v => $"{v * 100:0}%", "hud")),
            Ui.Row("Layout", null, Ui.Combo(new[] { (false, "Vertical"), (true, "Horizontal") }, () => h.Horizontal, v => h.Horizontal = v, "hud")),
            Ui.Row("Font", null, Ui.Combo(new[] { "Cascadia Mono", "Consolas", "Segoe UI", "Bahnschrift" }, () => h.Font, v => h.Font = v, "hud")),
            Ui.Row("Text colour", null, Ui.ColorField(() => h.TextColor, v => h.TextColor = v, "hud")),
            Ui.Row("Background", null, Ui.ColorField(() => h.Background, v => h.Background = v, "hud")),
            Ui.Row("Opacity", null, Ui.Slider(0, 1, 0.05, () => h.Opacity, v => h.Opacity = v, v => $"{v * 100:0}%", "hud")),
            Ui.Row("Update frequency", "Doubles automatically in Gaming mode",
                Ui.Combo(new[] { (250, "4x / s"), (500, "2x / s"), (1000, "1 s"), (2000, "2 s"), (5000, "5 s") }, () => h.IntervalMs, v => h.IntervalMs = v, "hud")),
            Ui.Row("Show", null, Ui.Combo(new[] { ("Always", "Always visible"), ("GamesOnly", "Only during games"), ("DesktopOnly", "Only on the desktop (hide in games)") },
                () => h.Visibility, v => h.Visibility = v, "hud", 260)));

        // -------- FPS ----------
        var f = P.Fps;
        var fpsState = Ui.Text("", "TextBrush", "FontBase", null, true);
        var readings = new StackPanel();
        // Polls FpsModule rather than being notified. If "fps" is disabled, the text is
        // "Disabled." whatever the module holds. If it is enabled but not created, fm is null and
        // the text reads "Measurement: Stopped".
        void Refresh()
        {
            var fm = MM.IsCreated("fps") ? MM.Get<FpsModule>("fps") : null;
            fpsState.Text = !MM.IsEnabled("fps") ? "Disabled." : "Measurement: " + (fm?.State ?? "Stopped");
            readings.Children.Clear();
            // Shows at most the first six readings. A null module or null Readings falls back to
            // an empty list, so the loop simply adds nothing.
            foreach (var r in (fm?.Readings ?? new List<FpsReading>()).Take(6))
                readings.Children.Add(Ui.Text($"{r.App} (pid {r.Pid}):  {r.Fps:0.0} FPS   avg {r.AvgFps:0.0}   {r.FrameTimeMs:0.00} ms",
                    "TextDimBrush", "FontSmall", null, true));
            // The hint appears only when measuring is active yet no reading was listed, so a
            // stopped module shows an empty list with no message.
            if (readings.Children.Count == 0 && fm?.State == "Measuring")
                readings.Children.Add(Ui.Text("No application is presenting frames right now.", "TextFaintBrush", "FontSmall", null, true));
        }
        Refresh();
        // Ticks on the UI dispatcher, so Refresh can touch the panels directly. It keeps running
        // until Leave calls _unsub.
        var fpsTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        fpsTimer.Tick += (_, _) => Refresh();
        fpsTimer.Start();
        bool fpsDrag = false;

        var fpsSection = Ui.Section("FPS counter settings", null,
            fpsState, readings,
            Ui.Wrap(Ui.Btn("Start measurement (administrator approval)", () =>
            {
                // The first click only enables the module and returns. StartHelper runs on a later
                // click, once IsEnabled reports true.
                if (!MM.IsEnabled("fps")) { MM.SetEnabled("fps", true); Refresh(); return; }
                MM.Get<FpsModule>("fps").StartHelper();
                Refresh();
            }, "BtnAccent", "\uE7EF")),
            Ui.Row("Position", "Top-left by default", Ui.Combo(pos, () => f.Position, v => f.Position = v, "fps")),
            Ui.Row("Place by dragging", null, Ui.Toggle(() => fpsDrag, v => { fpsDrag = v; if (MM.IsCreated("fps")) MM.Get<FpsModule>("fps").SetDragMode(v); })),
            Ui.Row("Size", null, Ui.Slider(0.6, 2.5, 0.05, () => f.Size, v => f.Size = v, v => $"{v * 100:0}%", "fps")),
            Ui.Row("Colour", null, Ui.ColorField(() => f.Color, v => f.Color = v, "fps")),
            Ui.Row("Background", null, Ui.Toggle(() => f.Background, v => f.Background = v, "fps")),
            Ui.Row("Average FPS", "5-second rolling average", Ui.Toggle(() => f.ShowAverage, v => f.ShowAverage = v, "fps")),
            Ui.Row("Frame time", null, Ui.Toggle(() => f.ShowFrameTime, v => f.ShowFrameTime = v, "fps")),
            Ui.Row("Update rate", null, Ui.Combo(new[] { (250, "4x / s"), (500, "2x / s"), (1000, "1x / s") }, () => f.IntervalMs, v => f.IntervalMs = v, "fps")),
            Ui.Row("Only during detected games", null, Ui.Toggle(() => f.OnlyInGames, v => f.OnlyInGames = v, "fps")),
            Ui.Note("The FPS number comes from Intel PresentMon (bundled, MIT licence), which reads Windows' own present events. Nothing is injected into games and the monitor refresh rate is never shown as FPS. Windows only allows this tracing for administrators, so each session asks once through UAC. If you decline, the counter stays hidden and reports Unsupported.", Ui.Pill.Info));
        // Captures this Build's timer. A later Build replaces the action, so Leave stops only the
        // newest timer.
        _unsub = () => fpsTimer.Stop();

        // -------- Diagnostics ----------
        var procs = new StackPanel();
        var totals = Ui.Text("", "TextBrush", "FontBase", FontWeights.SemiBold, true);
        var sensors = new StackPanel();
        // _pm.Sample() runs inside the callback and its result is captured. The WPF panels are
        // then updated through procs.Dispatcher.BeginInvoke, because these elements may only be
        // changed on their dispatcher thread.
        _sub = SystemMonitor.Shared.Subscribe(SystemMonitor.CostMetrics, 1000, s =>
        {
            var list = _pm.Sample();
            procs.Dispatcher.BeginInvoke(() =>
            {
                procs.Children.Clear();
                foreach (var p in list)
                    procs.Children.Add(Ui.Row($"{p.Name}.exe  (pid {p.Pid})", null, Ui.Text(
                        double.IsNaN(p.WorkingSetMB) ? "access denied (elevated helper)" : $"{p.WorkingSetMB,6:0.0} MB working set   {p.PrivateMB,6:0.0} MB private   {p.CpuPercent,5:0.00}% CPU",
                        "TextDimBrush", "FontBase", null, false)));
                // A NaN working set marks a process whose figures could not be read. Such
                // processes are left out of the sums but still counted. For example, with three
                // processes and one NaN, the totals add two processes and say "across 3".
                var good = list.Where(p => !double.IsNaN(p.WorkingSetMB)).ToList();
                totals.Text = $"Total: {good.Sum(p => p.WorkingSetMB):0.0} MB working set, {good.Sum(p => p.PrivateMB):0.0} MB private, {good.Sum(p => p.CpuPercent):0.00}% CPU across {list.Count} client process(es)  ·  mode {MM.Mode}";
                // Only real sensors; anything not exposed is N/A, never invented
                sensors.Children.Clear();
                (string, string)[] rows =
                {
                    ("GPU", s.GpuName.Length > 0 ? s.GpuName : "N/A"),
                    ("GPU usage", Fmt(s.GpuPercent, "%", "0")),
                    ("VRAM", s.VramUsedGB is null ? "N/A" : $"{s.VramUsedGB:0.00} GB used of {Fmt(s.VramTotalGB, " GB", "0.0")}"),
                    ("GPU temperature", Fmt(s.GpuTempC, " °C", "0") + "  (source: " + s.GpuTempSource + ")"),
                    ("CPU temperature", Fmt(s.CpuTempC, " °C", "0.0") + "  (source: " + s.CpuTempSource + ")"),
                    ("Battery", s.BatteryPresent ? Fmt(s.BatteryPercent, "%", "0") : "No battery"),
                    ("Network", $"down {SystemMonitor.FormatRate(s.NetDownBps)}, up {SystemMonitor.FormatRate(s.NetUpBps)}"),
                    ("Uptime", $"{(int)s.Uptime.TotalDays}d {s.Uptime.Hours}h {s.Uptime.Minutes}m"),
                };
                // Each tuple becomes one label/value row. Uptime truncates TotalDays to an int, so
                // 1.6 days with 14h 24m shows "1d 14h 24m".
                foreach (var (k, v) in rows)
                    sensors.Children.Add(Ui.Row(k, null, Ui.Text(v, "TextDimBrush", "FontBase", null, false)));
            });
        });

        // The button calls App.TrimMemory and then shows a toast. The 1-second monitor callback
        // then refills totals and procs.
        var diag = Ui.Section("Diagnostics - client resource usage", "Measured live from Windows for every client-owned process (client, wallpaper host, recovery watchdog, FPS helper, PresentMon).",
            totals, procs,
            Ui.Wrap(Ui.Btn("Release unused memory now", () => { App.TrimMemory(); Toast("Garbage collection + working-set trim requested"); }, "BtnGhost", "\uE74D")));

        // No-sensor capability disclosure for this exact machine
        var capSection = Ui.Section("Sensors on this PC", "What this hardware actually exposes to a standard-user application. N/A means no supported sensor - values are never estimated.", sensors);

        // Each module header comes directly before its settings section, and the two diagnostic
        // sections come last.
        return Ui.Page(
            Ui.ModuleHeader("hud", "\uE9D9"), hudSection,
            Ui.ModuleHeader("fps", "\uE7EF"), fpsSection,
            diag, capSection);
    }

    /// <summary>
    /// Called when the page is left. It ends the monitor subscription so no further BeginInvoke
    /// updates are queued, then stops the FPS timer.
    /// </summary>
    public override void Leave()
    {
        _sub?.Dispose();
        _sub = null;
        _unsub?.Invoke();
    }

    // Formats a maybe-null metric, showing N/A instead of guessing a value.
    internal static string Fmt(double? v, string unit, string fmt = "0") =>
        v is null ? "N/A" : v.Value.ToString(fmt) + unit;
}

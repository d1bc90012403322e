/*
 * Drives a performance overlay from shared system snapshots. OnStart shows a HudWindow, subscribes
 * to SystemMonitor for just the metrics the config enables, and listens for game changes. Each
 * snapshot is marshalled to the window's dispatcher, cached in _last and rendered with the current
 * FPS reading. Config changes rerender from the cached snapshot, reposition, resubscribe and
 * recompute visibility.
 */
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;
using SyveRel.Modules.Gaming;

namespace SyveRel.Modules.Overlay;

/// <summary>Performance HUD: CPU, GPU, RAM, VRAM, temps, battery, network, uptime.</summary>
public sealed class HudModule : ClientModule
{
    private HudWindow? _win;
    private IDisposable? _sub;
    /// <summary>
    /// Cached so a config change can rerender at once instead of waiting for the next snapshot.
    /// </summary>
    private SystemSnapshot? _last;

    public override string Id => "hud";
    public override string Name => "Performance HUD";
    public override string Description => "A lightweight on-screen overlay with real CPU, GPU, RAM, VRAM, temperatures (where the hardware exposes them), battery, network and uptime. Click-through and never takes focus. Unavailable sensors show N/A.";
    public override string Category => "PERFORMANCE";
    public override string PerfImpact => "~3-8 MB RAM, <0.3% CPU at 1 s updates. GPU counters cost slightly more; the interval doubles in Gaming mode.";
    public override bool SuspendInGaming => P.Hud.Visibility != "GamesOnly"; // GamesOnly shows the HUD exactly while a game is active

    public override void ResetSettings()
    {
        P.Hud = new HudConfig();
        ConfigStore.Instance.Touch("hud");
        OnConfigChanged("hud");
    }

    /// <summary>
    /// Maps enabled rows to metric flags; either network direction requests the single Network
    /// flag.
    /// </summary>
    private MetricSet Needed()
    {
        var h = P.Hud; MetricSet m = MetricSet.None;
        if (h.Cpu) m |= MetricSet.Cpu;
        if (h.Ram) m |= MetricSet.Ram;
        if (h.Gpu) m |= MetricSet.Gpu;
        if (h.Vram) m |= MetricSet.Vram;
        if (h.CpuTemp) m |= MetricSet.CpuTemp;
        if (h.GpuTemp) m |= MetricSet.GpuTemp;
        if (h.Battery) m |= MetricSet.Battery;
        if (h.NetDown || h.NetUp) m |= MetricSet.Network;
        if (h.Uptime) m |= MetricSet.Uptime;
        return m;
    }

    protected override void OnStart()
    {
        _win = new HudWindow();
        _win.Moved += (x, y) => { P.Hud.Position = "Custom"; P.Hud.X = x; P.Hud.Y = y; ConfigStore.Instance.Touch("hud"); };
        // Rendering with no data before Show gives the window content and a size, so Place after
        // Show can compute corner positions.
        _win.Render(null, null, P.Hud);
        _win.Show();
        _win.Place(P.Hud.Position, P.Hud.X, P.Hud.Y);
        Subscribe();
        GameDetector.GameChanged += OnGame;
        UpdateVisibility();
    }

    private void Subscribe()
    {
        // Disposing the previous subscription first means calling Subscribe again replaces it
        // rather than stacking callbacks.
        _sub?.Dispose();
        // Cpu is always requested alongside the configured metrics.
        _sub = SystemMonitor.Shared.Subscribe(Needed() | MetricSet.Cpu, P.Hud.IntervalMs, s =>
        {
            // Snapshots may arrive off the UI thread; _win is rechecked inside because the window
            // may close before the queued call runs.
            _win?.Dispatcher.BeginInvoke(() => { _last = s; _win?.Render(s, FpsModule.Latest, P.Hud); });
        });
    }

    private void OnGame(string g) => ModuleManager.Instance.Dispatcher.BeginInvoke(UpdateVisibility);

    private void UpdateVisibility()
    {
        if (_win == null) return;
        bool gaming = ModuleManager.Instance.IsCreated("gaming") && ModuleManager.Instance.Get<GameDetector>("gaming").CurrentGame != null;
        // Example: GamesOnly with no current game hides the window; any unrecognised value shows
        // it always.
        bool show = P.Hud.Visibility switch
        {
            "GamesOnly" => gaming,
            "DesktopOnly" => !gaming,
            _ => true
        };
        _win.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
    }

    protected override void OnStop()
    {
        GameDetector.GameChanged -= OnGame;
        // The subscription is disposed before the window closes.
        _sub?.Dispose(); _sub = null;
        _win?.Close(); _win = null;
    }

    public override void OnConfigChanged(string section)
    {
        if (section != "hud" || _win == null) return;
        _win.Render(_last, FpsModule.Latest, P.Hud);
        _win.Place(P.Hud.Position, P.Hud.X, P.Hud.Y);
        // Resubscribing picks up changed metric toggles and IntervalMs.
        Subscribe();
        UpdateVisibility();
    }

    public void SetDragMode(bool on) => _win?.SetDragMode(on);
}

/*
 * Runs an FPS overlay fed by an elevated helper process. StartHelper creates a one-client inbound
 * named pipe, launches the helper through UAC with the pipe name, and hands the pipe to ReadHelper
 * on the thread pool. ReadHelper parses each JSON line into a per-process reading stored under
 * _gate. A DispatcherTimer and game changes call Render on the UI thread, which shows the
 * foreground process's reading. StopHelper cancels the reader, disposes the pipe and clears
 * readings; the reader's own exit routes back to StopHelper through the dispatcher.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Native;
using SyveRel.Modules.Gaming;

namespace SyveRel.Modules.Overlay;

/// <summary>
/// One record per JSON line from the helper; Pid keys the readings dictionary, so a newer line for
/// the same process replaces the older one, and Time drives the two-second freshness filter.
/// </summary>
public sealed record FpsReading(int Pid, string App, double Fps, double AvgFps, double FrameTimeMs, DateTime Time);

/// <summary>
/// FPS counter. Real frame rates come from CyvenixFps.exe, which runs PresentMon (ETW present
/// events need administrator rights, so the helper is started through UAC) and streams one JSON
/// reading per presenting process over a pipe this module hosts. Shown in a click-through overlay.
/// </summary>
public sealed class FpsModule : ClientModule
{
    /// <summary>
    /// Guards _readings, which the pipe-reading task writes and the UI thread reads through
    /// Readings.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<int, FpsReading> _readings = new();
    private NamedPipeServerStream? _pipe;
    private CancellationTokenSource? _cts;
    private OverlayWindow? _win;
    private Border? _box;
    private TextBlock? _text;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Static so other modules, such as the HUD, can read Latest without a module reference; set in
    /// OnStart and cleared in OnStop only if it still points at this instance.
    /// </summary>
    private static FpsModule? _current;

    public override string Id => "fps";
    public override string Name => "FPS counter";
    public override string Description => "Real frames per second, 5-second average and frame time of the game in front, measured by Intel PresentMon from Windows' own present events. Nothing is injected into games. Needs administrator approval once per session.";
    public override string Category => "PERFORMANCE";
    public override string PerfImpact => "Helper + PresentMon ~15-25 MB RAM, <1% CPU while measuring; the overlay costs almost nothing.";

    /// <summary>Stopped | Starting (waiting for administrator approval) | Measuring | Unsupported: reason.</summary>
    public string State { get; private set; } = "Stopped";

    /// <summary>Latest reading per process that presented in the last two seconds, fastest first.</summary>
    public IReadOnlyList<FpsReading> Readings
    {
        get
        {
            // Example: a reading stamped 1.5 s ago is kept and one 2.5 s ago is dropped; ToList
            // copies inside the lock so callers enumerate without holding it.
            var fresh = DateTime.UtcNow.AddSeconds(-2);
            lock (_gate) return _readings.Values.Where(r => r.Time.ToUniversalTime() >= fresh).OrderByDescending(r => r.Fps).ToList();
        }
    }

    /// <summary>The reading of the window in front (else the busiest one); null when nothing is measured.</summary>
    public static FpsReading? Latest
    {
        get
        {
            // With no running module this is an empty list, so Latest returns null.
            var readings = _current?.Readings ?? [];
            uint fg = User32.GetPid(User32.GetForegroundWindow());
            // The fallback is the first entry, which is the highest Fps because Readings sorts
            // descending.
            return readings.FirstOrDefault(r => r.Pid == fg) ?? readings.FirstOrDefault();
        }
    }

    public override void ResetSettings()
    {
        // Replaces the whole section with defaults, marks it dirty and reapplies it to the live
        // overlay.
        P.Fps = new FpsConfig();
        ConfigStore.Instance.Touch("fps");
        OnConfigChanged("fps");
    }

    protected override void OnStart()
    {
        // Set before the helper starts so Latest can serve readings as soon as they arrive.
        _current = this;
        _box = new Border { Padding = new Thickness(10, 4, 10, 4) };
        _text = new TextBlock { FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold };
        _box.Child = _text;
        _win = new OverlayWindow { Content = _box };
        // Dragging switches Position to Custom so later Place calls keep the dragged coordinates
        // instead of snapping back to a corner.
        _win.Moved += (x, y) => { P.Fps.Position = "Custom"; P.Fps.X = x; P.Fps.Y = y; ConfigStore.Instance.Touch("fps"); };
        _win.Show();
        // The interval here is taken as configured; the OnConfigChanged call below clamps it to at
        // least 100 ms.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(P.Fps.IntervalMs) };
        _timer.Tick += (_, _) => Render();
        _timer.Start();
        GameDetector.GameChanged += OnGame;
        // Applies colours, size and position and does a first Render before the helper is
        // launched.
        OnConfigChanged("fps");
        StartHelper();
    }

    protected override void OnStop()
    {
        GameDetector.GameChanged -= OnGame;
        StopHelper();
        _timer?.Stop(); _timer = null;
        _win?.Close(); _win = null;
        if (_current == this) _current = null;
    }

    public override void OnConfigChanged(string section)
    {
        // Ignores other sections and any call made before OnStart has built the window and text.
        if (section != "fps" || _win == null || _box == null || _text == null) return;
        var f = P.Fps;
        _text.Foreground = new SolidColorBrush(ThemeEngine.C(f.Color));
        _text.FontSize = 18 * f.Size;
        // The optional backing uses the theme background at 60% alpha.
        _box.Background = f.Background ? new SolidColorBrush(ThemeEngine.WithAlpha(ThemeEngine.C(P.Theme.Background), 0.6)) : Brushes.Transparent;
        _box.CornerRadius = (CornerRadius)Application.Current.Resources["Radius"];
        // Example: IntervalMs 50 becomes a 100 ms tick.
        if (_timer != null) _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(100, f.IntervalMs));
        Render();
        // Placed after Render so Place's layout pass measures the updated text size.
        _win.Place(f.Position, f.X, f.Y);
    }

    public void SetDragMode(bool on) => _win?.SetDragMode(on);

    /// <summary>
    /// GameChanged may be raised off the UI thread, so Render is queued on the dispatcher.
    /// </summary>
    private void OnGame(string? game) => ModuleManager.Instance.Dispatcher.BeginInvoke(Render);

    /// <summary>Shows the reading of the window in front; hidden while nothing is measured or, when set, outside detected games.</summary>
    private void Render()
    {
        if (_win == null || _text == null) return;
        var f = P.Fps;
        var r = Latest;
        // The gaming module is queried only when IsCreated reports it; otherwise inGame is false.
        bool inGame = ModuleManager.Instance.IsCreated("gaming") && ModuleManager.Instance.Get<GameDetector>("gaming").CurrentGame != null;
        bool show = State == "Measuring" && r != null && (!f.OnlyInGames || inGame);
        _win.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        if (!show) return;
        // Example: Fps 59.6, AvgFps 60.2, FrameTimeMs 16.78 with both options on gives "60 FPS
        // avg 60  16.8 ms".
        _text.Text = $"{r!.Fps:0} FPS" + (f.ShowAverage ? $"  avg {r.AvgFps:0}" : "") + (f.ShowFrameTime ? $"  {r.FrameTimeMs:0.0} ms" : "");
    }

    /// <summary>Starts CyvenixFps.exe with administrator approval and hosts its pipe; does nothing while it is already measuring.</summary>
    public void StartHelper()
    {
        // A non-null _cts means a helper is connected or awaited; StopHelper resets it so a later
        // call can start again.
        if (_cts != null) return;
        if (!File.Exists(Paths.FpsHelperExe) || !File.Exists(Paths.PresentMonExe))
        { SetState("Unsupported: CyvenixFps.exe or PresentMon is missing from the install folder"); return; }

        // Process id plus tick count gives every start a new pipe name, so a reader still closing
        // an old pipe cannot collide with the new one.
        var name = $"SyveRel.Fps.{Environment.ProcessId}.{Environment.TickCount64}";
        var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            SetState("Starting (waiting for administrator approval)");
            // UseShellExecute with the runas verb raises the UAC prompt; the returned Process is
            // disposed at once because the module tracks the helper only through the pipe.
            Process.Start(new ProcessStartInfo(Paths.FpsHelperExe, $"--pipe {name} --parent {Environment.ProcessId}")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })?.Dispose();
        }
        catch (Win32Exception ex)
        {
            // The helper never started, so the pipe is released and _cts stays null, leaving
            // StartHelper free to retry.
            pipe.Dispose();
            SetState(ex.NativeErrorCode == 1223 ? "Unsupported: administrator approval was declined" : "Unsupported: " + ex.Message);   // 1223 = ERROR_CANCELLED
            return;
        }
        // Stored only after the launch succeeded.
        _pipe = pipe;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Fire-and-forget; ReadHelper catches its own failures and reports them through State.
        _ = Task.Run(() => ReadHelper(pipe, ct), ct);
    }

    private async Task ReadHelper(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            // Waits up to 30 seconds for the user to approve UAC and the helper to connect; expiry
            // raises TimeoutException.
            await pipe.WaitForConnectionAsync(ct).WaitAsync(TimeSpan.FromSeconds(30), ct);
            SetState("Measuring");
            // leaveOpen keeps the pipe alive when the reader is disposed, since StopHelper owns
            // its disposal.
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, leaveOpen: true);
            // ReadLineAsync yields null once the helper closes its end, which ends the loop.
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // An ERR line sets an Unsupported state but reading continues; Render stays hidden
                // because State is no longer Measuring.
                if (line.StartsWith("ERR ")) { SetState("Unsupported: " + line[4..]); continue; }
                var r = ParseReading(line);
                // Malformed lines parse to null and are dropped.
                if (r != null) lock (_gate) _readings[r.Pid] = r;
            }
            // A clean end after measuring reverts to Stopped, while an Unsupported reason is kept.
            if (State == "Measuring") SetState("Stopped");
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { SetState("Unsupported: the FPS helper did not connect"); }
        catch (Exception ex) { SetState("Unsupported: " + ex.Message); }
        finally
        {
            // Runs on the pool thread, so StopHelper is queued on the dispatcher, and only if
            // _pipe is still this pipe, so an old reader cannot tear down a newer session.
            _ = ModuleManager.Instance.Dispatcher.BeginInvoke(() => { if (_pipe == pipe) StopHelper(); });
        }
    }

    private static FpsReading? ParseReading(string line)
    {
        // Only JsonException is turned into null; other exceptions reach ReadHelper's general
        // catch.
        try { return JsonSerializer.Deserialize<FpsReading>(line, JsonStore.Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>Closes the pipe: the helper (and its PresentMon) ends at its next write.</summary>
    private void StopHelper()
    {
        // Cancelling first makes ReadHelper leave through OperationCanceledException without
        // changing State; clearing _cts re-enables StartHelper.
        _cts?.Cancel(); _cts = null;
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        // Clearing makes Latest return null immediately, so overlays hide.
        lock (_gate) _readings.Clear();
        // An Unsupported reason is preserved so the user still sees why measuring failed.
        if (!State.StartsWith("Unsupported")) State = "Stopped";
    }

    private void SetState(string state)
    {
        State = state;
        // Unsupported states are also copied to LastError and logged; other states only update
        // State.
        if (state.StartsWith("Unsupported")) { LastError = state; Log.Warn("FPS: " + state); }
    }
}

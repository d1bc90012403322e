/*
 * Runs the video wallpaper in a separate helper process and keeps it in step with the "live"
 * config section. StartHost launches the helper on a fresh pipe and records it in a recovery
 * journal. A background task then connects, sends the full config once and reads status lines
 * until cancelled; StopHost undoes each of those steps. Config, mode, suspend/resume, SetVideo and
 * ClearMonitor all pass through OnConfigChanged or OnStart, which stop the host when no assignment
 * remains, start it when it is not alive, and otherwise push a new config over the pipe.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Ipc;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Wallpaper;

/// <summary>
/// Owns the <c>CyvenixWallpaper.exe</c> helper (GPU video wallpaper runtime): spawns it, streams
/// config/control over a named pipe and reads back its status. Missing binaries or an unsupported
/// desktop layout leave the module unavailable.
/// </summary>
public sealed class LiveWallpaperModule : ClientModule
{
    /// <summary>
    /// _host, _pipe, _journalId and _cts are set together by StartHost and cleared together by
    /// StopHost.
    /// </summary>
    private Process? _host;
    private NamedPipeClientStream? _pipe;
    private string? _journalId;
    private CancellationTokenSource? _cts;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private static DesktopHost.Target? _probe;

    public override string Id => "wallpaper.live";
    public override string Name => "Live wallpaper";
    public override string Description => "Animated MP4 / WebM / GIF desktop backgrounds behind your desktop icons, decoded on the GPU in a separate, killable helper process. Pauses automatically when covered, locked, on battery or while gaming.";
    public override string Category => "WALLPAPERS";
    public override string PerfImpact => "Helper process ~60-120 MB RAM, low CPU (GPU video decode). Fully stopped (0 MB) in Gaming / Ultra Lite mode.";

    /// <summary>Latest status the helper reported (null when not running).</summary>
    public LiveStatus? Status { get; private set; }

    /// <summary>Raised when <see cref="Status"/> changes, so the UI can refresh.</summary>
    public event Action? StatusChanged;

    public override Compat Compatibility
    {
        get
        {
            // The desktop probe runs once per process and is shared by all instances, so later
            // reads keep the first layout even if the desktop changes; the file check is repeated
            // on every read.
            _probe ??= DesktopHost.Probe(true);
            if (!File.Exists(Paths.WallpaperExe))
                return new Compat(CompatLevel.Unsupported, "CyvenixWallpaper.exe is missing from the install folder");
            return _probe.Layout switch
            {
                DesktopLayout.Windows11Child => new Compat(CompatLevel.Supported, "Windows 11 24H2+ desktop layer detected (behind desktop icons)"),
                DesktopLayout.Worker => new Compat(CompatLevel.Supported, "Classic WorkerW desktop layer detected (behind desktop icons)"),
                _ => new Compat(CompatLevel.Unsupported, _probe.Detail)
            };
        }
    }

    public override void ResetSettings()
    {
        P.Live = new LiveWallpaperConfig();
        ConfigStore.Instance.Touch("live");
        OnConfigChanged("live");
    }

    protected override void OnStart()
    {
        if (Compatibility.Level == CompatLevel.Unsupported)
            throw new InvalidOperationException(Compatibility.Detail);
        // With nothing assigned, the module counts as started but no helper exists until an
        // assignment arrives through OnConfigChanged.
        if (P.Live.Assignments.Count == 0)
        {
            // Nothing assigned yet: don't spawn a host that just paints nothing.
            Status = null;
            StatusChanged?.Invoke();
            return;
        }
        StartHost();
    }

    private void StartHost()
    {
        // Stopping first means a restart never leaves an earlier helper, pipe or reader task
        // alive.
        StopHost();
        // The journal entry is opened before the spawn and the pid is added once the process
        // exists.
        var journal = RecoveryJournal.Begin("livewallpaper", "host", JournalScope.RunOnce, new());
        _journalId = journal.Id;
        // Adding the tick count gives each launch its own pipe name, e.g. the base name plus
        // ".123456789", so a new helper never meets a pipe from an earlier one.
        var pipeName = LivePipe.Name(Environment.ProcessId) + "." + Environment.TickCount64;
        _host = Process.Start(new ProcessStartInfo(Paths.WallpaperExe, $"--pipe \"{pipeName}\" --parent {Environment.ProcessId}")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
        RecoveryJournal.MarkApplied(journal.Id, new() { ["pid"] = _host.Id.ToString() });

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // CurrentUserOnly limits the connection to a pipe created by the same user.
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        _pipe = pipe;
        // The task works on the local pipe, so StopHost clearing _pipe does not redirect this
        // loop.
        _ = Task.Run(async () =>
        {
            try
            {
                // Waits up to 8000 ms for the helper to open its end; a timeout lands in the
                // general catch and sets LastError.
                await pipe.ConnectAsync(8000, ct);
                // The first full config goes out only after connecting, because SendAsync drops
                // messages while the pipe is not connected.
                await SendAsync(new LiveMessage { Cmd = "config", Config = BuildConfig() });
                // leaveOpen keeps disposing the reader from closing the pipe; StopHost disposes
                // it.
                using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, leaveOpen: true);
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // Null means the helper closed its end; the loop ends and Status keeps its
                    // last value.
                    if (line == null) break;
                    // Lines that do not parse to a status are skipped.
                    var s = LivePipe.Parse<LiveStatus>(line);
                    if (s != null)
                    {
                        Status = s;
                        // Status is set on this background thread, but the event is raised through
                        // the dispatcher so handlers run on the UI thread.
                        ModuleManager.Instance.Dispatcher.BeginInvoke(() => StatusChanged?.Invoke());
                    }
                }
            }
            catch (OperationCanceledException) { /* normal shutdown */ }
            catch (Exception ex)
            {
                LastError = "Live wallpaper host: " + ex.Message;
                Log.Warn(LastError);
            }
        }, ct);
    }

    private async Task SendAsync(LiveMessage m)
    {
        var p = _pipe;
        // Messages sent before connecting or after StopHost are dropped silently; write errors are
        // logged, not thrown.
        if (p == null || !p.IsConnected) return;
        await _sendLock.WaitAsync();
        try { await LivePipe.WriteAsync(p, m); }
        catch (Exception ex) { Log.Warn("Live send: " + ex.Message); }
        finally { _sendLock.Release(); }
    }

    public LiveHostConfig BuildConfig()
    {
        var c = P.Live;
        var fps = c.FpsLimit;
        // Example: a limit of 0 becomes 24, 60 becomes 24, and 15 stays 15.
        if (Mode == PerfMode.Balanced) fps = fps == 0 ? 24 : Math.Min(fps, 24); // Balanced caps the frame rate at 24
        return new LiveHostConfig
        {
            Screens = ExpandScreens(c.Assignments),
            Brightness = c.Brightness,
            Contrast = c.Contrast,
            Saturation = c.Saturation,
            Blur = c.Blur,
            Speed = c.Speed,
            FpsLimit = fps,
            Fit = c.Fit,
            Mute = c.Mute,
            Volume = c.Volume,
            Loop = c.Loop,
            PauseWhenCovered = c.PauseWhenCovered,
            PauseOnBattery = c.PauseOnBattery
        };
    }

    private static List<LiveScreen> ExpandScreens(List<MonitorAssignment> list)
    {
        var mons = DesktopWallpaper.GetMonitors();
        var result = new List<LiveScreen>();
        foreach (var a in list)
        {
            // An assignment without a monitor id covers every monitor present now. The first
            // assignment to claim a monitor wins, e.g. [all → a.mp4, M2 → b.mp4] with M1 and M2
            // gives both a.mp4.
            IEnumerable<string> ids = !string.IsNullOrEmpty(a.MonitorId) ? new[] { a.MonitorId } : mons.Select(m => m.DevicePath);
            foreach (var id in ids)
                if (!result.Any(r => r.MonitorId == id)) result.Add(new LiveScreen { MonitorId = id, Path = a.Path });
        }
        return result;
    }

    public override void OnConfigChanged(string section)
    {
        if (section != "live") return;
        if (P.Live.Assignments.Count == 0)
        {
            StopHost();
            Status = null;
            StatusChanged?.Invoke();
            return;
        }
        // A missing or exited helper is restarted with a new pipe instead of being sent a config.
        if (_host == null || _host.HasExited)
        {
            StartHost();
            return;
        }
        // Fire-and-forget; SendAsync logs its own failures.
        _ = SendAsync(new LiveMessage { Cmd = "config", Config = BuildConfig() });
    }

    /// <summary>
    /// BuildConfig reads Mode, so a mode change resends the config with the new frame cap.
    /// </summary>
    public override void OnModeChanged(PerfMode mode) => OnConfigChanged("live");

    /// <summary>Assign a video to a monitor ("" = all monitors) and apply immediately.</summary>
    public void SetVideo(string path, string monitorId)
    {
        var monitors = DesktopWallpaper.GetMonitors();
        // An empty id expands to the monitors present now, so each gets its own assignment and
        // monitors added later are not covered.
        var targets = string.IsNullOrEmpty(monitorId) ? monitors.Select(m => m.DevicePath).ToList() : new List<string> { monitorId };
        foreach (var t in targets)
        {
            var a = P.Live.Assignments.FirstOrDefault(x => x.MonitorId == t);
            // An existing assignment for the monitor only gets its path replaced.
            if (a == null) P.Live.Assignments.Add(a = new MonitorAssignment { MonitorId = t });
            a.Path = path;
        }
        ConfigStore.Instance.Touch("live");
        // The change is saved either way; the helper hears of it only while the module runs.
        if (Running) OnConfigChanged("live");
    }

    /// <summary>Remove a per-monitor assignment (or all of them when <paramref name="monitorId"/> is empty) and stop if nothing is left.</summary>
    public void ClearMonitor(string monitorId)
    {
        // An empty id removes every assignment, including all-monitor ones.
        P.Live.Assignments.RemoveAll(a => string.IsNullOrEmpty(monitorId) || a.MonitorId == monitorId);
        ConfigStore.Instance.Touch("live");
        if (Running) OnConfigChanged("live");
    }

    protected override void OnStop() => StopHost();

    // Stop the helper on suspend and respawn it on resume.
    protected override void OnSuspend() => StopHost();
    /// <summary>
    /// Resume runs the full OnStart, so the compatibility and empty-assignment checks apply again.
    /// </summary>
    protected override void OnResume() => OnStart();

    private void StopHost()
    {
        // Cancelling first ends the reader task's wait before the pipe is disposed below.
        _cts?.Cancel();
        var host = _host;
        _host = null;
        if (host != null && !host.HasExited)
        {
            try
            {
                // Asks the helper to stop, waits up to 500 ms for the write, then 1500 ms for exit
                // before killing it.
                if (_pipe is { IsConnected: true })
                    LivePipe.WriteAsync(_pipe, new LiveMessage { Cmd = "stop" }).Wait(500);
            }
            catch { }
            if (!host.WaitForExit(1500))
            {
                try { host.Kill(); host.WaitForExit(1000); } catch { }
            }
        }
        host?.Dispose();
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        // A journal id exists only after StartHost, so the entry is closed and the desktop
        // repainted only when a helper was launched.
        if (_journalId != null)
        {
            RecoveryJournal.MarkRestored(_journalId, "live wallpaper stopped");
            _journalId = null;
            DesktopHost.Repaint();
        }
        Status = null;
        StatusChanged?.Invoke();
    }

    /// <summary>True while the helper process is alive.</summary>
    public bool HostRunning => _host != null && !_host.HasExited;
}

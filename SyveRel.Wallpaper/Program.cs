/*
 * Hosts live video or GIF wallpapers in borderless windows attached to the desktop layer, one per
 * configured monitor, and reports their status to a client over a named pipe. The main thread runs
 * a Win32 message loop, and configuration and commands are applied only there: the pipe thread, or
 * test mode, puts messages in Inbox and posts WM_APP_CMD. A background render thread takes a
 * snapshot of Screens under its lock, ticks each screen that is due, then sleeps on a waitable
 * timer or the Wake event. Pause state comes from session lock, display power, battery, client
 * commands and per-screen coverage by the foreground window.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using SyveRel.Core;
using SyveRel.Core.Ipc;
using SyveRel.Core.Media;
using SyveRel.Core.Native;
using static SyveRel.Core.Native.User32;

namespace SyveRel.Wallpaper
{
    /// <summary>
    /// Desktop wallpaper host. Video decode and D3D11/DXGI composition happen in here, as a
    /// separate process. Per-screen windows are attached to the desktop layer and are paused
    /// while a maximised or fullscreen window covers them.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Private message posted to the message window whenever Inbox has entries; the window
        /// procedure handles it by draining the queue on the main thread.
        /// </summary>
        private const uint WM_APP_CMD = 0x8001;
        private const uint WM_TIMER = 0x0113;
        private const uint WM_DISPLAYCHANGE = 0x007E;
        private const uint WM_WTSSESSION_CHANGE = 0x02B1;
        private const uint WM_POWERBROADCAST = 0x0218;
        private const uint WM_ERASEBKGND = 0x0014;
        private const uint WM_DESTROY = 0x0002;
        private const uint PBT_POWERSETTINGCHANGE = 0x8013;
        private const uint WM_QUIT = 0x0012;
        /// <summary>
        /// Power setting the message window registers for; a notification whose Data is 0 is
        /// treated as display off.
        /// </summary>
        private static readonly Guid ConsoleDisplayState = new("6fe69556-704a-47a0-8f24-c28d936fda47");

        private static Gpu _gpu = null!;
        private static nint _msgWnd;
        private static uint _mainThread;
        /// <summary>
        /// Changed only on the main thread, inside a lock, so the render thread can copy a
        /// consistent snapshot under the same lock.
        /// </summary>
        private static readonly List<Screen> Screens = new();
        private static LiveHostConfig _cfg = new();
        /// <summary>
        /// Filled by the pipe reader thread (or test mode) and drained only by ProcessInbox on the
        /// main thread.
        /// </summary>
        private static readonly ConcurrentQueue<LiveMessage> Inbox = new();
        /// <summary>
        /// Read by the render, pipe and timer threads; clearing it makes each of their loops end.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// Wakes the render thread early so it notices new screens, pause changes or shutdown
        /// without waiting out its timer.
        /// </summary>
        private static readonly AutoResetEvent Wake = new(false);
        /// <summary>
        /// Serialises thread-pool writes to the status pipe so two status lines never interleave.
        /// </summary>
        private static readonly object PipeWrite = new();

        /// <summary>
        /// Four global pause reasons; while any is set, the render loop skips every screen and
        /// ResumeSources does nothing.
        /// </summary>
        private static bool _locked;
        private static bool _displayOff;
        private static bool _onBatteryPause;
        private static bool _commandPause;
        private static DesktopHost.Target? _desktop;
        private static NamedPipeServerStream? _pipe;
        /// <summary>
        /// Delegates passed to native code are held in static fields so they stay reachable for as
        /// long as Windows may call them.
        /// </summary>
        private static WndProc? _wndProc;
        private static WinEventProc? _fgProc;
        private static nint _fgHook;
        private static ushort _screenClass;
        private static ushort _msgClass;

        [STAThread]
        private static int Main(string[] args)
        {
            // Test mode writes to standard output instead of a pipe.
            Log.Init("wallpaper");
            try
            {
                _mainThread = GetCurrentThreadId();
                _gpu = new Gpu();
                _desktop = DesktopHost.Probe(true);
                Log.Info($"Desktop layer: {_desktop.Detail}");

                CreateMessageWindow();

                // With --test, every monitor plays the given file for --seconds (default 6), after
                // which the status JSON is printed and the host exits.
                var testPath = Arg("--test", args);
                if (testPath != null)
                {
                    _cfg = new LiveHostConfig
                    {
                        FpsLimit = int.Parse(Arg("--fps", args) ?? "30"),
                        Fit = Arg("--fit", args) ?? "Fill",
                        Mute = true,
                        PauseWhenCovered = !args.Contains("--nocover"),
                        PauseOnBattery = false,
                        Blur = double.Parse(Arg("--blur", args) ?? "0", CultureInfo.InvariantCulture),
                    };
                    foreach (var m in DesktopWallpaper.GetMonitors())
                        _cfg.Screens.Add(new LiveScreen { MonitorId = m.DevicePath, Path = testPath });
                    int seconds = int.Parse(Arg("--seconds", args) ?? "6");
                    // The config goes through the same inbox path as a pipe message, so
                    // ApplyConfig still runs on the main thread once the loop starts.
                    Inbox.Enqueue(new LiveMessage { Cmd = "config", Config = _cfg });
                    PostMessageW(_msgWnd, WM_APP_CMD, nint.Zero, nint.Zero);
                    new Thread(() =>
                    {
                        Thread.Sleep(seconds * 1000);
                        Console.WriteLine(StatusJson());
                        _running = false;
                        PostMessageW(_msgWnd, WM_QUIT, nint.Zero, nint.Zero);
                    }) { IsBackground = true }.Start();
                }
                else
                {
                    // Without --pipe this throws; the catch below prints it as an error JSON and
                    // returns 1.
                    var pipe = Arg("--pipe", args) ?? throw new ArgumentException("--pipe required");
                    // A --parent value that does not parse as an integer is ignored, so no parent
                    // watch is set up.
                    if (int.TryParse(Arg("--parent", args), out var parentPid)) WatchParent(parentPid);
                    StartPipe(pipe);
                }

                var renderThread = new Thread(RenderLoop) { IsBackground = true, Name = "render", Priority = ThreadPriority.BelowNormal };
                renderThread.Start();

                _fgProc = (_, _, _, _, _, _, _) => { UpdateCoverage(); };
                // An out-of-context hook delivers its callbacks through this thread's message
                // loop, so coverage is recomputed on the main thread each time the foreground
                // window changes.
                _fgHook = User32.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, nint.Zero, _fgProc, 0, 0, WINEVENT_OUTOFCONTEXT);

                // Timer id 1 fires WM_TIMER every 2000 ms; it catches coverage and battery changes
                // that no event reported.
                SetTimer(_msgWnd, 1, 2000, nint.Zero); // safety-net reconciliation tick

                // GetMessageW returns 0 on WM_QUIT and -1 on error, so either one ends the loop.
                while (GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
                {
                    TranslateMessage(ref msg);
                    DispatchMessageW(ref msg);
                }

                _running = false;
                Wake.Set();
                // Waits at most 2 seconds for the render thread before cleanup disposes the
                // screens and GPU it uses.
                renderThread.Join(2000);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("Wallpaper host failed", ex);
                Console.WriteLine("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(ex.Message) + "}");
                return 1;
            }
            finally
            {
                if (_fgHook != nint.Zero) User32.UnhookWinEvent(_fgHook);
                foreach (var s in Screens)
                {
                    // Each window is hidden before it is destroyed; errors are swallowed so that
                    // one failing screen does not stop cleanup of the others.
                    try { User32.ShowWindow(s.Hwnd, User32.SW_HIDE); s.Dispose(); DestroyWindow(s.Hwnd); } catch { }
                }
                Screens.Clear();
                // Asks the desktop to repaint so the static wallpaper shows again where the live
                // windows were.
                DesktopHost.Repaint();
                _gpu?.Dispose();
            }
        }

        private static void RenderLoop()
        {
            // If creating the timer with the first flag value fails, the timer is created again
            // with no flags.
            var handle = CreateWaitableTimerExW(nint.Zero, null, 0x00000002, 0x1F0003);
            if (handle == nint.Zero) handle = CreateWaitableTimerExW(nint.Zero, null, 0x00000000, 0x1F0003);
            var waitHandles = new[] { handle, Wake.SafeWaitHandle.DangerousGetHandle() };
            var sw = Stopwatch.StartNew();
            double lastStatusT = 0;
            while (_running)
            {
                double now = sw.Elapsed.TotalSeconds;
                // The wait is capped at 0.5 s, even when no screen is due sooner.
                double next = now + 0.5;
                bool anyActive = false;
                Screen[] rendering;
                // Copied under the lock so that ApplyConfig can rebuild the list while this pass
                // runs.
                lock (Screens) rendering = Screens.ToArray();
                bool globallyPaused = _locked || _displayOff || _onBatteryPause || _commandPause;
                // A non-positive FpsLimit means an upper limit of 120 fps. With FpsLimit 30 the
                // budget is 1/30 ≈ 0.0333 s.
                double frameBudget = _cfg.FpsLimit > 0 ? 1.0 / _cfg.FpsLimit : 1.0 / 120.0;

                foreach (var s in rendering)
                {
                    if (globallyPaused || s.Paused) continue;
                    anyActive = true;
                    if (now >= s.NextDue)
                    {
                        try { s.Tick(now, _cfg); }
                        catch (Exception ex) { s.Status = "Error: " + ex.Message; s.Paused = true; Log.Warn("Render: " + ex.Message); }
                        // When the source reports its next frame time, the screen is scheduled
                        // then, but no sooner than 98% of a budget from now. Otherwise it moves on
                        // one budget from its last due time, but no sooner than half a budget from
                        // now. At 30 fps with NextDue 10.000 and now 10.050, that gives
                        // max(10.0333, 10.0667) = 10.0667.
                        s.NextDue = s.Source.NextFrameTime is double frameTime
                            ? Math.Max(frameTime, now + frameBudget * 0.98)
                            : Math.Max(s.NextDue + frameBudget, now + frameBudget * 0.5);
                    }
                    next = Math.Min(next, s.NextDue);
                }

                if (now - lastStatusT >= 1.0)
                {
                    // Presents counted since the last sample, divided by the seconds elapsed; 30
                    // presents over 1.0 s gives 30.0. The counter is then reset.
                    foreach (var s in rendering) { s.MeasuredFps = s.Presents / (now - lastStatusT); s.Presents = 0; }
                    lastStatusT = now;
                }

                // With nothing to render, the thread sleeps on Wake alone, re-checking at least
                // once a second.
                if (!anyActive) { WaitHandle.WaitAny(new WaitHandle[] { Wake }, 1000); continue; }
                // A negative due time is relative and counted in 100 ns units; 10 ms until the
                // next frame gives -100000. It is never shorter than 1000 units (0.1 ms).
                long dueFt = -(long)Math.Max(1000.0, (next - sw.Elapsed.TotalSeconds) * 10_000_000);
                SetWaitableTimerEx(handle, ref dueFt, 0, nint.Zero, nint.Zero, nint.Zero, 0);
                // Returns when the timer fires, when Wake is set, or after 1 s, whichever comes
                // first.
                WaitForMultipleObjects(2, waitHandles, false, 1000);
            }
            CloseHandle(handle);
        }

        private static void ProcessInbox()
        {
            // Drains every queued message. A status is sent after each one, including commands
            // this switch does not know.
            while (Inbox.TryDequeue(out var msg))
            {
                switch (msg.Cmd)
                {
                    // A "config" message without a Config object is ignored apart from the status
                    // reply.
                    case "config" when msg.Config is not null:
                        ApplyConfig(msg.Config);
                        break;
                    case "pause":
                        _commandPause = true;
                        PauseSources();
                        break;
                    case "resume":
                        _commandPause = false;
                        ResumeSources();
                        break;
                    case "stop":
                        // Posts WM_QUIT so the message loop ends, then stops the render and pipe
                        // loops.
                        PostMessageW(_msgWnd, WM_QUIT, nint.Zero, nint.Zero);
                        _running = false;
                        break;
                }
                SendStatus();
            }
            // Lets the render thread pick up pause changes or new screens at once.
            Wake.Set();
        }

        private static void ApplyConfig(LiveHostConfig cfg, bool force = false)
        {
            // Reuses the existing screens only when not forced, the counts are equal and every
            // configured entry matches a screen with the same monitor and a path that compares
            // equal ignoring case. Changing only Fit or FpsLimit therefore reuses them; changing
            // one monitor's file rebuilds all screens. The cast works because ApplyConfig adds
            // only TaggedScreen objects.
            bool canUpdateInPlace = !force && cfg.Screens.Count == Screens.Count &&
                cfg.Screens.All(c => Screens.Any(s => s.MonitorId == c.MonitorId && ((ISourcePath)s).Matches(c.Path)));
            // Stored before any early return, so the render loop and coverage code use the new
            // settings even if no screen gets created.
            _cfg = cfg;
            if (canUpdateInPlace)
            {
                foreach (var s in Screens) s.Source.Apply(cfg);
                return;
            }

            lock (Screens)
            {
                // Full rebuild: each window is hidden, its screen disposed and the window
                // destroyed, all under the lock so the render thread never sees a half-cleared
                // list.
                foreach (var s in Screens) { User32.ShowWindow(s.Hwnd, User32.SW_HIDE); s.Dispose(); DestroyWindow(s.Hwnd); }
                Screens.Clear();
            }
            // With no usable desktop layer the screens stay cleared and only a warning is logged.
            if (_desktop == null || _desktop.Layout == DesktopLayout.Unsupported)
            { Log.Warn("Live wallpaper unsupported: " + _desktop?.Detail); return; }
            var monitors = DesktopWallpaper.GetMonitors();
            foreach (var sc in cfg.Screens)
            {
                var mon = monitors.FirstOrDefault(m => m.DevicePath == sc.MonitorId);
                // Entries for monitors that are no longer present, or with an empty path, are
                // skipped silently.
                if (mon == null || string.IsNullOrEmpty(sc.Path)) continue;
                var (ok, kind, error) = MediaValidator.Check(sc.Path);
                if (!ok) { Log.Warn($"Live wallpaper rejected {sc.Path}: {error}"); continue; }

                var hwnd = CreateScreenWindow();
                if (!DesktopHost.Attach(hwnd, _desktop))
                { DestroyWindow(hwnd); Log.Warn("Desktop attach failed"); continue; }
                // Monitor rectangles are in screen coordinates; the window is positioned in the
                // coordinates of the desktop parent it was attached to.
                var rc = DesktopHost.ToParent(mon.Rect, _desktop.Parent);
                // Only the Windows11Child layout places the window in the z-order after the
                // target's InsertAfter window; other layouts keep their z-order through NOZORDER.
                User32.SetWindowPos(hwnd, _desktop.Layout == DesktopLayout.Windows11Child ? _desktop.InsertAfter : nint.Zero,
                    rc.Left, rc.Top, rc.Width, rc.Height,
                    SWP.NOACTIVATE | (_desktop.Layout == DesktopLayout.Windows11Child ? 0u : SWP.NOZORDER) | SWP.SHOWWINDOW);

                IFrameSource? source = null;
                try
                {
                    // GIF files get a GifSource; every other accepted kind is decoded as video.
                    source = kind == MediaKind.Gif ? new GifSource(_gpu, sc.Path, cfg) : (IFrameSource)new VideoSource(_gpu, sc.Path, cfg);
                    var screen = new TaggedScreen(_gpu, hwnd, sc.MonitorId, rc.Width, rc.Height, source, sc.Path)
                    { Status = "Playing" };
                    lock (Screens) Screens.Add(screen);
                }
                catch (Exception ex) { Log.Error("Creating live screen failed", ex); source?.Dispose(); DestroyWindow(hwnd); }
            }
            // Sets the initial covered or playing state of the new screens at once, before the 2 s
            // timer next fires.
            UpdateCoverage();
        }

        /// <summary>
        /// Lets ApplyConfig compare a screen's file path with a configured one without Screen
        /// itself holding the path.
        /// </summary>
        private interface ISourcePath { bool Matches(string p); }
        /// <summary>
        /// Screen that also remembers the file path it was built from, so a later config can tell
        /// whether the screen can be reused.
        /// </summary>
        private sealed class TaggedScreen : Screen, ISourcePath
        {
            private readonly string _path;
            public TaggedScreen(Gpu g, nint h, string id, int w, int hh, IFrameSource s, string path) : base(g, h, id, w, hh, s) { _path = path; }
            public bool Matches(string p) => string.Equals(p, _path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Errors from one source are ignored so that the other sources still get paused.
        /// </summary>
        private static void PauseSources() { foreach (var s in Screens) { try { s.Source.Pause(); } catch { } } }
        /// <summary>
        /// Does nothing while any global pause reason is set, and skips screens that are paused on
        /// their own (covered or errored).
        /// </summary>
        private static void ResumeSources() { if (_locked || _displayOff || _onBatteryPause || _commandPause) return; foreach (var s in Screens) if (!s.Paused) { try { s.Source.Resume(); } catch { } } }

        /// <summary>
        /// A screen is covered when the current foreground window spans that monitor, or is
        /// maximised on it. The shell itself (Progman/WorkerW/taskbar) and this process are never
        /// treated as covering anything.
        /// </summary>
        private static void UpdateCoverage()
        {
            // Exceptions are logged and swallowed, because this runs from the timer, the
            // foreground hook and ApplyConfig on the main thread.
            try
            {
                // With coverage pausing off, every screen is unpaused here, and the loop below
                // then runs over an empty list.
                if (!_cfg.PauseWhenCovered)
                {
                    foreach (var s in Screens) SetScreenPaused(s, false);
                }
                var fg = GetForegroundWindow();
                string cls = fg == 0 ? "" : GetClassName(fg);
                // An empty class name, which includes having no foreground window at all, counts
                // as shell, so the wallpaper keeps playing.
                bool shell = cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "";
                bool ours = shell || GetPid(fg) == Environment.ProcessId;
                var monitors = DesktopWallpaper.GetMonitors();
                foreach (var s in _cfg.PauseWhenCovered ? Screens : new List<Screen>())
                {
                    bool cover = false;
                    var mon = monitors.FirstOrDefault(m => m.DevicePath == s.MonitorId);
                    if (!ours && mon != null && IsWindowVisible(fg) && !IsIconic(fg))
                    {
                        var r = Dwm.FrameBounds(fg);
                        // Covering by bounds: the DWM frame contains the whole monitor. A
                        // fullscreen window at (1920,0)-(3840,1080) on a monitor with that rect
                        // gives true.
                        bool inset = r.Left <= mon.Rect.Left && r.Top <= mon.Rect.Top &&
                                     r.Right >= mon.Rect.Right && r.Bottom >= mon.Rect.Bottom;
                        var work = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                        var fgMonitor = MonitorFromWindow(fg, MONITOR_DEFAULTTONEAREST);
                        // Equal top-left corners identify the monitor nearest to the foreground
                        // window as this screen's monitor; a maximised window there covers it even
                        // though its frame stops at the taskbar.
                        bool sameWork = GetMonitorInfoW(fgMonitor, ref work) &&
                                        work.rcMonitor.Left == mon.Rect.Left && work.rcMonitor.Top == mon.Rect.Top;
                        cover = inset || (sameWork && IsZoomed(fg));
                    }
                    SetScreenPaused(s, cover);
                }
                Kernel32.SYSTEM_POWER_STATUS ps = default;
                if (Kernel32.GetSystemPowerStatus(ref ps))
                {
                    // ACLineStatus 0 means running without AC power; it counts only when
                    // PauseOnBattery is enabled.
                    bool onBattery = _cfg.PauseOnBattery && ps.ACLineStatus == 0;
                    // Acts only when the battery state changes, so the 2 s timer does not re-pause
                    // or re-send status on every tick.
                    if (onBattery != _onBatteryPause)
                    {
                        _onBatteryPause = onBattery;
                        if (onBattery) PauseSources(); else ResumeSources();
                        SendStatus();
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Coverage: " + ex.Message); }
            // Wakes the render thread so changed pause flags take effect without waiting for its
            // timer.
            Wake.Set();
        }

        private static void SetScreenPaused(Screen s, bool paused)
        {
            // Nothing happens when the state is unchanged, so repeated coverage checks do not
            // flood the client with status.
            if (s.Paused == paused || s.Status.StartsWith("Error")) return; // a screen paused by a render error stays paused
            s.Paused = paused;
            s.Status = paused ? "Paused (covered by a maximised/fullscreen window)" : "Playing";
            // Unpausing resumes the source only when no global pause reason is set; otherwise the
            // screen is marked as playing but its source stays paused until ResumeSources runs.
            try { if (paused) s.Source.Pause(); else if (!_commandPause && !_locked && !_displayOff && !_onBatteryPause) s.Source.Resume(); } catch { }
            SendStatus();
        }

        // ----- pipe ---------------------------------------------------------------

        private static void StartPipe(string name)
        {
            // One instance only, and only the current user may connect.
            _pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            new Thread(() =>
            {
                try
                {
                    // If no client connects within 15 s, the host shuts down.
                    if (!_pipe.WaitForConnectionAsync().Wait(15000)) { Log.Warn("Client never connected - exiting"); Quit(); return; }
                    // leaveOpen keeps the pipe open after the reader is disposed, because
                    // SendStatus writes to the same stream.
                    using var reader = new StreamReader(_pipe, System.Text.Encoding.UTF8, false, 4096, leaveOpen: true);
                    string? line;
                    // The protocol is one JSON message per line; lines that do not parse are
                    // skipped.
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        var msg = LivePipe.Parse<LiveMessage>(line);
                        if (msg == null) continue;
                        Inbox.Enqueue(msg);
                        // Wakes the main thread, which runs ProcessInbox for this message and any
                        // others queued so far.
                        PostMessageW(_msgWnd, WM_APP_CMD, nint.Zero, nint.Zero);
                    }
                }
                catch (Exception ex) { Log.Warn("Pipe: " + ex.Message); }
                Log.Info("Pipe closed - exiting");
                // Reached when the client disconnects or reading fails, so the host never outlives
                // its pipe client.
                Quit();
            }) { IsBackground = true, Name = "pipe" }.Start();
        }

        /// <summary>
        /// Can be called from any thread. It stops the background loops, wakes the render thread,
        /// and posts WM_QUIT both to the message window and to the main thread directly.
        /// </summary>
        private static void Quit()
        {
            _running = false;
            Wake.Set();
            PostMessageW(_msgWnd, WM_QUIT, nint.Zero, nint.Zero);
            PostThreadMessageW(_mainThread, WM_QUIT, nint.Zero, nint.Zero);
        }

        /// <summary>
        /// The global pause reason follows a fixed priority: locked, then display off, then
        /// battery, then client command. For each screen, a source error outranks Paused.
        /// </summary>
        private static string StatusJson()
        {
            var st = new LiveStatus
            {
                Layout = _desktop?.Layout.ToString() ?? "",
                Paused = _locked || _displayOff || _onBatteryPause || _commandPause,
                PauseReason = _locked ? "Session locked" : _displayOff ? "Display off" : _onBatteryPause ? "On battery" : _commandPause ? "Paused by client" : "",
            };
            lock (Screens)
                foreach (var s in Screens)
                    st.Screens.Add(new LiveScreenStatus
                    {
                        MonitorId = s.MonitorId,
                        State = s.Source.Error.Length > 0 ? "Error" : s.Paused ? "Paused" : "Playing",
                        Detail = s.Source.Error.Length > 0 ? s.Source.Error : s.Status,
                        PresentFps = Math.Round(s.MeasuredFps, 1),
                        VideoWidth = s.Source.Width,
                        VideoHeight = s.Source.Height,
                    });
            // Line breaks are removed so each status is exactly one line of the newline-delimited
            // pipe protocol.
            return System.Text.Json.JsonSerializer.Serialize(st, JsonStore.Options).Replace("\r", "").Replace("\n", "");
        }

        private static void SendStatus()
        {
            // The field is copied into a local so the queued write uses the same stream that was
            // checked.
            var pipe = _pipe;
            if (pipe == null || !pipe.IsConnected) return;
            // The JSON is built on the calling thread, so it reflects the state at call time, not
            // at write time.
            string json = StatusJson();
            // Non-blocking always: this is called from the message loop. A client that stops
            // reading its status pipe must never stall it, so writes are serialised and run on
            // the thread pool.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (PipeWrite)
                {
                    // Write failures, for example after the client disconnects, are ignored; the
                    // reader thread's exit handles shutdown.
                    try { byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json + "\n"); pipe.Write(bytes); pipe.Flush(); }
                    catch { }
                }
            });
        }

        private static void WatchParent(int pid)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                // A background thread blocks until the client process exits and then shuts the
                // host down.
                new Thread(() => { p.WaitForExit(); Log.Info("Client exited - live wallpaper host exiting"); Quit(); }) { IsBackground = true }.Start();
            }
            catch { Quit(); }
        }

        private static string? Arg(string name, string[] args)
        {
            int i = Array.IndexOf(args, name);
            // Returns the value after the flag, or null when the flag is absent or is the last
            // argument.
            if (i < 0 || i + 1 >= args.Length) return null;
            return args[i + 1];
        }

        // ----- window plumbing ----------------------------------------------------

        private delegate nint WndProc(nint h, uint m, nint w, nint l);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public int cbSize; public uint style; public nint lpfnWndProc; public int cbClsExtra, cbWndExtra;
            public nint hInstance, hIcon, hCursor, hbrBackground;
            public string? lpszMenuName, lpszClassName; public nint hIconSm;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; public uint priv; }
        private struct POWERBROADCAST_SETTING { public Guid PowerSetting; public uint DataLength; public uint Data; }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowExW(long ex, string cls, string name, int style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
        [DllImport("user32.dll")] private static extern bool DestroyWindow(nint h);
        [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);
        [DllImport("user32.dll")] private static extern int GetMessageW(out MSG m, nint h, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
        [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MSG m);
        [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint tid, uint m, nint w, nint l);
        [DllImport("user32.dll")] private static extern nint SetTimer(nint h, nint id, uint ms, nint proc);
        [DllImport("user32.dll")] private static extern nint RegisterPowerSettingNotification(nint h, ref Guid g, int flags);
        [DllImport("wtsapi32.dll")] private static extern bool WTSRegisterSessionNotification(nint h, int flags);
        [DllImport("gdi32.dll")] private static extern nint GetStockObject(int i);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWaitableTimerExW(nint attr, string? name, uint flags, uint access);
        [DllImport("kernel32.dll")] private static extern bool SetWaitableTimerEx(nint t, ref long due, int period, nint cb, nint arg, nint ctx, uint tolerable);
        [DllImport("kernel32.dll")] private static extern uint WaitForMultipleObjects(uint n, nint[] h, bool all, uint ms);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

        private static void CreateMessageWindow()
        {
            _wndProc = Proc;
            var wc = new WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = "DrabeTroHost",
            };
            _msgClass = RegisterClassExW(ref wc);
            // The screen class copies the message class, including the same window procedure, and
            // differs only in name and a black background brush.
            var screenWc = wc; screenWc.lpszClassName = "CyvenixLiveWallpaper"; screenWc.hbrBackground = GetStockObject(4); // BLACK_BRUSH
            _screenClass = RegisterClassExW(ref screenWc);

            // Zero-sized window created without WS_VISIBLE; it receives the app command, timer,
            // display, session and power messages.
            _msgWnd = CreateWindowExW(Exw.TOOLWINDOW, "DrabeTroHost", "DrabeTroHost", 0, 0, 0, 0, 0, nint.Zero, nint.Zero, wc.hInstance, nint.Zero);
            WTSRegisterSessionNotification(_msgWnd, 0);
            var up = ConsoleDisplayState;
            // The GUID is passed by ref, so a local copy of the static readonly field is used.
            RegisterPowerSettingNotification(_msgWnd, ref up, 0);
        }

        private static nint CreateScreenWindow()
        {
            // Created at 16x16; ApplyConfig resizes and shows it over its monitor once it is
            // attached to the desktop.
            return CreateWindowExW(Exw.TOOLWINDOW | Exw.NOACTIVATE,
                "CyvenixLiveWallpaper", "CYVENIX live wallpaper", unchecked((int)WS.POPUP), 0, 0, 16, 16,
                nint.Zero, nint.Zero, GetModuleHandleW(null), nint.Zero);
        }

        private static nint Proc(nint h, uint m, nint w, nint l)
        {
            switch (m)
            {
                // Returning nonzero reports the background as already erased, so Windows does not
                // paint it.
                case WM_ERASEBKGND: return new nint(1);
                case WM_APP_CMD: ProcessInbox(); return nint.Zero;
                // Every 2 s coverage is checked again, and a status is pushed only when some
                // screen has a measured frame rate or is paused.
                case WM_TIMER: UpdateCoverage(); if (Screens.Count > 0 && Screens.Any(s => s.MeasuredFps > 0 || s.Paused)) SendStatus(); return 0;
                case WM_DISPLAYCHANGE:
                    // Monitor layout changed: the desktop target is probed again and every screen
                    // is rebuilt, because monitor rectangles may have moved.
                    _desktop = DesktopHost.Probe(true);
                    ApplyConfig(_cfg, force: true);
                    return nint.Zero;
                case WM_WTSSESSION_CHANGE:
                    // Lock pauses every source; unlock resumes them only without a client pause,
                    // and ResumeSources still checks display and battery.
                    if (w.ToInt32() == WTS.SESSION_LOCK) { _locked = true; PauseSources(); }
                    else if (w.ToInt32() == WTS.SESSION_UNLOCK) { _locked = false; if (!_commandPause) ResumeSources(); }
                    SendStatus(); Wake.Set(); return 0;
                case WM_POWERBROADCAST:
                    if (w.ToInt32() == (int)PBT_POWERSETTINGCHANGE)
                    {
                        var ps = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(l);
                        if (ps.PowerSetting == ConsoleDisplayState)
                        {
                            // Data 0 means the display turned off; any other value clears the flag
                            // and may resume playback.
                            _displayOff = ps.Data == 0;
                            if (_displayOff) PauseSources(); else if (!_commandPause && !_locked) ResumeSources();
                            SendStatus(); Wake.Set();
                        }
                        // Power-setting notifications are answered with 1; other power messages go
                        // to DefWindowProcW.
                        return new nint(1);
                    }
                    break;
            }
            return DefWindowProcW(h, m, w, l);
        }
    }
}

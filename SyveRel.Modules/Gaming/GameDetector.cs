using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Gaming;

/// <summary>
/// Detects a game coming to the foreground (own list, game library folders, or a borderless /
/// exclusive fullscreen window covering a whole monitor) and puts the client into its
/// lightweight game mode, then restores the normal mode when the game exits (watched through
/// its process handle, no polling).
/// </summary>
public sealed class GameDetector : ClientModule
{
    // ---- picking a game without typing its process name ----
    /// <summary>Substrings that mark a folder as holding installed games.</summary>
    public static readonly string[] LibraryMarkers =
    [
        "\\steamapps\\common\\", "\\Epic Games\\", "\\GOG Galaxy\\Games\\", "\\XboxGames\\",
        "\\Riot Games\\", "\\Ubisoft Game Launcher\\games\\", "\\EA Games\\", "\\Battle.net\\",
        "\\Origin Games\\", "\\Rockstar Games\\", "\\WindowsApps\\Microsoft.Minecraft",
        "\\Program Files\\ModifiableWindowsApps\\"
    ];

    /// <summary>
    /// False when the path is empty or library-folder detection is off. Markers are
    /// case-insensitive substrings of the full path.
    /// </summary>
    public static bool InGameLibrary(string? path)
        => !string.IsNullOrEmpty(path) && ConfigStore.Instance.Profile.Gaming.DetectLibraryFolders &&
           LibraryMarkers.Any(m => path.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Raised with the process name when a game is detected, and with null when it ends.
    /// </summary>
    public static event Action<string?>? GameChanged;

    // ---- module identity ----
    public override string Id => "gaming";
    public override string Name => "Smart Gaming Mode";
    public override string Description =>
        "Detects games (your list, game library folders, fullscreen/borderless) and " +
        "automatically lowers the client's own resource use: live wallpaper and visual modules " +
        "stop, polling slows down. Everything returns when the game closes.";
    public override string Category => "GAMING";
    public override string PerfImpact => "Negligible: one foreground-window event hook plus a check every 3 s.";
    public override bool SuspendInGaming => false;        // this is the mode itself
    public override bool SuspendInUltraLite => false;

    public override void ResetSettings()
    {
        // Only the game list survives a reset; every other gaming setting returns to its default.
        var list = P.Gaming.Games; // keep the game list; reset behaviour
        P.Gaming = new GamingConfig { Games = list };
        ConfigStore.Instance.Touch("gaming");
        // Re-evaluates immediately, so the reset defaults apply without waiting for the next focus
        // change.
        Evaluate();
    }

    private User32.WinEventProc? _proc;
    private nint _hook;
    private DispatcherTimer? _timer;
    private Process? _gameProcess;

    /// <summary>The detected game right now (process name), or null.</summary>
    public string? CurrentGame { get; private set; }
    /// <summary>Why the last evaluation decided what it decided — turns a silent (mis)detection
    /// into a readable answer so "it says no game" is never a mystery.</summary>
    public string LastDecision { get; private set; } = "No game detected";

    protected override void OnStart()
    {
        // The delegate is kept in a field so it stays alive for as long as the native hook can
        // call it.
        _proc = (_, _, _, _, _, _, _) => Evaluate();
        _hook = User32.SetWinEventHook(User32.EVENT_SYSTEM_FOREGROUND, User32.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _proc, 0, 0, User32.WINEVENT_OUTOFCONTEXT | User32.WINEVENT_SKIPOWNPROCESS);

        // Fullscreen/Direct3D-exclusive games don't always fire focus events after launch.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
        // The 3 s tick is a fallback for games that take the screen without raising a foreground
        // event.
        _timer.Tick += (_, _) => Evaluate();
        _timer.Start();
        Evaluate();
    }

    protected override void OnStop()
    {
        // The hook is removed first, so no Evaluate runs during teardown. EndGame then runs before
        // the normal mode is applied.
        if (_hook != nint.Zero) User32.UnhookWinEvent(_hook);
        _hook = nint.Zero; _proc = null;
        _timer?.Stop(); _timer = null;
        EndGame("Smart Gaming Mode disabled");
        ApplyNormal("Smart Gaming Mode disabled");
    }

    public override void OnConfigChanged(string section)
    {
        if (section == "gaming") Evaluate();
    }

    private void ApplyNormal(string reason)
        => ModuleManager.Instance.SetMode(Parse(ConfigStore.Instance.Profile.Gaming.NormalMode), reason);

    /// <summary>
    /// Unknown or empty names fall back to Full.
    /// </summary>
    public static PerfMode Parse(string s) =>
        Enum.TryParse<PerfMode>(s, ignoreCase: true, out var m) ? m : PerfMode.Full;

    public void Evaluate()
    {
        var g = P.Gaming;
        // ForceGame sets the mode but keeps any watched game process and its exit handler.
        if (g.Override == "ForceGame") { ModuleManager.Instance.SetMode(Parse(g.GameMode), "Manual override: game mode"); LastDecision = "Forced on"; return; }
        if (g.Override == "ForceNormal") { EndGame("override"); ApplyNormal("Manual override: normal mode"); LastDecision = "Forced off"; return; }

        // While a game is watched, nothing is re-evaluated; only its exit, or ForceNormal, clears
        // it.
        if (_gameProcess is not null) return; // already in our game
        if (!g.AutoDetect) { ApplyNormal("Automatic detection off"); LastDecision = "Automatic detection is off"; return; }

        nint fg = User32.GetForegroundWindow();
        // With no foreground window, the current mode is kept as it is.
        if (fg == nint.Zero) return;
        uint pid = User32.GetPid(fg);
        // The client's own windows leave the mode untouched instead of ending game mode.
        if (pid == (uint)Environment.ProcessId) return; // our own windows never count

        string? path = Kernel32.ProcessPath(pid);
        string name = Path.GetFileNameWithoutExtension(path ?? "");

        var (isGame, why) = Classify(fg, path, name, g);
        if (isGame) StartGame(pid, name, why);
        else
        {
            LastDecision = why;
            // foreground isn't a game anymore and none is tracked (or the game-mode override was lifted) -> normal
            if (ModuleManager.Instance.ModeReason.StartsWith("Game") || ModuleManager.Instance.ModeReason == "Manual override: game mode") ApplyNormal("No game running");
        }
    }

    /// <summary>Decides whether the given foreground window is a game, with a human-readable
    /// reason. Ordered cheapest/most-reliable first.</summary>
    public static (bool game, string why) Classify(nint fg, string? path, string name, GamingConfig g)
    {
        // Exclusions are checked before the game list, so a name on both lists is not a game.
        if (string.IsNullOrEmpty(name)) return (false, "Foreground process not readable");
        if (g.Exclusions.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            return (false, $"{name}: on the exclusion list");
        if (g.Games.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            return (true, $"{name}: on your game list");
        if (InGameLibrary(path)) return (true, $"{name}: installed in a game library folder");

        if (g.DetectFullscreen)
        {
            // Windows' own source of truth: the Shell's notification state (3 = Direct3D full screen).
            if (Shell32.NotificationState() == 3)
                return (true, $"{name}: Windows reports a Direct3D full-screen app");

            string cls = User32.GetClassName(fg);
            // Desktop and taskbar windows can span the monitor but never count as games.
            if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd") return (false, "Desktop");

            var bounds = Dwm.FrameBounds(fg);
            var mon = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // The window must cover the nearest monitor completely; overhanging edges still count.
            if (User32.GetMonitorInfoW(User32.MonitorFromWindow(fg, User32.MONITOR_DEFAULTTONEAREST), ref mon)
                && bounds.Left <= mon.rcMonitor.Left && bounds.Top <= mon.rcMonitor.Top
                && bounds.Right >= mon.rcMonitor.Right && bounds.Bottom >= mon.rcMonitor.Bottom)
            {
                long style = User32.GetStyle(fg);
                // Both WS_CAPTION bits must be set for a window to count as bordered. A window
                // that fills the monitor and has a caption is not a game.
                bool bordered = (style & User32.WS_CAPTION) == User32.WS_CAPTION;
                if (!bordered) return (true, $"{name}: borderless/fullscreen window covering the monitor");
            }
        }
        return (false, $"{name}: not a game");
    }

    private void StartGame(uint pid, string name, string why)
    {
        try
        {
            var process = Process.GetProcessById((int)pid);
            // Without EnableRaisingEvents, Exited is never raised.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
                ModuleManager.Instance.Dispatcher.BeginInvoke(() =>
                {
                    EndGame($"{name} closed");
                    ApplyNormal($"Game closed: {name}");
                    Evaluate(); // another game may already be in front
                });
            _gameProcess = process;
        }
        catch (Exception ex) { Log.Warn($"Cannot watch game process: {ex.Message}"); return; }

        CurrentGame = name; LastDecision = why; Log.Info($"Game detected: {why}");
        ModuleManager.Instance.SetMode(Parse(P.Gaming.GameMode), "Game detected: " + name);
        GameChanged?.Invoke(name);
    }

    /// <summary>PID of the game being watched, or null when none.</summary>
    public int? GamePid
    {
        // HasExited can throw for an inaccessible process; the getter then reports null.
        get { try { return _gameProcess is { HasExited: false } ? _gameProcess.Id : null; } catch { return null; } }
    }

    private void EndGame(string reason)
    {
        // Does nothing when no game is tracked, so GameChanged(null) only follows a tracked game.
        if (_gameProcess is null) return;
        try { _gameProcess.Dispose(); } catch { }
        _gameProcess = null;
        CurrentGame = null;
        LastDecision = reason;
        GameChanged?.Invoke(null);
    }
}

/*
 * Starts and runs the WPF client. OnStartup follows a fixed order: log, test modes, config, render
 * mode, styles and theme, module registration, self-test, crash check and session restore,
 * emergency marker and safe mode, watchdog, saved mode, enabled modules, tray, hotkeys, then the
 * window or the intro. Global hotkeys arrive as WM_HOTKEY on a hidden HwndSource, except a lone
 * Right Shift, which a low-level keyboard hook detects. ExitClient is the one path that calls
 * Shutdown, after stopping modules, restoring session changes, saving and ending the session.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;
using SyveRel.Core.Native;
using SyveRel.Core.Recovery;
using SyveRel.Modules;
using SyveRel.Modules.Experience;
using SyveRel.Modules.Gaming;
using SyveRel.Modules.Input;
using SyveRel.Modules.Overlay;
using SyveRel.Modules.Shell;
using SyveRel.Modules.SystemControl;
using SyveRel.Modules.Wallpaper;
using SyveRel.Services;

namespace SyveRel;

internal static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) => new App(args).Run();
}

/// <summary>
/// The client: settings, theme, session and crash check, watchdog, modules, tray, global hotkeys and
/// the main window. Closing the window leaves the client in the tray; <see cref="ExitClient"/> ends it.
/// Command-line modes: --selftest &lt;out.json&gt; [--only a,b], --testwindow, --crashtest, and the
/// start-with-Windows argument, which keeps the client in the tray and plays the intro.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// Ids passed to RegisterHotKey and compared with wParam in HotkeyHook.
    /// </summary>
    private const int MenuHotkeyId = 1, EmergencyHotkeyId = 2;
    private const int WH_KEYBOARD_LL = 13, VK_RSHIFT = 0xA1, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;

    private delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookExW(int id, LowLevelKeyboardProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    private readonly string[] _args;
    private HwndSource? _hotkeyWindow;
    /// <summary>
    /// The delegate is held in a field so the garbage collector does not reclaim it while the
    /// native hook still calls it.
    /// </summary>
    private LowLevelKeyboardProc? _keyboardProc;
    private nint _keyboardHook;
    /// <summary>
    /// _rightShiftDown ignores auto-repeat key-downs; _rightShiftAlone is cleared by any other key
    /// pressed while Right Shift is held.
    /// </summary>
    private bool _rightShiftDown, _rightShiftAlone;

    public static App I { get; private set; } = null!;
    public MainWindow? Main { get; private set; }
    public Tray? Tray { get; private set; }
    public AudioControl Audio { get; } = new();
    public bool EmergencyLastTime { get; private set; }
    public bool CrashedLastTime { get; private set; }
    /// <summary>Why a global hotkey could not be registered, or null.</summary>
    public string? HotkeyError { get; private set; }

    public App(string[] args)
    {
        I = this;
        _args = args;
        // Closing the last window does not end the process; only ExitClient's Shutdown does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Init("client");
        // The test modes return before config, theme and modules are touched.
        if (_args.Contains("--testwindow")) { SelfTest.TestWindow(); return; }
        if (_args.Contains("--crashtest")) { SelfTest.CrashTest(); return; }

        var store = ConfigStore.Instance;
        // Set before any window is created, so the whole process renders in software.
        if (store.Settings.LightweightRendering) RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/SyveRel;component/Styles.xaml") });
        ThemeEngine.Apply();
        RegisterModules();
        // The self-test runs with modules registered but no session begun. Its task is discarded
        // and startup goes no further.
        if (_args.Contains("--selftest")) { _ = SelfTest.RunAsync(_args); return; }

        CrashedLastTime = SessionTracker.BeginSession();
        if (CrashedLastTime)
        {
            Log.Warn("The previous session ended unexpectedly - restoring its session changes");
            // Session changes are restored before any module starts again.
            RecoveryEngine.Restore(RestoreScope.SessionOnly);
        }
        EmergencyLastTime = File.Exists(Paths.EmergencyMarker);
        // Deleting the marker makes it count for this start only.
        if (EmergencyLastTime) File.Delete(Paths.EmergencyMarker);
        ModuleManager.Instance.SafeMode = CrashedLastTime || EmergencyLastTime;
        // The watcher gets this process's id. Disposing the returned Process object releases only
        // the handle, not the started process; if the executable is missing, no watcher runs.
        if (File.Exists(Paths.RecoveryExe))
            Process.Start(new ProcessStartInfo(Paths.RecoveryExe, $"--watch {Environment.ProcessId}") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();

        // The saved mode is set before StartEnabled, so modules start with it in effect.
        ModuleManager.Instance.SetMode(GameDetector.Parse(store.Profile.Gaming.NormalMode), "Saved mode");
        ModuleManager.Instance.StartEnabled();
        Tray = new Tray();
        RegisterGlobalHotkeys();
        // With the autostart argument the window stays hidden, and the intro plays only if its
        // module is enabled and safe mode is off.
        if (!_args.Contains(StartupManager.AutostartArg)) ShowMain();
        else if (ModuleManager.Instance.IsEnabled(ModuleIds.Intro) && !ModuleManager.Instance.SafeMode) IntroModule.Show(false);
    }

    /// <summary>Signing out or shutting Windows down ends the client as a clean exit, not a crash.</summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        ExitClient();
    }

    private void RegisterModules()
    {
        var mm = ModuleManager.Instance;
        // The manager receives the UI dispatcher before any factory is registered.
        mm.Dispatcher = Dispatcher;
        // Each module is registered with a factory, not an instance; ModuleManager creates the
        // modules later.
        mm.Register(ModuleIds.StaticWallpaper, () => new StaticWallpaperModule());
        mm.Register(ModuleIds.LiveWallpaper, () => new LiveWallpaperModule());
        mm.Register(ModuleIds.Taskbar, () => new TaskbarModule());
        mm.Register(ModuleIds.Windows, () => new WindowStylerModule());
        mm.Register(ModuleIds.Hud, () => new HudModule());
        mm.Register(ModuleIds.Fps, () => new FpsModule());
        mm.Register(ModuleIds.Gaming, () => new GameDetector());
        mm.Register(ModuleIds.Intro, () => new IntroModule());
        mm.Register(ModuleIds.SystemAppearance, () => new SystemAppearanceModule());
        mm.Register(ModuleIds.Keybinds, () => new KeybindModule(Audio));
    }

    public void ShowMain()
    {
        if (Main == null)
        {
            Main = new MainWindow();
            // Main is cleared on close so the next ShowMain builds a new window; memory is trimmed
            // if the setting asks for it.
            Main.Closed += (_, _) =>
            {
                Main = null;
                if (ConfigStore.Instance.Settings.ReduceMemoryWhenHidden) TrimMemory();
            };
        }
        Main.Show();
        // Show alone does not bring back a minimized window.
        if (Main.WindowState == WindowState.Minimized) Main.WindowState = WindowState.Normal;
        Main.Activate();
    }

    /// <summary>Stops the modules, restores the session's changes, saves and ends the session cleanly.
    /// The static wallpaper and the Windows colour mode stay as they are: they last until disabled or a full restore.</summary>
    public void ExitClient()
    {
        // A ToList snapshot of the created modules is iterated while each one is stopped.
        foreach (var m in ModuleManager.Instance.Created.ToList())
            if (m.Id is not (ModuleIds.StaticWallpaper or ModuleIds.SystemAppearance)) m.Stop();
        // Modules are stopped before the session restore, and the session is ended only after
        // settings are saved.
        RecoveryEngine.Restore(RestoreScope.SessionOnly);
        ConfigStore.Instance.SaveNow();
        SessionTracker.EndSession();
        Tray?.Dispose();
        RemoveKeyboardHook();
        _hotkeyWindow?.Dispose();
        Shutdown();
    }

    /// <summary>Full garbage collection, then the working set handed back to Windows.</summary>
    public static void TrimMemory()
    {
        // A blocking, compacting collection of every generation followed by waiting for finalizers
        // shrinks the managed heap first; passing -1 for both sizes then asks Windows to trim the
        // working set.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        using var me = Process.GetCurrentProcess();
        SetProcessWorkingSetSize(me.Handle, -1, -1);
    }

    // ---------------------------------------------------------------- hotkeys

    /// <summary>(Re-)registers the menu and Emergency Stop hotkeys; a conflict is reported in <see cref="HotkeyError"/>.</summary>
    public void RegisterGlobalHotkeys()
    {
        var s = ConfigStore.Instance.Settings;
        if (_hotkeyWindow == null)
        {
            // A zero-size hidden window is created once and reused as the target for WM_HOTKEY
            // messages.
            _hotkeyWindow = new HwndSource(new HwndSourceParameters("SyveRelHotkeys") { Width = 0, Height = 0, WindowStyle = 0 });
            _hotkeyWindow.AddHook(HotkeyHook);
        }
        nint h = _hotkeyWindow.Handle;
        // Both ids and the keyboard hook are cleared first, so a repeated call re-registers from
        // scratch instead of colliding with its own earlier registrations.
        User32.UnregisterHotKey(h, MenuHotkeyId);
        User32.UnregisterHotKey(h, EmergencyHotkeyId);
        RemoveKeyboardHook();

        var errors = new List<string>();
        var menu = s.MenuHotkey;
        // Only Right Shift with no modifier uses the hook; every other enabled combination goes
        // through RegisterHotkey.
        if (menu is { Enabled: true, Key: "RightShift", Ctrl: false, Alt: false, Win: false })
        {
            // Right Shift on its own is a modifier, which RegisterHotKey cannot take: a keyboard hook sees it.
            _keyboardProc = KeyboardProc;
            // Thread 0 with this module's handle installs a system-wide low-level hook; on
            // failure, the Win32 error code goes into the message.
            _keyboardHook = SetWindowsHookExW(WH_KEYBOARD_LL, _keyboardProc, GetModuleHandleW(null), 0);
            if (_keyboardHook == 0) errors.Add("Right Shift could not be watched (error " + Marshal.GetLastWin32Error() + ")");
        }
        else if (menu.Enabled && !KeybindModule.RegisterHotkey(h, MenuHotkeyId, menu))
            errors.Add($"the menu hotkey {menu.Display()} is already used by another application");
        // The Emergency Stop hotkey is registered whatever happened with the menu key.
        if (s.EmergencyHotkey.Enabled && !KeybindModule.RegisterHotkey(h, EmergencyHotkeyId, s.EmergencyHotkey))
            errors.Add($"the Emergency Stop hotkey {s.EmergencyHotkey.Display()} is already used by another application");
        HotkeyError = errors.Count > 0 ? string.Join("; ", errors) : null;
        if (HotkeyError != null) Log.Warn("Hotkeys: " + HotkeyError);
    }

    private nint HotkeyHook(nint h, int msg, nint w, nint l, ref bool handled)
    {
        // Every message returns 0, and handled is set only for this client's two hotkey ids.
        if (msg != User32.WM_HOTKEY) return 0;
        if (w == MenuHotkeyId) { OnMenuKey(); handled = true; }
        else if (w == EmergencyHotkeyId) { EmergencyStop.Run("hotkey"); handled = true; }
        return 0;
    }

    /// <summary>Right Shift pressed and released with no other key in between.</summary>
    private nint KeyboardProc(int code, nint w, nint l)
    {
        // Negative codes must pass straight on without processing.
        if (code >= 0)
        {
            bool down = w == WM_KEYDOWN || w == WM_SYSKEYDOWN;
            // The first field of the low-level keyboard structure is the virtual-key code.
            if (Marshal.ReadInt32(l) == VK_RSHIFT)
            {
                // Example: Right Shift down sets alone; A down clears it; Right Shift up then does
                // nothing. Right Shift down then up with nothing between queues OnMenuKey, which
                // runs on the UI thread, not inside the hook.
                if (down && !_rightShiftDown) _rightShiftAlone = true;
                if (!down && _rightShiftDown && _rightShiftAlone) Dispatcher.BeginInvoke(OnMenuKey);
                _rightShiftDown = down;
            }
            else if (down) _rightShiftAlone = false;
        }
        // Every key event is passed on, so Right Shift still works as Shift in other applications.
        return CallNextHookEx(_keyboardHook, code, w, l);
    }

    private void RemoveKeyboardHook()
    {
        // Reset to 0 and null so a second call, or one before any hook, does nothing.
        if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
        _keyboardHook = 0;
        _keyboardProc = null;
    }

    /// <summary>Opens the window, or closes it to the tray when it is in front; ignored during a detected game when so set.</summary>
    private void OnMenuKey()
    {
        var mm = ModuleManager.Instance;
        // The game check applies only when the setting is on and the gaming module has been
        // created.
        if (ConfigStore.Instance.Settings.MenuKeyDisabledInGames && mm.IsCreated(ModuleIds.Gaming)
            && mm.Get<GameDetector>(ModuleIds.Gaming).CurrentGame != null) return;
        // The key toggles: it closes the window when the window is active and otherwise shows it.
        if (Main is { IsActive: true }) Main.Close();
        else ShowMain();
    }
}

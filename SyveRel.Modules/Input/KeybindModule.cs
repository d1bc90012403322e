/*
 * Turns the profile's keybind list into system-wide hotkeys owned by a hidden zero-size window,
 * and runs the bound action when Windows delivers WM_HOTKEY to it. Each keybind's hotkey id is
 * FirstHotkeyId plus its index in the list, so the hook finds the keybind again by subtraction.
 * OnStart creates the window before registering, and OnStop unregisters before disposing it. A
 * change to the keybinds section drops every hotkey and registers the list again, which also
 * clears and refills the per-index errors.
 */
using System.Windows.Input;
using System.Windows.Interop;
using SyveRel.Core.Config;
using SyveRel.Core.Native;
using SyveRel.Modules.Gaming;
using SyveRel.Modules.Shell;
using SyveRel.Modules.SystemControl;

namespace SyveRel.Modules.Input;

/// <summary>
/// Custom global keybinds: every enabled keybind of the profile is registered as a system-wide
/// hotkey that runs its action, whichever application is in front.
/// </summary>
public sealed class KeybindModule(AudioControl audio) : ClientModule
{
    /// <summary>
    /// Ids count up from this base by list index, even when entries are skipped: the keybind at
    /// index 3 always gets 0x5003.
    /// </summary>
    private const int FirstHotkeyId = 0x5000;
    private HwndSource? _src;
    private readonly List<int> _registered = [];
    private readonly Dictionary<int, string> _errors = [];

    public override string Id => "keybinds";
    public override string Name => "Custom keybinds";
    public override string Description => "Global shortcuts for the HUD, FPS counter, dock, live wallpaper, gaming mode, volume, window snapping, Always On Top and launching applications. They work in every application.";
    public override string Category => "SYSTEM";
    public override string PerfImpact => "None: Windows delivers the key presses; nothing is polled.";
    public override bool SuspendInGaming => false;       // the gaming-mode keybind must still work in gaming mode
    public override bool SuspendInUltraLite => false;

    /// <summary>Why a keybind, by its index in the profile, could not be registered.</summary>
    public IReadOnlyDictionary<int, string> Errors => _errors;

    public override void ResetSettings()
    {
        P.Keybinds = [];
        ConfigStore.Instance.Touch("keybinds");
        OnConfigChanged("keybinds");
    }

    protected override void OnStart()
    {
        // A window with no style and zero size exists here only to own the hotkeys and receive
        // WM_HOTKEY through Hook.
        _src = new HwndSource(new HwndSourceParameters("SyveRelKeybinds") { Width = 0, Height = 0, WindowStyle = 0 });
        _src.AddHook(Hook);
        Register();
    }

    protected override void OnStop()
    {
        Unregister();
        _src?.Dispose();
        _src = null;
    }

    public override void OnConfigChanged(string section)
    {
        // A null window means the module is stopped. Register reads _src!.Handle, so it must not
        // run then.
        if (section != "keybinds" || _src == null) return;
        Unregister();
        Register();
    }

    private void Register()
    {
        var binds = P.Keybinds;
        for (int i = 0; i < binds.Count; i++)
        {
            var k = binds[i].Key;
            if (!k.Enabled || k.Key.Length == 0) continue;
            // The key name is checked here as well as in RegisterHotkey so that an unknown name
            // gets its own error instead of being reported as taken.
            if (!Enum.TryParse<Key>(k.Key, out _)) { _errors[i] = "Unknown key " + k.Key; continue; }
            if (RegisterHotkey(_src!.Handle, FirstHotkeyId + i, k)) _registered.Add(FirstHotkeyId + i);
            else _errors[i] = k.Display() + " is already used by another application";
        }
    }

    /// <summary>Registers a key combination as a system-wide hotkey of <paramref name="hwnd"/>; false when the key is unknown or taken.</summary>
    public static bool RegisterHotkey(nint hwnd, int id, HotkeySpec k)
    {
        if (!Enum.TryParse<Key>(k.Key, out var key)) return false;
        // MOD_NOREPEAT is always included, so holding a combination runs its action once. For
        // example, Ctrl+Shift gives 0x4000 | 0x2 | 0x4 = 0x4006.
        uint mods = User32.MOD_NOREPEAT | (k.Ctrl ? User32.MOD_CONTROL : 0) | (k.Alt ? User32.MOD_ALT : 0)
                  | (k.Shift ? User32.MOD_SHIFT : 0) | (k.Win ? User32.MOD_WIN : 0);
        // The name is parsed as a WPF Key and converted to the virtual-key code that
        // RegisterHotKey expects.
        return User32.RegisterHotKey(hwnd, id, mods, (uint)KeyInterop.VirtualKeyFromKey(key));
    }

    private void Unregister()
    {
        // Only ids that registered successfully are released. The errors are cleared too, so no
        // message outlives the list it described.
        foreach (var id in _registered) User32.UnregisterHotKey(_src!.Handle, id);
        _registered.Clear();
        _errors.Clear();
    }

    private nint Hook(nint h, int msg, nint w, nint l, ref bool handled)
    {
        if (msg != User32.WM_HOTKEY) return 0;
        // wParam carries the hotkey id; subtracting the base gives the list index, and the range
        // check ignores ids outside the current list.
        int i = w.ToInt32() - FirstHotkeyId;
        if (i >= 0 && i < P.Keybinds.Count)
        {
            handled = true;
            // Exceptions are logged and swallowed so that a failing action does not escape the
            // window procedure.
            try { Run(P.Keybinds[i]); }
            catch (Exception ex) { SyveRel.Core.Log.Warn($"Keybind {P.Keybinds[i].Action}: {ex.Message}"); }
        }
        return 0;
    }

    private void Run(Keybind kb)
    {
        var mm = ModuleManager.Instance;
        nint fg = User32.GetForegroundWindow();
        void Toggle(string id) => mm.SetEnabled(id, !mm.IsEnabled(id));
        switch (kb.Action)
        {
            case KeybindActions.ToggleHud: Toggle(ModuleIds.Hud); break;
            case KeybindActions.ToggleFps: Toggle(ModuleIds.Fps); break;
            case KeybindActions.ToggleDock: Toggle(ModuleIds.Taskbar); break;
            case KeybindActions.ToggleLive: Toggle(ModuleIds.LiveWallpaper); break;
            case KeybindActions.ToggleGaming:
                // Leaving gaming mode goes to the normal mode named in the profile's gaming
                // settings, not to whatever mode was active before.
                if (mm.Mode == PerfMode.Gaming) mm.SetMode(GameDetector.Parse(P.Gaming.NormalMode), "Keybind: normal mode");
                else mm.SetMode(PerfMode.Gaming, "Keybind: gaming mode");
                break;
            case KeybindActions.MuteAll: audio.MasterMuted = !audio.MasterMuted; break;
            // Each press changes the master volume by 0.05. Any limit on the range is left to
            // AudioControl.
            case KeybindActions.VolumeUp: audio.MasterVolume += 0.05f; break;
            case KeybindActions.VolumeDown: audio.MasterVolume -= 0.05f; break;
            // Every window action works on the foreground window, which is read before the switch
            // runs.
            case KeybindActions.SnapLeft: WindowOps.SnapWindow(fg, WindowOps.Snap.Left); break;
            case KeybindActions.SnapRight: WindowOps.SnapWindow(fg, WindowOps.Snap.Right); break;
            case KeybindActions.SnapMax: WindowOps.SnapWindow(fg, WindowOps.Snap.Maximize); break;
            case KeybindActions.Center: WindowOps.SnapWindow(fg, WindowOps.Snap.Center); break;
            case KeybindActions.TopmostToggle: WindowOps.SetTopmost(fg, !WindowOps.IsTopmost(fg)); break;
            // A launch with an empty or blank argument matches no case and does nothing.
            case KeybindActions.Launch when !string.IsNullOrWhiteSpace(kb.Arg):
                var (path, args) = SplitCommand(kb.Arg);
                DockWindow.Launch(path, args);
                break;
        }
    }

    /// <summary>"path args": the path quoted, or ending in .exe, when it holds spaces.</summary>
    private static (string Path, string? Args) SplitCommand(string command)
    {
        command = command.Trim();
        // A leading quote takes everything up to the next quote as the path and the rest, trimmed,
        // as the arguments: "C:\Apps\My Tool\run.exe" -x gives the path C:\Apps\My Tool\run.exe
        // and the args -x. An unmatched quote falls through to the .exe search.
        if (command.StartsWith('"') && command.IndexOf('"', 1) is var end and > 0) return (command[1..end], command[(end + 1)..].Trim());
        // Without quotes, the first ".exe " (any case) ends the path: C:\My Tools\run.exe /a gives
        // C:\My Tools\run.exe and /a. With no such match, the whole command is the path and the
        // args are null.
        int exe = command.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? (command[..(exe + 4)], command[(exe + 5)..].Trim()) : (command, null);
    }
}

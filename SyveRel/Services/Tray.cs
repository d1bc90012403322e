/*
 * Keeps a notification-area icon through raw Shell_NotifyIconW calls, with a zero-size HwndSource
 * window as the callback target. Hook turns left-button-up into showing the main window and
 * right-button-up into a native popup menu. It re-adds the icon when Explorer broadcasts
 * TaskbarCreated. _data is the one shared NOTIFYICONDATA: Update and Notify narrow its flags for a
 * single modify, then restore them, so a re-add always declares message, icon and tip. After
 * Dispose, Update, Notify and re-adds do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SyveRel.Core;
using SyveRel.Core.Native;
using SyveRel.Modules;

namespace SyveRel.Services;

/// <summary>
/// Native notification-area icon with a small owned window for Shell_NotifyIcon callbacks.
/// Single left-click opens the client; right-click opens the quick menu.
/// </summary>
public sealed class Tray : IDisposable
{
    const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 0x10;
    const uint CallbackMsg = 0x8037;
    const uint MF_STRING = 0, MF_CHECKED = 8, MF_SEPARATOR = 0x800;
    const uint TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;

    /// <summary>
    /// Field order and fixed string sizes must match the native structure, since cbSize comes from
    /// Marshal.SizeOf and the shell reads fields by layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    private static extern bool Shell_NotifyIconW(uint msg, ref NOTIFYICONDATA d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    private static extern bool AppendMenuW(IntPtr m, uint flags, nuint id, string text);
    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")] private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
    private static extern uint TrackPopupMenuEx(IntPtr m, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
    [DllImport("user32.dll", EntryPoint = "DestroyMenu")] private static extern bool DestroyMenu(IntPtr m);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    private static extern uint RegisterWindowMessageW([MarshalAs(UnmanagedType.LPWStr)] string s);

    readonly HwndSource _src;
    private NOTIFYICONDATA _data;
    readonly uint _taskbarCreated;
    bool _disposed;

    public Tray()
    {
        // Zero width, height and style give an invisible window that only receives the callback
        // and TaskbarCreated messages.
        _src = new HwndSource(new HwndSourceParameters("SyveRelTray") { Width = 0, Height = 0, WindowStyle = 0 });
        _src.AddHook(Hook);
        // Explorer broadcasts this registered message after it restarts; its id is known only at
        // runtime, so Hook compares against this stored value.
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        // Takes the first icon of the running executable, falling back to the client path; Dispose
        // destroys the handle.
        var icon = Shell32.ExtractIconW(IntPtr.Zero, Environment.ProcessPath ?? Paths.ClientExe, 0);
        // uID 1 together with the window handle identifies this icon in every later modify and
        // delete.
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _src.Handle, uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP, uCallbackMessage = CallbackMsg, hIcon = icon,
            szTip = TipText(), szInfo = "", szInfoTitle = ""
        };
        Shell_NotifyIconW(NIM_ADD, ref _data);
        Core.Config.ConfigStore.Instance.Changed += s => { if (s == "branding") Update(); };
    }

    static string TipText()
    {
        var b = SyveRel.Core.Config.ConfigStore.Instance.Profile.Branding;
        return b.HideBranding ? "Client" : b.DisplayName;
    }

    public void Update()
    {
        if (_disposed) return;
        // Narrowing to NIF_TIP sends only the tooltip; restoring the flags keeps a later re-add
        // complete.
        _data.szTip = TipText(); _data.uFlags = NIF_TIP;
        Shell_NotifyIconW(NIM_MODIFY, ref _data); _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
    }

    public void Notify(string title, string text)
    {
        if (_disposed) return;
        // NIF_INFO alone shows a balloon without touching icon or tip. Title and text stay in
        // _data but are not resent, since the restored flags omit NIF_INFO.
        _data.uFlags = NIF_INFO; _data.szInfoTitle = title; _data.szInfo = text;
        _data.dwInfoFlags = 0x24;
        Shell_NotifyIconW(NIM_MODIFY, ref _data); _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
    }

    private IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == (int)CallbackMsg)
        {
            // The low word of lParam carries the mouse message that occurred on the icon.
            int ev = (int)l & 0xFFFF;
            if (ev == WM.WM_LBUTTONUP) App.I.ShowMain();
            if (ev == WM.WM_RBUTTONUP) ShowMenu();
        }
        else if (msg == (int)_taskbarCreated && !_disposed)
        {
            Shell_NotifyIconW(NIM_ADD, ref _data);   // tray icons are re-declared when explorer restarts
        }
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        POINT pt = default;
        var mm = Modules.ModuleManager.Instance;
        IntPtr menu = CreatePopupMenu();
        AppendMenuW(menu, MF_STRING, 1, "Open");
        AppendMenuW(menu, MF_SEPARATOR, 0, null);
        foreach (var (mode, cmdId) in new[] { (PerfMode.Full, 10), (PerfMode.Balanced, 11), (PerfMode.Gaming, 12), (PerfMode.UltraLite, 13) })
            AppendMenuW(menu, mm.Mode == mode ? MF_CHECKED : MF_STRING, (nuint)cmdId,
                "Mode: " + (mode == PerfMode.UltraLite ? "Ultra Lite" : mode.ToString()));
        AppendMenuW(menu, MF_SEPARATOR, 0, null);
        AppendMenuW(menu, Modules.ModuleManager.Instance.IsEnabled("hud") ? MF_CHECKED : MF_STRING, 20, "Performance HUD");
        AppendMenuW(menu, Modules.ModuleManager.Instance.IsEnabled("taskbar") ? MF_CHECKED : MF_STRING, 21, "Custom taskbar");
        AppendMenuW(menu, Modules.ModuleManager.Instance.IsEnabled("wallpaper.live") ? MF_CHECKED : MF_STRING, 22, "Live wallpaper");
        AppendMenuW(menu, MF_SEPARATOR, 0, null);
        AppendMenuW(menu, MF_STRING, 30, "EMERGENCY STOP");
        AppendMenuW(menu, MF_STRING, 31, "Exit");

        User32.GetCursorPos(ref pt);
        // The hidden window is made foreground first so the menu closes when the user clicks
        // elsewhere.
        User32.SetForegroundWindow(_src.Handle);
        // TPM_RETURNCMD returns the chosen id instead of posting WM_COMMAND, or 0 on dismissal,
        // which matches no case below.
        uint cmd = TrackPopupMenuEx(menu, TPM_NONOTIFY | TPM_RETURNCMD, pt.X, pt.Y, _src.Handle, IntPtr.Zero);
        DestroyMenu(menu);

        switch (cmd)
        {
            case 1: App.I.ShowMain(); break;
            case >= 10 and <= 13:
                // Subtracting 10 agrees with the list above only while Full, Balanced, Gaming and
                // UltraLite have values 0 to 3. m.ToString() yields "UltraLite", the same name the
                // Home page stores.
                var m = (PerfMode)(int)(cmd - 10);
                Core.Config.ConfigStore.Instance.Profile.Gaming.NormalMode = m.ToString();
                Core.Config.ConfigStore.Instance.Profile.Gaming.Override = "Auto";
                Core.Config.ConfigStore.Instance.Touch("gaming");
                mm.SetMode(m, "Selected from tray");
                break;
            // Items 20 to 22 flip the current enabled state of the module whose check mark was
            // shown.
            case 20: mm.SetEnabled("hud", !mm.IsEnabled("hud")); break;
            case 21: mm.SetEnabled("taskbar", !mm.IsEnabled("taskbar")); break;
            case 22: mm.SetEnabled("wallpaper.live", !mm.IsEnabled("wallpaper.live")); break;
            case 30:
                // Runs only after OK; with the default exit it ends the process, tray included.
                if (MessageBox.Show("Run Emergency Stop now? Everything the client changed is restored and the client exits.",
                    "Emergency Stop", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    EmergencyStop.Run("tray");
                break;
            case 31: App.I.ExitClient(); break;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Shell_NotifyIconW(NIM_DELETE, ref _data);
        if (_data.hIcon != IntPtr.Zero) User32.DestroyIcon(_data.hIcon);
        _src.Dispose();
    }
}

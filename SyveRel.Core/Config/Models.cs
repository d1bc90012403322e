/*
 * Defines the settings object graph. AppSettings holds app-wide options, while Profile is the root
 * of one named profile, with one config object or list per feature: theme, wallpapers, taskbar,
 * window styling, HUD, FPS counter, gaming, intro, login preview, system appearance, keybinds and
 * quick launch. Each settings class is a mutable set of public get/set properties whose
 * initializers supply the defaults, so an object made with new() is complete and none of its
 * collections is null. ModuleIds and KeybindActions hold the string ids for modules and keybind
 * actions, with All arrays listing them.
 */
using SyveRel.Core.Native;

namespace SyveRel.Core.Config;

/// <summary>
/// App-wide options kept apart from Profile; ActiveProfile starts as "Default", the same string a
/// new Profile takes as its Name.
/// </summary>
public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 1;
    public string ActiveProfile { get; set; } = "Default";
    /// <summary>
    /// Only Key is set here; the other HotkeySpec members keep whatever defaults HotkeySpec itself
    /// declares.
    /// </summary>
    public HotkeySpec MenuHotkey { get; set; } = new() { Key = "RightShift" };
    /// <summary>
    /// Unlike MenuHotkey, this default also sets the Ctrl and Alt modifiers, giving Ctrl+Alt+F12.
    /// </summary>
    public HotkeySpec EmergencyHotkey { get; set; } = new() { Key = "F12", Ctrl = true, Alt = true };
    public bool MenuKeyDisabledInGames { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool ReduceMemoryWhenHidden { get; set; } = true;
    public bool LightweightRendering { get; set; } = true;
    /// <summary>
    /// Properties without an initializer start at false, 0 or null, so ExperimentalFeatures and
    /// FirstRunDone are off on a fresh object.
    /// </summary>
    public bool ExperimentalFeatures { get; set; }
    public bool FirstRunDone { get; set; }
    public string LastPage { get; set; } = "home";
}

/// <summary>
/// Per-module colour override kept in ThemeConfig.Overrides; each colour is nullable, so an entry
/// can carry any subset of the three, and Enabled starts false.
/// </summary>
public sealed class ModuleThemeOverride
{
    public bool Enabled { get; set; }
    public string? Background { get; set; }
    public string? Accent { get; set; }
    public string? Text { get; set; }
}

public sealed class ThemeConfig
{
    public string Preset { get; set; } = "Midnight";
    /// <summary>
    /// Colours are strings in #RRGGBB form; these Background, Accent and Text defaults reappear in
    /// IntroConfig, and the same Background and Accent values are used in TaskbarConfig and
    /// HudConfig.
    /// </summary>
    public string Background { get; set; } = "#0C0E18";
    public string Surface { get; set; } = "#252B40";
    public string Accent { get; set; } = "#8B7AFF";
    public string Text { get; set; } = "#E3DFFF";
    public string Font { get; set; } = "Segoe UI Variable Text";
    public double FontSize { get; set; } = 13;
    public double CornerRadius { get; set; } = 10;
    public double Transparency { get; set; } = 0.18;
    public bool Acrylic { get; set; } = true;
    public double AnimationIntensity { get; set; } = 1.0;
    public double AnimationSpeed { get; set; } = 1.0;
    /// <summary>
    /// Keyed by string and empty by default; the collection expression creates a new Dictionary, so
    /// it is never null on a fresh ThemeConfig.
    /// </summary>
    public Dictionary<string, ModuleThemeOverride> Overrides { get; set; } = [];
}

public sealed class BrandingConfig
{
    public bool HideBranding { get; set; }
    public string DisplayName { get; set; } = "SYVEREL";
}

/// <summary>
/// Links one monitor id to a media path; both default to empty strings rather than null.
/// </summary>
public sealed class MonitorAssignment
{
    public string MonitorId { get; set; } = "";
    public string Path { get; set; } = "";
}

public sealed class StaticWallpaperConfig
{
    public List<MonitorAssignment> Assignments { get; set; } = [];
    /// <summary>
    /// Unlike LiveWallpaperConfig.Fit, the static fit mode is the WallpaperPosition enum, starting
    /// at Fill.
    /// </summary>
    public WallpaperPosition Position { get; set; } = WallpaperPosition.Fill;
    public double Blur { get; set; }
    /// <summary>
    /// Brightness, Contrast and Saturation start at 1 and Blur at 0, the same starting values as in
    /// LiveWallpaperConfig.
    /// </summary>
    public double Brightness { get; set; } = 1;
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
}

public sealed class LiveWallpaperConfig
{
    public List<MonitorAssignment> Assignments { get; set; } = [];
    public double Blur { get; set; }
    public double Brightness { get; set; } = 1;
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Speed { get; set; } = 1;
    public int FpsLimit { get; set; } = 30;
    /// <summary>
    /// Held as a free string, so this class does not reject a value outside the four listed.
    /// </summary>
    public string Fit { get; set; } = "Fill";          // Fill | Fit | Stretch | Center
    public bool Mute { get; set; } = true;
    /// <summary>
    /// Volume 0.4 sits alongside Mute = true, so a fresh config is muted even though it carries a
    /// non-zero volume.
    /// </summary>
    public double Volume { get; set; } = 0.4;
    public bool Loop { get; set; } = true;
    public bool PauseWhenCovered { get; set; } = true;
    public bool PauseOnBattery { get; set; } = true;
}

public sealed class PinnedApp
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Args { get; set; }
}

public sealed class TaskbarConfig
{
    public string Preset { get; set; } = "Floating Dock";
    public double WidthPercent { get; set; }            // 0 = auto (fit content)
    public string Background { get; set; } = "#0C0E18";
    /// <summary>
    /// Opacities in this class (0.86 here, 0.35 for the border) are fractions, not the 0-100 scale
    /// used by WindowStyleRule.Opacity.
    /// </summary>
    public double Opacity { get; set; } = 0.86;
    public bool Blur { get; set; } = true;
    public double Height { get; set; } = 58;
    public double CornerRadius { get; set; } = 18;
    public double EdgeDistance { get; set; } = 10;
    public double BorderThickness { get; set; } = 1;
    public string BorderColor { get; set; } = "#8B7AFF";
    public double BorderOpacity { get; set; } = 0.35;
    public double IconSize { get; set; } = 32;
    public double IconSpacing { get; set; } = 8;
    public string Alignment { get; set; } = "Center";
    public string Hover { get; set; } = "Lift";          // Lift | Glow | Scale
    public bool AutoHide { get; set; }
    public bool ShowClock { get; set; } = true;
    /// <summary>
    /// As .NET custom format strings, "HH:mm" gives a 24-hour time such as 09:05, and DateFormat's
    /// "ddd d MMM" gives the abbreviated day name, the day of month without a leading zero, and the
    /// abbreviated month name.
    /// </summary>
    public string ClockFormat { get; set; } = "HH:mm";
    public bool ShowDate { get; set; } = true;
    public string DateFormat { get; set; } = "ddd d MMM";
    public double ClockSize { get; set; } = 13;
    public bool ShowSystemInfo { get; set; } = true;
    public bool ShowStartButton { get; set; } = true;
    public bool ShowRunning { get; set; } = true;
    public string MonitorId { get; set; } = "";          // blank = primary
    public bool HideWindowsTaskbar { get; set; }
    public bool ReserveSpace { get; set; }
    public List<PinnedApp> Pinned { get; set; } = [];
    public bool PinsImported { get; set; }
}

/// <summary>
/// One styling rule whose Process defaults to "*"; each nullable member has a third state, null,
/// distinct from false or 0.
/// </summary>
public sealed class WindowStyleRule
{
    public string Process { get; set; } = "*";
    public bool Enabled { get; set; } = true;
    public string? BorderColor { get; set; }
    public bool BorderUsesAccent { get; set; }
    public string? CaptionColor { get; set; }
    public string? TextColor { get; set; }
    public bool? DarkMode { get; set; }
    /// <summary>
    /// On the DWM corner-preference scale, 0 is the system default, 1 no rounding, 2 round and 3
    /// small round.
    /// </summary>
    public int? Corner { get; set; }     // DWMWCP
    /// <summary>
    /// On the DWM system-backdrop scale, 0 is automatic, 1 none, 2 main window, 3 transient window
    /// and 4 tabbed window.
    /// </summary>
    public int? Backdrop { get; set; }   // DWMSBT
    public int? Opacity { get; set; }    // 0-100 alpha (translucent windows only)
    public bool? Topmost { get; set; }
}

/// <summary>
/// One window inside a SavedLayout: process, class and title strings, a show-command integer and
/// its normal bounds as the native RECT.
/// </summary>
public sealed class SavedWindow
{
    public string Process { get; set; } = "";
    public string Class { get; set; } = "";
    public string Title { get; set; } = "";
    public int ShowCmd { get; set; }
    public RECT Normal { get; set; }
}

public sealed class SavedLayout
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to local time via DateTime.Now, whereas Profile.Modified and
    /// ProfileManifest.Created default to UTC, so their DateTime.Kind differs.
    /// </summary>
    public DateTime Saved { get; set; } = DateTime.Now;
    public List<SavedWindow> Windows { get; set; } = [];
}

public sealed class WindowsConfig
{
    /// <summary>
    /// Fallback rule that starts disabled but already has accent-coloured borders and corner value
    /// 2, which is round on the DWM scale.
    /// </summary>
    public WindowStyleRule Default { get; set; } = new()
    {
        Process = "*", Enabled = false, BorderUsesAccent = true, Corner = 2
    };
    public List<WindowStyleRule> Rules { get; set; } = [];
    public bool AnimateMoves { get; set; } = true;
    /// <summary>
    /// Move animation length in milliseconds, 160 by default.
    /// </summary>
    public int AnimationMs { get; set; } = 160;
    public List<SavedLayout> Layouts { get; set; } = [];
}

public sealed class HudConfig
{
    public bool Cpu { get; set; } = true;
    public bool Gpu { get; set; } = true;
    public bool Ram { get; set; } = true;
    public bool Vram { get; set; }
    public bool CpuTemp { get; set; }
    public bool GpuTemp { get; set; }
    public bool Battery { get; set; }
    public bool NetUp { get; set; }
    public bool NetDown { get; set; }
    public bool Uptime { get; set; }
    public bool Fps { get; set; }
    public string Position { get; set; } = "TopRight";   // TopLeft|TopRight|BottomLeft|BottomRight|Custom
    public double X { get; set; } = 40;
    public double Y { get; set; } = 40;
    public double Scale { get; set; } = 1.0;
    public string Font { get; set; } = "Cascadia Mono";
    public string TextColor { get; set; } = "#E3DFFF";
    public string Background { get; set; } = "#0C0E18";
    public double Opacity { get; set; } = 0.72;
    /// <summary>
    /// Interval in milliseconds; 1000 gives one tick per second, against 500 in FpsConfig.
    /// </summary>
    public int IntervalMs { get; set; } = 1000;
    public string Visibility { get; set; } = "Always";    // Always | GamesOnly | DesktopOnly
    public bool Horizontal { get; set; }
}

public sealed class FpsConfig
{
    public string Position { get; set; } = "TopLeft";
    public double X { get; set; } = 16;
    public double Y { get; set; } = 16;
    public double Size { get; set; } = 1.0;
    public string Color { get; set; } = "#36CE95";
    public bool Background { get; set; } = true;
    public bool ShowAverage { get; set; } = true;
    public bool ShowFrameTime { get; set; } = true;
    public int IntervalMs { get; set; } = 500;
    public bool OnlyInGames { get; set; } = true;
}

public sealed class GamingConfig
{
    public bool AutoDetect { get; set; } = true;
    public bool DetectFullscreen { get; set; } = true;
    public bool DetectLibraryFolders { get; set; } = true;
    public List<string> Games { get; set; } = [];
    /// <summary>
    /// Bare process names without an .exe extension, in mixed case as written; unlike Games, this
    /// list is not empty on a fresh config.
    /// </summary>
    public List<string> Exclusions { get; set; } =
    [
        "chrome","msedge","firefox","brave","opera","vlc","mpc-hc64","mpv","explorer",
        "POWERPNT","Teams","ms-teams","Zoom","obs64","Photos","Video.UI","ApplicationFrameHost",
        "SearchHost","StartMenuExperienceHost","LockApp","ShellExperienceHost"
    ];
    public string GameMode { get; set; } = "Gaming";     // action preset names
    public string NormalMode { get; set; } = "Full";
    public string Override { get; set; } = "Auto";       // Auto | ForceGame | ForceNormal
    /// <summary>
    /// Its single default entry equals the ModuleIds.Fps string.
    /// </summary>
    public List<string> KeepActive { get; set; } = ["fps"];
}

public sealed class IntroConfig
{
    public string MediaPath { get; set; } = "";
    public string Text { get; set; } = "Welcome back";
    public string SubText { get; set; } = "";
    public bool ShowCheckmark { get; set; } = true;
    public string Transition { get; set; } = "Fade";      // Fade | ScaleFade
    public int AnimationMs { get; set; } = 900;
    /// <summary>
    /// Both AnimationMs and this cap are milliseconds, so by default the intro animates for 0.9
    /// seconds within a 3.5-second limit.
    /// </summary>
    public int MaxDurationMs { get; set; } = 3500;
    public bool PlaySound { get; set; }
    public string SoundPath { get; set; } = "";
    /// <summary>
    /// With UseThemeColors on by default, the colours below start equal to ThemeConfig's
    /// Background, Text and Accent defaults.
    /// </summary>
    public bool UseThemeColors { get; set; } = true;
    public string Background { get; set; } = "#0C0E18";
    public string TextColor { get; set; } = "#E3DFFF";
    public string Accent { get; set; } = "#8B7AFF";
    public bool ShowBranding { get; set; }
}

public sealed class LoginPreviewConfig
{
    public string BackgroundPath { get; set; } = "";
    public string Welcome { get; set; } = "Welcome";
    public string UserLabel { get; set; } = "Your account";
    public string Accent { get; set; } = "#8B7AFF";
    public string TextColor { get; set; } = "#FFFFFF";
    /// <summary>
    /// Dim starts as the fraction 0.35; TextColor here is white rather than the theme text colour.
    /// </summary>
    public double Dim { get; set; } = 0.35;
    public bool ShowCheckmark { get; set; } = true;
    public string Transition { get; set; } = "Fade";
    public int AnimationMs { get; set; } = 700;
}

public sealed class Keybind
{
    public string Action { get; set; } = "";
    /// <summary>
    /// Starts with Enabled = false, so a newly created keybind is disabled until its key is turned
    /// on.
    /// </summary>
    public HotkeySpec Key { get; set; } = new() { Enabled = false };
    public string? Arg { get; set; }   // launch: path+args; snap: unused
}

public sealed class QuickLaunch
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Args { get; set; }
}

public sealed class SystemAppearanceConfig
{
    public int AppsLight { get; set; }
    public int SystemLight { get; set; }
    public int Transparency { get; set; } = 1;    // 0=off, 1=on
}

/// <summary>
/// Root of one named profile: a Name, a Modified stamp taken in UTC at construction, and one config
/// object or list per feature, each created with its defaults.
/// </summary>
public sealed class Profile
{
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "Default";
    public DateTime Modified { get; set; } = DateTime.UtcNow;

    public ThemeConfig Theme { get; set; } = new();
    public BrandingConfig Branding { get; set; } = new();
    /// <summary>
    /// Starts empty; ModuleIds holds the ten id strings used for these keys.
    /// </summary>
    public Dictionary<string, bool> Modules { get; set; } = new();   // module id -> enabled

    public StaticWallpaperConfig Wallpaper { get; set; } = new();
    public LiveWallpaperConfig Live { get; set; } = new();
    public TaskbarConfig Taskbar { get; set; } = new();
    public WindowsConfig Windows { get; set; } = new();
    public HudConfig Hud { get; set; } = new();
    public FpsConfig Fps { get; set; } = new();
    public GamingConfig Gaming { get; set; } = new();
    public IntroConfig Intro { get; set; } = new();
    public LoginPreviewConfig LoginPreview { get; set; } = new();
    public SystemAppearanceConfig SystemAppearance { get; set; } = new();
    public List<Keybind> Keybinds { get; set; } = [];
    public List<QuickLaunch> QuickLaunch { get; set; } = [];
}

/// <summary>
/// String ids for feature modules; All lists each of the ten constants once, and AdvancedVisual is
/// a six-id subset that leaves out static wallpaper, gaming, system appearance and keybinds.
/// </summary>
public static class ModuleIds
{
    public const string StaticWallpaper = "wallpaper.static";
    public const string LiveWallpaper = "wallpaper.live";
    public const string Taskbar = "taskbar";
    public const string Windows = "windows";
    public const string Hud = "hud";
    public const string Fps = "fps";
    public const string Gaming = "gaming";
    public const string Intro = "intro";
    public const string SystemAppearance = "system.appearance";
    public const string Keybinds = "keybinds";

    public static readonly string[] All =
    [
        StaticWallpaper, LiveWallpaper, Taskbar, Windows, Hud, Fps, Gaming, Intro,
        SystemAppearance, Keybinds
    ];

    public static readonly string[] AdvancedVisual =
        [LiveWallpaper, Taskbar, Windows, Hud, Fps, Intro];
}

/// <summary>
/// The value is the id string, not the member name: MuteAll is "mute" and TopmostToggle is
/// "topmost".
/// </summary>
public static class KeybindActions
{
    public const string OpenMenu = "open-menu";
    public const string ToggleHud = "toggle-hud";
    public const string ToggleFps = "toggle-fps";
    public const string ToggleDock = "toggle-dock";
    public const string ToggleLive = "toggle-live";
    public const string ToggleGaming = "toggle-gaming";
    public const string MuteAll = "mute";
    public const string VolumeUp = "volume-up";
    public const string VolumeDown = "volume-down";
    public const string SnapLeft = "snap-left";
    public const string SnapRight = "snap-right";
    public const string SnapMax = "snap-max";
    public const string Center = "center";
    public const string TopmostToggle = "topmost";
    public const string Launch = "launch";

    /// <summary>
    /// Pairs each id with a display label; it holds 14 of the 15 constants and leaves out OpenMenu.
    /// </summary>
    public static readonly (string Id, string Label)[] All =
    [
        (ToggleHud, "Toggle performance HUD"),
        (ToggleFps, "Toggle FPS counter"),
        (ToggleDock, "Toggle custom taskbar"),
        (ToggleLive, "Toggle live wallpaper"),
        (ToggleGaming, "Toggle gaming mode"),
        (MuteAll, "Mute / unmute system"),
        (VolumeUp, "Volume up"),
        (VolumeDown, "Volume down"),
        (SnapLeft, "Snap window left"),
        (SnapRight, "Snap window right"),
        (SnapMax, "Maximise window"),
        (Center, "Centre window"),
        (TopmostToggle, "Toggle Always On Top"),
        (Launch, "Launch application")
    ];
}

/*
 * Resolves the per-user roaming and local-data roots and the executable's own folder, and derives
 * every other location from them. Directory properties pass through Init, which recreates the
 * folder on every access, so callers can write into them straight away. File properties only join
 * a name onto such a directory. The two roots and AppDir are computed once, when the type is
 * initialised. Each other property is rebuilt every time it is read.
 */
namespace SyveRel.Core;

/// <summary>Well-known locations. Roaming holds tiny user-facing JSON; LocalAppData holds heavy recovery / library / cache data.</summary>
public static class Paths
{
    public const string ProductName = "SYVEREL";
    public const string Version = "0.1.0";
    public const string VersionLabel = "V0.1";
    public const string ReleaseName = "Foundation & Customisation Update";

    public static string RoamingRoot { get; } = Init(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SYVEREL"));
    public static string LocalRoot { get; } = Init(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYVEREL"));

    public static string SettingsFile => Path.Combine(RoamingRoot, "settings.json");
    public static string ProfilesDir => Init(Path.Combine(RoamingRoot, "profiles"));

    public static string RecoveryDir => Init(Path.Combine(LocalRoot, "recovery"));
    public static string JournalFile => Path.Combine(RecoveryDir, "journal.json");
    public static string SessionFile => Path.Combine(RecoveryDir, "session.json");
    public static string EmergencyMarker => Path.Combine(RecoveryDir, "emergency-stop.txt");

    public static string LogsDir => Init(Path.Combine(LocalRoot, "logs"));
    public static string CacheDir => Init(Path.Combine(LocalRoot, "cache"));
    public static string ThumbCacheDir => Init(Path.Combine(CacheDir, "thumbs"));
    public static string WallpaperRenderDir => Init(Path.Combine(CacheDir, "wallpaper-render"));

    public static string LibraryDir => Init(Path.Combine(LocalRoot, "library"));
    public static string DownloadsDir => Init(Path.Combine(LibraryDir, "downloads"));
    public static string ImportsDir => Init(Path.Combine(LibraryDir, "imported"));
    public static string LibraryIndex => Path.Combine(LibraryDir, "library.json");

    public static string IntroMediaDir => Init(Path.Combine(LibraryDir, "intro"));

    // Runtime files
    public static string BundledWallpapersDir => Path.Combine(AppDir, "wallpapers");

    /// <summary>
    /// Fixed when the type is initialised. The executable paths below are only joined names, and
    /// nothing checks that those files exist.
    /// </summary>
    public static string AppDir { get; } = AppContext.BaseDirectory;
    public static string ClientExe => Path.Combine(AppDir, "SyveRel.exe");
    public static string RecoveryExe => Path.Combine(AppDir, "CyvenixRecovery.exe");
    public static string WallpaperExe => Path.Combine(AppDir, "CyvenixWallpaper.exe");
    public static string FpsHelperExe => Path.Combine(AppDir, "CyvenixFps.exe");
    public static string PresentMonExe => Path.Combine(AppDir, "PresentMon", "PresentMon.exe");

    /// <summary>
    /// These are image names without an extension, as Process.GetProcessesByName expects. KillOwned
    /// uses this list when it gets no names, and ProcessMetrics samples every name in it. The
    /// current process's own name is included, so callers that kill by this list must spare their
    /// own pid.
    /// </summary>
    public static readonly string[] OwnedProcessNames = ["SyveRel", "CyvenixWallpaper", "CyvenixRecovery", "CyvenixFps"];

    /// <summary>
    /// A failure to create the folder is ignored and the path is returned anyway, so the error only
    /// shows up when something later reads or writes inside it.
    /// </summary>
    private static string Init(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { /* best effort */ }
        return dir;
    }
}

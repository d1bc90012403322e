namespace SyveRel.Core.Config;

/// <summary>Fresh profiles, and repair of profiles read from files that leave sections out.</summary>
public static class Defaults
{
    public static Profile CreateProfile(string name) => new() { Name = name };

    /// <summary>Replaces every missing (null) section and list with its default, so a loaded profile is safe to use.</summary>
    public static void Normalise(Profile p)
    {
        // Files can carry explicit nulls, which replace the property initialisers. Each parent is
        // filled before its nested lists.
        p.Name ??= "";
        p.Theme ??= new();
        p.Theme.Overrides ??= [];
        p.Branding ??= new();
        p.Modules ??= new();
        p.Wallpaper ??= new();
        p.Wallpaper.Assignments ??= [];
        p.Live ??= new();
        p.Live.Assignments ??= [];
        p.Taskbar ??= new();
        p.Taskbar.Pinned ??= [];
        p.Windows ??= new();
        p.Windows.Default ??= new();
        p.Windows.Rules ??= [];
        p.Windows.Layouts ??= [];
        p.Hud ??= new();
        p.Fps ??= new();
        p.Gaming ??= new();
        p.Gaming.Games ??= [];
        p.Gaming.Exclusions ??= [];
        p.Gaming.KeepActive ??= [];
        p.Intro ??= new();
        p.LoginPreview ??= new();
        p.SystemAppearance ??= new();
        p.Keybinds ??= [];
        // Null entries are dropped. A null key becomes a disabled spec, so it never binds.
        p.Keybinds.RemoveAll(k => k is null);
        foreach (var k in p.Keybinds) k.Key ??= new() { Enabled = false };
        p.QuickLaunch ??= [];
    }
}

using Microsoft.Win32;

namespace SyveRel.Core.Changes;

/// <summary>Start with Windows through the documented per-user Run entry (no administrator rights).</summary>
public static class StartupManager
{
    /// <summary>Argument the Run entry passes, so the client knows it was started with Windows.</summary>
    public const string AutostartArg = "--autostart";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // A value of any other type under the product name counts as not enabled.
        return key?.GetValue(Paths.ProductName) is string;
    }

    public static void Enable(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so a path with spaces stays one argument. CreateSubKey also opens the
        // key when it already exists, and SetValue overwrites an earlier entry.
        key.SetValue(Paths.ProductName, $"\"{exePath}\" {AutostartArg}");
    }

    /// <summary>Removes the Run entry; true when it was there.</summary>
    public static bool Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing Run key and a missing value both mean there is nothing to remove.
        if (key?.GetValue(Paths.ProductName) is null) return false;
        key.DeleteValue(Paths.ProductName);
        return true;
    }
}

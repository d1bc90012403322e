using System.Runtime.InteropServices;
using Microsoft.Win32;
using SyveRel.Core.Config;
using SyveRel.Core.Native;

namespace SyveRel.Core.Changes;

/// <summary>
/// Windows colour mode (apps light/dark, system light/dark) and transparency effects: the per-user
/// Personalize values, journaled with their originals. Restore puts back each value only while it
/// still holds what this client wrote.
/// </summary>
public static class ThemeModeChange
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const uint WM_SETTINGCHANGE = 0x1A, SMTO_ABORTIFHUNG = 0x2;
    private static readonly nint HWND_BROADCAST = 0xFFFF;

    public static ChangeResult Apply(SystemAppearanceConfig c)
    {
        // The values are ints kept as strings. Write parses them back with int.Parse, so each must
        // be an integer.
        var wanted = new Dictionary<string, string>
        {
            ["AppsUseLightTheme"] = c.AppsLight.ToString(),
            ["SystemUsesLightTheme"] = c.SystemLight.ToString(),
            ["EnableTransparency"] = c.Transparency.ToString()
        };
        var before = Read();
        // The originals are journaled before any write, so an interrupted Apply still leaves
        // values to restore.
        var entry = RecoveryJournal.Begin("theme.mode", "personalize", JournalScope.Persistent, before);
        try
        {
            // Write can throw after some values are set. The entry then has no applied values, and
            // Restore writes every original back.
            Write(wanted);
            RecoveryJournal.MarkApplied(entry.Id, wanted);
            return ChangeResult.Success("Windows colour mode applied");
        }
        catch (Exception ex)
        {
            RecoveryJournal.MarkFailed(entry.Id, ex.Message);
            return ChangeResult.Fail("Windows rejected the colour mode: " + ex.Message);
        }
    }

    public static string Restore(JournalEntry e)
    {
        var current = Read();
        // Interrupted before MarkApplied: nothing is known of what was written, so every original goes back.
        var back = e.Original.Where(o => e.Applied.Count == 0 || current.GetValueOrDefault(o.Key) == e.Applied.GetValueOrDefault(o.Key))
                             .ToDictionary(o => o.Key, o => o.Value);
        if (back.Count == 0)
        {
            RecoveryJournal.MarkSuperseded(e.Id, "colour mode changed by the user later");
            return "Skipped: colour mode was changed outside the client";
        }
        Write(back);
        RecoveryJournal.MarkRestored(e.Id, "colour mode restored");
        return "Windows colour mode restored";
    }

    private static Dictionary<string, string> Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        var values = new Dictionary<string, string>();
        foreach (var name in new[] { "AppsUseLightTheme", "SystemUsesLightTheme", "EnableTransparency" })
            values[name] = (key?.GetValue(name) as int? ?? 1).ToString();
        return values;
    }

    private static void Write(Dictionary<string, string> values)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(PersonalizeKey))
            foreach (var (name, value) in values) key.SetValue(name, int.Parse(value), RegistryValueKind.DWord);
        // Running apps and the shell re-read the colour mode on this broadcast.
        nint param = Marshal.StringToHGlobalUni("ImmersiveColorSet");
        // SendMessageTimeoutW is synchronous, so the string can be freed straight after. Hung
        // windows are skipped rather than waited on.
        try { User32.SendMessageTimeoutW(HWND_BROADCAST, WM_SETTINGCHANGE, 0, param, SMTO_ABORTIFHUNG, 1000, out _); }
        finally { Marshal.FreeHGlobal(param); }
    }
}

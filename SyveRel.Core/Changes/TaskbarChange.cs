using System.Runtime.InteropServices;
using SyveRel.Core.Native;

namespace SyveRel.Core.Changes;

/// <summary>
/// Taskbar hide/show:
///  - SHAppBarMessage(ABM_SETSTATE) switches auto-hide on if it was off
///  - the primary and secondary tray windows are hidden with ShowWindow(SW_HIDE)
/// Restore shows them again and puts the auto-hide state back only when it is
/// still the one this client set.
/// </summary>
public static class TaskbarChange
{
    /// <summary>
    /// The primary tray comes first, then each secondary tray once, because FindWindowExW resumes
    /// after prev. The list is empty when no tray window exists.
    /// </summary>
    public static List<nint> TrayWindows()
    {
        var list = new List<nint>();
        var primary = User32.FindWindowW("Shell_TrayWnd", null);
        if (primary != 0) list.Add(primary);
        nint prev = 0;
        while (true)
        {
            var h = User32.FindWindowExW(0, prev, "Shell_SecondaryTrayWnd", null);
            if (h == 0) break;
            list.Add(h);
            prev = h;
        }
        return list;
    }

    public static int GetState()
    {
        var abd = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
        // The result holds the ABS_* bits; bit 1 is the auto-hide bit that Hide and Restore test.
        return (int)Shell32.SHAppBarMessage(4 /*ABM_GETSTATE*/, ref abd);
    }
    public static void SetState(int state)
    {
        var abd = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = User32.FindWindowW("Shell_TrayWnd", null), lParam = state };
        Shell32.SHAppBarMessage(10 /*ABM_SETSTATE*/, ref abd);
    }

    public static bool IsHidden() => TrayWindows().Any(h => !User32.IsWindowVisible(h));

    public static ChangeResult Hide()
    {
        var trays = TrayWindows();
        if (trays.Count == 0) return ChangeResult.Fail("Windows taskbar not found (Explorer not running?)");
        // Read before anything changes, so the journal keeps the user's own auto-hide bit.
        var before = GetState();
        var entry = RecoveryJournal.Begin("taskbar.hidden", "taskbar", JournalScope.Session,
            new Dictionary<string, string> { ["state"] = before.ToString() });
        try
        {
            if ((before & 1) == 0)               //ABS_AUTOHIDE off - switch it on and ping the tray windows
            {
                SetState(before | 1);
                // SMTO_ABORTIFHUNG with a 500 ms timeout stops a hung tray from blocking. There
                // are four rounds 120 ms apart.
                for (int i = 0; i < 4; i++) { foreach (var t in trays) User32.SendMessageTimeoutW(t, 0, 0, 0, User32.SMTO_ABORTIFHUNG, 500, out _); Thread.Sleep(120); }
            }
            // SW_HIDE, repeated until the tray windows stay hidden
            for (int i = 0; i < 8; i++)
            {
                // The loop runs at most 8 rounds. Hidden counts only when a second check 250 ms
                // later still finds every tray hidden. After 8 rounds it ends either way.
                foreach (var t in trays) User32.ShowWindow(t, User32.SW_HIDE);
                Thread.Sleep(150);
                if (trays.All(t => !User32.IsWindowVisible(t)))
                {
                    Thread.Sleep(250);
                    if (trays.All(t => !User32.IsWindowVisible(t))) break;
                }
            }
            // The applied state always has bit 1 set, even when auto-hide was already on. Restore
            // compares against this value.
            RecoveryJournal.MarkApplied(entry.Id, new Dictionary<string, string> { ["state"] = (before | 1).ToString(), ["hidden"] = "1" });
            return ChangeResult.Success("Windows taskbar hidden");
        }
        catch (Exception ex)
        {
            foreach (var t in trays) User32.ShowWindow(t, 5);   //SW_SHOW on abort
            RecoveryJournal.MarkFailed(entry.Id, ex.Message);
            return ChangeResult.Fail(ex.Message);
        }
    }

    public static string Restore(JournalEntry? e)
    {
        // The trays are shown even with no entry, so a null entry still brings the taskbar back.
        foreach (var t in TrayWindows()) User32.ShowWindow(t, 5);
        if (e is null) return "Windows taskbar shown";
        // Only undo the auto-hide bit when we know OUR hide changed it -
        // otherwise leave the user's setting alone.
        if (int.TryParse(e.Original.GetValueOrDefault("state"), out var s0) &&
            int.TryParse(e.Applied.GetValueOrDefault("state"), out var s1))
        {
            var cur = GetState();
            // Example: original 0, applied 1, current 1, so state 0 is set back. If the user has
            // since changed the state, cur != s1 and it is left alone. If it was already 1, s0 ==
            // s1 and nothing changes.
            if (cur == s1 && cur != s0) SetState(s0);
        }
        RecoveryJournal.MarkRestored(e.Id, "taskbar shown, auto-hide preference restored");
        return "Windows taskbar restored";
    }
}

using System.Runtime.InteropServices;
using SyveRel.Core.Native;

namespace SyveRel.Core.Changes;

/// <summary>Bookkeeping for a window-rule / foreground highlight.</summary>
public sealed class WindowStyleSpec
{
    public string? BorderColor { get; set; }
    public string? CaptionColor { get; set; }
    public string? TextColor { get; set; }
    public bool? DarkMode { get; set; }
    public int? Corner { get; set; }
    public int? Backdrop { get; set; }
    public int? Opacity { get; set; }
    public bool? Topmost { get; set; }
}

/// <summary>
/// DWM attributes, transparency and Always On Top on another application's window. The original
/// extended style and alpha are journaled (kind "window.style", Target = the hwnd) before anything
/// is set, so Restore can put the window back even after a crash.
/// </summary>
public static class WindowStyleChange
{
    /// <summary>Applies each attribute the spec sets; returns attribute → "OK" or the error ("window" when the window cannot be styled at all).</summary>
    public static Dictionary<string, string> Apply(nint hwnd, WindowStyleSpec spec)
    {
        var result = new Dictionary<string, string>();
        if (!User32.IsWindow(hwnd)) { result["window"] = "Window closed"; return result; }
        // Only a window known to be elevated, styled from a non-elevated client, is refused. A
        // null (unknown) result goes ahead.
        if (Kernel32.IsElevated(User32.GetPid(hwnd)) == true && !Kernel32.CurrentProcessElevated())
        { result["window"] = "Unsupported: elevated window"; return result; }

        // Captured before any change. Restore uses its WS_EX_LAYERED and WS_EX_TOPMOST bits.
        long ex = User32.GetExStyle(hwnd);
        var original = new Dictionary<string, string> { ["exStyle"] = ex.ToString() };
        uint key = 0, flags = 0;
        byte alpha = 255;
        // Alpha is recorded only for a window that is already layered and readable. Otherwise
        // Restore uses 255 or removes the layered style.
        if ((ex & User32.WS_EX_LAYERED) != 0 && User32.GetLayeredWindowAttributes(hwnd, ref key, ref alpha, ref flags))
            original["alpha"] = alpha.ToString();
        // Target is the handle as a decimal Int64; Restore parses it back with long.Parse.
        var entry = RecoveryJournal.Begin("window.style", hwnd.ToInt64().ToString(), JournalScope.Session, original);

        void SetDwm(string name, int attribute, int? value)
        {
            // A null value is not in the spec. It is skipped with no result entry, so Restore
            // leaves it alone.
            if (value is not int v) return;
            int hr = Dwm.SetInt(hwnd, attribute, v);
            result[name] = hr == 0 ? "OK" : $"Error 0x{hr:X8}";
        }
        // "none" in any case, trimmed, maps to DWMWA_COLOR_NONE. Unreadable hex gives null and
        // leaves the border untouched.
        SetDwm("border", Dwm.DWMWA_BORDER_COLOR, string.Equals(spec.BorderColor?.Trim(), "none", StringComparison.OrdinalIgnoreCase) ? Dwm.DWMWA_COLOR_NONE : ColorRef(spec.BorderColor));
        SetDwm("caption", Dwm.DWMWA_CAPTION_COLOR, ColorRef(spec.CaptionColor));
        SetDwm("text", Dwm.DWMWA_TEXT_COLOR, ColorRef(spec.TextColor));
        SetDwm("dark", Dwm.DWMWA_USE_IMMERSIVE_DARK_MODE, spec.DarkMode is bool d ? (d ? 1 : 0) : null);
        SetDwm("corner", Dwm.DWMWA_WINDOW_CORNER_PREFERENCE, spec.Corner);
        SetDwm("backdrop", Dwm.DWMWA_SYSTEMBACKDROP_TYPE, spec.Backdrop);
        if (spec.Opacity is int opacity)
        {
            // The layered style must be present before SetLayeredWindowAttributes takes an alpha.
            User32.SetExStyle(hwnd, User32.GetExStyle(hwnd) | User32.WS_EX_LAYERED);
            // Example: 50 gives 50*255/100 = 127 with integer division. 150 clamps to 100, giving
            // 255.
            result["opacity"] = User32.SetLayeredWindowAttributes(hwnd, 0, (byte)(Math.Clamp(opacity, 0, 100) * 255 / 100), User32.LWA_ALPHA)
                ? "OK" : "Error " + Marshal.GetLastWin32Error();
        }
        if (spec.Topmost is bool top)
            result["topmost"] = User32.SetWindowPos(hwnd, top ? User32.HWND_TOPMOST : User32.HWND_NOTOPMOST, 0, 0, 0, 0,
                                    User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE)
                ? "OK" : "Error " + Marshal.GetLastWin32Error();

        // A re-apply adds to what the active entry already applied, so Restore still undoes all of it.
        var applied = new Dictionary<string, string>(entry.Applied);
        // Only attributes that succeeded are recorded, so Restore never resets one that failed.
        foreach (var (name, outcome) in result) if (outcome == "OK") applied[name] = outcome;
        // The entry is marked failed only when nothing has succeeded, in this call or an earlier
        // one.
        if (applied.Count > 0) RecoveryJournal.MarkApplied(entry.Id, applied);
        else RecoveryJournal.MarkFailed(entry.Id, string.Join(", ", result.Select(kv => kv.Key + "=" + kv.Value)));
        return result;
    }

    /// <summary>Puts back each attribute the entry applied: system default colours, corners and backdrop, the original alpha and z-order.</summary>
    public static string Restore(JournalEntry e)
    {
        nint hwnd = new(long.Parse(e.Target));
        if (!User32.IsWindow(hwnd))
        {
            // A closed window has nothing left to undo, so the entry is closed as restored.
            RecoveryJournal.MarkRestored(e.Id, "window already closed");
            return "Window style: window already closed";
        }
        // A missing exStyle reads as 0: neither layered nor topmost.
        long exBefore = long.Parse(e.Original.GetValueOrDefault("exStyle") ?? "0");
        bool Was(string name) => e.Applied.ContainsKey(name);
        // Colours go back to the system default, not an earlier custom colour; only the ex style
        // and alpha were journaled.
        if (Was("border")) Dwm.SetInt(hwnd, Dwm.DWMWA_BORDER_COLOR, Dwm.DWMWA_COLOR_DEFAULT);
        if (Was("caption")) Dwm.SetInt(hwnd, Dwm.DWMWA_CAPTION_COLOR, Dwm.DWMWA_COLOR_DEFAULT);
        if (Was("text")) Dwm.SetInt(hwnd, Dwm.DWMWA_TEXT_COLOR, Dwm.DWMWA_COLOR_DEFAULT);
        if (Was("dark")) Dwm.SetInt(hwnd, Dwm.DWMWA_USE_IMMERSIVE_DARK_MODE, 0);
        if (Was("corner")) Dwm.SetInt(hwnd, Dwm.DWMWA_WINDOW_CORNER_PREFERENCE, 0);
        if (Was("backdrop")) Dwm.SetInt(hwnd, Dwm.DWMWA_SYSTEMBACKDROP_TYPE, 0);
        if (Was("opacity"))
        {
            // If the window was not layered before, the style is removed. Otherwise the journaled
            // alpha is set, or 255 when none was recorded.
            if ((exBefore & User32.WS_EX_LAYERED) == 0) User32.SetExStyle(hwnd, User32.GetExStyle(hwnd) & ~User32.WS_EX_LAYERED);
            else User32.SetLayeredWindowAttributes(hwnd, 0, byte.Parse(e.Original.GetValueOrDefault("alpha") ?? "255"), User32.LWA_ALPHA);
        }
        // Always On Top is taken from the original ex style, not from what Apply set.
        if (Was("topmost"))
            User32.SetWindowPos(hwnd, (exBefore & User32.WS_EX_TOPMOST) != 0 ? User32.HWND_TOPMOST : User32.HWND_NOTOPMOST, 0, 0, 0, 0,
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE);
        RecoveryJournal.MarkRestored(e.Id, "window appearance restored");
        return "Window appearance restored";
    }

    /// <summary>"#RRGGBB" as a COLORREF (0x00BBGGRR); null when unset or unreadable.</summary>
    private static int? ColorRef(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || !int.TryParse(hex.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out int rgb)) return null;
        // Example: "#112233" parses to 0x112233 and becomes 0x00332211.
        return ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
    }
}

namespace SyveRel.Core.Config;

/// <summary>A key combination; <see cref="Key"/> holds a WPF Key name ("F12", "RightShift").</summary>
public sealed class HotkeySpec
{
    public string Key { get; set; } = "";
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public bool Win { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>Readable form, e.g. "Ctrl + Alt + F12".</summary>
    public string Display()
    {
        // A disabled spec or an empty key shows "Off", whatever modifiers are set.
        if (!Enabled || Key.Length == 0) return "Off";
        var parts = new List<string>();
        // Modifiers always come out in the order Ctrl, Alt, Shift, Win.
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        // Only "RightShift" is reworded; other key names are shown as stored.
        parts.Add(Key == "RightShift" ? "Right Shift" : Key);
        return string.Join(" + ", parts);
    }
}

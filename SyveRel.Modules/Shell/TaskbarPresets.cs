/*
 * Fills a TaskbarConfig from a named look. Apply records the name and lets a switch pass fixed
 * values to Set. It then copies the current theme's background and accent onto the config and
 * marks the taskbar section changed in ConfigStore. Set writes sixteen look and behaviour fields
 * in one call, so each preset case states every one of them.
 */
using SyveRel.Core.Config;

namespace SyveRel.Modules.Shell;

/// <summary>Built-in dock presets. Applying one fills TaskbarConfig with look/behaviour values;
/// position, monitor and auto-hide are deliberately left untouched (they are personal, not stylistic).</summary>
public static class TaskbarPresets
{
    /// <summary>
    /// The list has six names but the switch has five cases; "Custom" deliberately has none, so
    /// picking it keeps whatever values the user already tuned.
    /// </summary>
    public static readonly string[] Names =
        { "Windows Minimal", "Floating Dock", "Glass Bar", "Compact Bar", "Full Width", "Custom" };

    /// <summary>
    /// The config is changed in place. Any name without a case, "Custom" included, updates only
    /// Preset, Background and BorderColor; the sixteen Set fields keep their previous values. Touch
    /// still runs for every name.
    /// </summary>
    public static void Apply(TaskbarConfig c, string name)
    {
        string accent = ConfigStore.Instance.Profile.Theme.Accent;
        string bg = ConfigStore.Instance.Profile.Theme.Background;
        c.Preset = name;
        switch (name)
        {
            case "Windows Minimal":
                Set(c, height: 48, width: 0, radius: 8, edge: 6, opacity: 0.92, blur: false,
                    border: 1, bOp: 0.12, icon: 26, spacing: 6, align: "Center", hover: "None",
                    clock: true, date: true, sys: false, reserve: false);
                break;
            case "Floating Dock":
                Set(c, height: 62, width: 0, radius: 20, edge: 12, opacity: 0.82, blur: false,
                    border: 1, bOp: 0.35, icon: 36, spacing: 10, align: "Center", hover: "Lift",
                    clock: true, date: true, sys: true, reserve: false);
                break;
            case "Glass Bar":
                Set(c, height: 54, width: 70, radius: 14, edge: 10, opacity: 0.45, blur: true,
                    border: 1, bOp: 0.25, icon: 30, spacing: 8, align: "Center", hover: "Glow",
                    clock: true, date: true, sys: true, reserve: false);
                break;
            case "Compact Bar":
                Set(c, height: 38, width: 0, radius: 10, edge: 6, opacity: 0.9, blur: false,
                    border: 0, bOp: 0, icon: 22, spacing: 4, align: "Center", hover: "Grow",
                    clock: true, date: false, sys: false, reserve: false);
                break;
            case "Full Width":
                Set(c, height: 48, width: 100, radius: 0, edge: 0, opacity: 0.95, blur: false,
                    border: 0, bOp: 0, icon: 28, spacing: 6, align: "Left", hover: "Lift",
                    clock: true, date: true, sys: true, reserve: true);
                break;
        }
        // This runs after every case, so a preset's colours always follow the theme that is
        // current when Apply is called. The background takes the theme background and the border
        // takes the accent, whatever the preset.
        c.Background = bg;
        c.BorderColor = accent;
        ConfigStore.Instance.Touch("taskbar");
    }

    /// <summary>
    /// Each argument maps to exactly one assignment below, in the same order. The align and hover
    /// values are stored as the plain strings each case passes.
    /// </summary>
    private static void Set(TaskbarConfig c, double height, double width, double radius, double edge,
        double opacity, bool blur, double border, double bOp, double icon, double spacing,
        string align, string hover, bool clock, bool date, bool sys, bool reserve)
    {
        c.Height = height; c.WidthPercent = width; c.CornerRadius = radius; c.EdgeDistance = edge;
        c.Opacity = opacity; c.Blur = blur; c.BorderThickness = border; c.BorderOpacity = bOp;
        c.IconSize = icon; c.IconSpacing = spacing; c.Alignment = align; c.Hover = hover;
        c.ShowClock = clock; c.ShowDate = date; c.ShowSystemInfo = sys; c.ReserveSpace = reserve;
    }
}

/*
 * Builds the settings page for window appearance rules, direct control of open windows and saved
 * window layouts. Build reads the config object P.Windows, and each control writes straight into
 * it, then reports the edit with Ui.Changed("windows"). Three local rebuild functions (rules, open
 * windows, layouts) each clear and refill their own panel. Button handlers call them after
 * changing the config or a window, so the lists on screen stay in step. RuleEditor is shared by
 * the global default profile and every per-application rule.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SyveRel.Core.Config;
using SyveRel.Modules.Shell;
using SyveRel.UI;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace SyveRel.Pages;

public sealed class WindowsPage : PageBase
{
    public override string Id => "windows";
    public override string Title => "Windows";
    public override string Subtitle => "Appearance rules for other applications' windows, direct window control and saved layouts.";
    public override string Glyph => "\uE8A7";

    /// <summary>
    /// Combo-box tables pair a stored value with its label, in display order; a null value means
    /// the rule leaves that attribute unchanged.
    /// </summary>
    static readonly (int? V, string L)[] Corners =
        { (null, "Unchanged"), (0, "Windows default"), (2, "Rounded"), (3, "Small rounded"), (1, "Square") };
    static readonly (int? V, string L)[] Backdrops =
        { (null, "Unchanged"), (1, "None"), (2, "Mica"), (3, "Acrylic"), (4, "Tabbed") };
    static readonly (bool? V, string L)[] DarkModes =
        { (null, "Unchanged"), (true, "Dark"), (false, "Light") };
    static readonly (bool? V, string L)[] TopmostModes =
        { (null, "Unchanged"), (true, "Always on top"), (false, "Normal") };

    /// <summary>
    /// Blank or whitespace-only text becomes null, so an emptied field means "unchanged" rather
    /// than an empty colour, e.g. "  " is stored as null.
    /// </summary>
    static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Every row binds to the given rule through getter and setter lambdas, so edits change that
    /// rule object in place and nothing needs copying back.
    /// </summary>
    FrameworkElement RuleEditor(WindowStyleRule r) => new StackPanel().With(p =>
    {
        p.Children.Add(Ui.Row("Enabled", null, Ui.Toggle(() => r.Enabled, v => r.Enabled = v, "windows")));
        p.Children.Add(Ui.Row("Border uses theme accent", null, Ui.Toggle(() => r.BorderUsesAccent, v => r.BorderUsesAccent = v, "windows")));
        p.Children.Add(Ui.Row("Border colour", "Ignored when accent is used. 'none' hides the border", Ui.Input(() => r.BorderColor ?? "", v => r.BorderColor = NullIfBlank(v), "windows", width: 120)));
        p.Children.Add(Ui.Row("Title bar colour", "Hex, empty = unchanged", Ui.Input(() => r.CaptionColor ?? "", v => r.CaptionColor = NullIfBlank(v), "windows", width: 120)));
        p.Children.Add(Ui.Row("Title text colour", "Hex, empty = unchanged", Ui.Input(() => r.TextColor ?? "", v => r.TextColor = NullIfBlank(v), "windows", width: 120)));
        p.Children.Add(Ui.Row("Dark / light frame", null, Ui.Combo(DarkModes, () => r.DarkMode, v => r.DarkMode = v, "windows")));
        p.Children.Add(Ui.Row("Corners", null, Ui.Combo(Corners, () => r.Corner, v => r.Corner = v, "windows")));
        p.Children.Add(Ui.Row("Backdrop", "Only visible in apps with transparent backgrounds", Ui.Combo(Backdrops, () => r.Backdrop, v => r.Backdrop = v, "windows")));
        // The slider runs from 20 to 100 in steps of 1; a null opacity shows as 100, and any value
        // of 100 or more is stored as null, so full opacity never writes an attribute, while e.g.
        // 85 is stored as the int 85.
        p.Children.Add(Ui.Row("Opacity", "100% = unchanged; may not work with GPU-composited apps",
            Ui.Slider(20, 100, 1, () => r.Opacity ?? 100, v => r.Opacity = v >= 100 ? null : (int)v, v => $"{v:0}%", "windows")));
        p.Children.Add(Ui.Row("Always On Top", null, Ui.Combo(TopmostModes, () => r.Topmost, v => r.Topmost = v, "windows")));
    });

    public override FrameworkElement Build()
    {
        var w = P.Windows;

        var rulesPanel = new StackPanel();
        void RebuildRules()
        {
            rulesPanel.Children.Clear();
            // Iterates a copy of the list, so the loop is unaffected by later changes to w.Rules.
            foreach (var r in w.Rules.ToList())
            {
                var head = new Grid();
                head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                head.Children.Add(Ui.Text(r.Process + ".exe", "TextBrush", "FontHeader", FontWeights.SemiBold, true));
                // The handler captures this rule, removes it from the config, flags the change and
                // redraws the panel so its card disappears.
                var del = Ui.Btn("Delete rule", () => { w.Rules.Remove(r); Ui.Changed("windows"); RebuildRules(); }, "BtnGhost", "\uE74D");
                Grid.SetColumn(del, 1);
                head.Children.Add(del);
                rulesPanel.Children.Add(Ui.Card(head, RuleEditor(r)));
            }
        }
        RebuildRules();

        var newName = new TextBox { Width = 200 };
        var addRow = Ui.HStack(newName,
            new Border { Width = 8 },
            Ui.Btn("Add per-app rule", () =>
            {
                // Trims the input and strips any directory and extension, e.g.
                // "C:\Apps\chrome.exe" becomes "chrome", so rules key on the bare process name.
                var key = Path.GetFileNameWithoutExtension(newName.Text.Trim());
                // Empty names and names already present (compared ignoring case) are ignored
                // without any message.
                if (key.Length == 0 || w.Rules.Any(x => x.Process.Equals(key, StringComparison.OrdinalIgnoreCase))) return;
                // New rules start with the accent border and the "Rounded" corner entry.
                w.Rules.Add(new WindowStyleRule { Process = key, BorderUsesAccent = true, Corner = 2 });
                Ui.Changed("windows"); RebuildRules();
            }, "BtnAccent", "\uE710"),
            Ui.Text("   e.g. chrome, Discord, explorer", "TextFaintBrush", "FontSmall", italic: true));

        var list = new StackPanel();
        void RebuildWindows()
        {
            list.Children.Clear();
            // Shows at most the first 40 windows in the order the tracker yields them.
            foreach (var h in WindowTracker.Enumerate().Take(40))
            {
                string title = Core.Native.User32.GetTitle(h);
                // When the process path cannot be read, the name falls back to "?".
                string proc = Path.GetFileNameWithoutExtension(Core.Native.Kernel32.ProcessPath(Core.Native.User32.GetPid(h)) ?? "?");
                // Flagged only when the target reports elevation and this process does not;
                // because of the == true and != true checks, an unknown result for the target
                // counts as not elevated, and an unknown result for this process counts as not
                // elevated.
                bool elevated = Core.Native.Kernel32.IsElevated(Core.Native.User32.GetPid(h)) == true &&
                                Core.Native.Kernel32.CurrentProcessElevated() != true;
                bool protectedWin = WindowStylerModule.IsProtected(h, proc);
                // Elevation takes priority over protection when both apply.
                string status = elevated ? "Unsupported: elevated window (needs administrator)"
                    : protectedWin ? "Protected: game or fullscreen window (not modified)"
                    : "Supported for standard attributes";
                bool top = WindowOps.IsTopmost(h);

                var info = new StackPanel();
                var titleText = Ui.Text(proc + "  -  " + title, "TextBrush", "FontBase");
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                info.Children.Add(titleText);
                info.Children.Add(Ui.Text(status + (top ? "  ·  ALWAYS ON TOP" : ""), elevated || protectedWin ? "WarnBrush" : "TextFaintBrush", "FontSmall", italic: true));

                // Each button captures this window handle and shows whatever the window operation
                // returns; the topmost toggle reads the current state at click time and rebuilds
                // the list so the ALWAYS ON TOP marker matches.
                var actions = Ui.HStack(
                    Ui.Btn("", () => Toast(WindowOps.SnapWindow(h, WindowOps.Snap.Left)), "BtnGhost", "\uE76B", "Snap left half"),
                    Ui.Btn("", () => Toast(WindowOps.SnapWindow(h, WindowOps.Snap.Right)), "BtnGhost", "\uE76C", "Snap right half"),
                    Ui.Btn("", () => Toast(WindowOps.SnapWindow(h, WindowOps.Snap.TopLeft)), "BtnGhost", "\uE744", "Top-left quarter"),
                    Ui.Btn("", () => Toast(WindowOps.SnapWindow(h, WindowOps.Snap.Center)), "BtnGhost", "\uE799", "Centre"),
                    Ui.Btn("", () => Toast(WindowOps.SnapWindow(h, WindowOps.Snap.Maximize)), "BtnGhost", "\uE740", "Maximise"),
                    Ui.Btn("", () => { Toast("Always On Top: " + WindowOps.SetTopmost(h, !WindowOps.IsTopmost(h))); RebuildWindows(); }, "BtnGhost", "\uE718", "Toggle Always On Top"),
                    Ui.Btn("", () =>
                    {
                        // Uses the module's rule for this process, or the same defaults given to
                        // new rules, and applies it once to this window only.
                        var rule = MM.Get<WindowStylerModule>("windows").RuleFor(proc) ?? new WindowStyleRule { BorderUsesAccent = true, Corner = 2 };
                        var r = Core.Changes.WindowStyleChange.Apply(h, WindowStylerModule.ToSpec(rule));
                        // The toast lists every key/value pair the apply call returned, separated
                        // by commas.
                        Toast("Test result: " + string.Join(", ", r.Select(kv => kv.Key + " " + kv.Value)));
                    }, "BtnGhost", "\uE790", "Test the rule on this window (reverted when the module is disabled)"));

                var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.Children.Add(info);
                Grid.SetColumn(actions, 1);
                row.Children.Add(actions);
                list.Children.Add(row);
            }
        }
        RebuildWindows();

        // Layouts ----------------------------------------------------------
        var layouts = new StackPanel();
        void RebuildLayouts()
        {
            layouts.Children.Clear();
            // Same copy-then-rebuild pattern as the rules panel; each row shows the window count
            // and the save time in the short "g" date format, and Restore reports how many windows
            // it matched and how many were not open.
            foreach (var l in w.Layouts.ToList())
            {
                layouts.Children.Add(Ui.Row(l.Name, $"{l.Windows.Count} windows  ·  saved {l.Saved:g}",
                    Ui.HStack(
                        Ui.Btn("Restore", () => { var (ok, miss) = WindowOps.Restore(l); Toast($"Restored {ok} window(s), {miss} not open"); }, "BtnAccent"),
                        Ui.Btn("Delete", () => { w.Layouts.Remove(l); Ui.Changed("windows"); RebuildLayouts(); }, "BtnGhost"))));
            }
        }
        RebuildLayouts();

        // Suggests the next number, e.g. "Layout 3" when two layouts exist; it is computed once
        // when the page is built and does not change after a save.
        var layoutName = new TextBox { Width = 200, Text = "Layout " + (w.Layouts.Count + 1) };

        // Assembles the sections in display order; the header callback rebuilds the main window,
        // and the animation duration slider runs from 60 to 400 ms in steps of 10, stored as an
        // int.
        return Ui.Page(
            Ui.ModuleHeader("windows", Glyph, () => App.I.Main?.Rebuild()),
            Ui.Section("Global default profile", "Applied to every standard window without its own rule (only while the module is enabled).",
                RuleEditor(w.Default)),
            Ui.Section("Per-application rules", "Example: Chrome uses one appearance, Discord another, File Explorer another.",
                addRow, rulesPanel),
            Ui.Section("Open windows", "Direct control with real compatibility status. Snapping respects the work area and invisible window borders.",
                list, Ui.Wrap(Ui.Btn("Refresh", RebuildWindows, "BtnGhost", "\uE72C"))),
            Ui.Section("Window layouts", "Save positions of all open windows and restore them later (matched by application and window class).",
                Ui.HStack(layoutName,
                    new Border { Width = 8 },
                    Ui.Btn("Save current layout", () =>
                    {
                        // A blank name falls back to "Layout"; Capture records the currently open
                        // windows into a new layout appended to the config.
                        w.Layouts.Add(WindowOps.Capture(layoutName.Text.Trim().Length > 0 ? layoutName.Text.Trim() : "Layout"));
                        Ui.Changed("windows"); RebuildLayouts();
                    }, "BtnAccent", "\uE74E")),
                layouts),
            Ui.Section("Movement animation", null,
                Ui.Row("Animate moves and snaps", null, Ui.Toggle(() => w.AnimateMoves, v => w.AnimateMoves = v, "windows")),
                Ui.Row("Animation duration", "Scaled by the global animation speed", Ui.Slider(60, 400, 10, () => w.AnimationMs, v => w.AnimationMs = (int)v, v => $"{v:0} ms", "windows", 230))),
            Ui.Note("No code is injected into other processes. Attributes are set through documented DWM/Win32 calls from the client; applications that draw their own frame may ignore some of them, and the status shown is what Windows actually reports.", Ui.Pill.Info));
    }
}

/*
 * Builds the settings page for the replacement dock, with bindings that read and write the
 * TaskbarConfig taken from P.Taskbar. It has preset chips, a card for hiding or restoring the
 * Windows taskbar, sections for appearance, icons, clock and behaviour, and an editable list of
 * pinned applications. Edits in the Appearance and Icons sections also set Preset to "Custom", so
 * the chip selection stops naming a preset once a value diverges. The clock and behaviour settings
 * leave Preset alone. The pinned list lives in the `pins` panel created by Build, and BuildPins
 * redraws it in full after every add, reorder, unpin or re-import.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;
using SyveRel.Modules.Shell;
using SyveRel.UI;

namespace SyveRel.Pages;

public sealed class TaskbarPage : PageBase
{
    public override string Id => "taskbar";
    public override string Title => "Taskbar";
    public override string Subtitle =>
        "A fully functional replacement dock. The original Windows taskbar is never modified on disk and is one click away.";
    public override string Glyph => "\uE7C4";

    /// <summary>
    /// Set by Build before the first BuildPins call, so BuildPins must not run before Build.
    /// </summary>
    private StackPanel? pins;

    public override FrameworkElement Build()
    {
        TaskbarConfig t = P.Taskbar;
        // Choosing a named preset copies its values into `t`, while "Custom" only relabels the
        // config. Either way the change is reported and the main window is asked to rebuild, which
        // the null-conditional skips when Main is null.
        StackPanel presets = Ui.Chips(TaskbarPresets.Names, () => t.Preset, v =>
        {
            if (v != "Custom")
                TaskbarPresets.Apply(t, v);
            else
                t.Preset = "Custom";
            Ui.Changed(Id);
            App.I.Main?.Rebuild();
        });

        var monitors = DockWindow.Monitors();
        // The empty id stands for the primary monitor, and the other entries are keyed by device
        // name. A device "\\.\DISPLAY1" at 1920x1080 that is primary is labelled "DISPLAY1
        // 1920x1080 (primary)".
        List<(string Id, string Label)> monitorItems = new() { ("", "Primary monitor") };
        monitorItems.AddRange(monitors.Select((m, i) =>
            ( m.Device, $"{m.Device.Replace(@"\\.\", "")}  {m.Full.Width}x{m.Full.Height}{(m.Primary ? " (primary)" : "")}")));

        var hideCard = Ui.Section("Original Windows taskbar",
            "Hiding is optional, journaled and session-only: it comes back when you disable the dock, exit, use Emergency Stop or Recovery, when the client crashes (watchdog), or when Explorer restarts.",
            Ui.Row("Hide the Windows taskbar while the dock runs", "Uses auto-hide + hide; the previous auto-hide setting is restored",
                Ui.Toggle(() => t.HideWindowsTaskbar, v => t.HideWindowsTaskbar = v, "taskbar")),
            Ui.Wrap(Ui.Btn("Show Windows taskbar now", () =>
            {
                // The setting is cleared before restoring. The most recent active "taskbar.hidden"
                // journal entry, which is null if there is none, is passed to
                // TaskbarChange.Restore, and its returned text is shown as a toast.
                t.HideWindowsTaskbar = false;
                Ui.Changed(Id);
                var entry = RecoveryJournal.Active("taskbar.hidden").LastOrDefault();
                string note = TaskbarChange.Restore(entry);
                Toast(note, false);
                App.I.Main?.Rebuild();
            }, "BtnAccent", "\uE7C4")),
            Ui.Text("Current state: Windows taskbar is " + (TaskbarChange.IsHidden() ? "HIDDEN" : "visible") + ".",
                "TextDimBrush", "FontSmall", null, true));

        var appearance = Ui.Section("Appearance", null,
            Ui.Row("Background", null, Ui.ColorField(() => t.Background, v => { t.Background = v; t.Preset = "Custom"; }, "taskbar")),
            Ui.Row("Opacity", null, Ui.Slider(0.2, 1.0, 0.02, () => t.Opacity, v => { t.Opacity = v; t.Preset = "Custom"; },
                v => $"{v * 100:0}%", "taskbar", 230)),
            Ui.Row("Blur (Acrylic)", "Windows 11 22H2+; Windows draws the corners when on",
                Ui.Toggle(() => t.Blur, v => { t.Blur = v; t.Preset = "Custom"; }, "taskbar")),
            Ui.Row("Height", null, Ui.Slider(32, 96, 1, () => t.Height, v => { t.Height = v; t.Preset = "Custom"; }, v => $"{v:0} px", "taskbar", 230)),
            Ui.Row("Width", "0 = fit to content", Ui.Slider(0, 100, 1, () => t.WidthPercent, v => { t.WidthPercent = v; t.Preset = "Custom"; },
                v => v < 1 ? "Auto" : $"{v:0}%", "taskbar", 230)),
            Ui.Row("Corner radius", null, Ui.Slider(0, 32, 1, () => t.CornerRadius, v => { t.CornerRadius = v; t.Preset = "Custom"; }, v => $"{v:0} px", "taskbar", 230)),
            Ui.Row("Floating distance", "Gap to the screen edge", Ui.Slider(0, 48, 1, () => t.EdgeDistance, v => { t.EdgeDistance = v; t.Preset = "Custom"; }, v => $"{v:0} px", "taskbar", 230)),
            Ui.Row("Border thickness", null, Ui.Slider(0, 4, 0.5, () => t.BorderThickness, v => { t.BorderThickness = v; t.Preset = "Custom"; }, v => $"{v:0.#} px", "taskbar", 230)),
            Ui.Row("Border colour", null, Ui.ColorField(() => t.BorderColor, v => { t.BorderColor = v; t.Preset = "Custom"; }, "taskbar")),
            Ui.Row("Border opacity", null, Ui.Slider(0, 1, 0.05, () => t.BorderOpacity, v => { t.BorderOpacity = v; t.Preset = "Custom"; }, v => $"{v * 100:0}%", "taskbar", 230)));

        var icons = Ui.Section("Icons", null,
            Ui.Row("Icon size", null, Ui.Slider(16, 64, 1, () => t.IconSize, v => { t.IconSize = v; t.Preset = "Custom"; }, v => $"{v:0} px", "taskbar", 230)),
            Ui.Row("Icon spacing", null, Ui.Slider(0, 24, 1, () => t.IconSpacing, v => { t.IconSpacing = v; t.Preset = "Custom"; }, v => $"{v:0} px", "taskbar", 230)),
            Ui.Row("Alignment", null, Ui.Combo(new[] { "Left", "Center", "Right" }, () => t.Alignment, v => { t.Alignment = v; t.Preset = "Custom"; }, "taskbar", 230)),
            Ui.Row("Hover animation", null, Ui.Combo(new[] { "None", "Lift", "Grow", "Glow" }, () => t.Hover, v => { t.Hover = v; t.Preset = "Custom"; }, "taskbar", 230)));

        var clock = Ui.Section("Clock, date and info", null,
            Ui.Row("Show clock", null, Ui.Toggle(() => t.ShowClock, v => { t.ShowClock = v; }, "taskbar")),
            Ui.Row("Clock format", ".NET format, e.g. HH:mm, h:mm tt, HH:mm:ss", Ui.Input(() => t.ClockFormat, v => { t.ClockFormat = v; }, "taskbar", 160, false)),
            Ui.Row("Clock size", null, Ui.Slider(9, 20, 0.5, () => t.ClockSize, v => { t.ClockSize = v; }, v => $"{v:0.#} pt", "taskbar", 230)),
            Ui.Row("Show date", null, Ui.Toggle(() => t.ShowDate, v => { t.ShowDate = v; }, "taskbar")),
            Ui.Row("Date format", "e.g. ddd d MMM, dd/MM/yyyy", Ui.Input(() => t.DateFormat, v => { t.DateFormat = v; }, "taskbar", 160, false)),
            Ui.Row("System info (CPU / RAM)", "Real values, refreshed every 2 s", Ui.Toggle(() => t.ShowSystemInfo, v => { t.ShowSystemInfo = v; }, "taskbar")));

        var behaviour = Ui.Section("Behaviour", null,
            Ui.Row("Monitor", null, Ui.Combo(monitorItems, () => t.MonitorId, v => t.MonitorId = v, "taskbar", 280)),
            Ui.Row("Auto-hide", "Slides away; touch the bottom edge to show", Ui.Toggle(() => t.AutoHide, v => { t.AutoHide = v; }, "taskbar")),
            Ui.Row("Reserve screen space", "Documented AppBar API: maximised windows stop above the dock", Ui.Toggle(() => t.ReserveSpace, v => { t.ReserveSpace = v; }, "taskbar")),
            Ui.Row("Start button", "Opens the Windows Start menu", Ui.Toggle(() => t.ShowStartButton, v => { t.ShowStartButton = v; }, "taskbar")),
            Ui.Row("Show running applications", null, Ui.Toggle(() => t.ShowRunning, v => { t.ShowRunning = v; }, "taskbar")));

        // The panel must exist before BuildPins, which dereferences `pins` with the null-forgiving
        // operator.
        pins = new StackPanel();
        BuildPins(t);
        var pinsCard = Ui.Section("Pinned applications",
            "Click launches; when running, click switches to it (again minimises). Right-click an icon on the dock for its windows, pin/unpin and close.",
            pins,
            Ui.Wrap(Ui.Btn("Add application", () =>
            {
                OpenFileDialog dlg = new() { Filter = "Programs and shortcuts (*.exe;*.lnk)|*.exe;*.lnk" };
                // ShowDialog returns a nullable bool, so only an explicit true adds a pin. Cancel
                // or close returns with nothing changed.
                if (dlg.ShowDialog() != true)
                    return;
                // The display name is the file name without its extension, so C:\Tools\editor.exe
                // is pinned as "editor".
                t.Pinned.Add(new PinnedApp { Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName), Path = dlg.FileName });
                Ui.Changed(Id);
                BuildPins(t);
            }, "BtnAccent", "\uE710"),
                Ui.Btn("Re-import Windows taskbar pins", () =>
                {
                    // Re-import clears the imported flag and the whole list. If the taskbar module
                    // exists and is running, it is then disabled and re-enabled, so it starts
                    // again with PinsImported false. Checking IsCreated before Get avoids fetching
                    // a module that was never created.
                    t.PinsImported = false;
                    t.Pinned.Clear();
                    Ui.Changed(Id);
                    if (MM.IsCreated("taskbar") && MM.Get("taskbar").Running)
                    {
                        MM.SetEnabled("taskbar", false);
                        MM.SetEnabled("taskbar", true);
                    }
                    BuildPins(t);
                }, "BtnGhost", "\uE72C")));

        return Ui.Page(
            Ui.ModuleHeader("taskbar", "\uE7C4", () => App.I.Main?.Rebuild()),
            Ui.Section("Presets", null, presets),
            hideCard, appearance, icons, clock, behaviour, pinsCard,
            Ui.Note("Limitations: the dock does not host the Windows notification-area (tray) icons or Windows widgets. Keep the Windows taskbar visible if you need them.",
                Ui.Pill.Info));
    }

    private void BuildPins(TaskbarConfig t)
    {
        // Every call discards all rows and recreates them from `t.Pinned`, so the rows always
        // match the current order.
        pins!.Children.Clear();
        for (int i = 0; i < t.Pinned.Count; i++)
        {
            // `idx` copies the loop variable so each row's buttons capture their own position. The
            // indexes are only valid for this build, which is why every mutating button calls
            // BuildPins again.
            int idx = i;
            PinnedApp p = t.Pinned[i];
            var img = new Image
            {
                Width = 22,
                Height = 22,
                Source = IconCache.ForFile(p.Path),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid row = new()
            {
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The layout has three columns: an auto-sized icon, a star column where the name and
            // path trim with an ellipsis, and auto-sized action buttons.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(img);
            var name = Ui.Text(p.Name + "   " + p.Path, "TextBrush", "FontBase");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var actions = Ui.HStack(
                Ui.Btn("", () =>
                {
                    // Moving left swaps the item with its predecessor, so the item at 2 trades
                    // places with the one at 1. On the first row this does nothing.
                    if (idx > 0)
                    {
                        (t.Pinned[idx - 1], t.Pinned[idx]) = (t.Pinned[idx], t.Pinned[idx - 1]);
                        Ui.Changed(Id);
                        BuildPins(t);
                    }
                }, "BtnGhost", "\uE70E", "Move left"),
                Ui.Btn("", () =>
                {
                    // Moving right swaps with the next item. On the last row this does nothing.
                    if (idx < t.Pinned.Count - 1)
                    {
                        (t.Pinned[idx + 1], t.Pinned[idx]) = (t.Pinned[idx], t.Pinned[idx + 1]);
                        Ui.Changed(Id);
                        BuildPins(t);
                    }
                }, "BtnGhost", "\uE70D", "Move right"),
                Ui.Btn("", () => DockWindow.Launch(p.Path, p.Args), "BtnGhost", "\uE768", "Launch"),
                Ui.Btn("", () =>
                {
                    // Removing shifts every later item down one place, and the rebuild gives their
                    // buttons the new indexes.
                    t.Pinned.RemoveAt(idx);
                    Ui.Changed(Id);
                    BuildPins(t);
                }, "BtnGhost", "\uE74D", "Unpin"));
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);
            pins.Children.Add(row);
        }
        // An empty list shows a hint instead of rows, so the card is never blank.
        if (t.Pinned.Count == 0)
        {
            pins.Children.Add(Ui.Text("No pinned apps. Your current Windows taskbar pins are imported the first time the dock starts.",
                "TextDimBrush", "FontBase", null, true));
        }
    }
}

/*
 * Builds the settings page for the gaming module: a status readout, three mode combos, detection
 * toggles, two editable name lists and keep-active checkboxes, all bound to the config object
 * P.Gaming. Every edit writes straight into that config and signals Ui.Changed("gaming"). Some
 * edits also re-run the detector's Evaluate or call MM.SetMode, so the active mode follows the
 * change at once. The local Refresh function redraws the status text and is called after the edits
 * that can move the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyveRel.Core.Config;
using SyveRel.Modules.Gaming;
using SyveRel.UI;

namespace SyveRel.Pages;

/// <summary>Smart Gaming Mode UI: manual overrides, detection sources and the "keep active" list.</summary>
public sealed class GamingPage : PageBase
{
    public override string Id => "gaming";
    public override string Title => "Gaming";
    public override string Subtitle => "Smart Gaming Mode: the client gets out of the way automatically when you play.";
    public override string Glyph => "\uE7FC";

    public override FrameworkElement Build()
    {
        // Every closure below captures this config reference, so edits made anywhere on the page
        // land in the same object.
        var g = P.Gaming;
        var status = Ui.Text("", "TextBrush", "FontBase", null, true);
        void Refresh()
        {
            // Get is only called after IsCreated reports the module exists. Otherwise the detector
            // stays null and the status falls back to "none" and "detection off".
            var detector = MM.IsCreated("gaming") ? MM.Get<GameDetector>("gaming") : null;
            status.Text = $"Mode now: {MM.Mode}  ({MM.ModeReason})\n" +
                          $"Game: {detector?.CurrentGame ?? "none"}   ·   Last check: {detector?.LastDecision ?? "detection off"}";
        }
        // Fills the status once so the page shows something before any button is pressed.
        Refresh();

        // Value is the string stored in config and later turned into a mode by GameDetector.Parse.
        // Display is only the combo text.
        var modes = new (string Value, string Display)[]
        {
            ("Full", "FULL - everything you enabled"),
            ("Balanced", "BALANCED - reduced background activity"),
            ("Gaming", "GAMING - visual & background modules stop"),
            ("UltraLite", "ULTRA LITE - essentials + recovery only"),
        };

        // List editor shared by both lists (user games / exclusions) with an 'add current window' button.
        StackPanel ListEditor(List<string> list, string hint)
        {
            var panel = new StackPanel();
            var items = new WrapPanel();
            // Rebuilds every chip from scratch, iterating a snapshot copy of the list.
            void Build()
            {
                items.Children.Clear();
                foreach (var name in list.ToList())
                {
                    // Each chip captures its own name, removes it, marks the config changed and
                    // redraws the chips.
                    var chip = Ui.Btn(name + "  ✕", () => { list.Remove(name); Ui.Changed("gaming"); Build(); });
                    chip.Margin = new Thickness(0, 6, 6, 0);
                    chip.Padding = new Thickness(10, 4, 10, 4);
                    items.Children.Add(chip);
                }
            }
            void Add(string name)
            {
                // Input is trimmed, then reduced to a bare file name without extension. For
                // example, "C:\Games\Foo.exe" becomes "Foo" and "Foo.bar.exe" becomes "Foo.bar".
                // Empty results and case-insensitive duplicates are ignored, so "foo" is not added
                // when "Foo" is already present.
                name = System.IO.Path.GetFileNameWithoutExtension(name.Trim());
                if (name.Length > 0 && !list.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(name);
                    Ui.Changed("gaming");
                    Build();
                }
            }
            Build();

            var box = new TextBox { Width = 200 };
            // Enter and the Add button share one path. The box is cleared even when Add rejects
            // the name.
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Add(box.Text); box.Text = ""; } };
            panel.Children.Add(Ui.HStack(box,
                new Border { Width = 8 },
                Ui.Btn("Add", () => { Add(box.Text); box.Text = ""; }, "BtnAccent"),
                Ui.Btn("Browse .exe", () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Programs (*.exe)|*.exe" };
                    // ShowDialog returns a nullable bool, so only an explicit true counts. The
                    // full path it yields is passed to Add, which strips it down to the exe name.
                    if (dlg.ShowDialog() == true) Add(dlg.FileName);
                }),
                Ui.Text("  " + hint, "TextFaintBrush", "FontSmall", null, true)));
            panel.Children.Add(items);
            return panel;
        }

        // Keep-active checkboxes.
        var keepItems = new (string Id, string Label)[]
        {
            ("fps", "FPS counter"), ("hud", "Performance HUD"), ("wallpaper.live", "Live wallpaper"),
            ("windows", "Window styling"), ("taskbar", "Custom taskbar (Ultra Lite)"),
        };
        var keepGrid = new WrapPanel();
        foreach (var (id, label) in keepItems)
        {
            // The ids are the strings stored in KeepActive, so a checkbox starts ticked when its
            // id is already in the list.
            var cb = new CheckBox { Content = label, IsChecked = g.KeepActive.Contains(id), Margin = new Thickness(0, 8, 22, 0) };
            cb.Click += (_, _) =>
            {
                if (cb.IsChecked == true)
                {
                    // The Contains guard keeps the id from being added twice.
                    if (!g.KeepActive.Contains(id)) g.KeepActive.Add(id);
                }
                else g.KeepActive.Remove(id);
                Ui.Changed("gaming");
                // Calls SetMode with the unchanged mode and reason, so whatever SetMode applies is
                // redone with the edited keep-active list.
                MM.SetMode(MM.Mode, MM.ModeReason);
            };
            keepGrid.Children.Add(cb);
        }

        // The normal-mode combo re-evaluates through the detector only when the module is enabled.
        // Otherwise it sets the parsed mode directly with the reason "Normal mode". The game-mode
        // combo only saves. The override combo saves and refreshes the status without
        // re-evaluating.
        return Ui.Page(
            Ui.ModuleHeader("gaming", "\uE7FC"),
            Ui.Section("Status", null,
                status,
                Ui.Wrap(Ui.Btn("Check now", () => { if (MM.IsCreated("gaming")) MM.Get<GameDetector>("gaming").Evaluate(); Refresh(); }, "BtnGhost", "\uE72C"))),
            Ui.Section("Modes", null,
                Ui.Row("Normal mode", "Used when no game is running", Ui.Combo(modes, () => g.NormalMode, v => { g.NormalMode = v; Ui.Changed("gaming"); if (MM.IsEnabled("gaming")) MM.Get<GameDetector>("gaming").Evaluate(); else MM.SetMode(GameDetector.Parse(v), "Normal mode"); Refresh(); }, width: 320)),
                Ui.Row("Mode while gaming", null, Ui.Combo(modes, () => g.GameMode, v => g.GameMode = v, "gaming", width: 320)),
                Ui.Row("Manual override", "Prevents false detection either way", Ui.Combo(new[]
                    { ("Auto", "Automatic"), ("ForceGame", "Always game mode"), ("ForceNormal", "Never game mode") },
                    () => g.Override, v => { g.Override = v; Ui.Changed("gaming"); Refresh(); }, width: 320))),
            Ui.Section("Detection", "Non-invasive: only the foreground window, its executable name/path and fullscreen state are checked. Game memory is never read, other apps are never closed, security settings are never touched.",
                Ui.Row("Automatic detection", null, Ui.Toggle(() => g.AutoDetect, v => g.AutoDetect = v, "gaming")),
                Ui.Row("Fullscreen / borderless windows", "Also uses Windows' Direct3D full-screen notification state", Ui.Toggle(() => g.DetectFullscreen, v => g.DetectFullscreen = v, "gaming")),
                Ui.Row("Game library folders", "Steam, Epic, GOG, Xbox, Riot, Ubisoft, EA, Battle.net...", Ui.Toggle(() => g.DetectLibraryFolders, v => g.DetectLibraryFolders = v, "gaming")),
                Ui.Text("Your games (always detected):", "TextBrush", "FontBase", FontWeights.SemiBold),
                ListEditor(g.Games, "exe name, e.g. RobloxPlayerBeta"),
                Ui.Text("Never treat as a game:", "TextBrush", "FontBase", FontWeights.SemiBold),
                ListEditor(g.Exclusions, "e.g. browsers and video players")),
            Ui.Section("Keep active while gaming", "Everything else that is visual or in the background is suspended in Gaming / Ultra Lite mode and restored when the game closes.", keepGrid),
            Ui.Note("When a game starts: live wallpaper playback stops and its helper process exits (decoder memory released), dock animations and system-info polling stop, window styling stops listening, HUD/monitoring polling halves, and online wallpaper browsing is idle. When the game process exits, the previous mode and every module state come back.", Ui.Pill.Info));
    }
}

/*
 * Builds two WPF settings pages as element trees. One page manages named profiles: it lists,
 * activates, duplicates, renames, resets, deletes and creates them, and exports or imports profile
 * packages. The other covers startup, hotkeys, the recovery journal, privacy and about text. Each
 * Build reads ConfigStore.Instance once, and button callbacks change the store and then call
 * Rebuild on the main window, if there is one, so the page is redrawn from the new state. Changing
 * what the active profile holds follows one order: store update, ThemeEngine.Apply,
 * MM.ReloadProfile, rebuild. Import is two-step: Preview fills previewHost, then Apply plus
 * CreateProfile store the result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Changes;
using SyveRel.Core.Recovery;
using SyveRel.Modules;
using SyveRel.UI;

namespace SyveRel.Pages;

/// <summary>
/// Page for profiles; Build is rerun after every change, so no profile list is kept between calls.
/// </summary>
public sealed class ProfilesPage : PageBase
{
    public override string Id => "profiles";
    public override string Title => "Profiles";
    public override string Subtitle => "Named setups saved automatically. Share them as validated .omerprofile files.";
    public override string Glyph => "\uE77B";

    public override FrameworkElement Build()
    {
        var store = ConfigStore.Instance;

        var list = new StackPanel();
        foreach (var name in ConfigStore.ListProfiles())
        {
            // Each button closure below captures its own profile name n.
            var n = name;
            // Names are matched case-insensitively, the same OrdinalIgnoreCase rule the collision
            // checks use, so "Work" and "work" count as one profile.
            var active = n.Equals(store.Profile.Name, StringComparison.OrdinalIgnoreCase);
            var actions = Ui.HStack();
            // The active profile gets no Activate button and, below, no Delete button, so the
            // running profile cannot be deleted from this page.
            if (!active) actions.Children.Add(Ui.Btn("Activate", () => SwitchTo(n), "BtnAccent"));
            actions.Children.Add(Ui.Btn("Duplicate", () =>
                {
                    // PromptName returns an empty string when the dialog is closed without OK, so
                    // length zero means cancel.
                    var copy = PromptName("Duplicate profile", n + " copy");
                    if (copy.Length == 0) return;
                    if (ConfigStore.ListProfiles().Contains(copy, StringComparer.OrdinalIgnoreCase)) { Toast("A profile with that name exists", true); return; }
                    // For the active profile the copy comes from the in-memory store.Profile
                    // through JsonStore.Clone; any other profile is read with LoadProfile. The
                    // result then gets the new name before CreateProfile.
                    var clone = active ? JsonStore.Clone(store.Profile) : ConfigStore.LoadProfile(n);
                    clone.Name = copy;
                    store.CreateProfile(clone);
                    App.I.Main?.Rebuild();
                }));
            actions.Children.Add(Ui.Btn("Rename", () =>
                {
                    var newName = PromptName("Rename profile", n);
                    // Empty input (cancel) does nothing; a non-empty name that RenameProfile
                    // rejects with false shows the error toast instead of rebuilding.
                    if (newName.Length > 0 && store.RenameProfile(n, newName)) App.I.Main?.Rebuild(); else if (newName.Length > 0) Toast("Rename failed (name taken?)", true);
                }));
            actions.Children.Add(Ui.Btn("Reset", () =>
                {
                    // Any answer other than OK aborts the reset.
                    if (MessageBox.Show($"Reset profile '{n}' to defaults? Pinned apps and layouts are cleared too.", "Reset profile", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    // The fresh default profile keeps the name n, so it takes the same slot.
                    var fresh = Defaults.CreateProfile(n);
                    // Only the active profile needs ThemeEngine.Apply and MM.ReloadProfile; an
                    // inactive one is just stored through CreateProfile.
                    if (active)
                    {
                        store.ReplaceProfile(fresh);
                        ThemeEngine.Apply();
                        MM.ReloadProfile();
                    }
                    else store.CreateProfile(fresh);
                    App.I.Main?.Rebuild();
                }));
            if (!active) actions.Children.Add(Ui.Btn("Delete", () =>
                {
                    if (MessageBox.Show($"Delete profile '{n}'?", "Delete", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        store.DeleteProfile(n);
                        App.I.Main?.Rebuild();
                    }
                }, "BtnGhost", "\uE74D"));

            // The active row carries the "ACTIVE" note; every other row passes null there.
            list.Children.Add(Ui.Row(n, active ? "ACTIVE - changes save automatically" : null, actions));
        }

        var bar = Ui.Wrap(
            Ui.Btn("New profile", () =>
            {
                // Suggested name is based on the current count: with 3 profiles it offers "Profile
                // 4", which can still collide after deletions and is then caught by the check
                // below.
                var name = PromptName("New profile", "Profile " + (ConfigStore.ListProfiles().Count + 1));
                if (name.Length == 0) return;
                // The collision test compares ConfigStore.SafeName of the typed name against the
                // listed names, not the raw text.
                if (ConfigStore.ListProfiles().Contains(ConfigStore.SafeName(name), StringComparer.OrdinalIgnoreCase)) { Toast("A profile with that name exists", true); return; }
                store.CreateProfile(Defaults.CreateProfile(name));
                App.I.Main?.Rebuild();
            }, "BtnAccent", "\uE710"),
            Ui.Btn("Restore defaults (active profile)", () =>
            {
                if (MessageBox.Show("Restore all default settings in the active profile?", "Restore defaults", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                // Keeps the active profile's name, replaces its contents with defaults, then runs
                // the same apply sequence as Reset.
                store.ReplaceProfile(Defaults.CreateProfile(store.Profile.Name));
                ThemeEngine.Apply();
                MM.ReloadProfile();
                App.I.Main?.Rebuild();
            }, "BtnGhost", "\uE777"));

        var profilesCard = Ui.Section("Your profiles", "A profile holds theme, client name, wallpapers, taskbar, window rules, animations, HUD, gaming preferences and keybinds.", list, bar);

        // export / import
        includeMedia = false;
        // includeMedia is set to false just before this, on every Build, so the media toggle
        // starts off each time the page is rebuilt.
        var shareCard = Ui.Section("Export", "Creates a versioned .omerprofile (ZIP with JSON). It never contains passwords, tokens, documents, scripts, commands or program paths; pinned apps and app-launch keybinds are left out.",
            Ui.Row("Include wallpaper / intro media", "Only validated JPG/PNG/GIF/MP4/WebM files. Share only media you have the right to share.", Ui.Toggle(() => includeMedia, v => includeMedia = v)),
            Ui.Wrap(Ui.Btn("Export active profile...", () =>
            {
                // The suggested file name is SafeName of the active profile plus the .omerprofile
                // extension.
                var dlg = new SaveFileDialog { Filter = "CYVENIX profile (*.omerprofile)|*.omerprofile", FileName = ConfigStore.SafeName(store.Profile.Name) + ".omerprofile" };
                if (dlg.ShowDialog() != true) return;
                try
                {
                    // Export returns the media file count and warnings; only the first three
                    // warnings go into the toast, and any exception becomes an error toast.
                    var (media, warnings) = ProfilePackage.Export(store.Profile, dlg.FileName, includeMedia);
                    Toast($"Exported with {media} media file(s). {string.Join(" ", warnings.Take(3))}", false);
                }
                catch (Exception ex) { Toast("Export failed: " + ex.Message, true); }
            }, "BtnAccent", "\uEDE1")));

        // A new preview host is made on each Build and kept in a field so the import callbacks can
        // clear and refill it.
        previewHost = new StackPanel();
        var importCard = Ui.Section("Import", "You see exactly what a profile contains before anything is applied.",
            previewHost,
            Ui.Wrap(Ui.Btn("Choose .omerprofile...", () =>
            {
                var dlg = new OpenFileDialog { Filter = "CYVENIX profile (*.omerprofile)|*.omerprofile" };
                if (dlg.ShowDialog() != true) return;
                // Cleared first so a previous preview or "Rejected" note is replaced, not appended
                // to.
                previewHost.Children.Clear();
                try
                {
                    // If Preview throws, nothing is added except the "Rejected" note from the
                    // catch below; no profile is created.
                    var pv = ProfilePackage.Preview(dlg.FileName);
                    foreach (var line in pv.Summary) previewHost.Children.Add(Ui.Text("• " + line, "TextDimBrush", "FontSmall"));
                    foreach (var w in pv.Warnings) previewHost.Children.Add(Ui.Note(w, Ui.Pill.Warn));
                    // If the package's name already exists, " (imported)" is appended, e.g. an
                    // existing "Gaming" gives "Gaming (imported)"; the user can edit it, so the
                    // buttons re-check.
                    var nameBox = new TextBox { Width = 240, Text = pv.Profile.Name + (ConfigStore.ListProfiles().Contains(pv.Profile.Name, StringComparer.OrdinalIgnoreCase) ? " (imported)" : "") };
                    previewHost.Children.Add(Ui.Row("Save as", null, nameBox));
                    previewHost.Children.Add(Ui.Wrap(
                        Ui.Btn("Import and activate", () =>
                        {
                            // The check runs at click time on SafeName of the box text, since
                            // profiles may have changed after the preview was shown.
                            if (ConfigStore.ListProfiles().Contains(ConfigStore.SafeName(nameBox.Text), StringComparer.OrdinalIgnoreCase)) { Toast("A profile with that name exists", true); return; }
                            Profile profile;
                            // Apply and CreateProfile share one try, so a failure in either shows
                            // a toast and returns before any switch.
                            try { profile = ProfilePackage.Apply(pv, nameBox.Text.Trim()); store.CreateProfile(profile); }
                            catch (Exception ex) { Toast("Import failed: " + ex.Message, true); return; }
                            // Switches using the name on the profile Apply returned, not the raw
                            // box text.
                            SwitchTo(profile.Name);
                        }, "BtnAccent"),
                        Ui.Btn("Import only", () =>
                        {
                            if (ConfigStore.ListProfiles().Contains(ConfigStore.SafeName(nameBox.Text), StringComparer.OrdinalIgnoreCase)) { Toast("A profile with that name exists", true); return; }
                            Profile profile;
                            try { profile = ProfilePackage.Apply(pv, nameBox.Text.Trim()); store.CreateProfile(profile); }
                            catch (Exception ex) { Toast("Import failed: " + ex.Message, true); return; }
                            // Import only leaves the active profile unchanged; the rebuild just
                            // shows the new entry.
                            App.I.Main?.Rebuild();
                            Toast("Imported " + profile.Name, false);
                        }),
                        Ui.Btn("Cancel", () => previewHost.Children.Clear(), "BtnGhost")));
                }
                catch (Exception ex)
                {
                    previewHost.Children.Add(Ui.Note("Rejected: " + ex.Message, Ui.Pill.Bad));
                }
            }, "Btn", "\uE8B5"))
        );

        // The page shows the three cards in this order: profiles, export, import.
        return Ui.Page(profilesCard, shareCard, importCard);
    }

    /// <summary>
    /// Read by the export callback at click time, so the toggle's current value is what Export
    /// receives.
    /// </summary>
    private bool includeMedia;
    /// <summary>
    /// Assigned in Build before any import callback can run, which is why the non-null default is
    /// acceptable.
    /// </summary>
    private StackPanel previewHost = null!;

    /// <summary>
    /// ThemeEngine.Apply and MM.ReloadProfile take no arguments, so they run only after
    /// SwitchProfile has changed the store's active profile; Rebuild then redraws the pages.
    /// </summary>
    private static void SwitchTo(string name)
    {
        var store = ConfigStore.Instance;
        store.SwitchProfile(name);
        ThemeEngine.Apply();
        MM.ReloadProfile();
        App.I.Main?.Rebuild();
        Toast("Profile active: " + name, false);
    }

    /// <summary>
    /// Shows a modal name prompt owned by the main window and returns the trimmed text on OK, or an
    /// empty string if the window is closed any other way.
    /// </summary>
    internal static string PromptName(string title, string initial)
    {
        var w = new Window { Title = title, Width = 420, Height = 170, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = App.I.Main, ResizeMode = ResizeMode.NoResize };
        w.SetResourceReference(Control.BackgroundProperty, "BgBrush");
        var tb = new TextBox { Text = initial, Margin = new Thickness(18, 18, 18, 10) };
        // Stays empty unless OK is clicked, which is how callers detect cancel.
        var result = "";
        var ok = Ui.Btn("OK", () => { result = tb.Text.Trim(); w.Close(); }, "BtnAccent");
        // IsDefault lets Enter act as OK.
        ok.IsDefault = true;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(18, 0, 18, 0);
        w.Content = new StackPanel { Children = { tb, ok } };
        // Selecting all the initial text means typing replaces the suggested name instead of
        // appending to it.
        tb.SelectAll();
        tb.Focus();
        // ShowDialog blocks until the window closes, so result is final when returned.
        w.ShowDialog();
        return result;
    }
}

/// <summary>
/// Page for client-wide settings; toggles write straight into the shared settings object and then
/// call Persist.
/// </summary>
public sealed class SettingsPage : PageBase
{
    public override string Id => "settings";
    public override string Title => "Settings";
    public override string Subtitle => "Startup, hotkeys, recovery tools, privacy and about.";
    public override string Glyph => "\uE713";

    public override FrameworkElement Build()
    {
        // s is the live settings object from the store, not a copy, so each toggle callback
        // changes it in place.
        var s = ConfigStore.Instance.Settings;

        var startup = Ui.Section("Startup", "Uses the documented per-user Run entry (no administrator rights). The client starts silently in the tray and loads only enabled modules. Emergency Stop turns this off.",
            Ui.Row("Start with Windows", null, Ui.Toggle(StartupManager.IsEnabled, v =>
            {
                // This toggle reads its state from StartupManager.IsEnabled instead of stored
                // settings; enabling registers Paths.ClientExe.
                if (v) StartupManager.Enable(Paths.ClientExe); else StartupManager.Disable();
                Toast(v ? "Start with Windows enabled" : "Start with Windows disabled", false);
            })),
            Ui.Row("Close button hides to tray", "Off = closing the window exits the client", Ui.Toggle(() => s.CloseToTray, v => { s.CloseToTray = v; Persist(); })),
            Ui.Row("Release memory when the window is closed", "Frees the UI and trims the working set", Ui.Toggle(() => s.ReduceMemoryWhenHidden, v => { s.ReduceMemoryWhenHidden = v; Persist(); })),
            Ui.Row("GPU-accelerated client interface", "Off (default) = lightweight software rendering: about 70-90 MB less memory, slightly more CPU during animations. Live wallpapers always use the GPU. Takes effect after restarting the client.", Ui.Toggle(() => !s.LightweightRendering, v => { s.LightweightRendering = !v; Persist(); Toast("Restart the client to apply", false); }))
        );

        // After a hotkey edit, Persist runs before RegisterGlobalHotkeys; the toast shows
        // App.I.HotkeyError when it is non-null, otherwise the new key's display text.
        var hot = Ui.Section("Hotkeys", "Right Shift only triggers when pressed and released on its own, so typing capitals is never affected.",
            Ui.Row("Open / close menu", "Default: Right Shift", HotkeyBox.Create(s.MenuHotkey, true, () => { Persist(); App.I.RegisterGlobalHotkeys(); Toast(App.I.HotkeyError ?? "Menu hotkey: " + s.MenuHotkey.Display(), false); })),
            Ui.Row("", null, Ui.Btn("Use Right Shift", () => { s.MenuHotkey = new HotkeySpec { Key = "RightShift" }; Persist(); App.I.RegisterGlobalHotkeys(); App.I.Main?.Rebuild(); }, "BtnGhost")),
            Ui.Row("Disable the menu key while gaming", null, Ui.Toggle(() => s.MenuKeyDisabledInGames, v => { s.MenuKeyDisabledInGames = v; Persist(); })),
            Ui.Row("Emergency Stop", "Default: Ctrl + Alt + F12", HotkeyBox.Create(s.EmergencyHotkey, false, () => { Persist(); App.I.RegisterGlobalHotkeys(); Toast(App.I.HotkeyError ?? "Emergency Stop: " + s.EmergencyHotkey.Display(), false); }))
        );

        // The three counts feed the section subtitle; the list below shows at most 12 entries.
        var (total, session, persistent) = RecoveryJournal.Counts();
        var journalList = new StackPanel();
        foreach (var entry in RecoveryJournal.Active(null).Take(12))
            journalList.Children.Add(Ui.Text($"• {entry.Kind}  ·  {entry.Scope}  ·  {entry.State}  ·  {entry.Updated.ToLocalTime():g}  {entry.Note ?? ""}", "TextDimBrush", "FontSmall"));
        // A placeholder line keeps the section from being empty when no entries are active.
        if (journalList.Children.Count == 0)
            journalList.Children.Add(Ui.Text("No client-managed changes are active.", "TextDimBrush", "FontSmall"));

        var recovery = Ui.Section("Recovery", $"Restoration journal: {total} active change(s) - {session} session, {persistent} persistent. File: {Paths.JournalFile}",
            journalList,
            Ui.Wrap(
                Ui.Btn("Restore session changes now", () =>
                {
                    // Here Restore runs before MM.StopAll; the full restore below calls them in
                    // the opposite order. Both report restored, skipped and failed counts.
                    var report = RecoveryEngine.Restore(RestoreScope.SessionOnly);
                    MM.StopAll();
                    Toast($"Restored {report.Restored}, skipped {report.Skipped}, failed {report.Failed}", false);
                    App.I.Main?.Rebuild();
                }, "Btn", "\uE777", "Stops modules and restores taskbar / live wallpaper / window changes without exiting"),
                Ui.Btn("Restore everything now", () =>
                {
                    // Only the full restore asks for confirmation; anything but OK aborts it.
                    if (MessageBox.Show("Stop all modules and restore every client-managed Windows setting (wallpaper, colour mode, taskbar, windows)? The client keeps running.", "Restore", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    MM.StopAll();
                    var report = RecoveryEngine.Restore(RestoreScope.All);
                    Toast($"Restored {report.Restored}, skipped {report.Skipped}, failed {report.Failed}", false);
                    App.I.Main?.Rebuild();
                }, "Btn", "\uE777"),
                Ui.Btn("Open standalone Recovery tool", () => { try { Process.Start(new ProcessStartInfo(Paths.RecoveryExe) { UseShellExecute = true }); } catch (Exception ex) { Toast(ex.Message, true); } }, "BtnGhost", "\uE90F"),
                Ui.Btn("Open logs folder", () => Process.Start(new ProcessStartInfo(Paths.LogsDir) { UseShellExecute = true }), "BtnGhost", "\uE8B7")),
            Ui.Text("Standalone tool: " + Paths.RecoveryExe + " - works without opening the client (also in the Start menu as 'SYVEREL Recovery').", "TextFaintBrush", "FontSmall"));

        // Static text, except the data folders, which are read from Paths at build time.
        var privacy = Ui.Section("Privacy and safety", null,
            Ui.Text("• No telemetry, no analytics, no account, no advertising.", "TextDimBrush"),
            Ui.Text("• The only network access is the Wallpaper Explorer contacting Wikimedia Commons when you open it, search or download.", "TextDimBrush"),
            Ui.Text("• Never disables Defender, antivirus, Secure Boot, BitLocker, Windows Update or any security protection. No code injection into other processes.", "TextDimBrush"),
            Ui.Text("• Runs as a standard user. Administrator approval is requested only for the optional FPS measurement helper.", "TextDimBrush"),
            Ui.Text($"• Your data: {Paths.RoamingRoot} (settings, profiles) and {Paths.LocalRoot} (journal, cache, library, logs).", "TextDimBrush"));

        // The OS version, .NET version and elevation state are read each time the page is built.
        var about = Ui.Section("About", null,
            Ui.Text("SYVEREL V0.1 (0.1.0) - Foundation & Customisation Update", "TextBrush", "FontBase", FontWeights.SemiBold),
            Ui.Text($"Windows {Environment.OSVersion.Version}  ·  .NET {Environment.Version}  ·  {(SyveRel.Core.Native.Kernel32.CurrentProcessElevated() ? "elevated" : "standard user")}", "TextDimBrush", "FontSmall"),
            Ui.Text("Third-party components: Intel PresentMon (MIT), NAudio (MIT), Vortice.Windows (MIT), .NET (MIT). Online wallpapers: Wikimedia Commons contributors under their stated licences. Bundled wallpapers: original works, CC0.", "TextDimBrush", "FontSmall"),
            Ui.Row("Experimental features", "Reserved for future releases; nothing experimental touches sign-in in V0.1", Ui.Toggle(() => s.ExperimentalFeatures, v => { s.ExperimentalFeatures = v; Persist(); })),
            Ui.Wrap(Ui.Btn("Exit client", App.I.ExitClient, "Btn", "\uE7E8")));

        // The settings page shows its five sections in this order.
        return Ui.Page(startup, hot, recovery, privacy, about);
    }

    /// <summary>
    /// Shared by every settings callback: it calls Touch with "settings" after s has already been
    /// changed in place.
    /// </summary>
    internal static void Persist() => ConfigStore.Instance.Touch("settings");
}

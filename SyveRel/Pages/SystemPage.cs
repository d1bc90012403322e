/*
 * Builds the System settings page from several services: audio volume, devices and per-app
 * sessions; power plans and modes; a one-time battery readout; monitor brightness; a quick-launch
 * list; and editable global keybinds. Build creates every control and wires each one straight to
 * its service, so changes apply without a save step. Build also subscribes to audio change events
 * and starts a timer that refreshes the session list. Leave must run when the page is hidden, to
 * stop that timer and detach the handler.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using SyveRel.Core.Config;
using SyveRel.Modules.Input;
using SyveRel.Modules.Shell;
using SyveRel.Modules.SystemControl;
using SyveRel.UI;

namespace SyveRel.Pages;

/// <summary>
/// A page that builds its whole UI in one pass inside Build, using local closures rather than
/// instance state, apart from the two fields that Leave needs to undo.
/// </summary>
public sealed class SystemPage : PageBase
{
    public override string Id => "system";
    public override string Title => "System";
    public override string Subtitle => "Direct control of volume, audio devices, power, brightness, battery and global shortcuts.";
    public override string Glyph => "\uE770";

    /// <summary>
    /// Set by Build and stopped by Leave, so session polling only runs while the page is shown.
    /// </summary>
    DispatcherTimer? _timer;
    /// <summary>
    /// Holds the matching unsubscribe for the audio Changed handler, so Leave can detach the exact
    /// delegate that Build attached.
    /// </summary>
    System.Action? _unhook;

    public override FrameworkElement Build()
    {
        var audio = App.I.Audio;
        audio.StartWatching();

        // ---------------------------------------------------------------- Audio
        bool syncing = false;
        // The slider works in percent (0 to 100), while the service uses 0.0 to 1.0. For example,
        // a volume of 0.35 shows as 35, and the label reads "35%".
        var master = new Slider { Minimum = 0, Maximum = 100, Width = 300, Value = audio.MasterVolume * 100 };
        var masterLabel = Ui.Text($"{audio.MasterVolume * 100:0}%", "TextDimBrush", "FontBase", null, false);
        masterLabel.Width = 48; masterLabel.Margin = new Thickness(10, 0, 0, 0);
        master.ValueChanged += (_, e) =>
        {
            if (syncing) return;
            audio.MasterVolume = (float)(e.NewValue / 100.0);
            masterLabel.Text = $"{e.NewValue:0}%";
        };
        var mute = Ui.Toggle(() => audio.MasterMuted, v => audio.MasterMuted = v);

        var devName = Ui.Text(audio.DeviceName, "TextDimBrush", "FontSmall");
        var devices = audio.OutputDevices();
        var devCombo = Ui.Combo(devices.Select(d => (d.Id, d.Name)),
            () => devices.FirstOrDefault(d => d.IsDefault)?.Id ?? "",
            id => Toast("Output device: " + audio.SetDefaultOutput(id)), width: 320);

        var sessions = new StackPanel();
        // Rebuilds one row per audio session from scratch, each with its own volume slider and
        // mute box that call SetSession with that session's key. If there are no sessions, a
        // placeholder line is shown instead.
        void Sessions()
        {
            sessions.Children.Clear();
            foreach (var s in audio.Sessions())
            {
                var vol = new Slider { Minimum = 0, Maximum = 100, Width = 220, Value = s.Volume * 100 };
                // Only the volume argument is passed here, and only muted in the Click handler
                // below, so each control changes just its own setting.
                vol.ValueChanged += (_, e) => audio.SetSession(s.Key, volume: (float)(e.NewValue / 100.0));
                var mt = new CheckBox { Content = "Mute", IsChecked = s.Muted, Margin = new Thickness(12, 0, 0, 0) };
                mt.Click += (_, _) => audio.SetSession(s.Key, muted: mt.IsChecked == true);
                sessions.Children.Add(Ui.Row(s.Name, s.Pid > 0 ? $"pid {s.Pid}" : null,
                    Ui.HStack(vol, mt)));
            }
            if (sessions.Children.Count == 0)
                sessions.Children.Add(Ui.Text("No application is using audio right now.", "TextDimBrush", "FontBase"));
        }
        Sessions();
        // The handler is queued on the slider's dispatcher, so the control updates run on the UI
        // thread whatever thread raises Changed.
        void OnChanged() => master.Dispatcher.BeginInvoke(() =>
        {
            syncing = true;
            master.Value = audio.MasterVolume * 100;
            masterLabel.Text = $"{audio.MasterVolume * 100:0}%";
            mute.IsChecked = audio.MasterMuted;
            devName.Text = audio.DeviceName;
            syncing = false;
        });
        audio.Changed += OnChanged;
        _unhook = () => audio.Changed -= OnChanged;
        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
        // The list is rebuilt every 3 seconds, but skipped while the pointer is over it. A rebuild
        // would replace the slider or checkbox the user is dragging or clicking.
        _timer.Tick += (_, _) => { if (!sessions.IsMouseOver) Sessions(); };
        _timer.Start();

        var secAudio = Ui.Section("Audio", "Changes apply instantly; changes made with keyboard keys or the Windows mixer appear here automatically.",
            Ui.Row("Master volume", null, Ui.HStack(master, masterLabel)),
            Ui.Row("Mute", null, mute),
            Ui.Row("Output device", "Uses an undocumented Windows interface (same as Sound settings); failures are reported", devCombo),
            devName);

        var secApps = Ui.Section("Per-application volume", null, sessions);

        // ---------------------------------------------------------------- Power
        var plans = PowerService.Plans();
        // With no plans, a text label replaces the picker. Guid.Empty is the selection when no
        // plan reports itself as active.
        UIElement planPick = plans.Count > 0
            ? Ui.Combo(plans.Select(p => (p.Id, p.Name)),
                () => plans.FirstOrDefault(p => p.Active)?.Id ?? System.Guid.Empty,
                id => Toast("Power plan: " + PowerService.SetPlan(id)), width: 300)
            : Ui.Text("Unsupported", "TextDimBrush", "FontBase");
        var overlay = PowerService.CurrentOverlay();
        // The overlay is read once here, so the combo's initial selection stays fixed at the value
        // read when the page was built.
        UIElement modePick = overlay.HasValue
            ? Ui.Combo(PowerService.Overlays.Select(o => (o.Id, o.Name)),
                () => overlay.Value,
                id => Toast("Power mode: " + PowerService.SetOverlayMode(id)), width: 300)
            : Ui.Text("Unsupported on this system", "TextDimBrush", "FontBase");
        var secPower = Ui.Section("Power", null,
            Ui.Row("Power plan", "Documented power scheme API", planPick),
            Ui.Row("Power mode (Windows 11)", "Undocumented overlay API used by Windows Settings", modePick));

        // -------------------------------------------------------------- Battery
        var bat = BatteryService.Read();
        // The battery is read only once, when the page is built. Health is an integer percentage:
        // 45000 of 50000 mWh gives 4500000 / 50000 = 90%. A remaining time of 26.5 hours shows as
        // "about 26h 30m". Any OnAc value other than true reads as "on battery".
        var secBattery = Ui.Section("Battery", null, bat.Present
            ? Ui.Text($"{bat.Percent?.ToString() ?? "N/A"}%  ·  {(bat.OnAc == true ? "plugged in" : "on battery")}"
                      + (bat.Charging ? ", charging" : "")
                      + (bat.Remaining is { } r ? $"  ·  about {(int)r.TotalHours}h {r.Minutes:00}m left" : "")
                      + (bat.DesignCapacity > 0 && bat.FullCapacity > 0
                          ? $"  ·  health {bat.FullCapacity * 100 / bat.DesignCapacity}% ({bat.FullCapacity} of {bat.DesignCapacity} mWh)"
                          : ""), "TextBrush", "FontBase")
            : Ui.Text("No battery detected (desktop PC or battery not reported).", "TextDimBrush", "FontBase"));

        // ------------------------------------------------------- Monitor brightness
        var brightRows = new StackPanel();
        var targets = BrightnessService.Targets();
        foreach (var t in targets)
            brightRows.Children.Add(Ui.Row(t.Name, t.Method,
                Ui.Slider(t.Min, t.Max, 1, () => t.Value, v =>
                {
                    // The slider value is truncated to an int. Any result other than the literal
                    // "OK" is shown as an error toast.
                    var err = BrightnessService.Set(t, (int)v);
                    if (err != "OK") Toast(err, true);
                }, v => $"{v:0}", width: 260)));
        if (targets.Count == 0)
            brightRows.Children.Add(Ui.Text("Unsupported: no display on this PC accepts brightness control (internal panels need WMI support, external monitors need DDC/CI).", "TextDimBrush", "FontBase"));
        var secBrightness = Ui.Section("Monitor brightness", null, brightRows);

        // ------------------------------------------------------------- Quick launch
        var ql = new StackPanel();
        // Iterates over a copy of the list. The Remove button deletes its entry, marks "system" as
        // changed, then rebuilds all rows.
        void QuickRows()
        {
            ql.Children.Clear();
            foreach (var q in P.QuickLaunch.ToList())
                ql.Children.Add(Ui.Row(q.Name, q.Path, Ui.HStack(
                    Ui.Btn("Launch", () => DockWindow.Launch(q.Path, q.Args), "BtnAccent"),
                    Ui.Btn("Remove", () => { P.QuickLaunch.Remove(q); Ui.Changed("system"); QuickRows(); }, "BtnGhost"))));
        }
        QuickRows();
        var secQuick = Ui.Section("Quick launch", "Your shortcuts in one place.",
            ql,
            Ui.Wrap(Ui.Btn("Add", () =>
            {
                var dlg = new OpenFileDialog { Filter = "Programs, shortcuts, documents|*.*" };
                if (dlg.ShowDialog() != true) return;
                // The display name is the file name without its extension. Args is left unset.
                P.QuickLaunch.Add(new QuickLaunch { Name = Path.GetFileNameWithoutExtension(dlg.FileName), Path = dlg.FileName });
                Ui.Changed("system"); QuickRows();
            }, "BtnAccent", "\uE710")));

        // -------------------------------------------------------------- Keybinds
        var kbPanel = new StackPanel();
        // Rebuilds every keybind row. Row conflicts come from the keybinds module's Errors map,
        // keyed by list index, and are read only if that module has been created. A row with an
        // error uses the error text as its title and "Conflict" as its subtitle.
        void KbRows()
        {
            kbPanel.Children.Clear();
            var m = MM.IsCreated("keybinds") ? MM.Get<KeybindModule>("keybinds") : null;
            for (int i = 0; i < P.Keybinds.Count; i++)
            {
                var kb = P.Keybinds[i];
                // A copy of the loop counter. Without it, every closure in this loop would share
                // the final value of i, and each delete button would remove the wrong entry.
                int idx = i;
                var actions = Ui.Combo(KeybindActions.All.Select(a => (a.Id, a.Label)),
                    () => kb.Action,
                    v => { kb.Action = v; Ui.Changed("keybinds"); KbRows(); }, width: 220);
                UIElement argBox = kb.Action == "launch"
                    ? Ui.Input(() => kb.Arg ?? "", v => kb.Arg = v, "keybinds", width: 200)
                    : new Border();
                string? err = m != null && m.Errors.TryGetValue(idx, out var e) ? e : null;
                kbPanel.Children.Add(Ui.Row(err ?? $"Keybind {i + 1}", err != null ? "Conflict" : null, Ui.HStack(
                    actions, new Border { Width = 8 },
                    HotkeyBox.Create(kb.Key, false, () => Ui.Changed("keybinds")),
                    argBox,
                    Ui.Btn("", () => { P.Keybinds.RemoveAt(idx); Ui.Changed("keybinds"); KbRows(); }, "BtnGhost", "\uE74D"))));
            }
        }
        KbRows();
        var secKeys = Ui.Section("Custom global keybinds", "Requires the module above. Click a key box and press the combination.",
            kbPanel,
            Ui.Wrap(Ui.Btn("Add keybind", () =>
            {
                // A new keybind starts as toggle-hud with a disabled hotkey, so it has no effect
                // until a key combination is recorded.
                P.Keybinds.Add(new Keybind { Action = "toggle-hud", Key = new HotkeySpec { Enabled = false } });
                Ui.Changed("keybinds"); KbRows();
            }, "BtnAccent", "\uE710")));

        // The keybinds module header sits right above its section, which is what that section's
        // "module above" hint refers to.
        return Ui.Page(
            secAudio,
            secApps,
            secPower,
            secBattery,
            secBrightness,
            secQuick,
            Ui.ModuleHeader("keybinds", "\uE765"),
            secKeys,
            Ui.Note("Always On Top for any window is in WINDOWS > Open windows.", Ui.Pill.Info));
    }

    public override void Leave()
    {
        // Both calls are null-conditional, so Leave is harmless if Build never ran.
        _timer?.Stop();
        _unhook?.Invoke();
    }
}

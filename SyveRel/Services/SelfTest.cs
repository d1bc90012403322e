/*
 * Runs a suite of end-to-end checks against the real desktop and writes the outcome as a JSON
 * report. RunAsync reads the report path and an optional comma-separated filter from the command
 * line, swaps in a fresh throwaway profile, then awaits each selected check in turn through T. T
 * times the check, turns exceptions into FAIL and appends a Result to the shared static list. Most
 * checks change live system state such as wallpaper, taskbar, startup entry or module state, and
 * undo it before returning. A finally block stops modules, rolls back journaled changes, restores
 * the user's profile, writes the report and shuts the app down. TestWindow and CrashTest run
 * inside child processes that WindowStyle and Crash start.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;
using SyveRel.Core.Media;
using SyveRel.Core.Monitoring;
using SyveRel.Core.Native;
using SyveRel.Core.Recovery;
using SyveRel.Modules;
using SyveRel.Modules.Gaming;
using SyveRel.Modules.Shell;
using SyveRel.Modules.Wallpaper;

namespace SyveRel.Services;

/// <summary>exercises every feature against the real system and writes results</summary>
public static class SelfTest
{
    /// <summary>
    /// Status is "PASS" or "FAIL" from Check, or a literal "NOT RUN" or "FAIL" returned directly;
    /// Ms includes every delay the check awaited.
    /// </summary>
    public sealed record Result(string Name, string Status, string Evidence, double Ms);
    /// <summary>
    /// Filled in run order by T and serialized whole at the end; being static, it keeps entries if
    /// RunAsync runs twice in one process.
    /// </summary>
    static readonly List<Result> Results = new();

    /// <summary>
    /// A null filter runs every check; otherwise only names listed after --only run, e.g. "--only
    /// taskbar,dock" runs those two.
    /// </summary>
    static bool Want(string n, ref HashSet<string>? only) => only == null || only.Contains(n);

    public static async Task RunAsync(string[] args)
    {
        // The argument after --selftest is the report path; with no --selftest IndexOf gives -1 so
        // args[0] is used, and with --selftest last the index is out of range.
        var outPath = args[Array.IndexOf(args, "--selftest") + 1];
        var onlyIdx = Array.IndexOf(args, "--only");
        // Split does not trim, so "taskbar, dock" yields " dock", which matches no check name.
        HashSet<string>? only = onlyIdx >= 0 ? args[onlyIdx + 1].Split(',').ToHashSet() : null;
        // never let the self test disturb the user's saved setup
        var original = JsonStore.Clone(ConfigStore.Instance.Profile);
        // Checks mutate ConfigStore.Instance.Profile freely, so they work on this default profile;
        // the clone taken above is put back in the finally block.
        ConfigStore.Instance.ReplaceProfile(Defaults.CreateProfile("__selftest__"));

        try
        {
            // Checks run strictly one after another; each awaits its own delays and cleanup so its
            // system changes are finished before the next starts.
            if (Want("config", ref only)) await T("Settings persist", Config);
            if (Want("theme", ref only)) await T("Theme switching", Theme);
            if (Want("hardware", ref only)) await T("Hardware data is real", Hardware);
            if (Want("wallpaper", ref only)) await T("Static wallpaper changes and restores", Wallpaper);
            if (Want("live", ref only)) await T("Live wallpaper starts and stops", Live);
            if (Want("taskbar", ref only)) await T("Original taskbar hide + restore", Taskbar);
            if (Want("dock", ref only)) await T("Custom taskbar (dock) functions", Dock);
            if (Want("window", ref only)) await T("Window appearance applies and reverts", WindowStyle);
            if (Want("gaming", ref only)) await T("Gaming Mode suspends and restores modules", Gaming);
            if (Want("profile", ref only)) await T("Profile export / import validation", Profile);
            if (Want("emergency", ref only)) await T("Emergency Stop restores everything", Emergency);
            if (Want("crash", ref only)) await T("Crash recovery (watchdog)", Crash);
            if (Want("recoveryexe", ref only)) await T("Standalone Recovery executable", RecoveryExe);
            if (Want("commons", ref only)) await T("Wallpaper Explorer search + download", Commons);
            if (Want("fps", ref only)) await T("FPS measurement", Fps);
        }
        finally
        {
            // Modules are stopped before the journal rollback so no running module reapplies a
            // change after it has been restored.
            ModuleManager.Instance.StopAll();
            RecoveryEngine.Restore(RestoreScope.EmergencyStop);
            // Removes the profile file that the config check saves under the temporary name.
            File.Delete(ConfigStore.ProfilePath("__selftest__"));
            ConfigStore.Instance.ReplaceProfile(original);
            // The machine is recorded only as a hex hash of its name; string hash codes are
            // randomized per process in .NET, so this value differs between runs.
            File.WriteAllText(outPath, JsonSerializer.Serialize(new { Machine = Environment.MachineName.GetHashCode().ToString("X"), Windows = Environment.OSVersion.Version.ToString(), Time = DateTime.Now, Results }, new JsonSerializerOptions { WriteIndented = true }));
            // Runs after the report is written, so the report exists even when a check throws
            // outside T.
            Application.Current.Shutdown();
        }
    }

    static async Task T(string name, Func<Task<(string, string)>> f)
    {
        var sw = Stopwatch.StartNew();
        // Await happens inside the try, so asynchronous failures as well as synchronous throws
        // become a FAIL row with the exception message.
        try { var (status, evidence) = await f(); Results.Add(new Result(name, status, evidence, sw.ElapsedMilliseconds)); }
        catch (Exception e) { Results.Add(new Result(name, "FAIL", "Exception: " + e.Message, sw.ElapsedMilliseconds)); }
        // Results[^1] is the row added just above, whichever branch produced it.
        Log.Info($"[selftest] {Results[^1].Status} {name}: {Results[^1].Evidence}");
    }

    static (string, string) Check(bool ok, string evidence) => (ok ? "PASS" : "FAIL", evidence);

    static Task<(string, string)> Config()
    {
        // A fractional height of 61.5 checks that non-integer values survive the round trip
        // through the saved file.
        var p = ConfigStore.Instance.Profile;
        p.Taskbar.Height = 61.5;
        p.Hud.X = 123;
        ConfigStore.Instance.SaveNow();
        // Loads a separate copy from disk by name, so the comparison reflects what SaveNow wrote,
        // not the in-memory object.
        var reread = ConfigStore.LoadProfile(p.Name);
        return Task.FromResult(Check(reread.Taskbar.Height == 61.5 && reread.Hud.X == 123,
            $"saved and re-read {ConfigStore.ProfilePath(p.Name)}: height={reread.Taskbar.Height}, hud.x={reread.Hud.X}"));
    }

    static Task<(string, string)> Theme()
    {
        ThemeEngine.ApplyPreset("Crimson");
        // Reads the accent straight from application resources after each preset, proving the
        // preset reached the resource dictionary.
        var crimson = ((System.Windows.Media.Color)Application.Current.Resources["AccentColor"]);
        ThemeEngine.ApplyPreset("Emerald");
        var emerald = ((System.Windows.Media.Color)Application.Current.Resources["AccentColor"]);
        // Leaves the Midnight preset applied once the check is done.
        ThemeEngine.ApplyPreset("Midnight");
        return Task.FromResult(Check(ThemeEngine.Hex(crimson) == "#ED4159" && ThemeEngine.Hex(emerald) == "#36CE95",
            $"Crimson accent resource {ThemeEngine.Hex(crimson)}, Emerald {ThemeEngine.Hex(emerald)}"));
    }

    static async Task<(string, string)> Hardware()
    {
        var sm = new SystemMonitor();
        // The first sample is discarded; only the second, taken just over a second later, is
        // judged.
        sm.Sample();
        await Task.Delay(1100);
        var s = sm.Sample();
        // .NET Runtime.Free/Total adapters can disagree with the OS view, so compare against the Win32 call directly
        var ms = new Kernel32.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Kernel32.MEMORYSTATUSEX>() };
        Kernel32.GlobalMemoryStatusEx(ref ms);
        // Bytes divided by 2^30; e.g. 17179869184 bytes gives 16.0, and the monitor's total must
        // match within 0.01.
        var osTotalGb = ms.ullTotalPhys / 1073741824.0;
        // Pass needs CPU within 0 to 100 and a positive RAM total that agrees with the OS; GPU,
        // temperature, battery and network values are evidence only.
        var ok = s.CpuPercent is >= 0 and <= 100 && s.RamTotalGB is > 0 && Math.Abs(s.RamTotalGB.Value - osTotalGb) < 0.01;
        return Check(ok, $"CPU {s.CpuPercent:0.0}%, RAM {s.RamUsedGB:0.0}/{s.RamTotalGB:0.0} GB, GPU '{s.GpuName}' {s.GpuPercent?.ToString("0.0") ?? "N/A"}%, VRAM {s.VramUsedGB?.ToString("0.00") ?? "N/A"}/{s.VramTotalGB?.ToString("0.0") ?? "N/A"} GB, " +
                   $"GPU temp {s.GpuTempC?.ToString("0") ?? "N/A"} ({s.GpuTempSource}), CPU temp {s.CpuTempC?.ToString("0.0") ?? "N/A"} ({s.CpuTempSource}), battery {(s.BatteryPresent ? s.BatteryPercent + "%" : "none")}, net down {SystemMonitor.FormatRate(s.NetDownBps)}");
    }

    /// <summary>
    /// Ordered by name for a repeatable pick; throws if no file matches, which T records as FAIL.
    /// </summary>
    static string FirstBundled(string ext) => Directory.GetFiles(Paths.BundledWallpapersDir, "*" + ext).OrderBy(f => f).First();

    static async Task<(string, string)> Wallpaper()
    {
        var mon = DesktopWallpaper.GetMonitors().First();
        // The starting wallpaper is captured so the check can demand it returns once the module is
        // disabled.
        var before = mon.Wallpaper;
        var img = FirstBundled(".jpg");
        var mod = ModuleManager.Instance.Get<Modules.Wallpaper.StaticWallpaperModule>("wallpaper.static");
        ModuleManager.Instance.SetEnabled("wallpaper.static", true);
        var r = await mod.ApplyAsync(img, mon.DevicePath);
        var during = DesktopWallpaper.GetWallpaper(mon.DevicePath);
        // Disabling the module is expected to put back the previous wallpaper; no explicit restore
        // call is made.
        ModuleManager.Instance.SetEnabled("wallpaper.static", false);
        var after = DesktopWallpaper.GetWallpaper(mon.DevicePath);
        // Paths are compared case-insensitively, as Windows file paths are.
        var ok = r.Ok && string.Equals(during, img, StringComparison.OrdinalIgnoreCase);
        var restored = string.Equals(after, before, StringComparison.OrdinalIgnoreCase);
        return Check(ok && restored, $"before='{Path.GetFileName(before)}' during='{Path.GetFileName(during)}' after='{Path.GetFileName(after)}' (apply: {r.Message})");
    }

    static async Task<(string, string)> Live()
    {
        var mm = ModuleManager.Instance;
        var m = mm.Get<Modules.Wallpaper.LiveWallpaperModule>("wallpaper.live");
        var p = ConfigStore.Instance.Profile;
        // Both pause conditions are turned off so covering windows or battery power cannot pause
        // playback during the wait.
        p.Live.PauseWhenCovered = false;
        p.Live.PauseOnBattery = false;
        p.Live.FpsLimit = 30;
        m.SetVideo(FirstBundled(".mp4"), "");
        mm.SetEnabled("wallpaper.live", true);
        // The verdict uses only the state reached after this wait.
        await Task.Delay(9000); // cold MF pipeline start can take a few seconds; give it real time
        var status = m.Status;
        var hosts = Process.GetProcessesByName("CyvenixWallpaper").Length;
        var desktop = DesktopHost.Probe();
        var inDesktopLayer = false;
        // A zero Parent means the probe found no desktop host, so inDesktopLayer stays false and
        // the check fails.
        if (desktop.Parent != nint.Zero)
        {
            var skip = User32.FindWindowExW(desktop.Parent, nint.Zero, "CyvenixLiveWallpaper", null);
            inDesktopLayer = skip != nint.Zero && User32.IsWindowVisible(skip);
        }
        // DefaultIfEmpty stops Max throwing on an empty screen list, and a null status gives 0.
        var maxFps = status?.Screens.Select(s => s.PresentFps).DefaultIfEmpty(0).Max() ?? 0;
        mm.SetEnabled("wallpaper.live", false);
        await Task.Delay(800);
        var after = Process.GetProcessesByName("CyvenixWallpaper").Length;
        // Pass needs a host process, a visible window under the desktop host, a screen in the
        // "Playing" state, more than 25 presented FPS against the 30 cap, and no host process left
        // 800 ms after disabling.
        var ok = hosts >= 1 && inDesktopLayer && status != null
                 && status.Screens.Any(s => s.State == "Playing")
                 && maxFps > 25 && after == 0;
        return Check(ok, $"host processes running={hosts}, window in desktop layer={inDesktopLayer} ({desktop.Layout}), states=[{string.Join(",", status?.Screens.Select(s => s.State) ?? [])}], presented {maxFps:0.0} FPS at 30 cap; after stop host processes={after}");
    }

    static Task<(string, string)> Taskbar()
    {
        var before = TaskbarChange.GetState();
        var result = TaskbarChange.Hide();
        var hidden = TaskbarChange.IsHidden();
        // Hide is expected to leave a "taskbar.hidden" journal entry; the most recent one is used
        // to undo it.
        var e = RecoveryJournal.Active("taskbar.hidden").LastOrDefault();
        // Restore is called even when no entry was found; the result then fails through e != null.
        TaskbarChange.Restore(e);
        var restored = !TaskbarChange.IsHidden();
        var after = TaskbarChange.GetState();
        // The auto-hide state read before hiding must match afterwards, so a restore that only
        // shows the bar without resetting that setting fails.
        return Task.FromResult(Check(result.Ok && hidden && restored && after == before && e != null,
            $"hidden={hidden}, journaled={e != null}, visible after restore={restored}, auto-hide state before={before} after={after}"));
    }

    /// <summary>verifies the custom dock functions: visible, tracks real windows, activates them, restores cleanly</summary>
    static async Task<(string, string)> Dock()
    {
        var mm = ModuleManager.Instance;
        var t = ConfigStore.Instance.Profile.Taskbar;
        // With this flag on, enabling the taskbar module is expected to hide the Windows taskbar,
        // which winHidden checks.
        t.HideWindowsTaskbar = true;
        mm.SetEnabled("taskbar", true);
        await Task.Delay(1500);
        var dock = mm.Get<TaskbarModule>("taskbar").Dock;
        var shown = dock != null && dock.IsVisible;
        var running = WindowTracker.Instance.Windows.Count;
        var pins = t.Pinned.Count;
        var winHidden = TaskbarChange.IsHidden();

        // activate the first tracked window that is not minimized
        var target = WindowTracker.Instance.Windows.FirstOrDefault(w => !w.IsMinimized);
        var act = "no window to activate";
        if (target != null)
        {
            User32.ActivateWindow(target.Hwnd);
            await Task.Delay(400);
            var fg = User32.GetForegroundWindow();
            // foreground-lock behaviour: the window may refuse activation, but the call path must not crash
            act = fg == target.Hwnd ? $"activated '{target.ProcessName}'" : $"activation of '{target.ProcessName}' not confirmed (foreground lock)";
        }

        mm.SetEnabled("taskbar", false);
        await Task.Delay(300);
        var restored = !TaskbarChange.IsHidden();
        // Only visibility, hiding and restore decide the result; window and pin counts are
        // evidence.
        return Check(shown && winHidden && restored,
            $"dock visible={shown}, running windows tracked={running}, pinned imported={pins}, Windows taskbar hidden while running={winHidden}, restored after disable={restored}, {act}");
    }

    static async Task<(string, string)> WindowStyle()
    {
        // Starts this same executable with --testwindow, which shows a message box titled as
        // polled below.
        var child = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--testwindow") { UseShellExecute = false })!;
        try
        {
            var hwnd = nint.Zero;
            // Polls every 100 ms for up to 50 tries, about 5 seconds, until the window exists.
            for (var i = 0; i < 50 && hwnd == nint.Zero; i++) { await Task.Delay(100); hwnd = User32.FindWindowW(null, "CYVENIX SELFTEST WINDOW"); }
            if (hwnd == nint.Zero) { child.Kill(); return ("FAIL", "test window did not appear"); }
            var res = WindowStyleChange.Apply(hwnd, new WindowStyleSpec { BorderColor = "#FF0000", CaptionColor = "#202040", Corner = 1, Opacity = 80, Topmost = true });
            // 0x8 is WS_EX_TOPMOST in the window's extended style.
            var topmost = (User32.GetExStyle(hwnd) & 0x8L) != 0;
            uint key = 0, flags = 0;
            byte alpha = 0;
            User32.GetLayeredWindowAttributes(hwnd, ref key, ref alpha, ref flags);
            // 0x80000 is WS_EX_LAYERED, the style needed for per-window alpha.
            var layered = (User32.GetExStyle(hwnd) & 0x80000L) != 0;
            // Journal entries are matched to this window by its handle as a decimal string.
            var j = RecoveryJournal.Active("window.style").FirstOrDefault(x => x.Target == hwnd.ToInt64().ToString());
            var restore = j != null ? WindowStyleChange.Restore(j) : "no journal entry";
            var topmostAfter = (User32.GetExStyle(hwnd) & 0x8L) != 0;
            var layeredAfter = (User32.GetExStyle(hwnd) & 0x80000L) != 0;
            // The child is killed before the verdict so the message box never lingers, whatever
            // the result.
            child.Kill();
            // Opacity 80 percent maps to 80*255/100 = 204 in integer arithmetic, the alpha that
            // must be read back.
            var ok = res.Values.All(v => v == "OK") && topmost && layered && alpha == (byte)(80 * 255 / 100)
                     && !topmostAfter && !layeredAfter && j != null;
            return Check(ok, $"apply results: {string.Join(", ", res.Select(kv => kv.Key + "=" + kv.Value))}; topmost={topmost}, layered alpha={alpha}; after restore topmost={topmostAfter}, layered={layeredAfter} ({restore})");
        }
        finally { child.Dispose(); }
    }

    static async Task<(string, string)> Gaming()
    {
        var mm = ModuleManager.Instance;
        var p = ConfigStore.Instance.Profile;
        p.Live.PauseWhenCovered = false;
        // Only "fps" is kept active, so the live wallpaper and HUD are expected to be suspended in
        // game mode.
        p.Gaming.KeepActive = ["fps"];
        mm.Get<Modules.Wallpaper.LiveWallpaperModule>("wallpaper.live").SetVideo(FirstBundled(".mp4"), "");
        mm.SetEnabled("wallpaper.live", true);
        mm.SetEnabled("hud", true);
        mm.SetEnabled("gaming", true);
        await Task.Delay(2500);
        var hostBefore = Process.GetProcessesByName("CyvenixWallpaper").Length;

        // ForceGame with an explicit Evaluate puts the manager in game mode without a real game
        // running.
        p.Gaming.Override = "ForceGame";
        var detector = mm.Get<GameDetector>("gaming");
        detector.Evaluate();
        await Task.Delay(1500);
        var modeDuring = mm.Mode;
        var liveSuspended = mm.Get("wallpaper.live").Suspended;
        var hudSuspended = mm.Get("hud").Suspended;
        // The wallpaper host process is expected to exit while suspended, not just pause.
        var hostDuring = Process.GetProcessesByName("CyvenixWallpaper").Length;

        p.Gaming.Override = "Auto";
        p.Gaming.NormalMode = "Full";
        // NormalMode "Full" with ForceNormal is expected to resume both suspended modules and
        // respawn the host process.
        p.Gaming.Override = "ForceNormal";
        detector.Evaluate();
        await Task.Delay(2500);
        var liveRunningAfter = mm.Get("wallpaper.live").Running;
        var hudRunningAfter = mm.Get("hud").Running;
        var hostAfter = Process.GetProcessesByName("CyvenixWallpaper").Length;

        // clean up
        p.Gaming.Override = "Auto";
        mm.SetEnabled("wallpaper.live", false);
        mm.SetEnabled("hud", false);
        mm.SetEnabled("gaming", false);

        var ok = modeDuring == PerfMode.Gaming && liveSuspended && hudSuspended && hostBefore >= 1 && hostDuring == 0
                 && liveRunningAfter && hudRunningAfter && hostAfter >= 1;
        return Check(ok, $"game mode={modeDuring}; live wallpaper suspended={liveSuspended} (host processes {hostBefore} -> {hostDuring}), HUD suspended={hudSuspended}; after game: live running={liveRunningAfter} (hosts {hostAfter}), HUD running={hudRunningAfter}");
    }

    static Task<(string, string)> Profile()
    {
        // Works on a clone so the export edits never touch the active profile.
        var exportProfile = JsonStore.Clone(ConfigStore.Instance.Profile);
        exportProfile.Name = "Export test";
        exportProfile.Theme.Accent = "#123456";
        // A pinned program and a "launch" keybind are added because import is expected to strip
        // both; the pass condition requires zero pins and no launch keybinds.
        exportProfile.Taskbar.Pinned.Add(new PinnedApp { Name = "cmd", Path = @"C:\Windows\System32\cmd.exe", Args = "/c echo hi" });
        exportProfile.Keybinds.Add(new Keybind { Action = "launch", Arg = "calc.exe", Key = new HotkeySpec { Key = "F9" } });
        var path = Path.Combine(Path.GetTempPath(), "cyvenix-selftest.omerprofile");
        ProfilePackage.Export(exportProfile, path, includeMedia: false);
        var preview = ProfilePackage.Preview(path);
        var imported = ProfilePackage.Apply(preview, "Imported test");
        // a tampered package must be rejected
        var bad = Path.Combine(Path.GetTempPath(), "cyvenix-bad.omerprofile");
        File.Copy(path, bad, true);
        // Adds an executable under media/ to a copy of a valid package; Preview must reject it
        // with InvalidDataException.
        using (var zip = System.IO.Compression.ZipFile.Open(bad, System.IO.Compression.ZipArchiveMode.Update))
        {
            // The entry stream is disposed before the archive, so the byte is written into the
            // package when the archive closes.
            using var s = zip.CreateEntry("media/run.exe").Open();
            s.WriteByte(77);
        }
        var rejected = "not rejected";
        // Only InvalidDataException counts as rejection; any other exception leaves this check to
        // T as a FAIL.
        try { ProfilePackage.Preview(bad); } catch (InvalidDataException e) { rejected = e.Message; }
        File.Delete(path); File.Delete(bad);
        var ok = imported.Theme.Accent == "#123456" && imported.Taskbar.Pinned.Count == 0
                 && imported.Keybinds.All(k => k.Action != "launch") && rejected != "not rejected";
        return Task.FromResult(Check(ok, $"round-trip accent={imported.Theme.Accent}, pins stripped={imported.Taskbar.Pinned.Count == 0}, launch keybinds stripped={imported.Keybinds.All(k => k.Action != "launch")}, warnings={preview.Warnings.Count}; package with .exe rejected: {rejected}"));
    }

    static async Task<(string, string)> Emergency()
    {
        var mon = DesktopWallpaper.GetMonitors().First();
        var wpBefore = mon.Wallpaper;
        var startupBefore = StartupManager.IsEnabled();
        var tbState = TaskbarChange.GetState();

        // establish a real applied change set: wallpaper, hidden taskbar, startup, running modules
        var mm = ModuleManager.Instance;
        mm.SetEnabled("wallpaper.static", true);
        // Uses the third bundled image by name order, and setupOk below requires the wallpaper to
        // differ from the starting one.
        await mm.Get<Modules.Wallpaper.StaticWallpaperModule>("wallpaper.static").ApplyAsync(Directory.GetFiles(Paths.BundledWallpapersDir, "*.jpg").OrderBy(f => f).Skip(2).First(), mon.DevicePath);
        ConfigStore.Instance.Profile.Taskbar.HideWindowsTaskbar = true;
        mm.SetEnabled("taskbar", true);
        StartupManager.Enable(Paths.ClientExe);
        await Task.Delay(1200);
        var setupOk = TaskbarChange.IsHidden() && StartupManager.IsEnabled() && DesktopWallpaper.GetWallpaper(mon.DevicePath) != wpBefore;

        // exit: false keeps this process alive so the results can be measured afterwards.
        var report = EmergencyStop.Run("selftest", exit: false);
        await Task.Delay(500);
        var tbOk = !TaskbarChange.IsHidden() && TaskbarChange.GetState() == tbState;
        var wpOk = string.Equals(DesktopWallpaper.GetWallpaper(mon.DevicePath), wpBefore, StringComparison.OrdinalIgnoreCase);
        // Emergency Stop is expected to disable the startup entry whatever its prior state; it is
        // re-enabled below only if it was on before the check.
        var startupOk = !StartupManager.IsEnabled();
        var activeEntries = RecoveryJournal.Counts().active;
        // Every journaled change must be closed; any entry still active counts as a leftover.
        var journalZero = activeEntries == 0;
        var modsZero = !mm.Created.Any(m => m.Running);

        // put environment back for the rest of the suite
        if (startupBefore) StartupManager.Enable(Paths.ClientExe);
        // Deletes the marker file that Emergency Stop leaves, ignoring any error.
        try { File.Delete(Paths.EmergencyMarker); } catch {}
        var ok = setupOk && tbOk && wpOk && startupOk && journalZero && modsZero;
        return Check(ok, $"setup applied={setupOk}; after Emergency Stop: taskbar visible+state={tbOk}, wallpaper restored={wpOk}, startup disabled={startupOk}, modules stopped={modsZero}, active journal entries={activeEntries}; steps: {string.Join(" | ", report.Lines.Take(8))}");
    }

    static async Task<(string, string)> Crash()
    {
        // Needs the separate recovery executable, since the watchdog is what restores the taskbar
        // after the kill.
        if (!File.Exists(Paths.RecoveryExe)) return ("NOT RUN", "CyvenixRecovery.exe not next to the client");
        var before = TaskbarChange.GetState();
        var child = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--crashtest") { UseShellExecute = false })!;
        // Waits up to 60 tries of 100 ms for the child to hide the taskbar; the extra second below
        // gives its watchdog time to start.
        for (var i = 0; i < 60 && !TaskbarChange.IsHidden(); i++) await Task.Delay(100);
        var hidden = TaskbarChange.IsHidden();
        await Task.Delay(1000);
        child.Kill(); // hard kill: no orderly shutdown, no finally block, no finalizer
        var restored = false;
        // Polls up to 5 seconds for the watchdog to make the taskbar visible again.
        for (var i = 0; i < 50 && !restored; i++) { await Task.Delay(100); restored = !TaskbarChange.IsHidden(); }
        await Task.Delay(500);
        var after = TaskbarChange.GetState();
        // The entry is found by the dead child's process id and must be marked Restored, proving
        // the watchdog and not this process undid it.
        var journalEntry = RecoveryJournal.Snapshot().LastOrDefault(e => e.Kind == "taskbar.hidden" && e.OwnerPid == child.Id);
        var closed = journalEntry?.State == JournalState.Restored;
        // Keeps the last three lines of the recovery log, each cut to 120 characters, as evidence.
        var log = File.Exists(Path.Combine(Paths.LogsDir, "recovery.log")) ? File.ReadLines(Path.Combine(Paths.LogsDir, "recovery.log")).TakeLast(3).Select(l => l.Length > 120 ? l[..120] : l) : [];
        // the child "self-test client" session ended abnormally; clear that marker so the user's real next start isn't flagged
        SessionTracker.EndSession();
        // This fallback restore runs only when the watchdog did not; the check still fails because
        // restored stays false.
        if (!restored) TaskbarChange.Restore(RecoveryJournal.Active("taskbar.hidden").LastOrDefault()); // safety net if the watchdog missed it
        var ok = hidden && restored && closed && after == before;
        return Check(ok, $"child hid taskbar={hidden}; child hard-killed; taskbar visible={restored}; journal entry of the dead client restored by watchdog={closed} ({journalEntry?.Note}); auto-hide state {before}->{after}; recovery log: {string.Join(" / ", log)}");
    }

    static async Task<(string, string)> RecoveryExe()
    {
        if (!File.Exists(Paths.RecoveryExe)) return ("NOT RUN", "CyvenixRecovery.exe not found");
        var mon = DesktopWallpaper.GetMonitors().First();
        var before = mon.Wallpaper;
        // Applies the fifth bundled image directly, not through the module, then hides the
        // taskbar, so the recovery tool has real changes to undo.
        WallpaperChange.Apply(mon.DevicePath, Directory.GetFiles(Paths.BundledWallpapersDir, "*.jpg").OrderBy(f => f).Skip(4).First(), null);
        TaskbarChange.Hide();
        var setup = TaskbarChange.IsHidden() && DesktopWallpaper.GetWallpaper(mon.DevicePath) != before;
        var startupBefore = StartupManager.IsEnabled();
        // --keep-pid passes this process id; the evidence text states a normal run would also
        // close the client.
        var p = Process.Start(new ProcessStartInfo(Paths.RecoveryExe, $"--quiet --keep-pid {Environment.ProcessId}") { UseShellExecute = false })!;
        await p.WaitForExitAsync();
        var tbOk = !TaskbarChange.IsHidden();
        var wpOk = string.Equals(DesktopWallpaper.GetWallpaper(mon.DevicePath), before, StringComparison.OrdinalIgnoreCase);
        if (startupBefore) StartupManager.Enable(Paths.ClientExe);
        // Pass needs both changes undone and exit code 0 from the tool.
        var ok = setup && tbOk && wpOk && p.ExitCode == 0;
        return Check(ok, $"setup={setup}; CyvenixRecovery.exe --quiet exit code {p.ExitCode}; taskbar restored={tbOk}, wallpaper restored={wpOk} (test-only --keep-pid spares this self-test process; a normal run also closes SyveRel)");
    }

    static async Task<(string, string)> Commons()
    {
        // Asks for the first page of results; network or service errors throw and are recorded by
        // T as FAIL.
        var page = await CommonsClient.SearchAsync("Featured", "mountain", 0, CancellationToken.None);
        // Only still images are tried, taking the first non-video result.
        var item = page.Items.FirstOrDefault(i => !i.IsVideo);
        if (item == null) return ("FAIL", "no results");
        double last = 0;
        var path = await CommonsClient.DownloadAsync(item, new Progress<double>(v => last = v), CancellationToken.None);
        // The downloaded file must pass media validation and be larger than 50,000 bytes.
        var (ok, kind, reason) = MediaValidator.Check(path);
        var size = new FileInfo(path).Length;
        // add to the persistent library and confirm it persisted
        var lib = WallpaperLibrary.Instance;
        lib.EnsureLoaded();
        // Adds the file to the user library, confirms it is listed, then removes it so the library
        // ends as it began.
        var added = lib.AddDownloaded(path, new WallItem { Title = item.DisplayTitle, Kind = kind, Author = item.Author, License = item.License, SourceUrl = item.PageUrl });
        var inLib = lib.UserItems.Contains(added);
        lib.Remove(added);
        // negative test: a foreign domain and plain HTTP must be rejected by the policy check
        var rejectedHost = !CommonsClient.IsWikimediaUpload("https://example.com/x.jpg") && !CommonsClient.IsWikimediaUpload("http://upload.wikimedia.org/x.jpg");
        return Check(ok && inLib && rejectedHost && size > 50_000,
            $"{page.Items.Count} results; downloaded '{item.DisplayTitle}' ({size / 1024} KB, {kind}, licence {item.License}, author {item.Author}) from {new Uri(item.DownloadUrl).Host}; validation={reason}; added to library={inLib} then removed; non-Wikimedia / non-HTTPS sources rejected={rejectedHost}");
    }

    static Task<(string, string)> Fps()
    {
        // honest check: without elevation there is no permission to read frame timestamps, so the
        // counter must show Unsupported rather than a fabricated number
        if (!File.Exists(Paths.PresentMonExe) || !File.Exists(Paths.FpsHelperExe))
            return Task.FromResult(("FAIL", "PresentMon or CyvenixFps.exe missing"));
        // This check never returns PASS: missing tools give FAIL, and both elevated and
        // non-elevated runs give NOT RUN.
        if (!Kernel32.CurrentProcessElevated())
            return Task.FromResult(("NOT RUN", "Real FPS capture needs the user to approve a UAC prompt (Windows restricts ETW tracing to administrators). Helper and PresentMon are present; the counter shows Unsupported/hidden until approved."));
        return Task.FromResult(("NOT RUN", "Elevated run: use the Performance page to verify interactively."));
    }

    /// <summary>helper for `--testwindow`: opens a window that gets killed mid-test</summary>
    public static void TestWindow()
    {
        // A background thread shows the blocking message box, and the thread alone does not keep
        // the process alive.
        var t = new System.Threading.Thread(() =>
        {
            // This caption is the exact title WindowStyle polls for with FindWindowW.
            User32.MessageBoxW(nint.Zero, "SYVEREL self-test window - closes automatically.", "CYVENIX SELFTEST WINDOW", 0);
            // Exits cleanly if someone dismisses the box before the test kills the process.
            Environment.Exit(0);
        }) { IsBackground = true };
        t.Start();
    }

    /// <summary>helper for `--crashtest`: applies a change and starts the watchdog so the test can kill this process</summary>
    public static void CrashTest()
    {
        // Opens a session so the abnormal end is visible; the parent test closes it with
        // EndSession after the kill.
        SessionTracker.BeginSession();
        // The hide goes through TaskbarChange, so it leaves a journal entry owned by this process
        // for the watchdog to find.
        TaskbarChange.Hide();
        // launch the watchdog against this process so it knows who to watch
        Process.Start(new ProcessStartInfo(Paths.RecoveryExe, $"--watch {Environment.ProcessId}") { UseShellExecute = false, CreateNoWindow = true });
    }
}

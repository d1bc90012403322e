/*
 * Keeps a registry of module factories and creates each module only when it is first requested. It
 * starts, stops, suspends and resumes modules from the per-id enabled flags in the profile, and
 * from a single performance mode that decides which modules may run. Calls from the UI and from
 * mode detection all go through SetMode, SetEnabled and StartEnabled. These read ShouldRun and
 * then fire StateChanged, so listeners can refresh counts and status. Config changes are passed on
 * only to modules that are running.
 */
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;

namespace SyveRel.Modules;

/// <summary>
/// Registry and performance-aware scheduler for all modules.
/// </summary>
public sealed class ModuleManager
{
    public static ModuleManager Instance { get; } = new();

    readonly Dictionary<string, Func<ClientModule>> _factories = new();
    readonly Dictionary<string, ClientModule> _instances = new();

    public PerfMode Mode { get; private set; } = PerfMode.Full;
    public string ModeReason { get; private set; } = "Default";
    public bool SafeMode { get; set; }

    /// <summary>Main dispatcher used to deliver state-changed events on the UI thread.</summary>
    public Dispatcher Dispatcher { get; set; } = Dispatcher.CurrentDispatcher;

    public event Action? StateChanged;
    public event Action<PerfMode>? ModeChanged;

    public void Register(string id, Func<ClientModule> factory) => _factories[id] = factory;

    public ClientModule Get(string id)
    {
        // An id with no registered factory throws KeyNotFoundException from the dictionary
        // indexer; otherwise the first call builds the instance and later calls reuse it.
        if (!_instances.TryGetValue(id, out var m)) _instances[id] = m = _factories[id]();
        return m;
    }

    public T Get<T>(string id) where T : ClientModule => (T)Get(id);

    public bool IsCreated(string id) => _instances.ContainsKey(id);
    public IEnumerable<string> Ids => _factories.Keys;

    /// <summary>
    /// Ids missing from the profile's Modules map count as disabled.
    /// </summary>
    public bool IsEnabled(string id) => ConfigStore.Instance.Profile.Modules.GetValueOrDefault(id);
    public int EnabledCount => _factories.Keys.Count(IsEnabled);
    /// <summary>
    /// Counts only created instances, so a module that is enabled but never requested adds nothing.
    /// </summary>
    public int RunningCount => _instances.Values.Count(m => m.Running);

    /// <summary>Start every enabled module, honoring current mode and safe mode.</summary>
    public void StartEnabled()
    {
        foreach (var id in _factories.Keys)
        {
            if (!IsEnabled(id)) continue;
            if (SafeMode && ModuleIds.AdvancedVisual.Contains(id))
            {
                Log.Warn($"Safe mode: {id} not started");
                continue;
            }
            var m = Get(id);
            // A module that may not run in the current mode is still started and then suspended,
            // so a later SetMode can Resume it; if Start fails, Suspend does nothing because
            // Running stays false.
            if (ShouldRun(m)) m.Start();
            else { m.Start(); m.Suspend(); }
        }
        StateChanged?.Invoke();
    }

    public void SetEnabled(string id, bool enabled)
    {
        ConfigStore.Instance.Profile.Modules[id] = enabled;
        ConfigStore.Instance.Touch("modules");
        if (enabled)
        {
            var m = Get(id);
            m.Start();
            if (m.Running && !ShouldRun(m)) m.Suspend();
        }
        else if (_instances.TryGetValue(id, out var m)) m.Stop();
        StateChanged?.Invoke();
    }

    public void ReloadProfile()
    {
        // Stop returns early for modules that are neither running nor suspended, and modules
        // disabled in the new profile are not restarted by StartEnabled.
        foreach (var m in _instances.Values) m.Stop();
        StartEnabled();
    }

    public bool ShouldRun(ClientModule m)
    {
        var keep = ConfigStore.Instance.Profile.Gaming.KeepActive;
        // Example: in Gaming mode, a module with SuspendInGaming true runs only if its id is in
        // KeepActive; any mode other than Gaming or UltraLite lets every module run.
        return Mode switch
        {
            PerfMode.Gaming => !m.SuspendInGaming || keep.Contains(m.Id),
            PerfMode.UltraLite => !m.SuspendInUltraLite || keep.Contains(m.Id),
            _ => true
        };
    }

    /// <summary>
    /// Apply a performance mode: resume or suspend modules and retune
    /// background intervals.
    /// </summary>
    public void SetMode(PerfMode mode, string reason)
    {
        if (mode == Mode)
        {
            ModeReason = reason;
            // Same mode: run the suspend/resume pass again (a keep-active box changed), with no mode change.
            foreach (var m in _instances.Values.ToList())
                if (IsEnabled(m.Id)) { if (ShouldRun(m)) m.Resume(); else m.Suspend(); }
            StateChanged?.Invoke();
            return;
        }
        Log.Info($"Performance mode {Mode} -> {mode} ({reason})");
        Mode = mode;
        ModeReason = reason;
        ThemeEngine.ReducedMotion = mode != PerfMode.Full;

        // Background polling slows as the mode gets lighter, and any mode not listed, such as
        // UltraLite, polls at four times the base interval.
        SystemMonitor.Shared.SetIntervalMultiplier(mode switch
        {
            PerfMode.Full => 1.0,
            PerfMode.Balanced => 1.5,
            PerfMode.Gaming => 2.0,
            _ => 4.0
        });

        // Snapshot to a list: OnModeChanged can create modules lazily,
        // which would modify _instances while we enumerate it.
        var running = _instances.Values.ToList();
        foreach (var m in running)
        {
            if (!IsEnabled(m.Id)) continue;
            var shouldRun = ShouldRun(m);
            // Resume only acts on suspended modules and Suspend only on running ones, so stopped
            // modules are left alone.
            if (shouldRun && m.Suspended) m.Resume();
            else if (!shouldRun && m.Running) m.Suspend();
            // Only modules still running after the suspend/resume step hear about the new mode, so
            // suspended ones miss this call.
            if (m.Running) m.OnModeChanged(mode);
        }

        ModeChanged?.Invoke(mode);
        StateChanged?.Invoke();
    }

    public void NotifyConfig(string section)
    {
        foreach (var m in _instances.Values)
        {
            if (!m.Running) continue;
            // Each module's handler is guarded on its own, so one that throws does not keep the
            // rest from being notified.
            try { m.OnConfigChanged(section); }
            catch (Exception ex) { Log.Warn($"{m.Id} config: {ex.Message}"); }
        }
    }

    public void StopAll()
    {
        // Copying the values to a list lets the loop finish even if Stop changes the instance map.
        foreach (var m in _instances.Values.ToList()) m.Stop();
        StateChanged?.Invoke();
    }

    public IEnumerable<ClientModule> Created => _instances.Values;
}

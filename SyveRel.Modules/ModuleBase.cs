using SyveRel.Core;

namespace SyveRel.Modules;

public sealed record Compat(CompatLevel Level, string Detail)
{
    public static Compat Ok(string d = "Supported on this system") => new(CompatLevel.Supported, d);
}

/// <summary>
/// Base for every feature module.
/// </summary>
public abstract class ClientModule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract string Category { get; }
    public abstract string PerfImpact { get; }
    public virtual Compat Compatibility => Compat.Ok();

    /// <summary>Whether this module should suspend while Gaming is detected.</summary>
    public virtual bool SuspendInGaming => true;

    /// <summary>Whether this module should suspend in UltraLite mode.</summary>
    public virtual bool SuspendInUltraLite => true;

    public bool Running { get; private set; }
    public bool Suspended { get; private set; }
    public string? LastError { get; protected set; }

    protected SyveRel.Core.Config.Profile P =>
        SyveRel.Core.Config.ConfigStore.Instance.Profile;
    protected PerfMode Mode => ModuleManager.Instance.Mode;

    public void Start()
    {
        // A suspended module is not Running, so Start runs OnStart again and clears Suspended.
        if (Running) return;
        try
        {
            OnStart();
            // The flags change only after OnStart succeeds; a failed start leaves Running false.
            Running = true;
            Suspended = false;
            LastError = null;
            Log.Info($"Module {Id} started");
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Error($"Module {Id} failed to start", ex);
            // Ensure partial work is cleaned up
            try { OnStop(); } catch { }
        }
    }

    public void Stop()
    {
        // Stopping a suspended module skips OnStop, because OnSuspend already tore it down.
        if (!Running && !Suspended) return;
        try { if (Running) OnStop(); } catch (Exception ex) { Log.Error($"Module {Id} stop", ex); }
        Running = false;
        Suspended = false;
        Log.Info($"Module {Id} stopped");
    }

    public void Suspend()
    {
        // Only running modules can be suspended.
        if (!Running) return;
        try { OnSuspend(); } catch (Exception ex) { Log.Error($"Module {Id} suspend", ex); }
        Running = false;
        Suspended = true;
        Log.Info($"Module {Id} suspended");
    }

    public void Resume()
    {
        if (!Suspended) return;
        // Suspended is cleared before OnResume. If OnResume throws, the module is neither running
        // nor suspended, and later Resume calls do nothing.
        Suspended = false;
        try { OnResume(); Running = true; }
        catch (Exception ex) { LastError = ex.Message; Log.Error($"Module {Id} resume", ex); }
        Log.Info($"Module {Id} resumed");
    }

    /// <summary>Pause heavy work without tearing down. Defaults to OnStop.</summary>
    protected virtual void OnSuspend() => OnStop();
    /// <summary>
    /// By default, resuming is a full OnStart.
    /// </summary>
    protected virtual void OnResume() => OnStart();

    protected abstract void OnStart();
    protected abstract void OnStop();

    /// <summary>Called when a setting changes so the module can react live.</summary>
    public virtual void OnConfigChanged(string section) { }

    /// <summary>Called when the manager switches performance mode.</summary>
    public virtual void OnModeChanged(PerfMode mode) { }

    /// <summary>Reset this module's own settings to defaults.</summary>
    public abstract void ResetSettings();

    /// <summary>Hook for a module to adjust its default settings.</summary>
    protected virtual void ConfigureDefaults() { }
}

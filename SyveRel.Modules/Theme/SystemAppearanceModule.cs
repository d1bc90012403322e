/*
 * Applies the profile's Windows colour mode and transparency settings through ThemeModeChange when
 * the module starts and whenever the "sysappearance" section changes, keeping any failure message
 * in LastError. On stop it restores every active "theme.mode" journal entry.
 */
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;

namespace SyveRel.Modules;

/// <summary>Windows colour mode and transparency effects from the profile, applied while the module runs; the journaled values come back when it stops.</summary>
public sealed class SystemAppearanceModule : ClientModule
{
    public override string Id => ModuleIds.SystemAppearance;
    public override string Name => "Windows colour mode";
    public override string Description => "Sets the Windows app mode, Windows mode (taskbar, Start) and transparency effects. The previous values are journaled and restored when the module is disabled.";
    public override string Category => "APPEARANCE";
    public override string PerfImpact => "None: three per-user settings written once.";
    public override bool SuspendInGaming => false;
    public override bool SuspendInUltraLite => false;

    public override void ResetSettings()
    {
        // The defaults replace the section, the store is touched, and OnConfigChanged then runs
        // Apply with them.
        P.SystemAppearance = new SystemAppearanceConfig();
        ConfigStore.Instance.Touch("sysappearance");
        OnConfigChanged("sysappearance");
    }

    protected override void OnStart() => Apply();

    public override void OnConfigChanged(string section)
    {
        if (section == "sysappearance") Apply();
    }

    private void Apply()
    {
        var r = ThemeModeChange.Apply(P.SystemAppearance);
        LastError = r.Ok ? null : r.Message;
    }

    protected override void OnStop()
    {
        // Each entry is restored on its own, so one failure is logged and the rest are still
        // tried.
        foreach (var e in RecoveryJournal.Active("theme.mode"))
        {
            try { Log.Info(ThemeModeChange.Restore(e)); }
            catch (Exception ex) { Log.Warn("Colour mode restore: " + ex.Message); }
        }
    }
}

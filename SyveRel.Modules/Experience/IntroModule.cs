/*
 * Declares the post-login intro as a client module whose start and stop do nothing; the fullscreen
 * window appears only when the static Show is called. Show builds the window from the intro
 * settings of the current profile in the shared config store. ResetSettings swaps those settings
 * for defaults and touches the "intro" key in that store.
 */
using System.Windows.Threading;
using SyveRel.Core;
using SyveRel.Core.Config;

namespace SyveRel.Modules.Experience;

public sealed class IntroModule : ClientModule
{
    public override string Id => "intro";
    public override string Name => "Post-login intro";
    public override string Description =>
        "After a successful Windows sign-in (when the client starts with Windows) shows a short " +
        "fullscreen introduction: photo, GIF or video, your text, optional sound and checkmark. " +
        "Skippable instantly, capped in length, never blocks the desktop. Windows remains fully " +
        "responsible for sign-in.";
    public override string Category => "LOGIN";
    public override string PerfImpact => "Runs only for a few seconds after sign-in, then releases all media. Zero cost otherwise.";
    /// <summary>
    /// Both flags are false, so gaming and ultra-lite modes leave this module running.
    /// </summary>
    public override bool SuspendInGaming => false;
    public override bool SuspendInUltraLite => false;

    protected override void OnStart() { }
    protected override void OnStop() { }

    public override void ResetSettings()
    {
        // The whole intro config is replaced before Touch records the change under "intro".
        P.Intro = new IntroConfig();
        ConfigStore.Instance.Touch("intro");
    }

    /// <summary>
    /// The preview flag goes to the window unchanged, and the caller receives the already shown
    /// window.
    /// </summary>
    public static IntroWindow Show(bool preview)
    {
        var w = new IntroWindow(ConfigStore.Instance.Profile.Intro, preview);
        w.Show();
        return w;
    }
}

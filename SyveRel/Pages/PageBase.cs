/*
 * Base for dashboard pages: subclasses give identity strings and build their content in Build,
 * Leave lets a page release resources, and static shortcuts reach the profile, ModuleManager and
 * main-window toasts.
 */
using System.Windows;
using SyveRel.Core.Config;
using SyveRel.Modules;

namespace SyveRel.Pages;

public abstract class PageBase
{
    public abstract string Id { get; }
    public abstract string Title { get; }
    public abstract string Subtitle { get; }
    public abstract string Glyph { get; }

    public abstract FrameworkElement Build();
    public virtual void Leave() { }

    protected static Profile P => ConfigStore.Instance.Profile;
    protected static void Toast(string s, bool err = false) => App.I.Main?.Toast(s, err);
    protected static ModuleManager MM => ModuleManager.Instance;
}

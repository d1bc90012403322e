/*
 * Tests profile management on the one shared ConfigStore: creating, renaming, switching, saving
 * and deleting profiles, plus loading a profile file that has null sections. All tests use the
 * same instance and the same files on disk, so each test removes the profiles it creates, and any
 * test that switches or renames the active profile puts the original back.
 */
using SyveRel.Core;
using SyveRel.Core.Config;

namespace SyveRel.Tests;

public class ProfileTests
{
    /// <summary>
    /// Each access returns ConfigStore.Instance, so changes made in one test are still there in the
    /// next.
    /// </summary>
    private static ConfigStore Store => ConfigStore.Instance;

    [Fact]
    public void Profiles_are_created_renamed_switched_deleted_and_reloaded()
    {
        // The start profile is kept so the test can switch back before deleting Office, because
        // deleting the active profile is refused.
        var start = Store.Profile.Name;
        var work = Defaults.CreateProfile("Work");
        work.Theme.Accent = "#ABCDEF";
        Store.CreateProfile(work);
        Assert.Contains("Work", ConfigStore.ListProfiles());

        Assert.True(Store.RenameProfile("Work", "Office"));
        Assert.DoesNotContain("Work", ConfigStore.ListProfiles());

        Store.SwitchProfile("Office");
        // The settings file is read directly to check that the switch was written to disk, not
        // only held in memory.
        Assert.Equal("Office", JsonStore.Read<AppSettings>(Paths.SettingsFile)!.ActiveProfile);
        // The accent set before CreateProfile is still there after the rename and the switch.
        Assert.Equal("#ABCDEF", Store.Profile.Theme.Accent);
        Store.Profile.Hud.X = 77;
        // SaveNow writes at once, so LoadProfile can read 77 from the file straight away.
        Store.SaveNow();
        Assert.Equal(77, ConfigStore.LoadProfile("Office").Hud.X);

        Store.SwitchProfile(start);
        Store.DeleteProfile("Office");
        Assert.DoesNotContain("Office", ConfigStore.ListProfiles());
    }

    [Fact]
    public void Renaming_onto_a_taken_name_and_deleting_the_active_profile_are_refused()
    {
        Store.CreateProfile(Defaults.CreateProfile("Taken"));
        Store.CreateProfile(Defaults.CreateProfile("Other"));
        // "taken" differs from "Taken" only in case and is still refused, so this checks that name
        // clashes ignore case.
        Assert.False(Store.RenameProfile("Other", "taken"));
        Assert.False(Store.RenameProfile("Missing", "Fresh"));

        // Deleting the active profile does nothing, so its name stays in the list.
        Store.DeleteProfile(Store.Profile.Name);
        Assert.Contains(Store.Profile.Name, ConfigStore.ListProfiles());
        Store.DeleteProfile("Taken");
        Store.DeleteProfile("Other");
    }

    [Fact]
    public void Renaming_the_active_profile_moves_the_settings_with_it()
    {
        var start = Store.Profile.Name;
        Assert.True(Store.RenameProfile(start, "Renamed"));
        Assert.Equal("Renamed", Store.Profile.Name);
        Assert.Equal("Renamed", JsonStore.Read<AppSettings>(Paths.SettingsFile)!.ActiveProfile);
        // Renaming back restores the start name for later tests.
        Assert.True(Store.RenameProfile("Renamed", start));
    }

    [Fact]
    public void Touch_raises_Changed_and_saves_shortly_after()
    {
        string? seen = null;
        void OnChanged(string s) => seen = s;
        Store.Changed += OnChanged;
        Store.Profile.Taskbar.Height = 61.5;
        // Changed is checked right after Touch with no waiting, so it is raised synchronously and
        // carries the section name.
        Store.Touch("taskbar");
        Store.Changed -= OnChanged;
        Assert.Equal("taskbar", seen);

        // Touch saves later rather than at once, so the file is polled every 50 ms for up to 5
        // seconds.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (ConfigStore.LoadProfile(Store.Profile.Name).Taskbar.Height != 61.5 && DateTime.UtcNow < deadline) Thread.Sleep(50);
        Assert.Equal(61.5, ConfigStore.LoadProfile(Store.Profile.Name).Taskbar.Height);
    }

    [Fact]
    public void A_profile_file_with_missing_sections_loads_with_defaults()
    {
        // The nulls cover whole sections and a list nested inside a section.
        File.WriteAllText(ConfigStore.ProfilePath("Sparse"), """{ "name": "Sparse", "theme": null, "keybinds": null, "gaming": { "games": null } }""");
        var p = ConfigStore.LoadProfile("Sparse");
        Assert.Equal(new ThemeConfig().Accent, p.Theme.Accent);
        Assert.Empty(p.Keybinds);
        Assert.Empty(p.Gaming.Games);
        File.Delete(ConfigStore.ProfilePath("Sparse"));
    }
}

/*
 * Tests the modules' static rules directly: how GameDetector ranks exclusions, the game list and
 * library folders, that library folders only count while enabled, what a taskbar preset changes,
 * the https Wikimedia host check and byte-rate formatting. The library-folder and preset tests
 * read the shared ConfigStore.Instance profile, and the library-folder test leaves
 * DetectLibraryFolders switched on.
 */
using SyveRel.Core.Config;
using SyveRel.Core.Monitoring;
using SyveRel.Modules.Gaming;
using SyveRel.Modules.Shell;
using SyveRel.Modules.Wallpaper;

namespace SyveRel.Tests;

/// <summary>The modules' rules that need neither WPF nor Win32.</summary>
public class ModuleRulesTests
{
    [Fact]
    public void Games_are_classified_by_exclusions_first_then_the_game_list_then_library_folders()
    {
        var g = new GamingConfig { DetectFullscreen = false, Games = ["chrome", "eldenring"] };

        Assert.False(GameDetector.Classify(0, @"C:\Program Files\Google\Chrome\chrome.exe", "chrome", g).game);   // excluded even when listed
        // Listed in lower case, matched with the name in capitals.
        Assert.True(GameDetector.Classify(0, @"D:\Games\eldenring.exe", "ELDENRING", g).game);
        // Hades is not listed; it counts as a game through its steamapps\common library folder.
        Assert.True(GameDetector.Classify(0, @"D:\SteamLibrary\steamapps\common\Hades\Hades.exe", "Hades", g).game);
        Assert.False(GameDetector.Classify(0, @"C:\Windows\notepad.exe", "notepad", g).game);
        // A null path gives no game, together with the reason text.
        Assert.Equal((false, "Foreground process not readable"), GameDetector.Classify(0, null, "", g));
    }

    [Fact]
    public void Library_folders_count_only_while_that_detection_is_on()
    {
        var g = ConfigStore.Instance.Profile.Gaming;
        g.DetectLibraryFolders = false;
        Assert.False(GameDetector.InGameLibrary(@"C:\Program Files\Epic Games\Fortnite\game.exe"));
        g.DetectLibraryFolders = true;
        Assert.True(GameDetector.InGameLibrary(@"C:\Program Files\Epic Games\Fortnite\game.exe"));
    }

    [Fact]
    public void A_taskbar_preset_sets_the_look_takes_the_theme_colours_and_keeps_placement()
    {
        var theme = ConfigStore.Instance.Profile.Theme;
        var c = new TaskbarConfig { MonitorId = @"\\.\DISPLAY2", AutoHide = true, HideWindowsTaskbar = true };

        TaskbarPresets.Apply(c, "Full Width");

        Assert.Equal(("Full Width", 100, 0, true), (c.Preset, c.WidthPercent, c.CornerRadius, c.ReserveSpace));
        Assert.Equal((theme.Background, theme.Accent), (c.Background, c.BorderColor));
        Assert.Equal((@"\\.\DISPLAY2", true, true), (c.MonitorId, c.AutoHide, c.HideWindowsTaskbar));
    }

    [Fact]
    public void Downloads_are_allowed_only_from_Wikimedia_media_servers_over_https()
    {
        Assert.True(CommonsClient.IsWikimediaUpload("https://upload.wikimedia.org/wikipedia/commons/a/ab/Sea.jpg"));
        Assert.False(CommonsClient.IsWikimediaUpload("http://upload.wikimedia.org/wikipedia/commons/a/ab/Sea.jpg"));
        // A host that only begins with upload.wikimedia.org is still rejected.
        Assert.False(CommonsClient.IsWikimediaUpload("https://upload.wikimedia.org.example.com/Sea.jpg"));
    }

    [Fact]
    public void Rates_are_formatted_in_the_largest_fitting_unit()
    {
        Assert.Equal("N/A", SystemMonitor.FormatRate(null));
        Assert.Equal("512 B/s", SystemMonitor.FormatRate(512));
        // 1536 / 1024 = 1.5, so units step by 1024 and show one decimal, while bytes below 1024
        // have none.
        Assert.Equal("1.5 KB/s", SystemMonitor.FormatRate(1536));
        Assert.Equal("2.0 MB/s", SystemMonitor.FormatRate(2 * 1048576));
    }
}

/*
 * Round-trips profiles through ProfilePackage files: Export writes a zip package, Preview reads
 * and checks it, and Apply turns the preview into a new profile under the given name. The tests
 * check that the theme survives while program entries are dropped, that bundled media returns as a
 * new file with the same bytes, and that Preview rejects a package with a bad entry added
 * afterwards.
 */
using System.IO.Compression;
using SyveRel.Core.Config;

namespace SyveRel.Tests;

public class ProfilePackageTests
{
    private static string Temp(string ext) => Path.Combine(Path.GetTempPath(), "syverel-" + Guid.NewGuid().ToString("N") + ext);

    [Fact]
    public void Export_preview_apply_keeps_the_theme_and_strips_programs()
    {
        var p = Defaults.CreateProfile("Shared");
        p.Theme.Accent = "#123456";
        p.Taskbar.Pinned.Add(new PinnedApp { Name = "shell", Path = "/bin/sh" });
        p.QuickLaunch.Add(new QuickLaunch { Name = "true", Path = "/bin/true" });
        // Launch starts a program, so this keybind is dropped like the pinned app and the quick
        // launch entry, while the ToggleHud keybind is kept.
        p.Keybinds.Add(new Keybind { Action = KeybindActions.Launch, Arg = "calc.exe", Key = new HotkeySpec { Key = "F9" } });
        p.Keybinds.Add(new Keybind { Action = KeybindActions.ToggleHud, Key = new HotkeySpec { Key = "F8" } });
        var file = Temp(ProfilePackage.Extension);

        ProfilePackage.Export(p, file, includeMedia: false);
        var preview = ProfilePackage.Preview(file);
        var imported = ProfilePackage.Apply(preview, "Imported");

        Assert.Equal("Imported", imported.Name);
        Assert.Equal("#123456", imported.Theme.Accent);
        Assert.Empty(imported.Taskbar.Pinned);
        Assert.Empty(imported.QuickLaunch);
        Assert.Equal([KeybindActions.ToggleHud], imported.Keybinds.Select(k => k.Action));
        Assert.Single(p.Taskbar.Pinned);   // the exported profile itself is untouched
        File.Delete(file);
    }

    [Fact]
    public void Packaged_media_is_extracted_and_verified_on_apply()
    {
        var image = Temp(".png");
        File.WriteAllBytes(image, [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);
        var p = Defaults.CreateProfile("WithMedia");
        p.Wallpaper.Assignments.Add(new MonitorAssignment { MonitorId = "m1", Path = image });
        var file = Temp(ProfilePackage.Extension);

        var (bundled, _) = ProfilePackage.Export(p, file, includeMedia: true);
        var imported = ProfilePackage.Apply(ProfilePackage.Preview(file), "WithMedia copy");

        // One wallpaper assignment, so one media file is bundled.
        Assert.Equal(1, bundled);
        var path = Assert.Single(imported.Wallpaper.Assignments).Path;
        // Apply extracts the media to a new place and points the assignment there.
        Assert.NotEqual(image, path);
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(path));
        File.Delete(file);
        File.Delete(image);
    }

    /// <summary>
    /// Once with an entry of a type the package does not allow, once with a path that climbs up
    /// with ..; both must fail in Preview.
    /// </summary>
    [Theory]
    [InlineData("media/run.exe")]
    [InlineData("../evil.png")]
    public void A_package_with_a_disallowed_or_unsafe_entry_is_rejected(string entry)
    {
        var file = Temp(ProfilePackage.Extension);
        ProfilePackage.Export(Defaults.CreateProfile("Tampered"), file, includeMedia: false);
        // Update mode adds the entry to the exported zip; the using blocks close the entry and the
        // archive before Preview opens the file.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Update))
        using (var s = zip.CreateEntry(entry).Open())
            s.WriteByte(77);

        Assert.Throws<InvalidDataException>(() => ProfilePackage.Preview(file));
        File.Delete(file);
    }
}

using System.IO.Compression;
using System.Text.Json;
using SyveRel.Core.Changes;
using SyveRel.Core.Media;

namespace SyveRel.Core.Config;

/// <summary>
/// .omerprofile = zip with:
///   manifest.json   — profile name, media index & hashes
///   profile.json    — the full profile (paths rewritten to relative media refs)
///   media/NN_name   — optional bundled images/videos/sounds
/// Import preview shows a summary + warnings (programs and commands left out).
/// Hard limits: total uncompressed size, entry count, file types allowed.
/// </summary>
public static class ProfilePackage
{
    public const string Extension = ".omerprofile";
    /// <summary>
    /// Limits on uncompressed size: 300 MiB for one entry and 700 MiB for the running total of all
    /// entries.
    /// </summary>
    private const long MaxEntryBytes = 300L * 1024 * 1024;
    private const long MaxTotalBytes = 700L * 1024 * 1024;
    private const int MaxEntries = 64;
    private const string MediaPrefix = "media://";

    /// <summary>Export a profile to a package. Media that is missing, not validated or not included is omitted.</summary>
    public static (int bundled, List<string> notes) Export(Profile source, string destination, bool includeMedia)
    {
        // Work on a COPY: exporting must never rewrite the user's saved profile.
        var profile = JsonStore.Clone(source);
        var notes = new List<string>();
        // Runs before paths are rewritten, so the notes list the removed items first.
        StripCommands(profile, notes);

        var manifest = new ProfileManifest { ProfileName = profile.Name };
        // rewrite all media paths in profile to "media://name"
        var mediaMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // original path -> name
        RewritePaths(profile, path =>
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            if (path.StartsWith(Paths.BundledWallpapersDir, StringComparison.OrdinalIgnoreCase))
                return "bundled://" + Path.GetFileName(path);
            // A path dropped here turns into "", and RewritePaths then removes wallpaper and live
            // assignments that hold it.
            if (!includeMedia || !File.Exists(path))
            {
                notes.Add("Not packaged (path removed): " + Path.GetFileName(path));
                return "";
            }
            var check = MediaValidator.Check(path);
            if (!check.Ok)
            {
                notes.Add($"Skipped {Path.GetFileName(path)}: {check.Reason}");
                return "";
            }
            if (!mediaMap.TryGetValue(path, out var name))
            {
                // The prefix is the count so far: the first file becomes "00_beach.jpg", the
                // second "01_...". Two files with the same name therefore stay apart.
                name = $"{mediaMap.Count:D2}_{SanitizeFile(Path.GetFileName(path))}";
                mediaMap[path] = name;
            }
            return MediaPrefix + name;
        });

        // ZipArchiveMode.Create opens the file as a new file and fails if it already exists.
        if (File.Exists(destination)) File.Delete(destination);
        using (var zip = ZipFile.Open(destination, ZipArchiveMode.Create))
        {
            foreach (var (path, name) in mediaMap)
            {
                // Media is stored without compression; the JSON entries use Optimal.
                var entry = zip.CreateEntry($"media/{name}", CompressionLevel.NoCompression);
                using (var es = entry.Open())
                using (var fs = File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var hs = new System.Security.Cryptography.CryptoStream(es, sha, System.Security.Cryptography.CryptoStreamMode.Write, leaveOpen: true))
                {
                    fs.CopyTo(hs);
                    // Finalises the hash so sha.Hash is filled before it is read.
                    hs.FlushFinalBlock();
                    manifest.Media.Add(new ProfileMediaItem
                    {
                        File = $"media/{name}",
                        Size = new FileInfo(path).Length,
                        Sha256 = Convert.ToHexString(sha.Hash!)
                    });
                }
            }
            WriteJson(zip, "profile.json", profile);
            WriteJson(zip, "manifest.json", manifest);
        }
        // Returns how many distinct files were packaged, with the notes about what was left out.
        return (mediaMap.Count, notes);
    }

    public static ImportPreview Preview(string packagePath)
    {
        var fi = new FileInfo(packagePath);
        if (!fi.Exists) throw new InvalidDataException("File not found");
        if (!packagePath.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Not an .omerprofile file");

        using var zip = ZipFile.OpenRead(packagePath);
        // More than 64 entries is refused before any sizes are read.
        if (zip.Entries.Count > MaxEntries) throw new InvalidDataException("Package contains too many files");
        long total = 0;
        foreach (var e in zip.Entries)
        {
            // Length is the uncompressed size, and the total grows per entry, so the check also
            // stops a package whose total passes 700 MiB partway through.
            total += e.Length;
            if (e.Length > MaxEntryBytes || total > MaxTotalBytes)
                throw new InvalidDataException("Package is too large");
            // Backslashes are changed to forward slashes first, so the checks below see one kind
            // of separator.
            var name = e.FullName.Replace('\\', '/');
            if (name.Contains("..") || name.StartsWith('/') || name.Contains(':'))
                throw new InvalidDataException("Package contains an unsafe path: " + name);
            // Only the two JSON files and media files directly under "media/" pass: "media/a.png"
            // has one slash and is allowed, "media/x/a.png" has two and is refused. The extension
            // must also be in MediaValidator.AllExt.
            bool allowed = name == "profile.json" || name == "manifest.json" ||
                (name.StartsWith("media/") && name.Count(c => c == '/') == 1 &&
                 MediaValidator.AllExt.Contains(Path.GetExtension(name).ToLowerInvariant()));
            if (!allowed) throw new InvalidDataException("Package contains a file type that is not allowed: " + name);
        }
        // ReadJson returns null for an entry that is missing, larger than 4 MiB or unreadable, and
        // each case ends in an exception here.
        var manifest = ReadJson<ProfileManifest>(zip, "manifest.json") ?? throw new InvalidDataException("manifest.json missing");
        if (manifest.Format != "omerprofile") throw new InvalidDataException("Unknown package format");
        if (manifest.FormatVersion > 1) throw new InvalidDataException($"Package format v{manifest.FormatVersion} is newer than this client supports (v1)");
        var profile = ReadJson<Profile>(zip, "profile.json") ?? throw new InvalidDataException("profile.json missing or invalid");
        Defaults.Normalise(profile);

        var preview = new ImportPreview { Profile = profile, Manifest = manifest, SourcePath = packagePath };
        // The preview profile is stripped again, so a package built elsewhere cannot bring in
        // commands, and its warnings list what was removed.
        StripCommands(profile, preview.Warnings);
        preview.Summary.Add("Profile name: " + profile.Name);
        preview.Summary.Add($"Created with: {manifest.CreatedWith} on {manifest.Created:yyyy-MM-dd}");
        preview.Summary.Add($"Theme: {profile.Theme.Preset}  ({profile.Theme.Background} / {profile.Theme.Surface} / {profile.Theme.Accent} / {profile.Theme.Text})");
        preview.Summary.Add("Client display name: " + (profile.Branding.HideBranding ? "(hidden)" : profile.Branding.DisplayName));
        preview.Summary.Add($"Taskbar preset: {profile.Taskbar.Preset}, HUD position: {profile.Hud.Position}, FPS position: {profile.Fps.Position}");
        preview.Summary.Add("Modules enabled: " + string.Join(", ", profile.Modules.Where(m => m.Value).Select(m => m.Key)));
        preview.Summary.Add($"Window rules: {profile.Windows.Rules.Count}, keybinds: {profile.Keybinds.Count(k => k.Key.Enabled)}");
        preview.Summary.Add($"Packaged media files: {manifest.Media.Count}");
        return preview;
    }

    /// <summary>Build the imported profile under a new name; packaged media is extracted to a fresh folder under the imports dir and verified.</summary>
    public static Profile Apply(ImportPreview preview, string newName)
    {
        // Later edits then go to the copy and leave preview.Profile as it was, so Apply can run
        // again on the same preview.
        var profile = JsonStore.Clone(preview.Profile); // never mutate the preview in place (retry must work)
        profile.Name = newName;
        // The timestamp to the second gives each import its own folder.
        var importDir = Path.Combine(Paths.ImportsDir, ConfigStore.SafeName(newName) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        var map = new Dictionary<string, string>();
        using var zip = ZipFile.OpenRead(preview.SourcePath);
        foreach (var m in preview.Manifest.Media)
        {
            var e = zip.GetEntry(m.File);
            // Manifest items with no matching zip entry are skipped, and their references then
            // resolve to "".
            if (e is null) continue;
            Directory.CreateDirectory(importDir);
            // SanitizeFile is applied again because the name comes from the package.
            var outPath = Path.Combine(importDir, SanitizeFile(Path.GetFileName(m.File)));
            e.ExtractToFile(outPath, overwrite: true);
            // verify hash
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(outPath)));
            // A file that fails validation or whose SHA-256 differs from the manifest is deleted,
            // and its reference is not mapped.
            if (!MediaValidator.Check(outPath).Ok || !hash.Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(outPath);
                continue;
            }
            map[MediaPrefix + Path.GetFileName(m.File)] = outPath;
        }
        RewritePaths(profile, path =>
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Bundled references resolve into this machine's bundled wallpaper folder.
            if (path.StartsWith("bundled://")) return Path.Combine(Paths.BundledWallpapersDir, SanitizeFile(path["bundled://".Length..]));
            if (map.TryGetValue(path, out var mapped)) return mapped;
            return path.StartsWith(MediaPrefix) ? "" : (File.Exists(path) ? path : "");
        });
        return profile;
    }

    private static void StripCommands(Profile p, List<string> notes)
    {
        // Executables, commands and keystroke macros stay with their owner -
        // a shared profile must NEVER be self-executing.
        if (p.Taskbar.Pinned.Count > 0)
            notes.Add($"{p.Taskbar.Pinned.Count} pinned application(s) are not included (profiles never carry programs or commands)");
        if (p.QuickLaunch.Count > 0)
            notes.Add($"{p.QuickLaunch.Count} quick-launch entr(y/ies) are not included");
        p.Taskbar.Pinned.Clear();
        // The pinned list is left empty on purpose: an empty list is what the package carries.
        p.Taskbar.PinsImported = true; // empty IS the imported content
        p.QuickLaunch.Clear();
        int removedKeys = p.Keybinds.RemoveAll(k => k.Action == "launch");
        if (removedKeys > 0) notes.Add($"{removedKeys} application-launch keybind(s) are not included");
        // Clears the argument of every keybind that is kept, including text macros.
        foreach (var k in p.Keybinds) k.Arg = null;   // "text" keystroke macros stay with their owner
        // Game entries shrink to bare file names: "C:\\Games\\foo.exe" becomes "foo". Empty names
        // are dropped and duplicates removed.
        p.Gaming.Games = p.Gaming.Games.Select(g => Path.GetFileNameWithoutExtension(g)).Where(g => g.Length > 0).Distinct().ToList();
    }

    private static void RewritePaths(Profile p, Func<string?, string?> map)
    {
        foreach (var a in p.Wallpaper.Assignments) a.Path = map(a.Path);
        foreach (var a in p.Live.Assignments) a.Path = map(a.Path);
        p.Intro.MediaPath = map(p.Intro.MediaPath);
        p.Intro.SoundPath = map(p.Intro.SoundPath);
        p.LoginPreview.BackgroundPath = map(p.LoginPreview.BackgroundPath);
        // Only assignments lose entries; intro and login preview paths are kept even when they are
        // empty.
        p.Wallpaper.Assignments.RemoveAll(a => string.IsNullOrEmpty(a.Path));
        p.Live.Assignments.RemoveAll(a => string.IsNullOrEmpty(a.Path));
    }

    private static string SanitizeFile(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // The last 80 characters are kept, so the extension survives: a 100-character name loses
        // its first 20.
        return clean.Length > 80 ? clean[^80..] : clean;
    }

    private static void WriteJson<T>(ZipArchive zip, string name, T value)
    {
        using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(s, value, JsonStore.Options);
    }

    private static T? ReadJson<T>(ZipArchive zip, string name) where T : class
    {
        var e = zip.GetEntry(name);
        // Entries over 4 MiB are not read.
        if (e is null || e.Length > 4 * 1024 * 1024) return null;
        using var s = e.Open();
        // Bad JSON gives null rather than an exception, and the caller decides the error.
        try { return JsonSerializer.Deserialize<T>(s, JsonStore.Options); } catch { return null; }
    }
}

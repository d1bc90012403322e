/*
 * Keeps the process-wide wallpaper library: bundled items read from a catalog file, plus user
 * items and favourites persisted as a LibraryFile. Members reach EnsureLoaded directly or through
 * Bundled and UserItems, so both lists load on first use. Import and AddDownloaded add user items
 * with generated thumbnails, and Remove and ToggleFavourite edit the index. Each of these then
 * calls Save, which writes the index and raises Changed.
 */
using System.Windows.Media.Imaging;
using SyveRel.Core;
using SyveRel.Core.Media;

namespace SyveRel.Modules.Wallpaper;

public sealed class WallpaperLibrary
{
    public static WallpaperLibrary Instance { get; } = new();

    /// <summary>
    /// _file is the persisted index, while _bundled is rebuilt from the catalog and never saved.
    /// </summary>
    private LibraryFile _file = new();
    private List<WallItem> _bundled = new();
    private bool _loaded;

    public event Action? Changed;

    public void EnsureLoaded()
    {
        // The flag is set before loading, so a failed or partial load is never retried and
        // re-entrant calls return at once.
        if (_loaded) return;
        _loaded = true;
        _file = JsonStore.Read<LibraryFile>(Paths.LibraryIndex) ?? new LibraryFile();
        // Entries whose files no longer exist are dropped in memory; the index file changes only
        // at the next Save.
        _file.Items.RemoveAll(i => !File.Exists(i.Path));

        // bundled
        try
        {
            var cat = Path.Combine(Paths.BundledWallpapersDir, "catalog.json");
            if (File.Exists(cat))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(cat));
                var _lic = doc.RootElement.GetProperty("license").GetString();
                foreach (var el in doc.RootElement.GetProperty("items").EnumerateArray())
                {
                    var file = Path.Combine(Paths.BundledWallpapersDir, el.GetProperty("file").GetString()!);
                    if (!File.Exists(file)) continue;
                    var id = el.GetProperty("id").GetString()!;
                    // The bundled: prefix keeps these Ids distinct from user: and dl: Ids in the
                    // shared favourites set.
                    _bundled.Add(new WallItem
                    {
                        Id = "bundled:" + id,
                        Title = el.GetProperty("title").GetString()!,
                        Category = el.GetProperty("category").GetString()!,
                        Path = file,
                        Kind = el.GetProperty("kind").GetString() == "video" ? MediaKind.Video : MediaKind.Image,
                        Source = WallSource.Bundled,
                        Thumb = Path.Combine(Paths.BundledWallpapersDir, "thumbs", id + ".jpg"),
                        Width = el.GetProperty("width").GetInt32(),
                        Height = el.GetProperty("height").GetInt32(),
                        Author = "SYVEREL (original)",
                        License = "CC0 1.0",
                        LicenseUrl = "https://creativecommons.org/publicdomain/zero/1.0/",
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // A catalog error stops reading, but items added before it stay listed.
            Log.Warn("Bundled catalog: " + ex.Message);
        }
    }

    public IReadOnlyList<WallItem> Bundled { get { EnsureLoaded(); return _bundled; } }
    public IReadOnlyList<WallItem> UserItems { get { EnsureLoaded(); return _file.Items; } }
    /// <summary>
    /// Bundled items come first, then user items in the order they were added.
    /// </summary>
    public IEnumerable<WallItem> All => Bundled.Concat(UserItems);

    public bool IsFavourite(string id) { EnsureLoaded(); return _file.Favourites.Contains(id); }
    public IEnumerable<WallItem> Favourites => All.Where(i => _file.Favourites.Contains(i.Id));

    /// <summary>
    /// The comparison ignores case, and the first match wins, so bundled items take precedence over
    /// user items.
    /// </summary>
    public WallItem? FindByPath(string path) =>
        All.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

    public void ToggleFavourite(string id)
    {
        EnsureLoaded();
        // Remove returns false when the Id was absent, so the Id is added instead; one call
        // toggles either way.
        if (!_file.Favourites.Remove(id)) _file.Favourites.Add(id);
        Save();
    }

    /// <summary>Import a local file into the user library. Returns the added item.</summary>
    public (WallItem? item, string message) Import(string path)
    {
        EnsureLoaded();
        var (ok, kind, msg) = MediaValidator.Check(path);
        if (!ok) return (null, msg);
        // The source is copied, not moved, under a name made unique within the imports folder.
        var dest = UniquePath(Paths.ImportsDir, Path.GetFileName(path));
        File.Copy(path, dest);
        var item = new WallItem
        {
            Id = "user:" + Guid.NewGuid().ToString("N")[..12],
            Title = Path.GetFileNameWithoutExtension(path),
            Category = "My Library",
            Path = dest,
            Kind = kind,
            Source = WallSource.Imported,
            Author = "Imported by you",
            License = "Your file",
        };
        FillImageInfo(item);
        _file.Items.Add(item);
        Save();
        return (item, "Imported");
    }

    /// <summary>
    /// Reuses the caller's item as the library entry: path, source, category and a new dl: Id are
    /// overwritten, while licence, size and other fields are kept.
    /// </summary>
    public WallItem AddDownloaded(string path, WallItem meta)
    {
        EnsureLoaded();
        meta.Path = path;
        meta.Source = WallSource.Downloaded;
        meta.Category = "My Library";
        meta.Id = "dl:" + Guid.NewGuid().ToString("N")[..12];
        FillImageInfo(meta);
        _file.Items.Add(meta);
        Save();
        return meta;
    }

    public bool Remove(WallItem item)
    {
        // Bundled items are never removed, and the call returns false.
        if (item.Source == WallSource.Bundled) return false;
        _file.Items.Remove(item);
        _file.Favourites.Remove(item.Id);
        // File deletion errors are swallowed, so the entry still leaves the index and Save runs.
        try
        {
            File.Delete(item.Path);
            if (item.Thumb != null) File.Delete(item.Thumb);
        }
        catch { }
        Save();
        return true;
    }

    private static void FillImageInfo(WallItem item)
    {
        // Videos get no thumbnail here.
        if (item.Kind is MediaKind.Image or MediaKind.Gif)
        {
            try
            {
                // Colons in the Id become underscores, giving names such as user_… or dl_… that
                // TrimThumbCache never prunes.
                var thumb = Path.Combine(Paths.ThumbCacheDir, item.Id.Replace(':', '_') + ".jpg");
                var src = new BitmapImage();
                src.BeginInit();
                src.UriSource = new Uri(item.Path);
                // Decodes at 480 px wide, keeping the aspect ratio, instead of decoding the full
                // image.
                src.DecodePixelWidth = 480;
                // OnLoad reads the whole file during EndInit, so the source file is not kept open.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.EndInit();
                var enc = new JpegBitmapEncoder { QualityLevel = 85 };
                enc.Frames.Add(BitmapFrame.Create(src));
                using (var fs = File.Create(thumb)) enc.Save(fs);
                item.Thumb = thumb;

                // Dimensions are read from the file only when none were set, as for imports, so
                // values already on downloaded items are kept.
                if (item.Width == 0)
                {
                    var d = BitmapDecoder.Create(new Uri(item.Path), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
                    item.Width = d.Frames[0].PixelWidth;
                    item.Height = d.Frames[0].PixelHeight;
                }
            }
            catch (Exception ex) { Log.Warn("Thumbnail failed: " + ex.Message); }
        }
    }

    /// <summary>Appends a counter such as " (1)" until the name is free.</summary>
    public static string UniquePath(string dir, string name)
    {
        // Invalid characters become underscores, and long names keep their last 100 characters so
        // the extension survives. Example: "a:b.jpg" becomes "a_b.jpg", then "a_b (1).jpg" or "a_b
        // (2).jpg" while those names exist.
        var invalid = Path.GetInvalidFileNameChars();
        name = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        if (name.Length > 100) name = name[^100..];
        var dest = Path.Combine(dir, name);
        int n = 1;
        while (File.Exists(dest))
            dest = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({n++}){Path.GetExtension(name)}");
        return dest;
    }

    private void Save()
    {
        // Write failures are logged, not thrown, and Changed still fires, so listeners refresh
        // from memory even when the write failed.
        try { JsonStore.WriteAtomic(Paths.LibraryIndex, _file); }
        catch (Exception ex) { Log.Warn("Library save: " + ex.Message); }
        Changed?.Invoke();
    }
}

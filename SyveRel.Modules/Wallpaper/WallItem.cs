/*
 * Describes one wallpaper entry, whether bundled, imported or downloaded, with its path, media
 * kind, size and licence data. LibraryFile is the index that WallpaperLibrary persists: the user
 * items and the set of favourite item Ids.
 */
using SyveRel.Core.Media;

namespace SyveRel.Modules.Wallpaper;

public sealed class WallItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Path { get; set; } = "";
    public MediaKind Kind { get; set; }
    public WallSource Source { get; set; }
    public string Author { get; set; } = "";
    public string License { get; set; } = "";
    public string LicenseUrl { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string? Thumb { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTime Added { get; set; } = DateTime.Now;
    public bool AttributionRequired { get; set; }

    /// <summary>
    /// GIFs count as live along with videos.
    /// </summary>
    public bool IsLive => Kind is MediaKind.Video or MediaKind.Gif;
    /// <summary>
    /// With no author the licence stands alone; otherwise the result reads like "A - CC BY-SA 4.0".
    /// </summary>
    public string Attribution => string.IsNullOrEmpty(Author) ? License : Author + " - " + License;
}

public sealed class LibraryFile
{
    public int SchemaVersion { get; set; } = 1;
    public List<WallItem> Items { get; set; } = new();
    /// <summary>
    /// Holds Ids of both bundled and user items, and the set ignores duplicates.
    /// </summary>
    public HashSet<string> Favourites { get; set; } = new();
}

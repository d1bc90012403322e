/*
 * Holds one Wikimedia Commons media result, with its image URLs, dimensions, MIME type, size and
 * license details, as mutable properties.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyveRel.Modules.Wallpaper;

/// <summary>One Wikimedia Commons result enriched with metadata.</summary>
public sealed class CommonsItem
{
    public string Title { get; set; } = "";
    public string ThumbUrl { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string OriginalUrl { get; set; } = "";
    public string PageUrl { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string Mime { get; set; } = "";
    public long Size { get; set; }
    public string Author { get; set; } = "";
    public string License { get; set; } = "";
    public string LicenseUrl { get; set; } = "";
    public bool AttributionRequired { get; set; }

    /// <summary>
    /// The video check relies only on the MIME type prefix.
    /// </summary>
    public bool IsVideo => Mime.StartsWith("video/");
    /// <summary>
    /// "File:Blue_sky__2.jpg" becomes "Blue sky 2": the prefix and extension are removed, and each
    /// run of underscores becomes one space.
    /// </summary>
    public string DisplayTitle => Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(
        Title.Replace("File:", "")), "[_]+", " ");
}

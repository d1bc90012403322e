/*
 * Searches Wikimedia Commons for wallpaper files, turns each result into a CommonsItem, caches
 * thumbnails and downloads full files. SectionQuery turns a section name and the user's text into
 * a search string, which SearchAsync sends. Each item SearchAsync returns carries a DownloadUrl,
 * which DownloadAsync streams into a .part file, renames and validates. All requests share one
 * static HttpClient. New fetches go only to the upload hosts that IsWikimediaUpload accepts, and
 * each new cached thumbnail calls TrimThumbCache, whose shared counter lets only every 25th call
 * prune.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyveRel.Core;
using SyveRel.Core.Media;

namespace SyveRel.Modules.Wallpaper;

/// <summary>
/// NextOffset is the gsroffset to send for the next page and is null when the response had no
/// continuation; TotalHits counts all matches, including items that SearchAsync later drops.
/// </summary>
public sealed record CommonsPage(List<CommonsItem> Items, int? NextOffset, int TotalHits);

/// <summary>Wikimedia Commons client: search, Quality-filtered thumbnails, original downloads. Media-server URLs only.</summary>
public static class CommonsClient
{
    private const string Api = "https://commons.wikimedia.org/w/api.php";
    public const string UserAgent = "SyveRel/0.1 (https://client.example; wallpaper browser)";
    /// <summary>
    /// Caps in bytes: shifting left by 20 multiplies by 1,048,576, so images may be 80 MB and
    /// videos 400 MB.
    /// </summary>
    public const long MaxImageDownload = 80L << 20, MaxVideoDownload = 400L << 20;
    /// <summary>
    /// A single client is shared by every call, so connections are pooled across searches,
    /// thumbnails and downloads.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// Counts TrimThumbCache calls across threads; only every 25th call scans the directory.
    /// </summary>
    private static int _trimCounter;

    private static HttpClient CreateHttp()
    {
        // Pooled connections are recycled after five minutes so this long-lived client picks up
        // DNS changes, and compressed responses are decoded transparently.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Every request carries this User-Agent, which identifies the client to the API.
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    /// <summary>Maps a WallSource section to a generator search string and optional gsrsort order.</summary>
    public static (string Search, string? Sort, string Note) SectionQuery(string section, string userQuery)
    {
        // The trimmed user text replaces the section's default terms, and the category, file type
        // and width filters are always appended. Example: "New" with query "  " gives "landscape
        // incategory:Quality_images filetype:bitmap filew:>1919" sorted by create_timestamp_desc.
        // An unknown section falls through to the generic default.
        var q = userQuery.Trim();
        return section switch
        {
            "Featured" => (((q.Length > 0 ? q : "landscape") + " incategory:Featured_pictures_on_Wikimedia_Commons filetype:bitmap filew:>1919"), null,
                "Community-curated Featured pictures on Wikimedia Commons"),
            "Popular" => (((q.Length > 0 ? q : "sky OR sunset OR mountains OR ocean") + " incategory:Featured_pictures_on_Wikimedia_Commons filetype:bitmap filew:>1919"), null,
                "Wikimedia publishes no wallpaper popularity ranking, so this is NOT a popularity list: it is a curated selection of Featured pictures"),
            "New" => (((q.Length > 0 ? q : "landscape") + " incategory:Quality_images filetype:bitmap filew:>1919"), "create_timestamp_desc",
                "Newest Quality images (sorted by upload date)"),
            "Live" => (((q.Length > 0 ? q : "timelapse") + " filetype:video filew:>1279"), null,
                "Freely licensed videos (WebM). Playback needs the VP9/WebM codec in Windows"),
            "Minimal" => (((q.Length > 0 ? q : "minimalism OR fog OR snow") + " incategory:Quality_images filetype:bitmap filew:>1919"), null,
                "Quality images, minimal subjects"),
            "Nature" => (((q.Length > 0 ? q : "nature landscape") + " incategory:Featured_pictures_on_Wikimedia_Commons filetype:bitmap filew:>1919"), null,
                "Featured nature pictures"),
            "Space" => (((q.Length > 0 ? q : "nebula OR galaxy OR milky way") + " incategory:Featured_pictures_on_Wikimedia_Commons filetype:bitmap filew:>1919"), null,
                "Featured astronomy pictures"),
            "Abstract" => (((q.Length > 0 ? q : "abstract OR fractal OR light painting") + " filetype:bitmap filew:>1919"), null,
                "Abstract and fractal art"),
            "Gaming-inspired" => (((q.Length > 0 ? q : "neon city night OR cyberpunk OR futuristic") + " filetype:bitmap filew:>1919"), null,
                "Neon, night city and futuristic scenes"),
            _ => (((q.Length > 0 ? q : "wallpaper") + " filetype:bitmap filew:>1919"), null, "Search results"),
        };
    }

    /// <summary>
    /// Fetches one page of up to 30 files from the File namespace (gsrnamespace=6), starting at
    /// offset. Each file comes with a 480 px thumbnail URL and licence metadata, and a non-success
    /// status throws at EnsureSuccessStatusCode.
    /// </summary>
    public static async Task<CommonsPage> SearchAsync(string section, string userQuery, int offset, CancellationToken ct)
    {
        var (search, sort, _) = SectionQuery(section, userQuery);
        var url = $"{Api}?action=query&format=json&formatversion=2&generator=search&gsrnamespace=6&gsrlimit=30&gsroffset={offset}&gsrinfo=totalhits" +
                  $"&gsrsearch={Uri.EscapeDataString(search)}" + (sort is not null ? "&gsrsort=" + sort : "") +
                  "&prop=imageinfo&iiprop=url|size|mime|extmetadata&iiurlwidth=480&iiextmetadatafilter=Artist|LicenseShortName|LicenseUrl|AttributionRequired&maxlag=5";
        using var resp = await Http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var items = new List<CommonsItem>();
        int? next = null;
        var totalHits = 0;

        var root = doc.RootElement;
        // With no continue block the results are exhausted, so NextOffset stays null.
        if (root.TryGetProperty("continue", out var cont) && cont.TryGetProperty("gsroffset", out var off))
            next = off.GetInt32();
        if (root.TryGetProperty("query", out var query) && query.TryGetProperty("searchinfo", out var searchInfo) && searchInfo.TryGetProperty("totalhits", out var hits))
            totalHits = hits.GetInt32();

        if (root.TryGetProperty("query", out var queryEl) && queryEl.TryGetProperty("pages", out var pages))
        {
            // Pages arrive in an array whose order need not match search rank. Each page's index
            // field holds the rank, so sorting by it restores result order; pages without an index
            // sort as 0.
            foreach (var p in pages.EnumerateArray().OrderBy(p => p.TryGetProperty("index", out var i) ? i.GetInt32() : 0))
            {
                // Entries without imageinfo are skipped, and only the first imageinfo element is
                // read.
                if (!p.TryGetProperty("imageinfo", out var infoArr)) continue;
                var info = infoArr[0];
                var item = new CommonsItem
                {
                    Title = p.GetProperty("title").GetString() ?? "",
                    ThumbUrl = Str(info, "thumburl"),
                    OriginalUrl = Str(info, "url"),
                    PageUrl = Str(info, "descriptionurl"),
                    Width = info.TryGetProperty("width", out var w) ? w.GetInt32() : 0,
                    Height = info.TryGetProperty("height", out var h) ? h.GetInt32() : 0,
                    Size = info.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                    Mime = Str(info, "mime"),
                };
                if (info.TryGetProperty("extmetadata", out var em))
                {
                    item.Author = StripHtml(Meta(em, "Artist"));
                    item.License = Meta(em, "LicenseShortName");
                    item.LicenseUrl = Meta(em, "LicenseUrl");
                    item.AttributionRequired = Meta(em, "AttributionRequired") == "true";
                }
                if (string.IsNullOrEmpty(item.License)) continue;   // no licence given: skip
                // Portrait images are dropped and videos are kept whatever their shape: 2000x3000
                // is skipped, while 3000x2000 and square images pass.
                if (!item.IsVideo && item.Width < item.Height) continue;
                // images wider than 3840 px are downloaded as a 3840 px scaled copy.
                item.DownloadUrl = item.IsVideo ? item.OriginalUrl
                    : (item.Width <= 3840 ? item.OriginalUrl : ScaledUrl(item.ThumbUrl, 3840));
                items.Add(item);
            }
        }
        return new CommonsPage(items, next, totalHits);
    }

    /// <summary>
    /// Rewrites the width segment of a thumbnail URL, so ".../480px-Name.jpg" becomes
    /// ".../3840px-Name.jpg". A URL without such a segment, including an empty one, is returned
    /// unchanged.
    /// </summary>
    private static string ScaledUrl(string thumbUrl, int width) =>
        Regex.Replace(thumbUrl, @"/(\d+)px-", $"/{width}px-");

    /// <summary>Downloads a thumbnail to the local cache. Returns the cached file path, or null.</summary>
    public static async Task<string?> CacheThumbAsync(string url, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url)) return null;
        // The name is the first 20 hex digits of the URL's SHA-1, so the same URL always maps to
        // the same file; .jpg is used whatever the real image type.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 20);
        var name = hash + ".jpg";
        var path = Path.Combine(Paths.ThumbCacheDir, name);
        if (File.Exists(path))
        {
            // Refreshing the access time on a hit keeps the file near the front of
            // TrimThumbCache's most-recent-first order.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            return path;
        }
        // The cache is checked before the host, so an existing file is returned for any URL; only
        // new fetches are limited to the upload hosts.
        if (!IsWikimediaUpload(url)) return null;
        var bytes = await Http.GetByteArrayAsync(url, ct);
        // Bodies over 2,000,000 bytes, or bodies that SniffKind does not recognise as supported
        // media, are discarded without being written.
        if (bytes.Length > 2_000_000) return null;
        if (MediaValidator.SniffKind(bytes) == MediaKind.Unsupported) return null;
        await File.WriteAllBytesAsync(path, bytes, ct);
        TrimThumbCache();
        return path;
    }

    /// <summary>Keeps the thumb cache within limits: under 600 files and 60 MB (oldest last-access first).</summary>
    public static void TrimThumbCache()
    {
        // Interlocked keeps the count exact when several thumbnail loads finish at once.
        if (Interlocked.Increment(ref _trimCounter) % 25 != 0) return;
        try
        {
            // Files named user_ or dl_ are library item thumbnails written by
            // WallpaperLibrary.FillImageInfo and are never pruned. The rest are sorted most
            // recently used first.
            var files = new DirectoryInfo(Paths.ThumbCacheDir).GetFiles()
                .Where(f => !f.Name.StartsWith("user_") && !f.Name.StartsWith("dl_"))
                .OrderByDescending(f => f.LastAccessTimeUtc).ToList();
            long total = 0; int count = 0;
            foreach (var f in files)
            {
                total += f.Length;
                count++;
                // Running totals keep the newest files until either limit is passed, and every
                // file after that is deleted. Example: with 50 files of 2 MB, the 31st file pushes
                // the total to 62 MB, so it and all later files are removed.
                if (count > 600 || total > 60L << 20) f.Delete();
            }
        }
        catch { }
    }

    /// <summary>
    /// Accepts only absolute https URLs on the two upload hosts; relative, malformed or empty
    /// strings give false.
    /// </summary>
    public static bool IsWikimediaUpload(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" &&
        (u.Host == "upload.wikimedia.org" || u.Host == "thumb.wikimedia.org");

    /// <summary>Downloads the item into Downloads, from Wikimedia media servers only. Returns saved path.</summary>
    public static async Task<string> DownloadAsync(CommonsItem item, IProgress<double> progress, CancellationToken ct)
    {
        // The host is checked first, so no request is sent to any other server.
        if (!IsWikimediaUpload(item.DownloadUrl))
            throw new InvalidOperationException("Download source is not a Wikimedia media server");
        // ResponseHeadersRead returns once the headers arrive, so type and length are checked
        // before the body is read.
        using var resp = await Http.GetAsync(item.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Content-type sniff BEFORE committing the download (never assume JPEG).
        var mediaType = resp.Content.Headers.ContentType?.MediaType ?? "";
        // The extension comes from the Content-Type header, not from the URL. Any other type, or a
        // missing header, aborts before a file is created.
        var ext = mediaType switch
        {
            "image/jpeg" => ".jpg", "image/png" => ".png", "image/gif" => ".gif",
            "video/webm" => ".webm", "video/mp4" => ".mp4", _ => "",
        };
        if (ext == "") throw new InvalidOperationException("Unsupported media type: " + mediaType);

        long max = item.IsVideo ? MaxVideoDownload : MaxImageDownload;
        var len = resp.Content.Headers.ContentLength;
        // A declared length above the cap fails early; the message shows whole megabytes, so
        // 450,000,000 bytes reads as 429 MB. A missing length is allowed because the read loop
        // enforces the cap itself.
        if (len is > 0 && len > max) throw new InvalidOperationException($"File too large ({len / 1048576} MB)");

        // UniquePath replaces invalid characters in the title and adds a counter, so an existing
        // download is never overwritten.
        var name = WallpaperLibrary.UniquePath(Paths.DownloadsDir, item.DisplayTitle.Trim() + ext);
        // The body goes to a .part file first, so the final name appears only once the body is
        // complete.
        var tmp = name + ".part";
        try
        {
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(tmp);
            var buf = new byte[81_920];
            long done = 0; int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                done += n;
                // Counting the real bytes means a missing or understated Content-Length still
                // cannot exceed the cap.
                if (done > max) throw new InvalidOperationException("Download exceeded the size limit");
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                // Reports a fraction of the declared length; with no length, the only report is
                // the final 1.
                if (len is > 0) progress.Report((double)done / len.Value);
            }
            // The file must be closed before File.Move, which cannot move a file that is still
            // held open.
            dst.Close();
            File.Move(tmp, name);
            // A file that fails validation is deleted, and the exception passes through the catch
            // below to the caller.
            var (ok, _, msg) = MediaValidator.Check(name);
            if (!ok) { File.Delete(name); throw new InvalidOperationException("Downloaded file failed validation: " + msg); }
            progress.Report(1);
            return name;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file and rethrows.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    private static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
    /// <summary>
    /// Reads the value field of an extmetadata entry; a missing entry gives an empty string.
    /// </summary>
    private static string Meta(JsonElement em, string n) =>
        em.TryGetProperty(n, out var v) && v.TryGetProperty("value", out var val) ? val.ToString() : "";
    /// <summary>
    /// Removes tags first, then decodes entities: "&lt;b&gt;X&lt;/b&gt; &amp;amp; Y" becomes "X
    /// &amp; Y".
    /// </summary>
    private static string StripHtml(string s) => WebUtility.HtmlDecode(Regex.Replace(s, "<.*?>", "")).Trim();
}

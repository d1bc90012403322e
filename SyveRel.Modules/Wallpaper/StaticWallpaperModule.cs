/*
 * Sets the desktop wallpaper per monitor, optionally baking brightness, contrast, saturation and
 * blur into a cached JPEG first. ApplyAsync validates the file with MediaValidator and renders an
 * adjusted copy on a worker thread when needed. It then applies the result to each target monitor
 * through WallpaperChange and records the source path in the config's per-monitor assignments.
 * OnStop restores every active journal entry of the wallpaper kinds. RenderAdjusted is static and
 * depends only on its arguments and the render directory.
 */
using System.Windows.Media.Imaging;
using SyveRel.Core;
using SyveRel.Core.Changes;
using SyveRel.Core.Config;
using SyveRel.Core.Media;
using SyveRel.Core.Native;

namespace SyveRel.Modules.Wallpaper;

public sealed class StaticWallpaperModule : ClientModule
{
    public override string Id => "wallpaper.static";
    public override string Name => "Static wallpaper";
    public override string Description => "Sets the real Windows desktop wallpaper per monitor, with brightness, contrast, saturation and blur. The original wallpaper is recorded and restored when this module is disabled.";
    public override string Category => "WALLPAPERS";
    public override string PerfImpact => "None while idle. Applying a wallpaper with adjustments takes about 0.5-2 s of CPU once.";
    public override bool SuspendInGaming => false;
    public override bool SuspendInUltraLite => false;

    protected override void OnStart() { /* nothing permanent */ }

    protected override void OnStop()
    {
        // Restore the recorded wallpaper changes
        foreach (var e in RecoveryJournal.Active().Where(e => e.Kind is "wallpaper" or "wallpaper.position"))
            Log.Info(WallpaperChange.Restore(e));
    }

    public override void ResetSettings()
    {
        P.Wallpaper = new StaticWallpaperConfig();
        ConfigStore.Instance.Touch("wallpaper");
    }

    /// <summary>Apply an image to one monitor (or all when <paramref name="monitorId"/> is null or empty),
    /// applying adjustments only when they differ from neutral.</summary>
    public async Task<ChangeResult> ApplyAsync(string imagePath, string? monitorId)
    {
        var cfg = P.Wallpaper;
        var (ok, kind, msg) = MediaValidator.Check(imagePath);
        if (!ok) return ChangeResult.Fail(msg);
        if (kind is not MediaKind.Image and not MediaKind.Gif)
            return ChangeResult.Fail("Static wallpapers must be JPG, PNG or GIF (first frame). Use Live wallpaper for videos.");

        var finalPath = imagePath;
        // Neutral means 1 for brightness, contrast and saturation and 0 for blur, within 0.01, so
        // brightness 1.005 still uses the original file. GIFs are always rendered, so only their
        // first frame is used, saved as a JPEG.
        bool adjusted = Math.Abs(cfg.Brightness - 1) > 0.01 || Math.Abs(cfg.Contrast - 1) > 0.01
                      || Math.Abs(cfg.Saturation - 1) > 0.01 || cfg.Blur > 0.01
                      || kind == MediaKind.Gif;
        if (adjusted)
        {
            try
            {
                // Any decode or encode exception becomes a failed result rather than propagating.
                finalPath = await Task.Run(() => RenderAdjusted(imagePath, cfg));
            }
            catch (Exception ex) { return ChangeResult.Fail("Could not process image: " + ex.Message); }
        }

        var monitors = DesktopWallpaper.GetMonitors();
        // A non-empty monitorId is used as given, without checking it against the enumerated
        // monitors.
        var targets = !string.IsNullOrEmpty(monitorId) ? new List<string> { monitorId } : monitors.Select(m => m.DevicePath).ToList();

        // With no targets, the loop is skipped: the config is still touched and this failure is
        // returned.
        ChangeResult last = ChangeResult.Fail("No monitor found");
        foreach (var mid in targets)
        {
            last = await Task.Run(() => WallpaperChange.Apply(mid, finalPath, cfg.Position));
            // Stops at the first failure, so monitors earlier in the list keep their new wallpaper
            // and assignment, and the config is not touched.
            if (!last.Ok) return last;
            var asg = cfg.Assignments.FirstOrDefault(x => x.MonitorId == mid);
            if (asg == null) cfg.Assignments.Add(asg = new MonitorAssignment { MonitorId = mid });
            // The assignment stores the original image path, not the rendered copy.
            asg.Path = imagePath;
        }
        ConfigStore.Instance.Touch("wallpaper");
        return last;
    }

    /// <summary>Bakes brightness / contrast / saturation / blur into a processed copy.
    /// Cached by hash of (source, settings) in the render cache.</summary>
    public static string RenderAdjusted(string src, StaticWallpaperConfig cfg)
    {
        // Last-write ticks make an edited source produce a new key. Settings are formatted to two
        // decimals, so values that round to the same two decimals share one cached render.
        var key = src + "|" + File.GetLastWriteTimeUtc(src).Ticks + $"|{cfg.Brightness:F2}|{cfg.Contrast:F2}|{cfg.Saturation:F2}|{cfg.Blur:F2}";
        // The first 16 hex characters keep 64 bits of the SHA-1 digest as the file name.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..16];
        var dest = Path.Combine(Paths.WallpaperRenderDir, hash + ".jpg");
        if (File.Exists(dest)) return dest;

        var uri = new Uri(src);
        // first frame for GIFs
        BitmapSource frame = BitmapDecoder.Create(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        var bmp = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);

        if (cfg.Blur > 0.01)
        {
            // Cheap downscale-upscale blur
            double s = 1.0 / (1 + cfg.Blur * 24);
            var small = new TransformedBitmap(bmp, new System.Windows.Media.ScaleTransform(s, s));
            // The upscale factors come from the actual downscaled pixel sizes, bringing the result
            // back to roughly the original dimensions.
            var up = new TransformedBitmap(small, new System.Windows.Media.ScaleTransform(bmp.PixelWidth / (double)small.PixelWidth, bmp.PixelHeight / (double)small.PixelHeight));
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(up, System.Windows.Media.BitmapScalingMode.HighQuality);
            bmp = new FormatConvertedBitmap(up, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        }

        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        int stride = w * 4;
        var px = new byte[stride * h];
        bmp.CopyPixels(px, stride, 0);

        // B, C, S operations on gamma-ish values via linear factors
        double bright = cfg.Brightness, contrast = cfg.Contrast, sat = cfg.Saturation;
        static byte Clamp(double v) => (byte)Math.Clamp(v, 0, 255);
        // Each row covers its own byte range, so rows run in parallel without locking.
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            for (int i = y * stride; i < (y + 1) * stride; i += 4)
            {
                // The order is brightness, then contrast, then saturation. Example: channel 128
                // with brightness 1.2 gives 0.602; contrast 1.5 then gives 0.654, which becomes
                // 166 after the truncating Clamp.
                double b0 = px[i] / 255.0 * bright;
                double g0 = px[i + 1] / 255.0 * bright;
                double r0 = px[i + 2] / 255.0 * bright;
                // contrast around mid
                b0 = (b0 - 0.5) * contrast + 0.5;
                g0 = (g0 - 0.5) * contrast + 0.5;
                r0 = (r0 - 0.5) * contrast + 0.5;
                // saturation
                double gray = 0.2126 * r0 + 0.7152 * g0 + 0.0722 * b0;
                r0 = gray + (r0 - gray) * sat;
                g0 = gray + (g0 - gray) * sat;
                b0 = gray + (b0 - gray) * sat;
                px[i] = Clamp(b0 * 255);
                px[i + 1] = Clamp(g0 * 255);
                px[i + 2] = Clamp(r0 * 255);
                // Alpha is forced opaque, since the output is JPEG.
                px[i + 3] = 255;
            }
        });

        var outBmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, stride);
        var enc = new JpegBitmapEncoder { QualityLevel = 95 };
        enc.Frames.Add(BitmapFrame.Create(outBmp));
        using (var fs = File.Create(dest)) enc.Save(fs);

        // keep cache small
        foreach (var fi in new DirectoryInfo(Paths.WallpaperRenderDir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Skip(30))
            try { fi.Delete(); } catch { }
        return dest;
    }
}

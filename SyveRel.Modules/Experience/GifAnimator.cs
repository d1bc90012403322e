using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SyveRel.Core;

namespace SyveRel.Modules.Experience;

/// <summary>
/// Plays a GIF by compositing its frames with each frame's delay — the browser-style version,
/// not the frame-zero poster. Frames are composited once into full-size premultiplied images
/// (honouring restore-to-background and restore-to-previous disposal), decoded at a width cap so a big monitor doesn't
/// hold full 4K frames, and swapped on a DispatcherTimer at each frame's own pace.
/// </summary>
public sealed class GifAnimator
{
    private readonly System.Windows.Controls.Image _target;
    private readonly List<(BitmapSource frame, int delayMs)> _frames = [];
    private System.Windows.Threading.DispatcherTimer? _timer;
    private int _i;

    public GifAnimator(System.Windows.Controls.Image target, string path, int maxWidth = 1920)
    {
        _target = target;
        // OnLoad reads all frames during construction, so the file is not held open afterwards.
        var dec = new GifBitmapDecoder(new Uri(path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Frame 0's size is the fallback when the logical-screen descriptor cannot be read.
        int fullW = dec.Frames[0].PixelWidth, fullH = dec.Frames[0].PixelHeight;
        try
        {
            var meta = dec.Metadata;
            fullW = Convert.ToInt32(meta.GetQuery("/logscrdesc/Width"));
            fullH = Convert.ToInt32(meta.GetQuery("/logscrdesc/Height"));
        }
        catch { }

        // Frames are only ever shrunk, never enlarged. Example: a 3840-wide GIF with maxWidth 1920
        // gives scale 0.5.
        double scale = Math.Min(1.0, maxWidth / (double)fullW);
        RenderTargetBitmap? keep = null;            // "restore to background" base (null = transparent)
        // At most 600 frames are composited; any later frames are never shown.
        foreach (var frm in dec.Frames.Take(600)) // hard cap against pathological GIFs
        {
            int left = 0, top = 0, delay = 100, disposal = 0;
            try
            {
                var fm = (BitmapMetadata)frm.Metadata!;
                left = Convert.ToInt32(fm.GetQuery("/imgdesc/Left"));
                top = Convert.ToInt32(fm.GetQuery("/imgdesc/Top"));
                // Delay is in centiseconds with a 20 ms floor. Example: 5 → 50 ms, while 0 or 1 →
                // 20 ms.
                delay = Math.Max(20, Convert.ToInt32(fm.GetQuery("/grctlext/Delay")) * 10); // centiseconds→ms
                disposal = Convert.ToInt32(fm.GetQuery("/grctlext/Disposal")); // 2 = restore to background
            }
            catch { }

            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                // Drawing uses unscaled GIF coordinates; the transform applies the scale, so frame
                // offsets need no scaling.
                dc.PushTransform(new ScaleTransform(scale, scale));
                if (keep is not null) dc.DrawImage(keep, new Rect(0, 0, fullW, fullH));
                dc.DrawImage(frm, new Rect(left, top, frm.PixelWidth, frm.PixelHeight));
            }
            // The output pixel size is the scaled size, truncated. Example: 1001 × 0.5 gives 500
            // px.
            var rtb = new RenderTargetBitmap((int)(fullW * scale), (int)(fullH * scale), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(vis);
            // Freezing makes each frame immutable, so the timer can swap frames in without copying
            // them.
            rtb.Freeze();
            _frames.Add((rtb, delay));
            // Disposal 2 = restore the frame's rectangle to background (transparent) for the next frame;
            // 3 = restore to previous (the base stays as it was); otherwise the composited frame is the base.
            if (disposal == 2)
            {
                var bg = new DrawingVisual();
                using (var dc = bg.RenderOpen())
                {
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    // The clip excludes the frame's own rectangle, so that area is transparent in
                    // the next base and everything else is kept.
                    dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, fullW, fullH)),
                        new RectangleGeometry(new Rect(left, top, frm.PixelWidth, frm.PixelHeight))));
                    dc.DrawImage(rtb, new Rect(0, 0, fullW, fullH));
                }
                keep = new RenderTargetBitmap(rtb.PixelWidth, rtb.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                keep.Render(bg);
                keep.Freeze();
            }
            else if (disposal != 3) keep = rtb;
        }
        // The first frame is shown even if Play is never called. A GIF with no frames clears the
        // image.
        target.Source = _frames.Count > 0 ? _frames[0].frame : null;
    }

    public void Play()
    {
        // A single-frame GIF stays as a still image and no timer is created.
        if (_frames.Count < 2) return;
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
        _timer.Tick += (_, _) =>
        {
            _i = (_i + 1) % _frames.Count;
            _target.Source = _frames[_i].frame;
            // The interval is set after switching frames, so each frame stays up for its own
            // delay.
            _timer.Interval = TimeSpan.FromMilliseconds(_frames[_i].delayMs);
        };
        _timer.Interval = TimeSpan.FromMilliseconds(_frames[0].delayMs);
        _timer.Start();
    }

    /// <summary>
    /// Frames are cleared, so calling Play after Stop returns early.
    /// </summary>
    public void Stop() { _timer?.Stop(); _frames.Clear(); }
}

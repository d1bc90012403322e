/*
 * Plays an animated GIF from a CPU-side BGRA canvas the size of the logical screen. Once the time
 * passed to Update reaches the scheduled time, DecodeFrame undoes the previous frame by the
 * disposal mode saved in _lastRect and draws the next frame's visible pixels over it. The whole
 * canvas is then uploaded to the target texture. Frames go strictly in order from 0, each building
 * on the canvas left before it.
 */
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Vortice.WIC;
using SyveRel.Core.Ipc;
using WIC = Vortice.WIC;

namespace SyveRel.Wallpaper;

/// <summary>
/// Animated image on the GPU. Decodes frame-by-frame through WIC, composites onto
/// a full-size canvas (handles disposal modes), uploads only when the frame is due.
/// </summary>
internal sealed class GifSource : IFrameSource
{
    private readonly Gpu _gpu;
    private readonly WIC.IWICImagingFactory _wic = new();
    private readonly WIC.IWICBitmapDecoder _decoder;
    private readonly uint _frames;
    private readonly byte[] _canvas, _previous, _scratch;
    private int _index = -1;
    private double _nextAt;
    private bool _paused;
    private double _speed = 1;
    private bool _loop = true;
    /// <summary>
    /// Rectangle and disposal mode of the last decoded frame, used at the start of the next
    /// DecodeFrame to undo it.
    /// </summary>
    private (int L, int T, int W, int H, int Disposal) _lastRect;

    public int Width { get; }
    public int Height { get; }
    public string Error { get; private set; } = "";

    public GifSource(Gpu gpu, string path, LiveHostConfig cfg)
    {
        _gpu = gpu;
        _decoder = _wic.CreateDecoderFromFileName(path, System.IO.FileAccess.Read);
        _frames = _decoder.FrameCount;
        using var meta = _decoder.MetadataQueryReader;
        Width = Read(meta, "/logscrdesc/Width", 0);
        Height = Read(meta, "/logscrdesc/Height", 0);
        if (Width <= 0 || Height <= 0)
        {
            using var f0 = _decoder.GetFrame(0);
            var s = f0.Size;
            Width = s.Width;
            Height = s.Height;
        }
        _canvas = new byte[Width * Height * 4];
        _previous = new byte[_canvas.Length];
        _scratch = new byte[_canvas.Length];
        Apply(cfg);
    }

    /// <summary>
    /// Returns def when the key is absent, null, unconvertible or throws, so missing metadata never
    /// stops playback.
    /// </summary>
    private static int Read(WIC.IWICMetadataQueryReader r, string name, int def)
    {
        try
        {
            object? v = r.GetMetadataByName(name).Value;
            return v is null ? def : Convert.ToInt32(v);
        }
        catch { return def; }
    }

    public bool Update(ID3D11Texture2D target, double now)
    {
        if (_paused || now < _nextAt) return false;
        int next = _index + 1;
        // Past the last frame: wrap to 0 when looping; without looping, stay on the last frame and
        // report no change.
        if (next >= _frames)
        {
            if (!_loop && _index >= 0) return false;
            next = 0;
        }
        DecodeFrame(next, out int delayMs);
        _index = next;
        // Delay is floored at 20 ms and divided by speed: a 50 ms frame at speed 2 schedules the
        // next one 0.025 s after now.
        _nextAt = now + Math.Max(20, delayMs) / 1000.0 / _speed;

        var desc = target.Description;
        if (desc.Width != Width || desc.Height != Height) return false;
        _gpu.Context.UpdateSubresource(_canvas.AsSpan(), target, 0, (uint)(Width * 4));
        return true;
    }

    private void DecodeFrame(int i, out int delayMs)
    {
        var (prevL, prevT, prevW, prevH, prevD) = _lastRect;
        // Frame 0 starts from a transparent canvas; otherwise undo the previous frame: disposal 2
        // clears its rectangle, 3 restores the canvas saved before it was drawn, other values keep
        // it.
        if (i == 0) Array.Clear(_canvas);
        else if (prevD == 2) ClearRect(prevL, prevT, prevW, prevH);
        else if (prevD == 3) Buffer.BlockCopy(_previous, 0, _canvas, 0, _canvas.Length);

        using WIC.IWICBitmapFrameDecode f = _decoder.GetFrame((uint)i);
        using var meta = f.MetadataQueryReader;
        int left = Read(meta, "/imgdesc/Left", 0);
        int top = Read(meta, "/imgdesc/Top", 0);
        // GIF delays are in hundredths of a second, so a missing value gives 10 * 10 = 100 ms.
        delayMs = Read(meta, "/grctlext/Delay", 10) * 10;
        int disposal = Read(meta, "/grctlext/Disposal", 0);

        var size = f.Size;
        // Snapshots the canvas before a disposal-3 frame is drawn, so the next call can restore
        // it.
        if (disposal == 3) Buffer.BlockCopy(_canvas, 0, _previous, 0, _canvas.Length);

        using IWICFormatConverter conv = _wic.CreateFormatConverter();
        conv.Initialize(f, PixelFormat.Format32bppBGRA).CheckError();
        int fw = size.Width, fh = size.Height;
        conv.CopyPixels((uint)(fw * 4), _scratch.AsSpan(0, fw * fh * 4));

        for (int y = 0; y < fh; y++)
        {
            int cy = top + y;
            if (cy < 0 || cy >= Height) continue;
            for (int x = 0; x < fw; x++)
            {
                int cx = left + x;
                if (cx < 0 || cx >= Width) continue;
                int s = (y * fw + x) * 4, d = (cy * Width + cx) * 4;
                // Fully transparent source pixels leave the canvas as is; any other alpha is
                // written as opaque 255, without blending.
                if (_scratch[s + 3] == 0) continue;
                _canvas[d] = _scratch[s];
                _canvas[d + 1] = _scratch[s + 1];
                _canvas[d + 2] = _scratch[s + 2];
                _canvas[d + 3] = 255;
            }
        }

        _lastRect = (left, top, fw, fh, disposal);
    }

    private void ClearRect(int x0, int y0, int w, int h)
    {
        for (int y = Math.Max(0, y0); y < Math.Min(Height, y0 + h); y++)
            Array.Clear(_canvas, (y * Width + Math.Max(0, x0)) * 4, Math.Max(0, Math.Min(Width, x0 + w) - Math.Max(0, x0)) * 4);
    }

    public double? NextFrameTime => _nextAt;
    public void Pause() => _paused = true;
    /// <summary>
    /// Zeroing _nextAt makes the next Update decode at once instead of waiting out the old
    /// schedule.
    /// </summary>
    public void Resume() { _paused = false; _nextAt = 0; }

    public void Apply(LiveHostConfig cfg)
    {
        _speed = Math.Clamp(cfg.Speed, 0.25, 4);
        _loop = cfg.Loop;
    }

    public void Dispose()
    {
        _decoder.Dispose();
        _wic.Dispose();
    }
}

/*
 * Plays a video file through a Media Foundation media engine that decodes to BGRA on the shared
 * device. The engine plays and loops by itself. OnEvent records the native size or an error, and
 * Update copies a frame into the target only when the engine reports a presentation time different
 * from the last one.
 */
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using Vortice.Mathematics;
using SyveRel.Core.Ipc;

namespace SyveRel.Wallpaper;

internal sealed class VideoSource : IFrameSource
{
    private readonly IMFMediaEngine _engine;
    private readonly MediaEngineNotifyDelegate _callback;
    private bool _paused;
    private long _lastPts = -1;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public string Error { get; private set; } = "";

    public VideoSource(Gpu gpu, string path, LiveHostConfig cfg)
    {
        // Kept in a field so the delegate stays reachable while the engine can still call back.
        _callback = OnEvent;
        using IMFAttributes attrs = MediaFactory.MFCreateAttributes(2);
        attrs.DxgiManager = gpu.DxgiManager;
        attrs.VideoOutputFormat = Format.B8G8R8A8_UNorm;
        using var factory = new IMFMediaEngineClassFactory();
        _engine = factory.CreateInstance(MediaEngineCreateFlags.None, attrs, _callback);
        Apply(cfg);
        _engine.AutoPlay = true;
        // The engine takes a URL, so the path is converted to a file URI; AutoPlay starts playback
        // once loaded.
        _engine.SetSource(new Uri(path).AbsoluteUri).CheckError();
    }

    private void OnEvent(MediaEngineEvent eventType, nuint param1, int param2)
    {
        switch (eventType)
        {
            case MediaEngineEvent.Error:
                Error = "Playback error (codec not supported?): " +
                        ((MediaEngineErr)param1.ToUInt32()) + " 0x" + param2.ToString("X8");
                SyveRel.Core.Log.Warn("Live wallpaper: " + Error);
                break;
            case MediaEngineEvent.LoadedMetadata:
                _engine.GetNativeVideoSize(out int w, out int h);
                Width = w;
                Height = h;
                if (w == 0) Error = "File has no video stream";
                break;
        }
    }

    public bool Update(ID3D11Texture2D target, double now)
    {
        // Width stays 0 until LoadedMetadata, and for files without video, so nothing is copied
        // before then.
        if (_paused || Width == 0) return false;
        if (!_engine.OnVideoStreamTick(out long pts) || pts == _lastPts) return false;
        _lastPts = pts;
        var desc = target.Description;
        // The frame is scaled into the whole target rectangle.
        _engine.TransferVideoFrame(target, null, new RawRect(0, 0, (int)desc.Width, (int)desc.Height), null);
        return true;
    }

    /// <summary>
    /// No schedule: timing is driven by the engine, so callers poll Update.
    /// </summary>
    public double? NextFrameTime => null;
    public void Pause() { _paused = true; _engine.Pause(); }
    public void Resume() { _paused = false; _engine.Play(); }

    public void Apply(LiveHostConfig cfg)
    {
        _engine.Loop = cfg.Loop;
        _engine.Muted = cfg.Mute;
        _engine.Volume = Math.Clamp(cfg.Volume, 0, 1);
        _engine.PlaybackRate = Math.Clamp(cfg.Speed, 0.25, 4);
        _engine.DefaultPlaybackRate = Math.Clamp(cfg.Speed, 0.25, 4);
    }

    public void Dispose()
    {
        try { _engine.Shutdown(); } catch { }
        _engine.Dispose();
    }
}

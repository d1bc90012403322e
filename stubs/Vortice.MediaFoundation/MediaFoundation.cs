// Stand-in for Vortice.MediaFoundation (the Media Foundation bindings of Vortice.Windows), which the
// NuGet copy here does not serve. It holds only the types and members that the wallpaper host's Gpu
// and VideoSource call. Media Foundation is a Windows host component and is not rebuilt here: the
// attribute store and the DXGI device manager only hold what they are given, and creating a media
// engine throws NotSupportedException, which the host reports for that screen (the video is not
// played). IMFMediaEngine is abstract and never instantiated.
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.MediaFoundation;

public delegate void MediaEngineNotifyDelegate(MediaEngineEvent mediaEvent, nuint param1, int param2);

/// <summary>MF_MEDIA_ENGINE_EVENT values the host handles.</summary>
public enum MediaEngineEvent
{
    Error = 5,
    LoadedMetadata = 10
}

/// <summary>MF_MEDIA_ENGINE_ERR.</summary>
public enum MediaEngineErr
{
    NoError = 0,
    Aborted = 1,
    Network = 2,
    Decode = 3,
    SourceNotSupported = 4,
    Encrypted = 5
}

[Flags]
public enum MediaEngineCreateFlags
{
    None = 0
}

public struct VideoNormalizedRect
{
    public float Left, Top, Right, Bottom;
}

public sealed class IMFDXGIDeviceManager : IDisposable
{
    /// <summary>The device the manager hands out.</summary>
    public ComObject? Device { get; private set; }

    public Result ResetDevice(ComObject device)
    {
        Device = device;
        return Result.Ok;
    }

    public void Dispose() => Device = null;
}

public sealed class IMFAttributes : IDisposable
{
    public IMFDXGIDeviceManager? DxgiManager { get; set; }
    public Format VideoOutputFormat { get; set; }
    public void Dispose() { }
}

public abstract class IMFMediaEngine : IDisposable
{
    public abstract bool AutoPlay { get; set; }
    public abstract bool Loop { get; set; }
    public abstract bool Muted { get; set; }
    public abstract double Volume { get; set; }
    public abstract double PlaybackRate { get; set; }
    public abstract double DefaultPlaybackRate { get; set; }
    public abstract Result SetSource(string url);
    public abstract void GetNativeVideoSize(out int cx, out int cy);
    public abstract bool OnVideoStreamTick(out long presentationTime);
    public abstract void TransferVideoFrame(ComObject dstSurface, VideoNormalizedRect? src, RawRect dst, Color4? border);
    public abstract void Play();
    public abstract void Pause();
    public abstract void Shutdown();
    public abstract void Dispose();
}

public sealed class IMFMediaEngineClassFactory : IDisposable
{
    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags createFlags = MediaEngineCreateFlags.None,
        IMFAttributes? attributes = null, MediaEngineNotifyDelegate? playbackCallback = null)
        => throw new NotSupportedException("Media Foundation is not available in this build (Vortice.MediaFoundation stand-in)");

    public void Dispose() { }
}

public static class MediaFactory
{
    public static Result MFStartup() => Result.Ok;
    public static Result MFShutdown() => Result.Ok;
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new();
}

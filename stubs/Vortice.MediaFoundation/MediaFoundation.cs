// Adapter for Vortice.MediaFoundation (the Media Foundation bindings of Vortice.Windows), which the
// NuGet copy here does not serve. It gives the Vortice shape that the wallpaper host's Gpu and
// VideoSource call, and only those members, onto the Media Foundation interop of DirectNAot: each
// member calls the real Media Foundation function or interface method.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using DirectN;
using Vortice.DXGI;
using Vortice.Mathematics;
using Result = SharpGen.Runtime.Result;
using VorticeObject = SharpGen.Runtime.ComObject;

namespace Vortice.MediaFoundation;

/// <summary>
/// Maps the Vortice Media Foundation calls onto DirectN. MediaFactory starts Media Foundation and
/// makes the attribute store and the DXGI device manager. The class factory puts a
/// MediaEngineNotify sink under the callback key of those attributes and creates the engine, and
/// engine events then reach the host's delegate through that sink. Most members throw on a failing
/// HRESULT, while ResetDevice, SetSource, MFStartup and MFShutdown return it as a Result.
/// </summary>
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

public sealed class IMFDXGIDeviceManager(DirectN.IMFDXGIDeviceManager native, uint resetToken) : IDisposable
{
    internal DirectN.IMFDXGIDeviceManager Native => native;

    public Result ResetDevice(VorticeObject device) => new(native.ResetDevice(device.NativePointer, resetToken));

    public void Dispose() => ((ComObject)(object)native).FinalRelease();
}

public sealed class IMFAttributes(DirectN.IMFAttributes native) : IDisposable
{
    internal DirectN.IMFAttributes Native => native;

    public IMFDXGIDeviceManager? DxgiManager
    {
        set => SetUnknown(Constants.MF_MEDIA_ENGINE_DXGI_MANAGER, value!.Native);
    }

    public Format VideoOutputFormat
    {
        set => native.SetUINT32(Constants.MF_MEDIA_ENGINE_VIDEO_OUTPUT_FORMAT, (uint)value).ThrowOnError();
    }

    /// <summary>Stores a COM interface under the key; the attribute store keeps its own reference.</summary>
    internal unsafe void SetUnknown<T>(in Guid key, T value)
    {
        void* unknown = ComInterfaceMarshaller<T>.ConvertToUnmanaged(value);
        try { native.SetUnknown(key, (nint)unknown).ThrowOnError(); }
        finally { ComInterfaceMarshaller<T>.Free(unknown); }
    }

    public void Dispose() => ((ComObject)(object)native).FinalRelease();
}

/// <summary>The media engine's event sink: hands each event to the host's delegate.</summary>
[GeneratedComClass]
internal sealed partial class MediaEngineNotify(MediaEngineNotifyDelegate callback) : IMFMediaEngineNotify
{
    public HRESULT EventNotify(uint mediaEvent, nuint param1, uint param2)
    {
        // The cast keeps any event number, but this stub's MediaEngineEvent names only Error and
        // LoadedMetadata, whereas Vortice's enum names every media engine event.
        callback((MediaEngineEvent)mediaEvent, param1, (int)param2);
        return 0;
    }
}

public sealed class IMFMediaEngine : IDisposable
{
    private readonly DirectN.IMFMediaEngine _native;
    /// <summary>Held for the engine's lifetime, beside the engine's own reference to it.</summary>
    private readonly MediaEngineNotify _notify;

    internal IMFMediaEngine(DirectN.IMFMediaEngine engine, MediaEngineNotify notify) => (_native, _notify) = (engine, notify);

    public bool AutoPlay { set => _native.SetAutoPlay(value).ThrowOnError(); }
    public bool Loop { set => _native.SetLoop(value).ThrowOnError(); }
    public bool Muted { set => _native.SetMuted(value).ThrowOnError(); }
    public double Volume { set => _native.SetVolume(value).ThrowOnError(); }
    public double PlaybackRate { set => _native.SetPlaybackRate(value).ThrowOnError(); }
    public double DefaultPlaybackRate { set => _native.SetDefaultPlaybackRate(value).ThrowOnError(); }

    public Result SetSource(string url)
    {
        var bstr = new BSTR(Marshal.StringToBSTR(url));
        try { return new(_native.SetSource(bstr)); }
        finally { Marshal.FreeBSTR(bstr.Value); }
    }

    public unsafe void GetNativeVideoSize(out int cx, out int cy)
    {
        uint width = 0, height = 0;
        _native.GetNativeVideoSize((nint)(&width), (nint)(&height)).ThrowOnError();
        cx = (int)width;
        cy = (int)height;
    }

    /// <summary>True when a new frame is ready (S_OK); S_FALSE means no new frame.</summary>
    public bool OnVideoStreamTick(out long presentationTime) => _native.OnVideoStreamTick(out presentationTime) == 0;

    public unsafe void TransferVideoFrame(VorticeObject dstSurface, VideoNormalizedRect? src, RawRect dst, Color4? border)
    {
        var source = src is { } s ? new MFVideoNormalizedRect { left = s.Left, top = s.Top, right = s.Right, bottom = s.Bottom } : default;
        var color = border is { } c
            ? new MFARGB { rgbRed = (byte)(c.R * 255), rgbGreen = (byte)(c.G * 255), rgbBlue = (byte)(c.B * 255), rgbAlpha = (byte)(c.A * 255) }
            : default;
        var target = new RECT(dst.Left, dst.Top, dst.Right, dst.Bottom);
        _native.TransferVideoFrame(dstSurface.NativePointer, src.HasValue ? (nint)(&source) : 0, target,
                                  border.HasValue ? (nint)(&color) : 0).ThrowOnError();
    }

    public void Play() => _native.Play().ThrowOnError();
    public void Pause() => _native.Pause().ThrowOnError();
    public void Shutdown() => _native.Shutdown().ThrowOnError();

    public void Dispose() => ((ComObject)(object)_native).FinalRelease();
}

public sealed class IMFMediaEngineClassFactory : IDisposable
{
    private readonly DirectN.IMFMediaEngineClassFactory _native;

    public unsafe IMFMediaEngineClassFactory()
    {
        Functions.CoCreateInstance(Constants.CLSID_MFMediaEngineClassFactory, 0, CLSCTX.CLSCTX_INPROC_SERVER,
            typeof(DirectN.IMFMediaEngineClassFactory).GUID, out nint unknown).ThrowOnError();
        _native = UniqueComInterfaceMarshaller<DirectN.IMFMediaEngineClassFactory>.ConvertToManaged((void*)unknown)!;
        Marshal.Release(unknown);
    }

    /// <summary>The engine requires the callback attribute: it is set to a sink that calls <paramref name="playbackCallback"/>.</summary>
    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags createFlags = MediaEngineCreateFlags.None,
        IMFAttributes? attributes = null, MediaEngineNotifyDelegate? playbackCallback = null)
    {
        var notify = new MediaEngineNotify(playbackCallback!);
        attributes!.SetUnknown<IMFMediaEngineNotify>(Constants.MF_MEDIA_ENGINE_CALLBACK, notify);
        _native.CreateInstance((uint)createFlags, attributes.Native, out var engine).ThrowOnError();
        return new IMFMediaEngine(engine, notify);
    }

    public void Dispose() => ((ComObject)(object)_native).FinalRelease();
}

public static class MediaFactory
{
    public static Result MFStartup() => new(Functions.MFStartup(Constants.MF_VERSION, Constants.MFSTARTUP_FULL));
    public static Result MFShutdown() => new(Functions.MFShutdown());

    public static IMFAttributes MFCreateAttributes(int initialSize)
    {
        Functions.MFCreateAttributes(out var attributes, (uint)initialSize).ThrowOnError();
        return new IMFAttributes(attributes);
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        Functions.MFCreateDXGIDeviceManager(out uint resetToken, out var manager).ThrowOnError();
        return new IMFDXGIDeviceManager(manager, resetToken);
    }
}

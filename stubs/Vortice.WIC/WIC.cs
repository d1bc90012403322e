// Adapter for Vortice.WIC (the Windows Imaging Component bindings of Vortice.Windows), which the
// NuGet copy here does not serve. It gives the Vortice shape that the wallpaper host's GifSource
// calls, and only those members, onto the WIC interop of DirectNAot: each member calls the real
// WIC interface method.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using DirectN;
using Result = SharpGen.Runtime.Result;
using Vortice.Mathematics;

namespace Vortice.WIC;

/// <summary>
/// Reads images through WIC: the imaging factory opens a decoder on a file and makes format
/// converters, the decoder gives the frame count, frames and container metadata, and frames and
/// converters are bitmap sources whose size and pixels can be read. Metadata comes back as a
/// MetadataValue holding a byte, ushort, bool or null.
/// </summary>
public struct MetadataValue
{
    public object? Value;
}

public sealed class IWICMetadataQueryReader(DirectN.IWICMetadataQueryReader native) : IDisposable
{
    /// <summary>The GIF keys the host reads are VT_UI1, VT_UI2 and VT_BOOL values; a missing key throws.</summary>
    public MetadataValue GetMetadataByName(string name)
    {
        var key = PWSTR.From(name);
        var value = new PROPVARIANT();
        try
        {
            native.GetMetadataByName(key, ref value).ThrowOnError();
            var v = value.Anonymous.Anonymous;
            return new MetadataValue
            {
                Value = v.vt == VARENUM.VT_UI1 ? v.Anonymous.bVal
                      : v.vt == VARENUM.VT_UI2 ? v.Anonymous.uiVal
                      : v.vt == VARENUM.VT_BOOL ? v.Anonymous.boolVal.Value != 0
                      : null
            };
        }
        finally
        {
            Functions.PropVariantClear(ref value);
            PWSTR.Dispose(ref key);
        }
    }

    public void Dispose() => ((ComObject)(object)native).FinalRelease();
}

public class IWICBitmapSource(DirectN.IWICBitmapSource native) : IDisposable
{
    internal DirectN.IWICBitmapSource Native => native;

    public SizeI Size
    {
        get
        {
            native.GetSize(out uint width, out uint height).ThrowOnError();
            return new SizeI((int)width, (int)height);
        }
    }

    public unsafe void CopyPixels(uint stride, Span<byte> buffer)
    {
        fixed (byte* p = buffer)
            native.CopyPixels(0, stride, (uint)buffer.Length, (nint)p).ThrowOnError();
    }

    public void Dispose() => ((ComObject)(object)native).FinalRelease();
}

public sealed class IWICBitmapFrameDecode : IWICBitmapSource
{
    private readonly DirectN.IWICBitmapFrameDecode _frame;

    public IWICBitmapFrameDecode(DirectN.IWICBitmapFrameDecode frame) : base(frame) => _frame = frame;

    public IWICMetadataQueryReader MetadataQueryReader
    {
        get
        {
            _frame.GetMetadataQueryReader(out var reader).ThrowOnError();
            return new IWICMetadataQueryReader(reader);
        }
    }
}

public sealed class IWICFormatConverter : IWICBitmapSource
{
    private readonly DirectN.IWICFormatConverter _converter;

    public IWICFormatConverter(DirectN.IWICFormatConverter converter) : base(converter) => _converter = converter;

    public Result Initialize(IWICBitmapSource source, Guid dstFormat)
        => new(_converter.Initialize(source.Native, dstFormat, WICBitmapDitherType.WICBitmapDitherTypeNone, null!, 0,
                                 WICBitmapPaletteType.WICBitmapPaletteTypeCustom));
}

public sealed class IWICBitmapDecoder(DirectN.IWICBitmapDecoder native) : IDisposable
{
    public uint FrameCount
    {
        get
        {
            native.GetFrameCount(out uint count).ThrowOnError();
            return count;
        }
    }

    public IWICMetadataQueryReader MetadataQueryReader
    {
        get
        {
            native.GetMetadataQueryReader(out var reader).ThrowOnError();
            return new IWICMetadataQueryReader(reader);
        }
    }

    public IWICBitmapFrameDecode GetFrame(uint index)
    {
        native.GetFrame(index, out var frame).ThrowOnError();
        return new IWICBitmapFrameDecode(frame);
    }

    public void Dispose() => ((ComObject)(object)native).FinalRelease();
}

public sealed class IWICImagingFactory : IDisposable
{
    private readonly DirectN.IWICImagingFactory _native;

    public unsafe IWICImagingFactory()
    {
        Functions.CoCreateInstance(Constants.CLSID_WICImagingFactory, 0, CLSCTX.CLSCTX_INPROC_SERVER,
            typeof(DirectN.IWICImagingFactory).GUID, out nint unknown).ThrowOnError();
        _native = UniqueComInterfaceMarshaller<DirectN.IWICImagingFactory>.ConvertToManaged((void*)unknown)!;
        Marshal.Release(unknown);
    }

    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess desiredAccess)
    {
        var name = PWSTR.From(fileName);
        try
        {
            // desiredAccess is ignored here and the file is always opened for reading, whereas
            // Vortice passes the requested access on.
            _native.CreateDecoderFromFilename(name, 0, GENERIC_ACCESS_RIGHTS.GENERIC_READ,
                WICDecodeOptions.WICDecodeMetadataCacheOnDemand, out var decoder).ThrowOnError();
            return new IWICBitmapDecoder(decoder);
        }
        finally { PWSTR.Dispose(ref name); }
    }

    public IWICFormatConverter CreateFormatConverter()
    {
        _native.CreateFormatConverter(out var converter).ThrowOnError();
        return new IWICFormatConverter(converter);
    }

    public void Dispose() => ((ComObject)(object)_native).FinalRelease();
}

public static class PixelFormat
{
    /// <summary>GUID_WICPixelFormat32bppBGRA.</summary>
    public static readonly Guid Format32bppBGRA = Constants.GUID_WICPixelFormat32bppBGRA;
}

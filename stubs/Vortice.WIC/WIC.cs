// Stand-in for Vortice.WIC (the Windows Imaging Component bindings of Vortice.Windows), which the
// NuGet copy here does not serve. It holds only the types and members that the wallpaper host's
// GifSource calls. WIC is a Windows host component and is not rebuilt here: creating the imaging
// factory throws NotSupportedException, which the host reports for that screen (the GIF is not
// played); the other types are abstract and are never instantiated.
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.WIC;

public struct MetadataValue
{
    public object? Value;
}

public abstract class IWICMetadataQueryReader
{
    public abstract MetadataValue GetMetadataByName(string name);
}

public abstract class IWICBitmapSource : IDisposable
{
    public abstract SizeI Size { get; }
    public abstract void CopyPixels(uint stride, Span<byte> buffer);
    public abstract void Dispose();
}

public abstract class IWICBitmapFrameDecode : IWICBitmapSource
{
    public abstract IWICMetadataQueryReader MetadataQueryReader { get; }
}

public abstract class IWICFormatConverter : IWICBitmapSource
{
    public abstract Result Initialize(IWICBitmapSource source, Guid dstFormat);
}

public abstract class IWICBitmapDecoder : IDisposable
{
    public abstract uint FrameCount { get; }
    public abstract IWICMetadataQueryReader MetadataQueryReader { get; }
    public abstract IWICBitmapFrameDecode GetFrame(uint index);
    public abstract void Dispose();
}

public sealed class IWICImagingFactory : IDisposable
{
    public IWICImagingFactory() => throw new NotSupportedException("The Windows Imaging Component is not available in this build (Vortice.WIC stand-in)");

    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess desiredAccess) => throw new NotSupportedException();
    public IWICFormatConverter CreateFormatConverter() => throw new NotSupportedException();
    public void Dispose() { }
}

public static class PixelFormat
{
    /// <summary>GUID_WICPixelFormat32bppBGRA.</summary>
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
}

// Stand-in for the Windows Imaging Component bindings (Vortice.WIC), which no registry here
// serves. Image decoding for Direct2D is not rebuilt: the
// factory can be created, and each call on it fails with NotSupportedException, which the
// project's callers catch (CompositorImageCache then caches the image as missing).
using System.IO;
using Vortice.Mathematics;

namespace Vortice.WIC;

public enum PixelFormat { Format32bppPBGRA }

public enum BitmapCreateCacheOption { NoCache, CacheOnDemand, CacheOnLoad }

public enum DecodeOptions { CacheOnDemand, CacheOnLoad }

public class IWICImagingFactory : StandIn
{
    public IWICBitmap CreateBitmap(uint width, uint height, PixelFormat pixelFormat, BitmapCreateCacheOption option) =>
        throw NotAvailable("WIC");

    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, Guid? vendor, FileAccess access,
        DecodeOptions options) => throw NotAvailable("WIC");

    public IWICFormatConverter CreateFormatConverter() => throw NotAvailable("WIC");
}

public class IWICBitmapSource : StandIn { }

public class IWICBitmap : IWICBitmapSource
{
    public void CopyPixels(RectI rect, uint stride, uint bufferSize, nint buffer) => throw NotAvailable("WIC");
}

public class IWICBitmapFrameDecode : IWICBitmapSource { }

public class IWICBitmapDecoder : StandIn
{
    public IWICBitmapFrameDecode GetFrame(uint index) => throw NotAvailable("WIC");
}

public class IWICFormatConverter : IWICBitmapSource
{
    public void Initialize(IWICBitmapSource source, PixelFormat destinationFormat) => throw NotAvailable("WIC");
}

public abstract class StandIn : IDisposable
{
    public void Dispose() { }

    internal static NotSupportedException NotAvailable(string api) =>
        new(api + " is not available: Vortice.WIC here is a stand-in that decodes nothing.");
}

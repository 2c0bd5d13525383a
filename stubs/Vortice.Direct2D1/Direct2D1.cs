// Stand-in for the Direct2D bindings of Vortice.Direct2D1, which no registry here serves.
// Direct2D is a renderer and is not rebuilt: creating the factory fails with NotSupportedException,
// which the project's callers catch and then fall back (EmojiImageRenderer turns itself off).
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType, DebugLevel debugLevel) where T : ID2D1Factory =>
        throw StandIn.NotAvailable("Direct2D");
}

public enum FactoryType { SingleThreaded, MultiThreaded }

public enum DebugLevel { None, Error, Warning, Information }

public enum RenderTargetType { Default, Software, Hardware }

public enum RenderTargetUsage { None }

public enum FeatureLevel { Default }

[Flags]
public enum DrawTextOptions { None = 0, EnableColorFont = 4 }

public readonly record struct RenderTargetProperties(RenderTargetType Type, PixelFormat PixelFormat,
    float DpiX, float DpiY, RenderTargetUsage Usage, FeatureLevel MinLevel);

public class ID2D1Factory : StandIn
{
    public ID2D1RenderTarget CreateWicBitmapRenderTarget(WIC.IWICBitmap target, RenderTargetProperties properties) =>
        throw NotAvailable("Direct2D");
}

public class ID2D1RenderTarget : StandIn
{
    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => throw NotAvailable("Direct2D");
    public void BeginDraw() { }
    public void Clear(Color4 color) { }
    public void DrawText(string text, IDWriteTextFormat textFormat, Rect layoutRect, ID2D1SolidColorBrush brush,
        DrawTextOptions options) { }
    public void EndDraw() { }
}

public class ID2D1DeviceContext : ID2D1RenderTarget
{
    public ID2D1Bitmap CreateBitmapFromWicBitmap(WIC.IWICBitmapSource source) => throw NotAvailable("Direct2D");
}

public class ID2D1SolidColorBrush : StandIn { }

public class ID2D1Bitmap : StandIn { }

/// <summary>Named by the project only through an alias.</summary>
public class Bitmap : ID2D1Bitmap { }

/// <summary>Base of the stand-in objects: none can be created, so disposing has nothing to free.</summary>
public abstract class StandIn : IDisposable
{
    public void Dispose() { }

    internal static NotSupportedException NotAvailable(string api) =>
        new(api + " is not available: Vortice.Direct2D1 here is a stand-in that draws nothing.");
}

// Stand-in for the Media Foundation bindings of Vortice.MediaFoundation, which no registry here
// serves. The hardware video encoder is not rebuilt: MFStartup fails with NotSupportedException,
// which GpuDirectVideoSink.Start catches, logs and reports as a failed start.
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion) => throw NotAvailable();
    public static Result MFShutdown() => Result.Ok;
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw NotAvailable();
    public static IMFAttributes MFCreateAttributes(int initialSize) => throw NotAvailable();
    public static IMFMediaType MFCreateMediaType() => throw NotAvailable();
    public static IMFSample MFCreateSample() => throw NotAvailable();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputUrl, object? byteStream, IMFAttributes attributes) =>
        throw NotAvailable();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ID3D11Texture2D surface, int subresourceIndex,
        bool bottomUpWhenLinear) => throw NotAvailable();

    internal static NotSupportedException NotAvailable() =>
        new("Media Foundation is not available: Vortice.MediaFoundation here is a stand-in that encodes nothing.");
}

/// <summary>Media Foundation's major type and subtype GUIDs that the project names.</summary>
public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
}

/// <summary>Base of the stand-in objects: none can be created, so disposing has nothing to free.</summary>
public abstract class MediaObject : IDisposable
{
    public void Dispose() { }
}

public class IMFDXGIDeviceManager : MediaObject
{
    public Result ResetDevice(ID3D11Device device) => throw MediaFactory.NotAvailable();
}

public class IMFAttributes : MediaObject
{
    public void Set<T>(Guid key, T value) => throw MediaFactory.NotAvailable();
}

public class IMFMediaType : IMFAttributes { }

public class IMFMediaBuffer : MediaObject
{
    public int CurrentLength { get; set; }
}

public class IMFSample : MediaObject
{
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.NotAvailable();
}

public class IMFSinkWriter : MediaObject
{
    public int AddStream(IMFMediaType targetMediaType) => throw MediaFactory.NotAvailable();
    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) =>
        throw MediaFactory.NotAvailable();
    public void BeginWriting() => throw MediaFactory.NotAvailable();
    public void WriteSample(int streamIndex, IMFSample sample) => throw MediaFactory.NotAvailable();
#pragma warning disable CS0465 // the project calls the sink writer's Finalize by that name
    public void Finalize() => throw MediaFactory.NotAvailable();
#pragma warning restore CS0465
}

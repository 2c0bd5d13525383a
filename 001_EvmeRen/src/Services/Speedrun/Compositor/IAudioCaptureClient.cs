using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvmeRen.Services.Speedrun.Compositor;

/// <summary>
/// Hand-declared vtable for the WASAPI capture endpoint. Slot order follows IUnknown 0-2,
/// then the methods in declaration order: GetBuffer, ReleaseBuffer, GetNextPacketSize.
/// </summary>
[ComImport]
[Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check it;
    /// slot order must match the native vtable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetBuffer(out nint dataBuffer, out uint numFramesToRead, out uint bufferFlags, out long devicePosition, out long qpcPosition);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ReleaseBuffer(uint numFramesRead);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetNextPacketSize(out uint numFramesInNextPacket);
}

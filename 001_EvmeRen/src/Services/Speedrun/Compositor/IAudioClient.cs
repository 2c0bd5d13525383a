using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvmeRen.Services.Speedrun.Compositor;

/// <summary>
/// Hand-declared vtable for the WASAPI audio client, as the process-loopback capture uses it. Slot
/// order follows IUnknown 0-2, then Initialize, GetBufferSize, GetStreamLatency, GetCurrentPadding,
/// IsFormatSupported, GetMixFormat, GetDevicePeriod, Start, Stop, Reset, SetEventHandle, GetService.
/// </summary>
[ComImport]
[Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioClient
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Initialize(int shareMode, uint streamFlags, long hnsBufferDuration, long hnsPeriodicity,
        ref ProcessLoopbackWaveFormat format, IntPtr audioSessionGuid);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetBufferSize(out uint numBufferFrames);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetStreamLatency(out long hnsLatency);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetCurrentPadding(out uint numPaddingFrames);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetMixFormat(out IntPtr deviceFormat);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDevicePeriod(out long hnsDefaultDevicePeriod, out long hnsMinimumDevicePeriod);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Start();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Stop();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Reset();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetEventHandle(IntPtr eventHandle);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
}

/// <summary>
/// WAVEFORMATEX as the audio client takes it (18 bytes, 2-byte packed); cbSize is 0 for plain PCM.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct ProcessLoopbackWaveFormat
{
    public ushort wFormatTag;
    public ushort nChannels;
    public uint nSamplesPerSec;
    public uint nAvgBytesPerSec;
    public ushort nBlockAlign;
    public ushort wBitsPerSample;
    public ushort cbSize;
}

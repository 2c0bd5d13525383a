using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvmeRen.Services.Speedrun.Compositor;

/// <summary>
/// Declares the single method (GetActivateResult) of this interface; handed to the
/// completion handler of ActivateAudioInterfaceAsync.
/// </summary>
[ComImport]
[Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceAsyncOperation
{
    /// <summary>
    /// Without PreserveSig a failing HRESULT from the call throws, while activateResult carries the
    /// activation outcome separately.
    /// </summary>
    void GetActivateResult(
        [MarshalAs(UnmanagedType.Error)] out int activateResult,
        [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
}

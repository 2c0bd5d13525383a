/*
 * COM interop callback: the handler gets the async activation operation, and PreserveSig returns
 * ActivateCompleted's HRESULT as an int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvmeRen.Services.Speedrun.Compositor;

[ComImport]
[Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceCompletionHandler
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
}

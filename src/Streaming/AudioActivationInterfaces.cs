using System.Runtime.InteropServices;

namespace HubDesktop.Streaming;

// The COM interfaces of ActivateAudioInterfaceAsync (mmdeviceapi.h). NAudio.Wasapi has its own, but
// its IAgileObject is internal, so ProcessLoopbackCapture's completion handler uses these.

/// <summary>Called by Windows once the process-loopback activation has finished.</summary>
[ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceCompletionHandler
{
    void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
}

/// <summary>The finished activation: its HRESULT and the activated interface.</summary>
[ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceAsyncOperation
{
    void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
}

/// <summary>Marks the completion handler as free-threaded: Windows requires an agile handler, since it
/// calls it back on a worker thread.</summary>
[ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAgileObject
{
}

using System.Runtime.InteropServices;
using Dante.Core.Interop;

namespace Dante.Core.Browsing;

public sealed partial class DanteBrowseSession
{
    /// <summary>
    /// Native node callback: the device info is passed by pointer and copied before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceChangedCallback(nint browse, in DanteDeviceInfoNative info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SdpChangedCallback(nint browse, in DanteSdpInfoNative info);

    /// <summary>
    /// Runs on the native event-loop thread, so it only queues a copy for the processing loop.
    /// </summary>
    private void OnNativeDeviceChanged(nint browse, in DanteDeviceInfoNative info) =>
        TryEnqueueEvent(BrowseEvent.FromDevice(info), "device change");

    private void OnNativeSdpChanged(nint browse, in DanteSdpInfoNative info) =>
        TryEnqueueEvent(BrowseEvent.FromSdp(info), "SDP change");
}

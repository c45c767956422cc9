using BrileRa.Device.Models;

namespace BrileRa.Device.Abstractions;

/// <summary>
/// Each instance targets one device and owns its HttpClient, so dispose it to release the
/// connection. Write methods return only after every POST they make has succeeded, and no method
/// retries.
/// </summary>
public interface IOipDeviceClient : IDisposable
{
    /// <summary>
    /// Opens the file and uploads it under its file name, and a missing file throws before any
    /// request. Every member raises OipAuthenticationException on 401 and OipDeviceException on
    /// other HTTP, network or timeout failures. A cancellation the caller requests propagates
    /// unchanged.
    /// </summary>
    Task<ImportResult> ImportConfigurationAsync(string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The stream is read from its current position and is disposed along with the upload, so it
    /// can't be reused afterwards. fileName becomes the multipart file name.
    /// </summary>
    Task<ImportResult> ImportConfigurationAsync(Stream configStream, string fileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets Dante Mode on or off. Orchestrates the two-step flow the device's web UI uses:
    ///   1. POST /cgi/dante.cgi?cDanteOnOff=&lt;on|off&gt;    (writes Dante state)
    ///   2. POST /cgi/apply.cgi?apply=apply             (commits pending write)
    /// A 400 response from step 2 reporting nothing pending is treated as success; any other non-2xx
    /// status raises an error. Callers can verify persistence via GetSource1StatusAsync.
    ///
    /// <para>
    /// Source-1 mutex semantics: Dante Mode is one of three mutually exclusive Source-1 inputs.
    /// Enabling Dante structurally disables any active RTSP or NDI configuration.
    /// </para>
    /// </summary>
    Task<DanteModeResult> SetDanteModeAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Configures Source 1 as the device's RTSP receiver. Same two-step commit pattern as
    /// SetDanteModeAsync: POST /cgi/rtsp.cgi (writes config + RtspOnOff=on) → POST /cgi/apply.cgi
    /// (commits). RtspUname/RtspPword are sent even when empty for <see cref="RtspConfig.AuthEnabled"/>=false
    /// configs.
    /// </summary>
    Task<RtspSourceResult> SetRtspSourceAsync(RtspConfig config, CancellationToken cancellationToken = default);

    /// <summary>
    /// Configures Source 1 as the device's NDI receiver. Two-step commit, same as SetRtspSourceAsync:
    /// POST /cgi/ndi.cgi (writes config + NdiOnOff=on) → POST /cgi/apply.cgi (commits).
    /// </summary>
    Task<NdiSourceResult> SetNdiSourceAsync(NdiConfig config, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the device's MAC address as exposed by /cgi/inquiry.cgi. Stable per-device — usable as a
    /// registry identifier and as a check that the operator is talking to the right device.
    /// Read-only; safe to call repeatedly.
    /// </summary>
    Task<DeviceIdentity> GetDeviceIdentityAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the current Source 1 status — which input type is active (DANTE / RTSP / NDI / none), plus
    /// each input's configuration block and a small set of connection-state fields. Callers derive
    /// operator-level state by checking <c>ActiveSource</c> and secondary fields such as
    /// <c>StreamConnected</c>.
    ///
    /// <c>ActiveSource</c> is derived from the mutex toggles (<c>DanteOnOff</c>, <c>RtspOnOff</c>,
    /// <c>NdiOnOff</c>) in the inquiry.cgi response.
    /// </summary>
    Task<Source1Status> GetSource1StatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads USB Controller / USB Extender / Virtual USB state. The device's wire format does NOT
    /// expose a single mode-selector enum — these flags are derived from individual checkbox / radio
    /// state.
    /// </summary>
    Task<UsbStatus> GetUsbStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Toggles the USB Extender output (video.cgi <c>VdoUsbExtCamCtrl</c>, "1"=on/"0"=off) with a single
    /// POST to /cgi/video.cgi.
    /// </summary>
    Task<UsbExtenderResult> SetUsbExtenderEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the USB Extender receiver to start pulling USB from a given transmitter by writing
    /// <c>VdoUsbExtCamIP</c>. The device's UI calls this "Request IP".
    /// </summary>
    Task<UsbExtenderResult> ConnectUsbExtenderAsync(string txIp, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends a USB Extender connection by turning the extender off (<c>VdoUsbExtCamCtrl=0</c>). To keep
    /// the output on while changing the TX target, call <see cref="ConnectUsbExtenderAsync"/> with the
    /// new IP instead.
    /// </summary>
    Task<UsbExtenderResult> DisconnectUsbExtenderAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Toggles Virtual USB (the device's UAC audio/video gadget) via video.cgi <c>UVCCamOnOff</c>.
    /// </summary>
    Task<VirtualUsbResult> SetVirtualUsbEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Switches the UAC virtual-audio source role. Pass <c>1</c> for SDI(2 ch) / <c>2</c> for USB(4 ch)
    /// / <c>3</c> for HDMI.
    /// </summary>
    Task<VirtualUsbResult> SetUacAudioSourceAsync(int source, CancellationToken cancellationToken = default);
}

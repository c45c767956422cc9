namespace BrileRa.Device.Models;

/// <summary>
/// USB Controller / Extender / Virtual USB state as reported by <c>/cgi/inquiry.cgi?inqjs=main</c>.
///
/// The device doesn't encode the USB mode as a single top-level enumeration; the parser
/// normalizes the raw globals into booleans where the device exposes only individual flags.
/// </summary>
public class UsbStatus
{
    /// <summary>
    /// True when the device's <c>VdoUsbExtCamCtrl</c> global is <c>"1"</c>, i.e. the USB Extender
    /// output is enabled.
    /// </summary>
    public bool IsUsbExtenderEnabled { get; set; }

    /// <summary>
    /// Number of UAC/audio streams reported by inquiry.cgi's <c>VdoUsbExtUACSrcCnt</c> global.
    /// </summary>
    public int ConnectedUacSourceCount { get; set; }

    /// <summary>
    /// IP of the remote endpoint this device is currently requesting USB from, or empty when
    /// no request is in flight. Mirrors the device's "Request IP" UI field.
    /// </summary>
    public string ConnectedRxIp { get; set; } = "";

    /// <summary>
    /// The HDMI output resolution as the device echoes it in its <c>HDMIOutRes</c> global.
    /// </summary>
    public string HdmiOutputResolution { get; set; } = "";

    /// <summary>
    /// Source layout mode, surfaced as the raw string returned by the device's <c>SrcLayoutMode</c>
    /// global; an empty string when it isn't reported.
    /// </summary>
    public string SourceLayoutMode { get; set; } = "";

    /// <summary>
    /// True when Virtual USB is enabled. Virtual USB serves a UAC (audio) and/or UVC (video)
    /// device on the host that is actually the device's camera / audio output, letting the PC's
    /// software capture from the device.
    /// </summary>
    public bool IsVirtualUsbEnabled { get; set; }

    /// <summary>
    /// Which input the device is currently using as the UAC audio source. 1=SDI, 2=USB, 3=HDMI.
    /// </summary>
    public int UacAudioSource { get; set; }

    /// <summary>
    /// True when the device's <c>DevDanteLicensed</c> global is <c>"1"</c>.
    /// </summary>
    public bool IsDanteLicensed { get; set; }

    /// <summary>
    /// Derived operating mode. <c>"Extender"</c> when <see cref="IsUsbExtenderEnabled"/>,
    /// otherwise <c>"Controller"</c>.
    /// </summary>
    public string Mode => IsUsbExtenderEnabled ? "Extender" : "Controller";

    /// <summary>True when this device is configured to send USB to a remote USB Controller.</summary>
    public bool IsConfiguredAsExtender => IsUsbExtenderEnabled;

    /// <summary>True when this device is configured to serve USB hardware to local hosts.</summary>
    public bool IsConfiguredAsController => !IsUsbExtenderEnabled;

    /// <summary>Raw response body from the device, used by the unit tests as ground truth and
    /// dumped to the log on verify failure for field-triage parity with the other read DTOs.</summary>
    public string? RawResponseBody { get; set; }
}

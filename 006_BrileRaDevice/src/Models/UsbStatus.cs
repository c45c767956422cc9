namespace BrileRa.Device.Models;

/// <summary>
/// USB-specific status model.
/// </summary>
public sealed record UsbStatus
{
    /// <summary>
    /// Whether the USB extender function is currently enabled on the device.
    /// </summary>
    public bool IsUsbExtenderEnabled { get; init; }

    /// <summary>
    /// Number of USB audio (UAC) sources currently connected.
    /// </summary>
    public int ConnectedUacSourceCount { get; init; }

    /// <summary>
    /// IP address of the RX unit this device is currently connected to, or an
    /// empty string when not connected.
    /// </summary>
    public string ConnectedRxIp { get; init; } = "";

    /// <summary>
    /// HDMI output resolution string.
    /// </summary>
    public string HdmiOutputResolution { get; init; } = "";

    /// <summary>
    /// Current source layout mode.
    /// </summary>
    public string SourceLayoutMode { get; init; } = "";

    /// <summary>
    /// Whether virtual USB redirection is currently enabled.
    /// </summary>
    public bool IsVirtualUsbEnabled { get; init; }

    /// <summary>
    /// USB audio source channel selection.
    /// </summary>
    public int UacAudioSource { get; init; }

    /// <summary>
    /// Whether the device is licensed for Dante audio.
    /// </summary>
    public bool IsDanteLicensed { get; init; }

    /// <summary>
    /// The complete raw response body.
    /// </summary>
    public string RawResponseBody { get; init; } = "";
}

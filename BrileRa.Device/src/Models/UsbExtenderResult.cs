namespace BrileRa.Device.Models;

/// <summary>
/// Result of a USB Extender control write — toggling Extender on/off or requesting the TX IP
/// target. Each is a single video.cgi write; persistence verification is expected on a
/// follow-up USB status read.
/// </summary>
public sealed class UsbExtenderResult
{
    /// <summary>True when the device accepted the command (HTTP 200).</summary>
    public bool IsSuccess { get; init; } = true;

    /// <summary>
    /// Returned only after video.cgi answered 2xx; any failure throws instead.
    /// </summary>
    public int ApplyHttpStatusCode { get; set; }

    public string? ApplyRawResponseBody { get; set; }
}

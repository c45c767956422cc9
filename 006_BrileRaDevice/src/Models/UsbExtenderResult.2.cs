namespace BrileRa.Device.Models;

/// <summary>
/// Result of a USB Extender control write — toggling Extender on/off or requesting the TX IP
/// target. Each is a single video.cgi write; persistence verification is expected on a
/// follow-up USB status read.
/// </summary>
public class UsbExtenderResult
{
    /// <summary>
    /// Returned only after video.cgi answered 2xx; any failure throws instead.
    /// </summary>
    public int ApplyHttpStatusCode { get; set; }

    public string? ApplyRawResponseBody { get; set; }
}

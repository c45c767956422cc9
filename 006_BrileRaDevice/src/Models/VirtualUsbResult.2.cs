namespace BrileRa.Device.Models;

/// <summary>
/// Result of a Virtual USB / UAC role control write — toggling Virtual USB or switching the
/// active UAC audio source via a single video.cgi write.
/// </summary>
public class VirtualUsbResult
{
    /// <summary>
    /// Same contract: a returned instance means video.cgi answered 2xx.
    /// </summary>
    public int ApplyHttpStatusCode { get; set; }
    public string? ApplyRawResponseBody { get; set; }
}

namespace BrileRa.Device.Models;

/// <summary>
/// Result of a Virtual USB / UAC role control write — toggling Virtual USB or switching the
/// active UAC audio source via a single video.cgi write.
/// </summary>
public sealed class VirtualUsbResult
{
    /// <summary>True when the command was sent successfully; false on transport/send failure.</summary>
    public bool IsSuccess { get; init; } = true;

    /// <summary>
    /// Same contract: a returned instance means video.cgi answered 2xx.
    /// </summary>
    public int ApplyHttpStatusCode { get; set; }
    public string? ApplyRawResponseBody { get; set; }
}

namespace BrileRa.Device.Models;

/// <summary>
/// Result of <see cref="IOipDeviceClient.SetSourceAsync"/> for RTSP input —
/// same ACK semantics as NDI: HTTP 200 is success, exceptions are failure.
/// </summary>
public sealed partial class RtspSourceResult
{
    /// <summary><c>true</c> when the device returned HTTP 200.</summary>
    public bool IsSuccess { get; init; } = true;
}

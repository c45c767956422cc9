namespace BrileRa.Device.Models;

/// <summary>
/// Result of a POST to the device's USB extender enable endpoint.
/// </summary>
public sealed class UsbExtenderResult
{
    /// <summary>True when the device accepted the command (HTTP 200).</summary>
    public bool IsSuccess { get; init; } = true;
}

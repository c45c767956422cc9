namespace BrileRa.Device.Models;

/// <summary>
/// Result of a POST to the device's DANTE mode setting endpoint.  Device-call
/// acknowledgement only — DANTE audio initialization takes ~20s after this
/// returns and cannot be observed via HTTP during the device's ~9s reboot.
/// The caller's user-facing message must say exactly what the device said and
/// not imply audio confirmation.
/// </summary>
public sealed class DanteModeResult
{
    /// <summary>True when the device accepted the command.</summary>
    public bool IsSuccess { get; init; } = true;
}

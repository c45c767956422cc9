namespace BrileRa.Device.Models;

/// <summary>
/// Result of <see cref="IOipDeviceClient.SetSourceAsync"/> for NDI input —
/// a token-protected navigation command with no readable response body, so
/// success is HTTP 200 and failure is an exception.
/// </summary>
public sealed partial class NdiSourceResult
{
    /// <summary><c>true</c> when the device returned HTTP 200.</summary>
    public bool IsSuccess { get; init; } = true;
}

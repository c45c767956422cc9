namespace BrileRa.Device.Models;

/// <summary>
/// Identity fields returned by the device's system info endpoints, populated
/// by <see cref="IOipDeviceClient.GetDeviceIdentityAsync"/> at the gate-to-main-UI
/// transition.  The main-UI view layer persists MacAddress into the app's
/// <c>DeviceConfigEntity</c>; the validation pipeline may carry the same value
/// forward inside its cached <see cref="IOipDeviceClient.LastIdentity"/> rather
/// than re-querying the device on every fault.
///
/// <para>The model name and firmware version surfaced by the gate's device
/// tile come from a separate device call
/// (<see cref="IOipDeviceClient.GetDeviceModelNameAsync"/> -> /model_name.cgi)
/// — the X1-A25B's per-device firmware does not expose those fields on the
/// system info endpoints.</para>
/// </summary>
public sealed record DeviceIdentity
{
    /// <summary>The device MAC address parsed from the delimited response body.</summary>
    public string MacAddress { get; init; } = string.Empty;

    /// <summary>The raw response body of the identity GET, preserved verbatim for diagnostics.</summary>
    public string RawResponseBody { get; init; } = string.Empty;
}

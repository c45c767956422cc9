namespace BrileRa.Device.Models;

/// <summary>
/// Truthful record of a config-import attempt.  There is no
/// <c>VerificationResult</c> sibling on purpose: the OIP execute endpoint
/// returns no verifiable body and node-only fields are silently ignored
/// (<c>_knowledge/device_http_contract.md</c>), so a read-back "verification"
/// is impossible by hardware evidence — not an oversight.
/// </summary>
public sealed class ImportResult
{
    /// <summary><c>true</c> when the HTTP call returned a 2xx status.</summary>
    public bool IsSuccess => HttpStatusCode is >= 200 and < 300;

    /// <summary>The device's HTTP response code (0 when the transport failed).</summary>
    public int HttpStatusCode { get; init; }

    /// <summary>The device's response body verbatim (empty on most firmware builds, including X1-A25B).</summary>
    public string RawResponseBody { get; init; } = string.Empty;
}

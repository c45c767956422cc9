namespace BrileRa.Device.Models;

/// <summary>
/// Result of an RTSP Source 1 configuration write. Same HTTP-status-only contract as
/// ImportResult / DanteModeResult — device-side state persistence is NOT verified on apply.cgi.
/// </summary>
public partial class RtspSourceResult
{
    /// <summary>
    /// Returned only after rtsp.cgi and then apply.cgi succeeded, counting the tolerated
    /// nothing-pending 400.
    /// </summary>
    public int ApplyHttpStatusCode { get; set; }
    public string? ApplyRawResponseBody { get; set; }
}

/// <summary>
/// Result of an NDI Source 1 configuration write. Same pattern as RtspSourceResult.
/// </summary>
public partial class NdiSourceResult
{
    /// <summary>
    /// Same rule, for ndi.cgi followed by apply.cgi.
    /// </summary>
    public int ApplyHttpStatusCode { get; set; }
    public string? ApplyRawResponseBody { get; set; }
}

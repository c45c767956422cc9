namespace BrileRa.Device.Models;

/// <summary>
/// Result of a GET to the device's SOURCE1 status endpoint (which carries
/// <c>input_settings_info</c> in the shared firmware).  Gate-usability
/// fields -- <see cref="DantePresent"/>, <see cref="NdiGroups"/>,
/// <see cref="StreamConnected"/> -- come straight off the wire.
/// </summary>
public sealed record Source1Status
{
    /// <summary>Active input source kind.</summary>
    public Source1Kind ActiveSource { get; init; }

    /// <summary>NDI source name as configured on the device.</summary>
    public string NdiDevName { get; init; } = string.Empty;

    /// <summary>NDI channel (e.g. "Program") as configured on the device.</summary>
    public string NdiChName { get; init; } = string.Empty;

    /// <summary>NDI groups list as typed; empty when none are configured.</summary>
    public string NdiGroups { get; init; } = string.Empty;

    /// <summary>NDI Discovery Server enable flag.</summary>
    public bool NdiDsEnabled { get; init; }

    /// <summary>NDI DS ip4:port as typed; empty when DS disabled or unset.</summary>
    public string NdiDsIp { get; init; } = string.Empty;

    /// <summary>NDI stream late flag (as typed; "0"/"1").</summary>
    public string NdiLate { get; init; } = string.Empty;

    /// <summary>RTSP URL as configured on the device.</summary>
    public string RtspAddr { get; init; } = string.Empty;

    /// <summary>RTSP port (device returns as number; 0 ambiguous).</summary>
    public int RtspPort { get; init; }

    /// <summary>RTSP session type (e.g. "hevc").</summary>
    public string RtspSession { get; init; } = string.Empty;

    /// <summary>RTSP auth enabled flag.</summary>
    public bool RtspAuthEnabled { get; init; }

    /// <summary>RTSP username.</summary>
    public string RtspUname { get; init; } = string.Empty;

    /// <summary>RTSP password.</summary>
    public string RtspPword { get; init; } = string.Empty;

    /// <summary>RTSP transport protocol ("auto"/"tcp"/etc. as typed).</summary>
    public string RtspProto { get; init; } = string.Empty;

    /// <summary>RTSP late flag (as typed; "0"/"1").</summary>
    public string RtspLate { get; init; } = string.Empty;

    /// <summary>
    /// True when the device's <c>stream_info</c> response node is present.
    /// </summary>
    public bool StreamInfoPresent { get; init; }

    /// <summary>Active stream connection state from <c>stream_info.connected</c>; false when the node is absent.</summary>
    public bool StreamConnected { get; init; }

    /// <summary>Stream type from <c>stream_info.stream_type</c>; empty when the node is absent.</summary>
    public string StreamType { get; init; } = string.Empty;

    /// <summary>Source server address from <c>stream_info.src_server_ip</c>; empty when absent.</summary>
    public string SrcServerIp { get; init; } = string.Empty;

    /// <summary>Video resolution from <c>stream_info.resolution</c>; empty when absent.</summary>
    public string StreamResolution { get; init; } = string.Empty;

    /// <summary>
    /// Stream format from <c>stream_info.stream_format</c> (e.g.
    /// "rtsp_hevc"); empty when the node is absent.
    /// </summary>
    public string StreamFormat { get; init; } = string.Empty;

    /// <summary>
    /// True when the device reports an active DANTE mode.
    /// </summary>
    public bool DantePresent { get; init; }

    /// <summary>The device's raw response body verbatim, kept for diagnostics.</summary>
    public string RawResponseBody { get; init; } = string.Empty;
}

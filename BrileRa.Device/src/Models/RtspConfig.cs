namespace BrileRa.Device.Models;

/// <summary>
/// Operator-facing RTSP input configuration.  The run-config JSON's
/// <c>input_settings_info</c> node nests this to the hardware.  Field set per
/// the X1-A25B JSON key contract (<c>_knowledge/config_json_contract.md</c>).
/// </summary>
public sealed record RtspConfig
{
    /// <summary>RTSP stream URL (e.g. <c>rtsp://host/path</c>).</summary>
    public required string RtspAddr { get; init; }

    /// <summary>RTSP stream port (default 8554).</summary>
    public int RtspPort { get; init; } = 8554;

    /// <summary>RTSP session name (default "hevc").</summary>
    public string? RtspSession { get; init; } = "hevc";

    /// <summary>Whether the RTSP source requires authentication (default true).</summary>
    public bool AuthEnabled { get; init; } = true;

    /// <summary>RTSP auth username; empty by default.</summary>
    public string? RtspUname { get; init; } = string.Empty;

    /// <summary>RTSP auth password; empty by default.</summary>
    public string? RtspPword { get; init; } = string.Empty;
}

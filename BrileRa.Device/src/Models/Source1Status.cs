namespace BrileRa.Device.Models;

/// <summary>
/// The kind of input feeding Source 1 on the device.
/// </summary>
public enum Source1Kind
{
    /// <summary>No input currently assigned.</summary>
    None,

    /// <summary>Dante audio.</summary>
    Dante,

    /// <summary>RTSP stream.</summary>
    Rtsp,

    /// <summary>NDI source.</summary>
    Ndi
}

/// <summary>
/// Source 1 status as reported by <c>/cgi/inquiry.cgi</c>.
///
/// Values come from the device's top-level globals (e.g. <c>DanteOnOff</c>, <c>NdiOnOff</c>).
///
/// <para>
/// Limitation: <c>ActiveSource</c> is derived from the mutex toggles that are visible in the response
/// (<c>DanteOnOff</c>/<c>RtspOnOff</c>/<c>NdiOnOff</c>), which won't surface an incoming RTSP or
/// NDI stream that the device hasn't actually been told to use.
/// </para>
/// </summary>
public class Source1Status
{
    /// <summary>
    /// Derived: the input that's currently toggled <c>on</c> in the device state. Returns
    /// <see cref="Source1Kind.None"/> when no input toggle is set.
    /// </summary>
    public Source1Kind ActiveSource { get; set; }

    // ── NDI ─────────────────────────────────────────────────────────────

    public string? NdiDevName { get; set; }
    /// <summary>
    /// The parser fills string fields with "" when a global is missing. Null appears only on
    /// instances not built by it.
    /// </summary>
    public string? NdiChName { get; set; }

    /// <summary>Response-side name is <c>NdiGroups</c>; captured config POST names this <c>NdiGrpName</c>.</summary>
    public string? NdiGroups { get; set; }

    /// <summary>
    /// True only when NdiDsOnOff is "on", in any letter case.
    /// </summary>
    public bool NdiDsEnabled { get; set; }
    public string? NdiDsIp { get; set; }
    public string? NdiLate { get; set; }

    // ── RTSP ────────────────────────────────────────────────────────────

    public string? RtspAddr { get; set; }
    /// <summary>
    /// Zero when the port was missing or not an integer.
    /// </summary>
    public int RtspPort { get; set; }
    public string? RtspSession { get; set; }
    /// <summary>
    /// Same rule as NdiDsEnabled, read from RtspAuthOnOff.
    /// </summary>
    public bool RtspAuthEnabled { get; set; }
    public string? RtspUname { get; set; }
    /// <summary>
    /// Holds the value exactly as the device reported it. The same text also appears in
    /// RawResponseBody.
    /// </summary>
    public string? RtspPword { get; set; }

    /// <summary>Response-side name is <c>RtspProto</c> (NOT <c>RtspProtocol</c>).</summary>
    public string? RtspProto { get; set; }

    public string? RtspLate { get; set; }

    // ── VDO_Stream_Info (only populated for mpeg2ts/webrtc inputs) ──────

    /// <summary>
    /// True when the device emitted the VDO_Stream_Info section at all — distinguishes
    /// <c>StreamConnected</c>/<c>StreamType</c> being absent from being genuinely
    /// <c>false</c>/<c>""</c>.
    /// </summary>
    public bool StreamInfoPresent { get; set; }

    /// <summary>
    /// True only for the exact value "1". A missing value also gives false, which StreamInfoPresent
    /// tells apart.
    /// </summary>
    public bool StreamConnected { get; set; }
    public string? StreamType { get; set; }
    /// <summary>
    /// Address of the sending side, not of this device.
    /// </summary>
    public string? SrcServerIp { get; set; }
    public string? StreamResolution { get; set; }
    public string? StreamFormat { get; set; }

    // ── Capability probes ───────────────────────────────────────────────

    /// <summary>
    /// True when the <c>DanteOnOff</c> global is present. When False, Dante Mode is not available
    /// on this device.
    /// </summary>
    public bool DantePresent { get; set; }

    /// <summary>Raw response body from the device, used by the unit tests as ground truth and dumped
    /// to the log on verify failure for field triage parity with the other read result types.</summary>
    public string? RawResponseBody { get; set; }
}

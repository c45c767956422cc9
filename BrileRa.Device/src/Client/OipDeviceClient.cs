using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using BrileRa.Device.Abstractions;
using BrileRa.Device.Authentication;
using BrileRa.Device.Exceptions;
using BrileRa.Device.Models;
using Microsoft.Extensions.Logging;

namespace BrileRa.Device.Client;

/// <summary>
/// Low-level HTTP/CGI client for an OIP-protocol device endpoint.
/// </summary>
public sealed class OipDeviceClient : IOipDeviceClient
{
    // The plain `var MacAddress = "..."` declaration in the inquiry.cgi response.
    private static readonly Regex _macAddressPattern = new(@"var\s+MacAddress\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Generic `var Name = "Value"` pairs. Used by the inquiry.cgi parsers for sections where
    // DanteOnOff, RtspOnOff, VdoStreamConnect, etc. are all top-level globals (no `var Set.`
    // prefix), so a full-body pass surfaces them without ambiguity.
    private static readonly Regex _varDeclarationPattern = new(@"var\s+(\w+)\s*=\s*""([^""]*)""", RegexOptions.Compiled);

    private readonly HttpClient _httpClient;
    private readonly ILogger<OipDeviceClient> _logger;
    private readonly string _deviceIp;
    private bool _disposed;

    /// <summary>
    /// Shared by the identity and USB reads, so both parse the same main+mpeg2ts body. Changing it
    /// changes what both parsers can see.
    /// </summary>
    private const string MainInquiryEndpoint = "/cgi/inquiry.cgi?inqjs=main&inqjs=mpeg2ts";

    /// <summary>
    /// Builds the auth handler from the credential first. An IP that can't form an http URI throws
    /// UriFormatException here, before any request is sent.
    /// </summary>
    public OipDeviceClient(string deviceIp, OipCredential credential, ILogger<OipDeviceClient> logger)
        : this(deviceIp, CreateHandler(deviceIp, credential), logger)
    {
    }

    internal OipDeviceClient(string deviceIp, HttpMessageHandler handler, ILogger<OipDeviceClient> logger)
    {
        _deviceIp = deviceIp;
        _logger = logger;
        // Each request gets thirty seconds. When that elapses, HttpClient raises a
        // TaskCanceledException that SendCgiAsync reports as a timeout.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri("http://" + deviceIp),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    private static HttpClientHandler CreateHandler(string deviceIp, OipCredential credential)
    {
        var baseUri = new Uri("http://" + deviceIp);
        // Both schemes are registered for the same prefix so the handler can answer whichever
        // challenge the device sends. Requests outside this URI get no credential.
        var cache = new CredentialCache
        {
            { baseUri, "Basic",  new NetworkCredential(credential.Username, credential.Password) },
            { baseUri, "Digest", new NetworkCredential(credential.Username, credential.Password) },
        };
        return new HttpClientHandler
        {
            Credentials = cache,
            // Basic mode skips the 401 challenge round-trip by sending the credential on the first request.
            // Digest mode lets .NET's HttpClient negotiate normally (first request gets 401, then retries).
            PreAuthenticate = credential.Mode == AuthMode.Basic
        };
    }

    /// <summary>
    /// Runs a CGI request, translating transport exceptions into <see cref="OipDeviceException"/> with
    /// device-IP context and raising <see cref="OipAuthenticationException"/> for 401 responses. This
    /// gives operators an actionable log message instead of a bare cancellation stack trace.
    /// </summary>
    private async Task<HttpResponseMessage> SendCgiAsync(Func<CancellationToken, Task<HttpResponseMessage>> operation, string label, CancellationToken ct)
    {
        HttpResponseMessage response;
        // The filter below lets a cancellation the caller requested propagate unchanged. Only a
        // cancellation the caller didn't ask for is reported as a timeout.
        try
        {
            response = await operation(ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Timeout (not user cancellation) — typically HttpClient.Timeout elapsing with no reply.
            _logger.LogError(ex, "Request to {DeviceIp} timed out ({Label})", _deviceIp, label);
            throw new OipDeviceException($"Request to device {_deviceIp} timed out.", innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            // Covers refused connections, DNS failures and TLS handshake failures.
            _logger.LogError(ex, "Network error communicating with {DeviceIp} ({Label})", _deviceIp, label);
            throw new OipDeviceException($"Network error communicating with {_deviceIp}.", innerException: ex);
        }

        // This is checked before IsSuccessStatusCode, since 401 is also non-success and would
        // otherwise become a generic OipDeviceException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Auth failure is operationally distinct from a generic device error — callers can surface a
            // "check credentials" message instead of a generic "device error" one. Raised from here (not
            // the per-method callers) so every CGI code path gets a consistent signal.
            _logger.LogError("Authentication failed for {DeviceIp}", _deviceIp);
            throw new OipAuthenticationException(_deviceIp);
        }

        if (!response.IsSuccessStatusCode)
        {
            // The error body is attached to the exception and the log. An empty body comes through
            // as an empty string.
            var body = await response.Content.ReadAsStringAsync(ct);
            _logger.LogError("Device {DeviceIp} returned HTTP {StatusCode} ({Label}): {Body}", _deviceIp, (int)response.StatusCode, label, body);
            throw new OipDeviceException($"Device returned error status {(int)response.StatusCode} from {label}.", (int)response.StatusCode, body);
        }

        return response;
    }

    public async Task<ImportResult> ImportConfigurationAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // File.OpenRead throws before any request if the path is missing or unreadable. The file
        // is closed whether the upload returns or throws.
        await using var stream = File.OpenRead(filePath);
        return await ImportConfigurationAsync(stream, Path.GetFileName(filePath), cancellationToken);
    }

    public async Task<ImportResult> ImportConfigurationAsync(Stream configStream, string fileName, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Importing configuration to {DeviceIp} with file {FileName}", _deviceIp, fileName);

        // The device expects the configuration file in a multipart form field named `file`.
        using var content = new MultipartFormDataContent();
        // StreamContent reads configStream from its current position. Disposing content at the end
        // of this method also disposes configStream, so the caller can't reuse it afterwards.
        var fileContent = new StreamContent(configStream);
        content.Add(fileContent, "file", fileName);

        // Import is a single POST with no apply.cgi step, so success only means the device
        // answered 2xx.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/cgi/configfile.cgi?BackupConfiguration=Import")
        {
            Content = content
        };

        // An HttpRequestMessage can be sent only once, so this exact request can't be resent.
        HttpResponseMessage response = await SendCgiAsync(ct => _httpClient.SendAsync(request, ct), "configfile.cgi", cancellationToken);

        // The device's raw response body is returned to the caller as-is for verification.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        _logger.LogInformation("Import succeeded for {DeviceIp}, HTTP {StatusCode}", _deviceIp, (int)response.StatusCode);

        return new ImportResult
        {
            HttpStatusCode = (int)response.StatusCode,
            RawResponseBody = body
        };
    }

    public async Task<DanteModeResult> SetDanteModeAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var value = enabled ? "on" : "off";
        _logger.LogInformation("Setting Dante Mode {Value} on {DeviceIp}", value, _deviceIp);

        // Two-step per the captured live UI traffic: POST /cgi/dante.cgi?cDanteOnOff=<on|off>, followed
        // by an explicit POST to apply.cgi. Sending only step 1 leaves the change in a pending state
        // that isn't committed to running-config, so we follow through with step 2.
        await PostDanteCgiAsync(value, cancellationToken);
        // This runs only if dante.cgi returned 2xx. A failed write throws first, so apply is never
        // sent after it.
        await PostApplyCgiAsync(cancellationToken);

        _logger.LogInformation("SetDanteMode({Value}) succeeded for {DeviceIp}", value, _deviceIp);
        return new DanteModeResult();
    }

    public async Task<DeviceIdentity> GetDeviceIdentityAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Querying device identity from {DeviceIp}", _deviceIp);

        HttpResponseMessage response = await SendCgiAsync(
            ct => _httpClient.GetAsync(MainInquiryEndpoint, ct),
            "inquiry.cgi",
            cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // An empty MacAddress value never matches the pattern, and one without exactly 12 hex
        // digits normalizes to null. Both cases raise an error that carries the raw body.
        var mac = NormalizeMacAddress(ParseMacAddress(body));
        if (mac == null)
        {
            _logger.LogError("Device {DeviceIp} inquiry.cgi response did not include MacAddress: {Body}", _deviceIp, body);
            throw new OipDeviceException(
                $"Device {_deviceIp} inquiry.cgi response did not include MacAddress.",
                (int)response.StatusCode,
                body);
        }

        return new DeviceIdentity
        {
            MacAddress = mac,
            RawResponseBody = body
        };
    }

    public async Task<Source1Status> GetSource1StatusAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Querying Source 1 status from {DeviceIp}", _deviceIp);

        // The multi-bundle query mirrors the device web UI's pattern (source/video/ndi/rtsp/rtmp/dante/
        // about/layout/system). Passing all of them keeps the response shape consistent with the capture
        // that defined our parser and gets everything from this single endpoint.
        const string endpoint = "/cgi/inquiry.cgi?inqjs=source&inqjs=video&inqjs=ndi&inqjs=rtsp&inqjs=rtmp&inqjs=dante&inqjs=about&inqjs=layout&inqjs=system";

        HttpResponseMessage response = await SendCgiAsync(
            ct => _httpClient.GetAsync(endpoint, ct),
            "inquiry.cgi",
            cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        return ParseSource1Status(body);
    }

    /// <summary>
    /// Extracts Source-1-relevant globals from an inquiry.cgi response body using the generic `var X = "Y"`
    /// pattern. Only the top-level `var X = "Y"` declarations (Source 1 toggle globals and the
    /// VDO_Stream_Info section) are read; `var Set.X = "Y"` form bindings are not matched.
    ///
    /// Exposed as internal so we can drive it against captured-live fixtures in unit tests without
    /// needing an HTTP layer or an actual device.
    /// </summary>
    internal static Source1Status ParseSource1Status(string body)
    {
        // Keys are case-sensitive and the last declaration of a name wins, so a later section can
        // override an earlier one with the same name.
        var vars = ParseVarMap(body);

        // Toggle globals: "on" / anything else (off, missing)
        bool IsOn(string key) => vars.TryGetValue(key, out var v) && string.Equals(v, "on", StringComparison.OrdinalIgnoreCase);
        // Missing keys read as empty strings, never null. IsOn ignores letter case, so "ON"
        // counts. Checking Dante, then RTSP, then NDI gives that precedence if more than one
        // toggle were on.
        string Get(string key) => vars.TryGetValue(key, out var v) ? v : "";

        // Determine ActiveSource from the mutex toggles. The device enforces that at most one is on
        // (Dante/RTSP/NDI each unlock/lock each other's UI controls).
        var active = IsOn("DanteOnOff") ? Source1Kind.Dante
                    : IsOn("RtspOnOff")  ? Source1Kind.Rtsp
                    : IsOn("NdiOnOff")   ? Source1Kind.Ndi
                    : Source1Kind.None;

        // A missing or non-numeric port leaves rtspPort at 0 rather than throwing. For example,
        // both "" and "554a" give 0.
        int.TryParse(Get("RtspPort"), out var rtspPort);

        return new Source1Status
        {
            ActiveSource = active,

            // NDI — top-level globals are authoritative for the current enabled/disabled state.
            NdiDevName = Get("NdiDevName"),
            NdiChName = Get("NdiChName"),
            NdiGroups = Get("NdiGroups"),          // Response-side name; captured config calls this NdiGrpName
            NdiDsEnabled = IsOn("NdiDsOnOff"),
            NdiDsIp = Get("NdiDsIp"),
            NdiLate = Get("NdiLate"),

            // RTSP — top-level globals. Note "RtspProto" not "RtspProtocol"; connection state must be
            // inferred from VdoStreamConnect or the ActiveSource toggle.
            RtspAddr = Get("RtspAddr"),
            RtspPort = rtspPort,
            RtspSession = Get("RtspSession"),
            RtspAuthEnabled = IsOn("RtspAuthOnOff"),
            RtspUname = Get("RtspUname"),
            RtspPword = Get("RtspPword"),
            RtspProto = Get("RtspProto"),
            RtspLate = Get("RtspLate"),

            // Connection state — VDO_Stream_Info section. SrcServerIpAddr is the TX side (off-device).
            // These are populated for mpeg2ts/webrtc inputs; NDI sources leave VdoStrmType empty and
            // VdoStreamConnect at "0", so these fields don't reflect NDI state.
            StreamInfoPresent = vars.ContainsKey("VdoStreamConnect"),
            StreamConnected = Get("VdoStreamConnect") == "1",
            StreamType = Get("VdoStrmType"),
            SrcServerIp = Get("SrcServerIpAddr"),
            StreamResolution = Get("VdoStreamReso"),
            StreamFormat = Get("VdoStreamFormat"),

            // Capability probes — globals that aren't Source-1-scoped but tell us whether certain
            // accessors are reachable on this device at all.
            DantePresent = vars.ContainsKey("DanteOnOff"),

            RawResponseBody = body
        };
    }

    public async Task<UsbStatus> GetUsbStatusAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Querying USB status from {DeviceIp}", _deviceIp);

        // inqjs=main returns the device's globals plus the form state for VdoUsbExt* and UVCCam*;
        // mpeg2ts adds the streaming-related globals.
        HttpResponseMessage response = await SendCgiAsync(
            ct => _httpClient.GetAsync(MainInquiryEndpoint, ct),
            "inquiry.cgi",
            cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        return ParseUsbStatus(body);
    }

    /// <summary>
    /// Extracts USB-relevant state from an inquiry.cgi response body using the same generic
    /// `var X = "Y"` pattern as the Source 1 parser. Missing globals yield empty strings or zero.
    ///
    /// Exposed as internal so we can drive it against captured-live fixtures in unit tests without
    /// needing an HTTP layer or an actual device.
    /// </summary>
    internal static UsbStatus ParseUsbStatus(string body)
    {
        var vars = ParseVarMap(body);

        string Get(string key) => vars.TryGetValue(key, out var v) ? v : "";
        // GetInt yields 0 for absent or non-numeric values. A UacAudioSource of 0 therefore means
        // unreported rather than one of 1 to 3.
        int GetInt(string key) => int.TryParse(Get(key), out var n) ? n : 0;

        // The extender and licence flags match exactly "1". Any other value, including "on" or a
        // missing global, reads as false.
        return new UsbStatus
        {
            IsUsbExtenderEnabled = Get("VdoUsbExtCamCtrl") == "1",
            ConnectedUacSourceCount = GetInt("VdoUsbExtUACSrcCnt"),
            ConnectedRxIp = Get("UsbExtRequestIp"),
            HdmiOutputResolution = Get("HDMIOutRes"),
            SourceLayoutMode = Get("SrcLayoutMode"),

            // UVCCamOnOff is reported as an "on"/"off" string, unlike the "1"/"0" extender flag.
            IsVirtualUsbEnabled = string.Equals(Get("UVCCamOnOff"), "on", StringComparison.OrdinalIgnoreCase),
            UacAudioSource = GetInt("UVCCamAudioSrc"),

            IsDanteLicensed = Get("DevDanteLicensed") == "1",

            RawResponseBody = body
        };
    }

    public async Task<UsbExtenderResult> SetUsbExtenderEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Single-field write to video.cgi: `1` (on) and `0` (off).
        var value = enabled ? "1" : "0";
        _logger.LogInformation("Setting USB Extender enabled={Value} on {DeviceIp}", value, _deviceIp);

        // No apply.cgi follows video.cgi writes, so this single 2xx is the whole success signal.
        await PostVideoCgiAsync($"VdoUsbExtCamCtrl={value}", cancellationToken);

        _logger.LogInformation("SetUsbExtenderEnabled({Value}) succeeded for {DeviceIp}", value, _deviceIp);
        return new UsbExtenderResult();
    }

    public async Task<UsbExtenderResult> ConnectUsbExtenderAsync(string txIp, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Connecting USB Extender to TX {TxIp} on {DeviceIp}", txIp, _deviceIp);

        // The device's UI exposes "Request IP" as an explicit action; the underlying write sets
        // VdoUsbExtCamIP to the transmitter's address.
        await PostVideoCgiAsync($"VdoUsbExtCamIP={txIp}", cancellationToken);

        _logger.LogInformation("ConnectUsbExtender succeeded for {DeviceIp}", _deviceIp);
        return new UsbExtenderResult();
    }

    public async Task<UsbExtenderResult> DisconnectUsbExtenderAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Disconnecting USB Extender on {DeviceIp}", _deviceIp);

        // Disconnect = turn the extender controller off; the saved request IP is left untouched.
        await PostVideoCgiAsync("VdoUsbExtCamCtrl=0", cancellationToken);

        _logger.LogInformation("DisconnectUsbExtender succeeded for {DeviceIp}", _deviceIp);
        return new UsbExtenderResult();
    }

    public async Task<VirtualUsbResult> SetVirtualUsbEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var value = enabled ? "on" : "off";
        _logger.LogInformation("Setting Virtual USB enabled={Value} on {DeviceIp}", value, _deviceIp);

        await PostVideoCgiAsync($"UVCCamOnOff={value}", cancellationToken);

        _logger.LogInformation("SetVirtualUsbEnabled({Value}) succeeded for {DeviceIp}", value, _deviceIp);
        return new VirtualUsbResult();
    }

    public async Task<VirtualUsbResult> SetUacAudioSourceAsync(int source, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Setting UAC audio source={Source} on {DeviceIp}", source, _deviceIp);

        // Radio buttons in the device's UI: 1=SDI (2 ch) / 2=USB (4 ch) / 3=HDMI (2 ch).
        await PostVideoCgiAsync($"UVCCamAudioSrc={source}", cancellationToken);

        _logger.LogInformation("SetUacAudioSource({Source}) succeeded for {DeviceIp}", source, _deviceIp);
        return new VirtualUsbResult();
    }

    private async Task PostVideoCgiAsync(string queryParam, CancellationToken cancellationToken)
    {
        var endpoint = "/cgi/video.cgi?" + queryParam;
        // content: null sends a POST with no body; every setting travels in the query string.
        await SendCgiAsync(ct => _httpClient.PostAsync(endpoint, content: null, ct), "video.cgi", cancellationToken);
    }

    private async Task PostDanteCgiAsync(string value, CancellationToken cancellationToken)
    {
        var endpoint = "/cgi/dante.cgi?cDanteOnOff=" + value;
        await SendCgiAsync(ct => _httpClient.PostAsync(endpoint, content: null, ct), "dante.cgi", cancellationToken);
    }

    private async Task PostApplyCgiAsync(CancellationToken cancellationToken)
    {
        // This isn't routed through SendCgiAsync because a 400 here can mean success. The body
        // must be inspected before the generic error path throws.
        HttpResponseMessage response;
        try
        {
            // The caller's token goes straight to PostAsync. As in SendCgiAsync, only a
            // cancellation the caller didn't request is reported as a timeout.
            response = await _httpClient.PostAsync("/cgi/apply.cgi?apply=apply", content: null, cancellationToken);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeout — same handling as SendCgiAsync since apply is a CGI round-trip like any other.
            _logger.LogError(ex, "Request to {DeviceIp} timed out (apply.cgi)", _deviceIp);
            throw new OipDeviceException($"Request to device {_deviceIp} timed out.", innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error communicating with {DeviceIp} (apply.cgi)", _deviceIp);
            throw new OipDeviceException($"Network error communicating with {_deviceIp}.", innerException: ex);
        }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogError("Authentication failed for {DeviceIp}", _deviceIp);
            throw new OipAuthenticationException(_deviceIp);
        }

        if (!response.IsSuccessStatusCode)
        {
            var bodyOnError = await response.Content.ReadAsStringAsync(cancellationToken);

            // The device responds 400 to an apply.cgi POST whenever nothing's pending, with a body
            // carrying {"STATUS":"NG","ERRCODE":"2"}. Treat that specific shape as success.
            if (response.StatusCode == HttpStatusCode.BadRequest
                && bodyOnError.Contains("{\"STATUS\":\"NG\",") && bodyOnError.Contains("\"ERRCODE\":\"2\"}"))
            {
                // Reached only for a 400 whose body opens the object with STATUS and closes it
                // with ERRCODE, with no spaces around colons or commas. Any other layout falls
                // through and is thrown below.
                return;
            }

            _logger.LogError("Device {DeviceIp} returned HTTP {StatusCode} from apply.cgi: {Body}", _deviceIp, (int)response.StatusCode, bodyOnError);
            throw new OipDeviceException($"Device returned error status {(int)response.StatusCode} from apply.cgi.", (int)response.StatusCode, bodyOnError);
        }
    }

    /// <summary>
    /// Pulls MacAddress out of the inquiry.cgi response body from its plain
    /// <c>var MacAddress = "..."</c> declaration. Returns null when it isn't present.
    /// </summary>
    private static string? ParseMacAddress(string body)
    {
        // This match ignores case, unlike the var map, and takes the first declaration, whereas
        // ParseVarMap keeps the last.
        var match = _macAddressPattern.Match(body);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Walks an inquiry.cgi response body and returns a dictionary of every top-level
    /// <c>var X = "Y"</c> declaration it contains. When a key is declared multiple times, the LAST
    /// occurrence wins.
    /// Exposed as <c>internal</c> so the unit tests can drive it directly with fixture strings.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ParseVarMap(string body)
    {
        // Keys use ordinal comparison, so "danteonoff" and "DanteOnOff" are separate entries.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // \w stops at the dot, so var Set.X = "Y" never matches. A value must sit in double quotes
        // and ends at the next double quote.
        foreach (Match m in _varDeclarationPattern.Matches(body))
        {
            // Indexer assignment rather than Add, so a repeated name overwrites the earlier value
            // instead of throwing.
            dict[m.Groups[1].Value] = m.Groups[2].Value;
        }
        return dict;
    }

    /// <summary>
    /// The device may return MAC addresses in mixed case without separators. Our convention is
    /// lowercase-with-colons (<c>aa:bb:cc:dd:ee:ff</c>). Strip everything that isn't a hex digit,
    /// reformat lowercase, with colon separators. Returns null if the input isn't exactly 12 hex chars.
    /// </summary>
    internal static string? NormalizeMacAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Every non-hex character is dropped, so separators of any kind vanish:
        // "00-1A-2B-3C-4D-5E" becomes "001A2B3C4D5E".
        var hex = Regex.Replace(value.Trim(), @"[^0-9a-fA-F]", "");
        if (hex.Length != 12) return null;
        // Pairs are taken at offsets 0, 2, 4, 6, 8 and 10 and lowercased, so "001A2B3C4D5E" gives
        // "00:1a:2b:3c:4d:5e".
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2).ToLowerInvariant()));
    }

    public async Task<RtspSourceResult> SetRtspSourceAsync(RtspConfig config, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Setting RTSP Source addr={Addr} on {DeviceIp}", config.RtspAddr, _deviceIp);

        // Step 1: POST /cgi/rtsp.cgi with config + RtspOnOff=on (the mutex flip to RTSP).
        // Step 2: POST /cgi/apply.cgi to commit.
        await PostRtspCgiAsync(config, cancellationToken);
        // Same ordering as the Dante path: apply is sent only after rtsp.cgi returned 2xx.
        await PostApplyCgiAsync(cancellationToken);

        _logger.LogInformation("SetRtspSource succeeded for {DeviceIp}", _deviceIp);
        return new RtspSourceResult();
    }

    public async Task<NdiSourceResult> SetNdiSourceAsync(NdiConfig config, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Setting NDI Source dev={Dev} on {DeviceIp}", config.NdiDevName, _deviceIp);

        await PostNdiCgiAsync(config, cancellationToken);
        await PostApplyCgiAsync(cancellationToken);

        _logger.LogInformation("SetNdiSource succeeded for {DeviceIp}", _deviceIp);
        return new NdiSourceResult();
    }

    /// <summary>
    /// Uri.EscapeDataString throws ArgumentNullException on null. RtspUname, RtspPword, RtspSession
    /// and RtspAddr must therefore be non-null, even when auth is off.
    /// </summary>
    private async Task PostRtspCgiAsync(RtspConfig cfg, CancellationToken cancellationToken)
    {
        // Captured live request matches this shape (RtspUname/RtspPword are sent even when empty
        // for auth-disabled configs). RtspOnOff=on flips the mutex.
        var endpoint = "/cgi/rtsp.cgi?"
            + "RtspOnOff=on"
            + "&RtspAuthOnOff=" + (cfg.AuthEnabled ? "on" : "off")
            + "&RtspUname=" + Uri.EscapeDataString(cfg.RtspUname)
            + "&RtspPword=" + Uri.EscapeDataString(cfg.RtspPword)
            + $"&RtspPort={cfg.RtspPort}"
            + "&RtspSession=" + Uri.EscapeDataString(cfg.RtspSession)
            + "&RtspAddr=" + Uri.EscapeDataString(cfg.RtspAddr);

        await SendCgiAsync(ct => _httpClient.PostAsync(endpoint, content: null, ct), "rtsp.cgi", cancellationToken);
    }

    /// <summary>
    /// Escaping happens before the comma is restored, so "Cam 1,Main" becomes "Cam%201,Main". A
    /// literal "%2C" in the name is escaped to "%252C" first, so the Replace leaves it alone.
    /// NdiDevName and NdiChName must be non-null.
    /// </summary>
    private async Task PostNdiCgiAsync(NdiConfig cfg, CancellationToken cancellationToken)
    {
        // NDI-specific request mirrors the live capture: NdiOnOff=on flips the mutex AND activates
        // the source; NdiGrpName is omitted when null.
        // NdiChName's comma is literal in the wire format (not %2C-encoded) per the captured request.
        var endpoint = "/cgi/ndi.cgi?"
            + "NdiOnOff=on"
            + "&NdiDevName=" + Uri.EscapeDataString(cfg.NdiDevName)
            + "&NdiChName=" + Uri.EscapeDataString(cfg.NdiChName).Replace("%2C", ",")
            + "&NdiDsOnOff=" + (cfg.NdiDsEnabled ? "on" : "off");

        // Null omits the field, but an empty string still sends an empty NdiGrpName=.
        if (cfg.NdiGrpName != null)
            endpoint += "&NdiGrpName=" + Uri.EscapeDataString(cfg.NdiGrpName);

        await SendCgiAsync(ct => _httpClient.PostAsync(endpoint, content: null, ct), "ndi.cgi", cancellationToken);
    }

    /// <summary>
    /// Repeat calls are no-ops. Any request after this fails, because the HttpClient and its
    /// handler are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _httpClient.Dispose();
        _disposed = true;
    }
}

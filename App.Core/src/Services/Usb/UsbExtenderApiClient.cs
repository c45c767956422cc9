/*
 * Talks to USB extender transmitter and receiver units over plain HTTP. Control methods POST
 * query-string commands to the device's video.cgi. State methods GET inquiry.cgi and pull quoted
 * script variables out of the reply with the static regexes. Every request gets its own linked
 * token that cancels after five seconds and logs one telemetry entry tagged with an
 * eight-character correlation id. Any thrown exception becomes a false or offline result instead
 * of being rethrown, and GetTxStateAsync and GetRxStateAsync hand the body to ParseTxState and
 * ParseRxState.
 */
using System.Net;
using System.Text.RegularExpressions;
using App.Core.Models;
using App.Core.Services.Logging;

namespace App.Core.Services.Usb;

public class UsbExtenderApiClient : IUsbExtenderApiClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Per-request limit applied through a linked token in each call; it is independent of the
    /// HttpClient's own Timeout, and whichever expires first cancels the request.
    /// </summary>
    private readonly TimeSpan _requestTimeout = TimeSpan.FromSeconds(5);

    // Regex patterns for parsing USB extender state from inquiry.cgi
    private static readonly Regex UsbExtenderStatePattern = new(@"var\s+VdoUsbExtCamCtrl\s*=\s*""([^""]*)""", RegexOptions.Compiled);
    /// <summary>
    /// Each variable pattern captures the text between the double quotes, which may be empty but
    /// cannot contain a quote; Match returns only the first occurrence in the page.
    /// </summary>
    private static readonly Regex ConnectedRxPattern = new(@"var\s+UsbExtRequestIp\s*=\s*""([^""]*)""", RegexOptions.Compiled);
    private static readonly Regex HdmiOutResPattern = new(@"var\s+HDMIOutRes\s*=\s*""([^""]*)""", RegexOptions.Compiled);
    private static readonly Regex UvcCamOnOffPattern = new(@"var\s+UVCCamOnOff\s*=\s*""([^""]*)""", RegexOptions.Compiled);
    /// <summary>
    /// Not anchored, so it finds a 4K progressive mode at 60, 59.94 or 50 anywhere in the value,
    /// e.g. "3840x2160p60" or "3840X2160P 50" (case is ignored), but not "3840x2160p30".
    /// </summary>
    private static readonly Regex Restricted4kPattern = new(@"3840x2160p\s*(60|59\.94|50)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UacSrcCntPattern = new(@"var\s+VdoUsbExtUACSrcCnt\s*=\s*""([^""]*)""", RegexOptions.Compiled);

    public UsbExtenderApiClient(HttpClient httpClient)
    {
        // This class never disposes the HttpClient it is given; its lifetime belongs to whoever
        // created it.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<bool> EnableUsbExtenderAsync(string txIp, CancellationToken cancellationToken = default)
    {
        // Eight hex characters of a new GUID tag this call's log entry so the request can be
        // matched in telemetry.
        var correlationId = Guid.NewGuid().ToString("N")[..8];
        var url = $"http://{txIp}/cgi/video.cgi?VdoUsbExtCamCtrl=1";

        try
        {
            // Linking to the caller's token lets either the caller or the five-second limit
            // cancel; the using disposes the source and its timer when the call ends.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_requestTimeout);

            // POST with no body: the command travels in the query string, and any 2xx status
            // counts as success.
            var response = await _httpClient.PostAsync(url, content: null, cts.Token);
            var success = response.IsSuccessStatusCode;
            UsbTelemetryLogger.LogApiCall("POST", url, success, correlationId);
            return success;
        }
        catch (Exception)
        {
            // Timeouts, cancellation and connection errors all end here as false, so the result
            // does not say which of them happened.
            UsbTelemetryLogger.LogApiCall("POST", url, false, correlationId);
            return false;
        }
    }

    /// <summary>
    /// Same request shape as EnableUsbExtenderAsync, with control value 0.
    /// </summary>
    public async Task<bool> DisableUsbExtenderAsync(string txIp, CancellationToken cancellationToken = default)
    {
        var correlationId = Guid.NewGuid().ToString("N")[..8];
        var url = $"http://{txIp}/cgi/video.cgi?VdoUsbExtCamCtrl=0";

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_requestTimeout);

            var response = await _httpClient.PostAsync(url, content: null, cts.Token);
            var success = response.IsSuccessStatusCode;
            UsbTelemetryLogger.LogApiCall("POST", url, success, correlationId);
            return success;
        }
        catch (Exception)
        {
            UsbTelemetryLogger.LogApiCall("POST", url, false, correlationId);
            return false;
        }
    }

    /// <summary>
    /// Sends two POSTs to the receiver under one correlation id: first switching its extender on,
    /// then giving it the transmitter address. The second is sent only after the first returns a
    /// success status. A false result can come from either step, and when it comes from the second
    /// the enable command has already succeeded.
    /// </summary>
    public async Task<bool> ConnectRxToTxAsync(string rxIp, string txIp, CancellationToken cancellationToken = default)
    {
        var correlationId = Guid.NewGuid().ToString("N")[..8];

        // First enable USB extender on RX
        var enableUrl = $"http://{rxIp}/cgi/video.cgi?VdoUsbExtCamCtrl=1";

        try
        {
            // Each step has its own five-second budget, so the whole call can take about ten
            // seconds.
            using var enableCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            enableCts.CancelAfter(_requestTimeout);

            var enableResponse = await _httpClient.PostAsync(enableUrl, content: null, enableCts.Token);
            var enableResult = enableResponse.IsSuccessStatusCode;
            UsbTelemetryLogger.LogApiCall("POST", enableUrl, enableResult, correlationId);
            if (!enableResult)
            {
                return false;
            }
        }
        catch (Exception)
        {
            UsbTelemetryLogger.LogApiCall("POST", enableUrl, false, correlationId);
            return false;
        }

        // Then set the TX IP
        var url = $"http://{rxIp}/cgi/video.cgi?VdoUsbExtCamIP={txIp}";

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_requestTimeout);

            // txIp is placed into the query string as given, without encoding.
            var response = await _httpClient.PostAsync(url, content: null, cts.Token);
            var success = response.IsSuccessStatusCode;
            UsbTelemetryLogger.LogApiCall("POST", url, success, correlationId);
            return success;
        }
        catch (Exception)
        {
            UsbTelemetryLogger.LogApiCall("POST", url, false, correlationId);
            return false;
        }
    }

    /// <summary>
    /// Identical to DisableUsbExtenderAsync, aimed at the receiver address.
    /// </summary>
    public async Task<bool> DisconnectRxAsync(string rxIp, CancellationToken cancellationToken = default)
    {
        var correlationId = Guid.NewGuid().ToString("N")[..8];
        var url = $"http://{rxIp}/cgi/video.cgi?VdoUsbExtCamCtrl=0";

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_requestTimeout);

            var response = await _httpClient.PostAsync(url, content: null, cts.Token);
            var success = response.IsSuccessStatusCode;
            UsbTelemetryLogger.LogApiCall("POST", url, success, correlationId);
            return success;
        }
        catch (Exception)
        {
            UsbTelemetryLogger.LogApiCall("POST", url, false, correlationId);
            return false;
        }
    }

    /// <summary>
    /// Never throws: every path returns a state, with IsOnline plus OfflineReason or
    /// RestrictionReason describing a failure.
    /// </summary>
    public async Task<UsbDeviceState> GetTxStateAsync(string txIp, CancellationToken cancellationToken = default)
    {
        var correlationId = Guid.NewGuid().ToString("N")[..8];
        // Both inqjs sections are requested in one GET, and the parser searches the whole reply
        // for each variable.
        var url = $"http://{txIp}/cgi/inquiry.cgi?inqjs=main&inqjs=mpeg2ts";

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_requestTimeout);

            var response = await _httpClient.GetAsync(url, cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                // Logged as failed even for 401, which is still reported as online below.
                UsbTelemetryLogger.LogApiCall("GET", url, false, correlationId);

                // Check if it's an auth error (device is online but credentials wrong)
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 shows the device answered, so it counts as online with the
                    // auth-failure restriction and model set, but the body is not parsed and
                    // nothing else is filled in.
                    return new UsbDeviceState
                    {
                        IpAddress = txIp,
                        IsOnline = true, // Responded with HTTP, so device IS online
                        RestrictionReason = "Usb.Restricted.AuthFailed",
                        DeviceModel = "OIP-N60D"
                    };
                }

                // Other HTTP errors (403, 500, etc.)
                return new UsbDeviceState
                {
                    IpAddress = txIp,
                    IsOnline = false,
                    OfflineReason = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
                };
            }

            // Reads with the same linked token, so the five-second budget covers the body as well
            // as the headers.
            var content = await response.Content.ReadAsStringAsync(cts.Token);
            var state = ParseTxState(content, txIp);
            // Replaces the timestamp set inside ParseTxState with the time after the body was read
            // and parsed.
            state.LastSeenUtc = DateTime.UtcNow;
            UsbTelemetryLogger.LogApiCall("GET", url, true, correlationId);
            return state;
        }
        catch (Exception ex)
        {
            // Any TaskCanceledException, whether from the five-second limit, the HttpClient
            // Timeout or the caller's token, is reported as "Request timeout"; other exceptions
            // keep their message.
            UsbTelemetryLogger.LogApiCall("GET", url, false, correlationId);

            // Network-level errors (connection refused, timeout, DNS failure)
            var reason = ex is TaskCanceledException
                ? "Request timeout"
                : $"Request failed: {ex.Message}";

            return new UsbDeviceState
            {
                IpAddress = txIp,
                IsOnline = false,
                OfflineReason = reason
            };
        }
    }

    /// <summary>
    /// Mirrors GetTxStateAsync, using the receiver parser and model string.
    /// </summary>
    public async Task<UsbDeviceState> GetRxStateAsync(string rxIp, CancellationToken cancellationToken = default)
    {
        var correlationId = Guid.NewGuid().ToString("N")[..8];
        var url = $"http://{rxIp}/cgi/inquiry.cgi?inqjs=main&inqjs=mpeg2ts";

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_requestTimeout);

            var response = await _httpClient.GetAsync(url, cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                UsbTelemetryLogger.LogApiCall("GET", url, false, correlationId);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new UsbDeviceState
                    {
                        IpAddress = rxIp,
                        IsOnline = true,
                        RestrictionReason = "Usb.Restricted.AuthFailed",
                        DeviceModel = "OIP-N40E"
                    };
                }

                // Any other non-success status, e.g. 503 with reason "Service Unavailable", gives
                // OfflineReason "HTTP 503 Service Unavailable".
                return new UsbDeviceState
                {
                    IpAddress = rxIp,
                    IsOnline = false,
                    OfflineReason = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
                };
            }

            var content = await response.Content.ReadAsStringAsync(cts.Token);
            var state = ParseRxState(content, rxIp);
            state.LastSeenUtc = DateTime.UtcNow;
            UsbTelemetryLogger.LogApiCall("GET", url, true, correlationId);
            return state;
        }
        catch (Exception ex)
        {
            UsbTelemetryLogger.LogApiCall("GET", url, false, correlationId);

            var reason = ex is TaskCanceledException
                ? "Request timeout"
                : $"Request failed: {ex.Message}";

            return new UsbDeviceState
            {
                IpAddress = rxIp,
                IsOnline = false,
                OfflineReason = reason
            };
        }
    }

    /// <summary>
    /// Starts from an online state and only sets properties whose variables are found, so a missing
    /// variable leaves that property at whatever UsbDeviceState gives it.
    /// </summary>
    private static UsbDeviceState ParseTxState(string content, string ipAddress)
    {
        var state = new UsbDeviceState
        {
            IpAddress = ipAddress,
            IsOnline = true,
            LastSeenUtc = DateTime.UtcNow,
            DeviceModel = "OIP-N60D"
        };

        // Parse VdoUsbExtCamCtrl — USB Extender state
        var extenderMatch = UsbExtenderStatePattern.Match(content);
        if (extenderMatch.Success)
        {
            // Only "1" means enabled; "0", empty or any other value sets false.
            state.IsUsbExtenderEnabled = extenderMatch.Groups[1].Value == "1";
        }

        // Parse UsbExtRequestIp — currently connected RX IP
        var connectedMatch = ConnectedRxPattern.Match(content);
        // An empty UsbExtRequestIp is taken as no receiver and leaves ConnectedReceiverIp unset.
        if (connectedMatch.Success && !string.IsNullOrEmpty(connectedMatch.Groups[1].Value))
        {
            state.ConnectedReceiverIp = connectedMatch.Groups[1].Value;
        }

        // Parse HDMIOutRes — output resolution for 4K restriction
        var hdmiMatch = HdmiOutResPattern.Match(content);
        if (hdmiMatch.Success)
        {
            var resolution = hdmiMatch.Groups[1].Value;
            // e.g. HDMIOutRes "3840x2160p59.94" sets the 4K restriction, while "1920x1080p60" does
            // not.
            if (Restricted4kPattern.IsMatch(resolution))
            {
                state.IsTx4KHdmiRestricted = true;
                state.RestrictionReason = "Usb.Restricted.4KHdmi";
            }
        }

        // Parse VdoUsbExtUACSrcCnt when extender enabled
        var uacMatch = UacSrcCntPattern.Match(content);
        // The source count matters only when the extender parsed as enabled; e.g. enabled with "0"
        // or "1" sets HasTxNoUsbDeviceUiBlock, while "2" or a non-number leaves it unset.
        if (state.IsUsbExtenderEnabled && uacMatch.Success)
        {
            if (int.TryParse(uacMatch.Groups[1].Value, out var uacCount) && uacCount < 2)
            {
                state.HasTxNoUsbDeviceUiBlock = true;
            }
        }

        return state;
    }

    /// <summary>
    /// Receiver parsing reads only the extender switch and UVCCamOnOff; the connection and
    /// resolution variables are not examined.
    /// </summary>
    private static UsbDeviceState ParseRxState(string content, string ipAddress)
    {
        var state = new UsbDeviceState
        {
            IpAddress = ipAddress,
            IsOnline = true,
            LastSeenUtc = DateTime.UtcNow,
            DeviceModel = "OIP-N40E"
        };

        // Parse VdoUsbExtCamCtrl — USB Extender state
        var extenderMatch = UsbExtenderStatePattern.Match(content);
        if (extenderMatch.Success)
        {
            state.IsUsbExtenderEnabled = extenderMatch.Groups[1].Value == "1";
        }

        // Parse UVCCamOnOff — Virtual USB active
        var uvcMatch = UvcCamOnOffPattern.Match(content);
        // Case-insensitive, so "ON" or "On" also marks virtual USB active; "off", empty or a
        // missing variable leave the restriction unset.
        if (uvcMatch.Success && uvcMatch.Groups[1].Value.Equals("on", StringComparison.OrdinalIgnoreCase))
        {
            state.IsRxVirtualUsbRestricted = true;
            state.RestrictionReason = "Usb.Restricted.VirtualUsbActive";
        }

        return state;
    }
}

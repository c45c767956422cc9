// Stand-in for the AV-over-IP device's HTTP CGI API, written from what App.Core and BrileRa.Device
// call; it is not the device. A configuration import file holds one `Name=Value` line per
// inquiry.cgi variable and sets those variables as they are.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OipDevice;

/// <summary>
/// Serves /cgi/{inquiry,video,dante,rtsp,ndi,apply,configfile}.cgi on one address behind a Basic
/// challenge. <see cref="State"/> holds the variables inquiry.cgi reports; video.cgi writes take
/// effect at once, dante/rtsp/ndi writes wait for apply.cgi.
/// </summary>
public sealed class OipDeviceStub : IDisposable
{
    // The device reports these written names under another name.
    private static readonly Dictionary<string, string> ReadNames = new()
    {
        ["VdoUsbExtCamIP"] = "UsbExtRequestIp",
        ["cDanteOnOff"] = "DanteOnOff",
        ["NdiGrpName"] = "NdiGroups",
    };

    // Values the device accepts; other names take any value.
    private static readonly Dictionary<string, string[]> Accepted = new()
    {
        ["VdoUsbExtCamCtrl"] = ["0", "1"],
        ["UVCCamOnOff"] = ["on", "off"],
        ["UVCCamAudioSrc"] = ["1", "2", "3"],
        ["cDanteOnOff"] = ["on", "off"],
        ["RtspOnOff"] = ["on", "off"],
        ["NdiOnOff"] = ["on", "off"],
    };

    // Source 1 inputs: switching one on switches the others off.
    private static readonly string[] Source1Toggles = ["DanteOnOff", "RtspOnOff", "NdiOnOff"];

    private readonly HttpListener _listener = new();
    private readonly string _authorization;
    private readonly Dictionary<string, string> _pending = new();

    /// <summary>The variables inquiry.cgi reports; callers may set the initial state.</summary>
    public Dictionary<string, string> State { get; } = new()
    {
        ["MacAddress"] = "02:00:00:00:00:01",
        ["HDMIOutRes"] = "1920x1080p60",
        ["VdoUsbExtCamCtrl"] = "0",
        ["VdoUsbExtUACSrcCnt"] = "2",
        ["UsbExtRequestIp"] = "",
        ["UVCCamOnOff"] = "off",
        ["UVCCamAudioSrc"] = "1",
        ["DevDanteLicensed"] = "1",
        ["DanteOnOff"] = "off",
        ["RtspOnOff"] = "off",
        ["NdiOnOff"] = "off",
    };

    /// <summary>host:port served; a port of 0 given to the constructor becomes a free one.</summary>
    public string Address { get; }

    public OipDeviceStub(string address, string username, string password)
    {
        if (address.EndsWith(":0"))
        {
            var probe = new TcpListener(IPAddress.Parse(address[..^2]), 0);
            probe.Start();
            address = $"{address[..^2]}:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
        }

        Address = address;
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        _listener.Prefixes.Add($"http://{address}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                Handle(await _listener.GetContextAsync());
            }
            catch (Exception)
            {
                // A dropped connection ends only its own request; Dispose ends the loop.
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        using var response = context.Response;
        var request = context.Request;
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);

        if (request.Headers["Authorization"] != _authorization)
        {
            // A fresh connection for the retry: a reused one may already be closing, and a
            // request with a body is not resent on it.
            response.StatusCode = 401;
            response.KeepAlive = false;
            response.AddHeader("WWW-Authenticate", "Basic realm=\"OipDevice\"");
            return;
        }

        int status;
        string text;
        lock (State)
        {
            (status, text) = request.Url!.AbsolutePath switch
            {
                "/cgi/inquiry.cgi" => (200, string.Concat(State.Select(v => $"var {v.Key} = \"{v.Value}\";\n"))),
                "/cgi/video.cgi" => Write(request.QueryString, pending: false),
                "/cgi/dante.cgi" or "/cgi/rtsp.cgi" or "/cgi/ndi.cgi" => Write(request.QueryString, pending: true),
                "/cgi/apply.cgi" => Apply(),
                "/cgi/configfile.cgi" => Import(request.ContentType, body.ToArray()),
                _ => (404, ""),
            };
        }

        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    private (int, string) Write(System.Collections.Specialized.NameValueCollection query, bool pending)
    {
        var writes = new List<(string Name, string Value)>();
        foreach (var key in query.AllKeys.OfType<string>())
        {
            var value = query[key] ?? "";
            if (Accepted.TryGetValue(key, out var accepted) && !accepted.Contains(value))
            {
                return (400, "{\"STATUS\":\"NG\",\"ERRCODE\":\"1\"}");
            }

            writes.Add((ReadNames.GetValueOrDefault(key, key), value));
        }

        foreach (var (name, value) in writes)
        {
            if (!pending)
            {
                State[name] = value;
            }
            else if (State.GetValueOrDefault(name) != value)
            {
                _pending[name] = value;
            }
        }

        return (200, "");
    }

    private (int, string) Apply()
    {
        if (_pending.Count == 0)
        {
            return (400, "{\"STATUS\":\"NG\",\"ERRCODE\":\"2\"}");
        }

        if (Source1Toggles.Any(t => _pending.GetValueOrDefault(t) == "on"))
        {
            foreach (var toggle in Source1Toggles.Where(State.ContainsKey))
            {
                State[toggle] = "off";
            }
        }

        foreach (var (name, value) in _pending)
        {
            State[name] = value;
        }

        _pending.Clear();
        return (200, "");
    }

    private (int, string) Import(string? contentType, byte[] body)
    {
        var boundary = "--" + contentType?.Split("boundary=").ElementAtOrDefault(1)?.Trim('"');
        var text = Encoding.UTF8.GetString(body);
        var part = text.IndexOf(boundary, StringComparison.Ordinal);
        var start = part < 0 ? -1 : text.IndexOf("\r\n\r\n", part, StringComparison.Ordinal);
        var end = start < 0 ? -1 : text.IndexOf("\r\n" + boundary, start, StringComparison.Ordinal);
        if (boundary == "--" || end < 0)
        {
            return (400, "");
        }

        foreach (var line in text[(start + 4)..end].Split('\n'))
        {
            var pair = line.TrimEnd('\r').Split('=', 2);
            if (pair.Length == 2)
            {
                State[pair[0].Trim()] = pair[1].Trim();
            }
        }

        return (200, "");
    }

    public void Dispose() => _listener.Close();
}
